/*
 * Defines the JSON shape of a UZ1 offline key, a root object with nested device, user, key and
 * meta sections, and one serializer-settings factory. Serialize and Deserialize both use the same
 * settings, so dates, nulls and culture round-trip identically. OfflineToken.Create serializes
 * this object into the signed payload segment, and OfflineToken.TryVerify deserializes it only
 * after the signature has been checked.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

using Newtonsoft.Json;

namespace SyneTec.Core.Licensing
{
    /// <summary>
    /// Air-gapped kompyuter uchun oflayn kalit payloadi (v1).
    /// Kalit - ilovaning o'zida, versiya bilan kelgan RSA ochiq sertifikatga qarshi
    /// RSA-PKCS1-SHA256 bilan imzolangan; server ishda qatnashmaydi.
    /// Token ko'rinishi:  UZ1.base64url(json-header).base64url(payload-json).base64url(signature)
    /// </summary>
    public class OfflineKeyPayload
    {
        /// <summary>
        /// Copied into the token header by OfflineToken.Create; TryVerify checks the token's first
        /// segment against OfflineToken.Version, not against this property.
        /// </summary>
        [JsonProperty("ver")]
        public string Ver { get; set; } = "UZ1";

        /// <summary>
        /// Also copied only into the header; both signing and verification use RSA-SHA256 with
        /// PKCS#1 padding whatever this string holds.
        /// </summary>
        [JsonProperty("alg")]
        public string Alg { get; set; } = "RS256";

        [JsonProperty("kid")]
        public string Kid { get; set; }

        [JsonProperty("apiKey")]
        public string ApiKey { get; set; }

        [JsonProperty("device")]
        public DeviceInfo Device { get; set; }

        [JsonProperty("user")]
        public UserInfo User { get; set; }

        [JsonProperty("key")]
        public KeyInfo Key { get; set; }

        [JsonProperty("meta")]
        public MetaInfo Meta { get; set; }

        public class DeviceInfo
        {
            [JsonProperty("deviceId")]
            public string DeviceId { get; set; }

            [JsonProperty("os")]
            public string OS { get; set; }

            [JsonProperty("officeVersion")]
            public string OfficeVersion { get; set; }

            [JsonProperty("hostname")]
            public string Hostname { get; set; }
        }

        public class UserInfo
        {
            [JsonProperty("firstName")]
            public string FirstName { get; set; }

            [JsonProperty("lastName")]
            public string LastName { get; set; }

            [JsonProperty("phoneNumber")]
            public string PhoneNumber { get; set; }

            [JsonProperty("email")]
            public string Email { get; set; }
        }

        public class KeyInfo
        {
            [JsonProperty("keyName")]
            public string KeyName { get; set; }

            [JsonProperty("status")]
            public string Status { get; set; }

            /// <summary>
            /// Nullable, and because the settings include nulls, an absent date is written as an
            /// explicit JSON null rather than omitted.
            /// </summary>
            [JsonProperty("expirationDate")]
            public DateTime? ExpirationDate { get; set; }

            [JsonProperty("edition")]
            public string Edition { get; set; }
        }

        public class MetaInfo
        {
            /// <summary>
            /// With RoundtripKind the DateTime.Kind is preserved: a Utc value is written with a 'Z'
            /// suffix, while an Unspecified one is written with no offset.
            /// </summary>
            [JsonProperty("issuedAtUtc")]
            public DateTime IssuedAtUtc { get; set; }

            /// <summary>
            /// Free-form string pairs; a null dictionary is written as a JSON null.
            /// </summary>
            [JsonProperty("extras")]
            public Dictionary<string, string> Extras { get; set; }
        }
    }

    /// <summary>
    /// Payload uchun umumiy JSON sozlamalari.
    /// </summary>
    public static class OfflineKeyJson
    {
        /// <summary>
        /// Returns a new instance on every call, so no caller can change the settings another
        /// caller sees.
        /// </summary>
        public static JsonSerializerSettings CreateSettings()
        {
            // ContractResolver null keeps the default resolver, so the JsonProperty names are used
            // as written; output is compact, nulls are kept, and numbers and dates use invariant
            // formatting.
            return new JsonSerializerSettings
            {
                ContractResolver = null,
                Formatting = Formatting.None,
                DateFormatHandling = DateFormatHandling.IsoDateFormat,
                DateTimeZoneHandling = DateTimeZoneHandling.RoundtripKind,
                Culture = CultureInfo.InvariantCulture,
                NullValueHandling = NullValueHandling.Include
            };
        }

        public static string Serialize(OfflineKeyPayload payload)
        {
            return JsonConvert.SerializeObject(payload, CreateSettings());
        }

        public static OfflineKeyPayload Deserialize(string json)
        {
            return JsonConvert.DeserializeObject<OfflineKeyPayload>(json, CreateSettings());
        }
    }
}
