using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using SyneTec.Core.Text;
using SyneTec.Core.Transliteration;

public class uText
{
    private static readonly Regex SpecialToCyrRegex;
    private static readonly Regex SpecialToLatinRegex;

    public static readonly Dictionary<string, string> LatinToCyrillicMap = new Dictionary<string, string>
        {
            {"Ch", "Ч"}, {"ch", "ч"}, {"Sh", "Ш"}, {"sh", "ш"},
            {"O‘", "Ў"}, {"o‘", "ў"}, {"G‘", "Ғ"}, {"g‘", "ғ"},
            {"A", "А"}, {"a", "а"}, {"B", "Б"}, {"b", "б"},
            {"D", "Д"}, {"d", "д"}, {"E", "Е"}, {"e", "е"},
            {"F", "Ф"}, {"f", "ф"}, {"G", "Г"}, {"g", "г"},
            {"H", "Ҳ"}, {"h", "ҳ"}, {"I", "И"}, {"i", "и"},
            {"J", "Ж"}, {"j", "ж"}, {"K", "К"}, {"k", "к"},
            {"L", "Л"}, {"l", "л"}, {"M", "М"}, {"m", "м"},
            {"N", "Н"}, {"n", "н"}, {"O", "О"}, {"o", "о"},
            {"P", "П"}, {"p", "п"}, {"Q", "Қ"}, {"q", "қ"},
            {"R", "Р"}, {"r", "р"}, {"S", "С"}, {"s", "с"},
            {"T", "Т"}, {"t", "т"}, {"U", "У"}, {"u", "у"},
            {"V", "В"}, {"v", "в"}, {"X", "Х"}, {"x", "х"},
            {"Y", "Й"}, {"y", "й"}, {"Z", "З"}, {"z", "з"}
        };

    public static readonly Dictionary<string, string> CyrillicToLatinMap = new Dictionary<string, string>
        {
            {"Ў", "Oʻ"}, {"ў", "oʻ"}, {"Ғ", "Gʻ"}, {"ғ", "gʻ"},
        };

    public static readonly Dictionary<string, string> CyrillicToLatinSpecialMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    static uText()
    {
        // Ў, ў, Ғ and ғ are seeded with the U+02BB spelling. ContainsKey keeps them from being
        // overwritten by the "O‘"/"G‘" keys, which use U+2018. Every other Cyrillic letter gets
        // the Latin key that maps to it.
        foreach (var kv in LatinToCyrillicMap)
        {
            if (!CyrillicToLatinMap.ContainsKey(kv.Value))
                CyrillicToLatinMap[kv.Value] = kv.Key;
        }

        // When two Latin special words share a Cyrillic form, the first one enumerated is kept for
        // the reverse direction.
        foreach (var kv in SpecialWordMap.LatinToCyrillicSpecialMap)
        {
            string cyr = kv.Value;
            string latin = kv.Key;
            if (!CyrillicToLatinSpecialMap.ContainsKey(cyr))
                CyrillicToLatinSpecialMap[cyr] = latin;

            // Also match the special word without its trailing soft sign
            if (cyr.EndsWith("ь", StringComparison.OrdinalIgnoreCase))
            {
                // The stem maps to the same Latin word, so the form without ь, as it appears
                // before a suffix, is still recognised. A stem already present as its own key is
                // not replaced.
                string stem = cyr.Substring(0, cyr.Length - 1);
                if (!CyrillicToLatinSpecialMap.ContainsKey(stem))
                    CyrillicToLatinSpecialMap[stem] = latin;
            }
        }

        // Longest keys come first because regex alternation takes the first alternative that fits.
        // A shorter key that is a prefix of a longer one would otherwise win and push the rest of
        // the word into the suffix group.
        var latinKeys = SpecialWordMap.LatinToCyrillicSpecialMap.Keys.OrderByDescending(k => k.Length).Select(Regex.Escape).ToArray();
        // With no special words the regex stays null, and ReplaceSpecialWords then returns its
        // input unchanged.
        if (latinKeys.Length != 0)
            SpecialToCyrRegex = new Regex(@"\b(" + string.Join("|", latinKeys) + @")([a-zA-Z]*)\b",
                RegexOptions.Compiled | RegexOptions.IgnoreCase);

        var cyrillicKeys = CyrillicToLatinSpecialMap.Keys.OrderByDescending(k => k.Length).ToArray();
        if (cyrillicKeys.Length != 0)
            SpecialToLatinRegex = new Regex(@"\b(" + string.Join("|", cyrillicKeys) + @")([а-яёўғқҳА-ЯЁЎҒҚҲ]*)\b",
                RegexOptions.Compiled | RegexOptions.IgnoreCase);

        CyrillicToLatinMap["ъ"] = "ʼ";
    }

    private static readonly string Latin2026SuffixClass = "a-zA-Z" + Latin2026.NewLetters;

    /// <summary>
    /// Lazy defers the build until the first latin2026 call towards Cyrillic. The default Lazy mode
    /// runs the builder only once, even under concurrent first access.
    /// </summary>
    private static readonly Lazy<(Regex Regex, Dictionary<string, string> Map)> Special2026ToCyr =
        new Lazy<(Regex, Dictionary<string, string>)>(BuildSpecial2026ToCyr);

    private static (Regex Regex, Dictionary<string, string> Map) BuildSpecial2026ToCyr()
    {
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var kv in SpecialWordMap.LatinToCyrillicSpecialMap)
        {
            // Both the Latin2026.FromLatin1995 spelling and the 1995 key are accepted. When the
            // two are equal the second is skipped, and the first Cyrillic value seen for a key is
            // kept.
            foreach (var variant in new[] { Latin2026.FromLatin1995(kv.Key), kv.Key })
                if (!map.ContainsKey(variant)) map[variant] = kv.Value;
        }
        var keys = map.Keys.OrderByDescending(k => k.Length).Select(Regex.Escape).ToArray();
        var rx = new Regex(@"\b(" + string.Join("|", keys) + @")([" + Latin2026SuffixClass + @"]*)\b",
            RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        return (rx, map);
    }

