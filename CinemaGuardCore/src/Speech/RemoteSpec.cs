namespace CinemaGuard.Core.Speech;

/// <summary>
/// Settings for a server that speaks the OpenAI transcription protocol.
/// </summary>
public sealed record RemoteSpec(string Url, string Model, string ApiKey, int MaxUploadMb, string Hotwords)
{
    /// <summary>
    /// The URL as typed: a bare server, its /v1 root, or the full transcriptions path.
    /// </summary>
    public string Endpoint
    {
        get
        {
            // Surrounding spaces and trailing slashes are dropped first, so "host/v1/" becomes
            // "host/v1/audio/transcriptions".
            var url = Url.Trim().TrimEnd('/');
            if (url.EndsWith("/audio/transcriptions", StringComparison.OrdinalIgnoreCase)) return url;
            if (url.EndsWith("/v1", StringComparison.OrdinalIgnoreCase)) return url + "/audio/transcriptions";
            return url + "/v1/audio/transcriptions";
        }
    }

    /// <summary>
    /// Url is normalised the same way, so typing a trailing slash does not create a separate cache
    /// entry.
    /// </summary>
    public string CacheKey => "remote:" + Url.Trim().TrimEnd('/') + ":" + Model;
}
