/*
 * Runs one modal dialog from opening to teardown, either in its own Window or mounted as an
 * overlay in a DialogHost. OpenAsync registers the session with its owner, surface and host lists,
 * starts RunAsync without awaiting it, and returns a task that completes with the outcome.
 * RunAsync builds the view session, shows it, and waits on a decision that RequestClose,
 * RequestCancel or Abort settles, whichever comes first. It then tears everything down, collecting
 * cleanup errors instead of stopping at the first. Close requests and Abort must run on the UI
 * thread; Request posts its close work there, and token cancellation posts Abort there.
 */
using Avalonia.Automation.Peers;
using Avalonia.Automation.Provider;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Microsoft.Extensions.DependencyInjection;

namespace Ixvidor.Avalonia.Internal;

internal sealed class DialogSession
{
    private readonly IServiceProvider services;
    private readonly Type? resultType;
    /// <summary>
    /// Checks a non-null close value against the result type, since RequestClose cannot test
    /// assignability itself.
    /// </summary>
    private readonly Func<object, bool> acceptsResult;
    /// <summary>
    /// Optional factory for a custom dialog window; when it returns null, RunAsync builds a default
    /// Window.
    /// </summary>
    private readonly Func<DialogKind, Window>? createWindow;
    private readonly CancellationToken callerToken;
    private readonly CancellationToken interactionToken;
    /// <summary>
    /// _decision is settled once, by a close, an abort or a startup failure, and marks Ending;
    /// _completion is settled only after cleanup finishes.
    /// </summary>
    private readonly TaskCompletionSource<DialogOutcome> _decision;
    private readonly TaskCompletionSource<DialogOutcome> _completion;
    private readonly TaskCompletionSource _stopped;
    private CancellationTokenSource? _cancellation;
    /// <summary>
    /// Linked token captured so Abort can report the cancellation that triggered it; it stays
    /// default until RunAsync links the tokens.
    /// </summary>
    private CancellationToken _abortToken;
    private CancellationTokenSource? _closeCancellation;
    /// <summary>
    /// Set only by Abort; when present, RunAsync disposes _closeCancellation after awaiting it, not
    /// CloseAsync.
    /// </summary>
    private Task? _closeCancellationTask;
    private Task? _closeTask;
    /// <summary>
    /// Removing this value lifts the Animation-priority IsEnabled=false placed on the owner window.
    /// </summary>
    private IDisposable? _ownerBlock;
    private InputElement? _previousFocus;
    private bool _allowClose;
    private bool _customWindow;
    private string? _customTitle;
    private readonly List<IDisposable> _textSubscriptions;
    /// <summary>
    /// Captured at construction so removal in RunAsync uses the same list even if the host's owner
    /// later changes.
    /// </summary>
    private readonly ViewSession? _hostOwner;

    public DialogSession(
        IServiceProvider services,
        ViewSession owner,
        DialogWindowState surface,
        DialogHost? host,
        DialogOptions options,
        DialogKind kind,
        Type? resultType,
        Func<object, bool> acceptsResult,
        object input,
        Func<DialogKind, Window>? createWindow,
        CancellationToken callerToken,
        CancellationToken interactionToken)
    {
        this.services = services;
        this.resultType = resultType;
        this.acceptsResult = acceptsResult;
        this.createWindow = createWindow;
        this.callerToken = callerToken;
        this.interactionToken = interactionToken;
        _decision = new(TaskCreationOptions.RunContinuationsAsynchronously);
        _completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
        _stopped = new(TaskCreationOptions.RunContinuationsAsynchronously);
        _textSubscriptions = [];
        _hostOwner = host?.Owner;
        Owner = owner;
        Surface = surface;
        Host = host;
        Options = options;
        Kind = kind;
        Input = input;
    }

    public ViewSession Owner { get; }
    public DialogWindowState Surface { get; }
    public DialogHost? Host { get; }
    public DialogOptions Options { get; }
    public DialogKind Kind { get; }
    public DialogPresentation Presentation => Host is null ? DialogPresentation.Window : DialogPresentation.Overlay;
    public object Input { get; }
    public ViewSession? Session { get; set; }
    public Window? Window { get; private set; }
    public Control? Overlay { get; set; }
    /// <summary>
    /// True as soon as the decision is settled, which is before cleanup runs.
    /// </summary>
    public bool Ending => _decision.Task.IsCompleted;
    public bool CheckingClose { get; private set; }
    public Task Stopped => _stopped.Task;
    public Task Closing => _closeTask ?? Task.CompletedTask;
    private string TitleKey => Kind switch
    {
        DialogKind.Confirmation => DesktopTextResourceKeys.ConfirmTitle,
        DialogKind.Error => DesktopTextResourceKeys.ErrorTitle,
        _ => DesktopTextResourceKeys.DialogTitle,
    };
    /// <summary>
    /// Options.Title wins, then a custom confirmation window's own title, then the localized text
    /// for the dialog kind.
    /// </summary>
    public string Title => Options.Title ?? _customTitle ?? DesktopTextResourceKeys.Get(Owner.Window, TitleKey);

