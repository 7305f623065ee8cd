/*
 * Draws the clustering result as an interactive heatmap. Leaves are placed in the result's
 * ordered-leaf sequence, and each matrix cell is painted as one bitmap pixel. When Result changes,
 * RebuildBitmap derives the boundary lists, an id-to-position lookup, the ancestor cell set and
 * the pixel buffer, and then ResetView fits the view. Render draws a fixed label column on the
 * left, then clips and transforms the bitmap plus its overlay layers by the shared pan offsets and
 * scale. The pointer handlers change those same three values and map screen points back to cells
 * for hover and click events.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Platform;
using DNAParse.GarravikClustering;
using DNAParse.SharedClustering;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;

namespace AlnoTro.Controls
{
    /// <summary>
    /// Heatmap control for visualizing the Garravik cluster correlation matrix.
    /// Rendered via WriteableBitmap with pan & zoom support.
    /// </summary>
    public class HeatmapControl : Control
    {
        /// <summary>
        /// Setting this triggers a full bitmap rebuild and view reset in OnPropertyChanged.
        /// </summary>
        public static readonly StyledProperty<GarravikClusterResult?> ResultProperty =
            AvaloniaProperty.Register<HeatmapControl, GarravikClusterResult?>(nameof(Result));

        public static readonly StyledProperty<bool> ShowSuperclusterBoundariesProperty =
            AvaloniaProperty.Register<HeatmapControl, bool>(nameof(ShowSuperclusterBoundaries), true);

        public static readonly StyledProperty<bool> ShowAncestorMarkersProperty =
            AvaloniaProperty.Register<HeatmapControl, bool>(nameof(ShowAncestorMarkers), false);

        /// <summary>
        /// Read by nothing in this control beyond the render invalidation registered in the static
        /// constructor.
        /// </summary>
        public static readonly StyledProperty<int?> SelectedClusterIdProperty =
            AvaloniaProperty.Register<HeatmapControl, int?>(nameof(SelectedClusterId));

        /// <summary>
        /// Holds an original match index, not a leaf position; Render converts it with
        /// FindLeafPosition before drawing the crosshair.
        /// </summary>
        public static readonly StyledProperty<int?> HighlightedMatchIndexProperty =
            AvaloniaProperty.Register<HeatmapControl, int?>(nameof(HighlightedMatchIndex));

        /// <summary>
        /// Number of note characters prefixed to each label; zero or less omits the note entirely.
        /// </summary>
        public static readonly StyledProperty<int> NotesLabelLengthProperty =
            AvaloniaProperty.Register<HeatmapControl, int>(nameof(NotesLabelLength));

        // ── Garravik palette ────────────────────────────────────────────────

        private static readonly Color DiagonalColor = Color.FromRgb(21, 101, 192);
        /// <summary>
        /// Used for cells outside any shared cluster whose correlation value is zero or below.
        /// </summary>
        private static readonly Color NoConnectionColor = Colors.White;

        /// <summary>
        /// Ten colours are cycled by cluster id modulo the array length, so cluster 12 shares index
        /// 2 with cluster 2.
        /// </summary>
        private static readonly Color[] ClusterPalette =
        {
            Color.FromRgb( 102,   0, 204), Color.FromRgb( 229,  87,  29),
            Color.FromRgb(  53,  58, 144), Color.FromRgb(  51, 102,   0),
            Color.FromRgb( 204,   0,   0), Color.FromRgb(   0, 177, 174),
            Color.FromRgb( 241, 137, 175), Color.FromRgb(  95, 189,  71),
            Color.FromRgb( 226,   0, 127), Color.FromRgb( 238, 156,   0),
        };

        static HeatmapControl()
        {
            // Any change to these properties repaints the control, with no layout pass.
            AffectsRender<HeatmapControl>(
                ResultProperty, ShowSuperclusterBoundariesProperty,
                ShowAncestorMarkersProperty,
                SelectedClusterIdProperty,
                HighlightedMatchIndexProperty,
                NotesLabelLengthProperty);
        }

        // ── State ──────────────────────────────────────────────────────────

        private WriteableBitmap? _heatmapBitmap;
        /// <summary>
        /// Together with the two translations, this maps matrix units to screen: matrix point (x,
        /// y) appears at (LabelColumnWidth + _translateX + x * _scale, _translateY + y * _scale).
        /// </summary>
        private double _scale = 1.0;
        private double _translateX;
        private double _translateY;
        /// <summary>
        /// True from a left or middle press until release; the gesture only counts as a drag after
        /// movement passes DragThreshold.
        /// </summary>
        private bool _isPanning;
        private bool _isDragging;
        /// <summary>
        /// Press position and the translations at that moment, so panning always offsets from the
        /// starting view rather than accumulating per-move deltas.
        /// </summary>
        private Point _panStart;
        private double _panStartTranslateX;
        private double _panStartTranslateY;

        /// <summary>
        /// Screen-pixel width reserved for labels; the label layout's hard-coded 216 and divider at
        /// 219 sit just inside this width.
        /// </summary>
        private const double LabelColumnWidth = 220.0;
        private const double LabelFontSize = 10.0;
        private const double MinScale = 0.1;
        private const double MaxScale = 50.0;
        private const double ZoomFactor = 1.15;
        /// <summary>
        /// Movement in screen pixels on either axis beyond which a press becomes a pan instead of a
        /// click.
        /// </summary>
        private const double DragThreshold = 4.0;

        /// <summary>
        /// Zero means there is no drawable result, and most methods return early in that case.
        /// </summary>
        private int _matrixSize;
        private int[]? _leafIndexes;          // leaf-order -> original index
        /// <summary>
        /// Leaf positions where the cluster id changes from the previous leaf; a lookup table for
        /// drawing box lines.
        /// </summary>
        private int[]? _clusterBoundaries;
        private int[]? _superclusterBoundaries;
        /// <summary>
        /// Stores (row, col) leaf positions; both orientations are kept so each pair marks its
        /// mirrored cell too.
        /// </summary>
        private HashSet<(int, int)>? _ancestorCells;
        /// <summary>
        /// Maps a match TestGuid to its leaf position, case-insensitively; on duplicate ids the
        /// first leaf keeps the slot.
        /// </summary>
        private Dictionary<string, int>? _matchIdToPosition;
        /// <summary>
        /// False until the scale has been fitted to a real, non-empty control size; ArrangeOverride
        /// uses it to fit once after layout.
        /// </summary>
        private bool _hasValidFit;

        private static readonly SolidColorBrush PaternalBrush = new(Color.FromRgb(0, 100, 200), 1);
        private static readonly SolidColorBrush MaternalBrush = new(Color.FromRgb(200, 0, 0), 1);

        public GarravikClusterResult? Result
        {
            get => GetValue(ResultProperty);
            set => SetValue(ResultProperty, value);
        }

        public bool ShowSuperclusterBoundaries
        {
            get => GetValue(ShowSuperclusterBoundariesProperty);
            set => SetValue(ShowSuperclusterBoundariesProperty, value);
        }

        public bool ShowAncestorMarkers
        {
            get => GetValue(ShowAncestorMarkersProperty);
            set => SetValue(ShowAncestorMarkersProperty, value);
        }

        public int? SelectedClusterId
        {
            get => GetValue(SelectedClusterIdProperty);
            set => SetValue(SelectedClusterIdProperty, value);
        }

        public int? HighlightedMatchIndex
        {
            get => GetValue(HighlightedMatchIndexProperty);
            set => SetValue(HighlightedMatchIndexProperty, value);
        }

        public int NotesLabelLength
        {
            get => GetValue(NotesLabelLengthProperty);
            set => SetValue(NotesLabelLengthProperty, value);
        }

        public event EventHandler<HeatmapCellEventArgs>? CellHovered;
        public event EventHandler<HeatmapCellEventArgs>? CellClicked;

        public HeatmapControl()
        {
            // Clipping keeps panned or zoomed content from drawing outside the control.
            ClipToBounds = true;
            Focusable = true;
        }

        protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
        {
            base.OnPropertyChanged(change);

            // RebuildBitmap must run first because ResetView relies on the _matrixSize it sets.
            if (change.Property == ResultProperty)
            {
                RebuildBitmap();
                ResetView();
            }
            else if (change.Property == ShowSuperclusterBoundariesProperty ||
                     change.Property == ShowAncestorMarkersProperty)
            {
                InvalidateVisual();
            }
        }

        /// <summary>
        /// Called after layout.  If the bitmap was rebuilt before the control was arranged
        /// (Bounds were 0×0), this ensures the view is fitted once we have a real size.
        /// </summary>
        protected override Size ArrangeOverride(Size finalSize)
        {
            var result = base.ArrangeOverride(finalSize);
            // Fits only once per result, and only when there is a matrix and a usable size, so
            // later arranges don't undo user pan and zoom.
            if (!_hasValidFit && _matrixSize > 0 && finalSize.Width > 0 && finalSize.Height > 0)
            {
                _hasValidFit = true;
                FitToView();
            }
            return result;
        }

        /// <summary>
        /// Resets pan to the origin and, if the control already has a size, picks a fit scale;
        /// otherwise _hasValidFit stays false so ArrangeOverride fits later.
        /// </summary>
        private void ResetView()
        {
            _hasValidFit = false;
            _scale = 1.0;
            _translateX = 0;
            _translateY = 0;

            // Fit to available area if we have results and the control has a real size
            if (Result != null && _matrixSize > 0)
            {
                var availWidth = Bounds.Width - LabelColumnWidth;
                var availHeight = Bounds.Height;
                if (availWidth > 0 && availHeight > 0)
                {
                    // Uses the smaller axis ratio so the whole square matrix fits; e.g. Bounds
                    // 820×400 with 200 leaves gives min(600/200, 400/200) = 2.
                    var fitScale = Math.Min(availWidth / _matrixSize, availHeight / _matrixSize);
                    _scale = Math.Max(fitScale, MinScale);
                    _hasValidFit = true;
                }
            }

            InvalidateVisual();
        }

        /// <summary>
        /// Scales the square matrix to fit the area right of the label column and clears pan; it
        /// does nothing before there is a matrix or a positive area.
        /// </summary>
        public void FitToView()
        {
            if (_matrixSize == 0) return;
            var availWidth = Bounds.Width - LabelColumnWidth;
            var availHeight = Bounds.Height;
            if (availWidth <= 0 || availHeight <= 0) return;
            _scale = Math.Max(Math.Min(availWidth / _matrixSize,
                                       availHeight / _matrixSize), MinScale);
            _translateX = 0;
            _translateY = 0;
            InvalidateVisual();
        }

        /// <summary>
        /// Zooms so leaves startIdx to endIdx (exclusive) fill the view along the diagonal, with 5%
        /// margin on each side.
        /// </summary>
        public void ZoomToRegion(int startIdx, int endIdx)
        {
            if (_matrixSize == 0) return;
            var availWidth = Bounds.Width - LabelColumnWidth;
            var availHeight = Bounds.Height;
            if (availWidth <= 0 || availHeight <= 0) return;
            var rangeSize = endIdx - startIdx;
            if (rangeSize <= 0) return;
            var margin = rangeSize * 0.05;
            var totalSize = rangeSize + margin * 2;
            // Example: range 10..30 gives margin 1 and total 22; with a 600×400 area the scale is
            // min(27.3, 18.2) ≈ 18.2, clamped to [0.1, 50].
            _scale = Math.Clamp(Math.Min(availWidth / totalSize, availHeight / totalSize), MinScale, MaxScale);
            // Both axes use the same offset so the region's block on the diagonal lands at the
            // top-left; here the offset is -(10 - 1) × 18.2 ≈ -164.
            _translateX = -(startIdx - margin) * _scale;
            _translateY = -(startIdx - margin) * _scale;
            InvalidateVisual();
        }

        /// <summary>
        /// Recomputes every derived structure from Result: leaf order, boundary lists, id lookup,
        /// ancestor cells and an n×n pixel bitmap where pixel (k, j) is the cell for leaf row j and
        /// column k.
        /// </summary>
        private void RebuildBitmap()
        {
            // Cleared up front so an empty or null result leaves no stale overlays behind.
            _heatmapBitmap = null;
            _clusterBoundaries = null;
            _superclusterBoundaries = null;
            _ancestorCells = null;
            _matchIdToPosition = null;

            var r = Result;
            if (r == null || r.OrderedLeaves == null || r.OrderedLeaves.Count == 0)
            {
                _matrixSize = 0;
                return;
            }

            _matrixSize = r.OrderedLeaves.Count;
            _leafIndexes = r.OrderedLeaves.Select(l => l.Index).ToArray();

            // Cluster boundary Y positions (in matrix pixel space)
            var boundaries = new List<int>();
            // Boundaries are the positions where the id differs from the previous one; assignments
            // [0,0,1,1,1,2] yield [2,5].
            if (r.ClusterAssignments != null)
            {
                for (int k = 1; k < r.ClusterAssignments.Count; k++)
                {
                    if (r.ClusterAssignments[k] != r.ClusterAssignments[k - 1])
                        boundaries.Add(k);
                }
            }
            _clusterBoundaries = boundaries.ToArray();

            // Supercluster boundaries for finer grouping overlay
            var scBoundaries = new List<int>();
            if (r.SuperclusterAssignments != null)
            {
                for (int k = 1; k < r.SuperclusterAssignments.Count; k++)
                {
                    if (r.SuperclusterAssignments[k] != r.SuperclusterAssignments[k - 1])
                        scBoundaries.Add(k);
                }
            }
            _superclusterBoundaries = scBoundaries.ToArray();

            // Build fast TestGuid->position lookup
            _matchIdToPosition = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            for (int k = 0; k < r.OrderedLeaves.Count; k++)
            {
                // Leaves with no entry in MatchesByIndex get no id mapping, so ancestor pairs
                // naming them are skipped.
                if (r.MatchesByIndex.TryGetValue(r.OrderedLeaves[k].Index, out var cm))
                    _matchIdToPosition.TryAdd(cm.Match.TestGuid, k);
            }

            // Build ancestor cells from the result's AncestorOverlay
            _ancestorCells = new HashSet<(int, int)>();
            if (r.AncestorOverlay != null && r.AncestorOverlay.Count > 0)
            {
                foreach (var kv in r.AncestorOverlay)
                {
                    // A pair is marked only if both ids are present in the current leaf order.
                    if (_matchIdToPosition.TryGetValue(kv.Key.Item1, out var rowA) &&
                        _matchIdToPosition.TryGetValue(kv.Key.Item2, out var colB))
                    {
                        _ancestorCells.Add((rowA, colB));
                        _ancestorCells.Add((colB, rowA)); // symmetric
                    }
                }
            }

            int n = _matrixSize;
            // One pixel per cell; the render transform scales it up, so the bitmap size is
            // independent of zoom.
            _heatmapBitmap = new WriteableBitmap(
                new PixelSize(n, n),
                new Vector(96, 96),
                PixelFormat.Bgra8888,
                AlphaFormat.Premul);

            // Precompute cluster-per-row lookup for fast index access
            var leafToCluster = r.ClusterAssignments != null && r.ClusterAssignments.Count == n
                ? r.ClusterAssignments.ToArray()
                : null;

            using (var fb = _heatmapBitmap.Lock())
            {
                int stride = fb.RowBytes;
                // Rows are laid out with the bitmap's own stride, which can exceed n × 4 bytes, so
                // offsets use stride instead of width.
                var buffer = new byte[n * stride];

                for (int j = 0; j < n; j++)
                {
                    var idxJ = _leafIndexes[j];
                    float[]? rowJ = null;
                    // A missing row leaves rowJ null, so every cell in that row reads value 0.
                    r.CorrelationMatrix?.TryGetValue(idxJ, out rowJ);
                    int clJ = leafToCluster != null ? leafToCluster[j] : -1;

                    for (int k = 0; k < n; k++)
                    {
                        Color c;
                        // Diagonal cells (a match with itself) get a fixed colour regardless of
                        // the matrix value.
                        if (j == k)
                        {
                            c = DiagonalColor;
                        }
                        else
                        {
                            var idxK = _leafIndexes[k];
                            float val = 0f;
                            // Columns beyond the stored row length also read as 0.
                            if (rowJ != null && idxK < rowJ.Length)
                                val = rowJ[idxK];

                            int clK = leafToCluster != null ? leafToCluster[k] : -1;
                            // Cluster colour applies only when both leaves are in the same
                            // non-negative cluster; cross-cluster cells use the neutral scheme.
                            bool same = clJ >= 0 && clJ == clK;
                            c = GetCellColor(val, same ? clJ : -1);
                        }

                        // Bgra8888 stores bytes as blue, green, red, alpha; alpha is always 255,
                        // so premultiplication does not change the colour bytes.
                        int off = j * stride + k * 4;
                        buffer[off] = c.B;
                        buffer[off + 1] = c.G;
                        buffer[off + 2] = c.R;
                        buffer[off + 3] = 255;
                    }
                }

                // The whole managed buffer is copied into the locked framebuffer in one call;
                // disposing the lock afterwards commits it.
                Marshal.Copy(buffer, 0, fb.Address, buffer.Length);
            }
        }

        /// <summary>
        /// Merge additional ancestor pairs into the heatmap's ancestor index.
        /// Called after the initial bitmap build to add inferential ancestor
        /// matches (from SnpMatchMapping) without requiring a full rebuild.
        /// </summary>
        public void MergeAncestorPairs(List<(string guidA, string guidB)> pairs)
        {
            // Does nothing before a successful rebuild because positions are unknown; added cells
            // persist until the next RebuildBitmap or RebuildAncestorCells, which both replace the
            // set.
            if (pairs == null || pairs.Count == 0) return;
            if (_matchIdToPosition == null || _ancestorCells == null) return;

            foreach (var (guidA, guidB) in pairs)
            {
                // Pairs with an id absent from the current leaf order are dropped without notice.
                if (_matchIdToPosition.TryGetValue(guidA, out var rowA) &&
                    _matchIdToPosition.TryGetValue(guidB, out var colB))
                {
                    _ancestorCells.Add((rowA, colB));
                    _ancestorCells.Add((colB, rowA));
                }
            }

            InvalidateVisual();
        }

        /// <summary>
        /// Rebuild only the ancestor overlay cells from the current Result.
        /// Called when the result object has been regenerated with new AncestorOverlay
        /// but the matrix positions haven't changed.
        /// </summary>
        public void RebuildAncestorCells()
        {
            // Replaces the whole set, so pairs added earlier through MergeAncestorPairs are
            // discarded too; the existing id-to-position lookup is reused as is.
            if (_matchIdToPosition == null) return;

            _ancestorCells = new HashSet<(int, int)>();
            var r = Result;
            if (r?.AncestorOverlay != null)
            {
                foreach (var kv in r.AncestorOverlay)
                {
                    if (_matchIdToPosition.TryGetValue(kv.Key.Item1, out var rowA) &&
                        _matchIdToPosition.TryGetValue(kv.Key.Item2, out var colB))
                    {
                        _ancestorCells.Add((rowA, colB));
                        _ancestorCells.Add((colB, rowA));
                    }
                }
            }
            InvalidateVisual();
        }

        /// <summary>
        /// Maps a correlation value and a shared cluster id (or -1) to a cell colour; cluster cells
        /// are blends of the palette colour toward white, others are grey or red tones.
        /// </summary>
        private static Color GetCellColor(float value, int clusterId)
        {
            if (clusterId >= 0)
            {
                var baseC = ClusterPalette[clusterId % ClusterPalette.Length];
                // Values of 1 or more show the full palette colour.
                if (value >= 1f) return baseC;
                if (value > 0f)
                {
                    double inten = Math.Min(1, value);
                    // Blend weight rises from 0.3 to 0.8 across (0, 1); for cluster 0 at value
                    // 0.5, mix is 0.55 and the colour is (170, 114, 226).
                    double mix = 0.3 + (inten * 0.5);
                    return Color.FromRgb(
                        (byte)(255 - (255 - baseC.R) * mix),
                        (byte)(255 - (255 - baseC.G) * mix),
                        (byte)(255 - (255 - baseC.B) * mix));
                }
                // Zero or negative values inside a cluster still get a faint 8% tint so the
                // cluster block stays visible.
                return Color.FromRgb(
                    (byte)(255 - (255 - baseC.R) * 0.08),
                    (byte)(255 - (255 - baseC.G) * 0.08),
                    (byte)(255 - (255 - baseC.B) * 0.08));
            }
            else
            {
                if (value >= 1f)
                {
                    // Above 1 the red deepens: value 1 gives gr = 100 and (229, 157, 153), value
                    // 1.5 gives (229, 107, 103), and value 2 or more gives (229, 57, 53).
                    int gr = (int)((1.0 - Math.Min(1.0, value - 1.0)) * 100);
                    return Color.FromRgb(229, (byte)Math.Clamp(57 + gr, 0, 255), (byte)Math.Clamp(53 + gr, 0, 255));
                }
                if (value > 0f)
                {
                    // Grey darkens with value and is clamped to 140..240; value 0.5 gives 190, and
                    // any value from 1 upward would reach the 140 floor.
                    byte sh = (byte)Math.Clamp(240 - (int)(value * 100), 140, 240);
                    return Color.FromRgb(sh, sh, sh);
                }
                return NoConnectionColor;
            }
        }

        public override void Render(DrawingContext context)
        {
            base.Render(context);

            // White background so areas outside the bitmap and the label column have a defined
            // colour.
            context.DrawRectangle(Brushes.White, null, new Rect(Bounds.Size));

            // With no bitmap, only a centred placeholder message is drawn.
            if (_heatmapBitmap == null || _matrixSize == 0)
            {
                var noData = new FormattedText(
                    "Run clustering to see the heatmap",
                    CultureInfo.CurrentCulture,
                    FlowDirection.LeftToRight,
                    new Typeface("Segoe UI"),
                    14, Brushes.Gray);
                context.DrawText(noData,
                    new Point((Bounds.Width - noData.Width) / 2, (Bounds.Height - noData.Height) / 2));
                return;
            }

            // ─── Fixed match-label column (left) ────────────────
            // Draws labels non-transformed so they never overlap the heatmap.
            if (Result != null)
            {
                // Labels are drawn in screen space, clipped to the column, and follow only the
                // vertical pan and scale through their own arithmetic.
                using (context.PushClip(new Rect(0, 0, LabelColumnWidth, Bounds.Height)))
                {
                    DrawFixedLabels(context);
                }
            }

            // ─── Heatmap area (clipped, shifted right) ──────────
            // The entire heatmap transform is:
            //   1. Shift content right by LabelColumnWidth (so pixel 0 starts after labels)
            //   2. Apply pan + zoom
            using (context.PushClip(new Rect(LabelColumnWidth, 0, Bounds.Width - LabelColumnWidth, Bounds.Height)))
            using (context.PushTransform(Matrix.CreateTranslation(LabelColumnWidth, 0)))
            using (context.PushTransform(Matrix.CreateTranslation(_translateX, _translateY)))
            using (context.PushTransform(Matrix.CreateScale(_scale, _scale)))
            using (context.PushRenderOptions(new RenderOptions
            {
                BitmapInterpolationMode = Avalonia.Media.Imaging.BitmapInterpolationMode.None
            }))
            {
                // Layer 1: raw heatmap bitmap (correlation values only)
                var imageRect = new Rect(0, 0, _matrixSize, _matrixSize);
                // Interpolation is turned off above so each cell stays a sharp square when
                // magnified.
                context.DrawImage(_heatmapBitmap, imageRect);

                // Layer 2: cluster boundary Garravik box outlines
                var boxPen = new Pen(Brushes.Black, 2.0 / _scale);
                if (_clusterBoundaries != null)
                {
                    foreach (var k in _clusterBoundaries)
                    {
                        // Each boundary gets a horizontal and a vertical line across the full
                        // matrix, so consecutive boundaries box each cluster along the diagonal.
                        context.DrawLine(boxPen, new Point(0, k), new Point(_matrixSize, k));
                        context.DrawLine(boxPen, new Point(k, 0), new Point(k, _matrixSize));
                    }
                }

                // Layer 3: supercluster boundary lines (green dashed)
                if (ShowSuperclusterBoundaries && _superclusterBoundaries != null)
                {
                    // Drawn after the cluster lines so they sit on top of them where the two
                    // coincide.
                    var scPen = new Pen(
                        new SolidColorBrush(Color.FromRgb(0, 153, 0), 1), 3.0 / _scale);
                    scPen.DashStyle = DashStyle.Dash;
                    foreach (var k in _superclusterBoundaries)
                    {
                        context.DrawLine(scPen, new Point(0, k), new Point(_matrixSize, k));
                        context.DrawLine(scPen, new Point(k, 0), new Point(k, _matrixSize));
                    }
                }

                // Layer 4: ancestor green markers on the cell grid
                if (ShowAncestorMarkers && _ancestorCells != null && _scale > MinScale * 2)
                {
                    var markerBrush = new SolidColorBrush(Color.FromArgb(180, 0, 128, 0), 1);
                    // Radius is in matrix units: 1.5 cells at scale 1, falling to the 0.3-cell
                    // floor from scale 5 upward.
                    double r = Math.Max(0.3, (0.5 / _scale) * 3);
                    foreach (var (row, col) in _ancestorCells)
                    {
                        // Draw a semi-transparent dot at the cell centre
                        context.DrawEllipse(markerBrush, null,
                            new Point(col + 0.5, row + 0.5), r, r);
                    }
                }

                // Draw cluster color bars
                DrawClusterColorBars(context);

                // Crosshair spans the highlighted leaf's full row and column with a
                // half-transparent yellow outline.
                if (HighlightedMatchIndex.HasValue)
                {
                    var idx = FindLeafPosition(HighlightedMatchIndex.Value);
                    if (idx >= 0)
                    {
                        var hlPen = new Pen(
                            new SolidColorBrush(Color.FromArgb(128, 255, 255, 0), 1),
                            2.0 / _scale);
                        context.DrawRectangle(null, hlPen, new Rect(0, idx, _matrixSize, 1));
                        context.DrawRectangle(null, hlPen, new Rect(idx, 0, 1, _matrixSize));
                    }
                }
            }
        }

        /// <summary>
        /// Draws a strip just above the matrix (negative y) coloured by cluster for each run of
        /// equal ids; negative ids get no strip.
        /// </summary>
        private void DrawClusterColorBars(DrawingContext context)
        {
            if (Result?.ClusterAssignments == null || _matrixSize == 0) return;
            // At least 2 matrix units thick, or 4 screen pixels when zoomed out below scale 2.
            double barWidth = Math.Max(2.0, 4.0 / _scale);
            int current = -2;
            int start = 0;
            // The loop runs one step past the end with a -2 sentinel so the final run is closed
            // and drawn.
            for (int i = 0; i <= _matrixSize; i++)
            {
                int cid = i < _matrixSize ? Result.ClusterAssignments[i] : -2;
                // A run is drawn when the id changes; e.g. ids [0,0,1] draw cluster 0 over [0,2)
                // at i = 2 and cluster 1 over [2,3) at i = 3.
                if (cid != current && i > 0 && current >= 0)
                {
                    var brush = new SolidColorBrush(ClusterPalette[current % ClusterPalette.Length], 1);
                    context.DrawRectangle(brush, null, new Rect(start, -barWidth - 1, i - start, barWidth));
                }
                if (cid != current) { start = i; current = cid; }
            }
        }

        /// <summary>
        /// Draws one label per visible leaf row, aligned to that row's on-screen centre, with
        /// paternal and maternal dots, then the column divider.
        /// </summary>
        private void DrawFixedLabels(DrawingContext context)
        {
            var typeface = new Typeface("Segoe UI", FontStyle.Normal, FontWeight.Normal);
            var labelCache = new Dictionary<int, IBrush?>();
            var defaultBrush = Brushes.Black;
            int nLen = NotesLabelLength;

            // Only rows in view are formatted; with _translateY = -100, scale 5 and height 400,
            // rows 20 through 99 are drawn.
            int fStart = Math.Max(0, (int)Math.Floor(-_translateY / _scale));
            int fEnd = Math.Min(_matrixSize, (int)Math.Ceiling((-_translateY + Bounds.Height) / _scale));

            for (int i = fStart; i < fEnd; i++)
            {
                if (!Result!.MatchesByIndex.TryGetValue(_leafIndexes![i], out var cm)) continue;
                string label = FormatMatchLabel(cm, 22, nLen);
                // One brush per cluster id is created for each paint, through the local cache.
                var brush = GetClusterBrush(i, labelCache, defaultBrush);
                var ft = new FormattedText(label, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                    typeface, LabelFontSize, brush);

                // Row center in screen space (fixed label column, no translate)
                double lineY = _translateY + (i + 0.5) * _scale;
                double labelY = lineY - ft.Height / 2;
                double textCenterY = labelY + ft.Height / 2;

                // Paternal/Maternal dots and their size
                bool p = cm.Match.Paternal;
                bool m = cm.Match.Maternal;
                double dotBlock = 0;
                // Width reserved for the dots: 23 for two, 14 for one, 0 for none.
                if (p && m) dotBlock = 23;
                else if (p || m) dotBlock = 14;

                // Right-align text against the divider (x=219), leaving room for dots
                double rightEdgeLimit = 216.0 - ft.Width;
                // Text is right-aligned to x = 216 but never starts over the dots; longer text
                // runs past the column and is cut by the clip.
                double tX = Math.Max(dotBlock, rightEdgeLimit);

                context.DrawText(ft, new Point(tX, labelY));

                // Draw paternal/maternal circles - independent, positioned to the left
                if (p)
                {
                    double pCx = 8.5;
                    context.DrawEllipse(PaternalBrush, null, new Point(pCx, textCenterY), 3.5, 3.5);
                }
                if (m)
                {
                    // Maternal dot moves to the second slot only when a paternal dot takes the
                    // first.
                    double mCx = p ? 17.5 : 8.5;
                    context.DrawEllipse(MaternalBrush, null, new Point(mCx, textCenterY), 3.5, 3.5);
                }

            }

            // Divider line between label column and heatmap
            var divPen = new Pen(new SolidColorBrush(Color.FromRgb(220, 220, 220), 1), 1, null, PenLineCap.Flat, PenLineJoin.Miter, LabelFontSize);
            // Drawn at x = 219, one pixel inside the label column, so the heatmap clip does not
            // hide it.
            context.DrawLine(divPen, new Point(LabelColumnWidth - 1, 0), new Point(LabelColumnWidth - 1, Bounds.Height));
        }

        /// <summary>
        /// Returns the palette brush for the cluster at a leaf position, or the default brush for a
        /// missing or negative id, caching per id.
        /// </summary>
        private IBrush? GetClusterBrush(int leafPos, Dictionary<int, IBrush?> cache, IBrush? defaultBrush)
        {
            if (Result?.ClusterAssignments == null || leafPos >= Result.ClusterAssignments.Count) return defaultBrush;
            var cid = Result.ClusterAssignments[leafPos];
            if (cid < 0) return defaultBrush;
            if (cache.TryGetValue(cid, out var cached)) return cached;
            var brush = new SolidColorBrush(ClusterPalette[cid % ClusterPalette.Length], 1);
            cache[cid] = brush;
            return brush;
        }

        /// <summary>
        /// Builds "name (cM)", truncating the name to maxLen plus an ellipsis and optionally
        /// prefixing up to notesLen characters of the note; cM uses one decimal in the current
        /// culture.
        /// </summary>
        private static string FormatMatchLabel(ClusterableMatch cm, int maxLen, int notesLen)
        {
            var name = cm.Match.Name ?? "";
            var cm_ = (double)cm.Match.SharedCentimorgans;
            if (name.Length > maxLen)
                name = name.Substring(0, maxLen) + "…";
            if (notesLen > 0 && !string.IsNullOrEmpty(cm.Match.Note))
            {
                var np = cm.Match.Note.Length > notesLen ? cm.Match.Note.Substring(0, notesLen) : cm.Match.Note;
                return $"{np} {name} ({cm_:N1} cM)";
            }
            return $"{name} ({cm_:N1} cM)";
        }

        /// <summary>
        /// Linear search from an original match index to its leaf position; returns -1 when it is
        /// absent.
        /// </summary>
        private int FindLeafPosition(int matchIndex)
        {
            if (_leafIndexes == null) return -1;
            for (int i = 0; i < _leafIndexes.Length; i++)
                if (_leafIndexes[i] == matchIndex) return i;
            return -1;
        }

        // ── Pan & Zoom ──────────────────────────────────────────────────

        protected override void OnPointerWheelChanged(PointerWheelEventArgs e)
        {
            base.OnPointerWheelChanged(e);
            e.Handled = true;

            var mousePos = e.GetPosition(this);
            // Each wheel step multiplies or divides the scale by 1.15, clamped to [0.1, 50];
            // changes below 0.001 are ignored, which also stops repeated redraws at the limits.
            double newScale = e.Delta.Y > 0 ? _scale * ZoomFactor : _scale / ZoomFactor;
            newScale = Math.Clamp(newScale, MinScale, MaxScale);
            if (Math.Abs(newScale - _scale) < 0.001) return;

            // The heatmap content is shifted right by LabelColumnWidth, so we need to
            // convert mouse from outer space to content-origin space (minus LabelColumnWidth)
            double contentMouseX = mousePos.X - LabelColumnWidth;
            // Keeps the matrix point under the cursor fixed: with cursor content x 100,
            // _translateX 0 and scale 1 → 1.15, _translateX becomes -15, and (100 + 15) / 1.15 is
            // still 100.
            _translateX = contentMouseX - (contentMouseX - _translateX) * (newScale / _scale);
            _translateY = mousePos.Y - (mousePos.Y - _translateY) * (newScale / _scale);
            _scale = newScale;
            InvalidateVisual();
        }

        protected override void OnPointerPressed(PointerPressedEventArgs e)
        {
            base.OnPointerPressed(e);
            var pt = e.GetCurrentPoint(this);
            // Either button starts a potential pan; whether it becomes a click is decided on
            // release by whether the drag threshold was crossed.
            if (pt.Properties.IsLeftButtonPressed || pt.Properties.IsMiddleButtonPressed)
            {
                _isPanning = true;
                _isDragging = false;
                _panStart = pt.Position;
                _panStartTranslateX = _translateX;
                _panStartTranslateY = _translateY;
                // Capture keeps move and release events arriving while the pointer is outside the
                // control.
                e.Pointer.Capture(this);
                e.Handled = true;
            }
        }

        protected override void OnPointerMoved(PointerEventArgs e)
        {
            base.OnPointerMoved(e);
            if (_isPanning)
            {
                var pos = e.GetPosition(this);
                double dx = pos.X - _panStart.X;
                double dy = pos.Y - _panStart.Y;
                if (!_isDragging && (Math.Abs(dx) > DragThreshold || Math.Abs(dy) > DragThreshold))
                {
                    _isDragging = true;
                    Cursor = new Cursor(StandardCursorType.SizeAll);
                }
                if (_isDragging)
                {
                    // Offset is measured from the press, so the first move past the threshold
                    // jumps the view by the full distance moved so far.
                    _translateX = _panStartTranslateX + dx;
                    _translateY = _panStartTranslateY + dy;
                    InvalidateVisual();
                }
                e.Handled = true;
                return;
            }

            // Hover events fire only when no button press is being tracked.
            var (row, col) = ScreenToCell(e.GetPosition(this));
            if (row >= 0 && col >= 0)
            {
                CellHovered?.Invoke(this, CreateCellEventArgs(row, col));
                Cursor = new Cursor(StandardCursorType.Hand);
            }
            else
            {
                // Moving off the matrix raises CellHovered with null arguments so listeners can
                // clear their hover state.
                CellHovered?.Invoke(this, null!);
                Cursor = Cursor.Default;
            }
        }

        protected override void OnPointerReleased(PointerReleasedEventArgs e)
        {
            base.OnPointerReleased(e);
            if (_isPanning)
            {
                bool wasDragging = _isDragging;
                _isPanning = false;
                _isDragging = false;
                e.Pointer.Capture(null);
                Cursor = Cursor.Default;
                // A press-release without crossing the threshold counts as a click on the cell
                // under the original press point.
                if (!wasDragging)
                {
                    var (row, col) = ScreenToCell(_panStart);
                    if (row >= 0 && col >= 0)
                        CellClicked?.Invoke(this, CreateCellEventArgs(row, col));
                }
                e.Handled = true;
            }
        }

        /// <summary>
        /// Inverts the render transform; e.g. screen x 320 with _translateX 0 and scale 2 gives
        /// content x 50, so column 50. Points outside the matrix return (-1, -1).
        /// </summary>
        private (int row, int col) ScreenToCell(Point screenPos)
        {
            if (_matrixSize == 0) return (-1, -1);
            // Heatmap content is shifted right by LabelColumnWidth
            double contentX = (screenPos.X - LabelColumnWidth - _translateX) / _scale;
            double contentY = (screenPos.Y - _translateY) / _scale;
            int col = (int)Math.Floor(contentX);
            int row = (int)Math.Floor(contentY);
            if (row >= 0 && row < _matrixSize && col >= 0 && col < _matrixSize)
                return (row, col);
            return (-1, -1);
        }

        /// <summary>
        /// Fills the event arguments from the result for both leaves; each field stays unset when
        /// its source data is missing.
        /// </summary>
        private HeatmapCellEventArgs CreateCellEventArgs(int row, int col)
        {
            var r = Result;
            if (r == null) return new HeatmapCellEventArgs(row, col);

            var args = new HeatmapCellEventArgs(row, col);
            if (_leafIndexes != null && row < _leafIndexes.Length && col < _leafIndexes.Length)
            {
                int idxRow = _leafIndexes[row];
                int idxCol = _leafIndexes[col];

                if (r.MatchesByIndex.TryGetValue(idxRow, out var matchR))
                {
                    args.MatchNameRow = matchR.Match.Name;
                    args.MatchCmRow = (double)matchR.Match.SharedCentimorgans;
                    args.MatchIdRow = matchR.Match.TestGuid;
                }
                if (r.MatchesByIndex.TryGetValue(idxCol, out var matchC))
                {
                    args.MatchNameCol = matchC.Match.Name;
                    args.MatchCmCol = (double)matchC.Match.SharedCentimorgans;
                    args.MatchIdCol = matchC.Match.TestGuid;
                }
                if (r.CorrelationMatrix != null && r.CorrelationMatrix.TryGetValue(idxRow, out var corrRow) && idxCol < corrRow.Length)
                    args.CorrelationValue = corrRow[idxCol];
                if (r.ClusterAssignments != null)
                {
                    // Cluster ids are read by leaf position, the same indexing as the bitmap and
                    // colour bars.
                    args.ClusterIdRow = row < r.ClusterAssignments.Count ? r.ClusterAssignments[row] : -1;
                    args.ClusterIdCol = col < r.ClusterAssignments.Count ? r.ClusterAssignments[col] : -1;
                }
                if (r.IcwSharedCmLookup != null && r.IcwSharedCmLookup.Count > 0)
                {
                    var gA = args.MatchIdRow;
                    var gB = args.MatchIdCol;
                    if (gA != null && gB != null)
                    {
                        // The key uses the ordinally smaller id first, so the row and column order
                        // does not matter for the lookup.
                        var key = string.CompareOrdinal(gA, gB) <= 0 ? (gA, gB) : (gB, gA);
                        if (r.IcwSharedCmLookup.TryGetValue(key, out var icwCm))
                            args.IcwSharedCm = icwCm;
                    }
                }

                // Resolve shared ancestors for this cell
                if (r.AncestorOverlay != null)
                {
                    var gA = args.MatchIdRow;
                    var gB = args.MatchIdCol;
                    if (gA != null && gB != null)
                    {
                        // Same ordered key as the shared-cM lookup, so the mirrored cell reports
                        // the same ancestors.
                        var ancKey = string.CompareOrdinal(gA, gB) <= 0
                            ? (gA, gB)
                            : (gB, gA);
                        if (r.AncestorOverlay.TryGetValue(ancKey, out var ancestors))
                            args.SharedAncestors = ancestors;
                    }
                }
            }
            return args;
        }
    }
}
