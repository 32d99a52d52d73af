// Issue 7: the Flash form jobs through the host stand-in, then the rules they rest on.
using MauiHost;
using Microsoft.Maui.Graphics;
using SkiaSharp;
using Xunit;

namespace SolteDex.Tests;

/// <summary>
/// Shares the Flash fixture with StartTests, so changes made to SYS_LISTE are undone or set again
/// by the tests that make them.
/// </summary>
[Collection("Landevik")]
public class FlashTests(Flash flash)
{
    [Fact]
    public void Job1_Form_FieldsByKind_HelpToggle_Refresh()
    {
        var h = flash.Start();
        var screen = h.Execute("pick PicFlash Reception");
        string[] titles = ["Article", "Quantité", "Lieu", "Date", "Remarque", "Signature"];
        // Sorting the titles by their position on the screen must give the same list. Fields
        // therefore appear in SYS_LISTE number order: Date (40) comes before Remarque (50) even
        // though Remarque was inserted first.
        Assert.Equal(titles, titles.OrderBy(t => screen.IndexOf($"Label \"{t}\"")));
        Assert.Contains("Label \"Code ou désignation\" {Gray}", screen);
        Assert.Contains("Label \".\" {Red}", screen);
        // The kind column maps numeric to a numeric entry, date to a date picker, multi-lignes to
        // an editor and dessin to an image.
        Assert.Equal(["Entry(Numeric)", "Date", "Editor", "Image"], new[] { "Quantité", "Date", "Remarque", "Signature" }.Select(t => screen.Field(t).Split(' ')[0]));
        Assert.True(h.Label("LblGps").IsVisible);
        Assert.Contains("Bouton [Enregistrer]", screen);

        // Tapping ? hides the help text, and a restarted host with its preferences kept still
        // hides it.
        Assert.DoesNotContain("Code ou désignation", h.Execute("tap ?"));
        Assert.DoesNotContain("Code ou désignation", flash.Start(fresh: false).Screen());

        h = flash.Start("Reception");
        h.Execute("type Article xyz");
        // In the dump, a trailing * marks the current entry. After refresh the Article entry is
        // empty again and is the current one.
        Assert.Equal("Entry \"\" *", h.Execute("tap refresh.png").Field("Article"));
    }

    [Fact]
    public void Job2_EntryList_DependsFiltersAndKeepsTheId()
    {
        var h = flash.Start("Reception");
        // "m8" matches the description M8 whatever the case, so A100 and C300 are listed but B200
        // is not.
        Assert.Equal(["Écrou inox", "Rondelle"], h.Execute("type Article m8").Items());
        Assert.Equal("Entry \"Rondelle\"", h.Execute("pick Article Rondelle").Field("Article"));
        // The entry shows the title Rondelle, while the Lieu list query receives C300 through
        // {@CODE}, so the id is kept behind the shown title.
        Assert.Equal(["C300-1", "C300-2", "C300-3"], h.Execute("tap Lieu").Items());
        h.Execute("pick Lieu C300-2");
        h.Execute("tap Enregistrer");
        Assert.StartsWith("Reçu 1 x C300 en C300-2", h.Label("LblResult").Text);
    }

    [Fact]
    public void Job3_DefaultsAndChecks()
    {
        var h = flash.Start("Reception");
        Assert.Equal("Entry(Numeric) \"1\"", h.Screen().Field("Quantité"));
        h.Execute("type Quantité 5");
        // The check query runs with {NewValue} filled in. 5 gives "Quantité OK" in green, 150 is
        // above 100 and gives the ATT answer in orange, and 0 gives the ERR answer in red, empties
        // the field and keeps it current.
        Assert.Contains("Label \"Quantité OK\" {Green}", h.Execute("complete Quantité"));
        h.Execute("type Quantité 150");
        var screen = h.Execute("complete Quantité");
        Assert.Contains("Label \"ATT:Grosse quantité\" {Orange}", screen);
        Assert.Contains("Label \".\" {Orange}", screen);
        h.Execute("type Quantité 0");
        screen = h.Execute("complete Quantité");
        Assert.Contains("Label \"ERR:Quantité nulle\" {Red}", screen);
        Assert.Equal("Entry(Numeric) \"\" *", screen.Field("Quantité"));

        h = flash.Start("Inventaire");
        // Heure has no check query, so "25h" is refused by the time kind itself.
        h.Execute("type Heure 25h");
        screen = h.Execute("complete Heure");
        Assert.Contains("Label \"ERR:Date invalide\" {Red}", screen);
        Assert.Equal("Entry \"\" *", screen.Field("Heure"));
    }

