/*
 * Tracks which obligatory prayers were marked as performed on each day, keyed by "yyyy-MM-dd"
 * strings in the shared NamazDeposuVerisi, and derives daily summaries and the yesterday
 * suggestion from those marks. All state lives in that data object, so marks and settings changed
 * here are seen by anything else holding it, and they persist only when the owner saves it. The
 * prayer day comes from the imsak threshold in NamazGunuBul, while the future-day check and the
 * 7-day window use the plain calendar day from the clock.
 */
using System.Globalization;
using HusuVakti.Core.Abstractions;

namespace HusuVakti.Core.Namaz;

/// <summary>
/// Kılındı işaretlerinin günlük durum çözümlemesi.
/// Günü işaretlenebilen farz vakitleri sunar (<see cref="AktifVakitler"/>),
/// günlük özeti çıkarır (7 günlük grafik için) ve dün için akıllı öneriyi
/// hesaplar (<see cref="DunIsaretsiz"/>).
/// </summary>
public sealed class KilinanDefteri
{
    /// <summary>
    /// Ortak farz akışı: sabah, öğle, ikindi, akşam, yatsı. Vitir yalnızca
    /// <see cref="VitirAcik"/> açıkken bu listenin sonuna eklenir.
    /// </summary>
    private static readonly FarzVakti[] BesVakit =
    [
        FarzVakti.Sabah,
        FarzVakti.Ogle,
        FarzVakti.Ikindi,
        FarzVakti.Aksam,
        FarzVakti.Yatsi,
    ];

    /// <summary>
    /// Changed in place and never saved here, so changes persist only when whoever holds the same
    /// object writes it back.
    /// </summary>
    private readonly NamazDeposuVerisi _veri;
    private readonly IClock _saat;

    /// <summary>
    /// Defteri veriyle bağlar. <paramref name="veri"/> veya <paramref name="saat"/>
    /// null ise <see cref="ArgumentNullException"/> fırlatır.
    /// <para>
    /// İlk kullanım günü (<see cref="NamazDeposuVerisi.IlkGun"/>) henüz
    /// yoksa <see cref="Bugun"/> anahtarıyla damgalanır; boş kalırsa
    /// <see cref="DunIsaretsiz"/> defterin kullanılmadığı geçmiş günleri de
    /// işaretsiz sayıp kazayı kabartırdı.
    /// </para>
    /// </summary>
    public KilinanDefteri(NamazDeposuVerisi veri, IClock saat)
    {
        _veri = veri ?? throw new ArgumentNullException(nameof(veri));
        _saat = saat ?? throw new ArgumentNullException(nameof(saat));
        // ??= keeps an existing first day, so only the first construction against empty data
        // stamps it, and it uses the calendar day rather than the prayer day.
        _veri.IlkGun ??= Anahtar(Bugun);
    }

    /// <summary>
    /// Verilen günü sabit kültürle "yyyy-MM-dd" anahtarına çevirir.
    /// </summary>
    public static string Anahtar(DateOnly gun) => gun.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>
    /// Mevcut yerel günü (cihaz saat dilimi) döndürür.
    /// </summary>
    public DateOnly Bugun => DateOnly.FromDateTime(_saat.LocalNow.DateTime);

    /// <summary>
    /// Bugünün imsak zamanı (varsa). <see cref="NamazGunu"/> bu eşiğe göre
    /// gün atlamasını belirler; null ise eşik atlanır ve gün yerel
    /// takvim tarihi olarak kalır.
    /// </summary>
    public TimeOnly? BugunImsak { get; set; }

    /// <summary>
    /// Mantıklı namaz günü. Yatsı gece yarısından sonra da sürer; bu
    /// yüzden imsak henüz geçmemişse an bir önceki gün sayılır: gece 02'de
    /// kılan biri dünün yatsısını işaretleyebilsin.
    /// </summary>
    public DateOnly NamazGunu => NamazGunuBul(_saat.LocalNow.DateTime, BugunImsak);

