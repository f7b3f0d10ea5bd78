/*
 * Walks the MP4 box tree, descending only through the moov, trak, mdia, minf and stbl containers.
 * It records the file offset of the display-flags field of each tx3g sample entry found inside
 * stsd boxes, in file order. Show ORs the forced bit into one entry picked by its position in that
 * list. Read returns the current flags of every entry. The ordinal therefore counts tx3g entries
 * only.
 */
using System.Buffers.Binary;
using System.Text;

namespace CinemaGuard.Core.Ffmpeg;

// Sets all_samples_are_forced in the display flags of a tx3g sample entry, in place.
// Only those four bytes are written; nothing else in the file is rewritten.
public static class Mp4SubtitleFlags
{
    private static readonly HashSet<string> Containers =
        new() { "moov", "trak", "mdia", "minf", "stbl" };

    /// <summary>
    /// Top bit of the big-endian 32-bit display-flags field.
    /// </summary>
    internal const uint AllSamplesForced = 0x80000000;

    public static bool Show(string path, int subtitleOrdinal)
    {
        // FileShare.None keeps other handles out while the flags are read and rewritten.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
        var entries = new List<long>();
        FindTextEntries(stream, 0, stream.Length, entries);

        // An ordinal outside the list, including any ordinal when no tx3g entry exists, returns
        // false without writing.
        if (subtitleOrdinal < 0 || subtitleOrdinal >= entries.Count)
            return false;

        Span<byte> bytes = stackalloc byte[4];
        stream.Position = entries[subtitleOrdinal];
        stream.ReadExactly(bytes);
        // Read-modify-write keeps every other flag bit as it was. Position is reset afterwards
        // because ReadExactly moved it past the field.
        BinaryPrimitives.WriteUInt32BigEndian(bytes, BinaryPrimitives.ReadUInt32BigEndian(bytes) | AllSamplesForced);
        stream.Position = entries[subtitleOrdinal];
        stream.Write(bytes);
        return true;
    }

    internal static List<uint> Read(string path)
    {
        using var stream = File.OpenRead(path);
        var entries = new List<long>();
        FindTextEntries(stream, 0, stream.Length, entries);

        var flags = new List<uint>(entries.Count);
        Span<byte> bytes = stackalloc byte[4];
        foreach (var entry in entries)
        {
            stream.Position = entry;
            stream.ReadExactly(bytes);
            flags.Add(BinaryPrimitives.ReadUInt32BigEndian(bytes));
        }
        return flags;
    }

    private static void FindTextEntries(Stream stream, long start, long end, List<long> entries)
    {
        foreach (var (position, size, type, payload) in Boxes(stream, start, end))
        {
            // For stsd, 8 bytes of version, flags and entry count are skipped before the entries.
            // Within a tx3g entry, 8 bytes of reserved and data-reference fields come before the
            // flags, and the size check keeps all 4 flag bytes inside the entry.
            if (Containers.Contains(type))
                FindTextEntries(stream, position + payload, position + size, entries);
            else if (type == "stsd")
                foreach (var entry in Boxes(stream, position + payload + 8, position + size))
                    if (entry.Type == "tx3g" && entry.Size >= entry.Payload + 12)
                        entries.Add(entry.Position + entry.Payload + 8);
        }
    }

    /// <summary>
    /// Lazily yields each box header in [start, end). Position is set again on every iteration, so
    /// nested reads made by the caller between yields do not disturb it. A size of 1 means a 64-bit
    /// size follows the type and the header is 16 bytes. A size of 0 means the box runs to end.
    /// </summary>
    private static IEnumerable<(long Position, long Size, string Type, int Payload)> Boxes(
        Stream stream, long start, long end)
    {
        var buffer = new byte[16];
        long position = start;
        while (position + 8 <= end)
        {
            stream.Position = position;
            stream.ReadExactly(buffer, 0, 8);
            long size = BinaryPrimitives.ReadUInt32BigEndian(buffer);
            var type = Encoding.ASCII.GetString(buffer, 4, 4);
            int payload = 8;

            if (size == 1)
            {
                stream.ReadExactly(buffer, 8, 8);
                size = (long)BinaryPrimitives.ReadUInt64BigEndian(buffer.AsSpan(8));
                payload = 16;
            }
            else if (size == 0)
            {
                size = end - position;
            }

            // A size smaller than its own header, or one overrunning the range, stops the scan so
            // malformed data cannot loop or escape the parent.
            if (size < payload || position + size > end)
                yield break;

            yield return (position, size, type, payload);
            position += size;
        }
    }
}
