/*
 * Builds one organisation's settings from an XML element, then serves its banner image and page
 * HTML from stored app data keyed by the organisation Id. The constructor reads the required id
 * and name attributes. Optional attributes replace the property defaults only when they are
 * present and valid. Both lookup keys append Id, which the constructor sets first.
 */
using System;
using System.IO;
using System.Xml.Linq;
using BraraVo;
using Xamarin.Forms;

namespace Observations
{
    public class OrganisationConfig
    {
        public int Id { get; private set; }
        public string Name { get; private set; }
        
        public string ServiceURL { get; private set; }

        // Request Options
        public bool IncludeRequestNotification { get; private set; } = false;
        /// <summary>
        /// These defaults hold when the attribute is missing or is not a bool.TryParse value such
        /// as "true" or "False", because a failed TryParse leaves them untouched.
        /// </summary>
        public bool IncludeSupplier { get; private set; } = true;
        public bool IncludeManagerEmail { get; private set; } = true;
        public bool IncludeResolved { get; private set; } = true;

        public string BusinessUnitLabel { get; private set; } = "business unit";
        public string BusinessAreaLabel { get; private set; } = "business area";

        /// <summary>
        /// This stays null until a lookup returns bytes, so a missing banner is looked up again on
        /// every get.
        /// </summary>
        private ImageSource _bannerImage = null;
        public ImageSource BannerImage
        {
            get
            {
                if (_bannerImage == null)
                {
                    string bannerKey = "Banner_" + Id.ToString();
                    var bytes = MDT.Instance.GetAppDataItem(bannerKey);
                    if (bytes != null)
                    {
                        // The factory wraps the same byte array in a new MemoryStream on each
                        // call, so the image can be read again after a stream is consumed.
                        _bannerImage = ImageSource.FromStream(() => { return new MemoryStream(bytes); });
                    }
                }
                return _bannerImage;
            }
        }

        public string OrgPageHTML
        {
            get
            {
                // The HTML is not cached: each read fetches and decompresses it again, so Id 7
                // reads the key OrgPageHTML_7 every time.
                return MDT.Instance.GetAppDataCompressedString("OrgPageHTML_" + Id.ToString());
            }

        }

        public OrganisationConfig(XElement element)
        {
            // A missing id or name attribute throws NullReferenceException, and a non-integer id
            // throws FormatException from int.Parse.
            Id = int.Parse(element.Attribute("id").Value);
            Name = element.Attribute("name").Value;
            // ServiceURL is null when the attribute is absent.
            ServiceURL = element.Attribute("serviceUrl")?.Value;
            bool outIncludeRequestNotification;
            if (bool.TryParse(element.Attribute("includeRequestNotification")?.Value, out outIncludeRequestNotification))
            { 
               IncludeRequestNotification = outIncludeRequestNotification;
            }

            bool outIncludeSupplier;
            if (bool.TryParse(element.Attribute("includeSupplier")?.Value, out outIncludeSupplier))
            {
                IncludeSupplier = outIncludeSupplier;
            }

            bool outIncludeManagerEmail;
            if (bool.TryParse(element.Attribute("includeManagerEmail")?.Value, out outIncludeManagerEmail))
            {
                IncludeManagerEmail = outIncludeManagerEmail;
            }

            bool outIncludeResolved;
            if (bool.TryParse(element.Attribute("includeResolved")?.Value, out outIncludeResolved))
            {
                IncludeResolved = outIncludeResolved;
            }

            string businessUnitLabel = element.Attribute("businessUnitLabel")?.Value;
            // An empty or whitespace-only value keeps the default label.
            if (!string.IsNullOrWhiteSpace(businessUnitLabel)) { BusinessUnitLabel = businessUnitLabel; }

            string businessAreaLabel = element.Attribute("businessAreaLabel")?.Value;
            if (!string.IsNullOrWhiteSpace(businessAreaLabel)) { BusinessAreaLabel = businessAreaLabel; }
        }
    }
}
