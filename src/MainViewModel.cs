/*
 * Holds the app-wide bindable state: the download packages, the links collected by the browser
 * page, totals, current speed and download status, each setter raising PropertyChanged only on
 * change. links is created on first read, so callers such as the browser page can add to it
 * without assigning a collection first. speedLimit also re-announces speedLimitVisibility when the
 * limit crosses zero. LoadData only sets IsDataLoaded, and Refresh does nothing. A delegate type
 * for handlers taking a message string is declared alongside.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using System.Collections.ObjectModel;

namespace _7Downloader
{
    public class MainViewModel : INotifyPropertyChanged
    {
        # region properties
        public bool isInTrialMode
        {
            get
            {
                // The license state is queried anew through a fresh LicenseInformation on every
                // read, with no caching.
                Microsoft.Phone.Marketplace.LicenseInformation li = new Microsoft.Phone.Marketplace.LicenseInformation();
                return li.IsTrial();
                
            }
        }

        ObservableCollection<JPackage> _packages;
        public ObservableCollection<JPackage> packages
        {
            get { return _packages; }
            set
            {
                if (value != _packages)
                {
                    _packages = value;
                    NotifyPropertyChanged("packages");
                }
            }
        }

        ObservableCollection<JFile> _links;
        public ObservableCollection<JFile> links
        {
            get {
                // The first read creates an empty collection without raising a notification.
                if (_links == null)
                {
                    _links = new ObservableCollection<JFile>();
                }
                return _links;
            }
            set
            {
                if (value != _links)
                {
                    _links = value;
                    NotifyPropertyChanged("links");
                }
            }
        }

        int _totalPackages;
        public int totalPackages
        {
            get { return _totalPackages; }
            set
            {
                if (value != _totalPackages)
                {
                    _totalPackages = value;
                    NotifyPropertyChanged("totalPackages");
                }
            }
        }

        int _totalFiles;
        public int totalFiles
        {
            get { return _totalFiles; }
            set
            {
                if (value != _totalFiles)
                {
                    _totalFiles = value;
                    NotifyPropertyChanged("totalFiles");
                }
            }
        }

        int _currentSpeed;
        public int currentSpeed
        {
            get { return _currentSpeed; }
            set
            {
                if (value != _currentSpeed)
                {
                    _currentSpeed = value;
                    NotifyPropertyChanged("currentSpeed");
                }
            }
        }

        string _downloadStatus;
        public string downloadStatus
        {
            get { return _downloadStatus; }
            set
            {
                if (value != _downloadStatus)
                {
                    _downloadStatus = value;
                    NotifyPropertyChanged("downloadStatus");
                }
            }
        }

        int _speedLimit;
        public int speedLimit
        {
            get { return _speedLimit; }
            set
            {
                if (value != _speedLimit)
                {
                    bool needToNotify = false;
                    // Visibility changes only when the limit turns positive or stops being so, so it
                    // is re-announced only then.
                    if ((_speedLimit > 0) != (value > 0))
                        needToNotify = true;
                    // whenever the speed limit might change close state
                    _speedLimit = value;
                    // For example going from 0 to 50 raises both events, while going from 50 to 80
                    // raises only speedLimit.
                    NotifyPropertyChanged("speedLimit");
                    if(needToNotify)
                        NotifyPropertyChanged("speedLimitVisibility");
                }
            }
        }

        public Visibility speedLimitVisibility
        {
            get
            {
                // Zero and negative limits both collapse the display.
                if (speedLimit > 0)
                    return Visibility.Visible;
                else
                    return Visibility.Collapsed;
            }
        }

        int _currentDownloads;
        public int currentDownloads
        {
            get { return _currentDownloads; }
            set
            {
                if (value != _currentDownloads)
                {
                    _currentDownloads = value;
                    NotifyPropertyChanged("currentDownloads");
                }
            }
        }
         #endregion
        public MainViewModel()
        {
        }
        
        public bool IsDataLoaded
        {
            get;
            // Only LoadData sets this, and nothing here resets it to false.
            private set;
        }

        public void LoadData()
        {
            this.IsDataLoaded = true;
        }

        public void Refresh()
        {
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void NotifyPropertyChanged(String propertyName)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (null != handler)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
    public delegate void ConnectionChangedHandler(string message);
}
