/*
 * Tests WPDDrive against device folders. PORTABLE_DEVICES_ROOT points at a fresh folder for each
 * test, each subfolder there is one device, its .devicetype file holds the device type number, and
 * the files below it are the device's content. FetchDevices builds the list that Id_ and GetItems
 * use. GetDevice returns a device only between ConnectAll and DisconnectAll, and Copy and Delete
 * take that connected device. The environment variable is process-wide, so these tests depend on
 * parallelization being off.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using PortableDevices;
using Xunit;

namespace Obreno.Tests
{
    /// <summary>
    /// WPDDrive over the device stand-in: each folder under PORTABLE_DEVICES_ROOT is a device.
    /// </summary>
    public class PortableDevicesTests
    {
        /// <summary>
        /// A field initializer runs for each test instance, so every test gets its own empty root.
        /// </summary>
        private readonly string m_root = TestFolders.New("devices");

        public PortableDevicesTests()
        {
            Environment.SetEnvironmentVariable("PORTABLE_DEVICES_ROOT", m_root);
            // The three devices are two of type 0 and one of type 1. Only the first type-0 folder
            // passes FetchDevices' filter.
            AddDevice_("Apple iPhone", 0, @"Internal Storage/DCIM/100APPLE/IMG_0001.JPG", @"Internal Storage/DCIM/101APPLE/IMG_0101.JPG");
            AddDevice_("Generic Hub", 0, "DATA.BIN");
            AddDevice_("Sony Camera", 1, "DCIM/DSC00001.ARW");
        }

        /// <summary>
        /// Writes the type file and then each file. Each file's content is "data of " plus its
        /// relative path and its write time is a fixed moment, which GetItems reports as Size and
        /// Date.
        /// </summary>
        private void AddDevice_(string i_name, int i_type, params string[] i_files)
        {
            string dir = Path.Combine(m_root, i_name);
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, ".devicetype"), i_type.ToString());
            foreach (string file in i_files)
            {
                string path = Path.Combine(dir, file);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, "data of " + file);
                File.SetLastWriteTime(path, new DateTime(2024, 5, 1, 10, 20, 30));
            }
        }

        /// <summary>
        /// Looks up a listed device's ID by its name. Single throws if the name is missing or
        /// appears twice.
        /// </summary>
        private static string Id_(WPDDrive drive, string i_name)
        {
            return drive.WpdDeviceInfoList.Single(d => d.Name == i_name).ID;
        }

        [Fact]
        public void FetchDevices_KeepsType0OnlyForApple()
        {
            var drive = new WPDDrive();
            drive.FetchDevices();

            // The second type-0 folder is dropped, and the others keep their folder order.
            Assert.Equal(new[] { "Apple iPhone", "Sony Camera" }, drive.WpdDeviceInfoList.Select(d => d.Name));
            Assert.Equal(new[] { 0, 1 }, drive.WpdDeviceInfoList.Select(d => d.DeviceType));

            Directory.Delete(Path.Combine(m_root, "Sony Camera"), true);
            // A second fetch rebuilds the list from the folders rather than adding to it.
            drive.FetchDevices();
            Assert.Equal(new[] { "Apple iPhone" }, drive.WpdDeviceInfoList.Select(d => d.Name));
        }

        [Fact]
        public void GetDevice_IsNullUntilConnectAllAndAfterDisconnectAll()
        {
            var drive = new WPDDrive();
            drive.FetchDevices();
            string id = Id_(drive, "Sony Camera");
            // Listing does not connect, so an ID known from FetchDevices still has no device.
            Assert.Null(drive.GetDevice(id));

            drive.ConnectAll();
            // Calling ConnectAll twice in a row does not break the lookups below.
            drive.ConnectAll();
            Assert.Equal("Sony Camera", drive.GetDevice(id).FriendlyName);
            // Device IDs are the device folders' full paths. After connecting, all three folders
            // have devices, including the one FetchDevices filtered out.
            Assert.Equal(3, new[] { "Apple iPhone", "Generic Hub", "Sony Camera" }.Count(n => drive.GetDevice(Path.Combine(m_root, n)) != null));

            drive.DisconnectAll();
            Assert.Null(drive.GetDevice(id));
        }

        [Fact]
        public void GetItems_OneDeviceAllDevicesIgnoredPathsProgressAndCancel()
        {
            var drive = new WPDDrive();
            drive.FetchDevices();

            // The progress and ignore-list arguments may be null.
            var one = drive.GetItems(CancellationToken.None, Id_(drive, "Sony Camera"), null, null);
            var item = Assert.Single(one);
            Assert.Equal("DSC00001", item.FileName);
            // FileName has no extension, OriginalFileName is the full name, the extension has no
            // dot, and Size is the file's length.
            Assert.Equal("DSC00001.ARW", item.OriginalFileName);
            Assert.Equal("ARW", item.Extensiton);
            Assert.Equal("Sony Camera", item.DeviceFriendlyName);
            Assert.Equal(new DateTime(2024, 5, 1, 10, 20, 30), item.Date);
            Assert.Equal("data of DCIM/DSC00001.ARW".Length, item.Size);

            var reports = new List<PortableDevice.ProgressReport>();
            // A null device ID lists every fetched device in turn. The filtered-out device's
            // DATA.BIN therefore never appears.
            var all = drive.GetItems(CancellationToken.None, null, new SynchronousProgress(reports.Add), null);
            Assert.Equal(new[] { "IMG_0001.JPG", "IMG_0101.JPG", "DSC00001.ARW" }, all.Select(i => i.OriginalFileName));
            // Reports give the folder path inside the device, with backslashes, and the number of
            // files found in that folder.
            Assert.Contains(reports, r => r.Path == @"Internal Storage\DCIM\101APPLE" && r.Count == 1);

            // Ignored paths match regardless of case, here "internal storage" against the folder
            // "Internal Storage", and drop that folder's files.
            var ignored = drive.GetItems(CancellationToken.None, null, null, new List<string> { @"internal storage\DCIM\101APPLE" });
            Assert.Equal(new[] { "IMG_0001.JPG", "DSC00001.ARW" }, ignored.Select(i => i.OriginalFileName));

            // A token that is already cancelled gives an empty list, not an exception.
            Assert.Empty(drive.GetItems(new CancellationToken(true), null, null, null));
        }

        [Fact]
        public void Copy_WritesTheFileWithItsDate()
        {
            var drive = new WPDDrive();
            drive.FetchDevices();
            // Listing works without a connection, but Copy needs the connected device that
            // GetDevice returns.
            var item = drive.GetItems(CancellationToken.None, Id_(drive, "Apple iPhone"), null, null)[0];
            drive.ConnectAll();
            string target = Path.Combine(TestFolders.New("copy"), "IMG_0001.JPG");

            Assert.True(drive.Copy(drive.GetDevice(item.DeviceID), item, target));
            Assert.Equal("data of Internal Storage/DCIM/100APPLE/IMG_0001.JPG", File.ReadAllText(target));
            // The copy's write time is set to the item's Date.
            Assert.Equal(item.Date, File.GetLastWriteTime(target));

            // An item's ID is its path inside the device with forward slashes. Pointing it at a
            // file that is not there makes Copy return false.
            item.ID = "Internal Storage/DCIM/100APPLE/GONE.JPG";
            Assert.False(drive.Copy(drive.GetDevice(item.DeviceID), item, Path.Combine(Path.GetDirectoryName(target), "GONE.JPG")));
        }

        [Fact]
        public void Delete_RemovesTheFileOnce()
        {
            var drive = new WPDDrive();
            drive.FetchDevices();
            var item = drive.GetItems(CancellationToken.None, Id_(drive, "Sony Camera"), null, null)[0];
            drive.ConnectAll();

            Assert.True(drive.Delete(drive.GetDevice(item.DeviceID), item));
            Assert.False(File.Exists(Path.Combine(m_root, "Sony Camera", "DCIM", "DSC00001.ARW")));
            // The file is already gone, so the second delete reports false.
            Assert.False(drive.Delete(drive.GetDevice(item.DeviceID), item));
        }

        /// <summary>
        /// Progress&lt;T&gt; posts reports through the captured context, so they could arrive after
        /// GetItems returns. This class calls the action on the reporting thread instead, so the
        /// list is complete when it is checked.
        /// </summary>
        private class SynchronousProgress : IProgress<PortableDevice.ProgressReport>
        {
            private readonly Action<PortableDevice.ProgressReport> m_report;
            public SynchronousProgress(Action<PortableDevice.ProgressReport> i_report) { m_report = i_report; }
            public void Report(PortableDevice.ProgressReport value) { m_report(value); }
        }
    }
}
