using Xunit;
using System.Data;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Xml;
using PridaRen;

namespace PridaRen.Tests;

/// <summary>
/// A scripted stand-in for the web API (GET /ping, POST /post), used to reach the library's
/// callers without a database: each POST is recorded and answered with the table the script
/// returns, written as the API writes it (XML with its schema).
/// </summary>
public sealed class ScriptedApi : IDisposable
{
    readonly HttpListener listener = new();
    readonly Func<string, bool, DataTable?> script;
    public string Url { get; }
    public List<string> Queries { get; } = [];
    public int DelayMs { get; set; }

    public ScriptedApi(Func<string, bool, DataTable?> script)
    {
        this.script = script;
        Url = $"http://127.0.0.1:{FreePort()}";
        listener.Prefixes.Add(Url + "/");
        listener.Start();
        _ = Task.Run(Loop);
    }

    public static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    /// <summary>A one-row, one-column table, as the API answers a scalar.</summary>
    public static DataTable Scalar(object? value, Type? type = null, string column = "value")
    {
        var dt = new DataTable("Table");
        dt.Columns.Add(column, type ?? value?.GetType() ?? typeof(string));
        dt.Rows.Add(value ?? DBNull.Value);
        return dt;
    }

    public static DataTable Error(string text) => Scalar(text, typeof(string), "__ERR");

    /// <summary>Answers "SELECT ('text')" with text, as SQL would evaluate the literal.</summary>
    public static DataTable? Literal(string query)
        => query.StartsWith("SELECT ('") && query.EndsWith("')") ? Scalar(query[9..^2].Replace("''", "'")) : null;

    async Task Loop()
    {
        while (listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await listener.GetContextAsync(); } catch { return; }
            try
            {
                string text = "OK", type = "text/plain";
                if (ctx.Request.Url!.AbsolutePath == "/post")
                {
                    var form = System.Web.HttpUtility.ParseQueryString(new StreamReader(ctx.Request.InputStream).ReadToEnd());
                    string query = form["query"] ?? "";
                    lock (Queries) Queries.Add(query);
                    if (DelayMs > 0) await Task.Delay(DelayMs);
                    DataTable dt = script(query, form["scalar"] == "true") ?? Error("ERR:no script for " + query);
                    dt.TableName = "Table";
                    foreach (DataColumn c in dt.Columns)
                        if (c.DataType == typeof(DateTime)) c.DateTimeMode = DataSetDateTime.Unspecified;
                    var sw = new StringWriter();
                    using (var w = XmlWriter.Create(sw, new XmlWriterSettings { OmitXmlDeclaration = true, NewLineHandling = NewLineHandling.Entitize, CheckCharacters = false }))
                        dt.WriteXml(w, XmlWriteMode.WriteSchema);
                    text = sw.ToString();
                    type = "application/xml; charset=utf-8";
                }
                byte[] bytes = Encoding.UTF8.GetBytes(text);
                ctx.Response.ContentType = type;
                await ctx.Response.OutputStream.WriteAsync(bytes);
                ctx.Response.Close();
            }
            catch { try { ctx.Response.Abort(); } catch { } }
        }
    }

    public void Dispose()
    {
        try { listener.Stop(); listener.Close(); } catch { }
    }
}

public class HttpTests
{
    static readonly Dictionary<string, string> Form = new() { ["key"] = "k", ["query"] = "SELECT 1", ["scalar"] = "true" };

    static string ClosedUrl() => $"http://127.0.0.1:{ScriptedApi.FreePort()}";

    [Fact]
    public void No_server_gives_ERR_COM_and_not_connected()
    {
        string url = ClosedUrl();
        var reply = Http.GetDataScalarFromLandevikApi(url, "k", Form, 5000);
        Assert.StartsWith("ERR:COM:", Assert.IsType<string>(reply));
        Assert.False(Http.ApiIsConnected(url).Result);
        // Through the caller: PolyData.GetDataScalar returns the text as it is.
        var pold = new PolyData { ApiUrl = url, ApiKey = "k", Username = "tester" };
        Assert.StartsWith("ERR:COM:", $"{pold.GetDataScalar("SELECT 1")}");
    }

    [Fact]
    public void A_slow_server_gives_ERR_COM_after_the_timeout_in_ms()
    {
        using var api = new ScriptedApi((_, _) => ScriptedApi.Scalar(1)) { DelayMs = 3000 };
        var watch = System.Diagnostics.Stopwatch.StartNew();
        var reply = Http.GetDataScalarFromLandevikApi(api.Url, "k", Form, 300);
        Assert.StartsWith("ERR:COM:", Assert.IsType<string>(reply));
        Assert.True(watch.ElapsedMilliseconds < 2500, $"{watch.ElapsedMilliseconds} ms");
    }

    [Fact]
    public void A_server_answers_ping_and_its_errors_come_back_as_text()
    {
        using var api = new ScriptedApi((q, _) => q == "SELECT 1" ? ScriptedApi.Scalar(null, typeof(int)) : ScriptedApi.Error("ERR:relation \"nope\" does not exist"));
        Assert.True(Http.ApiIsConnected(api.Url).Result);
        Assert.Null(Http.GetDataScalarFromLandevikApi(api.Url, "k", Form, 5000));
        var pold = new PolyData { ApiUrl = api.Url, ApiKey = "k", Username = "tester" };
        Assert.Equal("ERR:relation \"nope\" does not exist", pold.GetDataScalar("SELECT * FROM nope"));
    }
}
