/*
 * Converts text between the digraph Latin spelling handled by the Latin1995 methods (o and g
 * followed by a mark, sh, ch) and the single Latin2026 letters, and detects which of the two a
 * text mostly uses. FromLatin1995 and ToLatin1995 both go through MapOutsideUrls, which copies URL
 * and e-mail matches of uText.UrlEmailRegex unchanged and converts only the gaps between them,
 * then normalizes double quotes. Callers apply NormalizeLetters first, so the text is composed to
 * Form C and lookalike letters are mapped before conversion. Word exceptions, such as special
 * terms, sh spellings split by a tutuq and a closing quote after o, apply only when converting to
 * Latin2026.
 */
using System;

namespace SyneTec.Core.Transliteration
{
    public static class Latin2026
    {
        public const char UpperO = 'Ö';
        public const char LowerO = 'ö';
        public const char UpperG = 'Ğ';
        public const char LowerG = 'ğ';
        public const char UpperSh = 'Ş';
        public const char LowerSh = 'ş';
        public const char UpperCh = 'Ç';
        public const char LowerCh = 'ç';
        public const char Tutuq = 'ʼ';

        /// <summary>
        /// Holds the eight new letters tested by IsNewLetter; the tutuq is not among them.
        /// </summary>
        internal static readonly string NewLetters = new string(new[]
        {
            UpperO, LowerO, UpperG, LowerG, UpperSh, LowerSh, UpperCh, LowerCh,
        });

        public static bool IsNewLetter(char c) => NewLetters.IndexOf(c) >= 0;

        public static string NormalizeLetters(string text)
        {
            if (string.IsNullOrEmpty(text)) return text;
            // Composing first turns a base letter plus a combining mark into one precomposed
            // character, so o followed by a combining diaeresis becomes ö and is then recognised
            // as a new letter.
            if (!text.IsNormalized(System.Text.NormalizationForm.FormC))
                text = text.Normalize(System.Text.NormalizationForm.FormC);
            // The builder is created only at the first mapped character, so text needing no
            // mapping is returned as the same string.
            System.Text.StringBuilder? sb = null;
            for (int i = 0; i < text.Length; i++)
            {
                char mapped = MapLookalike(text[i]);
                if (mapped != text[i])
                {
                    sb ??= new System.Text.StringBuilder(text);
                    sb[i] = mapped;
                }
            }
            return sb?.ToString() ?? text;
        }

        private static char MapLookalike(char c) => c switch
        {
            '\u0218' => UpperSh, // Ș comma-below
            '\u0219' => LowerSh, // ș comma-below
            '\u0130' => 'I', // İ dotted capital
            '\u0131' => 'i', // ı dotless small
            _ => c,
        };

        public static string FromLatin1995(string text, bool excludeUrls = true) =>
            MapOutsideUrls(text, excludeUrls, s => TextFixer.NormalizeDoubleQuotes(FromLatin1995Segment(s, false)));

        internal static string FromLatin1995Canonical(string word) =>
            string.IsNullOrEmpty(word) ? word : FromLatin1995Segment(word, true);

        /// <summary>
        /// Non-letters are copied one at a time. A word starts at a letter and may take an IsOGMark
        /// character only after its first position, so a mark before a word stays outside it. For
        /// "o`zbek", the backtick at index 1 is kept in the word, and AppendWordFrom1995 turns it
        /// into "özbek".
        /// </summary>
        private static string FromLatin1995Segment(string text, bool canonicalTutuq)
        {
            var sb = new System.Text.StringBuilder(text.Length);
            int i = 0;
            while (i < text.Length)
            {
                if (!char.IsLetter(text[i]))
                {
                    sb.Append(text[i]);
                    i++;
                    continue;
                }
                // a word: letters, plus interior O'/G' marks
                int s = i;
                while (i < text.Length && (char.IsLetter(text[i]) || (i > s && IsOGMark(text[i]))))
                    i++;
                AppendWordFrom1995(sb, text.Substring(s, i - s), canonicalTutuq);
            }
            return sb.ToString();
        }

