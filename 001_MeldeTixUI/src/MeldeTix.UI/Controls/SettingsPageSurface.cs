/*
 * Lays out settings content as a vertical stack that, when FillsHeight is set, stretches chosen
 * children to use the whole arranged height. Measure records each visible child's minimum height
 * and reports their sum plus gaps as the desired height. Arrange then splits the final height into
 * slots: non-filling children get their minimum, and the remaining height is divided evenly among
 * filling ones. The arranged height is kept so the next measure can size children to the same
 * slots, and a LayoutUpdated handler re-checks minimums after each pass and requests a new measure
 * when they drift.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Markup.Xaml.MarkupExtensions;

namespace MeldeTix.UI.Controls;

public class SettingsPage : StackPanel {
    public SettingsPage() {
        _minHeights = new Dictionary<Control, double>();
        _measuredSlots = [];
        _filling = [];

        // Spacing follows the SpacingGap resource dynamically, so a theme change updates the gap
        // between children.
        this[!SpacingProperty] = new DynamicResourceExtension("SpacingGap");
    }

    /// <summary>
    /// Minimum height per visible child from the last measure; a child missing here counts as 0
    /// when slots are computed.
    /// </summary>
    private Dictionary<Control, double> _minHeights;
    /// <summary>
    /// Width and total minimum height from the last measure; arrange and the layout check compare
    /// against them with a 0.5 tolerance.
    /// </summary>
    private double _measuredWidth, _measuredMin;
    /// <summary>
    /// Slot height each child was last measured with, so arrange can skip re-measuring a child
    /// whose slot and width are unchanged.
    /// </summary>
    private List<(Control Child, double Slot)> _measuredSlots;
    private HashSet<Control> _filling;
    /// <summary>
    /// Height from the last arrange, reused by measure; it is 0 before the first arrange, so the
    /// first measure gives each child only its minimum slot.
    /// </summary>
    private double _fillHeight;

    public bool FillsHeight {
        get => GetValue(FillsHeightProperty);
        set => SetValue(FillsHeightProperty, value);
    }

    /// <summary>
    /// Desired height is only the sum of minimums plus gaps, not the filled slots, so a parent can
    /// shrink the page; e.g. minimums 100, 50 and 200 with spacing 10 give 370. Width is the widest
    /// child after measuring at its slot.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize) {
        if (!FillsHeight) return base.MeasureOverride(availableSize);

        _minHeights.Clear();
        var visible = Children.Where(c => c.IsVisible).ToList();

        // Uses the child's own ISettingsFillMinimum answer when it has one, otherwise
        // SettingsFillMinimum.Of computes it for the available width.
        foreach (var c in visible) _minHeights[c] = MinimumOf(c, availableSize.Width);

        _filling = Filling(visible);
        var width = 0d;

        _measuredSlots = Slots(_fillHeight).ToList();
        foreach (var (child, slot) in _measuredSlots) {
            child.Measure(new Size(availableSize.Width, slot));
            width = Math.Max(width, child.DesiredSize.Width);
        }

        var minHeight = _minHeights.Values.Sum() + Spacing * Math.Max(0, visible.Count - 1);
        _measuredMin = minHeight;
        // May be infinite under an unbounded parent; the layout check then returns early and
        // arrange re-measures every child.
        _measuredWidth = availableSize.Width;

        return new Size(width, minHeight);
    }

    private static double MinimumOf(Control child, double width)
        => child is ISettingsFillMinimum minimum
         ? minimum.GetMinimumHeight(width)
         : SettingsFillMinimum.Of(child, width);

    protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e) {
        base.OnAttachedToVisualTree(e);

        // Subscribed only while attached, so the check does not run for a detached page.
        LayoutUpdated += OnLayoutUpdated;
    }

    protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e) {
        LayoutUpdated -= OnLayoutUpdated;

        base.OnDetachedFromVisualTree(e);
    }

    /// <summary>
    /// After each layout pass, recomputes the minimum total without measuring children and
    /// invalidates measure if it differs from the measured total by more than 0.5, catching
    /// minimums that changed without invalidating this panel.
    /// </summary>
    private void OnLayoutUpdated(object? sender, EventArgs e) {
        if (!FillsHeight || Bounds.Height <= 0 ||
            double.IsNaN(_measuredWidth) || double.IsInfinity(_measuredWidth)) return;

        var visible = Children.Where(c => c.IsVisible).ToList();
        double wanted = visible.Sum(c => c is ISettingsFillMinimum minimum
                                   ? minimum.GetMinimumHeight(_measuredWidth)
                                   : SettingsFillMinimum.OfWithoutMeasuring(c, _measuredWidth))
                      + Spacing * Math.Max(0, visible.Count - 1);

        if (Math.Abs(wanted - _measuredMin) > 0.5) InvalidateMeasure();
    }

    protected override Size ArrangeOverride(Size finalSize) {
        if (!FillsHeight) return base.ArrangeOverride(finalSize);
        // Stored for the next measure, which then sizes children to these same slots.
        _fillHeight = finalSize.Height;

        var slots = Slots(finalSize.Height).ToList();

        // A child is re-measured when the width changed, its own measure is invalid, or its new
        // slot differs from the last one by 0.5 or more.
        var unchanged = Math.Abs(finalSize.Width - _measuredWidth) < 0.5;
        foreach (var (child, slot) in slots)
            if (!unchanged || !child.IsMeasureValid ||
                !_measuredSlots.Any(m => m.Child == child && Math.Abs(m.Slot - slot) < 0.5))
                child.Measure(new Size(finalSize.Width, slot));

        _measuredSlots = slots;

        var offset = 0d;
        foreach (var (child, height) in slots) {
            child.Arrange(new Rect(0, offset, finalSize.Width, height));
            // Children are stacked top to bottom at full width with Spacing between them; offsets
            // are not limited to finalSize, so slots raised to a child's minimum can extend past
            // the bottom.
            offset += height + Spacing;
        }

        return finalSize;
    }

    /// <summary>
    /// Children that report a list through SettingsFillMinimum.HasList take the spare height; if
    /// none do, every visible child shares it.
    /// </summary>
    private static HashSet<Control> Filling(List<Control> visible) {
        var fill = visible.Where(c => SettingsFillMinimum.HasList(c)).ToHashSet();

        return fill.Count > 0 ? fill : [.. visible];
    }

    /// <summary>
    /// Example: height 600, spacing 10, A fixed with minimum 100, B and C filling with minimums 50
    /// and 200 give share (600-100-20)/2 = 240 each; at height 400 share is 140, so B gets 140 and
    /// C keeps its 200.
    /// </summary>
    private IEnumerable<(Control Child, double Slot)> Slots(double height) {
        var visible = Children.Where(c => c.IsVisible).ToList();
        if (visible.Count == 0) yield break;

        // Children not yet seen by measure are also treated as filling if they report a list, so a
        // newly added child gets a share before the next measure.
        var filling = visible.Where(c => _filling.Contains(c) ||
                                         !_minHeights.ContainsKey(c) && SettingsFillMinimum.HasList(c))
                             .ToHashSet();
        if (filling.Count == 0) filling = [.. visible];

        double Min(Control c) => !_minHeights.TryGetValue(c, out var height) ? 0 : height;
        var fixedHeight = visible.Where(c => !filling.Contains(c)).Sum(Min);
        // Clamped at 0 so a height smaller than the fixed part never yields negative slots.
        var share = Math.Max(0, (height - fixedHeight - Spacing * (visible.Count - 1)) / filling.Count);

        foreach (var child in visible)
            yield return (child, filling.Contains(child) ? Math.Max(share, Min(child)) : Min(child));
    }

    

    public static readonly StyledProperty<string> TitleProperty =
        AvaloniaProperty.Register<SettingsPage, string>(nameof(Title), string.Empty);

    public string Title {
        get => GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public static readonly StyledProperty<Geometry?> IconProperty =
        AvaloniaProperty.Register<SettingsPage, Geometry?>(nameof(Icon));

    public Geometry? Icon {
        get => GetValue(IconProperty);
        set => SetValue(IconProperty, value);
    }

    public static readonly StyledProperty<bool> IsFooterProperty =
        AvaloniaProperty.Register<SettingsPage, bool>(nameof(IsFooter));

    public bool IsFooter {
        get => GetValue(IsFooterProperty);
        set => SetValue(IsFooterProperty, value);
    }

    public static readonly StyledProperty<string?> KeywordsProperty =
        AvaloniaProperty.Register<SettingsPage, string?>(nameof(Keywords));

    public string? Keywords {
        get => GetValue(KeywordsProperty);
        set => SetValue(KeywordsProperty, value);
    }

    public static readonly StyledProperty<bool> FillsHeightProperty =
        AvaloniaProperty.Register<SettingsPage, bool>(nameof(FillsHeight));

    public static readonly StyledProperty<int> StepProperty =
        AvaloniaProperty.Register<SettingsPage, int>(nameof(Step));

    public int Step {
        get => GetValue(StepProperty);
        set => SetValue(StepProperty, value);
    }

    public static readonly StyledProperty<bool> IsDoneProperty =
        AvaloniaProperty.Register<SettingsPage, bool>(nameof(IsDone));

    public bool IsDone {
        get => GetValue(IsDoneProperty);
        set => SetValue(IsDoneProperty, value);
    }

    public static readonly StyledProperty<string?> BadgeProperty =
        AvaloniaProperty.Register<SettingsPage, string?>(nameof(Badge));

    public string? Badge {
        get => GetValue(BadgeProperty);
        set => SetValue(BadgeProperty, value);
    }

    public static readonly StyledProperty<string?> GroupHeaderProperty =
        AvaloniaProperty.Register<SettingsPage, string?>(nameof(GroupHeader));

    public string? GroupHeader {
        get => GetValue(GroupHeaderProperty);
        set => SetValue(GroupHeaderProperty, value);
    }

    public static readonly StyledProperty<SettingsPageProblem> ProblemProperty =
        AvaloniaProperty.Register<SettingsPage, SettingsPageProblem>(nameof(Problem), SettingsPageProblem.None);

    public SettingsPageProblem Problem {
        get => GetValue(ProblemProperty);
        set => SetValue(ProblemProperty, value);
    }

    public static readonly StyledProperty<bool> IsLockedProperty =
        AvaloniaProperty.Register<SettingsPage, bool>(nameof(IsLocked));

    public bool IsLocked {
        get => GetValue(IsLockedProperty);
        set => SetValue(IsLockedProperty, value);
    }

    public static readonly StyledProperty<string?> StepLabelProperty =
        AvaloniaProperty.Register<SettingsPage, string?>(nameof(StepLabel));

    public string? StepLabel {
        get => GetValue(StepLabelProperty);
        set => SetValue(StepLabelProperty, value);
    }

    /// <summary>
    /// StepLabel wins when non-empty; otherwise a positive Step becomes its text, e.g. Step 3 gives
    /// "3", and Step 0 gives null.
    /// </summary>
    internal string? EffectiveStepLabel
        => string.IsNullOrEmpty(StepLabel) ? Step > 0 ? Step.ToString() : null : StepLabel;

    public static readonly StyledProperty<string?> StatusTextProperty =
        AvaloniaProperty.Register<SettingsPage, string?>(nameof(StatusText));

    public string? StatusText {
        get => GetValue(StatusTextProperty);
        set => SetValue(StatusTextProperty, value);
    }

    static SettingsPage() {
        // Toggling FillsHeight switches between plain StackPanel measuring and the fill logic, so
        // it triggers a new measure.
        AffectsMeasure<SettingsPage>(FillsHeightProperty);
    }

    /// <summary>
    /// Uses the width from the last measure and never measures the child, matching the calculation
    /// in the layout check.
    /// </summary>
    private double MinimumOf(Control c)
        => c is ISettingsFillMinimum minimum
         ? minimum.GetMinimumHeight(_measuredWidth)
         : SettingsFillMinimum.OfWithoutMeasuring(c, _measuredWidth);
}
