/*
 * Plays a chapter's recitation from one combined audio file and jumps inside that file to play
 * single verses. Every start, stop and failure increments the generation counter `_nesil`. Each
 * async path captures that value and gives up once it changes, so a superseded request never
 * touches the player. A dispatcher timer polls the media position: in chapter mode it finds the
 * current verse and records finished ones, and in verse mode it detects the end of the verse
 * window. MediaEnded handles the end of the file. Memorisation sessions chain steps, each playing
 * one verse window, with optional waits between steps.
 */
using System.Diagnostics;
using CommunityToolkit.Maui.Core;
using CommunityToolkit.Maui.Views;
using HusuVakti.Core.Abstractions;
using HusuVakti.Core.Kuran;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Platform;

namespace HusuVakti.App.Services;

/// <summary>
/// Kur'an sesini oynatır. Ses, CommunityToolkit.Maui.MediaElement üzerinden çalınır; sûrenin âyetleri
/// tek bir birleşik dosyada tutulur ve âyetlere bu dosya içinde atlanır.
/// </summary>
public sealed class KiraatOynatici
{
 const string Sanatci = "Huşû Vakti";

 /// <summary>
 /// Polling interval used outside memorisation; during a memorisation session TakibiBaslat uses 100
 /// ms so segment ends are caught sooner.
 /// </summary>
 const double TakipAralikMs = 300;
 readonly ISesKiraatSaglayici _sesKiraat;
 readonly SesOnbellek _onbellek;
 readonly IClock _clock;
 readonly KuranIlerlemeServisi _ilerleme;
 readonly KuranSaglayiciFabrikasi _fabrika;
 readonly TakipServisi _takip;

 /// <summary>
 /// Created on demand by MedyaGetir with its own handler and released by MedyaBirak; null whenever
 /// nothing is loaded.
 /// </summary>
 MediaElement? _medya; // sayfa ağacına eklenmiyor.
 IElementHandler? _handler;
#if WINDOWS
 KiraatOynaticiPlatform? _platform;
#endif
 /// <summary>
 /// Completed with true by MediaOpened, and with false by MediaFailed or by MedyaBirak;
 /// KaynakYukleVeBekleAsync waits on it for at most 5 seconds.
 /// </summary>
 TaskCompletionSource<bool>? _mediaAcildiTcs;
 IDispatcherTimer? _takipTimer;
 IDispatcherTimer? _uykuTimer;
 /// <summary>
 /// Generation counter incremented by Yeniden, Durdur and Basarisiz; captured copies that no longer
 /// match mean the work belongs to an abandoned request.
 /// </summary>
 int _nesil;
 int _sureNo;
 int _ayetSayisi;
 /// <summary>
 /// 1-based number of the verse playing; 0 means none.
 /// </summary>
 int _calanAyet;
 /// <summary>
 /// Cached combined file; BirlesikHazirlaAsync reuses it only while `_birlesikSure` equals the
 /// requested chapter.
 /// </summary>
 BirlesikSure? _birlesik;
 int _birlesikSure;
 /// <summary>
 /// Path last assigned as Source, so loading the same file again is skipped.
 /// </summary>
 string? _yukluYol;
 string _sureAdi = "";
 /// <summary>
 /// 0-based index of the last verse seen by chapter-mode tracking; -1 before the first tick finds
 /// one.
 /// </summary>
 int _takipIndex = -1;
 bool _tekrar;
 /// <summary>
 /// End of the single-verse window in seconds within the combined file; -1 means no window end is
 /// being watched.
 /// </summary>
 double _tekAyetBitis = -1;
 double _hiz = 1.0;

 EzberOturumu? _ezber;
 /// <summary>
 /// True during the wait before a memorisation step; Duraklat and Devam ignore calls while it is
 /// set.
 /// </summary>
 bool _ezberBekliyor;
 /// <summary>
 /// Numbers each wait so only the latest one clears `_ezberBekliyor`; an older delay finishing late
 /// cannot clear a newer wait.
 /// </summary>
 int _ezberBeklemeNo;
 long _segmentBasladi; // segmentin başladığı an (Stopwatch damgası).
 double _segmentSuresi; // hıza bölünmüş segment süresi (sn).
 readonly OynaticiDurumMakinesi _durum = new();
 readonly UykuZamanlayici _uyku = new();

 public KiraatOynatici(ISesKiraatSaglayici sesKiraat, SesOnbellek onbellek,
 IClock clock, KuranIlerlemeServisi ilerleme, KuranSaglayiciFabrikasi fabrika,
 TakipServisi takip)
 {
 _sesKiraat = sesKiraat;
 _onbellek = onbellek;
 _clock = clock;
 _ilerleme = ilerleme;
 _fabrika = fabrika;
 _takip = takip;
 }

