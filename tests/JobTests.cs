using BelvaNo;
using Xunit;

namespace Tests;

public class JobTests : World
{
    [Fact]
    public void Load()
    {
        Assert.NotNull(Radio.Instance);
        Assert.Contains("Walkie-Talkies 0.1.0 loaded", Host.Log.ToString());
    }
}
