/*
 * Models a map device whose firmware can be checked against an update server and replaced with a
 * downloaded image, while subclasses supply storage, connection and file-transfer behaviour
 * through abstract members. IsFirmwareUpToDate and UpdateSystemSoftware both go through
 * SystemSoftwareNeedsUpdate, which posts an XML request built from PartNumber and FirmwareVersion.
 * That call fills in the EULA text and the firmware URL, size and MD5 fields that the download
 * step reads. UpdateSystemSoftware then starts a download through Utilities and polls a shared
 * flag that the Completed callback clears once the file's MD5 matches.
 */
namespace Dorleren.Cartography.DeviceInteraction
{
    using System;
    using System.IO;
    using System.Net;
    using System.Text;
    using System.Xml.Linq;
    using System.Collections.Generic;
    using Dorleren.Cartography.DeviceInteraction.Classes;
    using System.ComponentModel;
    using System.Threading;

    public abstract class DorlerenDevice
    {
        #region Member Variables

        protected string m_Description;
        protected string m_EulaText;
        protected long m_ExpectedFreeSpace;
        protected string m_FirmwareEulaUrl;
        protected string m_FirmwareFileUrl;
        /// <summary>
        /// Holds the version as major * 100 + minor, so 512 means 5.12; SystemSoftwareNeedsUpdate
        /// splits it that way.
        /// </summary>
        protected uint m_FirmwareVersion;
        protected uint m_FirmwareFileSize;
        protected string m_FirmwareFileMd5;
        /// <summary>
        /// Null means the server has not been asked yet; IsFirmwareUpToDate fills it in once and
        /// reuses it.
        /// </summary>
        private bool? m_IsFirmwareUpToDate;
        protected bool m_IsUpdating;
        protected List<XmlDeviceDataType> m_SupportedDataTypes;
        protected List<string> m_MapPartNumbers;
        protected string m_PartNumber;
        protected Dictionary<string, List<FileInfo>> m_PartNumbersToFiles;
        protected uint m_UnitID;
        protected List<string> m_UnlockCodes;
        /// <summary>
        /// Download progress callback for the update in progress, kept so ProgressChanged can
        /// forward events to it.
        /// </summary>
        protected ProgressDelegate m_FirmwareDownload;

        #endregion

        #region Properties

        /// <summary>
        /// FAIL is pinned to 0, so SUCCESS through FILE_ERROR take 1 to 7 in declaration order.
        /// </summary>
        public enum ErrorCodes : ushort
        {
            FAIL = 0,
            SUCCESS,
            EXCEPTION,
            SERVER_RESPONSE_DATA_ERROR,
            NO_INTERNET_CONNECTION,
            MD5_ERROR,
            BINARY_FILE_ERROR,
            FILE_ERROR,
        }

        public virtual string Description
        {
            get { return m_Description; }
        }

        public virtual string EulaText
        {
            get { return m_EulaText; }
        }

        public virtual uint FirmwareVersion
        {
            get { return this.m_FirmwareVersion; }
        }

        public virtual string FirmwareFileUrl
        {
            get { return this.m_FirmwareFileUrl; }
        }

        public virtual uint FirmwareFileSize
        {
            get { return this.m_FirmwareFileSize; }
        }

        public virtual string FirmwareFileMd5
        {
            get { return this.m_FirmwareFileMd5; }
        }

        public virtual bool IsFirmwareUpToDate
        {
            get
            {
                // Only the first read contacts the server; later reads return the cached answer.
                if (!this.m_IsFirmwareUpToDate.HasValue)
                {
                    try
                    {
                        this.m_IsFirmwareUpToDate = !this.SystemSoftwareNeedsUpdate();
                    }
                    catch
                    {
                        // Caches true before rethrowing, so after one failed check later reads
                        // report up to date without retrying.
                        this.m_IsFirmwareUpToDate = true;
                        throw;
                    }
                }

                return this.m_IsFirmwareUpToDate.Value;
            }
        }

        /// <summary>
        /// Path of the firmware image being downloaded, read again by Completed to hash the
        /// finished file.
        /// </summary>
        protected string LocalFirmwareFile { get; private set; }

