namespace Obreno
{
	using System;
	using System.Collections.Generic;
	using System.Globalization;
	using System.Linq;
	using System.Xml;
	using System.Xml.Linq;

	/// <summary>
	/// Holds every loaded track segment, each tagged with its source file name so that reloading a
	/// file replaces its segments.
	/// </summary>
	public class GPSTracks
	{
		List<TrackSegment> m_tracks;

		public GPSTracks()
		{
			Clear();
		}

		public void Clear()
		{
			// There are multipal GPS track segmnets in track list
			// Because one spot may not have enough depths to get a ideal affine matrix
			// In this case, the GPS track would be re-written
			// That is, the segment would be removed from the track list
			// And a new segment replace the old segmnet
			m_tracks = new List<TrackSegment>();
		}

		/// <summary>
		/// <para>Add GPS track (.kml/.gpx) records</para>
		/// </summary>
		/// <param name="i_fileName"></param>
		/// <returns>the number of added points</returns>
		public int AddFile(String i_fileName)
		{
			// Everything after the last dot is the extension, compared in lower case: "Trip.GPX"
			// gives "gpx". A name without a dot, or with any other extension, adds nothing and
			// returns 0.
			int index = i_fileName.LastIndexOf(".");
			String ext = (index != -1) ? i_fileName.Substring(index + 1).ToLower() : "";
			if (ext == "gpx") return AddGPXFile(i_fileName);
			if (ext == "kml") return AddKMLFile(i_fileName);
			return 0;
		}

		public int AddGPXFile(string fileName)
		{
			// Only the 1.1 namespace is tried first. If it yields no points, the file is read
			// again with the 1.0 namespace. That second pass first drops any empty segments the
			// first pass stored for this file.
			int cnt = AddGPXFile_(fileName, "1.1");
			if (cnt != 0) return cnt;

			cnt = AddGPXFile_(fileName, "1.0");
			return cnt;
		}

		static XDocument LoadXml(string fileName)
		{
			XmlReaderSettings settings = new XmlReaderSettings();
			// DTDs are parsed. With a null resolver, external DTDs and entities are not fetched.
			settings.DtdProcessing = DtdProcessing.Parse;
			settings.XmlResolver = null;
			using (XmlReader reader = XmlReader.Create(fileName, settings))
			{
				return XDocument.Load(reader);
			}
		}

		int AddGPXFile_(string fileName, string i_version)
		{
			int points = 0; // the number of added points

			// Load GPS records into a list
			//   that is, (latitude, longitude, altitude, datetimd)
			// Remove old data that have the same name as <fileName>
			for (int i = m_tracks.Count - 1; i >= 0; i--)
			{
				if (m_tracks[i].Name.Equals(fileName, StringComparison.CurrentCultureIgnoreCase))
				{
					m_tracks.RemoveAt(i);
				}
			}

			// Load ite into list
			XDocument gpxData = LoadXml(fileName);
			XNamespace gpx;

			if (i_version == "1.0")
				gpx = XNamespace.Get("http://www.topografix.com/GPX/1/0");
			else
				gpx = XNamespace.Get("http://www.topografix.com/GPX/1/1");

			var query = from track in gpxData.Descendants(gpx + "trk")
						select new
						{
							Name = (track.Element(gpx + "name") != null) ? track.Element(gpx + "name").Value : null,

							Segs =
							from trackpoint in track.Descendants(gpx + "trkpt")
							select new
							{
								Latitude = trackpoint.Attribute("lat").Value,
								Longitude = trackpoint.Attribute("lon").Value,
								Elevation = (trackpoint.Element(gpx + "ele") != null) ? trackpoint.Element(gpx + "ele").Value : null,
								Time = (trackpoint.Element(gpx + "time") != null) ? trackpoint.Element(gpx + "time").Value : null
							}
						};

			// Get all queried data
			var trackSegments = from x in query
								select x;

			foreach (var v in trackSegments)
			{
				TrackSegment ts = new TrackSegment();

				ts.Name = fileName;
				ts.TrackPoints = new List<TrackPoint>();

				// A point missing elevation or time throws on ToString or Parse and is skipped. So
				// only points with all four values are kept.
				foreach (var recd in v.Segs)
				{
					TrackPoint tmPoint = null;
					bool added;
					try
					{
						tmPoint = new TrackPoint()
						{
							Latitude = double.Parse(recd.Latitude.ToString(), CultureInfo.InvariantCulture),
							Longtude = double.Parse(recd.Longitude.ToString(), CultureInfo.InvariantCulture),
							Altitude = double.Parse(recd.Elevation.ToString(), CultureInfo.InvariantCulture),
							Time = DateTime.Parse(recd.Time.ToString())
						};
						added = true;
					}
					catch (Exception)
					{
						added = false;
					}
					
					if (added)
					{
						ts.TrackPoints.Add(tmPoint);
						points++;
					}
				}

				ts.PointsNum = ts.TrackPoints.Count;

				// Empty segments are still stored, with both times set to MinValue. Otherwise
				// start and end come from the first and last point in file order.
				if (ts.PointsNum == 0)
				{
					ts.StartTime = DateTime.MinValue;
					ts.EndTime = DateTime.MinValue;
				}
				else
				{
					ts.StartTime = ts.TrackPoints[0].Time;
					ts.EndTime = ts.TrackPoints[ts.PointsNum - 1].Time;
				}

				m_tracks.Add(ts);
			}

			return points;
		}

