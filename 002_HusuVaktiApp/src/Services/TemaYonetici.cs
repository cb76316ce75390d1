/*
 * Applies one of three fixed colour sets to the app resource dictionary under the Okuyucu* keys,
 * and stores the chosen theme in Preferences as an int. Baslat reapplies the saved theme at
 * start-up without raising Degisti; Uygula applies the theme, saves it and then notifies.
 */
namespace HusuVakti.App.Services;

/// <summary>Uygulama teması (Kur'an okuyucu + diyaloglar) — renkler kaynak sözlüğüne yazılır, okuyucu onlara bağlıdır.</summary>
public static class TemaYonetici
{
    private const string Anahtar = "kuran.tema";

    /// <summary>Tema değiştiğinde (sayfalar arka planını yeniden çeker).</summary>
    public static event EventHandler? Degisti;

    public static Tema Aktif
    {
        // Stored as the enum's integer value; a stored number that has no entry in Setler makes
        // the lookup in UygulaIc throw.
        get => (Tema)Preferences.Get(Anahtar, (int)Tema.Gunduz);
        private set => Preferences.Set(Anahtar, (int)value);
    }

    private sealed record TemaSeti(
        string Zemin, string KontrolZemin, string Kart, string Metin,
        string Vurgu, string VurguMetin, string Cizgi, string Muted);

    private static readonly Dictionary<Tema, TemaSeti> Setler = new()
    {
        // Varsayılan "Gündüz": sıcak krem zemin + koyu lacivert metin.
        [Tema.Gunduz] = new TemaSeti("#FAF7EC", "#F3EEDD", "#FFFFFF", "#020617", "#836837", "#FFFFFF", "#DDD3BC", "#6B5D3E"),
        [Tema.Gece] = new TemaSeti("#020617", "#0B1220", "#0B1220", "#FAF7EC", "#D3B46B", "#020617", "#1E293B", "#94A3B8"),
        [Tema.Sepia] = new TemaSeti("#F1E7D0", "#E9DCBE", "#F8F0DD", "#3D2F1F", "#795D31", "#FFFFFF", "#D8C7A0", "#6B5D41"),
    };

    public static void Baslat() => UygulaIc(Aktif);

    public static void Uygula(Tema tema)
    {
        UygulaIc(tema);
        // Saved after the resources are written and before Degisti fires, so handlers that read
        // Aktif see the new theme.
        Aktif = tema;
        Degisti?.Invoke(null, EventArgs.Empty);
    }

    private static void UygulaIc(Tema tema)
    {
        var set = Setler[tema];
        var kaynak = Application.Current?.Resources;
        // Before Application.Current exists nothing is written, but Uygula still saves the choice
        // and raises Degisti.
        if (kaynak is null)
            return;

        kaynak["OkuyucuZemin"] = Color.FromArgb(set.Zemin);
        kaynak["OkuyucuKontrolZemin"] = Color.FromArgb(set.KontrolZemin);
        kaynak["OkuyucuKart"] = Color.FromArgb(set.Kart);
        kaynak["OkuyucuMetin"] = Color.FromArgb(set.Metin);
        kaynak["OkuyucuVurgu"] = Color.FromArgb(set.Vurgu);
        kaynak["OkuyucuVurguMetin"] = Color.FromArgb(set.VurguMetin);
        kaynak["OkuyucuCizgi"] = Color.FromArgb(set.Cizgi);
        kaynak["OkuyucuMuted"] = Color.FromArgb(set.Muted);
    }
}
