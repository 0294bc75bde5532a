/*
 * Checks CVaR limits read from settings against captured risk profiles. Each rule names a settings
 * key, a perspective, a loss or drawdown surface and a confidence. Violation returns the largest
 * amount by which any configured limit is exceeded, or 0.
 */
namespace MimeNo.Bratedor;

public sealed record RiskBudgetRule(string Key, string Perspective, string Surface, double Confidence);

public static class RiskBudgets
{
    /// <summary>
    /// Only "drawdown" selects drawdown tails; any other surface uses loss tails.
    /// </summary>
    public static double Value(RiskProfile profile, RiskBudgetRule rule) =>
        RiskAnalytics.At(rule.Surface == "drawdown" ? profile.DrawdownTails : profile.LossTails, rule.Confidence).Cvar;

    public static double Violation(Evaluation evaluation, Settings configuration)
    {
        double violation = 0.0;
        foreach (var rule in Rules)
            if (configuration.Optional(rule.Key) is { } limit)
            {
                // Only profiles at the budget horizon, 12 months by default, and matching the
                // rule's perspective count.
                var profiles = (evaluation.RiskProfiles ?? []).Where(p => p.Month == configuration.Integer("risk_budget_horizon_months", 12) && p.Perspective == rule.Perspective).ToArray();
                if (profiles.Length == 0) throw new InputException("Risk-budget profiles were not captured.");
                // Example: limit 0.10 with profile values 0.08 and 0.13 gives 0.03, and the
                // largest excess over all rules is kept.
                violation = Math.Max(violation, profiles.Max(p => Value(p, rule)) - limit);
            }
        return Math.Max(0.0, violation);
    }

    /// <summary>
    /// Each confidence here must match a tail level present in the profiles, or At throws.
    /// </summary>
    public static readonly RiskBudgetRule[] Rules =
    [
        new("max_asset_loss_cvar95", "asset", "loss", 0.95), new("max_asset_loss_cvar995", "asset", "loss", 0.995),
        new("max_surplus_loss_cvar95", "surplus", "loss", 0.95), new("max_surplus_loss_cvar995", "surplus", "loss", 0.995),
        new("max_asset_drawdown_cvar95", "asset", "drawdown", 0.95), new("max_surplus_drawdown_cvar95", "surplus", "drawdown", 0.95)
    ];
}
