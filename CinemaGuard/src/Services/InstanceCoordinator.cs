using System.IO.Pipes;
using CinemaGuard.Core.Logging;

namespace Cinema_Guard.Services;

/// <summary>
/// One copy of the app per user. A Send To launch while a copy is running forwards its paths to that copy,
/// which lands them in its queue, and the newcomer exits. Else every media file pops its own window.
///
/// The mutex is the lock; the named pipe is the hand-off. Launches that arrive while nobody is listening
/// (another copy mid-startup) are lost, but that window is a few hundred milliseconds.
/// </summary>
public sealed class InstanceCoordinator : IDisposable
{
    /// <summary>The key every copy of the app shares for its mutex and pipe.</summary>
    public const string WindowKey = "CinemaGuard2.Instance";

    private readonly Mutex _mutex;
    private readonly string _pipeName;
    private readonly CancellationTokenSource _cancellation = new();

    /// <summary>True when no other copy is running, so this one owns the mutex and the window.</summary>
    public bool IsFirstInstance { get; }

    /// <summary>Paths a later launch handed over, marshalled onto the UI thread by the subscriber.</summary>
    public event Action<IReadOnlyList<string>>? LaunchReceived;

    public InstanceCoordinator(string key)
    {
        // The Local\ prefix scopes the mutex to this login session; initiallyOwned true means the
        // first copy holds it until Dispose.
        _mutex = new Mutex(true, @"Local\" + key, out var createdNew);
        IsFirstInstance = createdNew;
        _pipeName = PipeName(key);

        // Only the owner listens; a later copy just sends and exits, so it never starts a server
        // loop.
        if (IsFirstInstance) _ = Task.Run(ServerLoopAsync);
    }

    /// <summary>One connection at a time; each launch is read in full and handed on in order.</summary>
    private async Task ServerLoopAsync()
    {
        while (!_cancellation.IsCancellationRequested)
        {
            try
            {
                // maxNumberOfServerInstances is 1, so a second sender waits for the next loop pass
                // instead of being served in parallel.
                using var server = new NamedPipeServerStream(
                    _pipeName, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                await server.WaitForConnectionAsync(_cancellation.Token);

                using var reader = new StreamReader(server);
                // The sender writes paths joined by newlines and closes, so ReadToEnd returns once
                // the whole launch is in; blank and padded lines are dropped.
                var paths = (await reader.ReadToEndAsync())
                    .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                    .ToList();

                Log.Info($"Another launch handed over {paths.Count} path(s).");
                // Raised on a pool thread; subscribers must marshal to the UI thread themselves.
                LaunchReceived?.Invoke(paths);
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (Exception e) { Log.Warn("Instance pipe error: " + e.Message); await Task.Delay(500); }
        }
    }

    /// <summary>Called by a newcomer that found a running copy: hand over the paths and leave.</summary>
    public void SendToRunningInstance(IEnumerable<string> paths) => TrySend(_pipeName, paths);

    /// <summary>Hands lines to a running copy, if there is one; false when none is running or it did not answer.</summary>
    public static bool SendToWindow(string key, IEnumerable<string> lines)
    {
        // The running copy owns the mutex; without it there is nobody to send to.
        if (!Mutex.TryOpenExisting(@"Local\" + key, out var mutex))
            return false;

        // Only the mutex's existence matters here; the handle is released straight away.
        mutex.Dispose();
        return TrySend(PipeName(key), lines);
    }

    /// <summary>Pipe names are machine-wide, so the pipe is scoped to this login session like the mutex.</summary>
    private static string PipeName(string key) => $"{key}.{System.Diagnostics.Process.GetCurrentProcess().SessionId}.pipe";

    /// <summary>
    /// Windows only lets the foreground process hand its foreground right to another; without this the running
    /// copy's window would land behind whatever is focused. The sending process holds that right at this moment.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool AllowSetForegroundWindow(int processId);
    private const int AnyProcess = -1;

    private static bool TrySend(string pipeName, IEnumerable<string> lines)
    {
        try
        {
            // Called before connecting so the receiving copy may bring its window forward when it
            // handles the paths.
            AllowSetForegroundWindow(AnyProcess);
            using var client = new NamedPipeClientStream(".", pipeName, PipeDirection.Out);
            // Waits at most 3000 ms for the server; a timeout throws and is reported as false.
            client.Connect(3000);
            using var writer = new StreamWriter(client);
            // Disposing the writer flushes and closes the pipe, which ends the reader's ReadToEnd
            // on the other side.
            writer.Write(string.Join('\n', lines));
            return true;
        }
        catch (Exception e) { Log.Warn("Could not hand the paths to the running instance: " + e.Message); return false; }
    }

    public void Dispose()
    {
        _cancellation.Cancel();
        // ReleaseMutex throws when this copy never owned it (a later instance); that is expected
        // and ignored.
        try { _mutex.ReleaseMutex(); } catch { }
        _mutex.Dispose();
    }
}
