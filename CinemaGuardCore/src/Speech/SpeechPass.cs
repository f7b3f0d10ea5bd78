namespace CinemaGuard.Core.Speech;

/// <summary>One decoding of the audio: which model, variant, backend and destination to use.</summary>
public sealed record SpeechPass(SpeechModelInfo Model, ModelVariant Variant, bool UseGpu, RemoteSpec Remote)
{
    /// <summary>The remote's cache key, else the model's id, with the variant's id for all but Phonon.</summary>
    public string CacheKey =>
        Remote?.CacheKey ?? (Model.Family == SpeechFamily.Phonon ? Model.Id : Model.Id + "/" + Variant.Id);

    /// <summary>The engine's name as shown to the user.</summary>
    public string DisplayName => Remote is null ? Model.Name : "your server";
}
