namespace HusuVakti.Core.Abstractions;

/// <summary>Surenin kıraat sesi yok.</summary>
public sealed class SesKiraatVerisiYokException(string message) : Exception(message);
