using System.Collections;
using System.Collections.Frozen;
using System.Globalization;
using System.Resources;

namespace Ixvidor.Avalonia.Internal;

/// <summary>
/// Adapts a .NET resource set of string text entries.
/// </summary>
internal sealed class ResxLocalizationSource(ResourceManager resources) : ILocalizationSource
{
	/// <summary>
	/// Loads and validates the exact culture's resource set.
	/// </summary>
	public ValueTask<IReadOnlyDictionary<string, string>> LoadAsync(
		CultureInfo culture,
		CancellationToken cancellationToken = default)
	{
		// Cancellation is checked only before the synchronous load.
		cancellationToken.ThrowIfCancellationRequested();
		// With tryParents false, only the exact culture's set is requested.
		var set = resources.GetResourceSet(culture, createIfNotExists: true, tryParents: false);
		if (set is null)
		{
			return ValueTask.FromResult<IReadOnlyDictionary<string, string>>(FrozenDictionary<string, string>.Empty);
		}

		// A returned resource set may be shared with a parent culture, so verify whether the concrete culture resource exists.
		var current = culture;
		// The walk stops after the invariant culture, whose name is empty. For "de-AT" it checks
		// "de", then invariant. Getting the same instance back means the exact culture has no
		// resources of its own.
		while (current.Name.Length > 0)
		{
			current = current.Parent;
			if (ReferenceEquals(set, resources.GetResourceSet(current, createIfNotExists: true, tryParents: false)))
			{
				return ValueTask.FromResult<IReadOnlyDictionary<string, string>>(FrozenDictionary<string, string>.Empty);
			}
		}

		var texts = new Dictionary<string, string>(StringComparer.Ordinal);
		foreach (DictionaryEntry entry in set)
		{
			if (entry.Key is not string key || string.IsNullOrWhiteSpace(key) || entry.Value is not string text)
			{
				throw new FormatException($"Localization resource '{resources.BaseName}' must contain only text entries.");
			}
			texts.Add(key, text);
		}
		return ValueTask.FromResult<IReadOnlyDictionary<string, string>>(texts);
	}
}
