/*
 * Tests the Excel export against workbooks read back with the Open XML SDK. InsertData writes a
 * DataTable into a new or existing sheet, starting at a given cell, optionally with a header row
 * and PolyColumn formatting. AdjustPrint sets the print area, print titles and page setup.
 * Articles, Columns and Workbook build the inputs. Cell, Text, Style, FormatCode and Part read
 * results back, resolving a cell's style index through the stylesheet. Each test uses its own
 * temporary folder, deleted on Dispose.
 */
using System.Data;
using System.Globalization;
using System.Xml;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using DocumentFormat.OpenXml.Validation;
using PridaRen.Export;
using PridaRen.Polymorphe;
using Xunit;

namespace PridaRen.Tests;

public class XlsExportTests : IDisposable
{
    readonly string dir = Directory.CreateTempSubdirectory("h4-xls-").FullName;
    public void Dispose() => Directory.Delete(dir, true);

    static DataTable Articles()
    {
        // Three rows covering text with a CRLF, decimal, int, bool and DateTime; the
        // __backcolor__PRIX column gives only the first row's price a background colour.
        var dt = new DataTable("ARTICLE");
        dt.Columns.Add("CODE");
        dt.Columns.Add("LIBELLE");
        dt.Columns.Add("PRIX", typeof(decimal));
        dt.Columns.Add("QTE", typeof(int));
        dt.Columns.Add("ACTIF", typeof(bool));
        dt.Columns.Add("DATE_MAJ", typeof(DateTime));
        dt.Columns.Add("__backcolor__PRIX");
        dt.Rows.Add("A100", "Clé\r\nplate", 12.5m, 3, true, new DateTime(2024, 3, 12, 14, 5, 0), "yellow");
        dt.Rows.Add("B200", "Écrou", 0.25m, 5, false, new DateTime(2024, 3, 13), null);
        dt.Rows.Add("C300", "Vis", 1m, 7, true, new DateTime(2024, 3, 14), null);
        return dt;
    }

    static List<PolyColumn> Columns(DataTable dt, string columns)
    {
        var doc = new XmlDocument();
        doc.LoadXml($"<columns>{columns}</columns>");
        // Each child element of the wrapping columns node becomes a PolyColumn bound to the table.
        return doc.DocumentElement!.ChildNodes.OfType<XmlElement>().Select(e => new PolyColumn(e, dt)).ToList();
    }

    /// <summary>A workbook as Excel leaves it: sheets with views, a custom number format (164 "#,#0.00") and style 1 = text format on an orange fill.</summary>
    internal static void Workbook(string path, params string[] sheets)
    {
        using var doc = SpreadsheetDocument.Create(path, SpreadsheetDocumentType.Workbook);
        var wb = doc.AddWorkbookPart();
        wb.Workbook = new Workbook(new Sheets());
        // Fills 0 and 1 are the two entries a stylesheet reserves (none and gray125), so the
        // orange solid fill is index 2; cell format 1 uses it with built-in format 49, the text
        // format.
        wb.AddNewPart<WorkbookStylesPart>().Stylesheet = new Stylesheet(
            new NumberingFormats(new NumberingFormat { NumberFormatId = 164, FormatCode = "#,#0.00" }),
            new Fonts(new Font(new FontSize { Val = 11 }, new FontName { Val = "Calibri" })),
            new Fills(new Fill(new PatternFill { PatternType = PatternValues.None }), new Fill(new PatternFill { PatternType = PatternValues.Gray125 }),
                new Fill(new PatternFill(new ForegroundColor { Rgb = "FFFFC000" }) { PatternType = PatternValues.Solid })),
            new Borders(new Border()),
            new CellFormats(new CellFormat(), new CellFormat { FillId = 2, NumberFormatId = 49, ApplyFill = true, ApplyNumberFormat = true }));
        // Sheet ids start at 1 and rise in the order the names are given; each sheet gets one view
        // and empty SheetData.
        uint id = 1;
        foreach (string name in sheets)
        {
            var ws = wb.AddNewPart<WorksheetPart>();
            ws.Worksheet = new Worksheet(new SheetViews(new SheetView { WorkbookViewId = 0 }), new SheetData());
            wb.Workbook.Sheets!.Append(new Sheet { Id = wb.GetIdOfPart(ws), SheetId = id++, Name = name });
        }
    }

