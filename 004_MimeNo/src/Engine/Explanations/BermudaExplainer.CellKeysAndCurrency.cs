/*
 * Declares the result-cell keys the Bermuda explainer can serve, the fixed module and correlation
 * tables it uses, and the helpers that build the SBA-uplift and per-currency FX explanation steps.
 * Each helper writes into an ExplanationBuilder in a set order: it registers inputs first and then
 * calculations whose formulas refer to those inputs by the keys the builder returned. When a value
 * is missing, a helper registers NotApplicable entries under the same ids and result-cell names
 * that the calculations would have used, so each addressed cell still resolves. The SBA and FX
 * helpers read their numbers from already-computed summary and workpaper objects and do not
 * recompute them.
 */
using MimeNo.Models;

namespace MimeNo.Engine.Explanations;

/// <summary>
/// Derives where every BMA BSCR number comes from. The explainer owns the addressing: every
/// result-cell key it serves is in <see cref="Cells"/>, so the inspector can refuse anything else.
/// </summary>
public sealed partial class BermudaExplainer : IItemExplainer, ICellExplainer
{
    /// <summary>
    /// Result keys the dashboard registry may reference. Every key here is dashboard-safe: a
    /// contribution explanation for it is never misleading in isolation.
    /// </summary>
    public static IReadOnlyList<string> DashboardKeys { get; } = new[]
    {
        nameof(BermudaCalculationSummary.SolvencyRatio),
        nameof(BermudaCalculationSummary.SupportedScopeCoverage),
        nameof(BermudaCalculationSummary.EligibleCapital),
        nameof(BermudaCalculationSummary.EffectiveCapitalRequirement),
        nameof(BermudaCalculationSummary.SupportedScopeCapitalRequirement),
        nameof(BermudaCalculationSummary.SbaRequiredAssetsUplift),
        nameof(BermudaCalculationSummary.SbaAdjustedEligibleCapital),
        nameof(BermudaCalculationSummary.SbaAdjustedSolvencyRatio),
        nameof(BermudaCalculationSummary.DisplayFixedIncomeRisk),
        nameof(BermudaCalculationSummary.DisplayEquityRisk),
        nameof(BermudaCalculationSummary.DisplayInterestRateLiquidityRisk),
        nameof(BermudaCalculationSummary.InterestBindingDirection),
        nameof(BermudaCalculationSummary.DisplayCurrencyDashboardAmount),
        nameof(BermudaCalculationSummary.DisplayCurrencyRisk),
        nameof(BermudaCalculationSummary.NetFxStressBeforeProxy),
        nameof(BermudaCalculationSummary.FxCapitalAllocationAdjustment),
        nameof(BermudaCalculationSummary.DisplayConcentrationRisk),
        nameof(BermudaCalculationSummary.DisplayDashboardMarketRisk),
        nameof(BermudaCalculationSummary.DisplayMarketRisk),
        nameof(BermudaCalculationSummary.GrossCurrencySensitivity),
        nameof(BermudaCalculationSummary.CreditRisk),
        nameof(BermudaCalculationSummary.OperationalRisk),
        nameof(BermudaCalculationSummary.CalculatedBscr),
        nameof(BermudaCalculationSummary.MinimumSolvencyMargin),
        nameof(BermudaCalculationSummary.CalculatedEcr),
        nameof(BermudaCalculationSummary.TargetCapitalLevel),
        nameof(BermudaCalculationSummary.EcrCoverageRatio),
        nameof(BermudaCalculationSummary.TclCoverageRatio),
        nameof(BermudaCalculationSummary.EbsRiskMargin),
        nameof(BermudaCalculationSummary.EbsAvailableCapital),
        nameof(BermudaCalculationSummary.TieredEligibleCapital)
    };

