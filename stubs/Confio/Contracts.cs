// Replacement for the Confio settings package, which no registry here serves: only the members this repository calls.
namespace Confio;

/// <summary>Implemented by source-generated JSON contexts that declare settings sections.</summary>
public interface ISettingsContext
{
    IReadOnlyList<SettingsDeclaration> GetSettingsDeclarations();
}

/// <summary>A member whose stored value is protected; kept only so declarations can name it.</summary>
public sealed class ProtectedMember(string path)
{
    public string Path { get; } = path ?? throw new ArgumentNullException(nameof(path));
}

/// <summary>Names the settings section a settings class is stored in.</summary>
[AttributeUsage(AttributeTargets.Class)]
public sealed class SettingsSectionAttribute(string name) : Attribute
{
    public string Name { get; } = name;
}

/// <summary>Settings that check their own values; <see cref="Validate"/> throws when a value is invalid.</summary>
public interface IValidatableSettings
{
    void Validate();
}

/// <summary>One section of a settings file, read and written as <typeparamref name="T"/>.</summary>
public interface ISettings<T> where T : class
{
    /// <summary>Returns the stored value, or the default when the file or section is missing.</summary>
    T Read();

    /// <summary>Validates and stores the value, keeping every other section of the file.</summary>
    Task SaveAsync(T value, CancellationToken cancellationToken = default);

    /// <summary>Removes the section, so <see cref="Read"/> returns the default again.</summary>
    Task ResetAsync(CancellationToken cancellationToken = default);

    /// <summary>Adds a listener that receives the new value after a change; dispose to remove it.</summary>
    IDisposable OnChange(Action<T> listener);
}
