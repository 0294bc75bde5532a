/*
 * Holds the engines for each supported capital regime, the per-run switches that decide which
 * regimes are enabled, and helpers shared by the calculations. CurrencyHedgeProfile nets assets,
 * liabilities, derivative legs and securities financing balances by currency, all in the reporting
 * currency. FxInvestigation turns the non-base rows of that profile into stressed FX capital
 * detail. EffectiveCapital and EffectiveAdjustment apply the last matching capital model input to
 * a calculated amount, either by calibration, by a flat external figure, or by proportional
 * scaling in PIM proxy mode. The remaining helpers read regime-scoped scalars and derive market
 * value, cash-flow-weighted maturity and spread duration for assets.
 */
using System;
using System.Collections.Concurrent;
using MimeNo.Engine.Ics;
using MimeNo.Engine.Bermuda;
using MimeNo.Engine.Naic;
using MimeNo.Engine.China;
using MimeNo.Engine.HongKong;
using MimeNo.Engine.Singapore;
using System.Buffers;
using System.Collections.Generic;
using System.Linq;
using MimeNo.Models;
using System.Threading;

namespace MimeNo.Engine;

public sealed partial class SolvencyCalculationEngine
{
    /// <summary>
    /// Each engine is created by a field initialiser, so every SolvencyCalculationEngine instance
    /// owns its own set of regime engines.
    /// </summary>
    private readonly OtherScrModuleEngine _otherScr = new();

    private readonly InsuranceCapitalStandardEngine _ics = new();

    private readonly BermudaBscrEngine _bermuda = new();

    private readonly NaicRiskBasedCapitalEngine _naic = new();

    private readonly MimeNo.Engine.Canada.LicatEngine _licat = new();

    private readonly MimeNo.Engine.Canada.MctEngine _mct = new();

    private readonly CrossEngine _cross = new();

    private readonly MimeNo.Engine.Australia.LagicEngine _lagic = new();

    private readonly HkRbcEngine _hkRbc = new();

    private readonly SgRbcEngine _sgRbc = new();

    private readonly MimeNo.Engine.Switzerland.SstEngine _sst = new();

    private readonly MimeNo.Engine.SouthAfrica.SamEngine _sam = new();

    private readonly MimeNo.Engine.SandP.SandPEngine _sandP = new();

    /// <summary>
    /// AsyncLocal gives each asynchronous call flow its own value even though the field is static;
    /// null means no override is in effect for that flow.
    /// </summary>
    private static readonly AsyncLocal<int?> SstSimulationOverride = new();

    private static readonly char[] SplitCharacters = [',', ';', '|'];

