using CinemaGuard.Core.Logging;
using CinemaGuard.Core.Settings;

namespace CinemaGuard.Core.Subtitles;

/// <summary>
/// Writes the output subtitles as SRT: the full text, and a censored copy with the filtered
/// words masked. Both are named after the output file: the base path plus the custom affix, so
/// "Movie" gives "Movie-censored.srt" (censored) and "Movie-censored.full.srt" (full).
/// </summary>
public static class CensoredSubtitleWriter
{
    /// <summary>The files written; a path is null when that file was not written.</summary>
    public sealed record Written(string? FullPath, string? CensoredPath);

    public static string FullPath(string basePath, AppSettings settings) =>
        basePath + AppSettings.SanitiseAffix(settings.CustomAffix) + ".full.srt";

    public static string CensoredPath(string basePath, AppSettings settings) =>
        basePath + AppSettings.SanitiseAffix(settings.CustomAffix) + ".srt";

    /// <summary>Writes the files <paramref name="type"/> asks for: Full the full one, Censored the
    /// censored one, Dual both, None neither.</summary>
    /// <param name="spared">Per cue index, the words the review left in (what
    /// WordOccurrences.SparedInCues gives): they are not masked.</param>
    public static Written Write(List<Cue> cues, string basePath, AppSettings settings, SubtitleOutputType type,
        IReadOnlyDictionary<int, List<WordMatch>>? spared)
    {
        string? fullPath = null;
        string? censoredPath = null;
        if (type is SubtitleOutputType.Full or SubtitleOutputType.Dual)
        {
            fullPath = FullPath(basePath, settings);
            SrtWriter.Write(fullPath, cues);
        }
        if (type is SubtitleOutputType.Censored or SubtitleOutputType.Dual)
        {
            var entries = settings.WordsFull.Concat(settings.WordsSingle).Distinct(StringComparer.Ordinal).ToList();
            var censor = settings.MaskCharacter();
            var total = 0;
            var censored = cues.Select((cue, index) =>
            {
                var masked = cue.Clone();
                masked.Text = Mask(cue.Text, entries, censor, out var count, spared?.GetValueOrDefault(index));
                total += count;
                return masked;
            }).ToList();
            censoredPath = CensoredPath(basePath, settings);
            SrtWriter.Write(censoredPath, censored);
            Log.Info($"{Path.GetFileName(censoredPath)}: {total} word{(total == 1 ? string.Empty : "s")} masked.");
        }
        return new Written(fullPath, censoredPath);
    }

    /// <summary>Replaces every letter and digit of each whole-word match of
    /// <paramref name="entries"/> with <paramref name="censor"/>; spaces and punctuation inside a
    /// phrase, and tags around it, stay as they are.</summary>
    /// <param name="count">How many matches were masked.</param>
    /// <param name="spared">Matches in this same text to leave alone: a match lying within one of
    /// them is not masked.</param>
    public static string Mask(string text, IReadOnlyCollection<string> entries, char censor, out int count,
        IReadOnlyCollection<WordMatch>? spared)
    {
        count = 0;
        var matches = SwearMatcher.Find(text, entries);
        if (matches.Count == 0)
        {
            return text;
        }

        var chars = text.ToCharArray();
        foreach (var match in matches)
        {
            if (spared is not null && spared.Any(left => left.Index <= match.Index && match.End <= left.End))
            {
                continue;
            }
            for (var i = match.Index; i < match.End; i++)
            {
                if (char.IsLetterOrDigit(chars[i]))
                {
                    chars[i] = censor;
                }
            }
            count++;
        }
        return new string(chars);
    }
}
