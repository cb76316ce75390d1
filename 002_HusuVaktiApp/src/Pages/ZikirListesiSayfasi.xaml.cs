/*
 * Runs the recitation management screen. One overlay layer hosts four panels: the recitation
 * editor, the prayer picker, the sequence editor and bulk import. KatmanGoster shows exactly one
 * of them, and KatmaniKapat hides them all and forgets which item was being edited. Editor input
 * is validated in ZikirKaydet_Clicked and then handed to _servis. Every successful change on this
 * page is followed by HemenKaydet and then Yenile. The surah list loads asynchronously into
 * _sureler, and while it is null the Quran link fields stay hidden and an existing link is kept
 * unchanged. Bulk import parses the pasted text again on confirm instead of reusing the preview,
 * and the prayer picker filters a cached copy of all records.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Maui.Accessibility;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using HusuVakti.App.Services;
using HusuVakti.Core.Hadisler;
using HusuVakti.Core.Kuran;
using HusuVakti.Core.Zikir;
using Microsoft.Maui;

namespace HusuVakti.App.Pages;

/// <summary>
/// Zikir Merkezi'nin uygulama içindeki yönetim ekranı. Burada bir zikir eklenir,
/// düzenlenir, hedefi değiştirilir veya silinir; zikirler toplu olarak da içe aktarılabilir.
/// </summary>
public partial class ZikirListesiSayfasi : ContentPage
{
    /// <summary>
    /// Builds a small transparent button that is at least 44 by 64 units, gives screen readers a
    /// description separate from the short visible text, and runs the given action on click while
    /// ignoring the sender and event arguments.
    /// </summary>
    private static Button DugmeKucuk(string metin, string aciklama, Action tikla)
    {
        Button dugme = new()
        {
            Text = metin,
            FontSize = 13,
            MinimumHeightRequest = 44,
            MinimumWidthRequest = 64,
            Padding = new Thickness(10, 0),
            CornerRadius = 10,
            BackgroundColor = Colors.Transparent,
            TextColor = Renk("BrandGoldLight", Colors.Goldenrod),
        };
        SemanticProperties.SetDescription(dugme, aciklama);
        dugme.Clicked += (_, _) => tikla();
        return dugme;
    }

    /// <summary>
    /// Uygulama kaynaklarından anahtarla renk okur; bulunamazsa yedek renk döner.
    /// </summary>
    private static Color Renk(string anahtar, Color yedek)
        => Application.Current?.Resources.TryGetValue(anahtar, out object? deger) == true
           && deger is Color renk ? renk : yedek;
    /// <summary>
    /// The lookup comes first, so an id that no longer resolves returns quietly. The recitation is
    /// removed, saved and the list refreshed only after the user confirms.
    /// </summary>
    private async Task ZikirSilAsync(string id)
    {
        Zikir? zikir = _servis.ZikirBul(id);
        if (zikir is null)
        {
            return;
        }

        // DisplayAlertAsync yields true only for the accept button, so cancelling or dismissing
        // the dialog keeps the entry.
        if (!await DisplayAlertAsync("Zikri sil",
                $"“{zikir.Ad}” silinecek. Sayacı, günlük geçmişi ve içinde geçtiği tesbihat adımları da silinir.",
                "Sil", "Vazgeç"))
        {
            return;
        }

        // The dialog says the counter, daily history and sequence steps go too; this page only
        // calls ZikirSil, so that cascade is whatever _servis does.
        _servis.ZikirSil(id);
        _servis.HemenKaydet();
        Yenile();
    }

    private async Task TesbihatSilAsync(string id)
    {
        Tesbihat? tesbihat = _servis.TesbihatBul(id);
        if (tesbihat is null)
        {
            return;
        }

        // Unlike recitation deletion, this message tells the user that daily history is left
        // untouched.
        if (!await DisplayAlertAsync("Tesbihatı sil", $"“{tesbihat.Ad}” silinecek. Günlük geçmiş etkilenmez.", "Sil", "Vazgeç"))
        {
            return;
        }

        _servis.TesbihatSil(id);
        _servis.HemenKaydet();
        Yenile();
    }

    /// <summary>Katmandaki panellerden yalnız birini gösterir.</summary>
    private void KatmanGoster(View panel)
    {
        // Each flag is a reference comparison, so at most one panel is visible; a view that is
        // none of the four hides all of them but still shows the layer.
        ZikirEditor.IsVisible = ReferenceEquals(panel, ZikirEditor);
        DuaSecici.IsVisible = ReferenceEquals(panel, DuaSecici);
        TesbihatEditor.IsVisible = ReferenceEquals(panel, TesbihatEditor);
        IceAktarPanel.IsVisible = ReferenceEquals(panel, IceAktarPanel);
        Katman.IsVisible = true;
    }

    /// <summary>Katmandaki tüm paneller kapatılır; açık düzenleme bağlamı boşalır.</summary>
    private void KatmaniKapat()
    {
        Katman.IsVisible = false;
        // The edit ids are cleared along with the panels, so a stale id cannot carry into the next
        // editor session and turn an add into an update.
        ZikirEditor.IsVisible = DuaSecici.IsVisible = TesbihatEditor.IsVisible = IceAktarPanel.IsVisible = false;
        _duzenlenenZikirId = null;
        _duzenlenenTesbihatId = null;
    }

    private void EditorKapat_Clicked(object? sender, EventArgs e) => KatmaniKapat();

    // ---------- Zikir editörü ----------

    private void ZikirEkle_Clicked(object? sender, EventArgs e) => ZikirEditoruAc(null);

    private void ZikirEditoruAc(string? id)
    {
        _duzenlenenZikirId = id;
        ZikirHata.IsVisible = false;
        // Both add and edit share this path: every field falls back to an empty value when no
        // recitation is found.
        Zikir? zikir = _servis.ZikirBul(id);
        ZikirEditorBaslik.Text = zikir is null ? "Zikir ekle" : "Zikri düzenle";
        ZikirAdGirdisi.Text = zikir?.Ad ?? "";
        _seciliDuaId = zikir?.DuaId;
        NotGirdisi.Text = zikir?.KisiselNot ?? "";
        BagAlanlariniDoldur(zikir?.KuranBagi);
        BagliDuaEtiketiGuncelle();
        // The custom field is reset and hidden before the picker index is set, because setting an
        // unchanged index may not raise HedefSecici_SelectedIndexChanged.
        OzelHedefGirdisi.Text = "";
        OzelHedefGirdisi.IsVisible = false;
        // Picker layout: indices 0 to Length-1 are the presets, Length is "custom" and Length+1 is
        // "unlimited". With three presets, for example, index 3 is custom and index 4 is
        // unlimited.
        if (zikir is null)
        {
            HedefSecici.SelectedIndex = 0;
        }
        else if (zikir.Hedef is null)
        {
            HedefSecici.SelectedIndex = ZikirHedefleri.Hazirlar.Length + 1; // Sınırsız
        }
        else
        {
            // A stored target equal to a preset selects that preset. Any other value, say 250,
            // goes to the custom slot with "250" written in invariant digits, which the invariant
            // parse in ZikirKaydet_Clicked reads back.
            int indeks = Array.IndexOf(ZikirHedefleri.Hazirlar, zikir.Hedef.Value);
            if (indeks >= 0)
            {
                HedefSecici.SelectedIndex = indeks;
            }
            else
            {
                HedefSecici.SelectedIndex = ZikirHedefleri.Hazirlar.Length; // Özel…
                OzelHedefGirdisi.Text = zikir.Hedef.Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
                OzelHedefGirdisi.IsVisible = true;
            }
        }

        KatmanGoster(ZikirEditor);
    }

    /// <summary>
    /// Only the custom slot shows the number field; presets and "unlimited" both hide it.
    /// </summary>
    private void HedefSecici_SelectedIndexChanged(object? sender, EventArgs e)
        => OzelHedefGirdisi.IsVisible = HedefSecici.SelectedIndex == ZikirHedefleri.Hazirlar.Length;

    /// <summary>
    /// Fire-and-forget wrapper so synchronous handlers can refresh the label; lookup failures are
    /// caught and logged inside the async method.
    /// </summary>
    private void BagliDuaEtiketiGuncelle() => _ = BagliDuaEtiketiGuncelleAsync();

    private async Task BagliDuaEtiketiGuncelleAsync()
    {
        if (_seciliDuaId is not int id)
        {
            BagliDuaEtiketi.Text = "Bağlı kayıt yok";
            return;
        }

        // A placeholder appears at once and is replaced by the record's summary once the lookup
        // finishes.
        BagliDuaEtiketi.Text = "Kayıt bağlı";
        try
        {
            Hadis? hadis = await (await _duaFabrika.GetAsync()).GetirAsync(id);
            // The id is checked again after the await. If the user removed or changed the link in
            // the meantime, the late result is dropped instead of overwriting the label.
            if (hadis is not null && _seciliDuaId == id)
            {
                BagliDuaEtiketi.Text = hadis.Ozet;
            }
        }
        catch (Exception exception)
        {
            // A failed lookup is only logged, and the "Kayıt bağlı" placeholder stays.
            Gunluk.Hata("zikir", exception, "bağlı dua okunamadı");
        }
    }

    private void DuaKaldir_Clicked(object? sender, EventArgs e)
    {
        _seciliDuaId = null;
        BagliDuaEtiketiGuncelle();
    }

    private void ZikirKaydet_Clicked(object? sender, EventArgs e)
    {
        int? hedef;
        int hedefSecimi = HedefSecici.SelectedIndex;
        // An index of -1 means the picker has no selection yet.
        if (hedefSecimi < 0)
        {
            ZikirHatasi("Bir hedef seç.");
            return;
        }

        if (hedefSecimi < ZikirHedefleri.Hazirlar.Length)
        {
            hedef = ZikirHedefleri.Hazirlar[hedefSecimi];
        }
        else if (hedefSecimi == ZikirHedefleri.Hazirlar.Length)
        {
            // NumberStyles.None rejects signs, separators and whitespace, hence the Trim first. "
            // 250 " passes, while "+5", "1,000" and "0" fail the parse or the 1–99999 range.
            if (!int.TryParse(OzelHedefGirdisi.Text?.Trim(), System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture, out int ozel)
                || ozel < ZikirHedefleri.EnAz || ozel > ZikirHedefleri.EnCok)
            {
                ZikirHatasi("Özel hedef 1 ile 99999 arasında bir sayı olmalı.");
                return;
            }

            hedef = ozel;
        }
        else
        {
            hedef = null; // Sınırsız
        }

        // The name is trimmed before checking, so whitespace alone counts as empty, and the
        // 150-character limit applies to the trimmed text.
        string ad = (ZikirAdGirdisi.Text ?? "").Trim();
        if (ad.Length == 0)
        {
            ZikirHatasi("Zikre bir ad yaz.");
            return;
        }

        if (ad.Length > Zikir.AdEnCok)
        {
            ZikirHatasi($"Ad en çok {Zikir.AdEnCok} karakter olabilir.");
            return;
        }

        // Sûre listesi okunamadıysa (alanlar gizli) varolan bağ kaybolmasın;
        // okunduysa bağ, seçici ve âyet alanlarından kurulur.
        KuranBagi? bag = _servis.ZikirBul(_duzenlenenZikirId)?.KuranBagi;
        // Once the surah list is loaded, the link is rebuilt from the fields. Picker index 0 is
        // "no link", and index n maps to _sureler[n-1].
        if (_sureler is not null)
        {
            bag = null;
            if (SureSecici.SelectedIndex > 0)
            {
                Sure sure = _sureler[SureSecici.SelectedIndex - 1];
                // For a surah with 7 verses, first "3" with an empty last field gives the link
                // (No, 3, 3). First "3" with last "2" is rejected because the last verse is below
                // the first.
                if (!int.TryParse(IlkAyetGirdisi.Text, out int ilk) || ilk < 1 || ilk > sure.AyetSayisi)
                {
                    ZikirHatasi($"İlk âyet 1 ile {sure.AyetSayisi} arasında olmalı.");
                    return;
                }

                int son = ilk;
                // An empty or blank last-verse field skips TryParse by short-circuit, so son keeps
                // the value ilk and the link covers a single verse.
                if (!string.IsNullOrWhiteSpace(SonAyetGirdisi.Text)
                    && (!int.TryParse(SonAyetGirdisi.Text, out son) || son < ilk || son > sure.AyetSayisi))
                {
                    ZikirHatasi($"Son âyet {ilk} ile {sure.AyetSayisi} arasında olmalı.");
                    return;
                }

                bag = new KuranBagi(sure.No, ilk, son);
            }
        }

        // Service validation errors arrive as ArgumentException and are shown in the open editor;
        // other exception types are not caught here.
        try
        {
            if (_duzenlenenZikirId is null)
            {
                _servis.ZikirEkle(ad, hedef, _seciliDuaId, bag, NotGirdisi.Text);
            }
            else
            {
                _servis.ZikirGuncelle(_duzenlenenZikirId, ad, hedef, _seciliDuaId, bag, NotGirdisi.Text);
            }
        }
        catch (ArgumentException hata)
        {
            ZikirHatasi(hata.Message);
            return;
        }

        // Order matters: save first, then close the layer, which clears _duzenlenenZikirId, then
        // rebuild the list.
        _servis.HemenKaydet();
        KatmaniKapat();
        Yenile();
    }

    /// <summary>Kur'an bağını, sûrenin Türkçe adıyla birlikte görsel etikete çevirir.</summary>
    private string BagEtiketi(KuranBagi bag)
        => bag.Etiket(_sureler?.FirstOrDefault(s => s.No == bag.Sure)?.TurkceAd);

    /// <summary>Sûre listesini okur (114 sûre).
    /// Okunamazsa Kur'an bağı alanları gizlenir, zikir yazımı dokunulmaz kalır.</summary>
    private async Task SureleriYukleAsync()
    {
        try
        {
            // Sorting by number and requiring exactly 114 entries keeps the picker-index-minus-one
            // mapping aligned; any other count goes to the failure path.
            IReadOnlyList<Sure> tum = await (await _kuranFabrika.GetAsync()).SureleriGetirAsync();
            _sureler = tum.OrderBy(s => s.No).ToList();
            if (_sureler.Count != SureGezinme.SureSayisi)
            {
                throw new System.IO.InvalidDataException("Sûre listesi eksik.");
            }

            // "Bağ yok" is prepended so that index 0 always means no link.
            SureSecici.ItemsSource = new[] { "Bağ yok" }.Concat(_sureler.Select(s => $"{s.No} · {s.TurkceAd}")).ToList();
            KuranBagAlanlari.IsVisible = true;
            // The editor may have been opened before the list arrived, when BagAlanlariniDoldur
            // could only select 0, so its fields are refilled now that surahs are available.
            BagAlanlariniDoldur(_servis.ZikirBul(_duzenlenenZikirId)?.KuranBagi);
            Yenile();
        }
        catch (Exception exception)
        {
            // Resetting to null hides the link fields, and ZikirKaydet_Clicked then keeps the
            // stored link rather than clearing it.
            _sureler = null;
            KuranBagAlanlari.IsVisible = false;
            Gunluk.Hata("zikir", exception, "sûre listesi okunamadı");
        }
    }

    private void BagAlanlariniDoldur(KuranBagi? bag)
    {
        // FindIndex returns -1 for an unknown surah number, and -1 + 1 = 0, so an unmatched link
        // shows as "no link".
        SureSecici.SelectedIndex = bag is null || _sureler is null
            ? 0
            : _sureler.ToList().FindIndex(s => s.No == bag.Sure) + 1;
        IlkAyetGirdisi.Text = bag?.IlkAyet.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "";
        SonAyetGirdisi.Text = bag?.SonAyet.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "";
        // The handler is called directly because assigning the same SelectedIndex may not raise
        // the event, and the verse range visibility must still follow the new value.
        SureSecici_SelectedIndexChanged(null, EventArgs.Empty);
    }

    /// <summary>Sûre "Bağ yok"a dönünce âyet aralığı gizlenir (düzenle yolundan da bu denetim geçer).</summary>
    private void SureSecici_SelectedIndexChanged(object? sender, EventArgs e)
    {
        bool bagVar = _sureler is not null && SureSecici.SelectedIndex > 0;
        AyetAraligi.IsVisible = KuranBagIpucu.IsVisible = bagVar;
        if (!bagVar)
        {
            return;
        }

        // bagVar guarantees _sureler is loaded and the index is at least 1, so index-1 stays
        // within the list.
        Sure sure = _sureler![SureSecici.SelectedIndex - 1];
        KuranBagIpucu.Text = $"{sure.TurkceAd} {sure.AyetSayisi} âyet · Tek âyet için son âyeti boş bırak. Metin uygulamanın Kur'an veritabanından gelir.";
    }

    private void NotGirdisi_TextChanged(object? sender, TextChangedEventArgs e)
    {
        // NotSayaci can still be null if the event fires before the counter label exists. The
        // counter only displays the length against 2000 and does not cut the text.
        if (NotSayaci is not null)
        {
            NotSayaci.Text = $"{e.NewTextValue?.Length ?? 0} / {Zikir.NotEnCok}";
        }
    }

    private void ZikirHatasi(string mesaj)
    {
        ZikirHata.Text = mesaj;
        ZikirHata.IsVisible = true;
        // Errors are both shown and announced, so screen reader users hear why the save stopped.
        SemanticScreenReader.Announce(mesaj);
    }

    // ---------- Zikir içe aktarımı (toplu defter) ----------

    private void IceAktar_Clicked(object? sender, EventArgs e)
    {
        // Every import field is reset on open, so a previous preview or result message never
        // appears with new text.
        IceAktarMetin.Text = "";
        IceAktarOzet.IsVisible = false;
        IceAktarHata.IsVisible = false;
        IceAktarOnizleme.Children.Clear();
        IceAktarBilgi.IsVisible = false;
        KatmanGoster(IceAktarPanel);
    }

    /// <summary>
    /// The parser receives the pasted text, the current names, the same 150-character limit as the
    /// editor, the names that already have a Quran link, and a verse-count lookup. The lookup
    /// returns 0 for an unknown surah number, and it is null while the surah list is not loaded.
    /// </summary>
    private ZikirListesiSonucu IceAktarAyristir()
        => ZikirListesiAyristirici.Ayristir(
            IceAktarMetin.Text,
            _servis.Zikirler().Select(z => z.Ad),
            Zikir.AdEnCok,
            _servis.Zikirler().Where(z => z.KuranBagi is not null).Select(z => z.Ad),
            _sureler is null
                ? null
                : n => _sureler.FirstOrDefault(sure => sure.No == n)?.AyetSayisi ?? 0);

    private void IceAktarOnizle_Clicked(object? sender, EventArgs e)
    {
        IceAktarHata.IsVisible = false;
        ZikirListesiSonucu sonuc = IceAktarAyristir();
        // Only GorunenAtlananlar is used for the count and the skipped-line list.
        var atlananlar = sonuc.GorunenAtlananlar;
        string ozet = $"{sonuc.Eklenecekler.Count} zikir eklenecek"
                      + $" (hedefli: {sonuc.HedefliSayisi})"
                      + (sonuc.BagEklenecekler.Count > 0 ? $" · {sonuc.BagEklenecekler.Count} zikre Kur'an bağı eklenecek" : "")
                      + $" · {atlananlar.Count} satır atlandı";
        IceAktarOzet.Text = ozet;
        IceAktarOzet.IsVisible = true;
        Color cream = Renk("BrandCream", Colors.White), gold = Renk("BrandGoldLight", Colors.Goldenrod);
        IceAktarOnizleme.Children.Clear();
        // At most OnizlemeEnCok additions are listed. If the cap were 10 and 13 lines parsed, ten
        // labels would be followed by "… ve 3 zikir daha".
        foreach (ZikirSatiri satir in sonuc.Eklenecekler.Take(OnizlemeEnCok))
        {
            string hedef = satir.Hedef is int h ? "hedef " + h.ToString(System.Globalization.CultureInfo.CurrentCulture) : "sınırsız";
            IceAktarOnizleme.Children.Add(new Label
            {
                Text = satir.Ad + " — " + hedef + (satir.KuranBagi is KuranBagi bag ? " · " + BagEtiketi(bag) : ""),
                FontSize = 13, LineHeight = 1.3, TextColor = cream,
            });
        }
        if (sonuc.Eklenecekler.Count > OnizlemeEnCok)
        {
            int kalan = sonuc.Eklenecekler.Count - OnizlemeEnCok;
            IceAktarOnizleme.Children.Add(new Label
            {
                Text = "… ve " + kalan.ToString(System.Globalization.CultureInfo.CurrentCulture) + " zikir daha",
                FontSize = 12, TextColor = gold,
            });
        }
        // Link updates are capped the same way but get no overflow line; all skipped lines are
        // listed with their line number and reason.
        foreach (ZikirBagGuncellemesi baglanacak in sonuc.BagEklenecekler.Take(OnizlemeEnCok))
        {
            IceAktarOnizleme.Children.Add(new Label
            {
                Text = baglanacak.Ad + " — Kur'an bağı eklenecek: " + BagEtiketi(baglanacak.KuranBagi),
                FontSize = 13, LineHeight = 1.3, TextColor = cream,
            });
        }
        foreach (AtlananZikirSatiri atlanan in atlananlar)
        {
            IceAktarOnizleme.Children.Add(new Label
            {
                Text = atlanan.SatirNo.ToString(System.Globalization.CultureInfo.CurrentCulture) + ". satır atlandı ("
                       + AtlamaNedeniMetni(atlanan.Neden) + "): " + atlanan.Metin,
                FontSize = 12, LineHeight = 1.3, TextColor = gold,
            });
        }

        SemanticScreenReader.Announce(ozet);
    }

    /// <summary>
    /// Maps each skip reason to the text shown; any reason not listed, including empty lines, reads
    /// "boş".
    /// </summary>
    private static string AtlamaNedeniMetni(ZikirAtlamaNedeni n) => n switch
    {
        ZikirAtlamaNedeni.CokUzun => "çok uzun, en çok 150 karakter",
        ZikirAtlamaNedeni.ZatenVar => "listede zaten var",
        ZikirAtlamaNedeni.Tekrar => "metinde tekrar",
        ZikirAtlamaNedeni.Sinir => "en çok 300 satır işlenir",
        ZikirAtlamaNedeni.GecersizKuranBagi => "Kur'an bağı geçersiz",
        _ => "boş",
    };

    private void IceAktarEkle_Clicked(object? sender, EventArgs e)
    {
        // The text is parsed again rather than reusing the preview, so edits made after
        // previewing, or pressing add without previewing, still give the current result.
        ZikirListesiSonucu sonuc = IceAktarAyristir();
        if (sonuc.Eklenecekler.Count == 0 && sonuc.BagEklenecekler.Count == 0)
        {
            // When nothing is addable, the message depends on whether lines were skipped or the
            // text had no usable lines at all.
            IceAktarHatasi(sonuc.GorunenAtlananlar.Count > 0
                ? "Eklenecek zikir yok; satırların hepsi atlandı. Önizle ile nedenlerine bak."
                : "Eklenecek zikir yok. Her satıra bir zikir yaz.");
            return;
        }

        int eklenen;
        int baglanan;
        try
        {
            // On any exception from either call, the error is logged, the panel stays open, and
            // saving and refreshing are skipped.
            eklenen = _servis.TopluEkle(sonuc.Eklenecekler);
            baglanan = _servis.BaglariEkle(sonuc.BagEklenecekler);
        }
        catch (Exception hata)
        {
            Gunluk.Hata("zikir", hata, "liste içe aktarılamadı");
            IceAktarHatasi("Liste eklenemedi; hiçbir zikir kaydedilmedi.");
            return;
        }

        // The result message is set after closing the layer because KatmaniKapat does not touch
        // IceAktarBilgi; IceAktar_Clicked hides it again on the next opening.
        _servis.HemenKaydet();
        KatmaniKapat();
        Yenile();
        string bilgi = eklenen.ToString(System.Globalization.CultureInfo.CurrentCulture) + " zikir eklendi" + (baglanan > 0 ? " · " + baglanan.ToString(System.Globalization.CultureInfo.CurrentCulture) + " zikre Kur'an bağı eklendi" : "");
        IceAktarBilgi.Text = bilgi;
        IceAktarBilgi.IsVisible = true;
        SemanticScreenReader.Announce(bilgi);
    }

    private void IceAktarHatasi(string mesaj)
    {
        IceAktarHata.Text = mesaj;
        IceAktarHata.IsVisible = true;
        SemanticScreenReader.Announce(mesaj);
    }

    // ---------- Dua seçici ----------

    private async void DuaSec_Clicked(object? sender, EventArgs e)
    {
        // Switching panels does not call KatmaniKapat, so _duzenlenenZikirId survives and a chosen
        // prayer returns to the same editor session.
        KatmanGoster(DuaSecici);
        DuaAramaGirdisi.Text = "";
        DuaSatirlari.Children.Clear();
        try
        {
            // All records are fetched once and cached. A failed fetch leaves _duaTumu null, so the
            // next opening tries again.
            _duaTumu ??= await (await _duaFabrika.GetAsync()).TumunuGetirAsync();
            DuaListele("");
        }
        catch (Exception exception)
        {
            Gunluk.Hata("zikir", exception, "dua listesi okunamadı");
            DuaSatirlari.Children.Add(new Label { Text = "Dua kayıtları şu an okunamadı.", TextColor = Renk("BrandCream", Colors.White) });
        }
    }

    private void DuaArama_TextChanged(object? sender, TextChangedEventArgs e)
        => DuaListele(e.NewTextValue ?? "");

    private void DuaListele(string sorgu)
    {
        DuaSatirlari.Children.Clear();
        if (_duaTumu is null)
        {
            return;
        }

        // Turkish text is matched case-insensitively in the current culture, and Arabic text
        // ordinally as typed; at most DuaListeEnCok matches get a button.
        string q = sorgu.Trim();
        IReadOnlyList<Hadis> gosterilecek = q.Length == 0
            ? _duaTumu
            : _duaTumu.Where(h => h.Turkce.Contains(q, StringComparison.CurrentCultureIgnoreCase)
                                  || h.Arapca.Contains(q, StringComparison.Ordinal)).ToList();
        foreach (Hadis hadis in gosterilecek.Take(DuaListeEnCok))
        {
            int id = hadis.Id;
            Button dugme = new()
            {
                Text = hadis.Ozet,
                FontSize = 13,
                MinimumHeightRequest = 48,
                CornerRadius = 10,
                Padding = new Thickness(12, 8),
                HorizontalOptions = LayoutOptions.Fill,
                BackgroundColor = Renk("BrandNavy", Colors.Black),
                TextColor = Renk("BrandCream", Colors.White),
                BorderColor = Renk("BrandBorder", Colors.DimGray),
                BorderWidth = 1,
            };
            // Choosing a prayer only updates _seciliDuaId and the label, then returns to the
            // editor; nothing is stored until ZikirKaydet_Clicked runs.
            dugme.Clicked += (_, _) =>
            {
                _seciliDuaId = id;
                BagliDuaEtiketiGuncelle();
                KatmanGoster(ZikirEditor);
            };
            DuaSatirlari.Children.Add(dugme);
        }
    }
}

/*
 * Shows the user's remembrance phrases and prayer sequences as tappable cards, along with today's
 * total and streak. A section of ready-made entries is filled in asynchronously. Everything is
 * read from the shared ZikirServisi, and each list is rebuilt from scratch on every Yenile call.
 * Adding a ready-made entry saves at once and calls Yenile, so the new entry moves into the user's
 * list and disappears from the ready-made section.
 */
