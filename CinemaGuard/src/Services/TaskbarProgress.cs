using CinemaGuard.Core.Logging;

namespace Cinema_Guard.Services;

/// <summary>
/// The taskbar button mirroring the queue: no bar while nothing runs, a green one while it does. The Shell's
/// TaskbarList COM object does it; WindowsAppSDK's CsWinRT has no binding for that interface, so this one
/// seam is COM interop.
/// </summary>
public sealed class TaskbarProgress
{
    private readonly ITaskbarList3? _taskbar;
    private readonly nint _window;

    /// <summary>Unavailable (old Shell, headless) degrades to no taskbar progress, not an error.</summary>
    public TaskbarProgress(nint window)
    {
        _window = window;
        try
        {
            // Creating the COM object or HrInit can throw where the Shell lacks it; the object is
            // left null and every Set becomes a no-op.
            _taskbar = (ITaskbarList3)new TaskbarList();
            _taskbar.HrInit();
        }
        catch (Exception e)
        {
            Log.Warn("Taskbar progress is unavailable: " + e.Message);
            _taskbar = null;
        }
    }

    /// <summary>Percent is 0 - 100 and is clamped; when nothing is running the bar is cleared.</summary>
    public void Set(double percent, bool running)
    {
        // With no taskbar object all progress calls are skipped.
        if (_taskbar == null) return;

        try
        {
            if (!running)
            {
                // NoProgress removes the bar entirely rather than showing it at zero.
                _taskbar.SetProgressState(_window, TaskbarProgressState.NoProgress);

                return;
            }

            _taskbar.SetProgressState(_window, TaskbarProgressState.Normal);
            // Scaled against a total of 100; e.g. 42.7 percent clamps then truncates to 42 of 100.
            _taskbar.SetProgressValue(_window, (ulong)Math.Clamp(percent, 0, 100), 100);
        }
        catch { }
    }
}