    /// <summary>
    /// Canonical form of the result-cell keys and the result-grid row types that carry them, so each
    /// row is addressable: rows of the same source type share a key namespace and are told apart by
    /// their index (<see cref="ExplanationCell.Index"/>). The order is the order the rows appear in
    /// the grid.
    /// </summary>
    public static IReadOnlyDictionary<Type, IReadOnlyList<string>> Cells { get; } =
        new Dictionary<Type, IReadOnlyList<string>>
        {
            [typeof(BermudaAssetChargeResult)] = new[]
            {
                nameof(BermudaAssetChargeResult.BaseValue),
                nameof(BermudaAssetChargeResult.FixedIncomeCharge),
                nameof(BermudaAssetChargeResult.EquityCharge),
                nameof(BermudaAssetChargeResult.InterestDownLoss),
                nameof(BermudaAssetChargeResult.InterestUpLoss),
                nameof(BermudaAssetChargeResult.InterestRateCharge),
                nameof(BermudaAssetChargeResult.CurrencyCharge),
                nameof(BermudaAssetChargeResult.ConcentrationCharge),
                nameof(BermudaAssetChargeResult.DisplaySubtotal)
            },
            [typeof(BermudaDerivativeChargeResult)] = new[]
            {
                nameof(BermudaDerivativeChargeResult.BaseValue),
                nameof(BermudaDerivativeChargeResult.FixedIncomeCharge),
                nameof(BermudaDerivativeChargeResult.EquityCharge),
                nameof(BermudaDerivativeChargeResult.InterestDownLoss),
                nameof(BermudaDerivativeChargeResult.InterestUpLoss),
                nameof(BermudaDerivativeChargeResult.InterestRateCharge),
                nameof(BermudaDerivativeChargeResult.CurrencyCharge),
                nameof(BermudaDerivativeChargeResult.ConcentrationCharge),
                nameof(BermudaDerivativeChargeResult.DisplaySubtotal)
            },
            [typeof(BermudaSftChargeResult)] = new[]
            {
                nameof(BermudaSftChargeResult.BaseValue),
                nameof(BermudaSftChargeResult.InterestDownLoss),
                nameof(BermudaSftChargeResult.InterestUpLoss),
                nameof(BermudaSftChargeResult.InterestRateCharge),
                nameof(BermudaSftChargeResult.CurrencyCharge)
            },
            [typeof(BermudaLiabilityChargeResult)] = new[]
            {
                nameof(BermudaLiabilityChargeResult.BaseValue),
                nameof(BermudaLiabilityChargeResult.EquityCharge),
                nameof(BermudaLiabilityChargeResult.InterestDownLoss),
                nameof(BermudaLiabilityChargeResult.InterestUpLoss),
                nameof(BermudaLiabilityChargeResult.InterestRateCharge),
                nameof(BermudaLiabilityChargeResult.CurrencyCharge)
            },
            [typeof(BermudaCalculationSummary)] = DashboardKeys,
            [typeof(BermudaFxCurrencyWorkpaper)] = new[]
            {
                nameof(BermudaFxCurrencyWorkpaper.Shock),
                nameof(BermudaFxCurrencyWorkpaper.SignedLossBeforeProxy),
                nameof(BermudaFxCurrencyWorkpaper.NetStressBeforeProxy),
                nameof(BermudaFxCurrencyWorkpaper.AllocatedCapitalStress),
                nameof(BermudaFxCurrencyWorkpaper.CapitalAllocationAdjustment),
                nameof(BermudaFxCurrencyWorkpaper.FinalCapital)
            },
            [typeof(BermudaInsuranceChargeResult)] = new[]
            {
                nameof(BermudaInsuranceChargeResult.GrossCharge),
                nameof(BermudaInsuranceChargeResult.NetCharge)
            }
        };

    #region Source-module dispatch
    /// <summary>
    /// Seven module names, one for each row and column of the 7×7 LongTermCorrelation2019 matrix,
    /// so any index valid in one is valid in the other.
    /// </summary>
    private static readonly string[] LongTermModules2019 =
    {
        "Mortality",
        "Stop loss",
        "Riders",
        "Morbidity / disability",
        "Longevity",
        "Variable annuity",
        "Other insurance (2019)"
    };

    /// <summary>
    /// Eight names for the 8×8 LongTermCorrelation2024 matrix. Compared with the 2019 list, "Other
    /// insurance (2019)" is dropped and "Lapse" and "Expense" are added at the end.
    /// </summary>
    private static readonly string[] LongTermModules2024 =
    {
        "Mortality",
        "Stop loss",
        "Riders",
        "Morbidity / disability",
        "Longevity",
        "Variable annuity",
        "Lapse",
        "Expense"
    };