    [Fact]
    public void Job4_Submit_AnswerColourSoundAndReset()
    {
        var h = flash.Start("Reception");
        h.Execute("type Article B200");
        h.Execute("complete Article");
        h.Execute("type Lieu L1");
        h.Execute("pick Date 01/02/2025");
        h.Execute("type Remarque C'est livré");
        h.Execute("tap Enregistrer");
        // Quantité is 1 from the default. The empty signature passes nullif and becomes NULL, and
        // gps is NULL because Start reset the position.
        Assert.Equal("Reçu 1 x B200 en L1 le 01/02/2025 rem C'est livré signature NULL gps NULL", h.Label("LblResult").Text);
        Assert.Equal(Colors.Green, h.Label("LblResult").TextColor);
        var screen = h.Screen();
        // After a successful submit, Article is emptied and becomes current, and Quantité is back
        // to its default. Lieu, whose last seed column is true, keeps L1, while Remarque is
        // emptied.
        Assert.Equal(["Entry \"\" *", "Entry(Numeric) \"1\"", "Entry \"L1\"", "Editor \"\""], new[] { "Article", "Quantité", "Lieu", "Remarque" }.Select(screen.Field));

        // The function refuses a quantity of 13. An ERR answer plays err.mp3, whose printed size
        // must match the packaged file, and vibrates.
        h.Execute("type Quantité 13");
        var printed = h.Printed("tap Enregistrer");
        Assert.Equal("ERR:Quantité refusée", h.Label("LblResult").Text);
        Assert.Equal(Colors.Red, h.Label("LblResult").TextColor);
        Assert.Contains($"! Son joué ({new FileInfo(Path.Combine(AppContext.BaseDirectory, "AppPackage/err.mp3")).Length} octets)", printed);
        Assert.Contains("! Vibration 500 ms", printed);
    }

    [Fact]
    public void Job5_Offline_KeepsTheCommandAndSendsItOnceTheApiAnswers()
    {
        var h = flash.Start("Inventaire");
        // With the API stopped, completing Compte, the last entry of a form with no button,
        // submits. The command is kept in pendingDatas after a '¥' separator: fields in number
        // order, NULL for empty ones and '' for the empty photo.
        flash.Server.Stop();
        try
        {
            h.Execute("type Emplacement HORS-LIGNE");
            h.Execute("complete Emplacement");
            h.Execute("complete Compte");
            Assert.Equal("Serveur non connecté.\r\nDonnées enregistrées", h.Label("LblResult").Text);
            Assert.Equal("¥EXEC Flash_Inventaire @EMP = 'HORS-LIGNE', @HEURE = NULL, @PHOTO = '', @QTE = NULL", HostPlatform.Preferences.Get("pendingDatas", ""));
        }
        finally { flash.Server.Start(); }
        string sent() => flash.Server.Sql("SELECT MESSAGE FROM PASSAGES WHERE MESSAGE LIKE '%HORS-LIGNE%'");
        // Pumps the host loop up to 30 times 500 ms so the app can replay the queued command,
        // polling PASSAGES between rounds.
        for (int i = 0; i < 30 && sent() == ""; i++) h.Loop.PumpUntil(() => false, 500);
        Assert.Equal("Inventaire HORS-LIGNE NULL photo 0 qte NULL", sent());
        // The default "x" shows that the key is still present but now empty after the replay.
        Assert.Equal("", HostPlatform.Preferences.Get("pendingDatas", "x"));
    }

