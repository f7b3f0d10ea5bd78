namespace CinemaGuard.Core.Speech;

/// <summary>Splits long audio without cutting a word, and reads 16-bit PCM back as mono.</summary>
public static class WaveFile
{
    /// <summary>
    /// Cut points for audio longer than the limit.
    /// Each cut moves to the quietest point near the limit so a word is never severed.
    /// </summary>
    public static List<(int Start, int Samples)> SplitAtQuietPoints(float[] samples, int sampleRate, double maxSeconds, double searchSeconds)
    {
        var pieces = new List<(int Start, int Samples)>();
        // At 16000 Hz a 30 s limit is 480000 samples.
        var max = (int)(maxSeconds * sampleRate);
        var window = (int)(searchSeconds * sampleRate);
        // Frames move by half a frame (100 ms), so windows overlap.
        var step = sampleRate / 5; // 200 ms frames

        var start = 0;
        while (start < samples.Length)
        {
            if (samples.Length - start <= max)
            {
                pieces.Add((start, samples.Length - start));
                break;
            }
            var cut = start + max;
            var quietest = double.MaxValue;
            // Walks backward from the limit over the search window, so a cut never passes the
            // limit; each frame's energy is the squared sum of the samples before its centre.
            for (var centre = start + max; centre >= start + max - window; centre -= step / 2)
            {
                var energy = 0.0;
                for (var i = Math.Max(start, centre - step); i < centre; i++)
                    energy += samples[i] * samples[i];
                // The cut falls at the frame's middle; strictly lower energy is needed, so ties
                // keep the later point.
                if (energy < quietest) { quietest = energy; cut = centre - step / 2; }
            }
            pieces.Add((start, cut - start));
            start = cut;
        }
        return pieces;
    }

    /// <summary>Reads a wav as mono floats. Handles plain 16-bit PCM.</summary>
    public static float[] ReadMono16k(string path, out int sampleRate)
    {
        using var stream = File.OpenRead(path);
        using var reader = new BinaryReader(stream);

        (var channels, sampleRate, var size) = ReadHeader(reader);
        // e.g. 64000 stereo bytes give 16000 samples.
        var count = (int)(size / 2 / channels);
        var samples = new float[count];
        var raw = reader.ReadBytes(count * 2 * channels);
        for (var i = 0; i < count; i++)
        {
            var mix = 0f;
            for (var c = 0; c < channels; c++)
                mix += BitConverter.ToInt16(raw, (i * channels + c) * 2) / 32768f;
            // Channels are averaged, each scaled from 16-bit to -1..1.
            samples[i] = mix / channels;
        }
        return samples;
    }

    /// <summary>
    /// Walks a 16-bit PCM wav's chunks up to its audio data and leaves the stream there: the
    /// channels, the sample rate and the length of the data in bytes.
    /// </summary>
    internal static (int Channels, int SampleRate, long Size) ReadHeader(BinaryReader reader)
    {
        var stream = reader.BaseStream;
        if (new string(reader.ReadChars(4)) != "RIFF") throw new InvalidDataException("Not a wav file.");
        reader.ReadInt32();
        if (new string(reader.ReadChars(4)) != "WAVE") throw new InvalidDataException("Not a wav file.");

        int channels = 1, bits = 16;
        var sampleRate = 16000;

        // Chunks are read until "data" is found; one "fmt " chunk must precede it or the 16 kHz,
        // mono, 16-bit defaults apply.
        while (stream.Position + 8 <= stream.Length)
        {
            var chunk = new string(reader.ReadChars(4));
            var size = reader.ReadUInt32();
            if (chunk == "fmt ")
            {
                var format = reader.ReadInt16();
                channels = reader.ReadInt16();
                sampleRate = reader.ReadInt32();
                reader.ReadInt32();
                reader.ReadInt16();
                bits = reader.ReadInt16();
                // Extended fmt chunks carry extra bytes past the first 16, which are skipped.
                if (size > 16) stream.Seek(size - 16, SeekOrigin.Current);
                // 1 is PCM; -2 is 0xFFFE (extensible) read as a signed short.
                if (format != 1 && format != -2) throw new InvalidDataException("Only PCM wav files are supported.");
            }
            else if (chunk == "data")
            {
                if (bits != 16) throw new InvalidDataException("Only 16-bit wav files are supported.");
                var remaining = stream.Length - stream.Position;
                // An all-ones size or one beyond the file end is treated as "to end of file".
                return (channels, sampleRate, size == 0xFFFFFFFF || size > remaining ? remaining : size);
            }
            else
            {
                // RIFF chunks are padded to even length, so an odd size skips one extra byte.
                stream.Seek(size + (size & 1), SeekOrigin.Current);
            }
        }
        throw new InvalidDataException("The wav file has no audio data.");
    }
}
