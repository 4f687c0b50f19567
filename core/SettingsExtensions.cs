using Confio;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Hosting;

namespace Ixvidor.Core;

/// <summary>Registers persisted settings sections with a host.</summary>
public static class SettingsExtensions
{
    // Set with --Ixvidor:SettingsDirectory=... or the environment variable Ixvidor__SettingsDirectory.
    private const string SettingsDirectoryKey = "Ixvidor:SettingsDirectory";

    private const string SettingsFileName = "settings.json";

    /// <summary>
    /// Registers an <see cref="ISettings{T}"/> singleton for each section that <paramref name="context"/> declares,
    /// all stored in one shared settings file. Registrations that already exist are kept.
    /// </summary>
    public static IHostApplicationBuilder AddSettings(this IHostApplicationBuilder builder, ISettingsContext context)
    {
        ArgumentNullException.ThrowIfNull(builder);
        ArgumentNullException.ThrowIfNull(context);

        // The path is resolved when the file is first needed, so configuration added later still counts.
        var configuration = builder.Configuration;
        var environment = builder.Environment;
        builder.Services.TryAddSingleton(_ => new SettingsFile(GetSettingsPath(configuration, environment)));

        foreach (var declaration in context.GetSettingsDeclarations())
        {
            builder.Services.TryAdd(ServiceDescriptor.Singleton(
                typeof(ISettings<>).MakeGenericType(declaration.SettingsType),
                services => declaration.CreateSettings(services.GetRequiredService<SettingsFile>())));
        }

        return builder;
    }

    private static string GetSettingsPath(IConfiguration configuration, IHostEnvironment environment)
    {
        var directory = configuration[SettingsDirectoryKey];
        if (string.IsNullOrWhiteSpace(directory))
        {
            directory = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                environment.ApplicationName);
        }

        return Path.Combine(directory, SettingsFileName);
    }
}
