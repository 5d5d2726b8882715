using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace OSM2Airport
{
    public class Road : INotifyPropertyChanged
    {
        /// <summary>
        /// The numbers are the road type values of the file. Every type from Apron on is drawn as
        /// an area, so those stay last.
        /// </summary>
        public enum RoadTypes
        {
            Taxiway = 0,
            Gate = 1,
            Runway = 2,
            Guideline = 3,
            TaxiCar = 4,
            CarRoad = 5,
            Unclassified = 6,
            Apron = 101,
            Building = 102
        }

        public static Dictionary<ulong, Road> Roads { get; set; } = new Dictionary<ulong, Road>();

        [JsonIgnore]
        ulong _id;
        [JsonIgnore]
        string _name;

        public ulong id
        {
            get
            {
                return _id;
            }
            // A non-zero id registers the road in Roads, so roads read from a file are found by
            // their id.
            set
            {
                _id = value;
                if (value != 0)
                    Roads[value] = this;
            }
        }

        public string name
        {
            get
            {
                return _name;
            }
            set
            {
                if (_name != value)
                {
                    _name = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("name"));
                }
            }
        }

        public int type { get; set; }
        public double width { get; set; }
        public ObservableCollection<Knot> knots { get; set; } = new ObservableCollection<Knot>();

        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string sayname { get; set; }
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string readname { get; set; }
        /// <summary>
        /// In feet.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public double? displaced_treshold { get; set; }
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public int? terminal_sizelimit { get; set; }
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public double? enter_altitude { get; set; }
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public double? glide_slope { get; set; }
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public double? glide_slope_start_distance { get; set; }
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public double? maximum_faf_speed { get; set; }
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public double? traffic_density { get; set; }
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public double? traffic_industrial { get; set; }

        [JsonIgnore]
        public RoadTypes RoadType
        {
            get
            {
                return (RoadTypes)type;
            }
            set
            {
                type = (int)value;
            }
        }
        [JsonIgnore]
        public Terminal Terminal { get; set; }
        [JsonIgnore]
        public int Instance { get; set; }
        [JsonIgnore]
        public List<Segment.Cross> crosses { get; set; }
        [JsonIgnore]
        public RoadView View { get; set; }

        /// <summary>
        /// Sum of the segment lengths in the x/z plane.
        /// </summary>
        [JsonIgnore]
        public double length
        {
            get
            {
                double sum = 0;
                for (int i = 0; i < knots.Count - 1; i++)
                    sum += Math.Sqrt(Math.Pow(knots[i + 1].pos.x - knots[i].pos.x, 2) + Math.Pow(knots[i + 1].pos.z - knots[i].pos.z, 2));
                return sum;
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Starts sayname and readname as empty, so they are written when saved.
        /// </summary>
        public Road()
        {
            sayname = "";
            readname = "";
        }

        /// <summary>
        /// The argument is never read; this overload leaves every optional field null so none of
        /// them is written to JSON.
        /// </summary>
        public Road(bool a)
        {
        }

        /// <summary>
        /// Sets each knot's heading and length towards the next knot, and its connections to the
        /// other roads on its node. Headings are in [0, 2π), measured with z pointing down as on
        /// screen; the last knot keeps the previous heading and a length of 0.
        /// </summary>
        public void Calculate()
        {
            for (int i = 0; i < knots.Count; i++)
            {
                Knot k = knots[i];
                if (i < knots.Count - 1)
                {
                    Pos a = k.pos, b = knots[i + 1].pos;
                    double angle = Math.Atan2(a.z - b.z, b.x - a.x);
                    k.angle_out = angle < 0 ? angle + 2 * Math.PI : angle;
                    k.length_out = Math.Sqrt(Math.Pow(b.x - a.x, 2) + Math.Pow(b.z - a.z, 2));
                }
                else
                {
                    k.angle_out = i > 0 ? knots[i - 1].angle_out : 0;
                    k.length_out = 0;
                }
                k.connections = k.pos.References.Where(o => o != id && Roads.ContainsKey(o)).Select(o => Roads[o]).ToList();
            }
        }

        /// <summary>
        /// The point distance metres along the knots from the first one, moved offset metres to
        /// the left of that segment; X is x and Y is z. Past the last knot it goes on along the
        /// last segment, and a negative distance goes back along the first.
        /// </summary>
        public System.Windows.Point PointDownRoad(double? distance, double offset)
        {
            double d = distance ?? 0;
            if (knots.Count < 2)
                return knots.Count == 0 ? new System.Windows.Point() : new System.Windows.Point(knots[0].pos.x, knots[0].pos.z);
            int i = 0;
            double dx = knots[1].pos.x - knots[0].pos.x, dz = knots[1].pos.z - knots[0].pos.z;
            double l = Math.Sqrt(dx * dx + dz * dz);
            while (d > l && i < knots.Count - 2)
            {
                d -= l;
                i++;
                dx = knots[i + 1].pos.x - knots[i].pos.x;
                dz = knots[i + 1].pos.z - knots[i].pos.z;
                l = Math.Sqrt(dx * dx + dz * dz);
            }
            return new System.Windows.Point(knots[i].pos.x + (d * dx - offset * dz) / l, knots[i].pos.z + (d * dz + offset * dx) / l);
        }

        /// <summary>
        /// Whether p lies within half the width plus margin of one of the segments.
        /// </summary>
        public bool PointOnRoad(Pos p, double margin)
        {
            Vector2 v = new Vector2(p.x, p.z);
            for (int i = 0; i < knots.Count - 1; i++)
            {
                Vector2 a = new Vector2(knots[i].pos.x, knots[i].pos.z);
                Vector2 ab = new Vector2(knots[i + 1].pos.x, knots[i + 1].pos.z) - a;
                double t = Math.Clamp(Vector2.Dot(v - a, ab) / Vector2.Dot(ab, ab), 0, 1);
                if ((a + t * ab - v).Length() <= width / 2 + margin)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Index 0 puts the knot first and -1 last.
        /// </summary>
        public void AddKnot(Knot knot, int index)
        {
            if (index < 0)
                knots.Add(knot);
            else
                knots.Insert(index, knot);
        }

        /// <summary>
        /// The prefix and one more than the highest number that follows it in a road name, else 1:
        /// with taxiway1 and taxiway4 taken, "taxiway" gives taxiway5.
        /// </summary>
        public static string NextGeneric(List<Road> roads, string prefix)
        {
            Regex number = new Regex("^" + Regex.Escape(prefix) + "(\\d+)$");
            int max = roads.Select(o => number.Match(o.name ?? "")).Where(o => o.Success).Select(o => int.Parse(o.Groups[1].Value)).DefaultIfEmpty(0).Max();
            return prefix + (max + 1);
        }

        /// <summary>
        /// The name as spoken: ("09L", true) gives "zero niner left".
        /// </summary>
        public static string MakeSay(string name, bool runway)
        {
            string[] digits = { "zero", "one", "two", "three", "four", "five", "six", "seven", "eight", "niner" };
            return string.Join(" ", name.Select((c, i) =>
                char.IsDigit(c) ? digits[c - '0']
                : runway && i == name.Length - 1 && c == 'L' ? "left"
                : runway && i == name.Length - 1 && c == 'C' ? "center"
                : runway && i == name.Length - 1 && c == 'R' ? "right"
                : c.ToString()));
        }

        /// <summary>
        /// The name as read: ("09L", true) gives "09 left", ("27", true) "27".
        /// </summary>
        public static string MakeRead(string name, bool runway)
        {
            if (runway && name.Length > 0 && "LCR".Contains(name[^1]))
                return name[..^1] + " " + MakeSay(name[^1..], true);
            return name;
        }
    }
}
