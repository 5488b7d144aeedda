using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;

namespace MeldeTix.UI.Controls;

/// <summary>
/// <para>Multi-column body for the sheets. Children are assigned to columns greedily, each to whichever
/// column is currently shortest, and the assignment is then rebalanced by moving or swapping children
/// between the tallest and shortest columns. A child opts into absorbing the height difference between
/// its column and the tallest one via <c>CanExpand</c>; that surplus is spread over every growable child
/// in the column so the column lands at the tallest column's height.</para>
/// <para>Measure computes the column split; arrange reuses the assignment made by measure. Arrange takes
/// its column width from its own fit when that fit yields the same column count as measure did, and
/// otherwise falls back to the width measure used.</para>
/// </summary>
public class SheetColumns : Panel
{
    /// <summary>Natural width of a column. With <see cref="StretchColumns"/> set, the columns grow to an
    /// even split of the available width; they never shrink below this width.</summary>
    public static readonly StyledProperty<double> ColumnWidthProperty =
        AvaloniaProperty.Register<SheetColumns, double>(nameof(ColumnWidth), 400.0);

    public double ColumnWidth
    {
        get => GetValue(ColumnWidthProperty);
        set => SetValue(ColumnWidthProperty, value);
    }

    public static readonly StyledProperty<double> GapProperty =
        AvaloniaProperty.Register<SheetColumns, double>(nameof(Gap), 16.0);

    public double Gap
    {
        get => GetValue(GapProperty);
        set => SetValue(GapProperty, value);
    }

    public static readonly StyledProperty<bool> StretchColumnsProperty =
        AvaloniaProperty.Register<SheetColumns, bool>(nameof(StretchColumns), true);

    public bool StretchColumns
    {
        get => GetValue(StretchColumnsProperty);
        set => SetValue(StretchColumnsProperty, value);
    }

    /// <summary>Attached, default false. <c>true</c> means the child can absorb the height that differs
    /// between its column and the tallest one.</summary>
    public static readonly AttachedProperty<bool> CanExpandProperty =
        AvaloniaProperty.RegisterAttached<SheetColumns, Control, bool>("CanExpand");

    public static bool GetCanExpand(Control control) => control.GetValue(CanExpandProperty);
    public static void SetCanExpand(Control control, bool value) => control.SetValue(CanExpandProperty, value);

    /// <summary>How many columns fit in <paramref name="availW"/> and how wide they should be drawn. The
    /// count is how many natural-width columns plus gaps fit, at least one. When
    /// <see cref="StretchColumns"/> is set, the available width is split evenly over the columns, floored
    /// at the natural width; otherwise the columns keep the natural width. An unbounded width gives a
    /// single column at the natural width.</summary>
    private (int cols, double w) Fit(double availW)
    {
        var w = ColumnWidth;
        var gap = Gap;
        if (double.IsInfinity(availW) || double.IsNaN(availW)) return (1, w);
        var cols = Math.Max(1, (int)Math.Floor((availW + gap) / (w + gap)));
        var colW = StretchColumns ? Math.Max(w, (availW - (cols - 1) * gap) / cols) : w;
        return (cols, colW);
    }
    static SheetColumns()
    {
        ColumnWidthProperty.Changed.AddClassHandler<SheetColumns>((s, _) => s.InvalidateMeasure());
        GapProperty.Changed.AddClassHandler<SheetColumns>((s, _) => s.InvalidateMeasure());
        StretchColumnsProperty.Changed.AddClassHandler<SheetColumns>((s, _) => s.InvalidateMeasure());
    }

    private int[] _colAssignments = Array.Empty<int>();
    private double[] _colHeights = Array.Empty<double>();
    private int _numCols = 1;
    private double _colW;
    private double _tallestColH;

