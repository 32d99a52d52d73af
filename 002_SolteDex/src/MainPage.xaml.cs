/*
 * Connects to a stored API and database profile, lists the "Flash" procedures the user may run,
 * and builds one input control per parameter row of the chosen procedure. Completing a field
 * validates it, reloads other fields that depend on it, and moves focus to the next row. At the
 * end of the form the controls' values are assembled into an EXEC call that is run, or queued in
 * preferences when the API is unreachable. A background loop replays that queue. The shared state
 * is dt, whose Obj column links each parameter row to its control, and CurrentDr, which tracks the
 * focused row.
 */
using Microsoft.Maui.ApplicationModel;
using System.Data;
using Microsoft.Maui.Media;
using Microsoft.Maui.Devices;
using System.Text.RegularExpressions;
using ZXing.Common;
using PridaRen;
using Microsoft.Maui.Graphics.Platform;
using Microsoft.Maui.Graphics;
using System.Linq;
using ZXing.Net.Maui;
using Plugin.Maui.Audio;
using System;
using Microsoft.Maui.Platform;

namespace SolteDex
{
    public partial class MainPage : ContentPage
    {
        const string Obj = "__object__";
        /// <summary>
        /// Preferences key for statements that could not be sent, kept as one string joined by a
        /// separator character.
        /// </summary>
        const string PDatas = "pendingDatas";

        /// <summary>
        /// Setting the current row enables the scan button only when that row's control is a
        /// LandevikEntry, so a scan always has an entry to fill; null or a DBNull cell disables it.
        /// </summary>
        public DataRow? CurrentDr
        {
            get { return currentDr; }
            set 
            {
                currentDr = value; 
                BtnScan.IsEnabled = currentDr?[Obj]?.GetType() == typeof(LandevikEntry);
            }
        }
        
        /// <summary>
        /// One row per parameter of the selected procedure, replaced by each LoadParameter and read
        /// for placeholder substitution, focus chaining and building the call.
        /// </summary>
        DataTable dt = new DataTable();
        bool ViewHelp = true;
        /// <summary>
        /// Caption of the validation button, taken from TITRE_LIBRE_1 of each non-GPS row, so the
        /// last such row wins; when empty, completing the last field sends the call with no button.
        /// </summary>
        string BtnValidText = "";
        string ApiUrl = "";
        /// <summary>
        /// True while the replay loop is sending queued statements; ValidDatas waits for it to fall
        /// before running a new call.
        /// </summary>
        bool ExecWaitDatas = false;
        /// <summary>
        /// The single replay task, created on the first ExecutePendingData call and never replaced.
        /// </summary>
        Task? PendingLoop;
        DataRow? currentDr;

        public MainPage()
        {
            InitializeComponent();
            Permission.Notifications();
        }

        /// <summary>
        /// Sizes the window from the page's requested size before loading the profile.
        /// </summary>
        void ContentPage_Loaded(object? sender, EventArgs e)
        {
            Window.Width = WidthRequest;
            Window.Height = HeightRequest;
            Window.Title = "Séquoia Mobility";
            Window.X = 50;
            Window.Y = 50;

            LoadProfile();
        }

