/*
 * Holds the open pages of one named region, the page that is current, and a back/forward journal,
 * and drives an attached adapter that presents them on a host control. Public calls go through
 * RunAsync, which records an operation in an async-local parent chain and links the caller's token
 * to the session lifetime; the state-changing work then serializes on Gate. SwitchAsync and
 * CloseCoreAsync share one shape: under the gate they confirm the change through a reservation and
 * update the presentation, pages, Current and history; after releasing it they update activation
 * and end closed pages. Errors are gathered into a NavigationResult, and only cancellation before
 * the commit point leaves as a canceled task. Close requests with the same (page, others) key
 * share one task through _closing.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using Avalonia.Controls;
using Ixvidor.Avalonia.Internal;

namespace Ixvidor.Avalonia;

/// <summary>A named presentation surface for page views.</summary>
public sealed partial class NavigationRegion : INotifyPropertyChanged
{
    /// <summary>
    /// Open pages in presentation order; CloseCoreAsync relies on this order to choose the nearest
    /// surviving page.
    /// </summary>
    private readonly ObservableCollection<RegionPage> _pages = [];
    /// <summary>
    /// Journal of requests; _historyPosition indexes into it and is -1 when it is empty.
    /// </summary>
    private readonly List<JournalEntry> _history = [];
    /// <summary>
    /// Operations started here that have not finished; each one removes itself in RunCoreAsync's
    /// finally.
    /// </summary>
    private readonly List<Operation> _operations = [];
    /// <summary>
    /// Static, so every region shares it; each async flow sees its innermost running operation,
    /// linked to outer ones, possibly in other regions, through Parent.
    /// </summary>
    private static readonly AsyncLocal<Operation?> OperationSlot = new();
    /// <summary>
    /// Close tasks in progress; the key (null, false) is used by CloseAllAsync, and each entry is
    /// removed when its close finishes.
    /// </summary>
    private readonly Dictionary<(RegionPage Page, bool Others), Task<NavigationResult>> _closing = [];
    private RegionAdapter? _adapter;
    private Control? _host;
    /// <summary>
    /// The close started by CloseCurrentAsync, so repeated calls share it until it finishes, even
    /// if Current changes meanwhile.
    /// </summary>
    private Task<NavigationResult>? _closingCurrent;
    /// <summary>
    /// Set by the first InitializeAsync call only; later callers await it instead of initializing
    /// again.
    /// </summary>
    private Task? _initialization;
    /// <summary>
    /// True when the shown page is exactly the journal entry at _historyPosition. Example: journal
    /// [A, B], position 1; navigating to C without recording sets this false, so going back shows B
    /// at index 1 rather than A.
    /// </summary>
    private bool _atHistoryEntry;
    private int _historyPosition = -1;

    public BusyState Busy { get; } = new BusyState();
    /// <summary>
    /// One slot: switches, closes and history clears never change region state concurrently.
    /// </summary>
    internal SemaphoreSlim Gate { get; } = new(1, 1);
    internal NavigationRegion(
        RegionNavigator owner,
        string name,
        bool showsAllPages,
        NavigationRetention retention,
        bool historyEnabled)
    {
        Owner = owner;
        Name = name;
        ShowsAllPages = showsAllPages;
        Retention = retention;
        HistoryEnabled = historyEnabled;
        // Consumers observe _pages through this wrapper but cannot change it.
        Pages = new ReadOnlyObservableCollection<RegionPage>(_pages);
    }

    internal RegionNavigator Owner { get; }

    /// <summary>Returns the completion of an enclosing operation in the named region, if any.</summary>
    internal static Task? PendingOperation(RegionNavigator owner, string name)
    {
        // Walks from the innermost ambient operation outward and matches by owner and region name,
        // so a caller nested inside an operation of that region gets the task that completes when
        // that operation's RunCoreAsync finally runs.
        for (Operation? operation = OperationSlot.Value;
             operation is not null;
             operation = operation.Parent)
        {
            if (operation.Region.Owner == owner && operation.Region.Name == name)
                return operation.Finished.Task;
        }

        return null;
    }
    internal bool ShowsAllPages { get; }
    internal bool HasHost => _host is not null;
    internal bool IsHostedBy(Control host) => _host == host;

    internal void AttachHost(Control host, RegionAdapter adapter)
    {
        // A region has at most one host at a time.
        if (_host is not null)
            throw new InvalidOperationException($"Region '{Name}' already has an attached host in this view scope.");
        if (adapter.IsAttached)
            throw new InvalidOperationException("A region adapter instance cannot be shared between hosts.");
        _host = host;
        _adapter = adapter;
        try
        {
            // The adapter mounts every open page in order and then selects Current; if any step
            // throws, both fields are reset first so the region is left without a host.
            adapter.Attach(this, host);
            foreach (var page in _pages)
                adapter.Mount(page);
            adapter.Select(Current);
        }
        catch (Exception attachError)
        {
            _host = null;
            _adapter = null;
            try
            {
                adapter.Detach();
            }
            catch (Exception cleanupError)
            {
                // Both failures are surfaced together; when only attachment failed, the original
                // exception is rethrown with its stack intact.
                throw new AggregateException(
                    "Region attachment and cleanup both failed.",
                    attachError,
                    cleanupError);
            }
            throw;
        }
    }

    internal void DetachHost(Control host)
    {
        // A host that is not the attached one is ignored, so a stale host cannot detach its
        // replacement.
        if (!ReferenceEquals(_host, host))
            return;
        var adapter = _adapter;
        // The fields are cleared before Detach runs, so the region is already unhosted if Detach
        // throws; pages and Current are kept, and a later AttachHost mounts them again.
        _host = null;
        _adapter = null;
        // A declarative host can be rebuilt while navigation is in progress.
        // Preserve logical presentation state in that case.
        if (adapter is null)
            return;
        adapter.Detach();
    }

    private RegionAdapter RequireAdapter() =>
        _adapter ?? throw new InvalidOperationException(
            $"Region '{Name}' does not currently have an attached host.");

    public event PropertyChangedEventHandler? PropertyChanged;
    public string Name { get; }
    public ReadOnlyObservableCollection<RegionPage> Pages { get; }
    public RegionPage? Current { get; private set; }
    public NavigationRetention Retention { get; }
    public bool HistoryEnabled { get; }
    /// <summary>
    /// Example: journal [A, B, C] at position 2 on the entry allows back to index 1; after an
    /// unrecorded navigation, position 0 still allows back to A itself.
    /// </summary>
    public bool CanGoBack => HistoryEnabled && (_atHistoryEntry ? _historyPosition > 0 : _historyPosition >= 0);
    /// <summary>
    /// Forward exists only while an entry follows the position; CommitHistory drops those entries
    /// when a new navigation is recorded.
    /// </summary>
    public bool CanGoForward => HistoryEnabled && _historyPosition + 1 < _history.Count;

    public RegionPage? FindPage<TViewModel>(object? key = null) where TViewModel : class =>
        FindPage(Owner.ResolveTarget(typeof(TViewModel), name: null, allowReserved: false), key);
    public RegionPage? FindPage(string target, object? key = null) =>
        FindPage(Owner.ResolveTarget(viewModel: null, target, allowReserved: false), key);

    /// <summary>
    /// Pages match by reference to the registration and by Equals on the key, so a null key matches
    /// only unkeyed pages. No match returns null, and a second match throws.
    /// </summary>
    private RegionPage? FindPage(ViewRegistration target, object? key)
    {
        RegionPage? result = null;
        foreach (var page in _pages.Where(page => ReferenceEquals(page.Target, target) && Equals(page.Key, key)))
        {
            if (result is not null)
                throw new InvalidOperationException("Multiple unkeyed pages match the target. Select a page from Pages or use a business key.");
            result = page;
        }
        return result;
    }

    public Task<NavigationResult> NavigateAsync<TViewModel>(
        object? key = null, object? input = null, bool recordHistory = true, bool replace = false,
        CancellationToken cancellationToken = default) where TViewModel : class =>
        NavigateAsync(
            Owner.CreateRequest(typeof(TViewModel), name: null, key, input, allowReserved: false),
            recordHistory, replace, historyPosition: null, waitForReservation: false, cancellationToken);

    public Task<NavigationResult> NavigateAsync(
        string target, object? key = null, object? input = null, bool recordHistory = true,
        bool replace = false, CancellationToken cancellationToken = default) =>
        NavigateAsync(
            Owner.CreateRequest(viewModel: null, target, key, input, allowReserved: false),
            recordHistory, replace, historyPosition: null, waitForReservation: false, cancellationToken);

    public Task<NavigationResult> ActivateAsync(RegionPage page, CancellationToken cancellationToken = default)
    {
        VerifyPage(page);
        // Activation passes no request, so no history is written and no input is delivered; it
        // takes the gate without waiting for reservations.
        return RunAsync(token => SwitchAsync(page, null, false, false, null, false, token), cancellationToken);
    }

    public Task<NavigationResult> CloseAsync(RegionPage page, CancellationToken cancellationToken = default) =>
        CloseAsync(page, waitForReservation: false, cancellationToken);

    internal Task<NavigationResult> CloseAsync(
        RegionPage page, bool waitForReservation, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(page);
        var target = (page, Others: false);
        // Closing the same page again shares the close already in progress.
        if (_closing.TryGetValue(target, out var existing))
        {
            // The shared path is still checked, so a call from inside an unfinished operation of
            // this region throws rather than returning a task it would wait on.
            VerifyOperation();
            return existing;
        }
        VerifyPage(page);
        // The selector runs later under the gate; if the page closed meanwhile, it yields an empty
        // array and the close reports success without committing.
        return StartClose(target, () => page.IsClosed
            ? Array.Empty<RegionPage>()
            : [page], cancellationToken, waitForReservation: waitForReservation);
    }

    private Task<NavigationResult> StartClose(
        (RegionPage? Page, bool Others) target,
        Func<RegionPage[]> select,
        CancellationToken token,
        bool current = false,
        bool waitForReservation = false)
    {
        VerifyOperation();
        if (_closing.TryGetValue(target, out var existing))
        {
            if (current) _closingCurrent = existing;
            return existing;
        }

        // CloseOnceAsync awaits start.Task, so even if the work completed synchronously its
        // finally could not remove the key before Add, which would otherwise leave a stale entry
        // in _closing.
        var start = new TaskCompletionSource();
        // Register the operation before it starts, so its completion always finds the entry.
        var operation = CloseOnceAsync(target, select, token, start.Task, waitForReservation);
        _closing.Add(target, operation);
        if (current)
            _closingCurrent = operation;
        start.SetResult();
        return operation;
    }

    private async Task<NavigationResult> CloseOnceAsync(
        (RegionPage? Page, bool Others) target,
        Func<RegionPage[]> select,
        CancellationToken token,
        Task start,
        bool waitForReservation)
    {
        await start;
        try
        {
            return await RunAsync(
                cancellation => CloseCoreAsync(select, waitForReservation, cancellation), token);
        }
        finally
        {
            // The entry is removed by key, and _closingCurrent is cleared only when it refers to
            // this very task.
            if (_closing.Remove(target, out var remembered) &&
                ReferenceEquals(_closingCurrent, remembered))
                _closingCurrent = null;
        }
    }

    public Task<NavigationResult> CloseCurrentAsync(CancellationToken cancellationToken = default)
    {
        VerifyOperation();
        // Return the close of the current page that is still in progress.
        if (_closingCurrent is not null)
            return _closingCurrent;
        var page = Current;
        return page is null
            ? Task.FromResult(new NavigationResult(true, false, null))
            : StartClose((page, Others: false), () => page.IsClosed ? Array.Empty<RegionPage>() : [page],
                cancellationToken, current: true);
    }

    public Task<NavigationResult> CloseOthersAsync(RegionPage keep, CancellationToken cancellationToken = default)
    {
        VerifyPage(keep);
        return StartClose((keep, Others: true), () =>
        {
            // The retained page may have closed before the selector runs; do not close
            // every other page in that case.
            if (!_pages.Contains(keep))
                throw new InvalidOperationException("The retained page has already closed.");
            // Pages whose CanClose is false are skipped without refusing the whole close.
            return [.. _pages.Where(page => !ReferenceEquals(page, keep) && page.CanClose)];
        }, cancellationToken);
    }

    public Task<NavigationResult> CloseAllAsync(CancellationToken cancellationToken = default) =>
        StartClose((null, Others: false), () => [.. _pages.Where(page => page.CanClose)], cancellationToken);

    public Task<NavigationResult> GoBackAsync(CancellationToken cancellationToken = default) =>
        RunAsync(token => TravelAsync(forward: false, token), cancellationToken);
    public Task<NavigationResult> GoForwardAsync(CancellationToken cancellationToken = default) =>
        RunAsync(token => TravelAsync(forward: true, token), cancellationToken);

    public Task ClearHistoryAsync(CancellationToken cancellationToken = default) => RunAsync(async token =>
    {
        // Taken directly, without waiting for reservations, unlike navigations that ask for it.
        await Gate.WaitAsync(token);
        try
        {
            Owner.VerifyAvailable(allowReserved: false);
            token.ThrowIfCancellationRequested();
            _history.Clear();
            _historyPosition = -1;
            _atHistoryEntry = false;
            NotifyHistory();
            return new NavigationResult(true, true, null);
        }
        finally { Gate.Release(); }
    }, cancellationToken);

    private void VerifyPage(RegionPage page)
    {
        ArgumentNullException.ThrowIfNull(page);
        Owner.VerifyAvailable(allowReserved: false);
        // The page must belong to this region and still be open.
        if (!ReferenceEquals(page.Region, this) || page.IsClosed)
            throw new InvalidOperationException("The page is not open in this region.");
    }

    internal Task InitializeAsync(Func<Task> initialize)
    {
        // Only the first call runs initialize; later calls await that task and ignore its failure,
        // which only the first caller sees.
        var current = _initialization;
        if (current is null)
            return _initialization = initialize();
        return AwaitReportedAsync(current);
    }

    private static async Task AwaitReportedAsync(Task initialization)
    {
        try { await initialization; } catch (Exception) { }
    }
    internal Task<NavigationResult> NavigateAsync(
        NavigationRequest request, bool recordHistory, bool replace, int? historyPosition,
        bool waitForReservation, CancellationToken cancellationToken) =>
        RunAsync(token => SwitchAsync(
            null, request, recordHistory, replace, historyPosition, waitForReservation, token),
            cancellationToken);

    private async Task EnterGateAsync(bool waitForReservation, CancellationToken token)
    {
        // With waitForReservation, the loop holds the gate only once the owner has no reservation;
        // if one appears after the gate is taken, it releases and waits again. Without it, the
        // gate is taken at once.
        while (true)
        {
            if (waitForReservation)
                await Owner.WaitForAvailabilityAsync(token);
            await Gate.WaitAsync(token);
            if (!waitForReservation || Owner.FindReservation() is null)
                return;
            Gate.Release();
        }
    }

    private Task<NavigationResult> RunAsync(Func<CancellationToken, Task<NavigationResult>> action, CancellationToken token)
    {
        VerifyOperation();
        // The parent is read here, before RunCoreAsync replaces the ambient value for its own
        // flow.
        var operation = new Operation(this, OperationSlot.Value);
        // Added before the work starts, so WaitForOperationsAsync includes it even while it is
        // suspended.
        _operations.Add(operation);
        // The ambient operation becomes the parent of the new one.
        operation.Task = RunCoreAsync(action, token, operation);
        return operation.Task;
    }

    private void VerifyOperation()
    {
        Owner.VerifyAvailable(allowReserved: false);
        for (var operation = OperationSlot.Value; operation is not null; operation = operation.Parent)
        {
            // Every unfinished ancestor is checked, so an operation of this region reached through
            // operations of other regions still makes the call throw.
            if (ReferenceEquals(operation.Region, this) && !operation.Finished.Task.IsCompleted)
                throw new InvalidOperationException("A region operation cannot await another operation in the same region. Use RequestNavigate or RequestCloseSelf and return.");
        }
    }

    private async Task<NavigationResult> RunCoreAsync(
        Func<CancellationToken, Task<NavigationResult>> action, CancellationToken token, Operation operation)
    {
        // An AsyncLocal set inside an async method flows only into the work it starts; the
        // caller's value is unchanged once this method returns.
        OperationSlot.Value = operation;
        // Ending the session lifetime cancels the operation as well as the caller's token.
        using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(token, Owner.Session.Lifetime);
        try { return await action(cancellation.Token); }
        finally
        {
            OperationSlot.Value = operation.Parent;
            // Completed before removal; from then on VerifyOperation no longer treats this
            // operation as blocking.
            operation.Finished.TrySetResult();
            _operations.Remove(operation);
        }
    }

    private async Task<NavigationResult> TravelAsync(bool forward, CancellationToken token) =>
        await SwitchAsync(null, null, false, false, forward ? 1 : -1, false, token);

    /// <summary>
    /// The first page with the same registration and an equal key is reused; for unkeyed requests a
    /// view model implementing INavigationReuse can decline through CanReuse, while keyed matches
    /// are always reused.
    /// </summary>
    private RegionPage? FindReusablePage(NavigationRequest request) => _pages.FirstOrDefault(page =>
        ReferenceEquals(page.Target, request.Target) && Equals(page.Key, request.Key) &&
        (request.Key is not null || page.Session.ViewModel is not INavigationReuse reuse || reuse.CanReuse(request)));

    private async Task<NavigationResult> SwitchAsync(
        RegionPage? page, NavigationRequest? request, bool recordHistory, bool replace,
        int? historyPosition, bool waitForReservation, CancellationToken token)
    {
        RegionPage? created = null;
        RegionPage? ended = null;
        ViewChangeReservation? reservation = null;
        var committed = false;
        var presentationChanged = false;
        var errors = new List<Exception>();
        await EnterGateAsync(waitForReservation, token);
        try
        {
            Owner.VerifyAvailable(allowReserved: false);
            RequireAdapter();
            token.ThrowIfCancellationRequested();
            if (historyPosition is { } movement)
            {
                if (movement > 0 ? !CanGoForward : !CanGoBack)
                    return new NavigationResult(false, false, null);
                // Example: back from position 2 on the entry resolves to index 1; off the entry,
                // to index 2 itself. Forward always resolves to position + 1.
                historyPosition = movement > 0
                    ? _historyPosition + 1
                    : _atHistoryEntry ? _historyPosition - 1 : _historyPosition;
                request = _history[historyPosition.Value].Request;
            }
            // When no page is given, the request is present, either from the caller or from the
            // journal.
            page ??= FindReusablePage(request!);
            if (page is not null && page.IsClosed)
                throw new InvalidOperationException("The page has already closed.");
            var previous = Current;
            // The previous page is left only when the page changes and the region shows one page
            // at a time.
            if (!ReferenceEquals(previous, page) && previous is not null && !ShowsAllPages)
            {
                var closing = replace || previous.Retention == NavigationRetention.RemoveOnLeave;
                // With replace, a previous page that cannot close refuses the navigation before
                // any guard is asked; under RemoveOnLeave the guards decide.
                if (closing && !previous.CanClose && replace)
                    return new NavigationResult(false, false, page);
                // A refusal returns an uncommitted result; the reservation is disposed in finally
                // because ended stays null.
                reservation = await ViewChangeReservation.AcquireAsync([previous.Session], token);
                if (!await reservation.ConfirmAsync(closing, token))
                    return new NavigationResult(false, false, page);
                if (closing) ended = previous;
            }
            if (page is null)
            {
                // The new page is mounted before it is selected but added to _pages only after the
                // commit, so a rollback ends it without it ever appearing in Pages.
                page = new RegionPage(this, request!);
                created = page;
                await Owner.CreateAsync(page);
                presentationChanged = true;
                RequireAdapter().Mount(page);
            }
            else if (request is not null)
            {
                // A reused page receiving a new request must not be ending.
                ViewCallback.VerifyNotEnding([page.Session], null);
            }
            token.ThrowIfCancellationRequested();
            var adapter = RequireAdapter();
            if (!ReferenceEquals(page, Current))
            {
                presentationChanged = true;
                adapter.Select(page);
            }
            adapter.PreparePresentation(page);
            if (created is not null)
                Region.ConnectTree(page.View);

            // Commit point: later failures no longer roll back; they are collected, and the result
            // reports a committed failure.
            committed = true;
            Current = page;
            // Collection-change handlers may throw; catching here lets Current and history still
            // be committed.
            if (created is not null) try { _pages.Add(created); } catch (Exception error) { errors.Add(error); }
            if (ended is not null)
            {
                ended.IsClosed = true;
                try { _pages.Remove(ended); } catch (Exception error) { errors.Add(error); }
                // A replaced page also loses its journal entries, so travel cannot return to it.
                if (replace) RemoveHistory(ended);
            }
            if (request is not null)
                CommitHistory(request, page, recordHistory, historyPosition);
            NotifyState();
        }
        catch (OperationCanceledException ex) when (!committed && token.IsCancellationRequested)
        {
            // Cancellation before the commit undoes the presentation and then rethrows, so the
            // task ends canceled instead of returning a result.
            try { await RollbackPresentationAsync(created, presentationChanged); }
            catch (Exception cleanupError) { throw new AggregateException(
                "Navigation cancellation and cleanup both failed.", ex, cleanupError); }
            throw;
        }
        catch (Exception ex)
        {
            errors.Add(ex);
            if (!committed)
            {
                try { await RollbackPresentationAsync(created, presentationChanged); }
                catch (Exception cleanupError) { errors.Add(cleanupError); }
            }
        }
        finally
        {
            Gate.Release();
            // When a page ended, keep the reservation until its callbacks complete.
            if (ended is null || !committed)
            { reservation?.Dispose(); reservation = null; }
        }
        // An uncommitted result names the page only if it existed before this call.
        if (!committed) return Failure(false, created is null ? page : null, errors);

        Task delivery = Task.CompletedTask;
        List<Task> notifications = [];
        try
        {
            try
            {
                if (request is not null)
                    delivery = page!.DeliverAsync(request, created is not null);
                // Activation is recomputed for all remaining pages, and taken as active when the
                // owner has no page.
                notifications = UpdateActivation(Owner.Page?.IsActive ?? true);
                if (ended is not null)
                {
                    // The ended page is no longer in _pages, so it and its nested navigator are
                    // deactivated here.
                    notifications.Add(ended.SetActiveAsync(false));
                    notifications.AddRange(ended.Session.Navigator.UpdateActivation(false));
                }
            }
            catch (Exception error) { errors.Add(error); }

            if (ended is not null)
            {
                // The ended page is ended before the pending notifications are awaited.
                try { await EndPagesAsync([ended]); }
                catch (Exception error) { errors.Add(error); }
            }
            foreach (var task in notifications.Append(delivery))
            {
                try { await task; }
                catch (Exception error) { errors.Add(error); }
            }
        }
        catch (Exception error) { errors.Add(error); }
        finally
        {
            // A created page finishes initialization as successful only if delivery completed
            // successfully.
            created?.FinishInitialization(delivery.IsCompletedSuccessfully);
            reservation?.Dispose();
        }
        return errors.Count == 0
            ? new NavigationResult(true, true, page)
            : Failure(true, page, errors);
    }

    private async Task<NavigationResult> CloseCoreAsync(
        Func<RegionPage[]> select, bool waitForReservation, CancellationToken token)
    {
        RegionPage[] pages = [];
        ViewChangeReservation? reservation = null;
        var committed = false;
        var errors = new List<Exception>();
        await EnterGateAsync(waitForReservation, token);
        try
        {
            Owner.VerifyAvailable(allowReserved: false);
            token.ThrowIfCancellationRequested();
            // The selector runs under the gate, so it sees the pages as they are now, not as they
            // were when the close was requested.
            pages = select();
            if (pages.Length == 0)
                return new NavigationResult(true, false, Current);
            // Every close guard of the pages, and of the pages and dialogs inside them, is asked
            // first; one refusal closes nothing.
            reservation = await ViewChangeReservation.AcquireAsync(pages.Select(page => page.Session), token);
            if (!await reservation.ConfirmAsync(closing: true, token))
                return new NavigationResult(false, false, Current);
            committed = true;
            // The order is captured before removal so indexes of closed pages are still known when
            // choosing the new current page.
            var order = _pages.ToList();
            var current = Current;
            // All pages are marked closed before any removal, so the nearest-page search below
            // skips every one of them.
            foreach (var page in pages) page.IsClosed = true;
            foreach (var page in pages)
            {
                try { _pages.Remove(page); } catch (Exception error) { errors.Add(error); }
                RemoveHistory(page);
            }
            if (current is not null && current.IsClosed)
            {
                // The nearest remaining page becomes current, the later one on a tie.
                var index = order.IndexOf(current);
                // Example: order [A, B, C, D] with C closing; B and D are both one step away, and
                // D, the later, becomes current.
                Current = order.Where(page => !page.IsClosed)
                    .OrderBy(page => Math.Abs(order.IndexOf(page) - index))
                    .ThenByDescending(order.IndexOf)
                    .FirstOrDefault();
                // When no page remains, Current is null and the adapter is asked to select null.
                _adapter?.Select(Current!);
                if (Current is not null) _adapter?.PreparePresentation(Current);
            }
            NotifyState();
        }
        catch (Exception ex) when (committed || ex is not OperationCanceledException || !token.IsCancellationRequested)
        {
            errors.Add(ex);
        }
        finally
        {
            Gate.Release();
            if (!committed) { reservation?.Dispose(); reservation = null; }
        }
        if (!committed) return Failure(false, Current, errors);

        // The reservation is kept until the closed pages have ended, as in SwitchAsync.
        try
        {
            List<Task> notifications = [];
            try
            {
                // Remaining pages are reactivated first; closed pages are no longer in _pages, so
                // they are deactivated one by one.
                notifications = UpdateActivation(Owner.Page?.IsActive ?? true);
                foreach (var page in pages)
                {
                    notifications.Add(page.SetActiveAsync(false));
                    notifications.AddRange(page.Session.Navigator.UpdateActivation(false));
                }
            }
            catch (Exception error) { errors.Add(error); }
            try { await EndPagesAsync(pages); }
            catch (Exception error) { errors.Add(error); }
            foreach (var task in notifications)
            {
                try { await task; }
                catch (Exception error) { errors.Add(error); }
            }
        }
        finally { reservation?.Dispose(); }
        return errors.Count == 0 ? new NavigationResult(true, true, Current) : Failure(true, Current, errors);
    }

    /// <summary>Updates the activation of every page and returns the pending notifications.</summary>
    internal List<Task> UpdateActivation(bool active)
    {
        var tasks = new List<Task>();
        foreach (var page in _pages)
        {
            // A page is active only if the region is active and the page is shown: every page when
            // all are shown, otherwise Current only. Nested navigators follow the page.
            var pageActive = active && (ShowsAllPages || ReferenceEquals(Current, page));
            tasks.Add(page.SetActiveAsync(pageActive));
            tasks.AddRange(page.Session.Navigator.UpdateActivation(pageActive));
        }
        return tasks;
    }

    private async Task RollbackPresentationAsync(RegionPage? page, bool presentationChanged)
    {
        // A page that never committed finishes initialization as failed.
        page?.FinishInitialization(false);
        var errors = new List<Exception>();
        if (presentationChanged)
        {
            try
            {
                // Before the commit Current is unchanged, so selecting it restores what was shown.
                _adapter?.Select(Current);
            }
            catch (Exception ex) { errors.Add(ex); }
        }
        if (page is not null)
        {
            try { await EndPagesAsync([page]); }
            catch (Exception ex) { errors.Add(ex); }
        }
        if (errors.Count > 0)
            throw new AggregateException("Uncommitted navigation cleanup failed.", errors);
    }

    private async Task EndPagesAsync(RegionPage[] pages)
    {
        var errors = new List<Exception>();
        foreach (var page in pages) page.IsClosed = true;
        // Loading stops for every session before any page is unmounted or disposed; each step's
        // failure is collected so the remaining steps still run.
        try { await ViewSession.StopLoadingAsync(pages.Where(page => page.Session is not null).Select(page => page.Session!)); }
        catch (Exception ex) { errors.Add(ex); }
        foreach (var page in pages.Where(page => page.Session is not null))
        {
            try { _adapter?.Unmount(page); }
            catch (Exception ex) { errors.Add(ex); }
            try { await page.Session!.DisposeAsync(); }
            catch (Exception ex) { errors.Add(ex); }
        }
        if (errors.Count > 0) throw new AggregateException("Navigation page cleanup failed.", errors);
    }

    private void CommitHistory(NavigationRequest request, RegionPage page, bool record, int? position)
    {
        if (!HistoryEnabled) return;
        if (position is { } index)
        {
            // Travelling to an entry may show a new or different page, so every entry that pointed
            // at the old page identity is moved to the page now shown.
            var replacedIdentity = _history[index].PageIdentity;
            for (var entry = 0; entry < _history.Count; entry++)
            {
                if (_history[entry].PageIdentity == replacedIdentity)
                    _history[entry] = _history[entry] with { PageIdentity = page.Identity };
            }
            _historyPosition = index;
            _atHistoryEntry = true;
        }
        else if (record)
        {
            // Forward entries are discarded by new navigation.
            _history.RemoveRange(_historyPosition + 1, _history.Count - _historyPosition - 1);
            _history.Add(new(request, page.Identity));
            _historyPosition = _history.Count - 1;
            _atHistoryEntry = true;
        }
        else
        {
            // An unrecorded navigation keeps the position but marks the shown page as off the
            // journal.
            _atHistoryEntry = false;
        }
    }

    private void RemoveHistory(RegionPage page)
    {
        // Iterating from the end keeps indexes not yet visited valid after RemoveAt.
        for (var index = _history.Count - 1; index >= 0; index--)
        {
            var request = _history[index].Request;
            if (ReferenceEquals(request.Target, page.Target) && Equals(request.Key, page.Key))
            {
                // For unkeyed pages whose view model implements INavigationReuse, several pages
                // may share a target, so only entries with this page's identity are removed.
                if (page.Key is null && page.Session.ViewModel is INavigationReuse &&
                    _history[index].PageIdentity != page.Identity)
                    continue;
                _history.RemoveAt(index);
                // Example: journal [A, B, C] at position 2; removing C clears the flag and moves
                // to 1, so back then shows B itself.
                if (index <= _historyPosition)
                {
                    if (index == _historyPosition) _atHistoryEntry = false;
                    _historyPosition--;
                }
            }
        }
    }

    private void NotifyState()
    {
        PropertyChanged?.Invoke(this, new(nameof(Current)));
        NotifyHistory();
    }

    private void NotifyHistory()
    {
        PropertyChanged?.Invoke(this, new(nameof(CanGoBack)));
        PropertyChanged?.Invoke(this, new(nameof(CanGoForward)));
    }

    /// <summary>
    /// No error gives a null exception, one error is passed as is, and several are wrapped
    /// together.
    /// </summary>
    private static NavigationResult Failure(bool committed, RegionPage? page, List<Exception> errors) =>
        new(false, committed, page, errors.Count switch
        {
            0 => null,
            1 => errors[0],
            _ => new AggregateException("Navigation operation failed.", errors)
        });

    /// <summary>
    /// Disposal takes no gate and asks no guards; each page is unmounted and disposed, and failures
    /// are collected so every page is still handled.
    /// </summary>
    internal async Task DisposeAsync()
    {
        var errors = new List<Exception>();
        foreach (var page in _pages.ToArray())
        {
            page.IsClosed = true;
            try { _adapter?.Unmount(page); }
            catch (Exception ex) { errors.Add(ex); }
            try { await page.Session.DisposeAsync(); }
            catch (Exception ex) { errors.Add(ex); }
        }
        try { _pages.Clear(); }
        catch (Exception ex) { errors.Add(ex); }
        Current = null;
        _history.Clear();
        try
        {
            // DetachHost clears the host and adapter and detaches the adapter.
            if (_host is not null)
                DetachHost(_host);
        }
        catch (Exception ex) { errors.Add(ex); }
        if (errors.Count > 0) throw new AggregateException("Navigation region disposal failed.", errors);
    }

    // Waits for every operation started in this region.
    internal async Task WaitForOperationsAsync()
    {
        // A snapshot is taken because finishing operations remove themselves from the list while
        // it is awaited.
        foreach (var operation in _operations.ToArray())
            await RegionPage.WaitForPreviousAsync(operation.Task);
    }

    /// <summary>An operation running in one region.</summary>
    private sealed record Operation(NavigationRegion Region, Operation? Parent)
    {
        /// <summary>
        /// Continuations run asynchronously, so code awaiting Finished does not run inline inside
        /// RunCoreAsync's finally.
        /// </summary>
        public TaskCompletionSource Finished { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
        /// <summary>
        /// Assigned by RunAsync right after construction.
        /// </summary>
        public Task<NavigationResult> Task { get; set; } = null!;
    }
    /// <summary>
    /// PageIdentity ties an entry to one page instance, which CommitHistory and RemoveHistory
    /// compare.
    /// </summary>
    private sealed record JournalEntry(NavigationRequest Request, Guid PageIdentity);
}
