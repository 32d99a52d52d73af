// Stand-in for the MAUI platform host: the console program (settings, then the page as text and commands on stdin).
using System.Globalization;
using MauiHost;
using Microsoft.Maui.Devices.Sensors;

string prefs = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".soltedex");
for (int i = 0; i + 1 < args.Length; i += 2)
    switch (args[i])
    {
        case "--prefs": prefs = args[i + 1]; break;
        case "--gps":
            var ll = args[i + 1].Split(',');
            HostPlatform.Geolocation.Position = ll.Length == 2 ? new Location(double.Parse(ll[0], CultureInfo.InvariantCulture), double.Parse(ll[1], CultureInfo.InvariantCulture)) : null;
            break;
        case "--photo": HostPlatform.MediaPicker.Photo = args[i + 1]; break;
        default: Console.Error.WriteLine("Réglages : [--prefs <dossier>] [--gps <lat>,<lon>] [--photo <fichier image>]"); return 2;
    }
Directory.CreateDirectory(prefs);
HostPlatform.Preferences.Path = Path.Combine(prefs, "preferences.json");

var host = new AppHost();
Console.Write(host.Screen());
var input = new System.Collections.Concurrent.BlockingCollection<string?>();
new Thread(() => { string? l; while ((l = Console.ReadLine()) != null) input.Add(l); input.Add(null); }) { IsBackground = true }.Start();
while (true)
{
    Console.Write("> ");
    string? line = null;
    host.Loop.PumpUntil(() => input.TryTake(out line), int.MaxValue);
    if (line == null || line.Trim() == "quit") return 0;
    if (Console.IsInputRedirected) Console.WriteLine(line);
    try { Console.Write(host.Execute(line)); }
    catch (Exception ex) { Console.WriteLine("! " + (ex is System.Reflection.TargetInvocationException { InnerException: { } ie } ? ie : ex).Message); }
}
