/*
 * Shows a system tray icon for the desktop main window, with a menu that opens the window or asks
 * the tray context to shut down. StartAsync must run on the UI thread and only once. It prefers
 * the configured icon asset over the window icon, builds localized menu items whose headers follow
 * resource changes, and adds the icon to the application's tray icon collection. DisposeAsync
 * undoes this on the UI thread: it drops the text subscriptions, removes the icon from that
 * collection, disposes it and clears the field.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform;
using Avalonia.Threading;
using Microsoft.Extensions.Logging;

namespace Ixvidor.Avalonia.Internal;

internal sealed class AvaloniaTrayProvider(
    ILogger<AvaloniaTrayProvider> logger) : ITrayProvider, IAsyncDisposable
{
    private TrayIcon? _icon;
    private readonly List<IDisposable> _textSubscriptions = [];

    public Task StartAsync(
        TrayContext context,
        CancellationToken cancellationToken)
    {
        Dispatcher.UIThread.VerifyAccess();
        cancellationToken.ThrowIfCancellationRequested();
        // A set _icon marks the provider as started, because a second start would add another icon
        // and more subscriptions.
        if (_icon is not null)
            throw new InvalidOperationException(
                "The Avalonia tray provider has already started.");
        var window = (Application.Current?.ApplicationLifetime as
            IClassicDesktopStyleApplicationLifetime)?.MainWindow
            ?? throw new InvalidOperationException(
                "The main window is not available.");
        // The configured asset wins over the window icon. If neither exists, the start stops
        // before any menu or subscription is created.
        var icon = window.Icon;
        var configured = context.Options.Icon;
        if (configured is not null)
        {
            using var stream = AssetLoader.Open(configured);
            icon = new WindowIcon(stream);
        }
        if (icon is null)
            throw new InvalidOperationException(
                "Set TrayOptions.Icon or the main window Icon before enabling the tray.");
        var menu = new NativeMenu();
        var open = new NativeMenuItem(DesktopTextResourceKeys.Get(
            window, DesktopTextResourceKeys.TrayOpenText));
        // Each subscription rewrites the header when the resource text changes. The subscriptions
        // are kept so disposal can stop these updates.
        _textSubscriptions.Add(DesktopTextResourceKeys.Observe(
            window, DesktopTextResourceKeys.TrayOpenText, text => open.Header = text));
        open.Click += (_, _) => context.ShowMainWindow();
        menu.Add(open);
        menu.Add(new NativeMenuItemSeparator());
        var exit = new NativeMenuItem(DesktopTextResourceKeys.Get(
            window, DesktopTextResourceKeys.TrayExitText));
        _textSubscriptions.Add(DesktopTextResourceKeys.Observe(
            window, DesktopTextResourceKeys.TrayExitText, text => exit.Header = text));
        exit.Click += (_, _) => context.RequestShutdown();
        menu.Add(exit);
        // The tooltip falls back to the window title when no tooltip text is configured.
        _icon = new()
        {
            Menu = menu,
            Icon = icon,
            ToolTipText = context.Options.ToolTipText ?? window.Title,
            IsVisible = true
        };
        _icon.Clicked += (_, _) => context.ShowMainWindow();
        // The platform icon exists only while the icon is in the application's tray icons.
        var application = Application.Current!;
        if (TrayIcon.GetIcons(application) is not { } icons)
            TrayIcon.SetIcons(application, icons = new TrayIcons());
        icons.Add(_icon);
        logger.LogInformation("System tray started.");
        return Task.CompletedTask;
    }

    public async ValueTask DisposeAsync()
    {
        // The work is marshalled to the UI thread, since the subscriptions, the tray icon
        // collection and the icon are touched there and disposal may be requested from another
        // thread.
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            foreach (var subscription in _textSubscriptions) subscription.Dispose();
            _textSubscriptions.Clear();
            if (_icon is not null && Application.Current is { } application)
                TrayIcon.GetIcons(application)?.Remove(_icon);
            _icon?.Dispose();
            _icon = null;
        });
    }
}
