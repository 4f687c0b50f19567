using System.ComponentModel;

namespace Ixvidor.Avalonia;

/// <summary>Counts running operations; a <see cref="BusyHost"/> shows its indicator while any runs.</summary>
public sealed class BusyState : INotifyPropertyChanged
{
    private int _running;

    public event PropertyChangedEventHandler? PropertyChanged;

    public bool IsBusy => _running > 0;

    /// <summary>Runs the operation with <see cref="IsBusy"/> true until it ends, however it ends.</summary>
    public async Task RunAsync(Func<Task> operation, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(operation);
        cancellationToken.ThrowIfCancellationRequested();
        Change(1);
        try
        {
            await operation();
        }
        finally
        {
            Change(-1);
        }
    }

    private void Change(int delta)
    {
        var wasBusy = IsBusy;
        _running += delta;
        if (wasBusy != IsBusy)
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsBusy)));
    }
}