    /// <summary>
    /// Symmetric matrix with a unit diagonal, for example [0][6] and [6][0] are both 0.125. The
    /// only negative entries pair the fifth position with the first three.
    /// </summary>
    private static readonly double[,] LongTermCorrelation2019 =
    {
        { 1.000, 0.75, 0.75, 0.25, -0.50, 0.00, 0.125 },
        { 0.75, 1.000, 0.75, 0.00, -0.50, 0.00, 0.25 },
        { 0.75, 0.75, 1.000, 0.00, -0.50, 0.00, 0.25 },
        { 0.25, 0.00, 0.00, 1.000, 0.00, 0.00, 0.25 },
        { -0.50, -0.50, -0.50, 0.00, 1.000, 0.00, 0.25 },
        { 0.00, 0.00, 0.00, 0.00, 0.00, 1.000, 0.25 },
        { 0.125, 0.25, 0.25, 0.25, 0.25, 0.25, 1.000 }
    };

    /// <summary>
    /// Symmetric 8×8 matrix with a unit diagonal. The last row and column pair the eighth module
    /// with every other one at 0.25 or 0.50.
    /// </summary>
    private static readonly double[,] LongTermCorrelation2024 =
    {
        { 1.00, 0.75, 0.75, 0.25, -0.50, 0.00, 0.00, 0.25 },
        { 0.75, 1.00, 0.75, 0.00, -0.50, 0.00, 0.00, 0.50 },
        { 0.75, 0.75, 1.00, 0.00, -0.50, 0.00, 0.00, 0.50 },
        { 0.25, 0.00, 0.00, 1.00, 0.00, 0.00, 0.00, 0.50 },
        { -0.50, -0.50, -0.50, 0.00, 1.00, 0.00, 0.25, 0.25 },
        { 0.00, 0.00, 0.00, 0.00, 0.00, 1.00, 0.00, 0.50 },
        { 0.00, 0.00, 0.00, 0.00, 0.25, 0.00, 1.00, 0.50 },
        { 0.25, 0.50, 0.50, 0.50, 0.25, 0.50, 0.50, 1.00 }
    };

    /// <summary>
    /// Symmetric 3×3 matrix with a unit diagonal. The second and third positions are uncorrelated
    /// (0.00).
    /// </summary>
    private static readonly double[,] PropertyCasualtyCorrelation =
    {
        { 1.0, 0.25, 0.125 },
        { 0.25, 1.0, 0.00 },
        { 0.125, 0.00, 1.00 }
    };

    /// <summary>
    /// Uses ordinal comparison, so a lookup matches only the exact spelling, case and spacing, for
    /// example "Morbidity / disability". "Variable annuity", "Lapse" and "Expense" are not members,
    /// and the two catastrophe names appear in neither long-term list.
    /// </summary>
    private static readonly HashSet<string> AdditiveModules = new(StringComparer.Ordinal)
    {
        "Mortality",
        "Stop loss",
        "Riders",
        "Morbidity / disability",
        "Longevity",
        "Other insurance (2019)",
        "Natural catastrophe",
        "Man-made catastrophe"
    };
    #endregion

    private sealed partial record CapitalKeys(string Ecr, string Eligible, string Bscr);
    /// <summary>
    /// Nine non-decreasing values, and the last three are all 1620, so indexes 6, 7 and 8 return
    /// the same spread.
    /// </summary>
    private static readonly double[] CreditSpreadUpBps = { 0, 130, 150, 260, 450, 840, 1620, 1620, 1620 };
    /// <summary>
    /// A single-element cell list holding the ConcentrationCharge key. As a static readonly field
    /// it is created once and shared by every caller.
    /// </summary>
    private static readonly string[] ConcentrationChargeCell = { nameof(BermudaAssetChargeResult.ConcentrationCharge) };
    /// <summary>
    /// Symmetric 4×4 matrix: the first three positions correlate at 0.75 with each other and at
    /// 0.50 with the fourth.
    /// </summary>
    private static readonly double[,] EquityCorrelation =
    {
        { 1.00, 0.75, 0.75, 0.50 },
        { 0.75, 1.00, 0.75, 0.50 },
        { 0.75, 0.75, 1.00, 0.50 },
        { 0.50, 0.50, 0.50, 1.00 }
    };

    /// <summary>
    /// Returns a key that a subtotal formula can always reference. A component with a real key
    /// passes through unchanged, and a missing one is replaced by a zero-valued input. For example,
    /// key null and id "equity" registers "bscr.mkt.excluded.equity" with value 0 and returns that
    /// key.
    /// </summary>
    private static string KeyOrExcluded(ExplanationBuilder b, string key, string name, string id)
    {
        string k = key;
        // The ??= right-hand side runs only when k is null, so the zero input is added only for
        // components that had no rows.
        k ??= b.Input("bscr.mkt.excluded." + id, name + " (not calculated, left out)", 0, ExplanationFormat.Amount, "No rows calculated for this component, so it is left out of the subtotal");
        return k;
    }

