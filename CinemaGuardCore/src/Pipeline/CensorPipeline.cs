/*
 * Takes one media file from input to censored output and reports every change through ItemChanged.
 * RunAsync resets the item and takes one of two routes. A full run or a scan goes through
 * ExecuteAsync, which calls FindWordsAsync and then either holds the result for review (HoldScan)
 * or censors it (CensorAsync). A run resumed from a held scan goes straight to CensorAsync.
 * FindWordsAsync probes the file with FFprobe, picks the audio track and output path, gathers
 * subtitles and transcripts (a whole-film pass or one guided by the subtitles), and collects the
 * timed hits. CensorAsync writes the subtitle files, mutes either the whole track or only the
 * dialogue channels, encodes to a partial path, validates it and moves it into place. A single
 * FileProgress carries named steps, planned with RunHistory estimates, through both phases.
 */
using CinemaGuard.Core.Ffmpeg;
using CinemaGuard.Core.Intervals;
using CinemaGuard.Core.Logging;
using CinemaGuard.Core.Media;
using CinemaGuard.Core.Models;
using CinemaGuard.Core.Phonon;
using CinemaGuard.Core.Settings;
using CinemaGuard.Core.Sources;
using CinemaGuard.Core.Speech;
using CinemaGuard.Core.Subtitles;
using CinemaGuard.Core.Tools;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace CinemaGuard.Core.Pipeline;

/// <summary>Turns one file into a censored one: probe, transcribe, mute, encode, verify.</summary>
public sealed partial class CensorPipeline
{
    /// <summary>
    /// Runs every external process here: FFprobe, FFmpeg, the subtitle extractor and the output
    /// validator.
    /// </summary>
    private readonly IProcessRunner _runner;
    /// <summary>
    /// Finds FFmpeg and FFprobe anew on each pass through ResolveToolsAsync, so a change of tool
    /// path in the settings takes effect on the next run.
    /// </summary>
    private readonly ToolLocator _locator;
    /// <summary>
    /// Runs the speech passes, and also reports each pass's device name and any problem that blocks
    /// a pass.
    /// </summary>
    private readonly SpeechService _speech;
    /// <summary>
    /// Built in the constructor from the same runner, so forced-subtitle extraction goes through
    /// the same IProcessRunner as every other process.
    /// </summary>
    private readonly EmbeddedSubtitleExtractor _extractor;

    /// <summary>
    /// Step keys under which FileProgress plans, reports, completes and drops each stage;
    /// per-channel steps use ChannelStep's "channel:" prefix instead. The key used to plan a step
    /// must be the one used to report and complete it.
    /// </summary>
    private const string AudioStep = "audio";
    private const string PrimaryPassStep = "transcribe";
    private const string SecondPassStep = "transcribe-multilingual";
    private const string EncodeStep = "encode";
    private const string CheckStep = "check";
    private const string ChannelsAudioStep = "channels-audio";
    private const string ChannelsStep = "channels";

    public CensorPipeline(IProcessRunner runner, ToolLocator locator, SpeechService speech)
    {
        _runner = runner;
        _locator = locator;
        _speech = speech;
        // The extractor gets the injected runner rather than one of its own.
        _extractor = new EmbeddedSubtitleExtractor(_runner);
    }

    /// <summary>The one place a file's state changes are announced.</summary>
    public event Action<MediaItem>? ItemChanged;

    /// <summary>
    /// Full run: scanOnly is false, so a scan already held on the item is censored rather than
    /// repeated.
    /// </summary>
    public Task RunAsync(MediaItem item, AppSettings settings, CancellationToken cancellationToken)
    {
        return RunAsync(item, settings, false, cancellationToken);
    }

