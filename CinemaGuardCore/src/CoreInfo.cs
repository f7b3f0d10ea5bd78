using System.Reflection;

namespace CinemaGuard.Core;

/// <summary>What the running build calls itself.</summary>
public static class CoreInfo
{
    /// <summary>This build's version, in the same naming <see cref="DisplayVersion"/> gives an update.</summary>
    public static string Version { get; } = DisplayVersion(
        typeof(CoreInfo).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
        ?? typeof(CoreInfo).Assembly.GetName().Version?.ToString()
        ?? "0.0");

    /// <summary>
    /// A version as the app shows and compares it: without build metadata ("+commit") and without
    /// trailing zero parts past major.minor, so "1.4.0+abc" and "1.4.0.0" both read "1.4".
    /// </summary>
    public static string DisplayVersion(string version)
    {
        var name = version.Split('+')[0].Trim();
        while (name.Count(c => c == '.') > 1 && name.EndsWith(".0", StringComparison.Ordinal))
            name = name[..^2];
        return name;
    }
}
