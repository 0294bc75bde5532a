/*
 * Compares a base calculation package with a stressed scenario package to estimate the collateral
 * calls the stress triggers and the liquid assets available to meet them. Derivative value changes
 * are netted per counterparty. Repo-style financing calls come from the fall in value of the
 * transferred underlying, and leveraged funds add their own value loss. Cash and government bonds
 * of CQS 1 or better, less amounts already transferred out under financing, form the liquid pool.
 * When a positive parallel rate rise is given, it is rescaled to the rise the base liquid pool
 * would just cover, assuming losses grow linearly.
 */
using MimeNo.Models;

namespace MimeNo.Engine;

/// <summary>Observable collateral-call and liquid-asset diagnostics for the selected scenario.</summary>
public static class CollateralCallStress
{
    /// <summary>
    /// Matched case-insensitively against asset classes; government bonds in any other class never
    /// count as liquid.
    /// </summary>
    private static readonly string[] GovernmentClasses = { "Sovereign bond", "Nominal gilt", "Inflation-linked gilt", "US Treasury", "US TIPS" };
    /// <summary>
    /// Fallback passed to SolvencyCalculationEngine.Scalar for the CollateralGovernmentHaircut
    /// setting; the resulting haircut is clamped to 0..1.
    /// </summary>
    public const double DefaultGovernmentHaircut = 0.03;

