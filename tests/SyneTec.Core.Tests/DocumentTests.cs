using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using SyneTec.Core.Documents;
using Xunit;

namespace SyneTec.Core.Tests;

public class DocumentTests
{
    private const string DocumentType = "application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml";
    private const string RelsType = "application/vnd.openxmlformats-package.relationships+xml";
    private static readonly byte[] Picture = { 0x89, 0x50, 0x4E, 0x47, 1, 2, 3, 4 };

    private static string Part(string name, string type, string xml) =>
        $"<pkg:part pkg:name=\"{name}\" pkg:contentType=\"{type}\"><pkg:xmlData>{xml}</pkg:xmlData></pkg:part>";

    private static string Relationships(string relationships) =>
        "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">" + relationships + "</Relationships>";

    /// <summary>A Flat OPC document: a bold centred heading, a plain paragraph and a picture.</summary>
    private static byte[] Docx(string mainType = DocumentType, string extraParts = "") => FlatOpc.ToPackage(
        "<?xml version=\"1.0\"?><pkg:package xmlns:pkg=\"http://schemas.microsoft.com/office/2006/xmlPackage\">" +
        Part("/_rels/.rels", RelsType, Relationships("<Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument\" Target=\"word/document.xml\"/>")) +
        Part("/word/_rels/document.xml.rels", RelsType, Relationships("<Relationship Id=\"rId5\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/image\" Target=\"media/image1.png\"/>")) +
        Part("/word/document.xml", mainType,
            "<w:document xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\" xmlns:a=\"http://schemas.openxmlformats.org/drawingml/2006/main\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\"><w:body>" +
            "<w:p><w:pPr><w:jc w:val=\"center\"/></w:pPr><w:r><w:rPr><w:b/></w:rPr><w:t>Buyruq</w:t></w:r></w:p>" +
            "<w:p><w:r><w:t>Oddiy matn</w:t></w:r></w:p>" +
            "<w:p><w:pPr><w:jc w:val=\"right\"/></w:pPr><w:r><w:drawing><a:blip r:embed=\"rId5\"/></w:drawing></w:r></w:p>" +
            "</w:body></w:document>") +
        $"<pkg:part pkg:name=\"/word/media/image1.png\" pkg:contentType=\"image/png\"><pkg:binaryData>{Convert.ToBase64String(Picture)}</pkg:binaryData></pkg:part>" +
        extraParts + "</pkg:package>");

    private static string Binary(string name) =>
        $"<pkg:part pkg:name=\"{name}\" pkg:contentType=\"application/octet-stream\"><pkg:binaryData>AAEC</pkg:binaryData></pkg:part>";

    [Fact]
    public void FlatOpcDocument_PassesAndPreviews()
    {
        var inspection = OoxmlTemplateInspector.Inspect(Docx());
        Assert.True(inspection.Ok, inspection.Problem);
        Assert.False(inspection.WasTemplate);

        var paragraphs = OoxmlTemplateInspector.ReadParagraphs(inspection.Document);
        Assert.Equal(new[] { ("Buyruq", "center", true), ("Oddiy matn", "left", false) },
            paragraphs.Select(p => (p.Text, p.Align, p.Bold)));

        Assert.Equal(Picture, OoxmlTemplateInspector.ReadFirstImage(inspection.Document, out var align));
        Assert.Equal("right", align);
    }

    [Fact]
    public void Template_PassesAsDocument()
    {
        var inspection = OoxmlTemplateInspector.Inspect(Docx(DocumentType.Replace(".document.", ".template.")));

        Assert.True(inspection.Ok, inspection.Problem);
        Assert.True(inspection.WasTemplate);
        using var zip = new ZipArchive(new MemoryStream(inspection.Document));
        using var types = new StreamReader(zip.GetEntry("[Content_Types].xml").Open());
        string contentTypes = types.ReadToEnd();
        Assert.Contains(DocumentType, contentTypes);
        Assert.DoesNotContain("template.main", contentTypes);
    }

    public static TheoryData<byte[], TemplateProblem> Refused() => new TheoryData<byte[], TemplateProblem>
    {
        { Array.Empty<byte>(), TemplateProblem.Empty },
        { Encoding.ASCII.GetBytes("Bu Word emas"), TemplateProblem.NotWord },
        { Docx(extraParts: Binary("/word/vbaProject.bin")), TemplateProblem.Macros },
        { Docx(extraParts: Binary("/word/embeddings/tool.exe")), TemplateProblem.ForbiddenFile },
        { Docx(extraParts: Part("/word/_rels/settings.xml.rels", RelsType, Relationships(
            "<Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/attachedTemplate\" Target=\"\\\\server\\share\\andoza.dotx\" TargetMode=\"External\"/>"))),
            TemplateProblem.NetworkPath },
    };

    [Theory]
    [MemberData(nameof(Refused))]
    public void UnsafeOrBrokenFile_IsRefused(byte[] file, TemplateProblem problem)
    {
        var inspection = OoxmlTemplateInspector.Inspect(file);
        Assert.False(inspection.Ok);
        Assert.Equal(problem, inspection.Code);
        Assert.False(string.IsNullOrEmpty(inspection.Problem));
    }
}