    /// <summary>
    /// Returns null when the sheet has no cell element at that reference, which the tests use to
    /// show nothing was written there.
    /// </summary>
    internal static Cell? Cell(SpreadsheetDocument doc, string sheet, string reference)
    {
        var s = doc.WorkbookPart!.Workbook.Descendants<Sheet>().First(x => x.Name == sheet);
        return ((WorksheetPart)doc.WorkbookPart.GetPartById(s.Id!)).Worksheet.Descendants<Cell>().FirstOrDefault(c => c.CellReference == reference);
    }

    /// <summary>
    /// Inline strings keep their text in a child element, other types in CellValue; a missing cell
    /// reads as empty.
    /// </summary>
    internal static string Text(Cell? c) => c?.InlineString?.InnerText ?? c?.CellValue?.Text ?? "";

    /// <summary>
    /// A cell without a StyleIndex uses cell format 0.
    /// </summary>
    static CellFormat Style(SpreadsheetDocument doc, Cell c) => doc.WorkbookPart!.WorkbookStylesPart!.Stylesheet.CellFormats!.Elements<CellFormat>().ElementAt((int)(c.StyleIndex?.Value ?? 0));

    static string FormatCode(SpreadsheetDocument doc, Cell c)
    {
        uint id = Style(doc, c).NumberFormatId?.Value ?? 0;
        // Looks the cell's number format id up among the stylesheet's custom formats; First throws
        // if the id is built-in and therefore not listed.
        return doc.WorkbookPart!.WorkbookStylesPart!.Stylesheet.NumberingFormats!.Elements<NumberingFormat>().First(n => n.NumberFormatId! == id).FormatCode!;
    }

    /// <summary>
    /// Resolves a FillId, FontId or BorderId to the element of that type at that position in the
    /// stylesheet, treating a missing id as 0.
    /// </summary>
    static T Part<T>(SpreadsheetDocument doc, uint? id) where T : OpenXmlElement
        => doc.WorkbookPart!.WorkbookStylesPart!.Stylesheet.Descendants<T>().ElementAt((int)(id ?? 0));

