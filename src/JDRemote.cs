using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Net;
using System.Net.NetworkInformation;
using System.Windows.Controls;
using System.Xml.Linq;

namespace _7Downloader
{
    public class JDRemote
    {
        /// <summary>
        /// Appended to every request URL as the query string and incremented each time, so no two
        /// requests share a URL.
        /// </summary>
        public static int numRequests = 0;

        /// <summary>
        /// Host and port without a scheme; the App constructor overwrites it from saved settings at
        /// startup.
        /// </summary>
        public static string address = "127.0.0.1:10025";

        /// <summary>
        /// connectFailed is raised with a message for the user, or an empty string when the error
        /// has no specific message; connectSucceeded is raised with "Connected" after each
        /// successful reply that had a callback.
        /// </summary>
        public static event ConnectionChangedHandler connectFailed;
        public static event ConnectionChangedHandler connectSucceeded;
        public static event EventHandler versionUpdated;

        /// <summary>
        /// Stays 0 until updateVersion gets a numeric reply, so until then every version check
        /// below takes the older path.
        /// </summary>
        public static int remoteVersion;

        public static void updateVersion()
        {
            downloadString(s =>
                {
                    try
                    {
                        // versionUpdated is raised only after remoteVersion is stored, so its
                        // handlers see the new value.
                        JDRemote.remoteVersion = int.Parse(s);
                        JDRemote.versionUpdated(null, null);
                    }
                    catch (FormatException)
                    {
                        // A reply that is not a whole number means something answered at the
                        // address but not with a version, and this is reported with the
                        // addressInUse message.
                        connectFailed(AppResources.addressInUse);
                    }
                }, "/get/rcversion");

        }

        public static void getSpeed(Action<string> resultAction)
        {
            downloadString(resultAction, "/get/speed");
        }

        public static void getSpeedLimit(Action<string> resultAction)
        {
            downloadString(resultAction, "/get/speedlimit");
        }

        public static void getNumDownloading(Action<string> resultAction)
        {
            // Remotes at version 12612 or later use the slash-separated path; older ones use the
            // joined form, as in getDownloadListXML.
            if (remoteVersion >= 12612)
            {
                downloadString(resultAction, "/get/downloads/current/count");
            }
            else
            {
                downloadString(resultAction, "/get/downloads/currentcount");
            }
        }

        public static void getDownloadStatus(Action<string> resultAction)
        {
            downloadString(resultAction, "/get/downloadstatus");
        }

        public static void getDownloadListXML(Action<string> resultAction)
        {
			if (remoteVersion >= 12612)
			{
				downloadString(resultAction, "/get/downloads/all/list");
			}
			else
			{
				downloadString(resultAction, "/get/downloads/alllist");
			}
		}

        public static void doStart()
        {
            downloadString(null, "/action/start");
        }

        public static void doPause()
        {
            downloadString(null, "/action/pause");
        }

        public static void doStop()
        {
            downloadString(null, "/action/stop");
        }

        public static void doShutdown()
        {
            downloadString(null, "/action/shutdown");
        }

        public static void doRestart()
        {
            downloadString(null, "/action/restart");
        }

        public static void setMaxSpeed(int max)
        {
            // Negative limits are dropped without a request; 0 is sent as is.
            if (max < 0)
                return;
            downloadString(null, "/action/set/download/limit/" + max);
        }

        public static void setMaxSimDownloads(int max)
        {
            // Only values from 1 to 20 are sent; any other count is ignored.
            if (max > 20 || max < 1)
                return;
            downloadString(null, "/action/set/download/max/" + max);
        }

		public static void addLinks(string links, bool startOnAdd, Action<string> resultAction)
		{
			if (remoteVersion >= 12612)
			{
				// Newer remotes take the start flag as two separate settings requests before the
				// add request; only the add request passes its reply to resultAction.
				downloadString(null, @"/set/grabber/startafteradding/" + (startOnAdd ? "true" : "false"));
				downloadString(null, @"/set/grabber/autoadding/" + (startOnAdd ? "true" : "false"));
				downloadString(resultAction, @"/action/add/links/" + links);
			}
			else
			{
				// Older remotes take the flag inside the add path, e.g. startOnAdd true and links
				// "x" give /action/add/links/grabber0/start1/x.
				downloadString(resultAction, @"/action/add/links/grabber0/start" + (startOnAdd ? "1" : "0") + @"/" + links);
			}
		}

        //wrapper methode to catch http exceptions
        private static void downloadString(Action<string> result, string jdrequest)
        {
            // A new WebClient is used for each call, so the handler attached below only ever sees
            // this request's completion.
            WebClient w = new WebClient();

            // Without a callback, the request is sent and its reply and any error are ignored;
            // only a malformed URI is reported.
            if (result != null)
            {
                // handler is declared before it is assigned so the lambda can refer to itself and
                // detach from w once the request completes.
                DownloadStringCompletedEventHandler handler = null;
                handler = new DownloadStringCompletedEventHandler((object s, DownloadStringCompletedEventArgs e) =>
                    {
                        w.DownloadStringCompleted -= handler;
                        if (e.Error != null)
                        {
                            // A not-found error from the server is reported with the notFound
                            // message; every other error gives an empty message.
                            if (e.Error.Message == "The remote server returned an error: NotFound.")
                                connectFailed(AppResources.notFound);
                            else
                                connectFailed("");
                        }
                        else
                        {
                            // The callback sees the reply before connectSucceeded is raised.
                            result(e.Result);
                            connectSucceeded("Connected");
                        }
                    });

                w.DownloadStringCompleted += handler;
            }

            try
            {
                w.DownloadStringAsync(new Uri("http://" + address + jdrequest + "?" + JDRemote.numRequests++));
            }
            catch (UriFormatException)
            {
                // An address that cannot form a URI fails here at once, before any request is
                // sent.
                connectFailed(AppResources.uriFormat);
            }
        }

