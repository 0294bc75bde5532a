/*
 * Values liabilities and builds per-item capital breakdown rows. Base-scenario liability cashflows
 * are grouped by owner id and sorted by time. CalculateProjectedLiability discounts them through a
 * caller-supplied discount-factor cache, and it hands the liability to CalculateLiability whenever
 * a matching adjustment, TVOG add-on, scenario units change or non-explicit cashflow source
 * applies. The asset, liability, derivative and securities-financing breakdown methods return
 * keyed rows, or an empty list when Solvency II is off. StandaloneMarketScr reads those rows back
 * by key and aggregates them through the market correlation matrix.
 */
using MimeNo.Models;

namespace MimeNo.Engine;

public sealed partial class SolvencyCalculationEngine
{
    /// <summary>
    /// Indexes base-scenario liability cashflows by owner id and rewrites each one as a (resolved
    /// years, amount) pair. A record is kept only if its owner type is Liability, its scenario is
    /// Base, its owner id is not blank and its resolved time is not negative. Progress is reported
    /// as (scanned, total) across every record, including the ones skipped.
    /// </summary>
    private static Dictionary<string, List<Cashflow>> BuildProjectedLiabilityCashflowIndex(
        RunModel run,
        Action<int, int>? scanProgress = null)
    {
        // Owner ids are compared case-insensitively, so records for "L1" and "l1" end up in one
        // list.
        var index = new Dictionary<string, List<Cashflow>>(StringComparer.OrdinalIgnoreCase);
        int total = run.Cashflows.Count;
        int scanned = 0;
        // Reports 0 of total before the loop, so an empty run still reports exactly once, as (0,
        // 0).
        ReportAssetProgress(scanProgress, 0, total);

        foreach (var cashflow in run.Cashflows)
        {
            scanned++;
            if (cashflow.OwnerType.Equals("Liability", StringComparison.OrdinalIgnoreCase)
                && cashflow.Scenario.Equals("Base", StringComparison.OrdinalIgnoreCase)
                && !string.IsNullOrWhiteSpace(cashflow.OwnerId))
            {
                var time = ResolveTimeYears(run.ValuationDate, cashflow);
                // A negative resolved time is dropped, while a time of exactly zero is kept.
                if (time >= 0.0)
                {
                    if (!index.TryGetValue(cashflow.OwnerId, out var list))
                    {
                        list = new List<Cashflow>();
                        index[cashflow.OwnerId] = list;
                    }
                    // Stores a new Cashflow built from the resolved time, not the time on the
                    // source record.
                    list.Add(new Cashflow(time, cashflow.Amount));
                }
            }

            // Progress advances for every record, including filtered ones, so the final call is
            // always (total, total).
            ReportAssetProgress(scanProgress, scanned, total);
        }

        foreach (var list in index.Values)
        {
            // Orders each owner's list by ascending time. List.Sort is unstable, so cashflows with
            // equal times can come out in any relative order.
            list.Sort(static (left, right) => left.TimeYears.CompareTo(right.TimeYears));
        }

        return index;
    }

