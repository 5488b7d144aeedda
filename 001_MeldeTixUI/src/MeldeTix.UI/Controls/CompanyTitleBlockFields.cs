/*
 * Wraps a TitleBlockField for a bound editor row. Each setter writes straight to the field, raises
 * PropertyChanged for its own property, then calls the supplied callback, and does none of this
 * when the value is unchanged.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using MeldeTix.UI.Core;

namespace MeldeTix.UI.Controls;

/// <summary>One row of the document fields editor: a tick, the field's name, where its
/// contents come from, and - for fixed text - the text itself. Editing pushes straight to the
/// field.</summary>
public sealed class TitleBlockFieldRow : INotifyPropertyChanged
{
    private readonly System.Action _changed;

    public TitleBlockFieldRow(TitleBlockField field, System.Action changed)
    {
        Field = field;
        _changed = changed;
    }

    public TitleBlockField Field { get; }

    public bool IsVisible
    {
        get => Field.IsVisible;
        set
        {
            if (Field.IsVisible == value) return;
            Field.IsVisible = value;
            Raise();
            _changed();
        }
    }

    public string Label
    {
        get => Field.Label;
        set
        {
            if (Field.Label == value) return;
            // A null label is stored as empty text, so the raw comparison above lets null replace
            // "" and still raise.
            Field.Label = value ?? string.Empty;
            Raise();
            _changed();
        }
    }

    public string Value
    {
        get => Field.Value ?? string.Empty;
        set
        {
            // Null and empty compare equal here, so typing "" into a field with no value leaves it
            // null and raises nothing.
            if ((Field.Value ?? string.Empty) == value) return;
            Field.Value = value;
            Raise();
            _changed();
        }
    }

    public string KindText => CompanyDocumentStyle.KindLabel(Field.Kind);
    public bool IsFixedText => Field.Kind == TitleBlockFieldKind.FixedText;
    public bool CanRemove => Field.IsCustom;

    public event PropertyChangedEventHandler PropertyChanged;

    /// <summary>
    /// CallerMemberName fills in the calling property's name, such as "Value" from the Value
    /// setter.
    /// </summary>
    private void Raise([CallerMemberName] string name = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
