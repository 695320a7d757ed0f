using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using SyneTec.Core.Dictionaries;
using SyneTec.Core.Licensing;
using SyneTec.Core.Licensing.V2;
using Xunit;

namespace SyneTec.Core.Tests;

public class OfflineTokenTests
{
    private static string CreateToken() => OfflineToken.Create(new OfflineKeyPayload
    {
        Kid = "k1",
        ApiKey = "api-1",
        User = new OfflineKeyPayload.UserInfo { Email = "ali@misol.uz" },
        Key = new OfflineKeyPayload.KeyInfo { KeyName = "Asosiy", ExpirationDate = new DateTime(2027, 1, 1, 0, 0, 0, DateTimeKind.Utc) },
    }, Server.PackageKey);

    [Fact]
    public void Create_ThenVerify_GivesPayloadBack()
    {
        Assert.True(OfflineToken.TryVerify(CreateToken(), Server.PackageCertificate, out var payload, out var error), error);
        Assert.Equal("ali@misol.uz", payload.User.Email);
        Assert.Equal(new DateTime(2027, 1, 1, 0, 0, 0, DateTimeKind.Utc), payload.Key.ExpirationDate);
    }

    [Fact]
    public void AlteredForeignOrMalformedToken_IsRefused()
    {
        string token = CreateToken();
        string[] parts = token.Split('.');
        parts[2] = Base64Url.Encode(Encoding.UTF8.GetBytes(
            Encoding.UTF8.GetString(Base64Url.Decode(parts[2])).Replace("Asosiy", "Cheksiz")));
        using var otherKey = RSA.Create(2048);

        foreach (var (candidate, certificate) in new[]
        {
            (string.Join(".", parts), Server.PackageCertificate),
            (token, Server.CreateCertificate(otherKey)),
            (token + ".x", Server.PackageCertificate),
        })
        {
            Assert.False(OfflineToken.TryVerify(candidate, certificate, out var payload, out var error));
            Assert.Null(payload);
            Assert.False(string.IsNullOrEmpty(error));
        }
    }
}

public class LicenseTokenTests
{
    private static LicensePayload Payload(int version = LicensePayload.CurrentVersion) => new LicensePayload
    {
        Version = version,
        KeyId = Server.LicenceKeyId,
        LicenseId = "lic-1",
        DeviceId = "dev-1",
        LeaseUntil = 2000000000,
    };

    [Fact]
    public void Create_ThenVerify_WithTrustedKey()
    {
        Assert.True(LicenseToken.TryVerify(LicenseToken.Create(Payload(), Server.LicenceKey), Server.TrustedKeys(),
            out var payload, out var error), error);
        Assert.Equal("dev-1", payload.DeviceId);
    }

    [Fact]
    public void UnknownKidAlteredSignatureOrOtherVersion_IsRefused()
    {
        string token = LicenseToken.Create(Payload(), Server.LicenceKey);
        int middle = token.LastIndexOf('.') + 20;
        string altered = token.Substring(0, middle) + (token[middle] == 'A' ? 'B' : 'A') + token.Substring(middle + 1);

        Assert.False(LicenseToken.TryVerify(token, new System.Collections.Generic.Dictionary<string, ECParameters>(), out _, out var unknown));
        Assert.Contains("noma'lum kalit", unknown);
        Assert.False(LicenseToken.TryVerify(altered, Server.TrustedKeys(), out _, out var signature));
        Assert.Contains("imzosi yaroqsiz", signature);
        Assert.False(LicenseToken.TryVerify(LicenseToken.Create(Payload(3), Server.LicenceKey), Server.TrustedKeys(), out _, out var version));
        Assert.Contains("versiyasi", version);
    }

