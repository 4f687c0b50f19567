/*
 * Finishes localization setup on a host builder: it consumes any LocalizationOptions stored in the
 * builder properties, optionally registers persisted settings, adds the built-in desktop text
 * source, and registers a singleton ILocalizationService. That service is built from every source
 * registration and override in the container. A hosted service then forwards the host's start and
 * stop phases to whichever ILocalizationService is resolved.
 */
using System.ComponentModel.DataAnnotations;
using Confio;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Ixvidor.Core;

namespace Ixvidor.Avalonia.Internal;

/// <summary>Wires desktop localization into assembled applications.</summary>
internal static class LocalizationRegistration
{
    /// <summary>Completes localization registration after the app model has run.</summary>
    public static void Complete(IHostApplicationBuilder builder)
    {
        // Remove both reads and consumes the stored options, so a second call finds no entry and
        // falls back to a fresh LocalizationOptions with its defaults.
        var options = builder.Properties.Remove(typeof(LocalizationOptions), out object? value)
            ? (LocalizationOptions)value!
            : new LocalizationOptions();
        // Settings are registered only when selection is persisted; the factory below checks the
        // same flag to decide whether to resolve ISettings<LocalizationSettings> or pass null, so
        // the two checks must stay in step.
        if (options.PersistSelection)
            builder.AddSettings(LocalizationSettingsContext.Default);
        builder.Services.AddSingleton(new LocalizationSourceRegistration(
            "Ixvidor.Avalonia: DesktopTexts",
            _ => new ResxLocalizationSource(DesktopTextResourceKeys.Defaults)));
        // TryAddSingleton keeps any ILocalizationService registered earlier; the factory runs on
        // first resolution and receives every registered source, including the desktop one added
        // above, plus every override.
        builder.Services.TryAddSingleton<ILocalizationService>(services => new LocalizationService(
            options,
            services.GetServices<LocalizationSourceRegistration>(),
            services.GetServices<LocalizationOverride>(),
            services,
            options.PersistSelection ? services.GetRequiredService<ISettings<LocalizationSettings>>() : null,
            services.GetRequiredService<ILogger<LocalizationService>>()));
        // The lifetime is added whichever implementation won the TryAdd, and each phase just
        // completes when that implementation lacks the matching hosting interface.
        builder.Services.AddHostedService<LocalizationLifetime>();
    }

    /// <summary>Starts and stops the owned localization service.</summary>
    private sealed class LocalizationLifetime(ILocalizationService service) : IHostedLifecycleService
    {
        /// <inheritdoc />
        public Task StartingAsync(CancellationToken cancellationToken)
        {
            return service is IHostedLifecycleService lifecycle
                ? lifecycle.StartingAsync(cancellationToken)
                : Task.CompletedTask;
        }

        /// <inheritdoc />
        public Task StartAsync(CancellationToken cancellationToken)
        {
            return service is IHostedService hosted
                ? hosted.StartAsync(cancellationToken)
                : Task.CompletedTask;
        }

        /// <inheritdoc />
        public Task StartedAsync(CancellationToken cancellationToken)
        {
            return service is IHostedLifecycleService lifecycle
                ? lifecycle.StartedAsync(cancellationToken)
                : Task.CompletedTask;
        }

        /// <inheritdoc />
        public Task StoppingAsync(CancellationToken cancellationToken)
        {
            return service is IHostedLifecycleService lifecycle
                ? lifecycle.StoppingAsync(cancellationToken)
                : Task.CompletedTask;
        }

        /// <inheritdoc />
        public Task StopAsync(CancellationToken cancellationToken)
        {
            return service is IHostedService hosted
                ? hosted.StopAsync(cancellationToken)
                : Task.CompletedTask;
        }

        /// <inheritdoc />
        public Task StoppedAsync(CancellationToken cancellationToken)
        {
            return service is IHostedLifecycleService lifecycle
                ? lifecycle.StoppedAsync(cancellationToken)
                : Task.CompletedTask;
        }
    }
}