        /// <summary>
        /// On an empty profile or an unreachable API, GF.Pold is replaced with a PolyData built
        /// without arguments and the method stops with a red message.
        /// </summary>
        async void LoadProfile()
        {
            string App = Preferences.Get("Ws", "");
            if (App == "")
            {
                LblServer.Text = "Vous devez configurer votre connexion en cliquant sur l'icône à gauche de l'écran";
                LblServer.TextColor = Colors.Red;
                GF.Pold = new PolyData();
                return;
            }

            // The stored profile holds the API URL before the separator character and a second
            // value after it; both go to PolyData.
            string[] AApp = App.Split("Ð");
            ApiUrl = AApp[0];

            if (!await ApiIsConnected())
            {
                LblServer.Text = "Serveur API non connecté";
                LblServer.TextColor = Colors.Red;
                GF.Pold = new PolyData();
                return;
            }
            GF.Pold = new PolyData(AApp[0], AApp[1]);
            // A username beginning "ERR:" marks a failed connection, and the else branch shows
            // that text.
            if ((GF.Pold.Username ?? "").StartsWith("ERR:") == false)
            {
                // For example, a database named "SQPX_DEMO" is shown as "Serveur DEMO".
                string Db = $"{GF.Pold.GetDataScalar("SELECT DB_NAME()")??""}";
                LblServer.Text = "Serveur " + Db.Replace("SQPX_", "") + "\r\nBonjour " + GF.Pold.Username;
                LblServer.TextColor = Colors.Green;
                ViewHelp = Preferences.Get("Flash_ViewHelp", true);

                // EXECUTE_PAR is a pipe-separated list; wrapping it in pipes makes only whole
                // names match, e.g. "ADM|OPS" becomes "|ADM|OPS|", which matches "%|OPS|%" but not
                // "%|OP|%". Either the SQL USER or the Groups string may match.
                DataTable? Dt = GF.Pold.GetDataQuery("SELECT SYS_LISTE_ET FROM SYS_LISTE_ET " +
                    "WHERE SYS_LISTE_ET LIKE 'Flash%' AND ('|' + EXECUTE_PAR + '|' LIKE '%|' + USER + '|%' OR '|' + EXECUTE_PAR + '|' LIKE '%|" + GF.Pold.Groups?.Replace("'", "''") + "|%') ");
                if (Dt != null)
                {
                    PicFlash.Items.Clear();
                    foreach (DataRow Dr in Dt.Rows)
                    {
                        string Flash = Dr[0] == DBNull.Value ? "" : (string)Dr[0];
                        if (Flash != "")
                        {
                            // "Flash_Stock_In" is shown as "Stock In"; LoadParameter and
                            // ValidDatas turn the spaces back into underscores and add the prefix.
                            PicFlash.Items.Add(Flash.Replace("Flash_", "").Replace("_", " "));
                        }

                    }
                }
                
                // Restores the last procedure; when this changes the selection,
                // SelectedIndexChanged rebuilds the form.
                PicFlash.SelectedItem = Preferences.Get("Flash_Procedure", "");
                // Starting the replay loop is idempotent, so reloading the profile does not start
                // a second loop.
                ExecutePendingData();
            }
            else
            {
                LblServer.Text = "Serveur non connecté\r\n" + GF.Pold.Username;
                LblServer.TextColor = Colors.Red;
            }
        }

        public Task<bool> ApiIsConnected()
        {
            return Http.ApiIsConnected(ApiUrl);
        }

        void BtnConnexion_Clicked(object sender, EventArgs e)
        {
            // The connection page gets the current PolyData, and the profile is reloaded each time
            // it raises ConnexionEvent.
            Connexion Plan = new Connexion(GF.Pold);
            Plan.ConnexionEvent += (s, e) => 
            {
                LoadProfile();
            };
            Navigation.PushModalAsync(Plan, false);
        }

        void Help_Clicked(object sender, EventArgs e)
        {
            ViewHelp = !ViewHelp;
            Preferences.Set("Flash_ViewHelp", ViewHelp);
            // The form is rebuilt because each help label reads ViewHelp only when it is created.
            LoadParameter();
        }

        void Scan_Clicked(object sender, EventArgs e)
        {
            // The first scanned line, with trailing CR/LF trimmed, fills the focused entry and
            // runs the same completion as typing before the reader closes; any exception, such as
            // an empty result list, is swallowed and leaves the reader open.
            CB_QR Cb = new CB_QR();
            Cb.CbReadEvent += (List<string> result) =>
            {
                try
                {
                    if (CurrentDr != null)
                    {
                        LandevikEntry landevikEntry = (LandevikEntry)CurrentDr[Obj];
                        landevikEntry.Entry.Text = result[0].TrimEnd('\r', '\n');
                        LandevikEntry_TextCompleted(landevikEntry);
                        _ = Navigation.PopModalAsync();
                    }
                }
                catch { }
            };
            _ = Navigation.PushModalAsync(Cb);
        }

        void PicFlash_SelectedIndexChanged(object sender, EventArgs e)
        {
            // A null selection is ignored, so the stored choice is kept.
            if (PicFlash.SelectedItem == null) { return; }
            Preferences.Set("Flash_Procedure", PicFlash.SelectedItem.ToString());
            LoadParameter();
        }

