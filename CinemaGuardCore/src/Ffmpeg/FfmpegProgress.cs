/*
 * Parses ffmpeg progress output one key=value line at a time through Feed, keeping the latest
 * elapsed seconds, speed text and completion flag. Percent is derived from the elapsed time and
 * the duration passed to the constructor.
 */
using System.Globalization;

namespace CinemaGuard.Core.Ffmpeg;

public sealed class FfmpegProgress
{
    private readonly double durationSeconds;

    public FfmpegProgress(double durationSeconds) => this.durationSeconds = durationSeconds;

    public double Percent { get; private set; }

    public double Seconds { get; private set; }

    public string? Speed { get; private set; }

    public bool Completed { get; private set; }

    public void Feed(string line)
    {
        if (string.IsNullOrWhiteSpace(line)) return;
        int separator = line.IndexOf('=');
        // A missing '=' gives -1 and a leading '=' gives 0, so lines with no key are ignored.
        if (separator <= 0) return;
        string key = line[..separator].Trim();
        string value = line[(separator + 1)..].Trim();

        // Both keys are divided by one million, so both are read as microseconds: 90000000 becomes
        // 90 s.
        if ((key == "out_time_us" || key == "out_time_ms")
            && long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out long microseconds)
            && microseconds >= 0)
        {
            Seconds = microseconds / 1_000_000d;
            UpdatePercent();
        }
        else if (key == "out_time"
            && TimeSpan.TryParse(value, CultureInfo.InvariantCulture, out var elapsed))
        {
            Seconds = elapsed.TotalSeconds;
            UpdatePercent();
        }
        else if (key == "speed")
        {
            Speed = value;
        }
        else if (key == "progress")
        {
            // Any other progress value, such as continue, resets Completed to false, but Percent
            // keeps its last value.
            Completed = string.Equals(value, "end", StringComparison.OrdinalIgnoreCase);
            if (Completed) Percent = 100;
        }
    }

    private void UpdatePercent()
    {
        // With an unknown or zero duration, Percent stays where it was and only reaches 100 when
        // progress=end arrives.
        if (durationSeconds <= 0) return;
        // Example: 45 s of a 90 s input gives 50; a time past the duration is clamped to 100.
        Percent = Math.Clamp(Seconds / durationSeconds * 100, 0, 100);
    }
}
