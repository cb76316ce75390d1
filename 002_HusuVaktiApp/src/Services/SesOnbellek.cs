/*
 * Keeps a cache of verse MP3 files in an AppData "kiraat" folder and downloads each one through a
 * single shared HttpClient whose connections are opened by CiftYiginBaglanti. Every download is
 * written to a ".tmp" file first and renamed only once the body is fully written, so a file with
 * the final name is always complete. SureyiBirlestirAsync builds on SureyiIndirAsync: it fetches
 * the missing verses, estimates each verse's duration from its frame header, joins them into one
 * surah MP3 with a ".times" start index, and then deletes the verse files. Failures and
 * cancellations from downloading and joining surface as SesIndirmeException.
 */
using HusuVakti.Core.Abstractions;
using HusuVakti.Core.Kuran;

namespace HusuVakti.App.Services;

// Ses dosyalarını indirip AppData'da saklar
public sealed class SesOnbellek
{
    private readonly HttpClient _httpClient;
    private readonly string _onbellekDizini;

    public SesOnbellek()
    {
        // Every request on this client, for single verses and whole surahs alike, connects through
        // CiftYiginBaglanti.BaglanAsync with the DNS endpoint it is given.
        _httpClient = new HttpClient(new SocketsHttpHandler
        {
            ConnectCallback = (baglam, ct) =>
                HusuVakti.Core.Ag.CiftYiginBaglanti.BaglanAsync(baglam.DnsEndPoint, ct),
        });
        // Because responses are read with ResponseContentRead, this 30-second limit covers the
        // body as well as the headers.
        _httpClient.Timeout = TimeSpan.FromSeconds(30);

        _onbellekDizini = Path.Combine(FileSystem.Current.AppDataDirectory, "kiraat");
        if (!Directory.Exists(_onbellekDizini))
        {
            Directory.CreateDirectory(_onbellekDizini);
        }
    }

    // Ses önbellekte varsa onu, yoksa indirip önbelleğe alıp yolunu döner
    public async Task<string> YerelYolAsync(
        int sureNo, int ayetNo, string url, CancellationToken ct = default)
    {
        // The cache key is the file name alone, so the URL passed in does not decide whether a
        // cached file is reused.
        var dosyaAdi = FormatlaDosyaAdi(sureNo, ayetNo);
        var tam = Path.Combine(_onbellekDizini, dosyaAdi);
        if (File.Exists(tam))
        {
            return tam;
        }

        var gecici = tam + ".tmp";
        try
        {
            using var response =
                await _httpClient.GetAsync(url, HttpCompletionOption.ResponseContentRead, ct);
            response.EnsureSuccessStatusCode();

            await using var fs = new FileStream(gecici, FileMode.Create, FileAccess.Write, FileShare.None);
            await response.Content.CopyToAsync(fs, ct);
            // The stream is closed explicitly because it was opened with FileShare.None, and the
            // rename that follows needs the handle released.
            fs.Close();
            // The rename with overwrite false throws if the final name appeared in the meantime.
            // That error is caught below and reported as a download failure.
            File.Move(gecici, tam, overwrite: false);
            return tam;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Cancellation is rethrown as SesIndirmeException with no inner exception, so callers
            // catch one exception type and see no OperationCanceledException. The client's timeout,
            // with the token not cancelled, is a download failure below.
            try { File.Delete(gecici); } catch { }
            throw new SesIndirmeException(
                $"Sûre {sureNo} âyet {ayetNo} ses indirmesi iptal edildi.", null);
        }
        catch (Exception ex)
        {
            try { File.Delete(gecici); } catch { }
            throw new SesIndirmeException(
                $"Sûre {sureNo} âyet {ayetNo} ses indirilemedi: {ex.Message}", ex);
        }
    }

