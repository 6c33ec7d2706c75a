using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Controls.Primitives;
using Microsoft.Phone.Shell;
using System.Windows.Threading;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Phone.Tasks;

namespace _7Downloader
{
    public partial class MainPage : PhoneApplicationPage
    {
        #region Members

        // Timer that faciliates the auto updates
        private DispatcherTimer updateTimer;
        int consecutiveErrorCount;
        MarketplaceDetailTask _mdt = new MarketplaceDetailTask();

        ApplicationBarIconButton startButton;
        ApplicationBarIconButton stopButton;

        #endregion

        // Constructor
        public MainPage()
        {
            InitializeComponent();

            // Set the data context of the page to the view model
            DataContext = App.ViewModel;
            this.Loaded += new RoutedEventHandler(MainPage_Loaded);

            // if current link collection is empty, visually indicate it
            App.ViewModel.links.CollectionChanged += new System.Collections.Specialized.NotifyCollectionChangedEventHandler(links_CollectionChanged);
            if (App.ViewModel.links.Count > 0)
            {
                linksEmptyBox.Visibility = System.Windows.Visibility.Collapsed;
                linksList.Visibility = System.Windows.Visibility.Visible;
            }

            // downloadBar is assigned before the start and stop buttons are captured, so the
            // references point at the bar shown on the page and are reused by status updates.
            ApplicationBar = this.Resources["downloadBar"] as ApplicationBar;
            startButton = ApplicationBar.Buttons[0] as ApplicationBarIconButton;
            stopButton = ApplicationBar.Buttons[2] as ApplicationBarIconButton;

            buildAppBars();

            // Create a timer for automatically updating status
            updateTimer = new DispatcherTimer();
            updateTimer.Interval = new TimeSpan(0, 0, 5);       // 5 seconds
            updateTimer.Tick += (o, args) => { update(); };

            // Setup connection event handlers
            JDRemote.connectFailed += new ConnectionChangedHandler(onConnectFailed);
            JDRemote.connectSucceeded += new ConnectionChangedHandler(onConnectSucceed);
            JDRemote.versionUpdated += new EventHandler(JDRemote_versionUpdated);
        }

        // When the list of links changes, update visuals
        void links_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            if ((sender as System.Collections.ObjectModel.ObservableCollection<JFile>).Count > 0)
            {
                linksEmptyBox.Visibility = System.Windows.Visibility.Collapsed;
                linksList.Visibility = System.Windows.Visibility.Visible;
            }
            else
            {
                linksEmptyBox.Visibility = System.Windows.Visibility.Visible;
                linksList.Visibility = System.Windows.Visibility.Collapsed;
            }
        }

        // Set the texts of the appbars associated with the page
        // Trying to access buttons through application resources will cause problems because
        // appbar is being created twice(once when the app is initialized, once when it is assigned to the page(this))
        // Accessing buttons in this way only affects the one that is actually assigned to this page
        private void buildAppBars()
        {
            // linkgrabber app bar buttons
            ApplicationBar bar = Resources["linkgrabberBar"] as ApplicationBar;
            (bar.Buttons[0] as ApplicationBarIconButton).Text = AppResources.download;
            (bar.Buttons[1] as ApplicationBarIconButton).Text = AppResources.paste;
            (bar.Buttons[2] as ApplicationBarIconButton).Text = AppResources.browser;

            (bar.MenuItems[0] as ApplicationBarMenuItem).Text = AppResources.speedLimit;
            (bar.MenuItems[1] as ApplicationBarMenuItem).Text = AppResources.shutdownMenuItem;
            (bar.MenuItems[2] as ApplicationBarMenuItem).Text = AppResources.settings;

            // download monitor app bar buttons
            bar = Resources["downloadBar"] as ApplicationBar;
            startButton.Text = AppResources.startButton;
            (bar.Buttons[1] as ApplicationBarIconButton).Text = AppResources.pauseButton;
            stopButton.Text = AppResources.stopButton;

            (bar.MenuItems[0] as ApplicationBarMenuItem).Text = AppResources.speedLimit;
            (bar.MenuItems[1] as ApplicationBarMenuItem).Text = AppResources.shutdownMenuItem;
            (bar.MenuItems[2] as ApplicationBarMenuItem).Text = AppResources.settings;

            // Trial mode removes pivot item 1 and the first two download-bar menu items;
            // RemoveAt(1) must come before RemoveAt(0) or the second removal would hit the wrong
            // item. Only settings remains, followed by purchase.
            if ((Application.Current as App).IsTrial)
            {
                mainPivot.Items.RemoveAt(1);
                bar.MenuItems.RemoveAt(1);
                bar.MenuItems.RemoveAt(0);
                ApplicationBarMenuItem purchaseButton = new ApplicationBarMenuItem();
                purchaseButton.Text = AppResources.purchaseButton;
                purchaseButton.Click += new EventHandler(purchaseButton_Click);
                bar.MenuItems.Add(purchaseButton);
            }
        }