    /// <summary>
    /// Discounts pre-resolved cashflows for liabilities the simple path can handle. Discount
    /// factors are memoised in discountFactors, so a dictionary shared across liabilities computes
    /// each (currency, curve, scenario, time) factor only once.
    /// </summary>
    private static LiabilityResult CalculateProjectedLiability(RunModel run, LiabilityInput liability, CurveSet curves, IReadOnlyList<Cashflow> cashflows, Dictionary<LiabilityDiscountKey, double> discountFactors, Action<int, int>? cashflowProgress = null)
    {
        // Matching adjustment, TVOG add-on, scenario units change and non-explicit sources are
        // handled only by CalculateLiability. If any of them applies, this method defers to it.
        if (!UsesExplicitCashflows(liability.ValuationCashflowSource)
            || SolvencyIiCapitalRules.MatchingAdjustmentRate(run, liability) != 0.0
            || LiabilityCashflowBasis.TvogAddOn(liability) != 0.0
            || LiabilityCashflowBasis.ScenarioUnitsChange(liability) != 0.0)
        {
            // The fallback resolves its own cashflows per scenario, so the cashflows list passed
            // in and the cache are not used on this branch.
            return CalculateLiability(run, liability, curves);
        }

        bool solvencyIiEnabled = IsSolvencyIiEnabled(run);
        // A non-null liability-level UseVa overrides the run setting, and VA applies only when
        // Solvency II is enabled. The matching adjustment does not need checking here because the
        // guard above ensured it is zero.
        bool useVa = solvencyIiEnabled && (liability.UseVa ?? run.UseVa);
        var curveType = useVa ? CurveType.RFRVA : CurveType.RFR;
        // The currency is trimmed and upper-cased so that the cache key and the curve lookup
        // agree. A null currency becomes the empty string.
        string currency = (liability.Currency ?? string.Empty).Trim().ToUpperInvariant();
        double BasePv = 0.0;
        double UpPv = 0.0;
        double DownPv = 0.0;
        double weightedTime = 0.0;

        // Returns the cached factor when present; otherwise it reads the zero rate, converts it,
        // and stores the result. For example, two EUR liabilities that both have a 5.0-year base
        // cashflow read the curve only once.
        double Df(CurveScenario scenario, double timeYears)
        {
            var key = new LiabilityDiscountKey(currency, curveType, scenario, timeYears);
            if (discountFactors.TryGetValue(key, out var cached))
            {
                return cached;
            }

            double zero = curves.Rate(run.Regime, currency, curveType, scenario, timeYears);
            double factor = DiscountFactor(zero, timeYears);
            discountFactors[key] = factor;
            return factor;
        }

        int n = cashflows.Count;
        ReportAssetProgress(cashflowProgress, 0, n);
        for (int i = 0; i < n; i++)
        {
            var cashflow = cashflows[i];
            double baseFactor = Df(CurveScenario.Base, cashflow.TimeYears);
            double amount = cashflow.Amount;
            double basePv = amount * baseFactor;
            BasePv += basePv;
            // Accumulates time × discounted amount; dividing by BasePv later gives the PV-weighted
            // duration. For example, 100 at 1y with factor 0.98 and 100 at 2y with factor 0.95
            // give BasePv 193, weighted 288, and a duration of about 1.492.
            weightedTime += cashflow.TimeYears * amount * baseFactor;
            // Both stresses discount the same base cashflows on shifted curves. Unlike
            // CalculateLiability, no scenario-specific cashflows are used here.
            if (solvencyIiEnabled)
            {
                UpPv += amount * Df(CurveScenario.Up, cashflow.TimeYears);
                DownPv += amount * Df(CurveScenario.Down, cashflow.TimeYears);
            }
            ReportAssetProgress(cashflowProgress, i + 1, n);
        }

        // Without Solvency II the stressed values equal the base value, so both losses below come
        // out as zero.
        if (!solvencyIiEnabled)
        {
            UpPv = BasePv;
            DownPv = BasePv;
        }

        // The FX rate uses the raw liability currency, not the normalised one used for
        // discounting.
        double fx = FxConverter.Rate(run, liability.Currency ?? string.Empty, run.ReportingCurrency);
        double baseBel = BasePv * fx;
        double upBel = UpPv * fx;
        double downBel = DownPv * fx;
        // For a liability, a loss is a rise in BEL, floored at zero. For example, base 1000, up
        // 950 and down 1060 give upScr 0 and downScr 60, so InterestScr is 60 and the binding
        // direction is Down.
        double upScr = Math.Max(0.0, upBel - baseBel);
        double downScr = Math.Max(0.0, downBel - baseBel);
        // On a tie the binding direction is Up. Duration is reported as 0 when |BasePv| ≤ 1e-18,
        // which avoids dividing by a near-zero PV.
        return new LiabilityResult
        {
            Id = liability.Id,
            Name = liability.Name,
            LiabilityClass = liability.LiabilityClass,
            Currency = liability.Currency ?? string.Empty,
            BaseCurrency = run.ReportingCurrency,
            FxRateToBase = fx,
            LocalBaseBel = BasePv,
            BaseBel = baseBel,
            LocalInterestUpBel = UpPv,
            LocalInterestDownBel = DownPv,
            InterestUpBel = upBel,
            InterestDownBel = downBel,
            InterestScr = solvencyIiEnabled ? Math.Max(upScr, downScr) : 0.0,
            BindingDirection = solvencyIiEnabled ? (upScr >= downScr ? "Up" : "Down") : "N/A",
            PvWeightedDuration = Math.Abs(BasePv) <= 1e-18 ? 0.0 : weightedTime / BasePv
        };
    }
    /// <summary>
    /// Always takes the full scenario-cashflow path, even for liabilities that qualify for the
    /// projected fast path.
    /// </summary>
    internal static LiabilityResult CalculateLiabilityForRegulatoryRevaluation(RunModel run, LiabilityInput liability, CurveSet curves)
        => CalculateLiability(run, liability, curves);

