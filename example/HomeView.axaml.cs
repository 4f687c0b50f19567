using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Ixvidor.Example;

public sealed partial class HomeView : UserControl
{
    public HomeView() => AvaloniaXamlLoader.Load(this);
}
