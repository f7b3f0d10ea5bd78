namespace CinemaGuard.Core.Phonon;

/// <summary>Docker image tags: what to follow.</summary>
public static partial class DockerImages
{
    /// <summary>An image reference split into its name and tag; without a tag it is <c>latest</c>.</summary>
    public static (string Repository, string Tag) Split(string image)
    {
        string trimmed = image.Trim();
        // Example: "localhost:5000/app" has its colon before the slash, so the result is
        // ("localhost:5000/app", "latest").
        int slash = trimmed.LastIndexOf('/');
        int colon = trimmed.LastIndexOf(':');
        // A colon before the last slash belongs to a registry port, not a tag.
        return colon > slash ? (trimmed[..colon], trimmed[(colon + 1)..]) : (trimmed, "latest");
    }

    /// <summary>
    /// Whether <paramref name="tag"/> is an earlier release than
    /// <paramref name="than"/>, for the versions this adapter's images use: two
    /// or three numeric parts.
    /// </summary>
    public static bool IsOlder(string tag, string than)
    {
        // Tags like "latest", "v1.2" or a bare "1" fail to parse, so they are never older.
        return Version.TryParse(tag, out var a) && Version.TryParse(than, out var b) && a < b;
    }
}
