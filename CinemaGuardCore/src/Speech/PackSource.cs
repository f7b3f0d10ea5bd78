namespace CinemaGuard.Core.Speech;

/// <summary>
/// One download of an engine pack and which of its archive entries to keep: those under
/// EntryPrefix, then those named in Names, else those whose file name starts with NamePrefix.
/// </summary>
public sealed record PackSource(
    string Url,
    long Size,
    string? Sha256,
    PackFormat Format,
    string Target,
    string? EntryPrefix,
    IReadOnlyList<string>? Names,
    string? NamePrefix)
{
    public bool Wants(string entryPath)
    {
        var path = entryPath.Replace('\\', '/');
        var name = path[(path.LastIndexOf('/') + 1)..];
        // Folder entries have no file name and are never wanted.
        if (name.Length == 0) return false;
        if (!string.IsNullOrEmpty(EntryPrefix) && !path.StartsWith(EntryPrefix, StringComparison.OrdinalIgnoreCase)) return false;
        if (Names is { Count: > 0 }) return Names.Contains(name, StringComparer.OrdinalIgnoreCase);
        return NamePrefix is null || name.StartsWith(NamePrefix, StringComparison.OrdinalIgnoreCase);
    }
}
