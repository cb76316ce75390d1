// Stand-in for the platform's screen, which can't be drawn here: the shown page as text, in tree
// order, and the user's touches (tap, hold, type, toggle, pick, set) on what that text shows.
// Collection views get their items built from their templates, as a platform would realise them.
using System.Collections;
using System.Globalization;
using System.Reflection;

namespace HusuVakti.MauiHost;

sealed class Renderer
{
    // Item views built for each collection view, kept while their items stay, as a platform does.
    readonly Dictionary<ItemsView, List<(object oge, View gorunum)>> _ogeler = new();
    readonly Dictionary<Element, (ItemsView liste, object oge)> _ogeKokleri = new();
    readonly List<(Element eleman, string metin)> _satirlar = new(); // what a command can name
    readonly List<string> _cikti = new();                                // what is printed
    readonly List<Element> _gorunur = new();
    Dictionary<Element, string> _adlar = new();

    /// <summary>The page as text; also remembers what it showed, for the touch commands.</summary>
    public string Ciz(Page sayfa)
    {
        _satirlar.Clear(); _cikti.Clear(); _gorunur.Clear();
        _adlar = Adlar(sayfa);
        Yuru(sayfa);
        var baslik = string.IsNullOrWhiteSpace(sayfa.Title) ? sayfa.GetType().Name : sayfa.Title;
        return $"=== {baslik} ===\n" + string.Concat(_cikti.Select(s => s + "\n"));
    }

