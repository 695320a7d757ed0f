using System;

namespace SyneTec.Core.Dictionaries
{
    /// <summary>
    /// Lug'at paketi (<c>uzdict.bin</c>) formati.
    ///
    ///   [6 B magic "UZDICT"][2 B formatVersion LE][4 B header uzunligi LE][4 B imzo uzunligi LE]
    ///   [header JSON][imzo][payload (shifrlangan bo'limlar)]
    ///
    /// Header JSON:
    ///   formatVersion  : int                (paket format versiyasi; hozir 1)
    ///   dictVersion    : string             ("uz-UZ v2026.07.12")
    ///   createdUtc     : string (ISO)
    ///   keyId          : string             (kalit identifikatori; hozir "v1")
    ///   kid            : string | null
    ///   sourceHashes   : { bo'lim nomi: sha256 }
    ///   sections       : [ { name: "latin.aff", offset, length, plainLength,
    ///                        plainSha256, iv, mac }, ... ]
    ///
    /// IMZO: RSA, SHA-256, PKCS#1 v1.5 — header JSON baytlari ustida.
    ///
    /// Bo'lim ichi: deflate -> AES-256/CBC/PKCS7 (enc) -> HMAC-SHA256(mac) bo'lim NOMI bilan.
    /// Bo'lim offset'i payload boshidan hisoblanadi.
    /// </summary>
    public static class DictionaryPackageFormat
    {
        /// <summary>
        /// The reader accepts this version and any lower one. A higher version is rejected as too
        /// new.
        /// </summary>
        public const ushort CurrentFormatVersion = 1;

        /// <summary>
        /// 6 + 2 + 4 + 4 = 16, so the header JSON starts at offset 16. All integers are
        /// little-endian.
        /// </summary>
        public const int PreambleLength = 16;   // magic(6) + versiya(2) + sarlavha uzunligi(4) + imzo uzunligi(4)
        /// <summary>
        /// 1 MiB = 1,048,576 bytes, enforced by both writer and reader.
        /// </summary>
        public const int MaxHeaderLength = 1 * 1024 * 1024;
        /// <summary>
        /// An RSA signature is as long as the modulus, so 1024 bytes allows keys up to 8192 bits. A
        /// 2048-bit key gives a 256-byte signature.
        /// </summary>
        public const int MaxSignatureLength = 1024;

        // Bo'lim nomlari.
        public const string SectionLatinAff = "latin.aff";
        /// <summary>
        /// Section names are covered by the HMAC, so renaming a section breaks its MAC check.
        /// </summary>
        public const string SectionLatinDic = "latin.dic";
        public const string SectionCyrillicAff = "cyrillic.aff";
        public const string SectionCyrillicDic = "cyrillic.dic";

        /// <summary>Paket boshidagi belgi: "UZDICT".</summary>
        public static readonly byte[] Magic =
            new byte[] { 0x55, 0x5A, 0x44, 0x49, 0x43, 0x54 };
    }

    /// <summary>Paket sarlavhasi (JSON).</summary>
    public sealed class DictionaryPackageHeader
    {
        /// <summary>Paket format versiyasi (hozir 1).</summary>
        [Newtonsoft.Json.JsonProperty("formatVersion")]
        public int FormatVersion { get; set; } = DictionaryPackageFormat.CurrentFormatVersion;

        /// <summary>Lug'at versiyasi (masalan "uz-UZ v2026.07.12").</summary>
        [Newtonsoft.Json.JsonProperty("dictVersion")]
        public string DictVersion { get; set; }

        /// <summary>Yaratilgan vaqti (UTC).</summary>
        [Newtonsoft.Json.JsonProperty("createdUtc")]
        public DateTime CreatedUtc { get; set; }

        /// <summary>Kalit identifikatori.</summary>
        [Newtonsoft.Json.JsonProperty("keyId")]
        public string KeyId { get; set; }

        /// <summary>Ichki kalit identifikatori (ixtiyoriy).</summary>
        [Newtonsoft.Json.JsonProperty("kid")]
        public string Kid { get; set; }

        /// <summary>Bo'lim nomi -> manba faylining SHA-256.</summary>
        [Newtonsoft.Json.JsonProperty("sourceHashes")]
        public System.Collections.Generic.Dictionary<string, string> SourceHashes { get; set; }

        /// <summary>Bo'limlar ro'yxati.</summary>
        [Newtonsoft.Json.JsonProperty("sections")]
        public System.Collections.Generic.List<DictionaryPackageSection> Sections { get; set; }
            = new System.Collections.Generic.List<DictionaryPackageSection>();

        /// <summary>
        /// Ordinal, case-sensitive match. With duplicate names the first entry wins, and a null
        /// list returns null.
        /// </summary>
        public DictionaryPackageSection FindSection(string name)
        {
            var list = Sections;
            if (list == null) return null;
            for (int i = 0; i < list.Count; i++)
                if (string.Equals(list[i].Name, name, StringComparison.Ordinal)) return list[i];
            return null;
        }
    }

    /// <summary>Bitta bo'lim metama'lumoti.</summary>
    public sealed class DictionaryPackageSection
    {
        /// <summary>Bo'lim nomi (masalan "latin.aff").</summary>
        [Newtonsoft.Json.JsonProperty("name")]
        public string Name { get; set; }

        /// <summary>Payload boshidan offset (bayt).</summary>
        [Newtonsoft.Json.JsonProperty("offset")]
        public long Offset { get; set; }

        /// <summary>Shifrlangan uzunlik.</summary>
        [Newtonsoft.Json.JsonProperty("length")]
        public int Length { get; set; }

        /// <summary>Ochiq (siqilmagan) uzunlik.</summary>
        [Newtonsoft.Json.JsonProperty("plainLength")]
        public int PlainLength { get; set; }

        /// <summary>Ochiq ma'lumotning SHA-256 (base64).</summary>
        [Newtonsoft.Json.JsonProperty("plainSha256")]
        public string PlainSha256 { get; set; }

        /// <summary>Tasodifiy 16-baytlik IV (base64).</summary>
        [Newtonsoft.Json.JsonProperty("iv")]
        public string Iv { get; set; }

        /// <summary>HMAC-SHA256 (base64) — bo'lim NOMI + IV + shifrlangan ma'lumot ustida.</summary>
        [Newtonsoft.Json.JsonProperty("mac")]
        public string Mac { get; set; }
    }
}
