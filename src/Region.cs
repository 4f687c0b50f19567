/*
 * Attached properties declare a control as a named navigation region. A control connects once it
 * has a name, sits under a TopLevel and inherits a navigator that is not ending. Connect then asks
 * the navigator to attach a region through an adapter, chosen either explicitly or from the host
 * type, and stores the returned region in a private attached property. Detaching the control from
 * the visual tree releases its host from that region, and re-attaching connects it again.
 * RegionAdapter ties one region to one host. PanelRegionAdapter keeps one child per page and shows
 * either every page or only the selected one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.LogicalTree;
using Avalonia.VisualTree;
using Ixvidor.Avalonia.Internal;

namespace Ixvidor.Avalonia;

/// <summary>
/// Provides attached properties for declaratively connecting a view host to the current view scope.
/// </summary>
public static class Region
{
    public static readonly AttachedProperty<string?> NameProperty =
        AvaloniaProperty.RegisterAttached<Control, string?>("Name", typeof(Region));

    /// <summary>Defines retention for each page attached to the region.</summary>
    public static readonly AttachedProperty<NavigationRetention> RetentionProperty =
        AvaloniaProperty.RegisterAttached<Control, NavigationRetention>("Retention", typeof(Region), NavigationRetention.KeepAlive);

    /// <summary>Enables back/forward history for activations in the region.</summary>
    public static readonly AttachedProperty<bool> HistoryEnabledProperty =
        AvaloniaProperty.RegisterAttached<Control, bool>("HistoryEnabled", typeof(Region), false);

    /// <summary>Overrides the default adapter for the host type.</summary>
    public static readonly AttachedProperty<RegionAdapter?> AdapterProperty =
        AvaloniaProperty.RegisterAttached<Control, RegionAdapter?>("Adapter", typeof(Region));

    /// <summary>
    /// The navigator inherits down the tree, so setting it on a scope root reaches every named
    /// descendant, and each change triggers a new connection attempt.
    /// </summary>
    private static readonly AttachedProperty<RegionNavigator?> NavigatorProperty =
        AvaloniaProperty.RegisterAttached<Control, RegionNavigator?>(
            "Navigator",
            typeof(Region),
            inherits: true);

    /// <summary>
    /// Holds the region returned by the navigator so that later Connect calls can detect an
    /// existing connection and OnDetached can find the region.
    /// </summary>
    private static readonly AttachedProperty<NavigationRegion?> AttachedRegionProperty =
        AvaloniaProperty.RegisterAttached<Control, NavigationRegion?>("AttachedRegion", typeof(Region));

    static Region()
    {
        // A connected host may keep its name or clear it, but switching to a different name
        // throws. Removing the handlers before adding them keeps each event subscribed only once
        // across repeated name changes.
        NameProperty.Changed.AddClassHandler<Control>((control, change) =>
        {
            var existing = control.GetValue(AttachedRegionProperty);
            if (existing != null && change.NewValue is { } value && !object.Equals(value, existing.Name))
            {
                throw new InvalidOperationException("A connected region name cannot be changed.");
            }
            control.AttachedToVisualTree -= OnAttached;
            control.AttachedToVisualTree += OnAttached;
            control.DetachedFromVisualTree -= OnDetached;
            control.DetachedFromVisualTree += OnDetached;
            Connect(control);
        });
        NavigatorProperty.Changed.AddClassHandler<Control>((control, _) => Connect(control));
    }

    public static string? GetName(Control control) => control.GetValue(NameProperty);

    public static void SetName(Control control, string? value) => control.SetValue(NameProperty, value);

    public static NavigationRetention GetRetention(Control control) => control.GetValue(RetentionProperty);

    public static void SetRetention(Control control, NavigationRetention value) => control.SetValue(RetentionProperty, value);

    public static bool GetHistoryEnabled(Control control) => control.GetValue(HistoryEnabledProperty);

    public static void SetHistoryEnabled(Control control, bool value) => control.SetValue(HistoryEnabledProperty, value);

    public static RegionAdapter? GetAdapter(Control control) => control.GetValue(AdapterProperty);

    public static void SetAdapter(Control control, RegionAdapter? value) => control.SetValue(AdapterProperty, value);

    internal static void SetNavigator(Control control, RegionNavigator? navigator)
        => control.SetValue(NavigatorProperty, navigator);

    internal static RegionNavigator? GetNavigator(Control control)
        => control.GetValue(NavigatorProperty);

    private static void OnAttached(object? sender, VisualTreeAttachmentEventArgs args)
        => Connect((Control)sender!);

    private static void OnDetached(object? sender, VisualTreeAttachmentEventArgs args)
        => ((Control)sender!).GetValue(AttachedRegionProperty)?.DetachHost((Control)sender!);

    private static void Connect(Control control)
    {
        // Leaves without doing anything until every precondition holds, so Connect can be called
        // from several triggers in any order.
        if (TopLevel.GetTopLevel(control) is not { } || GetName(control) is not { } name ||
            control.GetValue(NavigatorProperty) is not { Ending: false } navigator)
        {
            return;
        }
        // A host already connected to the same navigator returns early. One connected to a
        // different navigator throws.
        if (control.GetValue(AttachedRegionProperty) is { } existing)
        {
            if (existing.Owner != navigator)
            {
                throw new InvalidOperationException("A region host cannot move between view scopes.");
            }
            if (existing.IsHostedBy(control))
            {
                return;
            }
        }
        // A name that is empty or only whitespace is rejected only after the host is known to be
        // connectable.
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        var retention = GetRetention(control);
        // Catches integer values cast to NavigationRetention that match no defined member.
        if (!Enum.IsDefined(retention))
        {
            throw new InvalidOperationException("The region retention policy is invalid.");
        }
        var adapter = GetAdapter(control) ?? CreateAdapter(control);
        var region = navigator.AttachRegion(name, control, adapter, retention, GetHistoryEnabled(control));
        control.SetValue(AttachedRegionProperty, region);
    }

    /// <summary>
    /// Arm order matters: NavigationTabs must come before TabControl because it derives from it.
    /// TabControl and ListBox must come before the SelectingItemsControl arm, which rejects other
    /// selection controls before the ItemsControl arm can accept them. A Panel is adapted only when
    /// it has no children.
    /// </summary>
    private static RegionAdapter CreateAdapter(Control control) => control switch
    {
        NavigationTabs tabs => new NavigationTabsAdapter(tabs),
        TabControl tabs => new TabControlRegionAdapter(tabs),
        ListBox listBox => new ListBoxRegionAdapter(listBox),
        ContentControl content => new ContentRegionAdapter(content),
        SelectingItemsControl => throw new InvalidOperationException("Use NavigationTabs, TabControl or a single-selection ListBox, or explicitly provide an adapter for this selection control."),
        ItemsControl items => new ItemsRegionAdapter(items),
        Panel panel when panel.Children.Count == 0 => new PanelRegionAdapter(panel),
        _ => throw new InvalidOperationException($"Provide a region adapter for '{control.GetType().Name}' and use an empty host.")
    };

    /// <summary>
    /// Walks the tree breadth first and connects every named host, including regions nested inside
    /// templates and logical content.
    /// </summary>
    internal static void ConnectTree(Control? view)
    {
        var controls = new Queue<Control>();
        var visited = new HashSet<Control>();
        controls.Enqueue(view!);
        while (controls.TryDequeue(out var control))
        {
            // A control can appear as both a visual and a logical child, so the visited set
            // processes each control only once.
            if (!visited.Add(control))
            {
                continue;
            }
            // Templates are applied first so that template-created children, such as the pages
            // panel of NavigationTabs, exist before their visual children are enqueued.
            control.ApplyTemplate();
            Connect(control);
            (control as DialogHost)?.Connect();
            (control as BusyHost)?.Connect();
            foreach (var child in control.GetVisualChildren().OfType<Control>().Concat(control.GetLogicalChildren().OfType<Control>()))
            {
                controls.Enqueue(child);
            }
        }
        view!.UpdateLayout();
    }
}

/// <summary>
/// Adapts a host to the Avalonia presentation surface.
/// </summary>
public abstract class RegionAdapter
{
    /// <summary>
    /// Kept after Detach clears Region, so an adapter can be reattached to the same host but never
    /// to another one.
    /// </summary>
    private Control? _host;

    internal bool IsAttached => Region != null;

    protected NavigationRegion? Region { get; private set; }

    internal void Attach(NavigationRegion region, Control host)
    {
        if (IsAttached || _host != null && _host != host)
        {
            throw new InvalidOperationException("A region adapter instance cannot be shared between hosts.");
        }
        _host = host;
        Region = region;
        OnAttached();
    }

    protected virtual void OnAttached()
    {
    }

    internal void Detach()
    {
        if (!IsAttached)
        {
            return;
        }
        // Region is cleared even if OnDetached throws, so the adapter never stays marked as
        // attached after a failed detach.
        try
        {
            OnDetached();
        }
        finally
        {
            Region = null;
        }
    }

    /// <summary>
    /// By default, connects any regions inside the host's tree before a page is shown.
    /// </summary>
    public virtual void PreparePresentation(RegionPage page)
        => Ixvidor.Avalonia.Region.ConnectTree(_host);

    /// <summary>Gets whether all mounted pages are already visible in one presentation surface.</summary>
    public abstract bool ShowsAllPages { get; }

    /// <summary>Attaches a page to the host without changing its selection or activation state.</summary>
    public abstract void Mount(RegionPage page);

    /// <summary>Updates the host's visual selection to a mounted page.</summary>
    public abstract void Select(RegionPage page);

    /// <summary>Detaches a page from the host.</summary>
    public abstract void Unmount(RegionPage page);

    /// <summary>Releases all presenter-specific resources.</summary>
    protected abstract void OnDetached();

    /// <summary>
    /// Selection made in the host UI is sent back through the region's own activation instead of
    /// being applied directly. The adapter must be attached.
    /// </summary>
    protected void RequestSelection(RegionPage page)
    {
        var region = Region!;
        region.Owner.Observe(() => region.ActivateAsync(page, default(CancellationToken)));
    }

    protected void RequestClose(RegionPage page)
    {
        var region = Region!;
        region.Owner.Observe(() => region.CloseAsync(page, default(CancellationToken)));
    }
}

/// <summary>
/// A presentation surface with one stable slot per page.
/// </summary>
public class PanelRegionAdapter : RegionAdapter
{
    /// <summary>
    /// Set only after OnAttached has confirmed the panel is empty, so OnDetached clears only
    /// children that this adapter added.
    /// </summary>
    private bool _owned;

    public PanelRegionAdapter(Panel panel, bool showsAllPages = false)
    {
        Panel = panel ?? throw new ArgumentNullException(nameof(panel));
        ShowsAllPages = showsAllPages;
    }

    protected Panel Panel { get; }

    public override bool ShowsAllPages { get; }

    protected override void OnAttached()
    {
        if (Panel.Children.Count > 0)
        {
            throw new InvalidOperationException("A region panel host must initially be empty.");
        }
        _owned = true;
    }

    public override void Mount(RegionPage page)
    {
        // A new page starts hidden unless all pages are shown; Select makes it visible later.
        page.View.IsVisible = ShowsAllPages;
        Panel.Children.Add(page.View);
    }

    public override void Select(RegionPage page)
    {
        foreach (var child in Panel.Children)
        {
            // Passing a null page hides every child unless ShowsAllPages is true.
            child.IsVisible = ShowsAllPages || child == page?.View;
        }
    }

    public override void Unmount(RegionPage page)
        => Panel.Children.Remove(page.View);

    protected override void OnDetached()
    {
        if (_owned)
        {
            Panel.Children.Clear();
        }
        _owned = false;
    }
}
