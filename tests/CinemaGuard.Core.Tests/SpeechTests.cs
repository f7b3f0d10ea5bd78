/*
 * Tests the speech services: the engine host that HeadlessRun runs, how RemoteTranscriber splits a
 * large upload, how WindowMap maps a joined run back to each channel, and SpeechService's plans
 * and problem messages. It also checks Downloader's size and hash checks and ModelManager
 * installing a pack. The nested Server is a local HTTP server for the remote, download and pack
 * tests, and it answers each request with the bytes from a function it is given.
 */
using System.Formats.Tar;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using CinemaGuard.Core.Phonon;
using CinemaGuard.Core.Pipeline;
using CinemaGuard.Core.Settings;
using CinemaGuard.Core.Speech;
using CinemaGuard.Core.Tools;
using ICSharpCode.SharpZipLib.BZip2;
using Xunit;

namespace CinemaGuard.Core.Tests;

public class SpeechTests
{
    /// <summary>
    /// One ProcessRunner is shared by every test in the class.
    /// </summary>
    private static readonly ProcessRunner Runner = new();

    /// <summary>
    /// Wires the services as the app does, with a new SettingsService each time.
    /// </summary>
    private static SpeechService Speech()
    {
        var locator = new ToolLocator(Runner);
        return new SpeechService(new ModelManager(new SettingsService(), Runner), new PhononService(Runner, locator), locator);
    }

    private static string Wav(double seconds)
    {
        var wav = Path.Combine(TestMedia.TempFolder(), "speech.wav");
        // A 300 Hz tone as 16 kHz mono 16-bit PCM.
        TestMedia.Run("-f", "lavfi", "-i", $"sine=f=300:d={seconds}", "-ar", "16000", "-ac", "1", "-c:a", "pcm_s16le", wav);
        return wav;
    }

    [Fact]
    public async Task TheEngineHostReportsParakeetsErrorsAndRestartsForAnotherRuntime()
    {
        var wav = Wav(30);
        var model = SpeechCatalog.Find("parakeet-tdt-0.6b-v2");
        var settings = AppSettings.CreateDefault();
        var speech = Speech();
        // The int8 files are in SpeechPaths' folder (the stand-in only checks that they exist); fp16's are not.
        var folder = SpeechPaths.ModelFolder(model, model.DefaultVariant);
        Directory.CreateDirectory(folder);
        Directory.CreateDirectory(SpeechPaths.ModelFolder(model, model.Variant("fp16")));
        // Empty files at each of the default variant's relative paths.
        foreach (var file in model.DefaultVariant.Files) File.WriteAllBytes(Path.Combine(folder, file.RelativePath), []);
        var request = speech.BuildHostRequest(model, model.DefaultVariant, wav, settings);
        var missing = speech.BuildHostRequest(model, model.Variant("fp16"), wav, settings);
        // The request names the parakeet engine, with the default variant's folder as its model.
        Assert.Equal(("parakeet", folder), (request.Engine, request.Model));

        // The example (built beside the tests) runs EngineHostServer when started with --engine-host.
        var host = new EngineHostClient("dotnet", [Path.Combine(AppContext.BaseDirectory, "HeadlessRun.dll"), EngineHostServer.Argument]);
        try
        {
            // The fp16 folder exists but is empty, so the host raises the missing encoder file as
            // a PhononException that carries the message.
            var error = await Assert.ThrowsAsync<PhononException>(() => host.TranscribeAsync(missing, _ => { }, _ => { }, CancellationToken.None));
            Assert.Equal("The Parakeet model is missing its encoder file.", error.Message);

            // The host builds its engine once, so only a new host (a new ProcessKey) tries this
            // runtime's GPU libraries, which are not in the folder.
            request.Runtime = "cuda";
            // RuntimeFolder is the wav's temporary folder, which holds no GPU libraries, so
            // loading fails with an error that names sherpa-onnx-c-api.
            request.RuntimeFolder = Path.GetDirectoryName(wav);
            error = await Assert.ThrowsAsync<PhononException>(() => host.TranscribeAsync(request, _ => { }, _ => { }, CancellationToken.None));
            Assert.Contains("sherpa-onnx-c-api", error.Message);
        }
        finally
        {
            // Ends the host process in finally, whether or not an assertion failed.
            host.Stop();
        }
    }

