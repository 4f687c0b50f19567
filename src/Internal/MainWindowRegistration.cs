/*
 * Record holding the view registration used for the main window.
 */
namespace Ixvidor.Avalonia.Internal;

internal sealed record MainWindowRegistration(ViewRegistration View);
