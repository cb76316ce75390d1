#if WINDOWS
using WinRT.Interop;
#endif
using CommunityToolkit.Maui.Views;
using HusuVakti.Core.Services;
using HusuVakti.Core.Models;

namespace HusuVakti.App.Pages;

public sealed record TakipSatiriGorunumu(
    int SureNo,
    string Ad,
    string OkumaMetni,
    string EzberMetni,
    bool EzberVar,
    string ErisilebilirAd);
