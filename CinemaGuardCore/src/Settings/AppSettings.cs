using System.Text.Json;
using System.Text.Json.Serialization;
using CinemaGuard.Core.Speech;

namespace CinemaGuard.Core.Settings;

/// <summary>
/// Everything the user can set, saved as JSON by SettingsService. A new instance holds the
/// recommended defaults, so a value missing from an older file reads as its default.
/// </summary>
public sealed class AppSettings
{
    /// <summary>The affix used when the user's own is empty or holds nothing a file name can carry.</summary>
    private const string DefaultAffix = "-censored";

    // ── Filter ──────────────────────────────────────────────────

    /// <summary>Entries that mute the whole line (segment or cue) holding them.</summary>
    public List<string> WordsFull { get; set; } = [];

    /// <summary>Entries that mute only the word itself; every built-in family by default.</summary>
    public List<string> WordsSingle { get; set; } = [.. FilterCatalog.Roots.SelectMany(FilterCatalog.Associated)];

    // ── Muting ──────────────────────────────────────────────────

    public int EstimatedPadBeforeMs { get; set; } = 300;
    public int EstimatedPadAfterMs { get; set; } = 300;
    public int WordPadBeforeMs { get; set; } = 100;
    public int WordPadAfterMs { get; set; } = 100;
    public int LinePadBeforeMs { get; set; }
    public int LinePadAfterMs { get; set; }
    public int MuteFadeMs { get; set; } = 20;
    public bool MuteVocalsOnly { get; set; }
    public bool ReviewBeforeCensoring { get; set; }
    public bool SkipMediaNoSwearing { get; set; } = true;

    // ── Speech ──────────────────────────────────────────────────

    /// <summary>"remote", "pair-phonon-2.5" or a SpeechCatalog id.</summary>
    public string SpeechModel { get; set; } = SpeechCatalog.PairId;
    /// <summary>The chosen variant id per model id.</summary>
    public Dictionary<string, string> SpeechVariants { get; set; } = [];
    /// <summary>What this computer offers, detected on the first run; null until then.</summary>
    public HardwareInfo? Hardware { get; set; }
    public PhononRuntimeMode PhononRuntime { get; set; }
    public string PhononHotwords { get; set; } = string.Empty;
    public DownmixMode DialogueDownmix { get; set; }
    public double MaxCps { get; set; } = 17;
    public bool SubtitleGuidedSpeech { get; set; }
    /// <summary>The 2000 ms the settings page falls back to for a cleared box.</summary>
    public int SubtitleGuidedPadMs { get; set; } = 2000;
    public bool TrustSubtitlesOnScreen { get; set; }
    public bool MatchSubtitleWordCounts { get; set; }
    public bool AlignSubtitleFiles { get; set; } = true;
    public bool AlwaysOverwriteSubtitles { get; set; }
    public bool KeepTranscripts { get; set; } = true;
    public string RemoteUrl { get; set; } = string.Empty;
    public string RemoteModel { get; set; } = string.Empty;
    /// <summary>Protected with RemoteTranscriber.Protect; never the plain key.</summary>
    public string RemoteApiKeyProtected { get; set; } = string.Empty;
    /// <summary>0 sends each film in one piece.</summary>
    public int RemoteMaxUploadMb { get; set; }

    // ── Processing and output ───────────────────────────────────

    public string PreferredLanguage { get; set; } = "en";
    public bool ExtractSubtitlesForNewFiles { get; set; } = true;
    public bool GenerateSubtitlesForNewFiles { get; set; } = true;
    public bool SkipAlreadyProcessed { get; set; } = true;
    public bool DeleteOriginalFiles { get; set; }
    public bool DeleteOriginalsPermanently { get; set; }
    public bool KeepWorkFiles { get; set; }
    public bool ForceSameAudioEncoding { get; set; } = true;
    public bool KeepOriginalAudio { get; set; }
    public bool KeepOtherAudioTracks { get; set; }
    public OutputContainer OutputContainer { get; set; }
    public string CustomAffix { get; set; } = DefaultAffix;
    public bool AspectRatio { get; set; }
    public int AspectRatioWidth { get; set; } = 16;
    public int AspectRatioHeight { get; set; } = 9;

    // ── Subtitles ───────────────────────────────────────────────

