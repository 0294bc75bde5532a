using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace MimeNo.Infrastructure;

/// <summary>
/// Base implementation of INotifyPropertyChanged for cross-platform MVVM use.
/// </summary>
public abstract class ObservableObject : INotifyPropertyChanged
{
    /// <inheritdoc />
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Updates the backing field and raises PropertyChanged only when the value changes.
    /// </summary>
    /// <typeparam name="T">Value type.</typeparam>
    /// <param name="field">Backing field.</param>
    /// <param name="value">New value.</param>
    /// <param name="propertyName">Property name.</param>
    protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        // Uses T's default equality, so a reference type without its own equality is compared by
        // reference.
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }

        // The field is assigned before the event, so handlers read the new value.
        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

        return true;
    }

    /// <summary>
    /// Manually raises PropertyChanged.
    /// </summary>
    /// <param name="propertyName">Property name.</param>
    protected void RaisePropertyChanged([CallerMemberName] string? propertyName = null)
    {
        // A null or empty name conventionally means all properties changed.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
