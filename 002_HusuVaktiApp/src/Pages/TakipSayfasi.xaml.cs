/*
 * Runs the tracking page: on first appearance it loads the chapter list once through the provider
 * factory and hands it to the tracking service, then every redraw goes through Yenile, which calls
 * Tazele before HatimGuncelle and TabloyuDoldur read from the service. Search text and the sort
 * toggle rebuild only the chapter list. The Degisti subscription lasts from OnAppearing to
 * OnDisappearing.
 */
using HusuVakti.App.Services;
using HusuVakti.Core.Kuran;
using HusuVakti.Core.Kuran.Takip;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;

namespace HusuVakti.App.Pages;

// Hatim sayaçları, sûre listesi.
public partial class TakipSayfasi : ContentPage
{
    private readonly TakipServisi _takip;
    private readonly KuranIlerlemeServisi _ilerleme;
    private readonly KuranIlerlemeDeposu _cuzDeposu;
    private readonly KuranSaglayiciFabrikasi _fabrika;
    /// <summary>
    /// Starts empty so TabloyuDoldur can run before loading; search filtering is skipped while it
    /// has no items.
    /// </summary>
    private IReadOnlyList<Sure> _sureler = System.Array.Empty<Sure>();
    private bool _enCokOkunana;
    /// <summary>
    /// Set only after a successful load, so a failed load is retried on the next appearance.
    /// </summary>
    private bool _yuklendi;

    public TakipSayfasi(TakipServisi takip, KuranIlerlemeServisi ilerleme,
        KuranIlerlemeDeposu cuzDeposu, KuranSaglayiciFabrikasi fabrika)
    {
        InitializeComponent();
        _takip = takip;
        _ilerleme = ilerleme;
        _cuzDeposu = cuzDeposu;
        _fabrika = fabrika;
        // The XAML gives the sort button no text, so it is set here from the initial order.
        SiralaDugmesiGuncelle();
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // Removing first keeps a single subscription if OnAppearing runs again without
        // OnDisappearing.
        _takip.Degisti -= Takip_Degisti;
        _takip.Degisti += Takip_Degisti;
        try
        {
            if (!_yuklendi)
            {
                var s = await _fabrika.GetAsync();
                _sureler = await s.SureleriGetirAsync();
                _takip.SureleriBildir(_sureler);
                _yuklendi = true;
            }
            Yenile();
        }
        catch (System.Exception ex)
        {
            // An async void handler has no caller to see exceptions, so load and refresh failures
            // are logged here.
            Gunluk.Hata("takip", ex, "sayfa açılışı");
        }
    }

    protected override void OnDisappearing()
    {
        _takip.Degisti -= Takip_Degisti;
        base.OnDisappearing();
    }

    /// <summary>
    /// Yenile touches controls, so it is queued on the main thread whatever thread raises the
    /// event.
    /// </summary>
    private void Takip_Degisti() => MainThread.BeginInvokeOnMainThread(Yenile);

    private void Arama_TextChanged(object sender, TextChangedEventArgs e) => TabloyuDoldur();

    private void Sirala_Clicked(object sender, System.EventArgs e)
    {
        _enCokOkunana = !_enCokOkunana;
        SiralaDugmesiGuncelle();
        TabloyuDoldur();
    }

    private void SiralaDugmesiGuncelle()
        => SiralaDugmesi.Text = _enCokOkunana ? "Sıralama: en çok okunan" : "Sıralama: sûre sırası";

    private async void YeniHatim_Clicked(object sender, System.EventArgs e)
    {
        if (!_takip.YeniHatimYapilabilir()) return;
        var onay = await DisplayAlertAsync("Yeni hatme başla", "Cüz işaretleri sıfırlanacak; tamamlanan hatimlerin kaydı kalır.", "Başla", "Vazgeç");
        if (!onay) return;
        // Marks are reset, then the progress service is told, then the page redraws from the new
        // state.
        _cuzDeposu.HatimSifirla();
        _ilerleme.HatimDegistiBildir();
        Yenile();
    }

