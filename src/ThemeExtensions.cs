namespace Ixvidor.Avalonia;

using Ixvidor.Core.Internal;

using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Hosting;

using System;
using System.Diagnostics.CodeAnalysis;

/// <summary>
/// Registration extensions for theme support.
/// </summary>
/// <example>
/// <code language="csharp">
/// builder.ConfigureTheme(theme => theme.PersistSelection = true);
/// services.UseThemeService&lt;DesktopThemeService&gt;();
/// </code>
/// </example>
public static class ThemeExtensions
{
    /// <summary>
    /// Configures Ixvidor theme options before building a generic host.
    /// </summary>
    /// <param name="builder">The host builder.</param>
    /// <param name="configure">A callback that receives mutable options.</param>
    /// <returns>The same builder for method chaining.</returns>
    public static IHostApplicationBuilder ConfigureTheme(
        this IHostApplicationBuilder builder,
        Action<ThemeOptions> configure)
    {
        ArgumentNullException.ThrowIfNull(builder);

        // Composition state lives on the builder, so calls that use the same builder share it.
        var composition = ModuleComposition.GetOrCreate(builder);
        composition.ThrowIfUnavailable();
        try
        {
            // Throws once service registration is closed, because later option changes would no
            // longer take effect.
            composition.ThrowIfCollectionClosed();
            ArgumentNullException.ThrowIfNull(configure);

            // The callback edits a copy, so a callback that throws leaves the stored options
            // untouched.
            var options = builder.Properties.TryGetValue(typeof(ThemeOptions), out var current)
                ? ((ThemeOptions)current!).Copy()
                : new ThemeOptions();
            configure(options);
            // Copying again validates the variants after the callback has run and stores a
            // snapshot that the callback can no longer change.
            builder.Properties[typeof(ThemeOptions)] = options.Copy();
            return builder;
        }
        catch (Exception exception)
        {
            // Any failure, including a null callback or invalid variants, marks the composition as
            // failed before the exception is rethrown.
            composition.Fail(builder, exception);
            throw;
        }
    }

    /// <summary>
    /// Registers a concrete theme service after any prior theme service registrations.
    /// </summary>
    /// <typeparam name="TService">The desktop theme service type.</typeparam>
    /// <param name="services">The host service collection.</param>
    /// <returns>The same collection.</returns>
    public static IServiceCollection UseThemeService<[DynamicallyAccessedMembers(DynamicallyAccessedMemberTypes.PublicConstructors)] TService>(
        this IServiceCollection services)
        where TService : class, IThemeService
    {
        ArgumentNullException.ThrowIfNull(services);

        // All earlier theme service registrations are removed, so the last call always wins
        // whatever the order of other registrations.
        services.RemoveAll<IThemeService>();
        services.AddSingleton<IThemeService, TService>();
        return services;
    }
}
