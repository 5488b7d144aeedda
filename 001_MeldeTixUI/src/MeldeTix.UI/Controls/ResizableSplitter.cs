using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.VisualTree;

namespace MeldeTix.UI.Controls;

/// <summary>
/// Which pane a <see cref="ResizableSplitter"/> keeps at a fixed size while its
/// <i>other</i> pane absorbs window resizes.
/// </summary>
public enum SplitterFixedPane
{
    /// <summary>
    /// Both panes are flexible; the split is kept as a ratio.
    /// </summary>
    None,
    /// <summary>
    /// The first pane (left / top) holds its size; the second takes everything left over.
    /// </summary>
    First,
    /// <summary>
    /// The second pane (right / bottom) holds its size; the first takes everything left over.
    /// </summary>
    Second
}

/// <summary>
/// How the splitter paints the pane panels it hosts.
/// </summary>
public enum SplitterPaneStyle
{
    /// <summary>
    /// Card, or outline inside a sheet overlay.
    /// </summary>
    Auto,
    /// <summary>
    /// Every pane gets the full card chrome (background + border + radius).
    /// </summary>
    Card,
    /// <summary>
    /// Every pane gets the outline-only treatment.
    /// </summary>
    Outline,
    /// <summary>
    /// No panel surface; only pane contents themselves carry chrome.
    /// </summary>
    None
}

/// <summary>
/// A draggable splitter used for Avalonia panel resize behaviours.
/// The splitter is implemented as a Grid with a middle handle track,
/// that keeps all declared <see cref="FirstPane"/> and <see cref="SecondPane"/> children
/// alive in the visual tree. Hiding a pane through <see cref="FirstPaneVisible"/> or
/// <see cref="SecondPaneVisible"/> collapses its grid track without disposing user controls.
/// </summary>
/// <remarks>
/// A drag stores the split under <see cref="SaveKey"/>: the size of the pane chosen by
/// <see cref="FixedPane"/>, or the first pane's ratio when no pane is fixed. The drag is
/// captured by the handle, so the pointer can leave the control without ending the drag.
/// </remarks>
public class ResizableSplitter : TemplatedControl
{
        /// <summary>
        /// Gets or sets the Orientation property.
        /// </summary>
        public static readonly StyledProperty<Orientation> OrientationProperty =
        AvaloniaProperty.Register<ResizableSplitter, Orientation>(nameof(Orientation), Orientation.Horizontal);

        /// <summary>
        /// Gets or sets the FirstPane property.
        /// </summary>
        public static readonly StyledProperty<object?> FirstPaneProperty =
        AvaloniaProperty.Register<ResizableSplitter, object?>(nameof(FirstPane));

        /// <summary>
        /// Gets or sets the SecondPane property.
        /// </summary>
        public static readonly StyledProperty<object?> SecondPaneProperty =
        AvaloniaProperty.Register<ResizableSplitter, object?>(nameof(SecondPane));

        /// <summary>
        /// Gets or sets the SaveKey property.
        /// </summary>
        public static readonly StyledProperty<string?> SaveKeyProperty =
        AvaloniaProperty.Register<ResizableSplitter, string?>(nameof(SaveKey));

        /// <summary>
        /// Gets or sets the FixedPane property.
        /// </summary>
        public static readonly StyledProperty<SplitterFixedPane> FixedPaneProperty =
            AvaloniaProperty.Register<ResizableSplitter, SplitterFixedPane>(nameof(FixedPane), SplitterFixedPane.None);

        /// <summary>
        /// Gets or sets the DefaultFirstPaneSize property.
        /// </summary>
        public static readonly StyledProperty<double> DefaultFirstPaneSizeProperty =
        AvaloniaProperty.Register<ResizableSplitter, double>(nameof(DefaultFirstPaneSize), 240.0);

        /// <summary>
        /// Gets or sets the DefaultSecondPaneSize property.
        /// </summary>
        public static readonly StyledProperty<double> DefaultSecondPaneSizeProperty =
        AvaloniaProperty.Register<ResizableSplitter, double>(nameof(DefaultSecondPaneSize), 240.0);

        /// <summary>
        /// Fraction of the available space given to the first pane while
        /// <see cref="FixedPane"/> is <see cref="SplitterFixedPane.None"/>.
        /// </summary>
        public static readonly StyledProperty<double> DefaultFirstPaneRatioProperty =
            AvaloniaProperty.Register<ResizableSplitter, double>(nameof(DefaultFirstPaneRatio), 0.5);

        /// <summary>
        /// Gets or sets the MinFirstPaneSize property.
        /// </summary>
        public static readonly StyledProperty<double> MinFirstPaneSizeProperty =
        AvaloniaProperty.Register<ResizableSplitter, double>(nameof(MinFirstPaneSize), 80.0);

