/*
 * Service-wide defaults: the presentation mode and an optional factory for dialog windows.
 */
using Avalonia.Controls;

namespace Ixvidor.Avalonia;

public sealed class DialogServiceOptions
{
    public DialogPresentation DefaultPresentation { get; set; }

    public Func<DialogKind, Window>? CreateWindow { get; set; }
}
