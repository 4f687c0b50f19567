/*
 * Reserves every session affected by closing or leaving a set of root sessions. It follows related
 * dialogs and region pages depth-first, marks each navigator reserved and holds each region's
 * gate. ConfirmAsync then asks the collected sessions, in the order they were completed, whether
 * they may close or leave. Dispose clears the flags and releases the gates, and AcquireAsync
 * disposes a partly built reservation when acquisition fails.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Ixvidor.Avalonia.Internal;

/// <summary>
/// A closure over one or more ending application core components. Layered navigation
/// scopes, dialogs and pages form a finite closure, including asynchronous reentry.
/// </summary>
internal sealed class ViewChangeReservation : IDisposable
{
    private readonly List<RegionNavigator> _scopes = [];
    private readonly List<SemaphoreSlim> _gates = [];
    private readonly List<ViewSession> _sessions = [];
    private readonly HashSet<ViewSession> _visited = [];

    public static async Task<ViewChangeReservation> AcquireAsync(
        IEnumerable<ViewSession> roots, CancellationToken cancellationToken)
    {
        var reservation = new ViewChangeReservation();
        try
        {
            // The roots are materialized once, so the verification pass and the acquisition loop
            // see the same set.
            var affected = roots.ToArray();
            VerifyNotEnding(affected);
            foreach (var root in affected)
                await reservation.AcquireSessionAsync(root, cancellationToken);
            return reservation;
        }
        catch
        {
            reservation.Dispose();
            throw;
        }
    }

    internal static void VerifyNotEnding(IEnumerable<ViewSession> roots,
        ViewCallback origin = null) => ViewCallback.VerifyNotEnding(GetAffectedSessions(roots), origin);

    static IEnumerable<ViewSession> GetAffectedSessions(IEnumerable<ViewSession> roots)
    {
        var pending = new Stack<ViewSession>(roots);
        var visited = new HashSet<ViewSession>();
        while (pending.TryPop(out var session))
        {
            // The visited set stops cycles and shared descendants from being yielded more than
            // once.
            if (!visited.Add(session))
                continue;
            yield return session;
            foreach (var child in session.Navigator.GetDescendants())
                pending.Push(child);
            foreach (var dialog in session.RelatedDialogs)
            {
                if (dialog.Session is { } dependent)
                    pending.Push(dependent);
            }
        }
    }

    private async Task AcquireSessionAsync(ViewSession session,
        CancellationToken cancellationToken)
    {
        // Visited or already ending sessions are skipped. A navigator reserved by another
        // operation fails at once instead of waiting.
        if (!_visited.Add(session) || session.Navigator.Ending)
            return;
        if (session.Navigator.Reserved)
            throw new InvalidOperationException(
                "The view session is already participating in another close operation.");

        session.Navigator.Reserved = true;
        _scopes.Add(session.Navigator);

        foreach (var dialog in session.RelatedDialogs.ToArray())
        {
            // A dialog that is still checking whether it may close is awaited first, so its
            // outcome decides whether its session is acquired.
            if (dialog.CheckingClose)
                await dialog.Closing.WaitAsync(cancellationToken);

            if (dialog.Session is { } dependentSession && !dialog.Ending)
                await AcquireSessionAsync(dependentSession, cancellationToken);
        }

        foreach (var region in session.Navigator.Regions.ToArray())
        {
            await region.Gate.WaitAsync(cancellationToken);
            _gates.Add(region.Gate);
            foreach (var page in region.Pages)
                await AcquireSessionAsync(page.Session, cancellationToken);
        }

        // A session is added after its dialogs and pages, so children come before their parent in
        // _sessions and are confirmed first.
        _sessions.Add(session);
    }

    public async Task<bool> ConfirmAsync(bool closing, CancellationToken cancellationToken)
    {
        foreach (var session in _sessions)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (closing)
            {
                if (!await session.CanCloseAsync(cancellationToken))
                    return false;
                continue;
            }

            // When leaving rather than closing, any dialog that is not already ending blocks the
            // change.
            if (session.RelatedDialogs.Any(dialog => !dialog.Ending))
                return false;
            // The leave guard is consulted only for an active page, and it runs as a view callback
            // that may show a dialog.
            if (session.Navigator.Page is { IsActive: true } page &&
                session.ViewModel is INavigationLeaveGuard guard &&
                !await ViewCallback.InvokeAsync(session, () => guard.CanLeaveAsync(cancellationToken),
                    allowsDialog: true, cancellation: cancellationToken))
                return false;
        }

        return true;
    }

    public void Dispose()
    {
        foreach (var navigator in _scopes)
            navigator.Reserved = false;
        // Gates are released in reverse order of acquisition.
        for (var index = _gates.Count - 1; index >= 0; index--)
            _gates[index].Release();
        _gates.Clear();
        _scopes.Clear();
    }
}
