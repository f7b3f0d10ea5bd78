using System.Text;

namespace CinemaGuard.Core.Logging;

/// <summary>
/// Daily log files under %LOCALAPPDATA%\CinemaGuard\logs, one per day.
/// </summary>
public static class Log {
    private static readonly object Gate = new();
    private static string _directory =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "CinemaGuard", "logs");
    private static string? _file;

    public static string Directory => _directory;

    /// <summary>Raised after every line is written, with the formatted text.</summary>
    public static event Action<string>? LineWritten;

    /// <summary>Override the default folder (used when the user picks one in Settings).</summary>
    public static void Init(string? directory = null) {
        if (!string.IsNullOrWhiteSpace(directory)) _directory = directory;
        System.IO.Directory.CreateDirectory(_directory);
        // The date is fixed at Init, so a run past midnight keeps writing to the day it started.
        _file = Path.Combine(_directory, $"cg-{DateTime.Now:yyyyMMdd}.log");
        Info($"--- Cinema Guard {CoreInfo.Version} started ---");
    }

    public static void Info(string message) => Write("INFO", message, null);
    public static void Warn(string message) => Write("WARN", message, null);
    public static void Debug(string message) => Write("DEBUG", message, null);
    public static void Error(string message, Exception? exception = null) => Write("ERROR", message, exception);

    private static void Write(string level, string message, Exception? exception) {
        var line = new StringBuilder();
        line.Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"))
            .Append(" [").Append(level).Append("] ").Append(message);
        // The exception goes on following lines, so one entry can span several lines.
        if (exception is not null) line.Append(Environment.NewLine).Append(exception);
        // Formatting happens before taking the lock to keep the locked section short.
        string text = line.ToString();

        lock (Gate) {
            try {
                // Without Init the file is still named, using the default folder, which may not
                // exist; the failed append is then swallowed.
                _file ??= Path.Combine(_directory, $"cg-{DateTime.Now:yyyyMMdd}.log");
                // The lock serialises appends from different threads so lines are not interleaved.
                File.AppendAllText(_file, text + Environment.NewLine, Encoding.UTF8);
            } catch {
                // Logging must never take the pipeline down with it.
            }
        }
        // Outside the lock, and not allowed to hurt the pipeline either.
        try { LineWritten?.Invoke(text); } catch { }
    }
}
