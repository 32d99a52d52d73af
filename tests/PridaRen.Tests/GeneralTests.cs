/*
 * Unit tests for the static helpers of General and PolyData: placeholder substitution, truth
 * words, parameter strings, SQL literals, typed dates, colours, byte and text helpers, fonts and
 * Decrypt. Rows gives a row holding a value with an apostrophe and a NULL, plus a second row from
 * another table that fills placeholders the first lacks. InCulture fixes CurrentCulture for one
 * call so number and date formats stay predictable. Tests that need a server use ScriptedApi,
 * which answers each query from a delegate and records it in Queries.
 */
using Xunit;
using System.Data;
using System.Globalization;
using PridaRen;

namespace PridaRen.Tests;

public class GeneralTests
{
    /// <summary>
    /// CLIENT comes first, so an unqualified {NOM} resolves to its row. SOCIETE values are reached
    /// unqualified ({VILLE}) or qualified ({SOCIETE.NOM}).
    /// </summary>
    static List<DataRow> Rows()
    {
        var client = new DataTable("CLIENT");
        client.Columns.Add("NOM", typeof(string));
        client.Columns.Add("MONTANT", typeof(decimal));
        client.Columns.Add("VIDE", typeof(string));
        client.Columns.Add("ECHEANCE", typeof(DateTime));
        client.Rows.Add("O'Brien", 1234.5m, DBNull.Value, new DateTime(2025, 12, 31));
        var parent = new DataTable("SOCIETE");
        parent.Columns.Add("NOM", typeof(string));
        parent.Columns.Add("VILLE", typeof(string));
        parent.Rows.Add("Landevik", "L'Haÿ");
        return [client.Rows[0], parent.Rows[0]];
    }

    static T InCulture<T>(string culture, Func<T> f)
    {
        var old = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = new CultureInfo(culture);
        // The old culture is restored even when f throws, so later tests on the same thread do not
        // inherit it.
        try { return f(); } finally { CultureInfo.CurrentCulture = old; }
    }

    // ---- Placeholder substitution ----

    [Theory]
    [InlineData("{NOM}", true, false, "O''Brien")]                  // quotes doubled for SQL
    [InlineData("{NOM}", false, false, "O'Brien")]                  // address fields keep them
    [InlineData("{VILLE} / {nom}", true, false, "L''Haÿ / O''Brien")] // parent row; names ignore case
    [InlineData("{SOCIETE.NOM} {CLIENT.NOM}", false, false, "Landevik O'Brien")]
    [InlineData("{VIDE}", true, false, "ȝNULLȝ")]                   // NULL marker…
    [InlineData("[{VIDE}]", true, true, "[]")]                      // …or nothing
    [InlineData("{MONTANT;N2} {ECHEANCE;dd/MM/yyyy}", false, false, "1,234.50 31/12/2025")]
    [InlineData("{getdate} {INCONNU;N2} {AUTRE.NOM} {dispatch}", true, false, "{getdate} {INCONNU;N2} {AUTRE.NOM} {dispatch}")]
    [InlineData("{ {NOM} }", false, false, "{ O'Brien }")]
    public void ReplaceAcc_substitutes_known_tokens_only(string text, bool doubleCot, bool notNull, string expected)
        => Assert.Equal(expected, InCulture("en-US", () => General.ReplaceAcc(Rows(), text, doubleCot, "{", "}", notNull, true)));

