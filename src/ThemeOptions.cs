/*
 * Converts theme variants to and from the string identifiers used when a selection is persisted.
 * Copy checks the custom variant table and returns a separate snapshot with the same entries.
 * GetName maps a variant to its stored identifier, and Resolve maps a stored identifier back to a
 * variant. The identifiers System, Light and Dark are fixed for the three built-in variants, and
 * every name lookup ignores case.
 */
namespace Ixvidor.Avalonia;

using global::Avalonia.Styling;

using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

/// <summary>
/// Configures desktop theme registration and persistence.
/// </summary>
public sealed class ThemeOptions
{
    /// <summary>
    /// Gets the custom theme variants registered by identifier.
    /// </summary>
    public IDictionary<string, ThemeVariant> Variants { get; } =
        new Dictionary<string, ThemeVariant>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Gets or sets whether the selected built-in or custom theme identifier is persisted.
    /// </summary>
    public bool PersistSelection { get; set; }

    /// <summary>
    /// Variants accepts any entry when it is added, so the checks happen here. A single invalid
    /// entry throws, and no copy is returned.
    /// </summary>
    internal ThemeOptions Copy()
    {
        var copy = new ThemeOptions { PersistSelection = this.PersistSelection };
        // The set starts with the built-in variants. Add then returns false both for a built-in
        // variant and for a variant already registered under another name.
        var variants = new HashSet<ThemeVariant>
        {
            ThemeVariant.Default,
            ThemeVariant.Light,
            ThemeVariant.Dark
        };
        foreach (var (name, theme) in this.Variants)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(name);
            ArgumentNullException.ThrowIfNull(theme);
            // For example, "dark" is rejected because IsBuiltInName ignores case.
            if (IsBuiltInName(name) || !variants.Add(theme))
            {
                throw new ArgumentException(
                    "Theme identifiers and variants must be unique and cannot replace built-in mappings.");
            }

            copy.Variants.Add(name, theme);
        }

        return copy;
    }

    /// <summary>
    /// Built-in variants are tested before the table, so they always map to their fixed names. A
    /// custom variant maps to the first registered name that matches it.
    /// </summary>
    internal string GetName(ThemeVariant theme)
    {
        if (theme.Equals(ThemeVariant.Default))
        {
            return "System";
        }

        if (theme.Equals(ThemeVariant.Light))
        {
            return "Light";
        }

        if (theme.Equals(ThemeVariant.Dark))
        {
            return "Dark";
        }

        foreach (var (name, variant) in this.Variants)
        {
            if (variant.Equals(theme))
            {
                return name;
            }
        }

        throw new ArgumentException(
            "Register the custom variant in ThemeOptions.Variants before persisting it.",
            nameof(theme));
    }

    /// <summary>
    /// A null name means nothing was stored and returns the given default. An unknown name throws
    /// instead of falling back, so "LIGHT" resolves to Light but "Sepia" fails unless it is
    /// registered.
    /// </summary>
    internal ThemeVariant Resolve(string? name, ThemeVariant applicationDefault)
    {
        if (name is null)
        {
            return applicationDefault;
        }

        if (name.Equals("System", StringComparison.OrdinalIgnoreCase))
        {
            return ThemeVariant.Default;
        }

        if (name.Equals("Light", StringComparison.OrdinalIgnoreCase))
        {
            return ThemeVariant.Light;
        }

        if (name.Equals("Dark", StringComparison.OrdinalIgnoreCase))
        {
            return ThemeVariant.Dark;
        }

        // This lookup ignores case because of the comparer the dictionary was created with.
        if (this.Variants.TryGetValue(name, out var custom))
        {
            return custom;
        }

        throw new ValidationException(
            "Theme:Variant must identify a built-in or explicitly registered theme.");
    }

    private static bool IsBuiltInName(string name)
    {
        return name.Equals("System", StringComparison.OrdinalIgnoreCase)
               || name.Equals("Light", StringComparison.OrdinalIgnoreCase)
               || name.Equals("Dark", StringComparison.OrdinalIgnoreCase);
    }
}
