namespace CinemaGuard.Core.Subtitles;

/// <summary>One place in a text where an entry was found: where it starts, how long it runs and
/// the entry (upper-cased, single-spaced) that matched.</summary>
public readonly record struct WordMatch(int Index, int Length, string Entry)
{
    /// <summary>The index just past the match, so a match covers <c>[Index, End)</c>.</summary>
    public int End => Index + Length;
}
