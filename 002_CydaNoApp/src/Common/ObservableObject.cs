using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace CydaNo.App.Common;

/// <summary>
/// Base for bindable view models and rows; raises PropertyChanged on the calling thread.
/// </summary>
public abstract class ObservableObject : INotifyPropertyChanged
{
    private readonly SynchronizationContext? _ownContext = SynchronizationContext.Current;

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Stores the value and raises PropertyChanged only when it differs; returns whether it changed.
    /// </summary>
    protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }

        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// Runs an update that arrives on another thread on the context that built this object (the UI
    /// thread, whose bindings take changes only there); inline when already there or when there
    /// was none.
    /// </summary>
    protected void OnOwnContext(Action update)
    {
        if (_ownContext is null || _ownContext == SynchronizationContext.Current)
        {
            update();
        }
        else
        {
            _ownContext.Post(_ => update(), null);
        }
    }
}
