/*
 * Resource dictionary populated from its paired XAML markup on construction.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Ixvidor.Avalonia.Internal;

internal sealed class BusyResources : ResourceDictionary
{
    public BusyResources()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
