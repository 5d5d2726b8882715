/*
 * Tests Road geometry, id registration and name helpers. The assembly attribute stops tests in
 * every class from running in parallel, since Road.Roads and Pos.Nodes are static and each test
 * class's constructor clears them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using OSM2Airport;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace OSM2Airport.Tests
{
    public class RoadTests
    {
        public RoadTests()
        {
            Road.Roads.Clear();
            Pos.Nodes.Clear();
        }

        /// <summary>
        /// A road whose knots share the nodes of Pos.Nodes, as SyncKnots leaves them.
        /// </summary>
        internal static Road MakeRoad(ulong id, Road.RoadTypes type, params (double x, double z)[] points)
        {
            // A width of 20 gives a half-width of 10 for the PointOnRoad checks; GeometryTests
            // builds its roads here too.
            Road road = new Road() { id = id, RoadType = type, width = 20 };
            foreach (var (x, z) in points)
                road.knots.Add(new Knot() { road = road, pos = Pos.Nodes[Pos.Add(x, z, id)] });
            return road;
        }

        [Fact]
        public void Calculate_SetsHeadingsLengthsAndConnections()
        {
            // Northward first: Atan2 gives -π/2, which comes out as 3π/2.
            Road road = MakeRoad(1, Road.RoadTypes.Taxiway, (0, 0), (0, 10), (-30, 10));
            Road other = MakeRoad(2, Road.RoadTypes.Taxiway, (-30, 10), (-30, 50));

            road.Calculate();
            // An empty road must not throw.
            new Road().Calculate();

            Assert.Equal(3 * Math.PI / 2, road.knots[0].angle_out, 9);
            Assert.Equal(10, road.knots[0].length_out, 9);
            // From (0, 10) to (−30, 10), Atan2(0, −30) is π with length 30. The last knot copies π
            // with length 0, and the total length is 10 + 30 = 40.
            Assert.Equal(Math.PI, road.knots[1].angle_out, 9);
            Assert.Equal(30, road.knots[1].length_out, 9);
            Assert.Equal(Math.PI, road.knots[2].angle_out, 9);
            Assert.Equal(0, road.knots[2].length_out);
            Assert.Empty(road.knots[0].connections);
            // Only the last knot's node (−30, 10) is shared with road 2.
            Assert.Equal(new[] { other }, road.knots[2].connections);
            Assert.Equal(40, road.length, 9);
        }

        [Fact]
        public void SettingId_RegistersTheRoad()
        {
            Road road = new Road() { id = 7 };

            Assert.Same(road, Road.Roads[7]);
            // Id 0 is not registered, so Roads still holds one road.
            new Road() { id = 0 };
            Assert.Single(Road.Roads);
        }

        [Fact]
        public void NextGeneric_FollowsHighestNumber()
        {
            // "B" does not match the pattern, and nothing matches "carroad", which therefore
            // starts at 1.
            var roads = new List<Road> { new Road() { name = "taxiway1" }, new Road() { name = "taxiway4" }, new Road() { name = "B" } };

            Assert.Equal("taxiway5", Road.NextGeneric(roads, "taxiway"));
            Assert.Equal("carroad1", Road.NextGeneric(roads, "carroad"));
        }

        [Fact]
        public void MakeSayAndMakeRead_SpellRunwayNames()
        {
            Assert.Equal("zero niner left", Road.MakeSay("09L", true));
            Assert.Equal("two seven", Road.MakeSay("27", true));
            Assert.Equal("09 left", Road.MakeRead("09L", true));
            Assert.Equal("27", Road.MakeRead("27", true));
            // Outside runways a trailing L stays a letter.
            Assert.Equal("zero niner L", Road.MakeSay("09L", false));
            Assert.Equal("09L", Road.MakeRead("09L", false));
        }

        [Fact]
        public void PointOnRoad_UsesHalfWidthAndMargin()
        {
            Road road = MakeRoad(1, Road.RoadTypes.Runway, (0, 0), (100, 0));

            // With half-width 10, z = 9 is inside and z = 11 is not. At x = 115, t clamps to 1 and
            // the distance is 15. A margin of 2 reaches 12, and −1 shrinks the limit to 9, below
            // 9.5.
            Assert.True(road.PointOnRoad(new Pos() { x = 50, z = 9 }, 0));
            Assert.False(road.PointOnRoad(new Pos() { x = 50, z = 11 }, 0));
            Assert.False(road.PointOnRoad(new Pos() { x = 115, z = 0 }, 0));
            Assert.True(road.PointOnRoad(new Pos() { x = 50, z = 11 }, 2));
            Assert.False(road.PointOnRoad(new Pos() { x = 50, z = 9.5 }, -1));
        }

        [Fact]
        public void AddKnot_PutsKnotFirstOrLast()
        {
            Road road = MakeRoad(1, Road.RoadTypes.Taxiway, (0, 0), (10, 0));
            Knot first = new Knot() { pos = new Pos() { x = -5 } };
            Knot last = new Knot() { pos = new Pos() { x = 15 } };

            // Index 0 inserts first and −1 appends, so the two original knots sit between them and
            // the last is at index 3.
            road.AddKnot(first, 0);
            road.AddKnot(last, -1);

            Assert.Same(first, road.knots[0]);
            Assert.Same(last, road.knots[3]);
            Assert.Equal(15, road.knots[3].pos.x);
        }
    }
}
