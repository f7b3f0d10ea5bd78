// Stand-in for an OpenAI-compatible speech-to-text server (POST /v1/audio/transcriptions), the
// server RemoteTranscriber talks to under "Your own server". It listens on 127.0.0.1 only, reads
// the multipart upload, and answers in the verbose_json shape with the duration of the uploaded
// wav; no speech model runs here, so it hears no words.
//   dotnet run --project stubs/RemoteServer -- [port]     (default 8000)
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

var port = args.Length > 0 ? int.Parse(args[0]) : 8000;
using var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
Console.WriteLine($"Listening on http://127.0.0.1:{port}/v1/audio/transcriptions");

while (true)
{
    var context = await listener.GetContextAsync();
    var (status, body) = Answer(context.Request);
    var bytes = Encoding.UTF8.GetBytes(body);
    context.Response.StatusCode = status;
    context.Response.ContentType = "application/json";
    context.Response.ContentLength64 = bytes.Length;
    await context.Response.OutputStream.WriteAsync(bytes);
    context.Response.Close();
    Console.WriteLine($"{context.Request.HttpMethod} {context.Request.Url?.AbsolutePath} -> {status}");
}

static (int Status, string Body) Answer(HttpListenerRequest request)
{
    if (request.HttpMethod != "POST" || request.Url?.AbsolutePath.TrimEnd('/').EndsWith("/audio/transcriptions") != true)
        return (404, Error("Only POST /v1/audio/transcriptions is served."));
    var boundary = request.ContentType?.Split(';').Select(p => p.Trim())
        .FirstOrDefault(p => p.StartsWith("boundary=", StringComparison.OrdinalIgnoreCase))?["boundary=".Length..].Trim('"');
    if (boundary is null) return (400, Error("Expected a multipart/form-data upload."));

    using var buffer = new MemoryStream();
    request.InputStream.CopyTo(buffer);
    var file = Part(buffer.ToArray(), boundary, "file");
    if (file is null) return (400, Error("The upload has no file part."));
    var duration = WavSeconds(file);
    if (duration is null) return (400, Error("The file is not a PCM wav."));

    return (200, JsonSerializer.Serialize(new
    {
        duration = Math.Round(duration.Value, 3),
        text = "",
        segments = Array.Empty<object>(),
        words = Array.Empty<object>(),
    }));
}

static string Error(string message) => JsonSerializer.Serialize(new { error = new { message } });

// The body of the form field with this name: after its headers' blank line, up to the next boundary.
static byte[]? Part(byte[] body, string boundary, string name)
{
    var delimiter = Encoding.ASCII.GetBytes("--" + boundary);
    var at = IndexOf(body, delimiter, 0);
    while (at >= 0)
    {
        var headersEnd = IndexOf(body, "\r\n\r\n"u8.ToArray(), at);
        var next = IndexOf(body, delimiter, at + delimiter.Length);
        if (headersEnd < 0 || next < 0) return null;
        var headers = Encoding.UTF8.GetString(body, at, headersEnd - at);
        // The name may come quoted or bare (name="file" or name=file).
        if (Regex.IsMatch(headers, $@"\bname=""?{name}""?(;|\r|$)", RegexOptions.IgnoreCase | RegexOptions.Multiline))
            return body[(headersEnd + 4)..(next - 2)];
        at = next;
    }
    return null;
}

static int IndexOf(byte[] haystack, byte[] needle, int from)
{
    var at = haystack.AsSpan(from).IndexOf(needle);
    return at < 0 ? -1 : from + at;
}

// Seconds of audio: the data chunk's size over the fmt chunk's byte rate.
static double? WavSeconds(byte[] wav)
{
    if (wav.Length < 12 || Encoding.ASCII.GetString(wav, 0, 4) != "RIFF" || Encoding.ASCII.GetString(wav, 8, 4) != "WAVE") return null;
    var byteRate = 0;
    for (var at = 12; at + 8 <= wav.Length;)
    {
        var chunk = Encoding.ASCII.GetString(wav, at, 4);
        long size = BitConverter.ToUInt32(wav, at + 4);
        if (chunk == "fmt ") byteRate = BitConverter.ToInt32(wav, at + 16);
        if (chunk == "data")
            return byteRate > 0 ? Math.Min(size, wav.Length - at - 8) / (double)byteRate : null;
        at += (int)Math.Min(8 + size + (size & 1), wav.Length - at);
    }
    return null;
}
