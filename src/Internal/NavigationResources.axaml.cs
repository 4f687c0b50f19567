using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Styling;

namespace Ixvidor.Avalonia.Internal;

/// <summary>
/// Defines the Ixvidor navigation shell resources and default navigation control themes.
/// </summary>
/// <remarks>Instantiate this resource dictionary in XAML when hosted views should use Ixvidor's default region
/// page header presentation.</remarks>
internal sealed class NavigationResources : ResourceDictionary
{
	/// <summary>
	/// Identifies the template used to present page headers in the navigation tabs.
	/// </summary>
	internal const string PageHeaderTemplateKey = "Ixvidor.NavigationPageHeaderTemplate";

	public NavigationResources()
	{
		AvaloniaXamlLoader.Load(this);

		// The content template comes from the loaded XAML, so this lookup must follow Load; the
		// cast and null-forgiving operator assume that key exists.
		var content = (IDataTemplate)this["Ixvidor.NavigationPageHeaderContent"]!;
		// Wrapping it typed to RegionPage returns null for non-page items instead of building the
		// page header.
		var headerTemplate = new FuncDataTemplate<RegionPage>(
			(page, _) => page is null ? null : content.Build(page),
			false);

		this[PageHeaderTemplateKey] = headerTemplate;
		((ControlTheme)this[typeof(NavigationTabs)]!).Setters.Add(new Setter(ItemsControl.ItemTemplateProperty, headerTemplate));
	}

	private void OnCloseButtonClick(object? sender, RoutedEventArgs args)
	{
		if (sender is not Button { DataContext: RegionPage page })
			return;

		args.Handled = true;
		// Handled stops the click from also selecting the tab; closing runs asynchronously through
		// the region owner.
		page.Region.Owner.Observe(() => page.Region.CloseAsync(page, default));
	}
}
