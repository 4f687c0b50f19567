/*
 * Exposes localized text as a one-way multi-binding whose converter looks up the key as a resource
 * on the target host and fills in any format arguments. The child bindings are added in a fixed
 * order: the key first, then a resource-change signal, then each argument. The converter depends
 * on that order, reading the key at index 0 and the arguments from index 2. Plain values are
 * wrapped as single-value observables so that constants and bindings can be mixed freely.
 */
using System;
using System.Globalization;
using System.Linq;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Markup.Xaml;

namespace Ixvidor.Avalonia;

/// <summary>
/// Resolves a localized string dynamically according to a string resource or binding.
/// </summary>
public sealed class LocalizedTextExtension
{
    public LocalizedTextExtension()
    {
    }

    public LocalizedTextExtension(string key) => Key = key;

    /// <summary>
    /// Gets or sets the resource to localize.
    /// </summary>
    public object? Key { get; set; }

    /// <summary>
    /// Gets the optional formatting arguments.
    /// </summary>
    [global::Avalonia.Metadata.Content]
    public IList<object> Arguments { get; } = new List<object>();

    public object ProvideValue(IServiceProvider serviceProvider)
    {
        ArgumentNullException.ThrowIfNull(serviceProvider);
        var target = serviceProvider.GetService(typeof(IProvideValueTarget)) as IProvideValueTarget;
        if (target?.TargetObject is not IResourceHost host)
        {
            throw new InvalidOperationException("LocalizedText must be used on a resource host, such as a Control.");
        }
        // Rejects a null key, a key that is neither a string nor a binding, and a string that is
        // empty or only whitespace.
        if (Key is not BindingBase && Key is not string key || Key is string text && string.IsNullOrWhiteSpace(text))
        {
            throw new ArgumentException("LocalizedText.Key must be a non-empty string or a binding.");
        }

        var bindings = new MultiBinding
        {
            Converter = new TextConverter(host), Mode = BindingMode.OneWay
        };
        // The key must stay at index 0 and the resource signal at index 1, because the converter
        // reads the key from values[0] and formats with values.Skip(2).
        bindings.Bindings.Add(ToBinding(Key));
        bindings.Bindings.Add(new ResourceChanges(host).ToBinding());
        foreach (var argument in Arguments)
        {
            bindings.Bindings.Add(ToBinding(argument));
        }

        return bindings;
    }

    private static BindingBase ToBinding(object? value)
        => value as BindingBase ?? new Constant(value).ToBinding();

    private sealed class TextConverter(IResourceHost target) : IMultiValueConverter
    {
        public object? Convert(IList<object?> values, Type targetType, object? parameter, CultureInfo culture)
        {
            // Returns UnsetValue while any child binding has no value yet, or when a bound key
            // produces something other than a string.
            if (values.Any(value => value == AvaloniaProperty.UnsetValue) ||
                values[0] is not string key)
            {
                return AvaloniaProperty.UnsetValue;
            }

            var format = key;
            // When no resource matches, the key itself becomes the format string, so untranslated
            // keys show up as their own text.
            if (target.TryFindResource(key, out var localized))
            {
                format = localized as string ??
                    throw new InvalidOperationException($"The localization resource '{key}' must be a string.");
            }

            // With exactly two values there are no arguments, so string.Format is skipped and
            // braces in the text stay as written; with arguments, a format "Items: {0}" and
            // argument 3 give "Items: 3".
            return values.Count == 2
                ? format
                : string.Format(CultureInfo.CurrentCulture, format, values.Skip(2).ToArray());
        }
    }

    private sealed class ResourceChanges(IResourceHost target) : IObservable<object?>
    {
        public IDisposable Subscribe(IObserver<object?> observer)
        {
            // The emitted value carries no data; each emission makes the multi-binding run the
            // converter again against the host's current resources.
            void OnResourcesChanged(object? sender, ResourcesChangedEventArgs args)
                => observer.OnNext(new object());

            target.ResourcesChanged += OnResourcesChanged;
            // Evaluate localization only when this binding is subscribed.
            observer.OnNext(new object());
            // Disposing the subscription removes the handler from ResourcesChanged.
            return new Subscription(() => target.ResourcesChanged -= OnResourcesChanged);
        }
    }

    private sealed class Constant(object? value) : IObservable<object?>
    {
        public IDisposable Subscribe(IObserver<object?> observer)
        {
            // Emits the value once and never completes; the empty subscription has nothing to undo
            // on disposal.
            observer.OnNext(value);
            return Subscription.Empty;
        }
    }

    private sealed class Subscription(Action unsubscribe) : IDisposable
    {
        public static readonly Subscription Empty = new(() => {});

        public void Dispose() => unsubscribe();
    }
}
