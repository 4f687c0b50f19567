/*
 * Serves localized strings to Avalonia resource lookups, asking the localization service first and
 * falling back to a snapshot of the built-in desktop texts. The snapshot is filled at construction
 * and refilled when the service reports a culture change, after which the owner is told its hosted
 * resources changed so dependents re-read them. Dispose detaches from the service.
 */
using System.ComponentModel;
using Avalonia.Controls;
using Avalonia.Styling;

namespace Ixvidor.Avalonia.Internal;

/// <summary>Owns the resource lookup and hosted-resource notifications for a desktop application.</summary>
internal sealed class LocalizationResources : ResourceProvider, IDisposable
{
    /// <summary>
    /// Holds every built-in desktop key for the current culture, and keeps answering lookups after
    /// Dispose clears _service.
    /// </summary>
    private readonly Dictionary<string, string> _desktopTexts = new(StringComparer.Ordinal);
    private ILocalizationService? _service;

    /// <summary>Creates a resource provider for the supplied initialized service.</summary>
    public LocalizationResources(ILocalizationService service)
    {
        _service = service;
        CaptureDesktopTexts(service);
        service.PropertyChanged += OnLanguageChanged;
    }

    /// <inheritdoc />
    public override bool HasResources => true;

    /// <inheritdoc />
    public override bool TryGetResource(object key, ThemeVariant? theme, out object? value)
    {
        value = null;
        // Non-string and blank keys are never answered here, leaving other providers to resolve
        // them.
        if (key is not string text || string.IsNullOrWhiteSpace(text)) return false;

        string? resource = null;
        var found = _service?.TryGetText(text, out resource) == true ||
            _desktopTexts.TryGetValue(text, out resource);
        value = resource;
        return found;
    }

    /// <summary>Invalidates desktop text resources when the active culture changes.</summary>
    private void OnLanguageChanged(object? sender, PropertyChangedEventArgs args)
    {
        var service = _service;
        // A null or empty property name signals that all properties changed, so it is handled like
        // a Culture change.
        if (service is null || (!string.IsNullOrEmpty(args.PropertyName) && args.PropertyName != nameof(ILocalizationService.Culture)))
            return;
        CaptureDesktopTexts(service);
        Owner?.NotifyHostedResourcesChanged(ResourcesChangedEventArgs.Create());
    }

    /// <summary>Captures all built-in desktop text resources for <paramref name="service"/>'s current culture.</summary>
    private void CaptureDesktopTexts(ILocalizationService service)
    {
        // Each key falls back from the service's text to the default resource entry for the
        // service culture; a key missing from both throws, which during construction stops the
        // provider from being created.
        foreach (var key in DesktopTextResourceKeys.All)
            _desktopTexts[key] = service.TryGetText(key, out var value) ? value :
                DesktopTextResourceKeys.Defaults.GetString(key, service.Culture) ??
                throw new InvalidOperationException($"The built-in desktop text resource '{key}' was not found.");
    }

    /// <inheritdoc />
    public void Dispose()
    {
        var service = _service;
        _service = null;
        if (service is not null) service.PropertyChanged -= OnLanguageChanged;
    }
}
