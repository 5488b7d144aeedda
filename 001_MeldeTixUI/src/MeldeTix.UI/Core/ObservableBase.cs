using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace MeldeTix.UI.Core;

/// <summary>Base of the view models: raises <see cref="PropertyChanged"/> for bindings.</summary>
public abstract class ObservableBase : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// CallerMemberName fills in the calling property's name, so setters can call this with no
    /// argument.
    /// </summary>
    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