    /// <summary>
    /// Writes the SBA uplift chain in three stages: the uplift itself, then adjusted capital, then
    /// the adjusted ratio. Each stage stops with NotApplicable entries for every cell it can no
    /// longer produce. capital and requirement are builder keys registered by earlier steps, and
    /// either may be null.
    /// </summary>
    private static void SbaUplift(ExplanationBuilder b, BermudaCalculationSummary s, string capital, string requirement)
    {
        RegulationReference coverage = Regulation.Bscr.Coverage;
        b.Group("SBA required-assets uplift", "Excess of the SBA worst-scenario required assets over the base scenario, from the last converged run on the Bermuda SBA tab at the same valuation date, in the reporting currency; it is deducted from capital for the indicative SBA-adjusted ratio.");
        BermudaSbaLinkResult link = s.SbaLink;

        // All three summary amounts must be present before anything is calculated. If any one is
        // null, all three dashboard cells get the same not-available reason and the method
        // returns.
        if (s.SbaRequiredAssetsUplift is not double uplift
            || s.SbaRequiredAssets is not double worst
            || s.SbaBaseRequiredAssets is not double baseAssets)
        {
            // Uses the link's own note when an SBA worst figure exists but the link was not
            // applied. Otherwise it tells the user to run a converged SBA calculation.
            string missing = link.SbaWorstRequiredAssets.HasValue && !link.Applied
                ? "Not available: " + link.Note
                : "Not available: run a converged SBA calculation on the Bermuda SBA tab to show the uplift.";
            b.NotApplicable("bscr.sba.uplift", "SBA required-assets uplift", missing, ExplanationFormat.Amount, Regulation.Sba.BindingScenario, [nameof(BermudaCalculationSummary.SbaRequiredAssetsUplift)]);
            b.NotApplicable("bscr.sba.capital", "SBA-adjusted eligible capital", missing, ExplanationFormat.Amount, coverage, [nameof(BermudaCalculationSummary.SbaAdjustedEligibleCapital)]);
            b.NotApplicable("bscr.sba.ratio", "SBA-adjusted BMA ratio (indicative)", missing, ExplanationFormat.Ratio, coverage, [nameof(BermudaCalculationSummary.SbaAdjustedSolvencyRatio)]);
            return;
        }

        string worstKey;
        string baseKey;
        // Conversion path: the FX rate and both source amounts are shown in the SBA currency, then
        // multiplied into the reporting currency. For example, a source worst of 500 at a rate of
        // 1.2 is shown as 600. The value displayed is the summary's worst, and the formula only
        // documents how it was obtained.
        if (link.Converted
            && link.SbaWorstRequiredAssets is double sourceWorst
            && link.SbaBaseRequiredAssets is double sourceBase)
        {
            string sbaCurrency = BermudaExplanationSupport.Code(link.SbaCurrency);
            string fx = b.Input("bscr.sba.fx", "FX rate " + sbaCurrency + " to " + b.Currency, link.FxRate, ExplanationFormat.Factor, "FX rates of this run (the SBA result is in another currency)");
            string worstSource = b.Input("bscr.sba.worst.source", "SBA worst required assets (" + sbaCurrency + ")", sourceWorst, ExplanationFormat.Amount, "Bermuda SBA tab: worst-scenario required assets of the last converged run", Regulation.Sba.BindingScenario, sbaCurrency);
            string baseSource = b.Input("bscr.sba.base.source", "SBA base required assets (" + sbaCurrency + ")", sourceBase, ExplanationFormat.Amount, "Bermuda SBA tab: base-scenario required assets of the last converged run", Regulation.Sba.RequiredAssets, sbaCurrency);
            worstKey = b.Calc("bscr.sba.worst", "SBA required assets (worst scenario)", worst, "{0}*{1}", [worstSource, fx], ExplanationFormat.Amount, "Converted to the reporting currency", Regulation.Sba.BindingScenario);
            baseKey = b.Calc("bscr.sba.base", "SBA required assets (base scenario)", baseAssets, "{0}*{1}", [baseSource, fx], ExplanationFormat.Amount, "Converted to the reporting currency", Regulation.Sba.RequiredAssets);
        }
        else
        {
            // Without converted source figures, the summary amounts are registered directly under
            // the same ids, so the uplift formula below refers to worstKey and baseKey in the same
            // way on both paths.
            worstKey = b.Input("bscr.sba.worst", "SBA required assets (worst scenario)", worst, ExplanationFormat.Amount, "Bermuda SBA tab: worst-scenario required assets of the last converged run", Regulation.Sba.BindingScenario);
            baseKey = b.Input("bscr.sba.base", "SBA required assets (base scenario)", baseAssets, ExplanationFormat.Amount, "Bermuda SBA tab: base-scenario required assets of the last converged run", Regulation.Sba.RequiredAssets);
        }

        // Worst minus base, floored at zero: worst 600 and base 450 give 150, and worst 600 and
        // base 700 give 0. The key is kept because the adjusted-capital formula subtracts it.
        string upliftKey = b.Calc("bscr.sba.uplift", "SBA required-assets uplift", uplift, "MAX(0,{0}-{1})", [worstKey, baseKey], ExplanationFormat.Amount, "Worst-scenario − base-scenario required assets, not below zero", Regulation.Sba.BindingScenario, null, "", null, [nameof(BermudaCalculationSummary.SbaRequiredAssetsUplift)]);

        // A null capital key means no eligible-capital step exists to subtract from. The message
        // separates the case where capital comes from the economic balance sheet with the SBA best
        // estimate already applied from plain missing capital.
        if (s.SbaAdjustedEligibleCapital is not double adjustedCapital || capital == null)
        {
            string reason = s.EligibleCapitalFromEbs && s.Capital.SbaBelApplied
                ? "Not shown: eligible capital is the economic balance sheet capital, which already uses the SBA best estimate."
                : "Not available: eligible capital is missing.";
            b.NotApplicable("bscr.sba.capital", "SBA-adjusted eligible capital", reason, ExplanationFormat.Amount, coverage, [nameof(BermudaCalculationSummary.SbaAdjustedEligibleCapital)]);
            b.NotApplicable("bscr.sba.ratio", "SBA-adjusted BMA ratio (indicative)", reason, ExplanationFormat.Ratio, coverage, [nameof(BermudaCalculationSummary.SbaAdjustedSolvencyRatio)]);
            return;
        }

        // Eligible capital minus uplift, for example 1000 − 150 = 850.
        string adjustedKey = b.Calc("bscr.sba.capital", "SBA-adjusted eligible capital", adjustedCapital, "{0}-{1}", [capital, upliftKey], ExplanationFormat.Amount, "Eligible capital − SBA uplift", coverage, null, "", null, [nameof(BermudaCalculationSummary.SbaAdjustedEligibleCapital)]);

        // A null requirement key means there is no denominator, so only the ratio is marked not
        // applicable. The uplift and adjusted capital above stay in the explanation.
        if (s.SbaAdjustedSolvencyRatio is not double adjustedRatio || requirement == null)
        {
            b.NotApplicable("bscr.sba.ratio", "SBA-adjusted BMA ratio (indicative)", "Not available: no positive capital requirement.", ExplanationFormat.Ratio, coverage, [nameof(BermudaCalculationSummary.SbaAdjustedSolvencyRatio)]);
            return;
        }

        // Adjusted capital divided by the requirement, for example 850 / 500 = 1.7. The note marks
        // the result as indicative.
        b.Calc("bscr.sba.ratio", "SBA-adjusted BMA ratio (indicative)", adjustedRatio, "{0}/{1}", [adjustedKey, requirement], ExplanationFormat.Ratio, "SBA-adjusted eligible capital ÷ capital requirement", coverage, null, "Indicative: the SBA uplift is deducted from capital; it is not a BMA ratio.", null, [nameof(BermudaCalculationSummary.SbaAdjustedSolvencyRatio)]);
    }

