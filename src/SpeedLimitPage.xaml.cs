/*
 * Lets the user pick a download speed limit, stores it in the shared view model and sends it to
 * the remote through JDRemote.setMaxSpeed before returning to the previous page. The set button is
 * enabled only while the text box holds text, and input that cannot be parsed keeps the current
 * limit.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;

namespace _7Downloader
{
    public partial class SpeedLimitPage : PhoneApplicationPage
    {
        public SpeedLimitPage()
        {
            InitializeComponent();
            buildAppBar();
            Loaded += SpeedLimitPage_Loaded;
        }

        private void buildAppBar()
        {
            // Buttons are reached by index, so the page's app bar must list set, unlimited and
            // cancel in that order; speedLimitBox_TextChanged also relies on index 0 being set.
            ApplicationBarIconButton setButton = (ApplicationBarIconButton)ApplicationBar.Buttons[0];
            setButton.Text = AppResources.set;
            ApplicationBarIconButton unlimitButton = (ApplicationBarIconButton)ApplicationBar.Buttons[1];
            unlimitButton.Text = AppResources.unlimited;
            ApplicationBarIconButton cancelButton = (ApplicationBarIconButton)ApplicationBar.Buttons[2];
            cancelButton.Text = AppResources.cancel;
        }

        private void SpeedLimitPage_Loaded(object sender, RoutedEventArgs e)
        {
            speedLimitBox.Focus();
        }

        // Sets the speed limit to the speed in the textbox
        private void SetButton_Click(object sender, EventArgs e)
        {
            int limit;
            try
            {
                limit = Int32.Parse(speedLimitBox.Text);
            }
            catch (FormatException) {
                // Text such as "abc" (FormatException) or "99999999999" (OverflowException) keeps
                // the current limit, so Set resends it unchanged; "2048" becomes 2048.
                limit = App.ViewModel.speedLimit;
            }
            catch (OverflowException) {
                limit = App.ViewModel.speedLimit;
            }

            // MainPage's periodic update later overwrites this with the limit the remote reports.
            App.ViewModel.speedLimit = limit;
            JDRemote.setMaxSpeed(limit);
            NavigationService.GoBack();
        }

        // Cancel - go back to main page
        private void CancelButton_Click(object sender, EventArgs e)
        {
            NavigationService.GoBack();
        }

        // Enable the set button only if the speedlimitbox is not empty
        private void speedLimitBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            ApplicationBarIconButton button = (ApplicationBarIconButton)ApplicationBar.Buttons[0];
            // Only emptiness is checked; non-numeric text still enables the button and relies on
            // the parse fallback in SetButton_Click.
            if (speedLimitBox.Text.Length >= 1)
                button.IsEnabled = true;
            else
                button.IsEnabled = false;
        }

        // User clicked the unlimited speed button
        private void InfinityButton_Click(object sender, EventArgs e)
        {
            // Disable speed limiter (0 limit) through JDRemote
            App.ViewModel.speedLimit = 0;
            JDRemote.setMaxSpeed(0);
            NavigationService.GoBack();
        }
    }
}