    /// <summary>Reports stress-period collateral calls and explicitly classifies government bonds and cash as liquid assets.</summary>
    public static Result Calculate(RunModel run, CalculationPackage basePackage, CalculationPackage scenario, double? parallelRiseBp = null)
    {
        ArgumentNullException.ThrowIfNull(run);
        ArgumentNullException.ThrowIfNull(basePackage);
        ArgumentNullException.ThrowIfNull(scenario);
        var result = new Result();
        var baseAssets = ById(basePackage.Assets, x => x.Id);
        var stressedAssets = ById(scenario.Assets, x => x.Id);
        var derivativeMetadata = ById(run.Derivatives, x => x.Id);
        var baseDerivatives = ById(basePackage.Derivatives, x => x.Id);
        var stressedDerivatives = ById(scenario.Derivatives, x => x.Id);
        var counterpartyValueChange = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        // Uses the union of ids, so a derivative present in only one package counts as a full loss
        // or gain. For example, one missing from the scenario contributes minus its base value.
        foreach (string id in baseDerivatives.Keys.Union(stressedDerivatives.Keys, StringComparer.OrdinalIgnoreCase))
        {
            double change = (stressedDerivatives.TryGetValue(id, out var s) ? s.BaseValue : 0) - (baseDerivatives.TryGetValue(id, out var b) ? b.BaseValue : 0);
            // Skipping non-finite changes keeps a single NaN or infinity from spoiling its
            // counterparty's total.
            if (!double.IsFinite(change)) continue;
            // A derivative with no counterparty gets a control-character-prefixed key, so it nets
            // only with itself and cannot merge with a real counterparty name.
            string counterparty = derivativeMetadata.TryGetValue(id, out var meta) && !string.IsNullOrWhiteSpace(meta.Counterparty)
                ? meta.Counterparty!.Trim()
                : "\u0001" + id;
            counterpartyValueChange[counterparty] = counterpartyValueChange.GetValueOrDefault(counterparty) + change;
        }
        // Only net losses become calls. Counterparty A at -10 and +4 gives a call of 6, while B at
        // +5 gives 0.
        result.DerivativeCalls = counterpartyValueChange.Values.Sum(x => Math.Max(0, -x));

        // Records encumbered amounts per underlying asset; the liquid-asset loop below reduces
        // each asset by these amounts.
        var transferredByAsset = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        foreach (var sft in run.SecuritiesFinancingTransactions)
        {
            if (sft.TransactionType is "Repo" or "Sell-buy back" or "Securities lending")
            {
                double transferred = SecuritiesFinancingTransactionEngine.TransferredSecuritiesBase(run, sft);
                if (transferred <= 0) continue;
                string asset = sft.UnderlyingAssetId?.Trim() ?? string.Empty;
                // Encumbrance is recorded before the call test, so securities lending against
                // non-cash collateral still reduces liquid assets even though it raises no call.
                if (asset.Length > 0) transferredByAsset[asset] = transferredByAsset.GetValueOrDefault(asset) + transferred;
                if (sft.TransactionType != "Securities lending" || sft.CollateralType.Equals("Cash", StringComparison.OrdinalIgnoreCase))
                {
                    // Without both base and stressed values of a positively valued underlying, no
                    // loss ratio exists. The transaction is only counted as unlinked.
                    if (asset.Length == 0 || !baseAssets.TryGetValue(asset, out var baseUnderlying) || !stressedAssets.TryGetValue(asset, out var stressedUnderlying) || baseUnderlying.BaseValue <= 0)
                    {
                        result.UnlinkedFinancing++;
                        continue;
                    }
                    // Transferred 100 with the underlying moving from 200 to 180 gives a loss of
                    // 10. A rising underlying gives a negative loss, which the floor below
                    // removes.
                    double valueLoss = transferred * (1 - stressedUnderlying.BaseValue / baseUnderlying.BaseValue);
                    // Securities lending scales by its collateralisation target, floored at 1. A
                    // ratio of 1.05 turns a loss of 10 into a call of 10.5.
                    double collateralisation = sft.TransactionType == "Securities lending" ? Math.Max(1, sft.TargetCollateralisationRatio) : 1;
                    result.FinancingCalls += Math.Max(0, valueLoss * collateralisation);
                }
            }
        }

        foreach (var fund in run.Assets.Where(x => x.IsFund && !x.LookThroughOnly))
        {
            if (!baseAssets.TryGetValue(fund.Id, out var basePackageFund)) continue;
            // Any negative look-through exposure in the base package marks the fund as leveraged;
            // unleveraged funds raise no call.
            bool hasLeverage = basePackageFund.LookThroughExposures.Any(x => x.BaseValue < 0);
            if (!hasLeverage) continue;
            // A fund missing from the scenario is treated as unchanged, so it adds no call.
            double stressedFund = stressedAssets.TryGetValue(fund.Id, out var stressed) ? stressed.BaseValue : basePackageFund.BaseValue;
            result.FundCalls += Math.Max(0, basePackageFund.BaseValue - stressedFund);
        }

        double governmentHaircut = Math.Clamp(SolvencyCalculationEngine.Scalar(run, "CollateralGovernmentHaircut", DefaultGovernmentHaircut), 0, 1);
        foreach (var asset in run.Assets.Where(x => !x.LookThroughOnly && !x.IsFund))
        {
            bool cash = asset.AssetClass.Equals("Cash / deposit", StringComparison.OrdinalIgnoreCase);
            bool governmentBond = GovernmentClasses.Contains(asset.AssetClass, StringComparer.OrdinalIgnoreCase);
            if ((!cash && !governmentBond) || !baseAssets.TryGetValue(asset.Id, out var baseAsset) || baseAsset.BaseValue <= 0) continue;
            // Only government bonds are limited to CQS 0 or 1; cash has no quality test.
            if (governmentBond && baseAsset.Cqs > 1) continue;
            double stressedValue = stressedAssets.TryGetValue(asset.Id, out var stressedAsset) ? stressedAsset.BaseValue : baseAsset.BaseValue;
            // Base 100 with 30 transferred leaves 0.7 unencumbered. Transfers above the base value
            // clamp the fraction to zero.
            double unencumberedFraction = 1 - Math.Clamp(transferredByAsset.GetValueOrDefault(asset.Id) / baseAsset.BaseValue, 0, 1);
            double haircut = cash ? 1.0 : 1 - governmentHaircut;
            result.LiquidAssetsBase += baseAsset.BaseValue * unencumberedFraction * haircut;
            // A negative stressed value is floored at zero, so an asset never reduces the liquid
            // pool.
            result.LiquidAssets += Math.Max(0, stressedValue) * unencumberedFraction * haircut;
        }
        if (parallelRiseBp is { } rise && rise > 0)
        {
            // Calls 20 with liquid assets falling from 100 to 90 give an increment of 30. A 100bp
            // rise then reports 100 × 100 / 30 ≈ 333bp. A non-positive increment yields null.
            double callIncrement = result.Calls + result.LiquidAssetsBase - result.LiquidAssets;
            result.RateRiseCoveredBp = callIncrement <= 1e-9 ? null : rise * result.LiquidAssetsBase / callIncrement;
        }
        return result;
    }

    /// <summary>
    /// Groups ids case-insensitively and keeps the first row, so duplicate ids are ignored rather
    /// than throwing.
    /// </summary>
    private static Dictionary<string, T> ById<T>(IEnumerable<T> rows, Func<T, string> id) =>
        rows.GroupBy(id, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

    public sealed class Result
    {
        public double DerivativeCalls { get; set; }
        public double FinancingCalls { get; set; }
        public double FundCalls { get; set; }
        public double Calls => DerivativeCalls + FinancingCalls + FundCalls;
        public double LiquidAssetsBase { get; set; }
        public double LiquidAssets { get; set; }
        /// <summary>
        /// A negative headroom means stressed calls exceed the stressed liquid pool.
        /// </summary>
        public double Headroom => LiquidAssets - Calls;
        public double? RateRiseCoveredBp { get; set; }
        public int UnlinkedFinancing { get; set; }
        /// <summary>
        /// The 1e-9 tolerance keeps floating-point dust from marking an unaffected run as
        /// applicable.
        /// </summary>
        public bool Applies => Calls > 1e-9 || LiquidAssetsBase > 1e-9;
    }
}