 /// <summary>Durum değişti (çal/duraklat/hız/tekrar).</summary>
 public event Action? DurumDegisti;
 /// <summary>Çalan âyet değişti (0 = çalan yok).</summary>
 public event Action<int, int>? CalanAyetDegisti;
 /// <summary>Bir âyet sonuna kadar dinlendi.</summary>
 public event Action<int, int>? AyetBitti;
 /// <summary>Sûre oynatması sona erdi.</summary>
 public event Action<int>? SureBitti;
 /// <summary>Oynatma hatası; mesaj kullanıcıya gösterilir.</summary>
 public event Action<string>? HataOlustu;
 /// <summary>Sûre sesinin hazırlanma ilerlemesi.</summary>
 /// <param name="indirilen">Hazırlanan parça sayısı.</param>
 /// <param name="toplam">Toplam parça sayısı.</param>
 public event Action<int, int>? HazirlikIlerledi;
 /// <summary>Ezberde yeni bir adım çalınmaya başlandı.</summary>
 public event Action<EzberAdimi>? EzberAdimDegisti;
 /// <summary>Ezber oturumu sona erdi.</summary>
 public event Action? EzberBitti;

 /// <summary>Ezber oturumu açık mı.</summary>
 public bool EzberEtkin => _ezber != null;
 /// <summary>Şu an çalan/bekleyen ezber adımı.</summary>
 public int EzberAdimNo => _ezber?.AdimNo ?? 0;
 /// <summary>Ezber sırasındaki toplam adım sayısı.</summary>
 public int EzberToplamAdim => _ezber?.Sira.ToplamAdim ?? 0;

 public OynaticiDurumu Durum => _durum.Durum;
 public OynaticiKipi Kip => _durum.Kip;
 public bool Etkin => _durum.Etkin;
 public int SureNo => _sureNo;
 public string SureAdi => _sureAdi;
 public int CalanAyet => _calanAyet;
 public bool Tekrar => _tekrar;
 public double Hiz => _hiz;
 public UykuKipi UykuKipi => _uyku.Kip;
 public TimeSpan? UykuKalan => _uyku.Kalan(_clock.UtcNow);
 public TimeSpan Konum => _medya?.Position ?? TimeSpan.Zero;
 public TimeSpan Sure => _birlesik != null ? TimeSpan.FromSeconds(_birlesik.ToplamSure) : TimeSpan.Zero;

 /// <summary>Komple sûre çalmayı başlatır. Ses yüklenince true döner; ses alınamadıysa HataOlustu ile.</summary>
 public async Task<bool> SureCalAsync(int sureNo)
 {
 EzberTemizle();
 // Yeniden increments the generation; every await below is followed by a comparison with it.
 int nesil = Yeniden(OynaticiKipi.Sure, sureNo);
 try
 {
 // SureBilgisiniYukleAsync reports its own failures through Basarisiz, so a false result needs no
 // message here.
 if (!await SureBilgisiniYukleAsync(sureNo, nesil) || nesil != _nesil) return false;
 BirlesikSure? birlesik = await BirlesikHazirlaAsync(sureNo, nesil);
 if (nesil != _nesil) return false;
 if (birlesik == null) { Basarisiz("Ses alınamadı. İnternet bağlantınızı kontrol edin."); return false; }

 MediaElement medya = MedyaGetir();
 // Tracking sets the verse from the position on its first tick; until then no verse is marked.
 _calanAyet = 0;
 _takipIndex = -1;
 _tekAyetBitis = -1;
 BaslikHazirla(medya, 1);
 await KaynakYukleVeBekleAsync(medya, birlesik.Yol);
 if (nesil != _nesil) return false;
 // Seeks to zero explicitly, because the same file may already be loaded and positioned at a verse
 // from verse mode.
 await medya.SeekTo(TimeSpan.Zero);
 if (nesil != _nesil) return false;
 medya.Speed = _hiz;
 // Looping depends on the repeat switch, the sleep mode and the playback kind together.
 medya.ShouldLoopPlayback = DonguAcik();
 medya.Play();
 _durum.CalmaBasladi();
 TakibiBaslat();
 Bildir();
 return true;
 }
 catch (SesIndirmeException e) { if (nesil == _nesil) Basarisiz("Ses hazırlanamadı: " + e.Message); return false; }
 catch (Exception e) { if (nesil == _nesil) Basarisiz("Sûre oynatması başlatılamadı: " + e.Message); return false; }
 }

 /// <summary>Tek âyet çalar; aynı âyet zaten çalıyorsa duraklatır, duraklatılmışsa devam ettirir.</summary>
 public async Task<bool> AyetCalAsync(int sureNo, int ayetNo)
 {
 EzberTemizle();
 // A user request for the verse already playing or paused toggles it instead of restarting.
 // EzberTemizle runs first, so any user-started verse ends a memorisation session.
 bool ayni = _durum.Kip == OynaticiKipi.TekAyet && _durum.Etkin && _sureNo == sureNo && _calanAyet == ayetNo
 && _durum.Durum is OynaticiDurumu.Caliyor or OynaticiDurumu.Duraklatildi;
 if (ayni)
 {
 if (_durum.Durum == OynaticiDurumu.Caliyor) Duraklat(); else Devam();
 return true;
 }

 return await AyetCalIcAsync(sureNo, ayetNo);
 }

