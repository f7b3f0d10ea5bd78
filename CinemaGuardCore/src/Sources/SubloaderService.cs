/*
 * Runs subloader-cli on one video and turns its outcome into a DownloadResult. DownloadAsync
 * checks the combined stdout and stderr for quota wording first, then cancellation, then a failed
 * exit. Only after a clean run does it look for the .srt it just wrote. QuotaMessage builds the
 * user-facing quota text, and LastLine supplies fallback error text.
 */
using System.Text.RegularExpressions;
using CinemaGuard.Core.Tools;

namespace CinemaGuard.Core.Sources;

public sealed record DownloadResult(bool Success, string? SubtitlePath, bool QuotaReached, string? Message);

public sealed class SubloaderService
{
    private readonly IProcessRunner _runner;

    public SubloaderService(IProcessRunner runner)
    {
        _runner = runner;
    }

    public async Task<DownloadResult> DownloadAsync(string subloaderPath, string inputPath, string preferredLanguage, CancellationToken cancellationToken)
    {
        var folder = Path.GetDirectoryName(inputPath) ?? string.Empty;
        var stem = Path.GetFileNameWithoutExtension(inputPath);
        // Two seconds are taken off so that a file whose write time reads slightly earlier than
        // this clock still counts as new.
        var started = DateTime.UtcNow.AddSeconds(-2);

        var result = await _runner.RunAsync(new ProcessSpec(subloaderPath, ["file", "--path", inputPath]), cancellationToken: cancellationToken);
        var output = result.StdOut + "\n" + result.StdErr;

        // Quota wording wins over cancellation and a failed exit code, so the quota flag is set
        // even on those runs.
        if (QuotaMessage(output) is { } quota)
        {
            return new DownloadResult(false, null, true, quota);
        }
        if (result.Cancelled)
        {
            throw new OperationCanceledException(cancellationToken);
        }
        if (!result.Success)
        {
            return new DownloadResult(false, null, false, LastLine(output) ?? $"subloader-cli exited {result.ExitCode}.");
        }

        try
        {
            // For Movie.mkv, a Movie.en.srt written during this run qualifies and an older
            // Movie.srt does not; the newest comes first.
            var created = Directory.EnumerateFiles(folder, "*.srt")
                .Where(file => Path.GetFileName(file).StartsWith(stem, StringComparison.OrdinalIgnoreCase))
                .Where(file => File.GetLastWriteTimeUtc(file) >= started)
                .OrderByDescending(File.GetLastWriteTimeUtc)
                .ToList();
            if (created.Count == 0)
            {
                return new DownloadResult(false, null, false, "subloader-cli finished but wrote no subtitle file.");
            }
            // The language is matched in the file name after the video's name; with no match the
            // newest file is taken.
            var preferred = created.FirstOrDefault(file => Path.GetFileName(file)[stem.Length..].Contains(preferredLanguage, StringComparison.OrdinalIgnoreCase)) ?? created[0];
            return new DownloadResult(true, preferred, false, null);
        }
        catch (Exception ex)
        {
            // Failures while listing the folder or reading write times become a failed result,
            // including an empty folder name that EnumerateFiles rejects.
            return new DownloadResult(false, null, false, ex.Message);
        }
    }

    /// <summary>
    /// Any one phrase found anywhere, ignoring case, marks the quota as reached.
    /// </summary>
    private static readonly string[] QuotaPhrases =
    [
        "quota will be renewed", "download quota", "downloads quota", "maximum downloads", "download limit",
        "downloads limit", "allowed downloads", "too many requests",
    ];

    private static readonly Regex RenewRegex = new(@"renewed in\s+(?<when>[^.\r\n]+)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    private static readonly Regex AllowedRegex = new(@"allowed\s+(?<count>\d+)\s+subtitles", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    public static string? QuotaMessage(string output)
    {
        if (!QuotaPhrases.Any(phrase => output.Contains(phrase, StringComparison.OrdinalIgnoreCase)))
        {
            return null;
        }

        var count = AllowedRegex.Match(output);
        var head = count is { Success: true }
            ? $"OpenSubtitles' daily download limit ({count.Groups["count"].Value} subtitles) is reached."
            : "OpenSubtitles' daily download limit is reached.";
        var renew = RenewRegex.Match(output);
        // The reset text runs from "renewed in" to the first period or line break, so "renewed in
        // 5 hours." gives " It resets in 5 hours."
        var tail = renew is { Success: true } ? $" It resets in {renew.Groups["when"].Value.Trim()}." : " It resets within a day.";
        return head + tail + " Until then, use the video's own subtitles or Generate subtitles instead.";
    }

    private static string? LastLine(string text)
    {
        var lines = text.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // Blank lines are dropped, so this is the last line with text, or null, which sends the
        // caller to its exit-code message.
        return lines.Length == 0 ? null : lines[^1];
    }
}