    [Fact]
    public void ReplaceAcc_reports_whether_a_token_got_a_value_and_takes_other_markers()
    {
        bool got = false;
        // This overload reports through got whether any token received a value. A NULL gives the
        // marker and leaves got false, and the unknown {X} is kept as written.
        Assert.Equal("ȝNULLȝ {X}", General.ReplaceAcc(Rows(), "{VIDE} {X}", ref got));
        Assert.False(got);
        // Custom markers ¥ and Ð replace the braces, and the leading space is kept.
        Assert.Equal(" O'Brien", General.ReplaceAcc(Rows(), " ¥NOMÐ", ref got, false, "¥", "Ð", true, true));
        Assert.True(got);
        // With null rows, the text comes back unchanged.
        Assert.Equal("{NOM}", General.ReplaceAcc(null, "{NOM}"));
        // GetAcc returns the inside of each token, including any ";format" suffix.
        Assert.Equal(["X", "Y;N2"], General.GetAcc("a {X} {Y;N2}", "{", "}"));
        Assert.True(General.IsFieldName("{NOM}"));
        // IsFieldName is true only when the whole text is a single token.
        Assert.False(General.IsFieldName("{NOM} {X}"));
    }

    [Fact]
    public void CompileFunction_sends_the_substituted_expression()
    {
        // Scalar answers any query. Only the SQL string that CompileFunction builds is checked.
        using var api = new ScriptedApi(q => ScriptedApi.Scalar(q));
        var pold = new PolyData { ApiUrl = api.Url, ApiKey = "k", Username = "tester" };
        var sql = pold.CompileFunction(Rows(), "IIF('{NOM}' = '{VILLE}' OR {INCONNU} = 1, 1, 0)");
        // The expression is wrapped in SELECT (...). Quotes are doubled inside the substituted
        // literals, and the unknown token stays as it is.
        Assert.Equal("SELECT (IIF('O''Brien' = 'L''Haÿ' OR {INCONNU} = 1, 1, 0))", sql);
    }

    [Fact]
    public void Table_aliases_and_object_text_come_whole()
    {
        // Aliases are found with or without AS, across inner and left joins.
        var aliases = PolyData.ExtractTableAliases("SELECT * FROM Passage as p INNER JOIN CONJOINT cj ON p.ID = cj.ID_PASSAGE LEFT JOIN BASES b ON b.ID = p.ID_BASE");
        // The entries are sorted before comparing, so dictionary order does not matter.
        Assert.Equal(["b=BASES", "cj=CONJOINT", "p=Passage"], aliases.Select(a => $"{a.Key}={a.Value}").Order());
        // The object's text comes back in two rows, which GetContentObject joins with nothing
        // between them.
        using var api = new ScriptedApi(q => { var dt = new DataTable(); dt.Columns.Add("text"); dt.Rows.Add("CREATE PROCEDURE P AS "); dt.Rows.Add("SELECT 1"); return dt; });
        Assert.Equal("CREATE PROCEDURE P AS SELECT 1", new PolyData { ApiUrl = api.Url, ApiKey = "k" }.GetContentObject("P"));
    }

    // ---- Truth tests ----

    [Theory]
    [InlineData(" Oui ", true, false, false)]
    [InlineData("1", true, false, false)]
    [InlineData("NON", false, true, false)]
    [InlineData("Quitter", false, false, true)]
    [InlineData(null, false, false, false)]
    [InlineData("yes", false, false, false)]
    public void Truth_words(string? v, bool isTrue, bool isFalse, bool isQuit)
    {
        // The words are trimmed and matched without regard to case. "yes" and null match none of
        // the three tests.
        Assert.Equal(isTrue, General.IsTrue(v));
        Assert.Equal(isFalse, General.IsFalse(v));
        Assert.Equal(isQuit, General.IsQuit(v));
        // Through the caller: CompileFunction answers the true and false words without a server.
        if (isTrue || isFalse) Assert.Equal(isTrue, new PolyData().CompileFunction(v!, false));
    }

    /// <summary>
    /// Either "," or "." is accepted as the decimal mark, and a trailing space is allowed. An
    /// exponent or an empty string is rejected.
    /// </summary>
    [Theory]
    [InlineData("12,5", true)]
    [InlineData("-12.5", true)]
    [InlineData("13 ", true)]
    [InlineData("12a", false)]
    [InlineData("1e5", false)]
    [InlineData("", false)]
    public void IsNumeric_takes_dot_or_comma(string v, bool expected) => Assert.Equal(expected, General.IsNumeric(v));

