/*
 * Runs a transfer end to end. ListCard or ListDevice builds items whose output names come from
 * each rule's Outname macros, then Transfer copies the checked items and records them in the
 * history. Later listings use that history to leave copied files out and to list a changed file
 * again. Each test starts with no history file. The last test adds a GPX file to the card, which
 * geotags the photo and names the track.
 */
using System;
using System.IO;
using System.Linq;
using PortableDevices;
using Xunit;

namespace Obreno.Tests
{
    /// <summary>
    /// What a tile's Transfer runs: the listing for the confirmation window, then Start.
    /// </summary>
    public class TransferTests
    {
        private static readonly DateTime Taken = new DateTime(2024, 5, 1, 10, 20, 30);

        public TransferTests()
        {
            // Each test starts with an empty history.
            File.Delete(Logdb.DbFileName);
        }

        [Fact]
        public void CardTransfer_CopiesCheckedItemsToTheirRulesNamesAndRecordsThem()
        {
            string output = TestFolders.New("out");
            // With the taken time 2024-05-01 10:20:30, this Outname gives jpeg/2024/0501_102030
            // plus the source extension.
            var model = TestModel.New("JPG", Path.Combine(output, "jpeg", "%Y", "%m%d_%H%M%S"));
            // For this card file %k expands to nothing, which gives the name raw/_102030.ARW.
            model.Copiers.Add(new CopierViewModel { ParentViewModel = model, IsCopyEnable = true, ExtensionsText = "ARW", Outname = Path.Combine(output, "raw", "%k_%H%M%S") });
            string card = TestModel.Card(Taken, "DCIM/100/IMG_0001.JPG", "DCIM/100/DSC_0003.ARW", "DCIM/100/MEMO.TXT", "DCIM/101/IMG_0002.JPG");
            // A minute later gives this file its own name, 0501_102130, so the two JPGs do not
            // collide.
            File.SetLastWriteTime(card + "DCIM/101/IMG_0002.JPG", Taken.AddMinutes(1));

            var items = model.ListCard(card, new GPSTracks());
            // MEMO.TXT matches no rule and is not listed.
            Assert.Equal(new[] { "DSC_0003.ARW", "IMG_0001.JPG", "IMG_0002.JPG" }, items.Select(i => Path.GetFileName(i.FullFileName)));
            Assert.Equal(new[] { "raw/_102030.ARW", "jpeg/2024/0501_102030.JPG", "jpeg/2024/0501_102130.JPG" },
                         items.Select(i => Path.GetRelativePath(output, Assert.Single(i.OutputFileItems).Name)));
            Assert.Equal(Taken, items[0].Date);

            items[2].IsChecked = false;
            // The unchecked item is skipped, so only two files are copied.
            Assert.Equal(2, model.Transfer(items, null));
            Assert.Equal("content of DCIM/100/IMG_0001.JPG", File.ReadAllText(items[1].OutputFileItems[0].Name));
            // repActualyOutName holds the names actually written, which here equal the planned
            // ones.
            Assert.Equal(items[0].OutputFileItems[0].Name, Assert.Single(items[0].repActualyOutName));
            Assert.True(items[0].CopyOK);
            Assert.False(File.Exists(items[2].OutputFileItems[0].Name));

            // Copied files are left out next time; an existing name is not overwritten.
            var next = model.ListCard(card, new GPSTracks());
            // The unchecked file was never recorded, so it is the only one listed again.
            Assert.Equal("IMG_0002.JPG", Path.GetFileName(Assert.Single(next).FullFileName));
            File.AppendAllText(card + "DCIM/100/IMG_0001.JPG", ", edited");
            // The content grows while the date is set back, so only the size differs from the
            // recorded file.
            File.SetLastWriteTime(card + "DCIM/100/IMG_0001.JPG", Taken);
            var changed = model.ListCard(card, new GPSTracks()).Single(i => i.FullFileName.EndsWith("IMG_0001.JPG"));
            Assert.Equal(1, model.Transfer(new[] { changed }.ToList(), null));
            // The planned name already exists, so the copy gets "_1" before its extension instead
            // of overwriting.
            Assert.Equal(Path.Combine(output, "jpeg", "2024", "0501_102030_1.JPG"), Assert.Single(changed.repActualyOutName));
        }

