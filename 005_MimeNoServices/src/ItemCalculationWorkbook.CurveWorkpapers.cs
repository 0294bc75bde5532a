/*
 * Writes audit workpapers into an Excel workbook through ClosedXML. It covers an NDSR metrics
 * section, one curve sheet per regime group, a Bermuda valuation page and two helpers for fixed
 * boundaries and long sums. For curves, points from the run, the Bermuda snapshot and the ICS
 * curve set are gathered into keyed series. The captured curve requests are then grouped by the
 * prefix of their sheet name, and each request's discount rate is rebuilt as a chain of steps in a
 * per-group calculation graph. That graph is laid out as rows by WriteWorkpaper, and the cell
 * references it returns are used to link each payment's rate cell back to the curve arithmetic.
 * The page methods read shared state held elsewhere in the class: the run, the snapshot, the
 * captured requests and the per-sheet discount-floor and live-charge maps.
 */
using System.Globalization;
using ClosedXML.Excel;
using MimeNo.Engine.Ics;
using MimeNo.Models;

namespace MimeNo.Services;

internal sealed partial class ItemCalculationWorkbook : IDisposable
{
    /// <summary>
    /// Writes the NDSR section of an ICS report page from one audit row. Every metric carries the
    /// same coverage text, and the signed and recognised losses add wording on sign and benefit
    /// restrictions.
    /// </summary>
    private void NdsrValues(ItemReportSheet p, IcsNdsrAuditRow a)
    {
        // The status is built once from the display status, pricing method and source, plus the
        // scope basis joined to the note. All seven metrics reuse it, so the section reports one
        // coverage statement.
        var status = Coverage(a.DisplayStatus, a.PricingMethod, a.Source, a.ScopeBasis + ". " + a.Note);
        p.Section("Non-default spread scenarios", "Measure", "Value", "Unit");
        p.Metric("NDSR up value", a.UpValue, MoneyUnit, status);
        p.Metric("NDSR down value", a.DownValue, MoneyUnit, status);
        // Raw losses keep their sign, so a negative value here is a gain and is not clipped to
        // zero.
        p.Metric("Raw signed NDSR up loss", a.SignedUpLoss, MoneyUnit, status + " Negative is a modelled gain.");
        p.Metric("Raw signed NDSR down loss", a.SignedDownLoss, MoneyUnit, status + " Negative is a modelled gain.");
        p.Metric("Recognised signed NDSR up loss", a.RecognisedUpLoss, MoneyUnit, status + " Includes applicable benefit-recognition restrictions.");

        p.Metric("Recognised signed NDSR down loss", a.RecognisedDownLoss, MoneyUnit, status + " Includes applicable benefit-recognition restrictions.");
        // When the audit row is not available, the diagnostic is passed as null. The row then
        // shows no number but still carries the status and the warning against summing row
        // diagnostics.
        p.Metric("NDSR item diagnostic", a.Available ? a.DiagnosticCharge : null, MoneyUnit,
            status + " Item diagnostic, not an allocation of diversified portfolio SCR/PCR. Signed losses retain gains; floored row diagnostics must not be summed to calculate portfolio capital.");
        p.Gap();
    }

