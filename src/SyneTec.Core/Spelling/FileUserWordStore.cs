/*
 * Keeps a user's personal words and their exclusions as UTF-8 text files in a host-supplied
 * directory, one word per line per script. Add takes a word out of the exclusion file and appends
 * it to the word file if it is not already there. Remove deletes it from the word file, or, if it
 * was not found there, appends it to the exclusion file. Load and LoadExclusions skip blank lines
 * and lines starting with '#', and cut each line at its first slash. File errors are logged rather
 * than thrown: reads return an empty array and writes simply stop.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using SyneTec.Core.Abstractions;

namespace SyneTec.Core.Spelling
{
    /// <summary>
    /// The per-user personal dictionary: one word per line in
    /// <c>user.uz-latn.txt</c> / <c>user.uz-cyrl.txt</c>, plus per-script exclusion files
    /// changed by <see cref="Add"/>/<see cref="Remove"/>. The directory is supplied by the host.
    /// </summary>
    public sealed class FileUserWordStore : IUserWordStore
    {
        /// <summary>
        /// Only AppendUnique creates this directory, through EnsureDirectory, so reads and removals
        /// before the first append find no files and return empty or false.
        /// </summary>
        private readonly string _directory;
        private readonly IUzLogger _logger;
        private const string LatinFileName = "user.uz-latn.txt";
        private const string CyrillicFileName = "user.uz-cyrl.txt";
        private const string LatinExcludedFileName = "user.uz-latn.excluded.txt";
        private const string CyrillicExcludedFileName = "user.uz-cyrl.excluded.txt";

        /// <summary>
        /// One lock per instance. ReadWords takes it, and Add and Remove hold it across their whole
        /// remove-then-append sequence, so a read through this instance never sees a half-done
        /// rewrite.
        /// </summary>
        private readonly object _gate = new object();

        public FileUserWordStore(string directory, IUzLogger logger = null)
        {
            if (string.IsNullOrWhiteSpace(directory))
                throw new ArgumentException("Papka bo'sh.", nameof(directory));
            _directory = directory;
            _logger = logger ?? NullUzLogger.Instance;
        }

        /// <summary>
        /// Any script other than Cyrillic maps to the Latin file, unsupported values included; Load
        /// avoids that by going through GetPathOrNull instead.
        /// </summary>
        public string GetPath(ScriptType script) =>
            Path.Combine(_directory,
                script == ScriptType.Cyrillic ? CyrillicFileName : LatinFileName);

        public string GetExclusionsPath(ScriptType script) =>
            Path.Combine(_directory,
                script == ScriptType.Cyrillic ? CyrillicExcludedFileName : LatinExcludedFileName);

        /// <summary>
        /// Reads eagerly into a list; a script other than Latin or Cyrillic gives an empty
        /// sequence.
        /// </summary>
        public IEnumerable<string> Load(ScriptType script) => ReadWords(GetPathOrNull(script));

        public IEnumerable<string> LoadExclusions(ScriptType script) => ReadWords(GetExclusionsPathOrNull(script));

        public void Add(string word, ScriptType script)
        {
            // Rejects null or whitespace words and scripts other than Latin and Cyrillic, and
            // trims the word before any file is touched.
            if (!Normalize(ref word, script)) return;
            lock (_gate)
            {
                // Clearing the exclusion first lets a word that was excluded by Remove be accepted
                // again by a single Add.
                RemoveLine(GetExclusionsPath(script), word);
                AppendUnique(GetPath(script), word);
            }
        }

        /// A word in the user list is removed from it; otherwise it is added to the
        /// per-script *-excluded.txt file.
        public void Remove(string word, ScriptType script)
        {
            if (!Normalize(ref word, script)) return;
            lock (_gate)
            {
                // RemoveLine also returns false when the file is missing or could not be read, and
                // in both cases the word goes to the exclusion file.
                if (RemoveLine(GetPath(script), word)) return;
                AppendUnique(GetExclusionsPath(script), word);
            }
        }

        private bool Normalize(ref string word, ScriptType script)
        {
            if (string.IsNullOrWhiteSpace(word)) return false;
            if (script != ScriptType.Latin && script != ScriptType.Cyrillic) return false;
            word = word.Trim();
            return word.Length > 0;
        }

        private string GetPathOrNull(ScriptType script) =>
            (script == ScriptType.Latin || script == ScriptType.Cyrillic) ? GetPath(script) : null;

        private string GetExclusionsPathOrNull(ScriptType script) =>
            (script == ScriptType.Latin || script == ScriptType.Cyrillic) ? GetExclusionsPath(script) : null;

        private IEnumerable<string> ReadWords(string path)
        {
            if (path == null) return new string[0];
            lock (_gate)
            {
                try
                {
                    if (!File.Exists(path)) return new string[0];
                    var result = new List<string>();
                    foreach (var raw in File.ReadAllLines(path, Encoding.UTF8))
                    {
                        var line = raw?.Trim();
                        // Lines starting with '#' are comments.
                        if (string.IsNullOrEmpty(line) || line[0] == '#') continue;

                        var slash = line.IndexOf('/');
                        // The part from the first slash on is dropped, e.g. "kitob/AB" becomes
                        // "kitob"; a line starting with '/' keeps it because slash is 0.
                        if (slash > 0) line = line.Substring(0, slash).Trim();

                        if (line.Length > 0) result.Add(line);
                    }
                    return result;
                }
                catch (Exception ex)
                {
                    _logger.Error("Foydalanuvchi lug'atini o'qishda xatolik: " + path, ex);
                    return new string[0];
                }
            }
        }

        private void AppendUnique(string path, string word)
        {
            try
            {
                EnsureDirectory();

                var separator = "";
                if (File.Exists(path))
                {
                    var existing = File.ReadAllText(path, Encoding.UTF8);
                    // Splitting on all three line endings lets files with CRLF, CR or LF endings
                    // match.
                    foreach (var raw in existing.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None))
                    {
                        // Ordinal and case-sensitive, so "Kitob" and "kitob" are separate entries.
                        // Only the bare word is compared, so an existing "kitob/AB" line stops
                        // "kitob" from being appended.
                        if (string.Equals(BareWord(raw), word, StringComparison.Ordinal))
                            return;
                    }
                    // Example: with existing text "olma", adding "nok" writes "\nnok\n", so the
                    // new word never joins the last line.
                    if (existing.Length > 0 && !existing.EndsWith("\n")) separator = "\n";
                }

                File.AppendAllText(path, separator + word + "\n", Encoding.UTF8);
            }
            catch (Exception ex)
            {
                _logger.Error("Foydalanuvchi lug'atiga yozishda xatolik: " + path, ex);
            }
        }

        private bool RemoveLine(string path, string word)
        {
            try
            {
                if (!File.Exists(path)) return false;

                var kept = new List<string>();
                var removed = false;

                foreach (var raw in File.ReadAllLines(path, Encoding.UTF8))
                {
                    // Every matching line is dropped, duplicates and slash-suffixed variants
                    // included. Blank and '#' lines never match a non-empty word, so they are
                    // kept.
                    if (string.Equals(BareWord(raw), word, StringComparison.Ordinal))
                        removed = true;
                    else
                        kept.Add(raw);
                }

                // The file is rewritten only when something was removed, joined with "\n", so CRLF
                // endings become LF. If nothing is left it becomes an empty file instead of being
                // deleted.
                if (removed)
                    File.WriteAllText(path, kept.Count > 0 ? string.Join("\n", kept.ToArray()) + "\n" : "", Encoding.UTF8);

                return removed;
            }
            catch (Exception ex)
            {
                _logger.Error("Foydalanuvchi lug'atidan o'chirishda xatolik: " + path, ex);
                return false;
            }
        }

        /// <summary>The word of a line, without anything after the first slash.</summary>
        private static string BareWord(string line)
        {
            // A null line becomes "", which matches no normalized word.
            var t = line?.Trim() ?? "";
            var slash = t.IndexOf('/');
            return slash > 0 ? t.Substring(0, slash).Trim() : t;
        }

        private void EnsureDirectory()
        {
            if (!Directory.Exists(_directory))
                Directory.CreateDirectory(_directory);
        }
    }
}
