/*
 * Derives scenario-specific inputs from a RunModel: rate curves shifted for the active
 * interest-rate or key-rate scenario, inflation curves re-based on the active scenario, and
 * explicit cashflows relabelled as Base. It also generates Base/InterestUp/InterestDown cashflow
 * previews for a single asset or liability. Each curve point takes one of three paths: market-swap
 * points, points a CurveBuildScenarios rebuild covers for their currency, and all others, which
 * use ScenarioShift. The date-based asset helpers and AggregateDatedAssetCashflows turn engine
 * output into one net cashflow per calendar date. Every method returns a new list built from its
 * arguments.
 */
using MimeNo.Engine.CurveBuilding;
using MimeNo.Models;

namespace MimeNo.Engine;

public sealed partial class SolvencyCalculationEngine
{
    /// <summary>
    /// Produces one output point per input point, in the same order, with only Rate changed and a
    /// null Currency stored as empty.
    /// </summary>
    internal static List<CurvePoint> BuildScenarioCurves(RunModel source, string scenario, string bucketName)
    {
        var baseCurve = new CurveSet(source.Curves, false);
        // Bucket lookup ignores case. If no bucket matches, the scenario is handled as parallel
        // even when IsKeyRateScenario is true.
        var bucket = source.KeyRateBuckets.FirstOrDefault(x => x.Name.Equals(bucketName, StringComparison.OrdinalIgnoreCase));
        var isKeyRate = IsKeyRateScenario(scenario) && bucket is not null;
        // ToDictionary throws if two rebuilt results share a currency differing only in case.
        // Lookups below trim the point's currency first.
        var scenarioCurves = CurveBuildScenarios.ForScenario(
                source,
                scenario,
                isKeyRate ? bucket : null,
                isKeyRate ? KeyRateShockDecimal(scenario, bucket) : ParallelShockDecimal(scenario))
            .ToDictionary(r => r.Currency, StringComparer.OrdinalIgnoreCase);
        var output = new List<CurvePoint>(source.Curves.Count);
        foreach (var point in source.Curves)
        {
            var years = point.TenorYears;
            double adjusted;
            // Market-swap points ignore their own Scenario. Each gets the base market-swap rate
            // plus the RFR shift at that tenor, so swap points move with the risk-free curve.
            if (point.CurveType == CurveType.MarketSwap)
            {
                adjusted = baseCurve.Rate(point.Regime, point.Currency ?? string.Empty, CurveType.MarketSwap, CurveScenario.Base, years) +
                           ScenarioShift(baseCurve, point.Regime, point.Currency ?? string.Empty, CurveType.RFR, scenario, bucket, years);
            }
            else if (scenarioCurves.TryGetValue((point.Currency ?? string.Empty).Trim(), out var rebuilt) && CurveBuildScenarios.Applies(rebuilt, point))
            {
                // baseBuilt is the unadjusted base rate. Adding the rebuild's Base delta gives the
                // rebuilt base, which the Up/Down fallback arm below also starts from.
                var baseBuilt = baseCurve.Rate(point.Regime, point.Currency ?? string.Empty, point.CurveType, CurveScenario.Base, years);
                var baseRate = baseBuilt + rebuilt.Delta(point.CurveType, CurveScenario.Base, years);
                // The `when` guard covers both Up and Down. If the rebuild covers that curve type
                // and scenario, its own delta is added to the point's stressed rate. Otherwise the
                // original stress spread (stressed minus base) is carried onto the rebuilt base.
                // Example: base 0.030, rebuilt Base delta 0.002, original Up 0.036, uncovered
                // gives 0.032 + 0.036 − 0.030 = 0.038.
                adjusted = point.Scenario switch
                {
                    CurveScenario.Base => baseRate,
                    CurveScenario.Up or CurveScenario.Down when rebuilt.Covers(point.CurveType, point.Scenario) =>
                        baseCurve.Rate(point.Regime, point.Currency ?? string.Empty, point.CurveType, point.Scenario, years)
                        + rebuilt.Delta(point.CurveType, point.Scenario, years),
                    CurveScenario.Up or CurveScenario.Down =>
                        baseRate + baseCurve.Rate(point.Regime, point.Currency ?? string.Empty, point.CurveType, point.Scenario, years) - baseBuilt,
                    _ => baseRate
                };
            }
            else
            {
                // The base rate plus the scenario's shift becomes the new base. Up and Down points
                // then keep their original distance from base on top of it. Example under
                // InterestUp with base 0.03 and Up 0.04: the shift is 0.01, rebuiltSharedShocks is
                // 0.04, and the Up point becomes 0.04 + 0.04 − 0.03 = 0.05.
                var rebuiltSharedShocks = baseCurve.Rate(point.Regime, point.Currency ?? string.Empty, point.CurveType, CurveScenario.Base, years)
                    + ScenarioShift(baseCurve, point.Regime, point.Currency ?? string.Empty, point.CurveType, scenario, bucket, years);
                adjusted = point.Scenario switch
                {
                    CurveScenario.Up => rebuiltSharedShocks + baseCurve.Rate(point.Regime, point.Currency ?? string.Empty, point.CurveType, CurveScenario.Up, years) - baseCurve.Rate(point.Regime, point.Currency ?? string.Empty, point.CurveType, CurveScenario.Base, years),
                    CurveScenario.Down => rebuiltSharedShocks + baseCurve.Rate(point.Regime, point.Currency ?? string.Empty, point.CurveType, CurveScenario.Down, years) - baseCurve.Rate(point.Regime, point.Currency ?? string.Empty, point.CurveType, CurveScenario.Base, years),
                    _ => rebuiltSharedShocks
                };
            }
            output.Add(new CurvePoint { Regime = point.Regime, Currency = point.Currency ?? string.Empty, CurveType = point.CurveType, Scenario = point.Scenario, TenorYears = point.TenorYears, Rate = adjusted });
        }
        return output;
    }

