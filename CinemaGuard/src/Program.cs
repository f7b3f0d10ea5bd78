/*
 * Routes each launch one of three ways: the speech engine host process exits with the server's
 * return code, a help request prints usage and exits, and any other launch starts the desktop app.
 * Headless mode comes from the launch flag or from any active headless run. It decides whether
 * Velopack may apply updates automatically at startup. The WinUI application then starts, and its
 * startup callback installs a dispatcher-backed synchronization context before the App instance is
 * created.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using CinemaGuard.Core.Pipeline;
using CinemaGuard.Core.Speech;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Velopack;

namespace Cinema_Guard;

public static class Program
{
    // Re-attach to the launching terminal so `--help` text the `WinExe` subsystem
    // would otherwise discard is still visible when run from a console.
    private const int AttachParentProcess = -1;
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool AttachConsole(int processId);

    // The `--help` fallback when stdout has no console to receive the text.
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int MessageBox(nint window, string text, string caption, uint type);

    [STAThread]
    private static void Main(string[] args)
    {
        // The speech engine host runs without any window and never reaches VelopackApp.Build().Run().
        if (args.Length > 0 && args[0] == "--engine-host")
        {
            Environment.Exit(EngineHostServer.Run());
            return;
        }

        LaunchArguments launch = LaunchArguments.Parse(args);
        if (launch.Help)
        {
            PrintHelp();
            Environment.Exit(0);
            return;
        }

        // If either the flag or an active headless run is present, startup uses headless mode, so
        // no pending update is applied automatically during an unattended run.
        bool headless = launch.Headless || HeadlessRuns.AnyActive();

        VelopackApp.Build()
            .SetAutoApplyOnStartup(!headless)
            .Run();

        XamlGeneratedProgram.XamlGeneratedMain();
    }

    private static void PrintHelp()
    {
        string text = LaunchArguments.HelpText;
        // Redirected output needs no console, so AttachConsole is skipped; otherwise attaching
        // works only when a parent terminal exists, and a launch without one falls back to the
        // message box.
        if (Console.IsOutputRedirected || AttachConsole(AttachParentProcess))
        {
            // The leading newline starts the help on its own line rather than after whatever the
            // terminal last printed.
            Console.Out.Write(Environment.NewLine + text + Environment.NewLine);
            Console.Out.Flush();
        }
        else
        {
            MessageBox(nint.Zero, text, "Cinema Guard", 0x40);
        }
    }
}

internal static class XamlGeneratedProgram
{
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    internal static void XamlGeneratedMain()
    {
        global::WinRT.ComWrappersSupport.InitializeComWrappers((global::System.Runtime.InteropServices.ComWrappers)null);
        global::Microsoft.UI.Xaml.Application.Start((p) =>
        {
            // Set before the App instance exists, so awaits on the UI thread resume through its
            // DispatcherQueue.
            global::System.Threading.SynchronizationContext.SetSynchronizationContext(new global::Microsoft.UI.Dispatching.DispatcherQueueSynchronizationContext(global::Microsoft.UI.Dispatching.DispatcherQueue.GetForCurrentThread()));
            global::Cinema_Guard.App.XamlGeneratedCreateApplicationInstance();
        });
    }
}
