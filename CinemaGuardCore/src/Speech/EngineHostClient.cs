using System.ComponentModel;
using System.Diagnostics;
using System.Reflection;
using System.Text;
using System.Text.Json;
using CinemaGuard.Core.Phonon;

namespace CinemaGuard.Core.Speech;

/// <summary>
/// The parent side of <see cref="EngineHostServer"/>: starts the host process, waits for "ready",
/// sends one request at a time as a JSON line and relays the host's log and progress lines until
/// its result or error. The process stays up between requests, so a model loads once.
/// </summary>
public sealed class EngineHostClient
{
    private readonly string? _program;
    private readonly IReadOnlyList<string>? _arguments;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private Process? _process;
    private string? _processKey;
    private string? _lastError;

    /// <param name="program">The host program; null starts this program again.</param>
    /// <param name="arguments">Its arguments; null passes <c>--engine-host</c>.</param>
    public EngineHostClient(string? program, IReadOnlyList<string>? arguments)
    {
        _program = program;
        _arguments = arguments;
    }

    public async Task<PhononResult> TranscribeAsync(
        HostRequest request, Action<double> progress, Action<string> log, CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            // The host builds each engine once, so a request for another engine or runtime needs a
            // new process; so does a host that has exited.
            var fresh = _process is null || _process.HasExited || _processKey != request.ProcessKey;
            if (fresh)
            {
                Stop();
                _process = Start();
                _processKey = request.ProcessKey;
            }
            var process = _process!;
            // Cancelling kills the host; its output then ends and the read below returns.
            using var registration = cancellationToken.Register(() => Kill(process));

            if (fresh && (await ReadAsync(process, cancellationToken)).Type != "ready")
            {
                throw new PhononException("The speech engine did not start.");
            }
            await process.StandardInput.WriteLineAsync(JsonSerializer.Serialize(request, HostJson.Options));
            while (true)
            {
                var message = await ReadAsync(process, cancellationToken);
                switch (message.Type)
                {
                    case "log":
                        log(message.Text ?? string.Empty);
                        break;
                    case "progress":
                        progress(message.Progress);
                        break;
                    case "result":
                        return message.Result ?? new PhononResult();
                    case "error":
                        // The host keeps serving after an error, so the process stays for the next
                        // request.
                        throw new PhononException(message.Text ?? "The speech engine failed.");
                }
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Ends the host; the next request starts a new one.</summary>
    public void Stop()
    {
        var process = _process;
        _process = null;
        _processKey = null;
        if (process is null) return;
        try
        {
            // Closing its input lets the host dispose its engines and exit; one that does not is
            // killed.
            process.StandardInput.Close();
            if (!process.WaitForExit(5000)) Kill(process);
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException)
        {
            Kill(process);
        }
        process.Dispose();
    }

    private Process Start()
    {
        var program = _program ?? Environment.ProcessPath!;
        var info = new ProcessStartInfo(program)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardInputEncoding = new UTF8Encoding(false),
            StandardOutputEncoding = Encoding.UTF8,
        };
        // Run as "dotnet app.dll", this program is the entry assembly, which dotnet needs first.
        var arguments = _arguments ?? (Path.GetFileNameWithoutExtension(program) == "dotnet"
            ? [Assembly.GetEntryAssembly()!.Location, EngineHostServer.Argument]
            : [EngineHostServer.Argument]);
        foreach (var argument in arguments) info.ArgumentList.Add(argument);

        _lastError = null;
        var process = Process.Start(info) ?? throw new PhononException("The speech engine could not be started.");
        process.StandardInput.AutoFlush = true;
        // Native engines write their own chatter to stderr; it is drained so the pipe never fills,
        // and its last line explains a host that dies.
        process.ErrorDataReceived += (_, e) =>
        {
            if (!string.IsNullOrWhiteSpace(e.Data)) _lastError = e.Data.Trim();
        };
        process.BeginErrorReadLine();
        return process;
    }

    private async Task<HostMessage> ReadAsync(Process process, CancellationToken cancellationToken)
    {
        var line = await process.StandardOutput.ReadLineAsync(CancellationToken.None);
        if (line is null)
        {
            // The output ends when the host exits: killed by a cancel, or crashed.
            Kill(process);
            // Waiting for the exit also finishes reading stderr, so its last line is known.
            await process.WaitForExitAsync(CancellationToken.None);
            cancellationToken.ThrowIfCancellationRequested();
            throw new PhononException("The speech engine stopped unexpectedly" + (_lastError is null ? "." : ": " + _lastError));
        }
        return JsonSerializer.Deserialize<HostMessage>(line, HostJson.Options) ?? new HostMessage();
    }

    private static void Kill(Process process)
    {
        try
        {
            process.Kill(entireProcessTree: true);
        }
        catch (Exception ex) when (ex is InvalidOperationException or Win32Exception or NotSupportedException)
        {
            // Already gone.
        }
    }
}
