using System.Collections.Generic;

namespace SyneTec.Core.Spelling;

/// <summary>
/// User dictionary + exclusion list, per script.
/// </summary>
public interface IUserWordStore
{
    /// <summary>
    /// SpellCheckerFactory reads this once per script and writes each word unchanged into a list.
    /// </summary>
    IEnumerable<string> Load(ScriptType script);

    IEnumerable<string> LoadExclusions(ScriptType script);

    void Add(string word, ScriptType script);

    void Remove(string word, ScriptType script);
}
