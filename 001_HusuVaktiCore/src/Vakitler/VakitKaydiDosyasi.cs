/*
 * Reads and writes the widget feed as single-line JSON, with times stored as HH:mm strings,
 * through one shared options instance. Oku returns null for a missing, unreadable or malformed
 * file. YazDegistiyse serializes first and skips the write when the file already holds identical
 * text. Otherwise it writes a temporary sibling file and moves it over the target.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace HusuVakti.Core.Vakitler;

/// <summary>Besleme dosyasının JSON okuma/yazma işi.</summary>
public static class VakitKaydiDosyasi
{
    /// <summary>Shell'in yazdığı, widget'ın okuduğu dosyanın göreli yolu.</summary>
    public const string WindowsGoreliYol = @"Lorlenex\Lorlenex.HusuVakti.Mihrab\Data\widget\vakit-kaydi.json";

    // Saat alanları "HH:mm" dizgesi olarak yazılır; dosya girintisiz — widget için.
    private static readonly JsonSerializerOptions Secenekler = new()
    {
        WriteIndented = false,
        Converters = { new SaatDonusturucu() }
    };

    public static string Serilestir(VakitKaydi kayit) => JsonSerializer.Serialize(kayit, Secenekler);

    /// <summary>Okunamıyor/çözümlenemiyor/erişilemiyorsa null.</summary>
    public static VakitKaydi? Oku(string yol)
    {
        try
        {
            if (!File.Exists(yol)) return null;
            var json = File.ReadAllText(yol);
            // A missing JsonRequired field, a time not in exact HH:mm form, or a time token that
            // is not a string all surface as exceptions caught below and become null.
            return JsonSerializer.Deserialize<VakitKaydi>(json, Secenekler);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or JsonException or NotSupportedException or ArgumentException or FormatException or InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>Yalnızca içerik değiştiyse yazar. Atomik: geçici dosya + taşı.</summary>
    public static bool YazDegistiyse(string yol, VakitKaydi kayit)
    {
        var yeni = Serilestir(kayit);

        if (File.Exists(yol))
        {
            try
            {
                // The comparison is on exact text, so only output identical to Serilestir's avoids
                // a rewrite; any other formatting of the same data causes one write.
                if (File.ReadAllText(yol) == yeni) return false;
            }
            catch (IOException)
            {
                // Okunamıyorsa üzerine yazıp geçerli hâle getireceğiz.
            }
        }

        var dizin = Path.GetDirectoryName(yol);
        if (!string.IsNullOrEmpty(dizin)) Directory.CreateDirectory(dizin);

        // The GUID makes the temporary name unique per call, and keeping it in the target's
        // directory lets File.Move replace the target with a rename rather than a copy.
        var gecici = yol + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(gecici, yeni, new System.Text.UTF8Encoding(false));
            File.Move(gecici, yol, overwrite: true);
        }
        catch
        {
            // On any failure the temporary file is removed and the original exception is rethrown
            // to the caller.
            try { File.Delete(gecici); } catch (IOException) { /* yetim tmp zararsız */ }
            throw;
        }

        return true;
    }

    private sealed class SaatDonusturucu : JsonConverter<TimeOnly>
    {
        public override TimeOnly Read(ref Utf8JsonReader reader, Type tur, JsonSerializerOptions secenekler)
        {
            var dizge = reader.GetString();
            if (!TimeOnly.TryParseExact(dizge, "HH:mm", System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None, out var deger))
                throw new JsonException("Geçersiz saat.");
            return deger;
        }

        /// <summary>
        /// Seconds are dropped on write, so 05:30:45 is stored as "05:30"; Read accepts only that
        /// exact two-digit form, so "5:30" or "05:30:00" is rejected.
        /// </summary>
        public override void Write(Utf8JsonWriter yazici, TimeOnly deger, JsonSerializerOptions secenekler) =>
            yazici.WriteStringValue(deger.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture));
    }
}
