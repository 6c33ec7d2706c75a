using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Text.RegularExpressions;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;

namespace _7Downloader
{
    public partial class AddPage : PhoneApplicationPage
    {
        public AddPage()
        {
            InitializeComponent();
            buildAppBars();
        }

        private void buildAppBars()
        {
            (ApplicationBar.Buttons[0] as ApplicationBarIconButton).Text = AppResources.add;
            (ApplicationBar.Buttons[1] as ApplicationBarIconButton).Text = AppResources.cancel;
        }

        // When the user clicks the "Add" button, add all links in the text into the links list, then go back
        private void AddButton_Click(object sender, EventArgs e)
        {
            // Pull each link out of the pasted text and append it as a link in App.ViewModel.links
            string regex = @"(https?://[^<\s]+)";
            // The pattern stops a link at whitespace or '<', so links separated by spaces or
            // newlines, or wrapped in markup, come out one per match; text with no http or https
            // link adds nothing but still returns.
            MatchCollection matches = Regex.Matches(TextField.Text, regex, RegexOptions.IgnoreCase);
            bool matchFound;
            foreach (Match match in matches)
            {
                // Add the link to the links collection only if it isn't a duplicate
                matchFound = false;
                // Duplicates are compared against links already queued and against earlier matches
                // from this same paste, since each match is added before the next is checked; the
                // comparison is case-sensitive even though matching is not.
                foreach (JFile file in App.ViewModel.links)
                {
                    if (file.file_browser_url == match.Groups[0].Value)
                    {
                        matchFound = true;
                        break;
                    }
                }

                if (!matchFound)
                {
                    App.ViewModel.links.Add(new JFile()
                    {
                        file_browser_url = match.Groups[0].Value,
                        file_available = "TRUE",
                        file_name = "Pasted link"
                    });
                }
            }
            NavigationService.GoBack();
        }

        // Go back to the main page
        private void CancelButton_Click(object sender, EventArgs e)
        {
            NavigationService.GoBack();
        }

        // Enable the add button only if text has been entered
        private void TextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // The add button starts disabled until text exists, so an empty paste can never reach
            // AddButton_Click.
            if (((TextBox)sender).Text.Length > 0)
                (ApplicationBar.Buttons[0] as ApplicationBarIconButton).IsEnabled = true;
            else
                (ApplicationBar.Buttons[0] as ApplicationBarIconButton).IsEnabled = false;
        }
    }
}
