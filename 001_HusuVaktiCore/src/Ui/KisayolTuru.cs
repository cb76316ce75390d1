/*
 * Kinds of home-screen shortcut the app offers.
 */
namespace HusuVakti.Core.Ui;

public enum KisayolTuru
{
    Kuran,
    KuranaDevam,
    GununAyeti,
    Vakitler,
    Zikirmatik,
}
