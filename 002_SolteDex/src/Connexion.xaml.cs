/*
 * Lets the user enter, paste or scan an API URL and key, then checks them by building a new
 * PolyData and reading its Username, where an "ERR:" prefix means failure. On success the pair is
 * saved in Preferences, copied onto Pold, ConnexionEvent is raised and the modal page closes.
 * Scanned or pasted text of the form "LANDEVIK_Mobility_API;url;key" is split into the two fields.
 */
using PridaRen;
using Microsoft.Maui.ApplicationModel.Communication;

namespace SolteDex;


public partial class Connexion : ContentPage
{
    /// <summary>
    /// Each test replaces this with a new instance, even when the test fails, so after a test it is
    /// no longer the object given to the constructor.
    /// </summary>
    public PolyData Pold;

    /// <summary>
    /// Raised only after a passing test and the save, just before the page pops.
    /// </summary>
    public event EventHandler ConnexionEvent;

    public Connexion(PolyData pold)
    {
        InitializeComponent();
        Pold = pold;
        entUrl.Text = Pold.ApiUrl;
        entKey.Text = Pold.ApiKey;
    }

    private async void BtnOK_Clicked(object sender, EventArgs e)
    {
        // On a failed test the page stays open, with the error shown in lbl_test.
        if (TestConnexion(entUrl.Text, entKey.Text))
        {
            // URL and key are stored as one string joined by "Ð", so whatever reads "Ws" back must
            // split on that character.
            Preferences.Set("Ws", entUrl.Text + "Ð" + entKey.Text);
            Pold.ApiUrl = entUrl.Text;
            Pold.ApiKey = entKey.Text;

            ConnexionEvent?.Invoke(this, System.EventArgs.Empty);

            await Navigation.PopModalAsync();
        }
    }

    private bool TestConnexion(string url, string key)
    {
        if ((url == null) || (key == null)) return false;

        // A null URL or key has already returned false; an empty URL builds a PolyData without
        // arguments.
        if (url == "") Pold = new PolyData();
        else Pold = new PolyData(url, key, 240000);

        // A null Username counts as success, since "" has no "ERR:" prefix; "ERR:timeout" shows
        // the red label followed by that text.
        string trouv = Pold.Username ?? "";

        if (!trouv.StartsWith("ERR:"))
        {
            lbl_test.Text = "Connecté au serveur";
            lbl_test.TextColor = Colors.YellowGreen;
            return true;
        }

        lbl_test.Text = "Paramètres de connexion incorrect\r\n" + trouv;
        lbl_test.TextColor = Colors.Red;

        return false;
    }

    private async void BtnCancel_Clicked(object sender, EventArgs e)
    {
        await Navigation.PopModalAsync();
    }

    private void BtnQRCode_Clicked(object sender, EventArgs e)
    {
        CB_QR cb = new();
        cb.CbReadEvent += (List<string> Result) =>
        {
            foreach (var line in Result)
            {
                if (line.StartsWith("LANDEVIK_Mobility_API"))
                {
                    // The expected layout is "LANDEVIK_Mobility_API;url;key"; a line with fewer
                    // fields is not taken.
                    string[] S = line.Split(";");
                    if (S.Length < 3) continue;
                    entUrl.Text = S[1];
                    entKey.Text = S[2];
                    break;
                }
            }

            // Runs even when no line matched, testing whatever the fields already hold.
            TestConnexion(entUrl.Text, entKey.Text);
        };
        // Not awaited, so the read callback runs later, after this handler has returned.
        Navigation.PushModalAsync(cb);
    }

    private void BtnSecureKey_Clicked(object sender, EventArgs e)
    {
        string MachineID = "";
        SendEmailAsync("Demande de clé d'api", "Voici mon code machine : " + MachineID, "");
    }

    /// <summary>
    /// Failures are shown in an alert and not rethrown.
    /// </summary>
    public async Task SendEmailAsync(string subject, string body, string to)
    {
        try
        {
            var message = new EmailMessage
            {
                Subject = subject,
                Body = body,
                To = new List<string> { to }
            };
            await Email.ComposeAsync(message);
        }
        catch (FeatureNotSupportedException fbsEx)
        {
            await DisplayAlert("Erreur", "L'envoi d'email n'est pas supporté sur cet appareil.\r" + fbsEx.Message, "OK");
        }
        catch (Exception ex)
        {
            await DisplayAlert("Erreur", "Une erreur s'est produite lors de l'envoi de l'email : " + ex.Message, "OK");
        }
    }

    private void Url_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Pasting the whole QR text into the URL field splits it here; setting entUrl.Text
        // re-enters this handler with the plain URL, which no longer matches. A text without
        // the url and key fields stays as typed.
        if (entUrl.Text.StartsWith("LANDEVIK_Mobility_API"))
        {
            string[] s = entUrl.Text.Split(";");
            if (s.Length < 3) return;
            entUrl.Text = s[1];
            entKey.Text = s[2];
        }
    }

    private void Url_Unfocused(object sender, FocusEventArgs e)
    {
        if (entUrl.Text == null) return;

        if (!entUrl.Text.StartsWith("http"))
            entUrl.Text = "http://" + entUrl.Text;
    }
}