        /// <summary>
        /// Gets or sets the MinSecondPaneSize property.
        /// </summary>
        public static readonly StyledProperty<double> MinSecondPaneSizeProperty =
        AvaloniaProperty.Register<ResizableSplitter, double>(nameof(MinSecondPaneSize), 80.0);

        /// <summary>
        /// Gets or sets the SecondPaneVisible property.
        /// </summary>
        public static readonly StyledProperty<bool> SecondPaneVisibleProperty =
        AvaloniaProperty.Register<ResizableSplitter, bool>(nameof(SecondPaneVisible), true);

        /// <summary>
        /// Gets or sets the first pane visible.
        /// </summary>
        /// <value>The first pane visible.</value>
        public static readonly StyledProperty<bool> FirstPaneVisibleProperty =
        AvaloniaProperty.Register<ResizableSplitter, bool>(nameof(FirstPaneVisible), true);

        /// <summary>
        /// Gets or sets how this splitter paints its panes' panels.
        /// <see cref="SplitterPaneStyle.Auto"/> draws a card, or the outline when the
        /// splitter sits inside a sheet overlay.
        /// </summary>
        public static readonly StyledProperty<SplitterPaneStyle> PaneStyleProperty =
        AvaloniaProperty.Register<ResizableSplitter, SplitterPaneStyle>(
            nameof(PaneStyle), SplitterPaneStyle.Auto);

        /// <summary>
        /// Attached marker: this pane brings its own chrome, so the splitter paints
        /// it flush.
        /// </summary>
        public static readonly AttachedProperty<bool> PaneFlushProperty =
            AvaloniaProperty.RegisterAttached<ResizableSplitter, Control, bool>("PaneFlush");

        /// <summary>
        /// Attached marker: this pane is painted as pass-through, the same way a
        /// nested splitter pane is.
        /// </summary>
        public static readonly AttachedProperty<bool> PanePassthroughProperty =
            AvaloniaProperty.RegisterAttached<ResizableSplitter, Control, bool>("PanePassthrough");

        /// <summary>
        /// Attached: a splitter's effective minimum width. Published by the splitter on
        /// its measure pass and read by enclosing splitters when clamping their own
        /// split. <see cref="double.NaN"/> until measured.
        /// </summary>
        public static readonly AttachedProperty<double> PaneMinWidthProperty =
            AvaloniaProperty.RegisterAttached<ResizableSplitter, Control, double>(
                "PaneMinWidth", double.NaN);

        private Grid? _grid;
        private Control? _handle;
        private Control? _firstPane;
        private Control? _secondPane;
        private bool _isDragging;
        /// <summary>
        /// Set while a posted re-apply is pending, so a burst of resizes queues only one.
        /// </summary>
        private bool _applyQueued;
        private Point _dragStart;
        private double _dragStartSize;
        /// <summary>
        /// The unit depends on FixedPane: the second pane's pixels for Second, a share in 0..1 for
        /// None, and the first pane's pixels otherwise. NaN means unset.
        /// </summary>
        private double _userSize;

        public static bool GetPaneFlush(Control element) => element.GetValue(PaneFlushProperty);
        public static void SetPaneFlush(Control element, bool value) => element.SetValue(PaneFlushProperty, value);

        public static bool GetPanePassthrough(Control element) => element.GetValue(PanePassthroughProperty);
        public static void SetPanePassthrough(Control element, bool value) => element.SetValue(PanePassthroughProperty, value);

        public static double GetPaneMinWidth(Control element) => element.GetValue(PaneMinWidthProperty);
        public static void SetPaneMinWidth(Control element, double value) => element.SetValue(PaneMinWidthProperty, value);

        /// <summary>
        /// Gets or sets the splitter orientation.
        /// </summary>
        /// <value>The splitter orientation.</value>
        public Orientation Orientation
        {
            get => GetValue(OrientationProperty);
            set => SetValue(OrientationProperty, value);
        }

        /// <summary>
        /// Gets or sets the first pane.
        /// </summary>
        /// <value>The first pane.</value>
        public object? FirstPane
        {
            get => GetValue(FirstPaneProperty);
            set => SetValue(FirstPaneProperty, value);
        }

        /// <summary>
        /// Gets or sets the second pane.
        /// </summary>
        /// <value>The second pane.</value>
        public object? SecondPane
        {
            get => GetValue(SecondPaneProperty);
            set => SetValue(SecondPaneProperty, value);
        }

        /// <summary>
        /// Gets or sets the preference key used to remember the active pane size.
        /// </summary>
        /// <value>The preference key.</value>
        public string? SaveKey
        {
            get => GetValue(SaveKeyProperty);
            set => SetValue(SaveKeyProperty, value);
        }

