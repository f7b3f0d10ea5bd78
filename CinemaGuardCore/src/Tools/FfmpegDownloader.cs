using System.IO.Compression;
using System.Net.Http;
using CinemaGuard.Core.Logging;
using CinemaGuard.Core.Speech;

namespace CinemaGuard.Core.Tools;

/// <summary>Where a download, a batch or an install has reached.</summary>
/// <param name="Done">Bytes downloaded or entries processed.</param>
/// <param name="Total">The total, or 0 when it is not known.</param>
public sealed record ToolProgress(long Done, long Total, string Status)
{
    /// <summary>0 to 100.</summary>
    public double Percent => Total <= 0 ? 0 : Math.Clamp(Done * 100.0 / Total, 0, 100);
}

/// <summary>Downloads the FFmpeg build as a zip and unpacks ffmpeg.exe and ffprobe.exe only.</summary>
/// <remarks>
/// The base URL points at the gyan.dev essentials build.
/// </remarks>
public static class ToolDownloader
{
    /// <summary>The zip that contains a bin folder.</summary>
    public const string FfmpegUrl = "https://www.gyan.dev/ffmpeg/builds/ffmpeg-release-essentials.zip";

    /// <summary>The SHA-256 file for the zip.</summary>
    public const string FfmpegSha256Url = "https://www.gyan.dev/ffmpeg/builds/ffmpeg-release-essentials.zip.sha256";

