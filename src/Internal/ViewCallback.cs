/*
 * Tracks nested user callbacks for each async flow. InvokeAsync pushes a frame linked to the
 * current one in an AsyncLocal slot, restores the parent afterwards, and marks the frame finished.
 * VerifyNotEnding walks that chain of frames and throws when a callback still running would await
 * an operation that ends its own session.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Ixvidor.Avalonia.Internal;

/// <summary>
/// Represents user code entered from a specific session.
/// Continuations and background callbacks retain the captured ExecutionContext.
/// </summary>
internal sealed class ViewCallback
{
    private static readonly AsyncLocal<ViewCallback> Slot = new();
    /// <summary>
    /// Continuations run asynchronously, so completing a frame in InvokeAsync's finally does not
    /// run waiting code inline.
    /// </summary>
    private readonly TaskCompletionSource _finished =
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    public ViewCallback(ViewSession session, ViewCallback parent, bool allowsDialog,
        CancellationToken cancellation)
    {
        Session = session;
        Parent = parent;
        AllowsDialog = allowsDialog;
        Cancellation = cancellation;
    }

    public static ViewCallback Current => Slot.Value;
    public ViewSession Session { get; }
    public ViewCallback Parent { get; }
    public Task Finished => _finished.Task;
    public bool AllowsDialog { get; }
    public CancellationToken Cancellation { get; }

    public static async Task<T> InvokeAsync<T>(ViewSession session,
        Func<Task<T>> callback, bool allowsDialog = false,
        CancellationToken cancellation = default)
    {
        var frame = new ViewCallback(session, Current, allowsDialog, cancellation);
        // The new value is seen only by this async flow and the flows it starts; the caller's
        // context keeps its own frame.
        Slot.Value = frame;
        try
        {
            return await callback();
        }
        finally
        {
            Slot.Value = frame.Parent;
            frame._finished.TrySetResult();
        }
    }

    public static Task InvokeAsync(ViewSession session, Func<Task> callback,
        bool allowsDialog = false, CancellationToken cancellation = default) =>
        InvokeAsync(session, async () =>
        {
            await callback();
            return true;
        }, allowsDialog, cancellation);

    public static void VerifyNotEnding(IEnumerable<ViewSession> sessions,
        ViewCallback origin = null)
    {
        var affected = sessions.ToHashSet();
        for (var current = origin ?? Current; current is not null; current = current.Parent)
        {
            // Only unfinished frames count, so a captured frame whose callback has already
            // returned does not block the operation.
            if (!current.Finished.IsCompleted && affected.Contains(current.Session))
                throw new InvalidOperationException(
                    "A view callback cannot await an operation that ends or suspends itself. " +
                    "Submit a close or navigation request and return instead.");
        }
    }
}
