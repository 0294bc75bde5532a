/*
 * Builds sorted curve series from shared, ICS and Bermuda curve points, then turns each payment
 * time into a chain of recorded steps in the address's calculation graph and returns the reference
 * of the final step. Rate picks the curve family from the regime and from whether a liability,
 * derivative or asset is being valued. Interp finds the bracketing nodes, records them as inputs
 * through Source, and records the endpoint, weight or interpolation step. Both methods cache on
 * the StressAddress, so repeated times and nodes reuse steps already recorded. Numeric values are
 * read back from step references through Time.
 */
namespace MimeNo.Services;

using System.Text.Json;
using ClosedXML.Excel;
using MimeNo.Models;

internal sealed partial class ItemCalculationWorkbook : IDisposable
{
    private readonly ItemValuationEvidence _snapshot;
    private readonly BmaInstrumentValuation? _bermuda;
    /// <summary>
    /// Curve nodes per key, each array sorted ascending by tenor. A key is source, currency key,
    /// curve type, scenario, bucket and set.
    /// </summary>
    private readonly Dictionary<ReportCurveKey, ReportCurveNode[]> _series;
    /// <summary>
    /// A key listed here makes Interp throw even when a non-empty series exists for it.
    /// </summary>
    private readonly HashSet<ReportCurveKey> _invalidSeries;
    private ItemCaptureRun Run => _snapshot.CaptureRun;

    /// <summary>
    /// Series are added in the order S2, ICS, BMA. Add filters every source by Run.Regime again, so
    /// Bermuda points from another regime are dropped too.
    /// </summary>
    internal ItemCalculationWorkbook(
        ItemValuationEvidence snapshot,
        IReadOnlyList<CurvePoint> shared,
        IReadOnlyList<CurvePoint> bermuda,
        ActuarialCurves? bam)
    {
        _snapshot = snapshot;
        // Null unless the instrument is a BmaInstrumentValuation.
        _bermuda = Instrument as BmaInstrumentValuation;
        _series = [];
        _invalidSeries = [];
        Add("S2", shared.Where(x => x.Regime == Run.Regime));
        // With no actuarial curves, an empty sequence is passed and no ICS series are built.
        Add("ICS", bam?.IcsPoints.Where(x => x.Regime == Run.Regime) ?? []);
        Add("BMA", bermuda);
        return;

        // Each group becomes one node array. A later group with an equal key replaces an earlier
        // one. The constructor always sets Bucket and Set to empty strings.
        void Add(string source, IEnumerable<CurvePoint> points)
        {
            foreach (var group in points.Where(x => x.Regime == Run.Regime).GroupBy(x =>
                         new ReportCurveKey(source, CurrencyKey(x.Currency), x.CurveType.ToString(), x.Scenario.ToString(), "", "")))
                _series[group.Key] = group.OrderBy(x => x.TenorYears).Select(x =>
                    new ReportCurveNode(
                        x.TenorYears,
                        x.Rate,
                        source == "BMA"
                            ? "Bermuda direct curve; source table BMAParameters"
                            : $"Prepared shared curve: {Run.Regime}")).ToArray();
        }
    }

