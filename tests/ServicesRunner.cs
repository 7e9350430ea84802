/*
 * Runs the services host for a test class: copies the data folder shipped beside the tests into a
 * fresh temp root, picks a loopback port and starts ServicesHost over that copy, so tests can
 * change its files without touching the originals.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Services;

namespace Observations.Tests
{
    /// <summary>The services stand-in on a free 127.0.0.1 port, over a copy of its data.</summary>
    public sealed class ServicesRunner : IDisposable
    {
        public readonly string DataDir, ReceivedDir, Url;
        public readonly ServicesHost Host;

        public ServicesRunner()
        {
            var root = Path.Combine(Path.GetTempPath(), "obs-tests", Guid.NewGuid().ToString("N"));
            DataDir = Path.Combine(root, "data");
            ReceivedDir = Path.Combine(root, "received");
            foreach (var f in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "data"), "*", SearchOption.AllDirectories))
            {
                // Relative paths keep the subfolder layout of the shipped data in the copy.
                var to = Path.Combine(DataDir, Path.GetRelativePath(Path.Combine(AppContext.BaseDirectory, "data"), f));
                Directory.CreateDirectory(Path.GetDirectoryName(to));
                File.Copy(f, to);
            }
            // Port 0 lets the system choose a free loopback port; the listener is then released so
            // the host can bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            Url = "http://127.0.0.1:" + port;
            Host = new ServicesHost(DataDir, ReceivedDir);
            Host.Start(port);
        }

        public string AuthUrl => Url + "/AuthenticationService";
        public string MdtUrl => Url + "/MobileDataTransferV2";

        /// <summary>
        /// Blocks until the host has stopped.
        /// </summary>
        public void Dispose() => Host.App.StopAsync().Wait();
    }
}
