using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.VisualTree;

namespace Ixvidor.Avalonia;

/// <summary>
/// A navigation surface that keeps all mounted pages in a stable Z-order and selects which page is visible.
/// </summary>
public sealed class NavigationTabs : TabControl
{
    private ContentControl? _pagesHost;

    /// <summary>
    /// Gets the z-stacked panel used by region adapters.
    /// </summary>
    internal Grid PagesPanel { get; } = new() { ClipToBounds = true };

    /// <summary>
    /// Both template parts are checked before the base runs, so a bad template fails here.
    /// </summary>
    protected override void OnApplyTemplate(TemplateAppliedEventArgs e)
    {
        var pagesHost = e.NameScope.Find<ContentControl>("PART_PagesHost") ??
            throw new InvalidOperationException("NavigationTabs requires a ContentControl named PART_PagesHost in its template.");
        if (e.NameScope.Find<ItemsPresenter>("PART_ItemsPresenter") is null)
        {
            throw new InvalidOperationException("NavigationTabs requires PART_ItemsPresenter in its template.");
        }

        base.OnApplyTemplate(e);
        // When a template is applied again, the old host gives up the pages panel first, because
        // one control can have only one parent.
        if (_pagesHost is not null)
        {
            _pagesHost.Content = null;
        }
        _pagesHost = pagesHost;
        _pagesHost.Content = PagesPanel;
    }
}
