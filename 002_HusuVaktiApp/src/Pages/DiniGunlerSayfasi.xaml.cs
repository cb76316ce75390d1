/*
 * Code-behind for the religious days page. Each time the page appears it reads the bundled JSON
 * list, parses it, and rebuilds the next-day card and this year's rows. After that it refreshes
 * both date converters. The constructor sets the picker ranges and fills both converters from the
 * injected clock's today. While it does this, the `_kuruluyor` flag keeps the change handlers from
 * converting too early.
 */
using HusuVakti.Core.Abstractions;
using HusuVakti.Core.DiniGunler;
using HusuVakti.Core.Vakitler;
using HusuVakti.App.Services;

namespace HusuVakti.App.Pages;

public partial class DiniGunlerSayfasi : ContentPage
{
    /// <summary>
    /// Turkish culture, used for month and weekday names in formatted dates and for the day numbers
    /// in the picker.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Tr = new("tr-TR");

    private readonly IClock _clock;
    /// <summary>
    /// True only while the constructor runs. Setting SelectedIndex and Text there raises the change
    /// handlers, so MiladiGoster returns early until the flag is cleared at the end.
    /// </summary>
    private bool _kuruluyor = true;

    public DiniGunlerSayfasi(IClock clock)
    {
        InitializeComponent();
        _clock = clock;

        var bugun = Bugun();

        MiladiSecici.MinimumDate = new DateTime(1900, 5, 1);
        MiladiSecici.MaximumDate = new DateTime(2077, 11, 15);
        MiladiSecici.Date = bugun.ToDateTime(TimeOnly.MinValue);

        // The picker offers days 1 to 30. Index i means day i+1, which is how MiladiGoster reads
        // it back.
        HicriGunSecici.ItemsSource = Enumerable.Range(1, 30).Select(g => g.ToString(Tr)).ToList();
        HicriAySecici.ItemsSource = HicriTakvim.AyAdlari.ToList();

        // If today converts to day 5 of month 9, the picker indexes become 4 and 8. If Cevir
        // returns null, nothing is selected and MiladiGoster will ask the user to pick.
        var hicri = HicriTakvim.Cevir(bugun);
        if (hicri is not null)
        {
            HicriGunSecici.SelectedIndex = hicri.Gun - 1;
            HicriAySecici.SelectedIndex = hicri.AyNo - 1;
            // The year is written with invariant culture so that the NumberStyles.None parse in
            // MiladiGoster accepts it.
            HicriYilKutusu.Text = hicri.Yil.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        _kuruluyor = false;
    }

    /// <summary>
    /// Every "today" on the page (past dimming, year heading, default conversion) comes from the
    /// date part of the injected clock's local time.
    /// </summary>
    private DateOnly Bugun() => DateOnly.FromDateTime(_clock.LocalNow.DateTime);

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // The list must load first; the two converter results are refreshed after it.
        await ListeyiYukleAsync();
        HicriGoster();
        MiladiGoster();
    }

    /// <summary>
    /// Only I/O and access errors are caught. After a read failure json stays null and is still
    /// passed to Oku. Ciz runs in every case.
    /// </summary>
    private async Task ListeyiYukleAsync()
    {
        string? json = null;
        string? hata = null;
        try
        {
            using var akis = await FileSystem.OpenAppPackageFileAsync("dini-gunler.json");
            using var okuyucu = new StreamReader(akis);
            json = await okuyucu.ReadToEndAsync();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Gunluk.Hata("dini-gunler", ex, "liste dosyası okunamadı");
            hata = "Dini günler listesi okunamadı.";
        }

        var okunan = DiniGunListesi.Oku(json);
        // A parse error is logged only when no read error was recorded, so one failure gives one
        // log entry and one message.
        if (okunan.Hata is not null && hata is null)
        {
            Gunluk.Hata("dini-gunler", new InvalidDataException(okunan.Hata), "liste bozuk");
            hata = "Dini günler listesi okunamadı.";
        }

        Ciz(okunan.Liste, hata);
    }