    /// <summary>
    /// Emits exactly three points, Base, InterestUp and InterestDown, for each
    /// regime/currency/index/tenor group, all anchored on the active scenario's rate.
    /// </summary>
    private static List<InflationCurvePoint> BuildScenarioInflationCurves(RunModel source, string activeScenario)
    {
        // Use the supplied stress point where present, otherwise Base, and carry the
        // aligned InterestUp/InterestDown moves on top of it.
        if (source.InflationCurves.Count == 0) return [];
        // Currency and IndexType are uppercased for grouping, so output points carry the
        // uppercased forms. Scenario is not part of the key, so each group holds every scenario
        // for that tenor.
        var grouped = source.InflationCurves.GroupBy(x => new { x.Regime, Currency = x.Currency.ToUpperInvariant(), IndexType = x.IndexType.ToUpperInvariant(), x.TenorYears })
            .Select(g => new { g.Key.Regime, g.Key.Currency, g.Key.IndexType, g.Key.TenorYears, Points = g.ToList() })
            .ToList();
        var output = new List<InflationCurvePoint>();
        foreach (var g in grouped)
        {
            double RateFor(string scenario, double fallback) =>
                g.Points.FirstOrDefault(x => x.Scenario.Equals(scenario, StringComparison.OrdinalIgnoreCase))?.Rate ?? fallback;
            // RateFor takes the first point whose scenario matches, ignoring case. A group with no
            // Base point uses its first point's rate as base.
            var baseRate = RateFor("Base", g.Points.First().Rate);
            var activeRate = RateFor(activeScenario, baseRate);
            var activeUpMove = RateFor("InterestUp", baseRate) - baseRate;
            var activeDownMove = RateFor("InterestDown", baseRate) - baseRate;
            // Example: Base 0.025, InterestUp 0.028, InterestDown 0.022, active rate 0.030. Output
            // is Base 0.030, InterestUp 0.033 and InterestDown 0.027. Source is copied from the
            // group's first point.
            foreach (var scenario in new[] { "Base", "InterestUp", "InterestDown" })
            {
                var rate = scenario.Equals("InterestUp", StringComparison.OrdinalIgnoreCase)
                    ? activeRate + activeUpMove
                    : scenario.Equals("InterestDown", StringComparison.OrdinalIgnoreCase)
                        ? activeRate + activeDownMove
                        : activeRate;
                output.Add(new InflationCurvePoint
                {
                    Regime = g.Regime, Currency = g.Currency, IndexType = g.IndexType,
                    Scenario = scenario, TenorYears = g.TenorYears, Rate = rate,
                    Source = g.Points.First().Source,
                    Note = "Scenario-baseline inflation curve prepared from " + activeScenario + "."
                });
            }
        }
        return output;
    }