        /// <summary>
        /// Gets or sets which pane is pinned at a fixed size. The pinned pane keeps its
        /// size while the other pane absorbs window resizes, and the size is remembered
        /// under <see cref="SaveKey"/>.
        /// </summary>
        public SplitterFixedPane FixedPane
        {
            get => GetValue(FixedPaneProperty);
            set => SetValue(FixedPaneProperty, value);
        }

        /// <summary>
        /// Gets or sets the first-pane size used when no saved value exists.
        /// </summary>
        /// <value>The default first-pane size.</value>
        public double DefaultFirstPaneSize
        {
            get => GetValue(DefaultFirstPaneSizeProperty);
            set => SetValue(DefaultFirstPaneSizeProperty, value);
        }

        /// <summary>
        /// Gets or sets the second-pane size used when the second pane is fixed and no
        /// saved value exists.
        /// </summary>
        /// <value>The default second-pane size.</value>
        public double DefaultSecondPaneSize
        {
            get => GetValue(DefaultSecondPaneSizeProperty);
            set => SetValue(DefaultSecondPaneSizeProperty, value);
        }

        /// <summary>
        /// Gets or sets the first pane's share (0..1) when no fixed pane is chosen and
        /// no saved ratio exists.
        /// </summary>
        public double DefaultFirstPaneRatio
        {
            get => GetValue(DefaultFirstPaneRatioProperty);
            set => SetValue(DefaultFirstPaneRatioProperty, value);
        }

        /// <summary>
        /// Gets or sets the minimum first-pane size.
        /// </summary>
        /// <value>The minimum first-pane size.</value>
        public double MinFirstPaneSize
        {
            get => GetValue(MinFirstPaneSizeProperty);
            set => SetValue(MinFirstPaneSizeProperty, value);
        }

        /// <summary>
        /// Gets or sets the minimum second-pane size.
        /// </summary>
        /// <value>The minimum second-pane size.</value>
        public double MinSecondPaneSize
        {
            get => GetValue(MinSecondPaneSizeProperty);
            set => SetValue(MinSecondPaneSizeProperty, value);
        }

        /// <summary>
        /// Gets or sets whether the second pane is visible.
        /// </summary>
        /// <value><c>true</c> to show the second pane; otherwise, <c>false</c>.</value>
        public bool SecondPaneVisible
        {
            get => GetValue(SecondPaneVisibleProperty);
            set => SetValue(SecondPaneVisibleProperty, value);
        }

        /// <summary>
        /// Gets or sets a value indicating whether the first pane is visible.
        /// Hiding the first pane keeps the control alive and collapses its grid
        /// track so the remaining pane expands to fill its place.
        /// </summary>
        public bool FirstPaneVisible
        {
            get => GetValue(FirstPaneVisibleProperty);
            set => SetValue(FirstPaneVisibleProperty, value);
        }

        /// <summary>
        /// Gets or sets how this splitter paints its panes' panels.
        /// </summary>
        public SplitterPaneStyle PaneStyle
        {
            get => GetValue(PaneStyleProperty);
            set => SetValue(PaneStyleProperty, value);
        }

        /// <summary>
        /// Gets the splitter handle size in device-independent pixels.
        /// </summary>
        /// <value>The handle size.</value>
        internal double HandleSize
        {
            get
            {
                // The handle width is the left padding of the PaddingLg resource for the current
                // theme variant. The track width, the available space and the clamps all use this
                // same value.
                if (this.TryFindResource("PaddingLg", ActualThemeVariant, out var resource) &&
                    resource is Thickness padding)
                {
                    return padding.Left;
                }

                // Fallback, if the resource can't be found.
                return 8.0;
            }
        }

