using CinemaGuard.Core.Intervals;
using CinemaGuard.Core.Logging;
using CinemaGuard.Core.Media;
using CinemaGuard.Core.Models;
using CinemaGuard.Core.Phonon;
using System.Security.Cryptography;
using System.Text;

namespace CinemaGuard.Core.Pipeline;

/// <summary>One file in the batch and its accumulating state.</summary>
public sealed class MediaItem
{
    public MediaItem(string inputPath)
    {
        // The full path is taken once here, so the cache key, the sidecar paths and the stem all
        // come from the same absolute form whatever relative path was passed in.
        InputPath = Path.GetFullPath(inputPath);
        Stem = Path.GetFileNameWithoutExtension(InputPath);
        // A root path has no parent directory, so Folder falls back to empty instead of staying
        // null.
        Folder = Path.GetDirectoryName(InputPath) ?? string.Empty;
    }

    public string InputPath { get; }
    public string Stem { get; }
    public string Folder { get; }

    /// <summary>Where this file's sidecar is and where its one-word subtitles go: next to the video.</summary>
    public string SidecarPath => Path.ChangeExtension(InputPath, ".srt");
    public string OneWordPath => Path.ChangeExtension(InputPath, ".oneword.srt");

    /// <summary>Where Cinema Guard remembers what it learned about this file, so a detection
    /// that took an hour does not have to run again. Kept per file and OUTSIDE the video's
    /// folder, so it never sits next to a movie for the next scan to trip over and never
    /// pollutes a media server's library. Keyed on the path, because that is the only stable
    /// identity there is.</summary>
    public string CacheFolder => Path.Combine(CacheRoot, CacheKey(InputPath));
    public string GeneratedPath => Path.Combine(CacheFolder, "generated.srt");
    public string EnglishCachePath => Path.Combine(CacheFolder, "phonon-en.json");
    public string MultilingualCachePath => Path.Combine(CacheFolder, "phonon-ml.json");
    public string TranscriptCachePath => Path.Combine(CacheFolder, "transcript.json");

    /// <summary>Where a pass that uses <paramref name="cacheKey"/>'s model remembers its work. The English and
    /// multilingual Phonon models hear the same speech differently, and a transcript is the model's own, so
    /// each keeps its own file -- switching models must not hand one the other's leftovers.</summary>
    public string CachePathFor(string cacheKey) => cacheKey switch
    {
        PhononModels.English => EnglishCachePath,
        PhononModels.Multilingual => MultilingualCachePath,
        _ => TranscriptCachePath,
    };

    /// <summary>Whether any model's cache has something in it.</summary>
    public bool HasAnyTranscriptCache =>
        File.Exists(EnglishCachePath) || File.Exists(MultilingualCachePath) || File.Exists(TranscriptCachePath);
    public string LanguageReportPath => Path.Combine(CacheFolder, "languages.json");

