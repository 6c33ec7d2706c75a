// Starts the JDownloader stand-in (RemoteControl.cs) on 127.0.0.1 and runs until it is shut down:
//   dotnet run --project stubs/JDownloader -- [port] [version]
// The port defaults to 10025, the app's default address; the version to 12612.
using System;
using JDownloaderStandIn;

int port = args.Length > 0 ? int.Parse(args[0]) : 10025;
int version = args.Length > 1 ? int.Parse(args[1]) : 12612;

RemoteControl remote = new RemoteControl(port, version);
remote.Start();
Console.WriteLine("JDownloader stand-in, version " + version + ", listening on 127.0.0.1:" + port);
remote.Stopped.Wait();
Console.WriteLine("Shut down");