    /// <summary>
    /// Values a liability from cashflows resolved separately for the Base, InterestUp and
    /// InterestDown scenarios. It applies the matching adjustment, VA, TVOG add-on and scenario
    /// units change, then converts the results to the reporting currency.
    /// </summary>
    private static LiabilityResult CalculateLiability(RunModel run, LiabilityInput liability, CurveSet curves)
    {
        bool solvencyIiEnabled = IsSolvencyIiEnabled(run);
        double matchingAdjustment = SolvencyIiCapitalRules.MatchingAdjustmentRate(run, liability);
        // VA is switched off whenever a nonzero matching adjustment applies, so the two are never
        // combined here.
        bool useVa = matchingAdjustment == 0.0 && solvencyIiEnabled && (liability.UseVa ?? run.UseVa);
        bool explicitBasis = UsesExplicitCashflows(liability.ValuationCashflowSource);
        var baseCashflows = ResolveLiabilityCashflows(run, liability, "Base");
        // Stressed cashflow sets are resolved only when Solvency II is on; otherwise the base set
        // is reused and both stressed PVs equal the base PV.
        var upCashflows = solvencyIiEnabled ? ResolveLiabilityCashflows(run, liability, "InterestUp") : baseCashflows;
        var downCashflows = solvencyIiEnabled ? ResolveLiabilityCashflows(run, liability, "InterestDown") : baseCashflows;
        double rawScale = 1.0;
        double basePv = PresentValue.LiabilityPv(baseCashflows, curves, run.Regime, liability.Currency, useVa, CurveScenario.Base, matchingAdjustment) * rawScale;
        double upPv = solvencyIiEnabled ? PresentValue.LiabilityPv(upCashflows, curves, run.Regime, liability.Currency, useVa, CurveScenario.Up, matchingAdjustment) * rawScale : basePv;
        double downPv = solvencyIiEnabled ? PresentValue.LiabilityPv(downCashflows, curves, run.Regime, liability.Currency, useVa, CurveScenario.Down, matchingAdjustment) * rawScale : basePv;
        var basisDescription = LiabilityCashflowBasis.Describe(run, liability, explicitBasis);
        double tvogAddOn = LiabilityCashflowBasis.TvogAddOn(liability);
        // The TVOG add-on and the scenario units change are flat local amounts added equally to
        // base, up and down. They therefore cancel out of the up − base and down − base
        // differences and leave the interest SCR unchanged.
        double baseBel = basePv + tvogAddOn;
        upPv += tvogAddOn;
        downPv += tvogAddOn;
        double scenarioUnitsChange = LiabilityCashflowBasis.ScenarioUnitsChange(liability);
        baseBel += scenarioUnitsChange;
        upPv += scenarioUnitsChange;
        downPv += scenarioUnitsChange;
        // A single FX rate converts all three values, so loss differences scale linearly with it.
        double fx = FxConverter.Rate(run, liability.Currency, run.ReportingCurrency);
        double baseBelBase = baseBel * fx;
        double upBelBase = upPv * fx;
        double downBelBase = downPv * fx;
        // As on the fast path, a loss is an increase in BEL over base, floored at zero.
        double upLoss = Math.Max(0.0, upBelBase - baseBelBase);
        double downLoss = Math.Max(0.0, downBelBase - baseBelBase);
        var curveType = useVa ? CurveType.RFRVA : CurveType.RFR;
        // Rebuilds base discounting directly: zero rate plus matching adjustment, on the VA or RFR
        // curve. Duration is later divided by baseBel, which includes the add-ons. For example,
        // weighted 288 over a PV of 193 plus a TVOG of 7 gives 1.44, not 1.492.
        double weightedTime = baseCashflows.Sum(cf => cf.TimeYears * cf.Amount * rawScale * DiscountFactor(
            curves.Rate(run.Regime, liability.Currency, curveType, CurveScenario.Base, cf.TimeYears) + matchingAdjustment, cf.TimeYears));
        return new LiabilityResult
        {
            Id = liability.Id,
            Name = liability.Name,
            LiabilityClass = liability.LiabilityClass,
            Currency = liability.Currency,
            BaseCurrency = run.ReportingCurrency,
            FxRateToBase = fx,
            LocalBaseBel = baseBel,
            BaseBel = baseBelBase,
            LocalInterestUpBel = upPv,
            LocalInterestDownBel = downPv,
            InterestUpBel = upBelBase,
            InterestDownBel = downBelBase,
            InterestScr = solvencyIiEnabled ? Math.Max(upLoss, downLoss) : 0.0,
            BindingDirection = solvencyIiEnabled ? (upLoss >= downLoss ? "Up" : "Down") : "N/A",
            PvWeightedDuration = baseBel == 0.0 ? 0.0 : weightedTime / baseBel,
            CashflowBasis = basisDescription.Basis,
            CashflowBasisNote = basisDescription.Note,
            TvogAddOn = tvogAddOn,
            ScenarioUnitsChange = scenarioUnitsChange,
            DynamicLapseUpMultiplier = basisDescription.UpMultiplier,
            DynamicLapseDownMultiplier = basisDescription.DownMultiplier
        };
    }

