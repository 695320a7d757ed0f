/*
 * Holds string constants naming transliteration directions among Cyrillic, Latin and Latin2026;
 * each value is lowercase words joined by hyphens.
 */
namespace SyneTec.Core.Transliteration;

public static class TransliterationDirections
{
    public const string LatinToCyrillic = "latin-to-cyrillic";
    public const string CyrillicToLatin = "cyrillic-to-latin";
    public const string Latin2026ToCyrillic = "latin2026-to-cyrillic";
    public const string CyrillicToLatin2026 = "cyrillic-to-latin2026";
    public const string LatinToLatin2026 = "latin-to-latin2026";
    public const string Latin2026ToLatin = "latin2026-to-latin";
    /// <summary>
    /// These three name only the target script, with no source given, unlike the six
    /// source-to-target pairs above.
    /// </summary>
    public const string ToCyrillic = "to-cyrillic";
    public const string ToLatin = "to-latin";
    public const string ToLatin2026 = "to-latin2026";
}
