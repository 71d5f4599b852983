using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Velocity.Mvvm;

/// <summary>
/// Base class for ViewModels and any other bindable model object.
/// Implements <see cref="INotifyPropertyChanged"/> with a single
/// generic <see cref="SetProperty{T}"/> helper that handles the
/// equality check + raise + return-changed dance.
/// </summary>
public abstract class ObservableObject : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Set-and-notify helper. Returns <see langword="true"/> if the
    /// value actually changed (so callers can chain side-effects).
    /// </summary>
    protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        // An equal value raises nothing and returns false.
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        // The field is assigned before the event is raised, so handlers read the new value.
        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
