namespace Dorleren.Cartography.MapUpdate.Client.Core
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Threading;
    using Dorleren.Cartography.MapUpdate.Client.Core.Proxies.RMUWebService;

    /// <summary>
    /// Downloads files, each in several ranges at once, into part files (&lt;file&gt;.part&lt;n&gt;) that are
    /// joined when complete. A paused download goes on from its part files (HTTP Range).
    /// </summary>
    public class MultiThreadedDownloader : IDisposable
    {
        private readonly List<Download> m_Downloads = new List<Download>();
        private volatile bool m_IsPaused;
        private Thread m_Thread;

        /// <summary>
        /// Raised on the downloader's thread when the queue is done, failed (Error holds a
        /// DownloadException) or was paused (Cancelled).
        /// </summary>
        public event EventHandler<AsyncCompletedEventArgs> DownloadFinished;

        /// <summary>
        /// Gets the progress of the queued downloads in percent.
        /// </summary>
        public double Progress
        {
            get
            {
                lock (m_Downloads)
                {
                    long size = m_Downloads.Sum(x => x.Size);
                    return size > 0 ? 100.0 * m_Downloads.Sum(x => Interlocked.Read(ref x.Done)) / size : 0;
                }
            }
        }

        /// <summary>
        /// Queues a download.
        /// </summary>
        /// <param name="url">The file's URL.</param>
        /// <param name="localFile">Where the file goes.</param>
        /// <param name="threads">How many ranges are fetched at once.</param>
        /// <param name="resume">Whether part files of an earlier run are continued; otherwise they are deleted.</param>
        /// <param name="overwrite">Whether an existing local file is downloaded again; otherwise it is kept.</param>
        public void AddDownload(string url, string localFile, int threads, bool resume, bool overwrite)
        {
            lock (m_Downloads)
            {
                if (m_Thread == null || !m_Thread.IsAlive)
                {
                    m_Downloads.RemoveAll(x => x.IsDone);
                }
                if (m_Downloads.Any(x => x.LocalFile == localFile))
                {
                    return;
                }
                if (!resume)
                {
                    foreach (var part in PartFiles(localFile))
                    {
                        File.Delete(part);
                    }
                }
                m_Downloads.Add(new Download { Url = url, LocalFile = localFile, Threads = Math.Max(1, threads), Overwrite = overwrite });
            }
        }

        /// <summary>
        /// Starts (or resumes) the queued downloads in the background.
        /// </summary>
        public void BeginDownload()
        {
            if (m_Thread != null)
            {
                m_Thread.Join();
            }
            m_Thread = new Thread(Run) { IsBackground = true };
            m_Thread.Start();
        }

        /// <summary>
        /// Pauses the running downloads, or else the next run, which then ends at once; part files are kept.
        /// </summary>
        public void PauseDownload()
        {
            m_IsPaused = true;
        }

        /// <summary>
        /// Downloads a sample from the service to the given file and measures the speed.
        /// </summary>
        /// <param name="tempFilePath">The file to download to.</param>
        /// <returns>The bandwidth in Kb/s.</returns>
        public double GetBandwidth(string tempFilePath)
        {
            var watch = Stopwatch.StartNew();
            using (var client = new WebClient())
            {
                client.DownloadFile(RmuServiceClient.Url + "/bandwidth", tempFilePath);
            }
            return new FileInfo(tempFilePath).Length * 8 / 1024.0 / Math.Max(watch.Elapsed.TotalSeconds, 0.001);
        }

        /// <summary>
        /// Pauses the downloads and waits for the downloader's thread.
        /// </summary>
        public void Dispose()
        {
            PauseDownload();
            if (m_Thread != null)
            {
                m_Thread.Join();
            }
        }

        private static IEnumerable<string> PartFiles(string localFile)
        {
            var folder = Path.GetDirectoryName(Path.GetFullPath(localFile));
            return Directory.Exists(folder) ? Directory.GetFiles(folder, Path.GetFileName(localFile) + ".part*") : new string[0];
        }

        private void Run()
        {
            Exception error = null;
            try
            {
                List<Download> queue;
                lock (m_Downloads)
                {
                    queue = m_Downloads.Where(x => !x.IsDone).ToList();
                }
                // All sizes first, so that Progress covers the whole queue.
                queue.ForEach(Measure);
                foreach (var download in queue.Where(x => !x.IsDone && !m_IsPaused))
                {
                    Fetch(download);
                }
            }
            catch (WebException ex)
            {
                error = new DownloadException("Download failed: " + ex.Message, ex);
            }
            catch (IOException ex)
            {
                // The connection dropped during the transfer: a failed download too, with no HTTP answer.
                error = new DownloadException("Download failed: " + ex.Message, null);
            }
            catch (Exception ex)
            {
                error = ex;
            }

            lock (m_Downloads)
            {
                m_Downloads.RemoveAll(x => !x.IsDone && error != null);
            }

            // The pause ends with the run; the next BeginDownload resumes.
            var cancelled = error == null && m_IsPaused;
            m_IsPaused = false;
            var handler = DownloadFinished;
            if (handler != null)
            {
                handler(this, new AsyncCompletedEventArgs(error, cancelled, null));
            }
        }

        private static void Measure(Download download)
        {
            if (File.Exists(download.LocalFile) && !download.Overwrite)
            {
                download.Size = download.Done = new FileInfo(download.LocalFile).Length;
                download.IsDone = true;
                return;
            }

            var head = WebRequest.Create(download.Url);
            head.Method = "HEAD";
            using (var response = head.GetResponse())
            {
                download.Size = response.ContentLength;
            }
            download.Done = PartFiles(download.LocalFile).Sum(x => new FileInfo(x).Length);
        }

        private void Fetch(Download download)
        {
            int count = (int)Math.Max(1, Math.Min(download.Threads, download.Size));
            var parts = Enumerable.Range(0, count).Select(i => download.LocalFile + ".part" + i).ToArray();
            Exception error = null;
            var threads = Enumerable.Range(0, count).Select(i => new Thread(() =>
            {
                try
                {
                    FetchRange(download, parts[i], download.Size * i / count, download.Size * (i + 1) / count - 1);
                }
                catch (Exception ex)
                {
                    error = error ?? ex;
                }
            })).ToList();
            threads.ForEach(x => x.Start());
            threads.ForEach(x => x.Join());
            if (error != null)
            {
                throw error;
            }
            if (m_IsPaused)
            {
                return;
            }

            using (var file = File.Create(download.LocalFile))
            {
                foreach (var part in parts)
                {
                    using (var stream = File.OpenRead(part))
                    {
                        stream.CopyTo(file);
                    }
                }
            }
            foreach (var part in parts)
            {
                File.Delete(part);
            }
            download.IsDone = true;
        }

        private void FetchRange(Download download, string part, long from, long to)
        {
            long start = from + (File.Exists(part) ? new FileInfo(part).Length : 0);
            using (var file = new FileStream(part, FileMode.Append))
            {
                if (start > to || m_IsPaused)
                {
                    return;
                }

                var request = (HttpWebRequest)WebRequest.Create(download.Url);
                request.AddRange(start, to);
                using (var response = request.GetResponse())
                using (var stream = response.GetResponseStream())
                {
                    var buffer = new byte[65536];
                    int read;
                    while (!m_IsPaused && (read = stream.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        file.Write(buffer, 0, read);
                        Interlocked.Add(ref download.Done, read);
                    }
                }
            }
        }

        private class Download
        {
            public string Url;
            public string LocalFile;
            public int Threads;
            public bool Overwrite;
            public long Size;
            public long Done;
            public bool IsDone;
        }
    }
}
