namespace CinemaGuard.Core.Phonon;

/// <summary>
/// What language a piece of dialogue is in and how sure we are, used to tell a foreign-language stretch from ordinary English.
/// </summary>
/// <param name="Code">A language code, such as <c>ja</c> or <c>fr</c>.</param>
/// <param name="Name">A display name, such as "Japanese".</param>
/// <param name="Confidence">0–1: how strongly the text pointed at this language.</param>
/// <param name="IsKnown">False when there wasn't enough to classify at all.</param>
public sealed record LanguageGuess(string Code, string Name, double Confidence, bool IsKnown)
{
    /// <summary>No guess could be made.</summary>
    public static LanguageGuess Unknown { get; } = new("und", "Unknown", 0, false);

    /// <summary>True when the line is English.</summary>
    public bool IsEnglish => Code == "en";
}
