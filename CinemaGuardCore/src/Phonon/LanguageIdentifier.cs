/*
 * Guesses the language spoken in a transcript in two stages. First it counts letters falling in
 * non-Latin script ranges, and a dominant script decides at once. Otherwise it splits the text
 * into upper-cased, accent-stripped tokens and scores them against twelve short lists of common
 * words, keeping the list with the highest share of matching tokens. Confidence is the share that
 * decided the guess, and anything under the thresholds returns LanguageGuess.Unknown.
 */
namespace CinemaGuard.Core.Phonon;

using System.Globalization;
using System.Text;

/// <summary>
/// The language a track <i>actually</i> contains, as opposed to what its
/// metadata claims. The two are routinely different, and the difference
/// cannot be told from the audio.
///
/// It can only be read from the transcript, and only for languages with a
/// vocabulary of their own. Everything else comes back as "don't know",
/// which is a prompt to look rather than a finding.
/// </summary>
public static class LanguageIdentifier
{
    /// <summary>
    /// Built once, keyed by two-letter code; each entry pairs a display name with an ordinal set of
    /// upper-case words.
    /// </summary>
    private static readonly Dictionary<string, (string Name, HashSet<string> Words)> Profiles = Build();

    public static LanguageGuess Identify(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return LanguageGuess.Unknown;

        // Script settles Cyrillic and Greek regardless of the Latin script's foibles.
        LanguageGuess? script = DetectScript(text);
        if (script is not null) return script;

        List<string> tokens = Tokenize(text);
        // Fewer than four tokens is too little to score, so a line like "Okay, thanks" returns
        // Unknown.
        if (tokens.Count < 4) return LanguageGuess.Unknown;

        LanguageGuess? best = null;

        foreach ((string code, (string name, var words)) in Profiles)
        {
            // Repeated tokens count each time, so "THE THE THE" gives three English matches.
            int matches = tokens.Count(words.Contains);
            if (matches < 3) continue;

            double share = (double)matches / tokens.Count;
            // A profile needs at least three matches and at least 8% of all tokens: 5 of 40 is
            // 0.125 and counts, 3 of 50 is 0.06 and is skipped.
            if (share < 0.08) continue;

            // The strictly higher share wins, so on a tie the profile enumerated first stays;
            // Danish and Norwegian have identical lists and always tie.
            if (best is null || share > best.Confidence)
                best = new LanguageGuess(code, name, share, true);
        }

        return best ?? LanguageGuess.Unknown;
    }

    /// <summary>Upper-cased tokens, accent-folded so "épisode" and "episode" agree.</summary>
    public static List<string> Tokenize(string? text)
    {
        var tokens = new List<string>();
        var current = new StringBuilder();

        foreach (char c in text ?? string.Empty)
        {
            if (char.IsLetter(c) || c == '\'') current.Append(c);
            else if (current.Length > 0) { tokens.Add(Fold(current.ToString())); current.Clear(); }
        }
        if (current.Length > 0) tokens.Add(Fold(current.ToString()));

        return tokens;
    }

    private static string Fold(string token)
    {
        // FormD splits "é" into "e" plus a combining accent, which the loop drops; letters with no
        // decomposition, such as "ø", pass through unchanged.
        string normalised = token.Normalize(NormalizationForm.FormD);
        var stripped = new StringBuilder(normalised.Length);

        foreach (char c in normalised)
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark) stripped.Append(c);

