/*
 * Checks the theme service, the registration of styles and resources, and when configuration may
 * still happen. Theme tests set, persist and reset variants, including the custom Ocean variant
 * built on Dark. They watch the application's requested variant, the window's actual variant and
 * the settings file. ResourceTests checks that registered styles and resource dictionaries sit
 * ahead of the application's own during a run and are gone afterwards. CompositionTests checks
 * that a configuration error refuses the start, and that configuring the builder after the
 * application's callback throws.
 */
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Styling;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Xunit;
using static Ixvidor.Avalonia.Tests.TestDesktop;

namespace Ixvidor.Avalonia.Tests;

public sealed class ThemeTests
{
    /// <summary>
    /// A variant built on Dark. Each test that uses it registers it under the name Ocean, which is
    /// also the name written to settings.json.
    /// </summary>
    private static readonly ThemeVariant Ocean = new("Ocean", ThemeVariant.Dark);

    private static IThemeService Themes(ShellViewModel shell) => shell.Services.GetRequiredService<IThemeService>();

    /// <summary>
    /// The persisting configuration: the chosen variant is saved to settings.json in the run's
    /// folder and read from there.
    /// </summary>
    private static void Persisted(IHostApplicationBuilder builder) => builder.ConfigureTheme(theme =>
    {
        theme.PersistSelection = true;
        theme.Variants["Ocean"] = Ocean;
    });

    [AvaloniaFact]
    public void SettingAThemeChangesTheApplicationAndResetReturnsToItsOwnVariant()
    {
        Run(async shell =>
        {
            var themes = Themes(shell);
            var changes = new List<string?>();
            themes.PropertyChanged += (_, args) => changes.Add(args.PropertyName);

            await themes.SetAsync(ThemeVariant.Dark);
            Assert.Equal(ThemeVariant.Dark, Application.Current!.RequestedThemeVariant);
            Assert.Equal(ThemeVariant.Dark, themes.RequestedTheme);
            Assert.Equal(ThemeVariant.Dark, themes.ActualTheme);
            // Setting a variant raises RequestedTheme and then ActualTheme, each only once.
            Assert.Equal(["RequestedTheme", "ActualTheme"], changes);

            await themes.SetAsync(Ocean);
            Assert.Equal(Ocean, themes.RequestedTheme);
            // The window resolves the custom variant itself as its actual variant.
            Assert.Equal(Ocean, shell.Window.ActualThemeVariant);

            await themes.ResetAsync();
            // Reset returns to Default, which resolves to Light in this headless run.
            Assert.Equal(ThemeVariant.Default, themes.RequestedTheme);
            Assert.Equal(ThemeVariant.Light, themes.ActualTheme);
        }, builder => builder.ConfigureTheme(theme => theme.Variants["Ocean"] = Ocean));
    }

    [AvaloniaFact]
    public void APersistedThemeIsSavedAndAnEditOfTheSettingsFileIsApplied()
    {
        var folder = NewFolder();
        var file = Path.Combine(folder, "settings.json");
        Run(async shell =>
        {
            var themes = Themes(shell);
            await themes.SetAsync(Ocean);
            Assert.Equal("{\"Theme\":{\"Variant\":\"Ocean\"}}", File.ReadAllText(file).Replace(" ", "").Replace("\n", ""));

            // An edit of the file from outside is picked up while the application runs; it lands
            // later, so the test polls.
            File.WriteAllText(file, "{\"Theme\":{\"Variant\":\"Dark\"}}");
            await Until(() => themes.RequestedTheme == ThemeVariant.Dark, "the edited theme");
            await themes.ResetAsync();
            // Reset removes the Theme section from the file rather than writing Default into it.
            Assert.DoesNotContain("Theme", File.ReadAllText(file));
        }, Persisted, folder: folder);
    }

    [AvaloniaFact]
    public void APersistedThemeIsTheThemeAtStart()
    {
        var folder = NewFolder();
        File.WriteAllText(Path.Combine(folder, "settings.json"), "{\"Theme\":{\"Variant\":\"Dark\"}}");
        Run(async shell =>
        {
            // The persisted Dark variant is already applied at start, before any call to the
            // service.
            Assert.Equal(ThemeVariant.Dark, Application.Current!.RequestedThemeVariant);
            await Themes(shell).ResetAsync();
            Assert.Equal(ThemeVariant.Default, Application.Current.RequestedThemeVariant);
        }, Persisted, folder: folder);
    }

