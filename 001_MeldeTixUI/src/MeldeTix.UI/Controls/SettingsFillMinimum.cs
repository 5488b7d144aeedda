/*
 * Estimates the smallest height a settings card can take at a given width, so that list controls
 * inside it can be given whatever height is left. Min walks the control tree. Subtrees without a
 * list are measured directly with unbounded height. Containers holding a list are summed or maxed
 * according to their layout kind, and lists themselves count only their MinHeight. Grid,
 * StackPanel, DockPanel, border-like decorators and ResizableSplitter each have their own rule,
 * helped by GridMin, ColumnWidth and the two splitter helpers. OfWithoutMeasuring sets a static
 * flag for one call so that Min reuses valid desired sizes and skips ApplyTemplate.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using Avalonia.VisualTree;

namespace MeldeTix.UI.Controls;

/// <summary>
/// Minimum height of settings content, so that lists inside it can share the remaining space.
/// </summary>
public static class SettingsFillMinimum
{
    /// <summary>
    /// Set while a valid <see cref="Layoutable.DesiredSize"/> is reused instead of measuring again.
    /// </summary>
    private static bool _withoutMeasuring;

    /// <summary>
    /// Width is the space available to the card, and the result includes the card's own vertical
    /// margin.
    /// </summary>
    public static double Of(Control card, double width)
    {
        return Min(card, width);
    }

    /// <summary>Like <see cref="Of"/>, but reuses valid measurements and applies no templates.</summary>
    internal static double OfWithoutMeasuring(Control card, double width)
    {
        // The flag is static, so it governs every recursive Min call made until the finally block
        // clears it, even when Min throws.
        _withoutMeasuring = true;
        try
        {
            return Min(card, width);
        }
        finally
        {
            _withoutMeasuring = false;
        }
    }

    private static bool IsList(Visual v)
    {
        return v is DataView or ListBox or DataGrid;
    }

    internal static bool HasList(Visual v)
    {
        // Only visible descendants count, so a card whose list is hidden is measured like any
        // other content.
        return IsList(v) || v.GetVisualDescendants().Any(d => IsList(d) && d is Control && d.IsVisible);
    }

    /// <summary>Minimum height for one child inside the panel's actual width.</summary>
    private static double Min(Control c, double width)
    {
        // Hidden controls take no space, and their subtree is never visited.
        if (!c.IsVisible)
        {
            return 0;
        }
        Thickness margin = c.Margin;
        double marginHeight = margin.Top + margin.Bottom;
        // A fixed Height wins over content, so the subtree is not inspected.
        if (!double.IsNaN(c.Height))
        {
            return c.Height + marginHeight;
        }
        // A list contributes only its MinHeight, which leaves the rest of the space for it to
        // fill; a negative MinHeight counts as zero.
        if (IsList(c))
        {
            return Math.Max(0, c.MinHeight) + marginHeight;
        }
        // Applying the template first builds the visual children that HasList and the type switch
        // below search, because a templated control whose template is not yet applied has no
        // visual children.
        if (c is TemplatedControl template && !_withoutMeasuring)
        {
            template.ApplyTemplate();
        }
        if (!HasList(c))
        {
            // In reuse mode, a control whose last measure is still valid returns its desired size
            // as it is. Avalonia's desired size already contains the margin, so marginHeight is
            // not added here or after the Measure below.
            if (_withoutMeasuring && c.IsMeasureValid)
            {
                return c.DesiredSize.Height;
            }
            // Unbounded height makes the control report its natural content height at this width.
            c.Measure(new Size(width, double.PositiveInfinity));
            return c.DesiredSize.Height;
        }
        // Children are laid out in the width left after the horizontal margin, never below zero.
        double inner = Math.Max(0, width - margin.Left - margin.Right);
        // Border is tested before Decorator because Border derives from Decorator and also has a
        // border thickness to count. Vertical StackPanels add their children plus one Spacing per
        // gap, and horizontal ones take the tallest child. A ScrollViewer counts as zero. Unknown
        // containers take their tallest visual child, as if the children overlapped.
        double height = c switch
        {
            Border be => (be.Child is null ? 0 : Min(be.Child, Shrink(inner, be.Padding, be.BorderThickness))) + be.Padding.Top + be.Padding.Bottom + be.BorderThickness.Top + be.BorderThickness.Bottom,
            Decorator dec => (dec.Child is null ? 0 : Min(dec.Child, Shrink(inner, dec.Padding, new Thickness()))) + dec.Padding.Top + dec.Padding.Bottom,
            ContentPresenter cp => (cp.Child is null ? 0 : Min(cp.Child, Shrink(inner, cp.Padding, cp.BorderThickness))) + cp.Padding.Top + cp.Padding.Bottom + cp.BorderThickness.Top + cp.BorderThickness.Bottom,
            StackPanel sp => sp.Children.Where(k => k.IsVisible).ToList() is { } kids
                    ? sp.Orientation == Orientation.Vertical
                        ? kids.Sum(k => Min(k, inner)) + sp.Spacing * Math.Max(0, kids.Count - 1)
                        : kids.Select(k => Min(k, inner)).DefaultIfEmpty(0).Max()
                    : 0,
            Grid grid => GridMin(grid, inner),
            DockPanel dp => dp.Children.Where(k => k.IsVisible).Aggregate(
                (vertical: 0d, side: 0d),
                (state, k) => {
                    var dock = DockPanel.GetDock(k);
                    // The last visible child of a LastChildFill panel and the left or right docked
                    // children share one band whose height is the tallest of them, while top and
                    // bottom children stack with it. Example: top 20, bottom 30, left 50 and fill
                    // 40 give 20 + 30 + 50 = 100.
                    return dp.LastChildFill && ReferenceEquals(k, dp.Children.Last(x => x.IsVisible)) ||
                           dock is not Dock.Top and not Dock.Bottom
                        ? (state.vertical, Math.Max(state.side, Min(k, inner)))
                        : (state.vertical + Min(k, inner), state.side);
                }) is var dockStack
                    ? dockStack.vertical + dockStack.side
                    : 0,
            ScrollViewer => 0,
            // A horizontal splitter places its panes side by side; any other
            // orientation stacks them one above the other.
            ResizableSplitter split => split.Orientation == Orientation.Horizontal
                ? SplitMin(split, inner)
                : StackedSplitMin(split, inner),
            _ => c.GetVisualChildren().OfType<Control>().Select(k => Min(k, inner)).DefaultIfEmpty(0).Max()
        };
        // MinHeight can only grow the computed height.
        return Math.Max(height, double.IsNaN(c.MinHeight) ? 0 : c.MinHeight) + marginHeight;
    }

    /// <summary>
    /// Side-by-side panes give the tallest pane requirement, not their sum.
    /// </summary>
    private static double SplitMin(ResizableSplitter split, double width)
    {
        var panes = new (object? Content, bool Visible)[] {
            (split.FirstPane, split.FirstPaneVisible),
            (split.SecondPane, split.SecondPaneVisible)
        }.Where(p => p.Visible && p.Content is Control c && c.IsVisible)
            .Select(p => (Control)p.Content!)
            .ToList();
        if (panes.Count == 0)
        {
            return 0;
        }
        double height = 0;
        foreach (var pane in panes)
        {
            // A pane that has already been laid out keeps its actual width; otherwise the width is
            // split evenly, so 600 between two panes gives 300 each.
            double paneWidth = pane.Bounds.Width > 0
                ? pane.Bounds.Width
                : width / panes.Count;
            double sibling = 0;
            // When both have been laid out, the part of the splitter's height not covered by the
            // pane is added, so a 300-high splitter around a 250-high pane adds 50.
            if (pane.Bounds.Height > 0 && split.Bounds.Height > 0)
            {
                sibling = Math.Max(0, split.Bounds.Height - pane.Bounds.Height);
            }
            height = Math.Max(height, Min(pane, paneWidth) + sibling);
        }
        return height;
    }

    private static double StackedSplitMin(ResizableSplitter split, double width)
    {
        var panes = new (object? Content, bool Visible)[] {
            (split.FirstPane, split.FirstPaneVisible),
            (split.SecondPane, split.SecondPaneVisible)
        }.Where(p => p.Visible && p.Content is Control c && c.IsVisible)
            .Select(p => (Control)p.Content!)
            .ToList();
        // Stacked panes add up, and the handle is counted only when both panes are shown.
        return panes.Sum(p => Min(p, width)) + (panes.Count == 2 ? split.HandleSize : 0);
    }

    private static double Shrink(double width, Thickness padding, Thickness border)
    {
        return Math.Max(0, width - padding.Left - padding.Right - border.Left - border.Right);
    }

    /// <summary>Row track heights, with row-spanning children adding any shortfall to their last row.</summary>
    private static double GridMin(Grid grid, double width)
    {
        // A grid without row definitions is treated as one row that all children share.
        int rows = Math.Max(1, grid.RowDefinitions.Count);
        var tracks = new double[rows];
        for (int i = 0; i < grid.RowDefinitions.Count; i++)
        {
            var definition = grid.RowDefinitions[i];
            // Absolute rows keep their fixed height and are never raised by children, while other
            // rows start at their MinHeight.
            tracks[i] = definition.Height.IsAbsolute ? definition.Height.Value : Math.Max(0, definition.MinHeight);
        }
        // Row indices beyond the defined rows fall into the last row, and a span below one counts
        // as one.
        var kids = grid.Children.Where(k => k.IsVisible).Select(k => (Control: k, Row: Math.Clamp(Grid.GetRow(k), 0, rows - 1), Span: Math.Max(1, Grid.GetRowSpan(k)))).ToList();
        // Children in a single row that is not of absolute height.
        foreach (var (kid, row, _) in kids.Where(s => s.Span == 1))
        {
            // Single-row children run first so that the spanning pass below sees the track heights
            // they set.
            var definition = grid.RowDefinitions.ElementAtOrDefault(row);
            if (definition is null || !definition.Height.IsAbsolute)
            {
                tracks[row] = Math.Max(tracks[row], Min(kid, ColumnWidth(grid, kid, width)));
            }
        }
        // Row-spanning children add what their rows still lack.
        foreach (var (kid, start, span) in kids.Where(s => s.Span > 1))
        {
            int end = Math.Min(rows - 1, start + span - 1);
            double covered = 0;
            for (int i = start; i <= end; i++)
            {
                covered += tracks[i];
            }
            // Row gaps inside the span already give the child height, so they are taken off what
            // it needs. Example: rows of 20 and 30 with RowSpacing 8 and a child needing 70 give
            // needed 62 and covered 50, so the last row grows by 12 to 42.
            double needed = Min(kid, ColumnWidth(grid, kid, width)) - grid.RowSpacing * (end - start);
            if (needed > covered)
            {
                tracks[end] += needed - covered;
            }
        }
        // Continuing the example, 20 + 42 + 8 gives 70 for a two-row grid.
        return tracks.Sum() + grid.RowSpacing * (rows - 1);
    }

    /// <summary>
    /// Width left for one child by its declared or committed columns.
    /// </summary>
    private static double ColumnWidth(Grid grid, Control kid, double width)
    {
        // With at most one column, the child gets the whole width.
        int columns = grid.ColumnDefinitions.Count;
        if (columns <= 1)
        {
            return width;
        }
        // Column and span are clamped so the span never runs past the last column.
        int first = Math.Clamp(Grid.GetColumn(kid), 0, columns - 1);
        int span = Math.Clamp(Grid.GetColumnSpan(kid), 1, columns - first);
        double actual = 0;
        for (int i = first; i < first + span; i++)
        {
            actual += grid.ColumnDefinitions[i].ActualWidth;
        }
        // Columns that have been laid out give their real widths plus the spacing gaps inside the
        // span.
        if (actual > 0)
        {
            return actual + grid.ColumnSpacing * (span - 1);
        }
        // Before layout, columns are assumed equal: width 400, three columns, spacing 10 and span
        // 2 give 380 × 2 / 3 + 10 ≈ 263.3.
        return Math.Max(0, (width - grid.ColumnSpacing * (columns - 1)) * span / columns + grid.ColumnSpacing * (span - 1));
    }
}
