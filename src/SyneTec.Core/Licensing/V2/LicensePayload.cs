/*
 * Models the LIC2 license payload with short JSON names: identity fields, device binding,
 * Unix-second timestamps and a list of wrapped dictionary keys. Computed properties turn the
 * timestamps into UTC DateTime values and pick the effective end of validity, which
 * LicenseValidation.Check compares against the current time. WrappedKey holds one result of
 * LicenseCrypto.WrapKey as base64url strings. LicenseSecrets loads the server-side file holding
 * the PEM signing key and the base64 dictionary keys by id.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using Newtonsoft.Json;

namespace SyneTec.Core.Licensing.V2
{
    /// <summary>
    /// LIC2 litsenziya payloadi.
    /// "v" joriy versiyadan farq qilsa token rad etiladi.
    /// </summary>
    public sealed class LicensePayload
    {
        public const int CurrentVersion = 2;

        public const string TypeOnline = "online";
        public const string TypeOffline = "offline";

        /// <summary>
        /// LicenseToken.TryVerify rejects any value other than CurrentVersion before it looks at
        /// the signature.
        /// </summary>
        [JsonProperty("v")]
        public int Version { get; set; } = CurrentVersion;

        /// <summary>
        /// Selects the verification key from the trusted-key map in LicenseToken.TryVerify.
        /// </summary>
        [JsonProperty("kid")]
        public string KeyId { get; set; }

        [JsonProperty("lid")]
        public string LicenseId { get; set; }

        [JsonProperty("typ")]
        public string Type { get; set; }

        [JsonProperty("sub")]
        public string UserId { get; set; }

        [JsonProperty("em")]
        public string Email { get; set; }

        [JsonProperty("fn")]
        public string FirstName { get; set; }

        [JsonProperty("ln")]
        public string LastName { get; set; }

        [JsonProperty("ak")]
        public string ApiKeyId { get; set; }

        [JsonProperty("kn")]
        public string KeyName { get; set; }

        [JsonProperty("plan")]
        public string Plan { get; set; }

        /// <summary>
        /// LicenseValidation.Check compares this id case-insensitively but compares DevicePublicKey
        /// exactly.
        /// </summary>
        [JsonProperty("did")]
        public string DeviceId { get; set; }

        [JsonProperty("dpk")]
        public string DevicePublicKey { get; set; }

        [JsonProperty("iat")]
        public long IssuedAt { get; set; }

        /// <summary>
        /// Null means there is no expiry check, and only the lease limits validity.
        /// </summary>
        [JsonProperty("exp")]
        public long? ExpiresAt { get; set; }

        /// <summary>
        /// Not nullable; a payload without "lse" keeps 0, which is the epoch, so the lease counts
        /// as already over.
        /// </summary>
        [JsonProperty("lse")]
        public long LeaseUntil { get; set; }

        [JsonProperty("dk")]
        public List<WrappedKey> DictionaryKeys { get; set; } = new List<WrappedKey>();

        /// <summary>
        /// The ordinal comparison means only the exact lowercase "offline" counts as offline.
        /// </summary>
        [JsonIgnore]
        public bool IsOffline => string.Equals(Type, TypeOffline, StringComparison.Ordinal);

        [JsonIgnore]
        public DateTime IssuedAtUtc => FromUnix(IssuedAt);

        [JsonIgnore]
        public DateTime LeaseUntilUtc => FromUnix(LeaseUntil);

        [JsonIgnore]
        public DateTime? ExpiresAtUtc => ExpiresAt.HasValue ? FromUnix(ExpiresAt.Value) : (DateTime?)null;

        /// <summary>
        /// Litsenziya amal qiladigan eng kech vaqt: lease va exp dan kichigi.
        /// </summary>
        [JsonIgnore]
        public DateTime EffectiveUntilUtc
        {
            get
            {
                DateTime lease = LeaseUntilUtc;
                DateTime? exp = ExpiresAtUtc;
                // Returns the earlier of the two: with a lease at 100000 s and exp at 90000 s it
                // gives exp; with exp null it gives the lease.
                return exp.HasValue && exp.Value < lease ? exp.Value : lease;
            }
        }

        private static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        public static long ToUnix(DateTime utc)
        {
            // ToUniversalTime converts Local values and treats Unspecified as local; the cast
            // truncates, so 1.9 s after the epoch becomes 1.
            return (long)((DateTime.SpecifyKind(utc.ToUniversalTime(), DateTimeKind.Utc) - Epoch).TotalSeconds);
        }

        public static DateTime FromUnix(long seconds)
        {
            // The result has DateTimeKind.Utc because Epoch does; values outside the DateTime
            // range throw ArgumentOutOfRangeException.
            return Epoch.AddSeconds(seconds);
        }
    }

    /// <summary>
    /// O'ralgan kalit: serverning efemer P-256 kaliti + licenseId/kid
    /// bilan HKDF, so'ng qurilma uchun shifrlangan matn va MAC.
    /// </summary>
    public sealed class WrappedKey
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("epk")]
        public string EphemeralPublicKey { get; set; }

        [JsonProperty("iv")]
        public string Iv { get; set; }

        [JsonProperty("ct")]
        public string CipherText { get; set; }

        [JsonProperty("mac")]
        public string Mac { get; set; }
    }

    /// <summary>Server maxfiy fayli: imzo kaliti va lug'at kalitlari.</summary>
    public sealed class LicenseSecrets
    {
        /// <summary>
        /// Both constants are only declared here; Load takes an explicit path.
        /// </summary>
        public const string DefaultRelativePath = @"MSGDocWebApp\Certificates\license-v2.secrets.json";
        public const string FileName = "license-v2.secrets.json";

        [JsonProperty("signingKeyPem")]
        public string SigningKeyPem { get; set; }

        [JsonProperty("signingKeyId")]
        public string SigningKeyId { get; set; }

        [JsonProperty("dictionaryKeys")]
        public Dictionary<string, string> DictionaryKeys { get; set; } = new Dictionary<string, string>();

        [JsonProperty("currentDictionaryKeyId")]
        public string CurrentDictionaryKeyId { get; set; }

        [JsonProperty("createdUtc")]
        public DateTime CreatedUtc { get; set; }

        public static LicenseSecrets Load(string path)
        {
            // ReadAllText throws if the file is missing; a file that parses to null or lacks
            // signingKeyPem is reported as InvalidDataException.
            LicenseSecrets s = JsonConvert.DeserializeObject<LicenseSecrets>(System.IO.File.ReadAllText(path));
            if (s == null || string.IsNullOrWhiteSpace(s.SigningKeyPem))
                throw new System.IO.InvalidDataException("LIC2 maxfiy fayli buzilgan: " + path);
            return s;
        }

        public byte[] GetDictionaryKey(string keyId)
        {
            // Missing, empty or blank entries return null rather than throwing.
            if (string.IsNullOrEmpty(keyId) || DictionaryKeys == null) return null;
            string b64;
            if (!DictionaryKeys.TryGetValue(keyId, out b64) || string.IsNullOrWhiteSpace(b64)) return null;
            // The values are standard base64, not base64url, so a '-' or '_' makes Convert throw
            // FormatException.
            return Convert.FromBase64String(b64);
        }
    }
}
