/*
 * Tracks road-network nodes where taxiways, runways or gates meet, and edits the roads at those
 * nodes. Retest keeps the static Junctions list in step with a node's isJunction flag, adding or
 * removing its entry and redrawing the touching roads when one is added. Calculate rebuilds
 * Neighbors from the knots on either side of the node on each qualifying road. Each Modification,
 * run through Modify, moves or extends a road at the node, redraws that road and then calls
 * Retest.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace OSM2Airport
{
    public class Junction
    {
        public Pos Node { get; set; }

        /// <summary>
        /// One adjacent node reached along Road; isEndpoint is set when the junction is the first
        /// or last knot of that road.
        /// </summary>
        public record Info(ulong Road, Pos Node, Pos Junc, bool isEndpoint)
        {
            /// <summary>
            /// Bearing from the junction to the neighbor with z inverted: a neighbor one unit along
            /// +x gives 0, and one unit along +z gives atan2(-1, 0) = -π/2.
            /// </summary>
            public double Angle => Math.Atan2((Junc.z - Node.z), (Node.x - Junc.x));
            /// <summary>
            /// Straight distance in the x–z plane; offsets of 3 and 4 give 5.
            /// </summary>
            public double Length => Math.Sqrt(Math.Pow(Junc.z - Node.z, 2) + Math.Pow(Junc.x - Node.x, 2));
        }
        /// <summary>
        /// move relocates the node; extend, if given, adds a knot at the road's start when the node
        /// is its first knot, otherwise at index -1.
        /// </summary>
        public record Modification(ulong Road, Pos Node, Vector2 move, Vector2 extend = null)
        {
            public void Apply()
            {
                var r = Airport.GetAirport()?.roads?.Where(o => o.id == this.Road).SingleOrDefault();
                if (r == null)
                    return;
                // Single throws if the road has no knot at this node or more than one; a road
                // without knots short-circuits the lookup and leaves knotIdx null.
                var knotIdx = r.knots?.IndexOf(r.knots.Where(o=>o.pos?.id==this.Node.id).Single());
                if (knotIdx == null || r.knots == null)
                    return;

                if (move != null)
                {
                    // The move is stored as a new node under this road, and the knot is pointed at
                    // it; the road leaves the old node.
                    var newPos = Pos.Add(move.X, move.Y, Road);
                    r.knots[(int)knotIdx].pos = Pos.Nodes[newPos];
                    Pos.Drop(this.Node.id, Road);
                }
                if (extend != null)
                    r.AddKnot(new Knot() { pos = new Pos { x = extend.X, z = extend.Y } }, knotIdx == 0 ? 0 : -1);
                if (r.View != null)
                    r.View.RenderRoad();
                // Uses the original node id, so its junction status is checked after the road has
                // moved off it.
                Retest(this.Node.id);
            }
        }
        public List<Modification> Modifications { get; set; } = new List<Modification>();

        /// <summary>
        /// Applies the modifications in list order; each one redraws its own road and retests its
        /// own node.
        /// </summary>
        public void Modify()
        {
            if (Modifications == null)
                return;
            foreach (var mod in Modifications)
                mod.Apply();
        }
        public static List<Junction> Junctions { get; set; } = new List<Junction>();
        private int[][] juncs = { new int[6], new int[6], new int[6], new int[6], new int[6], new int[6] };
        public Dictionary<ulong,Info> Neighbors { get; set; }=new Dictionary<ulong, Info>();
        public void Calculate()
        {
            // Only these road types count toward a junction's neighbors; other roads referencing
            // the node are ignored.
            var roadtypes = new Road.RoadTypes[] { Road.RoadTypes.Taxiway, Road.RoadTypes.Runway, Road.RoadTypes.Gate };

            if (Node == null)
                return;
            var roads = Node.References.Where(o => Road.Roads.ContainsKey(o) && roadtypes.Contains(Road.Roads[o].RoadType)).Select(o => Road.Roads[o]).ToList();

            // Rebuilt from scratch on each call. A neighbor id that is already present is skipped,
            // so when two roads share a neighbor the first road seen keeps the entry.
            Neighbors.Clear();
            string output = $"{Node.id}\t{roads.Count}\t{Pos.Nodes[Node.id].x:f2},{Pos.Nodes[Node.id].z:f2}\t";
            foreach (var road in roads)
            {
                if (road?.knots != null)
                {
                    // If a road passes through this node more than once, only its first knot here
                    // is used.
                    var knot = road.knots.Where(o => o.pos != null && o.pos.id == Node.id).FirstOrDefault();
                    if (knot != null)
                    {
                        var kidx = road.knots.IndexOf(knot);
                        // Previous knot: the junction is a road end on this side when it is the
                        // road's last knot.
                        if (kidx > 0 && road.knots[kidx - 1].pos != null)
                        {
                            var nid = road.knots[kidx - 1].pos?.id;
                            if (nid != null && !Neighbors.ContainsKey((ulong)nid) && knot.pos != null)
                            {
                                Neighbors.Add((ulong)nid, new Info(road.id, Pos.Nodes[(ulong)nid], Node, kidx == road.knots.Count - 1));
                                output += $"{road.id}\t{Neighbors[(ulong)nid].Angle * 180 / Math.PI:f2}\t";
                            }
                        }
                        // Next knot: the end flag is set when the junction is the road's first
                        // knot.
                        if (kidx < road.knots.Count - 1)
                        {
                            var nid = road.knots[kidx + 1].pos?.id;
                            if (nid != null && !Neighbors.ContainsKey((ulong)nid))
                            {
                                Neighbors.Add((ulong)nid, new Info(road.id, Pos.Nodes[(ulong)nid], Node, kidx == 0));
                                output += $"{road.id}\t{Neighbors[(ulong)nid].Angle * 180 / Math.PI:f2}\t";

                            }
                        }
                    }
                }
            }
        }
        internal static void Retest(ulong node)
        {
            var exists = Junctions.Where(o => o.Node != null && o.Node.id == node).Any();
            var shouldbe = Pos.Nodes[node].isJunction;
            // Adds or removes an entry so the list matches the node's own flag; when the two
            // already agree, nothing changes.
            if (exists && !shouldbe)
                Junctions.Remove(Junctions.Where(o => o.Node != null && o.Node.id == node).First());
            else if (!exists && shouldbe)
            {
                Junctions.Add(new Junction() { Node = Pos.Nodes[node] });
                // Every known road touching a new junction is redrawn.
                foreach (var r in Pos.Nodes[node].References)
                {
                    if (Road.Roads.ContainsKey(r))
                        Road.Roads[r].View?.RenderRoad();
                }
            }
        }
    }
}