    void Ekle(Element e, string metin) { _satirlar.Add((e, metin)); _cikti.Add(metin); }
    string Ad(Element e) => _adlar.TryGetValue(e, out var a) ? a : e.AutomationId ?? Tarif(e) ?? e.GetType().Name;
    static string? Tarif(Element e) => e is BindableObject b && SemanticProperties.GetDescription(b) is { Length: > 0 } t ? t : null;
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    void Yuru(Element e)
    {
        if (e is VisualElement { IsVisible: false }) return;
        _gorunur.Add(e);
        switch (e)
        {
            case Label l:
                var metin = l.FormattedText is { } f ? string.Concat(f.Spans.Select(s => s.Text)) : l.Text;
                if (!string.IsNullOrWhiteSpace(metin)) Ekle(l, Tek(metin));
                return;
            case Button b: Ekle(b, $"[{(string.IsNullOrWhiteSpace(b.Text) ? Ad(b) : Tek(b.Text))}]"); return;
            case ImageButton ib: Ekle(ib, $"[{Ad(ib)}]"); return;
            case InputView g: // Entry, Editor, SearchBar
                var ph = g.Placeholder is { Length: > 0 } p ? $"({p})" : "";
                Ekle(g, $"{Ad(g)}: {(string.IsNullOrEmpty(g.Text) ? ph : Tek(g.Text))}"); return;
            case Switch s: Ekle(s, $"{Ad(s)}: {(s.IsToggled ? "on" : "off")}"); return;
            case CheckBox c: Ekle(c, $"{Ad(c)}: {(c.IsChecked ? "on" : "off")}"); return;
            case Picker pk:
                var secim = pk.SelectedIndex >= 0 && pk.SelectedIndex < pk.Items.Count ? pk.Items[pk.SelectedIndex] : $"({(string.IsNullOrEmpty(pk.Title) ? "none" : pk.Title)})";
                Ekle(pk, $"{Ad(pk)}: {secim}"); return;
            case ProgressBar pb: Ekle(pb, $"{Ad(pb)}: {pb.Progress:P0}"); return;
            case DatePicker dp: Ekle(dp, $"{Ad(dp)}: {dp.Date?.ToString("yyyy-MM-dd", Inv)}"); return;
            case TimePicker tp: Ekle(tp, $"{Ad(tp)}: {tp.Time?.ToString(@"hh\:mm", Inv)}"); return;
            case Slider sl: Ekle(sl, $"{Ad(sl)}: {sl.Value.ToString("0.##", Inv)}"); return;
            case Stepper st: Ekle(st, $"{Ad(st)}: {st.Value.ToString("0.##", Inv)}"); return;
            case ItemsView iv: Liste(iv); return;
        }
        int bas = _cikti.Count;
        foreach (var c in ((IVisualTreeElement)e).GetVisualChildren())
            if (c is Element ce) Yuru(ce);
        // A tappable view that shows no text (an icon) is named by its description.
        if (_cikti.Count == bas && e is View { GestureRecognizers.Count: > 0 } && Tarif(e) is { } t) Ekle(e, $"[{t}]");
    }

    static string Tek(string s) => s.Replace("\r", "").Replace("\n", " / ").Trim();

    void Liste(ItemsView iv)
    {
        var liste = (iv.ItemsSource as IEnumerable)?.Cast<object>().ToList() ?? [];
        var eski = _ogeler.TryGetValue(iv, out var e) ? e : [];
        var yeni = new List<(object, View)>();
        if (iv is StructuredItemsView { Header: { } h }) Parca(iv, h);
        // Unlike a platform list, which realises only the items in view, every item is built and
        // shown, however long the list.
        foreach (var oge in liste) Goster(Gorunum(iv, oge, eski, yeni));
        if (liste.Count == 0 && iv.EmptyView is { } bos) Parca(iv, bos);
        if (iv is StructuredItemsView { Footer: { } ft }) Parca(iv, ft);
        foreach (var (oge, v) in eski.Except(yeni)) { iv.RemoveLogicalChild(v); _ogeKokleri.Remove(v); }
        _ogeler[iv] = yeni;
    }

    void Parca(ItemsView iv, object parca)
    {
        if (parca is View v) { if (v.Parent is null) iv.AddLogicalChild(v); Yuru(v); }
        else if (parca.ToString() is { Length: > 0 } s) Ekle(iv, s);
    }

    View? Gorunum(ItemsView iv, object oge, List<(object oge, View gorunum)> eski, List<(object, View)> yeni)
    {
        var v = eski.FirstOrDefault(x => ReferenceEquals(x.oge, oge)).gorunum;
        if (v is null)
        {
            var sablon = iv.ItemTemplate is DataTemplateSelector sec ? sec.SelectTemplate(oge, iv) : iv.ItemTemplate;
            if (sablon?.CreateContent() is not View yv) { Ekle(iv, "- " + oge); return null; }
            v = yv;
            v.BindingContext = oge;
            iv.AddLogicalChild(v);
        }
        _ogeKokleri[v] = (iv, oge);
        yeni.Add((oge, v));
        return v;
    }

    /// <summary>One item as one line: the texts of its template joined.</summary>
    void Goster(View? v)
    {
        if (v is null) return;
        int bas = _cikti.Count;
        Yuru(v);
        if (_cikti.Count == bas) return;
        var metin = "- " + string.Join(" · ", _cikti.Skip(bas));
        _cikti.RemoveRange(bas, _cikti.Count - bas);
        Ekle(v, metin);
    }

    /// <summary>x:Name of each element: the fields that the app's XAML (or code) keeps for it.</summary>
    static Dictionary<Element, string> Adlar(Page sayfa)
    {
        var adlar = new Dictionary<Element, string>();
        var maui = typeof(Element).Assembly;
        void Tara(Element e)
        {
            for (var t = e.GetType(); t is not null && t.Assembly != maui; t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (f.GetValue(e) is Element alan && !adlar.ContainsKey(alan)) adlar[alan] = f.Name.TrimStart('_');
            foreach (var c in ((IVisualTreeElement)e).GetVisualChildren()) if (c is Element ce) Tara(ce);
        }
        Tara(sayfa);
        return adlar;
    }

    /// <summary>The shown element a command names: by x:Name, else by its text, else by its
    /// description; "name#N" takes the N-th match.</summary>
    Element? Bul(string anahtar)
    {
        int n = 1;
        if (System.Text.RegularExpressions.Regex.Match(anahtar, @"^(.+)#(\d+)$") is { Success: true } m)
            (anahtar, n) = (m.Groups[1].Value, int.Parse(m.Groups[2].Value));
        static string Duz(string s) => s.Trim().Trim('[', ']', '-', ' ');
        IEnumerable<Element> Metin(Func<string, bool> uy) => _satirlar.Where(x => uy(x.metin)).Select(x => x.eleman);
        foreach (var bulunan in new[] {
            _gorunur.Where(x => _adlar.TryGetValue(x, out var a) && a == anahtar.TrimStart('_')),
            Metin(s => string.Equals(Duz(s), anahtar, StringComparison.CurrentCultureIgnoreCase)),
            Metin(s => Duz(s).StartsWith(anahtar, StringComparison.CurrentCultureIgnoreCase)),
            Metin(s => s.Contains(anahtar, StringComparison.CurrentCultureIgnoreCase)),
            _gorunur.Where(x => string.Equals(Tarif(x), anahtar, StringComparison.CurrentCultureIgnoreCase)) })
            if (bulunan.ToList() is { Count: > 0 } l) return l.ElementAtOrDefault(n - 1);
        return null;
    }

    static readonly MethodInfo SendTapped = typeof(TapGestureRecognizer).GetMethod("SendTapped", BindingFlags.Instance | BindingFlags.NonPublic)!;

    public string? Dokun(string anahtar)
    {
        var e = Bul(anahtar);
        if (e is null) return $"(nothing called '{anahtar}' is shown)";
        // The touch goes to the named element or to its nearest ancestor below the page that
        // responds, so text inside a button clicks that button.
        for (var x = e; x is not null and not Page; x = x.Parent)
        {
            if (x is VisualElement { IsEnabled: false }) return $"('{anahtar}' is disabled)";
            switch (x)
            {
                // Only Clicked is sent, without the Pressed and Released that a platform's tap
                // sends first (see hold).
                case Button b: b.SendClicked(); return null;
                case ImageButton ib: ib.SendClicked(); return null;
                case Switch or CheckBox: return Degistir(x);
            }
            if (x is View v && v.GestureRecognizers.OfType<TapGestureRecognizer>().FirstOrDefault() is { } tap)
            {
                // The first TapGestureRecognizer fires with the view and no touch position,
                // whatever its tap count or buttons.
                SendTapped.Invoke(tap, [v, null]);
                return null;
            }
            if (_ogeKokleri.TryGetValue(x, out var k) && k.liste is SelectableItemsView sv)
                return Sec(sv, k.oge);
        }
        return $"('{anahtar}' does not respond to a tap)";
    }

    /// <summary>The button a command names, or the button it sits in.</summary>
    public IButtonController? Dugme(string anahtar)
    {
        for (var x = Bul(anahtar); x is not null and not Page; x = x.Parent) if (x is IButtonController b) return b;
        return null;
    }

    static string? Sec(SelectableItemsView sv, object oge)
    {
        if (sv.SelectionMode == SelectionMode.None) return "(the list does not select)";
        sv.SelectedItem = oge;
        return null;
    }

    public string? Yaz(string ad, string metin)
    {
        if (Bul(ad) is not InputView g) return $"(no text field '{ad}' is shown)";
        // The whole text is set in one change, so TextChanged is raised once rather than for each
        // keystroke as typing would raise it.
        g.Text = metin;
        return null;
    }

    public string? Ayarla(string ad, string deger)
    {
        var sayi = double.TryParse(deger, NumberStyles.Float, Inv, out var x);
        switch (Bul(ad))
        {
            case DatePicker d when DateTime.TryParseExact(deger, "yyyy-MM-dd", Inv, DateTimeStyles.None, out var t): d.Date = t; return null;
            case TimePicker z when TimeSpan.TryParseExact(deger, @"hh\:mm", Inv, out var s): z.Time = s; return null;
            case Slider sl when sayi: sl.Value = x; return null;
            case Stepper st when sayi: st.Value = x; return null;
            default: return $"(can't set '{ad}' to '{deger}')";
        }
    }

    public string? Degistir(string ad) => Bul(ad) is { } e ? Degistir(e) : $"(no '{ad}' is shown)";

    static string? Degistir(Element e)
    {
        // The value is flipped directly, as if the control had been tapped once.
        if (e is Switch s) s.IsToggled = !s.IsToggled;
        else if (e is CheckBox c) c.IsChecked = !c.IsChecked;
        else return "(not a switch)";
        return null;
    }

    public string? Sec(string ad, int sira)
    {
        switch (Bul(ad))
        {
            case Picker p when sira >= 0 && sira < p.Items.Count: p.SelectedIndex = sira; return null;
            case SelectableItemsView sv when _ogeler.TryGetValue(sv, out var l) && sira >= 0 && sira < l.Count:
                return Sec(sv, l[sira].oge);
            default: return $"(no choice {sira} in '{ad}')";
        }
    }
}
