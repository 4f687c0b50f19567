/*
 * Adapts a ListBox as a single-selection region host. It rejects multi-selection before the shared
 * attach logic runs, and adds a template that renders each RegionPage item as its View.
 */
using System;
using Avalonia.Controls;
using Avalonia.Controls.Templates;

namespace Ixvidor.Avalonia.Internal;

internal sealed partial class ListBoxRegionAdapter : SelectingRegionAdapter
{
    private static readonly IDataTemplate PageTemplate =
        new FuncDataTemplate<RegionPage>((page, _) => page?.View);

    private ListBox _host;

    public ListBoxRegionAdapter(ListBox host) : base(host) => _host = host;

    protected override void OnAttached()
    {
        // Both the mode flag and the selection model are checked, since either can allow several
        // selected items.
        if (_host.SelectionMode.HasFlag(SelectionMode.Multiple) ||
            !_host.Selection.SingleSelect)
            throw new InvalidOperationException("A ListBox region requires single selection.");

        base.OnAttached();
        _host.DataTemplates.Add(PageTemplate);
    }

    protected override void OnDetached()
    {
        try { base.OnDetached(); }
        finally { _host.DataTemplates.Remove(PageTemplate); }
    }
}
