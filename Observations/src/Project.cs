/*
 * A project record with a loader that decompresses an MDT app data item and builds one Project per
 * Project element.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using BraraVo;

namespace Observations
{
    public class Project
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Unit { get; set; }
        public string Area { get; set; }
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public bool Enabled { get; set; }

        /// <summary>
        /// Reads the gzip'd XML app data item, one Project element per project, keyed by id. A
        /// missing item throws.
        /// </summary>
        public static Dictionary<int, Project> LoadProjects(string appDataId)
        {
            // The explicit XAttribute casts throw when an id, latitude, longitude or enabled
            // attribute is missing, while the string ones give null. The number casts parse
            // culture-invariantly, so latitude="51.5" is 51.5 on any device. A repeated id makes
            // ToDictionary throw.
            return XDocument.Parse(MDT.Instance.GetAppDataCompressedString(appDataId)).Descendants("Project").Select(e => new Project
            {
                Id = (int)e.Attribute("id"),
                Name = (string)e.Attribute("name"),
                Unit = (string)e.Attribute("unit"),
                Area = (string)e.Attribute("area"),
                Latitude = (double)e.Attribute("latitude"),
                Longitude = (double)e.Attribute("longitude"),
                Enabled = (bool)e.Attribute("enabled"),
            }).ToDictionary(p => p.Id);
        }
    }
}
