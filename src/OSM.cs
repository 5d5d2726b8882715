/*
 * Reads an OSM JSON export whose elements array holds nodes, ways and relations, projects each
 * node into flat x/z coordinates around a given centre, and links each node and way back to the
 * ways and relations that contain it. Ways are then typed from their aeroway, highway and building
 * tags, and taxiways with a sharp turn are split there. Every node shared by more than one
 * taxiway, runway or gate way then gets one tab-separated report line listing the bearing of each
 * neighbouring segment, and the report goes to the clipboard. The projection centre is a static
 * set by Load, so each call replaces it for all later projections.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows.Forms;

namespace OSM2Airport;

/// <summary>
/// Each dictionary is keyed by element id, so a repeated id in the input makes Add throw and Load
/// return null.
/// </summary>
public class OSM
{
    [JsonIgnore]
    public Dictionary<ulong, Node> Nodes = new Dictionary<ulong, Node>();

    [JsonIgnore]
    public Dictionary<ulong, Way> Ways = new Dictionary<ulong, Way>();

    [JsonIgnore]
    public Dictionary<ulong, Relation> Rels { get; set; } = new Dictionary<ulong, Relation>();

    /// <summary>
    /// Set at the start of Load and read by PositionsToM, so every projection uses the centre of
    /// the latest Load call.
    /// </summary>
    private static Position? _center;

    /// <summary>
    /// Turns a degree difference into distance: 256 × 156543.03 ≈ 40,075,016 per 360°, about
    /// 111,319 per degree, times the cosine of lat. Example: 0.001° of longitude at latitude 60
    /// gives about 55.7.
    /// </summary>
    private static double proj(double? lat, double? deg) => Convert.ToDouble(deg) * (Math.Cos(Math.PI * Convert.ToDouble(lat) / 180) * 256 * 156543.03) / 360;

    /// <summary>
    /// x is the east offset shrunk by the cosine of the centre's latitude; z passes lat 0, so it
    /// gets no shrink, and points north of the centre get positive z.
    /// </summary>
    private static Pos PositionsToM(Position point) 
        => new Pos { 
            x = proj(_center?.Latitude, point.Longitude - _center?.Longitude) , 
            z = proj(0, point.Latitude - _center?.Latitude) 
        };

    /// <summary>
    /// Matches the top-level JSON object; only its elements array is read.
    /// </summary>
    internal class OSMDocument
    {
        public List<Element> elements { get; set; } = new List<Element>();
    }
    /// <summary>
    /// Returns null when the file is missing, fails to parse or fails to be processed, so a partly
    /// built map is never returned.
    /// </summary>
    public static OSM Load(string filename, Position center)
    {
        OSM json = null;

        OSMDocument osm = null;

        _center = center;

        // A missing file skips all work and returns json, which is still null.
        if (File.Exists(filename))
        {
            try
            {
                using (TextReader reader = new StreamReader(filename))
                {
                    string chunk = reader.ReadToEnd();
                    osm = JsonSerializer.Deserialize<OSMDocument>(chunk);
                }
                if (osm != null)
                {
                    json = new OSM();
                    // Nodes are added first because the way pass looks up its node ids with the
                    // indexer, which throws on a node absent from the file; the catch then turns
                    // that into a null result.
                    foreach (var n in from e in osm.elements where e.type == "node" select e)
                    {
                        json.Nodes.Add(n.id, new Node { id = n.id, pos = PositionsToM(new Position(n.lat, n.lon)), tags = n.tags });
                    }
                    foreach (var w in from e in osm.elements where e.type == "way" select e)
                    {
                        Way way = new Way
                        {
                            id = w.id,
                            nodes = w.nodes,
                            tags = w.tags
                        };
                        json.Ways.Add(w.id, way);
                        // A closed way lists its first node twice, so that node gets the way twice
                        // in its references.
                        if (w.nodes != null)
                            foreach (ulong nid in w.nodes)
                                json.Nodes[nid].references?.Add(way);
                    }
                    // Relations come last so their members can be matched to nodes and ways
                    // already stored.
                    foreach (var r in from e in osm.elements where e.type == "relation" select e)
                    {
                        Relation relation = new Relation
                        {
                            id = r.id,
                            members = r.members,
                            tags = r.tags,
                        };
                        json.Rels.Add(r.id, relation);
                        if (r.members != null) 
                        {
                            foreach (Member m in r.members) 
                            {
                                // Members missing from the file, as in most extracts, are skipped.
                                if( m.type == "node" && json.Nodes.TryGetValue(m._ref, out Node node))
                                    node.references?.Add(relation);
                                else if( m.type == "way" && json.Ways.TryGetValue(m._ref, out Way way))
                                    way.references?.Add(relation);
                            }
                        }
                    }

                    #region Ways
                    // The aeroway, highway and building checks run in that order and each can
                    // overwrite the type set before it; e.g. aeroway=runway with highway=service
                    // ends up Unclassified, and any way with a building tag ends up Building.
                    foreach (var way in json.Ways.Values)
                    {
                        if (way.tags != null)
                        {
                            if (way.tags.ContainsKey("aeroway"))
                            {
                                switch (way.tags["aeroway"])
                                {
                                    case "taxiway":
                                        // Only taxiways get segment angles here, because the
                                        // acute-turn test below reads them.
                                        way.Calculate(json);
                                        way.RoadType = Road.RoadTypes.Taxiway;
                                        break;
                                    case "runway":
                                        way.RoadType = Road.RoadTypes.Runway;
                                        break;
                                    case "apron":
                                        way.RoadType = Road.RoadTypes.Apron;
                                        break;
                                    case "parking_position":
                                        // Such a way becomes Gate only if at least one of its
                                        // nodes also carries aeroway=parking_position; otherwise
                                        // it stays Unclassified.
                                        if( way.nodes!=null) 
                                            if( way.nodes.Where(o => json.Nodes[o].tags != null && json.Nodes[o].tags.ContainsKey("aeroway") && json.Nodes[o].tags["aeroway"] == "parking_position").Count() > 0) 
                                                way.RoadType = Road.RoadTypes.Gate;
                                        break;
                                    case "terminal":
                                    case "hangar":
                                        way.RoadType = Road.RoadTypes.Building;
                                        break;
                                }
                            }
                            if(way.tags.ContainsKey("highway"))
                            {
                                if (way.tags["highway"] == "service") {
                                    // A service road with access=no becomes Guideline, any other
                                    // service road Unclassified, and every other highway value
                                    // CarRoad.
                                    way.RoadType = way.tags.ContainsKey("access") && way.tags["access"] == "no" ? Road.RoadTypes.Guideline : Road.RoadTypes.Unclassified;
                                }
                                else
                                    way.RoadType = Road.RoadTypes.CarRoad;
                            }
                            if(way.tags.ContainsKey("building"))
                            {
                                way.RoadType = Road.RoadTypes.Building;
                            }
                        }
                    }
                    // An index loop re-reads Count on each pass, so ways added by SplitTaxiway are
                    // still in range; a foreach over the dictionary would throw once it changes.
                    for (int i = 0; i < json.Ways.Count; i++) 
                    {
                        if (json.Ways.Values.ElementAt(i).RoadType == Road.RoadTypes.Taxiway) 
                        {
                            Way w = json.Ways.Values.ElementAt(i);
                            // b is the index of the turning node; 0 means no turn was found and
                            // the way stays whole.
                            int b = w.TestForAcuteTurn();
                            if (b > 0)
                                w.SplitTaxiway(json, b);
                        }
                    }
                    #endregion
                }
                #region gen taxiways
                if( json != null)
                {
                    // Junctions are gathered after the splits, so the node shared by the two
                    // halves of a split taxiway is among them.
                    List<Node> junctions = json.GetJunctions();

                    json.report.Clear();

                    foreach (Node junction in junctions)
                        json.ConvertJunctionToConnection(junction);

                    // Clipboard access needs an STA thread, so Load must be called from the UI
                    // thread. The clipboard refuses empty text, so an empty report is not copied.
                    if (json.report.Count > 0)
                        Clipboard.SetText(string.Join("\r\n", json.report));
                }
                #endregion
                return json;
            }
            catch { 
                return null; 
            }
        }
        else
            return json;
    }

    /// <summary>
    /// Indexed by road count then distinct neighbour count; a junction with more than five of either
    /// is not counted.
    /// </summary>
    int[][] juncs = new int[][] { new int[6], new int[6], new int[6], new int[6], new int[6], new int[6] };
    /// <summary>
    /// One line per junction for the clipboard; Load clears it before filling it.
    /// </summary>
    List<String> report = new List<String>();

    /// <summary>
    /// Builds a junction's report line: its id, the number of taxiway, runway or gate ways through
    /// it, its x,z, then the road id and bearing in degrees for each neighbouring node. Bearings
    /// are keyed by neighbour id, so two roads sharing the same next node report it once.
    /// </summary>
    private void ConvertJunctionToConnection(Node junction)
    {
        if (junction.references == null) return;

        List<Way> roads = junction.references.Where(o => o is Way && new Road.RoadTypes[]
        {
            Road.RoadTypes.Taxiway, Road.RoadTypes.Runway, Road.RoadTypes.Gate
        }.Contains(((Way)o).RoadType)).Select(o => (Way)o).ToList();

        Dictionary<ulong, (ulong way, double bearing)> bearing = new Dictionary<ulong, (ulong way, double bearing)>();

        string line = $"{junction.id}\t{roads.Count}\t{Nodes[junction.id].pos.x:f2},{Nodes[junction.id].pos.z:f2}\t";

        foreach (Way road in roads)
        {
            // IndexOf finds only the first occurrence, so a way passing the junction twice adds
            // only the neighbours of that first spot.
            int i = road.nodes.IndexOf(junction.id);
            // A neighbour exists before i only when i > 0 and after i only below the last index,
            // so an end node of a way adds one bearing.
            if (i > 0)
            {
                ulong node = road.nodes[i - 1];
                if (!bearing.ContainsKey(node))
                {
                    // Atan2 of the negated z difference and the x difference gives the direction
                    // from junction to neighbour: a neighbour 10 east gives 0°, one 10 north
                    // (higher z) gives -90°.
                    bearing.Add(node, (road.id, Math.Atan2(junction.pos.z - Nodes[node].pos.z, Nodes[node].pos.x - junction.pos.x)));
                    line += $"{road.id}\t{bearing[node].bearing * 180 / Math.PI:f2}\t";
                }
            }
            if (i < road.nodes.Count - 1)
            {
                ulong node = road.nodes[i + 1];
                if (!bearing.ContainsKey(node))
                {
                    bearing.Add(node, (road.id, Math.Atan2(junction.pos.z - Nodes[node].pos.z, Nodes[node].pos.x - junction.pos.x)));
                    line += $"{road.id}\t{bearing[node].bearing * 180 / Math.PI:f2}\t";
                }
            }
        }

        // Counts outside the 6×6 table are dropped rather than tallied.
        if (roads.Count < juncs.Length && bearing.Count < juncs[roads.Count].Length)
            juncs[roads.Count][bearing.Count]++;
        report.Add(line);
    }

    /// <summary>
    /// A node is a junction when more than one of its referencing ways is a taxiway, runway or
    /// gate; relations in references are ignored.
    /// </summary>
    public List<Node> GetJunctions()
    {
        return this.Nodes.Values.Where(o => 
            o.references != null && 
            o.references.Where( p => p is Way && new Road.RoadTypes[] { Road.RoadTypes.Taxiway, Road.RoadTypes.Runway, Road.RoadTypes.Gate }
            .Contains(((Way)p).RoadType)).Count() > 1)
            .ToList();
    }
}

/// <summary>
/// One flat record for any element type; fields a type does not use stay null, such as lat and lon
/// on ways.
/// </summary>
public class Element
{
    [JsonInclude]
    public string type { get; set; }

    [JsonInclude]
    public ulong id { get; set; }

    public double? lat { get; set; }

    public double? lon { get; set; }

    public List<ulong> nodes { get; set; }

    public Dictionary<string, string> tags { get; set; }

    public List<Member> members { get; set; }
}

/// <summary>
/// references lists each way and relation that includes this node, filled by Load.
/// </summary>
public class Node : IElement
{
    public ulong id { get; set; }

    public Dictionary<string, string> tags { get; set; }
    public List<IElement> references { get; set; } = new List<IElement>();
    public Pos pos { get; set; }
}

public class Way : IElement
{
    public ulong id { get; set; }

    public Dictionary<string, string> tags { get; set; }

    public List<ulong> nodes { get; set; }

    /// <summary>
    /// Filled by Calculate; angles[i] is the direction in radians of the segment from nodes[i] to
    /// nodes[i+1].
    /// </summary>
    public List<double> angles { get; set; } = new List<double>();

    public bool IsBad { get; set; } = false;

    public List<IElement> references { get; set; } = new List<IElement>();

    public Road.RoadTypes RoadType { get; set; } = Road.RoadTypes.Unclassified;

    /// <summary>
    /// One angle per segment: a way of n nodes yields n-1 angles.
    /// </summary>
    internal void Calculate(OSM osm)
    {
        angles.Clear();
        for (int i = 0; i < nodes.Count - 1; i++)
        {
            // Uses the same negated-z convention as the junction bearings, so both can be compared
            // directly.
            angles.Add(Math.Atan2(osm.Nodes[nodes[i]].pos.z - osm.Nodes[nodes[i + 1]].pos.z, osm.Nodes[nodes[i + 1]].pos.x - osm.Nodes[nodes[i]].pos.x));
        }
    }

    /// <summary>
    /// Cuts the way at node index bad: that node stays as the last node here and becomes the first
    /// node of a new taxiway holding the rest. Example: nodes A,B,C,D with bad 2 leave A,B,C here
    /// and create C,D.
    /// </summary>
    internal void SplitTaxiway(OSM json, int bad)
    {
        // Find an unused id below all existing ones
        ulong id = json.Nodes.Values.Select(o => o.id).Concat(json.Ways.Values.Select(o => o.id)).Concat(json.Rels.Values.Select(o => o.id)).Min() - 1;

        // Tags go into a new dictionary, so later edits to one way's tags do not reach the other.
        Way splitWay = new Way { id = id, nodes = new List<ulong>(), RoadType = Road.RoadTypes.Taxiway, tags = tags != null ? new Dictionary<string, string>() : null };
        if (tags != null)
            foreach (string key in tags.Keys)
                splitWay.tags.Add(key, tags[key]);

        // Every node of the new way gets a reference to it; the moved nodes lose this way's
        // reference.
        splitWay.nodes.Add(nodes[bad]);
        // Each pass removes the element at bad+1, so the list shrinks until bad is its last index.
        while (bad + 1 < nodes.Count)
        {
            splitWay.nodes.Add(nodes[bad + 1]);
            nodes.RemoveAt(bad + 1);
        }
        // Both angle lists are rebuilt so TestForAcuteTurn sees the new shapes when the outer loop
        // reaches the new way.
        splitWay.Calculate(json);
        this.Calculate(json);
        foreach (ulong nid in splitWay.nodes)
        {
            json.Nodes[nid].references.Add(splitWay);
            if (!nodes.Contains(nid))
                json.Nodes[nid].references.Remove(this);
        }

        // now can add full element to json structure
        json.Ways.Add(splitWay.id, splitWay);
    }

    /// <summary>
    /// Returns the index of the first node where the heading changes by more than 90°, or 0 if
    /// none. The 1.5 upper bound handles wrap-around: a raw difference over 1.5π is a small turn
    /// across ±π. Example: angles 0 then 2.0 give delta 0.64, so 1 is returned; an exact right
    /// angle is not counted.
    /// </summary>
    internal int TestForAcuteTurn()
    {
        for (int i = 0; i < angles.Count - 1; i++)
        {
            double delta = Math.Abs(angles[i + 1] - angles[i]) / Math.PI;
            if (delta > 0.5 && delta < 1.5)
            {
                return i + 1;
            }
        }
        return 0;
    }

}

/// <summary>
/// references starts null here, unlike Node and Way.
/// </summary>
public class Relation : IElement
{
    public ulong id { get; set; }

    public Dictionary<string, string> tags { get; set; }

    public List<IElement> references { get; set; }

    public List<Member> members { get; set; } = new List<Member>();
}

public class Member
{
    public string type { get; set; }

    /// <summary>
    /// The JSON key is ref, a C# keyword, hence the mapped name.
    /// </summary>
    [JsonPropertyName("ref")]
    public ulong _ref { get; set; }

    public string role { get; set; }
}
