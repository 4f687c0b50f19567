namespace Ixvidor.Avalonia;

using global::Avalonia.Controls;
using global::Avalonia.Reactive;

using System;
using System.Globalization;
using System.Resources;

/// <summary>
/// Provides resource keys for the built-in desktop shell text.
/// </summary>
/// <remarks>
/// Override a key with an <c>x:String</c> resource in an application, window, or nearer resource dictionary.
/// Built-in defaults are used when no override is present.
/// </remarks>
public static class DesktopTextResourceKeys
{
    /// <summary>
    /// Fallback strings come from an embedded resource named after this assembly. Renaming the
    /// resource file breaks every fallback lookup.
    /// </summary>
    internal static readonly ResourceManager Defaults = new(
        "Ixvidor.Avalonia.Resources.DesktopTexts",
        typeof(DesktopTextResourceKeys).Assembly);

    /// <summary>Busy indicator text.</summary>
    public const string BusyText = "Ixvidor.DesktopText.BusyText";

    /// <summary>Confirmation dialog title.</summary>
    public const string ConfirmTitle = "Ixvidor.DesktopText.ConfirmTitle";

    /// <summary>Startup/view failure dialog title.</summary>
    public const string ErrorTitle = "Ixvidor.DesktopText.ErrorTitle";

    /// <summary>Default accept button text.</summary>
    public const string AcceptText = "Ixvidor.DesktopText.AcceptText";

    /// <summary>Default dismiss button text.</summary>
    public const string CancelText = "Ixvidor.DesktopText.CancelText";

    /// <summary>Default native dialog title.</summary>
    public const string DialogTitle = "Ixvidor.DesktopText.DialogTitle";

    /// <summary>Destructive confirmation button text.</summary>
    public const string YesText = "Ixvidor.DesktopText.YesText";

    /// <summary>Confirmation dismiss button text.</summary>
    public const string NoText = "Ixvidor.DesktopText.NoText";

    /// <summary>Close button automation text.</summary>
    public const string CloseDialogText = "Ixvidor.DesktopText.CloseDialogText";

    /// <summary>Fallback message for an unhandled desktop error.</summary>
    public const string UnhandledErrorMessage = "Ixvidor.DesktopText.UnhandledErrorMessage";

    /// <summary>Message shown if a window close check throws.</summary>
    public const string CloseCheckFailureMessage = "Ixvidor.DesktopText.CloseCheckFailureMessage";

    /// <summary>Message shown when an initial view fails to load.</summary>
    public const string ViewLoadFailureMessage = "Ixvidor.DesktopText.ViewLoadFailureMessage";

    /// <summary>Message shown when a tabbed shell navigation request fails.</summary>
    public const string NavigationFailureMessage = "Ixvidor.DesktopText.NavigationFailureMessage";

    /// <summary>Close-tab tooltip and context command prefix, for example <c>Close Orders</c>.</summary>
    public const string ClosePageText = "Ixvidor.DesktopText.ClosePageText";

    /// <summary>Tray icon context-menu activation command.</summary>
    public const string TrayOpenText = "Ixvidor.DesktopText.TrayOpenText";

    /// <summary>Tray icon context-menu exit command.</summary>
    public const string TrayExitText = "Ixvidor.DesktopText.TrayExitText";

    /// <summary>
    /// Lists every public key. A new key constant must be added here as well.
    /// </summary>
    internal static readonly string[] All =
    [
        ConfirmTitle,
        ErrorTitle,
        AcceptText,
        CancelText,
        DialogTitle,
        YesText,
        NoText,
        CloseDialogText,
        UnhandledErrorMessage,
        CloseCheckFailureMessage,
        ViewLoadFailureMessage,
        NavigationFailureMessage,
        ClosePageText,
        TrayOpenText,
        TrayExitText,
        BusyText
    ];

    /// <summary>
    /// A resource override found from the window wins over the built-in default. The built-in
    /// defaults follow the current UI culture.
    /// </summary>
    internal static string Get(Window owner, string key)
    {
        if (owner.TryFindResource(key, out var resource))
        {
            if (resource is string text)
            {
                return text;
            }

            // An override with the right key but a non-string value is treated as a configuration
            // error, not silently replaced by the default.
            throw new InvalidOperationException($"The Avalonia resource '{key}' must be a string.");
        }

        // A key missing from the embedded defaults throws instead of returning null, so a typo
        // shows up at the first lookup.
        return Defaults.GetString(key, CultureInfo.CurrentUICulture)
               ?? throw new InvalidOperationException(
                   $"The built-in desktop text resource '{key}' was not found.");
    }

    /// <summary>
    /// The resource value emitted by the observable is ignored and the text is looked up again
    /// through Get, so defaults and type checks still apply. The caller owns the returned
    /// subscription and must dispose it.
    /// </summary>
    internal static IDisposable Observe(Window owner, string key, Action<string> update)
    {
        return owner.GetResourceObservable(key)
            .Subscribe(new AnonymousObserver<object?>(_ => update(Get(owner, key))));
    }
}