    public List<CurrencyHedgeProfileRow> CurrencyHedgeProfile(RunModel run, CalculationPackage package)
    {
        // An asset with look-through exposures contributes only its look-through currency values,
        // not its own currency and value. Currency keys are grouped case-insensitively, so "usd"
        // and "USD" are summed together.
        var assets = package.Assets.SelectMany(x => x.LookThroughExposures.Count > 0
            ? x.LookThroughExposures.Select(e => (Currency: e.Currency, Value: e.BaseValue))
            : [(x.Currency, x.BaseValue)])
        .GroupBy(x => x.Currency, StringComparer.OrdinalIgnoreCase)
        .ToDictionary(g => g.Key, g => g.Sum(x => x.Value), StringComparer.OrdinalIgnoreCase);
        // Other liabilities are converted into the reporting currency at the run's FX rate before
        // they are merged with the linked liability amounts; Item2 is the amount element of each
        // tuple.
        var liabilities = AlvirioLinkedLiabilities.LiabilityCurrencyAmounts(run, package, assets)
            .Concat(run.OtherLiabilities.Select(x => (x.Currency, x.Amount * FxConverter.Rate(run, x.Currency, run.ReportingCurrency))))
            .GroupBy(x => x.Currency, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.Sum(x => x.Item2), StringComparer.OrdinalIgnoreCase);
        // Leg exposures keep their sign, so a short leg reduces the hedge total for its currency.
        var hedges = package.Derivatives.SelectMany(x => x.CurrencyExposures)
            .GroupBy(x => x.Currency, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.Sum(x => x.BaseCurrencyExposure), StringComparer.OrdinalIgnoreCase);
        // SFT balances are kept apart from the linked recognised assets: positive balances
        // count as financing assets, negative balances as financing liabilities.
        var financingAssets = package.SecuritiesFinancingTransactions
            .Where(x => x.BaseValue > 0)
            .GroupBy(x => x.Currency, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.Sum(x => x.BaseValue), StringComparer.OrdinalIgnoreCase);
        // The sum is negated so that financing liabilities are reported as positive amounts. Zero
        // balances match neither filter and are left out of both dictionaries.
        var financingLiabilities = package.SecuritiesFinancingTransactions
            .Where(x => x.BaseValue < 0)
            .GroupBy(x => x.Currency, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => -g.Sum(x => x.BaseValue), StringComparer.OrdinalIgnoreCase);
        // Only physical assets go into the weight denominator; financing balances are excluded.
        var totalPhysicalAssets = assets.Values.Sum();
        // A currency appears if it is present in any of the five dictionaries, and it reads zero
        // wherever it is missing. Sorting on 0/1 puts the reporting currency last and the others
        // in alphabetical order, so reporting EUR with USD and GBP gives GBP, USD, EUR. The weight
        // is zero when total physical assets are effectively zero, which avoids a division by
        // zero.
        return assets.Keys.Concat(liabilities.Keys).Concat(hedges.Keys)
            .Concat(financingAssets.Keys).Concat(financingLiabilities.Keys)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(x => x.Equals(run.ReportingCurrency, StringComparison.OrdinalIgnoreCase) ? 1 : 0)
            .ThenBy(x => x)
            .Select(c => new CurrencyHedgeProfileRow
            {
                Currency = c,
                PhysicalAssets = assets.GetValueOrDefault(c),
                FinancingAssets = financingAssets.GetValueOrDefault(c),
                PhysicalLiabilities = liabilities.GetValueOrDefault(c),
                FinancingLiabilities = financingLiabilities.GetValueOrDefault(c),
                DerivativeHedgeExposure = hedges.GetValueOrDefault(c),
                PhysicalAssetWeight = Math.Abs(totalPhysicalAssets) < 1e-12 ? 0 : assets.GetValueOrDefault(c) / totalPhysicalAssets,
                IsBaseCurrency = c.Equals(run.ReportingCurrency, StringComparison.OrdinalIgnoreCase)
            })
            .ToList();
    }

    /// <summary>
    /// The stress defaults to 0.25 unless a FxStress scalar exists for the regime. Each
    /// non-reporting currency yields one row whose capital is the absolute residual times the
    /// stress; a residual of -400 gives 400 × 0.25 = 100.
    /// </summary>
    private ScrInvestigation FxInvestigation(RunModel run, CalculationPackage package, double amount)
    {
        var stress = Scalar(run, "FxStress", 0.25);
        var rows = CurrencyHedgeProfile(run, package)
            .Where(x => !x.Currency.Equals(run.ReportingCurrency, StringComparison.OrdinalIgnoreCase))
            .Select(x => new ScrDetailRow
            {
                Item = x.Currency,
                Category = $"Net {x.Currency} position",
                Exposure = Math.Abs(x.ResidualExposure),
                Base = x.ResidualExposure,
                Stress = stress,
                Capital = Math.Abs(x.ResidualExposure) * stress,
                Note = $"Physical assets {x.PhysicalAssets:N2}; financing assets {x.FinancingAssets:N2}; liabilities {x.PhysicalLiabilities:N2}; financing liabilities {x.FinancingLiabilities:N2}; derivative hedge {x.DerivativeHedgeExposure:N2}; hedge ratio {x.HedgeRatioDisplay}"
            })
            .ToList();
        // The headline Amount is the value passed in by the caller; the row capitals are not
        // summed here.
        return new ScrInvestigation
        {
            Key = "FX",
            Title = "Currency / FX SCR",
            Amount = amount,
            Formula = "sum(abs(physical assets + financing assets − liabilities − financing liabilities + derivative leg exposure) by non-base currency × FX stress)",
            Note = $"SFT financing balances are included separately from linked recognised assets. Derivative FX exposure is measured from signed leg PVs, not derivative MtM. All exposures are in {run.ReportingCurrency}.",
            Rows = rows
        };
    }

    public SolvencyCalculationEngine()
    {
    }

