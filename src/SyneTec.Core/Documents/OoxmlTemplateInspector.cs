/*
 * Vets an uploaded byte array as a Word package and returns either a failure code with a message
 * or the accepted bytes. Inspect first checks size and the ZIP signature, then walks the entries
 * for counts, expanded size, compression ratio, names and file types. It next checks content
 * types, every relationships part and the presence of the main part, and turns a template into a
 * document by rewriting its main content type. ReadParagraphs and ReadFirstImage pull preview text
 * and one picture from the header or body, swallowing any error. Shared helpers resolve
 * relationship ids to entry paths and parse XML with DTDs prohibited and size caps.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

namespace SyneTec.Core.Documents
{
    /// <summary>
    /// Andoza ichini xavfsizlik nuqtai nazaridan tekshirish natijasi.
    /// </summary>
    public sealed class TemplateInspection
    {
        /// <summary>
        /// Ok becomes true only through Pass. Problem and Code are set only through Fail, and
        /// Document stays null on failure.
        /// </summary>
        public bool Ok { get; private set; }
        public string Problem { get; private set; }
        public TemplateProblem Code { get; private set; }
        /// <summary>Andozadan asosiy hujjatga aylantirilganmi.</summary>
        public bool WasTemplate { get; private set; }
        /// <summary>Tekshiruvdan (zarur bo'lsa tuzatilgan) o'tgan asl fayl baytlari.</summary>
        public byte[] Document { get; private set; }

        internal static TemplateInspection Fail(TemplateProblem code, string problem) =>
            new TemplateInspection { Code = code, Problem = problem };
        internal static TemplateInspection Pass(byte[] doc, bool wasTemplate) =>
            new TemplateInspection { Ok = true, Document = doc, WasTemplate = wasTemplate };
    }

    /// <summary>
    /// Filled by ReadPart: Align comes from w:jc and defaults to "left". Bold is true when any
    /// non-blank run was bold, and IsHeader is set afterwards by ReadParagraphs.
    /// </summary>
    public sealed class PreviewParagraph
    {
        public string Text { get; set; }
        public string Align { get; set; }
        public bool Bold { get; set; }
        public bool IsHeader { get; set; }
    }

    public static class OoxmlTemplateInspector
    {
        /// <summary>
        /// 15 MB, which is 15,728,640 bytes.
        /// </summary>
        public const long DefaultMaxBytes = 15L * 1024 * 1024;
        /// <summary>
        /// Compared against the running sum of declared uncompressed entry lengths.
        /// </summary>
        private const long MaxUncompressedTotal = 250L * 1024 * 1024; // ZIP-bomba himoyasi
        private const int MaxEntries = 4000;
        /// <summary>
        /// Applied with integer division to entries over 1 MB: a 2 MB entry stored in 10 KB gives
        /// 2,097,152 / 10,240 = 204, which is over 120 and is refused.
        /// </summary>
        private const int MaxRatio = 120;

        /// <summary>
        /// Matched exactly against Path.GetExtension of the lowercased entry name. The ".bin"
        /// extension is still allowed under printerSettings.
        /// </summary>
        private static readonly string[] ForbiddenExtensions =
        {
            ".exe", ".dll", ".js", ".jse", ".vbs", ".vbe", ".bat", ".cmd", ".ps1",
            ".scr", ".hta", ".jar", ".msi", ".com", ".lnk", ".pif", ".cpl", ".wsf",
            ".wsh", ".reg", ".docm", ".dotm", ".xlsm", ".xltm", ".pptm", ".potm",
            ".ppsm", ".xlam", ".ppam", ".bin"
        };

        /// <summary>
        /// Checked with EndsWith against the Type of external relationships only.
        /// </summary>
        private static readonly string[] ForbiddenExternalTypes =
        {
            "/attachedTemplate", "/subDocument", "/frame", "/oleObject", "/aFChunk",
            "/package", "/image", "/control", "/externalLinkPath", "/printerSettings"
        };

        private const string CtDocument = "application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml";
        private const string CtTemplate = "application/vnd.openxmlformats-officedocument.wordprocessingml.template.main+xml";
        private const string NsW = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";

        public static TemplateInspection Inspect(byte[] data, long maxBytes = DefaultMaxBytes)
        {
            if (data == null || data.Length == 0)
                return TemplateInspection.Fail(TemplateProblem.Empty, "Fayl bo'sh.");
            // The message shows whole megabytes, so the default limit reads "15 MB".
            if (data.Length > maxBytes)
                return TemplateInspection.Fail(TemplateProblem.TooLarge, $"Fayl juda katta ({maxBytes / 1024 / 1024} MB dan oshmasin).");
            // Every ZIP local file header starts with the bytes "PK".
            if (data.Length < 4 || data[0] != 0x50 || data[1] != 0x4B) // "PK"
                return TemplateInspection.Fail(TemplateProblem.NotWord, "Bu Word hujjati (.docx) emas yoki fayl buzilgan.");

            // Exceptions raised while reading are turned into Corrupt results by the catch clauses
            // below.
            try
            {
                bool wasTemplate;
                using (var ms = new MemoryStream(data, false))
                using (var zip = new ZipArchive(ms, ZipArchiveMode.Read))
                {
                    if (zip.Entries.Count > MaxEntries)
                        return TemplateInspection.Fail(TemplateProblem.Corrupt, "Fayl tuzilishi g'ayrioddiy (juda ko'p qism).");

                    long total = 0;
                    foreach (var e in zip.Entries)
                    {
                        // ZIP-slip va g'ayrioddiy nom belgilari (":").
                        var n = e.FullName.Replace('\\', '/');
                        // Backslashes are normalized first, so "..\" is caught along with "../". A
                        // leading slash or any colon is also refused.
                        if (n.StartsWith("/") || n.Contains("../") || n.Contains(":"))
                            return TemplateInspection.Fail(TemplateProblem.Corrupt, "Fayl tuzilishi noto'g'ri.");

                        // This relies on the lengths declared in the archive directory, so nothing
                        // is decompressed to check size.
                        total += e.Length;
                        if (total > MaxUncompressedTotal)
                            return TemplateInspection.Fail(TemplateProblem.TooLarge, "Fayl ochilganda juda katta bo'lib ketadi.");
                        if (e.Length > 1 * 1024 * 1024 && e.CompressedLength > 0 && e.Length / e.CompressedLength > MaxRatio)
                            return TemplateInspection.Fail(TemplateProblem.TooLarge, "Fayl ochilganda juda katta bo'lib ketadi.");

                        var lower = n.ToLowerInvariant();

                        if (lower.EndsWith("vbaproject.bin") || lower.EndsWith("vbadata.xml"))
                            return TemplateInspection.Fail(TemplateProblem.Macros, "Makrosli hujjatlar qabul qilinmaydi. Faylni makroslarsiz (.docx) saqlab, qayta yuklang.");

                        if (lower.Contains("/activex/"))
                            return TemplateInspection.Fail(TemplateProblem.ActiveX, "ActiveX boshqaruvli hujjatlar qabul qilinmaydi.");

                        // “printerSettings” qismidagi .bin faylga ruxsat beriladi.
                        var ext = Path.GetExtension(lower);
                        bool isPrinterSettings = ext == ".bin" && lower.Contains("/printersettings/");
                        if (!isPrinterSettings && Array.IndexOf(ForbiddenExtensions, ext) >= 0)
                            return TemplateInspection.Fail(ext == ".bin" ? TemplateProblem.OleObject : TemplateProblem.ForbiddenFile,
                                ext == ".bin"
                                    ? "Hujjat ichida OLE obyekt bor (masalan eski formula muharriri). Xavfsizlik uchun bunday fayllar qabul qilinmaydi — obyektni rasmga aylantirib qayta saqlang."
                                    : "Hujjat ichida ruxsat etilmagan fayl bor (" + ext + ").");
                    }

                    var ctEntry = zip.GetEntry("[Content_Types].xml");
                    if (ctEntry == null)
                        return TemplateInspection.Fail(TemplateProblem.NotWord, "Bu Word hujjati (.docx) emas yoki fayl buzilgan.");
                    var ct = ReadText(ctEntry);

                    // A raw substring search of the content-types text, so any content type
                    // containing macroEnabled is refused.
                    if (ct.IndexOf("macroEnabled", StringComparison.OrdinalIgnoreCase) >= 0)
                        return TemplateInspection.Fail(TemplateProblem.Macros, "Makrosli hujjatlar qabul qilinmaydi. Faylni makroslarsiz (.docx) saqlab, qayta yuklang.");
                    bool isDocument = ct.IndexOf(CtDocument, StringComparison.OrdinalIgnoreCase) >= 0;
                    // Substring search as well. A template match later decides whether the bytes
                    // are converted.
                    wasTemplate = ct.IndexOf(CtTemplate, StringComparison.OrdinalIgnoreCase) >= 0;
                    if (!isDocument && !wasTemplate)
                        return TemplateInspection.Fail(TemplateProblem.NotWord, "Bu Word hujjati emas (Excel yoki PowerPoint fayli bo'lishi mumkin).");

                    // The whole content-types text must parse, otherwise the XmlException turns
                    // into Corrupt. This runs after the substring checks.
                    EnsureXml(ct);

                    // Relationships parts anywhere in the package are checked, and the first
                    // problem found is returned.
                    foreach (var rels in zip.Entries)
                    {
                        if (!rels.FullName.EndsWith(".rels", StringComparison.OrdinalIgnoreCase)) continue;
                        var bad = CheckRelationships(ReadText(rels));
                        if (bad != null) return bad;
                    }

                    if (zip.Entries.FirstOrDefault(e => e.FullName.Equals("word/document.xml", StringComparison.OrdinalIgnoreCase)) == null)
                        return TemplateInspection.Fail(TemplateProblem.Corrupt, "Hujjatning asosiy qismi topilmadi — fayl buzilgan.");
                }

                // Conversion reopens the original bytes after the reading archive is disposed.
                // Plain documents are passed through unchanged.
                return TemplateInspection.Pass(wasTemplate ? ConvertTemplateToDocument(data) : data, wasTemplate);
            }
            catch (InvalidDataException) { return TemplateInspection.Fail(TemplateProblem.Corrupt, "Fayl buzilgan yoki Word hujjati emas."); }
            catch (XmlException) { return TemplateInspection.Fail(TemplateProblem.Corrupt, "Hujjat ichidagi XML buzilgan."); }
            catch (Exception) { return TemplateInspection.Fail(TemplateProblem.Corrupt, "Faylni o'qib bo'lmadi."); }
        }

        /// <summary>
        /// Ko'rib chiqish uchun document.xml'dan xatboshilarni o'qiydi (ixtiyoriy — avval
        /// sahifa tepa qismidan ham). Faqat o'qiydi; xatoda bo'sh ro'yxat qaytadi.
        /// </summary>
        public static IReadOnlyList<PreviewParagraph> ReadParagraphs(byte[] docx, int max = 14, bool includeHeader = false)
        {
            // Returned even after an error, possibly holding the paragraphs read before the
            // failure.
            var list = new List<PreviewParagraph>();
            try
            {
                using (var ms = new MemoryStream(docx, false))
                using (var zip = new ZipArchive(ms, ZipArchiveMode.Read))
                {
                    var entry = zip.GetEntry("word/document.xml");
                    if (entry == null) return list;

                    if (includeHeader)
                    {
                        var head = FindHeaderPart(zip);
                        if (head != null)
                        {
                            // The header may fill at most half the limit: with max 14, up to 7
                            // paragraphs.
                            using (var hs = head.Open()) ReadPart(hs, list, max / 2);
                            // At this point the list holds only header paragraphs, so all of them
                            // are marked.
                            foreach (var p in list) p.IsHeader = true;
                        }
                    }

                    // The same list and limit are reused, so the body adds only max minus the
                    // header count: with 3 header paragraphs and max 14, up to 11.
                    using (var s = entry.Open()) ReadPart(s, list, max);
                }
            }
            catch { /* ko'rsatish — qulaylik; qulab tushsa, bo'sh matn */ }
            return list;
        }

        /// <summary>
        /// Hujjatning birinchi rasmi (ko'rib chiqishda ko'rsatish uchun) va uning joylashuvi;
        /// mavjud bo'lmasa null.
        /// </summary>
        public static byte[] ReadFirstImage(byte[] docx, out string align)
        {
            // Stays "left" when no image is found or no alignment is detected.
            align = "left";
            try
            {
                using (var ms = new MemoryStream(docx, false))
                using (var zip = new ZipArchive(ms, ZipArchiveMode.Read))
                {
                    // The header is searched before the body. A part that cannot be found is
                    // skipped.
                    foreach (var part in new[] { FindHeaderPart(zip), zip.GetEntry("word/document.xml") })
                    {
                        if (part == null) continue;
                        var xml = ReadText(part);
                        // Takes the first a:blip or v:imagedata tag with an r:embed or r:id
                        // attribute and captures that relationship id. Only these literal prefixes
                        // are recognized.
                        var m = Regex.Match(xml, "<(?:a:blip|v:imagedata)\\b[^>]*?(?:r:embed|r:id)=\"([^\"]+)\"");
                        if (!m.Success) continue;
                        var target = ResolveRel(zip, part.FullName, m.Groups[1].Value);
                        var img = target == null ? null : zip.GetEntry(target);
                        // The 8 MB cap uses the declared length. Oversized or unresolved images
                        // move on to the next part.
                        if (img == null || img.Length > 8L * 1024 * 1024) continue;
                        var ext = Path.GetExtension(target).ToLowerInvariant();
                        if (ext != ".png" && ext != ".jpg" && ext != ".jpeg" && ext != ".gif" && ext != ".bmp") continue;

                        // Joylashuv — rasmgacha bo'lgan oxirgi xatboshidan olinadi.
                        int q = xml.LastIndexOf("<w:p ", m.Index, StringComparison.Ordinal);
                        int q2 = xml.LastIndexOf("<w:p>", m.Index, StringComparison.Ordinal);
                        q = Math.Max(q, q2);
                        var seg = q >= 0 ? xml.Substring(q, m.Index - q) : "";
                        // Plain substring checks on that segment, so a center or right value
                        // anywhere in it sets the alignment.
                        if (seg.Contains("<wp:align>center</wp:align>") || seg.Contains("w:val=\"center\"")) align = "center";
                        else if (seg.Contains("<wp:align>right</wp:align>") || seg.Contains("w:val=\"right\"")) align = "right";

                        // Returns the first image that passes every check. Later parts are not
                        // examined.
                        using (var s = img.Open())
                        using (var m2 = new MemoryStream()) { s.CopyTo(m2); return m2.ToArray(); }
                    }
                }
            }
            catch { /* ko'rinish — hujjat ochilsa ham, obyektsiz qoladi */ }
            return null;
        }

        /// <summary>Hujjatning asosiy/birinchi sahifa tepa qismini topadi.</summary>
        private static ZipArchiveEntry FindHeaderPart(ZipArchive zip)
        {
            var doc = zip.GetEntry("word/document.xml");
            if (doc == null) return null;
            // Maps a header type ("default", "first", "even") to a relationship id.
            var refs = new Dictionary<string, string>();
            bool titlePage = false;
            using (var s = doc.Open())
            using (var xr = XmlReader.Create(s, SafeSettings()))
            {
                while (xr.Read())
                {
                    if (xr.NodeType != XmlNodeType.Element || xr.NamespaceURI != NsW) continue;
                    // headerReference and titlePg live inside sectPr, so clearing at each sectPr
                    // start leaves only the last section's values at the end.
                    if (xr.LocalName == "sectPr")
                    {
                        // Oxirgi seksiyaning havolalari hisobga olinadi.
                        refs.Clear(); titlePage = false;
                    }
                    else if (xr.LocalName == "headerReference")
                    {
                        // A reference with no type attribute is treated as "default".
                        refs[xr.GetAttribute("type", NsW) ?? "default"] =
                            xr.GetAttribute("id", "http://schemas.openxmlformats.org/officeDocument/2006/relationships");
                    }
                    else if (xr.LocalName == "titlePg")
                    {
                        // A titlePg with no val counts as on.
                        var v = xr.GetAttribute("val", NsW); titlePage = v != "0" && v != "false";
                    }
                }
            }
            // The first-page header wins only when titlePg is on and such a header exists.
            // Otherwise the default header is used, or null.
            var rid = titlePage && refs.ContainsKey("first") ? refs["first"] : (refs.ContainsKey("default") ? refs["default"] : null);
            if (rid == null) return null;
            var target = ResolveRel(zip, "word/document.xml", rid);
            return target == null ? null : zip.GetEntry(target);
        }

        private static string ResolveRel(ZipArchive zip, string partName, string id)
        {
            // For "word/document.xml" the directory is "word" and the rels name becomes
            // "word/_rels/document.xml.rels". A root part yields "_rels/name.rels".
            var dir = Path.GetDirectoryName(partName.Replace('\\', '/'))?.Replace('\\', '/') ?? "";
            var relsName = (dir.Length > 0 ? dir + "/" : "") + "_rels/" + Path.GetFileName(partName) + ".rels";
            var rels = zip.GetEntry(relsName);
            if (rels == null) return null;
            using (var xr = XmlReader.Create(new StringReader(ReadText(rels)), SafeSettings()))
                while (xr.Read())
                {
                    if (xr.NodeType != XmlNodeType.Element || xr.LocalName != "Relationship") continue;
                    if (xr.GetAttribute("Id") != id) continue;
                    // External targets never map to an entry.
                    if (string.Equals(xr.GetAttribute("TargetMode"), "External", StringComparison.OrdinalIgnoreCase)) return null;
                    var target = (xr.GetAttribute("Target") ?? "").Replace('\\', '/');
                    // Absolute targets are package-rooted: "/word/media/a.png" becomes
                    // "word/media/a.png".
                    if (target.StartsWith("/")) return target.TrimStart('/');
                    // Resolves against the part's directory: "media/image1.png" from "word" gives
                    // "word/media/image1.png", and "../customXml/item1.xml" gives
                    // "customXml/item1.xml". Excess ".." segments are dropped at the root.
                    var segs = new List<string>(dir.Length > 0 ? dir.Split('/') : new string[0]);
                    foreach (var part in target.Split('/'))
                    {
                        if (part == "..") { if (segs.Count > 0) segs.RemoveAt(segs.Count - 1); }
                        else if (part != "." && part.Length > 0) segs.Add(part);
                    }
                    return string.Join("/", segs);
                }
            // The id was not found in the relationships part.
            return null;
        }

        private static void ReadPart(Stream s, List<PreviewParagraph> list, int max)
        {
            using (var xr = XmlReader.Create(s, SafeSettings()))
            {
                // cur is the paragraph being built, and it is null between paragraphs.
                PreviewParagraph cur = null;
                var buf = new StringBuilder();
                bool inRPr = false, curBold = false;
                bool anyBold = false, anyText = false;

                // The reader is advanced by hand because the "t" case consumes its element and
                // already leaves the reader on the next node.
                xr.Read();
                // Stops as soon as the shared list reaches max, even in the middle of a paragraph.
                while (!xr.EOF && list.Count < max)
                {
                    if (xr.NodeType == XmlNodeType.Element && xr.NamespaceURI == NsW)
                    {
                        switch (xr.LocalName)
                        {
                            case "p":
                                cur = new PreviewParagraph { Align = "left" };
                                buf.Clear(); anyBold = false; anyText = false;
                                break;
                            case "jc":
                                // Only alignment inside an open paragraph counts. A missing val
                                // keeps "left".
                                if (cur != null) cur.Align = xr.GetAttribute("val", NsW) ?? "left";
                                break;
                            case "r":
                                // Bold is tracked per run, so each new run starts not bold.
                                curBold = false;
                                break;
                            case "rPr":
                                // An empty rPr has no end element, so it never opens the
                                // properties state.
                                inRPr = !xr.IsEmptyElement;
                                break;
                            case "b":
                                // w:b counts only inside run properties. A missing val means bold,
                                // while "0" or "false" means not bold.
                                if (inRPr)
                                {
                                    var v = xr.GetAttribute("val", NsW);
                                    curBold = v != "0" && v != "false";
                                }
                                break;
                            case "t":
                                var t = xr.ReadElementContentAsString();
                                buf.Append(t);
                                if (t.Trim().Length > 0) { anyText = true; anyBold |= curBold; }
                                // Skips the Read at the bottom of the loop, which would otherwise
                                // skip a node.
                                continue; // ReadElementContentAsString holatni allaqachon siljitdi
                            case "tab":
                                buf.Append("    ");
                                break;
                            case "br":
                                buf.Append(' ');
                                break;
                        }
                    }
                    else if (xr.NodeType == XmlNodeType.EndElement && xr.NamespaceURI == NsW)
                    {
                        if (xr.LocalName == "rPr") inRPr = false;
                        else if (xr.LocalName == "p" && cur != null)
                        {
                            // Paragraphs holding only whitespace are dropped. Kept text is cut to
                            // 160 characters.
                            var text = buf.ToString().Trim();
                            if (anyText && text.Length > 0)
                            {
                                cur.Text = text.Length > 160 ? text.Substring(0, 160) : text;
                                cur.Bold = anyBold;
                                list.Add(cur);
                            }
                            cur = null;
                        }
                    }
                    xr.Read();
                }
            }
        }

        private static TemplateInspection CheckRelationships(string xml)
        {
            using (var xr = XmlReader.Create(new StringReader(xml), SafeSettings()))
            {
                while (xr.Read())
                {
                    // Matches by local name alone, so the relationship namespace is not checked.
                    if (xr.NodeType != XmlNodeType.Element || xr.LocalName != "Relationship") continue;
                    var mode = xr.GetAttribute("TargetMode");
                    var type = xr.GetAttribute("Type") ?? "";
                    var target = (xr.GetAttribute("Target") ?? "").Trim();
                    // Internal relationships are ignored. Only targets marked External are judged.
                    if (!string.Equals(mode, "External", StringComparison.OrdinalIgnoreCase)) continue;

                    var t = target.ToLowerInvariant();
                    // Refuses UNC, protocol-relative, file: and smb: targets, for example
                    // \\server\share\x.dotx.
                    if (t.StartsWith(@"\\") || t.StartsWith("//") || t.StartsWith("file:") || t.StartsWith("smb:"))
                        return TemplateInspection.Fail(TemplateProblem.NetworkPath, @"Hujjatda tarmoq papkasiga (\\server\...) havola bor — xavfsizlik uchun qabul qilinmaydi.");

                    // A listed external type fails. attachedTemplate gets its own code and
                    // message, and every other listed type is reported as ExternalContent.
                    foreach (var bad in ForbiddenExternalTypes)
                        if (type.EndsWith(bad, StringComparison.OrdinalIgnoreCase))
                            return bad == "/attachedTemplate"
                                ? TemplateInspection.Fail(TemplateProblem.ExternalTemplate, "Hujjat tashqi andozaga bog'langan (internetdagi andoza). Bu xavfli usul — faylni oddiy .docx sifatida qayta saqlang.")
                                : TemplateInspection.Fail(TemplateProblem.ExternalContent, "Hujjat ochilganda internetdan qo'shimcha fayl yuklaydi. Xavfsizlik uchun bunday hujjatlar qabul qilinmaydi.");

                    // External hyperlinks may use only http, https, mailto or tel, so
                    // "javascript:..." is refused. Unlisted external types pass.
                    if (type.EndsWith("/hyperlink", StringComparison.OrdinalIgnoreCase) &&
                        !t.StartsWith("http://") && !t.StartsWith("https://") && !t.StartsWith("mailto:") && !t.StartsWith("tel:"))
                        return TemplateInspection.Fail(TemplateProblem.BadLink, "Hujjatda ruxsat etilmagan havola bor (" + Shorten(target) + ").");
                }
            }
            // Null means this relationships part raised no objection.
            return null;
        }

        private static byte[] ConvertTemplateToDocument(byte[] data)
        {
            using (var src = new MemoryStream(data, false))
            using (var zin = new ZipArchive(src, ZipArchiveMode.Read))
            using (var dst = new MemoryStream())
            {
                using (var zout = new ZipArchive(dst, ZipArchiveMode.Create, leaveOpen: true))
                {
                    foreach (var entry in zin.Entries)
                    {
                        // Every entry is copied under its own name and timestamp. Only the
                        // content-types entry is changed.
                        var ne = zout.CreateEntry(entry.FullName, CompressionLevel.Optimal);
                        ne.LastWriteTime = entry.LastWriteTime;
                        using (var os = ne.Open())
                        {
                            if (entry.FullName == "[Content_Types].xml")
                            {
                                // The template main content type is replaced by the document one,
                                // and the text is written back as UTF-8 without a byte-order mark.
                                var txt = ReadText(entry).Replace(CtTemplate, CtDocument);
                                var b = new UTF8Encoding(false).GetBytes(txt);
                                os.Write(b, 0, b.Length);
                            }
                            else using (var rs = entry.Open()) rs.CopyTo(os);
                        }
                    }
                }
                // The output archive is disposed first, so its central directory is already in
                // dst.
                return dst.ToArray();
            }
        }

        private static string ReadText(ZipArchiveEntry e)
        {
            // Entries over 32 MB throw InvalidDataException, which Inspect reports as Corrupt and
            // the preview methods swallow.
            if (e.Length > 32 * 1024 * 1024) throw new InvalidDataException(); // juda katta bo'lak
            using (var s = e.Open())
            using (var sr = new StreamReader(s, Encoding.UTF8, true))
                return sr.ReadToEnd();
        }

        private static void EnsureXml(string xml)
        {
            // Reads to the end only so that malformed XML or a DTD throws.
            using (var xr = XmlReader.Create(new StringReader(xml), SafeSettings()))
                while (xr.Read()) { }
        }

        /// <summary>
        /// Builds a new settings object per call, with DTDs prohibited, no resolver, comments
        /// skipped and a 64-million-character cap.
        /// </summary>
        private static XmlReaderSettings SafeSettings() => new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Prohibit,
            XmlResolver = null,
            IgnoreComments = true,
            MaxCharactersInDocument = 64L * 1024 * 1024
        };

        /// <summary>
        /// A 75-character target shows as its first 60 characters followed by an ellipsis.
        /// </summary>
        private static string Shorten(string s) => s.Length <= 60 ? s : s.Substring(0, 60) + "…";
    }
}
