// Replacement for the Confio settings package, which no registry here serves: only the members this repository calls.
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace Confio;

/// <summary>Declares one named section of the settings file and the type stored in it.</summary>
public abstract class SettingsDeclaration
{
    private protected SettingsDeclaration(string section, Type settingsType)
    {
        Section = section;
        SettingsType = settingsType;
    }

    /// <summary>The top-level JSON property that holds the section.</summary>
    public string Section { get; }

    /// <summary>The settings type; the created object implements ISettings of this type.</summary>
    public Type SettingsType { get; }

    /// <summary>Creates the ISettings of <see cref="SettingsType"/> for this section of <paramref name="file"/>.</summary>
    public abstract object CreateSettings(SettingsFile file);

    public static SettingsDeclaration Create<T>(
        JsonSerializerContext context,
        string section,
        Func<Type, object?> createDefault,
        ProtectedMember[] protectedMembers)
        where T : class
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentException.ThrowIfNullOrWhiteSpace(section);
        ArgumentNullException.ThrowIfNull(createDefault);
        ArgumentNullException.ThrowIfNull(protectedMembers);
        var typeInfo = context.GetTypeInfo(typeof(T)) as JsonTypeInfo<T>
            ?? throw new InvalidOperationException($"The JSON context {context.GetType()} has no metadata for {typeof(T)}.");
        return new Declaration<T>(section, typeInfo, createDefault);
    }

    private sealed class Declaration<T>(string section, JsonTypeInfo<T> typeInfo, Func<Type, object?> createDefault)
        : SettingsDeclaration(section, typeof(T))
        where T : class
    {
        public override object CreateSettings(SettingsFile file)
        {
            ArgumentNullException.ThrowIfNull(file);
            return new SectionSettings<T>(file, Section, typeInfo, createDefault);
        }
    }
}
