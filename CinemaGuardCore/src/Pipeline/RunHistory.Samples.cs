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
public sealed partial class RunHistory
{
    /// <summary>How much each older sample counts for less than the one after it.</summary>
    private const double AgeDecay = 0.98;

    private List<RunSample> ReadSamples()
    {
        try
        {
            // A missing, unreadable or malformed file starts an empty history instead of failing
            // the scan.
            if (File.Exists(_path))
                return JsonSerializer.Deserialize<List<RunSample>>(File.ReadAllText(_path), JsonOptions) ?? [];
        }
        catch (Exception ex)
        {
            Log.Warn($"Could not read the run history: {ex.Message}");
        }
        return [];
    }
}
