/*
 * Runs the built Example program in a separate dotnet process against the fixture server, after
 * loading the example SQL script. It then checks the xlsx and pdf files the program writes into a
 * temporary folder. The repository root and build configuration are worked out from the test's own
 * output folder, so the example has to be built in the same configuration. Dispose removes the
 * folder and the SYS_LISTE and POLYREPORT rows the script inserted.
 */
using System.Diagnostics;
using DocumentFormat.OpenXml.Packaging;
using Xunit;

namespace PridaRen.Tests;

/// <summary>The library's example (README command 4), run as users run it, on the API replacement with example/exemple.sql loaded.</summary>
[Collection("Jobs")]
public class ExampleTests(JobsApi api) : IDisposable
{
    static readonly string Bin = AppContext.BaseDirectory;   // <root>/tests/PridaRen.Tests/bin/<config>/net10.0/
    readonly string dir = Directory.CreateTempSubdirectory("h4-ex-").FullName;
    public void Dispose() { Directory.Delete(dir, true); api.Server.Sql("DELETE FROM SYS_LISTE; DELETE FROM POLYREPORT"); }

    [Fact]
    public void Example_WritesTheQueryToXlsx_AndTheReportToPdf()
    {
        // The root is five levels above Bin. The parent of the net10.0 folder is named after the
        // configuration, which is reused to find the example's own bin folder.
        string root = Path.GetFullPath(Path.Combine(Bin, "../../../../..")), config = Path.GetFileName(Path.GetFullPath(Path.Combine(Bin, "..")));
        api.Server.Sql(File.ReadAllText(Path.Combine(root, "example/exemple.sql")));
        var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (string a in new[] { Path.Combine(root, "example/bin", config, "net10.0/Example.dll"), api.Server.Url, "k-mdurand", "exemple", dir })
            psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        // Standard error is read asynchronously while standard output is read to its end, so
        // neither pipe can fill up and block the child process.
        var err = p.StandardError.ReadToEndAsync();
        string output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();

        // The failure message carries both streams, so a failed run shows its own error output.
        Assert.True(p.ExitCode == 0, output + err.Result);
        using (var doc = SpreadsheetDocument.Open(Path.Combine(dir, "exemple.xlsx"), false))
            Assert.Equal(["A100", "Écrou M8"], new[] { "C2", "D3" }.Select(c => XlsExportTests.Text(XlsExportTests.Cell(doc, "Sheet1", c))));
        using var pdf = UglyToad.PdfPig.PdfDocument.Open(Path.Combine(dir, "exemple.pdf"));
        Assert.Equal("A100 Clé plate B200 Écrou M8", string.Join(" ", pdf.GetPages().SelectMany(pg => pg.GetWords()).Select(w => w.Text)));
    }
}
