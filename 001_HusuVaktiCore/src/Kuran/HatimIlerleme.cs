/*
 * Turns reading positions into section progress and turns a download intent into per-verse audio
 * file keys, then prices them. CuzunSonAyeti is the shared anchor. TamamlananCuz compares a verse
 * against it, and KapsamAnahtarlari pairs it with CuzHesaplayici.Baslangici to bound each
 * section's verses. Plan filters keys through a caller-supplied cache check, which OnbellekteVarMi
 * can serve by parsing keys with AnahtarCoz, and sums their known sizes. DiskYeterliMi and
 * IzinVarMi then gate the download on free space and connection type, and per-chapter verse counts
 * always come from the caller through sureAyetSayisi.
 */
namespace HusuVakti.Core.Kuran;

/// <summary>
/// Hatim ilerlemesini cüz bazında ölçen saf (I/O'suz) yardımcılar. Bir cüz,
/// hatimdeki son ayeti okunduğu an tamamlanmış sayılır.
/// </summary>
public static class HatimIlerleme
{
    /// <summary>
    /// Verilen cüzün son ayeti: bir sonraki cüzün başlangıcından bir önceki ayet;
    /// 30. cüz için 114. surenin son ayeti. Cüz numarası 1–30 aralığına sıkıştırılır.
    /// </summary>
    public static AyetKonumu CuzunSonAyeti(int cuzNo, Func<int, int> sureAyetSayisi)
    {
        // Out-of-range input is clamped rather than rejected, so 0 behaves as section 1 and 31 as
        // section 30.
        int cuz = Math.Clamp(cuzNo, 1, CuzHesaplayici.CuzSayisi);
        // The last section has no successor to look at, so its end is fixed at the final verse of
        // chapter 114.
        if (cuz == CuzHesaplayici.CuzSayisi) return new AyetKonumu(SureGezinme.SureSayisi, sureAyetSayisi(SureGezinme.SureSayisi));
        var sonraki = CuzHesaplayici.Baslangici(cuz + 1);
        // When the next section starts at verse 1, the end lies in the previous chapter; a start
        // at (3,1) gives (2, sureAyetSayisi(2)).
        if (sonraki.AyetNo <= 1)
            return new AyetKonumu(sonraki.SureNo - 1, sureAyetSayisi(sonraki.SureNo - 1));
        // Otherwise the end is the verse just before the start in the same chapter, so a start at
        // (2,142) gives (2,141).
        return new AyetKonumu(sonraki.SureNo, sonraki.AyetNo - 1);
    }

    /// <summary>
    /// <c>(sureNo, ayetNo)</c> bulunduğu cüzün son ayetiyse o cüzün numarası,
    /// değilse <c>null</c>.
    /// </summary>
    public static int? TamamlananCuz(int sureNo, int ayetNo, Func<int, int> sureAyetSayisi)
    {
        // The section is returned only when the verse equals that section's end by record
        // equality; every other verse of the section yields null.
        int cuz = CuzHesaplayici.CuzNo(sureNo, ayetNo);
        return CuzunSonAyeti(cuz, sureAyetSayisi) == new AyetKonumu(sureNo, ayetNo) ? cuz : null;
    }

    /// <summary>
    /// Entries outside 1–30 are dropped and duplicates collapse, so {1,1,3,40} counts 2 of 30. The
    /// next section is the lowest missing number, 2 in that example, and is null only when all
    /// thirty are present.
    /// </summary>
    public static HatimOzeti Ozet(IReadOnlyCollection<int> okunanCuzler)
    {
        var benzersiz = okunanCuzler.Where(c => c is >= 1 and <= CuzHesaplayici.CuzSayisi).ToHashSet();
        int? sonraki = null;
        for (int c = 1; c <= CuzHesaplayici.CuzSayisi; c++)
            if (!benzersiz.Contains(c)) { sonraki = c; break; }
        return new HatimOzeti(benzersiz.Count, CuzHesaplayici.CuzSayisi, sonraki);
    }
}

/// <summary>
/// İndirilecek ayet kümesinin niyeti: belirli sureler, belirli cüzler ya da
/// tüm Kur'an.
/// </summary>
public sealed record IndirmeKapsami
{
    /// <summary>
    /// The factory methods below set only one of these; when Tumu is true, KapsamAnahtarlari
    /// ignores both lists.
    /// </summary>
    public IReadOnlyList<int> Sureler { get; init; } = Array.Empty<int>();
    public IReadOnlyList<int> Cuzler { get; init; } = Array.Empty<int>();
    public bool Tumu { get; init; }

