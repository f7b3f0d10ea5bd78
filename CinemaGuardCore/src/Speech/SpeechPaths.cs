namespace CinemaGuard.Core.Speech;

/// <summary>
/// Where the speech models, engine packs and the Phonon runtime live, under
/// <c>%LOCALAPPDATA%\CinemaGuard</c>.
/// </summary>
public static class SpeechPaths
{
    public static string Root { get; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CinemaGuard");

    /// <summary>The engine packs' parent; each pack's RelativeFolder starts with "engines\".</summary>
    public static string Engines => Path.Combine(Root, "engines");

    public static string Models => Path.Combine(Root, "models");

    public static string ParakeetModels => Path.Combine(Models, "parakeet");

    /// <summary>
    /// Whisper files carry their variant in their names and share one folder; a Parakeet variant
    /// is a folder of its own under the model's.
    /// </summary>
    public static string ModelFolder(SpeechModelInfo model, ModelVariant variant) => model.Family switch
    {
        SpeechFamily.Parakeet => Path.Combine(ParakeetModels, model.Id, variant.Id),
        SpeechFamily.Phonon => PhononModelFolder(model.Phonon!),
        _ => Path.Combine(Models, "whisper"),
    };

    /// <summary>Phonon's model cache, handed to fermion as FERMION_CACHE_DIR.</summary>
    public static string PhononCache => Path.Combine(Models, "phonon");

    public static string PhononModelFolder(PhononSpec phonon) =>
        Path.Combine(PhononCache, "speech", phonon.CacheFolder, phonon.ModelFolder);

    public static string PhononRuntime => EnginePacks.PhononRuntime.Folder;

    /// <summary>The private interpreter the Phonon runtime pack unpacks into its "python" folder.</summary>
    public static string PhononPython => Path.Combine(PhononRuntime, "python", "python.exe");
}
