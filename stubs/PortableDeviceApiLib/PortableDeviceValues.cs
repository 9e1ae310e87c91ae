// Stand-in for the WPD COM interops: the value collections of PortableDeviceApiLib (IPortableDeviceValues,
// IPortableDevicePropVariantCollection, tag_inner_PROPVARIANT) and their classes in PortableDeviceTypesLib
// (PortableDeviceValuesClass, PortableDevicePropVariantCollectionClass).
namespace PortableDeviceApiLib
{
    using System;

    public interface IPortableDeviceValues
    {
        void SetStringValue(ref _tagpropertykey key, string Value);

        void GetStringValue(ref _tagpropertykey key, out string pValue);

        void SetUnsignedIntegerValue(ref _tagpropertykey key, uint Value);

        void GetUnsignedIntegerValue(ref _tagpropertykey key, out uint pValue);

        void SetUnsignedLargeIntegerValue(ref _tagpropertykey key, ulong Value);

        void GetUnsignedLargeIntegerValue(ref _tagpropertykey key, out ulong pValue);

        void SetGuidValue(ref _tagpropertykey key, ref Guid Value);

        void GetGuidValue(ref _tagpropertykey key, out Guid pValue);

        void GetErrorValue(ref _tagpropertykey key, out int pValue);

        void GetValue(ref _tagpropertykey key, out tag_inner_PROPVARIANT pValue);
    }

    public interface IPortableDevicePropVariantCollection
    {
        void Add(ref tag_inner_PROPVARIANT pValue);
    }

    /// <summary>The interop shows only vt; the value is kept out of sight.</summary>
    public struct tag_inner_PROPVARIANT
    {
        public ushort vt;
        internal object value;
    }
}

namespace PortableDeviceTypesLib
{
    using System;
    using System.Collections.Generic;
    using PortableDeviceApiLib;

    public class PortableDeviceValuesClass : IPortableDeviceValues
    {
        private readonly Dictionary<Tuple<Guid, uint>, object> m_Values = new Dictionary<Tuple<Guid, uint>, object>();

        internal void Set(_tagpropertykey key, object value)
        {
            m_Values[Tuple.Create(key.fmtid, key.pid)] = value;
        }

        private T Get<T>(_tagpropertykey key)
        {
            object value;
            if (!m_Values.TryGetValue(Tuple.Create(key.fmtid, key.pid), out value)) throw Unit.Error(Unit.NotFound);
            if (!(value is T)) throw Unit.Error(0x8002802F);
            return (T)value;
        }

        public virtual void SetStringValue(ref _tagpropertykey key, string Value) { Set(key, Value); }

        public virtual void GetStringValue(ref _tagpropertykey key, out string pValue) { pValue = Get<string>(key); }

        public virtual void SetUnsignedIntegerValue(ref _tagpropertykey key, uint Value) { Set(key, Value); }

        public virtual void GetUnsignedIntegerValue(ref _tagpropertykey key, out uint pValue) { pValue = Get<uint>(key); }

        public virtual void SetUnsignedLargeIntegerValue(ref _tagpropertykey key, ulong Value) { Set(key, Value); }

        public virtual void GetUnsignedLargeIntegerValue(ref _tagpropertykey key, out ulong pValue) { pValue = Get<ulong>(key); }

        public virtual void SetGuidValue(ref _tagpropertykey key, ref Guid Value) { Set(key, Value); }

        public virtual void GetGuidValue(ref _tagpropertykey key, out Guid pValue) { pValue = Get<Guid>(key); }

        public virtual void GetErrorValue(ref _tagpropertykey key, out int pValue) { pValue = Get<int>(key); }

        /// <summary>Strings come as VT_LPWSTR (31).</summary>
        public virtual void GetValue(ref _tagpropertykey key, out tag_inner_PROPVARIANT pValue)
        {
            var value = Get<object>(key);
            // Every value that is not a string gets vt 0 (VT_EMPTY) here; a real PROPVARIANT
            // carries its own type, such as VT_UI4 for a uint.
            pValue = new tag_inner_PROPVARIANT { vt = (ushort)(value is string ? 31 : 0), value = value };
        }
    }

    public class PortableDevicePropVariantCollectionClass : IPortableDevicePropVariantCollection
    {
        internal readonly List<tag_inner_PROPVARIANT> Values = new List<tag_inner_PROPVARIANT>();

        public virtual void Add(ref tag_inner_PROPVARIANT pValue) { Values.Add(pValue); }
    }
}