/// <summary>
/// Zikir ekranının ilk sayfası. Buradan zikir ve tesbihatlara dokunulur,
/// yeni ekle, düzenle, sil akışına geçilir.
/// </summary>
public partial class ZikirListesiSayfasi : ContentPage
{
    private readonly KuranSaglayiciFabrikasi _kuranFabrika;
    private IReadOnlyList<Core.Kuran.Sure>? _sureler;
    /// <summary>
    /// Holds the one surah load started for this page instance, so showing the page again does not
    /// start a second load.
    /// </summary>
    private Task? _sureYukleme;
    private readonly ZikirServisi _servis;
    private readonly DuaServisiFabrikasi _duaFabrika;
    private readonly HazirZikirSaglayici _hazir;
    /// <summary>
    /// Counts ready-made section refreshes; only the most recent refresh may change the section.
    /// </summary>
    private int _hazirIstek;
    private string? _duzenlenenZikirId;
    private string? _duzenlenenTesbihatId;
    private int? _seciliDuaId;
    private IReadOnlyList<Core.Hadisler.Hadis>? _duaTumu;
    private const int DuaListeEnCok = 60;
    private const int OnizlemeEnCok = 10;
    private const string HedefOzel = "Özel…";
    private const string HedefSinirsiz = "Sınırsız";
    private const string HazirTesbihatAdi = "Namaz tesbihatı";
    private IReadOnlyList<Zikir> _zikirSecenekleri = [];
    /// <summary>
    /// Each pair holds the picker and count entry for one sequence step row.
    /// </summary>
    private readonly List<(Picker Esas, Entry Sayi)> _adimSatirlari = [];

