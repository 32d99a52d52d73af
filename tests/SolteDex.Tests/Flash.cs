// The API replacement with the Flash rows the tests use, and the app started in the host stand-in against it.
using Landevik.Testing;
using MauiHost;
using Xunit;

namespace SolteDex.Tests;

/// <summary>
/// Test classes marked [Collection("Landevik")] share one Flash instance, meaning one API server
/// and one seeded database for the whole run. Because the assembly disables parallel tests, they
/// use it one at a time, and any database change a test makes is seen by the later ones.
/// </summary>
[CollectionDefinition("Landevik")]
public sealed class LandevikCollection : ICollectionFixture<Flash> { }

public sealed class Flash : IDisposable
{
    public const string Key = "k-jdupont";
    /// <summary>
    /// The field initializer drops and recreates SQPX_FLASH and starts the API before the
    /// constructor body seeds it.
    /// </summary>
    public readonly LandevikServer Server = new("SQPX_FLASH", Key + "=jdupont");
    public string Url => Server.Url;

    internal const string Seed = """
        CREATE TABLE PASSAGES (MESSAGE text);
        GRANT ALL ON PASSAGES TO jdupont;
        INSERT INTO TIERS (DESIGNATION, UTILISATEUR_SEQUOIA, GROUPE_UTILISATEUR) VALUES ('jdupont', true, 'ATELIER');
        INSERT INTO SYS_LISTE_ET VALUES ('Flash_Reception', 'Enregistrer', NULL, 'jdupont'), ('Flash_Inventaire', NULL, NULL, 'MAGASIN|ATELIER'),
          ('Flash_Autre', NULL, NULL, 'pmartin'), ('Flash_Regle', 'Envoyer', NULL, 'jdupont'), ('Flash_Echo', NULL, NULL, 'jdupont');
        INSERT INTO SYS_LISTE VALUES
          ('Flash_Reception', 50, 'Remarque', '@REM', NULL, NULL, NULL, 'multi-lignes', NULL, false),
          ('Flash_Reception', 10, 'Article', '@CODE', 'Code ou désignation', NULL,
            'SELECT * FROM (VALUES (''A100'', ''Écrou inox'', ''M8''), (''B200'', ''Vis à bois'', ''4x40''), (''C300'', ''Rondelle'', ''M8'')) T(ID, Title, Description)', NULL, NULL, false),
          ('Flash_Reception', 20, 'Quantité', '@QTE', 'Nombre reçu',
            'SELECT CASE WHEN ''{NewValue}'' = ''0'' THEN ''ERR:Quantité nulle'' WHEN ''{NewValue}''::numeric > 100 THEN ''ATT:Grosse quantité'' ELSE ''Quantité OK'' END', NULL, 'numeric', '1', false),
          ('Flash_Reception', 30, 'Lieu', '@LIEU', NULL, NULL, 'SELECT ''{@CODE}-'' || n AS Title FROM generate_series(1, 3) n', NULL, NULL, true),
          ('Flash_Reception', 40, 'Date', '@DATE', NULL, NULL, NULL, 'date', NULL, false),
          ('Flash_Reception', 60, 'Signature', '@SIGN', NULL, NULL, NULL, 'dessin', NULL, false),
          ('Flash_Reception', 70, 'GPS', '@GPS', NULL, NULL, NULL, NULL, NULL, false),
          ('Flash_Inventaire', 10, 'Emplacement', '@EMP', NULL, NULL, NULL, NULL, NULL, true),
          ('Flash_Inventaire', 20, 'Heure', '@HEURE', NULL, NULL, NULL, 'time', NULL, false),
          ('Flash_Inventaire', 30, 'Photo', '@PHOTO', NULL, NULL, NULL, 'photo', NULL, false),
          ('Flash_Inventaire', 40, 'Compte', '@QTE', NULL, NULL, NULL, 'numeric', NULL, false),
          ('Flash_Regle', 10, 'Valeur', '@V', NULL, NULL, NULL, NULL, NULL, false),
          ('Flash_Regle', 20, 'Autre', '@W', NULL, NULL, NULL, NULL, NULL, false),
          ('Flash_Echo', 10, 'Message', '@MSG', NULL, NULL, NULL, NULL, NULL, false), ('Flash_Echo', 20, 'GPS', '@GPS', NULL, NULL, NULL, NULL, NULL, false);
        CREATE FUNCTION Flash_Reception(code text, qte text, lieu text, date text, rem text, sign text, gps text) RETURNS text LANGUAGE sql AS $$
          SELECT CASE WHEN qte = '13' THEN 'ERR:Quantité refusée' ELSE 'Reçu ' || qte || ' x ' || coalesce(code, 'NULL') || ' en ' || coalesce(lieu, 'NULL') || ' le ' || date
            || ' rem ' || coalesce(rem, 'NULL') || ' signature ' || coalesce(convert_from(substring(decode(nullif(sign, ''), 'base64') from 2 for 3), 'UTF8'), 'NULL')
            || ' gps ' || coalesce(gps, 'NULL') END $$;
        CREATE FUNCTION Flash_Inventaire(emp text, heure text, photo text, qte text) RETURNS text LANGUAGE sql AS $$
          INSERT INTO PASSAGES VALUES ('Inventaire ' || emp || ' ' || coalesce(heure, 'NULL') || ' photo ' || coalesce(length(decode(photo, 'base64')), 0) || ' qte ' || coalesce(qte, 'NULL'))
          RETURNING MESSAGE $$;
        CREATE FUNCTION Flash_Regle(v text, w text) RETURNS text LANGUAGE sql AS $$ SELECT 'v=' || coalesce(v, 'NULL') || ';w=' || coalesce(w, 'NULL') $$;
        CREATE FUNCTION Flash_Regle() RETURNS text LANGUAGE sql AS $$ SELECT 'sans paramètre' $$;
        CREATE FUNCTION Flash_Echo(msg text, gps text DEFAULT NULL) RETURNS text LANGUAGE sql AS $$ SELECT msg || coalesce(' gps ' || gps, '') $$;
        INSERT INTO Actions VALUES (gen_random_uuid(), 'Relancer client', 'Facture 42', 'jdupont', NULL, NULL), (gen_random_uuid(), 'Appeler', 'M. Durand', 'jdupont', false, NULL),
          (gen_random_uuid(), 'Fait', 'Soldée', 'jdupont', true, NULL), (gen_random_uuid(), 'Autre', 'Pas à moi', 'pmartin', NULL, NULL);
        """;

