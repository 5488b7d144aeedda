/*
 * Connects one CompanyDocumentStyle to the editing controls and writes each user edit straight
 * back into that same object, raising Changed afterwards. Load copies the style's values into the
 * boxes and toggles, and OnOptionChanged copies the user's choices back into the style.
 * Title-block fields are shown as row wrappers in an observable collection, which is rebuilt after
 * every add, remove or reset. A drag reorder is copied back into the style on a later dispatcher
 * pass. The extra-logo choices are rebuilt whenever the workgroup or profile logos change, but
 * only while the view is attached.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Threading;
using MeldeTix.UI.Core;

namespace MeldeTix.UI.Controls;

public partial class CompanyStyleView : UserControl
{
    /// <summary>
    /// Load finds the matching entry with First, so every ListHeaderLayout a style can hold needs
    /// an entry here or Load throws.
    /// </summary>
    private static readonly CompanyLayoutOption<ListHeaderLayout>[] ListHeaders =
    [
        new(ListHeaderLayout.Full, "Large, with details"),
        new(ListHeaderLayout.Compact, "One line"),
    ];

    /// <summary>
    /// Load looks these up with First too, so each PlotTitleBlockLayout a style uses must appear
    /// here.
    /// </summary>
    private static readonly CompanyLayoutOption<PlotTitleBlockLayout>[] PlotBlocks =
    [
        new(PlotTitleBlockLayout.Block, "Bottom right"),
        new(PlotTitleBlockLayout.Strip, "Strip at the bottom"),
    ];

    private CompanyDocumentStyle? _style;
    private System.Collections.ObjectModel.ObservableCollection<TitleBlockFieldRow>? _rows;
    /// <summary>
    /// True while the view itself is setting control values, so OnOptionChanged ignores those
    /// changes instead of writing them back into the style.
    /// </summary>
    private bool _loading;

    public event Action? Changed;

    public CompanyStyleView()
    {
        InitializeComponent();

        ListHeaderBox.ItemsSource = ListHeaders;
        PlotBlockBox.ItemsSource = PlotBlocks;

        // PropertyChanged fires for every property of these controls, so OnOptionChanged filters
        // by which property changed.
        ListHeaderBox.PropertyChanged += OnOptionChanged;
        PlotBlockBox.PropertyChanged += OnOptionChanged;
        FrameToggle.PropertyChanged += OnOptionChanged;
        ScaleToggle.PropertyChanged += OnOptionChanged;
        ExtraLogoBox.PropertyChanged += OnOptionChanged;

        // Subscribing on attach and unsubscribing on detach stops logo changes from reaching a
        // view that is not on screen.
        AttachedToVisualTree += (_, _) =>
        {
            WorkgroupLogos.Changed += OnLogosChanged;
            YourProfile.Changed += OnLogosChanged;
        };
        DetachedFromVisualTree += (_, _) =>
        {
            WorkgroupLogos.Changed -= OnLogosChanged;
            YourProfile.Changed -= OnLogosChanged;
        };
    }

    /// <summary>
    /// Entry 0 is "None" with an empty value; ShowExtraLogo falls back to it, and SetExtraLogo
    /// treats its empty value as "remove". "Your logo" always comes second, even when no path is
    /// set, followed by one entry per workgroup logo.
    /// </summary>
    private static List<CompanyLayoutOption<string>> ExtraLogoOptions()
    {
        var options = new List<CompanyLayoutOption<string>> { new(string.Empty, "None") };
        options.Add(new CompanyLayoutOption<string>(
            DocumentLogos.YourLogo,
            YourProfile.LogoPath == null ? "Your logo (not set)" : "Your logo"));
        options.AddRange(WorkgroupLogos.All.Select(l => new CompanyLayoutOption<string>(
            DocumentLogos.ForWorkgroup(l.Id), l.Name)));
        return options;
    }

    /// <summary>
    /// The previous guard value is restored rather than set to false, so a guard that is already
    /// raised is not cleared. The rebuilt list's new selection is not written back into the style.
    /// </summary>
    private void OnLogosChanged() => Dispatcher.UIThread.Post(() =>
    {
        var previous = _loading;
        _loading = true;
        try
        {
            ShowExtraLogo();
        }
        finally
        {
            _loading = previous;
        }
    });

    private void ShowExtraLogo()
    {
        if (_style == null)
        {
            return;
        }

        var options = ExtraLogoOptions();
        // Only the first logo placed beside the company logo is shown; with none, the empty source
        // selects "None".
        var source = _style.ExtraLogos.FirstOrDefault(l => l.Placement == DocumentLogoPlacement.BesideCompanyLogo)
            ?.Source ?? string.Empty;
        ExtraLogoBox.ItemsSource = options;
        // A stored source missing from the options, such as a removed workgroup logo, shows as
        // "None". The style keeps that source, because the guard suppresses the write-back.
        ExtraLogoBox.SelectedItem = options.FirstOrDefault(o => o.Value == source) ?? options[0];
    }

    private void SetExtraLogo(string source)
    {
        if (_style == null)
        {
            return;
        }

        // Removing every entry with this placement first keeps at most one of them. An empty
        // source leaves none.
        _style.ExtraLogos.RemoveAll(l => l.Placement == DocumentLogoPlacement.BesideCompanyLogo);
        if (source.Length > 0)
        {
            _style.ExtraLogos.Add(new DocumentLogo { Source = source, Placement = DocumentLogoPlacement.BesideCompanyLogo });
        }
    }

    /// <summary>Show a style.</summary>
    public void Load(CompanyDocumentStyle style)
    {
        _loading = true;
        try
        {
            _style = style;
            ListHeaderBox.SelectedItem = ListHeaders.First(o => o.Value == style.ListHeader);
            PlotBlockBox.SelectedItem = PlotBlocks.First(o => o.Value == style.PlotTitleBlock);
            FrameToggle.IsChecked = style.FrameOnLists;
            ScaleToggle.IsChecked = style.RoundPlotScale;

            ShowExtraLogo();
            RebuildFields();
        }
        finally
        {
            _loading = false;
        }
    }

    private void OnOptionChanged(object? sender, Avalonia.AvaloniaPropertyChangedEventArgs e)
    {
        if (_loading || _style == null)
        {
            return;
        }

        // Both layout boxes are re-read whichever one fired. Reassigning an unchanged value does
        // no harm.
        if (e.Property == LabeledComboBox.SelectedItemProperty)
        {
            if (ListHeaderBox.SelectedItem is CompanyLayoutOption<ListHeaderLayout> list)
            {
                _style.ListHeader = list.Value;
            }
            if (PlotBlockBox.SelectedItem is CompanyLayoutOption<PlotTitleBlockLayout> block)
            {
                _style.PlotTitleBlock = block.Value;
            }
            // The logo list is rewritten only when the extra-logo box itself changed.
            if (sender == ExtraLogoBox && ExtraLogoBox.SelectedItem is CompanyLayoutOption<string> extra)
            {
                SetExtraLogo(extra.Value);
            }
        }
        else if (e.Property == LabeledToggleSwitch.IsCheckedProperty)
        {
            // Both toggles are copied, whichever one changed.
            _style.FrameOnLists = FrameToggle.IsChecked;
            _style.RoundPlotScale = ScaleToggle.IsChecked;
        }
        else
        {
            // Other properties such as focus or size return here without raising Changed.
            return;
        }
        Changed?.Invoke();
    }

    private void RebuildFields()
    {
        if (_style == null)
        {
            return;
        }
        if (_rows != null)
        {
            // Unhooks the collection that is about to be replaced, so its later events no longer
            // trigger a sync.
            _rows.CollectionChanged -= OnRowsReordered;
        }
        _rows = new System.Collections.ObjectModel.ObservableCollection<TitleBlockFieldRow>(
            _style.Fields.Select(f => new TitleBlockFieldRow(f, () => Changed?.Invoke())));
        _rows.CollectionChanged += OnRowsReordered;
        FieldList.ItemsSource = _rows;
    }

    /// <summary>
    /// Set while a sync is queued, so several collection events from one reorder produce a single
    /// pass.
    /// </summary>
    private bool _syncPosted;

    // The list reorders its bound copies, not the style's own list. Copy the new order back into the
    // style once the change has finished - rebuilding the list here would end the drag that produced it.
    private void OnRowsReordered(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        if (_syncPosted)
        {
            return;
        }
        _syncPosted = true;
        Dispatcher.UIThread.Post(() =>
        {
            _syncPosted = false;
            // When the counts differ, the rows are no longer just a reordering of the style's
            // fields, so nothing is copied.
            if (_style == null || _rows == null || _rows.Count != _style.Fields.Count)
            {
                return;
            }
            var ordered = _rows.Select(r => r.Field).ToList();
            // An order that has not changed raises no Changed.
            if (ordered.SequenceEqual(_style.Fields))
            {
                return;
            }
            _style.Fields = ordered;
            Changed?.Invoke();
        });
    }

    private void OnRemove(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // The row's CanRemove decides whether a field may be removed; the button's DataContext
        // identifies the row.
        if (_style == null || sender is not Control { DataContext: TitleBlockFieldRow row } || !row.CanRemove)
        {
            return;
        }
        _style.Fields.Remove(row.Field);
        RebuildFields();
        Changed?.Invoke();
    }

    private void OnAddProjectField(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => Add(new TitleBlockField
    {
        Kind = TitleBlockFieldKind.ProjectText,
        Label = "New field",
    });

    private void OnAddFixedText(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => Add(new TitleBlockField
    {
        Kind = TitleBlockFieldKind.FixedText,
        Label = "Phone",
    });

    private void Add(TitleBlockField field)
    {
        if (_style == null)
        {
            return;
        }
        _style.Fields.Add(field);
        RebuildFields();
        Changed?.Invoke();
    }

    private void OnResetFields(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (_style == null)
        {
            return;
        }
        // Replaces the whole list with the defaults, discarding added fields and the custom order.
        _style.Fields = CompanyDocumentStyle.DefaultFields();
        RebuildFields();
        Changed?.Invoke();
    }
}