    public ZikirListesiSayfasi(ZikirServisi servis, DuaServisiFabrikasi duaFabrika,
        HazirZikirSaglayici hazir, KuranSaglayiciFabrikasi kuranFabrika)
    {
        InitializeComponent();
        _kuranFabrika = kuranFabrika;
        _servis = servis;
        _duaFabrika = duaFabrika;
        _hazir = hazir;
        // Target picker options are the preset values formatted for the current culture, followed
        // by the custom and unlimited choices in that order.
        var secenekler = ZikirHedefleri.Hazirlar.Select(h =>
            h.ToString(System.Globalization.CultureInfo.CurrentCulture)).ToList();
        secenekler.Add(HedefOzel);
        secenekler.Add(HedefSinirsiz);
        HedefSecici.ItemsSource = secenekler;
        // Keeps content near 560 wide on wide windows. A 1000-wide window gives padding of
        // (1000-560)/2 = 220 per side; a 500-wide window gives -30, which is raised to 20.
        SizeChanged += (_, _) =>
        {
            var yan = Math.Max(20, (Width - 560) / 2.0);
            Icerik.Padding = new Thickness(yan, 12, yan, 28);
        };
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // The ??= starts the load on the first appearance only, and the list refresh runs without
        // waiting for it.
        _sureYukleme ??= SureleriYukleAsync();
        Yenile();
    }

