// Stand-in for the WPD COM interop (PortableDeviceApiLib): the device manager and the device, serving MTP units
// from folders. Each folder under the folder named by the environment variable WPD_DEVICES_ROOT is one unit; its
// device id is the folder's full path (any such path may also be opened directly). The unit's subfolders are its
// storages ("Internal Storage", "SD Card", ...; a name containing "SD" or "Card" makes a removable one), their
// files and folders its objects, object ids being paths relative to the unit folder. A storage's free space is the
// file system's, or, with a file "<storage>.capacity" in the unit folder holding a byte count, that count less the
// bytes of the storage's files. A file "busy" in the unit
// folder makes every call answer HRESULT_FROM_WIN32(ERROR_BUSY); a file "reject" makes the driver refuse commands
// (WPD_PROPERTY_COMMON_HRESULT = HRESULT_FROM_WIN32(ERROR_NOT_SUPPORTED)). A reset or eject command closes the device.
namespace PortableDeviceApiLib
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Runtime.InteropServices;
    using PortableDeviceTypesLib;

    /// <summary>
    /// Like the interop, whose ref string receives only the first element of the native array: with a count of 0
    /// the count of units is returned, otherwise the first unit's id.
    /// </summary>
    public class PortableDeviceManagerClass
    {
        public virtual void GetDevices(ref string pPnPDeviceIDs, ref uint pcPnPDeviceIDs)
        {
            var root = Environment.GetEnvironmentVariable("WPD_DEVICES_ROOT");
            var ids = string.IsNullOrEmpty(root) || !Directory.Exists(root)
                ? new string[0] : Directory.GetDirectories(root).Select(Path.GetFullPath).OrderBy(x => x).ToArray();
            if (pcPnPDeviceIDs > 0 && ids.Length > 0)
            {
                pPnPDeviceIDs = ids[0];
                pcPnPDeviceIDs = 1;
            }
            else
            {
                pcPnPDeviceIDs = (uint)ids.Length;
            }
        }

        /// <summary>The folders are read at each GetDevices.</summary>
        public virtual void RefreshDeviceList()
        {
        }
    }

    public class PortableDeviceClass
    {
        private Unit m_Unit;

        public virtual void Open(string pszPnPDeviceID, IPortableDeviceValues pClientInfo)
        {
            if (m_Unit != null && m_Unit.IsOpen) throw Unit.Error(Unit.AlreadyOpened);
            if (!Directory.Exists(pszPnPDeviceID)) throw Unit.Error(Unit.NotFound);
            m_Unit = new Unit(Path.GetFullPath(pszPnPDeviceID));
        }

        /// <summary>WPD_COMMAND_COMMON_RESET_DEVICE, and WPD_COMMAND_STORAGE_EJECT of a storage.</summary>
        public virtual void SendCommand(uint dwFlags, IPortableDeviceValues pParameters, out IPortableDeviceValues ppResults)
        {
            Guid category;
            uint id;
            string storage = null;
            Unit.Checked(m_Unit).Check();
            pParameters.GetGuidValue(ref Keys.CommandCategory, out category);
            pParameters.GetUnsignedIntegerValue(ref Keys.CommandId, out id);
            uint hr = 0;
            if (File.Exists(Path.Combine(m_Unit.Folder, "reject")))
            {
                hr = Unit.NotSupported;
            }
            else if (category == Keys.CategoryStorage && id == 4)
            {
                pParameters.GetStringValue(ref Keys.StorageObjectId, out storage);
                hr = m_Unit.IsStorage(storage) ? 0 : Unit.NotFound;
            }
            else if (category != Keys.CategoryCommon || id != 2)
            {
                hr = Unit.NotSupported;
            }
            var results = new PortableDeviceValuesClass();
            results.Set(Keys.Hresult, unchecked((int)hr));
            ppResults = results;
            if (hr == 0)
            {
                m_Unit.IsOpen = false;
            }
        }

        public virtual void Content(out IPortableDeviceContent ppContent)
        {
            Unit.Checked(m_Unit).Check();
            ppContent = new PortableDeviceContent(m_Unit);
        }

        public virtual void Close()
        {
            if (m_Unit != null) m_Unit.IsOpen = false;
        }
    }

    /// <summary>One opened unit folder: object ids, errors.</summary>
    internal sealed class Unit
    {
        public const uint Busy = 0x800700AA, NotFound = 0x80070490, NotSupported = 0x80070032, NotEmpty = 0x80070091,
            Exists = 0x80070050, DiskFull = 0x80070070, NotOpen = 0x80420002, AlreadyOpened = 0x80420001;

        public readonly string Folder;
        public volatile bool IsOpen = true;

        public Unit(string folder)
        {
            Folder = folder;
        }

        public static Unit Checked(Unit unit)
        {
            if (unit == null) throw Error(NotOpen);
            return unit;
        }

        public static COMException Error(uint hr)
        {
            return new COMException(string.Format("WPD stand-in: 0x{0:X8}", hr), unchecked((int)hr));
        }

        public void Check()
        {
            if (!IsOpen || !Directory.Exists(Folder)) throw Error(NotOpen);
            if (File.Exists(Path.Combine(Folder, "busy"))) throw Error(Busy);
        }

        public string PathOf(string objectId)
        {
            if (objectId == "DEVICE") return Folder;
            if (string.IsNullOrEmpty(objectId) || objectId.Split('\\').Any(x => x == "" || x == "." || x == "..")) throw Error(NotFound);
            return Path.Combine(new[] { Folder }.Concat(objectId.Split('\\')).ToArray());
        }

        public bool IsStorage(string objectId)
        {
            return objectId != null && objectId != "DEVICE" && objectId.IndexOf('\\') < 0 && Directory.Exists(PathOf(objectId));
        }

        /// <summary>The path of an existing object, or ERROR_NOT_FOUND.</summary>
        public string Existing(string objectId)
        {
            var path = PathOf(objectId);
            if (!File.Exists(path) && !Directory.Exists(path)) throw Error(NotFound);
            return path;
        }

        public static string Child(string parentId, string name)
        {
            return parentId == "DEVICE" ? name : parentId + "\\" + name;
        }

        /// <summary>Free bytes of the storage holding the object id.</summary>
        public long FreeSpace(string objectId)
        {
            var storage = PathOf(objectId.Split('\\')[0]);
            var capacityFile = storage + ".capacity";
            if (File.Exists(capacityFile))
            {
                return long.Parse(File.ReadAllText(capacityFile).Trim()) - new DirectoryInfo(storage).GetFiles("*", SearchOption.AllDirectories).Sum(f => f.Length);
            }
            var full = Path.GetFullPath(storage);
            return DriveInfo.GetDrives().Where(d => d.IsReady && full.StartsWith(d.RootDirectory.FullName, StringComparison.OrdinalIgnoreCase))
                            .OrderByDescending(d => d.RootDirectory.FullName.Length).First().AvailableFreeSpace;
        }
    }

    /// <summary>The WPD keys and GUIDs the stand-in reads and writes (values of PortableDevice.h).</summary>
    internal static class Keys
    {
        private static readonly Guid Object = new Guid("EF6B490D-5CD8-437A-AFFC-DA8B60EE4A3C");
        private static readonly Guid StorageProps = new Guid("01A3057A-74D6-4E80-BEA7-DC4C212CE50A");
        public static readonly Guid CategoryCommon = new Guid("F0422A9C-5DC8-4440-B5BD-5DF28835658A");
        public static readonly Guid CategoryStorage = new Guid("D8F907A6-34CC-45FA-97FB-D007FA47EC94");
        public static readonly Guid FunctionalObject = new Guid("99ED0160-17FF-4C44-9D98-1D7A6F941921");
        public static readonly Guid Folder = new Guid("27E2E392-A111-48E0-AB0C-E17705A05F85");
        public static readonly Guid GenericFile = new Guid("0085E0A6-8D34-45D7-BC5C-447E59C73D48");
        public static readonly Guid StorageCategory = new Guid("23F05BBC-15DE-4C2A-A55B-A9AF5CE412EF");
        public static _tagpropertykey ParentId = Key(Object, 3), Name = Key(Object, 4),
            ContentType = Key(Object, 7), Size = Key(Object, 11), OriginalFileName = Key(Object, 12),
            FunctionalCategory = Key(new Guid("8F052D93-ABCA-4FC5-A5AC-B01DF4DBE598"), 2),
            StorageType = Key(StorageProps, 2), FreeSpace = Key(StorageProps, 5),
            CommandCategory = Key(CategoryCommon, 1001), CommandId = Key(CategoryCommon, 1002), Hresult = Key(CategoryCommon, 1003),
            StorageObjectId = Key(CategoryStorage, 1001);

        public static _tagpropertykey Key(Guid fmtid, uint pid)
        {
            return new _tagpropertykey { fmtid = fmtid, pid = pid };
        }
    }
}
