/*
 * Builds SubRip text in memory, numbering cues from 1 in enumeration order and splitting each
 * cue's text on LF or CRLF so every line ends in CRLF, then writes it in one call through the
 * extended-path helper.
 */
using System.Text;
using CinemaGuard.Core.Tools;

namespace CinemaGuard.Core.Subtitles;

/// <summary>
/// Writes subtitles as SubRip (.srt): numbered cues in the given order, CRLF line
/// endings, UTF-8 with a byte order mark.
/// </summary>
public static class SrtWriter
{
    public static void Write(string path, IEnumerable<Cue> cues)
    {
        var sb = new StringBuilder();
        var number = 1;
        foreach (var cue in cues)
        {
            sb.Append(number++).Append("\r\n");
            sb.Append(FormatTime(cue.Start)).Append(" --> ").Append(FormatTime(cue.End)).Append("\r\n");
            foreach (var line in cue.Text.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n'))
                sb.Append(line).Append("\r\n");
            sb.Append("\r\n");
        }
        File.WriteAllText(PathGuard.Extended(path), sb.ToString(), new UTF8Encoding(encoderShouldEmitUTF8Identifier: true));
    }

    public static string FormatTime(TimeSpan time)
    {
        // Rounds to whole milliseconds and clamps negatives to zero; hours never wrap, so
        // 90061234.6 ms becomes 25:01:01,235.
        var ms = (long)Math.Round(time.TotalMilliseconds);
        if (ms < 0)
            ms = 0;
        var hours = ms / 3_600_000;
        var minutes = ms % 3_600_000 / 60_000;
        var seconds = ms % 60_000 / 1000;
        var millis = ms % 1000;
        return $"{hours:00}:{minutes:00}:{seconds:00},{millis:000}";
    }
}