    /// <summary>
    /// Splits one asset's result into display rows for interest, spread, equity, property, FX,
    /// concentration and controls. Asset losses are falls in value, the opposite sign convention to
    /// liabilities.
    /// </summary>
    public List<ItemScrComponentRow> AssetScrBreakdown(RunModel run, AssetInput asset, AssetResult result)
    {
        if (!IsSolvencyIiEnabled(run))
        {
            return new List<ItemScrComponentRow>();
        }

        // Reads the FxStress run scalar, passing 0.25 as the default. The same call appears in
        // each breakdown method.
        double fxStress = Scalar(run, "FxStress", 0.25);
        // An asset loses when its stressed value falls below base, so loss is base − stressed,
        // floored at zero.
        double upLoss = Math.Max(0.0, result.BaseValue - result.InterestUpValue);
        double downLoss = Math.Max(0.0, result.BaseValue - result.InterestDownValue);
        var rows = new List<ItemScrComponentRow>();

        // The look-through layout applies only to funds with at least one exposure. A fund with an
        // empty look-through list falls into the direct branch.
        if (asset.IsFund && result.LookThroughExposures.Count > 0)
        {
            // Foreign exposures are netted within each currency, and the absolute per-currency
            // totals are then summed. For example, USD +100 and USD −30 give 70, GBP −50 gives 50,
            // so the total is 120 and the capital at 0.25 is 30.
            double fxExposure = result.LookThroughExposures
                .Where(x => !x.Currency.Equals(run.ReportingCurrency, StringComparison.OrdinalIgnoreCase))
                .GroupBy(x => x.Currency, StringComparer.OrdinalIgnoreCase)
                .Sum(g => Math.Abs(g.Sum(x => x.BaseValue)));
            // Fund spread stress is the implied ratio SpreadScr / BaseValue, set to zero when the
            // base value is zero. Property exposure sums only the look-through lines that carry a
            // positive property charge.
            rows.AddRange(new[]
            {
                new ItemScrComponentRow { Key = "Interest", Component = "Interest-rate SCR", BaseExposure = result.BaseValue, UpLoss = upLoss, DownLoss = downLoss, Capital = result.InterestScr, Note = "Article 84 look-through; binding direction: " + result.BindingDirection + "." },
                new ItemScrComponentRow { Key = "Spread", Component = "Spread SCR", BaseExposure = result.BaseValue, Stress = result.BaseValue == 0.0 ? 0.0 : result.SpreadScr / result.BaseValue, Capital = result.SpreadScr, Note = "Sum of underlying look-through spread charges; " + result.LookThroughMode + "." },
                new ItemScrComponentRow { Key = "Equity", Component = "Equity SCR — standard / Long-Term Equity / Type 2", BaseExposure = result.EquityType1Exposure + result.EquityType2Exposure, Capital = result.EquityScr, Note = $"Underlying equity charges after any explicit LTE assertion: Type 1 {result.EquityType1Scr:N2}; Type 2 {result.EquityType2Scr:N2}; LTE eligible exposure {result.LongTermEquityEligibleExposure:N2}, LTE charge {result.LongTermEquityScr:N2}; correlation {AlternativeInvestmentEngine.Type1Type2Correlation(run):P0}. {result.EquityRiskRule}" },
                new ItemScrComponentRow { Key = "Property", Component = "Property SCR", BaseExposure = result.LookThroughExposures.Where(x => x.PropertyScr > 0.0).Sum(x => x.BaseValue), Capital = result.PropertyScr, Note = "Underlying property exposures after look-through." },
                new ItemScrComponentRow { Key = "FX", Component = "FX SCR (gross standalone)", BaseExposure = fxExposure, Stress = fxStress, Capital = fxExposure * fxStress, Note = "Gross underlying non-" + run.ReportingCurrency + " exposure; portfolio FX SCR subsequently nets by currency." }
            });
        }
        else
        {
            // A curve set is built from run.Curves on every call; it is used only for the
            // structured FX exposure.
            var localCurves = new CurveSet(run.Curves);
            // Embedded FX exposure counts only for structured optional fixed income whose
            // underlying risk type is FX.
            double structuredFxExposure = asset.IsStructuredOptionalFixedIncome
                && asset.StructuredUnderlyingRiskType.Equals("FX", StringComparison.OrdinalIgnoreCase)
                ? StructuredUnderlyingExposureBase(run, asset, localCurves, "FX")
                : 0.0;
            // Direct FX exposure is |BaseValue| when the asset currency differs from the reporting
            // currency, plus any structured FX exposure. For example, a USD asset of 200 under EUR
            // reporting with structured exposure of 50 gives 250, and a capital of 62.5 at 0.25.
            double directFxExposure =
                (asset.Currency.Equals(run.ReportingCurrency, StringComparison.OrdinalIgnoreCase) ? 0.0 : Math.Abs(result.BaseValue)) +
                structuredFxExposure;
            // The FX stress is shown only when the exposure is positive, and the note switches
            // wording when structured FX exposure is present.
            rows.AddRange(new[]
            {
                new ItemScrComponentRow { Key = "Interest", Component = "Interest-rate SCR", BaseExposure = result.BaseValue, UpLoss = upLoss, DownLoss = downLoss, Capital = result.InterestScr, Note = "Binding direction: " + result.BindingDirection + "." },
                new ItemScrComponentRow { Key = "Spread", Component = "Spread SCR", BaseExposure = result.BaseValue, Stress = result.SpreadStress, Capital = result.SpreadScr, Note = result.SpreadRule + $"; regulatory duration {result.SpreadRiskDuration:N3}y." },
                new ItemScrComponentRow { Key = "Equity", Component = "Equity SCR — standard / Long-Term Equity / Type 2", BaseExposure = result.EquityType1Exposure + result.EquityType2Exposure, Capital = result.EquityScr, Note = $"Type 1 charge {result.EquityType1Scr:N2}; Type 2 charge {result.EquityType2Scr:N2}; LTE eligible exposure {result.LongTermEquityEligibleExposure:N2}, LTE charge {result.LongTermEquityScr:N2}; correlation {AlternativeInvestmentEngine.Type1Type2Correlation(run):P0}. {result.EquityRiskRule}" },
                new ItemScrComponentRow { Key = "Property", Component = "Property SCR", BaseExposure = result.PropertyScr, Capital = result.PropertyScr, Note = "Direct property or embedded real-estate exposure." },
                new ItemScrComponentRow { Key = "FX", Component = "FX SCR (gross standalone)", BaseExposure = directFxExposure, Stress = directFxExposure > 0.0 ? fxStress : 0.0, Capital = directFxExposure * fxStress, Note = structuredFxExposure > 0.0 ? "Instrument FX plus manual embedded FX delta-equivalent exposure; before portfolio netting. Base currency: " + run.ReportingCurrency + "." : "Gross item charge before portfolio currency netting/hedging. Base currency: " + run.ReportingCurrency + "." }
            });
        }

        // A concentration row is added for every asset, with a negative base value shown as zero
        // exposure.
        rows.Add(new ItemScrComponentRow
        {
            Key = "Concentration",
            Component = "Market concentration SCR — allocated single-name contribution",
            BaseExposure = Math.Max(0.0, result.BaseValue),
            Capital = result.ConcentrationScr,
            Note = $"Issuer {asset.Issuer}; issuer group {asset.IssuerGroup}; CIC {asset.EffectiveCicCode}. Group-level charges are aggregated by square root of sum of squares and allocated to contributing assets pro rata for investigation."
        });
        // Added only when there is eligible long-term equity exposure. Its status marks it as a
        // control, so StandaloneMarketScr ignores it; its charge already sits inside Equity SCR.
        if (result.LongTermEquityEligibleExposure > 0.0)
        {
            rows.Add(new ItemScrComponentRow
            {
                Key = "LongTermEquity",
                Component = "Long-Term Equity eligibility decomposition",
                RegulatoryStatus = "Control / decomposition",
                BaseExposure = result.LongTermEquityEligibleExposure,
                Stress = Scalar(run, "LongTermEquityStress", 0.22),
                Capital = result.LongTermEquityScr,
                Note = $"Explicit user assertion: {asset.UseLongTermEquityTreatment}; portfolio {asset.LongTermEquityPortfolioId}; fraction {asset.LongTermEquityEligibleFraction:P1}; evidence {asset.LongTermEquityEvidence}. The included charge is already contained within Equity SCR and is not added separately."
            });
        }
        // The coverage row always carries zero capital and only surfaces the coverage status and
        // note.
        rows.Add(new ItemScrComponentRow
        {
            Key = "Coverage",
            Component = "SCR coverage control",
            RegulatoryStatus = "Control / coverage",
            BaseExposure = result.BaseValue,
            Capital = 0.0,
            Note = result.ScrCoverageStatus + ". " + result.ScrCoverageNote
        });
        // Catastrophe rows report an implied stress of loss / |BaseValue|, guarded to zero when
        // |BaseValue| ≤ 1e-12.
        if (result.CatastropheStressLoss > 0.0)
        {
            rows.Add(new ItemScrComponentRow
            {
                Key = "Catastrophe",
                Component = "ILS look-through — " + result.CatastropheModule,
                RegulatoryStatus = "Underwriting module",
                BaseExposure = Math.Abs(result.BaseValue),
                Stress = Math.Abs(result.BaseValue) <= 1e-12 ? 0.0 : result.CatastropheStressLoss / Math.Abs(result.BaseValue),
                Capital = result.CatastropheStressLoss,
                Note = "Catastrophe-contingent bonds retain market/spread risk and also feed the relevant underwriting catastrophe scenario as though the exposure were held directly. This row is excluded from standalone market SCR to avoid mixing modules."
            });
        }

        return rows;
    }

