using System.ComponentModel;
using Avalonia.Styling;

namespace Ixvidor.Avalonia;

/// <summary>The application's theme variant.</summary>
public interface IThemeService : INotifyPropertyChanged
{
    ThemeVariant RequestedTheme { get; }
    ThemeVariant ActualTheme { get; }

    Task SetAsync(ThemeVariant theme, CancellationToken cancellationToken = default);

    Task ResetAsync(CancellationToken cancellationToken = default);
}