        private static void AppendWordFrom1995(System.Text.StringBuilder sb, string word,
            bool canonicalTutuq)
        {
            // Words found in uText.SpecialTerms are copied unchanged, with no digraph or mark
            // handling.
            if (uText.SpecialTerms.Contains(word))
            {
                sb.Append(word);
                return;
            }

            // index of the s whose sh stays split by a tutuq; -1 when not an exception
            int sh = FindShException(word);

            for (int k = 0; k < word.Length; k++)
            {
                char c = word[k];
                char next = k + 1 < word.Length ? word[k + 1] : '\0';

                // In canonical mode, an o or g followed by the Tutuq character itself is not
                // merged. The o is copied and the tutuq is copied on the next pass, so the pair is
                // kept as written.
                if ((c == 'O' || c == 'o' || c == 'G' || c == 'g') && IsOGMark(next))
                {
                    // An o' / o’ ending the word is a closing quote, not a letter.
                    if (!(canonicalTutuq && next == '\u02BC')
                        && !IsClosingQuoteAfterO(word, k))
                    {
                        sb.Append(c == 'o' ? LowerO : c == 'O' ? UpperO : c == 'G' ? UpperG : LowerG);
                        k++;
                        continue;
                    }
                }

                // At the index returned by FindShException, the s is written followed by a Tutuq
                // and the h is left for the next iteration. For "ishoq" the index is 1, so the
                // output is "isʼhoq". Any other sh becomes a single letter.
                if ((c == 'S' || c == 's') && (next == 'h' || next == 'H'))
                {
                    if (k == sh)
                    {
                        sb.Append(c).Append(Tutuq);
                        continue;
                    }
                    sb.Append(c == 'S' ? UpperSh : LowerSh);
                    k++;
                    continue;
                }

                // Unlike sh, a ch pair has no exception list and is always merged.
                if ((c == 'C' || c == 'c') && (next == 'h' || next == 'H'))
                {
                    sb.Append(c == 'C' ? UpperCh : LowerCh);
                    k++;
                    continue;
                }

                sb.Append(c);
            }
        }

        /// <summary>
        /// True only when the o is second to last and the word ends in an ASCII apostrophe or a
        /// right single quote. "kino'" with k equal to 3 gives 3 plus 2 equal to the length and
        /// stays as written. A g never matches.
        /// </summary>
        private static bool IsClosingQuoteAfterO(string word, int k)
        {
            char c = word[k];
            if (c != 'o' && c != 'O')
                return false;
            if (k + 2 != word.Length)
                return false;
            char end = word[k + 1];
            return end == '\'' || end == '\u2019';
        }

        /// <summary>
        /// Each prefix is matched at the start of the lowercased word, and Sh is the index of the s
        /// to split. "mash" matches only the whole word, so a word like "mashq" is still merged.
        /// </summary>
        private static readonly (string Prefix, int Sh)[] ShPrefixExceptions =
        {
            ("ishoq", 1), ("ishaq", 1), ("mushaf", 2), ("tashif", 2), ("ashob", 1),
        };

        private static readonly string[] ShExactExceptions = { "mash" };

        private static int FindShException(string word)
        {
            string lower = word.ToLowerInvariant();
            foreach (var (prefix, sh) in ShPrefixExceptions)
                if (lower.StartsWith(prefix, StringComparison.Ordinal)) return sh;
            foreach (var exact in ShExactExceptions)
                if (lower == exact) return exact.IndexOf("sh", StringComparison.Ordinal);
            return -1;
        }

        private static bool IsOGMark(char c) =>
            uText.IsApostrophe(c) || c == '\u201B' || c == '\u2032' || c == '\u02B9' ||
            c == '`' || c == '\u00B4';

        public static string ToLatin1995(string text, bool excludeUrls = true) =>
            MapOutsideUrls(text, excludeUrls, s => TextFixer.NormalizeDoubleQuotes(ToLatin1995Segment(s)));

