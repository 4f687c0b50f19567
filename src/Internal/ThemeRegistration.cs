/*
 * Completes theme setup on a host builder. It takes any ThemeOptions left in builder.Properties,
 * or defaults, and registers settings only when selection persistence is on. It registers the
 * theme service as a singleton unless one already exists. It then adds a hosted adapter that
 * passes host lifecycle calls on to whichever IThemeService is resolved.
 */
using Confio;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Ixvidor.Core;

namespace Ixvidor.Avalonia.Internal;

/// <summary>Connects the service to the Avalonia desktop host without creating a platform dependency.</summary>
internal static class ThemeRegistration
{
    public static void Complete(IHostApplicationBuilder builder)
    {
        // Remove both reads and clears the entry, so a second call finds nothing there and falls
        // back to new default options.
        var options = builder.Properties.Remove(typeof(ThemeOptions), out var value)
            ? (ThemeOptions)value!
            : new();
        if (options.PersistSelection)
            builder.AddSettings(ThemeSettingsContext.Default);
        // TryAdd keeps an IThemeService that is already registered. The factory resolves settings
        // only when persistence is on and passes null otherwise, and that null is what turns off
        // persistence inside ThemeService.
        builder.Services.TryAddSingleton<IThemeService>(
            services => new ThemeService(
                options,
                options.PersistSelection ? services.GetRequiredService<ISettings<ThemeSettings>>() : null,
                services.GetRequiredService<ILogger<ThemeService>>()));
        builder.Services.AddHostedService<ThemeLifetime>();
    }

    /// <summary>
    /// Each hook forwards only if the resolved service implements the matching interface, and
    /// otherwise completes at once. For ThemeService, which implements IHostedService but not
    /// IHostedLifecycleService, only StartAsync and StopAsync reach it.
    /// </summary>
    private sealed class ThemeLifetime(IThemeService service) : IHostedLifecycleService
    {
        public Task StartingAsync(CancellationToken cancellationToken) =>
            service is IHostedLifecycleService lifecycle
                ? lifecycle.StartingAsync(cancellationToken)
                : Task.CompletedTask;

        public Task StartAsync(CancellationToken cancellationToken) =>
            service is IHostedService hosted
                ? hosted.StartAsync(cancellationToken)
                : Task.CompletedTask;

        public Task StartedAsync(CancellationToken cancellationToken) =>
            service is IHostedLifecycleService lifecycle
                ? lifecycle.StartedAsync(cancellationToken)
                : Task.CompletedTask;

        public Task StoppingAsync(CancellationToken cancellationToken) =>
            service is IHostedLifecycleService lifecycle
                ? lifecycle.StoppingAsync(cancellationToken)
                : Task.CompletedTask;

        public Task StopAsync(CancellationToken cancellationToken) =>
            service is IHostedService hosted
                ? hosted.StopAsync(cancellationToken)
                : Task.CompletedTask;

        public Task StoppedAsync(CancellationToken cancellationToken) =>
            service is IHostedLifecycleService lifecycle
                ? lifecycle.StoppedAsync(cancellationToken)
                : Task.CompletedTask;
    }
}
