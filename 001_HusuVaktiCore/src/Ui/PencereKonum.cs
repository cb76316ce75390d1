/*
 * Keeps a dragged window inside a work area: Kistir clamps the position, and SnapVeKistir clamps
 * first, then pulls an edge within the threshold onto the area's edge.
 */
namespace HusuVakti.Core.Ui;

/// <summary>Pencere sürükleme hizalama — saf matematik.</summary>
public static class PencereKonum
{
    /// <summary>Kenara yapışma: eşiğin altında kalan kenar kenarına hizalanır, sonra alan içine kıstırılır.</summary>
    public static (int x, int y) SnapVeKistir(int x, int y, int genislik, int yukseklik,
        int alanX, int alanY, int alanGenislik, int alanYukseklik, int esik)
    {
        var (kx, ky) = Kistir(x, y, genislik, yukseklik, alanX, alanY, alanGenislik, alanYukseklik);

        int sagSinir = alanX + alanGenislik - genislik;
        int altSinir = alanY + alanYukseklik - yukseklik;

        // Left and top win over right and bottom. Example: area 0–1920, width 300, threshold 10: x
        // 1615 is 5 from the right limit 1620, so it becomes 1620.
        if (kx - alanX <= esik) kx = alanX;
        else if (sagSinir - kx <= esik) kx = sagSinir;

        if (ky - alanY <= esik) ky = alanY;
        else if (altSinir - ky <= esik) ky = altSinir;

        return (kx, ky);
    }

    /// <summary>Pencere alan dışına çıkamaz; alandan büyük penceredeki üst/sol hizalanır (çift Math.Max/Min).</summary>
    public static (int x, int y) Kistir(int x, int y, int genislik, int yukseklik,
        int alanX, int alanY, int alanGenislik, int alanYukseklik)
    {
        int sagSinir = alanX + alanGenislik - genislik;
        int altSinir = alanY + alanYukseklik - yukseklik;

        // If the window is wider than the area, sagSinir drops below alanX and the inner Max makes
        // alanX the bound: width 2000 in 0–1920 gives −80, so x is 0.
        int nx = Math.Max(alanX, Math.Min(x, Math.Max(alanX, sagSinir)));
        int ny = Math.Max(alanY, Math.Min(y, Math.Max(alanY, altSinir)));
        return (nx, ny);
    }
}
