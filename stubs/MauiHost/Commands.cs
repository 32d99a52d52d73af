// Stand-in for the MAUI platform host: the user's gestures, typed as commands (tap, type, complete, pick, toggle, scan, draw, go, back, wait).
using System.Globalization;
using System.Reflection;
using ZXing.Net.Maui;
using ZXing.Net.Maui.Controls;

namespace MauiHost;

public sealed partial class AppHost
{
    const string Help =
        "Commandes (cible : numéro de ligne, x:Name ou texte affiché ; entre guillemets si elle a des espaces) :\n" +
        "  tap <cible>              toucher un bouton, une image, une entrée\n" +
        "  type <cible> <texte>     saisir dans une entrée (elle prend le focus)\n" +
        "  complete [<cible>]       valider l'entrée (touche Entrée)\n" +
        "  pick <cible> <choix>     choisir dans un picker, une liste, une date (jj/mm/aaaa)\n" +
        "  toggle <cible>           basculer un interrupteur ou une case\n" +
        "  scan <texte>             la caméra ouverte lit ce code\n" +
        "  draw x,y x,y ...         tracer sur le pavé de signature\n" +
        "  go <route>               aller à une page du Shell (MainPage, Actions)\n" +
        "  back                     fermer la page du dessus\n" +
        "  wait <secondes>          laisser tourner l'application\n" +
        "  page | help | quit";

    /// <summary>Runs one command on the UI thread, lets the app work, and returns the screen.</summary>
    public string Execute(string command)
    {
        if (lines.Count == 0) Screen();
        var (verb, rest) = Split(command.Trim());
        switch (verb.ToLowerInvariant())
        {
            case "": case "page": break;
            case "help": return Help + "\n";
            case "tap": Tap(Target(rest)); break;
            case "type":
                {
                    var (t, text) = Split(rest);
                    var input = Want<InputView>(Target(t));
                    SetFocus(input, true);
                    input.Text = text;
                    break;
                }
            case "complete": Want<Entry>(rest == "" ? (Element?)focused ?? throw new ArgumentException("Aucune entrée active") : Target(rest)).SendCompleted(); break;
            case "pick": { var (t, choice) = Split(rest); Pick(Target(t), choice); break; }
            case "toggle":
                {
                    var e = Target(rest);
                    if (e is Switch s) s.IsToggled = !s.IsToggled; else Want<CheckBox>(e).IsChecked ^= true;
                    break;
                }
            case "scan":
                On<CameraBarcodeReaderView>(CurrentPage).RaiseBarcodesDetected(new BarcodeResult { Value = rest });
                break;
            case "draw": Draw(rest); break;
            case "go": GoTo(rest); break;
            case "back":
                if (Window.Navigation.ModalStack.Count > 0) _ = Window.Navigation.PopModalAsync();
                else GoTo("MainPage");
                break;
            case "wait": Loop.PumpUntil(() => false, (int)(double.Parse(rest, CultureInfo.InvariantCulture) * 1000)); break;
            default: throw new ArgumentException("Commande inconnue : " + verb + " (help)");
        }
        Loop.Drain();
        return Screen();
    }

    static (string first, string rest) Split(string s)
    {
        s = s.TrimStart();
        if (s.StartsWith('"'))
        {
            int end = s.IndexOf('"', 1);
            if (end > 0) return (s[1..end], s[(end + 1)..].Trim());
        }
        int sp = s.IndexOf(' ');
        return sp < 0 ? (s, "") : (s[..sp], Unquote(s[(sp + 1)..].Trim()));
    }

    static string Unquote(string s) => s.Length > 1 && s[0] == '"' && s[^1] == '"' ? s[1..^1] : s;

    /// <summary>A line number of the last screen, an x:Name of the page, or a text shown.</summary>
    Element Target(string t)
    {
        if (int.TryParse(t, out int n) && n >= 1 && n <= lines.Count) return lines[n - 1];
        if (CurrentPage.FindByName(t) is Element named) return named;
        return lines.FirstOrDefault(e => Texts(e).Any(x => string.Equals(x, t, StringComparison.CurrentCultureIgnoreCase)))
            ?? lines.FirstOrDefault(e => Texts(e).Any(x => x?.Contains(t, StringComparison.CurrentCultureIgnoreCase) == true))
            ?? throw new ArgumentException("Cible introuvable : " + t);
    }

