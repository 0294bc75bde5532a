namespace MimeNo.Bratedor;

/// <summary>
/// A nonanticipative funding-band and momentum rule over the three training actions: defensive
/// (0), the static candidate (1) and growth (2). At each rebalance date it reads only the funding
/// level and last month's equity return: at or above the cap it locks in the surplus defensively;
/// after a fall below the momentum trigger it turns defensive (with onlySevere, only while
/// underfunded); otherwise it holds growth from the growth threshold up and the static candidate
/// below it.
/// </summary>
public sealed class FeedbackController(double[][] actions, double growthShare, double cap, int onlySevere, double rebalance,
    double initialAssets, double targetFundingRatio) : IAllocationController
{
    public string Name => $"Funding-band rule: growth from funding {growthShare:0.##} to {cap:0.##}, defensive after an equity month below {rebalance:0.##}" +
        (onlySevere == 1 ? " while underfunded" : "");

    public double[] Decide(RebalanceObservation observation, CancellationToken cancellation = default)
    {
        cancellation.ThrowIfCancellationRequested();
        double obligation = observation.Liability + observation.Arrears;
        // Without a material obligation, funding is real net assets against the initial assets, as
        // in the learned controller's state.
        double funding = obligation > 1e-8 ? observation.NetAssets / (obligation * targetFundingRatio)
            : observation.NetAssets / (initialAssets * observation.Cpi);
        bool falling = observation.Momentum < rebalance && (onlySevere == 0 || funding < 1);
        int action = funding >= cap || falling ? 0 : funding >= growthShare ? 2 : 1;
        return (double[])actions[action].Clone();
    }
}
