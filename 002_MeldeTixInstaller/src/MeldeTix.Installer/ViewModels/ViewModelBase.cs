using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace MeldeTix.Installer.ViewModels;

/// <summary>
/// Base for every screen's view-model: the INotifyPropertyChanged plumbing the pages
/// bind to, plus a SetField helper so a setter is one line.
/// </summary>
public class ViewModelBase : INotifyPropertyChanged
{
    /// <summary>
    /// Notifies listeners that a property's value has changed.
    /// </summary>
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Raises the PropertyChanged event for the specified property.
    /// The property name is automatically provided from the caller member name.
    /// </summary>
    /// <param name="propertyName">The name of the property that changed.</param>
    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        // Raising with no subscribers does nothing; the name defaults to the calling member.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// Sets the value of a field and raises <see cref="PropertyChanged"/> if the value changes.
    /// </summary>
    /// <typeparam name="T">The type of the field and value.</typeparam>
    /// <param name="field">Reference to the field to set.</param>
    /// <param name="value">The new value to assign to the field.</param>
    /// <param name="propertyName">The name of the property for change notification. Automatically provided if not specified.</param>
    /// <returns>True if the value was changed; otherwise, false.</returns>
    protected bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        // The default comparer uses value equality for value types and strings, and reference
        // equality for arrays and types without their own Equals. An equal value raises nothing
        // and returns false, which callers use to skip dependent notifications.
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }

        // The field is written before the event, so handlers reading the property see the new
        // value.
        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }
}