    [Fact]
    public void GetTraduction_reads_the_table_once_through_Pold()
    {
        var tr = new DataTable();
        foreach (var c in new[] { "LANGUE", "TEXTE", "TRADUCTION" }) tr.Columns.Add(c, typeof(string));
        tr.Rows.Add("english", "Facture", "Invoice");
        tr.Rows.Add("deutsch", "Facture", "Rechnung");
        // Only the exact translation query gets the table; any other query gets null.
        using var api = new ScriptedApi(q => q == "SELECT LANGUE, TEXTE, TRADUCTION FROM TRADUCTION" ? tr.Copy() : null);
        var old = General.Pold;
        General.Pold = new PolyData { ApiUrl = api.Url, ApiKey = "k", Username = "tester" };
        try
        {
            // The language is matched case-insensitively: "English" finds the "english" rows.
            Assert.Equal("Invoice", General.GetTraduction("Facture", "English"));
            Assert.Equal("Rechnung", General.GetTraduction("Facture", "deutsch"));
            // A text with no translation is returned unchanged.
            Assert.Equal("Avoir", General.GetTraduction("Avoir", "english"));
            // Three lookups sent a single query, so the table was read once and then reused.
            Assert.Single(api.Queries);
        }
        finally { General.Pold = old; }
    }

    // ---- Parameter strings ----

    [Fact]
    public void Parameter_string_loads_typed_columns_by_position()
    {
        var dt = TablesDefinition.GetQueryParams();
        // Fields split on ¶ and rows on ¦, filling the typed columns of GetQueryParams by
        // position.
        General.LoadDatatableWithStringValue(dt, "SELECT 1¶Fichier texte¶out.csv¶,¶¶a@b.fr¶¶¶¶¶¶¶oui¶0¶VRAI", "¦", "¶");
        var dr = Assert.Single(dt.Rows.Cast<DataRow>());
        Assert.Equal("SELECT 1", dr["SQL"]);
        Assert.Equal("", dr["FILE_ENCODING"]);
        // "oui" and "VRAI" both load as true in bool columns, while "0" loads as false.
        Assert.Equal(true, dr["MAIL_DISPATCH"]);
        Assert.Equal(false, dr["FILE_APPEND"]);
        Assert.Equal(true, dr["FILE_HEADER"]);
        // The string ends before these columns, so they hold DBNull rather than false.
        Assert.Equal(DBNull.Value, dr["FILE_WITHSCHEMA"]);      // missing values stay DBNull
        Assert.Equal(DBNull.Value, dr["MAIL_DIRECTSEND"]);

        var typed = new DataTable();
        typed.Columns.Add("N", typeof(int));
        typed.Columns.Add("D", typeof(decimal));
        typed.Columns.Add("T", typeof(DateTime));
        typed.Columns.Add("B", typeof(bool));
        // Two rows with a trailing ¦: the empty tail after it adds no third row. "12,5" reads as
        // 12.5 with a comma.
        General.LoadDatatableWithStringValue(typed, "3¶12,5¶2025-12-31¶vrai¦¶x¶¶non¦", "¦", "¶");
        Assert.Equal(2, typed.Rows.Count);
        Assert.Equal(new object[] { 3, 12.5m, new DateTime(2025, 12, 31), true }, typed.Rows[0].ItemArray);
        // Empty fields become DBNull for int, decimal and DateTime columns, and "non" becomes
        // false.
        Assert.Equal(new object[] { DBNull.Value, DBNull.Value, DBNull.Value, false }, typed.Rows[1].ItemArray);
    }