    [Fact]
    public void Job6_Scan_FillsAndCompletesTheCurrentEntry()
    {
        var h = flash.Start("Reception");
        h.Execute("tap scanv.png");
        Assert.IsType<CB_QR>(h.CurrentPage);
        // The scanned value fills the current entry, Article, and completes it, so the page
        // returns to MainPage and Quantité becomes current.
        var screen = h.Execute("scan B200");
        Assert.StartsWith("=== MainPage", screen);
        Assert.Equal("Entry \"B200\"", screen.Field("Article"));
        Assert.EndsWith(" *", screen.Field("Quantité"));
    }

    [Fact]
    public void Job7_PhotoAndSignature_ReachTheProcedure()
    {
        var photo = Path.Combine(Path.GetTempPath(), "soltedex-photo.png");
        // An 8x6 PNG is encoded with SkiaSharp. The photo field shows the length of its base64
        // text, and the procedure's length(decode(photo)) must equal the file size in bytes.
        using (var bmp = new SKBitmap(8, 6)) using (var f = File.Create(photo)) bmp.Encode(f, SKEncodedImageFormat.Png, 100);
        var h = flash.Start("Inventaire");
        HostPlatform.MediaPicker.Photo = photo;
        h.Execute("type Emplacement E1");
        var screen = h.Execute("tap Photo");
        Assert.Equal($"Image (image) (result {Convert.ToBase64String(File.ReadAllBytes(photo)).Length} car.)", screen.Field("Photo"));
        Assert.EndsWith(" *", screen.Field("Compte"));
        h.Execute("complete Compte");
        Assert.Equal($"Inventaire E1 NULL photo {new FileInfo(photo).Length} qte NULL", h.Label("LblResult").Text);

        h = flash.Start("Reception");
        h.Execute("tap Signature");
        Assert.Equal("Signature", h.CurrentPage.GetType().Name);
        // Effacer must drop the first stroke. The second stroke is a horizontal line at y 100 from
        // x 20 to 340, so pixel (180, 100) lies on it and must be dark.
        h.Execute("draw 10,10 300,150");
        h.Execute("tap Effacer");
        Assert.Contains("0 points", h.Screen());
        h.Execute("draw 20,100 340,100");
        Assert.StartsWith("=== MainPage", h.Execute("tap Valider"));
        using var png = SKBitmap.Decode(Convert.FromBase64String(Result(h.CurrentPage.GetVisualTreeDescendants().OfType<Image>().Single())));
        Assert.True(png.GetPixel(180, 100).Red < 64);
        h.Execute("type Article A100");
        h.Execute("tap Enregistrer");
        // Flash_Reception reads bytes 2 to 4 of the decoded signature, which are "PNG" for a PNG
        // image.
        Assert.Contains("signature PNG", h.Label("LblResult").Text);
    }

    /// <summary>
    /// Reads the image's field named "result" by reflection. It holds the base64 text the form
    /// sends.
    /// </summary>
    static string Result(Image img) => (string)img.GetType().GetField("result")!.GetValue(img)!;

    [Fact]
    public void Job8_Gps_FromTheHostPosition()
    {
        var h = flash.Start("Reception");
        HostPlatform.Geolocation.Position = new(48.8566, 2.3522);
        h.Execute("type Article A100");
        h.Execute("tap Enregistrer");
        // The position is sent as "Latitude: …, Longitude: …" in the gps parameter.
        Assert.Contains("gps Latitude: 48.8566, Longitude: 2.3522", h.Label("LblResult").Text);
    }

    [Fact]
    public void Job9_Actions_ListsTheUsersOpenActions()
    {
        var h = flash.Start();
        var screen = h.Execute("go Actions");
        Assert.IsType<Actions>(h.CurrentPage);
        // The Actions rows whose flag is NULL or false and which belong to the user are listed.
        // The row flagged true and the other user's row are not. Order() makes the check
        // independent of list order.
        Assert.Equal(["Appeler", "Relancer client"], screen.Items().Order());
        Assert.Contains("Relancer client — Facture 42", screen);
    }

