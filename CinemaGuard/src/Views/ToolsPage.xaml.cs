/*
 * Code-behind for the tools page. On load it attaches the view model and refreshes tool status,
 * and on unload it detaches it. Its button handlers hand work to the view model or to core
 * services: setup, the GPU image action, SendTo shortcuts, opening folders, restoring audio in
 * picked media files, and importing settings from the old app. Every outcome goes through Show
 * into one shared status bar, so each report replaces the one before it. Setup and restore disable
 * their button while they run.
 */
using System.Diagnostics;
using System.IO;
using Cinema_Guard.Services;
using Cinema_Guard.ViewModels;
using CinemaGuard.Core.Logging;
using CinemaGuard.Core.Media;
using CinemaGuard.Core.Settings;
using CinemaGuard.Core.Tools;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace Cinema_Guard.Views;

/// <summary>
/// What CinemaGuard uses (ffmpeg/ffprobe, the GPU container) and how to get,
/// inspect and use it.
/// </summary>
public sealed partial class ToolsPage : Page
{
    /// <summary>
    /// Both services are resolved from App.Services when the page is constructed, so the container
    /// must already be built by then.
    /// </summary>
    public ToolsViewModel ViewModel { get; } = App.Services.GetRequiredService<ToolsViewModel>();
    private readonly IProcessRunner _runner = App.Services.GetRequiredService<IProcessRunner>();

    public ToolsPage()
    {
        InitializeComponent();
        // Attach and RefreshAsync run on every Loaded, and Detach runs on every Unloaded, so each
        // visit to the page pairs one Attach with one Detach.
        Loaded += async (_, _) =>
        {
            ViewModel.Attach();
            await ViewModel.RefreshAsync();
        };
        Unloaded += (_, _) => ViewModel.Detach();
    }

    private async void Recheck_Click(object sender, RoutedEventArgs e) => await ViewModel.RefreshAsync();

    private async void ToolAction_Click(object sender, RoutedEventArgs e)
    {
        // Only the GPU image has an action.
        if (sender is not Button { DataContext: ToolRow row } || row.Key != "docker") return;
        var result = await ViewModel.RunDockerActionAsync();
        // A null result produces no status message.
        if (result is { } r)
            Show(r.Succeeded ? InfoBarSeverity.Success : InfoBarSeverity.Warning, "GPU image", r.Message);
    }

    private async void Setup_Click(object sender, RoutedEventArgs e)
    {
        // The button stays disabled while SetupAsync is awaited, which blocks a second click. The
        // finally block re-enables it even if setup throws.
        if (sender is Button button) button.IsEnabled = false;
        try
        {
            var ok = await ViewModel.SetupAsync();
            if (ok)
            {
                Show(InfoBarSeverity.Success, "Cinema Guard is ready", "Add a film to the queue and press Censor.");
                // The null-conditional call skips navigation when there is no shell.
                App.Shell?.NavigateTo("queue");
            }
            else
            {
                Show(InfoBarSeverity.Warning, "Setup", ViewModel.SetupStatus);
            }
        }
        finally
        {
            if (sender is Button again) again.IsEnabled = true;
        }
    }

    private void Models_Click(object sender, RoutedEventArgs e) => App.Shell?.NavigateTo("models");

    private async void AddShortcut_Click(object sender, RoutedEventArgs e)
    {
        var (ok, message) = await ShellIntegration.CreateShortcutAsync(_runner);
        // A failed create is shown as an Error, while a failed remove is only a Warning.
        Show(ok ? InfoBarSeverity.Success : InfoBarSeverity.Error, "SendTo shortcut", message);
    }

    private void RemoveShortcut_Click(object sender, RoutedEventArgs e)
    {
        var (ok, message) = ShellIntegration.RemoveShortcut();
        Show(ok ? InfoBarSeverity.Success : InfoBarSeverity.Warning, "SendTo shortcut", message);
    }

    private void OpenLogs_Click(object sender, RoutedEventArgs e) => OpenPath(Log.Directory);

    private void OpenSettingsFile_Click(object sender, RoutedEventArgs e) =>
        OpenPath(Path.GetDirectoryName(App.Settings.SettingsPath));

