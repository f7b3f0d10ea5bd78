using System.Text.Json;
using System.Text.Json.Serialization;
using CinemaGuard.Core.Logging;
using CinemaGuard.Core.Models;
using CinemaGuard.Core.Speech;

namespace CinemaGuard.Core.Pipeline;

/// <summary>
/// Projects how long a step takes from this machine's own history of runs
/// instead of fixed constants. The processor, the disk and caching decide the
/// time far more than the movie does, so only this machine's history can get
/// close.
///
/// The history stores the number that makes runs comparable: seconds per unit
/// of work (per second of audio for a transcription, per byte otherwise),
/// together with the features of the file — its drive, its bitrate, its
/// streams. Estimating weights every remembered run of the same kind by how
/// close its features are to this file, newest first, and blends in the
/// caller's fallback table; with no comparable run the fallback is returned.
///
/// Stored in the user's profile, not beside the application. If this file
/// cannot be read, estimates fall back to the tables.
/// </summary>
public sealed partial class RunHistory
{
	/// <summary>
	/// Enums are stored by name, so reordering StepKind keeps old samples valid, but renaming a
	/// member makes the whole file unreadable and the history starts empty.
	/// </summary>
	private static readonly JsonSerializerOptions JsonOptions = new()
	{
		WriteIndented = false,
		Converters = { new JsonStringEnumConverter() },
	};

	/// <summary>The one history this application shares; the profile file behind it.</summary>
	public static RunHistory Default { get; } = new(Path.Combine(
		Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
		"CinemaGuard", "run-history.json"));

	/// <summary>
	/// The most remembered runs. The oldest are dropped first, so machines and
	/// settings that are long gone stop voting.
	/// </summary>
	private const int MaxSamples = 400;

	/// <summary>Runs shorter than five minutes measure start-up, not throughput.</summary>
	private const double MinimumSampleSeconds = 300;

	/// <summary>
	/// How much the fallback table counts for once there is history: half a
	/// sample's worth, so one remembered run already moves a projection while
	/// the table can never hold out against repeated measurement.
	/// </summary>
	private const double PriorWeight = 0.5;

	public sealed record RunSample(StepKind Kind, StepFeatures Features, double Seconds, DateTimeOffset At);

	private readonly object _gate = new();
	private readonly string _path;
	/// <summary>
	/// Null until the first Load, then cached for the life of the process. Changes another process
	/// makes to the file afterwards are not seen. Touched only under _gate.
	/// </summary>
	private List<RunSample>? _samples;

	public RunHistory(string path) => _path = path;

	/// <summary>Remembers one completed step. Runs this short measure nothing.</summary>
	public void Record(StepKind kind, StepFeatures features, TimeSpan elapsed)
	{
		if (features.DurationSeconds < MinimumSampleSeconds || elapsed.TotalSeconds < 0.5)
			return;
		// A sample with zero work would divide by zero when Estimate turns it into a rate.
		if (Scale(kind, features) <= 0)
			return;
		lock (_gate)
		{
			var samples = Load();
			samples.Add(new RunSample(kind, features, elapsed.TotalSeconds, DateTimeOffset.Now));
			// Samples are appended in time order, so removing from the front drops the oldest: at
			// 401 samples, index 0 goes.
			if (samples.Count > MaxSamples)
				samples.RemoveRange(0, samples.Count - MaxSamples);
			// Saving inside the lock keeps two Record calls from interleaving writes to the file.
			Save(samples);
		}
	}

	/// <summary>
	/// How long a step of this kind takes on this file, in seconds.
	/// <paramref name="fallback"/> is the table the application used to have,
	/// and it is what this returns while the history holds nothing comparable.
	/// </summary>
	public double Estimate(StepKind kind, StepFeatures features, double fallback)
	{
		var size = Scale(kind, features);
		if (size <= 0)
			return fallback;
		double weighted = 0, weightTotal = 0;
		lock (_gate)
		{
			var samples = Load();
			var counted = 0;
			// Walking backwards makes the decay count from the newest run. 0.98^34 is about 0.5,
			// so the 35th newest comparable run counts half.
			for (var i = samples.Count - 1; i >= 0; i--)
			{
				var s = samples[i];
				if (s.Kind != kind)
					continue;
				var thatSize = Scale(kind, s.Features);
				if (thatSize <= 0)
					continue;
				// The counter advances even when similarity is zero, so unlike runs still age the
				// older ones.
				var weight = Similarity(kind, features, s.Features) * Math.Pow(AgeDecay, counted++);
				if (weight <= 0)
					continue;
				// Stored as seconds per unit, so runs on files of different sizes can be averaged.
				weighted += weight * s.Seconds / thatSize;
				weightTotal += weight;
			}
		}
		if (weightTotal <= 0)
			return fallback;
		// One run at weight 1 projecting 600 s against a 300 s fallback gives (600 + 0.15e3) / 1.5
		// = 500 s. A weak total weight leaves the fallback dominant.
		return (weighted * size + PriorWeight * fallback) / (weightTotal + PriorWeight);
	}

