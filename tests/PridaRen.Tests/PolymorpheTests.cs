/*
 * Exercises the Polymorphe helpers that build and update DataRows from an XML column description.
 * Xml wraps column elements in the polymorphe/polygrid/columns layout these helpers read. The
 * constructor sets the static General.Pold to the fixture's connection, and the first test
 * compares the new row's creation date with that connection's date. The tests cover new-row
 * creation (copy, defaults, parent links), recomputing defaults after a field changes, counting
 * distinct values, and the per-row variations of a column group.
 */
using System.Data;
using System.Xml;
using PridaRen.Polymorphe;
using Xunit;

namespace PridaRen.Tests;

[Collection("Jobs")]
public class PolymorpheTests
{
    readonly JobsApi api;
    public PolymorpheTests(JobsApi api) { this.api = api; General.Pold = api.Pold; }

    static XmlDocument Xml(string columns)
    {
        var doc = new XmlDocument();
        doc.LoadXml($"<polymorphe><polygrid><columns>{columns}</columns></polygrid></polymorphe>");
        return doc;
    }

    [Fact]
    public void GetNewDataRow_CopiesThenDefaultsThenLinks()
    {
        // The table mixes a non-null key, a unique code, audit columns and plain data columns, so
        // each rule GetNewDataRow applies has a column to act on.
        var dt = new DataTable("COMMANDE");
        dt.Columns.Add("ID", typeof(Guid)).AllowDBNull = false;
        dt.Columns.Add("CODE").Unique = true;
        foreach (string c in new[] { "CLIENT", "CREATEUR", "CREATEUR_MODIFICATION", "LIBELLE" }) dt.Columns.Add(c);
        dt.Columns.Add("DATE_CREATION", typeof(DateTime));
        dt.Columns.Add("DATE_MODIFICATION", typeof(DateTime));
        dt.Columns.Add("ID_CLIENT", typeof(Guid));
        dt.Columns.Add("QTE", typeof(int));
        dt.Columns.Add("URGENT", typeof(bool));
        Guid source = Guid.NewGuid(), client = Guid.NewGuid();
        DataRow copy = dt.Rows.Add(source, "C1", "Dupont", "jdupont", "jdupont", "Ancien", new DateTime(2020, 1, 1), new DateTime(2021, 1, 1), null, 4, false);
        var clients = new DataTable("CLIENT");
        clients.Columns.Add("ID", typeof(Guid));
        clients.Columns.Add("NOM");
        DataRow parent = clients.Rows.Add(client, "O'Brien");
        // Defaults are expressions: 2 * 5 gives 10 for QTE, {NOM} is filled from the parent row
        // before evaluation, 1 = 1 gives true for the boolean column, and INCONNU, which is not in
        // the table, leaves the row unchanged.
        var xml = Xml("<column field='{QTE}' defaultvalue='2 * 5'/><column field='{LIBELLE}' defaultvalue=\"'Commande ' + '{NOM}'\"/>" +
            "<column field='{URGENT}' defaultvalue='1 = 1'/><column field='{INCONNU}' defaultvalue='1'/>");

        // The last string maps parent fields to child fields: pairs are split on ¦ and each pair
        // on ¶, so the parent's ID goes to ID_CLIENT and its NOM goes to CLIENT.
        DataRow r = PolymorpheFunctions.GetNewDataRow(dt, xml.DocumentElement, copy, parent, "ID¶ID_CLIENT¦NOM¶CLIENT", [parent]);

        // The source row's key is not reused: a fresh Guid is generated, and the unique CODE is
        // emptied rather than copied.
        Assert.NotEqual(source, r["ID"]);
        Assert.IsType<Guid>(r["ID"]);
        Assert.Equal(DBNull.Value, r["CODE"]);
        // Creation audit fields are set anew, and modification fields end up empty even though the
        // source row had values in them.
        Assert.Equal("mdurand", r["CREATEUR"]);
        Assert.True(Math.Abs(((DateTime)r["DATE_CREATION"] - api.Pold.GetDate()).TotalMinutes) < 1);
        Assert.Equal(DBNull.Value, r["DATE_MODIFICATION"]);
        Assert.Equal(DBNull.Value, r["CREATEUR_MODIFICATION"]);
        Assert.Equal(10, r["QTE"]);
        // The apostrophe in the parent's value must not break the quoted literal it is substituted
        // into.
        Assert.Equal("Commande O'Brien", r["LIBELLE"]);
        Assert.Equal(true, r["URGENT"]);
        Assert.Equal(client, r["ID_CLIENT"]);
        Assert.Equal("O'Brien", r["CLIENT"]);
    }

