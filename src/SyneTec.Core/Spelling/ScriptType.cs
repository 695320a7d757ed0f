namespace SyneTec.Core.Spelling;

/// <summary>Script classification of a word under check.</summary>
public enum ScriptType
{
    Unknown,
    Latin,
    Cyrillic,
    /// <summary>
    /// Only Latin and Cyrillic get user word lists; Mixed and Unknown never do.
    /// </summary>
    Mixed,
}
