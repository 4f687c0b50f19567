/*
 * Exercises the localization service against texts from four kinds of source at once: embedded
 * JSON files, resource dictionary factories, a resx resource manager and per-culture overrides.
 * Each test starts the host through Run with one of the Texts configurations. It opens TextsView
 * through the window service and reads its named text blocks. It then switches, persists or resets
 * the culture and checks the shown strings, the built-in Accept text and the settings file.
 * Duplicate registers one key from two sources, so the start either fails or needs an override to
 * settle the clash.
 */
using System.Resources;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Xunit;
using static Ixvidor.Avalonia.Tests.TestDesktop;

namespace Ixvidor.Avalonia.Tests;

public sealed class TextsViewModel;

public sealed class LocalizationTests
{
    /// <summary>
    /// The configuration without persistence, for tests that must neither read nor write a settings
    /// file.
    /// </summary>
    private static void Texts(IHostApplicationBuilder builder) => Texts(builder, false);

    /// <summary>
    /// Registers English and German, with English as the default. The empty key in each source map
    /// holds the invariant fallback texts. persist decides whether a chosen culture is written to
    /// settings.json in the run's folder.
    /// </summary>
    private static void Texts(IHostApplicationBuilder builder, bool persist)
    {
        builder.ConfigureLocalization(options =>
        {
            options.DefaultCulture = "en";
            options.AvailableCultures.Add("en");
            options.AvailableCultures.Add("de");
            options.PersistSelection = persist;
        });
        var assembly = typeof(LocalizationTests).Assembly;
        builder.Services
            .AddJsonTexts(assembly, new Dictionary<string, string>
            {
                [""] = "Ixvidor.Avalonia.Tests.Texts.neutral.json",
                ["en"] = "Ixvidor.Avalonia.Tests.Texts.en.json",
                ["de"] = "Ixvidor.Avalonia.Tests.Texts.de.json"
            })
            .AddDictionaryTexts(new Dictionary<string, Func<ResourceDictionary>>
            {
                [""] = () => new ResourceDictionary { ["Title"] = "Title" },
                ["de"] = () => new ResourceDictionary { ["Title"] = "Titel" }
            })
            .AddResxTexts(new ResourceManager("Ixvidor.Avalonia.Tests.Texts.Extra", assembly))
            .AddTextOverride(DesktopTextResourceKeys.AcceptText, "Gut", "de")
            .AddView<TextsView, TextsViewModel>();
    }

    /// <summary>
    /// Takes the view from the most recently tracked window, so no other window may open between
    /// this call and the read.
    /// </summary>
    private static async Task<TextsView> OpenTexts(ShellViewModel shell)
    {
        await shell.Windows.OpenAsync<TextsViewModel>("texts");
        return (TextsView)WindowTracker.Windows.Last().Content!;
    }

    /// <summary>
    /// Reads the four named text blocks in a fixed order, turning a missing text into an empty
    /// string so polls can compare without null checks. Index 0 is Greeting, which the tests poll
    /// to see a culture switch land.
    /// </summary>
    private static string[] Shown(TextsView view) =>
        new[] { "Greeting", "Title", "Extra", "Only" }.Select(name => view.Text(name) ?? "").ToArray();

    /// <summary>
    /// Resolves the text through the shell window's resources, so an application resource or a
    /// registered override takes the place of the built-in text.
    /// </summary>
    private static string Accept(ShellViewModel shell) => DesktopTextResourceKeys.Get(shell.Window, DesktopTextResourceKeys.AcceptText);