    [Fact]
    public void InsertData_NewWorkbook_WritesValuesTypesAndStyles_AndAdjustPrint()
    {
        DataTable dt = Articles();
        var pcs = Columns(dt, "<column field='{CODE}' title='Code'/><column field='{LIBELLE}' title='Libellé'/>" +
            "<column field='{PRIX}' title='Prix' format='c2' font-weight='bold' forecolor='#0000FF'/><column field='{QTE}' title='Qté'/>" +
            "<column field='{ACTIF}' title='Actif'/><column field='{DATE_MAJ}' title='Mise à jour'/>");
        string file = Path.Combine(dir, "export.xlsx");

        // Starting at B2 with a header, titles go on row 2 and the three data rows on rows 3 to 5,
        // in columns B to G; withBorder adds thin borders and autoColumnWith adds column widths.
        XlsExport.InsertData(file, dt, pcs, "Sheet1", "B2", null, true, withBorder: true, autoColumnWith: true);
        XlsExport.AdjustPrint(file, "Sheet1", "$B$2:$G$5", "$2:$2");

        using var doc = SpreadsheetDocument.Open(file, false);
        Cell h = Cell(doc, "Sheet1", "B2")!;
        Assert.Equal("Code", Text(h));
        // Header cells get a grey fill and a bold font.
        Assert.Equal("FF808080", Part<Fill>(doc, Style(doc, h).FillId).PatternFill!.ForegroundColor!.Rgb!.Value);
        Assert.NotNull(Part<Font>(doc, Style(doc, h).FontId).Descendants<Bold>().FirstOrDefault());
        Assert.Equal("Mise à jour", Text(Cell(doc, "Sheet1", "G2")));

        Assert.Equal("A100", Text(Cell(doc, "Sheet1", "B3")));
        Assert.Equal(CellValues.InlineString, Cell(doc, "Sheet1", "C3")!.DataType!.Value);
        // The CRLF in the label becomes a single LF inside an inline string.
        Assert.Equal("Clé\nplate", Text(Cell(doc, "Sheet1", "C3")));
        Cell prix = Cell(doc, "Sheet1", "D3")!;
        Assert.Equal(CellValues.Number, prix.DataType!.Value);
        Assert.Equal("12.5", Text(prix));
        // Format c2 becomes the custom code #,#0.00€, so its id is at least 164, the first id free
        // for custom formats.
        Assert.Equal("#,#0.00€", FormatCode(doc, prix));
        Assert.True(Style(doc, prix).NumberFormatId!.Value >= 164);
        Assert.Equal("FFFFFF00", Part<Fill>(doc, Style(doc, prix).FillId).PatternFill!.ForegroundColor!.Rgb!.Value);
        Font f = Part<Font>(doc, Style(doc, prix).FontId);
        Assert.NotNull(f.Descendants<Bold>().FirstOrDefault());
        Assert.Equal("FF0000FF", f.Descendants<Color>().First().Rgb!.Value);
        Assert.True(Style(doc, prix).Alignment!.WrapText!.Value);
        Border b = Part<Border>(doc, Style(doc, prix).BorderId);
        Assert.Equal(BorderStyleValues.Thin, b.LeftBorder!.Style!.Value);
        // Row 4 has no back colour, so its fill has no foreground colour.
        Assert.Null(Part<Fill>(doc, Style(doc, Cell(doc, "Sheet1", "D4")!).FillId).PatternFill!.ForegroundColor);
        // An int column with no format gets #,#0.
        Assert.Equal("#,#0", FormatCode(doc, Cell(doc, "Sheet1", "E3")!));
        Assert.Equal(CellValues.Boolean, Cell(doc, "Sheet1", "F3")!.DataType!.Value);
        Cell date = Cell(doc, "Sheet1", "G3")!;
        Assert.Equal(CellValues.Date, date.DataType!.Value);
        // Dates are written as ISO text with a Z suffix in a Date cell; a value with a time gets a
        // format with hours, while a midnight value (G4) gets only day, month and year.
        Assert.Equal("2024-03-12T14:05:00Z", Text(date));
        Assert.Equal("dd/MM/yy HH:mm:ss", FormatCode(doc, date));
        Assert.Equal("dd/MM/yy", FormatCode(doc, Cell(doc, "Sheet1", "G4")!));
        Assert.Equal("C300", Text(Cell(doc, "Sheet1", "B5")));

        var widths = doc.WorkbookPart!.WorksheetParts.First().Worksheet.Descendants<Column>().ToList();
        // Widths are set only for the six exported columns, B (2) to G (7).
        Assert.Equal([2u, 3u, 4u, 5u, 6u, 7u], widths.Select(c => c.Min!.Value));
        Assert.All(widths, c => Assert.True(c.Width! > 3));
        var names = doc.WorkbookPart.Workbook.DefinedNames!.Elements<DefinedName>().ToDictionary(n => n.Name!.Value!, n => n.Text);
        // Defined names are prefixed with the sheet name, and the page is switched to landscape.
        Assert.Equal("Sheet1!$B$2:$G$5", names["_xlnm.Print_Area"]);
        Assert.Equal("Sheet1!$2:$2", names["_xlnm.Print_Titles"]);
        Assert.Equal(OrientationValues.Landscape, doc.WorkbookPart.WorksheetParts.First().Worksheet.Descendants<PageSetup>().First().Orientation!.Value);
    }