        /// <summary>
        /// Ş and Ç choose between all-capital and title-case digraphs through SecondLetterUpper;
        /// the lowercase letters always give lowercase pairs.
        /// </summary>
        private static string ToLatin1995Segment(string text)
        {
            // Every new letter grows by one character, so leave some headroom.
            var sb = new System.Text.StringBuilder(text.Length + 8);
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                switch (c)
                {
                    case UpperO: sb.Append("Oʻ"); continue;
                    case LowerO: sb.Append("oʻ"); continue;
                    case UpperG: sb.Append("Gʻ"); continue;
                    case LowerG: sb.Append("gʻ"); continue;
                    case UpperSh: sb.Append(SecondLetterUpper(text, i) ? "SH" : "Sh"); continue;
                    case LowerSh: sb.Append("sh"); continue;
                    case UpperCh: sb.Append(SecondLetterUpper(text, i) ? "CH" : "Ch"); continue;
                    case LowerCh: sb.Append("ch"); continue;
                }
                sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Finds the run of capitals around i. An acronym-shaped run outside an all-caps context
        /// gets "Sh", and so does a run that follows a letter. Otherwise the case of the next
        /// letter decides, and with no next letter the case of the previous character decides.
        /// "ŞAHAR" is not an acronym, since it has two vowels, and its next letter is A, so it
        /// gives "SHAHAR". "Şahar" gives "Shahar". A lone "Ş" has no neighbours and gives "Sh".
        /// </summary>
        private static bool SecondLetterUpper(string text, int i)
        {
            int start = i, end = i;
            while (start > 0 && char.IsUpper(text[start - 1])) start--;
            while (end + 1 < text.Length && char.IsUpper(text[end + 1])) end++;
            if (IsAbbreviation(text, start, end + 1) && !uText.IsAllCapsContext(text, start, end + 1))
                return false;

            if (start > 0 && char.IsLetter(text[start - 1]))
                return false;

            char next = i + 1 < text.Length ? text[i + 1] : '\0';
            if (char.IsLetter(next))
                return char.IsUpper(next);

            char prev = i > 0 ? text[i - 1] : '\0';
            return char.IsLetter(prev) && char.IsUpper(prev);
        }

        // Acronym-shaped runs: 3 to 6 capitals with no vowel or a single leading vowel
        private static bool IsAbbreviation(string text, int start, int end)
        {
            int len = end - start;
            if (len < 3 || len > 6)
                return false;
            int vowels = 0, firstVowel = -1;
            for (int k = start; k < end; k++)
            {
                char c = text[k];
                if (!char.IsUpper(c))
                    return false;
                if ("AEIOU".IndexOf(c) >= 0 || c == UpperO)
                {
                    vowels++;
                    if (firstVowel < 0) firstVowel = k - start;
                }
            }
            // "ÇST" has no vowel and "OŞK" has one leading vowel, so both count as acronyms;
            // "ŞAHAR" has two vowels and does not.
            return vowels == 0 || (vowels == 1 && firstVowel == 0);
        }

        /// <summary>
        /// Counts new letters against digraph pairs (o or g followed by a mark, s or c followed by
        /// h) and returns null when neither occurs; a tie counts as Latin2026.
        /// </summary>
        public static UzScript? DetectLatinVariant(string text)
        {
            if (string.IsNullOrEmpty(text)) return null;
            int new2026 = 0, old1995 = 0;
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (IsNewLetter(c)) { new2026++; continue; }
                char next = i + 1 < text.Length ? text[i + 1] : '\0';
                char lower = char.ToLowerInvariant(c);
                if ((lower == 'o' || lower == 'g') && IsOGMark(next)) { old1995++; continue; }
                if ((lower == 's' || lower == 'c') && (next == 'h' || next == 'H')) old1995++;
            }
            if (new2026 == 0 && old1995 == 0) return null;
            return new2026 >= old1995 ? UzScript.Latin2026 : UzScript.Latin;
        }
        /// <summary>
        /// With excludeUrls false the whole text goes to convert in one call; otherwise convert is
        /// called separately for each non-empty gap between matches, and the matches are appended
        /// verbatim.
        /// </summary>
        private static string MapOutsideUrls(string text, bool excludeUrls,
            Func<string, string> convert)
        {
            if (string.IsNullOrEmpty(text)) return text;
            if (!excludeUrls) return convert(text);

            var sb = new System.Text.StringBuilder(text.Length);
            int pos = 0;
            foreach (System.Text.RegularExpressions.Match m in uText.UrlEmailRegex.Matches(text))
            {
                if (m.Index > pos) sb.Append(convert(text.Substring(pos, m.Index - pos)));
                sb.Append(m.Value);
                pos = m.Index + m.Length;
            }
            if (pos < text.Length) sb.Append(convert(text.Substring(pos)));
            return sb.ToString();
        }
    }
}
