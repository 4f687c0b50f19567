/*
 * A view whose named text blocks the localization tests read by name.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Ixvidor.Avalonia.Tests;

public sealed partial class TextsView : UserControl
{
    public TextsView() => AvaloniaXamlLoader.Load(this);

    public string? Text(string name) => this.FindControl<TextBlock>(name)!.Text;
}
