using CinemaGuard.Core.Phonon;
using Whisper.net;
using Whisper.net.LibraryLoader;

namespace CinemaGuard.Core.Speech;

/// <summary>
/// Speech recognition running inside the helper, on Whisper.net. WhisperFactory owns the unmanaged
/// context and is kept loaded while the model and alignment heads stay the same.
///
/// Long files are split at quiet points and each window is decoded without context. Words and segments
/// are kept only by the window whose own range holds their midpoint, so nothing is taken twice.
/// </summary>
internal sealed class WhisperHostEngine : IDisposable
{
    /// <summary>
    /// Whisper takes 16 kHz mono samples, so sample counts convert to seconds by dividing by this;
    /// 24000 samples is 1.5 s.
    /// </summary>
    private const int SampleRate = 16000;

    private readonly Action<string> _log;
    private WhisperFactory? _factory;
    private string? _loadedKey;

    public WhisperHostEngine(HostRequest request, Action<string> log)
    {
        _log = log;
        if (!string.IsNullOrEmpty(request.RuntimeFolder))
        {
            // The library is looked up three folders above the runtime folder, as one whisper.dll.
            RuntimeOptions.LibraryPath = Path.Combine(
                Path.GetFullPath(Path.Combine(request.RuntimeFolder, "..", "..", "..")),
                "whisper.dll");
        }
        // Each GPU runtime falls back to the CPU, and the CPU build without AVX comes last everywhere.
        RuntimeOptions.RuntimeLibraryOrder = request.Runtime switch
        {
            "cuda13" => [RuntimeLibrary.Cuda, RuntimeLibrary.Cpu, RuntimeLibrary.CpuNoAvx],
            "cuda12" => [RuntimeLibrary.Cuda12, RuntimeLibrary.Cpu, RuntimeLibrary.CpuNoAvx],
            "vulkan" => [RuntimeLibrary.Vulkan, RuntimeLibrary.Cpu, RuntimeLibrary.CpuNoAvx],
            "cpu-noavx" => [RuntimeLibrary.CpuNoAvx],
            _ => [RuntimeLibrary.Cpu, RuntimeLibrary.CpuNoAvx],
        };
    }

    public PhononResult Transcribe(HostRequest request, Action<double> progress)
    {
        bool gpu = request.Runtime is "cuda13" or "cuda12" or "vulkan";

        // Model path and heads preset together decide whether the loaded factory can be reused;
        // changing either disposes and reloads it.
        string key = request.Model + "|" + request.HeadsPreset;
        if (_factory is null || _loadedKey != key)
        {
            _factory?.Dispose();
            // An unknown or empty preset becomes None, which also turns DTW timestamps off.
            var preset = Enum.TryParse<WhisperAlignmentHeadsPreset>(request.HeadsPreset, out var parsed)
                ? parsed
                : WhisperAlignmentHeadsPreset.None;
            _factory = WhisperFactory.FromPath(request.Model, new WhisperFactoryOptions
            {
                UseGpu = gpu,
                UseFlashAttention = false,
                UseDtwTimeStamps = preset != WhisperAlignmentHeadsPreset.None,
                HeadsPreset = preset,
            });
            _loadedKey = key;
            _log("Whisper loaded " + Path.GetFileName(request.Model) + " on "
                 + (RuntimeOptions.LoadedLibrary?.ToString() ?? "unknown runtime"));
            // The runtime order lets a GPU request end up on a CPU library, which is only visible
            // after loading.
            if (gpu && RuntimeOptions.LoadedLibrary is RuntimeLibrary.Cpu or RuntimeLibrary.CpuNoAvx)
            {
                _log("The GPU runtime could not be loaded, so Whisper is running on the CPU. Re-detect hardware on the Models page.");
            }
        }

        float[] pcm = WaveFile.ReadMono16k(request.Wav, out _);
        double total = pcm.Length / (double)SampleRate;

        var builder = _factory.CreateBuilder()
            .WithLanguage(string.IsNullOrWhiteSpace(request.Language) ? "auto" : request.Language)
            .WithNoContext()
            .WithTokenTimestamps();
        if (request.Threads > 0) builder = builder.WithThreads(request.Threads);
        if (!string.IsNullOrWhiteSpace(request.Prompt)) builder = builder.WithPrompt(request.Prompt!);

        using var whisperProcessor = builder.Build();

        var words = new List<PhononWord>();
        var segments = new List<PhononSegment>();

        // Each window is decoded with some audio on either side, so no words are lost on the boundary,
        // but only text whose midpoint lies inside the window's own range is kept.
        const int Overlap = 24000;

        var windows = WaveFile.SplitAtQuietPoints(pcm, SampleRate, 26, 8);
        long done = 0;

        for (int index = 0; index < windows.Count; index++)
        {
            var (start, length) = windows[index];
            // The padded range is clamped to the audio, so the first and last windows get less
            // context on one side.
            int from = Math.Max(0, start - Overlap);
            int to = Math.Min(pcm.Length, start + length + Overlap);
            // Whisper times are relative to the slice passed in, so they are shifted by the padded
            // start, not the window start.
            double offset = from / (double)SampleRate;

            double ownFrom = start / (double)SampleRate;
            // The last window owns everything to the end, so a midpoint falling at or past the
            // final sample is still kept.
            double ownTo = index == windows.Count - 1 ? double.MaxValue : (start + length) / (double)SampleRate;
            // The half-open range means a midpoint exactly on a boundary belongs to the later
            // window only.
            bool Owns(double s, double e) => (s + e) / 2 >= ownFrom && (s + e) / 2 < ownTo;

            foreach (var segment in whisperProcessor.ProcessAsync(new ReadOnlyMemory<float>(pcm, from, to - from)).ToBlockingEnumerable())
            {
                double segStart = offset + segment.Start.TotalSeconds;
                double segEnd = offset + segment.End.TotalSeconds;
                if (Owns(segStart, segEnd))
                    segments.Add(new PhononSegment { Start = segStart, End = segEnd, Text = segment.Text.Trim() });

                // Words are filtered on their own midpoints, so a kept word can sit in a segment
                // that was dropped, and the reverse.
                words.AddRange(
                    WordsOf(segment)
                        .Select(w => new PhononWord { Start = w.Start + offset, End = w.End + offset, Text = w.Text })
                        .Where(w => Owns(w.Start, w.End)));
            }

            // Progress counts only owned lengths, so it reaches 100 only if the windows cover all
            // samples.
            done += length;
            progress(done * 100.0 / pcm.Length);
        }

        return TranscriptShaper.Shape(words, total, segments);
    }

