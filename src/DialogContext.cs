using Ixvidor.Avalonia.Internal;

namespace Ixvidor.Avalonia;

/// <summary>
/// Returned by <see cref="IDialogService.ShowAsync{TViewModel,TResult}(object?, DialogOptions?, CancellationToken)"/>
/// and injected as <see cref="DialogContext"/> inside the dialog's own view scope.
/// </summary>
/// <example><code>
/// public sealed class UserEditViewModel(DialogContext dialog)
/// {
///     private void Save() => dialog.RequestClose(User);
///     private void Cancel() => dialog.RequestCancel();
/// }
///
/// var result = await _dialogs.ShowAsync&lt;UserEditViewModel, User&gt;(
///     new EditUser(User), new DialogOptions { Title = "Edit user" });
/// if (result.Accepted)
/// {
///     await _users.SaveAsync(result.Value);
/// }
/// </code></example>
public sealed class DialogContext
{
    /// <summary>
    /// Null until Attach runs. The context is created empty and tied to its session afterwards.
    /// </summary>
    private DialogSession? _dialog;

    internal DialogContext()
    {
    }

    internal void Attach(DialogSession dialog) => _dialog = dialog;

    /// <summary>
    /// Every public member resolves the session here, so any use before Attach throws
    /// InvalidOperationException.
    /// </summary>
    private DialogSession Dialog =>
        _dialog ?? throw new InvalidOperationException("DialogContext is only available inside a dialog's own view scope.");

    public TInput GetInput<TInput>() => ViewInput.GetRequired<TInput>(Dialog.Input);

    public CancellationToken Lifetime => Dialog.Session.Lifetime;

    public BusyState Busy => Dialog.Session.Busy;

    /// <summary>Close the dialog, reporting success without a value.</summary>
    public void RequestClose() => Dialog.RequestClose(hasValue: false, value: null);

    /// <summary>Close the dialog, reporting success with the provided value.</summary>
    public void RequestClose<TResult>(TResult value) => Dialog.RequestClose(hasValue: true, value);

    /// <summary>Close the dialog, reporting that the user cancelled.</summary>
    public void RequestCancel() => Dialog.RequestCancel();

    /// <summary>
    /// RunAsync hands operation, busy and the token straight to the session, and the returned task
    /// is the session's.
    /// </summary>
    public Task RunAsync(
        Func<CancellationToken, Task> operation,
        BusyState? busy = null,
        CancellationToken cancellationToken = default) =>
        Dialog.Session.RunAsync(operation, busy, cancellationToken);
}
