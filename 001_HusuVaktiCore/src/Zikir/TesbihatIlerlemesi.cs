namespace HusuVakti.Core.Zikir;

/// <summary>
/// Tesbihatın hangi adımında kalındığı.
/// </summary>
public sealed class TesbihatIlerlemesi
{
    /// <summary>Tesbihatın kaçıncı adımında kalındığı.</summary>
    public int AdimIndex { get; set; }

    /// <summary>O adımda kaç zikre gelindiği.</summary>
    public int Sayim { get; set; }
}