    [Fact]
    public void InsertData_ExistingWorkbook_KeepsOtherCells_InheritsStyles_AndStopsAtEndCell()
    {
        string file = Path.Combine(dir, "modele.xlsx");
        // The second sheet gets text in A1, D3 and A10, plus an empty B3 with style 1, where the
        // export will start.
        Workbook(file, "Autre", "Données");
        using (var doc = SpreadsheetDocument.Open(file, true))
        {
            var s = doc.WorkbookPart!.Workbook.Descendants<Sheet>().First(x => x.Name == "Données");
            var sd = ((WorksheetPart)doc.WorkbookPart.GetPartById(s.Id!)).Worksheet.GetFirstChild<SheetData>()!;
            sd.Append(new Row(new Cell { CellReference = "A1", DataType = CellValues.String, CellValue = new CellValue("Rapport") }) { RowIndex = 1 },
                new Row(new Cell { CellReference = "B3", StyleIndex = 1 }, new Cell { CellReference = "D3", DataType = CellValues.String, CellValue = new CellValue("garde") }) { RowIndex = 3 },
                new Row(new Cell { CellReference = "A10", DataType = CellValues.String, CellValue = new CellValue("Total") }) { RowIndex = 10 });
        }
        DataTable dt = Articles();
        dt.Rows.Add("D400", "Clou", 2m, 1, false, DateTime.Today, null);

        // Starting at B3 with end cell C5 and no header, rows 3 to 5 take the first three table
        // rows, and the fourth row is not written because B6 lies past the end.
        XlsExport.InsertData(file, dt, Columns(dt, "<column field='{CODE}'/><column field='{PRIX}' format='n2'/>"), "Données", "B3", "C5", false, autoColumnWith: true);

        using var d = SpreadsheetDocument.Open(file, false);
        // Editing an existing file must leave no schema errors.
        Assert.Empty(new OpenXmlValidator().Validate(d).Select(e => e.Description));
        Assert.Equal("Rapport", Text(Cell(d, "Données", "A1")));
        Assert.Equal("garde", Text(Cell(d, "Données", "D3")));
        Assert.Equal("Total", Text(Cell(d, "Données", "A10")));
        Cell code = Cell(d, "Données", "B3")!;
        Assert.Equal("A100", Text(code));
        // B3 keeps the fill and text format of the cell it replaced, while the n2 price column in
        // C3 reuses the existing format 164, whose code #,#0.00 is the one n2 produces.
        Assert.Equal(2u, Style(d, code).FillId!.Value);
        Assert.Equal(49u, Style(d, code).NumberFormatId!.Value);
        Assert.Equal(164u, Style(d, Cell(d, "Données", "C3")!).NumberFormatId!.Value);
        Assert.Equal("C300", Text(Cell(d, "Données", "B5")));
        Assert.Null(Cell(d, "Données", "B6"));
        Assert.Null(Cell(d, "Autre", "B3"));
        // The read handle is closed before the file is opened again for writing.
        d.Dispose();

        // With a header, the data rows end one row lower: the existing rows there are written once.
        XlsExport.InsertData(file, dt, Columns(dt, "<column field='{CODE}'/>"), "Données", "B6", null, true);
        using var h = SpreadsheetDocument.Open(file, false);
        Assert.Equal("D400", Text(Cell(h, "Données", "B10")));
        // Rows stay sorted by index: 1 and 3 to 5 remain from before, 6 to 10 come from this
        // export, and row 10 holds both Total in A10 and the fourth code in B10.
        Assert.Equal([1u, 3u, 4u, 5u, 6u, 7u, 8u, 9u, 10u], Cell(h, "Données", "A10")!.Parent!.Parent!.Elements<Row>().Select(r => r.RowIndex!.Value));
    }

