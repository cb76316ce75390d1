/*
 * Computes one day's six prayer times offline from a date, latitude, longitude and time zone.
 * Hesapla turns the date into a longitude-shifted Julian day and gets each time in hours from the
 * sun's declination and equation of time (GunesKonumu), with Ac solving the hour angle for
 * OgleSaati and IkindiSaati too. It then moves the times to UTC, caps dawn and night times at a
 * share of the night, adds fixed minute offsets, and rounds each to local clock time.
 */
using HusuVakti.Core.Models;

namespace HusuVakti.Core.Vakitler;

public sealed class VakitHesaplanamadiException : Exception
{
    public VakitHesaplanamadiException(string message) : base(message) { }
}

/// <summary>Çevrimdışı yerel vakit hesaplayıcı.</summary>
public static class YerelVakitHesaplayici
{
    public const double ImsakAcisi = 18;
    public const double YatsiAcisi = 17;
    private const double DogusBatisAcisi = 0.833;
    private const double IkindiGolgeKatsayisi = 1;
    private const double GunesTemkini = -7;
    private const double OgleTemkini = 5;
    private const double IkindiTemkini = 4;
    private const double AksamTemkini = 7;
    private const int YinelemeSayisi = 1;

    public static GunlukVakitler Hesapla(DateOnly tarih, double enlem, double boylam, TimeZoneInfo dilim)
    {
        ArgumentNullException.ThrowIfNull(dilim);
        if (enlem is < -90 or > 90 || boylam is < -180 or > 180 || double.IsNaN(enlem) || double.IsNaN(boylam))
            throw new ArgumentOutOfRangeException(nameof(enlem), "Geçersiz koordinat.");

        double julyenGunu = JulyenGunu(tarih.Year, tarih.Month, tarih.Day);
        // Each time's day fraction is added to t0 before the sun position is taken; 29° east moves
        // it about 0.0806 day earlier.
        double t0 = julyenGunu - (boylam / 360.0);

        double imsakSaati = 5.0;
        double gunDogusu = 6.0;
        double ogleSaati = 12.0;
        double ikindiSaati = 13.0;
        double aksamSaati = 18.0;
        double yatsiSaati = 18.0;

        for (int dongu = 0; dongu < YinelemeSayisi; dongu++)
        {
            imsakSaati = Ac(t0, enlem, ImsakAcisi, Kesir(imsakSaati, 5), false);
            gunDogusu = Ac(t0, enlem, DogusBatisAcisi, Kesir(gunDogusu, 6), false);
            ogleSaati = OgleSaati(t0, Kesir(ogleSaati, 12));
            ikindiSaati = IkindiSaati(t0, enlem, Kesir(ikindiSaati, 13));
            aksamSaati = Ac(t0, enlem, DogusBatisAcisi, Kesir(aksamSaati, 18), true);
            yatsiSaati = Ac(t0, enlem, YatsiAcisi, Kesir(yatsiSaati, 18), true);
        }

        // NaN koruması — aşırı enlemde Ac/IkindiSaati NaN döndürebilir; sessizce geçersiz vakit
        // yazmak yerine deterministik hata verilir.
        if (double.IsNaN(gunDogusu) || double.IsNaN(aksamSaati) || double.IsNaN(ogleSaati) || double.IsNaN(ikindiSaati))
            throw new VakitHesaplanamadiException(
                $"{tarih:yyyy-MM-dd} için güneş doğuşu/batışı hesaplanamıyor (enlem {enlem:F2}).");

        // Subtracting longitude/15 turns the solar hours into UTC hours, e.g. 29° east shifts each
        // by about 1.93 hours; values may now fall below 0 or above 24.
        double saatDuzeltmesi = boylam / 15.0;
        imsakSaati -= saatDuzeltmesi;
        gunDogusu -= saatDuzeltmesi;
        ogleSaati -= saatDuzeltmesi;
        ikindiSaati -= saatDuzeltmesi;
        aksamSaati -= saatDuzeltmesi;
        yatsiSaati -= saatDuzeltmesi;

        // The night runs from sunset to the next sunrise across midnight: sunset 17.5 and sunrise
        // 4.0 UTC give 10.5 hours. Imsak and yatsi are left out of the NaN check above because
        // this step replaces a NaN.
        var gece = SaatFarki(aksamSaati, gunDogusu);
        imsakSaati = YuksekEnlemDuzelt(imsakSaati, gunDogusu, ImsakAcisi, gece, saatYonunde: false);
        yatsiSaati = YuksekEnlemDuzelt(yatsiSaati, aksamSaati, YatsiAcisi, gece, saatYonunde: true);

        gunDogusu += GunesTemkini / 60.0;
        ogleSaati += OgleTemkini / 60.0;
        ikindiSaati += IkindiTemkini / 60.0;
        aksamSaati += AksamTemkini / 60.0;

        return new GunlukVakitler(
            tarih, Yerel(tarih, imsakSaati, dilim), Yerel(tarih, gunDogusu, dilim),
            Yerel(tarih, ogleSaati, dilim), Yerel(tarih, ikindiSaati, dilim),
            Yerel(tarih, aksamSaati, dilim), Yerel(tarih, yatsiSaati, dilim));

        // UTC saatini en yakın dakikaya yuvarlayıp verilen saat dilimine çevirir.
        static TimeOnly Yerel(DateOnly tarih, double utcSaat, TimeZoneInfo dilim)
        {
            long zaman = (long)Math.Floor(utcSaat * 60.0 + 0.5);   // JS Math.round: yarımı yukarı → en yakın tam dakika
            // Minutes are added to UTC midnight of the date, so negative or over-1440 values roll
            // into the neighbouring day before conversion, and only the local hour and minute are
            // kept. For example, 615.5 minutes becomes 616 (10:16 UTC) and 615.4 becomes 615.
            var utc = new DateTimeOffset(tarih.Year, tarih.Month, tarih.Day, 0, 0, 0, TimeSpan.Zero);
            var d = TimeZoneInfo.ConvertTime(utc.AddMinutes(zaman), dilim);
            return new TimeOnly(d.Hour, d.Minute);
        }
    }

