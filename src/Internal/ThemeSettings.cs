using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;
using Confio;
using JsonUnmappedMemberHandling = System.Text.Json.Serialization.JsonUnmappedMemberHandling;

namespace Ixvidor.Avalonia;

/// <summary>User-selected theme preference; <see langword="null"/> follows the application.</summary>
[SettingsSection("Theme")]
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
internal sealed class ThemeSettings : IValidatableSettings
{
    /// <summary>Gets or sets <c>null</c>, <c>"Default"</c>, <c>"Light"</c>, or <c>"Dark"</c>.</summary>
    public string? Variant { get; set; }

    /// <inheritdoc />
    public void Validate()
    {
        // Null means follow the application; an empty or blank name is rejected instead of being
        // treated the same way.
        if (Variant is not null && string.IsNullOrWhiteSpace(Variant))
            throw new ValidationException("Theme:Variant must be null or a non-empty identifier.");
    }
}