    [Fact]
    public async Task RemoteTranscriberSplitsALargeUploadAndPlacesEachPartsWords()
    {
        // Three "words" of sound in silence; the second straddles 63.504 s.
        var wav = Path.Combine(TestMedia.TempFolder(), "speech.wav");
        // The expression is 0.5 inside each of the three spans and exactly 0 elsewhere, so the
        // silent samples are zero in the PCM.
        TestMedia.Run("-f", "lavfi", "-i", @"aevalsrc=0.5*(between(t\,3\,3.5)+between(t\,63.204\,63.704)+between(t\,128\,128.5)):s=16000:d=130", "-c:a", "pcm_s16le", wav);
        var uploads = new List<(string? Type, long Length)>();
        // The server hears each run of sound that lies whole inside the part it was sent.
        using var server = new Server(request =>
        {
            var body = new MemoryStream();
            request.InputStream.CopyTo(body);
            lock (uploads) uploads.Add((request.ContentType, body.Length));
            var bytes = body.ToArray();
            // Finds the WAV inside the multipart body by its RIFF tag. With a 44-byte header, the
            // four bytes just before the samples hold the data size in bytes, and halving that
            // gives the number of 16-bit samples.
            var data = bytes.AsSpan().IndexOf("RIFF"u8) + 44;
            var count = BitConverter.ToInt32(bytes, data - 4) / 2;
            var words = new List<string>();
            // Goes one step past the last sample so that a run reaching the end is closed too. A
            // run that starts at sample 0 or ends at the last sample is cut by the edge of the
            // part and is skipped, so only whole runs become words, timed in seconds from the
            // start of the part.
            for (int i = 0, start = -1; i <= count; i++)
            {
                var sound = i < count && BitConverter.ToInt16(bytes, data + 2 * i) != 0;
                if (sound && start < 0) start = i;
                if (sound || start < 0) continue;
                if (start > 0 && i < count) words.Add(string.Create(System.Globalization.CultureInfo.InvariantCulture, $$"""{"word":"word","start":{{start / 16000.0}},"end":{{i / 16000.0}}}"""));
                start = -1;
            }
            // Every reply gives a duration of 1 s, so the 130 s asserted below is not the sum of
            // the replies' durations.
            return Encoding.UTF8.GetBytes($$"""{"duration":1,"words":[{{string.Join(",", words)}}]}""");
        });

        // 2 MB holds 65.504 s of audio, so 130 s goes in three parts of 61.504 s, each reaching 2 s
        // either side.
        var result = await RemoteTranscriber.TranscribeAsync(new RemoteSpec(server.Url, "", "", 2, ""), wav, null, CancellationToken.None);
        // Part one covers 0–63.504 s and cuts the middle run, so that run is skipped there. Part
        // two starts 2 s before 61.504 s, at 59.504 s, and holds the run whole. The run at 128 s
        // lies only in part three, which starts at 121.008 s. So each run is heard once, at its
        // place in the whole file.
        Assert.Equal(3, uploads.Count);
        // Each upload is multipart form data and smaller than the 2 MB limit given in RemoteSpec.
        Assert.All(uploads, upload => Assert.True(upload.Type!.StartsWith("multipart/form-data") && upload.Length < 2 * 1024 * 1024));
        Assert.Equal("3.000 63.204 128.000", string.Join(" ", result.Words.Select(w => w.Start.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture))));
        Assert.Equal(130, result.DurationSeconds, 2);
    }

    [Fact]
    public void WindowMapGivesEachChannelOnlyTheWordsOfItsOwnPieces()
    {
        // One joined run: FL's piece at 0-5 s, then FR's at 6-11 s, both from 10 s in the film.
        var map = new WindowMap([new(0, 5, 10, "FL"), new(6, 5, 10, "FR")], 11);
        var joined = new PhononResult
        {
            Segments = [new() { Start = 3, End = 8, Text = "left words right words" }],
            Words = [new() { Start = 3, End = 3.5, Text = "left" }, new() { Start = 4, End = 4.5, Text = "words" },
                new() { Start = 6.5, End = 7, Text = "right" }, new() { Start = 7.5, End = 8, Text = "words" }],
        };

        // FL's piece covers 0–5 s of the joined run and starts 10 s into the film. So the 3–8 s
        // segment is cut to 3–5 s, shifted by 10 to 13–15 s, and keeps only the words inside it,
        // "left" and "words".
        var left = map.MapBack(joined, "FL");

        var segment = Assert.Single(left.Segments);
        Assert.Equal((13.0, 15.0, "left words"), (segment.Start, segment.End, segment.Text));
        Assert.Equal(2, left.Words.Count);
    }

    [Theory]
    [InlineData("remote", PhononRuntimeMode.Auto, "remote:http://127.0.0.1:8000:m")]
    [InlineData("pair-phonon-2.5", PhononRuntimeMode.Auto, "phonon-2.5-en+gpu,phonon-2.5+gpu")]
    [InlineData("no-such-model", PhononRuntimeMode.Local, "phonon-2.5-en,phonon-2.5")]
    [InlineData("phonon-2", PhononRuntimeMode.Docker, "phonon-2+gpu")]
    [InlineData("whisper-small", PhononRuntimeMode.Auto, "whisper-small/q5_1")]
    [InlineData("parakeet-tdt-0.6b-v3", PhononRuntimeMode.Docker, "parakeet-tdt-0.6b-v3/int8")]
    public void PlanFollowsTheSpeechModelSetting(string speechModel, PhononRuntimeMode runtime, string passes)
    {
        var settings = AppSettings.CreateDefault();
        settings.SpeechModel = speechModel;
        settings.PhononRuntime = runtime;
        settings.SpeechVariants["whisper-small"] = "q5_1";
        settings.RemoteUrl = "http://127.0.0.1:8000/";
        settings.RemoteModel = "m";
        var plan = SpeechService.Plan(settings);
        // Each pass prints as its CacheKey, with +gpu when it uses the GPU, in plan order. The
        // pair under Auto gives the English model and then the multilingual one, both on the GPU.
        // An unknown id under Local falls back to the pair on the CPU. Whisper takes the q5_1
        // variant set above, and the remote key holds the URL without its trailing slash, followed
        // by the model name.
        Assert.Equal(passes, string.Join(",", plan.Passes.Select(pass => pass.CacheKey + (pass.UseGpu ? "+gpu" : ""))));
    }

    [Theory]
    [InlineData("whisper-base", "", "Whisper base isn't downloaded. Open Models to download it.")]
    [InlineData("remote", " ", "No server address is set. Open Models and set up Your own server.")]
    [InlineData("remote", "http://127.0.0.1:8000", null)]
    public void ProblemNamesWhatIsMissing(string speechModel, string remoteUrl, string? problem)
    {
        var settings = AppSettings.CreateDefault();
        settings.SpeechModel = speechModel;
        settings.RemoteUrl = remoteUrl;
        // Problem checks the plan's primary pass: a blank address counts as none set, and null
        // means nothing is missing.
        Assert.Equal(problem, Speech().Problem(SpeechService.Plan(settings).Primary, settings));
    }

    [Theory]
    [InlineData(0, null, null)]
    [InlineData(1, null, "bytes the release states")]
    [InlineData(0, "00", "SHA-256")]
    public async Task DownloaderChecksSizeAndSha256(int sizeOff, string? sha, string? refused)
    {
        var content = RandomNumberGenerator.GetBytes(300_000);
        using var server = new Server(_ => content);
        var target = Path.Combine(TestMedia.TempFolder(), "model.bin");
        // The stated size is off by sizeOff bytes, and the hash is either the content's real
        // SHA-256 or a value that does not match it.
        var download = Downloader.DownloadAsync(server.Url + "model.bin", target, content.Length + sizeOff,
            sha ?? Convert.ToHexStringLower(SHA256.HashData(content)), null, CancellationToken.None);
        if (refused is null)
        {
            await download;
            Assert.Equal(content, File.ReadAllBytes(target));
            return;
        }
        Assert.Contains(refused, (await Assert.ThrowsAsync<DownloadException>(() => download)).Message);
        // A refused download leaves no file at all in the target's folder.
        Assert.Empty(Directory.GetFiles(Path.GetDirectoryName(target)!));
    }

    [Fact]
    public async Task ModelManagerInstallsATarBz2PackWithTheEntriesItWants()
    {
        var archive = new MemoryStream();
        // IsStreamOwner false keeps archive open when the BZip2 stream is disposed. The using
        // blocks close the tar writer and then the BZip2 stream, which finishes the compressed
        // data before ToArray reads it.
        using (var bzip = new BZip2OutputStream(archive) { IsStreamOwner = false })
        using (var tar = new TarWriter(bzip))
            foreach (var (name, text) in new[] { ("pack/lib/a.dll", "A"), ("pack/lib/b.txt", "B"), ("pack/bin/c.dll", "C") })
                tar.WriteEntry(new PaxTarEntry(TarEntryType.RegularFile, name) { DataStream = new MemoryStream(Encoding.UTF8.GetBytes(text)) });
        var bytes = archive.ToArray();
        using var server = new Server(_ => bytes);
        // The folder is given with a backslash, engines\test-pack, and ends up under
        // SpeechPaths.Engines; only a.dll and c.dll are listed as wanted.
        var pack = new EnginePack("test-pack", PackKind.ParakeetGpu, "Test pack", "For the test", "engines\\test-pack", 0,
            [new PackSource(server.Url + "test-pack.tar.bz2", bytes.Length, Convert.ToHexStringLower(SHA256.HashData(bytes)),
                PackFormat.TarBz2, "", null, ["a.dll", "c.dll"], null)]);

        var models = new ModelManager(new SettingsService(), Runner);
        var job = models.DownloadPack(pack);
        await job.Completion;
        Assert.True(job.Succeeded, job.Error);
        Assert.True(models.IsInstalled(pack));
        Assert.Equal(Path.Combine(SpeechPaths.Engines, "test-pack"), pack.Folder);
        // Wanted entries are installed flat, with c.dll from pack/bin beside a.dll from pack/lib.
        // b.txt is left out, and cinemaguard-pack.json is written alongside them.
        Assert.Equal("a.dll c.dll cinemaguard-pack.json", string.Join(" ", Directory.GetFiles(pack.Folder).Select(Path.GetFileName).Order()));
        Assert.Equal("C", File.ReadAllText(Path.Combine(pack.Folder, "c.dll")));
    }

    /// <summary>An HTTP server on 127.0.0.1 that answers every request with <c>answer</c>'s bytes.</summary>
    private sealed class Server : IDisposable
    {
        private readonly HttpListener _listener = new();

        public Server(Func<HttpListenerRequest, byte[]> answer)
        {
            // Binding to port 0 and then stopping finds a free port for the HttpListener prefix,
            // which has to name a port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
            probe.Stop();
            _listener.Prefixes.Add(Url);
            _listener.Start();
            // Requests are answered one at a time on a background loop; once Dispose closes the
            // listener, GetContextAsync throws and the loop returns.
            _ = Task.Run(async () =>
            {
                while (true)
                {
                    HttpListenerContext context;
                    try { context = await _listener.GetContextAsync(); }
                    catch (Exception) { return; }
                    var body = answer(context.Request);
                    // The length is set before the body is written, so the response goes out with
                    // a Content-Length header.
                    context.Response.ContentLength64 = body.Length;
                    await context.Response.OutputStream.WriteAsync(body);
                    context.Response.Close();
                }
            });
        }

        public string Url { get; }

        public void Dispose() => _listener.Close();
    }
}