    internal void ObserveText(string key, Action<string> update)
        => _textSubscriptions.Add(DesktopTextResourceKeys.Observe(Owner.Window, key, update));

    internal void ObserveTitle(Action<string> update)
    {
        // A fixed title is pushed once; only the resource-based title follows resource changes.
        if (Options.Title is not null || _customTitle is not null) { update(Title); return; }
        ObserveText(TitleKey, update);
    }

    public Task<DialogOutcome> OpenAsync(ViewRegistration registration)
    {
        // These registrations are undone near the end of RunAsync, whatever the outcome.
        Owner.OwnedDialogs.Add(this);
        Surface.Dialogs.Add(this);
        Host?.Dialogs.Add(this);
        _hostOwner?.HostedDialogs.Add(this);
        // Results and failures reach the caller through _completion, not through this task.
        _ = RunAsync(registration);
        return _completion.Task;
    }

    private async Task RunAsync(ViewRegistration registration)
    {
        var outcome = default(DialogOutcome);
        Exception? failure = null;
        var cleanupFailures = new List<Exception>();
        CancellationTokenRegistration abortRegistration = default;
        try
        {
            _cancellation = CancellationTokenSource.CreateLinkedTokenSource(callerToken, interactionToken, Owner.Lifetime);
            _abortToken = _cancellation.Token;
            // Token cancellation may fire on any thread, so Abort is posted to the UI thread.
            abortRegistration = _abortToken.Register(() => Dispatcher.UIThread.Post(Abort));
            // Stops before any UI is built if a token is already cancelled.
            _cancellation.Token.ThrowIfCancellationRequested();

            _previousFocus = Surface.Window.FocusManager?.GetFocusedElement() as InputElement;
            Surface.Window.Closed += OnOwnerClosed;
            // Closes open popups on the window, or only within the host for an overlay.
            DialogWindowState.ClosePopups(Host is null ? Surface.Window : Host);

            if (Presentation == DialogPresentation.Window)
            {
                var window = createWindow?.Invoke(Kind);
                _customWindow = window is not null;
                // The default height limit is 85% of the primary screen's working area in
                // device-independent units, but never below 320. For example, a 2160-pixel working
                // area at scaling 2 gives 1080 × 0.85 = 918. With no primary screen it is 800.
                window ??= new Window
                {
                    Width = 560,
                    MinWidth = 320,
                    SizeToContent = SizeToContent.Height,
                    MaxHeight = Math.Max(320, (Surface.Window.Screens.Primary?.WorkingArea.Height / Surface.Window.RenderScaling) * 0.85 ?? 800),
                    ShowInTaskbar = false,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner
                };
                // A window that is already shown, already has content or already has an owner is
                // rejected.
                if (window.IsVisible || window.Content is not null || window.Owner is not null)
                    throw new InvalidOperationException("The dialog window factory must return a new, empty Window.");
                Window = window;
                // Only confirmation dialogs adopt a non-empty title set on a custom window.
                if (Kind == DialogKind.Confirmation && _customWindow && window.Title is { Length: > 0 } custom)
                    _customTitle = custom;
                Window.ClosingBehavior = WindowClosingBehavior.OwnerWindowOnly;
                ObserveTitle(title => Window.Title = title);
                Window.Closing += OnClosing;
                Window.Closed += OnClosed;
                Window.AddHandler(InputElement.KeyDownEvent, OnKeyDown, RoutingStrategies.Bubble);
            }

            Session = await ViewSession.CreateAsync(services, registration, Window ?? Surface.Window,
                page: null, dialog: this);
            // Cancellation can arrive while the view session is being created; this check keeps a
            // cancelled dialog from being shown.
            _cancellation.Token.ThrowIfCancellationRequested();
            if (Window is not null)
            {
                Window.Content = Session.View;
                Window.ShowDialog(Surface.Window);
                // Animation priority overrides ordinary local values, so the owner stays disabled
                // until _ownerBlock is disposed.
                _ownerBlock = Surface.Window.SetValue(InputElement.IsEnabledProperty, false, BindingPriority.Animation);
            }
            else
                Host!.Mount(this);
            await Session.PrepareAsync();
            // Loading is skipped if the dialog was already closed or aborted during preparation.
            if (!Ending) Session.StartLoading(Session.Navigator.ReportLoadFailureAsync);
            outcome = await _decision.Task;
        }
        catch (Exception exception)
        {
            failure = exception;
            // Settling the decision on failure makes Ending true, so queued close requests become
            // no-ops.
            _decision.TrySetCanceled(new CancellationToken(true));
        }

        if (Session is not null)
        {
            // The view is disabled first so it accepts no input while loading stops.
            try { Session.View.IsEnabled = false; await Session.StopLoadingAsync(); }
            catch (Exception e) { cleanupFailures.Add(e); }
        }
        // In-flight close work and its cancellation are awaited so they settle before the session
        // is disposed.
        if (_closeTask is not null) try { await _closeTask; } catch (Exception exception) { cleanupFailures.Add(exception); }
        if (_closeCancellationTask is not null) try { await _closeCancellationTask; } catch (Exception exception) { cleanupFailures.Add(exception); }
        foreach (var subscription in _textSubscriptions)
            try { subscription.Dispose(); } catch (Exception exception) { cleanupFailures.Add(exception); }
        _textSubscriptions.Clear();
        try
        {
            // Lets the window close without OnClosing turning the close into a cancel request.
            _allowClose = true;
            if (Window is not null)
            {
                Window.Closing -= OnClosing;
                Window.Closed -= OnClosed;
                Window.RemoveHandler(InputElement.KeyDownEvent, OnKeyDown);
                Window.Close();
                Window.Content = null;
            }
            else Host?.Unmount(this);
        }
        catch (Exception exception) { cleanupFailures.Add(exception); }
        if (Session is not null) try { await Session.DisposeAsync(); }
            catch (Exception exception) { cleanupFailures.Add(exception); }
        try
        {
            // A window that implements async disposal is disposed asynchronously; otherwise plain
            // disposal is used if it is available.
            switch (Window)
            {
                case IAsyncDisposable disposable: await disposable.DisposeAsync(); break;
                case IDisposable disposable: disposable.Dispose(); break;
            }
        }
        catch (Exception exception) { cleanupFailures.Add(exception); }
        try { await abortRegistration.DisposeAsync(); }
        catch (Exception exception) { cleanupFailures.Add(exception); }
        _closeCancellation?.Dispose();
        _cancellation?.Dispose();
        Surface.Window.Closed -= OnOwnerClosed;
        Owner.OwnedDialogs.Remove(this);
        _hostOwner?.HostedDialogs.Remove(this);
        Surface.Dialogs.Remove(this);
        try { Host?.Remove(this); }
        catch (Exception exception) { cleanupFailures.Add(exception); }
        try { _ownerBlock?.Dispose(); } catch (Exception exception) { cleanupFailures.Add(exception); }
        try
        {
            // Focus returns to the previous element only while the owner's navigator is not ending
            // and that control is still visible, enabled and attached to a top level.
            if (!Owner.Navigator.Ending && _previousFocus is Control control && control.IsEffectivelyVisible
                && control.IsEffectivelyEnabled && TopLevel.GetTopLevel(control) is not null)
                control.Focus(NavigationMethod.Unspecified);
        }
        catch (Exception exception) { cleanupFailures.Add(exception); }

        // Any cleanup error faults both tasks; a failure from the dialog itself is wrapped
        // together with the cleanup errors.
        if (cleanupFailures.Count > 0)
        {
            var cleanup = new AggregateException("Dialog cleanup failed.", cleanupFailures);
            _stopped.TrySetException(cleanup);
            // Reading Exception marks the fault as observed, so no unobserved-task exception is
            // raised for it.
            _ = _stopped.Task.Exception;
            _completion.TrySetException(failure is null ? cleanup : new AggregateException("Dialog operation and cleanup both failed.", failure, cleanup));
        }
        else
        {
            _stopped.TrySetResult();
            if (failure is OperationCanceledException canceled)
            {
                // The reported token is the caller's, then the interaction's, then the owner
                // lifetime's, whichever is cancelled first in that order. If none is cancelled,
                // the token carried by the exception is kept.
                var observed = canceled.CancellationToken;
                if (callerToken.IsCancellationRequested) observed = callerToken;
                else if (interactionToken.IsCancellationRequested) observed = interactionToken;
                else if (Owner.Lifetime.IsCancellationRequested) observed = Owner.Lifetime;
                _completion.TrySetCanceled(observed);
            }
            else if (failure is not null) _completion.TrySetException(failure);
            else _completion.TrySetResult(outcome);
        }
    }

