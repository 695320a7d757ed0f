using System;
using System.IO;
using System.Linq;
using System.Text;
using SyneTec.Core.Dictionaries;
using WeCantSpell.Hunspell;

namespace SyneTec.Core.Spelling;

/// <summary>
/// Ok always comes with a word list; both failures come with null.
/// </summary>
public enum SpellCheckerStatus
{
    Ok,
    DictionariesNotFound,
    LoadFailed,
}

/// <summary>
/// Loads the Hunspell word lists from a dictionary source, and the user's words over them.
/// </summary>
public static class SpellCheckerFactory
{
    /// <summary>The script's word list from <paramref name="source"/>; null when it is missing or fails to load.</summary>
    public static WordList Create(IDictionarySource source, ScriptType script, out SpellCheckerStatus status)
    {
        // A null source counts as missing dictionaries, not as a load failure.
        if (source == null || !source.Has(script))
        {
            status = SpellCheckerStatus.DictionariesNotFound;
            return null;
        }
        // Any exception while opening or parsing either stream gives LoadFailed and null; both
        // streams are still disposed.
        try
        {
            using (Stream dic = source.OpenDic(script))
            using (Stream aff = source.OpenAff(script))
            {
                var words = WordList.CreateFromStreams(dic, aff);
                status = SpellCheckerStatus.Ok;
                return words;
            }
        }
        catch (Exception)
        {
            status = SpellCheckerStatus.LoadFailed;
            return null;
        }
    }

    /// <summary>
    /// The user's words of both scripts, each with the affix flags of its stem, read with the
    /// script's .aff from <paramref name="source"/>; plain words where the source lacks the script.
    /// </summary>
    public static UserDictionary CreateUserDictionary(IUserWordStore store, IDictionarySource source)
    {
        // count totals the stored words of both scripts, whether or not the source has that
        // script.
        int count = 0;
        WordList latin = CreateUserWords(store, source, ScriptType.Latin, ref count);
        WordList cyrillic = CreateUserWords(store, source, ScriptType.Cyrillic, ref count);
        return new UserDictionary(latin, cyrillic, count);
    }

    private static WordList CreateUserWords(IUserWordStore store, IDictionarySource source, ScriptType script, ref int count)
    {
        var words = store.Load(script).ToList();
        count += words.Count;
        // No stored words gives null, not an empty list.
        if (words.Count == 0) return null;
        // Without the script's .aff the words are kept bare, with no affix flags.
        if (source == null || !source.Has(script)) return WordList.CreateFromWords(words);

        // Hunspell .dic layout: entry count, then one word/flags per line. E.g. two words give
        // "2\nkitob/<flags>\nuy/<flags>\n".
        var dic = new StringBuilder().Append(words.Count).Append('\n');
        foreach (var word in words)
            dic.Append(word).Append('/').Append(UzbekAffixFlags.For(word, script)).Append('\n');

        // Unlike Create, a failure here is not caught and reaches the caller.
        using (Stream dicStream = new MemoryStream(Encoding.UTF8.GetBytes(dic.ToString())))
        using (Stream aff = source.OpenAff(script))
            return WordList.CreateFromStreams(dicStream, aff);
    }
}
