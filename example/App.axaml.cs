using Avalonia;
using Avalonia.Markup.Xaml;

namespace Ixvidor.Example;

public sealed class App : Application
{
    public override void Initialize() => AvaloniaXamlLoader.Load(this);
}