	/// <summary>Projects one file from nothing but what it is — for the waiting time.</summary>
	public double EstimateFile(string path, bool transcribes)
	{
		var features = StepFeatures.ForFile(path) with { Transcribed = transcribes };
		// 30 s plus 1 s per 60 MiB, tripled when transcribing. A 6 GiB file gives 132.4 s, or
		// 337.2 s when transcribing.
		var fallback = 30 + features.Bytes / (60.0 * 1024 * 1024) * (transcribes ? 3 : 1);
		return Estimate(StepKind.File, features, fallback);
	}

	/// <summary>Which engine a transcription ran with.</summary>
	public static string EngineKey(SpeechPass pass, string device) => pass.CacheKey + "|" + device;

	/// <summary>What the amount of work is counted in: seconds of audio, or bytes of file.</summary>
	private static double Scale(StepKind kind, StepFeatures features) =>
		kind == StepKind.Transcribe ? features.DurationSeconds : features.Bytes;

	/// <summary>
	/// How alike two step descriptions are, from 0 (nothing in common) to 1.
	/// A transcription only compares runs of the same engine. Every other step
	/// is weighted by how close its drive and its bitrate are to this file's.
	/// </summary>
	internal static double Similarity(StepKind kind, StepFeatures a, StepFeatures b)
	{
		if (kind == StepKind.Transcribe)
			return string.Equals(a.Engine, b.Engine, StringComparison.Ordinal) ? 1 : 0;

		// Same drive counts most, the same kind of drive less, anything else least.
		double bandwidth = a.Drive == b.Drive && a.Drive.Length > 0 ? 1
			: a.DriveType == b.DriveType && a.DriveType.Length > 0 ? 0.3 : 0.1;
		if (a.BitsPerSecond > 0 && b.BitsPerSecond > 0)
			bandwidth *= Math.Exp(-Math.Abs(Math.Log(a.BitsPerSecond / b.BitsPerSecond)));

		if (kind == StepKind.File)
			return a.Transcribed != b.Transcribed ? bandwidth * 0.1 : bandwidth;

		// A different picture size, audio codec or channel count lowers the weight
		// rather than zeroing it.
		var match = bandwidth;
		if (HeightBucket(a.VideoHeight) != HeightBucket(b.VideoHeight)) match *= 0.6;
		if (!string.Equals(a.AudioCodec, b.AudioCodec, StringComparison.OrdinalIgnoreCase)) match *= 0.7;
		if (a.AudioChannels != b.AudioChannels) match *= 0.8;
		// A remux and a re-encode take very different times on the same file.
		if (kind == StepKind.Encode && a.Reencode != b.Reencode) match *= 0.4;
		return match;
	}

	/// <summary>0 for unknown, 1 for SD, 2 for 720p, 3 for 1080p, 4 for 4K/UHD.</summary>
	private static int HeightBucket(int height) => height switch
	{
		<= 0 => 0,
		<= 576 => 1,
		<= 800 => 2,
		<= 1200 => 3,
		_ => 4
	};

	private List<RunSample> Load()
	{
		// This covers a missing file, a failed read and a file holding JSON null. After a failed
		// read, the next Save replaces the file with only the new samples.
		return _samples ??= ReadSamples();
	}

	private void Save(List<RunSample> samples)
	{
		try
		{
			Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
			File.WriteAllText(_path, JsonSerializer.Serialize(samples, JsonOptions));
		}
		catch (Exception ex) { Log.Warn("Could not save the run history: " + ex.Message); }
	}

	/// <summary>
	/// What a speech pass's engine transcribes at per second of audio, before
	/// any of this machine's own measurements. A remote pass gets a flat value.
	/// </summary>
	public static double DefaultTranscribeSpeed(SpeechPass pass, string device) =>
		pass.Remote is not null ? 20
			: pass.Model.Family switch
			{
				SpeechFamily.Phonon => device.StartsWith("CPU", StringComparison.OrdinalIgnoreCase) ? 50 : 100,
				SpeechFamily.Whisper => device.StartsWith("CPU", StringComparison.OrdinalIgnoreCase) ? 5 : 30,
				_ => 20
			};
}