    /// <summary>
    /// Picks the label for the denominator by checking the flags in a fixed order. The first true
    /// flag wins, so if both UsesCalculatedEcr and UsesAssetProxyDenominator are set, the label is
    /// "Calculated ECR". If no flag is set, the combined BSCR requirement label is returned.
    /// </summary>
    private static string RequirementLabel(BermudaCalculationSummary s)
    {
        if (s.UsesCalculatedEcr)
        {
            return "Calculated ECR";
        }

        if (s.UsesAssetProxyDenominator)
        {
            return "Proxy requirement (10% of assets)";
        }

        if (s.UsesMarketOnlyDenominator)
        {
            return "Calculated BSCR market risk (insurance off)";
        }

        return "Calculated BSCR requirement (market + LT + P&C)";
    }

    /// <summary>
    /// Builds one sentence listing each reason the result is indicative, joined with "; ". It
    /// returns an empty string when no condition holds, for example when capital is user-supplied,
    /// the ECR is complete and not constructed, and no fallback proxy is used.
    /// </summary>
    private static string IndicativeNote(BermudaCalculationSummary s)
    {
        var notes = new List<string>();
        // The capital note is added only when capital is not user-supplied. It then names either
        // the EBS capital or the net-assets proxy.
        if (!s.EligibleCapitalIsUserSupplied)
        {
            notes.Add(s.EligibleCapitalFromEbs
                ? "capital is the calculated economic balance sheet capital"
                : "capital is the valuation net assets proxy");
        }

        // This else-if chain adds at most one requirement note. A constructed-ECR note appears
        // only when the ECR is complete and not the calculated one.
        if (s.UsesCalculatedEcr)
        {
            notes.Add("the requirement is the calculated ECR (parameters to validate)");
        }
        else if (!s.UsesCompleteEcr)
        {
            notes.Add("the requirement is the calculated BSCR, not a complete ECR");
        }
        else if (s.FullEcrIsConstructed)
        {
            notes.Add("the ECR is constructed from a first-submission figure");
        }

        if (s.CurrencyRiskUsesFallbackProxy)
        {
            notes.Add("currency capital uses the fallback 10% capital-allocation factor");
        }

        // Example with two notes: "Indicative: capital is the valuation net assets proxy; currency
        // capital uses the fallback 10% capital-allocation factor."
        return notes.Count == 0 ? string.Empty : "Indicative: " + string.Join("; ", notes) + ".";
    }

