using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;

namespace Ixvidor.Avalonia;

/// <summary>The current UI culture and its texts.</summary>
public interface ILocalizationService : INotifyPropertyChanged
{
    CultureInfo Culture { get; }
    IReadOnlyList<CultureInfo> AvailableCultures { get; }

    bool TryGetText(string key, [NotNullWhen(true)] out string? text);

    Task SetAsync(string culture, CancellationToken cancellationToken = default);

    Task ResetAsync(CancellationToken cancellationToken = default);
}

/// <summary>Supplies the texts of one exact culture.</summary>
public interface ILocalizationSource
{
    ValueTask<IReadOnlyDictionary<string, string>> LoadAsync(
        CultureInfo culture, CancellationToken cancellationToken = default);
}
