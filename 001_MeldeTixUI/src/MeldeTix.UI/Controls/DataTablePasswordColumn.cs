/*
 * Supplies a private TextBox subclass for the column that keeps stock TextBox styling but reports
 * a custom automation peer.
 */
using System;
using System.Runtime;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Automation.Peers;
using Avalonia.Controls;
using Avalonia.Controls.Metadata;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform;

namespace MeldeTix.UI.Controls;

public partial class DataTablePasswordColumn : DataTableColumn
{
    private sealed class PasswordEditBox : TextBox
    {
        /// <summary>
        /// Without this override the subclass's own type becomes its style key, so TextBox themes
        /// would not apply.
        /// </summary>
        protected override Type StyleKeyOverride => typeof(TextBox);

        protected override AutomationPeer OnCreateAutomationPeer()
        {
            return new PasswordEditBoxAutomationPeer(this);
        }
    }
}
