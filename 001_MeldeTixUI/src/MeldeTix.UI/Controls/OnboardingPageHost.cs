using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Threading;

namespace MeldeTix.UI.Controls;

/// <summary>
/// Keeps every onboarding step's control alive and shows only the selected one.
///
/// <para>The reported width is the widest step seen so far. The reported height is a floor
/// that only grows while the available width stays the same, so Back and Continue stay put
/// between steps.</para>
///
/// <para>Until the first measure pass has sized every page, the unselected pages stay in
/// layout and are hidden only by opacity. After that pass they are collapsed.</para>
/// </summary>
internal sealed class OnboardingPageHost : Panel
{
    private Control? _selected;
    private double _widest;
    /// <summary>
    /// NaN never equals a rounded real width, so the first measure always starts a fresh floor.
    /// </summary>
    private double _floorWidth = double.NaN;
    private double _floorHeight;
    private bool _measuredAll;

    public Control? Selected
    {
        get => _selected;
        set
        {
            _selected = value;
            ApplyVisibility();
            InvalidateMeasure();
        }
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        var widest = 0d;
        var selectedHeight = 0d;

        foreach (var child in Children)
        {
            // Every child is measured, not only the selected one, so the width covers the widest
            // step.
            child.Measure(availableSize);
            widest = Math.Max(widest, child.DesiredSize.Width);
            if (ReferenceEquals(child, _selected))
            {
                selectedHeight = child.DesiredSize.Height;
            }
        }

        // Never shrinks, so the width stays put when a narrower step is selected.
        _widest = Math.Max(_widest, widest);

        if (!_measuredAll && Children.Count > 0)
        {
            // Set before posting so the collapse is queued only once.
            _measuredAll = true;

            // Every page has been measured once; the unselected ones can be collapsed now,
            // outside of this layout pass.
            Dispatcher.UIThread.Post(ApplyVisibility);
        }

        // Infinite space yields the widest step; otherwise it is clamped, e.g. widest 900 at 700
        // available gives 700.
        var width = double.IsInfinity(availableSize.Width)
            ? _widest
            : Math.Min(_widest, availableSize.Width);

        // The floor only grows within one width. A smaller estimate would push Continue downwards,
        // and the user would watch it move under their cursor. At a new width the sheet is smaller
        // anyway, so there is nothing to jump.
        var floor = Math.Round(availableSize.Width);
        // Rounding absorbs sub-pixel jitter: 799.6 and 800.4 both give 800 and keep the floor.
        if (!floor.Equals(_floorWidth))
        {
            _floorWidth = floor;
            _floorHeight = 0;
        }
        _floorHeight = Math.Max(_floorHeight, selectedHeight);

        return new Size(width, _floorHeight);
    }

    private void ApplyVisibility()
    {
        foreach (var child in Children)
        {
            var selected = ReferenceEquals(child, _selected);
            child.Opacity = selected ? 1 : 0;
            child.IsHitTestVisible = selected;
            // Hidden pages take no pointer or keyboard input while they are still in layout.
            child.IsEnabled = selected;
            // Until every page has been measured once, the hidden ones stay in layout so that
            // their sizes count toward the width and the height floor.
            child.IsVisible = selected || !_measuredAll;
        }
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        foreach (var child in Children)
        {
            // Unselected pages get an empty rect. The selected one may exceed finalSize height if
            // it wants more.
            child.Arrange(ReferenceEquals(child, _selected)
                ? new Rect(0, 0, finalSize.Width, Math.Max(finalSize.Height, child.DesiredSize.Height))
                : default);
        }

        return finalSize;
    }
}
