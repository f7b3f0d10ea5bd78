namespace CinemaGuard.Core.Phonon;

using CinemaGuard.Core.Logging;
using CinemaGuard.Core.Settings;
using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>
/// What a transcript belongs to, so the cache cannot serve one programme's
/// speech against another's file. A file name is not enough: two remakes
/// share one, and a name is the easiest thing of all to coincide by.
/// </summary>
public sealed class TranscriptSource
{
	public long Size { get; set; }

	public long ModifiedTicks { get; set; }

	public string Model { get; set; } = string.Empty;

	public int AudioOrdinal { get; set; }

	public string Downmix { get; set; } = string.Empty;

	/// <summary>
	/// A cached transcript is reused only when size, modified time, model, audio track and downmix
	/// all match exactly.
	/// </summary>
	public bool Matches(TranscriptSource other) =>
		Size == other.Size
		&& ModifiedTicks == other.ModifiedTicks
		&& string.Equals(Model, other.Model, StringComparison.Ordinal)
		&& AudioOrdinal == other.AudioOrdinal
		&& string.Equals(Downmix, other.Downmix, StringComparison.Ordinal);

	public static TranscriptSource ForFile(string inputPath, string model, int audioOrdinal, DownmixMode downmix)
	{
		var info = new FileInfo(inputPath);
		return new TranscriptSource
		{
			Size = info.Exists ? info.Length : 0,
			ModifiedTicks = info.Exists ? info.LastWriteTimeUtc.Ticks : 0,
			Model = model,
			AudioOrdinal = audioOrdinal,
			Downmix = downmix.ToString(),
		};
	}
}

public sealed class TranscriptCacheFile
{
	public TranscriptSource Source { get; set; } = new();

	public PhononResult Result { get; set; } = new();
}

/// <summary>
/// A transcript kept on disk with what it was made from, so a later run can take it
/// instead of transcribing again, and only for the same file, model, track and downmix.
/// </summary>
public static class TranscriptCache
{
	private static readonly JsonSerializerOptions Options = new()
	{
		PropertyNameCaseInsensitive = true,
		NumberHandling = JsonNumberHandling.AllowReadingFromString,
	};

	/// <summary>
	/// The transcript at <paramref name="path"/>, or null when there is none, it cannot be read or
	/// it was made from something other than <paramref name="expected"/>.
	/// </summary>
	/// <param name="legacy">Also take a file written before transcripts carried their source: a
	/// bare transcript, trusted as it is. A file that names its source must match either way.</param>
	public static PhononResult? Load(string path, TranscriptSource expected, bool legacy)
	{
		if (!File.Exists(path)) return null;
		try
		{
			using var document = JsonDocument.Parse(File.ReadAllText(path));
			var root = document.RootElement;
			if (root.ValueKind != JsonValueKind.Object) return null;
			var named = root.EnumerateObject().Any(property => property.Name.Equals(nameof(TranscriptCacheFile.Source), StringComparison.OrdinalIgnoreCase));
			if (!named)
			{
				return legacy ? root.Deserialize<PhononResult>(Options) : null;
			}
			var file = root.Deserialize<TranscriptCacheFile>(Options);
			return file is not null && file.Source.Matches(expected) ? file.Result : null;
		}
		catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
		{
			Log.Warn("Could not read the saved transcript " + path + ": " + ex.Message);
			return null;
		}
	}

	/// <summary>
	/// Keeps the transcript with its source. A cache that cannot be written costs only the time to
	/// transcribe again, so a failure is logged rather than thrown.
	/// </summary>
	public static void Save(string path, TranscriptSource source, PhononResult result)
	{
		try
		{
			var folder = Path.GetDirectoryName(path);
			if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
			File.WriteAllText(path, JsonSerializer.Serialize(new TranscriptCacheFile { Source = source, Result = result }, Options));
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
		{
			Log.Warn("Could not save the transcript " + path + ": " + ex.Message);
		}
	}
}
