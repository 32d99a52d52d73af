/*
 * Builds a PDF report in two phases from an XML layout and query data. In the calculation phase,
 * Calc walks each data row of a UnitReport: it opens and closes groups, lays out detail, header
 * and footer sections, and records every text, rectangle, line, image, circle or polygon as an
 * Info tied to a page. Paging state (the xp/yp cursor, PageNumber, LimitY, Pinf) is shared and
 * mutated by nearly every Calc method, so call order matters. Load then trims an empty last page,
 * adjusts bottom-anchored sections and stretches end-section frames. It lays out page headers and
 * footers, substitutes page numbers, draws through iText, and finally merges PDFs and attaches
 * invoice XML.
 */
using System.Data;
using System.Diagnostics;
using System.Linq;
using iText.IO.Image;
using iText.IO.Source;
using iText.Kernel.Colors;
using iText.Kernel.Font;
using iText.Kernel.Geom;
using iText.Kernel.Pdf;
using iText.Kernel.Pdf.Action;
using iText.Kernel.Pdf.Annot;
using iText.Kernel.Pdf.Canvas;
using iText.Kernel.Pdf.Xobject;
using iText.Layout;
using iText.Layout.Element;
using iText.Layout.Layout;
using iText.Layout.Properties;
using iText.Layout.Renderer;
using SkiaSharp;
using Color = iText.Kernel.Colors.Color;
using Rectangle = iText.Kernel.Geom.Rectangle;
using Canvas = iText.Layout.Canvas;
using TextAlignment = iText.Layout.Properties.TextAlignment;
using VerticalAlignment = iText.Layout.Properties.VerticalAlignment;

namespace PridaRen.PolyReport;

public partial class PolyReport
{
    /// <summary>
    /// Matches a font-size control word such as fs20; CalcRTF puts an apostrophe before each
    /// control word so the pattern can anchor on it and so words that merely contain these letters
    /// later do not match.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex("'fs\\d")]
    private static partial System.Text.RegularExpressions.Regex Rg_fs();

    /// <summary>
    /// Matches a font-table reference such as f1; "'fs20" does not match because a digit must
    /// follow the f directly.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex("'f\\d")]
    private static partial System.Text.RegularExpressions.Regex Rg_f();

    /// <summary>
    /// Matches a colour-table reference such as cf2, whose index selects an "r,g,b" entry in
    /// PolyRTF.Colors.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex("'cf\\d")]
    private static partial System.Text.RegularExpressions.Regex Rg_cf();

    /// <summary>
    /// Leading digits only; GetNumValue uses it so "20" and "2abc" give 20 and 2.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex("^\\d+")]
    private static partial System.Text.RegularExpressions.Regex Rg_05();

    /// <summary>
    /// Matches text made only of zeros, with optional zero decimals: "0", "000" and "0.00" match,
    /// while "0,00", "-0" and "0." do not.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex("^0+(\\.0+)?$")]
    private static partial System.Text.RegularExpressions.Regex RgTestIsZero();

    /// <summary>
    /// Character and paragraph state of one RTF brace level; CalcRTF keeps a stack of these,
    /// pushing a clone on "{" and popping on "}".
    /// </summary>
    private class RtfFont(
        string font,
        float fontSize,
        string[] color,
        string[] backcolor,
        bool bold,
        bool italic,
        bool underline,
        TextAlignment align,
        int indent) : ICloneable
    {
        public string Font = font;
        public float FontSize = fontSize;
        /// <summary>
        /// Three decimal strings for red, green and blue, parsed with int.Parse when a text run is
        /// emitted; the default is "0","0","0".
        /// </summary>
        public string[] Color = color;
        /// <summary>
        /// Highlight colour in the same three-string form; "0","0","0" is read by CalcRTF as no
        /// background.
        /// </summary>
        public string[] BackColor = backcolor;
        public bool Bold = bold;
        public bool Italic = italic;
        public bool Underline = underline;
        public TextAlignment Align = align;
        public int Indent = indent;

        /// <summary>
        /// The clone shares the Color and BackColor arrays with the original; CalcRTF only ever
        /// replaces these arrays with new ones from Split and never writes into them, so a child
        /// level cannot alter its parent.
        /// </summary>
        public object Clone()
        {
            return new RtfFont(Font, FontSize, Color, BackColor, Bold, Italic, Underline, Align, Indent);
        }
    }

    private class StartSection(System.Xml.XmlElement elt, float starty)
    {
        public System.Xml.XmlElement Elt = elt;
        public float Starty = starty;
    }

    /// <summary>
    /// Selects which word list InsertPageBreak checks: lfb for a break before an element, lfa for
    /// one after.
    /// </summary>
    private enum PageBreakType
    {
        Before,
        After
    }

    /// <summary>
    /// One PageInfo per physical PDF page in order, so entry i belongs to page i + 1; holds the
    /// resume y, the one-page-section scope (Scp), the empty flag, odd-page filler flag, merged-PDF
    /// data and the numbering fields.
    /// </summary>
    private readonly List<PageInfo> Pinf = [];
    public PolyData Pold;
    public Document Doc;
    public PdfDocument PDF;
    private readonly string Param;

    /// <summary>
    /// Every positioned object from the calculation phase. Types seen here: "p" paragraph, "r"
    /// rectangle, "rp" frame behind a paragraph, "l" line, "i" image, "c" circle, "x" polygon, plus
    /// "z..." and "footers" markers that Draw never renders and that do not count as page content.
    /// </summary>
    private readonly List<Info> Infos = [];
    public float Width;
    public float Height;
    public float PageHeaderHeight;
    public float PageFooterHeight;
    /// <summary>
    /// Horizontal origin for the current section: the left margin plus any subreport offset and
    /// multi-column shift.
    /// </summary>
    private float xp;
    /// <summary>
    /// Vertical cursor in points measured downward from the page top; the next section starts here.
    /// </summary>
    private float yp;
    /// <summary>
    /// Lowest y content may reach: page height minus bottom margin minus the summed page footer
    /// heights. One-page sections change it temporarily and restore it afterwards.
    /// </summary>
    private float LimitY;

    /// <summary>
    /// Image cache keyed by byte-for-byte equality, so identical image data reuses one
    /// PdfImageXObject in the output.
    /// </summary>
    private readonly List<PolyReportImage> ImgDatas = [];
    /// <summary>
    /// Set per section when the section or an ancestor has printbottompage; AddInfo stamps it on
    /// each object, and AdjustBottomPage later pushes those objects down to the page bottom.
    /// </summary>
    private bool BottomPage;
    /// <summary>
    /// True only inside CalcHeaderFooterPage; it forces fixed sizes and suppresses overflow
    /// handling and after-breaks, so page headers and footers never create pages.
    /// </summary>
    private bool CalcHFPage;
    /// <summary>
    /// Reentry guard: NewPage lays out repeated group headers through CalcSection, which can itself
    /// request a new page.
    /// </summary>
    private bool BuildNewPage;
    /// <summary>
    /// Physical number of the page being filled; Pinf and Infos are indexed with it during
    /// calculation.
    /// </summary>
    private int PageNumber;
    private string DefaultFont = "arial";
    private float DefaultFontSize = 10;
    /// <summary>
    /// 0 normally; 1 to 4 while a section with sectiononcompletepage is being laid out. The value
    /// picks LimitY here and, through PageInfo.Scp, which page header and footer
    /// CalcHeaderFooterPage adds.
    /// </summary>
    private int OnePageSection;
    /// <summary>
    /// Layout canvas on the current page, used only by GetWidth and GetHeight to measure
    /// paragraphs; both return 0 while it is null.
    /// </summary>
    private Canvas Cv;
    /// <summary>
    /// Points per millimetre (72 / 25.4); every mm attribute of the layout is multiplied by it.
    /// </summary>
    public const float MmPt = 2.8346457f;
    public readonly string Filename;
    private readonly UnitReport PrMain;
    /// <summary>
    /// Group whose footer or after-break triggered a page; NewPage leaves it and every repeating
    /// group listed after it out of the repeated headers.
    /// </summary>
    private PolyReportGroup DontRepeatGroup;
    /// <summary>
    /// True while NewPage repeats group headers; stamped on each object made then, so TestEmptyPage
    /// can ignore repeated headers when judging a page empty.
    /// </summary>
    private bool OnRepeatGroupOnEachPage;
    /// <summary>
    /// Section holding the subreport being calculated; NewPage saves and restores it around
    /// repeated headers and reopens its end-section frames on the new page.
    /// </summary>
    private System.Xml.XmlElement SubReportSection;

    private readonly List<PolyReportGroup> OpenGroups = [];
    private readonly Dictionary<string, PdfFont> Fonts = [];
    /// <summary>
    /// Top of the current multi-column band, so each label column restarts at the same y.
    /// </summary>
    private float ypsEtiquette;
    /// <summary>
    /// True while CalcDrawing runs; stamped on objects so Draw skips the paragraph rotation step
    /// for them.
    /// </summary>
    private bool CalcDrawingObjects;
    /// <summary>
    /// Output of GetKeepUnitStartElt, read by GetKeepUnitStart right after the call.
    /// </summary>
    private System.Xml.XmlElement LastKeepUnit;
    /// <summary>
    /// linefeed values that cause a break before, in English and French; "before and after" appears
    /// in both lists so it breaks on both sides.
    /// </summary>
    private readonly string[] lfb = ["before", "before and after", "avant", "avant et après"];
    private readonly string[] lfa = ["after", "before and after", "après", "avant et après"];

    /// <summary>
    /// Creates the data access object and the output PDF. If the PDF helper fails, the message is
    /// shown and the document is reopened under ..\temp with a name derived from the requested one.
    /// </summary>
    public PolyReport(string connectionString, string? filename, string param)
    {
        Pold = new PolyData(connectionString);
        // Without a file name, a GUID-named file in ..\temp relative to the working directory is
        // used.
        if (string.IsNullOrEmpty(filename))
            filename = @"..\temp\" + Guid.NewGuid() + ".pdf";
        General.TestDirectory(Path.GetDirectoryName(filename) ?? "");
        Filename = filename;
        General.TestDirectory(@"..\temp");
        try
        {
            PDF = PridaRen.PolyReport.PDF.GetNewPDF(filename);
            Doc = new Document(PDF);
        }
        catch (Exception e)
        {
            General.MessageView(e.Message, "PolyReport");
            // Builds a name in ..\temp from the text after the last backslash; a name without
            // backslash is placed in ..\temp as it stands, with ".pdf" appended.
            if (Filename.LastIndexOf('\\') > 0)
                Filename = @"..\temp\" +
                           Filename[(Filename.Replace(".pdf", "", StringComparison.CurrentCultureIgnoreCase)
                               .LastIndexOf('\\') + 1)..] + ".pdf";
            else
                Filename = @"..\temp\" + Filename + ".pdf";

            // Falls back to a GUID name when the derived name is not a valid file name.
            if (!General.IsValidFileName(Filename))
                Filename = @"..\temp\" + Guid.NewGuid() + ".pdf";

            PDF = new PdfDocument(new PdfWriter(Filename));
            Doc = new Document(PDF);
        }


        PrMain = new UnitReport();
        Param = param;
        // The installed-font map lives in the shared General class and is loaded once; GetFont
        // looks up non-standard families there.
        if (General.InstallFonts.Count == 0)
            General.InstallFonts = ConfigApplication.GetComputerFont();
    }

    /// <summary>
    /// Returns the output path, or "NoData" when the main query has no rows or any step throws. The
    /// steps below must run in this order: later steps read page and object state that earlier ones
    /// complete.
    /// </summary>
    public string Load(string id, string filter, string[] mergeDocs)
    {
        try
        {
            PrMain.Init(this, Pold, id, filter, null, null);
            if (PrMain.Datas.Rows.Count > 0)
            {
                xp = Doc.GetLeftMargin();
                var l = PrMain.Elt?.OwnerDocument.SelectNodes("descendant::pageheader");
                if (l != null)
                {
                    // Heights of all pageheader elements anywhere in the layout are summed, so
                    // several headers stack; for example 15 mm and 10 mm reserve 25 × 2.8346 ≈
                    // 70.9 pt below the top margin on each page.
                    foreach (System.Xml.XmlElement eltPgh in l)
                        PageHeaderHeight += General.GetFloatAtt(eltPgh, "height") * MmPt;
                }

                var f = PrMain.Elt?.OwnerDocument.SelectNodes("descendant::pagefooter");
                if (f != null)
                {
                    foreach (System.Xml.XmlElement eltPgf in f)
                        PageFooterHeight += General.GetFloatAtt(eltPgf, "height") * MmPt;
                }

                // For example, with Height 842, a 36 pt bottom margin and 28.35 pt of footers,
                // LimitY is 777.65.
                LimitY = Height - Doc.GetBottomMargin() - PageFooterHeight;
                // The defaultfont parameter is honoured only with exactly three comma parts:
                // "times new roman,9,regular" sets DefaultFont and a size of 9; the third part is
                // not read here.
                var dfont = General.GetStringAtt(
                    (System.Xml.XmlElement)PrMain.Elt?.OwnerDocument.SelectSingleNode("polyreport/params")!,
                    "defaultfont").Split(",");
                if (dfont.Length == 3)
                {
                    DefaultFont = dfont[0];
                    DefaultFontSize = float.Parse(dfont[1]);
                }

                // Loads plain Arial once, putting the key "arial" in Fonts, the fallback key
                // GetFont and ApplyFont use when DefaultFont is "arial".
                GetFont("arial", false, false);
                Calc(PrMain);
                // The last page may have been opened by a trailing break and left with only marker
                // objects.
                TestEmptyPage(PageNumber);
                AdjustBottomPage();
                FinishRectangleAndLineEndSection();
                // Page headers and footers come after the body because they need the final Pinf
                // list and each page's Scp.
                CalcHeaderFooterPage();
                // Numbering runs are known only once all pages exist; Draw then renders the
                // substituted text.
                ReplacePageNumberAndTotalPageCount();
                Draw();
                // The document is closed before merging because the merge helpers reopen the
                // written file.
                Doc.Close();
                MergeDocuments(mergeDocs);
                Factur_x();
                return Filename;
            }

            return "NoData";
        }
        catch (Exception e)
        {
            General.MessageView(e.Message, "PolyReport_Load", 0, General.TypeMessage.Error);
            return "NoData";
        }
    }

    /// <summary>
    /// First replaces the blank pages reserved for each PDF referenced by an image element (see
    /// CalcImage) with that PDF's own pages, then appends the files in mergeDocs.
    /// </summary>
    private void MergeDocuments(string[]? mergeDocs)
    {
        foreach (var page in Pinf.Where(o => o.PdfName != null))
        {
            if (page.PdfName != null)
            {
                const string tempGenerate = @".\temp\merge.pdf"; // PDF fusionné temporaire
                // Page holds the number printed within its numbering run; the file's page is the
                // position in Pinf.
                var pn = Pinf.IndexOf(page) + 1;
                // The output is copied to a temporary file without the reserved pages, copied back
                // over the output, and the helper then inserts the referenced PDF at index pn - 1.
                var mergeDoc = new PdfDocument(new PdfReader(Filename), new PdfWriter(tempGenerate));
                // Removing page pn repeatedly works because each removal shifts the next page down
                // to pn; with pn 3 and a 2-page file, the original pages 3 and 4 go.
                for (var i = 1; i <= page.pdfTotalPageCount; i++)
                    mergeDoc.RemovePage(pn);
                mergeDoc.Close();
                File.Copy(tempGenerate, Filename, true);
                PridaRen.PolyReport.PDF.MergePDFsAndAttachFiles(Filename, false, "", "Sequoia PX", "", "", "Example Publisher", [page.PdfName], null, pn - 1);
            }
        }

        if (mergeDocs == null)
            return;
        try
        {
            var l = new List<string>();
            // An entry with '*' is a folder plus file pattern expanded with Directory.GetFiles,
            // e.g. "D:\docs\annex*.pdf" yields every matching file in D:\docs; other entries are
            // kept only if the file exists.
            foreach (var f in mergeDocs)
            {
                if (!f.Contains('*') && !File.Exists(f)) continue;
                if (f.Contains('*'))
                {
                    var d = f[..f.LastIndexOf('\\')];
                    if (Directory.Exists(d))
                        foreach (var f1 in Directory.GetFiles(d, f[(f.LastIndexOf('\\') + 1)..]))
                            l.Add(f1);
                }
                else
                {
                    l.Add(f);
                }
            }

            // All collected files go to the helper in one call, with -1 as position instead of a
            // page index.
            if (l.Count > 0)
                PridaRen.PolyReport.PDF.MergePDFsAndAttachFiles(Filename, false, "", "Sequoia PX", "", "", "Example Publisher", l.ToArray(), null, -1);
        }
        catch (Exception e)
        {
            General.MessageView(e.Message, "MergeDocument");
        }
    }

