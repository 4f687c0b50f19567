namespace Ixvidor.Avalonia;

using global::Avalonia;
using global::Avalonia.Controls;

using System;
using System.Threading;
using System.Threading.Tasks;

using Ixvidor.Avalonia.Internal;

/// <summary>
/// Represents a retained page in a navigation region.
/// </summary>
public sealed class RegionPage : AvaloniaObject
{
    /// <summary>
    /// Asynchronous continuations keep code awaiting initialization from running inline inside
    /// FinishInitialization.
    /// </summary>
    private readonly TaskCompletionSource _initialized = new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>
    /// These three chains serialize work on the page. Requests run strictly one after another.
    /// Activation waits for its own previous step and for the first request.
    /// </summary>
    private Task _requests = Task.CompletedTask;
    private Task _firstRequest = Task.CompletedTask;
    private Task _activation = Task.CompletedTask;

    /// <summary>
    /// Identifies the <see cref="Title"/> property.
    /// </summary>
    public static readonly StyledProperty<string> TitleProperty =
        AvaloniaProperty.Register<RegionPage, string>(nameof(Title), string.Empty);

    /// <summary>
    /// Identifies the <see cref="Icon"/> property.
    /// </summary>
    public static readonly StyledProperty<object?> IconProperty =
        AvaloniaProperty.Register<RegionPage, object?>(nameof(Icon));

    /// <summary>
    /// Identifies the <see cref="CanClose"/> property.
    /// </summary>
    public static readonly StyledProperty<bool> CanCloseProperty =
        AvaloniaProperty.Register<RegionPage, bool>(nameof(CanClose), true);

    /// <summary>
    /// Identifies the <see cref="IsActive"/> property.
    /// </summary>
    public static readonly DirectProperty<RegionPage, bool> IsActiveProperty =
        AvaloniaProperty.RegisterDirect<RegionPage, bool>(
            nameof(IsActive),
            page => page.IsActive);

    private bool _isActive;

    /// <summary>
    /// A fresh identity per page lets two pages that share a routing key still be told apart.
    /// </summary>
    internal Guid Identity { get; } = Guid.NewGuid();

    internal RegionPage(NavigationRegion region, NavigationRequest request)
    {
        this.Region = region;
        this.InitialRequest = request;
    }

    internal ViewSession Session { get; set; } = null!;

    internal NavigationRequest InitialRequest { get; }

    internal ViewRegistration Target => this.InitialRequest.Target;

    /// <summary>
    /// A retention setting on the target wins over the region's default. The region value applies
    /// only when the target's value is null.
    /// </summary>
    internal NavigationRetention Retention => this.Target.Retention ?? this.Region.Retention;

    /// <summary>
    /// Gets the region that owns this page.
    /// </summary>
    public NavigationRegion Region { get; }

    /// <summary>
    /// Gets the routing key that identifies this retained page.
    /// </summary>
    /// <value>
    /// The value supplied when navigation created the page, or <see langword="null"/> when none was supplied.
    /// </value>
    public object? Key => this.InitialRequest.Key;

    /// <summary>
    /// Gets the page's visual tree.
    /// </summary>
    public Control View => this.Session.View;

    /// <summary>
    /// Gets the navigator whose effective region scope is this page.
    /// </summary>
    public IRegionNavigator Navigator => this.Session.Navigator;

    /// <summary>
    /// Gets or sets a title suitable for tabs, navigation items or window chrome.
    /// </summary>
    public string Title
    {
        get => this.GetValue(TitleProperty);
        set => this.SetValue(TitleProperty, value);
    }

    /// <summary>
    /// Gets or sets a generic visual token. Ixvidor intentionally does not make Material an Avalonia dependency.
    /// </summary>
    public object? Icon
    {
        get => this.GetValue(IconProperty);
        set => this.SetValue(IconProperty, value);
    }

    /// <summary>
    /// Gets or sets whether a user-facing tabbed shell may expose a close button for this page. Navigation
    /// requests can still close the page. Most shells should use <see cref="NavigationRetention.RemoveOnLeave"/> and
    /// delegate tab closing to <see cref="RegionNavigationExtensions.CloseCurrentAsync"/>; this property remains a lighter
    /// presentation hint for views that implement additional shell behavior.
    /// </summary>
    public bool CanClose
    {
        get => this.GetValue(CanCloseProperty);
        set => this.SetValue(CanCloseProperty, value);
    }

    /// <summary>
    /// Gets a value indicating whether this is the region's active retained page.
    /// </summary>
    /// <value><see langword="true"/> when this page is active; otherwise, <see langword="false"/>.</value>
    public bool IsActive => this._isActive;

    /// <summary>
    /// Gets a value indicating whether this page has been removed from the region.
    /// </summary>
    public bool IsClosed { get; internal set; }

