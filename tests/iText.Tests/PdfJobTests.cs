// Jobs 1 and 2: PDF.GetNewPDF, PDF.MergePDFsAndAttachFiles and PDF.MergePDFFiles, read back with PdfPig.
using PridaRen.PolyReport;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Tokens;
using UglyToad.PdfPig.Writer;
using Xunit;

namespace iText.Tests;

public sealed class PdfJobTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance per test, so each test gets its own temporary folder, deleted in
    /// Dispose.
    /// </summary>
    readonly string dir = Directory.CreateTempSubdirectory("itext-pdf").FullName;
    readonly string oldDir = Environment.CurrentDirectory;

    // PDF.cs writes its work files (.\Temp\Temp.pdf…) relative to the working directory.
    public PdfJobTests() => Environment.CurrentDirectory = dir;

    public void Dispose()
    {
        Environment.CurrentDirectory = oldDir;
        Directory.Delete(dir, true);
    }

    /// <summary>A PDF made by another producer (PdfPig), one page per label.</summary>
    string MakePdf(string name, params string[] labels)
    {
        // Each label goes on its own A4 page in 20-point Helvetica at (50, 700). The joined page
        // texts therefore show the page order.
        var b = new PdfDocumentBuilder();
        var font = b.AddStandard14Font(Standard14Font.Helvetica);
        foreach (var l in labels)
            b.AddPage(PageSize.A4).AddText(l, 20, new UglyToad.PdfPig.Core.PdfPoint(50, 700), font);
        var path = Path.Combine(dir, name);
        File.WriteAllBytes(path, b.Build());
        return path;
    }

    static string[] PageTexts(string file)
    {
        using var doc = PdfDocument.Open(file);
        return doc.GetPages().Select(p => p.Text).ToArray();
    }

    [Theory]
    [InlineData(false, "Sujet")]
    [InlineData(true, "Sujet")]
    [InlineData(true, "R&D <Nord>")]
    public void GetNewPdf_WritesInfoLanguageAndXmp(bool pdfa, string subject)
    {
        var file = Path.Combine(dir, "new.pdf");
        // Arguments after pdfa are title, author, subject, keywords and creator, as the assertions
        // below read them back. "R&D <Nord>" checks that XML-special characters survive the XMP
        // metadata.
        var pdf = PDF.GetNewPDF(file, pdfa, "Titre é", "Auteur", subject, "a, b", "Créateur")!;
        pdf.AddNewPage();
        pdf.Close();

        using var doc = PdfDocument.Open(file);
        var info = doc.Information;
        Assert.Equal(("Titre é", "Auteur", subject, "a, b", "Créateur"), (info.Title, info.Author, info.Subject, info.Keywords, info.Creator));
        Assert.Contains("Velbetor Informatique", info.Producer);
        var catalog = doc.Structure.Catalog.CatalogDictionary;
        // The catalog's ViewerPreferences is an indirect reference, resolved here to read
        // DisplayDocTitle.
        Assert.Equal("fr-FR", ((StringToken)catalog.Data["Lang"]).Data);
        var prefs = (DictionaryToken)doc.Structure.GetObject(((IndirectReferenceToken)catalog.Data["ViewerPreferences"]).Data).Data;
        Assert.True(((BooleanToken)prefs.Data["DisplayDocTitle"]).Data);
        Assert.True(doc.TryGetXmpMetadata(out var xmp));
        var x = xmp.GetXDocument().ToString();
        // The PDF/A part 3 identifier is present only when pdfa is true.
        Assert.Equal(pdfa, x.Contains("<pdfaid:part>3</pdfaid:part>"));
        if (!pdfa) return;
        Assert.Contains("<fx:DocumentFileName>factur-x.xml</fx:DocumentFileName>", x);
        // The subject is compared with parsed element values, so the escaped & and < must decode
        // back to the raw text.
        Assert.Contains(subject, xmp.GetXDocument().Descendants().Select(e => e.Value));
        var created = System.Text.RegularExpressions.Regex.Match(x, "<xmp:CreateDate>(.*)</xmp:CreateDate>").Groups[1].Value;
        Assert.True(DateTimeOffset.TryParse(created, out _), created);
    }

    [Theory]
    [InlineData(-1, false, "M1 M2 M3 X1 Y1 Y2")]
    [InlineData(0, true, "X1 Y1 Y2 M1 M2 M3")]
    [InlineData(2, true, "M1 M2 X1 Y1 Y2 M3")]
    [InlineData(9, false, "M1 M2 M3 X1 Y1 Y2")]
    public void MergePdfsAndAttachFiles_PagesInOrderAndAttachment(int insertAt, bool attach, string expected)
    {
        var main = MakePdf("main.pdf", "M1", "M2", "M3");
        var broken = Path.Combine(dir, "broken.pdf"); // a missing or broken file is skipped
        File.WriteAllText(broken, "pas un PDF");
        string[] merge = [MakePdf("x.pdf", "X1"), broken, Path.Combine(dir, "missing.pdf"), MakePdf("y.pdf", "Y1", "Y2")];
        var xml = Path.Combine(dir, "factur-x.xml");
        File.WriteAllText(xml, "<invoice>42</invoice>");

        Assert.True(PDF.MergePDFsAndAttachFiles(main, attach, "T", "A", "S", "K", "C", merge, attach ? [xml] : null, insertAt));

        Assert.Equal(expected, string.Join(" ", PageTexts(main)));
        using var doc = PdfDocument.Open(main);
        Assert.Equal(attach, doc.Advanced.TryGetEmbeddedFiles(out var files));
        if (!attach) return;
        var f = Assert.Single(files);
        Assert.Equal("factur-x.xml", f.Name);
        Assert.Equal("<invoice>42</invoice>", System.Text.Encoding.UTF8.GetString(f.Bytes.ToArray()));
        // The catalog's AF array points to the file specification, whose embedded stream carries
        // the text/xml subtype and a PDF date such as D:YYYYMMDDHHmmSS+01'00'.
        var spec = (DictionaryToken)doc.Structure.GetObject(((IndirectReferenceToken)((ArrayToken)doc.Structure.Catalog.CatalogDictionary.Data["AF"]).Data[0]).Data).Data;
        Assert.Equal("Data", ((NameToken)spec.Data["AFRelationship"]).Data);
        var ef = (StreamToken)doc.Structure.GetObject(((IndirectReferenceToken)((DictionaryToken)spec.Data["EF"]).Data["F"]).Data).Data;
        Assert.Equal("text/xml", ((NameToken)ef.StreamDictionary.Data["Subtype"]).Data);
        Assert.Matches(@"^D:\d{14}[+-]\d\d'\d\d'$", ((StringToken)((DictionaryToken)ef.StreamDictionary.Data["Params"]).Data["ModDate"]).Data);
        Assert.True(doc.TryGetXmpMetadata(out _));
    }

    [Fact]
    public void MergePdfsAndAttachFiles_EveryAttachmentInAf()
    {
        var main = MakePdf("main.pdf", "M1");
        string a = Path.Combine(dir, "a.xml"), b = Path.Combine(dir, "b.xml");
        File.WriteAllText(a, "<a/>");
        File.WriteAllText(b, "<b/>");
        // With pdfa false, both attachments are still listed in AF, in the order given.
        Assert.True(PDF.MergePDFsAndAttachFiles(main, false, "T", "A", "S", "K", "C", null, [a, b], -1));
        using var doc = PdfDocument.Open(main);
        var af = (ArrayToken)doc.Structure.Catalog.CatalogDictionary.Data["AF"];
        Assert.Equal(["a.xml", "b.xml"], af.Data.Select(r => ((StringToken)((DictionaryToken)doc.Structure.GetObject(((IndirectReferenceToken)r).Data).Data).Data["F"]).Data));
    }

    [Fact]
    public void MergePdfFiles_AppendsInPlace()
    {
        var main = MakePdf("main.pdf", "M1");
        // The extra pages are appended to main.pdf itself, after M1.
        PDF.MergePDFFiles(main, [MakePdf("x.pdf", "X1", "X2")]);
        Assert.Equal(["M1", "X1", "X2"], PageTexts(main));
    }
}
