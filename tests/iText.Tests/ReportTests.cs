// Job 3 (PolyReport over the web API replacement) and the layout rules it rests on, read back with PdfPig.
using Landevik.Testing;
using PridaRen;
using SkiaSharp;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;
using Xunit;
using Report = PridaRen.PolyReport.PolyReport;

namespace iText.Tests;

/// <summary>
/// Checks the report engine end to end. Each test stores an XML definition in the POLYREPORT table,
/// runs the report the way the program does, and reads the PDF back with PdfPig to check its text,
/// fonts, colours, images, paths, links and page breaks. ReportDb is an xUnit class fixture, so all
/// tests share one server. Each test instance moves the current directory into its own temporary
/// folder, then restores it and deletes the folder when disposed. Run is the common path.
/// Definition and Table build the inputs, and Lines regroups words so positions can be compared in
/// points, using Mm to convert the millimetres of the definitions.
/// </summary>
public sealed class ReportDb : IDisposable
{
    /// <summary>
    /// Built once for the whole test class and disposed after its last test, so the POLYREPORT rows
    /// and tables written by one test stay visible to the next.
    /// </summary>
    public readonly LandevikServer Server = new("SQPX_ITEXT", "k-itext=itext");
    public void Dispose() => Server.Dispose();
}

public sealed class ReportTests : IClassFixture<ReportDb>, IDisposable
{
    /// <summary>
    /// Points per millimetre (72 / 25.4). Definitions give lengths in millimetres and PdfPig
    /// reports points, so expected positions are multiplied by this.
    /// </summary>
    const float Mm = 2.8346457f;
    readonly LandevikServer db;
    /// <summary>
    /// xUnit makes a new instance for each test, so every test gets its own directory for outputs,
    /// images and annexes.
    /// </summary>
    readonly string dir = Directory.CreateTempSubdirectory("itext-report").FullName;
    readonly string oldDir = Environment.CurrentDirectory;
    /// <summary>
    /// Documents handed out by Run, disposed in Dispose.
    /// </summary>
    readonly List<PdfDocument> opened = [];

    public ReportTests(ReportDb fixture)
    {
        db = fixture.Server;
        Environment.CurrentDirectory = dir; // the report writes ..\temp and .\Temp work files there
    }

    public void Dispose()
    {
        // The documents are disposed first, then the old directory is restored, because the
        // process cannot delete the folder it is still standing in.
        opened.ForEach(d => d.Dispose());
        Environment.CurrentDirectory = oldDir;
        Directory.Delete(dir, true);
    }

    static string Png(int w, int h, SKColor color)
    {
        // A solid-colour bitmap of the given size. Width and height differ between callers so the
        // images can be told apart by their sample counts.
        using var bmp = new SKBitmap(w, h);
        bmp.Erase(color);
        using var data = bmp.Encode(SKEncodedImageFormat.Png, 100);
        // Upper-case hex, usable both in PostgreSQL decode(..., 'hex') and with
        // Convert.FromHexString when writing files.
        return Convert.ToHexString(data.ToArray());
    }

    /// <summary>
    /// Hex of a GIF, fed to decode(..., 'hex') for the odd rows and the gif case.
    /// </summary>
    const string Gif1x1 = "47494638396101000100800000FF00000000002C00000000010001000002024401003B";

    /// <summary>Stores the definition, runs the report as the program does, and opens the result.</summary>
    PdfDocument Run(string id, string xml, string[]? merge = null)
    {
        // Deleting first lets a rerun replace the definition. Single quotes in the XML are doubled
        // so it stays one SQL literal.
        db.Sql($"DELETE FROM POLYREPORT WHERE ID = '{id}'; INSERT INTO POLYREPORT VALUES ('{id}', '{xml.Replace("'", "''")}')");
        // The third argument reaches the definition as {__param__}, which is why the first test
        // expects "InventaireP1".
        var pr = new Report("", Path.Combine(dir, "out", id + ".pdf"), "P1");
        pr.Pold = new PolyData(db.Url, "k-itext");
        // merge is passed as is, null included. The returned path must end in .pdf before it is
        // opened.
        var file = pr.Load(id, "", merge!);
        Assert.EndsWith(".pdf", file);
        var doc = PdfDocument.Open(file);
        opened.Add(doc);
        return doc;
    }