    [AvaloniaFact]
    public void SwitchingTheCultureUpdatesTextsAndDesktopTextsAndFallsBackToParentCultures()
    {
        Run(async shell =>
        {
            var localization = shell.Services.GetRequiredService<ILocalizationService>();
            var view = await OpenTexts(shell);
            Assert.Equal("en", localization.Culture.Name);
            Assert.Equal(["en", "de"], localization.AvailableCultures.Select(culture => culture.Name));
            // Texts arrive after the view opens, so the test polls before asserting the full list.
            // "Only" comes from the invariant source alone and reads "Invariant only" in every
            // culture.
            await Until(() => Shown(view)[0] == "Hello", "the English texts");
            Assert.Equal(["Hello", "Title", "Extra", "Invariant only"], Shown(view));
            Assert.Equal("OK", Accept(shell));

            var changes = new List<string?>();
            localization.PropertyChanged += (_, args) => changes.Add(args.PropertyName);
            await localization.SetAsync("de");
            await Until(() => Shown(view)[0] == "Hallo", "the German texts");
            Assert.Equal(["Hallo", "Titel", "Zusatz", "Invariant only"], Shown(view));
            Assert.Equal("Gut", Accept(shell));
            // One switch raises a single PropertyChanged, for Culture, rather than one per text
            // source.
            Assert.Equal(["Culture"], changes);

            // A regional culture falls back to its language, then to the invariant texts.
            await localization.SetAsync("de-AT");
            // de-AT is accepted although only en and de are listed as available.
            Assert.Equal("de-AT", localization.Culture.Name);
            Assert.Equal(["Hallo", "Titel", "Zusatz", "Invariant only"], Shown(view));

            // Reset returns to the DefaultCulture given in the configuration, "en".
            await localization.ResetAsync();
            await Until(() => Shown(view)[0] == "Hello", "the default culture's texts");
            Assert.Equal("en", localization.Culture.Name);

            // An x:String resource in the application's resources replaces a built-in text.
            Application.Current!.Resources[DesktopTextResourceKeys.AcceptText] = "Fine";
            // The finally removes the key so that later tests in the same application see the
            // built-in text again.
            try { Assert.Equal("Fine", Accept(shell)); }
            finally { Application.Current.Resources.Remove(DesktopTextResourceKeys.AcceptText); }
        }, Texts);
    }

    [AvaloniaFact]
    public void AChosenCultureIsWrittenToTheSettingsFileAndANameThatIsNoCultureIsRefused()
    {
        // Each run gets its own folder, so a settings.json written by another test cannot leak in.
        var folder = NewFolder();
        Run(async shell =>
        {
            var localization = shell.Services.GetRequiredService<ILocalizationService>();
            await localization.SetAsync("de");
            // Spaces and newlines are stripped, so the comparison does not depend on how the file
            // is indented.
            Assert.Equal("{\"Localization\":{\"Culture\":\"de\"}}",
                File.ReadAllText(Path.Combine(folder, "settings.json")).Replace(" ", "").Replace("\n", ""));
            // A name that is no culture throws an ArgumentException or a subclass and leaves the
            // previous culture in place.
            await Assert.ThrowsAnyAsync<ArgumentException>(() => localization.SetAsync("not a culture"));
            Assert.Equal("de", localization.Culture.Name);
        }, builder => Texts(builder, true), folder: folder);
    }

    [AvaloniaFact]
    public void APersistedCultureIsTheCultureAtStart()
    {
        var folder = NewFolder();
        // Writing the file before Run makes "de" the culture read at start.
        File.WriteAllText(Path.Combine(folder, "settings.json"), "{\"Localization\":{\"Culture\":\"de\"}}");
        Run(async shell =>
        {
            Assert.Equal("de", shell.Services.GetRequiredService<ILocalizationService>().Culture.Name);
            Assert.Equal("Hallo", (await OpenTexts(shell)).Text("Greeting"));
        }, builder => Texts(builder, true), folder: folder);
    }

    /// <summary>
    /// Adds a second en source that also defines Greeting, on top of the sources Texts already
    /// registers.
    /// </summary>
    private static void Duplicate(IHostApplicationBuilder builder)
    {
        Texts(builder);
        builder.Services.AddDictionaryTexts(
            new Dictionary<string, Func<ResourceDictionary>> { ["en"] = () => new ResourceDictionary { ["Greeting"] = "Twice" } });
    }

    [AvaloniaFact]
    public void TheSameKeyFromTwoSourcesIsRefused()
    {
        // RunFailing returns the exit code, and a nonzero code means the host refused to start.
        Assert.NotEqual(0, RunFailing(Duplicate).Code);
    }

    [AvaloniaFact]
    public void AnOverrideDecidesAKeyOfTwoSourcesAndReplacesItsText()
    {
        Run(async shell =>
        {
            Assert.Equal("Decided", (await OpenTexts(shell)).Text("Greeting"));
        }, builder =>
        {
            Duplicate(builder);
            // An override for the same key and culture settles the clash, and its text replaces
            // that of either source.
            builder.Services.AddTextOverride("Greeting", "Decided", "en");
        });
    }
}