    public static IndirmeKapsami SureKumesi(IEnumerable<int> sureler) =>
        new() { Sureler = sureler.ToList() };
    public static IndirmeKapsami CuzKumesi(IEnumerable<int> cuzler) =>
        new() { Cuzler = cuzler.ToList() };
    public static IndirmeKapsami TumKuran() => new() { Tumu = true };
}

/// <summary>
/// Bir planlama hesabının sonucu: indirilecek dosya anahtarları, bilinen
/// boyutların bayt toplamı (hiçbir boyut bilinmiyorsa <c>null</c>) ve boyutu
/// bilinmeyen dosya sayısı.
/// </summary>
public sealed record IndirmePlaniSonucu(
    IReadOnlyList<string> IndirilecekAnahtarlar,
    long? ToplamBayt,
    int BilinmeyenBoyutSayisi);

/// <summary>
/// Kapsamı (<see cref="IndirmeKapsami"/>) somut dosya anahtarlarına çevirip
/// indirme teklifini hesaplayan saf (platformdan bağımsız) katman.
/// </summary>
public static class IndirmePlani
{
    /// <summary>Dosya anahtarı: üç haneli sure ve üç haneli ayet numarası,
    /// ardından <c>.mp3</c> (ör. <c>001001.mp3</c>).</summary>
    public static string Anahtar(int sureNo, int ayetNo) => $"{sureNo:000}{ayetNo:000}.mp3";

    /// <summary>
    /// Kapsamdaki tüm ayetlerin anahtarları, tekrarsız ve sure/ayet sırasıyla.
    /// </summary>
    /// <param name="kapsam">İndirme niyeti.</param>
    /// <param name="sureAyetSayisi">Bir surenin kaç ayeti olduğu.</param>
    public static IReadOnlyList<string> KapsamAnahtarlari(
        IndirmeKapsami kapsam, Func<int, int> sureAyetSayisi)
    {
        // sonuc keeps insertion order while gorulen blocks repeated keys, so the returned list
        // stays ordered and free of duplicates.
        var sonuc = new List<string>();
        var gorulen = new HashSet<string>();

        void Ekle(int sure, int ayet)
        {
            var a = Anahtar(sure, ayet);
            if (gorulen.Add(a)) sonuc.Add(a);
        }

        void SureEkle(int sure)
        {
            // Chapter numbers outside 1–114 are skipped without error.
            if (sure is < 1 or > SureGezinme.SureSayisi) return;
            for (int a = 1; a <= sureAyetSayisi(sure); a++) Ekle(sure, a);
        }

        if (kapsam.Tumu)
        {
            for (int s = 1; s <= SureGezinme.SureSayisi; s++) SureEkle(s);
            // Walking chapters 1 to 114 already yields chapter/verse order, so this path needs no
            // sorting.
            return sonuc;
        }

        // Surelerden ve cüzlerden gelen ayetler tek bir sıralı kümede birleşir;
        // böylece örtüşen ayetler yalnız bir kez eklenir.
        var ayetler = new SortedSet<(int Sure, int Ayet)>();
        // Invalid chapter and section numbers are filtered out instead of raising.
        foreach (var s in kapsam.Sureler.Where(s => s is >= 1 and <= SureGezinme.SureSayisi))
            for (int a = 1; a <= sureAyetSayisi(s); a++) ayetler.Add((s, a));
        foreach (var c in kapsam.Cuzler.Where(c => c is >= 1 and <= CuzHesaplayici.CuzSayisi))
        {
            var ilk = CuzHesaplayici.Baslangici(c);
            var son = HatimIlerleme.CuzunSonAyeti(c, sureAyetSayisi);
            // A section may span several chapters. The first chapter starts at the section's start
            // verse and the last ends at its end verse, while chapters in between are taken whole.
            for (int s = ilk.SureNo; s <= son.SureNo; s++)
            {
                int ilkAyet = s == ilk.SureNo ? ilk.AyetNo : 1;
                int sonAyet = s == son.SureNo ? son.AyetNo : sureAyetSayisi(s);
                for (int a = ilkAyet; a <= sonAyet; a++) ayetler.Add((s, a));
            }
        }

        // SortedSet orders the tuples by chapter and then by verse, so keys come out in reading
        // order.
        foreach (var (s, a) in ayetler) Ekle(s, a);
        return sonuc;
    }