		public int AddKMLFile(string fileName)
		{
			int points = 0; // the number of added points

			// Load GPS records into a list
			//   that is, (latitude, longitude, altitude, datetimd)
			// Remove old data that have the same name as <fileName>
			for (int i = m_tracks.Count - 1; i >= 0; i--)
			{
				if (m_tracks[i].Name.Equals(fileName, StringComparison.CurrentCultureIgnoreCase))
				{
					m_tracks.RemoveAt(i);
				}
			}

			// Load ite into list
			XDocument kmlData = LoadXml(fileName);
			XNamespace kml_gx = XNamespace.Get("http://www.google.com/kml/ext/2.2");
			XNamespace kml = XNamespace.Get("http://www.opengis.net/kml/2.2");

			var query = from track in kmlData.Descendants(kml_gx + "Track")
						select new
						{
							Whens = from trackpoint in track.Descendants(kml + "when")
									select new
									{
										When = trackpoint.Value,
									},
							Coords = from trackpoint in track.Descendants(kml_gx + "coord")
									 select new
									 {
										 Coord = trackpoint.Value
									 },
						};


			// If any track has a different number of when and coord entries, nothing is added and
			// 0 is returned. Segments removed above stay removed.
			foreach (var v in query)
			{
				if (v.Whens.Count() != v.Coords.Count()) return points;
			}

			// Get all queried data
			var trackSegments = from x in query
								select x;

			foreach (var ts in trackSegments)
			{
				TrackSegment ts1 = new TrackSegment();

				ts1.Name = fileName;
				ts1.TrackPoints = new List<TrackPoint>();

				// Points are created from the timestamps first. The coordinates are then filled in
				// by position.
				foreach (var timeStamp in ts.Whens)
				{
					TrackPoint trackPt = new TrackPoint() { Time = DateTime.Parse(timeStamp.When) };
					ts1.TrackPoints.Add(trackPt);
					points++;
				}

				int counter = 0;
				foreach (var recd in ts.Coords)
				{
					// Add the data into the list that are queried out already.
					TrackPoint trkPt = ts1.TrackPoints[counter];
					// Latitude, Longtude, Altitude
					string coords = recd.Coord.ToString();
					// A coord is split on whitespace into longitude, latitude and altitude, in
					// that order. One with fewer values leaves its point at zero.
					string[] v = coords.Split();

					if (v.Count() < 3) { counter++; continue; }

					trkPt.Longtude = Double.Parse(v[0], CultureInfo.InvariantCulture);
					trkPt.Latitude = Double.Parse(v[1], CultureInfo.InvariantCulture);
					trkPt.Altitude = Double.Parse(v[2], CultureInfo.InvariantCulture);
					counter++;
				}

				ts1.PointsNum = ts1.TrackPoints.Count;

				if (ts1.PointsNum == 0)
				{
					ts1.StartTime = DateTime.MinValue;
					ts1.EndTime = DateTime.MinValue;
				}
				else
				{
					ts1.StartTime = ts1.TrackPoints[0].Time;
					ts1.EndTime = ts1.TrackPoints[ts1.PointsNum - 1].Time;
				}

				m_tracks.Add(ts1);
			}

			return points;
		}


		public List<TrackSegment> Tracks
		{
			get { return m_tracks; }
		}

		/// <summary>
		/// Query a location closed to center of rectangle (latS, lngS, latE, lngE).
		/// </summary>
		/// <returns></returns>
		public bool QueryFar(double latS, double lngS, double latE, double lngE, out double lat, out double lng)
		{
			lat = 0;
			lng = 0;

			if (m_tracks == null)
			{
				return false;
			}

			double latM = (latS + latE) * 0.5;
			double lngM = (lngS + lngE) * 0.5;
			// Squared differences in degrees are enough here, because they are only compared.
			// Because of >=, the later of two equally near points wins.
			double dist = Double.MaxValue;

			foreach (var segment in m_tracks)
			{
				foreach (var point in segment.TrackPoints)
				{
					double d = (point.Latitude - latM) * (point.Latitude - latM)
						+ (point.Longtude - lngM) * (point.Longtude - lngM);
					if (dist >= d)
					{
						lat = point.Latitude;
						lng = point.Longtude;
						dist = d;
					}
				}
			}

			// False when no track holds a point.
			return dist != Double.MaxValue;
		}

		/// <summary>
		/// Query a location (latitude, longitude,altitude) closed to the given '<paramref name="time"/>'.
		/// </summary>
		/// <returns></returns>
		public bool Query(DateTime time, out double lat, out double lng, out double alt)
		{
			if (m_tracks == null)
			{
				lat = 0;
				lng = 0;
				alt = 0;
				return false;
			}

			// Returns the first pair of neighbouring points, searching segments in list order,
			// whose times bracket the given time. This assumes the points in each segment are in
			// time order.
			foreach (var segment in m_tracks)
			{
				for (int i = 0; i < segment.TrackPoints.Count - 1; i++)
				{
					TrackPoint tpt0 = segment.TrackPoints[i];
					TrackPoint tpt1 = segment.TrackPoints[i + 1];
					if (tpt0.Time <= time && time <= tpt1.Time)
					{
						long t = tpt1.Time.Ticks - tpt0.Time.Ticks;
						long i0 = time.Ticks - tpt0.Time.Ticks;
						// Linear interpolation: with points at 10:00 and 10:02 and a time of
						// 10:01, r is 0.5 and the result is the midpoint. Two points at one time
						// give the first.
						double r = (t == 0) ? 0 : (double)i0 / t;
						lat = r * (tpt1.Latitude - tpt0.Latitude) + tpt0.Latitude;
						lng = r * (tpt1.Longtude - tpt0.Longtude) + tpt0.Longtude;
						alt = r * (tpt1.Altitude - tpt0.Altitude) + tpt0.Altitude;
						return true;
					}
				}
			}
			lat = 0;
			lng = 0;
			alt = 0;
			return false;
		}
	}
}
