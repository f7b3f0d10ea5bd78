using CinemaGuard.Core.Ffmpeg;
using CinemaGuard.Core.Intervals;
using CinemaGuard.Core.Media;
using CinemaGuard.Core.Pipeline;
using CinemaGuard.Core.Settings;
using CinemaGuard.Core.Tools;
using Xunit;

namespace CinemaGuard.Core.Tests;

/// <summary>Probing, stream choice, output names, codecs, folders and restoring (issue 3).</summary>
public class MediaTests
{
    private static readonly ProcessRunner Runner = new();

    private static async Task<MediaProbe> ProbeAsync(string path)
    {
        // ffprobe's stderr becomes the failure message, so a probe error shows its cause.
        var result = await Runner.RunAsync(new ProcessSpec(TestMedia.Ffprobe, FfmpegCommands.Probe(path)));
        Assert.True(result.Success, result.StdErr);
        return MediaProbeParser.Parse(result.StdOut, path);
    }

    private static MediaStreamInfo Audio(string codec, int channels = 2, string? layout = "stereo") =>
        new() { Index = 1, CodecType = "audio", CodecName = codec, Channels = channels, ChannelLayout = layout };

    [Fact]
    public async Task ParserReadsFfprobeAndSelectorPicksThePreferredLanguage()
    {
        var folder = TestMedia.TempFolder();
        var srt = Path.Combine(folder, "a.srt");
        File.WriteAllText(srt, "1\n00:00:00,100 --> 00:00:00,900\nHello\n");
        var film = Path.Combine(folder, "film.mkv");
        // Input 1 is mapped twice, so both audio tracks carry the same sine. Stream 0 is video, 1
        // is ac3 5.1(side), French and default, 2 is aac stereo, English and titled, and 3 is the
        // srt subtitle.
        TestMedia.Run("-f", "lavfi", "-i", "testsrc=d=1:s=64x48", "-f", "lavfi", "-i", "sine=d=1", "-i", srt,
            "-map", "0:v", "-map", "1:a", "-map", "1:a", "-map", "2:s", "-c:v", "mpeg4", "-c:a:0", "ac3", "-c:a:1", "aac", "-c:s", "srt",
            "-filter:a:0", "aformat=channel_layouts=5.1(side)", "-filter:a:1", "aformat=channel_layouts=stereo",
            "-metadata:s:a:0", "language=fre", "-metadata:s:a:1", "language=eng", "-metadata:s:a:1", "title=English",
            "-metadata:s:s:0", "language=eng", "-disposition:a:0", "default", "-disposition:a:1", "0", film);

        var probe = await ProbeAsync(film);

        Assert.InRange(probe.DurationSeconds, 0.9, 1.2);
        var video = Assert.Single(probe.VideoStreams);
        Assert.Equal(48, video.Height);
        Assert.Null(probe.CoverArt);
        Assert.Collection(probe.AudioStreams,
            surround => Assert.Equal((1, "ac3", 6, "5.1(side)", "fre", true), (surround.Index, surround.CodecName, surround.Channels, surround.ChannelLayout, surround.Language, surround.IsDefault)),
            stereo => Assert.Equal((2, 2, "stereo", "eng", "English", false), (stereo.Index, stereo.Channels, stereo.ChannelLayout, stereo.Language, stereo.Title, stereo.IsDefault)));
        var subtitle = Assert.Single(probe.SubtitleStreams);
        Assert.True(subtitle.IsTextSubtitle && !subtitle.IsBitmapSubtitle);
        // This is stream 3 in the file but subtitle number 1, since subtitle streams are counted
        // from 1.
        Assert.Equal((3, "subrip", 1), (subtitle.Index, subtitle.CodecName, probe.SubtitleNumber(subtitle)));

        // A language match outweighs the default flag.
        var chosen = StreamSelector.SelectAudio(probe, "en")!;
        // Index is the stream's place in the file; Ordinal is its place among the audio tracks,
        // counted from 0.
        Assert.Equal((2, 1), (chosen.Stream.Index, chosen.Ordinal));
        // No track is German, so the first track, which is also the default, is taken.
        Assert.Equal(0, StreamSelector.SelectAudio(probe, "de")!.Ordinal);
        Assert.Equal("eng, \"English\", aac stereo", chosen.Stream.Describe());
    }

