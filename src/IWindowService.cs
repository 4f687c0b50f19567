using Ixvidor.Avalonia.Internal;

namespace Ixvidor.Avalonia;

/// <summary>Opens extra windows for registered views.</summary>
public interface IWindowService
{
    /// <summary>Opens the view registered for the view model, or activates the one already open with this key.</summary>
    Task<WindowHandle> OpenAsync<TViewModel>(
        object key, object? input = null, WindowOptions? options = null, CancellationToken cancellationToken = default)
        where TViewModel : class;
}

/// <summary>Selects among several views registered for one view model.</summary>
public sealed record WindowOptions
{
    public string? ViewName { get; init; }
}

/// <summary>An open window, as its opener sees it.</summary>
public sealed class WindowHandle
{
    private readonly WindowEntry _entry;

    internal WindowHandle(WindowEntry entry) => _entry = entry;

    public object Key => _entry.Key;

    public bool IsOpen => _entry.IsOpen;

    /// <summary>Completes once the window is gone.</summary>
    public Task Closed => _entry.Closed;

    public Task ActivateAsync(CancellationToken cancellationToken = default) => _entry.ActivateAsync(cancellationToken);

    /// <summary>Closes the window as its own close button does; false when a close guard refused.</summary>
    public Task<bool> CloseAsync(CancellationToken cancellationToken = default) => _entry.CloseAsync(cancellationToken);
}