    /// <summary>
    /// Returns an additive rate shift at timeYears. InterestUp and InterestDown are read off the
    /// curve set itself as stressed minus base for the given curve type. Other scenarios use the
    /// decimal shock helpers.
    /// </summary>
    private static double ScenarioShift(CurveSet curves, Regime regime, string currency, CurveType curveType, string scenario, KeyRateBucketInput? bucket, double timeYears)
    {
        if (scenario.Equals("InterestUp", StringComparison.OrdinalIgnoreCase))
            return curves.Rate(regime, currency, curveType, CurveScenario.Up, timeYears) - curves.Rate(regime, currency, curveType, CurveScenario.Base, timeYears);
        if (scenario.Equals("InterestDown", StringComparison.OrdinalIgnoreCase))
            return curves.Rate(regime, currency, curveType, CurveScenario.Down, timeYears) - curves.Rate(regime, currency, curveType, CurveScenario.Base, timeYears);

        // A key-rate scenario applies its bucket shock only to tenors inside the bucket. Other
        // tenors, and a key-rate scenario without a bucket, get ParallelShockDecimal's value.
        var parallel = ParallelShockDecimal(scenario);
        if (IsKeyRateScenario(scenario) && bucket is not null && InBucket(timeYears, bucket))
            return KeyRateShockDecimal(scenario, bucket);
        return parallel;
    }

    /// <summary>
    /// Builds a Base-labelled cashflow set per owner from the active scenario's rows, so later
    /// steps can value that scenario as if it were the base.
    /// </summary>
    private static List<ExplicitCashflowInput> BuildScenarioCashflowBaseline(RunModel source, string scenario, string bucketName)
    {
        var exports = new List<ExplicitCashflowInput>();
        // Owners are distinct by exact OwnerType/OwnerId text. Owners with a blank or whitespace
        // id are skipped.
        foreach (var owner in source.Cashflows.Select(x => new { x.OwnerType, x.OwnerId }).Distinct().Where(x => x.OwnerId.Trim().Length > 0))
        {
            // A blank bucketName accepts rows from any bucket. Otherwise the row's bucket must
            // match, ignoring case.
            var rows = source.Cashflows.Where(x => x.Scenario.Equals(scenario, StringComparison.OrdinalIgnoreCase) && (string.IsNullOrWhiteSpace(bucketName) || x.KeyRateBucket.Equals(bucketName, StringComparison.OrdinalIgnoreCase)) && x.OwnerType.Equals(owner.OwnerType, StringComparison.OrdinalIgnoreCase) && x.OwnerId.Equals(owner.OwnerId, StringComparison.OrdinalIgnoreCase)).ToList();
            // An owner with no rows for the scenario (and bucket) falls back to its Base rows from
            // any bucket. An owner with neither contributes nothing.
            if (rows.Count == 0)
                rows = source.Cashflows.Where(x => x.Scenario.Equals("Base", StringComparison.OrdinalIgnoreCase) && x.OwnerType.Equals(owner.OwnerType, StringComparison.OrdinalIgnoreCase) && x.OwnerId.Equals(owner.OwnerId, StringComparison.OrdinalIgnoreCase)).ToList();
            // Each row is relabelled Base with no bucket. The note records the source scenario
            // and, when given, " / bucket" before the original note.
            foreach (var row in rows)
                exports.Add(new ExplicitCashflowInput
                {
                    OwnerType = row.OwnerType, OwnerId = row.OwnerId,
                    Scenario = "Base", KeyRateBucket = string.Empty,
                    PaymentDate = row.PaymentDate, TimeYears = row.TimeYears, Amount = row.Amount,
                    Note = $"Active scenario baseline ({scenario}{(string.IsNullOrWhiteSpace(bucketName) ? string.Empty : " / " + bucketName)}): {row.Note}"
                });
        }
        return exports;
    }

