/*
 * Base class for view models that raise PropertyChanged. SetProperty stores a value and notifies
 * only when it differs under the type's default equality, and it returns whether anything changed.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace pos_app.Shared.Base;

public abstract class BaseViewModel : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }

        field = value;
        // The notification comes after the assignment, so handlers see the new value.
        OnPropertyChanged(propertyName);
        return true;
    }
}