    // Sûrenin tüm âyet seslerini indirir; önbellekte olanları atlar.
    // İlk hatada ya da iptalde durur; yeni indirilen dosya sayısını döner.
    public async Task<int> SureyiIndirAsync(
        int sureNo, IReadOnlyList<AyetSesi> sesler,
        IProgress<(int Indirilen, int Toplam)>? ilerleme = null,
        CancellationToken ct = default)
    {
        // Counts only files that were actually downloaded, so a fully cached surah returns 0.
        var indirildi = 0;
        for (var i = 0; i < sesler.Count; i++)
        {
            if (ct.IsCancellationRequested)
                throw new SesIndirmeException($"Sûre {sureNo} ses indirmesi iptal edildi (âyet {sesler[i].AyetNo}).", null);
            var ayet = sesler[i];
            var dosyaAdi = FormatlaDosyaAdi(sureNo, ayet.AyetNo);
            var tam = Path.Combine(_onbellekDizini, dosyaAdi);
            // Already cached verses skip the network but still advance the progress report below.
            if (!File.Exists(tam))
            {
                try
                {
                    var gecici = tam + ".tmp";
                    using var response =
                        await _httpClient.GetAsync(ayet.Url, HttpCompletionOption.ResponseContentRead, ct);
                    response.EnsureSuccessStatusCode();
                    await using (var fs = new FileStream(gecici, FileMode.Create, FileAccess.Write, FileShare.None))
                    {
                        await response.Content.CopyToAsync(fs, ct);
                    }
                    File.Move(gecici, tam, overwrite: false);
                    indirildi++;
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    try { File.Delete(tam + ".tmp"); } catch { }
                    throw new SesIndirmeException(
                        $"Sûre {sureNo} ses indirmesi iptal edildi (âyet {ayet.AyetNo}).", null);
                }
                catch (Exception ex)
                {
                    // Başarısız indirme → yarım .tmp'yi temizle
                    try { File.Delete(tam + ".tmp"); } catch { }
                    throw new SesIndirmeException(
                        $"Sûre {sureNo} âyet {ayet.AyetNo} indirilemedi: {ex.Message}", ex);
                }
            }
            // Progress is reported by position in the list, for example (3, 7) after the third of
            // seven verses, whether that verse was downloaded or already cached.
            ilerleme?.Report((i + 1, sesler.Count));
        }
        return indirildi;
    }

