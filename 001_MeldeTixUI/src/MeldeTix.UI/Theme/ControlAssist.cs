using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Layout;
using Avalonia.VisualTree;

namespace MeldeTix.UI.Theme;

/// <summary>
/// Field and button helpers that work on the standard controls:
/// on a <see cref="TextBox"/>, <c>Label</c> shows above the box, <c>Hint</c> below it, <c>Height</c> sets the
/// height of the box itself and <c>ShowProgress</c> runs a thin busy bar under it; on a button (any
/// <see cref="ContentControl"/> with text content), <c>Icon</c> shows before the text and <c>ShowProgress</c>
/// a busy bar in its place. On other controls the hint is the tooltip.
/// </summary>
public static class ControlAssist
{
    public static readonly AttachedProperty<string?> HintProperty =
        AvaloniaProperty.RegisterAttached<Control, string?>("Hint", typeof(ControlAssist));

    public static readonly AttachedProperty<string?> LabelProperty =
        AvaloniaProperty.RegisterAttached<Control, string?>("Label", typeof(ControlAssist));

    public static readonly AttachedProperty<Control?> IconProperty =
        AvaloniaProperty.RegisterAttached<Control, Control?>("Icon", typeof(ControlAssist));

    /// <summary>Height of the input part of a field (NaN: its own size).</summary>
    public static readonly AttachedProperty<double> HeightProperty =
        AvaloniaProperty.RegisterAttached<Control, double>("Height", typeof(ControlAssist), double.NaN);

    public static readonly AttachedProperty<bool> ShowProgressProperty =
        AvaloniaProperty.RegisterAttached<Control, bool>("ShowProgress", typeof(ControlAssist));

    // The label/hint/progress parts placed into a TextBox's template.
    private static readonly AttachedProperty<FieldParts?> PartsProperty =
        AvaloniaProperty.RegisterAttached<Control, FieldParts?>("Parts", typeof(ControlAssist));

    public static string? GetHint(Control element) => element.GetValue(HintProperty);
    public static void SetHint(Control element, string? value) => element.SetValue(HintProperty, value);
    public static string? GetLabel(Control element) => element.GetValue(LabelProperty);
    public static void SetLabel(Control element, string? value) => element.SetValue(LabelProperty, value);
    public static Control? GetIcon(Control element) => element.GetValue(IconProperty);
    public static void SetIcon(Control element, Control? value) => element.SetValue(IconProperty, value);
    public static double GetHeight(Control element) => element.GetValue(HeightProperty);
    public static void SetHeight(Control element, double value) => element.SetValue(HeightProperty, value);
    public static bool GetShowProgress(Control element) => element.GetValue(ShowProgressProperty);
    public static void SetShowProgress(Control element, bool value) => element.SetValue(ShowProgressProperty, value);

    static ControlAssist()
    {
        // On a TextBox the hint goes into the field under the box; on every other control, buttons
        // included, it becomes the tooltip.
        HintProperty.Changed.AddClassHandler<Control>((c, _) =>
        {
            if (c is TextBox box)
                UpdateField(box);
            else
                ToolTip.SetTip(c, GetHint(c));
        });
        LabelProperty.Changed.AddClassHandler<Control>((c, _) => Update(c));
        HeightProperty.Changed.AddClassHandler<Control>((c, _) => Update(c));
        ShowProgressProperty.Changed.AddClassHandler<Control>((c, _) => Update(c));
        IconProperty.Changed.AddClassHandler<Control>((c, _) => Update(c));
        // Re-running on TemplateApplied builds the field parts once the template exists, and
        // rebuilds them when a new template replaces the old root.
        TemplatedControl.TemplateAppliedEvent.AddClassHandler<TextBox>((c, _) => Update(c));
    }

    private static void Update(Control control)
    {
        switch (control)
        {
            case TextBox box:
                UpdateField(box);
                break;
            // Any other ContentControl is treated as a button, while a TextBox is handled as a
            // field.
            case ContentControl button:
                UpdateButton(button);
                break;
        }
    }

