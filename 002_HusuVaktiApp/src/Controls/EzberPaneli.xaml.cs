/*
 * Keeps the user's repeat count, play mode and pause in Preferences, turns the validated verse
 * range into an EzberSirasi, and hands it to the KiraatOynatici attached through Baglan. Player
 * events come back on the main thread and refresh the button, progress text and bar. Two flags
 * carry shared state: _programatik silences control handlers while code writes to the controls,
 * and _baslatiliyor covers the gap between a start tap and the first step. Until SureAyarla
 * supplies a verse count, _ayetSayisi is 0, so AralikOku rejects every range and both start and
 * marking do nothing.
 */
using HusuVakti.App.Services;
using HusuVakti.Core.Kuran;

namespace HusuVakti.App.Controls;

/// <summary>
/// Ezber paneli: seçilen âyet aralığını belirlenen sayıda tekrar dinletir, istenirse Arapça metni gizler
/// ve ezberlenen aralıkları ezber defterine işler.
/// </summary>
public partial class EzberPaneli : ContentView
{
    public EzberPaneli()
    {
        InitializeComponent();
        // A stored count outside 1–99 is pulled back into range, and 3 is the default when nothing
        // is saved.
        _tekrar = Math.Clamp(Preferences.Get(AnahtarTekrar, 3), 1, EzberSirasi.EnCokTekrar);
        // The mode is stored as 1 for Aralik and 0 for HerAyet; any other stored number falls back
        // to HerAyet.
        _kip = Preferences.Get(AnahtarKip, 0) == 1 ? EzberKipi.Aralik : EzberKipi.HerAyet;
        var bekleme = Preferences.Get(AnahtarBekleme, 0);
        // A stored pause is kept only if it is one of the button values, so exactly one pause
        // button is highlighted; for example, a stored 7 becomes 0.
        _beklemeSn = Array.IndexOf(BeklemeSecenekleri, bekleme) >= 0 ? bekleme : 0;
        _defter = EzberDefteri.Yukle(Preferences.Get(AnahtarDefter, ""));
        GorselleriYenile();
    }

    const string AnahtarDefter = "kuran.ezber.defter";
    const string AnahtarTekrar = "kuran.ezber.tekrar";
    const string AnahtarKip = "kuran.ezber.kip";
    const string AnahtarBekleme = "kuran.ezber.beklemeSn";
    /// <summary>
    /// These values must match the four buttons' CommandParameter values and the comparisons in
    /// GorselleriYenile.
    /// </summary>
    static readonly int[] BeklemeSecenekleri = [0, 2, 5, 10];

    /// <summary>Kapat (✕) istendi.</summary>
    public event Action? KapatIstendi;

    /// <summary>Arapçayı gizle anahtarı için denetçi. <c>false</c> dönerse anahtar geri alınır.</summary>
    public Func<bool, bool>? ArapcaGizleUygula { get; set; }

    KiraatOynatici? _oynatici;
    EzberDefteri _defter = new();
    int _sureNo, _ayetSayisi;
    int _tekrar;
    EzberKipi _kip;
    int _beklemeSn;
    /// <summary>
    /// _programatik stays true only while code writes an Entry or the Switch. _baslatiliyor stays
    /// true from a start tap until the first step, the finish event, or the end of the start call.
    /// </summary>
    bool _programatik, _baslatiliyor;

    public void Baglan(KiraatOynatici oynatici)
    {
        // Detaching first means rebinding never leaves handlers on the previous player and never
        // subscribes twice to the same one.
        Ayril();
        _oynatici = oynatici;
        oynatici.EzberAdimDegisti += Oynatici_EzberAdimDegisti;
        oynatici.EzberBitti += Oynatici_EzberBitti;
        oynatici.DurumDegisti += Oynatici_DurumDegisti;
        DurumuYenile();
    }

    public void Ayril()
    {
        if (_oynatici is null)
            return;
        _oynatici.EzberAdimDegisti -= Oynatici_EzberAdimDegisti;
        _oynatici.EzberBitti -= Oynatici_EzberBitti;
        _oynatici.DurumDegisti -= Oynatici_DurumDegisti;
        _oynatici = null;
    }

    /// <summary>Açık sûre değiştiğinde çağrılır; aralık bu sûreye göre hazırlanır.</summary>
    public void SureAyarla(int sureNo, string sureAdi, int ayetSayisi, int baslangicAyet)
    {
        // The range is reset only when the surah changes or the start field is empty, so a refresh
        // of the same surah keeps the user's range.
        bool sureDegisti = sureNo != _sureNo;
        _sureNo = sureNo;
        // The label shows the raw count, but the limit used for validation never drops below 1.
        _ayetSayisi = Math.Max(1, ayetSayisi);
        SureEtiketi.Text = $"{sureNo}. {sureAdi} · {ayetSayisi} âyet";
        if (sureDegisti || string.IsNullOrWhiteSpace(BaslangicGirdisi.Text))
        {
            _programatik = true;
            // The start verse is clamped and copied into both fields; for example, 300 in a
            // 286-verse surah gives the range 286–286.
            int baslangic = Math.Clamp(baslangicAyet, 1, _ayetSayisi);
            BaslangicGirdisi.Text = baslangic.ToString();
            BitisGirdisi.Text = baslangic.ToString();
            _programatik = false;
        }
        AralikDogrula();
        GorselleriYenile();
        DurumuYenile();
    }

