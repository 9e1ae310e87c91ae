using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Dorleren.Cartography.DeviceInteraction.Classes;
using DateTime = System.DateTime;

namespace Dorleren.Cartography.DeviceInteraction
{
    public class MassStorageDevice : XmlDevice
    {
        #region Fields

        private const int GenericRead = unchecked((int)0x80000000);
        private const int FileShareReadWrite = 3;
        private const int OpenExisting = 3;
        private const int FsctlLockVolume = 0x00090018;
        private const int FsctlDismountVolume = 0x00090020;
        private const int IoctlStorageMediaRemoval = 0x002D4804;
        private const int IoctlStorageEjectMedia = 0x002D4808;

        /// <summary>
        /// This is used to cancel the map files update
        /// </summary>
        private bool m_StopMapUpdate;

        /// <summary>
        ///  This is used to cancel the firmware update
        /// </summary>
        private bool m_StopFirmwareUpdate;

        private string m_DeviceXmlPath;
        private string m_Drive;
        private DriveInfo m_SdDrive;
        private List<FileInfo> m_MediaFiles;
        private List<FileInfo> m_VoiceFilesToRemove;
        private ProgressDelegate m_FirmwareUpdateDelegate;
        private ProgressDelegate m_MapUpdateDelegate;
        private List<FileInfo> m_PromFiles;

        #endregion

        #region Properties

        /// <summary>
        /// Gets the drive name.
        /// </summary>
        /// <value>
        /// The drive name.
        /// </value>
        public string Drive
        {
            get { return m_Drive; }
        }

        /// <summary>
        /// Returns the free space available on the device in bytes
        /// </summary>
        public override long FreeSpace
        {
            get
            {
                ulong freeBytes;
                ulong totalBytes;
                ulong diskFreeByte;

                if (NativeMethods.GetDiskFreeSpaceEx(Drive, out freeBytes, out totalBytes, out diskFreeByte))
                {
                    return (long)freeBytes;
                }

                return 0;
            }
        }

        /// <summary>
        /// Returns true if the selected device is connected
        /// </summary>
        public override bool IsDeviceConnected
        {
            get { return File.Exists(Path.Combine(Drive, @"Dorleren\DorlerenDevice.xml")); }
        }

        /// <summary>
        /// Returns the total size of media files in kilobytes
        /// </summary>
        public override long MediaFileSize
        {
            get
            {
                if (m_MediaFiles == null)
                {
                    RefreshMediaFileList();
                }
                // Bytes are turned into kilobytes with integer division, so files smaller than 1
                // KB add nothing. For example, 3000 bytes gives 2.
                return m_MediaFiles.Sum(x => x.Length) / 1024;
            }
        }

        /// <summary>
        /// Gets the prom files.
        /// </summary>
        /// <value>
        /// The prom files.
        /// </value>
        public override List<FileInfo> PromFiles
        {
            get
            {
                // The prom list is built once and cached. It does not reflect files added or
                // removed later.
                if (m_PromFiles == null)
                {
                    m_PromFiles = new List<FileInfo>();
                    // This matches data types named PreProgrammedMaps with at most one trailing
                    // digit. Each becomes a file pattern of base, optional digit, then extension.
                    // The dot is left unescaped, so it matches any character.
                    IEnumerable<string> promPatterns = SupportedDataTypes.Where(x => Regex.IsMatch(x.Name, @"^PreProgrammedMaps[0-9]?$")).Select(x => x.FileBase + "[0-9]?." + x.FileExtension);
                    foreach (List<FileInfo> pnFiles in m_PartNumbersToFiles.Values)
                    {
                        m_PromFiles.AddRange(pnFiles.Where(x => promPatterns.Any(y => Regex.IsMatch(x.Name, y, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))).ToList());
                    }
                }
                return m_PromFiles;
            }
        }

        /// <summary>
        /// The SD card (will be null if not found)
        /// </summary>
        public DriveInfo SdDrive
        {
            get { return m_SdDrive; }
        }

        /// <summary>
        /// Returns the total size of all of the old voice files in kilobytes
        /// </summary>
        public override long VoiceFilesToRemoveSize
        {
            get
            {
                if (m_VoiceFilesToRemove == null)
                {
                    m_VoiceFilesToRemove = GetVoiceFilesToRemove(Path.GetPathRoot(m_DeviceXmlPath));
                }
                return m_VoiceFilesToRemove.Sum(x => x.Length) / 1024;
            }
        }

        #endregion