    protected override Size MeasureOverride(Size availableSize)
    {
        var gap = Gap;
        var (numCols, colW) = Fit(availableSize.Width);
        // Remember the split so arrange can reuse the assignment and fall back to this width.
        _numCols = numCols;
        _colW = colW;
        // Measure each child once at its target width to get its height there.
        var h = new double[Children.Count];
        for (var i = 0; i < Children.Count; i++)
        {
            var c = Children[i];
            c.Measure(new Size(colW, double.PositiveInfinity));
            h[i] = c.DesiredSize.Height;
        }
        if (Children.Count == 0)
        {
            _colAssignments = Array.Empty<int>();
            _colHeights = new double[_numCols];
            _tallestColH = 0;
            return new Size(colW, 0);
        }

        _colAssignments = new int[Children.Count];
        _colHeights = new double[_numCols];
        for (var i = 0; i < Children.Count; i++)
        {
            if (h[i] <= 0) { _colAssignments[i] = 0; continue; }
            // Place into whichever column is currently shortest.
            var shortest = 0;
            for (var k = 1; k < _numCols; k++)
                if (_colHeights[k] < _colHeights[shortest]) shortest = k;
            _colAssignments[i] = shortest;
            _colHeights[shortest] += (_colHeights[shortest] > 0 ? gap : 0) + h[i];
        }

        Rebalance(gap);

        _tallestColH = 0;
        foreach (var ch in _colHeights) if (ch > _tallestColH) _tallestColH = ch;

        // Count growable children per column against the final assignment, then measure each growable child
        // to its height plus its share of the spread to the tallest column, so the column lands at the
        // tallest column's height.
        var growable = new int[_numCols];
        for (var i = 0; i < Children.Count; i++)
        {
            if (h[i] <= 0) continue;
            if (GetCanExpand(Children[i])) growable[_colAssignments[i]]++;
        }
        for (var i = 0; i < Children.Count; i++)
        {
            if (!GetCanExpand(Children[i])) continue;
            if (h[i] <= 0) continue;
            var col = _colAssignments[i];
            var surplus = _tallestColH - _colHeights[col];
            if (growable[col] <= 0 || !(surplus > 0.5)) continue;
            Children[i].Measure(new Size(colW, h[i] + surplus / growable[col]));
        }

        var totalW = _numCols * colW + (_numCols - 1) * gap;
        return new Size(totalW, _tallestColH);
    }

