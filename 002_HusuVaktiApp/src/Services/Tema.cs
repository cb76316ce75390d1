/*
 * Lists the three visual themes, whose underlying values follow declaration order.
 */
namespace HusuVakti.App.Services;

/// <summary>Uygulama görsel temaları (mobil + masaüstü).</summary>
public enum Tema
{
    Gunduz,
    Gece,
    Sepia
}
