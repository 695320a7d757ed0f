namespace SyneTec.Core.Spelling;

/// <summary>
/// 1995 alphabet vs 2026 alphabet.
/// </summary>
public enum LatinSpellingMode
{
    /// <summary>
    /// Latin1995 has value zero, so it is the enum's default.
    /// </summary>
    Latin1995,
    Latin2026,
    Auto,
}