    public void RequestClose(bool hasValue, object? value)
    {
        // A dialog without a result type must close without a value, and a dialog with one must
        // close with a value; any mismatch throws.
        if ((resultType is null) == hasValue) throw new InvalidOperationException("The close request does not match the dialog's result contract.");
        if (hasValue && !acceptsResult(value!)) throw new ArgumentException($"The dialog result is not assignable to '{resultType}'.", nameof(value));
        Request(new(true, value));
    }

    public void RequestCancel() => Request(default);

    private void Request(DialogOutcome result)
    {
        // The close waits for a running view callback only when that callback belongs to this
        // dialog's session.
        var callback = ViewCallback.Current is { } current && current.Session.IsWithin(Session!)
            ? current.Finished : null;
        // The posted work runs without the caller's ExecutionContext, so the caller's ambient
        // values do not flow into CloseAsync.
        using (ExecutionContext.SuppressFlow())
            Dispatcher.UIThread.Post(() =>
            {
                // Duplicate requests during the navigation-reservation wait, even under
                // identical requested outcomes, must leave the first close in flight.
                if (!Ending && (_closeTask is not { IsCompleted: false }))
                    _closeTask = CloseAsync(result, callback);
            });
    }

    private async Task CloseAsync(DialogOutcome result, Task? callback)
    {
        var session = Session!;
        try
        {
            // Observe the UI callback fully, including its reservation and continuation,
            // before waiting behind its own later completion transaction.
            if (callback is not null) await callback.WaitAsync(session.Lifetime);
            // A pending navigation on the session finishes before the close is checked.
            await session.Navigator.WaitForReservationAsync(session.Lifetime);
            if (Ending) return;
            CheckingClose = true;
            _closeCancellation = CancellationTokenSource.CreateLinkedTokenSource(session.Lifetime);
            using var reservation = await ViewChangeReservation.AcquireAsync([session], _closeCancellation.Token);
            // A guard can refuse the close; the dialog then stays open with its decision
            // unsettled.
            if (!await reservation.ConfirmAsync(closing: true, _closeCancellation.Token)) return;
            _closeCancellation.Token.ThrowIfCancellationRequested();
            // If Abort already settled the decision, the close has no effect and stopping is not
            // started twice.
            if (_decision.TrySetResult(result)) session.BeginStopping();
        }
        catch (OperationCanceledException) when (Ending || session.Lifetime.IsCancellationRequested) { }
        catch (Exception exception) { if (!Ending) await session.Navigator.ReportCloseFailureAsync(exception, session.Lifetime); }
        finally
        {
            CheckingClose = false;
            // If Abort started cancelling this source, it is left for RunAsync to dispose after
            // that cancellation completes.
            if (_closeCancellationTask is null) { _closeCancellation?.Dispose(); _closeCancellation = null; }
        }
    }