    [Fact]
    public void Actions_polyreport_reads_its_parameter_row_from_PARAMETERS()
    {
        // Every query gets back an empty table with a NUM column.
        using var api = new ScriptedApi(q => { var dt = new DataTable(); dt.Columns.Add("NUM", typeof(int)); return dt; });
        var pold = new PolyData { ApiUrl = api.Url, ApiKey = "k", Username = "tester" };
        // The positional fields are report ID, a filter holding {dispatch}, the dispatch query and
        // the output mode. {VILLE} takes its value from the second row returned by Rows().
        new Actions(pold).Action(null!, ActionsTests.List(
            ("PolyReport", "", "RPT1¶NUM = {dispatch}¶SELECT NUM FROM CLIENT WHERE VILLE = '{VILLE}'¶Imprimer", false)), Rows());
        // The dispatch query (position 2) reached the server with its placeholders replaced; no
        // row came back, so no report was built.
        Assert.Equal(["SELECT NUM FROM CLIENT WHERE VILLE = 'L''Haÿ'"], api.Queries);
    }

    // ---- SQL literals ----

    public static TheoryData<object, string> Literals => new()
    {
        { "O'Brien", " = 'O''Brien'" },
        { 12.5m, " = 12.5" },
        { 3.25d, " = 3.25" },
        { 42, " = 42" },
        { true, " = 1" },
        { new DateTime(2025, 12, 31, 14, 30, 0), " = '2025-12-31T14:30:00.000'" },
        { new Guid("0f8fad5b-d9cb-469f-a165-70867728950e"), " = '0f8fad5b-d9cb-469f-a165-70867728950e'" },
        { DBNull.Value, " IS NULL" },
    };

    [Theory, MemberData(nameof(Literals))]
    public void ProtoTypedata_gives_operator_and_invariant_literal(object value, string expected)
    {
        // The column's type follows the value, because the literal's form depends on the key
        // column type. For DBNull a string column is used.
        var key = new DataColumn("K", value is DBNull ? typeof(string) : value.GetType());
        // Under fr-FR, decimals would print with a comma. The expected literals stay invariant,
        // dates are written in ISO form with milliseconds, and true becomes 1.
        Assert.Equal(expected, InCulture("fr-FR", () => General.ProtoTypedata(key, value, false)));

        // Through the caller: the WHERE on the primary key of the main table.
        if (value is DBNull) return;
        var main = new DataTable("T");
        main.Columns.Add("K", value.GetType());
        main.PrimaryKey = [main.Columns[0]];
        var dt = main.Clone();
        // GetPrimaryWhere finds the key columns through the TableMain table stored on the row's
        // table.
        dt.ExtendedProperties["TableMain"] = main;
        dt.Rows.Add(value);
        dt.AcceptChanges();
        Assert.Equal(" WHERE [K]" + expected, InCulture("fr-FR", () => new PolyData().GetPrimaryWhere(dt.Rows[0])));
    }

    // ---- Dates ----

