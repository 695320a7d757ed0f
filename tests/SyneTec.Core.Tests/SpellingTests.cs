using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using SyneTec.Core.Dictionaries;
using SyneTec.Core.Spelling;
using Xunit;

namespace SyneTec.Core.Tests;

/// <summary>
/// Shares an xUnit collection with the other tests that touch DictionaryKeys, so they never run in
/// parallel with this class while Dispose clears the runtime keys.
/// </summary>
[Collection(DictionaryKeysCollection.Name)]
public class SpellingTests : IDisposable
{
    private const string LatinAff = "SET UTF-8\nTRY abdefgiklmnoqrstuxyz\nSFX B Y 1\nSFX B 0 lar .\n";
    private const string CyrillicAff = "SET UTF-8\nSFX B Y 1\nSFX B 0 лар .\n";

    private readonly string _directory = Path.Combine(Path.GetTempPath(), "synetec-" + Guid.NewGuid().ToString("N"));

    public SpellingTests() => Directory.CreateDirectory(_directory);

    public void Dispose()
    {
        // Drops any keys registered during the test so they cannot carry into the next one.
        DictionaryKeys.ClearRuntimeKeys();
        Directory.Delete(_directory, true);
    }

    /// <summary>Raw .aff/.dic files on disk; a script without text gets no files.</summary>
    private FileDictionarySource RawFiles(string latinDic, string cyrillicDic = null)
    {
        string Write(string name, string text)
        {
            string path = Path.Combine(_directory, name);
            // A null text still returns the path, so the source points at a file that does not
            // exist. That is how a script ends up with DictionariesNotFound.
            if (text != null) File.WriteAllText(path, text);
            return path;
        }
        return new FileDictionarySource(new SpellCheckerPaths(
            Write("latin.aff", LatinAff), Write("latin.dic", latinDic),
            Write("cyrillic.aff", cyrillicDic == null ? null : CyrillicAff), Write("cyrillic.dic", cyrillicDic)));
    }

    [Fact]
    public void Create_LoadsWordListOrSaysWhyNot()
    {
        var source = RawFiles("1\nkitob/B\n");

        var words = SpellCheckerFactory.Create(source, ScriptType.Latin, out var status);
        Assert.Equal(SpellCheckerStatus.Ok, status);
        Assert.True(words.Check("kitob"));
        Assert.True(words.Check("kitoblar"));
        Assert.False(words.Check("kitobz"));

        Assert.Null(SpellCheckerFactory.Create(source, ScriptType.Cyrillic, out status));
        Assert.Equal(SpellCheckerStatus.DictionariesNotFound, status);

        // This package is sealed with a freshly generated 32-byte key rather than going through
        // Device.OpenLicensedPackage. The files exist but cannot be loaded, so the status is
        // LoadFailed, not DictionariesNotFound.
        var package = new PackageDictionarySource(DictionaryPackageReader.Open(Server.WritePackage(RandomNumberGenerator.GetBytes(32),
            (DictionaryPackageFormat.SectionLatinAff, LatinAff), (DictionaryPackageFormat.SectionLatinDic, "1\nkitob/B\n")),
            Server.PackageCertificate));
        Assert.Null(SpellCheckerFactory.Create(package, ScriptType.Latin, out status));
        Assert.Equal(SpellCheckerStatus.LoadFailed, status);
    }

    [Fact]
    public void UserDictionary_AcceptsUserWordsWithSuffixesInTheirScript()
    {
        var source = RawFiles("1\nkitob/B\n");
        var store = new FileUserWordStore(Path.Combine(_directory, "user"));
        store.Add("daftar", ScriptType.Latin);
        store.Add("дафтар", ScriptType.Cyrillic);

        var user = SpellCheckerFactory.CreateUserDictionary(store, source);
        Assert.Equal(2, user.WordCount);
        Assert.True(user.Check("daftarlar", ScriptType.Latin));
        // User words are kept per script, so a Latin entry is not accepted as Cyrillic.
        Assert.False(user.Check("daftar", ScriptType.Cyrillic));
        Assert.True(user.Check("дафтар", ScriptType.Cyrillic));
        Assert.False(user.Check("дафтарлар", ScriptType.Cyrillic)); // no Cyrillic .aff: plain words
        Assert.Contains("daftar", user.Suggest("daftr", ScriptType.Latin));

        store.Remove("daftar", ScriptType.Latin);
        // The dictionary is rebuilt from the store, so the removal is visible here.
        Assert.False(SpellCheckerFactory.CreateUserDictionary(store, source).Check("daftar", ScriptType.Latin));
    }

    [Fact]
    public void FileUserWordStore_KeepsWordsAndExclusionsApart()
    {
        var store = new FileUserWordStore(_directory);
        store.Add("daftar", ScriptType.Latin);
        // Words are trimmed before storing, so the padded duplicate adds no second line.
        store.Add(" daftar ", ScriptType.Latin);
        Assert.Single(File.ReadAllLines(store.GetPath(ScriptType.Latin)));

        // Removing a word that was never added records it as an exclusion. Adding it back clears
        // the exclusion and lists it as a word.
        store.Remove("kitob", ScriptType.Latin);
        Assert.Equal(new[] { "kitob" }, store.LoadExclusions(ScriptType.Latin));
        store.Add("kitob", ScriptType.Latin);
        Assert.Empty(store.LoadExclusions(ScriptType.Latin));
        Assert.Equal(new[] { "daftar", "kitob" }, store.Load(ScriptType.Latin));

        // Whitespace-only words are ignored, and Mixed has no word list of its own.
        store.Add("  ", ScriptType.Cyrillic);
        store.Add("daftar", ScriptType.Mixed);
        Assert.False(File.Exists(store.GetPath(ScriptType.Cyrillic)));
        Assert.Empty(store.Load(ScriptType.Mixed));
    }

    [Fact]
    public void Composite_FirstSourceWithTheScriptServesIt()
    {
        var package = new PackageDictionarySource(Device.OpenLicensedPackage(
            (DictionaryPackageFormat.SectionLatinAff, LatinAff), (DictionaryPackageFormat.SectionLatinDic, "1\nqalam/B\n")));
        var files = RawFiles("1\nkitob/B\n", "1\nкитоб/B\n");
        var composite = new CompositeDictionarySource(package, files);

        // The package has only Latin sections, so Cyrillic falls through to the raw files.
        Assert.Same(package, composite.Resolve(ScriptType.Latin));
        Assert.Same(files, composite.Resolve(ScriptType.Cyrillic));
        // Only the package carries a version, so it is reported even when the files come first.
        Assert.Equal("uz-UZ v2026.07.12", new CompositeDictionarySource(files, package).Version);

        Assert.True(SpellCheckerFactory.Create(composite, ScriptType.Latin, out _).Check("qalamlar"));
        Assert.True(SpellCheckerFactory.Create(composite, ScriptType.Cyrillic, out _).Check("китоблар"));
    }
}
