using CinemaGuard.Core.Intervals;
using CinemaGuard.Core.Media;
using CinemaGuard.Core.Settings;
using CinemaGuard.Core.Subtitles;

namespace CinemaGuard.Core.Pipeline;

/// <summary>
/// One stretch of the original audio, by where it begins in the source and where it ends.
/// </summary>
public sealed record AudioWindow(double Start, double End)
{
    public double Duration => End - Start;
}

/// <summary>
/// The stretches of audio speech recognition is run over, picked from the subtitles or from
/// earlier hits, and the joined audio file made from them.
/// </summary>
public static class GuidedSpeech
{
    public const double DefaultPadSeconds = 2;

    /// <summary>
    /// Windows that overlap or come within this many seconds of each other are joined into one.
    /// </summary>
    public const double JoinGapSeconds = 1;

    /// <summary>
    /// Silence written between any two windows in the joined audio file.
    /// </summary>
    public const double SilenceSeconds = 1;

    /// <summary>
    /// How much of the film is taken when its own dialogue does not lead anywhere.
    /// </summary>
    public const double MostOfTheFilm = 0.7;

    /// <summary>
    /// The fewest subtitle hits there have to be at all before the share of them heard in the
    /// audio is taken as evidence that the subtitles are out of sync.
    /// </summary>
    public const int SyncCheckMinimumWords = 4;

    /// <summary>
    /// The fewest cue lines a minute a long enough film must have for its subtitles to count as
    /// covering all of its dialogue.
    /// </summary>
    public const double FewestLinesPerMinute = 2;

    /// <summary>
    /// The windows around the subtitle lines that hold a listed or masked word, in the original
    /// audio's timings.
    /// </summary>
    /// <remarks>
    /// The original audio is given a little padding either side so a swear that begins a beat
    /// before its caption comes into it.
    /// </remarks>
    public static List<AudioWindow> ForSubtitles(IReadOnlyList<Cue> cues, HitCollectorOptions options, double duration, double padSeconds = DefaultPadSeconds)
    {
        // Both word lists are searched the same way, with duplicates taken out once.
        List<string> words = [.. options.WordsFull.Concat(options.WordsSingle).Distinct(StringComparer.Ordinal)];
        List<AudioWindow> windows = [];

        foreach (Cue cue in cues)
        {
            double start = cue.Start.TotalSeconds;
            double end = cue.End.TotalSeconds;
            // Cues with no length or running backwards give no window.
            if (end <= start)
                continue;

            string text = SubtitleFormatter.FormatCue(cue.Text, true);
            if (text.Length == 0 || (SwearMatcher.Find(text, words).Count == 0 && SwearMatcher.FindMasked(text).Count == 0))
                continue;

            // Windows may start below zero or run past the end here; Merge clamps them.
            windows.Add(new AudioWindow(start - padSeconds, end + padSeconds));
        }

        return Merge(windows, duration);
    }

    /// <summary>
    /// The windows speech has been picked up in, padded the same either side as the ones the
    /// subtitles give.
    /// </summary>
    public static List<AudioWindow> ForHits(IEnumerable<Hit> hits, double duration, double padSeconds = DefaultPadSeconds) =>
        Merge(hits.Where(hit => hit.End > hit.Start).Select(hit => new AudioWindow(hit.Start - padSeconds, hit.End + padSeconds)), duration);

    public static double PadSeconds(AppSettings settings) => settings.SubtitleGuidedPadMs / 1000d;

    /// <summary>
    /// Puts windows back in the order they happen and joins any that overlap or come within
    /// the gap speech is joined up over, clamped to run between the start and the end of the
    /// film, dropping any that clamping brings to nothing at all.
    /// </summary>
    public static List<AudioWindow> Merge(IEnumerable<AudioWindow> windows, double duration)
    {
        List<AudioWindow> sorted =
        [
            .. windows
                .Select(window => new AudioWindow(Math.Max(0, window.Start), duration > 0 ? Math.Min(duration, window.End) : window.End))
                .Where(window => window.End > window.Start)
                .OrderBy(window => window.Start)
        ];

        List<AudioWindow> merged = new(sorted.Count);
        foreach (AudioWindow window in sorted)
        {
            // Windows are sorted by start, so only the last merged one can reach this one. Ends at
            // 10 and starts at 10.8 join, as 0.8 is within the one second gap.
            if (merged.Count > 0 && window.Start <= merged[^1].End + JoinGapSeconds)
            {
                // A window lying wholly inside the last one does not shorten it.
                if (window.End > merged[^1].End)
                    merged[^1] = merged[^1] with { End = window.End };
                continue;
            }

            merged.Add(window);
        }

        return merged;
    }

    /// <summary>
    /// How much of a film is covered, in seconds, by a set of windows that are already merged.
    /// </summary>
    public static double Covered(IEnumerable<AudioWindow> windows) => windows.Sum(window => window.Duration);

