/*
 * Static start and stop entry points for the persistent notification, called without any instance.
 */
namespace HusuVakti.App.Services;

public static class KaliciBildirim {
  public static void Baslat() {
  }

  public static void Durdur() {
  }
}