        async void LoadParameter()
        {
            if (!await ApiIsConnected())
            {
                LblResult.Text = "Serveur non connecté";
                LblResult.TextColor = Colors.Red;
                return;
            }

            // Clears the previous form and current row before the rebuild.
            Vsl.Clear();
            CurrentDr = null;

            LblResult.Text = "";
            string? P = (string?)PicFlash.SelectedItem;
            if (P == null) { return; }

            // Rows come ordered by CODIFICATION, which sets both field order and the next-field
            // chain in ValidDatas. As used here, VALEUR is the parameter name, CODIFICATION_TEXTE
            // the label, OBSERVATION the help, LIBRE_2 a list query, LIBRE_3 the input kind,
            // LIBRE_4 a photo size, and BOOL_1 keeps a value after sending.
            dt = GF.Pold.GetDataQuery("SELECT E.TITRE_LIBRE_1, E.TITRE_LIBRE_2, L.* " +
                "FROM SYS_LISTE_ET E INNER JOIN SYS_LISTE L ON E.SYS_LISTE_ET = L.SYS_LISTE " +
                "WHERE E.SYS_LISTE_ET = 'Flash_" + P.Replace(" ", "_").Replace("'", "''") + "' " +
                "ORDER BY L.CODIFICATION");
            if (dt != null)
            {
                // The column is added before the empty check so later lookups of Obj never fail;
                // @GPS rows keep DBNull in it.
                dt.Columns.Add(Obj, typeof(object));

                if (dt.Rows.Count == 0) { return; }
                // Only the first entry built gets initial focus.
                bool focus = false;

                LblGps.IsVisible = false;
                foreach (DataRow dr in dt.Rows)
                {
                    // An @GPS row gets no control and only reveals the GPS label; its position is
                    // read at send time.
                    if($"{dr["VALEUR"]}".Equals("@GPS", StringComparison.CurrentCultureIgnoreCase))
                    {
                        LblGps.IsVisible = true;
                    }
                    else
                    {

                        BtnValidText = $"{dr["TITRE_LIBRE_1"]}";
                        Grid fGrid = new Grid();
                        Vsl.Add(fGrid);
                        fGrid.Margin = new Thickness(0);
                        // LIBRE_3 chooses the control: image, photo or dessin give a
                        // LandevikImage, date a DatePicker, multi-lignes an Editor, and anything
                        // else a LandevikEntry.
                        string KeyBoardType = $"{dr["LIBRE_3"]}".ToLower();
                        // Three auto rows: title, input and marker; per-field result; help.
                        // Columns are 100 wide for the title, the rest for the input, and 24 for
                        // the marker.
                        fGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                        fGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                        fGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                        fGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = 100 });
                        fGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
                        fGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = 24 });