    /// <summary>
    /// The last input whose key matches case-insensitively wins. With no input, the amount is
    /// returned unchanged, and a negative value is not floored. With calibration, 80 with factor
    /// 1.1 gives 88, floored at zero. An external figure of 120 is returned flat, except in PIM
    /// proxy mode with base 100 and current 110: the scale is 1.2, giving 132.
    /// </summary>
    private static double EffectiveCapital(RunModel run, string key, double standardOrAggregatedAmount, double? baseCalculatedAmount = null)
    {
        var input = run.CapitalModelInputs.LastOrDefault(x => x.Key.Equals(key, StringComparison.OrdinalIgnoreCase));
        if (input is null)
        {
            return standardOrAggregatedAmount;
        }
        if (input.UsesExternalCapital)
        {
            if (!input.ExternalCapital.HasValue)
            {
                return Math.Max(0, standardOrAggregatedAmount);
            }

            var requiredCapital = Math.Max(0, input.ExternalCapital.Value);
            // A null base or one at or below 1e-12 falls through to the flat external amount,
            // which avoids dividing by zero.
            if (run.CapitalModelMode == CapitalModelMode.PimProxy && baseCalculatedAmount is > 1e-12)
            {
                // Preserve scenario sensitivities when the PIM is used as a proxy: the
                // user capital entry scales the calculated amount instead of replacing
                // every exposure capital with the same flat amount.
                var currentScale = requiredCapital / baseCalculatedAmount.Value;
                return Math.Max(0, standardOrAggregatedAmount * currentScale);
            }

            return requiredCapital;
        }
        return Math.Max(0, standardOrAggregatedAmount * input.CalibrationFactor);
    }

    /// <summary>
    /// Follows the same rules as EffectiveCapital, except that the no-input case is also floored at
    /// zero.
    /// </summary>
    private static double EffectiveAdjustment(RunModel run, string key, double calculatedAmount, double? baseCalculatedAmount = null)
    {
        var input = run.CapitalModelInputs.LastOrDefault(x => x.Key.Equals(key, StringComparison.OrdinalIgnoreCase));
        if (input is null)
        {
            return Math.Max(0, calculatedAmount);
        }
        if (input.UsesExternalCapital)
        {
            if (!input.ExternalCapital.HasValue)
            {
                return Math.Max(0, calculatedAmount);
            }

            var requiredAmount = Math.Max(0, input.ExternalCapital.Value);
            if (run.CapitalModelMode == CapitalModelMode.PimProxy && baseCalculatedAmount is > 1e-12)
            {
                return Math.Max(0, calculatedAmount * (requiredAmount / baseCalculatedAmount.Value));
            }

            return requiredAmount;
        }
        return Math.Max(0, calculatedAmount * input.CalibrationFactor);
    }

    /// <summary>
    /// Solvency II counts as enabled when RegulatoryCalculations is null; every other regime switch
    /// below counts as disabled in that case.
    /// </summary>
    public static bool IsSolvencyIiEnabled(RunModel run) => run.RegulatoryCalculations?.SolvencyII ?? true;
    public static bool IsInsuranceCapitalStandardEnabled(RunModel run) => run.RegulatoryCalculations?.InsuranceCapitalStandard ?? false;
    public static bool IsJapanEsrEnabled(RunModel run) => run.RegulatoryCalculations?.JapanEsr ?? false;
    public static bool IsKoreaKicsEnabled(RunModel run) => run.RegulatoryCalculations?.KoreaKics ?? false;
    public static bool IsTaiwanIcsEnabled(RunModel run) => run.RegulatoryCalculations?.TaiwanIcs ?? false;
    public static bool IsBermudaBscrEnabled(RunModel run) => run.RegulatoryCalculations?.BermudaSolvencyCapitalRequirement ?? false;
    public static bool IsNaicRbcEnabled(RunModel run) => run.RegulatoryCalculations?.NaicRiskBasedCapital ?? false;

    public static bool IsLicatEnabled(RunModel run) => run.RegulatoryCalculations?.CanadaLicat ?? false;

    public static bool IsMctEnabled(RunModel run) => run.RegulatoryCalculations?.CanadaMct ?? false;

    public static bool IsCrossEnabled(RunModel run) => run.RegulatoryCalculations?.ChinaCross ?? false;

    public static bool IsLagicEnabled(RunModel run) => run.RegulatoryCalculations?.AustraliaLagic ?? false;

    public static bool IsHkRbcEnabled(RunModel run) => run.RegulatoryCalculations?.HongKongRbc ?? false;

    public static bool IsSgRbcEnabled(RunModel run) => run.RegulatoryCalculations?.SingaporeRbc ?? false;

    public static bool IsSstEnabled(RunModel run) => run.RegulatoryCalculations?.SwissSst ?? false;
    public static bool IsSamEnabled(RunModel run) => run.RegulatoryCalculations?.SouthAfricaSam ?? false;
    public static bool IsSandPEnabled(RunModel run) => run.RegulatoryCalculations?.SandPCapital ?? false;

