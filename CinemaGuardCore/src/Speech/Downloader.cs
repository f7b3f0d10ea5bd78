/*
 * Downloads a file to a ".part" file next to the destination, resuming with an HTTP Range request
 * when part of it is already on disk. It moves the file to the destination name only after the
 * size and SHA-256 checks pass. DownloadAsync makes at most two passes through DownloadOnceAsync.
 * Timeouts and 416 answers surface as IOException, which sends the first pass into a fresh
 * restart. Extract then unpacks a zip or tar.bz2 pack flat into a folder, with SafeTarget turning
 * each entry name into a path that must stay inside that folder. All requests share one static
 * HttpClient.
 */
using System.IO.Compression;
using System.Formats.Tar;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using ICSharpCode.SharpZipLib.BZip2;

namespace CinemaGuard.Core.Speech;

/// <summary>Fetching a pack: Range continuation, SHA-256, extraction.</summary>
public sealed class DownloadException(string message, Exception? inner = null) : Exception(message, inner);

public static class Downloader
{
    private static readonly HttpClient Http = CreateClient();

    /// <param name="expectedSize">0 accepts whatever the server reports as its length.</param>
    /// <param name="sha256">Empty skips verification.</param>
    public static async Task DownloadAsync(string url, string destination, long expectedSize, string sha256,
        Action<long>? progress, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        var partial = destination + ".part";
        // Pass 0 may fail with an IOException; the partial file is then deleted so pass 1 starts
        // from byte zero. Any failure on pass 1, a DownloadException or a cancellation propagates
        // to the caller.
        for (var pass = 0; pass < 2; pass++)
        {
            try
            {
                await DownloadOnceAsync(url, partial, expectedSize, progress, cancellationToken);
                break;
            }
            catch (IOException) when (pass == 0 && !cancellationToken.IsCancellationRequested)
            {
                if (File.Exists(partial))
                {
                    File.Delete(partial);
                }
            }
        }

        // The partial file exists here because DownloadOnceAsync either found it already complete
        // or created it.
        var actualSize = new FileInfo(partial).Length;
        if (expectedSize > 0 && actualSize != expectedSize)
        {
            File.Delete(partial);
            throw new DownloadException($"The download arrived as {actualSize:N0} bytes, not the {expectedSize:N0} bytes the release states.");
        }

        if (!string.IsNullOrEmpty(sha256))
        {
            var actual = await HashAsync(partial, cancellationToken);
            if (!string.Equals(actual, sha256, StringComparison.OrdinalIgnoreCase))
            {
                File.Delete(partial);
                throw new DownloadException($"The download's SHA-256 is {actual}, not {sha256}.");
            }
        }

        // The destination name is only given to a file that passed the size and hash checks above.
        File.Move(partial, destination, overwrite: true);
    }

    private static async Task DownloadOnceAsync(string url, string partial, long expectedSize,
        Action<long>? progress, CancellationToken cancellationToken)
    {
        // A partial file larger than the expected size cannot be a prefix of the right file, so it
        // is discarded. One exactly the expected size is reported as complete without any request.
        var existing = File.Exists(partial) ? new FileInfo(partial).Length : 0;
        if (expectedSize > 0 && existing > expectedSize)
        {
            File.Delete(partial);
            existing = 0;
        }
        if (expectedSize > 0 && existing == expectedSize)
        {
            progress?.Invoke(existing);
            return;
        }

        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        if (existing > 0)
        {
            // Asks for bytes from the existing length onward. For example, 4,000 bytes on disk
            // sends "bytes=4000-".
            request.Headers.Range = new RangeHeaderValue(existing, null);
        }

        HttpResponseMessage response;
        // The linked source limits only the wait for response headers to 60 seconds. A timeout
        // becomes an IOException so the outer loop can retry, while the caller's own cancellation
        // still surfaces as OperationCanceledException.
        using (var connecting = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
        {
            connecting.CancelAfter(TimeSpan.FromSeconds(60));
            try
            {
                response = await Http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, connecting.Token);
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                throw new IOException("the server did not answer within 60 seconds");
            }
        }

        using (response)
        {
            // A 416 answer means the server cannot serve from the stored length onward. The
            // partial file is removed and an IOException triggers the retry from scratch.
            if (response.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable)
            {
                File.Delete(partial);
                throw new IOException("the partial download did not match the server's file");
            }
            // Any other failing status is a DownloadException, which DownloadAsync does not retry.
            if (!response.IsSuccessStatusCode)
            {
                throw new DownloadException($"the server answered {(int)response.StatusCode} {response.ReasonPhrase} for {url}");
            }

            // A server may ignore Range and answer 200 with the whole file. In that case the file
            // is recreated rather than appended, and counting restarts at zero.
            var append = existing > 0 && response.StatusCode == HttpStatusCode.PartialContent;
            if (!append)
            {
                existing = 0;
            }

            await using var source = await response.Content.ReadAsStreamAsync(cancellationToken);
            await using var target = new FileStream(partial, append ? FileMode.Append : FileMode.Create,
                FileAccess.Write, FileShare.Read, 1 << 20, useAsync: true);
            var buffer = new byte[1 << 20];
            var written = existing;
            var lastReport = Environment.TickCount64;
            progress?.Invoke(written);

            using var stalled = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            while (true)
            {
                // The stall timer is re-armed before every read, so the 60 seconds apply to each
                // read rather than to the whole body.
                stalled.CancelAfter(TimeSpan.FromSeconds(60));
                int read;
                try
                {
                    read = await source.ReadAsync(buffer, stalled.Token);
                }
                catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
                {
                    throw new IOException("no data for 60 seconds");
                }
                if (read == 0)
                {
                    break;
                }
                await target.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                written += read;
                // Progress is reported at most every 250 ms. The call after the loop reports the
                // final total.
                if (Environment.TickCount64 - lastReport >= 250)
                {
                    lastReport = Environment.TickCount64;
                    progress?.Invoke(written);
                }
            }

            progress?.Invoke(written);
        }
    }