                        Label Lbl_Titre = new Label { Text = dr["CODIFICATION_TEXTE"].ToString(), VerticalOptions = LayoutOptions.Center };
                        fGrid.Add(Lbl_Titre);
                        Label LblMandatory = new Label { Text = ".", FontAttributes = FontAttributes.Bold, TextColor = Colors.Red };
                        fGrid.Add(LblMandatory, 2);
                        // This per-field result label is distinct from the page's LblResult, which
                        // shows the outcome of the call.
                        Label LblResult = new Label { IsVisible = false };
                        fGrid.Add(LblResult, 0, 1);
                        fGrid.SetColumnSpan(LblResult, 3);
                        Label LblHelp = new Label { Text = dr["OBSERVATION"].ToString(), TextColor = Colors.Gray, FontAttributes = FontAttributes.Italic, IsVisible = ViewHelp };
                        fGrid.Add(LblHelp, 0, 2);
                        fGrid.SetColumnSpan(LblHelp, 3);
                        if (KeyBoardType == "image" || KeyBoardType == "photo" || KeyBoardType== "dessin")
                        {
                            // Tapping opens the camera for photo and the signature page for
                            // dessin; the plain image kind has no case, so a tap does nothing.
                            LandevikImage landevikImage = new LandevikImage(dr) { Source = "activer.jpg", HeightRequest = 150 };
                            fGrid.Add(landevikImage, 1);
                            dr[Obj] = landevikImage;

                            TapGestureRecognizer tap = new TapGestureRecognizer();
                            tap.NumberOfTapsRequired = 1;
                            landevikImage.GestureRecognizers.Add(tap);
                            tap.Tapped += (object? s, TappedEventArgs e) =>
                            {
                                if (s != null)
                                {
                                    LandevikImage landevikImage = (LandevikImage)s;
                                    switch (((string)$"{landevikImage.Dr["LIBRE_3"]}").ToLower())
                                    {
                                        case "photo":
                                            TakePhoto(landevikImage);
                                            break;
                                        case "dessin":
                                            TakeSignature(landevikImage);
                                            break;
                                    }
                                }
                            };
                        }
                        else if (KeyBoardType == "date")
                        {
                            DatePicker dp = new DatePicker
                            {
                                Format = "dd/MM/yyyy",
                                Date = DateTime.Now,
                                IsVisible = true
                            };
                            // Picking a date moves focus on from this row, whose index is looked
                            // up when the event fires.
                            dp.DateSelected += (object? s, DateChangedEventArgs e) =>
                            {
                                ValidDatas(dr.Table.Rows.IndexOf(dr));
                            };
                            fGrid.Add(dp, 1);
                            dr[Obj] = dp;
                        }
                        else if (KeyBoardType == "multi-lignes")
                        {
                            // The Editor has no completion handler, so it does not advance focus;
                            // its text is read at send time.
                            Editor ed = new Editor
                            {
                                HeightRequest = 100,
                                IsVisible = true
                            };
                            fGrid.Add(ed, 1);
                            dr[Obj] = ed;
                        }
                        else
                        {
                            // A list query containing a {placeholder} is not loaded here; it loads
                            // when the field it names is completed.
                            string sql = $"{dr["LIBRE_2"]}";
                            LandevikEntry landevikEntry = new LandevikEntry(dr, LblResult, LblMandatory);
                            // StopEvt stays true while the entry is populated and its default
                            // applied, and is cleared only after.
                            landevikEntry.StopEvt = true;
                            landevikEntry.EntryFocused += (LandevikEntry landevikEntry) => { CurrentDr = landevikEntry.Dr; };
                            landevikEntry.TextCompleted += LandevikEntry_TextCompleted;

                            Grid grid = new Grid();
                            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Star });
                            ScrollView fnsv = new ScrollView()
                            {
                                Content = landevikEntry.List
                            };
                            grid.Add(landevikEntry.Entry);
                            grid.Add(fnsv,0,1);
                            fGrid.Add(grid, 1);
                            dr[Obj] = landevikEntry;
                            if (!focus)
                            {
                                landevikEntry.Entry.Focus();
                                focus = true; 
                            }

