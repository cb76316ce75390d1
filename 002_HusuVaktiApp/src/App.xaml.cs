/*
 * Starts the application: it installs crash handling before the MAUI lifecycle exists, loads the
 * XAML resources, starts theme management, then builds a window around a new AppShell and hands
 * both to the reminder and greeting services.
 */
using HusuVakti.App.Services;
using Microsoft.Extensions.DependencyInjection;
using System.Text.Json;

namespace HusuVakti.App;

public partial class App : Microsoft.Maui.Controls.Application
{
    public App()
    {
        // MAUI yaşam döngüsü kurulmadan önce de yakalanması gereken crash'ler için
        HataYakalayici.Kur();

        InitializeComponent();

        // Tema yöneticisini başlat
        TemaYonetici.Baslat();
    }

    protected override Microsoft.Maui.Controls.Window CreateWindow(IActivationState? activationState)
    {
        var shell = new AppShell();
        var window = new Microsoft.Maui.Controls.Window(shell);

        // Hatırlatıcı servisini başlat
        Microsoft.Maui.IPlatformApplication.Current?.Services
            .GetService<HatirlaticiServisi>()?.Baslat(shell, window);

        // Tebrik servisini başlat
        Microsoft.Maui.IPlatformApplication.Current?.Services
            .GetService<TebrikServisi>()?.Baslat(shell, window);

        return window;
    }
}
