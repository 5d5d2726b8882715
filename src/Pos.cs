/*
 * Registry of points keyed by numeric id, each recording the ids of roads that pass through it.
 * Add reuses a point whose coordinates match to four decimals and otherwise assigns a new id. Drop
 * detaches a road, re-checks the junction and redraws the road. isJunction decides whether a point
 * joins separate taxiway, runway or gate roads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace OSM2Airport;

public class Pos
{
    public static Dictionary<ulong, Pos> Nodes { get; set; } = new Dictionary<ulong, Pos>();

    [JsonIgnore]
    public List<ulong> References { get; set; } = new List<ulong>();

    [JsonIgnore]
    private double _x;
    [JsonIgnore]
    public decimal X { get; set; }

    [JsonIgnore]
    private double _y;
    [JsonIgnore]
    public decimal Y { get; set; }

    /// <summary>
    /// Setting x or z also stores a copy rounded to four decimals in X or Y; Add compares those
    /// copies, so points that round alike merge. Y mirrors z, not y.
    /// </summary>
    public double x
    {
        get => _x; set
        {
            X = (decimal)Math.Round(value, 4);
            _x = value;
        }
    }
    public double y
    {
        get => _y; set
        {
            _y = value;
        }
    }

    [JsonIgnore]
    private double _z;

    public double z
    {
        get => _z; set
        {
            Y = (decimal)Math.Round(value, 4);
            _z = value;
        }
    }

    [JsonIgnore]
    public ulong id { get; set; }

    [JsonIgnore]
    public bool isJunction
    {
        get
        {
            Road.RoadTypes[] roadtypes = new Road.RoadTypes[]
            {
                Road.RoadTypes.Taxiway, Road.RoadTypes.Runway, Road.RoadTypes.Gate
            };

            // Fewer than two taxiway, runway or gate roads means no junction.
            if (this.References.Where(q => Road.Roads.ContainsKey(q) && roadtypes.Contains(Road.Roads[q].RoadType)).Count() < 2) return false;

            // Two runway references that are reciprocal ends of one runway are a single strip, so
            // that point is not a junction; if either runway is not found it still counts as one.
            if (this.References.Count == 2)
            {
                if (this.References.Where(o => Road.Roads.ContainsKey(o) && Road.Roads[o].RoadType == Road.RoadTypes.Runway).Count() == 2)
                {
                    Runway? runway1 = Airport.GetAirport()?.Runways.Where(o => o.Road == Road.Roads[this.References[0]]).SingleOrDefault();
                    Runway? runway2 = Airport.GetAirport()?.Runways.Where(o => o.Road == Road.Roads[this.References[1]]).SingleOrDefault();
                    if (runway1 != null && runway2 != null)
                        return runway1 != runway2.Reciprocal;
                    else
                        return true;
                }
            }

            return true;
        }
    }

    public static ulong Add(double? x, double? z, ulong? road)
    {
        // Returns 0 when a coordinate is missing; assigned ids start at 100000.
        if (x == null || z == null) return 0;

        Pos node = new Pos { x = x.Value, z = z.Value };

        // is there already a node at this location?
        Pos? test = Nodes.Values.Where(o => o.X == node.X && o.Y == node.Y).SingleOrDefault();
        if (test != null && road != null)
        {
            if( !test.References.Contains(road.Value))
                test.References.Add(road.Value);
        }

        if (test != null)
            return test.id;

        // A new id is one past the largest key but never below 100000; e.g. keys 100000 and 100004
        // give 100005.
        ulong id = (ulong)(Nodes.Count > 0 ? Math.Max(100000, Nodes.Keys.Max() + 1) : 100000);

        node.id = id;

        if (road != null)
            node.References.Add(road.Value);

        Nodes.Add(id, node);
        return id;
    }

    internal static void Drop(ulong node, ulong road)
    {
        // Does nothing unless the point holds that road; any exception during re-test or redraw is
        // swallowed.
        if (!Nodes.ContainsKey(node)) return;

        try
        {
            Road r = Nodes[node].References.Contains(road) ? Road.Roads[road] : null;

            if (r == null) return;

            Nodes[node].References.Remove(road);

            Junction.Retest(node);

            if (r.View != null)
                r.View.RenderRoad();
        }
        catch { }
    }

    /// <summary>
    /// Keeps only x and z, the ground plane; y is dropped.
    /// </summary>
    internal Vector2 ToVector2() => new Vector2((float)this.x, (float)this.z);
}
