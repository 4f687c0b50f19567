using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using System.Linq;

namespace Ixvidor.Avalonia.Internal;

/// <summary>
/// Projects pages into a <see cref="NavigationTabs"/>' tab strip and its content area.
/// Only the current page's view is visible.
/// </summary>
internal sealed partial class NavigationTabsAdapter : SelectingRegionAdapter
{
    private NavigationTabs _host;

    public NavigationTabsAdapter(NavigationTabs host) : base(host) => _host = host;

    public override void Mount(RegionPage page)
    {
        base.Mount(page);
        // The base makes the view visible; here it stays hidden until Select shows the current
        // page.
        page.View.IsVisible = false;
        _host.PagesPanel.Children.Add(page.View);
    }

    public override void Select(RegionPage page)
    {
        base.Select(page);
        // Exactly one panel child is visible, or none when page is null.
        foreach (var child in _host.PagesPanel.Children)
            child.IsVisible = ReferenceEquals(child, page?.View);
    }

    public override void Unmount(RegionPage page)
    {
        base.Unmount(page);
        _host.PagesPanel.Children.Remove(page.View);
    }

    protected override void OnDetached()
    {
        base.OnDetached();
        _host.PagesPanel.Children.Clear();
    }
}
