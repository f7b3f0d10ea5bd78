namespace CinemaGuard.Core.Settings;

/// <summary>
/// The built-in word families. Matching is whole-word, so "FUCK" does not catch "FUCKING":
/// a family gathers the spellings of one word, and the first spelling is its root.
/// </summary>
public static class FilterCatalog
{
    /// <summary>Stored as the word lists store them: upper-cased, single-spaced.</summary>
    private static readonly string[][] Families =
    [
        ["FUCK", "FUCKS", "FUCKED", "FUCKER", "FUCKERS", "FUCKING", "FUCKIN", "MOTHERFUCKER", "MOTHERFUCKERS", "MOTHERFUCKING"],
        ["SHIT", "SHITS", "SHITTY", "SHITTING", "BULLSHIT"],
        ["DAMN", "DAMNED", "DAMMIT", "DAMNIT", "GODDAMN", "GODDAMMIT", "GOD DAMN"],
        ["BITCH", "BITCHES", "SON OF A BITCH"],
        ["ASSHOLE", "ASSHOLES"],
        ["BASTARD", "BASTARDS"],
        ["CUNT", "CUNTS"],
        ["DICK", "DICKHEAD"],
        ["PISS", "PISSED"],
        ["JESUS CHRIST", "JESUS", "CHRIST"],
        ["OH MY GOD"],
    ];

    public static IReadOnlyList<string> Roots { get; } = [.. Families.Select(family => family[0])];

    /// <summary>Every spelling of the family, root first; a word that is no root stands alone.</summary>
    public static IReadOnlyList<string> Associated(string root) =>
        Families.FirstOrDefault(family => family[0] == root) ?? [root];

    /// <summary>"SON OF A BITCH" shows as "Son of a bitch".</summary>
    public static string DisplayName(string word) =>
        word.Length == 0 ? word : word[..1] + word[1..].ToLowerInvariant();

    /// <summary>True when every spelling is in the list, false when none is, null when some are.</summary>
    public static bool? FamilyState(IReadOnlyCollection<string> words, string root)
    {
        var enabled = Associated(root).Count(words.Contains);
        return enabled == 0 ? false : enabled == Associated(root).Count ? true : null;
    }

    public static void EnableFamily(List<string> words, string root, bool enable)
    {
        foreach (var word in Associated(root)) EnableWord(words, word, enable);
    }

    public static void EnableWord(List<string> words, string word, bool enable)
    {
        if (!enable) words.RemoveAll(entry => entry == word);
        else if (!words.Contains(word)) words.Add(word);
    }
}
