using CinemaGuard.Core.Logging;

namespace CinemaGuard.Core.Pipeline;

/// <summary>A per-run scratch folder for the intermediate audio extract. Disposing it
/// deletes the folder, unless it is to be kept.</summary>
public sealed class WorkFolder : IDisposable
{
    /// <summary>Where the scratch folders live, so a crash's leftovers can be found rather than guessed at.</summary>
    public static string Root { get; } =
        System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CinemaGuard", "work");

    private readonly bool _keep;

    private WorkFolder(string path, bool keep)
    {
        Path = path;
        _keep = keep;
    }

    public string Path { get; }

    public static WorkFolder Create(bool keep)
    {
        Directory.CreateDirectory(Root);
        // Taking the first 24 characters keeps the 15-character timestamp, the dash and the first
        // 8 hex digits of the GUID. Folders then sort by the time they were made, and two made in
        // the same second still differ.
        var folder = System.IO.Path.Combine(Root, $"{DateTime.Now:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}"[..24]);
        Directory.CreateDirectory(folder);
        return new WorkFolder(folder, keep);
    }

    public string File(string name) => System.IO.Path.Combine(Path, name);

    public void Dispose()
    {
        // A kept folder is left in place, and CleanupOld removes it once it is older than maxAge.
        if (_keep)
        {
            Log.Info("Keeping the work folder " + Path);
            return;
        }
        try { if (Directory.Exists(Path)) Directory.Delete(Path, recursive: true); }
        catch (Exception ex) { Log.Warn("Could not delete the work folder " + Path + ": " + ex.Message); }
    }

    /// <summary>Delete work folders a run left behind, once they have not been written to for this long.</summary>
    public static void CleanupOld(TimeSpan maxAge)
    {
        try
        {
            if (!Directory.Exists(Root)) return;
            var cutoff = DateTime.UtcNow - maxAge;
            foreach (var folder in Directory.EnumerateDirectories(Root))
            {
                // A folder's write time only changes when entries are added or removed inside it,
                // so a long run that keeps rewriting one file can look old. Choose maxAge with
                // that in mind.
                try { if (Directory.GetLastWriteTimeUtc(folder) >= cutoff) continue; Directory.Delete(folder, recursive: true); }
                catch (Exception ex) { Log.Warn("Could not delete the old work folder " + folder + ": " + ex.Message); }
            }
        }
        catch (Exception ex) { Log.Warn("Could not scan the work folder: " + ex.Message); }
    }
}
