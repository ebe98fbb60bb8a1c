/*
 * Lists the files on connected portable devices and downloads or deletes them. FetchDevices
 * refreshes the device collection and rebuilds the info list, connecting each device only while
 * its properties are read. GetItems walks that list, so FetchDevices must run first or nothing is
 * found. ConnectAll and DisconnectAll keep a separate dictionary of connected devices, keyed by
 * id, that GetDevice reads. Copy and Delete report success as a bool and print any exception to
 * the console.
 */
using PortableDeviceApiLib;
using PortableDeviceTypesLib;
using System;
using System.Collections.Generic;

namespace PortableDevices
{
    public class WPDDrive
    {
        private bool m_isConnectedAll;
        private PortableDeviceCollection m_collection;
        private List<WpdDeviceInfo> m_wpdDeviceInfoList;
        Dictionary<string,PortableDevice> TheDeviceDic = new Dictionary<string,PortableDevice>();

		public WPDDrive()
		{
			// 事前にデバイス情報を作成しておく
			m_collection = new PortableDeviceCollection();
			m_wpdDeviceInfoList = new List<WpdDeviceInfo> ();
		}

		public void ConnectAll()
		{
			// The flag makes repeated calls do nothing until DisconnectAll runs; a duplicate
			// DeviceId would make Add throw.
			if( m_isConnectedAll ) return;
			TheDeviceDic.Clear ();

			m_collection.Refresh();
			foreach (PortableDevice device in m_collection)
			{
				device.Connect();
				TheDeviceDic.Add( device.DeviceId, device );
			}

			m_isConnectedAll = true;
		}

		public void DisconnectAll()
		{
			if( !m_isConnectedAll ) return;
			foreach (KeyValuePair< string, PortableDevice> device in TheDeviceDic)
			{
				device.Value.Disconnect();
			}
			TheDeviceDic.Clear ();

			m_isConnectedAll = false;
		}

		public PortableDevice GetDevice( string deviceID )
		{
			PortableDevice device = null;
			// Unknown ids give null, as does every id before ConnectAll or after DisconnectAll.
			if ( TheDeviceDic.TryGetValue ( deviceID, out device ) ) {
				return device;
			}

			return null;
		}

		public void FetchDevices()
		{
			m_collection.Refresh();

			m_wpdDeviceInfoList.Clear();

			foreach (PortableDevice device in m_collection)
			{
				device.Connect();
				Console.WriteLine("\nDEVICE " + device.DeviceId);
				Console.WriteLine("FriendlyName=" + device.FriendlyName);
				Console.WriteLine("Type=" + device.DeviceType);
                
                bool isWpdDeviceRegist = false;
                // A type 0 device is kept only if its name starts with the fixed prefix; any other
                // type, or type 0 with a null name, is kept.
                if( device.DeviceType == 0 && device.FriendlyName != null ) {
                    isWpdDeviceRegist = device.FriendlyName.StartsWith("Apple");
                } else {
                    isWpdDeviceRegist = true;
                }
                
                if( isWpdDeviceRegist ) {

    				WpdDeviceInfo item = new WpdDeviceInfo {
    					Device = device,
    					Name = device.FriendlyName,
    					ID = device.DeviceId,
    					DeviceType = device.DeviceType,
    				};
    				m_wpdDeviceInfoList.Add (item);
                }
                // The stored Device is left disconnected here; GetItems reconnects it for each
                // listing.
                device.Disconnect();
			}
		}

		public List<WpdDeviceInfo> WpdDeviceInfoList { get { return m_wpdDeviceInfoList; } }

		public List<WpdItem> GetItems( System.Threading.CancellationToken cancelToken, string i_deviceID, IProgress<PortableDevice.ProgressReport> progress, List<string> ignorePaths )
		{
			List<WpdItem> devices = new List<WpdItem>();
			foreach ( WpdDeviceInfo w in m_wpdDeviceInfoList ) {
				// A null id selects every listed device, and their items all go into one list.
				if (w.ID == i_deviceID || i_deviceID == null) {
					w.Device.Connect ();
					try {
						w.Device.GetContents2 ( w, devices, progress, cancelToken, ignorePaths );
					} finally {
						w.Device.Disconnect ();
					}
				}
			}
			return devices;
	    }

        public bool Delete( PortableDevice i_device, WpdItem src )
        {
            bool ret = false;

            try {
                // The item's ID and OriginalFileName identify the file on the device.
                PortableDeviceFile pwFile = new PortableDeviceFile(src.ID, src.OriginalFileName);
                i_device.DeleteFile( pwFile );
                ret = true;
            }
		    catch (Exception ex)
		    {
			    Console.WriteLine(ex.Message);
            }

            return ret;
        }

		public bool Copy( PortableDevice i_device, WpdItem src, string dst )
		{
			bool ret = false;

			try {
				PortableDeviceFile pwFile = new PortableDeviceFile(src.ID, src.OriginalFileName);

				i_device.DownloadFile( pwFile, dst );

				// ファイルの更新日時を復旧
				System.IO.File.SetLastWriteTime( dst, src.Date );

				ret = true;
			}
			catch (Exception ex)
			{
				Console.WriteLine(ex.Message);
			}

			// Success needs both no exception and a file at dst: true & false gives false.
			ret &= System.IO.File.Exists ( dst );
			return ret;
		}
    }

    public class WpdDeviceInfo
    {
        public PortableDevice Device { get; set; }
        public string ID;
        public string Name { get; set; }
        public int DeviceType { get; set; }
    }

    /// <summary>
    /// Copy reads ID, OriginalFileName and Date from this.
    /// </summary>
    public class WpdItem
    {
		public string FileName { get; set; }
		public string OriginalFileName { get; set; }
        public string Extensiton { get; set; }
		public string DeviceID { get; set; }
        public string ID { get; set; }
		public string DeviceFriendlyName { get; set; }
		public int Size { get; set; }
		public DateTime Date { get; set; }
    }
}
