using Avalonia;
using Avalonia.Media;
using Avalonia.Controls;
using Size = Avalonia.Size;
using System.Threading.Tasks;

namespace MeldeTix.UI.Controls;

/// <summary>
/// Attached-property surface that <see cref="SheetOverlay"/> reads
/// when a Page requests a sheet. Defines
/// the contract only — layout, sizing, and window ownership live in
/// <see cref="SheetOverlay"/>. Pages tag a <c>ContentControl</c> with
/// <c>fp:Sheet.Size</c> and optional
/// <c>Title</c>/<c>Subtitle</c>/<c>Icon</c>; the overlay draws the
/// frame around it.
/// </summary>
public abstract class Sheet
{
    /// <summary>
    /// The name string, not the field name, is what XAML resolves for fp:Sheet.Size. Renaming the
    /// string breaks every page that uses the attribute, even though the C# still compiles. The
    /// same holds for every registration below. Auto is the size class a tagged control gets when
    /// it names none.
    /// </summary>
    public static readonly AttachedProperty<SheetSize> SizeProperty =
        AvaloniaProperty.RegisterAttached<Control, SheetSize>(
            "Size",
            typeof(Sheet),
            SheetSize.Auto);

    /// <summary>
    /// Defaults to string.Empty rather than null, so an untagged control still yields a non-null
    /// string from GetTitle.
    /// </summary>
    public static readonly AttachedProperty<string>
        TitleProperty =
            AvaloniaProperty.RegisterAttached<Control, string>(
                "Title",
                typeof(Sheet),
                string.Empty);

    /// <summary>
    /// Same non-null default as Title; setting a Title does not set a Subtitle.
    /// </summary>
    public static readonly AttachedProperty<string>
        SubtitleProperty =
            AvaloniaProperty.RegisterAttached<Control, string>(
                "Subtitle",
                typeof(Sheet),
                string.Empty);

    /// <summary>
    /// No default is passed, so Icon reads null until set. Icon and IconSource are separate
    /// properties: setting one leaves the other as it was.
    /// </summary>
    public static readonly AttachedProperty<StreamGeometry?>
        IconProperty =
            AvaloniaProperty.RegisterAttached<Control, StreamGeometry?>(
                "Icon",
                typeof(Sheet));

    /// <summary>
    /// Defaults to null like Icon; an image source rather than a geometry.
    /// </summary>
    public static readonly AttachedProperty<IImage?>
        IconSourceProperty =
            AvaloniaProperty.RegisterAttached<Control, IImage?>(
                "IconSource",
                typeof(Sheet));

    /// <summary>
    /// Defaults to true on its own; the value does not change when ShowCover is set. A page drops
    /// the close control only by setting false.
    /// </summary>
    public static readonly AttachedProperty<bool>
        ShowCloseButtonProperty =
            AvaloniaProperty.RegisterAttached<Control, bool>(
                "ShowCloseButton",
                typeof(Sheet),
                true);

    /// <summary>
    /// Defaults to true, so a header is requested unless a page sets false.
    /// </summary>
    public static readonly AttachedProperty<bool>
        ShowHeaderProperty =
            AvaloniaProperty.RegisterAttached<Control, bool>(
                "ShowHeader",
                typeof(Sheet),
                true);

    // NaN means "not set" on Width/Height/Min*/Max* — the host's resolver
    // then leaves the resolved value to the SizeProperty size class.
    public static readonly AttachedProperty<double>
        WidthProperty =
            AvaloniaProperty.RegisterAttached<Control, double>(
                "Width",
                typeof(Sheet),
                double.NaN);

    /// <summary>
    /// NaN default, as for Width above. A numeric Height set here is independent of FixedSize,
    /// which has its own property.
    /// </summary>
    public static readonly AttachedProperty<double>
        HeightProperty =
            AvaloniaProperty.RegisterAttached<Control, double>(
                "Height",
                typeof(Sheet),
                double.NaN);

    /// <summary>
    /// NaN default; an explicit value sits alongside MaxWidth with no ordering check here, so
    /// MinWidth above MaxWidth is not rejected at registration.
    /// </summary>
    public static readonly AttachedProperty<double>
        MinWidthProperty =
            AvaloniaProperty.RegisterAttached<Control, double>(
                "MinWidth",
                typeof(Sheet),
                double.NaN);

