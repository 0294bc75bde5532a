/*
 * Builds the correlation matrices and exposure figures used to aggregate solvency capital, and
 * describes how linked liabilities are backed. The market matrix and the basic matrix start from
 * the identity and fill each off-diagonal pair through Scalar under a named key with a default.
 * The market matrix takes different interest-rate rows for the down and up directions. FX capital
 * is taken from net exposures per currency: assets, less liabilities, plus derivatives and
 * securities financing.
 */
using MimeNo.Models;
using System.Collections.Concurrent;
using System.ComponentModel.DataAnnotations;

namespace MimeNo.Engine;

public sealed partial class SolvencyCalculationEngine
{
    // -----------------------------------------------------------------------
    // Shared correlation matrices and exposure classifications
    // -----------------------------------------------------------------------

    // Order: Interest, Equity, Property, Spread, FX.
    public static double[,] MarketCorrelationMatrix(RunModel run, string direction)
    {
        double[,] m = new double[6, 6];
        for (int i = 0; i < 6; i++) m[i, i] = 1;
        Set(1, 2, Scalar(run, "Corr.Equity.Property", 0.75)); Set(1, 3, Scalar(run, "Corr.Equity.Spread", 0.75));
        Set(2, 3, Scalar(run, "Corr.Property.Spread", 0.5)); Set(0, 4, Scalar(run, "Corr.Interest.FX", 0.25));
        Set(1, 4, Scalar(run, "Corr.Equity.FX", 0.25)); Set(2, 4, Scalar(run, "Corr.Property.FX", 0.25));
        Set(3, 4, Scalar(run, "Corr.Spread.FX", 0.25));
        // Only "Down", in any case, takes the down-direction defaults; any other string takes the
        // up branch with zero defaults, and a null direction throws.
        if (direction.Equals("Down", StringComparison.OrdinalIgnoreCase))
        {
            Set(0, 1, Scalar(run, "Corr.Down.Interest.Equity", 0.5)); Set(0, 2, Scalar(run, "Corr.Down.Interest.Property", 0.5));
            // The EUPostReform regime defaults the down interest-spread correlation to 0.25; every
            // other regime defaults it to 0.5.
            Set(0, 3, Scalar(run, "Corr.Down.Interest.Spread", run.Regime == Regime.EUPostReform ? 0.25 : 0.5));
        }
        else { Set(0, 1, Scalar(run, "Corr.Up.Interest.Equity", 0)); Set(0, 2, Scalar(run, "Corr.Up.Interest.Property", 0)); Set(0, 3, Scalar(run, "Corr.Up.Interest.Spread", 0)); }
        return m;
        // Writing both cells keeps the matrix symmetric, so each pair needs only one call.
        void Set(int i, int j, double v) { m[i, j] = v; m[j, i] = v; }
    }

    // Order: Market, Counterparty, Life, Health, NonLife.
    public static double[,] BasicCorrelationMatrix(RunModel run)
    {
        double[,] m = new double[5, 5];
        for (int i = 0; i < 5; i++) m[i, i] = 1;
        Set(0, 1, "Corr.BSCR.Market.Counterparty", 0.25); Set(0, 2, "Corr.BSCR.Market.Life", 0.25);
        Set(0, 3, "Corr.BSCR.Market.Health", 0.25); Set(0, 4, "Corr.BSCR.Market.NonLife", 0.25);
        Set(1, 2, "Corr.BSCR.Counterparty.Life", 0.25); Set(1, 3, "Corr.BSCR.Counterparty.Health", 0.25); Set(1, 4, "Corr.BSCR.Counterparty.NonLife", 0.5);
        Set(2, 3, "Corr.BSCR.Life.Health", 0.25); Set(2, 4, "Corr.BSCR.Life.NonLife", 0);
        Set(3, 4, "Corr.BSCR.Health.NonLife", 0);
        return m;
        // The value is read once and mirrored, so both triangles always match.
        void Set(int i, int j, string key, double fallback) { m[i, j] = Scalar(run, key, fallback); m[j, i] = m[i, j]; }
    }

    /// <summary>
    /// The equity base comes from the structured underlying when that is positive; otherwise a
    /// holding whose asset class contains "equity" uses the absolute value. For example, a value of
    /// -200 gives a base of 200. Type-2 alternatives also add their absolute value as a separate
    /// base, and the calculator's Type1 and Type2 exposures come back as the long-term and
    /// strategic pair.
    /// </summary>
    private static (double LongTerm, double Strategic) EquityExposureClassification(RunModel run, AssetInput asset, CurveSet curves, double value)
    {
        var structuredBase = StructuredUnderlyingExposureBase(run, asset, curves, "Equity");
        var equityBase = structuredBase > 0 ? structuredBase : Contains(asset.AssetClass, "equity") ? Math.Abs(value) : 0.0;
        var alternativeBase = AlternativeInvestmentEngine.IsType2Alternative(asset) ? Math.Abs(value) : 0.0;
        var breakdown = EquityRiskCalculator.Calculate(run, asset, equityBase, alternativeBase);
        return (breakdown.Type1Exposure, breakdown.Type2Exposure);
    }

