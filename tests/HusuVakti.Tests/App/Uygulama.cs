using HusuVakti.MauiHost;

namespace HusuVakti.Tests;

[CollectionDefinition("Uygulama")]
public class UygulamaKoleksiyonu : ICollectionFixture<Uygulama>;

/// <summary>
/// The app started once for all page tests (MAUI's state is static): through the host's platform
/// stand-ins, with an empty data folder and the API stand-in as its server. Dialogs take the next
/// queued answer, else their last button.
/// </summary>
public sealed class Uygulama : IDisposable
{
    public Uygulama()
    {
        Veri = Directory.CreateTempSubdirectory("hv-veri-").FullName;
        Environment.SetEnvironmentVariable("HUSUVAKTI_VERI", Veri);
        Environment.SetEnvironmentVariable("HUSUVAKTI_API_URL", Sunucu.Adres);
        Host = Host.Baslat(HusuVakti.App.MauiProgram.CreateMauiApp, s => { lock (Cikti) Cikti.Add(s); },
            _ => Cevaplar.TryDequeue(out var c) ? c : null);
    }

    public ApiSunucusu Sunucu { get; } = new();
    public Host Host { get; }
    public string Veri { get; }
    public List<string> Cikti { get; } = new();
    public Queue<string> Cevaplar { get; } = new();

    public void Dispose()
    {
        Host.Dispose();
        Sunucu.Dispose();
        Directory.Delete(Veri, recursive: true);
    }
}