    public static readonly AttachedProperty<double>
        MaxWidthProperty =
            AvaloniaProperty.RegisterAttached<Control, double>(
                "MaxWidth",
                typeof(Sheet),
                double.NaN);

    /// <summary>
    /// NaN default; MinHeight and MaxHeight are likewise unchecked against each other here.
    /// </summary>
    public static readonly AttachedProperty<double>
        MinHeightProperty =
            AvaloniaProperty.RegisterAttached<Control, double>(
                "MinHeight",
                typeof(Sheet),
                double.NaN);

    public static readonly AttachedProperty<double>
        MaxHeightProperty =
            AvaloniaProperty.RegisterAttached<Control, double>(
                "MaxHeight",
                typeof(Sheet),
                double.NaN);

    /// <summary>
    /// Defaults to false. FillWindow and FillWidth are independent flags, and nothing here stops
    /// both being set on one control.
    /// </summary>
    public static readonly AttachedProperty<bool>
        FillWindowProperty =
            AvaloniaProperty.RegisterAttached<Control, bool>(
                "FillWindow",
                typeof(Sheet),
                false);

    /// <summary>
    /// Defaults to false, separately from FillWindow.
    /// </summary>
    public static readonly AttachedProperty<bool>
        FillWidthProperty =
            AvaloniaProperty.RegisterAttached<Control, bool>(
                "FillWidth",
                typeof(Sheet),
                false);

    // GrowOnly: a floor that tracks the live desired size as it grows but
    // never shrinks. MinHeight still acts as a seed floor when growing.
    public static readonly AttachedProperty<bool>
        GrowOnlyProperty =
            AvaloniaProperty.RegisterAttached<Control, bool>(
                "GrowOnly",
                typeof(Sheet),
                false);

    // Pins the frame to a hard non-resizable size ("W,H"), ignoring the
    // size class and desired-size probe.
    public static readonly AttachedProperty<Size>
        FixedSizeProperty =
            AvaloniaProperty.RegisterAttached<Control, Size>(
                "FixedSize",
                typeof(Sheet));

    // Gallery/splash cover: the frame gains a cover above the header.
    // CoverSource defaults to one shared designed asset. A cover is a
    // gallery surface: the header close affordance and Escape are not
    // shown without an explicit opt-in.
    public static readonly AttachedProperty<bool>
        ShowCoverProperty =
            AvaloniaProperty.RegisterAttached<Control, bool>(
                "ShowCover",
                typeof(Sheet),
                false);

    /// <summary>
    /// The default is an avares URI bound to the MeldeTix.UI assembly name and this asset path.
    /// Renaming the assembly or moving the file changes what the default points at for every page
    /// that leaves CoverSource unset. Null is accepted by the property type.
    /// </summary>
    public static readonly AttachedProperty<string?>
        CoverSourceProperty =
            AvaloniaProperty.RegisterAttached<Control, string?>(
                "CoverSource",
                typeof(Sheet),
                "avares://MeldeTix.UI/Assets/Defaults/MeldeTixCover.png");

    // NaN derives the cover height from the frame's width via the
    // artwork's 16:9 aspect (width 120 → 67.5); both axes are soft
    // constraints, not the Height/Min/Max clamps.
    public static readonly AttachedProperty<double>
        CoverHeightProperty =
            AvaloniaProperty.RegisterAttached<Control, double>(
                "CoverHeight",
                typeof(Sheet),
                double.NaN);

    // Soft width floor: the logo panel is wide enough for the wordmark,
    // but a widening Width/MinWidth grows it rather than crowding the
    // panel (the cover's width axis is a constraint, not a clamp).
    public static readonly AttachedProperty<double>
        CoverWidthProperty =
            AvaloniaProperty.RegisterAttached<Control, double>(
                "CoverWidth",
                typeof(Sheet),
                120d);

    // Footer strip (tagline left, links right). Opt-in: an unset
    // ShowFooter adds no footer row and no separator.
    public static readonly AttachedProperty<bool>
        ShowFooterProperty =
            AvaloniaProperty.RegisterAttached<Control, bool>(
                "ShowFooter",
                typeof(Sheet),
                false);

