// Stands in for the company web API (Landevik), replaced on PostgreSQL: runs the app's T-SQL texts as the key's role.
// Settings (command line or appsettings.json):
//   --Db "Host=<socket dir or 127.0.0.1>;Port=<port>;Database=SQPX_<name>"   base Npgsql connection string, no user
//   --Keys:<apikey>=<role>                                                    one per API key; its queries run as that role
using System.Collections.Concurrent;
using System.Data;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using Microsoft.AspNetCore.Http.Features;
using Npgsql;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);                 // no line per request
builder.Services.Configure<FormOptions>(o => o.ValueLengthLimit = 64 << 20);       // base64 photos travel inside EXEC texts
builder.WebHost.ConfigureKestrel(k => k.Limits.MaxRequestBodySize = 96 << 20);
var app = builder.Build();

string baseCs = app.Configuration["Db"] ?? throw new InvalidOperationException("missing --Db");
var roles = app.Configuration.GetSection("Keys").GetChildren()
    .ToDictionary(c => c.Key, c => c.Value ?? "", StringComparer.Ordinal);          // keys match case-sensitively
var sources = new ConcurrentDictionary<string, NpgsqlDataSource>();

app.MapGet("/ping", () => "OK");
app.MapPost("/post", async (HttpRequest req) =>
{
    var form = await req.ReadFormAsync();
    bool scalar = string.Equals(form["scalar"], "true", StringComparison.OrdinalIgnoreCase);
    string key = form["key"].ToString(), sql = form["query"].ToString();
    if (key == "" || !roles.TryGetValue(key, out var role)) return Reply(Err("ERR:Clé d'API inconnue"));
    if (sql.Trim() == "") return Reply(Err("ERR:Requête vide"));
    var ds = sources.GetOrAdd(role, r => NpgsqlDataSource.Create(
        new NpgsqlConnectionStringBuilder(baseCs) { Username = r, CommandTimeout = 60 }.ConnectionString));
    try
    {
        await using var conn = await ds.OpenConnectionAsync();
        await using var cmd = new NpgsqlCommand(Tsql.Translate(sql), conn);
        var dt = new DataTable("Table");
        if (scalar)
        {
            await using var rd = await cmd.ExecuteReaderAsync();
            if (rd.FieldCount == 0) dt.Columns.Add("Column1", typeof(string));  // no result set: a NULL cell
            else dt.Columns.Add(rd.GetName(0), rd.GetFieldType(0));
            dt.Rows.Add(rd.FieldCount > 0 && await rd.ReadAsync() ? rd.GetValue(0) : DBNull.Value);
        }
        else new NpgsqlDataAdapter(cmd).Fill(dt);
        return Reply(Tsql.SqlServerTypes(dt));
    }
    catch (PostgresException ex) { return Reply(Err(ex.MessageText.StartsWith("ERR:") ? ex.MessageText : "ERR:" + ex.MessageText)); }
    catch (Exception ex) when (ex is NpgsqlException or System.Net.Sockets.SocketException or TimeoutException)
    { return Reply(Err("ERR:COM:" + ex.Message)); }                               // the app's queue retries ERR:COM: items
    catch (Exception ex) { return Reply(Err("ERR:" + ex.Message)); }
});
app.Run();

static DataTable Err(string msg)
{
    var t = new DataTable("Table");
    t.Columns.Add("__ERR", typeof(string));
    t.Rows.Add(msg);
    return t;
}

