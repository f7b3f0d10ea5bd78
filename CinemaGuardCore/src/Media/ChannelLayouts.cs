namespace CinemaGuard.Core.Media;

/// <summary>FFmpeg's channel layouts: which channels a track has, in order, and where the dialogue is.</summary>
public static class ChannelLayouts
{
    // FFmpeg's names and channel order (ffmpeg -layouts), as channelsplit and join need them.
    private static readonly Dictionary<string, string[]> Layouts = new(StringComparer.OrdinalIgnoreCase)
    {
        ["mono"] = ["FC"],
        ["stereo"] = ["FL", "FR"],
        ["2.1"] = ["FL", "FR", "LFE"],
        ["3.0"] = ["FL", "FR", "FC"],
        ["3.0(back)"] = ["FL", "FR", "BC"],
        ["4.0"] = ["FL", "FR", "FC", "BC"],
        ["quad"] = ["FL", "FR", "BL", "BR"],
        ["quad(side)"] = ["FL", "FR", "SL", "SR"],
        ["3.1"] = ["FL", "FR", "FC", "LFE"],
        ["5.0"] = ["FL", "FR", "FC", "BL", "BR"],
        ["5.0(side)"] = ["FL", "FR", "FC", "SL", "SR"],
        ["4.1"] = ["FL", "FR", "FC", "LFE", "BC"],
        ["5.1"] = ["FL", "FR", "FC", "LFE", "BL", "BR"],
        ["5.1(side)"] = ["FL", "FR", "FC", "LFE", "SL", "SR"],
        ["6.0"] = ["FL", "FR", "FC", "BC", "SL", "SR"],
        ["6.1"] = ["FL", "FR", "FC", "LFE", "BC", "SL", "SR"],
        ["6.1(back)"] = ["FL", "FR", "FC", "LFE", "BL", "BR", "BC"],
        ["7.0"] = ["FL", "FR", "FC", "BL", "BR", "SL", "SR"],
        ["7.1"] = ["FL", "FR", "FC", "LFE", "BL", "BR", "SL", "SR"],
        ["7.1(wide)"] = ["FL", "FR", "FC", "LFE", "BL", "BR", "FLC", "FRC"],
        ["7.1(wide-side)"] = ["FL", "FR", "FC", "LFE", "FLC", "FRC", "SL", "SR"],
    };

    private static readonly Dictionary<string, string> Names = new(StringComparer.Ordinal)
    {
        ["FL"] = "Front left", ["FR"] = "Front right", ["FC"] = "Front centre", ["LFE"] = "Low frequency (subwoofer)",
        ["BL"] = "Back left", ["BR"] = "Back right", ["BC"] = "Back centre", ["SL"] = "Side left", ["SR"] = "Side right",
        ["FLC"] = "Front left of centre", ["FRC"] = "Front right of centre",
    };

    /// <summary>The centre and the front channels that carry dialogue with it in a film mix.</summary>
    public static IReadOnlyList<string> DialogueChannels { get; } = ["FC", "FL", "FR", "FLC", "FRC"];

    /// <summary>The layout's channels in order, or null when the layout is unknown (e.g. "6 channels", or a custom "2 channels (FC+LFE)").</summary>
    public static IReadOnlyList<string>? ChannelsFor(string? layout) =>
        layout is not null && Layouts.TryGetValue(layout.Trim(), out var channels) ? channels : null;

    public static bool HasFrontCenter(string? layout) => ChannelsFor(layout)?.Contains("FC") == true;

    /// <summary>Whether the dialogue has a channel of its own: a centre beside other channels.</summary>
    public static bool CanSplitVocals(string? layout) => ChannelsFor(layout) is { Count: > 1 } channels && channels.Contains("FC");

    /// <summary>A track's channels, or none when its layout is unknown.</summary>
    public static IReadOnlyList<string> ChannelsOf(MediaStreamInfo stream) => ChannelsFor(stream.ChannelLayout) ?? [];

    /// <summary>For the user, e.g. "Front centre (FC)".</summary>
    public static string Describe(string channel) =>
        Names.TryGetValue(channel, out var name) ? name + " (" + channel + ")" : channel;
}