    /// <summary>
    /// Builds the interest and FX rows for one liability from its computed result. As in the
    /// valuation methods, a loss is an increase in BEL.
    /// </summary>
    public List<ItemScrComponentRow> LiabilityScrBreakdown(RunModel run, LiabilityInput liability, LiabilityResult result)
    {
        if (!IsSolvencyIiEnabled(run))
        {
            return new List<ItemScrComponentRow>();
        }

        double fxStress = Scalar(run, "FxStress", 0.25);
        double upLoss = Math.Max(0.0, result.InterestUpBel - result.BaseBel);
        double downLoss = Math.Max(0.0, result.InterestDownBel - result.BaseBel);
        // FX capital uses |BaseBel|, while the FX row's exposure shows the signed BaseBel. Both
        // are zero for reporting-currency liabilities.
        double fxCapital = liability.Currency.Equals(run.ReportingCurrency, StringComparison.OrdinalIgnoreCase)
            ? 0.0
            : Math.Abs(result.BaseBel) * fxStress;
        return new List<ItemScrComponentRow>
        {
            new()
            {
                Key = "Interest",
                Component = "Interest-rate SCR",
                BaseExposure = result.BaseBel,
                UpLoss = upLoss,
                DownLoss = downLoss,
                Capital = result.InterestScr,
                Note = "Liability loss is an increase in BEL; binding direction: " + result.BindingDirection + "."
            },
            new()
            {
                Key = "FX",
                Component = "FX SCR (gross standalone)",
                BaseExposure = liability.Currency.Equals(run.ReportingCurrency, StringComparison.OrdinalIgnoreCase) ? 0.0 : result.BaseBel,
                Stress = liability.Currency.Equals(run.ReportingCurrency, StringComparison.OrdinalIgnoreCase) ? 0.0 : fxStress,
                Capital = fxCapital,
                Note = "Gross item charge before portfolio currency netting/hedging. Base currency: " + run.ReportingCurrency + "."
            }
        };
    }

