/*
 * Starts the app: it initialises MDT from Settings, builds the organisation list from app data,
 * picks the first page and begins signing in. OrgList is rebuilt on the main thread each time MDT
 * reports updated app data, and its setter raises PropertyChanged so that bound views refresh.
 * Sign-in runs asynchronously after MainPage is set. A failure is recorded in AuthError and
 * AuthIsErrored rather than thrown, and an app data update is forced either way.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using BraraVo;
using Xamarin.Forms;

namespace Observations
{
    public partial class App : Application
    {
        private List<OrganisationConfig> orgList;

        /// <summary>
        /// The organisations from the app data item "Organisations"; null until it has been
        /// downloaded.
        /// </summary>
        public List<OrganisationConfig> OrgList
        {
            get => orgList;
            private set
            {
                orgList = value;
                OnPropertyChanged(nameof(OrgList));
            }
        }

        /// <summary>
        /// These are set only by SignIn when authentication fails or throws, and nothing shown
        /// resets them.
        /// </summary>
        public bool AuthIsErrored { get; private set; }
        public string AuthError { get; private set; }

        public App()
        {
            InitializeComponent();

            // MDT runs before the first page, which reads MDT.Instance straight away.
            MDT.Init(Settings.MDTAppIdentifier, Settings.MDTDataUpdateCheckInterval, Settings.AuthenticationServiceURL, Settings.MDTServiceURL, Settings.UserName, Settings.Password, null);
            // The handler marshals to the main thread because setting OrgList notifies the UI.
            MDT.Instance.AppDataUpdated += () => Device.BeginInvokeOnMainThread(LoadOrgList);
            // Before the first download the item is null, so OrgList stays null and the
            // NavigationPage below starts at OrgListPage.
            LoadOrgList();

            // The saved id is compared as a string with each Id. A missing setting or an unknown
            // id leaves selected null.
            OrganisationConfig selected = OrgList?.FirstOrDefault(o => o.Id.ToString() == Database.GetSetting("SelectedOrganisation"));
            var navigation = new NavigationPage(selected != null ? (Page)new OrganisationPage(selected, null, null) : new OrgListPage());
            // Only popped ObservationPage instances are told they left the navigation stack.
            navigation.Popped += (sender, e) => (e.Page as ObservationPage)?.OnRemovedFromNav();
            MainPage = navigation;

            // This is async void and is not awaited, so the constructor returns before sign-in
            // completes. Its exceptions are caught inside.
            SignIn();
        }

        private void LoadOrgList()
        {
            if (MDT.Instance.GetAppDataItem("Organisations") == null)
                return;
            OrgList = XDocument.Parse(MDT.Instance.GetAppDataCompressedString("Organisations"))
                .Descendants("Organisation").Select(e => new OrganisationConfig(e)).ToList();
        }

        /// <summary>
        /// Signs the service user in and hands the token to MDT, then starts the app data update.
        /// </summary>
        private async void SignIn()
        {
            var authClient = new AuthenticationClient.AuthenticationClient(Settings.AuthenticationServiceURL);
            try
            {
                var result = await authClient.authenticate(Settings.UserName, Settings.Password);
                if (result.success)
                {
                    MDT.Instance.SetSecurityToken(result.token);
                }
                else
                {
                    AuthError = await Utils.GetLoginErrorMessage(result.errorCode.Value, authClient);
                    AuthIsErrored = true;
                }
            }
            catch (Exception e)
            {
                AuthError = e.Message;
                AuthIsErrored = true;
            }
            // This runs after success and after failure, so app data is requested even when no
            // token was set.
            MDT.Instance.ForceStartAppDataUpdate();
        }

        protected override void OnStart()
        {
            NonMDTTransfers.InitFromDB();
        }

        protected override void OnResume()
        {
            NonMDTTransfers.CheckFaultedTasks();
        }
    }
}
