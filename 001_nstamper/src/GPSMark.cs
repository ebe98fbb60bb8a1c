using System;
using System.Globalization;
using System.IO;
using System.Windows.Media.Imaging;

namespace nstamper
{
    /// <summary>
    /// Date, text, camera and GPS fields of one picture, read from its metadata. ImageWDate writes
    /// them back into the stamped copy, and Obreno reads them to name and place a picture.
    /// </summary>
    public class GPSMark
    {
        // EXIF GPS tags 1 to 6: latitude reference and latitude, longitude reference and
        // longitude, altitude reference and altitude. Latitude and longitude are read as the
        // ulong[] that ImageWDate writes back.
        private const string QueryLatitudeDirection = "/app1/ifd/gps/{ushort=1}";
        private const string QueryLatitude = "/app1/ifd/gps/{ushort=2}";
        private const string QueryLongitudeDirection = "/app1/ifd/gps/{ushort=3}";
        private const string QueryLongitude = "/app1/ifd/gps/{ushort=4}";
        private const string QueryAltitudeReference = "/app1/ifd/gps/{ushort=5}";
        private const string QueryAltitude = "/app1/ifd/gps/{ushort=6}";

        public string TakenDateString { get; private set; }
        public DateTime TakenDate { get; private set; }
        public string Title { get; private set; }
        public string Comment { get; private set; }
        public string Maker { get; private set; }
        public string Camera { get; private set; }

        /// <summary>
        /// True only when both latitude and longitude were read.
        /// </summary>
        public bool IsGPSEnable { get; private set; }
        public double Latitude { get; private set; }
        public double Longitude { get; private set; }
        public double Altitude { get; private set; }

        /// <summary>
        /// Degrees, minutes and seconds as three EXIF rationals, each packed into one ulong with
        /// the numerator in the low 32 bits and the denominator in the high 32 bits.
        /// </summary>
        public ulong[] GpsLatitude { get; private set; }
        public ulong[] GpsLongitude { get; private set; }
        /// <summary>
        /// "N" or "S", and "E" or "W".
        /// </summary>
        public string GpsLatitudeDirection { get; private set; }
        public string GpsLongitudeDirection { get; private set; }

        /// <summary>
        /// Returns null, and never throws, for a file that cannot be opened or has no readable
        /// image metadata.
        /// </summary>
        public static GPSMark FromImage(string i_fileName)
        {
            try
            {
                return Read_(i_fileName);
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static GPSMark Read_(string i_fileName)
        {
            using (var stream = new FileStream(i_fileName, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                var decoder = BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat | BitmapCreateOptions.IgnoreColorProfile, BitmapCacheOption.None);
                var metadata = decoder.Frames[0].Metadata as BitmapMetadata;
                if (metadata == null)
                {
                    return null;
                }

                var mark = new GPSMark();
                // WPF gives DateTaken in the current culture and parses it back in the invariant
                // culture, so TakenDateString is given in the invariant culture.
                string dateTaken = metadata.DateTaken;
                DateTime taken;
                if (dateTaken != null && DateTime.TryParse(dateTaken, out taken))
                {
                    mark.TakenDate = taken;
                    mark.TakenDateString = taken.ToString(CultureInfo.InvariantCulture);
                }
                mark.Title = metadata.Title;
                mark.Comment = metadata.Comment;
                mark.Maker = metadata.CameraManufacturer;
                mark.Camera = metadata.CameraModel;

                mark.GpsLatitude = metadata.GetQuery(QueryLatitude) as ulong[];
                mark.GpsLatitudeDirection = metadata.GetQuery(QueryLatitudeDirection) as string;
                mark.GpsLongitude = metadata.GetQuery(QueryLongitude) as ulong[];
                mark.GpsLongitudeDirection = metadata.GetQuery(QueryLongitudeDirection) as string;
                if (mark.GpsLatitude != null && mark.GpsLongitude != null)
                {
                    mark.IsGPSEnable = true;
                    mark.Latitude = ToDegrees_(mark.GpsLatitude) * (mark.GpsLatitudeDirection == "S" ? -1 : 1);
                    mark.Longitude = ToDegrees_(mark.GpsLongitude) * (mark.GpsLongitudeDirection == "W" ? -1 : 1);
                    object altitude = metadata.GetQuery(QueryAltitude);
                    if (altitude is ulong)
                    {
                        // Reference 1 means below sea level.
                        object reference = metadata.GetQuery(QueryAltitudeReference);
                        bool below = reference != null && Convert.ToInt32(reference) == 1;
                        mark.Altitude = ToDouble_((ulong)altitude) * (below ? -1 : 1);
                    }
                }
                return mark;
            }
        }

        private static double ToDouble_(ulong i_rational)
        {
            uint numerator = (uint)(i_rational & 0xFFFFFFFF);
            uint denominator = (uint)(i_rational >> 32);
            return denominator == 0 ? 0 : (double)numerator / denominator;
        }

        // Degrees + minutes / 60 + seconds / 3600; missing parts count as zero.
        private static double ToDegrees_(ulong[] i_dms)
        {
            double degrees = 0;
            double scale = 1;
            for (int i = 0; i < i_dms.Length && i < 3; i++)
            {
                degrees += ToDouble_(i_dms[i]) / scale;
                scale *= 60;
            }
            return degrees;
        }
    }
}
