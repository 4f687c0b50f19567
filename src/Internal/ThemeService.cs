/*
 * Mirrors the Avalonia application's requested and actual theme variants into observable
 * properties and lets callers set or reset the requested variant. Every start, change, refresh and
 * stop runs under the _changes gate, and its Application work happens on the UI thread. StartAsync
 * must finish before SetAsync or ResetAsync, and StopAsync detaches the handlers. With settings,
 * the saved preference decides the theme: changes are persisted first, then re-read and applied,
 * and reloads are merged into a single posted refresh.
 */
using System.ComponentModel;
using Avalonia;
using Avalonia.Styling;
using Avalonia.Threading;
using Confio;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using AvaloniaApp = Avalonia.Application;

namespace Ixvidor.Avalonia.Internal;

/// <summary>Applies validated theme preferences within the Avalonia UI lifetime.</summary>
internal sealed class ThemeService(ThemeOptions options, ISettings<ThemeSettings>? settings, ILogger<ThemeService> logger) : IThemeService, IHostedService, IAsyncDisposable
{
    /// <summary>
    /// Single-permit gate. QueueRefresh only tries it without waiting and drops its work when it is
    /// taken.
    /// </summary>
    private readonly SemaphoreSlim _changes = new(1, 1);
    /// <summary>
    /// Guards creation of _stopTask so concurrent StopAsync and DisposeAsync calls share one stop.
    /// </summary>
    private readonly object _stopLock = new();
    private AvaloniaApp? _application;
    /// <summary>
    /// The application's own requested variant captured at start; ResetAsync and preference
    /// resolution fall back to it.
    /// </summary>
    private ThemeVariant _applicationDefault = ThemeVariant.Default;
    private IDisposable? _subscription;
    private Task? _stopTask;
    private volatile bool _started;
    private volatile bool _stopping;
    /// <summary>
    /// A 0 or 1 flag swapped with Interlocked so at most one refresh is posted at a time.
    /// </summary>
    private int _refreshQueued;
    /// <summary>
    /// Last applied preference name; a non-forced refresh compares it ignoring case, so a reload
    /// from "Dark" to "dark" does nothing.
    /// </summary>
    private string? _observedPreference;