    [Fact]
    public void InsertData_Values_AreWrittenAsTheFormatReadsThem_WhateverTheCulture()
    {
        var dt = new DataTable();
        foreach (Type t in new[] { typeof(long), typeof(short), typeof(float), typeof(double), typeof(decimal), typeof(bool), typeof(DateTime) })
            dt.Columns.Add(t.Name, t);
        dt.Rows.Add(3L, (short)4, 1.5f, 2.25d, 12.5m, true, new DateTime(2024, 3, 12, 14, 5, 0));
        string file = Path.Combine(dir, "n.xlsx");
        // The comma culture uses a comma decimal separator, a space group separator and a dot time
        // separator; values must still be written invariantly (1.5, not 1,5), and finally restores
        // the culture so other tests are not affected.
        CultureInfo culture = CultureInfo.CurrentCulture, comma = (CultureInfo)CultureInfo.InvariantCulture.Clone();
        (comma.NumberFormat.NumberDecimalSeparator, comma.NumberFormat.NumberGroupSeparator, comma.DateTimeFormat.TimeSeparator) = (",", " ", ".");
        CultureInfo.CurrentCulture = comma;
        try { XlsExport.InsertData(file, dt, null, "Sheet1", "A1", null, false); }
        finally { CultureInfo.CurrentCulture = culture; }

        using var doc = SpreadsheetDocument.Open(file, false);
        var cells = new[] { "A1", "B1", "C1", "D1", "E1", "F1", "G1" }.Select(r => Cell(doc, "Sheet1", r)!).ToList();
        Assert.Equal(["3", "4", "1.5", "2.25", "12.5", "1", "2024-03-12T14:05:00Z"], cells.Select(Text));
        // Only the five numeric types become Number cells; the bool reads 1 and the date is ISO
        // text.
        Assert.All(cells.Take(5), c => Assert.Equal(CellValues.Number, c.DataType!.Value));
    }

    [Fact]
    public void InsertData_ExistingSheet_KeepsTheHeaderRowAndColumnWidths_AndAdjustPrintTwice()
    {
        string file = Path.Combine(dir, "feuille.xlsx");
        Workbook(file, "Autre", "Mes données");
        // The second sheet gets custom widths for columns 1 to 4, a row 2 of height 30 with cells
        // in A2 and E2, and page margins with a header and footer.
        using (var doc = SpreadsheetDocument.Open(file, true))
        {
            Worksheet ws = doc.WorkbookPart!.WorksheetParts.Last().Worksheet;
            ws.InsertBefore(new Columns(new Column { Min = 1, Max = 4, Width = 20, CustomWidth = true }), ws.GetFirstChild<SheetData>());
            ws.GetFirstChild<SheetData>()!.Append(new Row(new Cell { CellReference = "A2", DataType = CellValues.String, CellValue = new CellValue("Rapport") },
                new Cell { CellReference = "E2", DataType = CellValues.String, CellValue = new CellValue("fin") }) { RowIndex = 2, Height = 30, CustomHeight = true });
            ws.Append(new PageMargins { Left = 1, Right = 1, Top = 1, Bottom = 1, Header = 0.5, Footer = 0.5 }, new HeaderFooter());
        }
        DataTable dt = Articles();
        // Exporting at B2 with a header fills B2 and C2 between the existing cells of row 2, which
        // keeps its custom height.
        XlsExport.InsertData(file, dt, Columns(dt, "<column field='{CODE}' title='Code'/><column field='{QTE}' title='Qté'/>"), "Mes données", "B2", null, true, autoColumnWith: true);
        XlsExport.AdjustPrint(file, "Mes données", "$B$2:$C$5", "$2:$2");
        // A second AdjustPrint call must not duplicate the defined names; each is defined once,
        // scoped to local sheet 1, with the sheet name quoted because it contains a space.
        XlsExport.AdjustPrint(file, "Mes données", "$B$2:$C$5", "$2:$2");

        using var d = SpreadsheetDocument.Open(file, false);
        Assert.Equal(["Rapport", "Code", "Qté", "fin"], new[] { "A2", "B2", "C2", "E2" }.Select(r => Text(Cell(d, "Mes données", r))));
        Row header = (Row)Cell(d, "Mes données", "A2")!.Parent!;
        Assert.Equal(30d, header.Height!.Value);
        Worksheet w = (Worksheet)header.Parent!.Parent!;
        Assert.Empty(new OpenXmlValidator().Validate(w.WorksheetPart!).Select(e => e.Description));
        // The 1-to-4 width range is split so the auto-sized columns 2 and 3 get their own widths
        // while 1 and 4 keep width 20.
        Assert.Equal([(1u, 1u, true), (2u, 2u, false), (3u, 3u, false), (4u, 4u, true)],
            w.Elements<Columns>().Single().Elements<Column>().Select(c => (c.Min!.Value, c.Max!.Value, c.Width! == 20)));
        // AdjustPrint also turns on fit-to-page.
        Assert.True(w.SheetProperties!.PageSetupProperties!.FitToPage!.Value);
        Assert.Equal(["_xlnm.Print_Area 1 'Mes données'!$B$2:$C$5", "_xlnm.Print_Titles 1 'Mes données'!$2:$2"],
            d.WorkbookPart!.Workbook.DefinedNames!.Elements<DefinedName>().Select(n => $"{n.Name} {n.LocalSheetId} {n.Text}"));
    }

