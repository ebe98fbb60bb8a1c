using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace Obreno
{
    /// <summary>
    /// A named place: its prefecture as an index into RefPointBase.PrefName, its municipality
    /// (Name1) and its section (Name2).
    /// </summary>
    public class RefPoint
    {
        public int PrefIndex { get; set; }
        public string Name1 { get; set; }
        public string Name2 { get; set; }
        public double Latitude { get; set; }
        public double Longitude { get; set; }
    }

    /// <summary>
    /// Reference points read from a CSV file of "prefecture code (1-47),municipality,section,
    /// latitude,longitude" lines; a missing file gives no points.
    /// </summary>
    public class RefPointBase
    {
        public static readonly string[] PrefName = {
            "北海道", "青森県", "岩手県", "宮城県", "秋田県", "山形県", "福島県",
            "茨城県", "栃木県", "群馬県", "埼玉県", "千葉県", "東京都", "神奈川県",
            "新潟県", "富山県", "石川県", "福井県", "山梨県", "長野県", "岐阜県",
            "静岡県", "愛知県", "三重県", "滋賀県", "京都府", "大阪府", "兵庫県",
            "奈良県", "和歌山県", "鳥取県", "島根県", "岡山県", "広島県", "山口県",
            "徳島県", "香川県", "愛媛県", "高知県", "福岡県", "佐賀県", "長崎県",
            "熊本県", "大分県", "宮崎県", "鹿児島県", "沖縄県" };

        /// <summary>
        /// A point farther than this, in degrees, is no answer.
        /// </summary>
        private const double MaxDistance = 1.0;

        private readonly List<RefPoint> m_points = new List<RefPoint>();

        public RefPointBase(string i_fileName)
        {
            if (!File.Exists(i_fileName)) return;
            foreach (string line in File.ReadAllLines(i_fileName))
            {
                string[] f = line.Split(',');
                if (f.Length < 5 || line.StartsWith("#")) continue;
                m_points.Add(new RefPoint {
                    PrefIndex = int.Parse(f[0]) - 1, Name1 = f[1], Name2 = f[2],
                    Latitude = double.Parse(f[3], CultureInfo.InvariantCulture),
                    Longitude = double.Parse(f[4], CultureInfo.InvariantCulture) });
            }
        }

        /// <summary>
        /// The nearest point, or null when none lies within MaxDistance. A new RefPoint is
        /// returned, so callers may change its names.
        /// </summary>
        public RefPoint Query(double i_lat, double i_lng)
        {
            RefPoint nearest = null;
            double dist = MaxDistance * MaxDistance;
            foreach (var p in m_points)
            {
                double d = (p.Latitude - i_lat) * (p.Latitude - i_lat) + (p.Longitude - i_lng) * (p.Longitude - i_lng);
                if (d <= dist)
                {
                    nearest = p;
                    dist = d;
                }
            }
            if (nearest == null) return null;
            return new RefPoint { PrefIndex = nearest.PrefIndex, Name1 = nearest.Name1, Name2 = nearest.Name2,
                Latitude = nearest.Latitude, Longitude = nearest.Longitude };
        }
    }
}
