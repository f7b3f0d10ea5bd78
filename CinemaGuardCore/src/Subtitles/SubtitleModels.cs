/*
 * Holds one subtitle cue as two TimeSpan bounds plus text, and a record pairing a format with its
 * cues and raw text.
 */
namespace CinemaGuard.Core.Subtitles;

public sealed class Cue
{
    public TimeSpan Start { get; set; }
    public TimeSpan End { get; set; }
    public string Text { get; set; } = string.Empty;

    /// <summary>
    /// Both seconds properties read and replace the same TimeSpan, so the two views always agree.
    /// </summary>
    public double StartSeconds
    {
        get => Start.TotalSeconds;
        set => Start = TimeSpan.FromSeconds(value);
    }

    public double EndSeconds
    {
        get => End.TotalSeconds;
        set => End = TimeSpan.FromSeconds(value);
    }

    /// <summary>
    /// Every member is a value or string, so the copy shares nothing mutable.
    /// </summary>
    public Cue Clone() => new() { Start = Start, End = End, Text = Text };
    public override string ToString() => $"{Start:hh\\:mm\\:ss\\.fff} --> {End:hh\\:mm\\:ss\\.fff} {Text}";
}

public sealed record SubtitleDocument(SubtitleFormat Format, List<Cue> Cues, string RawText);
