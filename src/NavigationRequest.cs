namespace Ixvidor.Avalonia;

using System;

using Ixvidor.Avalonia.Internal;

/// <summary>
/// Represents a navigation request to be processed by a navigation region.
/// </summary>
/// <remarks>
/// <para>Navigation requests encapsulate all information needed to navigate to a target view, including
/// the target identifier, routing key, and input data.</para>
/// </remarks>
public sealed class NavigationRequest
{
    /// <summary>
    /// Requests can only be built inside the library, so Target always comes from an existing view
    /// registration rather than from caller input.
    /// </summary>
    internal NavigationRequest(ViewRegistration target, object? key, object? input)
    {
        // A request is immutable after construction, so the same instance can be delivered to a
        // page more than once without its data changing between deliveries.
        this.Target = target;
        this.Key = key;
        this.Input = input;
    }

    /// <summary>
    /// Gets the view registration for the target view.
    /// </summary>
    internal ViewRegistration Target { get; }

    /// <summary>
    /// Gets the view model type of the target view.
    /// </summary>
    /// <value>
    /// The <see cref="Type"/> of the view model associated with the target view, or <see langword="null"/> if
    /// the target is identified by a string name.
    /// </value>
    public Type? ViewModelType => this.Target.ViewModelType;

    /// <summary>
    /// Gets the name of the target view.
    /// </summary>
    /// <value>The string name of the target view, or <see langword="null"/> if the target is identified by type.</value>
    public string? TargetName => this.Target.Name;

    /// <summary>
    /// Gets the routing key associated with the navigation request.
    /// </summary>
    /// <value>
    /// The routing key used to identify a specific page instance. Can be <see langword="null"/>.
    /// </value>
    public object? Key { get; }

    /// <summary>
    /// Gets the input data to pass to the target view.
    /// </summary>
    /// <value>
    /// The input data to be consumed by the target view. Can be <see langword="null"/>.
    /// </value>
    public object? Input { get; }

    /// <summary>
    /// Gets the input data as the specified type.
    /// </summary>
    /// <typeparam name="TInput">The expected type of the input data.</typeparam>
    /// <returns>The input data cast to the specified type.</returns>
    /// <exception cref="InvalidCastException">The input data cannot be cast to the specified type.</exception>
    public TInput? GetInput<TInput>() => ViewInput.GetRequired<TInput>(this.Input);
}
