/*
 * Runs WPDDrive's calls in the order they need. FetchDevices fills WpdDeviceInfoList before
 * anything is listed, GetItems then gathers items across every device, and a copy needs a
 * connected device looked up by the item's DeviceID.
 */
using System;
using System.IO;
using System.Threading;
using PortableDevices;

// Lists the devices and their items, then copies the first item into the folder given.
var drive = new WPDDrive();
drive.FetchDevices();
Console.WriteLine();
foreach (var info in drive.WpdDeviceInfoList)
{
    Console.WriteLine("registered: " + info.Name + " type " + info.DeviceType);
}

var items = drive.GetItems(CancellationToken.None, null, null, null);
foreach (var item in items)
{
    Console.WriteLine(item.DeviceFriendlyName + ": " + item.OriginalFileName + " " + item.Size + " bytes " + item.Date);
}

// Nothing is copied when no folder argument is given or no item was found.
if (items.Count > 0 && args.Length > 0)
{
    // The devices stay connected only for the copy and are disconnected right after it.
    drive.ConnectAll();
    string target = Path.Combine(args[0], items[0].OriginalFileName);
    bool copied = drive.Copy(drive.GetDevice(items[0].DeviceID), items[0], target);
    drive.DisconnectAll();
    Console.WriteLine((copied ? "copied to " : "not copied: ") + target);
}
