using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Microsoft.Extensions.DependencyInjection;
using Confio;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Ixvidor.Avalonia.Internal;

/// <summary>Describes an additional localization source supplied by library registration.</summary>
internal sealed record LocalizationSourceRegistration(
    string Description,
    Func<IServiceProvider, ILocalizationSource> Create);

/// <summary>Provides a named override for runtime translation catalogs.</summary>
/// <param name="Key">The localized value key.</param>
/// <param name="Text">The replacement text.</param>
/// <param name="Culture">An optional culture qualifier.</param>
internal sealed record LocalizationOverride(string Owner, string Key, string Text, string? Culture);
