using CinemaGuard.Core.Logging;
using CinemaGuard.Core.Media;
using CinemaGuard.Core.Pipeline;
using CinemaGuard.Core.Settings;
using CinemaGuard.Core.Speech;
using CinemaGuard.Core.Tools;
using Cinema_Guard.Services;
using Cinema_Guard.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml;
using System.Diagnostics;
using System.Text;

namespace Cinema_Guard;

/// <summary>
/// The application. Most of the work of starting up happens in <see cref="OnLaunched"/>:
/// it builds the services, decides whether this is the first copy running, and either opens
/// the window or hands control to the copy that is already open.
/// </summary>
public partial class App : Application
{
    private InstanceCoordinator? _instances;

    public App()
    {
        InitializeComponent();
        UnhandledException += (_, e) =>
        {
            Log.Error("Unhandled UI exception", e.Exception);
            // Marking the error as handled keeps the process running after an unhandled UI
            // exception. It is only logged.
            e.Handled = true;   // keep the app going, report it in the log
        };
    }

    public static new App Current => (App)Application.Current;

    /// <summary>The dependency-injection container — every service in the app.</summary>
    public static IServiceProvider Services { get; private set; } = null!;

    /// <summary>The window, once it has been opened.</summary>
    public static MainWindow? Shell { get; private set; }

    /// <summary>The one view model, shared by the window and the command line.</summary>
    public static MainViewModel MainViewModel { get; private set; } = null!;

    /// <summary>
    /// The settings, resolved at launch so that a headless run can use them without a window.
    /// </summary>
    public static SettingsService Settings { get; private set; } = null!;

    /// <summary>
    /// True when the window was never opened: the command line asked for a run with no screens.
    /// The run then finishes and exits on its own.
    /// </summary>
    public static bool IsHeadless { get; private set; }

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        Log.Init();
        Log.Info("Launch: " + Environment.CommandLine);

        var arguments = LaunchArguments.Parse(Environment.GetCommandLineArgs().Skip(1));

        Services = AppServices.Build();
        Settings = Services.GetRequiredService<SettingsService>();

        // First run: record what this computer offers for the processing engine.
        if (Settings.Current.Hardware is null)
        {
            Settings.Current.Hardware = HardwareDetector.Detect();
            Settings.Save();
        }
        WorkFolder.CleanupOld(TimeSpan.FromDays(2));
        // Runs in the background so that cleaning the cache does not hold up startup. Nothing
        // awaits it.
        _ = Task.Run(() => MediaItem.CleanupCache(TimeSpan.FromDays(30)));

        // Remove leftover downloads of the processing engines.
        _ = Task.Run(() => Services.GetRequiredService<ModelManager>().SweepDownloads(TimeSpan.FromDays(1)));

        // A headless run skips the single-instance check, so it can run next to an open window and
        // hand its results over later.
        if (arguments.Headless)
        {
            RunHeadless(arguments);
            return;
        }

        // This name must match the one HandOverForReview sends to, or a headless run could not
        // find the open window.
        _instances = new InstanceCoordinator(InstanceCoordinator.WindowKey);
        // A second copy passes on its paths, plus "--review" when asked, and exits before it
        // builds any view model or window.
        if (!_instances.IsFirstInstance)
        {
            // Another copy is already running — give it the files and get out of the way.
            _instances.SendToRunningInstance(arguments.Review ? arguments.Paths.Append("--review") : arguments.Paths);
            Exit();
            return;
        }
        // The event may fire off the UI thread, so the work is queued on the window's dispatcher.
        // Until Shell exists the ?. drops the message.
        _instances.LaunchReceived += lines =>
            Shell?.DispatcherQueue.TryEnqueue(() =>
            {
                Shell.BringToFront();
                var more = LaunchArguments.Parse(lines);
                if (more.Paths.Count > 0) MainViewModel?.AddPaths(more.Paths);
                if (more.Review) _ = MainViewModel?.ScanForReviewAsync();
            });

        // Resolved before the window is created and before any paths are added. A LaunchReceived
        // message that arrives earlier is dropped, because Shell is still null.
        MainViewModel = Services.GetRequiredService<MainViewModel>();

