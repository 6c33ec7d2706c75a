using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using System.Xml.Serialization;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Marketplace;
using Microsoft.Phone.Shell;

namespace _7Downloader
{
    public partial class App : Application
    {

        private static LicenseInformation _licenseInfo = new LicenseInformation();

        private static bool _isTrial = _licenseInfo.IsTrial();

        public bool IsTrial
        {
            get { return _isTrial; }
        }
        
		private static MainViewModel viewModel = null;

		/// <summary>
		/// A static ViewModel used by the views to bind against.
		/// </summary>
		/// <returns>The MainViewModel object.</returns>
		public static MainViewModel ViewModel
		{
			get
			{
				// Delay creation of the view model until necessary
				if (viewModel == null)
					viewModel = new MainViewModel();

				return viewModel;
			}
		}

		/// <summary>
		/// Provides easy access to the root frame of the Phone Application.
		/// </summary>
		/// <returns>The root frame of the Phone Application.</returns>
		public PhoneApplicationFrame RootFrame { get; private set; }

        /// <summary>
        /// Constructor for the Application object.
        /// </summary>
        public App()
        {
            // Global handler for uncaught exceptions.
            UnhandledException += Application_UnhandledException;

            // Standard Silverlight initialization
            InitializeComponent();

            // Phone-specific initialization
            InitializePhoneApplication();

            if (Debugger.IsAttached)
            {
                // Disable the application idle detection by setting the UserIdleDetectionMode property of the
                // application's PhoneApplicationService object to Disabled.
                // Caution:- Use this under debug mode only. Application that disables user idle detection will continue to run
                // and consume battery power when the user is not using the phone.
                PhoneApplicationService.Current.UserIdleDetectionMode = IdleDetectionMode.Disabled;
            }

            UriMapper mapper = this.Resources["mapper"] as UriMapper;
            RootFrame.UriMapper = mapper;

            // The stored address decides the first page: the main page once an address has been
            // saved, otherwise the settings page in first-launch mode. This depends on
            // mapper.UriMappings[0] being the start-page mapping.
            System.IO.IsolatedStorage.IsolatedStorageSettings appSettings = System.IO.IsolatedStorage.IsolatedStorageSettings.ApplicationSettings;

            if (appSettings.Contains("address"))
            {
                JDRemote.address = (string)(appSettings["address"]);
                mapper.UriMappings[0].MappedUri = new Uri("/MainPage.xaml", UriKind.Relative);
            }
            else
            {
                JDRemote.address = "127.0.0.1:10025";
                mapper.UriMappings[0].MappedUri = new Uri("/SettingsPage.xaml?firstlaunch=1", UriKind.Relative);
            }
        }

        // Code to execute when the application is launching (eg, from Start)
        // This code will not execute when the application is reactivated
        private void Application_Launching(object sender, LaunchingEventArgs e)
        {
            loadLinkGrabberContents();
        }

        // Code to execute when the application is activated (brought to foreground)
        // This code will not execute when the application is first launched
        private void Application_Activated(object sender, ActivatedEventArgs e)
        {
            loadLinkGrabberContents();
        }

        // Code to execute when the application is deactivated (sent to background)
        // This code will not execute when the application is closing
        private void Application_Deactivated(object sender, DeactivatedEventArgs e)
        {
            saveLinkGrabberContents();
        }

        // Code to execute when the application is closing (eg, user hit Back)
        // This code will not execute when the application is deactivated
        private void Application_Closing(object sender, ClosingEventArgs e)
        {
            saveLinkGrabberContents();
        }

        /// <summary>
        /// Runs on both deactivation and closing so the link list survives tombstoning and exit.
        /// CreateFile overwrites any earlier file, and save errors are swallowed.
        /// </summary>
        private void saveLinkGrabberContents()
        {
            IsolatedStorageFile appStorage = IsolatedStorageFile.GetUserStoreForApplication();

            IsolatedStorageFileStream myFileStream = null;
            try
            {
                myFileStream = appStorage.CreateFile("linkgrabberContents.dat");
                // The serializer is built from the runtime type of links, so the loader must
                // deserialize to that same type. A null links list throws here and is ignored, so
                // nothing is written.
                XmlSerializer ser = new XmlSerializer(ViewModel.links.GetType());
                ser.Serialize(myFileStream, ViewModel.links);
            }
            catch (Exception e) { }  //ignore; cant do anything about it _SHRUG_
            finally
            {
                if (myFileStream != null)
                {
                    myFileStream.Close();
                    myFileStream.Dispose();
                }
            }
        }

        /// <summary>
        /// Runs on both launch and activation, replacing links with the saved copy. As in saving,
        /// errors are swallowed: a damaged file leaves links as they are, and the stream is
        /// always closed.
        /// </summary>
        private void loadLinkGrabberContents()
        {
            IsolatedStorageFile appStorage = IsolatedStorageFile.GetUserStoreForApplication();

            if (appStorage.FileExists("linkgrabberContents.dat"))
            {
                IsolatedStorageFileStream myFileStream = null;
                try
                {
                    myFileStream = appStorage.OpenFile("linkgrabberContents.dat", System.IO.FileMode.Open);
                    XmlSerializer ser = new XmlSerializer(ViewModel.links.GetType());
                    // If the cast fails, links becomes null.
                    ObservableCollection<JFile> serObj = ser.Deserialize(myFileStream) as ObservableCollection<JFile>;
                    ViewModel.links = serObj;
                }
                catch (Exception e) { }  // a damaged file is written over at the next save
                finally
                {
                    if (myFileStream != null)
                    {
                        myFileStream.Close();
                        myFileStream.Dispose();
                    }
                }
            }
        }

        // Code to execute if a navigation fails
        private void RootFrame_NavigationFailed(object sender, NavigationFailedEventArgs e)
        {
            if (Debugger.IsAttached)
            {
                // A navigation has failed; break into the debugger
                Debugger.Break();
            }
        }

        // Code to execute on Unhandled Exceptions
        private void Application_UnhandledException(object sender, ApplicationUnhandledExceptionEventArgs e)
        {
            if (Debugger.IsAttached)
            {
                // An unhandled exception has occurred; break into the debugger
                Debugger.Break();
            }
        }

        #region Phone application initialization

        // Avoid double-initialization
        private bool phoneApplicationInitialized = false;

        // Do not add any additional code to this method
        private void InitializePhoneApplication()
        {
            if (phoneApplicationInitialized)
                return;

            // Create the frame but don't set it as RootVisual yet; this allows the splash
            // screen to remain active until the application is ready to render.
            RootFrame = new TransitionFrame();
            RootFrame.Navigated += CompleteInitializePhoneApplication;

            // Handle navigation failures
            RootFrame.NavigationFailed += RootFrame_NavigationFailed;

            phoneApplicationInitialized = true;
        }

        // Do not add any additional code to this method
        private void CompleteInitializePhoneApplication(object sender, NavigationEventArgs e)
        {
            // Set the root visual to allow the application to render
            if (RootVisual != RootFrame)
                RootVisual = RootFrame;

            // Remove this handler since it is no longer needed
            RootFrame.Navigated -= CompleteInitializePhoneApplication;
        }

        #endregion

    }
}
