using System;
using System.IO.IsolatedStorage;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using Microsoft.Phone.Tasks;

namespace _7Downloader
{
    // Settings page
    // Currently only holds connection settings(address).
    public partial class SettingsPage : PhoneApplicationPage
    {
        IsolatedStorageSettings appSettings;
        bool firstlaunch;

        public SettingsPage()
        {
            InitializeComponent();
            buildAppBar();
            appSettings = IsolatedStorageSettings.ApplicationSettings;
            addressTextBox.Text = JDRemote.address;
        }

        // Set the texts of the appbar associated with the page
        // Trying to access buttons through application resources will cause problems because
        // appbar is being created twice(once when the app is initialized, once when it is assigned to the page(this))
        // Accessing buttons in this way only affects the one that is actually assigned to this page
        private void buildAppBar()
        {
            ApplicationBarIconButton saveButton = ApplicationBar.Buttons[0] as ApplicationBarIconButton;
            saveButton.Text = AppResources.save;
        }

        // Receives the firstlaunch query parameter only when navigating to this page for the first time(on first launch of app)
        // Navigated to this way, the page needs to be initialized slightly differently
        protected override void OnNavigatedTo(System.Windows.Navigation.NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            string navModeString = "";
            // TryGetValue only reports whether the key exists; the value in navModeString is never
            // used, so any value for firstlaunch, even an empty one, counts.
            firstlaunch = NavigationContext.QueryString.TryGetValue("firstlaunch", out navModeString);
            if (firstlaunch)
            {
                // User must click "save" button to leave
                ApplicationBar.IsVisible = true;
                // On first launch the save button is the only way out, so feedback is hidden and
                // the disclaimer shown.
                FeedbackButton.Visibility = System.Windows.Visibility.Collapsed;

                DisclaimerBox.Visibility = System.Windows.Visibility.Visible;
            }
        }

        private void addressTextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            getAddressContents();
        }

        // First launch button click - go to MainPage and save settings
        private void saveButton_Click(object sender, EventArgs e)
        {
            firstlaunch = false;
            getAddressContents();
            // Navigates forward to the home page rather than going back, since on first launch
            // there may be no page behind this one.
            NavigationService.Navigate(new Uri("/Home", UriKind.Relative));
        }

        /// <summary>
        /// Runs both on losing focus and on save, so it must be safe to repeat; an empty or
        /// all-space entry never replaces the address and is reset to the current one.
        /// </summary>
        private void getAddressContents()
        {
            string addr = addressTextBox.Text.Trim();
            if (!addr.Equals(""))
            {
                JDRemote.address = addr;
                // While firstlaunch is true the address is only held in memory, not written to
                // settings; saveButton_Click clears the flag first so its call does store it.
                if(!firstlaunch)
                    appSettings["address"] = addr;
            }
            else
            {
                // Replace "" address with current valid address
                addressTextBox.Text = JDRemote.address;
            }
        }

        private void HelpButton_Click(object sender, RoutedEventArgs e)
        {
            helpButton.Visibility = System.Windows.Visibility.Collapsed;
            helpBlock.Visibility = System.Windows.Visibility.Visible;
        }

        // User clicked the feedback button - show email compose task
        private void FeedbackButton_Click(object sender, RoutedEventArgs e)
        {
            EmailComposeTask emailComposeTask = new EmailComposeTask();
            emailComposeTask.To = "feedback@mailbox.example";
            emailComposeTask.Subject = "7Downloader Feedback";
            emailComposeTask.Show();
        }
    }
}
