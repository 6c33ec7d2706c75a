using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using JDownloaderStandIn;
using Xunit;

// JDRemote and App keep static state, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace _7Downloader.Tests
{
    /// <summary>
    /// Drives JDRemote the way the pages do, against the JDownloader stand-in and a small file
    /// server, both on loopback ports that are free at the time.
    /// </summary>
    static class Loopback
    {
        static readonly TimeSpan Timeout = TimeSpan.FromSeconds(15);
        static TaskCompletionSource<string> failure = new TaskCompletionSource<string>();
        static TaskCompletionSource<int> version = new TaskCompletionSource<int>();

        // The pages subscribe to all three events; JDRemote raises them unchecked.
        static Loopback()
        {
            JDRemote.connectFailed += message => failure.TrySetResult(message);
            JDRemote.connectSucceeded += message => { };
            JDRemote.versionUpdated += (sender, e) => version.TrySetResult(JDRemote.remoteVersion);
        }

        public static int FreePort()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        /// <summary>Starts the stand-in, points the app at it and connects as MainPage does.</summary>
        public static async Task<RemoteControl> StartJDownloader(int remoteVersion)
        {
            int port = FreePort();
            RemoteControl jd = new RemoteControl(port, remoteVersion);
            jd.Start();
            JDRemote.address = "127.0.0.1:" + port;
            Assert.Equal(remoteVersion, await Connect());
            App.ViewModel.packages = null;
            return jd;
        }

        public static Task<int> Connect()
        {
            version = new TaskCompletionSource<int>();
            JDRemote.updateVersion();
            return version.Task.WaitAsync(Timeout);
        }

        /// <summary>The message of the next connectFailed that the action raises.</summary>
        public static Task<string> Failure(Action action)
        {
            failure = new TaskCompletionSource<string>();
            action();
            return failure.Task.WaitAsync(Timeout);
        }

        /// <summary>The reply to one JDRemote call that takes a result callback.</summary>
        public static Task<string> Get(Action<Action<string>> call)
        {
            TaskCompletionSource<string> reply = new TaskCompletionSource<string>();
            call(s => reply.TrySetResult(s));
            return reply.Task.WaitAsync(Timeout);
        }

        /// <summary>Reads the download list as MainPage does, through parseXML into App.ViewModel.</summary>
        public static async Task<JData> List()
        {
            return JDRemote.parseXML(await Get(JDRemote.getDownloadListXML));
        }

        /// <summary>Polls until the condition holds, since commands are sent without waiting for a reply.</summary>
        public static async Task Eventually(Func<Task<bool>> condition)
        {
            DateTime end = DateTime.UtcNow + Timeout;
            while (!await condition())
            {
                Assert.True(DateTime.UtcNow < end, "condition not met in time");
                await Task.Delay(100);
            }
        }
    }

    /// <summary>Serves /size/name with that many bytes, and "hello" for any other path.</summary>
    sealed class FileServer : IDisposable
    {
        readonly HttpListener listener = new HttpListener();

        public FileServer()
        {
            Port = Loopback.FreePort();
            listener.Prefixes.Add("http://127.0.0.1:" + Port + "/");
            listener.Start();
            Task.Run(Serve);
        }

        public int Port { get; private set; }

        public string Link(int size, string name)
        {
            return "http://127.0.0.1:" + Port + "/" + size + "/" + name;
        }

        async Task Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync(); }
                catch (Exception) { return; }
                _ = Task.Run(() =>
                {
                    string[] parts = context.Request.Url.AbsolutePath.Split('/');
                    byte[] body = parts.Length == 3 && int.TryParse(parts[1], out int size) ? new byte[size] : Encoding.UTF8.GetBytes("hello");
                    try
                    {
                        context.Response.ContentLength64 = body.Length;
                        context.Response.OutputStream.Write(body, 0, body.Length);
                        context.Response.Close();
                    }
                    catch (Exception) { }   // the stand-in stopped the transfer
                });
            }
        }

        public void Dispose()
        {
            listener.Close();
        }
    }
}
