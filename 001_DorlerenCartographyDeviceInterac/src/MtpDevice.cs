/*
 * Gives a unit reached over Windows Portable Devices the same XmlDevice surface as a drive-letter
 * unit. Each storage gets a made-up root path, and each WPD object gets a backslash path under
 * that root. The constructor opens the unit, finds its storages, reads the device XML and starts a
 * background thread. That thread walks both storages into one dictionary keyed by path. Later
 * lookups, deletes and writes go through that dictionary rather than querying the unit, and Write,
 * Delete and FolderId update it after each change. Each WPD call runs through Call, which turns
 * busy and not-supported COM errors into the MTP exceptions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Linq;
using Dorleren.Cartography.DeviceInteraction.Classes;
using PortableDeviceApiLib;
using PortableDeviceTypesLib;
using ComStream = System.Runtime.InteropServices.ComTypes.IStream;

namespace Dorleren.Cartography.DeviceInteraction
{
    /// <summary>
    /// A unit reached over MTP (Windows Portable Devices), opened by its WPD device id. Its storages are given
    /// made-up roots under the temporary folder, so that the file lists of the base classes hold FileInfo objects;
    /// the files themselves are WPD objects, found by the background enumeration.
    /// </summary>
    public class MtpDevice : XmlDevice
    {
        #region Fields

        /// <summary>
        /// HRESULTs compared with COMException.ErrorCode after an unchecked cast to uint. Busy
        /// becomes MtpDriverBusyException in Call and still counts as connected in
        /// IsDeviceConnected; the other two become MtpInvalidCommandException.
        /// </summary>
        private const uint ErrorBusy = 0x800700AA, ErrorNotSupported = 0x80070032, NotImplemented = 0x80004001;
        /// <summary>
        /// FindStorages treats a storage of this STORAGE_TYPE as the SD card and a storage of any
        /// other type as internal storage.
        /// </summary>
        private const uint StorageTypeRemovableRam = 4;
        private const StringComparison IgnoreCase = StringComparison.OrdinalIgnoreCase;
        /// <summary>
        /// Content type that Enumerate uses to tell folders from files, and that FolderId gives to
        /// the folders it creates.
        /// </summary>
        private static readonly Guid ContentTypeFolder = new Guid("27E2E392-A111-48E0-AB0C-E17705A05F85");
        /// <summary>
        /// FindStorages keeps a child of the DEVICE object only if it has this content type and the
        /// storage category below.
        /// </summary>
        private static readonly Guid ContentTypeFunctionalObject = new Guid("99ED0160-17FF-4C44-9D98-1D7A6F941921");
        private static readonly Guid FunctionalCategoryStorage = new Guid("23F05BBC-15DE-4C2A-A55B-A9AF5CE412EF");
        /// <summary>
        /// Object format given to folders created without data in FolderId.
        /// </summary>
        private static readonly Guid FormatPropertiesOnly = new Guid("30010000-AE6C-4804-98BA-C57B46965FE7");

        /// <summary>
        /// The one connection to the unit; Eject closes it.
        /// </summary>
        private readonly PortableDeviceClass m_Device = new PortableDeviceClass();
        /// <summary>
        /// m_Content and m_Properties are taken from the opened device in the constructor and used
        /// by every later call.
        /// </summary>
        private IPortableDeviceContent m_Content;
        private IPortableDeviceProperties m_Properties;
        /// <summary>
        /// m_Drive and m_SdDrive are the made-up roots (temp folder\MTP\storage name), and the two
        /// storage fields are WPD object ids. The SD pair is null when no card is found.
        /// </summary>
        private string m_Drive, m_SdDrive, m_StorageId, m_SdStorageId, m_DeviceXmlId;

        /// <summary>
        /// The unit's files and folders by path (see Key).
        /// </summary>
        private Dictionary<string, MtpObject> m_Objects = new Dictionary<string, MtpObject>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Set by StartEnumeration; StopEnumeration joins it.
        /// </summary>
        private Thread m_Enumeration;
        /// <summary>
        /// Volatile because the flags are read inside loops that may run on another thread: the
        /// enumeration walk and the progress callbacks of Write.
        /// </summary>
        private volatile bool m_StopEnumeration, m_StopMapUpdate, m_StopFirmwareUpdate;
        /// <summary>
        /// Lazy caches, where null means recompute. EnumerateFiles sets both back to null each time
        /// it installs a fresh object list.
        /// </summary>
        private List<MtpObject> m_MediaFiles, m_VoiceFilesToRemove;
        /// <summary>
        /// Cached until CheckForSd clears it, because the storages it was built from may have
        /// changed.
        /// </summary>
        private List<FileInfo> m_PromFiles;

        #endregion

        #region Properties

        /// <summary>
        /// Returns the free space of the internal storage in bytes
        /// </summary>
        public override long FreeSpace
        {
            // Bytes, not KB. StorageFreeSpace gives 0 when the property cannot be read.
            get { return StorageFreeSpace(m_StorageId); }
        }

        /// <summary>
        /// Returns true while the unit answers for its Dorleren\DorlerenDevice.xml
        /// </summary>
        public override bool IsDeviceConnected
        {
            get
            {
                try
                {
                    // Reading the XML object's properties works as a ping: it throws once the unit
                    // is gone.
                    Values(m_DeviceXmlId);
                    return true;
                }
                catch (COMException e)
                {
                    // A busy driver still counts as connected; any other COM error means the unit
                    // is gone. Exceptions other than COMException propagate.
                    return unchecked((uint)e.ErrorCode) == ErrorBusy;
                }
            }
        }

        /// <summary>
        /// Returns the total size of the media files of the internal storage in kilobytes
        /// </summary>
        public override long MediaFileSize
        {
            get
            {
                if (m_MediaFiles == null)
                {
                    RefreshMediaFileList();
                }
                // Sums bytes before dividing, so small files don't each round to zero: two files
                // of 1536 bytes give 3072 / 1024 = 3 KB.
                return m_MediaFiles.Sum(x => x.Size) / 1024;
            }
        }

        /// <summary>
        /// The candidates of the part-number mapping that match the PreProgrammedMaps patterns (as MassStorageDevice).
        /// </summary>
        public override List<FileInfo> PromFiles
        {
            get
            {
                if (m_PromFiles == null)
                {
                    // Builds one name pattern per PreProgrammedMaps or PreProgrammedMaps0–9 data
                    // type: base, optional digit, extension. A base X with extension img gives
                    // "X[0-9]?.img".
                    var promPatterns = SupportedDataTypes.Where(x => Regex.IsMatch(x.Name, @"^PreProgrammedMaps[0-9]?$")).Select(x => x.FileBase + "[0-9]?." + x.FileExtension).ToList();
                    // Filters every file of the part-number mapping (both storages when there is a
                    // card) by those patterns, ignoring case.
                    m_PromFiles = m_PartNumbersToFiles.Values.SelectMany(x => x).Where(x => promPatterns.Any(y => Regex.IsMatch(x.Name, y, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))).ToList();
                }
                return m_PromFiles;
            }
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
                    // Filled on first use; RemoveMediaFiles later replaces it with an empty list.
                    m_VoiceFilesToRemove = GetVoiceFilesToRemove();
                }
                return m_VoiceFilesToRemove.Sum(x => x.Size) / 1024;
            }
        }

        /// <summary>
        /// The folder of the default map image gmapsupp.img.
        /// </summary>
        private string PromPath
        {
            get
            {
                var prom = SupportedDataTypes.FirstOrDefault(x => x.Name.Equals("PreProgrammedMaps"));
                // Without a PreProgrammedMaps type, the Dorleren folder on the internal root is
                // used; this path never points to the SD card.
                return Path.Combine(m_Drive, prom == null ? "Dorleren" : prom.FilePath);
            }
        }

        #endregion

        #region Constructor

        /// <summary>
        /// Opens the unit, reads Dorleren\DorlerenDevice.xml from its internal storage and starts enumerating its files
        /// in the background (IsLoadingFiles is true until that is done).
        /// </summary>
        /// <param name="deviceId">The WPD (PnP) device id.</param>
        public MtpDevice(string deviceId)
        {
            // The setup runs inside one Call, so a busy or refusing driver surfaces as an MTP
            // exception rather than a raw COMException.
            Call(() =>
            {
                // Opens with an empty set of client values.
                m_Device.Open(deviceId, (IPortableDeviceValues)new PortableDeviceValuesClass());
                m_Device.Content(out m_Content);
                m_Content.Properties(out m_Properties);
                // Must come before the lookup below, because it sets m_StorageId and m_Drive.
                FindStorages();
                // ChildId returns null for a null parent, so a missing storage or Dorleren folder
                // also ends in null and reaches the throw below.
                m_DeviceXmlId = ChildId(ChildId(m_StorageId, "Dorleren"), "DorlerenDevice.xml");
            });
            if (m_DeviceXmlId == null)
            {
                throw new FileNotFoundException(@"No Dorleren\DorlerenDevice.xml on " + deviceId);
            }
            // Reads the whole XML into memory before parsing.
            using (var xml = new MemoryStream(Read(m_DeviceXmlId)))
            {
                m_DeviceXml = XElement.Load(xml);
            }
            // Built from the XML and the drive roots, before the object list exists.
            m_PartNumbersToFiles = GetPartNumberToFileMapping();
            ParseDeviceXml();
            // Returns while the walk is still running. Until it finishes, Find sees an empty list,
            // and lookups that depend on it find nothing.
            StartEnumeration();
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Copies the media files to the backup location.
        /// </summary>
        public override void BackupFiles(string backupLocation, ProgressDelegate p)
        {
            if (m_MediaFiles == null)
            {
                // If this runs before the walk has finished, the list comes from the empty object
                // list; EnumerateFiles resets it to null when the walk completes.
                RefreshMediaFileList();
            }
            var x = 0;
            foreach (var f in m_MediaFiles)
            {
                // Each file is read whole into memory and saved in the backup folder under its
                // name alone, without its folder path.
                File.WriteAllBytes(Path.Combine(backupLocation, Name(f.Key)), Read(f.Id));
                // Progress counts files, not bytes.
                p(++x, m_MediaFiles.Count);
            }
        }

        /// <summary>
        /// Looks for the storages again and enumerates the files anew (IsLoadingFiles is true until that is done).
        /// </summary>
        public override void CheckForSd()
        {
            // Must stop the old walk first; otherwise it could replace m_Objects after the storage
            // ids below have changed.
            StopEnumeration();
            Call(FindStorages);
            // Rebuilt because the SD root may have appeared or gone, and that changes the
            // mapping's roots and their order.
            m_PartNumbersToFiles = GetPartNumberToFileMapping();
            m_PromFiles = null;
            // Cleared until the new walk checks the SD card for the gsd marker again.
            DefaultInstallWithSd = false;
            m_IsCalculateAvailableSpace = true;
            StartEnumeration();
        }

        /// <summary>
        /// Uploads the unit's assets (Constants.Assets) and health-check files, as MassStorageDevice does.
        /// </summary>
        public override void CollectAssets()
        {
            // SHA-1 of the unit id's ASCII text. BitConverter gives uppercase hex pairs joined by
            // dashes, and the dashes are removed to leave 40 hex characters.
            string unitIdHash = BitConverter.ToString(new SHA1CryptoServiceProvider().ComputeHash(Encoding.ASCII.GetBytes(m_UnitID.ToString()))).Replace("-", "");
            foreach (KeyValuePair<string, string> asset in Constants.Assets)
            {
                try
                {
                    // Finds the DataType named by the asset key, its first File entry whose
                    // direction is not InputToUnit, and that entry's Location. When something is
                    // missing, First throws and the catch below skips that asset.
                    var location = m_DeviceXml.ElementAnyNS("MassStorageMode").ElementsAnyNS("DataType").First(x => x.ElementAnyNS("Name").Value.Equals(asset.Key))
                                              .ElementsAnyNS("File").First(x => !x.ElementAnyNS("TransferDirection").Value.Equals("InputToUnit")).ElementAnyNS("Location");
                    // Anchored pattern with base and extension escaped: base Log and extension txt
                    // give ^Log.*\.txt$.
                    UploadAssets(Path.Combine(m_Drive, location.ElementAnyNS("Path").Value.TrimStart('/', '\\')),
                        "^" + Regex.Escape(location.ElementAnyNS("BaseName").Value) + @".*\." + Regex.Escape(location.ElementAnyNS("FileExtension").Value) + "$", unitIdHash, asset.Value);
                }
                catch
                {
                }
            }
            try
            {
                // Diagnostic CSV files, sent with their own asset type.
                UploadAssets(Path.Combine(m_Drive, @".System\Diag"), @"\.csv$", unitIdHash, "RDS");
            }
            catch
            {
            }
        }

        /// <summary>
        /// Deletes the demo files; true if some existed and were deleted.
        /// </summary>
        public override bool DeleteDemoFiles()
        {
            bool demoFilesDeleted = false;
            try
            {
                // Delete returns false when the path is not in the object list, so a missing file
                // is not an error.
                demoFilesDeleted = Delete(Path.Combine(m_Drive, @"Demo\Demo.gir"));
                // The Delete call comes before the || so that it runs even when the first delete
                // succeeded. An exception from the first delete skips this one.
                demoFilesDeleted = Delete(Path.Combine(m_Drive, "Tutorials")) || demoFilesDeleted;
            }
            catch
            {
            }
            return demoFilesDeleted;
        }

        /// <summary>
        /// Ejects the internal storage and closes the unit.
        /// </summary>
        public override void Eject()
        {
            // Stops the walk before ejecting, so the thread does not query a storage that is going
            // away.
            StopEnumeration();
            Command(PortableDevicePropKeys.COMMAND_STORAGE_EJECT, m_StorageId);
            m_Device.Close();
        }

        /// <summary>
        /// Gets the transfer rate in KB per second of a file written to the unit (its SD card if it has one).
        /// </summary>
        public override double GetTransferRate(FileInfo file)
        {
            // Goes to the SD root when there is a card, otherwise to the internal root.
            string destination = Path.Combine(m_SdDrive ?? m_Drive, file.Name);
            DateTime start = DateTime.Now;
            using (var source = file.OpenRead())
            {
                Write(destination, source, null);
            }
            // Integer KB over elapsed seconds. A 10485760-byte file is 10240 KB; written in 2 s,
            // that gives 5120 KB/s. The timing also includes the delete and folder lookup inside
            // Write.
            double transferSpeed = (file.Length / 1024) / (DateTime.Now - start).TotalSeconds;
            // Removes the test file again.
            Delete(destination);
            return transferSpeed;
        }

        /// <summary>
        /// Reads an unlock file on the unit; null if there is none.
        /// </summary>
        public override string ReadUnlockFile(string unlockFile)
        {
            // Found only if the walk saw the file or this session wrote it. The whole file is
            // decoded as UTF-8.
            var file = Find(unlockFile);
            return file == null ? null : Encoding.UTF8.GetString(Read(file.Id));
        }

        /// <summary>
        /// Lists the media files (mp3, jpg) of the internal storage.
        /// </summary>
        private void RefreshMediaFileList()
        {
            // Only files on internal storage whose name ends in .mp3 or .jpg, in any case.
            m_MediaFiles = m_Objects.Values.Where(x => !x.IsFolder && !OnSd(x) && Regex.IsMatch(x.Key, @"\.(mp3|jpg)$", RegexOptions.IgnoreCase)).ToList();
        }

        /// <summary>
        /// Deletes the media files and the old voice files.
        /// </summary>
        public override void RemoveMediaFiles(ProgressDelegate p)
        {
            if (m_MediaFiles == null)
            {
                RefreshMediaFileList();
            }
            // Uses the cached voice list if there is one; otherwise computes a fresh list without
            // caching it.
            var filesToRemove = m_MediaFiles.Concat(m_VoiceFilesToRemove ?? GetVoiceFilesToRemove()).ToList();
            // x is incremented inside the progress call, so the reported count is 1-based and ends
            // at Count.
            for (int x = 0; x < filesToRemove.Count;)
            {
                Delete(filesToRemove[x].Key);
                p(++x, filesToRemove.Count);
            }
            // Emptied rather than set to null, so the size properties report 0 without
            // recomputing.
            m_MediaFiles.Clear();
            m_VoiceFilesToRemove = new List<MtpObject>();
            // Space has been freed, so the next space check must recalculate.
            m_IsCalculateAvailableSpace = true;
        }

        /// <summary>
        /// Asks the unit to restart (to install copied firmware); false if it is busy, refuses or is gone.
        /// </summary>
        public bool RestartDevice()
        {
            try
            {
                // Sent without a storage id. Command raises a negative HRESULT from the unit as a
                // COMException, which is caught here like any other failure.
                Command(PortableDevicePropKeys.COMMAND_COMMON_RESET_DEVICE, null);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Ends the background enumeration and waits for it, so that the unit is no longer queried.
        /// </summary>
        public void StopEnumeration()
        {
            // The flag stays true until StartEnumeration clears it. Enumerate checks it before
            // each child object.
            m_StopEnumeration = true;
            var enumeration = m_Enumeration;
            // Joining from the walk's own thread would wait forever, so that case only sets the
            // flag.
            if (enumeration != null && enumeration != Thread.CurrentThread)
            {
                enumeration.Join();
            }
            IsLoadingFiles = false;
        }

        public override void StopFirmwareUpdate()
        {
            // Only sets the flag; the running firmware write cancels at its next buffer.
            m_StopFirmwareUpdate = true;
        }

        public override void StopMapUpdate()
        {
            // Only sets the flag; Copy's callback makes Write cancel at its next buffer, and the
            // update then returns.
            m_StopMapUpdate = true;
        }

        /// <summary>
        /// Puts the update on the unit as MassStorageDevice does: removes replaced files, picks the map image to
        /// replace, places each file internally or on the SD card with its unlock and gma files, and copies it with
        /// progress, cancel and one retry.
        /// </summary>
        /// <exception cref="MultipleMapImagesException"></exception>
        /// <exception cref="DataTypeNotFoundException"></exception>
        /// <exception cref="MtpDriverBusyException"></exception>
        public override void UpdateFilesOnDevice(UpdateComponents updateComponents, ProgressDelegate progressDelegate, LoggingDelegate logger)
        {
            // m_IsUpdating is cleared in the finally below, even when the update fails or is
            // cancelled.
            m_IsUpdating = true;
            // Clears a cancel left from an earlier update.
            m_StopMapUpdate = false;
            try
            {
                List<UpdateInfo> filesToUpdate = updateComponents.FilesToUpdate;
                // Both sides are in KB: file sizes per UpdateComponents, free space after
                // CalculateAvailableSpace has divided it. When the files don't fit,
                // DetermineFileLocations may move some of them.
                if (filesToUpdate.Sum(x => x.Size) < m_ExpectedFreeSpace)
                {
                    logger("There is enough free space: Expected Free - {0}\tTotal File Size - {1}", m_ExpectedFreeSpace, filesToUpdate.Sum(x => x.Size));
                }
                else
                {
                    logger("There is not enough free space: Expected Free - {0}\tTotal File Size - {1}", m_ExpectedFreeSpace, filesToUpdate.Sum(x => x.Size));
                    filesToUpdate = DetermineFileLocations(filesToUpdate);
                }

                // A null list counts as empty, and part numbers that have no files on the unit are
                // skipped.
                foreach (var pn in (updateComponents.AdditionsPartNumbersToRemove ?? new List<string>()).Where(PartNumbersToFiles.ContainsKey))
                {
                    foreach (var file in PartNumbersToFiles[pn])
                    {
                        try
                        {
                            // Paths from the mapping sit under the made-up roots, so Delete can
                            // match them in the object list. A failure only skips that file.
                            if (Delete(file.FullName))
                            {
                                logger("Deleted file: " + file.FullName);
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
                if (updateComponents.FilenamesToRemove != null)
                {
                    // Only files in the folders that NamedFiles searches are removed.
                    foreach (var file in NamedFiles(updateComponents.FilenamesToRemove))
                    {
                        Delete(file.Key);
                        logger("Deleted file: " + file.Key);
                    }
                }

                // Throws MultipleMapImagesException when it cannot choose a map image. By then,
                // the removals above have already happened.
                string mapFileToReplace = MapFileToReplace(updateComponents, logger);
                // When the unit has no map image matching the patterns, or the chosen one is not
                // present, the default gmapsupp.img is removed. Delete does nothing if it is
                // absent.
                if (PromFiles.Count == 0 || Find(mapFileToReplace) == null)
                {
                    Delete(Path.Combine(PromPath, "gmapsupp.img"));
                }

                // Taken from the full list given, not from filesToUpdate. It is the denominator of
                // the byte progress reported by Copy.
                m_TotalUpdateSize = updateComponents.FilesToUpdate.Sum(x => x.File.Length);
                m_CumulativeBytesTransferred = 0;
                // Skips null entries and files whose local copy is gone.
                foreach (UpdateInfo info in filesToUpdate.Where(x => x != null && File.Exists(x.FileLocation)))
                {
                    // May also write unlock, gma and gsd files, and may delete the internal map
                    // image, before the copy starts.
                    string location = Location(info, mapFileToReplace, updateComponents.UpdateArea, logger);
                    logger("Writing file {0} ({1})", location, info.IsInstallToSd ? "Sd card" : "Internal");
                    try
                    {
                        // Write deletes any file at the target first, so a retry starts again from
                        // zero.
                        Copy(info, location, progressDelegate);
                    }
                    catch (Exception)
                    {
                        // A cancel ends the update; any other failure is tried once more.
                        if (m_StopMapUpdate)
                        {
                            return;
                        }
                        // Forces a new space calculation. A failure of the second Copy propagates
                        // out of the update.
                        m_IsCalculateAvailableSpace = true;
                        Copy(info, location, progressDelegate);
                    }
                    // Later files report progress on top of the bytes already written.
                    m_CumulativeBytesTransferred += info.File.Length;
                }
            }
            finally
            {
                m_IsUpdating = false;
            }
        }

        /// <summary>
        /// Downloads the firmware (see DorlerenDevice) and copies it to the unit's firmware path.
        /// </summary>
        /// <exception cref="CannotUpdateFirmwareException"></exception>
        /// <exception cref="FirmwareWontFitException"></exception>
        public override void UpdateSystemSoftware(ProgressDelegate download, ProgressDelegate install, string filePath = null)
        {
            // Cleared before the download, so an earlier cancel does not stop this update.
            m_StopFirmwareUpdate = false;
            base.UpdateSystemSoftware(download, install, filePath);
            // Checks the unit still answers after the download.
            if (!IsDeviceConnected)
            {
                throw new CannotUpdateFirmwareException();
            }

            var file = new FileInfo(LocalFirmwareFile);
            // Leading slashes are trimmed so that Path.Combine does not treat the firmware path as
            // rooted.
            string target = Path.Combine(m_Drive, m_FirmwarePath.TrimStart('/', '\\'), m_FirmwareFileName);
            var old = Find(target);
            // The new firmware replaces the old, so the old one's size counts as free.
            if (file.Exists && file.Length > FreeSpace + (old == null ? 0 : old.Size))
            {
                throw new FirmwareWontFitException { RequiredSpace = file.Length };
            }

            // Validated before anything on the unit is touched.
            Utilities.ValidateFirmwareFile(LocalFirmwareFile);
            using (var source = file.OpenRead())
            {
                // Write replaces the old file. The callback forwards progress and returns false
                // once StopFirmwareUpdate was called.
                Write(target, source, (done, total) =>
                {
                    if (install != null)
                    {
                        install(done, total);
                    }
                    return !m_StopFirmwareUpdate;
                });
            }
        }

        #endregion

        #region Private Helpers

        /// <summary>
        /// Calculates the available space on the unit accounting for the space freed by the files replaced, as
        /// MassStorageDevice does.
        /// </summary>
        protected override void CalculateAvailableSpace(List<string> partNumbers, List<string> fileNames, string updateArea = null)
        {
            // Copied so that the removals below don't change the caller's list; null counts as
            // empty.
            fileNames = new List<string>(fileNames ?? new List<string>());
            MtpObject matchingPromFile = null;
            // Both start in bytes and are credited in bytes. StorageFreeSpace gives 0 for the SD
            // card when its property cannot be read.
            m_ExpectedFreeSpace = FreeSpace;
            m_ExpectedFreeSpaceOnSd = StorageFreeSpace(m_SdStorageId);
            foreach (var pn in partNumbers.Where(x => !string.IsNullOrEmpty(x) && PartNumbersToFiles.ContainsKey(x)))
            {
                // First mapped file actually present. SD-card files come first, because the
                // mapping lists the SD root first.
                var oldFile = PartNumbersToFiles[pn].Select(x => Find(x.FullName)).FirstOrDefault(x => x != null);
                if (oldFile != null)
                {
                    Credit(oldFile);
                    // A present file that is a map image stops the fallback below from crediting a
                    // second map image.
                    if (PromFiles.Any(x => x.Name.Equals(Name(oldFile.Key), StringComparison.InvariantCultureIgnoreCase)))
                    {
                        matchingPromFile = oldFile;
                    }
                    // Removed from the name list so that NamedFiles does not credit the same file
                    // twice.
                    fileNames.RemoveAll(x => x.Equals(Name(oldFile.Key), StringComparison.InvariantCultureIgnoreCase));
                }
            }
            if (matchingPromFile == null)
            {
                // Fallback order: the only map image when there is exactly one, then the SD card's
                // map image, then the default gmapsupp.img.
                matchingPromFile = (PromFiles.Count == 1 ? Find(PromFiles[0].FullName) : null) ?? FindSdMapImage(updateArea) ?? Find(Path.Combine(PromPath, "gmapsupp.img"));
                if (matchingPromFile != null)
                {
                    Credit(matchingPromFile);
                }
            }
            // Files to be removed by name free their space too.
            foreach (var file in NamedFiles(fileNames))
            {
                Credit(file);
            }
            // Converted to KB only after crediting. For example, 5000000 bytes free plus 2048000
            // credited gives 7048000 / 1024 = 6882 KB.
            m_ExpectedFreeSpace /= 1024;
            m_ExpectedFreeSpaceOnSd /= 1024;
        }

        /// <summary>
        /// Runs a WPD call, giving the driver's busy and refusal answers as the MTP exceptions.
        /// </summary>
        private static T Call<T>(Func<T> call)
        {
            try
            {
                return call();
            }
            catch (COMException e)
            {
                // ErrorCode is a signed int, so it is cast unchecked to match the uint constants.
                switch (unchecked((uint)e.ErrorCode))
                {
                    case ErrorBusy:
                        throw new MtpDriverBusyException(e.Message, e);
                    case ErrorNotSupported:
                    case NotImplemented:
                        throw new MtpInvalidCommandException(e.Message, e);
                }
                // Any other COM error is rethrown unchanged. Non-COM exceptions are not caught
                // here.
                throw;
            }
        }

        /// <summary>
        /// Wraps the action in a Func returning a dummy 0, so both forms share one error mapping.
        /// </summary>
        private static void Call(Action call)
        {
            Call(() =>
            {
                call();
                return 0;
            });
        }

        private List<string> Children(string parentId)
        {
            IEnumPortableDeviceObjectIDs ids;
            // Not wrapped in Call here: callers either wrap it or catch the COM error themselves.
            m_Content.EnumObjects(0, parentId, null, out ids);
            var children = new List<string>();
            uint fetched;
            do
            {
                string id;
                fetched = 0;
                // Fetches one id at a time; a fetch of zero ends the loop.
                ids.Next(1, out id, ref fetched);
                if (fetched > 0)
                {
                    children.Add(id);
                }
            }
            while (fetched > 0);
            return children;
        }

        private string ChildId(string parentId, string name)
        {
            // Linear scan that reads every child's properties and compares the original file name,
            // ignoring case. A null parent gives null without touching the unit.
            return parentId == null ? null : Children(parentId).FirstOrDefault(x => FileName(Values(x)).Equals(name, IgnoreCase));
        }

        private void Command(_tagpropertykey command, string storageId)
        {
            Call(() =>
            {
                var parameters = (IPortableDeviceValues)new PortableDeviceValuesClass();
                // The command's category and id come from the property key's fmtid and pid.
                parameters.SetGuidValue(ref PortableDevicePropKeys.PROPERTY_COMMON_COMMAND_CATEGORY, ref command.fmtid);
                parameters.SetUnsignedIntegerValue(ref PortableDevicePropKeys.PROPERTY_COMMON_COMMAND_ID, command.pid);
                if (storageId != null)
                {
                    // Only storage commands such as eject pass a storage id.
                    parameters.SetStringValue(ref PortableDevicePropKeys.PROPERTY_STORAGE_OBJECT_ID, storageId);
                }
                IPortableDeviceValues results;
                int hr;
                m_Device.SendCommand(0, parameters, out results);
                // The transport may succeed while the unit refuses the command, so the HRESULT in
                // the results is checked too.
                results.GetErrorValue(ref PortableDevicePropKeys.PROPERTY_COMMON_HRESULT, out hr);
                if (hr < 0)
                {
                    // Raised as a COMException so that Call maps busy and unsupported codes like
                    // any other WPD error.
                    throw new COMException("The unit refused the command.", hr);
                }
            });
        }

        private void Copy(UpdateInfo info, string location, ProgressDelegate progress)
        {
            using (var source = File.OpenRead(info.FileLocation))
            {
                Write(location, source, (done, total) =>
                {
                    if (progress != null)
                    {
                        // Adds the bytes of the files already copied, so progress runs across the
                        // whole update rather than restarting for each file.
                        progress(m_CumulativeBytesTransferred + done, m_TotalUpdateSize);
                    }
                    // Returning false after StopMapUpdate makes Write cancel the transfer and
                    // throw OperationCanceledException.
                    return !m_StopMapUpdate;
                });
            }
        }

        private void Credit(MtpObject file)
        {
            // Space is credited to the storage the file sits on, in bytes.
            if (OnSd(file))
            {
                m_ExpectedFreeSpaceOnSd += file.Size;
            }
            else
            {
                m_ExpectedFreeSpace += file.Size;
            }
        }

        /// <summary>
        /// Deletes a file or folder (with its contents); false if there is none.
        /// </summary>
        private bool Delete(string path)
        {
            // Only objects in the object list can be deleted; an unknown path returns false
            // without calling the unit.
            var file = Find(path);
            if (file == null)
            {
                return false;
            }
            Call(() =>
            {
                tag_inner_PROPVARIANT id;
                var values = (IPortableDeviceValues)new PortableDeviceValuesClass();
                values.SetStringValue(ref PortableDevicePropKeys.OBJECT_ID, file.Id);
                // Reads the id back as a PROPVARIANT, the form the id collection takes.
                values.GetValue(ref PortableDevicePropKeys.OBJECT_ID, out id);
                var ids = (IPortableDevicePropVariantCollection)new PortableDevicePropVariantCollectionClass();
                ids.Add(ref id);
                IPortableDevicePropVariantCollection results = null;
                m_Content.Delete(1, ids, ref results);
            });
            // Removes the object and every key under it from the list, so the list matches the
            // unit. Deleting ...\Tutorials removes ...\Tutorials\a.gir but not ...\TutorialsOld.
            foreach (var key in m_Objects.Keys.Where(x => x.Equals(file.Key, IgnoreCase) || x.StartsWith(file.Key + "\\", IgnoreCase)).ToList())
            {
                m_Objects.Remove(key);
            }
            return true;
        }

        private void EnumerateFiles()
        {
            try
            {
                // A separate dictionary, so readers keep the previous list until the walk is
                // complete.
                var objects = new Dictionary<string, MtpObject>(StringComparer.OrdinalIgnoreCase);
                Enumerate(m_StorageId, Key(m_Drive), objects);
                if (m_SdStorageId != null)
                {
                    Enumerate(m_SdStorageId, Key(m_SdDrive), objects);
                }
                // A stopped walk may be partial, so its results are dropped.
                if (!m_StopEnumeration)
                {
                    m_Objects = objects;
                    // Both caches were built from the old list and are rebuilt on demand.
                    m_MediaFiles = m_VoiceFilesToRemove = null;
                    GetUnlocksFromProms();
                    // The gsd marker on the card means a previous update installed to the SD card.
                    DefaultInstallWithSd = m_SdDrive != null && Find(Path.Combine(m_SdDrive, @"Dorleren\gmappupdate.gsd")) != null;
                    // The object list changed, so the space figures must be recalculated.
                    m_IsCalculateAvailableSpace = true;
                }
            }
            catch (Exception)
            {
                // The unit went away meanwhile.
            }
            finally
            {
                // Runs after success, stop or failure, so IsLoadingFiles does not stay true.
                IsLoadingFiles = false;
            }
        }

        private void Enumerate(string parentId, string parentKey, Dictionary<string, MtpObject> objects)
        {
            foreach (var id in Children(parentId))
            {
                // Checked before each child, so a stop ends a deep walk quickly; the nested calls
                // then return one by one.
                if (m_StopEnumeration)
                {
                    return;
                }
                var values = Values(id);
                Guid contentType;
                ulong size = 0;
                values.GetGuidValue(ref PortableDevicePropKeys.OBJECT_CONTENT_TYPE, out contentType);
                // A key is the parent's key, a backslash and the original file name.
                var file = new MtpObject { Id = id, Key = parentKey + "\\" + FileName(values), IsFolder = contentType == ContentTypeFolder };
                if (!file.IsFolder)
                {
                    // Only files carry a size; folders keep 0, so sums over objects count file
                    // bytes only.
                    values.GetUnsignedLargeIntegerValue(ref PortableDevicePropKeys.OBJECT_SIZE, out size);
                    file.Size = (long)size;
                }
                // A later object with the same key, ignoring case, replaces the earlier one.
                objects[file.Key] = file;
                if (file.IsFolder)
                {
                    // Depth-first; each folder's contents are listed right after it.
                    Enumerate(id, file.Key, objects);
                }
            }
        }

        private static string FileName(IPortableDeviceValues values)
        {
            string name;
            // The original file name, which is the name used to build paths.
            values.GetStringValue(ref PortableDevicePropKeys.OBJECT_ORIGINAL_FILE_NAME, out name);
            return name;
        }

        private MtpObject Find(string path)
        {
            MtpObject file;
            // Looks only in the object list; it asks the unit nothing.
            return m_Objects.TryGetValue(Key(path), out file) ? file : null;
        }

        /// <summary>
        /// The NMaps map image or the SupplementalMaps1 restore file on the SD card.
        /// </summary>
        private MtpObject FindSdMapImage(string updateArea)
        {
            if (m_SdDrive == null)
            {
                // Without a card there is no SD map image.
                return null;
            }
            var nMaps = SupportedDataTypes.FirstOrDefault(x => x.Name.Equals("NMaps"));
            if (nMaps != null)
            {
                // Tries gmapupdate.img first, then the area-specific name: area EU gives
                // gmapupdate_EU.img.
                return Find(Path.Combine(m_SdDrive, nMaps.FilePath, "gmapupdate.img"))
                    ?? Find(Path.Combine(m_SdDrive, nMaps.FilePath, Utilities.Replace("gmapupdate.img", ".img", "_" + updateArea + ".img", StringComparison.CurrentCultureIgnoreCase)));
            }
            var supplementalMaps = SupportedDataTypes.FirstOrDefault(x => x.Name.Equals("SupplementalMaps1"));
            // SupplementalMaps1 named FileBase.FileExtension in that type's folder.
            return supplementalMaps == null ? null : Find(Path.Combine(m_SdDrive, supplementalMaps.FilePath, string.Format("{0}.{1}", supplementalMaps.FileBase, supplementalMaps.FileExtension)));
        }

        /// <summary>
        /// Finds the internal storage (the first fixed one) and the SD card (the first removable one).
        /// </summary>
        private void FindStorages()
        {
            // m_Drive is left unchanged; the other three are set again below if matching storages
            // exist.
            m_StorageId = m_SdStorageId = m_SdDrive = null;
            // "DEVICE" is the WPD id of the device's root object, whose children include its
            // storages.
            foreach (var id in Children("DEVICE"))
            {
                var values = Values(id);
                Guid contentType, category;
                uint storageType;
                string name;
                values.GetGuidValue(ref PortableDevicePropKeys.OBJECT_CONTENT_TYPE, out contentType);
                if (contentType != ContentTypeFunctionalObject)
                {
                    continue;
                }
                values.GetGuidValue(ref PortableDevicePropKeys.FUNCTIONAL_OBJECT_CATEGORY, out category);
                if (category != FunctionalCategoryStorage)
                {
                    continue;
                }
                values.GetUnsignedIntegerValue(ref PortableDevicePropKeys.STORAGE_TYPE, out storageType);
                values.GetStringValue(ref PortableDevicePropKeys.OBJECT_NAME, out name);
                // The first removable storage becomes the card and the first other storage becomes
                // internal; any further ones are ignored. A storage named Card gets the root temp
                // folder\MTP\Card.
                if (storageType == StorageTypeRemovableRam && m_SdStorageId == null)
                {
                    m_SdStorageId = id;
                    m_SdDrive = Path.Combine(Path.GetTempPath(), "MTP", name);
                }
                else if (storageType != StorageTypeRemovableRam && m_StorageId == null)
                {
                    m_StorageId = id;
                    m_Drive = Path.Combine(Path.GetTempPath(), "MTP", name);
                }
            }
            // HasSdCard follows whether a removable storage was found.
            HasSdCard = m_SdStorageId != null;
        }

        /// <summary>
        /// The id of a folder, created with its parents if missing.
        /// </summary>
        private string FolderId(string path)
        {
            string key = Key(path), id = null;
            // The storage roots themselves are not objects in the list, so they map directly to
            // the storage ids.
            if (key.Equals(Key(m_Drive), IgnoreCase))
            {
                return m_StorageId;
            }
            if (m_SdDrive != null && key.Equals(Key(m_SdDrive), IgnoreCase))
            {
                return m_SdStorageId;
            }
            var folder = Find(key);
            if (folder != null)
            {
                return folder.Id;
            }
            // Recurses up to the nearest existing folder or storage root. On the way back down, it
            // creates each missing folder in order: writing Dorleren\A\B\x.img when only Dorleren
            // exists creates A, then B.
            var parentId = FolderId(Parent(key));
            Call(() =>
            {
                var values = (IPortableDeviceValues)new PortableDeviceValuesClass();
                var contentType = ContentTypeFolder;
                var format = FormatPropertiesOnly;
                values.SetStringValue(ref PortableDevicePropKeys.OBJECT_PARENT_ID, parentId);
                values.SetStringValue(ref PortableDevicePropKeys.OBJECT_NAME, Name(key));
                values.SetStringValue(ref PortableDevicePropKeys.OBJECT_ORIGINAL_FILE_NAME, Name(key));
                values.SetGuidValue(ref PortableDevicePropKeys.OBJECT_CONTENT_TYPE, ref contentType);
                values.SetGuidValue(ref PortableDevicePropKeys.OBJECT_FORMAT, ref format);
                m_Content.CreateObjectWithPropertiesOnly(values, ref id);
            });
            // Recorded so that later writes to the same folder find it without creating it again.
            m_Objects[key] = new MtpObject { Id = id, Key = key, IsFolder = true };
            return id;
        }

        /// <summary>
        /// The SD card's files come first, as MassStorageDevice's mapping has them.
        /// </summary>
        private Dictionary<string, List<FileInfo>> GetPartNumberToFileMapping()
        {
            // SD root first, so the mapping lists the card's files before the internal ones.
            return Utilities.GetPartNumberToFileMapping(m_DeviceXml, m_SdDrive == null ? new[] { m_Drive } : new[] { m_SdDrive, m_Drive });
        }

        private List<MtpObject> GetVoiceFilesToRemove()
        {
            var voiceFiles = Utilities.GetActiveVoiceFiles(m_DeviceXml);
            // Without a list of active voice files, no voice file counts as old.
            if (!voiceFiles.Any())
            {
                // if we dont know what the new voice files are, then dont mess with the old ones
                return new List<MtpObject>();
            }
            // Takes UpdateFile entries that have a path and a file name and are not in
            // EfigsPartNumbers. Of those, it keeps paths containing Voice that contain no active
            // voice file name, and only files present on internal storage.
            return m_DeviceXml.ElementAnyNS("MassStorageMode").ElementsAnyNS("UpdateFile")
                .Where(e => e.ElementAnyNS("Path") != null && e.ElementAnyNS("FileName") != null && !Constants.EfigsPartNumbers.Contains(e.ElementAnyNS("PartNumber").Value))
                .Select(e => Path.Combine(e.ElementAnyNS("Path").Value.TrimStart('/', '\\'), e.ElementAnyNS("FileName").Value))
                .Where(x => x.Contains("Voice") && !voiceFiles.Any(x.Contains))
                .Select(x => Find(Path.Combine(m_Drive, x))).Where(x => x != null).ToList();
        }

        /// <summary>
        /// Paths on the unit are compared in one form, with backslashes.
        /// </summary>
        private static string Key(string path)
        {
            // For example, "a/b/" becomes "a\b", so paths differing only in slash style or a
            // trailing slash give one key.
            return path.Replace('/', '\\').TrimEnd('\\');
        }

        /// <summary>
        /// Where an update file goes, writing the unlock, gma and gsd files that go with it.
        /// </summary>
        private string Location(UpdateInfo info, string mapFileToReplace, string updateArea, LoggingDelegate logger)
        {
            const StringComparison ignoreCase = StringComparison.CurrentCultureIgnoreCase;
            string location;
            // Map images follow their own placement rules; every other type uses the type's
            // folder.
            if (info.Identifier.Equals("PreProgrammedMaps", ignoreCase))
            {
                if (info.File.Name.Contains("1"))
                {
                    // A map image with 1 in its name keeps that name and goes into the folder of
                    // the first map image found.
                    return Parent(Key(PromFiles.First().FullName)) + "\\" + info.File.Name;
                }
                if (!info.IsInstallToSd)
                {
                    // An internal install overwrites the chosen map image; its unlock code and gma
                    // data go beside it, with the extension swapped.
                    AddCodeToUnlockFile(info.UnlockCode, Utilities.Replace(mapFileToReplace, ".img", ".unl", ignoreCase));
                    WriteBytes(Utilities.Replace(mapFileToReplace, ".img", ".gma", ignoreCase), info.Gma);
                    return mapFileToReplace;
                }
                var type = TypeOf(info);
                var nMaps = SupportedDataTypes.FirstOrDefault(x => x.Name.Equals("NMaps"));
                var supplementalMaps = SupportedDataTypes.FirstOrDefault(x => x.Name.Equals("SupplementalMaps1"));
                if (type.SupportsDtlxExtension)
                {
                    // A type with the location extension uses its SD folder and the chosen map
                    // image's name in uppercase.
                    location = Path.Combine(m_SdDrive, type.SdFilePath, Name(Key(mapFileToReplace)).ToUpper());
                }
                else if (nMaps != null)
                {
                    // The area-specific name is used only when the unit has more than one distinct
                    // map image name. Two names and area EU give gmapupdate_EU.img.
                    location = Path.Combine(m_SdDrive, nMaps.FilePath, PromFiles.Select(x => x.Name).Distinct().Count() > 1
                        ? Utilities.Replace("gmapupdate.img", ".img", "_" + updateArea + ".img", ignoreCase) : "gmapupdate.img");
                }
                else if (supplementalMaps != null)
                {
                    location = Path.Combine(m_SdDrive, "Dorleren", string.Format("{0}.{1}", supplementalMaps.FileBase, supplementalMaps.FileExtension));
                    // This case also adds the unlock code beside the chosen internal map image.
                    AddCodeToUnlockFile(info.UnlockCode, Utilities.Replace(mapFileToReplace, ".img", ".unl", ignoreCase));
                }
                else
                {
                    throw new DataTypeNotFoundException("ERROR - Map Image Type not found");
                }
                // Unlock code and gma data go beside the SD location, with .img swapped for .unl
                // and .gma.
                AddCodeToUnlockFile(info.UnlockCode, Utilities.Replace(location, ".img", ".unl", ignoreCase));
                WriteBytes(Utilities.Replace(location, ".img", ".gma", ignoreCase), info.Gma);
                // The marker is what EnumerateFiles reads later to set DefaultInstallWithSd.
                WriteGsdMarker();
                try
                {
                    // The replaced internal map image would otherwise still take its space.
                    if (Delete(mapFileToReplace))
                    {
                        logger("Deleted file: " + mapFileToReplace);
                    }
                }
                catch (Exception)
                {
                }
                return location;
            }

            // Throws DataTypeNotFoundException when no supported type matches the identifier.
            var dataType = TypeOf(info);
            if (info.IsInstallToSd)
            {
                location = Path.Combine(m_SdDrive, dataType.SdFilePath, info.File.Name.ToUpper());
                // Any file placed on the card writes the marker.
                WriteGsdMarker();
            }
            else
            {
                location = Path.Combine(m_Drive, dataType.FilePath, info.File.Name.ToUpper());
            }
            // check for navclaim being first file
            if (info.File.Name.Equals("gmap3d.img", ignoreCase) && Name(Key(mapFileToReplace)).Contains("1"))
            {
                // The new name applies only when the chosen map image's name contains 1.
                location = Utilities.Replace(location, "gmap3d.img", "gmap3d1.img", ignoreCase);
            }
            if (!string.IsNullOrWhiteSpace(info.UnlockCode))
            {
                // Unlike AddCodeToUnlockFile, this replaces the unlock file with the one code:
                // X.IMG gets X.unl.
                WriteBytes(Utilities.Replace(location, Path.GetExtension(location), ".unl", ignoreCase), Encoding.UTF8.GetBytes(info.UnlockCode));
            }
            return location;
        }

        private string MapFileToReplace(UpdateComponents updateComponents, LoggingDelegate logger)
        {
            List<FileInfo> candidates;
            // This path is taken when there is no part number, or the part number has no files on
            // the unit.
            if (string.IsNullOrEmpty(updateComponents.MapPartNumberToReplace) || !m_PartNumbersToFiles.TryGetValue(updateComponents.MapPartNumberToReplace, out candidates))
            {
                // Without a part number only a single map image can be the one to replace.
                var distinctProms = PromFiles.Select(x => x.Name.ToUpperInvariant()).Distinct().ToList();
                if (distinctProms.Count == 1)
                {
                    return PromFiles.First().FullName;
                }
                logger("Prom files:");
                distinctProms.ForEach(x => logger(x));
                // The distinct map image names are logged above before this throw.
                throw new MultipleMapImagesException("Multiple map images found and no part number to replace set. Could not determine which prom to replace");
            }
            // The one existing (the SD card's first), else the SD card's map image, else the first guess.
            var existing = candidates.Count == 1 ? candidates[0] : candidates.FirstOrDefault(x => Find(x.FullName) != null);
            var sdMapImage = existing == null ? FindSdMapImage(updateComponents.UpdateArea) : null;
            // For example, with SD and internal candidates and only the internal one present, the
            // internal path is returned. With neither present but an SD map image found, that
            // image's key is returned; otherwise the first candidate.
            return existing != null ? existing.FullName : sdMapImage != null ? sdMapImage.Key : candidates[0].FullName;
        }

        private static string Name(string key)
        {
            // For example, "a\b\c.img" gives "c.img"; a key without a backslash is returned whole.
            return key.Substring(key.LastIndexOf('\\') + 1);
        }

        /// <summary>
        /// The files of the given names in the Dorleren, .System, System and POI folders and the SD card's Dorleren,
        /// .System and System folders.
        /// </summary>
        private List<MtpObject> NamedFiles(List<string> fileNames)
        {
            // The trailing backslash keeps "System" from matching a folder such as "SystemX";
            // files nested deeper inside these folders still match.
            var folders = new[] { "Dorleren", ".System", "System", "POI" }.Select(x => Key(Path.Combine(m_Drive, x)) + "\\")
                .Concat(m_SdDrive == null ? new string[0] : new[] { "Dorleren", ".System", "System" }.Select(x => Key(Path.Combine(m_SdDrive, x)) + "\\"));
            // Names must match exactly, including case, because List.Contains is used.
            return m_Objects.Values.Where(x => !x.IsFolder && fileNames.Contains(Name(x.Key)) && folders.Any(y => x.Key.StartsWith(y, IgnoreCase))).ToList();
        }

        private bool OnSd(MtpObject file)
        {
            // The backslash keeps a sibling root whose name starts with the card's name from
            // counting as the card.
            return m_SdDrive != null && file.Key.StartsWith(Key(m_SdDrive) + "\\", IgnoreCase);
        }

        private static string Parent(string key)
        {
            // For example, "a\b\c" gives "a\b".
            return key.Substring(0, key.LastIndexOf('\\'));
        }

        private byte[] Read(string id)
        {
            return Call(() =>
            {
                IPortableDeviceResources resources;
                PortableDeviceApiLib.IStream data;
                uint bufferSize = 0;
                m_Content.Transfer(out resources);
                // The driver may suggest a buffer size; the fixed size below is used when it gives
                // 0.
                resources.GetStream(id, ref PortableDevicePropKeys.RESOURCE_DEFAULT, 0, ref bufferSize, out data);
                var source = (ComStream)data;
                var buffer = new byte[bufferSize > 0 ? bufferSize : 262144];
                // IStream.Read reports the count read through an unmanaged int, freed in the
                // finally.
                IntPtr read = Marshal.AllocHGlobal(sizeof(int));
                try
                {
                    using (var contents = new MemoryStream())
                    {
                        do
                        {
                            source.Read(buffer, buffer.Length, read);
                            contents.Write(buffer, 0, Marshal.ReadInt32(read));
                        }
                        while (Marshal.ReadInt32(read) > 0);
                        return contents.ToArray();
                    }
                }
                finally
                {
                    Marshal.FreeHGlobal(read);
                }
            });
        }

        private void StartEnumeration()
        {
            // Cleared before starting, so a stop left from an earlier walk does not end this one.
            m_StopEnumeration = false;
            IsLoadingFiles = true;
            // A background thread, so an unfinished walk does not keep the process alive.
            m_Enumeration = new Thread(EnumerateFiles) { IsBackground = true };
            m_Enumeration.Start();
        }

        private long StorageFreeSpace(string storageId)
        {
            try
            {
                ulong freeBytes;
                Values(storageId).GetUnsignedLargeIntegerValue(ref PortableDevicePropKeys.STORAGE_FREE_SPACE_IN_BYTES, out freeBytes);
                return (long)freeBytes;
            }
            catch (Exception)
            {
                // Any failure, such as a missing card or a disconnected unit, counts as no free
                // space.
                return 0;
            }
        }

        private XmlDeviceDataType TypeOf(UpdateInfo info)
        {
            // Matches the type name, or the name with "PreProgrammed" removed: identifier Maps
            // matches type PreProgrammedMaps.
            XmlDeviceDataType type = SupportedDataTypes.FirstOrDefault(x => Utilities.EqualsIgnoreCase(x.Name, info.Identifier) ||
                Utilities.EqualsIgnoreCase(x.Name.Replace("PreProgrammed", String.Empty), info.Identifier));
            if (type == null)
            {
                throw new DataTypeNotFoundException("ERROR - Supported Data Type not found: " + info.Identifier);
            }
            return type;
        }

        private void UploadAssets(string folder, string pattern, string unitIdHash, string assetType)
        {
            // The log pointer lives in the same folder as the assets, named after the unit id with
            // .lpt.
            string logPointer = Key(folder) + "\\" + m_UnitID + ".lpt";
            // Only files directly in that folder are taken. ToList takes a snapshot, because
            // writing the pointer changes m_Objects during the loop.
            foreach (var asset in m_Objects.Values.Where(x => !x.IsFolder && Parent(x.Key).Equals(Key(folder), IgnoreCase) && Regex.IsMatch(Name(x.Key), pattern, RegexOptions.IgnoreCase)).ToList())
            {
                // The log pointer the server returned last time goes with the next upload, "0" the first time.
                var pointer = Find(logPointer);
                string rawLogPointerAfter = Utilities.SendAssetToServer(Read(asset.Id), unitIdHash, assetType, pointer == null ? "0" : Encoding.UTF8.GetString(Read(pointer.Id)).Trim());
                WriteBytes(logPointer, Encoding.UTF8.GetBytes(rawLogPointerAfter));
            }
        }

        private IPortableDeviceValues Values(string id)
        {
            IPortableDeviceValues values;
            // A null key collection asks WPD for all of the object's properties.
            m_Properties.GetValues(id, null, out values);
            return values;
        }

        /// <summary>
        /// Writes a file to the unit, replacing one of the same path; progress(done, total) returns false to cancel.
        /// </summary>
        private void Write(string path, Stream source, Func<long, long, bool> progress)
        {
            string key = Key(path), id = null;
            // Removes an existing file at the path first, so creating the object does not leave
            // two of the same name.
            Delete(key);
            var parentId = FolderId(Parent(key));
            Call(() =>
            {
                var values = (IPortableDeviceValues)new PortableDeviceValuesClass();
                values.SetStringValue(ref PortableDevicePropKeys.OBJECT_PARENT_ID, parentId);
                values.SetStringValue(ref PortableDevicePropKeys.OBJECT_NAME, Name(key));
                values.SetStringValue(ref PortableDevicePropKeys.OBJECT_ORIGINAL_FILE_NAME, Name(key));
                // The size is declared before any data is sent, so the source must report its
                // Length.
                values.SetUnsignedLargeIntegerValue(ref PortableDevicePropKeys.OBJECT_SIZE, (ulong)source.Length);
                PortableDeviceApiLib.IStream data;
                uint bufferSize = 0;
                string cookie = null;
                m_Content.CreateObjectWithPropertiesAndData(values, out data, ref bufferSize, ref cookie);
                var target = (ComStream)data;
                var buffer = new byte[bufferSize > 0 ? bufferSize : 262144];
                long done = 0;
                int read;
                while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
                {
                    target.Write(buffer, read, IntPtr.Zero);
                    done += read;
                    if (progress != null && !progress(done, source.Length))
                    {
                        ((IPortableDeviceDataStream)data).Cancel();
                        // Call only maps COM errors, so the cancel propagates as
                        // OperationCanceledException.
                        throw new OperationCanceledException();
                    }
                }
                // The object exists on the unit only after the commit; its new id is then read
                // from the stream.
                target.Commit(0);
                ((IPortableDeviceDataStream)data).GetObjectID(out id);
            });
            // Recorded so that later Find and Delete calls see the new file without a new walk.
            m_Objects[key] = new MtpObject { Id = id, Key = key, Size = source.Length };
        }

        private void WriteBytes(string path, byte[] contents)
        {
            using (var source = new MemoryStream(contents))
            {
                Write(path, source, null);
            }
        }

        /// <summary>
        /// Adds the unlock code to the unlock file on the unit unless it is already there.
        /// </summary>
        private void AddCodeToUnlockFile(string unlockCode, string unlockFile)
        {
            if (string.IsNullOrWhiteSpace(unlockCode))
            {
                // An empty code leaves the unlock file untouched.
                return;
            }
            var file = Find(unlockFile);
            var codes = file == null ? string.Empty : Encoding.UTF8.GetString(Read(file.Id));
            // The Contains check keeps the code from being added twice. A new code is added right
            // after the existing text, and the file is rewritten.
            if (!codes.Contains(unlockCode))
            {
                WriteBytes(unlockFile, Encoding.UTF8.GetBytes(codes + unlockCode));
            }
        }

        /// <summary>
        /// Marks that the update installs to the SD card.
        /// </summary>
        private void WriteGsdMarker()
        {
            // Requires a card: m_SdDrive must be set.
            string gsdPath = Path.Combine(m_SdDrive, @"Dorleren\gmappupdate.gsd");
            if (Find(gsdPath) == null)
            {
                // An empty file; only its presence matters.
                WriteBytes(gsdPath, new byte[0]);
            }
        }

        /// <summary>
        /// A file or folder on the unit.
        /// </summary>
        private sealed class MtpObject
        {
            /// <summary>
            /// WPD object id, used for reads and deletes.
            /// </summary>
            public string Id;
            /// <summary>
            /// Normalized path under a made-up root, as produced by Key.
            /// </summary>
            public string Key;
            /// <summary>
            /// Bytes; 0 for folders.
            /// </summary>
            public long Size;
            public bool IsFolder;
        }

        #endregion
    }
}
