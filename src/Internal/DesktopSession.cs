using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using Ixvidor.Core.Internal;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Serilog;

namespace Ixvidor.Avalonia.Internal;

/// <summary>
/// One run of a desktop application: it builds and starts the host, opens the windows, and ends
/// the application when the main window closes or the start fails.
/// </summary>
internal sealed class DesktopSession(
    Application application,
    ClassicDesktopStyleApplicationLifetime lifetime,
    string[] args,
    Action<IHostApplicationBuilder> configure)
{
    private readonly List<WindowEntry> _windows = [];
    private DesktopErrors? _errors;
    private DesktopServiceProviderFactory? _factory;
    private IHost? _host;
    private bool _hostStarted;
    private ApplicationResources? _resources;
    private WindowEntry? _main;
    private Task<bool>? _shutdown;
    private bool _failed, _ending;

    private IServiceProvider Services => _host!.Services;

    public void Start() => _ = StartAsync();

    private async Task StartAsync()
    {
        Dispatcher.UIThread.VerifyAccess();
        try
        {
            _errors = new DesktopErrors(error => _ = FailAsync(error, "An unhandled UI exception ended the application"));
            _errors.Attach();
            _host = Build();
            _factory!.Release();
            _errors.Logger = Services.GetRequiredService<ILogger<DesktopSession>>();
            _resources = new ApplicationResources(application);
            _resources.Mount(Services);
            _hostStarted = true;
            await _host.StartAsync();
            var main = Services.GetService<MainWindowRegistration>()
                ?? throw new InvalidOperationException("Register the main window with AddMainWindow.");
            _main = await CreateWindowAsync(main.View, main.View, null, main: true);
            if (Services.GetService<TrayOptions>() is { } tray)
                await Services.GetRequiredService<ITrayProvider>().StartAsync(
                    new TrayContext(tray, ShowMainWindow, RequestShutdown), CancellationToken.None);
        }
        catch (Exception error)
        {
            await FailAsync(error, "The desktop application failed to start");
        }
    }

    private IHost Build()
    {
        var configuration = new ConfigurationManager();
        _factory = new DesktopServiceProviderFactory(configuration);
        var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings
        {
            Args = args,
            Configuration = configuration
        });
        builder.ConfigureContainer(_factory);
        var logs = builder.Configuration["Ixvidor:LogDirectory"] ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), builder.Environment.ApplicationName, "logs");
        builder.Logging.ClearProviders();
        builder.Logging.AddSerilog(new LoggerConfiguration()
            .WriteTo.Fallible(sink => sink.File(Path.Combine(logs, "log-.txt"), rollingInterval: RollingInterval.Day), new EmergencyLog())
            .CreateLogger(), dispose: true);

        var services = builder.Services;
        services.AddSingleton<IHostLifetime, DesktopHostLifetime>();
        services.AddSingleton(this);
        services.AddSingleton<IWindowService, WindowService>();
        services.AddScoped<RegionNavigator>();
        services.AddScoped<IRegionNavigator>(provider => provider.GetRequiredService<RegionNavigator>());
        services.AddScoped<IDialogService, DialogService>();
        services.AddScoped(_ => new DialogContext());
        services.AddScoped(_ => new ViewContext());
        services.AddScoped(_ => new WindowContext());
        services.AddOptions<DialogServiceOptions>();
        services.AddResources(static () => new DialogResources());
        services.AddResources(static () => new BusyResources());
        services.AddResources(static () => new NavigationResources());

        configure(builder);
        var composition = ModuleComposition.GetOrCreate(builder);
        composition.ThrowIfUnavailable();
        composition.CloseCollection();
        LocalizationRegistration.Complete(builder);
        ThemeRegistration.Complete(builder);
        return builder.Build();
    }

    private async Task<WindowEntry> CreateWindowAsync(ViewRegistration registration, object key, object? input, bool main = false)
    {
        // A content view is shown inside a plain window of its own.
        var shell = typeof(Window).IsAssignableFrom(registration.ViewType) ? null : new Window();
        var session = await ViewSession.CreateAsync(Services, registration, shell);
        WindowEntry entry;
        try
        {
            if (shell is not null) shell.Content = session.View;
            entry = new WindowEntry(this, session, registration, key, shell!);
        }
        catch
        {
            await session.DisposeAsync();
            throw;
        }
        _windows.Add(entry);
        try
        {
            session.PrepareWindowInput(input);
            if (main) lifetime.MainWindow = entry.Window;
            entry.Window.Show();
            await session.PrepareAsync();
            session.StartLoading(session.Navigator.ReportLoadFailureAsync);
            entry.Ready.TrySetResult(entry.Handle);
            return entry;
        }
        catch (Exception error)
        {
            entry.Ready.TrySetException(error);
            _windows.Remove(entry);
            await entry.DisposeAsync();
            throw;
        }
    }

    public async Task<WindowHandle> OpenWindowAsync(
        ViewRegistration registration, object key, object? input, WindowOptions? options, CancellationToken token)
    {
        Dispatcher.UIThread.VerifyAccess();
        ArgumentNullException.ThrowIfNull(key);
        token.ThrowIfCancellationRequested();
        if (_ending) throw new ObjectDisposedException(nameof(IWindowService));
        // The same view with the same key is one window: it is activated, not opened again.
        if (_windows.FirstOrDefault(entry => entry.IsOpen && ReferenceEquals(entry.Registration, registration)
                && Equals(entry.Key, key)) is { } open)
        {
            var handle = await open.Ready.Task;
            await ActivateWindowAsync(open, token);
            return handle;
        }
        return (await CreateWindowAsync(registration, key, input)).Handle;
    }

    public Task ActivateWindowAsync(WindowEntry entry, CancellationToken token)
    {
        Dispatcher.UIThread.VerifyAccess();
        token.ThrowIfCancellationRequested();
        if (!entry.IsOpen) throw new InvalidOperationException("The window has closed.");
        if (entry.Window.WindowState == WindowState.Minimized) entry.Window.WindowState = WindowState.Normal;
        entry.Window.Show();
        entry.Window.Activate();
        return Task.CompletedTask;
    }

    public Task<bool> CloseWindowAsync(WindowEntry entry, CancellationToken token, ViewCallback? origin)
    {
        Dispatcher.UIThread.VerifyAccess();
        if (!entry.IsOpen) return Task.FromResult(true);
        // Closing the main window ends the application.
        if (ReferenceEquals(entry, _main))
            return _shutdown is { IsCompleted: false } running ? running : _shutdown = ShutdownAsync(token, origin);
        return entry.Closing is { IsCompleted: false } closing ? closing : entry.Closing = CloseAsync(entry, token, origin);
    }

    private async Task<bool> CloseAsync(WindowEntry entry, CancellationToken token, ViewCallback? origin)
    {
        if (!await ConfirmAsync([entry], token, origin)) return false;
        _windows.Remove(entry);
        await entry.DisposeAsync();
        return true;
    }

    /// <summary>
    /// Asks the close guards of the windows and of every page and dialog inside them; after a
    /// yes their sessions stop.
    /// </summary>
    private static async Task<bool> ConfirmAsync(WindowEntry[] entries, CancellationToken token, ViewCallback? origin)
    {
        var sessions = entries.Select(entry => entry.Session).ToArray();
        ViewChangeReservation.VerifyNotEnding(sessions, origin);
        using var reservation = await ViewChangeReservation.AcquireAsync(sessions, token);
        if (!await reservation.ConfirmAsync(closing: true, token)) return false;
        foreach (var session in sessions) session.BeginStopping();
        return true;
    }

    private async Task<bool> ShutdownAsync(CancellationToken token, ViewCallback? origin)
    {
        // The other windows are asked first, the main window last; any refusal keeps them all.
        if (!await ConfirmAsync([.. _windows.Where(entry => entry != _main), _main!], token, origin)) return false;
        await EndAsync(0);
        return true;
    }

    public void QueueNativeWindowClose(WindowEntry entry)
    {
        if (entry.NativeClose is { IsCompleted: false }) return;
        var queued = new TaskCompletionSource();
        entry.NativeClose = queued.Task;
        // The close runs without the caller's ExecutionContext, so a view callback that closed its
        // own window does not wait on itself.
        using (ExecutionContext.SuppressFlow())
            Dispatcher.UIThread.Post(async () =>
            {
                try
                {
                    await CloseWindowAsync(entry, CancellationToken.None, null);
                }
                catch (Exception error)
                {
                    await entry.Session.Navigator.ReportCloseFailureAsync(error, CancellationToken.None);
                }
                finally
                {
                    queued.TrySetResult();
                }
            });
    }

    private void ShowMainWindow()
    {
        if (_main is { IsOpen: true } main)
            _ = ActivateWindowAsync(main, CancellationToken.None);
    }

    private void RequestShutdown() => QueueNativeWindowClose(_main!);

    private async Task FailAsync(Exception error, string operation)
    {
        _errors?.Record(error, operation);
        if (_failed || _ending) return;
        _failed = true;
        try
        {
            var dialog = FatalErrorDialog.CreateWindow();
            var closed = new TaskCompletionSource();
            dialog.Closed += (_, _) => closed.TrySetResult();
            dialog.Show();
            await closed.Task;
        }
        catch (Exception dialogError)
        {
            _errors?.Record(dialogError, "The fatal error dialog failed");
        }
        await EndAsync(1);
    }

    /// <summary>
    /// Disposes everything the run built, in reverse, records what fails, and ends the Avalonia
    /// lifetime with the exit code.
    /// </summary>
    private async Task EndAsync(int exitCode)
    {
        if (_ending) return;
        _ending = true;
        var errors = new List<Exception>();
        foreach (var entry in _windows.AsEnumerable().Reverse().ToArray())
        {
            try { await entry.DisposeAsync(); } catch (Exception error) { errors.Add(error); }
        }
        _windows.Clear();
        if (_hostStarted)
        {
            try { await _host!.StopAsync(); } catch (Exception error) { errors.Add(error); }
        }
        try { _resources?.Dispose(); } catch (Exception error) { errors.Add(error); }
        foreach (var error in errors) _errors?.Record(error, "The desktop application did not end cleanly");
        try
        {
            if (_host is IAsyncDisposable host) await host.DisposeAsync();
            else if (_factory is not null) await _factory.DisposeFailedBuildAsync();
        }
        catch (Exception error) { EmergencyLog.Write(error, "The desktop host could not be disposed"); }
        _errors?.Dispose();
        lifetime.Shutdown(exitCode);
    }
}
