using Microsoft.Extensions.Hosting;

namespace Ixvidor.Core.Internal;

/// <summary>Composition state shared by the Ixvidor modules configured on one host builder.</summary>
public sealed class ModuleComposition
{
    private Exception? _failure;
    private volatile bool _collectionClosed;

    private ModuleComposition()
    {
    }

    /// <summary>Returns the instance stored in the builder's properties, creating it on first use.</summary>
    public static ModuleComposition GetOrCreate(IHostApplicationBuilder builder)
    {
        ArgumentNullException.ThrowIfNull(builder);
        if (builder.Properties.TryGetValue(typeof(ModuleComposition), out var value))
        {
            return value as ModuleComposition
                ?? throw new InvalidOperationException($"The builder property {typeof(ModuleComposition)} holds an unexpected value.");
        }

        var composition = new ModuleComposition();
        builder.Properties[typeof(ModuleComposition)] = composition;
        return composition;
    }

    /// <summary>Records a configuration failure; only the first one is kept.</summary>
    public void Fail(IHostApplicationBuilder builder, Exception exception)
    {
        ArgumentNullException.ThrowIfNull(builder);
        ArgumentNullException.ThrowIfNull(exception);
        if (!builder.Properties.TryGetValue(typeof(ModuleComposition), out var owner) || !ReferenceEquals(owner, this))
            throw new ArgumentException("The builder does not own this module composition.", nameof(builder));
        Interlocked.CompareExchange(ref _failure, exception, null);
    }

    /// <summary>Throws once a configuration failure has been recorded.</summary>
    public void ThrowIfUnavailable()
    {
        var failure = Volatile.Read(ref _failure);
        if (failure is not null)
        {
            throw new InvalidOperationException(
                "An earlier Ixvidor configuration call on this builder failed, so the builder can no longer be used. See the inner exception.",
                failure);
        }
    }

    /// <summary>Closes service registration; called after the application's configuration callback has run.</summary>
    public void CloseCollection() => _collectionClosed = true;

    /// <summary>Throws once service registration has been closed.</summary>
    public void ThrowIfCollectionClosed()
    {
        if (_collectionClosed)
        {
            throw new InvalidOperationException(
                "Service registration is closed: Ixvidor modules must be configured inside the application's configuration callback.");
        }
    }
}
