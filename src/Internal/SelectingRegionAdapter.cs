/*
 * Mirrors a region's pages into a SelectingItemsControl and keeps its selection equal to the
 * region's current page. Mount, Select and Unmount change Items or SelectedIndex with _projecting
 * set, so the events they cause are ignored. A selection the user makes is reverted to the current
 * page and sent on as a selection request. While attached, each item container takes its page's
 * title as its default automation name, and auto-scroll to the selected item is turned off.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Automation;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using System.Linq;

namespace Ixvidor.Avalonia.Internal;

/// <summary>
/// Shared projection boundary for selecting Avalonia controls whose selected
/// item always corresponds to one or zero attached navigation pages.
/// </summary>
internal abstract class SelectingRegionAdapter : RegionAdapter
{
    /// <summary>
    /// True while this adapter itself is changing Items or SelectedIndex, so OnSelectionChanged
    /// skips the events that result.
    /// </summary>
    private bool _projecting;
    private bool _owned;
    private IDisposable _autoScrollOverride;
    /// <summary>
    /// Holds, for each container, the page and handler subscribed in OnContainerPrepared, so the
    /// same handler can be removed when the container is cleared or the adapter detaches.
    /// </summary>
    private readonly Dictionary<Control, (RegionPage Page,
        EventHandler<AvaloniaPropertyChangedEventArgs> Handler)> _defaultNames = [];

    protected SelectingRegionAdapter(SelectingItemsControl control) => Control = control;

    protected SelectingItemsControl Control { get; }

    public override bool ShowsAllPages => false;

    protected override void OnAttached()
    {
        if (Control.ItemsSource is not null || Control.Items.Count != 0)
            throw new InvalidOperationException("A region selection host must initially be empty.");

        _owned = true;
        // Animation priority outranks local values and styles, and disposing the returned token in
        // OnDetached removes this override.
        _autoScrollOverride = Control.SetValue(
            SelectingItemsControl.AutoScrollToSelectedItemProperty, false, BindingPriority.Animation);
        Control.SelectionChanged += OnSelectionChanged;
        Control.ContainerPrepared += OnContainerPrepared;
        Control.ContainerClearing += OnContainerClearing;
    }

    private void OnContainerPrepared(object sender, ContainerPreparedEventArgs args)
    {
        var container = args.Container;
        var page = (RegionPage)Control.Items[args.Index];
        void ApplyDefaultName()
        {
            // A name set as a base value by other code wins, and the page title is applied only
            // when there is none.
            if (!container.GetBaseValue(AutomationProperties.NameProperty).HasValue)
                container.SetCurrentValue(AutomationProperties.NameProperty, page.Title);
        }

        void OnChange(object source, AvaloniaPropertyChangedEventArgs change)
        {
            // Also reacts to changes of the name itself, so when an explicit name is cleared the
            // container falls back to the title.
            if (change.Property == RegionPage.TitleProperty ||
                change.Property == AutomationProperties.NameProperty)
                ApplyDefaultName();
        }

        _defaultNames.Add(container, (page, OnChange));
        page.PropertyChanged += OnChange;
        container.PropertyChanged += OnChange;
        ApplyDefaultName();
    }

    private void OnContainerClearing(object sender, ContainerClearingEventArgs args) =>
        ClearDefaultName(args.Container);

    private void ClearDefaultName(Control container)
    {
        if (!_defaultNames.Remove(container, out var tracking))
            return;

        tracking.Page.PropertyChanged -= tracking.Handler;
        container.PropertyChanged -= tracking.Handler;
        if (!container.GetBaseValue(AutomationProperties.NameProperty).HasValue)
            container.ClearValue(AutomationProperties.NameProperty);
    }

    public override void Mount(RegionPage page)
    {
        page.View.IsVisible = true;
        _projecting = true;
        try
        {
            Control.Items.Add(page);
        }
        finally { _projecting = false; }
    }

    public override void Select(RegionPage page)
    {
        _projecting = true;
        try
        {
            Control.SelectedIndex = page is null ? -1 : Control.Items.IndexOf(page);
        }
        finally { _projecting = false; }
    }

    public override void PreparePresentation(RegionPage page)
    {
        base.PreparePresentation(page);
        Control.ScrollIntoView(page);
    }

    private void OnSelectionChanged(object sender, SelectionChangedEventArgs args)
    {
        // Ignores events from its own projection and events raised by nested selecting controls
        // that bubble up to this one.
        if (_projecting || !ReferenceEquals(args.Source, Control))
            return;

        var region = Region;
        try
        {
            var selected = Control.SelectedItem as RegionPage;
            // The user's choice is read first, then the selection is set back to region.Current,
            // so the control never shows a page the region has not made current.
            Select(region.Current);
            if (selected is not null && selected != region.Current)
                RequestSelection(selected);
        }
        catch (Exception error)
        {
            // Errors are passed to the owner as a faulted task instead of being thrown out of the
            // event handler.
            region.Owner.Observe(() => Task.FromException(error));
        }
    }

    public override void Unmount(RegionPage page)
    {
        _projecting = true;
        try
        {
            Control.Items.Remove(page);
        }
        finally { _projecting = false; }
    }

    protected override void OnDetached()
    {
        Control.SelectionChanged -= OnSelectionChanged;
        try
        {
            // Items are cleared only after OnAttached has passed its empty-host check and taken
            // ownership; a rejected attach leaves the control's items untouched.
            if (_owned)
                Control.Items.Clear();
        }
        finally
        {
            _owned = false;
            try
            {
                Control.ContainerPrepared -= OnContainerPrepared;
                Control.ContainerClearing -= OnContainerClearing;
                foreach (var container in _defaultNames.Keys.ToArray())
                    ClearDefaultName(container);
            }
            finally
            {
                _autoScrollOverride?.Dispose();
                _autoScrollOverride = null;
            }
        }
    }
}
