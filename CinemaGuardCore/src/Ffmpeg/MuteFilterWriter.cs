/*
 * Builds ffmpeg audio filter text that silences listed time ranges. Write produces a whole script
 * for one input audio stream, labelled [muted]. AppendMutes adds just the filter chain to a
 * caller's builder, and every filter it emits ends with a comma that the caller trims.
 */
using System.Globalization;
using System.Text;
using CinemaGuard.Core.Intervals;

namespace CinemaGuard.Core.Ffmpeg;

public static class MuteFilterWriter
{
    /// <summary>
    /// Frame size for asetnsamples, also used as a one-frame lead in the fade-out so a frame's
    /// volume is already low when it starts.
    /// </summary>
    internal const int FadeFrameSamples = 256;

    public static void Write(string path, int audioOrdinal, IReadOnlyList<TimeRange> ranges, double fadeSeconds = 0)
    {
        // With no ranges the trimmed chain would be empty and the script malformed.
        if (ranges.Count == 0)
            throw new ArgumentException("At least one range is required.", nameof(ranges));

        var builder = new StringBuilder($"[0:a:{audioOrdinal}]");
        AppendMutes(builder, ranges, fadeSeconds);
        // Drops the trailing comma left by the last filter.
        builder.Length--;
        builder.Append("[muted]");
        File.WriteAllText(path, builder.ToString());
    }

    // Hard mute by default; a fade makes every edge ramp over fadeSeconds instead.
    internal static void AppendMutes(StringBuilder builder, IReadOnlyList<TimeRange> ranges, double fadeSeconds)
    {
        if (fadeSeconds <= 0)
        {
            foreach (var range in ranges)
                builder.Append("volume=enable='between(t,")
                    .Append(Format(range.Start)).Append(',').Append(Format(range.End))
                    .Append(")':volume=0,");
            return;
        }

        var fade = Format(fadeSeconds);
        // Fixed 256-sample frames make eval=frame recompute the volume every 256 samples. p=0
        // turns off padding of the last frame.
        builder.Append("asetnsamples=n=").Append(FadeFrameSamples).Append(":p=0,");

        foreach (var range in ranges)
        {
            var start = Format(range.Start);
            var end = Format(range.End);
            // Example: range 10-12 s, fade 0.5 s, 48000 Hz. The filter is enabled for 9.5-12.5 s.
            // At t=9.75 the volume is (10-9.75-0.00533)/0.5 = 0.489, and at t=12.25 it is
            // (12.25-12)/0.5 = 0.5. Inside the range both terms are negative, giving 0.
            builder.Append("volume=enable='between(t,")
                .Append(Format(Math.Max(0, range.Start - fadeSeconds))).Append(',')
                .Append(Format(range.End + fadeSeconds))
                // Fade out before the start: (start - t - frame) / fade.
                .Append(")':volume='min(1,max(0,max((").Append(start)
                .Append("-t-").Append(FadeFrameSamples).Append("/sample_rate)/").Append(fade)
                // Fade back in after the end: (t - end) / fade.
                .Append(",(t-").Append(end).Append(")/").Append(fade).Append(")))':eval=frame,");
        }
    }

    /// <summary>
    /// Three decimals in the invariant culture, so a comma decimal separator never breaks the
    /// filter syntax.
    /// </summary>
    internal static string Format(double seconds)
        => seconds.ToString("0.000", CultureInfo.InvariantCulture);
}