    // Default true: the separator above the footer row stays once a
    // footer exists; an explicit false is the opt-out.
    public static readonly AttachedProperty<bool>
        ShowFooterSeparatorProperty =
            AvaloniaProperty.RegisterAttached<Control, bool>(
                "ShowFooterSeparator",
                typeof(Sheet),
                true);

    // An opaque control supplies the footer content rather than fixed
    // fp: attached properties.
    public static readonly AttachedProperty<object?>
        FooterContentProperty =
            AvaloniaProperty.RegisterAttached<Control, object?>(
                "FooterContent",
                typeof(Sheet));

    /// <summary>
    /// Opt-out for the host content viewport scroller. Default true keeps
    /// the scroller; <c>false</c> mounts content directly so a page can
    /// own its own scroll geometry.
    /// </summary>
    public static readonly AttachedProperty<bool>
        ScrollContentProperty =
            AvaloniaProperty.RegisterAttached<Control, bool>(
                "ScrollContent",
                typeof(Sheet),
                true);

    /// <summary>
    /// Defaults to false, so content keeps the host's normal placement unless a page opts in.
    /// </summary>
    public static readonly AttachedProperty<bool>
        ContentFlushProperty =
            AvaloniaProperty.RegisterAttached<Control, bool>(
                "ContentFlush",
                typeof(Sheet),
                false);

    /// <summary>
    /// Pre-dismiss interceptor. When set, the frame invokes this on every
    /// dismiss path before the dismiss is committed, so a host can hold
    /// the sheet open until the check resolves. <c>True</c> releases the
    /// dismiss; <c>False</c> cancels it.
    ///
    /// Default unset: the existing dismiss paths are unchanged.
    /// </summary>
    public static readonly AttachedProperty<System.Func<System.Threading.Tasks.Task<bool>>?>
        DismissGuardProperty =
            AvaloniaProperty.RegisterAttached<Control, System.Func<System.Threading.Tasks.Task<bool>>?>(
                "DismissGuard",
                typeof(Sheet));

    /// <summary>
    /// Each Get/Set pair below is the static accessor pair Avalonia expects for an attached
    /// property. The method names must stay Get or Set plus the registered name for fp:Sheet.X
    /// markup to bind.
    /// </summary>
    public static SheetSize GetSize(Control control) =>
        control.GetValue(SizeProperty);
    public static void SetSize(Control control, SheetSize value) =>
        control.SetValue(SizeProperty, value);

    public static string GetTitle(Control control) =>
        control.GetValue(TitleProperty);
    public static void SetTitle(Control control, string value) =>
        control.SetValue(TitleProperty, value);

    public static string GetSubtitle(Control control) =>
        control.GetValue(SubtitleProperty);
    public static void SetSubtitle(Control control, string value) =>
        control.SetValue(SubtitleProperty, value);

    public static StreamGeometry? GetIcon(Control control) =>
        control.GetValue(IconProperty);
    public static void SetIcon(Control control, StreamGeometry? value) =>
        control.SetValue(IconProperty, value);

    public static IImage? GetIconSource(Control control) =>
        control.GetValue(IconSourceProperty);
    public static void SetIconSource(Control control, IImage? value) =>
        control.SetValue(IconSourceProperty, value);

    public static bool GetShowCloseButton(Control control) =>
        control.GetValue(ShowCloseButtonProperty);
    public static void SetShowCloseButton(Control control, bool value) =>
        control.SetValue(ShowCloseButtonProperty, value);

    public static bool GetShowHeader(Control control) =>
        control.GetValue(ShowHeaderProperty);
    public static void SetShowHeader(Control control, bool value) =>
        control.SetValue(ShowHeaderProperty, value);

    public static double GetWidth(Control control) =>
        control.GetValue(WidthProperty);
    public static void SetWidth(Control control, double value) =>
        control.SetValue(WidthProperty, value);

    public static double GetHeight(Control control) =>
        control.GetValue(HeightProperty);
    public static void SetHeight(Control control, double value) =>
        control.SetValue(HeightProperty, value);

    public static double GetMinWidth(Control control) =>
        control.GetValue(MinWidthProperty);
    public static void SetMinWidth(Control control, double value) =>
        control.SetValue(MinWidthProperty, value);

