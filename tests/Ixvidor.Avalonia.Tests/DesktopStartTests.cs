using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Xunit;
using static Ixvidor.Avalonia.Tests.TestDesktop;

namespace Ixvidor.Avalonia.Tests;

public sealed class DesktopStartTests
{
    private static int Run(Func<ShellViewModel, Task> body, Action<IHostApplicationBuilder>? configure = null, bool close = true, string? folder = null) =>
        TestDesktop.Run(body, configure, close, folder);

    private sealed class RecordingService(Probe probe) : IHostedService
    {
        public Task StartAsync(CancellationToken cancellationToken) { probe.Events.Add("hosted:start"); return Task.CompletedTask; }
        public Task StopAsync(CancellationToken cancellationToken) { probe.Events.Add("hosted:stop"); return Task.CompletedTask; }
    }

    [AvaloniaFact]
    public void StartShowsTheMainWindowLoadsItAndEndsWithExitCodeZero()
    {
        Probe? probe = null;
        var code = Run(async shell =>
        {
            probe = shell.Probe;
            Assert.True(shell.Window.IsVisible);
            await Task.CompletedTask;
        }, builder => builder.Services.AddHostedService<RecordingService>());

        Assert.Equal(0, code);
        Assert.Equal(["hosted:start", "shell:load", "hosted:stop"], probe!.Events);
    }

    [AvaloniaFact]
    public void AMainWindowCloseGuardThatRefusesKeepsTheApplicationRunning()
    {
        var code = Run(async shell =>
        {
            shell.AllowClose = false;
            shell.Window.Close();
            await Task.Delay(200);
            Assert.True(shell.Window.IsVisible);
            shell.AllowClose = true;
            shell.Window.Close();
        }, close: false);

        Assert.Equal(0, code);
    }

    [AvaloniaFact]
    public void WindowsOpenOncePerKeyGetTheirInputAndCloseThroughTheirHandle()
    {
        Run(async shell =>
        {
            var first = await shell.Windows.OpenAsync<WindowViewModel>("one", input: "hello");
            Assert.Same(first, await shell.Windows.OpenAsync<WindowViewModel>("one"));
            var second = await shell.Windows.OpenAsync<WindowViewModel>("two");
            Assert.NotSame(first, second);
            await Until(() => shell.Probe.Events.Count(item => item == "window:load") == 2, "both windows to load");
            Assert.Equal(["window:input:hello", "window:load", "window:input:", "window:load"],
                shell.Probe.Events.Where(item => item.StartsWith("window:")));
            // A content view is shown inside a plain window.
            Assert.Equal(3, WindowTracker.Windows.Count(window => window.IsVisible));
            Assert.IsType<PageView>(WindowTracker.Windows.Last().Content);

            Assert.True(await first.CloseAsync());
            await first.Closed;
            Assert.False(first.IsOpen);
            Assert.True(second.IsOpen);
        }, builder => builder.Services.AddView<PageView, WindowViewModel>());
    }

    [AvaloniaFact]
    public void ClosingTheMainWindowAsksTheOtherWindowsAndAnyRefusalKeepsThemAll()
    {
        WindowHandle? other = null;
        var code = Run(async shell =>
        {
            other = await shell.Windows.OpenAsync<PageViewModel>("w");
            shell.Probe.AllowClose = _ => false;
            shell.Window.Close();
            await Task.Delay(200);
            Assert.True(shell.Window.IsVisible);
            Assert.True(other.IsOpen);
            shell.Probe.AllowClose = _ => true;
            shell.Window.Close();
        }, close: false);

        Assert.Equal(0, code);
        Assert.False(other!.IsOpen);
    }

    [AvaloniaFact]
    public void AFailingStartShowsTheFatalErrorDialogLogsTheErrorAndExitsWithNonZero()
    {
        var folder = TestDesktop.NewFolder();
        var (code, shown) = RunFailing(builder => builder.Services.AddMainWindow<ShellWindow, FailingViewModel>(), folder);

        Assert.NotEqual(0, code);
        Assert.Equal(["Error"], shown);
        var log = string.Join("", Directory.GetFiles(folder, "log-*.txt").Select(File.ReadAllText));
        Assert.Contains("The main view model failed.", log);
    }

    [AvaloniaFact]
    public void AnUnhandledUiExceptionEndsTheApplicationWithNonZero()
    {
        var folder = TestDesktop.NewFolder();
        var (code, shown) = RunFailing(null, folder, _ =>
        {
            Dispatcher.UIThread.Post(() => throw new InvalidOperationException("unhandled"));
            Dispatcher.UIThread.Post(() => throw new InvalidOperationException("second"));
            return Task.CompletedTask;
        });

        Assert.NotEqual(0, code);
        Assert.Equal(["Error"], shown);
        // Each error is logged, though only the first shows the dialog.
        var log = string.Join("", Directory.GetFiles(folder, "log-*.txt").Select(File.ReadAllText));
        Assert.Contains("unhandled", log);
        Assert.Contains("second", log);
    }

    [AvaloniaFact]
    public void TheTrayStartsWithTheMainWindowAndItsShutdownEndsTheApplication()
    {
        var code = Run(async shell =>
        {
            var tray = (RecordingTray)shell.Services.GetRequiredService<ITrayProvider>();
            await Until(() => tray.Context is not null, "the tray to start");
            Assert.Contains("tray:tip", shell.Probe.Events);
            shell.Window.WindowState = WindowState.Minimized;
            tray.Context!.ShowMainWindow();
            Assert.Equal(WindowState.Normal, shell.Window.WindowState);
            tray.Context.RequestShutdown();
        }, builder => builder.Services.AddSingleton<ITrayProvider, RecordingTray>().AddTray(tray => tray.ToolTipText = "tip"),
        close: false);

        Assert.Equal(0, code);
    }
}

public sealed class WindowViewModel(Probe probe, WindowContext window) : IWindowAware, IViewLoad
{
    public Window Window => window.Window;

    public Func<CancellationToken, Task>? PrepareInput(object? input) => _ =>
    {
        probe.Events.Add($"window:input:{input}");
        return Task.CompletedTask;
    };

    public Task LoadAsync(CancellationToken cancellationToken)
    {
        probe.Events.Add("window:load");
        return Task.CompletedTask;
    }
}

public sealed class FailingViewModel
{
    public FailingViewModel() => throw new InvalidOperationException("The main view model failed.");
}

public sealed class RecordingTray(Probe probe) : ITrayProvider
{
    public TrayContext? Context { get; private set; }

    public Task StartAsync(TrayContext context, CancellationToken cancellationToken)
    {
        Context = context;
        probe.Events.Add($"tray:{context.Options.ToolTipText}");
        return Task.CompletedTask;
    }
}
