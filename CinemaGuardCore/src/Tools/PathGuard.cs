using CinemaGuard.Core.Logging;

namespace CinemaGuard.Core.Tools;

/// <summary>Path helpers for long paths, free space and write checks.</summary>
public static class PathGuard
{
    /// <summary>Adds the extended-length prefix to a fully qualified or UNC path.</summary>
    public static string Extended(string path)
    {
        if (string.IsNullOrEmpty(path) || !OperatingSystem.IsWindows())
        {
            return path;
        }
        // A path that already has the prefix is returned unchanged, so calling this twice is
        // harmless.
        if (path.StartsWith(@"\\?\", StringComparison.Ordinal))
        {
            return path;
        }
        if (path.StartsWith(@"\\", StringComparison.Ordinal))
        {
            // UNC paths need the UNC form: \\server\share becomes \\?\UNC\server\share.
            return @"\\?\UNC\" + path.Substring(2);
        }
        // Relative and drive-relative paths such as C:foo are left alone, since the prefix turns
        // off normalisation.
        if (!Path.IsPathFullyQualified(path))
        {
            return path;
        }
        return @"\\?\" + path;
    }

    /// <summary>True when both paths name the same place, ignoring case and a trailing backslash.</summary>
    public static bool PathsEqual(string a, string b)
    {
        // GetFullPath resolves dots and relative parts first; it throws on an invalid path instead
        // of returning false.
        return string.Equals(
            Path.GetFullPath(a).TrimEnd('\\'),
            Path.GetFullPath(b).TrimEnd('\\'),
            StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Writes and deletes a small probe file.</summary>
    public static bool IsWritableDirectory(string directory)
    {
        try
        {
            // A random name keeps parallel probes apart and never overwrites a user's file.
            string probe = Path.Combine(directory, $".cg-write-test-{Guid.NewGuid():N}.tmp");
            File.WriteAllText(probe, "x");
            File.Delete(probe);
            return true;
        }
        catch
        {
            // Any failure, including a missing folder or a bad path, counts as not writable.
            return false;
        }
    }

    /// <summary>The free bytes on the folder's drive, or long.MaxValue when they cannot be read.</summary>
    public static long GetFreeSpace(string directory)
    {
        try
        {
            string? root = Path.GetPathRoot(Path.GetFullPath(directory));
            if (string.IsNullOrEmpty(root))
            {
                // long.MaxValue means unknown, so a space check on an unreadable drive passes
                // instead of blocking the job.
                return long.MaxValue;
            }
            var drive = new DriveInfo(root);
            // A drive that is not ready, such as an empty card reader, is also treated as unknown.
            return drive.IsReady ? drive.AvailableFreeSpace : long.MaxValue;
        }
        catch
        {
            return long.MaxValue;
        }
    }

    /// <summary>Creates the folder unless the path is blank.</summary>
    public static void EnsureDirectory(string directory)
    {
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }
    }
}

/// <summary>One tool's state, for the Settings page and the startup check.</summary>
/// <param name="Key">The tool's lookup key.</param>
/// <param name="DisplayName">For the UI.</param>
/// <param name="Found">The resolved path exists.</param>
/// <param name="Required">False for optional tools.</param>
/// <param name="Path">The resolved path.</param>
/// <param name="Version">The tool's version.</param>
/// <param name="Problem">What is wrong, or null when the tool is usable.</param>
public sealed record ToolStatus(
    string Key,
    string DisplayName,
    bool Found,
    bool Required,
    string Path,
    string Version,
    string? Problem)
{
    /// <summary>True when the tool can be used.</summary>
    public bool Ready => Found && Problem == null;
}

/// <summary>One FFmpeg candidate for the pipeline.</summary>
/// <param name="Path">The executable's path.</param>
/// <param name="Version">FFmpeg's version.</param>
/// <param name="Problem">What is missing, or null when the executable can be used.</param>
public sealed record FfmpegChoice(string Path, string? Version, string? Problem);
