/*
 * Transliterates a paragraph split into runs while keeping one output string per run. Plan joins
 * the run texts, converts the whole string once, and splits the result back across the runs.
 * RedistributeAligned is tried first and maps each output character to a source index by pairing
 * whitespace-separated words and whitespace spans one to one. When the shapes differ it returns
 * null, and RedistributeByLength instead cuts the output by original run lengths, with the last
 * run taking the remainder. The three PlanParagraph overloads differ only in the conversion
 * function they pass.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace SyneTec.Core.Transliteration
{
    public static class TransliterationPlanner
    {
        public static string[] PlanParagraph(IReadOnlyList<string> runTexts, bool isLatinToCyrillic)
        {
            return Plan(runTexts, text =>
                uText.ConvertTextWithExclusions(uText.NormalizeText(text), isLatinToCyrillic));
        }

        public static string[] PlanParagraph(IReadOnlyList<string> runTexts, UzScript from, UzScript to)
        {
            return Plan(runTexts, text => UzTransliterator.Convert(text, from, to));
        }

        public static string[] PlanParagraph(IReadOnlyList<string> runTexts, Func<string, string> convert)
        {
            return Plan(runTexts, convert ?? throw new ArgumentNullException(nameof(convert)));
        }

        private static string[] Plan(IReadOnlyList<string> runTexts, Func<string, string> convert)
        {
            if (runTexts == null) throw new ArgumentNullException(nameof(runTexts));
            // Null runs count as empty strings here and in both redistribution paths.
            if (runTexts.Count == 0) return new string[0];

            var result = new string[runTexts.Count];
            var combined = new StringBuilder();
            for (int i = 0; i < runTexts.Count; i++)
                combined.Append(runTexts[i] ?? string.Empty);

            string source = combined.ToString();
            // Whitespace-only input skips conversion and returns the runs as they are, with null
            // runs as empty strings.
            if (string.IsNullOrWhiteSpace(source))
            {
                for (int i = 0; i < runTexts.Count; i++)
                    result[i] = runTexts[i] ?? string.Empty;
                return result;
            }

            string converted = convert(source);
            return RedistributeAligned(runTexts, source, converted)
                ?? RedistributeByLength(runTexts, converted);
        }

        /// <summary>
        /// Used when alignment fails. Runs "ab" and "cd" with output "abcde" give "ab" and "cde".
        /// With output "a", the first run is cut to "a" and the last run gets an empty string.
        /// </summary>
        private static string[] RedistributeByLength(IReadOnlyList<string> runTexts, string converted)
        {
            var result = new string[runTexts.Count];
            int position = 0;
            for (int i = 0; i < runTexts.Count; i++)
            {
                if (i == runTexts.Count - 1)
                {
                    result[i] = position < converted.Length ? converted.Substring(position) : string.Empty;
                    break;
                }

                int originalLength = (runTexts[i] ?? string.Empty).Length;
                if (position + originalLength > converted.Length)
                    originalLength = Math.Max(0, converted.Length - position);

                result[i] = originalLength > 0 ? converted.Substring(position, originalLength) : string.Empty;
                position += originalLength;
            }
            return result;
        }

        /// <summary>
        /// Each output character goes to the run whose source range holds its mapped index. The map
        /// never decreases, so the run pointer only moves forward, and zero-length runs are passed
        /// over and get empty strings.
        /// </summary>
        private static string[] RedistributeAligned(IReadOnlyList<string> runTexts,
            string paragraphText, string converted)
        {
            int[] map = BuildWhitespaceAlignedMap(paragraphText, converted);
            if (map == null) return null;

            int count = runTexts.Count;
            var runStarts = new int[count + 1];
            for (int i = 0; i < count; i++)
                runStarts[i + 1] = runStarts[i] + (runTexts[i]?.Length ?? 0);

            var builders = new StringBuilder[count];
            for (int i = 0; i < count; i++)
                builders[i] = new StringBuilder();

            int run = 0;
            for (int i = 0; i < converted.Length; i++)
            {
                int sourceIndex = map[i];
                while (run < count - 1 && sourceIndex >= runStarts[run + 1])
                    run++;
                builders[run].Append(converted[i]);
            }

            var result = new string[count];
            for (int i = 0; i < count; i++)
                result[i] = builders[i].ToString();
            return result;
        }

        /// <summary>
        /// Walks both strings in alternating word and whitespace segments. Whitespace spans must
        /// have equal widths, but words may differ in length. Extra output characters map to the
        /// last source character of the word, and a shorter output word maps to the first source
        /// characters. For source "ab cd" and output "abc d" the map is 0, 1, 1, 2, 3, so "c" goes
        /// to the run that held "b".
        /// </summary>
        private static int[] BuildWhitespaceAlignedMap(string source, string converted)
        {
            var map = new int[converted.Length];
            int s = 0, c = 0;
            int sourceLength = source.Length, convertedLength = converted.Length;
            while (c < convertedLength)
            {
                bool convertedSpace = char.IsWhiteSpace(converted[c]);
                bool sourceSpace = s < sourceLength && char.IsWhiteSpace(source[s]);
                // A word meeting a space, or output left over after the source is used up, means
                // the shapes differ and alignment is abandoned.
                if (convertedSpace != sourceSpace) return null;

                if (convertedSpace)
                {
                    int convertedStart = c, sourceStart = s;
                    while (c < convertedLength && char.IsWhiteSpace(converted[c])) c++;
                    while (s < sourceLength && char.IsWhiteSpace(source[s])) s++;
                    int width = c - convertedStart;
                    if (width != s - sourceStart) return null;
                    for (int k = 0; k < width; k++)
                        map[convertedStart + k] = sourceStart + k;
                }
                else
                {
                    int convertedStart = c, sourceStart = s;
                    while (c < convertedLength && !char.IsWhiteSpace(converted[c])) c++;
                    while (s < sourceLength && !char.IsWhiteSpace(source[s])) s++;
                    int convertedWidth = c - convertedStart;
                    int sourceWidth = s - sourceStart;
                    // A zero source width means the output has a word after the source ran out.
                    if (sourceWidth == 0) return null;
                    for (int k = 0; k < convertedWidth; k++)
                        map[convertedStart + k] = sourceStart + (k < sourceWidth ? k : sourceWidth - 1);
                }
            }
            // Source characters left unmatched after the output ends also abandon alignment, which
            // includes an empty output for a non-blank source.
            if (s != sourceLength) return null;
            return map;
        }
    }
}