    private static double Kesir(double saat, double varsayilan) => (double.IsNaN(saat) ? varsayilan : saat) / 24.0;

    private static double JulyenGunu(int yil, int ay, int gun)
    {
        // Treats January and February as months 13 and 14 of the previous year, and b is the
        // Gregorian correction. Example: 2000-01-01 gives 1999/13, a 19, b −13, result 2451544.5
        // (0h UTC).
        int baskaYil = yil, baskaAy = ay;
        if (baskaAy <= 2) { baskaYil--; baskaAy += 12; }
        double a = Math.Floor(baskaYil / 100.0);
        double b = 2 - a + Math.Floor(a / 4.0);
        return Math.Floor(365.25 * (baskaYil + 4716)) + Math.Floor(30.6001 * (baskaAy + 1)) + gun + b - 1524.5;
    }

    /// <summary>Güneş konumu: sapma açısı (derece) ve zaman denklemi (saat).</summary>
    private static (double Sapma, double ZamanDenklemi) GunesKonumu(double jd)
    {
        double yD = jd - 2451545.0;
        double g = AciDuzelt(357.529 + (0.98560028 * yD));
        double q = AciDuzelt(280.459 + (0.98564736 * yD));
        double l = AciDuzelt(q + (1.915 * Sin(g)) + (0.02 * Sin(2 * g)));
        double e = 23.439 - (0.00000036 * yD);

        double rektasiyon = ArcTan2(Cos(e) * Sin(l), Cos(l)) / 15.0;
        double zamanDenklemi = (q / 15.0) - SaatDuzelt(rektasiyon);
        return (ArcSin(Sin(e) * Sin(l)), zamanDenklemi);
    }

    private static double OgleSaati(double jd, double gunKesri)
    {
        var konum = GunesKonumu(jd + gunKesri);
        return SaatDuzelt(12.0 - konum.ZamanDenklemi);
    }

    private static double Ac(double jd, double enlem, double aci, double gunKesri, bool saatYonunde)
    {
        var konum = GunesKonumu(jd + gunKesri);
        double ogle = OgleSaati(jd, gunKesri);
        double h = -Sin(aci) - (Sin(konum.Sapma) * Sin(enlem));
        double cosGun = Cos(konum.Sapma) * Cos(enlem);
        double c = h / cosGun;
        // |c| above 1 means the sun never reaches that angle on this date, and at the poles cos φ
        // is 0, so the division yields infinity or NaN; each of these cases returns NaN.
        if (c is < -1 or > 1 || double.IsNaN(c)) return double.NaN;

        double t = ArcCos(c) / 15.0;
        return ogle + (saatYonunde ? t : -t);
    }

    private static double IkindiSaati(double jd, double enlem, double gunKesri)
    {
        var konum = GunesKonumu(jd + gunKesri);
        // Altitude at which a shadow equals the object's length plus its noon shadow, arccot(1 +
        // tan|φ − δ|); it is negated because Ac reads a negative angle as an altitude above the
        // horizon.
        double a = -ArcCot(IkindiGolgeKatsayisi + Tan(Math.Abs(enlem - konum.Sapma)));
        return Ac(jd, enlem, a, gunKesri, saatYonunde: true);
    }

    /// <summary>Yüksek enlem düzeltmesi.</summary>
    private static double YuksekEnlemDuzelt(double vakit, double taban, double aci, double gece, bool saatYonunde)
    {
        // The cap is aci/60 of the night: 18° with a 10-hour night gives 3 hours. A NaN time, or
        // one further than the cap from its base, becomes base ± cap; otherwise it is kept.
        double zaman = aci / 60.0 * gece;
        double aralik = saatYonunde ? SaatFarki(taban, vakit) : SaatFarki(vakit, taban);
        return double.IsNaN(vakit) || aralik > zaman ? taban + (saatYonunde ? zaman : -zaman) : vakit;
    }

    private static double SaatFarki(double ilk, double son) => SaatDuzelt(son - ilk);
    private static double AciDuzelt(double a) => Duzelt(a, 360.0);
    private static double SaatDuzelt(double s) => Duzelt(s, 24.0);

    private static double Duzelt(double a, double b)
    {
        a -= b * Math.Floor(a / b);
        return a < 0 ? a + b : a;
    }

    private static double Rad(double d) => d * Math.PI / 180.0;
    private static double Der(double r) => r * 180.0 / Math.PI;
    private static double Sin(double d) => Math.Sin(Rad(d));
    private static double Cos(double d) => Math.Cos(Rad(d));
    private static double Tan(double d) => Math.Tan(Rad(d));
    private static double ArcSin(double x) => Der(Math.Asin(x));
    private static double ArcCos(double x) => Der(Math.Acos(x));
    private static double ArcTan2(double y, double x) => Der(Math.Atan2(y, x));
    private static double ArcCot(double x) => Der(Math.Atan(1.0 / x));
}
