using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using Ixvidor.Avalonia.Internal;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Hosting;

namespace Ixvidor.Avalonia;

/// <summary>
/// Starts a desktop application: the host, the main window and everything they hold.
/// </summary>
/// <example><code>
/// public static int Main(string[] args) => DesktopApplication.Run&lt;App&gt;(args, builder =>
/// {
///     builder.Services.AddMainWindow&lt;MainWindow, MainViewModel&gt;();
///     builder.Services.AddView&lt;OrdersView, OrdersViewModel&gt;("Orders");
/// });
/// </code></example>
public static class DesktopApplication
{
    /// <summary>
    /// Runs the application until its main window closes and returns the process's exit code.
    /// </summary>
    /// <remarks>
    /// Avalonia is set up once per process. Where it already is, as in Avalonia's headless test
    /// session, the application runs on the application that is there.
    /// </remarks>
    public static int Run<TApplication>(string[] args, Action<IHostApplicationBuilder> configure)
        where TApplication : Application, new()
    {
        ArgumentNullException.ThrowIfNull(args);
        ArgumentNullException.ThrowIfNull(configure);
        using var lifetime = new ClassicDesktopStyleApplicationLifetime
        {
            Args = args,
            ShutdownMode = ShutdownMode.OnExplicitShutdown
        };
        if (Application.Current is null)
            AppBuilder.Configure<TApplication>().UsePlatformDetect().SetupWithLifetime(lifetime);
        else if (Application.Current is not TApplication)
            throw new InvalidOperationException($"Avalonia already runs another application than '{typeof(TApplication)}'.");
        var desktop = new DesktopSession(Application.Current!, lifetime, args, configure);
        Dispatcher.UIThread.Post(desktop.Start);
        return lifetime.Start(args);
    }

    /// <summary>
    /// Registers a view with its view model; the view model is made from the view's own scope.
    /// </summary>
    /// <param name="services">The host service collection.</param>
    /// <param name="name">An optional navigation name.</param>
    /// <param name="retention">Overrides the retention of the region the view is shown in.</param>
    public static IServiceCollection AddView<TView, TViewModel>(
        this IServiceCollection services, string? name = null, NavigationRetention? retention = null)
        where TView : Control, new()
        where TViewModel : class
    {
        ArgumentNullException.ThrowIfNull(services);
        services.AddSingleton(CreateRegistration<TView, TViewModel>(name, retention));
        return services;
    }

    /// <summary>
    /// Registers the main window's view, a Window or content shown in a plain window.
    /// </summary>
    public static IServiceCollection AddMainWindow<TView, TViewModel>(this IServiceCollection services)
        where TView : Control, new()
        where TViewModel : class
    {
        ArgumentNullException.ThrowIfNull(services);
        services.RemoveAll<MainWindowRegistration>();
        services.AddSingleton(new MainWindowRegistration(CreateRegistration<TView, TViewModel>(null, null)));
        return services;
    }

    /// <summary>
    /// Shows the application in the system tray once the main window is shown.
    /// </summary>
    public static IServiceCollection AddTray(this IServiceCollection services, Action<TrayOptions>? configure = null)
    {
        ArgumentNullException.ThrowIfNull(services);
        var options = new TrayOptions();
        configure?.Invoke(options);
        services.RemoveAll<TrayOptions>();
        services.AddSingleton(options);
        services.TryAddSingleton<ITrayProvider, AvaloniaTrayProvider>();
        return services;
    }

    private static ViewRegistration CreateRegistration<TView, TViewModel>(string? name, NavigationRetention? retention)
        where TView : Control, new()
        where TViewModel : class =>
        new(typeof(TView), typeof(TViewModel), static () => new TView(),
            static services => ActivatorUtilities.CreateInstance<TViewModel>(services))
        {
            Name = name,
            Retention = retention
        };
}
