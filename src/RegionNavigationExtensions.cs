namespace Ixvidor.Avalonia;

using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Provides convenience methods for common region navigation operations.
/// </summary>
public static class RegionNavigationExtensions
{
    /// <summary>
    /// Navigates in a named region using a registered view model.
    /// </summary>
    /// <typeparam name="TViewModel">The registered view model used to create the target view.</typeparam>
    /// <param name="navigator">The navigator for an application, window, or page.</param>
    /// <param name="region">The target region name.</param>
    /// <param name="key">
    /// An optional routing key. When the region or target retains pages, navigating with the same key activates
    /// the existing page unless <paramref name="replace"/> is <see langword="true"/>.
    /// </param>
    /// <param name="input">An optional input value exposed by the delivered navigation request.</param>
    /// <param name="recordHistory">Whether the request should be added to the region's local history.</param>
    /// <param name="replace">
    /// Whether a retained page with the same key should be replaced instead of activated.
    /// </param>
    /// <param name="cancellationToken">The cancellation token linked to the page lifetime.</param>
    /// <returns>The navigation result as an awaitable value.</returns>
    /// <example>
    /// <code language="csharp">
    /// await this.Navigator.NavigateAsync&lt;HomeViewModel&gt;(
    ///     RootNavigationRegions.Main,
    ///     recordHistory: false,
    ///     cancellationToken: cancellationToken);
    /// </code>
    /// </example>
    public static Task<NavigationResult> NavigateAsync<TViewModel>(
        this IRegionNavigator navigator,
        string region,
        object? key = null,
        object? input = null,
        bool recordHistory = true,
        bool replace = false,
        CancellationToken cancellationToken = default)
        where TViewModel : class
    {
        // Region lookup and all validation belong to the region returned by GetRegion. This
        // overload only forwards the generic target and its arguments in the same order.
        return navigator.GetRegion(region).NavigateAsync<TViewModel>(key, input, recordHistory, replace,
            cancellationToken);
    }

    /// <summary>
    /// Navigates in a named region using a named target.
    /// </summary>
    /// <param name="navigator">The navigator for an application, window, or page.</param>
    /// <param name="region">The target region name.</param>
    /// <param name="target">The registered navigation target name.</param>
    /// <param name="key">
    /// An optional routing key. When the region or target retains pages, navigating with the same key activates
    /// the existing page unless <paramref name="replace"/> is <see langword="true"/>.
    /// </param>
    /// <param name="input">An optional input value exposed by the delivered navigation request.</param>
    /// <param name="recordHistory">Whether the request should be added to the region's local history.</param>
    /// <param name="replace">
    /// Whether a retained page with the same key should be replaced instead of activated.
    /// </param>
    /// <param name="cancellationToken">The cancellation token linked to the page lifetime.</param>
    /// <returns>The navigation result as an awaitable value.</returns>
    /// <example>
    /// <code language="csharp">
    /// await this.Navigator.NavigateAsync(
    ///     RootNavigationRegions.MainTabs,
    ///     NavigationTargets.Orders,
    ///     key: orderId,
    ///     input: new OrderNavigationInput(orderId),
    ///     cancellationToken: cancellationToken);
    /// </code>
    /// </example>
    public static Task<NavigationResult> NavigateAsync(
        this IRegionNavigator navigator,
        string region,
        string target,
        object? key = null,
        object? input = null,
        bool recordHistory = true,
        bool replace = false,
        CancellationToken cancellationToken = default)
    {
        // Same forwarding as the generic overload, except the target is identified by its
        // registered name.
        return navigator.GetRegion(region).NavigateAsync(target, key, input, recordHistory, replace,
            cancellationToken);
    }

    /// <summary>
    /// Closes the current page in a region.
    /// </summary>
    /// <param name="navigator">The navigator for an application, window, or page.</param>
    /// <param name="region">The name of the region containing the current page to close.</param>
    /// <param name="cancellationToken">A cancellation token to observe.</param>
    /// <returns>A task that represents the navigation result.</returns>
    public static Task<NavigationResult> CloseCurrentAsync(
        this IRegionNavigator navigator,
        string region,
        CancellationToken cancellationToken = default)
    {
        // Which page counts as current is decided by the region itself. This method adds no checks
        // of its own.
        return navigator.GetRegion(region).CloseCurrentAsync(cancellationToken);
    }

    /// <summary>
    /// Closes all pages in a specified region except for the specified page.
    /// </summary>
    /// <param name="navigator">The navigator for an application, window, or page.</param>
    /// <param name="region">The name of the region containing the pages to close.</param>
    /// <param name="keep">The <see cref="RegionPage"/> to keep open in the region.</param>
    /// <param name="cancellationToken">A cancellation token to observe.</param>
    /// <returns>A task that represents the navigation result.</returns>
    public static Task<NavigationResult> CloseOthersAsync(
        this IRegionNavigator navigator,
        string region,
        RegionPage keep,
        CancellationToken cancellationToken = default)
    {
        // The kept page is passed to the region unchanged. Any check that it belongs to that
        // region happens there.
        return navigator.GetRegion(region).CloseOthersAsync(keep, cancellationToken);
    }

    /// <summary>
    /// Closes all pages in a region.
    /// </summary>
    /// <param name="navigator">The navigator for an application, window, or page.</param>
    /// <param name="region">The name of the region containing the pages to close.</param>
    /// <param name="cancellationToken">A cancellation token to observe.</param>
    /// <returns>A task that represents the navigation result.</returns>
    public static Task<NavigationResult> CloseAllAsync(
        this IRegionNavigator navigator,
        string region,
        CancellationToken cancellationToken = default)
    {
        // Convenience forwarding only. The result's Committed value says whether any page was
        // actually removed.
        return navigator.GetRegion(region).CloseAllAsync(cancellationToken);
    }
}
