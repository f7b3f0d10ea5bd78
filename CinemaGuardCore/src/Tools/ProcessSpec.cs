namespace CinemaGuard.Core.Tools;

/// <summary>
/// One outside program to run: the file, its arguments (each passed as one argument, quoted as
/// the platform needs) and any environment variables to set on top of this process's own.
/// </summary>
public sealed record ProcessSpec(string FileName, IReadOnlyList<string> Arguments)
{
    public IReadOnlyDictionary<string, string>? Environment { get; init; }
}
