using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Interactivity;
using Avalonia.Themes.Fluent;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Ixvidor.Avalonia.Tests;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

[assembly: Avalonia.Headless.AvaloniaTestApplication(typeof(TestApp))]

namespace Ixvidor.Avalonia.Tests;

/// <summary>The application type the tests start, on Avalonia's headless platform.</summary>
public sealed class TestApp : Application
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<TestApp>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    public override void Initialize() => Styles.Add(new FluentTheme());
}

/// <summary>What a test runs inside the main window's LoadAsync.</summary>
public sealed class Scenario(Func<ShellViewModel, Task> body, bool close)
{
    public Func<ShellViewModel, Task> Body { get; } = body;
    public bool Close { get; } = close;
    public Exception? Error { get; set; }
    public bool Ran { get; set; }
}

/// <summary>
/// Starts the library through DesktopApplication.Run, as an application's Main does, with a main
/// window holding one region of each kind, and runs the scenario from its view model.
/// </summary>
public static class TestDesktop
{
    public static string NewFolder() => Directory.CreateTempSubdirectory("ixvidor-tests-").FullName;

    public static int Run(
        Func<ShellViewModel, Task> body,
        Action<IHostApplicationBuilder>? configure = null,
        bool close = true,
        string? folder = null)
    {
        var scenario = new Scenario(body, close);
        var code = Start(scenario, configure, folder, out _);
        if (scenario.Error is { } error)
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(error).Throw();
        if (!scenario.Ran)
            throw new InvalidOperationException($"The application did not start (exit code {code}).");
        return code;
    }

    /// <summary>Runs a start that is expected to fail; returns its exit code and the fatal dialogs shown.</summary>
    public static (int Code, List<string?> Dialogs) RunFailing(
        Action<IHostApplicationBuilder>? configure, string? folder = null, Func<ShellViewModel, Task>? body = null)
    {
        var code = Start(new Scenario(body ?? (_ => Task.CompletedTask), false), configure, folder, out var dialogs);
        return (code, dialogs);
    }

    private static int Start(Scenario scenario, Action<IHostApplicationBuilder>? configure, string? folder, out List<string?> dialogs)
    {
        folder ??= NewFolder();
        dialogs = WindowTracker.CloseErrorDialogs();
        // A hung run would block every later test on the UI thread.
        using var watchdog = new Timer(_ => Environment.FailFast("A desktop test run hung."), null, 60_000, Timeout.Infinite);
        try
        {
            return DesktopApplication.Run<TestApp>(
                [$"--Ixvidor:SettingsDirectory={folder}", $"--Ixvidor:LogDirectory={folder}"],
                builder =>
                {
                    builder.Services.AddSingleton(scenario);
                    builder.Services.AddSingleton<Probe>();
                    builder.Services.AddMainWindow<ShellWindow, ShellViewModel>();
                    builder.Services.AddView<PageView, PageViewModel>("Page");
                    builder.Services.AddView<PageView, OtherPageViewModel>("Other");
                    builder.Services.AddView<DialogView, DialogViewModel>("Dialog");
                    configure?.Invoke(builder);
                });
        }
        finally
        {
            WindowTracker.Opened = null;
        }
    }

    /// <summary>Waits, without blocking the UI thread, until the condition holds.</summary>
    public static async Task Until(Func<bool> condition, string what = "the condition")
    {
        for (var i = 0; i < 500 && !condition(); i++)
            await Task.Delay(10);
        if (!condition()) throw new TimeoutException($"Timed out waiting for {what}.");
    }

    public static T Find<T>(Visual root, Func<T, bool>? match = null) where T : Visual =>
        root.GetVisualDescendants().OfType<T>().FirstOrDefault(item => match?.Invoke(item) ?? true)
        ?? throw new InvalidOperationException($"No {typeof(T).Name} found.");

    public static void Click(Button button) => button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    public static void Press(Button button) => button.Command!.Execute(button.CommandParameter);
}

/// <summary>Tracks the windows opened during a run, as a user sees them.</summary>
public static class WindowTracker
{
    private static readonly List<Window> Open = [];

    static WindowTracker()
    {
        Window.WindowOpenedEvent.AddClassHandler(typeof(Window), (sender, _) =>
        {
            Open.Add((Window)sender!);
            Opened?.Invoke((Window)sender!);
        });
        Window.WindowClosedEvent.AddClassHandler(typeof(Window), (sender, _) => Open.Remove((Window)sender!));
    }

    public static IReadOnlyList<Window> Windows => Open.ToArray();

    /// <summary>Runs for each window that opens, as a user who reacts to it.</summary>
    public static Action<Window>? Opened { get; set; }

    /// <summary>Closes the fatal error dialog as soon as it opens, and records its title.</summary>
    public static List<string?> CloseErrorDialogs()
    {
        var titles = new List<string?>();
        Opened = window =>
        {
            if (window.Title != "Error" || window.Content is DialogMessage)
                return;
            titles.Add(window.Title);
            Dispatcher.UIThread.Post(window.Close);
        };
        return titles;
    }
}