    public static double GetMaxWidth(Control control) =>
        control.GetValue(MaxWidthProperty);
    public static void SetMaxWidth(Control control, double value) =>
        control.SetValue(MaxWidthProperty, value);

    public static double GetMinHeight(Control control) =>
        control.GetValue(MinHeightProperty);
    public static void SetMinHeight(Control control, double value) =>
        control.SetValue(MinHeightProperty, value);

    public static double GetMaxHeight(Control control) =>
        control.GetValue(MaxHeightProperty);
    public static void SetMaxHeight(Control control, double value) =>
        control.SetValue(MaxHeightProperty, value);

    public static bool GetFillWindow(Control control) =>
        control.GetValue(FillWindowProperty);
    public static void SetFillWindow(Control control, bool value) =>
        control.SetValue(FillWindowProperty, value);

    public static bool GetFillWidth(Control control) =>
        control.GetValue(FillWidthProperty);
    public static void SetFillWidth(Control control, bool value) =>
        control.SetValue(FillWidthProperty, value);

    public static bool GetGrowOnly(Control control) =>
        control.GetValue(GrowOnlyProperty);
    public static void SetGrowOnly(Control control, bool value) =>
        control.SetValue(GrowOnlyProperty, value);

    /// <summary>
    /// FixedSize is registered without a default, so an unset value reads as default(Size), zero by
    /// zero. This getter alone cannot tell an unset FixedSize from an explicit "0,0".
    /// </summary>
    public static Size GetFixedSize(Control control) =>
        control.GetValue(FixedSizeProperty);
    public static void SetFixedSize(Control control, Size value) =>
        control.SetValue(FixedSizeProperty, value);

    public static bool GetShowCover(Control control) =>
        control.GetValue(ShowCoverProperty);
    public static void SetShowCover(Control control, bool value) =>
        control.SetValue(ShowCoverProperty, value);

    public static string? GetCoverSource(Control control) =>
        control.GetValue(CoverSourceProperty);
    public static void SetCoverSource(Control control, string? value) =>
        control.SetValue(CoverSourceProperty, value);

    public static double GetCoverHeight(Control control) =>
        control.GetValue(CoverHeightProperty);
    public static void SetCoverHeight(Control control, double value) =>
        control.SetValue(CoverHeightProperty, value);

    public static double GetCoverWidth(Control control) =>
        control.GetValue(CoverWidthProperty);
    public static void SetCoverWidth(Control control, double value) =>
        control.SetValue(CoverWidthProperty, value);

    public static bool GetShowFooter(Control control) =>
        control.GetValue(ShowFooterProperty);
    public static void SetShowFooter(Control control, bool value) =>
        control.SetValue(ShowFooterProperty, value);

    public static bool GetShowFooterSeparator(Control control) =>
        control.GetValue(ShowFooterSeparatorProperty);
    public static void SetShowFooterSeparator(Control control, bool value) =>
        control.SetValue(ShowFooterSeparatorProperty, value);

    public static object? GetFooterContent(Control control) =>
        control.GetValue(FooterContentProperty);
    public static void SetFooterContent(Control control, object? value) =>
        control.SetValue(FooterContentProperty, value);

    public static bool GetScrollContent(Control control) =>
        control.GetValue(ScrollContentProperty);
    public static void SetScrollContent(Control control, bool value) =>
        control.SetValue(ScrollContentProperty, value);

    public static bool GetContentFlush(Control control) =>
        control.GetValue(ContentFlushProperty);
    public static void SetContentFlush(Control control, bool value) =>
        control.SetValue(ContentFlushProperty, value);

    /// <summary>
    /// Returns null while no guard is attached, so a caller has to check before invoking. Each call
    /// of the delegate yields its own Task&lt;bool&gt;.
    /// </summary>
    public static System.Func<System.Threading.Tasks.Task<bool>>? GetDismissGuard(Control control) =>
        control.GetValue(DismissGuardProperty);
    /// <summary>
    /// Setting null removes the guard and returns the property to its unset default.
    /// </summary>
    public static void SetDismissGuard(
        Control control,
        System.Func<System.Threading.Tasks.Task<bool>>? value) =>
        control.SetValue(DismissGuardProperty, value);
}
