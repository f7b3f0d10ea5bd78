/*
 * Runs the censor job end to end on media that ffmpeg makes for each test. Film builds a 20 s clip
 * with a steady 1 kHz tone and a sidecar SRT. The job then runs either in-process through Queue
 * and RunAsync, or as the HeadlessRun program through Example and Launch. Because the tone never
 * stops, every span that Silences finds in the output is a muted word, so the number and place of
 * the silent spans show which words were muted. Example and Launch share the Data folder, which
 * each launched program gets as XDG_DATA_HOME for its settings, models and logs.
 */
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.RegularExpressions;
using CinemaGuard.Core.Phonon;
using CinemaGuard.Core.Pipeline;
using CinemaGuard.Core.Settings;
using CinemaGuard.Core.Speech;
using CinemaGuard.Core.Tools;
using Xunit;

namespace CinemaGuard.Core.Tests;

/// <summary>The censor job from start to end: through the example as the app's -start runs it, and through QueueRunner.</summary>
public class PipelineTests
{
    // Two filtered words: "shit" near the end of the first cue, "damn" in the third.
    private const string Srt = "1\n00:00:02,000 --> 00:00:04,000\nWhat the hell, this is shit.\n\n" +
        "2\n00:00:08,000 --> 00:00:10,000\nNothing to see here.\n\n3\n00:00:14,000 --> 00:00:16,000\nYou damn fool.\n";

    /// <summary>
    /// xUnit makes a new instance of the class for each test, so each test gets its own temporary
    /// folder for its media, its reports and its data folder.
    /// </summary>
    private readonly string _folder = TestMedia.TempFolder();

    /// <summary>20 s of test pattern and a speech-band tone (over 1 MB, which the output check asks for), with a sidecar SRT.</summary>
    private string Film(string name = "film.mkv", bool subtitles = true)
    {
        var path = Path.Combine(_folder, name);
        // Only .mkv and .mp4 names get a video stream; any other name, such as song.m4a, gives an
        // audio-only file.
        var video = Path.GetExtension(name) is ".mkv" or ".mp4";
        // The spreads add the video input and its encoder options only for video names. -g 1 makes
        // every frame a keyframe and -q:v 2 asks for high quality, which keeps the file large.
        // -shortest ends the file with its shorter stream.
        TestMedia.Run([.. video ? new[] { "-f", "lavfi", "-i", "testsrc=size=320x240:rate=25:duration=20" } : [],
            "-f", "lavfi", "-i", "sine=frequency=1000:sample_rate=48000:duration=20",
            .. video ? new[] { "-c:v", "mpeg4", "-q:v", "2", "-g", "1" } : [], "-c:a", "aac", "-shortest", path]);
        // The SRT takes the media file's name with the .srt extension, so film.mkv gets film.srt
        // beside it; NoSubtitlesAndNoGenerationFailsWithThePipelinesMessage shows the job failing
        // when this file is left out.
        if (subtitles) File.WriteAllText(Path.ChangeExtension(path, ".srt"), Srt);
        return path;
    }

    /// <summary>The silent spans of a file's audio, from ffmpeg's silencedetect.</summary>
    private static List<(double Start, double End)> Silences(string path)
    {
        // Only the first audio stream is checked. A span counts as silent when it stays under -50
        // dB for at least 0.05 s, and the null muxer throws away the decoded output so that only
        // the log is kept.
        var log = TestMedia.Run("-i", path, "-map", "0:a:0", "-af", "silencedetect=n=-50dB:d=0.05", "-loglevel", "info", "-f", "null", "-");
        double Value(Match match) => double.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
        // Starts and ends are paired by their order in the log; if the log holds more starts than
        // ends, Zip drops the extra starts.
        return Regex.Matches(log, @"silence_start: ([\d.]+)").Zip(Regex.Matches(log, @"silence_end: ([\d.]+)"))
            .Select(pair => (Value(pair.First), Value(pair.Second))).ToList();
    }

