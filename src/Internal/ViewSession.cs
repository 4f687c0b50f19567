/*
 * Ties one created view to its own dependency-injection scope, view model, region navigator and
 * dialog relations, and drives its lifecycle on the UI thread. CreateAsync builds the view and
 * view model, attaches the window, view and dialog contexts, and cleans up the scope if any step
 * fails. After PrepareAsync connects the regions, StartLoading runs the window-opened,
 * dialog-opened and load callbacks once, and RunAsync tracks further work in a list. Shutdown
 * first marks every session in a tree as ending and cancels its lifetime, then awaits page
 * deactivation, related dialogs, loading and tracked work. DisposeCoreAsync then disposes the
 * regions, window, view and scope, collecting all errors.
 */
using System.Diagnostics.CodeAnalysis;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Threading;
using Microsoft.Extensions.DependencyInjection;

namespace Ixvidor.Avalonia.Internal;

#pragma warning disable IDE0290

internal sealed class ViewSession : IAsyncDisposable
{
    private readonly AsyncServiceScope _scope;
    private readonly CancellationTokenSource _loadCancellation = new();
    private object? _viewModel;
    private Func<CancellationToken, Task>? _dialogOpened;
    private Func<CancellationToken, Task>? _windowOpened;
    private Task? _loadTask;
    private Task _cancellationTask = Task.CompletedTask;
    /// <summary>
    /// These fields memoize the shutdown and disposal tasks, so repeated calls share a single run.
    /// </summary>
    private Task? _stopping, _disposal;
    /// <summary>
    /// Holds tasks started by RunAsync that have not finished yet; shutdown waits for them.
    /// </summary>
    private readonly List<Task> _work = [];

    private ViewSession(Control view, AsyncServiceScope scope)
    {
        View = view;
        _scope = scope;
    }

    public Control View { get; }
    public Window? Window { get; private set; }
    public RegionNavigator Navigator { get; private set; } = null!;
    public object? ViewModel => _viewModel;
    public BusyState Busy { get; } = new();
    public CancellationToken Lifetime => _loadCancellation.Token;
    public Task Loading => _loadTask ?? Task.CompletedTask;
    public ViewSession? Parent { get; private set; }
    public DialogSession? Dialog { get; private set; }
    /// <summary>
    /// Walks up the parents until it finds a session created for a dialog, so content nested in
    /// pages of a dialog still finds that dialog.
    /// </summary>
    public DialogSession? ContainingDialog => Dialog ?? Parent?.ContainingDialog;
    public DialogWindowState WindowState { get; private set; } = null!;
    public List<DialogSession> OwnedDialogs { get; } = [];
    public List<DialogSession> HostedDialogs { get; } = [];
    public Dictionary<string, DialogHost> DialogHosts { get; } = new(StringComparer.Ordinal);

    /// <summary>
    /// Distinct is needed because a dialog can be in both lists; without it, shutdown would handle
    /// that dialog twice.
    /// </summary>
    public IEnumerable<DialogSession> RelatedDialogs =>
        OwnedDialogs.Concat(HostedDialogs).Distinct();

    /// <summary>
    /// CreateAsync sets Window for every session it returns, so the null-forgiving access holds
    /// after creation.
    /// </summary>
    public bool IsInteractive =>
        Window!.IsVisible && View.IsEffectivelyVisible && !Navigator.Ending;

    public IDialogService Dialogs => _scope.ServiceProvider.GetRequiredService<IDialogService>();

    internal IServiceProvider Services => _scope.ServiceProvider;