    /// <summary>
    /// Verilen anı imsak eşiğiyle mantıklı namaz gününe çözer.
    /// <para>
    /// Kural: namaz günü gece yarısı değişmez; imsak zamanından önceki an
    /// bir önceki takvim gününe aittir. Örnek: pazartesi 01:00'de kılınan
    /// yatsı pazar gününe yazılır; imsaktan sonra gün pazartesidir.
    /// </para>
    /// <para>
    /// <paramref name="imsak"/> null ise eşik uygulanmaz; takvim tarihi
    /// döner.
    /// </para>
    /// </summary>
    public static DateOnly NamazGunuBul(DateTime yerelAn, TimeOnly? imsak)
    {
        DateOnly takvimGunu = DateOnly.FromDateTime(yerelAn);
        // The comparison is strict: with imsak at 05:30, a moment at 01:00 on day D gives D-1,
        // while exactly 05:30 or 06:00 gives D.
        return imsak is { } imsakSaati && TimeOnly.FromDateTime(yerelAn) < imsakSaati
            ? takvimGunu.AddDays(-1)
            : takvimGunu;
    }

    /// <summary>
    /// Vitir takibi açık mı (kalıcı ayar).
    /// </summary>
    public bool VitirAcik
    {
        get => _veri.VitirAcik;
        set => _veri.VitirAcik = value;
    }

    /// <summary>
    /// Günün işaretlenebilir farz vakitleri. Varsayılan 5 vakittir (imsak ve
    /// güneş namaz değil, işaretlenemez); <see cref="VitirAcik"/> açıldığında
    /// sonuna vitir eklenir.
    /// </summary>
    public IReadOnlyList<FarzVakti> AktifVakitler
    {
        get
        {
            // With vitir off, the shared static array itself is returned; with vitir on, a new
            // array is built on every call, with Vitir last.
            if (!_veri.VitirAcik)
            {
                return BesVakit;
            }

            return [.. BesVakit, FarzVakti.Vitir];
        }
    }

    /// <summary>
    /// Verilen gün vakti kılınmış sayılır mı. Bilinmeyen gün/vakit çifti veya
    /// hiç işaret yoksa false.
    /// </summary>
    public bool Kilindi(DateOnly gun, FarzVakti vakit)
    {
        // Vakit names are compared by their enum names, which is how Isaretle stores them.
        return _veri.Kilinan.TryGetValue(Anahtar(gun), out List<string>? kilinanlar) && kilinanlar.Contains(vakit.ToString());
    }

    /// <summary>
    /// Günü vakti kılındı olarak işaretler. Gelecek gün
    /// <see cref="ArgumentOutOfRangeException"/> fırlatır; vitir ayar kapalıysa
    /// sessizce false döner.
    /// </summary>
    public bool Isaretle(DateOnly gun, FarzVakti vakit)
    {
        // The check is against the calendar day, so at 02:00 before imsak the previous prayer day
        // can still be marked.
        if (gun > Bugun)
        {
            throw new ArgumentOutOfRangeException(nameof(gun), "Gelecek gün işaretlenemez.");
        }

        if (vakit == FarzVakti.Vitir && !_veri.VitirAcik)
        {
            return false;
        }

        string anahtar = Anahtar(gun);
        if (!_veri.Kilinan.TryGetValue(anahtar, out List<string>? kilinanlar))
        {
            kilinanlar = [];
            _veri.Kilinan[anahtar] = kilinanlar;
        }

        // The Contains guard keeps each vakit at most once per day, so marking it again returns
        // true and changes nothing.
        if (!kilinanlar.Contains(vakit.ToString()))
        {
            kilinanlar.Add(vakit.ToString());
        }

        return true;
    }

