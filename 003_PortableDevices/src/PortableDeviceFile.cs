namespace PortableDevices
{
    /// <summary>
    /// A file object on a device, named by its object ID.
    /// </summary>
    public class PortableDeviceFile
    {
        public PortableDeviceFile(string id, string name)
        {
            Id = id;
            Name = name;
        }

        public string Id { get; private set; }
        public string Name { get; private set; }
    }
}