    /// <summary>
    /// Maps PolyColumn format strings to Excel codes: n2 gives two decimals, c a € suffix, p1 a
    /// percent with two decimals, n* up to six optional decimals, and a custom 0.0 kg keeps its
    /// text in quotes; an empty format gives a different code for decimal and int.
    /// </summary>
    [Theory]
    [InlineData("n2", typeof(decimal), "#,#0.00")]
    [InlineData("c", typeof(decimal), "#,#0€")]
    [InlineData("p1", typeof(decimal), "#,#0.00%")]
    [InlineData("n*", typeof(double), "#,0.######")]
    [InlineData("0.0 kg", typeof(decimal), "#,##0.0\" kg\"")]
    [InlineData("", typeof(decimal), "#,0.00")]
    [InlineData("", typeof(int), "#,#0")]
    public void NumberFormats(string format, Type type, string code)
    {
        var dt = new DataTable();
        dt.Columns.Add("V", type);
        dt.Rows.Add(Convert.ChangeType(12.5, type));
        string file = Path.Combine(dir, "f.xlsx");
        // An empty sheet name yields a sheet named Sheet1.
        XlsExport.InsertData(file, dt, Columns(dt, $"<column field='{{V}}' format='{format}'/>"), "", "A1", null, false);
        using var doc = SpreadsheetDocument.Open(file, false);
        Assert.Equal(code, FormatCode(doc, Cell(doc, "Sheet1", "A1")!));
    }

    /// <summary>
    /// Two columns with a header: the titles sit on the start row, the single data row sits below
    /// it, and the last column is one to the right; Z5 shows the column letters wrapping to AA, and
    /// AZ10 shows them wrapping to BA.
    /// </summary>
    [Theory]
    [InlineData("B2", "B2", "C3")]
    [InlineData("Z5", "Z5", "AA6")]
    [InlineData("AZ10", "AZ10", "BA11")]
    public void CellReferences_StartCell(string start, string first, string last)
    {
        var dt = new DataTable();
        dt.Columns.Add("A");
        dt.Columns.Add("B");
        dt.Rows.Add("x", "y");
        string file = Path.Combine(dir, "r.xlsx");
        XlsExport.InsertData(file, dt, null, "Sheet1", start, null, true);
        using var doc = SpreadsheetDocument.Open(file, false);
        Assert.Equal("A", Text(Cell(doc, "Sheet1", first)));
        Assert.Equal("y", Text(Cell(doc, "Sheet1", last)));
    }

    /// <summary>
    /// GetCellRef turns a 1-based column number into letters: 26 is Z, 27 is AA, and 703 is AAA
    /// (1×676 + 1×26 + 1); dollar adds $ before the letters and the row number.
    /// </summary>
    [Theory]
    [InlineData(1, 1, false, "A1")]
    [InlineData(26, 9, false, "Z9")]
    [InlineData(27, 10, true, "$AA$10")]
    [InlineData(703, 2, false, "AAA2")]
    public void CellReferences_GetCellRef(int column, int row, bool dollar, string reference)
        => Assert.Equal(reference, XlsExport.GetCellRef(column, row, dollar));
}
