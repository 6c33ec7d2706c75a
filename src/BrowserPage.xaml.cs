/*
 * Runs an in-app web browser whose local files live in the isolated-storage folder
 * "browsercontent", and turns the current page into a copy where each http(s) URL in the page text
 * gets a button that sends it to the app. The constructor seeds that folder on first run, reopens
 * the page saved in application settings, and wires the browser's navigation events, which keep a
 * bounded history of visited URIs. OnNavigatingFrom writes the last history entry back to settings
 * for the next launch. The detect-links button saves the page HTML through saveModifiedPage, which
 * injects a script calling window.external.Notify, and then navigates to that saved copy.
 * ScriptNotify receives a clicked URL and adds it to the shared App.ViewModel.links collection
 * unless an entry with that URL is already there.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using _7Downloader;
using System.Text.RegularExpressions;
using System.Text;
using Microsoft.Xna.Framework;

namespace _7Downloader
{
    public partial class BrowserPage : PhoneApplicationPage
    {
        /// <summary>
        /// Cap on browserHistory entries; Navigated removes the oldest entry once the count goes
        /// past it.
        /// </summary>
        private readonly int historysize = 16;
        /// <summary>
        /// Visited URIs in visit order, the last entry being the page on show; the generated link
        /// page and repeat visits to the same URL are never added.
        /// </summary>
        private List<System.Uri> browserHistory;
        /// <summary>
        /// Used as the asset name read from the app package, as the storage path written, and,
        /// relative to the browser Base, as the src of every injected button image.
        /// </summary>
        private readonly string pngFile = "browsercontent/" + "browserbutton.png";
        /// <summary>
        /// Local start page name, resolved against the browser Base; also stored in settings as the
        /// marker that means "open the local start page".
        /// </summary>
        private readonly string firstLaunchFile = "firstlaunch.html";
        /// <summary>
        /// Generated copy written by saveModifiedPage; the Navigating and Navigated handlers skip
        /// this name, so it never reaches the address box or the history.
        /// </summary>
        private readonly string currentFile = "currentpage.htm";
        private readonly string settingsHomepageKey = "homepage";
        
        public BrowserPage()
        {
            InitializeComponent();
            buildAppBars();
            ContentPanel.Loaded += ContentPanel_Loaded;
            // With this Base, relative Uris such as the start page and the generated copy resolve
            // to files inside the isolated-storage folder.
            this.browserControl.Base = "browsercontent";
            this.browserControl.Navigating += browserControl_Navigating;
            this.browserControl.LoadCompleted += browserControl_LoadCompleted;
            this.browserControl.Navigated += browserControl_Navigated;
            this.browserControl.ScriptNotify += browserControl_ScriptNotify;
            browserHistory = new List<Uri>();

            IsolatedStorageFile isoFile = IsolatedStorageFile.GetUserStoreForApplication();
            // Seeding runs only when the folder is absent, so later launches reuse the icon and
            // start page already written.
            if (!isoFile.DirectoryExists("browsercontent"))
            {
                isoFile.CreateDirectory("browsercontent");
                CopyBinaryFile(pngFile, replace:true);
                CreateTextFile("browsercontent/" + firstLaunchFile, AppResources.startPageHtml, true);
            }

            string homepage = firstLaunchFile;
            IsolatedStorageSettings settings = IsolatedStorageSettings.ApplicationSettings;
            if (settings.Contains(settingsHomepageKey))
            {
                // The cast throws if the stored value is not a string; the empty catch keeps the
                // start page as the default.
                try
                {
                    homepage = (string)settings[settingsHomepageKey];
                }
                catch (Exception)
                {
                }
            }
            else
            {
                // On first run the marker is stored, so later launches find the key.
                settings.Add(settingsHomepageKey, firstLaunchFile);
            }

            // The marker is a bare file name, resolved as relative; any other stored value came
            // from AbsoluteUri in OnNavigatingFrom, so it is parsed as absolute.
            if (homepage == firstLaunchFile)
                this.browserControl.Navigate(new Uri(homepage, UriKind.Relative));
            else
                this.browserControl.Navigate(new Uri(homepage, UriKind.Absolute));
        }

        /// <summary>
        /// Buttons are addressed by position, so index 0 must be the back button and index 1 the
        /// detect-links button in the page's app bar.
        /// </summary>
        private void buildAppBars()
        {
            ((ApplicationBarIconButton)ApplicationBar.Buttons[0]).Text = AppResources.back;
            ((ApplicationBarIconButton)ApplicationBar.Buttons[1]).Text = AppResources.detectLinks;
        }

        protected override void OnNavigatingFrom(System.Windows.Navigation.NavigatingCancelEventArgs e)
        {
            IsolatedStorageSettings settings = IsolatedStorageSettings.ApplicationSettings;
            try
            {
                // Last() throws on an empty history, for example when leaving before any page has
                // loaded; the catch then stores the start-page marker instead.
                settings[settingsHomepageKey] = this.browserHistory.Last().AbsoluteUri;
            }
            catch (Exception)
            {
                settings[settingsHomepageKey] = firstLaunchFile;
            }
            
        }

        protected override void OnOrientationChanged(OrientationChangedEventArgs e)
        {
            base.OnOrientationChanged(e);

            // The system tray is hidden in either landscape orientation and shown again in
            // portrait.
            if (e.Orientation == PageOrientation.LandscapeLeft ||
                e.Orientation == PageOrientation.LandscapeRight)
            {
                SystemTray.IsVisible = false;
            }
            else
            {
                SystemTray.IsVisible = true;
            }
        }

        void browserControl_Navigating(object sender, NavigatingEventArgs e)
        {
            // The two local pages skip the busy bar and the address update, so while the generated
            // copy is on show the address box keeps the real site's URL and detect-links stays
            // disabled.
            if (e.Uri.OriginalString != currentFile && e.Uri.OriginalString != firstLaunchFile)
            {
                this.busyBar.IsIndeterminate = true;
                this.AddressBox.Text = e.Uri.OriginalString;
                ((ApplicationBarIconButton)this.ApplicationBar.Buttons[1]).IsEnabled = true;
            }
        }

        void browserControl_LoadCompleted(object sender, System.Windows.Navigation.NavigationEventArgs e)
        {
            this.busyBar.IsIndeterminate = false;
        }

        private void browserControl_Navigated(object sender, System.Windows.Navigation.NavigationEventArgs e)
        {
            // The generated page is kept out of history, so Back from it returns to
            // browserHistory.Last(); a repeat of the last URL, as on reload, adds nothing.
            if (e.Uri.OriginalString != currentFile)
            {
                if(browserHistory.Count == 0 ||
                    (browserHistory.Count > 0 && e.Uri.OriginalString != browserHistory.Last().OriginalString))
                {
                    browserHistory.Add(e.Uri);
                    // With the cap of 16, a 17th entry removes index 0, so the count stays at 16.
                    if (browserHistory.Count > historysize)
                    {
                        browserHistory.RemoveAt(0);
                    }
                }
            }
            this.busyBar.IsIndeterminate = false;
        }

        private void saveModifiedPage(string source)
        {
            // Intercept link clicks with the javascript function sendTextTo7Downloader
            string headPattern = @"(<\s*head[^>]*>)";
            // Every opening head tag is kept through ${1} and followed by a script whose function
            // passes its text to window.external.Notify, which the browser control raises as
            // ScriptNotify.
            source = Regex.Replace(source, headPattern, "${1}<script language=\"javascript\">function sendTextTo7Downloader(text){window.external.Notify(text);}</script>", RegexOptions.IgnoreCase | RegexOptions.Multiline);

            // Fix base
            string baseUrlPattern = @"<base\s+href\s*=\s*""([^\s""]+)""[^>]*>";
            Match baseUrlMatch = Regex.Match(source, baseUrlPattern, RegexOptions.IgnoreCase | RegexOptions.Multiline);
            // Only the first base element with a double-quoted href is handled.
            if (baseUrlMatch.Length > 0)
            {
                source = source.Remove(baseUrlMatch.Index, baseUrlMatch.Length);
                string fixBaseAbsolutePattern = @"""(/[^/>])";
                string baseUrl = baseUrlMatch.Groups[1].Value;
                baseUrl = baseUrl.TrimEnd(new char[]{'/', });

                source = Regex.Replace(source, fixBaseAbsolutePattern, "\"" + baseUrl + "${1}");
            }

            // Set image to click handler and make links simple plain text, so the site doesn't resolve them on clicking
            string linkPattern = @">\s*[^<\s][^<]*<";
            // The pattern matches each run of text between a '>' and the next '<' that holds a
            // non-space character, which covers text nodes and also script or style bodies; each
            // match is rewritten by evaluator.
            source = Regex.Replace(source, linkPattern, new MatchEvaluator(evaluator), RegexOptions.IgnoreCase | RegexOptions.Multiline);

            // replace:true overwrites the copy made by any earlier detection.
            CreateTextFile("browsercontent/" + currentFile, source, true);
        }

        private string evaluator(Match m)
        {
            string text = m.Value;
            string httpPattern = @"(https?://[^<\s]+)";
            string imagePattern = @"<img style=""width:32;height:32;"" src=""browserbutton.png"" onclick=""sendTextTo7Downloader('${1}')""/>${1}";
            text = Regex.Replace(text, httpPattern, imagePattern, RegexOptions.IgnoreCase | RegexOptions.Multiline);
            return text;
        }

        /// <summary>
        /// e.Value is the URL passed by the injected script; a URL already present as some entry's
        /// file_browser_url is ignored.
        /// </summary>
        void browserControl_ScriptNotify(object sender, Microsoft.Phone.Controls.NotifyEventArgs e)
        {
            foreach (JFile file in App.ViewModel.links)
            {
                if (file.file_browser_url == e.Value)
                    return;
            }
            string title = "";
            {
                // Takes the text of the first title element in the head as the link name. With no
                // match Groups[1] is empty and the fallback name is used.
                string pattern = @"<\s*head[^>]*>[\s\S]*?<\s*title[^>]*>([^<]+)";
                // SaveToString reads the document on show, normally the generated copy, whose head
                // still holds the page's own title since only a script was inserted after the head
                // tag.
                Match m = Regex.Match(browserControl.SaveToString(), pattern, RegexOptions.IgnoreCase | RegexOptions.Multiline);
                if (m.Groups.Count > 0)
                {
                    title = m.Groups[1].Value;
                }
                if (title.Trim() == "")
                    title = "Browser link";
                // file_available "TRUE" is the value that makes JFile.availableBool true.
                App.ViewModel.links.Add(new JFile() { file_available = "TRUE", file_browser_url = e.Value, file_name = title });
            }
        }

        private void ApplicationBarIconButton_Click(object sender, EventArgs e)
        {
            // The button disables itself here; browserControl_Navigating enables it again on the
            // next navigation to a non-local page.
            this.loadingOverlay.Visibility = Visibility.Visible;
            this.loadingOverlayBar.IsIndeterminate = true;
            ((ApplicationBarIconButton)this.ApplicationBar.Buttons[1]).IsEnabled = false;
            if (this.browserControl.Source.OriginalString != currentFile)
            {
                // Queued on the dispatcher, so the save and navigation run after this handler has
                // returned.
                this.Dispatcher.BeginInvoke(() => {
                    var source = browserControl.SaveToString();

                    saveModifiedPage(source);
                    browserControl.Navigate(new Uri(currentFile, UriKind.Relative));

                    this.loadingOverlay.Visibility = Visibility.Collapsed;
                    this.loadingOverlayBar.IsIndeterminate = false;
                });
            }
        }

        private void ApplicationBarIconButton_Click_1(object sender, EventArgs e)
        {
            // The generated link page is not in history, so Back from it returns to the real site,
            // the last entry. Else it needs a previous entry: the current page is removed, and the
            // target is re-added when Navigated fires.
            if (this.browserControl.Source.OriginalString == currentFile && browserHistory.Count > 0)
            {
                this.browserControl.Navigate(browserHistory.Last());
            }
            else if (browserHistory.Count > 1)
            {
                // For example with history [A, B, C] on C, goTo is B and C is removed, leaving [A,
                // B]; Navigated then sees B equal to the last entry and adds nothing.
                Uri goTo = browserHistory.ElementAt(browserHistory.Count - 2);
                browserHistory.RemoveAt(browserHistory.Count - 1); // delete current URL
                this.browserControl.Navigate(goTo);
            }
        }

        private void AddressBox_KeyUp(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                string action = AddressBox.Text;
                if (!action.Contains("://"))
                {
                    action = "http://" + AddressBox.Text;
                }

                if (Uri.IsWellFormedUriString(action, UriKind.Absolute))
                {
                    AddressBox.Text = action;
                    // Takes focus away from the address box before navigating.
                    this.Focus();
                    this.browserControl.Navigate(new Uri(AddressBox.Text, UriKind.Absolute));
                }
            }
        }

        private void ContentPanel_Loaded(object sender, RoutedEventArgs e)
        {
            // Making the page a tab stop lets the this.Focus() call in AddressBox_KeyUp take
            // focus.
            this.IsTabStop = true;
            SystemTray.BackgroundColor = (System.Windows.Media.Color)Application.Current.Resources["PhoneChromeColor"];
        }

        private void AddressBox_GotFocus(object sender, RoutedEventArgs e)
        {
            AddressBox.SelectAll();
        }

        /// <summary>
        /// Writes contents as UTF-8 bytes; an existing file is kept unless replace is true, in
        /// which case CreateFile overwrites it.
        /// </summary>
        private void CreateTextFile(string filename, String contents, bool replace = false)
        {
            IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication();
            if (!store.FileExists(filename) || replace)
            {
                IsolatedStorageFileStream fileStream = store.CreateFile(filename);
                byte[] bytes = System.Text.Encoding.UTF8.GetBytes(contents);
                fileStream.Write(bytes, 0, bytes.Length);
                fileStream.Close();
            }
        }

        /// <summary>
        /// Reads the package asset of the same relative name through TitleContainer and writes its
        /// text as UTF-8 to that path in isolated storage, keeping an existing file unless replace
        /// is true.
        /// </summary>
        private void CopyTextFile(string filename, bool replace = false)
        {
            IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication();
            if (!store.FileExists(filename) || replace)
            {
                StreamReader reader = new StreamReader(TitleContainer.OpenStream(filename));
                IsolatedStorageFileStream fileStream = store.CreateFile(filename);
                string res = reader.ReadToEnd();
                byte[] bytes = System.Text.Encoding.UTF8.GetBytes(res);
                fileStream.Write(bytes, 0, bytes.Length);
                reader.Close();
                fileStream.Close();
            }
        }

        /// <summary>
        /// Copies the package asset of the same relative name into isolated storage in 512-byte
        /// chunks, with fileLen counting bytes left; for 1300 bytes it writes 512 (788 left), 512
        /// (276 left), then 276, after which fileLen is -236 and the loop ends. An empty asset
        /// writes 0 bytes and stops after one pass.
        /// </summary>
        private void CopyBinaryFile(string filename, bool replace = false)
        {
            IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication();
            if (!store.FileExists(filename) || replace)
            {
                BinaryReader reader = new BinaryReader(TitleContainer.OpenStream(filename));
                IsolatedStorageFileStream fileStream = store.CreateFile(filename);

                bool dataFullyRead = false;
                Int64 fileLen = reader.BaseStream.Length;
                int bufferLen = 512;
                while (!dataFullyRead)
                {
                    if (fileLen < 512)
                    {
                        bufferLen = Convert.ToInt32(fileLen);
                        fileStream.Write(reader.ReadBytes(bufferLen), 0, bufferLen);
                    }
                    else
                    {
                        fileStream.Write(reader.ReadBytes(bufferLen), 0, bufferLen);
                    }

                    fileLen -= 512;
                    if (fileLen <= 0)
                    {
                        dataFullyRead = true;
                    }
                }
                reader.Close();
                fileStream.Close();
            }
        }
    }
}