        public virtual bool IsUpdating
        {
            get { return m_IsUpdating; }
        }

        public virtual uint UnitID
        {
            get { return m_UnitID; }
        }

        public virtual List<string> MapPartNumbers
        {
            get { return m_MapPartNumbers; }
        }
 
        public virtual string PartNumber 
        {
            get { return m_PartNumber; } 
        }

        public virtual List<XmlDeviceDataType> SupportedDataTypes
        {
            get { return m_SupportedDataTypes; }
        }

        public virtual List<string> UnlockCodes
        {
            get { return m_UnlockCodes; }
        }

        #endregion

        #region Abstract Properties
        public abstract long FreeSpace { get; }

        public abstract bool IsDeviceConnected { get; }

        public abstract Dictionary<string, List<FileInfo>> PartNumbersToFiles { get; }

        public abstract bool SupportsUnicode { get; }
        #endregion

        #region Abstract Functions

        public abstract void StopFirmwareUpdate();

        public abstract void StopMapUpdate();

        public abstract InstallConfigurationInfo GetInstallConfiguration(UpdateComponents comp);

        public abstract double GetTransferRate(FileInfo file);

        public abstract void UpdateFilesOnDevice(UpdateComponents updateComponents, ProgressDelegate progressDelegate, LoggingDelegate loggingDelegate);

        /// <summary>
        /// updateArea is optional and defaults to null.
        /// </summary>
        protected abstract void CalculateAvailableSpace(
            List<string> partNumbers,
            List<string> fileNames,
            string updateArea = null
        );

        #endregion

        #region Functions

        /// <summary>
        /// Returns true only when the server reports a newer version for this part number and
        /// region 14. Any failure, including a missing internet connection, a null response or a
        /// missing XML element, is wrapped in CannotUpdateFirmwareException.
        /// </summary>
        protected virtual bool SystemSoftwareNeedsUpdate()
        {
            try
            {
                if (!Utilities.IsInternetConnectionAvailable())
                {
                    throw new NoInternetConnectionException();
                }

                // For example, FirmwareVersion 512 gives major 5 and minor 12, which go into the
                // request.
                uint major = FirmwareVersion / 100u;
                uint minor = FirmwareVersion % 100u;

                string req = string.Format("req=<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"no\"?><Requests xmlns=\"http://www.dorleren.com/xmlschemas/UnitSoftwareUpdate/v3\"><Request><PartNumber>{0}</PartNumber><TransferType>USB</TransferType><Region><RegionId>14</RegionId><Version><VersionMajor>{1}</VersionMajor><VersionMinor>{2}</VersionMinor><BuildType>Release</BuildType></Version></Region></Request></Requests>", PartNumber, major, minor);
                const string requestUri = "http://www.device-updates.example/support/WUSoftwareUpdate.jsp";
                string response = Utilities.HttpRequestResponse(req, requestUri);

                // This exception is also caught below and wrapped a second time.
                if (string.IsNullOrEmpty(response)) throw new CannotUpdateFirmwareException("Response from server was null");

                XElement elements = XElement.Parse(response);
                // Child elements are looked up in the response's default namespace, so prefixed or
                // non-namespaced replies would not match.
                XNamespace ns = elements.GetDefaultNamespace();
                XElement responseElement = elements.Element(ns + "Response");

                string requestedPartNumber = responseElement.Element(ns + "RequestedPartNumber").Value;

                // The EULA is fetched for every response, before the part number and region are
                // checked.
                m_EulaText = GetFirmwareEula(responseElement.Element(ns + "LicenseLocation").Value);

                XElement updateElement = responseElement.Element(ns + "Update");
                string requestedRegionId = updateElement.Element(ns + "RequestedRegionId").Value;

                // The download fields are stored whenever part number and region match, even when
                // the server's version is not newer.
                if (PartNumber == requestedPartNumber && "14" == requestedRegionId)
                {
                    XElement versionElement = updateElement.Element(ns + "Version");
                    int majorVersion = Convert.ToInt32(versionElement.Element(ns + "VersionMajor").Value);
                    int minorVersion = Convert.ToInt32(versionElement.Element(ns + "VersionMinor").Value);

                    XElement updateFileElement = updateElement.Element(ns + "UpdateFile");

                    m_FirmwareFileUrl = updateFileElement.Element(ns + "Location").Value;

                    m_FirmwareFileSize = Convert.ToUInt32(updateFileElement.Element(ns + "Size").Value);

                    m_FirmwareFileMd5 = updateFileElement.Element(ns + "MD5Sum").Value;

                    // Compares major first and minor only on a tie: installed 5.12 against server
                    // 5.20 returns true, and installed 6.00 against 5.99 returns false.
                    if (major < majorVersion || (major == majorVersion && minor < minorVersion))
                    {
                        return true;
                    }
                }
            }
            catch (Exception e)
            {
                // Nothing to do but create a new exception and rethrow
                throw new CannotUpdateFirmwareException("Unable to check for system software update", e);
            }

            return false;
        }

