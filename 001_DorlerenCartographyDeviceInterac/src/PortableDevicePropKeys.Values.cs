namespace Dorleren.Cartography.DeviceInteraction
{
    using System;
    using PortableDeviceApiLib;

    /// <summary>
    /// The values (PortableDevice.h) of the keys that MtpDevice uses. The other keys keep their default.
    /// </summary>
    internal partial class PortableDevicePropKeys
    {
        /// <summary>
        /// Runs before any key is first read, so every key below is set by the time MtpDevice uses
        /// it.
        /// </summary>
        static PortableDevicePropKeys()
        {
            var objectProperties = new Guid("EF6B490D-5CD8-437A-AFFC-DA8B60EE4A3C");
            var storageProperties = new Guid("01A3057A-74D6-4E80-BEA7-DC4C212CE50A");
            var common = new Guid("F0422A9C-5DC8-4440-B5BD-5DF28835658A");
            var storage = new Guid("D8F907A6-34CC-45FA-97FB-D007FA47EC94");
            // Each pid is an index within its fmtid set, so a wrong pid silently names a different
            // property.
            RESOURCE_DEFAULT = Key(new Guid("E81E79BE-34F0-41BF-B53F-F1A06AE87842"), 0);
            OBJECT_ID = Key(objectProperties, 2);
            OBJECT_PARENT_ID = Key(objectProperties, 3);
            OBJECT_NAME = Key(objectProperties, 4);
            OBJECT_FORMAT = Key(objectProperties, 6);
            OBJECT_CONTENT_TYPE = Key(objectProperties, 7);
            OBJECT_SIZE = Key(objectProperties, 11);
            OBJECT_ORIGINAL_FILE_NAME = Key(objectProperties, 12);
            FUNCTIONAL_OBJECT_CATEGORY = Key(new Guid("8F052D93-ABCA-4FC5-A5AC-B01DF4DBE598"), 2);
            STORAGE_TYPE = Key(storageProperties, 2);
            STORAGE_FREE_SPACE_IN_BYTES = Key(storageProperties, 5);
            COMMAND_COMMON_RESET_DEVICE = Key(common, 2);
            PROPERTY_COMMON_COMMAND_CATEGORY = Key(common, 1001);
            PROPERTY_COMMON_COMMAND_ID = Key(common, 1002);
            PROPERTY_COMMON_HRESULT = Key(common, 1003);
            COMMAND_STORAGE_EJECT = Key(storage, 4);
            PROPERTY_STORAGE_OBJECT_ID = Key(storage, 1001);
        }

        /// <summary>
        /// Builds the fmtid and pid pair that identifies one property.
        /// </summary>
        private static _tagpropertykey Key(Guid fmtid, uint pid)
        {
            return new _tagpropertykey { fmtid = fmtid, pid = pid };
        }
    }
}
