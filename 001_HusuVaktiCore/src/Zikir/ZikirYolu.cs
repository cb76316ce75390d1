/*
 * Builds navigation route strings for the remembrance list and counter views. Full routes embed an
 * id only after KimlikGecerli accepts it and otherwise fall back to the list.
 */
namespace HusuVakti.Core.Zikir;

/// <summary>Zikir görünümleri arası navigasyon yolları.</summary>
public static class ZikirYolu
{
    /// <summary>Liste görünümü.</summary>
    public const string Liste = "zikirler";
    /// <summary>Sayaç görünümü.</summary>
    public const string Sayac = "zikir-sayac";

    /// <summary>
    /// An id is valid only with 1 to 64 characters, all ASCII letters or digits, so it needs no
    /// escaping in a query; "ab-1" fails because of the hyphen.
    /// </summary>
    public static bool KimlikGecerli(string? kimlik)
    {
        return kimlik is not (null or "" or { Length: > 64 })
            && kimlik.All(char.IsAsciiLetterOrDigit);
    }

    /// <summary>
    /// Example: "a1" gives "zikirler/zikir-sayac?id=a1", while "" gives "zikirler".
    /// </summary>
    public static string ZikirIle(string zikirId) =>
        KimlikGecerli(zikirId)
            ? $"{Liste}/{Sayac}?id={zikirId}"
            : Liste;

    public static string TesbihatIle(string tesbihatId) =>
        KimlikGecerli(tesbihatId)
            ? $"{Liste}/{Sayac}?tesbihat={tesbihatId}"
            : Liste;

    /// <summary>
    /// Listeden seçimle görünüm yığınına yazılan seçim sorgusu.
    /// </summary>
    public static string ListedenZikir(string zikirId) =>
        "zikir-sayac?id=" + zikirId;

    public static string ListedenTesbihat(string tesbihatId) =>
        "zikir-sayac?tesbihat=" + tesbihatId;

    /// <summary>
    /// Zikirler görünümünün açılış yolu. Geçerli bir tesbihat kimliği, zikir kimliğinin önüne geçer.
    /// </summary>
    public static string Acilis(string? sonZikirId, string? sonTesbihatId = null) =>
        KimlikGecerli(sonTesbihatId) ? TesbihatIle(sonTesbihatId!) : ZikirIle(sonZikirId!);
}