    // The rules the jobs rest on.

    [Fact]
    public void Rule_TheIdSentIsThatOfTheItemShown()
    {
        var h = flash.Start("Reception");
        h.Execute("pick Article Rondelle");
        h.Execute("tap Enregistrer");
        h.Execute("tap Enregistrer");
        // The first submit sends C300 and resets Article. The second submit must send NULL, so the
        // id does not outlive the reset.
        Assert.StartsWith("Reçu 1 x NULL", h.Label("LblResult").Text);

        h.Execute("pick Article Rondelle");
        h.Execute("type Article vis");
        h.Execute("complete Article");
        // Typing "vis" after the pick and completing must replace the kept id with B200, the item
        // now shown, so Lieu lists B200 places.
        Assert.Equal(["B200-1", "B200-2", "B200-3"], h.Execute("tap Lieu").Items());
        h.Execute("tap Enregistrer");
        Assert.StartsWith("Reçu 1 x B200", h.Label("LblResult").Text);
    }

    [Fact]
    public void Rule_NoButton_LastRowGps_SentOnTheLastEntry()
    {
        var h = flash.Start("Echo");
        HostPlatform.Geolocation.Position = new(45.75, 4.85);
        h.Execute("type Message m1");
        h.Execute("complete Message");
        // Echo has no button and GPS as its last row, so completing Message submits, with the host
        // position as the gps argument.
        Assert.StartsWith("m1 gps Latitude: 45.75, Longitude: 4.85", h.Label("LblResult").Text);
    }

    [Fact]
    public void Rule_ListSelectionCleared_KeepsTheEntry()
    {
        var h = flash.Start("Reception");
        h.Execute("pick Article Rondelle");
        // What the platform does when a filter replaces the items under a selection.
        h.CurrentPage.GetVisualTreeDescendants().OfType<CollectionView>().First().SelectedItem = null;
        Assert.Equal("Entry \"Rondelle\"", h.Screen().Field("Article"));
    }

    [Theory]
    [InlineData("ecrou", new[] { "Écrou inox" })]
    [InlineData("V*bois", new[] { "Vis à bois" })]
    [InlineData("r%e", new[] { "Écrou inox", "Rondelle" })]
    [InlineData("zzz", new string[0])]
    public void Rule_Filtering(string typed, string[] shown)
    {
        var h = flash.Start("Reception");
        Assert.Equal(shown, h.Execute("type Article " + typed).Items());
    }

    [Theory]
    [InlineData("SELECT 'abc'", "abc")]
    [InlineData("'x' || 'y'", "xy")]
    [InlineData("SELECT 'w-{@V}'", "w-B")]
    public void Rule_Defaults(string dflt, string expected)
    {
        // The default can be a full SELECT, a bare expression, or text holding {@V}, which is
        // replaced by Valeur's value: "B" gives "w-B". Completing Valeur fills Autre with it and
        // makes Autre current.
        flash.Rule(dflt);
        var h = flash.Start("Regle");
        h.Execute("type Valeur B");
        Assert.Equal($"Entry \"{expected}\" *", h.Execute("complete Valeur").Field("Autre"));
    }

    [Theory]
    [InlineData("A'1", false, "v=A'1;w=NULL")]
    [InlineData("", true, "sans paramètre")]
    public void Rule_ExecText(string value, bool noParameter, string answer)
    {
        // Rule() clears any @W default left by Rule_Defaults, so w arrives as NULL. The quote in
        // "A'1" must survive the command text. With VALEUR set to NULL, no parameter is sent and
        // the parameterless overload answers.
        flash.Rule();
        if (noParameter) flash.Server.Sql("UPDATE SYS_LISTE SET VALEUR = NULL WHERE SYS_LISTE = 'Flash_Regle'");
        try
        {
            var h = flash.Start("Regle");
            if (value != "") h.Execute("type Valeur " + value);
            h.Execute("tap Envoyer");
            Assert.Equal(answer, h.Label("LblResult").Text);
        }
        finally { flash.Server.Sql("UPDATE SYS_LISTE SET VALEUR = CASE CODIFICATION WHEN 10 THEN '@V' ELSE '@W' END WHERE SYS_LISTE = 'Flash_Regle'"); }
    }