                            if (sql != "" && !sql.Contains('{'))
                            {
                                LoadList(landevikEntry);
                            }
                            // Awaiting each default in row order lets a default that names an
                            // earlier field see that field's value.
                            await SetDefaultValue(landevikEntry);
                            landevikEntry.StopEvt = false;
                        }
                        // The first row given a control becomes current unless a focus event has
                        // already set one.
                        if (CurrentDr == null) { CurrentDr = dr; }
                    }
                }


                if (BtnValidText != "")
                {
                    Button Valid = new Button { Text = BtnValidText, Margin = 20 };
                    // An index of 99999 is past any last row, so ValidDatas goes straight to
                    // sending.
                    Valid.Clicked += (s, e) => { ValidDatas(99999,true); };
                    Vsl.Add(Valid);
                }
            }
        }

        /// <summary>
        /// Normalises the entered value, checks dates, runs the field's control query, refreshes
        /// fields that depend on this one, and then moves to the next row or clears the field on
        /// error.
        /// </summary>
        async void LandevikEntry_TextCompleted(LandevikEntry landevikEntry)
        {
            Label LblResult = landevikEntry.LblResult;
            Label LblGreenRed = landevikEntry.LblGreenRed;
            LblResult.Text = "";
            DataRow dr = landevikEntry.Dr;
            Entry Entry = landevikEntry.Entry;

            // Line breaks from scanners are removed, and a value that General.IsNumeric accepts
            // has commas turned to dots, e.g. "12,5" to "12.5" when accepted.
            string value = (Entry.Text ?? "").Replace("\r", "").Replace("\n", "");
            if (General.IsNumeric(value)) { value = value.Replace(",", "."); }
            Entry.Text = value;

            bool error = false;
            if (landevikEntry.KeyBoardType == "date" || landevikEntry.KeyBoardType == "datetime" || landevikEntry.KeyBoardType == "time")
            {
                DateTime? also = General.GetValidSequoiaDate(value);
                if (also == null)
                {
                    LblResult.Text = "ERR:Date invalide";
                    error = true;
                }
                else
                {
                    DateTime DtExit = (DateTime)also;
                    // time becomes HH:mm:ss; date and datetime become dd/MM/yy, so datetime drops
                    // its time part.
                    value = DtExit.ToString(landevikEntry.KeyBoardType == "time" ? "HH:mm:ss" : "dd/MM/yy");
                    landevikEntry.Entry.Text = value;
                }
            }

            if (!error)
            {
                // When an item was picked from the entry's list, IdEntry holds its id, and that
                // id, not the shown text, is what the control query receives.
                if (landevikEntry.IdEntry != "" && landevikEntry.IdEntry != value) { value = landevikEntry.IdEntry; }

                // ControlValue is a query template: {NewValue} takes the quote-doubled value, and
                // other placeholders take other fields' values. A result starting "ERR:" rejects
                // the value, "ATT:" shows an orange warning, and anything else is green.
                string LimSql = landevikEntry.ControlValue.Replace("{NewValue}", value.Replace("'", "''"));
                if (LimSql != "")
                {
                    LimSql = SQLReplaceOtherValue(LimSql, dt);
                    LblResult.Text = $"{GF.Pold.GetDataScalar(LimSql)}";
                    if ((LblResult.Text ?? "").StartsWith("ERR:"))
                    {
                        error = true;
                    }
                    else
                    {
                        LblResult.TextColor = (LblResult.Text ?? "").StartsWith("ATT:") ? Colors.Orange : Colors.Green;
                        LblGreenRed.TextColor = LblResult.TextColor;
                    }
                }
                else
                {
                    LblResult.Text = "";
                    LblResult.TextColor = Colors.Green;
                    LblGreenRed.TextColor= Colors.Green;
                }
            }

            // Any entry whose list query or default names {Variable} of this entry is reloaded, so
            // dependent fields follow the new value.
            if (!error)
            {
                if (dt != null)
                {
                    foreach (DataRow row in dt.Rows)
                    {
                        if (row[Obj].GetType() == typeof(LandevikEntry))
                        {
                            LandevikEntry landevikEntryTest = (LandevikEntry)row[Obj];
                            if ((landevikEntryTest.Sql ?? "").Contains("{" + landevikEntry.Variable + "}"))
                            {
                                LoadList(landevikEntryTest);
                            }
                            if ((landevikEntryTest.DefaultValue ?? "").Contains("{" + landevikEntry.Variable + "}"))
                            {
                                await SetDefaultValue(landevikEntryTest);
                            }
                        }
                    }
                }
                if (dt != null) { ValidDatas(dt.Rows.IndexOf(dr)); }
            }
            else
            {
                // On error the field is emptied and refocused, so focus stays on this row.
                LblResult.TextColor = Colors.Red;
                LblGreenRed.TextColor= Colors.Red;
                Entry.Text = "";
                Entry.Focus();
            }

            // The per-field result label shows only when it has text.
            LblResult.IsVisible = LblResult.Text != "";

        }

        /// <summary>
        /// "0" and "1" are used as literal values. Otherwise placeholders are substituted and the
        /// text is passed to CompileFunction; a result still starting with IF or SELECT counts as
        /// empty. An ERR result for a default not starting with SELECT uses the default text
        /// itself, e.g. "PALETTE". Exceptions are ignored.
        /// </summary>
        async Task SetDefaultValue(LandevikEntry landevikEntry)
        {
            if ((landevikEntry.DefaultValue ?? "") != "" && await ApiIsConnected())
            {
                try
                {
                    string sDefaultValue = landevikEntry.DefaultValue ?? "";
                    if (sDefaultValue == "0" || sDefaultValue == "1")
                    {
                        landevikEntry.Entry.Text = sDefaultValue.ToString();
                        return;
                    }
                    else
                    {
                        sDefaultValue = SQLReplaceOtherValue(sDefaultValue, dt);
                        string result = (string)GF.Pold.CompileFunction(sDefaultValue, false);
                        if (result.StartsWith("IF ", StringComparison.InvariantCultureIgnoreCase) ||
                            result.StartsWith("SELECT ", StringComparison.InvariantCultureIgnoreCase))
                        { result = ""; }
                        if (result.StartsWith("ERR:") && !sDefaultValue.StartsWith("SELECT ", StringComparison.InvariantCultureIgnoreCase))
                        {
                            result = sDefaultValue;
                        }
                        if (result != null && !result.StartsWith("ERR:"))
                        {
                            landevikEntry.Entry.Text = result;
                        }
                    }
                    // Numeric entries get commas turned to dots after the default is applied.
                    if (landevikEntry.Entry.Keyboard == Keyboard.Numeric)
                    {
                        landevikEntry.Entry.Text = landevikEntry.Entry.Text.Replace(",", ".");
                    }
                }
                catch { }
            }
        }
        /// <summary>
        /// index is the row just finished. Below the last row, focus moves to the next row; with
        /// three rows, completing row 0 focuses row 1, and completing row 2 sends. The button
        /// passes 99999 so it always sends.
        /// </summary>
        async void ValidDatas(int index, bool clickBtn = false)
        {
            if (dt == null) { return; }
            if (index < dt.Rows.Count-1)
            {
                // A row without an input (@GPS) is stepped over.
                if (dt.Rows[index + 1][Obj] == DBNull.Value) { ValidDatas(index + 1, clickBtn); return; }
                CurrentDr = dt.Rows[index + 1];
                if (CurrentDr[Obj].GetType() == typeof(LandevikEntry))
                {
                    Entry ed = ((LandevikEntry)CurrentDr[Obj]).Entry;
                    ed.Focus();
                    ed.SelectionLength = 0;
                    // The cursor is placed at the end with nothing selected.
                    if (ed.Text != null) { ed.CursorPosition = ed.Text.Length; }
                }
            }
            else
            {
                // With a validation button, completing the last field does not send; only the
                // button click does.
                if (!clickBtn && BtnValidText != "") { return; }

                // Builds e.g. "EXEC Flash_Stock_In @ART = 'A1', @QTE = NULL, ", using VALEUR as
                // the parameter name and NULL for empty values; the trailing comma is trimmed
                // before running. Rows with an empty VALEUR are skipped.
                string SQL = "EXEC Flash_" + $"{PicFlash.SelectedItem}".Replace(" ", "_") + " ";
                bool focus = false;
                foreach (DataRow row in dt.Rows)
                {
                    string var = $"{row["VALEUR"]}";
                    if (var == "") { continue; }
                    if(var.Equals("@GPS", StringComparison.CurrentCultureIgnoreCase))
                    {
                        string gps = await GF.GetLocationAsync();
                        SQL += $"{row["VALEUR"]}" + " = ";
                        SQL += (gps ?? "") != "" ? "'" + gps + "'" : "NULL";
                        SQL += ", ";
                    }
                    else
                    {
                        object o = row[Obj];
                        if (o.GetType() == typeof(LandevikEntry))
                        {
                            SQL += $"{row["VALEUR"]}" + " = ";
                            LandevikEntry dr = (LandevikEntry)o;
                            string? sql = dr.IdEntry != "" ? dr.IdEntry : dr.Entry.Text;
                            SQL += (sql??"") != "" ? "'" + sql?.Replace("'", "''") + "'" : "NULL";
                            SQL += ", ";
                        }
                        else if (o.GetType() == typeof(Editor))
                        {
                            SQL += $"{row["VALEUR"]}" + " = ";
                            string txt = ((Editor)o).Text;
                            SQL += (txt ?? "") != "" ? "'" + txt.Replace("'", "''") + "'" : "NULL";
                            SQL += ", ";
                        }
                        else if (o.GetType() == typeof(LandevikImage))
                        {
                            LandevikImage img = (LandevikImage)o;
                            // Images are sent as the base64 text in result, or an empty string
                            // when no photo was taken.
                            SQL += $"{row["VALEUR"]}" + $" = '{img.result}', ";
                        }
                        else if (o.GetType() == typeof(DatePicker))
                        {
                            SQL += $"{row["VALEUR"]}" + $" = '{((DatePicker)o).Date?.ToString("dd/MM/yyyy")}', ";
                        }
                    }
                }

                if (await ApiIsConnected())
                {
                    // Waits for a replay in progress to finish before running this call.
                    while (ExecWaitDatas) { await Task.Delay(100); }
                    LblResult.Text = $"{GF.Pold.GetDataScalar(SQL.TrimEnd(' ', ','))}";
                    LblResult.TextColor = (LblResult.Text ?? "").StartsWith("ERR:") ? Colors.Red : 
                                        (LblResult.Text ?? "").StartsWith("ATT:") ? Colors.Orange : Colors.Green;
                    await Vibrate(LblResult.Text??"");
                }
                else
                {
                    // Offline, the statement is appended to the queue after a separator and sent
                    // later by the replay loop.
                    LblResult.Text = "Serveur non connecté.\r\nDonnées enregistrées";
                    LblResult.TextColor = Colors.Pink;
                    Preferences.Set(PDatas, Preferences.Get(PDatas, "") + "¥" + SQL.TrimEnd(' ', ','));
                }

                Entry? FocusEntry = null;
                // Only rows whose BOOL_1 is null or 0 are reset; the others keep their values for
                // the next entry. Date pickers are not reset.
                foreach (DataRow row in dt.Select("ISNULL(BOOL_1,0) = 0","CODIFICATION"))
                {
                    object o = row[Obj];
                    if (o.GetType() == typeof(LandevikEntry))
                    {
                        LandevikEntry landevikEntry = (LandevikEntry)o;
                        landevikEntry.StopEvt = true;
                        landevikEntry.Entry.Text = "";
                        landevikEntry.LblResult.Text = "";
                        landevikEntry.LblResult.IsVisible=false;
                        // The marker returns to red until the field is validated again.
                        landevikEntry.LblGreenRed.TextColor = Colors.Red;
                        await SetDefaultValue(landevikEntry);
                        if (!focus)
                        {
                            landevikEntry.Entry.Focus();
                            focus = true;
                            FocusEntry = landevikEntry.Entry;
                        }
                        landevikEntry.StopEvt = false;
                    }
                    else if (o.GetType() == typeof(Editor))
                    {
                        ((Editor)o).Text = "";
                    }
                    else if (o.GetType() == typeof(LandevikImage))
                    {
                        LandevikImage Img = (LandevikImage)o;
                        Img.result = "";
                        Img.Source = "activer.jpg";
                    }
                }
                if (FocusEntry != null)
                {
                    // Scrolls the first reset entry into view.
                    await sv.ScrollToAsync(FocusEntry, ScrollToPosition.MakeVisible, true);
                }
            }
            
        }

        /// <summary>
        /// Every 10 seconds, when the queue is not empty and the API answers, each queued statement
        /// is run. Only statements whose result starts with "ERR:COM:" or "ERR:INI" are kept for
        /// another try; all other results, including other errors, remove them.
        /// </summary>
        private void ExecutePendingData()
        {
            PendingLoop ??= Task.Run(async () =>
            {
                while (true)
                {
                    string SQLwait = Preferences.Get(PDatas, "");
                    if (SQLwait != "")
                    {
                        if (await ApiIsConnected())
                        {
                            ExecWaitDatas = true;
                            string lSQLwait = "";
                            string[] AlSQLwait = SQLwait.Split("¥");
                            foreach (string sql in AlSQLwait)
                            {
                                if (sql != "")
                                {
                                    string Ok = $"{GF.Pold.GetDataScalar(sql)}";
                                    if (Ok.StartsWith("ERR:COM:") || Ok.StartsWith("ERR:INI"))
                                        lSQLwait += sql + "¥";
                                }
                            }
                            // What was saved while replaying stays queued after what is to send again.
                            Preferences.Set(PDatas, lSQLwait + Preferences.Get(PDatas, "")[SQLwait.Length..]);
                            ExecWaitDatas = false;
                        }
                    }
                    await Task.Delay(10000);
                }
            });
        }

        /// <summary>
        /// Only messages starting "ERR:" play err.mp3 and vibrate for 500 ms; the player and stream
        /// are disposed when playback ends, and any exception is swallowed.
        /// </summary>
        private static async Task Vibrate(string msg)
        {
            try
            {
                if (!msg.StartsWith("ERR:")) { return; }

                IAudioManager _audioManager = AudioManager.Current;
                Stream streamSon = await FileSystem.OpenAppPackageFileAsync("err.mp3");
                IAudioPlayer player = _audioManager.CreatePlayer(streamSon);
                player.PlaybackEnded += (s, e) => { player.Dispose(); streamSon.Dispose(); };
                player.Play();

                if (await Permissions.CheckStatusAsync<Permissions.Vibrate>() != PermissionStatus.Granted)
                {
                    await Permissions.RequestAsync<Permissions.Vibrate>();
                }

                if (Vibration.Default.IsSupported)
                {
                    Vibration.Default.Vibrate(TimeSpan.FromMilliseconds(500));
                }
            }
            catch { }
        }

        /// <summary>
        /// When LIBRE_4 parses as a number, the photo is downsized so its larger side is at most
        /// that many pixels and re-encoded as JPEG at quality 0.5, and the original stream is
        /// disposed. The bytes are stored in result as base64 for sending, the stream is rewound
        /// for display, and focus then moves to the next row.
        /// </summary>
        private async void TakePhoto(LandevikImage img)
        {
            try
            {
                Stream? stream = null;
                Permission.Camera();
                FileResult? photo = await MediaPicker.Default.CapturePhotoAsync();
                // Cancelling the camera returns null and leaves the image unchanged.
                if (photo == null) { return; }

                stream = await photo.OpenReadAsync();

                string Lib4 = $"{img.Dr["LIBRE_4"]}";
                if (Lib4 != "")
                {
                    Microsoft.Maui.Graphics.IImage image = PlatformImage.FromStream(stream);
                    if (float.TryParse(Lib4, out float max))
                    {
                        using (Stream photoStream = stream)
                            stream = image.Downsize(max).AsStream(ImageFormat.Jpeg, 0.5f);
                    }
                }

                if (stream != null)
                {
                    stream.Position = 0;
                    img.result = Convert.ToBase64String(General.GetBytesFromStream(stream));
                    stream.Position = 0;
                    img.Source = ImageSource.FromStream(() => (stream));
                }
                else { img.result = ""; }
                if (dt != null) { ValidDatas(dt.Rows.IndexOf(img.Dr)); }
            }
            catch (Exception ex)
            {
                // Any failure, including a camera permission refusal, is shown in an alert.
                await DisplayAlert("Séquoia Mobility", ex.Message, "OK");
            }
        }

        private void TakeSignature(LandevikImage img)
        {
            // The signature page receives the image control; focus is not advanced here.
            Signature SignaturePage = new Signature(img);
            _ = Navigation.PushModalAsync(SignaturePage);
        }

        private void LoadList(LandevikEntry entry)
        {
            // Placeholders are filled from other fields before the query runs; a null result
            // leaves the current list unchanged.
            DataTable? dtList = GF.Pold.GetDataQuery(SQLReplaceOtherValue(entry.Sql, dt));
            if (dtList != null)
            {
                entry.LoadList(dtList);
            }
        }

        public static string SQLReplaceOtherValue(string sql, DataTable? dt)
        {
            if (dt == null) { return sql; }
            foreach (Match m in rg_SQL().Matches(sql))
            {
                DataRow[] drs = dt.Select("VALEUR = '" + m.Value.Replace("{", "").Replace("}", "") + "'");
                if (drs.Length > 0)
                {
                    if (drs[0][Obj].GetType() == typeof(LandevikEntry))
                    {
                        LandevikEntry landevikEntry = (LandevikEntry)drs[0][Obj];
                        string value = landevikEntry.IdEntry != "" ? landevikEntry.IdEntry : landevikEntry.Entry.Text ?? "";
                        sql = sql.Replace(m.Value, value.Replace("'", "''"));
                    }
                }
            }
            return sql;
        }

        /// <summary>
        /// Matches a brace, any run of non-closing-brace characters, and a closing brace, so
        /// "{A}{B}" yields two matches.
        /// </summary>
        [GeneratedRegex("\\{[^}]*\\}")]
        private static partial Regex rg_SQL();

        void BtnRefresh_Clicked(object sender, EventArgs e)
        {
            // Rebuilds the form for the current selection, discarding entered values.
            LoadParameter();
        }
    }
}