    /// <summary>
    /// Builds the explanation for one currency row. It takes the currency-wide details from the
    /// run's Bermuda summary and has three exits: position inputs missing, allocation values
    /// missing, or fully calculated. Every exit calls CurrencyLines before Build, so the item table
    /// appears whatever the outcome.
    /// </summary>
    private static ExplanationSection CurrencySection(BermudaFxCurrencyWorkpaper row, ExplanationContext ctx)
    {
        BermudaCurrencyRiskResult details = ctx.Results.BermudaBscr.Summary.CurrencyRiskDetails;
        string ccy = BermudaExplanationSupport.Code(row.Currency);
        RegulationReference currencyRef = Regulation.Bscr.Currency;
        RegulationReference allocationRef = Regulation.Bscr.CurrencyAllocation;
        ExplanationBuilder b = NewBuilder(ctx, "Bermuda BSCR — currency risk, " + ccy);
        b.Summary($"Currency bridge for {ccy}: the BMA shock is applied to the net position in {ccy} (not below zero), then to the capital allocated to {ccy} liabilities. Amounts are in {b.Currency}.");
        b.Group("Net position and shock", "Assets and liabilities in this currency and the recognised derivative losses.");
        // The shock is registered before any check so it appears in every exit. The signed-stress
        // and allocated-stress formulas below both reference it.
        string shock = b.Input("bscr.fx.shock", "Currency shock", row.Shock, ExplanationFormat.Percent, ShockSource(ccy, b.Currency, row.Shock), currencyRef, null, "", null, [nameof(BermudaFxCurrencyWorkpaper.Shock)]);

        // If any position amount or either pre-allocation stress is missing, all five derived
        // cells are marked not applicable with one message. No headline is set on this path.
        if (row.Assets is not double assets
            || row.Liabilities is not double liabilities
            || row.DerivativeLoss is not double derivativeLoss
            || !row.SignedLossBeforeProxy.HasValue
            || !row.NetStressBeforeProxy.HasValue)
        {
            const string missing = "Not calculated: a line valuation or currency exposure in this currency is missing or not finite.";
            b.NotApplicable("bscr.fx.signed", "Signed net stress", missing, ExplanationFormat.Amount, currencyRef, [nameof(BermudaFxCurrencyWorkpaper.SignedLossBeforeProxy)]);
            b.NotApplicable("bscr.fx.net", "Net stress before allocation", missing, ExplanationFormat.Amount, currencyRef, [nameof(BermudaFxCurrencyWorkpaper.NetStressBeforeProxy)]);
            b.NotApplicable("bscr.fx.allocstress", "Stress on allocated capital", missing, ExplanationFormat.Amount, allocationRef, [nameof(BermudaFxCurrencyWorkpaper.AllocatedCapitalStress)]);
            b.NotApplicable("bscr.fx.final", "Final FX capital", missing, ExplanationFormat.Amount, currencyRef, [nameof(BermudaFxCurrencyWorkpaper.FinalCapital)]);
            b.NotApplicable("bscr.fx.adjustment", "Effective allocation adjustment", missing, ExplanationFormat.Amount, allocationRef, [nameof(BermudaFxCurrencyWorkpaper.CapitalAllocationAdjustment)]);
            CurrencyLines(b, details, ccy);
            return b.Build();
        }

        string assetsKey = b.Input("bscr.fx.assets", "Assets in " + ccy, assets, ExplanationFormat.Amount, "Sum of the base values of " + ccy + " assets and financing transactions with a positive value (negative values count as zero)");
        string liabilitiesKey = b.Input("bscr.fx.liabilities", "Liabilities in " + ccy, liabilities, ExplanationFormat.Amount, "Sum of the base values of " + ccy + " liabilities, other liabilities and financing transactions with a negative value");
        string derivativesKey = b.Input("bscr.fx.derivatives", "Recognised derivative losses", derivativeLoss, ExplanationFormat.Amount, "−shock × signed currency exposure per derivative; a gain counts only for risk-mitigating derivatives");
        // Shock × (liabilities − assets) + derivative losses. For example, with shock 0.1,
        // liabilities 800, assets 1000 and derivative loss 5: 0.1 × (800 − 1000) + 5 = −15.
        string signed = b.Calc("bscr.fx.signed", "Signed net stress", row.SignedLossBeforeProxy, "{0}*({1}-{2})+{3}", [shock, liabilitiesKey, assetsKey, derivativesKey], ExplanationFormat.Amount, "Shock × (liabilities − assets) + derivative losses", currencyRef, null, "", null, [nameof(BermudaFxCurrencyWorkpaper.SignedLossBeforeProxy)]);
        // Floors the signed stress at zero, so −15 becomes 0 and 20 stays 20. The signed value,
        // not this floored one, feeds the final capital below.
        string net = b.Calc("bscr.fx.net", "Net stress before allocation", row.NetStressBeforeProxy, "MAX(0,{0})", [signed], ExplanationFormat.Amount, "Signed net stress, not below zero", currencyRef, null, "", null, [nameof(BermudaFxCurrencyWorkpaper.NetStressBeforeProxy)]);

        b.Group("Capital allocation and final capital", "The shock is also applied to the capital allocated to this currency's liabilities; the final capital is not below zero.");

        if (!row.AllocatedCapital.HasValue
            || !row.AllocatedCapitalStress.HasValue
            || !row.FinalCapital.HasValue
            || !row.CapitalAllocationAdjustment.HasValue)
        {
            // If a factor was applied, the gap must be a non-finite allocated capital. Otherwise
            // the message explains that a capital-allocation factor is still needed.
            string reason = details.Proxy.AppliedFactor.HasValue
                ? "Not calculated: the allocated capital is not finite."
                : "Not calculated: a capital-allocation factor is needed (FX capital allocation section: historical ECR and total EBS liabilities, a manual factor or a first-submission basis). A blank factor is not zero.";
            b.NotApplicable("bscr.fx.allocstress", "Stress on allocated capital", reason, ExplanationFormat.Amount, allocationRef, [nameof(BermudaFxCurrencyWorkpaper.AllocatedCapitalStress)]);
            b.NotApplicable("bscr.fx.final", "Final FX capital", reason, ExplanationFormat.Amount, currencyRef, [nameof(BermudaFxCurrencyWorkpaper.FinalCapital)]);
            b.NotApplicable("bscr.fx.adjustment", "Effective allocation adjustment", reason, ExplanationFormat.Amount, allocationRef, [nameof(BermudaFxCurrencyWorkpaper.CapitalAllocationAdjustment)]);
            // With no allocation figures, the net stress before allocation becomes the headline.
            b.Headline(net);
            CurrencyLines(b, details, ccy);
            return b.Build();
        }

        // Allocation matters only when the shock and the liabilities are both positive. A zero
        // shock or zero liabilities skips the factor.
        bool needsAllocation = row.Shock > 0d && liabilities > 0d;
        string allocated;
        // Liabilities × factor, for example 800 × 0.1 = 80. The factor is shown as its own input
        // with its proxy source.
        if (needsAllocation && details.Proxy.AppliedFactor is double factor)
        {
            string factorKey = b.Input("bscr.fx.factor", "Capital-allocation factor", factor, ExplanationFormat.Percent, ProxySource(details.Proxy), allocationRef);
            allocated = BermudaExplanationSupport.CalcOrInput(b, "bscr.fx.capital", "Capital allocated to " + ccy, row.AllocatedCapital, "{0}*{1}", [liabilitiesKey, factorKey], ExplanationFormat.Amount, "Liabilities × capital-allocation factor", "Currency bridge", allocationRef);
        }
        else
        {
            // When allocation is needed but no factor is present, the source reads "Currency
            // bridge". Otherwise the text says why no allocation was needed, and a non-positive
            // shock is reported before missing liabilities.
            string source = needsAllocation
                ? "Currency bridge"
                : row.Shock <= 0d
                    ? "No allocation needed: no shock for this currency"
                    : "No allocation needed: no liabilities in this currency";
            allocated = b.Input("bscr.fx.capital", "Capital allocated to " + ccy, row.AllocatedCapital, ExplanationFormat.Amount, source, allocationRef);
        }

        // Shock × allocated capital, for example 0.1 × 80 = 8.
        string allocatedStress = b.Calc("bscr.fx.allocstress", "Stress on allocated capital", row.AllocatedCapitalStress, "{0}*{1}", [shock, allocated], ExplanationFormat.Amount, "Shock × allocated capital", allocationRef, null, "", null, [nameof(BermudaFxCurrencyWorkpaper.AllocatedCapitalStress)]);
        // Adds the allocated stress to the signed (unfloored) stress and floors the sum at zero.
        // For example, −15 + 8 gives 0, and 20 + 8 gives 28.
        string final = b.Calc("bscr.fx.final", "Final FX capital", row.FinalCapital, "MAX(0,{0}+{1})", [signed, allocatedStress], ExplanationFormat.Amount, "Signed net stress + stress on allocated capital, not below zero", currencyRef, null, "", null, [nameof(BermudaFxCurrencyWorkpaper.FinalCapital)]);
        // The difference between final capital and net stress: 28 − 20 = 8, or 0 − 0 = 0 in the
        // negative example. This is what the allocation step changed.
        b.Calc("bscr.fx.adjustment", "Effective allocation adjustment", row.CapitalAllocationAdjustment, "{0}-{1}", [final, net], ExplanationFormat.Amount, "Final FX capital − net stress before allocation", allocationRef, null, "", null, [nameof(BermudaFxCurrencyWorkpaper.CapitalAllocationAdjustment)]);
        b.Headline(final);
        CurrencyLines(b, details, ccy);
        return b.Build();
    }

