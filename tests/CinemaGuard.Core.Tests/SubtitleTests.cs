/*
 * Tests the subtitle side of the program. They cover reading SRT, WebVTT and ASS into one cue
 * model, rejecting malformed files, and finding filtered words in cues. They also cover writing
 * masked and full subtitle copies, sparing words the user unticked, placing cue words against
 * transcribed speech, choosing a scan's subtitle source, and keying saved transcripts to their
 * source. Cues flow from SubtitleReader into HitCollector, then on to WordOccurrences,
 * SubtitleConfirmation or CensoredSubtitleWriter. The constructor points the log and the type-wide
 * MediaItem.CacheRoot at a fresh temporary folder, so each test writes into a folder of its own.
 */
using System.Globalization;
using CinemaGuard.Core.Intervals;
using CinemaGuard.Core.Logging;
using CinemaGuard.Core.Phonon;
using CinemaGuard.Core.Pipeline;
using CinemaGuard.Core.Settings;
using CinemaGuard.Core.Speech;
using CinemaGuard.Core.Subtitles;
using CinemaGuard.Core.Tools;
using Xunit;

namespace CinemaGuard.Core.Tests;

public class SubtitleTests
{
    /// <summary>
    /// xUnit builds a new instance for every test, so every test gets a separate folder.
    /// </summary>
    private readonly string _temp = TestMedia.TempFolder();

    public SubtitleTests()
    {
        Log.Init(Path.Combine(_temp, "logs"));
        // CacheRoot is set through the type, so each constructor run repoints it at the newest
        // test's folder.
        MediaItem.CacheRoot = Path.Combine(_temp, "cache");
    }

    private string Write(string name, string text)
    {
        var path = Path.Combine(_temp, name);
        File.WriteAllText(path, text);
        return path;
    }

    /// <summary>SRT text for cues given as (start s, end s, text).</summary>
    private static string Srt(params (double Start, double End, string Text)[] cues) =>
        string.Concat(cues.Select((cue, i) => string.Create(CultureInfo.InvariantCulture,
            $"{i + 1}\n{SrtWriter.FormatTime(TimeSpan.FromSeconds(cue.Start))} --> {SrtWriter.FormatTime(TimeSpan.FromSeconds(cue.End))}\n{cue.Text}\n\n")));

    /// <summary>
    /// Empties WordsFull so only the given single words are filtered; a test that needs a phrase
    /// sets WordsFull afterwards.
    /// </summary>
    private static AppSettings Words(params string[] single)
    {
        var settings = AppSettings.CreateDefault();
        settings.WordsFull = [];
        settings.WordsSingle = [.. single];
        return settings;
    }

    [Fact]
    public void SrtVttAndAssFilesReadToTheSameCues()
    {
        // The SRT has a byte-order mark, CRLF line ends and trailing text after its second timing.
        // The VTT has a NOTE block, a cue identifier and a cue setting. The ASS lists its events
        // out of order, with a Comment line, override tags and \N. All three must read to the same
        // two cues.
        var srt = Write("a.srt", "\uFEFF1\r\n00:00:01,500 --> 00:00:03,000\r\nWell, damn\r\nit all.\r\n\r\n2\r\n01:02:03,040 --> 01:02:04,000 X1:10\r\nBye & go.\r\n");
        var vtt = Write("a.vtt", "WEBVTT\n\nNOTE made by hand\n\n00:01.500 --> 00:03.000 align:start\nWell, damn\nit all.\n\ncue-2\n01:02:03.040 --> 01:02:04.000\nBye &amp; go.\n");
        var ass = Write("a.ass", "[Script Info]\nScriptType: v4.00+\n\n[Events]\nFormat: Layer, Start, End, Style, Name, MarginL, MarginR, MarginV, Effect, Text\n"
            + "Dialogue: 0,1:02:03.04,1:02:04.00,Default,,0,0,0,,Bye & go.\nComment: 0,0:00:00.00,0:00:05.00,Default,,0,0,0,,not shown\n"
            + "Dialogue: 0,0:00:01.50,0:00:03.00,Default,,0,0,0,,{\\i1}Well, damn{\\i0}\\Nit all.\n");

        var documents = new[] { srt, vtt, ass }.Select(SubtitleReader.ReadFile).ToList();
        Assert.Equal([SubtitleFormat.Srt, SubtitleFormat.Vtt, SubtitleFormat.Ass], documents.Select(d => d.Format));
        // 01:02:03.040 is 3600 + 120 + 3 + 0.04 = 3723.04 s. The ASS tags are dropped, \N becomes
        // a newline, &amp; becomes &, the Comment event is skipped, and cues come out in start
        // order.
        var expected = new[] { (1.5, 3.0, "Well, damn\nit all."), (3723.04, 3724.0, "Bye & go.") };
        foreach (var document in documents)
            Assert.Equal(expected, document.Cues.Select(c => (c.StartSeconds, c.EndSeconds, c.Text)));
    }

