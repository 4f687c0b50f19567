/*
 * Shows a message with a set of answer buttons, exposing the message, kind, button set and one
 * choose command that templates bind with a DialogChoice parameter. Built from a session, it can
 * follow a text resource for the message and copies the accept, cancel, yes and no texts into its
 * own resources. Choosing Cancel cancels the session, and any other allowed choice closes it with
 * that choice as the result value.
 */
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls.Primitives;
using Ixvidor.Avalonia.Internal;

namespace Ixvidor.Avalonia;

public sealed class DialogMessage : TemplatedControl
{
    public static readonly DirectProperty<DialogMessage, string> MessageProperty =
        AvaloniaProperty.RegisterDirect<DialogMessage, string>(
            nameof(Message), static control => control.Message);

    public static readonly DirectProperty<DialogMessage, DialogKind> KindProperty =
        AvaloniaProperty.RegisterDirect<DialogMessage, DialogKind>(
            nameof(Kind), static control => control.Kind);

    public static readonly DirectProperty<DialogMessage, DialogButtons> ButtonsProperty =
        AvaloniaProperty.RegisterDirect<DialogMessage, DialogButtons>(
            nameof(Buttons), static control => control.Buttons);

    public static readonly DirectProperty<DialogMessage, ICommand?> ChooseCommandProperty =
        AvaloniaProperty.RegisterDirect<DialogMessage, ICommand?>(
            nameof(ChooseCommand), static control => control.ChooseCommand);

    private readonly DialogSession? _dialog;
    private string _message = string.Empty;

    /// <summary>
    /// Message is the value left on the instance made from XAML; the session constructor replaces
    /// it with the session's kind.
    /// </summary>
    public DialogKind Kind { get; } = DialogKind.Message;

    /// <summary>The parameterless constructor lets XAML use DialogMessage as a template root.</summary>
    public DialogMessage()
    {
        ChooseCommand = new DialogCommand(Choose, CanChoose);
    }

    internal DialogMessage(DialogSession dialog, string message, DialogButtons buttons, string? messageResource = null)
        : this()
    {
        _dialog = dialog;
        // Set first so Message has text even when no resource is followed.
        _message = message;
        Kind = dialog.Kind;
        Buttons = buttons;

        if (messageResource is not null)
        {
            dialog.ObserveText(messageResource, text => SetAndRaise(MessageProperty, ref _message, text));
        }

        foreach (var key in new[] { DesktopTextResourceKeys.AcceptText, DesktopTextResourceKeys.CancelText, DesktopTextResourceKeys.YesText, DesktopTextResourceKeys.NoText })
        {
            // Each loop pass has its own key variable, so each callback writes the key it was made
            // for.
            dialog.ObserveText(key, text => Resources[key] = text);
        }
    }

    public string Message => _message;
    public DialogButtons Buttons { get; }
    public ICommand? ChooseCommand { get; }

    /// <summary>
    /// Without a session nothing can run. Cancel is always allowed; with YesNoCancel only Yes and
    /// No are also allowed, and with any other button set only Ok, so Ok under YesNoCancel is
    /// refused.
    /// </summary>
    private bool CanChoose(object? value) =>
        _dialog is not null &&
        value is DialogChoice choice &&
        (choice == DialogChoice.Cancel ||
         (Buttons == DialogButtons.YesNoCancel
             ? choice is DialogChoice.Yes or DialogChoice.No
             : choice == DialogChoice.Ok));

    private void Choose(object? value)
    {
        if ((DialogChoice)value! == DialogChoice.Cancel)
        {
            _dialog!.RequestCancel();
        }
        else
        {
            // The boxed DialogChoice itself becomes the result value.
            _dialog!.RequestClose(true, value);
        }
    }
}
