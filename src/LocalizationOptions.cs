namespace Ixvidor.Avalonia;

using System;
using System.Collections.Generic;
using System.Globalization;

/// <summary>
/// Configures desktop localization and persistence.
/// </summary>
public sealed class LocalizationOptions
{
    /// <summary>
    /// Gets or sets the culture used until the user chooses one; null uses the current UI culture.
    /// </summary>
    public string? DefaultCulture { get; set; }

    /// <summary>
    /// Gets the culture names an application offers.
    /// </summary>
    public IList<string> AvailableCultures { get; } = new List<string>();

    /// <summary>
    /// Gets or sets whether the chosen culture is persisted.
    /// </summary>
    public bool PersistSelection { get; set; }

    /// <summary>
    /// Turns a culture name into a culture, refusing a name that is no culture.
    /// </summary>
    public static CultureInfo ParseCulture(string name)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        return CultureInfo.GetCultureInfo(name, predefinedOnly: true);
    }

    internal LocalizationOptions Copy()
    {
        var copy = new LocalizationOptions { DefaultCulture = this.DefaultCulture, PersistSelection = this.PersistSelection };
        foreach (var culture in this.AvailableCultures)
        {
            copy.AvailableCultures.Add(culture);
        }

        return copy;
    }
}
