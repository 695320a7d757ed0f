using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using SyneTec.Core.Spelling;

namespace SyneTec.Core.Dictionaries
{
    /// <summary>
    /// Shifrlangan paket manbai (<c>latin.aff</c>, <c>latin.dic</c>, <c>cyrillic.aff</c>,
    /// <c>cyrillic.dic</c> bo'limlari) — <see cref="DictionaryPackageReader"/> orqali.
    /// </summary>
    public sealed class PackageDictionarySource : IDictionarySource
    {
        private readonly DictionaryPackageReader _reader;

        /// <remarks>Oldindan ochilgan <see cref="DictionaryPackageReader"/> ustidan.</remarks>
        public PackageDictionarySource(DictionaryPackageReader reader)
        {
            // The reader must already be open and its header checked.
            _reader = reader ?? throw new ArgumentNullException("reader");
        }

        /// <summary>Paket faylini ochib (imzo tekshiruvi bilan), manba yaratadi.</summary>
        public static PackageDictionarySource OpenFile(string path, X509Certificate2 publicCert)
        {
            return new PackageDictionarySource(DictionaryPackageReader.OpenFile(path, publicCert));
        }

        /// <summary>Paketdagi lug'at versiyasi.</summary>
        public string Version { get { return _reader.DictVersion; } }

        /// <summary>
        /// Alifbo uchun aff va dic bo'limlari bormi — ikkalasi ham kerak.
        /// </summary>
        public bool Has(ScriptType script)
        {
            // Looks only at the header's section list. Whether a content key is registered is not
            // checked, so Open may still throw DictionaryKeyUnavailableException.
            return _reader.HasSection(AffName(script)) && _reader.HasSection(DicName(script));
        }

        /// <summary>
        /// <c>.aff</c> (morfologiya qoidalari) oqimi — shifrlangan paketdan.
        /// </summary>
        public Stream OpenAff(ScriptType script)
        {
            // Each call decrypts the section again into a read-only MemoryStream.
            return _reader.OpenSection(AffName(script));
        }

        /// <summary>
        /// <c>.dic</c> (lug'at so'zlari) oqimi — shifrlangan paketdan.
        /// </summary>
        public Stream OpenDic(ScriptType script)
        {
            return _reader.OpenSection(DicName(script));
        }

        /// <summary>
        /// Tashxis uchun tavsif (paket versiyasi bilan).
        /// </summary>
        public string Describe()
        {
            // "?" is shown when the header has no dictVersion.
            return "paket v" + (_reader.DictVersion ?? "?");
        }

        /// <summary>
        /// Any non-Latin script maps to the Cyrillic section names.
        /// </summary>
        private static string AffName(ScriptType script) => script == ScriptType.Latin ? DictionaryPackageFormat.SectionLatinAff : DictionaryPackageFormat.SectionCyrillicAff;
        private static string DicName(ScriptType script) => script == ScriptType.Latin ? DictionaryPackageFormat.SectionLatinDic : DictionaryPackageFormat.SectionCyrillicDic;
    }
}
