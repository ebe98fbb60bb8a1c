/*
 * Wraps one portable device, known by its id, over the WPD COM interfaces. Connect opens it, keeps
 * its content and properties interfaces, and reads its name and type. Every other method works
 * through those interfaces, so each one needs Connect first. GetContents2 walks the object tree
 * recursively into WpdItems, DownloadFile streams a file's data to disk, and DeleteFile removes an
 * object. Disconnect closes the device and drops the interfaces.
 */
using PortableDeviceApiLib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace PortableDevices
{
    /// <summary>
    /// One device. FriendlyName and DeviceType are read when it connects.
    /// </summary>
    public class PortableDevice
    {
        private static readonly Guid ObjectProperties = new Guid("EF6B490D-5CD8-437A-AFFC-DA8B60EE4A3C");
        private static readonly Guid DeviceProperties = new Guid("26D4979A-E643-4626-9E2B-736DC0C92FDC");
        /// <summary>
        /// These content types mark containers, which the walk enters instead of listing as files.
        /// </summary>
        private static readonly Guid FolderType = new Guid("27E2E392-A111-48E0-AB0C-E17705A05F85");
        private static readonly Guid FunctionalObjectType = new Guid("99ED0160-17FF-4C44-9D98-1D7A6F941921");
        /// <summary>
        /// The keys are static but not readonly because the COM calls take them by ref, and C#
        /// allows no readonly field to be passed by ref outside a constructor.
        /// </summary>
        private static _tagpropertykey ObjectId = new _tagpropertykey { fmtid = ObjectProperties, pid = 2 };
        private static _tagpropertykey ObjectName = new _tagpropertykey { fmtid = ObjectProperties, pid = 4 };
        private static _tagpropertykey ObjectContentType = new _tagpropertykey { fmtid = ObjectProperties, pid = 7 };
        private static _tagpropertykey ObjectSize = new _tagpropertykey { fmtid = ObjectProperties, pid = 11 };
        private static _tagpropertykey ObjectOriginalFileName = new _tagpropertykey { fmtid = ObjectProperties, pid = 12 };
        private static _tagpropertykey ObjectDateModified = new _tagpropertykey { fmtid = ObjectProperties, pid = 19 };
        private static _tagpropertykey DeviceFriendlyName = new _tagpropertykey { fmtid = DeviceProperties, pid = 12 };
        private static _tagpropertykey DeviceTypeKey = new _tagpropertykey { fmtid = DeviceProperties, pid = 15 };
        /// <summary>
        /// DownloadFile uses this key to name the stream that holds a file's data.
        /// </summary>
        private static _tagpropertykey ResourceDefault = new _tagpropertykey { fmtid = new Guid("E81E79BE-34F0-41BF-B53F-F1A06AE87842"), pid = 0 };

        /// <summary>
        /// One COM object per instance, opened by Connect and closed by Disconnect, and reused if
        /// the device is connected again.
        /// </summary>
        private readonly PortableDeviceClass m_device = new PortableDeviceClass();
        private bool m_isConnected;
        // Taken once a connection, not once an object.
        private IPortableDeviceContent m_content;
        /// <summary>
        /// Every read of object values goes through this, so those reads need a connection.
        /// </summary>
        private IPortableDeviceProperties m_properties;

        public PortableDevice(string deviceId)
        {
            DeviceId = deviceId;
        }

        public string DeviceId { get; private set; }
        public string FriendlyName { get; private set; }
        public int DeviceType { get; private set; }

        /// <summary>
        /// What GetContents2 has found so far: the item count and the folder being read.
        /// </summary>
        public class ProgressReport
        {
            /// <summary>
            /// Count is the number of items found before the folder in Path is entered.
            /// </summary>
            public int Count { get; set; }
            public string Path { get; set; }
        }

        /// <summary>
        /// Does nothing while connected.
        /// </summary>
        public void Connect()
        {
            if (m_isConnected) return;

            // Open takes a client-information values object, which is passed here empty.
            var clientInfo = (IPortableDeviceValues)new PortableDeviceTypesLib.PortableDeviceValues();
            m_device.Open(DeviceId, clientInfo);
            // The flag is set as soon as Open succeeds, so if a later step throws, Disconnect
            // still closes the device.
            m_isConnected = true;
            m_device.Content(out m_content);
            m_content.Properties(out m_properties);

            // "DEVICE" is the root object of the device's tree and carries its name and type. The
            // walk in GetContents2 starts from it too.
            IPortableDeviceValues values = GetValues_("DEVICE");
            string name;
            values.GetStringValue(ref DeviceFriendlyName, out name);
            FriendlyName = name;
            uint type;
            values.GetUnsignedIntegerValue(ref DeviceTypeKey, out type);
            DeviceType = (int)type;
        }

        public void Disconnect()
        {
            if (!m_isConnected) return;
            m_device.Close();
            m_isConnected = false;
            // Cleared so that a later Connect takes fresh interfaces from its own session.
            m_content = null;
            m_properties = null;
        }

        private IPortableDeviceValues GetValues_(string i_objectId)
        {
            IPortableDeviceValues values;
            // A null key list fetches every property of the object, so one call serves all the
            // reads that follow.
            m_properties.GetValues(i_objectId, null, out values);
            return values;
        }

        /// <summary>
        /// Adds every file of the device to o_items, walking its folders from the device object
        /// down. A folder whose path ("Storage\DCIM", names from the top, compared ignoring case)
        /// is in i_ignorePaths is not entered. A cancel stops the walk, keeping what was found.
        /// </summary>
        public void GetContents2(WpdDeviceInfo i_info, List<WpdItem> o_items, IProgress<ProgressReport> i_progress, CancellationToken i_cancelToken, List<string> i_ignorePaths)
        {
            GetContents_(i_info, "DEVICE", "", o_items, i_progress, i_cancelToken, i_ignorePaths);
        }

        private void GetContents_(WpdDeviceInfo i_info, string i_parentId, string i_parentPath, List<WpdItem> o_items, IProgress<ProgressReport> i_progress, CancellationToken i_cancelToken, List<string> i_ignorePaths)
        {
            IEnumPortableDeviceObjectIDs objectIds;
            // Enumerates only the direct children of the parent; the recursion below reaches
            // deeper levels.
            m_content.EnumObjects(0, i_parentId, null, out objectIds);

            uint fetched = 0;
            // Next is asked for one id at a time, and fetched comes back 0 at the end.
            do
            {
                // A cancel is checked before each child. Each recursive call returns into its
                // parent's loop, which checks again, so the whole walk unwinds.
                if (i_cancelToken.IsCancellationRequested) return;

                string objectId;
                objectIds.Next(1, out objectId, ref fetched);
                if (fetched == 0) break;

                IPortableDeviceValues values = GetValues_(objectId);
                string name;
                values.GetStringValue(ref ObjectName, out name);
                Guid contentType;
                values.GetGuidValue(ref ObjectContentType, out contentType);

                if (contentType == FolderType || contentType == FunctionalObjectType)
                {
                    // Children of the root have no parent path, so a storage "Storage" with a
                    // folder "DCIM" inside gives "Storage" and then "Storage\DCIM".
                    string path = i_parentPath.Length == 0 ? name : i_parentPath + "\\" + name;
                    // Only whole paths match. Ignoring "Storage" skips its whole subtree, but a
                    // bare "DCIM" matches no folder below the top level.
                    if (i_ignorePaths != null && i_ignorePaths.Exists(p => p.Equals(path, StringComparison.OrdinalIgnoreCase)))
                    {
                        continue;
                    }
                    if (i_progress != null)
                    {
                        // The report is sent before the folder is descended, with the count found
                        // so far.
                        i_progress.Report(new ProgressReport { Count = o_items.Count, Path = path });
                    }
                    GetContents_(i_info, objectId, path, o_items, i_progress, i_cancelToken, i_ignorePaths);
                    // Containers are never added as items themselves.
                    continue;
                }

                string originalName;
                values.GetStringValue(ref ObjectOriginalFileName, out originalName);
                ulong size;
                values.GetUnsignedLargeIntegerValue(ref ObjectSize, out size);
                string date;
                values.GetStringValue(ref ObjectDateModified, out date);

                // The name parts come from the original file name, not the object name:
                // "IMG_0001.JPG" gives FileName "IMG_0001" and Extensiton "JPG".
                // DeviceFriendlyName comes from the caller's info, not from FriendlyName.
                o_items.Add(new WpdItem
                {
                    FileName = Path.GetFileNameWithoutExtension(originalName),
                    OriginalFileName = originalName,
                    Extensiton = Path.GetExtension(originalName).TrimStart('.'),
                    DeviceID = DeviceId,
                    ID = objectId,
                    DeviceFriendlyName = i_info.Name,
                    Size = (int)size,
                    Date = ParseDate_(date),
                });
            } while (fetched > 0);
        }

        // Devices give dates as "2024/05/01:10:20:30.000" in local time, or in the local form.
        private static DateTime ParseDate_(string i_date)
        {
            DateTime date;
            // The exact device form is tried first. The fallback uses the current culture, since
            // the provider is null.
            if (DateTime.TryParseExact(i_date, "yyyy/MM/dd:HH:mm:ss.fff", null, System.Globalization.DateTimeStyles.None, out date)
                || DateTime.TryParse(i_date, out date))
            {
                return date;
            }
            // A date that can't be parsed, null included, becomes MinValue instead of an
            // exception.
            return DateTime.MinValue;
        }

        public void DeleteFile(PortableDeviceFile file)
        {
            var values = (IPortableDeviceValues)new PortableDeviceTypesLib.PortableDeviceValues();
            // The id is set as a string and read back as a PROPVARIANT, the form that the delete
            // collection holds.
            values.SetStringValue(ref ObjectId, file.Id);
            tag_inner_PROPVARIANT variant;
            values.GetValue(ref ObjectId, out variant);

            var objectIds = (PortableDevicePropVariantCollection)new PortableDeviceTypesLib.PortableDevicePropVariantCollection();
            objectIds.Add(ref variant);
            PortableDevicePropVariantCollection results = null;
            // Flags are 0 and results stays null, so no per-object results are asked for.
            m_content.Delete(0, objectIds, ref results);
        }

        /// <summary>
        /// Writes the file's default resource to i_path, replacing any file there.
        /// </summary>
        public void DownloadFile(PortableDeviceFile file, string i_path)
        {
            IPortableDeviceResources resources;
            m_content.Transfer(out resources);

            PortableDeviceApiLib.IStream wpdStream;
            uint optimalTransferSize = 0;
            // The device fills optimalTransferSize with its preferred chunk size.
            resources.GetStream(file.Id, ref ResourceDefault, 0, ref optimalTransferSize, out wpdStream);
            var sourceStream = (System.Runtime.InteropServices.ComTypes.IStream)wpdStream;

            // A chunk size of 262144 from the device gives a buffer of that size, and a size of 0
            // gives 4096 bytes.
            var buffer = new byte[Math.Max(optimalTransferSize, 4096u)];
            // The COM Read writes its byte count into unmanaged memory. That memory is allocated
            // once for the whole loop and freed in finally.
            IntPtr readCount = Marshal.AllocCoTaskMem(sizeof(int));
            try
            {
                using (var target = new FileStream(i_path, FileMode.Create, FileAccess.Write))
                {
                    int read;
                    do
                    {
                        // The loop ends only on a zero-byte read, so a short read in the middle of
                        // the stream does not stop it early.
                        sourceStream.Read(buffer, buffer.Length, readCount);
                        read = Marshal.ReadInt32(readCount);
                        target.Write(buffer, 0, read);
                    } while (read > 0);
                }
            }
            finally
            {
                Marshal.FreeCoTaskMem(readCount);
            }
        }
    }
}
