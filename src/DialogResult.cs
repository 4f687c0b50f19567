namespace Ixvidor.Avalonia;

/// <summary>
/// The outcome of a dialog that produces no value, returned by
/// <see cref="IDialogService.ShowAsync{TViewModel}(object?, DialogOptions?, CancellationToken)"/>.
/// </summary>
/// <example><code>
/// using Ixvidor.Avalonia;
///
/// var result = await dialogs.ShowAsync&lt;UserEditViewModel&gt;(new EditUser(User));
/// if (result.Accepted)
/// {
///     await SaveUserAsync();
/// }
/// </code></example>
public readonly record struct DialogResult(bool Accepted);

/// <summary>
/// The outcome of a dialog that produces a value, returned by
/// <see cref="IDialogService.ShowAsync{TViewModel,TResult}(object?, DialogOptions?, CancellationToken)"/>.
/// </summary>
/// <example><code>
/// var result = await dialogs.ShowAsync&lt;UserEditViewModel, User&gt;(new EditUser(User));
/// var saved = result.Accepted ? result.Value : null;
/// </code></example>
public readonly struct DialogResult<TResult>
{
    /// <summary>
    /// default(DialogResult&lt;TResult&gt;) has Accepted false, so only the constructor yields an
    /// accepted result. Reading Value on a default result throws.
    /// </summary>
    private readonly TResult? _value;

    public DialogResult(TResult value)
    {
        _value = value;
        Accepted = true;
    }

    public bool Accepted { get; }

    /// <summary>
    /// An accepted result can still hold null when the dialog closed with a null value.
    /// </summary>
    public TResult? Value =>
        Accepted
            ? _value
            : throw new InvalidOperationException("A cancelled dialog has no result value.");
}