    /// <summary>
    /// Builds a curve sheet for each regime group and links every captured payment rate to it when
    /// the rebuilt rate matches the captured one. Interp turns source nodes into a rate at one
    /// tenor. CurveFormula picks the curves a payment is discounted on and adds spreads and
    /// displacements. The loops then reconcile, write the graph and fill the lineage table.
    /// </summary>
    private void WriteCurveWorkpapers()
    {
        // Keyed by source, currency, curve type, scenario, bucket and set. S2 and BMA keys leave
        // bucket and set empty; ICS keys leave the scenario empty. Lookups elsewhere must build
        // exactly the same key.
        var series = new Dictionary<ReportCurveKey, ReportCurveNode[]>();
        // The run's curves of its own regime, one series per currency, curve type and scenario; a
        // later group with the same key replaces the earlier one.
        void AddCurves(IEnumerable<CurvePoint> points, string source)
        {
            foreach (var group in points.Where(x => x.Regime == Run.Regime).GroupBy(x =>
                         new ReportCurveKey(source, Normalise(x.Currency), x.CurveType.ToString(), x.Scenario.ToString(), "", "")))
                series[group.Key] = group.OrderBy(x => x.TenorYears).Select(x => new ReportCurveNode(x.TenorYears, x.Rate,
                    source == "BMA" ? "Bermuda direct curve; source table BMAParameters" : $"Prepared shared curve: {Run.Regime}")).ToArray();
        }
        // Shared curves are read before Bermuda ones. Because the source name is part of the key,
        // an S2 series and a BMA series of the same currency and type never replace each other.
        AddCurves(Run.Curves, "S2");
        AddCurves(_snapshot.BermudaValuation.PricingCurves, "BMA");
        // ICS curves are kept only when their basis passes IcsBasis.IsIcsCurve. They are keyed by
        // bucket and normalised curve set rather than scenario. Each node's source text records
        // the as-of date, or "missing", and shows a blank set as "[unnamed]".
        foreach (var g in Run.IcsCurves.Where(x => IcsBasis.IsIcsCurve(x.Basis)).GroupBy(x => new ReportCurveKey("ICS", Normalise(x.Currency), x.CurveType.ToString(), "", x.Bucket.ToString(), Normalise(x.CurveSetId))))
            series[g.Key] = g.OrderBy(x => x.TenorYears).Select(x => new ReportCurveNode(x.TenorYears, x.Rate, x.Source + "; as-of " + (x.AsOfDate?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? "missing") + "; bucket=" + x.Bucket + "; set=" + (string.IsNullOrWhiteSpace(x.CurveSetId) ? "[unnamed]" : x.CurveSetId))).ToArray();
        // A series is invalid if any node has a non-finite time or rate, or if its times do not
        // strictly increase. Tenors 1, 2, 2, 5 fail on the repeated 2. The set is built once, and
        // Interp refuses these series rather than interpolating through them.
        var invalidSeries = series.Where(kv => kv.Value.Any(x => !double.IsFinite(x.Time) || !double.IsFinite(x.Rate)) || kv.Value.Zip(kv.Value.Skip(1)).Any(x => x.First.Time >= x.Second.Time)).Select(kv => kv.Key).ToHashSet();
        // Sheets whose names start with "ICS" or "BMA" form those groups (ordinal,
        // case-sensitive), and every other sheet falls into "S2". The group key also names the
        // output sheet, for example "BMACurves".
        foreach (var g in _curveRequests.GroupBy(x => x.Page.Sheet.Name.StartsWith("ICS", StringComparison.Ordinal) ? "ICS" : x.Page.Sheet.Name.StartsWith("BMA", StringComparison.Ordinal) ? "BMA" : "S2"))
        {
            // Each group gets its own graph and caches, so node ids and written cells are never
            // shared between curve sheets.
            var graph = new CalculationWorkpaper(); var timeInputs = new Dictionary<double, string>();
            // Constants are keyed by unit and value, and source nodes by series and node index.
            // Interpolations are keyed by series and numeric time, not by the time node's id.
            var constants = new Dictionary<(string Unit, double Value), string>();
            var sourceNodes = new Dictionary<(ReportCurveKey Key, int Index), (string Rate, string Time)>();
            var interpolationCache = new Dictionary<(ReportCurveKey Key, double Time), string>();
            // Several payments use the same curve and tenor. One labelled source
            // lookup per distinct tenor keeps the Excel graph smaller while every
            // derived rate and its payment link remain traceable.
            string TimeRef(double time) => TenorInput(time, graph, timeInputs);
            // Fixed values such as spreads and shock parameters go through ConstantInput with the
            // group's constants map and the same graph.
            string Output(string label, double value, string unit, string source) => ConstantInput(label, value, unit, source, graph, constants);
            // Reads back the application value already recorded for a node id. Each later step
            // computes its own value from these, so native values follow the same chain as the
            // Excel formulas.
            double Value(string id) => NodeValue(id, graph);

            // The annual rate of one series at one payment time, as the model reads it: flat
            // beyond the end nodes, straight-line between the two nodes that bracket the time,
            // each source node written once and each interpolation cached by series and time.
            string Interp(ReportCurveKey k, string rawTime)
            {
                // The cache uses the numeric time, so two requests with the same tenor reuse one
                // interpolation even if their time references differ.
                var t = Value(rawTime);
                if (interpolationCache.TryGetValue((k, t), out var cached)) return cached;
                // The key must match every part exactly, including the empty bucket and set of
                // S2/BMA series. A near miss throws instead of falling back to another curve.
                if (!series.TryGetValue(k, out var n) || n.Length == 0)
                    throw new InvalidOperationException($"No exact source series: {k.Source}/{k.Currency}/{k.Type}/{k.Scenario}/{k.Bucket}/{k.Set}.");
                if (invalidSeries.Contains(k))
                    throw new InvalidOperationException("Invalid or duplicate source curve nodes.");
                // S2 and BMA lookups floor the tenor at 0.0001 years, and a step records the
                // floor; a time of 0 is read at 0.0001. ICS lookups use the raw time and write no
                // floor step. Later Excel formulas compare against the floored reference.
                var lookup = k.Source == "ICS" ? t : Math.Max(.0001, t);
                var floored = k.Source == "ICS" ? rawTime
                    : graph.Step("Curve tenor floor", lookup, "MAX(0.0001,{0})", [rawTime], "years", "Curve lookup convention, not a discount-rate floor.");
                // low and high start at the first and last node and are narrowed only in the
                // interior case below.
                int low = 0, high = n.Length - 1;
                // G17 formatting keeps nearby tenors, such as 2.5 and 2.5000001, under distinct
                // step labels.
                var prefix = $"{k.Source} {k.Currency} {k.Type} {k.Scenario} @ {t:G17}";
                string expression;
                // A one-node series returns its single rate at any tenor through a pass-through
                // formula.
                if (n.Length == 1)
                    expression = graph.Step($"{prefix} single-node constant", n[0].Rate, "{0}", [Source(0).Rate], "rate", "Single-node curve; no interpolation.");
                else if (lookup <= n[0].Time)
                {
                    // At or before the first node, the first node's rate applies unchanged. With
                    // nodes from 1 to 30 years, a 0.5-year payment takes the 1-year rate. The
                    // Excel IF gives n/a if an edited tenor moves past that node.
                    var v = Source(0);
                    expression = graph.Step($"{prefix} lower endpoint", n[0].Rate, "IF({0}<={1},{2},\"n/a\")", [floored, v.Time, v.Rate], "rate", "Flat lower endpoint; no extrapolated slope.");
                }
                else if (lookup >= n[^1].Time)
                {
                    // At or after the last node the last rate applies. A 40-year payment on a
                    // curve ending at 30 years takes the 30-year rate, with no slope carried
                    // forward.
                    var v = Source(high);
                    expression = graph.Step($"{prefix} upper endpoint", n[^1].Rate, "IF({0}>={1},{2},\"n/a\")", [floored, v.Time, v.Rate], "rate", "Flat upper endpoint; no extrapolated slope.");
                }
                else
                {
                    // The loop keeps n[low].Time < lookup <= n[high].Time, ending on adjacent nodes.
                    while (high - low > 1)
                    {
                        // Worked example: nodes at 1, 2, 5 and 10 with lookup 3. m=1 gives 2<3, so
                        // low=1. m=2 gives 5≥3, so high=2. The loop stops on the bracket 2 to 5.
                        var m = (low + high) >> 1;
                        if (n[m].Time < lookup) low = m; else high = m;
                    }
                    // Both bracket nodes are written, or reused, as inputs so the Excel formulas
                    // can point at their tenor and rate cells.
                    var lower = Source(low);
                    var upper = Source(high);
                    // Times strictly increase in valid series, so span is positive here. The
                    // near-zero branch keeps the formula defined if that ever fails.
                    var span = n[high].Time - n[low].Time;
                    if (Math.Abs(span) < 1e-12)
                        expression = graph.Step($"{prefix} near-zero-width bracket", n[high].Rate,
                            "IF(AND({0}>={1},{0}<={2},ABS({2}-{1})<0.000000000001),{3},\"n/a\")", [floored, lower.Time, upper.Time, upper.Rate], "rate", "Calculation step");
                    else
                    {
                        // Continuing the example: weight = (3 − 2) / (5 − 2) ≈ 0.3333. The Excel
                        // guard returns n/a when the upper tenor is not above the lower or the
                        // floored time leaves the bracket.
                        var weightValue = (lookup - n[low].Time) / span;
                        var w = graph.Step($"{prefix} interpolation weight", weightValue,
                            "IF(AND({2}>{1},{0}>={1},{0}<={2}),({0}-{1})/({2}-{1}),\"n/a\")", [floored, lower.Time, upper.Time], "multiplier",
                            "(tenor - lower tenor) / (upper tenor - lower tenor); the brackets are those the model selected.");
                        // Both branches give the same straight line in different arithmetic
                        // orders, so the native values can differ only in their last bits. With 2%
                        // at 2 years and 2.6% at 5 years, both give 2.2% at 3 years.
                        var interpolated = k.Source == "ICS"
                            ? n[low].Rate + (n[high].Rate - n[low].Rate) * (lookup - n[low].Time) / span
                            : n[low].Rate + weightValue * (n[high].Rate - n[low].Rate);
                        // The Excel formula is lower + weight × (upper − lower), built from the
                        // weight cell rather than the raw tenors, so an edited bracket flows
                        // through the weight step.
                        expression = graph.Step($"{prefix} interpolated annual rate", interpolated, "{0}+{2}*({1}-{0})", [lower.Rate, upper.Rate, w], "rate",
                            "Linear interpolation of annual rates, NOT interpolation of discount factors.");
                    }
                }
                // The interpolation is stored only after every step is written, so a throw above
                // leaves no entry in the cache.
                return interpolationCache[(k, t)] = expression;

                (string Rate, string Time) Source(int i)
                {
                    // Each source node is written once and reused by later brackets that touch it.
                    if (sourceNodes.TryGetValue((k, i), out var existing)) return existing;
                    // Each node is written as two inputs, tenor and annual rate, labelled with the
                    // full key and a one-based node number. The pair is cached by series and
                    // index, so neighbouring brackets share them.
                    var node = n[i];
                    var label = $"{k.Source} {k.Currency} {k.Type} {k.Scenario} {k.Bucket} {k.Set} | node {i + 1}";
                    var time = graph.Input(label + " tenor", node.Time, "years", node.Source);
                    var rate = graph.Input(label + " annual rate", node.Rate, "rate", node.Source + "; source node, NOT an effective stress factor");
                    return sourceNodes[(k, i)] = (rate, time);
                }
            }

            // The annual discount rate of one payment on the curves its regime discounts it at,
            // with the steps that derive it from the source nodes.
            string CurveFormula(CurveRequest q, string time, ref CalculationWorkpaper workpaper)
            {
                // Only the text before the first " /" names the scenario.
                var scenario = q.Scenario.Split(" /")[0];
                // Currency codes are normalised in the same way as the series keys, so the
                // request's currency matches the stored curves.
                var ccy = Normalise(q.Currency);
                // Curve reads BMA series in the BMA group and S2 series everywhere else. So an ICS
                // asset's Base market swap yield comes from the shared S2 curve, not from an ICS
                // series.
                string Curve(CurveType type, CurveScenario s) => Interp(new(g.Key == "BMA" ? "BMA" : "S2", ccy, type.ToString(), s.ToString(), "", ""), time);
                // By default Ics reads the General bucket with an empty set. Liabilities pass
                // their own bucket and curve set.
                string Ics(IcsCurveType type, IcsLiabilityBucket bucket = IcsLiabilityBucket.General, string set = "")
                    => Interp(new("ICS", ccy, type.ToString(), "", bucket.ToString(), Normalise(set)), time);
                // Presence is checked only in the General bucket with an empty set, which is the
                // key that Ics(type) reads.
                bool HasIcs(IcsCurveType t) => series.ContainsKey(new("ICS", ccy, t.ToString(), "", IcsLiabilityBucket.General.ToString(), ""));

                // An ICS payment at time zero gets a rate of 0 without touching any curve, even if
                // the currency has no series.
                if (g.Key == "ICS" && q.Time == 0)
                    return Output("Time-zero point rate", 0, "rate", "A time-zero cashflow has discount factor 1; no source curve is used.");
                // An ICS liability reads the curve type named by its scenario text, in its own
                // bucket and set. A scenario that is not an IcsCurveType name throws, and the
                // payment is reported as not linked.
                if (g.Key == "ICS" && Liability is not null && IcsLiability is { } liability)
                    return !Enum.TryParse(scenario, out IcsCurveType liabilityType)
                        ? throw new InvalidOperationException("Unknown exact liability scenario.")
                        : Ics(liabilityType, liability.Bucket, liability.CurveSetId);
                // Derivative rows pick one of four ICS curves: 0 is the risk-free curve, and 1, 2
                // and 3 are mean reversion, up and down.
                if (g.Key == "ICS" && Derivative is not null)
                {
                    var parts = scenario.Split(':');
                    // A scenario not of the form "CCY:X", or naming another currency, takes row 0,
                    // the unstressed curve. A matching currency with an unknown suffix throws.
                    var row = parts.Length != 2 || ccy != Normalise(parts[0]) ? 0 : parts[1] switch
                    {
                        "MR" => 1,
                        "Up" => 2,
                        "Down" => 3,
                        _ => throw new InvalidOperationException("Unknown currency-specific derivative scenario."),
                    };
                    // Example: "USD:Up" on a USD payment gives row 2. That is InterestUp if the
                    // USD General bucket holds any Interest* curve, otherwise RfrInterestUp.
                    IcsCurveType[] valuation = [IcsCurveType.RFR, IcsCurveType.InterestMeanReversion, IcsCurveType.InterestUp, IcsCurveType.InterestDown];
                    // Any currency-specific Interest curve selects that family; without one the
                    // scenario curves on the risk-free basis apply.
                    var c = valuation.Skip(1).Any(HasIcs) ? valuation
                        : [IcsCurveType.RFR, IcsCurveType.RfrInterestMeanReversion, IcsCurveType.RfrInterestUp, IcsCurveType.RfrInterestDown];
                    return Ics(c[row]);
                }
                // Assets are discounted at market swap plus a fixed spread. Only the shift on top
                // of that depends on regime and scenario.
                if (Asset is not null)
                {
                    var marketSwap = Curve(CurveType.MarketSwap, CurveScenario.Base);
                    // The spread comes from calibration and is never re-solved here. Bermuda uses
                    // its fixed spread; the NDSR sheet prefers the NDSR audit spread.
                    var pricingSpread = g.Key == "BMA" ? _snapshot.BermudaValuation.FixedPricingSpread
                        : q.Page.Sheet.Name == "ICSNdsrWorkings" ? IcsAsset?.NdsrAudit.PricingSpread ?? Asset.Result.SolvedValuationSpread
                        : Asset.Result.SolvedValuationSpread;
                    // The spread is written as a fixed input, so editing curve nodes changes
                    // yields but never re-solves the spread.
                    var spread = Output("Solved pricing spread (fixed)", pricingSpread, "rate", "Base pricing calibration, held fixed under every stress. The report does not solve a spread.");
                    // This step is the starting point of every asset branch below. The Base and
                    // NdsrBase scenarios return it unchanged.
                    var baseYield = workpaper.Step("Base asset discount yield", Value(marketSwap) + pricingSpread, "{0}+{1}", [marketSwap, spread], "rate",
                        "MarketSwap Base(t) plus the fixed pricing spread.");
                    if (g.Key == "ICS")
                    {
                        // A non-default asset is defined as market swap yield + solved spread; NDSR
                        // adds 75% of that payment-level absolute spread, capped at +150bp and
                        // floored at +40bp, to the spread only.
                        if (q.Page.Sheet.Name == "ICSNdsrWorkings")
                        {
                            // NdsrBase returns the unshocked yield, so only NdsrUp and NdsrDown
                            // reach the increment below.
                            if (scenario is "NdsrBase") return baseYield;
                            string nonDefault;
                            // An asset classification with an explicit non-default spread replaces
                            // the derived spread. The first matching asset id wins.
                            if (Run.IcsAssetClassifications.FirstOrDefault(x => Same(x.AssetId, _id)) is { NonDefaultSpread: { } flat } classification)
                                nonDefault = Output("Flat NDSR shock basis (override)", flat, "rate", classification.Source + "; explicit shock-basis override; not the solved pricing spread.");
                            else
                            {
                                var riskFree = Ics(IcsCurveType.RFR);
                                // Without an override, the spread at this tenor is the base yield
                                // less the ICS risk-free rate at the same tenor. It can be
                                // negative; the next step takes its absolute value.
                                nonDefault = workpaper.Step("Current non-default spread at payment tenor", Value(baseYield) - Value(riskFree), "{0}-{1}", [baseYield, riskFree], "rate",
                                    "Base MarketSwap(t) + fixed solved spread - separate ICS RFR(t).");
                            }
                            var part = Output("NDSR relative spread shock", .75, "fraction", "ICS 2024 calibration: the NDSR increment is 75% of the absolute spread.");
                            // Example: a 1.2% spread gives 0.75 × 1.2% = 0.9%, between the 0.4%
                            // floor and the 1.5% cap.
                            var raw = workpaper.Step("Absolute spread × relative shock", .75 * Math.Abs(Value(nonDefault)), "{0}*ABS({1})", [part, nonDefault], "rate", "Calculation step");
                            // Up is floored at 0.4% and capped at 1.5%; down is only negated. A
                            // 0.3% spread gives raw 0.225%, so up becomes 0.4% and down −0.225%. A
                            // 2.4% spread gives raw 1.8%, so up is capped at 1.5% and down is
                            // −1.8%.
                            var increment = scenario switch
                            {
                                "NdsrUp" => workpaper.Step("Tenor-specific NDSR up increment", Math.Max(.004, Math.Min(.015, Value(raw))), "MAX({0},MIN({1},{2}))",
                                    [Output("NDSR up minimum increment", .004, "rate", "ICS 40 basis-point floor."), Output("NDSR up maximum increment", .015, "rate", "ICS 150 basis-point cap."), raw], "rate", "Calculation step"),
                                "NdsrDown" => workpaper.Step("Tenor-specific NDSR down increment", -Value(raw), "-{0}", [raw], "rate", "Calculation step"),
                                _ => throw new InvalidOperationException("Unknown exact asset NDSR scenario."),
                            };
                            // The increment is added to the whole yield, which is the same as
                            // moving only the spread, since the market swap part is unchanged.
                            return workpaper.Step("NDSR stressed asset discount yield", Value(baseYield) + Value(increment), "{0}+{1}", [baseYield, increment], "rate",
                                "Pricing spread is not recalibrated; projection rates remain unchanged under NDSR.");
                        }
                        // Any asset scenario on an ICS sheet other than the NDSR one must name an
                        // IcsCurveType exactly.
                        if (!Enum.TryParse(scenario, out IcsCurveType icsScenario))
                            throw new InvalidOperationException("Unknown exact asset Interest scenario.");
                        // The yield moves by the ICS curve's change from the risk-free curve only;
                        // the spread stays fixed.
                        var t0 = Ics(IcsCurveType.RFR);
                        // The stressed curve is read in the General bucket with an empty set, the
                        // same key as the risk-free curve it is compared with.
                        var stressed = Ics(icsScenario);
                        var displacement = workpaper.Step("ICS risk-free scenario displacement", Value(stressed) - Value(t0), "{0}-{1}", [stressed, t0], "rate",
                            "Pure risk-free or Interest* family, as used by the model. The exact scenario is kept; no prefix matching.");
                        return workpaper.Step("ICS Interest asset discount yield", Value(baseYield) + Value(displacement), "{0}+{1}", [baseYield, displacement], "rate",
                            "Fixed Base market yield plus tenor-specific ICS risk-free displacement.");
                    }
                    // Shared and Bermuda asset scenarios must be CurveScenario names, such as Base
                    // or an Up/Down value.
                    if (!Enum.TryParse(scenario, out CurveScenario s))
                        throw new InvalidOperationException("Unknown shared/Bermuda scenario.");
                    if (s == CurveScenario.Base) return baseYield;
                    // The shift is measured on the risk-free curve but added to the market swap
                    // yield. Example: risk-free 3% base, 3.5% up, yield 4.2% gives 4.7%.
                    var baseRfr = Curve(CurveType.RFR, CurveScenario.Base);
                    // Both risk-free curves come from the group's own source: BMA curves on
                    // Bermuda sheets and S2 curves otherwise.
                    var scenarioRfr = Curve(CurveType.RFR, s);
                    var shift = workpaper.Step("Risk-free Up/Down displacement", Value(scenarioRfr) - Value(baseRfr), "{0}-{1}", [scenarioRfr, baseRfr], "rate", "Calculation step");
                    return workpaper.Step("Scenario asset discount yield", Value(baseYield) + Value(shift), "{0}+{1}", [baseYield, shift], "rate",
                        "Base MarketSwap + fixed pricing spread + scenario RFR - Base RFR.");
                }
                // Every ICS instrument kind with a capture has returned by now.
                if (g.Key == "ICS")
                    throw new InvalidOperationException("No payment-level calculation was captured for this ICS instrument.");
                // This path serves non-asset rows of the S2 and BMA groups. Their scenario must
                // parse as a CurveScenario.
                if (!Enum.TryParse(scenario, out CurveScenario shared))
                    throw new InvalidOperationException("Unknown exact scenario.");
                // Other instruments use the risk-free curve; Bermuda liabilities the curve type of
                // the valuation evidence, others the one with the volatility adjustment when it
                // is used.
                var type = Liability is null ? CurveType.RFR
                    : g.Key == "BMA" ? _snapshot.BermudaValuation.LiabilityCurveType
                    : Liability.UseVa ? CurveType.RFRVA : CurveType.RFR;
                // The rate is read straight from that curve and scenario, with no spread or
                // displacement.
                return Curve(type, shared);
            }
            // One reconciliation result is kept per currency, scenario (text before " /"), time
            // and captured rate. It holds the rate and time node ids when linked, or nulls, plus
            // the explanation text.
            var evidenceRows = new Dictionary<(string Currency, string Scenario, double Time, double NativeRate), (string? Result, string? Time, string Evidence)>();
            foreach (var r in g)
            {
                // The key drops the text after " /", so components of one scenario at the same
                // time and rate share a single rebuilt rate.
                var key = (Normalise(r.Currency), r.Scenario.Split(" /", StringSplitOptions.None)[0], r.Time, r.NativeRate);
                // Only the first request with a given key is computed. Later ones reuse its
                // evidence in the lineage table.
                if (evidenceRows.ContainsKey(key)) continue;
                try
                {
                    // The time input is created, or reused, before the formula, so it appears in
                    // the graph ahead of any step that depends on it.
                    var timeRef = TimeRef(r.Time);
                    // graph is passed by ref and is the same object Interp writes to, so all steps
                    // for this payment land in one ordered node list.
                    var result = CurveFormula(r, timeRef, ref graph);
                    var liveRate = Value(result);
                    // The allowed gap is the larger of 1e-12 and the captured rate times
                    // LiveTolerance. A non-finite captured or rebuilt rate always fails. On a
                    // mismatch the steps stay in the graph, but the payment cell is not linked.
                    if (!double.IsFinite(r.NativeRate) || !double.IsFinite(liveRate) || Math.Abs(liveRate - r.NativeRate) > Math.Max(1e-12, Math.Abs(r.NativeRate) * LiveTolerance))
                        evidenceRows[key] = (null, null, $"Not linked: the curve arithmetic {liveRate:G17} does not match the captured point rate {r.NativeRate:G17}, which stays a fixed input.");
                    else
                        evidenceRows[key] = (result, timeRef, $"Reconciled: the payment rate is linked to the curve arithmetic above; the cashflow schedule stays fixed.");
                }
                catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or ArithmeticException)
                {
                    // Preserve the authored invalid value instead of regenerating
                    // a rate from a reordered or empty curve.
                    evidenceRows[key] = (null, null, $"Not linked: {ex.Message} The captured point rate stays a fixed input.");
                }
            }
            // The page is named after the group key, so this writes ICSCurves, BMACurves or
            // S2Curves.
            ItemReportSheet curveValues = Page($"{g.Key}Curves", Supporting(SupportedRegime(g.Key + "Curves") ?? g.Key, "curve nodes, interpolation and discount rates"));
            curveValues.Note("Source curve nodes and exact-tenor interpolations are written once and shared by every payment that uses them; each payment has a link below. Linear interpolation of annual rates, flat continuation beyond the end points, fixed pricing spreads and scenario displacements are shown separately. A payment is linked only when the derived rate matches the captured rate. Editing a curve node does not reproject cashflows or reselect interpolation brackets; inconsistent times or invalid inputs give n/a.");
            // The whole graph is written before the lineage table, because the returned map from
            // node id to cell address is needed to build the payment formulas.
            var refs = WriteWorkpaper(curveValues, "Ordered curve arithmetic (shared dependencies)", graph);
            curveValues.Section("Payment-to-curve lineage and reconciliation", "Payment location", "Scenario", "Currency", "Captured point rate", "Excel point rate", "Difference", "Calculation boundary");
            // Every request gets a lineage row, including duplicates that were skipped during
            // reconciliation. Each one looks up its evidence by the same key.
            for (int i = 0; i < g.Count(); i++)
            {
                var r = g.ElementAt(i);
                var key = (Normalise(r.Currency), r.Scenario.Split(" /", StringSplitOptions.None)[0], r.Time, r.NativeRate);
                var evidence = evidenceRows[key];
                if (evidence.Result is not null)
                {
                    // Both ids were produced in this group's graph, so both have cell addresses in
                    // refs.
                    var timeRef = refs[evidence.Time!];
                    var rateRef = refs[evidence.Result];
                    // The payment sheet's column D becomes a live formula. It returns the curve
                    // rate only while the payment's time in column B equals the shared tenor cell,
                    // and n/a otherwise.
                    r.Page.Sheet.Cell(r.Row, 4).FormulaA1 = Numeric($"IF(B{r.Row}={timeRef},{rateRef},\"n/a\")", $"B{r.Row}", timeRef, rateRef); r.Page.MarkCalculation(r.Row, 4);
                    ItemReportSheet.Help(r.Page.Sheet.Cell(r.Row, 4), "Rate linked to " + curveValues.Sheet.Name + ". The payment time must match its exact-tenor lookup. Editing source curves does not regenerate cashflow schedules.");
                }
                // The lineage row stores the payment cell's address as text and the captured rate
                // in column D. The Excel rate and difference columns are left empty for the
                // formulas below.
                int row = curveValues.Row(r.Page.Sheet.Name + "!D" + r.Row.ToString(CultureInfo.InvariantCulture), r.Scenario, r.Currency, r.NativeRate, null, null, ItemReportSheet.Plain(evidence.Evidence));
                // Column E reads the payment's column D. For a linked payment that is the curve
                // formula; for an unlinked one it is whatever that cell already holds.
                curveValues.Sheet.Cell(row, 5).FormulaA1 = Ref(r.Page, r.Row, "D");
                // Column F is Excel minus captured, shown to twelve decimals alongside columns D
                // and E.
                curveValues.Sheet.Cell(row, 6).FormulaA1 = Numeric($"E{row}-D{row}", $"E{row}", $"D{row}"); curveValues.Sheet.Range(row, 4, row, 6).Style.NumberFormat.SetFormat("0.000000000000");
                curveValues.Sheet.Row(row).Height = 42; curveValues.Sheet.Cell(row, 7).Style.Alignment.WrapText = true;
            }
        }
    }

    /// <summary>
    /// Lays a calculation graph out as rows in node order. Inputs show their value; steps show a
    /// live formula built from the cells of their inputs. Returns each node id's column-B address
    /// for callers to link to. An empty graph writes nothing and returns an empty map.
    /// </summary>
    private static Dictionary<string, string> WriteWorkpaper(ItemReportSheet p, string title, CalculationWorkpaper workpaper)
    {
        var refs = new Dictionary<string, string>(StringComparer.Ordinal);
        if (workpaper.Nodes.Count == 0) return refs;
        // Column B holds the Excel value, C the application value, D their difference, and F the
        // calculation text.
        p.Section(title, "Step", "Excel value", "Application value", "Difference", "Unit", "Calculation", "Source");
        foreach (var n in workpaper.Nodes)
        {
            // Inputs get their value in column B and "Input" as calculation text. Steps leave B
            // empty for the formula, and column F is first filled from the expression with node
            // ids, then replaced below.
            int row = p.Row(n.Label, n.Expression is null ? n.NativeValue : null, n.NativeValue, null, n.Unit, n.Expression is null ? "Input" : string.Format(CultureInfo.InvariantCulture, n.Expression, n.Inputs.Cast<object>().ToArray()), ItemReportSheet.Plain(n.Source));
            // refs.Add throws on a repeated node id, so ids must be unique within one graph.
            var cell = Ref(p, row, "B"); refs.Add(n.Id, cell);
            if (n.Expression is null) p.MarkInput(row, 2, n.Source);
            else
            {
                // Every input id must already be in refs, so a node must come after the nodes it
                // uses. Appending to the graph in call order keeps this.
                var inputRefs = n.Inputs.Select(x => refs[x]).ToArray();
                // Placeholders {0}, {1}, ... in the expression are filled with cell addresses in
                // invariant culture. For example, "{0}+{1}" becomes something like B12+B15.
                var formula = string.Format(CultureInfo.InvariantCulture, n.Expression, inputRefs.Cast<object>().ToArray());
                p.Sheet.Cell(row, 2).FormulaA1 = Numeric(formula, inputRefs); p.MarkCalculation(row, 2);
                // The formula is also stored as plain text in column F, so the reference chain
                // stays readable.
                p.Sheet.Cell(row, 6).Value = formula;
            }
            p.Sheet.Cell(row, 4).FormulaA1 = Numeric($"B{row}-C{row}", $"B{row}", $"C{row}");
            // Rates and fractions show as percentages to four decimals; years, multipliers and
            // factors to eight decimals; correlations to two to four decimals; anything else as
            // money. Negatives are red in every format.
            p.Sheet.Range(row, 2, row, 4).Style.NumberFormat.Format = n.Unit is "fraction" or "rate" or "decimal" or "percent" or "%" or "fraction per year" ? "0.0000%;[Red](0.0000%);0.0000%" : n.Unit is "years" or "multiplier" or "factor" or "1 + annual rate" ? "0.00000000;[Red](0.00000000);0.00000000" : n.Unit is "correlation" ? "0.00##;[Red]-0.00##;0.00" : "#,##0.00;[Red](#,##0.00);0.00";
            p.Sheet.Cell(row, 1).Style.Alignment.WrapText = true; p.Sheet.Cell(row, 6).Style.Alignment.WrapText = true; p.Sheet.Cell(row, 7).Style.Alignment.WrapText = true; p.Sheet.Row(row).Height = 48;
            // Column C only records the application value for comparison, so edits there change
            // the difference column and nothing else.
            ItemReportSheet.Help(p.Sheet.Cell(row, 3), "Application value, for comparison only. Not used in any formula.");
        }
        p.Gap(); return refs;
    }

    /// <summary>
    /// Writes the Bermuda valuation page: the method steps, construction tables, discounting
    /// controls, payment rows and the per-scenario reconciliation against application values.
    /// </summary>
    private void WriteBmaValuation(ItemReportSheet p)
    {
        var evidence = _snapshot.BermudaValuation;
        p.Note(evidence.Note);
        // Only the note is shown when the evidence is not reconciled or has no payments.
        if (!evidence.Reconciled || evidence.Payments.Count == 0) return;
        p.Steps(("Keep each Base, Up and Down schedule from the model separately, including any stress-responsive coupons, prepayments or exercise.", evidence.Model),
            ("Resolve the annual spot rate at each payment tenor. The curve sheet shows the source nodes, interpolation, fixed pricing spread and any displacement.", "BMACurves; no effective whole-curve factor"),
            ("Compute DF = 1 / (1 + rate)^time using the model's numerical floor, then cashflow × DF × reporting FX.", "Payment-level live Excel formulas below"),
            ("Sum each exact scenario, apply its fixed scale and price adjustment, subtract Base with the correct NAV sign, then select the adverse maximum.", "BMAValues is downstream of these sums"));
        if (evidence.AssetConstruction.Count > 0)
        {
            p.Objects("Bermuda cashflow construction — base scenario", evidence.AssetConstruction, ["Period", "PaymentDate", "TimeYears", "CouponRate", "CouponCashflow", "PrincipalCashflow", "TotalCashflow"], _currency, "Note");
            // Each optional group is shown only when AssetCashflowFields returns more than two
            // columns for it.
            foreach (var group in new (string Heading, string[] Fields)[]
            {
                ("Principal/prepayment", ["OpeningPrincipal", "ScheduledAmortisation", "Prepayment", "ClosingPrincipal"]),
                ("Default/recovery/fees", ["DefaultPrincipal", "RecoveryCashflow", "UnrecoveredLoss", "PikAccrual", "ServicingFee", "CommitmentFee", "PrepaymentPenalty"]),
                ("Option/contingent payoff", ["OptionExercise", "OptionRedemptionCashflow", "EmbeddedOptionCashflow", "ReferenceCreditLoss", "CatastropheTriggerLoss"]),
                ("Inflation", ["ReferenceIndex", "BaseReferenceIndex", "IndexRatio", "ProjectedInflationRate"])
            })
            {
                var fields = AssetCashflowFields(evidence.AssetConstruction, group.Fields);
                if (fields.Length > 2) p.Objects("Bermuda " + group.Heading, evidence.AssetConstruction, fields, _currency, "Note");
            }
        }
        p.Objects("Bermuda liability construction / Base calibration", evidence.LiabilityConstruction, ["Period", "TimeYears", "UnscaledCashflow", "CalibrationFactor", "CalibratedCashflow", "EscalationFactor", "RunoffFactor", "RampFactor"], _currency, "Note");
        if (evidence.DerivativeConstruction.Count > 0)
        {
            p.Objects("Bermuda contractual legs and scenario coupons", evidence.DerivativeConstruction, ["LegNumber", "Period", "Direction", "Currency", "Notional", "AccrualYears", "BaseProjectedRate", "UpProjectedRate", "DownProjectedRate", "PrincipalCashflow"], "leg currency", "Note");
            // The credit and broader-derivative tables are written only when the derivative input
            // sets the matching flag. The contractual-leg table is written whenever derivative
            // rows exist.
            if (Derivative?.Input.IsCreditDerivative == true)
                p.Objects("Bermuda credit reference cashflow construction", evidence.DerivativeConstruction, ["ReferenceName", "TimeYears", "HazardRate", "RecoveryRate", "SurvivalStart", "SurvivalEnd", "DefaultProbability", "ExpectedScheduledPremium", "ExpectedAccruedPremiumOnDefault", "ExpectedProtectionPayment"], _currency, "Note");
            if (Derivative?.Input.IsBroaderDerivative == true)
                p.Objects("Bermuda contract model — option values held fixed", evidence.DerivativeConstruction, ["EventType", "TimeYears", "BaseUnderlyingPrice", "UpUnderlyingPrice", "DownUnderlyingPrice", "ContractPrice", "StrikePrice", "OptionValue", "OptionDelta", "OptionGamma", "OptionVega"], MoneyUnit, "ValuationNote");
        }
        p.Objects("Bermuda financing/collateral cashflow construction", evidence.FinancingConstruction, ["Period", "EventType", "PaymentDate", "BaseFinancingInterest", "UpFinancingInterest", "DownFinancingInterest", "BaseLendingFee", "BaseCashCollateralRebate", "CollateralTransfer", "BaseCashMarginCashflow", "PrincipalOrCollateralReturn"], _currency, "Note");
        p.Section("Bermuda discounting controls", "Parameter", "Value", "Unit");
        // The floor cell is stored under this sheet's name before the payment rows below are
        // written.
        _discountFloors[p.Sheet.Name] = p.Input("Annual discount-base floor", evidence.DiscountBaseFloor, "1 + annual rate", "Numerical convention of the model; not an economic floor on negative spot rates.", "0.00000000;[Red](0.00000000);0.00000000");
        // Add any payment currency that has no ordinary item exposure.
        foreach (var payment in evidence.Payments) AddFx(p, payment.Currency, payment.ReportingFx);
        p.Gap();
        PaymentHeader(p, "Bermuda cashflows — all three scenarios");
        // Each payment is labelled "scenario / component" and written with its time, amount, rate,
        // discount factor, local value, currency and FX.
        foreach (var row in evidence.Payments)
            Payment(p, row.Scenario + " / " + row.Component, row.TimeYears, row.Amount, row.DiscountRate, row.DiscountFactor, row.LocalPv, row.Currency, row.ReportingFx);
        p.Gap();
        p.Section("Bermuda exact-scenario reconciliation", "Measure", "Excel input / calculation", "Application reference", "Difference");
        foreach (var scenario in evidence.Scenarios)
        {
            // Scale and adjustment are fixed inputs per scenario. Editing curves changes the
            // payment sums but never refits them.
            var scale = p.Input(scenario.Scenario + " cashflow scale (fixed)", scenario.CashflowScale, "multiplier", "Scale from the model; not refitted to an edited curve or application value.", "0.00000000;[Red](0.00000000);0.00000000");
            var adjustment = p.Input(scenario.Scenario + " price adjustment (fixed)", scenario.FixedAdjustment, MoneyUnit, "Additive price adjustment from the model, shown separately; it is not a payment.", "#,##0.00;[Red](#,##0.00);0.00");
            var rawSum = PaymentSum(p, scenario.Scenario, true);
            // Any scenario that is neither "Base" nor "Up" is labelled as the interest-down value.
            var label = scenario.Scenario == "Base" ? "Base value" : scenario.Scenario == "Up" ? "Interest-up value" : "Interest-down value";
            // The scenario value is (sum of that scenario's live payments) × scale + adjustment.
            // It is compared in the row with the recorded application value.
            BmaFormulaRow(p, label, Numeric($"({rawSum})*{scale}+{adjustment}", rawSum, scale, adjustment), scenario.ApplicationValue, "Sum of live discounted Bermuda cashflows with the recorded scale and adjustment.");
        }
        p.Gap();
    }

    // Excel formulas accept a bounded number of arguments. Reduce a
    // labelled audit range in readable intermediate totals rather than creating
    // every individual cashflow as another component row.
    private static string SumEvidenceCells(ItemReportSheet page, string label, List<string> cells)
    {
        // An empty list returns the literal "0" and writes no rows.
        if (cells.Count == 0) return "0";
        var reduced = new List<string>();
        // Each chunk of up to 32 cells becomes one labelled row that sums them, and its column-B
        // reference is collected.
        foreach (var chunk in cells.Chunk(32))
        {
            var row = page.Row(label, null);
            page.Sheet.Cell(row, 2).FormulaA1 = Numeric(string.Join("+", chunk), chunk);
            reduced.Add(Ref(page, row, "B"));
        }
        // Recursion stops when one subtotal is left. 100 cells give rows of 32, 32, 32 and 4, then
        // one more row summing those four, whose reference is returned.
        return reduced.Count == 1 ? reduced[0] : SumEvidenceCells(page, label, reduced);
    }

    // If the curve fragments are unavailable, label the whole charge as an
    // application fixed input rather than multiplying exposure by an implied
    // factor (which would look like a live reconstruction but would track the
    // application value rather than the currently selected curve).
    private void BmaFixedBoundary(ItemReportSheet p, string label, double? reference)
    {
        // Nothing is written when the charge already has a live reconstruction or when there is no
        // application value.
        if (_bmaLive.ContainsKey(label) || reference is null) return;
        // The fixed input and the formula row below carry the same label, so the charge appears
        // once as an input and once as the reconciled formula.
        var cell = p.Input(label + " — application result (fixed input)", reference, MoneyUnit, "The calculation fragments of this charge were not captured, so the application result is a fixed input here, not an exposure × implied-factor reconstruction. Reopen the investigation after recalculating for the detailed calculation.");
        // The formula only references the fixed input cell, so its difference from the application
        // value stays zero unless that cell is edited.
        BmaFormulaRow(p, label, Numeric(cell, cell), reference, "Application result held fixed; the underlying calculation was not captured.");
    }

}
