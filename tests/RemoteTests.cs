/*
 * Integration tests that run JDRemote against a local remote-control server started by
 * Loopback.StartJDownloader, with files served by a FileServer. JDRemote keeps its state in static
 * members such as address, remoteVersion and numRequests. Loopback.Get awaits a callback-style
 * call, and Loopback.Eventually is awaited for values that change over time. Control calls like
 * setMaxSpeed are not awaited, so each one is followed by a wait on the value it should change.
 */
using System.Linq;
using System.Threading.Tasks;
using JDownloaderStandIn;
using Xunit;

namespace _7Downloader.Tests
{
    public class RemoteTests
    {
        [Fact]
        public async Task ConnectReadsTheRemoteVersion()
        {
            // Connecting reads the version the server reports into the static remoteVersion.
            using (RemoteControl jd = await Loopback.StartJDownloader(12612))
                Assert.Equal(12612, JDRemote.remoteVersion);
        }

        [Fact]
        public async Task ConnectFailsOnAnotherServerAMalformedAddressAndNoServer()
        {
            using (FileServer other = new FileServer())
            {
                // The FileServer answers on this port but is not the remote, which gives the
                // addressInUse text.
                JDRemote.address = "127.0.0.1:" + other.Port;
                Assert.Equal(AppResources.addressInUse, await Loopback.Failure(JDRemote.updateVersion));
            }
            // A non-numeric port gives the uriFormat text, and a free port with no listener gives
            // an empty message.
            JDRemote.address = "127.0.0.1:port";
            Assert.Equal(AppResources.uriFormat, await Loopback.Failure(JDRemote.updateVersion));
            JDRemote.address = "127.0.0.1:" + Loopback.FreePort();
            Assert.Equal("", await Loopback.Failure(JDRemote.updateVersion));
        }

        [Fact]
        public async Task MonitorReadsARunningDownload()
        {
            using (FileServer files = new FileServer())
            using (await Loopback.StartJDownloader(12612))
            {
                Assert.Equal("NOT_RUNNING", await Loopback.Get(JDRemote.getDownloadStatus));
                // The speed limit must take effect before the 20,000,000-byte link is added, so
                // the download stays slow enough to watch.
                JDRemote.setMaxSpeed(10);
                await Loopback.Eventually(async () => await Loopback.Get(JDRemote.getSpeedLimit) == "10");
                await Loopback.Get(s => JDRemote.addLinks(files.Link(20000000, "big.bin"), true, s));

                // At 10 KB/s one percent of the file takes 20 seconds.
                await Loopback.Eventually(async () => (await Loopback.List()).packages[0].files[0].file_percent > 0);
                Assert.True(int.Parse(await Loopback.Get(JDRemote.getSpeed)) > 0);
                Assert.Equal("RUNNING", await Loopback.Get(JDRemote.getDownloadStatus));
                Assert.Equal("1", await Loopback.Get(JDRemote.getNumDownloading));
                JData data = await Loopback.List();
                Assert.Equal(1, data.numFiles);
                JFile file = App.ViewModel.packages.Single().files.Single();
                Assert.Equal(("big.bin", "127.0.0.1", "Downloading"), (file.file_name, file.file_hoster, file.file_status));
                // A percent above 0.001 but at most 1 shows the transfer started but is still in
                // its first percent.
                Assert.InRange(file.file_percent, 0.001, 1);
            }
        }

        [Fact]
        public async Task ControlsChangeWhatTheRemoteReports()
        {
            using (FileServer files = new FileServer())
            using (await Loopback.StartJDownloader(12612))
            {
                JDRemote.setMaxSpeed(50);
                await Loopback.Eventually(async () => await Loopback.Get(JDRemote.getSpeedLimit) == "50");
                // The three 50,000,000-byte links go in one addLinks call, separated by spaces.
                string links = string.Join(" ", new[] { "a", "b", "c" }.Select(name => files.Link(50000000, name)));
                await Loopback.Get(s => JDRemote.addLinks(links, true, s));
                // With three links queued, the remote starts two downloads at once until the limit
                // is raised to 3.
                await Loopback.Eventually(async () => await Loopback.Get(JDRemote.getNumDownloading) == "2");

                JDRemote.setMaxSimDownloads(3);
                await Loopback.Eventually(async () => await Loopback.Get(JDRemote.getNumDownloading) == "3");
                JDRemote.doPause();
                await Loopback.Eventually(async () => await Loopback.Get(JDRemote.getDownloadStatus) == "PAUSE");
                // A paused download keeps status PAUSE, but the speed drops to "0".
                await Loopback.Eventually(async () => await Loopback.Get(JDRemote.getSpeed) == "0");
                JDRemote.doStart();
                await Loopback.Eventually(async () => await Loopback.Get(JDRemote.getDownloadStatus) == "RUNNING");
                JDRemote.doStop();
                await Loopback.Eventually(async () => await Loopback.Get(JDRemote.getNumDownloading) == "0");
                Assert.Equal("NOT_RUNNING", await Loopback.Get(JDRemote.getDownloadStatus));
                // 0 is an accepted speed limit and is sent to the remote.
                JDRemote.setMaxSpeed(0);
                await Loopback.Eventually(async () => await Loopback.Get(JDRemote.getSpeedLimit) == "0");

                // numRequests counts requests sent. The values -1 for speed, and 0 and 21 for
                // simultaneous downloads, are rejected before sending, so the count does not
                // change.
                int sent = JDRemote.numRequests;
                JDRemote.setMaxSpeed(-1);
                JDRemote.setMaxSimDownloads(0);
                JDRemote.setMaxSimDownloads(21);
                Assert.Equal(sent, JDRemote.numRequests);
            }
        }

