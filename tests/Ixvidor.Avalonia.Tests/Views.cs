/*
 * Supplies the views and view models the desktop tests run against, all reporting to one Probe per
 * run. ShellWindow lays out one region per host kind. ShellViewModel starts the test's Scenario
 * once the shell loads, and closes the window when the scenario asks for it or fails.
 * PageViewModel records navigation and activation events in Probe.Events and answers its leave and
 * close guards from Probe, so tests steer those guards through AllowLeave and AllowClose.
 * DialogViewModel wires a cancel command into DialogView and answers its own close guard.
 */
using System.Windows.Input;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Threading;

namespace Ixvidor.Avalonia.Tests;

/// <summary>Records what the view models of a run saw, and holds the answers their guards give.</summary>
public sealed class Probe
{
    /// <summary>
    /// Entries take the forms "key:navigated:input", "key:active:bool", "shell:load" and
    /// "dialog:cancel-button".
    /// </summary>
    public List<string> Events { get; } = [];
    public List<PageViewModel> Pages { get; } = [];
    public List<DialogViewModel> Dialogs { get; } = [];
    public bool AllowLeave { get; set; } = true;
    /// <summary>
    /// Called with the page's request key, which is null before any request, so a test can refuse
    /// the close of chosen pages only.
    /// </summary>
    public Func<object?, bool> AllowClose { get; set; } = _ => true;
}

/// <summary>The main window: one region of each kind of host, under a DialogHost and a BusyHost.</summary>
public sealed class ShellWindow : Window
{
    public ShellWindow()
    {
        Width = 1000;
        Height = 700;
        var tabs = new NavigationTabs();
        Region.SetName(tabs, "Tabs");
        // Only the tabs region keeps a history, which the history test relies on.
        Region.SetHistoryEnabled(tabs, true);
        var tabControl = new TabControl();
        Region.SetName(tabControl, "TabControl");
        var list = new ListBox();
        Region.SetName(list, "List");
        var content = new ContentControl();
        Region.SetName(content, "Content");
        // The content region closes a page as soon as it is left.
        Region.SetRetention(content, NavigationRetention.RemoveOnLeave);
        var panel = new StackPanel();
        Region.SetName(panel, "Panel");
        // DialogHost wraps BusyHost, which wraps a UniformGrid holding all five region hosts.
        Content = new DialogHost
        {
            Content = new BusyHost { Content = new UniformGrid { Children = { tabs, tabControl, list, content, panel } } }
        };
    }
}

public sealed class ShellViewModel(
    IRegionNavigator navigator,
    IDialogService dialogs,
    IWindowService windows,
    ViewContext view,
    WindowContext window,
    Scenario scenario,
    Probe probe,
    IServiceProvider services) : IViewLoad, IViewCloseGuard
{
    public IRegionNavigator Navigator { get; } = navigator;
    public IDialogService Dialogs { get; } = dialogs;
    public IWindowService Windows { get; } = windows;
    public ViewContext View { get; } = view;
    public Window Window => window.Window;
    public Probe Probe { get; } = probe;
    public IServiceProvider Services { get; } = services;
    public bool AllowClose { get; set; } = true;

    /// <summary>
    /// Logs the load, posts the scenario to the UI dispatcher and returns at once.
    /// </summary>
    public Task LoadAsync(CancellationToken cancellationToken)
    {
        Probe.Events.Add("shell:load");
        // The scenario runs as user input does, outside the load callback, so requests it queues
        // do not wait for the load to finish.
        using (ExecutionContext.SuppressFlow())
            Dispatcher.UIThread.Post(async () =>
            {
                try
                {
                    // Set before the body runs, so it is true even when the body throws.
                    scenario.Ran = true;
                    await scenario.Body(this);
                }
                catch (Exception error)
                {
                    scenario.Error = error;
                    // After a failure the close guard lets the window close, so the close below is
                    // not refused.
                    AllowClose = true;
                }
                // The window closes when the scenario asks for it or has failed; otherwise it
                // stays open.
                if (scenario.Close || scenario.Error is not null)
                    Window.Close();
            });
        return Task.CompletedTask;
    }

    /// <summary>
    /// The shell's close guard answers from AllowClose, which a scenario may change.
    /// </summary>
    public Task<bool> CanCloseAsync(CancellationToken cancellationToken) => Task.FromResult(AllowClose);
}