    [Theory]
    [InlineData("31/12/24", "2024-12-31 00:00")]
    [InlineData("31/12/2024", "2024-12-31 00:00")]
    [InlineData("311224", "2024-12-31 00:00")]
    [InlineData("1/2/2025", "2025-02-01 00:00")]
    [InlineData("31-12-2024", "2024-12-31 00:00")]
    [InlineData("31/12/2024 14:30", "2024-12-31 14:30")]
    [InlineData("311224 1430", "2024-12-31 14:30")]
    [InlineData("14:30", "today 14:30")]
    [InlineData("1430", "today 14:30")]
    [InlineData("14h30", "today 14:30")]
    [InlineData("31/02/2024", null)]
    [InlineData("", null)]
    public void GetValidSequoiaDate_reads_typed_dates(string typed, string? expected)
    {
        // Years can be two or four digits; ddMMyy is read compactly; "-" also works as a
        // separator. A time can be HH:mm, HHmm or 14h30, and a time alone means today. An
        // impossible day or an empty string gives null.
        DateTime? d = General.GetValidSequoiaDate(typed);
        if (expected == null) { Assert.Null(d); return; }
        string want = expected.Replace("today", DateTime.Today.ToString("yyyy-MM-dd"));
        // The comparison goes through an invariant format, so the seconds and the culture play no
        // part.
        Assert.Equal(want, d?.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture));
    }

    // ---- Colours, bytes, texts, fonts ----

    [Theory]
    [InlineData("red", "FFFF0000", new[] { 255, 0, 0 })]
    [InlineData("#1a2B3c", "FF1A2B3C", new[] { 26, 43, 60 })]
    [InlineData("10, 20,30", "FF0A141E", new[] { 10, 20, 30 })]
    [InlineData("Transparent", null, null)]
    [InlineData("nimportequoi", null, null)]
    public void Colours(string color, string? hex, int[]? rgb)
    {
        // Names, "#" hex in any case, and "r, g, b" lists with loose spacing all give an opaque
        // colour. Transparent and unknown names give null.
        Assert.Equal(hex, General.GetHexBinaryRgbColor(color, null)?.Value);
        Assert.Equal(rgb, General.GetRgbColor(color, "transparent")!);
        // An empty colour falls back to the default name given, so black gives 0, 0, 0.
        Assert.Equal(new[] { 0, 0, 0 }, General.GetRgbColor("", "black"));
    }

    [Fact]
    public void Bytes_texts_and_fonts()
    {
        // The QR code comes back as PNG bytes, checked by the first four bytes of the PNG
        // signature.
        Assert.Equal([0x89, 0x50, 0x4E, 0x47], General.GetQRCode("https://landevik.example", 20)![..4]);
        // Spaces and line breaks between hex pairs are ignored, while invalid hex gives an empty
        // array.
        Assert.Equal([0x89, 0x50], General.GetBytesFromHexString("89 50\r\n"));
        Assert.Empty(General.GetBytesFromHexString("zz"));
        Assert.Equal([137, 80, 78], General.GetBytesFromString("137 80 78", " "));
        // A value above 255 makes the whole result null rather than a shorter array.
        Assert.Null(General.GetBytesFromString("137 800", " "));
        // Trailing decimal zeros and a bare comma are removed, but the zeros of an integer are
        // kept.
        Assert.Equal("12,5|12|1200", InCulture("fr-FR", () => $"{General.NumberWithoutRightZero("12,500")}|{General.NumberWithoutRightZero("12,000")}|{General.NumberWithoutRightZero("1200")}"));
        // Accents are stripped, while apostrophes and hyphens stay.
        Assert.Equal("Ete a L'Hay-les-Roses", General.RemoveDiacritics("Été à L'Haÿ-les-Roses"));
        Assert.True(General.IsValidFileName(@"..\temp\Facture 12.pdf"));
        Assert.False(General.IsValidFileName(@"..\temp\Facture?.pdf"));
        // Table prefixes are removed from ORDER BY columns, while DESC and brackets are kept.
        Assert.Equal("SELECT R.* FROM (x) R ORDER BY NOM DESC, [DATE]", "SELECT R.* FROM (x) R ORDER BY " + General.GetSQLStringWithoutAlias("C.NOM DESC, T.[DATE]"));
        var fonts = ConfigApplication.GetComputerFont();
        // Font keys are lowercase and each one points at a file that exists.
        Assert.All(fonts, f => { Assert.Equal(f.Key.ToLowerInvariant(), f.Key); Assert.True(File.Exists(f.Value)); });
        // Where fontconfig's folders hold fonts, they are found and looked up in any case.
        if (Directory.Exists("/usr/share/fonts") && Directory.EnumerateFiles("/usr/share/fonts", "*.ttf", SearchOption.AllDirectories).Any())
            Assert.NotEmpty(fonts);
        // Looking a key up in upper case still finds it, so the map ignores case.
        if (fonts.Count > 0) Assert.True(fonts.ContainsKey(fonts.Keys.First().ToUpperInvariant()));
    }

    // ---- Decrypt (what it reads: MailTests, through SmtpImapConnect) ----

    [Theory]
    [InlineData("not base64!")]
    [InlineData("AAAA")]
    [InlineData("AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA=")]
    public void Decrypt_gives_null_when_it_cannot(string text) => Assert.Null(General.Decrypt(text));
}