    private static void OpenPath(string? path)
    {
        // A blank or null path is ignored. If the shell cannot open the path, the failure is only
        // logged and the user sees nothing.
        if (string.IsNullOrWhiteSpace(path)) return;
        try { Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }); }
        catch (Exception ex) { Log.Warn($"Could not open {path}: {ex.Message}"); }
    }

    private async void Restore_Click(object sender, RoutedEventArgs e)
    {
        var picker = new FileOpenPicker
        {
            SuggestedStartLocation = PickerLocationId.VideosLibrary,
            ViewMode = PickerViewMode.List,
        };
        foreach (var extension in FileTypes.MediaExtensions) picker.FileTypeFilter.Add(extension);
        // A desktop WinUI picker needs an owner window handle. The null-forgiving operator assumes
        // the shell window exists.
        InitializeWithWindow.Initialize(picker, WindowHelper.GetHandle(App.Shell!));

        var files = await picker.PickMultipleFilesAsync();
        // Cancelling the picker yields null or an empty list, and nothing is done.
        if (files is null || files.Count == 0) return;

        var settings = App.Settings.Current;
        var tools = App.Services.GetRequiredService<ToolLocator>();
        var ffmpeg = tools.ResolveFfmpeg(settings);
        // The ffprobe lookup is passed the ffmpeg path that was just resolved.
        var ffprobe = tools.ResolveFfprobe(settings, ffmpeg);
        // Both tools are required. If either is missing, no file is touched.
        if (ffmpeg is null || ffprobe is null)
        {
            Show(InfoBarSeverity.Error, "Restore", "FFmpeg is missing. Press Set up above to install it.");
            return;
        }

        RestoreButton.IsEnabled = false;
        var messages = new List<string>();
        var restored = 0;
        try
        {
            // Files are processed one at a time. Each file's exception is caught separately, so
            // one bad file is logged and reported but the rest still run. The bar shows progress,
            // for example "clip.mp4 (2 of 5)…".
            for (var index = 0; index < files.Count; index++)
            {
                Show(InfoBarSeverity.Informational, "Restoring", $"{files[index].Name} ({index + 1} of {files.Count})…");
                try
                {
                    var result = await AudioRestorer.RestoreAsync(
                        _runner, ffmpeg, ffprobe, files[index].Path,
                        AppSettings.SanitiseAffix(settings.CustomAffix));
                    messages.Add(result.Message);
                    if (result.Ok) restored++;
                }
                catch (Exception ex)
                {
                    Log.Error($"Could not restore {files[index].Path}", ex);
                    messages.Add($"{files[index].Name}: {ex.Message}");
                }
            }
        }
        finally
        {
            RestoreButton.IsEnabled = true;
        }

        // The result is a Success only when every file restored. For example, 4 of 5 gives a
        // Warning titled "Restored 4 of 5", with one message per line in picked order.
        Show(restored == files.Count ? InfoBarSeverity.Success : InfoBarSeverity.Warning,
            $"Restored {restored} of {files.Count}", string.Join("\n", messages));
    }

    private async void Import_Click(object sender, RoutedEventArgs e)
    {
        // Pick the old app's folder, not the .dat itself; the EXE and its
        // settings file are looked for inside it.
        var picker = new FolderPicker
        {
            SuggestedStartLocation = PickerLocationType(),
            FileTypeFilter = { "*" },
        };
        InitializeWithWindow.Initialize(picker, WindowHelper.GetHandle(App.Shell!));
        var folder = await picker.PickSingleFolderAsync();
        if (folder is null) return;

        // Both the EXE and the settings file must be found before the import script runs.
        var (appExe, datPath) = LocateOldApp(folder.Path);
        if (appExe is null || datPath is null)
        {
            Show(InfoBarSeverity.Warning, "Import",
                "That folder does not contain both 'Cinema Guard.exe' and 'cg.dat'. " +
                "Pick the folder the old app runs from, or its bin\\Release folder.");
            return;
        }

        // The script is expected under tools next to the running app.
        var script = Path.Combine(AppContext.BaseDirectory, "tools", "Import-CgDat.ps1");
        var result = await LegacySettingsImporter.ImportAsync(_runner, script, appExe, datPath);
        // A null Settings means the import failed. The error text falls back to "Unknown error."
        // when none is given.
        if (result.Settings is null)
        {
            Show(InfoBarSeverity.Error, "Import failed", result.Error ?? "Unknown error.");
            return;
        }

        // Nothing is saved unless the user confirms. Cancelling leaves the current settings
        // unchanged.
        var confirmed = await Dialogs.ConfirmAsync(XamlRoot, "Import these settings?",
            (result.Summary ?? "The old settings were read.") + "\n\nThis replaces your current settings.",
            "Import", "Cancel");
        if (!confirmed) return;

        App.Settings.SaveAs(result.Settings);
        Show(InfoBarSeverity.Success, "Settings imported", result.Summary ?? "Done.");
    }

    /// <summary>
    /// Finds the old app's EXE and its settings file inside <paramref name="folder"/>,
    /// or in its bin\Release or bin\Debug folder; the first one found of each wins.
    /// </summary>
    private static (string? Exe, string? Dat) LocateOldApp(string folder)
    {
        // The EXE and the store are tracked separately, so they can come from different folders.
        // For example, the EXE may be in bin\Release while cg.dat sits in the picked folder
        // itself.
        string? exe = null, dat = null;
        foreach (var dir in new[] { folder, Path.Combine(folder, "bin", "Release"), Path.Combine(folder, "bin", "Debug") })
        {
            if (!Directory.Exists(dir)) continue;
            var candidate = Path.Combine(dir, "Cinema Guard.exe");
            var store = Path.Combine(dir, "cg.dat");
            if (exe is null && File.Exists(candidate)) exe = candidate;
            if (dat is null && File.Exists(store)) dat = store;
        }
        return (exe, dat);
    }

    /// <summary>
    /// The folder picker always starts at the computer folder.
    /// </summary>
    private static PickerLocationId PickerLocationType() => PickerLocationId.ComputerFolder;

    private void Show(InfoBarSeverity severity, string title, string message)
    {
        // Each call overwrites the severity, title and message and reopens the bar. During a
        // restore, the per-file progress text is replaced by the final summary.
        StatusBar.Severity = severity;
        StatusBar.Title = title;
        StatusBar.Message = message;
        StatusBar.IsOpen = true;
    }
}
