/*
 * Runs the editor's main window: each menu command creates, opens, saves or imports into the
 * shared Airport, or opens another window, and commands that change the data end with Redraw.
 * Redraw rebuilds the static Road, Pos and Junction registries from the current airport, then
 * draws map tiles and every road on the canvas C. It also sets _center and _scale, which the click
 * handler uses to turn junction positions into canvas pixels, so clicks only find junctions after
 * a Redraw has run.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;

namespace OSM2Airport
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Set in the constructor, so it holds the most recently constructed window.
        /// </summary>
        public static MainWindow Main { get; private set; }

        /// <summary>
        /// The tile server refuses requests without a User-Agent naming the program.
        /// </summary>
        public static HttpClient httpclient = new HttpClient() { DefaultRequestHeaders = { { "User-Agent", "OSM2Airport" } } };

        /// <summary>
        /// Built once per window from the process's working directory at construction.
        /// </summary>
        public string TileRoot { get; } = Environment.CurrentDirectory + "\\tiles";

        /// <summary>
        /// Null until a file is opened or saved; while null, Save falls through to the Save As
        /// dialog.
        /// </summary>
        string _filepath;
        /// <summary>
        /// The last imported OSM data, cleared by New and Open and handed to the diagram window.
        /// </summary>
        OSM _osm;
        /// <summary>
        /// Created on first use and reused afterwards.
        /// </summary>
        AirportDiagram _diagram;
        /// <summary>
        /// The canvas point of world (0, 0) and the metres per pixel, both set by Redraw.
        /// </summary>
        Point _center;
        double _scale;

        public MainWindow()
        {
            InitializeComponent();
            Main = this;
            // No Redraw runs here, so the canvas stays empty until a menu command draws it.
            Airport.MakeNew();
        }

        internal void RoadPropertyChanged()
        {
            // Only flags the change; the canvas is not redrawn.
            Airport.FlagChange();
        }

        void Menu_Click(object sender, RoutedEventArgs e)
        {
            // The header text picks the job.
            if (!(e.OriginalSource is MenuItem item) || !(item.Header is string s))
                return;

            // Fetched before the switch. New and Open replace the airport, but neither case reads
            // this local afterwards; their Redraw fetches the new one.
            Airport airport = Airport.GetAirport();

            switch (s)
            {
                case "New":
                    Airport.MakeNew();
                    // Environment roads are cleared as well, because Redraw draws them together
                    // with the airport's roads.
                    AirportEnvironment.GetEnv().roads.Clear();
                    _osm = null;
                    _filepath = null;
                    Title = "OSM2Airport";
                    Redraw();
                    break;
                case "Open...":
                    OpenFileDialog open = new OpenFileDialog() { Filter = "Airport|*.airport" };
                    if (open.ShowDialog() != true)
                        break;
                    // Load also reads the environment beside the file and terminals.csv in its
                    // folder.
                    if (!Airport.Load(open.FileName))
                    {
                        // On failure _filepath and _osm keep their values, yet the canvas is still
                        // redrawn from what GetAirport now returns.
                        MessageBox.Show("Could not load " + open.FileName);
                        Redraw();
                        break;
                    }
                    _osm = null;
                    _filepath = open.FileName;
                    Redraw();
                    break;
                // The guarded case must come before the plain "Save" case, so Save writes directly
                // only when a path is known.
                case "Save" when _filepath != null:
                    airport.Save(_filepath);
                    break;
                case "Save":
                case "Save As...":
                    SaveFileDialog save = new SaveFileDialog() { Filter = "Airport|*.airport" };
                    if (save.ShowDialog() != true)
                        break;
                    _filepath = save.FileName;
                    airport.Save(_filepath);
                    break;
                case "Import OSM Json...":
                    OpenFileDialog json = new OpenFileDialog() { Filter = "OSM Json|*.json" };
                    if (json.ShowDialog() != true)
                        break;
                    // The airport's latitude and longitude are passed as the reference position
                    // for the import.
                    OSM osm = OSM.Load(json.FileName, new Position(airport.Latitude, airport.Longitude));
                    if (osm == null)
                    {
                        MessageBox.Show("Could not read " + json.FileName);
                        break;
                    }
                    // Kept whatever the import dialog returns, and the canvas is redrawn
                    // afterwards in every case.
                    _osm = osm;
                    new ImportOSMJson() { OSMData = osm }.ShowDialog();
                    Redraw();
                    break;
                case "Airport Diagram":
                case "Background":
                    airport.PrepPreview();
                    // The diagram hides itself when closed, so the same window is shown again.
                    _diagram ??= new AirportDiagram();
                    // Set on every opening, because the same window serves both menu items.
                    _diagram.BackgroundMode = s == "Background";
                    if (_diagram.LoadAirport(airport, _osm))
                    {
                        _diagram.Show();
                        _diagram.Activate();
                    }
                    else
                        MessageBox.Show("The background is drawn from OSM data: import an OSM file first.");
                    break;
                case "Connection Test":
                    new ConnectionTest().Show();
                    break;
                case "Airport Properties":
                    // Only an OK result flags a change and redraws.
                    if (new AirportProperties() { DataContext = airport }.ShowDialog() == true)
                    {
                        Airport.FlagChange();
                        Redraw();
                    }
                    break;
                case "Help":
                    new Help().Show();
                    break;
            }
        }

        /// <summary>
        /// Rebuilds the shared road, node and junction lists as Load leaves them, then draws the
        /// map tiles and every road, fitted to the canvas.
        /// </summary>
        void Redraw()
        {
            Airport airport = Airport.GetAirport();
            // Clearing first means roads and nodes of a previous airport do not linger. Roads with
            // id 0 are left out of Roads, as the id setter does.
            Road.Roads.Clear();
            Pos.Nodes.Clear();
            Junction.Junctions.Clear();
            foreach (Road road in airport.roads.Where(o => o.id != 0))
                Road.Roads[road.id] = road;
            airport.SyncKnots();
            airport.PrepPreview();
            // The keys are copied first, so the loop does not enumerate the dictionary while
            // Retest runs.
            foreach (ulong id in Pos.Nodes.Keys.ToList())
                Junction.Retest(id);
            // Clearing ItemsSource first makes the combo box rebind even when Terminals is the
            // same collection.
            cmbTerminal.ItemsSource = null;
            cmbTerminal.ItemsSource = airport.Terminals;

            // The bounds start at 0, so the world origin is always on the map, with 200 m on every
            // side.
            var roads = AirportEnvironment.GetEnv().roads.Concat(airport.roads).ToList();
            double minX = 0, minZ = 0, maxX = 0, maxZ = 0;
            foreach (Knot k in roads.SelectMany(o => o.knots))
            {
                minX = Math.Min(minX, k.pos.x);
                maxX = Math.Max(maxX, k.pos.x);
                minZ = Math.Min(minZ, k.pos.z);
                maxZ = Math.Max(maxZ, k.pos.z);
            }
            minX -= 200; minZ -= 200; maxX += 200; maxZ += 200;
            // Metres per pixel; the center is the canvas point of world (0, 0).
            _scale = Math.Max((maxX - minX) / C.ActualWidth, (maxZ - minZ) / C.ActualHeight);
            // World z grows upward while canvas Y grows downward, so Y is measured from maxZ.
            _center = new Point(-minX / _scale, maxZ / _scale);
            C.Children.Clear();

            // Map tiles: K metres per degree as in OSM.proj, and a zoom at which a tile spans
            // about 256 pixels.
            double K = 256 * 156543.03 / 360, lat0 = airport.Latitude, lon0 = airport.Longitude;
            double cos0 = Math.Cos(lat0 * Math.PI / 180);
            // A tile at this zoom spans 360/2^zoom degrees, which is 360·cos0·K/2^zoom metres.
            // Dividing by 256·_scale gives its width in 256-pixel units. Example: at the equator
            // with 2 m per pixel, log2(about 78272) is 16.26, so zoom is 16, clamped to 1 to 19.
            int zoom = (int)Math.Clamp(Math.Round(Math.Log2(360 * cos0 * K / (256 * _scale))), 1, 19);
            double n = Math.Pow(2, zoom);
            // Standard tile x from longitude, treating world x as metres east of lon0 on a flat
            // local projection.
            int TileX(double x) => (int)Math.Floor((lon0 + x / (cos0 * K) + 180) / 360 * n);
            // Standard Web Mercator tile y from latitude, so a larger z (further north) gives a
            // smaller tile y.
            int TileY(double z) => (int)Math.Floor((1 - Math.Asinh(Math.Tan((lat0 + z / K) * Math.PI / 180)) / Math.PI) / 2 * n);
            // Inverts both formulas: a tile corner goes back to longitude and latitude, then to
            // canvas pixels.
            Point Corner(int x, int y) => new Point(
                _center.X + (x / n * 360 - 180 - lon0) * cos0 * K / _scale,
                _center.Y - (Math.Atan(Math.Sinh(Math.PI * (1 - 2 * y / n))) * 180 / Math.PI - lat0) * K / _scale);
            // The right bound is the world x of the canvas's right edge, (width − center.X)·scale.
            for (int x = TileX(minX); x <= TileX((C.ActualWidth - _center.X) * _scale); x++)
            {
                // Tile rows run from the top (maxZ) down to the world z of the canvas's bottom
                // edge.
                for (int y = TileY(maxZ); y <= TileY((_center.Y - C.ActualHeight) * _scale); y++)
                {
                    OSMTile tile = OSMTile.Init($"\\{zoom}\\{x}\\{y}.png");
                    Point nw = Corner(x, y), se = Corner(x + 1, y + 1);
                    // The size comes from the two projected corners, so each tile is stretched to
                    // fit the flat projection.
                    Image image = new Image() { Source = tile.ImageSource, Stretch = Stretch.Fill, Width = se.X - nw.X, Height = se.Y - nw.Y };
                    Canvas.SetLeft(image, nw.X);
                    Canvas.SetTop(image, nw.Y);
                    C.Children.Add(image);
                    if (!tile.IsTileLoaded)
                    {
                        // Only IsTileLoaded notifies, once the download is in the cache.
                        tile.PropertyChanged += (o, e) => image.Source = tile.ImageSource;
                        // Subscribing before HitTile means no notification raised during the call
                        // is missed.
                        tile.HitTile();
                    }
                }
            }

            // Environment areas first, so the airport's roads are drawn over them.
            foreach (Road road in roads)
            {
                // Each redraw builds a new view carrying this redraw's center and scale, replacing
                // the road's earlier view.
                road.View = new RoadView(road, _center, _scale);
                C.Children.Add(road.View);
                road.View.RenderRoad();
            }
        }

        void C_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Opens the nearest junction within 10 pixels of the click.
            Point click = e.GetPosition(C);
            // Junction pixels are computed as in Redraw. With nothing within 10 px, FirstOrDefault
            // yields the default tuple, whose junction is null.
            Junction junction = Junction.Junctions
                .Select(o => (junction: o, distance: (new Point(_center.X + o.Node.x / _scale, _center.Y - o.Node.z / _scale) - click).Length))
                .Where(o => o.distance <= 10)
                .OrderBy(o => o.distance)
                .FirstOrDefault().junction;
            if (junction == null)
                return;
            // Calculated just before opening, so the view sees the current roads.
            junction.Calculate();
            new JunctionView() { Junction = junction }.ShowDialog();
        }

        void cmbTerminal_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Marks the gates of the chosen terminal and redraws the roads whose mark changed.
            Terminal terminal = cmbTerminal.SelectedItem as Terminal;
            // Only roads that already have a view, and only the airport's own roads. A null
            // terminal clears every mark.
            foreach (Road road in Airport.GetAirport().roads.Where(o => o.View != null))
            {
                bool selected = terminal != null && road.Terminal == terminal;
                // Skipping unchanged roads avoids re-rendering them.
                if (road.View.IsSelected == selected)
                    continue;
                road.View.IsSelected = selected;
                road.View.RenderRoad();
            }
        }
    }
}
