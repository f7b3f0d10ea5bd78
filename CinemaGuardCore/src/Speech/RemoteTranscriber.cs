using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using CinemaGuard.Core.Phonon;

namespace CinemaGuard.Core.Speech;

/// <summary>
/// Sends analyzed audio to an OpenAI-compatible speech-to-text endpoint and turns the result into the same
/// control track the local engine produces. Nothing is downloaded and nothing runs on this machine; the
/// wire format is the established multipart `audio/transcriptions` request with word-level timestamps so
/// only the uttered words are muted, exactly as with the local engine.
/// </summary>
public static class RemoteTranscriber
{
    /// <summary>
    /// One shared client for all requests; the long timeout leaves room for uploading and
    /// transcribing a whole film in one request.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromHours(3) };
    private const int SampleRate = 16000;

    // A clip that the server splits at its end would lose any word straddling the boundary. Each request
    // therefore covers the analysis window plus seconds borrowed from the neighbouring windows, and a
    // word only belongs to the window in which its middle falls, so nothing is dropped or counted twice.
    private const double OverlapSeconds = 2.0;

    public static async Task<PhononResult> TranscribeAsync(
        RemoteSpec spec, string wavPath, Action<string>? status, CancellationToken cancellationToken)
    {
        var fileLength = new FileInfo(wavPath).Length;
        var cap = spec.MaxUploadMb > 0 ? (long)spec.MaxUploadMb * 1024 * 1024 : long.MaxValue;

        if (fileLength <= cap)
        {
            status?.Invoke("Sending the audio to the server");
            var whole = await SendAsync(spec, await File.ReadAllBytesAsync(wavPath, cancellationToken), cancellationToken);
            return TranscriptShaper.Shape(whole.Words, whole.Duration, whole.Segments);
        }

        // Split the recording into windows no larger than the cap (a wav carries 32 kilobytes a second,
        // so the limit is the cap minus that plus what the overlaps add), transcribe each with its
        // neighbours, and keep every result at its place in the recording.
        var samples = WaveFile.ReadMono16k(wavPath, out _);
        // 16 kHz mono 16-bit audio is 32,000 bytes a second, so a 25 MB cap gives (26,214,400 −
        // 1,024) / 32,000 − 2 × 2 ≈ 815 seconds a window; never below 30 seconds, even for a tiny cap.
        var chunkSeconds = Math.Max(30, (cap - 1024) / (2.0 * SampleRate) - 2 * OverlapSeconds);
        var words = new List<PhononWord>();
        var segments = new List<PhononSegment>();
        var total = samples.Length / (double)SampleRate;
        var chunks = (int)Math.Ceiling(total / chunkSeconds);

        for (var index = 0; index < chunks; index++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            status?.Invoke($"Sending part {index + 1} of {chunks} to the server");

            var start = index * chunkSeconds;
            // The first window starts at zero; every later one reaches back by the overlap so a
            // word cut at the boundary is heard whole in the next request.
            var from = (int)(Math.Max(0, start - (index == 0 ? 0 : OverlapSeconds)) * SampleRate);
            // The window's end reaches forward by the overlap too, so a word whose middle falls
            // before the seam is heard whole by the window that keeps it.
            var to = (int)Math.Min(samples.Length, (start + chunkSeconds + OverlapSeconds) * SampleRate);
            // Server timestamps are relative to the clip, so they are shifted by where the clip
            // begins in the recording.
            var offset = from / (double)SampleRate;
            var reply = await SendAsync(spec, ToWav(samples, from, to), cancellationToken);

            var end = start + chunkSeconds;
            // Ownership is judged on the shifted times against the unpadded window, so a word in
            // the overlap is kept only by the window whose range holds its middle.
            words.AddRange(reply.Words.Select(w => Shift(w, offset)).Where(w => Owns(w.Start, w.End, start, end, index == chunks - 1)));
            segments.AddRange(reply.Segments.Select(s => new PhononSegment { Start = s.Start + offset, End = s.End + offset, Text = s.Text })
                                            .Where(s => Owns(s.Start, s.End, start, end, index == chunks - 1)));
        }

        return TranscriptShaper.Shape(words, total, segments);
    }

