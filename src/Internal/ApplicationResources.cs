/*
 * Merges framework-owned resource dictionaries and styles into an Avalonia application's resources
 * and styles, and removes them again. Mount must run on the UI thread. It puts a localization
 * provider first among the merged dictionaries, then adds dictionaries and styles built from
 * registrations in the service provider, in registration order and ahead of the application's own
 * entries. Dispose undoes this in reverse order and collects every removal failure into one
 * AggregateException, so one failing entry does not stop the rest from being detached.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Styling;
using Avalonia.Threading;
using Microsoft.Extensions.DependencyInjection;

namespace Ixvidor.Avalonia.Internal;

internal sealed class ApplicationResources : IDisposable
{
    private readonly Styles _styles;
    private readonly IResourceDictionary _resources;
    private readonly List<Styles> _ownedStyles = [];
    private readonly List<IResourceProvider> _ownedResources = [];
    private LocalizationResources? _localization;

    public ApplicationResources(Application application)
    {
        _styles = application.Styles;
        _resources = application.Resources;
    }

    public void Mount(IServiceProvider services)
    {
        Dispatcher.UIThread.VerifyAccess();
        _localization = new LocalizationResources(services.GetRequiredService<ILocalizationService>());
        _ownedResources.Add(_localization);
        _resources.MergedDictionaries.Insert(0, _localization);
        foreach (var registration in services.GetServices<Registration<ResourceDictionary>>())
        {
            var dictionary = registration.Create();
            _ownedResources.Add(dictionary);
            // Count - 1 is the new entry's position among the owned providers. With localization
            // at 0, the first registered dictionary goes to 1 and the second to 2, all before
            // dictionaries the application already had.
            _resources.MergedDictionaries.Insert(_ownedResources.Count - 1, dictionary);
        }
        foreach (var registration in services.GetServices<Registration<Styles>>())
        {
            var styles = registration.Create();
            _ownedStyles.Add(styles);
            // Same scheme for styles, starting at index 0 because no style is owned before this
            // loop.
            _styles.Insert(_ownedStyles.Count - 1, styles);
        }
    }

    public void DetachLocalization() => _localization?.Dispose();

    public void Dispose()
    {
        Dispatcher.UIThread.VerifyAccess();
        var errors = new List<Exception>();
        // The localization provider is also in _ownedResources, so besides being disposed here it
        // is removed from the merged dictionaries below.
        try { DetachLocalization(); } catch (Exception error) { errors.Add(error); }
        foreach (var styles in _ownedStyles.AsEnumerable().Reverse())
        {
            try { _ = _styles.Remove(styles); } catch (Exception error) { errors.Add(error); }
        }
        foreach (var resources in _ownedResources.AsEnumerable().Reverse())
        {
            try { _ = _resources.MergedDictionaries.Remove(resources); } catch (Exception error) { errors.Add(error); }
        }
        if (errors.Count > 0) throw new AggregateException("Application resource removal failed.", errors);
    }

    internal sealed record Registration<T>(Type Type, Func<T> Factory) where T : class, IResourceProvider
    {
        public T Create()
        {
            var value = Factory() ?? throw new InvalidOperationException($"Resource factory '{Type}' returned null.");
            // Rejecting an instance that already has an Owner means a factory cannot return an
            // object that is attached somewhere else.
            return value.Owner is not null
                ? throw new InvalidOperationException($"Resource factory '{Type}' must return a new, unowned instance.")
                : value;
        }
    }
}
