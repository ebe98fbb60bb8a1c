/*
 * Tests how PictureItemViewModel splits a file name and looks up a place name from coordinates. It
 * also tests WebRGeocoder against a local FindsJpServer that answers from RefPoint.csv. A window
 * model is created before each SetLocation call and registered as the GlobalVars instance. Its
 * return value is discarded or only used for options, so SetLocation reaches the model through
 * GlobalVars. The geocoder test changes the application setting FindsJpAddress and puts it back in
 * finally.
 */
using System;
using System.Net;
using System.Net.Sockets;
using FindsJp;
using Xunit;

namespace Obreno.Tests
{
    public class PictureTests
    {
        [Fact]
        public void FullFileName_SplitsPathNameAndExtension()
        {
            var item = new PictureItemViewModel(@"E:\DCIM\100MSDCF\a.b.JPG");
            // The name is split at its last dot, so "a.b.JPG" gives the main name "a.b". The path
            // keeps its trailing separator.
            Assert.Equal(new object[] { "a.b.JPG", @"E:\DCIM\100MSDCF\", "a.b", "JPG", true, false },
                         new object[] { item.FileName, item.NamePath, item.NameMain, item.NameExtension, item.IsJPEG, item.IsGPS });

            // A bare name gives an empty path. The extension "Gpx" still counts as a track file,
            // so the check ignores case.
            item.FullFileName = "track.Gpx";
            Assert.Equal(new object[] { "track.Gpx", "", "track", "Gpx", false, true },
                         new object[] { item.FileName, item.NamePath, item.NameMain, item.NameExtension, item.IsJPEG, item.IsGPS });

            item.FullFileName = @"E:\MISC\README";
            // A name with no dot becomes the main name whole, with an empty extension and neither
            // flag set.
            Assert.Equal(new object[] { "README", "", false, false }, new object[] { item.NameMain, item.NameExtension, item.IsJPEG, item.IsGPS });
        }

        [Fact]
        public void SetLocation_NamesTheNearestReferencePointOnlyWithAGeotag()
        {
            TestModel.New("JPG", "x");
            var item = new PictureItemViewModel(@"E:\DCIM\IMG_0001.JPG") { Lat = 35.4460, Lng = 139.6500 };
            item.SetLocation();
            // Coordinates alone give no place; a lookup happens only once a geotag flag is set.
            Assert.Equal("", item.Location);

            item.HasGeotagByUser = true;
            item.SetLocation();
            // Location is Name0, Name1 and Name2 joined together.
            Assert.Equal(new[] { "神奈川県横浜市中区山下町", "神奈川県", "横浜市中区", "山下町" }, new[] { item.Location, item.Name0, item.Name1, item.Name2 });

            // Far from every reference point: no place, and the names stay.
            item.Lat = 48.86;
            item.Lng = 2.35;
            item.SetLocation();
            Assert.Equal(new[] { "", "神奈川県" }, new[] { item.Location, item.Name0 });
        }

        /// <summary>
        /// Binding to port 0 lets the system pick an unused port, which is read back from
        /// LocalEndpoint. The listener is then disposed, so the port is free for the server or
        /// stays unused.
        /// </summary>
        private static int FreePort_()
        {
            using (var probe = new TcpListener(IPAddress.Loopback, 0))
            {
                probe.Start();
                return ((IPEndPoint)probe.LocalEndpoint).Port;
            }
        }

        [Fact]
        public void WebRGeocoder_AsksTheAddressInItsSetting()
        {
            string prefix = "http://127.0.0.1:" + FreePort_() + "/";
            FindsJpServer.Start(prefix, System.IO.Path.Combine(AppContext.BaseDirectory, "RefPoint.csv"));
            var settings = Properties.Settings.Default;
            // The saved value is restored in finally, so later tests see the original address even
            // when an assertion fails.
            string saved = settings.FindsJpAddress;
            try
            {
                settings["FindsJpAddress"] = prefix + "ws/rgeocode.php";
                RefPoint gora = WebRGeocoder.Query(35.2490, 139.0480);
                Assert.Equal(new object[] { 13, "箱根町", "強羅" }, new object[] { gora.PrefIndex, gora.Name1, gora.Name2 });
                // A point the reference data does not cover gets null from the server.
                Assert.Null(WebRGeocoder.Query(48.86, 2.35));

                // With the option on, SetLocation asks finds.jp, and the local data when it has no answer.
                var model = TestModel.New("JPG", "x");
                model.UsesFindJP = true;
                var item = new PictureItemViewModel(@"E:\DCIM\IMG_0001.JPG") { Lat = 35.2328, Lng = 139.1050, HasGeotagByUser = true };
                item.SetLocation();
                Assert.Equal("神奈川県箱根町湯本", item.Location);

                // Nothing listens there.
                settings["FindsJpAddress"] = "http://127.0.0.1:" + FreePort_() + "/ws/rgeocode.php";
                // A refused connection yields null, not an exception.
                Assert.Null(WebRGeocoder.Query(35.2490, 139.0480));
                // Location is cleared first, so the next check sees a fresh lookup rather than the
                // value left by the earlier one.
                item.Location = null;
                item.SetLocation();
                Assert.Equal("神奈川県箱根町湯本", item.Location);
            }
            finally
            {
                settings["FindsJpAddress"] = saved;
            }
        }
    }
}
