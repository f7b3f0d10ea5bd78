namespace Cinema_Guard.ViewModels;

/// <summary>
/// What picking a model row came to: applied at once, blocked (the explanation says why), or waiting for
/// the user to agree to download <see cref="DownloadBytes"/> (the explanation says what).
/// </summary>
public sealed record SelectDecision(bool Applied, string? Explanation = null, long DownloadBytes = 0)
{
    /// <summary>Why the pick cannot be made now; null when it is not blocked.</summary>
    public string? Blocked => !Applied && DownloadBytes == 0 ? Explanation : null;

    /// <summary>The download the pick needs, to confirm; null when nothing has to be downloaded.</summary>
    public string? DownloadText => !Applied && DownloadBytes > 0 ? Explanation : null;
}
