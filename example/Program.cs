// Exemple de la bibliothèque PridaRen : PolyData branché sur l'API Landevik, le résultat d'une
// requête écrit dans un classeur .xlsx (XlsExport) et un état écrit en PDF (PolyReport).
//   dotnet run --project example -- <url de l'API> <clé d'API> [id de l'état] [dossier de sortie]
// L'état (table POLYREPORT) et ses données (table SYS_LISTE) sont lus dans la base de l'API.
using PridaRen;
using PridaRen.Export;
using Report = PridaRen.PolyReport.PolyReport;

if (args.Length < 2)
{
    Console.Error.WriteLine("Usage : Example <url de l'API> <clé d'API> [id de l'état] [dossier de sortie]");
    return 1;
}
var pold = new PolyData(args[0], args[1], 30000);
if (string.IsNullOrEmpty(pold.Username) || pold.Username.StartsWith("ERR:"))
{
    Console.Error.WriteLine("Connexion impossible : " + pold.Username);
    return 2;
}
General.Pold = pold;
Console.WriteLine($"Connecté en tant que {pold.Username} sur {pold.GetDataScalar("SELECT DB_NAME()")}");

// Les fichiers de travail de l'état (..\temp, .\Temp) sont écrits dans le dossier de sortie.
string dir = Path.GetFullPath(args.Length > 3 ? args[3] : Path.Combine(Path.GetTempPath(), "pridaren-exemple"));
Directory.CreateDirectory(dir);
Environment.CurrentDirectory = dir;

// 1. Une requête vers un classeur Excel, avec en-têtes, bordures et largeurs de colonnes.
var dt = pold.GetDataQuery("SELECT SYS_LISTE, CODIFICATION, VALEUR, OBSERVATION FROM SYS_LISTE ORDER BY SYS_LISTE, CODIFICATION");
if (dt == null)
{
    Console.Error.WriteLine("La requête a échoué");
    return 3;
}
string xlsx = Path.Combine(dir, "exemple.xlsx");
File.Delete(xlsx);
XlsExport.InsertData(xlsx, dt, null, "Sheet1", "A1", null, true, withBorder: true, autoColumnWith: true);
Console.WriteLine($"{dt.Rows.Count} ligne(s) exportée(s) : {xlsx}");

// 2. Un état PolyReport en PDF, sur la même connexion.
string id = args.Length > 2 ? args[2] : "exemple";
var report = new Report("", @".\etat.pdf", "") { Pold = pold };
string pdf = report.Load(id, "", []);
if (pdf == "NoData")
{
    Console.Error.WriteLine($"L'état '{id}' est introuvable ou sans données");
    return 4;
}
File.Move(pdf, Path.Combine(dir, "exemple.pdf"), true);
Console.WriteLine("État : " + Path.Combine(dir, "exemple.pdf"));
return 0;
