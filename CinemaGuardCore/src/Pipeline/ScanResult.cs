using CinemaGuard.Core.Intervals;
using CinemaGuard.Core.Media;
using CinemaGuard.Core.Phonon;
using CinemaGuard.Core.Settings;
using CinemaGuard.Core.Speech;
using CinemaGuard.Core.Subtitles;
using System.Linq;

namespace CinemaGuard.Core.Pipeline;

/// <summary>Everything a scan produces before any decision about the file is final.</summary>
public sealed class ScanResult
{
	public required MediaProbe Probe { get; init; }
	public required AudioSelection Audio { get; init; }
	/// <summary>Cues from an adjacent subtitle file, to carry forward verbatim when cut.</summary>
	public required List<Cue> SubtitleCues { get; init; }
	/// <summary>Every cue surviving onto the output timeline.</summary>
	public required List<Cue> OutputCues { get; init; }
	/// <summary>The English speech pass itself, before its fragments were joined.</summary>
	public required PhononResult English { get; init; }
	public required HitSet Hits { get; init; }
	public required IReadOnlyList<WordOccurrence> Occurrences { get; init; }
	public required bool Transcribed { get; init; }
	/// <summary>The computed windows speech was sought in.</summary>
	public IReadOnlyList<AudioWindow> GuidedWindows { get; init; }
	/// <summary>How long the scan took.</summary>
	public TimeSpan Elapsed { get; set; }

	/// <summary>
	/// The settings this scan's result depends on, for deciding whether a
	/// remembered result still applies: the words, the padding and the speech
	/// and subtitle options. A review of a different word list is a different thing.
	/// </summary>
	public required string SettingsKey { get; init; }
	public bool Reviewed { get; set; }
	/// <summary>
	/// Occurrences not muted are the ones left in the audio.
	/// </summary>
	public int LeftInCount => Occurrences.Count(occurrence => !occurrence.Mute);
	/// <summary>
	/// Field order and separators are part of the key, so changing either makes every remembered
	/// result stale. A setting that changes the scan but is left out here lets stale results be
	/// reused.
	/// </summary>
	public static string KeyFor(AppSettings settings) => string.Join("|",
		string.Join(",", settings.WordsFull), string.Join(",", settings.WordsSingle),
		settings.EstimatedPadBeforeMs, settings.EstimatedPadAfterMs, settings.WordPadBeforeMs, settings.WordPadAfterMs, settings.LinePadBeforeMs, settings.LinePadAfterMs,
		settings.AlignSubtitleFiles, settings.PreferredLanguage, settings.DialogueDownmix,
		settings.SubtitleGuidedSpeech, settings.SubtitleGuidedPadMs, settings.TrustSubtitlesOnScreen, settings.MatchSubtitleWordCounts,
		// The engines change what the transcription sees, so results from one
		// engine must never be reused once another is asked for.
		string.Join(",", SpeechService.Plan(settings).Passes.Select(pass => pass.CacheKey)));

	/// <summary>The ffmpeg binaries that produced this scan.</summary>
	internal string Ffmpeg { get; init; } = string.Empty;
	internal string Ffprobe { get; init; } = string.Empty;
}

/// <summary>What writing a file back with its subtitles in sync actually did.</summary>
public sealed record SubtitleSyncResult(SubtitleSyncOutcome Outcome, string SubtitlePath,
	string? BackupPath, SyncFit Fit, double StartShift, double EndShift, string HeardFrom)
{
	/// <summary>
	/// This one threshold serves two purposes. It decides the already-in-sync wording, and whether
	/// the two shifts are reported as one average. A start of 1.0 s and an end of 1.15 s differ by
	/// less than 0.2 s, so they are reported as a single 1.075 s move.
	/// </summary>
	private const double InSyncSeconds = 0.2;

	/// <summary>A sentence telling the user what happened to the subtitles.</summary>
	public string Describe()
	{
		if (Outcome == SubtitleSyncOutcome.AlreadyInSync)
			return $"The subtitles were already in step with the speech (within {InSyncSeconds:0.0} s), so the file was left as it is.";
		var moved = Math.Abs(EndShift - StartShift) < InSyncSeconds
			? "Moved " + SubtitleSync.DescribeShift((StartShift + EndShift) / 2)
			: $"Moved {SubtitleSync.DescribeShift(StartShift)} at the start and {SubtitleSync.DescribeShift(EndShift)} at the end";
		if (BackupPath is not null)
			return moved + ". The old file is kept as " + Path.GetFileName(BackupPath) + ".";
		return moved + ".";
	}
}
