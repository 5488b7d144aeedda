/*
 * Helpers of DataTable that restore and adjust the grid's column layout and run deferred actions:
 * column rebuilds with logged failures, applying pending widths, text measuring, border
 * flattening, saving sort order and searching. Fields such as _pendingWidths, _widthsAtPress and
 * _applyingAutoWidths are shared between these paths and the rest of the class.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.VisualTree;

namespace MeldeTix.UI.Controls;

/// <summary>
/// DEPRECATED — gebruik <see cref="DataView"/> in plaats van DataTable.
///
/// DataView combineert DataTable + GroupedDataTable met een mode-switcher
/// en een uniforme toolbar.
/// </summary>
public partial class DataTable : TemplatedControl, ISectionHeaderToolbarProvider
{
    /// <summary>
    /// Only ArgumentOutOfRangeException from RebuildGridColumnsCore is caught and logged, so the
    /// table may be left without columns; other exceptions still propagate.
    /// </summary>
    private void ReapplyLockedWidths()
    {
        try
        {
            RebuildGridColumnsCore();
        }
        catch (ArgumentOutOfRangeException ex)
        {
            // Nooit crashen op een UI-recovery; wel loggen.
            MeldeTix.UI.Tracking.AppLogger.Log(
                $"[DataTable] Kolom-herstel faalde opnieuw; tabel blijft voorlopig zonder " +
                $"kolommen i.p.v. crashen.{Environment.NewLine}{ex}");
        }
    }

    private void OnTemplateApplied(object? sender, TemplateAppliedEventArgs args)
    {
        _headerBackground = args.NameScope.Find<Border>("PART_HeaderBackground");
        UpdateHeaderBorder();
    }

    private void OnDataGridSizeChanged(object? sender, SizeChangedEventArgs e)
    {
        UpdateColumnMaxWidths();
    }

    private void FlattenGridBorder()
    {
        // Only the first Border descendant is changed; if none exists yet, nothing happens.
        var border = _dataGrid.GetVisualDescendants().OfType<Border>().FirstOrDefault();
        if (border != null)
        {
            border.CornerRadius = new CornerRadius(0);
            border.BorderThickness = new Thickness(0);
        }
    }

    private void ApplyPendingWidths()
    {
        if (_pendingWidths == null)
            return;

        // While _widthsAtPress is set, the pending widths are discarded and _widthsApplied is
        // reset instead of rebuilding.
        if (_widthsAtPress != null)
        {
            _pendingWidths = null;
            _widthsApplied = false;
            return;
        }

        // The finally block clears the flag even if RebuildGridColumns throws.
        _applyingAutoWidths = true;
        try
        {
            RebuildGridColumns();
        }
        finally
        {
            _applyingAutoWidths = false;
        }
    }

    /// <summary>
    /// Returns the largest desired width, so texts measuring 40 and 72 give 72, and empty input
    /// gives 0. The probe keeps the last text.
    /// </summary>
    private static double MeasureTexts(IEnumerable<string> texts, TextBlock probe)
    {
        double widest = 0;
        foreach (var text in texts)
        {
            probe.Text = text;
            probe.Measure(Size.Infinity);
            widest = Math.Max(widest, probe.DesiredSize.Width);
        }
        return widest;
    }

    private bool IsDataColumn(DataGridColumn column)
    {
        // Hidden columns and the checkbox column are excluded.
        return column.IsVisible && column != _checkboxColumn;
    }

    private void OnResetColumnWidthsClicked(object? sender, RoutedEventArgs e)
    {
        ResetColumnWidths();
    }

    private void FlushSortOrder()
    {
        _sortSaveScheduled = false;
        SaveSortOrder();
    }

    private void RunSearch()
    {
        // A null _searchTimer is skipped by the null-conditional call.
        ApplyFilter(SearchText);
        IsSearching = false;
        _searchTimer?.Stop();
    }

    private sealed record DeclaredWidth(DataGridLength Width);
}
