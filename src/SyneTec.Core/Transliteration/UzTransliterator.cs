/*
 * Routes conversions between the Latin, Latin2026 and Cyrillic values of UzScript. Convert picks a
 * uText or Latin2026 routine for each ordered pair of these three, normalizing the input first,
 * and throws ArgumentOutOfRangeException for any other pair. ToLatin2026Any and ToLatin1995Any
 * handle text that mixes scripts by running the Latin step and running the Cyrillic step only when
 * the text calls for it. ResolveDirection turns a direction name into a reusable conversion
 * delegate and returns null for unknown names, and for Latin2026 directions when allowLatin2026 is
 * false.
 */
using System;

namespace SyneTec.Core.Transliteration
{
    public static class UzTransliterator
    {
        public static string Convert(string text, UzScript from, UzScript to, bool excludeUrls = true)
        {
            // Empty text and equal scripts return before the switch, so equal values never throw.
            if (string.IsNullOrEmpty(text) || from == to) return text;
            switch (from)
            {
                case UzScript.Latin:
                    if (to == UzScript.Cyrillic)
                        return uText.ConvertTextWithExclusions(
                            uText.NormalizeText(text), true, excludeUrls);
                    // The Latin to Latin2026 route uses only Latin2026 methods and skips
                    // uText.NormalizeText; the routes to and from Cyrillic pass the latin2026 flag
                    // to uText instead.
                    if (to == UzScript.Latin2026)
                        return Latin2026.FromLatin1995(Latin2026.NormalizeLetters(text), excludeUrls);
                    break;
                case UzScript.Cyrillic:
                    if (to == UzScript.Latin)
                        return uText.ConvertTextWithExclusions(
                            uText.NormalizeText(text), false, excludeUrls);
                    if (to == UzScript.Latin2026)
                        return uText.ConvertTextWithExclusionsCore(
                            uText.NormalizeText(text), false, excludeUrls, latin2026: true);
                    break;
                case UzScript.Latin2026:
                    if (to == UzScript.Cyrillic)
                        return uText.ConvertTextWithExclusionsCore(
                            uText.NormalizeText(Latin2026.NormalizeLetters(text)), true, excludeUrls,
                            latin2026: true);
                    if (to == UzScript.Latin)
                        return Latin2026.ToLatin1995(Latin2026.NormalizeLetters(text), excludeUrls);
                    break;
            }
            throw new ArgumentOutOfRangeException(nameof(to),
                $"Qo'llab-quvvatlanmaydigan yo'nalish: {from} → {to}");
        }

        public static string ToLatin2026Any(string text, bool excludeUrls = true)
        {
            if (string.IsNullOrEmpty(text)) return text;
            // Digraphs are converted first. If any character from the basic Cyrillic block
            // remains, the whole result, including letters already converted, goes through the
            // Cyrillic to Latin2026 route.
            string normalized = Latin2026.FromLatin1995(Latin2026.NormalizeLetters(text), excludeUrls);
            if (!ContainsCyrillic(normalized)) return normalized;
            return Convert(normalized, UzScript.Cyrillic, UzScript.Latin2026, excludeUrls);
        }

        public static string ToLatin1995Any(string text, bool excludeUrls = true)
        {
            if (string.IsNullOrEmpty(text)) return text;
            // Without Latin2026 letters the Cyrillic to Latin route is applied whether or not the
            // text holds Cyrillic.
            if (!HasLatin2026Letters(text))
                return Convert(text, UzScript.Cyrillic, UzScript.Latin, excludeUrls);
            // For mixed text, Cyrillic is converted to Latin first and the Latin2026 letters are
            // then expanded back to digraphs.
            string latin1995 = ContainsCyrillic(text)
                ? Convert(text, UzScript.Cyrillic, UzScript.Latin, excludeUrls)
                : text;
            return Latin2026.ToLatin1995(Latin2026.NormalizeLetters(latin1995), excludeUrls);
        }

        public static Func<string, string> ResolveDirection(string direction, string sourceSample, bool allowLatin2026,
            bool excludeUrls = true)
        {
            if (string.IsNullOrWhiteSpace(direction)) return null;
            switch (direction.Trim().ToLowerInvariant())
            {
                case TransliterationDirections.LatinToCyrillic:
                    return t => Convert(t, UzScript.Latin, UzScript.Cyrillic, excludeUrls);
                case TransliterationDirections.CyrillicToLatin:
                    return t => Convert(t, UzScript.Cyrillic, UzScript.Latin, excludeUrls);
                // The source script is decided once from sourceSample when the delegate is built,
                // and the delegate then uses it for every text. An empty or null sample detects
                // nothing and falls back to Latin.
                case TransliterationDirections.ToCyrillic:
                    UzScript source = allowLatin2026 && Latin2026.DetectLatinVariant(sourceSample) == UzScript.Latin2026
                        ? UzScript.Latin2026 : UzScript.Latin;
                    return t => Convert(t, source, UzScript.Cyrillic, excludeUrls);
                case TransliterationDirections.ToLatin:
                    return allowLatin2026
                        ? t => ToLatin1995Any(t, excludeUrls)
                        : t => Convert(t, UzScript.Cyrillic, UzScript.Latin, excludeUrls);
                case TransliterationDirections.ToLatin2026:
                    return allowLatin2026
                        ? t => ToLatin2026Any(t, excludeUrls)
                        : null;
                case TransliterationDirections.Latin2026ToCyrillic:
                    return allowLatin2026
                        ? t => Convert(t, UzScript.Latin2026, UzScript.Cyrillic, excludeUrls)
                        : null;
                case TransliterationDirections.CyrillicToLatin2026:
                    return allowLatin2026
                        ? t => Convert(t, UzScript.Cyrillic, UzScript.Latin2026, excludeUrls)
                        : null;
                case TransliterationDirections.LatinToLatin2026:
                    return allowLatin2026
                        ? t => Convert(t, UzScript.Latin, UzScript.Latin2026, excludeUrls)
                        : null;
                case TransliterationDirections.Latin2026ToLatin:
                    return allowLatin2026
                        ? t => Convert(t, UzScript.Latin2026, UzScript.Latin, excludeUrls)
                        : null;
                default: return null;
            }
        }

        /// <summary>
        /// Only the basic Cyrillic block from U+0400 to U+04FF is checked.
        /// </summary>
        private static bool ContainsCyrillic(string text)
        {
            for (int i = 0; i < text.Length; i++)
                if (text[i] >= '\u0400' && text[i] <= '\u04FF') return true;
            return false;
        }

        /// <summary>
        /// Besides the new letters, this also accepts the comma-below S lookalikes and the
        /// combining cedilla, breve and diaeresis. NormalizeLetters later maps or composes these
        /// into the new letters.
        /// </summary>
        private static bool HasLatin2026Letters(string text)
        {
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (Latin2026.IsNewLetter(c) || c == '\u0218' || c == '\u0219') return true;
                if (c == '\u0327' || c == '\u0306' || c == '\u0308') return true;
            }
            return false;
        }
    }
}
