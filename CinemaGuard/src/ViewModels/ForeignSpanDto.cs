namespace Cinema_Guard.ViewModels;

/// <summary>One stretch of dialogue in another language, as the language report shows it.</summary>
/// <param name="Range">"03:12:40 - 03:14:05".</param>
/// <param name="Language">The language's name and code.</param>
/// <param name="Segments">How many segments the stretch joins.</param>
/// <param name="EnglishText">The English pass's words for the same stretch.</param>
public sealed record ForeignSpanDto(string Range, string Language, string Segments, string Text, string EnglishText);
