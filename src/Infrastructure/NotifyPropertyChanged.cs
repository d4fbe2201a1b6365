/*
 * Base for view models that raise change notifications. Properties assign through SetProperty,
 * which skips equal values and takes the property name from the calling member.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace HuggingFaceDownloader.Infrastructure;

public abstract class NotifyPropertyChanged : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

    protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
            return false;
        field = value;
        OnPropertyChanged(propertyName);
        // The return value lets callers notify dependent properties only when the value really
        // changed.
        return true;
    }
}
