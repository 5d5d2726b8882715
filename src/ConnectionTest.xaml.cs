/*
 * Runs connectivity checks over the current Airport's roads when the button is pressed and lists
 * findings in lbErrors. It first rebuilds the shared Segment.segments list from consecutive knot
 * pairs of every road whose type is below Guideline, and only then gives each such road a fresh
 * crosses list from Segment.GetCrosses, so all roads are tested against the same complete set. The
 * checks that follow read those crosses and look up crossed roads through Road.Roads by id:
 * unconnected roads, dead-end taxiways, close duplicate runway-taxiway contacts, stop gates and
 * hold points, and terminal gates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace OSM2Airport
{
    /// <summary>
    /// Interaction logic for ConnectionTest.xaml
    /// </summary>
    public partial class ConnectionTest : Window
    {
        public ConnectionTest()
        {
            InitializeComponent();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            Airport airport = Airport.GetAirport();
            if (airport == null) return;
            // Clearing drops segments left from a previous run, which would otherwise be tested
            // again.
            Segment.segments.Clear();
            // Only taxiways, gates and runways take part in the connection tests.
            foreach (Road road in airport.roads.Where(o => o.RoadType < Road.RoadTypes.Guideline))
            {
                for(int i=0; i<road.knots.Count - 1; i++)
                {
                    // A road with n knots yields n-1 segments, each tagged with the road id and
                    // the index of its first knot; a road with fewer than two knots yields none.
                    Segment.segments.Add(new Segment() { a = road.knots[i].ToVector2(), b = road.knots[i + 1].ToVector2(), id = road.id, index = i});
                }
            }
            foreach(Road road in airport.roads.Where(o => o.RoadType < Road.RoadTypes.Guideline))
            {
                // Crosses are appended in segment order, so crosses[0] lies on the lowest-indexed
                // segment that meets another road.
                road.crosses = new List<Segment.Cross>();
                for (int i = 0; i < road.knots.Count - 1; i++)
                {
                    Segment segment = new Segment() { a = road.knots[i].ToVector2(), b = road.knots[i + 1].ToVector2(), id = road.id, index = i };
                    foreach (var s in Segment.GetCrosses(segment))
                    {
                        road.crosses.Add(s);
                    }
                }
            }
            lbErrors.Items.Clear();
            lbErrors.Items.Add("Checking for roads missing connections");
            // Names are sorted and get a #Instance suffix when Instance exceeds 1, so repeated
            // names stay distinguishable.
            foreach (var road in airport.roads.Where(o => o.RoadType < Road.RoadTypes.Guideline && o.crosses.Count == 0).OrderBy(o=>o.name).Select(o=>o.name + (o.Instance>1? $"#{o.Instance}":"")).ToList())
            {
                lbErrors.Items.Add("ERROR: " + road + " is not connected");
            }
            lbErrors.Items.Add("Checking for taxiways going nowhere");
            // A taxiway with exactly one crossing is reported as a dead end.
            foreach (var road in airport.roads.Where(o => o.RoadType == Road.RoadTypes.Taxiway && o.crosses.Count == 1).OrderBy(o => o.name).Select(o => o.name + (o.Instance > 1 ? $"#{o.Instance}" : "")).ToList())
            {
                lbErrors.Items.Add("WARNING: Taxiway " + road + " goes nowhere");
            }
            lbErrors.Items.Add("Checking for runways to taxiway connections");
            List<Segment.Cross> taxiways = new List<Segment.Cross>();
            foreach (var road in airport.roads.Where(o => o.RoadType == Road.RoadTypes.Runway))
            {
                // Reset per runway, so closeness is judged only among contacts on the same runway.
                taxiways.Clear();
                foreach(var cross in road.crosses)
                {
                    bool err = false;
                    var r = airport.roads.Where(o => o.id == cross.road).SingleOrDefault();
                    if (r != null && r.RoadType == Road.RoadTypes.Taxiway)
                    {
                        // Earlier contacts are matched by road name rather than id, so separate
                        // pieces of one named taxiway count together; contacts at (0,0) and (9,12)
                        // are 15 apart and pass, while (0,0) and (9,11) are about 14.2 apart and
                        // fail.
                        foreach (var cr in taxiways.Where(o => Road.Roads[o.road].name == Road.Roads[cross.road].name))
                        {
                            if ((cross.contact - cr.contact).Length() < 15) err = true;
                        }
                    }
                    if (err)
                    {
                        lbErrors.Items.Add("ERROR: RUNWAY " + road.name + " has multiple close connection with taxiway " + r.name);
                    } else {
                        // Only contacts that did not raise an error become reference points for
                        // later ones.
                        taxiways.Add(cross);
                    }
                }
            }
            lbErrors.Items.Add("Checking STOP GATES and HOLD POINTS");
            foreach (var road in airport.roads.Where(o => o.RoadType == Road.RoadTypes.Taxiway))
            {
                bool hasstops = false;
                // Gate types 2 and 3 are stop gates; each needs saved_gateroads and its road needs
                // at least one runway crossing.
                foreach(var knot in road.knots.Where(o => o.gatetype == 2 || o.gatetype == 3))
                {
                    hasstops = true;
                    if (string.IsNullOrEmpty(knot.saved_gateroads))
                    {
                        lbErrors.Items.Add("ERROR: STOP GATE ERROR ON ROAD " + road.name + (road.Instance>1?$"#{road.Instance}":"") + ": the gate has no valid saved_gateroads");
                    }
                }
                if (hasstops)
                {
                    if(!road.crosses.Where(o=>Road.Roads[o.road].RoadType == Road.RoadTypes.Runway).Any())
                    {
                        lbErrors.Items.Add("ERROR: STOP GATE on road " + road.name + (road.Instance > 1 ? $"#{road.Instance}" : "") + " has no runway cross");
                    }
                }
                // Gate type 4 marks a hold point, which needs both name and sayname.
                foreach(var knot in road.knots.Where(o=>o.gatetype==4 && (string.IsNullOrEmpty(o.sayname) || string.IsNullOrEmpty(o.name))))
                {
                    lbErrors.Items.Add("ERROR: HOLD POINT ERROR ON ROAD " + road.name + (road.Instance > 1 ? $"#{road.Instance}" : "") + ": the hold point has no valid name and/or sayname");
                }
            }
            lbErrors.Items.Add("Checking Terminals (gates) for issues");
            foreach (var road in airport.roads.Where(o => o.RoadType == Road.RoadTypes.Gate))
            {   
                // The else-if chain reports only the first connection problem found for a gate.
                if(road.crosses.Count == 0)
                {
                    lbErrors.Items.Add("ERROR: Terminal gate is not connected to the taxiways: " + road.name);
                } else
                if (Road.Roads[road.crosses[0].road].RoadType != Road.RoadTypes.Taxiway)
                {
                    lbErrors.Items.Add("ERROR: Terminal gate's first connection has to be a taxiway: " + road.name);
                } else
                if (road.crosses.Where(o => Road.Roads[o.road].RoadType == Road.RoadTypes.Taxiway).Count() > 1)
                {
                    lbErrors.Items.Add("ERROR: Only one taxiway contact allowed per terminal gate: " + road.name);
                } else
                if (road.crosses[0].index > 2)
                {
                    lbErrors.Items.Add("ERROR: Terminal gate's first connection has to be close to the beginning of the road(maybe flipped): " + road.name);
                }
                // Length is checked even when a connection error was already reported.
                if(road.length < 30)
                {
                    lbErrors.Items.Add("ERROR: Terminal gate is too short: " + road.name);
                }
            }
            lbErrors.Items.Add("All tests complete.");
        }
    }
}
