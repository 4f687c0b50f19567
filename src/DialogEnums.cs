namespace Ixvidor.Avalonia;

/// <summary>What a dialog is for; it selects the built-in title.</summary>
public enum DialogKind
{
    Business,
    Message,
    Confirmation,
    Error
}

/// <summary>The buttons a built-in message shows.</summary>
public enum DialogButtons
{
    Ok,
    OkCancel,
    YesNoCancel
}

/// <summary>The button pressed in a built-in message; a dismissed message returns Cancel.</summary>
public enum DialogChoice
{
    Cancel,
    Ok,
    Yes,
    No
}

/// <summary>Where a dialog is shown: in its own window, or over a <see cref="DialogHost"/>.</summary>
public enum DialogPresentation
{
    Window,
    Overlay
}

/// <summary>Whether a page stays in its region after another page becomes current.</summary>
public enum NavigationRetention
{
    KeepAlive,
    RemoveOnLeave
}
