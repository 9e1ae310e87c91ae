namespace Dorleren.Tests
{
    using System;
    using System.ComponentModel;
    using System.Configuration;
    using System.IO;
    using System.Net;
    using System.Threading;
    using Dorleren.Cartography.MapUpdate.Client.Core;

    /// <summary>
    /// Starts the update-server stand-in once per run on the port of RmuServiceUrl (App.config), over a fresh data
    /// folder, and makes it the proxy, so the unit-update host of the device library reaches it too.
    /// </summary>
    internal static class CoreServer
    {
        public static readonly string Url = ConfigurationManager.AppSettings["RmuServiceUrl"];
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "updateserver" + Guid.NewGuid().ToString("N"));
        public static readonly string Uploads = Path.Combine(Root, "uploads");

        static CoreServer()
        {
            var uri = new Uri(Url);
            // Another test run on this machine may hold the port for a while.
            for (var i = 0; ; i++)
            {
                try
                {
                    UpdateServer.Program.Start(uri.Port, Directory.CreateDirectory(Path.Combine(Root, "data")).FullName, Uploads);
                    break;
                }
                catch (Exception) when (i < 120)
                {
                    Thread.Sleep(1000);
                }
            }
            WebRequest.DefaultWebProxy = new WebProxy(uri.GetLeftPart(UriPartial.Authority));
        }

        /// <summary>Makes sure the server runs.</summary>
        public static void Start()
        {
        }

        /// <summary>Writes a file of the server's data folder.</summary>
        public static string Data(string relative, byte[] bytes)
        {
            var path = Path.Combine(Root, "data", relative);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, bytes);
            return path;
        }

        public static string Data(string relative, string text)
        {
            return Data(relative, System.Text.Encoding.UTF8.GetBytes(text));
        }

        public static string Temp()
        {
            return Directory.CreateDirectory(Path.Combine(Root, "work", Guid.NewGuid().ToString("N"))).FullName;
        }

        /// <summary>Starts the downloader and waits for its DownloadFinished.</summary>
        public static AsyncCompletedEventArgs Run(MultiThreadedDownloader downloader)
        {
            AsyncCompletedEventArgs result = null;
            using (var finished = new ManualResetEvent(false))
            {
                EventHandler<AsyncCompletedEventArgs> handler = (s, e) => { result = e; finished.Set(); };
                downloader.DownloadFinished += handler;
                downloader.BeginDownload();
                finished.WaitOne(60000);
                downloader.DownloadFinished -= handler;
            }
            return result;
        }
    }
}
