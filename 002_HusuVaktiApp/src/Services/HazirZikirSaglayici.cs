/*
 * Checks the embedded remembrance catalog once against live hadith and Quran data, then caches the
 * outcome for the app's lifetime. Each needed record is fetched a single time and used to resolve
 * the catalog's Arabic and Turkish texts. Entries that cannot be resolved are hidden and logged.
 * Hadith sources and official sura names are kept only when the data actually supplies them. A
 * failure returns null without caching, so a later call tries again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using HusuVakti.Core.Abstractions;
using HusuVakti.Core.Zikir;

namespace HusuVakti.App.Services;

/// <summary>
/// Hazır zikir kataloğunun bir kez çözülmüş özeti.
/// </summary>
/// <param name="Secenekler">Görünür katalog; her kayıt doğrulanmış metne bağlıdır.</param>
/// <param name="Kaynaklar">Hadislerin mevcut kaynak alan adı (Id → Kaynak).
/// Kaynağı olmayanlar YOKTUR: uydurma kaynak gösterilmez.</param>
/// <param name="SureAdlari">Sure ayetlerinin resmi Türkçe sure adları (no → ad);
/// Kur'an Sağlayıcıdan gelmeyenler yoktur.</param>
public sealed record HazirZikirDurumu(HazirZikirSecenekleri Secenekler,
                                      IReadOnlyDictionary<int, string> Kaynaklar,
                                      IReadOnlyDictionary<int, string> SureAdlari) {
  /// <summary>Kaynak yazısı — yoksa null (çağırıcı gösterip göstermeyeceğine karar verir).</summary>
  public string? Kaynak(int duaId) =>
      Kaynaklar.TryGetValue(duaId, out var kaynak) ? kaynak : null;

  /// <summary>Ayet etiketi: "sure adı ayet" ya da ad yoksa "sure no:ayet".</summary>
  public string AyetEtiketi(HazirAyet a) =>
      SureAdlari.TryGetValue(a.Sure, out var ad)
          ? $"{ad} {a.Ayet}"
          : $"{a.Sure}:{a.Ayet}";
}

/// <summary>
/// Gömülü katalogu canlı dua/hadis ve Kur'an verisiyle BİR KEZ doğrular.
/// Doğrulanamayan öğe gösterilmez — uydurma Arapça/Türkçe/sure adı yasak.
/// </summary>
public sealed class HazirZikirSaglayici {
  private readonly DuaServisiFabrikasi _duaFabrika;
  private readonly KuranSaglayiciFabrikasi _kuranFabrika;
  /// <summary>
  /// Stays null until the first fully successful resolution, after which every call returns the
  /// same instance.
  /// </summary>
  private HazirZikirDurumu? _durum;
  private readonly SemaphoreSlim _kilit = new(1, 1);

  public HazirZikirSaglayici(DuaServisiFabrikasi duaFabrika,
                             KuranSaglayiciFabrikasi kuranFabrika) {
    _duaFabrika = duaFabrika;
    _kuranFabrika = kuranFabrika;
  }

  public async Task<HazirZikirDurumu?> GetAsync() {
    // Fast path without the lock. The second check after WaitAsync stops a waiting caller from
    // resolving the catalog again.
    if (_durum is not null) return _durum;
    await _kilit.WaitAsync();
    try {
      if (_durum is not null) return _durum;

      var katalog = HazirZikirKatalogu.Gomulu();
      var servis = await _duaFabrika.GetAsync();

      // Her DuaId için tek çağrı; birden çok öğe aynı hadisi paylaşabilir.
      var kayitlar = new Dictionary<int, Core.Hadisler.Hadis>();
      // The ids required by the catalog are merged with every zikir's DuaId, and duplicates are
      // removed before fetching. Records that come back null are left out of kayitlar.
      foreach (var id in katalog.GerekenKayitlar()
          .Concat(katalog.Zikirler.Select(z => z.DuaId)).Distinct()) {
        var hadis = await servis.GetirAsync(id);
        if (hadis is not null) kayitlar[id] = hadis;
      }

      // The resolver returns null when the record was not fetched. It returns Arabic text for the
      // field "Arapca" and Turkish text for any other field name.
      var secenekler = katalog.Coz((id, alan) =>
          !kayitlar.TryGetValue(id, out var h) ? null
              : alan == "Arapca" ? h.Arapca
              : h.Turkce);

      if (secenekler.Dusenler.Count > 0) {
        Gunluk.Uyari("zikir", "Hazır zikir kataloğunda doğrulanamayan öğe gizlendi: " +
            string.Join(", ", secenekler.Dusenler));
      }

      // Only non-blank sources are kept, trimmed. Records without one get no entry, so Kaynak
      // returns null for them.
      var kaynaklar = kayitlar
          .Where(k => !string.IsNullOrWhiteSpace(k.Value.Kaynak))
          .ToDictionary(k => k.Key, k => k.Value.Kaynak!.Trim());

      var adlar = await SureAdlariAsync(secenekler);
      // A failed name lookup gives null: the catalogue is shown without names and not kept, so the
      // next GetAsync call resolves it again.
      var durum = new HazirZikirDurumu(secenekler, kaynaklar, adlar ?? new Dictionary<int, string>());
      if (adlar is not null) _durum = durum;
      return durum;
    } catch (Exception ex) {
      // Hazır zikir yardımcı özelliktir; hata kaydedilip "yok" döner, AÇILIŞ etkilenmez.
      Gunluk.Hata("zikir", ex, "hazır zikir kataloğu çözülemedi");
      // Because _durum stays null here, the next GetAsync call retries the whole resolution.
      return null;
    } finally {
      // Released in finally, so neither an early return nor a failure leaves later callers waiting
      // forever.
      _kilit.Release();
    }
  }

  /// <summary>Katalogdaki her ayetin sûre numarası için RESMİ Türkçe sûre adı;
  /// okunamayan sûre atlanır ("uydurma sûre adı" yasağı).</summary>
  private async Task<IReadOnlyDictionary<int, string>?> SureAdlariAsync(
      HazirZikirSecenekleri secenekler) {
    var adlar = new Dictionary<int, string>();
    try {
      var sureler = secenekler.Zikirler.Where(z => z.Ayet is not null)
          .Select(z => z.Ayet!.Sure).Distinct().ToList();
      // With no verses in the visible catalog, the Quran factory is never touched.
      if (sureler.Count == 0) return adlar;
      var kuran = await _kuranFabrika.GetAsync();
      foreach (var no in sureler) {
        var sure = await kuran.SureGetirAsync(no);
        // Suras with a missing or blank Turkish name are skipped, so AyetEtiketi falls back to the
        // "number:verse" form for them.
        if (sure is not null && !string.IsNullOrWhiteSpace(sure.TurkceAd))
          adlar[no] = sure.TurkceAd.Trim();
      }
    } catch (Exception ex) {
      Gunluk.Hata("zikir", ex, "hazır zikir sûre adı okunamadı");
      return null;
    }
    return adlar;
  }
}