    /// <summary>
    /// Adds a table of the item-level FX contributions for one currency. Rows are matched with
    /// BermudaExplanationSupport.Same against the section's currency code.
    /// </summary>
    private static void CurrencyLines(ExplanationBuilder b, BermudaCurrencyRiskResult details, string ccy)
    {
        // Materialised once so that the empty check, the row projection and the row count all use
        // the same filtered set.
        List<BermudaFxLineContribution> lines = details.Lines
            .Where(x => BermudaExplanationSupport.Same(x.Currency, ccy))
            .ToList();
        // No matching items means no table is added, rather than an empty one.
        if (lines.Count == 0)
        {
            return;
        }

        // Each row keeps the item kind, ID and four amounts in the same order as the six columns.
        // The row count is passed alongside the rows.
        b.Table(BermudaExplanationSupport.Table(
            "Items in " + ccy,
            [
                new ExplanationTableColumn("Item", ExplanationFormat.Text, ""),
                new ExplanationTableColumn("ID", ExplanationFormat.Text, ""),
                new ExplanationTableColumn("Assets", ExplanationFormat.Amount, b.Currency),
                new ExplanationTableColumn("Liabilities", ExplanationFormat.Amount, b.Currency),
                new ExplanationTableColumn("Derivative exposure", ExplanationFormat.Amount, b.Currency),
                new ExplanationTableColumn("Recognised loss", ExplanationFormat.Amount, b.Currency)
            ],
            lines.Select(x => new object[]
            {
                BermudaExplanationSupport.ItemKind(x.ItemKind),
                x.ItemId,
                x.Assets,
                x.Liabilities,
                x.DerivativeExposure,
                x.RecognisedLoss
            }),
            lines.Count,
            "Asset and liability amounts are floored at zero; derivative exposures are signed."));
    }
}