    [Fact]
    public void ParserRules()
    {
        // The cover is a video stream flagged attached_pic. The tags are named LANGUAGE and Title
        // in other cases, and the format gives no duration.
        const string json = """
            {"streams":[
              {"index":0,"codec_type":"video","codec_name":"h264","height":720,"disposition":{"default":1}},
              {"index":1,"codec_type":"video","codec_name":"mjpeg","disposition":{"attached_pic":1}},
              {"index":2,"codec_type":"audio","codec_name":"ac3","channels":6,"start_time":"0.064000",
               "channel_layout":"unknown","tags":{"LANGUAGE":"und","Title":"Director"},"disposition":{"comment":1}},
              {"index":3,"codec_type":"audio","codec_name":"eac3","channels":6,"start_time":"0.021000","tags":{"language":"eng"}},
              {"index":4,"codec_type":"subtitle","codec_name":"hdmv_pgs_subtitle","disposition":{"forced":1,"hearing_impaired":1}}],
             "format":{"duration":"N/A","start_time":"0.021000"}}
            """;
        var probe = MediaProbeParser.Parse(json, "x.mkv");

        Assert.Equal(0, Assert.Single(probe.VideoStreams).Index);   // the cover is not the film
        Assert.Equal(1, probe.CoverArt!.Index);
        // A duration of N/A reads as 0.
        Assert.Equal(0, probe.DurationSeconds);
        var commentary = probe.AudioStreams[0];
        // "und" counts as no language, and tag names are matched whatever their case.
        Assert.Equal((null, "Director", true), (commentary.Language, commentary.Title, commentary.IsComment));
        Assert.Equal("unknown language, \"Director\", ac3 6-channel, commentary", commentary.Describe());
        var pgs = Assert.Single(probe.SubtitleStreams);
        Assert.True(pgs.IsBitmapSubtitle && !pgs.IsTextSubtitle && pgs.IsForced && pgs.IsHearingImpaired);

        // Commentary is passed over; the offset is where the track starts after the file.
        var audio = StreamSelector.SelectAudio(probe, "en")!;
        // This is ordinal 1, the eac3 track, because the commentary at ordinal 0 is passed over.
        Assert.Equal(1, audio.Ordinal);
        Assert.Equal(0, audio.OffsetSeconds, 6);
        // The offset is the track's start less the file's: 0.021 - 0.021 = 0 for the eac3 track,
        // 0.064 - 0.021 = 0.043 for the commentary when it is the only track.
        Assert.Equal(0.043, StreamSelector.SelectAudio(probe with { AudioStreams = [commentary] }, "en")!.OffsetSeconds, 6);

        Assert.Throws<InvalidDataException>(() => MediaProbeParser.Parse("not json", "x"));
        Assert.Throws<InvalidDataException>(() => MediaProbeParser.Parse("{\"format\":{}}", "x"));
    }

    [Theory]
    [InlineData("5.1(side)", "FL FR FC LFE SL SR", true)]
    [InlineData("stereo", "FL FR", false)]
    public void ChannelLayoutRules(string? layout, string? channels, bool splits)
    {
        Assert.Equal(channels, ChannelLayouts.ChannelsFor(layout) is { } list ? string.Join(" ", list) : null);
        Assert.Equal(splits, ChannelLayouts.CanSplitVocals(layout));
        // Front center is expected exactly when the layout's channels include FC.
        Assert.Equal(channels?.Contains("FC") == true, ChannelLayouts.HasFrontCenter(layout));
    }

    [Fact]
    public void OutputPathPolicyNamesSkipsAndKeepsTheExtension()
    {
        var folder = TestMedia.TempFolder();
        var input = Path.Combine(folder, "Heat (1995).mkv");
        var settings = new AppSettings { CustomAffix = "-clean", OutputContainer = OutputContainer.Mp4, SkipAlreadyProcessed = true };

        var decision = OutputPathPolicy.Decide(input, settings, Audio("aac"), []);
        Assert.False(decision.Skip);
        Assert.Null(decision.Error);
        // The affix goes before the extension, and the extension follows the chosen container.
        Assert.Equal(Path.Combine(folder, "Heat (1995)-clean.mp4"), decision.OutputPath);
        Assert.Equal("mp4", decision.Extension);
        Assert.Equal(".mp4", Path.GetExtension(decision.PartialPath));
        // The partial file keeps the extension, from which ffmpeg picks its muxer, yet it is not
        // the output's path.
        Assert.NotEqual(decision.OutputPath, decision.PartialPath);

        File.WriteAllText(decision.OutputPath, "done");
        Assert.True(OutputPathPolicy.Decide(input, settings, Audio("aac"), []).Skip);
        settings.SkipAlreadyProcessed = false;
        Assert.False(OutputPathPolicy.Decide(input, settings, Audio("aac"), []).Skip);
        // An output fed back in is skipped rather than censored twice.
        settings.SkipAlreadyProcessed = true;
        Assert.True(OutputPathPolicy.Decide(decision.OutputPath, settings, Audio("aac"), []).Skip);
    }

