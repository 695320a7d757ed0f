using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using SyneTec.Core.Dictionaries;
using SyneTec.Core.Licensing;
using SyneTec.Core.Licensing.V2;
using Xunit;

namespace SyneTec.Core.Tests;

/// <summary>Tests that register or clear dictionary content keys run one at a time.</summary>
[CollectionDefinition(Name)]
public class DictionaryKeysCollection
{
    public const string Name = "DictionaryKeys";
}

/// <summary>The caller's ECDH key (the add-in's device key, the server's ephemeral keys).</summary>
public sealed class EcdhKey : IEcdhKey
{
    private readonly ECDiffieHellman _key = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);

    public ECParameters PublicParameters => _key.ExportParameters(false);

    public string PublicKey => LicenseCrypto.EncodePublicKey(PublicParameters);

    public byte[] DeriveKeyFromHash(ECParameters otherPublicKey, byte[] prepend)
    {
        using var other = ECDiffieHellman.Create(otherPublicKey);
        return _key.DeriveKeyFromHash(other.PublicKey, HashAlgorithmName.SHA256, prepend, null);
    }

    public void Dispose() => _key.Dispose();
}

/// <summary>What the licence server does: signs packages and licences with keys of its own.</summary>
public static class Server
{
    public static readonly RSA PackageKey = RSA.Create(2048);
    public static readonly X509Certificate2 PackageCertificate = CreateCertificate(PackageKey);
    public static readonly ECDsa LicenceKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);

    public static string LicenceKeyId => LicenseCrypto.ComputeKeyId(LicenceKey.ExportParameters(false));

    public static Dictionary<string, ECParameters> TrustedKeys() =>
        new Dictionary<string, ECParameters> { [LicenceKeyId] = LicenceKey.ExportParameters(false) };

    public static X509Certificate2 CreateCertificate(RSA key) =>
        new CertificateRequest("CN=SyneTec test", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));

    /// <summary>Writes a package under the content key; the key does not stay in this process.</summary>
    public static byte[] WritePackage(byte[] contentKey, params (string Name, string Text)[] sections)
    {
        DictionaryKeys.RegisterContentKey(DictionaryKeys.CurrentKeyId, contentKey);
        try
        {
            return DictionaryPackageWriter.Write(
                sections.Select(s => new DictionaryPackageWriter.Input(s.Name, Encoding.UTF8.GetBytes(s.Text))),
                "uz-UZ v2026.07.12", PackageKey);
        }
        finally
        {
            DictionaryKeys.ClearRuntimeKeys();
        }
    }

    /// <summary>A LIC2 licence for the device of the request code, carrying the wrapped content key.</summary>
    public static string IssueLicence(string requestCode, byte[] contentKey)
    {
        Assert.True(DeviceRequestCode.TryParse(requestCode, out var request, out var error), error);
        var now = DateTime.UtcNow;
        var payload = new LicensePayload
        {
            KeyId = LicenceKeyId,
            LicenseId = "lic-1",
            Type = LicensePayload.TypeOnline,
            DeviceId = request.DeviceId,
            DevicePublicKey = request.DevicePublicKey,
            IssuedAt = LicensePayload.ToUnix(now),
            LeaseUntil = LicensePayload.ToUnix(now.AddDays(14)),
        };
        payload.DictionaryKeys.Add(LicenseCrypto.WrapKey(contentKey, DictionaryKeys.CurrentKeyId,
            request.DevicePublicKey, payload.LicenseId, () => new EcdhKey()));
        return LicenseToken.Create(payload, LicenceKey);
    }
}

/// <summary>What the add-in does on a device: asks for a licence, checks it and registers its dictionary key.</summary>
public sealed class Device : IDisposable
{
    public readonly EcdhKey Key = new EcdhKey();
    public readonly string Id = "dev-" + Guid.NewGuid().ToString("N");

    public string RequestCode() => new DeviceRequestCode { DeviceId = Id, DevicePublicKey = Key.PublicKey }.Encode();

    public void Activate(string licence)
    {
        Assert.True(LicenseToken.TryVerify(licence, Server.TrustedKeys(), out var payload, out var error), error);
        Assert.Equal(LicenseCheck.Valid, LicenseValidation.Check(payload, Id, Key.PublicKey, DateTime.UtcNow, null));
        foreach (var wrapped in payload.DictionaryKeys)
            DictionaryKeys.RegisterContentKey(wrapped.Id, LicenseCrypto.UnwrapKey(wrapped, payload.LicenseId, Key));
    }

    public void Dispose() => Key.Dispose();

    /// <summary>A new device gets a licence that carries the content key, and activates it.</summary>
    public static void ReceiveKey(byte[] contentKey)
    {
        using var device = new Device();
        device.Activate(Server.IssueLicence(device.RequestCode(), contentKey));
    }

    /// <summary>The whole chain: a package written by the server, read on a device that got its licence.</summary>
    public static DictionaryPackageReader OpenLicensedPackage(params (string Name, string Text)[] sections)
    {
        var contentKey = RandomNumberGenerator.GetBytes(32);
        var package = Server.WritePackage(contentKey, sections);
        ReceiveKey(contentKey);
        return DictionaryPackageReader.Open(package, Server.PackageCertificate);
    }
}
