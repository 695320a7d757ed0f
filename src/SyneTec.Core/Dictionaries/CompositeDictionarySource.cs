using System;
using System.Collections.Generic;
using System.IO;
using SyneTec.Core.Spelling;

namespace SyneTec.Core.Dictionaries
{
    /// <summary>
    /// Ustuvorlik bo'yicha ulangan manbalar: har bir alifbo uchun <strong>birinchi mavjud manba</strong>
    /// (masalan, paket) tanlanadi; u bo'lmasa keyingisiga (masalan, xom fayllarga) o'tiladi.
    /// </summary>
    public sealed class CompositeDictionarySource : IDictionarySource
    {
        /// <summary>
        /// Order is priority: index 0 is tried first. Null entries are filtered out in the
        /// constructor and never reach this list.
        /// </summary>
        private readonly List<IDictionarySource> _sources;

        /// <summary>Manbalar (birinchisi — eng ustuvor). null elementlar tashlab yuboriladi.</summary>
        public CompositeDictionarySource(params IDictionarySource[] sources)
        {
            _sources = new List<IDictionarySource>();
            if (sources != null)
                foreach (var source in sources)
                    if (source != null) _sources.Add(source);
        }

        /// <summary>Versiyasi bo'sh bo'lmagan birinchi manbaning versiyasi.</summary>
        public string Version
        {
            get
            {
                // Scans every source regardless of script, so the returned version may come from a
                // source other than the one resolved for a given script.
                for (int i = 0; i < _sources.Count; i++)
                {
                    var version = _sources[i].Version;
                    if (!string.IsNullOrEmpty(version)) return version;
                }
                return null;
            }
        }

        /// <summary>Kamida bitta manba alifbo uchun aff/dic bera oladimi.</summary>
        public bool Has(ScriptType script)
        {
            return Resolve(script) != null;
        }

        /// <summary>
        /// Birinchi mavjud manbadan <c>.aff</c> oqimi.
        /// </summary>
        public Stream OpenAff(ScriptType script)
        {
            return Require(script).OpenAff(script);
        }

        /// <summary>
        /// Birinchi mavjud manbadan <c>.dic</c> oqimi.
        /// </summary>
        public Stream OpenDic(ScriptType script)
        {
            return Require(script).OpenDic(script);
        }

        /// <summary>
        /// Barcha manbalar tavsifini " → " bilan qo'shadi.
        /// </summary>
        public string Describe()
        {
            var descriptions = new List<string>(_sources.Count);
            for (int i = 0; i < _sources.Count; i++) descriptions.Add(_sources[i].Describe());
            return descriptions.Count == 0 ? "(manba yo'q)" : string.Join(" → ", descriptions.ToArray());
        }

        /// <summary>Berilgan alifbo uchun tanlangan (birinchi mavjud) manba; topilmasa <c>null</c>.</summary>
        public IDictionarySource Resolve(ScriptType script)
        {
            // A source whose Has throws is treated as absent and the next one is tried. Null means
            // no source has both files.
            for (int i = 0; i < _sources.Count; i++)
            {
                try { if (_sources[i].Has(script)) return _sources[i]; }
                catch { /* bitta manba xato bersa, qolganini sinaymiz */ }
            }
            return null;
        }

        private IDictionarySource Require(ScriptType script)
        {
            var source = Resolve(script);
            // Each Open call resolves again, so aff and dic are looked up independently.
            if (source == null) throw new InvalidOperationException("Bu alifbo uchun lug'at manbasi yo'q: " + script);
            return source;
        }
    }
}