        // User clicked the purchase option - prompt to go to marketplace for possible purchase
        private void purchaseButton_Click(object sender, EventArgs e)
        {
            string title = AppResources.buy7Downloader;
            string text = AppResources.buy7DownloaderBoxText;
            List<string> buttons = new List<string>();
            buttons.Add(AppResources.marketplace);
            buttons.Add(AppResources.later);
            Guide.BeginShowMessageBox(title, text, buttons, 0, MessageBoxIcon.None,
                (asyncResult) =>
                {
                    int? result = Guide.EndShowMessageBox(asyncResult);

                    // Index 0 is the marketplace button; a null result from dismissing the dialog
                    // does nothing.
                    if (result == 0)
                        _mdt.Show();
                },
                null);
        }

        // Load data for the ViewModel Items
        void MainPage_Loaded(object sender, RoutedEventArgs e)
        {
            if (!App.ViewModel.IsDataLoaded)
            {
                App.ViewModel.LoadData();
            }
        }

        // Returned to this page, refresh download status. User may have also changed IP/port info.
        protected override void OnNavigatedTo(System.Windows.Navigation.NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            // Updates immediately on return instead of waiting up to 5 seconds for the first tick.
            update();
            startUpdateTimer();
        }

        // User navigated away from this page
        protected override void OnNavigatingFrom(System.Windows.Navigation.NavigatingCancelEventArgs e)
        {
            base.OnNavigatingFrom(e);
            stopUpdateTimer();
        }

