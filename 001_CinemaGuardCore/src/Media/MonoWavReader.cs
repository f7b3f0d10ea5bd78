namespace CinemaGuard.Core.Media;

/// <summary>
/// Reads stretches of a 16-bit PCM WAV as mono floats, straight from the file, so a film-length
/// track is never held in memory whole. The file stays open until the reader is disposed.
/// </summary>
public sealed class MonoWavReader : IDisposable
{
    private readonly FileStream _stream;
    private readonly long _dataStart;
    private readonly long _frames;
    private readonly int _channels;

    /// <exception cref="InvalidDataException">Not a 16-bit PCM WAV.</exception>
    /// <exception cref="IOException">The file cannot be read.</exception>
    public MonoWavReader(string path)
    {
        Path = path;
        _stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        try
        {
            // The same chunk walk as WaveFile.ReadMono16k: RIFF/WAVE, a "fmt " chunk, then "data".
            using var reader = new BinaryReader(_stream, System.Text.Encoding.ASCII, leaveOpen: true);
            if (_stream.Length < 12 || new string(reader.ReadChars(4)) != "RIFF") throw new InvalidDataException("Not a wav file.");
            reader.ReadInt32();
            if (new string(reader.ReadChars(4)) != "WAVE") throw new InvalidDataException("Not a wav file.");
            int bits = 16;
            _channels = 1;
            SampleRate = 16000;
            while (_stream.Position + 8 <= _stream.Length)
            {
                var chunk = new string(reader.ReadChars(4));
                var size = reader.ReadUInt32();
                if (chunk == "fmt ")
                {
                    var format = reader.ReadInt16();
                    _channels = reader.ReadInt16();
                    SampleRate = reader.ReadInt32();
                    reader.ReadInt32();
                    reader.ReadInt16();
                    bits = reader.ReadInt16();
                    if (size > 16) _stream.Seek(size - 16, SeekOrigin.Current);
                    if (format != 1 && format != -2) throw new InvalidDataException("Only PCM wav files are supported.");
                }
                else if (chunk == "data")
                {
                    if (bits != 16 || _channels < 1) throw new InvalidDataException("Only 16-bit wav files are supported.");
                    var remaining = _stream.Length - _stream.Position;
                    _dataStart = _stream.Position;
                    _frames = (size == 0xFFFFFFFF || size > remaining ? remaining : size) / 2 / _channels;
                    return;
                }
                else
                {
                    _stream.Seek(size + (size & 1), SeekOrigin.Current);
                }
            }
            throw new InvalidDataException("The wav file has no audio data.");
        }
        catch
        {
            _stream.Dispose();
            throw;
        }
    }

    public string Path { get; }
    public int SampleRate { get; }

    /// <summary>The samples from <paramref name="startSec"/> to <paramref name="endSec"/>, channels averaged; empty past the end.</summary>
    public float[] Read(double startSec, double endSec)
    {
        var first = Math.Max(0, (long)(startSec * SampleRate));
        var last = Math.Min(_frames, (long)(endSec * SampleRate));
        if (last <= first) return [];
        var raw = new byte[(last - first) * 2 * _channels];
        _stream.Seek(_dataStart + first * 2 * _channels, SeekOrigin.Begin);
        _stream.ReadExactly(raw);
        var samples = new float[last - first];
        for (var i = 0; i < samples.Length; i++)
        {
            var mix = 0f;
            for (var c = 0; c < _channels; c++)
                mix += BitConverter.ToInt16(raw, (i * _channels + c) * 2) / 32768f;
            samples[i] = mix / _channels;
        }
        return samples;
    }

    public void Dispose() => _stream.Dispose();
}