        static ResizableSplitter()
        {
            // The preference key and the unit of the stored value both depend on FixedPane, so
            // _userSize is reloaded. A missing entry resets it to NaN, so a value in another
            // mode's unit is never reused.
            FixedPaneProperty.Changed.AddClassHandler<ResizableSplitter>(
                (s, _) =>
                {
                    s._userSize = s.LoadUserSize();
                    s.ApplyTargetSize();
                });

            // The key is built from SaveKey, so a new key reloads the same way.
            SaveKeyProperty.Changed.AddClassHandler<ResizableSplitter>(
                (s, _) =>
                {
                    s._userSize = s.LoadUserSize();
                    s.ApplyTargetSize();
                });

            DefaultFirstPaneSizeProperty.Changed.AddClassHandler<ResizableSplitter>(
                (s, _) => s.ApplyTargetSize());

            DefaultSecondPaneSizeProperty.Changed.AddClassHandler<ResizableSplitter>(
                (s, _) => s.ApplyTargetSize());

            DefaultFirstPaneRatioProperty.Changed.AddClassHandler<ResizableSplitter>(
                (s, _) => s.ApplyTargetSize());

            OrientationProperty.Changed.AddClassHandler<ResizableSplitter>(
                (s, _) => s.ApplyOrientation());

            SecondPaneVisibleProperty.Changed.AddClassHandler<ResizableSplitter>(
                (s, _) => s.ApplyOrientation());

            FirstPaneVisibleProperty.Changed.AddClassHandler<ResizableSplitter>(
                (s, _) => s.ApplyOrientation());
            PaneStyleProperty.Changed.AddClassHandler<ResizableSplitter>(
                (s, _) => s.ApplyPaneStyle());
            FirstPaneProperty.Changed.AddClassHandler<ResizableSplitter>(
                (s, _) => s.ApplyPaneStyle());
            // Only the nearest enclosing splitter is restyled, and only when it hosts this control
            // directly as a pane.
            PanePassthroughProperty.Changed.AddClassHandler<Control>(
                (c, _) =>
                {
                    var parent = c.FindAncestorOfType<ResizableSplitter>();
                    if (parent is not null && (parent.FirstPane == c || parent.SecondPane == c))
                    {
                        parent.ApplyPaneStyle();
                    }
                });
            SecondPaneProperty.Changed.AddClassHandler<ResizableSplitter>(
                (s, _) => s.ApplyPaneStyle());

            // A reported minimum width changed: walk up to the first enclosing
            // splitter and re-clamp just that one.
            PaneMinWidthProperty.Changed.AddClassHandler<Control>(
                (c, _) =>
                {
                    // The walk starts at the parent so that a splitter's own report reaches the
                    // splitter around it and never itself.
                    for (Visual? v = c.GetVisualParent(); v is not null; v = v.GetVisualParent())
                    {
                        if (v is ResizableSplitter outer)
                        {
                            // Posted, since the report arrives during a measure pass.
                            Avalonia.Threading.Dispatcher.UIThread.Post(
                                outer.ReclampFromContent);
                            return;
                        }
                    }
                });
        }

        // A pane's minimum changed: re-clamp the live split while dragging,
        // otherwise re-apply the target size.
        private void ReclampFromContent()
        {
            // Mid-drag the live size is re-clamped in place. Re-applying the target here would
            // snap the pane back to the saved size under the pointer.
            if (_isDragging)
            {
                ApplyFirstPaneSize(CurrentFirstPaneSize);
                return;
            }

            ApplyTargetSize();
        }

        /// <inheritdoc />
        protected override void OnApplyTemplate(TemplateAppliedEventArgs e)
        {
            base.OnApplyTemplate(e);

            // Handlers come off the previous handle before the parts are looked up again.
            // Re-templating then neither leaves them on the old handle nor doubles them on a
            // reused one.
            if (_handle != null)
            {
                _handle.PointerPressed -= OnHandlePointerPressed;
                _handle.PointerMoved -= OnHandlePointerMoved;
                _handle.PointerReleased -= OnHandlePointerReleased;
                _handle.PointerCaptureLost -= OnHandlePointerCaptureLost;
            }

            _grid = e.NameScope.Find<Grid>("PART_Grid");
            _handle = e.NameScope.Find<Control>("PART_Handle");
            _firstPane = e.NameScope.Find<Control>("PART_FirstPane");
            _secondPane = e.NameScope.Find<Control>("PART_SecondPane");

            if (_handle != null)
            {
                _handle.PointerPressed += OnHandlePointerPressed;
                _handle.PointerMoved += OnHandlePointerMoved;
                _handle.PointerReleased += OnHandlePointerReleased;
                _handle.PointerCaptureLost += OnHandlePointerCaptureLost;
            }

            // The tracks must exist before ApplyTargetSize writes track 0, and the saved size must
            // be restored before the target is computed.
            ApplyOrientation();
            ApplyPaneStyle();
            RestoreUserSize();
            ApplyTargetSize();
        }

        /// <inheritdoc />
        protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
        {
            base.OnAttachedToVisualTree(e);
            ApplyPaneStyle();
            RestoreUserSize();
            ApplyTargetSize();
            // Subscribed on every attach and removed on detach, so attaching again never doubles
            // the handler.
            SizeChanged += OnSplitterSizeChanged;
        }

        /// <inheritdoc />
        protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
        {
            // A drag still in flight is ended here so the next attach starts clean.
            if (_isDragging)
            {
                MeldeTix.UI.Tracking.AppLogger.Log(
                    $"[Splitter] detached mid-drag (SaveKey='{SaveKey ?? "<none>"}') - force-releasing capture");
                ReleaseDragState();
            }
            // Pairs with the subscription made on attach.
            SizeChanged -= OnSplitterSizeChanged;
            base.OnDetachedFromVisualTree(e);
        }

