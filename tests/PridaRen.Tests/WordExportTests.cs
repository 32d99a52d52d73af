/*
 * Tests the Word mail merge. Template writes a document whose paragraphs each hold one run with
 * spaces preserved, so no placeholder is split across runs. Paragraphs reads back the text of each
 * paragraph. The test checks that Fusion repeats the template body once per row, replaces {COLUMN}
 * placeholders, leaves unknown ones in place and does not alter the template file.
 */
using System.Data;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using PridaRen.Export;
using Xunit;

namespace PridaRen.Tests;

public class WordExportTests : IDisposable
{
    readonly string dir = Directory.CreateTempSubdirectory("h4-doc-").FullName;
    public void Dispose() => Directory.Delete(dir, true);

    internal static void Template(string path, params string[] paragraphs)
    {
        using var w = WordprocessingDocument.Create(path, DocumentFormat.OpenXml.WordprocessingDocumentType.Document);
        w.AddMainDocumentPart().Document = new Document(new Body(paragraphs.Select(p => new Paragraph(new Run(new Text(p) { Space = DocumentFormat.OpenXml.SpaceProcessingModeValues.Preserve })))));
    }

    internal static List<string> Paragraphs(string path)
    {
        using var w = WordprocessingDocument.Open(path, false);
        return w.MainDocumentPart!.Document.Body!.Elements<Paragraph>().Select(p => p.InnerText).ToList();
    }

    [Fact]
    public void Fusion_FillsPlaceholdersOncePerRow()
    {
        string tpl = Path.Combine(dir, "modele.docx"), dest = Path.Combine(dir, "lettres.docx");
        Template(tpl, "Bonjour {NOM}, commande {CMD}.", "Montant : {MONTANT} € {INCONNU}");
        var dt = new DataTable();
        dt.Columns.Add("NOM");
        dt.Columns.Add("CMD");
        dt.Columns.Add("MONTANT", typeof(decimal));
        dt.Rows.Add("Dupont", "C1", 12.5m);
        dt.Rows.Add("Martin", "C2", 8m);

        Assert.Equal(dest, WordExport.Fusion(tpl, dest, [.. dt.Rows.Cast<DataRow>()]));

        // Two rows times two template paragraphs give four paragraphs; the decimal 12.5 prints
        // with a dot and 8m prints as 8.
        Assert.Equal(["Bonjour Dupont, commande C1.", "Montant : 12.5 € {INCONNU}", "Bonjour Martin, commande C2.", "Montant : 8 € {INCONNU}"], Paragraphs(dest));
        Assert.Equal("Bonjour {NOM}, commande {CMD}.", Paragraphs(tpl)[0]);
        Directory.CreateDirectory("temp");
        // With an empty destination, the output goes into the temp folder under the current
        // directory, keeps the template's file name, and its full path is returned.
        Assert.Equal(Path.GetFullPath("temp/modele.docx"), WordExport.Fusion(tpl, "", [.. dt.Rows.Cast<DataRow>()]));
        // A missing template gives an error string rather than an exception.
        Assert.Equal("ERR:Fichier Inexistant", WordExport.Fusion(Path.Combine(dir, "absent.docx"), dest, [.. dt.Rows.Cast<DataRow>()]));
    }
}
