namespace SyneTec.Core.Documents
{
    /// <summary>
    /// Shablon faylini tekshirishda topilgan muammo turi.
    /// </summary>
    public enum TemplateProblem
    {
        /// <summary>Hech qanday muammo yo'q.</summary>
        None = 0,
        /// <summary>Bo'sh fayl.</summary>
        Empty,
        /// <summary>Fayl juda katta.</summary>
        TooLarge,
        /// <summary>Word hujjati emas.</summary>
        NotWord,
        /// <summary>Fayl buzilgan.</summary>
        Corrupt,
        /// <summary>Makroslar bor.</summary>
        Macros,
        /// <summary>ActiveX boshqaruv elementlari bor.</summary>
        ActiveX,
        /// <summary>O'rnatilgan OLE obyektlari bor.</summary>
        OleObject,
        /// <summary>Taqiqlangan fayl turi bor.</summary>
        ForbiddenFile,
        /// <summary>Tashqi shablonga havola.</summary>
        ExternalTemplate,
        /// <summary>Tashqi kontentga havola.</summary>
        ExternalContent,
        /// <summary>Tarmoq yo'li.</summary>
        NetworkPath,
        /// <summary>Noto'g'ri havola.</summary>
        BadLink,
    }
}
