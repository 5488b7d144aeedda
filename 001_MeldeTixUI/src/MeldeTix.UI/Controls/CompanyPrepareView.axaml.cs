/*
 * Binds a CompanyPrepareRules object to two radio buttons, a numeric box and two combo boxes,
 * writing each user edit straight into that object and then raising Changed. Load keeps a
 * reference to the rules and fills the controls while a flag holds writes back. Every handler goes
 * through Write, which drops the edit while loading, before any rules are loaded, or when its
 * guard is false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using MeldeTix.UI.Core;

#nullable enable

namespace MeldeTix.UI.Controls;

/// <summary>Rules for the numbering direction and the power margin kept free per PDU.</summary>
public partial class CompanyPrepareView : UserControl
{
    /// <summary>
    /// Load picks entries here by value with First, so a unit missing from this list would make
    /// Load throw.
    /// </summary>
    private static readonly IReadOnlyList<CompanyLayoutOption<CompanyPowerMarginUnit>> UnitOptions =
    [
        new CompanyLayoutOption<CompanyPowerMarginUnit>(CompanyPowerMarginUnit.Percent, "%"),
        new CompanyLayoutOption<CompanyPowerMarginUnit>(CompanyPowerMarginUnit.Amps, "A"),
    ];

    private static readonly IReadOnlyList<CompanyLayoutOption<CompanyPowerMarginScope>> ScopeOptions =
    [
        new CompanyLayoutOption<CompanyPowerMarginScope>(CompanyPowerMarginScope.PerPhase, "Per phase"),
        new CompanyLayoutOption<CompanyPowerMarginScope>(CompanyPowerMarginScope.PerGroup, "Per group"),
    ];

    private CompanyPrepareRules? _rules;
    private bool _loading;

    /// <summary>Raised when the user changes a rule.</summary>
    public event Action? Changed;

    public CompanyPrepareView()
    {
        InitializeComponent();

        MarginUnitBox.ItemsSource = UnitOptions;
        MarginScopeBox.ItemsSource = ScopeOptions;

        // Both radios share one handler, which reads only AroundRadio, so any state without Around
        // checked writes FromFrontOfHouse.
        FromFohRadio.PropertyChanged += (_, e) =>
        {
            if (e.Property.Name == nameof(RadioButton.IsChecked))
            {
                OnViewDirection();
            }
        };
        AroundRadio.PropertyChanged += (_, e) =>
        {
            if (e.Property.Name == nameof(RadioButton.IsChecked))
            {
                OnViewDirection();
            }
        };
        MarginBox.PropertyChanged += (_, e) =>
        {
            if (e.Property.Name == nameof(NumericUpDown.Value))
            {
                // A cleared box gives a null Value, which is written as 0.
                Write(r => r.PowerMargin.Value = (double)(MarginBox.Value ?? 0));
            }
        };
        // The second argument skips the write when the selection is cleared, so the cast on a null
        // item never runs.
        MarginUnitBox.SelectionChanged += (_, _) => Write(r => r.PowerMargin.Unit = ((CompanyLayoutOption<CompanyPowerMarginUnit>)MarginUnitBox.SelectedItem!).Value,
            MarginUnitBox.SelectedItem is not null);
        MarginScopeBox.SelectionChanged += (_, _) => Write(r => r.PowerMargin.Scope = ((CompanyLayoutOption<CompanyPowerMarginScope>)MarginScopeBox.SelectedItem!).Value,
            MarginScopeBox.SelectedItem is not null);
    }

    /// <summary>Shows the rules without raising their change events.</summary>
    public void Load(CompanyPrepareRules rules)
    {
        _rules = rules;
        // Setting the controls fires their handlers; the flag makes Write ignore them, and finally
        // clears it even if First throws.
        _loading = true;
        try
        {
            FromFohRadio.IsChecked = rules.ViewDirection == CompanyViewDirection.FromFrontOfHouse;
            AroundRadio.IsChecked = rules.ViewDirection == CompanyViewDirection.AroundCenter;
            MarginBox.Value = (decimal)rules.PowerMargin.Value;
            MarginUnitBox.SelectedItem = UnitOptions.First(o => o.Value == rules.PowerMargin.Unit);
            MarginScopeBox.SelectedItem = ScopeOptions.First(o => o.Value == rules.PowerMargin.Scope);
        }
        finally
        {
            _loading = false;
        }
    }

    private void Write(Action<CompanyPrepareRules> change, bool when = true)
    {
        if (_loading || _rules is null || !when)
        {
            return;
        }
        change(_rules);
        Changed?.Invoke();
    }

    private void OnViewDirection() => Write(r => r.ViewDirection =
        AroundRadio.IsChecked == true ? CompanyViewDirection.AroundCenter : CompanyViewDirection.FromFrontOfHouse);
}