    private static AppSettings Settings(Action<AppSettings>? change = null)
    {
        // Starts from the app defaults and points them at the ffmpeg and ffprobe the tests use;
        // the caller's change runs last, so it can override either path.
        var settings = AppSettings.CreateDefault();
        settings.FfmpegPath = TestMedia.Ffmpeg;
        settings.FfprobePath = TestMedia.Ffprobe;
        change?.Invoke(settings);
        return settings;
    }

    /// <summary>The Core's services joined as the app and the example join them.</summary>
    private static QueueRunner Queue()
    {
        // One ProcessRunner and one ToolLocator are shared by every service, and the same
        // SpeechService goes both into the pipeline and into QueueRunner.
        var runner = new ProcessRunner();
        var locator = new ToolLocator(runner);
        var speech = new SpeechService(new ModelManager(new SettingsService(), runner), new PhononService(runner, locator), locator);
        return new QueueRunner(new CensorPipeline(runner, locator, speech), speech);
    }

    private static async Task<MediaItem> RunAsync(string path, AppSettings settings, bool scanOnly = false, MediaItem? item = null)
    {
        // An item made here does not generate subtitles, so the job works from the sidecar SRT.
        // Passing an existing item reuses its status and scan, as the review test does on its
        // second run.
        item ??= new MediaItem(path) { GenerateSubtitles = false };
        await Queue().RunAsync([item], settings, CancellationToken.None, scanOnly);
        return item;
    }

    /// <summary>
    /// Passed to each launched program as XDG_DATA_HOME, so its CinemaGuard folder lies under this
    /// test's folder.
    /// </summary>
    private string Data => Path.Combine(_folder, "data");

    /// <summary>Starts a program (a .dll through dotnet) with the example's data folder.</summary>
    private Process Launch(string program, IEnumerable<string> arguments)
    {
        // A .dll path is started with the dotnet host and becomes that host's first argument; any
        // other path is started directly. Standard output is redirected so that Start can read it
        // and the remote row can wait for RemoteServer's first line. DOCKER_STUB_STATE gets a
        // docker folder inside the test folder.
        var start = new ProcessStartInfo(program.EndsWith(".dll") ? "dotnet" : program)
        {
            RedirectStandardOutput = true,
            Environment = { ["XDG_DATA_HOME"] = Data, ["DOCKER_STUB_STATE"] = Path.Combine(_folder, "docker") },
        };
        foreach (var argument in program.EndsWith(".dll") ? arguments.Prepend(program) : arguments) start.ArgumentList.Add(argument);
        return Process.Start(start)!;
    }

