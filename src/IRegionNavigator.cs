using System.Diagnostics.CodeAnalysis;

namespace Ixvidor.Avalonia;

/// <summary>The regions of one view, and the page that view is shown in.</summary>
public interface IRegionNavigator
{
    IRegionNavigator? Parent { get; }
    IRegionNavigator Root { get; }
    RegionPage? Page { get; }
    NavigationRequest? Request { get; }

    NavigationRegion GetRegion(string name);

    NavigationRegion GetAncestorRegion(string name);

    Task<NavigationResult> CloseSelfAsync(CancellationToken cancellationToken = default);

    /// <summary>Queues a close of this view's own page.</summary>
    void RequestCloseSelf();

    /// <summary>Queues a navigation; a failure is shown in the navigation error dialog.</summary>
    void RequestNavigate<[DynamicallyAccessedMembers(DynamicallyAccessedMemberTypes.PublicProperties)] TViewModel>(
        string region, object? key = null, object? input = null, bool recordHistory = true) where TViewModel : class;

    void RequestNavigate(string region, string target, object? key = null, object? input = null, bool recordHistory = true);
}