 /// <summary>
 /// Shared by user requests and memorisation steps; it does not clear the session, which lets
 /// EzberIlerleAsync keep the chain alive.
 /// </summary>
 async Task<bool> AyetCalIcAsync(int sureNo, int ayetNo)
 {
 int nesil = Yeniden(OynaticiKipi.TekAyet, sureNo);
 try
 {
 if (!await SureBilgisiniYukleAsync(sureNo, nesil) || nesil != _nesil) return false;
 BirlesikSure? birlesik = await BirlesikHazirlaAsync(sureNo, nesil);
 if (nesil != _nesil) return false;
 if (birlesik == null) { Basarisiz("Ses alınamadı. İnternet bağlantınızı kontrol edin."); return false; }

 // For verse 3 the index is 2, and the window runs from AyetBaslangic[2] to AyetBaslangic[3]; the
 // last verse ends at ToplamSure.
 int indeks = ayetNo - 1;
 if (indeks < 0 || indeks >= birlesik.AyetBaslangic.Count)
 { Basarisiz("Âyet indeksi geçersiz."); return false; }
 double baslangic = birlesik.AyetBaslangic[indeks];
 double bitis = indeks + 1 < birlesik.AyetBaslangic.Count ? birlesik.AyetBaslangic[indeks + 1] : birlesik.ToplamSure;

 MediaElement medya = MedyaGetir();
 BaslikHazirla(medya, ayetNo);
 await KaynakYukleVeBekleAsync(medya, birlesik.Yol);
 if (nesil != _nesil) return false;

 // Looping is off because the window end is detected by the tracking timer, not by the file
 // ending.
 medya.ShouldLoopPlayback = false;
 medya.Speed = _hiz;
 _tekAyetBitis = bitis;
 // The timestamp also identifies this segment for EzberBitisYedekDenetimAsync.
 _segmentBasladi = Stopwatch.GetTimestamp();
 // Wall-clock length of the window, with speed floored at 0.25: a 6-second verse at 1.5x gives 4
 // seconds. MediaEnded compares elapsed time against this.
 _segmentSuresi = (bitis - baslangic) / Math.Max(_hiz, 0.25);
 await medya.SeekTo(TimeSpan.FromSeconds(baslangic));
 if (nesil != _nesil) return false;
 medya.Play();
 _calanAyet = ayetNo;
 BaslikGuncelle();
 _durum.CalmaBasladi();
 CalanAyetBildir();
 TakibiBaslat();
 Bildir();
 return true;
 }
 catch (SesIndirmeException e) { if (nesil == _nesil) Basarisiz("Ses indirilemedi: " + e.Message); return false; }
 catch (Exception e) { if (nesil == _nesil) Basarisiz("Oynatma başlatılamadı: " + e.Message); return false; }
 }

 /// <summary>Duraklatır; ezber beklemesi sırasında etkisizdir.</summary>
 public void Duraklat()
 {
 // `_durum.Duraklat()` returns false when the state machine refuses the transition, and then
 // nothing happens.
 if (_medya == null || _ezberBekliyor || !_durum.Duraklat()) return;
 _medya.Pause(); CalanAyetBildir(); Bildir();
 }
 public void Devam()
 {
 if (_medya == null || _ezberBekliyor || !_durum.Devam()) return;
 _medya.Play(); CalanAyetBildir(); Bildir();
 }
 /// <summary>Oynatmayı tamamen durdurur, ezber oturumunu kapatır ve medyayı bırakır.</summary>
 public void Durdur()
 {
 EzberTemizle();
 // Incrementing the generation makes pending loads, memorisation waits and queued MediaEnded
 // callbacks abandon themselves.
 _nesil++;
 TakibiDurdur();
 int onceki = _calanAyet;
 _durum.Durdur();
 _calanAyet = 0;
 _takipIndex = -1;
 _tekAyetBitis = -1;
 MedyaBirak();
 // The cleared-verse event is raised only if a verse had been marked.
 if (onceki != 0) CalanAyetDegisti?.Invoke(_sureNo, 0);
 Bildir();
 }

 /// <summary>Tekrar anahtarını değiştirir.</summary>
 public void TekrarDegistir()
 {
 _tekrar = !_tekrar;
 DonguUygula();
 Bildir();
 }

 /// <summary>Oynatma hızını sırayla değiştirir (1x → 1.25x → 1.5x → 0.75x).</summary>
 public void HizDegistir()
 {
 // Any value outside the cycle falls back to 1.0, as 0.75 does.
 _hiz = _hiz == 1.0 ? 1.25 : _hiz == 1.25 ? 1.5 : _hiz == 1.5 ? 0.75 : 1.0;
 if (_medya != null) _medya.Speed = _hiz;
 Bildir();
 }