    private static readonly HashSet<char> RomanChars = new HashSet<char> { 'I', 'V', 'X', 'L', 'C', 'D', 'M' };
    private static readonly Regex RomanNumeralRegex = new Regex(
        @"^M{0,3}(CM|CD|D?C{0,3})(XC|XL|L?X{0,3})(IX|IV|V?I{0,3})$",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    /// <summary>True only for letters that can be Roman numerals: all-uppercase over {I,V,X,L,C,D,M}
    /// or all-lowercase over the same set, and the whole token parses as 1..3999.
    /// Mixed-case (e.g. "mD", "Ivan") is left to normal transliteration.</summary>
    public static bool IsRomanNumeralToken(string s)
    {
        // 15 is the length of the longest numeral the regex accepts: MMMDCCCLXXXVIII, which is
        // 3888.
        if (string.IsNullOrEmpty(s) || s.Length > 15) return false;
        bool allLower = true, allUpper = true;
        foreach (var ch in s)
        {
            if (!char.IsLetter(ch)) return false;
            // Any letter that is not upper case clears allUpper. So "Xi" ends up in neither group
            // and is rejected by the mixed-case check.
            if (char.IsUpper(ch)) allLower = false; else allUpper = false;
            if (!RomanChars.Contains(char.ToUpperInvariant(ch))) return false;
        }
        if (!allLower && !allUpper) return false;
        // "XIV" and "xiv" pass; "IIII" and "VX" do not. The regex would also match an empty
        // string, but the guard above rules that out.
        return RomanNumeralRegex.IsMatch(s.ToUpperInvariant());
    }

    private static string ReplaceSpecialWords(string input, bool toCyrillic = true, bool latin2026 = false)
    {
        // Null, empty and whitespace-only input is returned unchanged.
        if (string.IsNullOrWhiteSpace(input)) return input;

        if (toCyrillic)
        {
            var regex = latin2026 ? Special2026ToCyr.Value.Regex : SpecialToCyrRegex;
            var map = latin2026 ? Special2026ToCyr.Value.Map : SpecialWordMap.LatinToCyrillicSpecialMap;
            if (regex == null) return input;
            return regex.Replace(input, match =>
            {
                var word = match.Groups[1].Value;
                var suffix = match.Groups[2].Value;
                // IgnoreCase lets the regex match a casing the map may not hold. A failed lookup
                // leaves the whole match as it was.
                if (!map.TryGetValue(word, out var cyr)) return match.Value;
                if (cyr.EndsWith("ь") && !string.IsNullOrEmpty(suffix))
                    cyr = cyr.Substring(0, cyr.Length - 1);
                // The suffix stays Latin here. The word loop in ConvertNonWebsitePartCore converts
                // it afterwards, while the Cyrillic part passes through because LatinToCyrillicMap
                // has no Cyrillic keys.
                if (IsAllUpper(match.Value)) return cyr.ToUpperInvariant() + suffix.ToUpperInvariant();
                if (IsTitleCase(match.Value)) return char.ToUpperInvariant(cyr[0]) + cyr.Substring(1).ToLowerInvariant() + suffix.ToLowerInvariant();
                return cyr.ToLowerInvariant() + suffix.ToLowerInvariant();
            });
        }
        else
        {
            if (SpecialToLatinRegex == null) return input;
            return SpecialToLatinRegex.Replace(input, match =>
            {
                var word = match.Groups[1].Value;
                var suffix = match.Groups[2].Value;
                if (!CyrillicToLatinSpecialMap.TryGetValue(word, out var latin)) return match.Value;
                var latinFinal = IsAllUpper(match.Value) ? latin.ToUpperInvariant() :
                                IsTitleCase(match.Value) ? char.ToUpperInvariant(latin[0]) + latin.Substring(1).ToLowerInvariant() :
                                latin.ToLowerInvariant();
                // The latin2026 spelling is applied after casing, so it works on the already
                // re-cased word.
                if (latin2026) latinFinal = Latin2026.FromLatin1995(latinFinal);
                var suffixConv = string.IsNullOrEmpty(suffix) ? "" : ConvertToLatinWithCasingCore(suffix, latin2026);
                return latinFinal + suffixConv;
            });
        }
    }

    /// <summary>
    /// Any digit or apostrophe in the word makes this false; an empty string gives true.
    /// </summary>
    private static bool IsAllUpper(string word) => word.All(char.IsUpper);

    /// <summary>
    /// Converts patterns like:
    /// 29-may → 29 май
    /// 2025-yil → 2025 йил
    /// 4-iyun → 4 июн
    /// etc.
    /// Assumes input text is Latin-script Uzbek (i.e., day-month or year words in Latin).
    /// </summary>
    public static string FixDateHyphenToCyrillic(string input)
    {
        return FixDateHyphenToCyrillicCore(input, false);
    }

    internal static string FixDateHyphenToCyrillicCore(string input, bool latin2026)
    {
        if (string.IsNullOrWhiteSpace(input)) return input;

        // Build the match suffix class up front (latin2026 only affects the char set).
        string sfx = latin2026 ? Latin2026SuffixClass : "a-zA-Z";

        // Handle day-month → insert ь if needed
        string monthPattern =
            @"\b(\d{1,2})-(" +
            string.Join("|", SpecialWordMap.MonthMap.Keys) +
            @")([" + sfx + @"]*)\b";

        // A year cannot match here. \b(\d{1,2}) needs a word boundary before the digits, and there
        // is none inside "2025".
        input = Regex.Replace(input, monthPattern, match =>
        {
            string day = match.Groups[1].Value;
            string monthLatin = match.Groups[2].Value;
            string suffix = match.Groups[3].Value;

            // The match is lower-cased before lookup, so MonthMap keys are found only if they are
            // lower case.
            if (SpecialWordMap.MonthMap.TryGetValue(monthLatin.ToLowerInvariant(), out var cyr))
            {
                // "yil" is looked up as a MonthMap key in the year pass, which is why йил is in
                // this list. ь is added only when no suffix follows.
                bool addSoftSign = string.IsNullOrWhiteSpace(suffix) &&
                                   !(cyr.kiril == "март" || cyr.kiril == "май" || cyr.kiril == "йил" || cyr.kiril == "август");

                // The suffix is lower-cased but left in Latin for the word loop to convert.
                string result = cyr.kiril + (addSoftSign ? "ь" : "") + suffix.ToLowerInvariant();
                return $"{day} {result}";
            }

            return match.Value;
        }, RegexOptions.Compiled | RegexOptions.IgnoreCase);

        // Handle 2025-yil → 2025 йил
        string yearPattern =
            @"\b(\d{4})-(yil)([" + sfx + @"]*)\b";

        input = Regex.Replace(input, yearPattern, match =>
        {
            string year = match.Groups[1].Value;
            string suffix = match.Groups[3].Value;

            // Without a "yil" entry the match is left as it was, and the cleanup at the end
            // removes the hyphen.
            if (SpecialWordMap.MonthMap.TryGetValue("yil", out var cyr))
            {
                string result = cyr.kiril + suffix.ToLowerInvariant();
                return $"{year} {result}";
            }

            return match.Value;
        }, RegexOptions.Compiled | RegexOptions.IgnoreCase);
        // Handle standalone month name + suffix → insert ь if needed

        string standalonePattern =
            @"\b(" + string.Join("|", SpecialWordMap.MonthMap.Keys) +
            @")([" + sfx + @"]*)\b";

        // This pass runs last, so the hyphenated forms are already converted and their Cyrillic
        // output no longer fits the Latin keys.
        input = Regex.Replace(input, standalonePattern, match =>
        {
            string monthLatin = match.Groups[1].Value;
            string suffix = match.Groups[2].Value;

            if (SpecialWordMap.MonthMap.TryGetValue(monthLatin.ToLowerInvariant(), out var cyr))
            {
                // Date-insertion rule is context-free; skip month + ь for the
                // month-homograph set to avoid "май" → "майь" and the like.
                bool addSoftSign = string.IsNullOrWhiteSpace(suffix) &&
                                   !(cyr.kiril == "март" || cyr.kiril == "май" || cyr.kiril == "йил" || cyr.kiril == "август");

                return cyr.kiril + (addSoftSign ? "ь" : "") + suffix.ToLowerInvariant();
            }

            return match.Value;
        }, RegexOptions.Compiled | RegexOptions.IgnoreCase);
        
        // Cleanup for year forms no pass converted: "2025-y." becomes "2025 y." and "2025-yil"
        // becomes "2025 yil".
        input = Regex.Replace(input, @"(?<=\b\d{4})-y(?=[\.\,\)\:\;])", " y", RegexOptions.Compiled | RegexOptions.IgnoreCase);
        input = Regex.Replace(input, @"(?<=\b\d{4})-yil", " yil", RegexOptions.Compiled | RegexOptions.IgnoreCase);
        return input;
    }

    /// <summary>
    /// Converts patterns like:
    /// 29 май → 29-may
    /// 2025 йил → 2025-yil
    /// 4 июн → 4-iyun
    /// etc.
    /// Assumes input text is Cyrillic Uzbek (i.e., day-month or year words followed by suffix).
    /// </summary>
    private static string FixDateToLatinWithDash(string input)
    {
        if (string.IsNullOrWhiteSpace(input))
            return input;

        // match number + space + month/year (with optional 'ь' suffix)
        string pattern = @"\b(\d{1,4})\s+(йил|январ|феврал|март|апрел|май|июн|июл|август|сентябр|октябр|ноябр|декабр)(ь?)([а-яё]*)\b";

        input = Regex.Replace(input, pattern, match =>
        {
            string number = match.Groups[1].Value;
            string month = match.Groups[2].Value;
            string suffix = match.Groups[4].Value;

            if (month.Equals("йил", StringComparison.OrdinalIgnoreCase))
            {
                return $"{number}-yil{suffix}";
            }

            // Linear scan; the first entry whose kiril form matches wins.
            foreach (var kvp in SpecialWordMap.MonthMap)
            {
                if (kvp.Value.kiril.Equals(month, StringComparison.OrdinalIgnoreCase))
                {
                    return $"{number}-{kvp.Value.latinum}{suffix}";
                }
            }

            return match.Value;
        }, RegexOptions.Compiled | RegexOptions.IgnoreCase);
        // "2025 й." and "2025й." become "2025-y.". The next line does the same for a Latin y
        // between spaces: "2025 y ." gives "2025-y.".
        input = Regex.Replace(input, @"(?<=\b\d{4})\s*й(?=[\.\,\)\:\;])", "-y", RegexOptions.Compiled | RegexOptions.IgnoreCase);
        input = Regex.Replace(input, @"(?<=\b\d{4})\s+y\s*(?=[\.\,\)\:\;])", "-y", RegexOptions.Compiled | RegexOptions.IgnoreCase);

        return input;
    }

    private static bool IsTitleCase(string word) => word.Length > 1 && char.IsUpper(word[0]) && word.Substring(1).All(char.IsLower);
    /// <summary>
    /// Every apostrophe-like character becomes U+02BB, including ʼ, so the two can no longer be
    /// told apart afterwards. Curly and angle quotes become the ASCII double quote.
    /// </summary>
    public static string NormalizeText(string text)
    {
        if (string.IsNullOrEmpty(text)) return text;

        var sb = new System.Text.StringBuilder(text.Length);
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];

            // 1. Handle (O/G + special apostrophe) → keep letter + canonical ʻ
            if (i < text.Length - 1 &&
                (c == 'O' || c == 'o' || c == 'G' || c == 'g') &&
                IsApostrophe(text[i + 1]))
            {
                sb.Append(c);
                sb.Append('ʻ'); // canonical Uzbek Latin ʻ
                i++; // skip apostrophe
                continue;
            }

            // 2. Replace any stray quote/apostrophe-like char with canonical ʻ
            if (IsApostrophe(c) || c == '\u201B' /* ‛ */ || c == '\u2032' /* ′ */ ||
                c == '\u02B9' /* ʹ */ || c == '`' || c == '\u00B4' /* ´ */)
            {
                sb.Append('ʻ');
            }
            else
            {
                sb.Append(c);
            }
        }

