namespace CinemaGuard.Core.Tools;

/// <summary>Arguments as one command line, for the log.</summary>
public static class CommandLine
{
    /// <summary>Quotes an argument that is empty or holds a space or a quote, e.g. <c>-i "D:\My Films\a.mkv"</c>.</summary>
    public static string Join(IReadOnlyList<string> arguments) =>
        string.Join(" ", arguments.Select(argument =>
            argument.Length > 0 && !argument.Any(c => char.IsWhiteSpace(c) || c == '"')
                ? argument
                : "\"" + argument.Replace("\"", "\\\"") + "\""));
}
