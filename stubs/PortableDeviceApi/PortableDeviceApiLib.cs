// Stand-in for the Windows Portable Devices interop (PortableDeviceApiLib, PortableDeviceTypesLib):
// only the members that PortableDevices calls, with the interop's names and signatures. It is
// not the Windows API: each folder under the directory named by the PORTABLE_DEVICES_ROOT
// environment variable is one device, named by the folder, with the type written in its
// ".devicetype" file (0 when there is none); the folders and files inside are its objects.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace PortableDeviceApiLib
{
    public struct _tagpropertykey
    {
        public Guid fmtid;
        public uint pid;
    }

    public struct tag_inner_PROPVARIANT
    {
        internal string Value;
    }

    public interface IPortableDeviceValues
    {
        void GetStringValue(ref _tagpropertykey key, out string pValue);
        void GetUnsignedIntegerValue(ref _tagpropertykey key, out uint pValue);
        void GetUnsignedLargeIntegerValue(ref _tagpropertykey key, out ulong pValue);
        void GetGuidValue(ref _tagpropertykey key, out Guid pValue);
        void SetStringValue(ref _tagpropertykey key, string Value);
        void GetValue(ref _tagpropertykey key, out tag_inner_PROPVARIANT pValue);
    }

    public interface PortableDevicePropVariantCollection
    {
        void GetCount(ref uint pcElems);
        void GetAt(uint dwIndex, ref tag_inner_PROPVARIANT pValue);
        void Add(ref tag_inner_PROPVARIANT pValue);
    }

    public interface IPortableDeviceKeyCollection
    {
    }

    public interface IEnumPortableDeviceObjectIDs
    {
        void Next(uint cObjects, out string pObjIDs, ref uint pcFetched);
    }

    public interface IPortableDeviceProperties
    {
        void GetValues(string pszObjectID, IPortableDeviceKeyCollection pKeys, out IPortableDeviceValues ppValues);
    }

    /// <summary>
    /// The streams handed out also implement System.Runtime.InteropServices.ComTypes.IStream, as
    /// the COM objects do.
    /// </summary>
    public interface IStream
    {
    }

    public interface IPortableDeviceResources
    {
        void GetStream(string pszObjectID, ref _tagpropertykey key, uint dwMode, ref uint pdwOptimalBufferSize, out IStream ppStream);
    }

    public interface IPortableDeviceContent
    {
        void EnumObjects(uint dwFlags, string pszParentObjectID, IPortableDeviceValues pFilter, out IEnumPortableDeviceObjectIDs ppenum);
        void Properties(out IPortableDeviceProperties ppProperties);
        void Transfer(out IPortableDeviceResources ppResources);
        void Delete(uint dwOptions, PortableDevicePropVariantCollection pObjectIDs, ref PortableDevicePropVariantCollection ppResults);
    }

    public class PortableDeviceManager
    {
        private string[] m_deviceIDs = new string[0];

        public void RefreshDeviceList()
        {
            string root = Environment.GetEnvironmentVariable("PORTABLE_DEVICES_ROOT");
            m_deviceIDs = String.IsNullOrEmpty(root) || !Directory.Exists(root) ? new string[0] : Directory.GetDirectories(root);
            Array.Sort(m_deviceIDs, StringComparer.Ordinal);
        }

        /// <summary>
        /// With a null array only the count is given; otherwise up to pcPnPDeviceIDs IDs are filled.
        /// </summary>
        public void GetDevices(string[] pPnPDeviceIDs, ref uint pcPnPDeviceIDs)
        {
            if (pPnPDeviceIDs != null)
            {
                pcPnPDeviceIDs = Math.Min(pcPnPDeviceIDs, (uint)m_deviceIDs.Length);
                Array.Copy(m_deviceIDs, pPnPDeviceIDs, (int)pcPnPDeviceIDs);
                return;
            }
            pcPnPDeviceIDs = (uint)m_deviceIDs.Length;
        }
    }

    public class PortableDeviceClass
    {
        private DeviceFolder m_folder;

        public void Open(string pszPnPDeviceID, IPortableDeviceValues pClientInfo)
        {
            if (!Directory.Exists(pszPnPDeviceID))
            {
                throw new COMException("The device is not attached: " + pszPnPDeviceID);
            }
            m_folder = new DeviceFolder(pszPnPDeviceID);
        }

        public void Close()
        {
            m_folder = null;
        }

        public void Content(out IPortableDeviceContent ppContent)
        {
            if (m_folder == null)
            {
                throw new COMException("The device is not open");
            }
            ppContent = m_folder;
        }
    }

    /// <summary>
    /// One device: object "DEVICE" is the folder itself, and every other object ID is a path
    /// relative to it.
    /// </summary>
    internal class DeviceFolder : IPortableDeviceContent, IPortableDeviceProperties, IPortableDeviceResources
    {
        internal static readonly Guid ObjectProperties = new Guid("EF6B490D-5CD8-437A-AFFC-DA8B60EE4A3C");
        internal static readonly Guid DeviceProperties = new Guid("26D4979A-E643-4626-9E2B-736DC0C92FDC");
        private static readonly Guid FolderType = new Guid("27E2E392-A111-48E0-AB0C-E17705A05F85");
        private static readonly Guid GenericFileType = new Guid("0085E0A6-8D34-45D7-BC5C-447E59C73D48");
        private const string TypeFile = ".devicetype";
        private readonly string m_root;

        public DeviceFolder(string i_root)
        {
            m_root = i_root;
        }

        private string PathOf_(string i_objectID)
        {
            return i_objectID == "DEVICE" ? m_root : Path.Combine(m_root, i_objectID);
        }

        public void EnumObjects(uint dwFlags, string pszParentObjectID, IPortableDeviceValues pFilter, out IEnumPortableDeviceObjectIDs ppenum)
        {
            var ids = new List<string>();
            foreach (string path in Directory.GetFileSystemEntries(PathOf_(pszParentObjectID)))
            {
                if (Path.GetFileName(path) != TypeFile)
                {
                    ids.Add(path.Substring(m_root.Length).TrimStart(Path.DirectorySeparatorChar));
                }
            }
            ids.Sort(StringComparer.Ordinal);
            ppenum = new ObjectIDs(ids);
        }

        public void Properties(out IPortableDeviceProperties ppProperties)
        {
            ppProperties = this;
        }

        public void Transfer(out IPortableDeviceResources ppResources)
        {
            ppResources = this;
        }

        public void GetValues(string pszObjectID, IPortableDeviceKeyCollection pKeys, out IPortableDeviceValues ppValues)
        {
            var values = new PortableDeviceTypesLib.PortableDeviceValues();
            string path = PathOf_(pszObjectID);
            values.Set(ObjectProperties, 2, pszObjectID);
            values.Set(ObjectProperties, 4, Path.GetFileName(path));
            if (pszObjectID == "DEVICE")
            {
                string typeFile = Path.Combine(path, TypeFile);
                values.Set(DeviceProperties, 12, Path.GetFileName(path));
                values.Set(DeviceProperties, 15, File.Exists(typeFile) ? uint.Parse(File.ReadAllText(typeFile).Trim()) : 0u);
            }
            else if (Directory.Exists(path))
            {
                values.Set(ObjectProperties, 7, FolderType);
            }
            else
            {
                var info = new FileInfo(path);
                values.Set(ObjectProperties, 7, GenericFileType);
                values.Set(ObjectProperties, 11, (ulong)info.Length);
                values.Set(ObjectProperties, 12, info.Name);
                values.Set(ObjectProperties, 19, info.LastWriteTime.ToString("yyyy/MM/dd:HH:mm:ss.fff"));
            }
            ppValues = values;
        }

        public void GetStream(string pszObjectID, ref _tagpropertykey key, uint dwMode, ref uint pdwOptimalBufferSize, out IStream ppStream)
        {
            pdwOptimalBufferSize = 65536;
            ppStream = new FileReadStream(File.OpenRead(PathOf_(pszObjectID)));
        }

        public void Delete(uint dwOptions, PortableDevicePropVariantCollection pObjectIDs, ref PortableDevicePropVariantCollection ppResults)
        {
            uint count = 0;
            pObjectIDs.GetCount(ref count);
            for (uint i = 0; i < count; i++)
            {
                var id = new tag_inner_PROPVARIANT();
                pObjectIDs.GetAt(i, ref id);
                string path = PathOf_(id.Value);
                if (!File.Exists(path))
                {
                    throw new COMException("No such object: " + id.Value);
                }
                File.Delete(path);
            }
        }
    }

    internal class ObjectIDs : IEnumPortableDeviceObjectIDs
    {
        private readonly List<string> m_ids;
        private int m_next;

        public ObjectIDs(List<string> i_ids)
        {
            m_ids = i_ids;
        }

        public void Next(uint cObjects, out string pObjIDs, ref uint pcFetched)
        {
            pObjIDs = null;
            pcFetched = 0;
            if (m_next < m_ids.Count)
            {
                pObjIDs = m_ids[m_next++];
                pcFetched = 1;
            }
        }
    }

    /// <summary>
    /// Only Read is served; the file closes when a read reaches its end.
    /// </summary>
    internal class FileReadStream : IStream, System.Runtime.InteropServices.ComTypes.IStream
    {
        private readonly FileStream m_file;

        public FileReadStream(FileStream i_file)
        {
            m_file = i_file;
        }

        public void Read(byte[] pv, int cb, IntPtr pcbRead)
        {
            int read = m_file.Read(pv, 0, cb);
            if (read == 0)
            {
                m_file.Dispose();
            }
            if (pcbRead != IntPtr.Zero)
            {
                Marshal.WriteInt32(pcbRead, read);
            }
        }

        public void Write(byte[] pv, int cb, IntPtr pcbWritten) { throw new NotSupportedException(); }
        public void Seek(long dlibMove, int dwOrigin, IntPtr plibNewPosition) { throw new NotSupportedException(); }
        public void SetSize(long libNewSize) { throw new NotSupportedException(); }
        public void CopyTo(System.Runtime.InteropServices.ComTypes.IStream pstm, long cb, IntPtr pcbRead, IntPtr pcbWritten) { throw new NotSupportedException(); }
        public void Commit(int grfCommitFlags) { throw new NotSupportedException(); }
        public void Revert() { throw new NotSupportedException(); }
        public void LockRegion(long libOffset, long cb, int dwLockType) { throw new NotSupportedException(); }
        public void UnlockRegion(long libOffset, long cb, int dwLockType) { throw new NotSupportedException(); }
        public void Stat(out System.Runtime.InteropServices.ComTypes.STATSTG pstatstg, int grfStatFlag) { throw new NotSupportedException(); }
        public void Clone(out System.Runtime.InteropServices.ComTypes.IStream ppstm) { throw new NotSupportedException(); }
    }
}