    /// <summary>The cache folder's name: the file's name, shortened, plus a hash of its full path.</summary>
    internal static string CacheKey(string inputPath)
    {
        // The path binds the cache to this file, case-insensitively.
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(inputPath.ToUpperInvariant()))).Substring(0, 16).ToLowerInvariant();
        var name = Path.GetFileNameWithoutExtension(inputPath);
        // The name is capped at 40 characters so the folder name stays short under the cache root.
        // A 60-character name becomes its first 40 characters, then "-" and 16 hex digits.
        if (name.Length > 40) name = name.Substring(0, 40);
        // Trailing spaces and dots are trimmed because Windows drops them from folder names, and a
        // folder whose name ended in them would not be found again under the same name.
        return name.TrimEnd(' ', '.') + "-" + hash;
    }

    public void EnsureCacheFolder() => Directory.CreateDirectory(CacheFolder);

    /// <summary>Before this folder existed the files went next to the video. Pull them in, so the scan or the
    /// transcript or the chosen audio a run already paid for is still there the first time this version looks.</summary>
    public void MoveLegacyFiles()
    {
        (string Old, string New)[] legacy = new[]
        {
            (Path.ChangeExtension(InputPath, ".generated.srt"), GeneratedPath),
            (Path.ChangeExtension(InputPath, ".phonon-en.json"), EnglishCachePath),
            (Path.ChangeExtension(InputPath, ".phonon-ml.json"), MultilingualCachePath),
            (Path.ChangeExtension(InputPath, ".transcript.json"), TranscriptCachePath),
            (Path.ChangeExtension(InputPath, ".languages.json"), LanguageReportPath),
        };
        // Each file is moved in its own try, so one that is locked or denied does not stop the
        // rest from moving.
        foreach (var (old, target) in legacy)
        {
            try
            {
                if (!File.Exists(old)) continue;
                // The cache folder is made only when there is a legacy file to bring in, so a
                // video with nothing to move gets no empty folder.
                EnsureCacheFolder();
                // The one already in the cache is the newer one -- this version writes there now, so the one left
                // next to the video is left over from before, and writing it over the good run would throw that away.
                if (File.Exists(target) && File.GetLastWriteTimeUtc(target) >= File.GetLastWriteTimeUtc(old)) File.Delete(old);
                else File.Move(old, target, overwrite: true);
                Log.Info("Moved " + Path.GetFileName(old) + " into Cinema Guard's cache.");
            }
            catch (Exception ex)
            {
                Log.Warn("Could not move " + old + " into the cache: " + ex.Message);
            }
        }
    }

    public void DeleteCache()
    {
        try { if (Directory.Exists(CacheFolder)) Directory.Delete(CacheFolder, recursive: true); }
        catch (Exception ex) { Log.Warn("Could not delete the cache for " + Stem + ": " + ex.Message); }
    }

    /// <summary>Delete every cache folder that has not been written to for this long.</summary>
    public static void CleanupCache(TimeSpan maxAge)
    {
        try
        {
            if (!Directory.Exists(CacheRoot)) return;
            var cutoff = DateTime.UtcNow - maxAge;
            foreach (var folder in Directory.EnumerateDirectories(CacheRoot))
            {
                // A folder written at or after the cutoff is kept. TouchCache is what pushes a
                // cache that is in use past the cutoff, since reading files does not change the
                // folder's own write time.
                try { if (Directory.GetLastWriteTimeUtc(folder) >= cutoff) continue; Directory.Delete(folder, recursive: true); }
                catch (Exception ex) { Log.Warn("Could not delete the old cache " + folder + ": " + ex.Message); }
            }
        }
        catch (Exception ex) { Log.Warn("Could not scan the cache: " + ex.Message); }
    }

    /// <summary>Record that this video's cache was used just now, so the age-based sweep leaves it alone.</summary>
    public void TouchCache()
    {
        // Setting the folder's time by hand is the signal CleanupCache reads. Writing a file
        // inside only changes the folder's time when an entry is added or removed.
        try { if (Directory.Exists(CacheFolder)) Directory.SetLastWriteTimeUtc(CacheFolder, DateTime.UtcNow); }
        catch (Exception) { } // best effort, and the cache may be being rebuilt under us
    }

    public string? CustomSubtitlePath { get; set; } // set when the user picked a file
    public int? SubtitleStreamIndex { get; set; }   // set when the user picked an embedded track
    public string? SubtitleDetail { get; set; }     // e.g. "English, forced, 63 cues"

    /// <summary>Where this file's subtitles come from.</summary>
    public string SubtitleSource { get; set; } = "None";

    public const string SubtitleFileSource = "Subtitle file"; // kept as a constant so the worker and the UI agree
    public bool GenerateSubtitles { get; set; } = true;
    public bool ExtractSubtitles { get; set; } = true;
    public List<string> RunDetails { get; set; } = new();

    /// <summary>What the file's current or intended subtitles are, judged from the disk alone -- no network and no
    /// decoding, so it can answer between the work itself.</summary>
    public string SubtitleSourceOnDisk()
    {
        if (!string.IsNullOrWhiteSpace(CustomSubtitlePath) && File.Exists(CustomSubtitlePath)) return "Selected file";
        if (File.Exists(SidecarPath)) return SubtitleFileSource;
        if (File.Exists(GeneratedPath)) return "Generated";
        if (File.Exists(OneWordPath)) return "One-word subtitles";
        return "None";
    }

    // ---------- progress ----------

    public MediaStatus Status { get; set; } = MediaStatus.Waiting;
    public string StatusText { get; set; } = "Waiting";
    public double Progress { get; set; } // 0..100
    public DateTimeOffset? StartedAt { get; set; }
    public DateTimeOffset? FinishedAt { get; set; }
    public double ExpectedSeconds { get; set; } = 1;

    /// <summary>Time spent on this file so far (Running) or in total (Succeeded).</summary>
    public TimeSpan? Elapsed => StartedAt is { } start
        ? (FinishedAt ?? DateTimeOffset.Now) - start
        : null;

    /// <summary>Time left. A waiting file, or one barely started, is given what remains of its expected
    /// time; after that, the pace so far is blended in, weighing more as the file gets further along.</summary>
    public TimeSpan? EstimatedRemaining
    {
        get
        {
            if (Status == MediaStatus.Waiting) return TimeSpan.FromSeconds(ExpectedSeconds);
            if (Status != MediaStatus.Running || Elapsed is not { } elapsed) return null;
            // Progress is clamped to 0..1, so a value above 100 or below 0 cannot make the
            // remaining time negative or larger than expected.
            var fraction = Math.Clamp(Progress / 100, 0, 1);
            var whatRemainsIfYouAreSlow = ExpectedSeconds * (1 - fraction);
            // Below 2% the elapsed time says too little, and dividing by a fraction near zero
            // would blow the estimate up, so only the expected time is used.
            if (fraction < 0.02) return TimeSpan.FromSeconds(whatRemainsIfYouAreSlow);
            var whatRemainsIfAsFast = elapsed.TotalSeconds * (1 - fraction) / fraction;
            // The blend gives the observed pace weight equal to the fraction done. With 100 s
            // expected, 30 s elapsed and 50% done, both guesses are 30 s and 50 s, so 0.5·30 +
            // 0.5·50 = 40 s.
            return TimeSpan.FromSeconds(fraction * whatRemainsIfAsFast + (1 - fraction) * whatRemainsIfYouAreSlow);
        }
    }
    public string? Message { get; set; }
    public string? OutputPath { get; set; }
    public string? FallbackNote { get; set; }

    public MediaProbe? Probe { get; set; }
    public AudioSelection? Audio { get; set; }
    public HitSet? Hits { get; set; }
    public ScanResult? Scan { get; set; }
    public List<ForeignSpan> ForeignSpans { get; set; } = new(); // non-English passages, shared by subtitles and censoring
    public SyncFit SyncFit { get; set; } = SyncFit.Identity;
    public string Language { get; set; } = "und";

    public int HitCount => Hits?.HitCount ?? 0;
    public bool IsFinished => Status is MediaStatus.Succeeded or MediaStatus.Skipped or MediaStatus.Failed or MediaStatus.Cancelled;

    public string StatusLabel => Status switch
    {
        MediaStatus.Waiting => "Waiting",
        MediaStatus.Running => StatusText,
        MediaStatus.Succeeded => "Done",
        MediaStatus.Skipped => "Skipped",
        MediaStatus.Failed => "Failed",
        MediaStatus.Cancelled => "Cancelled",
        MediaStatus.Scanned => Scan?.Reviewed == true ? "Reviewed" : "Ready for review",
        _ => StatusText,
    };

    /// <summary>Drop a scan's result so the next run redoes the work. Does nothing while the file is running
    /// or when there is no scan.</summary>
    public void DropScan()
    {
        // Changing a running file's scan would race the worker still filling it in.
        if (Scan == null || Status == MediaStatus.Running) return;
        Scan = null;
        Hits = null;
        Status = MediaStatus.Waiting;
        StatusText = "Waiting";
        Message = null;
        Progress = 0;
    }

    public static string CacheRoot { get; set; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CinemaGuard", "cache");
}