    /// <summary>
    /// Turns hiding off without passing through the validator path in Gizle_Toggled, then tells the
    /// callback false directly.
    /// </summary>
    public void GizleSifirla()
    {
        if (!GizleAnahtari.IsToggled)
            return;
        _programatik = true;
        GizleAnahtari.IsToggled = false;
        _programatik = false;
        ArapcaGizleUygula?.Invoke(false);
        GizleAciklama.Text = "Dinle, tekrar et — metne bakmadan ezberle.";
    }

    void Aralik_TextChanged(object? sender, TextChangedEventArgs e)
    {
        if (_programatik)
            return;
        AralikDogrula();
        DurumuYenile();
    }

    (int baslangic, int bitis)? AralikOku()
    {
        // Returns null for text that is not a number, a start below 1, an end before the start, or
        // an end past the verse count. For example, 5–3 gives null, while 3–3 is a valid single
        // verse.
        if (!int.TryParse(BaslangicGirdisi.Text, out int baslangic) || !int.TryParse(BitisGirdisi.Text, out int bitis))
            return null;
        if (baslangic < 1 || bitis < baslangic || bitis > _ayetSayisi)
            return null;
        return (baslangic, bitis);
    }

    /// <summary>
    /// Geçerli aralıkta uyarı gizlenir; geçersizde sûrenin sınırları yazılır.
    /// </summary>
    void AralikDogrula()
    {
        AralikUyari.IsVisible = AralikOku() is null;
        AralikUyari.Text = $"Başlangıç ve bitiş 1–{_ayetSayisi} arasında olmalı; bitiş başlangıçtan küçük olamaz.";
    }

    void TekrarAzalt_Clicked(object? sender, EventArgs e) => TekrarAyarla(_tekrar - 1);
    void TekrarArttir_Clicked(object? sender, EventArgs e) => TekrarAyarla(_tekrar + 1);

    void TekrarAyarla(int deger)
    {
        _tekrar = Math.Clamp(deger, 1, EzberSirasi.EnCokTekrar);
        Preferences.Set(AnahtarTekrar, _tekrar);
        GorselleriYenile();
    }

    void KipHerAyet_Clicked(object? sender, EventArgs e) => KipAyarla(EzberKipi.HerAyet);
    void KipAralik_Clicked(object? sender, EventArgs e) => KipAyarla(EzberKipi.Aralik);

    void KipAyarla(EzberKipi kip)
    {
        _kip = kip;
        Preferences.Set(AnahtarKip, kip == EzberKipi.Aralik ? 1 : 0);
        GorselleriYenile();
    }

    void Bekleme_Clicked(object? sender, EventArgs e)
    {
        // Reads the pause from the button's CommandParameter text; a sender that is not a button,
        // or a value that does not parse, is ignored.
        if (sender is not Button { CommandParameter: { } parametre } || !int.TryParse(parametre.ToString(), out int saniye))
            return;
        _beklemeSn = saniye;
        Preferences.Set(AnahtarBekleme, saniye);
        GorselleriYenile();
    }

    void Gizle_Toggled(object? sender, ToggledEventArgs e)
    {
        if (_programatik)
            return;
        // Denetçi reddederse (en az bir katman görünür kalmalı) anahtar geri gelir.
        if (ArapcaGizleUygula?.Invoke(e.Value) == false)
        {
            // A missing validator gives null, not false, so the switch stays on. Only an explicit
            // false reaches this point, and the switch is turned back off without re-entering this
            // handler.
            _programatik = true;
            GizleAnahtari.IsToggled = false;
            _programatik = false;
            GizleAciklama.Text = "Okunuş ya da Meâl katmanını aç (Aa ayarları); en az bir katman görünür kalmalı.";
            return;
        }
        GizleAciklama.Text = "Dinle, tekrar et — metne bakmadan ezberle.";
    }

    async void BaslatDurdur_Clicked(object? sender, EventArgs e)
    {
        // The player is copied to a local so that an Ayril during the await cannot clear it
        // partway through the method.
        var oynatici = _oynatici;
        if (oynatici is null)
            return;
        // Tapping while playback is running or still starting sends a stop, so a second tap can
        // cancel before the first step arrives.
        if (oynatici.EzberEtkin || _baslatiliyor)
        {
            oynatici.EzberDurdur();
            DurumuYenile();
            return;
        }
        if (AralikOku() is not { } aralik)
        {
            // An invalid range only refreshes the warning, and nothing is started.
            AralikDogrula();
            return;
        }
        try
        {
            _baslatiliyor = true;
            DurumuYenile();
            var sira = new EzberSirasi(EzberSirasi.Aralik(_sureNo, aralik.baslangic, aralik.bitis), _tekrar, _kip,
                TimeSpan.FromSeconds(_beklemeSn));
            await oynatici.EzberBaslatAsync(sira);
        }
        catch (Exception)
        {
            // Başlatılamazsa sessizce vazgeçilir; durum aşağıda yenilenir.
        }
        finally
        {
            // The flag is cleared even when starting throws; step or finish events may already
            // have cleared it.
            _baslatiliyor = false;
            DurumuYenile();
        }
    }

