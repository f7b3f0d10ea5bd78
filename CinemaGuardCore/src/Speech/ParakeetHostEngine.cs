using System.Runtime.InteropServices;
using CinemaGuard.Core.Phonon;
using SherpaOnnx;

namespace CinemaGuard.Core.Speech;

/// <summary>
/// Transcribes with Parakeet-TDT through sherpa-onnx. Its native libraries live inside
/// the engine worker for the same reason Whisper's do.
/// </summary>
internal sealed class ParakeetHostEngine : IDisposable
{
    private const int SampleRate = 16000;
    private const int BatchSize = 8;

    private readonly Action<string> _log;
    private OfflineRecognizer? _recognizer;
    private string? _loadedKey;

    public ParakeetHostEngine(HostRequest request, Action<string> log)
    {
        _log = log;
        if (request.Runtime == "cuda" && !string.IsNullOrEmpty(request.RuntimeFolder))
        {
            UseGpuLibraries(request.RuntimeFolder);
        }
    }

    /// <summary>
    /// Loads the GPU build of ONNX Runtime and its shared provider from the runtime folder
    /// by full path, then binds sherpa-onnx's C API to the GPU build found there.
    /// </summary>
    private void UseGpuLibraries(string folder)
    {
        foreach (var name in new[] { "onnxruntime.dll", "onnxruntime_providers_shared.dll" })
        {
            var library = Path.Combine(folder, name);
            if (File.Exists(library)) NativeLibrary.Load(library);
        }
        var sherpa = NativeLibrary.Load(Path.Combine(folder, "sherpa-onnx-c-api.dll"));
        // Only the sherpa C API name is redirected; returning IntPtr.Zero lets every other import
        // fall back to normal probing. The resolver must be set before the first OfflineRecognizer
        // call.
        NativeLibrary.SetDllImportResolver(typeof(OfflineRecognizer).Assembly, (name, _, _) =>
            name.Contains("sherpa-onnx-c-api", StringComparison.OrdinalIgnoreCase) ? sherpa : IntPtr.Zero);

        _log("Parakeet is using the GPU libraries.");
    }

    public PhononResult Transcribe(HostRequest request, Action<double> progress)
    {
        // The recognizer is rebuilt only when the model folder or runtime changes, so repeated
        // files with the same settings reuse one loaded model.
        var key = $"{request.Model}|{request.Runtime}";
        if (_recognizer == null || _loadedKey != key)
        {
            _recognizer?.Dispose();
            _recognizer = new OfflineRecognizer(Config(request));
            _loadedKey = key;
            _log($"Parakeet loaded {Path.GetFileName(request.Model)} on the "
                 + (request.Runtime == "cuda" ? "GPU" : "CPU"));
        }
        var wav = WaveFile.ReadMono16k(request.Wav, out _);
        var duration = wav.Length / (double)SampleRate;
        var pieces = Pieces(wav);

        var words = new List<PhononWord>();
        long done = 0;
        // Eight padded windows decode together per call; progress advances once per batch.
        foreach (var batch in pieces.Chunk(BatchSize))
        {
            var streams = batch.Select(piece =>
            {
                var stream = _recognizer.CreateStream();
                stream.AcceptWaveform(SampleRate, wav.AsSpan(piece.From, piece.To - piece.From).ToArray());
                return stream;
            }).ToList();
            try
            {
                _recognizer.Decode(streams);
                for (var k = 0; k < batch.Length; k++)
                {
                    var piece = batch[k];
                    var offset = piece.From / (double)SampleRate;
                    // A word is kept only if its midpoint falls inside this window's core, so
                    // words in the padding are reported once.
                    words.AddRange(WordsOf(streams[k].Result, offset, piece.To / (double)SampleRate)
                        .Where(w => piece.Owns((w.Start + w.End) / 2)));
                    // Progress counts core samples, not padded ones.
                    done += piece.CoreLength;
                }
            }
            finally
            {
                foreach (var stream in streams) stream.Dispose();
            }
            // Max(1, ...) keeps an empty file from dividing by zero.
            progress(done * 100.0 / Math.Max(1, wav.Length));
        }
        return TranscriptShaper.Shape(words, duration);
    }