    public ThemeVariant RequestedTheme { get; private set; } = ThemeVariant.Default;
    public ThemeVariant ActualTheme { get; private set; } = ThemeVariant.Light;
    public event PropertyChangedEventHandler? PropertyChanged;

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        await _changes.WaitAsync(cancellationToken);
        try
        {
            // A start that arrives after stop has begun throws instead of subscribing again.
            ObjectDisposedException.ThrowIf(_stopping, this);
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                cancellationToken.ThrowIfCancellationRequested();
                _application = AvaloniaApp.Current ?? throw new InvalidOperationException("Theme services require an Avalonia Application.");
                _applicationDefault = _application.RequestedThemeVariant ?? ThemeVariant.Default;
                _application.PropertyChanged += OnApplicationPropertyChanged;
                _application.ActualThemeVariantChanged += OnActualThemeChanged;
                // Settings change callbacks may come from any thread, so they only queue a refresh
                // on the UI thread.
                _subscription = settings?.OnChange(_ =>
                {
                    QueueRefresh();
                });
                // With settings, the saved preference is applied with force because
                // _observedPreference starts null and a null saved value would otherwise match it
                // and be skipped.
                if (settings is null)
                    UpdateState();
                else
                    ApplyPreference(force: true);
                // Set last, so a refresh posted before this point returns without doing anything.
                _started = true;
            });
        }
        finally
        {
            _changes.Release();
            // A refresh posted while this method held the gate fails Wait(0) and is dropped, so
            // one more is queued after release to pick up any settings change that arrived
            // meanwhile.
            if (settings is not null)
                QueueRefresh();
        }
    }

    public Task SetAsync(ThemeVariant theme, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(theme);
        return ChangeAsync(theme, reset: false, cancellationToken);
    }

    public Task ResetAsync(CancellationToken cancellationToken = default) =>
        ChangeAsync(null, reset: true, cancellationToken);

    private async Task ChangeAsync(ThemeVariant? theme, bool reset, CancellationToken cancellationToken)
    {
        await _changes.WaitAsync(cancellationToken);
        try
        {
            ObjectDisposedException.ThrowIf(_stopping, this);
            if (!_started)
                throw new InvalidOperationException("Theme services are available after the desktop host has started.");

            // The preference is saved before anything is applied. The UI then re-reads it through
            // ApplyPreference, the same path a reload takes, instead of applying the argument
            // directly.
            if (settings is not null)
            {
                if (reset)
                    await settings.ResetAsync(cancellationToken);
                else
                    await settings.SaveAsync(new ThemeSettings { Variant = options.GetName(theme!) }, cancellationToken);
            }

            try
            {
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    if (settings is not null)
                    {
                        ApplyPreference(force: true);
                        return;
                    }

                    // Cancellation is checked here only without settings; with settings the save
                    // has already happened, so the apply still runs.
                    cancellationToken.ThrowIfCancellationRequested();
                    Apply(reset ? _applicationDefault : theme!);
                });
            }
            catch (Exception exception) when (settings is not null)
            {
                throw new InvalidOperationException("The theme preference was saved, but applying it or notifying consumers failed.", exception);
            }
        }
        finally
        {
            _changes.Release();
            if (settings is not null)
                QueueRefresh();
        }
    }

    private void QueueRefresh()
    {
        // Example: three change callbacks before the UI thread runs give one post, because the
        // flag stays 1 until the callback clears it.
        if (_stopping || Interlocked.Exchange(ref _refreshQueued, 1) != 0)
            return;

        Dispatcher.UIThread.Post(() =>
        {
            // Cleared first, so a change arriving during this refresh posts a new one instead of
            // being lost.
            Interlocked.Exchange(ref _refreshQueued, 0);
            if (_stopping || !_started)
                return;
            // Never blocks the UI thread; if a change or start holds the gate, its own
            // QueueRefresh after release covers this.
            if (!_changes.Wait(0))
                return;
            try
            {
                ApplyPreference(force: false);
            }
            catch (Exception exception)
            {
                // Logged rather than thrown because a posted callback has no caller to receive the
                // error.
                logger.LogError(exception, "The reloaded theme preference could not be applied. The configuration snapshot was not rolled back.");
            }
            finally
            {
                _changes.Release();
            }
        }, default);
    }

    private void ApplyPreference(bool force)
    {
        var name = settings!.Read().Variant;
        if (!force && string.Equals(name, _observedPreference, StringComparison.OrdinalIgnoreCase))
            return;
        _observedPreference = name;
        Apply(options.Resolve(name, _applicationDefault));
    }

    /// <summary>
    /// State is synced right away rather than waiting for the property event; UpdateState raises
    /// events only on real changes, so the event handler running afterwards adds no second
    /// notification.
    /// </summary>
    private void Apply(ThemeVariant theme)
    {
        _application!.RequestedThemeVariant = theme;
        UpdateState();
    }

    private void OnApplicationPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs args)
    {
        if (args.Property == AvaloniaApp.RequestedThemeVariantProperty)
            UpdateState();
    }

    private void OnActualThemeChanged(object? sender, EventArgs args) => UpdateState();

    private void UpdateState()
    {
        // Both properties are assigned before any event is raised, so a RequestedTheme handler
        // already sees the new ActualTheme.
        var requested = _application!.RequestedThemeVariant ?? ThemeVariant.Default;
        var actual = _application.ActualThemeVariant;
        var requestedChanged = !Equals(RequestedTheme, requested);
        var actualChanged = !Equals(ActualTheme, actual);
        RequestedTheme = requested;
        ActualTheme = actual;
        if (requestedChanged)
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(RequestedTheme)));
        if (actualChanged)
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ActualTheme)));
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        lock (_stopLock)
        {
            // Later calls reuse the first stop task; the token only cancels this caller's wait,
            // not the stop itself.
            return (_stopTask ??= StopCoreAsync()).WaitAsync(cancellationToken);
        }
    }

    public ValueTask DisposeAsync() => new(StopAsync(CancellationToken.None));

    private async Task StopCoreAsync()
    {
        // Set before waiting on the gate, so refreshes bail out and callers already queued on the
        // gate throw once they get it.
        _stopping = true;
        await _changes.WaitAsync();
        try
        {
            // Disposed off the UI thread and before detaching, so no further reloads are queued.
            _subscription?.Dispose();
            _subscription = null;
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                if (_application is not null)
                {
                    _application.PropertyChanged -= OnApplicationPropertyChanged;
                    _application.ActualThemeVariantChanged -= OnActualThemeChanged;
                }
                _started = false;
            });
        }
        finally
        {
            _changes.Release();
        }
    }
}
