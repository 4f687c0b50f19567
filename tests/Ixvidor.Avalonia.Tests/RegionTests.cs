/*
 * Drives region navigation in the test shell window, where each kind of host is a named region:
 * tabs, a tab control, a list box, a content control and a stack panel. Tests navigate by view
 * model type or by registered name. Keys identify pages, and inputs reach OnNavigatedToAsync. The
 * tests then check which page is current, visible and active, and what the Probe recorded. Guards
 * answer from Probe.AllowLeave and Probe.AllowClose, so a test flips them to refuse and restores
 * them before the next steps.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using Microsoft.Extensions.DependencyInjection;
using Xunit;
using static Ixvidor.Avalonia.Tests.TestDesktop;

namespace Ixvidor.Avalonia.Tests;

public sealed class RegionTests
{
    [AvaloniaFact]
    public void NavigatingByTypeAndNameShowsThePageDeliversTheRequestAndMovesActivation()
    {
        Run(async shell =>
        {
            var tabs = shell.Navigator.GetRegion("Tabs");
            var first = await shell.Navigator.NavigateAsync<PageViewModel>("Tabs", key: "a", input: "one");
            Assert.True(first.Succeeded);
            var second = await shell.Navigator.NavigateAsync("Tabs", "Other", key: "b", input: "two");
            Assert.True(second.Succeeded);
            // The previous page is deactivated after NavigateAsync has returned, so the test waits
            // for that before reading the event order.
            await Until(() => shell.Probe.Events.Contains("a:active:False"), "the first page to deactivate");

            Assert.Same(second.Page, tabs.Current);
            Assert.IsType<OtherPageViewModel>(second.Page!.View.DataContext);
            Assert.True(second.Page.View.IsVisible);
            Assert.False(first.Page!.View.IsVisible);
            // Only one PageView inside the tabs host is visible, and it is the second page's view.
            Assert.Same(second.Page.View, Find<PageView>(Find<NavigationTabs>(shell.Window), view => view.IsVisible));
            // Filtering on the first character keeps only the events of pages a and b and drops
            // shell:load. The order shows that each page hears of its request before it is
            // activated. It also shows the old page is deactivated before the new one is
            // activated.
            Assert.Equal(["a:navigated:one", "a:active:True", "b:navigated:two", "a:active:False", "b:active:True"],
                shell.Probe.Events.Where(item => item[0] is 'a' or 'b'));
        });
    }

    [AvaloniaFact]
    public void KeysReuseOrAddPagesAndReplaceRetentionAndLeaveGuardsDecideWhatStays()
    {
        Run(async shell =>
        {
            var tabs = shell.Navigator.GetRegion("Tabs");
            var a = (await tabs.NavigateAsync<PageViewModel>("a")).Page!;
            var b = (await tabs.NavigateAsync<PageViewModel>("b")).Page!;
            // Navigating to a key that already exists returns that page rather than adding one, so
            // Pages stays [a, b].
            Assert.Same(a, (await tabs.NavigateAsync<PageViewModel>("a")).Page);
            Assert.Equal([a, b], tabs.Pages);

            // replace closes the page it leaves.
            var c = (await tabs.NavigateAsync<PageViewModel>("c", replace: true)).Page!;
            Assert.True(a.IsClosed);
            // c is appended after b rather than taking the slot of the closed page.
            Assert.Equal([b, c], tabs.Pages);

            // A leave guard that answers false keeps the current page.
            shell.Probe.AllowLeave = false;
            // b already exists, but the leave guard of the current page c is asked first, and its
            // false answer fails the navigation.
            var refused = await tabs.NavigateAsync<PageViewModel>("b");
            Assert.False(refused.Succeeded);
            Assert.Same(c, tabs.Current);
            // Restored so that the navigations in the Content region below are not refused.
            shell.Probe.AllowLeave = true;

            // A RemoveOnLeave region closes the page it leaves.
            var content = shell.Navigator.GetRegion("Content");
            var x = (await content.NavigateAsync<PageViewModel>("x")).Page!;
            var y = (await content.NavigateAsync<PageViewModel>("y")).Page!;
            Assert.True(x.IsClosed);
            Assert.Equal([y], content.Pages);
            // The content host shows the current page's view as its own content.
            Assert.Same(y.View, Find<PageView>(Find<ContentControl>(shell.Window, host => Region.GetName(host) == "Content")));
        });
    }

    [AvaloniaFact]
    public void HistoryMovesBackAndForwardBetweenVisitedPagesAndClears()
    {
        Run(async shell =>
        {
            var tabs = shell.Navigator.GetRegion("Tabs");
            // A fresh region has no history to go back to.
            Assert.False(tabs.CanGoBack);
            var a = (await tabs.NavigateAsync<PageViewModel>("a")).Page;
            var b = (await tabs.NavigateAsync<PageViewModel>("b")).Page;
            Assert.True(tabs.CanGoBack);
            Assert.False(tabs.CanGoForward);

            Assert.Same(a, (await tabs.GoBackAsync()).Page);
            Assert.Same(a, tabs.Current);
            // a was the first page visited, so going back once more fails rather than throwing.
            Assert.False(tabs.CanGoBack);
            Assert.True(tabs.CanGoForward);
            Assert.False((await tabs.GoBackAsync()).Succeeded);

            Assert.Same(b, (await tabs.GoForwardAsync()).Page);
            Assert.False(tabs.CanGoForward);

            // Clearing the history removes both directions.
            await tabs.ClearHistoryAsync();
            Assert.False(tabs.CanGoBack);
            Assert.False(tabs.CanGoForward);
        });
    }

    [AvaloniaFact]
    public void ClosesRemoveTheNamedPagesAndAGuardThatRefusesKeepsItsPage()
    {
        Run(async shell =>
        {
            var tabs = shell.Navigator.GetRegion("Tabs");
            var pages = new List<RegionPage>();
            // Opens five pages, a to e, in order; e ends up current.
            foreach (var key in new[] { "a", "b", "c", "d", "e" })
                pages.Add((await tabs.NavigateAsync<PageViewModel>(key)).Page!);

            // Closing the current page makes the nearest remaining page current.
            await tabs.ActivateAsync(pages[2]);
            var closed = await tabs.CloseCurrentAsync();
            Assert.True(closed.Succeeded);
            Assert.True(pages[2].IsClosed);
            Assert.Same(pages[3], tabs.Current);
            Assert.True(pages[3].View.IsVisible);

            // A guard that refuses closes nothing, even among several pages.
            shell.Probe.AllowClose = key => !Equals(key, "b");
            // CloseAllAsync fails as a whole: all four pages remain, even those whose guards
            // agree.
            Assert.False((await tabs.CloseAllAsync()).Succeeded);
            Assert.Equal(4, tabs.Pages.Count);
            // Closing b on its own is refused as well.
            Assert.False((await tabs.CloseAsync(pages[1])).Succeeded);
            shell.Probe.AllowClose = _ => true;

            Assert.True((await tabs.CloseAsync(pages[0])).Succeeded);
            // With a closed, the pages are b, d and e; CloseOthers closes b and d and leaves e
            // both current and active.
            Assert.True((await tabs.CloseOthersAsync(pages[4])).Succeeded);
            Assert.Equal([pages[4]], tabs.Pages);
            Assert.True(pages[4].IsActive);

            // The close button in the tab header closes its page.
            var header = Find<Button>(Find<NavigationTabs>(shell.Window), button => button.DataContext == pages[4]);
            // The header button bound to the last page closes it, leaving no current page and no
            // tab items.
            Click(header);
            await Until(() => tabs.Pages.Count == 0, "the tab's close button to close its page");
            Assert.Null(tabs.Current);
            Assert.Empty(((NavigationTabs)Find<NavigationTabs>(shell.Window)).Items);
        });
    }

    [AvaloniaFact]
    public void PagesNavigateAndCloseThemselvesAndFindTheirAncestorRegion()
    {
        Run(async shell =>
        {
            var tabs = shell.Navigator.GetRegion("Tabs");
            var page = (await tabs.NavigateAsync<PageViewModel>("a")).Page!;
            var model = (PageViewModel)page.View.DataContext!;
            // A page's navigator finds the named region among its ancestors, and Page is the page
            // that holds this view model.
            Assert.Same(tabs, model.Navigator.GetAncestorRegion("Tabs"));
            Assert.Same(page, model.Navigator.Page);

            // While its close guard is asked, a call from outside that close (a timer, input) may
            // not close the page again.
            var outside = ExecutionContext.Capture()!;
            Exception? refused = null;
            shell.Probe.AllowClose = _ =>
            {
                // CloseSelfAsync is not awaited, and Record.Exception sees only an exception
                // thrown synchronously, so the refusal is raised before any task is returned.
                ExecutionContext.Run(outside, _ => refused = Record.Exception(() => { model.Navigator.CloseSelfAsync(); }), null);
                return false;
            };
            Assert.False((await tabs.CloseAllAsync()).Succeeded);
            shell.Probe.AllowClose = _ => true;
            Assert.IsType<InvalidOperationException>(refused);

            // RequestNavigate only queues the navigation, so the test polls for the second page.
            model.Navigator.Root.RequestNavigate<OtherPageViewModel>("Tabs", key: "b");
            await Until(() => tabs.Pages.Count == 2, "the requested page");
            Assert.Equal("b", tabs.Current!.Key);

            // RequestCloseSelf likewise only queues the close.
            model.Navigator.RequestCloseSelf();
            await Until(() => page.IsClosed, "the page to close itself");
            Assert.Equal(["b"], tabs.Pages.Select(item => item.Key));
        });
    }

    [AvaloniaFact]
    public void RegionContentFillsARegionWhenItsViewOpens()
    {
        Run(async shell =>
        {
            var list = shell.Navigator.GetRegion("List");
            // The two AddRegionContent registrations for ShellViewModel fill List when the shell
            // view opens, in the order they were registered; the last page becomes current.
            Assert.Equal(["first", "second"], list.Pages.Select(page => page.Key));
            Assert.Equal("second", list.Current!.Key);
            Assert.Equal("input", ((PageViewModel)list.Pages[0].View.DataContext!).Request!.Input);
            await Task.CompletedTask;
        }, builder => builder.Services
            .AddRegionContent<ShellViewModel, PageViewModel>("List", "first", "input")
            .AddRegionContent<ShellViewModel>("List", "Other", "second"));
    }

    [AvaloniaFact]
    public void SelectingATabOrAListItemByHandActivatesThatPage()
    {
        Run(async shell =>
        {
            // The same checks run for the TabControl and the ListBox regions, since both hosts are
            // SelectingItemsControls.
            foreach (var name in new[] { "TabControl", "List" })
            {
                var region = shell.Navigator.GetRegion(name);
                var a = (await region.NavigateAsync<PageViewModel>(name + "a")).Page!;
                var b = (await region.NavigateAsync<PageViewModel>(name + "b")).Page!;
                var host = Find<SelectingItemsControl>(shell.Window, control => Region.GetName(control) == name);
                // The host's selection follows navigation, so the last page, b, is selected.
                Assert.Same(b, host.SelectedItem);

                // A selection made by hand makes the region activate that page later, so the steps
                // below poll.
                host.SelectedItem = a;
                await Until(() => region.Current == a, $"{name} to follow the selection");
                await Until(() => a.IsActive && !b.IsActive, "the activation to follow");
                Assert.Same(a, host.SelectedItem);
            }
            var panel = shell.Navigator.GetRegion("Panel");
            var shown = (await panel.NavigateAsync<PageViewModel>("p")).Page!;
            // A plain panel region adds each page view to its Children.
            Assert.Contains(shown.View, Find<StackPanel>(shell.Window, control => Region.GetName(control) == "Panel").Children);
        });
    }

    [AvaloniaFact]
    public void AnUnregisteredTargetIsNamedAndAFailedRequestShowsTheNavigationErrorDialog()
    {
        Run(async shell =>
        {
            // Navigating to a name that nothing registers throws, and the message quotes that
            // name.
            var error = await Assert.ThrowsAsync<InvalidOperationException>(() => shell.Navigator.NavigateAsync("Tabs", "Missing"));
            Assert.Contains("'Missing'", error.Message);

            // A queued request that fails throws nothing to the caller; a dialog titled Error
            // opens instead.
            shell.Navigator.RequestNavigate<PageViewModel>("NoSuchRegion");
            await Until(() => WindowTracker.Windows.Any(window => window.Title == "Error"), "the error dialog");
            var dialog = WindowTracker.Windows.Single(window => window.Title == "Error");
            Assert.Contains("The page could not be opened.", dialog.GetVisualDescendants().OfType<TextBlock>().Select(text => text.Text));
            // Presses the visible button whose parameter is Ok, which closes the dialog.
            Press(Find<Button>(dialog, button => button.IsVisible && Equals(button.CommandParameter, DialogChoice.Ok)));
            await Until(() => !dialog.IsVisible, "the error dialog to close");
        });
    }
}