 /// <summary>±saniye sarar (âyet kipinde âyet penceresinin dışına çıkmaz).</summary>
 public async Task SarAsync(double saniye)
 {
 MediaElement? medya = _medya;
 BirlesikSure? birlesik = _birlesik;
 if (medya == null || birlesik == null || !Etkin || Durum == OynaticiDurumu.Yukleniyor) return;
 double alt = 0;
 double ust = birlesik.ToplamSure;
 // In verse mode seeking stays inside the window, and the upper limit sits 0.1 s before the end,
 // below the 0.05 s end threshold in TakipTick.
 if (_durum.Kip == OynaticiKipi.TekAyet && _calanAyet >= 1 && _calanAyet <= birlesik.AyetBaslangic.Count)
 { alt = birlesik.AyetBaslangic[_calanAyet - 1]; ust = _tekAyetBitis > 0 ? _tekAyetBitis - 0.1 : ust; }

 // Math.Max keeps the upper bound at or above the lower one, since Math.Clamp throws when min
 // exceeds max. Window 10–15 at 14 s with +5 gives 14.9.
 double hedef = Math.Clamp(medya.Position.TotalSeconds + saniye, alt, Math.Max(alt, ust));
 await medya.SeekTo(TimeSpan.FromSeconds(hedef));
 }

 public Task OncekiAyetAsync() => AyetKaydirAsync(-1);
 public Task SonrakiAyetAsync() => AyetKaydirAsync(1);

 async Task AyetKaydirAsync(int yon)
 {
 BirlesikSure? birlesik = _birlesik;
 if (!Etkin || birlesik == null || Durum == OynaticiDurumu.Yukleniyor) return;
 if (_durum.Kip == OynaticiKipi.TekAyet)
 {
 // Clamped to 1.._ayetSayisi; at verse 1 with -1 the target equals the current verse and nothing
 // happens. AyetCalAsync also ends any memorisation session.
 int hedef = Math.Clamp(_calanAyet + yon, 1, Math.Max(1, _ayetSayisi));
 if (hedef != _calanAyet) await AyetCalAsync(_sureNo, hedef);
 return;
 }
 if (_medya == null) return;
 // Chapter mode seeks to the start of the neighbouring verse, counting from index 0 if tracking
 // has not yet seen one; the next tick updates the marked verse.
 int hedefIndeks = Math.Clamp((_takipIndex >= 0 ? _takipIndex : 0) + yon, 0, birlesik.AyetBaslangic.Count - 1);
 await _medya.SeekTo(TimeSpan.FromSeconds(birlesik.AyetBaslangic[hedefIndeks]));
 }

 public void UykuBaslat(TimeSpan sure) { _uyku.Baslat(sure, _clock.UtcNow); DonguUygula(); UykuZamanlayiciGuncelle(); Bildir(); }
 /// <summary>
 /// Looping is reapplied because it depends on the sleep mode.
 /// </summary>
 public void UykuSureSonundaDur() { _uyku.SureSonundaDur(); DonguUygula(); UykuZamanlayiciGuncelle(); Bildir(); }
 public void UykuIptal() { _uyku.Iptal(); DonguUygula(); UykuZamanlayiciGuncelle(); Bildir(); }

 /// <summary>
 /// The one-second timer exists only in timed sleep mode, both to refresh the remaining time and to
 /// check for the deadline.
 /// </summary>
 void UykuZamanlayiciGuncelle()
 {
 if (_uyku.Kip == UykuKipi.Sure)
 {
 if (_uykuTimer == null)
 {
 _uykuTimer = ZamanlayiciOlustur(TimeSpan.FromSeconds(1));
 _uykuTimer.Tick += UykuTick;
 _uykuTimer.Start();
 }
 }
 else if (_uykuTimer != null)
 {
 _uykuTimer.Stop();
 _uykuTimer.Tick -= UykuTick;
 _uykuTimer = null;
 }
 }

 void UykuTick(object? sender, EventArgs e)
 {
 try
 {
 // When due, the sleep timer is cancelled and removed before Durdur, so it does not fire again.
 if (_uyku.DurmaliMi(_clock.UtcNow))
 {
 _uyku.Iptal();
 UykuZamanlayiciGuncelle();
 Durdur();
 }
 else
 Bildir();
 }
 catch { /* zamanlayıcı içinde sessiz */ }
 }

 // --- Ezber sekansı ---

 /// <summary>
 /// Ezber sekansını baştan başlatır; adımlar bekleme süreleriyle kendiliğinden ilerler.
 /// Boş sırada false döner; ilk adımda ses alınamadıysa HataOlustu'na gider, false döner.
 /// </summary>
 public async Task<bool> EzberBaslatAsync(EzberSirasi sira)
 {
 ArgumentNullException.ThrowIfNull(sira);
 if (sira.ToplamAdim == 0) return false;
 // Durdur clears any previous session, raising EzberBitti for it, before the new session is set.
 Durdur();
 _ezber = new EzberOturumu(sira);
 return await EzberIlerleAsync();
 }

 /// <summary>Ezber oturumu açıksa oynatmayı durdurur ve oturumu kapatır.</summary>
 public void EzberDurdur()
 {
 if (_ezber != null) Durdur();
 }