    private void Yenile()
    {
        _takip.Tazele();
        HatimGuncelle();
        TabloyuDoldur();
    }

    private static readonly System.Globalization.CultureInfo Tr = new("tr-TR");

    /// <summary>
    /// A missing date shows as "bilinmiyor"; the format and Turkish culture are fixed.
    /// </summary>
    private static string Tarih(System.DateOnly? t) => t?.ToString("dd.MM.yyyy", Tr) ?? "bilinmiyor";

    private void HatimGuncelle()
    {
        var (tamamlanan, aktif, gecmis) = _takip.HatimDurumu();
        HatimBaslik.Text = tamamlanan == 0 ? "Henüz tamamlanan hatim yok" : $"Tamamlanan hatim: {tamamlanan}";
        var ozet = _ilerleme.HatimOzeti();
        HatimAcik.Text = aktif is null
            ? "Sürmekte olan hatim yok."
            : $"Sürmekte: {aktif.No}. hatim · {ozet.Okunan}/{ozet.Toplam} cüz · başlangıç {Tarih(aktif.Baslangic)}";

        // Only finished cycles appear in the history; the label hides when there are none.
        var satirlar = gecmis.Where(h => h.Tamam)
            .Select(h => $"{h.No}. hatim: {Tarih(h.Baslangic)} – {Tarih(h.Bitis)}").ToList();
        HatimGecmis.Text = string.Join("\n", satirlar);
        HatimGecmis.IsVisible = satirlar.Count > 0;

        var yapilabilir = _takip.YeniHatimYapilabilir();
        YeniHatimDugmesi.IsEnabled = yapilabilir;
        YeniHatimIpucu.IsVisible = !yapilabilir;
    }

    private void TabloyuDoldur()
    {
        var tablo = _takip.Tablo();
        // The search result is reduced to a set of chapter numbers, so if it returns chapters 2
        // and 3 only rows with SureNo 2 or 3 remain.
        if (!string.IsNullOrWhiteSpace(Arama.Text) && _sureler.Count > 0)
        {
            var uygun = SureArama.Ara(_sureler, Arama.Text).Select(s => s.No).ToHashSet();
            tablo = tablo.Where(x => uygun.Contains(x.SureNo)).ToList();
        }
        // Sorting runs after filtering, so it orders only the matching rows.
        if (_enCokOkunana) tablo = TakipTablosu.EnCokOkunana(tablo);
        Tablo.ItemsSource = tablo.Select(Gorunum).ToList();
    }

    private TakipSatiriGorunumu Gorunum(TakipSatiri s)
    {
        // Without a known name, chapter 5 shows as "5. sûre".
        var isim = _takip.SureAdi(s.SureNo) ?? $"{s.SureNo}. sûre";
        var okuma = s.OkumaSayisi == 0
            ? "Henüz bitirilmedi"
            : $"{s.OkumaSayisi} kez okundu · son okuma {Tarih(s.SonOkuma)}";
        // The memorisation line is shown when either count is positive; this flag feeds EzberVar.
        var kismi = s.EzberAyetSayisi > 0 || s.EzberTekrar > 0;
        var kismiMetin = "";
        if (kismi)
        {
            var parcalar = new List<string>();
            if (s.EzberAyetSayisi > 0)
                parcalar.Add($"ezber {s.EzberAyetSayisi}/{s.AyetSayisi} âyet · başlangıç {Tarih(s.EzberBaslangic)}");
            // The repetition part is always added once kismi holds, so 3 memorised verses with no
            // repetitions end in "tekrar yok".
            parcalar.Add(s.EzberTekrar == 0
                ? "tekrar yok"
                : $"{s.EzberTekrar} tekrar · son tekrar {Tarih(s.EzberSonTekrar)}");
            kismiMetin = string.Join(" · ", parcalar);
        }
        // The accessible description appends the memorisation text only when it exists.
        var erisilebilir = $"{isim}, {okuma}" + (kismi ? ", " + kismiMetin : "");
        return new TakipSatiriGorunumu(s.SureNo, isim, okuma, kismiMetin, kismi, erisilebilir);
    }
}
