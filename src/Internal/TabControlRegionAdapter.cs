/*
 * Extends the selecting adapter for a TabControl. As each TabItem container is prepared, the
 * page's View becomes the tab's content. If the tab has no header template of its own, a
 * navigation header template found in resources is applied.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;

namespace Ixvidor.Avalonia.Internal;

internal sealed partial class TabControlRegionAdapter : SelectingRegionAdapter
{
    private TabControl _host;

    public TabControlRegionAdapter(TabControl host) : base(host) => _host = host;

    protected override void OnAttached()
    {
        base.OnAttached();
        _host.ContainerPrepared += OnContainerPrepared;
    }

    private void OnContainerPrepared(object sender, ContainerPreparedEventArgs args)
    {
        var tab = (TabItem)args.Container;
        var page = (RegionPage)_host.Items[args.Index];
        tab.SetCurrentValue(ContentControl.ContentProperty, page.View);

        // When a tab-specific template is supplied, it takes precedence.
        if (tab.HeaderTemplate is null &&
            _host.TryFindResource(NavigationResources.PageHeaderTemplateKey, out var template) &&
            template is IDataTemplate navigationTemplate)
        {
            tab.SetCurrentValue(TabItem.HeaderTemplateProperty, navigationTemplate);
        }
    }

    protected override void OnDetached()
    {
        // The handler is removed in finally, so it is detached even if the base teardown throws.
        try { base.OnDetached(); }
        finally { _host.ContainerPrepared -= OnContainerPrepared; }
    }
}
