namespace Cinema_Guard.ViewModels;

/// <summary>One release in the notes: its version as the app shows it (the title), its date and what changed.</summary>
public sealed record ChangelogEntry(string Title, string? Date, IReadOnlyList<string> Changes);

/// <summary>The release notes that ship with the app, shown under "What's new".</summary>
public static class Changelog
{
    /// <summary>Newest first; each release adds its entry at the top. No release has notes yet.</summary>
    public static IReadOnlyList<ChangelogEntry> Entries { get; } = [];

    /// <summary>
    /// The releases after <paramref name="previous"/> up to and including <paramref name="current"/>, newest
    /// first; every release up to <paramref name="current"/> when the previous version is unknown, and at most
    /// <paramref name="limit"/> of them when one is given.
    /// </summary>
    public static IReadOnlyList<ChangelogEntry> Since(string? previous, string current, int? limit)
    {
        var after = previous is null ? null : Parse(previous);
        var upTo = Parse(current);
        var entries = Entries.Where(entry => Parse(entry.Title) is { } version
            && (after is null || version > after) && (upTo is null || version <= upTo));
        return [.. limit is { } count ? entries.Take(count) : entries];
    }

    // Versions read as CoreInfo.DisplayVersion writes them ("1.4", "1.4.2"); a pre-release tag is ignored.
    private static Version? Parse(string text) => Version.TryParse(text.Split('-')[0], out var version) ? version : null;
}
