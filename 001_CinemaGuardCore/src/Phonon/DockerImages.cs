using System.Text.RegularExpressions;

namespace CinemaGuard.Core.Phonon;

/// <summary>Docker image tags: what to follow, and how to show a pull's progress.</summary>
public static class DockerImages
{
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

    /// <summary>The tag to run: what was configured, unless the recommendation is a
    /// newer version of the same repository. A tag that is not a version – or a
    /// different repository – is never overridden.</summary>
    public static string Follow(string configured, string recommended)
    {
        if (string.IsNullOrWhiteSpace(configured))
        {
            return recommended;
        }
        var (repository, tag) = Split(configured);
        var (family, newer) = Split(recommended);
        // Repositories match ignoring case; only a strictly newer version replaces the configured
        // tag.
        return string.Equals(repository, family, StringComparison.OrdinalIgnoreCase) && IsOlder(tag, newer)
            ? recommended
            : configured.Trim();
    }

    public static bool IsOlder(string tag, string than)
    {
        // Tags like "latest", "v1.2" or a bare "1" fail to parse, so they are never older.
        return Version.TryParse(tag, out var a) && Version.TryParse(than, out var b) && a < b;
    }
}

/// <summary>Turns the plain lines of <c>docker pull</c> into a percentage.
/// Each layer counts in steps – announced, downloaded, in place – so the figure
/// stays under 100 until every layer is finished.</summary>
public sealed partial class DockerPullProgress
{
    /// <summary>
    /// Layer id mapped to the furthest state seen: 0 announced, 1 downloaded, 2 in place.
    /// </summary>
    private readonly Dictionary<string, int> _layers = new(StringComparer.Ordinal);

    public int Layers => _layers.Count;

    public int Downloaded => _layers.Values.Count(state => state >= 1);

    /// <summary>True until the first layer has been announced: nothing to measure by.</summary>
    public bool IsIndeterminate => _layers.Count == 0;

    /// <summary>
    /// Each layer is worth 0 to 100. Example: states 2, 1 and 0 give 3 × 50 / 3 = 50 %.
    /// </summary>
    public double Percent => _layers.Count == 0
        ? 0.0
        : _layers.Values.Sum() * 50.0 / _layers.Count;

    /// <summary>Reads one pull line; reports whether it moved the count at all,
    /// which is all worth repainting for.</summary>
    public bool Feed(string line)
    {
        Match match = LayerLine().Match(line.Trim());
        if (!match.Success)
        {
            return false;
        }
        string layer = match.Groups[1].Value;
        // Every other status counts as announced.
        int state = match.Groups[2].Value.Trim() switch
        {
            "Already exists" or "Pull complete" => 2,
            "Download complete" or "Verifying Checksum" or "Extracting" => 1,
            _ => 0,
        };
        // The default of -1 lets a first sighting count even at state 0. States never move
        // backward.
        if (state <= _layers.GetValueOrDefault(layer, -1))
        {
            return false;
        }
        _layers[layer] = state;
        return true;
    }

    /// <summary>
    /// A line counts only when it starts with a 12-character lowercase hex layer id, then ": " and
    /// a status.
    /// </summary>
    [GeneratedRegex(@"^([0-9a-f]{12}): (.+)$")]
    private static partial Regex LayerLine();
}
