using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace CinemaGuard.Core.Phonon;

/// <summary>
/// Reads the layer-by-layer progress Docker prints on stderr while an image is
/// being pulled.
///
/// A pull of a GPU image moves several gigabytes and tells the person nothing
/// but the process running, which a good connection finishes while a bad one
/// spends an hour. Each layer of the image goes through a fixed sequence
/// (dockerd internal/jsonmessage/jsonmessage.go), so the layers already
/// downloaded divided by the layers the image has is a future-proof progress
/// measure of the whole pull:
///
/// <code>Waiting: <id>
/// Downloading: <id>  total_size  eta
/// Verifying Checksum: <id>
/// Download complete: <id>
/// Extracting: <id>   total_size, total_progress, eta
/// Pull complete: <id>
/// Already exists: <id></code>
/// </summary>
public sealed partial class DockerPullProgress
{
    /// <summary>
    /// State per layer id: 0 awaited, 1 downloaded, 2 in place.
    /// </summary>
    private readonly Dictionary<string, int> _layers = new(System.StringComparer.Ordinal);

    /// <summary>How far along the layer the line reports, by where the layer is.</summary>
    private static int StateOf(string status) => status switch
    {
        "Already exists" or "Pull complete" => 2,
        "Download complete" or "Verifying Checksum" or "Extracting" => 1,
        _ => 0,
    };

    /// <summary>
    /// Only lines starting with a 12-hex-digit layer id count; any other line is ignored.
    /// </summary>
    [GeneratedRegex(@"^([0-9a-f]{12}): (.+)$")]
    private static partial Regex LayerLine();

    /// <summary>How many layers the image has, once at least one has reported.</summary>
    public int Layers => _layers.Count;

    /// <summary>
    /// The layers that are there rather than being awaited: an existing layer is
    /// reported as soon as the engine knows the image's layer summary, so a
    /// count of downloaded ones alone would read as a transfer that is done
    /// while the heavy layers are still none of it.
    /// </summary>
    public int Downloaded => _layers.Values.Count(state => state >= 1);

    /// <summary>
    /// Until a layer reports, the total is unknown and progress cannot be shown as a fraction.
    /// </summary>
    public bool IsIndeterminate => _layers.Count == 0;

    /// <summary>
    /// Progress as a percentage of the pull; each layer is worth 0 to 100. Example: states 2, 1 and 0
    /// give 3 × 50 / 3 = 50 %.
    /// </summary>
    /// <remarks>
    /// Each layer counts twice. A pull runs in two phases, and the local half is
    /// the order of milliseconds on a fast disk while the network half is
    /// minutes: weighting a <c>Download complete</c> and a <c>Pull complete</c>
    /// line equally would put the bar according to the drive's speed instead of
    /// the connection's, so it has to count for both stages.
    /// </remarks>
    public double Percent => _layers.Count == 0 ? 0 : _layers.Values.Sum() * 50.0 / _layers.Count;

    /// <summary>
    /// Reads one stderr line. Returns <c>true</c> when the image's progress
    /// moved.
    /// </summary>
    public bool Feed(string line)
    {
        var match = LayerLine().Match(line.Trim());
        if (!match.Success) return false;

        var layer  = match.Groups[1].Value;
        var state  = StateOf(match.Groups[2].Value.Trim());
        // An unseen layer starts at -1, so its first line, even "Waiting", registers it and counts
        // toward Layers.
        var before = _layers.GetValueOrDefault(layer, -1);
        // A layer never moves backwards, so a late or repeated line cannot lower the percentage.
        if (state <= before) return false;

        _layers[layer] = state;
        return true;
    }
}
