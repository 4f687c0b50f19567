/*
 * Loads the paired XAML resource dictionary and builds a dialog layer: a grid with a dimming
 * overlay beneath the dialog frame, and presses on that overlay can cancel the dialog.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Styling;

namespace Ixvidor.Avalonia.Internal;

internal sealed class DialogResources : ResourceDictionary
{
    public DialogResources()
    {
        AvaloniaXamlLoader.Load(this);
    }

    internal static Control CreateLayer(DialogSession dialog)
    {
        // Alpha 110 of 255 dims what lies beneath.
        var overlay = new Border { Background = new SolidColorBrush(Color.FromArgb(110, 0, 0, 0)) };
        overlay.PointerPressed += (_, args) =>
        {
            // Handled even when closing is off, so presses never reach controls behind the layer.
            args.Handled = true;
            if (dialog.Options.CloseOnOverlayClick)
            {
                dialog.RequestCancel();
            }
        };

        var layer = new Grid();
        layer.Children.Add(overlay);
        // Added after the overlay, so the frame draws above it.
        layer.Children.Add(new DialogFrame(dialog));
        layer.Focusable = true;
        // Cycle keeps Tab inside the layer, going round its children.
        KeyboardNavigation.SetTabNavigation(layer, KeyboardNavigationMode.Cycle);
        return layer;
    }
}
