// Stand-in for sherpa-onnx's .NET API (the k2-fsa sherpa-onnx offline recognizer), which is not
// served here. Only the members ParakeetHostEngine calls: the recognizer checks that the model
// files it is given exist, and decoding gives no tokens, since no speech model runs here.
namespace SherpaOnnx;

public sealed class FeatureConfig
{
    public int SampleRate { get; set; }
    public int FeatureDim { get; set; }
}

public sealed class OfflineTransducerModelConfig
{
    public string Encoder { get; set; } = string.Empty;
    public string Decoder { get; set; } = string.Empty;
    public string Joiner { get; set; } = string.Empty;
}

public sealed class OfflineModelConfig
{
    public OfflineTransducerModelConfig Transducer { get; } = new();
    public string Tokens { get; set; } = string.Empty;
    public int NumThreads { get; set; }
    public string Provider { get; set; } = "cpu";
    public string ModelType { get; set; } = string.Empty;
    public int Debug { get; set; }
}

public sealed class OfflineRecognizerConfig
{
    public FeatureConfig FeatConfig { get; } = new();
    public OfflineModelConfig ModelConfig { get; } = new();
    public string DecodingMethod { get; set; } = string.Empty;
}

public sealed class OfflineRecognizerResult
{
    public string[] Tokens { get; init; } = [];
    public float[] Timestamps { get; init; } = [];
    public float[] Durations { get; init; } = [];
}

public sealed class OfflineStream : IDisposable
{
    public OfflineRecognizerResult Result { get; internal set; } = new();

    public void AcceptWaveform(int sampleRate, float[] samples)
    {
    }

    public void Dispose()
    {
    }
}

public sealed class OfflineRecognizer : IDisposable
{
    public OfflineRecognizer(OfflineRecognizerConfig config)
    {
        var transducer = config.ModelConfig.Transducer;
        foreach (var file in new[] { transducer.Encoder, transducer.Decoder, transducer.Joiner, config.ModelConfig.Tokens })
        {
            if (!File.Exists(file)) throw new FileNotFoundException($"The model file {file} does not exist.", file);
        }
    }

    public OfflineStream CreateStream() => new();

    /// <summary>Every stream decodes to no tokens.</summary>
    public void Decode(IEnumerable<OfflineStream> streams)
    {
        foreach (var stream in streams) stream.Result = new OfflineRecognizerResult();
    }

    public void Dispose()
    {
    }
}
