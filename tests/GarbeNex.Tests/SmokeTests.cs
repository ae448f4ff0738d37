namespace GarbeNex.Tests;

public class SmokeTests
{
    [Fact]
    public void PlaceholderUntilCoreCompiles() => Assert.True(true);
}