    [Fact]
    public void Rule_PendingQueue_OneLoop_HoldsTheQueueAndTheFormUntilTheReplayEnds()
    {
        // A server of its own, the fixture's stopped: the loops of the earlier pages can't replay.
        using var api = new Landevik.Testing.LandevikServer("SQPX_FLASH_ATTENTE", Flash.Key + "=jdupont");
        // lent sleeps 1 s, records its argument in PASSAGES and answers ERR:COM:, so each replayed
        // command takes time and stays queued.
        api.Sql(Flash.Seed + "CREATE FUNCTION lent(m text) RETURNS text LANGUAGE sql AS $$ SELECT pg_sleep(1); " +
            "INSERT INTO PASSAGES VALUES (m); SELECT 'ERR:COM:encore' $$;");
        string sent() => api.Sql("SELECT string_agg(MESSAGE, ',') FROM PASSAGES");
        const string pending = "¥SELECT lent('p1')¥SELECT lent('p2')";
        flash.Server.Stop();
        try
        {
            HostPlatform.Preferences.Path = null;
            HostPlatform.Geolocation.Position = null;
            HostPlatform.Preferences.Set("Ws", api.Url + "Ð" + Flash.Key);
            HostPlatform.Preferences.Set("Flash_Procedure", "Echo");
            HostPlatform.Preferences.Set("pendingDatas", pending);
            var h = new AppHost();
            h.Execute("type Message m1");
            // The app starts replaying on its own, and the queue text stays unchanged while the
            // replay runs.
            Assert.True(h.Loop.PumpUntil(() => sent() == "p1", 5000));
            Assert.Equal(pending, HostPlatform.Preferences.Get("pendingDatas", ""));
            h.Execute("complete Message");
            Assert.True(h.Loop.PumpUntil(() => h.Label("LblResult").Text != "", 5000));
            // The answer to m1 only arrives once both p1 and p2 are recorded, so the submit waits
            // for the replay to end.
            Assert.Equal(("m1", "p1,p2"), (h.Label("LblResult").Text, sent()));
            // Both commands answered ERR:COM: and are kept, now each followed by '¥' instead of
            // preceded by it.
            Assert.Equal("SELECT lent('p1')¥SELECT lent('p2')¥", HostPlatform.Preferences.Get("pendingDatas", ""));

            h.Execute("tap logo.png");
            h.Execute("tap Valider");
            // After reconnecting from the connection page, nothing new reaches PASSAGES within 3
            // s.
            Assert.False(h.Loop.PumpUntil(() => sent() != "p1,p2", 3000));
        }
        finally { flash.Server.Start(); }
    }

    [Theory]
    [InlineData("ERR:COM:coupure", true)]
    [InlineData("ERR:refusé", false)]
    public void Rule_PendingQueue_KeepsOnlyComAndIni(string answer, bool kept)
    {
        // Flash_Echo returns its argument, so the queued command answers with the given text. An
        // ERR:COM: answer keeps the command, written with a trailing '¥', while another ERR answer
        // removes it.
        var sql = $"SELECT Flash_Echo('{answer}')";
        var h = flash.Start(pending: "¥" + sql);
        Assert.True(h.Loop.PumpUntil(() => HostPlatform.Preferences.Get("pendingDatas", "") != "¥" + sql, 5000));
        Assert.Equal(kept ? sql + "¥" : "", HostPlatform.Preferences.Get("pendingDatas", ""));
    }
}