// Always HTTP 200: the table as DataTable XML with its schema (what the client's ReadXml needs).
static IResult Reply(DataTable dt)
{
    foreach (DataColumn c in dt.Columns)
        if (c.DataType == typeof(DateTime)) c.DateTimeMode = DataSetDateTime.Unspecified;   // no time-zone shift on the device
    var sb = new StringBuilder();
    // Entitize keeps \r\n exactly; CheckCharacters=false writes control characters (GS1 \x1D) as &#x1D;, which ReadXml accepts.
    var settings = new XmlWriterSettings { OmitXmlDeclaration = true, NewLineHandling = NewLineHandling.Entitize, CheckCharacters = false };
    try { using (var w = XmlWriter.Create(sb, settings)) dt.WriteXml(w, XmlWriteMode.WriteSchema); }
    catch (Exception ex)                                                               // a type DataSet cannot write (arrays, ranges)
    { sb.Clear(); using (var w = XmlWriter.Create(sb, settings)) Err("ERR:" + ex.Message).WriteXml(w, XmlWriteMode.WriteSchema); }
    return Results.Text(sb.ToString(), "application/xml; charset=utf-8");
}

static partial class Tsql
{
    // Npgsql reads date/time as DateOnly/TimeOnly, which DataSet XML cannot carry: give the types SqlClient gives.
    public static DataTable SqlServerTypes(DataTable t)
    {
        static Type Map(Type x) => x == typeof(DateOnly) ? typeof(DateTime) : x == typeof(TimeOnly) ? typeof(TimeSpan) : x;
        if (t.Columns.Cast<DataColumn>().All(c => Map(c.DataType) == c.DataType)) return t;
        var r = new DataTable(t.TableName);
        foreach (DataColumn c in t.Columns) r.Columns.Add(c.ColumnName, Map(c.DataType));
        foreach (DataRow row in t.Rows)
            r.Rows.Add(row.ItemArray.Select(v => v switch
            { DateOnly d => d.ToDateTime(TimeOnly.MinValue), TimeOnly o => (object)o.ToTimeSpan(), _ => v }).ToArray());
        return r;
    }

    // Only what SQL cannot define: CONVERT(type, x) -> convert_type(x) and [NAME] -> NAME outside string literals,
    // and a whole EXEC[UTE] name @P = v, ... -> SELECT * FROM name("p" => v, ...). The rest runs as sent.
    public static string Translate(string sql)
    {
        sql = ConvertRx().Replace(sql, m => m.Groups[1].Success ? "convert_" + m.Groups[1].Value + "(" : m.Groups[2].Success ? m.Groups[2].Value : m.Value);
        var ex = Exec().Match(sql);
        if (!ex.Success) return sql;
        var args = SplitArgs(ex.Groups[2].Value).Select(a =>
        {
            var n = NamedArg().Match(a);
            return n.Success ? $"\"{n.Groups[1].Value.ToLowerInvariant()}\" => {n.Groups[2].Value}" : a.Trim();
        });
        return $"SELECT * FROM {ex.Groups[1].Value}({string.Join(", ", args)})";
    }

    // Splits on commas outside quotes and parentheses ('' toggles twice, so it stays right).
    static List<string> SplitArgs(string s)
    {
        var list = new List<string>();
        int depth = 0, start = 0;
        bool quoted = false;
        for (int i = 0; i < s.Length; i++)
        {
            char c = s[i];
            if (c == '\'') quoted = !quoted;
            else if (quoted) continue;
            else if (c == '(') depth++;
            else if (c == ')') depth--;
            else if (c == ',' && depth == 0) { list.Add(s[start..i]); start = i + 1; }
        }
        if (s[start..].Trim() != "") list.Add(s[start..]);
        return list;
    }

    [GeneratedRegex(@"'(?:[^']|'')*'|\bCONVERT\s*\(\s*(\w+)\s*,|\[([A-Za-z_]\w*)\]", RegexOptions.IgnoreCase)]
    private static partial Regex ConvertRx();
    [GeneratedRegex(@"^\s*EXEC(?:UTE)?\s+([\w.""]+)\s*(.*?)\s*;?\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline)]
    private static partial Regex Exec();
    [GeneratedRegex(@"^\s*@(\w+)\s*=\s*(.*?)\s*$", RegexOptions.Singleline)]
    private static partial Regex NamedArg();
}