namespace PortableDeviceTypesLib
{
    using PortableDeviceApiLib;

    public class PortableDeviceValues : IPortableDeviceValues
    {
        private readonly Dictionary<string, object> m_values = new Dictionary<string, object>();

        internal void Set(Guid i_fmtid, uint i_pid, object i_value)
        {
            m_values[i_fmtid + "/" + i_pid] = i_value;
        }

        private T Get_<T>(_tagpropertykey key)
        {
            object value;
            if (!m_values.TryGetValue(key.fmtid + "/" + key.pid, out value))
            {
                throw new COMException("Element not found", unchecked((int)0x80070490));
            }
            return (T)value;
        }

        public void GetStringValue(ref _tagpropertykey key, out string pValue) { pValue = Get_<string>(key); }
        public void GetUnsignedIntegerValue(ref _tagpropertykey key, out uint pValue) { pValue = Get_<uint>(key); }
        public void GetUnsignedLargeIntegerValue(ref _tagpropertykey key, out ulong pValue) { pValue = Get_<ulong>(key); }
        public void GetGuidValue(ref _tagpropertykey key, out Guid pValue) { pValue = Get_<Guid>(key); }
        public void SetStringValue(ref _tagpropertykey key, string Value) { Set(key.fmtid, key.pid, Value); }
        public void GetValue(ref _tagpropertykey key, out tag_inner_PROPVARIANT pValue) { pValue = new tag_inner_PROPVARIANT { Value = Get_<string>(key) }; }
    }

    public class PortableDevicePropVariantCollection : PortableDeviceApiLib.PortableDevicePropVariantCollection
    {
        private readonly List<tag_inner_PROPVARIANT> m_items = new List<tag_inner_PROPVARIANT>();

        public void GetCount(ref uint pcElems) { pcElems = (uint)m_items.Count; }
        public void GetAt(uint dwIndex, ref tag_inner_PROPVARIANT pValue) { pValue = m_items[(int)dwIndex]; }
        public void Add(ref tag_inner_PROPVARIANT pValue) { m_items.Add(pValue); }
    }
}