    /// <summary>
    /// The subtitle hits not found among the given hits, against all the subtitle hits there
    /// are. Whole-cue hits are left out of both counts, because they say nothing about where in
    /// a line the words fell.
    /// </summary>
    public static (int Heard, int Total) Coverage(HitSet hits, IReadOnlyList<Cue> cues, HitCollectorOptions options)
    {
        int total = HitCollector.FromSubtitles(cues, SyncFit.Identity, options, Array.Empty<Hit>()).Count(hit => !hit.WholeCue);
        int unheard = hits.Hits.Count(hit => hit.Source == HitSource.Subtitle && !hit.WholeCue);
        // Unheard counts the subtitle hits the audio did not confirm, so Heard is the number it
        // confirmed, and never drops below zero.
        return (Math.Max(0, total - unheard), total);
    }

    public static bool LooksOutOfSync(int heard, int total) =>
        total >= SyncCheckMinimumWords && heard * 2 < total;

    /// <summary>
    /// Whether a film of at least ten minutes has fewer subtitle lines than its running time
    /// would call for, so that its subtitles likely cover only part of its dialogue.
    /// </summary>
    public static bool LooksPartial(IReadOnlyList<Cue> cues, double duration) =>
        duration >= 600d &&
        cues.Count < duration / 60d * FewestLinesPerMinute;

    /// <summary>
    /// Writes a single mono 16 bit PCM WAV containing only the windows given, joined back to
    /// back, and returns the map from positions in the joined file back to positions in the
    /// original.
    /// </summary>
    public static WindowMap WriteJoined(MonoWavReader source, IReadOnlyList<AudioWindow> windows, string targetPath) =>
        WriteJoined([(null, source, windows)], targetPath);

    /// <summary>
    /// The same, over the windows of several sources in turn, with a second of silence between
    /// any two windows and each piece of the map naming the source it came from.
    /// </summary>
    public static WindowMap WriteJoined(
        IReadOnlyList<(string? Name, MonoWavReader Source, IReadOnlyList<AudioWindow> Windows)> sources,
        string targetPath)
    {
        // With no sources the file takes 16000 Hz, giving a header with no data.
        int rate = sources.Count > 0 ? sources[0].Source.SampleRate : 16000;
        // Every source shares one header, so one rate has to fit all of them.
        if (sources.Any(s => s.Source.SampleRate != rate))
            throw new InvalidDataException("The channels' sample rates differ.");

        // One second of silence at 16000 Hz is 16000 samples of two bytes, all zero.
        byte[] silence = new byte[(int)(SilenceSeconds * rate) * 2];
        List<WindowMap.Piece> pieces = new(sources.Sum(s => s.Windows.Count));
        long total = 0;

        using (FileStream file = new(targetPath, FileMode.Create, FileAccess.Write, FileShare.Read))
        using (BinaryWriter writer = new(file, System.Text.Encoding.ASCII, leaveOpen: true))
        {
            writer.Write("RIFF"u8);
            // RIFF size, written as zero now and set once the data length is known.
            writer.Write(0);
            writer.Write("WAVE"u8);
            writer.Write("fmt "u8);
            writer.Write(16);
            writer.Write((short)1);
            writer.Write((short)1);
            writer.Write(rate);
            writer.Write(rate * 2);
            writer.Write((short)2);
            writer.Write((short)16);
            writer.Write("data"u8);
            // Data size, also set at the end.
            writer.Write(0);

            foreach ((string? name, MonoWavReader source, IReadOnlyList<AudioWindow> windows) in sources)
            {
                foreach (AudioWindow window in windows)
                {
                    // Silence goes only between windows that wrote something, never before the
                    // first.
                    if (pieces.Count > 0)
                    {
                        writer.Write(silence);
                        total += silence.Length / 2;
                    }

                    double joinedStart = (double)total / rate;
                    long written = 0;

                    // Read a minute at a time so a long window is never held in memory whole.
                    for (double start = window.Start; start < window.End; start += 60)
                    {
                        float[] samples = source.Read(start, Math.Min(window.End, start + 60));
                        if (samples.Length == 0)
                            break;

                        byte[] bytes = new byte[samples.Length * 2];
                        for (int i = 0; i < samples.Length; i++)
                        {
                            // Scaled to 16 bit and clamped, so a sample of exactly 1.0 gives 32767
                            // rather than wrapping.
                            short value = (short)Math.Clamp(Math.Round(samples[i] * 32768d), short.MinValue, short.MaxValue);
                            // Little endian, as WAV needs.
                            bytes[i * 2] = (byte)value;
                            bytes[i * 2 + 1] = (byte)(value >> 8);
                        }

                        writer.Write(bytes);
                        written += samples.Length;
                    }

                    // A window that read nothing adds no piece, though silence may already have
                    // gone in before it.
                    if (written == 0)
                        continue;

                    total += written;
                    pieces.Add(new WindowMap.Piece(joinedStart, (double)written / rate, window.Start, name));
                }
            }

            long dataBytes = total * 2;
            // Offset 4 is the RIFF size, the file less its first eight bytes: 36 header bytes
            // after it plus the data.
            writer.Seek(4, SeekOrigin.Begin);
            // Capped at int.MaxValue, so over about 2 GiB the header sizes stop being exact.
            writer.Write((int)Math.Min(int.MaxValue, 36L + dataBytes));
            // Offset 40 is the data chunk's size.
            writer.Seek(40, SeekOrigin.Begin);
            writer.Write((int)Math.Min(int.MaxValue, dataBytes));

            return new WindowMap(pieces, (double)total / rate);
        }
    }
}