    /// <summary>
    /// Throws ArgumentException for an unknown owner id or for an owner type other than Asset or
    /// Liability (both matched ignoring case). Returns an empty list for assets that are neither
    /// interest-rate sensitive nor fixed-income model assets.
    /// </summary>
    public List<ExplicitCashflowInput> BuildGeneratedCashflowSuite(RunModel run, string ownerType, string ownerId)
    {
        // Preview-only generated suite: base, interest-up and interest-down rows for the chosen owner.
        var working = DeepClone(run);
        var baseCurves = new CurveSet(working.Curves, false);

        if (ownerType.Equals("Asset", StringComparison.OrdinalIgnoreCase))
        {
            var asset = working.Assets.FirstOrDefault(x => x.Id.Equals(ownerId, StringComparison.OrdinalIgnoreCase))
                        ?? throw new ArgumentException($"Asset '{ownerId}' is not in the run.");
            // Forcing the generated source makes the resolve calls below build cashflows rather
            // than read explicit rows.
            asset.ValuationCashflowSource = "Generated"; // preview-only row generation
            if (!asset.InterestRateSensitive && !IsFixedIncomeModelAsset(asset))
                return [];
            // The asset is valued first so the solved valuation spread can be stored on it before
            // the generated cashflows are resolved with that asset.
            var assetDetail = CalculateAsset(working, asset, baseCurves, new SpreadRiskCalculator(working.SpreadParameters));
            asset.ValuationSpread = assetDetail.SolvedValuationSpread;
            var baseCashflows = ResolveGeneratedAssetCashflows(working, asset, "Base", string.Empty, baseCurves);
            // When Solvency II is off, the Up and Down previews are the same list as Base.
            var upCashflows = IsSolvencyIiEnabled(working) ? ResolveGeneratedAssetCashflows(working, asset, "InterestUp", string.Empty, baseCurves) : baseCashflows;
            var downCashflows = IsSolvencyIiEnabled(working) ? ResolveGeneratedAssetCashflows(working, asset, "InterestDown", string.Empty, baseCurves) : baseCashflows;
            return BuildGeneratedSuiteRows(working.ValuationDate, "Asset", asset.Id, GeneratedAssetEngineLabel(asset), baseCashflows, upCashflows, downCashflows);
        }
        if (ownerType.Equals("Liability", StringComparison.OrdinalIgnoreCase))
        {
            var liability = working.Liabilities.FirstOrDefault(x => x.Id.Equals(ownerId, StringComparison.OrdinalIgnoreCase))
                            ?? throw new ArgumentException($"Liability '{ownerId}' is not in the run.");
            liability.ValuationCashflowSource = "Generated"; // preview-only row generation
            var baseCashflows = LiabilityCashflowBasis.Resolve(working, liability, CurveScenario.Base).Cashflows;
            PresentValue.LiabilityPv(baseCashflows, baseCurves, working.Regime, liability.Currency,
                IsSolvencyIiEnabled(working) ? (liability.UseVa ?? working.UseVa) : false, CurveScenario.Base, 0);
            var scale = 1d;
            var upCashflows = baseCashflows.Select(x => new Cashflow(x.TimeYears, x.Amount * scale)).ToList();
            // All three scenarios receive the same list, built from the Base basis with amounts
            // unchanged.
            return BuildGeneratedSuiteRows(working.ValuationDate, "Liability", liability.Id, "Independent generated liability cashflows (no BEL fitting)", upCashflows, upCashflows, upCashflows);
        }
        throw new ArgumentException($"Unsupported cashflow owner type '{ownerType}'.", nameof(ownerType));
    }

