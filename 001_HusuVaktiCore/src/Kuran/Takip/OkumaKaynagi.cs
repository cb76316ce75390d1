/*
 * Records which reader view, verse or page, a saved reading position came from.
 */
namespace HusuVakti.Core.Kuran.Takip;

/// <summary>
/// Okuma konumunun hangi görünümden kaydedildiği.
/// </summary>
public enum OkumaKaynagi
{
    Ayet,
    Sayfa,
}