    /// <summary>
    /// Runs only when the main data has ID and TYPE columns, the first row's TYPE is "Facture
    /// Client" and ID is a Guid: the invoice XML comes from a database function, is saved to
    /// Temp\facture_x.xml and attached to the PDF.
    /// </summary>
    private void Factur_x()
    {
        if (PrMain.Datas.Columns.Contains("ID") && PrMain.Datas.Columns.Contains("TYPE"))
            if (PrMain.Datas.Rows[0]["TYPE"].ToString() == "Facture Client" &&
                PrMain.Datas.Columns["ID"]?.DataType == typeof(Guid))
                try
                {
                    const string xfile = @"Temp\facture_x.xml";
                    if (File.Exists(xfile)) File.Delete(xfile);
                    var xdoc = new System.Xml.XmlDocument();
                    // ID is a Guid, so it is interpolated into the SQL text as a quoted literal.
                    var xstring = General.Pold.GetDataScalar($"SELECT dbo.Facture_X('{PrMain.Datas.Rows[0]["ID"]}')")
                        ?.ToString();
                    if (xstring == null) return;

                    // Every ampersand is escaped before LoadXml so that raw ampersands in the
                    // returned text parse; a null or empty result attaches nothing.
                    xstring = xstring.Replace("&", "&amp;");
                    if (xstring == "")
                        return;
                    xdoc.LoadXml(xstring);
                    xdoc.Save(xfile);
                    string[] xfileattchs = [xfile];
                    PridaRen.PolyReport.PDF.MergePDFsAndAttachFiles(Filename, true, "Facture_x", "Sequoia PX",
                        "Facture_x", "Facture, Factur-X", "Example Publisher", null, xfileattchs, -1);
                }
                catch (Exception e)
                {
                    General.MessageView(e.Message, "Facture_x");
                }
    }

    /// <summary>
    /// Starts a page: drops the current page if it is empty, adds a PDF page, puts the cursor below
    /// the top margin and page header area, repeats group headers flagged RepeatOnEachPage, records
    /// a PageInfo and reopens frames that span end sections.
    /// </summary>
    private void NewPage(UnitReport pr, System.Xml.XmlElement? section)
    {
        // Trying to drop the current page first means consecutive breaks do not leave blank pages
        // behind.
        TestEmptyPage(PageNumber);
        if (BuildNewPage) return;
        BuildNewPage = true;
        // Repeated headers are laid out from the left margin; the caller's column or subreport
        // offset is restored afterwards.
        var oldxp = xp;
        xp = Doc.GetLeftMargin();
        PDF.AddNewPage();
        yp = Doc.GetTopMargin() + PageHeaderHeight;
        // PageNumber is taken from the PDF's page count, so it always points at the page just
        // added.
        PageNumber = PDF.GetNumberOfPages();
        Cv = new Canvas(PDF.GetPage(PageNumber), PDF.GetPage(PageNumber).GetPageSizeWithRotation());
        // Multi-column bands restart from here when a band begins on this page.
        ypsEtiquette = yp;
        var ParentPolyRe = SubReportSection;
        // Headers are not repeated on the first page or inside a one-page section.
        if (OnePageSection == 0 && PageNumber > 1)
        {
            OnRepeatGroupOnEachPage = true;
            // Collects the unit's repeating groups, then climbs pr.Parent adding each ancestor's
            // repeating groups; pr moves up once per group added, and the climb stops at the first
            // parent that adds none.
            var p3 = pr.Groups.Where(o => o.RepeatOnEachPage).ToList();
            while (pr?.Parent != null)
            {
                var bf = false;
                foreach (var p in pr.Parent.Groups.Where(o => o.RepeatOnEachPage).ToList())
                {
                    p3.Add(p);
                    if (pr?.Parent != null)
                    {
                        pr = pr.Parent;
                        bf = true;
                    }
                }

                if (!bf)
                    break;
            }


            // When a group's footer or after-break made the page, that group and every group after
            // it in p3 are left out: with p3 [A, B, C] and DontRepeatGroup B, only A is repeated.
            if (DontRepeatGroup != null)
            {
                var x = p3.IndexOf(DontRepeatGroup);
                if (x >= 0)
                {
                    for (var i = p3.Count - 1; i >= x; i--) p3.RemoveAt(i);
                }
            }

            // A group's header repeats only if the group is still open, or when no group is open
            // at all.
            for (var i = 0; i < p3.Count; i++)
                if (OpenGroups.Contains(p3[i]) || OpenGroups.Count == 0)
                    CalcHeaderGroup(p3[i].Pr, p3[i], section);

            OnRepeatGroupOnEachPage = false;
        }

        xp = oldxp;
        // The PageInfo stores the y reached after repeated headers; Scp keeps the one-page-section
        // value for header and footer selection later.
        Pinf.Add(new PageInfo(PageNumber, yp));
        Pinf[^1].Scp = OnePageSection;
        BuildNewPage = false;
        SubReportSection = ParentPolyRe;
        // Frames that run to an end section are reopened for the enclosing subreport section and,
        // for sections named footer..., for the section itself.
        if (section != null)
        {
            if (SubReportSection != null) TestSectionUnderEndSection(SubReportSection);
            if (!section.Name.StartsWith("footer", StringComparison.CurrentCultureIgnoreCase)) return;
            TestSectionUnderEndSection(section);
        }
    }

    /// <summary>
    /// Removes a page that holds only 'z' markers or repeated headers and returns true if it did.
    /// Pages past the end of Pinf, pages of a one-page section and odd-page filler pages are always
    /// kept.
    /// </summary>
    private bool TestEmptyPage(int pageNumber)
    {
        if (Pinf.Count <= pageNumber - 1 || Pinf.Count == 0 || Pinf[pageNumber - 1].Scp > 0 ||
            Pinf[pageNumber - 1].oddPage) return false;
        if (!Pinf[PageNumber - 1].IsEmpty) return false;
        if (Infos.Any(o => o.Page == pageNumber && !o.Type.StartsWith('z') && !o.RepeatGroupOnEachPage))
            return false;
        // The page's objects are dropped with it, so Infos keeps no entries for a missing page.
        Infos.RemoveAll(o => o.Page == pageNumber);
        PDF.RemovePage(pageNumber);
        // Copies the last PageInfo's TotalPageCount to the entry before it, so a numbering-run end
        // marked on the last page survives that page's removal.
        if (Pinf.Count > 1)
            Pinf[^2].TotalPageCount = Pinf[^1].TotalPageCount;
        Pinf.RemoveAt(pageNumber - 1);
        return true;
    }

    /// <summary>
    /// For each rectangle or line on the current page that stretches to an end section, adds a copy
    /// at the current yp when the end section's id is not found in the layout text after this
    /// section; the copy continues the frame on the new page.
    /// </summary>
    private void TestSectionUnderEndSection(System.Xml.XmlElement section)
    {
        // A temporary GUID attribute marks the section so its offset in the serialized XML can be
        // found; the attribute is removed at the end.
        var s = Guid.NewGuid().ToString();
        section.SetAttribute("TempID", s);
        var xpath = section.OwnerDocument.InnerXml;
        var i1 = xpath.IndexOf(s);
        var l = Infos
            .Where(o => o.EndSection != "" && o.Page == PageNumber && (o.Type == "r" || o.Type == "l"))
            .Select(o => o.EndSection)
            .Distinct().ToList();
        try
        {
            foreach (var endSection in l)
            {
                var i2 = xpath.IndexOf(endSection, i1);
                if (i2 > i1) continue;
                // The copy keeps element, bottom-page flag and background colour of the first
                // frame with that id; any failure, such as no Info with that id, is ignored.
                var inf = Infos.First(o => o.Id == endSection);
                var i = new Info(inf.Elt, PageNumber, yp, inf.BottomPage,
                    inf.BackGroundColor);
                Infos.Add(i);
            }
        }
        catch
        {
            // ignored
        }

        section.RemoveAttribute("TempID");
    }

    /// <summary>
    /// Lays out one UnitReport: for each row it sets the current row, opens a first page if none
    /// exists, closes groups whose value changed, opens groups, then lays out the details sections
    /// with break checks before and after. All groups are closed after the last row.
    /// </summary>
    private void Calc(UnitReport pr)
    {
        try
        {
            if (pr?.Datas == null) return;
            if (pr.Datas.Rows.Count == 0) return;

            var colWidth = (System.Xml.XmlElement)pr.Elt?.SelectSingleNode("//details")!;
            for (var ir = 0; ir < pr.Datas.Rows.Count; ir++)
            {
                // Progress is reported only for the main report; row 50 of 200 reports 25.
                if (ReferenceEquals(pr, PrMain))
                    General.MessageView("Progression constitution report", "Polyreport_Calc",
                        (int)((ir + 1f) / pr.Datas.Rows.Count * 100));
                pr.DrPrint = pr.Datas.Rows[ir];
                if (PDF.GetNumberOfPages() == 0)
                    NewPage(pr, null);
                // Closing needs the previous row's values, so it runs before OpenGroup sees the
                // new row.
                if (ir > 0) CloseGroup(pr, ir);
                OpenGroup(pr);
                // Without a details element, rows still drive group headers and footers.
                if (colWidth == null) continue;
                // The marker records where the detail started for keep-unit and empty-page checks;
                // as a 'z' type it never makes a page non-empty.
                AddInfo("zDetails", colWidth, colWidth, 0, yp);
                PageBreakinQuery(colWidth, pr, PageBreakType.Before);
                PageBreakInElt(colWidth, pr, PageBreakType.Before);
                // A non-zero columnwidth lays rows out side by side as labels: with a 500 pt unit
                // width and 60 mm (170.1 pt) columns, floor(2.94) gives 2 columns per band; a
                // column wider than the unit still gives one.
                var width = General.GetFloatAtt(colWidth, "columnwidth") * MmPt;
                if (width == 0)
                {
                    foreach (System.Xml.XmlElement section in colWidth)
                        CalcSection(section, pr);
                }
                else
                {
                    ypsEtiquette = yp;
                    var xp1 = xp;
                    var nbColonnes = (int)Math.Floor(pr.Width / width);
                    if (nbColonnes == 0) nbColonnes = 1;
                    while (nbColonnes > 0)
                    {
                        foreach (System.Xml.XmlElement section in colWidth)
                            CalcSection(section, pr);
                        xp += width;
                        nbColonnes--;
                        if (nbColonnes > 0)
                        {
                            // Each further column restarts at the band top and consumes the next
                            // row, so ir advances here and the outer loop skips the rows used;
                            // groups are not opened or closed for those rows.
                            yp = ypsEtiquette;
                            ir++;
                            if (ir < pr.Datas.Rows.Count)
                                pr.DrPrint = pr.Datas.Rows[ir];
                            else
                                break;
                        }
                    }

                    // Only xp is restored; yp stays where the last column's sections ended.
                    xp = xp1;
                }

                PageBreakinQuery(colWidth, pr, PageBreakType.After);
                PageBreakInElt(colWidth, pr, PageBreakType.After);
            }

            CloseGroup(pr, pr.Datas.Rows.Count);
        }
        catch (Exception e)
        {
            General.MessageView(e.Message, "PolyReport_Calc", 0, General.TypeMessage.Error);
        }
    }

    /// <summary>
    /// Lays out a group's header sections unless the headers element is hidden. When exceptSection
    /// is given, layout stops at the first header that is exceptSection or one of its following
    /// siblings: with headers H1, H2, H3 and exceptSection H2, only H1 is laid out.
    /// </summary>
    private void CalcHeaderGroup(UnitReport pr, PolyReportGroup g, System.Xml.XmlElement? exceptSection)
    {
        var eltHeaders = (System.Xml.XmlElement)g?.Elt.SelectSingleNode("headers")!;
        if (eltHeaders != null && !EltIsHidden(eltHeaders, pr))
            foreach (System.Xml.XmlElement section in eltHeaders)
            {
                if (exceptSection != null)
                {
                    for (var x = exceptSection; x != null; x = (System.Xml.XmlElement)x.NextSibling)
                    {
                        if (ReferenceEquals(x, section)) return;
                    }
                }

                CalcSection(section, pr);
            }
    }

    /// <summary>
    /// Lays out one section at yp: starts one-page sections, places each visible child relative to
    /// the section top, grows the section to its tallest child, adds a background, then either
    /// advances yp or cuts the page on overflow.
    /// </summary>
    private void CalcSection(System.Xml.XmlElement? section, UnitReport pr)
    {
        // A break before is checked even for hidden sections, since it comes before the hidden
        // test.
        PageBreakInElt(section, pr, PageBreakType.Before);
        var isSectionUnit = 0;
        var secHidden = EltIsHidden(section, pr);
        var oldLimitY = LimitY;
        if (OnePageSection == 0 && !secHidden)
        {
            // sectiononcompletepage gives the section a page of its own. Values 1 and 3 extend
            // LimitY to the page edge, 2 and 4 stop at the bottom margin. CalcHeaderFooterPage
            // then adds the page header for 2 and 4 and the footer for 3, with neither for 1.
            isSectionUnit = (int)General.GetFloatAtt(section, "sectiononcompletepage");
            OnePageSection = isSectionUnit;
            if (isSectionUnit > 0)
            {
                switch (isSectionUnit)
                {
                    case 1:
                        LimitY = Height;
                        break;
                    case 2:
                        LimitY = Height - Doc.GetBottomMargin();
                        break;
                    case 3:
                        LimitY = Height;
                        break;
                    case 4:
                        LimitY = Height - Doc.GetBottomMargin();
                        break;
                }

                NewPage(pr, section);
            }
        }

        // One-page sections never count as bottom-anchored.
        BottomPage = OnePageSection <= 0 && IsBottomPage(pr, section);
        // As a 'z' type this marker never makes the page non-empty, and Draw does not render it.
        AddInfo("zSection", section, section, 0f, yp); //Pour test si section vide en fin de page
        if (secHidden)
        {
            PageBreakInElt(section, pr, PageBreakType.After);
            return;
        }

        // Every child restarts from the same page and y because children are placed relative to
        // the section top; a subreport child may advance PageNumber.
        var startpn = PageNumber;
        var startyp = yp;
        var heightsection = General.GetFloatAtt(section, "height") * MmPt;
        var emptyTest = true; //Test section vide

        var id = section.GetAttribute("id");
        foreach (System.Xml.XmlElement eltdata in section.ChildNodes)
        {
            if (EltIsHidden(eltdata, pr)) continue;
            PageNumber = startpn;
            yp = startyp;
            var wt = 0f;
            var w = General.GetFloatAtt(eltdata, "width") * MmPt;
            // Zero width skips an element, except a line, which can be vertical.
            if (w == 0 && eltdata.Name != "line")
                continue;

            var x = General.GetFloatAtt(eltdata, "left") * MmPt;
            var top = General.GetFloatAtt(eltdata, "top") * MmPt;
            var y = startyp + top;
            var ht = General.GetFloatAtt(eltdata, "height") * MmPt;
            // Sizes are fixed for page headers and footers, for fixedsize, for a font-size
            // containing '*' (fit to box) and for charts.
            var fix = CalcHFPage || General.GetBoolAtt(eltdata, "fixedsize") || eltdata.GetAttribute("font-size").Contains('*');
            fix = fix || eltdata.Name == "chart";
            var plan = (int)General.GetFloatAtt(eltdata, "plan");
            var rotation = General.GetFloatAtt(eltdata, "rotation");
            // Degrees become radians; for cells the sign flips, so 90 gives -π/2, while other
            // elements keep the sign, 90 giving +π/2.
            if (rotation != 0)
                rotation = eltdata.Name == "cell"
                    ? (float)(Math.PI / (-180 / rotation))
                    : (float)(rotation * (Math.PI / 180));
            switch (eltdata.Name)
            {
                // A subreport gets its x relative to the section because CalcSubReport adds it to
                // xp itself; every other element gets an absolute x.
                case "subreport":
                    SubReportSection = section;
                    wt = CalcSubReport(eltdata, pr, x, y, w, ht, fix);
                    SubReportSection = null;
                    break;
                case "image":
                    wt = CalcImage(eltdata, pr, x + xp, y, w, ht, plan, null,
                        rotation);
                    break;
                case "cell":
                    wt = CalcParagraph(eltdata, pr, x + xp, y, w, ht, fix, plan, rotation);
                    break;
                case "rectangle":
                    wt = CalcRectangle(eltdata, x + xp, y, w, ht, plan, rotation);
                    break;
                case "line":
                    wt = CalcLine(eltdata, x + xp, y, x + xp + w, y + ht, plan);
                    break;
                case "drawing":
                    wt = CalcDrawing(eltdata, pr, x + xp, y, w, ht);
                    break;
                default:
                    wt = 0;
                    break;
            }

            if (wt != 0 && emptyTest) emptyTest = false;
            // The child's bottom relative to the section top is its top plus returned height,
            // except for subreports, whose result already counts from y. A cell at 5 mm (14.17 pt)
            // returning 20 pt ends at 34.17, growing a 10 mm (28.35 pt) section to 34.17.
            wt += eltdata.Name == "subreport" ? 0 : top;
            if (heightsection < wt && !CalcHFPage) heightsection = wt;
        }

        // The background spans the unit's width between margins and is drawn only when something
        // printed; plan 9999 puts it under everything, because Draw renders higher plans first.
        if (section.GetAttribute("backcolor") != "" && !emptyTest)
        {
            CalcRectangle(section, xp, startyp, pr.Width - Doc.GetLeftMargin() - Doc.GetRightMargin(), heightsection, 9999, 0);
        }

        // An after-break applies only when the section fits; an overflowing section is handled by
        // CutEndPage instead.
        if (startyp + heightsection <= LimitY || CalcHFPage)
            PageBreakInElt(section, pr, PageBreakType.After); // Saut de page lié à la section courante
        // A section with an id is not empty while any frame ends on it.
        if (id != "" & emptyTest)
            if (Infos.Where(o => o.EndSection == id).Any())
                emptyTest = false;
        // With deleteemptysection, an empty section leaves yp unchanged, so it takes no space.
        if (!(General.GetBoolAtt(section, "deleteemptysection") && emptyTest))
        {
            // Retour pour test si nouvelle page vide
            if (PageNumber == startpn)
            {
                // On overflow, mx is the section's space below the lowest object already on the
                // page; with the section ending at 800 and the lowest object at 790, mx is 10, and
                // CutEndPage keeps that 10 pt below the moved content.
                if (startyp + heightsection > LimitY && !CalcHFPage)
                {
                    var fs = Infos.Where(o => o.Page == PageNumber).ToList();
                    var mx = startyp + heightsection - (fs.Count == 0 ? 0 : fs.Max(o => o.BottomEdge));
                    CutEndPage(pr, mx, section, heightsection);
                }
                else
                {
                    yp = startyp + heightsection;
                }
            }
            else
            {
                // A subreport spilled onto later pages; the cursor resumes at that page's recorded
                // YPosition.
                yp = Pinf[PageNumber - 1].YPosition;
            }
        }

        // Ending a one-page section restores LimitY and forces a page, unless this is the last
        // section of the last main row.
        if (isSectionUnit <= 0) return;
        OnePageSection = 0;
        LimitY = oldLimitY;
        if (section.NextSibling != null ||
            PrMain.Datas.Rows.IndexOf(PrMain.DrPrint) < PrMain.Datas.Rows.Count - 1)
            NewPage(pr, section);
    }

