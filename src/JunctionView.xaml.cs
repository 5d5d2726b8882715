/*
 * A WPF window that draws one junction's roads around its node and lets the user edit per-road
 * modifications before applying them. On load, neighbours are grouped by road into LocalRoad
 * entries, using the first neighbour as origin and the second as dest. Each entry is bound to a
 * numbered panel and name box, and drawn on canvas C centred on the junction at 50 pixels per
 * unit. Junction.Modifications is the shared state: Analyze fills it with suggestions, panel
 * buttons add or drop extension points or pick a point, and Ctrl+left-click on canvas D moves the
 * picked point. Each change ends with RenderModifications, which copies moves and extensions into
 * the entries and redraws D; Apply calls Junction.Modify, saves edited road names and closes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace OSM2Airport
{
    /// <summary>
    /// Interaction logic for JunctionView.xaml
    /// </summary>
    public partial class JunctionView : Window
    {
        public Junction Junction
        {
            get { return (Junction)GetValue(JunctionProperty); }
            set { SetValue(JunctionProperty, value); }
        }

        /// <summary>
        /// Backing store for Junction; Me_Loaded does nothing unless it is set and has a Node by
        /// the time the window loads.
        /// </summary>
        public static readonly DependencyProperty JunctionProperty
            = DependencyProperty.Register(nameof(Junction), typeof(Junction), typeof(JunctionView), new PropertyMetadata(null));

        /// <summary>
        /// Holds an optional node id and its position.
        /// </summary>
        private record LocalNode(ulong? id)
        {
            public Vector2 v { get; set; } = null!;
        }

        /// <summary>
        /// One road meeting the junction. The pivot starts at the junction node and can be replaced
        /// by a modification's move; origin and dest are that road's neighbour nodes, and extend is
        /// an optional extra point. Panels are re-bound in RenderModifications because this record
        /// raises no change notifications.
        /// </summary>
        private record LocalRoad(ulong roadid, SolidColorBrush brush)
        {
            public Vector2? extend { get; set; }
            public Vector2 pivot { get; set; } = null!;
            public Vector2? origin { get; set; }
            public Vector2? dest { get; set; }
        }

        /// <summary>
        /// Index into localRoads plus which point is picked (0 pivot, 1 extension); set by the
        /// panel buttons and needed before canvas clicks do anything.
        /// </summary>
        private (int i, int point)? selection;
        /// <summary>
        /// Order matters: entry n uses brush n and is bound to the controls named stackn and roadn.
        /// </summary>
        private List<LocalRoad> localRoads = new List<LocalRoad>();

        public JunctionView()
        {
            InitializeComponent();
        }

        private void Me_Loaded(object sender, RoutedEventArgs e)
        {
            var pivot = Junction?.Node?.ToVector2();
            if (pivot == null)
                return;

            if (Junction != null)
            {
                // C keeps the unmodified layout, since the roads still have their original pivots
                // here; modified geometry goes to D.
                C.Children.Clear();
                InitializeRoads();

                // Draw Lines
                if (pivot != null)
                {
                    foreach (var info in localRoads)
                    {
                        if (info.extend != null)
                            DrawLine(C, info.extend, info.pivot, pivot, info.brush);
                        if (info.dest != null)
                            DrawLine(C, info.dest, info.pivot, pivot, info.brush);
                        // No null check here because DrawLine skips any segment with a missing
                        // end.
                        DrawLine(C, info.origin, info.pivot, pivot, info.brush);
                    }
                }


                // A 6-pixel ring with a 147 margin is centred on (150,150), the canvas spot where
                // the junction maps.
                Ellipse ell = new() { Stroke = Brushes.Black, Width = 6, Height = 6, Fill = Brushes.Transparent, Margin = new Thickness(147) };
                C.Children.Add(ell);

                RenderModifications();
            }
        }

        /// <summary>
        /// Draws a segment from a to b relative to junction j. The junction sits at (150,150) and
        /// one unit is 50 pixels, so a = j + (1,0) gives j - a = (-1,0) and x = 150 + 50 = 200.
        /// </summary>
        private void DrawLine(Canvas c, Vector2 a, Vector2 b, Vector2 j, SolidColorBrush brush)
        {
            if (a == null || b == null)
            {
                return;
            }

            var start = new Vector2(150, 150) - (j - a).FlipY() * 50;
            var end = new Vector2(150, 150) - (j - b).FlipY() * 50;

            Line line = new()
            {
                Stroke = brush,
                X1 = start.X,
                Y1 = start.Y,
                X2 = end.X,
                Y2 = end.Y,
                StrokeThickness = 2
            };
            c.Children.Add(line);
        }

        /// <summary>
        /// Marks the picked point on D with a 10-pixel dot, placed with the same mapping as
        /// DrawLine and centred by the -5 margins.
        /// </summary>
        private void DrawSelection(Vector2 target)
        {
            if (Junction == null || Junction.Node == null)
                return;

            // Lines on D are not ellipses, so the first ellipse found is the previous selection
            // marker.
            var ell0 = D.Children.OfType<Ellipse>().FirstOrDefault();
            if (ell0 != null)
                D.Children.Remove(ell0);

            var pivot = Junction.Node.ToVector2();
            var point = new Vector2(150, 150) - (pivot - target).FlipY() * 50;
            D.Children.Add(new Ellipse() { Width = 10, Height = 10, Stroke = Brushes.LimeGreen, Fill = Brushes.Orange, StrokeThickness = 2, Margin = new Thickness(point.X - 5, point.Y - 5, 0, 0) });
        }

        /// <summary>
        /// Rebuilds localRoads from Junction.Neighbors. The first neighbour seen on a road creates
        /// an entry and fills its name box from the airport's road list; a later neighbour on the
        /// same road becomes its dest. It then shows the first localRoads.Count of the six panel
        /// and box pairs and hides the rest.
        /// </summary>
        private void InitializeRoads()
        {
            var brushes = new SolidColorBrush[] { Brushes.Blue, Brushes.Green, Brushes.Red, Brushes.Black, Brushes.Magenta, Brushes.Brown };

            var pivot = Junction?.Node?.ToVector2();
            if (pivot == null || Junction == null)
                return;

            localRoads.Clear();
            foreach (var info in Junction.Neighbors.Values)
            {
                LocalRoad? local = null;
                // Entries are unique per road id, which keeps the SingleOrDefault lookups below
                // from seeing more than one match.
                if (!localRoads.Where(o => o.roadid == info.Road).Any())
                {
                    // many
                    if (this.FindName($"road{localRoads.Count}") as TextBox is TextBox bo)
                        bo.Text = Airport.GetAirport()?.roads?.Where(o => o.id == info.Road).SingleOrDefault()?.name;
                    local = new LocalRoad(info.Road, brushes[localRoads.Count]) { pivot = pivot, origin = info.Node.ToVector2() };
                    localRoads.Add(local);
                }
                else
                {
                    // duplicate
                    local = localRoads.Where(o => o.roadid == info.Road).SingleOrDefault();
                    // A third neighbour on the same road would overwrite dest with the last one
                    // seen.
                    if (local != null)
                        local.dest = info.Node.ToVector2();
                }
            }

            for (int i = 0; i < 6; i++)
            {
                if (this.FindName($"stack{i}") as StackPanel is StackPanel panel
                    && this.FindName($"road{i}") as TextBox is TextBox box)
                {
                    // Box visibility follows its panel, so a road's name box shows only while its
                    // panel does.
                    panel.Visibility = i < localRoads.Count ? Visibility.Visible : Visibility.Collapsed;
                    box.Visibility = panel.Visibility;

                    // Update roads
                    if (i < localRoads.Count)
                        panel.DataContext = localRoads[i];
                }
            }
        }

        /// <summary>
        /// Copies each modification onto its road's entry, then redraws every entry on D. Entries
        /// whose road has no modification keep whatever pivot and extension they already hold.
        /// </summary>
        private void RenderModifications()
        {
            // Clearing D also removes the selection marker, which is why callers redraw it
            // afterwards.
            D.Children.Clear();
            if (Junction == null)
                return;

            foreach (var mod in Junction.Modifications)
            {
                var local = localRoads.Where(o => o.roadid == mod.Road).SingleOrDefault();
                if (local != null)
                {
                    if (mod.move != null)
                        local.pivot = mod.move;
                    // The extension is copied even when null, so a modification without one
                    // removes the road's extension point.
                    local.extend = mod.extend;
                    var index = localRoads.IndexOf(local);
                    if (this.FindName($"stack{index}") as StackPanel is StackPanel panel)
                    {
                        // Setting null first forces the bindings to re-read the same, changed
                        // object.
                        panel.DataContext = null;
                        panel.DataContext = local; // Force update
                    }
                }
            }
            var pivot = Junction?.Node?.ToVector2();
            if (pivot != null)
            {
                foreach (var info in localRoads)
                {
                    if (info.extend != null)
                        DrawLine(D, info.extend, info.pivot, pivot, info.brush);
                    if (info.dest != null)
                        DrawLine(D, info.dest, info.pivot, pivot, info.brush);
                    DrawLine(D, info.origin, info.pivot, pivot, info.brush);
                }
            }
        }

        /// <summary>
        /// Replaces Junction.Modifications with a suggestion chosen by the number of distinct roads
        /// and of neighbours. Offsets are measured along each neighbour-to-junction direction: a
        /// point at pivot + (pivot - t)/d lies one unit past the junction, on the side away from t.
        /// Pairs not handled by the switch leave the list empty.
        /// </summary>
        private void SuggestModifications()
        {
            if (Junction == null || Junction.Node == null)
                return;

            InitializeRoads();

            // A road that runs through the junction has two neighbours, so, for example, 2 roads
            // with 3 neighbours means one road passes through and one ends here.
            var roads = Junction.Neighbors.Values.Select(o => o.Road).Distinct().ToList();
            var linkCount = roads.Count;
            var neighborCount = Junction.Neighbors.Count;
            var pivot = Junction.Node.ToVector2();
            (Vector2? t0, var d0) = GetPoint(0, pivot);
            (Vector2? t1, var d1) = GetPoint(1, pivot);
            (Vector2? t2, var d2) = GetPoint(2, pivot);
            (Vector2? t3, var d3) = GetPoint(3, pivot);
            (Vector2? t4, var d4) = GetPoint(4, pivot);
            (Vector2? t5, var d5) = GetPoint(5, pivot);
            (Vector2? t6, var d6) = GetPoint(6, pivot);
            (Vector2? t7, var d7) = GetPoint(7, pivot);
            // The list is cleared before the early returns below, so an unsuitable junction ends
            // with no modifications.
            Junction.Modifications.Clear();

            // Needs at least two neighbours; GetPoint returns null when the index is past the
            // neighbour count.
            if (t0 == null || t1 == null)
                return;

            switch (linkCount)
            {
                case 2:
                    switch (neighborCount)
                    {
                        case 2: // Pavement
                            // Works out to pivot + (pivot - t0)/d0. For t0 = pivot + (-2,0), d0 =
                            // 2 and point0 = t0 + (2,0) × 1.5 = pivot + (1,0).
                            var point0 = t0 + (pivot - t0) * ((d0 + 1) / d0);
                            // Works out to pivot + (t1 - pivot)/d1, one unit toward t1. With t1 =
                            // pivot + (3,0) this is pivot + (1,0).
                            var point1 = t1 - (t1 - pivot) * ((d1 - 1) / d1);
                            // The two points nearly coincide only when the neighbours lie on
                            // opposite sides in close to a straight line; the example above gives
                            // distance 0.
                            if ((point0 - point1).Length() < 0.1) // Modify junction
                            {
                                int index;
                                Vector2 t;
                                double d;
                                // Takes the farther neighbour, with ties going to index 0. For
                                // example, d0 = 3 and d1 = 2 picks t0.
                                if (!(d0 < d1))
                                {
                                    t = t0;
                                    d = d0;
                                    index = 0;
                                }
                                else
                                {
                                    t = t1;
                                    d = d1;
                                    index = 1;
                                }
                                // A 0.1-unit step from the pivot toward the chosen neighbour;
                                // normal is that step turned a quarter turn, so the two points sit
                                // on either side of the line. With d = 2 the step is 1/20 of the
                                // full offset.
                                var move = (pivot - t) * (0.1 / d);
                                var normal = new Vector2(move.Y, -move.X);
                                // The chosen road is moved to one side of the junction and given
                                // an extension point on the other side; the other road is moved
                                // the plain step only.
                                Junction.Modifications.Add(new Junction.Modification(Junction.Neighbors.Values.ElementAt(index).Road, Junction.Node, pivot - move + normal, pivot + move - normal));
                                Junction.Modifications.Add(new Junction.Modification(Junction.Neighbors.Values.ElementAt(1 - index).Road, Junction.Node, pivot - move));
                            }
                            else // Cut off the corner
                            {
                                // Recomputed as pivot + (pivot - t1)/d1, so here both roads end
                                // one unit past the junction, each on the side away from its own
                                // neighbour.
                                point1 = t1 - (t1 - pivot) * ((d1 + 1) / d1);
                                Junction.Modifications.Add(new Junction.Modification(Junction.Neighbors.Values.ElementAt(0).Road, Junction.Node, point0));
                                Junction.Modifications.Add(new Junction.Modification(Junction.Neighbors.Values.ElementAt(1).Road, Junction.Node, point1));
                            }
                            break;
                        // The road that ends here is found through the isEndpoint flag and pushed
                        // 0.3 units past the junction.
                        case 3: // X or Y, find dead end
                            Vector2 tEnd;
                            double dEnd;
                            int i = 0;
                            if (t2 == null)
                                return;
                            // Finds the first neighbour flagged as an endpoint. If neither of the
                            // first two is, the third is taken for both the point and the road.
                            while (i < 2 && !Junction.Neighbors.Values.ElementAt(i).isEndpoint)
                                i++;
                            if (i == 0)
                                (tEnd, dEnd) = (t0, d0);
                            else if (i == 1)
                                (tEnd, dEnd) = (t1, d1);
                            else
                                (tEnd, dEnd) = (t2, d2);
                            // For dEnd = 3 this is pivot + (pivot - tEnd) × 0.1, which is 0.3
                            // units beyond the junction.
                            var pt = tEnd + (pivot - tEnd) * ((dEnd + 0.3) / dEnd);
                            Junction.Modifications.Add(new Junction.Modification(Junction.Neighbors.Values.ElementAt(i).Road, Junction.Node, pt));
                            break;
                    }
                    break;
                case 3:
                    switch (neighborCount)
                    {
                        // Three roads with three neighbours means each road ends here, so each is
                        // pushed 0.3 units past the junction, away from its neighbour.
                        case 3: // Cut the corners
                            foreach (var info in Junction.Neighbors.Values)
                            {
                                var t = info.Node.ToVector2();
                                var dt = (pivot - t).Length();
                                var point = t + (pivot - t) * ((dt + 0.3) / dt);
                                Junction.Modifications.Add(new Junction.Modification(info.Road, Junction.Node, point));
                            }
                            break;
                        // Uses the entries rebuilt by InitializeRoads. Only roads with no dest,
                        // meaning one neighbour, are pushed out.
                        case 4: // Cut off dead ends
                            foreach (var info in localRoads.Where(o => o.dest == null))
                            {
                                var t = info.origin;
                                if (t != null)
                                {
                                    var dt = (pivot - t).Length();
                                    var point = t + (pivot - t) * ((dt + 0.3) / dt);
                                    Junction.Modifications.Add(new Junction.Modification(info.roadid, Junction.Node, point));
                                }
                            }
                            break;
                    }
                    break;
            }
        }

        /// <summary>
        /// Returns neighbour i's position and its distance from pivot, or (null, 0) when i is out
        /// of range or Junction is null.
        /// </summary>
        private (Vector2? t, double d) GetPoint(int i, Vector2 pivot)
        {
            if ((Junction?.Neighbors.Count ?? 0) <= i)
                return (null, 0);

            var t = Junction!.Neighbors.Values.ElementAt(i).Node.ToVector2();
            var d = (pivot - Junction!.Neighbors.Values.ElementAt(i).Node.ToVector2()).Length();
            return (t, d);
        }

        private void btnAnalyze_Click(object sender, RoutedEventArgs a)
        {
            // Stays disabled if there is no junction node. After analysis it is enabled even when
            // no suggestion was made; Apply then returns on an empty list.
            btnApply.IsEnabled = false;
            if (Junction == null || Junction.Node == null)
                return;

            SuggestModifications();
            RenderModifications();
            btnApply.IsEnabled = true;
        }

        private void StackPanel_Click(object sender, RoutedEventArgs e)
        {
            var element = e.OriginalSource as Button;
            if (element == null)
                return;

            if (Junction == null || Junction.Node == null)
                return;

            // The name prefixes "extend" and "pivot_" are both six characters, so "extend3" gives
            // 3, which indexes both localRoads and the panel.
            var ind = int.Parse((element.Name)[6..]);
            if (element.Name.StartsWith("extend"))
            {
                var local = localRoads[ind];
                if (local.extend == null) // create extend
                {
                    var pivot = local.pivot;
                    var origin = local.origin;
                    if (pivot == null || origin == null)
                        return;

                    var factor = (pivot - origin).Length();
                    // Puts the extension one unit past the pivot, away from origin. With origin
                    // (0,0) and pivot (2,0), factor is 2 and extend is (0,0) + (2,0) × 1.5 =
                    // (3,0).
                    var extend = origin + (pivot - origin) * ((factor + 1) / factor);

                    // A road keeps at most one modification; any earlier one is replaced, keeping
                    // its pivot move.
                    var o = Junction?.Modifications.Where(o => o.Road == local.roadid).FirstOrDefault();
                    if (o != null)
                        Junction?.Modifications.Remove(o);
                    Junction?.Modifications.Add(new(local.roadid, Junction.Node, o?.move, extend));

                    RenderModifications();
                }
                else // remove extend
                {
                    // The modification is re-added with a null extension so RenderModifications
                    // clears the entry's extend. The pivot move is kept.
                    var o = Junction?.Modifications.Where(o => o.Road == localRoads[ind].roadid).FirstOrDefault();
                    if (o != null)
                        Junction?.Modifications.Remove(o);
                    Junction?.Modifications.Add(new(local.roadid, Junction.Node, o?.move, null));

                    RenderModifications();
                }
                return;
            }
            else
            {
                // 0 selects the pivot point and 1 the extension point, matching the point switch
                // in D_MouseDown.
                var idx = element.Name.StartsWith("pivot_") ? 0 : 1;
                // Nothing is selected if the road has no extension point yet.
                var target = idx == 0 ? localRoads[ind].pivot : localRoads[ind].extend;
                if (target != null)
                {
                    DrawSelection(target);
                    selection = (ind, idx);
                }
            }
        }

        private void D_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (Junction == null || Junction.Node == null || !selection.HasValue)
                return;


            // The modifiers must be exactly Control; Ctrl+Shift does not match.
            if (Keyboard.Modifiers == ModifierKeys.Control && e.LeftButton == MouseButtonState.Pressed)
            {
                var click = e.GetPosition(D);
                var vc = new Vector2(click.X, click.Y);
                var pivot = Junction.Node.ToVector2();
                // Reverses DrawLine's mapping, with 0.02 = 1/50. A click at (200,150) gives (50,0)
                // × 0.02 = (1,0), so the offset is pivot + (1,0).
                var offset = pivot + (vc - new Vector2(150, 150)).FlipY() * 0.02;

                var local = localRoads[selection!.Value.i];

                // The road's modification is taken out here and rebuilt by the switch below.
                var o = Junction?.Modifications.Where(o => o.Road == local.roadid).FirstOrDefault();
                if (o != null)
                    Junction?.Modifications.Remove(o);

                switch (selection!.Value.point)
                {
                    // Moves the pivot to the clicked point and keeps the extension that
                    // RenderModifications last copied to the entry.
                    case 0:
                        Junction?.Modifications.Add(new(local.roadid, Junction.Node, offset, local.extend));
                        break;
                    case 1:
                        // An extension point can be placed only on a road that already has one; the
                        // pivot move stays, and without an extension the modification is kept.
                        if (local.extend != null)
                            Junction?.Modifications.Add(new(local.roadid, Junction.Node, o?.move, offset));
                        else if (o != null)
                            Junction?.Modifications.Add(o);
                        break;
                }

                RenderModifications();
                // Redrawn because RenderModifications cleared D, marker included.
                DrawSelection(offset);
            }
        }

        private void btnApply_Click(object sender, RoutedEventArgs e)
        {
            // User chose to apply new Modifications
            if (Junction == null || Junction.Modifications.Count == 0)
                return;

            // Only runs when modifications exist, so road names are saved only together with a
            // modification.
            Junction.Modify();

            // Save names
            for (int i = 0; i < localRoads.Count; i++)
            {
                // Empty boxes leave the road's stored name unchanged.
                if (this.FindName($"road{i}") as TextBox is TextBox bo && !string.IsNullOrEmpty(bo.Text))
                {
                    var road = Airport.GetAirport()?.roads?.Where(o => o.id == localRoads[i].roadid).SingleOrDefault();
                    if (road != null)
                        road.name = bo.Text;
                }
            }

            // Window closes only after a successful apply; an empty list leaves it open.
            Close();
        }
    }
}