    /// <summary>
    /// Returns rows in the order Base, then InterestUp, then InterestDown, each ascending by time.
    /// </summary>
    private static List<ExplicitCashflowInput> BuildGeneratedSuiteRows(DateTime valuationDate, string ownerType, string ownerId, string engineLabel,
        IReadOnlyCollection<Cashflow> baseCashflows, IReadOnlyCollection<Cashflow> upCashflows, IReadOnlyCollection<Cashflow> downCashflows)
    {
        var rows = new List<ExplicitCashflowInput>();
        void AddScenario(string scenario, IEnumerable<Cashflow> cashflows, string note)
        {
            // Drops time-zero and earlier flows and amounts within 1e-12 of zero. It then sums
            // flows whose times agree to 10 decimals. Payment dates are the valuation date plus
            // round(t × 365.25) days. Example: t = 0.5 gives 182.625, so 183 days; t = 1 gives
            // 365.25, so 365 days.
            foreach (var cf in cashflows.Where(x => x.TimeYears > 0 && Math.Abs(x.Amount) > 1e-12)
                                         .GroupBy(x => Math.Round(x.TimeYears, 10))
                                         .Select(g => new Cashflow(g.Key, g.Sum(x => x.Amount)))
                                         .OrderBy(x => x.TimeYears))
            {
                rows.Add(new ExplicitCashflowInput
                {
                    OwnerType = ownerType,
                    OwnerId = ownerId,
                    Scenario = scenario,
                    KeyRateBucket = string.Empty,
                    PaymentDate = valuationDate.Date.AddDays(Math.Round(cf.TimeYears * 365.25)),
                    TimeYears = cf.TimeYears,
                    Amount = cf.Amount,
                    Note = engineLabel + ". " + note
                });
            }
        }

        AddScenario("Base", baseCashflows, "Base cashflow.");
        AddScenario("InterestUp", upCashflows, "Read-only Interest-Up preview; conversion copies Base only.");
        AddScenario("InterestDown", downCashflows, "Read-only Interest-Down preview; conversion copies Base only.");
        return rows;
    }

