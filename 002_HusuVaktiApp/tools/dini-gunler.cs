#:project ../../001_HusuVaktiCore/HusuVakti.Core.csproj
// Writes ../src/Resources/Raw/dini-gunler.json, the religious days read by
// HusuVakti.Core.DiniGunler.DiniGunListesi.Oku, for the Gregorian years below. The dates are
// computed with the core's own Hijri converter (HicriCevirici, Umm al-Qura), not taken from an
// official list. Names are those of TebrikPlani.Tablo and TebrikPlani.Tebriksiz (Tebrik.cs).
// A kandil is listed on the day whose evening is the kandil night (Mevlid 11 Rebiülevvel,
// Miraç 26 Receb, Berat 14 Şaban, Kadir 26 Ramazan; Regaib the Thursday before the first Friday
// of Receb). Run from the repository root (.NET 10 SDK):
//   dotnet run 002_HusuVaktiApp/tools/dini-gunler.cs
using System.Runtime.CompilerServices;
using System.Text.Encodings.Web;
using System.Text.Json;
using HusuVakti.Core.DiniGunler;
using HusuVakti.Core.Vakitler;

int[] yillar = [2026, 2027];

// Month names as HicriCevirici.ResmiMetniAyristir reads them (1..12).
string[] aylar = ["MUHARREM", "SAFER", "R.EVVEL", "R.AHİR", "C.EVVEL", "C.AHİR",
    "RECEB", "ŞABAN", "RAMAZAN", "ŞEVVAL", "ZİLKADE", "ZİLHİCCE"];
// Index = (int)DayOfWeek.
string[] gunAdlari = ["Pazar", "Pazartesi", "Salı", "Çarşamba", "Perşembe", "Cuma", "Cumartesi"];

DateOnly H(int yil, int ay, int gun) => HicriCevirici.MiladiyeCevir(yil, ay, gun)
    ?? throw new InvalidOperationException($"HicriCevirici: {gun}.{ay}.{yil} çevrilemedi");

var gunler = new List<(string Ad, DateOnly Miladi)>();
// Every Hijri year that reaches into the Gregorian years; only days inside them are kept below.
int ilkHicri = HicriTakvim.Cevir(new DateOnly(yillar[0], 1, 1))!.Yil;
int sonHicri = HicriTakvim.Cevir(new DateOnly(yillar[^1], 12, 31))!.Yil;
for (int h = ilkHicri; h <= sonHicri; h++)
{
    var receb1 = H(h, 7, 1);
    var ilkCuma = receb1.AddDays(((int)DayOfWeek.Friday - (int)receb1.DayOfWeek + 7) % 7);
    var sevval1 = H(h, 10, 1);
    gunler.Add(("HİCRİ YILBAŞI", H(h, 1, 1)));
    gunler.Add(("AŞURE GÜNÜ", H(h, 1, 10)));
    gunler.Add(("MEVLİD KANDİLİ", H(h, 3, 11)));
    gunler.Add(("ÜÇ AYLARIN BAŞLANGICI", receb1));
    gunler.Add(("REGAİB KANDİLİ", ilkCuma.AddDays(-1)));
    gunler.Add(("MİRAC KANDİLİ", H(h, 7, 26)));
    gunler.Add(("BERAT KANDİLİ", H(h, 8, 14)));
    gunler.Add(("RAMAZAN BAŞLANGICI", H(h, 9, 1)));
    gunler.Add(("KADİR GECESİ", H(h, 9, 26)));
    gunler.Add(("AREFE", sevval1.AddDays(-1)));
    for (int i = 0; i < 3; i++) gunler.Add(($"RAMAZAN BAYRAMI ({i + 1}. Gün)", sevval1.AddDays(i)));
    gunler.Add(("AREFE", H(h, 12, 9)));
    for (int i = 0; i < 4; i++) gunler.Add(($"KURBAN BAYRAMI ({i + 1}. Gün)", H(h, 12, 10).AddDays(i)));
}

var kayitlar = gunler.Where(g => yillar.Contains(g.Miladi.Year)).OrderBy(g => g.Miladi).ToList();

// Utf8JsonWriter rather than JsonSerializer: a file-based app is trimmed, without reflection.
var akim = new MemoryStream();
using (var w = new Utf8JsonWriter(akim, new JsonWriterOptions
{
    Indented = true,
    Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
}))
{
    w.WriteStartObject();
    w.WriteString("kaynak", "Tarihler uygulamanın kendi Hicri çeviricisiyle (HusuVakti.Core.DiniGunler."
        + "HicriCevirici, Umm al-Qura takvimi) bir kez hesaplandı; resmî bir listeden alınmadı. "
        + "Diyanet takviminden bir gün sapabilir. Kandiller, kandil gecesinin akşamına denk gelen gündedir.");
    w.WriteStartArray("gunler");
    foreach (var g in kayitlar)
    {
        if (!TebrikPlani.Tablo.ContainsKey(g.Ad) && !TebrikPlani.Tebriksiz.Contains(g.Ad))
            throw new InvalidOperationException($"Tebrik.cs bu adı tanımıyor: {g.Ad}");
        var hicri = HicriTakvim.Cevir(g.Miladi)
            ?? throw new InvalidOperationException($"HicriTakvim: {g.Miladi} çevrilemedi");
        var hicriMetin = $"{hicri.Gun} {aylar[hicri.AyNo - 1]} {hicri.Yil}";
        if (HicriCevirici.ResmiMetniAyristir(hicriMetin) is not { } ayrik
            || HicriCevirici.MiladiyeCevir(ayrik.Yil, ayrik.AyNo, ayrik.Gun) != g.Miladi)
            throw new InvalidOperationException($"Hicri metin geri çevrilemedi: {hicriMetin}");
        w.WriteStartObject();
        w.WriteNumber("yil", g.Miladi.Year);
        w.WriteString("ad", g.Ad);
        w.WriteString("miladi", g.Miladi.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture));
        w.WriteString("hicri", hicriMetin);
        w.WriteString("haftaGunu", gunAdlari[(int)g.Miladi.DayOfWeek]);
        w.WriteEndObject();
    }
    w.WriteEndArray();
    w.WriteEndObject();
}
var json = System.Text.Encoding.UTF8.GetString(akim.ToArray()) + "\n";

var okunan = DiniGunListesi.Oku(json);
if (!okunan.Basarili || okunan.Liste.Gunler.Count != kayitlar.Count)
    throw new InvalidOperationException("DiniGunListesi.Oku: " + okunan.Hata);

var cikti = Path.GetFullPath(Path.Combine(Buradan(), "..", "src", "Resources", "Raw", "dini-gunler.json"));
File.WriteAllText(cikti, json, new System.Text.UTF8Encoding(false));
Console.WriteLine($"wrote {cikti} ({kayitlar.Count} days)");

static string Buradan([CallerFilePath] string yol = "") => Path.GetDirectoryName(yol)!;
