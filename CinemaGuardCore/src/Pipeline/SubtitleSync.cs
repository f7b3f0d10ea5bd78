using System.Globalization;
using CinemaGuard.Core.Intervals;
using CinemaGuard.Core.Subtitles;

namespace CinemaGuard.Core.Pipeline;

/// <summary>Fit subtitle timing onto audio by matching speech windows.
/// The first version of the file is kept beside the new one.</summary>
public static class SubtitleSync
{
    /// <summary>How many stretches detect the clock, and how long each stretch is.</summary>
    public const int StretchCount = 10;
    public const double StretchSeconds = 60.0;

    /// <summary>Below this difference the file counts as already on step –
    /// nothing to retime and no backup copy to keep.</summary>
    public const double InStepSeconds = 0.2;

    /// <summary>Appended to the file's name for the kept old version.</summary>
    public const string BackupTag = ".original";

    /// <summary>The file to retime: an added custom file if there is one, else the
    /// default external file. Null when none exists.</summary>
    public static string? FileFor(MediaItem item) =>
        !string.IsNullOrWhiteSpace(item.CustomSubtitlePath) && File.Exists(item.CustomSubtitlePath)
            ? item.CustomSubtitlePath
            : File.Exists(item.SidecarPath) ? item.SidecarPath : null;

    /// <summary>Where the pre-sync copy is kept: "Movie.srt" -> "Movie.original.srt",
    /// next to the original.</summary>
    public static string BackupPathFor(string subtitlePath) =>
        Path.Combine(Path.GetDirectoryName(subtitlePath) ?? string.Empty,
            Path.GetFileNameWithoutExtension(subtitlePath) + BackupTag + Path.GetExtension(subtitlePath));

    /// <summary>Evenly spaced windows across the film where the subtitles promise speech.
    /// When the subtitled range is too short for spaced windows, one window covering
    /// the whole range comes out instead.</summary>
    public static List<AudioWindow> Stretches(IReadOnlyList<Cue> cues, double duration,
        int count = StretchCount, double length = StretchSeconds)
    {
        // Zero-length and blank cues would draw windows toward stretches with nothing to hear, so
        // they are dropped before any position is read.
        List<Cue> ordered = cues.Where(cue => cue.End > cue.Start && cue.Text.Trim().Length > 0)
            .OrderBy(cue => cue.Start).ToList();
        if (ordered.Count == 0)
        {
            // No usable cue means no window, not an error.
            return new List<AudioWindow>();
        }
        double first = Math.Max(0.0, ordered[0].StartSeconds);
        double last = ordered.Max(cue => cue.EndSeconds);
        if (duration > 0.0)
        {
            last = Math.Min(last, duration);
        }
        // Happens when every cue starts at or after the film's end; then the whole film, 0 to
        // duration, is searched instead.
        if (last <= first)
        {
            last = duration;
            first = 0.0;
        }
        // With the defaults this is 10 × 60 × 1.5 = 900 s. A subtitled range of 15 minutes or less
        // gives one window, padded 10 s on each side.
        if (last - first <= count * length * 1.5)
        {
            return GuidedSpeech.Merge(new[] { new AudioWindow(first - 10.0,
                last + 10.0) }, duration);
        }
        // Example: range 600–6600 s gives a stride of 600 s. Each window may start anywhere from
        // its slot's start to 540 s later, so it ends inside its own slot.
        double stride = (last - first) / count;
        var picked = new List<AudioWindow>(count);
        for (int index = 0; index < count; index++)
        {
            double from = first + index * stride;
            double latest = from + stride - length;
            double best = from;
            // Starting below any possible score lets the slot's own start win when no cue begins
            // in the slot.
            int bestScore = -1;
            // Count subtitle text, not how many cues it is cut into: the same
            // sentence counts once whether the file carries a line or ten words.
            foreach (double candidate in ordered.Where(cue => cue.StartSeconds >= from && cue.StartSeconds <= latest)
                         .Select(cue => cue.StartSeconds).Prepend(from))
            {
                // Only cues that start inside the window count, even if they run past its end.
                int score = ordered.Where(cue => cue.StartSeconds >= candidate && cue.StartSeconds < candidate + length)
                    .Sum(cue => cue.Text.Length);
                // Strict comparison keeps the earliest candidate on a tie.
                if (score > bestScore) { best = candidate; bestScore = score; }
            }
            picked.Add(new AudioWindow(best, best + length));
        }
        return GuidedSpeech.Merge(picked, duration);
    }

