namespace Ixvidor.Avalonia.Internal;

/// <summary>The value and decision produced by a modal dialog session.</summary>
/// <param name="Accepted">A value indicating whether the session completed with an accepted result.</param>
/// <param name="Value">The result produced by the session, or null when it was canceled.</param>
internal readonly record struct DialogOutcome(bool Accepted, object? Value);