    /// <summary>Captures the exact interval selected by the running interpolation expression, never by replaying
    /// a coarser bucket assignment.</summary>
    private string Interp(ReportCurveKey k, string rawTime, StressAddress a)
    {
        // The cache key uses the numeric time, so two references that evaluate to the same tenor
        // share one expression.
        double t = Time(rawTime, a);
        if (a.InterpolationCache.TryGetValue((k, t), out var cached)) return cached;
        if (!_series.TryGetValue(k, out var n) || n.Length == 0)
            throw new InvalidOperationException($"No exact source series: {k.Source}/{k.Currency}/{k.Type}/{k.Scenario}/{k.Bucket}/{k.Set}.");
        if (_invalidSeries.Contains(k))
            throw new InvalidOperationException("Invalid or duplicate source curve nodes.");
        // ICS looks up the raw tenor with no floor step. Other sources lift it to at least 0.0001
        // years and record that as a step, so t = 0 is looked up at 0.0001.
        double lookup = k.Source == "ICS" ? t : Math.Max(.0001, t);
        string floored = k.Source == "ICS"
            ? rawTime
            : a.Graph.Step("Curve tenor floor", lookup, "MAX(0.0001,{0})", [rawTime], "years",
                "Curve lookup convention, not a discount-rate floor.");
        // Bracket indices for the binary search. They start at the two ends of the node array.
        int low = 0, high = n.Length - 1;
        string prefix = $"{k.Source} {k.Currency} {k.Type} {k.Scenario} @ {t:G17}";
        string expression;
        if (n.Length == 1)
        {
            // With one node, its rate applies at every tenor.
            var v = Source(0);
            expression = a.Graph.Step($"{prefix} single-node constant", n[0].Rate, "{0}", [v.rate], "rate",
                "Single-node curve; no interpolation.");
        }
        else if (lookup <= n[0].Time)
        {
            // Tenors at or below the first node take the first rate, with no slope beyond the
            // node.
            var v = Source(0);
            expression = a.Graph.Step($"{prefix} lower endpoint", n[0].Rate,
                "IF({0}<={1},{2},\"n/a\")", [floored, v.time, v.rate], "rate",
                "Flat lower endpoint; no extrapolated slope.");
        }
        else if (lookup >= n[^1].Time)
        {
            // Tenors at or above the last node take the last rate.
            var v = Source(high);
            expression = a.Graph.Step($"{prefix} upper endpoint", n[^1].Rate,
                "IF({0}>={1},{2},\"n/a\")", [floored, v.time, v.rate], "rate",
                "Flat upper endpoint; no extrapolated slope.");
        }
        else
        {
            // Keeps n[low].Time < lookup <= n[high].Time until the indices are adjacent. For nodes
            // 1, 2, 5, 10 and lookup 3, low moves to 1, then high to 2, giving the bracket 2 to 5.
            while (high - low > 1)
            {
                // Addition binds tighter than the shift, so this is the midpoint (low + high) / 2.
                int m = low + high >> 1;
                if (n[m].Time < lookup) low = m; else high = m;
            }
            var lower = Source(low);
            var upper = Source(high);
            double span = n[high].Time - n[low].Time;
            // A zero-width bracket can only come from equal neighbouring tenors. The upper node's
            // rate is used instead of dividing by the span.
            if (Math.Abs(span) < 1e-12)
                expression = a.Graph.Step($"{prefix} near-zero-width bracket", n[high].Rate,
                    "IF(AND({0}>={1},{0}<={2},ABS({2}-{1})<0.000000000001),{3},\"n/a\")",
                    [floored, lower.time, upper.time, upper.rate], "rate",
                    "Calculation step");
            else
            {
                // Share of the bracket covered by the tenor. For lookup 3 between 2 and 5 it is
                // 1/3, so rates of 2% and 5% give 3%.
                double weightValue = (lookup - n[low].Time) / span;
                string w = a.Graph.Step($"{prefix} interpolation weight", weightValue,
                    "IF(AND({2}>{1},{0}>={1},{0}<={2}),({0}-{1})/({2}-{1}),\"n/a\")",
                    [floored, lower.time, upper.time], "multiplier",
                    "(tenor - lower tenor) / (upper tenor - lower tenor); the brackets are those the model selected.");
                // Both branches are the same linear formula. ICS recomputes the fraction inline
                // instead of reusing weightValue.
                double interpolated = k.Source == "ICS"
                    ? n[low].Rate + (n[high].Rate - n[low].Rate) * (lookup - n[low].Time) / span
                    : n[low].Rate + weightValue * (n[high].Rate - n[low].Rate);
                expression = a.Graph.Step(
                    $"{prefix} interpolated annual rate",
                    interpolated,
                    "{0}+{2}*({1}-{0})", [lower.rate, upper.rate, w], "rate",
                    "Linear interpolation of annual rates, NOT interpolation of discount factors.");
            }
        }
        // Stores the result under the unfloored tenor so that later calls with the same tenor
        // return this expression.
        return a.InterpolationCache[(k, t)] = expression;

        (string time, string rate) Source(int i)
        {
            // Each node is recorded as a graph input at most once per address and key.
            if (a.SourceNodes.TryGetValue((k, i), out var existing)) return existing;
            var node = n[i];
            // Node numbers in labels are 1-based.
            string prefix = $"{k.Source} {k.Currency} {k.Type} {k.Scenario} {k.Bucket} {k.Set} | node {i + 1}";
            string time = a.Graph.Input(
                prefix + " tenor", node.Time, "years", node.Source);
            string rate = a.Graph.Input(
                prefix + " annual rate", node.Rate, "rate",
                node.Source + "; source node, NOT an effective stress factor");
            return a.SourceNodes[(k, i)] = (time, rate);
        }
    }

