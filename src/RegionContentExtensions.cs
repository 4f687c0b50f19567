namespace Ixvidor.Avalonia;

using System;
using System.Linq;

using Ixvidor.Avalonia.Internal;

using Microsoft.Extensions.DependencyInjection;

/// <summary>
/// Registers initial content for navigation regions declared by a view model.
/// </summary>
public static class RegionContentExtensions
{
    /// <summary>
    /// Adds initial content for a region, using the navigation target registered for 
    /// <typeparamref name="TViewModel"/>.
    /// </summary>
    /// <typeparam name="TOwnerViewModel">The view model that owns the region.</typeparam>
    /// <typeparam name="TViewModel">The registered view model to create initially.</typeparam>
    /// <param name="services">The service collection receiving the content descriptor.</param>
    /// <param name="region">The owner region name.</param>
    /// <param name="key">An optional navigation key.</param>
    /// <param name="input">Optional input to deliver to the initial content.</param>
    /// <returns>The same service collection for fluent registration.</returns>
    /// <exception cref="ArgumentNullException">services is null.</exception>
    /// <exception cref="ArgumentNullException">region is null.</exception>
    /// <exception cref="ArgumentException">region is empty or contains only whitespace.</exception>
    /// <exception cref="InvalidOperationException">The same initial content has already been registered.</exception>
    public static IServiceCollection AddRegionContent<TOwnerViewModel, TViewModel>(
        this IServiceCollection services,
        string region,
        object? key = null,
        object? input = null)
        where TOwnerViewModel : class
        where TViewModel : class
    {
        return Add(services, typeof(TOwnerViewModel), typeof(TViewModel), null, region, key, input);
    }

    /// <summary>
    /// Adds initial content for a region using a named navigation target.
    /// </summary>
    /// <typeparam name="TOwnerViewModel">The view model that owns the region.</typeparam>
    /// <param name="services">The service collection receiving the content descriptor.</param>
    /// <param name="region">The owner region name.</param>
    /// <param name="target">The navigation target name.</param>
    /// <param name="key">An optional navigation key.</param>
    /// <param name="input">Optional input to deliver to the initial content.</param>
    /// <returns>The same service collection for fluent registration.</returns>
    /// <exception cref="ArgumentNullException">services is null.</exception>
    /// <exception cref="ArgumentNullException">region is null.</exception>
    /// <exception cref="ArgumentNullException">target is null.</exception>
    /// <exception cref="ArgumentException">region is empty or contains only whitespace.</exception>
    /// <exception cref="ArgumentException">target is empty or contains only whitespace.</exception>
    /// <exception cref="InvalidOperationException">The same initial content has already been registered.</exception>
    public static IServiceCollection AddRegionContent<TOwnerViewModel>(
        this IServiceCollection services,
        string region,
        string target,
        object? key = null,
        object? input = null)
        where TOwnerViewModel : class
    {
        // Only the named overload checks the target here. The typed overload passes a null name,
        // which Add accepts.
        ArgumentException.ThrowIfNullOrWhiteSpace(target);

        return Add(services, typeof(TOwnerViewModel), null, target, region, key, input);
    }

    /// <summary>
    /// Adds and deduplicates a region content descriptor.
    /// </summary>
    /// <param name="services">The service collection receiving the content descriptor.</param>
    /// <param name="owner">The region owner view model type.</param>
    /// <param name="target">The optional navigation target type.</param>
    /// <param name="name">The optional navigation target name.</param>
    /// <param name="region">The region name.</param>
    /// <param name="key">An optional navigation key.</param>
    /// <param name="input">Optional input to deliver to the initial content.</param>
    /// <returns>The same service collection for fluent registration.</returns>
    /// <exception cref="ArgumentNullException">services is null.</exception>
    /// <exception cref="ArgumentNullException">region is null.</exception>
    /// <exception cref="ArgumentException">region is empty or contains only whitespace.</exception>
    /// <exception cref="InvalidOperationException">The same initial content has already been registered.</exception>
    private static IServiceCollection Add(
        IServiceCollection services,
        Type owner,
        Type? target,
        string? name,
        string region,
        object? key,
        object? input)
    {
        ArgumentNullException.ThrowIfNull(services);
        // Both arguments are checked before the duplicate scan, so a bad region name fails with an
        // argument exception rather than slipping through as a non-matching entry.
        ArgumentException.ThrowIfNullOrWhiteSpace(region);

        // Keyed descriptors are skipped because their ImplementationInstance property cannot be
        // read the same way. Two registrations count as duplicates when owner, region, target
        // type, target name and key are all equal. Input is not part of the comparison, so
        // re-adding the same content with different input still throws.
        if (services.Where(item => !item.IsKeyedService).Select(item => item.ImplementationInstance)
            .OfType<RegionContent>()
            .Any(item => item.Owner == owner && item.Region == region && item.Target == target
                         && item.Name == name && Equals(item.Key, key)))
        {
            throw new InvalidOperationException("The same region content has already been contributed.");
        }

        // Each entry is a separate singleton instance rather than a replacement, so one owner
        // region can collect several initial pages that differ by target or key.
        services.AddSingleton(new RegionContent(owner, region, target, name, key, input));
        return services;
    }
}
