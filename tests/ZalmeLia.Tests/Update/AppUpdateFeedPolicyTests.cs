using ZalmeLia.Core;

namespace ZalmeLia.Tests.Update;

/// <summary>The feed MainWindow's update monitor hands to the update manager (ZALMELIA_UPDATE_URL, then the installed channel).</summary>
public sealed class AppUpdateFeedPolicyTests
{
    [Theory]
    [InlineData(null, null, AppUpdateFeedPolicy.ProductionFeedUrl)]
    [InlineData(null, "stable", AppUpdateFeedPolicy.ProductionFeedUrl)]
    [InlineData(null, "BETA", AppUpdateFeedPolicy.BetaFeedUrl)]
    [InlineData(" ", "beta", AppUpdateFeedPolicy.BetaFeedUrl)]
    [InlineData(" http://127.0.0.1:8080/staging/ ", "beta", "http://127.0.0.1:8080/staging/")]
    public void AnExplicitOverrideWinsElseTheBetaChannelGetsTheBetaFeed(string? overrideUrl, string? channel, string feed) =>
        Assert.Equal(feed, AppUpdateFeedPolicy.Resolve(overrideUrl, channel!));
}
