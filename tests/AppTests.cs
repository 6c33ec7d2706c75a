using System;
using System.Collections.ObjectModel;
using System.IO;
using System.IO.IsolatedStorage;
using System.Reflection;
using System.Runtime.CompilerServices;
using Microsoft.Phone.Shell;
using Xunit;

namespace _7Downloader.Tests
{
    public class AppTests
    {
        const string LinkFile = "linkgrabberContents.dat";

        // App.xaml hands these lifecycle events to App's private handlers; the test raises them
        // the same way. The constructor needs App.xaml's resources, which only the phone SDK loads.
        static void Raise(string handler, EventArgs e)
        {
            App app = (App)RuntimeHelpers.GetUninitializedObject(typeof(App));
            typeof(App).GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(app, new object[] { null, e });
        }

        [Fact]
        public void CollectedLinksSurviveClosingAndADamagedFileDoesNotStopTheLaunch()
        {
            IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication();
            try
            {
                App.ViewModel.links = new ObservableCollection<JFile> { new JFile { file_name = "page", file_browser_url = "http://example.org/a" } };
                Raise("Application_Closing", new ClosingEventArgs());
                App.ViewModel.links = new ObservableCollection<JFile>();
                Raise("Application_Launching", new LaunchingEventArgs());
                Assert.Equal("http://example.org/a", Assert.Single(App.ViewModel.links).file_browser_url);

                using (StreamWriter damaged = new StreamWriter(store.CreateFile(LinkFile)))
                    damaged.Write("<?xml version=\"1.0\"?><ArrayOfJFile><JFile><file_na");
                Raise("Application_Launching", new LaunchingEventArgs());
                Assert.Single(App.ViewModel.links);
            }
            finally
            {
                store.DeleteFile(LinkFile);
                App.ViewModel.links = null;
            }
        }
    }
}
