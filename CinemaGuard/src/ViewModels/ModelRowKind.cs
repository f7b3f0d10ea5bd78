namespace Cinema_Guard.ViewModels;

/// <summary>What a row on the Models page stands for.</summary>
public enum ModelRowKind
{
    /// <summary>The recommended pair: Phonon 2.5 English, then Phonon 2.5 multilingual.</summary>
    Pair,

    /// <summary>One model of the speech catalogue.</summary>
    Model,

    /// <summary>The user's own transcription server.</summary>
    Remote,
}
