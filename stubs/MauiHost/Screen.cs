// Stand-in for the MAUI platform host: the screen, printed as text (one numbered line per visible element).
using System.Collections;
using System.Reflection;
using System.Text;
using Microsoft.Maui.Graphics;

namespace MauiHost;

public sealed partial class AppHost
{
    readonly List<Element> lines = new();
    static readonly Dictionary<Color, string> colorNames = typeof(Colors).GetFields(BindingFlags.Public | BindingFlags.Static)
        .Where(f => f.FieldType == typeof(Color)).GroupBy(f => (Color)f.GetValue(null)!).ToDictionary(g => g.Key, g => g.First().Name);
    static readonly Dictionary<Keyboard, string> keyboardNames = typeof(Keyboard).GetProperties(BindingFlags.Public | BindingFlags.Static)
        .Where(p => p.PropertyType == typeof(Keyboard)).GroupBy(p => (Keyboard)p.GetValue(null)!).ToDictionary(g => g.Key, g => g.First().Name);

    /// <summary>The page on top as text: each visible element on a numbered line, a list's items below it.</summary>
    public string Screen()
    {
        lines.Clear();
        var sb = new StringBuilder();
        var page = CurrentPage;
        sb.AppendLine($"=== {page.GetType().Name}{(string.IsNullOrEmpty(page.Title) ? "" : " : " + page.Title)}");
        Walk(page, sb);
        return sb.ToString();
    }

    void Walk(Element e, StringBuilder sb)
    {
        if (e is VisualElement { IsVisible: false }) return;
        var text = Describe(e);
        if (text != null)
        {
            lines.Add(e);
            sb.AppendLine($"{lines.Count,3}. {text}");
        }
        if (e is CollectionView cv)
        {
            foreach (var item in Items(cv)) sb.AppendLine($"       - {Prop(item, "Title")}{(Prop(item, "Description") is { Length: > 0 } d ? " — " + d : "")}");
            return;
        }
        foreach (var c in ((IVisualTreeElement)e).GetVisualChildren().OfType<Element>()) Walk(c, sb);
    }

    static string Flat(string? s) => (s ?? "").Replace("\r\n", " | ").Replace("\n", " | ").Replace("\r", " | ");
    static string Col(Color? c) => c == null ? "" : " {" + (colorNames.TryGetValue(c, out var n) ? n : c.ToArgbHex()) + "}";
    static string Src(ImageSource? s) => s switch { FileImageSource f => f.File, null => "", _ => "(image)" };
    static string? Prop(object o, string name) => o.GetType().GetProperty(name)?.GetValue(o)?.ToString() ?? o.GetType().GetField(name)?.GetValue(o)?.ToString();
    static IEnumerable<object> Items(CollectionView cv) => cv.HeightRequest == 0 ? [] : (cv.ItemsSource as IEnumerable)?.Cast<object>() ?? [];
    static string Focus(VisualElement v) => v.IsFocused ? " *" : "";

    string? Describe(Element e) => e switch
    {
        Label l => string.IsNullOrEmpty(l.Text) ? null : $"Label \"{Flat(l.Text)}\"{Col(l.TextColor)}",
        Entry en => $"Entry{(keyboardNames.TryGetValue(en.Keyboard, out var k) && k != "Default" ? "(" + k + ")" : "")} \"{en.Text}\"" +
                    (string.IsNullOrEmpty(en.Placeholder) ? "" : $" ({en.Placeholder})") + Focus(en),
        Editor ed => $"Editor \"{Flat(ed.Text)}\"{Focus(ed)}",
        DatePicker dp => $"Date {dp.Date:dd/MM/yyyy}",
        Picker p => $"Picker [{string.Join(" | ", p.Items.Select(i => i == (string?)p.SelectedItem ? "*" + i + "*" : i))}]",
        Button b => $"Bouton [{b.Text}]{(b.IsEnabled ? "" : " (inactif)")}",
        ImageButton ib => $"Bouton [{Src(ib.Source)}]{(ib.IsEnabled ? "" : " (inactif)")}",
        Image i => $"Image {Src(i.Source)}" + (Prop(i, "result") is { Length: > 0 } r ? $" (result {r.Length} car.)" : ""),
        GraphicsView g => $"Dessin {g.Width}x{g.Height}, {(g.GetType().GetField("path", BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(g) as PathF)?.Count ?? 0} points",
        ZXing.Net.Maui.Controls.CameraBarcodeReaderView => "Caméra (scan <texte>)",
        CollectionView { HeightRequest: 0 } => null,
        CollectionView cv => $"Liste ({Items(cv).Count()})",
        Switch s => $"Interrupteur [{(s.IsToggled ? "x" : " ")}]",
        CheckBox c => $"Case [{(c.IsChecked ? "x" : " ")}]",
        _ => null,
    };
}
