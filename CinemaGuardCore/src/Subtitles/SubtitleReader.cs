using System.Globalization;
using System.Net;
using System.Text.RegularExpressions;
using CinemaGuard.Core.Tools;

namespace CinemaGuard.Core.Subtitles;

/// <summary>
/// Reads SubRip (.srt), WebVTT (.vtt) and Advanced SubStation (.ass/.ssa) files into cues.
/// </summary>
public static class SubtitleReader
{
    /// <summary>"start --> end", with anything after the end time (SRT coordinates, VTT cue
    /// settings) ignored.</summary>
    private static readonly Regex TimingRegex = new(@"^\s*(?<start>\S+)\s*-->\s*(?<end>\S+)",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>ASS override blocks such as {\i1} or {\pos(10,20)}.</summary>
    private static readonly Regex AssOverrideRegex = new(@"\{[^{}]*\}", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>The Events fields when a file has no Format line of its own.</summary>
    private static readonly string[] DefaultAssFields =
        ["Layer", "Start", "End", "Style", "Name", "MarginL", "MarginR", "MarginV", "Effect", "Text"];

    /// <summary>Reads a subtitle file; the format is taken from its content, else its extension.</summary>
    /// <exception cref="InvalidDataException">A timing that cannot be read, or no cue at all.</exception>
    public static SubtitleDocument ReadFile(string path)
    {
        // ReadAllText honours a byte order mark (UTF-8 or UTF-16) and reads UTF-8 otherwise.
        var raw = File.ReadAllText(PathGuard.Extended(path));
        var lines = raw.Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n').Split('\n');
        var format = DetectFormat(lines, path);
        var cues = format == SubtitleFormat.Ass ? ReadAss(lines) : ReadTimed(lines, format == SubtitleFormat.Vtt);
        if (cues.Count == 0)
        {
            throw new InvalidDataException($"{Path.GetFileName(path)} has no subtitle cues.");
        }
        return new SubtitleDocument(format, cues, raw);
    }

    private static SubtitleFormat DetectFormat(string[] lines, string path)
    {
        var first = lines.FirstOrDefault(line => line.Trim().Length > 0)?.Trim() ?? string.Empty;
        if (first.StartsWith("WEBVTT", StringComparison.Ordinal))
        {
            return SubtitleFormat.Vtt;
        }
        if (lines.Any(line => line.Trim().Equals("[Events]", StringComparison.OrdinalIgnoreCase)))
        {
            return SubtitleFormat.Ass;
        }
        return Path.GetExtension(path).ToLowerInvariant() switch
        {
            ".vtt" => SubtitleFormat.Vtt,
            ".ass" or ".ssa" => SubtitleFormat.Ass,
            _ => SubtitleFormat.Srt,
        };
    }

    /// <summary>SRT and VTT: a timing line, then the text up to the next blank line. SRT's cue
    /// numbers and VTT's cue identifiers sit before the timing and are skipped, as are VTT's
    /// header, NOTE, STYLE and REGION blocks, which have no timing line.</summary>
    private static List<Cue> ReadTimed(string[] lines, bool vtt)
    {
        var cues = new List<Cue>();
        for (var i = 0; i < lines.Length; i++)
        {
            if (!IsTiming(lines[i]))
            {
                continue;
            }
            var timing = TimingRegex.Match(lines[i]);
            if (!timing.Success)
            {
                throw new InvalidDataException("Not a subtitle timing: " + lines[i]);
            }
            var start = ParseTime(timing.Groups["start"].Value);
            var end = ParseTime(timing.Groups["end"].Value);

            var text = new List<string>();
            // SRT files with a missing blank line are common: a cue number followed by a timing
            // line starts the next cue too.
            while (i + 1 < lines.Length && lines[i + 1].Trim().Length > 0 && !IsTiming(lines[i + 1])
                   && !(IsNumber(lines[i + 1]) && i + 2 < lines.Length && IsTiming(lines[i + 2])))
            {
                i++;
                // VTT escapes &, < and > in cue text.
                text.Add(vtt ? WebUtility.HtmlDecode(lines[i]) : lines[i]);
            }
            cues.Add(new Cue { Start = start, End = end, Text = string.Join("\n", text) });
        }
        return cues;
    }

    /// <summary>ASS/SSA: the Dialogue lines of the [Events] section, their fields named by its
    /// Format line. Override blocks are dropped and \N, \n and \h become line breaks and spaces;
    /// cues come out in order of their start.</summary>
    private static List<Cue> ReadAss(string[] lines)
    {
        var cues = new List<Cue>();
        var inEvents = false;
        var fields = DefaultAssFields;
        foreach (var rawLine in lines)
        {
            var line = rawLine.Trim();
            if (line.StartsWith('['))
            {
                inEvents = line.Equals("[Events]", StringComparison.OrdinalIgnoreCase);
                continue;
            }
            if (!inEvents)
            {
                continue;
            }
            if (line.StartsWith("Format:", StringComparison.OrdinalIgnoreCase))
            {
                fields = line["Format:".Length..].Split(',').Select(field => field.Trim()).ToArray();
                continue;
            }
            if (!line.StartsWith("Dialogue:", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // The text is the last field and may itself hold commas.
            var values = line["Dialogue:".Length..].Split(',', fields.Length);
            if (values.Length < fields.Length)
            {
                throw new InvalidDataException("A Dialogue line has fewer fields than its Format line: " + line);
            }
            string Field(string name)
            {
                var at = Array.FindIndex(fields, field => field.Equals(name, StringComparison.OrdinalIgnoreCase));
                return at < 0 ? throw new InvalidDataException("The Events Format line has no " + name + " field.") : values[at];
            }
            var text = AssOverrideRegex.Replace(Field("Text"), string.Empty)
                .Replace("\\N", "\n", StringComparison.Ordinal)
                .Replace("\\n", "\n", StringComparison.Ordinal)
                .Replace("\\h", " ", StringComparison.Ordinal);
            cues.Add(new Cue { Start = ParseTime(Field("Start").Trim()), End = ParseTime(Field("End").Trim()), Text = text.Trim() });
        }
        // OrderBy is stable, so cues that start together keep the file's order.
        return cues.OrderBy(cue => cue.Start).ToList();
    }

    private static bool IsTiming(string line) => line.Contains("-->", StringComparison.Ordinal);

    private static bool IsNumber(string line) => line.Trim() is { Length: > 0 } value && value.All(char.IsAsciiDigit);

    /// <summary>"h:mm:ss,fff" (SRT), "h:mm:ss.fff" or "mm:ss.fff" (VTT), "h:mm:ss.cc" (ASS).</summary>
    private static TimeSpan ParseTime(string value)
    {
        var parts = value.Replace(',', '.').Split(':');
        if (parts.Length is < 2 or > 3
            || !parts[..^1].All(part => part.Length > 0 && part.All(char.IsAsciiDigit))
            || !double.TryParse(parts[^1], NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var seconds))
        {
            throw new InvalidDataException("Not a subtitle time: " + value);
        }
        var hours = parts.Length == 3 ? int.Parse(parts[0], CultureInfo.InvariantCulture) : 0;
        var minutes = int.Parse(parts[^2], CultureInfo.InvariantCulture);
        return TimeSpan.FromMilliseconds(Math.Round(((hours * 60d + minutes) * 60d + seconds) * 1000d));
    }
}
