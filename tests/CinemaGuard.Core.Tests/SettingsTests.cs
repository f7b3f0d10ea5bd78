/*
 * Tests the settings in five areas: saving to settings.json under the data folder and reading it
 * back with a new service, defaults when the JSON is broken, one validation message per bad field,
 * normalising word lists, and cleaning output-name affixes. It also covers FilterCatalog turning
 * word families on and off, where a family can be fully on, fully off or half on.
 */
using CinemaGuard.Core.Settings;
using CinemaGuard.Core.Speech;
using Xunit;

namespace CinemaGuard.Core.Tests;

public class SettingsTests
{
    /// <summary>
    /// A service whose %LOCALAPPDATA% is <paramref name="folder"/>: on Linux that folder is
    /// XDG_DATA_HOME, read when the service is made.
    /// </summary>
    private static SettingsService InFolder(string folder)
    {
        var old = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", folder);
        // The variable is restored in finally even if the constructor throws, so it cannot leak
        // into other tests.
        try { return new SettingsService(); }
        finally { Environment.SetEnvironmentVariable("XDG_DATA_HOME", old); }
    }

    [Fact]
    public void SettingsAreSavedToTheirFileAndReadBack()
    {
        var folder = TestMedia.TempFolder();
        var first = InFolder(folder);
        Assert.Equal(Path.Combine(folder, "CinemaGuard", "settings.json"), first.SettingsPath);
        Assert.True(first.Current.FirstRun);
        // A first install has no version yet: MainViewModel.TakeWhatsNew tells it from an update by null.
        Assert.Null(first.Current.LastRunVersion);
        Assert.Null(first.Current.PendingUpdateVersion);

        // The edits go on a clone and reach the service only through SaveAs.
        var edited = first.Current.Clone();
        edited.WordsFull = ["OH MY GOD"];
        edited.MaxCps = 20.5;
        edited.OutputContainer = OutputContainer.Mkv;
        edited.SpeechVariants["whisper"] = "q5";
        edited.Hardware = new HardwareInfo { NvidiaName = "GPU", Adapters = ["GPU"] };
        edited.FirstRun = false;
        var changed = 0;
        first.Changed += () => changed++;
        // SaveAs makes the edited object itself Current and raises Changed exactly once.
        first.SaveAs(edited);
        Assert.Same(edited, first.Current);
        Assert.Equal(1, changed);

        // A new service in the same folder reads the file that SaveAs wrote.
        var read = InFolder(folder).Current;
        Assert.Equal(["OH MY GOD"], read.WordsFull);
        // WordsSingle was not edited, so its default contents must survive the round trip.
        Assert.Equal(edited.WordsSingle, read.WordsSingle);
        Assert.Equal(20.5, read.MaxCps);
        Assert.Equal(OutputContainer.Mkv, read.OutputContainer);
        Assert.Equal("q5", read.SpeechVariants["whisper"]);
        Assert.Equal(["GPU"], read.Hardware!.Adapters);
        Assert.False(read.FirstRun);

        // A file that is not JSON gives the defaults.
        File.WriteAllText(first.SettingsPath, "{ not json");
        Assert.True(InFolder(folder).Current.FirstRun);
    }

    [Theory]
    [InlineData("WordPadBeforeMs", -1, "pad before a word")]
    [InlineData("MaxCps", double.NaN, "characters per second")]
    [InlineData("AspectRatioHeight", 0, "aspect ratio")]
    [InlineData("CensorCharacter", "**", "censor character")]
    [InlineData("RemoteUrl", "localhost:8000", "server address")]
    [InlineData("RemoteUrl", "http://127.0.0.1:8000", null)]
    public void ValidateNamesEachBadValue(string property, object value, string? expected)
    {
        var settings = AppSettings.CreateDefault();
        // Turned on for every row, including the row that sets AspectRatioHeight to 0.
        settings.AspectRatio = true;
        // The property is set by name, so each row's value must have that property's type: an int,
        // a double or a string.
        typeof(AppSettings).GetProperty(property)!.SetValue(settings, value);
        var errors = settings.Validate();
        if (expected is null) Assert.Empty(errors);
        else Assert.Contains(expected, Assert.Single(errors));
    }

    [Fact]
    public void NormaliseUpperCasesTrimsAndDropsRepeats()
    {
        var settings = new AppSettings { WordsFull = [" oh my god ", "OH MY GOD", "", "Damn"], WordsSingle = ["shit", "Shit ", "  "] };
        var full = settings.WordsFull;
        // Trimming and upper-casing happen before repeats are found, so " oh my god " and "OH MY
        // GOD" count as one entry; blank entries are removed.
        settings.Normalise();
        // In place: the Filter page's rows go on editing the list that the settings hold.
        Assert.Same(full, settings.WordsFull);
        Assert.Equal(["OH MY GOD", "DAMN"], settings.WordsFull);
        Assert.Equal(["SHIT"], settings.WordsSingle);
    }

    [Theory]
    [InlineData("a<b>:c?*", "abc")]
    [InlineData("/\\|", "-censored")]
    public void SanitiseAffixKeepsOnlyWhatAFileNameCanHold(string affix, string expected) =>
        Assert.Equal(expected, AppSettings.SanitiseAffix(affix));

    [Fact]
    public void FilterCatalogEnablesAndReportsAFamily()
    {
        // The family needs more than two spellings so that the half-on case can be made by turning
        // off family[1].
        var root = FilterCatalog.Roots.First(root => FilterCatalog.Associated(root).Count > 2);
        var family = FilterCatalog.Associated(root);
        List<string> words = ["CUSTOM"];
        Assert.False(FilterCatalog.FamilyState(words, root));

        FilterCatalog.EnableFamily(words, root, true);
        // Turning the family on twice adds no duplicates: the list holds each spelling once, plus
        // CUSTOM.
        FilterCatalog.EnableFamily(words, root, true);
        Assert.True(FilterCatalog.FamilyState(words, root));
        Assert.Equal(family.Count + 1, words.Count);

        // One spelling off leaves the family half on.
        FilterCatalog.EnableWord(words, family[1], false);
        // FamilyState is true when all spellings are on, false when none are and null when only
        // some are.
        Assert.Null(FilterCatalog.FamilyState(words, root));
        FilterCatalog.EnableWord(words, family[1], true);
        Assert.True(FilterCatalog.FamilyState(words, root));

        FilterCatalog.EnableFamily(words, root, false);
        Assert.False(FilterCatalog.FamilyState(words, root));
        // Turning the family off removes only its spellings and keeps the custom word.
        Assert.Equal(["CUSTOM"], words);
    }

}
