using Xunit;

namespace _7Downloader.Tests
{
    public class JPackageTests
    {
        static string Eta(string value, double percent = 0)
        {
            JPackage package = new JPackage { package_percent = percent };
            package.package_ETA = value;
            return package.package_ETA;
        }

        [Fact]
        public void EtaPiecesCountInAnyOrderAndShowDaysOnlyWhenThereAreAny()
        {
            Assert.Equal("01:02:03", Eta("3s:1h:2m"));
            Assert.Equal("01:02:03:04", Eta("4s:2h:1d:3m"));
        }

        [Fact]
        public void UnknownEtaShowsFinishedAtFullPercentAndWaitingBelow()
        {
            Assert.Equal("Finished", Eta("~", 100.0));
            Assert.Equal("Waiting", Eta("~", 99.9));
        }

        [Fact]
        public void MalformedPieceDropsThePiecesBeforeIt()
        {
            Assert.Equal("00:00:03", Eta("1h:xm:3s"));
        }

        [Fact]
        public void AddingFilesAnnouncesExpandability()
        {
            JPackage package = new JPackage("~", 0, 0, "0 B", "1 MB", "1 MB", "p", 0, "0 B");
            int announced = 0;
            package.PropertyChanged += (s, e) => announced += e.PropertyName == "isNonExpandable" ? 1 : 0;
            package.add(new JFile());
            package.add(new JFile());
            Assert.Equal(2, announced);
            Assert.False(package.isNonExpandable);
        }
    }
}
