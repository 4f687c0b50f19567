/*
 * Opens modal dialogs for view models and for built-in messages, confirmations and errors. Each
 * public entry marshals onto the UI thread and funnels into OpenAsync, which takes the current
 * view session from the navigator, picks exactly one view registration, settles on overlay or
 * window presentation and a host, then hands everything to a new DialogSession and awaits its
 * outcome. Callers turn that DialogOutcome into their typed results and return defaults when it
 * was not accepted. DialogCommand is a small delegate-backed ICommand.
 */
using System;
using System.Linq;

using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Avalonia.Controls;
using Avalonia.Threading;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace Ixvidor.Avalonia.Internal;

/// <summary>
/// CanExecute is true when no predicate is given. The CanExecuteChanged accessors discard handlers,
/// so subscribers are never notified. Execute checks CanExecute again, so a direct call while
/// disabled does nothing.
/// </summary>
internal sealed class DialogCommand(Action<object?> execute, Func<object?, bool>? canExecute = null) : ICommand
{
    public event EventHandler? CanExecuteChanged { add { } remove { } }
    public bool CanExecute(object? parameter) => canExecute?.Invoke(parameter) ?? true;
    public void Execute(object? parameter) { if (CanExecute(parameter)) execute(parameter); }
}

internal sealed class DialogService(
    IServiceProvider services,
    RegionNavigator navigator,
    IOptions<DialogServiceOptions> configuration) : IDialogService
{
    /// <inheritdoc />
    public async Task<DialogResult<TResult>> ShowAsync<TViewModel, TResult>(
        object? input,
        DialogOptions? options,
        CancellationToken cancellationToken)
        where TViewModel : class
    {
        var outcome = await Dispatcher.UIThread.InvokeAsync(() => OpenAsync(
            typeof(TViewModel),
            input,
            options,
            typeof(TResult),
            value => value is TResult || (value is null && default(TResult) is null),
            null,
            DialogKind.Business,
            cancellationToken));
        // Value is cast only for an accepted outcome; any other outcome returns the default
        // result.
        return outcome.Accepted ? new DialogResult<TResult>((TResult)outcome.Value!) : default;
    }

    /// <inheritdoc />
    public async Task<DialogResult> ShowAsync<TViewModel>(
        object? input,
        DialogOptions? options,
        CancellationToken cancellationToken)
        where TViewModel : class
    {
        var outcome = await Dispatcher.UIThread.InvokeAsync(() => OpenAsync(
            typeof(TViewModel),
            input,
            options,
            null,
            null,
            null,
            DialogKind.Business,
            cancellationToken));
        // No result type or predicate is passed, so only the accepted flag is reported.
        return new DialogResult(outcome.Accepted);
    }

    /// <inheritdoc />
    public Task<DialogChoice> ShowMessageAsync(
        string message,
        DialogButtons buttons,
        DialogOptions? options,
        CancellationToken cancellationToken) =>
        ShowMessageCoreAsync(message, buttons, DialogKind.Message, options, cancellationToken);

    private async Task<DialogChoice> ShowMessageCoreAsync(
        string message,
        DialogButtons buttons,
        DialogKind kind,
        DialogOptions? options,
        CancellationToken cancellationToken,
        string? messageResource = null)
    {
        // Validation runs before dispatching: a blank message, or a buttons value cast from an
        // undefined integer, throws at once on the caller's thread.
        ArgumentException.ThrowIfNullOrWhiteSpace(message);
        if (!Enum.IsDefined(buttons)) throw new ArgumentOutOfRangeException(nameof(buttons));
        // A null view model type selects the built-in message path, where the message travels as
        // the input.
        var outcome = await Dispatcher.UIThread.InvokeAsync(() => OpenAsync(
            null,
            message,
            options,
            typeof(DialogChoice),
            value => value is DialogChoice,
            buttons,
            kind,
            cancellationToken,
            messageResource));
        // A canceled session yields default(DialogChoice), so ConfirmAsync returns true only for
        // an explicit Ok.
        return outcome.Accepted ? (DialogChoice)outcome.Value! : default;
    }

    /// <inheritdoc />
    public async Task<bool> ConfirmAsync(
        string message,
        DialogOptions? options,
        CancellationToken cancellationToken) =>
        await ShowMessageCoreAsync(message, DialogButtons.OkCancel, DialogKind.Confirmation, options, cancellationToken)
        == DialogChoice.Ok;

    /// <inheritdoc />
    public async Task ShowErrorAsync(string message, DialogOptions? options, CancellationToken cancellationToken) =>
        await ShowMessageCoreAsync(message, DialogButtons.Ok, DialogKind.Error, options, cancellationToken);

    /// <summary>
    /// The key is used as the message, which satisfies the non-blank check, and is also passed as
    /// messageResource to the message view.
    /// </summary>
    internal async Task ShowResourceErrorAsync(string key, CancellationToken cancellationToken) =>
        await ShowMessageCoreAsync(key, DialogButtons.Ok, DialogKind.Error, null, cancellationToken, key);

    /// <inheritdoc />
    public DialogHostTarget GetHost(string name)
    {
        // Throws off the UI thread, outside a view session, or when the named host is absent or
        // its Target has been cleared.
        Dispatcher.UIThread.VerifyAccess();
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        var session = RequireSession();
        return session.DialogHosts.TryGetValue(name, out var host) && host.Target is { } target
            ? target
            : throw new InvalidOperationException($"Dialog host '{name}' is not attached in the current view scope.");
    }

    private ViewSession RequireSession()
        => navigator.Session ?? throw new InvalidOperationException("The dialog service is only available inside a framework view session.");

    private async Task<DialogOutcome> OpenAsync(
        Type? viewModel,
        object? input,
        DialogOptions? options,
        Type? resultType,
        Func<object?, bool>? acceptsResult,
        DialogButtons? buttons,
        DialogKind kind,
        CancellationToken token,
        string? messageResource = null)
    {
        // Cancellation is checked before any lookup; the same token is also handed to the dialog
        // session.
        token.ThrowIfCancellationRequested();
        var session = RequireSession();
        if (session.Navigator.Ending)
            throw new ObjectDisposedException(nameof(IDialogService));
        options ??= new();
        var context = ViewCallback.Current;
        // A dialog is blocking when it is requested from an unfinished view callback of this same
        // session that allows dialogs; only then is that callback's cancellation token forwarded.
        var blocking = context is { AllowsDialog: true, Finished.IsCompleted: false }
            && ReferenceEquals(context.Session, session);
        var cancellation = blocking ? context!.Cancellation : default;
        // The owner window must always be visible, but the view itself only needs to be visible
        // for non-blocking requests.
        if (!session.Window.IsVisible || (!blocking && !session.View.IsEffectivelyVisible))
            throw new InvalidOperationException("The dialog owner is not visible.");
        ViewRegistration? view = null;
        if (viewModel is not null)
        {
            var matches = services.GetServices<ViewRegistration>()
                .Where(registration => registration.ViewModelType == viewModel
                    && (options.ViewName is null || registration.Name == options.ViewName))
                .ToArray();
            // Matching uses the view model type and the optional ViewName; zero or several matches
            // both throw, with messages that tell the two cases apart.
            if (matches.Length != 1)
                throw new InvalidOperationException(
                    matches.Length == 0
                        ? $"Dialog ViewModel '{viewModel}' is not registered with the requested view name."
                        : $"Dialog ViewModel '{viewModel}' has multiple views. Specify DialogOptions.ViewName.");
            view = matches[0];
            if (typeof(Window).IsAssignableFrom(view.ViewType))
                throw new InvalidOperationException(
                    "A dialog view must be content, not a Window. Configure the window shell separately.");
        }
        else if (options.ViewName is not null)
        {
            // Built-in messages have no application view to choose, so a ViewName is rejected.
            throw new ArgumentException("Built-in messages do not select an application view.", nameof(options));
        }
        var settings = configuration.Value;
        var containingDialog = session.ContainingDialog;
        // Precedence: the explicit option, then the containing dialog's presentation, then the
        // configured default. An undefined cast value is rejected below.
        var presentation = options.Presentation ?? containingDialog?.Presentation
            ?? settings.DefaultPresentation;
        if (!Enum.IsDefined(presentation))
            throw new ArgumentOutOfRangeException(nameof(options), "The dialog presentation is invalid.");
        var windows = session.WindowState;
        DialogHost? host = null;
        if (options.Host is { } target)
        {
            // Only an explicit Window option conflicts with a host; an inherited Window
            // presentation is overridden to Overlay below.
            if (options.Presentation == DialogPresentation.Window)
            {
                throw new ArgumentException("A dialog host cannot be combined with Window presentation.",
                    nameof(options));
            }
            host = target.Host;
            // The host must still point at this target and belong to the same window state as the
            // session.
            if (!ReferenceEquals(host.Target, target) || !ReferenceEquals(host.Owner?.WindowState, windows))
                throw new InvalidOperationException("The dialog host has detached or belongs to another window.");
            presentation = DialogPresentation.Overlay;
        }
        else if (blocking && (!session.IsInteractive || windows.IsCovered(session)))
        {
            windows = await windows.ResolveTopWindowAsync(session, cancellation, token);
            if (session.Navigator.Ending)
                throw new ObjectDisposedException(nameof(IDialogService));
            token.ThrowIfCancellationRequested();
            if (!session.Window.IsVisible)
                throw new InvalidOperationException("The dialog owner is not visible.");
            // Here presentation falls back to Window, not to the inherited or configured value.
            presentation = options.Presentation ?? DialogPresentation.Window;
        }
        if (presentation == DialogPresentation.Overlay)
        {
            // A nested overlay reuses its containing dialog's host when both share a surface;
            // otherwise the window state's root host is used.
            host ??= containingDialog?.Presentation == DialogPresentation.Overlay
                && ReferenceEquals(containingDialog.Surface, windows)
                    ? containingDialog.Host
                    : windows.RootHost;
            if (host?.Target is null || !host.IsEffectivelyVisible || host.Owner.Navigator.Ending)
                throw new InvalidOperationException("Overlay presentation requires a visible, attached DialogHost.");
        }
        // Final availability check against the chosen window state, host and blocking mode.
        windows.VerifyAvailable(session, host, blocking);
        var dialogSession = new DialogSession(
            services,
            session,
            windows,
            host,
            options,
            kind,
            resultType,
            acceptsResult,
            input,
            settings.CreateWindow,
            token,
            cancellation);
        // Only ShowMessageCoreAsync passes a null view model, and it always supplies a string
        // message and a buttons value, so both casts hold on this path.
        view ??= DialogMessages.CreateRegistration(
            dialogSession,
            (string)input!,
            buttons!.Value,
            messageResource);
        return await dialogSession.OpenAsync(view);
    }
}