    /// <summary>
    /// A non-digit inside a timing, text with no cue at all, and a Dialogue with too few fields
    /// must each throw rather than yield an empty document.
    /// </summary>
    [Theory]
    [InlineData("x.srt", "1\n00:00:01,000 --> 00:0x:02,000\nHi\n")]
    [InlineData("x.srt", "only words, no cue\n")]
    [InlineData("x.ass", "[Events]\nFormat: Layer, Start, End, Text\nDialogue: 0,0:00:01.00\n")]
    public void AFileThatIsNotSubtitlesThrows(string name, string text) =>
        Assert.Throws<InvalidDataException>(() => SubtitleReader.ReadFile(Write(name, text)));

    [Fact]
    public void FilteredWordsInCuesAreMaskedInTheCensoredSubtitlesWithTheFullOnesBeside()
    {
        var settings = Words("DAMN");
        settings.WordsFull = ["HELL NO"];
        settings.CensorCharacter = "#";
        settings.CustomAffix = "-clean";
        // The first cue hides the word inside an italic tag. The second has the phrase split by
        // punctuation, plus Damnation, which contains DAMN but must not match.
        var cues = SubtitleReader.ReadFile(Write("Movie.srt", Srt((1, 3, "Well, <i>damn</i> it."), (5, 7, "Hell, no!\nDamnation.")))).Cues;

        var hits = HitCollector.Collect(HitCollectorOptions.From(settings), 10, 0, null, null, cues, null, false);
        // Exactly one DAMN and one HELL NO hit are expected, so Damnation adds nothing.
        Assert.Equal(["DAMN", "HELL NO"], hits.Hits.Select(hit => hit.Label).Order());

        // Given a base path with no extension, Dual writes both copies: the affix goes after the
        // name, and the uncensored one also gets .full.
        var written = CensoredSubtitleWriter.Write(cues, Path.Combine(_temp, "Movie"), settings, SubtitleOutputType.Dual, null);
        Assert.Equal((Path.Combine(_temp, "Movie-clean.full.srt"), Path.Combine(_temp, "Movie-clean.srt")), (written.FullPath, written.CensoredPath));
        // Masking keeps tags, punctuation and line breaks and swaps each letter: damn becomes
        // ####, Hell becomes #### and no becomes ##.
        Assert.Equal(["Well, <i>####</i> it.", "####, ##!\nDamnation."], SubtitleReader.ReadFile(written.CensoredPath!).Cues.Select(cue => cue.Text));
        Assert.Equal(cues.Select(cue => cue.Text), SubtitleReader.ReadFile(written.FullPath!).Cues.Select(cue => cue.Text));
        // With output type None, nothing is written and both paths come back null.
        Assert.Equal(new CensoredSubtitleWriter.Written(null, null), CensoredSubtitleWriter.Write(cues, Path.Combine(_temp, "Other"), settings, SubtitleOutputType.None, null));
    }

    [Fact]
    public void AWordUntickedInTheReviewIsNeitherMutedNorMasked()
    {
        var settings = Words("DAMN");
        var cues = SubtitleReader.ReadFile(Write("b.srt", Srt((1, 3, "Damn."), (6, 8, "Oh damn it.")))).Cues;
        var hits = HitCollector.Collect(HitCollectorOptions.From(settings), 10, 0, null, null, cues, null, false);
        var occurrences = WordOccurrences.Group(hits.Hits);
        WordOccurrences.Describe(occurrences, null, cues, SyncFit.Identity);
        // Describe fills each occurrence with the text of the cue it was found in, one occurrence
        // per cue here.
        Assert.Equal(["Damn.", "Oh damn it."], occurrences.Select(occurrence => occurrence.SubtitleText));

        // Unticks the 1–3 s occurrence only.
        occurrences[0].Mute = false;
        var left = WordOccurrences.LeaveIn(hits, occurrences, 10, 0);
        // Only the 6–8 s damn is still covered, so the single range left must start after 5 s.
        Assert.True(left.Ranges.Single().Start > 5);
        // An occurrence counts as left in even for a hit from the English source at the same
        // place.
        Assert.True(WordOccurrences.IsLeftIn(hits.Hits[0] with { Source = HitSource.English }, [occurrences[0]]));

        // SparedInCues turns the unticked occurrence into cue positions the writer leaves
        // unmasked. The default mask character is evidently *.
        var written = CensoredSubtitleWriter.Write(cues, Path.Combine(_temp, "b"), settings, SubtitleOutputType.Censored,
            WordOccurrences.SparedInCues(occurrences, cues, SyncFit.Identity));
        Assert.Null(written.FullPath);
        Assert.Equal(["Damn.", "Oh **** it."], SubtitleReader.ReadFile(written.CensoredPath!).Cues.Select(cue => cue.Text));
    }