        #region Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="MassStorageDevice"/> class.
        /// </summary>
        /// <param name="driveName">Name of the drive.</param>
        public MassStorageDevice(string driveName, bool isSearchingForSd = true)
        {
            m_Drive = driveName;
            m_DeviceXmlPath = Path.Combine(driveName, @"Dorleren\DorlerenDevice.xml");
            m_DeviceXml = XElement.Load(m_DeviceXmlPath);
            if (isSearchingForSd)
            {
                // IsLoadingFiles stays true until the constructor finishes loading files. It is
                // set only when the SD search runs.
                IsLoadingFiles = true;
                CheckForSd();
            }
            // The SD search runs before the part-number mapping is built, because the mapping
            // takes the SD drive into account.
            m_PartNumbersToFiles = Utilities.GetPartNumberToFileMapping(m_DeviceXml, Drive, m_SdDrive);
            ParseDeviceXml();
            GetUnlocksFromProms();
            m_VoiceFilesToRemove = GetVoiceFilesToRemove(Path.GetPathRoot(m_DeviceXmlPath));
            IsLoadingFiles = false;
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Backups any media files on the GPSr.
        /// </summary>
        /// <param name="backuplocation">The backuplocation.</param>
        /// <param name="p">progress</param>
        public override void BackupFiles(string backuplocation, ProgressDelegate p)
        {
            var x = 0;
            int size = m_MediaFiles.Count;
            foreach (FileInfo f in m_MediaFiles)
            {
                f.CopyTo(backuplocation + @"\" + f.Name, true);
                x++;
                p(x, size);
            }
        }

        /// <summary>
        /// Checks for SD card.
        /// </summary>
        public override void CheckForSd()
        {
            string path = FindSdCard(Drive.Trim('\\'));
            if (!string.IsNullOrEmpty(path))
            {
                m_SdDrive = new DriveInfo(path);
                HasSdCard = true;
                // The gsd marker on the card means a previous update installed to the SD card, so
                // SD installs become the default.
                DefaultInstallWithSd = File.Exists(Path.Combine(path, @"Dorleren\gmappupdate.gsd"));
            }
            else
            {
                m_SdDrive = null;
                HasSdCard = false;
                DefaultInstallWithSd = false;
            }

            // A change in the SD card changes the free-space figures, so they are flagged to be
            // recalculated.
            m_IsCalculateAvailableSpace = true;
        }

        /// <summary>
        /// Collects all assets from the GPSr.
        /// </summary>
        public override void CollectAssets()
        {
            // Get namespace for the device xml.
            XNamespace xNs = m_DeviceXml.GetDefaultNamespace();

            // Get the SHA1 hash of the unit ID.
            byte[] fromData = Encoding.ASCII.GetBytes(m_UnitID.ToString());
            var cs = new SHA1CryptoServiceProvider();
            // The unit ID is sent to the server only as an uppercase hex SHA-1 hash with no
            // dashes.
            string unitIdHash = BitConverter.ToString(cs.ComputeHash(fromData)).Replace("-", "");

            // Loop through assets and upload what is there.
            foreach (KeyValuePair<string, string> asset in Constants.Assets)
            {
                try
                {
                    // Find the asset in the device XML.
                    IEnumerable<XElement> dataTypes = m_DeviceXml.Element(xNs + "MassStorageMode").Elements(xNs + "DataType");
                    XElement assetType = dataTypes.FirstOrDefault(x => x.Element(xNs + "Name").Value.Equals(asset.Key));
                    if (assetType != null)
                    {
                        IEnumerable<XElement> files = assetType.Elements(xNs + "File");
                        // The first File entry whose direction is not InputToUnit is taken as the
                        // location to read assets from.
                        XElement file = files.FirstOrDefault(x => !x.Element(xNs + "TransferDirection").Value.Equals("InputToUnit"));
                        string assetDirectory = Path.Combine(Drive, file.Element(xNs + "Location").Element(xNs + "Path").Value.TrimStart('/', '\\'));

                        // Get all of the file paths for assets that fit this
                        // data type.
                        string[] assetFiles = Directory.GetFiles(
                            assetDirectory, 
                            file.Element(xNs + "Location").Element(xNs + "BaseName").Value + "*." +
                            file.Element(xNs + "Location").Element(xNs + "FileExtension").Value);

                        foreach (string assetFile in assetFiles)
                        {
                            var assetContents = File.ReadAllBytes(assetFile);

                            string rawLogPointer;
                            string rawLogPointerAfter;
                            // The .lpt file keeps the log pointer the server returned last time.
                            // It is sent with the next upload, and "0" is sent when no .lpt file
                            // exists.
                            if (File.Exists(Path.Combine(assetDirectory, m_UnitID + ".lpt")))
                            {
                                // We have uploaded assets of this type before.
                                rawLogPointer = File.ReadAllText(Path.Combine(assetDirectory, m_UnitID + ".lpt")).Trim();
                                rawLogPointerAfter = Utilities.SendAssetToServer(assetContents, unitIdHash, asset.Value, rawLogPointer);
                            }
                            else
                            {
                                // This is the first time we've uploaded this asset type.
                                rawLogPointerAfter = Utilities.SendAssetToServer(assetContents, unitIdHash, asset.Value, "0");
                            }

                            // Put the raw log pointer in the file.
                            File.WriteAllText(Path.Combine(assetDirectory, string.Format("{0}.lpt", m_UnitID)), rawLogPointerAfter);
                        }
                    }
                }
                catch
                {
                }
            }

            // Now upload health check information.
            try
            {
                string healthcheckDataPath = Path.Combine(Drive, @".System\Diag");
                if (Directory.Exists(healthcheckDataPath))
                {
                    string[] healthcheckFiles = Directory.GetFiles(healthcheckDataPath, "*.csv");
                    foreach (string healthcheckFile in healthcheckFiles)
                    {
                        var healthcheckContents = File.ReadAllBytes(healthcheckFile);
                        string rawLogPointer;
                        string rawLogPointerAfter;
                        if (File.Exists(Path.Combine(healthcheckDataPath, m_UnitID + ".lpt")))
                        {
                            // We've uploaded diag files before.
                            rawLogPointer = File.ReadAllText(Path.Combine(healthcheckDataPath, m_UnitID + ".lpt")).Trim();
                            rawLogPointerAfter = Utilities.SendAssetToServer(
                                healthcheckContents, unitIdHash, "RDS", rawLogPointer);
                        }
                        else
                        {
                            // This is the first time we've dealt with a diag file.
                            rawLogPointerAfter = Utilities.SendAssetToServer(healthcheckContents, unitIdHash, "RDS", "0");
                        }
                        File.WriteAllText(Path.Combine(healthcheckDataPath, m_UnitID + ".lpt"), rawLogPointerAfter);
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Deletes the demo files.
        /// </summary>
        /// <returns>
        /// If we actually performed a "delete" of the demo files, i.e.,
        /// some of them actually existed and the attempt to delete them
        /// didn't blow up with an exception.
        /// </returns>
        public override bool DeleteDemoFiles()
        {
            bool demoFilesDeleted = false;
            try
            {
                string demoFile = Path.Combine(Drive, @"Demo\Demo.gir");
                if (File.Exists(demoFile))
                {
                    File.Delete(demoFile);
                    demoFilesDeleted = true;
                }

                string tutFolder = Path.Combine(Drive, "Tutorials");
                if (Directory.Exists(tutFolder))
                {
                    Directory.Delete(tutFolder, true);
                    demoFilesDeleted = true;
                }
            }
            catch
            {
            }

            return demoFilesDeleted;
        }

        /// <summary>
        /// Ejects this device.
        /// </summary>
        public override void Eject()
        {
            System.Threading.NativeOverlapped _overlapped = new System.Threading.NativeOverlapped();

            #region variables
            bool _bool = false;
            IntPtr _returnaddress = IntPtr.Zero;
            int _int;
            //set capacity of string
            StringBuilder _storageString = new StringBuilder(1024);
            #endregion

            // This resolves the mount point to a volume GUID path. The trailing backslash is
            // removed so CreateFile opens the volume device rather than its root directory.
            if (!NativeMethods.GetVolumeNameForVolumeMountPoint(Drive, _storageString, _storageString.Capacity))
            {
                Marshal.ThrowExceptionForHR(Marshal.GetHRForLastWin32Error());
            }

            //trim off the slash from the letter
            string _trimmedstring = _storageString.ToString().TrimEnd('\\');

            IntPtr _value = NativeMethods.CreateFile(_trimmedstring, GenericRead, FileShareReadWrite, IntPtr.Zero, OpenExisting, 0, IntPtr.Zero);
            // -1 is INVALID_HANDLE_VALUE.
            if (_value.ToInt32() == -1)
            {
                Marshal.ThrowExceptionForHR(Marshal.GetHRForLastWin32Error());
            }

            // The volume is locked and dismounted before removal is allowed and the media ejected,
            // so no open file system handles remain when the media goes away.
            if( !NativeMethods.DeviceIoControl(
                _value
                , FsctlLockVolume
                , ref _bool
                , 0
                , out _returnaddress
                , 0
                , out _int
                , ref _overlapped
                ))
            {
                Marshal.ThrowExceptionForHR(Marshal.GetHRForLastWin32Error());
            }

            //unmount volume
            if( !NativeMethods.DeviceIoControl(
                _value
                , FsctlDismountVolume
                , ref _bool
                , 0
                , out _returnaddress
                , 0
                , out _int
                , ref _overlapped
                ))
            {
                Marshal.ThrowExceptionForHR(Marshal.GetHRForLastWin32Error());
            }

            // allow media removal
            try
            {
                if( !NativeMethods.DeviceIoControl(
                    _value
                    , IoctlStorageMediaRemoval
                    , ref _bool
                    , 1
                    , out _returnaddress
                    , 0
                    , out _int
                    , ref _overlapped
                    ))
                {
                    Marshal.ThrowExceptionForHR(Marshal.GetHRForLastWin32Error());
                }
            }
            catch
            {
            }

            // eject drive letter
            if( !NativeMethods.DeviceIoControl(
                _value
                , IoctlStorageEjectMedia
                , ref _bool
                , 0
                , out _returnaddress
                , 0
                , out _int
                , ref _overlapped
                ))
            {
                Marshal.ThrowExceptionForHR(Marshal.GetHRForLastWin32Error());
            }

            if( !NativeMethods.CloseHandle(_value))
            {
                Marshal.ThrowExceptionForHR(Marshal.GetHRForLastWin32Error());
            }
        }

        /// <summary>
        /// Gets the transfer rate of a file.
        /// </summary>
        /// <param name="file">The file.</param>
        /// <returns></returns>
        public override double GetTransferRate(FileInfo file)
        {
            double transferSpeed = 0;

            //transfer method
            string destination;

            if(SdDrive == null)
            {
                destination = Path.Combine(Drive, file.Name);
            }
            else
            {
                destination = Path.Combine(SdDrive.Name, file.Name);
            }
            
            DateTime start = DateTime.Now;
            try
            {
                File.Copy(file.FullName, destination, true);

                TimeSpan duration = DateTime.Now - start;
                // The rate is in KB per second. A file under 1 KB yields 0. A copy that takes
                // effectively no time divides by zero, which gives infinity for a double.
                transferSpeed = (file.Length / 1024) / duration.TotalSeconds;
                File.Delete(destination);
            }
            catch (Exception e)
            {
                throw e;
            }
            return transferSpeed;
        }

        /// <summary>
        /// Reads the data out of an unlock file
        /// </summary>
        /// <param name="unlockFile">The path of the unlock file</param>
        /// <returns>The unlock code</returns>
        public override string ReadUnlockFile(string unlockFile)
        {
            if(!File.Exists(unlockFile)) { return null;}
 
            using(var fs = new StreamReader(unlockFile))
            {
                return fs.ReadToEnd(); 
            }

        }

        /// <summary>
        /// Refreshes the media file list.
        /// </summary>
        public void RefreshMediaFileList()
        {
            m_MediaFiles = new List<FileInfo>();
            try
            {
                var d = new DirectoryInfo(Drive);
                m_MediaFiles.AddRange(d.GetFiles("*.mp3", SearchOption.AllDirectories));
                m_MediaFiles.AddRange(d.GetFiles("*.jpg", SearchOption.AllDirectories));
            }
            catch
            { }
        }

        /// <summary>
        /// Removes the media files.
        /// </summary>
        /// <param name="p">progress</param>
        public override void RemoveMediaFiles(ProgressDelegate p)
        {
            var filesToRemove = new List<FileInfo>();
            filesToRemove.AddRange(m_MediaFiles);
            filesToRemove.AddRange(m_VoiceFilesToRemove);

            int x = 0;
            int size = filesToRemove.Count;

            foreach (var f in filesToRemove)
            {
                f.Delete();
                x++;
                p(x, size);
            }
            
            // The lists are cleared after deletion, so the size properties report 0 and the next
            // removal does not try to delete the same files again.
            m_MediaFiles.Clear();
            m_VoiceFilesToRemove.Clear();
            m_IsCalculateAvailableSpace = true;
        }

        /// <summary>
        /// Stops the firmware update.
        /// </summary>
        public override void StopFirmwareUpdate()
        {
            m_StopFirmwareUpdate = true;
        }

        /// <summary>
        /// Stops the map update.
        /// </summary>
        public override void StopMapUpdate()
        {
            m_StopMapUpdate = true;
        }

        /// <summary>
        /// Updates the files on device.
        /// </summary>
        /// <param name="updateComponents">The update components.</param>
        /// <param name="progressDelegate">The progress delegate that will pass the total bytes tranferred to OUR bar.</param>
        /// <param name="logger">The logger.</param>
        /// <exception cref="MultipleMapImagesException"></exception>
        /// <exception cref="DataTypeNotFoundException"></exception>
        public override void UpdateFilesOnDevice(UpdateComponents updateComponents, ProgressDelegate progressDelegate, LoggingDelegate logger)
        {
            m_IsUpdating = true;
            m_StopMapUpdate = false;

            // Find out if we've got enough expected free plus that taken up by removed files to fit everything.
            List<UpdateInfo> filesToUpdate;
            // FilesToUpdate sizes are compared with m_ExpectedFreeSpace, which
            // CalculateAvailableSpace leaves in kilobytes. When everything fits, every file goes
            // to its default location.
            if (updateComponents.FilesToUpdate.Sum(x => x.Size) < m_ExpectedFreeSpace)
            {
                // There's enough space for the files in the update.
                filesToUpdate = updateComponents.FilesToUpdate;
                logger("There is enough free space: Expected Free - {0}\tTotal File Size - {1}", m_ExpectedFreeSpace, filesToUpdate.Sum(x => x.Size));
            }
            else
            {
                logger("There is not enough free space: Expected Free - {0}\tTotal File Size - {1}", m_ExpectedFreeSpace, updateComponents.FilesToUpdate.Sum(x => x.Size));

                // Not all of the files will fit so we have to determine what will go on and what will go where.
                try
                {
                    filesToUpdate = DetermineFileLocations(updateComponents.FilesToUpdate);
                }
                catch
                {
                    m_IsUpdating = false;
                    throw;
                }

                logger("There is now free space: Expected Free - {0}\tTotal File Size Internal - {1}\t\tExpected Free on SD - {2}\tTotal File Size SD - {3}", m_ExpectedFreeSpace, filesToUpdate.Where(x => !x.IsInstallToSd).Sum(x => x.Size), m_ExpectedFreeSpaceOnSd, filesToUpdate.Where(x => x.IsInstallToSd).Sum(x => x.Size));
            }

            // Get rid of the files with names specified.
            if (updateComponents.AdditionsPartNumbersToRemove != null)
            {
                foreach (string pn in updateComponents.AdditionsPartNumbersToRemove)
                {
                    if (PartNumbersToFiles.ContainsKey(pn))
                    {
                        foreach (FileInfo file in PartNumbersToFiles[pn].Where(x => x.Exists))
                        {
                            try
                            {
                                File.SetAttributes(file.FullName, FileAttributes.Normal);
                                file.Delete();
                                logger("Deleted file: " + file.FullName);
                            }
                            catch (Exception)
                            {
                            }
                        }
                    }
                }
            }

            if (updateComponents.FilenamesToRemove != null)
            {
                FindNamedFiles(updateComponents.FilenamesToRemove, true, logger);
            }

            // Figure out which map file to replace.
            FileInfo mapFileToReplace;
            if (string.IsNullOrEmpty(updateComponents.MapPartNumberToReplace) ||
                !m_PartNumbersToFiles.Keys.Contains(updateComponents.MapPartNumberToReplace) )
            {
                // a part number for the map to replace was not provided so we will
                // try searching to see if only one prom exists. if that's the case
                // then we will just overwrite that.
                var distinctProms = from x in PromFiles select x.Name.ToUpperInvariant();
                // Prom names are compared in upper case. Files with the same name on the internal
                // drive and on the SD card therefore count as one prom.
                if (distinctProms.Distinct().Count() == 1)
                {
                    // if there is only one prom file (because others may have existed
                    // and been cleared) then that is the one to overwrite. 
                    mapFileToReplace = PromFiles.First();
                }
                else
                {
                    // The updating flag is cleared before throwing, so a failed attempt does not
                    // leave the device marked as busy.
                    m_IsUpdating = false;
                    logger("Prom files:");
                    foreach (string prom in distinctProms.Distinct())
                    {
                        logger(prom);
                    }

                    // Neither a part number to replace nor only one map image
                    // was provided. Since we don't know which map image to replace
                    // we can't do this update.
                    throw new MultipleMapImagesException("Multiple map images found and no part number to replace set. Could not determine which prom to replace");
                }
            }
            else if (m_PartNumbersToFiles[updateComponents.MapPartNumberToReplace].Count == 1)
            {
                // This part number had only one assocated file. We have a winner.
                mapFileToReplace = m_PartNumbersToFiles[updateComponents.MapPartNumberToReplace].First();
            }
            else
            {
                // find the most likely one that exists (will favor the SD one if found)
                mapFileToReplace = m_PartNumbersToFiles[updateComponents.MapPartNumberToReplace].FirstOrDefault(x => x.Exists);

                // if not found, then look for the likely files to be used for supplemental map on SD
                if (mapFileToReplace == null && m_SdDrive != null)
                {
                    // first look for the map location for the Nuvis (gmapupdate.img)
                    if (SupportedDataTypes.Any(x => x.Name.Equals("NMaps")))
                    {
                        XmlDeviceDataType mapDataType = SupportedDataTypes.First(x => x.Name.Equals("NMaps"));
                        string filePath = Path.Combine(m_SdDrive.Name, mapDataType.FilePath);

                        if (File.Exists(Path.Combine(filePath, "gmapupdate.img")))
                        {
                            mapFileToReplace = new FileInfo(Path.Combine(filePath, "gmapupdate.img"));
                        }
                        else
                        {
                            string gmp = Utilities.Replace("gmapupdate.img", ".img", "_" + updateComponents.UpdateArea + ".img", StringComparison.CurrentCultureIgnoreCase);
                            if (File.Exists(Path.Combine(filePath, gmp)))
                            {
                                mapFileToReplace = new FileInfo(Path.Combine(filePath, gmp));
                            }
                        }
                    }

                    // second, look for the restore file of the supplemental map images
                    else if (SupportedDataTypes.Any(x => x.Name.Equals("SupplementalMaps1")))
                    {
                        XmlDeviceDataType mapDataType = SupportedDataTypes.First(x => x.Name.Equals("SupplementalMaps1"));
                        string filePath = Path.Combine(m_SdDrive.Name, mapDataType.FilePath, string.Format("{0}.{1}", mapDataType.FileBase, mapDataType.FileExtension));
                        if (File.Exists(filePath))
                        {
                            mapFileToReplace = new FileInfo(filePath);
                        }
                    }
                }
            }
            // if nothing was found at all, then take the best first guess from the part number
            if (mapFileToReplace == null)
            {
                // This is the fallback when no existing file was found. It can only be reached
                // through the branch where the part number is present in the mapping, so the key
                // lookup succeeds.
                mapFileToReplace = m_PartNumbersToFiles[updateComponents.MapPartNumberToReplace].First();
            }

            // The default prom file on the device.
            string promUnlockFile = Path.Combine(Utilities.GetPromPath(m_DeviceXmlPath), "gmapsupp.img");
            FileInfo promUnlockPath = new FileInfo(promUnlockFile);

            // Delete the gmapsupp if there are no proms or the prom to replace does not exist
            if ((PromFiles.Count == 0 || (mapFileToReplace != null && !mapFileToReplace.Exists)) && promUnlockPath.Exists)
            {
                File.SetAttributes(promUnlockPath.FullName, FileAttributes.Normal);
                promUnlockPath.Delete();
            }

            // Determine the total update size (we need this later to provide
            // overall progress for the overall update).
            m_TotalUpdateSize = updateComponents.FilesToUpdate.Sum(x => x.File.Length);
            m_CumulativeBytesTransferred = 0;
            m_MapUpdateDelegate = progressDelegate;
            
            // Work through each file and copy it to the appropriate location.
            foreach (UpdateInfo info in filesToUpdate)
            {
                if (info != null && File.Exists(info.FileLocation))
                {
                    string location = string.Empty;
                    if(info.Identifier.Equals("PreProgrammedMaps", StringComparison.CurrentCultureIgnoreCase))
                    {    
                        // file is a prom 
                        if (!info.File.Name.Contains("1"))
                        {
                            // this is not a supplemental map image - could be regular map image or sd based map image
                            if(!info.IsInstallToSd)
                            {
                                location = mapFileToReplace.FullName;
                                
                                // update the unlock file
                                Utilities.AddCodeToUnlockFile(info.UnlockCode, Utilities.Replace(location, ".img", ".unl", StringComparison.CurrentCultureIgnoreCase));

                                // create the gma file (same as img)
                                File.WriteAllBytes(Utilities.Replace(location, ".img", ".gma", StringComparison.CurrentCultureIgnoreCase), info.Gma);
                            }
                            else
                            {
                                XmlDeviceDataType type = SupportedDataTypes.FirstOrDefault(x => Utilities.EqualsIgnoreCase(x.Name, info.Identifier) || 
                                    Utilities.EqualsIgnoreCase(x.Name.Replace("PreProgrammed", String.Empty), info.Identifier));
                                if (type == null)
                                {
                                    m_IsUpdating = false;
                                    throw new DataTypeNotFoundException("ERROR - Map Image Type not found");
                                }

                                // put the file in the mapFileToReplace's directory only if processing SD Card based prom
                                if (type.SupportsDtlxExtension)
                                {
                                    location = Path.Combine(m_SdDrive.Name, type.SdFilePath, mapFileToReplace.Name.ToUpper());
                                }
                                else if(SupportedDataTypes.Any(x => x.Name.Equals("NMaps")))
                                {
                                    // gmap_Supp (could be generic map) to SD
                                    string fileBase = "gmapupdate.img";
                                    if (PromFiles.Select(x => x.Name).Distinct().Count() > 1)
                                    {
                                        fileBase = Utilities.Replace(fileBase, ".img", "_" + updateComponents.UpdateArea + ".img", StringComparison.CurrentCultureIgnoreCase);
                                    }
                                    location = Path.Combine(m_SdDrive.Name, SupportedDataTypes.First(x => x.Name.Equals("NMaps")).FilePath, fileBase);
                                }
                                else if(SupportedDataTypes.Any(x => x.Name.Equals("SupplementalMaps1")))
                                {
                                    // dorleren supplemental files only need to be put on SD Card once (here)
                                    XmlDeviceDataType mapDataType = SupportedDataTypes.First(x => x.Name.Equals("SupplementalMaps1"));
                                    string fileName = string.Format("{0}.{1}", mapDataType.FileBase, mapDataType.FileExtension);

                                    // put the file in the Dorleren folder of the SD card
                                    location = Path.Combine(m_SdDrive.Name, "Dorleren", fileName);

                                    // update the unlock files for any supplememntal map images
                                    Utilities.AddCodeToUnlockFile(info.UnlockCode, Utilities.Replace(mapFileToReplace.FullName, ".img", ".unl", StringComparison.CurrentCultureIgnoreCase));
                                }
                                
                                // update the unlock file (true unlock files)
                                Utilities.AddCodeToUnlockFile(info.UnlockCode, Utilities.Replace(location, ".img", ".unl", StringComparison.CurrentCultureIgnoreCase));

                                // create the gma file (same as img)
                                File.WriteAllBytes(Utilities.Replace(location, ".img", ".gma", StringComparison.CurrentCultureIgnoreCase), info.Gma);

                                // since the gmap_supp and gmapsupp+1234567890.img files are on the same partition
                                // there will be a false free space calculation if you dont delete the file that was supplanted
                                // by the new sd-based prom file
                                if(!File.Exists(Path.Combine(m_SdDrive.Name,"Dorleren\\gmappupdate.gsd")))
                                {
                                    string gsdPath = Path.Combine(m_SdDrive.Name, @"Dorleren\gmappupdate.gsd");
                                    if(!Directory.Exists(Path.GetDirectoryName(gsdPath))) {
                                        Directory.CreateDirectory(Path.GetDirectoryName(gsdPath));
                                    }
                                    using(File.Create(gsdPath)) { }
                                }

                                try
                                {
                                    // The replaced prom is deleted after the new SD location has
                                    // been decided. Failures are ignored, so a locked file does
                                    // not stop the update.
                                    mapFileToReplace.Delete();
                                    logger("Deleted file: " + mapFileToReplace.FullName);
                                }
                                catch (Exception)
                                {
                                }

                            }


                        }
                        else
                        {
                            location = Path.Combine(PromFiles.First().DirectoryName, info.File.Name);
                        }
                    }
                    else
                    {
                        // This saves us from a target=null if the file path is not specified
                        XmlDeviceDataType type = SupportedDataTypes.FirstOrDefault(x => Utilities.EqualsIgnoreCase(x.Name, info.Identifier) ||
                                    Utilities.EqualsIgnoreCase(x.Name.Replace("PreProgrammed", String.Empty), info.Identifier));
                        if (type == null)
                        {
                            m_IsUpdating = false;
                            throw new DataTypeNotFoundException("ERROR - Supported Data Type not found: " + info.Identifier );
                        }

                        // File is a data file form the device xml. Determine where it goes.
                        if(!info.IsInstallToSd)
                        {
                            location = Path.Combine(Drive, type.FilePath, info.File.Name.ToUpper());
                        }
                        else
                        {
                           location = Path.Combine(m_SdDrive.Name, type.SdFilePath, info.File.Name.ToUpper());
                           if(!File.Exists(Path.Combine(m_SdDrive.Name,@"Dorleren\gmappupdate.gsd")))
                           {
                               string gsdPath = Path.Combine(m_SdDrive.Name, @"Dorleren\gmappupdate.gsd");
                               if(!Directory.Exists(Path.GetDirectoryName(gsdPath))) {
                                   Directory.CreateDirectory(Path.GetDirectoryName(gsdPath));
                               }
                               using(File.Create(gsdPath)) { }
                           }
                        }

                        // check for navclaim being first file
                        if(info.File.Name.Equals("gmap3d.img", StringComparison.CurrentCultureIgnoreCase) && mapFileToReplace.Name.Contains("1"))
                        {
                            location = Utilities.Replace(location, "gmap3d.img", "gmap3d1.img", StringComparison.CurrentCultureIgnoreCase);
                        }

                        // would be a 3d map image - write unlock file
                        if(!string.IsNullOrWhiteSpace(info.UnlockCode))
                        {
                            File.WriteAllText(Utilities.Replace(location, Path.GetExtension(location), ".unl", StringComparison.CurrentCultureIgnoreCase), info.UnlockCode);
                        }
                    }

                    // make sure readonly flag is turned off
                    if(File.Exists(location))
                    {
                        try
                        {
                            File.SetAttributes(location, FileAttributes.Normal);
                        }
                        catch
                        {}
                    }
                    // Copy the file to its destination.
                    try
                    {
                        logger("Writing file {0} ({1})", location, info.IsInstallToSd ? "Sd card" : "Internal");
                        NativeMethods.CopyFile(info.FileLocation, location, MapCopyCallback);
            
                        // fix readonly flag
                        try
                        {
                            File.SetAttributes(location, FileAttributes.Normal);
                        }
                        catch
                        {}
                    }
                    catch
                    {
                        // A failed copy during a cancel ends the update without retrying it. In
                        // any other failure the partial target is deleted and the copy is tried
                        // again once. If that second copy throws, the exception leaves the method.
                        if(m_StopMapUpdate)
                        {
                            m_IsUpdating = false;
                            return;
                        }
                        
                        // get updated version of free space
                        m_IsCalculateAvailableSpace = true;
                        
                        // Retry the file copy, windows doesn't properly clean up the file?
                        try
                        {
                            File.SetAttributes(location, FileAttributes.Normal);
                            File.Delete(location);
                        }
                        catch{}

                        // share delegate
                        try
                        {
                            NativeMethods.CopyFile(info.FileLocation, location, MapCopyCallback);
                        }
                        catch
                        {
                            m_IsUpdating = false;
                            throw;
                        }
                    }
                    // The running byte total moves forward only after a file finishes. The
                    // callback adds the bytes copied of the current file to it.
                    m_CumulativeBytesTransferred += info.File.Length;
                }
            }
            m_IsUpdating = false;
        }

        /// <summary>
        /// Updates the system software.
        /// </summary>
        /// <param name="download">The download.</param>
        /// <param name="install">The install.</param>
        /// <param name="filePath">The file path.</param>
        /// <exception cref="CannotUpdateFirmwareException"></exception>
        /// <exception cref="FirmwareWontFitException"></exception>
        public override void UpdateSystemSoftware(ProgressDelegate download, ProgressDelegate install, string filePath = null)
        {
            m_StopFirmwareUpdate = false;
            m_FirmwareUpdateDelegate = install;
            base.UpdateSystemSoftware(download, install, filePath);

            // Connection is checked again after the base class runs, since the device may have
            // been removed while the firmware was being downloaded.
            if (!IsDeviceConnected)
            {
                throw new CannotUpdateFirmwareException();
            }

            var file = new FileInfo(LocalFirmwareFile);

            string target = Path.Combine(Path.Combine(m_Drive, m_FirmwarePath), m_FirmwareFileName);
            if (File.Exists(target))
            {
                File.SetAttributes(target, FileAttributes.Normal);
            }
            if (file.Exists && file.Length > FreeSpace)
            {
                // The copy goes ahead only if the new firmware fits in the free space plus the
                // size of the existing target it overwrites. For example, with 10 MB free and an 8
                // MB existing target, a 17 MB file fits.
                if (!File.Exists(target) || file.Length > new FileInfo(target).Length + FreeSpace)
                {
                    throw new FirmwareWontFitException { RequiredSpace = file.Length };
                }
            }

            Utilities.ValidateFirmwareFile(LocalFirmwareFile);

            NativeMethods.CopyFile(LocalFirmwareFile, target, FirmwareCopyCallback);
        }

        #endregion

        #region Private Helpers

        /// <summary>
        /// Calculates the available space on the device accounting for the freed up space by removing current files.
        /// </summary>
        /// <param name="partNumbers">The part numbers to remove.</param>
        /// <param name="fileNames">The file names of map files to remove.</param>
        /// <param name="updateArea">The ID of the map update currently being applied to the GPSr (can be null)</param>
        protected override void CalculateAvailableSpace(List<string> partNumbers, List<string> fileNames, string updateArea = null)
        {
            if (fileNames == null)
            {
                fileNames = new List<string>();
            }
            
            // Calculates the available space on the device accounting for
            // the freed up space by removing current files.
            FileInfo matchingPromFile = null;

            // Both totals start from the current free bytes. The SD total is 0 when there is no
            // card or the card is not ready. The sizes of files expected to be replaced are then
            // added on top.
            m_ExpectedFreeSpace = FreeSpace;
            m_ExpectedFreeSpaceOnSd = (m_SdDrive == null || !m_SdDrive.IsReady) ? 0 : m_SdDrive.AvailableFreeSpace;
            foreach (string pn in partNumbers)
            {
                if (!string.IsNullOrEmpty(pn) && PartNumbersToFiles.ContainsKey(pn))
                {

                    if (PartNumbersToFiles[pn].Any(x => x.Exists))
                    {
                        FileInfo oldFile = PartNumbersToFiles[pn].First(x => x.Exists);
                        // A file counts toward internal space when its full path contains the
                        // device drive string. Otherwise it counts toward the SD card.
                        if (Path.GetFullPath(oldFile.FullName).Contains(Drive))
                        {
                            m_ExpectedFreeSpace += oldFile.Length;
                        }
                        else 
                        {
                            m_ExpectedFreeSpaceOnSd += oldFile.Length;
                        }

                        if (PromFiles.Any(x => x.Name.Equals(oldFile.Name, StringComparison.InvariantCultureIgnoreCase)))
                        {
                            matchingPromFile = oldFile;
                        }

                        // A file already credited through its part number is dropped from
                        // fileNames, so FindNamedFiles does not count it a second time.
                        fileNames.RemoveAll(x => x.Equals(oldFile.Name, StringComparison.InvariantCultureIgnoreCase));
                    }
                }
            }

            // This will be null if there is no match. No match :( - check for a part number match then sizes on the SD card
            if (matchingPromFile == null)
            {
                // If the part number to remove is present, we may have overlooked it
                var relatedPromFile = PartNumbersToFiles.FirstOrDefault(x => x.Value.Any().Equals(PromFiles.FirstOrDefault()));

                // Found a part number to be removed that is in the Parts on the device
                if (!string.IsNullOrWhiteSpace(relatedPromFile.Key) && partNumbers.Contains(relatedPromFile.Key))
                {
                    matchingPromFile = relatedPromFile.Value.FirstOrDefault(x => x.Exists);

                    if (matchingPromFile != null)
                    {
                        if (Path.GetFullPath(matchingPromFile.FullName).Contains(Drive))
                        {
                            m_ExpectedFreeSpace += matchingPromFile.Length;
                        }
                        else 
                        {
                            m_ExpectedFreeSpaceOnSd += matchingPromFile.Length;
                        }
                    }
                }
            }
            if (matchingPromFile == null && PromFiles.Count == 1)
            {
                matchingPromFile = PromFiles.FirstOrDefault();
                if (matchingPromFile != null && matchingPromFile.Exists)
                {
                    if (Path.GetFullPath(matchingPromFile.FullName).Contains(Drive))
                    {
                        m_ExpectedFreeSpace += matchingPromFile.Length;
                    }
                    else 
                    {
                        m_ExpectedFreeSpaceOnSd += matchingPromFile.Length;
                    }
                }
            }

            // add space for like-kind file currently in place identified by data type
            if (matchingPromFile == null && m_SdDrive != null) 
            {
                // first look for the map location for the Nuvis (gmapupdate.img)
                if (SupportedDataTypes.Any(x => x.Name.Equals("NMaps")))
                {
                    XmlDeviceDataType mapDataType = SupportedDataTypes.First(x => x.Name.Equals("NMaps"));
                    string filePath = Path.Combine(m_SdDrive.Name, mapDataType.FilePath);

                    if (File.Exists(Path.Combine(filePath, "gmapupdate.img")))
                    {
                        matchingPromFile = new FileInfo(Path.Combine(filePath, "gmapupdate.img"));
                        m_ExpectedFreeSpaceOnSd += matchingPromFile.Length;
                    }
                    else
                    {
                        string gmp = Utilities.Replace("gmapupdate.img", ".img", "_" + updateArea + ".img", StringComparison.CurrentCultureIgnoreCase);
                        if (File.Exists(Path.Combine(filePath, gmp)))
                        {
                            matchingPromFile = new FileInfo(Path.Combine(filePath, gmp));
                            m_ExpectedFreeSpaceOnSd += matchingPromFile.Length;
                        }
                    }
                }
                // second, look for the restore file of the supplemental map images
                else if (SupportedDataTypes.Any(x => x.Name.Equals("SupplementalMaps1")))
                {
                    XmlDeviceDataType mapDataType = SupportedDataTypes.First(x => x.Name.Equals("SupplementalMaps1"));
                    string filePath = Path.Combine(m_SdDrive.Name, mapDataType.FilePath, 
                        string.Format("{0}.{1}", mapDataType.FileBase, mapDataType.FileExtension));
                    if (File.Exists(filePath))
                    {
                        matchingPromFile = new FileInfo(filePath);
                        m_ExpectedFreeSpaceOnSd += matchingPromFile.Length;
                    }
                }
            }
            // When no prom was matched, or the match no longer exists, the default gmapsupp.img
            // under the prom path is credited as space that will be freed.
            if (matchingPromFile == null || (matchingPromFile != null && !matchingPromFile.Exists))
            {
                string path = Utilities.GetPromPath(m_DeviceXmlPath);
                if (!string.IsNullOrEmpty(path))
                {
                    var defaultProm = new FileInfo(Path.Combine(path, "gmapsupp.img"));
                    if (defaultProm.Exists)
                    {
                        matchingPromFile = defaultProm;
                        if (Path.GetFullPath(matchingPromFile.FullName).Contains(Drive))
                        {
                            m_ExpectedFreeSpace += matchingPromFile.Length;
                        }
                        else 
                        {
                            m_ExpectedFreeSpaceOnSd += matchingPromFile.Length;
                        }
                    }
                }
            }

            // look for map update files to remove
            FindNamedFiles(fileNames, false, null);

            // The expected free space is collected in bytes throughout and converted to kilobytes
            // only at this point. For example, 5,242,880 bytes becomes 5120. UpdateFilesOnDevice
            // compares this value with the summed UpdateInfo.Size.
            m_ExpectedFreeSpace /= 1024;
            m_ExpectedFreeSpaceOnSd /= 1024;
        }

        /// <summary>
        /// Gets the voice files to remove.
        /// </summary>
        /// <param name="root">The root.</param>
        /// <returns></returns>
        public List<FileInfo> GetVoiceFilesToRemove(string root)
        {
            var files = new List<FileInfo>();

            var voiceFiles = Utilities.GetActiveVoiceFiles(m_DeviceXml);
            // Without a known set of active voice files, no old voice files are picked for
            // removal.
            if (!voiceFiles.Any())
            {
                // if we dont know what the new voice files are, then dont mess with the old ones
                return files;
            }

            var updateFiles = Utilities.ElementsAnyNS(Utilities.ElementAnyNS(m_DeviceXml, "MassStorageMode"), "UpdateFile").ToList();
            foreach (var e in updateFiles)
            {
                // don't remove efigs
                var pn = Utilities.ElementAnyNS(e, "PartNumber").Value;
                // Part numbers in Constants.EfigsPartNumbers are always kept.
                if (!Constants.EfigsPartNumbers.Contains(pn) && Utilities.ElementAnyNS(e, "Path") != null && Utilities.ElementAnyNS(e, "FileName") != null)
                {
                    var relativePath = Path.Combine(Utilities.ElementAnyNS(e, "Path").Value, Utilities.ElementAnyNS(e, "FileName").Value);

                    // A file is selected only if its path contains "Voice" and none of the active
                    // voice names.
                    if (relativePath.Contains("Voice") && !voiceFiles.Any(x => relativePath.Contains(x)))
                    {
                        var file = new FileInfo(Path.Combine(root, relativePath));
                        if (file.Exists)
                        {
                            files.Add(file);
                        }
                    }
                }
            }
            
            return files;
        }

        /// <summary>
        /// Find, delete or subtract from expected free space the filesToRemove based on the boolean flag set to find and delete
        /// *** REQUIRES THAT THE PATH NAMES BE NOT FULLY QUALITY ***
        /// </summary>
        /// <param name="filesToRemove">Files to find on the device, Path names not complete or FileInfo objects will not be returned</param>
        /// <param name="isDelete">If to delete the files or to just expect to delete the files (flag to adjust free space on expected value)</param>
        /// <param name="logger">For logging actual file deletes but isDelete and !isDelete</param>
        private void FindNamedFiles(List<String> filesToRemove, bool isDelete, LoggingDelegate logger = null)
        {
            long internalSize = 0;
            long sdSize = 0;

            if (filesToRemove != null)
            {
                var dorlerenLocation = Path.Combine(Drive, "Dorleren");
                if (Directory.Exists(dorlerenLocation))
                {
                    internalSize += LookForOldFiles(dorlerenLocation, filesToRemove, isDelete, logger);
                }

                var sdLocation = Path.Combine(Drive, ".System");
                if (Directory.Exists(sdLocation))
                {
                    internalSize += LookForOldFiles(sdLocation, filesToRemove, isDelete, logger);
                }

                var oldSdLocation = Path.Combine(Drive, "System");
                if (Directory.Exists(oldSdLocation))
                {
                    internalSize += LookForOldFiles(oldSdLocation, filesToRemove, isDelete, logger);
                }

                
                var poiLocation = Path.Combine(Drive, "POI");
                if (Directory.Exists(poiLocation))
                {
                    internalSize += LookForOldFiles(poiLocation, filesToRemove, isDelete, logger);
                }

                if (m_SdDrive != null)
                {
                    // look for bad update files on external sd card
                    var sdDorlerenLocation = Path.Combine(m_SdDrive.Name, "Dorleren");
                    if (Directory.Exists(sdDorlerenLocation))
                    {
                        sdSize += LookForOldFiles(sdDorlerenLocation, filesToRemove, isDelete, logger);
                    }

                    var sdInternalLocation = Path.Combine(m_SdDrive.Name, ".System");
                    if (Directory.Exists(sdInternalLocation))
                    {
                        sdSize += LookForOldFiles(sdInternalLocation, filesToRemove, isDelete, logger);
                    }

                    var sdOldSystem = Path.Combine(m_SdDrive.Name, "System");
                    if (Directory.Exists(sdOldSystem))
                    {
                        sdSize += LookForOldFiles(sdOldSystem, filesToRemove, isDelete, logger);
                    }
                }

                // The sizes are added to the expected free space only in the counting pass. In the
                // delete pass the files are actually removed and nothing is credited.
                if (!isDelete)
                {
                    m_ExpectedFreeSpace += internalSize;
                    m_ExpectedFreeSpaceOnSd += sdSize;
                }
            }
        }

        /// <summary>
        /// Looks the in dirs for a filename in a set of bad file names. Return the file size total or delete, dependent on delete flag
        /// *** Recursive function, careful about setting the isDelete flag to anything but false ***
        /// </summary>
        /// <param name="dir">The directory we're trying to find</param>
        /// <param name="badFileNames">The file names that are considered bad</param>
        /// <param name="isDelete">flag to adjust free space on expected value</param>
        /// <param name="log">logging delegate for actual deletes, use null for false case</param>
        /// <returns></returns>
        private long LookForOldFiles(string dir, List<string> badFileNames, bool isDelete, LoggingDelegate log)
        {
            var size = 0L;
            try
            {
                // found a directory, parse off 
                IEnumerable<string> files = Directory.GetFiles(dir).Select(x => Path.GetFileName(x)).Intersect(badFileNames);
                foreach (string file in files)
                {
                    // size or delete
                    var f = new FileInfo(Path.Combine(dir, file));
                    size += f.Length;
                    if (isDelete)
                    {
                        // A file that cannot be deleted does not stop the rest of the pass.
                        try
                        {
                            File.Delete(f.FullName);
                            if (log != null)
                            {
                                log("Deleted file: " + f.FullName);
                            }
                        }
                        catch
                        {
                        }
                    }
                }

                // recurse into subdirs
                var subDirs = Directory.GetDirectories(dir);
                foreach (var subdir in subDirs)
                {
                    // The search recurses into every subdirectory. With isDelete set, matches
                    // anywhere in the tree are deleted.
                    size += LookForOldFiles(subdir, badFileNames, isDelete, log);
                }
            }
            catch
            {
            }

            return size;
        }

        /// <summary>
        /// A callback for the map image updating
        /// </summary>
        /// <param name="totalFileSize">Size of the total file.</param>
        /// <param name="totalBytesTransferred">The total bytes transferred.</param>
        /// <param name="streamSize">Size of the stream.</param>
        /// <param name="streamBytesTransferred">The stream bytes transferred.</param>
        /// <param name="dwStreamNumber">The dw stream number.</param>
        /// <param name="dwCallbackReason">The dw callback reason.</param>
        /// <param name="hSourceFile">The h source file.</param>
        /// <param name="hDestinationFile">The h destination file.</param>
        /// <param name="lpData">The lp data.</param>
        /// <returns></returns>
        private NativeMethods.CopyProgressResult MapCopyCallback(
            long totalFileSize,
            long totalBytesTransferred,
            long streamSize,
            long streamBytesTransferred,
            uint dwStreamNumber,
            NativeMethods.CopyProgressCallbackReason dwCallbackReason,
            IntPtr hSourceFile,
            IntPtr hDestinationFile,
            IntPtr lpData)
        {
            // Pass the progress back to whatever form is using us.
            if (m_MapUpdateDelegate != null)
            {
                // Overall progress is the bytes of files already finished plus the bytes copied of
                // the current file, measured against the whole update size.
                m_MapUpdateDelegate(m_CumulativeBytesTransferred + totalBytesTransferred, m_TotalUpdateSize);
            }

            // If the cancel button is pushed.
            if (m_StopMapUpdate)
            {
                // Returning PROGRESS_CANCEL makes the native copy fail. UpdateFilesOnDevice then
                // checks m_StopMapUpdate and stops.
                return NativeMethods.CopyProgressResult.PROGRESS_CANCEL;
            }
            
            return NativeMethods.CopyProgressResult.PROGRESS_CONTINUE;
        }

        /// <summary>
        /// A callback for the firmware updating.
        /// </summary>
        /// <param name="totalFileSize">Size of the total file.</param>
        /// <param name="totalBytesTransferred">The total bytes transferred.</param>
        /// <param name="streamSize">Size of the stream.</param>
        /// <param name="streamBytesTransferred">The stream bytes transferred.</param>
        /// <param name="dwStreamNumber">The dw stream number.</param>
        /// <param name="dwCallbackReason">The dw callback reason.</param>
        /// <param name="hSourceFile">The h source file.</param>
        /// <param name="hDestinationFile">The h destination file.</param>
        /// <param name="lpData">The lp data.</param>
        /// <returns></returns>
        private NativeMethods.CopyProgressResult FirmwareCopyCallback(
            long totalFileSize,
            long totalBytesTransferred,
            long streamSize,
            long streamBytesTransferred,
            uint dwStreamNumber,
            NativeMethods.CopyProgressCallbackReason dwCallbackReason,
            IntPtr hSourceFile,
            IntPtr hDestinationFile,
            IntPtr lpData)
        {
            // Pass the progress back to whatever form is using us.
            if (m_FirmwareUpdateDelegate != null)
            {
                m_FirmwareUpdateDelegate(totalBytesTransferred, totalFileSize);
            }

            // If the cancel button is pushed.
            if (m_StopFirmwareUpdate)
            {
                return NativeMethods.CopyProgressResult.PROGRESS_CANCEL;
            }

            return NativeMethods.CopyProgressResult.PROGRESS_CONTINUE;
        }

        /// <summary>
        /// Escapes a value for use inside a quoted WMI query or object path value.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <returns></returns>
        private static string EscapeWqlValue(string value)
        {
            if (value == null)
            {
                return null;
            }
            // Backslashes are doubled first, so the backslashes added for quotes are not escaped a
            // second time. A null input returns null.
            return value.Replace("\\", "\\\\").Replace("'", "\\'").Replace("\"", "\\\"");
        }

        /// <summary>
        /// Finds the SD card.
        /// </summary>
        /// <param name="nuviDriveLetter">The nuvi drive letter.</param>
        /// <returns></returns>
        private string FindSdCard(string nuviDriveLetter)
        {
            // http://msdn.microsoft.com/en-us/library/aa384326(VS.85).aspx
            // http://social.msdn.microsoft.com/forums/en-US/csharpgeneral/thread/c748c55f-e1a9-4741-8e8a-f741e1e68af0/
            // http://www.codeproject.com/KB/cs/drivedetector.aspx

            // Get the OS
            var operatingSystem = new ManagementObjectSearcher("root\\CIMV2", "SELECT Version FROM  Win32_OperatingSystem");
            string version = string.Empty;
            foreach (ManagementObject mObject in operatingSystem.Get())
            {
                try
                {
                    version = mObject["Version"].ToString();
                }
                catch { }
            }

            // 6.0.6000 = Vista
            if (version.Equals("6.0.6000"))
            {
                // Vista and below has such a bloated wmi that it causes crashing
                var query =
                    new ManagementObjectSearcher(
                        "SELECT * FROM Win32_LogicalDisk WHERE DeviceID = '" + EscapeWqlValue(nuviDriveLetter) + "'");
                string deviceId = string.Empty;
                // This is the starting offset from the end of the partition path where a '#' is
                // expected. It grows when the character at that offset is not '#'.
                int value = 17;
                bool foundPartition = false;

                // Get partition ID
                try
                {
                    foreach (ManagementObject disk in query.Get())
                    {
                        foreach (ManagementObject partition in disk.GetRelated("Win32_DiskPartition"))
                        {
                            // The partition object path is scanned from the end for a '#'. It
                            // starts 17 characters back and steps further back if no '#' is there.
                            // If no '#' turns up, foundPartition stays false and the method
                            // returns empty.
                            deviceId = partition.ToString();

                            // there may be another char between the last # mark and the second last #
                            if (deviceId[deviceId.Length - value] != '#')
                            {
                                value++;
                                for (int i = value; i < deviceId.Length; i++)
                                {
                                    if (deviceId[deviceId.Length - i] == '#')
                                    {
                                        value = i;
                                        foundPartition = true;
                                        break;
                                    }
                                    foundPartition = false;
                                }
                            }
                            else
                            {
                                foundPartition = true;
                            }

                            // Work out sd card partition
                            if (foundPartition)
                            {
                                // The digit just after the located '#' is the partition index; it
                                // is replaced by index + 1 and the result trimmed to the trailing
                                // (value + 6) characters. For example, a digit of 0 becomes 1, so
                                // the query targets the partition numbered one higher on the same
                                // disk.
                                char value2 = deviceId[deviceId.Length - (value - 1)];

                                int valueInt = Convert.ToInt32(value2.ToString());
                                var sb = new StringBuilder(deviceId);

                                sb.Remove(sb.Length - (value - 1), 1);
                                valueInt += 1;
                                sb.Insert(sb.Length - (value - 2), valueInt.ToString());

                                deviceId = sb.Remove(0, sb.Length - (value + 6)).ToString();
                            }
                            else
                            {
                                // couldn't determine the SD card partition
                                return string.Empty;
                            }
                        }
                        break;
                    }
                    if (deviceId != string.Empty)
                    {
                        // Find device with partition ID and get the drive letter
                        var query2 =
                            new ManagementObjectSearcher("SELECT * FROM Win32_DiskPartition WHERE DeviceID = " + deviceId);
                        foreach (ManagementObject partition in query2.Get())
                        {
                            foreach (ManagementObject logical in partition.GetRelated("Win32_LogicalDisk"))
                            {
                                string sdMapDrive = logical["DeviceID"].ToString();
                                return sdMapDrive;
                            }
                        }
                    }
                }
                catch
                {
                    // Could not get disk info from WMI
                    return string.Empty;
                }
            }
            else
            {
                // Win7 / XP
                // Work out machine name for object path
                string machineName = Environment.MachineName;
                string objectPath = string.Format("\\\\{0}\\root\\cimv2:Win32_LogicalDisk.DeviceID=\"{1}\"",
                                                  machineName, EscapeWqlValue(nuviDriveLetter));
                string deviceId = string.Empty;

                // Get partition info from drive letter
                var disk = new ManagementObject(objectPath);
                foreach (ManagementObject partition in disk.GetRelated("Win32_DiskPartition"))
                {
                    foreach (ManagementObject drive in partition.GetRelated("Win32_DiskDrive"))
                    {
                        foreach (ManagementObject device in drive.GetRelated("Win32_PnPEntity"))
                        {
                            deviceId = device["DeviceID"].ToString();
                            break;
                        }
                        break;
                    }
                    break;
                }

                if (string.IsNullOrEmpty(deviceId))
                {
                    return string.Empty;
                }

                // Get SD card: Same manufacturer with different serial number; c,a,n,4,#,#,...{SD card, portable device?}, c,a,n,8,#,#,...{GPS}
                string trim = deviceId.Substring(0, deviceId.Length - 1) + "%";
                var selectQuery = new SelectQuery("SELECT * FROM Win32_PnPEntity where DeviceID like \"%" + EscapeWqlValue(trim.Split('\\')[2]) + "\"");
                var query = new ManagementObjectSearcher(selectQuery);
                foreach (ManagementObject device in query.Get())
                {
                    foreach (ManagementObject drive in device.GetRelated("Win32_DiskDrive"))
                    {
                        foreach (ManagementObject partition in drive.GetRelated("Win32_DiskPartition"))
                        {
                            foreach (ManagementObject logical in partition.GetRelated("Win32_LogicalDisk"))
                            {
                                string sdMapDrive = logical["DeviceID"].ToString();

                                // The device's own volume also matches the LIKE query. It is
                                // skipped, so only a different drive letter is returned as the SD
                                // card.
                                if (!nuviDriveLetter.Equals(sdMapDrive))
                                {
                                    // Thats our SD card!
                                    return sdMapDrive;
                                }
                            }
                        }
                    }
                }
            }
            return string.Empty;
        }

        #endregion
    }
}
