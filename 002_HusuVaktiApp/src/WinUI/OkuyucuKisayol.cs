/*
 * Names the six reader shortcut actions, from page turns to closing.
 */
namespace HusuVakti.App.WinUI;

public enum OkuyucuKisayol
{
    Sol,
    Sag,
    Bosluk,
    Ara,
    Git,
    Kapat
}
