using System;

namespace CinemaGuard.Core.Phonon;

/// <summary>
/// What it means for the Docker image a person configured to be "the recommended
/// one" when that tag is moved to a newer line. A setting on an older version
/// of the recommended image follows it; any other image keeps what the person
/// gave it.
/// </summary>
public static partial class DockerImages
{
    /// <summary>
    /// The image to run for <paramref name="configured"/>, where
    /// <paramref name="recommended"/> is what this build's native libraries were
    /// compiled against.
    ///
    /// A setting that has never been written is the recommended image.
    ///
    /// Any other tag is followed only while it names an older version of the
    /// same image than the recommendation. An image that is beyond the
    /// recommendation, of a different image, or not a version tag at all keeps
    /// the tag the person gave it.
    /// </summary>
    public static string Follow(string? configured, string recommended)
    {
        // Empty or blank settings count as never written.
        if (string.IsNullOrWhiteSpace(configured)) return recommended;

        var (image, tag)     = Split(configured);
        var (rImage, rTag)   = Split(recommended);
        // Image names compare without case; a tag that fails to parse as a version is never older,
        // so the setting is kept.
        if (!string.Equals(image, rImage, StringComparison.OrdinalIgnoreCase) || !IsOlder(tag, rTag))
            return configured.Trim();

        // Only an older version of the same image is moved to the recommendation.
        return recommended;
    }
}