        Shell = new MainWindow();
        Shell.Activate();
        if (arguments.Paths.Count > 0) MainViewModel.AddPaths(arguments.Paths);
        if (arguments.Review) _ = MainViewModel.ScanForReviewAsync();
    }

    /// <summary>
    /// After a headless run that asked for a review, hand the files awaiting review to the window:
    /// to the one already open if there is one, otherwise to a newly started copy of the app.
    /// </summary>
    private static void HandOverForReview(IReadOnlyList<string> paths)
    {
        if (paths.Count == 0) return;

        // The "--review" flag is added to the end of the list. LaunchArguments.Parse reads it back
        // in the receiving copy.
        if (InstanceCoordinator.SendToWindow(InstanceCoordinator.WindowKey, paths.Append("--review")))
        {
            Log.Info($"Headless run: handed {paths.Count} file(s) to the open window for the review.");
            return;
        }

        // Nobody is running, so the window has to be opened: start a copy of this program with
        // the files and the review flag.
        try
        {
            // ArgumentList passes each path as a separate argument, so spaces in a path need no
            // quoting.
            var start = new ProcessStartInfo(Environment.ProcessPath!) { UseShellExecute = false };
            foreach (var path in paths) start.ArgumentList.Add(path);
            start.ArgumentList.Add("--review");
            Process.Start(start);
            Log.Info($"Headless run: opened the window with {paths.Count} file(s) for the review.");
        }
        catch (Exception error)
        {
            Log.Error("Could not open the window for the review", error);
        }
    }

    /// <summary>
    /// Run the files from the command line with no window, and end the process when it is done.
    /// Settings, queue, log and workspace are the same code the window uses.
    /// </summary>
    private void RunHeadless(LaunchArguments arguments)
    {
        IsHeadless = true;

        // No window to answer a dialog: keep going rather than waiting on an alert nobody can see.
        RecycleBin.ShowErrorDialogs = false;

        // Held for the whole run and released only in the finally block, just before the process
        // exits.
        var running = HeadlessRuns.Enter();

        var cancellation = new CancellationTokenSource();
        var cancelEvent = HeadlessCancellation.Watch(arguments.CancelEvent, cancellation);

        if (arguments.Progress)
        {
            var progress = new HeadlessProgress(
                new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true });
            Services.GetRequiredService<CensorPipeline>().ItemChanged += progress.Report;
        }

        _ = Task.Run(async () =>
        {
            var items = new List<MediaItem>();
            // Starts as "failed" so that any path that leaves without setting a code reports
            // failure. 2 means no input, and a finished run takes its code from the summary.
            var exitCode = HeadlessExitCodes.Crashed;   // failed
            try
            {
                var settings = Settings.Current;
                foreach (var path in arguments.Paths)
                {
                    if (Directory.Exists(path))
                        items.AddRange(FileTypes.MediaInFolder(path).Select(file => new MediaItem(file)));
                    else if (File.Exists(path))
                        items.Add(new MediaItem(path));
                }

                // Audio files always get a transcript — that is the whole point of one.
                foreach (var item in items)
                {
                    var audio = FileTypes.IsAudioFile(item.InputPath);
                    // Audio files are always transcribed. Video files go through ShouldGenerate.
                    item.GenerateSubtitles = audio || ShouldGenerate(item, settings);
                    // Subtitles are only extracted from video, never from audio.
                    item.ExtractSubtitles = settings.ExtractSubtitlesForNewFiles && !audio;
                }

                if (items.Count > 0)
                {
                    var review = settings.ReviewBeforeCensoring;
                    var queue = Services.GetRequiredService<QueueRunner>();
                    var summary = await queue.RunAsync(items, settings, cancellation.Token, review);
                    exitCode = HeadlessExitCodes.For(summary);

                    HeadlessReport.Write(items, summary.Elapsed, summary.Describe(), exitCode, arguments.ReportPath);
                    Log.Info($"Headless run: {summary.Describe()} (exit code {exitCode})");

                    // A review finishes with its files waiting for a window.
                    if (review)
                        HandOverForReview(items.Where(item => item.Status == MediaStatus.Scanned)
                            .Select(item => item.InputPath).ToList());
                }
                else
                {
                    exitCode = HeadlessExitCodes.NoFiles;   // no input
                    HeadlessReport.Write(items, TimeSpan.Zero,
                        "No video or audio files in the arguments.", exitCode, arguments.ReportPath);
                    Log.Info("Headless run: no video or audio files in the arguments.");
                }
            }
            catch (Exception error)
            {
                Log.Error("The headless run failed", error);
                exitCode = HeadlessExitCodes.Crashed;   // failed
                HeadlessReport.Write(items, TimeSpan.Zero,
                    "The run failed: " + error.Message, exitCode, arguments.ReportPath);
            }
            finally
            {
                cancelEvent.Dispose();
                running.Dispose();
                // Environment.Exit runs in the finally so the process always ends, even after a
                // failure; the window-less run has no other point where the app would quit. The
                // handles are disposed first because Exit does not return.
                Environment.Exit(exitCode);
            }
        });
    }

    /// <summary>
    /// Should a file get a subtitle generated? Yes if the settings say so for new files; otherwise
    /// only when it has no subtitle or transcript of its own yet.
    /// </summary>
    private static bool ShouldGenerate(MediaItem item, AppSettings settings)
    {
        if (settings.GenerateSubtitlesForNewFiles) return true;

        // Existing files are moved first, so the checks below see them at their current paths.
        item.MoveLegacyFiles();
        // A file is only generated when none of its sidecar, generated, one-word or cached
        // transcripts exist.
        return !File.Exists(item.SidecarPath) && !File.Exists(item.GeneratedPath)
               && !File.Exists(item.OneWordPath) && !item.HasAnyTranscriptCache;
    }
}
