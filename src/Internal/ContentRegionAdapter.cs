using Avalonia.Controls;
using Avalonia.Media;

namespace Ixvidor.Avalonia.Internal;

/// <summary>
/// Adapts one visible-view lifetime to a host that is visible all the time.
/// </summary>
internal sealed class ContentRegionAdapter(ContentControl control) : PanelRegionAdapter(new Panel())
{
	protected override void OnAttached()
	{
		// A non-empty host is refused so existing content is never overwritten.
		if (control.Content is not null)
		{
			throw new InvalidOperationException("A region content host must initially be empty.");
		}

		base.OnAttached();
		control.Content = Panel;
	}

	protected override void OnDetached()
	{
		base.OnDetached();
		// Cleared only if the content is still this panel, leaving content set elsewhere
		// untouched.
		if (ReferenceEquals(control.Content, Panel))
		{
			control.Content = null;
		}
	}
}

/// <summary>
/// Uses an items host, whose availability does not prevent all items from being presented.
/// </summary>
internal sealed class ItemsRegionAdapter(ItemsControl control) : RegionAdapter
{
	private bool _owned;

	/// <inheritdoc />
	public override bool ShowsAllPages => true;

	protected override void OnAttached()
	{
		// Mount writes to Items, which cannot be combined with ItemsSource, so both must start
		// empty.
		if (control.ItemsSource is not null || control.Items.Count > 0)
		{
			throw new InvalidOperationException("A region items host must initially be empty.");
		}

		_owned = true;
	}

	/// <inheritdoc />
	public override void Mount(RegionPage page) => control.Items.Add(page.View);

	/// <inheritdoc />
	public override void Select(RegionPage page) { }

	/// <inheritdoc />
	public override void Unmount(RegionPage page) => control.Items.Remove(page.View);

	protected override void OnDetached()
	{
		// `_owned` is set only after a successful attach, so a failed attach never clears items.
		if (_owned)
		{
			control.Items.Clear();
		}

		_owned = false;
	}
}
