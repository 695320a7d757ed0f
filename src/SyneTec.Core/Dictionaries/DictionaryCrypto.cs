/*
 * Static byte-array helpers shared by the package writer and reader: HKDF-SHA256 key derivation,
 * an HMAC-SHA256 tag over section name, IV and ciphertext, a byte comparison with no early exit,
 * AES-256-CBC with PKCS7 padding, and raw Deflate. The writer compresses, encrypts and tags each
 * section. The reader checks the tag, decrypts, then inflates to an exact length, so both sides
 * must call these in mirrored order with the same derived keys. The methods keep no state, and
 * each call creates and disposes its own primitive.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace SyneTec.Core.Dictionaries
{
    /// <summary>
    /// Kripto-yordamchilari: HKDF (SHA-256), HMAC-SHA256, AES-256-CBC/PKCS7 va Deflate.
    /// Faqat standart .NET kutubxonalaridan foydalanadi.
    /// </summary>
    internal static class DictionaryCrypto
    {
        /// <summary>AES-256 kaliti: 32 bayt.</summary>
        public const int KeySize = 32;

        /// <summary>AES blok (IV) uzunligi: 16 bayt.</summary>
        public const int IvSize = 16;

        // ----------------------------------------------------------- HKDF (RFC 5869)

        /// <summary>
        /// HKDF(SHA-256): Extract (salt null bo'lsa — 32 nol bayt) va Expand.
        /// info UTF-8 satri sifatida beriladi (masalan "enc|v1").
        /// </summary>
        public static byte[] Hkdf(byte[] ikm, byte[] salt, string info, int outputLength)
        {
            // A null info string is encoded as an empty byte array, so null and "" derive the same
            // key, while any other text such as "enc|v1" or "mac|v1" yields an unrelated key.
            return Hkdf(ikm, salt, Encoding.UTF8.GetBytes(info ?? string.Empty), outputLength);
        }

        /// <summary>
        /// Overload taking raw info bytes; the string overload forwards here.
        /// </summary>
        public static byte[] Hkdf(byte[] ikm, byte[] salt, byte[] info, int outputLength)
        {
            if (ikm == null) throw new ArgumentNullException("ikm");
            // The upper bound 255 * 32 = 8160 comes from the one-byte counter running 1..255, with
            // each HMAC-SHA256 block contributing 32 bytes.
            if (outputLength <= 0 || outputLength > 255 * 32) throw new ArgumentOutOfRangeException("outputLength");

            // 1) EXTRACT: PRK = HMAC(salt, ikm).
            byte[] prk;
            // A null salt is replaced by 32 zero bytes, which is the SHA-256 output length.
            using (var extract = new HMACSHA256(salt ?? new byte[KeySize]))
                prk = extract.ComputeHash(ikm);

            byte[] infoBytes = info ?? new byte[0];
            byte[] okm = new byte[outputLength];

            // 2) EXPAND: T(n) = HMAC(PRK, T(n-1) || info || n).
            byte[] t = new byte[0];
            int produced = 0;
            // The counter starts at 1 and is appended as the last byte of each block input.
            byte counter = 1;
            using (var hmac = new HMACSHA256(prk))
            {
                // Example for outputLength 40: pass one computes T(1) = HMAC(PRK, info || 1) and
                // copies its 32 bytes; pass two computes T(2) = HMAC(PRK, T(1) || info || 2) and
                // copies only the remaining 8 bytes.
                while (produced < outputLength)
                {
                    // On the first pass t is empty, so the block is just info followed by the
                    // counter byte.
                    var block = new byte[t.Length + infoBytes.Length + 1];
                    Buffer.BlockCopy(t, 0, block, 0, t.Length);
                    Buffer.BlockCopy(infoBytes, 0, block, t.Length, infoBytes.Length);
                    block[block.Length - 1] = counter;
                    t = hmac.ComputeHash(block);

                    // Only the final block is truncated; every earlier block is copied whole.
                    int take = Math.Min(t.Length, outputLength - produced);
                    Buffer.BlockCopy(t, 0, okm, produced, take);
                    produced += take;
                    counter++;
                }
            }
            // The intermediate PRK is zeroed here. The returned okm belongs to the caller, which
            // clears it itself (the reader and writer do so in finally blocks).
            Array.Clear(prk, 0, prk.Length);
            return okm;
        }

        /// <summary>
        /// Hashes the whole array; the writer and reader use it for the plainSha256 field.
        /// </summary>
        public static byte[] Sha256(byte[] data)
        {
            using (var h = SHA256.Create()) return h.ComputeHash(data);
        }

        // ----------------------------------------------------------- HMAC

        /// <summary>
        /// mac = HMAC-SHA256(macKey, utf8(sectionName) || iv || ciphertext).
        ///
        /// Bo'lim NOMI ham himoyalanadi: bir bo'limning IV/tsifrogrammasini boshqa bo'lim nomi
        /// ostiga ko'chirib bo'lmaydi.
        /// </summary>
        public static byte[] ComputeMac(byte[] macKey, string sectionName, byte[] iv, byte[] cipherText)
        {
            // A null section name is hashed as an empty name. Example: "latin.aff" (9 bytes) +
            // 16-byte IV + 112-byte ciphertext gives a 137-byte input.
            byte[] nameBytes = Encoding.UTF8.GetBytes(sectionName ?? string.Empty);
            var data = new byte[nameBytes.Length + iv.Length + cipherText.Length];
            Buffer.BlockCopy(nameBytes, 0, data, 0, nameBytes.Length);
            Buffer.BlockCopy(iv, 0, data, nameBytes.Length, iv.Length);
            Buffer.BlockCopy(cipherText, 0, data, nameBytes.Length + iv.Length, cipherText.Length);

            // A fresh HMAC instance per call keyed with macKey; the result is always 32 bytes.
            using (var hmac = new HMACSHA256(macKey)) return hmac.ComputeHash(data);
        }

        /// <summary>Vaqt bo'yicha doimiy taqqoslash.</summary>
        public static bool FixedTimeEquals(byte[] a, byte[] b)
        {
            if (a == null || b == null) return false;
            // Only nullness and length can end the comparison early; the contents never do.
            if (a.Length != b.Length) return false;
            int diff = 0;
            // Differences from every byte position are OR-ed together without stopping at the
            // first mismatch, so the loop time depends only on the length.
            for (int i = 0; i < a.Length; i++) diff |= a[i] ^ b[i];
            return diff == 0;
        }

        // ----------------------------------------------------------- AES-256-CBC + PKCS7

        public static byte[] Encrypt(byte[] encKey, byte[] iv, byte[] plainText)
        {
            // Expects a 32-byte key and a 16-byte IV. PKCS7 always adds 1..16 bytes, so 100 plain
            // bytes give 112 and 96 give 112 (a full padding block).
            using (var aes = Aes.Create())
            {
                aes.Key = encKey;
                aes.IV = iv;
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;
                using (var enc = aes.CreateEncryptor())
                    return enc.TransformFinalBlock(plainText, 0, plainText.Length);
            }
        }

        /// <summary>
        /// A wrong key or damaged ciphertext usually surfaces as a CryptographicException from bad
        /// padding, which the reader converts into InvalidDataException.
        /// </summary>
        public static byte[] Decrypt(byte[] encKey, byte[] iv, byte[] cipherText)
        {
            using (var aes = Aes.Create())
            {
                aes.Key = encKey;
                aes.IV = iv;
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;
                using (var dec = aes.CreateDecryptor())
                    return dec.TransformFinalBlock(cipherText, 0, cipherText.Length);
            }
        }

        // ----------------------------------------------------------- Deflate

        public static byte[] Deflate(byte[] data)
        {
            using (var ms = new System.IO.MemoryStream())
            {
                // leaveOpen keeps the MemoryStream usable; disposing the DeflateStream first
                // flushes its final block, which ToArray on the next line depends on.
                using (var ds = new System.IO.Compression.DeflateStream(ms, System.IO.Compression.CompressionLevel.Optimal, leaveOpen: true))
                    ds.Write(data, 0, data.Length);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Siqilgan ma'lumotni KUTILGAN aniq uzunlikkacha o'qiydi. Olingan uzunlik aytilganidan
        /// kam yoki ko'p bo'lsa — bo'lim buzilgan deb xato bilan to'xtatiladi.
        /// </summary>
        public static byte[] Inflate(byte[] data, int expectedLength)
        {
            // A negative length is rejected before allocation; zero is allowed and then requires
            // an empty stream.
            if (expectedLength < 0) throw new ArgumentOutOfRangeException("expectedLength");

            // The buffer is sized from the declared length, so the declared length, not the
            // compressed data, bounds the allocation.
            var result = new byte[expectedLength];
            using (var ms = new System.IO.MemoryStream(data, writable: false))
            using (var ds = new System.IO.Compression.DeflateStream(ms, System.IO.Compression.CompressionMode.Decompress))
            {
                int total = 0, read;
                // Reads until the declared length is filled or the stream ends, whichever comes
                // first.
                while (total < expectedLength && (read = ds.Read(result, total, expectedLength - total)) > 0)
                    total += read;

                if (total != expectedLength)
                    throw new System.IO.InvalidDataException(
                        "Paket bo'limi kutilganidan qisqa: " + total + " / " + expectedLength + " bayt.");
                // One extra byte after a full buffer means the data inflates to more than
                // declared. For expectedLength 0 the loop is skipped, and any byte at all fails
                // here.
                if (ds.ReadByte() != -1)
                    throw new System.IO.InvalidDataException("Paket bo'limi kutilganidan uzun.");
            }
            return result;
        }
    }
}
