/*
 * Builds a device model from a loaded Device.xml element and decides where an update's files
 * should go. ParseDeviceXml reads the model identity, unlock codes and an optional iFix size, then
 * uses GetSupportedDataTypes to work out which part numbers in m_PartNumbersToFiles hold maps.
 * GetInstallConfiguration compares the size of an update with the expected free internal and SD
 * space to choose an InstallConfiguration. When the update is too large for internal space alone,
 * DetermineFileLocations and MarkFilesForSd flag the largest files for the SD card. m_DeviceXml
 * must be set before ParseDeviceXml, SupportedDataTypes or SystemSoftwareNeedsUpdate is used, or
 * they fail on a null element.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using System.Xml.XPath;
using Dorleren.Cartography.DeviceInteraction.Classes;
using Dorleren.Cartography.DeviceInteraction;

namespace Dorleren.Cartography.DeviceInteraction
{
    /// <summary>
    /// The base structure for an XML based device.
    /// </summary>
    /// <remarks>
    /// This class attempts to identify a device by its directory path and parse the available metadata.
    /// </remarks>
    public abstract class XmlDevice : DorlerenDevice
    {
        #region Variables
        protected long m_CumulativeBytesTransferred;
        protected long m_TotalUpdateSize;
        protected long m_ExpectedFreeSpaceOnSd;
        /// <summary>
        /// Set by SystemSoftwareNeedsUpdate from the matching UpdateFile entry, or "Update.GCD"
        /// when that entry is empty.
        /// </summary>
        protected string m_FirmwareFileName;
        protected string m_FirmwarePath;
        /// <summary>
        /// While true, the next GetInstallConfiguration call recalculates the available space and
        /// then clears this flag.
        /// </summary>
        protected bool m_IsCalculateAvailableSpace = true;
        /// <summary>
        /// Time of the last space calculation. After more than 10 minutes, GetInstallConfiguration
        /// recalculates again even when the flag is false.
        /// </summary>
        protected DateTime m_LastAvailableSpaceCalculation = DateTime.MinValue;
        protected XElement m_DeviceXml;
        #endregion
        #region Properties

        /// <summary>
        /// If the user is given a suggestion of an installation
        /// configuration, this is where it can be defined.
        /// </summary>
        public bool DefaultInstallWithSd { get; protected set; }

        public XElement DeviceXml
        {
            get { return m_DeviceXml; }
        }

        /// <summary>
        /// If the device has an iFix, this property will contain its size in bytes.
        /// </summary>
        public long Ifix { get; protected set; }

        /// <summary>
        /// Defines if when scanning the device for currently loaded files.
        /// </summary>
        public bool IsLoadingFiles { get; protected set; }

        /// <summary>
        /// The size of the media files on the device
        /// </summary>
        public abstract long MediaFileSize { get; }

        public override Dictionary<string, List<FileInfo>> PartNumbersToFiles
        {
            get { return m_PartNumbersToFiles; }
        }

        /// <summary>
        /// Files that have NumbersPlus information.
        /// </summary>
        public abstract List<FileInfo> PromFiles { get; }

        public bool HasSdCard { get; protected set; }

        /// <summary>
        /// Defines the DataTypes that this device supports.
        /// </summary>
        public override List<XmlDeviceDataType> SupportedDataTypes
        {
            get
            {
                // The list is built lazily on the first read. ParseDeviceXml also assigns it
                // directly, so after a parse this returns that list without reading the XML again.
                if (m_SupportedDataTypes == null)
                {
                    m_SupportedDataTypes = GetSupportedDataTypes();
                }
                return m_SupportedDataTypes;
            }
        }

        public override bool SupportsUnicode
        {
            // Exact, case-sensitive match on the data type name, so only an entry named exactly
            // "UnicodeMaps" counts.
            get { return SupportedDataTypes.Select(x => x.Name).Contains("UnicodeMaps"); }
        }
        #endregion

        #region Abstract Methods

        /// <summary>
        /// Creates a backup of the device's map directory.
        /// </summary>
        /// <param name="backupLocation">Absolute path where the backup will be created</param>
        /// <param name="p">A ProgressDelegate where progress updates will be sent</param>
        public abstract void BackupFiles(string backupLocation, ProgressDelegate p);

        /// <summary>
        /// This method attempts to locate all related files to this device
        /// and store them in internal variables.
        /// </summary>
        /// <remarks>
        /// This method attempts to locate the following:
        /// ->Device.xml file
        /// ->Other assets, like VoiceDataManifest.xml
        /// ->BlueChart 2 UnicodeMaps will check for files by name
        /// </remarks>
        public abstract void CollectAssets();

        public abstract void CheckForSd();
        public virtual List<XmlDeviceDataType> GetSupportedDataTypes()
        {
            // Each DataType element yields one entry, plus a second entry when its name contains
            // "PreProgrammed". For example, "PreProgrammedMaps2" also yields "Maps2".
            var returnVal = new List<XmlDeviceDataType>();
            var publDataTypes =
                m_DeviceXml.ElementAnyNS("MassStorageMode").ElementsAnyNS("DataType").ToList();
            foreach (var publDataType in publDataTypes)
            {
                var filePath = publDataType.ElementAnyNS("File").ElementAnyNS("Location").ElementAnyNS("Path").Value;
                // Leading slashes and backslashes are stripped so the path stays relative and can
                // be combined with the device root. For example, "/Dorleren/Maps" becomes
                // "Dorleren/Maps".
                while (filePath.StartsWith(@"/") || filePath.StartsWith(@"\"))
                {
                    filePath = filePath.Substring(1);
                }

                var dataType = new XmlDeviceDataType
                {
                    Name = publDataType.ElementAnyNS("Name").Value,
                    FileExtension = publDataType.ElementAnyNS("File").ElementAnyNS("Location").ElementAnyNS("FileExtension").Value,
                    FilePath = filePath
                };
                var loc = publDataType.ElementAnyNS("File").ElementAnyNS("Location");
                // Matches by local-name() so the Extensions lookup works whatever namespace the
                // document uses. When ExternalPath is present, leading slashes and backslashes are
                // trimmed from it, as they are from FilePath.
                if (loc.XPathSelectElement("./*[local-name()='Extensions']/*[local-name()='DataTypeLocationExtension']/*[local-name()='ExternalPath']") != null)
                {
                    dataType.SupportsDtlxExtension = true;
                    dataType.SdFilePath = loc.XPathSelectElement("./*[local-name()='Extensions']/*[local-name()='DataTypeLocationExtension']/*[local-name()='ExternalPath']").Value.TrimStart('/', '\\');
                }
                // BaseName is optional. Without it, FileBase keeps its default, and ParseDeviceXml
                // then builds its file name pattern from that default.
                if (loc.ElementAnyNS("BaseName") != null)
                {
                    dataType.FileBase = publDataType.ElementAnyNS("File").ElementAnyNS("Location").ElementAnyNS("BaseName").Value;
                }
                returnVal.Add(dataType);

                if (dataType.Name.Contains("PreProgrammed"))
                {
                    // The copy without the prefix keeps the extension, paths and SD support, but
                    // it does not carry FileBase.
                    returnVal.Add(new XmlDeviceDataType()
                    {
                        Name = dataType.Name.Replace("PreProgrammed", string.Empty),
                        FileExtension = dataType.FileExtension,
                        FilePath = filePath,
                        SdFilePath = dataType.SdFilePath,
                        SupportsDtlxExtension = dataType.SupportsDtlxExtension
                    });
                }
            }
            //Lane Assist doesn't publish this information
            if (PartNumber.Equals("006-B1032-00"))
            {
                // This entry is appended for that part number whatever the XML lists, so it can
                // sit beside entries read from the file.
                returnVal.Add(new XmlDeviceDataType
                {
                    Name = "LaneAssist",
                    FileExtension = ".JCV",
                    FilePath = "Dorleren\\JCV"
                });
            }
            return returnVal;
        }

        /// <summary>
        /// Deletes the demo files on the device.
        /// </summary>
        public abstract bool DeleteDemoFiles();

        /// <summary>
        /// Attempt to eject the device.
        /// </summary>
        public abstract void Eject();
        #endregion

        #region Shared Implementations

        public virtual void ParseDeviceXml()
        {
            if (m_DeviceXml == null)
            {
                throw new NullReferenceException("Device XML must be read before parsing.");
            }
            // These lookups use the default namespace, not ElementAnyNS. A missing Model,
            // PartNumber, SoftwareVersion, Description or Id element throws
            // NullReferenceException, and non-numeric version or Id text throws FormatException
            // from Convert.
            var ns = m_DeviceXml.GetDefaultNamespace();
            var xModel = m_DeviceXml.Element(ns + "Model");
            m_PartNumber = xModel.Element(ns + "PartNumber").Value;
            m_FirmwareVersion = Convert.ToUInt32(xModel.Element(ns + "SoftwareVersion").Value);
            m_Description = xModel.Element(ns + "Description").Value;
            m_UnitID = Convert.ToUInt32(m_DeviceXml.Element(ns + "Id").Value);
            // Refreshes the cached list, so data types from an earlier document don't survive a
            // re-parse.
            m_SupportedDataTypes = GetSupportedDataTypes();

            //Grab regular expressions for inspecting the files we see
            var promPatterns = SupportedDataTypes.Where(x => Regex.IsMatch(x.Name, @"^PreProgrammedMaps[0-9]?$"))
                                                 .Select(x => x.FileBase + "[0-9]?." + x.FileExtension)
                                                 .ToList();
            //Not in supported data types, but we need it for VPN2's
            var suppMaps = SupportedDataTypes.FirstOrDefault(x => x.Name.Equals("SupplementalMaps1"));
            // Patterns come from data types named "PreProgrammedMaps" or "PreProgrammedMaps" plus
            // one digit. The derived "Maps…" copies don't match that name test. With FileBase
            // "gmapprom" and extension "img", the pattern is "gmapprom[0-9]?.img". The dot there
            // is a regex wildcard, and the pattern isn't anchored.
            if (suppMaps != null)
            {
                promPatterns.Add(string.Format("{0}.{1}", suppMaps.FileBase, suppMaps.FileExtension));
            }
            // A part number is kept as a map when the name of its first file matches any of those
            // patterns, or the gmapupdate…img pattern, ignoring case. m_PartNumbersToFiles must
            // already be filled, or this list ends up empty.
            m_MapPartNumbers = m_PartNumbersToFiles.Where(x => promPatterns.Any(y => Regex.IsMatch(x.Value.FirstOrDefault().Name, y, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)) || Regex.IsMatch(x.Value.FirstOrDefault().Name, @"gmapupdate[A-Za-z_]*\.img", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)).Select(x => x.Key).Distinct().ToList();
            // The list is replaced on each parse. Codes added earlier by GetUnlocksFromProms are
            // therefore dropped unless that method runs again after parsing.
            m_UnlockCodes = new List<string>();
            var elements = m_DeviceXml.Elements(ns + "Unlock").ToList();
            foreach (var element in elements)
            {
                var p = element.Element(ns + "Code").Value;
                if (!m_UnlockCodes.Contains(p))
                {
                    // Spaces and line feeds are removed before storing. For example, "ABCD EFGH\n"
                    // is stored as "ABCDEFGH".
                    m_UnlockCodes.Add(p.Replace(" ", "").Replace("\n", ""));
                }
            }
            //iFix
            XElement f = null;
            // If any step of the Extensions/DeviceExtension/Ifix lookup throws, the exception is
            // swallowed and f stays null, so Ifix keeps its previous value.
            try
            {
                f =
                    m_DeviceXml.ElementAnyNS("Extensions").ElementAnyNS("DeviceExtension").ElementAnyNS("Ifix");
            }
            catch
            {
            }
            if (f != null)
            {
                // This conversion is outside the try, so non-numeric Ifix text throws
                // FormatException out of ParseDeviceXml.
                Ifix = Convert.ToInt64(f.Value);
            }
        }

        /// <summary>
        /// Reads the firmware path and file name from the UpdateFile entry whose PartNumber matches
        /// this device. If there is no matching entry, a CannotUpdateFirmwareException is raised.
        /// Empty values fall back to "Update.GCD" under "Dorleren".
        /// </summary>
        protected override bool SystemSoftwareNeedsUpdate()
        {
            XNamespace xNs = m_DeviceXml.GetDefaultNamespace();
            try
            {
                // FirstOrDefault yields null when no UpdateFile has this PartNumber. The next line
                // then throws NullReferenceException, which becomes CannotUpdateFirmwareException.
                // The same happens when MassStorageMode or an entry's PartNumber is missing.
                var x = m_DeviceXml.Element(xNs + "MassStorageMode").Elements(xNs + "UpdateFile").FirstOrDefault(e => e.Element(xNs + "PartNumber").Value.Equals(PartNumber));
                m_FirmwarePath = x.Element(xNs + "Path").Value;
                m_FirmwareFileName = x.Element(xNs + "FileName").Value;
            }
            catch (NullReferenceException e)
            {
                throw new CannotUpdateFirmwareException("Could not find firmare entry in Device.xml", e);
            }
            if (string.IsNullOrEmpty(m_FirmwareFileName))
            {
                m_FirmwareFileName = "Update.GCD";
            }
            if (string.IsNullOrEmpty(m_FirmwarePath))
            {
                m_FirmwarePath = @"Dorleren";
            }
            // Both firmware fields are filled in, with defaults where needed, before the base
            // implementation is called.
            return base.SystemSoftwareNeedsUpdate();
        }
        #endregion

        #region Unlock Codes

        /// <summary>
        /// Inspects files the device says it has for unlock codes.
        /// </summary>
        protected void GetUnlocksFromProms()
        {
            foreach (var file in PromFiles)
            {
                var codes = string.Empty;
                // The unlock path is derived by passing ".img", ".unl" and a case-insensitive
                // comparison to Utilities.Replace.
                var unlockFile = Utilities.Replace(file.FullName, ".img", ".unl", StringComparison.CurrentCultureIgnoreCase);

                codes = ReadUnlockFile(unlockFile);
                if (!string.IsNullOrEmpty(codes))
                {
                    try
                    {
                        // The text is read as fixed blocks of 25 characters. A 50-character text
                        // gives codes at offsets 0 and 25. If the length isn't a multiple of 25,
                        // Substring throws on the last block. The catch below handles it, and
                        // codes added before the throw stay in the list.
                        for (var i = 0; i < codes.Length; i += 25)
                        {
                            var currentCode = codes.Substring(i, 25);
                            if (!m_UnlockCodes.Contains(currentCode))
                            {
                                m_UnlockCodes.Add(currentCode.Replace(" ", "").Replace("\n", ""));
                            }
                        }
                    }
                    catch
                    {
                        // A bad file is only reported on the console, and the loop goes on with
                        // the next PROM file.
                        Console.WriteLine("Error in " + unlockFile);
                    }
                }
            }
        }

        /// <summary>
        /// Inspects a devices PROM file for unlock codes.
        /// </summary>
        /// <param name="unlockFile">File to look for</param>
        /// <returns>Unlock code if any were found</returns>
        public abstract string ReadUnlockFile(string unlockFile);
        #endregion

        #region Additions Methods

        /// <summary>
        /// Deletes all media on the device
        /// </summary>
        public abstract void RemoveMediaFiles(ProgressDelegate p);

        /// <summary>
        /// The size of the voice files that will be removed
        /// </summary>
        public abstract long VoiceFilesToRemoveSize { get; }
        #endregion

        #region Install Configuration

        public override InstallConfigurationInfo GetInstallConfiguration(UpdateComponents comp)
        {
            var returnVal = new InstallConfigurationInfo();

            var removeMaps = new List<string>();
            // The part number being replaced and any additions to remove count as removed when the
            // free space is calculated.
            removeMaps.Add(comp.MapPartNumberToReplace);

            if (comp.AdditionsPartNumbersToRemove != null)
            {
                removeMaps.AddRange(comp.AdditionsPartNumbersToRemove);
            }
            // The space calculation runs on the first call or after 10 minutes. In between,
            // results from the last calculation are reused, even if comp names different files to
            // remove.
            if (m_IsCalculateAvailableSpace || (DateTime.Now.Subtract(m_LastAvailableSpaceCalculation).TotalMinutes > 10))
            {
                m_IsCalculateAvailableSpace = false;
                m_LastAvailableSpaceCalculation = DateTime.Now;
                CalculateAvailableSpace(removeMaps, comp.FilenamesToRemove, comp.UpdateArea);
            }
            returnVal.AvailableSpaceInternal = m_ExpectedFreeSpace;
            returnVal.AvailableSpaceSd = m_ExpectedFreeSpaceOnSd;
            try
            {
                // Checks are made in order. First, large maps are rejected when any file exceeds
                // 2097152 and Description matches a pattern in Constants.Under2GigPromUnits.
                // Otherwise, with free 1000, voice 200 and media 300: a region of 900 gives
                // InternalOnly, 1200 gives NeedsFilesRemoved, and 1600 goes to
                // DetermineFileLocations for InternalWithSd or one of the exceptions below.
                var regionSize = comp.FilesToUpdate.Sum(x => x.Size);
                //Test for any large maps
                if (comp.FilesToUpdate.Any(x => x.Size > 2097152)
                    && Constants.Under2GigPromUnits.Any(x => Regex.IsMatch(Description, x)))
                {
                    returnVal.AvailableSpaceInternal = m_ExpectedFreeSpace;
                    returnVal.InstallConfiguration = InstallConfiguration.CannotInstallLargeMaps;
                }
                else if (regionSize < m_ExpectedFreeSpace)
                    returnVal.InstallConfiguration = InstallConfiguration.InternalOnly;

                else if (regionSize < (m_ExpectedFreeSpace + VoiceFilesToRemoveSize + MediaFileSize))
                {
                    returnVal.AvailableSpaceInternal = m_ExpectedFreeSpace;
                    returnVal.InstallConfiguration = InstallConfiguration.NeedsFilesRemoved;
                }
                else
                {
                    DetermineFileLocations(comp.FilesToUpdate);
                    returnVal.InstallConfiguration = InstallConfiguration.InternalWithSd;
                }
            }
            catch (NotEnoughSpaceOnSdException)
            {
                // The SD size needed is worked out again without throwing. NeedsLargerSd is chosen
                // when a card is present, NeedsSd otherwise.
                returnVal.SizeRequiredOnSd = GetRequiredSdCardSpace(comp.FilesToUpdate);
                if (HasSdCard)
                {
                    returnVal.InstallConfiguration = InstallConfiguration.NeedsLargerSd;
                }
                else
                {
                    returnVal.InstallConfiguration = InstallConfiguration.NeedsSd;
                }
            }
            catch (RegionWillNotFitException)
            {
                // The internal space is reported again so the caller can show how short the region
                // is.
                returnVal.AvailableSpaceInternal = m_ExpectedFreeSpace;
                returnVal.InstallConfiguration = InstallConfiguration.CannotInstall;
            }
            return returnVal;
        }

        /// <summary>
        /// Mirrors the first branch of DetermineFileLocations but never throws. It returns the
        /// total size of files flagged IsInstallToSd, or the PROM's size when no data type has an
        /// external path. Flags set on the UpdateInfo objects stay set after the call.
        /// </summary>
        public long GetRequiredSdCardSpace(List<UpdateInfo> files)
        {
            long ret = 0;
            var prom = files.Where(x => x.Identifier.Equals("PreProgrammedMaps")).FirstOrDefault();
            if (SupportedDataTypes.Any(x => x.SupportsDtlxExtension))
            {
                var size = files.Sum(x => x.Size);
                var typesCanBeOnSd =
                    SupportedDataTypes.Where(x => x.SupportsDtlxExtension)
                                      .Select(x => x.Name)
                                      .ToList();
                var filesToSearch = files.Where(x => typesCanBeOnSd.Any(y => y.Equals(x.Identifier))).ToList();
                var withOutProm = filesToSearch.Where(x => !x.Identifier.Equals("PreProgrammedMaps")).ToList();
                // Example: size 1500, free 1000, SD-capable PROM 800 and other SD-capable files
                // 300. 1500−300=1200 is not below 1000, but 1500−1100=400 is. All SD-capable files
                // are then marked, largest first. The PROM brings the remainder to 700, so 800
                // goes to SD.
                if (size - withOutProm.Sum(x => x.Size) < m_ExpectedFreeSpace)
                {
                    filesToSearch = MarkFilesForSd(withOutProm, size);
                }
                else if (size - filesToSearch.Sum(x => x.Size) < m_ExpectedFreeSpace)
                {
                    filesToSearch = MarkFilesForSd(filesToSearch, size);
                }
                // When neither branch marks files, this sums any flags left from an earlier call,
                // which may be 0.
                ret = filesToSearch.Where(x => x.IsInstallToSd).Sum(x => x.Size);
            }
            else
            {
                ret = prom.Size;
            }
            return ret;
        }

        /// <summary>
        /// Flags files for SD in place and returns the same list. It throws
        /// RegionWillNotFitException when moving every SD-capable file still leaves too much
        /// internally, and NotEnoughSpaceOnSdException when the flagged files exceed the expected
        /// SD space.
        /// </summary>
        protected List<UpdateInfo> DetermineFileLocations(List<UpdateInfo> files)
        {
            var prom = files.Where(x => x.Identifier.Equals("PreProgrammedMaps")).FirstOrDefault();
            var mapSize = files.Sum(x => x.Size);
            if (SupportedDataTypes.Any(x => x.SupportsDtlxExtension))
            {
                var typesCanBeOnSd =
                    SupportedDataTypes.Where(x => x.SupportsDtlxExtension)
                                      .Select(x => x.Name)
                                      .ToList();
                var filesToSearch = files.Where(x => typesCanBeOnSd.Any(y => y.Equals(x.Identifier))).ToList();
                var withOutProm = filesToSearch.Where(x => !x.Identifier.Equals("PreProgrammedMaps")).ToList();
                // First the code tries to keep the PROM internal by moving only other SD-capable
                // files. Only when that can't fit does it also consider the PROM.
                if (mapSize - withOutProm.Sum(x => x.Size) < m_ExpectedFreeSpace)
                {
                    filesToSearch = MarkFilesForSd(withOutProm, mapSize);
                }
                else if (mapSize - filesToSearch.Sum(x => x.Size) < m_ExpectedFreeSpace)
                {
                    filesToSearch = MarkFilesForSd(filesToSearch, mapSize);
                }
                else
                {
                    throw new RegionWillNotFitException("Region will not fit!");
                }
                var sizeOnSd = filesToSearch.Where(x => x.IsInstallToSd).Sum(x => x.Size);
                if (sizeOnSd > m_ExpectedFreeSpaceOnSd)
                {
                    throw new NotEnoughSpaceOnSdException("Sd card doesn't have enough room!");
                }
            }
            else if (SupportedDataTypes.Any(x => x.Name.Equals("NMaps") || x.Name.Equals("SupplementalMaps1")))
            {
                //nMaps support their own partition
                var exceptProm = Utilities.Except(files, prom).Sum(x => x.Size);
                // All files except the PROM must fit internally, and the PROM must fit on SD. With
                // free 1000, SD 4000 and a total of 1800 that includes a PROM of 1200, 600<1000
                // and 1200<4000, so the PROM is flagged for SD.
                if (exceptProm < m_ExpectedFreeSpace)
                {
                    if (prom.Size < m_ExpectedFreeSpaceOnSd)
                    {
                        prom.IsInstallToSd = true;
                    }
                    else
                    {
                        throw new NotEnoughSpaceOnSdException("Sd card doesn't have enough room!");
                    }
                }
                else
                {
                    throw new RegionWillNotFitException("Map won't fit");
                }
            }
            else
            {
                throw new RegionWillNotFitException("Files won't fit");
            }
            return files;
        }

        /// <summary>
        /// Greedy, largest first: each file is flagged and its size taken off regionSize until the
        /// remainder drops below the expected free space. Example: files 500, 300 and 200, region
        /// 1600, free 1000. 500 leaves 1100, 300 leaves 800, and the loop stops, so the 200 file
        /// stays internal. Flags are never cleared, and if no prefix fits, every file ends up
        /// flagged.
        /// </summary>
        private List<UpdateInfo> MarkFilesForSd(List<UpdateInfo> files, long regionSize)
        {
            foreach (var file in files.OrderByDescending(x => x.Size))
            {
                file.IsInstallToSd = true;
                regionSize -= file.Size;
                if (regionSize < m_ExpectedFreeSpace)
                {
                    break;
                }
            }
            return files;
        }
        #endregion


    }
}