        // User changed main Pivot View item - Change the activated appbar accordingly
        private void mainPivot_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The link grabber is always the last pivot item, so this still holds in trial mode
            // when an earlier item has been removed.
            if (mainPivot.SelectedIndex == mainPivot.Items.Count - 1)
                ApplicationBar = this.Resources["linkgrabberBar"] as ApplicationBar;
            else
                ApplicationBar = this.Resources["downloadBar"] as ApplicationBar;
        }

        // Start the timer for auto status updates
        private void startUpdateTimer()
        {
            updateTimer.Start();
        }

        // Stop the timer for auto status updates
        private void stopUpdateTimer()
        {
            updateTimer.Stop();
        }

        // Grabs new data from the server, then updates visuals
        private void update()
        {
            // If the version hasn't been set (value 0), then there has been a problem
            // retrieving version updates, likely due to invalid IP/port settings.
            // Set bar indeterminate, and getVersion.
            if (JDRemote.remoteVersion > 0)
            {
                // The five requests are independent; each callback updates only its own part of
                // the view.
                JDRemote.getSpeed(s => handleReceivedSpeed(s));
                JDRemote.getSpeedLimit(s => handleReceivedSpeedLimit(s));
                JDRemote.getNumDownloading(s => handleReceivedCurrentDownloads(s));
                JDRemote.getDownloadStatus(s => handleReceivedDownloadStatus(s));
                JDRemote.getDownloadListXML(s => handleReceivedDownloadListXML(s));
            }
            else
            {
                bar.IsIndeterminate = true;
                JDRemote.updateVersion();
            }
        }

        // JD Version was successfully updated, so we can now make connections and update info
        private void JDRemote_versionUpdated(object sender, EventArgs e)
        {
            bar.IsIndeterminate = false;
            update();
        }

        private void handleReceivedSpeed(string s)
        {
            try
            {
                // On a malformed reply the previous speed is kept and added to the graph again, so
                // the graph still gets one point per reply.
                App.ViewModel.currentSpeed = Int32.Parse(s);
            }
            catch (FormatException) { }

            // Update the graph
            speedLineGraph.addPoint(App.ViewModel.currentSpeed);
        }

        private void handleReceivedCurrentDownloads(string s)
        {
            try
            {
                App.ViewModel.currentDownloads = Int32.Parse(s);
            }
            catch (FormatException) { }
        }

        private void handleReceivedSpeedLimit(string s)
        {
            try
            {
                App.ViewModel.speedLimit = Int32.Parse(s);
            }
            catch (FormatException) { }
        }

        private void handleReceivedDownloadStatus(string s)
        {
            App.ViewModel.downloadStatus = s;

            // Any status other than these two leaves the buttons as they were.
            if (s == "RUNNING")
            {
                startButton.IsEnabled = false;
                stopButton.IsEnabled = true;
            }
            else if (s == "NOT_RUNNING")
            {
                startButton.IsEnabled = true;
                stopButton.IsEnabled = false;
            }
        }

        // Data has been succesfully retrieved from server. Show it to the user.
        private void handleReceivedDownloadListXML(string s)
        {
            JData data = JDRemote.parseXML(s);

            if (data != null)
            {
                App.ViewModel.totalFiles = data.numFiles;
                App.ViewModel.totalPackages = data.numPackages;

                // Visibility depends on packages already held by the view model; the counts from
                // this reply are stored first.
                if (App.ViewModel.packages.Count == 0)
                {
                    emptyBox.Visibility = System.Windows.Visibility.Visible;
                    listBox.Visibility = System.Windows.Visibility.Collapsed;
                }
                else
                {
                    emptyBox.Visibility = System.Windows.Visibility.Collapsed;
                    listBox.Visibility = System.Windows.Visibility.Visible;
                }
            }
        }

        private void onConnectFailed(string message)
        {
            consecutiveErrorCount += 1;
            // The error only appears after three failures in a row; a single success resets the
            // count to 0. For example fail, fail, succeed, fail shows nothing.
            if (consecutiveErrorCount >= 3)
            {
                errorBox.Text = AppResources.couldNotConnect + ". " + message;
                errorBox.Visibility = System.Windows.Visibility.Visible;
                emptyBox.Visibility = System.Windows.Visibility.Collapsed;
                listBox.Visibility = System.Windows.Visibility.Collapsed;
            }
        }

        private void onConnectSucceed(string message)
        {
            consecutiveErrorCount = 0;
            bar.IsIndeterminate = false;
            errorBox.Visibility = System.Windows.Visibility.Collapsed;
        }

        // Pause the current download
        private void pauseButton_Click(object sender, EventArgs e)
        {
            JDRemote.doPause();
        }

        // Stop the current download.
        private void stopButton_Click(object sender, EventArgs e)
        {
            // Buttons switch before the reply arrives; the next status update corrects them if the
            // command did not take effect.
            startButton.IsEnabled = true;
            stopButton.IsEnabled = false;
            JDRemote.doStop();
        }

        // No current Download, start other queued downloads
        private void startButton_Click(object sender, EventArgs e)
        {
            startButton.IsEnabled = false;
            stopButton.IsEnabled = true;
            JDRemote.doStart();
        }

        // Connection settings button clicked
        private void connectionSettings_Click(object sender, EventArgs e)
        {
            NavigationService.Navigate(new Uri("/SettingsPage.xaml", UriKind.Relative));
        }

        private void addButton_Click(object sender, EventArgs e)
        {
            if ((Application.Current as App).IsTrial)
            {
                // In trial mode sending links is replaced by the purchase prompt and nothing is
                // sent.
                purchaseButton_Click(sender, e);
                return;
            }
            sendLinks();
        }

        // add button - send any links in App.ViewModel.links to JD
        private void sendLinks()
        {
            // We copy of the text and send it to the remote end
            // We don't modify the link list here
            // This way if the link are incorrect we can resubmit it
            // And the links are removed, if and only if, the remote host 
            // acknowledges that its got them.
            if (App.ViewModel.links.Count > 0)
            {
                String linkStr = "";
                foreach (JFile item in App.ViewModel.links)
                    linkStr = linkStr + item.file_browser_url + " ";
                // The queue is cleared only when the reply begins with "Link(s) added.", so a
                // failed or unexpected reply leaves the links ready to resend.
                JDRemote.addLinks(linkStr, true, s =>
                    { if(s.StartsWith("Link(s) added.")) // Check that the links were accepted
                        App.ViewModel.links.Clear(); });
            }
        }

        // User clicked speed limit menu item
        private void SpeedLimit_Click(object sender, EventArgs e)
        {
            NavigationService.Navigate(new Uri("/SpeedLimitPage.xaml", UriKind.Relative));
        }

        // Shutdown menu item clicked. Confirm through a messagebox
        private void Shutdown_Click(object sender, EventArgs e)
        {
            string messageBoxText = AppResources.areYouSure;
            string caption = AppResources.progressLost;
            List<string> buttons = new List<string>();
            buttons.Add(AppResources.shutdown);
            buttons.Add(AppResources.restart);
            
            Guide.BeginShowMessageBox(messageBoxText, caption, buttons, 0, MessageBoxIcon.None,
                (asyncResult) =>
                {
                    int? dialogResult = Guide.EndShowMessageBox(asyncResult);

                    // 0 is shutdown and 1 is restart, matching the order the buttons were added;
                    // dismissing the dialog does neither.
                    if (dialogResult == 0)
                        JDRemote.doShutdown();
                    else if (dialogResult == 1)
                        JDRemote.doRestart();
                }, null);
        }

        // linkgrabber browser appbar button
        private void browserButton_Click(object sender, EventArgs e)
        {
            NavigationService.Navigate(new Uri("/BrowserPage.xaml", UriKind.Relative));
        }

        // User wants to remove link from list of links to grab
        private void DeleteContextItem_Click(object sender, RoutedEventArgs e)
        {
            // Fetch the data context(the corresponding JFile)
            JFile fileToDelete = (sender as MenuItem).DataContext as JFile;
            
            // Remove it
            App.ViewModel.links.Remove(fileToDelete);
        }

        private void pasteButton_Click(object sender, EventArgs e)
        {
            NavigationService.Navigate(new Uri("/AddPage.xaml", UriKind.Relative));
        }
    }
}
