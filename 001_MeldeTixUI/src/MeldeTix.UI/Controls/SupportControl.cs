/*
 * Shows this panel only when crash reporting is initialized, and shows a badge with the key
 * shortcut whose description is exactly "Report a bug", if one is registered.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using MeldeTix.UI.Helpers;
using MeldeTix.UI.Interactions;
using MeldeTix.UI.Tracking;
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace MeldeTix.UI.Controls;

public partial class SupportControl : UserControl
{
    public SupportControl()
    {
        InitializeComponent();
        UnsavedChanges.SetIgnore(this, true);
        // Visibility and badge text are read when the control loads, not when it is constructed.
        Loaded += (_, _) => Load();
    }

    private void Load()
    {
        IsVisible = CrashReporter.IsInitialized;

        // Matching is by exact description text, and the first match wins.
        ShortcutDefinition? bugReport = ShortcutService.Instance.All.FirstOrDefault(d => d.Description == "Report a bug");
        ShortcutBadge.IsVisible = bugReport is not null;

        if (bugReport is not null)
        {
            ShortcutBadge.Text = bugReport.DisplayText;
        }
    }

}
