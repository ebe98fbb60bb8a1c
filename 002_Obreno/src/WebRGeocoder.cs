/*
 * Turns a latitude and longitude into a RefPoint with one HTTP request to the reverse geocoder
 * whose base address is in the settings. The JSON reply is read as XML through the JSON reader.
 * Any failure on the way, whether network, timeout, a missing element or a bad number, gives null
 * instead of an exception.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Runtime.Serialization.Json;
using System.Xml;
using System.Xml.Linq;

namespace Obreno
{
    /// <summary>
    /// Asks the finds.jp reverse geocoder, at the address in the FindsJpAddress setting, for the
    /// place at a point.
    /// </summary>
    public static class WebRGeocoder
    {
        /// <summary>
        /// Null when the service can't be reached or names no prefecture for the point.
        /// </summary>
        public static RefPoint Query(double i_lat, double i_lng)
        {
            try
            {
                // Invariant formatting keeps the decimal point, so 35.68 stays "35.68" even under
                // a culture that writes "35,68".
                string url = Properties.Settings.Default.FindsJpAddress
                    + "?json&lat=" + i_lat.ToString(CultureInfo.InvariantCulture)
                    + "&lon=" + i_lng.ToString(CultureInfo.InvariantCulture);
                var request = (HttpWebRequest)WebRequest.Create(url);
                // After 5000 ms GetResponse throws, and the catch below turns that into null.
                request.Timeout = 5000;
                XElement result;
                using (var response = request.GetResponse())
                using (var reader = JsonReaderWriterFactory.CreateJsonReader(response.GetResponseStream(), XmlDictionaryReaderQuotas.Max))
                {
                    // The JSON reader maps each object key to a child element, so the reply's
                    // "result" object becomes an element here.
                    result = XElement.Load(reader).Element("result");
                }
                // {"status":200,"result":{"prefecture":{"pcode":"13",...},"municipality":
                // {"mname":"千代田区",...},"local":[{"section":"丸の内一丁目",...},...]}}
                var pcode = result.Element("prefecture").Element("pcode");
                var municipality = result.Element("municipality");
                var local = result.Element("local");
                // Each array entry becomes its own element, and only the first entry's section is
                // used.
                var section = local == null ? null : local.Elements().Select(e => e.Element("section")).FirstOrDefault();
                // A pcode of "13" gives PrefIndex 12. A missing prefecture throws and ends in
                // null.
                return new RefPoint {
                    PrefIndex = int.Parse(pcode.Value) - 1,
                    Name1 = municipality == null ? "" : (string)municipality.Element("mname"),
                    Name2 = section == null ? "" : section.Value,
                    Latitude = i_lat, Longitude = i_lng };
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
