namespace Dorleren.Cartography.MapUpdate.Client.Core
{
    using System;
    using System.ComponentModel;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Security.Cryptography;
    using System.Threading;
    using System.Xml.Linq;

    /// <summary>
    /// Builds a region's map image: the manifest at the region's ManifestUrl lists the image's parts
    /// (&lt;Manifest&gt;&lt;Part Url="" Md5=""/&gt;...), which are downloaded (or, as files, read in place) and joined in order.
    /// </summary>
    public static class MapBuilder
    {
        private const int ThreadsPerPart = 4;

        /// <summary>
        /// Downloads the parts of the map image into the folder (going on from an earlier, paused run)
        /// and joins them into the image file.
        /// </summary>
        /// <param name="manifestUrl">The region's manifest URL.</param>
        /// <param name="downloadFolder">The folder for the parts.</param>
        /// <param name="imgPath">The map image to write.</param>
        /// <param name="downloader">The downloader; pausing it stops the build.</param>
        /// <returns>False when the download was paused, true when the image was built.</returns>
        /// <exception cref="DownloadException">A download failed.</exception>
        /// <exception cref="MapBuilderException">A part is missing or its MD5 differs.</exception>
        public static bool BuildMap(string manifestUrl, string downloadFolder, string imgPath, MultiThreadedDownloader downloader)
        {
            XElement manifest;
            try
            {
                using (var client = new WebClient())
                {
                    manifest = XElement.Parse(client.DownloadString(manifestUrl));
                }
            }
            catch (WebException ex)
            {
                throw new DownloadException("Unable to get the map manifest", ex);
            }

            Directory.CreateDirectory(downloadFolder);
            // A part's Url is taken relative to the manifest; a part that is a file (on the DVD) is read in place.
            var parts = manifest.Elements("Part").Select((x, i) =>
            {
                var url = new Uri(new Uri(manifestUrl), (string)x.Attribute("Url"));
                return new
                {
                    Url = url.AbsoluteUri,
                    Md5 = (string)x.Attribute("Md5"),
                    IsFile = url.IsFile,
                    File = url.IsFile ? url.LocalPath : Path.Combine(downloadFolder, i + "_" + Path.GetFileName(url.LocalPath))
                };
            }).ToList();
            parts.Where(x => !x.IsFile).ToList().ForEach(x => downloader.AddDownload(x.Url, x.File, ThreadsPerPart, true, false));

            AsyncCompletedEventArgs result = null;
            using (var finished = new ManualResetEvent(false))
            {
                EventHandler<AsyncCompletedEventArgs> handler = (sender, e) => { result = e; finished.Set(); };
                downloader.DownloadFinished += handler;
                try
                {
                    downloader.BeginDownload();
                    finished.WaitOne();
                }
                finally
                {
                    downloader.DownloadFinished -= handler;
                }
            }
            if (result.Error != null)
            {
                throw result.Error;
            }
            if (result.Cancelled)
            {
                return false;
            }

            foreach (var part in parts)
            {
                if (!File.Exists(part.File))
                {
                    throw new MapBuilderException("Map part missing: " + part.File);
                }
                if (!string.Equals(GetMd5(part.File), part.Md5, StringComparison.OrdinalIgnoreCase))
                {
                    if (!part.IsFile)
                    {
                        File.Delete(part.File);
                    }
                    throw new MapBuilderException("MD5 of map part differs: " + part.Url);
                }
            }

            using (var image = File.Create(imgPath))
            {
                foreach (var part in parts)
                {
                    using (var stream = File.OpenRead(part.File))
                    {
                        stream.CopyTo(image);
                    }
                }
            }
            return true;
        }

        private static string GetMd5(string file)
        {
            using (var md5 = MD5.Create())
            using (var stream = File.OpenRead(file))
            {
                return BitConverter.ToString(md5.ComputeHash(stream)).Replace("-", string.Empty);
            }
        }
    }
}
