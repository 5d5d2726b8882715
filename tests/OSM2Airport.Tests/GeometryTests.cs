/*
 * Tests how Pos.Add shares nodes, how Junction.Calculate finds neighbours, how
 * Vector2.SegmentIntersection finds contacts and how Segment.GetCrosses finds crossings. xUnit
 * builds a new instance for each test, so the constructor clears every static registry before each
 * one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using OSM2Airport;
using Xunit;

namespace OSM2Airport.Tests
{
    public class GeometryTests
    {
        public GeometryTests()
        {
            Road.Roads.Clear();
            Pos.Nodes.Clear();
            Junction.Junctions.Clear();
            Segment.segments.Clear();
        }

        [Fact]
        public void PosAdd_SharesNodeWithinRoundingAndNumbersFrom100000()
        {
            // a and b differ by at most 0.00003 and share one node; c, 0.001 away, gets the next
            // number. A null x gives 0.
            ulong a = Pos.Add(1.00001, 2.00002, 1);
            ulong b = Pos.Add(1.00003, 2.0, 2);
            ulong c = Pos.Add(1.001, 2.0, 2);

            Assert.Equal(100000ul, a);
            Assert.Equal(a, b);
            Assert.Equal(new ulong[] { 1, 2 }, Pos.Nodes[a].References);
            Assert.Equal(100001ul, c);
            Assert.Equal(0ul, Pos.Add(null, 2.0, 1));
        }

        [Fact]
        public void JunctionCalculate_ListsTaxiwayNeighboursOnly()
        {
            RoadTests.MakeRoad(1, Road.RoadTypes.Taxiway, (-10, 0), (0, 0), (10, 0));
            RoadTests.MakeRoad(2, Road.RoadTypes.Taxiway, (0, -10), (0, 0), (0, 10));
            RoadTests.MakeRoad(3, Road.RoadTypes.CarRoad, (0, 0), (5, 5));
            // Fetches the node the three roads share, without naming a road.
            ulong center = Pos.Add(0, 0, null);
            Junction junction = new Junction() { Node = Pos.Nodes[center] };

            junction.Calculate();

            // Keyed by position: angles from the centre follow Atan2(−dz, dx), so (0, 10) gives
            // −π/2. The CarRoad's (5, 5) is absent, which leaves 4 neighbours.
            var byPosition = junction.Neighbors.Values.ToDictionary(o => (o.Node.x, o.Node.z));
            Assert.Equal(4, byPosition.Count);
            Assert.Equal(Math.PI, byPosition[(-10, 0)].Angle, 9);
            Assert.Equal(0, byPosition[(10, 0)].Angle, 9);
            Assert.Equal(Math.PI / 2, byPosition[(0, -10)].Angle, 9);
            Assert.Equal(-Math.PI / 2, byPosition[(0, 10)].Angle, 9);
            Assert.Equal(2ul, byPosition[(0, 10)].Road);
            // Both taxiways continue through the centre, so no neighbour is an endpoint.
            Assert.All(junction.Neighbors.Values, o => Assert.False(o.isEndpoint));
        }

        [Fact]
        public void JunctionCalculate_FlagsRoadEndingAtJunction()
        {
            RoadTests.MakeRoad(1, Road.RoadTypes.Taxiway, (-10, 0), (0, 0));
            RoadTests.MakeRoad(2, Road.RoadTypes.Gate, (0, 0), (0, 10));
            Junction junction = new Junction() { Node = Pos.Nodes[Pos.Add(0, 0, null)] };

            junction.Calculate();

            // The Gate road counts as a neighbour here, while the CarRoad in the previous test did
            // not.
            Assert.Equal(2, junction.Neighbors.Count);
            Assert.All(junction.Neighbors.Values, o => Assert.True(o.isEndpoint));
        }

        [Fact]
        public void SegmentIntersection_FindsContactWithinBothSegments()
        {
            // The contact is (4, 0): 4 from (0, 0) along ab and 2 from (4, −2) along cd. Parallel
            // segments, or lines meeting at x = 12 beyond ab, give null.
            var (contact, alongAb, alongCd) = Vector2.SegmentIntersection(new Vector2(0, 0), new Vector2(10, 0), new Vector2(4, -2), new Vector2(4, 8));

            Assert.Equal(new Vector2(4, 0), contact);
            Assert.Equal(4, alongAb.Value, 9);
            Assert.Equal(2, alongCd.Value, 9);
            Assert.Null(Vector2.SegmentIntersection(new Vector2(0, 0), new Vector2(10, 0), new Vector2(0, 1), new Vector2(10, 1)).Item1);
            Assert.Null(Vector2.SegmentIntersection(new Vector2(0, 0), new Vector2(10, 0), new Vector2(12, -2), new Vector2(12, 8)).Item1);
        }

        [Fact]
        public void GetCrosses_SkipsTheSameRoad()
        {
            Segment query = new Segment() { id = 1, index = 0, a = new Vector2(0, 0), b = new Vector2(10, 0) };
            Segment.segments.Add(query);
            Segment.segments.Add(new Segment() { id = 1, index = 1, a = new Vector2(2, -5), b = new Vector2(2, 5) });
            Segment.segments.Add(new Segment() { id = 2, index = 3, a = new Vector2(5, -5), b = new Vector2(5, 5) });
            Segment.segments.Add(new Segment() { id = 3, index = 0, a = new Vector2(0, 5), b = new Vector2(10, 5) });

            // Road 1's own segment at x = 2 is skipped and road 3's parallel one never meets. The
            // single cross with road 2 at (5, 0) carries 0, not that segment's index 3.
            var crosses = Segment.GetCrosses(query);

            Assert.Equal(new[] { new Segment.Cross(2, 0, new Vector2(5, 0)) }, crosses);
        }
    }
}
