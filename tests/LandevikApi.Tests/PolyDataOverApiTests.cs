/*
 * Integration tests that send SQL text through PolyData to a LandevikServer that ApiFixture seeds
 * once per class. They check that scalars keep their types, that queries come back as DataTables
 * or null, how CompileFunction evaluates expressions, and how failures become ERR: strings. Both
 * facts share the fixture's server and rows. The second fact stops and restarts that server, so
 * its finally block must run for anything that uses the server afterwards.
 */
using System.Data;
using Landevik.Testing;
using PridaRen;
using Xunit;

namespace LandevikApi.Tests;

// One database and API for the class: a user jdupont with its TIERS row, a Flash_ list, an action.
public sealed class ApiFixture : IDisposable
{
    public LandevikServer Server { get; } = new("SQPX_LANDEVIK", "key-jd=jdupont");

    public ApiFixture()
    {
        // Rows are chosen for the asserts: SMTP stays NULL, SYS_LISTE rows go in out of
        // CODIFICATION order, only GPS has BOOL_1 true, and only Appeler has a fixed ID.
        Server.Sql("""
            INSERT INTO TIERS (DESIGNATION, UTILISATEUR_SEQUOIA, GROUPE_UTILISATEUR, SMTP_PORT) VALUES ('jdupont', true, 'ATELIER', 587), ('mmartin', true, 'BUREAU', NULL);
            INSERT INTO SYS_LISTE_ET VALUES ('Flash_Reception', 'Valider', 'Réception', 'mmartin|ATELIER'), ('Flash_Inventaire', 'OK', NULL, 'mmartin'), ('Retour', NULL, NULL, 'jdupont');
            INSERT INTO SYS_LISTE (SYS_LISTE, CODIFICATION, CODIFICATION_TEXTE, VALEUR, BOOL_1) VALUES
              ('Flash_Reception', 2, 'Quantité', 'QTE', NULL), ('Flash_Reception', 1, 'Code', 'CODE', false), ('Flash_Reception', 3, 'Caché', 'GPS', true);
            INSERT INTO Actions (ID, TITLE, UTILISATEUR, SOLDE) VALUES
              ('6f1c2a3e-0000-4000-8000-000000000001', 'Appeler', 'jdupont', NULL), (gen_random_uuid(), 'Fait', 'jdupont', true), (gen_random_uuid(), 'Autre', 'mmartin', false);
            """);
    }

    public void Dispose() => Server.Dispose();
}

public class PolyDataOverApiTests(ApiFixture fx) : IClassFixture<ApiFixture>
{
    readonly PolyData pold = new(fx.Server.Url, "key-jd", 30000);

