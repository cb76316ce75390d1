/*
 * One row of display values as a positional record, so rows compare by value.
 */
using HusuVakti.Core.Models;

namespace HusuVakti.App.Pages;

public sealed record TakipSatiriGorunumu(
    int SureNo,
    string Ad,
    string OkumaMetni,
    string EzberMetni,
    bool EzberVar,
    string ErisilebilirAd);