        // ==========================================================================
        // Private helpers
        // ==========================================================================
        private void OnSplitterSizeChanged(object? sender, SizeChangedEventArgs e)
        {
            // The re-apply is posted, never run inline, and a burst of size changes
            // is coalesced into one queued apply.
            if (_isDragging || _applyQueued)
            {
                // While a drag runs, the handle sets the size directly, so resizes are ignored
                // until it ends.
                return;
            }

            _applyQueued = true;
            Avalonia.Threading.Dispatcher.UIThread.Post(
                () =>
                {
                    _applyQueued = false;

                    // A drag may have started between posting and running, and its size must not
                    // be overwritten.
                    if (!_isDragging)
                    {
                        ApplyTargetSize();
                    }
                },
                Avalonia.Threading.DispatcherPriority.Normal);
        }
        private void ApplyOrientation()
        {
            if (_grid == null)
            {
                return;
            }

            bool showHandle = FirstPaneVisible && SecondPaneVisible;
            // With both panes shown, the Auto first track lasts only until ApplyTargetSize below
            // writes pixels. With the second pane hidden, the first track is Star and fills the
            // space. A hidden first pane gets 0 px, so the Star second track fills.
            var firstTrack = !FirstPaneVisible
                ? new GridLength(0, GridUnitType.Pixel)
                : showHandle ? new GridLength(0, GridUnitType.Auto) : new GridLength(1, GridUnitType.Star);
            var handleTrack = showHandle
                ? new GridLength(HandleSize, GridUnitType.Pixel)
                : new GridLength(0, GridUnitType.Pixel);
            var secondTrack = SecondPaneVisible
                ? new GridLength(1, GridUnitType.Star)
                : new GridLength(0, GridUnitType.Pixel);

            if (Orientation == Orientation.Horizontal)
            {
                // Both collections are cleared so that switching orientation leaves no tracks on
                // the other axis. The tracks are rebuilt from scratch, which is why the target
                // size is applied again at the end.
                _grid.RowDefinitions.Clear();
                _grid.ColumnDefinitions.Clear();

                _grid.ColumnDefinitions.Add(new ColumnDefinition { Width = firstTrack });
                _grid.ColumnDefinitions.Add(new ColumnDefinition { Width = handleTrack });
                _grid.ColumnDefinitions.Add(new ColumnDefinition { Width = secondTrack });

                if (_firstPane != null)
                {
                    // Row and column are both set so that an index left over from the other
                    // orientation is reset.
                    Grid.SetRow(_firstPane, 0);
                    Grid.SetColumn(_firstPane, 0);
                }

                if (_handle != null)
                {
                    Grid.SetRow(_handle, 0);
                    Grid.SetColumn(_handle, 1);
                }

                if (_secondPane != null)
                {
                    Grid.SetRow(_secondPane, 0);
                    Grid.SetColumn(_secondPane, 2);
                }
            }
            else
            {
                _grid.ColumnDefinitions.Clear();
                _grid.RowDefinitions.Clear();

                _grid.RowDefinitions.Add(new RowDefinition { Height = firstTrack });
                _grid.RowDefinitions.Add(new RowDefinition { Height = handleTrack });
                _grid.RowDefinitions.Add(new RowDefinition { Height = secondTrack });

                if (_firstPane != null)
                {
                    Grid.SetRow(_firstPane, 0);
                    Grid.SetColumn(_firstPane, 0);
                }

                if (_handle != null)
                {
                    Grid.SetRow(_handle, 1);
                    Grid.SetColumn(_handle, 0);
                }

                if (_secondPane != null)
                {
                    Grid.SetRow(_secondPane, 2);
                    Grid.SetColumn(_secondPane, 0);
                }
            }

            if (_firstPane != null)
            {
                _firstPane.IsVisible = FirstPaneVisible;
            }
            if (_handle != null)
            {
                _handle.IsVisible = showHandle;
            }
            if (_secondPane != null)
            {
                _secondPane.IsVisible = SecondPaneVisible;
            }

            // With one pane shown, its track keeps the Auto, Star or 0 set above.
            if (showHandle)
            {
                ApplyTargetSize();
            }
        }

        // The control's extent along the split axis, less the grid's margin.
        private double SplitLength()
        {
            Thickness m = _grid?.Margin ?? default;
            if (Orientation != Orientation.Horizontal)
            {
                return Bounds.Height - m.Top - m.Bottom;
            }

            return Bounds.Width - m.Left - m.Right;
        }

        // The extent the two panes share (the handle is excluded). 0 while
        // unmeasured.
        private double AvailableSize()
        {
            double extent = SplitLength();
            // A width of 808 with no grid margin and an 8 handle leaves 800. The result is 0
            // before layout, so callers skip applying.
            return extent <= 0 ? 0 : Math.Max(0, extent - HandleSize);
        }