        public virtual void UpdateSystemSoftware(ProgressDelegate download, ProgressDelegate install, string filePath = null)
        {
            // An empty URL means no check has run yet, so one runs here just to fill in the URL,
            // size and MD5; its result is ignored.
            if (string.IsNullOrEmpty(this.FirmwareFileUrl))
            {
                this.SystemSoftwareNeedsUpdate();
            }

            if (!string.IsNullOrWhiteSpace(filePath))
            {
                this.LocalFirmwareFile = filePath;
                
                // Make sure directory exists.
                if (!Directory.Exists(Path.GetDirectoryName(Path.GetFullPath(filePath))))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(filePath)));
                }
            }
            else
            {
                // Without a path, the image goes to a new temporary file.
                this.LocalFirmwareFile = Path.GetTempFileName();
            }
            try
            {
                // Must be set before the download starts, because ProgressChanged reads it on each
                // progress event.
                m_FirmwareDownload = download;
                Utilities.DownloadFirmwareFile(this.FirmwareFileUrl, this.LocalFirmwareFile, this.FirmwareFileMd5, this.ProgressChanged, this.Completed);

                // Do the rest only after the download is finished.
                while (Utilities.IsFirmwareDownloading)
                {
                    Thread.Sleep(1000);
                }
            }
            catch (Md5ValidationException e)
            {
                // MD5 failures reaching this call are rethrown as CannotUpdateFirmwareException
                // with the original as inner exception.
                throw new CannotUpdateFirmwareException("Error downloading file.", e);
            }
        }

        private void ProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            if (m_FirmwareDownload != null)
            {
                // Passes bytes received so far and the total expected size to the caller's
                // delegate.
                m_FirmwareDownload(e.BytesReceived, e.TotalBytesToReceive);
            }
        }

        private void Completed(object sender, AsyncCompletedEventArgs e)
        {
            // Hashes the file on disk and compares it by exact, case-sensitive string equality
            // with the server's MD5.
            string firmwareDownloaded = Utilities.GetMD5HashFromFile(this.LocalFirmwareFile);
            if (!firmwareDownloaded.Equals(this.FirmwareFileMd5))
            {
                throw new Md5ValidationException(string.Format("Expected: {0}. Actual: {1}", FirmwareFileMd5, firmwareDownloaded));
            }

            // Clearing the flag only after a match is what releases the wait loop in
            // UpdateSystemSoftware.
            Utilities.IsFirmwareDownloading = false;
        }

        private string GetFirmwareEula(string eulaUrl)
        {
            StringBuilder output = new StringBuilder();

            // Request the EULA text.
            WebRequest eulaRequest = WebRequest.Create(eulaUrl);
            ((HttpWebRequest)eulaRequest).Timeout = Timeout.Infinite;
            WebResponse webResponse = eulaRequest.GetResponse();

            // Write out the reply line by line.
            using (Stream dataStream = webResponse.GetResponseStream())
            {
                using (StreamReader reader = new StreamReader(dataStream))
                {
                    string line;
                    do
                    {
                        line = reader.ReadLine();
                        // The final iteration appends the null end-of-stream marker as a bare line
                        // break, so the text ends with one extra empty line.
                        output.AppendLine(line);
                    }
                    while (line != null);
                }
            }
            return output.ToString();
        }

        #endregion
    }
}