    /// <summary>
    /// The chain fields are updated before any delivery code runs, so a second call made at the
    /// same moment queues behind this one.
    /// </summary>
    internal Task DeliverAsync(NavigationRequest request, bool first)
    {
        // Start gating stops DeliverCoreAsync from running synchronously before _requests and
        // _firstRequest have been assigned.
        var start = new TaskCompletionSource();
        Task task = this.DeliverCoreAsync(start.Task, this._requests, request, first);
        this._requests = task;
        if (first)
        {
            this._firstRequest = task;
        }

        // Released only after the chain fields point at the new task.
        start.SetResult();
        return task;
    }

    private async Task DeliverCoreAsync(
        Task start,
        Task previous,
        NavigationRequest request,
        bool first)
    {
        await start;
        // A failed previous request is swallowed here, so one bad navigation does not block every
        // later one.
        await WaitForPreviousAsync(previous);
        if (first)
        {
            // The first delivery sets up child regions itself. Later deliveries must instead wait
            // until initialization and loading have finished.
            await this.Session.Navigator.InitializeRegionsAsync();
        }
        else
        {
            // Both waits end early with cancellation once the session lifetime ends, so a closed
            // page never receives a late request.
            await this._initialized.Task.WaitAsync(this.Session.Lifetime);
            await this.Session.Loading.WaitAsync(this.Session.Lifetime);
        }

        // Checked again after the awaits, because the lifetime may have ended while this delivery
        // was waiting.
        this.Session.Lifetime.ThrowIfCancellationRequested();
        // The request is published to the navigator before the view model callback runs, so that
        // callback sees it as the current request.
        this.Session.Navigator.SetRequest(request);

        if (this.Session.ViewModel is INavigationAware aware)
        {
            await this.Session.InvokeAsync(
                () => aware.OnNavigatedToAsync(request, this.Session.Lifetime),
                observeCancellation: false);
        }
    }

    /// <summary>
    /// Loading starts only when requested and when the navigator is not ending.
    /// </summary>
    internal void FinishInitialization(bool load)
    {
        try
        {
            if (load && !this.Session.Navigator.Ending)
            {
                this.Session.StartLoading(this.Session.Navigator.ReportLoadFailureAsync);
            }
        }
        finally
        {
            // Completed in a finally block, so later deliveries are released even if starting the
            // load throws. TrySetResult also makes a repeated call harmless.
            this._initialized.TrySetResult();
        }
    }

    internal Task SetActiveAsync(bool value)
    {
        // Setting the same value twice queues no notification, so a view model never sees two
        // activations in a row.
        if (this._isActive == value)
        {
            return Task.CompletedTask;
        }

        // The gate keeps the notification from running before _activation is replaced and the
        // property has changed.
        var start = new TaskCompletionSource();
        Task task = this.NotifyActivationAsync(start.Task, this._activation, value);
        this._activation = task;
        try
        {
            // The property change is raised synchronously, before any view model notification.
            this.SetAndRaise(IsActiveProperty, ref this._isActive, value);
        }
        finally
        {
            // Released in a finally block, so the queued notification still runs if a
            // property-changed handler throws.
            start.SetResult();
        }

        return task;
    }

    private async Task NotifyActivationAsync(Task start, Task previous, bool value)
    {
        await start;
        await WaitForPreviousAsync(previous);
        // Activation is never reported to the view model before the first request has been
        // delivered.
        await WaitForPreviousAsync(this._firstRequest);

        // Do not deliver a stale activation notification once the region is ending.
        if (value && this.Session.Navigator.Ending)
        {
            return;
        }

        // Deactivating a closed page passes CancellationToken.None, because the session lifetime
        // has most likely been cancelled by then and would abort the callback.
        if (this.Session.ViewModel is INavigationActivation activation)
        {
            await this.Session.InvokeAsync(
                () => activation.OnActivationChangedAsync(
                    value,
                    this.IsClosed && !value ? CancellationToken.None : this.Session.Lifetime),
                observeCancellation: false);
        }
    }

    /// <summary>
    /// Waits for both chains in turn and ignores their failures. Use this as a barrier before
    /// tearing down the page.
    /// </summary>
    internal async Task WaitForWorkAsync()
    {
        await WaitForPreviousAsync(this._requests);
        await WaitForPreviousAsync(this._activation);
    }

    /// <summary>
    /// Only the task's completion matters here, not its outcome. Any exception, including
    /// cancellation, is discarded.
    /// </summary>
    internal static async Task WaitForPreviousAsync(Task task)
    {
        try
        {
            await task;
        }
        catch (Exception)
        {
            // A failed navigation must not prevent later work on the page from being serialized.
        }
    }
}
