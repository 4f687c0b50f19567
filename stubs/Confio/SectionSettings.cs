// Replacement for the Confio settings package, which no registry here serves: only the members this repository calls.
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization.Metadata;

namespace Confio;

/// <summary>Reads and writes one section of a <see cref="SettingsFile"/> with the context's metadata for T.</summary>
internal sealed class SectionSettings<T>(SettingsFile file, string section, JsonTypeInfo<T> typeInfo, Func<Type, object?> createDefault)
    : ISettings<T> where T : class
{
    private const string Unreadable = "\0unreadable";
    private readonly object _gate = new();
    private readonly List<Action<T>> _listeners = [];
    private IDisposable? _observation;
    private string? _snapshot;

    public T Read() => Convert(file.ReadSection(section));

    public Task SaveAsync(T value, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(value);
        return Task.Run(() =>
        {
            Validate(value);
            var node = JsonSerializer.SerializeToNode(value, typeInfo) ?? throw new JsonException("The settings value serialized to null.");
            Refresh(() => file.WriteSection(section, node));
        }, cancellationToken);
    }

    public Task ResetAsync(CancellationToken cancellationToken = default) =>
        Task.Run(() => Refresh(() => file.WriteSection(section, null)), cancellationToken);

    public IDisposable OnChange(Action<T> listener)
    {
        ArgumentNullException.ThrowIfNull(listener);
        lock (_gate)
        {
            if (_observation is null)
            {
                _snapshot = TryReadSection(out var node) ? node?.ToJsonString() : Unreadable;
                _observation = file.Observe(() => Refresh(write: null));
            }
            _listeners.Add(listener);
        }
        return new Subscription(() => { lock (_gate) _listeners.Remove(listener); });
    }

    private T Convert(JsonNode? node)
    {
        var value = node is null
            ? createDefault(typeof(T)) as T ?? throw new InvalidOperationException($"No default value is available for {typeof(T)}.")
            : node.Deserialize(typeInfo) ?? throw new JsonException($"Settings section '{section}' deserialized to null.");
        Validate(value);
        return value;
    }

    private static void Validate(T value) => (value as IValidatableSettings)?.Validate();

    private bool TryReadSection(out JsonNode? node)
    {
        try { node = file.ReadSection(section); return true; }
        catch { node = null; return false; }
    }

    // After a save or reset (write) listeners always run; after a file event only when the section's text changed.
    // The write happens under the lock, so the watcher's echo of our own write finds the snapshot current.
    // A failed read (an invalid outside edit) skips the notification; listener exceptions are ignored.
    private void Refresh(Action? write)
    {
        T value;
        Action<T>[] listeners;
        lock (_gate)
        {
            write?.Invoke();
            if (_observation is null || !TryReadSection(out var node))
                return;
            var text = node?.ToJsonString();
            if (write is null && text == _snapshot)
                return;
            _snapshot = text;
            try { value = Convert(node); }
            catch { return; }
            listeners = [.. _listeners];
        }
        foreach (var listener in listeners)
        {
            try { listener(value); }
            catch { /* must not fail the save or crash the watcher thread */ }
        }
    }
}
