/*
 * Hooks process-wide crash handlers once, so that unobserved task exceptions and unhandled
 * app-domain exceptions go to the local log as errors. It then logs a startup line with the app
 * version.
 */
using System;
using System.Threading.Tasks;

namespace HusuVakti.App.Services;

/// <summary>
/// Yakalanmamış istisnaları yerel günlüğe düşürür: gözlemlenmemiş Task
/// istisnaları ve uygulama alanının yakalanmamış istisnaları "Hata" satırı
/// olarak kaydedilir.
/// </summary>
public static class HataYakalayici {
  private static bool _kuruldu;

  public static void Kur() {
    // The flag turns every later call into a no-op, so each handler is attached only once and the
    // same crash is never logged twice.
    if (_kuruldu) return;
    _kuruldu = true;

    TaskScheduler.UnobservedTaskException += (_, e) => {
      Gunluk.Hata("gozlemlenmemis-task", e.Exception,
          "Beklenmemiş Task istisnası (async void / unutulmuş await olabilir)");
      e.SetObserved(); // süreci düşürme
    };

    // ExceptionObject is cast with as, so a thrown object that is not an Exception reaches the log
    // as null.
    AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        Gunluk.Hata("yakalanmamis", e.ExceptionObject as Exception,
            $"SÜREÇ SONLANIYOR (IsTerminating={e.IsTerminating})");

    Gunluk.Bilgi("baslangic", $"Uygulama başladı — sürüm {AppInfo.VersionString}");
  }
}
