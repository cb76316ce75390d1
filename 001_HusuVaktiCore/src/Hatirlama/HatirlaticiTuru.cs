/*
 * Names the three reminder kinds: pre-dawn meal, night prayer, and Monday-Thursday fasting.
 */
using System.Text.Json;

namespace HusuVakti.Core.Hatirlama;

/// <summary>
/// Hatırlatıcı türleri.
/// </summary>
public enum HatirlaticiTuru
{
    Sahur,
    Teheccud,
    PazartesiPersembeOrucu
}
