/*
 * Draws one Road onto the canvas G in screen coordinates. It redraws whenever the road raises
 * PropertyChanged and then notifies the main window. World x and z become screen points through
 * Center and Scale. Aprons and later road types are drawn as a filled outline through their knots.
 * Other roads are drawn piece by piece between consecutive knots: each piece is a width-scaled
 * rectangle with a centre line, and each knot gets a diamond whose colours show selection and
 * junction status.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace OSM2Airport
{
    /// <summary>
    /// Interaction logic for RoadView.xaml
    /// </summary>
    public partial class RoadView : UserControl
    {
        public bool IsSelected
        {
            get { return (bool)GetValue(IsSelectedProperty); }
            set { SetValue(IsSelectedProperty, value); }
        }
        /// <summary>
        /// IsSelected is registered without a change callback, so setting it alone does not redraw;
        /// it only changes colours at the next RenderRoad.
        /// </summary>
        public static readonly DependencyProperty IsSelectedProperty = DependencyProperty.Register(nameof(IsSelected), typeof(bool), typeof(RoadView), new PropertyMetadata(false));
        public static readonly DependencyProperty RoadProperty = DependencyProperty.Register(nameof(Road), typeof(Road), typeof(RoadView));
        public Road Road
        {
            get { return (Road)GetValue(RoadProperty); }
            set { SetValue(RoadProperty, value); }
        }
        public Point Center { get; set; }
        public double Scale { get; set; }
        public RoadView(Road road, Point center, double scale)
        {
            InitializeComponent();
            this.Center = center;
            this.Scale = scale;
            this.Road = road;
            Road.PropertyChanged += PropertyChange;
        }

        private void PropertyChange(object? sender, PropertyChangedEventArgs e)
        {
            RenderRoad();
            if (this.Road != null)
                MainWindow.Main.RoadPropertyChanged();
        }
        /// <summary>
        /// Maps world x and z to screen space: x grows to the right and z grows upward, so z is
        /// subtracted from the screen Y. With Center (400,300) and Scale 2, (100,50) maps to
        /// (450,275).
        /// </summary>
        Point MtoXY(double x, double z)
        {
            return new Point(Center.X + x / Scale, Center.Y - z / Scale);
        }
        internal void RenderRoad()
        {
            if (Road == null) return;
            // Types ordered at or after Apron are drawn as closed areas, with the knots as polygon
            // corners; only Apron itself gets the light fill.
            if (Road.RoadType >= Road.RoadTypes.Apron)
            {
                var polygon = new Polygon()
                {
                    Fill = Road.RoadType == Road.RoadTypes.Apron ? new SolidColorBrush(System.Windows.Media.Color.FromRgb(248, 248, 248)) : Brushes.SeaGreen,
                    Stroke = Brushes.Green,
                    StrokeThickness = 1,
                    Opacity = 0.6,
                };
                foreach (var knot in Road.knots)
                {
                    polygon.Points.Add(MtoXY(knot.pos.x, knot.pos.z));
                }
                G.Children.Clear();
                G.Children.Add(polygon);
                return;
            }
            Road.Calculate();
            if (Road.knots.Count == 0) return;

            G.Children.Clear();
            // The first knot is tested here because the loop below only checks the far end of each
            // piece.
            var endIsJunction = Junction.Junctions.Where(o => o.Node.id == Road.knots[0].pos.id).Any();
            var endPoint = MtoXY(Road.knots[0].pos.x, Road.knots[0].pos.z);
            // The diamond is 10 units across, centred on the point; for (100,50) its left tip is
            // at (95,50).
            // Coordinates are written in the invariant culture, so decimals keep their points.
            Geometry dot(Point pt) => Geometry.Parse(FormattableString.Invariant($"M{pt.X - 5},{pt.Y} l5,-5l5,5l-5,5z"));
            G.Children.Add(new Path() { Stroke = IsSelected ? Brushes.Red : endIsJunction ? Brushes.Black : Brushes.LimeGreen, Fill = endIsJunction || IsSelected ? Brushes.Red : Brushes.White, StrokeThickness = endIsJunction ? 2 : 1, Data = dot(endPoint) });
            for (int i = 1; i < Road.knots.Count; i++)
            {
                Point next(Point point, double r, double s)
                {
                    return new Point(point.X + s * Math.Cos(r), point.Y - s * Math.Sin(r));
                }

                var pt = MtoXY(Road.knots[i].pos.x, Road.knots[i].pos.z);
                // This angle follows ordinary maths orientation. The screen Y difference is
                // reversed because screen Y grows downward, which matches the minus sign in next.
                double theta = Math.Atan2(endPoint.Y - pt.Y, pt.X - endPoint.X);
                // A and B sit half the road width to one side of the piece, and C and D sit on the
                // other side. A width of 30 at Scale 1.5 gives a 10-pixel offset.
                Point A = next(endPoint, theta - Math.PI / 2, Road.width / 2 / Scale);
                Point B = next(pt, theta - Math.PI / 2, Road.width / 2 / Scale);
                Point C = next(pt, theta + Math.PI / 2, Road.width / 2 / Scale);
                Point D = next(endPoint, theta + Math.PI / 2, Road.width / 2 / Scale);
                G.Children.Add(new Path() { Stroke = Brushes.Blue, StrokeThickness = 1, Data = Geometry.Parse(FormattableString.Invariant($"M{A.X},{A.Y}L{B.X},{B.Y}L{C.X},{C.Y}L{D.X},{D.Y}z")) });
                G.Children.Add(new Line() { X1 = endPoint.X, Y1 = endPoint.Y, X2 = pt.X, Y2 = pt.Y, Stroke = IsSelected ? Brushes.Orange : Brushes.Yellow, StrokeThickness = 2 });
                endIsJunction = Junction.Junctions.Where(o => o.Node.id != 0 && o.Node.id == Road.knots[i].pos.id).Any();
                G.Children.Add(new Path() { Stroke = IsSelected ? Brushes.Red : endIsJunction ? Brushes.Black : Brushes.LimeGreen, Fill = endIsJunction && !IsSelected ? Brushes.Red : Brushes.White, StrokeThickness = endIsJunction ? 2 : 1, Data = dot(pt) });
                // The current knot becomes the start of the next piece.
                endPoint = pt;
            }
        }
    }
}