    /// <summary>
    /// The first matching source wins. Explicit Base rows come first, then funds and
    /// non-rate-sensitive non-fixed-income assets, which return empty, then securitisations, then
    /// the engine cascade.
    /// </summary>
    private static List<DatedAssetCashflow> ResolveDatedBaseAssetCashflows(RunModel run, AssetInput asset, CurveSet curves, double solvedSpread)
    {
        DatedAssetCashflow ToDated(AssetCashflowDetail x) => new() { PaymentDate = x.PaymentDate ?? run.ValuationDate.Date.AddDays(Math.Round(x.TimeYears * 365.25)), Amount = x.TotalCashflow };
        // Explicit rows without a PaymentDate are dated by rounding TimeYears × 365.25 to whole
        // days from the valuation date.
        if (UsesExplicitCashflows(asset.ValuationCashflowSource))
            return AggregateDatedAssetCashflows(run.Cashflows.Where(x => x.OwnerType.Equals("Asset", StringComparison.OrdinalIgnoreCase) && x.OwnerId.Equals(asset.Id, StringComparison.OrdinalIgnoreCase) && x.Scenario.Equals("Base", StringComparison.OrdinalIgnoreCase))
                .Select(x => new DatedAssetCashflow { PaymentDate = x.PaymentDate ?? run.ValuationDate.Date.AddDays(Math.Round(x.TimeYears * 365.25)), Amount = x.Amount }), run.ValuationDate);
        if (asset.IsFund || (!asset.InterestRateSensitive && !IsFixedIncomeModelAsset(asset)))
            return [];
        if (SecuritisationValuation.IsSecuritisation(asset))
            return AggregateDatedAssetCashflows(SecuritisationValuation.Project(run, asset, curves, CurveScenario.Base, null).InvestedCashflows.Select(x => new DatedAssetCashflow { PaymentDate = x.PaymentDate, Amount = x.TotalCashflow }), run.ValuationDate);
        // Predicates are tested in this order, so an asset matching several uses the earliest
        // engine. solvedSpread is passed only to the structured/optional engine, and the generic
        // generator runs when nothing matches.
        IReadOnlyCollection<AssetCashflowDetail> details = AlternativeInvestmentEngine.IsCatastropheLinkedFixedIncome(asset)
            ? AlternativeInvestmentEngine.CashflowDetails(run, asset, curves, CurveScenario.Base)
            : StructuredOptionalFixedIncomeEngine.IsStructuredOptionalFixedIncome(asset)
                ? StructuredOptionalFixedIncomeEngine.CashflowDetails(run, asset, curves, CurveScenario.Base, solvedSpread)
            : DirectLoanMortgageEngine.IsDirectLoanMortgage(asset)
                ? DirectLoanMortgageEngine.CashflowDetails(run, asset, curves, CurveScenario.Base)
            : NominalGiltEngine.IsNominalGovernmentBond(asset)
                ? new NominalGiltEngine(run.ValuationDate).Generate(asset)
            : InflationLinkedGiltEngine.IsInflationLinkedGovernmentBond(asset)
                ? new InflationLinkedGiltEngine(run).Generate(asset, "Base")
            : ExactDateFixedIncomeScheduleEngine.CanUseAsGeneratedCashflowSchedule(asset)
                ? ExactDateFixedIncomeScheduleEngine.GenerateAssetCashflowDetails(asset, run.ValuationDate)
                : CashflowGenerator.AssetCashflowDetails(asset, curves, run.Regime, CurveScenario.Base, null, run.ValuationDate);
        return AggregateDatedAssetCashflows(details.Select(ToDated), run.ValuationDate);
    }

    /// <summary>
    /// Keeps flows on or after the valuation date, sums them per calendar date and drops dates that
    /// net to within 1e-12 of zero. Example: +100 and −100 on one date leave nothing for that date.
    /// </summary>
    private static List<DatedAssetCashflow> AggregateDatedAssetCashflows(IEnumerable<DatedAssetCashflow> cashflows, DateTime valuationDate)
        => cashflows.Where(x => x.PaymentDate.Date >= valuationDate.Date && Math.Abs(x.Amount) > 1e-12)
            .GroupBy(x => x.PaymentDate.Date)
            .Select(x => new DatedAssetCashflow { PaymentDate = x.Key, Amount = x.Sum(y => y.Amount) })
            .Where(x => Math.Abs(x.Amount) > 1e-12)
            .OrderBy(x => x.PaymentDate)
            .ToList();

    /// <summary>
    /// Returns the label of the first matching predicate in the order written, falling back to the
    /// generic fixed-income label.
    /// </summary>
    private static string GeneratedAssetEngineLabel(AssetInput asset)
        => SecuritisationValuation.IsSecuritisation(asset)
            ? "Securitisation pool-and-waterfall engine"
            : StructuredOptionalFixedIncomeEngine.IsStructuredOptionalFixedIncome(asset)
                ? "Structured/optional fixed-income engine"
                : DirectLoanMortgageEngine.IsDirectLoanMortgage(asset)
                    ? "Direct-loan/mortgage engine"
            : AlternativeInvestmentEngine.IsCatastropheLinkedFixedIncome(asset)
                ? "Alternative/ILS trigger-loss engine"
                : NominalGiltEngine.IsNominalGovernmentBond(asset)
                    ? "Nominal government-bond engine"
                    : InflationLinkedGiltEngine.IsInflationLinkedGovernmentBond(asset)
                        ? "Inflation-linked government-bond engine"
                        : "Fixed-income cashflow engine";
}
