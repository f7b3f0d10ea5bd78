/*
 * Lists the subtitle file formats handled: SRT, WebVTT, and ASS.
 */
namespace CinemaGuard.Core.Subtitles;

public enum SubtitleFormat
{
    Srt,
    Vtt,
    Ass
}
