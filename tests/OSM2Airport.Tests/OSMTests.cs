/*
 * Tests OSM junction finding and acute-turn splitting on ways built in memory by Make. Make adds
 * each node once, shares it between every way listing its id, and appends the way to that node's
 * references once per listing.
 */
using System.Collections.Generic;
using System.Linq;
using OSM2Airport;
using Xunit;

namespace OSM2Airport.Tests
{
    public class OSMTests
    {
        /// <summary>
        /// Nodes and ways referenced as OSM.Load leaves them.
        /// </summary>
        static OSM Make(params (ulong id, Road.RoadTypes type, (ulong id, double x, double z)[] nodes)[] ways)
        {
            OSM osm = new OSM();
            foreach (var (id, type, nodes) in ways)
            {
                Way way = new Way() { id = id, RoadType = type, nodes = nodes.Select(o => o.id).ToList() };
                osm.Ways.Add(id, way);
                foreach (var (nid, x, z) in nodes)
                {
                    if (!osm.Nodes.ContainsKey(nid))
                        osm.Nodes.Add(nid, new Node() { id = nid, pos = new Pos() { x = x, z = z } });
                    osm.Nodes[nid].references.Add(way);
                }
            }
            return osm;
        }

        [Fact]
        public void GetJunctions_NeedsTwoAirsideWays()
        {
            OSM osm = Make(
                (10, Road.RoadTypes.Taxiway, new[] { (1ul, 0.0, 0.0), (2ul, 10.0, 0.0), (3ul, 20.0, 0.0) }),
                (11, Road.RoadTypes.Runway, new[] { (2ul, 10.0, 0.0), (4ul, 10.0, 10.0) }),
                (12, Road.RoadTypes.CarRoad, new[] { (3ul, 20.0, 0.0), (5ul, 20.0, 10.0) }));

            // Node 2 joins a taxiway and a runway. Node 3 joins the taxiway and a CarRoad, which
            // is not enough, and the other nodes lie on a single way.
            Assert.Equal(new ulong[] { 2 }, osm.GetJunctions().Select(o => o.id));
        }

        [Fact]
        public void AcuteTurnAtLastInnerNode_SplitsTheTaxiwayThere()
        {
            // The path runs east to (200, 0) and then turns back towards (100, 10), so the turn at
            // node 3 (index 2) is acute.
            OSM osm = Make((10, Road.RoadTypes.Taxiway, new[] { (1ul, 0.0, 0.0), (2ul, 100.0, 0.0), (3ul, 200.0, 0.0), (4ul, 100.0, 10.0) }));
            Way way = osm.Ways[10];
            way.Calculate(osm);

            int bad = way.TestForAcuteTurn();
            way.SplitTaxiway(osm, bad);

            // The split keeps node 3 in both ways. The angle counts show angles are rebuilt for
            // each part: 2 for three nodes and 1 for two.
            Assert.Equal(2, bad);
            Way split = osm.Ways.Values.Single(o => o != way);
            Assert.Equal(new ulong[] { 1, 2, 3 }, way.nodes);
            Assert.Equal(new ulong[] { 3, 4 }, split.nodes);
            Assert.Equal(2, way.angles.Count);
            Assert.Single(split.angles);
            Assert.Equal(0, way.TestForAcuteTurn());
            // Each node's references hold exactly the ways that now hold it.
            foreach (Node node in osm.Nodes.Values)
                Assert.Equal(osm.Ways.Values.Where(o => o.nodes.Contains(node.id)).OrderBy(o => o.id), node.references.Cast<Way>().OrderBy(o => o.id));
        }
    }
}