    // Sûrenin tüm âyet mp3'lerini tek bir mp3'te ardı ardına birleştirir ve âyet başlangıçlarını
    // ayrı bir .times dosyasına yazar. Birleşme başarılı olunca âyet dosyaları silinir.
    // Birleşik dosya ve indeks, önbellek dizininin altındaki "birlesik" klasöründe durur.
    public async Task<BirlesikSure> SureyiBirlestirAsync(
        int sureNo, IReadOnlyList<AyetSesi> sesler,
        IProgress<(int Indirilen, int Toplam)>? ilerleme = null,
        CancellationToken ct = default)
    {
        // Daha önce üretilmiş birleşik varsa direkt onu döner
        if (BirlesikVarMi(sureNo))
        {
            // A present but unreadable or unparsable index yields null, and the code falls through
            // to rebuild the file from scratch.
            var eski = await ZamanlariOkuAsync(sureNo, ct);
            if (eski is not null)
            {
                await XingGuvenceAsync(eski.Yol);
                return eski;
            }
            // .times okunamadı → mp3'ü de temizle, baştan üret
            try { File.Delete(BirlesikYol(sureNo)); } catch { }
        }

        // Any failed or cancelled download throws here, before anything is written to the
        // "birlesik" folder.
        await SureyiIndirAsync(sureNo, sesler, ilerleme, ct);

        var dizin = BirlesikDizin();
        if (!Directory.Exists(dizin)) Directory.CreateDirectory(dizin);

        // Başlangıçları önbellekteki âyet mp3'lerinin sürelerinden, birleştirmeden önce hesapla
        var baslangic = new List<double>(sesler.Count);
        double toplam = 0;
        foreach (var ayet in sesler)
        {
            if (ct.IsCancellationRequested)
                throw new SesIndirmeException($"Sûre {sureNo} birleştirme iptal edildi.", null);
            // The start is recorded before the verse's duration is added. With durations of 3.5 s
            // and 4.0 s, the starts are 0 and 3.5 and the total is 7.5.
            baslangic.Add(toplam);
            var ad = FormatlaDosyaAdi(sureNo, ayet.AyetNo);
            var tam = Path.Combine(_onbellekDizini, ad);
            // A missing verse file adds no time, so its start equals the next verse's start. The
            // write loop below also skips it, which keeps the index and the audio aligned.
            if (File.Exists(tam))
                toplam += Mp3SuresiSaniye(tam);
        }

        var gecici = BirlesikYol(sureNo) + ".tmp";
        try
        {
            // Âyet dosyalarını .tmp'ye ardı ardına yaz
            await using (var cikis = new FileStream(gecici, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                foreach (var ayet in sesler)
                {
                    ct.ThrowIfCancellationRequested();
                    var ad = FormatlaDosyaAdi(sureNo, ayet.AyetNo);
                    var tam = Path.Combine(_onbellekDizini, ad);
                    // Skipping in the same way as the duration loop keeps every byte offset
                    // consistent with the computed starts.
                    if (!File.Exists(tam)) continue;
                    var bayt = await File.ReadAllBytesAsync(tam, ct);
                    var len = bayt.Length;
                    // Son 128 bayt ID3v1 etiketi olabilir ("TAG" ile başlar) — birleştirilmiş dosyada
                    // her âyetin arkasında etiket kalmasın diye kırp
                    if (len >= 128 && bayt[len - 128] == (byte)'T' && bayt[len - 127] == (byte)'A' && bayt[len - 126] == (byte)'G')
                        len -= 128;
                    await cikis.WriteAsync(bayt.AsMemory(0, len), ct);
                }
            }
            // Taşımadan önce başlığı gerekirse düzelt
            await XingGuvenceAsync(gecici);
            // The MP3 is moved into place before its index is written. If the index write then
            // fails, BirlesikVarMi later finds an MP3 with no index, deletes it, and a rebuild
            // follows.
            File.Move(gecici, BirlesikYol(sureNo), overwrite: false);

            // İndeks: her satır bir âyet başlangıcı, son satır "#" ile toplam süre.
            // "R" biçimi çift→metin→çift gidiş/dönüşü kayıpsız tutar.
            var dizgeler = new List<string>(baslangic.Count + 1);
            foreach (var b in baslangic)
                dizgeler.Add(b.ToString("R", System.Globalization.CultureInfo.InvariantCulture));
            // Written in invariant culture, so the index always uses "." as the decimal point. For
            // the example above the file reads "0", "3.5", "#7.5".
            dizgeler.Add("#" + toplam.ToString("R", System.Globalization.CultureInfo.InvariantCulture));
            await File.WriteAllLinesAsync(ZamanYol(sureNo), dizgeler, ct);

            // Sadece başarılı birleşme sonrası âyet parçalarını sil
            foreach (var ayet in sesler)
            {
                ct.ThrowIfCancellationRequested();
                var ad = FormatlaDosyaAdi(sureNo, ayet.AyetNo);
                var tam = Path.Combine(_onbellekDizini, ad);
                // Verse files are removed only after both the MP3 and its index exist, and a
                // failed delete is ignored.
                try { File.Delete(tam); } catch { }
            }

            return new BirlesikSure(BirlesikYol(sureNo), baslangic, toplam);
        }
        catch (OperationCanceledException)
        {
            // This deletes only the .tmp file. Once the move above has succeeded, a later failure
            // leaves the joined MP3 in place.
            try { File.Delete(gecici); } catch { }
            throw new SesIndirmeException($"Sûre {sureNo} birleştirme iptal edildi.", null);
        }
        catch (Exception ex)
        {
            try { File.Delete(gecici); } catch { }
            throw new SesIndirmeException($"Sûre {sureNo} birleştirilemedi: {ex.Message}", ex);
        }
    }

    private string BirlesikDizin() => Path.Combine(_onbellekDizini, "birlesik");
    private string BirlesikYol(int sureNo) => Path.Combine(BirlesikDizin(), $"{sureNo:000}_full.mp3");
    private string ZamanYol(int sureNo) => Path.Combine(BirlesikDizin(), $"{sureNo:000}_full.times");

    /// <summary>
    /// This is not only a check: when the index is missing it deletes an orphaned joined MP3 as a
    /// side effect and reports false.
    /// </summary>
    public bool BirlesikVarMi(int sureNo)
    {
        var mp3 = BirlesikYol(sureNo);
        var zaman = ZamanYol(sureNo);
        if (File.Exists(mp3) && File.Exists(zaman)) return true;
        // Yetim mp3 (indeksi yok) varsa temizle
        if (File.Exists(mp3))
        {
            try { File.Delete(mp3); } catch { }
        }
        return false;
    }

    // Önbellekte bulunan âyet dosyalarını sayar
    public int OnbellektekiSayi(int sureNo, IReadOnlyList<AyetSesi> sesler)
    {
        var sayi = 0;
        foreach (var ayet in sesler)
        {
            var ad = FormatlaDosyaAdi(sureNo, ayet.AyetNo);
            var tam = Path.Combine(_onbellekDizini, ad);
            if (File.Exists(tam)) sayi++;
        }
        return sayi;
    }

    public bool OnbellekteVarMi(int sureNo, int ayetNo)
    {
        // Karar Core.Kuran.IndirmePlani.OnbellekteVarMi'de: âyet dosyası ya da birleşik sûre
        return IndirmePlani.OnbellekteVarMi(
            FormatlaDosyaAdi(sureNo, ayetNo),
            ad => File.Exists(Path.Combine(_onbellekDizini, ad)),
            BirlesikVarMi);
    }

    // Önbellek dizininin bulunduğu sürücüdeki boş yer (bayt); okunamazsa null
    public long? BosYerBayt()
    {
        try
        {
            // The free space is measured on the drive root of the cache folder's full path. Any
            // failure, including a null root, is caught and returns null.
            return new DriveInfo(Path.GetPathRoot(Path.GetFullPath(_onbellekDizini))!).AvailableFreeSpace;
        }
        catch (Exception)
        {
            return null;
        }
    }

    // Birleşik dosyanın başlığını gerekirse Mp3XingYamasi ile düzeltir. Denetlenen dosyalar
    // boyut ve yazma zamanıyla hatırlanır; değişmemişse yeniden denetlenmez. Hata yalnız günlüğe yazılır.
    private static async Task XingGuvenceAsync(string yol)
    {
        try
        {
            // The header work runs on the thread pool, and any exception from it is only logged,
            // so callers still receive the file unchanged.
            await Task.Run(() =>
            {
                var fi = new FileInfo(yol);
                var olcut = (fi.Length, fi.LastWriteTimeUtc);
                // A path whose length and last write time match the remembered pair is not
                // inspected again.
                if (_xingDenetlenen.TryGetValue(yol, out var once) && once == olcut) return;
                if (Mp3XingYamasi.YamaGerekli(yol))
                {
                    Mp3XingYamasi.Yamala(yol);
                    // Patching changes the file, so the pair is read again and the next call skips
                    // it.
                    fi.Refresh();
                    olcut = (fi.Length, fi.LastWriteTimeUtc);
                }
                _xingDenetlenen[yol] = olcut;
            });
        }
        catch (Exception ex)
        {
            Gunluk.Hata("ses-xing", ex,
                "birleşik dosya başlığı düzeltilemedi — eski hâliyle çalınır");
        }
    }

    /// <summary>
    /// Both numbers are padded to three digits: surah 2, verse 7 gives "002007.mp3".
    /// </summary>
    private static string FormatlaDosyaAdi(int sureNo, int ayetNo) => $"{sureNo:000}{ayetNo:000}.mp3";

    // times dosyası: satır 1..N = âyet başlangıçları (saniye), son satır = toplam süre ("#" ile)
    private async Task<BirlesikSure?> ZamanlariOkuAsync(int sureNo, CancellationToken ct)
    {
        try
        {
            var satirlar = await File.ReadAllLinesAsync(ZamanYol(sureNo), ct);
            var baslangiclar = new List<double>();
            double toplam = 0;
            foreach (var s in satirlar)
            {
                // A line starting with "#" sets the total; other non-blank lines are verse starts
                // in file order. Without a "#" line the total stays 0, and any parse failure makes
                // the whole read return null.
                if (s.StartsWith("#")) toplam = double.Parse(s[1..], System.Globalization.CultureInfo.InvariantCulture);
                else if (!string.IsNullOrWhiteSpace(s)) baslangiclar.Add(double.Parse(s, System.Globalization.CultureInfo.InvariantCulture));
            }
            return new BirlesikSure(BirlesikYol(sureNo), baslangiclar, toplam);
        }
        catch
        {
            return null;
        }
    }

    // Süreyi (saniye) ilk çerçevenin bit hızı ve dosya boyutundan yaklaşık hesaplar (CBR varsayımı).
    private static readonly int[] Mpeg1L3BitHizi =
        // index: 0=free, 1..14 = bit hızı kb/s, 15=reserved
        [0, 32, 40, 48, 56, 64, 80, 96, 112, 128, 160, 192, 224, 256, 320, 0];

    /// <summary>
    /// A static map keyed by file path, shared by every SesOnbellek instance and safe for
    /// concurrent calls from thread-pool work.
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, (long Bayt, DateTime Yazma)> _xingDenetlenen = new();

    /// <summary>
    /// Any read error or unrecognised header returns 0, which gives that verse no length in the
    /// start index.
    /// </summary>
    private static double Mp3SuresiSaniye(string yol)
    {
        try
        {
            // Tüm dosyayı belleğe almadan yalnız başlıkları okur
            long toplamBoyut = new FileInfo(yol).Length;
            using var fs = new FileStream(yol, FileMode.Open, FileAccess.Read, FileShare.Read);
            Span<byte> baslik = stackalloc byte[10];
            if (fs.Read(baslik) < 10) return 0;
            long atla = 0;
            // When the file starts with an ID3v2 tag, the first frame is looked for right after
            // that tag.
            if (baslik[0] == (byte)'I' && baslik[1] == (byte)'D' && baslik[2] == (byte)'3')
            {
                // ID3v2 boyutu syncsafe kodlanmış
                long boyut = ((baslik[6] & 0x7F) << 21) | ((baslik[7] & 0x7F) << 14)
                           | ((baslik[8] & 0x7F) << 7) | (baslik[9] & 0x7F);
                atla = 10 + boyut;
            }
            fs.Seek(atla, SeekOrigin.Begin);
            Span<byte> cerceveBasligi = stackalloc byte[4];
            if (fs.Read(cerceveBasligi) < 4) return 0;
            // The first frame must begin with 11 set sync bits; otherwise the duration is 0.
            if (cerceveBasligi[0] != 0xFF || (cerceveBasligi[1] & 0xE0) != 0xE0) return 0;
            // The bitrate index is the upper 4 bits of the third header byte. Indexes whose table
            // entry is 0 make the duration 0.
            int idx = (cerceveBasligi[2] >> 4) & 0x0F;
            int kbps = Mpeg1L3BitHizi[idx];
            if (kbps <= 0) return 0;
            // süre = (ID3v2 sonrası boyut - varsa 128 bayt ID3v1) * 8 / bit hızı; birleştirme de
            // etiketi yalnız "TAG" varsa kırpar.
            long sesBaytSayisi = toplamBoyut - atla;
            Span<byte> etiket = stackalloc byte[3];
            if (sesBaytSayisi > 128 && fs.Seek(-128, SeekOrigin.End) > 0 && fs.Read(etiket) == 3 && etiket.SequenceEqual("TAG"u8))
                sesBaytSayisi -= 128;
            return (sesBaytSayisi * 8.0) / (kbps * 1000.0);
        }
        catch
        {
            return 0;
        }
    }
}

/// <summary>
/// AyetBaslangic holds the offset in seconds of each verse, in list order, within the joined file
/// at Yol.
/// </summary>
public sealed record BirlesikSure(string Yol, IReadOnlyList<double> AyetBaslangic, double ToplamSure);

public sealed class SesIndirmeException : Exception
{
    public SesIndirmeException(string message, Exception? inner)
        : base(message, inner) { }
}
