/*
 * A sura and verse pair that compares by value, used as a set key.
 */
namespace HusuVakti.Core.Kuran;

public readonly record struct AyetKonumu(int SureNo, int AyetNo);