    private sealed record FieldParts(ContentControl Root, Control Box, TextBlock Label, TextBlock Hint, ProgressBar Progress);

    // The TextBox template's root holds the box as its content; the box moves into a DockPanel
    // between the label and the hint. Until the template is there, this waits for TemplateApplied.
    private static void UpdateField(TextBox box)
    {
        var label = GetLabel(box);
        var hint = GetHint(box);
        var parts = box.GetValue(PartsProperty);
        // Parts are rebuilt when none exist yet, or when the template root is no longer the one
        // they were inserted into.
        if (parts is null || !ReferenceEquals(box.GetVisualChildren().FirstOrDefault(), parts.Root))
        {
            // With no label, hint, height or progress set, the template is left as it is.
            if (string.IsNullOrEmpty(label) && string.IsNullOrEmpty(hint) && double.IsNaN(GetHeight(box)) && !GetShowProgress(box))
                return;
            // The template is not applied yet, or its root does not hold a control;
            // TemplateApplied will call back here.
            if (box.GetVisualChildren().FirstOrDefault() is not ContentControl { Content: Control inner } root)
                return;
            parts = new FieldParts(root, inner,
                new TextBlock { Classes = { "Caption" }, Margin = new Thickness(0, 0, 0, 4) },
                new TextBlock { Classes = { "Caption", "Muted" }, TextWrapping = Avalonia.Media.TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) },
                new ProgressBar { IsIndeterminate = true, MinWidth = 0, MinHeight = 2, Height = 2 });
            // The box is taken out of the root first, since a control can have only one parent
            // before it joins the DockPanel.
            root.Content = null;
            DockPanel.SetDock(parts.Label, Dock.Top);
            DockPanel.SetDock(parts.Hint, Dock.Bottom);
            DockPanel.SetDock(parts.Progress, Dock.Bottom);
            // Docked in order, so Hint takes the bottom edge and Progress sits above it, right
            // under the box; the last child, the box, fills what is left.
            root.Content = new DockPanel { Children = { parts.Label, parts.Hint, parts.Progress, inner } };
            box.SetValue(PartsProperty, parts);
        }

        parts.Label.Text = label;
        parts.Label.IsVisible = !string.IsNullOrEmpty(label);
        parts.Hint.Text = hint;
        parts.Hint.IsVisible = !string.IsNullOrEmpty(hint);
        parts.Progress.IsVisible = GetShowProgress(box);
        // Setting NaN gives the box back its own size.
        parts.Box.Height = GetHeight(box);
    }

    private static void UpdateButton(ContentControl button)
    {
        // A ContentTemplate set by someone else is left alone; only a null template or one of
        // these is replaced.
        if (button.ContentTemplate is not (null or IconContentTemplate))
            return;
        var icon = GetIcon(button);
        var busy = GetShowProgress(button);
        // Null restores the default presentation when there is neither an icon nor a busy bar.
        button.ContentTemplate = icon is null && !busy ? null : new IconContentTemplate(icon, busy);
    }

    // Icon (or busy bar) before the button's text. A new instance per change makes the presenter rebuild.
    private sealed class IconContentTemplate(Control? icon, bool busy) : IDataTemplate
    {
        public Control Build(object? content)
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
            // The busy bar takes the icon's place while busy; the icon is not shown then.
            if (busy)
            {
                row.Children.Add(new ProgressBar { IsIndeterminate = true, MinWidth = 0, Width = 16, VerticalAlignment = VerticalAlignment.Center });
            }
            else if (icon is not null)
            {
                (icon.Parent as Panel)?.Children.Remove(icon);
                // The icon is first removed from the row of an earlier build, since a control can
                // have only one parent.
                row.Children.Add(icon);
            }
            if (content is not null)
                row.Children.Add(new TextBlock { Text = content.ToString(), VerticalAlignment = VerticalAlignment.Center });
            return row;
        }

        /// <summary>
        /// Matches any content, so the template applies whatever the button holds.
        /// </summary>
        public bool Match(object? data) => true;
    }
}
