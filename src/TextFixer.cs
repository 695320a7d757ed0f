using System;
using System.Text;

/// <summary>
/// High-performance quote fixer.
/// - Uses StringBuilder for speed
/// - Handles ", ”, “, « and »
/// - Always prefers double quotes (english)
/// - Fast path if no quotes present
/// </summary>
public static class TextFixer
{
    /// <summary>
    /// Replaces « with “, » with ” and each ASCII " with “ or ” by its neighbours; other
    /// characters, existing curly quotes included, are copied as they are.
    /// </summary>
    public static string FixQuotesFast(string text, bool isLatinToCyrillic)
    {
        if (string.IsNullOrEmpty(text))
            return text;

        var sb = new StringBuilder(text.Length);

        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];

            // Russian / Cyrillic
            if (c == '«') { sb.Append('“'); continue; }
            if (c == '»') { sb.Append('”'); continue; }

            // ASCII double quote
            if (c == '\"')
            {
                // Neighbours come from the input, so an earlier replacement does not affect the
                // next decision.
                char? prev = i > 0 ? text[i - 1] : null;
                char? next = i + 1 < text.Length ? text[i + 1] : null;
                sb.Append(IsOpeningQuote(prev, next) ? '“' : '”');
                continue;
            }

            sb.Append(c);
        }

        return sb.ToString();
    }

    private static readonly char[] DoubleQuotes = new char[]
    {
        '"', '“', '”', '„', '‟', '«', '»'
    };

    public static string NormalizeDoubleQuotes(string text)
    {
        // Returns the input instance when it holds no double quote of any kind.
        if (string.IsNullOrEmpty(text) || text.IndexOfAny(DoubleQuotes) < 0)
            return text;

        char[] arr = text.ToCharArray();

        for (int i = 0; i < arr.Length; i++)
        {
            if (Array.IndexOf(DoubleQuotes, arr[i]) >= 0)
                arr[i] = '"';
        }

        // Every kind is first made ASCII and then re-paired: «Salom» and „Salom“ both become
        // “Salom”.
        return FixQuotesFast(new string(arr), false);
    }

    /// <summary>
    /// Decides if a double quote is an opening or closing quote.
    /// Works for double quotes (").
    /// </summary>
    private static bool IsOpeningQuote(char? prev, char? next)
    {
        // No position to open
        if (next is null || char.IsWhiteSpace(next.Value)) return false;

        // Open if start of text/string or after whitespace/opening-like punctuation.
        if (prev is null || char.IsWhiteSpace(prev.Value) || IsOpeningContext(prev.Value)) return true;

        // When quote touches a word it is usually closing, except cases like word"phrase".
        return !IsWord(prev) && IsWord(next);
    }

    /// <summary>
    /// A quote after these opens when followed by a non-space, e.g. —"Ha" gives —“Ha”.
    /// </summary>
    private static bool IsOpeningContext(char ch) => ch is '(' or '-' or '/' or '<' or '[' or '{' or '–' or '—';

    /// <summary>
    /// Apostrophes and hyphens do not count here, unlike IsWordCharacter.
    /// </summary>
    private static bool IsWord(char? ch) => ch.HasValue && char.IsLetterOrDigit(ch.Value);
    
    /// <summary>
    /// Check if character is a word character.
    /// </summary>
    private static bool IsWordCharacter(char ch)
    {
        // Apostrophes and hyphens count as word characters, so words containing them are taken
        // whole.
        return char.IsLetterOrDigit(ch) || uText.IsApostrophe(ch) || ch == '-';
    }
    
    /// <summary>
    /// Get the previous word before the given position in paragraph text.
    /// relPos is the relative position (from start of paragraph).
    /// </summary>
    public static string GetPreviousWordInText(string paraText, int relPos)
    {
        if (string.IsNullOrEmpty(paraText)) return "";
        // relPos is an exclusive end, so relPos equal to the length reads the last word.
        if (relPos <= 0 || relPos > paraText.Length) return "";
        
        // Find end of previous word (skip whitespace backwards)
        int end = relPos - 1;
        while (end >= 0)
        {
            char ch = paraText[end];
            // Stop at paragraph boundary
            if (ch == '\r' || ch == '\n') return "";
            if (!char.IsWhiteSpace(ch)) break;
            end--;
        }
        
        if (end < 0) return "";
        
        // Find start of previous word
        int wordEnd = end + 1;  // Exclusive end
        int wordStart = end;
        // The character at end is taken whatever it is; only those before it must be word
        // characters, so "salom, " at position 7 gives "salom,".
        while (wordStart > 0 && IsWordCharacter(paraText[wordStart - 1]))
        {
            wordStart--;
        }
        
        if (wordEnd <= wordStart) return "";
        
        return paraText.Substring(wordStart, wordEnd - wordStart);
    }
    
    /// <summary>
    /// Get the next word after the given position in paragraph text.
    /// relPos is the relative position (from start of paragraph).
    /// </summary>
    public static string GetNextWordInText(string paraText, int relPos)
    {
        if (string.IsNullOrEmpty(paraText)) return "";
        // relPos must point inside the text; the character at relPos is the first one examined.
        if (relPos < 0 || relPos >= paraText.Length) return "";
        
        // Find start of next word (skip whitespace)
        int start = relPos;
        while (start < paraText.Length)
        {
            char ch = paraText[start];
            // Stop at paragraph boundary
            if (ch == '\r' || ch == '\n') return "";
            if (!char.IsWhiteSpace(ch)) break;
            start++;
        }
        
        if (start >= paraText.Length) return "";
        
        // Find end of next word
        int wordStart = start;
        int end = start;
        // The first non-space character must be a word character, otherwise the result is "":
        // "(kitob" gives "".
        while (end < paraText.Length && IsWordCharacter(paraText[end]))
        {
            end++;
        }
        
        if (end <= wordStart) return "";
        
        return paraText.Substring(wordStart, end - wordStart);
    }

    /// <summary>
    /// Проверяет слово на наличие контекстных ошибок.
    /// Возвращает true, если найдена контекстная ошибка, и данные о том, нужно ли помечать.
    /// </summary>
    /// <param name="word">Текущее слово для проверки</param>
    /// <param name="nextWord">Следующее слово в контексте (для определения контекста)</param>
    /// <param name="shouldMark">Возвращает true, если слово нужно пометить как ошибку</param>
    /// <returns>True, если найдена контекстная ошибка</returns>
    public static bool CheckContextDependentWord(string word, string nextWord, out bool shouldMark)
    {
        shouldMark = false;
        
        // Matching is done on the uText.NormalizeText output, case-insensitively.
        string wordNormalized = uText.NormalizeText(word);
        string nextWordNormalized = string.IsNullOrEmpty(nextWord) ? "" : uText.NormalizeText(nextWord);
        
        // Проверяем варианты "қатъи/qatʻi" (без y на конце)
        bool isKatyi = wordNormalized.Equals("qatʻi", StringComparison.OrdinalIgnoreCase) || 
                       wordNormalized.Equals("қатъи", StringComparison.OrdinalIgnoreCase);
        
        // Проверяем варианты "қатъий/qatʻiy" (с y на конце)
        bool isKatyiy = wordNormalized.Equals("qatʻiy", StringComparison.OrdinalIgnoreCase) || 
                        wordNormalized.Equals("қатъий", StringComparison.OrdinalIgnoreCase);
        
        // A true result only means the word is one of the pair and a next word exists; shouldMark
        // says whether it is wrong.
        if (!isKatyi && !isKatyiy)
            return false;
        
        // Если нет следующего слова, не можем определить контекст
        if (string.IsNullOrEmpty(nextWord))
            return false;
        
        // Проверяем следующее слово (case-insensitive)
        bool nextIsNazar = nextWordNormalized.Equals("nazar", StringComparison.OrdinalIgnoreCase) || 
                           nextWordNormalized.Equals("назар", StringComparison.OrdinalIgnoreCase);
        
        // Логика определения:
        // - "қатъи назар" / "qatʻi nazar" → без y (qatʻi)
        // - в остальных случаях → с y (qatʻiy)
        if (isKatyi)
        {
            // "qatʻi" или "қатъи" - правильно только перед "назар"
            // Если не перед "назар" → ошибка, нужно "қатъий"/"qatʻiy"
            shouldMark = !nextIsNazar;
        }
        else if (isKatyiy)
        {
            // "qatʻiy" или "қатъий"
            // Если перед "назар" → ошибка, нужно "қатъи"/"qatʻi"
            // Если не перед "назар" → правильно, не помечаем
            shouldMark = nextIsNazar;
        }
        
        return true; // Контекстная ошибка найдена
    }
    
    /// <summary>
    /// Возвращает исправленный вариант слова для контекстных ошибок.
    /// </summary>
    public static string GetContextSuggestion(string word, string nextWord)
    {
        if (string.IsNullOrEmpty(word))
            return null;
        
        // Сначала проверяем, нужно ли помечать это слово
        bool shouldMark;
        // Null unless the word is flagged, so null means no suggestion.
        if (!CheckContextDependentWord(word, nextWord, out shouldMark) || !shouldMark)
            return null;
        
        // Works on the raw last character, not the normalized form: "Qatʻiy" before "nazar" gives
        // "Qatʻi", and "қатъи" before "қарор" gives "қатъий".
        char lastChar = word[word.Length - 1];
        bool hasY = lastChar == 'y' || lastChar == 'Y' || lastChar=='й' || lastChar=='Й';
        
        if (hasY)
        {
            // Убираем последний символ ('y', 'Y', 'й' или 'Й')
            return word.Substring(0, word.Length - 1);
        }
        else
        {
            // Добавляем 'y' или 'Y' в конец, с учетом регистра
            bool isCyrillic = lastChar >= 0x0400 && lastChar <= 0x04FF;
            bool wasUpperCase = char.IsUpper(lastChar);
            char yChar;
            if (isCyrillic)
                yChar = wasUpperCase ? 'Й' : 'й';
            else
                yChar = wasUpperCase ? 'Y' : 'y';
            return word + yChar;
        }
    }
}
