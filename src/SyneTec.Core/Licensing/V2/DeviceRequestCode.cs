/*
 * Encodes and parses the device request passed by hand between plugin and launcher. Encode writes
 * the device fields as JSON without nulls, base64url-encodes it, and appends "UZR2." in front and
 * an 8-hex-character checksum after. TryParse undoes this with LicenseToken.Normalize to strip
 * pasted whitespace, then checks the length cap, the three-part shape, the checksum, the JSON, the
 * required device id and public key, and whether that key decodes through LicenseCrypto as a valid
 * P-256 point. The checksum is computed from the body alone with no key, so it detects copy
 * errors, not edits.
 */
using System;
using System.Text;
using Newtonsoft.Json;
using SyneTec.Core.Dictionaries;

namespace SyneTec.Core.Licensing.V2
{
    /// <summary>
    /// Plugin va launcher o'rtasida qo'lda (ko'chirib-qo'yib) uzatiladigan qurilma so'rovi.
    /// Format: UZR2.payload.checksum
    /// </summary>
    public sealed class DeviceRequestCode
    {
        public const string Prefix = "UZR2";

        /// <summary>
        /// An int property, so it is always written even though nulls are ignored.
        /// </summary>
        [JsonProperty("v")]
        public int Version { get; set; } = 2;

        [JsonProperty("did")]
        public string DeviceId { get; set; }

        [JsonProperty("dpk")]
        public string DevicePublicKey { get; set; }

        [JsonProperty("hn")]
        public string Hostname { get; set; }

        [JsonProperty("os")]
        public string OS { get; set; }

        [JsonProperty("ov")]
        public string OfficeVersion { get; set; }

        [JsonProperty("pv")]
        public string PluginVersion { get; set; }

        [JsonProperty("ts")]
        public long CreatedAt { get; set; }

        public string Encode()
        {
            // NullValueHandling.Ignore drops any unset string fields, which keeps the pasted code
            // shorter.
            string body = Base64Url.Encode(Encoding.UTF8.GetBytes(
                JsonConvert.SerializeObject(this, new JsonSerializerSettings
                {
                    NullValueHandling = NullValueHandling.Ignore
                })));
            // The checksum covers the base64url body text, not the decoded JSON.
            return Prefix + "." + body + "." + Checksum(body);
        }

        public static bool TryParse(string code, out DeviceRequestCode request, out string error)
        {
            request = null;
            error = null;

            // Removes all whitespace, including line breaks inside the code, so a code wrapped
            // while pasting still parses; a null input stays null and fails the next check.
            code = LicenseToken.Normalize(code);
            if (string.IsNullOrEmpty(code))
            {
                error = "So'rov kodi bo'sh.";
                return false;
            }
            // The 4096-character cap applies after whitespace removal, before any splitting or
            // decoding.
            if (code.Length > 4096)
            {
                error = "So'rov kodi juda uzun.";
                return false;
            }

            string[] parts = code.Split('.');
            if (parts.Length != 3 || !string.Equals(parts[0], Prefix, StringComparison.Ordinal))
            {
                error = "So'rov kodi formati tanilmadi (UZR2. bilan boshlanishi kerak).";
                return false;
            }

            // The comparison is ordinal, so the checksum must be the lowercase hex that Checksum
            // produces.
            if (!string.Equals(Checksum(parts[1]), parts[2], StringComparison.Ordinal))
            {
                error = "So'rov kodi to'liq nusxalanmagan (checksum mos emas).";
                return false;
            }

            try
            {
                // Decoding and JSON errors both land in the catch below and produce the same
                // message.
                request = JsonConvert.DeserializeObject<DeviceRequestCode>(
                    Encoding.UTF8.GetString(Base64Url.Decode(parts[1])));
            }
            catch
            {
                error = "So'rov kodi buzilgan.";
                return false;
            }

            // Both fields are required; on failure request is reset to null so the caller never
            // receives a half-valid object.
            if (request == null || string.IsNullOrWhiteSpace(request.DeviceId) ||
                string.IsNullOrWhiteSpace(request.DevicePublicKey))
            {
                error = "So'rov kodida qurilma ma'lumoti yo'q.";
                request = null;
                return false;
            }

            try
            {
                // The decoded parameters are discarded; the call only serves to throw for a wrong
                // length, bad base64url or a point that fails validation.
                LicenseCrypto.DecodePublicKey(request.DevicePublicKey);
            }
            catch
            {
                error = "So'rov kodidagi qurilma kaliti yaroqsiz.";
                request = null;
                return false;
            }

            return true;
        }

        /// <summary>Tasodifiy xato yoki kesilgan nusxani ushlaydi.</summary>
        private static string Checksum(string body)
        {
            // Takes the first 4 bytes of the SHA-256 of the ASCII body as 8 lowercase hex
            // characters, for example bytes 0a ff 03 10 give "0aff0310"; a null body is hashed as
            // an empty string.
            byte[] h = DictionaryCrypto.Sha256(Encoding.ASCII.GetBytes(body ?? ""));
            var sb = new StringBuilder(8);
            for (int i = 0; i < 4; i++) sb.Append(h[i].ToString("x2"));
            return sb.ToString();
        }
    }
}