    // Katman açıkken geri tuşu önce katmanı kapatır.
    protected override bool OnBackButtonPressed()
    {
        if (Katman.IsVisible)
        {
            KatmaniKapat();
            return true;
        }
        return base.OnBackButtonPressed();
    }

    /// <summary>
    /// Rereads totals, streak and both lists from the service and rebuilds every row, so any change
    /// made elsewhere shows up after this call.
    /// </summary>
    private void Yenile()
    {
        BugunDeger.Text = _servis.BugunToplam().ToString(System.Globalization.CultureInfo.CurrentCulture);
        SeriDeger.Text = _servis.Seri().ToString(System.Globalization.CultureInfo.CurrentCulture);

        var zikirler = _servis.Zikirler();
        ZikirSatirlari.Children.Clear();
        foreach (var z in zikirler)
        {
            // The open, edit and delete lambdas capture this local id, not the entry object.
            var id = z.Id;
            // A null target is shown with the same unlimited label the picker uses.
            var hedef = z.Hedef is { } h ? $"Hedef {h}" : HedefSinirsiz;
            ZikirSatirlari.Children.Add(Satir(z.Ad,
                $"{hedef} · bugün {_servis.Bugun(z.Id)}" +
                (z.KuranBagi is { } b ? " · " + BagEtiketi(b) : "") +
                (z.KisiselNot is not null ? " · not var" : ""),
                () => _ = Shell.Current.GoToAsync(ZikirYolu.ListedenZikir(id)),
                () => ZikirEditoruAc(id), () => _ = ZikirSilAsync(id)));
        }
        // The empty-state text is visible only when there are no phrases.
        ZikirBosMetin.IsVisible = zikirler.Count == 0;

        var tesbihatlar = _servis.Tesbihatlar();
        TesbihatSatirlari.Children.Clear();
        foreach (var t in tesbihatlar)
        {
            var id = t.Id;
            // Joins step targets into a summary; steps targeted 33, 33 and 34 read as "33 + 33 +
            // 34".
            var ozet = string.Join(" + ", t.Adimlar.Select(a =>
                a.Hedef.ToString(System.Globalization.CultureInfo.CurrentCulture)));
            TesbihatSatirlari.Children.Add(Satir(t.Ad, $"{t.Adimlar.Count} adım · {ozet}",
                () => _ = Shell.Current.GoToAsync(ZikirYolu.ListedenTesbihat(id)),
                () => TesbihatEditoruAc(id), () => _ = TesbihatSilAsync(id)));
        }
        TesbihatBosMetin.IsVisible = tesbihatlar.Count == 0;

        // Hazır bölüm yüklenemezse sessizce gizlenir; liste çalışmaya devam eder.
        _ = HazirBolumuGuncelleAsync();
    }