    /// <summary>
    /// Günün vakti için kılındı damgasını kaldırır; öncesinde kılındı olarak
    /// işaretlenmemişse false döner.
    /// </summary>
    public bool GeriAl(DateOnly gun, FarzVakti vakit)
    {
        string anahtar = Anahtar(gun);
        if (!_veri.Kilinan.TryGetValue(anahtar, out List<string>? kilinanlar) || !kilinanlar.Remove(vakit.ToString()))
        {
            return false;
        }

        // Dropping an emptied day keeps empty lists out of Kilinan, so a key exists only while at
        // least one mark remains.
        if (kilinanlar.Count == 0)
        {
            _veri.Kilinan.Remove(anahtar);
        }

        return true;
    }

    /// <summary>
    /// Kılındı ise geri alır; değilse işaretler. Son durumu döndürür.
    /// </summary>
    public bool Degistir(DateOnly gun, FarzVakti vakit)
    {
        // Returns the state after the call: undoing a mark gives !true, which is false; marking
        // gives true, or false when Vitir is off and nothing changes.
        return Kilindi(gun, vakit) ? !GeriAl(gun, vakit) : Isaretle(gun, vakit);
    }

    /// <summary>
    /// Günün kılındı sayısı ve görünür (ayar bağımlı) toplamından
    /// <see cref="GunOzeti"/> üretir.
    /// </summary>
    public GunOzeti Ozet(DateOnly gun)
    {
        IReadOnlyList<FarzVakti> vakitler = AktifVakitler;
        // Only active vakitler are counted, so a stored Vitir mark is ignored while vitir is off,
        // and the total is 5 or 6.
        return new GunOzeti(gun, vakitler.Count(v => Kilindi(gun, v)), vakitler.Count);
    }

    /// <summary>
    /// Bugünden geriye 7 günlük özeti (eski → yeni).
    /// </summary>
    public IReadOnlyList<GunOzeti> Son7Gun()
    {
        DateOnly bugun = Bugun;
        // i runs from 0 to 6, giving the calendar days Bugun-6 through Bugun, oldest first.
        return Enumerable.Range(0, 7).Select(i => Ozet(bugun.AddDays(i - 6))).ToList();
    }

    /// <summary>
    /// Dünün işaretsiz farz vakitleri (sabah, öğle, ikindi, akşam, yatsı;
    /// vitir dahil değil). Öneri akışı: "dün aşağıdaki vakitler
    /// kılınmamış görünüyor, kazaya ekleyeyim mi?".
    /// <para>
    /// Dün, defterin ilk kullanım gününden önceyse veya dünün önerisi
    /// zaten cevaplandıysa boş liste döner.
    /// </para>
    /// </summary>
    public IReadOnlyList<FarzVakti> DunIsaretsiz()
    {
        DateOnly dun = NamazGunu.AddDays(-1);
        string anahtar = Anahtar(dun);

        // Ordinal comparison of zero-padded yyyy-MM-dd keys follows date order, since "09" sorts
        // before "10" in the day part; a yesterday before the first day yields nothing.
        if (_veri.IlkGun is { } ilk && string.CompareOrdinal(anahtar, ilk) < 0)
        {
            return [];
        }

        // After yesterday's key is recorded, the next prayer day's yesterday sorts later than it,
        // so suggestions start again.
        if (_veri.OneriCevaplananGun is { } onerildi && string.CompareOrdinal(onerildi, anahtar) >= 0)
        {
            return [];
        }

        // Only the five are checked, never Vitir, whatever the vitir setting.
        return BesVakit.Where(v => !Kilindi(dun, v)).ToList();
    }

    /// <summary>
    /// Dün için öneri cevaplandı (onay veya red). Sonraki
    /// <see cref="DunIsaretsiz"/> o gün ve öncesi için öneri üretmez.
    /// </summary>
    public void DunOnerisiniKapat()
    {
        // Uses the same NamazGunu-based yesterday as DunIsaretsiz, so the two agree after midnight
        // and before imsak.
        _veri.OneriCevaplananGun = Anahtar(NamazGunu.AddDays(-1));
    }
}
