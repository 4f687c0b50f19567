/*
 * Gives each view session a navigator that owns that view's named regions. Navigators link upward
 * through the region that hosts their page, forming one tree per window. Targets resolve by view
 * model type or registered name to exactly one non-window ViewRegistration. Request* and Observe
 * calls queue work that runs later at Background priority, in this order: after any unfinished
 * view callback, after the region's pending operation, and once every ancestor reservation has
 * cleared. Failures are logged and shown as a dialog. An ending scope makes checks throw and
 * silences queued work. A reserved scope blocks direct calls unless they opt in with
 * allowReserved.
 */
using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls;
using Avalonia.Threading;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Ixvidor.Avalonia.Internal;

internal sealed class RegionNavigator(IServiceProvider services, ILogger<RegionNavigator> logger) : IRegionNavigator
{
    private readonly IServiceProvider services = services;
    private readonly ILogger<RegionNavigator> logger = logger;
    /// <summary>
    /// Region names are matched ordinally, so lookups are case-sensitive.
    /// </summary>
    private readonly Dictionary<string, NavigationRegion> _regions = new(StringComparer.Ordinal);
    private readonly List<PendingRequest> _requests = [];
    /// <summary>
    /// Static and async-local: it is set only inside a running request's async flow.
    /// WaitForWorkAsync uses it to skip the request that is calling it, which would otherwise await
    /// its own task.
    /// </summary>
    private static readonly AsyncLocal<PendingRequest?> ExecutingRequest = new();
    private ViewRegistration? _registration;
    /// <summary>
    /// Set by InitializeRegionsAsync. After that point, regions attached later are initialized
    /// through the queue in AttachRegion.
    /// </summary>
    private bool _ready;
    private TaskCompletionSource? _reservation;

    public IRegionNavigator? Parent { get; private set; }
    public IRegionNavigator Root => Parent?.Root ?? this;
    public RegionPage? Page { get; private set; }
    public NavigationRequest? Request { get; private set; }
    internal ViewSession? Session { get; private set; }
    /// <summary>
    /// Setting true creates a completion source. Setting false atomically takes it and completes
    /// it, which releases code waiting in WaitForAvailabilityAsync. Because continuations run
    /// asynchronously, those waiters do not resume inside the setter.
    /// </summary>
    internal bool Reserved { get => _reservation is not null; set { if (value) _reservation = new(TaskCreationOptions.RunContinuationsAsynchronously); else Interlocked.Exchange(ref _reservation, null)?.TrySetResult(); } }
    internal bool Ending { get; set; }
    internal IEnumerable<NavigationRegion> Regions => _regions.Values;

    internal void Attach(ViewSession session, ViewRegistration registration, RegionPage? page)
    {
        Session = session;
        _registration = registration;
        Page = page;
        // The parent is the navigator that owns the region hosting this page. It is null for a
        // window root, which has no page.
        Parent = page?.Region.Owner;
        Request = page?.InitialRequest;
    }

    internal void SetRequest(NavigationRequest request) => Request = request;

