/*
 * Imports the old installation's preferences file: a JSON object whose "" member (the default
 * store) maps each key to its value as text. The type of each value is read from the text (true or
 * false, a whole number, a decimal number with a dot, else text). Keys the new store already holds
 * are skipped; values that are not text are reported and left out.
 */
using System.Globalization;
using System.Text.Json;

namespace HusuVakti.Core.Gocler;

public readonly record struct TercihGocSonuc(int Aktarilan, int Atlanan, int Cozulemeyen);

public static class TercihGocu
{
    public static TercihGocSonuc Aktar(string json, ITercihYazici yazici, Action<string> uyar)
    {
        int aktarilan = 0, atlanan = 0, cozulemeyen = 0;
        JsonDocument belge;
        try
        {
            belge = JsonDocument.Parse(json);
        }
        catch (JsonException)
        {
            uyar("preferences.dat çözülemedi — tercihler varsayılana düşecek");
            return default;
        }
        using (belge)
        {
            var kok = belge.RootElement;
            if (kok.ValueKind != JsonValueKind.Object
                || !kok.TryGetProperty("", out var depo) || depo.ValueKind != JsonValueKind.Object)
            {
                uyar("preferences.dat beklenen biçimde değil — tercihler varsayılana düşecek");
                return default;
            }
            foreach (var ozellik in depo.EnumerateObject())
            {
                if (yazici.VarMi(ozellik.Name)) { atlanan++; continue; }
                if (ozellik.Value.ValueKind != JsonValueKind.String)
                {
                    cozulemeyen++;
                    uyar($"'{ozellik.Name}' tercihi çözülemedi");
                    continue;
                }
                var metin = ozellik.Value.GetString()!;
                switch (Tip(metin))
                {
                    case TercihTipi.Mantiksal: yazici.Yaz(ozellik.Name, bool.Parse(metin)); break;
                    case TercihTipi.TamSayi: yazici.Yaz(ozellik.Name, int.Parse(metin, CultureInfo.InvariantCulture)); break;
                    case TercihTipi.Ondalik: yazici.Yaz(ozellik.Name, double.Parse(metin, CultureInfo.InvariantCulture)); break;
                    default: yazici.Yaz(ozellik.Name, metin); break;
                }
                aktarilan++;
            }
        }
        return new TercihGocSonuc(aktarilan, atlanan, cozulemeyen);
    }

    public static TercihTipi Tip(string metin) =>
        bool.TryParse(metin, out _) ? TercihTipi.Mantiksal
        : int.TryParse(metin, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out _) ? TercihTipi.TamSayi
        : metin.Contains('.') && double.TryParse(metin, NumberStyles.Float, CultureInfo.InvariantCulture, out _) ? TercihTipi.Ondalik
        : TercihTipi.Metin;
}