    public static async Task<string> HashAsync(string path, CancellationToken cancellationToken)
    {
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20, useAsync: true);
        var bytes = await SHA256.HashDataAsync(stream, cancellationToken);
        // Produces lowercase hex, which DownloadAsync compares case-insensitively against the
        // expected hash.
        return Convert.ToHexStringLower(bytes);
    }

    /// <returns>How many files the pack contains.</returns>
    public static int Extract(string archive, PackSource source, string folder, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(folder);
        var count = 0;
        // Zip entries are all read through ZipFile. Wants filters them, and each kept entry is
        // written with overwrite.
        if (source.Format == PackFormat.Zip)
        {
            using var zip = ZipFile.OpenRead(archive);
            foreach (var entry in zip.Entries)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (!source.Wants(entry.FullName))
                {
                    continue;
                }
                var target = SafeTarget(folder, source, entry.FullName);
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                entry.ExtractToFile(target, overwrite: true);
                count++;
            }
            return count;
        }

        // Any format other than Zip or TarBz2 extracts nothing and returns 0.
        if (source.Format != PackFormat.TarBz2)
        {
            return count;
        }

        using var file = File.OpenRead(archive);
        using var bzip = new BZip2InputStream(file);
        using var reader = new TarReader(bzip, leaveOpen: false);
        // Tar entries are read in a stream without copying their data, so each entry's DataStream
        // must be consumed before the next GetNextEntry. The copy below does this.
        while (reader.GetNextEntry(copyData: false) is { } entry)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Only regular files are written; directory, link and other entry types are skipped.
            if (entry.EntryType is not (TarEntryType.RegularFile or TarEntryType.V7RegularFile))
            {
                continue;
            }
            if (entry.DataStream == null || !source.Wants(entry.Name))
            {
                continue;
            }
            var target = SafeTarget(folder, source, entry.Name);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            using var output = File.Create(target);
            entry.DataStream.CopyTo(output);
            count++;
        }
        return count;
    }

    /// <summary>Archive entries carry folders of their own; the pack comes back flat, so a
    /// runtime's files land where engine code already looks for them. An entry that would
    /// leave the pack's folder is refused rather than written.</summary>
    private static string SafeTarget(string folder, PackSource source, string entryPath)
    {
        // Backslashes are turned into forward slashes before matching. An entry under EntryPrefix
        // keeps the folders below that prefix, and any other entry keeps only its file name. For
        // example, "pack/models/a.bin" with prefix "pack/" becomes "models/a.bin", and without a
        // matching prefix it becomes "a.bin".
        var relative = entryPath.Replace('\\', '/');
        string name;
        if (source.EntryPrefix != null && relative.StartsWith(source.EntryPrefix, StringComparison.OrdinalIgnoreCase))
        {
            name = relative[source.EntryPrefix.Length..];
        }
        else
        {
            name = relative[(relative.LastIndexOf('/') + 1)..];
        }

        var root = Path.GetFullPath(folder);
        var target = Path.GetFullPath(Path.Combine(root, name));
        // The resolved path must begin with the root plus a separator. A remainder such as "../x"
        // that resolves above the folder therefore throws instead of being written.
        if (!target.StartsWith(root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
        {
            throw new DownloadException($"The archive entry {entryPath} points outside its folder.");
        }
        return target;
    }

    private static HttpClient CreateClient()
    {
        // Decompression is off, so the file written is the body exactly as the server sent it.
        // Only the TCP connect is limited to 30 seconds here.
        var handler = new SocketsHttpHandler
        {
            AutomaticDecompression = DecompressionMethods.None,
            AllowAutoRedirect = true,
            MaxAutomaticRedirections = 10,
            ConnectTimeout = TimeSpan.FromSeconds(30),
        };
        // The client-wide timeout is disabled. The limits come from the per-request token sources
        // in DownloadOnceAsync instead.
        var client = new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("CinemaGuard/" + CoreInfo.Version);
        return client;
    }
}
