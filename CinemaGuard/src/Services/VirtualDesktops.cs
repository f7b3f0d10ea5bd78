using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using CinemaGuard.Core.Logging;
using Microsoft.Win32;

namespace Cinema_Guard.Services;

/// <summary>
/// The Shell's IVirtualDesktopManager, for the one thing worth doing with it: the main window gets moved to the
/// desktop in use, so it shows up on the *current* desktop instead of the one it once belonged to.
/// </summary>
public static partial class VirtualDesktops
{
    // The documented interface (shobjidl_core.h), not IVirtualDesktopManagerInternal, whose vtable shifts between builds.
    [ComImport, Guid("a5cd92ff-29be-454c-8d04-d82879fb3f1b"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IVirtualDesktopManager
    {
        /// <summary>
        /// PreserveSig returns HRESULTs instead of throwing; zero means success.
        /// </summary>
        [PreserveSig]
        int IsWindowOnCurrentVirtualDesktop(nint window, [MarshalAs(UnmanagedType.Bool)] out bool onCurrent);

        [PreserveSig]
        int GetWindowDesktopId(nint window, out Guid desktop);

        [PreserveSig]
        int MoveWindowToDesktop(nint window, ref Guid desktop);
    }

    private const string Explorer = @"Software\Microsoft\Windows\CurrentVersion\Explorer";

    /// <summary>Moves the window to the desktop in use. Does nothing when it is already there, when the query fails or when the current desktop is unknown; never throws.</summary>
    public static void MoveToCurrent(nint window)
    {
        try
        {
            // Created per call; creation failure on Shells without the interface falls to the
            // catch below.
            var desktops = (IVirtualDesktopManager)new VirtualDesktopManager();

            // A failed query or a window already on this desktop needs nothing; else it is moved to the desktop
            // the registry names as current, if it names one.
            if (desktops.IsWindowOnCurrentVirtualDesktop(window, out var onCurrent) != 0 || onCurrent)
                return;

            // With no desktop recorded in the registry the window is left where it is.
            if (CurrentDesktop() is not { } current)
            {
                return;
            }

            var result = desktops.MoveWindowToDesktop(window, ref current);
            if (result != 0)
            {
                Log.Warn($"Could not move the window to this desktop (0x{result:X8}).");
            }
        }
        catch (Exception e)
        {
            Log.Warn("Could not move the window to this desktop: " + e.Message);
        }
    }

    /// <summary>The desktop in use as Explorer records it in the registry: the user-wide value first, then this session's.</summary>
    private static Guid? CurrentDesktop()
    {
        // Order matters: the user-wide value is tried before this session's, and the first valid
        // hit wins.
        foreach (var path in new[]
        {
            $@"{Explorer}\VirtualDesktops",
            $@"{Explorer}\SessionInfo\{Process.GetCurrentProcess().SessionId}\VirtualDesktops",
        })
        {
            // Only a 16-byte binary value is accepted, which is exactly what the Guid constructor
            // needs.
            using var key = Registry.CurrentUser.OpenSubKey(path);
            if (key?.GetValue("CurrentVirtualDesktop") is byte[] id && id.Length == 16)
            {
                return new Guid(id);
            }
        }

        return null;
    }
}
