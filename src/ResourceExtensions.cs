namespace Ixvidor.Avalonia;

using global::Avalonia.Controls;
using global::Avalonia.Styling;

using Ixvidor.Avalonia.Internal;

using Microsoft.Extensions.DependencyInjection;

using System;
using System.Linq;

/// <summary>
/// Registration extensions for Avalonia resources.
/// </summary>
/// <example>
/// <code language="csharp">
/// services.AddResources&lt;Resources&gt;();
/// services.AddStyles&lt;Styles&gt;();
/// </code>
/// </example>
public static class ResourceExtensions
{
    /// <summary>
    /// Registers a shared application style class for application and each window.
    /// </summary>
    /// <typeparam name="TStyles">A styles class with a public parameterless constructor.</typeparam>
    /// <param name="services">The host service collection.</param>
    /// <returns>The same collection.</returns>
    public static IServiceCollection AddStyles<TStyles>(this IServiceCollection services)
        where TStyles : Styles, new()
        => services.AddStyles(static () => new TStyles());

    /// <summary>
    /// Registers a shared application style using an explicit factory.
    /// </summary>
    /// <typeparam name="TStyles">The styles implementation.</typeparam>
    /// <param name="services">The host service collection.</param>
    /// <param name="create">A factory that creates a fresh instance for each target host.</param>
    /// <returns>The same collection.</returns>
    public static IServiceCollection AddStyles<TStyles>(this IServiceCollection services, Func<TStyles> create)
        where TStyles : Styles
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(create);

        // Registration is idempotent per styles type. The first factory registered for a type
        // wins, and later calls, even with different factories, are ignored without error.
        if (services.Any(static item =>
                !item.IsKeyedService
                && item.ImplementationInstance is ApplicationResources.Registration<Styles> registration
                && registration.Type == typeof(TStyles)))
        {
            return services;
        }

        // A factory is stored instead of an instance, so the application and every window each
        // receive their own styles object.
        services.AddSingleton(new ApplicationResources.Registration<Styles>(typeof(TStyles), create));
        return services;
    }

    /// <summary>
    /// Registers a shared dictionary for the application and each window.
    /// </summary>
    /// <typeparam name="TResources">A resource dictionary type with a public parameterless constructor.</typeparam>
    /// <param name="services">The host service collection.</param>
    /// <returns>The same collection.</returns>
    public static IServiceCollection AddResources<TResources>(this IServiceCollection services)
        where TResources : ResourceDictionary, new()
        => services.AddResources(static () => new TResources());

    /// <summary>
    /// Registers a shared dictionary using an explicit factory.
    /// </summary>
    /// <typeparam name="TResources">The resource dictionary implementation.</typeparam>
    /// <param name="services">The host service collection.</param>
    /// <param name="create">A factory that creates a fresh dictionary for each target host.</param>
    /// <returns>The same collection.</returns>
    public static IServiceCollection AddResources<TResources>(
        this IServiceCollection services,
        Func<TResources> create)
        where TResources : ResourceDictionary
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(create);

        // Same first-wins deduplication per dictionary type as for styles.
        if (services.Any(static item =>
                !item.IsKeyedService
                && item.ImplementationInstance is ApplicationResources.Registration<ResourceDictionary> registration
                && registration.Type == typeof(TResources)))
        {
            return services;
        }

        services.AddSingleton(new ApplicationResources.Registration<ResourceDictionary>(typeof(TResources), create));
        return services;
    }
}
