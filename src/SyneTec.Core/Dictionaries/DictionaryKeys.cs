using System;
using System.Collections.Generic;
using System.Text;

namespace SyneTec.Core.Dictionaries
{
    /// <summary>
    /// Lug'at paketining kontent kalitlari.
    ///
    /// Kontent kaliti ish vaqtida <see cref="RegisterContentKey"/> orqali xotiraga beriladi;
    /// shifrlash va HMAC kalitlari undan HKDF (SHA-256) bilan keyId bo'yicha alohida hosil qilinadi.
    /// </summary>
    public static class DictionaryKeys
    {
        /// <summary>Hozirgi kalit identifikatori.</summary>
        public const string CurrentKeyId = "v1";

        /// <summary>
        /// Fixed HKDF salt. Changing it changes every derived key and makes existing packages
        /// unreadable.
        /// </summary>
        private static readonly byte[] HkdfSalt =
            Encoding.UTF8.GetBytes("SyneTec.Dictionary.Package.v1");

        /// <summary>
        /// Process-wide map, and every access locks on this instance. Ids are compared ordinally.
        /// </summary>
        private static readonly Dictionary<string, byte[]> RuntimeKeys =
            new Dictionary<string, byte[]>(StringComparer.Ordinal);

        private static byte[] GetContentKey(string keyId)
        {
            keyId = NormalizeKeyId(keyId);
            lock (RuntimeKeys)
            {
                // Returns a copy so the caller can zero it without destroying the stored key.
                if (RuntimeKeys.TryGetValue(keyId, out var v)) return (byte[])v.Clone();
            }
            // Thrown when no key is registered under the normalized id.
            throw new DictionaryKeyUnavailableException(keyId);
        }

        /// <summary>
        /// Xom 32 baytli kontent kalitini berilgan <paramref name="keyId"/> uchun ro'yxatdan o'tkazadi.
        /// Agar shu keyId allaqachon ro'yxatda bo'lsa, yangi kalit uning o'rniga yoziladi.
        /// </summary>
        /// <param name="keyId">Kalit identifikatori (bo'sh emas; masalan <see cref="CurrentKeyId"/>).</param>
        /// <param name="contentKey">aniq 32 bayt AES-256 kaliti (nusxa olinadi).</param>
        /// <exception cref="ArgumentNullException">keyId null yoki bo'sh bo'lsa.</exception>
        /// <exception cref="ArgumentException">contentKey null yoki 32 bayt bo'lmasa.</exception>
        public static void RegisterContentKey(string keyId, byte[] contentKey)
        {
            if (string.IsNullOrEmpty(keyId)) throw new ArgumentNullException("keyId");
            if (contentKey == null || contentKey.Length != DictionaryCrypto.KeySize)
                throw new ArgumentException("Kalit 32 bayt bo'lishi kerak.", "contentKey");

            lock (RuntimeKeys)
            {
                // Stored as a copy, so clearing the caller's array later does not affect it.
                RuntimeKeys[keyId] = (byte[])contentKey.Clone();
            }
        }

        /// <summary>
        /// Xotiradagi barcha xom kontent kalitlarini nolga tozalab, ro'yxatni bo'shatadi.
        /// Shundan keyin kalit so'ralganda <see cref="DictionaryKeyUnavailableException"/> tashlanadi.
        /// </summary>
        public static void ClearRuntimeKeys()
        {
            lock (RuntimeKeys)
            {
                // Buffers are zeroed before removal so the key bytes do not linger in the dropped
                // arrays.
                foreach (byte[] buf in RuntimeKeys.Values)
                    Array.Clear(buf, 0, buf.Length);
                RuntimeKeys.Clear();
            }
        }