    private async Task HazirBolumuGuncelleAsync()
    {
        // Taking the number before the await lets a slower, older request see that a newer one
        // started and back out. Without this, two quick refreshes could both clear and fill the
        // rows.
        var istek = ++_hazirIstek;
        try
        {
            var hazir = await _hazir.GetAsync();
            if (istek != _hazirIstek)
            {
                return;
            }
            // Rows are cleared only after the stale check, so an outdated response never wipes the
            // rows of a newer one.
            HazirSatirlari.Children.Clear();
            if (hazir is null)
            {
                HazirBolum.IsVisible = false;
                return;
            }

            // Sequences whose key the service already reports as added are filtered out. ToList
            // fixes the set before any rows are built.
            foreach (var t in hazir.Secenekler.Tesbihatlar.Where(
                t => !_servis.HazirTesbihatEklendi(t.Anahtar)).ToList())
            {
                var baslik = HazirTesbihatAdi;
                var ozet = string.Join(" · ", t.Adimlar.Select(a =>
                    $"{a.Zikir.Ad} {a.Hedef.ToString(System.Globalization.CultureInfo.CurrentCulture)}"));
                // Takes the source of the first step whose prayer has one, or null when none do,
                // in which case the card shows no source line.
                var kaynak = t.Adimlar.Select(a => hazir.Kaynak(a.Zikir.DuaId)).FirstOrDefault(k => k is not null);
                HazirSatirlari.Children.Add(HazirSatir(baslik, ozet, kaynak,
                    "Namaz tesbihatı tesbihatlarıma ekle",
                    () => HazirTesbihatEkle(t)));
            }

            foreach (var z in hazir.Secenekler.Tekliler.Where(
                z => !_servis.HazirZikirEklendi(z.Anahtar)).ToList())
            {
                var ekBilgi = $"Hedef {z.Hedef.ToString(System.Globalization.CultureInfo.CurrentCulture)}";
                if (z.Ayet is { } ay)
                {
                    ekBilgi += " · " + hazir.AyetEtiketi(ay);
                }
                HazirSatirlari.Children.Add(HazirSatir(z.Ad, ekBilgi, hazir.Kaynak(z.DuaId),
                    $"{z.Ad} zikirlerime ekle", () => HazirZikirEkle(z)));
            }

            // The section stays hidden when every ready-made entry has already been added.
            HazirBolum.IsVisible = HazirSatirlari.Children.Count > 0;
        }
        catch (Exception error)
        {
            Gunluk.Hata("zikir", error, "hazır zikir bölümü gösterilemedi");
            // A failed older request leaves the visibility set by a newer one untouched.
            if (istek == _hazirIstek)
            {
                HazirBolum.IsVisible = false;
            }
        }
    }