    /// <summary>
    /// Gives 0 unless the asset is a structured optional fixed income whose underlying risk type
    /// matches. Equity uses the base-scenario delta, and other types use the override or 0. The
    /// magnitude is converted to the reporting currency: a delta of -50 at a rate of 1.1 gives 55.
    /// </summary>
    private static double StructuredUnderlyingExposureBase(RunModel run, AssetInput asset, CurveSet curves, string riskType)
    {
        if (!asset.IsStructuredOptionalFixedIncome || !asset.StructuredUnderlyingRiskType.Equals(riskType, StringComparison.OrdinalIgnoreCase))
            return 0.0;

        var localExposure = riskType.Equals("Equity", StringComparison.OrdinalIgnoreCase)
            ? StructuredOptionalFixedIncomeEngine.EquityDeltaExposureLocal(run, asset, curves, CurveScenario.Base)
            : asset.StructuredUnderlyingDeltaExposureOverride ?? 0.0;
        return Math.Abs(localExposure) * FxConverter.Rate(run, asset.Currency, run.ReportingCurrency);
    }

    /// <summary>
    /// Any backing other than the two named ones falls to the fund-mix text.
    /// </summary>
    internal static string LinkedLiabilityRule(AlvirioLinkedLiability liability) => liability.Backing switch
    {
        "Whole portfolio, pro rata" => "Market sensitivity of the liability (Liabilities tab)",
        "Marked holdings" => "Units backed by the holdings marked with the liability (Assets: LinkedLiabilityId)",
        _ => "Units of a unit-linked fund, backed by its fund mix (Liabilities: FundEquityShare)"
    };

    internal static string LinkedLiabilityBacking(AlvirioLinkedLiability liability)
    {
        var linked = $"Linked amount {liability.LinkedAmount:N2} ({liability.Sensitivity:P1} of the best estimate), {liability.EffectiveLinkedAmount:N2} after the cap.";
        // "Units identified by the regime columns" has its own text here, and any unrecognised
        // backing reads as pro rata.
        return liability.Backing switch
        {
            "Marked holdings" => $"{linked} Backed by the {liability.Weights.Count} holding{(liability.Weights.Count == 1 ? "" : "s")} marked with its id.",
            "Fund mix" => $"{linked} Backed by its fund mix: {liability.EquityShare:P0} by the equity holdings, {1 - liability.EquityShare:P0} by the other holdings.",
            "Units identified by the regime columns" => $"{linked} Backed by the holdings identified as units.",
            _ => $"{linked} Backed pro rata by the whole portfolio."
        };
    }

    /// <summary>
    /// Each currency is netted before the absolute value is taken, and the reporting currency is
    /// skipped. With USD +100, GBP -40 and a stress of 0.25, the result is 35.
    /// </summary>
    private static double FxScrOf(RunModel run, IReadOnlyDictionary<string, double> net, double fxStress) =>
        net.Where(x => !x.Key.Equals(run.ReportingCurrency, StringComparison.OrdinalIgnoreCase)).Sum(x => Math.Abs(x.Value) * fxStress);

    private static Dictionary<string, double> FxNetExposures(RunModel run, CalculationPackage package)
    {
        // A holding without look-through exposures counts whole in its own currency; otherwise
        // only its look-through rows count.
        var assetByCurrency = package.Assets.SelectMany(x => x.LookThroughExposures.Count == 0 ? [(x.Currency, x.BaseValue)] : x.LookThroughExposures.Select(e => (e.Currency, e.BaseValue)))
            .GroupBy(x => x.Currency, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.Sum(x => x.BaseValue), StringComparer.OrdinalIgnoreCase);
        // Other liabilities are multiplied by the rate to the reporting currency before they are
        // grouped.
        var liabilityByCurrency = AlvirioLinkedLiabilities.LiabilityCurrencyAmounts(run, package, assetByCurrency)
            .Concat(run.OtherLiabilities.Select(x => (x.Currency, x.Amount * FxConverter.Rate(run, x.Currency, run.ReportingCurrency))))
            .GroupBy(x => x.Item1, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.Sum(x => x.Item2), StringComparer.OrdinalIgnoreCase);
        var derivativeByCurrency = package.Derivatives.SelectMany(x => x.CurrencyExposures).GroupBy(x => x.Currency, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.Sum(x => x.BaseCurrencyExposure), StringComparer.OrdinalIgnoreCase);
        var financingByCurrency = package.SecuritiesFinancingTransactions.GroupBy(x => x.Currency, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.Sum(x => x.BaseValue), StringComparer.OrdinalIgnoreCase);
        // The union of currencies from all four sources; a currency missing from a source
        // contributes 0 through GetValueOrDefault.
        var currencies = assetByCurrency.Keys.Concat(liabilityByCurrency.Keys).Concat(derivativeByCurrency.Keys).Concat(financingByCurrency.Keys)
            .Distinct(StringComparer.OrdinalIgnoreCase);
        return currencies.ToDictionary(c => c, c => assetByCurrency.GetValueOrDefault(c) - liabilityByCurrency.GetValueOrDefault(c) + derivativeByCurrency.GetValueOrDefault(c) + financingByCurrency.GetValueOrDefault(c), StringComparer.OrdinalIgnoreCase);
    }
}
