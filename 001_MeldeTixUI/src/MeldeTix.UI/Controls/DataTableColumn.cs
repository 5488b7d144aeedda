/*
 * Defines a DataGrid template column whose header, display cell and editing cell are built in code
 * from styled properties instead of XAML templates. The static constructor hooks change handlers
 * so that each property change rebuilds the templates tied to it, and since every rebuild reads
 * all current values, the order in which properties are assigned does not change the result.
 * Display cells are TextBlocks whose text follows BindingPath and whose foreground follows
 * StatePath, WarnPath or Color, with colors looked up by resource key. Editing cells are a
 * NumericUpDown, a ComboBox or a masked TextBox. Binding paths are test-bound first, so a
 * malformed path is logged and skipped instead of throwing while cells are created.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Controls.Documents;
using MeldeTix.UI.Core;
using MeldeTix.UI.Theme;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Markup.Xaml.MarkupExtensions;

namespace MeldeTix.UI.Controls;

public class DataTableColumn : DataGridTemplateColumn
{
    /// <summary>
    /// Source tag passed to PackageLog.Warn when a binding path is rejected.
    /// </summary>
    private const string LogTag = "DataTableColumn";

    /// <summary>
    /// Holds the last string assigned to Header; it stays unchanged when Header is set to a
    /// non-string, such as the Border that BuildHeaderTemplate installs.
    /// </summary>
    private string _headerText = string.Empty;
    /// <summary>
    /// False until the constructor body runs, and cleared briefly while BuildHeaderTemplate assigns
    /// Header; while it is false a string header is only stored, not turned into a header control.
    /// </summary>
    private bool _isInitialized;

    /// <summary>
    /// Returns the plain header string even after Header itself has been replaced by the built
    /// Border.
    /// </summary>
    public string HeaderText => _headerText;

    /// <summary>
    /// Optionele key om kolombreedte persistent te bewaren.
    /// </summary>
    public string? PersistKey { get; set; }

    /// <summary>
    /// No class handler is registered for this property in the static constructor, so changing it
    /// rebuilds no template.
    /// </summary>
    public static readonly StyledProperty<int> AutoHidePriorityProperty =
        AvaloniaProperty.Register<DataTableColumn, int>(nameof(AutoHidePriority), defaultValue: 0);

    public int AutoHidePriority
    {
        get => GetValue(AutoHidePriorityProperty);
        set => SetValue(AutoHidePriorityProperty, value);
    }

    /// <summary>
    /// Shown as the cell text when the bound value is null, through the binding's TargetNullValue;
    /// with NullText null, a null value shows no text.
    /// </summary>
    public static readonly StyledProperty<string?> NullTextProperty =
        AvaloniaProperty.Register<DataTableColumn, string?>(nameof(NullText));

    public string? NullText
    {
        get => GetValue(NullTextProperty);
        set => SetValue(NullTextProperty, value);
    }

    /// <summary>
    /// While this is empty, no display cell template is built and the editing template is null; the
    /// header does not depend on it.
    /// </summary>
    public static readonly StyledProperty<string> BindingPathProperty =
        AvaloniaProperty.Register<DataTableColumn, string>(nameof(BindingPath), string.Empty);

    public string BindingPath
    {
        get => GetValue(BindingPathProperty);
        set => SetValue(BindingPathProperty, value);
    }

    /// <summary>
    /// The cell uses WarnColor only when the value at this path is the boolean true; StatePath
    /// takes precedence when both are set.
    /// </summary>
    public static readonly StyledProperty<string?> WarnPathProperty =
        AvaloniaProperty.Register<DataTableColumn, string?>(nameof(WarnPath));

    public string? WarnPath
    {
        get => GetValue(WarnPathProperty);
        set => SetValue(WarnPathProperty, value);
    }

    /// <summary>
    /// Matched case-insensitively against "center" and "right"; any other text, including the
    /// default, aligns left, and the editing control itself stretches instead.
    /// </summary>
    public static readonly StyledProperty<string> AlignmentProperty =
        AvaloniaProperty.Register<DataTableColumn, string>(nameof(Alignment), "Left");

    public string Alignment
    {
        get => GetValue(AlignmentProperty);
        set => SetValue(AlignmentProperty, value);
    }

    /// <summary>
    /// A resource key naming a color, not a color value; empty means no custom foreground. Brushes
    /// built from it follow the resource as it changes.
    /// </summary>
    public static readonly StyledProperty<string> ColorProperty =
        AvaloniaProperty.Register<DataTableColumn, string>(nameof(Color), string.Empty);

    public string Color
    {
        get => GetValue(ColorProperty);
        set => SetValue(ColorProperty, value);
    }

    /// <summary>
    /// Resource key used for flagged cells; defaults to the ErrorColor resource.
    /// </summary>
    public static readonly StyledProperty<string> WarnColorProperty =
        AvaloniaProperty.Register<DataTableColumn, string>(nameof(WarnColor), "ErrorColor");

    public string WarnColor
    {
        get => GetValue(WarnColorProperty);
        set => SetValue(WarnColorProperty, value);
    }

    /// <summary>
    /// Path to a CellState or a status string that ToCellState converts; when set and usable it
    /// decides the cell foreground ahead of WarnPath and Color.
    /// </summary>
    public static readonly StyledProperty<string?> StatePathProperty =
        AvaloniaProperty.Register<DataTableColumn, string?>(nameof(StatePath));

    public string? StatePath
    {
        get => GetValue(StatePathProperty);
        set => SetValue(StatePathProperty, value);
    }

    /// <summary>
    /// Defaults to true, so a column gets an editing template only after this is set to false and
    /// BindingPath is non-empty.
    /// </summary>
    public static readonly StyledProperty<bool> IsReadOnlyProperty =
        AvaloniaProperty.Register<DataTableColumn, bool>(nameof(IsReadOnly), true);

    public bool IsReadOnly
    {
        get => GetValue(IsReadOnlyProperty);
        set => SetValue(IsReadOnlyProperty, value);
    }

    /// <summary>
    /// Like AutoHidePriority, no change handler is registered, so setting it rebuilds no template.
    /// </summary>
    public static readonly StyledProperty<string?> SortRuleProperty =
        AvaloniaProperty.Register<DataTableColumn, string?>(nameof(SortRule));

    public string? SortRule
    {
        get => GetValue(SortRuleProperty);
        set => SetValue(SortRuleProperty, value);
    }

    /// <summary>
    /// When non-null and IsNumeric is false, editing uses a ComboBox over this list; the same list
    /// instance becomes the ItemsSource of every editing cell, and an empty list still selects the
    /// ComboBox editor.
    /// </summary>
    public static readonly StyledProperty<IList<string>?> EditOptionsProperty =
        AvaloniaProperty.Register<DataTableColumn, IList<string>?>(nameof(EditOptions));

    public IList<string>? EditOptions
    {
        get => GetValue(EditOptionsProperty);
        set => SetValue(EditOptionsProperty, value);
    }

    /// <summary>
    /// No change handler is registered for this property; setting it rebuilds no template.
    /// </summary>
    public static readonly StyledProperty<bool> EditOnClickProperty =
        AvaloniaProperty.Register<DataTableColumn, bool>(nameof(EditOnClick), false);

    public bool EditOnClick
    {
        get => GetValue(EditOnClickProperty);
        set => SetValue(EditOnClickProperty, value);
    }

    /// <summary>
    /// No change handler is registered for this property; setting it rebuilds no template.
    /// </summary>
    public static readonly StyledProperty<bool> FlatOnlyProperty =
        AvaloniaProperty.Register<DataTableColumn, bool>(nameof(FlatOnly), false);

    public bool FlatOnly
    {
        get => GetValue(FlatOnlyProperty);
        set => SetValue(FlatOnlyProperty, value);
    }

    /// <summary>
    /// Takes precedence over EditOptions and all text-mask settings; a numeric column edits through
    /// a NumericUpDown, and of the input rules only MaxInputValue is applied.
    /// </summary>
    public static readonly StyledProperty<bool> IsNumericProperty =
        AvaloniaProperty.Register<DataTableColumn, bool>(nameof(IsNumeric), false);

    public bool IsNumeric
    {
        get => GetValue(IsNumericProperty);
        set => SetValue(IsNumericProperty, value);
    }

    /// <summary>
    /// Besides attaching the InputMask rule, this also puts SafeNumericStringConverter on the text
    /// binding.
    /// </summary>
    public static readonly StyledProperty<bool> DigitsOnlyProperty =
        AvaloniaProperty.Register<DataTableColumn, bool>(nameof(DigitsOnly), false);

    public bool DigitsOnly
    {
        get => GetValue(DigitsOnlyProperty);
        set => SetValue(DigitsOnlyProperty, value);
    }

    public static readonly StyledProperty<bool> LettersOnlyProperty =
        AvaloniaProperty.Register<DataTableColumn, bool>(nameof(LettersOnly), false);

    public bool LettersOnly
    {
        get => GetValue(LettersOnlyProperty);
        set => SetValue(LettersOnlyProperty, value);
    }

    public static readonly StyledProperty<bool> AlphanumericOnlyProperty =
        AvaloniaProperty.Register<DataTableColumn, bool>(nameof(AlphanumericOnly), false);

    public bool AlphanumericOnly
    {
        get => GetValue(AlphanumericOnlyProperty);
        set => SetValue(AlphanumericOnlyProperty, value);
    }

    public static readonly StyledProperty<bool> NoSpacesProperty =
        AvaloniaProperty.Register<DataTableColumn, bool>(nameof(NoSpaces), false);

    public bool NoSpaces
    {
        get => GetValue(NoSpacesProperty);
        set => SetValue(NoSpacesProperty, value);
    }

    /// <summary>
    /// int.MaxValue is the "no limit" value; only other values are passed to InputMask.
    /// </summary>
    public static readonly StyledProperty<int> MaxInputLengthProperty =
        AvaloniaProperty.Register<DataTableColumn, int>(nameof(MaxInputLength), int.MaxValue);

    public int MaxInputLength
    {
        get => GetValue(MaxInputLengthProperty);
        set => SetValue(MaxInputLengthProperty, value);
    }

    /// <summary>
    /// Only values above zero are passed to InputMask; zero and negative values add no minimum.
    /// </summary>
    public static readonly StyledProperty<int> MinInputLengthProperty =
        AvaloniaProperty.Register<DataTableColumn, int>(nameof(MinInputLength), 0);

    public int MinInputLength
    {
        get => GetValue(MinInputLengthProperty);
        set => SetValue(MinInputLengthProperty, value);
    }

    /// <summary>
    /// int.MaxValue means no maximum; any other value becomes the NumericUpDown Maximum for numeric
    /// columns or the InputMask maximum for text columns.
    /// </summary>
    public static readonly StyledProperty<int> MaxInputValueProperty =
        AvaloniaProperty.Register<DataTableColumn, int>(nameof(MaxInputValue), int.MaxValue);

    public int MaxInputValue
    {
        get => GetValue(MaxInputValueProperty);
        set => SetValue(MaxInputValueProperty, value);
    }

    public static readonly StyledProperty<bool> IsRequiredProperty =
        AvaloniaProperty.Register<DataTableColumn, bool>(nameof(IsRequired), false);

    public bool IsRequired
    {
        get => GetValue(IsRequiredProperty);
        set => SetValue(IsRequiredProperty, value);
    }

    public static readonly StyledProperty<bool> UpperCaseProperty =
        AvaloniaProperty.Register<DataTableColumn, bool>(nameof(UpperCase), false);

    public bool UpperCase
    {
        get => GetValue(UpperCaseProperty);
        set => SetValue(UpperCaseProperty, value);
    }

    /// <summary>
    /// When set, the header becomes the icon followed by the text; with an icon and no text the
    /// header shows only the icon.
    /// </summary>
    public static readonly StyledProperty<StreamGeometry?> HeaderIconProperty =
        AvaloniaProperty.Register<DataTableColumn, StreamGeometry?>(nameof(HeaderIcon));

    public StreamGeometry? HeaderIcon
    {
        get => GetValue(HeaderIconProperty);
        set => SetValue(HeaderIconProperty, value);
    }

    /// <summary>
    /// Attached to the header's Border; null or empty adds no tooltip.
    /// </summary>
    public static readonly StyledProperty<string?> HeaderTooltipProperty =
        AvaloniaProperty.Register<DataTableColumn, string?>(nameof(HeaderTooltip));

    public string? HeaderTooltip
    {
        get => GetValue(HeaderTooltipProperty);
        set => SetValue(HeaderTooltipProperty, value);
    }

    /// <summary>
    /// No change handler is registered for this property; setting it rebuilds no template.
    /// </summary>
    public static readonly StyledProperty<DataTableFillMode> FillModeProperty =
        AvaloniaProperty.Register<DataTableColumn, DataTableFillMode>(nameof(FillMode), DataTableFillMode.Auto);

    public DataTableFillMode FillMode
    {
        get => GetValue(FillModeProperty);
        set => SetValue(FillModeProperty, value);
    }

    /// <summary>
    /// No change handler is registered for this property; setting it rebuilds no template.
    /// </summary>
    public static readonly StyledProperty<int> FillStepProperty =
        AvaloniaProperty.Register<DataTableColumn, int>(nameof(FillStep), 1);

    public int FillStep
    {
        get => GetValue(FillStepProperty);
        set => SetValue(FillStepProperty, value);
    }

    /// <summary>
    /// Each handler rebuilds the templates tied to the changed property: header only for icon and
    /// tooltip, display cell only for NullText and the color paths, editing cell only for input
    /// rules and EditOptions, and all three for Alignment, Color and IsReadOnly.
    /// </summary>
    static DataTableColumn()
    {
        // BindingPath feeds both cell templates but not the header, so only those two are rebuilt.
        BindingPathProperty.Changed.AddClassHandler<DataTableColumn>((x, _) => { x.BuildCellTemplate(); x.BuildCellEditingTemplate(); });
        NullTextProperty.Changed.AddClassHandler<DataTableColumn>((x, _) => x.BuildCellTemplate());
        AlignmentProperty.Changed.AddClassHandler<DataTableColumn>((x, _) => x.BuildTemplates());
        ColorProperty.Changed.AddClassHandler<DataTableColumn>((x, _) => x.BuildTemplates());
        WarnPathProperty.Changed.AddClassHandler<DataTableColumn>((x, _) => x.BuildCellTemplate());
        WarnColorProperty.Changed.AddClassHandler<DataTableColumn>((x, _) => x.BuildCellTemplate());
        StatePathProperty.Changed.AddClassHandler<DataTableColumn>((x, _) => x.BuildCellTemplate());
        IsReadOnlyProperty.Changed.AddClassHandler<DataTableColumn>((x, _) => x.BuildTemplates());
        EditOptionsProperty.Changed.AddClassHandler<DataTableColumn>((x, _) => x.BuildCellEditingTemplate());
        IsNumericProperty.Changed.AddClassHandler<DataTableColumn>((x, _) => x.BuildCellEditingTemplate());
        DigitsOnlyProperty.Changed.AddClassHandler<DataTableColumn>((x, _) => x.BuildCellEditingTemplate());
        LettersOnlyProperty.Changed.AddClassHandler<DataTableColumn>((x, _) => x.BuildCellEditingTemplate());
        AlphanumericOnlyProperty.Changed.AddClassHandler<DataTableColumn>((x, _) => x.BuildCellEditingTemplate());
        NoSpacesProperty.Changed.AddClassHandler<DataTableColumn>((x, _) => x.BuildCellEditingTemplate());
        MaxInputLengthProperty.Changed.AddClassHandler<DataTableColumn>((x, _) => x.BuildCellEditingTemplate());
        MinInputLengthProperty.Changed.AddClassHandler<DataTableColumn>((x, _) => x.BuildCellEditingTemplate());
        MaxInputValueProperty.Changed.AddClassHandler<DataTableColumn>((x, _) => x.BuildCellEditingTemplate());
        IsRequiredProperty.Changed.AddClassHandler<DataTableColumn>((x, _) => x.BuildCellEditingTemplate());
        UpperCaseProperty.Changed.AddClassHandler<DataTableColumn>((x, _) => x.BuildCellEditingTemplate());
        HeaderIconProperty.Changed.AddClassHandler<DataTableColumn>((x, _) => x.BuildHeaderTemplate());
        HeaderTooltipProperty.Changed.AddClassHandler<DataTableColumn>((x, _) => x.BuildHeaderTemplate());
        // Header is routed through OnHeaderChanged, which keeps the string and swaps in the built
        // control.
        HeaderProperty.Changed.AddClassHandler<DataTableColumn>((x, e) => x.OnHeaderChanged(e));
    }

    /// <summary>
    /// Only string values are acted on. With the flag set, the string is stored and the header
    /// rebuilt, which assigns a Border to Header; that second change arrives here as a non-string
    /// and is ignored, so the rebuild does not repeat. Example: Header = "Status" stores Status and
    /// installs a Border holding a TextBlock with that text.
    /// </summary>
    private void OnHeaderChanged(AvaloniaPropertyChangedEventArgs e)
    {
        if (e.NewValue is string headerStr && _isInitialized)
        {
            _headerText = headerStr;
            BuildHeaderTemplate();
        }
        else if (e.NewValue is string fallback && !_isInitialized)
        {
            // While the flag is cleared the string is only recorded; it shows up the next time the
            // header is built.
            _headerText = fallback;
        }
    }

    /// <summary>
    /// At this point BindingPath, HeaderIcon and the header text still hold their defaults, so
    /// BuildHeaderTemplate and BuildCellTemplate return at once and BuildCellEditingTemplate sets
    /// null; the real templates come from the change handlers as values are assigned afterwards.
    /// </summary>
    public DataTableColumn()
    {
        // Set before building so that a string header assigned from here on is rendered straight
        // away.
        _isInitialized = true;
        BuildTemplates();
    }

    /// <summary>
    /// Each builder reads the current property values on its own, so the order here only decides
    /// which template is replaced first.
    /// </summary>
    private void BuildTemplates()
    {
        BuildHeaderTemplate();
        BuildCellTemplate();
        BuildCellEditingTemplate();
    }

    private void BuildHeaderTemplate()
    {
        // The header text comes from the stored string, not from Header, which by now may already
        // be a built control.
        bool hasHeader = !string.IsNullOrEmpty(_headerText);
        var icon = HeaderIcon;
        var tooltip = HeaderTooltip;

        // With neither text nor icon nothing is built and Header keeps its current value.
        if (!hasHeader && icon is null)
            return;

        // Example: "Right" and "RIGHT" both give Right; an unknown value such as "middle" falls
        // back to Left.
        var hAlign = Alignment.ToLowerInvariant() switch
        {
            "center" => HorizontalAlignment.Center,
            "right" => HorizontalAlignment.Right,
            _ => HorizontalAlignment.Left
        };

        var colorName = Color;

        Control innerControl;
        if (icon is not null)
        {
            // Stack[Path-icon, TextBlock-tekst]; laatstgenoemde alleen bij niet-leeg tekst.
            var panel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = hAlign,
                VerticalAlignment = VerticalAlignment.Center
            };
            // Spacing is bound to the SpacingSnug resource as a dynamic resource, so it follows
            // changes to that resource.
            panel[!StackPanel.SpacingProperty] = new DynamicResourceExtension("SpacingSnug");

            var iconPath = new Avalonia.Controls.Shapes.Path
            {
                Data = icon,
                VerticalAlignment = VerticalAlignment.Center
            };
            // Icon size and tint come from these style classes rather than from values set here.
            iconPath.Classes.Add("IconSm");
            iconPath.Classes.Add("Muted");
            panel.Children.Add(iconPath);

            // Without header text only the icon goes into the panel.
            if (hasHeader)
            {
                var tb = new TextBlock
                {
                    Text = _headerText,
                    VerticalAlignment = VerticalAlignment.Center
                };
                if (!string.IsNullOrEmpty(colorName))
                {
                    var brush = new SolidColorBrush();
                    // The brush's Color is bound to the resource observable of this TextBlock, so
                    // the key resolves from the TextBlock's place in the tree and updates when the
                    // resource changes.
                    brush[!SolidColorBrush.ColorProperty] = tb.GetResourceObservable(colorName).ToBinding();
                    tb.Foreground = brush;
                }
                panel.Children.Add(tb);
            }

            innerControl = panel;
        }
        else
        {
            var tb = new TextBlock
            {
                Text = _headerText,
                HorizontalAlignment = hAlign,
                VerticalAlignment = VerticalAlignment.Center
            };
            if (!string.IsNullOrEmpty(colorName))
            {
                var brush = new SolidColorBrush();
                brush[!SolidColorBrush.ColorProperty] = tb.GetResourceObservable(colorName).ToBinding();
                tb.Foreground = brush;
            }
            innerControl = tb;
        }

        // A Transparent background, unlike a null one, is hit-tested in Avalonia, so pointer input
        // and the tooltip reach the whole stretched header area, including blank space.
        var border = new Border
        {
            Background = Avalonia.Media.Brushes.Transparent,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            Child = innerControl
        };

        if (!string.IsNullOrEmpty(tooltip))
            ToolTip.SetTip(border, tooltip);

        // The flag is cleared around the assignment so the change notification it raises does not
        // start another header rebuild.
        _isInitialized = false;
        Header = border;
        _isInitialized = true;
    }

    /// <summary>
    /// Zet een celstatus om naar een <see cref="CellState"/>. Bronveld mag al een getypte
    /// <see cref="CellState"/> zijn of een string zoals "ok"/"warning"/"error"/"info".
    /// Cultureinvariant; elke andere waarde geeft <see cref="CellState.None"/>.
    /// </summary>
    private static CellState ToCellState(object? value) => value switch
    {
        CellState cs => cs,
        string s => s.Trim().ToLowerInvariant() switch
        {
            "ok" or "success" => CellState.Ok,
            "warning" or "warn" => CellState.Warning,
            "over" or "error" => CellState.Error,
            "info" => CellState.Info,
            _ => CellState.None
        },
        _ => CellState.None
    };

    /// <summary>
    /// Of <paramref name="path"/> parseert als Avalonia-bindingpad. Bij een fout wordt een
    /// waarschuwing gelogd en wordt de binding overgeslagen in plaats van te gooien.
    /// </summary>
    private static bool IsUsableBindingPath(string path, string propertyName)
    {
        // A throwaway TextBlock with no data context is bound to the path and the subscription
        // disposed at once; only whether the Bind call throws is tested, not whether any row has
        // such a property.
        try
        {
            using ((new TextBlock()).Bind(TextBlock.TextProperty, new Avalonia.Data.Binding(path)))
            {
                return true;
            }
        }
        catch (Exception ex)
        {
            // The exception is logged with its type and message and not rethrown; callers skip the
            // binding when this returns false.
            PackageLog.Warn(LogTag, $"{propertyName} '{path}' is geen geldige binding-expressie; die binding wordt overgeslagen. {ex.GetType().Name}: {ex.Message}");
            return false;
        }
    }

    private void BuildCellTemplate()
    {
        // An empty BindingPath leaves CellTemplate as it is.
        if (string.IsNullOrEmpty(BindingPath))
            return;

        var alignment = Alignment.ToLowerInvariant() switch
        {
            "center" => HorizontalAlignment.Center,
            "right" => HorizontalAlignment.Right,
            _ => HorizontalAlignment.Left
        };

        // Values are copied into locals before the template lambda is created, so every cell built
        // from this template uses them; a later property change replaces the whole template
        // through its class handler.
        var colorName = Color;
        var warnPath = WarnPath;
        var warnColorName = WarnColor;
        var statePath = StatePath;
        var bindingPath = BindingPath;
        var nullText = NullText;

        // Bindingpaden expliciet controleren; ongeldige paden worden overgeslagen.
        var hasValueBinding = IsUsableBindingPath(bindingPath, nameof(BindingPath));
        // An unusable StatePath is cleared, which lets a usable WarnPath or Color decide the
        // foreground instead.
        if (!string.IsNullOrEmpty(statePath) && !IsUsableBindingPath(statePath, nameof(StatePath)))
            statePath = string.Empty; // geen kleurverschil; BindingPath rendert nog steeds.
        // The same applies to WarnPath; the cell then falls back to Color or to its inherited
        // foreground.
        if (!string.IsNullOrEmpty(warnPath) && !IsUsableBindingPath(warnPath, nameof(WarnPath)))
            warnPath = string.Empty;

        // The factory runs for each cell, so each cell gets its own TextBlock and its own brushes
        // bound through that TextBlock.
        CellTemplate = new FuncDataTemplate<object>((item, _) =>
        {
            var textBlock = new TextBlock
            {
                HorizontalAlignment = alignment,
                TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center
            };

            SolidColorBrush? baseBrush = null;
            // The custom Color brush is used on its own or as the normal brush in the state and
            // warn branches.
            if (!string.IsNullOrEmpty(colorName))
            {
                baseBrush = new SolidColorBrush();
                baseBrush[!SolidColorBrush.ColorProperty] = textBlock.GetResourceObservable(colorName).ToBinding();
            }

            // Precedence is StatePath, then WarnPath, then Color; with none of them the TextBlock
            // keeps its inherited foreground.
            if (!string.IsNullOrEmpty(statePath))
            {
                // Statusgebaseerde kleur: rij- of veld-status -> success/warning/error/info/rest.
                var okBrush = ResolveBrush("SuccessColor", textBlock);
                var warnBrush = ResolveBrush("WarningColor", textBlock);
                var errBrush = ResolveBrush("ErrorColor", textBlock);
                var infoBrush = ResolveBrush("InfoColor", textBlock);
                // States outside the four named ones use Color when set, otherwise the
                // ForegroundColor resource.
                var restBrush = baseBrush ?? ResolveBrush("ForegroundColor", textBlock);

                // Example: a state value of " Warn " is trimmed and lowered to "warn", giving
                // CellState.Warning and the WarningColor brush; an unknown string or null gives
                // restBrush.
                var converter = new FuncValueConverter<object?, IBrush>(v => ToCellState(v) switch
                {
                    CellState.Ok => okBrush,
                    CellState.Warning => warnBrush,
                    CellState.Error => errBrush,
                    CellState.Info => infoBrush,
                    _ => restBrush
                });
                textBlock.Bind(TextBlock.ForegroundProperty, new Avalonia.Data.Binding(statePath) { Converter = converter });
            }
            else if (!string.IsNullOrEmpty(warnPath))
            {
                var warnBrush = new SolidColorBrush();
                warnBrush[!SolidColorBrush.ColorProperty] = textBlock.GetResourceObservable(warnColorName).ToBinding();

                // Without Color, the normal brush follows the ForegroundColor resource.
                var restBrush = baseBrush ?? new SolidColorBrush();
                if (baseBrush is null)
                    restBrush[!SolidColorBrush.ColorProperty] = textBlock.GetResourceObservable("ForegroundColor").ToBinding();

                // Only a boxed boolean true selects warnBrush; false, null or the string "true"
                // all give restBrush.
                var converter = new FuncValueConverter<object?, IBrush>(v => v is true ? warnBrush : restBrush);
                textBlock.Bind(TextBlock.ForegroundProperty, new Avalonia.Data.Binding(warnPath) { Converter = converter });
            }
            else if (baseBrush is not null)
            {
                textBlock.Foreground = baseBrush;
            }

            // When BindingPath failed the check the cell is still created, coloured as above but
            // with no text.
            if (hasValueBinding)
                textBlock.Bind(TextBlock.TextProperty, new Avalonia.Data.Binding(bindingPath) { TargetNullValue = nullText });

            return textBlock;
        });

        // Makes a new brush whose Color follows the given resource key as seen from the anchor
        // TextBlock.
        static SolidColorBrush ResolveBrush(string token, TextBlock anchor)
        {
            var brush = new SolidColorBrush();
            brush[!SolidColorBrush.ColorProperty] = anchor.GetResourceObservable(token).ToBinding();
            return brush;
        }
    }

    private void BuildCellEditingTemplate()
    {
        // Setting the template to null, rather than returning, drops an editor built while the
        // column was editable or had a path.
        if (string.IsNullOrEmpty(BindingPath) || IsReadOnly)
        {
            CellEditingTemplate = null;
            return;
        }

        // Controleer het bindingpad voordat een bewerkbaar control wordt gebouwd (zie IsUsableBindingPath).
        if (!IsUsableBindingPath(BindingPath, nameof(BindingPath)))
        {
            // An unusable path also clears the editing template instead of producing editors bound
            // to that path.
            CellEditingTemplate = null;
            return;
        }

        // For the editor control, left alignment becomes Stretch so it fills the cell width;
        // contentAlignment keeps Left for the text inside the TextBox.
        var alignment = Alignment.ToLowerInvariant() switch
        {
            "center" => HorizontalAlignment.Center,
            "right" => HorizontalAlignment.Right,
            _ => HorizontalAlignment.Stretch
        };

        var contentAlignment = Alignment.ToLowerInvariant() switch
        {
            "center" => HorizontalAlignment.Center,
            "right" => HorizontalAlignment.Right,
            _ => HorizontalAlignment.Left
        };

        // Editor choice: IsNumeric first, then a non-null EditOptions, otherwise a masked TextBox.
        var editOptions = EditOptions;
        if (IsNumeric)
        {
            // Captured at build time; with int.MaxValue no Maximum is set and the NumericUpDown
            // keeps its own.
            var numericMax = MaxInputValue;
            CellEditingTemplate = new FuncDataTemplate<object>((item, _) =>
            {
                var numericUpDown = new NumericUpDown
                {
                    HorizontalAlignment = alignment,
                    VerticalAlignment = VerticalAlignment.Center,
                    ShowButtonSpinner = true
                };
                if (numericMax != int.MaxValue)
                    numericUpDown.Maximum = numericMax;
                // BindingPath is read inside the lambda, so each cell uses the value current when
                // it is created; the ComboBox and TextBox bindings below do the same.
                numericUpDown.Bind(NumericUpDown.ValueProperty,
                    new Avalonia.Data.Binding(BindingPath) { Mode = BindingMode.TwoWay });
                return numericUpDown;
            });
        }
        else if (editOptions is not null)
        {
            CellEditingTemplate = new FuncDataTemplate<object>((item, _) =>
            {
                var comboBox = new ComboBox
                {
                    HorizontalAlignment = alignment,
                    VerticalAlignment = VerticalAlignment.Center,
                    ItemsSource = editOptions
                };
                ItemsSort.SetRule(comboBox, string.Empty);
                // Two-way on SelectedItem, so picking an option writes that string back to the row
                // property.
                comboBox.Bind(SelectingItemsControl.SelectedItemProperty,
                    new Avalonia.Data.Binding(BindingPath) { Mode = BindingMode.TwoWay });
                return comboBox;
            });
        }
        else
        {
            // Mask settings are captured now; a later change takes effect through the rebuild its
            // class handler triggers.
            var digitsOnly = DigitsOnly;
            var lettersOnly = LettersOnly;
            var alphanumericOnly = AlphanumericOnly;
            var noSpaces = NoSpaces;
            var maxLen = MaxInputLength;
            var minLen = MinInputLength;
            var maxVal = MaxInputValue;
            var isRequired = IsRequired;
            var upperCase = UpperCase;

            CellEditingTemplate = new FuncDataTemplate<object>((item, _) =>
            {
                var textBox = new TextBox
                {
                    HorizontalAlignment = alignment,
                    VerticalAlignment = VerticalAlignment.Center,
                    HorizontalContentAlignment = contentAlignment
                };
                // With UpdateSourceTrigger.Explicit, typing does not write to the row; the source
                // changes only when this binding is updated explicitly.
                var bind = new Avalonia.Data.Binding(BindingPath)
                {
                    Mode = BindingMode.TwoWay,
                    UpdateSourceTrigger = UpdateSourceTrigger.Explicit
                };
                // The converter sits on the two-way binding between the row value and the text.
                if (digitsOnly)
                    bind.Converter = SafeNumericStringConverter.Instance;
                textBox.Bind(TextBox.TextProperty, bind);

                // Each rule is attached only when set, and the limits skip their default values.
                // Example: MaxInputLength 10 and MinInputLength 2 attach a maximum of 10 and a
                // minimum of 2, while int.MaxValue and 0 attach neither.
                if (digitsOnly)
                    InputMask.SetDigitsOnly(textBox, true);
                if (lettersOnly)
                    InputMask.SetLettersOnly(textBox, true);
                if (alphanumericOnly)
                    InputMask.SetAlphanumericOnly(textBox, true);
                if (noSpaces)
                    InputMask.SetNoSpaces(textBox, true);
                if (maxLen != int.MaxValue)
                    InputMask.SetMaxLength(textBox, maxLen);
                if (minLen > 0)
                    InputMask.SetMinLength(textBox, minLen);
                if (maxVal != int.MaxValue)
                    InputMask.SetMaxValue(textBox, maxVal);
                if (isRequired)
                    InputMask.SetIsRequired(textBox, true);
                if (upperCase)
                    InputMask.SetUpperCase(textBox, true);

                // Each time the editor enters the visual tree its text is fully selected, so
                // typing replaces the current value rather than appending to it.
                textBox.AttachedToVisualTree += (_, _) => textBox.SelectAll();

                return textBox;
            });
        }
    }
}
