/*
 * Bindable row models for a company label editor that write each edit straight into the wrapped
 * field map, legend or label row. After an edit they notify bindings through
 * INotifyPropertyChanged and then call a callback supplied by the owner. Changing a label row's
 * field list rebuilds its pill collection before that callback runs, so the owner sees the updated
 * pills. Swatches are immutable records that turn a hex string into a brush.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Avalonia.Media;
using MeldeTix.UI.Core;

namespace MeldeTix.UI.Controls;

/// <summary>
/// Een veld van een armatuur als rij. De naam van een eigen veld is te wijzigen.
/// </summary>
public sealed class CompanyFixtureFieldRow : CompanyLabelsRowBase
{
    /// <summary>
    /// Reads and writes of user field names both go through this shared map, so other views of the
    /// same map see renames.
    /// </summary>
    private readonly CompanyFieldMap _map;
    /// <summary>
    /// Called after each rename that actually changes the name, so the owner learns of the edit.
    /// </summary>
    private readonly Action _changed;
    public CompanyFixtureFieldRow(CompanyFieldMap map, FixtureField field, Action changed)
    {
        _map = map;
        Field = field;
        _changed = changed;
    }

    public FixtureField Field { get; }
    public string DefaultName => Field.DefaultName;
    public bool IsUserField => Field.IsUserField;

    /// <summary>
    /// Only meaningful for user fields; Name uses it only after checking IsUserField.
    /// </summary>
    int Number => FixtureFields.UserFieldNumber(Field.Key);

    public string Name
    {
        // Built-in fields show their default name. A user field with no stored name shows an empty
        // string rather than null.
        get => IsUserField ? _map.UserFieldName(Number) ?? string.Empty : Field.DefaultName;
        set
        {
            // Writes to built-in fields are ignored. The comparison uses the trimmed value, so if
            // the current name is "Zone", a value of " Zone " writes nothing and raises no events.
            // The untrimmed value is what reaches SetUserFieldName.
            if (!IsUserField || Name == (value?.Trim() ?? string.Empty)) return;
            _map.SetUserFieldName(Number, value);
            // With no argument, CallerMemberName makes this raise "Name".
            Raise();
            _changed();
        }
    }
}

/// <summary>Een kleur uit de palet-vensterkeuze.</summary>
public sealed record CompanySwatch(string Hex, string Label, bool IsSelected)
{
    /// <summary>
    /// The brush is built once from Hex when the record is constructed.
    /// </summary>
    public IBrush Brush { get; } = new SolidColorBrush(Color.Parse(Hex));
}

/// <summary>
/// Basis voor rijen die hun wijzigingen melden.
/// </summary>
public abstract class CompanyLabelsRowBase : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;
    protected void Raise([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    /// <summary>
    /// An empty property name tells bindings that every property may have changed, so they re-read
    /// all of them.
    /// </summary>
    protected void RaiseAll() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
}

public sealed class CompanyLegendRow : CompanyLabelsRowBase
{
    /// <summary>
    /// Evaluated on every read of UsedBy, so the text is only re-read when bindings are told to,
    /// which Refresh does.
    /// </summary>
    private readonly Func<CompanyLabelLegend, string> _usedBy;
    public CompanyLegendRow(CompanyLabelLegend legend, Func<CompanyLabelLegend, string> usedBy)
    {
        Legend = legend;
        _usedBy = usedBy;
    }

    public CompanyLabelLegend Legend { get; }
    public string Name => Legend.DisplayName;
    /// <summary>
    /// An empty legend shows a fixed placeholder instead of an empty field list.
    /// </summary>
    public string Fields => Legend.IsEmpty ? "No fields, draws the standard" : Legend.FieldsText;
    public string UsedBy => _usedBy(Legend);
    public void Refresh() => RaiseAll();
}

/// <summary>Een veldpil in de stapel van een rij.</summary>
public sealed class CompanyLegendPill
{
    public CompanyLegendPill(CompanyLegendRowItem owner, string key)
    {
        Owner = owner;
        Key = key;
    }

    public CompanyLegendRowItem Owner { get; }
    public string Key { get; }
    public string Name => LabelFieldKeys.DisplayName(Key);
}

/// <summary>Een rij in de bewerktafel.</summary>
public sealed class CompanyLegendRowItem : CompanyLabelsRowBase
{
    private readonly Action<CompanyLegendRowItem> _changed;
    /// <summary>
    /// Mirrors Row.Fields one pill per key and is rebuilt wholesale by RebuildPills after each
    /// change.
    /// </summary>
    public ObservableCollection<CompanyLegendPill> Pills { get; } = new();

    public CompanyLegendRowItem(CompanyLabelRow row, Action<CompanyLegendRowItem> changed)
    {
        Row = row;
        _changed = changed;
        RebuildPills();
    }

    public CompanyLabelRow Row { get; }

    /// <summary>
    /// Shared option lists let the getters find the option that matches the row's stored value; the
    /// instance properties below expose them for binding.
    /// </summary>
    public static IReadOnlyList<CompanyLayoutOption<LabelFieldSize>> SizeOptions { get; } = new[]
    {
        new CompanyLayoutOption<LabelFieldSize>(LabelFieldSize.Large, "Large"),
        new CompanyLayoutOption<LabelFieldSize>(LabelFieldSize.Normal, "Normal"),
        new CompanyLayoutOption<LabelFieldSize>(LabelFieldSize.Small, "Small"),
    };
    public static IReadOnlyList<CompanyLayoutOption<string>> SeparatorOptions { get; } =
        LabelSeparators.All.Select(s => new CompanyLayoutOption<string>(s.Value, s.Display)).ToList();

    public IReadOnlyList<CompanyLayoutOption<LabelFieldSize>> Sizes => SizeOptions;
    public IReadOnlyList<CompanyLayoutOption<string>> Separators => SeparatorOptions;

    public bool HasSeveral => Row.Fields.Count > 1;

    public string Title => Row.Fields.Count == 0 ? "Empty row" : Row.FieldsText;

    public CompanyLayoutOption<LabelFieldSize> Size
    {
        // Row.Size must be Large, Normal or Small, because First throws when no option matches.
        get => SizeOptions.First(o => o.Value == Row.Size);
        set
        {
            if (value is null || Row.Size == value.Value) return;
            Row.Size = value.Value;
            Raise();
            _changed(this);
        }
    }

    public CompanyLayoutOption<string> Separator
    {
        // An unknown separator displays as the first option without changing Row.Separator.
        get => SeparatorOptions.FirstOrDefault(o => o.Value == Row.Separator) ?? SeparatorOptions[0];
        set
        {
            if (value is null || Row.Separator == value.Value) return;
            Row.Separator = value.Value;
            Raise();
            // Title is raised too, so the heading built from Row.FieldsText is re-read after the
            // separator changes.
            Raise(nameof(Title));
            _changed(this);
        }
    }

    /// <summary>De tekstkleur en vulling van de rij; zonder vulling transparant.</summary>
    public IBrush TextBrush => new SolidColorBrush(CompanyLabelsView.Parse(Row.TextColor, Colors.Black));
    public IBrush FillBrush => Row.Fill is null ? Brushes.Transparent : new SolidColorBrush(CompanyLabelsView.Parse(Row.Fill, Colors.White));
    public void RefreshColors()
    {
        Raise(nameof(TextBrush));
        Raise(nameof(FillBrush));
    }

    public void Add(string key)
    {
        // No duplicate check is made here.
        Row.Fields.Add(key);
        Changed();
    }

    public void Remove(string key)
    {
        Row.Fields.Remove(key);
        Changed();
    }

    /// <summary>
    /// Swaps the key with the entry delta places away. With Fields [A,B,C], Move("C",-1) gives i=2,
    /// to=1 and yields [A,C,B]. Move("A",-1) gives to=-1 and does nothing, as does an unknown key,
    /// where i=-1.
    /// </summary>
    public void Move(string key, int delta)
    {
        var i = Row.Fields.IndexOf(key);
        var to = i + delta;
        if (i < 0 || to < 0 || to >= Row.Fields.Count) return;
        (Row.Fields[i], Row.Fields[to]) = (Row.Fields[to], Row.Fields[i]);
        Changed();
    }

    /// <summary>
    /// Pills are rebuilt before the owner is notified, so the callback sees them already in step
    /// with Row.Fields.
    /// </summary>
    void Changed()
    {
        RebuildPills();
        _changed(this);
    }

    /// <summary>
    /// HasSeveral and Title depend on the field list, so they are raised after every rebuild.
    /// </summary>
    void RebuildPills()
    {
        Pills.Clear();
        foreach (var key in Row.Fields) Pills.Add(new CompanyLegendPill(this, key));
        Raise(nameof(HasSeveral));
        Raise(nameof(Title));
    }
}
