/*
 * Gives view models shared change notification. SetProperty stores a value and raises
 * PropertyChanged only when the default equality comparer finds that the value differs.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace TalviRen.App.ViewModels;

public abstract class ViewModelBase : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        // When the value is equal, false is returned and no notification is raised, so callers can
        // skip follow-up work.
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }

        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }
}