    private (int ExitCode, string Output) Start(string program, IEnumerable<string> arguments)
    {
        using var process = Launch(program, arguments);
        // All output is read before WaitForExit, so a program that writes more than the pipe can
        // hold is not left blocked while the test waits for it to exit.
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output);
    }

    /// <summary>Runs examples/HeadlessRun with its settings file in a folder of its own.</summary>
    private (int ExitCode, string Output) Example(string[] arguments, Action<AppSettings>? change = null)
    {
        // Writes settings.json to Data/CinemaGuard, the path that SettingsService uses under
        // XDG_DATA_HOME. Generation is turned off first so the sidecar SRT is used, and the
        // caller's change runs after that, which lets the engine theory turn generation back on.
        Directory.CreateDirectory(Path.Combine(Data, "CinemaGuard"));
        File.WriteAllText(Path.Combine(Data, "CinemaGuard", "settings.json"), JsonSerializer.Serialize(Settings(s =>
        {
            s.GenerateSubtitlesForNewFiles = false;
            change?.Invoke(s);
        })));
        return Start(Path.Combine(AppContext.BaseDirectory, "HeadlessRun.dll"), arguments);
    }

    [Fact]
    public void ExampleMutesTheFilteredWordsAndMasksTheSubtitles()
    {
        var film = Film();
        var report = Path.Combine(_folder, "report.json");

        // --report names the JSON summary read below, and the output that --progress produces is
        // checked as one JSON object per line.
        var (exitCode, output) = Example([film, "--report", report, "--progress"]);

        Assert.Equal(HeadlessExitCodes.Success, exitCode);
        var file = JsonDocument.Parse(File.ReadAllText(report)).RootElement.GetProperty("files")[0];
        Assert.Equal("Succeeded", file.GetProperty("status").GetString());
        Assert.Equal(2, file.GetProperty("hits").GetInt32());
        // The input is film.mkv, but with the default container the output is an .mp4 with the
        // -censored suffix.
        var censored = Path.Combine(_folder, "film-censored.mp4");
        Assert.Equal(censored, file.GetProperty("output").GetString());
        var silences = Silences(censored);
        Assert.Equal(2, silences.Count);
        // Each silence lies inside the time of the cue that holds its word: 2–4 s for the first
        // cue and 14–16 s for the third.
        Assert.InRange(silences[0].Start, 2, 4);
        Assert.InRange(silences[1].Start, 14, 16);
        // A length of 0.2–1.5 s shows that only the word was muted and not the whole two-second
        // cue.
        Assert.All(silences, span => Assert.InRange(span.End - span.Start, 0.2, 1.5));
        var subtitles = Path.Combine(_folder, "censored.srt");
        // Writes the output's first subtitle stream to an SRT so that its text can be searched for
        // the masked words.
        TestMedia.Run("-i", censored, "-map", "0:s:0", subtitles);
        var text = File.ReadAllText(subtitles);
        Assert.Contains("this is ****.", text);
        Assert.Contains("You **** fool.", text);
        // JsonDocument.Parse throws on any line that is not JSON, which fails the test.
        Assert.All(output.Split('\n', StringSplitOptions.RemoveEmptyEntries), line => JsonDocument.Parse(line));
        Assert.Contains("\"status\":\"Succeeded\"", output);
    }

    [Theory]
    [InlineData("parakeet-tdt-0.6b-v3", "Parakeet TDT 0.6B v3 pass done")]
    [InlineData("remote", "your server pass done with server")]
    [InlineData("Docker", "pass done with GPU (Docker)")]
    [InlineData("Local", "pass done with CPU")]
    public void ExampleGeneratesWithEachEngineAndFinishesFromTheSubtitles(string engine, string logged)
    {
        var film = Film();
        var port = 0;
        Process? server = null;
        // Each engine gets the files, server or image it needs before the run; port stays 0 for
        // every engine except remote.
        switch (engine)
        {
            case "parakeet-tdt-0.6b-v3":
                // Files of the catalogue's sizes count as downloaded; the sherpa-onnx stand-in reads none of them.
                var model = SpeechCatalog.Find(engine);
                foreach (var file in model.Variants[0].Files)
                {
                    var path = Path.Combine(Data, "CinemaGuard", "models", "parakeet", engine, model.Variants[0].Id, file.RelativePath);
                    Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                    using var stream = File.Create(path);
                    // SetLength gives each file its catalogue size without writing any content.
                    stream.SetLength(file.Size);
                }
                break;
            case "remote":
                // Binding to port 0 lets the system pick a free port, which is read and then
                // released so that RemoteServer can listen on it.
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
                server = Launch(Path.Combine(AppContext.BaseDirectory, "RemoteServer.dll"), [port.ToString()]);
                // ReadLine blocks until the server has started, so the run cannot reach it too
                // early.
                server.StandardOutput.ReadLine();   // "Listening on ..."
                break;
            case "Docker":
                // Pulls the default image with the same program that the run later gets as
                // DockerPath, while DOCKER_STUB_STATE points at the same folder.
                Assert.Equal(0, Start(TestMedia.Stub("docker/docker"), ["pull", AppSettings.CreateDefault().DockerImage]).ExitCode);
                break;
            case "Local":
                // Each Phonon model of the pair gets an empty model.bin and an empty JSON object
                // as config.json in its cache folder.
                foreach (var phonon in new[] { SpeechCatalog.PhononEnglish.Phonon!, SpeechCatalog.PhononMultilingual.Phonon! })
                {
                    var folder = Path.Combine(Data, "CinemaGuard", "models", "phonon", "speech", phonon.CacheFolder, phonon.ModelFolder);
                    Directory.CreateDirectory(folder);
                    File.WriteAllText(Path.Combine(folder, "model.bin"), "");
                    File.WriteAllText(Path.Combine(folder, "config.json"), "{}");
                }
                break;
        }
        try
        {
            var (exitCode, _) = Example([film], settings =>
            {
                settings.GenerateSubtitlesForNewFiles = true;
                // Docker and Local both use the pair id and differ only in PhononRuntime; the
                // other rows choose an engine by its own id.
                settings.SpeechModel = engine is "Docker" or "Local" ? SpeechCatalog.PairId : engine;
                // Set for every row, but only the remote row has a server listening on this port.
                settings.RemoteUrl = $"http://127.0.0.1:{port}";
                settings.PhononRuntime = engine == "Local" ? PhononRuntimeMode.Local : PhononRuntimeMode.Docker;
                settings.DockerPath = TestMedia.Stub("docker/docker");
                settings.StartDockerDesktop = false;
                settings.LocalFermionPath = TestMedia.Stub("fermion/fermion");
            });

            Assert.Equal(HeadlessExitCodes.Success, exitCode);
            // The engine's line has to appear in the first cg-*.log file under the data folder,
            // which shows that this engine did the pass.
            Assert.Contains(logged, File.ReadAllText(Directory.GetFiles(Path.Combine(Data, "CinemaGuard", "logs"), "cg-*.log")[0]));
            Assert.Equal(2, Silences(Path.Combine(_folder, "film-censored.mp4")).Count);
        }
        finally
        {
            // Runs even when an assertion fails, so the server process does not outlive the test;
            // for the other rows server is null.
            server?.Kill();
        }
    }

    [Fact]
    public async Task ReviewStopsAtScannedAndAWordLeftInIsNotMuted()
    {
        var film = Film();
        var settings = Settings(s => s.ReviewBeforeCensoring = true);

        // ReviewBeforeCensoring is passed as scanOnly, so the first run only scans: the item stops
        // at Scanned and no output file is written.
        var item = await RunAsync(film, settings, settings.ReviewBeforeCensoring);
        Assert.Equal(MediaStatus.Scanned, item.Status);
        Assert.False(File.Exists(Path.Combine(_folder, "film-censored.mp4")));

        // Occurrences[0] is the word in the first cue. The same item is run again with scanOnly
        // false to finish the job.
        item.Scan!.Occurrences[0].Mute = false;
        await RunAsync(film, settings, item: item);

        Assert.Equal(MediaStatus.Succeeded, item.Status);
        // Only the third cue's word is muted, so exactly one silence remains, at 14–16 s.
        var silence = Assert.Single(Silences(item.OutputPath!));
        Assert.InRange(silence.Start, 14, 16);
    }

    [Fact]
    public async Task NoSubtitlesAndNoGenerationFailsWithThePipelinesMessage()
    {
        // There is no sidecar SRT and generation is off, so the job has nothing to find words in.
        var item = new MediaItem(Film(subtitles: false)) { GenerateSubtitles = false };

        var summary = await Queue().RunAsync([item], Settings(), CancellationToken.None);

        // HeadlessExitCodes.For turns the queue's summary into the exit code the example would
        // return; here one failed item gives Failed.
        Assert.Equal(HeadlessExitCodes.Failed, HeadlessExitCodes.For(summary));
        Assert.Equal(MediaStatus.Failed, item.Status);
        Assert.StartsWith("There are no subtitles and no transcript to work from.", item.Message);
    }

    [Theory]
    [InlineData("film.mkv", OutputContainer.Mkv, "film-censored.mkv")]
    [InlineData("song.m4a", OutputContainer.Mp4, "song-censored.m4a")]
    public async Task OutputFollowsTheContainerAndTheAudioFile(string name, OutputContainer container, string expected)
    {
        var input = Film(name);
        // For the video, OutputContainer decides the extension, while the audio-only song.m4a
        // keeps .m4a with Mp4 chosen.
        var settings = Settings(s => s.OutputContainer = container);

        var item = await RunAsync(input, settings);
        // The item's message becomes the assertion text, so a failed run reports why it failed.
        Assert.True(item.Status == MediaStatus.Succeeded, item.Message);
        Assert.Equal(Path.Combine(_folder, expected), item.OutputPath);
        Assert.Equal(2, Silences(item.OutputPath!).Count);
    }
}