    /// <summary>Moves a single child from the tallest to the shortest column, or swaps it with a smaller
    /// child there, as long as that lowers the tallest column (or, at equal height, raises the shortest).
    /// Runs at most 4 passes per child.</summary>
    private void Rebalance(double gap)
    {
        if (_numCols < 2) return;
        var n = Children.Count;
        var heights = new double[n];
        for (var i = 0; i < n; i++) heights[i] = Children[i].DesiredSize.Height;

        var colH = new double[_numCols];
        var colCount = new int[_numCols];

        // Heights of a column's children plus the gaps between them: what the column will actually measure.
        void Recompute()
        {
            Array.Clear(colH); Array.Clear(colCount);
            for (var i = 0; i < n; i++)
            {
                if (heights[i] <= 0) continue;
                var col = _colAssignments[i];
                colH[col] += heights[i];
                colCount[col]++;
            }
            for (var k = 0; k < _numCols; k++)
                if (colCount[k] > 1) colH[k] += (colCount[k] - 1) * gap;
        }

        for (var pass = 0; pass < 4 * n; pass++)
        {
            Recompute();
            // On ties the lower column index wins.
            var hi = 0; var lo = 0;
            for (var k = 1; k < _numCols; k++)
            {
                if (colH[k] > colH[hi]) hi = k;
                if (colH[k] < colH[lo]) lo = k;
            }
            if (hi == lo) break;

            // Tallest and shortest heights over the columns other than the pair being considered, so a
            // candidate move can be scored as the panel's final column heights.
            var rMax = 0.0; var rMin = double.PositiveInfinity;
            for (var k = 0; k < _numCols; k++)
            {
                if (k == hi || k == lo) continue;
                if (colH[k] > rMax) rMax = colH[k];
                if (colH[k] < rMin) rMin = colH[k];
            }

            // Best move found so far: the first score is the panel's new height, the second breaks ties
            // towards balance, and moveIndex/swapIndex are the children involved (swapIndex -1 for a lone move).
            var bestMax = colH[hi]; var bestMin = colH[lo];
            bool Better(double max, double min) => max < bestMax - 0.5 || (Math.Abs(max - bestMax) <= 0.5 && min > bestMin + 0.5);
            int moveIndex = -1, swapIndex = -1;
            for (var i = 0; i < n; i++)
            {
                if (_colAssignments[i] != hi || heights[i] <= 0) continue;

                // Moving it to the short column: the tall column loses its height plus one gap (or becomes
                // empty), the short column gains its height plus one gap when it already has children.
                // A lower panel height wins; equal height with a more even pair also wins.
                var hiM = colCount[hi] > 1 ? colH[hi] - heights[i] - gap : 0.0;
                var loM = colCount[lo] > 0 ? colH[lo] + gap + heights[i] : heights[i];
                var max = Math.Max(rMax, Math.Max(hiM, loM));
                var min = Math.Min(rMin, Math.Min(hiM, loM));
                if (Better(max, min)) { bestMax = max; bestMin = min; moveIndex = i; swapIndex = -1; }

                // Swapping it with a smaller child in the short column.
                for (var j = 0; j < n; j++)
                {
                    if (_colAssignments[j] != lo || heights[j] <= 0 || heights[j] >= heights[i]) continue;
                    var hiM2 = colH[hi] - heights[i] + heights[j];
                    var loM2 = colH[lo] - heights[j] + heights[i];
                    max = Math.Max(rMax, Math.Max(hiM2, loM2));
                    min = Math.Min(rMin, Math.Min(hiM2, loM2));
                    if (Better(max, min)) { bestMax = max; bestMin = min; moveIndex = i; swapIndex = j; }
                }
            }
            if (moveIndex < 0) break;
            _colAssignments[moveIndex] = lo;
            if (swapIndex >= 0) _colAssignments[swapIndex] = hi;
        }
        Recompute();
        for (var k = 0; k < _numCols; k++) _colHeights[k] = colH[k];
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        // Take the column width from the size arrange was given when it fits the same number of columns
        // as measure chose; otherwise keep the width measure used, since the assignment is measure's.
        var (numCols, colW) = Fit(finalSize.Width);
        if (numCols != _numCols) colW = _colW;

        var gap = Gap;

        // Recount growable children per column from the current assignment, since the child count can
        // have changed without a re-measure.
        var growable = new int[_numCols];
        for (var i = 0; i < Children.Count; i++)
        {
            var c = Children[i];
            if (c.DesiredSize.Height <= 0) continue;
            var colForCount = i < _colAssignments.Length ? _colAssignments[i] : 0;
            if (GetCanExpand(c)) growable[colForCount]++;
        }

        // Spread each column's surplus over the growable children in that column.
        var extraPerColumn = new double[_numCols];
        for (var k = 0; k < _numCols; k++)
        {
            var surplus = _tallestColH - (k < _colHeights.Length ? _colHeights[k] : 0);
            if (surplus > 0.5 && growable[k] > 0) extraPerColumn[k] = surplus / growable[k];
        }
        var y = new double[_numCols];
        for (var i = 0; i < Children.Count; i++)
        {
            var c = Children[i];
            var col = i < _colAssignments.Length ? _colAssignments[i] : 0;
            var h = c.DesiredSize.Height;
            var x = col * (colW + gap);
            if (h <= 0) { c.Arrange(new Rect(x, y[col], 0, 0)); continue; }
            var extra = GetCanExpand(c) ? extraPerColumn[col] : 0;
            c.Arrange(new Rect(x, y[col], colW, h + extra));
            y[col] += (h + extra) + gap;
        }
        return finalSize;
    }
}
