using System;
using System.Collections.Generic;
using System.Linq;
using MeldeTix.UI.Core;

namespace MeldeTix.UI.Controls;

/// <summary>The label editor's rule table, bound to a <see cref="CompanyLabelRule"/>.
/// A field becomes either a fixture type ("the fixture is one of the styles...") or a free
/// value ("the fixture model ... is 44") with an operator ("is" / "from - to"); a range has no
/// fixture-type field. The value and the field are wired separately: a combo's selection is
/// one-way, so switching field calls every property that depends on it.</summary>
public sealed class CompanyLabelRuleRow : CompanyLabelsRowBase
{
    private readonly System.Action _changed;
    private readonly IReadOnlyList<CompanyLabelLegend> _legends;
    private readonly IReadOnlyList<CompanyFixtureType> _types;

    public CompanyLabelRuleRow(CompanyLabelRule rule, IReadOnlyList<CompanyLabelLegend> legends,
                               IReadOnlyList<CompanyFixtureType> types, System.Action changed)
    {
        Rule = rule;
        _legends = legends;
        _types = types;
        _changed = changed;
    }

    public CompanyLabelRule Rule { get; }

    private readonly IReadOnlyList<CompanyLayoutOption<string>> _fieldOptions = [.. LabelFieldKeys.RuleFields.Select(k =>
        new CompanyLayoutOption<string>(k, LabelFieldKeys.DisplayName(k)))];

    public IReadOnlyList<CompanyLayoutOption<string>> Fields => _fieldOptions;

    /// <summary>The operators offered for the selected field: a fixture-type field only picks
    /// "is" (each style applies separately).</summary>
    public IReadOnlyList<CompanyLayoutOption<CompanyLabelRuleOp>> Ops =>
        IsTypeField ? [.. OpOptions.Take(1)] : OpOptions;

    public bool IsTypeField => Rule.Field == "Model";
    public bool IsTextValue => !IsTypeField && !IsRange;

    /// <summary>The styles to offer, including the rule's current one when it's no longer in
    /// the list (a renamed/deleted type): the combo needs the selection to be one of its items.</summary>
    public IReadOnlyList<CompanyFixtureType> Types
    {
        get
        {
            var current = TypeValue;
            return current == null || _types.Contains(current) ? _types : [.. _types, current];
        }
    }

    public CompanyFixtureType TypeValue
    {
        get => CompanyLabelsView.TypeFor(Rule.Value, _types);
        set
        {
            if (value == null || Rule.Value == value.Key) return;
            Rule.Value = value.Key;
            Raise();
            _changed();
        }
    }

    public IReadOnlyList<CompanyLabelLegend> Legends => _legends;

    public CompanyLayoutOption<string> Field
    {
        get => _fieldOptions.FirstOrDefault(o => o.Value == Rule.Field);
        set
        {
            if (value == null || Rule.Field == value.Value) return;
            var wasTypeField = IsTypeField;
            Rule.Field = value.Value;
            // A fixture-type rule picks a style, a free-value rule types a value: switching
            // between the two clears the other's value, otherwise the rule stays half-filled.
            if (wasTypeField != IsTypeField) Rule.Value = null;
            if (IsTypeField) Rule.Op = CompanyLabelRuleOp.Is;  // a style is always an exact pick
            RaiseAll();
            _changed();
        }
    }

    public CompanyLayoutOption<CompanyLabelRuleOp> Op
    {
        get => OpOptions.First(o => o.Value == Rule.Op);
        set
        {
            if (value == null || Rule.Op == value.Value) return;
            Rule.Op = value.Value;
            RaiseAll();
            _changed();
        }
    }

    public bool IsRange => Rule.Op == CompanyLabelRuleOp.Range;

    public string Value
    {
        get => Rule.Value ?? string.Empty;
        set
        {
            if (Rule.Value == value) return;
            Rule.Value = value;
            Raise();
            _changed();
        }
    }

    public string From
    {
        get => Rule.From ?? string.Empty;
        set
        {
            if (Rule.From == value) return;
            Rule.From = value;
            Raise();
            _changed();
        }
    }

    public string To
    {
        get => Rule.To ?? string.Empty;
        set
        {
            if (Rule.To == value) return;
            Rule.To = value;
            Raise();
            _changed();
        }
    }

    public CompanyLabelLegend Legend
    {
        get => _legends.FirstOrDefault(l => l.Id == Rule.LegendId);
        set
        {
            if (value == null || Rule.LegendId == value.Id) return;
            Rule.LegendId = value.Id;
            Raise();
            _changed();
        }
    }

    public static IReadOnlyList<CompanyLayoutOption<CompanyLabelRuleOp>> OpOptions { get; } =
    [
        new(CompanyLabelRuleOp.Is, "is"),
        new(CompanyLabelRuleOp.Range, "from - to"),
    ];
}
