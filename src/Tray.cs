namespace Ixvidor.Avalonia;

/// <summary>Shows the application in the system tray once the main window is shown.</summary>
public interface ITrayProvider
{
    Task StartAsync(TrayContext context, CancellationToken cancellationToken);
}

public sealed class TrayOptions
{
    /// <summary>An avares:// icon asset; without it the main window's icon is used.</summary>
    public Uri? Icon { get; set; }

    /// <summary>Without it the main window's title is used.</summary>
    public string? ToolTipText { get; set; }
}

/// <summary>What a tray provider may do with the application.</summary>
public sealed class TrayContext
{
    private readonly Action _showMainWindow;
    private readonly Action _requestShutdown;

    internal TrayContext(TrayOptions options, Action showMainWindow, Action requestShutdown)
    {
        Options = options;
        _showMainWindow = showMainWindow;
        _requestShutdown = requestShutdown;
    }

    public TrayOptions Options { get; }

    /// <summary>Shows, restores and activates the main window.</summary>
    public void ShowMainWindow() => _showMainWindow();

    /// <summary>Closes the application as closing the main window does.</summary>
    public void RequestShutdown() => _requestShutdown();
}
