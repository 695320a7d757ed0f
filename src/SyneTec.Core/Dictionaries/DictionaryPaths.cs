namespace SyneTec.Core.Dictionaries
{
    /// <summary>Lug'at paketi bilan bog'liq nomlar (fayl/manifest/papka). Maxfiy kalit hech qayerda yo'q.</summary>
    public static class DictionaryPaths
    {
        /// <summary>Paket fayli.</summary>
        public const string PackageFileName = "uzdict.bin";

        /// <summary>Paket manifesti.</summary>
        public const string ManifestFileName = "uzdict.manifest.json";

        /// <summary>dict-v2 paket fayli.</summary>
        public const string PackageV2FileName = "uzdict.v2.bin";

        /// <summary>dict-v2 paket manifesti.</summary>
        public const string ManifestV2FileName = "uzdict.v2.manifest.json";

        /// <summary>Lug'atlar ildiz papkasi.</summary>
        public const string RootFolder = "dictionaries";

        /// <summary>Xom fayl manbai quyi papkasi.</summary>
        public const string SourceFolder = "src";

        /// <summary>
        /// Plagin katalogidagi ma'lumotlar papkasi.
        /// </summary>
        public const string AppDataFolder = "App_Data";

        /// <summary>
        /// <see cref="AppDataFolder"/> ichidagi lug'atlar papkasi (<c>App_Data\dictionaries</c>).
        /// </summary>
        public const string AppDataDictionariesFolder = "dictionaries";

        /// <summary>
        /// Lug'at yangilanishlari papkasi nomi.
        /// </summary>
        public const string PluginUpdateDirectoryName = "dict";

        /// <summary>
        /// Foydalanuvchi so'zlari papkasi nomi.
        /// </summary>
        public const string PluginUserWordsDirectoryName = "dictionaries";
    }
}
