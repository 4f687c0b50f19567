/*
 * Pairs a view type with its view-model type and the factories that create each; the view-model
 * factory draws on a service provider.
 */
using Avalonia.Controls;

namespace Ixvidor.Avalonia.Internal;

internal sealed record ViewRegistration(
    Type ViewType,
    Type ViewModelType,
    Func<Control> CreateView,
    Func<IServiceProvider, object> CreateViewModel)
{
    public string? Name { get; set; }

    public NavigationRetention? Retention { get; set; }
}