        /// <summary>
        /// Berilgan keyId uchun xom kontent kalitini nolga tozalab, ro'yxatdan chiqaradi;
        /// kalit bo'lmasa — hech narsa qilmaydi.
        /// </summary>
        /// <param name="keyId">O'chiriladigan keyId.</param>
        internal static void UnregisterContentKey(string keyId)
        {
            lock (RuntimeKeys)
            {
                // Removing an id that is not registered does nothing.
                if (RuntimeKeys.TryGetValue(keyId, out var buf))
                    Array.Clear(buf, 0, buf.Length);
                RuntimeKeys.Remove(keyId);
            }
        }

        /// <summary>
        /// Berilgan keyId uchun xom kontent kaliti ro'yxatda bormi (bo'sh keyId — <see cref="CurrentKeyId"/>).
        /// </summary>
        /// <param name="keyId">Kalit identifikatori.</param>
        public static bool HasKey(string keyId)
        {
            keyId = NormalizeKeyId(keyId);
            lock (RuntimeKeys) return RuntimeKeys.ContainsKey(keyId);
        }

        private static string NormalizeKeyId(string keyId)
        {
            // Null and empty both map to CurrentKeyId.
            return string.IsNullOrEmpty(keyId) ? CurrentKeyId : keyId;
        }

        /// <summary>32 baytli AES-256 kaliti (keyId uchun ajratilgan).</summary>
        internal static byte[] DeriveEncryptionKey(string keyId)
        {
            var content = GetContentKey(keyId);
            // The info string ties the derived key to its purpose and keyId, so the enc and mac
            // keys from one content key differ. The content copy is zeroed even if HKDF throws.
            try { return DictionaryCrypto.Hkdf(content, HkdfSalt, "enc|" + (keyId ?? CurrentKeyId), 32); }
            finally { Array.Clear(content, 0, content.Length); }
        }

        /// <summary>32 baytli HMAC-SHA256 kaliti (keyId uchun ajratilgan; shifrlash kalitidan farqli).</summary>
        internal static byte[] DeriveMacKey(string keyId)
        {
            var content = GetContentKey(keyId);
            // Same content key as the encryption key but with "mac|" info, giving a separate
            // 32-byte key.
            try { return DictionaryCrypto.Hkdf(content, HkdfSalt, "mac|" + (keyId ?? CurrentKeyId), 32); }
            finally { Array.Clear(content, 0, content.Length); }
        }

        /// <summary>
        /// Xom kalitdan to'g'ridan HKDF hosilasi.
        /// </summary>
        /// <param name="rawKey">Xom kontent kaliti (null bo'lmasligi kerak).</param>
        /// <param name="purpose">HKDF "info" satri — "enc|v1" yoki "mac|v1" kabi domen belgisi.</param>
        /// <exception cref="ArgumentNullException">rawKey null bo'lsa.</exception>
        internal static byte[] DeriveFromRaw(byte[] rawKey, string purpose)
        {
            if (rawKey == null) throw new ArgumentNullException("rawKey");
            // Uses the same salt as the keyId-based methods, so purpose "enc|v1" with the v1
            // content key gives the same bytes as DeriveEncryptionKey("v1").
            return DictionaryCrypto.Hkdf(rawKey, HkdfSalt, purpose, 32);
        }
    }

    /// <summary>
    /// Lug'at paketi uchun xom kontent kaliti ro'yxatda bo'lmaganda tashlanadigan istisno.
    /// <see cref="NotSupportedException"/>'dan meros oladi (IOException emas).
    /// </summary>
    public sealed class DictionaryKeyUnavailableException : NotSupportedException
    {
        /// <summary>Kalit identifikatori (masalan <see cref="DictionaryKeys.CurrentKeyId"/>).</summary>
        public string KeyId { get; }

        /// <param name="keyId">Kalit identifikatori (keyId qiymati xabarga ham yoziladi).</param>
        public DictionaryKeyUnavailableException(string keyId)
            : base("Lug'at paketi uchun kalit yo'q (keyId=" + keyId + "). Faol litsenziya kerak.")
        {
            // GetContentKey normalizes before throwing, so a null or empty id arrives here as
            // CurrentKeyId.
            KeyId = keyId;
        }
    }
}