    /// <summary>
    /// One file from hitting Play to its output file.
    /// </summary>
    /// <param name="scanOnly">Stop once finding the filtered words, so the user can review them before any censoring.</param>
    public async Task RunAsync(MediaItem item, AppSettings settings, bool scanOnly, CancellationToken cancellationToken)
    {
        // A held scan is reused only on a full run. A scan-only run clears any earlier scan, so
        // the words are searched for afresh.
        var scan = scanOnly ? null : item.Scan;
        if (scanOnly)
        {
            item.Scan = null;
        }
        item.Status = MediaStatus.Running;
        item.Progress = 0;
        item.Message = null;
        item.OutputPath = null;
        // When resuming from a held scan, FallbackNote is kept, so a CPU-fallback note from the
        // scan's transcription still reaches the final message built in CensorAsync.
        if (scan is null)
        {
            item.FallbackNote = null;
        }
        item.StartedAt = DateTimeOffset.Now;
        item.FinishedAt = null;
        item.MoveLegacyFiles();
        item.TouchCache();
        try
        {
            // Resuming from a held scan passes no FileProgress. CensorAsync then re-checks the
            // input and the free space, re-resolves the tools and plans its own steps.
            if (scan is not null)
            {
                await CensorAsync(item, settings, scan, null, cancellationToken);
                return;
            }
            await ExecuteAsync(item, settings, scanOnly, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            // Cancellation from any stage arrives here. This includes the
            // OperationCanceledException thrown whenever a process result reports Cancelled, so
            // such runs end as Cancelled rather than Failed.
            item.Status = MediaStatus.Cancelled;
            item.StatusText = "Cancelled";
            item.Message = "Cancelled";
            Log.Info(Path.GetFileName(item.InputPath) + ": cancelled");
        }
        catch (PipelineException pipe)
        {
            // PipelineException carries a message meant for the user, so only that message is
            // stored and logged, without a stack trace.
            Fail(item, pipe.Message);
        }
        catch (Exception ex)
        {
            // Any other exception is stored as a plain failure, and the full exception is logged
            // against the input path.
            Fail(item, ex.Message);
            Log.Error("Unexpected failure on " + item.InputPath, ex);
        }
        finally
        {
            // The transcript cache is removed after every outcome unless KeepTranscripts is on or
            // the file stopped at Scanned. A scanned file therefore keeps its cache until a later
            // run ends in another status.
            if (!settings.KeepTranscripts && item.Status != MediaStatus.Scanned)
            {
                item.DeleteCache();
            }
            // Whatever the outcome, FinishedAt is set and listeners are told once more, so the
            // last event always carries the final status.
            item.FinishedAt = DateTimeOffset.Now;
            Raise(item);
        }
    }

    private async Task ExecuteAsync(MediaItem item, AppSettings settings, bool scanOnly, CancellationToken cancellationToken)
    {
        // One FileProgress covers both finding and censoring, so the expected time and the
        // percentage span the whole run.
        var fileProgress = new FileProgress();
        // planCensoring is the opposite of scanOnly: the encode, check and channel steps enter the
        // plan only when censoring follows in the same run.
        var scan = await FindWordsAsync(item, settings, fileProgress, !scanOnly, cancellationToken);
        if (scan is null)
        {
            return;  // skipped: already processed, or no filtered words
        }
        if (scanOnly)
        {
            // Scan-only runs stop here with the result held on the item for review.
            HoldScan(item, scan);
            return;
        }
        await CensorAsync(item, settings, scan, fileProgress, cancellationToken);
    }

    /// <summary>
    /// Everything before the review: the file's streams, where the filtered words are
    /// in it, and whether the output name is already taken. Null when the file is skipped.
    /// </summary>
    private async Task<ScanResult?> FindWordsAsync(MediaItem item, AppSettings settings, FileProgress fileProgress, bool planCensoring, CancellationToken cancellationToken)
    {
        // Times the finding phase. The elapsed time is saved in ScanResult.Elapsed and later added
        // to the censoring time when a whole-file duration is recorded.
        var clock = Stopwatch.StartNew();
        SetStatus(item, "Checking the file");
        if (!File.Exists(item.InputPath))
        {
            throw new PipelineException("The input file no longer exists.");
        }
        if (!FileTypes.IsSupportedMedia(Path.GetExtension(item.InputPath)))
        {
            throw new PipelineException("Unsupported file type '" + Path.GetExtension(item.InputPath) + "'.");
        }
        var audioOnly = FileTypes.IsAudioFile(item.InputPath);
        // Opening the file here turns a locked or unreadable input into a readable
        // PipelineException before any tool is looked for.
        EnsureReadable(item.InputPath);
        // The tools are resolved only after the cheap file checks, so a missing input is reported
        // before any tool problem.
        var (ffmpeg, ffprobe) = await ResolveToolsAsync(settings, cancellationToken);

        SetStatus(item, "Reading media information");
        // The probe run has no line callbacks. Only its complete standard output is parsed.
        var probeRun = await _runner.RunAsync(new ProcessSpec(ffprobe, FfmpegCommands.Probe(item.InputPath)), null, null, cancellationToken);
        // A cancelled process is turned into OperationCanceledException, so RunAsync records
        // Cancelled.
        if (probeRun.Cancelled)
        {
            throw new OperationCanceledException(cancellationToken);
        }
        // Empty output counts as a failure even when the exit reports success. The message ends
        // with the tail of FFprobe's standard error.
        if (!probeRun.Success || string.IsNullOrWhiteSpace(probeRun.StdOut))
        {
            throw new PipelineException("FFprobe could not read the file: " + Tail(probeRun.StdErr));
        }
        var probe = MediaProbeParser.Parse(probeRun.StdOut, item.InputPath);
        item.Probe = probe;
        // SelectAudio weighs the preferred language. A null result means no usable audio stream,
        // and the file fails here.
        var audio = StreamSelector.SelectAudio(probe, settings.PreferredLanguage) ?? throw new PipelineException("The file has no audio track.");
        item.Audio = audio;

        // Other audio tracks are kept only for video files with KeepOtherAudioTracks on. The same
        // list feeds the output decision and, in CensorAsync, the encode request.
        var otherAudio = !audioOnly && settings.KeepOtherAudioTracks
            ? probe.AudioStreams.Where(stream => stream.Index != audio.Stream.Index).ToList()
            : new List<MediaStreamInfo>();
        // The output is decided before any subtitle or speech work, so a file that is to be
        // skipped costs only a probe. Skip takes precedence over Error.
        var output = OutputPathPolicy.Decide(item.InputPath, settings, audio.Stream, otherAudio);
        if (output.Skip)
        {
            Skip(item, output.SkipReason ?? "already processed");
            return null;
        }
        if (output.Error is not null)
        {
            throw new PipelineException(output.Error);
        }
        // The free-space check uses the probed duration and the vocals-only setting, so it can
        // only run after probing.
        CheckSpace(item, probe, settings);

        // StepFeatures describes this file (duration, size and other traits) for RunHistory to
        // estimate and record step times.
        var features = StepFeatures.ForMedia(item.InputPath, probe, audio);
        if (planCensoring)
        {
            PlanCensoring(fileProgress, settings, audio, features);
        }
        // Publishes the planned total, so an expected time shows before any long step starts.
        ShowExpected(item, fileProgress);

        // The work folder lives until this method returns. It holds the extracted audio and any
        // extracted subtitles, kept afterwards if KeepWorkFiles is on.
        using var work = WorkFolder.Create(settings.KeepWorkFiles);
        SetStatus(item, "Looking for subtitles");
        var loaded = await LoadSubtitlesAsync(item, probe, settings, ffmpeg, work, cancellationToken);
        List<Cue>? subtitleCues = loaded.Cues;
        item.SubtitleSource = loaded.Source;
        item.SubtitleDetail = loaded.Detail;
        // RunDetails starts empty on each search. CensorAsync later replaces only its own "Left
        // in:" and "Audio:" lines.
        item.RunDetails = new List<string>();

        PhononResult? english = null;
        PhononResult? multilingual = null;
        GuidedPass? guided = null;
        // With Generate subtitles off, no speech model runs. Only transcripts already cached for
        // these settings, or the older legacy caches, are used.
        if (item.GenerateSubtitles)
        {
            // Null means a whole-film pass. A non-null but empty list still means a guided run in
            // which nothing needs transcribing.
            var windows = WantsGuidedPass(item, settings, audio, probe, subtitleCues);
            if (windows is not null)
            {
                // TranscribeGuidedAsync either returns a GuidedPass or throws, so guided ends up
                // null exactly when windows was null.
                guided = await TranscribeGuidedAsync(item, settings, audio, windows, ffmpeg, work, fileProgress, features, cancellationToken);
            }
            if (guided is not null)
            {
                english = guided.Transcript;
            }
            else
            {
                (english, multilingual) = await TranscribeAsync(item, settings, probe, audio, ffmpeg, work, fileProgress, features, cancellationToken);
            }
        }
        else
        {
            (english, multilingual) = LoadCachedTranscripts(item, settings, audio);
        }

        // A legacy one-word subtitle file is read only when no transcript exists. It then stands
        // in as a word-timed source.
        List<Cue>? legacyOneWord = null;
        if (english is null && File.Exists(item.OneWordPath))
        {
            // An unreadable file yields null after TryReadSubtitleFile logs it, so the fallback
            // chain simply moves on.
            legacyOneWord = TryReadSubtitleFile(item.OneWordPath);
            if (legacyOneWord is not null && item.SubtitleSource == "None")
            {
                item.SubtitleSource = "One-word subtitles";
            }
        }
        // Previously generated subtitles are the last resort. They enter as subtitle cues, not as
        // a transcript, so hit collection treats them like any subtitle file.
        if (english is null && legacyOneWord is null && subtitleCues is null && File.Exists(item.GeneratedPath))
        {
            subtitleCues = TryReadSubtitleFile(item.GeneratedPath);
            if (subtitleCues is not null)
            {
                item.SubtitleSource = "Generated";
            }
        }
        // At least one of the four sources must exist. The advice points to Extract subtitles only
        // when that box is off and the probe found a text subtitle track.
        if (english is null && multilingual is null && subtitleCues is null && legacyOneWord is null)
        {
            throw new PipelineException(item.ExtractSubtitles || !HasTextSubtitleTrack(probe)
                ? "There are no subtitles and no transcript to work from. Tick Generate subtitles for this file, or add a subtitle file."
                : "There are no subtitles and no transcript to work from. Tick Extract subtitles (the video has a subtitle track) or Generate subtitles, or add a subtitle file.");
        }

        // The cues written to the output subtitle files are chosen in order: loaded subtitles;
        // then the cached generated file; then cues built from the transcript at MaxCps; then the
        // legacy one-word cues. For example, with no subtitle file and a fresh non-empty
        // transcript whose generated file is missing, CueBuilder builds them here.
        var outputCues = subtitleCues;
        if (outputCues is null && english is not null)
        {
            if (File.Exists(item.GeneratedPath))
            {
                outputCues = TryReadSubtitleFile(item.GeneratedPath);
            }
            if (outputCues is null && !english.IsEmpty)
            {
                // An empty transcript builds no cues, so outputCues may stay null and fall through
                // to the legacy cues.
                outputCues = CueBuilder.Build(english, settings.MaxCps);
            }
            if (outputCues is not null && item.SubtitleSource == "None")
            {
                item.SubtitleSource = "Generated";
            }
        }
        outputCues ??= legacyOneWord;

        SetStatus(item, "Finding filtered words");
        // Built once and shared by Collect, the coverage check and the later guided windows.
        var options = HitCollectorOptions.From(settings);
        // A local function, so the same long argument list can run again after a whole-film
        // transcription. It captures the variables rather than their values, so a second call sees
        // the new english, multilingual and guided values.
        HitSet Collect() => HitCollector.Collect(options, probe.DurationSeconds, audio.OffsetSeconds, english, multilingual, subtitleCues, legacyOneWord,
            settings.AlignSubtitleFiles, guided is not null, settings.TrustSubtitlesOnScreen, GuidedSpeech.PadSeconds(settings), settings.MatchSubtitleWordCounts);

        var hits = Collect();
        string? outOfStep = null;
        // The coverage check runs only when the guided pass actually heard windows. An empty
        // window list skips it.
        if (guided is not null && guided.Windows.Count > 0)
        {
            var (heard, total) = GuidedSpeech.Coverage(hits, subtitleCues, options);
            Log.Info($"{item.Stem}: the guided pass heard {heard} of the subtitles' {total} single words.");
            // Subtitles out of step with the audio lead to a full transcription. The hits are then
            // collected again without the guided flag, and a run detail explains why.
            if (GuidedSpeech.LooksOutOfSync(heard, total))
            {
                Log.Warn($"{item.Stem}: the speech model heard only {heard} of the subtitles' {total} words around their lines; the subtitles look out of step with the audio, so the whole film is transcribed instead.");
                SetStatus(item, "Subtitles out of step: transcribing the whole film");
                guided = null;
                (english, multilingual) = await TranscribeAsync(item, settings, probe, audio, ffmpeg, work, fileProgress, features, cancellationToken);
                hits = Collect();
                outOfStep = $"the model heard only {heard} of the subtitles' {total} words around their lines (subtitles out of step?), so the whole film was transcribed";
            }
        }

        // Fit is also read in CensorAsync, through the saved hits, to re-time the output
        // subtitles.
        item.Hits = hits;
        item.SyncFit = hits.Fit;
        if (item.SubtitleDetail is null && item.SubtitleSource != "None")
        {
            // A missing detail is derived from the source name. For example, "Generated" becomes
            // "made from the speech model's transcript" and any other source is lowercased.
            item.SubtitleDetail = item.SubtitleSource == "Generated" ? "made from the speech model's transcript" : item.SubtitleSource.ToLowerInvariant();
        }
        item.RunDetails.Add("Subtitles: " + (item.SubtitleDetail ?? "none"));
        // The guided description names the stretches and time covered. The transcript description
        // says whether the model ran in this run or its saved transcript was used.
        item.RunDetails.Add("Speech model: " + (guided is not null
            ? DescribeGuided(settings, guided, probe.DurationSeconds)
            : DescribeTranscript(settings, english, fileProgress.Has(PrimaryPassStep))));
        if (outOfStep is not null)
        {
            item.RunDetails.Add("Subtitle-guided speech: " + outOfStep);
        }
        item.RunDetails.Add("Word matching: " + (guided is not null
            ? "the speech model heard only the stretches around the subtitles' words, so a word it heard is timed by it and one it missed is placed by where it sits in its line"
            : DescribeMatching(settings, hits, english, subtitleCues)));

        // Dropped words were heard by the model but rejected because the subtitles disagree. Each
        // is logged, and the run detail lists at most five; with seven dropped, five are shown
        // followed by "…".
        var dropped = hits.Dropped ?? Array.Empty<SubtitleConfirmation.Dropped>();
        foreach (var word in dropped)
        {
            Log.Info(string.Create(CultureInfo.InvariantCulture,
                $"{item.Stem}: not muted: {word.Hit.Source} heard \"{word.Hit.Label}\" at {FormatTime(word.Hit.Start)} ({word.Hit.Start:0.00} s), but {word.Reason}."));
        }
        if (dropped.Count > 0)
        {
            item.RunDetails.Add($"Subtitle check: {dropped.Count} word{(dropped.Count == 1 ? " the speech model heard was" : "s the speech model heard were")} not muted, as the subtitles say {(dropped.Count == 1 ? "it was" : "they were")} not said "
                + $"({string.Join(", ", dropped.Take(5).Select(word => FormatTime(word.Hit.Start) + " " + word.Hit.Label))}{(dropped.Count > 5 ? ", …" : string.Empty)})");
        }
        // Trimmed words had their end cut short during collection. They only appear in the log.
        foreach (var trimmed in hits.Trimmed ?? Array.Empty<TrimmedWord>())
        {
            Log.Info(string.Create(CultureInfo.InvariantCulture,
                $"{item.Stem}: {trimmed.Source} word \"{trimmed.Text}\" at {trimmed.Start:0.000} s ran {trimmed.End - trimmed.Start:0.000} s, to {trimmed.End:0.000}; cut to end at {trimmed.TrimmedEnd:0.000} ({trimmed.Reason})."));
        }

        // With SkipMediaNoSwearing on, a file with no ranges is skipped even in a scan-only run.
        // HoldScan's "nothing to review" message therefore appears only when this setting is off.
        if (settings.SkipMediaNoSwearing && hits.Ranges.Count == 0)
        {
            Skip(item, "no filtered words");
            return null;
        }

        // Hits are grouped into occurrences for the review. Describe fills in their context from
        // the transcript and the subtitles, using the caption fit when there is one and the
        // overall fit otherwise.
        var occurrences = WordOccurrences.Group(hits.Hits);
        WordOccurrences.Describe(occurrences, english, subtitleCues, hits.CaptionFit ?? hits.Fit);
        // ScanResult keeps everything CensorAsync needs, including the tool paths, so a held scan
        // can be censored later without probing or transcribing again.
        return new ScanResult
        {
            Probe = probe,
            Audio = audio,
            SubtitleCues = subtitleCues,
            OutputCues = outputCues,
            English = english,
            Hits = hits,
            Occurrences = occurrences,
            Transcribed = fileProgress.Has(PrimaryPassStep) || fileProgress.Has(SecondPassStep),
            GuidedWindows = guided?.Windows,
            Elapsed = clock.Elapsed,
            SettingsKey = ScanResult.KeyFor(settings),
            Ffmpeg = ffmpeg,
            Ffprobe = ffprobe,
        };
    }

    /// <summary>
    /// Holds the scan on the item and marks it ready for review. It takes no further steps.
    /// </summary>
    private static void HoldScan(MediaItem item, ScanResult scan)
    {
        var count = scan.Occurrences.Count;
        // With no occurrences there is nothing to untick, so the scan counts as reviewed at once.
        scan.Reviewed = count == 0;
        item.Scan = scan;
        item.Progress = 100;
        // Scanned is also the status for which RunAsync's finally keeps the transcript cache.
        item.Status = MediaStatus.Scanned;
        item.StatusText = item.StatusLabel;
        item.Message = count != 0
            ? $"{count} word{(count == 1 ? string.Empty : "s")} to review: click the word count, untick any to leave in, then press Censor."
            : "No filtered words were found, so there is nothing to review.";
    }

    private async Task CensorAsync(MediaItem item, AppSettings settings, ScanResult scan, FileProgress? foundProgress, CancellationToken cancellationToken)
    {
        // Times only the censoring phase. It is added to the scan's Elapsed time when the
        // whole-file time is recorded.
        var clock = Stopwatch.StartNew();
        var probe = scan.Probe;
        var audio = scan.Audio;
        var english = scan.English;
        var subtitleCues = scan.SubtitleCues;
        var outputCues = scan.OutputCues;
        // Not stored in the scan, so it is derived from the input path again.
        var audioOnly = FileTypes.IsAudioFile(item.InputPath);
        var features = StepFeatures.ForMedia(item.InputPath, probe, audio);
        var ffmpeg = scan.Ffmpeg;
        var ffprobe = scan.Ffprobe;
        // With no progress passed in, this is a resumed scan that may have been held for any
        // length of time. The input, its readability and the free space are checked again, the
        // tools are resolved anew and the censoring steps are planned. On a full run,
        // FindWordsAsync has already done all of this.
        var fileProgress = foundProgress ?? new FileProgress();
        if (foundProgress is null)
        {
            SetStatus(item, "Checking the file");
            if (!File.Exists(item.InputPath))
            {
                throw new PipelineException("The input file no longer exists.");
            }
            EnsureReadable(item.InputPath);
            CheckSpace(item, probe, settings);
            (ffmpeg, ffprobe) = await ResolveToolsAsync(settings, cancellationToken);
            PlanCensoring(fileProgress, settings, audio, features);
            ShowExpected(item, fileProgress);
        }

        // The output is decided again with the same inputs as during the search. On the resume
        // path this catches an output that appeared in the meantime; on a skip, the held scan is
        // cleared.
        var otherAudio = !audioOnly && settings.KeepOtherAudioTracks
            ? probe.AudioStreams.Where(stream => stream.Index != audio.Stream.Index).ToList()
            : new List<MediaStreamInfo>();
        var output = OutputPathPolicy.Decide(item.InputPath, settings, audio.Stream, otherAudio);
        if (output.Skip)
        {
            Skip(item, output.SkipReason ?? "already processed");
            item.Scan = null;
            return;
        }
        if (output.Error is not null)
        {
            throw new PipelineException(output.Error);
        }
        // FFmpeg writes to the partial path. Only a validated file is moved onto the output path.
        var outputPath = output.OutputPath;
        var partialPath = output.PartialPath;

        // These are the dialogue channels other than FC. The list is empty when vocals-only muting
        // is off or the layout cannot be split.
        IReadOnlyList<string> vocalsChannels = settings.MuteVocalsOnly ? VocalsChannels(audio) : Array.Empty<string>();
        // Takes every channel step out of the plan when whole-track muting is used, then
        // republishes the progress.
        void DropChannelSteps()
        {
            fileProgress.Drop(ChannelsAudioStep);
            fileProgress.Drop(ChannelsStep);
            foreach (var channel in vocalsChannels)
            {
                fileProgress.Drop(ChannelStep(channel));
            }
            ShowProgress(item, fileProgress);
        }

        // LeaveIn rebuilds the hits without the occurrences unticked in the review, and recomputes
        // the ranges against the duration and the audio offset.
        var hits = WordOccurrences.LeaveIn(scan.Hits, scan.Occurrences, probe.DurationSeconds, audio.OffsetSeconds);
        var leftIn = scan.Occurrences.Where(occurrence => !occurrence.Mute).ToList();
        item.Hits = hits;
        // Earlier "Left in:" and "Audio:" lines are removed first, so censoring the same scan
        // again does not add them twice.
        item.RunDetails.RemoveAll(line => line.StartsWith("Left in: ", StringComparison.Ordinal)
            || line.StartsWith("Audio: ", StringComparison.Ordinal));
        if (leftIn.Count > 0)
        {
            var sample = string.Join(", ", leftIn.Take(5).Select(occurrence => FormatTime(occurrence.Start) + " " + occurrence.Label));
            item.RunDetails.Add($"Left in: {leftIn.Count} word{(leftIn.Count == 1 ? string.Empty : "s")} you unticked in the review ({sample}{(leftIn.Count > 5 ? ", …" : string.Empty)})");
            Log.Info($"{item.Stem}: {leftIn.Count} word(s) left in by the review: {string.Join(", ", leftIn.Select(occurrence => FormatTime(occurrence.Start) + " " + occurrence.Label))}.");
        }

        // Hits shorter than 0.02 s are gathered here. For example, one from 1.500 to 1.510 s lasts
        // 0.010 s; it is logged and counted in the final message as having no length to mute.
        var zeroLength = hits.Hits.Where(hit => hit.End - hit.Start < 0.02).ToList();
        foreach (var hit in zeroLength)
        {
            Log.Warn(string.Create(CultureInfo.InvariantCulture,
                $"{item.Stem}: \"{hit.Label}\" at {hit.Start:0.000} s ({hit.Source}) has no length and is not muted."));
        }

        // A second skip check after the review. If every word was unticked, the reason says so
        // rather than "no filtered words".
        if (settings.SkipMediaNoSwearing && hits.Ranges.Count == 0)
        {
            Skip(item, leftIn.Count > 0 ? "every word was left in" : "no filtered words");
            item.Scan = null;
            return;
        }

        using var work = WorkFolder.Create(settings.KeepWorkFiles);
        // Taken from the audio stream's language tag, else guessed from the output cues, else
        // "und".
        item.Language = ResolveLanguage(audio.Stream, outputCues);
        // Lists the subtitle files written beside the video in this run. They are removed if the
        // run is cancelled.
        var createdFiles = new List<string>();
        // Any extension other than "mp4" gives an MKV container.
        var container = output.Extension == "mp4" ? OutputContainer.Mp4 : OutputContainer.Mkv;
        var notes = new List<string>();
        try
        {
            // Audio-only outputs get neither written nor kept subtitles.
            var subtitles = audioOnly
                ? new List<SubtitleInput>()
                : WriteSubtitleFiles(item, settings, hits, scan.Occurrences, outputCues, ReferenceEquals(outputCues, subtitleCues), work, createdFiles);
            var keptStreams = new List<MediaStreamInfo>();
            if (!audioOnly)
            {
                var kept = await KeepSourceSubtitlesAsync(item, probe, settings, container, ffmpeg, work, cancellationToken);
                subtitles.AddRange(kept.Forced);
                keptStreams = kept.Copied;
                // Only image tracks that MP4 cannot hold are counted as left out. The note
                // suggests MKV.
                if (kept.LeftOut > 0)
                {
                    notes.Add($"{kept.LeftOut} image subtitle track{(kept.LeftOut == 1 ? " was" : "s were")} left out: MP4 cannot hold them (choose MKV in Settings to keep them).");
                }
            }

            SetStatus(item, "Encoding");
            var ranges = hits.Ranges;
            string? filterScript = null;
            var vocalsOnly = false;
            if (ranges.Count > 0)
            {
                // Vocals-only muting needs the setting, a transcript and a layout with separate
                // dialogue channels. Otherwise the channel steps are dropped and the whole track
                // is muted.
                vocalsOnly = settings.MuteVocalsOnly && english is not null && ChannelLayouts.CanSplitVocals(audio.Stream.ChannelLayout);
                if (!vocalsOnly)
                {
                    DropChannelSteps();
                }
                if (vocalsOnly)
                {
                    // Returns ranges per channel. An empty result means the dialogue channels were
                    // unavailable, which falls back to whole-track muting below.
                    var channelRanges = await BuildVocalsRangesAsync(item, settings, probe, audio, hits, scan.Occurrences, subtitleCues, english, ffmpeg, work, fileProgress, features, scan.GuidedWindows, cancellationToken);
                    if (channelRanges.Count == 0)
                    {
                        vocalsOnly = false;
                    }
                    else
                    {
                        filterScript = work.File("vocals.txt");
                        // The fade is converted from milliseconds to seconds, so 30 ms becomes
                        // 0.03.
                        VocalsGraphBuilder.Write(filterScript, audio.Ordinal, audio.Stream.ChannelLayout, ChannelLayouts.ChannelsFor(audio.Stream.ChannelLayout), channelRanges, settings.MuteFadeMs / 1000d);
                    }
                }
                if (!vocalsOnly)
                {
                    filterScript = work.File("mute.txt");
                    MuteFilterWriter.Write(filterScript, audio.Ordinal, ranges, settings.MuteFadeMs / 1000d);
                }
                // Gives a reason only when vocals-only muting was asked for but not used. A note
                // in the message and in the run details explains it.
                var reason = WholeTrackReason(settings, audio, english, vocalsOnly);
                if (reason is not null)
                {
                    notes.Add("Muted the whole track at each word: " + reason + ".");
                }
                item.RunDetails.Add("Audio: " + DescribeAudio(probe, audio) + "; " + (vocalsOnly
                    ? "only the channels carrying the words were muted"
                    : "the whole track was muted at each word" + (reason is null ? string.Empty : " (" + reason + ")")));
            }
            else
            {
                // Nothing is muted, so the audio is copied. The encode step is planned again with
                // the copy estimate instead of the re-encode estimate planned earlier.
                item.RunDetails.Add("Audio: " + DescribeAudio(probe, audio) + "; nothing to mute, copied unchanged");
                if (settings.MuteVocalsOnly)
                {
                    Log.Info(item.Stem + ": no filtered words, vocals-only mode not needed.");
                }
                DropChannelSteps();
                fileProgress.Plan(EncodeStep, ExpectedEncodeSeconds(features, false));
                ShowExpected(item, fileProgress);
            }

            // AudioTitle reads "Original" when nothing is muted, and otherwise names the muting
            // mode used.
            var request = new EncodeRequest
            {
                InputPath = item.InputPath,
                OutputPath = partialPath,
                Probe = probe,
                Audio = audio,
                Ranges = ranges,
                FilterScriptPath = filterScript,
                KeepOriginalAudio = settings.KeepOriginalAudio,
                ForceSameAudioEncoding = settings.ForceSameAudioEncoding,
                Container = container,
                Subtitles = subtitles,
                ExtraAudio = otherAudio,
                ExtraSubtitles = keptStreams,
                AudioFileExtension = audioOnly ? OutputPathPolicy.AudioFileExtension(item.InputPath) : null,
                Language = item.Language,
                AudioTitle = ranges.Count == 0 ? "Original" : vocalsOnly ? "Cinema Guard (Vocals Only)" : "Cinema Guard",
                AspectRatio = settings.AspectRatio,
                AspectRatioWidth = settings.AspectRatioWidth,
                AspectRatioHeight = settings.AspectRatioHeight,
            };
            // A partial file left over from an earlier run is removed before FFmpeg writes a new
            // one.
            TryDelete(partialPath);
            // Set only after the move succeeds. Until then, the finally below deletes the partial
            // file on any exception.
            var moved = false;
            try
            {
                var arguments = FfmpegCommands.Encode(request);
                Log.Info(item.Stem + ": ffmpeg " + CommandLine.Join(arguments));
                // Reencode is set for the history only when something is muted, matching how
                // ExpectedEncodeSeconds estimated the step.
                var encoded = await RunFfmpegStepAsync(item, fileProgress, EncodeStep, ffmpeg, arguments, StepKind.Encode, features with { Reencode = ranges.Count > 0 },
                    encodeProgress => item.StatusText = encodeProgress.Speed is null ? "Encoding" : "Encoding (" + encodeProgress.Speed + ")",
                    cancellationToken);
                if (encoded.Cancelled)
                {
                    throw new OperationCanceledException(cancellationToken);
                }
                if (!encoded.Success)
                {
                    throw new PipelineException("FFmpeg failed: " + Tail(encoded.StdErr));
                }
                // A success exit without an output file is still treated as a failure.
                if (!File.Exists(partialPath))
                {
                    throw new PipelineException("FFmpeg reported success but wrote no output file.");
                }
                // ShownSubtitle is read only after Encode built the arguments; a value below zero
                // means no track to mark. Failing to mark it only logs a warning.
                if (container == OutputContainer.Mp4 && request.ShownSubtitle >= 0)
                {
                    try
                    {
                        if (!Mp4SubtitleFlags.Show(partialPath, request.ShownSubtitle))
                        {
                            Log.Warn(item.Stem + ": the shown subtitle track was not found in the output.");
                        }
                    }
                    catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                    {
                        Log.Warn(item.Stem + ": could not mark the subtitles to be shown: " + ex.Message);
                    }
                }

                SetStatus(item, "Checking the output");
                // The partial file is checked against the audio and subtitle stream counts the
                // request expected.
                var validation = await OutputValidator.ValidateAsync(_runner, ffprobe, partialPath, probe, request.ExpectedAudioStreams, request.ExpectedSubtitleStreams, cancellationToken, !audioOnly);
                if (validation.Cancelled)
                {
                    throw new OperationCanceledException(cancellationToken);
                }
                if (!validation.Ok)
                {
                    throw new PipelineException("The output is not usable: " + validation.Error);
                }
                // The check step completes only after validation passes, so the progress reaches
                // its end just before the move.
                fileProgress.Complete(CheckStep);
                ShowProgress(item, fileProgress);
                // The old output is deleted before the move, which also overwrites, so a re-run
                // replaces an earlier censored file.
                TryDelete(outputPath);
                File.Move(partialPath, outputPath, true);
                moved = true;
            }
            finally
            {
                if (!moved)
                {
                    TryDelete(partialPath);
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Only on cancellation are the subtitle files this run wrote beside the video deleted.
            // The work folder holds everything else.
            foreach (var path in createdFiles)
            {
                TryDelete(path);
            }
            throw;
        }

        item.OutputPath = outputPath;
        item.Progress = 100;
        item.Status = MediaStatus.Succeeded;
        item.StatusText = "Done";
        string message;
        // For example, three hits in two ranges give "3 filtered words in 2 ranges."
        if (hits.Ranges.Count != 0)
        {
            message = $"{hits.Hits.Count} filtered word{(hits.Hits.Count == 1 ? string.Empty : "s")} in {hits.Ranges.Count} range{(hits.Ranges.Count == 1 ? string.Empty : "s")}.";
        }
        else
        {
            // With no ranges, the message tells apart "all unticked in the review" and "none
            // heard".
            message = leftIn.Count > 0 ? "Every word was left in; copied without mutes." : "No filtered words were heard; copied without mutes.";
        }
        if (leftIn.Count > 0 && hits.Ranges.Count > 0)
        {
            message += $" {leftIn.Count} left in by you.";
        }
        if (zeroLength.Count > 0)
        {
            message += $" {zeroLength.Count} of them had no length to mute (the log lists them).";
        }
        if (english?.Truncated ?? false)
        {
            message += " The transcript was truncated; some words may be missing.";
        }
        // A CPU-fallback note from either phase is added to the success message.
        if (item.FallbackNote is not null)
        {
            message += " " + item.FallbackNote;
        }
        foreach (var note in notes)
        {
            message += " " + note;
        }
        item.Message = message;
        item.Scan = null;
        // The whole-file time goes into RunHistory only when subtitle-guided speech is off. It
        // uses the Transcribed flag saved with the scan.
        if (!settings.SubtitleGuidedSpeech)
        {
            RunHistory.Default.Record(StepKind.File, features with { Transcribed = scan.Transcribed }, scan.Elapsed + clock.Elapsed);
        }
        // Originals are deleted only after a successful move, as the last step.
        if (settings.DeleteOriginalFiles)
        {
            DeleteOriginals(item, settings.DeleteOriginalsPermanently);
        }
    }

    /// <summary>
    /// Returns the FFmpeg and FFprobe paths. A found FFmpeg with a problem fails, and the advice
    /// depends on whether the user set a custom FFmpeg path.
    /// </summary>
    private async Task<(string, string)> ResolveToolsAsync(AppSettings settings, CancellationToken cancellationToken)
    {
        var choice = await _locator.FindSupportedFfmpegAsync(settings, cancellationToken);
        var ffmpeg = choice.Path ?? throw new PipelineException("FFmpeg is not installed. Open Tools and press Set up to install it.");
        if (choice.Problem is not null)
        {
            throw new PipelineException(choice.Problem + " (" + ffmpeg + "). " + (string.IsNullOrWhiteSpace(settings.FfmpegPath)
                ? "Open Tools and press Set up to install a current copy."
                : "Choose a newer one in Settings, or clear the FFmpeg path there and press Set up on Tools."));
        }
        var ffprobe = _locator.ResolveFfprobe(settings, ffmpeg) ?? throw new PipelineException("FFprobe is not installed. Open Tools and press Set up to install it.");
        return (ffmpeg, ffprobe);
    }

    /// <summary>
    /// Plans the censoring steps. The encode step is first planned as a re-encode and may later be
    /// replanned as a copy. Channel steps exist only when vocals-only muting has side dialogue
    /// channels.
    /// </summary>
    private void PlanCensoring(FileProgress fileProgress, AppSettings settings, AudioSelection audio, StepFeatures features)
    {
        fileProgress.Plan(EncodeStep, ExpectedEncodeSeconds(features, true));
        fileProgress.Plan(CheckStep, StepEstimates.CheckOutput);
        IReadOnlyList<string> channels = settings.MuteVocalsOnly ? VocalsChannels(audio) : Array.Empty<string>();
        if (channels.Count == 0)
        {
            return;
        }
        // One FFmpeg run extracts all dialogue channels, so it is estimated at 1.5 times a single
        // audio extraction.
        fileProgress.Plan(ChannelsAudioStep, ExpectedExtractSeconds(features) * 1.5);
        var pass = SpeechService.Plan(settings).Primary;
        if (settings.SubtitleGuidedSpeech)
        {
            // A guided run estimates one combined channel step from 5 % of the film per channel.
            // For example, a 7200 s film with two side channels is estimated as 720 s of audio.
            fileProgress.Plan(ChannelsStep, ExpectedTranscribeSeconds(pass, settings, features with { DurationSeconds = features.DurationSeconds * 0.05 * channels.Count }));
            return;
        }
        // Without guidance, each side channel is transcribed over the whole film, so every channel
        // gets a full-length estimate.
        var perChannel = ExpectedTranscribeSeconds(pass, settings, features);
        foreach (var channel in channels)
        {
            fileProgress.Plan(ChannelStep(channel), perChannel);
        }
    }

    /// <summary>
    /// Negative times are clamped to zero. For example, 3725.4 s shows as 1:02:05; the "h" field
    /// holds hours within a day, so a day or more wraps.
    /// </summary>
    private static string FormatTime(double seconds)
    {
        return TimeSpan.FromSeconds(Math.Max(0, seconds)).ToString("h\\:mm\\:ss");
    }

    /// <summary>
    /// Runs the primary pass and any multilingual pass over the whole track. A pass whose
    /// transcript is cached and whose settings do not force overwriting is reused; only the missing
    /// passes are planned and run. The audio is extracted once if any pass is missing.
    /// </summary>
    private async Task<(PhononResult?, PhononResult?)> TranscribeAsync(MediaItem item, AppSettings settings, MediaProbe probe, AudioSelection audio, string ffmpeg, WorkFolder work, FileProgress fileProgress, StepFeatures features, CancellationToken cancellationToken)
    {
        var layout = audio.Stream.ChannelLayout ?? string.Empty;
        var plan = SpeechService.Plan(settings);
        var primaryPass = plan.Primary;
        var secondPass = plan.Multilingual;
        // The cache entry is loaded against this source: the input, the pass key, the audio track
        // and the downmix setting.
        var source = TranscriptSource.ForFile(item.InputPath, primaryPass.CacheKey, audio.Ordinal, settings.DialogueDownmix);
        var primaryCache = item.CachePathFor(primaryPass.CacheKey);
        var english = settings.AlwaysOverwriteSubtitles ? null : TranscriptCache.Load(primaryCache, source, false);
        PhononResult? multilingual = null;
        TranscriptSource? multilingualSource = null;
        if (secondPass is not null)
        {
            multilingualSource = TranscriptSource.ForFile(item.InputPath, secondPass.CacheKey, audio.Ordinal, settings.DialogueDownmix);
            if (!settings.AlwaysOverwriteSubtitles)
            {
                multilingual = TranscriptCache.Load(item.CachePathFor(secondPass.CacheKey), multilingualSource, false);
            }
        }

        var wav = work.File("audio16k.wav");
        // && binds tighter than ||, so audio is needed when the primary transcript is missing, or
        // when a second pass exists and its transcript is missing.
        var needsAudio = english is null || secondPass is not null && multilingual is null;
        if (needsAudio)
        {
            fileProgress.Plan(AudioStep, ExpectedExtractSeconds(features));
        }
        if (english is null)
        {
            fileProgress.Plan(PrimaryPassStep, ExpectedTranscribeSeconds(primaryPass, settings, features));
        }
        if (secondPass is not null && multilingual is null)
        {
            fileProgress.Plan(SecondPassStep, ExpectedTranscribeSeconds(secondPass, settings, features));
        }
        ShowExpected(item, fileProgress);

        if (needsAudio)
        {
            // Every planned pass is checked for a blocking problem before the long extraction
            // starts, so a missing model fails at once.
            foreach (var pass in plan.Passes)
            {
                var problem = _speech.Problem(pass, settings);
                if (problem is not null)
                {
                    throw new PipelineException(problem);
                }
            }
            SetStatus(item, "Extracting audio for transcription");
            var extracted = await RunFfmpegStepAsync(item, fileProgress, AudioStep, ffmpeg,
                FfmpegCommands.ExtractAudio16k(item.InputPath, audio.Ordinal, settings.DialogueDownmix, layout, wav),
                StepKind.ExtractAudio, features, null, cancellationToken);
            if (extracted.Cancelled)
            {
                throw new OperationCanceledException(cancellationToken);
            }
            if (!extracted.Success)
            {
                throw new PipelineException("Could not extract the audio: " + Tail(extracted.StdErr));
            }
        }

        if (english is null)
        {
            var label = secondPass is null ? "Transcribing with " + primaryPass.DisplayName : "Transcribing (English model)";
            SetStatus(item, label);
            var outcome = await TranscribeStepAsync(item, fileProgress, PrimaryPassStep, primaryPass, wav, features, settings,
                line => ShowEngineLine(item, label, line), cancellationToken, true);
            english = outcome.Result;
            // Saved as soon as it exists, so a later failure or cancellation does not lose the
            // transcript.
            TranscriptCache.Save(primaryCache, source, english);
            if (english.Truncated)
            {
                item.Message = "The transcript was truncated; some words may be missing.";
            }
            RecordPass(item, primaryPass, outcome);
        }
        // Runs even when the primary transcript came from the cache, so the generated subtitle
        // file is rewritten from it.
        WriteGenerated(item, english, settings);

        if (secondPass is not null)
        {
            if (multilingual is null)
            {
                SetStatus(item, "Transcribing (multilingual pass)");
                var outcome = await TranscribeStepAsync(item, fileProgress, SecondPassStep, secondPass, wav, features, settings,
                    line => ShowEngineLine(item, "Transcribing (multilingual pass)", line), cancellationToken, true);
                multilingual = outcome.Result;
                TranscriptCache.Save(item.CachePathFor(secondPass.CacheKey), multilingualSource!, multilingual);
                RecordPass(item, secondPass, outcome);
            }
            // Foreign-language spans are worked out only when a multilingual pass exists. They
            // compare both transcripts and are saved as a report.
            item.ForeignSpans = ForeignLanguageReporter.Analyse(english, multilingual);
            SaveLanguageReport(item);
        }
        return (english, multilingual);
    }

    /// <summary>
    /// Decides whether to transcribe only around the subtitles' words. It returns null (whole film)
    /// when the setting is off, when there are no or too few subtitle lines, when a primary
    /// transcript is already cached, or when the windows would cover most of the film.
    /// </summary>
    private static List<AudioWindow>? WantsGuidedPass(MediaItem item, AppSettings settings, AudioSelection audio, MediaProbe probe, List<Cue>? subtitleCues)
    {
        if (!settings.SubtitleGuidedSpeech)
        {
            return null;
        }
        if (subtitleCues is null || subtitleCues.Count == 0)
        {
            Log.Info(item.Stem + ": no subtitles to guide the speech model, so the whole film is transcribed.");
            return null;
        }
        if (GuidedSpeech.LooksPartial(subtitleCues, probe.DurationSeconds))
        {
            Log.Info($"{item.Stem}: the subtitles have only {subtitleCues.Count} lines (forced or partial?), too few to guide the speech model, so the whole film is transcribed.");
            return null;
        }
        var pass = SpeechService.Plan(settings).Primary;
        // A cached primary transcript makes a guided pass pointless: with null returned,
        // TranscribeAsync loads and reuses that transcript.
        if (!settings.AlwaysOverwriteSubtitles
            && TranscriptCache.Load(item.CachePathFor(pass.CacheKey), TranscriptSource.ForFile(item.InputPath, pass.CacheKey, audio.Ordinal, settings.DialogueDownmix), false) is not null)
        {
            return null;
        }
        var windows = GuidedSpeech.ForSubtitles(subtitleCues, HitCollectorOptions.From(settings), probe.DurationSeconds, GuidedSpeech.PadSeconds(settings));
        // A duration of zero skips this check. Otherwise, covering more than MostOfTheFilm of the
        // duration falls back to the whole film.
        if (probe.DurationSeconds > 0 && GuidedSpeech.Covered(windows) > GuidedSpeech.MostOfTheFilm * probe.DurationSeconds)
        {
            Log.Info(item.Stem + ": the subtitles' words are spread over most of the film, so the whole film is transcribed.");
            return null;
        }
        return windows;
    }

    /// <summary>
    /// Transcribes only the windows. It extracts the whole track, copies just the windows into one
    /// joined file, transcribes that file, and maps the words back to film time.
    /// </summary>
    private async Task<GuidedPass> TranscribeGuidedAsync(MediaItem item, AppSettings settings, AudioSelection audio, List<AudioWindow> windows, string ffmpeg, WorkFolder work, FileProgress fileProgress, StepFeatures features, CancellationToken cancellationToken)
    {
        // No windows means the subtitles hold no filtered words. An empty transcript is returned,
        // still inside a GuidedPass, so the run continues as guided.
        if (windows.Count == 0)
        {
            Log.Info(item.Stem + ": the subtitles have no filtered words, so nothing was transcribed (subtitle-guided).");
            return new GuidedPass(new PhononResult(), windows);
        }
        var pass = SpeechService.Plan(settings).Primary;
        var covered = GuidedSpeech.Covered(windows);
        // The estimate allows one extra second per window. For example, 40 windows covering 300 s
        // are estimated as 340 s of audio.
        var guidedFeatures = features with { DurationSeconds = covered + windows.Count * 1d };
        // Extraction still reads the whole track, so it is estimated with the film's full
        // features.
        fileProgress.Plan(AudioStep, ExpectedExtractSeconds(features));
        fileProgress.Plan(PrimaryPassStep, ExpectedTranscribeSeconds(pass, settings, guidedFeatures));
        ShowExpected(item, fileProgress);
        var problem = _speech.Problem(pass, settings);
        if (problem is not null)
        {
            throw new PipelineException(problem);
        }

        SetStatus(item, "Extracting audio for transcription");
        var wav = work.File("audio16k.wav");
        var extracted = await RunFfmpegStepAsync(item, fileProgress, AudioStep, ffmpeg,
            FfmpegCommands.ExtractAudio16k(item.InputPath, audio.Ordinal, settings.DialogueDownmix, audio.Stream.ChannelLayout ?? string.Empty, wav),
            StepKind.ExtractAudio, features, null, cancellationToken);
        if (extracted.Cancelled)
        {
            throw new OperationCanceledException(cancellationToken);
        }
        if (!extracted.Success)
        {
            throw new PipelineException("Could not extract the audio: " + Tail(extracted.StdErr));
        }

        var joined = work.File("audio16k-guided.wav");
        WindowMap map;
        // The reader is disposed before transcription. Only the joined file is passed to the
        // model.
        using (var reader = new MonoWavReader(wav))
        {
            map = GuidedSpeech.WriteJoined(reader, windows, joined);
        }

        var label = $"Transcribing {windows.Count} subtitle stretch{(windows.Count == 1 ? string.Empty : "es")} with {pass.DisplayName}";
        SetStatus(item, label);
        // The duration is replaced by the joined file's real length. History recording is off for
        // this step.
        var outcome = await TranscribeStepAsync(item, fileProgress, PrimaryPassStep, pass, joined, guidedFeatures with { DurationSeconds = map.JoinedSeconds }, settings,
            line => ShowEngineLine(item, label, line), cancellationToken, false);
        RecordPass(item, pass, outcome);
        // MapBack turns times in the joined file back into film times; the null argument means a
        // single, unnamed source.
        var transcript = map.MapBack(outcome.Result, null);
        // For example, 300 s covered in a 6000 s film logs 5.0 %. A zero duration logs 0.
        Log.Info(string.Create(CultureInfo.InvariantCulture,
            $"{item.Stem}: subtitle-guided pass: {windows.Count} stretches, {covered:0} s of {features.DurationSeconds:0} s ({(features.DurationSeconds > 0 ? covered / features.DurationSeconds * 100 : 0):0.0} %), {transcript.Words.Count} words heard."));
        return new GuidedPass(transcript, windows);
    }

    /// <summary>
    /// Zero stretches means the guided pass did not run, and the text says so instead of listing
    /// times.
    /// </summary>
    internal static string DescribeGuidedText(string names, int stretches, double covered, double duration)
    {
        if (stretches != 0)
        {
            return $"{names}, only around the subtitles' words: {stretches} stretch{(stretches == 1 ? string.Empty : "es")}, {FormatTime(covered)} of {FormatTime(duration)}";
        }
        return names + ", not run: the subtitles have no filtered words (subtitle-guided)";
    }

    private static string DescribeGuided(AppSettings settings, GuidedPass guided, double duration)
    {
        return DescribeGuidedText(SpeechService.Plan(settings).Primary.DisplayName, guided.Windows.Count, GuidedSpeech.Covered(guided.Windows), duration);
    }

    /// <summary>
    /// Loads only cached transcripts and never runs a model. The multilingual transcript comes only
    /// from the current cache. The primary one falls back to the legacy cache paths in order, and
    /// the first that loads wins.
    /// </summary>
    internal static (PhononResult?, PhononResult?) LoadCachedTranscripts(MediaItem item, AppSettings settings, AudioSelection audio)
    {
        TranscriptSource SourceFor(string key) => TranscriptSource.ForFile(item.InputPath, key, audio.Ordinal, settings.DialogueDownmix);

        var plan = SpeechService.Plan(settings);
        var english = TranscriptCache.Load(item.CachePathFor(plan.Primary.CacheKey), SourceFor(plan.Primary.CacheKey), false);
        var secondPass = plan.Multilingual;
        var multilingual = secondPass is not null
            ? TranscriptCache.Load(item.CachePathFor(secondPass.CacheKey), SourceFor(secondPass.CacheKey), false)
            : null;
        if (english is null)
        {
            foreach (var legacy in new[] { item.EnglishCachePath, item.TranscriptCachePath, item.MultilingualCachePath })
            {
                // The final true argument is used only for the legacy paths, which are still
                // checked against the primary pass's source.
                english = TranscriptCache.Load(legacy, SourceFor(plan.Primary.CacheKey), true);
                if (english is not null)
                {
                    break;
                }
            }
        }
        return (english, multilingual);
    }

    /// <summary>
    /// Writes the generated subtitles, and a one-word file if WriteOneWordSrt is on, into the cache
    /// folder. An empty transcript writes nothing, and any failure is only logged.
    /// </summary>
    private static void WriteGenerated(MediaItem item, PhononResult english, AppSettings settings)
    {
        if (english.IsEmpty)
        {
            return;
        }
        try
        {
            var cues = CueBuilder.Build(english, settings.MaxCps);
            if (cues.Count == 0)
            {
                return;
            }
            item.EnsureCacheFolder();
            SrtWriter.Write(item.GeneratedPath, cues);
            if (settings.WriteOneWordSrt)
            {
                // Words with no positive length are dropped from the one-word file.
                var oneWord = english.Words
                    .Where(w => w.End > w.Start)
                    .Select(w => new Cue { StartSeconds = w.Start, EndSeconds = w.End, Text = w.Text });
                SrtWriter.Write(item.OneWordPath, oneWord);
            }
        }
        catch (Exception ex)
        {
            Log.Warn(item.Stem + ": could not write the generated subtitles: " + ex.Message);
        }
    }

    /// <summary>
    /// Writes the foreign spans as indented camel-case JSON. A failure only logs a warning.
    /// </summary>
    private static void SaveLanguageReport(MediaItem item)
    {
        try
        {
            var json = JsonSerializer.Serialize(item.ForeignSpans, new JsonSerializerOptions { WriteIndented = true, PropertyNamingPolicy = JsonNamingPolicy.CamelCase });
            item.EnsureCacheFolder();
            File.WriteAllText(item.LanguageReportPath, json);
        }
        catch (Exception ex)
        {
            Log.Warn(item.Stem + ": could not write the language report: " + ex.Message);
        }
    }

    /// <summary>
    /// Writes the full and censored subtitle files. When embedding, they go to the work folder and
    /// are returned as encode inputs with their shown flags; otherwise they go beside the video and
    /// nothing is returned. Nothing is written when the settings create no subtitles or there are
    /// no cues.
    /// </summary>
    private List<SubtitleInput> WriteSubtitleFiles(MediaItem item, AppSettings settings, HitSet hits, IReadOnlyList<WordOccurrence> occurrences, List<Cue>? sourceCues, bool sourceIsSubtitleFile, WorkFolder work, List<string> createdFiles)
    {
        var inputs = new List<SubtitleInput>();
        if (!settings.CreatesSubtitles || sourceCues is null || sourceCues.Count == 0)
        {
            return inputs;
        }

        // Work on clones, so re-timing them leaves the transcript's own cues
        // untouched for whatever else reads them afterwards.
        var cues = sourceCues.Select(c => c.Clone()).ToList();

        // Words left in by the review are found in the cues before any re-timing. A subtitle
        // file's cues use the caption fit (or the overall fit); cues built from the transcript are
        // already in its time, so they use Identity.
        var spared = WordOccurrences.SparedInCues(occurrences, cues, sourceIsSubtitleFile ? (hits.CaptionFit ?? hits.Fit) : SyncFit.Identity);

        // Only cues from a subtitle file are re-timed, and only when the setting is on and the fit
        // was accepted. Both ends go through the same mapping.
        if (sourceIsSubtitleFile && settings.RetimeOutputSubtitles && hits.Fit.Accepted)
        {
            foreach (var cue in cues)
            {
                cue.StartSeconds = hits.Fit.Map(cue.Start.TotalSeconds);
                cue.EndSeconds = hits.Fit.Map(cue.End.TotalSeconds);
            }
        }

        // Embedded files get a base name in the work folder. Otherwise the files sit beside the
        // input, named after its stem.
        var basePath = settings.EmbedSubtitles ? work.File("subtitles") : Path.Combine(item.Folder, item.Stem);
        // Only paths that did not exist before are listed, so cancelling removes files this run
        // created and leaves older ones alone.
        var newFiles = settings.EmbedSubtitles
            ? new List<string>()
            : new[] { CensoredSubtitleWriter.FullPath(basePath, settings), CensoredSubtitleWriter.CensoredPath(basePath, settings) }
                .Where(path => !File.Exists(path))
                .ToList();
        var result = CensoredSubtitleWriter.Write(cues, basePath, settings, settings.SubtitleOutput, spared);
        if (!settings.EmbedSubtitles)
        {
            // Only the listed paths the writer actually produced are added.
            createdFiles.AddRange(newFiles.Where(path => path == result.FullPath || path == result.CensoredPath));
            return inputs;
        }

        // Censored shows the full track only when no censored file was written; with Off neither
        // track is shown.
        var showFull = settings.ShowSubtitles switch
        {
            ShownSubtitles.Full => result.FullPath is not null,
            ShownSubtitles.Censored => result.CensoredPath is null,
            _ => false,
        };
        // The censored track is shown whenever subtitles are not Off and the full track is not
        // shown. For example, Full with no full file written shows the censored track.
        var showCensored = settings.ShowSubtitles != ShownSubtitles.Off && !showFull;
        if (result.FullPath is not null)
        {
            inputs.Add(new SubtitleInput(result.FullPath, "Full", item.Language, false, showFull));
        }
        if (result.CensoredPath is not null)
        {
            inputs.Add(new SubtitleInput(result.CensoredPath, "Censored", item.Language, false, showCensored));
        }
        return inputs;
    }

    /// <summary>
    /// Sorts the source subtitle streams. Each stream is kept or skipped by the forced or other
    /// setting. Forced text tracks are extracted, masked and added back as new SRT inputs; other
    /// streams are copied when the container can hold them, and otherwise counted as left out.
    /// </summary>
    private async Task<KeptSubtitles> KeepSourceSubtitlesAsync(MediaItem item, MediaProbe probe, AppSettings settings, OutputContainer container, string ffmpeg, WorkFolder work, CancellationToken cancellationToken)
    {
        var forced = new List<SubtitleInput>();
        var copied = new List<MediaStreamInfo>();
        var leftOut = 0;
        // Both word lists are used, so a forced track is masked for full-word and single-word
        // entries alike.
        var entries = settings.WordsFull.Concat(settings.WordsSingle).ToList();
        var censor = settings.MaskCharacter();
        foreach (var stream in probe.SubtitleStreams)
        {
            if (!(stream.IsForced ? settings.KeepForcedSubtitles : settings.KeepOtherSubtitles))
            {
                continue;
            }
            if (stream.IsForced && stream.IsTextSubtitle)
            {
                var copy = await _extractor.ExtractAsync(ffmpeg, probe, stream, work.File($"forced-{stream.Index}.srt"), cancellationToken);
                var original = copy is null ? null : TryReadSubtitleFile(copy);
                // An extraction that failed or read no cues leaves that forced track out with a
                // warning rather than failing the file.
                if (original is null || original.Count == 0)
                {
                    Log.Warn($"{item.Stem}: the forced subtitle track #{stream.Index} could not be read; it is left out.");
                    continue;
                }

                // Clones are masked, so the cues read from the extracted file stay unchanged.
                var censored = original.Select(cue =>
                {
                    var masked = cue.Clone();
                    masked.Text = CensoredSubtitleWriter.Mask(cue.Text, entries, censor, out _, null);
                    return masked;
                }).ToList();

                var maskedPath = work.File($"forced-{stream.Index}-masked.srt");
                SrtWriter.Write(maskedPath, censored);
                var title = string.IsNullOrWhiteSpace(stream.Title) ? "Forced" : stream.Title;
                // Without a stream language, the track takes the item's resolved language.
                forced.Add(new SubtitleInput(maskedPath, title, stream.Language ?? item.Language, true, false));
            }
            else if (FfmpegCommands.CanKeepSubtitle(stream, container))
            {
                copied.Add(stream);
            }
            else
            {
                leftOut++;
            }
        }
        return new KeptSubtitles(forced, copied, leftOut);
    }

    /// <summary>
    /// Builds mute ranges per dialogue channel. FC gets every hit's range. A side channel is muted
    /// where it carries the centre's speech, where its own transcript finds a word, and at
    /// whole-cue subtitle hits; an unreadable side channel gets the full ranges. An empty result
    /// makes the caller mute the whole track.
    /// </summary>
    private async Task<Dictionary<string, IReadOnlyList<TimeRange>>> BuildVocalsRangesAsync(MediaItem item, AppSettings settings, MediaProbe probe, AudioSelection audio, HitSet hits, IReadOnlyList<WordOccurrence> occurrences, List<Cue>? subtitleCues, PhononResult? english, string ffmpeg, WorkFolder work, FileProgress fileProgress, StepFeatures features, IReadOnlyList<AudioWindow>? guidedWindows, CancellationToken cancellationToken)
    {
        var ranges = new Dictionary<string, IReadOnlyList<TimeRange>>(StringComparer.Ordinal);
        var leftIn = occurrences.Where(occurrence => !occurrence.Mute).ToList();
        var layoutChannels = ChannelLayouts.ChannelsFor(audio.Stream.ChannelLayout ?? string.Empty);
        // An unknown layout returns no ranges.
        if (layoutChannels is null)
        {
            return ranges;
        }
        var options = HitCollectorOptions.From(settings);
        var wholeCueHits = new List<Hit>();
        if (subtitleCues is not null && subtitleCues.Count > 0)
        {
            // Only the subtitle hits flagged WholeCue are kept. They are added to every side
            // channel later.
            wholeCueHits = HitCollector.FromSubtitles(subtitleCues, hits.Fit, options, Array.Empty<Hit>(), null)
                .Where(h => h.WholeCue)
                .ToList();
        }
        var dialogue = layoutChannels.Where(channel => ChannelLayouts.DialogueChannels.Contains(channel)).ToList();
        var others = dialogue.Where(channel => channel != "FC").ToList();
        var hasCentre = dialogue.Contains("FC");
        if (hasCentre)
        {
            // The centre always gets the full ranges, whether or not its audio is read later.
            ranges["FC"] = hits.Ranges;
        }

        SetStatus(item, $"Reading the {dialogue.Count} dialogue channels");
        var readers = await ExtractChannelsAsync(item, fileProgress, ffmpeg, audio, dialogue, work, features, cancellationToken);
        try
        {
            readers.TryGetValue("FC", out var centre);
            var heard = new List<(string Channel, MonoWavReader Reader)>();
            foreach (var channel in others)
            {
                var reader = readers.GetValueOrDefault(channel);
                // A side channel is analysed only when its reader exists and, if the layout has a
                // centre, the centre's reader exists too. Otherwise it gets the full ranges and
                // its step leaves the plan.
                if (reader is not null && (!hasCentre || centre is not null))
                {
                    heard.Add((channel, reader));
                    continue;
                }
                ranges[channel] = hits.Ranges;
                fileProgress.Drop(ChannelStep(channel));
            }
            ShowProgress(item, fileProgress);

            var pass = SpeechService.Plan(settings).Primary;
            var transcripts = new Dictionary<string, PhononResult>(StringComparer.Ordinal);
            if (settings.SubtitleGuidedSpeech)
            {
                // The windows merge the guided pass's windows with windows around each hit, padded
                // the same way.
                var windows = GuidedSpeech.Merge(
                    (guidedWindows ?? Array.Empty<AudioWindow>()).Concat(GuidedSpeech.ForHits(hits.Hits, probe.DurationSeconds, GuidedSpeech.PadSeconds(settings))),
                    probe.DurationSeconds);
                if (windows.Count > 0 && heard.Count > 0)
                {
                    SetStatus(item, $"Transcribing the {heard.Count} other dialogue channels around the words");
                    try
                    {
                        var joined = work.File("channels-guided.wav");
                        // All analysed channels share one joined file and one model call. MapBack
                        // then splits the result by channel name.
                        var map = GuidedSpeech.WriteJoined(
                            heard.Select(k => (k.Channel, k.Reader, (IReadOnlyList<AudioWindow>)windows)).ToList(),
                            joined);
                        var joinedFeatures = features with { DurationSeconds = map.JoinedSeconds };
                        fileProgress.Plan(ChannelsStep, ExpectedTranscribeSeconds(pass, settings, joinedFeatures));
                        ShowExpected(item, fileProgress);
                        var outcome = await TranscribeStepAsync(item, fileProgress, ChannelsStep, pass, joined, joinedFeatures, settings, null, cancellationToken, false);
                        var result = outcome.Result;
                        foreach (var (channel, _) in heard)
                        {
                            transcripts[channel] = map.MapBack(result, channel);
                        }
                        Log.Info(string.Create(CultureInfo.InvariantCulture,
                            $"{item.Stem}: channels {string.Join(", ", heard.Select(k => k.Channel))} heard only around the words, in one call: {windows.Count} stretches, {GuidedSpeech.Covered(windows):0} s each."));
                    }
                    catch (OperationCanceledException)
                    {
                        throw;
                    }
                    catch (Exception ex)
                    {
                        Log.Warn(item.Stem + ": the other dialogue channels could not be transcribed: " + ex.Message);
                    }
                }
                // Completed whether the call ran, failed or was not needed, so the progress never
                // waits on this step.
                fileProgress.Complete(ChannelsStep);
                ShowProgress(item, fileProgress);
            }
            else
            {
                var number = 0;
                foreach (var (channel, reader) in heard)
                {
                    SetStatus(item, $"Transcribing dialogue channel {++number}/{heard.Count} ({channel})");
                    try
                    {
                        // Without guidance, each channel's own whole-track file is transcribed
                        // separately, with history recording on.
                        var outcome = await TranscribeStepAsync(item, fileProgress, ChannelStep(channel), pass, reader.Path, features, settings, null, cancellationToken, true);
                        transcripts[channel] = outcome.Result;
                    }
                    catch (OperationCanceledException)
                    {
                        throw;
                    }
                    catch (Exception ex)
                    {
                        Log.Warn($"{item.Stem}: channel {channel} could not be transcribed: {ex.Message}");
                        // A failed channel still completes its step, so the progress moves past
                        // it.
                        fileProgress.Complete(ChannelStep(channel));
                        ShowProgress(item, fileProgress);
                    }
                }
            }

            foreach (var (channel, reader) in heard)
            {
                // Without a centre reader, no leak check is made, and the channel starts with no
                // hits.
                var channelHits = centre is null ? new List<Hit>() : CentreSpeechHits(hits.Hits, centre, reader);
                var leaked = channelHits.Count;
                if (transcripts.TryGetValue(channel, out var transcript))
                {
                    // Over-long words are trimmed against the subtitles before the channel
                    // transcript becomes hits.
                    var heardHits = HitCollector.FromTranscript(
                        StretchedWords.Trim(transcript, HitSource.English, subtitleCues, hits.CaptionFit ?? hits.Fit).Transcript,
                        HitSource.English,
                        options);
                    var dropped = new List<SubtitleConfirmation.Dropped>();
                    if (subtitleCues is not null && subtitleCues.Count > 0)
                    {
                        // A guided run checks line counts with the guided padding. Otherwise the
                        // on-screen check and the line-count check apply as the settings choose,
                        // with the caption fit or Identity.
                        if (guidedWindows is not null)
                        {
                            heardHits = SubtitleConfirmation.MatchLineCounts(heardHits, subtitleCues, options, GuidedSpeech.PadSeconds(settings), dropped, null, false);
                        }
                        else
                        {
                            var fit = hits.CaptionFit ?? SyncFit.Identity;
                            if (settings.TrustSubtitlesOnScreen)
                            {
                                heardHits = SubtitleConfirmation.OnScreen(heardHits, subtitleCues, fit, options, dropped);
                            }
                            if (settings.MatchSubtitleWordCounts)
                            {
                                heardHits = SubtitleConfirmation.MatchLineCounts(heardHits, subtitleCues, options, SubtitleConfirmation.FullReachSeconds, dropped, fit, true);
                            }
                        }
                    }
                    foreach (var word in dropped)
                    {
                        Log.Info(string.Create(CultureInfo.InvariantCulture,
                            $"{item.Stem}: channel {channel}: not muted: heard \"{word.Hit.Label}\" at {word.Hit.Start:0.00} s, but {word.Reason}."));
                    }
                    channelHits.AddRange(heardHits);
                }
                channelHits.AddRange(wholeCueHits);
                // Words unticked in the review are removed from this channel too.
                if (leftIn.Count > 0)
                {
                    channelHits.RemoveAll(hit => WordOccurrences.IsLeftIn(hit, leftIn));
                }
                // The leaked count is taken before the transcript and whole-cue hits are added, so
                // the log reports only centre leakage.
                Log.Info($"{item.Stem}: channel {channel} carries the centre's speech at {leaked} of {hits.Hits.Count} words.");
                var channelRanges = HitCollector.BuildRanges(channelHits, probe.DurationSeconds, audio.OffsetSeconds);
                // A side channel with no ranges gets no entry at all.
                if (channelRanges.Count > 0)
                {
                    ranges[channel] = channelRanges;
                }
            }
        }
        finally
        {
            // Every reader is disposed, including on failure or cancellation.
            foreach (var reader in readers.Values)
            {
                reader.Dispose();
            }
        }
        return ranges;
    }

    /// <summary>
    /// One FFmpeg run writes a 16 kHz WAV per channel. A failed run logs a warning, completes the
    /// step and returns no readers; a channel whose file cannot be opened is left out of the
    /// dictionary.
    /// </summary>
    private async Task<Dictionary<string, MonoWavReader>> ExtractChannelsAsync(MediaItem item, FileProgress fileProgress, string ffmpeg, AudioSelection audio, IReadOnlyList<string> channels, WorkFolder work, StepFeatures features, CancellationToken cancellationToken)
    {
        var readers = new Dictionary<string, MonoWavReader>(StringComparer.Ordinal);
        if (channels.Count == 0)
        {
            fileProgress.Drop(ChannelsAudioStep);
            return readers;
        }
        var targets = channels.Select(channel => (channel, work.File("channel-" + channel + ".wav"))).ToList();
        var extracted = await RunFfmpegStepAsync(item, fileProgress, ChannelsAudioStep, ffmpeg,
            FfmpegCommands.ExtractChannels16k(item.InputPath, audio.Ordinal, targets, 2.5),
            StepKind.ExtractAudio, features, null, cancellationToken);
        if (extracted.Cancelled)
        {
            throw new OperationCanceledException(cancellationToken);
        }
        if (!extracted.Success)
        {
            Log.Warn(item.Stem + ": the dialogue channels could not be extracted: " + Tail(extracted.StdErr));
            fileProgress.Complete(ChannelsAudioStep);
            ShowProgress(item, fileProgress);
            return readers;
        }
        foreach (var (channel, path) in targets)
        {
            try
            {
                readers[channel] = new MonoWavReader(path);
            }
            catch (Exception ex) when (ex is IOException || ex is InvalidDataException || ex is UnauthorizedAccessException)
            {
                Log.Warn($"{item.Stem}: channel {channel} could not be read: {ex.Message}");
            }
        }
        return readers;
    }

    /// <summary>
    /// Keeps the hits during which the side channel carries the centre's speech. It reads both
    /// channels over each hit's span, and hits with no positive length are skipped.
    /// </summary>
    internal static List<Hit> CentreSpeechHits(IEnumerable<Hit> hits, MonoWavReader centre, MonoWavReader channel)
    {
        var carried = new List<Hit>();
        foreach (var hit in hits)
        {
            if (hit.End <= hit.Start)
            {
                continue;
            }
            var centreSamples = centre.Read(hit.Start, hit.End);
            var channelSamples = channel.Read(hit.Start, hit.End);
            if (DialogueLeak.CarriesSpeech(centreSamples, channelSamples, centre.SampleRate))
            {
                carried.Add(hit);
            }
        }
        return carried;
    }

    private static bool HasTextSubtitleTrack(MediaProbe probe)
    {
        return probe.SubtitleStreams.Any(stream => stream.IsTextSubtitle);
    }

    /// <summary>
    /// Names every planned pass joined with " + ", and says whether the transcript was made in this
    /// run or saved from an earlier one.
    /// </summary>
    internal static string DescribeTranscript(AppSettings settings, PhononResult? english, bool transcribedNow)
    {
        if (english is null)
        {
            return "not used (Generate subtitles is off and there is no saved transcript)";
        }
        var names = string.Join(" + ", SpeechService.Plan(settings).Passes.Select(pass => pass.DisplayName));
        if (!transcribedNow)
        {
            return names + ", the transcript saved from an earlier run";
        }
        return names + ", transcribed in this run";
    }

    /// <summary>
    /// Alignment statistics take precedence. Otherwise the text names the first missing condition:
    /// sources, then the setting, then a failed match.
    /// </summary>
    internal static string DescribeMatching(AppSettings settings, HitSet hits, PhononResult? english, List<Cue>? subtitleCues)
    {
        var alignment = hits.Alignment;
        if (alignment is not null)
        {
            return $"{alignment.MatchedWords:N0} of {alignment.SubtitleWords:N0} subtitle words matched to the speech model ({alignment.MatchedShare * 100:0} %); "
                + "a word only the subtitles have is timed between the spoken words around it";
        }
        if (english is null || subtitleCues is null || subtitleCues.Count == 0)
        {
            return "not done; it needs both subtitles and the speech model's transcript";
        }
        if (!settings.AlignSubtitleFiles)
        {
            return "off in the settings";
        }
        return "the subtitles did not match the speech (another language or another cut?), so a word only they have is placed by where it sits in its line";
    }

    /// <summary>
    /// The ordinal is zero-based, so ordinal 0 of three tracks reads "track 1 of 3".
    /// </summary>
    internal static string DescribeAudio(MediaProbe probe, AudioSelection audio)
    {
        return $"track {audio.Ordinal + 1} of {probe.AudioStreams.Count()}, {audio.Stream.Describe()}";
    }

    /// <summary>
    /// Null unless vocals-only muting was asked for and not used. The reasons are tried in order:
    /// no separate dialogue channel, no transcript, then unreadable channels.
    /// </summary>
    internal static string? WholeTrackReason(AppSettings settings, AudioSelection audio, PhononResult? english, bool vocals)
    {
        if (!settings.MuteVocalsOnly || vocals)
        {
            return null;
        }
        var layout = !string.IsNullOrWhiteSpace(audio.Stream.ChannelLayout)
            ? audio.Stream.ChannelLayout
            : $"{audio.Stream.Channels.GetValueOrDefault()}-channel";
        if (!ChannelLayouts.CanSplitVocals(audio.Stream.ChannelLayout))
        {
            return "the " + layout + " track has no separate dialogue channel";
        }
        if (english is null)
        {
            return "muting only the dialogue channels needs the speech model's transcript";
        }
        return "the dialogue channels could not be read";
    }

    /// <summary>
    /// Any read error is logged and returns null, so callers just fall back to the next source.
    /// </summary>
    private static List<Cue>? TryReadSubtitleFile(string path)
    {
        try
        {
            return SubtitleReader.ReadFile(path).Cues;
        }
        catch (Exception ex)
        {
            Log.Error("Could not read the subtitle file " + path, ex);
            return null;
        }
    }

    private static string ResolveLanguage(MediaStreamInfo audio, List<Cue>? cues)
    {
        if (!string.IsNullOrWhiteSpace(audio.Language))
        {
            return audio.Language;
        }
        if (cues is not null && cues.Count > 0)
        {
            // Only the first 200 cues are joined for language identification.
            var guess = LanguageIdentifier.Identify(string.Join(" ", cues.Take(200).Select(cue => cue.Text)));
            if (guess.IsKnown)
            {
                return LanguageNames.ToIso(guess.Code);
            }
        }
        return "und";
    }

    /// <summary>
    /// Two checks. First, the work folder root must hold max(60, duration) × 32000 × 1.2 bytes (×8
    /// with vocals-only muting) plus 200 MiB; for a 7200 s film without vocals-only muting that is
    /// 276,480,000 + 209,715,200 = 486,195,200 bytes. Second, the input's folder must hold 1.1
    /// times the input size.
    /// </summary>
    private static void CheckSpace(MediaItem item, MediaProbe probe, AppSettings settings)
    {
        var needed = (long)(Math.Max(60, probe.DurationSeconds) * 32000d * (settings.MuteVocalsOnly ? 8 : 1) * 1.2) + 200L * 1024 * 1024;
        if (PathGuard.GetFreeSpace(WorkFolder.Root) < needed)
        {
            throw new PipelineException("Not enough free space for the temporary audio. Free some space on C: and try again.");
        }
        var folder = Path.GetDirectoryName(item.InputPath) ?? item.Folder;
        long inputSize = 0;
        try
        {
            // If the size cannot be read it stays 0, and the second check needs no space.
            inputSize = new FileInfo(item.InputPath).Length;
        }
        catch (Exception ex)
        {
            Log.Warn(item.Stem + ": could not read the input size for the space check: " + ex.Message);
        }
        if (PathGuard.GetFreeSpace(folder) < (long)(inputSize * 1.1))
        {
            throw new PipelineException("Not enough free space next to the video for the output file.");
        }
    }

    /// <summary>
    /// Opens and closes the file at once. FileShare.ReadWrite lets the open succeed while others
    /// have it open for writing, so only a refused open fails.
    /// </summary>
    private static void EnsureReadable(string path)
    {
        try
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            throw new PipelineException("The input file cannot be opened (is it still being copied?): " + ex.Message);
        }
    }

    /// <summary>
    /// Sends the input, its sidecar and the one-word file to the recycle bin, or deletes them
    /// permanently, then removes the item's cache.
    /// </summary>
    private static void DeleteOriginals(MediaItem item, bool permanently)
    {
        foreach (var path in new[] { item.InputPath, item.SidecarPath, item.OneWordPath })
        {
            if (permanently)
            {
                RecycleBin.DeletePermanently(path);
            }
            else
            {
                RecycleBin.Send(path);
            }
        }
        item.DeleteCache();
    }

    /// <summary>
    /// Logs which engine ran the pass. Only the first fallback note is kept, and its trailing
    /// period is dropped before wrapping, so "no device." becomes "(no device).".
    /// </summary>
    private static void RecordPass(MediaItem item, SpeechPass pass, SpeechOutcome outcome)
    {
        Log.Info($"{item.Stem}: {pass.DisplayName} pass done with {outcome.EngineName}"
            + (outcome.Note is not null ? " (fallback: " + outcome.Note + ")" : string.Empty));
        if (outcome.Note is null)
        {
            return;
        }
        item.FallbackNote ??= "Transcribed on the CPU because the GPU was unavailable (" + outcome.Note.Trim().TrimEnd('.') + ").";
    }

    /// <summary>
    /// Skipping resets the progress to zero and uses the reason as the message.
    /// </summary>
    private void Skip(MediaItem item, string reason)
    {
        item.Status = MediaStatus.Skipped;
        item.StatusText = "Skipped";
        item.Progress = 0;
        item.Message = reason;
        Log.Info(Path.GetFileName(item.InputPath) + ": skipped (" + reason + ")");
    }

    private void Fail(MediaItem item, string message)
    {
        item.Status = MediaStatus.Failed;
        item.StatusText = "Failed";
        item.Message = message;
        Log.Error(Path.GetFileName(item.InputPath) + ": " + message, null);
    }

    private static string ChannelStep(string channel)
    {
        return "channel:" + channel;
    }

    /// <summary>
    /// Only dialogue channels other than FC are returned. An unsplittable or unknown layout gives
    /// an empty list.
    /// </summary>
    private static IReadOnlyList<string> VocalsChannels(AudioSelection audio)
    {
        var layout = audio.Stream.ChannelLayout;
        if (!ChannelLayouts.CanSplitVocals(layout))
        {
            return Array.Empty<string>();
        }
        var channels = ChannelLayouts.ChannelsFor(layout);
        if (channels is null)
        {
            return Array.Empty<string>();
        }
        return channels.Where(channel => ChannelLayouts.DialogueChannels.Contains(channel) && channel != "FC").ToList();
    }

    private static double ExpectedExtractSeconds(StepFeatures features)
    {
        return RunHistory.Default.Estimate(StepKind.ExtractAudio, features, StepEstimates.ExtractAudio(features.DurationSeconds));
    }

    /// <summary>
    /// Reencode is written into the features, so copy and re-encode runs are estimated from
    /// separate history.
    /// </summary>
    private static double ExpectedEncodeSeconds(StepFeatures features, bool reencodesAudio)
    {
        return RunHistory.Default.Estimate(StepKind.Encode, features with { Reencode = reencodesAudio },
            StepEstimates.Encode(features.Bytes, features.DurationSeconds, reencodesAudio));
    }

    private double ExpectedTranscribeSeconds(SpeechPass pass, AppSettings settings, StepFeatures features)
    {
        var device = _speech.DeviceName(pass, settings);
        // The fallback divides max(60, duration) by the default speed of this pass and device. For
        // example, 3600 s at speed 20 gives 180 s.
        var fallback = Math.Max(60, features.DurationSeconds) / RunHistory.DefaultTranscribeSpeed(pass, device);
        return RunHistory.Default.Estimate(StepKind.Transcribe, features with { Engine = RunHistory.EngineKey(pass, device) }, fallback);
    }

    private void ShowExpected(MediaItem item, FileProgress fileProgress)
    {
        // The expected time is never below one second.
        item.ExpectedSeconds = Math.Max(1, fileProgress.TotalWeight);
        Raise(item);
    }

    /// <summary>
    /// Feeds FFmpeg's output lines to a progress parser and reports nothing until it shows a
    /// positive percentage. Only a successful run records its time and completes the step;
    /// otherwise the caller decides what follows.
    /// </summary>
    private async Task<ProcessResult> RunFfmpegStepAsync(MediaItem item, FileProgress fileProgress, string step, string ffmpeg, IReadOnlyList<string> arguments, StepKind kind, StepFeatures features, Action<FfmpegProgress>? onProgress, CancellationToken cancellationToken)
    {
        var parser = new FfmpegProgress(features.DurationSeconds);
        var stopwatch = Stopwatch.StartNew();
        var result = await _runner.RunAsync(new ProcessSpec(ffmpeg, arguments), line =>
        {
            parser.Feed(line);
            if (parser.Percent <= 0)
            {
                return;
            }
            onProgress?.Invoke(parser);
            fileProgress.Report(step, parser.Percent / 100d);
            ShowProgress(item, fileProgress);
        }, null, cancellationToken);
        if (result.Success)
        {
            RunHistory.Default.Record(kind, features, stopwatch.Elapsed);
            fileProgress.Complete(step);
            ShowProgress(item, fileProgress);
        }
        return result;
    }

    /// <summary>
    /// Runs a speech pass with estimated progress. Until the engine reports real progress, a ticker
    /// reports elapsed/expected every second, capped at 0.95; with 600 s expected that is 0.5 after
    /// 300 s and 0.95 from 570 s on. After the first real report, the ticker stops reporting.
    /// </summary>
    private async Task<SpeechOutcome> TranscribeStepAsync(MediaItem item, FileProgress fileProgress, string step, SpeechPass pass, string wav, StepFeatures features, AppSettings settings, Action<string>? status, CancellationToken cancellationToken, bool recordHistory = true)
    {
        var device = _speech.DeviceName(pass, settings);
        var expected = ExpectedTranscribeSeconds(pass, settings, features);
        var stopwatch = Stopwatch.StartNew();
        var reported = false;
        // Linked to the caller's token, so the ticker also stops when the run is cancelled.
        using var ticker = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        var estimate = Task.Run(async () =>
        {
            try
            {
                while (true)
                {
                    await Task.Delay(TimeSpan.FromSeconds(1), ticker.Token);
                    if (!reported)
                    {
                        fileProgress.Report(step, Math.Min(0.95, stopwatch.Elapsed.TotalSeconds / expected));
                        ShowProgress(item, fileProgress);
                    }
                }
            }
            catch (OperationCanceledException)
            {
            }
        }, CancellationToken.None);
        try
        {
            var outcome = await _speech.TranscribeAsync(pass, wav, settings, status, cancellationToken, value =>
            {
                reported = true;
                fileProgress.Report(step, value / 100d);
                ShowProgress(item, fileProgress);
            });
            // Fallback runs, and steps called with recordHistory false, are not recorded, so their
            // times do not enter this engine's estimates.
            if (outcome.Note is null && recordHistory)
            {
                RunHistory.Default.Record(StepKind.Transcribe, features with { Engine = RunHistory.EngineKey(pass, device) }, stopwatch.Elapsed);
            }
            // The ticker is stopped and awaited before Complete, so it cannot report after it.
            ticker.Cancel();
            await estimate;
            fileProgress.Complete(step);
            ShowProgress(item, fileProgress);
            return outcome;
        }
        finally
        {
            // On a failure too, the ticker is stopped and awaited before the step returns.
            ticker.Cancel();
            await estimate;
        }
    }

    /// <summary>
    /// Raises only when the percentage rises by at least 0.1. Smaller changes and drops are
    /// ignored, so, for example, 42.05 after 42.0 is not shown.
    /// </summary>
    private void ShowProgress(MediaItem item, FileProgress fileProgress)
    {
        var percent = fileProgress.Percent;
        if (percent - item.Progress < 0.1)
        {
            return;
        }
        item.Progress = percent;
        Raise(item);
    }

    private void ShowEngineLine(MediaItem item, string label, string line)
    {
        // Lines beginning with '{' are not shown. Other lines are trimmed and cut to 80 characters
        // after the label.
        if (line.TrimStart().StartsWith('{'))
        {
            return;
        }
        SetStatus(item, label + ": " + Shorten(line, 80));
    }

    private void SetStatus(MediaItem item, string text)
    {
        item.StatusText = text;
        Raise(item);
    }

    /// <summary>
    /// A listener's exception is logged and swallowed, so a failing status display cannot fail the
    /// run.
    /// </summary>
    private void Raise(MediaItem item)
    {
        try
        {
            ItemChanged?.Invoke(item);
        }
        catch (Exception ex)
        {
            Log.Warn("Status listener failed: " + ex.Message);
        }
    }

    /// <summary>
    /// A failed delete only logs a warning and never throws.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (Exception ex)
        {
            Log.Warn("Could not delete " + path + ": " + ex.Message);
        }
    }

    private static string Tail(string text)
    {
        // Passes the text on with a limit of 600.
        return LocalPhononRunner.Tail(text, 600);
    }

    /// <summary>
    /// For example, a 100-character line becomes its first 80 characters followed by "…".
    /// </summary>
    private static string Shorten(string text, int length)
    {
        var trimmed = text.Trim();
        if (trimmed.Length > length)
        {
            return trimmed.Substring(0, length) + "…";
        }
        return trimmed;
    }

    /// <summary>
    /// The guided pass's transcript in film time, with the windows it heard.
    /// </summary>
    private sealed record GuidedPass(PhononResult Transcript, IReadOnlyList<AudioWindow> Windows);

    /// <summary>
    /// The masked forced tracks to add, the streams to copy, and the count of tracks the container
    /// could not hold.
    /// </summary>
    private sealed record KeptSubtitles(List<SubtitleInput> Forced, List<MediaStreamInfo> Copied, int LeftOut);
}
