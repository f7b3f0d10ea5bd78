using System.Runtime.InteropServices;
using CinemaGuard.Core.Logging;

namespace CinemaGuard.Core.Tools;

/// <summary>Keeps Windows awake for a whole batch run.</summary>
/// <remarks>Call SetThreadExecutionState before a long FFmpeg job and restore it afterwards.</remarks>
public static class KeepAwake
{
    // SetThreadExecutionState: https://learn.microsoft.com/en-us/windows/win32/api/winbase/nf-winbase-setthreadexecutionstate
    // ES_CONTINUOUS - the request applies until it is cleared.
    // ES_SYSTEM_REQUIRED - the system will not sleep, which stops FFmpeg.
    private const uint EsContinuous = 0x80000000;
    /// <summary>
    /// Without ES_CONTINUOUS the request would last only until the next idle timer reset, so both
    /// flags go in one call.
    /// </summary>
    private const uint EsSystemRequired = 0x00000001;

    /// <summary>Prevents sleep until Stop is called.</summary>
    public static void Start()
    {
        try
        {
            // The state belongs to the calling thread and is replaced, not stacked, so a second
            // Start does not need a second Stop.
            SetThreadExecutionState(EsContinuous | EsSystemRequired);
        }
        catch (Exception ex)
        {
            Log.Warn($"Could not request keep-awake: {ex.Message}");
        }
    }

    /// <summary>Clears the request.</summary>
    public static void Stop()
    {
        try
        {
            // Passing ES_CONTINUOUS alone clears the earlier system-required flag; any failure is
            // only logged, so a batch never stops over sleep settings.
            SetThreadExecutionState(EsContinuous);
        }
        catch (Exception ex)
        {
            Log.Warn($"Could not release keep-awake: {ex.Message}");
        }
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern uint SetThreadExecutionState(uint flags);
}
