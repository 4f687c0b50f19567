/*
 * Builds the registration that shows a built-in message inside a dialog session, and shows an
 * error whose text is given by a resource key, routing it through DialogService when that is the
 * service supplied.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Threading;

namespace Ixvidor.Avalonia.Internal;

internal static class DialogMessages
{
    public static ViewRegistration CreateRegistration(
        DialogSession dialog,
        string message,
        DialogButtons buttons,
        string? messageResource = null) =>
        new(
            typeof(DialogMessage),
            typeof(object),
            () => new DialogMessage(dialog, message, buttons, messageResource),
            static _ => new object());

    internal static async Task ShowResourceErrorAsync(
        IDialogService dialogs,
        Window owner,
        string key,
        CancellationToken cancellationToken)
    {
        if (dialogs is DialogService service)
        {
            await service.ShowResourceErrorAsync(key, cancellationToken);
            return;
        }
        // Other IDialogService implementations get the text resolved on the UI thread against the
        // owner window and then shown as a plain error.
        var message = await Dispatcher.UIThread.InvokeAsync(() => DesktopTextResourceKeys.Get(owner, key));
        await dialogs.ShowErrorAsync(message, null, cancellationToken);
    }
}
