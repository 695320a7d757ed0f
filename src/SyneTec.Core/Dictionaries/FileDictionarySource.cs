using System;
using System.IO;
using SyneTec.Core.Spelling;

namespace SyneTec.Core.Dictionaries
{
    /// <summary>
    /// Xom fayl manbai: diskdagi <c>.aff</c>/<c>.dic</c> fayllari (lotin va kirill alifbolari uchun).
    /// </summary>
    public sealed class FileDictionarySource : IDictionarySource
    {
        private readonly SpellCheckerPaths _paths;

        /// <summary>
        /// <paramref name="paths"/> xom fayl yo'llari (lotin va kirill).
        /// </summary>
        public FileDictionarySource(SpellCheckerPaths paths)
        {
            // A null paths argument throws immediately.
            _paths = paths ?? throw new ArgumentNullException("paths");
        }

        /// <summary>Xom fayllarning versiyasi yo'q — har doim <c>null</c>.</summary>
        public string Version { get { return null; } }

        /// <summary>
        /// <paramref name="script"/> alifbosi uchun aff VA dic fayllari mavjudmi.
        /// </summary>
        public bool Has(ScriptType script)
        {
            switch (script)
            {
                // Both files must exist. One file alone counts as absent.
                case ScriptType.Latin: return Exists(_paths.LatinAff) && Exists(_paths.LatinDic);
                case ScriptType.Cyrillic: return Exists(_paths.CyrillicAff) && Exists(_paths.CyrillicDic);
                // Any other script value reports no dictionary.
                default: return false;
            }
        }

        /// <summary><c>.aff</c> (morfologiya qoidalari) oqimi — fayldan.</summary>
        public Stream OpenAff(ScriptType script)
        {
            // Any non-Latin script opens the Cyrillic path. Has is the place to check existence
            // first.
            return OpenRead(script == ScriptType.Latin ? _paths.LatinAff : _paths.CyrillicAff);
        }

        /// <summary><c>.dic</c> (lug'at so'zlari) oqimi — fayldan.</summary>
        public Stream OpenDic(ScriptType script)
        {
            return OpenRead(script == ScriptType.Latin ? _paths.LatinDic : _paths.CyrillicDic);
        }

        /// <summary>
        /// Tashxis uchun manbani tavsiflaydi.
        /// </summary>
        public string Describe()
        {
            // Only the Latin .dic path is shown.
            return "xom fayllar: " + _paths.LatinDic;
        }

        private static bool Exists(string path)
        {
            // Any exception from the path check counts as a missing file.
            try { return !string.IsNullOrEmpty(path) && File.Exists(path); }
            catch { return false; }
        }

        /// <summary>
        /// Faylni faqat o'qish uchun ochadi (boshqalar ham o'qiy oladi).
        /// </summary>
        private static Stream OpenRead(string path)
        {
            // FileShare.Read lets other readers open the file but blocks writers while this stream
            // is open. The caller disposes the stream.
            return new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        }
    }
}
