// Stand-in for the platform's dialogs (alert, action sheet, prompt), which can't be drawn here:
// each question is printed and waits for an answer line.
using Microsoft.Maui.Controls.Internals;

namespace HusuVakti.MauiHost;

/// <summary>A dialog waiting for its answer: the printed question and its buttons.</summary>
public sealed class Soru(string metin, IReadOnlyList<string> secenekler, Action<string> cevapla)
{
    public string Metin => metin;
    public IReadOnlyList<string> Secenekler => secenekler;
    internal void Cevapla(string satir) => cevapla(satir);

    /// <summary>The button an answer names: its number (1-based) or its text; -1 for none.</summary>
    public int Secim(string satir)
    {
        satir = satir.Trim();
        if (int.TryParse(satir, out var n) && n >= 1 && n <= secenekler.Count) return n - 1;
        for (int i = 0; i < secenekler.Count; i++)
            if (string.Equals(secenekler[i], satir, StringComparison.CurrentCultureIgnoreCase)) return i;
        for (int i = 0; i < secenekler.Count; i++)
            if (satir.Length > 0 && secenekler[i].StartsWith(satir, StringComparison.CurrentCultureIgnoreCase)) return i;
        return -1;
    }
}

sealed class Dialogs(Action<string> yaz)
{
    volatile Soru? _bekleyen;
    public Soru? Bekleyen { get => _bekleyen; private set => _bekleyen = value; }

    Task<T> Sor<T>(string baslik, string? mesaj, IReadOnlyList<string> secenekler, string ipucu, Func<Soru, string, T> sonuc)
    {
        var tcs = new TaskCompletionSource<T>();
        Soru? soru = null;
        soru = new Soru($"{baslik}{(string.IsNullOrEmpty(mesaj) ? "" : " — " + mesaj)}", secenekler, satir =>
        {
            Bekleyen = null;
            tcs.TrySetResult(sonuc(soru!, satir));
        });
        yaz($"? {soru.Metin}");
        yaz($"  {ipucu}");
        Bekleyen = soru;
        return tcs.Task;
    }

    /// <summary>The button an answer names; an answer that names none is taken as the last.</summary>
    int Dugme(Soru s, string satir)
    {
        var i = s.Secim(satir);
        if (i >= 0) return i;
        yaz($"  ('{satir}' names no button: taken as '{s.Secenekler[^1]}')");
        return s.Secenekler.Count - 1;
    }

    static string Dugmeler(IEnumerable<string> d) => string.Join(" ", d.Select((s, i) => $"[{i + 1}] {s}"));

    public Task<bool> Alert(Page page, AlertArguments a)
    {
        var d = a.Accept is null ? new[] { a.Cancel } : new[] { a.Accept, a.Cancel };
        return Sor(a.Title, a.Message, d, "answer: " + Dugmeler(d), (s, satir) => a.Accept is not null && Dugme(s, satir) == 0);
    }

    public Task<string> ActionSheet(Page page, ActionSheetArguments a)
    {
        var d = new List<string>();
        if (a.Destruction is not null) d.Add(a.Destruction);
        d.AddRange(a.Buttons ?? []);
        d.Add(a.Cancel ?? "(close)");
        return Sor(a.Title ?? "", null, d, "answer: " + Dugmeler(d), (s, satir) => Dugme(s, satir) is var i && i == d.Count - 1 ? a.Cancel! : d[i]);
    }

    public Task<string> Prompt(Page page, PromptArguments a)
    {
        var d = new[] { a.Cancel };
        var ipucu = $"answer: the text{(string.IsNullOrEmpty(a.InitialValue) ? "" : $" (now '{a.InitialValue}')")}, or '{a.Cancel}'";
        return Sor(a.Title, a.Message, d, ipucu, (s, satir) => string.Equals(satir.Trim(), a.Cancel, StringComparison.CurrentCultureIgnoreCase) ? null! : satir);
    }
}
