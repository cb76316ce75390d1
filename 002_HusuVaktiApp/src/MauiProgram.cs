using CommunityToolkit.Maui;
using HusuVakti.App.Config;
using HusuVakti.App.Pages;
using HusuVakti.App.Services;
using HusuVakti.App.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.LifecycleEvents;
using HusuVakti.Core.Abstractions;
using HusuVakti.Core.Ag;
using HusuVakti.Core.Namaz;
#if WINDOWS
using HusuVakti.App.WinUI;
#endif

namespace HusuVakti.App;

public static class MauiProgram
{
    public static MauiApp CreateMauiApp()
    {
        VeriGocu.Calistir();

        var builder = MauiApp.CreateBuilder();
        builder
            .UseMauiApp<App>()
            .UseMauiCommunityToolkitMediaElement()
            .ConfigureFonts(fonts =>
            {
                fonts.AddFont("OpenSans-Regular.ttf", "OpenSansRegular");
                fonts.AddFont("OpenSans-Semibold.ttf", "OpenSansSemibold");
                fonts.AddFont("cormorant_garamond_semibold.ttf", "CormorantGaramond");
                fonts.AddFont("Amiri-Regular.ttf", "Amiri");
            });

#if WINDOWS
        builder.ConfigureLifecycleEvents(events => events.AddWindows(w =>
            w.OnWindowCreated(pencere =>
            {
                TrayYonetici.Baslat(pencere, IPlatformApplication.Current!.Services);
            })));
#endif

        builder.Services.AddSingleton(_ => new HttpClient(new DirencliHttpHandler(new SocketsHttpHandler
        {
            PooledConnectionLifetime = TimeSpan.FromMinutes(2),
            PooledConnectionIdleTimeout = TimeSpan.FromSeconds(30),
            ConnectTimeout = TimeSpan.FromSeconds(10),
            ConnectCallback = (baglam, ct) => CiftYiginBaglanti.BaglanAsync(baglam.DnsEndPoint, ct),
        }))
        {
            BaseAddress = new Uri(ApiConfig.BaseUrl),
            Timeout = TimeSpan.FromSeconds(30),
        });
        builder.Services.AddSingleton<IClock>(_ => new SystemClock());
        builder.Services.AddSingleton<IIcerikSaglayici, KuranIcerikSaglayici>();
        builder.Services.AddSingleton<KisayolYonlendirici>();
        builder.Services.AddSingleton<KonumDeposu>();
        builder.Services.AddSingleton<VakitCacheDb>();
        builder.Services.AddSingleton<VakitBildirimServisi>();
        builder.Services.AddSingleton<ISesKiraatSaglayici, ApiSesKiraatSaglayici>();
        builder.Services.AddSingleton<SesOnbellek>();
        builder.Services.AddSingleton<KiraatOynatici>();
        builder.Services.AddSingleton<KuranSaglayiciFabrikasi>();
        builder.Services.AddSingleton<KuranIlerlemeDeposu>();
        builder.Services.AddSingleton<KuranIlerlemeServisi>();
        builder.Services.AddSingleton<VirdHatirlatmaServisi>();
        builder.Services.AddSingleton<HatirlaticiServisi>();
        builder.Services.AddSingleton<DiniGunKaynagi>();
        builder.Services.AddSingleton<TebrikServisi>();
        builder.Services.AddSingleton<TakipServisi>();
        builder.Services.AddSingleton<HadisServisiFabrikasi>();
        builder.Services.AddSingleton<DuaServisiFabrikasi>();
        builder.Services.AddSingleton<ZikirServisi>();
        builder.Services.AddSingleton<HazirZikirSaglayici>();
        builder.Services.AddSingleton(sp => new NamazTakibi(
            new JsonNamazDeposu(Path.Combine(FileSystem.AppDataDirectory, "namaz.json")),
            sp.GetRequiredService<IClock>()));
        builder.Services.AddSingleton<ApiVakitSaglayici>();
        builder.Services.AddSingleton<IVakitSaglayici>(sp => sp.GetRequiredService<ApiVakitSaglayici>());
        builder.Services.AddTransient<MainPage>();
        builder.Services.AddTransient<KonumAramaViewModel>();
        builder.Services.AddTransient<KonumAramaSayfasi>();
        builder.Services.AddTransient<HakkindaSayfasi>();
        builder.Services.AddTransient<MiniSayfa>();
        builder.Services.AddTransient<KuranOkuyucuSayfasi>();
        builder.Services.AddTransient<HadisSayfasi>();
        builder.Services.AddTransient<KiblePusulasiSayfasi>();
        builder.Services.AddTransient<VirdAyarSayfasi>();
        builder.Services.AddTransient<HatirlaticiAyarSayfasi>();
        builder.Services.AddTransient<SesIndirmeSayfasi>();
        builder.Services.AddTransient<ZikirListesiSayfasi>();
        builder.Services.AddTransient<ZikirSayacSayfasi>();
        builder.Services.AddTransient<KazaSayfasi>();
        builder.Services.AddTransient<TakipSayfasi>();
        builder.Services.AddTransient<DiniGunlerSayfasi>();

        return builder.Build();
    }
}