    /// <summary>Decomposes a derivative or credit-derivative contract.</summary>
    public List<ItemScrComponentRow> DerivativeScrBreakdown(RunModel run, DerivativeInput derivative, DerivativeResult result)
    {
        // As with the other breakdowns, an empty list is returned when Solvency II is disabled.
        if (!IsSolvencyIiEnabled(run))
        {
            return new List<ItemScrComponentRow>();
        }

        double fxStress = Scalar(run, "FxStress", 0.25);
        double upLoss = Math.Max(0.0, result.BaseValue - result.InterestUpValue);
        double downLoss = Math.Max(0.0, result.BaseValue - result.InterestDownValue);
        // Netting works as for funds: exposures are summed per currency first, and only then made
        // absolute and added across currencies.
        double fxExposure = result.CurrencyExposures
            .Where(x => !x.Currency.Equals(run.ReportingCurrency, StringComparison.OrdinalIgnoreCase))
            .GroupBy(x => x.Currency, StringComparer.OrdinalIgnoreCase)
            .Sum(g => Math.Abs(g.Sum(x => x.BaseCurrencyExposure)));
        var rows = new List<ItemScrComponentRow>
        {
            new()
            {
                Key = "Interest",
                Component = "Interest-rate SCR",
                BaseExposure = result.BaseValue,
                UpLoss = upLoss,
                DownLoss = downLoss,
                Capital = result.InterestScr,
                Note = "Binding direction: " + result.BindingDirection + "."
            },
            new()
            {
                Key = "FX",
                Component = "FX SCR (gross standalone)",
                BaseExposure = fxExposure,
                Stress = fxStress,
                Capital = fxExposure * fxStress,
                Note = "Gross non-" + run.ReportingCurrency + " derivative leg exposure before portfolio currency netting."
            }
        };

        // The credit-derivative spread row uses the "Regulatory SCR" status, so
        // StandaloneMarketScr includes it.
        if (derivative.IsCreditDerivative)
        {
            rows.Add(new ItemScrComponentRow
            {
                Key = "Spread",
                Component = "Credit-derivative spread SCR (Art. 179)",
                RegulatoryStatus = "Regulatory SCR",
                BaseExposure = result.BaseValue,
                UpLoss = result.CreditSpreadWideningLoss,
                DownLoss = result.CreditSpreadTighteningLoss,
                Capital = result.CreditDerivativeSpreadScr,
                Note = result.CreditSpreadRule + " The model's LAC TP input is portfolio-level rather than scenario-specific, so Article 179(4)/206(2) cannot change the gross higher-of scenario in this implementation."
            });
        }

        // Broader-derivative rows are added only for stress losses whose magnitude exceeds 1e-10.
        // Capital is floored at zero, while the signed loss is kept in the note for portfolio
        // aggregation.
        if (derivative.IsBroaderDerivative)
        {
            if (Math.Abs(result.EquityStressLoss) > 1e-10)
            {
                rows.Add(new ItemScrComponentRow
                {
                    Key = "Equity",
                    Component = result.EquityStressIsType2 ? "Equity type 2 stress — contract revaluation" : "Equity stress — contract revaluation",
                    BaseExposure = result.UnderlyingDeltaExposureBase,
                    Stress = result.EquityStressIsType2 ? AlvirioEquityRisk.Type2Stress(run) : AlvirioEquityRisk.Type1Stress(run),
                    Capital = Math.Max(0.0, result.EquityStressLoss),
                    Note = $"Signed scenario loss {result.EquityStressLoss:N2}; a negative loss is a hedge gain used only in portfolio aggregation."
                });
            }

            if (Math.Abs(result.PropertyStressLoss) > 1e-10)
            {
                rows.Add(new ItemScrComponentRow
                {
                    Key = "Property",
                    Component = "Property stress — contract revaluation",
                    BaseExposure = result.UnderlyingDeltaExposureBase,
                    Stress = Scalar(run, "PropertyStress", 0.25),
                    Capital = Math.Max(0.0, result.PropertyStressLoss),
                    Note = $"Signed scenario loss {result.PropertyStressLoss:N2}; a negative loss is a hedge gain used only in portfolio aggregation."
                });
            }

            // This row also uses the Spread key. If a contract already has a credit-derivative
            // Spread row, StandaloneMarketScr reads only the first matching row.
            if (Math.Abs(result.UnderlyingSpreadWideningLoss) > 1e-10)
            {
                rows.Add(new ItemScrComponentRow
                {
                    Key = "Spread",
                    Component = "Underlying spread widening — contract revaluation",
                    BaseExposure = result.ContractUnitExposureBase,
                    Stress = derivative.BroaderTerms.UnderlyingSpreadStress,
                    Capital = Math.Max(0.0, result.UnderlyingSpreadWideningLoss),
                    Note = result.UnderlyingSpreadRule + $" Signed scenario loss {result.UnderlyingSpreadWideningLoss:N2}."
                });
            }
        }

        return rows;
    }

