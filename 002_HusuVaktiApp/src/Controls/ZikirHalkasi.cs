/*
 * Draws a prayer-bead ring into the given rectangle from the values Hedef, Sayim and Vurgu hold at
 * draw time. A target from 1 to 40 is drawn as one bead per step: counted beads are filled and the
 * current bead is ringed. Any other target is drawn as a plain circle, with an arc for Sayim
 * against the target. Theme colours are read on every draw, and fixed fallbacks are used when
 * there is no application or key.
 */
using Microsoft.Maui.Graphics;

namespace HusuVakti.App.Controls;

/// <summary>
/// Müslüman teshihi tanelerinden esinlenen sanal zikir halkası çizimi.
/// <para><b>MİMARİ NOT:</b> Bu sınıf Microsoft.Maui.Controls'a BAĞIMLIDIR
/// (<see cref="Microsoft.Maui.Graphics.Color"/> çözümü için). Çekirdek (HusuVakti.Core)
/// içinde olmamasının sebebi tam olarak budur: Core ASLA MAUI'ye bağımlı
/// olamaz, aksi halde Core'u kullanan her konsol/.csx testi MAUI'nin tüm
/// ağır bağımlılık zincirini çekmek zorunda kalırdı.</para>
/// </summary>
public sealed class ZikirHalkasi : IDrawable
{
    /// <summary>Çizilecek boncuk sayısı üst sınırı — teshihin geleneksel 33'ünden sonraki güvenli tavan.</summary>
    public const int BoncukEnCok = 40;

    /// <summary>Hedef boncuk sayısı. <c>null</c>, ≤ 0 veya <see cref="BoncukEnCok"/>'tan büyükse daire çizgisi olarak çizilir.</summary>
    public int? Hedef { get; set; }

    public int Sayim { get; set; }

    /// <summary>0/1 — son eklenen boncuk parıltısının yoğunluğu.</summary>
    public float Vurgu { get; set; }

    /// <summary>
    /// Returns the fallback when there is no running application, the key is absent or the resource
    /// is not a Color.
    /// </summary>
    private static Color Renk(string anahtar, Color yedek) =>
        Microsoft.Maui.Controls.Application.Current?.Resources.TryGetValue(anahtar, out var deger) == true && deger is Color renk
            ? renk
            : yedek;

    public void Draw(ICanvas canvas, RectF alan)
    {
        var altin = Renk("BrandGoldLight", Colors.Goldenrod);
        var altinKoyu = Renk("BrandGoldDark", Colors.DarkGoldenrod);
        var cizgi = Renk("BrandBorder", Colors.DimGray);

        var boyut = Math.Min(alan.Width, alan.Height);
        // Nothing is drawn when the shorter side is below 40 units.
        if (boyut < 40)
        {
            return;
        }
        var merkez = alan.Center;
        // For a 200×200 area the thickness is max(6, 9) = 9 and the radius is 100 − 9 = 91, which
        // keeps the stroke inside the bounds.
        var kalinlik = Math.Max(6f, boyut * 0.045f);
        var yaricap = boyut / 2f - kalinlik;

        // Büyük daire çizgisi (boncuklar veya zemin halkası)
        canvas.StrokeLineCap = LineCap.Round;

        if (Hedef is int h && h > 0 && h <= BoncukEnCok)
        {
            BoncuklariCiz(canvas, merkez, yaricap, kalinlik, h, altin, altinKoyu, cizgi);
            return;
        }

        // Hedefsiz veya büyük hedefli mod: zemin halkası + hedefe oranlı yay ilerleme.
        canvas.StrokeSize = kalinlik * 0.55f;
        canvas.StrokeColor = cizgi;
        canvas.DrawCircle(merkez.X, merkez.Y, yaricap);

        // With no target, a non-positive target or a zero count, only the background circle is
        // drawn.
        if (Hedef is int hedef && hedef > 0 && Sayim > 0)
        {
            // The ratio is capped at 0.999 so that a completed count still keeps the start and end
            // angles apart. For example, 150 of 100 becomes 0.999, and 50 of 100 gives a sweep of
            // −180 degrees from the 90-degree start.
            var oran = Math.Clamp((float)Sayim / hedef, 0f, 0.999f);
            // A Vurgu from 0 to 1 makes the arc 0.9 to 1.15 times the ring thickness.
            canvas.StrokeSize = kalinlik * (0.9f + 0.25f * Vurgu);
            canvas.StrokeColor = altin;
            var sapma = -360f * oran;
            canvas.DrawArc(merkez.X - yaricap, merkez.Y - yaricap, yaricap * 2, yaricap * 2, 90f, 90f + sapma, true, false);
        }
    }

    private void BoncuklariCiz(ICanvas canvas, PointF merkez, float yaricap, float kalinlik, int adet,
        Color altin, Color altinKoyu, Color cizgi)
    {
        // Çember üzerinde adet boncuk eşit aralıklı; her birinin yarıçapı (σ) yaklaşık çevre/adet * 0.36 ile sınırlanır
        var boncukYaricapi = Math.Clamp(MathF.PI * 2f * yaricap / adet * 0.36f, 3f, kalinlik * 1.35f);
        // Vurgulu boncuğun dış kenarı halka şeridinin dışına taşmasın diye yarıçap gerekirse içeri çekilir.
        var boncukYari = boncukYaricapi * 1.6f + Math.Max(2f, boncukYaricapi * 0.35f) / 2f;
        // In the same example the outer reach is 6.24·1.6 + 2.18/2 ≈ 11.07, so the radius becomes
        // min(91, 91 + 9 − 11.07) ≈ 88.93. The 1.6 equals the 1.35 + 0.25 ring scale at full
        // Vurgu.
        yaricap = Math.Min(yaricap, yaricap + kalinlik - boncukYari);

        for (var i = 0; i < adet; i++)
        {
            // Bead 0 is at −π/2, straight above the centre because y grows downward, and the other
            // beads follow at equal angular steps.
            var aci = -MathF.PI / 2f + 2f * MathF.PI * i / adet;
            var x = merkez.X + yaricap * MathF.Cos(aci);
            var y = merkez.Y + yaricap * MathF.Sin(aci);

            // When Sayim is at least adet, every bead is filled and none is ringed. A negative
            // Sayim leaves every bead empty.
            if (i < Sayim)
            {
                // Dolu — çekilmiş/okunmuş boncuk
                canvas.FillColor = altin;
                canvas.FillCircle(x, y, boncukYaricapi);
            }
            else if (i == Sayim)
            {
                // Şu an dokunulan/okunan boncuk — halka + koyu dolgu
                canvas.StrokeSize = Math.Max(2f, boncukYaricapi * 0.35f);
                canvas.StrokeColor = altin;
                canvas.DrawCircle(x, y, boncukYaricapi * (1.35f + 0.25f * Vurgu));
                canvas.FillColor = altinKoyu;
                canvas.FillCircle(x, y, boncukYaricapi * 0.8f);
            }
            else
            {
                // Boş boncuk (çizgi rengi ile zeminden görülür kalır)
                canvas.FillColor = cizgi;
                canvas.FillCircle(x, y, boncukYaricapi * 0.8f);
            }
        }
    }
}