    /// <summary>
    /// Sends a short generated tone and reports whether the server answered with timestamps. Used by the
    /// settings page so the first real use does not also discover a bad key or an unreachable endpoint.
    /// </summary>
    public static async Task<string> TestAsync(RemoteSpec spec, CancellationToken cancellationToken)
    {
        // Five seconds at 16 kHz; only the second second carries a quiet 440 Hz tone, the rest is
        // silence.
        var samples = new float[80_000];
        for (var i = SampleRate; i < 2 * SampleRate; i++)
            samples[i] = (float)(0.1 * Math.Sin(2 * Math.PI * 440 * i / SampleRate));

        // Silence or a tone may transcribe to nothing, so an empty reply is not treated as a
        // failure here.
        var reply = await SendAsync(spec, ToWav(samples, 0, samples.Length), cancellationToken, allowEmpty: true);
        return reply.WordTimestampsSupported
            ? "Connected. The server returns word timestamps."
            : "Connected, but the server did not say it supports word timestamps; mutes may be wide.";
    }

    private static bool Owns(double start, double end, double from, double to, bool last)
    {
        var middle = (start + end) / 2;
        // The last window also keeps words whose middle falls at or past its nominal end, since
        // chunk rounding can leave trailing audio beyond it.
        return middle >= from && (last || middle < to);
    }

    private static PhononWord Shift(PhononWord word, double offset) =>
        new() { Start = word.Start + offset, End = word.End + offset, Text = word.Text };

    private sealed record Reply(List<PhononWord> Words, List<PhononSegment> Segments, double Duration, bool WordTimestampsSupported);

    private static async Task<Reply> SendAsync(RemoteSpec spec, byte[] wav, CancellationToken cancellationToken, bool allowEmpty = false)
    {
        using var form = new MultipartFormDataContent();
        var file = new ByteArrayContent(wav);
        file.Headers.ContentType = new MediaTypeHeaderValue("audio/wav");
        form.Add(file, "file", "audio.wav");
        // When no model is configured this name is sent, so the setting may stay blank for servers
        // that expect it.
        form.Add(new StringContent(string.IsNullOrWhiteSpace(spec.Model) ? "whisper-1" : spec.Model), "model");
        form.Add(new StringContent("verbose_json"), "response_format");

        // Both the word list and the phrase list are requested, because servers differ in which set they
        // honour; whichever is absent is simply ignored.
        form.Add(new StringContent("word"), "timestamp_granularities[]");
        form.Add(new StringContent("segment"), "timestamp_granularities[]");
        if (!string.IsNullOrWhiteSpace(spec.Hotwords))
            form.Add(new StringContent(spec.Hotwords), "hotwords");

        using var request = new HttpRequestMessage(HttpMethod.Post, spec.Endpoint) { Content = form };
        if (!string.IsNullOrWhiteSpace(spec.ApiKey))
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", spec.ApiKey);

        using var response = await Http.SendAsync(request, cancellationToken);
        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        if (!response.IsSuccessStatusCode)
            throw new PhononException($"The server answered {(int)response.StatusCode}: {Shorten(body)}");

        using var document = System.Text.Json.JsonDocument.Parse(body);
        var root = document.RootElement;

        var words = new List<PhononWord>();
        var hasWords = root.TryGetProperty("words", out var list) && list.ValueKind == System.Text.Json.JsonValueKind.Array;
        if (hasWords)
            foreach (var w in list.EnumerateArray())
            {
                // Some servers name the word field "word", others "text"; blank entries are
                // dropped rather than kept as empty words.
                var text = w.TryGetProperty("word", out var a) ? a.GetString() : w.TryGetProperty("text", out var b) ? b.GetString() : null;
                if (!string.IsNullOrWhiteSpace(text))
                    words.Add(new PhononWord { Start = Number(w, "start"), End = Number(w, "end"), Text = text.Trim() });
            }

        var segments = new List<PhononSegment>();
        if (root.TryGetProperty("segments", out var segs) && segs.ValueKind == System.Text.Json.JsonValueKind.Array)
            foreach (var s in segs.EnumerateArray())
                segments.Add(new PhononSegment
                {
                    Start = Number(s, "start"),
                    End = Number(s, "end"),
                    Text = s.TryGetProperty("text", out var t) ? (t.GetString() ?? string.Empty).Trim() : string.Empty
                });

        // A server that returns text without timestamps would transcribe fine but mute nothing; say so
        // rather than producing an empty control track that looks like a working analysis.
        if (!allowEmpty && !hasWords && segments.Count == 0 &&
            root.TryGetProperty("text", out var plain) && !string.IsNullOrWhiteSpace(plain.GetString()))
            throw new PhononException("The server returned text without timestamps, so nothing could be muted. Use a server that supports verbose_json with word timestamps.");

        // Without a reported duration it is estimated from the upload size at two bytes a sample,
        // which counts the 44-byte header as well.
        var duration = root.TryGetProperty("duration", out var d) ? Number(root, "duration") : wav.Length / 2.0 / SampleRate;
        return new Reply(words, segments, duration, WordTimestampsSupported: hasWords);
    }