 async Task<bool> EzberIlerleAsync()
 {
 EzberOturumu? oturum = _ezber;
 if (oturum == null) return false;
 // The session decides the next step from the sleep state and the current time; any decision other
 // than playing ends the session.
 EzberIlerlemeSonucu sonuc = oturum.Ilerle(_uyku, _clock.UtcNow);
 if (sonuc.Karar != EzberKarari.Cal || sonuc.Adim is not { } adim)
 {
 // When the session stops because the sleep mode ends it, the chapter of the first step is
 // reported to the tracking service as a completed round.
 int tamamlananSure = sonuc.Karar == EzberKarari.UykuDurdu ? oturum.Sira.Adim(0)?.SureNo ?? 0 : 0;
 UykuZamanlayiciGuncelle();
 Durdur();
 if (tamamlananSure > 0)
    _takip.EzberTurTamamlandi(tamamlananSure);
 return true;
 }
 if (adim.OncesindeBekleme > TimeSpan.Zero)
 {
 // Generation and session are captured before the delay; afterwards false is returned if playback
 // was stopped or a different session started.
 int nesil = _nesil;
 int bekleme = ++_ezberBeklemeNo;
 _ezberBekliyor = true; Bildir();
 try { await Task.Delay(adim.OncesindeBekleme); }
 finally { if (bekleme == _ezberBeklemeNo) _ezberBekliyor = false; }
 if (nesil != _nesil || _ezber != oturum) return false;
 }
 EzberAdimDegisti?.Invoke(adim);
 // Plays through AyetCalIcAsync, which keeps the session open, unlike AyetCalAsync.
 return await AyetCalIcAsync(adim.SureNo, adim.AyetNo);
 }

 /// <summary>Ezber segmenti bitti: takibi durdurur, sesi duraklatır ve sonraki adıma geçer.</summary>
 void EzberSegmentBitti()
 {
 TakibiDurdur();
 // The window end is cleared, so neither TakipTick nor MediaEnded reports this segment again.
 _tekAyetBitis = -1; // segment bitti; tekrar bitiş algılanmasın
 _medya?.Pause();
 // Started without awaiting; EzberIlerleGuvenliAsync absorbs exceptions.
 _ = EzberIlerleGuvenliAsync();
 }

 async Task EzberIlerleGuvenliAsync()
 {
 try { await EzberIlerleAsync(); } catch { /* zincir kırılsa da uygulama kapanmaz */ }
 }

 /// <summary>
 /// MediaEnded segment süresinin yarısı dolmadan geldiğinde çalışan yedek denetim: üç saniye sonra
 /// aynı segment hâlâ çalıyor görünüp konum ilerlememişse segment bitmiş sayılır.
 /// </summary>
 /// <param name="segmentDamgasi">Denetimin ait olduğu segmentin başlangıç damgası.</param>
 async Task EzberBitisYedekDenetimAsync(long segmentDamgasi)
 {
 try
 {
 // Records the position, waits 3 seconds, and treats the segment as ended only if the same segment
 // is still playing and has advanced less than 0.2 s.
 double ilkKonum = _medya?.Position.TotalSeconds ?? 0;
 await Task.Delay(TimeSpan.FromSeconds(3));
 if (segmentDamgasi != _segmentBasladi || _ezber == null || _tekAyetBitis < 0
 || _durum.Kip != OynaticiKipi.TekAyet || _durum.Durum != OynaticiDurumu.Caliyor || _medya == null) return;
 if (_medya.Position.TotalSeconds - ilkKonum < 0.2) EzberSegmentBitti();
 }
 catch { /* yedek denetim sessizce biter */ }
 }

 /// <summary>Ezber oturumunu kapatır ve EzberBitti olayını yayınlar.</summary>
 void EzberTemizle()
 {
 // EzberBitti is raised only when a session was actually open.
 if (_ezber == null) return;
 _ezber = null;
 _ezberBekliyor = false;
 EzberBitti?.Invoke();
 }

 // --- Âyet takibi ---

 void TakibiBaslat()
 {
 // Any previous tracking timer is removed first, so at most one tick handler is attached.
 TakibiDurdur();
 _takipTimer = ZamanlayiciOlustur(TimeSpan.FromMilliseconds(_ezber != null ? 100 : TakipAralikMs));
 _takipTimer.Tick += TakipTick;
 _takipTimer.Start();
 }

 void TakibiDurdur()
 {
 if (_takipTimer != null) { _takipTimer.Stop(); _takipTimer.Tick -= TakipTick; _takipTimer = null; }
 }