        return sb.ToString()
                 .Replace("“", "\"")
                 .Replace("”", "\"")
                 .Replace("„", "\"")
                 .Replace("‟", "\"")
                 .Replace("«", "\"")
                 .Replace("»", "\"");
    }

    /// <summary>
    /// Converts only the text parts outside of URLs and email addresses.
    /// </summary>
    public static string ConvertNonWebsitePart(string text, bool isLatinToCyrillic)
    {
        return ConvertNonWebsitePartCore(text, isLatinToCyrillic, false);
    }

    internal static string ConvertNonWebsitePartCore(string text, bool isLatinToCyrillic, bool latin2026)
    {
        // Order matters here. Special words are replaced before the per-letter pass so whole-word
        // exceptions win. Dates are reshaped before words are split, so "29-may" is handled as one
        // pattern.
        text = ConvertQuotes(text, isLatinToCyrillic);
        text = ReplaceSpecialWords(text, isLatinToCyrillic, latin2026);

        if (isLatinToCyrillic)
            text = FixDateHyphenToCyrillicCore(text, latin2026);
        else
            text = FixDateToLatinWithDash(text);

        var sb = new System.Text.StringBuilder(text.Length);
        int i = 0;
        int len = text.Length;

        while (i < len)
        {
            // Only U+02BB joins a token. Other apostrophes end the word and are copied through one
            // at a time.
            if (char.IsLetterOrDigit(text[i]) || text[i] == 'ʻ')
            {
                int start = i;
                while (i < len && (char.IsLetterOrDigit(text[i]) || text[i] == 'ʻ')) i++;
                var word = text.Substring(start, i - start);

                if (SpecialTerms.Contains(word))
                {
                    sb.Append(word);
                }
                else if (isLatinToCyrillic)
                {
                    // A single capital followed by "." before another initial or a surname is a
                    // name initial, so the Roman-numeral check is skipped. "V. Karimov" gives
                    // "В.", while a lone "V" stays.
                    sb.Append(ConvertToCyrillicCore(word, latin2026, keepRomanNumeral: !IsInitialLetterContext(text, start, i)));
                }
                else
                {
                    // Abbreviations and single letters are converted letter by letter unless their
                    // neighbours are all caps. "ЯИМ" gives "YaIM" here, but "YAIM" through
                    // ConvertToLatinWithCasingCore.
                    if ((IsCyrillicAbbreviation(word) || word.Length == 1) && !IsAllCapsContext(text, start, i))
                        sb.Append(AbbreviationToLatin(word, latin2026));
                    else
                        sb.Append(ConvertToLatinWithCasingCore(word, latin2026));
                }
            }
            else
            {
                sb.Append(text[i]);
                i++;
            }
        }

        return sb.ToString();
    }

    private static bool IsInitialLetterContext(string text, int start, int end)
    {
        // Requires exactly one upper-case letter directly followed by "."; one space after the dot
        // is allowed.
        if (end - start != 1 || !char.IsUpper(text[start])) return false;
        if (end >= text.Length || text[end] != '.') return false;
        int after = end + 1;
        if (after < text.Length && text[after] == ' ') after++;
        if (IsInitialAt(text, after) || IsSurnameAt(text, after)) return true;
        // Second of two initials: the letter follows another initial and its dot.
        int p = start - 1;
        if (p >= 0 && text[p] == ' ') p--;
        // p < 1 means there is no room for a letter before the dot.
        if (p < 1 || text[p] != '.') return false;
        int s = p;
        while (s > 0 && IsSozBelgisi(text[s - 1])) s--;
        return IsInitialAt(text, s) && s + InitialLength(text, s) == p;
    }

    private static bool IsInitialAt(string text, int i)
    {
        int len = InitialLength(text, i);
        return len > 0 && i + len < text.Length && text[i + len] == '.';
    }

    /// <summary>Length of an upper-case initial at i: "A." is one letter;
    /// "Sh.", "Ch.", "Oʻ.", "Gʻ." and "Ya."/"Yo."/"Yu."/"Ye." are two.</summary>
    private static int InitialLength(string text, int i)
    {
        if (i >= text.Length || !char.IsUpper(text[i])) return 0;
        char lo = char.ToLowerInvariant(text[i]);
        if (i + 1 < text.Length)
        {
            char c = text[i + 1];
            // Sh./Ch., Oʻ./Gʻ. and Y + vowel are two-letter name initials.
            if ((c == 'h' && (lo == 's' || lo == 'c')) ||
                ((c == 'ʻ' || c == '\'' || c == '\u2018') && (lo == 'o' || lo == 'g')) ||
                (lo == 'y' && (c == 'a' || c == 'o' || c == 'u' || c == 'e')))
                return 2;
        }
        return 1;
    }

    /// <summary>A capitalized family name with a typical surname ending (-ov, -eva, -zoda...).</summary>
    private static readonly string[] SurnameEndings = { "ov", "ova", "ev", "eva", "zoda", "ovich", "ovna", "evich", "evna" };
    private static bool IsSurnameAt(string text, int i)
    {
        // Only the first letter may be upper case, so "KARIMOV" is rejected.
        if (i >= text.Length || !char.IsUpper(text[i])) return false;
        int j = i + 1;
        while (j < text.Length && IsSozBelgisi(text[j])) { if (char.IsUpper(text[j])) return false; j++; }
        // "Iov" has three letters and fails; "Karimov" passes with "ov".
        if (j - i < 4) return false; // surnames are longer than initial + ending
        string s = text.Substring(i, j - i);
        foreach (var ending in SurnameEndings)
            if (s.EndsWith(ending, StringComparison.Ordinal))
                return true;
        return false;
    }

    /// <summary>True when the "ts" at i is a stem-final "t" followed by a suffix
    /// starting with "s"/"sh", so it is not the letter ц.</summary>
    private static bool TsMorfemaChegarasimi(string text, int i, bool latin2026)
    {
        int nextStart = i + 2;
        // At the end of the text there is no suffix. A non-letter right after "ts" gives an empty
        // next, which matches none of the rules below.
        if (nextStart >= text.Length) return false;
        int nextEnd = nextStart;
        while (nextEnd < text.Length && char.IsLetter(text[nextEnd])) nextEnd++;
        string next = text.Substring(nextStart, nextEnd - nextStart).ToLowerInvariant();
        // In latin2026 mode the tail and stem are brought back to the 1995 spelling, because the
        // rules below are written in it.
        if (latin2026) next = Latin2026.ToLatin1995(next);
        // t + sh
        if (next.StartsWith("h", StringComparison.Ordinal)) return true;
        if (next.StartsWith("imon", StringComparison.Ordinal)) return true;   // -simon
        if (next.StartsWith("evar", StringComparison.Ordinal)) return true;   // -sevar
        if (next.StartsWith("ifat", StringComparison.Ordinal)) return true;   // -sifat
        if (next.StartsWith("ochar", StringComparison.Ordinal)) return true; // -sochar
        if (next == "oz" || next.StartsWith("ozlik", StringComparison.Ordinal) || next.StartsWith("ozla", StringComparison.Ordinal)) return true; // -soz
        if (next.StartsWith("iz", StringComparison.Ordinal))
            return !next.Substring(2).StartsWith("m", StringComparison.Ordinal); // -siz, but not -sizm
        // A bare verb ending after the s counts as a boundary only when the letters up to and
        // including the t form a stem in UzbekVerbStems.EndingInT.
        if (IsFelQoshimchasi(next))
        {
            int wordStart = i;
            while (wordStart > 0 && IsSozBelgisi(text[wordStart - 1])) wordStart--;
            string stem = text.Substring(wordStart, i - wordStart + 1).ToLowerInvariant();
            if (latin2026) stem = Latin2026.ToLatin1995(stem);
            return UzbekVerbStems.EndingInT.Contains(stem);
        }
        return false;
    }

    /// <summary>Arabic-origin stems such as "moʻjiz" keep a hard sign after ў (мўъжиз).</summary>
    private static readonly string[] HardSignAfterOStems =
        { "amiralmoʻmin", "loʻbat", "moʻjaz", "moʻjiz", "moʻtabar", "moʻtad", "moʻtazila", "moʻtariza" };

    private static string RestoreHardSignAfterO(string latinWord, string cyrillic, bool latin2026)
    {
        // The stems are written with U+02BB, so a word spelled with another apostrophe does not
        // match them.
        string low = latinWord.ToLowerInvariant();
        if (latin2026) low = Latin2026.ToLatin1995(low);
        bool protect = false;
        foreach (var stem in HardSignAfterOStems)
            if (low.StartsWith(stem, StringComparison.Ordinal)) { protect = true; break; }
        if (!protect) return cyrillic;
        // Only the first ў gets the sign, and none is added when ъ already follows it.
        int i = cyrillic.IndexOfAny(new[] { 'ў', 'Ў' });
        if (i < 0) return cyrillic;
        if (i + 1 < cyrillic.Length
            && (cyrillic[i + 1] == 'ъ' || cyrillic[i + 1] == 'Ъ')) return cyrillic;
        // The sign is upper case only when ў and its neighbour (the next letter, or the previous
        // one at the end) are upper case. "Moʻjiza" gives "Мўъжиза"; "MOʻJIZA" gives "МЎЪЖИЗА".
        bool up = char.IsUpper(cyrillic[i]) && ((i + 1 < cyrillic.Length) ? char.IsUpper(cyrillic[i + 1]) : (i > 0 && char.IsUpper(cyrillic[i - 1])));
        return cyrillic.Insert(i + 1, up ? "Ъ" : "ъ");
    }

    /// <summary>"obyekt/subyekt/syezd..." keep the Russian hard sign before е:
    /// the marked letter is replaced by 'ʼ', which becomes ъ.</summary>
    private static readonly (string Stem, int MarkLen)[] HardSignBeforeYeStems =
    {
        ("obyekt", 2), ("subyekt", 3), ("podyezd", 3), ("razyezd", 3),
        ("syezd", 1), ("adyektiv", 2), ("asyend", 2), ("asyent", 2),
        ("inyeksiya", 2), ("feldyeger", 4)
    };

    private static string MarkHardSignBeforeYe(string latinWord)
    {
        // Five is the length of the shortest stem, "syezd".
        if (latinWord.Length < 5) return latinWord;
        string low = latinWord.ToLowerInvariant();
        foreach (var (stem, markLen) in HardSignBeforeYeStems)
        {
            // The stem may sit anywhere in the word, and only the first stem in list order that
            // occurs is marked. Positions found in the lower-cased copy are applied to the
            // original.
            int pos = low.IndexOf(stem, StringComparison.Ordinal);
            if (pos >= 0)
            {
                var chars = latinWord.ToCharArray();
                // For "obyekt", MarkLen 2 replaces the y, giving "obʼekt".
                chars[pos + markLen] = 'ʼ';
                return new string(chars);
            }
        }
        return latinWord;
    }

    private static bool IsFelQoshimchasi(string tail)
    {
        switch (tail)
        {
            case "a": case "am": case "ak": case "in": case "ang": case "angiz":
            case "inlar": case "alar": case "angizlar":
                return true;
            default: return false;
        }
    }

    private static bool IsSozBelgisi(char c)
        => char.IsLetter(c) || c == 'ʻ' || c == '\u02BD' || c == 'ʼ' || c == '\u2018' || c == '\u2019' || c == '\'';




    public static string ConvertToCyrillic(string text) => ConvertToCyrillicCore(text, false);

    internal static string ConvertToCyrillicCore(string text, bool latin2026, bool keepRomanNumeral = true)
    {
        if (keepRomanNumeral && IsRomanNumeralToken(text)) return text; // Roman numerals stay as they are
        var original = text;
        // MarkHardSignBeforeYe turns "obyekt" into "obʼekt". HardSignCasing then makes the ʼ into
        // ъ, and afterYeChain keeps the following e as е, giving "объект". The unmarked word stays
        // in original for RestoreHardSignAfterO.
        text = MarkHardSignBeforeYe(text);
        var sb = new System.Text.StringBuilder(text.Length);
        int i = 0;
        while (i < text.Length)
        {
            // prev is read from the input, not from the output built so far.
            char prev = i > 0 ? text[i - 1] : '\0';
            bool isWordStart = i == 0 || !char.IsLetter(prev);

        if (i < text.Length - 2)
        {
            var combo3 = text.Substring(i, 3);
            // "Yoʻ" must be caught before the two-letter "Yo" check. Otherwise "yoʻl" would become
            // "ёл" instead of "йўл".
            if (IsApostrophe(combo3[2]) && combo3.StartsWith("Yo", StringComparison.OrdinalIgnoreCase))
            {
                sb.Append(MatchCasing(combo3, "йў"));
                i += 3;
                continue;
            }

            // An O followed by two apostrophes still gives a single ў.
            if (IsApostrophe(combo3[1]) && IsApostrophe(combo3[2]) && combo3.StartsWith("O", StringComparison.OrdinalIgnoreCase))
            {
                sb.Append(MatchCasing(combo3, "ў"));
                i += 3;
                continue;
            }
        }

        if (i < text.Length - 1)
        {
            var combo = text.Substring(i, 2);

            if (combo.Equals("Ch", StringComparison.OrdinalIgnoreCase))
            {
                sb.Append(MatchCasing(combo, "ч"));
                i += 2;
                continue;
            }

            if (combo.Equals("Sh", StringComparison.OrdinalIgnoreCase))
            {
                sb.Append(MatchCasing(combo, "ш"));
                i += 2;
                continue;
            }

            if (IsApostrophe(text[i + 1]))
            {
                if (combo.StartsWith("G", StringComparison.OrdinalIgnoreCase))
                {
                    sb.Append(MatchCasing(combo, "ғ"));
                    i += 2;
                    continue;
                }

                if (combo.StartsWith("O", StringComparison.OrdinalIgnoreCase))
                {
                    sb.Append(MatchCasing(combo, "ў"));
                    i += 2;
                    continue;
                }
            }
            if (combo.Equals("Ya", StringComparison.OrdinalIgnoreCase))
            {
                sb.Append(MatchCasing(combo, "я"));
                i += 2;
                continue;
            }

            if (combo.Equals("Ye", StringComparison.OrdinalIgnoreCase))
            {
                sb.Append(MatchCasing(combo, "е"));
                i += 2;
                continue;
            }

            if (combo.Equals("Yo", StringComparison.OrdinalIgnoreCase))
            {
                sb.Append(MatchCasing(combo, "ё"));
                i += 2;
                continue;
            }

            if (combo.Equals("Yu", StringComparison.OrdinalIgnoreCase))
            {
                sb.Append(MatchCasing(combo, "ю"));
                i += 2;
                continue;
            }

            // "ts" becomes ц unless it is a stem-final t followed by an s-suffix.
            if (!TsMorfemaChegarasimi(text, i, latin2026)
                && (combo.Equals("TS", StringComparison.OrdinalIgnoreCase) ||
                (combo.Equals("ts", StringComparison.OrdinalIgnoreCase) && !isWordStart)))
            {
                // Only the first letter decides casing: "TS" and "Ts" give "Ц", "tS" gives "ц".
                sb.Append(combo[0] == 'T' ? "Ц" : "ц");
                i += 2;
                continue;
            }
        }

        char c = text[i];
        string result = null;

        // An e right after a letter plus apostrophe is not a word start, even though the
        // apostrophe is not a letter. Without this, "obʼekt" would give "объэкт".
        bool afterYeChain = i >= 2 && IsApostrophe(prev) && char.IsLetter(text[i - 2]);
        if ((c == 'E' || c == 'e') && isWordStart && !afterYeChain)
        {
            result = c == 'E' ? "Э" : "э";
        }

        if (IsApostrophe(c))
        {
            // In Latin, an apostrophe between s and h only keeps them apart from the sh digraph.
            // Cyrillic сҳ needs no separator, so the apostrophe is dropped: "Isʼhoq" gives
            // "Исҳоқ". ConvertToLatinCore puts it back.
            if ((prev == 's' || prev == 'S') && i + 1 < text.Length && (text[i + 1] == 'h' || text[i + 1] == 'H'))
            {
                ++i;
                continue;
            }
        }

        if (result == null)
        {
            var charStr = c.ToString();

            // Standalone ’, ʻ and ʼ become a hard sign, cased by their neighbours.
            if (c == '’' || c == 'ʻ' || c == 'ʼ')
            {
                result = HardSignCasing(text, i);
            }
            else if (latin2026)
            {
                // latin2026 letters are tried before the standard map; a null falls through to it.
                result = MapLatin2026ToCyrillic(c);
            }

            // Only single letters are looked up here; the two-letter keys of the map were handled
            // above.
            if (result == null && LatinToCyrillicMap.TryGetValue(charStr, out var cyrLetter))
                result = cyrLetter;
        }

            sb.Append(result ?? c.ToString());
            i++;
        }

        return RestoreHardSignAfterO(original, sb.ToString(), latin2026);
    }

    private static string HardSignCasing(string text, int i)
    {
        char prev = i > 0 ? text[i - 1] : '\0';
        char next = i + 1 < text.Length ? text[i + 1] : '\0';
        // Ъ is used only when the previous letter is upper case and the next is upper case or not
        // a letter. "OBʼEKT" gives "ОБЪЕКТ"; "Obʼekt" gives "Объект".
        bool begins = char.IsUpper(prev)
                      && (!char.IsLetter(next) || char.IsUpper(next));
        return begins ? "Ъ" : "ъ";
    }

    private static string MatchCasing(string source, string target)
    {
        // Apostrophes are ignored, so "Oʻ" counts as all caps and gives "Ў". Likewise "Yoʻ" gives
        // "Йў" and "YOʻ" gives "ЙЎ".
        if (source.Where(c => !IsApostrophe(c)).All(char.IsUpper))
            return target.ToUpperInvariant();
        if (char.IsUpper(source[0]))
            return char.ToUpperInvariant(target[0]) + target.Substring(1);
        return target.ToLowerInvariant();
    }
    
    public static string ConvertToLatinWithCasing(string word) => ConvertToLatinWithCasingCore(word, false);

    internal static string ConvertToLatinWithCasingCore(string word, bool latin2026)
    {
        // ConvertToLatinCore writes digraphs title-cased and word-internal letters lower-cased, so
        // the word is re-cased afterwards: "ЧОЙ" gives "ChOY" and then "CHOY".
        var latin = ConvertToLatinCore(word, latin2026);

        // Check if the original word is all uppercase
        if (word.All(char.IsUpper))
            return latin.ToUpperInvariant();

        // Check if the first letter is uppercase and the rest are lowercase
        if (char.IsUpper(word[0]) && word.Skip(1).All(char.IsLower))
            return char.ToUpperInvariant(latin[0]) + latin.Substring(1).ToLowerInvariant();

        // Default: return as-is
        return latin;
    }

    public static string ConvertToLatin(string text) => ConvertToLatinCore(text, false);

    internal static string ConvertToLatinCore(string text, bool latin2026)
    {
        var sb = new System.Text.StringBuilder(text.Length);

        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            char prev = i > 0 ? text[i - 1] : '\0';
            bool afterVowel = prev != '\0' && IsVowelCyrillic(prev);
            bool isWordStart = i == 0 || !char.IsLetter(prev);

            // Soft sign: before е/э/и/о it becomes "y", otherwise it is dropped.
            if (c == 'ь' || c == 'Ь')
            {
                // "июнь" gives "iyun".
                char next = i + 1 < text.Length ? char.ToLowerInvariant(text[i + 1]) : '\0';
                if (next == 'е' || next == 'э' || next == 'и' || next == 'о')
                    sb.Append(c == 'Ь' ? 'Y' : 'y');
                continue;
            }

            // Hard sign after ў/ғ is dropped: their ʻ already separates
            if ((c == 'ъ' || c == 'Ъ') &&
                (prev == 'ў' || prev == 'Ў' || prev == 'ғ' || prev == 'Ғ'))
            {
                continue;
            }

            // The ъ is skipped, but the е still sees prev 'ъ' from the input, so "объект" gives
            // "obyekt".
            if ((c == 'ъ' || c == 'Ъ') 
                && i + 1 < text.Length && (text[i+1] == 'е'
                                           || text[i+1] == 'Е'))
            {
                continue;
            }

            // The eight latin2026 letters override the standard mapping, including ш and ч inside
            // words.
            if (latin2026)
            {
                char l26 = MapCyrillicToLatin2026(c);
                if (l26 != '\0') { sb.Append(l26); continue; }
            }
            
            // Puts back the separator that ConvertToCyrillicCore drops, so "Исҳоқ" gives "Isʼhoq".
            if ((c == 'ҳ' || c == 'Ҳ') && (prev == 'с' || prev == 'С'))
            {
                sb.Append('ʼ');          
            }

            string latin = c switch
            {
                'Я' => isWordStart ? "Ya" : "ya",
                'я' => "ya",
                'Ю' => isWordStart ? "Yu" : "yu",
                'ю' => "yu",
                'Ё' => isWordStart ? "Yo" : "yo",
                'ё' => "yo",
                'Е' => (isWordStart || afterVowel || prev == 'ъ' || prev == 'Ъ') ? "Ye" : "e",  // ye only after word-start, vowel, or separator
                'е' => (isWordStart || afterVowel || prev == 'ъ' || prev == 'Ъ') ? "ye" : "e",  // ye only after word-start, vowel, or separator
                'Э' => "E",
                'э' => "e",
                'Ы' => "I",
                'ы' => "i",
                'Щ' => latin2026 ? "Şç" : "Shch",
                'щ' => latin2026 ? "şç" : "shch",
                'Ц' => (isWordStart || !afterVowel && prev != 'ь' && prev != 'Ь') ? "S" : "ts",
                'ц' => (isWordStart || !afterVowel && prev != 'ь' && prev != 'Ь') ? "s" : "ts",
                
                'Ъ' or 'ъ' => "ʼ",
                'ʻ' => prev switch { 'O' or 'o' or 'G' or 'g' => "ʻ", _ => (latin2026 && char.IsLetter(prev) && i + 1 < text.Length && char.IsLetter(text[i + 1])) ? "ʼ" : "’" }, // ʻ stays only after o/g; otherwise ’, or ʼ between letters in 2026

                _ => null
            };

            if (latin != null)
                sb.Append(latin);
            else
                sb.Append(CyrillicToLatinMap.TryGetValue(c.ToString(), out var mapped) ? mapped : c);
        }

        return sb.ToString();
    }

    public static string ConvertTextWithExclusions(string text, bool isLatinToCyrillic, bool excludeUrls = true)
    {
        return ConvertTextWithExclusionsCore(text, isLatinToCyrillic, excludeUrls, false);
    }

    internal static string ConvertTextWithExclusionsCore(string text, bool isLatinToCyrillic, bool excludeUrls, bool latin2026)
    {
        var result = new System.Text.StringBuilder();

        int lastIndex = 0;

        if (excludeUrls)
        {
            // URL and email matches are copied verbatim; only the gaps between them are converted.
            // With excludeUrls off, the whole text goes through one call.
            foreach (Match match in UrlEmailRegex.Matches(text))
            {
                if (match.Index > lastIndex)
                {
                    // Text before this URL, convert it
                    string nonWebsite = text.Substring(lastIndex, match.Index - lastIndex);
                    result.Append(ConvertNonWebsitePartCore(nonWebsite, isLatinToCyrillic, latin2026));
                }

                // Append URL/email as-is
                result.Append(match.Value);

                lastIndex = match.Index + match.Length;
            }
        }

        // Append remaining text (convert)
        if (lastIndex < text.Length)
        {
            string remaining = text.Substring(lastIndex);
            result.Append(ConvertNonWebsitePartCore(remaining, isLatinToCyrillic, latin2026));
        }

        return result.ToString();
    }

    private static string MapLatin2026ToCyrillic(char c)
    {
        switch (c)
        {
            case 'Ş': return "Ш";
            case 'ş': return "ш";
            case 'Ç': return "Ч";
            case 'ç': return "ч";
            case 'Ö': return "Ў";
            case 'ö': return "ў";
            case 'Ğ': return "Ғ";
            case 'ğ': return "ғ";
            default: return null;
        }
    }

    private static char MapCyrillicToLatin2026(char c)
    {
        switch (c)
        {
            case 'Ш': return 'Ş';
            case 'ш': return 'ş';
            case 'Ч': return 'Ç';
            case 'ч': return 'ç';
            case 'Ў': return 'Ö';
            case 'ў': return 'ö';
            case 'Ғ': return 'Ğ';
            case 'ғ': return 'ğ';
            default: return '\0';
        }
    }


    private static string ConvertQuotes(string text, bool isLatinToCyrillic)
    {
        return TextFixer.FixQuotesFast(text, isLatinToCyrillic);
    }

    public static readonly HashSet<string> SpecialTerms = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "Google", "Microsoft", "Wikipedia", "Facebook", "Twitter", "Instagram", "Telegram",
        "Zoom", "Meets", "API"
    };

    public static readonly Regex UrlEmailRegex = new Regex(
        @"(?ix)(
        (?:https?|ftp)://[^\s]+|                     # full URLs like http:// or ftp://
        www\.[^\s]+|                                 # URLs starting with www.
        [A-Za-z0-9._%+\-]+@[A-Za-z0-9.\-]+\.[A-Za-z]{2,} |  # email addresses
        \b(?:[A-Za-z0-9\-]+\.)+(?:uz|com|org|net|edu|gov|info|io|ru|co|biz|me|tv|xyz)\b  # domain names
    )", RegexOptions.Compiled | RegexOptions.IgnoreCase);

    /// <summary>
    /// Upper-case Cyrillic abbreviations that are always converted
    /// letter by letter.
    /// </summary>
    internal static readonly HashSet<string> KnownCyrillicAbbreviations = new HashSet<string>(StringComparer.Ordinal)
    {
        "АЁҚШ", "ЁИ", "ЕИ", "ЯИМ", "ЯИТ"
    };

    /// <summary>A run of 2-6 uppercase Cyrillic letters that is an
    /// abbreviation: either a known one, or one with no vowel or with a
    /// single vowel at its start.</summary>
    internal static bool IsCyrillicAbbreviation(string word)
    {
        // Only upper-case letters in the Cyrillic block U+0400–U+04FF are accepted.
        if (string.IsNullOrEmpty(word) || word.Length < 2 || word.Length > 6) return false;
        foreach (char c in word)
            if (!char.IsUpper(c) || c < '\u0400' || c > '\u04FF') return false;
        if (KnownCyrillicAbbreviations.Contains(word)) return true;
        if (word.Length < 3) return false; // two-letter runs only when known
        int vowels = 0, firstVowel = -1;
        for (int i = 0; i < word.Length; i++)
        {
            char c = word[i];
            // Ў counts as a vowel here, although IsVowelCyrillic does not list it. "АҚШ" has one
            // vowel at the start and passes; "ҚАШ" does not.
            if (IsVowelCyrillic(c) || c == 'Ў') { vowels++; if (firstVowel < 0) firstVowel = i; }
        }
        return vowels == 0 || (vowels == 1 && firstVowel == 0);
    }

    private static string AbbreviationToLatin(string word, bool latin2026)
    {
        // Each letter is converted on its own.
        var sb = new System.Text.StringBuilder(word.Length * 2);
        foreach (char c in word) sb.Append(ConvertToLatinCore(c.ToString(), latin2026));
        return sb.ToString();
    }

    /// <summary>True when the nearest words on the same line (single letters
    /// skipped) are all upper-case, i.e. the word sits in all-caps text.</summary>
    internal static bool IsAllCapsContext(string text, int start, int end)
    {
        bool anyBesides = false;
        // Looks at the nearest word of two or more letters on each side, within the same line. Any
        // lower-case letter in one of them gives false.
        for (int dir = -1; dir <= 1; dir += 2)
        {
            // Skip punctuation/whitespace in both directions
            int k = dir < 0 ? start - 1 : end;
            while (k >= 0 && k < text.Length)
            {
                char ch = text[k];
                if (ch == '\r' || ch == '\n' || ch == '\v' || ch == '\u2028' || ch == '\u2029') break;
                if (!char.IsLetter(ch)) { k += dir; continue; }
                int a = k, b = k;
                while (a - 1 >= 0 && char.IsLetter(text[a - 1])) a--;
                while (b + 1 < text.Length && char.IsLetter(text[b + 1])) b++;
                if (b - a + 1 < 2) { k = dir < 0 ? a - 1 : b + 1; continue; } // single letters are skipped
                for (int i = a; i <= b; i++) if (char.IsLower(text[i])) return false;
                anyBesides = true;
                break;
            }
        }
        // With no such neighbour the result is false, so a lone abbreviation is converted letter
        // by letter.
        return anyBesides;
    }

    private static bool IsVowelCyrillic(char c)
    {
        c = char.ToLowerInvariant(c);
        switch (c)
        {
            case 'а': case 'е': case 'и': case 'о': case 'у':
            case 'ы': case 'э': case 'ю': case 'я': case 'ё':
                return true;
            default:
                return false;
        }
    }

    public static bool IsApostrophe(char c)
    {
        return c == '\'' || c == '‘' || c == '’' || c == 'ʻ' || c == 'ʼ' || c == '\u02BD';
    }
}
