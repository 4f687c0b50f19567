/*
 * Casts an untyped view input to the type a view requires.
 */
namespace Ixvidor.Avalonia.Internal;

internal static class ViewInput
{
    /// <summary>
    /// A null input throws InvalidOperationException, and a non-null input of the wrong type throws
    /// ArgumentException.
    /// </summary>
    internal static TInput GetRequired<TInput>(object input) =>
        input is TInput typedInput
            ? typedInput
            : input is null
                ? throw new InvalidOperationException("This view requires an input value.")
                : throw new ArgumentException($"The view input is not assignable to '{typeof(TInput)}'.", nameof(input));
}