 void TakipTick(object? sender, EventArgs e)
 {
 try
 {
 MediaElement? medya = _medya;
 BirlesikSure? birlesik = _birlesik;
 if (medya == null || birlesik == null || _durum.Durum != OynaticiDurumu.Caliyor) return;
 double konum = medya.Position.TotalSeconds;

 if (_durum.Kip == OynaticiKipi.TekAyet)
 {
 // A position 0.05 s before the window end counts as the end. Outside memorisation, the finished
 // verse is cleared and the media released.
 if (_tekAyetBitis >= 0 && konum >= _tekAyetBitis - 0.05)
 {
 if (_ezber != null) { EzberSegmentBitti(); return; }
 _durum.TekAyetBitti();
 TakibiDurdur();
 _calanAyet = 0;
 _tekAyetBitis = -1;
 CalanAyetDegisti?.Invoke(_sureNo, 0);
 MedyaBirak();
 Bildir();
 }
 return;
 }

 // Chapter mode takes the index of the verse that contains the position; an unchanged or
 // out-of-range index is ignored.
 int calanIndeks = OynaticiDurumMakinesi.AyetIndeksi(birlesik.AyetBaslangic, konum);
 if (calanIndeks < 0 || calanIndeks == _takipIndex || calanIndeks >= _ayetSayisi) return;

 (int BaslangicIndeks, int BitisIndeks)? biten = OynaticiDurumMakinesi.BitenAyetler(_takipIndex, calanIndeks, _ayetSayisi);
 if (biten is { } aralik) AyetleriBildir(aralik.BaslangicIndeks, aralik.BitisIndeks);

 _takipIndex = calanIndeks;
 _calanAyet = calanIndeks + 1;
 CalanAyetBildir();
 BaslikGuncelle();
 Bildir();
 }
 catch { /* güvenli */ }
 }

 /// <summary>
 /// Takes an inclusive 0-based range, also capped at `_ayetSayisi`; each verse is raised as 1-based
 /// and saved to progress without awaiting.
 /// </summary>
 void AyetleriBildir(int ilk, int son)
 {
 int sure = _sureNo;
 for (int i = ilk; i <= son && i < _ayetSayisi; i++)
 {
 int ayet = i + 1;
 AyetBitti?.Invoke(sure, ayet);
 _ = AyetBildirAsync(sure, ayet);
 }
 }

 async Task AyetBildirAsync(int sureNo, int ayetNo)
 {
 // Exceptions from saving progress are swallowed.
 try { await _ilerleme.AyetOkunduAsync(sureNo, ayetNo); } catch { /* ilerleme kaybolsa da sekans bozulmasın */ }
 }

 // --- Medya olayları ---

 void Medya_MediaOpened(object? sender, EventArgs e) => _mediaAcildiTcs?.TrySetResult(true);

 void Medya_MediaEnded(object? sender, EventArgs e)
 {
 // The generation is captured on the event's thread, so a Durdur or new start before the
 // main-thread callback makes it a no-op.
 int nesil = _nesil;
 MainThread.BeginInvokeOnMainThread(() =>
 {
 try
 {
 if (nesil != _nesil) return; // arada Durdur() ya da yeniden çalma olmuş
 if (_ezber != null && _durum.Kip == OynaticiKipi.TekAyet)
 {
 // In memorisation, the end counts only if at least half the segment's wall-clock time has passed,
 // for example 2 s of a 4-second segment.
 double gecen = Stopwatch.GetElapsedTime(_segmentBasladi).TotalSeconds;
 if (_tekAyetBitis >= 0)
 {
 // Segmentin en az yarısı geçtiyse bitiş kabul edilir; değilse yedek denetime bırakılır.
 if (gecen >= _segmentSuresi * 0.5) EzberSegmentBitti();
 else _ = EzberBitisYedekDenetimAsync(_segmentBasladi);
 }
 return;
 }

 if (_durum.Kip == OynaticiKipi.Sure && _durum.Etkin)
 {
 // At chapter end, every verse from the last tracked index through the last verse is reported as
 // read.
 AyetleriBildir(Math.Max(_takipIndex, 0), _ayetSayisi - 1);
 int bitenSure = _sureNo;
 // The state machine reports whether the chapter end also completed the sleep mode, and if so the
 // sleep timer is refreshed.
 SureSonuSonucu sonuc = _durum.SureBitti(_uyku);
 TakibiDurdur();
 _calanAyet = 0;
 _takipIndex = -1;
 _tekAyetBitis = -1;
 CalanAyetDegisti?.Invoke(bitenSure, 0);
 SureBitti?.Invoke(bitenSure);
 if (sonuc.UykuTamamlandi) UykuZamanlayiciGuncelle();
 }
 else
 {
 // Covers verse mode outside memorisation and an inactive player.
 _durum.TekAyetBitti();
 TakibiDurdur();
 int sonAyet = _calanAyet;
 _calanAyet = 0;
 _tekAyetBitis = -1;
 if (sonAyet != 0) CalanAyetDegisti?.Invoke(_sureNo, 0);
 }
 MedyaBirak();
 Bildir();
 }
 catch { /* olay işleyicisinde sessiz */ }
 });
 }

 void Medya_MediaFailed(object? sender, MediaFailedEventArgs e)
 {
 MainThread.BeginInvokeOnMainThread(() =>
 {
 // Unblocks a pending load with false before the failure resets state.
 try { _mediaAcildiTcs?.TrySetResult(false); Basarisiz("Ses oynatılamadı. İnternet bağlantınızı kontrol edin."); }
 catch { /* olay işleyicisinde sessiz */ }
 });
 }