        /// <summary>
        /// Runs once per version, because list parsing reads different element names for 12612 and
        /// 12000.
        /// </summary>
        [Theory]
        [InlineData(12612)]
        [InlineData(12000)]
        public async Task AddedLinksShowInTheList(int version)
        {
            using (FileServer files = new FileServer())
            using (await Loopback.StartJDownloader(version))
            {
                // The trailing space ends the last link. The query "?id=1/2" does not appear in
                // the file name, which the list shows as "b.bin".
                string reply = await Loopback.Get(s => JDRemote.addLinks(files.Link(10, "a.bin") + " " + files.Link(20, "b.bin?id=1/2") + " ", true, s));
                Assert.StartsWith("Link(s) added.", reply);
                // Text with no link still gets a reply, but not the "Link(s) added." one.
                Assert.False((await Loopback.Get(s => JDRemote.addLinks("no link here ", true, s))).StartsWith("Link(s) added."));

                Assert.Equal(2, (await Loopback.List()).numFiles);
                // Both links end up as files of one package.
                Assert.Equal(new[] { "a.bin", "b.bin" }, App.ViewModel.packages.Single().files.Select(f => f.file_name));
            }
        }

        [Fact]
        public async Task RestartKeepsTheListAndShutdownStopsTheRemote()
        {
            using (FileServer files = new FileServer())
            using (RemoteControl jd = await Loopback.StartJDownloader(12612))
            {
                JDRemote.setMaxSpeed(10);
                await Loopback.Eventually(async () => await Loopback.Get(JDRemote.getSpeedLimit) == "10");
                await Loopback.Get(s => JDRemote.addLinks(files.Link(50000000, "a.bin"), true, s));
                await Loopback.Eventually(async () => await Loopback.Get(JDRemote.getNumDownloading) == "1");
                // A restart stops the transfer, giving NOT_RUNNING and "0" downloading, but the
                // queued file stays in the list.
                JDRemote.doRestart();
                await Loopback.Eventually(async () => await Loopback.Get(JDRemote.getDownloadStatus) == "NOT_RUNNING");
                Assert.Equal("0", await Loopback.Get(JDRemote.getNumDownloading));
                Assert.Equal(1, (await Loopback.List()).numFiles);

                JDRemote.doShutdown();
                // Shutdown completes jd.Stopped, waited for up to 15 seconds, and a later request
                // then fails with the same empty message as a port with no server.
                await jd.Stopped.WaitAsync(System.TimeSpan.FromSeconds(15));
                Assert.Equal("", await Loopback.Failure(() => JDRemote.getSpeed(s => { })));
            }
        }

        [Fact]
        public async Task TransferReachesFullPercent()
        {
            using (FileServer files = new FileServer())
            using (await Loopback.StartJDownloader(12612))
            {
                // No speed limit is set, so the 300,000-byte file can finish within the wait.
                await Loopback.Get(s => JDRemote.addLinks(files.Link(300000, "small.bin"), true, s));
                await Loopback.Eventually(async () => (await Loopback.List()).packages[0].files[0].file_percent == 100);

                JPackage package = App.ViewModel.packages.Single();
                // The size shows in KB with two decimals: 300000 / 1024 = 292.96875, giving
                // "292.97 KB".
                Assert.Equal(("Finished", "292.97 KB"), (package.files[0].file_status, package.files[0].file_size));
                Assert.Equal(100, package.package_percent);
                // A finished package shows the AppResources.finished text in place of a time.
                Assert.Equal(AppResources.finished, package.package_ETA);
            }
        }
    }
}
