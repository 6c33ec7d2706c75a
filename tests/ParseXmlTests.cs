/*
 * Checks how JDRemote.parseXML turns a jdownloader XML reply into JData counts and into the shared
 * App.ViewModel.packages list. The XML is built from two format templates. Parse sets the static
 * remoteVersion first, because the version decides which element name and which attributes are
 * read. Every test clears the shared package list first, so results do not depend on test order.
 */
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace _7Downloader.Tests
{
    public class ParseXmlTests
    {
        /// <summary>
        /// Placeholders: {0} is the element name, used for both tags; {1} is package_linkstotal;
        /// {2} the name; {3} the percent; {4} the child file elements. All other attributes are
        /// fixed, so a test that needs one missing strips it out with Replace.
        /// </summary>
        const string Package =
            "<{0} package_ETA='1m:5s' package_linksinprogress='1' package_linkstotal='{1}' package_loaded='1 MB' " +
            "package_name='{2}' package_percent='{3}' package_size='2 MB' package_speed='120 KB' package_todo='1 MB'>{4}</{0}>";
        const string File =
            "<file file_hoster='host' file_name='{0}' file_package='p' file_percent='12.5' file_size='3 MB' file_speed='7' file_status='{1}'/>";

        static string Xml(params string[] elements)
        {
            return "<jdownloader>" + string.Concat(elements) + "</jdownloader>";
        }

        /// <summary>
        /// files.Length becomes package_linkstotal, so Element("packages", "one", "50.5", f1, f2)
        /// writes package_linkstotal='2'.
        /// </summary>
        static string Element(string name, string packageName, string percent, params string[] files)
        {
            return string.Format(Package, name, files.Length, packageName, percent, string.Concat(files));
        }

        static JData Parse(int version, string xml)
        {
            // This is a static field read inside parseXML, so it must be assigned before the call.
            JDRemote.remoteVersion = version;
            return JDRemote.parseXML(xml);
        }

        [Fact]
        public void NewVersionReadsPackagesElementsAndFileSize()
        {
            // A later parse reuses the items already in this list, so a null start gives a fresh
            // list.
            App.ViewModel.packages = null;
            JData data = Parse(12612, Xml(
                Element("packages", "one", "50.5", string.Format(File, "a", "Downloading"), string.Format(File, "b", "Waiting")),
                Element("package", "old style", "1"),
                Element("packages", "two", "100", string.Format(File, "c", "Finished"))));

            // Under 12612 the "package" element is skipped: three elements give two packages and
            // three files.
            Assert.Equal(2, data.numPackages);
            Assert.Equal(3, data.numFiles);
            JPackage one = App.ViewModel.packages[0];
            Assert.Equal(new[] { "one", "two" }, App.ViewModel.packages.Select(p => p.package_name));
            Assert.Equal(50.5, one.package_percent);
            // The fixed ETA '1m:5s' comes back as "00:01:05", and the speed '120 KB' gets "/s"
            // appended.
            Assert.Equal("00:01:05", one.package_ETA);
            Assert.Equal("120 KB/s", one.package_speed);
            Assert.Equal(new[] { "a", "b" }, one.files.Select(f => f.file_name));
            Assert.Equal("3 MB", one.files[0].file_size);
            Assert.Equal(12.5, one.files[0].file_percent);
            Assert.Equal(7, one.files[0].file_speed);
            // The package has two files here; in the third test the flag turns true once the list
            // shrinks to one file.
            Assert.False(one.isNonExpandable);
        }

        [Fact]
        public void OldVersionReadsPackageElementsWithoutFileSize()
        {
            App.ViewModel.packages = null;
            // Under 12000 the reverse holds: only "package" is read and file_size stays null.
            JData data = Parse(12000, Xml(
                Element("packages", "new style", "1"),
                Element("package", "one", "1", string.Format(File, "a", "Downloading"))));

            Assert.Equal(1, data.numPackages);
            Assert.Equal("one", App.ViewModel.packages.Single().package_name);
            Assert.Null(App.ViewModel.packages[0].files.Single().file_size);
        }

        [Fact]
        public void LaterListUpdatesItemsInPlaceTrimsTheRestAndKeepsUnreadableNumbers()
        {
            App.ViewModel.packages = null;
            Parse(12612, Xml(
                Element("packages", "one", "10", string.Format(File, "a", "Downloading"), string.Format(File, "b", "Waiting")),
                Element("packages", "two", "20", string.Format(File, "c", "Waiting"))));
            JPackage one = App.ViewModel.packages[0];
            JFile a = one.files[0];
            List<string> changed = new List<string>();
            one.PropertyChanged += (s, e) => changed.Add(e.PropertyName);

            // A second reply with one package and one file, whose percent cannot be parsed.
            JData data = Parse(12612, Xml(Element("packages", "renamed", "not a number", string.Format(File, "a", "Finished"))));

            Assert.Equal(1, data.numFiles);
            Assert.Same(one, App.ViewModel.packages.Single());
            Assert.Same(a, one.files.Single());
            Assert.Equal("renamed", one.package_name);
            // The unreadable percent leaves the earlier value of 10 in place instead of failing
            // the parse.
            Assert.Equal(10, one.package_percent);
            Assert.Equal("Finished", a.file_status);
            Assert.True(one.isNonExpandable);
            // The flag change raises PropertyChanged under that exact name, so bound views
            // refresh.
            Assert.Contains("isNonExpandable", changed);
        }

        [Fact]
        public void MissingRequiredAttributeGivesNull()
        {
            App.ViewModel.packages = null;
            // Under 12612, dropping package_size, file_status or file_size makes the whole parse
            // return null.
            Assert.Null(Parse(12612, Xml(Element("packages", "one", "1").Replace("package_size='2 MB'", ""))));
            Assert.Null(Parse(12612, Xml(Element("packages", "one", "1", string.Format(File, "a", "x").Replace("file_status='x'", "")))));
            Assert.Null(Parse(12612, Xml(Element("packages", "one", "1", string.Format(File, "a", "x").Replace("file_size='3 MB'", "")))));
        }
    }
}
