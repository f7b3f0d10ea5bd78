namespace CinemaGuard.Core.Media;

/// <summary>One stream of a file as ffprobe reports it.</summary>
public sealed record MediaStreamInfo
{
    /// <summary>The absolute stream index, as in <c>-map 0:N</c>.</summary>
    public int Index { get; init; }

    /// <summary>ffprobe's codec_type: video, audio, subtitle, data or attachment.</summary>
    public string CodecType { get; init; } = string.Empty;

    public string CodecName { get; init; } = string.Empty;
    public int? Channels { get; init; }
    public string? ChannelLayout { get; init; }
    public string? Language { get; init; }
    public string? Title { get; init; }

    /// <summary>MP4's track name; MP4 keeps no title, so the pipeline repeats it here.</summary>
    public string? HandlerName { get; init; }

    public double? StartTime { get; init; }
    public int? Height { get; init; }
    public bool IsDefault { get; init; }
    public bool IsForced { get; init; }
    public bool IsHearingImpaired { get; init; }
    public bool IsComment { get; init; }
    public bool IsVisualImpaired { get; init; }

    // Text tracks can be read and rewritten; image tracks (PGS, VobSub, DVB) need OCR.
    private static readonly string[] TextCodecs = ["subrip", "ass", "ssa", "mov_text", "webvtt", "text"];
    private static readonly string[] BitmapCodecs = ["hdmv_pgs_subtitle", "dvd_subtitle", "dvb_subtitle"];

    public bool IsSubtitle => CodecType == "subtitle";
    public bool IsTextSubtitle => IsSubtitle && TextCodecs.Contains(CodecName);
    public bool IsBitmapSubtitle => IsSubtitle && BitmapCodecs.Contains(CodecName);

    /// <summary>For the user, e.g. <c>eng, "Commentary", ac3 5.1(side), default, commentary</c>.</summary>
    public string Describe()
    {
        var parts = new List<string> { string.IsNullOrWhiteSpace(Language) ? "unknown language" : Language };
        if (!string.IsNullOrWhiteSpace(Title))
        {
            parts.Add("\"" + Title + "\"");
        }
        var layout = !string.IsNullOrWhiteSpace(ChannelLayout) ? ChannelLayout : Channels is { } count ? count + "-channel" : null;
        parts.Add(layout is null ? CodecName : CodecName + " " + layout);
        if (IsDefault) parts.Add("default");
        if (IsForced) parts.Add("forced");
        if (IsHearingImpaired) parts.Add("hearing impaired");
        if (IsVisualImpaired) parts.Add("visually impaired");
        if (IsComment) parts.Add("commentary");
        return string.Join(", ", parts);
    }
}
