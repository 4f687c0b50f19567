using System.Collections.Frozen;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text.Json;

namespace Ixvidor.Avalonia.Internal;

/// <summary>
/// Reads a flat JSON object of text entries from an embedded assembly resource or file.
/// </summary>
internal sealed class JsonLocalizationSource(
	Assembly assembly,
	bool file,
	IReadOnlyDictionary<string, string> names) : ILocalizationSource
{
	/// <summary>
	/// Loads a source for its exact culture name. Neutral and regional resources must be registered separately.
	/// </summary>
	public async ValueTask<IReadOnlyDictionary<string, string>> LoadAsync(
		CultureInfo culture,
		CancellationToken cancellationToken = default)
	{
		if (!names.TryGetValue(culture.Name, out var name))
		{
			return FrozenDictionary<string, string>.Empty;
		}

		// In file mode the name is a path and `assembly` is used only for the error message.
		var stream = file
			? new FileStream(name, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, FileOptions.Asynchronous)
			: assembly.GetManifestResourceStream(name)
				?? throw new FileNotFoundException($"The localization resource '{name}' was not found in '{assembly.GetName().Name}'.");
		// Disposes both the file stream and the manifest stream after parsing.
		await using var _ = stream;

		using var document = await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken);
		if (document.RootElement.ValueKind != JsonValueKind.Object)
		{
			throw new FormatException($"Localization resource '{name}' must be a JSON object of strings.");
		}

		var texts = new Dictionary<string, string>(StringComparer.Ordinal);
		foreach (var property in document.RootElement.EnumerateObject())
		{
			// JsonDocument keeps repeated property names, so TryAdd rejects duplicates. Comparison
			// is ordinal, so "Ok" and "OK" may coexist. GetString cannot be null for a String
			// kind.
			if (string.IsNullOrWhiteSpace(property.Name) || property.Value.ValueKind != JsonValueKind.String
				|| !texts.TryAdd(property.Name, property.Value.GetString()!))
			{
				throw new FormatException($"Localization resource '{name}' contains an invalid or duplicate text key '{property.Name}'.");
			}
		}
		return texts;
	}
}
