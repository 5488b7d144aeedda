using System;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using MeldeTix.UI.Core;

namespace MeldeTix.UI.Controls;

/// <summary>The company's field naming table. Every FIXTURE field has exactly one default name across
/// all apps; here a user can give a field their own name, shown on every app for projects of this
/// company. Blank = the default name.</summary>
public partial class CompanyFieldNamesView : UserControl
{
    public CompanyFieldNamesView()
    {
        InitializeComponent();
    }

    /// <summary>Fires after any edit.</summary>
    public event Action? Changed;

    /// <summary>
    /// Builds one row per fixture field on every call. The lambda reads Changed only when an edit
    /// fires, so handlers added after Load still run.
    /// </summary>
    public void Load(CompanyFieldMap map)
        => FieldList.ItemsSource = FixtureFields.All
            .Select(f => new CompanyFixtureFieldRow(map, f, () => Changed?.Invoke())).ToList();
}