    [Theory]
    [InlineData("film.mkv", "truehd", null, "mkv")]     // MP4 cannot carry a copied TrueHD track
    [InlineData("Book.M4B", "aac", null, "m4b")]        // audio files keep their own kind
    public void OutputContainerRules(string name, string codec, string? other, string extension)
    {
        var settings = new AppSettings { OutputContainer = OutputContainer.Mp4 };
        List<MediaStreamInfo> others = other is null ? [] : [Audio(other) with { Index = 2 }];
        var decision = OutputPathPolicy.Decide(Path.Combine(TestMedia.TempFolder(), name), settings, Audio(codec), others);
        Assert.Equal(extension, decision.Extension);
        Assert.EndsWith("." + extension, decision.PartialPath);
    }

    [Theory]
    [InlineData("ac3", "5.1(side)", true, "mkv", "ac3")]        // the source codec is kept
    [InlineData("ac3", "5.1(side)", false, "mkv", "aac")]       // no forcing gives AAC
    [InlineData("truehd", "5.1(side)", true, "mp4", "aac")]     // a codec MP4 does not take gives AAC
    [InlineData("pcm_s24le", "stereo", false, ".wav", "pcm_s24le")]
    public void AudioCodecPolicyArgumentsWorkInFfmpeg(string codec, string layout, bool force, string target, string expected)
    {
        var stream = Audio(codec, layout: layout);
        // A target that starts with a dot is an audio file's extension; any other target names a
        // container.
        var plan = target.StartsWith('.')
            ? AudioCodecPolicy.PlanAudioFile(stream, target)
            : AudioCodecPolicy.Plan(stream, force, target == "mp4" ? OutputContainer.Mp4 : OutputContainer.Mkv);
        Assert.Equal(["-c:a:0", expected], plan.Arguments);

        var output = Path.Combine(TestMedia.TempFolder(), "out" + (target.StartsWith('.') ? target : "." + target));
        // ffmpeg really runs with the plan's arguments, so a codec the container refuses fails the
        // test.
        TestMedia.Run(["-f", "lavfi", "-i", "sine=d=0.3:sample_rate=48000", "-af", "aformat=channel_layouts=" + layout, .. plan.Arguments, output]);
        Assert.True(new FileInfo(output).Length > 0);
    }