    /// <summary>
    /// Only ArgumentException is caught; it is logged, announced and shown in an alert, and nothing
    /// is saved. Any other exception reaches the click handler.
    /// </summary>
    private void HazirTesbihatEkle(HazirTesbihat t)
    {
        try
        {
            _servis.HazirTesbihatEkle(t, HazirTesbihatAdi);
        }
        catch (ArgumentException error)
        {
            Gunluk.Hata("zikir", error, "hazır tesbihat eklenemedi");
            Microsoft.Maui.Accessibility.SemanticScreenReader.Announce("Namaz tesbihatı eklenemedi.");
            _ = DisplayAlertAsync("Hazır tesbihat", "Namaz tesbihatı eklenemedi.", "Tamam");
            return;
        }
        // Saving before Yenile means the refreshed list and the filtered ready-made section both
        // reflect the addition.
        _servis.HemenKaydet();
        Yenile();
        Microsoft.Maui.Accessibility.SemanticScreenReader.Announce("Namaz tesbihatı eklendi. Tesbihatlar bölümünden başlatabilirsin.");
    }

    /// <summary>
    /// Same flow as adding a ready-made sequence: on ArgumentException it alerts and returns
    /// without saving, and on success it saves, refreshes and announces the name.
    /// </summary>
    private void HazirZikirEkle(HazirZikir z)
    {
        try
        {
            _servis.HazirZikirEkle(z);
        }
        catch (ArgumentException error)
        {
            Gunluk.Hata("zikir", error, "hazır zikir eklenemedi");
            Microsoft.Maui.Accessibility.SemanticScreenReader.Announce($"{z.Ad} eklenemedi.");
            _ = DisplayAlertAsync("Hazır zikir", $"{z.Ad} eklenemedi.", "Tamam");
            return;
        }
        _servis.HemenKaydet();
        Yenile();
        Microsoft.Maui.Accessibility.SemanticScreenReader.Announce($"{z.Ad} eklendi.");
    }

