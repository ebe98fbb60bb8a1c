using PortableDeviceApiLib;
using System.Collections.ObjectModel;

namespace PortableDevices
{
    /// <summary>
    /// The devices attached now, as of the last Refresh; none is connected.
    /// </summary>
    public class PortableDeviceCollection : Collection<PortableDevice>
    {
        private readonly PortableDeviceManager m_deviceManager = new PortableDeviceManager();

        public void Refresh()
        {
            m_deviceManager.RefreshDeviceList();
            Clear();

            // The first call only counts the devices.
            uint count = 0;
            m_deviceManager.GetDevices(null, ref count);
            if (count == 0) return;

            var deviceIds = new string[count];
            m_deviceManager.GetDevices(deviceIds, ref count);
            for (uint i = 0; i < count; i++)
            {
                Add(new PortableDevice(deviceIds[i]));
            }
        }
    }
}
