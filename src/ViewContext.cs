using Avalonia.Controls;
using Ixvidor.Avalonia.Internal;

namespace Ixvidor.Avalonia;

/// <summary>Injected into a view model: its view's lifetime and busy state.</summary>
public sealed class ViewContext
{
    private ViewSession? _session;

    internal ViewContext()
    {
    }

    internal void Attach(ViewSession session) => _session = session;

    private ViewSession Session =>
        _session ?? throw new InvalidOperationException("ViewContext is only available inside a framework view scope.");

    /// <summary>Cancelled when the view starts closing.</summary>
    public CancellationToken Lifetime => Session.Lifetime;

    public BusyState Busy => Session.Busy;

    /// <summary>Runs background work that the view waits for when it closes, with a busy indicator.</summary>
    public Task RunAsync(
        Func<CancellationToken, Task> operation,
        BusyState? busy = null,
        CancellationToken cancellationToken = default) =>
        Session.RunAsync(operation, busy, cancellationToken);
}

/// <summary>Injected into a view model: the window its view is shown in.</summary>
public sealed class WindowContext
{
    private DialogWindowState? _state;

    internal WindowContext()
    {
    }

    internal void Attach(DialogWindowState state) => _state = state;

    public Window Window =>
        _state?.Window ?? throw new InvalidOperationException("WindowContext is only available inside a framework view scope.");
}
