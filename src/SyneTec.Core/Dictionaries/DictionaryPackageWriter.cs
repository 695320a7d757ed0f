/*
 * Builds a package as one byte array. It first derives the encryption and MAC keys for keyId from
 * the runtime key registry. For each input in order, it deflates the bytes, encrypts them with a
 * fresh random IV, computes the tag, appends the ciphertext to an in-memory payload, and records
 * the metadata in the header. The header is serialized only after all sections are written,
 * because it holds every offset, length, IV and MAC. Its UTF-8 bytes are then RSA-signed, and
 * preamble, header, signature and payload are joined in the layout the reader parses.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;

namespace SyneTec.Core.Dictionaries
{
    /// <summary>
    /// Lug'at paketini (<c>uzdict.bin</c>) yaratish.
    ///
    /// Har bir bo'lim: deflate -> AES-256/CBC/PKCS7 -> HMAC-SHA256 (bo'lim nomi + IV + shifrlangan ma'lumot).
    /// Sarlavha JSON RSA (SHA-256, PKCS#1 v1.5) bilan imzolanadi.
    /// </summary>
    public static class DictionaryPackageWriter
    {
        /// <summary>
        /// One section to pack: its name becomes the section lookup key and is also bound into that
        /// section's MAC.
        /// </summary>
        public sealed class Input
        {
            public string Name { get; }
            public byte[] PlainBytes { get; }
            public string SourceSha256 { get; }

            /// <summary>
            /// The name must be non-empty and the bytes non-null; sourceSha256 is optional and only
            /// copied into the header's SourceHashes.
            /// </summary>
            public Input(string name, byte[] plainBytes, string sourceSha256 = null)
            {
                if (string.IsNullOrEmpty(name)) throw new ArgumentException("Bo'lim nomi bo'sh.", "name");
                Name = name;
                PlainBytes = plainBytes ?? throw new ArgumentNullException("plainBytes");
                SourceSha256 = sourceSha256;
            }
        }

        /// <param name="signingKey">Sarlavha JSON baytlarini imzolovchi RSA kaliti (SHA-256, PKCS#1 v1.5).</param>
        /// <param name="kid">Ichki kalit identifikatori (ixtiyoriy).</param>
        /// <param name="keyId">Kontent kaliti identifikatori (default <see cref="DictionaryKeys.CurrentKeyId"/>).</param>
        public static byte[] Write(IEnumerable<Input> sections, string dictVersion, RSA signingKey,
            string kid = null, DateTime? createdUtc = null, string keyId = DictionaryKeys.CurrentKeyId)
        {
            if (sections == null) throw new ArgumentNullException("sections");
            if (signingKey == null) throw new ArgumentNullException("signingKey");
            // dictVersion must contain a non-blank character; it is stored trimmed.
            if (string.IsNullOrWhiteSpace(dictVersion))
                throw new ArgumentException("dictVersion bo'sh.", "dictVersion");

            // Throws DictionaryKeyUnavailableException when no content key is registered for
            // keyId, so writing needs the same registered key that readers of the package will
            // use.
            byte[] encKey = DictionaryKeys.DeriveEncryptionKey(keyId);
            byte[] macKey = DictionaryKeys.DeriveMacKey(keyId);
            try
            {
                // The header starts empty and is filled during the loop; it cannot be serialized
                // until every section's offset, IV and MAC are known.
                var header = new DictionaryPackageHeader
                {
                    FormatVersion = DictionaryPackageFormat.CurrentFormatVersion,
                    DictVersion = dictVersion.Trim(),
                    CreatedUtc = createdUtc ?? DateTime.UtcNow,
                    KeyId = keyId,
                    Kid = kid,
                    Sections = new List<DictionaryPackageSection>(),
                    SourceHashes = new Dictionary<string, string>(StringComparer.Ordinal)
                };

                using (var payload = new MemoryStream())
                {
                    // One generator supplies a fresh random IV for every section.
                    using (var rng = RandomNumberGenerator.Create())
                    {
                        // Enumerated once, in order; that order fixes both the payload layout and
                        // the Sections list order.
                        foreach (var input in sections)
                        {
                            byte[] compressed = DictionaryCrypto.Deflate(input.PlainBytes);

                            var iv = new byte[DictionaryCrypto.IvSize];
                            rng.GetBytes(iv);

                            // Encrypt-then-MAC: the tag covers the section name, the IV and the
                            // ciphertext, matching what the reader recomputes.
                            byte[] cipherText = DictionaryCrypto.Encrypt(encKey, iv, compressed);
                            byte[] mac = DictionaryCrypto.ComputeMac(macKey, input.Name, iv, cipherText);

                            // Offset is the payload position before this section is appended.
                            // Example: ciphertexts of 112 and 48 bytes get offsets 0 and 112.
                            header.Sections.Add(new DictionaryPackageSection
                            {
                                Name = input.Name,
                                Offset = payload.Position,
                                Length = cipherText.Length,
                                PlainLength = input.PlainBytes.Length,
                                PlainSha256 = Convert.ToBase64String(DictionaryCrypto.Sha256(input.PlainBytes)),
                                Iv = Convert.ToBase64String(iv),
                                Mac = Convert.ToBase64String(mac)
                            });

                            // Only non-empty source hashes are recorded.
                            if (!string.IsNullOrEmpty(input.SourceSha256))
                                header.SourceHashes[input.Name] = input.SourceSha256;

                            payload.Write(cipherText, 0, cipherText.Length);
                        }
                    }
                    // Checked after the loop, so an empty sequence is rejected only after
                    // enumeration.
                    if (header.Sections.Count == 0)
                        throw new ArgumentException("Paketda hech qanday bo'lim yo'q.", "sections");

                    // Formatting.None; the signature covers exactly these serialized bytes, which
                    // are stored unchanged and verified as stored by the reader.
                    string headerJson = JsonConvert.SerializeObject(header, Formatting.None);
                    byte[] headerBytes = Encoding.UTF8.GetBytes(headerJson);
                    // Rejects a header the reader would refuse for exceeding 1 MiB.
                    if (headerBytes.Length > DictionaryPackageFormat.MaxHeaderLength)
                        throw new InvalidOperationException("Sarlavha juda katta: " + headerBytes.Length);

                    // SHA-256 with PKCS#1 v1.5 padding, matching the reader's VerifyData call.
                    byte[] signature = signingKey.SignData(headerBytes,
                        HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                    // Rejects a signature the reader would refuse for exceeding 1024 bytes.
                    if (signature.Length > DictionaryPackageFormat.MaxSignatureLength)
                        throw new InvalidOperationException("Imzo juda katta: " + signature.Length);

                    byte[] payloadBytes = payload.ToArray();

                    // Capacity is preset to the exact final size.
                    using (var result = new MemoryStream(
                        DictionaryPackageFormat.PreambleLength + headerBytes.Length + signature.Length + payloadBytes.Length))
                    {
                        // Field order must match the reader: magic at 0-5, version at 6-7, header
                        // length at 8-11, signature length at 12-15, then header, signature and
                        // payload.
                        result.Write(DictionaryPackageFormat.Magic, 0, DictionaryPackageFormat.Magic.Length);
                        WriteUInt16(result, DictionaryPackageFormat.CurrentFormatVersion);
                        WriteInt32(result, headerBytes.Length);
                        WriteInt32(result, signature.Length);
                        result.Write(headerBytes, 0, headerBytes.Length);
                        result.Write(signature, 0, signature.Length);
                        result.Write(payloadBytes, 0, payloadBytes.Length);
                        return result.ToArray();
                    }
                }
            }
            finally
            {
                // The derived keys are zeroed whether writing succeeds or throws.
                Array.Clear(encKey, 0, encKey.Length);
                Array.Clear(macKey, 0, macKey.Length);
            }
        }

        /// <summary>
        /// Low byte first: 1 is written as 0x01, 0x00.
        /// </summary>
        private static void WriteUInt16(Stream s, ushort value)
        {
            s.WriteByte((byte)(value & 0xFF));
            s.WriteByte((byte)((value >> 8) & 0xFF));
        }

        /// <summary>
        /// Low byte first: 200 is written as 0xC8, 0x00, 0x00, 0x00.
        /// </summary>
        private static void WriteInt32(Stream s, int value)
        {
            s.WriteByte((byte)(value & 0xFF));
            s.WriteByte((byte)((value >> 8) & 0xFF));
            s.WriteByte((byte)((value >> 16) & 0xFF));
            s.WriteByte((byte)((value >> 24) & 0xFF));
        }

    }
}