    void Ezberledim_Clicked(object? sender, EventArgs e)
    {
        if (AralikOku() is not { } aralik)
        {
            AralikDogrula();
            return;
        }
        // Works as a toggle. A range that is already fully memorised is unmarked; otherwise the
        // whole range is marked, including a range that was only partly marked before. The
        // notebook is saved again and the tracking service is told after every change.
        bool tamam = _defter.AralikTamam(_sureNo, aralik.baslangic, aralik.bitis);
        _defter.AralikAyarla(_sureNo, aralik.baslangic, aralik.bitis, !tamam);
        Preferences.Set(AnahtarDefter, _defter.Serilestir());
        TakipServisi.Ornek?.EzberDefteriDegisti();
        DurumuYenile();
    }

    void Kapat_Clicked(object? sender, EventArgs e)
    {
        KapatIstendi?.Invoke();
    }

    // Oynatıcı olayları başka bir iş parçacığından gelebilir; arayüz ana iş parçacığında güncellenir.

    void Oynatici_EzberAdimDegisti(EzberAdimi adim) => MainThread.BeginInvokeOnMainThread(() =>
    {
        // The first step ends the starting phase, so the button and bar then follow EzberEtkin
        // alone.
        _baslatiliyor = false;
        Ilerleme.Text = $"{adim.AyetNo}. âyet · {adim.TekrarNo}/{adim.ToplamTekrar}";
        DurumuYenile();
    });

    void Oynatici_EzberBitti() => MainThread.BeginInvokeOnMainThread(() =>
    {
        _baslatiliyor = false;
        DurumuYenile();
    });

    void Oynatici_DurumDegisti() => MainThread.BeginInvokeOnMainThread(DurumuYenile);

    void DurumuYenile()
    {
        bool etkin = _oynatici?.EzberEtkin ?? false;
        BaslatDurdur.Text = etkin || _baslatiliyor ? "Durdur ■" : "Başlat ▶";
        // The bar appears only while playback is running and the total is above 0, which avoids
        // dividing by zero. For example, step 3 of 12 gives 0.25.
        if (etkin && _oynatici is { EzberToplamAdim: > 0 } oynatici)
        {
            IlerlemeCubugu.IsVisible = true;
            IlerlemeCubugu.Progress = Math.Clamp((double)oynatici.EzberAdimNo / oynatici.EzberToplamAdim, 0, 1);
        }
        else
        {
            IlerlemeCubugu.IsVisible = false;
            // While playback is starting, the progress text is left as it is rather than cleared.
            if (!_baslatiliyor)
                Ilerleme.Text = "";
        }

        // Özet ve düğme: şu anki seçime göre ezberlenmiş var mı.
        string ozet = _sureNo > 0 ? _defter.Ozet(_sureNo) : "";
        EzberOzeti.Text = ozet.Length == 0 ? "Bu sûrede henüz ezberlenen âyet yok." : "✓ Bu sûrede ezberlenen âyetler: " + ozet;
        bool tamam = AralikOku() is { } aralik && _defter.AralikTamam(_sureNo, aralik.baslangic, aralik.bitis);
        EzberledimDugmesi.Text = tamam ? "✓ Ezberlendi — işareti kaldır" : "Seçili aralığı ezberledim";
        // Marking is possible only when the current range is valid.
        EzberledimDugmesi.IsEnabled = AralikOku() is not null;
    }

    void GorselleriYenile()
    {
        TekrarEtiketi.Text = _tekrar.ToString();

        SegmentGorsel(KipHerAyet, _kip == EzberKipi.HerAyet);
        SegmentGorsel(KipAralik, _kip == EzberKipi.Aralik);

        SegmentGorsel(Bekleme0, _beklemeSn == 0);
        SegmentGorsel(Bekleme2, _beklemeSn == 2);
        SegmentGorsel(Bekleme5, _beklemeSn == 5);
        SegmentGorsel(Bekleme10, _beklemeSn == 10);
    }

    /// <summary>
    /// Assumes each key names a Color resource in the application's resources.
    /// </summary>
    static Color Renk(string anahtar)
        => (Color)Application.Current!.Resources[anahtar];

    static void SegmentGorsel(Button buton, bool secili)
    {
        if (secili)
        {
            buton.BackgroundColor = Renk("OkuyucuVurgu");
            buton.TextColor = Renk("OkuyucuVurguMetin");
            // A selected segment only drops its border width; the border colour is set again when
            // the segment becomes unselected.
            buton.BorderWidth = 0;
            return;
        }
        buton.BackgroundColor = Colors.Transparent;
        buton.TextColor = Renk("OkuyucuMetin");
        buton.BorderColor = Renk("OkuyucuCizgi");
        buton.BorderWidth = 1;
    }
}
