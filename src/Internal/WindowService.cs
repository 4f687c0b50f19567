/*
 * Tracks one open window and routes its lifecycle through DesktopSession. WindowEntry moves
 * activate and close requests onto the UI thread and hands them to the desktop session. It cancels
 * each native Closing event and queues it there until AllowNativeClose is called, and its disposal
 * tears down the shell and the view session only once. WindowService picks the single
 * ViewRegistration that matches a view model type and an optional view name, then asks the desktop
 * session on the UI thread to open the window.
 */
using Avalonia.Controls;
using Avalonia.Threading;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Ixvidor.Avalonia.Internal;

internal sealed class WindowEntry
{
    private readonly DesktopSession _desktop;
    private readonly Window _shell;
    /// <summary>
    /// RunContinuationsAsynchronously keeps awaiters of Closed from running inline inside
    /// DisposeCoreAsync when TrySetResult completes the task.
    /// </summary>
    private TaskCompletionSource ClosedSource { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private bool _allowNativeClose;
    private bool _closed;
    private Task? _disposal;

    public TaskCompletionSource<WindowHandle> Ready { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public WindowEntry(
        DesktopSession desktop,
        ViewSession session,
        ViewRegistration registration,
        object key,
        Window shell)
    {
        _desktop = desktop;
        Session = session;
        Registration = registration;
        Key = key;
        _shell = shell;
        Window = session.Window;
        Handle = new WindowHandle(this);
        Window.Closing += OnClosing;
    }

    public ViewSession Session { get; }
    public ViewRegistration Registration { get; }
    public object Key { get; }
    public Window Window { get; }
    public WindowHandle Handle { get; }
    public Task Closed => ClosedSource.Task;
    public bool IsOpen => !_closed;
    public WindowEntry? Owner { get; init; }
    public Task<bool>? Closing { get; set; }
    public Task? NativeClose { get; set; }

    public async Task ActivateAsync(CancellationToken cancellationToken)
    {
        await Dispatcher.UIThread.InvokeAsync(() => _desktop.ActivateWindowAsync(this, cancellationToken));
    }

    public async Task<bool> CloseAsync(CancellationToken cancellationToken)
    {
        // ViewCallback.Current is captured before the hop to the UI thread, so CloseWindowAsync
        // receives the caller's value rather than whatever is current on the dispatcher.
        var origin = ViewCallback.Current;
        return await Dispatcher.UIThread.InvokeAsync(() => _desktop.CloseWindowAsync(this, cancellationToken, origin));
    }

    internal void AllowNativeClose()
    {
        _allowNativeClose = true;
    }

    internal Task DisposeAsync()
    {
        // The ??= caches the first disposal task, so repeated calls share one teardown and see the
        // same result or exception.
        return _disposal ??= DisposeCoreAsync();
    }

    private async Task DisposeCoreAsync()
    {
        // This is set first so that _shell.Close() below is not cancelled by OnClosing and queued
        // again.
        AllowNativeClose();
        // Each step's exception is collected instead of thrown, so the later steps still run, and
        // all of them are rethrown together at the end.
        var errors = new List<Exception>();
        if (_shell is not null)
        {
            try { _shell.Close(); }
            catch (Exception exception) { errors.Add(exception); }
            try { _shell.Content = null; }
            catch (Exception exception) { errors.Add(exception); }
        }

        try { await Session.DisposeAsync(); }
        catch (Exception exception) { errors.Add(exception); }

        if (_shell is not null)
        {
            try
            {
                if (_shell is IAsyncDisposable shellAsync)
                {
                    await shellAsync.DisposeAsync();
                }
                else if (_shell is IDisposable shellDisposable)
                {
                    shellDisposable.Dispose();
                }
            }
            catch (Exception exception) { errors.Add(exception); }
        }

        // The handler is detached and Closed is completed even when earlier steps failed, before
        // the AggregateException is thrown.
        Window.Closing -= OnClosing;
        _closed = true;
        ClosedSource.TrySetResult();
        if (errors.Count > 0)
        {
            throw new AggregateException("Window resource disposal failed.", errors);
        }
    }

    private void OnClosing(object? sender, WindowClosingEventArgs args)
    {
        if (_allowNativeClose)
        {
            return;
        }

        // Cancelling leaves the decision to the desktop session, and any later Closing passes
        // through once AllowNativeClose has been called.
        args.Cancel = true;
        _desktop.QueueNativeWindowClose(this);
    }
}

internal sealed class WindowService(IServiceProvider services, DesktopSession desktop) : IWindowService
{
    public async Task<WindowHandle> OpenAsync<TViewModel>(
        object key,
        object? input,
        WindowOptions? options,
        CancellationToken cancellationToken)
        where TViewModel : class
    {
        return await Dispatcher.UIThread.InvokeAsync(() =>
        {
            var registration = ResolveTarget(typeof(TViewModel), options?.ViewName);
            return desktop.OpenWindowAsync(registration, key, input, options, cancellationToken);
        });
    }

    private ViewRegistration ResolveTarget(Type viewModelType, string? name)
    {
        var matches = services.GetServices<ViewRegistration>()
            .Where(registration => registration.ViewModelType == viewModelType && (name is null || registration.Name == name))
            .ToArray();
        // For example, two registrations for the same view model with no name give a length of 2
        // and the multiple-views error, while a name matching no registration gives 0.
        if (matches.Length != 1)
        {
            throw new InvalidOperationException(matches.Length == 0
                ? $"Window ViewModel '{viewModelType}' is not registered with the requested view name."
                : $"Window ViewModel '{viewModelType}' has multiple views. Specify WindowOptions.ViewName.");
        }

        return matches[0];
    }
}
