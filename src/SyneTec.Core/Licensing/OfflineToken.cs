/*
 * Builds and checks UZ1 offline tokens of four dot-separated segments: the literal "UZ1", the
 * base64url header JSON, the base64url payload JSON and the base64url RSA signature. Create
 * derives the header from the payload, signs the UTF-8 bytes of "header.payload" with RSA-SHA256
 * and PKCS#1 padding, then prefixes the version. TryVerify checks the shape, verifies the
 * signature with the certificate's RSA public key over the segments exactly as received, and
 * decodes the payload only once that passes. The version prefix is not part of the signed input.
 */
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

using Newtonsoft.Json;

namespace SyneTec.Core.Licensing
{
    /// <summary>
    /// UZ1 oflayn kalit: RSA-SHA256 bilan imzolangan tokenni yaratish va
    /// ochiq sertifikat bilan tekshirish.
    /// </summary>
    public static class OfflineToken
    {
        public const string Version = "UZ1";

        /// <summary>
        /// The four segments are version, header, payload and signature.
        /// </summary>
        private const int SegmentCount = 4;

        public static string Create(OfflineKeyPayload payload, RSA privateKey)
        {
            if (payload == null) throw new ArgumentNullException("payload");
            if (privateKey == null) throw new ArgumentNullException("privateKey");

            // The header mirrors three payload fields; it is signed, but TryVerify never parses it
            // back.
            var header = new OfflineTokenHeader
            {
                Ver = payload.Ver,
                Alg = payload.Alg,
                Kid = payload.Kid
            };

            var settings = OfflineKeyJson.CreateSettings();

            string headerJson = JsonConvert.SerializeObject(header, settings);
            string payloadJson = OfflineKeyJson.Serialize(payload);

            // Each JSON string is UTF-8 encoded and then base64url encoded, so the signing input
            // contains only base64url characters and the '.' separator.
            string signingInput = Base64Url.Encode(Encoding.UTF8.GetBytes(headerJson))
                                  + "." + Base64Url.Encode(Encoding.UTF8.GetBytes(payloadJson));

            byte[] signature = privateKey.SignData(
                Encoding.UTF8.GetBytes(signingInput),
                HashAlgorithmName.SHA256,
                RSASignaturePadding.Pkcs1);

            // The version is concatenated outside the signed part; the signature is appended as a
            // fourth segment.
            return Version + "." + signingInput + "." + Base64Url.Encode(signature);
        }

        public static bool TryVerify(
            string token,
            X509Certificate2 publicCert,
            out OfflineKeyPayload payload,
            out string error)
        {
            payload = null;
            error = null;

            if (string.IsNullOrWhiteSpace(token)) { error = "Token bo'sh."; return false; }
            if (publicCert == null)               { error = "Ochiq sertifikat berilmagan."; return false; }

            // Qat'iy 4 segment talab qilinadi.
            string[] parts = token.Trim().Split(new[] { '.' });
            if (parts.Length != SegmentCount || !string.Equals(parts[0], Version, StringComparison.Ordinal))
            { error = "Token formati noto'g'ri (UZ1.header.payload.signature)."; return false; }

            // The signing input is rebuilt from the received text rather than from re-serialized
            // JSON, so it matches byte for byte what Create signed.
            string signingInput = parts[1] + "." + parts[2];
            byte[] signature;
            // Malformed base64url, such as a length remainder of 1 or characters outside the
            // alphabet, is turned into a false result here instead of an exception.
            try { signature = Base64Url.Decode(parts[3]); }
            catch { error = "Signature base64url dekodlanmadi."; return false; }

            // 1) RSA imzo tekshiruvi (sertifikatning ochiq kaliti bilan).
            try
            {
                // GetRSAPublicKey returns null when the certificate's key is not RSA; the using
                // block disposes the key object on every path.
                using (RSA rsa = publicCert.GetRSAPublicKey())
                {
                    if (rsa == null)
                    { error = "Sertifikatda RSA ochiq kaliti topilmadi."; return false; }

                    var data = Encoding.UTF8.GetBytes(signingInput);
                    if (!rsa.VerifyData(data, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                    { error = "Imzo (RSA-SHA256) mos kelmadi."; return false; }
                }
            }
            catch (Exception ex)
            {
                error = "Imzo tekshirishda xato: " + ex.Message;
                return false;
            }

            // 2) Imzo haqiqiy bo'lgach - payloadni o'qish.
            try
            {
                // Reached only after a valid signature; the payload segment is decoded and parsed,
                // and the header segment is ignored.
                string payloadJson = Encoding.UTF8.GetString(Base64Url.Decode(parts[2]));
                payload = OfflineKeyJson.Deserialize(payloadJson);
                // Deserialize returns null when the JSON is the literal null, which is reported
                // separately from a parse exception.
                if (payload == null) { error = "Payload deserialize bo'lmadi."; return false; }
            }
            catch (Exception ex)
            {
                error = "Payloadni o'qishda xato: " + ex.Message;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Private, and used only by Create to serialize the header with the same settings as the
        /// payload.
        /// </summary>
        private sealed class OfflineTokenHeader
        {
            [JsonProperty("ver")]
            public string Ver { get; set; }

            [JsonProperty("alg")]
            public string Alg { get; set; }

            [JsonProperty("kid")]
            public string Kid { get; set; }
        }
    }
}
