using Avalonia;
using Avalonia.Controls.Templates;

namespace MeldeTix.UI.Controls;

/// <summary>
/// A column definition for ListBox template rendering.
/// </summary>
public class ListBoxColumn : AvaloniaObject
{
    /// <summary>Column header text.</summary>
    public static readonly StyledProperty<string> HeaderProperty =
        AvaloniaProperty.Register<ListBoxColumn, string>(nameof(Header), string.Empty);

    /// <summary>Binding path on the item model for this column's cell value.</summary>
    public static readonly StyledProperty<string> BindingPathProperty =
        AvaloniaProperty.Register<ListBoxColumn, string>(nameof(BindingPath), string.Empty);

    /// <summary>Column width: "*" for fill, "Auto", or a fixed pixel value like "120".</summary>
    public static readonly StyledProperty<string> WidthProperty =
        AvaloniaProperty.Register<ListBoxColumn, string>(nameof(Width), "*");

    /// <summary>Text alignment within the column: "Left", "Center", "Right".</summary>
    public static readonly StyledProperty<string> AlignmentProperty =
        AvaloniaProperty.Register<ListBoxColumn, string>(nameof(Alignment), "Left");

    /// <summary>Optional hex color path on the item model (e.g. "IconColor"). Falls back to theme default.</summary>
    public static readonly StyledProperty<string> ColorProperty =
        AvaloniaProperty.Register<ListBoxColumn, string>(nameof(Color), string.Empty);

    /// <summary>When true, render the cell value as a compact badge ("{value}x" format).</summary>
    public static readonly StyledProperty<bool> RenderAsBadgeProperty =
        AvaloniaProperty.Register<ListBoxColumn, bool>(nameof(RenderAsBadge), false);

    /// <summary>Optional secondary binding path appended after the primary value (e.g. time suffix).</summary>
    public static readonly StyledProperty<string> SubBindingPathProperty =
        AvaloniaProperty.Register<ListBoxColumn, string>(nameof(SubBindingPath), string.Empty);

    /// <summary>
    /// Column type determines how cells render: Text, Badge, Truncation, Select, TextBox.
    /// For Select columns, set OptionsBinding to the list of options path and SelectedBinding
    /// to the selected-value path on the item. Leave ComboBox options unset for TextBox columns.
    /// </summary>
    public static readonly StyledProperty<ListBoxColumnType> ColumnTypeProperty =
        AvaloniaProperty.Register<ListBoxColumn, ListBoxColumnType>(nameof(ColumnType), ListBoxColumnType.Text);

    /// <summary>Optional property path on the item model for Select column options list (IList&lt;string&gt;).</summary>
    public static readonly StyledProperty<string> OptionsBindingProperty =
        AvaloniaProperty.Register<ListBoxColumn, string>(nameof(OptionsBinding), string.Empty);

    /// <summary>Optional property path on the item model for the currently-selected value in a Select column.</summary>
    public static readonly StyledProperty<string> SelectedBindingProperty =
        AvaloniaProperty.Register<ListBoxColumn, string>(nameof(SelectedBinding), string.Empty);

    /// <summary>
    /// Optional custom cell template. When set, overrides the default ColumnType-based rendering.
    /// </summary>
    public static readonly StyledProperty<IDataTemplate?> CellTemplateProperty =
        AvaloniaProperty.Register<ListBoxColumn, IDataTemplate?>(nameof(CellTemplate));

    /// <summary>
    /// Unset string properties on this type are empty strings rather than null.
    /// </summary>
    public string Header
    {
        get => GetValue(HeaderProperty);
        set => SetValue(HeaderProperty, value);
    }

    public string BindingPath
    {
        get => GetValue(BindingPathProperty);
        set => SetValue(BindingPathProperty, value);
    }

    /// <summary>
    /// Defaults to "*", so a column with no width fills the remaining space.
    /// </summary>
    public string Width
    {
        get => GetValue(WidthProperty);
        set => SetValue(WidthProperty, value);
    }

    public string Alignment
    {
        get => GetValue(AlignmentProperty);
        set => SetValue(AlignmentProperty, value);
    }

    /// <summary>
    /// An empty string means no colour is configured.
    /// </summary>
    public string Color
    {
        get => GetValue(ColorProperty);
        set => SetValue(ColorProperty, value);
    }

    public bool RenderAsBadge
    {
        get => GetValue(RenderAsBadgeProperty);
        set => SetValue(RenderAsBadgeProperty, value);
    }

    public string SubBindingPath
    {
        get => GetValue(SubBindingPathProperty);
        set => SetValue(SubBindingPathProperty, value);
    }

    /// <summary>
    /// Defaults to Text.
    /// </summary>
    public ListBoxColumnType ColumnType
    {
        get => GetValue(ColumnTypeProperty);
        set => SetValue(ColumnTypeProperty, value);
    }

    public string OptionsBinding
    {
        get => GetValue(OptionsBindingProperty);
        set => SetValue(OptionsBindingProperty, value);
    }

    public string SelectedBinding
    {
        get => GetValue(SelectedBindingProperty);
        set => SetValue(SelectedBindingProperty, value);
    }

    /// <summary>Custom cell template. Takes precedence over ColumnType-based rendering when set.</summary>
    public IDataTemplate? CellTemplate
    {
        get => GetValue(CellTemplateProperty);
        set => SetValue(CellTemplateProperty, value);
    }
}

/// <summary>
/// Column type determines how a cell value is rendered in a ListBox.
/// </summary>
public enum ListBoxColumnType
{
    /// <summary>Plain text display (default).</summary>
    Text,
    /// <summary>Compact monospace badge with quantity format ("{value}x").</summary>
    Badge,
    /// <summary>Truncated text with full-text tooltip, monospace. OptionsBinding path points to the full text.</summary>
    Truncation,
    /// <summary>Editable ComboBox with options from OptionsBinding and selected value from SelectedBinding.</summary>
    Select,
    /// <summary>Editable TextBox bound to the item's text value via SelectedBinding on double-click.</summary>
    TextBox
}
