using Xunit;
using MimeNo.Bratedor;

namespace MimeNo.Tests.Bratedor;

public sealed class ControllerTests
{
    private static RebalanceObservation At(double assets, double liability, double momentum) =>
        new(12, assets, 0, liability, 1, new double[7], [1, 0, 0], momentum, new double[3], 0);

    [Fact]
    public void TheFeedbackRuleSwitchesOnFundingAndMomentum()
    {
        double[][] actions = [[1, 0, 0], [0, 1, 0], [0, 0, 1]];
        var rule = new FeedbackController(actions, growthShare: .9, cap: 1.25, onlySevere: 1, rebalance: -.02, initialAssets: 100, targetFundingRatio: 1);
        var any = new FeedbackController(actions, .9, 1.25, 0, -.02, 100, 1);

        Assert.Equal(actions[1], rule.Decide(At(80, 100, 0)));    // underfunded: the static candidate
        Assert.Equal(actions[2], rule.Decide(At(110, 100, 0)));   // within the band: growth
        Assert.Equal(actions[0], rule.Decide(At(130, 100, 0)));   // above the cap: lock in the surplus
        Assert.Equal(actions[2], rule.Decide(At(110, 100, -.05))); // a fall while funded is not severe
        Assert.Equal(actions[0], any.Decide(At(110, 100, -.05)));
        Assert.Equal(actions[0], rule.Decide(At(95, 100, -.05)));  // a fall while underfunded
        Assert.Equal(actions[0], rule.Decide(At(130, 0, 0)));     // no liability: real assets against the initial
        Assert.NotSame(actions[1], rule.Decide(At(80, 100, 0)));
    }
}
