/*
 * Runs as a worker process that reads transcription requests from stdin, one JSON object per line,
 * and handles them strictly one at a time. It replies on stdout with JSON lines: "ready" at start,
 * then "log", "progress", and either "result" or "error" for each request. HostRequest and
 * HostMessage are the wire shapes, serialised in camelCase with nulls left out. The worker keeps
 * at most one whisper and one parakeet engine for its whole lifetime and disposes them when stdin
 * closes.
 */
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using CinemaGuard.Core.Phonon;

namespace CinemaGuard.Core.Speech;

/// <summary>A transcription request sent to the engine host process as one JSON line.</summary>
public sealed class HostRequest
{
    /// <summary>
    /// Only the exact value "parakeet" selects the parakeet engine; every other value, including
    /// this default, goes to whisper.
    /// </summary>
    public string Engine { get; set; } = "whisper";
    public string Model { get; set; } = string.Empty;
    public string Runtime { get; set; } = "cpu";
    public string? RuntimeFolder { get; set; }
    public string Wav { get; set; } = string.Empty;
    public string? Language { get; set; }
    public string? Prompt { get; set; }
    public string? HeadsPreset { get; set; }
    public int Threads { get; set; }

    /// <summary>
    /// ProcessKey is not sent on the wire. It joins engine, runtime and folder, for example
    /// "whisper:cpu:" when RuntimeFolder is null.
    /// </summary>
    [JsonIgnore]
    public string ProcessKey => $"{Engine}:{Runtime}:{RuntimeFolder}";
}

public sealed class HostMessage
{
    public string Type { get; set; } = "log";
    public string? Text { get; set; }
    public double Progress { get; set; }
    public PhononResult? Result { get; set; }
}

internal static class HostJson
{
    /// <summary>
    /// Properties go out as camelCase names such as "wav" and "headsPreset", and null properties
    /// are omitted.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };
}

/// <summary>Serial JSON-lines worker for speech engines.</summary>
public static class EngineHostServer
{
    /// <summary>Command-line switch passed by the parent: <c>--engine-host</c>.</summary>
    public const string Argument = "--engine-host";

    /// <summary>
    /// Returns 0 once stdin reaches end of input. The finally block disposes whichever engines were
    /// created.
    /// </summary>
    public static int Run()
    {
        // UTF-8 without a BOM.
        var stdout = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true };
        var stdin = new StreamReader(Console.OpenStandardInput(), Encoding.UTF8);
        // Writes are serialised through this lock, so each message stays one whole line even if
        // Send is called from more than one thread.
        var gate = new object();
        void Send(HostMessage message)
        {
            var line = JsonSerializer.Serialize(message, HostJson.Options);
            lock (gate)
            {
                stdout.WriteLine(line);
            }
        }

        WhisperHostEngine? whisper = null;
        ParakeetHostEngine? parakeet = null;
        try
        {
            Send(new HostMessage { Type = "ready" });
            while (true)
            {
                // A null line means the parent closed stdin, which ends the worker. Blank lines
                // are skipped without a reply.
                var line = stdin.ReadLine();
                if (line == null)
                {
                    break;
                }
                if (string.IsNullOrWhiteSpace(line))
                {
                    continue;
                }

                try
                {
                    var request = JsonSerializer.Deserialize<HostRequest>(line, HostJson.Options)
                                  ?? throw new InvalidDataException("Empty request.");
                    var started = Stopwatch.StartNew();
                    PhononResult result;
                    // Each engine is created once, on its first request.
                    if (request.Engine == "parakeet")
                    {
                        // The engine is built from the first parakeet request. Later requests
                        // reuse that instance, so constructor settings come only from that first
                        // request.
                        parakeet ??= new ParakeetHostEngine(request, text => Send(new HostMessage { Type = "log", Text = text }));
                        result = parakeet.Transcribe(request, value => Send(new HostMessage { Type = "progress", Progress = value }));
                    }
                    else
                    {
                        whisper ??= new WhisperHostEngine(request, text => Send(new HostMessage { Type = "log", Text = text }));
                        result = whisper.Transcribe(request, value => Send(new HostMessage { Type = "progress", Progress = value }));
                    }
                    Send(new HostMessage { Type = "log", Text = $"Transcribed in {started.Elapsed.TotalSeconds:0.0} s" });
                    Send(new HostMessage { Type = "result", Result = result });
                }
                catch (Exception exception)
                {
                    // Any failure, including malformed JSON, becomes one "error" message, and the
                    // loop goes on to the next line.
                    Send(new HostMessage { Type = "error", Text = exception.Message });
                }
            }

            return 0;
        }
        finally
        {
            whisper?.Dispose();
            parakeet?.Dispose();
        }
    }
}