    public void Abort()
    {
        Dispatcher.UIThread.VerifyAccess();
        // A failed set means the decision is already settled, which makes repeated aborts no-ops.
        // Without a linked token, an already-cancelled token is used.
        if (!_decision.TrySetCanceled(_abortToken.CanBeCanceled ? _abortToken : new(true))) return;
        // Cancels a close confirmation that is in progress, at most once.
        if (_closeCancellation is not null && _closeCancellationTask is null)
            _closeCancellationTask = _closeCancellation.CancelAsync();
        Session?.BeginStopping();
    }

    private void OnClosing(object? sender, WindowClosingEventArgs args)
    {
        // During teardown, closing goes ahead unchecked.
        if (_allowClose) return;
        args.Cancel = true;
        // X and system close are ordinary negative answers even from an answer-only prompt.
        RequestCancel();
    }

    // Direct window close cannot be cancelled by a dialog guard; let the host retire it.
    private void OnClosed(object? sender, EventArgs args) { if (!_allowClose) Abort(); }
    /// <summary>
    /// Closing the owner window always aborts the dialog, even if a close confirmation is in
    /// progress.
    /// </summary>
    private void OnOwnerClosed(object? sender, EventArgs args) => Abort();
    private void OnKeyDown(object? sender, KeyEventArgs args)
    {
        // An Escape press already handled by the content is left alone.
        if (args.Key != Key.Escape || args.Handled) return;
        args.Handled = true;
        HandleEscape();
    }

    internal void HandleEscape()
    {
        // Does nothing after the decision is made or before the view session exists.
        if (!Options.CloseOnEscape || Ending || Session is not { } session) return;
        try
        {
            // Nested mount panes replace the dialog's visual root, so discovery must include it.
            var cancel = session.View.GetVisualDescendants().Prepend(session.View).OfType<Button>().FirstOrDefault(
                candidate => candidate.IsCancel && candidate.IsEffectivelyVisible && candidate.IsEffectivelyEnabled);
            // With no usable cancel button, Escape acts like a plain cancel request.
            if (cancel is null) { RequestCancel(); return; }
            if (ControlAutomationPeer.CreatePeerForElement(cancel) is not IInvokeProvider invoke)
                throw new InvalidOperationException("A dialog cancel button must expose IInvokeProvider through its automation peer.");
            // Invoking through the automation peer runs the button's own click handling, including
            // its command.
            invoke.Invoke();
        }
        catch (Exception exception)
        { session.Navigator.Observe(() => session.Navigator.ReportCloseFailureAsync(exception, session.Lifetime)); }
    }
}
