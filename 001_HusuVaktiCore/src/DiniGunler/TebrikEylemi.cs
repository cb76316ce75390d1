/*
 * Choices for a religious-day greeting: do nothing, show it now, or count it as delivered.
 */
namespace HusuVakti.Core.DiniGunler;

public enum TebrikEylemi
{
    Yok,
    SimdiGoster,
    TeslimEdildiSay,
}
