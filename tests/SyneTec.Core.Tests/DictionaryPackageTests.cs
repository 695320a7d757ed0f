using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using SyneTec.Core.Dictionaries;
using Xunit;

namespace SyneTec.Core.Tests;

[Collection(DictionaryKeysCollection.Name)]
public class DictionaryPackageTests : IDisposable
{
    private static readonly (string Name, string Text)[] Sections =
    {
        (DictionaryPackageFormat.SectionLatinAff, "SET UTF-8\n"),
        (DictionaryPackageFormat.SectionLatinDic, "1\nkitob\n"),
        (DictionaryPackageFormat.SectionCyrillicAff, "SET UTF-8\n"),
        (DictionaryPackageFormat.SectionCyrillicDic, "1\nкитоб\n"),
    };

    public void Dispose() => DictionaryKeys.ClearRuntimeKeys();

    [Fact]
    public void LicensedPackage_GivesEverySectionBack()
    {
        var reader = Device.OpenLicensedPackage(Sections);

        Assert.Equal("uz-UZ v2026.07.12", reader.DictVersion);
        foreach (var (name, text) in Sections)
            Assert.Equal(Encoding.UTF8.GetBytes(text), reader.ReadSection(name));
    }

    [Fact]
    public void WithoutRegisteredKey_WriteAndReadAreRefused()
    {
        Assert.Throws<DictionaryKeyUnavailableException>(() => DictionaryPackageWriter.Write(
            new[] { new DictionaryPackageWriter.Input("latin.dic", new byte[] { 1 }) }, "v1", Server.PackageKey));

        var reader = DictionaryPackageReader.Open(
            Server.WritePackage(RandomNumberGenerator.GetBytes(32), Sections), Server.PackageCertificate);
        Assert.Throws<DictionaryKeyUnavailableException>(() => reader.ReadSection(DictionaryPackageFormat.SectionLatinDic));
    }

    [Fact]
    public void AlteredOrForeignPackage_IsRefused()
    {
        var contentKey = RandomNumberGenerator.GetBytes(32);
        var package = Server.WritePackage(contentKey, Sections);
        Device.ReceiveKey(contentKey);

        var flipped = (byte[])package.Clone();
        flipped[flipped.Length - 1] ^= 1;
        var reader = DictionaryPackageReader.Open(flipped, Server.PackageCertificate);
        var hmac = Assert.Throws<InvalidDataException>(() => reader.ReadSection(DictionaryPackageFormat.SectionCyrillicDic));
        Assert.Contains("HMAC", hmac.Message);

        using var otherKey = RSA.Create(2048);
        Assert.Throws<InvalidDataException>(() => DictionaryPackageReader.Open(package, Server.CreateCertificate(otherKey)));

        var badMagic = (byte[])package.Clone();
        badMagic[0] = (byte)'X';
        Assert.Throws<InvalidDataException>(() => DictionaryPackageReader.Open(badMagic, Server.PackageCertificate));
        Assert.Throws<InvalidDataException>(() => DictionaryPackageReader.Open(package.Take(10).ToArray(), Server.PackageCertificate));
    }
}
