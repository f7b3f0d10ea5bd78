namespace CinemaGuard.Core.Speech;

/// <summary>One file of a model download.</summary>
public sealed record DownloadFile(string Url, string RelativePath, long Size, string? Sha256 = null);
