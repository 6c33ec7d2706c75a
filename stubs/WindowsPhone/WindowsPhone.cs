// Stand-in for the few Windows Phone 7.1 (Silverlight for Windows Phone) types that the
// phone-independent files of src/ touch, so that the test project can build them on .NET.
// It is no phone runtime: it holds only the members those files call, and it is never part of
// the phone app, which the Windows Phone SDK builds against the real assemblies.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace System.Windows
{
    public enum Visibility { Visible, Collapsed }

    public class ApplicationUnhandledExceptionEventArgs : EventArgs { }

    public class Application
    {
        public Dictionary<object, object> Resources { get; } = new Dictionary<object, object>();

        public object RootVisual { get; set; }

        public event EventHandler<ApplicationUnhandledExceptionEventArgs> UnhandledException;

        // Only the phone SDK compiles App.xaml, so nothing is loaded here.
        protected void InitializeComponent() { }
    }
}

namespace System.Windows.Controls { }
namespace System.Windows.Ink { }
namespace System.Windows.Media.Animation { }

namespace System.Windows.Navigation
{
    public class NavigationEventArgs : EventArgs { }

    public class NavigationFailedEventArgs : EventArgs { }

    public class UriMapping
    {
        public Uri Uri { get; set; }
        public Uri MappedUri { get; set; }
    }

    public class UriMapper
    {
        public Collection<UriMapping> UriMappings { get; } = new Collection<UriMapping>();
    }
}

namespace System.IO.IsolatedStorage
{
    // In-memory settings store; the phone keeps them in the application's isolated storage.
    public class IsolatedStorageSettings
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();

        public static IsolatedStorageSettings ApplicationSettings { get; } = new IsolatedStorageSettings();

        public bool Contains(string key)
        {
            return values.ContainsKey(key);
        }

        public object this[string key]
        {
            get { return values[key]; }
            set { values[key] = value; }
        }
    }
}

namespace Microsoft.Phone.Controls
{
    using System.Windows.Navigation;

    public class PhoneApplicationFrame
    {
        public UriMapper UriMapper { get; set; }

        public event EventHandler<NavigationEventArgs> Navigated;

        public event EventHandler<NavigationFailedEventArgs> NavigationFailed;
    }

    public class TransitionFrame : PhoneApplicationFrame { }
}

namespace Microsoft.Phone.Marketplace
{
    // No store answers here: the application always counts as unpaid.
    public class LicenseInformation
    {
        public bool IsTrial()
        {
            return true;
        }
    }
}

namespace Microsoft.Phone.Shell
{
    public enum IdleDetectionMode { Enabled, Disabled }

    public class PhoneApplicationService
    {
        public static PhoneApplicationService Current { get; } = new PhoneApplicationService();

        public IdleDetectionMode UserIdleDetectionMode { get; set; }
    }

    public class LaunchingEventArgs : EventArgs { }

    public class ActivatedEventArgs : EventArgs { }

    public class DeactivatedEventArgs : EventArgs { }

    public class ClosingEventArgs : EventArgs { }
}
