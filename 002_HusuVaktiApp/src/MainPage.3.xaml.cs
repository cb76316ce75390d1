/*
 * Declares part of the main page: an escalating series of wait intervals and a three-string record
 * shaped for a JSON reply.
 */
using HusuVakti.App.Config;
using System.Net.Http.Json;

namespace HusuVakti.App;

public partial class MainPage : ContentPage
{
    /// <summary>
    /// The order is shortest first, so each later entry waits longer than the one before.
    /// </summary>
    static readonly TimeSpan[] SaglikYenidenDeneme =
    [
        TimeSpan.FromSeconds(15),
        TimeSpan.FromSeconds(60),
        TimeSpan.FromMinutes(5),
    ];

    private sealed record SaglikYaniti(
        string Status,
        string Service,
        string Version);
}
