namespace Ixvidor.Avalonia;

/// <summary>Receives each navigation request delivered to its page.</summary>
public interface INavigationAware
{
    Task OnNavigatedToAsync(NavigationRequest request, CancellationToken cancellationToken);
}

/// <summary>Told when its page becomes active or inactive.</summary>
public interface INavigationActivation
{
    Task OnActivationChangedAsync(bool isActive, CancellationToken cancellationToken);
}

/// <summary>Decides whether an unkeyed request may reuse its page.</summary>
public interface INavigationReuse
{
    bool CanReuse(NavigationRequest request);
}

/// <summary>Asked before its page is left.</summary>
public interface INavigationLeaveGuard
{
    Task<bool> CanLeaveAsync(CancellationToken cancellationToken);
}

/// <summary>Asked before its view closes.</summary>
public interface IViewCloseGuard
{
    Task<bool> CanCloseAsync(CancellationToken cancellationToken);
}

/// <summary>Loads once its view is shown.</summary>
public interface IViewLoad
{
    Task LoadAsync(CancellationToken cancellationToken);
}

/// <summary>Receives a dialog's input; the returned callback runs when the dialog opens.</summary>
public interface IDialogAware
{
    Func<CancellationToken, Task>? PrepareInput(object? input);
}

/// <summary>Receives a window's input; the returned callback runs when the window opens.</summary>
public interface IWindowAware
{
    Func<CancellationToken, Task>? PrepareInput(object? input);
}
