namespace CinemaGuard.Core.Phonon;

using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

public sealed class PhononSegment
{
	[JsonPropertyName("start")]
	public double Start { get; set; }

	[JsonPropertyName("end")]
	public double End { get; set; }

	[JsonPropertyName("text")]
	public string Text { get; set; } = string.Empty;
}

public sealed class PhononWord
{
	[JsonPropertyName("start")]
	public double Start { get; set; }

	[JsonPropertyName("end")]
	public double End { get; set; }

	[JsonPropertyName("text")]
	public string Text { get; set; } = string.Empty;
}

/// <summary>
/// Segments and Words default to empty lists, so a result with neither counts as IsEmpty rather
/// than null.
/// </summary>
public sealed class PhononResult : IJsonOnDeserialized
{
	[JsonPropertyName("text")]
	public string Text { get; set; } = string.Empty;

	[JsonPropertyName("segments")]
	public List<PhononSegment> Segments { get; set; } = [];

	[JsonPropertyName("words")]
	public List<PhononWord> Words { get; set; } = [];

	[JsonPropertyName("duration_s")]
	public double DurationSeconds { get; set; }

	[JsonPropertyName("truncated")]
	public bool Truncated { get; set; }

	/// <summary>
	/// Collects JSON fields with no matching property, which is where duration_seconds ends up.
	/// </summary>
	[JsonExtensionData]
	public Dictionary<string, JsonElement>? Extra { get; set; }

	/// <summary>
	/// Phonon's JSON reports the length under <c>duration_s</c>; some builds
	/// report it under <c>duration_seconds</c> instead. Either is the same
	/// number, so the second is taken when the first is missing.
	/// </summary>
	void IJsonOnDeserialized.OnDeserialized()
	{
		// A duration already read from duration_s wins; zero or negative is treated as missing.
		if (DurationSeconds > 0 || Extra is null) return;
		if (!Extra.TryGetValue("duration_seconds", out JsonElement element)) return;

		// Anything unparsable yields 0, which leaves DurationSeconds unchanged.
		double value = element.ValueKind switch
		{
			JsonValueKind.Number => element.TryGetDouble(out double number) ? number : 0,
			JsonValueKind.String => double.TryParse(element.GetString(), NumberStyles.Float,
				CultureInfo.InvariantCulture, out double parsed) ? parsed : 0,
			_ => 0,
		};

		if (value > 0) DurationSeconds = value;
	}

	private static readonly JsonSerializerOptions Options = new()
	{
		PropertyNameCaseInsensitive = true,
		// Some builds emit durations as strings. That must not fail the
		// whole parse and turn a valid transcript into "no speech".
		NumberHandling              = JsonNumberHandling.AllowReadingFromString,
	};

	/// <summary>
	/// Finds Phonon's JSON. Phonon prints progress lines before the JSON
	/// body, and those can themselves start with a brace, so this takes the
	/// last line that parses rather than the first one that looks like it.
	/// </summary>
	public static PhononResult? TryParse(string? standardOutput)
	{
		if (string.IsNullOrWhiteSpace(standardOutput)) return null;

		// Normalising CRLF first means a trailing carriage return cannot stop a line from parsing.
		string[] lines = standardOutput.Replace("\r\n", "\n").Split('\n');

		// Scans from the end, so when several lines parse, the last one is returned.
		for (int i = lines.Length - 1; i >= 0; i--)
		{
			string line = lines[i].Trim();
			if (!line.StartsWith('{')) continue;

			try
			{
				PhononResult? result = JsonSerializer.Deserialize<PhononResult>(line, Options);
				if (result is not null) return result;
			}
			catch (JsonException) { }
		}

		return null;
	}

	public bool IsEmpty => Segments.Count == 0 && Words.Count == 0;
}

public sealed class PhononException : Exception
{
	public PhononException(string message) : base(message)
	{
	}
}