        /// <summary>
        /// Makes App.ViewModel.packages match the reply. It reuses the JPackage and JFile objects
        /// already at the same positions, adds objects for extra entries and removes leftovers from
        /// the end. It returns a JData with the package count and the total file count, or null
        /// when a package or file with attributes lacks a required text attribute.
        /// </summary>
        public static JData parseXML(string xml)
        {
            if (App.ViewModel.packages == null)
            {
                App.ViewModel.packages = new ObservableCollection<JPackage>();
            }
            ObservableCollection<JPackage> packages = App.ViewModel.packages;
            
            // XElement.Parse throws on text that is not well-formed XML, and nothing in this
            // method catches it.
            XElement root = XElement.Parse(xml);
            int numPackages = 0;
            int numPackageFiles = 0;
            int numFiles = 0;
            JPackage jp;
            string packageNodeName = "";
            // Newer remotes name package elements "packages", older ones "package"; with the wrong
            // name no package matches and the whole list is emptied by the trim at the end.
            if (JDRemote.remoteVersion >= 12612)
            {
                packageNodeName = "packages";
            }
            else
            {
                packageNodeName = "package";
            }
            foreach (XElement package in root.Elements(packageNodeName))
            {
                numPackageFiles = 0;
                // Position numPackages is reused when it already exists; e.g. with 3 stored
                // packages and 2 in the reply, the first two are updated and the loop after the
                // packages removes the third.
                if (packages.Count > numPackages)
                    jp = packages[numPackages];
                else
                {
                    jp = new JPackage();
                    packages.Add(jp);
                }

                // en-us makes a dot the decimal separator, whatever the phone's culture.
                CultureInfo culture = new CultureInfo("en-us");

                // A package element without attributes keeps its previous values, and only its
                // files are updated.
                if (package.HasAttributes)
                {
                    try
                    {
                        jp.package_ETA = package.Attribute("package_ETA").Value;
                        // Each numeric field is parsed in its own try block, so a missing or
                        // malformed number keeps the old value while the other fields still
                        // update.
                        try
                        {
                            jp.package_linksinprogress = int.Parse(package.Attribute("package_linksinprogress").Value);
                        }
                        catch (Exception e) { }
                        try
                        {
                            jp.package_linkstotal = int.Parse(package.Attribute("package_linkstotal").Value);
                        }
                        catch (Exception e) { }
                        jp.package_loaded = package.Attribute("package_loaded").Value;
                        jp.package_name = package.Attribute("package_name").Value;
                        try
                        {
                            jp.package_percent = double.Parse(package.Attribute("package_percent").Value, culture);
                        }
                        catch (Exception e) { }
                        jp.package_size = package.Attribute("package_size").Value;
                        jp.package_speed = package.Attribute("package_speed").Value;
                        jp.package_todo = package.Attribute("package_todo").Value;
                    }
                    catch (NullReferenceException)
                    {
                        // A missing text attribute makes Attribute return null and Value throw;
                        // the whole parse then returns null, and packages before this one are
                        // already updated.
                        return null;
                    }
                }

                foreach (XElement file in package.Elements("file"))
                {

                    JFile jf;
                    // Files are matched by position inside each package, in the same way as
                    // packages.
                    if (jp.files.Count > numPackageFiles)
                    {
                        jf = jp.files[numPackageFiles];
                    }
                    else
                    {
                        jf = new JFile();
                        jp.files.Add(jf);
                    }
                    if (file.HasAttributes)
                    {
                        try
                        {
                            jf.file_hoster = file.Attribute("file_hoster").Value;
                            jf.file_name = file.Attribute("file_name").Value;
                            jf.file_package = file.Attribute("file_package").Value;
                            try
                            {
                                jf.file_percent = double.Parse(file.Attribute("file_percent").Value, culture);
                            }
                            catch (Exception e) { }
                            // file_size is read only from newer remotes; for older ones the
                            // previous value stays.
                            if (JDRemote.remoteVersion >= 12612)
                            {
                                jf.file_size = file.Attribute("file_size").Value;
                            }
                            try
                            {
                                jf.file_speed = int.Parse(file.Attribute("file_speed").Value);
                            }
                            catch (Exception e) { }
                            jf.file_status = file.Attribute("file_status").Value;                 
                        }
                        catch (NullReferenceException)
                        {
                            return null;
                        }
                    }
                    ++numFiles;
                    ++numPackageFiles;
                }

                // Drops the files beyond those in the reply, removing from the end so the earlier
                // indexes stay valid.
                for (int i = jp.files.Count; i > numPackageFiles; --i)
                {
                    jp.files.RemoveAt(i - 1);
                }

                numPackageFiles = 0;
                ++numPackages;
            }

            for (int i = packages.Count; i > numPackages; --i)
            {
                packages.RemoveAt(i - 1);
            }

            // numFiles counts files across all packages, including those in packages without
            // attributes.
            return new JData(packages, numPackages, numFiles);
        }
    }
}
