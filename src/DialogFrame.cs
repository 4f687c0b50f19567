/*
 * Hosts a dialog's view inside a content control that exposes a title, a dialog kind and a close
 * command for templates to bind. When built from a session, it takes the session's kind and view,
 * follows the session's title into Title, and copies the close-dialog text into the control's own
 * resources. Without a session the close command stays disabled.
 */
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Ixvidor.Avalonia.Internal;

namespace Ixvidor.Avalonia;

public sealed class DialogFrame : ContentControl
{
    public static readonly DirectProperty<DialogFrame, string> TitleProperty =
        AvaloniaProperty.RegisterDirect<DialogFrame, string>(
            nameof(Title), static control => control.Title);

    public static readonly DirectProperty<DialogFrame, DialogKind> KindProperty =
        AvaloniaProperty.RegisterDirect<DialogFrame, DialogKind>(
            nameof(Kind), static control => control.Kind);

    public static readonly DirectProperty<DialogFrame, ICommand?> CloseCommandProperty =
        AvaloniaProperty.RegisterDirect<DialogFrame, ICommand?>(
            nameof(CloseCommand), static control => control.CloseCommand);

    private readonly DialogSession? _dialog;
    private string _title = string.Empty;

    /// <summary>The parameterless constructor lets XAML use DialogFrame as a template root.</summary>
    public DialogFrame()
    {
        // The command can run only once a session is attached, and running it cancels the dialog
        // instead of closing it with a value.
        CloseCommand = new DialogCommand(_ => _dialog!.RequestCancel(), _ => _dialog is not null);
    }

    internal DialogFrame(DialogSession dialog)
        : this()
    {
        _dialog = dialog;
        // Title has only a getter, so SetAndRaise is what notifies bindings.
        dialog.ObserveTitle(title => SetAndRaise(TitleProperty, ref _title, title));
        Kind = dialog.Kind;
        Content = dialog.Session.View;

        dialog.ObserveText(DesktopTextResourceKeys.CloseDialogText, text =>
            Resources[DesktopTextResourceKeys.CloseDialogText] = text);
    }

    public string Title => _title;
    public DialogKind Kind { get; }
    public ICommand? CloseCommand { get; }
}
