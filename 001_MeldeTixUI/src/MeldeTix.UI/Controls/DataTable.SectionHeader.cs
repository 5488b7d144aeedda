using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Runtime;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Metadata;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;

namespace MeldeTix.UI.Controls;

/// <summary>
/// Obsolete: gebruik <see cref="DataView"/>. Deze class blijft bestaan
/// als de lower-level engine waar DataView intern op gebouwd is, maar
/// nieuwe schermen zouden hem direct niet moeten gebruiken.
/// </summary>
public partial class DataTable : TemplatedControl, ISectionHeaderToolbarProvider
{
    /// <summary>
    /// Exposes the grid area as the section-header toolbar content. This is null while _gridArea is
    /// unset or is not a Control.
    /// </summary>
    public Control? SectionHeaderToolbarContent => _gridArea as Control;
}