    [Fact]
    public void MediaInFolderTakesVideosWithSubfoldersElseAudio()
    {
        var films = TestMedia.TempFolder();
        foreach (var name in new[] { "b.mkv", "a.MP4", "song.mp3", "notes.txt", Path.Combine("extras", "c.avi") })
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(films, name))!);
            File.WriteAllText(Path.Combine(films, name), "");
        }
        // Names come sorted with their case kept, and subfolders are included by default; song.mp3
        // is left out because the folder has videos.
        Assert.Equal(["a.MP4", "b.mkv", "c.avi"], FileTypes.MediaInFolder(films).Select(Path.GetFileName));
        Assert.Equal(["a.MP4", "b.mkv"], FileTypes.MediaInFolder(films, false).Select(Path.GetFileName));

        var book = TestMedia.TempFolder();
        File.WriteAllText(Path.Combine(book, "01.mp3"), "");
        File.WriteAllText(Path.Combine(book, "cover.jpg"), "");
        // A folder with no video gives its audio files; the cover image is not media.
        Assert.Equal(["01.mp3"], FileTypes.MediaInFolder(book).Select(Path.GetFileName));

        Assert.True(FileTypes.IsSupportedMedia(".MKV") && FileTypes.IsAudioFile("x.M4B") && !FileTypes.IsAudioFile("x.mkv"));
        Assert.True(FileTypes.IsSupportedSubtitle(".srt") && !FileTypes.IsSupportedMedia(".srt"));
    }

    [Theory]
    [InlineData(OutputContainer.Mkv)]
    [InlineData(OutputContainer.Mp4)]   // MP4 keeps the track name only as handler_name
    public async Task AudioRestorerBringsBackTheKeptOriginal(OutputContainer container)
    {
        var folder = TestMedia.TempFolder();
        var source = Path.Combine(folder, "source.mkv");
        TestMedia.Run("-f", "lavfi", "-i", "testsrc=d=2:s=64x48", "-f", "lavfi", "-i", "sine=d=2:sample_rate=48000",
            "-c:v", "mpeg4", "-c:a", "aac", "-ac", "2", source);
        var probe = await ProbeAsync(source);
        var script = Path.Combine(folder, "mute.txt");
        MuteFilterWriter.Write(script, 0, [new TimeRange(0.5, 1.5)]);
        var extension = container == OutputContainer.Mp4 ? ".mp4" : ".mkv";
        var censored = Path.Combine(folder, "film-censored" + extension);
        // KeepOriginalAudio stores the unmuted track as well, and that track is what the restorer
        // brings back.
        var encode = await Runner.RunAsync(new ProcessSpec(TestMedia.Ffmpeg, FfmpegCommands.Encode(new EncodeRequest
        {
            InputPath = source, OutputPath = censored, Probe = probe, Audio = StreamSelector.SelectAudio(probe, "en")!,
            Ranges = [new TimeRange(0.5, 1.5)], FilterScriptPath = script, KeepOriginalAudio = true, Container = container,
        })));
        Assert.True(encode.Success, encode.StdErr);

        var result = await AudioRestorer.RestoreAsync(Runner, TestMedia.Ffmpeg, TestMedia.Ffprobe, censored, "-censored");

        Assert.True(result.Ok, result.Message);
        var restored = Path.Combine(folder, "film" + extension);
        // The restored file takes the name without the affix, so film-censored.mkv becomes
        // film.mkv, and the censored file is gone.
        Assert.False(File.Exists(censored));
        var audio = Assert.Single((await ProbeAsync(restored)).AudioStreams);
        Assert.True(audio.IsDefault);
        // The muted stretch is heard again.
        var wav = Path.Combine(folder, "restored.wav");
        Assert.True((await Runner.RunAsync(new ProcessSpec(TestMedia.Ffmpeg, FfmpegCommands.ExtractAudio16k(restored, 0, DownmixMode.Plain, null, wav)))).Success);
        using var reader = new MonoWavReader(wav);
        // 0.8–1.2 s lies inside the muted 0.5–1.5 s, so a peak above 0.05 shows the sound is back.
        Assert.True(reader.Read(0.8, 1.2).Max() > 0.05);

        // A file that kept no original has nothing to restore.
        Assert.False((await AudioRestorer.RestoreAsync(Runner, TestMedia.Ffmpeg, TestMedia.Ffprobe, source, "-censored")).Ok);
    }

    [Fact]
    public void WavReaderAndDialogueLeakRules()
    {
        const int rate = 16000;
        var random = new Random(1);
        // Speech-like: noise whose loudness comes and goes four times a second.
        var speech = Enumerable.Range(0, rate).Select(i => (float)((random.NextDouble() - 0.5) * Math.Max(0, Math.Sin(i * 8 * Math.PI / rate)))).ToArray();
        var tone = Enumerable.Range(0, rate).Select(i => (float)(0.3 * Math.Sin(i * 2 * Math.PI * 440 / rate))).ToArray();
        // A copy at 0.3 times the level counts as carrying speech; a steady 440 Hz tone or silence
        // does not.
        Assert.True(DialogueLeak.CarriesSpeech(speech, speech.Select(s => s * 0.3f).ToArray(), rate));
        Assert.False(DialogueLeak.CarriesSpeech(speech, tone, rate));
        Assert.False(DialogueLeak.CarriesSpeech(speech, new float[rate], rate));

        var folder = TestMedia.TempFolder();
        var wav = Path.Combine(folder, "a.wav");
        TestMedia.Run("-f", "lavfi", "-i", "sine=d=1:sample_rate=16000", "-c:a", "pcm_s16le", wav);
        using (var reader = new MonoWavReader(wav))
        {
            // At 16000 samples a second, 0.25–0.75 s gives 8000 samples; 0.75–5 s is cut at the 1
            // s end, giving 4000; a start past the end gives none.
            Assert.Equal(8000, reader.Read(0.25, 0.75).Length);
            Assert.Equal(4000, reader.Read(0.75, 5).Length);
            Assert.Empty(reader.Read(2, 3));
        }
        var bad = Path.Combine(folder, "bad.wav");
        File.WriteAllText(bad, "RIFF....WAVEjunk");
        Assert.Throws<InvalidDataException>(() => new MonoWavReader(bad));
    }
}
