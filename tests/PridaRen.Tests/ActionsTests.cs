/*
 * Runs the Actions runner end to end against the shared job fixture's database and loopback SMTP
 * server. Each test builds an action list in its stored XML shape, runs it through Actions.Action
 * with the fixture's PolyData and mail connection, and then checks the files, workbooks or mails
 * it produced. Query packs a "Requête" action's parameters into the positional ¶-joined string.
 * Run wraps both helpers for lists that need no context rows. Each test instance writes under its
 * own temporary folder, which Dispose deletes.
 */
using System.Data;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using SkiaSharp;
using Xunit;

namespace PridaRen.Tests;

/// <summary>
/// The "Jobs" collection shares one JobsApi, with its database and SMTP server, across the job test
/// classes. Parallelization is disabled for the whole assembly, so tests never mix their mails or
/// table rows.
/// </summary>
[Collection("Jobs")]
public class ActionsTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own folder and fixed names
    /// like stock.csv never collide between tests.
    /// </summary>
    readonly string dir = Directory.CreateTempSubdirectory("h4-act-").FullName;
    readonly JobsApi api;
    readonly SmtpImapConnect siC;
    /// <summary>
    /// The inbox is cleared because the SMTP server is shared and Mails(n) returns everything
    /// received, including mails left over from an earlier test. General.Pold is pointed at the
    /// fixture's PolyData because General's static helpers, such as GetTraduction, query through
    /// it.
    /// </summary>
    public ActionsTests(JobsApi api) { this.api = api; api.Smtp.ClearReceivedEmail(); General.Pold = api.Pold; siC = new SmtpImapConnect(api.Pold); }
    public void Dispose() => Directory.Delete(dir, true);

    /// <summary>
    /// Two columns ordered by CODE, so every output file lists A100 before B200 and can be compared
    /// as exact text.
    /// </summary>
    const string Stock = "SELECT CODE, QTE FROM ARTICLE ORDER BY CODE";

    /// <summary>An element holding an action list as it is stored: actionlist/DocumentElement/actionlist rows.</summary>
    internal static XmlElement List(params (string action, string condition, string parameters, bool inactif)[] rows)
    {
        // Row IDs start at 1 and follow the order of the tuples. XElement writes the INACTIF bool
        // as "true" or "false".
        var x = new XElement("action", new XElement("actionlist", new XElement("DocumentElement", rows.Select((r, i) => new XElement("actionlist",
            new XElement("ID", i + 1), new XElement("ACTION", r.action), new XElement("CONDITION", r.condition), new XElement("PARAMETERS", r.parameters), new XElement("INACTIF", r.inactif))))));
        var doc = new XmlDocument();
        // Going through text turns the LINQ to XML tree into the System.Xml element type that
        // Actions.Action takes. The element returned is the outer "action" node.
        doc.LoadXml(x.ToString());
        return doc.DocumentElement!;
    }

    /// <summary>The PARAMETERS of a "Requête" action, in the column order of TablesDefinition.GetQueryParams.</summary>
    static string Query(string sql, string type, string file, string sep = ";", string enc = "", string mail = "", string cc = "", string subject = "", string body = "",
        string root = "", string child = "", bool dispatch = false, bool append = false, bool header = false, bool schema = false)
        => string.Join("¶", sql, type, file, sep, enc, mail, cc, "", subject, body, root, child, dispatch, append, header, schema, false);

    /// <summary>
    /// No context rows are passed. Tests that need {FIELD} values from a row call Action directly.
    /// </summary>
    void Run(params (string, string, string, bool)[] rows) => new Actions(api.Pold).Action(siC, List(rows), null!);

    [Fact]
    public void Action_Query_ToTextFile_SkipsInactive_StopsOnQuit()
    {
        // f1 is written by the first active row. f2 is named only by the inactive row and by the
        // quit row. f3 is named by the row after the quit.
        string f1 = Path.Combine(dir, "stock.csv"), f2 = Path.Combine(dir, "inactif.csv"), f3 = Path.Combine(dir, "apres.csv");
        // The rows, in order, are: an active query with a header, an inactive row, a row whose
        // condition is the literal 'quit', and a row that must never run because the list stopped
        // before it.
        Run(("Requête", "", Query("SELECT CODE, LIBELLE, QTE FROM ARTICLE ORDER BY CODE", "Fichier texte", f1, header: true), false),
            ("Requête", "", Query(Stock, "Fichier texte", f2), true),
            ("Requête", "'quit'", Query(Stock, "Fichier texte", f2), false),
            ("Requête", "", Query(Stock, "Fichier texte", f3), false));
        // Header names come out lowercased. The separator is ";" and lines end with "\n". The
        // value that contains the separator is wrapped in double quotes.
        Assert.Equal("code;libelle;qte\nA100;Clé;3\nB200;\"Écrou; M8\";5\n", File.ReadAllText(f1));
        // f2 being absent proves that both the inactive row and the quit row's own query were
        // skipped.
        Assert.False(File.Exists(f2));
        Assert.False(File.Exists(f3));
    }

    [Fact]
    public void Action_Query_ToXmlFile()
    {
        // The "xml" subfolder does not exist yet, so the test also shows that the action creates
        // the target folder.
        string file = Path.Combine(dir, "xml", "stock.xml");
        Run(("Requête", "", Query(Stock, "Fichier XML", file, root: "Stock", child: "Article", schema: true), false));
        var doc = new XmlDocument();
        doc.Load(file);
        // The root and child element names come from the root and child parameters, and each
        // column becomes a lowercased child element.
        Assert.Equal(["A100", "B200"], doc.SelectNodes("/Stock/Article/code")!.Cast<XmlNode>().Select(n => n.InnerText));
        // With schema set, an inline schema is written under the root. local-name() matches it
        // whatever its namespace prefix.
        Assert.NotNull(doc.DocumentElement!.SelectSingleNode("*[local-name()='schema']"));
    }

    [Fact]
    public void Action_Query_ByMail_OneMailWithFile_OrOneMailPerRow()
    {
        string file = Path.Combine(dir, "stock.csv");
        // Without dispatch the whole result goes in one mail, attached under the file name given.
        Run(("Requête", "", Query(Stock, "Envoyer par mail", file, mail: "client@exemple.fr", subject: "Stock", body: "Ci-joint"), false));
        var m = Assert.Single(api.Mails(1));
        // The attachment carries only the file name, not the temporary folder path.
        Assert.Equal(("Stock", "client@exemple.fr", "stock.csv"), (m.Subject, m.To.Mailboxes.Single().Address, m.Attachments.Single().ContentDisposition.FileName));

        // Clearing between the two phases lets Mails(2) count only the dispatched mails.
        api.Smtp.ClearReceivedEmail();
        // With dispatch, each result row becomes its own mail. The row's columns supply the
        // recipient, copy, subject and body.
        Run(("Requête", "", Query("SELECT EMAIL, CC, CCI, SUJET, CORPS FROM CONTACT ORDER BY EMAIL", "Envoyer par mail", file, dispatch: true), false));
        // Sorting by subject keeps the assertions independent of delivery order.
        var mails = api.Mails(2).OrderBy(x => x.Subject).ToList();
        Assert.Equal(["Relance A", "Relance B"], mails.Select(x => x.Subject));
        Assert.Equal(["a@exemple.fr", "b@exemple.fr"], mails.Select(x => x.To.Mailboxes.Single().Address));
        Assert.Equal("chef@landevik.fr", mails[0].Cc.Mailboxes.Single().Address);
        Assert.Contains("Bonjour B", mails[1].TextBody);
        // Dispatched mails carry no attachment, even though a file parameter is given.
        Assert.Empty(mails[1].Attachments);
    }

    [Fact]
    public void Action_FusionExcel_CopiesTemplate_WritesEachLinkAtItsCell_PivotAcross()
    {
        string tpl = Path.Combine(dir, "modele.xlsx"), dest = Path.Combine(dir, "out", "fusion.xlsx");
        // Builds a template workbook with a sheet named Feuil1.
        XlsExportTests.Workbook(tpl, "Feuil1");
        var ctx = new DataTable();
        ctx.Columns.Add("CODE");
        ctx.Rows.Add("B200");
        // The header fields, joined with ¶, start with the template and destination paths,
        // followed by "¥". Links come next, separated by "¦", each as sheet¶cell¶query¶flag. The
        // first link writes Stock downwards from A3. The second, with flag 1, lays its single row
        // across from E1 and takes {CODE} from the context row.
        string pars = string.Join("¶", tpl, dest, "", "", "", "", "", "0", "1") + "¥" +
            string.Join("¶", "Feuil1", "A3", Stock, "0") + "¦" + string.Join("¶", "Feuil1", "E1", "SELECT CODE, LIBELLE, QTE FROM ARTICLE WHERE CODE = '{CODE}'", "1");

        // The context row gives CODE = B200 to the second link's query.
        new Actions(api.Pold).Action(siC, List(("Fusion Excel", "", pars, false)), [ctx.Rows[0]]);

        using var doc = SpreadsheetDocument.Open(dest, false);
        // The first link's rows fill A3:B3 and then A4:B4, with no header line.
        Assert.Equal(["A100", "3", "B200", "5"], new[] { "A3", "B3", "A4", "B4" }.Select(c => XlsExportTests.Text(XlsExportTests.Cell(doc, "Feuil1", c))));
        // The single row of the second link is spread across E1, F1 and G1.
        Assert.Equal(["B200", "Écrou; M8", "5"], new[] { "E1", "F1", "G1" }.Select(c => XlsExportTests.Text(XlsExportTests.Cell(doc, "Feuil1", c))));
        // The integer QTE value is stored as a number cell, not as text.
        Assert.Equal(CellValues.Number, XlsExportTests.Cell(doc, "Feuil1", "G1")!.DataType!.Value);
        using var t = SpreadsheetDocument.Open(tpl, false);
        // The template is left unchanged, so the merge works on a copy at the destination.
        Assert.Null(XlsExportTests.Cell(t, "Feuil1", "A3"));
    }

    [Fact]
    public void PolyReport_ByMail_CopiesThePdf_ReturnsItsPath()
    {
        // The report layout prints one detail cell holding CODE for each row of its query.
        api.Server.Sql("INSERT INTO POLYREPORT (ID, XML) VALUES ('stock', '<polyreport><params><sql>SELECT CODE FROM ARTICLE</sql></params><details><detail height=\"8\"><cell left=\"0\" top=\"0\" width=\"40\" height=\"6\">{CODE}</cell></detail></details></polyreport>')");
        // A unique name value keeps each run's PDF apart. The last column is a copy path written
        // with mixed separators, and the check below uses that same string.
        DataRow p = TablesDefinition.GetPolyReportParams().Rows.Add("stock", "", "", "Envoi par mail", $"h4-{Guid.NewGuid():N}", "", "client@exemple.fr", "Stock", "", "", "", "", $"{dir}/copie\\stock.pdf");
        string pdf = "";
        try { pdf = new Actions(api.Pold).PolyReport(siC, p, null!); }
        finally { api.Server.Sql("DELETE FROM POLYREPORT"); }
        try
        {
            // PolyReport returns the path of the PDF it built, which equals the row's PDFNAME.
            Assert.Equal($"{p["PDFNAME"]}", pdf);
            Assert.True(File.Exists($"{dir}/copie\\stock.pdf"));
            Assert.Equal("Stock", Assert.Single(api.Mails(1)).Subject);
        }
        finally { File.Delete(pdf); }
    }

    [Fact]
    public void Action_Publipostage_MergesTheSelectedRows()
    {
        string tpl = Path.Combine(dir, "lettre.docx"), dest = Path.Combine(dir, "lettres.docx");
        // Writes a Word template whose paragraph holds {CODE} and {LIBELLE} placeholders.
        WordExportTests.Template(tpl, "Article {CODE} : {LIBELLE}");
        // The ¥-separated fields are template, query, an empty field, destination and "1".
        Run(("Publipostage", "", string.Join("¥", tpl, "SELECT CODE, LIBELLE FROM ARTICLE ORDER BY CODE", "", dest, "1"), false));
        // Each query row adds one merged paragraph to the same document, in the query's order.
        Assert.Equal(["Article A100 : Clé", "Article B200 : Écrou; M8"], WordExportTests.Paragraphs(dest));
    }

    [Fact]
    public void Image_FromTextAndFromTable_NeverOverwrites()
    {
        using var bmp = new SKBitmap(2, 3);
        bmp.Erase(SKColors.Red);
        // A 2×3 red bitmap encoded as PNG serves as the image content for both paths.
        byte[] png = SKImage.FromBitmap(bmp).Encode(SKEncodedImageFormat.Png, 100).ToArray();
        var actions = new Actions(api.Pold);

        // The argument form is "path¶base64".
        Assert.Equal("Ok", actions.Image($"{dir}/photo.png¶{Convert.ToBase64String(png)}"));
        // Writing to the same path a second time keeps the first file and saves the new one as
        // "photo (1).png".
        Assert.Equal("Ok", actions.Image($"{dir}/photo.png¶{Convert.ToBase64String(png)}"));
        Assert.Equal((2, 3), Size(Path.Combine(dir, "photo.png")));
        Assert.Equal((2, 3), Size(Path.Combine(dir, "photo (1).png")));

        // With an empty argument, Image reads its rows from this table instead. The stored path
        // has no extension.
        api.Server.Sql($"INSERT INTO Image_Traitement_Table_Image VALUES ('{dir}/scan', decode('{Convert.ToBase64String(png)}', 'base64'))");
        try { Assert.Equal("Ok", actions.Image("")); }
        finally { api.Server.Sql("DELETE FROM Image_Traitement_Table_Image"); }
        // The table image is written with a .jpg extension. The check compares decoded dimensions,
        // because re-encoding changes the bytes.
        Assert.Equal((2, 3), Size(Path.Combine(dir, "scan.jpg")));
        static (int, int) Size(string f) { using var b = SKBitmap.Decode(f); return (b.Width, b.Height); }
    }

    /// <summary>
    /// The truth words "" and "vrai" run the row, while "non" skips it. Any other condition is
    /// evaluated as SQL, and ARTICLE holds exactly 2 rows.
    /// </summary>
    [Theory]
    [InlineData("", true)]
    [InlineData("vrai", true)]
    [InlineData("non", false)]
    [InlineData("1 = 2", false)]
    [InlineData("(SELECT COUNT(*) FROM ARTICLE) = 2", true)]
    public void ActionListConditions(string condition, bool runs)
    {
        string file = Path.Combine(dir, "c.csv");
        Run(("Requête", condition, Query(Stock, "Fichier texte", file), false));
        // Whether the file exists is the only sign that the row ran.
        Assert.Equal(runs, File.Exists(file));
    }

    /// <summary>
    /// Cases: a tab separator without a header; an empty separator, which falls back to ";", with a
    /// header; "|" in append mode, which keeps the existing line and writes no header even though
    /// one is asked for.
    /// </summary>
    [Theory]
    [InlineData("\t", false, false, "A100\t3\nB200\t5\n")]
    [InlineData("", true, false, "code;qte\nA100;3\nB200;5\n")]
    [InlineData("|", true, true, "X|0\nA100|3\nB200|5\n")]
    public void TextFile_SeparatorHeaderAppend(string sep, bool header, bool append, string expected)
    {
        string file = Path.Combine(dir, "t.csv");
        // The existing content is replaced unless append is set, as the second case's expected
        // text shows.
        File.WriteAllText(file, "X|0\n");
        Run(("Requête", "", Query(Stock, "Fichier texte", file, sep, header: header, append: append), false));
        Assert.Equal(expected, File.ReadAllText(file));
    }

    /// <summary>
    /// With an empty encoding, É is written as two UTF-8 bytes with no BOM, because the file starts
    /// with the quote. windows-1252 writes it as one byte.
    /// </summary>
    [Theory]
    [InlineData("", new byte[] { 0xC3, 0x89 })]
    [InlineData("windows-1252", new byte[] { 0xC9 })]
    public void TextFile_Encoding(string encoding, byte[] e)
    {
        string file = Path.Combine(dir, "e.csv");
        Run(("Requête", "", Query("SELECT LIBELLE FROM ARTICLE WHERE CODE = 'B200'", "Fichier texte", file, enc: encoding), false));
        // The value holds the separator, so it is quoted. Only É differs between the encodings;
        // the remaining bytes are ASCII.
        Assert.Equal([(byte)'"', .. e, .. "crou; M8\"\n"u8], File.ReadAllBytes(file));
    }
}
