using System.IO;
using SyneTec.Core.Spelling;

namespace SyneTec.Core.Dictionaries
{
    /// <summary>
    /// Lug'at manbai: imlo tekshirgich uchun alifbo bo'yicha <c>.aff</c> va <c>.dic</c> oqimlarini beradi
    /// (paket, xom fayllar va boshqalar).
    /// </summary>
    public interface IDictionarySource
    {
        /// <summary>
        /// Manbadagi lug'at versiyasi (masalan "uz-UZ v2026.07.12"); yo'q bo'lsa — <c>null</c>.
        /// </summary>
        string Version { get; }

        /// <summary>
        /// <paramref name="script"/> alifbosi uchun aff va dic bera oladimi.
        /// </summary>
        bool Has(ScriptType script);

        /// <summary>
        /// <c>.aff</c> (morfologiya qoidalari) oqimi.
        /// </summary>
        Stream OpenAff(ScriptType script);

        /// <summary>
        /// <c>.dic</c> (lug'at so'zlari) oqimi.
        /// </summary>
        Stream OpenDic(ScriptType script);

        /// <summary>Tashxis uchun manbaning qisqacha tavsifi.</summary>
        string Describe();
    }
}