/// <summary>A page: a named DialogHost around a text.</summary>
public sealed class PageView : UserControl
{
    public PageView() => Content = new DialogHost { Name = "PageHost", Content = new TextBlock { Text = "page" } };
}

public class PageViewModel : INavigationAware, INavigationActivation, INavigationLeaveGuard, IViewCloseGuard
{
    public PageViewModel(Probe probe, IRegionNavigator navigator, IDialogService dialogs, ViewContext view)
    {
        Probe = probe;
        Navigator = navigator;
        Dialogs = dialogs;
        View = view;
        // Each page adds itself on construction, so Probe.Pages lists every page model in the
        // order they were created.
        probe.Pages.Add(this);
    }

    public Probe Probe { get; }
    public IRegionNavigator Navigator { get; }
    public IDialogService Dialogs { get; }
    public ViewContext View { get; }
    public NavigationRequest? Request { get; private set; }
    public bool IsActive { get; private set; }

    public Task OnNavigatedToAsync(NavigationRequest request, CancellationToken cancellationToken)
    {
        Request = request;
        Probe.Events.Add($"{request.Key}:navigated:{request.Input}");
        return Task.CompletedTask;
    }

    public Task OnActivationChangedAsync(bool isActive, CancellationToken cancellationToken)
    {
        IsActive = isActive;
        // Request is null before any navigation, in which case the key part of the entry is empty.
        Probe.Events.Add($"{Request?.Key}:active:{isActive}");
        return Task.CompletedTask;
    }

    public Task<bool> CanLeaveAsync(CancellationToken cancellationToken) => Task.FromResult(Probe.AllowLeave);

    public Task<bool> CanCloseAsync(CancellationToken cancellationToken) => Task.FromResult(Probe.AllowClose(Request?.Key));
}

/// <summary>
/// A second page type, for navigation by name or type, that shares all the behaviour of
/// PageViewModel.
/// </summary>
public sealed class OtherPageViewModel(Probe probe, IRegionNavigator navigator, IDialogService dialogs, ViewContext view)
    : PageViewModel(probe, navigator, dialogs, view);

/// <summary>A dialog's view: a cancel button that Escape presses.</summary>
public sealed class DialogView : UserControl
{
    public DialogView() => Content = new Button { Name = "CancelButton", IsCancel = true, Content = "Cancel" };

    /// <summary>
    /// The command is attached once the dialog view model becomes the data context; until then the
    /// button has none.
    /// </summary>
    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        if (DataContext is DialogViewModel model)
            ((Button)Content!).Command = model.CancelCommand;
    }
}

public sealed class DialogViewModel : IViewCloseGuard
{
    public DialogViewModel(DialogContext dialog, IDialogService dialogs, Probe probe)
    {
        Dialog = dialog;
        Dialogs = dialogs;
        Probe = probe;
        probe.Dialogs.Add(this);
        // The cancel button logs its press and asks the dialog to cancel rather than closing the
        // window itself.
        CancelCommand = new Command(() =>
        {
            probe.Events.Add("dialog:cancel-button");
            dialog.RequestCancel();
        });
    }

    public DialogContext Dialog { get; }
    public IDialogService Dialogs { get; }
    public Probe Probe { get; }
    public ICommand CancelCommand { get; }
    public bool AllowClose { get; set; } = true;

    public Task<bool> CanCloseAsync(CancellationToken cancellationToken) => Task.FromResult(AllowClose);

    private sealed class Command(Action execute) : ICommand
    {
        /// <summary>
        /// CanExecute always returns true, so no change is ever raised.
        /// </summary>
        public event EventHandler? CanExecuteChanged { add { } remove { } }
        public bool CanExecute(object? parameter) => true;
        public void Execute(object? parameter) => execute();
    }
}