    static IEnumerable<string?> Texts(Element e) => e switch
    {
        Label l => [l.Text],
        Button b => [b.Text],
        ImageButton ib => [ib.Source is FileImageSource f ? f.File : null],
        Entry en => [en.Placeholder],
        _ => [],
    };

    /// <summary>The element itself when it matches, else the first match beside it (a field's title names its input).</summary>
    static Element Near(Element e, Func<Element, bool> match, string what)
    {
        for (Element? p = e; p != null && p is not Page; p = p.Parent)
            if (match(p)) return p;
            else if (p.GetVisualTreeDescendants().OfType<Element>().FirstOrDefault(match) is Element near) return near;
        throw new ArgumentException($"Pas de {what} à cet endroit");
    }
    static T Want<T>(Element e) where T : Element => (T)Near(e, x => x is T, typeof(T).Name);

    static T On<T>(Element root) where T : Element =>
        root.GetVisualTreeDescendants().OfType<T>().FirstOrDefault() ?? throw new ArgumentException($"Pas de {typeof(T).Name} sur la page");

    static TapGestureRecognizer? TapOf(Element e) => (e as View)?.GestureRecognizers.OfType<TapGestureRecognizer>().FirstOrDefault();

    void Tap(Element e)
    {
        e = Near(e, x => x is Button or ImageButton or InputView || TapOf(x) != null, "élément à toucher");
        switch (e)
        {
            case Button b: Unfocus(); ((IButtonController)b).SendClicked(); break;
            case ImageButton ib: Unfocus(); ((IButtonController)ib).SendClicked(); break;
            case View v when TapOf(v) is { } tap:
                if (v is Entry en) SetFocus(en, true);
                SendTapped(tap, v);
                break;
            case VisualElement v: SetFocus(v, true); break;
        }
    }

    static void SendTapped(TapGestureRecognizer tap, View v) =>
        typeof(TapGestureRecognizer).GetMethod("SendTapped", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(tap, [v, null]);

    void Pick(Element e, string choice)
    {
        e = Near(e, x => x is Picker or DatePicker or CollectionView, "choix");
        switch (e)
        {
            case Picker p:
                int i = p.Items.ToList().FindIndex(x => string.Equals(x, choice, StringComparison.CurrentCultureIgnoreCase));
                p.SelectedIndex = i < 0 && int.TryParse(choice, out int n) ? n - 1 : i;
                break;
            case DatePicker dp: dp.Date = DateTime.ParseExact(choice, "dd/MM/yyyy", CultureInfo.InvariantCulture); break;
            case CollectionView cv:
                var items = (cv.ItemsSource as System.Collections.IEnumerable)?.Cast<object>().ToList() ?? [];
                var item = items.FirstOrDefault(x => string.Equals(Prop(x, "Title"), choice, StringComparison.CurrentCultureIgnoreCase))
                    ?? items.FirstOrDefault(x => Prop(x, "Title")?.Contains(choice, StringComparison.CurrentCultureIgnoreCase) == true)
                    ?? throw new ArgumentException("Choix introuvable : " + choice);
                // Already the selection: no SelectionChanged would come, so the finger taps the item's own view.
                if (Equals(item, cv.SelectedItem) && cv.ItemTemplate?.CreateContent() is View v && TapOf(v) is { } tap)
                {
                    // The view is built fresh from ItemTemplate rather than taken from the
                    // CollectionView, so its binding context is set by hand before the tap.
                    v.BindingContext = item;
                    SendTapped(tap, v);
                }
                else cv.SelectedItem = item;
                break;
        }
    }

    /// <summary>A stroke on the signature pad, laid out at the phone's width first (no layout pass here).</summary>
    void Draw(string points)
    {
        var g = On<GraphicsView>(CurrentPage);
        if (g.Width <= 0) g.Layout(new Rect(0, 0, 360, g.HeightRequest > 0 ? g.HeightRequest : 200));
        var pts = points.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(p => p.Split(','))
            .Select(a => new PointF(float.Parse(a[0], CultureInfo.InvariantCulture), float.Parse(a[1], CultureInfo.InvariantCulture))).ToArray();
        IGraphicsView view = g;
        view.StartInteraction([pts[0]]);
        foreach (var p in pts.Skip(1).SkipLast(1)) view.DragInteraction([p]);
        view.EndInteraction([pts[^1]], true);
    }
}