 // Dış denetimlerle (sistem medya düğmeleri vb.) yapılan duraklatma/devam durum makinesine yansıtılır.
 void Medya_StateChanged(object? sender, MediaStateChangedEventArgs e)
 {
 // The state machine's Duraklat and Devam return false when the state already matches, so the
 // player's own Pause and Play calls cause no duplicate notifications.
 MainThread.BeginInvokeOnMainThread(() =>
 {
 try
 {
 if (e.NewState == MediaElementState.Paused && _durum.Duraklat()) { CalanAyetBildir(); Bildir(); }
 else if (e.NewState == MediaElementState.Playing && _durum.Devam()) { CalanAyetBildir(); Bildir(); }
 }
 catch { /* olay işleyicisinde sessiz */ }
 });
 }

 /// <returns>Yeni oynatma neslinin numarası.</returns>
 int Yeniden(OynaticiKipi kip, int sureNo)
 {
 _nesil++;
 TakibiDurdur();
 int onceki = _calanAyet;
 int oncekiSure = _sureNo;
 // A new chapter drops the cached file and the name, and the cleared name forces
 // SureBilgisiniYukleAsync to reload.
 if (sureNo != _sureNo) { _birlesik = null; _sureNo = sureNo; _sureAdi = ""; }
 _calanAyet = 0;
 _takipIndex = -1;
 _tekAyetBitis = -1;
 _durum.YuklemeBasladi(kip);
 // Only pauses, so the element and any loaded file can be reused by the next start.
 _medya?.Pause();
 if (onceki != 0) CalanAyetDegisti?.Invoke(oncekiSure, 0);
 Bildir();
 return _nesil;
 }

 void Basarisiz(string mesaj)
 {
 EzberTemizle();
 // Incrementing the generation stops in-flight steps of the failed request from continuing.
 _nesil++;
 TakibiDurdur();
 int onceki = _calanAyet;
 _durum.Hata();
 _calanAyet = 0;
 _takipIndex = -1;
 _tekAyetBitis = -1;
 MedyaBirak();
 if (onceki != 0) CalanAyetDegisti?.Invoke(_sureNo, 0);
 Bildir();
 HataOlustu?.Invoke(mesaj);
 }

 /// <summary>Sûrenin adını ve âyet sayısını yükler.</summary>
 async Task<bool> SureBilgisiniYukleAsync(int sureNo, int nesil)
 {
 // Skips loading when a count and a name are already known; Yeniden clears the name when the
 // chapter changes.
 if (_ayetSayisi > 0 && _sureAdi.Length > 0) return true;
 try
 {
 var saglayici = await _fabrika.GetAsync();
 var sure = await saglayici.SureGetirAsync(sureNo);
 if (nesil != _nesil) return false;
 if (sure == null) { Basarisiz("Sûre bulunamadı."); return false; }
 _sureAdi = sure.TurkceAd;
 _ayetSayisi = sure.AyetSayisi;
 return true;
 }
 catch (Exception e)
 {
 if (nesil == _nesil) Basarisiz("Sûre bilgisi alınamadı: " + e.Message);
 return false;
 }
 }

 async Task<BirlesikSure?> BirlesikHazirlaAsync(int sureNo, int nesil)
 {
 if (_birlesik != null && _birlesikSure == sureNo) return _birlesik;

 IReadOnlyList<AyetSesi> sesler;
 try { sesler = await _sesKiraat.SureSesleriAsync(sureNo, _ayetSayisi); }
 catch (SesKiraatVerisiYokException) { return null; }
 if (sesler.Count == 0) return null;

 // Progress is forwarded only while the request is still current.
 var ilerleme = new Progress<(int Hazir, int Toplam)>(p =>
 {
 if (nesil == _nesil) HazirlikIlerledi?.Invoke(p.Hazir, p.Toplam);
 });

 BirlesikSure birlesik = await _onbellek.SureyiBirlestirAsync(sureNo, sesler, ilerleme);
 // The result is cached only for the current generation but is still returned; callers check the
 // generation themselves.
 if (nesil == _nesil) { _birlesik = birlesik; _birlesikSure = sureNo; }
 return birlesik;
 }

 /// <summary>Oynatıcının bağlanacağı MAUI bağlamı: önce ilk pencerenin, yoksa uygulamanın bağlamı.</summary>
 static IMauiContext? MauiBaglami()
 => Application.Current?.Windows.FirstOrDefault()?.Handler?.MauiContext
 ?? Application.Current?.Handler?.MauiContext;