    /// <summary>
    /// One shared client for all calls; five minutes covers the whole zip body, so a slow link can
    /// time out mid-download.
    /// </summary>
    private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromMinutes(5) };
    /// <summary>
    /// A single slot makes concurrent InstallAsync calls run one at a time, so two installs never
    /// share the staging folder or archive.
    /// </summary>
    private static readonly SemaphoreSlim InstallLock = new SemaphoreSlim(1, 1);

    /// <summary>The FFmpeg install folder.</summary>
    public static string Root => Path.Combine(SpeechPaths.Root, "tools", "ffmpeg");
    /// <summary>The FFmpeg executable.</summary>
    public static string FfmpegPath => Path.Combine(Root, "ffmpeg.exe");
    /// <summary>The FFprobe executable.</summary>
    public static string FfprobePath => Path.Combine(Root, "ffprobe.exe");
    /// <summary>True when both executables exist in the local install folder.</summary>
    public static bool IsInstalled => File.Exists(FfmpegPath) && File.Exists(FfprobePath);

    /// <summary>The zip size for the install prompt, or 0 when it cannot be read.</summary>
    public static async Task<long> GetDownloadSizeAsync(CancellationToken cancellationToken)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Head, FfmpegUrl);
            using var response = await Http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            // Zero means unknown: a failed HEAD or a missing Content-Length both turn off reuse
            // and show an open-ended size.
            return response.IsSuccessStatusCode ? response.Content.Headers.ContentLength ?? 0 : 0;
        }
        catch (Exception ex)
        {
            Log.Warn($"Could not read the FFmpeg download size: {ex.Message}");
            // Cancellation is also swallowed here and gives 0, unlike GetSha256Async, which
            // rethrows it.
            return 0;
        }
    }

    /// <summary>Downloads, checks and installs FFmpeg.</summary>
    /// <remarks>If the install is already complete, this returns before it starts a download.</remarks>
    public static async Task InstallAsync(IProgress<ToolProgress>? progress, CancellationToken cancellationToken)
    {
        // Waiting honours cancellation; if the wait is cancelled, the lock was never taken and the
        // finally block is not reached.
        await InstallLock.WaitAsync(cancellationToken);
        try
        {
            // Checked again after taking the lock, so a caller that waited behind a finished
            // install returns at once.
            if (IsInstalled)
            {
                progress?.Report(new ToolProgress(1, 1, "FFmpeg installed"));
                return;
            }

            await InstallCoreAsync(progress, cancellationToken);
        }
        finally
        {
            InstallLock.Release();
        }
    }

    private static async Task InstallCoreAsync(IProgress<ToolProgress>? progress, CancellationToken cancellationToken)
    {
        // The archive stays outside the install folder so Root can be replaced whole.
        string downloads = Path.Combine(Path.GetDirectoryName(Root)!, "downloads");
        Directory.CreateDirectory(downloads);
        string archive = Path.Combine(downloads, "ffmpeg-release-essentials.zip");

        // HEAD gives the zip size; gyan.dev also has the SHA-256 file without the webpage hash.
        long total = await GetDownloadSizeAsync(cancellationToken);
        string? sha256 = await GetSha256Async(cancellationToken);

        // A full zip with the right hash is reused from the last download.
        // A cancelled, partial or damaged zip starts again.
        bool reuse = File.Exists(archive);
        if (reuse)
        {
            // Reuse needs a known size, a checksum and an exact byte match; hashing runs only
            // after these cheap checks pass.
            reuse = total > 0 && sha256 != null && new FileInfo(archive).Length == total;
            if (reuse)
            {
                // The sidecar hash is lowercase, so the comparison ignores case in case HashAsync
                // returns uppercase.
                reuse = string.Equals(await Downloader.HashAsync(archive, cancellationToken), sha256, StringComparison.OrdinalIgnoreCase);
            }
        }
        if (!reuse)
        {
            // A leftover zip that fails any check is removed so the download starts from zero.
            TryDeleteFile(archive);
        }

        progress?.Report(new ToolProgress(0, total, "Downloading FFmpeg"));
        await Downloader.DownloadAsync(FfmpegUrl, archive, total, sha256, bytes =>
        {
            // Sizes are decimal megabytes: 85,400,000 bytes shows as "85 MB".
            string status = total > 0
                ? $"Downloading FFmpeg: {bytes / 1_000_000.0:0} of {total / 1_000_000.0:0} MB"
                : $"Downloading FFmpeg: {bytes / 1_000_000.0:0} MB";
            progress?.Report(new ToolProgress(bytes, total, status));
        }, cancellationToken);

        // Total 0 gives Percent 0, which marks the unpacking step as having no measurable
        // progress.
        progress?.Report(new ToolProgress(0, 0, "Unpacking FFmpeg"));

        // Unpack next to the install, so a first-time build and an update follow the same copy path.
        string staging = Root + ".partial";
        // A staging folder left by an interrupted run is wiped so old files cannot count toward
        // the two executables.
        if (Directory.Exists(staging))
        {
            Directory.Delete(staging, true);
        }
        Directory.CreateDirectory(staging);

        // Copy only ffmpeg.exe and ffprobe.exe from the zip.
        var source = new PackSource(FfmpegUrl, 0, null, PackFormat.Zip, "", null,
            new[] { "ffmpeg.exe", "ffprobe.exe" }, null);

        int copied;
        try
        {
            // Cancellation passes through untouched and leaves the archive in place for a later
            // reuse check.
            copied = Downloader.Extract(archive, source, staging, cancellationToken);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            TryDeleteDirectory(staging);
            // A zip that cannot be unpacked is deleted so the next try downloads it again instead
            // of reusing it.
            TryDeleteFile(archive);
            throw new DownloadException($"The FFmpeg download could not be unpacked ({ex.Message}). Please try again.", ex);
        }

        // Either executable alone is not an install.
        if (copied < 2
            || !File.Exists(Path.Combine(staging, "ffmpeg.exe"))
            || !File.Exists(Path.Combine(staging, "ffprobe.exe")))
        {
            TryDeleteDirectory(staging);
            TryDeleteFile(archive);
            throw new DownloadException("The FFmpeg download did not contain ffmpeg.exe and ffprobe.exe. Please try again.");
        }

        // If the old folder cannot be removed, clean up the staging folder and stop.
        TryDeleteDirectory(Root);
        // The delete only logs on failure, so the folder is checked again; a running ffmpeg.exe
        // keeps the old install in place.
        if (Directory.Exists(Root))
        {
            TryDeleteDirectory(staging);
            throw new DownloadException("The old FFmpeg folder is in use. Wait for the queue to finish, then try again.");
        }

        Directory.CreateDirectory(Path.GetDirectoryName(Root)!);
        // Root was just shown to be absent, so the move does not collide with it, and the new
        // install appears in one step.
        Directory.Move(staging, Root);
        // Once installed, the zip is not needed; a failed delete is only logged.
        TryDeleteFile(archive);

        Log.Info($"FFmpeg installed to {Root}.");
        progress?.Report(new ToolProgress(1, 1, "FFmpeg installed"));
    }

    /// <summary>Reads the sidecar file only, not the webpage hash.</summary>
    /// <returns>The lowercase SHA-256, or null when the file is missing or wrong.</returns>
    public static async Task<string?> GetSha256Async(CancellationToken cancellationToken)
    {
        try
        {
            return ParseSha256(await Http.GetStringAsync(FfmpegSha256Url, cancellationToken));
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Log.Warn($"Could not read the FFmpeg checksum: {ex.Message}");
            return null;
        }
    }

    /// <summary>Takes the hash, the first token, from a SHA-256 line.</summary>
    /// <returns>The lowercase SHA-256, or null when the first token is not a complete hash.</returns>
    public static string? ParseSha256(string? text)
    {
        // A null separator splits on any whitespace, so "hash  file.zip" and a bare hash both give
        // the hash as the first token.
        string? token = text?.Trim().Split((char[]?)null, 2, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
        // 64 hex digits is the length of a SHA-256; a shorter token or an HTML error page gives
        // null.
        if (token == null || token.Length != 64 || !token.All(Uri.IsHexDigit))
        {
            return null;
        }
        return token.ToLowerInvariant();
    }

    /// <summary>Deletes a file; logs and keeps going if it is locked.</summary>
    private static void TryDeleteFile(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (Exception ex)
        {
            Log.Warn($"Could not delete {path}: {ex.Message}");
        }
    }

    /// <summary>Deletes a folder; logs and keeps going if it is locked.</summary>
    private static void TryDeleteDirectory(string path)
    {
        try
        {
            if (Directory.Exists(path))
            {
                Directory.Delete(path, true);
            }
        }
        catch (Exception ex)
        {
            Log.Warn($"Could not delete {path}: {ex.Message}");
        }
    }
}
