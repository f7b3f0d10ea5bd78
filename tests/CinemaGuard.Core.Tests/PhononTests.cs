using CinemaGuard.Core.Logging;
using CinemaGuard.Core.Phonon;
using CinemaGuard.Core.Settings;
using CinemaGuard.Core.Sources;
using CinemaGuard.Core.Speech;
using CinemaGuard.Core.Tools;
using Xunit;

namespace CinemaGuard.Core.Tests;

/// <summary>Phonon through the docker and fermion stand-ins, and subtitle download through the subloader-cli stand-in.</summary>
public sealed class PhononTests
{
    /// <summary>
    /// The pull test ends on this tag after first pulling 1.0.9, an older tag of the same
    /// repository, so the newer pull has an older image to remove.
    /// </summary>
    private const string Image = "ghcr.io/velvavex/phonon-cuda:1.0.11";
    private readonly ProcessRunner _runner = new();
    private readonly string _temp = TestMedia.TempFolder();

    public PhononTests()
    {
        Log.Init(Path.Combine(_temp, "logs"));
        // The docker stand-in keeps its pulled images and running containers here.
        Environment.SetEnvironmentVariable("DOCKER_STUB_STATE", Path.Combine(_temp, "docker"));
    }

    private static AppSettings Settings(PhononRuntimeMode runtime, string image = Image)
    {
        var settings = AppSettings.CreateDefault();
        settings.DockerPath = TestMedia.Stub("docker/docker");
        settings.DockerImage = image;
        settings.LocalFermionPath = TestMedia.Stub("fermion/fermion");
        settings.PhononRuntime = runtime;
        settings.PhononHotwords = "Frodo, Gandalf";
        settings.StartDockerDesktop = false;
        return settings;
    }

    [Fact]
    public async Task PullReportsProgressAndRemovesTheOlderImage()
    {
        var locator = new ToolLocator(_runner);
        var phonon = new PhononService(_runner, locator);
        var puller = new DockerImagePuller(_runner, locator, phonon);
        // The older image is pulled before the handler is attached, so only the second pull's
        // progress is recorded.
        Assert.True((await puller.PullAsync(Settings(PhononRuntimeMode.Docker, "ghcr.io/velvavex/phonon-cuda:1.0.9"))).Ok);
        var seen = new List<double>();
        // Indeterminate phases carry no percentage worth checking and are left out. What remains
        // must include a value strictly between 0 and 100 and end at exactly 100.
        puller.Changed += () => { if (!puller.IsIndeterminate) seen.Add(puller.Percent); };

        var (ok, summary) = await puller.PullAsync(Settings(PhononRuntimeMode.Docker));

        Assert.True(ok, summary);
        Assert.Contains(seen, percent => percent is > 0 and < 100);
        Assert.Equal(100, seen[^1]);
        Assert.True(await phonon.ImageExistsAsync(TestMedia.Stub("docker/docker"), Image, default));
        Assert.False(await phonon.ImageExistsAsync(TestMedia.Stub("docker/docker"), "ghcr.io/velvavex/phonon-cuda:1.0.9", default));
    }

    [Fact]
    public async Task DockerWithoutItsImageFallsBackToTheLocalRuntime()
    {
        var settings = Settings(PhononRuntimeMode.Docker);
        var wav = Path.Combine(_temp, "speech.wav");
        // A 2.5 s mono 16 kHz tone stands in for speech.
        TestMedia.Run("-f", "lavfi", "-i", "sine=frequency=440:duration=2.5", "-ac", "1", "-ar", "16000", wav);
        var phonon = new PhononService(_runner, new ToolLocator(_runner));

        var outcome = await phonon.TranscribeAsync(wav, PhononModels.English, settings,
            new PhononLauncher(settings.LocalFermionPath, []), null, default);

        Assert.Equal(("CPU", true), (outcome.RunnerName, outcome.FallbackUsed));
    }

