/*
 * Lists three scripts: Cyrillic, Latin and the Latin2026 alphabet.
 */
namespace SyneTec.Core.Transliteration;

public enum UzScript
{
    Cyrillic,
    Latin,
    Latin2026,
}
