/*
 * Adds or removes a shortcut to this executable in the user's SendTo folder. Creation builds a
 * PowerShell command with every path escaped for single quotes and runs it through the injected
 * IProcessRunner; removal deletes the file directly. Both return a success flag and a user-facing
 * message instead of throwing.
 */
using System.IO;
using CinemaGuard.Core.Tools;

namespace Cinema_Guard.Services;

/// <summary>
/// Right-click → Send to → Cinema Guard. A PowerShell one-liner creates the shortcut through WScript.Shell.
/// </summary>
public static class ShellIntegration
{
    /// <summary>The shortcut in the user's SendTo folder.</summary>
    public static string ShortcutPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "Microsoft", "Windows", "SendTo", "Cinema Guard.lnk");

    /// <summary>
    /// Falls back to the app folder plus the expected exe name when the process path is unknown.
    /// </summary>
    public static string ExecutablePath =>
        Environment.ProcessPath ?? Path.Combine(AppContext.BaseDirectory, "Cinema Guard.exe");

    public static async Task<(bool ok, string message)> CreateShortcutAsync(IProcessRunner runner)
    {
        var target = EscapeSingleQuoted(ExecutablePath);
        var shortcut = EscapeSingleQuoted(ShortcutPath);
        // Every path sits inside single quotes in the script, which is why each one goes through
        // EscapeSingleQuoted; the icon comes from the executable itself.
        var script = $"$shell = New-Object -ComObject WScript.Shell; $shortcut = $shell.CreateShortcut('{shortcut}'); " +
                     $"$shortcut.TargetPath = '{target}'; $shortcut.WorkingDirectory = '{EscapeSingleQuoted(AppContext.BaseDirectory)}'; " +
                     $"$shortcut.IconLocation = '{target}'; $shortcut.Description = 'Open media in Cinema Guard'; $shortcut.Save()";

        var result = await runner.RunAsync(new ProcessSpec("powershell.exe", new[]
        {
            "-NoProfile", "-NonInteractive", "-ExecutionPolicy", "Bypass", "-Command", script
        }));

        // On failure, the trimmed stderr is shown when it has text, otherwise a generic message.
        return result.Success ? (true, "SendTo shortcut created.") : (false, result.StdErr.Trim() is { Length: > 0 } s ? s : "Could not create the shortcut.");
    }

    /// <summary>PowerShell ends a single-quoted string at any of its quote marks, the typographic ones too; doubling each keeps it literal.</summary>
    private static string EscapeSingleQuoted(string value) =>
        value.Replace("'", "''")
             .Replace("\u2018", "\u2018\u2018")
             .Replace("\u2019", "\u2019\u2019")
             .Replace("\u201A", "\u201A\u201A")
             .Replace("\u201B", "\u201B\u201B");

    public static (bool ok, string message) RemoveShortcut()
    {
        try
        {
            // A missing shortcut is reported as a failure rather than silently ignored.
            if (!File.Exists(ShortcutPath)) return (false, "There is no shortcut to remove.");
            File.Delete(ShortcutPath);
            return (true, "SendTo shortcut removed.");
        }
        catch (Exception e) { return (false, e.Message); }
    }
}
