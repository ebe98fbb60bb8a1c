// Stand-in for the finds.jp reverse geocoder (rgeocode.php), which this machine can't reach.
// It answers "?json&lat=..&lon=.." with the nearest place of a reference file in Obreno's
// RefPoint.csv form, in finds.jp's JSON shape, giving only what WebRGeocoder reads; a point
// more than one degree from every place gets status 404 and no result.
// Start: dotnet run --project stubs/FindsJp -- http://127.0.0.1:8080/ 002_Obreno/src/RefPoint.csv
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Threading;

namespace FindsJp
{
    public class FindsJpServer
    {
        private readonly HttpListener m_listener = new HttpListener();
        private readonly List<string[]> m_places = new List<string[]>();

        /// <summary>
        /// Serves on i_prefix, such as "http://127.0.0.1:8080/", until the process ends.
        /// </summary>
        public static FindsJpServer Start(string i_prefix, string i_dataFile)
        {
            var server = new FindsJpServer();
            foreach (string line in File.ReadAllLines(i_dataFile).Where(l => !l.StartsWith("#")))
            {
                string[] fields = line.Split(',');
                if (fields.Length >= 5) server.m_places.Add(fields);
            }
            server.m_listener.Prefixes.Add(i_prefix);
            server.m_listener.Start();
            new Thread(server.Serve_) { IsBackground = true }.Start();
            return server;
        }

        private void Serve_()
        {
            while (m_listener.IsListening)
            {
                HttpListenerContext context = m_listener.GetContext();
                byte[] body = Encoding.UTF8.GetBytes(Answer_(context.Request.QueryString["lat"], context.Request.QueryString["lon"]));
                context.Response.ContentType = "application/json; charset=utf-8";
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }

        private string Answer_(string i_lat, string i_lon)
        {
            double lat, lon;
            if (!double.TryParse(i_lat, NumberStyles.Float, CultureInfo.InvariantCulture, out lat)
                || !double.TryParse(i_lon, NumberStyles.Float, CultureInfo.InvariantCulture, out lon))
            {
                return JsonSerializer.Serialize(new { status = 400 });
            }
            Func<string[], double> distance = p => Math.Pow(double.Parse(p[3], CultureInfo.InvariantCulture) - lat, 2)
                                                 + Math.Pow(double.Parse(p[4], CultureInfo.InvariantCulture) - lon, 2);
            string[] place = m_places.Where(p => distance(p) <= 1.0).OrderBy(distance).FirstOrDefault();
            if (place == null)
            {
                return JsonSerializer.Serialize(new { status = 404 });
            }
            return JsonSerializer.Serialize(new {
                status = 200,
                result = new {
                    prefecture = new { pcode = place[0].PadLeft(2, '0') },
                    municipality = new { mname = place[1] },
                    local = new[] { new { section = place[2] } } } });
        }

        public static void Main(string[] args)
        {
            string prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:8080/";
            string data = args.Length > 1 ? args[1] : "RefPoint.csv";
            Start(prefix, data);
            Console.WriteLine("finds.jp stand-in at " + prefix + "ws/rgeocode.php");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