    public NavigationRegion GetRegion(string name)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        VerifyAvailable();
        return _regions.TryGetValue(name, out var region) ? region : throw new InvalidOperationException($"Region '{name}' is not ready in the current view scope.");
    }

    public NavigationRegion GetAncestorRegion(string name)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        VerifyAvailable();
        // The search starts at the parent, so this navigator's own regions are never matched. It
        // walks only RegionNavigator ancestors.
        var current = Parent as RegionNavigator;
        while (current is not null)
        {
            if (current._regions.TryGetValue(name, out var region)) return region;
            current = current.Parent as RegionNavigator;
        }
        throw new InvalidOperationException($"Ancestor region '{name}' was not found in this window.");
    }

    public Task<NavigationResult> CloseSelfAsync(CancellationToken cancellationToken = default)
    {
        // A page is required, and the scope must be available: RequirePage checks both.
        var page = RequirePage();
        return page.Region.CloseAsync(page, cancellationToken);
    }

    public void RequestCloseSelf()
    {
        // allowReserved lets a view ask to close while its scope is being confirmed. The close
        // itself runs later from the queue.
        var page = RequirePage(allowReserved: true);
        // The queued run awaits this operation task before closing.
        Enqueue(token => page.Region.CloseAsync(page, true, token), operation: NavigationRegion.PendingOperation(page.Region.Owner, page.Region.Name));
    }

    public void RequestNavigate<
        [DynamicallyAccessedMembers(DynamicallyAccessedMemberTypes.PublicProperties)] TViewModel>(
        string region, object? key = null, object? input = null, bool recordHistory = true) where TViewModel : class
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(region);
        // The target is resolved now, so an unregistered or ambiguous target throws to the caller.
        // The region lookup stays inside the lambda, so the region only has to be attached by the
        // time the request runs.
        var request = CreateRequest(typeof(TViewModel), null, key, input, allowReserved: true);
        Enqueue(token => GetRegion(region).NavigateAsync(request, recordHistory, false, null, true, token), operation: NavigationRegion.PendingOperation(this, region));
    }

    public void RequestNavigate(string region, string target, object? key = null, object? input = null, bool recordHistory = true)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(region);
        var request = CreateRequest(null, target, key, input, allowReserved: true);
        Enqueue(token => GetRegion(region).NavigateAsync(request, recordHistory, false, null, true, token), operation: NavigationRegion.PendingOperation(this, region));
    }

    private RegionPage RequirePage(bool allowReserved = false)
    {
        VerifyAvailable(allowReserved);
        // Only a window root lacks a Page.
        return Page ?? throw new InvalidOperationException("A window root has no navigation page to close. Use the desktop shutdown entry point.");
    }

    internal void VerifyAvailable(bool allowReserved = false)
    {
        Dispatcher.UIThread.VerifyAccess();
        if (Session is null) throw new InvalidOperationException("The navigator is only available inside a framework view session.");
        // Walks from this navigator up through its ancestors. An ending scope anywhere throws
        // ObjectDisposedException. A reserved scope anywhere throws unless allowReserved is set.
        var current = this;
        while (current is not null)
        {
            if (current.Ending) throw new ObjectDisposedException(nameof(IRegionNavigator), "The view scope is ending.");
            if (current.Reserved && !allowReserved) throw new InvalidOperationException("The view scope is being confirmed for a navigation change.");
            current = current.Parent as RegionNavigator;
        }
    }

    internal NavigationRequest CreateRequest(Type? viewModel, string? name, object? key, object? input, bool allowReserved = false)
        => new(ResolveTarget(viewModel, name, allowReserved), key, input);

    internal ViewRegistration ResolveTarget(
        [DynamicallyAccessedMembers(DynamicallyAccessedMemberTypes.PublicProperties)] Type? viewModel,
        string? name, bool allowReserved = false)
    {
        VerifyAvailable(allowReserved);
        // A name is required only when no view model type is given; when a type is given, the name
        // is ignored.
        if (viewModel is null) ArgumentException.ThrowIfNullOrWhiteSpace(name);
        var matches = services.GetServices<ViewRegistration>()
            .Where(registration => viewModel is not null ? registration.ViewModelType == viewModel : registration.Name == name)
            .ToArray();
        // Exactly one match is required: zero matches gives the "not registered" message and two
        // or more give the "multiple views" message.
        if (matches.Length != 1)
            throw new InvalidOperationException(matches.Length == 0
                ? $"Navigation target '{viewModel?.FullName ?? name}' is not registered."
                : $"ViewModel '{viewModel}' has multiple views. Select an explicitly registered navigation name.");
        if (typeof(Window).IsAssignableFrom(matches[0].ViewType))
            throw new InvalidOperationException("A navigation target must be a content view, not a window.");
        return matches[0];
    }

    internal Task<ViewSession> CreateAsync(RegionPage page)
        => ViewSession.CreateAsync(services, page.Target, Session!.Window, page, null);

    internal NavigationRegion AttachRegion(string name, Control host, RegionAdapter adapter, NavigationRetention retention, bool historyEnabled)
    {
        Dispatcher.UIThread.VerifyAccess();
        var added = false;
        // Re-attaching a host reuses the existing region only if retention, history and
        // ShowsAllPages all match; otherwise it throws.
        if (!_regions.TryGetValue(name, out var region))
        {
            region = new NavigationRegion(this, name, adapter.ShowsAllPages, retention, historyEnabled);
            _regions.Add(name, region);
            added = true;
        }
        else if (region.Retention != retention || region.HistoryEnabled != historyEnabled || region.ShowsAllPages != adapter.ShowsAllPages)
        {
            throw new InvalidOperationException($"A replacement host must preserve the declaration of region '{name}'.");
        }

        try
        {
            region.AttachHost(host, adapter);
        }
        catch
        {
            // A region created by this call is removed again if attaching its host fails, so a
            // failed attach leaves no region behind.
            if (added) _regions.Remove(name);
            throw;
        }

        // HasHost is checked again when the queued work runs, because the host may be gone by
        // then.
        if (_ready) Observe(() => region.HasHost ? InitializeRegionAsync(region) : Task.CompletedTask);
        return region;
    }

    internal async Task InitializeRegionsAsync()
    {
        // _ready is set before the loop so that regions attached during the awaits get queued by
        // AttachRegion. The snapshot guards against the dictionary changing during those awaits.
        _ready = true;
        foreach (var region in _regions.Values.Where(region => region.HasHost).ToArray())
            await InitializeRegionAsync(region);
    }

    private Task InitializeRegionAsync(NavigationRegion region)
        => region.InitializeAsync(async () =>
        {
            // Navigates to each RegionContent registered for this view model type and region name,
            // in service order. The lifetime check and ThrowIfFailed make the first cancellation
            // or failure stop the remaining content.
            foreach (var content in services.GetServices<RegionContent>()
                .Where(item => item.Owner == _registration!.ViewModelType && item.Region == region.Name))
            {
                Session!.Lifetime.ThrowIfCancellationRequested();
                var request = CreateRequest(content.Target, content.Name, content.Key, content.Input, allowReserved: false);
                (await region.NavigateAsync(request, false, false, null, false, Session.Lifetime)).ThrowIfFailed();
            }
        });

    /// <summary>
    /// Depth-first: all of a page's descendants are yielded before that page's own session.
    /// </summary>
    internal IEnumerable<ViewSession> GetDescendants()
    {
        foreach (var page in _regions.Values.SelectMany(region => region.Pages))
        {
            foreach (var descendant in page.Session.Navigator.GetDescendants()) yield return descendant;
            yield return page.Session;
        }
    }

    internal List<Task> UpdateActivation(bool active)
    {
        var tasks = new List<Task>();
        foreach (var region in _regions.Values)
            tasks.AddRange(region.UpdateActivation(active));
        return tasks;
    }

    private void Enqueue(Func<CancellationToken, Task<NavigationResult>> action,
        bool waitForCallback = true, Task? operation = null)
    {
        Dispatcher.UIThread.VerifyAccess();
        if (Ending) return;
        // Inside an unfinished view callback, the request is attached to the callback session's
        // navigator and waits for the callback to finish. Observe passes false and skips this.
        var callback = waitForCallback ? ViewCallback.Current : null;
        var origin = callback?.Finished is { IsCompleted: false }
            ? callback.Session.Navigator
            : this;
        var pending = new PendingRequest();
        origin._requests.Add(pending);
        // The entry is listed before its task exists; RunRequestedAsync returns at its first
        // await, and its finally removes the entry.
        pending.Task = RunRequestedAsync(origin, pending, callback?.Finished, operation, action);
    }

    private static async Task RunRequestedAsync(RegionNavigator origin, PendingRequest pending,
        Task? callback, Task? operation, Func<CancellationToken, Task<NavigationResult>> action)
    {
        // Yields to the dispatcher at Background priority, so the request never runs inside the
        // caller's stack.
        await Dispatcher.UIThread.InvokeAsync(() => { }, DispatcherPriority.Background);
        // Marks this request as running in this async flow until the finally clears it.
        ExecutingRequest.Value = pending;
        try
        {
            // All three waits use the origin session's lifetime, so ending that session cancels a
            // queued request.
            if (callback is not null) await callback.WaitAsync(origin.Session!.Lifetime);
            if (operation is not null) await operation.WaitAsync(origin.Session!.Lifetime);
            await origin.WaitForAvailabilityAsync(origin.Session!.Lifetime);
            origin.Session.Lifetime.ThrowIfCancellationRequested();
            // An error carried in the result is reported unless the origin is ending.
            if ((await action(origin.Session.Lifetime)).Error is { } error && !origin.Ending)
                await origin.ReportFailureAsync(error, origin.Session.Lifetime, DesktopTextResourceKeys.NavigationFailureMessage);
        }
        catch (OperationCanceledException) when (origin.Ending) { }
        catch (ObjectDisposedException) when (origin.Ending) { }
        catch (Exception error)
        {
            if (!origin.Ending) await origin.ReportFailureAsync(error, origin.Session!.Lifetime, DesktopTextResourceKeys.NavigationFailureMessage);
        }
        finally
        {
            ExecutingRequest.Value = null;
            _ = origin._requests.Remove(pending);
        }
    }

    internal async Task WaitForAvailabilityAsync(CancellationToken token)
    {
        while (FindReservation() is { } reservation) await reservation.WaitAsync(token);
    }

    /// <summary>
    /// Returns the nearest reservation, looking first at this navigator and then up through its
    /// ancestors.
    /// </summary>
    internal Task? FindReservation()
    {
        var current = this;
        while (current is not null)
        {
            if (current._reservation is { } reservation) return reservation.Task;
            current = current.Parent as RegionNavigator;
        }
        return null;
    }

    /// <summary>
    /// Unlike FindReservation, this looks only at this navigator's own reservation.
    /// </summary>
    internal Task WaitForReservationAsync(CancellationToken token)
        => _reservation?.Task.WaitAsync(token) ?? Task.CompletedTask;

    internal void Observe(Func<Task> action) => Enqueue(async _ =>
    {
        await action();
        // Wraps plain work so the queue treats it as a result with no error.
        return new NavigationResult(true, false, null, null);
    }, waitForCallback: false);

    internal void Observe(Func<Task<NavigationResult>> action)
        => Enqueue(_ => action(), waitForCallback: false);

    /// <summary>
    /// Waits first for the page's work, then for this navigator's queued requests except the one
    /// running in this flow, then for each region's operations.
    /// </summary>
    internal async Task WaitForWorkAsync()
    {
        if (Page is not null) await Page.WaitForWorkAsync();
        foreach (var pending in _requests.Where(item => item != ExecutingRequest.Value).ToArray())
            await pending.Task;
        foreach (var region in _regions.Values)
            await region.WaitForOperationsAsync();
    }

    internal async Task DisposeRegionsAsync()
    {
        // Ending is set first, so availability checks and queued requests stop while regions are
        // disposed. Every region is attempted, and the errors are aggregated.
        Ending = true;
        var errors = new List<Exception>();
        foreach (var region in _regions.Values)
        {
            try { await region.DisposeAsync(); } catch (Exception error) { errors.Add(error); }
        }
        _regions.Clear();
        if (errors.Count > 0) throw new AggregateException("Navigation region disposal failed.", errors);
    }

    internal Task ReportLoadFailureAsync(Exception error, CancellationToken cancellationToken)
        => ReportFailureAsync(error, cancellationToken, DesktopTextResourceKeys.ViewLoadFailureMessage);

    internal Task ReportCloseFailureAsync(Exception error, CancellationToken cancellationToken)
        => ReportFailureAsync(error, cancellationToken, DesktopTextResourceKeys.CloseCheckFailureMessage);

    /// <summary>
    /// Logs the error, then shows the error dialog through ViewCallback. Cancellation requested
    /// through the token is ignored, and a failure to show the dialog is only logged.
    /// </summary>
    private async Task ReportFailureAsync(Exception error, CancellationToken cancellationToken,
        string resource = DesktopTextResourceKeys.NavigationFailureMessage)
    {
        Record(error, "View navigation failed");
        try
        {
            await ViewCallback.InvokeAsync(Session!, () => DialogMessages.ShowResourceErrorAsync(
                Session!.Dialogs, Session.Window, resource, cancellationToken), true, cancellationToken);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { }
        catch (Exception reportError) { Record(reportError, "Failed to present the navigation error"); }
    }

    private void Record(Exception error, string message)
    {
        // If the logger throws, both the original error and the logging error go to EmergencyLog.
        try
        {
            logger.LogError(error, "{Operation} for {ViewModelType}.", message, _registration!.ViewModelType);
        }
        catch (Exception loggingError)
        {
            EmergencyLog.Write(error, message);
            EmergencyLog.Write(loggingError, "Navigation logging failed");
        }
    }

    private sealed class PendingRequest
    {
        /// <summary>
        /// Starts completed, so an entry awaited before its task is assigned does not block.
        /// </summary>
        public Task Task { get; set; } = Task.CompletedTask;
    }
}