    public static async Task<ViewSession> CreateAsync(
        IServiceProvider services,
        ViewRegistration registration,
        Window? owner = null,
        RegionPage? page = null,
        DialogSession? dialog = null)
    {
        Dispatcher.UIThread.VerifyAccess();
        var created = services.CreateAsyncScope();
        ViewSession? session = null;
        try
        {
            var view = registration.CreateView();
            session = new(view, created)
            {
                Window = view as Window
                    ?? owner
                    ?? throw new InvalidOperationException("A content view requires an owning window."),
                Parent = page?.Region.Owner.Session ?? dialog?.Owner,
                Dialog = dialog
            };
            // Content views in a page, or in a dialog without its own window, share the dialog
            // surface's or the parent's window state. A window view or a root content view gets a
            // new state with this session as its root. For example, a content view in a page of
            // the main window reuses the main window session's state.
            session.WindowState =
                view is not global::Avalonia.Controls.Window && dialog?.Window is null && (page is not null || dialog is not null)
                    ? dialog?.Surface ?? session.Parent!.WindowState
                    : new DialogWindowState(session.Window) { Root = session };
            session.Window.ClosingBehavior = WindowClosingBehavior.OwnerWindowOnly;
            created.ServiceProvider.GetRequiredService<WindowContext>().Attach(session.WindowState);
            created.ServiceProvider.GetRequiredService<ViewContext>().Attach(session);
            session.Navigator = created.ServiceProvider.GetRequiredService<RegionNavigator>();
            // The page and the dialog point at the session before the navigator and dialog context
            // attach. They are reset to null if creation fails.
            if (page is not null) page.Session = session;
            session.Navigator.Attach(session, registration, page);
            Region.SetNavigator(view, session.Navigator);
            if (dialog is not null)
            {
                dialog.Session = session;
                created.ServiceProvider.GetRequiredService<DialogContext>().Attach(dialog);
            }
            session._viewModel = registration.CreateViewModel(created.ServiceProvider);
            // The dialog input is handed over now, but the returned callback runs only later in
            // LoadAsync, with the session lifetime token.
            if (dialog is not null && session._viewModel is IDialogAware aware)
                session._dialogOpened = aware.PrepareInput(dialog.Input);
            view.DataContext = session._viewModel;
            return session;
        }
        catch (Exception creationError)
        {
            try
            {
                // Disposing the session also disposes the scope. When the session was never built,
                // the scope is disposed directly.
                if (session is not null) await session.DisposeAsync();
                else await created.DisposeAsync();
            }
            catch (Exception cleanupError)
            {
                // A cleanup failure would otherwise hide the creation error, so both are thrown
                // together. Without a cleanup failure, the original error is rethrown.
                throw new AggregateException(
                    "View creation and cleanup both failed.", creationError, cleanupError);
            }
            finally
            {
                if (page is not null) page.Session = null;
                if (dialog is not null) dialog.Session = null;
            }
            throw;
        }
    }

    public Task<bool> CanCloseAsync(CancellationToken cancellationToken) =>
        ViewCallback.InvokeAsync(
            this,
            () => _viewModel is IViewCloseGuard guard
                ? guard.CanCloseAsync(cancellationToken)
                : Task.FromResult(true),
            true,
            cancellationToken);

    /// <summary>Runs view model code as a callback of this session, as its load does.</summary>
    internal Task InvokeAsync(Func<Task> callback, bool observeCancellation) =>
        ViewCallback.InvokeAsync(this, callback, false, observeCancellation ? Lifetime : CancellationToken.None);

    /// <summary>
    /// The walk starts with this session, so a session counts as within itself; a null ancestor
    /// never matches.
    /// </summary>
    public bool IsWithin(ViewSession? ancestor)
    {
        if (ancestor is null) return false;
        for (var current = this; current is not null; current = current.Parent)
            if (ReferenceEquals(current, ancestor)) return true;
        return false;
    }

    public Task RunAsync(
        Func<CancellationToken, Task> operation,
        BusyState? busy = null,
        CancellationToken cancellationToken = default)
    {
        Dispatcher.UIThread.VerifyAccess();
        ArgumentNullException.ThrowIfNull(operation);
        // BeginStopping sets Ending, and no new work may start after that, because shutdown has
        // already read the work list.
        if (Navigator.Ending) throw new ObjectDisposedException(nameof(ViewContext));
        // The gate keeps the operation from starting until its task is recorded in the list, so a
        // synchronous throw or fast finish leaves the list only after it was recorded.
        var start = new TaskCompletionSource();
        Task? task = null;
        async Task Start()
        {
            await start.Task;
            try
            {
                // The token cancels when either the session lifetime or the caller's token
                // cancels.
                await using var work = new WorkCancellation(Lifetime, cancellationToken);
                // Falls back to the session's own busy state when none is given.
                await (busy ?? Busy).RunAsync(
                    () => operation(work.Token), cancellationToken: work.Token);
            }
            // Finished work leaves the list, so it holds only what shutdown still has to wait for.
            finally { _work.Remove(task!); }
        }
        task = Start();
        _work.Add(task);
        start.SetResult();
        return task;
    }

    public Task PrepareAsync()
    {
        Region.ConnectTree(View);
        return Navigator.InitializeRegionsAsync();
    }

