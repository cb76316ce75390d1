/*
 * Supplies a month of prayer times per location. GetAyAsync checks the cache first, then the
 * server, and otherwise falls back to YerelAy, which computes the month on the device. Concurrent
 * callers for the same location and month share one network task through _agIstekleri. A failed
 * request records its time in _sonAgHatasiTicks, and for the next five minutes every uncached
 * month is computed locally without touching the network. Only validated server JSON is ever
 * cached, so locally computed months are fetched from the server again once the wait ends.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json;
using HusuVakti.App.Models;
using HusuVakti.Core.Abstractions;
using HusuVakti.Core.Vakitler;
using CoreModels = HusuVakti.Core.Models;
using YerelVakitler = HusuVakti.Core.Vakitler.YerelVakitHesaplayici;

namespace HusuVakti.App.Services
{
    /// <summary>
    /// Aylık vakitleri sunucudan alan, önbellekte tutan ve ağ hatasında
    /// konumun koordinatından cihazda hesaplayan vakit sağlayıcı.
    /// </summary>
    public sealed class ApiVakitSaglayici : IVakitSaglayici
    {
        private readonly HttpClient _http;
        private readonly VakitCacheDb _cache;
        private readonly KonumDeposu _konumDeposu;
        private readonly IClock _clock;

        /// <summary>
        /// The check is Day &gt;= this value, so preloading already starts on the 20th itself.
        /// </summary>
        private const int OnYuklemeGunu = 20; // ayın bu gününden sonra sonraki ay önceden alınır
        private const int DiyanetYontemi = 13; // yerel hesapta yanıta yazılan yöntem numarası

        /// <summary>
        /// Web defaults match property names case-insensitively and use camelCase, so the server's
        /// JSON keys bind to the DTO properties.
        /// </summary>
        private static readonly JsonSerializerOptions JsonAyarlar = new(JsonSerializerDefaults.Web);

        /// <summary>
        /// Sunucu/ağ hatasından sonra yeniden deneme beklemesi. Bu süre içinde
        /// internete hiç çıkılmaz; vakitler cihazda hesaplanır.
        /// </summary>
        public static readonly TimeSpan AgBeklemeSuresi = TimeSpan.FromMinutes(5);
        /// <summary>
        /// Accessed only through Interlocked, because the failure path writes it on whichever
        /// thread finishes the network task while callers read it in AgBeklemede.
        /// </summary>
        private long _sonAgHatasiTicks; // 0 = son deneme başarılı (ya da hiç hata yok)

        /// <summary>
        /// Aynı (konum, ay) için eşzamanlı tüm çağrılar tek istek/yanıt bekler,
        /// aynı görevi paylaşır. Tamamlanınca (ister başarı, ister hata) kayıt
        /// siliniyor: sonraki çağrı temiz bir denemeyle başlar.
        /// </summary>
        private readonly ConcurrentDictionary<string, Lazy<Task<AyVakitleriDto>>> _agIstekleri = new();

        /// <summary>Ön yükleme aynı anahtar için üst üste binmesin.</summary>
        private readonly ConcurrentDictionary<string, byte> _onYuklemeSurada = new();

        public ApiVakitSaglayici(HttpClient httpClient, VakitCacheDb cache, KonumDeposu konumDeposu, IClock clock)
        {
            _http = httpClient;
            _cache = cache;
            _konumDeposu = konumDeposu;
            _clock = clock;
        }

        /// <summary>
        /// Önce önbellek, sonra ağ. Ağ hatasında ya da bekleme süresi içindeyken
        /// vakitler konumun kendi koordinatından cihazda hesaplanır.
        /// </summary>
        public async Task<AyVakitleriDto> GetAyAsync(SeciliKonum konum, int yil, int ay, CancellationToken cancellationToken = default)
        {
            // The same key is used for the cache row, the in-flight request map and the preload
            // guard.
            string anahtar = OnbellekAnahtari(konum, yil, ay);

            // A valid cache hit is returned even during the network wait, so cached months never
            // fall back to local calculation.
            string? onbellekten = await _cache.GetirAsync(anahtar);
            if (onbellekten is not null)
            {
                try
                {
                    return Ayristir(onbellekten, yil, ay);
                }
                catch (Exception ex) when (ex is JsonException or VakitVerisiYokException or NotSupportedException)
                {
                    // Bozuk kayıt (kesik yazı, eski şema kalıntısı...) silinir;
                    // veri yeniden alınır.
                    Gunluk.Hata("vakit-onbellek", ex, $"Önbellek kaydı bozuk ({anahtar}) — silindi, yeniden alınacak");
                    // After deletion the method falls through to the network or local path below
                    // and refills the entry.
                    await _cache.SilAsync(anahtar);
                }
            }

            // Son ağ isteği başarısız olduysa bekleme süresi boyunca ağa
            // çıkılmaz; vakitler cihazda hesaplanır.
            if (AgBeklemede())
            {
                return YerelAy(konum, yil, ay);
            }

            // GetOrAdd may run its factory more than once under contention, but only the stored
            // Lazy's Value is read, so AgdanAlAsync starts once per key. WaitAsync cancels only
            // this caller's wait, never the shared request.
            return await _agIstekleri.GetOrAdd(anahtar, a => new Lazy<Task<AyVakitleriDto>>(() => AgdanAlAsync(konum, yil, ay, a))).Value
                .WaitAsync(cancellationToken);
        }

        private async Task<AyVakitleriDto> AgdanAlAsync(SeciliKonum konum, int yil, int ay, string anahtar)
        {
            try
            {
                // The invariant culture keeps a decimal point in the coordinates whatever the
                // device locale is.
                string istekUrl = string.Create(CultureInfo.InvariantCulture, $"/api/timings/month?lat={konum.Lat}&lon={konum.Lon}&year={yil}&month={ay}");
                // No token is passed here, so only HttpClient's own timeout or the handler can
                // cancel the request; that surfaces as OperationCanceledException, which is
                // handled below.
                string json = await _http.GetStringAsync(istekUrl).ConfigureAwait(false);
                // Parsing before saving means a truncated or malformed response is never written
                // to the cache.
                AyVakitleriDto dto = Ayristir(json, yil, ay);
                await _cache.KaydetAsync(anahtar, json).ConfigureAwait(false);
                // Zero means "no recent failure", so AgBeklemede stops diverting callers at once.
                Interlocked.Exchange(ref _sonAgHatasiTicks, 0);
                return dto;
            }
            catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException or JsonException or VakitVerisiYokException or NotSupportedException)
            {
                // Sunucudan veri alınamadı: bekleme başlar, vakitler cihazda hesaplanır.
                Interlocked.Exchange(ref _sonAgHatasiTicks, _clock.UtcNow.UtcTicks);
                Gunluk.Hata("vakit-getir", ex, $"Ay verisi sunucudan alınamadı ({anahtar}) — vakitler cihazda hesaplanıyor, {AgBeklemeSuresi.TotalMinutes:0} dk sonra yeniden denenecek");
                // The local month is returned but not cached, so the server is tried again after
                // the wait.
                return YerelAy(konum, yil, ay);
            }
            finally
            {
                // The entry is removed whatever the outcome; callers already waiting hold the task
                // itself, so the next caller starts a fresh attempt.
                _agIstekleri.TryRemove(anahtar, out _);
            }
        }

        /// <summary>
        /// Bugünün vakitleri ve ertesi günün imsakı; ayın sonlarına doğru sonraki ay da ön yüklenir.
        /// </summary>
        public async Task<BugunVakitleri> GetBugunVeErtesiImsakAsync(SeciliKonum konum, DateOnly bugun, CancellationToken cancellationToken = default)
        {
            // A month missing today, for example one where YerelAy skipped the day, raises
            // VakitVerisiYokException here.
            AyVakitleriDto buAy = await GetAyAsync(konum, bugun.Year, bugun.Month, cancellationToken);
            GunVakitDto bugunDto = GunBul(buAy, bugun) ?? throw new VakitVerisiYokException($"Ay verisinde {bugun:yyyy-MM-dd} günü yok.");

            DateOnly yarin = bugun.AddDays(1);
            // On the last day of a month, say the 31st, tomorrow is the 1st of the next month, so
            // that month is fetched as well; on other days the same month object is reused.
            AyVakitleriDto ertesiAyinVerisi = yarin.Month == bugun.Month
                ? buAy
                : await GetAyAsync(konum, yarin.Year, yarin.Month, cancellationToken);
            GunVakitDto yarinDto = GunBul(ertesiAyinVerisi, yarin) ?? throw new VakitVerisiYokException($"Ay verisinde {yarin:yyyy-MM-dd} günü yok.");

            // Ayın 20'sinden itibaren sonraki ay önceden alınır; yalnızca
            // sunucudan gelen veri için, yerel hesapta değil.
            if (yarin.Month == bugun.Month && bugun.Day >= OnYuklemeGunu && !buAy.YerelHesap)
            {
                // Reached only when tomorrow is in the same month, so on the 31st no preload
                // starts because the next month was just fetched. The task is not awaited;
                // SonrakiAyiHazirlaAsync catches its own errors.
                _ = SonrakiAyiHazirlaAsync(konum, bugun); // sonucu beklemiyoruz, arka planda
            }

            // The local flag is set if either month used for today or tomorrow's imsak was
            // computed on the device.
            return new BugunVakitleri(bugunDto, yarinDto.Imsak, buAy.YerelHesap || ertesiAyinVerisi.YerelHesap);
        }

        /// <summary>
        /// IVakitSaglayici sözleşmesi: seçili konum için verilen günün vakitleri.
        /// </summary>
        public async Task<CoreModels.GunlukVakitler> GetirAsync(DateOnly tarih, CancellationToken cancellationToken = default)
        {
            // This method depends on a saved location and fails without one, unlike the other
            // methods, which take the location as an argument.
            SeciliKonum konum = _konumDeposu.Getir()
                ?? throw new InvalidOperationException("Seçili konum yok — önce konum seçilmeli.");
            AyVakitleriDto ay = await GetAyAsync(konum, tarih.Year, tarih.Month, cancellationToken);
            GunVakitDto gun = GunBul(ay, tarih) ?? throw new VakitVerisiYokException($"Ay verisinde {tarih:yyyy-MM-dd} günü yok.");
            return DtoToGunlukVakitler(gun, tarih);
        }

        /// <summary>
        /// Altı vakit (Imsak/Gunes/Ogle/Ikindi/Aksam/Yatsi) çekirdek modele çevrilir.
        /// </summary>
        public static CoreModels.GunlukVakitler DtoToGunlukVakitler(GunVakitDto gun, DateOnly tarih)
        {
            // SaatCoz throws FormatException for any time that is not exactly HH:mm.
            return new CoreModels.GunlukVakitler(
                tarih,
                SaatCoz(gun.Imsak),
                SaatCoz(gun.Gunes),
                SaatCoz(gun.Ogle),
                SaatCoz(gun.Ikindi),
                SaatCoz(gun.Aksam),
                SaatCoz(gun.Yatsi));
        }

        /// <summary>
        /// "05:07" parses, while "5:07" or "05:07:00" throw; Ayristir has already rejected such
        /// values in server data.
        /// </summary>
        public static TimeOnly SaatCoz(string saat) =>
            TimeOnly.ParseExact(saat, "HH:mm", CultureInfo.InvariantCulture);

        /// <summary>
        /// Önbellek anahtarı. <paramref name="konum"/> <c>Id &gt; 0</c> ise
        /// "ilçe:yyyy-MM" (örn. "2016:2026-07"), <c>Id &lt;= 0</c> ise ham
        /// koordinattan "gps" önekli bir anahtar; iki biçim hiçbir zaman çakışmaz.
        /// </summary>
        public static string OnbellekAnahtari(SeciliKonum konum, int yil, int ay)
        {
            // Id 2016 for July 2026 gives "2016:2026-07". A GPS fix at 41.0123, 28.9876 gives
            // "gps41.01,28.99:2026-07", so points that round to the same two decimals share an
            // entry.
            if (konum.Id <= 0)
            {
                return string.Create(CultureInfo.InvariantCulture,
                    $"gps{konum.Lat:F2},{konum.Lon:F2}:{yil:D4}-{ay:D2}");
            }

            return string.Create(CultureInfo.InvariantCulture, $"{konum.Id}:{yil:D4}-{ay:D2}");
        }
        /// <summary>
        /// Example: a failure at 10:00 keeps this true from 10:00 up to just before 10:05. It is
        /// false when no failure is recorded or when the clock reads earlier than the failure.
        /// </summary>
        private bool AgBeklemede()
        {
            long sonTicks = Interlocked.Read(ref _sonAgHatasiTicks);
            if (sonTicks == 0) return false;
            TimeSpan gecen = _clock.UtcNow - new DateTimeOffset(sonTicks, TimeSpan.Zero);
            // Sistem saati geriye alındıysa geçen süre negatif olur; bekleme biter.
            return gecen >= TimeSpan.Zero && gecen < AgBeklemeSuresi;
        }

        /// <summary>
        /// Son yüklemeden bu yana bekleme süresi dolduysa ya da sistem saati
        /// geriye alındıysa (fark negatifse) yeniden deneme zamanıdır.
        /// </summary>
        public static bool YenidenDenemeZamani(DateTimeOffset sonYukleme, DateTimeOffset simdi)
        {
            // The exact five-minute mark already counts as retry time, matching the strict < used
            // in AgBeklemede.
            TimeSpan fark = simdi - sonYukleme;
            return fark < TimeSpan.Zero || fark >= AgBeklemeSuresi;
        }

        /// <summary>
        /// Sonraki ayın verisini önbellekte yoksa önceden alır.
        /// </summary>
        private async Task SonrakiAyiHazirlaAsync(SeciliKonum konum, DateOnly bugun)
        {
            DateOnly ayinBiri = new DateOnly(bugun.Year, bugun.Month, 1);
            // Starting from the 1st avoids day overflow; a date in December yields January of the
            // following year.
            DateOnly sonraki = ayinBiri.AddMonths(1);

            // The first caller to add this key wins, and concurrent preloads for the same month
            // return immediately.
            string anahtar = OnbellekAnahtari(konum, sonraki.Year, sonraki.Month);

            // Aynı anahtar için ön yükleme üst üste binmesin.
            if (!_onYuklemeSurada.TryAdd(anahtar, 0))
            {
                return;
            }

            try
            {
                // The preload is skipped during the network wait, because it would only produce an
                // uncached local month.
                if (await _cache.GetirAsync(anahtar) is not null || AgBeklemede())
                {
                    return;
                }

                // No cancellation token is passed. If the server fails here, GetAyAsync still
                // returns a local month and starts the wait period.
                await GetAyAsync(konum, sonraki.Year, sonraki.Month); // önbelleğe düşürür
            }
            catch (Exception ex)
            {
                // Arka plandaki ön yüklemenin hatası genel akışa sızmaz; günlüğe yazılır.
                Gunluk.Hata("vakit-onyukleme", ex, $"Sonraki ay önceden alınamadı ({anahtar})");
            }
            finally
            {
                // The guard is cleared even after a failure, so a later day can try the preload
                // again.
                _onYuklemeSurada.TryRemove(anahtar, out _);
            }
        }

        /// <summary>
        /// Konumun kendi koordinatından cihazda hesaplanan ay verisi.
        /// </summary>
        private static AyVakitleriDto YerelAy(SeciliKonum konum, int yil, int ay)
        {
            static string Saat(TimeOnly t) => t.ToString("HH:mm", CultureInfo.InvariantCulture);
            // Times are produced in the location's own time zone, so the strings match the
            // server's HH:mm format.
            TimeZoneInfo saatDilimi = KonumDeposu.DilimCoz(konum);

            var gunler = new List<GunVakitDto>();
            for (int gun = 1; gun <= DateTime.DaysInMonth(yil, ay); gun++)
            {
                var tarih = new DateOnly(yil, ay, gun);
                CoreModels.GunlukVakitler v;
                try
                {
                    // A day that throws VakitHesaplanamadiException is left out, so a local month
                    // can have fewer days than the calendar. GunBul then returns null for that day
                    // and the callers throw.
                    v = YerelVakitler.Hesapla(tarih, konum.Lat, konum.Lon, saatDilimi);
                }
                // Vakit hesaplanamayan gün (ör. kutup bölgeleri) atlanır.
                catch (VakitHesaplanamadiException) { continue; }

                // Hicri tarih çevrilemezse boş değerler yazılır.
                HicriTarih? hicri = HicriTakvim.Cevir(tarih);
                // When HicriTakvim.Cevir returns null, the day gets a placeholder HijriDto of
                // zeros and empty strings instead of being dropped.
                gunler.Add(new GunVakitDto(
                    tarih.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                    hicri is null ? new HijriDto(0, "", 0, "") : new HijriDto(hicri.Gun, hicri.AyAdi, hicri.Yil, hicri.Metin),
                    Saat(v.Imsak), Saat(v.Gunes), Saat(v.Ogle), Saat(v.Ikindi), Saat(v.Aksam), Saat(v.Yatsi)));
            }

            // YerelHesap marks the result so that callers can show it as computed and
            // GetBugunVeErtesiImsakAsync skips the preload.
            return new AyVakitleriDto(konum.Lat, konum.Lon, DiyanetYontemi, gunler)
            {
                YerelHesap = true
            };
        }

        private static GunVakitDto? GunBul(AyVakitleriDto ay, DateOnly gun)
        {
            // Matching is an exact string comparison against the "yyyy-MM-dd" Date field, so any
            // other date format in the JSON never matches.
            string anahtar = gun.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            return ay.Days.FirstOrDefault(d => d.Date == anahtar);
        }

        private static AyVakitleriDto Ayristir(string json, int yil, int ay)
        {
            // A null result or any structural fault becomes VakitVerisiYokException. A month needs
            // at least its calendar day count, for example 29 entries for February 2028, and every
            // day needs a date, a hijri block and six HH:mm times.
            AyVakitleriDto dto = JsonSerializer.Deserialize<AyVakitleriDto>(json, JsonAyarlar)
                ?? throw new VakitVerisiYokException("Vakit yanıtı çözümlenemedi.");

            // Eksik/bozuk yanıt sessiz geçmesin; vakit verisi yok hatası olarak bildirilir.
            if (dto.Days is null || dto.Days.Count < DateTime.DaysInMonth(yil, ay))
            {
                throw new VakitVerisiYokException($"Vakit yanıtı eksik ({dto.Days?.Count ?? 0} gün).");
            }
            foreach (GunVakitDto gun in dto.Days)
            {
                if (gun is null || gun.Hijri is null || gun.Date is null)
                {
                    throw new VakitVerisiYokException("Vakit yanıtında eksik gün/hicri alanı.");
                }

                // These are the same six fields DtoToGunlukVakitler parses, so a month that passes
                // here converts without FormatException.
                string[] saatler = { gun.Imsak, gun.Gunes, gun.Ogle, gun.Ikindi, gun.Aksam, gun.Yatsi };
                if (saatler.Any(s => !TimeOnly.TryParseExact(s, "HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out _)))
                {
                    throw new VakitVerisiYokException($"Vakit yanıtında geçersiz saat ({gun.Date}).");
                }
            }

            return dto;
        }
    }
}
