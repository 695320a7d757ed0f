/*
 * Implements the P-256 primitives for LIC2. Public keys travel as base64url of the raw 64-byte
 * X||Y pair, and DecodePublicKey validates them before any other routine uses them. WrapKey
 * encrypts a secret for one device: ECDH between a fresh ephemeral key and the device key, mixed
 * with a prefix bound to licenseId and keyId, gives a shared value that HKDF splits into
 * encryption and MAC keys. The secret is then encrypted under a random IV and MACed. UnwrapKey
 * repeats the derivation from the device side using the stored ephemeral public key and checks the
 * MAC before decrypting, so both sides must agree on licenseId and keyId.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using SyneTec.Core.Dictionaries;

namespace SyneTec.Core.Licensing.V2
{
    /// <summary>
    /// LIC2 kriptografiya: ECDSA P-256 imzo + ECDH asosidagi kalit o'rash.
    /// Ochiq kalitlar Base64URL(X||Y), 32+32 bayt (uncompressed, SEC1 prefixsiz).
    /// </summary>
    public static class LicenseCrypto
    {
        /// <summary>
        /// With 32 bytes per coordinate a public key is 64 raw bytes, which encodes to 86 base64url
        /// characters once the two '=' are dropped.
        /// </summary>
        public const int CoordinateSize = 32;

        /// <summary>X||Y ni Base64URL ko'rinishida kodlaydi.</summary>
        public static string EncodePublicKey(ECParameters parameters)
        {
            byte[] x = parameters.Q.X;
            byte[] y = parameters.Q.Y;
            // Anything other than two exact 32-byte coordinates is rejected, so a key from another
            // curve cannot be encoded.
            if (x == null || y == null || x.Length != CoordinateSize || y.Length != CoordinateSize)
                throw new CryptographicException("P-256 ochiq kaliti kutilgan edi.");

            byte[] raw = new byte[CoordinateSize * 2];
            Buffer.BlockCopy(x, 0, raw, 0, CoordinateSize);
            Buffer.BlockCopy(y, 0, raw, CoordinateSize, CoordinateSize);
            return Base64Url.Encode(raw);
        }

        public static ECParameters DecodePublicKey(string encoded)
        {
            // Null or blank input throws CryptographicException, so callers need to catch only one
            // exception type for empty keys.
            if (string.IsNullOrWhiteSpace(encoded)) throw new CryptographicException("Ochiq kalit bo'sh.");
            byte[] raw = Base64Url.Decode(encoded.Trim());
            // Exactly 64 bytes are required; the first 32 become X and the last 32 become Y.
            if (raw.Length != CoordinateSize * 2) throw new CryptographicException("Ochiq kalit uzunligi noto'g'ri.");

            var x = new byte[CoordinateSize];
            var y = new byte[CoordinateSize];
            Buffer.BlockCopy(raw, 0, x, 0, CoordinateSize);
            Buffer.BlockCopy(raw, CoordinateSize, y, 0, CoordinateSize);

            var ep = new ECParameters
            {
                Curve = ECCurve.NamedCurves.nistP256,
                Q = new ECPoint { X = x, Y = y }
            };
            // Parametrlar tuzilishini tekshiradi.
            ep.Validate();
            return ep;
        }

        /// <summary>
        /// Kalit identifikatori - SHA-256(x||y) ning birinchi 8 bayti, hex ko'rinishida.
        /// </summary>
        public static string ComputeKeyId(ECParameters publicKey)
        {
            // Round-tripping through EncodePublicKey reuses its length check and yields the raw 64
            // bytes; 8 digest bytes give a 16-character lowercase hex id.
            byte[] digest = DictionaryCrypto.Sha256(Base64Url.Decode(EncodePublicKey(publicKey)));
            var sb = new StringBuilder(16);
            for (int i = 0; i < 8; i++) sb.Append(digest[i].ToString("x2"));
            return sb.ToString();
        }

        public static ECDsa CreateVerifier(ECParameters publicKey)
        {
            // The caller owns the returned ECDsa and must dispose it, as LicenseToken.TryVerify
            // does with a using block.
            var ecdsa = ECDsa.Create();
            ecdsa.ImportParameters(publicKey);
            return ecdsa;
        }

        /// <summary>
        /// Kalitni qurilma ochiq kaliti uchun o'raydi: efemer ECDH + HKDF, so'ng shifrlash va MAC.
        /// createEphemeral har safar yangi efemer kalitni qaytaradi.
        /// </summary>
        public static WrappedKey WrapKey(
            byte[] secret,
            string keyId,
            string devicePublicKey,
            string licenseId,
            Func<IEcdhKey> createEphemeral)
        {
            // An empty secret is rejected with the same exception type as a null one.
            if (secret == null || secret.Length == 0) throw new ArgumentNullException("secret");
            if (string.IsNullOrEmpty(keyId)) throw new ArgumentNullException("keyId");
            if (createEphemeral == null) throw new ArgumentNullException("createEphemeral");

            // The device key is decoded and validated before any ephemeral key is created, so a
            // bad key fails early.
            ECParameters receiver = DecodePublicKey(devicePublicKey);

            // The ephemeral key is disposed after wrapping; only its public part leaves in
            // EphemeralPublicKey.
            using (IEcdhKey ephemeral = createEphemeral())
            {
                // The prefix binds the derived value to both ids, so unwrapping under a different
                // licenseId or keyId gives different keys and a MAC failure. A null licenseId
                // concatenates as an empty string.
                byte[] prepend = KdfPrepend(licenseId, keyId);

                byte[] z = ephemeral.DeriveKeyFromHash(receiver, prepend);
                try
                {
                    // Two 32-byte keys come from the same shared value through different HKDF info
                    // strings.
                    DeriveWrapKeys(z, keyId, out byte[] encKey, out byte[] macKey);

                    // A fresh random 16-byte IV is drawn for every wrap.
                    byte[] iv = new byte[16];
                    using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(iv);

                    byte[] cipher = DictionaryCrypto.Encrypt(encKey, iv, secret);
                    // The MAC takes the keyId label, the IV and the ciphertext, so changing any of
                    // them is detected in UnwrapKey.
                    byte[] mac = DictionaryCrypto.ComputeMac(macKey, MacLabel(keyId), iv, cipher);

                    return new WrappedKey
                    {
                        Id = keyId,
                        EphemeralPublicKey = EncodePublicKey(ephemeral.PublicParameters),
                        Iv = Base64Url.Encode(iv),
                        CipherText = Base64Url.Encode(cipher),
                        Mac = Base64Url.Encode(mac)
                    };
                }
                finally
                {
                    // The shared value is cleared in finally, so it is wiped even when encryption
                    // or MAC computation throws.
                    Array.Clear(z, 0, z.Length);
                }
            }
        }

        /// <summary>
        /// Qurilma kaliti bilan o'ralgan kalitni ochadi; deshifrlashdan oldin MAC tekshiriladi.
        /// </summary>
        public static byte[] UnwrapKey(WrappedKey wrapped, string licenseId, IEcdhKey deviceKey)
        {
            if (wrapped == null) throw new ArgumentNullException("wrapped");
            if (deviceKey == null) throw new ArgumentNullException("deviceKey");

            // A malformed or invalid ephemeral key throws CryptographicException before any
            // derivation takes place.
            ECParameters ephemeral = DecodePublicKey(wrapped.EphemeralPublicKey);

            byte[] prepend = KdfPrepend(licenseId, wrapped.Id);
            byte[] z = deviceKey.DeriveKeyFromHash(ephemeral, prepend);
            try
            {
                DeriveWrapKeys(z, wrapped.Id, out byte[] encKey, out byte[] macKey);

                byte[] iv = Base64Url.Decode(wrapped.Iv);
                byte[] cipher = Base64Url.Decode(wrapped.CipherText);
                byte[] mac = Base64Url.Decode(wrapped.Mac);
                byte[] expectedMac = DictionaryCrypto.ComputeMac(macKey, MacLabel(wrapped.Id), iv, cipher);
                // The MAC is compared in fixed time and checked before decryption; a mismatch
                // stands for the wrong device key, wrong ids or altered data alike.
                if (!DictionaryCrypto.FixedTimeEquals(expectedMac, mac))
                    throw new CryptographicException("O'ralgan kalit bu qurilmaga tegishli emas.");

                return DictionaryCrypto.Decrypt(encKey, iv, cipher);
            }
            finally
            {
                Array.Clear(z, 0, z.Length);
            }
        }

        private static byte[] KdfPrepend(string licenseId, string keyId)
        {
            return Encoding.UTF8.GetBytes("UZL2-wrap|" + licenseId + "|" + keyId + "|");
        }

        private static string MacLabel(string keyId)
        {
            return "dk:" + keyId;
        }

        /// <summary>
        /// The salt is constant and shared by both sides; only the info string differs between the
        /// two derived keys.
        /// </summary>
        private static readonly byte[] WrapSalt = Encoding.UTF8.GetBytes("SyneTec.LIC2.KeyWrap");

        private static void DeriveWrapKeys(byte[] shared, string keyId, out byte[] encKey, out byte[] macKey)
        {
            encKey = DictionaryCrypto.Hkdf(shared, WrapSalt, "enc|" + keyId, CoordinateSize);
            macKey = DictionaryCrypto.Hkdf(shared, WrapSalt, "mac|" + keyId, CoordinateSize);
        }
    }
}