    private static double Number(System.Text.Json.JsonElement element, string name)
    {
        // A missing or unreadable time becomes zero instead of failing the whole reply.
        if (!element.TryGetProperty(name, out var value)) return 0;
        return value.ValueKind switch
        {
            System.Text.Json.JsonValueKind.Number => value.GetDouble(),
            System.Text.Json.JsonValueKind.String => double.TryParse(value.GetString(),
                System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : 0,
            _ => 0
        };
    }

    private static byte[] ToWav(float[] samples, int from, int to)
    {
        // A reversed or empty range yields a valid header with no samples instead of a negative
        // length.
        var count = Math.Max(0, to - from);
        using var stream = new MemoryStream(44 + count * 2);
        using var writer = new BinaryWriter(stream);
        writer.Write(Encoding.ASCII.GetBytes("RIFF"));
        writer.Write(36 + count * 2);
        writer.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
        writer.Write(16);
        writer.Write((short)1);
        writer.Write((short)1);
        writer.Write(SampleRate);
        // Byte rate is rate × 2 for one 16-bit channel: 32,000 bytes a second.
        writer.Write(SampleRate * 2);
        writer.Write((short)2);
        writer.Write((short)16);
        writer.Write(Encoding.ASCII.GetBytes("data"));
        writer.Write(count * 2);
        for (var i = from; i < to; i++)
            writer.Write((short)Math.Clamp(samples[i] * 32767f, short.MinValue, short.MaxValue));
        writer.Flush();
        return stream.ToArray();
    }

    /// <summary>
    /// Error bodies are cut to 300 characters so a long HTML page does not flood the status
    /// message.
    /// </summary>
    private static string Shorten(string text) => text.Length > 300 ? text[..300].Trim() + "…" : text.Trim();

    /// <summary>
    /// Encrypts the key for storage under the current user account. Windows DPAPI is tied to the account,
    /// so the setting file carries no readable credential and moving it to another machine or account
    /// leaves it unusable rather than exposed.
    /// </summary>
    public static string? Protect(string? key)
    {
        if (string.IsNullOrWhiteSpace(key)) return null;
        // The key is trimmed before encryption, so stray spaces pasted with it are never stored.
        return Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(key.Trim()), null, DataProtectionScope.CurrentUser));
    }

    /// <summary>Reads a key written by <see cref="Protect"/>; anything that cannot be opened is treated as absent.</summary>
    public static string? Unprotect(string? stored)
    {
        if (string.IsNullOrWhiteSpace(stored)) return null;
        try
        {
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(stored), null, DataProtectionScope.CurrentUser));
        }
        catch (Exception)
        {
            // A bad base64 string, another user's blob or a copied settings file all come back as
            // no key.
            return null;
        }
    }
}