    [Theory]
    [InlineData("dev-1", 1, 0, LicenseCheck.Valid)]
    [InlineData("dev-2", 1, 0, LicenseCheck.WrongDevice)]
    [InlineData("dev-1", 1, 5, LicenseCheck.ClockRolledBack)]
    [InlineData("dev-1", -2, null, LicenseCheck.NotYetValid)]
    [InlineData("dev-1", 31, null, LicenseCheck.Expired)]
    [InlineData("dev-1", 15, null, LicenseCheck.LeaseExpired)]
    public void Check_GivesEachOutcome(string deviceId, int nowDay, int? lastSeenDay, LicenseCheck expected)
    {
        var issued = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        var license = new LicensePayload
        {
            DeviceId = "dev-1",
            DevicePublicKey = "pk",
            IssuedAt = LicensePayload.ToUnix(issued),
            ExpiresAt = LicensePayload.ToUnix(issued.AddDays(30)),
            LeaseUntil = LicensePayload.ToUnix(issued.AddDays(14)),
        };
        DateTime? lastSeen = lastSeenDay.HasValue ? issued.AddDays(lastSeenDay.Value) : (DateTime?)null;

        Assert.Equal(expected, LicenseValidation.Check(license, deviceId, "pk", issued.AddDays(nowDay), lastSeen));
    }

    [Fact]
    public void RequestCode_SurvivesLineBreaksAndRefusesBrokenCodes()
    {
        using var device = new Device();
        string code = device.RequestCode();

        Assert.True(DeviceRequestCode.TryParse(code.Insert(30, "\r\n").Insert(10, " \n"), out var request, out var error), error);
        Assert.Equal((device.Id, device.Key.PublicKey), (request.DeviceId, request.DevicePublicKey));

        Assert.False(DeviceRequestCode.TryParse(code.Substring(0, code.Length - 1), out _, out error));
        Assert.Contains("checksum", error);
        string badKey = new DeviceRequestCode { DeviceId = device.Id, DevicePublicKey = "abc" }.Encode();
        Assert.False(DeviceRequestCode.TryParse(badKey, out _, out error));
        Assert.Contains("kaliti yaroqsiz", error);
    }

    [Fact]
    public void Secrets_LoadGivesDictionaryKey()
    {
        var key = RandomNumberGenerator.GetBytes(32);
        string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".json");
        File.WriteAllText(path, "{\"signingKeyPem\":\"-----BEGIN PRIVATE KEY-----\",\"currentDictionaryKeyId\":\"v1\"," +
            "\"dictionaryKeys\":{\"v1\":\"" + Convert.ToBase64String(key) + "\"}}");
        try
        {
            var secrets = LicenseSecrets.Load(path);
            Assert.Equal(key, secrets.GetDictionaryKey(secrets.CurrentDictionaryKeyId));
            Assert.Null(secrets.GetDictionaryKey("v9"));

            File.WriteAllText(path, "{\"dictionaryKeys\":{}}");
            Assert.Throws<InvalidDataException>(() => LicenseSecrets.Load(path));
        }
        finally
        {
            File.Delete(path);
        }
    }
}

[Collection(DictionaryKeysCollection.Name)]
public class LicenceChainTests : IDisposable
{
    public void Dispose() => DictionaryKeys.ClearRuntimeKeys();

    [Fact]
    public void DictionaryKey_ReachesOnlyTheLicensedDevice()
    {
        var contentKey = RandomNumberGenerator.GetBytes(32);
        var reader = DictionaryPackageReader.Open(
            Server.WritePackage(contentKey, (DictionaryPackageFormat.SectionLatinDic, "1\nkitob\n")), Server.PackageCertificate);
        Assert.Throws<DictionaryKeyUnavailableException>(() => reader.ReadSection(DictionaryPackageFormat.SectionLatinDic));

        using var device = new Device();
        using var other = new Device();
        string licence = Server.IssueLicence(device.RequestCode(), contentKey);
        Assert.True(LicenseToken.TryVerify(licence, Server.TrustedKeys(), out var payload, out _));
        Assert.Throws<CryptographicException>(() => LicenseCrypto.UnwrapKey(payload.DictionaryKeys[0], payload.LicenseId, other.Key));

        device.Activate(licence);
        Assert.Equal(Encoding.UTF8.GetBytes("1\nkitob\n"), reader.ReadSection(DictionaryPackageFormat.SectionLatinDic));
    }
}
