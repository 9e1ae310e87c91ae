// Stand-in for the WPD COM interop type PortableDeviceApiLib._tagpropertykey (see README).
namespace PortableDeviceApiLib
{
    using System;
    using System.Runtime.InteropServices;

    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    public struct _tagpropertykey
    {
        public Guid fmtid;
        public uint pid;
    }
}
