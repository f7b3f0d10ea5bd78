/*
 * Holds the model identifier strings for the English and multilingual variants.
 */
namespace CinemaGuard.Core.Phonon;

public static class PhononModels
{
    public const string English = "phonon-2.5-en";
    public const string Multilingual = "phonon-2.5";
}