    /// <summary>
    /// Kapsamın önbellekte olmayan kısmı için indirme teklifi.
    /// </summary>
    /// <param name="onbellekteVar">Anahtarın zaten diskte olup olmadığı.</param>
    /// <param name="boyut">Anahtarın bilinen bayt boyutu; bilinmiyorsa <c>null</c>.</param>
    public static IndirmePlaniSonucu Plan(
        IndirmeKapsami kapsam,
        Func<int, int> sureAyetSayisi,
        Func<string, bool> onbellekteVar,
        Func<string, long?> boyut)
    {
        // Cached keys are dropped before sizing, so the plan covers only what still has to be
        // fetched.
        var indirilecekAnahtarlar = KapsamAnahtarlari(kapsam, sureAyetSayisi)
            .Where(k => !onbellekteVar(k))
            .ToList();

        long bilinenToplam = 0;
        int bilinmeyen = 0;
        foreach (var anahtar in indirilecekAnahtarlar)
        {
            var b = boyut(anahtar);
            // Null and negative sizes both count as unknown; only non-negative values add to the
            // total.
            if (b is >= 0) bilinenToplam += b.Value;
            else bilinmeyen++;
        }

        // Hiçbir dosyanın boyutu bilinmiyorsa toplam da bilinmiyor sayılır.
        long? toplam = indirilecekAnahtarlar.Count > 0 && bilinmeyen == indirilecekAnahtarlar.Count
            ? null
            : bilinenToplam;

        // An empty plan yields a total of 0, not null, because the null case needs at least one
        // key. Three keys sized 100, null and 200 give a total of 300 with one unknown.
        return new IndirmePlaniSonucu(indirilecekAnahtarlar, toplam, bilinmeyen);
    }

    /// <summary>
    /// Bir dosya anahtarından <c>(sure, ayet)</c>'yi geri çıkarır.
    /// </summary>
    public static bool AnahtarCoz(string anahtar, out int sure, out int ayet)
    {
        // Outputs start at zero so they are assigned on every path. A valid key has exactly ten
        // characters, six digits then .mp3, as Anahtar builds it, e.g. 001001.mp3 gives (1,1).
        // NumberStyles.None accepts digits only, so signs or spaces fail the parse.
        sure = 0; ayet = 0;
        return anahtar is not null
            && anahtar.Length == 10
            && anahtar.EndsWith(".mp3", StringComparison.Ordinal)
            && int.TryParse(anahtar.AsSpan(0, 3), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out sure)
            && int.TryParse(anahtar.AsSpan(3, 3), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out ayet);
    }

    /// <summary>
    /// Anahtarın ayet dosyası varsa ya da ait olduğu sure için birleşik bir
    /// dosya varsa önbellekte sayılır.
    /// </summary>
    /// <param name="ayetDosyasiVar">Anahtara ait ayet dosyası diskte mi.</param>
    /// <param name="birlesikSureVar">Surenin birleşik dosyası diskte mi.</param>
    public static bool OnbellekteVarMi(
        string anahtar, Func<string, bool> ayetDosyasiVar, Func<int, bool> birlesikSureVar)
    {
        // A per-verse file is checked first. Otherwise the chapter's combined file decides, so a
        // key that fails to parse counts as cached only if its own file exists.
        if (ayetDosyasiVar(anahtar)) return true;
        return AnahtarCoz(anahtar, out int sure, out _) && birlesikSureVar(sure);
    }

    /// <summary>
    /// Boş alanın gerekli baytı, onun %10'unu ve sabit rezervi karşılayıp
    /// karşılamadığı.
    /// </summary>
    /// <param name="gerekliBayt">İndirilecek bayt miktarı.</param>
    /// <param name="bosBayt">Diskteki boş alan; bilinmiyorsa <c>null</c> (bu durumda yeterli sayılır).</param>
    /// <param name="ekRezervBayt">Ek sabit rezerv (varsayılan 50 MB).</param>
    public static bool DiskYeterliMi(
        long gerekliBayt, long? bosBayt, long ekRezervBayt = 50L * 1024 * 1024)
    {
        if (bosBayt is null) return true;
        // Needed space is the size plus a tenth of it (integer division) plus the reserve. For 100
        // MB to download, the check asks for 100 + 10 + 50 = 160 MB free.
        return bosBayt.Value >= gerekliBayt + gerekliBayt / 10 + ekRezervBayt;
    }

    /// <summary>
    /// "Sadece Wi-Fi'da indir" ayarının mevcut bağlantı türüne izin verip
    /// vermediği.
    /// </summary>
    public static bool IzinVarMi(BaglantiTuru tur, bool yalnizWifi)
    {
        // Wi-Fi is always allowed, and other enum values not listed are refused.
        return tur switch
        {
            BaglantiTuru.Wifi => true,
            // Bilinmeyen bağlantı türü hücresel gibi ele alınır.
            BaglantiTuru.Bilinmiyor or BaglantiTuru.Hucresel => !yalnizWifi,
            _ => false,
        };
    }
}