        // The size the FIRST pane should hold for the current fixed-pane mode and
        // available space: a fixed size, the remainder beside a fixed second pane,
        // or a share of the space when no pane is fixed.
        private double TargetFirstPaneSize(double available)
        {
            // _userSize is read in the unit of the current mode, and NaN means nothing is saved,
            // so that mode's default is used. With 800 available, Second with a saved 300 gives
            // 500, and None with a share of 0.3 gives 240. The share is first held to 0.05..0.95.
            double anchored = _userSize;
            return FixedPane switch
            {
                SplitterFixedPane.Second =>
                    available - (double.IsNaN(anchored) ? DefaultSecondPaneSize : anchored),
                SplitterFixedPane.None =>
                    Math.Clamp(double.IsNaN(anchored) ? DefaultFirstPaneRatio : anchored, 0.05, 0.95) * available,
                _ => double.IsNaN(anchored) ? DefaultFirstPaneSize : anchored,
            };
        }

        // Re-evaluate and apply the target first-pane size from the saved state,
        // the defaults, and the live available space.
        private void ApplyTargetSize()
        {
            if (_grid == null || !SecondPaneVisible)
            {
                return;
            }

            double available = AvailableSize();
            // Before the first measure nothing is applied. A later size change posts another
            // attempt.
            if (available <= 0)
            {
                return;
            }

            ApplyFirstPaneSize(TargetFirstPaneSize(available));
        }

        // The first pane's current track size.
        private double CurrentFirstPaneSize
        {
            get
            {
                if (_grid == null)
                {
                    return DefaultFirstPaneSize;
                }

                if (Orientation == Orientation.Horizontal && _grid.ColumnDefinitions.Count > 0)
                {
                    // Reads track 0 as ApplyFirstPaneSize last wrote it.
                    return _grid.ColumnDefinitions[0].Width.Value;
                }

                if (Orientation == Orientation.Vertical && _grid.RowDefinitions.Count > 0)
                {
                    return _grid.RowDefinitions[0].Height.Value;
                }

                return DefaultFirstPaneSize;
            }
        }

        private void ApplyFirstPaneSize(double size)
        {
            if (_grid == null)
            {
                return;
            }

            // With either pane hidden, the first track stays as ApplyOrientation set it, and no
            // pixel size is written over the collapse.
            if (!SecondPaneVisible || !FirstPaneVisible)
            {
                return;
            }

            size = ClampSize(size);

            if (Orientation == Orientation.Horizontal && _grid.ColumnDefinitions.Count > 0)
            {
                _grid.ColumnDefinitions[0].Width = new GridLength(size, GridUnitType.Pixel);
                return;
            }

            if (Orientation == Orientation.Vertical && _grid.RowDefinitions.Count > 0)
            {
                _grid.RowDefinitions[0].Height = new GridLength(size, GridUnitType.Pixel);
            }
        }

        // Bounds a first-pane size by both panes' floors. When the floors do not
        // fit together, the space is shared in proportion to them.
        private double ClampSize(double size)
        {
            // Each floor is the larger of the declared minimum and what the pane's content
            // demands.
            double firstMin = Math.Max(MinFirstPaneSize, PaneContentMin(FirstPane));
            double secondMin = Math.Max(MinSecondPaneSize, PaneContentMin(SecondPane));
            size = Math.Max(size, firstMin);

            double length = SplitLength();
            // Before the first measure only the first floor applies, since there is no length to
            // cap against yet.
            if (length > 0)
            {
                double maxFirst = length - secondMin - HandleSize;
                // The size is capped so the second pane keeps its floor, but only when both floors
                // fit.
                if (maxFirst > firstMin)
                {
                    size = Math.Min(size, maxFirst);
                }
                else
                {
                    // The two floors do not fit together, so the shared space is split in
                    // proportion to them. With length 300, handle 8 and floors 200 and 100, the
                    // result is 292 * 200/300, about 194.7. Neither floor is met, but both panes
                    // fall short by the same fraction.
                    double shared = Math.Max(0, length - HandleSize);
                    double floors = firstMin + secondMin;
                    size = floors > 0 ? shared * (firstMin / floors) : shared / 2;
                }
            }

            return size;
        }

        // A pane's floor along the split axis: its minimum width (including widths
        // reported from inside it) when horizontal, its own MinHeight when vertical.
        private double PaneContentMin(object? pane)
        {
            if (pane is not Control c)
            {
                return 0;
            }

            if (Orientation == Orientation.Horizontal)
            {
                return PaneWidthMin(c);
            }

            // Vertical floors use MinHeight only, because reported minimums are widths.
            double height = c.MinHeight;
            return double.IsNaN(height) || height <= 0 ? 0 : height;
        }

        // The effective minimum width of a pane: its own MinWidth, floored by the
        // widest minimum a splitter inside it has reported.
        private static double PaneWidthMin(object? pane)
        {
            if (pane is not Control c)
            {
                return 0;
            }

            double width = c.MinWidth;
            // A MinWidth of 100 with an inner report of 208 gives 208.
            return Math.Max(double.IsNaN(width) || width <= 0 ? 0 : width, ReportedMinWidth(c));
        }

