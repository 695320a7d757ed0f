/*
 * Creates and verifies LIC2 license tokens and judges whether a verified license is usable now.
 * Create signs the ASCII of "UZL2.body" with ECDSA SHA-256, where body is base64url JSON without
 * nulls, and appends the signature. TryVerify strips whitespace, limits the length, splits into
 * three parts, decodes payload and signature, and checks the version. It then picks a trusted key
 * by the payload's kid and verifies the signature over the received text, handing out the payload
 * only after that succeeds. LicenseValidation.Check runs its rules in a fixed order and returns
 * the first failure, and Describe maps each result to a user message.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;

namespace SyneTec.Core.Licensing.V2
{
    /// <summary>
    /// LIC2: ECDSA P-256 bilan imzolangan litsenziya tokeni.
    /// Format: UZL2.payload.signature; tekshiruv kaliti "kid" orqali tanlanadi.
    /// </summary>
    public static class LicenseToken
    {
        public const string Prefix = "UZL2";

        /// <summary>
        /// 16 KiB is 16384 characters, counted after Normalize has removed whitespace.
        /// </summary>
        public const int MaxLength = 16 * 1024;

        /// <summary>
        /// Static and shared, and only read after construction.
        /// </summary>
        private static readonly JsonSerializerSettings JsonSettings = new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore,
            Formatting = Formatting.None
        };

        public static string Create(LicensePayload payload, ECDsa signingKey)
        {
            if (payload == null) throw new ArgumentNullException("payload");
            if (signingKey == null) throw new ArgumentNullException("signingKey");

            string body = Base64Url.Encode(Encoding.UTF8.GetBytes(
                JsonConvert.SerializeObject(payload, JsonSettings)));
            // Unlike UZ1 tokens, the prefix is part of the signed input, so it cannot be swapped
            // without breaking the signature.
            string signingInput = Prefix + "." + body;

            // SignData without a format argument yields the fixed-size r||s form, 64 bytes for
            // P-256, which VerifyData below expects.
            byte[] signature = signingKey.SignData(
                Encoding.ASCII.GetBytes(signingInput), HashAlgorithmName.SHA256);

            return signingInput + "." + Base64Url.Encode(signature);
        }

        /// <summary>Imzo tekshiruvi (aniq "kid" mosligi orqali). Payload faqat imzo haqiqiy bo'lgach qaytariladi.</summary>
        public static bool TryVerify(
            string token,
            IReadOnlyDictionary<string, ECParameters> trustedKeys,
            out LicensePayload payload,
            out string error)
        {
            payload = null;
            error = null;

            // The blank check runs first, so Normalize here never receives null.
            if (string.IsNullOrWhiteSpace(token))
            {
                error = "Litsenziya bo'sh.";
                return false;
            }

            token = Normalize(token);
            if (token.Length > MaxLength)
            {
                error = "Litsenziya juda uzun.";
                return false;
            }

            string[] parts = token.Split('.');
            if (parts.Length != 3 || !string.Equals(parts[0], Prefix, StringComparison.Ordinal))
            { error = "Litsenziya formati tanilmadi."; return false; }

            LicensePayload decoded;
            byte[] signature;
            try
            {
                // The payload is parsed before the signature check only to read v and kid; decoded
                // is not handed to the caller until verification passes.
                decoded = JsonConvert.DeserializeObject<LicensePayload>(
                    Encoding.UTF8.GetString(Base64Url.Decode(parts[1])));
                signature = Base64Url.Decode(parts[2]);
            }
            catch
            {
                error = "Litsenziya buzilgan.";
                return false;
            }

            // Versiya tekshiruvi imzodan oldin bajariladi.
            if (decoded == null || decoded.Version != LicensePayload.CurrentVersion)
            { error = "Litsenziya versiyasi qo'llab-quvvatlanmaydi."; return false; }

            ECParameters parameters;
            // kid must match a key in the caller's map exactly under that dictionary's comparer; a
            // null map or empty kid fails the same way as an unknown kid.
            if (trustedKeys == null || string.IsNullOrEmpty(decoded.KeyId) ||
                !trustedKeys.TryGetValue(decoded.KeyId, out parameters))
            { error = "Litsenziya noma'lum kalit bilan imzolangan."; return false; }

            try
            {
                using (ECDsa verifier = LicenseCrypto.CreateVerifier(parameters))
                {
                    // Verification runs over the received prefix and body text, not over
                    // re-serialized JSON, so field order and formatting cannot cause a mismatch.
                    byte[] ascii = Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]);
                    if (!verifier.VerifyData(ascii, signature, HashAlgorithmName.SHA256))
                    { error = "Litsenziya imzosi yaroqsiz."; return false; }
                }
            }
            catch (CryptographicException)
            {
                error = "Litsenziya imzosi yaroqsiz.";
                return false;
            }

            payload = decoded;
            return true;
        }

        public static string Normalize(string token)
        {
            // Null passes through as null; whitespace is removed everywhere, so "UZL2.ab\r\ncd.ef"
            // becomes "UZL2.abcd.ef".
            if (token == null) return null;
            var sb = new StringBuilder(token.Length);
            foreach (char c in token)
            {
                if (char.IsWhiteSpace(c)) continue;
                sb.Append(c);
            }
            return sb.ToString();
        }
    }

    /// <summary>
    /// Litsenziya tekshiruvi:
    ///  1. qurilma id va ochiq kaliti mosligi;
    ///  2. soat orqaga surilmaganligi (oxirgi ko'rilgan vaqtga nisbatan 1 kunlik tolerans bilan);
    ///  3. iat dan oldin emasligi va exp muddati;
    ///  4. lease muddati - server bilan bog'lanmasa, shu yerdan keyin ishlamaydi.
    /// </summary>
    public static class LicenseValidation
    {
        /// <summary>
        /// The same one-day allowance applies to both the rollback check and the issued-at check.
        /// </summary>
        public static readonly TimeSpan ClockTolerance = TimeSpan.FromDays(1);

        public static LicenseCheck Check(
            LicensePayload license,
            string deviceId,
            string devicePublicKey,
            DateTime nowUtc,
            DateTime? lastSeenUtc)
        {
            if (license == null) throw new ArgumentNullException("license");

            // The device check runs first, so a license for another machine is reported as
            // WrongDevice even if it has also expired.
            if (!string.Equals(license.DeviceId, deviceId, StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(license.DevicePublicKey, devicePublicKey, StringComparison.Ordinal))
                return LicenseCheck.WrongDevice;

            // With last-seen at day 10 12:00, a now of day 9 11:00 is more than a day earlier and
            // gives ClockRolledBack, while day 9 13:00 passes; a null lastSeenUtc skips this
            // check.
            if (lastSeenUtc.HasValue && nowUtc < lastSeenUtc.Value - ClockTolerance)
                return LicenseCheck.ClockRolledBack;

            // A device clock up to one day behind iat is still accepted.
            if (nowUtc < license.IssuedAtUtc - ClockTolerance)
                return LicenseCheck.NotYetValid;

            // The boundary is inclusive: a now exactly equal to exp already counts as expired.
            if (license.ExpiresAtUtc.HasValue && nowUtc >= license.ExpiresAtUtc.Value)
                return LicenseCheck.Expired;

            // This runs after the expiry check, so when both limits have passed the result is
            // Expired, not LeaseExpired.
            if (nowUtc >= license.LeaseUntilUtc)
                return LicenseCheck.LeaseExpired;

            return LicenseCheck.Valid;
        }

        /// <summary>
        /// license is used only in the LeaseExpired case to choose the wording; a null license gets
        /// the online message.
        /// </summary>
        public static string Describe(LicenseCheck check, LicensePayload license)
        {
            switch (check)
            {
                case LicenseCheck.Valid: return "Litsenziya faol.";
                case LicenseCheck.WrongDevice: return "Litsenziya boshqa kompyuterga tegishli.";
                case LicenseCheck.Expired: return "Litsenziya muddati tugagan.";
                case LicenseCheck.LeaseExpired:
                    return (license != null && license.IsOffline)
                        ? "Oflayn litsenziya muddati tugagan. Yangi litsenziya oling."
                        : "Litsenziyani tasdiqlash uchun kompyuterni internetga ulang (14 kundan beri server bilan bog'lanilmagan).";
                case LicenseCheck.ClockRolledBack:
                    return "Kompyuter soati noto'g'ri (orqaga surilgan). Sana va vaqtni to'g'rilang.";
                case LicenseCheck.NotYetValid:
                    return "Kompyuter soati noto'g'ri (sana juda eski). Sana va vaqtni to'g'rilang.";
                // Any other enum value falls back to the generic invalid message.
                default: return "Litsenziya yaroqsiz.";
            }
        }
    }
}