    /// <summary>
    /// Builds a ready-made card with title, summary, an optional source line and an Ekle button
    /// that runs the given action.
    /// </summary>
    private static View HazirSatir(string baslik, string alt, string? kaynak, string ekleAciklama, Action ekle)
    {
        var kanvasRengi = Renk("BrandCream", Colors.White);
        var altRengi = Renk("BrandGoldLight", Colors.Goldenrod);
        var metin = new VerticalStackLayout { Spacing = 2, VerticalOptions = LayoutOptions.Center };
        metin.Add(new Label
        {
            Text = baslik, FontSize = 18, FontFamily = "CormorantGaramond",
            TextColor = kanvasRengi, LineBreakMode = LineBreakMode.TailTruncation, MaxLines = 1,
        });
        metin.Add(new Label { Text = alt, FontSize = 13, LineHeight = 1.3, TextColor = altRengi });
        // The source label is added only for non-blank text, so a null or whitespace source leaves
        // a two-line card.
        if (!string.IsNullOrWhiteSpace(kaynak))
        {
            metin.Add(new Label
            {
                Text = "Kaynak: " + kaynak,
                FontSize = 11, FontAttributes = FontAttributes.Italic, TextColor = altRengi,
            });
        }

        var ekleDugmesi = new Button
        {
            Text = "Ekle", FontSize = 13,
            MinimumHeightRequest = 44, MinimumWidthRequest = 72, Padding = new Thickness(14, 0),
            CornerRadius = 10, VerticalOptions = LayoutOptions.Center,
            BackgroundColor = Colors.Transparent,
            TextColor = altRengi,
            BorderColor = Renk("BrandGoldDark", Colors.DarkGoldenrod), BorderWidth = 1,
        };
        // The button text alone is the same on every card, so the screen-reader description names
        // what will be added.
        SemanticProperties.SetDescription(ekleDugmesi, ekleAciklama);
        ekleDugmesi.Clicked += (_, _) => ekle();

        var grid = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) },
            ColumnSpacing = 10, MinimumHeightRequest = 56,
        };
        grid.Add(metin, 0, 0);
        grid.Add(ekleDugmesi, 1, 0);
        return new Border
        {
            BackgroundColor = Renk("BrandNavyCard", Colors.Black),
            Stroke = Renk("BrandBorder", Colors.DimGray), StrokeThickness = 1,
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = new CornerRadius(12) },
            Padding = new Thickness(14, 8),
            Content = grid,
        };
    }

    /// <summary>
    /// Builds a user-entry card. Tapping the text runs the open action, while the two buttons in
    /// their own columns run edit and delete.
    /// </summary>
    private static View Satir(string baslik, string alt, Action ac, Action duzenle, Action sil)
    {
        var metin = new VerticalStackLayout
        {
            Spacing = 2, VerticalOptions = LayoutOptions.Center,
            Children =
            {
                new Label
                {
                    Text = baslik, FontSize = 18, FontFamily = "CormorantGaramond",
                    TextColor = Renk("BrandCream", Colors.White),
                    LineBreakMode = LineBreakMode.TailTruncation, MaxLines = 1,
                },
                new Label
                {
                    Text = alt, FontSize = 13,
                    TextColor = Renk("BrandGoldLight", Colors.Goldenrod),
                },
            },
        };
        // Metne dokunmak sayacı açar; düzenle ve sil düğmeleri ayrı çalışır.
        metin.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(ac) });
        // The spoken description joins title and summary and states that tapping opens the
        // counter.
        SemanticProperties.SetDescription(metin, $"{baslik}, {alt}. Sayacı aç");

        var btnDuzenle = DugmeKucuk("Düzenle", $"{baslik} düzenle", duzenle);
        var btnSil = DugmeKucuk("Sil", $"{baslik} sil", sil);

        // The star column gives the text all width left after the two auto-sized buttons, and the
        // title truncates at the tail instead of pushing them off.
        var grid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Auto),
            },
            ColumnSpacing = 6,
            MinimumHeightRequest = 56,
        };
        grid.Add(metin, 0, 0);
        grid.Add(btnDuzenle, 1, 0);
        grid.Add(btnSil, 2, 0);

        return new Border
        {
            BackgroundColor = Renk("BrandNavyCard", Colors.Black),
            Stroke = Renk("BrandBorder", Colors.DimGray), StrokeThickness = 1,
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = new CornerRadius(12) },
            Padding = new Thickness(14, 8),
            Content = grid,
        };
    }

}

/*
 * Runs the editor for a tesbihat, a named sequence of steps that each pair a zikir with a
 * repetition target. TesbihatEditoruAc loads the current zikir list into _zikirSecenekleri and
 * rebuilds one row per step. Each row's picker index points into that list, and its (Picker,
 * Entry) pair is kept in _adimSatirlari, which must match the rows on screen.
 * TesbihatKaydet_Clicked checks the name and every row in order, builds TesbihatAdimi values,
 * saves through _servis and then refreshes the list. Every validation failure goes through
 * TesbihatHatasi.
 */
// Zikirlerin listesi, liste üzerinden düzenleme, silme, ekleme, tıklanan zikrin
// sayacı, tesbihatlar ve ekler.
public partial class ZikirListesiSayfasi
{
	/// <summary>
	/// Closing the prayer picker returns to the zikir editor layer, not to the list.
	/// </summary>
	private void DuaSeciciKapat_Clicked(object sender, EventArgs e) => KatmanGoster(ZikirEditor);

	// === Tesbihat düzenleyicisi ===

	private void TesbihatEkle_Clicked(object sender, EventArgs e) => TesbihatEditoruAc(null);

	// id null: yeni tesbihat. Listede zikir yoksa tesbihat da boş; kullanıcı
	// önce zikir eklemeli, yazı bunu söyler.
	private void TesbihatEditoruAc(string? id)
	{
		// The options are reloaded on every open, and the save code indexes into this same list,
		// so it must not be replaced while the editor is open.
		_zikirSecenekleri = _servis.Zikirler();
		if (_zikirSecenekleri.Count == 0)
		{
			DisplayAlertAsync("Tesbihat", "Önce en az bir zikir ekle; tesbihat zikirleri sırayla dizer.", "Tamam");
			return;
		}
		_duzenlenenTesbihatId = id;
		TesbihatHata.IsVisible = false;
		var tesbihat = _servis.TesbihatBul(id);
		TesbihatEditorBaslik.Text = tesbihat is null ? "Tesbihat kur" : "Tesbihatı düzenle";
		TesbihatAdGirdisi.Text = tesbihat?.Ad ?? "";
		// The visible rows and _adimSatirlari are cleared together so the save loop never sees
		// rows from an earlier session.
		AdimSatirlari.Children.Clear();
		_adimSatirlari.Clear();
		if (tesbihat is null)
		{
			// Yeni tesbihat boş bir adımla açılır.
			AdimSatiriEkle(null, null);
		}
		else
		{
			foreach (var adim in tesbihat.Adimlar)
			{
				AdimSatiriEkle(adim.ZikirId, adim.Hedef);
			}
		}
		AdimEkleDugmeGuncelle();
		KatmanGoster(TesbihatEditor);
	}

	private void AdimEkle_Clicked(object sender, EventArgs e)
	{
		// The limit of 20 is checked here as well as by the button's enabled state.
		if (_adimSatirlari.Count >= Tesbihat.AdimEnCok)
		{
			return;
		}
		AdimSatiriEkle(null, null);
		AdimEkleDugmeGuncelle();
	}

	private void AdimEkleDugmeGuncelle() => AdimEkleDugme.IsEnabled = _adimSatirlari.Count < Tesbihat.AdimEnCok;