 MediaElement MedyaGetir()
 {
 if (_medya != null) return _medya;
 IMauiContext mauiBaglami = MauiBaglami() ?? throw new InvalidOperationException("MAUI bağlamı yok; oynatıcı kurulamaz.");
 var medya = new MediaElement
 {
 ShouldAutoPlay = false,
 ShouldShowPlaybackControls = false,
 ShouldKeepScreenOn = false,
 ShouldLoopPlayback = false,
 };
 medya.MediaOpened += Medya_MediaOpened;
 medya.MediaEnded += Medya_MediaEnded;
 medya.MediaFailed += Medya_MediaFailed;
 medya.StateChanged += Medya_StateChanged;
 // Creating the handler directly from the MAUI context lets the element play without being on a
 // page.
#if WINDOWS
 IPlatformViewHandler handler = medya.ToHandler(mauiBaglami);
#else
 IElementHandler handler = medya.ToHandler(mauiBaglami);
#endif
 _ = handler.PlatformView; // platform görünümünü hemen oluşturur
 _medya = medya;
 _handler = handler;
 // The platform wrapper receives callbacks so system media controls can pause, resume and change
 // verse.
#if WINDOWS
 _platform = new KiraatOynaticiPlatform(handler, () => Devam(), () => Duraklat(),
 () => OncekiAyetAsync(), () => SonrakiAyetAsync());
#endif
 return medya;
 }

 void MedyaBirak()
 {
 MediaElement? medya = _medya;
 if (medya == null) return;
 // Fields are cleared before teardown, so events raised during teardown find no media.
 _medya = null;
 _handler = null;
 _yukluYol = null;
 _mediaAcildiTcs?.TrySetResult(false); // bekleyen yükleme takılı kalmasın
 try
 {
#if WINDOWS
 _platform?.Birak(); _platform = null;
#endif
 medya.MediaOpened -= Medya_MediaOpened;
 medya.MediaEnded -= Medya_MediaEnded;
 medya.MediaFailed -= Medya_MediaFailed;
 medya.StateChanged -= Medya_StateChanged;
 medya.Stop();
 medya.Handler?.DisconnectHandler();
 }
 catch { /* bırakırken oluşan hatalar yok sayılır */ }
 }

 void BaslikHazirla(MediaElement medya, int ayetNo)
 {
 medya.MetadataTitle = Baslik(ayetNo);
 medya.MetadataArtist = Sanatci;
 }

 void BaslikGuncelle()
 {
#if WINDOWS
 _platform?.BaslikGuncelle(Baslik(_calanAyet), Sanatci);
#endif
 }

 string Baslik(int ayetNo)
 => $"{_sureAdi} · {Math.Max(ayetNo, 1)}. âyet";

 /// <summary>
 /// Kaynağın açılmasını bekler (en fazla 5 sn); açılmazsa oynatmayı yine de dener.
 /// </summary>
 async Task KaynakYukleVeBekleAsync(MediaElement medya, string yol)
 {
 // Returns at once when the same path is already set as the source.
 if (_yukluYol == yol && medya.Source != null) return;
 _mediaAcildiTcs = new TaskCompletionSource<bool>();
 medya.Source = MediaSource.FromFile(yol);
 _yukluYol = yol;
 // Waits for opening or 5 seconds, whichever comes first; the result is not inspected.
 await Task.WhenAny(_mediaAcildiTcs.Task, Task.Delay(5000));
#if WINDOWS
 _platform?.BaslikGuncelle(Baslik(_calanAyet > 0 ? _calanAyet : 1), Sanatci);
#endif
 }

 bool DonguAcik() => OynaticiDurumMakinesi.DonguAcikMi(_tekrar, _uyku.Kip, _durum.Kip);

 /// <summary>Tekrar/uyku kipi değişince çalan MediaElement'e de uygula.</summary>
 void DonguUygula() { if (_medya != null) _medya.ShouldLoopPlayback = DonguAcik(); }

 void CalanAyetBildir() => CalanAyetDegisti?.Invoke(_sureNo, _calanAyet);

 void Bildir()
 {
#if WINDOWS
 _platform?.DurumGuncelle(_durum.Durum == OynaticiDurumu.Caliyor, _durum.Etkin);
#endif
 DurumDegisti?.Invoke();
 }

 /// <summary>
 /// Timers are created on the application dispatcher, so their ticks run on the UI thread.
 /// </summary>
 static IDispatcherTimer ZamanlayiciOlustur(TimeSpan aralik)
 {
 IDispatcher dispatcher = Application.Current?.Dispatcher
 ?? throw new InvalidOperationException("Dispatcher yok; zamanlayıcı kurulamaz.");
 IDispatcherTimer zamanlayici = dispatcher.CreateTimer();
 zamanlayici.Interval = aralik;
 return zamanlayici;
 }

 /// <summary>İlerleme çubuğu için aralık: âyet kipinde âyetin kendi aralığı, sûre kipinde tüm sûre.</summary>
 public (double Alt, double Ust) IlerlemeAraligi
 {
 get
 {
 BirlesikSure? birlesik = _birlesik;
 if (birlesik == null) return (0, 0);
 if (_durum.Kip == OynaticiKipi.TekAyet && _calanAyet >= 1 && _calanAyet <= birlesik.AyetBaslangic.Count)
 {
 double alt = birlesik.AyetBaslangic[_calanAyet - 1];
 // When no window end lies beyond the start, for example -1 after the end, the whole chapter
 // length is used as the upper bound.
 double ust = _tekAyetBitis > alt ? _tekAyetBitis : birlesik.ToplamSure;
 return (alt, ust);
 }
 return (0, birlesik.ToplamSure);
 }
 }
}
