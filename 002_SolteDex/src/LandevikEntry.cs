/*
 * Pairs an Entry with an optional drop-down CollectionView of Items, both set up from a DataRow.
 * VALEUR, LIBRE_1, LIBRE_2, LIBRE_3 and LIBRE_4 fill Variable, ControlValue, Sql, the keyboard
 * kind and DefaultValue. A non-empty Sql creates the list, which stays empty until the owner calls
 * LoadList. Typing filters the loaded Items against Item.Search and opens the list at 300 high.
 * Picking an item, pressing Enter or ending the text with a newline sets Text and IdEntry and
 * raises TextCompleted. Throughout, a list height of 0 is how the list is hidden.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using PridaRen;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;

namespace SolteDex
{
    class LandevikEntry
    {
        /// <summary>
        /// Delegue de l'événement
        /// </summary>
        /// <param name="landevikEntry"></param>
        public delegate void EntryFocusedEventHandler(LandevikEntry landevikEntry);
        /// <summary>
        /// Raised at the end of Entry_Completed, after any list substitution, so handlers read the
        /// final Text and IdEntry.
        /// </summary>
        public delegate void TextCompletedEventHandler(LandevikEntry landevikEntry);
        public event TextCompletedEventHandler TextCompleted;
        public event EntryFocusedEventHandler EntryFocused;
        public Entry Entry;
        public CollectionView List;
        public string KeyBoardType;
        /// <summary>
        /// Key of the picked item; Entry_TextChanged resets it to empty whenever the text changes.
        /// </summary>
        public string IdEntry = "";
        /// <summary>
        /// Full unfiltered list from LoadList, or null when the loaded table had no rows, which
        /// disables both the tap toggle and filtering.
        /// </summary>
        private List<Item> Items;
        /// <summary>
        /// True only while SelectedItem runs Entry_Completed, so the first-item substitution does
        /// not overwrite the picked item.
        /// </summary>
        private bool EntryIsListSelection = false;
        /// <summary>
        /// While set, it mutes Entry_Completed and filtering. Entry_Completed clears it after
        /// raising TextCompleted, so a handler that sets it there mutes only the text changes that
        /// handler makes itself.
        /// </summary>
        public bool StopEvt;
        public Label LblResult;
        public Label LblGreenRed;
        public DataRow Dr;
        public string Variable;
        public string Sql;
        public string ControlValue;
        public string DefaultValue;
        // Constructor
        public LandevikEntry(DataRow dr, Label lblResult, Label lblGreenRed)
        {
            Entry = new Entry
            {
                IsSpellCheckEnabled = false,
                ClearButtonVisibility = ClearButtonVisibility.WhileEditing,
                FontSize = GF.FontSizeSubTitle
            };
            LblResult = lblResult;
            LblGreenRed = lblGreenRed;
            Dr = dr;
            // Interpolation turns DBNull into an empty string, so a null LIBRE_2 leaves Sql empty
            // and no list is made.
            Variable = $"{dr["VALEUR"]}";
            Sql = $"{dr["LIBRE_2"]}";
            ControlValue = $"{dr["LIBRE_1"]}";
            DefaultValue = $"{dr["LIBRE_4"]}";
            if (Sql != "")
            {
                CreateList(false);
            }
            // Event Delegate
            Entry.Unfocused += Entry_Unfocused;
            Entry.TextChanged += Entry_TextChanged;
            Entry.Completed += Entry_Completed;
            KeyBoardType = $"{dr["LIBRE_3"]}".ToLower();
            var tapRecognizer = new TapGestureRecognizer { NumberOfTapsRequired = 1 };
            Entry.GestureRecognizers.Add(tapRecognizer);
            // A tap on the entry toggles the list: an open list closes, and a closed one shows all
            // of Items rather than the last filtered subset.
            tapRecognizer.Tapped += (s, e) =>
            {
                if (s != null)
                    if (List != null)
                        if (Items != null)
                        {
                            if (List.HeightRequest > 0)
                            {
                                List.HeightRequest = 0;
                            }
                            else
                            {
                                List.ItemsSource = Items;
                                List.HeightRequest = Items.Count > 0 ? 300 : 0;
                            }
                        }
            };
            switch (KeyBoardType)
            {
                case "numeric":
                    Entry.Keyboard = Keyboard.Numeric;
                    break;
                case "chat":
                    Entry.Keyboard = Keyboard.Chat;
                    break;
                case "telephone":
                    Entry.Keyboard = Keyboard.Telephone;
                    break;
                case "url":
                    Entry.Keyboard = Keyboard.Url;
                    break;
                case "plain":
                    Entry.Keyboard = Keyboard.Plain;
                    break;
                // Date fields get the numeric keyboard too, so they also get the comma-to-point
                // change on unfocus.
                case "date":
                    Entry.Keyboard = Keyboard.Numeric;
                    break;
                default:
                    Entry.Keyboard = Keyboard.Default;
                    break;
            }
            Entry.Focused += (sender, e) => { EntryFocused?.Invoke(this); };
        }

        private void Entry_Unfocused(object sender, FocusEventArgs e)
        {
            // Numeric fields store a decimal point; for example, "3,5" becomes "3.5" when focus
            // leaves.
            if (Entry.Keyboard == Keyboard.Numeric)
            {
                Entry.Text = Entry.Text?.Replace(",", ".");
            }
        }

        public void CreateList(bool withImage)
        {
            List = new CollectionView();
            List.ItemTemplate = new DataTemplate(() =>
            {
                var grid = new Grid { Padding = 10 };
                // Without an image the first column still exists but is zero wide, so the texts
                // always sit in column 1.
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = withImage ? 80 : 0 });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                grid.RowDefinitions.Add(new RowDefinition { Height = 1 });
                if (withImage)
                {
                    var image = new Image
                    {
                        Aspect = Aspect.AspectFill,
                        HeightRequest = 80
                    };
                    image.SetBinding(Image.SourceProperty, new Binding("Img"));
                    grid.Add(image);
                }
                VerticalStackLayout titleAndDesLayout = new VerticalStackLayout();
                grid.Add(titleAndDesLayout, 1, 0);
                Label lbl = new Label
                {
                    FontAttributes = FontAttributes.Bold,
                    FontSize = 14,
                    Margin = 4
                };
                lbl.SetBinding(Label.TextProperty, new Binding("Title"));
                titleAndDesLayout.Add(lbl);
                lbl = new Label
                {
                    FontAttributes = FontAttributes.Bold,
                    FontSize = 14,
                    Margin = 4
                };
                lbl.SetBinding(Label.TextProperty, new Binding("Description"));
                titleAndDesLayout.Add(lbl);

                Label l1 = new Label { HeightRequest = 1, BackgroundColor = Colors.LightBlue };
                grid.Add(l1, 0, 2);
                Label l2 = new Label { HeightRequest = 1, BackgroundColor = Colors.LightBlue };
                grid.Add(l2, 1, 2);
                TapGestureRecognizer tapGestureRecognizer = new TapGestureRecognizer();
                // Tapping a row's grid and a SelectionChanged both end in SelectedItem.
                tapGestureRecognizer.Tapped += (s, e) =>
                {
                    if (s is not null)
                    {
                        if (((BindableObject)s).BindingContext is Item item)
                        {
                            OnItemTapped(item);
                        }
                    }
                };
                grid.GestureRecognizers.Add(tapGestureRecognizer);
                return grid;
            });
            List.HeightRequest = 0;
            List.SelectionMode = SelectionMode.Single;
            List.SelectionChanged += Cv_SelectionChanged;
        }
        /// <summary>
        /// When the list is open and the user did not pick, the first shown item is taken; for
        /// example, typing "par" that filters to Paris and Parme, then Enter, sets the text to
        /// Paris. Setting Text runs Entry_TextChanged, which clears IdEntry and may reopen the
        /// list. That is why the ID is set after the text and the list is closed last.
        /// </summary>
        private void Entry_Completed(object sender, EventArgs e)
        {
            if (StopEvt) return;
            if (List != null)
            {
                if (!EntryIsListSelection && List.HeightRequest > 0)
                {
                    if (List.ItemsSource is List<Item> items)
                    {
                        if (items.Count > 0 && Entry != null)
                        {
                            Entry.Text = items[0].Title;
                            IdEntry = items[0].id ?? Entry.Text;
                        }
                    }
                }

                List.HeightRequest = 0;
            }


            TextCompleted?.Invoke(this);
            StopEvt = false;
        }
        public void LoadList(DataTable dtList)
        {
            if (dtList == null)
                return;
            if (List != null)
            {
                // Does nothing before CreateList has run; replacing Items also resets the shown
                // list to all loaded items.
                Items = dtList.Rows.Count > 0 ? GF.SetItems(dtList) : null;
                List.ItemsSource = Items;
            }
        }
        private void Cv_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // CurrentSelection is empty when the selection is cleared: there is no item to take.
            if (e.CurrentSelection.Count == 0) return;
            SelectedItem((Item)e.CurrentSelection[0]);
        }
        private void OnItemTapped(Item item)
        {
            SelectedItem(item);
        }
        private void SelectedItem(Item item)
        {
            // Exceptions raised here or in TextCompleted handlers are swallowed by the empty catch
            // below.
            try
            {
                if (Entry != null)
                {
                    Entry.Text = item.Title;
                    IdEntry = item.id ?? Entry.Text;
                }
                EntryIsListSelection = true;
                Entry_Completed(Entry, new EventArgs());
                EntryIsListSelection = false;
            }
            catch
            {
            }
        }

        private void Entry_TextChanged(object sender, TextChangedEventArgs e)
        {
            // A changed text is no longer the picked item: a pick or the first-item substitution
            // sets the ID again after it.
            IdEntry = "";
            if (StopEvt)
                return;
            // A text ending in a carriage return or line feed completes like Enter and is not
            // filtered.
            if (e.NewTextValue != null)
                if (e.NewTextValue.EndsWith("\r") || e.NewTextValue.EndsWith("\n"))
                {
                    Entry_Completed(Entry, new EventArgs());
                    return;
                }

            if (Items == null || StopEvt || e.NewTextValue == null)
                return;

            // Fitrage
            Regex regex = new Regex(Regex.Escape(e.NewTextValue).Replace("\\*", ".*").Replace("%", ".*"), RegexOptions.IgnoreCase);
            // At most 200 matches are shown.
            List<Item> filteredItems = Items.Where(P => regex.IsMatch(P.Search ?? "")).Take(200).ToList();
            // On vide la liste
            if (List != null)
            {
                List.ItemsSource = filteredItems;
                // No match collapses the list to 0 high.
                List.HeightRequest = filteredItems.Count > 0 ? 300 : 0;
            }
        }
    }
}