    [Fact]
    public void TheAlignerAndTheCollectorReadTheSameCharactersOfACue()
    {
        // Tags and the line break come out of both texts alike, so the word the subtitles have and
        // the model misheard is placed between the words heard around it, not by its place in the line.
        var cue = new Cue { Start = TimeSpan.FromSeconds(0), End = TimeSpan.FromSeconds(2), Text = "<i>Oh</i> well, you\r\n{\\an8}damn  fool, we are going home" };
        // With singleLine, both tags go, the CRLF break becomes a space and the double space
        // collapses.
        Assert.Equal("Oh well, you damn fool, we are going home", SubtitleFormatter.FormatCue(cue.Text, singleLine: true));

        var said = "oh well you dam fool we are going home".Split(' ');
        // The model's words start at 10 s and step by 0.5 s, each lasting 0.4 s, so you is
        // 11.0–11.4 and dam is 11.5–11.9.
        var english = new PhononResult { Words = [.. said.Select((word, i) => new PhononWord { Start = 10 + i * 0.5, End = 10.4 + i * 0.5, Text = word })] };
        var hits = HitCollector.Collect(HitCollectorOptions.From(Words("DAMN")), 20, 0, english, null, [cue], null, true);
        var placed = Assert.Single(hits.Hits, hit => hit.Source == HitSource.Subtitle);
        // The cue itself spans 0–2 s, so placing the word by the cue's own timing would fall far
        // outside 10.8–11.5. Only placement among the heard words passes.
        Assert.InRange(placed.Start, 10.8, 11.5);
    }

    [Fact]
    public void SubtitleChecksWeighTheModelsHitsAndCountWhatTheyHeard()
    {
        var options = HitCollectorOptions.From(Words("DAMN"));
        var cues = new[] { new Cue { Start = TimeSpan.FromSeconds(4), End = TimeSpan.FromSeconds(6), Text = "Hello there." } };
        Hit english = new(4.9, 5.3, "DAMN", HitSource.English, false), subtitle = english with { Source = HitSource.Subtitle };
        var dropped = new List<SubtitleConfirmation.Dropped>();
        // Given two hits with equal times and label, only the subtitle one is returned; the
        // English one is recorded in the dropped list with its hit.
        Assert.Equal([subtitle], SubtitleConfirmation.MatchLineCounts([english, subtitle], cues, options, 1.0, dropped));
        Assert.Equal(english, dropped.Single().Hit);

        // The model heard the subtitles' one word, so it counts as heard.
        cues[0].Text = "Oh damn.";
        var heard = HitCollector.Collect(options, 10, 0, new PhononResult { Words = [new() { Start = 5.2, End = 5.5, Text = "damn" }] }, null, cues, null, false);
        // Both counts are 1: the cue's single DAMN, and the model's damn at 5.2–5.5 s inside the
        // 4–6 s cue.
        Assert.Equal((1, 1), GuidedSpeech.Coverage(heard, cues, options));
    }

