using System.Text;
using CinemaGuard.Core.Logging;
using CinemaGuard.Core.Media;
using CinemaGuard.Core.Phonon;
using CinemaGuard.Core.Pipeline;
using CinemaGuard.Core.Settings;
using CinemaGuard.Core.Sources;
using CinemaGuard.Core.Speech;
using CinemaGuard.Core.Tools;
using Microsoft.Extensions.DependencyInjection;

// The Core at work the way the app's command line (-start) runs it, without the window.
// The speech engine host: SpeechService starts this program again with --engine-host.
if (args.Length > 0 && args[0] == "--engine-host") return EngineHostServer.Run();

Log.Init();
var arguments = LaunchArguments.Parse(args);
var services = new ServiceCollection()
    .AddSingleton<IProcessRunner, ProcessRunner>()
    .AddSingleton<ToolLocator>()
    .AddSingleton<PhononService>()
    .AddSingleton<DockerImagePuller>()
    .AddSingleton<SettingsService>()
    .AddSingleton<ModelManager>()
    .AddSingleton<SpeechService>()
    .AddSingleton<CensorPipeline>()
    .AddSingleton<QueueRunner>()
    .AddSingleton<SubloaderService>()
    .AddSingleton<EmbeddedSubtitleExtractor>()
    .BuildServiceProvider();

RecycleBin.ShowErrorDialogs = false;
if (arguments.Progress)
{
    // No byte-order mark ahead of the first line; AutoFlush sends each line out as it is written,
    // not when the buffer fills.
    var progress = new HeadlessProgress(new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true });
    // Hooked up before the queue runs, so no item change is missed.
    services.GetRequiredService<CensorPipeline>().ItemChanged += progress.Report;
}

var settings = services.GetRequiredService<SettingsService>().Current;
var items = new List<MediaItem>();
foreach (var path in arguments.Paths)
{
    // A path that is neither a folder nor a file is dropped silently; if every path is, the run
    // ends with NoFiles.
    if (Directory.Exists(path)) items.AddRange(FileTypes.MediaInFolder(path).Select(file => new MediaItem(file)));
    else if (File.Exists(path)) items.Add(new MediaItem(path));
}
foreach (var item in items)
{
    // As App.RunHeadless: audio is always transcribed; a video only when the settings or its missing subtitles say so.
    var audio = FileTypes.IsAudioFile(item.InputPath);
    if (!audio && !settings.GenerateSubtitlesForNewFiles) item.MoveLegacyFiles();
    // && binds tighter than ||, so the last line holds only when none of the three files and no
    // transcript cache exists.
    item.GenerateSubtitles = audio || settings.GenerateSubtitlesForNewFiles
        || !File.Exists(item.SidecarPath) && !File.Exists(item.GeneratedPath) && !File.Exists(item.OneWordPath) && !item.HasAnyTranscriptCache;
    item.ExtractSubtitles = settings.ExtractSubtitlesForNewFiles && !audio;
}

if (items.Count == 0)
{
    // The report is still written, with zero elapsed time.
    HeadlessReport.Write(items, TimeSpan.Zero, "No video or audio files in the arguments.", HeadlessExitCodes.NoFiles, arguments.ReportPath);
    return HeadlessExitCodes.NoFiles;
}
var summary = await services.GetRequiredService<QueueRunner>().RunAsync(items, settings, CancellationToken.None, settings.ReviewBeforeCensoring);
var exitCode = HeadlessExitCodes.For(summary);
HeadlessReport.Write(items, summary.Elapsed, summary.Describe(), exitCode, arguments.ReportPath);
Log.Info($"Headless run: {summary.Describe()} (exit code {exitCode})");
return exitCode;
