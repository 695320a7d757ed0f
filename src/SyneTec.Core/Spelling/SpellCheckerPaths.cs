using System;

namespace SyneTec.Core.Spelling
{
    /// <summary>
    /// The four Hunspell dictionary files that back the checker: an affix (.aff) and a word
    /// (.dic) file for each writing script, Latin and Cyrillic.
    /// </summary>
    public sealed class SpellCheckerPaths
    {
        public string LatinAff { get; }
        public string LatinDic { get; }
        public string CyrillicAff { get; }
        public string CyrillicDic { get; }

        public SpellCheckerPaths(string latinAff, string latinDic, string cyrillicAff, string cyrillicDic)
        {
            // Each path is required: a null argument throws here, so the properties are never null
            // afterwards. Empty strings pass through unchecked.
            LatinAff = latinAff ?? throw new ArgumentNullException(nameof(latinAff));
            LatinDic = latinDic ?? throw new ArgumentNullException(nameof(latinDic));
            CyrillicAff = cyrillicAff ?? throw new ArgumentNullException(nameof(cyrillicAff));
            CyrillicDic = cyrillicDic ?? throw new ArgumentNullException(nameof(cyrillicDic));
        }
    }
}
