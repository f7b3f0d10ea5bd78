using System.Collections.Generic;
using System.Linq;

namespace CinemaGuard.Core.Speech;

/// <summary>
/// One selectable file set of a model (quality/size), with its own files and disk size.
/// </summary>
public sealed record ModelVariant(
    string Id, string Label,
    IReadOnlyList<DownloadFile> Files, bool EnglishOnly, long DiskSize)
{
    /// <summary>
    /// DiskSize is the sum of the file sizes, e.g. files of 300 and 200 give 500. With no files the
    /// sum is 0, and the files array is kept as the list.
    /// </summary>
    public static ModelVariant FromFiles(string id, string label, bool englishOnly,
        params DownloadFile[] files)
        => new(id, label, files, englishOnly, files.Sum(f => f.Size));
}

/// <summary>
/// The alias, cache folder and model folder of a phonon-family model.
/// </summary>
public sealed record PhononSpec(
    string Alias, string CacheFolder, string ModelFolder);

/// <summary>
/// A speech model's metadata: its family, name, languages and downloadable variants.
/// </summary>
public sealed record SpeechModelInfo(
    string Id,
    SpeechFamily Family,
    string Name,
    string Languages,
    bool Older,
    IReadOnlyList<ModelVariant> Variants,
    PhononSpec? Phonon = null)
{
    // The recommended/default file set: the first variant.
    public ModelVariant DefaultVariant => Variants[0];
    // A specific variant by id, or the default one if no variant has that id.
    public ModelVariant Variant(string id) =>
        Variants.FirstOrDefault(v => v.Id == id) ?? DefaultVariant;
    /// <summary>
    /// This is true if at least one variant is English-only. A model can be both this and
    /// HasMultilingual. With no variants, both are false.
    /// </summary>
    public bool HasEnglishOnly => Variants.Any(v => v.EnglishOnly);
    public bool HasMultilingual => Variants.Any(v => !v.EnglishOnly);
}