    /// <summary>
    /// Lays out a text cell and returns the height it uses, or 0 for nothing printed. The value is
    /// resolved, then handled as a checkbox (bool column), QR code, RTF or plain text with font,
    /// fitting, alignment, link and an optional frame.
    /// </summary>
    private float CalcParagraph(System.Xml.XmlElement elt, UnitReport pr, float x, float y, float w, float h, bool fix,
        int plan, float rotation)
    {
        try
        {
            var value = XmlUtilities.GetValidXml(elt.InnerText);
            var j = 1;
            var deleteifdouble = General.GetBoolAtt(elt, "deleteifdouble");
            // An empty, non-fixed cell takes no space.
            if (fix is false && (value == "" || value == "\r\n")) return 0;
            var borderLeft = 0f;
            float borderTop;
            float borderRight;
            float borderBottom;
            // field is set only when the whole value is one {Field} reference; it selects
            // per-field format, font and colour columns.
            var field = General.IsFieldName(value) ? value.Replace("{", "").Replace("}", "") : "";
            // Border attributes read "style;width;colour;corner"; the second part is the width and
            // half of it insets the text, so "solid;2;black" insets by 1 pt. Removing "none" and
            // appending ";;;" makes a missing or "none" border give 0.
            float.TryParse((General.GetStringAtt(elt, "border-left") + ";;;").Replace("none", "").Split(";")[1],
                out var bl);
            borderLeft = bl / 2;
            float.TryParse((General.GetStringAtt(elt, "border-top") + ";;;").Replace("none", "").Split(";")[1],
                out var bt);
            borderTop = bt / 2;
            float.TryParse((General.GetStringAtt(elt, "border-right") + ";;;").Replace("none", "").Split(";")[1],
                out var br);
            borderRight = br / 2;
            float.TryParse((General.GetStringAtt(elt, "border-bottom") + ";;;").Replace("none", "").Split(";")[1],
                out var bb);
            borderBottom = bb / 2;
            // A value starting with '=', spaces ignored, is an aggregate handled by
            // ReplaceCalcField.
            if (value.Replace(" ", "").StartsWith('='))
                value = ReplaceCalcField(pr, value, pr.DrPrint, elt);
            else
            {
                // Values starting with iif, case or select get placeholders filled with doubled
                // quotes and the result compiled; other values are filled without compiling.
                var withoutCompile = (value.StartsWith("iif", StringComparison.CurrentCultureIgnoreCase) ||
                                      (value.StartsWith("case", StringComparison.CurrentCultureIgnoreCase) ||
                                       value.StartsWith("select ", StringComparison.CurrentCultureIgnoreCase)));
                value = ReplaceAccReport(value, field, elt, pr, !withoutCompile, withoutCompile, false).Replace("ȝNULLȝ", "");
            }

            if (!fix && value == "") return 0;
            // A bool column is drawn as a checkbox: a rectangle, plus two diagonals forming a
            // cross when the value is "1"; it always uses h.
            if (pr.DrPrint.Table.Columns.Contains(field))
                if (pr.DrPrint.Table.Columns[field]?.DataType == typeof(bool))
                {
                    CalcRectangle(elt, x, y, w, h, plan, rotation);
                    if (value == "1")
                    {
                        CalcLine(elt, x, y, x + w, y + h, plan);
                        CalcLine(elt, x, y + h, x + w, y, plan);
                    }

                    return (float)h;
                }

            // The resolved text is encoded as a QR code image and drawn in the fixed box.
            if (General.GetBoolAtt(elt, "qrcode"))
            {
                fix = true;
                CalcImage(elt, pr, x, y, w, h, plan, General.GetQRCode(value, 20));
                return (float)h;
            }

            // RTF is detected after removing CR, LF and tab, so leading line breaks do not hide
            // "{\rtf1".
            if (value.Replace("\r", "").Replace("\n", "").Replace("\t", "").StartsWith("{\\rtf1"))
            {
                // With deleteifdouble, the last printed value per element is kept in
                // pr.DoubleDelete; a repeat prints nothing, so rows "A", "A", "B" print A, blank,
                // B, and a fixed cell still reserves h.
                if (deleteifdouble)
                {
                    pr.DoubleDelete.TryAdd(elt, "");
                    if (pr.DoubleDelete[elt] == value) return fix ? h : 0;
                    pr.DoubleDelete[elt] = value;
                }


                return (float)CalcRTF(elt, value, x, y, (float)w, (float)h, (bool)fix, plan, rotation, pr, field,
                    borderLeft, borderTop, borderRight, borderBottom);
            }

            var pg = GetNewParagraph(null, w);
            var fontDescription = GetFontDescription(elt, pr, field);
            // A '*' in the font size also means fit to box.
            if (fix is not true && fontDescription.Split(',')[1].Contains('*')) fix = true;
            value = value.Replace("\r\n", "\n");
            value = value.Replace("\r", "\n");
            if (deleteifdouble)
            {
                pr.DoubleDelete.TryAdd(elt, "");
                if (pr.DoubleDelete[elt] == value) return fix ? h : 0;
                pr.DoubleDelete[elt] = value;
            }

            // Text is translated when LANGUE is set to anything other than the two French
            // spellings.
            if (pr.DrPrint.Table.Columns.Contains("LANGUE"))
            {
                var l = $"{pr.DrPrint["LANGUE"]}";
                if (l != "" && l != "française" && l != "français")
                    value = General.GetTraduction(value, l);
            }

            var strs = value.Split("\n");
            // The size is the description's second part with '*' removed; an unparsable or zero
            // size becomes DefaultFontSize.
            float.TryParse(fontDescription.Split(',')[1].Replace("*", ""), out var fontsize);
            if (fontsize == 0) fontsize = DefaultFontSize;
            var color = GetColor(elt, "forecolor", "black", pr, field);
            var hypertext = elt.GetAttribute("hypertext");
            if (hypertext != "")
            {
                var withoutCompile = (hypertext.StartsWith("iif", StringComparison.CurrentCultureIgnoreCase) ||
                                      (hypertext.StartsWith("case",
                                           StringComparison.CurrentCultureIgnoreCase) ||
                                       hypertext.StartsWith("select ",
                                           StringComparison.CurrentCultureIgnoreCase)));
                hypertext = ReplaceAccReport(hypertext, field, elt, pr, !withoutCompile, withoutCompile, true)
                    .Replace("ȝNULLȝ", "");
                if (hypertext != "") pg.SetAction(PdfAction.CreateURI(hypertext));
            }

            var font = ApplyFont(null, fontDescription);
            // A Code128 font forces a fixed size and, further on, a 10 % taller box raised by 6
            // pt.
            var iscode128 = font.GetFontProgram().ToString() == "Code128";
            fix = fix is true || iscode128;
            if (fix is true || CalcHFPage)
            {
                // Fitting shrinks the size until the text fits the height less the vertical
                // borders, never below 3 pt.
                fontsize = GetMagicSizeFont(value, (float)w, (float)h - borderTop - borderBottom, 3, fontsize, font);
            }

            foreach (var s in strs)
            {
                // Each source line becomes one Text, with "\n" kept between lines but not after
                // the last.
                var txt = new Text(GetValidText(s) + (j < strs.Length ? "\n" : ""));
                ApplyFont(txt, fontDescription);
                txt.SetFontSize(fontsize);
                txt.SetFontColor(color);
                pg.Add(txt);
                j += 1;
            }

            SetHorizontalAlignment(pg, elt);
            // Width 0 means auto width: the measured width is used and x becomes an anchor, centre
            // or right edge. With rotation, the shift moves to y and x moves 4 pt.
            if (w == 0)
            {
                w = GetWidth(pg);
                switch (elt.GetAttribute("text-align").ToLower())
                {
                    case "center":
                        if (rotation == 0)
                            x -= w / 2;
                        else
                        {
                            y -= w / 2;
                            x += 4;
                        }
                        break;
                    case "right":
                        if (rotation == 0)
                            x -= w;
                        else
                        {
                            y -= w;
                            x += 4;
                        }
                        break;
                }
            }

            // Height is measured at the inner width, plus 0.1 pt, and scaled by 1.1 for Code128.
            var height = (GetHeight(pg, (float)w - borderLeft - borderRight) + .1f) * (iscode128 ? 1.1f : 1);
            var t = fix == true ? (float)h : height;
            if (rotation != 0)
                pg.SetRotationAngle(rotation);
            pg.SetHeight(t);
            var valign = elt.GetAttribute("vertical-align").ToLower();
            switch (valign)
            {
                case "middle":
                    pg.SetVerticalAlignment(VerticalAlignment.MIDDLE);
                    break;
                case "bottom":
                    pg.SetVerticalAlignment(VerticalAlignment.BOTTOM);
                    break;
            }

            var ypp = y;
            // The paragraph box is inset by the half border widths; text with {pagenumber} or
            // {totalpagecount} is flagged for ReplacePageNumberAndTotalPageCount.
            AddInfo("p", elt, pg, x + borderLeft, ypp - (iscode128 ? 6 : 0) + borderTop, w - borderLeft - borderRight, t,
                plan, rotation, "",
                value.Contains("{pagenumber}", StringComparison.CurrentCultureIgnoreCase) ||
                value.Contains("{totalpagecount}", StringComparison.CurrentCultureIgnoreCase));
            Infos[^1].Value = value;
            var backcolor = GetColor(elt, "backcolor", "transparent", pr, field);
            // A frame is added when any border has width or a background colour resolves. It sits
            // at plan + 1, so it is drawn under the text. It is linked from the paragraph so
            // CutMoveObjects can move or resize it, and it is typed "rp" so CutMoveObjects does
            // not also move it on its own.
            if (borderLeft + borderTop + borderRight + borderBottom > 0 || backcolor != null)
            {
                CalcRectangle(elt, x, y, w, fix == true ? h : t + borderTop + borderBottom, plan + 1, rotation,
                    backcolor);
                Infos[^2].RectangleParagraph = Infos[^1];
                Infos[^1].Type = "rp";
            }

            // The returned height includes the top and bottom half borders.
            return (float)t + (float)borderTop + (float)borderBottom;
        }
        catch (Exception e)
        {
            General.MessageView(e.Message, "CalcParagraph", 0, General.TypeMessage.Error);
            return 0;
        }
    }

    /// <summary>
    /// Turns PolyRTF tokens into paragraphs: each "par" stores the open paragraph as an Info and
    /// starts the next 2 pt below it. Braces push and pop RtfFont levels, control words change the
    /// top level, and text runs become Text or Link in the top level's style. Returns the total
    /// height from the start y.
    /// </summary>
    private float CalcRTF(System.Xml.XmlElement elt, string rtf, float x, float y, float w, float h, bool fix, int plan,
        float rotation, UnitReport pr, string field, float borderLeft, float borderTop, float borderRight,
        float borderBottom)
    {
        try
        {
            Paragraph? pg = null;
            var polyRtf = new PolyRTF(rtf);
            var indent = 0;
            var hypertext = "";
            var oldyp = y;
            float hpg;
            var hasPageNumber = false;
            var colors = new[] { "0", "0", "0" };
            // The stack starts with the default font and size, black on black, left aligned; a
            // black background means none.
            var rtfs = new List<RtfFont>(1)
                { new(DefaultFont, DefaultFontSize, colors, colors, false, false, false, TextAlignment.LEFT, 0) };
            foreach (var eltdata in polyRtf.Elts)
            {
                switch (eltdata.Config)
                {
                    case "par":
                        if (pg != null)
                        {
                            // A negative indent is treated as 0.
                            indent = Math.Max(indent, 0);
                            hpg = GetHeight(pg, (float)w - indent - borderLeft - borderRight);
                            AddInfo("p", elt, pg, x + indent + borderLeft, y + borderTop,
                                (float)w - indent - borderLeft - borderRight, hpg, plan, rotation, "",
                                hasPageNumber);
                            y += hpg + 2;
                        }

                        pg = GetNewParagraph(null, w);
                        indent = 0;
                        // \pard puts the alignment back to left for the new paragraph.
                        if (rtfs.Count > 0)
                            if (eltdata.IsPard)
                                rtfs[^1].Align = TextAlignment.LEFT;
                        break;
                    case "{":
                        rtfs.Add((RtfFont)rtfs[^1].Clone());
                        break;
                    case "}":
                        // The bottom level is never popped, so rtfs[^1] always exists.
                        if (rtfs.Count > 1)
                            rtfs.Remove(rtfs[^1]);
                        break;
                    case "tab":
                        if (pg != null)
                            pg.Add("");
                        break;
                    case "return":
                        if (pg != null)
                            pg.Add("\r");
                        break;
                    // A hyperlink applies to the next text run only and is cleared once used.
                    case "hyperlink":
                        hypertext = eltdata.Text;
                        break;
                    default:
                    {
                        // picwgoal and pichgoal are in twips, so dividing by 20 gives points:
                        // "picwgoal2880\pichgoal1440}" gives 144 by 72 pt. The data is tried as
                        // hex, then as base64; if both fail the picture is skipped.
                        if (eltdata.Config.StartsWith(@"\pict"))
                        {
                            var picwgoal = eltdata.Config;
                            var idx = eltdata.Config.IndexOf("picwgoal");
                            var goals = picwgoal[idx..].Replace("picwgoal", "").Replace("pichgoal", "").Trim()
                                .Replace("}", "").Split('\\');

                            int.TryParse(goals[0], out var picw);
                            picw /= 20;
                            int.TryParse(goals[1], out var pich);
                            pich /= 20;
                            var bt = General.GetBytesFromHexString(eltdata.Text.Replace("Щ", ""));
                            Image? im = null;
                            try
                            {
                                im = new Image(ImageDataFactory.Create(bt));
                            }
                            catch
                            {
                                try
                                {
                                    bt = Convert.FromBase64String(eltdata.Text);
                                    im = new Image(ImageDataFactory.Create(bt));
                                }
                                catch
                                {
                                    // ignored
                                }
                            }

                            if (im != null)
                            {
                                im.SetWidth(picw).SetHeight(pich);
                                pg?.Add(im);
                            }
                        }
                        else
                        {
                            // Control words are split on backslashes and prefixed with an
                            // apostrophe for the regexes; sizes are half points (fs20 is 10 pt,
                            // halved when text is emitted) and cf or highlight indices select
                            // "r,g,b" colour-table entries.
                            foreach (var s in eltdata.Config.Split('\\'))
                            {
                                if (s == "") continue;
                                var rtfConfig = "'" + s;
                                if (Rg_fs().IsMatch(rtfConfig))
                                    rtfs[^1].FontSize = GetNumValue(s[2..]);
                                else if (Rg_f().IsMatch(rtfConfig))
                                    rtfs[^1].Font = polyRtf.Fonts[GetNumValue(s[1..])];
                                else if (Rg_cf().IsMatch(rtfConfig))
                                    rtfs[^1].Color = polyRtf.Colors[GetNumValue(s[2..])].Split(",");
                                else if (s == "b0")
                                    rtfs[^1].Bold = false;
                                else if (s == "b")
                                    rtfs[^1].Bold = true;
                                else if (s == "i0")
                                    rtfs[^1].Italic = false;
                                else if (s == "i")
                                    rtfs[^1].Italic = true;
                                else if (s is "ul0" or "ulnone")
                                    rtfs[^1].Underline = false;
                                else if (s == "ul")
                                    rtfs[^1].Underline = true;
                                else if (s == "qc")
                                    rtfs[^1].Align = TextAlignment.CENTER;
                                else if (s == "qj")
                                    rtfs[^1].Align = TextAlignment.JUSTIFIED;
                                else if (s == "qr")
                                    rtfs[^1].Align = TextAlignment.RIGHT;
                                else if (s == "ql")
                                    rtfs[^1].Align = TextAlignment.LEFT;
                                else if (s.StartsWith("li") || s.StartsWith("fi"))
                                {
                                    // li and fi values are twips, so li720 adds 36 pt; the indents
                                    // accumulate for the current paragraph and are ignored before
                                    // the first paragraph exists.
                                    int.TryParse(s[2..].ToString(), out var indentok);
                                    if (indentok != 0 && pg != null)
                                        indent += indentok / 20;
                                }
                                else if (s.StartsWith("highlight"))
                                    rtfs[^1].BackColor = polyRtf.Colors[GetNumValue(s[9..])].Split(",");
                            }
                        }

                        // Runs that are empty or only a brace produce no text.
                        if (eltdata.Text == "" || eltdata.Text == "}" || eltdata.Text == "{") continue;
                        hasPageNumber = (eltdata.Text.Contains("{pagenumber}",
                                             StringComparison.InvariantCultureIgnoreCase) ||
                                         eltdata.Text.Contains("{totalpagecount}",
                                             StringComparison.InvariantCultureIgnoreCase)) || hasPageNumber;
                        Text txt = hypertext == ""
                            ? new Text(GetValidText(eltdata.Text))
                            : new Link(GetValidText(eltdata.Text), PdfAction.CreateURI(hypertext));
                        hypertext = "";
                        txt.SetFontColor(new DeviceRgb(int.Parse(rtfs[^1].Color[0]),
                            int.Parse(rtfs[^1].Color[1]), int.Parse(rtfs[^1].Color[2])));
                        // A highlight of 0,0,0 is read as none, so pure black cannot be used as a
                        // highlight.
                        if (rtfs[^1].BackColor[0] != "0" || rtfs[^1].BackColor[1] != "0" ||
                            rtfs[^1].BackColor[2] != "0")
                        {
                            txt.SetBackgroundColor(new DeviceRgb(int.Parse(rtfs[^1].BackColor[0]),
                                int.Parse(rtfs[^1].BackColor[1]), int.Parse(rtfs[^1].BackColor[2])));
                        }

                        txt.SetFontSize(rtfs[^1].FontSize / 2);
                        txt.SetFont(GetFont(rtfs[^1].Font, rtfs[^1].Bold, rtfs[^1].Italic));
                        var fo = rtfs[^1].Font.ToLower();
                        // Families other than the three standard ones load one font file for every
                        // style (see GetFont), so bold and italic are simulated.
                        if (fo != "arial" && fo != "times new roman" && fo != "courier new")
                        {
                            if (rtfs[^1].Bold)
                                txt.SimulateBold();
                            if (rtfs[^1].Italic)
                                txt.SimulateItalic();
                        }

                        if (rtfs[^1].Underline)
                            txt.SetUnderline();
                        pg?.SetTextAlignment(rtfs[^1].Align);
                        pg?.Add(txt);
                        break;
                    }
                }
            }

            if (pg != null)
            {
                hpg = GetHeight(pg, (float)w - indent - borderLeft - borderRight);
                var valign = elt.GetAttribute("vertical-align").ToLower();
                float ypp;
                var datafix = fix;
                // Vertical alignment applies only to fixed cells: with h 50 and content 30, middle
                // moves down 10 and bottom 20.
                if (datafix is true && valign is "middle" or "bottom")
                    ypp = y + ((float)h - hpg) / (valign == "middle" ? 2 : 1);
                else ypp = y;
                AddInfo("p", elt, pg, x + indent + borderLeft, ypp + borderTop,
                    (float)w - indent - borderLeft - borderRight, hpg, plan, rotation, "",
                    hasPageNumber);
                y += hpg + .1f;
            }

            // The frame uses the resolved background; the colour name is written back into the
            // element's backcolor attribute, so it stays on the element for later rows.
            if (borderLeft + borderTop + borderRight + borderBottom > 0)
            {
                elt.SetAttribute("backcolor", GetColorName(elt, "backcolor", "transparent", pr, field));
                CalcRectangle(elt, x, oldyp, w, fix ? h : y - oldyp + borderTop + borderBottom, plan + 1, 0);
                Infos[^2].RectangleParagraph = Infos[^1];
                Infos[^1].Type = "rp";
            }

            return y - oldyp;
        }
        catch (Exception e)
        {
            General.MessageView(e.Message, "CalcRTF", 0, General.TypeMessage.Error);
            return 0;
        }
    }

