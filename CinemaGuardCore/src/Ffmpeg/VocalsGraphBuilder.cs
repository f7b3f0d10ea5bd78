/*
 * Builds a filter graph that splits one audio stream into named channels. Listed ranges are muted
 * per channel through MuteFilterWriter.AppendMutes, other channels pass through anull, and all are
 * joined back in the same layout as [muted]. Write saves the graph text to a file.
 */
using System.Text;
using CinemaGuard.Core.Intervals;

namespace CinemaGuard.Core.Ffmpeg;

public static class VocalsGraphBuilder
{
    public static string Build(
        int audioOrdinal,
        string channelLayout,
        IReadOnlyList<string> channels,
        IReadOnlyDictionary<string, IReadOnlyList<TimeRange>> rangesByChannel,
        double fadeSeconds = 0)
    {
        if (channels.Count == 0) throw new ArgumentException("A channel layout is required.", nameof(channels));

        // Split outputs are labelled in the order of channels, so that list is expected to follow
        // the layout's channel order.
        var builder = new StringBuilder($"[0:a:{audioOrdinal}]channelsplit=channel_layout={channelLayout}");
        foreach (var channel in channels) builder.Append($"[{channel}]");
        builder.Append(';');

        foreach (var channel in channels)
        {
            var output = channel + "m";
            // A channel missing from the dictionary or with no ranges is passed through unchanged.
            if (rangesByChannel.TryGetValue(channel, out var ranges) && ranges.Count > 0)
            {
                builder.Append($"[{channel}]");
                MuteFilterWriter.AppendMutes(builder, ranges, fadeSeconds);
                // Removes the trailing comma that AppendMutes leaves.
                builder.Length--;
                builder.Append($"[{output}];");
            }
            else
            {
                builder.Append($"[{channel}]anull[{output}];");
            }
        }

        foreach (var channel in channels) builder.Append($"[{channel}m]");
        builder.Append($"join=inputs={channels.Count}:channel_layout={channelLayout}:map=");
        // Example: FL, FR, FC gives 0.0-FL|1.0-FR|2.0-FC, mapping input i's only channel back to
        // its named position.
        builder.Append(string.Join("|", channels.Select((channel, index) => $"{index}.0-{channel}")));
        builder.Append("[muted]");
        return builder.ToString();
    }

    public static void Write(
        string path,
        int audioOrdinal,
        string channelLayout,
        IReadOnlyList<string> channels,
        IReadOnlyDictionary<string, IReadOnlyList<TimeRange>> rangesByChannel,
        double fadeSeconds = 0)
        => File.WriteAllText(path, Build(audioOrdinal, channelLayout, channels, rangesByChannel, fadeSeconds));
}
