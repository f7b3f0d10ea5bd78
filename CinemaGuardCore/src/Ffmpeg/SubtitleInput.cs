namespace CinemaGuard.Core.Ffmpeg;

/// <summary>A subtitle file to add to the output, with its track title, language and flags.</summary>
/// <param name="Forced">Marked forced: shown whatever the player's subtitle setting.</param>
/// <param name="Shown">Wanted as the default track (see EncodeRequest.ShownSubtitle).</param>
public sealed record SubtitleInput(string Path, string Title, string Language, bool Forced, bool Shown);
