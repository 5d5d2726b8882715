/*
 * Draws a plan of an airport onto the canvas C in a WPF window and lets the user pan and zoom it.
 * LoadAirport finds padded world extents and sets shiftX and shiftY so that a world point (x, z)
 * lands at canvas (shiftX + x, shiftY − z). It then adds layers from bottom to top: ground,
 * environment polygons, road outlines, runway surfaces and markings, centerlines, connection dots,
 * hold lines, and labels placed away from earlier labels. Every drawing helper reads shiftX and
 * shiftY, so it gives correct positions only after LoadAirport has set them. The mouse handlers
 * and Me_SizeChanged change Scale, OffsetX and OffsetY, and LoadAirport sets refreshing so that
 * the next activation writes the canvas to a PNG.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Path = System.Windows.Shapes.Path;

namespace OSM2Airport
{
    /// <summary>
    /// Interaction logic for AirportDiagram.xaml
    /// </summary>
    public partial class AirportDiagram : Window
    {
        /// <summary>
        /// Scale defaults to 0.5. Each change runs ChangeScale, which sizes the canvas from ExtentX
        /// and ExtentZ, so the extents must be set before Scale is for the canvas size to be right.
        /// </summary>
        public static readonly DependencyProperty ScaleProperty = DependencyProperty.Register("Scale", typeof(double), typeof(AirportDiagram), new PropertyMetadata(0.5, ChangeScale));
        /// <summary>
        /// OffsetX and OffsetY are the view offsets that the drag, wheel and fit code write. They
        /// start at 0.
        /// </summary>
        public static readonly DependencyProperty OffsetXProperty = DependencyProperty.Register("OffsetX", typeof(double), typeof(AirportDiagram), new PropertyMetadata(0.0));
        public static readonly DependencyProperty OffsetYProperty = DependencyProperty.Register("OffsetY", typeof(double), typeof(AirportDiagram), new PropertyMetadata(0.0));
        /// <summary>
        /// World-to-canvas shift set by LoadAirport: shiftX = −minX puts the padded left edge at
        /// canvas x 0, and shiftY = maxZ puts the padded top edge at canvas y 0, with y growing as
        /// z falls.
        /// </summary>
        private double shiftX = 0, shiftY = 0;
        /// <summary>
        /// ExtentX and ExtentZ are the padded world width and height in world units. ExtentZ /
        /// ExtentX is stored in Ratio. Me_SizeChanged and CreateBitmapFromCanvas use the extents.
        /// </summary>
        internal double Ratio, ExtentX, ExtentZ;
        /// <summary>
        /// dragFrom is the pointer position relative to the window when a drag starts, and
        /// translateStart is OffsetX and OffsetY at that moment. C_MouseMove measures from both.
        /// </summary>
        private Point dragFrom, translateStart;
        /// <summary>
        /// refreshing is set by LoadAirport and cleared by the first Me_Activated after it, so each
        /// load writes the bitmap once.
        /// </summary>
        private bool _dragging, refreshing;

        public double Scale { get { return (double)GetValue(ScaleProperty); } set { SetValue(ScaleProperty, value); } }
        /// <summary>
        /// Setting Scale resizes the canvas to the width and height extents, as LoadAirport does.
        /// </summary>
        private static void ChangeScale(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var diag = (AirportDiagram)d;
            // For example, ExtentX 3000 and a new Scale of 0.5 give a canvas 1500 wide.
            diag.C.Width = diag.ExtentX * (double)e.NewValue;
            diag.C.Height = diag.ExtentZ * (double)e.NewValue;
        }

        public double OffsetX
        {
            get { return (double)(GetValue(OffsetXProperty)); }
            set { SetValue(OffsetXProperty, value); }
        }
        public double OffsetY
        {
            get { return (double)(GetValue(OffsetYProperty)); }
            set { SetValue(OffsetYProperty, value); }
        }

        /// <summary>
        /// When true, LoadAirport uses a fixed 10000 by 10000 area centred on the world origin at
        /// scale 1, draws coastlines from the OSM data, and adds no label borders to the canvas.
        /// </summary>
        public bool BackgroundMode { get; set; } = false;

        public AirportDiagram()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Returns the laid-out size of the text in the given font, or in Arial when none is given,
        /// with pixels-per-dip fixed at 1. The label builders use it to size their borders.
        /// </summary>
        private Size MeasureString(string candidate, double fontSize, Typeface? typeface = null)
        {
            typeface ??= new Typeface("Arial");
            var formattedText = new FormattedText(
                candidate,
                System.Globalization.CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight,
                typeface,
                fontSize,
                Brushes.Black,
                1);

            return new Size(formattedText.Width, formattedText.Height);
        }

        /// <summary>
        /// Brings an angle difference into [−π, π] with at most one 2π shift, so only inputs within
        /// (−3π, 3π) are guaranteed to end in range. For example, 3π/2 becomes −π/2.
        /// </summary>
        private double WrapTurn(double turn)
        {
            if (turn > Math.PI) turn -= 2 * Math.PI;
            if (turn < -Math.PI) turn += 2 * Math.PI;
            return turn;
        }
        /// <summary>
        /// Returns the point l away from (x, z) along heading a. Heading 0 moves toward +x and
        /// heading π/2 lowers z, which after the Z negation moves down on the canvas.
        /// </summary>
        private (double, double) NextLine(double x, double z, double a, double l) 
        {
            return ((x + l * Math.Cos(a)), (z - l * Math.Sin(a)));
        }
        /// <summary>
        /// Point form of the same step. It is used both on world points and, with the same sign
        /// rule, where canvas coordinates are stepped.
        /// </summary>
        private Point NextLine(Point p, double a, double l)
        {
            return new Point(p.X + l * Math.Cos(a), p.Y - l * Math.Sin(a));
        }
        /// <summary>
        /// Builds the yellow centreline through a road's knots in canvas coordinates. Where the
        /// heading changes by more than 0.05 rad, it cuts the corner with an arc of radius
        /// road.width. Any exception, for example from a road with no knots, leaves the returned
        /// Grid empty.
        /// </summary>
        private Grid MakeCenterline(Road road)
        {
            Grid ret = new Grid();
            try
            {
                Path p = new Path() { Stroke = Brushes.Yellow, StrokeThickness = 0.75 };
                GeometryGroup gg = new GeometryGroup();
                // Centerline path
                double x1 = shiftX + road.knots[0].pos.x, z1 = shiftY - road.knots[0].pos.z, x2 = 0, z2 = 0;

                // Only interior knots get corners. The first knot is the start point and the last
                // is joined straight after the loop.
                for (int i = 1; i < road.knots.Count() - 1; i++)
                {
                    x2 = shiftX + road.knots[i].pos.x;
                    z2 = shiftY - road.knots[i].pos.z;
                    double a1 = road.knots[i - 1].angle_out, a2 = road.knots[i].angle_out;
                    // turn is the incoming heading minus the outgoing one, so it has the opposite
                    // sign to the turn used in MakeRoad.
                    double turn = a1 - a2;
                    if (Math.Abs(turn) > 0.05)
                    {
                        // Tangent length for an arc of radius road.width that turns by turn. For
                        // example, width 10 and a turn of 0.5 rad give 10·tan(0.25) ≈ 2.55.
                        double tl = Math.Abs(road.width * Math.Tan(turn / 2));
                        // x2 and z2 are already canvas coordinates, in which moving forward along
                        // heading a adds l·sin a to the canvas Y. So cx1/cz1 steps back along the
                        // incoming heading, and cx2/cz2 steps forward along the outgoing one.
                        double cx1 = x2 - tl * Math.Cos(a1), cz1 = z2 - tl * Math.Sin(a1);
                        double cx2 = x2 + tl * Math.Cos(a2), cz2 = z2 + tl * Math.Sin(a2);

                        gg.Children.Add(new LineGeometry() { StartPoint = new Point(x1, z1), EndPoint = new Point(cx1, cz1) });
                        // The arc runs from the incoming tangent point to the outgoing one. It
                        // sweeps counterclockwise only when turn is in (0, π).
                        gg.Children.Add(
                            new PathGeometry()
                            {
                                Figures = new PathFigureCollection()
                                {
                                    new PathFigure
                                    {
                                        StartPoint = new Point(cx1, cz1),
                                        Segments = new PathSegmentCollection()
                                        {
                                            new ArcSegment
                                            {
                                                Size = new Size(road.width, road.width),
                                                SweepDirection = (turn>0 && turn<Math.PI) ? SweepDirection.Counterclockwise : SweepDirection.Clockwise,
                                                Point = new Point(cx2,cz2)
                                            }
                                        }
                                    }
                                }
                            });
                        // The next straight piece starts where the arc ended, not at the knot
                        // itself.
                        x1 = cx2;
                        z1 = cz2;
                    }
                    else
                    {
                        gg.Children.Add(new LineGeometry() { StartPoint = new Point(x1, z1), EndPoint = new Point(x2, z2) });
                        x1 = x2;
                        z1 = z2;
                    }
                }
                // The last knot is always joined with a straight line, whatever the previous turn
                // was.
                x2 = shiftX + road.knots[road.knots.Count() - 1].pos.x;
                z2 = shiftY - road.knots[road.knots.Count() - 1].pos.z;
                gg.Children.Add(new LineGeometry() { StartPoint = new Point(x1, z1), EndPoint = new Point(x2, z2) });
                p.Data = gg;
                ret.Children.Add(p);
            }
            catch { }
            return ret;
        }
        /// <summary>
        /// Builds a filled outline half a road width either side of the knots. It goes out along
        /// the side at angle_out − π/2, across the far end, back along the opposite side, and
        /// closes at the first knot. Points are collected in world coordinates and turned into path
        /// markup at the end. Any exception leaves the returned Grid empty.
        /// </summary>
        private Grid MakeRoad(Road road, Color fillColor, Color borderColor)
        {
            Grid ret = new Grid();
            try
            {
                // Layout of path: the first knot's x and z, then triples of (command, x, z).
                // Command 0 means a straight line to the point, and any other value is a signed
                // arc radius ending at the point.
                List<double> path = new List<double>();
                path.Add(road.knots[0].pos.x);
                path.Add(road.knots[0].pos.z);
                path.Add(0); // Command to create a line
                // The first triple is a line from the first knot's centre out to its edge on the
                // first side.
                double x, z;
                (x, z) = NextLine(path[0], path[1], road.knots[0].angle_out - Math.PI / 2, road.width / 2);
                path.Add(x); path.Add(z);

                // Roads with three or more knots get a corner at each interior knot. The other
                // branch assumes exactly two knots and traces a rectangle, and a road with fewer
                // knots throws, which leaves the Grid empty.
                if (road.knots.Count > 2)
                {
                    int i;
                    for (i = 1; i < road.knots.Count - 1; i++)
                    {
                        // dangle is the turn at knot i. Below 0.01 rad the knot is treated as
                        // straight, and one edge point is placed along the bisector of the two
                        // headings, (a1 + a2)/2 − π/2.
                        double dangle = WrapTurn(road.knots[i].angle_out - road.knots[i - 1].angle_out);
                        if (Math.Abs(dangle) < 0.01)
                        {
                            (x, z) = NextLine(road.knots[i].pos.x, road.knots[i].pos.z, road.knots[i].angle_out - dangle / 2 - Math.PI / 2, road.width / 2);
                            path.Add(0); path.Add(x); path.Add(z);
                        }
                        else
                        {
                            // For a real turn, CornerArc gives the tangent point before the knot,
                            // a signed radius and the tangent point after it. These become a line
                            // triple followed by an arc triple.
                            double cx1, cz1, cx2, cz2, rx;
                            (cx1, cz1, rx, cx2, cz2) = CornerArc(road.knots[i].pos.x, road.knots[i].pos.z, road.width / 2, road.knots[i - 1].angle_out, road.knots[i].angle_out, road.knots[i - 1].length_out, road.knots[i].length_out);

                            path.Add(0); // Command to create a line
                            path.Add(cx1); path.Add(cz1);
                            path.Add(rx); path.Add(cx2); path.Add(cz2);
                        }
                    }
                    (x, z) = NextLine(road.knots[i].pos.x, road.knots[i].pos.z, road.knots[i - 1].angle_out - Math.PI / 2, road.width / 2);
                    // The loop leaves i at the last knot. Both far-end corners use knots[i −
                    // 1].angle_out, the heading of the final segment, because the last knot's own
                    // angle_out is not used for the end.
                    path.Add(0); path.Add(x); path.Add(z);
                    (x, z) = NextLine(road.knots[i].pos.x, road.knots[i].pos.z, road.knots[i - 1].angle_out + Math.PI / 2, road.width / 2);
                    path.Add(0); path.Add(x); path.Add(z);
                    // i steps back to the last interior knot so the return side visits the same
                    // knots in reverse order.
                    i--;
                    for (; i > 0; i--)
                    {
                        // On the way back the turn is previous minus current, the turn met when
                        // travelling backward. Headings passed to CornerArc are reversed by adding
                        // π, and the two segment lengths swap places.
                        double dangle = WrapTurn(road.knots[i - 1].angle_out - road.knots[i].angle_out);
                        // Adding π/2 to the bisector, instead of subtracting it, puts the edge
                        // point on the opposite side from the outward pass.
                        if (Math.Abs(dangle) < 0.01)
                        {
                            (x, z) = NextLine(road.knots[i].pos.x, road.knots[i].pos.z, road.knots[i].angle_out + dangle / 2 + Math.PI / 2, road.width / 2);
                            path.Add(0); path.Add(x); path.Add(z);
                        }
                        else
                        {
                            double cx1, cz1, cx2, cz2, rx;
                            (cx1, cz1, rx, cx2, cz2) = CornerArc(
                                road.knots[i].pos.x, road.knots[i].pos.z, 
                                road.width / 2, 
                                road.knots[i].angle_out + Math.PI, road.knots[i - 1].angle_out + Math.PI,
                                road.knots[i].length_out, road.knots[i - 1].length_out);
                            path.Add(0); // Command to create a line
                            path.Add(cx1); path.Add(cz1);
                            path.Add(rx); path.Add(cx2); path.Add(cz2);
                        }
                    }
                    (x, z) = NextLine(road.knots[i].pos.x, road.knots[i].pos.z, road.knots[i].angle_out + Math.PI / 2, road.width / 2);
                    // After the loop i is 0, so this is the first knot's edge on the return side.
                    // The closing z then returns to the centre point where the path began.
                    path.Add(0); path.Add(x); path.Add(z);
                }
                else
                {
                    (x, z) = NextLine(road.knots[1].pos.x, road.knots[1].pos.z, road.knots[0].angle_out - Math.PI / 2, road.width / 2);
                    path.Add(0); path.Add(x); path.Add(z);
                    (x, z) = NextLine(road.knots[1].pos.x, road.knots[1].pos.z, road.knots[0].angle_out + Math.PI / 2, road.width / 2);
                    path.Add(0); path.Add(x); path.Add(z);
                    (x, z) = NextLine(road.knots[0].pos.x, road.knots[0].pos.z, road.knots[0].angle_out + Math.PI / 2, road.width / 2);
                    path.Add(0); path.Add(x); path.Add(z);
                }

                Path drawing = new Path() { Stroke = new SolidColorBrush(borderColor), StrokeThickness = 1.0, Fill = new SolidColorBrush(fillColor) };
                // Path data is written in the invariant culture, so decimals keep their points. The
                // Z axis is negated because canvas Y grows downward while world Z grows northward.
                string data = FormattableString.Invariant($"M{shiftX + path[0]:f2},{shiftY - path[1]:f2} ");
                // Coordinates are shifted to the canvas and written with two decimals. In arcTo, a
                // positive radius sets sweep flag 0 and a negative one sets 1, and the large-arc
                // flag is always 0.
                string lineTo(double x, double z) { return FormattableString.Invariant($"L{shiftX + x:f2},{shiftY - z:f2} "); }
                string arcTo(double radius, double x, double z) { return FormattableString.Invariant($"A{Math.Abs(radius)},{Math.Abs(radius)} 0 0 {(radius > 0 ? 0 : 1)} {shiftX + x:f2},{shiftY - z:f2} "); }
                // Walks the triples. For a path of 2 + 3k numbers the last triple starts at i =
                // 3(k − 1), which still passes i < Count − 4.
                for (int i = 0; i < path.Count() - 4; i += 3)
                {
                    if (path[i + 2] == 0)
                        data += lineTo(path[i + 3], path[i + 4]);
                    else
                        data += arcTo(path[i + 2], path[i + 3], path[i + 4]);
                }
                // The closing z draws the final edge back to the first knot's centre.
                drawing.Data = Geometry.Parse(data + " z");

                ret.Children.Add(drawing);
            }
            catch { }
            return ret;
        }

        /// <summary>
        /// Builds a bordered text label centred on a canvas point. The border is the text size plus
        /// 6, and the margin shifts its top-left corner so the centre falls on position. For
        /// example, text measuring 40 × 16 gives a 46 × 22 border with margin (x − 23, y − 11).
        /// </summary>
        private Border MakeLabel(Point position, string label, Brush background, Brush foreground, Brush border, double fontSize)
        {
            Border b = new Border() { Background = background, BorderBrush = border, BorderThickness = new Thickness(1) };
            Size s = MeasureString(label, fontSize);
            b.Height = s.Height + 6;
            b.Width = s.Width + 6;
            b.Margin = new Thickness(position.X - (s.Width + 6) / 2,
                                     position.Y - (s.Height + 6) / 2, 0, 0);

            TextBlock tb = new TextBlock() { Text = label, FontFamily = new FontFamily("Arial"), FontSize = fontSize, Foreground = foreground, Background = Brushes.Transparent, VerticalAlignment = VerticalAlignment.Center, TextAlignment = TextAlignment.Center };
            b.Child = tb;
            return b;
        }

        /// <summary>
        /// Builds a two-line gate label with the size letter at 11 pt above the gate name at 14 pt.
        /// It is as wide as the wider line plus 6 and as tall as both lines plus 4, and it is
        /// centred on position in the same way as MakeLabel.
        /// </summary>
        private Border MakeGateLabel(Point position, string gate, string size)
        {
            Border b = new Border() { Background = Brushes.MediumSeaGreen, BorderBrush = Brushes.Black, BorderThickness = new Thickness(1) };
            Size s1 = MeasureString(size, 11);
            Size s2 = MeasureString(gate, 14);
            b.Height = s1.Height + s2.Height + 4;
            b.Width = Math.Max(s1.Width, s2.Width) + 6;
            b.Margin = new Thickness(position.X - b.Width / 2, position.Y - b.Height / 2, 0, 0);

            StackPanel sp = new StackPanel() { Orientation = Orientation.Vertical };
            sp.Children.Add(new TextBlock() { Text = size, FontSize = 11, Height = s1.Height, Foreground = Brushes.Black, HorizontalAlignment = HorizontalAlignment.Stretch, TextAlignment = TextAlignment.Center, Width = s1.Width + 2, Margin = new Thickness(2, 0, 2, 0) });
            sp.Children.Add(new TextBlock() { Text = gate, FontSize = 14, Height = s2.Height + 2, Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Stretch, TextAlignment = TextAlignment.Center, Width = s2.Width, Margin = new Thickness(2, 0, 2, 0) });
            b.Child = sp;
            return b;
        }

        /// <summary>
        /// Draws each segment of a gate road as a filled rectangle road.width wide, with discs at
        /// the interior knots to round the joints. It then writes the gate name, with "gate_"
        /// removed, three quarters of the way along each segment. It returns null if anything
        /// throws.
        /// </summary>
        private Grid RenderGate(Road road, Color buffer)
        {
            try
            {
                double size = 0.5;
                Brush border = Brushes.Gray, fill = new SolidColorBrush(buffer);
                Brush foreground = Brushes.Blue;
                double gateNumberFontSize = 15;
                double off = 0.75;
                Grid ret = new Grid();
                for (int i = 1; i < road.knots.Count; i++)
                {
                    Path p = new Path() { Stroke = border, StrokeThickness = size, Fill = fill };
                    double px1 = road.knots[i - 1].pos.x + shiftX, px2 = road.knots[i].pos.x + shiftX;
                    double py1 = shiftY - road.knots[i - 1].pos.z, py2 = shiftY - road.knots[i].pos.z;
                    // l is the segment's direction in canvas coordinates. pwx and pwz form a
                    // vector of length road.width pointing 90° from it.
                    double l = Math.Atan2(py2 - py1, px2 - px1);
                    double pwx = Math.Cos(l - Math.PI / 2) * road.width;
                    double pwz = Math.Sin(l - Math.PI / 2) * road.width;
                    double dist = Math.Sqrt(Math.Pow(px2 - px1, 2) + Math.Pow(py2 - py1, 2));
                    // pdx and pdz form the segment vector from the first knot to the second.
                    double pdx = Math.Cos(l) * dist, pdz = Math.Sin(l) * dist;
                    // The rectangle starts at the first knot, moves half a width to one side, runs
                    // along the segment, crosses the full width and comes back. Numbers are
                    // written in the current culture with "~" as the separator, so decimal commas
                    // become points before "~" becomes the comma that separates coordinates.
                    p.Data = Geometry.Parse($"M{px1}~{py1} l{pwx / 2}~{pwz / 2} l{pdx}~{pdz} l{-pwx}~{-pwz} l{-pdx}~{-pdz} z".Replace(",", ".").Replace("~", ","));
                    ret.Children.Add(p);
                    // The last knot gets no disc, so only joints between two segments are rounded.
                    if (i < road.knots.Count - 1)
                    {
                        Ellipse ellipse = new Ellipse() { Width = road.width, Height = road.width, Fill = fill, Stroke = fill, Margin = new Thickness(px2 - road.width / 2, py2 - road.width / 2, 0, 0), HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top };
                        ret.Children.Add(ellipse);
                    }
                }
                for (int i = 1; i < road.knots.Count; i++)
                {
                    double px1 = road.knots[i - 1].pos.x + shiftX, px2 = road.knots[i].pos.x + shiftX;
                    double py1 = shiftY - road.knots[i - 1].pos.z, py2 = shiftY - road.knots[i].pos.z;
                    double l = Math.Atan2(py2 - py1, px2 - px1);
                    double dist = Math.Sqrt(Math.Pow(px2 - px1, 2) + Math.Pow(py2 - py1, 2));
                    double dx = Math.Cos(l) * dist, dz = Math.Sin(l) * dist;
                    double xd = px1 + dx * off;
                    double zd = py1 + dz * off;
                    // Each segment gets its own copy of the name, placed at 75% of the segment's
                    // length.
                    Size s = MeasureString(road.name.Replace("gate_", ""), gateNumberFontSize);
                    TextBlock t = new TextBlock() { Text = road.name.Replace("gate_", ""), FontFamily = new FontFamily("Arial"), FontSize = gateNumberFontSize, Foreground = foreground, Background = Brushes.Transparent, Margin = new Thickness(xd - s.Width / 2, zd - s.Height / 2, 0, 0) };
                    ret.Children.Add(t);
                }
                return ret;
            }
            catch { }
            return null;
        }

        /// <summary>
        /// A left press starts a drag. It records the pointer position relative to the window, not
        /// the canvas, so that later moves are measured in the same frame as the offsets they
        /// change.
        /// </summary>
        private void C_MouseDown(object sender, MouseButtonEventArgs e)
        {
            C.Cursor = e.LeftButton == MouseButtonState.Pressed ? Cursors.Hand : Cursors.Arrow;
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                if (!_dragging)
                {
                    _dragging = true;
                    dragFrom = e.GetPosition(this);
                    translateStart = new Point(OffsetX, OffsetY);
                }
            }
        }

        /// <summary>
        /// Zooms by a factor of 1.05 per wheel event around the pointer. Changing the offsets by
        /// −Scale·(m − 1)·p keeps Offset + Scale·p unchanged for the canvas point p under the
        /// pointer.
        /// </summary>
        private void C_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            double m = e.Delta > 0 ? 1.05 : 1 / 1.05;
            // The limits are checked before the step, so Scale can pass them once. For example,
            // 3.98 × 1.05 gives 4.179, after which further zooming in is refused.
            if ((Scale < 0.1 && m < 1) || (Scale > 3.99 && m > 1)) return;
            Point origin = e.GetPosition(C);
            OffsetX -= Scale * (m - 1) * origin.X;
            OffsetY -= (m - 1) * Scale * origin.Y;
            Scale *= m;
        }

        /// <summary>
        /// While dragging, the offsets equal their values at drag start plus the pointer's movement
        /// since then.
        /// </summary>
        private void C_MouseMove(object sender, MouseEventArgs e)
        {
            if (_dragging)
            {
                var position = e.GetPosition(this);
                OffsetX = translateStart.X - (dragFrom.X - position.X);
                OffsetY = translateStart.Y - (dragFrom.Y - position.Y);
            }
        }

        /// <summary>
        /// Any button release ends a drag and restores the arrow cursor.
        /// </summary>
        private void C_MouseUp(object sender, MouseButtonEventArgs e)
        {
            C.Cursor = Cursors.Arrow;
            _dragging = false;
        }

        /// <summary>
        /// Refits the diagram to the window on resize, once LoadAirport has set extents of at least
        /// 1. It keeps 40 units of horizontal margin and 80 of vertical margin, as LoadAirport
        /// does.
        /// </summary>
        private void Me_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (ExtentX < 1 || ExtentZ < 1) return;
            double xs = (Width - 40) / ExtentX;
            double ys = (Height - 80) / ExtentZ;
            // Worked case: Width 1040 and ExtentX 2000 give xs = 0.5, and Height 880 and ExtentZ
            // 1000 give ys = 0.8. Scale becomes 0.5 and the width is the limiting axis.
            double s = xs < ys ? xs : ys;
            // The diagram is fitted to the limiting axis and centred on the other axis.
            Scale = s;
            OffsetX = 0; OffsetY = 0;
            // On the free axis, the point placed at the window's middle is canvas shiftY or
            // shiftX, which is world z = 0 or x = 0. It is not the middle of the diagram.
            if (s == xs)
                OffsetY = (Height - 20) / 2 - Scale * shiftY;
            else
                OffsetX = Width / 2 - Scale * shiftX;
        }

        /// <summary>
        /// Closing is cancelled and the window is only hidden, so the same instance can be shown
        /// again and reloaded.
        /// </summary>
        private void Me_Closing(object? sender, CancelEventArgs e)
        {
            e.Cancel = true;
            Hide();
        }

        /// <summary>
        /// Draws one runway's surface and white bars 1 m inside each displaced threshold, with the
        /// feet converted to metres. Only the direction whose first heading is at most π draws
        /// anything, which stops a runway and its Reciprocal from both painting the surface when
        /// their headings differ by π. The other direction returns an empty Grid.
        /// </summary>
        private Grid MakeRunway(Runway r)
        {
            Grid ret = new Grid();
            if (r.Road.knots[0].angle_out <= Math.PI)
            {
                ret = MakeRoad(r.Road, Color.FromRgb(128, 126, 120), Color.FromRgb(128, 126, 120));
                Point p1 = r.Road.PointDownRoad(ft2m(r.Road.displaced_treshold ?? 0) + 1, 0);
                // The far bar sits at the runway length minus the reciprocal's displaced
                // threshold, minus a further 1 m.
                Point p2 = r.Road.PointDownRoad(r.Road.length - ft2m(r.Reciprocal.Road.displaced_treshold ?? 0) - 1, 0);
                Point s1 = NextLine(p1, r.Road.knots[0].angle_out + Math.PI / 2, r.Road.width / 2);
                Point e1 = NextLine(p1, r.Road.knots[0].angle_out - Math.PI / 2, r.Road.width / 2);
                Point s2 = NextLine(p2, r.Road.knots[0].angle_out + Math.PI / 2, r.Road.width / 2);
                Point e2 = NextLine(p2, r.Road.knots[0].angle_out - Math.PI / 2, r.Road.width / 2);
                ret.Children.Add(new Line() { X1 = shiftX + s1.X, Y1 = shiftY - s1.Y, X2 = shiftX + e1.X, Y2 = shiftY - e1.Y, Stroke = Brushes.White, StrokeThickness = 3 });
                ret.Children.Add(new Line() { X1 = shiftX + s2.X, Y1 = shiftY - s2.Y, X2 = shiftX + e2.X, Y2 = shiftY - e2.Y, Stroke = Brushes.White, StrokeThickness = 3 });
            }
            return ret;
        }

        /// <summary>
        /// Returns an outline glyph for one runway-designator character, with its width and height
        /// in glyph units. Any character outside the ten digits and L, C, R throws
        /// IndexOutOfRangeException.
        /// </summary>
        private (Path, double, double) RunwayChar(char c)
        {
            var d = "0123456789LCR";
            var path = d.IndexOf(c) switch
            {
                0 => ("M3,18h3v-18h-6v18h3m-1.4,-3h2.8v-12h-2.8v12", 3, 18),
                1 => ("M1.1,18h1.1v-18h-1.6l-0.6,0.6v2.4h0.6v15h0.5", 1.1, 18),
                2 => ("M3,18h3v-3h-4.4v-1l4.4,-8.6v-5.2h-6v4.8h1.6v-1.8h2.8v1l-4.4,8.6v5.2h3", 3, 18),
                3 => ("M0,0h6v5l-2.2,2.2l2.2,2.2v8.6h-6v-3h4.8v-5l-2.8,-2.8l2.8,-2.8v-1.4h-4.8v-3", 3, 18),
                4 => ("M4.8,0h1.6l-2.5,11.2h2.5v-5.8h1.6v5.8h1.4v3h-1.4v3.8h-1.6v-3.8h-4.8l3.2,-14.2", 3.9, 18),
                5 => ("M0,0h6v3h-4.8v2.4h4.8v12.6h-6v-3h4.8v-6.6h-4.8v-8.4", 3, 18),
                6 => ("M4.4,0v2l-2.8,2.5v3.5h4.4v11h-6v-15l4.4,-4m0,11v5h-2.8v-5h2.8", 3, 19),
                7 => ("M0,0h7l-4.8,18h-1.6l4,-15h-4.6v-3", 3.5, 18),
                8 => ("M3,18 h3 v-9.1 l-1.1,-1.1 l1.1,-1.1 v-6.7 h-6 v6.7 l1.1,1.1 l-1.1,1.1 v9.1 h3 m-1.4,-3 h2.8 v-6.1 h-2.8 v6.1 m0,-8.3 h2.8 v-3.7 h-2.8 v3.7", 3, 18),
                9 => ("M0,0h6v15l-4.4,4v-2l2.8,-2.5v-3.5h-4.4v-11m1.6,3h2.8v5h-2.8v-5", 3, 18),
                10 => ("M3,18 h3 v-3 h-4.4 v-15 h-1.6 v18 h3", 3, 18),
                11 => ("M0,0h6v4.2h-1.6v-1.2h-2.8v12h2.8v-1.2h1.6v4.2h-6v-18", 3, 18),
                12 => ("M0,0 h6 v10.6 h-1.6 l1.6,7.4 h-1.6 l-1.6,-7.4 h-1.2 v7.4 h-1.6 v-18 m1.6,3 h2.8 v4.6 h-2.8 v-4.6", 3, 18),
                _ => throw new IndexOutOfRangeException()
            };
            Path p = new Path() { Stroke = Brushes.Black, StrokeThickness = 0.2, Fill = Brushes.White };
            p.Data = Geometry.Parse(path.Item1);
            // The second tuple value in the table is half the glyph width, so it is doubled here.
            // For example, '1' returns width 2.2 and height 18.
            return (p, 2 * path.Item2, path.Item3);
        }

        private Grid RunwayNumber(string text, Point p, double rotate)
        {
            //                    0  1    2  3  4    5  6  7  8  9  L  C  R
            double[] advances = { 6, 2.2, 6, 6, 7.8, 6, 6, 7, 6, 6, 6, 6, 6, 6 };
            // w is the total width of the designator. Two characters add a 4.4 gap between their
            // advances, except "11", which uses 12. For example, "27" gives 6 + 4.4 + 7 = 17.4.
            double w = advances["0123456789LCR".IndexOf(text[0])];
            if (text.Length == 2)
                w = text == "11" ? 12 : (w + 4.4 + advances["0123456789LCR".IndexOf(text[1])]);
            Grid g = new Grid();
            var (path, width, height) = RunwayChar(text[0]);
            // Each character of a two-character designator is moved sideways from the centre point
            // p by (w − its width)/2. The first moves toward rotate − π/2 and the second toward
            // rotate + π/2. For "27" these shifts are 5.7 and 5.2.
            Point pos = text.Length == 1 ? p : NextLine(p, rotate - Math.PI / 2, (w - width) / 2);

            TransformGroup t = new TransformGroup();
            // The glyph is rotated about its bottom centre (width/2, height). The translation then
            // moves that bottom centre onto the canvas position of pos.
            t.Children.Add(new RotateTransform((90 + rotate / Math.PI * 180), width / 2, height));
            t.Children.Add(new TranslateTransform(shiftX + pos.X - width / 2, shiftY - pos.Y - height));
            path.RenderTransform = t;
            g.Children.Add(path);
            if (text.Length == 1)
                return g;

            var (path2, width2, height2) = RunwayChar(text[1]);
            Point pos2 = NextLine(p, rotate + Math.PI / 2, (w - width2) / 2);

            TransformGroup t2 = new TransformGroup();
            t2.Children.Add(new RotateTransform((90 + rotate / Math.PI * 180), width2 / 2, height2));
            t2.Children.Add(new TranslateTransform(shiftX + pos2.X - width2 / 2, shiftY - pos2.Y - height2));
            path2.RenderTransform = t2;
            g.Children.Add(path2);
            return g;
        }

        /// <summary>
        /// Converts feet to metres. Runway marking sizes here are given in feet.
        /// </summary>
        private static double ft2m(double feet) { return feet * 0.3048; }

        /// <summary>
        /// Builds the white and amber markings for one runway direction. The designator glyphs go
        /// straight onto C, so they are added before the returned Grid and end up beneath it.
        /// </summary>
        private Grid MarkRunway(Runway r)
        {
            // stripe draws a white line of the given thickness from start to start + length along
            // the road, offset sideways by offset. A negative length draws backward from start.
            Line stripe(Road road, double start, double offset, double width, double length)
            {
                var p1 = road.PointDownRoad(start, offset);
                var p2 = road.PointDownRoad(start + length, offset);
                return new Line()
                {
                    Stroke = Brushes.White,
                    StrokeThickness = width,
                    X1 = shiftX + p1.X,
                    Y1 = shiftY - p1.Y,
                    X2 = shiftX + p2.X,
                    Y2 = shiftY - p2.Y,
                };
            }
            // segment is a centreline dash 2 units thick.
            Line segment(Road road, double start, double length)
            {
                return stripe(road, start, 0, 2, length);
            }

            Grid ret = new Grid();
            Point p;
            // Edge lines and centreline dashes are drawn only by the direction with heading at
            // most π, so each runway gets them once. The edge lines run between the two displaced
            // thresholds, 0.5 inside each edge.
            if (r.Road.knots[0].angle_out <= Math.PI)
            {
                Point runwayThreshold = r.Road.PointDownRoad(ft2m(r.Road.displaced_treshold ?? 0), 0);
                Point runwayEnd = r.Road.PointDownRoad(r.Road.length - ft2m(r.Reciprocal.Road.displaced_treshold ?? 0), 0);
                Point s1 = NextLine(runwayThreshold, r.Road.knots[0].angle_out + Math.PI / 2, r.Road.width / 2 - 0.5);
                Point e1 = NextLine(runwayThreshold, r.Road.knots[0].angle_out - Math.PI / 2, r.Road.width / 2 - 0.5);
                Point s2 = NextLine(runwayEnd, r.Road.knots[0].angle_out + Math.PI / 2, r.Road.width / 2 - 0.5);
                Point e2 = NextLine(runwayEnd, r.Road.knots[0].angle_out - Math.PI / 2, r.Road.width / 2 - 0.5);
                ret.Children.Add(new Line() { X1 = shiftX + s1.X, Y1 = shiftY - s1.Y, X2 = shiftX + s2.X, Y2 = shiftY - s2.Y, Stroke = Brushes.White, StrokeThickness = 1.5 });
                ret.Children.Add(new Line() { X1 = shiftX + e1.X, Y1 = shiftY - e1.Y, X2 = shiftX + e2.X, Y2 = shiftY - e2.Y, Stroke = Brushes.White, StrokeThickness = 1.5 });
                // rw is the runway length between the two displaced thresholds. The dashes start
                // center_start beyond each end of it, 390 ft when the name has a letter and 310 ft
                // otherwise.
                double rw = r.Road.length - ft2m(r.Road.displaced_treshold ?? 0) - ft2m(r.Reciprocal.Road.displaced_treshold ?? 0);
                double center_start = r.HasLetter ? ft2m(390) : ft2m(310);
                var center_length = rw - 2 * center_start;
                // The count of dash cycles is chosen so each cycle is about 61.5 m. unit then
                // stretches the cycles to fill the length exactly: cycles of 2.5·unit plus
                // 1.5·unit more.
                var cycles = Math.Floor((center_length - 36.9) / 61.5);
                // Example: center_length 1000 gives cycles = floor(963.1 / 61.5) = 15 and unit =
                // 1000 / 39 ≈ 25.64. Each dash is then about 38.5 long and dashes repeat every
                // 64.1.
                var unit = center_length / (cycles * 2.5 + 1.5);
                var n = ft2m(r.Road.displaced_treshold ?? 0) + center_start;
                var m = n + center_length;
                // Dashes are laid from both ends toward the middle, so the pattern is symmetric.
                // The backward dash from m is skipped once it would begin within a dash length of
                // n.
                while (n < m) { ret.Children.Add(segment(r.Road, n, unit * 1.5)); if (m > n + 1.5 * unit) ret.Children.Add(segment(r.Road, m, -unit * 1.5)); n += 2.5 * unit; m -= 2.5 * unit; }
            }
            // Amber chevrons fill the displaced-threshold area. They start 1 m before the
            // threshold and step back 100 ft at a time while the position stays above 0.
            double pos = ft2m(r.Road.displaced_treshold ?? 0) - 1;
            while (pos > 0)
            {
                p = r.Road.PointDownRoad(pos, 0);
                // Arm length is capped by the distance still left to the road start and by width /
                // (4·cos 30°). For example, width 45 gives about 12.99, and arms twice that, about
                // 26.
                double l = Math.Min(pos, r.Road.width / (4 * Math.Cos(Math.PI / 6)));
                // Arms leave the tip at ±120° from the heading, so each chevron points along the
                // runway direction.
                Point p1 = NextLine(p, r.Road.knots[0].angle_out - 2 * Math.PI / 3, l * 2);
                Point p2 = NextLine(p, r.Road.knots[0].angle_out + 2 * Math.PI / 3, l * 2);
                ret.Children.Add(new Line() { X1 = shiftX + p1.X, Y1 = shiftY - p1.Y, X2 = shiftX + p.X, Y2 = shiftY - p.Y, Stroke = new SolidColorBrush(Color.FromRgb(0xF6, 0xBE, 0x00)), StrokeThickness = 2 });
                ret.Children.Add(new Line() { X1 = shiftX + p2.X, Y1 = shiftY - p2.Y, X2 = shiftX + p.X, Y2 = shiftY - p.Y, Stroke = new SolidColorBrush(Color.FromRgb(0xF6, 0xBE, 0x00)), StrokeThickness = 2 });
                pos -= ft2m(100);
            }
            // Threshold bars start 30 ft past the displaced threshold, and the 30 is added in feet
            // before converting. Each bar is 6 ft wide and 150 ft long. Wider runways add more
            // pairs, up to eight pairs at 200 ft or more.
            pos = ft2m(r.Road.displaced_treshold.GetValueOrDefault() + 30);
            ret.Children.Add(stripe(r.Road, pos, -ft2m(9), ft2m(6), ft2m(150)));
            ret.Children.Add(stripe(r.Road, pos, ft2m(9), ft2m(6), ft2m(150)));
            ret.Children.Add(stripe(r.Road, pos, -ft2m(21), ft2m(6), ft2m(150)));
            ret.Children.Add(stripe(r.Road, pos, ft2m(21), ft2m(6), ft2m(150)));
            if (r.Road.width >= ft2m(75))
            {
                ret.Children.Add(stripe(r.Road, pos, -ft2m(33), ft2m(6), ft2m(150)));
                ret.Children.Add(stripe(r.Road, pos, ft2m(33), ft2m(6), ft2m(150)));
            }
            if (r.Road.width >= ft2m(100))
            {
                ret.Children.Add(stripe(r.Road, pos, -ft2m(45), ft2m(6), ft2m(150)));
                ret.Children.Add(stripe(r.Road, pos, ft2m(45), ft2m(6), ft2m(150)));
            }
            if (r.Road.width >= ft2m(150))
            {
                ret.Children.Add(stripe(r.Road, pos, -ft2m(57), ft2m(6), ft2m(150)));
                ret.Children.Add(stripe(r.Road, pos, ft2m(57), ft2m(6), ft2m(150)));
                ret.Children.Add(stripe(r.Road, pos, -ft2m(69), ft2m(6), ft2m(150)));
                ret.Children.Add(stripe(r.Road, pos, ft2m(69), ft2m(6), ft2m(150)));
            }
            if (r.Road.width >= ft2m(200))
            {
                ret.Children.Add(stripe(r.Road, pos, -ft2m(81), ft2m(6), ft2m(150)));
                ret.Children.Add(stripe(r.Road, pos, ft2m(81), ft2m(6), ft2m(150)));
                ret.Children.Add(stripe(r.Road, pos, -ft2m(93), ft2m(6), ft2m(150)));
                ret.Children.Add(stripe(r.Road, pos, ft2m(93), ft2m(6), ft2m(150)));
            }
            // Touchdown marks start 500 ft past the threshold bars. wn is the half-width in feet,
            // so offsets of wn − 15, wn − 25 and wn − 35 put stripes 15, 25 and 35 ft in from each
            // edge. For example, a 45 m runway gives wn ≈ 73.8.
            pos += ft2m(500);
            var wn = r.Road.width / 2 / 0.3048;
            ret.Children.Add(stripe(r.Road, pos, -ft2m(wn - 15), ft2m(6), ft2m(75)));
            ret.Children.Add(stripe(r.Road, pos, ft2m(wn - 15), ft2m(6), ft2m(75)));
            ret.Children.Add(stripe(r.Road, pos, -ft2m(wn - 25), ft2m(6), ft2m(75)));
            ret.Children.Add(stripe(r.Road, pos, ft2m(wn - 25), ft2m(6), ft2m(75)));
            ret.Children.Add(stripe(r.Road, pos, -ft2m(wn - 35), ft2m(6), ft2m(75)));
            ret.Children.Add(stripe(r.Road, pos, ft2m(wn - 35), ft2m(6), ft2m(75)));
            pos += ft2m(500);
            // 1000 ft past the threshold bars, one pair of 30 ft wide, 150 ft long bars is placed
            // halfway between the centreline and each edge.
            ret.Children.Add(stripe(r.Road, pos, ft2m(wn / 2), ft2m(30), ft2m(150)));
            ret.Children.Add(stripe(r.Road, pos, -ft2m(wn / 2), ft2m(30), ft2m(150)));
            pos += ft2m(500);
            ret.Children.Add(stripe(r.Road, pos, -ft2m(wn - 25), ft2m(6), ft2m(75)));
            ret.Children.Add(stripe(r.Road, pos, ft2m(wn - 25), ft2m(6), ft2m(75)));
            ret.Children.Add(stripe(r.Road, pos, -ft2m(wn - 35), ft2m(6), ft2m(75)));
            ret.Children.Add(stripe(r.Road, pos, ft2m(wn - 35), ft2m(6), ft2m(75)));
            // Further groups of two stripes a side follow every 500 ft. A fifth group, with one
            // stripe a side, is added only when the length between thresholds exceeds 5500 ft.
            pos += ft2m(500);
            ret.Children.Add(stripe(r.Road, pos, -ft2m(wn - 25), ft2m(6), ft2m(75)));
            ret.Children.Add(stripe(r.Road, pos, ft2m(wn - 25), ft2m(6), ft2m(75)));
            ret.Children.Add(stripe(r.Road, pos, -ft2m(wn - 35), ft2m(6), ft2m(75)));
            ret.Children.Add(stripe(r.Road, pos, ft2m(wn - 35), ft2m(6), ft2m(75)));
            if (r.Road.length - ft2m(r.Road.displaced_treshold ?? 0) - ft2m(r.Reciprocal.Road.displaced_treshold ?? 0) > ft2m(5500))
            {
                pos += ft2m(500);
                ret.Children.Add(stripe(r.Road, pos, -ft2m(wn - 25), ft2m(6), ft2m(75)));
                ret.Children.Add(stripe(r.Road, pos, ft2m(wn - 25), ft2m(6), ft2m(75)));
            }

            // The designator sits 210 ft past the displaced threshold. With a letter, the letter
            // goes there and the number 80 ft further along.
            pos = ft2m(r.Road.displaced_treshold ?? 0) + ft2m(210);
            p = r.Road.PointDownRoad(pos, 0);
            if (r.HasLetter)
            {
                // The last character of the name is taken as the letter and the rest as the
                // number.
                C.Children.Add(RunwayNumber(r.Name.Substring(r.Name.Length - 1, 1), p, r.Road.knots[0].angle_out));
                pos += ft2m(80);
                p = r.Road.PointDownRoad(pos, 0);
                C.Children.Add(RunwayNumber(r.Name.Substring(0, r.Name.Length - 1), p, r.Road.knots[0].angle_out));
            }
            else
                C.Children.Add(RunwayNumber(r.Name, p, r.Road.knots[0].angle_out));

            return ret;
        }

        /// <summary>
        /// Redraws the whole canvas for an airport. It returns false for a null airport, and in
        /// BackgroundMode when no OSM data is given. Otherwise it returns true, even when drawing
        /// stopped on an exception. The first block's errors are swallowed, and the second block's
        /// are shown in a message box.
        /// </summary>
        public bool LoadAirport(Airport airport, OSM? osm = null)
        {
            if (airport == null) return false;

            // PlaceLabel tries five positions along road r around distance d. It skips any that
            // lie on a runway and keeps the one farthest from existing labels, measured in canvas
            // coordinates.
            void PlaceLabel(Road r, double d, List<Point> labels)
            {
                if (BackgroundMode) return;
                // For d = 100 the candidates are 60, 80, 100, 120 and 140. For small d, the first
                // two become d/2 and 3d/4, so they stay ahead of the road start.
                double[] candidates = { Math.Max(d - 40, d / 2), Math.Max(d - 20, d * 0.75), d, d + 20, d + 40 };
                Point[] points = new Point[5];
                int best = -1;
                double bestDist = 0;
                for (int k = 0; k < 5; k++)
                {
                    points[k] = r.PointDownRoad(candidates[k], 0);
                    // The runway test takes the candidate in world coordinates, while distances to
                    // other labels are measured after shifting to the canvas.
                    Pos p = new Pos() { x = points[k].X, z = points[k].Y };
                    bool onRunway = false;
                    foreach (Road t in airport.roads.Where((Road o) => { return o.RoadType == Road.RoadTypes.Runway; }))
                    {
                        // Positions on any runway are skipped. If every candidate lies on
                        // a runway, no label is placed.
                        if (t.PointOnRoad(p, -1)) onRunway = true;
                    }
                    if (!onRunway)
                    {
                        double dist = ClosestLabel(new Point(shiftX + points[k].X, shiftY - points[k].Y), labels);
                        // The comparison is strict, starting at 0, so with no labels yet the first
                        // free candidate wins with 500000. A candidate exactly on an existing
                        // label is never chosen.
                        if (dist > bestDist)
                        {
                            bestDist = dist;
                            best = k;
                        }
                    }
                }
                if (best < 0) return;
                Point position = new Point(shiftX + points[best].X, shiftY - points[best].Y);
                Border b = MakeLabel(position, r.name, Brushes.Yellow, Brushes.Black, Brushes.Red, 14);
                labels.Add(position);
                b.Opacity = 0.5;
                C.Children.Add(b);
            }

            try
            {
                // Marks the canvas as changed so the next Activated event writes the PNG.
                refreshing = true;
                Title = "Airport Diagram - " + airport.ICAO;
                // The bounds start at 0 rather than at the first knot, so the world origin always
                // lies inside the extents.
                double minX = 0, minZ = 0, maxX = 0, maxZ = 0;
                foreach (Road road in airport.roads)
                {
                    foreach (Knot knot in road.knots)
                    {
                        if (knot.pos.x < minX) minX = knot.pos.x;
                        if (knot.pos.x > maxX) maxX = knot.pos.x;
                        if (knot.pos.z < minZ) minZ = knot.pos.z;
                        if (knot.pos.z > maxZ) maxZ = knot.pos.z;
                    }
                }
                // 200 units of padding on every side keep edge features and labels inside the
                // canvas.
                minX -= 200;
                minZ -= 200;
                maxX += 200;
                maxZ += 200;
                if (BackgroundMode)
                {
                    maxX = maxZ = 5000; minX = minZ = -5000;
                }
                shiftX = -minX;
                shiftY = maxZ;
                double h = ExtentZ = maxZ - minZ;
                double w = ExtentX = maxX - minX;
                Ratio = h / w;
                // The fit matches Me_SizeChanged, except that BackgroundMode uses scale 1 on both
                // axes.
                double xs = BackgroundMode ? 1 : (Width - 40) / w;
                double ys = BackgroundMode ? 1 : (Height - 80) / h;
                if (xs < ys)
                {
                    Scale = xs;
                    OffsetY = (Height - 20) / 2 - Scale * shiftY;
                    OffsetX = 0;
                }
                else
                {
                    Scale = ys;
                    OffsetX = Width / 2 - Scale * shiftX;
                    OffsetY = 0;
                }

                // The canvas is sized here as well because ChangeScale runs only when Scale
                // actually changes value.
                C.Width = w * Scale;
                C.Height = h * Scale;
                C.Children.Clear();
                if (BackgroundMode)
                {
                    // Returns with the canvas cleared and refreshing still set.
                    if (osm == null) return false;
                    C.Children.Add(new Rectangle()
                    {
                        Fill = new SolidColorBrush(Color.FromRgb(159, 193, 100)),
                        Width = ExtentX,
                        Height = ExtentZ,
                        HorizontalAlignment = HorizontalAlignment.Left,
                        VerticalAlignment = VerticalAlignment.Top
                    });
                    // Coastlines are the OSM ways tagged natural=coastline. Nodes whose entry has
                    // no position are left out of the polyline.
                    foreach (var coastline in osm.Ways.Keys
                        .Where((o) => osm.Ways[o].tags != null && osm.Ways[o].tags.ContainsKey("natural") && osm.Ways[o].tags["natural"] == "coastline")
                        .Select((o) => osm.Ways[o])
                        .ToList())
                    {
                        Polyline polyline = new Polyline() { Stroke = Brushes.Black, StrokeThickness = 1 };
                        foreach (ulong node in coastline.nodes)
                        {
                            var pos = osm.Nodes[node]?.pos;
                            if (pos != null) polyline.Points.Add(new Point(shiftX + pos.x, shiftY - pos.z));
                        }
                        C.Children.Add(polyline);
                    }
                }
                else
                {
                    C.Children.Add(new Rectangle()
                    {
                        Fill = new SolidColorBrush(Color.FromRgb(204, 221, 187)),
                        Width = ExtentX, Height = ExtentZ,
                        HorizontalAlignment = HorizontalAlignment.Left,
                        VerticalAlignment = VerticalAlignment.Top
                    });
                    // A red dot of diameter 20 marks the world origin, which is canvas (shiftX,
                    // shiftY) because −minX equals shiftX and maxZ equals shiftY.
                    C.Children.Add(new Ellipse() { Width = 20, Height = 20, Fill = Brushes.Red, Margin = new Thickness(-10 - minX, maxZ - 10, 0, 0) });
                }
            }
            catch { }
            try
            {
                // Terminals
                List<(string, Point)> terminals = new List<(string, Point)>();
                // Each terminal's label anchor is the centre of the bounding box of every knot on
                // roads named "gate_" plus one of its gate names. A terminal with no matching road
                // keeps the ±100000 starting values, so its centre is (0, 0).
                double xmin, xmax, zmin, zmax;
                foreach (Terminal t in airport.Terminals)
                {
                    xmax = zmax = -100000;
                    zmin = xmin = 100000;
                    foreach (Gate g in t.Gates)
                    {
                        foreach (Road r in airport.roads.Where((Road o) => { return o.name == ("gate_" + g.Name); }))
                        {
                            foreach (Knot k in r.knots)
                            {
                                xmin = Math.Min(k.pos.x, xmin);
                                xmax = Math.Max(k.pos.x, xmax);
                                zmin = Math.Min(k.pos.z, zmin);
                                zmax = Math.Max(k.pos.z, zmax);
                            }
                        }
                    }
                    terminals.Add((t.Name, new Point((xmin + xmax) / 2, (zmin + zmax) / 2)));
                }

                // Airport Environment
                foreach (Road r in AirportEnvironment.GetEnv().roads.Where((Road o) => { return o.RoadType == Road.RoadTypes.Apron; }))
                    C.Children.Add(MakePolygon(r,
                        BackgroundMode ? Color.FromRgb(184, 180, 183) : Color.FromRgb(248, 248, 248),
                        BackgroundMode ? Colors.LightGray : Colors.Green));
                // Aprons and then buildings come from AirportEnvironment rather than this
                // airport's roads. Being added first, they lie beneath every later layer.
                foreach (Road r in AirportEnvironment.GetEnv().roads.Where((Road o) => { return o.RoadType == Road.RoadTypes.Building; }))
                    C.Children.Add(MakePolygon(r, Colors.SeaGreen, Colors.Green));

                // Airport
                foreach (Road r in airport.roads.Where((Road o) => { return o.RoadType == Road.RoadTypes.CarRoad; }))
                    C.Children.Add(MakeRoad(r,
                        Color.FromRgb(240, 250, 250),
                        Color.FromRgb(180, 180, 180)));

                // Gate roads are drawn over car roads, and taxiways over both.
                foreach (Road r in airport.roads.Where((Road o) => { return o.RoadType == Road.RoadTypes.Gate; }))
                    C.Children.Add(MakeRoad(r,
                        Color.FromRgb(192, 192, 192),
                        Color.FromRgb(180, 180, 180)));

                // Taxiways are drawn longest first, so shorter taxiways lie on top where they
                // overlap.
                foreach (Road r in airport.roads.Where((Road o) => { return o.RoadType == Road.RoadTypes.Taxiway; }).OrderBy((o) => { return -o.length; }))
                    C.Children.Add(MakeRoad(r,
                        Color.FromRgb(164, 160, 163),
                        Color.FromRgb(160, 160, 160)));

                // Runway surfaces are drawn over taxiways, and all surfaces come before any
                // markings.
                foreach (Runway r in airport.Runways)
                    C.Children.Add(MakeRunway(r));

                foreach (Runway r in airport.Runways)
                    C.Children.Add(MarkRunway(r));

                // Centerline
                foreach (Road r in airport.roads.Where((Road o) => { return o.RoadType < Road.RoadTypes.Runway; }))
                    C.Children.Add(MakeCenterline(r));

                // ACTUAL ROAD BEGIN
                foreach (Road r in airport.roads.Where((Road o) => { return o.RoadType < Road.RoadTypes.Guideline; }))
                {
                    // Every connection at a knot adds a 2-unit dot at that knot. The dot is white
                    // when the connected road has the same name and blue otherwise, so a knot with
                    // several connections gets stacked dots.
                    foreach (Knot k in r.knots.Where((k) => k.connections.Count > 0))
                    {
                        foreach (Road roadx in k.connections)
                        {
                            C.Children.Add(new Ellipse() { Width = 2, Height = 2, Fill = roadx.name == r.name ? Brushes.White : Brushes.Blue, Margin = new Thickness(shiftX + k.pos.x - 1, shiftY - k.pos.z - 1, 0, 0) });
                        }
                    }
                }
                // ACTUAL ROAD END

                // TERMINALS LABELS BEGIN
                List<Point> labels = new List<Point>();

                // Gates
                foreach (Road r in airport.roads.Where((Road o) => { return o.RoadType == Road.RoadTypes.Taxiway; }).OrderBy((o) => -o.length))
                {
                    // Lines
                    for (int i = 1; i < r.knots.Count; i++)
                    {
                        // Only taxiway knots with a positive gatetype get a dashed line across the
                        // road, 2 units beyond each edge.
                        if (!(r.knots[i].gatetype > 0)) continue;
                        double a1 = r.knots[i - 1].angle_out, a2 = r.knots[i].angle_out;
                        // a3 is the bisector of the headings into and out of the knot, so the line
                        // crosses the road square to its average direction.
                        double turn = WrapTurn(a2 - a1);
                        double a3 = a1 + turn / 2;
                        var (x1, z1) = NextLine(r.knots[i].pos.x, r.knots[i].pos.z, a3 + Math.PI / 2, 2 + r.width / 2);
                        var (x2, z2) = NextLine(r.knots[i].pos.x, r.knots[i].pos.z, a3 - Math.PI / 2, 2 + r.width / 2);
                        C.Children.Add(new Line()
                        {
                            Stroke = r.knots[i].name != "" ? Brushes.Red : Brushes.Yellow, StrokeDashArray = new DoubleCollection() { 1 }, StrokeThickness = 2,
                            X1 = shiftX + x1, X2 = shiftX + x2,
                            Y1 = shiftY - z1, Y2 = shiftY - z2
                        });
                        // A named knot gets a red label and records its position even in
                        // BackgroundMode. Later labels therefore still keep clear of it.
                        if (!String.IsNullOrEmpty(r.knots[i].name))
                        {
                            Point posr = new Point(shiftX + r.knots[i].pos.x, shiftY - r.knots[i].pos.z);
                            Border b = MakeLabel(posr, r.knots[i].name, Brushes.Red, Brushes.White, Brushes.Black, 16);
                            b.Opacity = 0.5;
                            if (!BackgroundMode)
                                C.Children.Add(b);
                            labels.Add(posr);
                        }
                    }
                }

                // Gate numbers
                foreach (Road r in airport.roads.Where((Road o) => { return o.RoadType == Road.RoadTypes.Gate; }))
                {
                    // Each gate label tries 40%, 65% and 90% of the gate road's length and keeps
                    // the point farthest from existing labels. If none is farther than 0, the
                    // first point is used.
                    double maxDist = 0;
                    int maxIdx = 0;
                    Point[] pos = new Point[3];
                    for (int i = 0; i < 3; i++)
                    {
                        Point p = r.PointDownRoad((0.4 + (i / 4.0)) * r.length, 0);
                        Point m = new Point(shiftX + p.X, shiftY - p.Y);
                        pos[i] = m;
                        double n = ClosestLabel(m, labels);
                        if (n > maxDist)
                        {
                            maxDist = n;
                            maxIdx = i;
                        }
                    }
                    Point pp = pos[maxIdx];
                    // The size letter is indexed by terminal_sizelimit, with null read as 0. A
                    // value outside 0–3 throws, which ends the rest of the drawing through the
                    // catch below.
                    Border b = MakeGateLabel(pp, r.name.Replace("gate_", ""), "SMLJ".Substring(r.terminal_sizelimit ?? 0, 1));
                    labels.Add(pos[maxIdx]);
                    b.Opacity = 0.5;
                    if (!BackgroundMode)
                        C.Children.Add(b);
                }

                // Terminals
                foreach ((string, Point) t in terminals)
                {
                    // pt[0] is the terminal centre on the canvas. It is used only if no ring point
                    // lies farther than 0 from every label.
                    Point px = t.Item2;
                    Point[] pt = new Point[49];
                    pt[0] = new Point(shiftX + px.X, shiftY - px.Y);
                    double maxDist = 0;
                    int maxIdx = 0;
                    for (int i = 0; i < 48; i++)
                    {
                        // There are 48 candidates on four rings of twelve directions 30° apart.
                        // The ring radius is 10 + 20·(i / 12) with integer division: 10, 30, 50
                        // and 70.
                        Point tmp = NextLine(px, (i * Math.PI / 6), 10 + 20 * (i / 12));
                        pt[i + 1] = new Point(shiftX + tmp.X, shiftY - tmp.Y);
                        double dd = ClosestLabel(pt[i + 1], labels);
                        if (dd > maxDist)
                        {
                            maxDist = dd;
                            maxIdx = i + 1;
                        }
                    }
                    Border b = MakeLabel(pt[maxIdx], t.Item1, Brushes.Blue, Brushes.White, Brushes.Black, 14);
                    labels.Add(pt[maxIdx]);
                    b.Opacity = 0.65;
                    if (!BackgroundMode)
                        C.Children.Add(b);
                }
                // TERMINALS LABELS END

                // ROAD LABELS BEGIN
                foreach (Road r in airport.roads.Where((Road o) => { return o.RoadType == Road.RoadTypes.Taxiway && o.sayname != "INVALID!" && o.name != null && o.name.Length < 4; }).OrderBy((o) => { return -o.length; }))
                {
                    // Taxiway names are placed by length. Under 200 there is one label at 40%,
                    // under 800 two, under 1600 three, and longer roads get one every 550 from
                    // 275. For example, 2000 gives labels at 275, 825, 1375 and 1925.
                    if (r.length < 200) PlaceLabel(r, 0.40 * r.length, labels);
                    else if (r.length < 800) { PlaceLabel(r, 0.30 * r.length, labels); PlaceLabel(r, 0.70 * r.length, labels); }
                    else if (r.length < 1600) { PlaceLabel(r, 0.20 * r.length, labels); PlaceLabel(r, 0.50 * r.length, labels); PlaceLabel(r, 0.80 * r.length, labels); }
                    else for (double l = 275; l < r.length; l += 550) { PlaceLabel(r, l, labels); }
                }
                // ROAD LABELS END
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
            return true;
        }

        /// <summary>
        /// Fills a closed polygon through the road's knots on the canvas at 60% opacity. No arc or
        /// width processing is applied.
        /// </summary>
        private Polygon MakePolygon(Road road, Color fill, Color border)
        {
            var pg = new Polygon()
            {
                Fill = new SolidColorBrush(fill),
                Stroke = new SolidColorBrush(border),
                StrokeThickness = 2,
                Opacity = 0.6
            };
            foreach (Knot k in road.knots)
                pg.Points.Add(new Point(shiftX + k.pos.x, shiftY - k.pos.z));
            return pg;
        }

        /// <summary>
        /// Renders the canvas at 96 dpi to a PNG of ExtentX × ExtentZ pixels, with the sizes
        /// truncated to whole pixels. Errors are shown in a message box.
        /// </summary>
        private void CreateBitmapFromCanvas(string filename)
        {
            if (C == null) return;
            var transform = C.RenderTransform;
            try
            {
                // The pan and zoom transform is removed, so the bitmap holds the whole diagram at
                // 1 unit per pixel. It is restored after the save, or after a failed one.
                C.RenderTransform = null;
                var size = new Size(ExtentX, ExtentZ);
                // Arranging at the extent size before rendering makes the bitmap capture the
                // canvas at that size.
                C.Arrange(new Rect(size));
                RenderTargetBitmap bmpCopied = new RenderTargetBitmap((int)size.Width, (int)size.Height, 96, 96, PixelFormats.Pbgra32);
                bmpCopied.Render(C);
                PngBitmapEncoder pngImage = new PngBitmapEncoder();
                pngImage.Frames.Add(BitmapFrame.Create(bmpCopied));
                using FileStream fs = File.Create(filename);
                pngImage.Save(fs);
                fs.Close();
                C.RenderTransform = transform;
            }
            catch (Exception ex)
            {
                C.RenderTransform = transform;
                MessageBox.Show(ex.Message);
            }
        }

        /// <summary>
        /// Runs only on the first activation after LoadAirport. refreshing is cleared before the
        /// airport check, so a failed lookup also skips this load's image.
        /// </summary>
        private void Me_Activated(object sender, EventArgs e)
        {
            if (!refreshing) return;
            refreshing = false;
            if (Airport.GetAirport() is not Airport ap) return;
            // The file is named after the ICAO code and placed in the airport's folder.
            CreateBitmapFromCanvas(ap._folder + "\\" + ap.ICAO + ".png");
        }

        (double x1, double z1, double radius, double x2, double z2) CornerArc(double x, double z, double r, double a1, double a2, double len1, double len2)
        {
            // CornerArc returns the tangent points before and after a corner and a signed arc
            // radius. The corner point is first moved |r| from the knot along the bisector, onto
            // the side chosen by the sign of r.
            var turn = WrapTurn(a2 - a1);

            var expectedHeading = a1 + turn/2 + (r<0 ? 1:-1) * Math.PI/2;

            var (x1, z1) = NextLine(x,z,expectedHeading,Math.Abs(r));

            // A positive turn triples the radius and makes it negative, and arcTo turns the
            // negative sign into sweep flag 1. For r = 5 and turn 0.5 this gives −15.
            if (turn > 0) { r *= -3; }

            // The tangent length is capped at half the shorter neighbouring segment. This stops
            // a corner arc from reaching past the midpoint of a short segment and overlapping the
            // next corner.
            var tl2 = Math.Min(len1 * 0.5, len2 * 0.5);
            // Worked case: r = −15 and turn 0.5 give tl = 15·tan(0.25) ≈ 3.83. With segment
            // lengths 4 and 10 the cap is 2, so r becomes −2 / 0.2553 ≈ −7.83 and tl becomes 2.
            var tl = Math.Abs(r * Math.Tan(turn / 2));
            if (tl > tl2)
            {
                r = r / Math.Abs(r) * tl2 / Math.Abs(Math.Tan(turn / 2));
                tl = tl2;
            }

            // The tangent points are tl back along the incoming heading and tl forward along the
            // outgoing heading from the shifted corner point.
            var (xx1, zz1) = NextLine(x1, z1, a1 - Math.PI, tl);
            var (xx2, zz2) = NextLine(x1, z1, a2, tl);

            return (xx1, zz1, r, xx2, zz2);
        }

        /// <summary>
        /// Returns the smallest straight-line distance from point to any placed label. An empty
        /// list gives 500000, so any free spot beats the strict comparisons used by the label
        /// placers.
        /// </summary>
        private static double ClosestLabel(Point point, List<Point> labels)
        {
            double distance = 500000;
            foreach (Point p in labels)
                distance = Math.Min(distance, Math.Sqrt(Math.Pow(p.X - point.X, 2) + Math.Pow(p.Y - point.Y, 2)));
            return distance;
        }
    }
}
