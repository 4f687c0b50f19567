using Avalonia.Controls;
using Avalonia.Threading;
using System.Collections.Frozen;
using System.Globalization;

namespace Ixvidor.Avalonia.Internal;

/// <summary>
/// Provides text entries through Avalonia's resource system.
/// </summary>
/// <remarks>
/// <para>The factory is invoked on the Avalonia UI thread, as the loader requires from all UI resources.</para>
/// </remarks>
/// <param name="factories">Maps culture names to factories. Each invocation must create a fresh,
/// ownerless dictionary containing only direct text key/value pairs.</param>
internal sealed class DictionaryLocalizationSource(IReadOnlyDictionary<string, Func<ResourceDictionary>> factories)
	: ILocalizationSource
{
	/// <summary>
	/// Loads and validates the exact text dictionary for the requested culture.
	/// </summary>
	public async ValueTask<IReadOnlyDictionary<string, string>> LoadAsync(
		CultureInfo culture,
		CancellationToken cancellationToken = default)
	{
		// Unregistered cultures yield an empty set without dispatching to the UI thread.
		if (!factories.TryGetValue(culture.Name, out var create))
		{
			return FrozenDictionary<string, string>.Empty;
		}

		// Avalonia's resource provider is UI-thread affine. Await the UI dispatch from the caller thread so
		// no background thread observes or mutates the dictionary.
		return await Dispatcher.UIThread.InvokeAsync(() =>
		{
			// Cancellation is observed only here, before the factory runs. A started factory is
			// not interrupted.
			cancellationToken.ThrowIfCancellationRequested();
			var resources = create() ?? throw new InvalidOperationException("The localization factory returned null.");
			// A dictionary that already has an owner is rejected rather than reused.
			if (resources.Owner is not null)
			{
				throw new InvalidOperationException("A localization factory must return a new, unowned ResourceDictionary.");
			}

			// Nested dictionaries are rejected, not flattened, so only direct entries become
			// texts.
			if (resources.MergedDictionaries.Count > 0 || resources.ThemeDictionaries.Count > 0)
			{
				throw new FormatException("Localization dictionaries must contain direct text entries, without merged or theme dictionaries. "
					+ "Register each text group separately.");
			}

			// The ordinal comparer keeps keys that differ only by case distinct.
			var texts = new Dictionary<string, string>(StringComparer.Ordinal);
			foreach (var entry in resources)
			{
				// One blank key or non-string value fails the whole culture's load.
				if (entry.Key is not string key || string.IsNullOrWhiteSpace(key) || entry.Value is not string text)
				{
					throw new FormatException("Localization dictionaries must contain string keys and string values. "
						+ "Register styles separately.");
				}

				texts.Add(key, text);
			}

			return texts;
		});
	}
}