    /// <summary>
    /// Replaces narrow no-break spaces with spaces; a leading space is replaced by U+202B and a
    /// leading tab gets U+202B in front, so the text no longer begins with whitespace.
    /// </summary>
    private static string GetValidText(string? value)
    {
        if (value == null) return "";
        value = value.Replace("\u202f", " ");
        if (value.StartsWith(' '))
            value = "\u202B" + value[1..];
        else if (value.StartsWith('\t'))
            value = "\u202B" + value;
        return value;
    }

    /// <summary>
    /// Records a rectangle Info. With endsection, its height is negative topendsection in points,
    /// to be resolved by FinishRectangleAndLineEndSection: topendsection 2 gives -5.67. It then
    /// returns 0.01, which marks the section non-empty without adding height.
    /// </summary>
    private float CalcRectangle(System.Xml.XmlElement elt, float x, float y, float w, float h, int plan,
        float rotation, DeviceRgb? backGroundColor = null)
    {
        try
        {
            var endsection = elt.GetAttribute("endsection");
            backGroundColor ??= GetColor(elt.GetAttribute("backcolor"), "transparent");
            if (endsection != "") h = -General.GetFloatAtt(elt, "topendsection") * MmPt;
            AddInfo("r", elt, "r", x, y, w, h, plan, rotation, endsection, false, backGroundColor);
            return endsection != "" ? .01f : (float)h;
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// Line Infos store the end point in W and H (x2 and y2), not a size; an end-section line gets
    /// the negative topendsection offset in H, resolved later.
    /// </summary>
    private float CalcLine(System.Xml.XmlElement elt, float x1, float y1, float x2, float y2, int plan)
    {
        try
        {
            var endsection = elt.GetAttribute("endsection");
            if (endsection != "") y2 = -General.GetFloatAtt(elt, "topendsection") * MmPt;
            AddInfo("l", elt, "l", x1, y1, x2, y2, plan, 0, endsection);
        }
        catch
        {
            // ignored
        }

        // Always 0.01, enough to mark the section non-empty without growing it.
        return .01f;
    }

    /// <summary>
    /// Resolves image data in order: bytes passed in, a space-separated byte list in the text, a
    /// byte[] column, then a path taken from a column or the text itself. A path can contain a
    /// wildcard; each match that is a PDF reserves blank pages for MergeDocuments, while other
    /// matches are added as images. The path case returns 0.
    /// </summary>
    private float CalcImage(System.Xml.XmlElement elt, UnitReport pr, float x, float y, float w, float h, int plan,
        byte[]? b = null, float rotation = 0)
    {
        try
        {
            var fix = General.GetBoolAtt(elt, "fixedsize");
            if (b != null)
                return CalcImageAdd(elt, b, x, y, w, h, fix, plan, rotation);
            var value = XmlUtilities.GetValidXml(elt.InnerText) ?? "";
            var fileName = "";
            if (value == "")
                return 0;
            //bybyte []
            if (General.IsNumeric(value[..2]))
            {
                // Text whose first two characters are numeric is read as a byte list such as "12
                // 34 56".
                b = General.GetBytesFromString(value, " ");
                if (b != null)
                    return CalcImageAdd(elt, b, x, y, w, h, fix, plan, rotation);
            }

            //byfield
            if (General.IsFieldName(value))
                value = value.Replace("{", "").Replace("}", "");
            if (pr.DrPrint.Table.Columns.Contains(value))
            {
                if (pr.DrPrint.Table.Columns[value]?.DataType == typeof(byte[]))
                {
                    if (pr.DrPrint[value] == DBNull.Value)
                        return 0;
                    // DBNull and empty arrays print nothing and take no space.
                    if (pr.DrPrint[value] is byte[] { Length: 0 })
                        return 0;

                    b ??= (byte[]?)pr.DrPrint[value];
                    return CalcImageAdd(elt, b, x, y, w, h, fix, plan, rotation);
                }

                fileName = $"{pr.DrPrint[value]}";
            }
            else
                fileName = value;

            //bypath
            if (fileName != "")
            {
                if (fileName.Contains('\\'))
                {
                    var fp = fileName[..fileName.LastIndexOf('\\')];
                    var first = true;
                    // When the pattern names one existing file, no extra pages are made around
                    // image files.
                    var fef = File.Exists(fileName);
                    if (Directory.Exists(fp))
                    {
                        foreach (var f in Directory.GetFiles(fp,
                                     fileName[(fileName.LastIndexOf('\\') + 1)..]))
                        {
                            if (f.EndsWith("pdf", StringComparison.CurrentCultureIgnoreCase))
                            {
                                try
                                {
                                    var f1 = new PdfDocument(new PdfReader(f));
                                    var npages = f1.GetNumberOfPages();
                                    for (var i = 0; i < npages; i++)
                                    {
                                        // Each page of the referenced PDF reserves a blank page
                                        // with Scp 1 (no page header or footer). The first one
                                        // reuses the current page inside a one-page section, and
                                        // page 1 is reused when no object there has a positive
                                        // bottom.
                                        if (OnePageSection == 0 || i > 0 || !first)
                                        {
                                            if (!(i == 0 && PageNumber == 1) || Infos.Any(o => o.BottomEdge > 0))
                                            {
                                                PDF.AddNewPage();
                                                Pinf.Add(new PageInfo(PageNumber, 0));
                                            }

                                            PageNumber++;
                                            Pinf[^1].Scp = 1;
                                        }

                                        // pdfTotalPageCount on each reserved page, and PdfName on
                                        // the first, tell MergeDocuments how many pages to remove
                                        // and what to insert.
                                        Pinf[^1].IsEmpty = false;
                                        Pinf[^1].pdfTotalPageCount = npages;
                                        if (i == 0)
                                            Pinf[^1].PdfName = f;
                                    }

                                    f1.Close();
                                }
                                catch (Exception e)
                                {
                                    Debug.Print(e.Message);
                                }
                            }
                            else
                            {
                                b = File.ReadAllBytes(f);
                                if (b != null)
                                {
                                    // For a wildcard pattern, each image file gets its own page,
                                    // with one more page after the last match.
                                    if (OnePageSection == 0 && !fef) NewPage(pr, elt);
                                    CalcImageAdd(elt, b, x, y, w, h, fix, plan, rotation);
                                }
                            }

                            first = false;
                        }

                        if (OnePageSection == 0 & !fef) NewPage(pr, elt);
                    }

                    return 0;
                }

                //byte[]
                if (General.IsNumeric(value[..2]))
                {
                    var strs = value.Split(" ");
                    var bt = new byte[strs.Length];
                    for (var i = 0; i < strs.Length; i++)
                    {
                        bt[i] = Convert.ToByte(strs[i]);
                    }

                    b ??= bt;
                }
            }

            return 0;
        }
        catch (Exception e)
        {
            Debug.Print(e.Message);
        }

        return 0;
    }

    /// <summary>
    /// Adds an image Info: optionally makes the first pixel's colour partly transparent, reuses a
    /// cached XObject for identical bytes, fits the image for "zoom", and adds a border rectangle
    /// when any border attribute exists. Returns h.
    /// </summary>
    private float CalcImageAdd(System.Xml.XmlElement elt, byte[] b, float x, float y, float w, float h, bool fix,
        int plan, float rotation)
    {
        if (b != null)
        {
            var backColor = elt.GetAttribute("backColor");
            // The image is decoded to BGRA pixels, changed, and encoded again as PNG before the
            // comparison, so the cache holds the altered image.
            if (backColor != "")
            {
                using var bmp = SKBitmap.Decode(b, SKBitmap.DecodeBounds(b).WithColorType(SKColorType.Bgra8888).WithAlphaType(SKAlphaType.Unpremul));
                SetTransparentImage(bmp.GetPixelSpan());
                b = bmp.Encode(SKEncodedImageFormat.Png, 100).ToArray();
            }
            // Comparison runs over the whole cache, so cost grows with image size times the number
            // of cached images.
            PdfImageXObject? _image = null;
            foreach (var polyImg in ImgDatas)
                if (ImagesIsEquals(polyImg.ImageBytes, b))
                {
                    _image = polyImg.PDFImage;
                    break;
                }

            if (_image == null)
            {
                ImgDatas.Add(new PolyReportImage(b));
                _image = ImgDatas[^1].PDFImage;
            }

            // zoom scales by the larger ratio so the image fits inside the box and centres it: a
            // 400 × 200 image in a 100 × 100 box gives ratios 4 and 2, so 100 × 50, moved down 25.
            if (elt.GetAttribute("adaptation_img") == "zoom")
            {
                var widthratio = _image.GetWidth() / w;
                var heightratio = _image.GetHeight() / h;
                var ratio = widthratio > heightratio ? widthratio : heightratio;
                var w1 = _image.GetWidth() / ratio;
                var h1 = _image.GetHeight() / ratio;
                x += (w - w1) / 2;
                y += (h - h1) / 2;
                w = w1;
                h = h1;
            }

            // A non-fixed image is placed at the XObject's own width and height rather than the
            // element's box.
            AddInfo("i", elt, _image, x, y,
                fix ? w : _image.GetWidth(), fix ? h : _image.GetHeight(), plan, rotation);

            if (elt.GetAttribute("border-left") != "" || elt.GetAttribute("border-top") != "" ||
                elt.GetAttribute("border-right") != "" || elt.GetAttribute("border-bottom") != "")
                AddInfo("r", elt, _image, x, y,
                    w, h, plan, rotation);
            // The element's box height is returned even when the image is drawn at its own size.
            return h;
        }

        return 0;
    }

    /// <summary>
    /// Byte-by-byte equality; arrays of different length are unequal at once.
    /// </summary>
    private static bool ImagesIsEquals(byte[] b, byte[] b1)
    {
        if (b.Length != b1.Length) return false;
        for (var i = 0; i < b.Length; i++)
            if (b[i] != b1[i])
                return false;
        return true;
    }

    /// <summary>
    /// Lays out a linked child report at the subreport's position with the subreport's width,
    /// recursing through Calc, inside a frame at plan 999. Returns the height used on the same
    /// page, or the frame height plus 10 when the child spilled onto later pages.
    /// </summary>
    private float CalcSubReport(System.Xml.XmlElement elt, UnitReport prParent, float x, float y, float w, float h,
        bool fix)
    {
        if (EltIsHidden(elt, prParent))
            return 0;
        var startpn = PageNumber;
        var startyp = yp;
        // xp carries the offset for every child object and is restored on every exit.
        xp += x;
        yp = y;
        // A non-fixed frame gets height -1, which is set from the child's extent afterwards.
        CalcRectangle(elt, xp, y, w, fix ? h : -1, 999, 0, GetColor(elt, "backcolor", "transparent", prParent, ""));
        var infRec = Infos[^1];
        // The link filter matches the child column to the parent row's value, quotes doubled:
        // ORDER_ID with parent value O'Brien gives ORDER_ID = 'O''Brien'.
        var filter = $"{elt.GetAttribute("linkchild")} = '" +
                     $"{(prParent.DrPrint[elt.GetAttribute("linkparent")] ?? "").ToString()?.Replace("'", "''")}'";
        if (elt.GetAttribute("filter") != "")
        {
            // The link clause is always present, so an extra filter is always joined with AND.
            filter += (filter == "" ? "" : " AND ") +
                      ReplaceAccReport(elt.GetAttribute("filter"), "", elt, prParent,
                          false, true, true);
        }

        var pr = new UnitReport();
        pr.Init(this, Pold, elt.GetAttribute("reportname"), filter, prParent, elt);
        pr.Width = w;
        if (pr.Datas?.Rows.Count > 0)
            Calc(pr);
        else
        {
            // With no child rows, the frame is removed and the subreport takes no space.
            xp -= x;
            Infos.Remove(infRec);
            return 0;
        }

        xp -= x;
        // After a spill, the frame moves to the last page, starts at that page's content top
        // unless a keep-unit move already placed it, and reaches the lowest object; the page's
        // YPosition is set to its bottom so the parent resumes there.
        if (PageNumber > startpn)
        {
            infRec.Page = PageNumber;
            if (!infRec.MoveToNextPage)
                infRec.Y = Pinf[PageNumber - 1].YPosition + 1;
            var f = Infos.Where(o => o.Page == PageNumber);
            var mx = f.Max(s => s.BottomEdge);
            infRec.H = mx - infRec.Y;
            Pinf[PageNumber - 1].YPosition = infRec.BottomEdge;
        }
        else
        {
            // On the same page, a non-fixed frame ends at the cursor left by the child report.
            if (infRec.H == -1) infRec.H = yp - infRec.Y;
        }

        return startpn == PageNumber ? yp - startyp : infRec.H + 10;
    }

    /// <summary>
    /// Runs the query built from the element's text; each result row is one shape. Shape attributes
    /// are copied into a synthetic XML element so the usual Calc methods read them.
    /// PolyReportVar.BottomOrigin and CalcDrawingObjects are set for the duration.
    /// </summary>
    private float CalcDrawing(System.Xml.XmlElement elt, UnitReport pr, float xd, float yd, float wd, float hd)
    {
        PolyReportVar.BottomOrigin = true;
        var sql = ReplaceAccReport(elt.InnerXml, "", elt, pr, true, true);
        if (sql == null) return 0;
        var dt = Pold.GetDataQuery(sql);
        if (dt == null) return 0;
        CalcDrawingObjects = true;
        // Each optional column is checked once; a missing column leaves its attribute unset.
        var p = dt.Columns.Contains("PLAN");
        var bg = dt.Columns.Contains("BORDURE_GAUCHE");
        var bh = dt.Columns.Contains("BORDURE_HAUTE");
        var bd = dt.Columns.Contains("BORDURE_DROITE");
        var bb = dt.Columns.Contains("BORDURE_BASSE");
        var cdf = dt.Columns.Contains("COULEUR_FOND");
        var cdp = dt.Columns.Contains("COULEUR_POLICE");
        var pdp = dt.Columns.Contains("POLICE");
        var r = dt.Columns.Contains("ROTATION");
        var at = dt.Columns.Contains("ALIGNEMENT_TEXTE");
        var img = dt.Columns.Contains("IMAGE");
        var e = dt.Columns.Contains("ECHELLE");
        var pts = dt.Columns.Contains("POINTS");
        // The drawing area is recorded as a rectangle before its shapes.
        AddInfo("r", elt, "r", xd, yd, wd, hd);
        foreach (DataRow dr in dt.Rows)
        {
            // Without ECHELLE, or when it is null, the scale is 1 mm.
            var ech = e ? Convert.IsDBNull(dr["ECHELLE"]) ? MmPt : MmPt / Convert.ToSingle(dr["ECHELLE"]) : MmPt;
            // ECHELLE divides the millimetre factor, so ECHELLE 2 gives 1.417 pt per unit; X1 and
            // Y1 are the second corner, and a null coordinate reads as 0.
            var x = Convert.IsDBNull(dr["X"]) ? 0 : Convert.ToSingle(dr["X"]) * ech;
            var y = Convert.IsDBNull(dr["Y"]) ? 0 : Convert.ToSingle(dr["Y"]) * ech;
            var x1 = Convert.IsDBNull(dr["X1"]) ? 0 : Convert.ToSingle(dr["X1"]) * ech;
            var y1 = Convert.IsDBNull(dr["Y1"]) ? 0 : Convert.ToSingle(dr["Y1"]) * ech;
            var plan = p ? Convert.ToInt32(General.Isnull(dr["PLAN"], 0)) : 0;
            var strXml = $"<{dr["TYPE"]} ";
            if (bg)
                strXml += $"border-left = \"{dr["BORDURE_GAUCHE"]}\" ";
            if (bh)
                strXml += $"border-top = \"{dr["BORDURE_HAUTE"]}\" ";
            if (bd)
                strXml += $"border-right = \"{dr["BORDURE_DROITE"]}\" ";
            if (bb)
                strXml += $"border-bottom = \"{dr["BORDURE_BASSE"]}\" ";
            if (cdf)
                strXml += $"backcolor = \"{dr["COULEUR_FOND"]}\" ";
            if (cdp)
                strXml += $"forecolor = \"{dr["COULEUR_POLICE"]}\" ";
            if (pdp)
                strXml += $"font = \"{dr["POLICE"]}\" ";
            if (r)
                strXml += $"rotation = \"{dr["ROTATION"]}\" ";
            if (at)
            {
                // ALIGNEMENT_TEXTE reads "horizontal;vertical"; appending ";;" makes both parts
                // exist, so "center" alone gives text-align center and an empty vertical-align.
                var easy = (dr["ALIGNEMENT_TEXTE"]?.ToString() + ";;").Split(";");
                if (easy != null) strXml += $"text-align=\"{easy[0] ?? "left"}\" vertical-align=\"{easy[1] ?? "middle"}\" ";
            }

            // The scale goes with the points so Draw can convert polygon coordinates.
            if (pts)
                strXml += $"points = \"{dr["POINTS"]}\" scale=\"{ech}\" ";
            strXml += "/>";
            var eltSQL = General.GetXmlElementFromString(strXml);
            // A row whose attributes do not form a valid element is skipped.
            if (eltSQL == null) continue;
            eltSQL.InnerText = dr["CONTENU"].ToString() ?? "";
            var rotation = General.GetFloatAtt(eltSQL, "rotation");
            if (rotation != 0)
            {
                // Degrees become radians with the sign flipped, as for cells in CalcSection.
                rotation = (float)(Math.PI / (-180 / rotation));
            }

            // r and c take the corner difference as size, l takes both points, t passes X1 and Y1
            // as width and height, i needs an IMAGE column and p becomes a polygon Info ("x").
            switch (dr["TYPE"].ToString().ToLower())
            {
                case "r":
                    CalcRectangle(eltSQL, x, y, x1 - x, y1 - y, plan, 0);
                    break;
                case "l":
                    CalcLine(eltSQL, x, y, x1, y1, plan);
                    break;
                case "t":
                    CalcParagraph(eltSQL, pr, x, y, x1, y1, false, plan, rotation);
                    break;
                case "c":
                    AddInfo("c", eltSQL, 0, x, y, x1 - x, y1 - y, plan, rotation);
                    break;
                case "i":
                    if (!img) continue;
                    try
                    {
                        var image = dr.Field<byte[]>("IMAGE");
                        if (image != null)
                            CalcImage(eltSQL, pr, x, y, x1 - x, y1 - y, plan, image, rotation);
                    }
                    catch
                    {
                        // ignored
                    }

                    break;
                case "p":
                    AddInfo("x", eltSQL, 0, 0, 0, 0, 0, plan, rotation);
                    break;
            }
        }

        PolyReportVar.BottomOrigin = false;
        CalcDrawingObjects = false;
        return (float)hd;
    }

    /// <summary>
    /// For each page except odd-page fillers, lays out page header sections from the top margin and
    /// footer sections from the reserved footer area, chosen by the page's Scp. CalcHFPage keeps
    /// these sections from cutting pages.
    /// </summary>
    private void CalcHeaderFooterPage()
    {
        BottomPage = false;
        CalcHFPage = true;
        foreach (var inf in Pinf)
        {
            if (inf.oddPage) continue;
            PageNumber = inf.Page;
            // The header starts at the top margin, inside the area NewPage reserved with
            // PageHeaderHeight.
            yp = Doc.GetTopMargin();
            var es = PrMain.Elt?.OwnerDocument.SelectNodes("descendant::pageheader");
            if (es != null && (inf.Scp is 0 or 2 or 4))
            {
                foreach (System.Xml.XmlElement s in es)
                    CalcSection(s, PrMain);
            }

            // Footers stack from just above the bottom margin, the same area LimitY reserved.
            yp = Height - Doc.GetBottomMargin() - PageFooterHeight;
            var ef = PrMain.Elt?.OwnerDocument.SelectNodes("descendant::pagefooter");
            if (ef != null && inf.Scp is 0 or 3)
            {
                foreach (System.Xml.XmlElement s in ef)
                    CalcSection(s, PrMain);
            }
        }

        CalcHFPage = false;
        // Objects still with no height are stretched to LimitY: a rectangle at y 500 with H -1
        // gets LimitY - 500, while a line gets H = LimitY, since a line's H holds its end y.
        foreach (var o in Infos.Where(o => o.H <= 0)) o.H = LimitY - (o.Type == "r" ? o.Y : 0);
    }

    /// <summary>
    /// Records an object on the current page with the current BottomPage, repeat and drawing flags,
    /// and marks the page non-empty unless the type starts with 'z'. An out-of-range page is
    /// ignored.
    /// </summary>
    private Info AddInfo(string type, System.Xml.XmlElement elt, Object obj, float x, float y, float w = 0,
        float h = 0, int plan = 0, float rotation = 0,
        string endsection = "", bool hasPageInfo = false, DeviceRgb? BackGroundColor = null)
    {
        Info inf = new Info(type, elt, obj, PageNumber, x, y, w, h, BottomPage, BottomPage, false, plan, rotation,
            endsection, hasPageInfo, BackGroundColor, OnRepeatGroupOnEachPage, CalcDrawingObjects);
        Infos.Add(inf);
        try
        {
            if (!Pinf[PageNumber - 1].IsEmpty && !type.StartsWith('z'))
                Pinf[PageNumber - 1].IsEmpty = false;
        }
        catch
        {
            // ignored
        }

        return inf;
    }

    /// <summary>
    /// Handles a section that overflows LimitY. If a keep-unit start exists and the unit fits on a
    /// fresh page, every object from that start is moved up to the new page. Otherwise the new page
    /// is rebuilt and CutMoveObjects moves only what crosses LimitY, splitting paragraphs. yp then
    /// resumes below the moved content.
    /// </summary>
    private void CutEndPage(UnitReport pr, float addheightsection, System.Xml.XmlElement section, float hs)
    {
        var DebKeepUnit = GetKeepUnitStart(pr, section);
        // Height needed on the new page: the section plus the distance from the keep-unit start to
        // yp; with start 600, yp 700 and section 120 it is 220.
        var hden = hs + (yp - (DebKeepUnit == -1 ? 0 : DebKeepUnit));
        var bb = BottomPage;
        NewPage(pr, section);
        // NewPage lays out repeated headers, which reset BottomPage, so the section's value is put
        // back.
        BottomPage = bb;
        if (hden <= LimitY - yp && DebKeepUnit != -1)
        {
            // Objects shift up by dyp: with the start at 600 and the new yp at 100, an object at
            // 650 moves to 150; a line's end y in H shifts too when positive.
            var dyp = DebKeepUnit - yp;
            foreach (var o in Infos.Where(o => o.Page == PageNumber - 1 && o.Y >= DebKeepUnit).ToList())
            {
                o.Page = PageNumber;
                o.Y -= dyp;
                if (o.Type == "l" && o.H > 0)
                    o.H -= dyp;
                o.MoveToNextPage = true;
            }
        }
        else
        {
            // The fresh page and its objects are discarded and a page is made again before the
            // overflowing objects are moved.
            Infos.RemoveAll(o => o.Page == PageNumber);
            Pinf.RemoveAt(PDF.GetNumberOfPages() - 1);
            PDF.RemovePage(PDF.GetNumberOfPages());
            PageNumber -= 1;
            NewPage(pr, section);
            BottomPage = bb;
            CutMoveObjects(pr, section, false);
        }

        try
        {
            // yp resumes below the lowest object plus the section's trailing space; on a page with
            // no objects, Max throws and yp is left unchanged.
            yp = Infos.Where(o => o.Page == PageNumber).Max(o => o.BottomEdge) + addheightsection;
        }
        catch
        {
            // ignored
        }

        Pinf[PageNumber - 1].IsEmpty = false;
    }

    /// <summary>
    /// Moves every object that crosses LimitY onto the current page, keeping their vertical
    /// spacing. A paragraph is split so the leaves that still fit stay on the previous page. It
    /// recurses with a new page until no object in Infos reaches past LimitY.
    /// </summary>
    private void CutMoveObjects(UnitReport pr, System.Xml.XmlElement section, bool CreateNewPage)
    {
        if (Infos.All(o => o.BottomEdge <= LimitY)) return;
        if (CreateNewPage)
            NewPage(pr, section);
        Pinf[PageNumber - 1].IsEmpty = false;
        float hbp;
        var y2 = 0f;
        var dh = 0f;
        float ht;
        bool c;
        bool changeHeight;
        // Frames typed "rp" are left out because they follow their paragraph through
        // RectangleParagraph.
        var l = Infos.Where(o => o.BottomEdge >= LimitY && o.Type != "rp").ToList();
        if (l.Count == 0) return;
        foreach (var info in l.OrderBy(o => o.Y))
        {
            // dh is the y of the highest overflowing object and each object keeps its offset from
            // it: objects at 760 and 790 land at yp and yp + 30.
            dh = dh == 0 ? info.Y : dh;
            y2 = info.Y - dh;
            switch (info.Type)
            {
                case "p":
                    // Room left above LimitY on the previous page, less 0.5 pt.
                    hbp = LimitY - info.Y - .5f;
                    c = false;
                    changeHeight = false;
                    var pg = (Paragraph)info.Obj;
                    var np = GetNewParagraph(null, info.W);
                    var npfirst = GetNewParagraph(null, info.W);
                    var pgtextalign = pg.GetProperty<TextAlignment?>(70);
                    np.SetTextAlignment(pgtextalign);
                    npfirst.SetTextAlignment(pgtextalign);
                    // Leaves go into np until its height passes the room. The leaves collected so
                    // far in npfirst stay on the previous page, and the overflowing leaf and all
                    // later ones go to the new page: leaves A, B, C with B overflowing leave [A]
                    // behind and move [B, C]. If the first leaf already overflows, nothing stays
                    // behind.
                    foreach (var pgChildren in pg.GetChildren())
                    {
                        if (!c)
                        {
                            np.Add((ILeafElement)pgChildren);
                            ht = GetHeight(np, info.W);
                            if (ht > hbp)
                            {
                                if (npfirst.GetChildren().Count > 0)
                                {
                                    var h1 = GetHeight(npfirst, info.W);
                                    if (info.RectangleParagraph != null) info.RectangleParagraph.H = h1;
                                    // PageNumber is lowered for a moment so AddInfo puts the kept
                                    // part on the previous page.
                                    PageNumber--;
                                    AddInfo("p", info.Elt, npfirst, info.X, info.Y + y2, info.W, h1, info.Plan,
                                        info.Rotation, "",
                                        info.HasPageInfo);
                                    PageNumber++;
                                    changeHeight = true;
                                }

                                c = true;
                                npfirst = GetNewParagraph(null, info.W);
                                npfirst.SetTextAlignment(pgtextalign);
                            }
                        }

                        npfirst.Add((ILeafElement)pgChildren);
                    }

                    // The moved part is remeasured only when a split happened; otherwise the old
                    // height holds.
                    var hpp = changeHeight ? GetHeight(npfirst, info.W) : info.H;
                    var inf = AddInfo("p", info.Elt, npfirst, info.X, yp + y2, info.W, hpp, info.Plan, info.Rotation,
                        "",
                        info.HasPageInfo);
                    // After a split, the moved part gets a new frame and the old frame shrinks to
                    // the kept part; without a split, the frame just moves with the paragraph.
                    if (info.RectangleParagraph != null)
                        if (changeHeight)
                        {
                            CalcRectangle(info.Elt, inf.X, inf.Y, inf.W, inf.H, inf.Plan + 1, info.Rotation,
                                info.RectangleParagraph.BackGroundColor);
                            inf.RectangleParagraph = Infos[^1];
                        }
                        else
                        {
                            info.RectangleParagraph.Y = yp + y2;
                            info.RectangleParagraph.H = hpp;
                            info.RectangleParagraph.Page = PageNumber;
                        }

                    // The original paragraph is replaced by the kept and moved parts.
                    Infos.Remove(info);
                    break;
                default:
                    // Other objects move with the same offset and are clipped at LimitY if still
                    // too tall; a line's end y in H moves with them.
                    info.Page = PageNumber;
                    info.Y = info.Y - dh + yp;
                    if (info.Type == "l") info.H = info.H - dh + yp;
                    if (info.BottomEdge > LimitY)
                        info.H = LimitY - info.Y;
                    break;
            }
        }

        // The recursion ends once no object reaches past LimitY.
        CutMoveObjects(pr, section, true);
    }

    /// <summary>
    /// Pushes objects from bottom-anchored sections down so the lowest one on each page touches
    /// LimitY. Objects that start in the bottom block move, and others are stretched; a line that
    /// starts there has both ends moved. With LimitY 780 and the lowest bottom at 700, diff is 80.
    /// </summary>
    private void AdjustBottomPage()
    {
        float diff = 0;
        var numPage = 0;
        // Ordering by page and then descending bottom edge makes the first object seen per page
        // the lowest one, which fixes that page's diff.
        foreach (var inf in Infos.Where(o => o.BottomPage).OrderBy(o => o.Page).ThenByDescending(o => o.BottomEdge))
        {
            if (numPage != inf.Page)
            {
                diff = LimitY - inf.BottomEdge;
                numPage = inf.Page;
                Pinf[numPage - 1].DiffBottomPage = diff;
            }

            switch (inf.Type)
            {
                case "s":
                    inf.Y += diff;
                    break;
                default:
                {
                    if (inf.StartInBottomPage)
                    {
                        if (inf.Type == "l")
                        {
                            inf.Y += diff;
                            inf.H += diff;
                        }
                        else inf.Y += diff;
                    }
                    else
                        inf.H += diff;

                    break;
                }
            }
        }
    }

    /// <summary>
    /// Sets the height of each rectangle or line that ends at an end section: to the first object
    /// with that id at or below it on the same page, else, on a page holding a "detail" element
    /// object, to LimitY. A frame at 100 with H -5.67 ending at an object at 300 gets 300 - 100 +
    /// 5.67 = 205.67.
    /// </summary>
    private void FinishRectangleAndLineEndSection()
    {
        foreach (var inf in Infos.Where(o => o.EndSection != ""))
        {
            var inf1 = Infos.OrderBy(o => o.Y).FirstOrDefault(o => o.Page == inf.Page && o.Y >= inf.Y
                                                                                       && o.Id == inf.EndSection);
            // For a line, the start y is added because H holds the end y: start 100, end object
            // 300, offset -5.67 gives an end y of 305.67.
            if (inf1 != null)
                inf.H = (inf.Type == "l" ? Math.Abs(inf.Y) : 0) + inf1.Y - inf.Y - (inf.H < 0 ? inf.H : 0);
            else if (Infos.Any(o => o.Page == inf.Page && o.Elt.Name == "detail"))
                inf.H = (inf.Type == "l" ? Math.Abs(inf.Y) : 0) + LimitY - inf.Y;
        }
    }

    /// <summary>
    /// True when the element or an ancestor has printbottompage; at a report root the search
    /// continues from the subreport element in the parent report.
    /// </summary>
    private static bool IsBottomPage(UnitReport pr, System.Xml.XmlElement elt)
    {
        if (elt.Name == "polyreport")
        {
            return pr.Parent != null && pr.EltParent != null && IsBottomPage(pr.Parent, pr.EltParent);
        }

        if (General.GetBoolAtt(elt, "printbottompage")) return true;
        return elt.ParentNode != null && IsBottomPage(pr, (System.Xml.XmlElement)elt.ParentNode);
    }

    /// <summary>
    /// Fills {…} placeholders from the unit's rows through General.ReplaceAcc, compiles SELECT,
    /// IIF, CASE and EXEC expressions unless told not to, resolves built-in keywords, then applies
    /// zero suppression. RTF uses other delimiters because braces are RTF syntax.
    /// </summary>
    private string ReplaceAccReport(string value, string field, System.Xml.XmlElement elt, UnitReport? pr,
        bool withoutCompile = false, bool doublecot = false, bool notNullValue = true, bool stopcontrolEmpty = false)
    {
        if (pr == null || value == "")
            return value;
        var rtf = value.StartsWith("{\\rtf1");
        var a = "{";
        var f = "}";
        if (!value.Contains(a) && !value.Contains(f) && !rtf)
            return value;
        // Escaped RTF braces become the delimiter markers and are turned back after substitution,
        // so only real placeholders are filled.
        if (rtf)
        {
            a = "¥";
            f = "Ð";
            value = value.Replace("\\{", " " + a).Replace("\\}", f);
        }

        // A format comes from column __format__group__<group>, then __format__<field> overrides
        // it, else the format attribute; field PRICE with format N2 becomes "{PRICE;N2}".
        if (field != "")
        {
            var format = "";
            var eltGroup = General.GetStringAtt(elt, "group");
            if (pr.DrPrint != null)
            {
                if (eltGroup != "" && pr.DrPrint.Table.Columns.Contains("__format__group__" + eltGroup))
                    format = (string)General.Isnull(pr.DrPrint["__format__group__" + eltGroup], "");
                if (pr.DrPrint.Table.Columns.Contains("__format__" + field))
                    format = (string)General.Isnull(pr.DrPrint["__format__" + field], format);
            }

            if (format == "")
                format = elt.GetAttribute("format");
            if (format != "")
                value = "{" + field + ";" + format + "}";
        }

        var empty = false;
        value = General.ReplaceAcc(pr.GetDataRows([]), value, ref empty, doublecot, a, f, notNullValue, true)
            .Replace("ȝNULLȝ", "");
        // With emptyaccodances, the whole value is blanked when ReplaceAcc leaves empty false; RTF
        // and the stopcontrolEmpty path used by EltIsHidden are exempt.
        if (General.GetBoolAtt(elt, "emptyaccodances") && !empty && !rtf && !stopcontrolEmpty)
            return "";
        if (!withoutCompile)
        {
            if (value.StartsWith("SELECT ", StringComparison.CurrentCultureIgnoreCase) ||
                value.StartsWith("IIF", StringComparison.CurrentCultureIgnoreCase) ||
                value.StartsWith("CASE ", StringComparison.CurrentCultureIgnoreCase) ||
                value.StartsWith("EXEC ", StringComparison.CurrentCultureIgnoreCase))
            {

                value = Pold.CompileFunction(value, false)?.ToString() ?? "";
            }
        }

        // Keywords: getdate (default format dd/MM/yy), user, p (page number at calculation time),
        // first and last record, of group, numberofrecords and __param__. An unknown name keeps
        // its placeholder, since replacement happens only when exp differs from the lower-cased
        // name.
        if (rtf)
            value = value.Replace("¥", "\\{").Replace("Ð", "\\}");
        else if (value.Contains('{'))
        {
            var lstStrings = General.GetAcc(value, a, f);
            string exp;
            var fl = pr.DrPrint;
            foreach (var php in lstStrings)
            {
                var frm = php.Contains(';') ? php.Split(";")[1] : "";
                var v = php.Split(";")[0].ToLower();
                exp = v;
                switch (v)
                {
                    case "getdate()" or "getdate":
                    {
                        var dt = Pold.GetDate();
                        exp = dt.ToString(frm == "" ? "dd/MM/yy" : frm);
                        break;
                    }
                    case "user()" or "user" or "user_name()":
                        exp = Pold.Username ?? "";
                        break;
                    case "p":
                        exp = PageNumber.ToString();
                        break;
                    // The first row of the table is also the first of its group.
                    case var _ when v == "firstrecord" ||
                                    (v == "firstrecordofgroup" && ReferenceEquals(fl, pr.Datas.Rows[0])):
                        exp = ReferenceEquals(fl, pr.Datas.Rows[0]) ? "true" : "false";
                        break;
                    default:
                    {
                        // The last row of the table is also the last of its group; on other rows
                        // the group variants compare the group field with the neighbouring row.
                        if (v == "lastrecord" ||
                            (v == "lastrecordofgroup" && ReferenceEquals(fl, pr.Datas.Rows[^1])))
                            exp = ReferenceEquals(fl, pr.Datas.Rows[^1]) ? "true" : "false";
                        else
                        {
                            switch (v)
                            {
                                case "lastrecordofgroup" or "firstrecordofgroup":
                                {
                                    // The key is the fieldname of the nearest group ancestor: with
                                    // group field CLIENT, row 5 "A" and row 6 "B",
                                    // lastrecordofgroup is true on row 5; a neighbour index out of
                                    // range gives false.
                                    var key = GetFieldNameGroup(elt);
                                    switch (key)
                                    {
                                        case null:
                                        case "":
                                            exp = "false";
                                            break;
                                        default:
                                        {
                                            DataRow? dr;
                                            try
                                            {
                                                dr = pr.Datas.Rows[pr.Datas.Rows.IndexOf(fl) +
                                                                   (v == "lastrecordofgroup" ? 1 : -1)];
                                            }
                                            catch
                                            {
                                                dr = null;
                                            }

                                            if (fl != null && dr != null)
                                                exp = !Equals(fl[key], dr[key]) ? "true" : "false";
                                            else
                                                exp = "false";
                                            break;
                                        }
                                    }

                                    break;
                                }
                                case "numberofrecords":
                                    exp = pr.Datas.Rows.Count.ToString();
                                    break;
                                case "__param__":
                                    exp = Param;
                                    break;
                            }
                        }

                        break;
                    }
                }

                if (v != exp)
                    value = value.Replace("{" + php + "}", exp);
            }
        }

        // Zero suppression runs last so computed and formatted results are also checked.
        value = TestZeroValue(pr, elt, value);
        return value;
    }

    /// <summary>
    /// Blanks a value made only of zeros when zero suppression is on for this unit or the main
    /// report, or else when the element has zeronovisible.
    /// </summary>
    private string TestZeroValue(UnitReport pr, System.Xml.XmlElement elt, string value)
    {
        if (pr.ZeroNoVisible || PrMain.ZeroNoVisible)
        {
            if (RgTestIsZero().IsMatch(value))
                return "";
        }
        else
        {
            if (General.GetBoolAtt(elt, "zeronovisible"))
            {
                if (RgTestIsZero().IsMatch(value))
                    return "";
            }
        }

        return value;
    }
    
    /// <summary>
    /// Numbers pages within runs and then substitutes {pagenumber} and {totalpagecount} in flagged
    /// paragraphs. A PageInfo with TotalPageCount &gt; 0 marks the last page of a run; the final
    /// page is always marked.
    /// </summary>
    private void ReplacePageNumberAndTotalPageCount()
    {
        if (Pinf.Count == 0)
            return;
        Pinf[^1].TotalPageCount = PageNumber;
        int numPage;
        Paragraph pg;
        if (Pinf.Count == 1)
        {
            Pinf[0].Page = 1;
            Pinf[0].TotalPageCount = 1;
        }
        else
        {
            numPage = 1;
            List<PageInfo> pinfs = [];
            // Walking backward with marks on pages 2 and 5 of 5: pages 5, 4, 3 form a run numbered
            // 3, 2, 1 of 3, and pages 2, 1 form a run numbered 2, 1 of 2.
            for (var w = Pinf.Count - 1; w >= 0; w--)
            {
                if (Pinf[w].TotalPageCount > 0)
                {
                    numPage = pinfs.Count;
                    foreach (var pi in pinfs)
                    {
                        pi.Page = numPage;
                        pi.TotalPageCount = pinfs.Count;
                        numPage -= 1;
                    }

                    pinfs = [Pinf[w]];
                }
                else
                    pinfs.Add(Pinf[w]);
            }

            numPage = pinfs.Count;
            foreach (var pi in pinfs)
            {
                pi.Page = numPage;
                pi.TotalPageCount = pinfs.Count;
                numPage -= 1;
            }
        }

        foreach (var inf in Infos.Where(o => o.HasPageInfo))
        {
            pg = (Paragraph)inf.Obj;
            // RTF links derive from Text, so they are substituted too; images in a paragraph are
            // skipped.
            foreach (var txt in pg.GetChildren().OfType<Text>())
            {
                try
                {
                    txt.SetText(txt.GetText().Replace("{pagenumber}",
                        Pinf[inf.Page - 1].Page.ToString(), StringComparison.CurrentCultureIgnoreCase));
                }
                catch (Exception e)
                {
                    Debug.Print(e.Message);
                }

                try
                {
                    txt.SetText(txt.GetText().Replace("{totalpagecount}",
                        Pinf[inf.Page - 1].TotalPageCount.ToString(), StringComparison.CurrentCultureIgnoreCase));
                }
                catch (Exception e)
                {
                    Debug.Print(e.Message);
                }
            }
        }
    }

    /// <summary>
    /// Computes =count, =sum, =min, =max or =avg over the unit's rows that share the current row's
    /// values for every enclosing group field, starting at the element's great-grandparent group
    /// and climbing. sum, min, max and avg work only for decimal and int columns; any other type
    /// gives 0.
    /// </summary>
    private string ReplaceCalcField(UnitReport pr, string calc, DataRow dr, System.Xml.XmlElement elt)
    {
        string fieldName;
        var parentElt = elt.ParentNode?.ParentNode?.ParentNode as System.Xml.XmlElement;
        if (parentElt == null) return "0";
        var f = parentElt.Name == "group" ? General.GetStringAtt(parentElt, "fieldname") : "";
        var p = General.GetStringAtt(elt, "format");
        // The aggregated field is the first {…} in the expression.
        fieldName = General.GetAcc(calc, "{", "}")[0];
        var v = 0m;
        var filtre = "";
        // Numeric group fields compare as numbers, others as quoted text: groups CLIENT "A'B" and
        // numeric REGION 4 give "ISNULL([CLIENT], '') = 'A''B' AND ISNULL([REGION], 0) = 4".
        // Without a group the filter is empty and every row counts.
        if (f != "")
            if (General.ColumnIsNumeric(dr.Table.Columns[f]))
                filtre = $"ISNULL([{f}], 0) = {General.Isnull(dr[f], 0)}";
            else
                filtre = $"ISNULL([{f}], '') = '{dr[f]?.ToString()?.Replace("'", "''")}'";

        while (parentElt.ParentNode?.Name == "group")
        {
            parentElt = (System.Xml.XmlElement)parentElt.ParentNode;
            f = parentElt.Name == "group" ? General.GetStringAtt(parentElt, "fieldname") : "";
            if (f != "")
                if (General.ColumnIsNumeric(dr.Table.Columns[f]))
                    filtre += $" AND ISNULL([{f}], 0) = {General.Isnull(dr[f], 0)}";
                else
                    filtre += $" AND ISNULL([{f}], '') = '{dr[f]?.ToString()?.Replace("'", "''")}'";
        }

        try
        {
            var rows = dr.Table.Select(filtre);
            if (rows.Length == 0) return "0";
            // count needs no column type, so it is checked first.
            if (calc.StartsWith("=count", StringComparison.CurrentCultureIgnoreCase))
                return rows.Length.ToString();
            if (dr.Table.Columns[fieldName]?.DataType == typeof(decimal))
                switch (calc.ToLower()[..4])
                {
                    case "=sum":
                        v = rows.AsEnumerable().Sum(row =>
                            row.Field<decimal?>(fieldName) ?? 0);
                        break;
                    case "=min":
                        v = rows.AsEnumerable().Min(row =>
                            row.Field<decimal>(fieldName));
                        break;
                    case "=max":
                        v = rows.AsEnumerable().Max(row =>
                            row.Field<decimal>(fieldName));
                        break;
                    case "=avg":
                        v = rows.AsEnumerable().Average(row =>
                            row.Field<decimal>(fieldName));
                        break;
                }
            else if (dr.Table.Columns[fieldName]?.DataType == typeof(int))
                switch (calc.ToLower()[..4])
                {
                    case "=sum":
                        v = rows.AsEnumerable().Sum(row =>
                            row.Field<int?>(fieldName) ?? 0);
                        break;
                    case "=min":
                        v = rows.AsEnumerable().Min(row =>
                            row.Field<int>(fieldName));
                        break;
                    case "=max":
                        v = rows.AsEnumerable().Max(row =>
                            row.Field<int>(fieldName));
                        break;
                    case "=avg":
                        v = (decimal)rows.AsEnumerable().Average(row =>
                            row.Field<int>(fieldName));
                        break;
                }
        }
        catch (Exception e)
        {
            v = 0;
            General.MessageView(e.Message, "ReplaceCalcField", 0, General.TypeMessage.Error);
        }

        // "N*" strips trailing zeros and then uses default formatting: 12.500 becomes 12.5.
        if (p == "N*")
        {
            p = "";
            v = decimal.Parse(General.NumberWithoutRightZero($"{v}"));
        }

        var valeur = v.ToString(p);
        valeur = TestZeroValue(pr, elt, valeur);
        return valeur;
    }

    /// <summary>
    /// For each group, outermost first, compares the current row's value with the group's
    /// CurrentValue, ignoring case. On a change it checks a break before, may start an odd page,
    /// resets inner groups and lays out the header.
    /// </summary>
    private void OpenGroup(UnitReport pr)
    {
        if (pr.Datas == null) return;
        if (pr.DrPrint == null) return;
        for (var ig = 0; ig <= pr.Groups.Count - 1; ig++)
        {
            var g = pr.Groups[ig];
            OpenGroups.Add(g);
            AddInfo("zGroup", g.Elt, g.Elt, 0, yp);
            var v = General.Isnull(pr.DrPrint[g.FieldName], "").ToString();
            if (!String.Equals(g.CurrentValue.ToString(), v, StringComparison.InvariantCultureIgnoreCase))
            {
                PageBreakInElt(g.Elt, pr, PageBreakType.Before);
                // With startoddpage and an even current page, the current PageInfo is flagged
                // oddPage and a page is added, so the group begins on an odd page; flagged pages
                // get no header or footer and are never removed as empty.
                if (g.Elt.GetAttribute("startoddpage") == "true" && PageNumber % 2 == 0)
                {
                    Pinf[^1].oddPage = true;
                    PDF.AddNewPage();
                    PageNumber++;
                    Pinf.Add(new PageInfo(PageNumber, 0));
                }

                g.CurrentValue = v;
                // Inner groups get a random GUID so they compare as changed and their headers
                // print too.
                for (var iG = ig + 1; iG < pr.Groups.Count; iG++) pr.Groups[iG].CurrentValue = Guid.NewGuid().ToString();
                CalcHeaderGroup(pr, g, null);
            }
        }
    }

    /// <summary>
    /// Closes groups, innermost first, before row i; i equals the row count at the end. A group
    /// closes when its value or any outer group's value differs from row i. Its footer is laid out
    /// with the previous row current, so footer fields show the closing group's last row.
    /// </summary>
    private void CloseGroup(UnitReport pr, int i)
    {
        if (pr.Datas == null) return;
        for (var iG = pr.Groups.Count - 1; iG >= 0; iG--)
        {
            var g = pr.Groups[iG];
            if (GroupValueChanged(pr, iG) || i == pr.Datas.Rows.Count)
            {
                pr.DrPrint = pr.Datas.Rows[i - 1];
                if (g.Elt != null)
                {
                    var eltTotals = (System.Xml.XmlElement)g.Elt.SelectSingleNode("footers");
                    if (eltTotals != null)
                    {
                        AddInfo("footers", eltTotals, eltTotals, 0, yp);
                        foreach (System.Xml.XmlElement section in eltTotals)
                            CalcSection(section, pr);
                        // A footers after-break is skipped at the end of the data; DontRepeatGroup
                        // keeps the closing group's header from repeating on the new page.
                        if (i < pr.Datas.Rows.Count && eltTotals != null)
                        {
                            DontRepeatGroup = g;
                            PageBreakInElt(eltTotals, pr, PageBreakType.After);
                            DontRepeatGroup = null;
                        }
                    }
                }

                // A random value makes the group reopen on the next OpenGroup.
                g.CurrentValue = $"{Guid.NewGuid()}";

                // Marks the current page as the end of a numbering run.
                if (g.ReinitTotalPageCount)
                {
                    Pinf[^1].TotalPageCount = PageNumber;
                }

                //new page lié au groupe
                if (i < pr.Datas.Rows.Count && g.Elt != null)
                {
                    DontRepeatGroup = g;
                    PageBreakInElt(g.Elt, pr, PageBreakType.After);
                    DontRepeatGroup = null;
                }

                // Row i becomes current again so outer groups are compared against it.
                if (i <= pr.Datas.Rows.Count - 1) pr.DrPrint = pr.Datas.Rows[i];
            }

            OpenGroups.Remove(g);
        }
    }

    private void PageBreakInElt(System.Xml.XmlElement elt, UnitReport pr, PageBreakType pb)
    {
        // Page headers and footers never cause breaks.
        if (elt.Name == "pageheader" || elt.Name == "pagefooter") return;
        InsertPageBreak(elt, pr, pb, elt.GetAttribute("linefeed"));
    }

    /// <summary>
    /// Row-driven breaks: the value comes from __linefeed, else SAUT_PAGE, with "true" meaning
    /// after; other values use the same words as the linefeed attribute.
    /// </summary>
    private void PageBreakinQuery(System.Xml.XmlElement elt, UnitReport pr, PageBreakType pageBreakType)
    {
        if (pr.DrPrint == null) return;
        var v = "";
        if (pr.DrPrint.Table.Columns.Contains("__linefeed"))
        {
            try
            {
                v = $"{pr.DrPrint["__linefeed"]}";
            }
            catch
            {
                // ignored
            }
        }
        else  if (pr.DrPrint.Table.Columns.Contains("SAUT_PAGE"))
        {
            try
            {
                v = $"{pr.DrPrint["SAUT_PAGE"]}";
            }
            catch
            {
                // ignored
            }
        }

        if (v.Equals("true", StringComparison.CurrentCultureIgnoreCase))
            v = "after";
        InsertPageBreak(elt, pr, pageBreakType, v);
    }

    /// <summary>
    /// Calls NewPage when the value is in the word list for the side being checked. No break is
    /// made at the last element of the last main row, whether before or after.
    /// </summary>
    private void InsertPageBreak(System.Xml.XmlElement? elt, UnitReport pr, PageBreakType pb, string? value)
    {
        if (value == "" || value == null) return;
        if (ReferenceEquals(PrMain.DrPrint, PrMain.Datas.Rows[^1]) && elt.NextSibling == null)
            return;

        if ((pb == PageBreakType.Before && lfb.Contains(value.ToLower())) ||
            (pb == PageBreakType.After && lfa.Contains(value.ToLower())))
            NewPage(pr, elt);
    }

    /// <summary>
    /// Renders every Info. Objects are ordered by page, then by descending plan, so lower plans are
    /// drawn last and sit on top. Top-based y values are flipped to PDF's bottom-based y unless
    /// BottomOrigin is set. Paragraphs go through the Document with fixed positions; the rest go
    /// through a PdfCanvas per page.
    /// </summary>
    private void Draw()
    {
        if (PDF.GetNumberOfPages() == 0)
            return;
        var pcv = new PdfCanvas(PDF.GetPage(1));
        Cv = new Canvas(pcv, new Rectangle(0, 0, 0, 0));
        var numPage = 1;
        PdfImageXObject? img;
        string[] border;
        foreach (var inf in Infos.OrderBy(o => o.Page).ThenByDescending(o => o.Plan))
        {
            if (numPage != inf.Page)
            {
                numPage = inf.Page;
                pcv = new PdfCanvas(PDF.GetPage(numPage));
                Cv = new Canvas(pcv, new Rectangle(0, 0, 0, 0));
            }

            // The border-left attribute supplies the stroke style for lines, circles and polygons.
            border = (inf.Elt.GetAttribute("border-left") + ";;;").Split(";");
            // Stroke settings are reset for each object so one object's style cannot carry over.
            DrawPreparePDFCanvas(pcv, "black", ["solid", "1", "black"]);
            switch (inf.Type[0])
            {
                case 'p':
                    var x = inf.X;
                    // PDF needs the box bottom: with Height 842, Y 100 and H 20 that is 722.
                    var y = inf.BottomOrigin ? inf.Y : Height - inf.Y - inf.H;
                    // The paragraph's rotation was set during calculation; here its lower-left
                    // anchor is turned about the box centre. Drawing-query objects skip this step.
                    if (inf.Rotation != 0 && !inf.IsDrawingObject)
                    {
                        var p = RotatePoint(x, y, x + inf.W / 2, y + inf.H / 2, inf.Rotation);
                        x = p[0];
                        y = p[1];
                    }

                    Doc.Add(((Paragraph)inf.Obj)
                        .SetFixedPosition(numPage, x, y, (float)inf.W));
                    break;
                case 'r':
                    // DrawRectangle takes the top edge in PDF coordinates and builds the shape
                    // downward.
                    DrawRectangle(inf, pcv, inf.X, inf.BottomOrigin ? inf.Y + inf.H : Height - inf.Y, inf.W, inf.H,
                        inf.BackGroundColor);
                    break;
                // A line's Y and H are both y coordinates and W is its end x: Y 100 and H 200 on
                // an 842 page draw from 742 to 642.
                case 'l':
                    if (!border[0].StartsWith("none"))
                        DrawLine(border, pcv, inf.X, inf.BottomOrigin ? inf.Y : Height - inf.Y,
                            inf.W, inf.BottomOrigin ? inf.H : Height - inf.H);
                    break;
                case 'c':
                    // X and Y are passed as they stand, together with the box extents.
                    DrawCircle(border, pcv,
                        inf.Elt.GetAttribute("backcolor"), inf.X, inf.Y, inf.W, inf.H);
                    break;
                case 'i':
                    img = (PdfImageXObject?)inf.Obj;
                    if (img != null)
                    {

                        if (inf.Rotation != 0)
                        {
                            pcv.SaveState();
                            // The matrix turns by the angle around the image centre, clockwise for
                            // a positive angle in PDF's y-up space, so the image is drawn centred
                            // at the new origin.
                            pcv.ConcatMatrix(new PdfArray(
                            [
                                (float)Math.Cos(inf.Rotation), -(float)Math.Sin(inf.Rotation),
                                (float)Math.Sin(inf.Rotation),
                                (float)Math.Cos(inf.Rotation),
                                inf.X + (float)inf.W / 2,
                                inf.BottomOrigin ? inf.Y : Height - inf.Y - (float)inf.H + (float)inf.H / 2
                            ]));
                            pcv.AddXObjectFittedIntoRectangle(img, new Rectangle(-(float)inf.W / 2, -(float)inf.H / 2,
                                (float)inf.W,
                                (float)inf.H));
                            pcv.RestoreState();
                        }
                        else
                        {
                            pcv.AddXObjectFittedIntoRectangle(img, new
                                Rectangle(inf.X, inf.BottomOrigin ? inf.Y : Height - inf.Y - (float)inf.H,
                                    (float)inf.W, (float)inf.H));
                        }

                        // A link annotation covers the unrotated image box, with placeholders
                        // filled from the main report's current row.
                        var hypertext = inf.Elt.GetAttribute("hypertext");
                        if (hypertext != "")
                        {
                            hypertext = ReplaceAccReport(hypertext, "", inf.Elt, PrMain, false, true, true);
                            var link = new PdfLinkAnnotation(new
                                Rectangle(inf.X, Height - inf.Y - (float)inf.H,
                                    (float)inf.W, (float)inf.H));
                            link.SetAction(PdfAction.CreateURI(hypertext));
                            link.SetBorder(new PdfAnnotationBorder(0, 0, 0));
                            PDF.GetPage(numPage).AddAnnotation(link);
                        }
                    }

                    break;
                case 'x': // Polygon
                    // An unparsable scale reads as 0.
                    float.TryParse(inf.Elt.GetAttribute("scale"), out var scale);
                    DrawPolygon(inf.Elt.GetAttribute("points"), pcv,
                        inf.Elt.GetAttribute("backcolor"), border, scale);
                    break;
            }
        }
    }


    /// <summary>
    /// Draws a rectangle with optional rounded corners and per-side borders. Each side is shortened
    /// at both ends by the corner size and the corner is a curve controlled by the true corner
    /// point. All points are turned about the centre, so fill and borders follow the rotation.
    /// </summary>
    private static void DrawRectangle(Info inf, PdfCanvas pcv, float x, float y, float? w, float? h,
        DeviceRgb? backGroudColor)
    {
        var borderLeft = (General.GetStringAtt(inf.Elt, "border-left") + ";;;").Replace("none", "").Split(";");
        var borderTop = (General.GetStringAtt(inf.Elt, "border-top") + ";;;").Replace("none", "").Split(";");
        var borderRight = (General.GetStringAtt(inf.Elt, "border-right") + ";;;").Replace("none", "").Split(";");
        var borderBottom = (General.GetStringAtt(inf.Elt, "border-bottom") + ";;;").Replace("none", "").Split(";");
        // The fourth border part is the corner size in mm, clamped to 0–100: "solid;1;black;3"
        // gives 3 × 2.8346 ≈ 8.5 pt.
        float.TryParse(borderLeft[3], out var bsl);
        float.TryParse(borderTop[3], out var bst);
        float.TryParse(borderRight[3], out var bsr);
        float.TryParse(borderBottom[3], out var bsb);
        bsl = Math.Clamp(bsl, 0, 100) * MmPt;
        bst = Math.Clamp(bst, 0, 100) * MmPt;
        bsr = Math.Clamp(bsr, 0, 100) * MmPt;
        bsb = Math.Clamp(bsb, 0, 100) * MmPt;

        var _w = (float)w;
        var _h = (float)h;

        // Centre of the box; y is the top edge and the box extends downward.
        var c1 = (x + _w / 2);
        var c2 = (y - _h / 2);
        
        var p0Gauche = RotatePoint((x + bsl), y, c1, c2, inf.Rotation);
        var p0Droit =  RotatePoint((x + _w - bst), y, c1, c2, inf.Rotation);

        var p1Haut= RotatePoint(x + _w, y- bst, c1, c2, inf.Rotation);
        var p1Bas = RotatePoint(x+ _w, y - _h + bsr, c1, c2, inf.Rotation);

        var p2Droite = RotatePoint(x + _w - bsr, y - _h, c1, c2, inf.Rotation);
        var p2Gauche =RotatePoint(x+bsb, y - _h, c1, c2, inf.Rotation);

        var p3Bas = RotatePoint(x, y - _h + bsb, c1, c2, inf.Rotation);
        var p3Haut = RotatePoint(x, y - bsl, c1, c2, inf.Rotation);
       
        var g0 = RotatePoint(x, y, c1, c2, inf.Rotation);
        var g1 = RotatePoint(x + _w, y, c1, c2, inf.Rotation);
        var g2 = RotatePoint(x + _w, y - _h, c1, c2, inf.Rotation);
        var g3 = RotatePoint(x , y - _h, c1, c2, inf.Rotation);
        
        
        
        // Fill and stroke colours are both the background, so the filled outline shows no other
        // colour.
        if (backGroudColor != null)
        {
            var backGroundColor = backGroudColor;

            pcv.SaveState();
            pcv.SetFillColor(backGroundColor);
            pcv.SetColor(backGroundColor, false);
            
            pcv.MoveTo(p0Gauche[0], p0Gauche[1])
                .LineTo(p0Droit[0], p0Droit[1])
                .CurveTo(p0Droit[0], p0Droit[1], g1[0], g1[1], p1Haut[0], p1Haut[1])
                .LineTo(p1Bas[0], p1Bas[1])
                .CurveTo(p1Bas[0], p1Bas[1], g2[0], g2[1], p2Droite[0], p2Droite[1])
                .LineTo(p2Gauche[0], p2Gauche[1])
                .CurveTo(p2Gauche[0], p2Gauche[1], g3[0], g3[1], p3Bas[0], p3Bas[1])
                .LineTo(p3Haut[0], p3Haut[1])
                .CurveTo(p3Haut[0], p3Haut[1], g0[0], g0[1], p0Gauche[0], p0Gauche[1]).ClosePathFillStroke();

            pcv.RestoreState();
        }

        // A side is drawn only when its style part is non-empty after "none" is removed; its
        // corner curve is added only when that side's corner size is positive.
        if (borderTop[0] != "")
        {
            DrawLine(borderTop, pcv,p0Gauche[0] , p0Gauche[1], p0Droit[0], p0Droit[1]);
            if (bst > 0)
                DrawLine(borderTop, pcv, p0Droit[0], p0Droit[1], p1Haut[0], p1Haut[1],
                     g1[0], g1[1]);
        }

        if (borderRight[0] != "")
        {
            DrawLine(borderRight, pcv, p1Haut[0], p1Haut[1], p1Bas[0], p1Bas[1]);
            if (bsr > 0)
                DrawLine(borderRight, pcv, p1Bas[0], p1Bas[1],
                    p2Droite[0], p2Droite[1],  g2[0], g2[1]);
        }

        if (borderBottom[0] != "")
        {
            DrawLine(borderBottom, pcv, p2Droite[0], p2Droite[1], p2Gauche[0], p2Gauche[1]);
            if (bsb > 0)
                DrawLine(borderBottom, pcv, p2Gauche[0], p2Gauche[1], p3Bas[0], p3Bas[1],
                    g3[0], g3[1]);
        }

        if (borderLeft[0] != "")
        {
            DrawLine(borderLeft, pcv, p3Bas[0], p3Bas[1], p3Haut[0], p3Haut[1]);
            if (bsl > 0)
                DrawLine(borderLeft, pcv, p3Haut[0], p3Haut[1],
                     p0Gauche[0], p0Gauche[1],  g0[0], g0[1]);
        }
    }

    /// <summary>
    /// Turns (x, y) about (cx, cy), counter-clockwise for a positive angle in y-up coordinates: (1,
    /// 0) about the origin by π/2 gives (0, 1). Angle 0 returns the point unchanged.
    /// </summary>
    private static float[] RotatePoint(double x, double y, double cx, double cy, float angle )
    {
        if (angle == 0)
            return [(float)x, (float)y];
        double cosA = Math.Cos(angle);
        double sinA = Math.Sin(angle);
        
        double xT = cx + (x - cx) * cosA - (y - cy) * sinA;
        double yT = cy + (x - cx) * sinA + (y - cy) * cosA;

        return [(float)xT, (float)yT];
    }
    

    /// <summary>
    /// Draws a straight line when x2 is left at -1; otherwise a Bézier curve to (x1, y1) whose
    /// first control point is the start and whose second is (x2, y2).
    /// </summary>
    private static void DrawLine(string[] border, PdfCanvas pcv, float x, float y,
        float? x1, float? y1, float? x2 = -1, float? y2 = -1)
    {
        DrawPreparePDFCanvas(pcv, "", border);
        pcv.MoveTo(x, y);
        if (x2 == -1)
            pcv.LineTo((float)x1, (float)y1);
        else
            pcv.CurveTo(x, y, (float)x2, (float)y2, (float)x1, (float)y1);
        pcv.Stroke();
    }

    /// <summary>
    /// Strokes the ellipse inside the box from (x, y) to (x + w, y + h), then fills it again unless
    /// the background is empty or transparent.
    /// </summary>
    private static void DrawCircle(string[] border, PdfCanvas pcv, string backColor, float x, float y, float w, float h)
    {
        DrawPreparePDFCanvas(pcv, backColor, border);
        pcv.Arc(x, y, x + w, y + h, 0, 360).Stroke();
        if (backColor != "" && backColor != "transparent")
            pcv.Arc(x, y, x + w, y + h, 0, 360).Fill();
    }

    /// <summary>
    /// Points read "x,y;x,y;…" and are multiplied by scale. A pair without two parts or with an
    /// unparsable y is skipped, while an unparsable x reads as 0. The path is filled when a
    /// background is set, and any error leaves the polygon out.
    /// </summary>
    private static void DrawPolygon(string points, PdfCanvas pcv, string backColor, string[] border, float scale)
    {
        try
        {
            DrawPreparePDFCanvas(pcv, backColor, border);
            var first = true;
            foreach (var ps in points.Split(";"))
            {
                if (ps == "") continue;
                var xy = ps.Split(",");
                if (xy.Length != 2) continue;
                float.TryParse(xy[0], out var x);
                if (!float.TryParse(xy[1], out var y)) continue;
                x *= scale;
                y *= scale;
                if (first)
                {
                    pcv.MoveTo(x, y);
                    first = false;
                }
                else
                    pcv.LineTo(x, y);
            }

            if (backColor != "" && backColor != "transparent")
                pcv.FillStroke();
            else
                pcv.Stroke();
        }
        catch
        {
            // ignored
        }
    }

    /// <summary>
    /// border reads "style;width;colour": colour defaults to black and the stroke is half the
    /// width, so "dash;2;red" gives a 1 pt dashed red line.
    /// </summary>
    private static void DrawPreparePDFCanvas(PdfCanvas pcv, string backColor, string[] border)
    {
        pcv.SetStrokeColor(GetColor(border[2], "black"));
        float.TryParse(border[1], out var w);
        pcv.SetLineWidth(w / 2);
        ApplyLineDash(pcv, border[0]);
        if (backColor != "")
            pcv.SetFillColor(GetColor(backColor, "transparent"));
    }

    /// <summary>
    /// The three SetLineDash arguments are on length, off length and phase; any unknown style draws
    /// solid.
    /// </summary>
    private static void ApplyLineDash(PdfCanvas pcv, string type)
    {
        switch (type)
        {
            case "dash":
                pcv.SetLineDash(3f, 3f, 3f);
                break;
            case "dashdot":
                pcv.SetLineDash(3f, 3f, 20f);
                break;
            case "dashdotdot":
                pcv.SetLineDash(3f, 3f, 40f);
                break;
            case "dot":
                pcv.SetLineDash(1f, 1f, 1f);
                break;
            default:
                pcv.SetLineDash(0f);
                break;
        }
    }

    /// <summary>
    /// Concatenates the CurrentValue of groups z down to 0 and the current row's values for the
    /// same fields, then compares the two ignoring case. With groups REGION and CLIENT and z = 1,
    /// both CLIENT and REGION count.
    /// </summary>
    private static bool GroupValueChanged(UnitReport pr, int z)
    {
        if (pr.DrPrint == null) return false;
        var s = "";
        var s1 = "";
        for (var i = z; i >= 0; i--)
        {
            var g = pr.Groups[i];
            s += g.CurrentValue + "Ð";
            s1 += $"{pr.DrPrint[g.FieldName] ?? "".ToString()}" + "Ð";
        }

        return !s.Equals(s1, StringComparison.CurrentCultureIgnoreCase);
    }

    /// <summary>
    /// Returns the y where content that must stay together starts, or -1 if there is none. One-page
    /// sections start at 0 (values 1 and 3) or below the header (2 and 4).
    /// </summary>
    private float GetKeepUnitStart(UnitReport pr, System.Xml.XmlElement elt)
    {
        switch (OnePageSection)
        {
            case 1:
                return 0;
            case 2:
                return PageHeaderHeight;
            case 3:
                return 0;
            case 4:
                return PageHeaderHeight;
            default:
                // GetKeepUnitStartElt walks up from the element, passing through subreport
                // elements into parent reports; the last keepunit element it meets is kept.
                LastKeepUnit = null;
                GetKeepUnitStartElt(pr, elt);
                if (LastKeepUnit != null)
                {
                    // The start is the y of the most recent object recorded for that element.
                    for (var i = Infos.Count - 1; i >= 0; i--)
                        if (ReferenceEquals(Infos[i].Elt, LastKeepUnit))
                            return Infos[i].Y;
                }

                return -1;
        }
    }

    private void GetKeepUnitStartElt(UnitReport pr, System.Xml.XmlElement elt)
    {
        if (elt.Name == "polyreport")
        {
            if (pr.Parent != null && pr.EltParent != null)
                GetKeepUnitStartElt(pr.Parent, pr.EltParent);
        }

        if (elt.GetAttribute("keepunit") == "true")
            LastKeepUnit = elt;

        if (elt.ParentNode is System.Xml.XmlElement eltParent)
            GetKeepUnitStartElt(pr, eltParent);
    }

    /// <summary>
    /// Evaluates the hidden attribute as a boolean expression after putting the current page number
    /// in for {pagenumber} and filling placeholders with doubled quotes. A null element or no
    /// current row counts as hidden.
    /// </summary>
    private bool EltIsHidden(System.Xml.XmlElement elt, UnitReport Pr)
    {
        if (elt == null || Pr.DrPrint == null)
            return true;
        var v = General.GetStringAtt(elt, "hidden");
        if (v == "") return false;
        v = v.Replace("{pagenumber}", PageNumber.ToString(), StringComparison.InvariantCultureIgnoreCase);

        v = ReplaceAccReport(v, "", elt, Pr, false, true, true, true);
        return (bool)Pold.CompileFunction(v, true);
    }

    /// <summary>
    /// Returns the fieldname of the nearest group ancestor within the same report, or "" if the
    /// report root or the document top comes first.
    /// </summary>
    private static string? GetFieldNameGroup(System.Xml.XmlElement elt)
    {
        if (elt == null) return "";
        while (elt.Name != "group")
        {
            if (elt.ParentNode == null) return "";
            if (elt.ParentNode.Name == "polyreport") return "";
            elt = (System.Xml.XmlElement)elt.ParentNode;
        }

        return General.GetStringAtt(elt, "fieldname");
    }

    /// <summary>
    /// "20" gives 20, "2abc" gives 2, and text without leading digits gives 0.
    /// </summary>
    private static int GetNumValue(string input)
    {
        var s = Rg_05().Match(input);
        int.TryParse(s.Value, out var i);
        return i;
    }

    /// <summary>
    /// Takes BGRA pixels and takes the first pixel's first three bytes as the key colour. Every
    /// pixel matching it gets its fourth byte (alpha) set to 100.
    /// </summary>
    private static void SetTransparentImage(Span<byte> bytes)
    {
        var b = bytes[0];
        var g = bytes[1];
        var r = bytes[2];
        // Steps four bytes per pixel and changes only the alpha byte; the first pixel itself
        // matches, and 100 of 255 is about 39 % opacity.
        for (var i = 0; i < bytes.Length; i += 4)
            if (bytes[i] == b && bytes[i + 1] == g && bytes[i + 2] == r)
                bytes[i + 3] = Convert.ToByte("100");
    }

    /// <summary>
    /// Zero padding and margins with leading 1 keep measured heights equal to the text lines, which
    /// GetHeight and the splitting code rely on.
    /// </summary>
    private static Paragraph GetNewParagraph(string? text, float width)
    {
        var p = text == null ? new Paragraph() : new Paragraph(text);
        p.SetPadding(0).SetMargin(0).SetMultipliedLeading(1);
        if (width > 0) p.SetWidth(width);
        return p;
    }

    /// <summary>
    /// Returns "family,size,bold,italic,underline" with flags as "1" or "0". Detail cells bound to
    /// a field first try columns __font__&lt;field&gt; or __font__all, then the font attribute
    /// "family,size,style,underline" (';' also accepted), then CSS-like attributes. font
    /// "arial;9;bold" gives "arial,9,1,0,0", and "arial" alone gives "arial,,0,0,0", which
    /// CalcParagraph reads as the default size.
    /// </summary>
    private string GetFontDescription(System.Xml.XmlElement elt, UnitReport pr, string field)
    {
        var fontFamily = "";
        var fontSize = "0";
        var bold = false;
        var italic = false;
        var underline = false;
        if (field != "" && elt.ParentNode?.Name == "detail")
        {
            field = "__font__" + field.ToLower();
            if (pr.Fonts.Contains(field))
                fontFamily = (string)General.Isnull(pr.DrPrint[field], "");
            else if (pr.Fonts.Contains("__font__all"))
                fontFamily = (string)General.Isnull(pr.DrPrint["__font__all"], "");
            // '*' is stripped from column-supplied fonts, so only the attribute paths can request
            // fitting.
            if (fontFamily != "")
            {
                var p = fontFamily.Replace("*", "").Split(',');
                fontFamily = p[0];
                if (p.Length > 1) fontSize = p[1];
                if (p.Length > 2)
                {
                    bold = p[2].Contains("bold", StringComparison.CurrentCultureIgnoreCase);
                    italic = p[2].Contains("italic", StringComparison.CurrentCultureIgnoreCase);
                    underline = p[2].Contains("underline", StringComparison.CurrentCultureIgnoreCase);
                }
            }
        }

        if (fontFamily == "")
        {
            fontFamily = General.GetStringAtt(elt, "font");
            if (fontFamily != "")
            {
                var p = (fontFamily + ",,,,").Replace(";", ",").Split(",");
                fontFamily = p[0];
                fontSize = p[1];
                bold = p[2].Equals("bold", StringComparison.CurrentCultureIgnoreCase);
                italic = p[2].Equals("italic", StringComparison.CurrentCultureIgnoreCase);
                underline = p[3].Equals("underline", StringComparison.CurrentCultureIgnoreCase);
            }
            else
            {
                fontFamily = General.GetStringAtt(elt, "font-family");
                fontSize = General.GetStringAtt(elt, "font-size");
                bold = elt.GetAttribute("font-weight") == "bold";
                italic = elt.GetAttribute("font-style") == "italic";
                underline = elt.GetAttribute("text-decoration") == "underline";
            }
        }


        fontFamily = fontFamily == "" ? DefaultFont : fontFamily;
        return fontFamily + "," +
               (fontSize == "0" ? DefaultFontSize.ToString() : fontSize) + "," +
               (bold ? "1" : "0") + "," + (italic ? "1" : "0") + "," + (underline ? "1" : "0");
    }

    /// <summary>
    /// Loads the font described by GetFontDescription and, when a Text is given, applies it,
    /// simulating bold or italic for non-standard families and adding underline. An empty
    /// description returns the cached default font.
    /// </summary>
    private PdfFont? ApplyFont(Text? t, string fontDescription)
    {
        if (fontDescription != "")
        {
            var v = fontDescription.ToLower().Split(",");
            var font = GetFont(v[0], v[2] == "1", v[3] == "1");
            if (t != null)
            {
                t.SetFont(font);
                switch (v[0])
                {
                    case "arial":
                    case "times new roman":
                    case "courier new":
                        break;
                    default:
                    {
                        if (v[2] == "1") t.SimulateBold();
                        if (v[3] == "1") t.SimulateItalic();

                        break;
                    }
                }

                if (v[4] == "1") t.SetUnderline();
            }

            return font;
        }

        return Fonts[DefaultFont.ToLower()];
    }

    /// <summary>
    /// Caches fonts under the lower-cased name plus "B" and "I" suffixes, so "arialBI" is bold
    /// italic Arial. Arial, Times New Roman and Courier New map to the standard Helvetica, Times
    /// and Courier faces. Other names load the installed font file, embedded, and the same file
    /// serves every style. Failures fall back to the cached default font.
    /// </summary>
    private PdfFont? GetFont(string fontName, bool bold, bool italic)
    {
        PdfFont? f = null;
        fontName = fontName.ToLower();
        var fontFile = fontName + (bold ? "B" : "") + (italic ? "I" : "");
        try
        {
            if (Fonts.TryGetValue(fontFile, out var pd))
                return pd;
            switch (fontName)
            {
                case "arial":
                {
                    var fl = bold == true && italic == true
                        ? "Helvetica-BoldOblique"
                        : italic == true
                            ? "Helvetica-Oblique"
                            : bold == true
                                ? "Helvetica-Bold"
                                : "Helvetica";
                    f = PdfFontFactory.CreateFont(fl);
                    Fonts.Add(fontFile, f);
                    break;
                }
                case "times new roman":
                {
                    var fl = bold == true && italic == true ? "Times-BoldItalic" :
                        italic == true ? "Times-Italic" :
                        bold == true ? "Times-Bold" : "Times-Roman";
                    f = PdfFontFactory.CreateFont(fl);
                    Fonts.Add(fontFile, f);
                    break;
                }
                case "courier new":
                {
                    var fl = bold == true && italic == true ? "Courier-BoldOblique" :
                        italic == true ? "Courier-Oblique" :
                        bold == true ? "Courier-Bold" : "Courier";
                    f = PdfFontFactory.CreateFont(fl);
                    Fonts.Add(fontFile, f);
                    break;
                }
                default:
                {
                    // A family missing from the installed-font map, or whose file is gone, yields
                    // no font and the default is returned.
                    var l = General.InstallFonts.TryGetValue(fontName, out var value) ? value : "";
                    var fl = l;
                    if (File.Exists(fl))
                    {
                        f = PdfFontFactory.CreateFont(fl, PdfFontFactory.EmbeddingStrategy.FORCE_EMBEDDED);
                        Fonts.Add(fontFile, f);
                    }

                    break;
                }
            }
        }
        catch
        {
            // ignored
        }

        return f ?? Fonts[DefaultFont ?? ""];
    }

    /// <summary>
    /// Lowers the size by 0.2 until the text fits the height or reaches the minimum, then lowers it
    /// once more and floors it to two decimals. From 10 with a fit at 9.6 it returns 9.4; if 10
    /// already fits, 9.8.
    /// </summary>
    private float GetMagicSizeFont(string text, float width, float height, float minFonSize, float maxFontSize,
        PdfFont pdfFont)
    {
        text = text.Replace("\u202f", " ");
        var p = GetNewParagraph(text, width);
        p.SetFont(pdfFont).SetFontSize(maxFontSize);
        var ht = GetHeight(p, width);
        while (ht > height)
        {
            // The size does not go below the minimum size.
            if (maxFontSize <= minFonSize)
            {
                maxFontSize = minFonSize;
                break;
            }

            maxFontSize = (float)Math.Round((double)(maxFontSize - .2), 2);
            p.SetFontSize(maxFontSize);
            ht = GetHeight(p, width);
        }

        maxFontSize = (float)Math.Round((double)(maxFontSize - .2), 2);
        p.SetFontSize(maxFontSize);
        return (float)(Math.Floor(maxFontSize * 100) / 100);
    }

    /// <summary>
    /// Lays the paragraph out in a 10000 × 10000 area and returns the occupied width plus 2 pt, or
    /// 0 without a canvas or on failure.
    /// </summary>
    private float GetWidth(Paragraph? p)
    {
        try
        {
            if (Cv == null) return 0;
            return p.CreateRendererSubTree()
                .SetParent(Cv.GetRenderer())
                .Layout(new LayoutContext(new LayoutArea(1, new Rectangle(0, 0, 10000, 10000))))
                .GetOccupiedArea().GetBBox().GetWidth() + 2;
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// Lays the paragraph out at the given width in a very tall area and returns the occupied
    /// height; width 0 means 10000, and failure or no canvas gives 0.
    /// </summary>
    private float GetHeight(Paragraph p, float width)
    {
        try
        {
            if (Cv == null) return 0;
            if (width == 0f) width = 10000f;
            return p.CreateRendererSubTree()
                .SetParent(Cv.GetRenderer())
                .Layout(new LayoutContext(new LayoutArea(1, new Rectangle(0, 0, width, 100000))))
                .GetOccupiedArea().GetBBox().GetHeight();
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// Left alignment is never set explicitly; a new paragraph keeps the default.
    /// </summary>
    private static void SetHorizontalAlignment(Paragraph p, System.Xml.XmlElement elt)
    {
        var alignTxt = elt.GetAttribute("text-align").ToLower();
        switch (alignTxt)
        {
            case "center":
                p.SetTextAlignment(TextAlignment.CENTER);
                break;
            case "right":
                p.SetTextAlignment(TextAlignment.RIGHT);
                break;
            case "justify":
                p.SetTextAlignment(TextAlignment.JUSTIFIED);
                break;
        }
    }

    /// <summary>
    /// Resolves a colour name and converts it to RGB. An empty result or "Transparent" in that
    /// exact case gives null, and a value starting with '{' is filled from the data first.
    /// </summary>
    private DeviceRgb? GetColor(System.Xml.XmlElement elt, string typecolor, string defaultcolor, UnitReport pr,
        string field)
    {
        var valColor = GetColorName(elt, typecolor, defaultcolor, pr, field) ?? "";
        if (valColor == "" || valColor == "Transparent") return null;
        if (valColor.StartsWith('{'))
            valColor = ReplaceAccReport(valColor, field, elt, pr, false, false, true);
        return GetColor(valColor, defaultcolor);
    }

    /// <summary>
    /// Per-field data columns __backcolor__&lt;field&gt; or __forecolor__&lt;field&gt;, or the
    /// matching __all column, override the attribute when they give a non-empty value. An empty
    /// result with a transparent default gives null.
    /// </summary>
    private static string? GetColorName(System.Xml.XmlElement elt, string typecolor, string defaultcolor, UnitReport pr,
        string field)
    {
        var strColor = elt.GetAttribute(typecolor);
        var strPr = "";
        if (field != "")
        {
            field = "__" + typecolor + "__" + field.ToLower();
            if (typecolor == "backcolor")
            {
                if (pr.BackColors.Contains(field))
                {
                    try
                    {
                        strPr = pr.DrPrint?[field]?.ToString() ?? "";
                    }
                    catch
                    {
                        // ignored
                    }
                }
                else if (pr.BackColors.Contains("__backcolor__all"))
                {
                    try
                    {
                        strPr = pr.DrPrint?["__backcolor__all"]?.ToString() ?? "";
                    }
                    catch
                    {
                        // ignored
                    }
                }
            }
            else
            {
                if (pr.ForeColors.Contains(field))
                {
                    try
                    {
                        strPr = pr.DrPrint?[field]?.ToString() ?? "";
                    }
                    catch
                    {
                        // ignored
                    }
                }
                else if (pr.ForeColors.Contains("__forecolor__all"))
                {
                    try
                    {
                        strPr = pr.DrPrint?["__forecolor__all"]?.ToString() ?? strColor;
                    }
                    catch
                    {
                        // ignored
                    }
                }
            }
        }

        if (strPr != "") strColor = strPr;
        if (strColor == "" && defaultcolor == "transparent") return null;
        return strColor == "" ? defaultcolor : strColor;
    }

    /// <summary>
    /// Converts a colour name through General.GetRgbColor; an empty name with a transparent
    /// default, or an unknown colour, gives null.
    /// </summary>
    private static DeviceRgb? GetColor(string color, string defaultcolor)
    {
        if (color == "" && defaultcolor == "transparent") return null;
        var valColor = General.GetRgbColor(color, defaultcolor);
        return valColor == null ? null : new DeviceRgb(valColor[0], valColor[1], valColor[2]);
    }

    /// <summary>
    /// Returns each page of the PDF document, first to last.
    /// </summary>
    public List<Object> GetPages()
    {
        var lobj = new List<Object>();
        for (var i = 1; i <= PDF.GetNumberOfPages(); i++)
        {
            lobj.Add(PDF.GetPage(i));
        }

        return lobj;
    }

    public System.Xml.XmlDocument GetXmlDoc()
    {
        return PrMain.XmlDoc;
    }
}
