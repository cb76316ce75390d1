/*
 * Holds a validated link from a dhikr to a surah and verse range. The constructor enforces the
 * bounds. TryAyristir parses text such as "3:255-257" through that same constructor, and Etiket
 * formats the link back as a one-line label. Gecerli compares the range with a verse count that
 * the caller supplies for the surah.
 */
using System.Globalization;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using HusuVakti.Core.Kuran;

namespace HusuVakti.Core.Zikir;

/// <summary>
/// Zikre Kur'an-ı Kerîm bağı: sure + ayet aralığı.
/// </summary>
public sealed record KuranBagi
{
    /// <summary>Tek bağ tavanı (en uzun sure Bakara 286).</summary>
    public const int AyetEnCok = 286;

    public KuranBagi(int sure, int ilkAyet, int sonAyet)
    {
        // There are 114 surahs, so any other surah number is rejected.
        if (sure is < 1 or > SureGezinme.SureSayisi)
        {
            throw new ArgumentOutOfRangeException(nameof(sure));
        }
        if (ilkAyet is < 1 or > AyetEnCok)
        {
            throw new ArgumentOutOfRangeException(nameof(ilkAyet));
        }
        // The end may equal the start, which makes a single-verse link; a reversed range is
        // rejected.
        if (sonAyet < ilkAyet || sonAyet > AyetEnCok)
        {
            throw new ArgumentOutOfRangeException(nameof(sonAyet));
        }
        Sure = sure;
        IlkAyet = ilkAyet;
        SonAyet = sonAyet;
    }

    public int Sure { get; }

    public int IlkAyet { get; }

    public int SonAyet { get; }

    /// <summary>
    /// The value is derived, so it is left out of the JSON; for example, 255–257 gives 257 − 255 +
    /// 1 = 3.
    /// </summary>
    [JsonIgnore]
    public int AyetSayisi => SonAyet - IlkAyet + 1;

    /// <summary>Ayet aralığı surenin GERÇEK ayet sayısını aşmıyor mu? Sure meta
    /// verisi dışarıdan verilir. Hata ⇒ <c>false</c>.</summary>
    public bool Gecerli(Func<int, int> sureAyetSayisi)
    {
        try
        {
            // Any exception from the callback yields false; the lower bound needs no check because
            // the constructor guarantees IlkAyet ≥ 1.
            return SonAyet <= sureAyetSayisi(Sure);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>"Felak 1–5" gibi tek satırlık etiket; sure adı verilmezse "2:3"
    /// biçimi. Tek ayet 'a', aralık 'a–b'.</summary>
    public string Etiket(string? sureAdi)
    {
        // Example: (113, 1, 5) with "Felak" gives "Felak 1–5", and with a null name gives
        // "113:1–5".
        var onek = string.IsNullOrWhiteSpace(sureAdi) ? $"{Sure}:" : sureAdi!.Trim() + " ";
        return $"{onek}{IlkAyet}{(SonAyet == IlkAyet ? "" : $"–{SonAyet}")}";
    }

    // "3:255" | "3:255-257" | "3:255–257"
    /// <summary>Biçimi ayrıştırır; sınır dışı/yanlış biçim ⇒ <c>false</c>.</summary>
    public static bool TryAyristir(string? metin, out KuranBagi? bag)
    {
        bag = null;
        // Each number has one to three ASCII digits, the range separator may be a hyphen or an en
        // dash, and spaces are allowed around each part.
        var m = Regex.Match(metin ?? "", @"^\s*([0-9]{1,3})\s*:\s*([0-9]{1,3})(?:\s*[-–]\s*([0-9]{1,3}))?\s*$");
        if (!m.Success)
        {
            return false;
        }
        try
        {
            // Three digits cannot overflow int, so only range errors from the constructor need
            // catching; "2:300" and "3:257-255" match the pattern but return false.
            var ilkAyet = int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture);
            bag = new KuranBagi(
                int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture),
                ilkAyet,
                m.Groups[3].Success ? int.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture) : ilkAyet);
            return true;
        }
        catch (ArgumentOutOfRangeException)
        {
            return false;
        }
    }
}
