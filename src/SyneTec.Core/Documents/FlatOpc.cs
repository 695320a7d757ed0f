/*
 * Rebuilds a binary ZIP package from a single Flat OPC XML string, where each pkg:part element
 * carries its part name, content type and either inline XML or base64 bytes. The XML is parsed
 * once, every part becomes a ZIP entry in document order, and the content-type information
 * gathered along the way is written last as [Content_Types].xml. Non-XML content types are
 * registered as extension defaults the first time an extension appears, while XML parts and later
 * repeats become per-part overrides.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using System.IO.Compression;

namespace SyneTec.Core.Documents
{
    /// <summary>
    /// Flat OPC shaklidagi paket XML'ni asl OOXML paketiga (ZIP) aylantiradi.
    /// </summary>
    public static class FlatOpc
    {
        /// <summary>pkg: nom maydoni — Flat OPC'ning o'ziniki.</summary>
        private static readonly XNamespace Pkg =
            "http://schemas.microsoft.com/office/2006/xmlPackage";

        /// <summary>
        /// Flat OPC shaklidagi paket XML matnidan ZIP (.docx) baytlarini tuzadi.
        /// </summary>
        /// <param name="flatOpcXml">Paket XML'ining matnli ko'rinishi.</param>
        /// <returns>Qayta yigilgan .docx baytlari.</returns>
        public static byte[] ToPackage(string flatOpcXml)
        {
            // Null and empty input are both rejected before any parsing happens.
            if (string.IsNullOrEmpty(flatOpcXml)) throw new ArgumentException("Bo'sh XML.", nameof(flatOpcXml));

            // With DTD processing prohibited and no resolver, input that contains a DOCTYPE throws
            // an XmlException instead of being loaded.
            var settings = new XmlReaderSettings
            {
                // DTD'ni umuman taqiqlash.
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null
            };
            XDocument doc;
            using (var rd = XmlReader.Create(new StringReader(flatOpcXml), settings))
                doc = XDocument.Load(rd, LoadOptions.PreserveWhitespace);

            // A missing root or a root with no pkg:part children gives an empty list, and both
            // cases end in the exception below.
            var parts = doc.Root?.Elements(Pkg + "part").ToList() ?? new List<XElement>();
            if (parts.Count == 0)
                throw new InvalidDataException("Flat OPC qismlari topilmadi.");

            // --- (1) Asosiy qism uchun ekstensiya bo'yicha standart turlar ---
            // Flat OPC'dagi HAR BIR qism o'zining MIME turi bilan ko'chiriladi, bunda
            // .rels va .xml'ga o'xshagan asosiy turlarda esa qat'iy standartga rioya qilinadi.
            var defaults = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["rels"] = "application/vnd.openxmlformats-package.relationships+xml",
                ["xml"]  = "application/xml",
            };
            // Each override pairs a part name, which keeps its leading slash, with that part's own
            // content type.
            var overrides = new List<KeyValuePair<string, string>>();

            using (var ms = new MemoryStream())
            {
                using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, leaveOpen: true))
                {
                    foreach (var part in parts)
                    {
                        var name = (string)part.Attribute(Pkg + "name") ?? "";
                        var contentType = (string)part.Attribute(Pkg + "contentType") ?? "application/octet-stream";
                        // A missing name becomes "" and fails the leading-slash test. Any ".." is
                        // refused so that entry paths cannot step out of the package.
                        if (!name.StartsWith("/") || name.Contains(".."))
                            throw new InvalidDataException("Noto'g'ri qism nomi: " + name);

                        string ext = Path.GetExtension(name).TrimStart('.');
                        // Relationship parts are never listed individually; they rely on the
                        // "rels" default seeded above.
                        if (!name.EndsWith(".rels", StringComparison.OrdinalIgnoreCase))
                        {
                            // Worked example: /word/media/image1.png with image/png registers
                            // defaults["png"]; /word/media/image2.png then finds "png" already
                            // present and becomes an override, as does /word/document.xml whose
                            // type ends in +xml.
                            if (ext.Length > 0 && !defaults.ContainsKey(ext) &&
                                !contentType.EndsWith("+xml") && contentType != "application/xml")
                            {
                                // Xml emas turdagi asosiy standart — ro'yxatga olamiz
                                // (masalan, <binaryData> bilan saqlanadigan rasmlar).
                                defaults[ext] = contentType;
                            }
                            else
                            {
                                overrides.Add(new KeyValuePair<string, string>(name, contentType));
                            }
                        }

                        // ZIP entry names have no leading slash, so "/word/document.xml" is stored
                        // as "word/document.xml".
                        var entry = zip.CreateEntry(name.Substring(1), CompressionLevel.Optimal);
                        using (var os = entry.Open())
                        {
                            var xmlData = part.Element(Pkg + "xmlData");
                            var binData = part.Element(Pkg + "binaryData");
                            if (xmlData != null)
                            {
                                var inner = xmlData.Elements().FirstOrDefault();
                                // An xmlData element with no child element leaves the entry empty
                                // and moves on to the next part.
                                if (inner == null) continue;
                                // Only the first child element is written out, under a UTF-8
                                // declaration. Whitespace survives because the source was loaded
                                // with PreserveWhitespace.
                                var payload = new XDocument(new XDeclaration("1.0", "UTF-8", "yes"), inner);
                                // UTF8Encoding(false) writes no byte-order mark.
                                using (var xw = XmlWriter.Create(os, new XmlWriterSettings
                                {
                                    Encoding = new UTF8Encoding(false),
                                    OmitXmlDeclaration = false
                                }))
                                {
                                    payload.Save(xw);
                                }
                            }
                            else if (binData != null)
                            {
                                // Invalid base64 makes Convert.FromBase64String throw a
                                // FormatException, which propagates to the caller. A part with
                                // neither xmlData nor binaryData yields an empty entry.
                                var bytes = Convert.FromBase64String(binData.Value);
                                os.Write(bytes, 0, bytes.Length);
                            }
                        }
                    }

                    // --- (2) [Content_Types].xml ni shakllantiramiz ---
                    var types = new XElement(
                        XName.Get("Types", "http://schemas.openxmlformats.org/package/2006/content-types"));
                    // This is the same namespace as the Types element, so the Default and Override
                    // children share its namespace.
                    XNamespace ct = "http://schemas.openxmlformats.org/package/2006/content-types";
                    foreach (var kv in defaults)
                        types.Add(new XElement(ct + "Default",
                            new XAttribute("Extension", kv.Key),
                            new XAttribute("ContentType", kv.Value)));
                    foreach (var kv in overrides)
                        types.Add(new XElement(ct + "Override",
                            new XAttribute("PartName", kv.Key),
                            new XAttribute("ContentType", kv.Value)));

                    // The content-types entry is created after all parts, once defaults and
                    // overrides are complete.
                    var ctEntry = zip.CreateEntry("[Content_Types].xml", CompressionLevel.Optimal);
                    using (var os = ctEntry.Open())
                    using (var xw = XmlWriter.Create(os, new XmlWriterSettings
                    {
                        Encoding = new UTF8Encoding(false)
                    }))
                    {
                        new XDocument(new XDeclaration("1.0", "UTF-8", "yes"), types).Save(xw);
                    }
                }

                // The inner using has already closed the archive, writing its central directory.
                // leaveOpen kept the stream alive so it can be copied here.
                return ms.ToArray();
            }
        }
    }
}
