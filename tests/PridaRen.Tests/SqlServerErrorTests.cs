/*
 * Checks that PolyData pointed at a SQL Server nobody listens on returns fallback values instead
 * of throwing, and raises its Warning event only when a call asks for it. Cnx uses a free loopback
 * port and a two-second connect timeout, so each failed call returns quickly.
 */
using Landevik.Testing;
using Xunit;

namespace PridaRen.Tests;

/// <summary>PolyData over SQL Server with a server that can't be reached (nothing listens on the loopback port).</summary>
public class SqlServerErrorTests
{
    static readonly string Cnx = $"Data Source=127.0.0.1,{LandevikServer.FreePort()};Initial Catalog=SQPX_TEST;User ID=sa;Password=x;Encrypt=False;Connect Timeout=2";

    [Fact]
    public void UnreachableServer_ErrorResults_AndWarningWhenAsked()
    {
        var pold = new PolyData(Cnx);
        var warnings = new List<PolyDataWarning>();
        pold.Warning += (_, w) => warnings.Add(w);

        Assert.Equal("", pold.Username);
        Assert.Equal("", pold.GetDataScalar("SELECT 1"));
        Assert.Null(pold.GetDataQuery("SELECT * FROM ARTICLE"));
        Assert.Equal(-2, pold.ExecuteQuery("DELETE ARTICLE"));
        // With no server date available, GetDate falls back to a local time, accepted within a
        // minute either way.
        Assert.InRange(pold.GetDate(), DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));   // the fallbacks
        Assert.False(pold.SQLNotificationIsActive());
        Assert.Empty(warnings);

        // The extra true argument asks for a warning; each warning carries the failed SQL text, in
        // call order, along with the same title and a non-empty message.
        Assert.Equal("", pold.GetDataScalar("SELECT 2", true));
        Assert.Null(pold.GetDataQuery("SELECT * FROM TIERS", "", true));
        Assert.Equal(-2, pold.ExecuteQuery("DELETE TIERS", true));
        Assert.Equal(["SELECT 2", "SELECT * FROM TIERS", "DELETE TIERS"], warnings.Select(w => w.Sql));
        Assert.All(warnings, w => Assert.Equal("Erreur sql", w.Title));
        Assert.All(warnings, w => Assert.NotEmpty(w.Message));

        Assert.False(PolyData.TestSqlConnection(Cnx));
    }
}
