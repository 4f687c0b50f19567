namespace Ixvidor.Avalonia;

using System;
using System.Runtime.ExceptionServices;

/// <summary>
/// Describes the outcome of a navigation or close request.
/// </summary>
public sealed record NavigationResult
{
    /// <summary>
    /// Initializes a new instance of the <see cref="NavigationResult"/> record.
    /// </summary>
    /// <param name="succeeded">Whether the request completed successfully.</param>
    /// <param name="committed">Whether regional state was mutated.</param>
    /// <param name="page">The resulting page, when the operation produced one.</param>
    /// <param name="error">The failure that prevented the operation from completing safely, when present.</param>
    internal NavigationResult(
        bool succeeded,
        bool committed = false,
        RegionPage? page = null,
        Exception? error = null)
    {
        this.Succeeded = succeeded;
        this.Committed = committed;
        this.Page = page;
        this.Error = error;
    }

    /// <summary>
    /// Gets a value indicating whether the request completed successfully.
    /// </summary>
    public bool Succeeded { get; }

    /// <summary>
    /// Gets a value indicating whether regional state was mutated. A failure can be committed when page
    /// construction succeeds but a later navigation callback or activation step fails; those failures are
    /// reported through this record.
    /// </summary>
    public bool Committed { get; }

    /// <summary>
    /// Gets the resulting page, when the operation produced one.
    /// </summary>
    public RegionPage? Page { get; }

    /// <summary>
    /// Gets the failure that prevented the operation from completing safely, when present.
    /// </summary>
    public Exception? Error { get; }

    /// <summary>
    /// Throws the captured failure, preserving its original stack trace.
    /// </summary>
    public void ThrowIfFailed()
    {
        // A successful result has no Error, so this call does nothing for it. A committed failure
        // still throws here even though regional state already changed.
        if (this.Error is not null)
        {
            // Capture and rethrow keep the stack trace from the point where the failure happened,
            // not from this method.
            ExceptionDispatchInfo.Capture(this.Error).Throw();
        }
    }
}
