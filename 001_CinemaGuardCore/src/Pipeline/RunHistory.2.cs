using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using CinemaGuard.Core.Logging;
using CinemaGuard.Core.Speech;

namespace CinemaGuard.Core.Pipeline;

/// <summary>
/// Every step that does real work – a file's extraction, remux and whole-file
/// transcription, and the transcription of one source – is timed, with everything
/// the step scales with: file size, duration, bit rate, bitstream labels, the
/// drive, the model, the execution provider, the guidance settings. Estimating a
/// step later finds the finished steps of the same kind that are most similar and
/// scales their durations to this file.
///
/// The scale is the effectiveness per byte or per second of audio rather than
/// wall-clock seconds, so a sample is useful on any file whose features did not
/// rule it out – the first day of scanning corrects every estimate there is,
/// instead of waiting for the exact movie to be scanned twice.
///
/// Samples shorter than five minutes are not recorded: the seconds there are the
/// fixed cost of starting up, which is the same on every file and only
/// contradicts what the step scales with.
/// </summary>
public sealed class RunHistory
{
    /// <summary>The shared history next to the program's logs.</summary>
    public static RunHistory Default { get; } = new(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "CinemaGuard", "run-history.json"));

    public RunHistory(string path) => this.path = path;

    /// <summary>The most samples kept; the oldest go first.</summary>
    private const int MaxSamples = 400;

    /// <summary>The shortest file, in seconds, whose step is recorded.</summary>
    private const double MinimumSampleSeconds = 300;

    /// <summary>
    /// The prior estimate's weight: it counts for half of one identical, most
    /// recent sample.
    /// </summary>
    private const double PriorWeight = 0.5;

    /// <summary>How much each older sample counts for less than the one after it.</summary>
    private const double AgeDecay = 0.98;

    private readonly object _gate = new();
    private readonly string path;
    private List<RunSample>? _samples;

    /// <summary>Records a finished step, if it is long enough to be a real signal.</summary>
    public void Record(StepKind kind, StepFeatures features, TimeSpan elapsed)
    {
        // A step shorter than half a second is dropped too, since its seconds are noise against
        // the scale.
        if (features.DurationSeconds < MinimumSampleSeconds || elapsed.TotalSeconds < 0.5)
            return;
        // A file of zero bytes, or a transcription of no known duration, cannot be divided by;
        // such a step has nothing to teach.
        if (Scale(kind, features) <= 0) return;
        lock (_gate)
        {
            var samples = Load();
            samples.Add(new RunSample(kind, features, elapsed.TotalSeconds, DateTimeOffset.Now));
            // Samples are appended in time order, so trimming from the front drops the oldest;
            // with 401 samples the first one goes.
            if (samples.Count > MaxSamples)
                samples.RemoveRange(0, samples.Count - MaxSamples);
            // The whole list is rewritten on every record, inside the lock, so two records never
            // interleave their writes.
            Save(samples);
        }
    }

    /// <summary>
    /// The estimate for a step, in seconds.
    ///
    /// The history's estimates, weighted by their similarity and by recency, are
    /// averaged with the fallback, which counts for half the weight of one
    /// identical sample. So the estimate is the fallback until something of the
    /// same kind has been measured, then the seconds of everything similar to
    /// this file: every sample is scaled to the effectiveness (per byte, per
    /// second of audio) rather than to the seconds, so a sample is useful on any
    /// file whose features did not rule it out.
    /// </summary>
    public double Estimate(StepKind kind, StepFeatures features, double fallback)
    {
        var scale = Scale(kind, features);
        if (scale <= 0) return fallback;

        var seconds = 0.0;
        var weight = 0.0;
        lock (_gate)
        {
            var samples = Load();
            var age = 0;
            // Walking from the newest sample back makes age count the matching samples only: the
            // newest match weighs 1, the next 0.98, the tenth about 0.83.
            for (var i = samples.Count - 1; i >= 0; i--)
            {
                var sample = samples[i];
                if (sample.Kind != kind) continue;
                var s = Scale(kind, sample.Features);
                if (s <= 0) continue;
                var w = Similarity(kind, features, sample.Features)
                    * Math.Pow(AgeDecay, age++);
                if (w <= 0) continue;
                // Each sample contributes seconds per unit of scale, so a 2 GB file that took 60 s
                // offers 30 s per GB to a file of any size.
                seconds += w * sample.Seconds / s;
                weight += w;
            }
        }
        // Nothing of this kind matched, so the estimate stays exactly the fallback rather than
        // being pulled toward zero.
        if (weight <= 0) return fallback;

        // Example: one identical newest sample saying 100 s and a fallback of 40 s give (100 + 0.5
        // × 40) / 1.5 = 80 s.
        return (seconds * scale + PriorWeight * fallback) / (weight + PriorWeight);
    }

    /// <summary>The estimate for one file's extraction, remux, and optional transcription.</summary>
    public double EstimateFile(string path, bool transcribes)
    {
        var features = StepFeatures.ForFile(path) with { Transcribed = transcribes };
        // The fallback is 30 s of start-up plus a minute per 60 MB, tripled when the file is also
        // transcribed; a 6 GB file gives about 132 s, or 337 s with transcription.
        var fallback = 30 + features.Bytes / (60.0 * 1024 * 1024) * (transcribes ? 3 : 1);
        return Estimate(StepKind.File, features, fallback);
    }

    /// <summary>The key a speech pass is recorded under in the history.</summary>
    public static string EngineKey(SpeechPass pass, string device) => $"{pass.CacheKey}|{device}";

    /// <summary>What a step's duration scales with: the file's bytes, or a transcription's seconds of audio.</summary>
    private static double Scale(StepKind kind, StepFeatures features) => kind switch
    {
        // How much work a transcription is: a pass covers every frame of the
        // source, however many hours of it, and the source keeps its cost instead
        // of shrinking with the compressed file.
        StepKind.Transcribe => features.DurationSeconds,
        _ => features.Bytes,
    };

    /// <summary>
    /// How close a past step's features are to this file's, between zero and one.
    ///
    /// The engine is the signal for a transcription, where only the engine and
    /// the machine decide the speed. The file's shape is the signal for the other
    /// steps, so what a step took is judged by the files it could be worth
    /// comparing with.
    /// </summary>
    internal static double Similarity(StepKind kind, StepFeatures a, StepFeatures b)
    {
        // Transcriptions compare only by engine: a different engine counts for nothing, so its
        // speed never leaks into this estimate.
        if (kind is StepKind.Transcribe)
            return string.Equals(a.Engine, b.Engine, StringComparison.Ordinal) ? 1.0 : 0.0;

        // The drive dominates: remux and extraction here are limited by the disk,
        // and its kind (rotational or solid-state) is the next best thing to
        // knowing which one it is on this machine.
        var similarity = a.Drive == b.Drive && a.Drive.Length > 0 ? 1.0
            : a.DriveType == b.DriveType && a.DriveType.Length > 0 ? 0.3
            : 0.1;

        // How far apart the bit rates are. A recording of unknown bit rate gets
        // nothing either way.
        if (a.BitsPerSecond > 0 && b.BitsPerSecond > 0)
            similarity *= Math.Exp(-Math.Abs(Math.Log(a.BitsPerSecond / b.BitsPerSecond)));

        // Whole-file steps differ mostly by whether they transcribe, so a mismatch keeps a tenth
        // of the weight.
        if (kind is StepKind.File)
            return a.Transcribed == b.Transcribed ? similarity : similarity * 0.1;

        // The video codec is absent: both paths leave video alone by default, so
        // it never differs where an estimate compares at all.
        var height = HeightBucket(a.VideoHeight) != HeightBucket(b.VideoHeight) ? 0.6 : 1.0;
        // Every factor here is below one only on a mismatch, so no feature can push similarity
        // above the drive's weight.
        var codec = string.Equals(a.AudioCodec, b.AudioCodec, StringComparison.OrdinalIgnoreCase) ? 1.0 : 0.7;
        var channels = a.AudioChannels == b.AudioChannels ? 1.0 : 0.8;
        var reencode = kind is StepKind.Encode && a.Reencode != b.Reencode ? 0.4 : 1.0;

        return similarity * height * codec * channels * reencode;
    }

    /// <summary>Where a height sits – unknown, SD, 720p, 1080p, or above.</summary>
    private static int HeightBucket(int height) => height switch
    {
        <= 0 => 0,
        <= 576 => 1,
        <= 800 => 2,
        <= 1200 => 3,
        _ => 4,
    };

    /// <summary>
    /// The file is read once and then kept in memory; later calls see only this instance's changes,
    /// not other writers'.
    /// </summary>
    private List<RunSample> Load() => _samples ??= ReadSamples();

    private List<RunSample> ReadSamples()
    {
        try
        {
            // A missing, unreadable or malformed file starts an empty history instead of failing
            // the scan.
            if (File.Exists(path))
                return JsonSerializer.Deserialize<List<RunSample>>(File.ReadAllText(path), JsonOptions) ?? [];
        }
        catch (Exception ex)
        {
            Log.Warn($"Could not read the run history: {ex.Message}");
        }
        return [];
    }

    private void Save(List<RunSample> samples)
    {
        try
        {
            // The file's folder may not exist on a first run.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, JsonSerializer.Serialize(samples, JsonOptions));
        }
        catch (Exception ex)
        {
            Log.Warn($"Could not save the run history: {ex.Message}");
        }
    }

    /// <summary>A pass's fallback speed, used before any sample of it has been measured.</summary>
    public static double DefaultTranscribeSpeed(SpeechPass pass, string device)
    {
        // A remote pass gets one fixed speed whatever the device and model.
        if (pass.Remote is not null) return 20;
        // Any device not named as a CPU is taken for a GPU.
        var gpu = !device.StartsWith("CPU", StringComparison.OrdinalIgnoreCase);
        return pass.Model.Family switch
        {
            SpeechFamily.Phonon => gpu ? 100 : 50,
            SpeechFamily.Whisper => gpu ? 30 : 5,
            _ => 20,
        };
    }

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = false,
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>One measured step, and what it was measured against.</summary>
    public sealed record RunSample(
        StepKind Kind,
        StepFeatures Features,
        double Seconds,
        DateTimeOffset At);
}