    [Fact]
    public async Task SubloaderReturnsTheCopiedSubtitleThenTheQuotaMessage()
    {
        var site = Directory.CreateDirectory(Path.Combine(_temp, "site")).FullName;
        File.WriteAllText(Path.Combine(site, "My Film.de.srt"), "1\n00:00:01,000 --> 00:00:02,500\nHallo.\n");
        File.WriteAllText(Path.Combine(site, "My Film.en.srt"), "1\n00:00:01,000 --> 00:00:02,500\nHello there.\n");
        File.WriteAllText(Path.Combine(site, "quota"), "1");
        Environment.SetEnvironmentVariable("SUBLOADER_SITE", site);
        // "Videos" holds "de" too, and the English file is copied last, so it is the newest.
        var videos = Directory.CreateDirectory(Path.Combine(_temp, "Videos")).FullName;
        var video = Path.Combine(videos, "My Film.mkv");
        File.WriteAllText(video, "");
        var subloader = new SubloaderService(_runner);

        var first = await subloader.DownloadAsync(TestMedia.Stub("subloader/subloader-cli"), video, "de", default);
        var second = await subloader.DownloadAsync(TestMedia.Stub("subloader/subloader-cli"), video, "de", default);

        Assert.True(first.Success, first.Message);
        // The requested language wins over the newest subtitle file in the folder.
        Assert.Equal(Path.Combine(videos, "My Film.de.srt"), first.SubtitlePath);
        Assert.Equal(File.ReadAllText(Path.Combine(site, "My Film.de.srt")), File.ReadAllText(first.SubtitlePath!));
        Assert.True(second.QuotaReached);
        Assert.StartsWith("OpenSubtitles' daily download limit (1 subtitles) is reached. It resets in ", second.Message);
    }

    [Fact]
    public void ForeignDialogueIsReportedInItsOwnLanguage()
    {
        PhononResult english = new() { Segments = [new() { Start = 0, End = 3, Text = "I don't know anything." }, new() { Start = 20, End = 24, Text = "I have no time to talk to you now." }] };
        // Each foreign span carries its own language code and the English pass's text for the same
        // span.
        PhononResult spoken = new() { Segments = [new() { Start = 0, End = 3, Text = "私は何も知らないよ" }, new() { Start = 20, End = 24, Text = "Jeg har ikke tid til at tale med dig nu." }] };

        var spans = ForeignLanguageReporter.Analyse(english, spoken);

        Assert.Equal(["ja", "da"], spans.Select(span => span.LanguageCode));
        Assert.Equal("I have no time to talk to you now.", spans[1].EnglishText);
    }

    [Theory]
    // The last line that parses wins, past progress lines that start with a brace; numbers may be strings.
    [InlineData("{loading}\n{\"text\":\"early\",\"duration_s\":1}\r\n{\"text\":\"hi\",\"words\":[{\"start\":\"1.5\",\"end\":\"1.75\",\"text\":\"hi\"}],\"duration_s\":\"12.25\"}\r\ndone\n", 12.25, 1)]
    [InlineData("{\"segments\":[{\"start\":0,\"end\":2,\"text\":\"a\"}],\"duration_seconds\":\"7.5\"}", 7.5, 0)]
    [InlineData("{\"duration_s\":3,\"duration_seconds\":9}", 3.0, 0)]
    [InlineData("{\"duration_s\":0,\"duration_seconds\":9}", 9.0, 0)]
    [InlineData("Traceback: model not found\n{not json", null, 0)]
    public void ParsesPhononsPrintedJson(string output, double? duration, int words)
    {
        // The last parsable JSON line wins, and numbers given as strings are read. duration_s is
        // preferred, but a zero duration_s falls through to duration_seconds. Output with no JSON
        // line gives null.
        var result = PhononResult.TryParse(output);

        Assert.Equal(duration, result?.DurationSeconds);
        // A null result counts as zero words.
        Assert.Equal(words, result?.Words.Count ?? 0);
        if (words > 0) Assert.Equal((1.5, 1.75, "hi"), (result!.Words[0].Start, result.Words[0].End, result.Words[0].Text));
    }

    [Theory]
    [InlineData("1.0.11")]
    [InlineData("latest")]
    public void AnEqualOrUnversionedTagIsNotOlder(string tag) =>
        Assert.False(DockerImages.IsOlder(tag, "1.0.11"));

    /// <summary>
    /// When the tool's output has no count or reset time, the message keeps generic wording.
    /// </summary>
    [Fact]
    public void WordsAQuotaMessageWithoutCountOrRenewal() =>
        Assert.Equal("OpenSubtitles' daily download limit is reached. It resets within a day. Until then, use the video's own subtitles or Generate subtitles instead.",
            SubloaderService.QuotaMessage("Error: 429 Too Many Requests"));
}
