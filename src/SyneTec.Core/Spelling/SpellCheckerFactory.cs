using WeCantSpell.Hunspell;

namespace SyneTec.Core.Spelling;

public enum SpellCheckerStatus
{
    Ok,
    DictionariesNotFound,
    LoadFailed,
}
