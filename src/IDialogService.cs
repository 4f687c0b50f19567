namespace Ixvidor.Avalonia;

/// <summary>Shows dialogs and built-in messages for the view it is resolved in.</summary>
public interface IDialogService
{
    Task<DialogResult<TResult>> ShowAsync<TViewModel, TResult>(
        object? input = null, DialogOptions? options = null, CancellationToken cancellationToken = default)
        where TViewModel : class;

    Task<DialogResult> ShowAsync<TViewModel>(
        object? input = null, DialogOptions? options = null, CancellationToken cancellationToken = default)
        where TViewModel : class;

    Task<DialogChoice> ShowMessageAsync(
        string message, DialogButtons buttons = DialogButtons.Ok, DialogOptions? options = null,
        CancellationToken cancellationToken = default);

    Task<bool> ConfirmAsync(string message, DialogOptions? options = null, CancellationToken cancellationToken = default);

    Task ShowErrorAsync(string message, DialogOptions? options = null, CancellationToken cancellationToken = default);

    /// <summary>Finds a named <see cref="DialogHost"/> of the current view.</summary>
    DialogHostTarget GetHost(string name);
}