    /// <summary>Returns the exact source-level expression for the annual spot rate assigned to one payment time,
    /// including the preceding interpolation/classification calculation steps.</summary>
    private string Rate(CurveRequest q, string time, StressAddress a)
    {
        // Only the text before the first " /" is treated as the scenario name.
        string scenario = q.Scenario.Split(" /")[0];
        string ccy = CurrencyKey(q.Currency);
        // Builds an S2 key unless the regime is BMA, with empty bucket and set.
        string Curve(
            CurveType type,
            CurveScenario s) =>
            Interp(new(
                    a.Regime == "BMA" ? "BMA" : "S2",
                    ccy, type.ToString(),
                    s.ToString(), "", ""),
                time, a);
        // Builds an ICS key with an empty scenario. The bucket defaults to Pv and the set passes
        // through CurrencyKey.
        string Ics(IcsCurveType type,
            IcsLiabilityBucket bucket = IcsLiabilityBucket.Pv,
            string set = "")
            => Interp(
                new(
                    "ICS", ccy, type.ToString(),
                    "", bucket.ToString(), CurrencyKey(set)),
                time, a);
        // Checks for a series only in the Pv bucket with an empty set.
        bool HasIcs(IcsCurveType t) =>
            _series.ContainsKey(new("ICS", ccy, t.ToString(), "", IcsLiabilityBucket.Pv.ToString(), ""));

        // Under ICS, a payment at time zero gets rate 0 and no curve lookup.
        if (a.Regime == "ICS" && q.Time == 0)
            return Output(
                "Time-zero point rate", 0, "rate",
                "A time-zero cashflow has discount factor 1; no source curve is used.", a);

        // An ICS liability uses the scenario name itself as the ICS curve type, in the liability's
        // bucket and curve set.
        if (a.Regime == "ICS" && Liability is not null && IcsLiability is { } liability)
        {
            return !Enum.TryParse(scenario, out IcsCurveType liabilityType)
                ? throw new InvalidOperationException("Unknown exact liability scenario.")
                : Ics(liabilityType, liability.Bucket, liability.CurveSetId);
        }

        if (a.Regime == "ICS" && Derivative is not null)
        {
            // Scenarios take the form "CCY:MR", "CCY:Up" or "CCY:Down". A different currency or a
            // malformed name gives row 0, the base curve. For EUR, "EUR:Up" gives row 2 and
            // "USD:Up" gives row 0. An unknown suffix throws only when the currency matches.
            string[] parts = scenario.Split(':');
            int row = parts.Length != 2 || ccy != CurrencyKey(parts[0])
                ? 0
                : parts[1] switch
                {
                    "MR" => 1,
                    "Up" => 2,
                    "Down" => 3,
                    _ => throw new InvalidOperationException(
                        "Unknown currency-specific derivative scenario."),
                };
            IcsCurveType[] valuation =
            [
                IcsCurveType.Rfr,
                IcsCurveType.InterestMr,
                IcsCurveType.InterestUp,
                IcsCurveType.InterestDown,
            ];
            // If any Interest MR/Up/Down series exists for the currency, the Interest family is
            // used. Otherwise the Part III family is used, based on Rfr if present and CollRuleRfr
            // if not.
            bool ccyValuation = valuation.Skip(1).Any(HasIcs);
            var part3Type = _series.ContainsKey(new("ICS", ccy, IcsCurveType.Rfr.ToString(), "", IcsLiabilityBucket.Pv.ToString(), "")) ? IcsCurveType.Rfr : IcsCurveType.CollRuleRfr;
            var c = ccyValuation ? valuation :
            [
                part3Type,
                IcsCurveType.PartIiiMr,
                IcsCurveType.PartIiiUp,
                IcsCurveType.PartIiiDown,
            ];
            return Ics(c[row]);
        }

        if (Asset is not null)
        {
            // The base risk-free curve, to which the fixed pricing spread is added.
            string rfr = Curve(
                CurveType.Rfr, CurveScenario.Base);
            // BMA uses the Bermuda fixed spread. On the NDSR sheet, the NDSR audit spread is
            // preferred when present, and the solved valuation spread is used otherwise.
            double pricingSpread = a.Regime == "BMA"
                ? _snapshot.BermudaValuation.FixedPricingSpread
                : q.Page.Sheet.Name == "ICSNdsrWorkings"
                    ? _snapshot.IcsAsset?.NdsrAudit.PricingSpread ?? Asset.Result.SolvedValuationSpread
                    : Asset.Result.SolvedValuationSpread;
            string spread = Output(
                "Solved pricing spread (fixed)",
                pricingSpread, "rate",
                "Base pricing calibration, held fixed under every stress. The report does not solve a spread.", a);
            string baseYield = a.Graph.Step(
                "Base asset discount yield",
                Time(rfr, a) + pricingSpread, "{0}+{1}",
                [rfr, spread], "rate",
                "MarketSwap Base(t) plus the fixed pricing spread.");

            if (a.Regime == "ICS")
            {
                // A non-default asset is defined as market swap yield + solved spread;
                // NDSR adds 75% of that payment-level absolute spread, capped at +150bp / floored at +40bp,
                // to the spread only.
                if (q.Page.Sheet.Name == "ICSNdsrWorkings")
                {
                    // The NDSR base scenario is the unstressed base yield.
                    if (scenario is "NdsrBase")
                        return baseYield;
                    // First classification whose asset id matches _id under Same. When none
                    // matches, the spread is derived from curves.
                    var classification = Run.IcsAssetClassifications
                        .FirstOrDefault(x => Same(x.AssetId, _id));
                    string nonDefault;
                    if (classification?.NonDefaultSpread is { } flat)
                        nonDefault = Output(
                            "Flat NDSR shock basis (override)",
                            flat, "rate",
                            classification.Source +
                            "; explicit shock-basis override; not the solved pricing spread.",
                            a);
                    else
                    {
                        string bam = Ics(
                            IcsCurveType.Rfr,
                            IcsLiabilityBucket.Pv);
                        // Spread at this tenor measured against the ICS Rfr curve, not the curve
                        // the yield was built from.
                        nonDefault = a.Graph.Step(
                            "Current non-default spread at payment tenor",
                            Time(baseYield, a) - Time(bam, a),
                            "{0}-{1}", [baseYield, bam], "rate",
                            "Base MarketSwap(t) + fixed solved spread - separate ICS RFR(t).");
                    }
                    string part = Output(
                        "NDSR relative spread shock", .75,
                        "fraction",
                        "ICS 2024 calibration: the NDSR increment is 75% of the absolute spread.", a);
                    // For a 1.2% spread, 0.75 × 1.2% = 0.9%. Up keeps 0.9%. A 0.4% spread gives
                    // 0.3%, raised to 0.4%, and a 3% spread gives 2.25%, capped at 1.5%. Down
                    // negates the raw value with no floor or cap.
                    string raw = a.Graph.Step(
                        "Absolute spread × relative shock",
                        .75 * Math.Abs(Time(nonDefault, a)),
                        "{0}*ABS({1})", [part, nonDefault], "rate",
                        "Calculation step");
                    string increment = scenario switch
                    {
                        "NdsrUp" => a.Graph.Step(
                            "Tenor-specific NDSR up increment",
                            Math.Max(.004, Math.Min(.015, Time(raw, a))),
                            "MAX({0},MIN({1},{2}))",
                            [Output("NDSR up minimum increment", .004, "rate",
                                "ICS 40 basis-point floor.", a),
                             Output("NDSR up maximum increment", .015, "rate",
                                "ICS 150 basis-point cap.", a),
                             raw], "rate",
                            "Calculation step"),
                        "NdsrDown" => a.Graph.Step(
                            "Tenor-specific NDSR down increment",
                            -Time(raw, a), "-{0}", [raw], "rate",
                            "Calculation step"),
                        _ => throw new InvalidOperationException(
                            "Unknown exact asset NDSR scenario."),
                    };
                    return a.Graph.Step(
                        "NDSR stressed asset discount yield",
                        Time(baseYield, a) + Time(increment, a), "{0}+{1}",
                        [baseYield, increment], "rate",
                        "Pricing spread is not recalibrated; projection rates remain unchanged under NDSR.");
                }
                // The Interest scenario name must be an exact IcsCurveType name.
                if (!Enum.TryParse(scenario, out IcsCurveType icsScenario))
                    throw new InvalidOperationException("Unknown exact asset Interest scenario.");
                // The base curve is Rfr when any Interest stress series exists. Otherwise it is
                // CollRuleRfr if present and Rfr if not.
                IcsCurveType d = new[] { IcsCurveType.InterestMr, IcsCurveType.InterestUp, IcsCurveType.InterestDown }
                        .Any(HasIcs)
                    ? IcsCurveType.Rfr
                    : HasIcs(IcsCurveType.CollRuleRfr) ? IcsCurveType.CollRuleRfr : IcsCurveType.Rfr;
                string t0 = Ics(d);
                string stressed = Ics(icsScenario);
                // Stressed minus base ICS rate at this tenor. This difference is added to the base
                // asset yield.
                string displacement = a.Graph.Step(
                    "ICS risk-free scenario displacement",
                    Time(stressed, a) - Time(t0, a), "{0}-{1}",
                    [stressed, t0], "rate",
                    "Pure risk-free or Interest* family, as used by the model. The exact " +
                    "scenario is kept; no prefix matching.");
                return a.Graph.Step(
                    "ICS Interest asset discount yield",
                    Time(baseYield, a) + Time(displacement, a), "{0}+{1}",
                    [baseYield, displacement], "rate",
                    "Fixed Base market yield plus tenor-specific ICS risk-free displacement.");
            }

            // Base returns the base yield with no displacement steps.
            if (!Enum.TryParse(scenario, out CurveScenario s))
                throw new InvalidOperationException("Unknown shared/Bermuda scenario.");
            if (s == CurveScenario.Base) return baseYield;
            string defaultRfr = Curve(
                CurveType.SolvencyRfr,
                CurveScenario.Base);
            string scenarioRfr = Curve(
                CurveType.SolvencyRfr, s);
            // The solvency RFR shift at this tenor. A scenario rate of 3.2% against a base of 3.0%
            // adds 0.2% to the base yield.
            string displacementRate = a.Graph.Step(
                "Risk-free Up/Down displacement",
                Time(scenarioRfr, a) - Time(defaultRfr, a),
                "{0}-{1}", [scenarioRfr, defaultRfr], "rate", "Calculation step");
            return a.Graph.Step(
                "Scenario asset discount yield",
                Time(baseYield, a) + Time(displacementRate, a),
                "{0}+{1}", [baseYield, displacementRate],
                "rate",
                "Base MarketSwap + fixed pricing spread + scenario RFR - Base RFR.");
        }
        // An ICS instrument only reaches this point when it is not an asset, a derivative or a
        // captured liability.
        if (a.Regime == "ICS")
            throw new InvalidOperationException(
                "No payment-level calculation was captured for this ICS instrument.");
        if (!Enum.TryParse(scenario, out CurveScenario shared))
            throw new InvalidOperationException("Unknown exact scenario.");
        // Non-liabilities use SolvencyRfr. BMA liabilities use the Bermuda liability curve type,
        // and other liabilities use AdjustedRfr when UseVa is set.
        var type = Liability is null ? CurveType.SolvencyRfr
            : a.Regime == "BMA" ? _snapshot.BermudaValuation.LiabilityCurveType
            : Liability.UseVa ? CurveType.AdjustedRfr : CurveType.SolvencyRfr;
        return Curve(type, shared);
    }

    /// <summary>
    /// Holds only managed collections, so there is nothing to release.
    /// </summary>
    public void Dispose() { }
}