    /// <summary>
    /// Words are derived from tokens, with DTW timestamps preferred when present.
    /// </summary>
    internal static List<PhononWord> WordsOf(SegmentData segment)
    {
        var tokens = segment.Tokens
            .Where(t => !string.IsNullOrWhiteSpace(t.Text) && !IsSpecial(t.Text))
            .ToList();

        var draft = new List<(double Start, double End, string Text)>();
        foreach (var token in tokens)
        {
            // Token times are in hundredths of a second; a negative DTW timestamp means none, so
            // the plain start is used.
            double start = token.DtwTimestamp >= 0 ? token.DtwTimestamp / 100.0 : token.Start / 100.0;
            double end = Math.Max(token.End / 100.0, start);
            string text = token.Text;
            // A token starts a word when it begins with a space, or is a letter or digit right
            // after a punctuation-only word; a punctuation-only token always attaches to the
            // previous word.
            bool startsNewWord = draft.Count == 0
                || text.StartsWith(' ')
                || (char.IsLetterOrDigit(text.TrimStart()[0]) && IsPunctuationOnly(draft[^1].Text));
            if (IsPunctuationOnly(text))
                startsNewWord = false;

            if (startsNewWord)
            {
                draft.Add((start, end, text.Trim()));
            }
            else if (draft.Count > 0)
            {
                var last = draft[^1];
                draft[^1] = (last.Start, Math.Max(last.End, end), last.Text + text.Trim());
            }
        }

        // A word's end is kept from reaching past the next word's start, is given at least 80 ms,
        // and never runs past the end of its segment.
        var words = new List<PhononWord>(draft.Count);
        for (int i = 0; i < draft.Count; i++)
        {
            var (start, end, text) = draft[i];
            if (i + 1 < draft.Count)
                end = Math.Min(end, Math.Max(start, draft[i + 1].Start));
            // The 80 ms floor is applied before the segment-end clamp, so a word near the end can
            // stay shorter; start 4.95 in a segment ending 5.0 ends at 5.0.
            end = Math.Min(Math.Max(end, start + 0.08), segment.End.TotalSeconds);

            if (text.Length > 0)
                words.Add(new PhononWord { Start = start, End = Math.Max(end, start), Text = text });
        }
        return words;
    }

    private static bool IsSpecial(string text) => text.StartsWith("[_", StringComparison.Ordinal) || text.StartsWith("<|", StringComparison.Ordinal);

    private static bool IsPunctuationOnly(string text)
        => text.Trim().Length > 0 && text.Trim().All(c => char.IsPunctuation(c) || char.IsSymbol(c));

    public void Dispose()
    {
        _factory?.Dispose();
        _factory = null;
    }
}
