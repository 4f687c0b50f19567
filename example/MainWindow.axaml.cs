using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Ixvidor.Example;

public sealed partial class MainWindow : Window
{
    public MainWindow() => AvaloniaXamlLoader.Load(this);
}