	// Bir adım satırı kurar ve düzenleyiciye ekler; tüm satırlar
	// _adimSatirlari'nda toplanır, «Kaydet» tek seferde bakar.
	private void AdimSatiriEkle(string? zikirId, int? hedef)
	{
		var secici = new Picker
		{
			Title = "Zikir",
			ItemsSource = _zikirSecenekleri.Select(z => z.Ad).ToList(),
			TextColor = Renk("BrandCream", Colors.White),
			TitleColor = Renk("BrandGoldLight", Colors.Goldenrod),
			BackgroundColor = Renk("BrandNavy", Colors.Black),
			MinimumHeightRequest = 44
		};
		SemanticProperties.SetDescription(secici, "Adımın zikri");
		var girdi = new Entry
		{
			Placeholder = "Hedef",
			Keyboard = Keyboard.Numeric,
			MaxLength = 5,
			WidthRequest = 90,
			MinimumHeightRequest = 44,
			TextColor = Renk("BrandCream", Colors.White),
			PlaceholderColor = Renk("BrandGoldLight", Colors.Goldenrod),
			BackgroundColor = Renk("BrandNavy", Colors.Black)
		};
		SemanticProperties.SetDescription(girdi, "Adımın hedefi, zorunlu");
		var sil = new Button
		{
			Text = "✕",
			MinimumHeightRequest = 44,
			MinimumWidthRequest = 44,
			Padding = new Thickness(0),
			CornerRadius = 10,
			BackgroundColor = Colors.Transparent,
			TextColor = Renk("BrandGoldLight", Colors.Goldenrod)
		};
		SemanticProperties.SetDescription(sil, "Adımı kaldır");
		var satir = new Grid
		{
			ColumnDefinitions =
			{
				new ColumnDefinition(GridLength.Star),
				new ColumnDefinition(GridLength.Auto),
				new ColumnDefinition(GridLength.Auto)
			},
			ColumnSpacing = 6
		};
		satir.Add(secici, 0, 0);
		satir.Add(girdi, 1, 0);
		satir.Add(sil, 2, 0);
		// If the stored zikir is no longer in the options, the picker stays unselected, and saving
		// then asks the user to choose a zikir for that step.
		if (zikirId is not null)
		{
			var index = -1;
			for (var i = 0; i < _zikirSecenekleri.Count; i++)
			{
				if (_zikirSecenekleri[i].Id == zikirId)
				{
					index = i;
					break;
				}
			}
			if (index >= 0)
			{
				secici.SelectedIndex = index;
			}
		}
		if (hedef is { } sayi)
		{
			// The target is written with the invariant culture so the invariant parse at save time
			// reads it back the same way.
			girdi.Text = sayi.ToString(System.Globalization.CultureInfo.InvariantCulture);
		}
		// Seçici değişip hedef boşsa kutucuk zikrin varsayılan hedefiyle dolar.
		// Kullanıcının yazdığı hedef silinmez; kutucuk yalnız boşsa dolar.
		secici.SelectedIndexChanged += (_, _) =>
		{
			// For example, choosing a zikir whose default Hedef is 33 while the box is empty fills
			// in "33". A zikir with no default leaves the box empty.
			if (secici.SelectedIndex >= 0 && string.IsNullOrWhiteSpace(girdi.Text) &&
				_zikirSecenekleri[secici.SelectedIndex].Hedef is { } varsayilan)
			{
				girdi.Text = varsayilan.ToString(System.Globalization.CultureInfo.InvariantCulture);
			}
		};
		// The tuple holds the row's own controls, so Remove matches only this row's entry.
		var kayit = (secici, girdi);
		sil.Clicked += (_, _) =>
		{
			if (_adimSatirlari.Count <= 1)
			{
				return; // Tesbihatta en az bir adım olsun.
			}
			_adimSatirlari.Remove(kayit);
			AdimSatirlari.Children.Remove(satir);
			AdimEkleDugmeGuncelle();
		};
		_adimSatirlari.Add(kayit);
		AdimSatirlari.Children.Add(satir);
	}

	private void TesbihatKaydet_Clicked(object sender, EventArgs e)
	{
		var ad = (TesbihatAdGirdisi.Text ?? "").Trim();
		if (ad.Length == 0)
		{
			TesbihatHatasi("Tesbihata bir ad yaz.");
			return;
		}
		var adimlar = new List<TesbihatAdimi>();
		// Rows are checked in order, and the first failure stops the save, reported with a 1-based
		// step number (i = 0 gives "1.").
		for (var i = 0; i < _adimSatirlari.Count; i++)
		{
			var (secici, girdi) = _adimSatirlari[i];
			if (secici.SelectedIndex < 0)
			{
				TesbihatHatasi($"{i + 1}. adım için bir zikir seç.");
				return;
			}
			// Tesbihat ilerlemesi hedefe varınca döner; hedefsiz adım hiç dönmez ve
			// tesbihat öylece takılır. Boş ya da geçersiz kutucuk bu yüzden yazıyla söylenir.
			if (!int.TryParse(girdi.Text?.Trim(), System.Globalization.NumberStyles.None,
				System.Globalization.CultureInfo.InvariantCulture, out var adimHedef))
			{
				TesbihatHatasi($"{i + 1}. adımın hedefi zorunlu; hedefsiz adım tesbihatta ilerleyemez.");
				return;
			}
			// A value that parses but is out of range, such as 0, is rejected by Olustur. Every
			// ArgumentException from it is reported as a range error.
			try
			{
				adimlar.Add(TesbihatAdimi.Olustur(_zikirSecenekleri[secici.SelectedIndex].Id, adimHedef));
			}
			catch (ArgumentException)
			{
				TesbihatHatasi($"{i + 1}. adımın hedefi 1 ile 99999 arasında olmalı.");
				return;
			}
		}
		try
		{
			// Passing null as the id appears to be how the service is asked to create a new entry.
			// Its ArgumentException message is shown to the user as is.
			_servis.TesbihatKaydet(_duzenlenenTesbihatId, ad, adimlar);
		}
		catch (ArgumentException hata)
		{
			TesbihatHatasi(hata.Message);
			return;
		}
		// Persisting, closing the layer and refreshing happen only after a successful save, so a
		// failed save leaves the editor open with the user's input.
		_servis.HemenKaydet();
		KatmaniKapat();
		Yenile();
	}

	// Yalnız bu düzenleyicinin hatası.
	private void TesbihatHatasi(string mesaj)
	{
		TesbihatHata.Text = mesaj;
		TesbihatHata.IsVisible = true;
		// The message is announced as well as shown, so screen reader users hear the error.
		SemanticScreenReader.Announce(mesaj);
	}
}

/*
 * Matches a chapter to a remembrance link when the chapter's number equals the link's chapter
 * number.
 */
public partial class ZikirListesiSayfasi : ContentPage
{
    private sealed class KuranBagiSureEslestirici
    {
        /// <summary>
        /// Must be set before SureyeAitMi runs, since every comparison reads it.
        /// </summary>
        public KuranBagi bag;

        internal bool SureyeAitMi(Sure s)
        {
            return s.No == bag.Sure;
        }
    }
}