    /// <summary>
    /// Builds the interest, FX and counterparty rows for a securities financing transaction. The
    /// interest figures come straight from the result rather than being recomputed here.
    /// </summary>
    public List<ItemScrComponentRow> SecuritiesFinancingTransactionScrBreakdown(
        RunModel run,
        SecuritiesFinancingTransactionInput input,
        SecuritiesFinancingTransactionResult result)
    {
        if (!IsSolvencyIiEnabled(run))
        {
            return new List<ItemScrComponentRow>();
        }

        double fxStress = Scalar(run, "FxStress", 0.25);
        // Foreign exposure is |BaseValue| when the transaction currency differs from the reporting
        // currency, otherwise zero.
        double foreignExposure = input.Currency.Equals(run.ReportingCurrency, StringComparison.OrdinalIgnoreCase)
            ? 0.0
            : Math.Abs(result.BaseValue);
        return new List<ItemScrComponentRow>
        {
            new()
            {
                Key = "Interest",
                Component = "Interest-rate SCR",
                BaseExposure = result.BaseValue,
                UpLoss = result.InterestUpLoss,
                DownLoss = result.InterestDownLoss,
                Capital = result.InterestScr,
                Note = "Financing cashflows only; linked recognised securities retain their own asset interest/spread risk. Binding direction: " + result.BindingDirection + "."
            },
            new()
            {
                Key = "FX",
                Component = "FX SCR (gross standalone)",
                BaseExposure = foreignExposure,
                Stress = foreignExposure > 0.0 ? fxStress : 0.0,
                Capital = foreignExposure * fxStress,
                Note = "Signed SFT financing value in " + input.Currency + "; linked assets are handled separately before portfolio currency netting."
            },
            new()
            {
                Key = "Counterparty",
                Component = "Counterparty default (" + result.ResolvedCounterpartyTreatment + ")",
                RegulatoryStatus = "Counterparty module",
                BaseExposure = result.GrossCounterpartyExposure,
                Stress = result.CounterpartyPd,
                Capital = result.IndicativeCounterpartyCapital,
                Note = $"LGD {result.CounterpartyLgd:N2}; eligible received collateral {result.RiskAdjustedCollateral:N2}; eligible netting liability {result.EligibleNettingLiability:N2}."
            }
        };
    }

