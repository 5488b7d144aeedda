using Avalonia.Media;

namespace MeldeTix.UI.Controls;

public partial class ListBox
{
    /// <summary>Bepaalt per item of het vastligt: niet te slepen, met een slot-icoon.</summary>
    public Func<object?, bool>? IsItemLocked { get; set; }

    /// <summary>Het icoon van een vastliggend item; zonder icoon het standaard-slot.</summary>
    public Func<object?, Geometry?>? ItemLockedIcon { get; set; }

    /// <summary>Grootste scrollstap per tik wanneer een sleep de rand van de lijst nadert.</summary>
    private const double DragScrollStep = 12;
}

/// <summary>Weergave van de rijen van een <see cref="ListBox"/>.</summary>
public enum ListBoxDisplayMode
{
    /// <summary>Rijen met kolommen onder een kopregel.</summary>
    Columns,
    /// <summary>Kaartjes: titel, omschrijving en rechts een detail, zonder kopregel.</summary>
    Card
}