    [Fact]
    public void ControlDefaultValueAfterValidate_RecomputesDefaultsThatUseTheField()
    {
        var dt = new DataTable("COMMANDE");
        foreach (string c in new[] { "QTE", "PRIX", "TOTAL", "SUIVANT", "AUTRE" }) dt.Columns.Add(c);
        DataRow dr = dt.Rows.Add("3", "2.5", null, null, "x");
        var xml = Xml("<column field='{TOTAL}' defaultvalue='{QTE} * {PRIX}'/><column field='{SUIVANT}' defaultvalue='{COMMANDE.QTE} + 1'/>" +
            "<column field='{AUTRE}' defaultvalue='{PRIX} + 1'/>");

        // Only defaults that mention QTE are recomputed: TOTAL = 3 * 2.5 = 7.5; SUIVANT uses the
        // table-qualified {COMMANDE.QTE} and gets 3 + 1 = 4; AUTRE depends only on PRIX and keeps
        // x.
        PolymorpheFunctions.ControlDefaultValueAfterValidate(xml, dr, "QTE", [dr]);

        Assert.Equal(("7.5", "4", "x"), (dr["TOTAL"], dr["SUIVANT"], dr["AUTRE"]));
    }

    [Fact]
    public void GetDedoubleValue_CountsEachValue()
    {
        var dt = new DataTable();
        dt.Columns.Add("VILLE");
        dt.Columns.Add("__backcolor__VILLE");
        foreach (string? v in new[] { "Paris", "Lyon", "Paris", null }) dt.Rows.Add(v, v == null ? null : "#FF0000");

        // Rows are grouped by value in first-seen order, with the null row counted under an empty
        // value: Paris twice, Lyon once, empty once.
        DataTable d = PolymorpheFunctions.GetDedoubleValue([.. dt.Rows.Cast<DataRow>()], "VILLE");
        Assert.Equal(["Paris:2", "Lyon:1", ":1"], d.Rows.Cast<DataRow>().Select(r => $"{r["VALUE"]}:{r["OCCURS"]}"));

        // For a __backcolor__ column the result column is named __BackColor__VALUE; the three
        // coloured rows share #FF0000, so only that value and the empty one remain.
        DataTable c = PolymorpheFunctions.GetDedoubleValue([.. dt.Rows.Cast<DataRow>()], "__backcolor__VILLE");
        Assert.Equal(["#FF0000", ""], c.Rows.Cast<DataRow>().Select(r => $"{r["__BackColor__VALUE"]}"));
    }

    [Fact]
    public void Column_TakesTheVariationsOfItsGroup()
    {
        var dt = new DataTable();
        foreach (string c in new[] { "CODE", "__hidden__group__Stock", "__readonly__group__Stock", "__format__group__Stock", "__format__all" }) dt.Columns.Add(c);
        DataRow dr = dt.Rows.Add("A100", "1", "vrai", "0.00", "0");
        // A column in group Stock takes the row's __hidden__group__Stock, __readonly__group__Stock
        // and __format__group__Stock values; 1 and vrai both read as true, and the group format
        // 0.00 is used rather than the 0 of __format__all.
        var col = new PolyColumn((XmlElement)Xml("<column field='{CODE}' group='Stock'/>").SelectSingleNode("//column")!, dt);
        Assert.Equal((true, true, "0.00"), (col.Hidden(dr), col.ReadOnly(dr), col.Format(dr)));
    }
}