    private void Ciz(DiniGunListesi liste, string? hata)
    {
        // The indexer casts to Color, so a missing or non-colour resource key throws here.
        var kaynaklar = Application.Current!.Resources;
        var kart = (Color)kaynaklar["BrandNavyCard"];
        var cerceve = (Color)kaynaklar["BrandBorder"];
        var altin = (Color)kaynaklar["BrandGoldLight"];
        var krem = (Color)kaynaklar["BrandCream"];
        var altinKoyu = (Color)kaynaklar["BrandGoldDark"];

        var bugun = Bugun();

        // ---- Sıradaki ----
        var siradaki = liste.Siradaki(_clock);
        if (siradaki is null)
        {
            SiradakiAd.Text = "Liste henüz yayımlanmadı";
            SiradakiTarih.Text = "";
            SiradakiKalan.Text = "";
        }
        else
        {
            SiradakiAd.Text = siradaki.Gun.GosterimAdi;
            SiradakiTarih.Text = siradaki.Gun.Miladi.ToString("d MMMM yyyy dddd", Tr)
                                 + " · " + siradaki.Gun.GosterimHicri;
            // The Bugun flag overrides the day count. The screen-reader description repeats the
            // same fact in sentence form.
            SiradakiKalan.Text = siradaki.Bugun ? "Bugün" : $"{siradaki.KalanGun} gün kaldı";
            SemanticProperties.SetDescription(
                SiradakiKalan,
                siradaki.Bugun ? $"{siradaki.Gun.GosterimAdi} bugün"
                               : $"{siradaki.Gun.GosterimAdi} için {siradaki.KalanGun} gün kaldı");
        }

        var yil = bugun.Year;
        YilBaslik.Text = $"{yil} DİNİ GÜNLERİ";

        // Clearing first keeps repeated appearances from stacking duplicate rows.
        Liste.Children.Clear();

        // A read or parse failure takes precedence over the missing-year notice. Otherwise the
        // info label is hidden.
        if (hata is not null)
        {
            Bilgi.Text = hata;
            Bilgi.IsVisible = true;
        }
        else if (!liste.YilVarMi(yil))
        {
            Bilgi.Text = $"{yil} yılı listesi Diyanet tarafından henüz yayımlanmadı.";
            Bilgi.IsVisible = true;
        }
        else
        {
            Bilgi.IsVisible = false;
        }

        foreach (var gun in liste.YilinGunleri(yil))
        {
            // The comparison is strict. With today on 10 March, a row for 9 March is dimmed to
            // 0.72 opacity and a row for 10 March is not.
            var gecti = gun.Miladi < bugun;
            // The row matching the next day, compared with ==, gets the dark gold border.
            var siradakiMi = siradaki is not null && gun == siradaki.Gun;

            var satir = new Border
            {
                BackgroundColor = kart,
                Stroke = siradakiMi ? altinKoyu : cerceve,
                StrokeThickness = 1,
                StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 12 },
                Padding = new Thickness(14, 10),
                MinimumHeightRequest = 48,
                Opacity = gecti ? 0.72 : 1.0
            };
            var icerik = new VerticalStackLayout { Spacing = 2 };

            icerik.Children.Add(new Label
            {
                Text = gun.GosterimAdi,
                TextColor = altin,
                FontSize = 16,
                FontAttributes = FontAttributes.Bold
            });

            icerik.Children.Add(new Label
            {
                Text = $"{gun.Miladi.ToString("d MMMM yyyy", Tr)} {gun.GosterimHaftaGunu} · {gun.GosterimHicri}",
                TextColor = krem,
                FontSize = 14
            });

            satir.Content = icerik;
            SemanticProperties.SetDescription(
                satir,
                $"{gun.GosterimAdi}, {gun.Miladi.ToString("d MMMM yyyy", Tr)} {gun.GosterimHaftaGunu}" +
                (gecti ? ", geçti" : ""));
            Liste.Children.Add(satir);
        }
    }

    private void MiladiSecici_DateSelected(object? sender, DateChangedEventArgs e) => HicriGoster();

    private void HicriGoster()
    {
        // If the picker has no date, the clock's current local time is used instead.
        var hicri = HicriTakvim.Cevir(DateOnly.FromDateTime(
            MiladiSecici.Date ?? _clock.LocalNow.DateTime));

        HicriSonuc.Text = hicri is null ? "Bu tarih takvim aralığı dışında." : hicri.Metin;
        SemanticProperties.SetDescription(HicriSonuc, HicriSonuc.Text);
    }

    private void HicriSecim_Changed(object? sender, EventArgs e) => MiladiGoster();

    private void HicriYil_TextChanged(object? sender, TextChangedEventArgs e) => MiladiGoster();

    private void MiladiGoster()
    {
        if (_kuruluyor) return;

        // NumberStyles.None rejects signs, spaces and separators, so an empty or non-numeric year
        // shows the prompt.
        if (HicriGunSecici.SelectedIndex < 0 || HicriAySecici.SelectedIndex < 0
            || !int.TryParse(HicriYilKutusu.Text, System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out var yil))
        {
            MiladiSonuc.Text = "Gün, ay ve yıl seç.";
            return;
        }

        // Month and day are the picker indexes plus one. A null result is shown as an invalid
        // Hicri date.
        var miladi = HicriCevirici.MiladiyeCevir(
            yil, HicriAySecici.SelectedIndex + 1, HicriGunSecici.SelectedIndex + 1);

        MiladiSonuc.Text = miladi is null
            ? "Geçersiz Hicri tarih."
            : miladi.Value.ToString("d MMMM yyyy dddd", Tr);

        SemanticProperties.SetDescription(MiladiSonuc, MiladiSonuc.Text);
    }
}