        [Fact]
        public void DeviceTransfer_DownloadsThenLeavesOutByNameDateAndSize()
        {
            string devices = TestFolders.New("devices");
            // This sets the variable for the whole process.
            Environment.SetEnvironmentVariable("PORTABLE_DEVICES_ROOT", devices);
            string camera = Path.Combine(devices, "Camera");
            Directory.CreateDirectory(Path.Combine(camera, "DCIM"));
            File.WriteAllText(Path.Combine(camera, ".devicetype"), "1");
            File.WriteAllText(Path.Combine(camera, "DCIM", "IMG_0001.JPG"), "photo");
            File.SetLastWriteTime(Path.Combine(camera, "DCIM", "IMG_0001.JPG"), Taken);
            string output = TestFolders.New("out");
            var model = TestModel.New("JPG", Path.Combine(output, "%H%M%S"));
            var drive = new WPDDrive();
            drive.FetchDevices();

            var item = Assert.Single(model.ListDevice(drive, camera, new GPSTracks()));
            // A device item's MediaID is the device ID, the folder path, and its file name has no
            // extension.
            Assert.Equal(new object[] { camera, "IMG_0001", Taken }, new object[] { item.MediaID, item.WpdItemObject.FileName, item.Date });
            Assert.Equal(1, model.Transfer(new[] { item }.ToList(), null));
            // %H%M%S of the taken time gives 102030.
            Assert.Equal("photo", File.ReadAllText(Path.Combine(output, "102030.JPG")));

            Assert.Empty(model.ListDevice(drive, camera, new GPSTracks()));
            File.WriteAllText(Path.Combine(camera, "DCIM", "IMG_0001.JPG"), "edited photo");
            File.SetLastWriteTime(Path.Combine(camera, "DCIM", "IMG_0001.JPG"), Taken);
            // Same name and date but a different length, so the file is listed again.
            Assert.Single(model.ListDevice(drive, camera, new GPSTracks()));
        }

        [Fact]
        public void Tracks_PlaceThePhotoAndNameTheTrackFileByThreePoints()
        {
            var model = TestModel.New("JPG GPX", "out/%L");
            // The "Z" time is parsed as UTC and converted to local time, so the file's time is the
            // same instant as 10:01 on the track.
            string card = TestModel.Card(DateTime.Parse("2024-05-01T10:01:00Z"), "DCIM/IMG_0001.JPG");
            // WriteGpx returns a file path, and its text is copied onto the card as day.gpx.
            File.WriteAllText(card + "DCIM/day.gpx", File.ReadAllText(GpsTracksTests.WriteGpx("1.1",
                "<trkpt lat=\"35.2498\" lon=\"139.0470\"><ele>500</ele><time>2024-05-01T10:00:00Z</time></trkpt>",
                "<trkpt lat=\"35.2326\" lon=\"139.1053\"><ele>100</ele><time>2024-05-01T10:30:00Z</time></trkpt>",
                "<trkpt lat=\"35.2509\" lon=\"139.1535\"><ele>20</ele><time>2024-05-01T11:00:00Z</time></trkpt>")));

            var items = model.ListCard(card, new GPSTracks());
            var photo = items.Single(i => i.IsJPEG);
            Assert.True(photo.HasGeotagFromGPX);
            // The photo is one minute into the 30-minute leg from the first point to the second.
            // Its latitude is 35.2498 + (35.2326 − 35.2498) / 30, checked to 6 decimals.
            Assert.Equal(35.2498 - 0.0172 / 30, photo.Lat, 6);
            Assert.Equal("神奈川県箱根町強羅", photo.Location);
            // %L is replaced by the photo's Location.
            Assert.Equal("out/神奈川県箱根町強羅.JPG", photo.OutputFileItems[0].Name);

            var track = items.Single(i => i.IsGPS);
            // A track file takes the position of its first point.
            Assert.Equal(new[] { 35.2498, 139.0470 }, new[] { track.Lat, track.Lng });
            // The names for the first, middle and last points are joined with underscores. The
            // first name is full, and the other two leave out the part the first one begins with.
            Assert.Equal("神奈川県箱根町強羅_箱根町湯本_小田原市城内", track.Location);
        }
    }
}
