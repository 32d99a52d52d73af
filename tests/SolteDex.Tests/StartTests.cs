// Issue 6: the app starts in the host stand-in (start, connexion), then the error paths.
using MauiHost;
using Microsoft.Maui.Graphics;
using Xunit;

namespace SolteDex.Tests;

/// <summary>
/// Shares the Flash fixture and its server with FlashTests.
/// </summary>
[Collection("Landevik")]
public class StartTests(Flash flash)
{
    [Fact]
    public void Start_ShowsTheServerTheUserHisProceduresAndTheLastOne()
    {
        var h = flash.Start(connected: false);
        Assert.StartsWith("Vous devez configurer votre connexion", h.Label("LblServer").Text);
        Assert.Equal(Colors.Red, h.Label("LblServer").TextColor);

        h = flash.Start("Inventaire");
        Assert.Equal("Serveur FLASH\r\nBonjour jdupont", h.Label("LblServer").Text);
        Assert.Equal(Colors.Green, h.Label("LblServer").TextColor);
        var picker = h.CurrentPage.FindByName<Picker>("PicFlash");
        // The picker lists the forms allowed to the user by name or through the ATELIER group,
        // without their "Flash_" prefix. The other user's form is left out.
        Assert.Equal(["Echo", "Inventaire", "Reception", "Regle"], picker.Items.Order());
        Assert.DoesNotContain("Autre", picker.Items);
        // The saved procedure is selected and its fields are shown.
        Assert.Equal("Inventaire", picker.SelectedItem);
        Assert.Contains("Emplacement", h.Screen());
    }

    [Fact]
    public void Connexion_TypedUrlAndKey_ConnectsSavesAndReloads()
    {
        var h = flash.Start(connected: false);
        h.Execute("tap logo.png");
        var connexion = h.CurrentPage;
        Assert.IsType<Connexion>(connexion);
        h.Execute("type entUrl " + flash.Url["http://".Length..]);
        h.Execute("type entKey " + Flash.Key);
        h.Execute("tap Valider");

        Assert.Equal("Connecté au serveur", connexion.FindByName<Label>("lbl_test").Text);
        Assert.IsType<MainPage>(h.CurrentPage);
        Assert.Equal(flash.Url + "Ð" + Flash.Key, HostPlatform.Preferences.Get("Ws", ""));
        Assert.Equal("Serveur FLASH\r\nBonjour jdupont", h.Label("LblServer").Text);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void Connexion_QrText_TypedOrScanned_FillsBothFields(bool scanned)
    {
        // The QR text is three ';'-separated parts: the marker, the URL and the key. Typed into
        // the URL field or scanned, it fills both fields.
        var h = QrText($"LANDEVIK_Mobility_API;{flash.Url};{Flash.Key}", scanned);
        Assert.IsType<Connexion>(h.CurrentPage);
        Assert.Equal(flash.Url, h.CurrentPage.FindByName<Entry>("entUrl").Text);
        Assert.Equal(Flash.Key, h.CurrentPage.FindByName<Entry>("entKey").Text);
        h.Execute("tap Valider");
        Assert.Equal("Serveur FLASH\r\nBonjour jdupont", h.Label("LblServer").Text);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void Connexion_QrTextWithoutUrlAndKey_IsNotTaken(bool scanned)
    {
        var qr = "LANDEVIK_Mobility_API;" + flash.Url;
        var h = QrText(qr, scanned);
        Assert.IsType<Connexion>(h.CurrentPage);
        // With the key part missing, typed text stays in the URL field as it is, while a scan
        // leaves the field empty.
        Assert.Equal(scanned ? "" : qr, h.CurrentPage.FindByName<Entry>("entUrl").Text ?? "");
    }

    /// <summary>The connection page, given a QR text typed in the URL field or scanned.</summary>
    AppHost QrText(string qr, bool scanned)
    {
        var h = flash.Start(connected: false);
        h.Execute("tap logo.png");
        if (scanned) { h.Execute("tap QRCode"); h.Execute("scan " + qr); }
        else h.Execute("type entUrl " + qr);
        return h;
    }

    [Fact]
    public void Start_ApiThatDoesNotAnswer_TheScreenAnswersMeanwhile()
    {
        // The listener is started but never accepts, so the app's connection gets no HTTP reply.
        // The screen must still respond until the app gives up within 8 s.
        var silent = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        silent.Start();
        try
        {
            HostPlatform.Preferences.Path = null;
            HostPlatform.Preferences.Set("Ws", $"http://{silent.LocalEndpoint}Ð{Flash.Key}");
            var h = new AppHost();
            Assert.NotEqual("Serveur API non connecté", h.Label("LblServer").Text);
            h.Execute("tap logo.png");
            Assert.IsType<Connexion>(h.CurrentPage);
            h.Execute("back");
            Assert.True(h.Loop.PumpUntil(() => h.Label("LblServer").Text == "Serveur API non connecté", 8000));
        }
        finally { silent.Stop(); }
    }

    [Fact]
    public void ErrorPaths_WrongKey_Cancel_ApiDown()
    {
        var h = flash.Start(connected: false);
        h.Execute("tap logo.png");
        var connexion = h.CurrentPage;
        h.Execute("type entUrl " + flash.Url);
        h.Execute("type entKey mauvaise-clé");
        h.Execute("tap Valider");
        Assert.StartsWith("Paramètres de connexion incorrect", connexion.FindByName<Label>("lbl_test").Text);
        Assert.Equal(Colors.Red, connexion.FindByName<Label>("lbl_test").TextColor);
        // A wrong key leaves the connection page open and reports the error in red.
        Assert.Same(connexion, h.CurrentPage);

        h.Execute("tap Annuler");
        Assert.IsType<MainPage>(h.CurrentPage);
        // Annuler returns without saving a connection.
        Assert.Equal("", HostPlatform.Preferences.Get("Ws", ""));

        HostPlatform.Preferences.Path = null;
        // Nothing listens on loopback port 1, so the failure is already shown when the host has
        // started.
        HostPlatform.Preferences.Set("Ws", "http://127.0.0.1:1Ð" + Flash.Key);
        h = new AppHost();
        Assert.Equal("Serveur API non connecté", h.Label("LblServer").Text);
        Assert.Equal(Colors.Red, h.Label("LblServer").TextColor);
    }
}
