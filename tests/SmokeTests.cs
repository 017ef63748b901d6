using Xunit;

public class SmokeTests
{
    [Fact]
    public void BuildsAndRuns() { Assert.True(true); }
}
