/*
 * Builds a fixed-width, non-resizable error window centred on screen, with a wrapped message and a
 * single button that closes it. The title, message and button text are looked up from desktop text
 * resources against the new window, and the window is returned without being shown.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace Ixvidor.Avalonia.Internal;

internal static class FatalErrorDialog
{
    public static Window CreateWindow()
    {
        // Must run on the UI thread; VerifyAccess throws otherwise.
        Dispatcher.UIThread.VerifyAccess();
        var dialog = new Window
        {
            Width = 420,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterScreen
        };
        // The title is set after construction because the lookup needs the window, which cannot be
        // referenced inside its own initializer.
        dialog.Title = DesktopTextResourceKeys.Get(dialog, DesktopTextResourceKeys.ErrorTitle);
        // The button is both default and cancel, so Enter and Escape both close the window.
        var dismiss = new Button
        {
            Content = DesktopTextResourceKeys.Get(dialog, DesktopTextResourceKeys.AcceptText),
            MinWidth = 80,
            HorizontalAlignment = HorizontalAlignment.Right,
            IsDefault = true,
            IsCancel = true
        };
        dismiss.Click += (_, _) => dialog.Close();
        dialog.Content = new StackPanel
        {
            Margin = new Thickness(24),
            Spacing = 24,
            Children =
            {
                new TextBlock
                {
                    Text = DesktopTextResourceKeys.Get(dialog, DesktopTextResourceKeys.UnhandledErrorMessage),
                    TextWrapping = TextWrapping.Wrap
                },
                dismiss
            }
        };
        return dialog;
    }
}
