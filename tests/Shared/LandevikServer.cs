// Test helper: a database of its own on the PostgreSQL started by stubs/LandevikApi/with-postgres.sh, served by stubs/LandevikApi.
using System.Diagnostics;
using System.Net.Http;
using System.Net.Sockets;

namespace Landevik.Testing;

public sealed class LandevikServer : IDisposable
{
    /// <summary>
    /// Found once per test process by walking up from the test binary folder to the folder that
    /// holds Enterprise.slnx. The schema scripts and the API build output are located from that
    /// folder.
    /// </summary>
    static readonly string Root = FindRoot();
    readonly string database;
    readonly string[] keyRoles;
    readonly int port;
    /// <summary>
    /// Null while the API process is stopped. Stop sets it back to null, so Start can launch the
    /// process again on the same port.
    /// </summary>
    Process? api;

    public string Url => $"http://127.0.0.1:{port}";

    /// <param name="keyRoles">"key=role" pairs: each role is created (LOGIN) and may read and write the tables.</param>
    public LandevikServer(string database, params string[] keyRoles)
    {
        // PGHOST is taken as the sign that the wrapper script has started PostgreSQL. The dropdb,
        // createdb and psql calls below get their host and port from the PGHOST and PGPORT
        // environment variables.
        if (Environment.GetEnvironmentVariable("PGHOST") is null)
            throw new InvalidOperationException("PostgreSQL is not started: bash stubs/LandevikApi/with-postgres.sh dotnet test");
        this.database = database;
        this.keyRoles = keyRoles;
        // Dropping with --force first means each construction starts from an empty database, even
        // if an earlier run left one behind or still holds sessions on it.
        Run("dropdb", "--if-exists", "--force", database);
        Run("createdb", database);
        // ON_ERROR_STOP makes psql exit non-zero at the first failing statement, so Run throws.
        // The -f files run in the order given: the compatibility script before the schema.
        Run("psql", "-X", "-q", "-v", "ON_ERROR_STOP=1", "-d", database,
            "-f", Path.Combine(Root, "stubs/LandevikApi/tsql-compat.sql"), "-f", Path.Combine(Root, "stubs/LandevikApi/schema.sql"));
        // The role is the text after the first '=' in each pair, so "k=r" gives "r". Distinct
        // creates a shared role only once. Roles belong to the whole PostgreSQL cluster and
        // outlive the dropped database, so the handler ignores a role that already exists. The
        // GRANT only covers tables that exist now, so tables created later need their own grant,
        // as Seed does for PASSAGES.
        foreach (var role in keyRoles.Select(k => k.Split('=')[1]).Distinct())
            Sql($"DO $$ BEGIN CREATE ROLE \"{role}\" LOGIN; EXCEPTION WHEN duplicate_object OR unique_violation THEN NULL; END $$;" +
                $"GRANT SELECT, INSERT, UPDATE, DELETE ON ALL TABLES IN SCHEMA public TO \"{role}\";");
        // The port is chosen once and kept across Stop and Start, so Url stays the same for an app
        // that has saved it.
        port = FreePort();
        Start();
    }

    /// <summary>A loopback port no one listens on now.</summary>
    public static int FreePort()
    {
        // Port 0 lets the operating system pick a free port. The listener is stopped before
        // returning, so the port is only known to be free at that moment; the API binds it later.
        var l = new TcpListener(System.Net.IPAddress.Loopback, 0);
        l.Start();
        int free = ((System.Net.IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return free;
    }

    /// <summary>Runs SQL as postgres in the test database; returns psql's unaligned output.</summary>
    public string Sql(string sql) => Run("psql", "-X", "-q", "-tA", "-v", "ON_ERROR_STOP=1", "-d", database, "-c", sql);

    public void Start()
    {
        // The build configuration is taken from the test output path. For example
        // ".../bin/Release/netX/" loses its trailing '/', its parent is ".../bin/Release", and the
        // name is "Release". The API stub is then loaded from the build of that same
        // configuration.
        var config = Path.GetFileName(Path.GetDirectoryName(AppContext.BaseDirectory.TrimEnd('/'))!);
        var dll = Path.Combine(Root, "stubs/LandevikApi/bin", config, "net10.0/LandevikApi.dll");
        var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        // The connection string reuses the PGHOST and PGPORT values the psql calls use. Each
        // "key=role" pair becomes a "--Keys:key=role" configuration argument.
        foreach (var a in new[] { dll, "--urls", Url, "--Db", $"Host={Environment.GetEnvironmentVariable("PGHOST")};Port={Environment.GetEnvironmentVariable("PGPORT")};Database={database}" })
            psi.ArgumentList.Add(a);
        foreach (var k in keyRoles)
            psi.ArgumentList.Add("--Keys:" + k);
        api = Process.Start(psi)!;
        // Both outputs are redirected and read asynchronously by handlers that do nothing. This
        // keeps the child's pipes drained, so it never blocks on a full buffer.
        api.OutputDataReceived += (_, _) => { };
        api.ErrorDataReceived += (_, _) => { };
        api.BeginOutputReadLine();
        api.BeginErrorReadLine();
        using var client = new HttpClient();
        // Polls /ping up to 300 times, 100 ms apart, which is about 30 s. A refused connection
        // surfaces from .Result as an AggregateException and is retried. If the process has
        // exited, polling stops early and the method throws.
        for (int i = 0; i < 300; i++)
        {
            try { if (client.GetAsync(Url + "/ping").Result.IsSuccessStatusCode) return; }
            catch (AggregateException) { }
            if (api.HasExited) break;
            Thread.Sleep(100);
        }
        throw new InvalidOperationException("LandevikApi did not start: " + dll);
    }

    public void Stop()
    {
        if (api is null) return;
        // Kill(true) ends the whole process tree, not only the dotnet host.
        api.Kill(true);
        api.WaitForExit();
        api = null;
    }

    public void Dispose() => Stop();

    static string Run(string file, params string[] args)
    {
        var psi = new ProcessStartInfo(file) { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        // Stderr is read asynchronously while stdout is read to the end, so neither pipe can fill
        // and stall the child. The stderr text becomes the message of the exception on a non-zero
        // exit.
        var err = p.StandardError.ReadToEndAsync();
        string output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        if (p.ExitCode != 0) throw new InvalidOperationException($"{file} {string.Join(' ', args)}: {err.Result}");
        return output.Trim();
    }

    static string FindRoot()
    {
        var dir = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(dir, "Enterprise.slnx"))) dir = Path.GetDirectoryName(dir)!;
        return dir;
    }
}
