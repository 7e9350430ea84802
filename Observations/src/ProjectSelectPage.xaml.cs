/*
 * Shows a modal list of projects for the parent ObservationPage to pick from, ordered by distance
 * from the device when a position is known and otherwise by name. The list is narrowed by search
 * text, by business unit and area pickers, and, when a service URL is configured, to enabled
 * projects only. The constructor builds the picker contents from the project set and then computes
 * the list. Each location update, search edit or picker change re-runs RefreshProjects, which
 * rebuilds CurrentProjects and raises a property change so the bound list redraws. Picking an
 * enabled project hands its id to the parent and closes the page; picking a disabled one can send
 * an activation request through MDT.Instance.SendData.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using BraraVo;
using Plugin.Geolocator.Abstractions;
using Plugin.Permissions;
using Plugin.Permissions.Abstractions;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Observations;

namespace Observations
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ProjectSelectPage : ContentPage
    {
        /// <summary>
        /// Distinct unit names. When there is more than one unit the list is sorted and copied into
        /// BusinessUnitPicker in the same order, so a picker index is an index into this list.
        /// </summary>
        private List<string> businessUnits;
        /// <summary>
        /// Maps each unit to its distinct, non-blank area names.
        /// </summary>
        private Dictionary<string, List<string>> businessAreas;
        /// <summary>
        /// Areas of the selected unit, in the same order as BusinessAreaPicker.Items; null when no
        /// unit is selected.
        /// </summary>
        private List<string> currentBusinessAreas;

        /// <summary>
        /// May be null, in which case no distances are computed and the list is alphabetical.
        /// </summary>
        private Position currentPosition;
        private Dictionary<int, Project> AllProjects;
        private OrganisationConfig orgConfig;
        private ObservationPage parentPage;

        /// <summary>
        /// Built from deferred LINQ queries, so the search text and selected area index are read
        /// when the bound list enumerates it, not when RefreshProjects runs.
        /// </summary>
        public IEnumerable<ProjectSelection> CurrentProjects { get; private set; }

        public ProjectSelectPage(ObservationPage parentPage, Dictionary<int, Project> projects, OrganisationConfig orgConfig, Position currentPosition)
        {
            this.parentPage = parentPage;
            this.orgConfig = orgConfig;
            this.currentPosition = currentPosition;
            BindingContext = this; //CurrentProjects will handle the filtering

            // Must run before LoadFilterSelections and RefreshProjects, which use SearchBar, the
            // pickers and FilterSection.
            InitializeComponent();

            // Assigned before LoadFilterSelections, which iterates it.
            AllProjects = projects;

            LoadFilterSelections();
           
            RefreshProjects();

            BusinessUnitPicker.Title = "Filter by " + orgConfig.BusinessUnitLabel;
            BusinessAreaPicker.Title = "Filter by " + orgConfig.BusinessAreaLabel;
        }

        protected override async void OnAppearing()
        {
            bool locationAvailable = true;
            if (await CrossPermissions.Current.CheckPermissionStatusAsync(Permission.LocationWhenInUse) != PermissionStatus.Granted)
            {
                var results = await CrossPermissions.Current.RequestPermissionsAsync(Permission.LocationWhenInUse);
                // If permission is refused, no position is requested and currentPosition keeps the
                // value given to the constructor.
                if (results[Permission.LocationWhenInUse] != PermissionStatus.Granted)
                {
                    locationAvailable = false;
                }
            }

            if (locationAvailable)
            {
                // The request is not awaited, so OnAppearing returns while it is still running.
                Plugin.Geolocator.CrossGeolocator.Current.GetPositionAsync(timeout: TimeSpan.FromSeconds(1)).ContinueWith(t =>
                {
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        // This runs only once the one-second position request has a fix; a
                        // failure or timeout leaves the list as it is. It is read on the main
                        // thread because RefreshProjects touches UI controls.
                        currentPosition = t.Result;
                        RefreshProjects();
                    });
                }, TaskContinuationOptions.OnlyOnRanToCompletion);
                Plugin.Geolocator.CrossGeolocator.Current.PositionChanged += LocationChanged;
                // Asks for updates at a ten-second interval with a minimum distance of zero.
                Plugin.Geolocator.CrossGeolocator.Current.StartListeningAsync(TimeSpan.FromSeconds(10), 0);
            }
        }

        protected override void OnDisappearing()
        {
            // Listening stops with the handler; every OnAppearing subscribes and starts it again.
            Plugin.Geolocator.CrossGeolocator.Current.PositionChanged -= LocationChanged;
            Plugin.Geolocator.CrossGeolocator.Current.StopListeningAsync();
        }

        /// <summary>
        /// Each position update recomputes distances and re-sorts the whole list.
        /// </summary>
        private void LocationChanged(object sender, PositionEventArgs e)
        {
            currentPosition = e.Position;
            RefreshProjects();
        }

        private void RefreshProjects()
        {
            var projectsList = new List<ProjectSelection>();
            foreach (Project p in AllProjects.Values)
            {
                // A project at exactly 0,0 is treated as having no coordinates and gets no
                // distance.
                projectsList.Add(new ProjectSelection
                {
                    Project = p,
                    Distance = (currentPosition == null || (p.Latitude == 0.0 && p.Longitude == 0.0)) ? (double?)null : Utils.CoordDistance(currentPosition.Latitude, currentPosition.Longitude, p.Latitude, p.Longitude),
                });
            }

            if (currentPosition != null)
            {
                projectsList.Sort((ProjectSelection p1, ProjectSelection p2) =>
                {
                    // A missing distance counts as 50000000, which places it after any smaller
                    // known distance; for example 1200 against null gives 1200 < 50000000, so the
                    // located project comes first. Only when both are null does the name decide.
                    if (p1.Distance.HasValue || p2.Distance.HasValue)
                    {
                        return (p1.Distance ?? 50000000).CompareTo(p2.Distance ?? 50000000);
                    }
                    return p1.Project.Name.CompareTo(p2.Project.Name);
                });
            }
            else
            {
                //Fall back on alphabetical
                projectsList.Sort((ProjectSelection p1, ProjectSelection p2) =>
                {
                    return p1.Project.Name.CompareTo(p2.Project.Name);
                });
            }

            //See if we need to filter this list
            if (!string.IsNullOrWhiteSpace(SearchBar.Text))
            {
                // The match is a case-insensitive substring, so "bri" matches "Bridge Works".
                CurrentProjects = projectsList.Where(p => p.Project.Name.ToLower().Contains(SearchBar.Text.ToLower()));
            }
            else
            {
                CurrentProjects = projectsList;
            }

            // The area filter is applied only inside a unit filter, because currentBusinessAreas
            // exists only while a unit is selected.
            if (BusinessUnitPicker.SelectedIndex >= 0)
            {
                //Filter by unit
                string unit = businessUnits[BusinessUnitPicker.SelectedIndex];
                CurrentProjects = CurrentProjects.Where(p => p.Project.Unit == unit);

                //Filter by area
                if (BusinessAreaPicker.SelectedIndex >= 0)
                {
                    CurrentProjects = CurrentProjects.Where(p => p.Project.Area == currentBusinessAreas[BusinessAreaPicker.SelectedIndex]);
                }
            }

            //If a service URL is configured, only show enabled projects
            if (!string.IsNullOrWhiteSpace(orgConfig.ServiceURL))
            {
                // Applied after the other filters, so disabled projects are hidden whatever else
                // is chosen.
                CurrentProjects = CurrentProjects.Where(p => p.Project.Enabled);
            }
            OnPropertyChanged(nameof(CurrentProjects));
        }

        private void CancelButton_Clicked(object sender, EventArgs e)
        {
            //Cancel operation
            Navigation.PopModalAsync();
        }

        private async void ProjectsListView_ItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            // Clearing SelectedItem below raises this event again with null, and this check ends
            // that second call.
            if ((e.SelectedItem) == null)
                return;

            ProjectSelection selection = (ProjectSelection)e.SelectedItem;
            if (selection.Project.Enabled)
            {
                parentPage.SetProject(selection.Project.Id);
                // Not awaited; the page closes after the parent has been given the project id.
                Navigation.PopModalAsync();
            }
            else
            {
                //Project Not Enabled
                ProjectsListView.SelectedItem = null;

                // DisplayAlert returns true when "Request Activation" is chosen.
                if (await DisplayAlert("Non-enabled project", "This project has not been enabled to receive observations", "Request Activation", "Cancel"))
                {
                    SendActivitionRequest(selection.Project.Id);                    
                    DisplayAlert("Activation Request", "Your request to activate this project is being sent.", "OK");
                }              
            }
        }

        private void SearchBar_TextChanged(object sender, TextChangedEventArgs e)
        {
            RefreshProjects();
        }

        /************************* Filters Stuff ********************/

        private void LoadFilterSelections()
        {
            //Read the projects list and build up a list of business units + areas
            businessUnits = new List<string>();
            businessAreas = new Dictionary<string, List<string>>();

            // Runs once from the constructor, over every project.
            foreach (Project p in AllProjects.Values)
            {
                if (!businessUnits.Contains(p.Unit))
                    businessUnits.Add(p.Unit);

                if (!businessAreas.ContainsKey(p.Unit))
                    businessAreas[p.Unit] = new List<string>();

                if (!string.IsNullOrWhiteSpace(p.Area) && !businessAreas[p.Unit].Contains(p.Area))
                    businessAreas[p.Unit].Add(p.Area);
            }

            // With a single unit, the filter section stays as it is and the unit picker is left
            // empty.
            if (businessUnits.Count > 1)
            {
                FilterSection.IsVisible = true;

                // Sorting happens before the picker is filled, so picker indexes line up with the
                // sorted lists.
                businessUnits.Sort();
                foreach (var list in businessAreas.Values)
                    list.Sort();

                foreach (var unit in businessUnits)
                    BusinessUnitPicker.Items.Add(unit);
            }
        }

        protected void BusinessUnitPicker_SelectedIndexChanged(object sender, EventArgs e)
        {
            // The area selection is reset before the items are replaced, so an index from the
            // previous unit is never applied to the new unit's areas.
            BusinessAreaPicker.SelectedIndex = -1;
            BusinessAreaPicker.Items.Clear();
            if (BusinessUnitPicker.SelectedIndex != -1)
            {
                currentBusinessAreas = businessAreas[businessUnits[BusinessUnitPicker.SelectedIndex]];
                foreach (var area in currentBusinessAreas)
                    BusinessAreaPicker.Items.Add(area);

                // With exactly one area it is selected and its picker hidden, so the user chooses
                // only the unit.
                if (currentBusinessAreas.Count == 1)
                {
                    //Only one area in this unit so auto-select it
                    BusinessAreaPicker.SelectedIndex = 0;
                    BusinessAreaPicker.IsVisible = false;
                    BusinessAreaPicker.IsEnabled = false;
                    ClearFilters.IsVisible = true;
                }
                else
                {
                    BusinessAreaPicker.IsVisible = true;
                    BusinessAreaPicker.IsEnabled = true;
                    ClearFilters.IsVisible = true;
                }
            }
            else
            {
                currentBusinessAreas = null;
                BusinessAreaPicker.IsVisible = false;
                BusinessAreaPicker.IsEnabled = false;
                ClearFilters.IsVisible = false;
            }

            // Refreshes even when no unit is selected, which happens when the filters are cleared.
            RefreshProjects();
        }

        protected void BusinessAreaPicker_SelectedIndexChanged(object sender, EventArgs e)
        {
            RefreshProjects();
        }

        private void ClearFilters_Clicked(object sender, EventArgs e)
        {
            // Resetting the unit picker triggers BusinessUnitPicker_SelectedIndexChanged, which
            // hides the area picker and the clear button and refreshes the list.
            BusinessAreaPicker.SelectedIndex = -1;
            BusinessUnitPicker.SelectedIndex = -1;
        }

        private void SendActivitionRequest(int projectId)
        {
            //Constructs a 'ProjectActivationRequest' and sends it back to HQ, to let the administrators
            //know someone has requested this project be activated
            XElement e = new XElement("ProjectActivationRequest");
            e.Add(new XAttribute("OrganisationId", orgConfig.Id));
            e.Add(new XAttribute("ProjectId", projectId));

            // Payload layout: one length byte, the UTF-8 file name, a four-byte length, then the
            // UTF-8 XML.
            MemoryStream ms = new MemoryStream();

            //Filename is just a GUID
            string filename = Guid.NewGuid().ToString();
            // The name is 25 + 36 + 4 = 65 bytes with a default-format GUID, so it fits in the
            // single length byte.
            string datafileName = "ProjectActivationRequest " + filename + ".xml";
            byte[] dataFilenameBytes = Encoding.UTF8.GetBytes(datafileName);
            ms.WriteByte((byte)dataFilenameBytes.Length);
            ms.Write(dataFilenameBytes, 0, dataFilenameBytes.Length);

            //Write 4 byte length-prefix for xml data
            byte[] xmlBytes = Encoding.UTF8.GetBytes(e.ToString());
            // BitConverter writes the length in the platform's native byte order.
            byte[] xmlLength = BitConverter.GetBytes((uint)xmlBytes.Length);
            ms.Write(xmlLength, 0, 4);
            ms.Write(xmlBytes, 0, xmlBytes.Length);

            //And push it onto the server to process
            MDT.Instance.SendData(ms.ToArray());
        }

        //Store the info for each row so we can split out the project from the distance
        //(simpler this way than using triggers)
        public class ProjectSelection
        {
            /// <summary>
            /// One list row: the project with its distance from the device, or null when no
            /// distance is known.
            /// </summary>
            public Project Project { get; set; }
            public double? Distance { get; set; }
            public string DetailsString
            {
                get
                {
                    // A known distance is shown first, then the unit and area; without one only
                    // the unit and area are shown.
                    if (Distance.HasValue)
                    {
                        return string.Format("{0} - {1} - {2}", Utils.formatDistance(Distance.Value), Project.Unit, Project.Area);
                    }
                    else
                    {
                        return string.Format("{0} - {1}", Project.Unit, Project.Area);
                    }
                }
            }
        }
    }
}
