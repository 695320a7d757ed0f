using System;

namespace SyneTec.Core.Spelling
{
    /// <summary>
    /// The affix flag set a stem takes, chosen by the stem's final letter:
    /// Q-final, K-final, O/U-final, other vowel-final, or anything else.
    /// </summary>
    public static class UzbekAffixFlags
    {
        /// <summary>
        /// The five sets differ only in their second letter; the other letters are shared by every
        /// stem.
        /// </summary>
        public const string QFinal = "ADVIJKLMQS";
        public const string KFinal = "AEVIJKLMQS";
        public const string OuFinal = "AFVIJKLMQS";
        /// <summary>Stems that end in a vowel other than o/u.</summary>
        public const string VowelFinal = "ACVIJKLMQS";
        /// <summary>Stems that end in any other letter.</summary>
        public const string ConsonantFinal = "ABVIJKLMQS";

        /// <summary>Picks the flag set for the word in the given script; null for any other script.</summary>
        public static string For(string word, ScriptType script)
        {
            switch (script)
            {
                case ScriptType.Latin: return ForLatin(word);
                case ScriptType.Cyrillic: return ForCyrillic(word);
                default: return null;
            }
        }

        public static string ForLatin(string word)
        {
            if (string.IsNullOrWhiteSpace(word)) return null;
            int i = word.Length - 1;
            while (i >= 0 && !char.IsLetter(word[i])) i--;
            // Trailing non-letters are skipped first: "kitob!" is classed by 'b'; a word without
            // letters gives null.
            if (i < 0) return null;
            switch (char.ToLowerInvariant(word[i]))
            {
                case 'q': return QFinal;
                case 'k': return KFinal;
                case 'o':
                case 'u': return OuFinal;
                case 'a':
                case 'e':
                case 'i': return VowelFinal;
                default: return ConsonantFinal; // consonant, apostrophe (oʻ/gʻ) and anything else
            }
        }

        public static string ForCyrillic(string word)
        {
            if (string.IsNullOrWhiteSpace(word)) return null;
            int i = word.Length - 1;
            while (i >= 0 && !char.IsLetter(word[i])) i--;
            if (i < 0) return null;
            switch (char.ToLowerInvariant(word[i]))
            {
                case 'қ': return QFinal;
                case 'к': return KFinal;
                // ё, ю and ў share the o/u set; э and я take the vowel set.
                case 'о':
                case 'у':
                case 'ё':
                case 'ю':
                case 'ў': return OuFinal;
                case 'а':
                case 'е':
                case 'и':
                case 'э':
                case 'я': return VowelFinal;
                default: return ConsonantFinal;
            }
        }
    }
}
