/*
 * Declares the obligatory prayer slots, including Vitir, and the load-and-save boundary for prayer
 * tracking data.
 */
using System.Collections.Immutable;

namespace HusuVakti.Core.Namaz;

/// <summary>Farz vakitleri.</summary>
public enum FarzVakti { Sabah, Ogle, Ikindi, Aksam, Yatsi, Vitir }

public interface INamazDeposu
{
    NamazDeposuVerisi Yukle();
    void Kaydet(NamazDeposuVerisi veri);
}
