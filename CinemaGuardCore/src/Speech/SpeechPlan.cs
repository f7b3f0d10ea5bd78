namespace CinemaGuard.Core.Speech;

/// <summary>
/// The passes the selected model makes over one film. The first is the primary pass; a second,
/// if present, is the multilingual one.
/// </summary>
public sealed record SpeechPlan(IReadOnlyList<SpeechPass> Passes)
{
    /// <summary>
    /// Throws when Passes is empty, so a plan must hold at least one pass.
    /// </summary>
    public SpeechPass Primary => Passes[0];

    /// <summary>
    /// Null when the plan has a single pass; any pass after the second is never exposed here.
    /// </summary>
    public SpeechPass Multilingual => Passes.Count > 1 ? Passes[1] : null;
}
