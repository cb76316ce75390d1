using HusuVakti.Core.Kible;

namespace HusuVakti.Tests;

public class CoreSmokeTests
{
    [Fact]
    public void Builds() => Assert.True(true);
}
