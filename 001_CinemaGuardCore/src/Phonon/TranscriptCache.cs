namespace CinemaGuard.Core.Phonon;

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
