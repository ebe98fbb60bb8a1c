using System;
using System.Globalization;
using System.IO;
using System.Linq;
using Xunit;

namespace Obreno.Tests
{
    public class GpsTracksTests
    {
        /// <summary>
        /// The coordinates are joined with the current culture's number format, so points must be
        /// built outside InCommaCulture_ for the file to hold dot decimals. A null ele leaves the
        /// point without an elevation.
        /// </summary>
        private static string Point_(double lat, double lon, string ele, string time)
        {
            return "<trkpt lat=\"" + lat + "\" lon=\"" + lon + "\">" + (ele == null ? "" : "<ele>" + ele + "</ele>") + "<time>" + time + "</time></trkpt>";
        }

        /// <summary>
        /// Each call writes to a fresh folder, so the fixed name "track.GPX" never meets an earlier
        /// file. The namespace follows the version, e.g. "1.1" gives ".../GPX/1/1".
        /// </summary>
        public static string WriteGpx(string i_version, params string[] i_points)
        {
            string path = Path.Combine(TestFolders.New("gpx"), "track.GPX");
            File.WriteAllText(path, "<?xml version=\"1.0\"?><gpx version=\"" + i_version + "\" xmlns=\"http://www.topografix.com/GPX/" + i_version.Replace('.', '/')
                + "\"><trk><name>day</name><trkseg>" + string.Concat(i_points) + "</trkseg></trk></gpx>");
            return path;
        }

        /// <summary>
        /// Runs i_action under a culture whose decimal separator is a comma and group separator a dot.
        /// </summary>
        private static void InCommaCulture_(Action i_action)
        {
            // The invariant culture is cloned so that only the two separators differ. The saved
            // culture is put back in finally so that a failing action leaves later tests
            // unaffected.
            var saved = CultureInfo.CurrentCulture;
            var comma = (CultureInfo)CultureInfo.InvariantCulture.Clone();
            comma.NumberFormat.NumberDecimalSeparator = ",";
            comma.NumberFormat.NumberGroupSeparator = ".";
            CultureInfo.CurrentCulture = comma;
            try { i_action(); }
            finally { CultureInfo.CurrentCulture = saved; }
        }

        [Fact]
        public void Gpx11And10_PointsWithoutElevationOrTimeLeftOut_ReloadReplaces()
        {
            var tracks = new GPSTracks();
            string gpx11 = WriteGpx("1.1", Point_(35.0, 139.0, "10", "2024-05-01T01:00:00Z"), Point_(35.2, 139.4, "30", "2024-05-01T01:02:00Z"), Point_(35.3, 139.5, null, "2024-05-01T01:03:00Z"));
            // Of the three points, the one without an elevation is left out, so two are added.
            // Adding the same file again returns 2 and still leaves a single track.
            Assert.Equal(2, tracks.AddFile(gpx11));
            Assert.Equal(2, tracks.AddFile(gpx11));
            var segment = Assert.Single(tracks.Tracks);
            // A track is named by the full path of its file.
            Assert.Equal(new object[] { gpx11, 2, DateTime.Parse("2024-05-01T01:00:00Z"), DateTime.Parse("2024-05-01T01:02:00Z") },
                         new object[] { segment.Name, segment.PointsNum, segment.StartTime, segment.EndTime });

            string gpx10 = WriteGpx("1.0", Point_(34.0, 135.0, "1", "2024-05-02T01:00:00Z"));
            Assert.Equal(1, tracks.AddFile(gpx10));
            Assert.Equal(2, tracks.Tracks.Count);
            // Nothing is written at this ".txt" path, and AddFile returns 0 for it.
            Assert.Equal(0, tracks.AddFile(Path.ChangeExtension(gpx10, "txt")));

            // The file's dot decimals are read as such under a culture with a decimal comma.
            InCommaCulture_(() => tracks.AddFile(gpx11));
            // The track read again under the comma culture replaces the first, so exactly one
            // track bears this name.
            var second = tracks.Tracks.Single(t => t.Name == gpx11).TrackPoints[1];
            Assert.Equal(new[] { 35.2, 139.4, 30.0 }, new[] { second.Latitude, second.Longtude, second.Altitude });
        }

        [Fact]
        public void Kml_GxTrackWhensAndCoords()
        {
            string dir = TestFolders.New("kml");
            string kml = Path.Combine(dir, "walk.kml");
            File.WriteAllText(kml, "<kml xmlns=\"http://www.opengis.net/kml/2.2\" xmlns:gx=\"http://www.google.com/kml/ext/2.2\"><Document><Placemark><gx:Track>"
                + "<when>2024-05-01T02:00:00Z</when><when>2024-05-01T02:10:00Z</when>"
                + "<gx:coord>139.0 35.0 5</gx:coord><gx:coord>139.2 35.2 15</gx:coord></gx:Track></Placemark></Document></kml>");
            var tracks = new GPSTracks();
            Assert.Equal(2, tracks.AddFile(kml));
            // A gx:coord is longitude, latitude, altitude, so "139.2 35.2 15" gives latitude 35.2
            // and longitude 139.2.
            var last = tracks.Tracks[0].TrackPoints[1];
            Assert.Equal(new object[] { 35.2, 139.2, 15.0, DateTime.Parse("2024-05-01T02:10:00Z") }, new object[] { last.Latitude, last.Longtude, last.Altitude, last.Time });

            string uneven = Path.Combine(dir, "uneven.kml");
            // With one when left for two coords, the counts differ and no point is added.
            File.WriteAllText(uneven, File.ReadAllText(kml).Replace("<when>2024-05-01T02:10:00Z</when>", ""));
            Assert.Equal(0, tracks.AddFile(uneven));

            // The file's dot decimals are read as such under a culture with a decimal comma.
            InCommaCulture_(() => tracks.AddFile(kml));
            last = tracks.Tracks.Single(t => t.Name == kml).TrackPoints[1];
            Assert.Equal(new[] { 35.2, 139.2, 15.0 }, new[] { last.Latitude, last.Longtude, last.Altitude });
        }

        [Fact]
        public void Query_InterpolatesBetweenPoints_QueryFarNearestToTheMiddle()
        {
            var tracks = new GPSTracks();
            tracks.AddFile(WriteGpx("1.1", Point_(35.0, 139.0, "10", "2024-05-01T01:00:00Z"), Point_(35.2, 139.4, "30", "2024-05-01T01:02:00Z"), Point_(35.6, 139.6, "50", "2024-05-01T01:10:00Z")));

            double lat, lng, alt;
            // 01:01 is halfway from 01:00 to 01:02, so the result is (35.0+35.2)/2 = 35.1,
            // (139.0+139.4)/2 = 139.2 and (10+30)/2 = 20. Rounding to 6 places absorbs
            // floating-point error.
            Assert.True(tracks.Query(DateTime.Parse("2024-05-01T01:01:00Z"), out lat, out lng, out alt));
            Assert.Equal(new[] { 35.1, 139.2, 20.0 }, new[] { lat, lng, alt }.Select(v => Math.Round(v, 6)));
            // 01:11 lies after the last point at 01:10, so there is no answer.
            Assert.False(tracks.Query(DateTime.Parse("2024-05-01T01:11:00Z"), out lat, out lng, out alt));

            // The middle of (35.0, 139.0) and (35.6, 139.6) is (35.3, 139.3). The second point
            // lies 0.1 from it on each axis, while each end point lies 0.3 away.
            Assert.True(tracks.QueryFar(35.0, 139.0, 35.6, 139.6, out lat, out lng));
            Assert.Equal(new[] { 35.2, 139.4 }, new[] { lat, lng });
        }
    }
}