    [Fact]
    public async Task SubtitlesComeFromTheSelectedFileThenAPickedTrackThenTheSidecarThenTheVideosOwnTrack()
    {
        var folder = TestMedia.TempFolder();
        var video = Path.Combine(folder, "Film.mkv");
        // Builds a 5 s MKV whose streams are video 0, audio 1 and an English SRT track 2.
        TestMedia.Run("-f", "lavfi", "-i", "testsrc=size=64x48:rate=5:duration=5", "-f", "lavfi", "-i", "sine=d=5", "-i", Write("track.srt", Srt((1, 3, "Track damn."))),
            "-map", "0", "-map", "1", "-map", "2", "-c:v", "mpeg4", "-c:a", "aac", "-c:s", "srt", "-metadata:s:s:0", "language=eng", video);
        var sidecar = Path.ChangeExtension(video, ".srt");
        File.WriteAllText(sidecar, Srt((1, 3, "Sidecar damn.")));
        var selected = Write("selected.srt", Srt((1, 3, "Selected damn.")));

        var settings = Words("DAMN");
        (settings.FfmpegPath, settings.FfprobePath) = (TestMedia.Ffmpeg, TestMedia.Ffprobe);
        settings.SkipMediaNoSwearing = false;
        var runner = new ProcessRunner();
        var locator = new ToolLocator(runner);
        var pipeline = new CensorPipeline(runner, locator, new SpeechService(new ModelManager(new SettingsService(), runner), new PhononService(runner, locator), locator));
        var item = new MediaItem(video) { GenerateSubtitles = false, CustomSubtitlePath = selected };
        // Returns the source label and the first cue's text together, so one assertion checks
        // both.
        async Task<string> Scan()
        {
            await pipeline.RunAsync(item, settings, true, CancellationToken.None);
            Assert.True(item.Status == MediaStatus.Scanned, item.Message);
            return item.SubtitleSource + ": " + item.Scan!.SubtitleCues[0].Text;
        }

        // The selected file wins over both the sidecar and the embedded track.
        Assert.Equal("Selected file: Selected damn.", await Scan());
        // A selected file that does not read is passed over.
        File.WriteAllText(selected, "not subtitles");
        Assert.Equal("Subtitle file: Sidecar damn.", await Scan());
        // The index counts all streams, so the subtitle track is 2, yet it is reported as Embedded
        // #1.
        item.SubtitleStreamIndex = 2;
        Assert.Equal("Embedded #1: Track damn.", await Scan());
        Assert.Contains("(the one you chose)", item.SubtitleDetail);
        item.SubtitleStreamIndex = null;
        File.Delete(sidecar);
        // With no sidecar and no picked track, the video's own track is used; the selected file is
        // still unreadable.
        Assert.Equal("Embedded #1: Track damn.", await Scan());

        // Tracks are used only with Extract subtitles ticked.
        item.ExtractSubtitles = false;
        await pipeline.RunAsync(item, settings, true, CancellationToken.None);
        // Nothing is left to use, since the selected file fails, the sidecar is gone, tracks are
        // off and GenerateSubtitles is false. So the scan fails with source None.
        Assert.Equal((MediaStatus.Failed, "None"), (item.Status, item.SubtitleSource));
    }

    [Fact]
    public void ASavedTranscriptComesBackForItsOwnSourceOnly()
    {
        var media = Write("film.mkv", "not really a film");
        var path = Path.Combine(_temp, "cache", "t.json");
        // The source pairs the media file with a model name, a number and a downmix mode. A change
        // in any of these must miss the cache.
        var source = TranscriptSource.ForFile(media, "phonon-2.5-en", 0, DownmixMode.Plain);
        TranscriptCache.Save(path, source, new PhononResult { Words = [new() { Start = 1, End = 1.4, Text = "damn" }] });

        Assert.Equal("damn", TranscriptCache.Load(path, source, false)?.Words.Single().Text);
        // A different model name misses even when legacy files are allowed.
        Assert.Null(TranscriptCache.Load(path, TranscriptSource.ForFile(media, "phonon-2.5", 0, DownmixMode.Plain), true));
        Assert.Null(TranscriptCache.Load(path, TranscriptSource.ForFile(media, "phonon-2.5-en", 1, DownmixMode.Plain), false));
        // Appending bytes changes the file, so the saved source no longer matches it.
        File.AppendAllText(media, " but edited");
        Assert.Null(TranscriptCache.Load(path, TranscriptSource.ForFile(media, "phonon-2.5-en", 0, DownmixMode.Plain), false));

        // A bare transcript from before sources were kept is taken only as a legacy file.
        File.WriteAllText(path, "{\"words\":[{\"start\":1,\"end\":2,\"text\":\"hi\"}]}");
        Assert.Null(TranscriptCache.Load(path, source, false));
        Assert.Equal("hi", TranscriptCache.Load(path, source, true)?.Words.Single().Text);
        // Malformed JSON and a missing file both return null rather than throw.
        File.WriteAllText(path, "{ not json");
        Assert.Null(TranscriptCache.Load(path, source, true));
        Assert.Null(TranscriptCache.Load(Path.Combine(_temp, "missing.json"), source, true));
    }
}