        // Publishes this splitter's own minimum width for enclosing splitters.
        private void ReportOwnMinWidth()
        {
            double first = PaneWidthMin(FirstPane);
            double second = SecondPaneVisible ? PaneWidthMin(SecondPane) : 0;
            // Side by side, the floors add up with the handle between them: 80 + 120 + 8 gives
            // 208. Stacked, the wider pane alone sets the width.
            double total = Orientation == Orientation.Horizontal
                ? Math.Max(MinFirstPaneSize, first)
                    + (SecondPaneVisible ? Math.Max(MinSecondPaneSize, second) + HandleSize : 0)
                : Math.Max(first, second);

            // A zero, NaN or infinite total is never published, and the previous value stays.
            if (total <= 0 || double.IsNaN(total) || double.IsInfinity(total))
            {
                return;
            }

            double reported = GetPaneMinWidth(this);
            // A change under 1 DIP is not republished. Every new value posts a re-clamp on the
            // enclosing splitter.
            if (!double.IsNaN(reported) && Math.Abs(reported - total) < 1)
            {
                return;
            }

            SetPaneMinWidth(this, total);
        }

        /// <inheritdoc />
        protected override Size MeasureOverride(Size availableSize)
        {
            Size desired = base.MeasureOverride(availableSize);
            // Reported after the base measure, on every measure pass, for enclosing splitters to
            // read.
            ReportOwnMinWidth();
            return desired;
        }

        // Walks down from the pane through single-child visuals (at most 8 levels)
        // and returns the largest reported PaneMinWidth on the way.
        private static double ReportedMinWidth(Control start)
        {
            double maximum = 0;
            Visual? visual = start;
            // The walk is bounded at 8 levels, so a report further down is not seen.
            for (int hops = 0; visual is not null && hops < 8; hops++)
            {
                if (visual is Control control)
                {
                    double reported = GetPaneMinWidth(control);
                    if (!double.IsNaN(reported) && reported > maximum)
                    {
                        maximum = reported;
                    }
                }

                // The walk descends only into a visual with exactly one child. No children, or a
                // second child, ends it after this level.
                Visual? onlyChild = null;
                foreach (Visual child in visual.GetVisualChildren())
                {
                    if (onlyChild is not null)
                    {
                        onlyChild = null;
                        break;
                    }
                    onlyChild = child;
                }
                visual = onlyChild;
            }
            return maximum;
        }

        private void ApplyPaneStyle()
        {
            SplitterPaneStyle style = PaneStyle;
            if (style == SplitterPaneStyle.Auto)
            {
                // Auto is resolved on each call, including on attach, when the enclosing sheet can
                // be found.
                style = IsInsideSheet() ? SplitterPaneStyle.Outline : SplitterPaneStyle.Card;
            }

            PseudoClasses.Set(":pane-card", style == SplitterPaneStyle.Card);
            PseudoClasses.Set(":pane-outline", style == SplitterPaneStyle.Outline);
            PseudoClasses.Set(":pane-none", style == SplitterPaneStyle.None);
            // A nested splitter pane is always pass-through, with or without the attached marker.
            PseudoClasses.Set(":first-passthrough",
                FirstPane is ResizableSplitter || (FirstPane is Control first && GetPanePassthrough(first)));
            PseudoClasses.Set(":second-passthrough",
                SecondPane is ResizableSplitter || (SecondPane is Control second && GetPanePassthrough(second)));
            PseudoClasses.Set(":pane-first-flush", IsPaneFlush(FirstPane));
            PseudoClasses.Set(":pane-second-flush", IsPaneFlush(SecondPane));
            // Marks the outermost splitter of a nesting.
            PseudoClasses.Set(":root-splitter", this.FindAncestorOfType<ResizableSplitter>() is null);
        }

        private static bool IsPaneFlush(object? pane)
        {
            // A SectionHeader pane is always flush, with or without the attached marker.
            if (pane is SectionHeader)
            {
                return true;
            }

            return pane is Control c && GetPaneFlush(c);
        }

        private bool IsInsideSheet()
        {
            return this.FindAncestorOfType<SheetOverlay>() is not null;
        }

        private void OnHandlePointerPressed(object? sender, PointerPressedEventArgs e)
        {
            // Only the left button starts a drag.
            if (!e.GetCurrentPoint(_handle).Properties.IsLeftButtonPressed)
            {
                return;
            }

            _isDragging = true;
            // Positions are taken relative to the splitter, not the handle. The handle moves with
            // the split and would shift the origin during the drag.
            _dragStart = e.GetPosition(this);
            _dragStartSize = CurrentFirstPaneSize;
            PseudoClasses.Add(":dragging");
            // Capture keeps move and release events coming to the handle after the pointer leaves
            // it.
            e.Pointer.Capture(_handle);
            e.Handled = true;
        }