    /// <summary>
    /// A4 page, 10 mm margins, Arial 10 by default. `more` goes before the details, for page
    /// footers or groups. The default detail height of 1 mm leaves a row's height to its cells.
    /// </summary>
    static string Definition(string sql, string body, string more = "", string detailHeight = "1") =>
        $"""
        <polyreport><params defaultfont="arial,10,"><sql>{sql}</sql>
        <printersetting><page width="210" height="297"/><marge left="10" top="10" right="10" bottom="10"/></printersetting></params>
        {more}<details><detail height="{detailHeight}">{body}</detail></details></polyreport>
        """;

    string Table(string name, string columns, string rows)
    {
        // The table is recreated on each call, so rows from an earlier run never mix in. SELECT is
        // granted to itext.
        db.Sql($"DROP TABLE IF EXISTS {name}; CREATE TABLE {name} ({columns}); INSERT INTO {name} VALUES {rows}; GRANT SELECT ON {name} TO itext;");
        return name;
    }

    [Fact]
    public void PolyReport_DataAndDefinitionGiveThePdf()
    {
        // One RTF value with a bold run and a red run (\cf1 picks the red entry of the colour
        // table), used to check that runs keep their own styles.
        var rtf = @"{\rtf1\ansi{\fonttbl{\f0 Arial;}}{\colortbl;\red255\green0\blue0;}\pard\f0\fs20 Texte \b gras\b0  \cf1 rouge\cf0\par Suite RTF}";
        // Thirty rows: 1 to 4 in category A, the rest in B. Even rows carry an 8×4 PNG and odd
        // rows the GIF, so both image paths are used.
        var rows = string.Join(",", Enumerable.Range(1, 30).Select(i =>
            $"('{(i <= 4 ? "A" : "B")}', 'Article {i:00}', {i}, decode('{(i % 2 == 0 ? Png(8, 4, SKColors.Green) : Gif1x1)}', 'hex'), '{rtf.Replace("'", "''")}')"));
        var t = Table("itext_items", "cat varchar, name varchar, qty int, photo bytea, notes text", rows);
        // A one-page PDF written with PdfPig, passed as the merge list so it is appended after the
        // report pages.
        var annex = Path.Combine(dir, "annex.pdf");
        var b = new PdfDocumentBuilder();
        b.AddPage(PageSize.A4).AddText("Annexe jointe", 14, new UglyToad.PdfPig.Core.PdfPoint(50, 700), b.AddStandard14Font(Standard14Font.Helvetica));
        File.WriteAllBytes(annex, b.Build());
        var xml = $"""
            <polyreport><params defaultfont="arial,9,"><sql>SELECT cat, name, qty, photo, notes FROM {t}</sql>
            <printersetting><page width="210" height="297"/><marge left="10" top="10" right="10" bottom="10"/></printersetting></params>
            <pageheader height="25">
              <cell left="0" top="0" width="120" height="10" font="times new roman,16,bold" forecolor="#1F4E79" hypertext="https://example.org/inv">Inventaire {"{"}__param__{"}"}</cell>
              <cell left="165" top="0" width="20" height="20" qrcode="true" fixedsize="true">https://example.org/inv</cell>
              <line left="0" top="22" width="190" height="0" border-left="dash;2;black"/>
            </pageheader>
            <group fieldname="cat">
              <headers><header height="9" backcolor="#DDEEFF"><cell left="0" top="1" width="100" height="6" font="DejaVu Sans,11,bold">Catégorie {"{cat}"}</cell></header></headers>
              <details><detail height="9">
                <cell left="0" top="0" width="50" height="8" border-left="solid;1;black" border-top="solid;1;black" border-right="solid;1;black" border-bottom="solid;1;black" backcolor="#FFF2CC">{"{name}"}</cell>
                <cell left="52" top="0" width="15" height="8" text-align="right" forecolor="red" font="courier new,9">{"{qty}"}</cell>
                <image left="70" top="0" width="8" height="8" fixedsize="true">{"{photo}"}</image>
                <rectangle left="80" top="1" width="6" height="6" border-left="solid;1;blue" border-top="solid;1;blue" border-right="solid;1;blue" border-bottom="solid;1;blue" backcolor="yellow"/>
                <cell left="90" top="0" width="100" height="8">{"{notes}"}</cell>
              </detail></details>
              <footers><footer height="8"><cell left="0" top="0" width="50" height="6">Total</cell><cell left="52" top="0" width="15" height="6" text-align="right">=sum{"{qty}"}</cell></footer></footers>
            </group>
            <pagefooter height="10"><cell left="0" top="2" width="190" height="6" text-align="center">Page {"{pagenumber}"} / {"{totalpagecount}"}</cell></pagefooter>
            </polyreport>
            """;

        var doc = Run("inventaire", xml, [annex]);

        // Two report pages plus the appended annex.
        Assert.Equal(3, doc.NumberOfPages);
        var (p1, p2) = (doc.GetPage(1), doc.GetPage(2));
        Assert.Contains("InventaireP1", p1.Text);
        Assert.Contains("CatégorieA", p1.Text);
        // {totalpagecount} counts only the report's own pages, not the annex. Page.Text joins the
        // letters without spaces.
        Assert.Contains("Page1/2", p1.Text);
        Assert.Contains("Page2/2", p2.Text);
        Assert.Contains("Total10", p1.Text); // 1+2+3+4
        // Words are joined with spaces here because Page.Text would run "Article" and "30"
        // together.
        Assert.Contains("Article 30", string.Join(" ", p2.GetWords().Select(w => w.Text)));
        // The replacement accepts the annex text whether or not PdfPig kept the space.
        Assert.Contains("Annexe jointe", doc.GetPage(3).Text.Replace("Annexejointe", "Annexe jointe"));
        // The RTF cell: its runs with their own styles.
        Assert.Contains(p1.Letters, l => l.Value == "g" && l.FontName.Contains("Bold"));
        // Pure red (1, 0, 0). Both the RTF run and the qty cell's red forecolor can supply such
        // letters.
        Assert.Contains(p1.Letters, l => l.Color.ToRGBValues() == (1d, 0d, 0d));
        // The font of the group header.
        Assert.Contains(p1.Letters, l => l.FontName.Contains("DejaVu"));
        // QR code and the row images (PNG as is, GIF through SkiaSharp), the cell link.
        Assert.True(p1.GetImages().Count() > 10);
        // The cell's hypertext attribute becomes a link annotation with a URI action.
        Assert.Contains(p1.ExperimentalAccess.GetAnnotations(), a => a.Action is UglyToad.PdfPig.Actions.UriAction { Uri: "https://example.org/inv" });
        // Shapes: the yellow rectangle with its blue border, the dashed line, the cell borders.
        Assert.Contains(p1.Paths, p => p.IsFilled && p.FillColor.ToRGBValues() == (1d, 1d, 0d));
        // Border widths come out halved: "solid;1;blue" is drawn 0.5 pt wide.
        Assert.Contains(p1.Paths, p => p.IsStroked && p.StrokeColor.ToRGBValues() == (0d, 0d, 1d) && p.LineWidth == 0.5);
        // The "dash;2;black" line: a two-entry dash pattern, 1 pt wide under the same halving.
        Assert.Contains(p1.Paths, p => p.IsStroked && p.LineDashPattern?.Array.Count == 2 && p.LineWidth == 1);
    }

    /// <summary>The lines of the page: words grouped by baseline, top first.</summary>
    static List<List<Word>> Lines(Page page) =>
        page.GetWords().GroupBy(w => Math.Round(w.Letters[0].StartBaseLine.Y, 1)).OrderByDescending(g => g.Key)
            .Select(g => g.OrderBy(w => w.BoundingBox.Left).ToList()).ToList();

    /// <summary>
    /// Eleven words, long enough to wrap several times in a 30 mm cell.
    /// </summary>
    const string Long = "alpha beta gamma delta epsilon zeta eta theta iota kappa lambda";

    [Theory]
    [InlineData("wrap")]
    [InlineData("heights")]
    [InlineData("indent")]
    [InlineData("justify")]
    [InlineData("shrink")]
    [InlineData("overflow")]
    [InlineData("rotation")]
    public void Layout_RulesHold(string rule)
    {
        // Both are in points. The cell sits at x = 0 inside the 10 mm left margin.
        const float left = 10 * Mm, width = 30 * Mm; // the margin, the cell width
        var doc = rule switch
        {
            "wrap" => Run(rule, Definition($"SELECT '{Long}' AS t", """<cell left="0" top="0" width="30" height="5">{t}</cell>""")),
            "heights" => Run(rule, Definition("SELECT n, 'L1' || chr(10) || 'L2' || chr(10) || 'L3' AS t FROM generate_series(1, 2) n",
                """<cell left="0" top="0" width="30" height="5">{t}</cell>""")),
            "indent" => Run(rule, Definition($@"SELECT n, '{{\rtf1\ansi{{\fonttbl{{\f0 Arial;}}}}\pard\li1440\f0\fs20 {Long}\par}}' AS t FROM generate_series(1, 2) n",
                """<cell left="0" top="0" width="60" height="5">{t}</cell>""")),
            "justify" => Run(rule, Definition($"SELECT '{Long}' AS t", """<cell left="0" top="0" width="30" height="5" text-align="justify">{t}</cell>""")),
            "shrink" => Run(rule, Definition($"SELECT '{Long}' AS t", """<cell left="0" top="0" width="30" height="5" fixedsize="true" font="arial,20">{t}</cell>""")),
            "overflow" => Run(rule, Definition("SELECT n, 'Ligne ' || n AS t FROM generate_series(1, 40) n",
                """<cell left="0" top="0" width="30" height="5">{t}</cell>""",
                """<pagefooter height="10"><cell left="0" top="0" width="190" height="6">Page {pagenumber} / {totalpagecount}</cell></pagefooter>""", "10")),
            _ => Run(rule, Definition("SELECT 'ROTATED' AS t", """<cell left="50" top="20" width="40" height="6" rotation="90">{t}</cell>""")),
        };
        var page = doc.GetPage(1);
        var lines = Lines(page);
        switch (rule)
        {
            case "wrap": // greedy breaks at spaces within the width; Helvetica lines are 1.11 × size apart
                Assert.Equal(Long, string.Join(" ", lines.SelectMany(l => l).Select(w => w.Text)));
                // 11 words in 30 mm at 10 pt need at least four lines.
                Assert.True(lines.Count >= 4);
                for (var i = 0; i < lines.Count; i++)
                {
                    // No word may end past the cell's right edge. The 0.01 allows for rounding.
                    Assert.True(lines[i][^1].BoundingBox.Right <= left + width + 0.01);
                    Assert.Equal(left, lines[i][0].BoundingBox.Left, 0.5);
                    if (i == 0) continue;
                    // 1.11 × 10 pt = 11.1 pt from baseline to baseline.
                    Assert.Equal(11.1, lines[i - 1][0].Letters[0].StartBaseLine.Y - lines[i][0].Letters[0].StartBaseLine.Y, 0.01);
                    // Greediness: the previous line's end, plus a Helvetica space (0.278 × 10 =
                    // 2.78 pt), plus the first word of this line, would overflow. So no line was
                    // broken earlier than needed.
                    Assert.True(lines[i - 1][^1].BoundingBox.Right + 2.78 + lines[i][0].Letters.Sum(l => l.Width) > left + width);
                }
                break;
            case "heights": // a section is as high as its tallest cell: 3 lines + 0.1
                // Picks the "1" of each row's "L1", one per row, top row first.
                var l1 = page.Letters.Where(l => l.Value == "1" && page.Letters.Any(o => o.Value == "L")).Select(l => l.StartBaseLine.Y).ToList();
                Assert.Equal(2, l1.Count);
                // Each row holds three 11.1 pt lines plus 0.1 pt, so the row tops lie 33.4 pt
                // apart, far more than the 1 mm detail height.
                Assert.Equal(3 * 11.1 + 0.1, l1[0] - l1[1], 0.01);
                break;
            case "indent": // an RTF \li paragraph is measured at the width it is drawn in, so rows do not overlap
                Assert.Equal(Long + " " + Long, string.Join(" ", lines.SelectMany(l => l).Select(w => w.Text)));
                // \li1440 is 1440 twips, which is 72 pt. Every line must start at least that far
                // in and end inside the 60 mm cell.
                Assert.All(lines, l => Assert.True(l[0].BoundingBox.Left >= left + 72 - 0.5 && l[^1].BoundingBox.Right <= left + 60 * Mm + 0.01));
                break;
            case "justify": // every line but the last fills the width
                Assert.Equal(Long, string.Join(" ", lines.SelectMany(l => l).Select(w => w.Text)));
                // Each line except the last ends at the right edge of the cell, within 0.3 pt.
                foreach (var l in lines.SkipLast(1)) Assert.Equal(left + width, l[^1].BoundingBox.Right, 0.3);
                // The last line stays ragged, more than 5 pt short of the edge.
                Assert.True(lines[^1][^1].BoundingBox.Right < left + width - 5);
                break;
            case "shrink": // the font shrinks until the text fits the 5 mm box
                var size = page.Letters[0].PointSize;
                // Below the requested 20 pt by at least one step, and not under 3 pt.
                Assert.InRange(size, 3, 19.8);
                Assert.Equal(Long, string.Join(" ", lines.SelectMany(l => l).Select(w => w.Text)));
                // Top of the cell: the page top less the 10 mm margin.
                var top = page.Height - 10 * Mm;
                // The lowest baseline, plus an allowance below it in proportion to the size, must
                // stay within the 5 mm box, give or take 0.2 pt.
                Assert.True(top - page.Letters.Min(l => l.StartBaseLine.Y) + 0.2484 * size <= 5 * Mm + 0.2);
                break;
            case "overflow": // rows move on to a second page, above the footer, numbered of 2
                // At 10 mm per row, 40 rows (400 mm) cannot fit the 277 mm between the margins.
                Assert.Equal(2, doc.NumberOfPages);
                var rows = doc.GetPages().SelectMany(p => Lines(p).Select(l => string.Join(" ", l.Select(w => w.Text)))).Where(t => t.StartsWith("Ligne")).ToList();
                // Every row appears once and in order across both pages.
                Assert.Equal(Enumerable.Range(1, 40).Select(i => "Ligne " + i), rows);
                foreach (var p in doc.GetPages())
                {
                    Assert.Contains($"Page {p.Number} / 2", Lines(p).Select(l => string.Join(" ", l.Select(w => w.Text))));
                    // Row text stays above 20 mm from the page bottom, which is the 10 mm margin
                    // plus the 10 mm footer.
                    Assert.True(p.Letters.Where(l => l.Value == "L").All(l => l.StartBaseLine.Y > 20 * Mm));
                }
                break;
            default: // a cell rotated by 90° reads downwards, about its centre
                var letters = page.Letters.Where(l => l.Value != " ").ToList();
                Assert.Equal("ROTATED", string.Concat(letters.Select(l => l.Value)));
                // All letters share one x, so they form a single vertical line.
                Assert.True(letters.Max(l => l.StartBaseLine.X) - letters.Min(l => l.StartBaseLine.X) < 0.01);
                // Each next letter lies lower on the page.
                Assert.True(letters.Zip(letters.Skip(1)).All(p => p.First.StartBaseLine.Y > p.Second.StartBaseLine.Y));
                // The box (40 mm × one line + 0.1) turns about its centre; the text starts at its new top.
                const double t = 11.1 + 0.1;
                // Cell centre: x is the margin plus 50 mm plus half the 40 mm width. y is 30 mm
                // below the page top (margin plus top) less half the box height t.
                var centre = (x: left + 70 * Mm, y: page.Height - 30 * Mm - t / 2);
                // Turned upright, the 40 mm box reaches 20 mm above its centre, and the first
                // letter starts there.
                Assert.Equal(centre.y + 20 * Mm, letters[0].StartBaseLine.Y, 0.05);
                // x is the rotated box's left edge plus 0.1, plus an offset in proportion to the
                // 10 pt size.
                Assert.Equal(centre.x - t / 2 + 0.1 + 1.2 * 0.207 * 10, letters[0].StartBaseLine.X, 0.05);
                break;
        }
    }

    [Theory]
    [InlineData("png", 1)]
    [InlineData("gif", 1)]
    [InlineData("garbage", 0)]
    [InlineData("rtf-png", 1)]
    [InlineData("rtf-garbage", 0)]
    public void Images_BadBytesAreSkipped(string kind, int images)
    {
        // The png and rtf-png cases share a 6×3 blue PNG. The garbage case is fifteen bytes with
        // no image header.
        var hex = kind switch { "png" or "rtf-png" => Png(6, 3, SKColors.Blue), "gif" => Gif1x1, _ => "0102030405060708090A0B0C0D0E0F" };
        // The rtf variants embed the hex in a \pict group between two words. The others read it
        // from a bytea column beside a text cell.
        var doc = kind.StartsWith("rtf")
            ? Run(kind, Definition($@"SELECT '{{\rtf1\ansi{{\fonttbl{{\f0 Arial;}}}}\pard\f0\fs20 Avant {{\pict\pngblip\picw6\pich3\picwgoal240\pichgoal120 {hex}}}Apres\par}}' AS r",
                """<cell left="0" top="0" width="80" height="10">{r}</cell>"""))
            : Run(kind, Definition($"SELECT decode('{hex}', 'hex') AS img, 'Texte' AS t",
                """<image left="0" top="0" width="10" height="10" fixedsize="true">{img}</image><cell left="20" top="0" width="30" height="5">{t}</cell>"""));
        var page = doc.GetPage(1);
        // Bytes that do not decode give no image, and the report is still produced.
        Assert.Equal(images, page.GetImages().Count());
        // Text drawn after the image, or beside it, is still printed.
        Assert.Contains(kind.StartsWith("rtf") ? "Apres" : "Texte", page.Text);
        if (images == 1 && !kind.StartsWith("rtf"))
            Assert.Equal(10 * Mm, page.GetImages().Single().Bounds.Width, 0.01);
    }

    [Theory]
    [InlineData("nested")]
    [InlineData("double")]
    [InlineData("firstofgroup")]
    [InlineData("wildcard")]
    [InlineData("drawing")]
    [InlineData("floor")]
    [InlineData("backcolor")]
    [InlineData("rtf-pagenumber")]
    [InlineData("embedded-pdf")]
    public void Report_ElementsAndBreaks(string kind)
    {
        // A group on column c with one 6 mm detail. attrs adds options such as sorting or page
        // breaks.
        string Group(string attrs, string body) => $"""<group fieldname="c" {attrs}><details><detail height="6">{body}</detail></details></group>""";
        // Left open after reportname= so each use appends its own quoted name. Parent and child
        // rows are linked on k.
        const string sub = """<subreport left="0" top="0" width="100" height="5" linkparent="k" linkchild="k" reportname=""";
        PdfDocument doc;
        switch (kind)
        {
            case "nested": // a sub-report of a sub-report runs onto page 2; the middle one repeats its group header
                // The middle report's single group gets a header, spliced in before its details,
                // and repeats it on each page.
                var mid = Definition("SELECT 1 AS k, 'G' AS c", "", Group("""repeatoneachpage="true" """, sub + "\"leaf\"/>")
                    .Replace("<details>", """<headers><header height="6"><cell left="0" top="0" width="50" height="5">Groupe {c}</cell></header></headers><details>"""));
                // Forty 10 mm rows, too many for one page, so the nested output has to break.
                var leaf = Definition("SELECT 1 AS k, n FROM generate_series(1, 40) n", """<cell left="0" top="0" width="50" height="5">Ligne {n}</cell>""", "", "10");
                // Run stores only the top definition, so the two inner ones are written here. leaf
                // holds no single quote and needs no doubling.
                db.Sql($"DELETE FROM POLYREPORT WHERE ID IN ('mid', 'leaf'); INSERT INTO POLYREPORT VALUES ('mid', '{mid.Replace("'", "''")}'), ('leaf', '{leaf}')");
                // Run on a task with a 30-second wait, so a hang fails the test instead of
                // blocking the run.
                var t = Task.Run(() => Run(kind, Definition("SELECT 1 AS k", sub + "\"mid\"/>")));
                Assert.True(t.Wait(TimeSpan.FromSeconds(30)), "génération bloquée");
                // The header repeated by the middle report on the page the leaf rows spill onto.
                Assert.Contains("GroupeG", t.Result.GetPage(2).Text);
                return;
            case "double": // a repeated fixed-size value is hidden without growing its row
                doc = Run(kind, Definition("SELECT n, 'Même' AS t FROM generate_series(1, 3) n",
                    """<cell left="0" top="0" width="30" height="5" fixedsize="true" deleteifdouble="true">{t}</cell><cell left="40" top="0" width="30" height="5">L{n}</cell>""", "", "6"));
                Assert.Equal(1, doc.NumberOfPages);
                // "Même" is printed once, and the three L rows still fit one page.
                Assert.Equal("MêmeL1L2L3", doc.GetPage(1).Text);
                return;
            case "firstofgroup":
                // Two groups of two rows, sorted inside each group on n.
                doc = Run(kind, Definition("SELECT * FROM (VALUES ('A', 1), ('A', 2), ('B', 3), ('B', 4)) v(c, n)", "",
                    Group("""sort2="n" """, """<cell left="0" top="0" width="60" height="5">{n}{firstrecordofgroup}</cell>""")));
                // {firstrecordofgroup} is true on the first row of each group and false on the
                // rest.
                Assert.Equal("1true2false3true4false", doc.GetPage(1).Text);
                return;
            case "wildcard": // each file the pattern matches is printed, each on its page
                // The two files differ in shape (4×2 and 2×4), so each can be found by its width
                // in samples.
                File.WriteAllBytes(Path.Combine(dir, "img1.png"), Convert.FromHexString(Png(4, 2, SKColors.Red)));
                File.WriteAllBytes(Path.Combine(dir, "img2.png"), Convert.FromHexString(Png(2, 4, SKColors.Blue)));
                doc = Run(kind, Definition("SELECT 1 AS k", $"""<image left="0" top="0" width="10" height="10" fixedsize="true">{dir}\img*.png</image>"""));
                // Both matched files appear, whichever pages they land on.
                Assert.Equal([2, 4], doc.GetPages().SelectMany(p => p.GetImages()).Select(i => i.WidthInSamples).Order());
                return;
            case "drawing": // a row without scale is drawn in millimetres; shapes without background are not filled
                // Three rows: a text with a null scale, a 'c' shape, and a 'p' shape whose POINTS
                // list three vertices.
                doc = Run(kind, Definition("SELECT 1 AS k", """<drawing left="0" top="0" width="100" height="50">SELECT 't' AS "TYPE", 10 AS "X", 200 AS "Y", 60 AS "X1", 10 AS "Y1", 'Dessin' AS "CONTENU", NULL::real AS "ECHELLE", NULL AS "POINTS" UNION ALL SELECT 'c', 20, 20, 40, 40, '', 1, NULL UNION ALL SELECT 'p', 0, 0, 0, 0, '', 1, '60,10;90,10;75,40'</drawing>"""));
                var page = doc.GetPage(1);
                Assert.Contains("Dessin", page.Text);
                Assert.Contains(page.Paths, p => p.IsStroked);
                // None of the shapes has a background, so no path is filled.
                Assert.DoesNotContain(page.Paths, p => p.IsFilled);
                return;
            case "floor": // the font of a fixed cell stops shrinking at 3 pt (less the 0.2 margin step)
                // Ten copies of Long cannot fit a 30 × 5 mm box at any size, so shrinking runs
                // down to its floor.
                doc = Run(kind, Definition($"SELECT repeat('{Long} ', 10) AS t", """<cell left="0" top="0" width="30" height="5" fixedsize="true">{t}</cell>"""));
                // The floor of 3 pt less one 0.2 pt step.
                Assert.Equal(2.8, doc.GetPage(1).Letters.Min(l => l.PointSize), 0.01);
                return;
            case "backcolor": // the key colour of the decoded image becomes transparent
                doc = Run(kind, Definition($"SELECT decode('{Png(4, 4, SKColors.White)}', 'hex') AS img",
                    """<image left="0" top="0" width="10" height="10" fixedsize="true" backColor="white">{img}</image>"""));
                // A white image with backColor white gets a mask image.
                Assert.NotNull(doc.GetPage(1).GetImages().Single().MaskImage);
                return;
            case "rtf-pagenumber":
                // \'7b and \'7d are the RTF escapes for { and }, so the text reads {pagenumber}
                // once parsed. The quotes are doubled for the SQL literal. An embedded PNG
                // follows.
                doc = Run(kind, Definition($@"SELECT '{{\rtf1\ansi{{\fonttbl{{\f0 Arial;}}}}\pard\f0\fs20 Page \''7bpagenumber\''7d {{\pict\pngblip\picw6\pich3\picwgoal240\pichgoal120 {Png(6, 3, SKColors.Blue)}}}\par}}' AS r",
                    """<cell left="0" top="0" width="80" height="10">{r}</cell>"""));
                // The placeholder inside RTF is replaced by the page number.
                Assert.Contains("Page1", doc.GetPage(1).Text);
                Assert.Single(doc.GetPage(1).GetImages());
                return;
            default: // a numbering restart before an embedded PDF: the PDF takes the page reserved for it
                var annex = new PdfDocumentBuilder();
                annex.AddPage(PageSize.A4).AddText("Annexe", 14, new UglyToad.PdfPig.Core.PdfPoint(50, 700), annex.AddStandard14Font(Standard14Font.Helvetica));
                File.WriteAllBytes(Path.Combine(dir, "annex.pdf"), annex.Build());
                // Row A has an empty file column and row B points at the annex. With a page break
                // after each group and the numbering restarted, each category gets its own page.
                doc = Run(kind, Definition($"SELECT * FROM (VALUES ('A', ''), ('B', '{dir}\\annex.pdf')) v(c, f)", "",
                    Group("""reinitpagenumber="true" linefeed="after" """, """<cell left="0" top="0" width="60" height="5">Cat {c}</cell><image left="0" top="6" width="10" height="10">{f}</image>""")));
                // The annex fills the page after "CatB", and no blank or extra page is added.
                Assert.Equal(["CatA", "CatB", "Annexe"], doc.GetPages().Select(p => p.Text));
                return;
        }
    }
}
