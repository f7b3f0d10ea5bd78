namespace CinemaGuard.Core.Settings;

/// <summary>
/// The languages offered as the preferred language, as the two-letter codes stream tags and
/// subtitle file names are matched against, with the three-letter ISO 639-2 code for each.
/// </summary>
public static class LanguageNames
{
    private static readonly Dictionary<string, string> Iso = new(StringComparer.OrdinalIgnoreCase)
    {
        ["en"] = "eng", ["es"] = "spa", ["fr"] = "fre", ["de"] = "ger", ["it"] = "ita",
        ["pt"] = "por", ["nl"] = "dut", ["pl"] = "pol", ["sv"] = "swe", ["da"] = "dan",
        ["no"] = "nor", ["fi"] = "fin", ["tr"] = "tur", ["ru"] = "rus", ["el"] = "gre",
        ["ar"] = "ara", ["hi"] = "hin", ["ja"] = "jpn", ["ko"] = "kor", ["zh"] = "chi",
    };

    public static IReadOnlyList<string> CommonLanguages { get; } = [.. Iso.Keys];

    /// <summary>The code ffmpeg's language= metadata takes: "en" gives "eng"; a three-letter code stays, anything else is "und".</summary>
    public static string ToIso(string code) =>
        Iso.TryGetValue(code, out var iso) ? iso : code.Length == 3 ? code : "und";
}
