/*
 * Holds one downloadable link as bindable data, each setter raising PropertyChanged only when the
 * stored value changes. The browser page creates instances with file_available, file_browser_url
 * and file_name set; the six-argument constructor fills hoster, name, package, percent, speed and
 * status instead. availableBool and opacity are read-only values computed from stored fields, and
 * file_percent also announces opacity. JData bundles a package collection with package and file
 * counts.
 */
using System;
using System.ComponentModel;

namespace _7Downloader
{
    public class JFile : INotifyPropertyChanged
    {
        public JFile() { }

        /// <summary>
        /// file_available, file_browser_url, file_download_url and file_size stay null with this
        /// constructor.
        /// </summary>
        public JFile(string myhost, string myname, string mypackage, double mypercent, int myspeed, string mystatus) {
            file_hoster = myhost;
            file_name = myname;
            file_package = mypackage;
            file_percent = mypercent;
            file_speed = myspeed;
            file_status = mystatus;
        }
        
        string _file_available;
        public string file_available {
            get { return _file_available; }
            set
            {
                // Unchanged values raise no event, so setting the same value twice notifies once.
                if (value != _file_available)
                {
                    _file_available = value;
                    NotifyPropertyChanged("file_available");
                }
            }
        }

        public bool availableBool
        { 
            get
            {
                // Exact, case-sensitive match; "true", null or any other text gives false.
                return _file_available == "TRUE";
            }
        }

        string _file_browser_url;
        public string file_browser_url
        {
            get { return _file_browser_url; }
            set
            {
                if (value != _file_browser_url)
                {
                    _file_browser_url = value;
                    NotifyPropertyChanged("file_browser_url");
                }
            }
        }
        
        string _file_download_url;
        public string file_download_url
        {
            get { return _file_download_url; }
            set
            {
                if (value != _file_download_url)
                {
                    _file_download_url = value;
                    NotifyPropertyChanged("file_download_url");
                }
            }
        }
        
        string _file_hoster;
        public string file_hoster
        {
            get { return _file_hoster; }
            set
            {
                if (value != _file_hoster)
                {
                    _file_hoster = value;
                    NotifyPropertyChanged("file_hoster");
                }
            }
        }

        string _file_name;
        public string file_name 
        {
            get { return _file_name; }
            set
            {
                if (value != _file_name)
                {
                    _file_name = value;
                    NotifyPropertyChanged("file_name");
                }
            }
        }
        
        string _file_package;
        public string file_package
        {
            get { return _file_package; }
            set
            {
                if (value != _file_package)
                {
                    _file_package = value;
                    NotifyPropertyChanged("file_package");
                }
            }
        }

        string _file_size;
        public string file_size
        {
            get { return _file_size; }
            set
            {
                if (value != _file_size)
                {
                    _file_size = value;
                    NotifyPropertyChanged("file_size");
                }
            }
        }

        double _file_percent;
        public double file_percent
        {
            get { return _file_percent; }
            set
            {
                if (value != _file_percent)
                {
                    _file_percent = value;
                    NotifyPropertyChanged("file_percent");
                    // opacity is computed from file_percent and has no setter, so bindings to it
                    // are refreshed here.
                    NotifyPropertyChanged("opacity");
                }
            }
        }

        public double opacity
        {
            get
            {
                // For example a percent of 0.0 shows half opacity, while any positive percent such
                // as 0.1 shows full.
                if (file_percent > 0.0)
                    return 1.0;
                else
                    return 0.5;
            }
        }

        int _file_speed;
        public int file_speed
        {
            get { return _file_speed; }
            set
            {
                if (value != _file_speed)
                {
                    _file_speed = value;
                    NotifyPropertyChanged("file_speed");
                }
            }
        }

        string _file_status;
        public string file_status
        {
            get { return _file_status; }
            set
            {
                if (value != _file_status)
                {
                    _file_status = value;
                    NotifyPropertyChanged("file_status");
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void NotifyPropertyChanged(String propertyName)
        {
            // The handler is read into a local once, so the null check and the call use the same
            // delegate.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (null != handler)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }

    /// <summary>
    /// Plain container with public fields and no change notification; totalSize is not set by the
    /// constructor.
    /// </summary>
    public class JData
    {
        public System.Collections.ObjectModel.ObservableCollection<JPackage> packages;
        public int numPackages;
        public int numFiles;
        public string totalSize;

        public JData(System.Collections.ObjectModel.ObservableCollection<JPackage> packages, int numPackages, int numFiles)
        {
            this.packages = packages; this.numPackages = numPackages; this.numFiles = numFiles;
        }
    }
}
