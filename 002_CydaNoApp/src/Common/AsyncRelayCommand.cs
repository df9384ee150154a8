using System.Windows.Input;

namespace CydaNo.App.Common;

/// <summary>
/// Runs an asynchronous action with a cancellation token. A new run cancels the one before, so the
/// newest navigation or retry owns the state; Cancel stops the current run.
/// </summary>
public sealed class AsyncRelayCommand : ICommand
{
    private readonly Func<CancellationToken, Task> _execute;
    private readonly Func<bool>? _canExecute;
    private CancellationTokenSource? _cancellation;

    public AsyncRelayCommand(Func<CancellationToken, Task> execute, Func<bool>? canExecute = null)
    {
        _execute = execute ?? throw new ArgumentNullException(nameof(execute));
        _canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged;

    public bool CanExecute(object? parameter)
    {
        return _canExecute?.Invoke() ?? true;
    }

    /// <summary>
    /// Starts a run without waiting for it; the actions handle their own failures.
    /// </summary>
    public void Execute(object? parameter)
    {
        _ = ExecuteAsync();
    }

    public void Execute()
    {
        Execute(null);
    }

    public async Task ExecuteAsync()
    {
        CancellationTokenSource cancellation = new();
        Interlocked.Exchange(ref _cancellation, cancellation)?.Cancel();
        try
        {
            await _execute(cancellation.Token);
        }
        finally
        {
            Interlocked.CompareExchange(ref _cancellation, null, cancellation);
        }
    }

    public void Cancel()
    {
        Interlocked.Exchange(ref _cancellation, null)?.Cancel();
    }

    /// <summary>
    /// Raises the event on the calling thread, like RelayCommand.
    /// </summary>
    public void RaiseCanExecuteChanged()
    {
        CanExecuteChanged?.Invoke(this, EventArgs.Empty);
    }
}
