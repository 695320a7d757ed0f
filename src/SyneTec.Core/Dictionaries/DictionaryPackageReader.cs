/*
 * Parses a package held wholly in memory. Open checks the 16-byte preamble, verifies the RSA
 * signature over the header JSON bytes when a certificate is given, deserializes the header, and
 * bounds-checks every section against the payload. It then keeps the byte array, the payload start
 * and the header. Each later ReadSection call derives the encryption and MAC keys from the
 * header's keyId through DictionaryKeys, checks the HMAC before decrypting, inflates to
 * plainLength and compares the hash. Open needs no content key; a key must be registered only
 * before sections are read.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Newtonsoft.Json;

namespace SyneTec.Core.Dictionaries
{
    /// <summary>
    /// Lug'at paketini (<c>uzdict.bin</c>) ochadi, RSA imzosi va har bir bo'lim himoyasini
    /// tekshiradi.
    ///
    /// O'qish tartibi:
    ///   1) magic, format versiyasi, sarlavha va imzo uzunliklari chegara ichidami tekshiriladi;
    ///   2) sertifikat berilgan bo'lsa — sarlavha JSON imzosi (SHA-256, PKCS#1 v1.5) tekshiriladi;
    ///   3) sarlavha o'qiladi, har bo'limning offset+length payload chegarasidami tekshiriladi;
    ///   4) bo'lim o'qilganda: HMAC (nom+IV+ciphertext) tenglashtirish -> AES deshifr ->
    ///      deflate ochish -> plainLength va plainSha256 tekshirish.
    /// </summary>
    public sealed class DictionaryPackageReader
    {
        /// <summary>
        /// The whole package stays in memory; sections are copied out of it on each read.
        /// </summary>
        private readonly byte[] _file;
        /// <summary>
        /// Absolute index where the payload begins; section offsets in the header are relative to
        /// it.
        /// </summary>
        private readonly int _payloadOffset;

        /// <summary>Tekshirilgan sarlavha.</summary>
        public DictionaryPackageHeader Header { get; }

        /// <summary>Lug'at versiyasi (masalan "uz-UZ v2026.07.12").</summary>
        public string DictVersion { get { return Header?.DictVersion; } }

        /// <summary>
        /// Private, so every instance comes from Open and has already passed the preamble,
        /// signature and bounds checks.
        /// </summary>
        private DictionaryPackageReader(byte[] file, int payloadOffset, DictionaryPackageHeader header)
        {
            _file = file;
            _payloadOffset = payloadOffset;
            Header = header;
        }

        // ----------------------------------------------------------- o'qish

        public static DictionaryPackageReader Open(byte[] packageBytes, X509Certificate2 publicCert)
        {
            if (packageBytes == null) throw new ArgumentNullException("packageBytes");
            // A buffer shorter than 16 bytes cannot hold magic, version and both length fields.
            if (packageBytes.Length < DictionaryPackageFormat.PreambleLength)
                throw new InvalidDataException("Lug'at paketi juda qisqa.");

            // ------------------------------------------------------------ preamble
            for (int i = 0; i < DictionaryPackageFormat.Magic.Length; i++)
                if (packageBytes[i] != DictionaryPackageFormat.Magic[i])
                    throw new InvalidDataException("Lug'at paketi tanilmadi (magic mos emas).");

            // Little-endian at bytes 6-7. Versions up to the current one are accepted and newer
            // ones rejected, so 0 and 1 both pass.
            ushort formatVersion = ReadUInt16(packageBytes, 6);
            if (formatVersion > DictionaryPackageFormat.CurrentFormatVersion)
                throw new InvalidDataException("Lug'at paketi formati juda yangi (v" + formatVersion + "). Plaginni yangilash kerak.");

            // Header length is read from bytes 8-11 and signature length from bytes 12-15, both as
            // signed little-endian values. A top byte of 0x80 or more reads as negative and fails
            // the checks below.
            int headerLength = ReadInt32(packageBytes, 8);
            int signatureLength = ReadInt32(packageBytes, 12);
            // The header is limited to 1 MiB and the signature to 1024 bytes, and both must be
            // non-zero.
            if (headerLength <= 0 || headerLength > DictionaryPackageFormat.MaxHeaderLength)
                throw new InvalidDataException("Sarlavha uzunligi noto'g'ri: " + headerLength);
            if (signatureLength <= 0 || signatureLength > DictionaryPackageFormat.MaxSignatureLength)
                throw new InvalidDataException("Imzo uzunligi noto'g'ri: " + signatureLength);

            // Example: headerLength 200 and signatureLength 256 put the header at 16, the
            // signature at 216 and the payload at 472. The sums are computed in long, and a
            // payload of zero length is accepted.
            long headerOffset = DictionaryPackageFormat.PreambleLength;
            long signatureOffset = headerOffset + headerLength;
            long payloadOffset = signatureOffset + signatureLength;
            if (payloadOffset > packageBytes.Length)
                throw new InvalidDataException("Lug'at paketi tugab qolgan (payload yo'q).");

            // ------------------------------------------------------------ imzo
            if (publicCert != null)
            {
                // The certificate must carry an RSA public key; any other key type gives null and
                // is rejected.
                using (var rsa = publicCert.GetRSAPublicKey())
                {
                    if (rsa == null) throw new InvalidDataException("Sertifikatda RSA ochiq kaliti yo'q.");

                    // The signature covers the header bytes exactly as stored, before any JSON
                    // parsing, so changing any header byte, including any section offset, IV or
                    // MAC, fails verification.
                    byte[] headerBytes = new byte[headerLength];
                    Buffer.BlockCopy(packageBytes, (int)headerOffset, headerBytes, 0, headerLength);
                    byte[] signature = new byte[signatureLength];
                    Buffer.BlockCopy(packageBytes, (int)signatureOffset, signature, 0, signatureLength);

                    // Must match the writer's SignData settings: SHA-256 with PKCS#1 v1.5 padding.
                    if (!rsa.VerifyData(headerBytes, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                        throw new InvalidDataException("Lug'at paketining imzosi mos kelmadi — fayl o'zgartirilgan yoki SyneTec'dan emas.");
                }
            }

            DictionaryPackageHeader header;
            try
            {
                // Any parse exception is wrapped as InvalidDataException so callers see one
                // failure type for a malformed header.
                header = JsonConvert.DeserializeObject<DictionaryPackageHeader>(
                    Encoding.UTF8.GetString(packageBytes, (int)headerOffset, headerLength));
            }
            catch (Exception exception)
            {
                throw new InvalidDataException("Lug'at paketi sarlavhasini o'qib bo'lmadi.", exception);
            }

            // A header with no sections is rejected, matching the writer's refusal to produce one.
            if (header == null || header.Sections == null || header.Sections.Count == 0)
                throw new InvalidDataException("Lug'at paketi sarlavhasi bo'sh.");

            // bo'limlar faqat payload ichida yashaydi
            long payloadAvailable = packageBytes.Length - payloadOffset;

            // Example: with 500 payload bytes, a section at offset 400 with length 112 ends at 512
            // and is rejected. This makes the later BlockCopy in ReadSection stay inside the file.
            foreach (var section in header.Sections)
            {
                if (section == null || string.IsNullOrEmpty(section.Name))
                    throw new InvalidDataException("Paketda nomsiz bo'lim bor.");
                if (section.Offset < 0 || section.Length < 0 ||
                    section.Offset + section.Length > payloadAvailable)
                    throw new InvalidDataException("Paket bo'limi fayl chegarasidan chiqib ketdi: " + section.Name);
                // A negative plainLength is rejected here; otherwise Inflate would throw
                // ArgumentOutOfRangeException later.
                if (section.PlainLength < 0)
                    throw new InvalidDataException("Paket bo'limining uzunligi manfiy: " + section.Name);
            }

            // The cast is in range because payloadOffset was checked not to exceed the array
            // length.
            return new DictionaryPackageReader(packageBytes,
                (int)payloadOffset, header);
        }

        public static DictionaryPackageReader OpenFile(string path, X509Certificate2 publicCert)
        {
            // Reads the entire file into memory before any checks.
            return Open(File.ReadAllBytes(path), publicCert);
        }

        // ----------------------------------------------------------- bo'lim

        /// <summary>Paketda <paramref name="name"/> bo'limi bormi.</summary>
        public bool HasSection(string name)
        {
            // Ordinal name lookup; returns true when any section has this exact name.
            return Header.FindSection(name) != null;
        }

        /// <summary>
        /// Bo'limni to'liq o'qiydi va himoyasini tekshiradi.
        /// HMAC mos kelmasa — darhol xato; deshifrlash muvaffaqiyatsiz bo'lsa —
        /// "kalit mos kelmadi" ko'rinishidagi xato.
        /// </summary>
        public byte[] ReadSection(string name)
        {
            // An unknown name is reported as InvalidDataException.
            var meta = Header.FindSection(name);
            if (meta == null)
                throw new InvalidDataException("Lug'at paketida '" + name + "' bo'limi yo'q.");

            byte[] iv, mac, plainHash;
            try
            {
                // Missing fields decode as empty arrays. An empty IV then fails the length check,
                // and an empty MAC fails the comparison against the 32-byte expected tag.
                iv = Convert.FromBase64String(meta.Iv ?? "");
                mac = Convert.FromBase64String(meta.Mac ?? "");
                plainHash = Convert.FromBase64String(meta.PlainSha256 ?? "");
            }
            catch (FormatException exception)
            {
                throw new InvalidDataException("Bo'lim metama'lumoti buzilgan: " + name, exception);
            }
            if (iv.Length != DictionaryCrypto.IvSize)
                throw new InvalidDataException("Bo'lim IV uzunligi noto'g'ri: " + name);

            // Bounds were validated in Open, so this copy stays within the file.
            var cipherText = new byte[meta.Length];
            Buffer.BlockCopy(_file, _payloadOffset + (int)meta.Offset, cipherText, 0, meta.Length);

            // kalitlar sarlavhadagi keyId bo'yicha hosil qilinadi
            byte[] encKey = DictionaryKeys.DeriveEncryptionKey(Header.KeyId);
            // Both derivations throw DictionaryKeyUnavailableException when no content key is
            // registered for the header's keyId. They run before the try, so that exception
            // reaches the caller unwrapped.
            byte[] macKey = DictionaryKeys.DeriveMacKey(Header.KeyId);
            try
            {
                // 1) avval HMAC (deshifrlashdan oldin — padding-oracle ham mumkin emas)
                byte[] expected = DictionaryCrypto.ComputeMac(macKey, meta.Name, iv, cipherText);
                // The tag is checked before decryption, so altered ciphertext or IV never reaches
                // the AES padding check. The section name is part of the tag, so a section moved
                // under another name fails here.
                if (!DictionaryCrypto.FixedTimeEquals(mac, expected))
                    throw new InvalidDataException("Lug'at bo'limining butunligi buzilgan (HMAC): " + name);

                // 2) deshifr + ochish + xesh tekshiruvi
                byte[] compressed = DictionaryCrypto.Decrypt(encKey, iv, cipherText);
                // Inflate enforces the exact plainLength from the signed header.
                byte[] plain = DictionaryCrypto.Inflate(compressed, meta.PlainLength);
                // The intermediate compressed bytes are zeroed once they are no longer needed.
                Array.Clear(compressed, 0, compressed.Length);
                // The hash comparison runs only when the header carries a non-empty plainSha256.
                if (plainHash.Length != 0 && !DictionaryCrypto.FixedTimeEquals(plainHash, DictionaryCrypto.Sha256(plain)))
                    throw new InvalidDataException("Lug'at bo'limining xeshi mos kelmadi: " + name);

                // The caller owns the returned plaintext.
                return plain;
            }
            catch (CryptographicException exception)
            {
                // AES deshifr xatosi — mos bo'lmagan kalit yoki buzilgan padding
                throw new InvalidDataException("Lug'at bo'limini deshifrlab bo'lmadi (kalit mos kelmadi?): " + name, exception);
            }
            finally
            {
                // The derived keys are zeroed whether the read succeeds or throws.
                Array.Clear(encKey, 0, encKey.Length);
                Array.Clear(macKey, 0, macKey.Length);
            }
        }

        /// <summary>Bo'limni faqat o'qish uchun <see cref="MemoryStream"/> sifatida ochadi.</summary>
        public Stream OpenSection(string name)
        {
            // Each call decrypts and inflates the section again; the stream wraps the result
            // read-only.
            return new MemoryStream(ReadSection(name), writable: false);
        }

        private static ushort ReadUInt16(byte[] b, int offset)
        {
            // Little-endian: bytes 0x01, 0x00 give 1.
            return (ushort)(b[offset] | (b[offset + 1] << 8));
        }

        private static int ReadInt32(byte[] b, int offset)
        {
            // Little-endian: bytes 0xC8, 0x00, 0x00, 0x00 give 200.
            return b[offset] | (b[offset + 1] << 8) | (b[offset + 2] << 16) | (b[offset + 3] << 24);
        }
    }
}
