/*
 * Holds one download package as bindable data: its files plus display-ready stats, each setter
 * raising PropertyChanged only on change. The ETA is kept as a TimeSpan parsed from text such as
 * "1d:2h:3m:4s", or "~" for unknown, and is read back formatted as clock text or a localized
 * finished or waiting word. Both constructors hook CollectionChanged on the files collection so
 * isNonExpandable is re-announced when files are added or removed, and add() also keeps
 * package_linkstotal equal to the file count.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Collections.ObjectModel;

namespace _7Downloader
{
    public class JPackage : INotifyPropertyChanged
    {
        ObservableCollection<JFile> _files;
        public ObservableCollection<JFile> files { 
            get {return _files;}
            set
            {
                if (value != _files)
                {
                    _files = value;
                    NotifyPropertyChanged("files");
                    // isNonExpandable is computed from the collection, so it is announced along
                    // with the replacement.
                    NotifyPropertyChanged("isNonExpandable");
                }
            }
        }

        public bool isNonExpandable
        {
            get {
                // True for zero or one file, so only packages with two or more files count as
                // expandable.
                return _files.Count <= 1;
            }
        }

        TimeSpan _package_ETA;
        public string package_ETA
        {
            get
            {
                // MaxValue is the unknown marker from parseETA; it reads as finished only when
                // package_percent is exactly 100.0, otherwise as waiting.
                if (_package_ETA == TimeSpan.MaxValue)
                {
                    if (package_percent == 100.0)
                        return AppResources.finished;
                    else
                        return AppResources.waiting;
                }
                else if (_package_ETA.Days > 0)
                    return _package_ETA.ToString("dd\\:hh\\:mm\\:ss");
                else
                    return _package_ETA.ToString("hh\\:mm\\:ss");
            }
            set
            {
                // The incoming text is compared with the TimeSpan's default text such as
                // "02:03:04", not with the getter's output or the last string set.
                if (value != _package_ETA.ToString())
                {
                    _package_ETA = parseETA(value);
                    NotifyPropertyChanged("package_ETA");
                }
            }
        }

		int _package_linksinprogress;
		public int package_linksinprogress
		{
			get { return _package_linksinprogress; }
			set
			{
				if (value != _package_linksinprogress)
				{
					_package_linksinprogress = value;
					NotifyPropertyChanged("package_linksinprogress");
				}
			}
		}

		int _package_linkstotal;
		public int package_linkstotal
		{
			get { return _package_linkstotal; }
			set
			{
				if (value != _package_linkstotal)
				{
					_package_linkstotal = value;
					NotifyPropertyChanged("package_linkstotal");
				}
			}
		}

		string _package_loaded;
		public string package_loaded
		{
			get { return _package_loaded; }
			set
			{
				if (value != _package_loaded)
				{
					_package_loaded = value;
					NotifyPropertyChanged("package_loaded");
				}
			}
		}

		string _package_size;
		public string package_size
		{
			get { return _package_size; }
			set
			{
				if (value != _package_size)
				{
					_package_size = value;
					NotifyPropertyChanged("package_size");
				}
			}
		}

		string _package_todo;
		public string package_todo
		{
			get { return _package_todo; }
			set
			{
				if (value != _package_todo)
				{
					_package_todo = value;
					NotifyPropertyChanged("package_todo");
				}
			}
		}

		string _package_name;
		public string package_name
		{
			get { return _package_name; }
			set
			{
				if (value != _package_name)
				{
					_package_name = value;
					NotifyPropertyChanged("package_name");
				}
			}
		}

		double _package_percent;
		public double package_percent
		{
			get { return _package_percent; }
			set
			{
				if (value != _package_percent)
				{
					_package_percent = value;
					NotifyPropertyChanged("package_percent");
				}
			}
		}

		string _package_speed;
		public string package_speed
		{
			// The stored text is returned with "/" and the localized second abbreviation appended,
			// while the setter compares against the stored text alone.
			get { return _package_speed + "/" + AppResources.secondAbbreviation; }
			set
			{
				if (value != _package_speed)
				{
					_package_speed = value;
					NotifyPropertyChanged("package_speed");
				}
			}
		}

        public JPackage() { 
			_files = new ObservableCollection<JFile>();
            _files.CollectionChanged += _files_CollectionChanged;
        }

        void _files_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            // Any add, remove or reset of files re-announces isNonExpandable.
            NotifyPropertyChanged("isNonExpandable");
        }

		/// <summary>
		/// Like the parameterless constructor, this one hooks CollectionChanged, so later add()
		/// calls refresh isNonExpandable.
		/// </summary>
		public JPackage(string neweta, int newinProgress, int newtotal, string newloaded, string newsize, string newremaining, string newname, double newpercent, string newspeed)
		{
			_files = new ObservableCollection<JFile>();
			_files.CollectionChanged += _files_CollectionChanged;
			this.package_linksinprogress =	newinProgress;
			this.package_linkstotal =			newtotal;
			this.package_loaded =				newloaded;
			this.package_size =					newsize;
			this.package_todo =					newremaining;
			this.package_name =					newname;
			this.package_percent =				newpercent;
			this.package_speed =				newspeed;
			this.package_ETA =					neweta;
		}

		/// <summary>
		/// Splits on ':' and reads each part by its last letter as days, hours, minutes or seconds,
		/// ignoring parts without one; "2h:15m" gives 2:15:00. A part whose number fails to parse
		/// zeroes the units read so far, yet later parts still count, so "1d:xh:5m" gives 5
		/// minutes.
		/// </summary>
		private TimeSpan parseETA(string neweta)
		{
			// "~" means no estimate; the getter turns MaxValue into the finished or waiting text.
			if (neweta == "~")
				return TimeSpan.MaxValue;

			int days = 0, hours = 0, minutes = 0, seconds = 0;
			foreach (string val in neweta.Split(':'))
			{
				try
				{
					if (val.EndsWith("d")) days = int.Parse(val.Substring(0, val.Length - 1));
					else if (val.EndsWith("h")) hours = int.Parse(val.Substring(0, val.Length - 1));
					else if (val.EndsWith("m")) minutes = int.Parse(val.Substring(0, val.Length - 1));
					else if (val.EndsWith("s")) seconds = int.Parse(val.Substring(0, val.Length - 1));
				}
				catch (FormatException)
				{
					days = 0;
					hours = 0;
					minutes = 0;
					seconds = 0;
				}
			}

			return new TimeSpan(days, hours, minutes, seconds);
		}

		public void add(JFile file)
		{
			this._files.Add(file);
			// Keeps package_linkstotal in step with the file count, while CollectionChanged
			// separately refreshes isNonExpandable.
			this.package_linkstotal = this._files.Count;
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
}