    public bool CreateSubtitles { get; set; } = true;
    /// <summary>The pipeline's name for <see cref="CreateSubtitles"/>.</summary>
    [JsonIgnore]
    public bool CreatesSubtitles => CreateSubtitles;
    public SubtitleOutputType SubtitleOutput { get; set; } = SubtitleOutputType.Censored;
    public ShownSubtitles ShowSubtitles { get; set; }
    public bool EmbedSubtitles { get; set; } = true;
    public bool KeepForcedSubtitles { get; set; } = true;
    public bool KeepOtherSubtitles { get; set; }
    public bool SpliceForeignCues { get; set; }
    public bool WriteOneWordSrt { get; set; }
    public bool RetimeOutputSubtitles { get; set; } = true;
    public string CensorCharacter { get; set; } = "*";

    // ── Tools ───────────────────────────────────────────────────

    public string FfmpegPath { get; set; } = string.Empty;
    public string FfprobePath { get; set; } = string.Empty;
    public string DockerPath { get; set; } = string.Empty;
    public string DockerImage { get; set; } = "ghcr.io/velvavex/phonon-cuda:1.0.11";
    public bool StartDockerDesktop { get; set; } = true;
    public string LocalFermionPath { get; set; } = string.Empty;
    public string SubloaderPath { get; set; } = string.Empty;

    // ── App state ───────────────────────────────────────────────

    public bool FirstRun { get; set; } = true;
    public bool SetupGuideShown { get; set; }
    /// <summary>Null until the first start has run: a first install is told from an update by it.</summary>
    public string? LastRunVersion { get; set; }
    public string? PendingUpdateVersion { get; set; }

    public static AppSettings CreateDefault() => new();

    /// <summary>A deep copy, made by a round trip through JSON.</summary>
    public AppSettings Clone() => JsonSerializer.Deserialize<AppSettings>(JsonSerializer.Serialize(this))!;

    /// <summary>The character that replaces each letter of a masked word; '*' when none is set.</summary>
    public char MaskCharacter() => string.IsNullOrWhiteSpace(CensorCharacter) ? '*' : CensorCharacter.Trim()[0];

    /// <summary>One sentence per value the pipeline cannot work with; empty when all is well.</summary>
    public IReadOnlyList<string> Validate()
    {
        var errors = new List<string>();
        foreach (var (name, value) in new[]
        {
            ("pad before an estimated word", EstimatedPadBeforeMs), ("pad after an estimated word", EstimatedPadAfterMs),
            ("pad before a word", WordPadBeforeMs), ("pad after a word", WordPadAfterMs),
            ("pad before a line", LinePadBeforeMs), ("pad after a line", LinePadAfterMs),
            ("fade", MuteFadeMs), ("subtitle-guided padding", SubtitleGuidedPadMs),
        })
        {
            if (value is < 0 or > 10000) errors.Add($"The {name} must be between 0 and 10000 ms.");
        }
        // CueBuilder divides by it; a cleared box gives NaN, which this also refuses.
        if (!(MaxCps > 0)) errors.Add("The maximum characters per second must be more than 0.");
        if (AspectRatio && (AspectRatioWidth <= 0 || AspectRatioHeight <= 0))
            errors.Add("Both sides of the aspect ratio must be more than 0.");
        if (CensorCharacter.Trim().Length != 1) errors.Add("The censor character must be one character.");
        if (!string.IsNullOrWhiteSpace(RemoteUrl)
            && !(Uri.TryCreate(RemoteUrl.Trim(), UriKind.Absolute, out var url) && (url.Scheme == Uri.UriSchemeHttp || url.Scheme == Uri.UriSchemeHttps)))
            errors.Add("The server address must start with http:// or https://.");
        return errors;
    }

    /// <summary>
    /// Both word lists upper-cased and trimmed, without blanks or repeats. The lists are cleaned in
    /// place, so the Filter page's rows go on editing the lists these settings hold.
    /// </summary>
    public void Normalise()
    {
        Clean(WordsFull);
        Clean(WordsSingle);

        static void Clean(List<string> words)
        {
            List<string> clean = [.. words.Select(word => word.Trim().ToUpperInvariant()).Where(word => word.Length > 0).Distinct(StringComparer.Ordinal)];
            words.Clear();
            words.AddRange(clean);
        }
    }

    /// <summary>
    /// The affix with every character a Windows file name cannot hold removed; the default affix
    /// when nothing is left.
    /// </summary>
    public static string SanitiseAffix(string affix)
    {
        var clean = new string((affix ?? string.Empty).Where(c => !char.IsControl(c) && !"<>:\"/\\|?*".Contains(c)).ToArray());
        return string.IsNullOrWhiteSpace(clean) ? DefaultAffix : clean;
    }
}
