namespace Ixvidor.Avalonia;

using global::Avalonia.Controls;

using Ixvidor.Avalonia.Internal;
using Ixvidor.Core.Internal;

using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

using System;
using System.Collections.Generic;
using System.Reflection;
using System.Resources;
using System.Runtime.CompilerServices;

/// <summary>
/// Registration extensions for localization and its text sources.
/// </summary>
/// <example>
/// <code language="csharp">
/// builder.ConfigureLocalization(options => options.DefaultCulture = "en");
/// services.AddJsonTexts(typeof(App).Assembly, new Dictionary&lt;string, string&gt; { ["de"] = "MyApp.Texts.de.json" });
/// </code>
/// </example>
public static class LocalizationExtensions
{
    /// <summary>
    /// Configures Ixvidor localization options before building a generic host.
    /// </summary>
    public static IHostApplicationBuilder ConfigureLocalization(
        this IHostApplicationBuilder builder,
        Action<LocalizationOptions> configure)
    {
        ArgumentNullException.ThrowIfNull(builder);

        var composition = ModuleComposition.GetOrCreate(builder);
        composition.ThrowIfUnavailable();
        try
        {
            composition.ThrowIfCollectionClosed();
            ArgumentNullException.ThrowIfNull(configure);

            // The callback edits a copy, so a callback that throws leaves the stored options
            // untouched.
            var options = builder.Properties.TryGetValue(typeof(LocalizationOptions), out var current)
                ? ((LocalizationOptions)current!).Copy()
                : new LocalizationOptions();
            configure(options);
            builder.Properties[typeof(LocalizationOptions)] = options.Copy();
            return builder;
        }
        catch (Exception exception)
        {
            composition.Fail(builder, exception);
            throw;
        }
    }

    /// <summary>
    /// Registers texts from flat JSON objects embedded in an assembly, by culture name.
    /// </summary>
    /// <param name="services">The host service collection.</param>
    /// <param name="assembly">The assembly holding the resources.</param>
    /// <param name="resources">Maps culture names ("" for the invariant texts) to manifest resource names.</param>
    public static IServiceCollection AddJsonTexts(
        this IServiceCollection services,
        Assembly assembly,
        IReadOnlyDictionary<string, string> resources)
    {
        ArgumentNullException.ThrowIfNull(assembly);
        var names = Copy(resources);
        return Add(services, $"JSON resources of {assembly.GetName().Name}", new JsonLocalizationSource(assembly, false, names));
    }

    /// <summary>
    /// Registers texts from flat JSON object files, by culture name.
    /// </summary>
    /// <param name="services">The host service collection.</param>
    /// <param name="files">Maps culture names ("" for the invariant texts) to file paths.</param>
    public static IServiceCollection AddJsonTextFiles(
        this IServiceCollection services,
        IReadOnlyDictionary<string, string> files)
    {
        var names = Copy(files);
        return Add(services, $"JSON files {string.Join(", ", names.Values)}",
            new JsonLocalizationSource(typeof(LocalizationExtensions).Assembly, true, names));
    }

    /// <summary>
    /// Registers texts from resource dictionaries of strings, by culture name.
    /// </summary>
    /// <param name="services">The host service collection.</param>
    /// <param name="factories">Maps culture names to factories that each create a new dictionary.</param>
    public static IServiceCollection AddDictionaryTexts(
        this IServiceCollection services,
        IReadOnlyDictionary<string, Func<ResourceDictionary>> factories)
    {
        ArgumentNullException.ThrowIfNull(factories);
        var copy = new Dictionary<string, Func<ResourceDictionary>>(factories, StringComparer.OrdinalIgnoreCase);
        return Add(services, $"resource dictionaries for {string.Join(", ", copy.Keys)}", new DictionaryLocalizationSource(copy));
    }

    /// <summary>
    /// Registers the texts of a resource manager (.resx resources).
    /// </summary>
    public static IServiceCollection AddResxTexts(this IServiceCollection services, ResourceManager resources)
    {
        ArgumentNullException.ThrowIfNull(resources);
        return Add(services, $"resources {resources.BaseName}", new ResxLocalizationSource(resources));
    }

    /// <summary>
    /// Replaces the text of a key that a source supplies; without a culture it belongs to the invariant texts.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static IServiceCollection AddTextOverride(
        this IServiceCollection services,
        string key,
        string text,
        string? culture = null)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentException.ThrowIfNullOrWhiteSpace(key);
        ArgumentNullException.ThrowIfNull(text);
        var owner = Assembly.GetCallingAssembly().GetName().Name ?? "unknown";
        services.AddSingleton(new LocalizationOverride(owner, key, text, culture ?? string.Empty));
        return services;
    }

    private static Dictionary<string, string> Copy(IReadOnlyDictionary<string, string> names)
    {
        ArgumentNullException.ThrowIfNull(names);
        return new Dictionary<string, string>(names, StringComparer.OrdinalIgnoreCase);
    }

    private static IServiceCollection Add(IServiceCollection services, string description, ILocalizationSource source)
    {
        ArgumentNullException.ThrowIfNull(services);
        services.AddSingleton(new LocalizationSourceRegistration(description, _ => source));
        return services;
    }
}