        return stripped.ToString().ToUpperInvariant();
    }

    /// <summary>
    /// Only letters are counted, so digits, spaces and punctuation do not dilute the shares.
    /// </summary>
    private static LanguageGuess? DetectScript(string text)
    {
        int cyrillic = 0, greek = 0, cjk = 0, kana = 0, hangul = 0, arabic = 0, devanagari = 0, total = 0;

        foreach (char c in text)
        {
            if (!char.IsLetter(c)) continue;
            total++;

            if      (c is >= '\u0400' and <= '\u04FF') cyrillic++;
            else if (c is >= '\u0370' and <= '\u03FF') greek++;
            else if (c is >= '\u4E00' and <= '\u9FFF') cjk++;
            else if (c is >= '\u3040' and <= '\u30FF') kana++;
            else if (c is >= '\uAC00' and <= '\uD7AF') hangul++;
            else if (c is >= '\u0600' and <= '\u06FF') arabic++;
            else if (c is >= '\u0750' and <= '\u077F') arabic++;
            else if (c is >= '\u0900' and <= '\u097F') devanagari++;
        }

        // No letters at all: null, so Identify goes on to tokenising, which then finds no tokens
        // either.
        if (total == 0) return null;

        double Share(int count) => (double)count / total;

        // Checks run in this order and the first that passes wins. Kana is tested before CJK with
        // a lower bar, so 100 letters with 20 kana and 70 ideographs report Japanese (0.2 > 0.1),
        // not Chinese. Any Cyrillic-dominated text is reported as Russian.
        if (Share(hangul)     > 0.3) return new LanguageGuess("ko", "Korean",   Share(hangul),     true);
        if (Share(kana)       > 0.1) return new LanguageGuess("ja", "Japanese", Share(kana),       true);
        if (Share(cjk)        > 0.3) return new LanguageGuess("zh", "Chinese",  Share(cjk),        true);
        if (Share(cyrillic)   > 0.3) return new LanguageGuess("ru", "Russian",  Share(cyrillic),   true);
        if (Share(greek)      > 0.3) return new LanguageGuess("el", "Greek",    Share(greek),      true);
        if (Share(arabic)     > 0.3) return new LanguageGuess("ar", "Arabic",   Share(arabic),     true);
        if (Share(devanagari) > 0.3) return new LanguageGuess("hi", "Hindi",    Share(devanagari), true);

        // Mostly Latin letters, or no script above its threshold; Identify then falls back to the
        // word lists.
        return null;
    }

    private static Dictionary<string, (string, HashSet<string>)> Build() => new(StringComparer.Ordinal)
    {
        ["en"] = ("English", Words("THE AND TO OF YOU THAT IT IS WHAT IN WE ME HE SHE THEY DON'T I'M A FOR ON KNOW LIKE NOT BUT HAVE THIS WITH WAS ARE")),
        ["es"] = ("Spanish", Words("QUE EL LA DE NO SE LO TE ES Y UN UNA POR CON PARA ESTO COMO PERO MI TU AQUI TODO BIEN MUY CUANDO HAY ESTA")),
        ["fr"] = ("French",  Words("QUE JE PAS IL ELLE ON NOUS VOUS LES DES UN UNE EST ET EN POUR DANS AVEC MAIS SUR CE QUI TRES BIEN NE")),
        ["de"] = ("German",  Words("NICHT UND DER DIE DAS IST ICH DU WIR SIE EIN EINE MIT FÜR FUR AUF ZU DEN DEM ABER WENN WAS WIE MICH")),
        ["it"] = ("Italian", Words("CHE NON IL LA DI E UN UNA PER CON SONO MI TI LO LE GLI DELLA COSA BENE ANCHE MOLTO COME")),
        ["pt"] = ("Portuguese", Words("QUE NÃO NAO E O A DE DO DA UM UMA PARA COM ISSO VOCÊ VOCE ELE ELA MAS SE MUITO BEM COMO")),
        ["nl"] = ("Dutch",   Words("DE HET EEN EN VAN IK JE NIET IS DAT DIT OP MET VOOR MAAR WAT WE ZE HIJ ZIJ OOK")),
        ["pl"] = ("Polish",  Words("NIE I W NA ZE SIE JEST TO CO JAK ALE TAK DO OD PO MÓJ MOJ TWÓJ TWOJ CZY")),
        ["sv"] = ("Swedish", Words("OCH ATT DET SOM JAG DU HAN HON VI ÄR AR INTE MED FÖR FOR PÅ PA DEN DETTA")),
        ["tr"] = ("Turkish", Words("VE BIR BU NE BEN SEN O DA DE GIBI IÇIN ICIN AMA ÇOK COK MI MÜ")),
        ["da"] = ("Danish",  Words("OG AT DET SOM JEG DU HAN HUN VI ER IKKE MED FOR PÅ PA DEN DETTE")),
        ["no"] = ("Norwegian", Words("OG AT DET SOM JEG DU HAN HUN VI ER IKKE MED FOR PÅ PA DEN DETTE")),
    };

    /// <summary>
    /// The set is ordinal and case-sensitive, so lookups only match upper-case tokens, which Fold
    /// produces.
    /// </summary>
    private static HashSet<string> Words(string words) =>
        new(words.Split(' ', StringSplitOptions.RemoveEmptyEntries), StringComparer.Ordinal);
}
