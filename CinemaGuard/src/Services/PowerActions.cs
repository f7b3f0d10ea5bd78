/*
 * Carries out an end-of-queue power action. Sleep and hibernate call SetSuspendState in
 * powrprof.dll directly. Hibernate first reads the power capabilities and drops to Sleep when
 * hibernation is unavailable or the call fails. Shut down and restart launch shutdown.exe with a
 * delay and a message, then return at once. A false native return and a failed launch are logged
 * as warnings, not thrown.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using CinemaGuard.Core.Logging;

namespace Cinema_Guard.Services;

/// <summary>
/// What to do with the PC once the queue has finished: sleep, hibernate, shut down or restart.
/// </summary>
public static class PowerActions
{
    /// <summary>
    /// SetLastError lets Marshal.GetLastWin32Error report the Win32 code after a false return, and
    /// U1 passes each BOOLEAN as one byte.
    /// </summary>
    [DllImport("powrprof.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.U1)]
    private static extern bool SetSuspendState(
        [MarshalAs(UnmanagedType.U1)] bool hibernate,
        [MarshalAs(UnmanagedType.U1)] bool forceCritical,
        [MarshalAs(UnmanagedType.U1)] bool disableWakeEvent);

    /// <summary>
    /// Fills the struct below; a false return is treated by IsHibernateAvailable as "unavailable".
    /// </summary>
    [DllImport("powrprof.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.U1)]
    private static extern bool GetPwrCapabilities(out SystemPowerCapabilities capabilities);

    /// <summary>
    /// Two uints, matching BATTERY_REPORTING_SCALE; three of them are embedded in the capabilities
    /// struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct BatteryReportingScale
    {
        public uint Granularity;
        public uint Capacity;
    }

    /// <summary>
    /// SYSTEM_POWER_CAPABILITIES, field for field; its BOOLEANs are single bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct SystemPowerCapabilities
    {
        [MarshalAs(UnmanagedType.U1)] public bool PowerButtonPresent;
        [MarshalAs(UnmanagedType.U1)] public bool SleepButtonPresent;
        [MarshalAs(UnmanagedType.U1)] public bool LidPresent;
        [MarshalAs(UnmanagedType.U1)] public bool SystemS1;
        [MarshalAs(UnmanagedType.U1)] public bool SystemS2;
        [MarshalAs(UnmanagedType.U1)] public bool SystemS3;
        /// <summary>
        /// S4 is hibernation, but IsHibernateAvailable also requires HiberFilePresent.
        /// </summary>
        [MarshalAs(UnmanagedType.U1)] public bool SystemS4;
        [MarshalAs(UnmanagedType.U1)] public bool SystemS5;
        [MarshalAs(UnmanagedType.U1)] public bool HiberFilePresent;
        [MarshalAs(UnmanagedType.U1)] public bool FullWake;
        [MarshalAs(UnmanagedType.U1)] public bool VideoDimPresent;
        [MarshalAs(UnmanagedType.U1)] public bool ApmPresent;
        [MarshalAs(UnmanagedType.U1)] public bool UpsPresent;
        [MarshalAs(UnmanagedType.U1)] public bool ThermalControl;
        [MarshalAs(UnmanagedType.U1)] public bool ProcessorThrottle;
        public byte ProcessorMinThrottle;
        public byte ProcessorMaxThrottle;
        [MarshalAs(UnmanagedType.U1)] public bool FastSystemS4;
        [MarshalAs(UnmanagedType.U1)] public bool Hiberboot;
        [MarshalAs(UnmanagedType.U1)] public bool WakeAlarmPresent;
        [MarshalAs(UnmanagedType.U1)] public bool AoAc;
        [MarshalAs(UnmanagedType.U1)] public bool DiskSpinDown;
        public byte HiberFileType;
        [MarshalAs(UnmanagedType.U1)] public bool AoAcConnectivitySupported;
        /// <summary>
        /// Reserved bytes: SizeConst must match the native array, so the battery fields after it
        /// land at their native offsets.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)] public byte[] Spare3;
        [MarshalAs(UnmanagedType.U1)] public bool SystemBatteriesPresent;
        [MarshalAs(UnmanagedType.U1)] public bool BatteriesAreShortTerm;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)] public BatteryReportingScale[] BatteryScale;
        public int AcOnLineWake;
        public int SoftLidWake;
        public int RtcWake;
        public int MinDeviceWakeState;
        public int DefaultLowLatencyWake;
    }

    public static void Sleep()
    {
        Log.Info("The queue finished: putting the PC to sleep.");
        // All three flags are false: a plain sleep (not hibernate), not forced, with wake events
        // left enabled.
        if (!SetSuspendState(false, false, false))
            Log.Warn($"Sleep failed (error {Marshal.GetLastWin32Error()}).");
    }

    /// <summary>Falls back to sleep when hibernation is off on this PC or fails.</summary>
    public static void Hibernate()
    {
        // Checked first, so a PC with hibernation off goes straight to sleep instead of attempting
        // the call.
        if (!IsHibernateAvailable())
        {
            Log.Warn("Hibernation is turned off on this PC: sleeping instead.");
            Sleep();
            return;
        }

        Log.Info("The queue finished: hibernating the PC.");
        // The same call with hibernate set to true; a false return logs the Win32 error and falls
        // back to Sleep, so the PC still powers down.
        if (!SetSuspendState(true, false, false))
        {
            Log.Warn($"Hibernate failed (error {Marshal.GetLastWin32Error()}): sleeping instead.");
            Sleep();
        }
    }

    /// <summary>shutdown.exe does the work, with its own countdown and message.</summary>
    public static void ShutDown(int delaySeconds = 0) => RunShutdown("/s", "shutting down", delaySeconds);
    /// <summary>
    /// Identical to ShutDown except that it passes /r instead of /s; both default to no delay.
    /// </summary>
    public static void Restart(int delaySeconds = 0) => RunShutdown("/r", "restarting", delaySeconds);

    private static void RunShutdown(string mode, string what, int delaySeconds)
    {
        Log.Info($"The queue finished: {what} the PC in {delaySeconds} s.");
        // Process.Start does not wait, so this returns before anything happens; ShutDown(60) runs
        // shutdown.exe /s /t 60 /c "Cinema Guard finished the queue.".
        try
        {
            // /c is the message shown to the user, /t the time to change a mind.
            Process.Start(new ProcessStartInfo("shutdown.exe", $"{mode} /t {delaySeconds} /c \"Cinema Guard finished the queue.\"")
            {
                UseShellExecute = false,
                CreateNoWindow = true
            });
        }
        catch (Exception e) { Log.Warn($"{what} failed: {e.Message}"); }
    }

    private static bool IsHibernateAvailable()
    {
        try
        {
            // Both flags must be set, and a false return from the query counts as unavailable.
            return GetPwrCapabilities(out var caps) && caps.SystemS4 && caps.HiberFilePresent;
        }
        catch (Exception e)
        {
            Log.Warn("Could not read the power capabilities: " + e.Message);
            // A failure to read the capabilities also counts as unavailable, so Hibernate sleeps
            // instead.
            return false;
        }
    }
}
