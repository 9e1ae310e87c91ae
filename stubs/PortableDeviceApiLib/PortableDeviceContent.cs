// Stand-in for the WPD COM interop (PortableDeviceApiLib): the content of a unit (objects, their properties,
// their data streams) over the unit's folder. See PortableDevice.cs for the layout.
namespace PortableDeviceApiLib
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Runtime.InteropServices;
    using PortableDeviceTypesLib;
    using ComTypes = System.Runtime.InteropServices.ComTypes;

    public interface IPortableDeviceContent
    {
        void EnumObjects(uint dwFlags, string pszParentObjectID, IPortableDeviceValues pFilter, out IEnumPortableDeviceObjectIDs ppEnum);

        void Properties(out IPortableDeviceProperties ppProperties);

        void Transfer(out IPortableDeviceResources ppResources);

        void CreateObjectWithPropertiesOnly(IPortableDeviceValues pValues, ref string ppszObjectID);

        void CreateObjectWithPropertiesAndData(IPortableDeviceValues pValues, out IStream ppData, ref uint pdwOptimalWriteBufferSize, ref string ppszCookie);

        void Delete(uint dwOptions, IPortableDevicePropVariantCollection pObjectIDs, ref IPortableDevicePropVariantCollection ppResults);
    }

    public interface IEnumPortableDeviceObjectIDs
    {
        void Next(uint cObjects, out string pObjIDs, ref uint pcFetched);
    }

    public interface IPortableDeviceProperties
    {
        void GetValues(string pszObjectID, IPortableDeviceKeyCollection pKeys, out IPortableDeviceValues ppValues);
    }

    /// <summary>Only null (all properties) is passed for it.</summary>
    public interface IPortableDeviceKeyCollection
    {
    }

    public interface IPortableDeviceResources
    {
        void GetStream(string pszObjectID, ref _tagpropertykey key, uint dwMode, ref uint pdwOptimalBufferSize, out IStream ppStream);
    }

    /// <summary>The interop's own IStream; the object also is a System.Runtime.InteropServices.ComTypes.IStream.</summary>
    public interface IStream
    {
    }

    public interface IPortableDeviceDataStream : IStream
    {
        void GetObjectID(out string ppszObjectID);

        void Cancel();
    }

    internal sealed class PortableDeviceContent : IPortableDeviceContent, IPortableDeviceProperties, IPortableDeviceResources
    {
        private const int BufferSize = 262144;
        private readonly Unit m_Unit;

        public PortableDeviceContent(Unit unit)
        {
            m_Unit = unit;
        }

        public void EnumObjects(uint dwFlags, string pszParentObjectID, IPortableDeviceValues pFilter, out IEnumPortableDeviceObjectIDs ppEnum)
        {
            m_Unit.Check();
            var path = m_Unit.Existing(pszParentObjectID);
            var names = Directory.Exists(path)
                ? (pszParentObjectID == "DEVICE" ? Directory.GetDirectories(path) : Directory.GetFileSystemEntries(path)).Select(Path.GetFileName).OrderBy(x => x, StringComparer.Ordinal)
                : Enumerable.Empty<string>();
            ppEnum = new ObjectIds(m_Unit, names.Select(x => Unit.Child(pszParentObjectID, x)).ToList());
        }

        public void Properties(out IPortableDeviceProperties ppProperties)
        {
            m_Unit.Check();
            ppProperties = this;
        }

        public void Transfer(out IPortableDeviceResources ppResources)
        {
            m_Unit.Check();
            ppResources = this;
        }

        public void GetValues(string pszObjectID, IPortableDeviceKeyCollection pKeys, out IPortableDeviceValues ppValues)
        {
            m_Unit.Check();
            var path = m_Unit.Existing(pszObjectID);
            var values = new PortableDeviceValuesClass();
            string name = Path.GetFileName(path);
            values.Set(Keys.Name, name);
            if (m_Unit.IsStorage(pszObjectID))
            {
                values.Set(Keys.ContentType, Keys.FunctionalObject);
                values.Set(Keys.FunctionalCategory, Keys.StorageCategory);
                values.Set(Keys.StorageType, name.IndexOf("SD", StringComparison.OrdinalIgnoreCase) >= 0 || name.IndexOf("Card", StringComparison.OrdinalIgnoreCase) >= 0 ? 4u : 3u);
                values.Set(Keys.FreeSpace, (ulong)Math.Max(0, m_Unit.FreeSpace(pszObjectID)));
            }
            else if (pszObjectID != "DEVICE")
            {
                bool isFolder = Directory.Exists(path);
                values.Set(Keys.OriginalFileName, name);
                values.Set(Keys.ContentType, isFolder ? Keys.Folder : Keys.GenericFile);
                if (!isFolder) values.Set(Keys.Size, (ulong)new FileInfo(path).Length);
            }
            ppValues = values;
        }

        /// <summary>Reads the data of a file object (dwMode STGM_READ, the only mode asked for).</summary>
        public void GetStream(string pszObjectID, ref _tagpropertykey key, uint dwMode, ref uint pdwOptimalBufferSize, out IStream ppStream)
        {
            m_Unit.Check();
            // The resource key is never looked at, so every key gives the file's bytes; the real
            // call opens the resource that the key names and fails for one the object lacks.
            var path = m_Unit.Existing(pszObjectID);
            if (!File.Exists(path)) throw Unit.Error(Unit.NotFound);
            pdwOptimalBufferSize = BufferSize;
            ppStream = new DataStream(m_Unit, File.OpenRead(path), null, pszObjectID);
        }

        /// <summary>Creates a folder under WPD_OBJECT_PARENT_ID named WPD_OBJECT_NAME.</summary>
        public void CreateObjectWithPropertiesOnly(IPortableDeviceValues pValues, ref string ppszObjectID)
        {
            string id, path = NewObject(pValues, out id);
            Directory.CreateDirectory(path);
            ppszObjectID = id;
        }

        /// <summary>Creates a file under WPD_OBJECT_PARENT_ID named WPD_OBJECT_ORIGINAL_FILE_NAME of WPD_OBJECT_SIZE bytes; it
        /// appears when the stream is committed with that many bytes written.</summary>
        public void CreateObjectWithPropertiesAndData(IPortableDeviceValues pValues, out IStream ppData, ref uint pdwOptimalWriteBufferSize, ref string ppszCookie)
        {
            string id, path = NewObject(pValues, out id);
            ulong size;
            pValues.GetUnsignedLargeIntegerValue(ref Keys.Size, out size);
            if ((long)size > m_Unit.FreeSpace(id)) throw Unit.Error(Unit.DiskFull);
            pdwOptimalWriteBufferSize = BufferSize;
            ppData = new DataStream(m_Unit, new FileStream(path + ".partial", FileMode.Create), path, id) { Expected = (long)size };
        }

        private string NewObject(IPortableDeviceValues values, out string id)
        {
            m_Unit.Check();
            string parent, name;
            values.GetStringValue(ref Keys.ParentId, out parent);
            try
            {
                values.GetStringValue(ref Keys.OriginalFileName, out name);
            }
            catch (COMException)
            {
                values.GetStringValue(ref Keys.Name, out name);
            }
            if (parent == "DEVICE" || !Directory.Exists(m_Unit.Existing(parent))) throw Unit.Error(Unit.NotSupported);
            id = Unit.Child(parent, name);
            var path = m_Unit.PathOf(id);
            if (File.Exists(path) || Directory.Exists(path)) throw Unit.Error(Unit.Exists);
            return path;
        }

        /// <summary>Deletes each object; a folder with children only with PORTABLE_DEVICE_DELETE_WITH_RECURSION (1).</summary>
        public void Delete(uint dwOptions, IPortableDevicePropVariantCollection pObjectIDs, ref IPortableDevicePropVariantCollection ppResults)
        {
            m_Unit.Check();
            // The ids are deleted in order, and the first one that fails throws, which leaves the
            // later ids untouched; ppResults is never filled in, whereas the real call can report
            // a result for each object there.
            foreach (var id in ((PortableDevicePropVariantCollectionClass)pObjectIDs).Values.Select(x => (string)x.value))
            {
                if (m_Unit.IsStorage(id) || id == "DEVICE") throw Unit.Error(Unit.NotSupported);
                var path = m_Unit.Existing(id);
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
                else if (dwOptions == 1 || !Directory.EnumerateFileSystemEntries(path).Any())
                {
                    Directory.Delete(path, true);
                }
                else
                {
                    throw Unit.Error(Unit.NotEmpty);
                }
            }
        }
    }

    internal sealed class ObjectIds : IEnumPortableDeviceObjectIDs
    {
        private readonly Unit m_Unit;
        private readonly Queue<string> m_Ids;

        public ObjectIds(Unit unit, List<string> ids)
        {
            m_Unit = unit;
            m_Ids = new Queue<string>(ids);
        }

        public void Next(uint cObjects, out string pObjIDs, ref uint pcFetched)
        {
            m_Unit.Check();
            // Hands back at most one id per call, whatever cObjects asks for, and sets pcFetched
            // to 1 or 0; the real enumerator fills in up to cObjects ids and reports how many it
            // fetched.
            pcFetched = cObjects > 0 && m_Ids.Count > 0 ? 1u : 0u;
            pObjIDs = pcFetched > 0 ? m_Ids.Dequeue() : null;
        }
    }

    /// <summary>The data of an object; a new object's data goes to a .partial file moved into place at Commit.</summary>
    internal sealed class DataStream : IPortableDeviceDataStream, ComTypes.IStream
    {
        private readonly Unit m_Unit;
        private readonly FileStream m_Stream;
        private readonly string m_Target, m_Id;
        public long Expected;

        public DataStream(Unit unit, FileStream stream, string target, string id)
        {
            m_Unit = unit;
            m_Stream = stream;
            m_Target = target;
            m_Id = id;
        }

        public void Read(byte[] pv, int cb, IntPtr pcbRead)
        {
            m_Unit.Check();
            int read = m_Stream.Read(pv, 0, cb);
            if (read == 0) m_Stream.Dispose();
            if (pcbRead != IntPtr.Zero) Marshal.WriteInt32(pcbRead, read);
        }

        public void Write(byte[] pv, int cb, IntPtr pcbWritten)
        {
            try
            {
                m_Unit.Check();
            }
            catch
            {
                Cancel();
                throw;
            }
            m_Stream.Write(pv, 0, cb);
            if (pcbWritten != IntPtr.Zero) Marshal.WriteInt32(pcbWritten, cb);
        }

        public void Commit(int grfCommitFlags)
        {
            m_Stream.Dispose();
            if (m_Target == null) return;
            if (new FileInfo(m_Target + ".partial").Length != Expected)
            {
                File.Delete(m_Target + ".partial");
                throw Unit.Error(0x80070057);
            }
            File.Move(m_Target + ".partial", m_Target);
        }

        public void GetObjectID(out string ppszObjectID)
        {
            ppszObjectID = m_Id;
        }

        public void Cancel()
        {
            m_Stream.Dispose();
            if (m_Target != null) File.Delete(m_Target + ".partial");
        }

        public void Revert()
        {
            Cancel();
        }

        public void Seek(long dlibMove, int dwOrigin, IntPtr plibNewPosition)
        {
            throw new NotSupportedException();
        }

        public void SetSize(long libNewSize)
        {
            throw new NotSupportedException();
        }

        public void CopyTo(ComTypes.IStream pstm, long cb, IntPtr pcbRead, IntPtr pcbWritten)
        {
            throw new NotSupportedException();
        }

        public void LockRegion(long libOffset, long cb, int dwLockType)
        {
            throw new NotSupportedException();
        }

        public void UnlockRegion(long libOffset, long cb, int dwLockType)
        {
            throw new NotSupportedException();
        }

        public void Stat(out ComTypes.STATSTG pstatstg, int grfStatFlag)
        {
            throw new NotSupportedException();
        }

        public void Clone(out ComTypes.IStream ppstm)
        {
            throw new NotSupportedException();
        }
    }
}
