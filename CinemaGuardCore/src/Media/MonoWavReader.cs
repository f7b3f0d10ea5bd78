using CinemaGuard.Core.Speech;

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
            using var reader = new BinaryReader(_stream, System.Text.Encoding.UTF8, leaveOpen: true);
            (_channels, SampleRate, var size) = WaveFile.ReadHeader(reader);
            _dataStart = _stream.Position;
            _frames = size / 2 / _channels;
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
