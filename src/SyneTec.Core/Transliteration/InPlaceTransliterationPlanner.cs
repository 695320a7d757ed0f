/*
 * Plans in-place replacements for a text that may contain nested field marks. Plan scans the text
 * once and uses a stack of open fields to skip characters in a field's code part, which runs from
 * its begin mark to its separator. It splits the remaining characters into stretches that end at
 * separators, field marks or the end of the text. PlanStretch converts each stretch one character
 * per run through TransliterationPlanner.PlanParagraph and adds an Edit for each
 * whitespace-delimited group whose text changed. Edits are added in ascending Start order, never
 * overlap, and use offsets into the original text.
 */
using System;
using System.Collections.Generic;

namespace SyneTec.Core.Transliteration
{
    public static class InPlaceTransliterationPlanner
    {
        /// <summary>
        /// Replaces Length characters at Start with NewText; CharTexts holds the converted text of
        /// each original character in the span, so it has Length entries and joining them gives
        /// NewText.
        /// </summary>
        public sealed class Edit
        {
            public int Start { get; }

            public int Length { get; }

            public string NewText { get; }

            public IReadOnlyList<string> CharTexts { get; }

            internal Edit(int start, int length, string newText, string[] charTexts)
            {
                Start = start;
                Length = length;
                NewText = newText;
                CharTexts = charTexts;
            }
        }

        private const char FieldBegin = '\u0013';
        private const char FieldSeparator = '\u0014';
        private const char FieldEnd = '\u0015';

        public static List<Edit> Plan(string text, Func<string, string> convert)
        {
            if (convert == null)
                throw new ArgumentNullException(nameof(convert));

            var edits = new List<Edit>();
            if (string.IsNullOrEmpty(text))
                return edits;

            // One entry per open field: true while that field is still in its code part, false
            // once its separator is seen; a separator or end mark with no open field is ignored.
            var fieldCodeStack = new List<bool>();
            int stretchStart = -1;

            // The loop runs one index past the end so that index counts as a non-letter and
            // flushes a stretch still open at the end of the text.
            for (int i = 0; i <= text.Length; i++)
            {
                bool letter = false;
                if (i < text.Length)
                {
                    char c = text[i];
                    if (c == FieldBegin)
                        fieldCodeStack.Add(true);
                    else if (c == FieldSeparator)
                    {
                        if (fieldCodeStack.Count > 0)
                            fieldCodeStack[fieldCodeStack.Count - 1] = false;
                    }
                    else if (c == FieldEnd)
                    {
                        if (fieldCodeStack.Count > 0)
                            fieldCodeStack.RemoveAt(fieldCodeStack.Count - 1);
                    }
                    else
                        letter = !IsSeparator(c) && !fieldCodeStack.Contains(true);
                }

                // A character joins a stretch only when it is not a separator and no enclosing
                // field is in its code part; field marks never join one. For "ab", field begin,
                // "X", field separator, "cd", field end, the stretches are "ab" and "cd", and X is
                // skipped.
                if (letter)
                {
                    if (stretchStart < 0)
                        stretchStart = i;
                }
                else if (stretchStart >= 0)
                {
                    PlanStretch(text, stretchStart, i - stretchStart, convert, edits);
                    stretchStart = -1;
                }
            }

            return edits;
        }

        /// <summary>
        /// Carriage return, line feed, bell and every other control character end a stretch, but
        /// tab, vertical tab and form feed are kept inside it.
        /// </summary>
        private static bool IsSeparator(char c)
        {
            return c == '\r' || c == '\n' || c == '\a' ||
                   (char.IsControl(c) && c != '\t' && c != '\v' && c != '\f');
        }

        private static void PlanStretch(string text, int start, int length,
            Func<string, string> convert, List<Edit> edits)
        {
            string original = text.Substring(start, length);
            // A whitespace-only stretch gets no edits and is not passed to the converter at all.
            if (string.IsNullOrWhiteSpace(original))
                return;

            // Making every character its own run means the converted paragraph comes back split
            // per original character, which is what CharTexts records.
            var runs = new string[length];
            for (int i = 0; i < length; i++)
                runs[i] = original[i].ToString();

            var converted = TransliterationPlanner.PlanParagraph(runs, convert);

            // A group is either one whitespace character or a maximal run of non-whitespace
            // characters, so "ab c" gives groups covering offsets 0 to 2, 2 to 3 and 3 to 4; only
            // groups with at least one changed character become edits.
            int groupStart = 0;
            while (groupStart < length)
            {
                int groupEnd = groupStart + 1;
                if (!char.IsWhiteSpace(original[groupStart]))
                {
                    while (groupEnd < length && !char.IsWhiteSpace(original[groupEnd]))
                        groupEnd++;
                }

                bool changed = false;
                var sb = new System.Text.StringBuilder();
                for (int i = groupStart; i < groupEnd; i++)
                {
                    sb.Append(converted[i]);
                    if (!string.Equals(converted[i], runs[i], StringComparison.Ordinal))
                        changed = true;
                }

                if (changed)
                {
                    var chars = new string[groupEnd - groupStart];
                    Array.Copy(converted, groupStart, chars, 0, groupEnd - groupStart);
                    // The stretch offset plus the group offset maps the edit back to a position in
                    // the full text.
                    edits.Add(new Edit(start + groupStart, groupEnd - groupStart, sb.ToString(), chars));
                }

                groupStart = groupEnd;
            }
        }
    }
}
