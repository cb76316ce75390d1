/*
 * Declares the write side of preference storage, with an existence check and one Yaz overload per
 * value type, plus an enum naming those four value kinds.
 */
using System.Text.Json;

namespace HusuVakti.Core.Gocler;

/// <summary>
/// Tercih anahtarlarını kalıcı depoya yazan sınır. Gerçek dosya yolu veya
/// dosya adı platform katmanının işidir.
/// </summary>
public interface ITercihYazici
{
    bool VarMi(string anahtar);

    void Yaz(string anahtar, string deger);
    void Yaz(string anahtar, int deger);
    void Yaz(string anahtar, double deger);
    void Yaz(string anahtar, bool deger);
}

public enum TercihTipi
{
    Metin,
    TamSayi,
    Ondalik,
    Mantiksal
}