    /// <summary>
    /// A parameter must belong to the run's own regime and match the name case-insensitively.
    /// Unlike the capital model inputs, the first match wins here. The fallback is returned when
    /// nothing matches.
    /// </summary>
    public static double Scalar(RunModel run, string name, double fallback)
    {
        return run.ScalarParameters.FirstOrDefault(p => p.Regime == run.Regime && p.Name.Equals(name, StringComparison.OrdinalIgnoreCase))?.Value ?? fallback;
    }

    /// <summary>
    /// A positive market value is used as it stands. Otherwise the value is the notional times the
    /// dirty price per 100, so 1,000,000 at 98.5 gives 985,000.
    /// </summary>
    internal static double EffectiveMarketValue(AssetInput asset)
        => asset.MarketValue > 0 ? asset.MarketValue : asset.Notional * asset.DirtyPricePer100 / 100;

    /// <summary>
    /// Only positive, finite amounts at finite times count. Flows of 100 at 1 year and 300 at 3
    /// years give (100 + 900) / 400 = 2.5. With no such flows, the result is 0.
    /// </summary>
    internal static double EffectiveMaturityOf(IEnumerable<Cashflow> cashflows)
    {
        var weighted = 0.0;
        var absolute = 0.0;
        foreach (var cash in cashflows)
        {
            if (cash.Amount > 0 && double.IsFinite(cash.Amount) && double.IsFinite(cash.TimeYears))
            {
                weighted += cash.TimeYears * cash.Amount;
                absolute += cash.Amount;
            }
        }
        return absolute > 1e-12 ? weighted / absolute : 0.0;
    }

    /// <summary>
    /// Checks run in a fixed order: non-fixed-income assets use their maturity; then an entered
    /// duration; then, for a floating payer with an override, the cash-flow modified duration;
    /// otherwise the asset's ModifiedDuration, or cashflowDuration when that is null, both under
    /// the same source label.
    /// </summary>
    private static (double Duration, string Source) SpreadDurationOf(RunModel run, AssetInput asset, double cashflowDuration, double cashflowModifiedDuration)
    {
        if (!IsFixedIncomeModelAsset(asset))
        {
            return (asset.MaturityYears, "Maturity in place of the duration");
        }

        // An entered duration wins outright.
        if (FixedIncomeDurations.Entered(run, asset) is { } sourced)
        {
            return sourced;
        }

        if (asset.ModifiedDurationOverride.HasValue && FixedIncomeDurations.PaysFloatingCoupons(run, asset))
        {
            return (cashflowModifiedDuration, "Duration of the cash flows to maturity (floating rate: the modified duration override is its rate duration)");
        }
        return (asset.ModifiedDuration.GetValueOrDefault(cashflowDuration), "Modified duration of the cash flows");
    }

    /// <summary>
    /// Catastrophe-linked fixed income counts here even when its asset class is not fixed income.
    /// </summary>
    public static bool IsFixedIncomeModelAsset(AssetInput asset)
        => InputCatalog.IsFixedIncomeAsset(asset.AssetClass) || AlternativeInvestmentEngine.IsCatastropheLinkedFixedIncome(asset);

    private static bool Contains(string source, string text) => source.Contains(text, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Holds mutable per-liability running totals. Input and Currency must be supplied at creation;
    /// the base, up and down BEL figures in local currency, the duration numerator, the cash-flow
    /// count and the up/down row flags can change afterwards.
    /// </summary>
    private sealed class ProjectedLiabilityAccumulator
    {
        public required LiabilityInput Input { get; init; }
        public required string Currency { get; init; }
        public CurveType CurveType { get; init; }
        public double FxRate { get; init; }

        public double BaseBelLocal { get; set; }
        public double UpBelLocal { get; set; }
        public double DownBelLocal { get; set; }
        public double DurationNumerator { get; set; }
        public int CashflowCount { get; set; }
        public double UpRowsBelLocal { get; set; }
        public double DownRowsBelLocal { get; set; }
        public bool HasUpRows { get; set; }
        public bool HasDownRows { get; set; }
    }

    /// <summary>
    /// As a record struct it compares equal on all four fields, so it can serve as a dictionary
    /// key. TimeYears is compared exactly, so 1.0 and 1.0000001 are different keys.
    /// </summary>
    private readonly record struct LiabilityDiscountKey(string Currency, CurveType CurveType, CurveScenario Scenario, double TimeYears);

    /// <summary>
    /// Stays null until a caller assigns an overlay result.
    /// </summary>
    public FxOverlayEvaluationResult? FxOverlay { get; set; }
}
