/*
 * Answers spelling queries against the user's own words, held as two optional WordList objects,
 * one per script, supplied through the internal constructor. Check and Suggest choose the list by
 * script. A null list or any other script gives false or an empty sequence. Empty has both lists
 * null and a count of zero.
 */
using System.Collections.Generic;
using System.Linq;
using WeCantSpell.Hunspell;

namespace SyneTec.Core.Spelling
{
    /// <summary>
    /// The user's words as an in-memory overlay, one <see cref="WordList"/> per script.
    /// A missing list accepts nothing and suggests nothing.
    /// </summary>
    public sealed class UserDictionary
    {
        /// <summary>
        /// Shared instance that accepts no word and suggests nothing.
        /// </summary>
        public static readonly UserDictionary Empty = new UserDictionary(null, null, 0);

        private readonly WordList _latin;
        private readonly WordList _cyrillic;

        /// <summary>Word count the overlay was built from.</summary>
        public int WordCount { get; }

        internal UserDictionary(WordList latin, WordList cyrillic, int wordCount)
        {
            _latin = latin;
            _cyrillic = cyrillic;
            // Stored as given; it is not derived from the lists.
            WordCount = wordCount;
        }

        public bool Check(string word, ScriptType script)
        {
            // An empty or null word is rejected before any list is consulted; Suggest has no such
            // guard.
            if (string.IsNullOrEmpty(word)) return false;
            switch (script)
            {
                case ScriptType.Latin:
                    return _latin != null && _latin.Check(word);
                case ScriptType.Cyrillic:
                    return _cyrillic != null && _cyrillic.Check(word);
                default:
                    return false;
            }
        }

        public IEnumerable<string> Suggest(string word, ScriptType script)
        {
            switch (script)
            {
                case ScriptType.Latin:
                    // A missing list yields an empty sequence rather than null, so callers can
                    // enumerate the result directly.
                    return _latin?.Suggest(word) ?? Enumerable.Empty<string>();
                case ScriptType.Cyrillic:
                    return _cyrillic?.Suggest(word) ?? Enumerable.Empty<string>();
                default:
                    return Enumerable.Empty<string>();
            }
        }
    }
}
