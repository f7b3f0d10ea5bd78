/*
 * Parses the command line in a single pass. Each token is matched case-insensitively against the
 * known switches; anything else is taken as a file or folder path. Switches may appear anywhere
 * and in any order. The two options that take a value consume the token after them.
 */
namespace CinemaGuard.Core.Pipeline;

/// <summary>
/// The command line. Without <c>-start</c> everything opens the app; with it the same pipeline
/// runs without a window and reports back through the exit code, the log and the JSON report.
/// </summary>
public sealed record LaunchArguments(
    bool Headless,
    IReadOnlyList<string> Paths,
    string? ReportPath = null,
    bool Progress = false,
    string? CancelEvent = null,
    bool Help = false,
    bool Review = false)
{
    /// <summary>
    /// Parse matches these names through Is, ignoring case, so "--REPORT" is treated the same as
    /// "--report".
    /// </summary>
    public const string ReportOption = "--report";
    public const string ProgressOption = "--progress";
    public const string CancelEventOption = "--cancel-event";
    public const string ReviewOption = "--review";

    public static LaunchArguments Parse(IEnumerable<string> arguments)
    {
        var paths = new List<string>();
        var headless = false;
        var progress = false;
        var review = false;
        var help = false;
        string? report = null;
        string? cancelEvent = null;
        // An explicit enumerator is used instead of foreach so that a value option can advance
        // past its argument inside the loop.
        using var tokens = arguments.GetEnumerator();
        while (tokens.MoveNext())
        {
            var token = tokens.Current;
            // The first matching check wins, and an unmatched token, even an unknown option such
            // as "--foo", becomes a path. Both "a.mkv -start" and "-start a.mkv" give Headless
            // with one path. A repeated value option keeps its last value.
            if (Is(token, "-start") || Is(token, "--start")) headless = true;
            else if (Is(token, "--help") || Is(token, "-h") || Is(token, "-?") || Is(token, "/?")) help = true;
            else if (Is(token, ProgressOption)) progress = true;
            else if (Is(token, ReviewOption)) review = true;
            else if (Is(token, ReportOption)) { if (tokens.MoveNext()) report = tokens.Current; }
            else if (Is(token, CancelEventOption)) { if (tokens.MoveNext()) cancelEvent = tokens.Current; }
            else paths.Add(token);
        }
        // A value option at the very end has nothing to take and leaves its value null. "--report
        // --progress" makes "--progress" the report path and leaves Progress off. Blank or
        // whitespace values are turned into null, so callers only need to check for null.
        return new LaunchArguments(headless, paths,
            string.IsNullOrWhiteSpace(report) ? null : report,
            progress, string.IsNullOrWhiteSpace(cancelEvent) ? null : cancelEvent, help, review);
    }

    /// <summary>
    /// OrdinalIgnoreCase compares the characters without regard to culture, so the result does not
    /// depend on the machine's locale.
    /// </summary>
    private static bool Is(string argument, string option) =>
        string.Equals(argument, option, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// This is a raw string literal, so each line's indentation up to the column of the closing
    /// quotes is removed, and the quotes and backslashes inside appear exactly as written.
    /// </summary>
    public static string HelpText { get; } = """
        Cinema Guard command line

        Usage
          Cinema Guard.exe [files or folders...]            Open the queue with these files
          Cinema Guard.exe [files or folders...] -start     Censor them without a window, then exit

        Files can be videos (MKV, MP4, AVI, M4V, MOV, WEBM, TS, ...) or audio files (MP3, M4B, M4A,
        FLAC, WAV, OGG, OPUS, ...). A folder adds its videos, subfolders included with -start; a folder
        with no videos adds its audio files instead. A second launch hands its files to the open window.

        Options
          -start, --start           Run headless: no window and no dialogs. Uses the saved settings.
                                    With Review words before censoring on, the files are only scanned
                                    (status Scanned, no output, nothing deleted) and then wait in the
                                    window, which opens if needed, for the review and Censor.
          --review                  Open the window with the files and find their words for the
                                    review. What -start hands over with; it works on its own too.
          --report <path>           Also write the run's JSON report to <path> (with -start).
          --progress                One JSON line on stdout per change of step or whole percent, at most
                                    one a second, plus every status change (with -start):
                                    {"file":"...","status":"Running","step":"Encoding","progress":42.5}
          --cancel-event <name>     Stop the run when the caller signals this named event (Local\...).
                                    The file being worked on is cancelled cleanly (with -start).
          -h, --help, -?, /?        Show this text and exit.

        Report
          Every headless run writes %LOCALAPPDATA%\CinemaGuard\logs\last-run.json: per file the input,
          status, message, output and hit count, plus the summary and exit code. A file waiting for the
          review has status Scanned and no output yet.

        Exit codes (-start)
          0   Every file succeeded, was skipped or waits for the review
          1   At least one file failed or was cancelled
          2   No video or audio files in the arguments
          3   The run itself crashed (see the log in %LOCALAPPDATA%\CinemaGuard\logs)

        Example
          "Cinema Guard.exe" "D:\Films\Heat (1995).mkv" -start --report "D:\Films\heat.json"
        """;
}
