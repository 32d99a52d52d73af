/*
 * Tests the XmlUtilities conversions between DataTables, XML files and strings, and the RTF reader
 * PolyRTF. XmlUtilitiesTests takes the jobs fixture, sets General.Pold from it and uses a
 * temporary folder removed on Dispose. Table supplies characters that need escaping and a row of
 * nulls. PolyRtfTests needs no fixture: it parses one RTF sample and checks its font and colour
 * tables, its plain text and its HTML.
 */
using System.Data;
using System.Xml;
using PridaRen.PolyReport;
using Xunit;

namespace PridaRen.Tests;

[Collection("Jobs")]
public class XmlUtilitiesTests : IDisposable
{
    readonly string dir = Directory.CreateTempSubdirectory("h4-xml-").FullName;
    readonly JobsApi api;
    public XmlUtilitiesTests(JobsApi api) { this.api = api; General.Pold = api.Pold; }
    public void Dispose() => Directory.Delete(dir, true);

    static DataTable Table()
    {
        var dt = new DataTable("ARTICLE");
        dt.Columns.Add("CODE");
        dt.Columns.Add("QTE", typeof(int));
        dt.Columns.Add("MAJ", typeof(DateTime));
        // The code contains &, < and >, so escaping must round-trip; the second row has DBNull in
        // both typed columns.
        dt.Rows.Add("A&B <1>", 3, new DateTime(2025, 12, 31, 14, 30, 0));
        dt.Rows.Add("C", DBNull.Value, DBNull.Value);
        return dt;
    }

    [Fact]
    public void DataTable_ToXmlAndBack_WithAndWithoutSchema()
    {
        DataTable dt = Table();
        var read = new DataTable();
        // With the schema, the reading table gets the column types, so QTE comes back as int and
        // null stays DBNull.
        XmlUtilities.FillDataTableWithXml(XmlUtilities.GetDatatableToXml(dt, true), read);
        Assert.Equal(typeof(int), read.Columns["QTE"]!.DataType);
        Assert.Equal(["A&B <1>", 3, new DateTime(2025, 12, 31, 14, 30, 0)], read.Rows[0].ItemArray);
        Assert.Equal(DBNull.Value, read.Rows[1]["QTE"]);

        var diff = dt.Clone();
        // Without the schema, a clone supplies the columns, and both rows still load.
        XmlUtilities.FillDataTableWithXml(XmlUtilities.GetDatatableToXml(dt, false), diff);
        Assert.Equal(2, diff.Rows.Count);
        Assert.Equal("A&B <1>", diff.Rows[0]["CODE"]);
    }

    [Fact]
    public void SaveDataTableToXml_BareFileName()
    {
        string name = $"h4-{Guid.NewGuid():N}.xml";
        try
        {
            // A bare file name, with no folder, is written relative to the current directory, and
            // each row appears as a data element.
            Assert.True(XmlUtilities.SaveDataTableToXml(Table(), name, false, false, "", ""));
            var doc = new XmlDocument();
            doc.Load(name);
            Assert.Equal("A&B <1>", doc.SelectSingleNode("//data/CODE")!.InnerText);
        }
        finally { File.Delete(name); }
    }

    [Fact]
    public void XmlToString_FormattedAndUnformatted_DropOnlyTheDeclaration()
    {
        var doc = new XmlDocument();
        doc.LoadXml("<?xml version=\"1.0\"?><facture><ligne qte=\"2\">Vis</ligne></facture>");
        // Only the XML declaration is dropped; the unformatted output keeps the content on one
        // line.
        Assert.Equal("<facture><ligne qte=\"2\">Vis</ligne></facture>", XmlUtilities.GetXmlUnFormatToString(doc));
        string formatted = XmlUtilities.GetXmlFormatToString(doc);
        Assert.StartsWith("<facture>", formatted);
        Assert.Contains("  <ligne qte=\"2\">Vis</ligne>", formatted);
        // Formatting must not leave an xmlpath.xml file in the current directory.
        Assert.False(File.Exists("xmlpath.xml"));
    }

    [Fact]
    public void GetXml_FactureX_SavesTheFunctionXml()
    {
        Guid id = Guid.NewGuid();
        // The file is named factur-x.xml inside the given folder, and the saved XML carries the id
        // and a seller name whose ampersand comes back intact.
        string path = XmlUtilities.GetXml_FactureX(id, dir);
        Assert.Equal(Path.Combine(dir, "factur-x.xml"), path);
        Assert.True(File.Exists(path), path);
        var doc = new XmlDocument();
        doc.Load(path);
        Assert.Equal(id.ToString(), doc.SelectSingleNode("/Invoice/ID")!.InnerText);
        Assert.Equal("Dupont & Fils", doc.SelectSingleNode("/Invoice/Seller")!.InnerText);
        File.Delete(path);
    }
}

public class PolyRtfTests
{
    /// <summary>
    /// The sample has two fonts, a colour table whose first entry is empty (read as 0,0,0), bold,
    /// italic and underline toggles, an escaped é (\'e9 in code page 1252), font sizes in
    /// half-points (fs20, fs24) and a group with its own colour.
    /// </summary>
    const string Rtf = "{\\rtf1\\ansi\\ansicpg1252\\deff0\\deflang1036{\\fonttbl{\\f0\\fnil\\fcharset0 Arial;}{\\f1\\fnil\\fcharset0 Times New Roman;}}\r\n" +
        "{\\colortbl ;\\red255\\green0\\blue0;\\red0\\green0\\blue255;}\r\n" +
        "\\viewkind4\\uc1\\pard\\f0\\fs20 Bonjour \\b gras\\b0 , \\i italique\\i0 , \\ul soulign\\'e9\\ulnone .\\par\r\n" +
        "\\cf1\\f1\\fs24 Rouge {\\cf2 bleu} & <fin>\\cf0\\par\r\n}\r\n";

    [Fact]
    public void Rtf_ToTextAndHtml()
    {
        var rtf = new PolyRTF(Rtf);
        Assert.Equal(["Arial", "Times New Roman"], rtf.Fonts);
        Assert.Equal(["0,0,0", "255,0,0", "0,0,255"], rtf.Colors);

        // Zero-width spaces that GetText may insert are removed before comparing; the first \par
        // becomes a line break.
        Assert.Equal("Bonjour gras, italique, souligné.\nRouge bleu & <fin>", rtf.GetText().Replace("\u200B", ""));

        string html = rtf.GetHtml();
        // Each \par closes a p element, and every run becomes a span with its full inline style;
        // fs20 and fs24 give 10.0pt and 12.0pt.
        Assert.StartsWith("<p><span style=\"font-family:Arial;font-size:10.0pt;\">Bonjour </span>", html);
        Assert.Contains("<span style=\"font-family:Arial;font-size:10.0pt;font-weight:bold;\">gras</span>", html);
        Assert.Contains("<span style=\"font-family:Arial;font-size:10.0pt;font-style:italic;\">italique</span>", html);
        Assert.Contains("<span style=\"font-family:Arial;font-size:10.0pt;text-decoration:underline;\">souligné</span>", html);
        Assert.Contains("</p><p><span style=\"font-family:Times New Roman;font-size:12.0pt;color:rgb(255,0,0);\">Rouge </span>", html);
        Assert.Contains("<span style=\"font-family:Times New Roman;font-size:12.0pt;color:rgb(0,0,255);\">bleu</span>", html);
        // Text is HTML-escaped, and the cf1 colour applies again after the {cf2} group closes.
        Assert.Contains("color:rgb(255,0,0);\">\u200B &amp; &lt;fin&gt;</span></p>", html);
    }
}
