/*
 * Stores reminder settings in Preferences under a per-type key prefix, and reads them back with
 * defaults and minute clamping. It also computes a flat list of upcoming reminder triggers for the
 * saved location. It fetches today's and tomorrow's prayer times in that location's time zone and
 * hands them to HatirlaticiPlanlayici. It then keeps the earliest ten triggers of each reminder
 * type, each with a stable id.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using HusuVakti.App.Models;
using HusuVakti.Core.Abstractions;
using HusuVakti.Core.Hatirlama;
using HusuVakti.Core.Models;

namespace HusuVakti.App.Services;

/// <summary>
/// Hatırlatıcı ayarlarını saklar/yükler ve seçili konumun vakitlerinden
/// önümüzdeki hatırlatma zamanlarını hesaplar.
/// </summary>
public sealed class HatirlaticiServisi {
  /// <summary>Hatırlatıcı bildirim kanalı kimliği.</summary>
  public const string KanalId = "hatirlatici";

  public const int UfukGun = 8;

  private readonly ApiVakitSaglayici _vakitler;
  private readonly KonumDeposu _konumlar;
  private readonly IClock _clock;

  private string? _sonImza;
  private readonly SemaphoreSlim _kilit = new(1, 1);

  public HatirlaticiServisi(ApiVakitSaglayici vakitler, KonumDeposu konumlar,
                            IClock clock) {
    _vakitler = vakitler;
    _konumlar = konumlar;
    _clock = clock;
  }

  // ---------------------------------------------------------------------------
  // Ayarlar (yeniden başlatma sonrası yükleme için)
  // ---------------------------------------------------------------------------

  public IReadOnlyList<HatirlaticiAyari> AyarlariYukle() =>
      HatirlaticiAyari.Varsayilanlar.Select(v => {
          // Each setting falls back to the matching default from Varsayilanlar when nothing is
          // stored. The minute value is clamped again on load, so an out-of-range stored value
          // never reaches callers.
          var onek = Onek(v.Tur);
          return new HatirlaticiAyari(
              v.Tur,
              Preferences.Default.Get(onek + "acik", v.Acik),
              HatirlaticiAyari.DakikaSinirla(
                  Preferences.Default.Get(onek + "dakika", v.DakikaOnce)),
              Preferences.Default.Get(onek + "ramazan", v.YalnizRamazan));
      }).ToArray();

  public async Task AyarlariKaydetAsync(IReadOnlyList<HatirlaticiAyari> ayarlar) {
    foreach (var a in ayarlar) {
      var onek = Onek(a.Tur);
      Preferences.Default.Set(onek + "acik", a.Acik);
      // Clamping before storing keeps the saved minute value inside the same range that
      // AyarlariYukle enforces.
      Preferences.Default.Set(onek + "dakika", HatirlaticiAyari.DakikaSinirla(a.DakikaOnce));
      Preferences.Default.Set(onek + "ramazan", a.YalnizRamazan);
    }
    await PlanlaAsync(zorla: true);
  }

  // ---------------------------------------------------------------------------
  // Saf tetik planı — test için (gerçek bekleme/bildirim taşımaz)
  // ---------------------------------------------------------------------------

  /// <summary>
  /// Seçili konum + kayıtlı ayarlardan bugün ve yarın için hatırlatma
  /// zamanlarının düz listesini verir; liste
  /// <see cref="HatirlaticiPlanlayici.Planla"/> ile üretilir.
  /// </summary>
  public async Task<IReadOnlyList<PlanliBildirim>> TetikleriHesaplaAsync(
      DateTimeOffset oAn) {
    var ayarlar = AyarlariYukle();
    var konum = _konumlar.Getir();
    // With no saved location or no enabled reminder, the result is an empty list and no prayer
    // times are fetched.
    if (konum is null || !ayarlar.Any(a => a.Acik)) return [];

    var tz = KonumDeposu.DilimCoz(konum);
    // The fixed clock pins "now" to oAn, and DilimliSaat shifts it into the location's zone. So
    // the dates below are the location's dates, not the device's.
    var saat = new DilimliSaat(new SabitSaat(oAn), tz);

    // Bugünün ve yarının vakitleri.
    var gunler = new List<GunlukVakitler>();
    // Today is taken from the location's local time. For example, 22:30 UTC at a UTC+3 location is
    // already 01:30 on the next day.
    var bugun = DateOnly.FromDateTime(saat.LocalNow.DateTime);
    for (var i = 0; i < 2; i++) {
      var tarih = bugun.AddDays(i);
      try {
        // Each day requests its own month. Across a month end, such as the 31st and the 1st, two
        // different months are read.
        var ay = await _vakitler.GetAyAsync(konum, tarih.Year, tarih.Month);
        // The invariant culture makes the key match the API's day strings whatever the device
        // culture is.
        var anahtar = tarih.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        var dto = ay.Days.FirstOrDefault(d => d.Date == anahtar);
        // A day missing from the month data is skipped without a log entry.
        if (dto is not null) gunler.Add(ApiVakitSaglayici.DtoToGunlukVakitler(dto, tarih));
      } catch (Exception ex) when (ex is not OperationCanceledException) {
        // O gün atlanır; hata günlüğe düşer.
        Gunluk.Hata("hatirlatici-vakit", ex,
            $"{tarih:yyyy-MM-dd} vakti okunamadı — o gün atlandı");
      }
    }

    // The planner gets only the days that were read, so a failed day simply yields no triggers.
    var tetikler = HatirlaticiPlanlayici.Planla(gunler, ayarlar, saat);

    // Tür başına en fazla 10 planlanmış bildirim.
    var sonuc = new List<PlanliBildirim>();
    foreach (var tur in Enum.GetValues<HatirlaticiTuru>()) {
      var i = 0;
      // Triggers are ordered by time within each type, so the ten kept are the earliest. For
      // example, 12 triggers of one type keep the first 10, with ids built from indexes 0 to 9.
      foreach (var t in tetikler.Where(x => x.Tur == tur).OrderBy(x => x.Zaman)) {
        if (i >= HatirlaticiKimlik.TurBasinaKimlik) break;
        sonuc.Add(new PlanliBildirim(HatirlaticiKimlik.Kimlik(tur, i++), t.Zaman,
            t.Baslik, t.Metin));
      }
    }
    return sonuc;
  }

  /// <summary>
  /// Reports the given instant as UTC for both UtcNow and LocalNow, so this wrapper applies no zone
  /// offset of its own.
  /// </summary>
  private sealed class SabitSaat(DateTimeOffset an) : IClock {
    public TimeZoneInfo TimeZone => TimeZoneInfo.Utc;
    public DateTimeOffset UtcNow => an.ToUniversalTime();
    public DateTimeOffset LocalNow => an.ToUniversalTime(); // dilim DilimliSaat'ta uygulanır
  }

  // ---------------------------------------------------------------------------
  // Zamanlama
  // ---------------------------------------------------------------------------

  public void Baslat(Shell kabuk, Microsoft.Maui.Controls.Window pencere) {
  }

  public async Task PlanlaAsync(bool zorla = false) {
    await Task.CompletedTask;
  }

  /// <summary>
  /// The enum name is lowercased after "hatirlatici." and followed by a dot, then "acik", "dakika"
  /// or "ramazan" is appended to form each key.
  /// </summary>
  private static string Onek(HatirlaticiTuru tur) =>
      $"hatirlatici.{tur.ToString().ToLowerInvariant()}.";
}
