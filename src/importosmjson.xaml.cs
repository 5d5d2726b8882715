/*
 * Builds airport layout data from parsed OSM data in a WPF window. Setting OSMData runs Analyse,
 * which sorts ways and nodes into feature lists held in dependency properties, then makes the data
 * the DataContext. Button_Click takes the clicked button's text as a command key, deletes existing
 * roads of the matching type from the current Airport or AirportEnvironment, and rebuilds them
 * from the list Analyse produced, taking each knot position from OSMData.Nodes. OSMData must
 * therefore be set before any import button is used, because each import case iterates those
 * lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using System.Windows;

namespace OSM2Airport
{
    /// <summary>
    /// Interaction logic for ImportOSMJson.xaml
    /// </summary>
    public partial class ImportOSMJson : Window
    {
        /// <summary>
        /// Elements defaults to 0, while the list properties are registered with an empty
        /// PropertyMetadata and so stay null until Analyse assigns them.
        /// </summary>
        public static readonly DependencyProperty ElementsProperty = DependencyProperty.Register("Elements", typeof(int), typeof(ImportOSMJson), new PropertyMetadata(0));
        public static readonly DependencyProperty RunwaysProperty = DependencyProperty.Register("Runways", typeof(List<Way>), typeof(ImportOSMJson), new PropertyMetadata());
        public static readonly DependencyProperty TaxiwaysProperty = DependencyProperty.Register("Taxiways", typeof(List<Way>), typeof(ImportOSMJson), new PropertyMetadata());
        public static readonly DependencyProperty GateWaysProperty = DependencyProperty.Register("GateWays", typeof(List<Way>), typeof(ImportOSMJson), new PropertyMetadata());
        public static readonly DependencyProperty GatesProperty = DependencyProperty.Register("Gates", typeof(List<Node>), typeof(ImportOSMJson), new PropertyMetadata());
        public static readonly DependencyProperty TaxiCarProperty = DependencyProperty.Register("TaxiCar", typeof(List<Way>), typeof(ImportOSMJson), new PropertyMetadata());
        public static readonly DependencyProperty CarRoadsProperty = DependencyProperty.Register("CarRoads", typeof(List<Way>), typeof(ImportOSMJson), new PropertyMetadata());
        public static readonly DependencyProperty BuildingsProperty = DependencyProperty.Register("Buildings", typeof(List<Way>), typeof(ImportOSMJson), new PropertyMetadata());
        public static readonly DependencyProperty ApronsProperty = DependencyProperty.Register("Aprons", typeof(List<Way>), typeof(ImportOSMJson), new PropertyMetadata());

        /// <summary>
        /// Backing store for OSMData, read by the import cases to look up node positions by node
        /// id.
        /// </summary>
        OSM _osm;

        public int Elements { get { return (int)GetValue(ElementsProperty); } set { SetValue(ElementsProperty, value); } }
        public List<Way>? Runways { get { return (List<Way>?)GetValue(RunwaysProperty); } set { SetValue(RunwaysProperty, value); } }
        public List<Way>? Taxiways { get { return (List<Way>?)GetValue(TaxiwaysProperty); } set { SetValue(TaxiwaysProperty, value); } }
        public List<Way>? GateWays { get { return (List<Way>?)GetValue(GateWaysProperty); } set { SetValue(GateWaysProperty, value); } }
        public List<Node>? Gates { get { return (List<Node>?)GetValue(GatesProperty); } set { SetValue(GatesProperty, value); } }
        public List<Way>? TaxiCar { get { return (List<Way>?)GetValue(TaxiCarProperty); } set { SetValue(TaxiCarProperty, value); } }
        public List<Way>? CarRoads { get { return (List<Way>?)GetValue(CarRoadsProperty); } set { SetValue(CarRoadsProperty, value); } }
        public List<Way>? Buildings { get { return (List<Way>?)GetValue(BuildingsProperty); } set { SetValue(BuildingsProperty, value); } }
        public List<Way>? Aprons { get { return (List<Way>?)GetValue(ApronsProperty); } set { SetValue(ApronsProperty, value); } }

        /// <summary>
        /// The order matters: the data is stored first, then the lists are rebuilt, then
        /// DataContext changes.
        /// </summary>
        public OSM OSMData { get { return _osm; } set { _osm = value; Analyse(value); DataContext = value; } }

        public ImportOSMJson()
        {
            InitializeComponent();
        }

        private void Analyse(OSM osm)
        {
            // On null the lists and Elements keep whatever values they had before, which is null
            // and 0 if no data was ever set.
            if (osm == null)
                return;

            // Only runways whose ref holds a slash are kept, because the import splits that ref
            // into two direction names, e.g. "09/27".
            Runways = osm.Ways.Values.Where(o => o.RoadType == Road.RoadTypes.Runway && o.tags.ContainsKey("ref") && o.tags["ref"].Contains("/")).ToList();
            Taxiways = osm.Ways.Values.Where(o => o.RoadType == Road.RoadTypes.Taxiway && !o.IsBad).ToList();
            TaxiCar = osm.Ways.Values.Where(o => o.RoadType == Road.RoadTypes.TaxiCar).ToList();
            // Car roads need at least two nodes.
            CarRoads = osm.Ways.Values.Where(o => o.RoadType == Road.RoadTypes.CarRoad && o.nodes.Count > 1).ToList();
            Aprons = osm.Ways.Values.Where(o => o.RoadType == Road.RoadTypes.Apron).ToList();
            // The result joins two sets: building-type ways tagged aeroway, or building=hangar or
            // building=roof, and any way referenced by a Relation whose aeroway tag is not
            // "aerodrome", whatever its road type. Distinct drops a way that matches both.
            Buildings = osm.Ways.Values.Where(o => o.RoadType == Road.RoadTypes.Building && o.tags!=null && (o.tags.ContainsKey("aeroway") || (o.tags.ContainsKey("building") && (o.tags["building"] == "hangar" || o.tags["building"] == "roof")))).Concat(osm.Ways.Values.Where(o => o.references != null && o.references.Where(p => p is Relation && p.tags.ContainsKey("aeroway") && p.tags["aeroway"] != "aerodrome").Count() > 0)).Distinct().ToList();
            // A gate is a parking_position node referenced by exactly one way; the Gates import
            // relies on that count when it calls Single to fetch that way.
            Gates = osm.Nodes.Keys.Where(o => osm.Nodes[o].tags != null && osm.Nodes[o].tags.ContainsKey("aeroway") && osm.Nodes[o].tags["aeroway"] == "parking_position" && osm.Nodes[o].references.Where(p => p is Way).Count() == 1).Select(o => osm.Nodes[o]).ToList();
            // Ways tagged aeroway=parking_position that carry a ref; they are imported as gate
            // roads alongside the node-based gates.
            GateWays = osm.Ways.Keys.Where(o => osm.Ways[o].tags != null && osm.Ways[o].tags.ContainsKey("aeroway") && osm.Ways[o].tags["aeroway"] == "parking_position" && osm.Ways[o].tags.ContainsKey("ref")).Select(o => osm.Ways[o]).ToList();
            // The total counts six lists; TaxiCar and GateWays are not added in.
            Elements = Aprons.Count + Buildings.Count + CarRoads.Count + Runways.Count + Gates.Count + Taxiways.Count;
        }

        void Button_Click(object sender, RoutedEventArgs e)
        {
            // The button's string content is the command key matched by the switch below; clicks
            // from other sources, or buttons without string content, are ignored.
            if (!(e.Source is Button button) || !(button.Content is String s))
                return;

            Airport? airport = Airport.GetAirport();
            AirportEnvironment? environment = AirportEnvironment.GetEnv();

            // Nothing is imported when there is no airport or it has no roads list.
            if (airport?.roads == null)
                return;

            // Shared index for the removal loops; cases that clear two lists reset it to 0 between
            // them.
            int i = 0;

            switch(s)
            {
                case "#0-Taxiways":
                    // The index advances only when nothing is removed, so adjacent matches are not
                    // skipped: for [Taxiway, Taxiway, Runway] the first two are removed at index
                    // 0, then the Runway is passed over.
                    while (i < airport.roads.Count)
                        if (airport.roads[i].RoadType == Road.RoadTypes.Taxiway)
                            airport.roads.RemoveAt(i);
                        else
                            ++i;

                    foreach (Way way in Taxiways)
                    {
                        // A generic name is computed from the current roads list; because each
                        // road is added before the next way is processed, later calls see the
                        // earlier generated names.
                        string name = way.tags.ContainsKey("ref")?way.tags["ref"]: Road.NextGeneric(airport.roads, "taxiway");
                        Road road = new Road() { type = (int)Road.RoadTypes.Taxiway, name = name, width = 20.0, knots = new System.Collections.ObjectModel.ObservableCollection<Knot>(), View = null };
                        foreach(ulong node in way.nodes)
                        {
                            // Each knot copies the position of its OSM node, so every node id in
                            // the way must be present in OSMData.Nodes.
                            var knot = new Knot() { road = road, pos = OSMData.Nodes[node].pos };

                            // A holding_position node with a ref marks the knot as a holding point
                            // and keeps the ref text in saved_gateroads.
                            if (OSMData.Nodes[node].tags!=null && 
                                OSMData.Nodes[node].tags.ContainsKey("aeroway") && 
                                OSMData.Nodes[node].tags["aeroway"]== "holding_position" && 
                                OSMData.Nodes[node].tags.ContainsKey("ref"))
                            {
                                knot.saved_gateroads = OSMData.Nodes[node].tags["ref"];
                                knot.gatetype = (int)Knot.GateTypes.Holding;
                            }
                            road.knots.Add(knot);
                        }
                        airport.roads.Add(road);
                    }
                    MessageBox.Show("Imported Taxiways");
                    break;
                case "#1-Gates":
                    while (i < airport.roads.Count)
                        if (airport.roads[i].RoadType == Road.RoadTypes.Gate)
                            airport.roads.RemoveAt(i);
                        else
                            ++i;

                    foreach (var gate in Gates)
                    {
                        // Gates without a ref all get the name "gate_", so names can repeat.
                        string name = "gate_" + (gate.tags.ContainsKey("ref") ? gate.tags["ref"] : "");
                        Road road = new Road() { type = (int)Road.RoadTypes.Gate, name = name, width = 10.0, knots = new System.Collections.ObjectModel.ObservableCollection<Knot>(), View = null };
                        // The gate road follows every node of the one way that references the gate
                        // node, not just the gate node itself.
                        foreach (var node in ((Way)gate.references.Where(p=>p is Way).Single()).nodes)
                        {
                            road.knots.Add(new Knot() { road = road, pos = OSMData.Nodes[node].pos });
                        }
                        airport.roads.Add(road);
                    }

                    // Parking-position ways become Gate roads too, after the node-based gates,
                    // with the same naming and width.
                    foreach (var way in GateWays)
                    {
                        string name = "gate_" + (way.tags.ContainsKey("ref") ? way.tags["ref"] : "");
                        Road road = new Road() { type = (int)Road.RoadTypes.Gate, name = name, width = 10.0, knots = new System.Collections.ObjectModel.ObservableCollection<Knot>(), View = null };
                        foreach (var node in way.nodes)
                        {
                            road.knots.Add(new Knot() { road = road, pos = OSMData.Nodes[node].pos });
                        }
                        airport.roads.Add(road);
                    }
                    MessageBox.Show("Imported Gates");
                    break;
                case "#2-Runways":
                    while (i < airport.roads.Count)
                        if (airport.roads[i].RoadType == Road.RoadTypes.Runway)
                            airport.roads.RemoveAt(i);
                        else
                            ++i;

                    foreach (Way runway in Runways)
                    {
                        // "09/27" gives ["09", "27"]; any further parts after a second slash are
                        // ignored.
                        string[] refs = runway.tags.ContainsKey("ref")?runway.tags["ref"].Split("/"):new string[] { "", "" };
                        // TryParse writes 0 into width when it fails, which is why the default has
                        // to be restored below.
                        double width = 46.0;
                        // A width tag that does not parse keeps the 46 m default.
                        if (runway.tags.ContainsKey("width") && !double.TryParse(runway.tags["width"], out width))
                            width = 46.0;

                        // Each OSM runway becomes two Roads, one per landing direction, sharing
                        // width and the same fixed approach values.
                        Road road0 = new Road() { type = (int)Road.RoadTypes.Runway, name = refs[0], width = width, knots = new System.Collections.ObjectModel.ObservableCollection<Knot>(), View = null, sayname = Road.MakeSay(refs[0],true), readname = Road.MakeRead(refs[0], true),
                            enter_altitude = 7000.0, glide_slope = 3.0, glide_slope_start_distance = 40000.0, maximum_faf_speed = 200.0 };
                        Road road1 = new Road() { type = (int)Road.RoadTypes.Runway, name = refs[1], width = width, knots = new System.Collections.ObjectModel.ObservableCollection<Knot>(), View = null, sayname = Road.MakeSay(refs[1], true), readname = Road.MakeRead(refs[1], true),
                            enter_altitude = 7000.0, glide_slope = 3.0, glide_slope_start_distance = 40000.0, maximum_faf_speed = 200.0 };

                        // road0 keeps the way's node order while road1 inserts at the front, so
                        // nodes A, B, C yield A, B, C and C, B, A.
                        foreach (var node in runway.nodes)
                        {
                            road0.knots.Add(new Knot() { road = road0, pos = OSMData.Nodes[node].pos });
                            road1.knots.Insert(0, new Knot() { road = road1, pos = OSMData.Nodes[node].pos });
                        }

                        airport.roads.Add(road0);
                        airport.roads.Add(road1);
                    }
                    MessageBox.Show("Imported Runways");
                    break;
                case "#4-Taxi Car":
                    while (i < airport.roads.Count)
                        if (airport.roads[i].RoadType == Road.RoadTypes.TaxiCar)
                            airport.roads.RemoveAt(i);
                        else
                            ++i;
                    foreach(Way way in TaxiCar)
                    {
                        Road road = new Road() { type = (int)Road.RoadTypes.TaxiCar, name = Road.NextGeneric(airport.roads, "taxicar"), width = 3.0, knots = new System.Collections.ObjectModel.ObservableCollection<Knot>(), View = null };
                        foreach (ulong node in way.nodes)
                        {
                            road.knots.Add(new Knot() { road = road, pos = OSMData.Nodes[node].pos });
                        }
                        airport.roads.Add(road);
                    }
                    MessageBox.Show("Imported Taxi Cars");
                    break;
                case "#5-Car Roads":
                    // Groups car roads by highway tag into labels like "secondary (12)" for the
                    // filter dialog.
                    List<string> map = CarRoads.GroupBy(o => o.tags["highway"]).Select(o => $"{o.Key} ({o.Count()})").ToList();
                    OSMFilter filter = new OSMFilter() { Map = map };
                    // Cancelling the dialog leaves the existing car roads untouched, because
                    // removal happens only after this check.
                    if (filter.ShowDialog() == false)
                        break;
                    // Strips the " (count)" suffix to recover the tag value: "secondary (12)"
                    // becomes "secondary".
                    List<string> result = (from object? o in filter.items.SelectedItems select ((string)o).Substring(0,((string)o).IndexOf(" ("))).ToList();

                    while (i < airport.roads.Count)
                        if (airport.roads[i].RoadType == Road.RoadTypes.CarRoad)
                            airport.roads.RemoveAt(i);
                        else
                            ++i;

                    foreach (Way way in CarRoads.Where(o=>result.Contains(o.tags["highway"])))
                    {
                        string name = Road.NextGeneric(airport.roads, "carroad");
                        // Width starts at 0.0 and stays there for highway values not listed in the
                        // switch, such as "residential".
                        Road road = new Road() { type = (int)Road.RoadTypes.CarRoad, name = name, width = 0.0, traffic_density = 0.2, traffic_industrial = 0.05, knots = new System.Collections.ObjectModel.ObservableCollection<Knot>(), View = null };
                        switch (way.tags["highway"])
                        {
                            case "secondary":
                            case "secondary_link":
                                road.width = 6.0;
                                break;
                            case "tertiary":
                            case "tertiary_link":
                                road.width = 5.0;
                                break;
                            case "motorway":
                            case "motorway_link":
                                road.width = 12.0;
                                break;
                            case "trunk":
                            case "trunk_link":
                                road.width = 9.0;
                                break;
                            case "primary":
                            case "primary_link":
                                road.width = 7.0;
                                break;
                        }

                        foreach (ulong node in way.nodes)
                        {
                            road.knots.Add(new Knot() { road = road, pos = OSMData.Nodes[node].pos });
                        }
                        airport.roads.Add(road);
                    }
                    MessageBox.Show("Imported Car roads");
                    break;
                // Aprons are removed from both the airport and the environment, but new ones are
                // added only to the environment.
                case "#101-Aprons":
                    while (i < airport.roads.Count)
                        if (airport.roads[i].RoadType == Road.RoadTypes.Apron)
                            airport.roads.RemoveAt(i);
                        else
                            ++i;

                    i = 0;
                    while (i < environment.roads.Count)
                        if (environment.roads[i].RoadType == Road.RoadTypes.Apron)
                            environment.roads.RemoveAt(i);
                        else
                            ++i;

                    foreach (Way way in Aprons)
                    {
                        string name = (way.tags!=null && way.tags.ContainsKey("name")) ? way.tags["name"] : "";
                        // Unlike the airport imports, this road is typed through RoadType and its
                        // knots get no road back-reference.
                        Road road = new Road(true) { RoadType = Road.RoadTypes.Apron, name = name, knots = new System.Collections.ObjectModel.ObservableCollection<Knot>(), View = null};
                        foreach (ulong node in way.nodes)
                        {
                            road.knots.Add(new Knot(true) { pos = OSMData.Nodes[node].pos });
                        }
                        environment.roads.Add(road);
                    }
                    MessageBox.Show("Imported Aprons");
                    break;
                // Same pattern as aprons: old buildings are cleared from both lists and the
                // rebuilt ones go only into the environment.
                case "#102-Buildings":
                    while (i < airport.roads.Count)
                        if (airport.roads[i].RoadType == Road.RoadTypes.Building)
                            airport.roads.RemoveAt(i);
                        else
                            ++i;

                    i = 0;
                    while (i < environment.roads.Count)
                        if (environment.roads[i].RoadType == Road.RoadTypes.Building)
                            environment.roads.RemoveAt(i);
                        else
                            ++i;

                    foreach (Way way in Buildings)
                    {
                        string name = (way.tags != null && way.tags.ContainsKey("name")) ? way.tags["name"] : "";
                        Road road = new Road(true) { RoadType = Road.RoadTypes.Building, name = name, knots = new System.Collections.ObjectModel.ObservableCollection<Knot>(), View = null};
                        foreach (ulong node in way.nodes)
                        {
                            road.knots.Add(new Knot(true) { pos = OSMData.Nodes[node].pos });
                        }
                        environment.roads.Add(road);
                    }
                    MessageBox.Show("Imported Buildings");
                    break;
            }
        }

        /// <summary>
        /// Converts degrees to radians, e.g. 180 gives π.
        /// </summary>
        public static double Radians(double degrees)
        {
            return degrees * System.Math.PI / 180.0d;
        }

        /// <summary>
        /// Scales a degree difference to metres: at latitude 0 the scale is 256 × 156543.03 / 360 ≈
        /// 111,319 per degree, and at latitude 60 cosine halves it to ≈ 55,660. A null lat or deg
        /// throws InvalidOperationException on Value.
        /// </summary>
        private double proj(double? lat, double? deg)
        {
            double zoom = 256 * (156543.03 / 360.0);
            double scale = System.Math.Cos(Math.PI*lat.Value/180.0) * zoom;

            return deg.Value * scale;
        }
        private Pos PositionsToM(Position center, Position point)
        {
            // x scales the longitude offset by the center latitude's cosine, while z uses latitude
            // 0 so the latitude offset gets no cosine reduction; a point 0.001° north of center
            // gives z ≈ 111.3.
            Pos res = new Pos() { x = proj(center.Latitude, point.Longitude - center.Longitude), z = proj(0.0, point.Latitude - center.Latitude) };
            return res;
        }
    }
}