    /// <summary>
    /// Seeding happens once per fixture, so every test reads the same rows unless it changes them.
    /// </summary>
    public Flash() => Server.Sql(Seed);

    /// <summary>The app started in the host, with a saved connection (or none) and a saved procedure.</summary>
    public AppHost Start(string? procedure = null, bool connected = true, string? pending = null, bool fresh = true)
    {
        // With fresh false, the host starts again over the preferences as they stand. Tests use
        // this to see what a restarted app remembers.
        if (!fresh) return new AppHost();
        // These host values are static and shared by all tests, so they are reset before this
        // test's own values are saved.
        HostPlatform.Preferences.Path = null;
        HostPlatform.Geolocation.Position = null;
        HostPlatform.MediaPicker.Photo = null;
        // The saved connection is the URL and the key joined by 'Ð'. The connection tests check
        // this same format after the app saves it.
        if (connected) HostPlatform.Preferences.Set("Ws", Url + "Ð" + Key);
        if (procedure != null) HostPlatform.Preferences.Set("Flash_Procedure", procedure);
        if (pending != null) HostPlatform.Preferences.Set("pendingDatas", pending);
        return new AppHost();
    }

    /// <summary>Sets the default (LIBRE_4) of Flash_Regle's @W.</summary>
    public void Rule(string? wDefault = null) =>
        Server.Sql("UPDATE SYS_LISTE SET LIBRE_4 = " + (wDefault == null ? "NULL" : "'" + wDefault.Replace("'", "''") + "'") + " WHERE VALEUR = '@W'");

    public void Dispose() => Server.Dispose();
}

/// <summary>
/// Helpers that read the host's text dump of a screen. Items keeps lines that start with seven
/// spaces and "- ", drops those 9 characters and cuts at " — ", so "       - Relancer client —
/// Facture 42" gives "Relancer client". Field finds the line ending in the title's label, skips the
/// 5-character prefix, and returns the first line after it that is not a label.
/// </summary>
static class Screens
{
    /// <summary>The items a list shows on the screen.</summary>
    public static string[] Items(this string screen) =>
        screen.Split('\n').Where(l => l.StartsWith("       - ")).Select(l => l[9..].Split(" — ")[0].TrimEnd()).ToArray();

    /// <summary>
    /// Looks the label up by name on the page currently shown, so it has to be called again after
    /// navigation.
    /// </summary>
    public static Label Label(this AppHost h, string name) => h.CurrentPage.FindByName<Label>(name);

    /// <summary>The input line shown under a field's title, without its number.</summary>
    public static string Field(this string screen, string title) =>
        screen.Split('\n').SkipWhile(l => !l.EndsWith($". Label \"{title}\"")).Skip(1).Select(l => l[5..]).First(l => !l.StartsWith("Label "));

    /// <summary>What the host prints (its "! …" lines, the screen aside) while a command runs.</summary>
    public static string Printed(this AppHost h, string command)
    {
        // Console.Out is process-wide, so capturing it depends on tests not running in parallel.
        // The finally block restores it even when the command throws.
        var (was, printed) = (Console.Out, new StringWriter());
        Console.SetOut(printed);
        try { h.Execute(command); } finally { Console.SetOut(was); }
        return printed.ToString();
    }
}