    /// <summary>How the subtitles sit against the film at the start and the end.</summary>
    public static (double Start, double End) Shifts(IReadOnlyList<Cue> cues, SyncFit fit)
    {
        // A rejected fit reports zero shift, which InStep reads as already on step.
        if (cues.Count == 0 || !fit.Accepted)
        {
            return (0.0, 0.0);
        }
        double first = cues.Min(cue => cue.StartSeconds);
        double last = cues.Max(cue => cue.EndSeconds);
        // Positive means the film's speech comes later than the subtitles say.
        return (fit.Map(first) - first, fit.Map(last) - last);
    }

    /// <summary>Both ends within 0.2 s: close enough, and saving then would mean a
    /// backup copy of a file that never was off.</summary>
    public static bool InStep((double Start, double End) shifts)
    {
        return Math.Abs(shifts.Start) < InStepSeconds && Math.Abs(shifts.End) < InStepSeconds;
    }

    /// <summary>The same cues with their timing laid onto the film's clock.</summary>
    public static List<Cue> Retime(IReadOnlyList<Cue> cues, SyncFit fit)
    {
        return cues.Select(cue =>
        {
            double start = Math.Max(0.0, fit.Map(cue.StartSeconds));
            // Each cue keeps at least 1 ms of length, even if the mapping folds or reverses it.
            double end = Math.Max(start + 0.001, fit.Map(cue.EndSeconds));
            return new Cue { StartSeconds = start, EndSeconds = end, Text = cue.Text };
        }).ToList();
    }

    /// <summary>Puts the new subtitles in place of the file and returns the old
    /// copy's path. The old version comes back from that copy.</summary>
    public static string Save(string subtitlePath, IReadOnlyList<Cue> synced)
    {
        string backup = BackupPathFor(subtitlePath);
        // The new text goes to a side file first, so a failed write never touches the subtitle
        // file.
        string temp = subtitlePath + ".sync.tmp";
        SrtWriter.Write(temp, synced);
        try
        {
            // An existing copy is the first version and is never replaced.
            if (File.Exists(backup))
            {
                // Keeping the very first version: only this one counts as original.
                File.Move(temp, subtitlePath, overwrite: true);
            }
            else
            {
                File.Move(subtitlePath, backup);
                // If the new file cannot take its place, the original is moved back before the
                // error goes on.
                try { File.Move(temp, subtitlePath); }
                catch { File.Move(backup, subtitlePath); throw; }
            }
        }
        catch
        {
            // Any failure removes the side file and rethrows.
            if (File.Exists(temp))
            {
                File.Delete(temp);
            }
            throw;
        }
        // The same path is returned whether the copy was made now or earlier.
        return backup;
    }

    /// <summary>Says how far the speech jumped for one end window.</summary>
    public static string DescribeShift(double seconds)
    {
        // Anything that would print as 0.0 gets words instead.
        if (Math.Abs(seconds) < 0.05)
        {
            return "less than 0.1 s";
        }
        // Invariant culture keeps a point as the decimal mark whatever the system locale.
        return string.Create(CultureInfo.InvariantCulture,
            $"{Math.Abs(seconds):0.0} s {(seconds > 0.0 ? "later" : "earlier")}");
    }
}

/// <summary>What syncing a subtitle file came to (SubtitleSyncResult.Outcome).</summary>
public enum SubtitleSyncOutcome
{
    /// <summary>Both ends were within <see cref="SubtitleSync.InStepSeconds"/>: the file was left as it is.</summary>
    AlreadyInSync
}
