using System;
using System.Collections.Generic;

namespace Obreno
{
    /// <summary>
    /// The points of one track of a GPS file, in file order. Name is the file they came from.
    /// </summary>
    public class TrackSegment
    {
        public string Name { get; set; }
        public List<TrackPoint> TrackPoints { get; set; }
        public int PointsNum { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
    }

    public class TrackPoint
    {
        public double Latitude { get; set; }
        public double Longtude { get; set; }
        public double Altitude { get; set; }
        public DateTime Time { get; set; }
    }
}