        private void OnHandlePointerMoved(object? sender, PointerEventArgs e)
        {
            if (!_isDragging)
            {
                return;
            }

            Point position = e.GetPosition(this);
            double delta = Orientation == Orientation.Horizontal
                ? position.X - _dragStart.X
                : position.Y - _dragStart.Y;
            // Each move is applied as an offset from the size at press, so a move that was stopped
            // by a floor is not carried into the next.
            ApplyFirstPaneSize(_dragStartSize + delta);
        }

        private void OnHandlePointerReleased(object? sender, PointerReleasedEventArgs e)
        {
            if (!_isDragging)
            {
                return;
            }

            // Drag state is cleared before capture is released, so the capture-lost event that
            // follows finds no drag in progress and returns without logging.
            ReleaseDragState();
            e.Pointer.Capture(null);

            double available = AvailableSize();
            if (available > 0)
            {
                double first = CurrentFirstPaneSize;
                // Converts the dragged first-pane size into the quantity the current mode stores:
                // the second pane's size, the first pane's share, or the first size itself. With
                // 792 available and a 300 first pane, Second stores 492 and None stores about
                // 0.379.
                _userSize = FixedPane switch
                {
                    SplitterFixedPane.Second => available - first,
                    SplitterFixedPane.None => Math.Clamp(first / available, 0.05, 0.95),
                    _ => first,
                };
                SaveUserSize();
            }
        }

        private void OnHandlePointerCaptureLost(object? sender, PointerCaptureLostEventArgs e)
        {
            if (!_isDragging)
            {
                return;
            }

            MeldeTix.UI.Tracking.AppLogger.Log(
                $"[Splitter] pointer-capture lost mid-drag (SaveKey='{SaveKey ?? "<none>"}') - releasing state");
            ReleaseDragState();
        }

        private void ReleaseDragState()
        {
            _isDragging = false;
            PseudoClasses.Remove(":dragging");
        }

        // ==========================================================================
        // USER-SIZE PERSISTENCE (via PreferencesService)
        // ==========================================================================
        private string? PreferenceKey
        {
            get
            {
                // With a blank or missing key, nothing is loaded or saved.
                if (string.IsNullOrWhiteSpace(SaveKey))
                {
                    return null;
                }

                // Each mode gets its own entry, so a pixel size is never read back as a share.
                // With SaveKey "Inbox" and no fixed pane, the key is "Splitter.Inbox.FirstRatio".
                string suffix = FixedPane switch
                {
                    SplitterFixedPane.Second => "SecondSize",
                    SplitterFixedPane.None => "FirstRatio",
                    _ => "FirstSize",
                };
                return "Splitter." + SaveKey + "." + suffix;
            }
        }

        // A ratio (no fixed pane) must lie below 1; a size only needs to be positive.
        private bool IsValidUserSize(double v)
        {
            // Zero and negative values are rejected in every mode.
            return !double.IsNaN(v) && !double.IsInfinity(v) && v > 0
                && (FixedPane != SplitterFixedPane.None || v < 1);
        }

        private void RestoreUserSize()
        {
            // Unlike the property-change path, a missing entry keeps the current _userSize.
            double saved = LoadUserSize();
            if (!double.IsNaN(saved))
            {
                _userSize = saved;
            }
        }

        private double LoadUserSize()
        {
            string? key = PreferenceKey;
            if (key is null)
            {
                return double.NaN;
            }

            try
            {
                // Nothing is read while RememberPanelSizes is off, and the NaN returned then
                // selects the defaults.
                if (MeldeTix.UI.Core.PreferencesService.Preferences.RememberPanelSizes)
                {
                    double saved = MeldeTix.UI.Core.PreferencesService.Preferences.Get<double>(key, double.NaN);
                    if (IsValidUserSize(saved))
                    {
                        return saved;
                    }
                }
            }
            catch
            {
                // Non-critical - fall back to defaults.
            }

            return double.NaN;
        }

        private void SaveUserSize()
        {
            string? key = PreferenceKey;
            if (key is null || !IsValidUserSize(_userSize))
            {
                return;
            }

            try
            {
                if (MeldeTix.UI.Core.PreferencesService.Preferences.RememberPanelSizes)
                {
                    MeldeTix.UI.Core.PreferencesService.Preferences.Set(key, _userSize);
                    // Written out at the end of every drag.
                    MeldeTix.UI.Core.PreferencesService.Save();
                }
            }
            catch
            {
                // Non-critical - fall back to defaults next session.
            }
        }
        /// <summary>
        /// NaN marks that no size is saved, so the defaults apply until a stored value or a drag
        /// sets one.
        /// </summary>
        public ResizableSplitter()
        { _userSize = double.NaN; }
}