    /// <summary>
    /// Aggregates an item's market SCR. For each key it takes the first row whose RegulatoryStatus
    /// starts with "Regulatory" (case-insensitive), or 0 when there is none. Rows whose status is a
    /// control, an underwriting module or the counterparty module are therefore left out.
    /// </summary>
    public double StandaloneMarketScr(RunModel run, IReadOnlyList<ItemScrComponentRow> components, string interestBindingDirection)
    {
        double Capital(string key)
        {
            // FirstOrDefault means duplicate keys are not summed; only the first qualifying row
            // counts.
            var row = components.FirstOrDefault(x => x.Key.Equals(key, StringComparison.OrdinalIgnoreCase)
                && x.RegulatoryStatus.StartsWith("Regulatory", StringComparison.OrdinalIgnoreCase));
            return row?.Capital ?? 0.0;
        }

        if (!IsSolvencyIiEnabled(run))
        {
            return 0.0;
        }

        // The order Interest, Equity, Property, Spread, FX, Concentration must match the rows and
        // columns of MarketCorrelationMatrix. That matrix also receives the interest binding
        // direction.
        return Aggregate(new[] { Capital("Interest"), Capital("Equity"), Capital("Property"), Capital("Spread"), Capital("FX"), Capital("Concentration") }, MarketCorrelationMatrix(run, interestBindingDirection));
    }

    /// <summary>
    /// Mutates the passed investigation in place and returns the same instance, so the caller's
    /// object changes too.
    /// </summary>
    private static ScrInvestigation WithScenario(ScrInvestigation detail, string scenario, string bucket)
    {
        detail.ActiveScenario = scenario;
        detail.ActiveKeyRateBucket = bucket;
        return detail;
    }

    /// <summary>
    /// Looks up the enabled tailored stress named by the scenario string, matching ids
    /// case-insensitively. A blank id, a missing id and a disabled stress each throw
    /// InvalidDataException.
    /// </summary>
    private static TailoredMarketStressInput ResolveTailoredStress(RunModel run, string scenario)
    {
        string id = CashflowScenarios.TailoredId(scenario);
        if (string.IsNullOrWhiteSpace(id))
        {
            throw new InvalidDataException($"Tailored scenario '{scenario}' does not contain a StressId.");
        }

        return run.TailoredMarketStresses.FirstOrDefault(x => x.Id.Equals(id, StringComparison.OrdinalIgnoreCase) && x.Enabled)
            ?? throw new InvalidDataException($"Tailored market stress '{id}' is not defined or is disabled.");
    }
}
