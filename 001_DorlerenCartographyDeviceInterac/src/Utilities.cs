using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace Dorleren.Cartography.DeviceInteraction
{
    /// <summary>
    /// Helpers shared by the device classes: strings, device XML, unlock and firmware files, and
    /// the calls to the unit-update server.
    /// </summary>
    internal static class Utilities
    {
        private const string UpdateHost = "http://www.device-updates.example/";
        private static volatile bool m_IsFirmwareDownloading;

        /// <summary>
        /// True while a firmware download is in progress.
        /// </summary>
        public static bool IsFirmwareDownloading
        {
            get { return m_IsFirmwareDownloading; }
            set { m_IsFirmwareDownloading = value; }
        }

        #region Strings and XML

        /// <summary>
        /// Replaces every occurrence of oldValue, compared as given, with newValue.
        /// </summary>
        public static string Replace(string source, string oldValue, string newValue, StringComparison comparison)
        {
            if (string.IsNullOrEmpty(source) || string.IsNullOrEmpty(oldValue))
            {
                return source;
            }
            var sb = new StringBuilder();
            int start = 0, i;
            while ((i = source.IndexOf(oldValue, start, comparison)) >= 0)
            {
                sb.Append(source, start, i - start).Append(newValue);
                start = i + oldValue.Length;
            }
            return sb.Append(source, start, source.Length - start).ToString();
        }

        public static bool EqualsIgnoreCase(string a, string b)
        {
            return string.Equals(a, b, StringComparison.CurrentCultureIgnoreCase);
        }

        /// <summary>
        /// All elements of source except item (compared by reference).
        /// </summary>
        public static IEnumerable<T> Except<T>(IEnumerable<T> source, T item)
        {
            return source.Where(x => !ReferenceEquals(x, item));
        }

        public static IEnumerable<XElement> ElementsAnyNS(this XElement source, string localName)
        {
            return source.Elements().Where(e => e.Name.LocalName.Equals(localName));
        }

        public static XElement ElementAnyNS(this XElement source, string localName)
        {
            return source.Elements().FirstOrDefault(e => e.Name.LocalName.Equals(localName));
        }

        #endregion

        #region Device files

        /// <summary>
        /// Maps each UpdateFile part number of the device XML to the files it may be, the SD card's
        /// before the unit's. The files need not exist.
        /// </summary>
        public static Dictionary<string, List<FileInfo>> GetPartNumberToFileMapping(XElement deviceXml, string drive, DriveInfo sdDrive)
        {
            return GetPartNumberToFileMapping(deviceXml, sdDrive == null ? new[] { drive } : new[] { sdDrive.Name, drive });
        }

        /// <summary>
        /// The same over the given roots, in their order.
        /// </summary>
        public static Dictionary<string, List<FileInfo>> GetPartNumberToFileMapping(XElement deviceXml, params string[] roots)
        {
            var mapping = new Dictionary<string, List<FileInfo>>();
            foreach (var e in deviceXml.ElementAnyNS("MassStorageMode").ElementsAnyNS("UpdateFile"))
            {
                XElement pn = e.ElementAnyNS("PartNumber"), path = e.ElementAnyNS("Path"), name = e.ElementAnyNS("FileName");
                if (pn == null || path == null || name == null || string.IsNullOrEmpty(name.Value))
                {
                    continue;
                }
                string relative = path.Value.TrimStart('/', '\\');
                List<FileInfo> files;
                if (!mapping.TryGetValue(pn.Value, out files))
                {
                    mapping[pn.Value] = files = new List<FileInfo>();
                }
                foreach (var file in roots.Select(r => new FileInfo(Path.Combine(r, relative, name.Value))))
                {
                    if (!files.Any(f => EqualsIgnoreCase(f.FullName, file.FullName)))
                    {
                        files.Add(file);
                    }
                }
            }
            return mapping;
        }

        /// <summary>
        /// The folder of the unit's default map image: the PreProgrammedMaps location of the device
        /// XML, or the folder of the device XML.
        /// </summary>
        public static string GetPromPath(string deviceXmlPath)
        {
            var separators = new[] { '\\', '/' };
            string xmlFolder = deviceXmlPath.Substring(0, Math.Max(0, deviceXmlPath.LastIndexOfAny(separators)));
            string root = xmlFolder.Substring(0, xmlFolder.LastIndexOfAny(separators) + 1);
            try
            {
                var prom = XElement.Load(deviceXmlPath).ElementAnyNS("MassStorageMode").ElementsAnyNS("DataType")
                                   .First(x => x.ElementAnyNS("Name").Value.Equals("PreProgrammedMaps"));
                return Path.Combine(root, prom.ElementAnyNS("File").ElementAnyNS("Location").ElementAnyNS("Path").Value.TrimStart('/', '\\'));
            }
            catch
            {
                return xmlFolder;
            }
        }

        /// <summary>
        /// Adds the unlock code to the unlock file unless it is already there. Codes are written
        /// back to back.
        /// </summary>
        public static void AddCodeToUnlockFile(string unlockCode, string unlockFilePath)
        {
            if (string.IsNullOrWhiteSpace(unlockCode))
            {
                return;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(unlockFilePath));
            if (File.Exists(unlockFilePath))
            {
                File.SetAttributes(unlockFilePath, FileAttributes.Normal);
                if (File.ReadAllText(unlockFilePath).Contains(unlockCode))
                {
                    return;
                }
            }
            File.AppendAllText(unlockFilePath, unlockCode);
        }

        /// <summary>
        /// Names of the voice files in use on the unit. The device XML does not say which they are,
        /// so none are known and no voice file is taken for old.
        /// </summary>
        public static List<string> GetActiveVoiceFiles(XElement deviceXml)
        {
            return new List<string>();
        }

        #endregion

        #region Firmware files

        /// <summary>
        /// The MD5 of the file as lower-case hex.
        /// </summary>
        public static string GetMD5HashFromFile(string path)
        {
            using (var md5 = MD5.Create())
            using (var stream = File.OpenRead(path))
            {
                return BitConverter.ToString(md5.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
            }
        }

        /// <exception cref="CannotUpdateFirmwareException">The file is missing or empty.</exception>
        public static void ValidateFirmwareFile(string path)
        {
            var file = new FileInfo(path);
            if (!file.Exists || file.Length == 0)
            {
                throw new CannotUpdateFirmwareException("Firmware file is missing or empty: " + path);
            }
        }

        /// <summary>
        /// True if the file starts with a whole record header (UInt32 length, type byte) whose
        /// record fits in the file. Leaves the reader at the first record.
        /// </summary>
        public static bool FirmwareFileHasWrapper(BinaryReader reader)
        {
            Stream s = reader.BaseStream;
            s.Position = 0;
            bool result = s.Length >= 5 && 5L + reader.ReadUInt32() <= s.Length;
            s.Position = 0;
            return result;
        }

        /// <summary>
        /// True if the records fill the file exactly, every 'R' record's length is 10 plus its
        /// data size and there is at least one 'R' record. Leaves the reader at the first record.
        /// </summary>
        public static bool IsWrappedFirmwareFileValid(BinaryReader reader)
        {
            Stream s = reader.BaseStream;
            long position = 0;
            int regions = 0;
            bool valid = true;
            while (valid && position < s.Length)
            {
                s.Position = position;
                valid = position + 5 <= s.Length;
                if (!valid)
                {
                    break;
                }
                long length = reader.ReadUInt32();
                if (reader.ReadByte() == 'R')
                {
                    regions++;
                    valid = length >= 10 && position + 15 <= s.Length;
                    if (valid)
                    {
                        s.Position += 6;
                        valid = length == 10L + reader.ReadUInt32();
                    }
                }
                position += 5 + length;
                valid = valid && position <= s.Length;
            }
            s.Position = 0;
            return valid && regions > 0;
        }

        #endregion

        #region Update server

        /// <summary>
        /// True if the update server answers at all.
        /// </summary>
        public static bool IsInternetConnectionAvailable()
        {
            try
            {
                using (WebRequest.Create(UpdateHost).GetResponse())
                {
                    return true;
                }
            }
            catch (WebException e)
            {
                if (e.Response != null)
                {
                    e.Response.Close();
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// POSTs the form data to the URI and returns the response body.
        /// </summary>
        public static string HttpRequestResponse(string postData, string requestUri)
        {
            using (var client = new WebClient())
            {
                client.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
                return client.UploadString(requestUri, "POST", postData);
            }
        }

        /// <summary>
        /// Downloads the firmware file and waits for it, then calls completed on this thread, so
        /// that what completed throws reaches the caller. IsFirmwareDownloading is true meanwhile.
        /// </summary>
        /// <exception cref="CannotUpdateFirmwareException">The download failed.</exception>
        public static void DownloadFirmwareFile(string url, string localPath, string expectedMd5,
            DownloadProgressChangedEventHandler progressChanged, AsyncCompletedEventHandler completed)
        {
            IsFirmwareDownloading = true;
            SynchronizationContext context = SynchronizationContext.Current;
            try
            {
                using (var client = new WebClient())
                using (var done = new ManualResetEvent(false))
                {
                    AsyncCompletedEventArgs result = null;
                    client.DownloadProgressChanged += progressChanged;
                    client.DownloadFileCompleted += (sender, e) => { result = e; done.Set(); };
                    // Events go to pool threads, not to a UI thread blocked by the wait below.
                    SynchronizationContext.SetSynchronizationContext(null);
                    client.DownloadFileAsync(new Uri(url), localPath);
                    SynchronizationContext.SetSynchronizationContext(context);
                    done.WaitOne();
                    if (result.Error != null || result.Cancelled)
                    {
                        throw new CannotUpdateFirmwareException("Error downloading file.", result.Error);
                    }
                    completed(client, result);
                }
            }
            catch
            {
                SynchronizationContext.SetSynchronizationContext(context);
                IsFirmwareDownloading = false;
                throw;
            }
        }

        /// <summary>
        /// Uploads one asset of the unit and returns the server's new log pointer.
        /// </summary>
        public static string SendAssetToServer(byte[] contents, string unitIdHash, string assetType, string logPointer)
        {
            string uri = string.Format("{0}support/AssetUpload.jsp?unit={1}&type={2}&pointer={3}", UpdateHost,
                Uri.EscapeDataString(unitIdHash), Uri.EscapeDataString(assetType), Uri.EscapeDataString(logPointer));
            using (var client = new WebClient())
            {
                return Encoding.UTF8.GetString(client.UploadData(uri, "POST", contents));
            }
        }

        #endregion
    }
}