    public void StartLoading(
        Func<Exception, CancellationToken, Task> reportFailure)
    {
        Dispatcher.UIThread.VerifyAccess();
        // The ??= starts loading only once; later calls keep the first task and its failure
        // reporter.
        _loadTask ??= LoadAsync(reportFailure);
    }

    private async Task LoadAsync(
        Func<Exception, CancellationToken, Task> reportFailure)
    {
        try
        {
            if (_windowOpened is not null)
                await ViewCallback.InvokeAsync(
                    this,
                    () => _windowOpened(_loadCancellation.Token),
                    false,
                    CancellationToken.None);
            if (_dialogOpened is not null)
                await ViewCallback.InvokeAsync(
                    this,
                    () => _dialogOpened(_loadCancellation.Token),
                    false,
                    CancellationToken.None);
            // Skips the view model load if shutdown began during the opening callbacks.
            _loadCancellation.Token.ThrowIfCancellationRequested();
            if (_viewModel is IViewLoad load)
                await ViewCallback.InvokeAsync(
                    this,
                    () => load.LoadAsync(_loadCancellation.Token),
                    false,
                    CancellationToken.None);
        }
        catch (OperationCanceledException)
            when (_loadCancellation.IsCancellationRequested) { }
        catch (Exception error)
        {
            // Cancellation caused by shutdown is swallowed above. Any other error, including a
            // cancellation not caused by shutdown, goes to the reporter together with the lifetime
            // token.
            await reportFailure(error, _loadCancellation.Token);
        }
    }

    internal void PrepareWindowInput(object? input)
    {
        // This must run before StartLoading, because LoadAsync reads _windowOpened when it starts.
        // Without an IWindowAware view model, nothing is stored.
        if (_viewModel is IWindowAware aware) _windowOpened = aware.PrepareInput(input);
    }

    public Task StopLoadingAsync() =>
        StopLoadingAsync([this]);

    internal void BeginStopping()
    {
        // Ending also guards the recursion, so each session cancels and walks its descendants and
        // dialogs only once.
        if (Navigator.Ending) return;
        Navigator.Ending = true;
        // The cancellation task is kept so that StopOwnWorkAsync can await the callbacks that
        // CancelAsync runs.
        _cancellationTask = _loadCancellation.CancelAsync();
        foreach (var descendant in Navigator.GetDescendants().ToArray())
            descendant.BeginStopping();
        foreach (var dialog in RelatedDialogs.ToArray()) dialog.Abort();
    }

    internal static async Task StopLoadingAsync(IEnumerable<ViewSession> roots)
    {
        Dispatcher.UIThread.VerifyAccess();
        var errors = new List<Exception>();
        // Descendants of every root are collected and deduplicated, so overlapping roots are
        // stopped once; each root comes after its own descendants.
        var sessions = roots
            .SelectMany(session => session.Navigator.GetDescendants().Append(session))
            .Distinct()
            .ToArray();
        // All sessions are marked as ending before any of them is awaited, so none starts new work
        // while the others are still finishing.
        foreach (var session in sessions) session.BeginStopping();
        var stops = sessions
            .Select(session => session._stopping ??= session.StopOwnWorkAsync())
            .ToArray();
        // Every stop is awaited even after a failure, and all failures are thrown together.
        foreach (var stop in stops)
        {
            try
            {
                await stop;
            }
            catch (Exception error)
            {
                errors.Add(error);
            }
        }
        if (errors.Count > 0)
            throw new AggregateException("View loading shutdown failed.", errors);
    }

    private async Task StopOwnWorkAsync()
    {
        var errors = new List<Exception>();
        Task notification = Task.CompletedTask;
        if (Navigator.Page is { } page)
        {
            // The page is marked closed before its deactivation starts. A synchronous throw from
            // SetActiveAsync is collected like an awaited failure.
            page.IsClosed = true;
            try { notification = page.SetActiveAsync(false); }
            catch (Exception error) { errors.Add(error); }
        }
        foreach (var dialog in RelatedDialogs.ToArray())
        {
            try { await dialog.Stopped; }
            catch (Exception error) { errors.Add(error); }
        }
        // The work list is copied first, because finished work removes itself from _work while
        // these awaits run.
        var previous = _work.Select(RegionPage.WaitForPreviousAsync).ToArray();
        var settlement = new[]
        {
            _cancellationTask, Loading, Navigator.WaitForWorkAsync(), notification
        };
        // Each task is awaited in turn and its failure collected, so one failure leaves no later
        // task unobserved.
        foreach (var task in settlement.Concat(previous))
        {
            try { await task; }
            catch (Exception error) { errors.Add(error); }
        }
        if (errors.Count > 0)
            throw new AggregateException("View loading shutdown failed.", errors);
    }

