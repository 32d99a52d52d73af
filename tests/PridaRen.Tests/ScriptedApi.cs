using System.Data;
using System.Net;
using Landevik.Testing;
using System.Text;
using System.Xml;

namespace PridaRen.Tests;

/// <summary>
/// A scripted stand-in for the web API (POST /post), for the tests that check the exact
/// SQL texts the library sends: each POST is recorded and answered with the table the script
/// returns, written as the API writes it (XML with its schema).
/// </summary>
public sealed class ScriptedApi : IDisposable
{
    readonly HttpListener listener = new();
    readonly Func<string, DataTable?> script;
    public string Url { get; }
    public List<string> Queries { get; } = [];

    public ScriptedApi(Func<string, DataTable?> script)
    {
        this.script = script;
        Url = $"http://127.0.0.1:{LandevikServer.FreePort()}";
        listener.Prefixes.Add(Url + "/");
        listener.Start();
        _ = Task.Run(Loop);
    }

    /// <summary>A one-row, one-column table, as the API answers a scalar.</summary>
    public static DataTable Scalar(object value, string column = "value")
    {
        var dt = new DataTable("Table");
        dt.Columns.Add(column, value.GetType());
        dt.Rows.Add(value);
        return dt;
    }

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
                    DataTable dt = script(query) ?? Scalar("ERR:no script for " + query, "__ERR");
                    dt.TableName = "Table";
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
