using System.Collections.Frozen;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;

namespace Ixvidor.Avalonia.Internal;

/// <summary>
/// Contains one culture's final keys, with later layers overriding earlier layers and explicit overrides
/// overriding all genuine texts.
/// </summary>
internal sealed class LocalizationTextSet
{
	private readonly FrozenDictionary<string, Group> _texts;
	private readonly IReadOnlyDictionary<string, string>[] _overrides;

	/// <summary>
	/// Initializes a set for the requested culture.
	/// </summary>
	public LocalizationTextSet(
		CultureInfo culture,
		FrozenDictionary<string, Group> owners,
		IReadOnlyDictionary<string, string>[] overrides)
	{
		_texts = owners;
		_overrides = overrides;
		Culture = culture;
	}

	/// <summary>
	/// Gets the culture served by this set.
	/// </summary>
	public CultureInfo Culture { get; }

	/// <summary>
	/// Attempts to resolve the current text for a key.
	/// </summary>
	public bool TryGetText(string key, [NotNullWhen(true)] out string? text)
	{
		// Keys owned by no source resolve to false even when an override defines them.
		if (_texts.TryGetValue(key, out var group))
		{
			for (var index = 0; index < group.Layers.Length; index++)
			{
				// At each layer index the explicit override beats that layer's own text, and the
				// first index holding the key wins. `_overrides` must be at least as long as any
				// group's `Layers`.
				if (_overrides[index].TryGetValue(key, out text) || group.Layers[index].TryGetValue(key, out text))
				{
					return true;
				}
			}
		}

		text = null;
		return false;
	}

	/// <summary>
	/// Describes one registered source, along with its effective culture layers in resolution order.
	/// </summary>
	/// <param name="Source">Identifies the source that is authoritative when two sources claim a key.</param>
	/// <param name="Layers">Contains the layers loaded for its registered cultures, the most specific first.</param>
	internal sealed record Group(string Source, IReadOnlyDictionary<string, string>[] Layers);
}