    /// <summary>
    /// Memoized, so repeated or overlapping disposal awaits the same run.
    /// </summary>
    public ValueTask DisposeAsync() =>
        new(_disposal ??= DisposeCoreAsync());

    private async Task DisposeCoreAsync()
    {
        Dispatcher.UIThread.VerifyAccess();
        var errors = new List<Exception>();
        // Navigator is still null only when CreateAsync failed before resolving it; in that case
        // there is nothing to stop or dispose in regions.
        if (Navigator is not null)
        {
            if (_stopping is null)
            {
                try
                {
                    await StopLoadingAsync();
                }
                catch (Exception error)
                {
                    errors.Add(error);
                }
            }
            else
            {
                // Shutdown was already started through StopLoadingAsync, so it is not run a second
                // time; its existing task is waited on through RegionPage instead.
                await RegionPage.WaitForPreviousAsync(_stopping);
            }
            try
            {
                await Navigator.DisposeRegionsAsync();
            }
            catch (Exception error)
            {
                errors.Add(error);
            }
        }
        try
        {
            // Each remaining step sits in its own try, so one failure does not skip the rest. The
            // window closes before the data context is cleared and the view is disposed.
            if (View is Window window) window.Close();
        }
        catch (Exception error)
        {
            errors.Add(error);
        }
        try
        {
            View.DataContext = null;
        }
        catch (Exception error)
        {
            errors.Add(error);
        }
        try
        {
            if (View is IAsyncDisposable asyncDisposable)
                await asyncDisposable.DisposeAsync();
            else if (View is IDisposable disposable)
                disposable.Dispose();
        }
        catch (Exception error)
        {
            errors.Add(error);
        }
        try
        {
            // The scope goes last, after the view is closed, detached and disposed.
            await _scope.DisposeAsync();
        }
        catch (Exception error)
        {
            errors.Add(error);
        }
        _loadCancellation.Dispose();
        if (errors.Count > 0)
            throw new AggregateException("View resource disposal failed.", errors);
    }

    // CancelAsync may run user cancellation callbacks. Keep that work outside
    // the in-place cancellation delegate, then finish the full delayed transit.
    private sealed class WorkCancellation : IAsyncDisposable
    {
        /// <summary>
        /// _caller stays default when both tokens are equal, and disposing a default registration
        /// does nothing.
        /// </summary>
        private readonly CancellationTokenRegistration _lifetime, _caller;
        private readonly CancellationTokenSource _source = new();
        private readonly object _gate = new();
        private Task? _cancellation;
        private bool _finishing;

        public WorkCancellation(
            CancellationToken lifetime, CancellationToken caller)
        {
            _lifetime = lifetime.UnsafeRegister(
                static state => ((WorkCancellation)state!).Cancel(), this);
            if (caller != lifetime)
                _caller = caller.UnsafeRegister(
                    static state => ((WorkCancellation)state!).Cancel(), this);
        }

        public CancellationToken Token => _source.Token;

        /// <summary>
        /// Registered callbacks may call this from the cancelling thread. The lock and _finishing
        /// keep a cancellation from starting once disposal began, and only the first request starts
        /// one.
        /// </summary>
        private void Cancel()
        {
            lock (_gate)
                if (!_finishing && _cancellation is null)
                    _cancellation = _source.CancelAsync();
        }

        public async ValueTask DisposeAsync()
        {
            Task cancellation;
            lock (_gate)
            {
                // Once _finishing is set, no new cancellation can start, so the captured task is
                // the only one that may still be running.
                _finishing = true;
                cancellation = _cancellation ?? Task.CompletedTask;
            }
            // Disposing a registration waits for its running callback, so Cancel cannot touch the
            // source after the source is disposed.
            await _lifetime.DisposeAsync();
            await _caller.DisposeAsync();
            try
            {
                await cancellation;
            }
            finally
            {
                // The source is disposed even when awaiting the cancellation throws.
                _source.Dispose();
            }
        }
    }
}
