namespace Ixvidor.Avalonia;

/// <summary>
/// Overrides applied when showing a dialog, consumed by
/// <see cref="IDialogService.ShowAsync{TViewModel,TResult}(object?, DialogOptions?, CancellationToken)"/>
/// and its non-generic counterpart.
/// </summary>
/// <example><code>
/// var options = new DialogOptions
/// {
///     Title = "Edit user",
///     Presentation = DialogPresentation.Overlay,
/// };
/// </code></example>
public sealed record DialogOptions
{
    public string? ViewName { get; init; }

    public DialogPresentation? Presentation { get; init; }

    public DialogHostTarget? Host { get; init; }

    public string? Title { get; init; }

    /// <summary>
    /// Unlike the nullable members, both close gestures default to true, so closing by Escape or
    /// overlay click must be switched off explicitly.
    /// </summary>
    public bool CloseOnEscape { get; init; } = true;

    public bool CloseOnOverlayClick { get; init; } = true;
}