    /// <summary>
    /// 24 s windows split at quiet points found in their last 8 s, each read with 1.5 s of padding
    /// on either side; each window hands over only the words in its own core.
    /// </summary>
    private static List<Piece> Pieces(float[] samples)
    {
        // 24000 samples is 1.5 s at 16 kHz.
        const int padSamples = 24000;
        var cores = WaveFile.SplitAtQuietPoints(samples, SampleRate, maxSeconds: 24, searchSeconds: 8);
        return cores
            .Select((core, index) => new Piece(
                From: Math.Max(0, core.Start - padSamples),
                To: Math.Min(samples.Length, core.Start + core.Samples + padSamples),
                OwnFrom: core.Start / (double)SampleRate,
                OwnTo: index == cores.Count - 1 ? double.MaxValue : (core.Start + core.Samples) / (double)SampleRate,
                CoreLength: core.Samples))
            .ToList();
    }

    private static OfflineRecognizerConfig Config(HostRequest request)
    {
        var folder = request.Model;
        string Find(string stem) =>
            Directory.EnumerateFiles(folder, $"{stem}*.onnx").FirstOrDefault()
            ?? throw new FileNotFoundException($"The Parakeet model is missing its {stem} file.");

        var config = new OfflineRecognizerConfig();
        config.FeatConfig.SampleRate = SampleRate;
        config.FeatConfig.FeatureDim = 80;
        config.ModelConfig.Transducer.Encoder = Find("encoder");
        config.ModelConfig.Transducer.Decoder = Find("decoder");
        config.ModelConfig.Transducer.Joiner = Find("joiner");
        config.ModelConfig.Tokens = Path.Combine(folder, "tokens.txt");
        config.ModelConfig.ModelType = "nemo_transducer";
        // With no thread count given, half the processors are used, and at least one: 8 cores give
        // 4 threads.
        config.ModelConfig.NumThreads = request.Threads > 0 ? request.Threads : Math.Max(1, Environment.ProcessorCount / 2);
        config.ModelConfig.Provider = request.Runtime == "cuda" ? "cuda" : "cpu";
        config.ModelConfig.Debug = 0;
        config.DecodingMethod = "greedy_search";
        return config;
    }

    /// <summary>
    /// The SentencePiece pieces glue into words (a leading space or U+2581 starts one).
    /// A piece ends after its duration, else where the next piece starts, else 0.2 s later
    /// but not past the span; each word ends no later than the next one starts.
    /// </summary>
    internal static List<PhononWord> WordsOf(OfflineRecognizerResult result, double offset, double spanEnd)
    {
        var tokens = result.Tokens ?? [];
        var stamps = result.Timestamps ?? [];
        var durations = result.Durations ?? [];
        var words = new List<PhononWord>();
        // Tokens and timestamps are walked only as far as both arrays reach; durations may be
        // shorter or absent.
        for (var i = 0; i < tokens.Length && i < stamps.Length; i++)
        {
            var piece = tokens[i];
            if (string.IsNullOrEmpty(piece)) continue;
            var start = offset + stamps[i];
            var end = i < durations.Length && durations[i] > 0
                ? start + durations[i]
                : (i + 1 < stamps.Length ? offset + stamps[i + 1] : Math.Min(spanEnd, start + 0.2));
            // The very first piece always starts a word, so there is a previous word to append to
            // afterwards.
            var startsWord = piece.StartsWith(' ') || piece.StartsWith('▁') || words.Count == 0;
            var clean = piece.Replace('▁', ' ').Trim();
            if (clean.Length == 0) continue;
            // Pieces that do not start a word, and word-starting punctuation pieces,
            // join the previous word.
            if (startsWord && !(clean.All(char.IsPunctuation) && words.Count > 0))
            {
                words.Add(new PhononWord { Start = start, End = end, Text = clean });
                continue;
            }
            var last = words[^1];
            last.Text += clean;
            last.End = Math.Max(last.End, end);
        }
        for (var i = 0; i + 1 < words.Count; i++)
            words[i].End = Math.Min(words[i].End, Math.Max(words[i].Start, words[i + 1].Start));
        return words;
    }

    public void Dispose()
    {
        _recognizer?.Dispose();
        _recognizer = null;
    }

    private sealed record Piece(int From, int To, double OwnFrom, double OwnTo, int CoreLength)
    {
        public bool Owns(double seconds) => seconds >= OwnFrom && seconds < OwnTo;
    }
}