    [Fact]
    public void PolyData_runs_the_app_texts_through_the_api()
    {
        var login = new PolyData(fx.Server.Url, "key-jd");
        Assert.Equal(("jdupont", "ATELIER"), (login.Username, login.Groups));

        Assert.Equal(true, pold.GetDataScalar("SELECT UTILISATEUR_SEQUOIA FROM TIERS WHERE DESIGNATION = USER"));
        Assert.Equal(587, pold.GetDataScalar("SELECT SMTP_PORT FROM TIERS WHERE DESIGNATION = USER"));
        Assert.Equal(12.50m, pold.GetDataScalar("SELECT CAST(12.50 AS decimal(10, 2))"));
        // The cast strings read day first, so '31/12/2025' gives 31 December; both timestamp and
        // date arrive as DateTime.
        Assert.Equal(new DateTime(2025, 12, 31, 14, 30, 0), pold.GetDataScalar("SELECT CAST('31/12/2025 14:30' AS timestamp)"));
        Assert.Equal(new DateTime(2025, 12, 31), pold.GetDataScalar("SELECT CAST('31/12/2025' AS date)"));
        Assert.Equal(Guid.Parse("6f1c2a3e-0000-4000-8000-000000000001"), pold.GetDataScalar("SELECT ID FROM Actions WHERE TITLE = 'Appeler'"));
        Assert.Equal("SQPX_LANDEVIK", pold.GetDataScalar("SELECT DB_NAME()"));
        Assert.Equal("a\r\nb\u001d", pold.GetDataScalar("SELECT 'a' + chr(13) + chr(10) + 'b' + chr(29)"));
        // A NULL column and a query with no row both come back as null.
        Assert.Null(pold.GetDataScalar("SELECT SMTP FROM TIERS WHERE DESIGNATION = USER"));
        Assert.Null(pold.GetDataScalar("SELECT SMTP FROM TIERS WHERE DESIGNATION = 'nobody'"));
        Assert.IsType<DateTime>(pold.GetDataScalar("SELECT GETDATE()"));

        // Pipes wrap EXECUTE_PAR so only whole names match. '|mmartin|ATELIER|' matches through
        // ATELIER, '|mmartin|' matches neither test, and Retour fails LIKE 'Flash%'.
        var picker = pold.GetDataQuery("SELECT SYS_LISTE_ET FROM SYS_LISTE_ET WHERE SYS_LISTE_ET LIKE 'Flash%' AND ('|' + EXECUTE_PAR + '|' LIKE '%|' + USER + '|%' OR '|' + EXECUTE_PAR + '|' LIKE '%|ATELIER|%')")!;
        Assert.Equal(["Flash_Reception"], picker.Rows.Cast<DataRow>().Select(r => r[0]));
        var fields = pold.GetDataQuery("SELECT E.TITRE_LIBRE_1, E.TITRE_LIBRE_2, L.* FROM SYS_LISTE_ET E INNER JOIN SYS_LISTE L ON E.SYS_LISTE_ET = L.SYS_LISTE WHERE E.SYS_LISTE_ET = 'Flash_Reception' ORDER BY L.CODIFICATION")!;
        Assert.Equal((typeof(int), typeof(bool)), (fields.Columns["CODIFICATION"]!.DataType, fields.Columns["BOOL_1"]!.DataType));
        Assert.Equal("Valider", fields.Rows[0]["TITRE_LIBRE_1"]);
        // ISNULL keeps QTE (BOOL_1 NULL) and CODE (false) and drops GPS (true); sorting by
        // CODIFICATION 1, 2 then gives CODE, QTE.
        Assert.Equal(["CODE", "QTE"], fields.Select("ISNULL(BOOL_1,0) = 0", "CODIFICATION").Select(r => r["VALEUR"]));
        // Appeler has SOLDE NULL and stays, Fait is settled, and Autre belongs to mmartin.
        var actions = pold.GetDataQuery("SELECT * FROM Actions WHERE UTILISATEUR = USER AND ISNULL(SOLDE, 0) = 0")!;
        Assert.Equal(["Appeler"], actions.Rows.Cast<DataRow>().Select(r => r["TITLE"]));
        Assert.Null(pold.GetDataQuery("SELECT * FROM NOPE"));

        // Numeric results come back as text ("12.5", "5"), while TRUE, 0 and comparisons with the
        // second argument set come back as bool.
        Assert.Equal("12.5", pold.CompileFunction("12.5"));
        Assert.Equal(true, pold.CompileFunction("TRUE"));
        Assert.Equal(false, pold.CompileFunction("-- comment\r\n0"));
        Assert.Equal(true, pold.CompileFunction("'A' = 'A'", true));
        Assert.Equal("5", pold.CompileFunction("2 + 3"));
        Assert.Equal("oui", pold.CompileFunction("IIF(USER = 'jdupont', 'oui', 'non')"));
        Assert.Equal(true, pold.CompileFunction("USER = 'jdupont'", true));
        Assert.Equal(false, pold.CompileFunction("(SELECT COUNT(*) FROM Actions) > 5", true));
        // Rows are joined with CRLF in CODIFICATION order 1, 2, 3.
        Assert.Equal("CODE\r\nQTE\r\nGPS", pold.CompileFunction("SELECT VALEUR FROM SYS_LISTE ORDER BY CODIFICATION"));
        Assert.Equal("NOPE()", pold.CompileFunction("NOPE()"));
    }

    [Fact]
    public async Task Wrong_key_and_stopped_api_give_err()
    {
        // This key differs from key-jd only in letter case and is still rejected.
        Assert.Equal("ERR:Clé d'API inconnue", new PolyData(fx.Server.Url, "key-JD", 30000).Username);
        // pg_sleep(2) runs two seconds against a 300 ms limit, so the call fails. Interpolation
        // turns the object result into text for StartsWith.
        Assert.StartsWith("ERR:COM:", $"{pold.GetDataScalar("SELECT pg_sleep(2)", timeout: 300)}");   // timeouts are ms
        fx.Server.Stop();
        try
        {
            Assert.StartsWith("ERR:COM:", new PolyData(fx.Server.Url, "key-jd").Username);
            Assert.False(await Http.ApiIsConnected(fx.Server.Url));
        }
        finally { fx.Server.Start(); }
        Assert.True(await Http.ApiIsConnected(fx.Server.Url));
    }
}