    /// <summary>
    /// A replacement service whose theme never changes; Started records that the host started it as
    /// a hosted service.
    /// </summary>
    public sealed class OwnThemeService : IThemeService, IHostedService
    {
        public bool Started { get; private set; }
        public ThemeVariant RequestedTheme => ThemeVariant.Default;
        public ThemeVariant ActualTheme => ThemeVariant.Light;
        /// <summary>
        /// The accessors are empty because nothing ever changes, so no listener is kept.
        /// </summary>
        public event PropertyChangedEventHandler? PropertyChanged { add { } remove { } }
        public Task SetAsync(ThemeVariant theme, CancellationToken cancellationToken = default) => Task.CompletedTask;
        public Task ResetAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;
        public Task StartAsync(CancellationToken cancellationToken) { Started = true; return Task.CompletedTask; }
        public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
    }

    [AvaloniaFact]
    public void AnApplicationsOwnThemeServiceTakesThePlaceOfTheBuiltInOne()
    {
        Run(shell =>
        {
            var own = Assert.IsType<OwnThemeService>(Themes(shell));
            // The host also started the replacement service.
            Assert.True(own.Started);
            return Task.CompletedTask;
        }, builder => builder.Services.UseThemeService<OwnThemeService>());
    }
}

public sealed class ResourceTests
{
    private sealed class OwnStyles : Styles;

    [AvaloniaFact]
    public void RegisteredStylesAndResourcesAreAheadOfTheApplicationsOwnWhileItRuns()
    {
        var application = Application.Current!;
        // Counted before the run so the test can show afterwards that the registered styles are
        // gone.
        var ownStyles = application.Styles.Count;
        var own = new ResourceDictionary { ["Ixvidor.Tests.Own"] = "own" };
        // A dictionary owned by the application, added before the run so the registered one can be
        // placed relative to it.
        application.Resources.MergedDictionaries.Add(own);
        try
        {
            Run(shell =>
            {
                // The registered OwnStyles sits at index 0, ahead of the application's own styles.
                Assert.IsType<OwnStyles>(application.Styles[0]);
                Assert.Equal(ownStyles + 1, application.Styles.Count);
                Assert.Equal("registered", shell.Window.FindResource("Ixvidor.Tests.Value"));
                var merged = application.Resources.MergedDictionaries;
                var registered = merged.OfType<ResourceDictionary>().Single(item => item.ContainsKey("Ixvidor.Tests.Value"));
                // Among the merged dictionaries, the registered one comes before the application's
                // own.
                Assert.True(merged.IndexOf(registered) < merged.IndexOf(own));
                return Task.CompletedTask;
            }, builder => builder.Services
                .AddStyles<OwnStyles>()
                .AddResources(() => new ResourceDictionary { ["Ixvidor.Tests.Value"] = "registered" }));

            // Once Run returns, both registrations are gone and only the application's own
            // dictionary remains.
            Assert.Equal(ownStyles, application.Styles.Count);
            Assert.Equal([own], application.Resources.MergedDictionaries);
        }
        finally
        {
            // Removed even when an assertion fails, so other tests find the application unchanged.
            application.Resources.MergedDictionaries.Remove(own);
        }
    }
}

public sealed class CompositionTests
{
    [AvaloniaFact]
    public void AFailedConfigurationRefusesTheStart()
    {
        var (code, _) = RunFailing(builder =>
        {
            // Giving the built-in name Dark to Light throws at once.
            Assert.ThrowsAny<ArgumentException>(() => builder.ConfigureTheme(theme => theme.Variants["Dark"] = ThemeVariant.Light));
            // Later configuration is refused too.
            Assert.Throws<InvalidOperationException>(() => builder.ConfigureLocalization(_ => { }));
        });

        // The refused configuration keeps the host from starting, so the exit code is nonzero.
        Assert.NotEqual(0, code);
    }

    [AvaloniaFact]
    public void ConfigurationAfterTheApplicationsCallbackIsRefused()
    {
        // The builder is kept past the callback so it can be called again while the application
        // runs.
        IHostApplicationBuilder? captured = null;
        Run(shell =>
        {
            Assert.Throws<InvalidOperationException>(() => captured!.ConfigureTheme(_ => { }));
            return Task.CompletedTask;
        }, builder => captured = builder);
    }
}
