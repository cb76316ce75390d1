using System.Collections.Generic;
using System.Text.Json;

namespace HusuVakti.Core.Zikir;

/// <summary>
/// Hazır tesbihat — sıralı bir zikirler dizisi.
/// </summary>
public sealed record HazirTesbihat(string Anahtar, IReadOnlyList<HazirTesbihatAdimi> Adimlar);
