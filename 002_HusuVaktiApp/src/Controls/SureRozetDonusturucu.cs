/*
 * Turns a chapter number into one of three badge values for a list cell: visibility, accessible
 * name or badge text. The binding's converter parameter picks which one, and the counts come from
 * the shared tracking service instance.
 */
using HusuVakti.Core.Kuran.Takip;
using Microsoft.Maui.Controls;

namespace HusuVakti.App.Controls;

/// <summary>
/// Sure listesi hücresindeki "okundu mu" rozetini sayı → metin / görünürlük / erişilebilir ad
/// dönüşümüyle bağlamak için kullanılan dönüştürücü.
/// </summary>
/// <remarks>
/// Aynı değeri üç farklı bağlama hedefinde (metin, görünürlük, erişilebilir ad) kullanmak
/// için tek bir sınıf; <c>mode</c> parametresiyle çeşidi seçilir.
/// Erişilebilirlik (<see cref="TakipTablosu.ErisilebilirAd"/>) de burada
/// üretilerek liste hücresindeki SemanticProperties ile tutarlı tutulur.
/// </remarks>
public sealed class SureRozetDonusturucu : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        // A missing parameter, or any string other than "gorunur" or "ad", falls through to the
        // text mode.
        var mode = parameter as string ?? "metin";
        var takip = Services.TakipServisi.Ornek;
        // If the value is not an int or there is no service instance, the result is a hidden
        // badge, no name and empty text.
        if (value is not int sureNo || takip is null)
        {
            return mode switch
            {
                "gorunur" => false,
                "ad" => null,
                _ => "",
            };
        }
        var okunan = takip.OkumaSayisi(sureNo);
        var ezber = takip.EzberAyetSayisi(sureNo);
        var toplam = takip.AyetSayisi(sureNo);

        return mode switch
        {
            "gorunur" => okunan > 0 || ezber > 0,
            "ad" => takip.SureAdi(sureNo) is { } ad ? TakipTablosu.ErisilebilirAd(ad, okunan, ezber, toplam) : null,
            _ => TakipTablosu.RozetMetni(okunan, ezber, toplam),
        };
    }

    /// <summary>
    /// Works in one direction only, so a two-way binding would throw here.
    /// </summary>
    public object? ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        => throw new NotSupportedException();
}
