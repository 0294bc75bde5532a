/*
 * Builds the C-ROSS regulatory curves for each currency row of the CROSS sheet into one
 * RegulatoryCurveBuild, which collects errors, warnings, table rows, curve points and provenance.
 * Build checks and de-duplicates the currencies, then BuildCurrency validates a row's parameters
 * and gets a valuation layer and an interest-rate-risk layer, each either a supplied curve or a
 * window average from MovingAverage. BaseCurve joins each layer to the ultimate rate,
 * PremiumWeight fades the premiums out between t₁ and t₂, and the shock table stresses the risk
 * average and the ultimate rate to give the adverse curves. Every curve is sampled on a yearly
 * grid that also holds t₁ and t₂, giving one table row per tenor and one provenance line per
 * currency.
 */
using System.Globalization;

using MimeNo.Engine.CurveBuilding.Ics;
using MimeNo.Engine.China;
using MimeNo.Models;

namespace MimeNo.Engine.CurveBuilding.Regulatory;

/// <summary>
/// C-ROSS curves, currency by currency: a moving-average valuation curve and the interest-rate-risk curves
/// (base, discount and the adverse scenarios). Each follows its moving average up to t₁ and is joined to the
/// ultimate rate at t₂ by a two-step linear interpolation.
/// </summary>
public static class CrossRegulatoryCurveBuilder
{
    /// <summary>
    /// Names of the output tables that rows are written to through build.Row and build.Table; the
    /// stresses label doubles as the TableId and shock label of the default Annex 3 rows.
    /// </summary>
    public const string TableCurves = "CrossCurves";
    public const string TableAverages = "CrossMovingAverages";
    public const string TableBootstrap = "CrossBootstrap";
    public const string AnnexStresses = "Annex 3 stresses";

    /// <summary>
    /// Returns the build even when some rows fail, so callers read its errors and warnings rather
    /// than catching exceptions for ordinary row problems.
    /// </summary>
    public static RegulatoryCurveBuild Build(RegulatoryCurveData data, DateTime? runValuationDate = null)
    {
        ArgumentNullException.ThrowIfNull(data);

        var build = new RegulatoryCurveBuild();
        // The data's own valuation date wins over the run's; only the date part is kept, so a time
        // of day never hides that day's history.
        DateTime? asOf = (data.ValuationDate ?? runValuationDate)?.Date;
        // Currencies are already trimmed and upper-cased, so "cny " and "CNY" collide here and the
        // second is reported as a duplicate.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var spec in data.Cross)
        {
            string currency = (spec.Currency ?? string.Empty).Trim().ToUpperInvariant();

            if (currency.Length == 0)
            {
                // Empty and duplicate rows are reported as errors and skipped; the remaining
                // currencies are still built.
                build.Error("CURRENCY", "A CROSS row has no Currency.", "CROSS", string.Empty);
                continue;
            }

            if (!seen.Add(currency))
            {
                build.Error("DUPLICATE", $"The CROSS sheet has {currency} more than once.", "CROSS", currency);
                continue;
            }

            // Each currency runs inside build.Guarded, tagged with its currency and the CROSS
            // sheet, so a ModelException thrown for one row is handled there instead of escaping
            // the loop.
            build.Guarded(currency, "CROSS", () => BuildCurrency(data, spec, currency, asOf, build));
        }

        return build;
    }

    /// <summary>
    /// Produces every curve and table row for one currency; the local SegmentFor below captures
    /// data, currency, history, asOf and build, so it can only run after history is looked up.
    /// </summary>
    private static void BuildCurrency(
        RegulatoryCurveData data,
        CrossCurveSpec spec,
        string currency,
        DateTime? asOf,
        RegulatoryCurveBuild build)
    {
        // Any curve a row names must exist.
        data.RequireDeclared(spec.ValuationCurveId, "ValuationCurveId", currency, "CROSS");
        data.RequireDeclared(spec.InterestRiskCurveId, "InterestRiskCurveId", currency, "CROSS");

        // A HistoryCurveId that is named but has no history is fatal for this row, whereas a blank
        // id simply means no history and leaves the supplied curves as the only source.
        var history = data.History(spec.HistoryCurveId);
        if (!string.IsNullOrWhiteSpace(spec.HistoryCurveId) && history is null)
        {
            throw new ModelException(
                "HISTORY_MISSING",
                $"{currency}: there is no curve '{spec.HistoryCurveId.Trim()}' (HistoryCurveId) on the CurveHistory sheet.",
                "CROSS");
        }

        // t₁ lies between 1 and 60 years, t₂ after t₁ and at most 150 years; the ultimate rate lies in
        // (−5%, 20%).
        double t1 = spec.T1Years;
        double t2 = spec.T2Years;
        double ultimate = spec.UltimateRate;
        double maxMaturity = spec.MaxMaturityYears;
        Guard.Require(double.IsFinite(t1) && t1 >= 1 && t1 <= 60, "T1", $"{currency}: T1Years must be between 1 and 60.", "CROSS");
        Guard.Require(double.IsFinite(t2) && t2 > t1 && t2 <= 150, "T2", $"{currency}: T2Years must be after T1Years ({t1:0.#}Y) and at most 150.", "CROSS");
        Guard.Require(double.IsFinite(ultimate) && ultimate > -0.05 && ultimate < 0.20, "ULTIMATE_RATE", $"{currency}: UltimateRate must be an annual rate such as 0.045.", "CROSS");
        Guard.Require(double.IsFinite(maxMaturity) && maxMaturity >= 1 && maxMaturity <= 200, "MAX_MATURITY", $"{currency}: MaxMaturityYears must be between 1 and 200.", "CROSS");
        Guard.Require(spec.ValuationWindowDays is >= 1 and <= 5000, "WINDOW", $"{currency}: ValuationWindowDays must be between 1 and 5,000.", "CROSS");
        Guard.Require(spec.InterestRiskWindowDays is >= 1 and <= 5000, "WINDOW", $"{currency}: InterestRiskWindowDays must be between 1 and 5,000.", "CROSS");
        Guard.Require(double.IsFinite(spec.InterestRiskPremiumBps) && Math.Abs(spec.InterestRiskPremiumBps) <= 500, "PREMIUM", $"{currency}: InterestRiskPremiumBps must be basis points between −500 and 500.", "CROSS");
        Guard.Require(double.IsFinite(spec.ValuationPremiumBps) && Math.Abs(spec.ValuationPremiumBps) <= 500, "PREMIUM", $"{currency}: ValuationPremiumBps must be basis points between −500 and 500.", "CROSS");

        // A supplied moving-average curve with rates wins over the curve history's window average; without
        // either the curve is missing.
        var valuation = SegmentFor("valuation", spec.ValuationCurveId, spec.ValuationWindowDays);
        var interestRisk = SegmentFor("interest rate risk", spec.InterestRiskCurveId, spec.InterestRiskWindowDays);

        // With neither layer there is nothing to sample, so the currency is only warned about and
        // produces no rows, points or provenance.
        if (valuation is null && interestRisk is null)
        {
            build.Warning(
                "NO_MARKET_DATA",
                $"{currency} is not built: its CROSS row names no curve history (HistoryCurveId) and no moving-average curve with rates (ValuationCurveId, InterestRiskCurveId).",
                "CROSS",
                currency);
            return;
        }

        // A curve that ends before t₂ is warned about, not refused: beyond its last node the last rate is used flat.
        foreach (var segment in new[] { valuation, interestRisk })
        {
            // The 1e-9 tolerance keeps a curve whose last node sits at t₂ from being flagged
            // because of rounding.
            if (segment is not null && segment.Nodes[^1].Tenor < t2 - 1e-9)
            {
                build.Warning(
                    "SHORT_CURVE",
                    FormattableString.Invariant($"{currency}: '{segment.Id}' ends at {segment.Nodes[^1].Tenor:0.##}Y, before T2 ({t2:0.#}Y); the transition uses its last rate flat beyond it (ChinaBond's curve runs to 50 years)."),
                    "CROSS",
                    currency);
            }
        }

        if (valuation is null)
        {
            build.Warning(
                "NO_VALUATION_CURVE",
                $"{currency}: no valuation curve (no {spec.ValuationWindowDays}-day average); the life insurance risk uses the Discount curve.",
                "CROSS",
                currency);
        }

        if (interestRisk is null)
        {
            build.Warning(
                "NO_RISK_CURVE",
                $"{currency}: no interest rate risk curves (no {spec.InterestRiskWindowDays}-day average); the interest rate risk uses the run's risk-free curve.",
                "CROSS",
                currency);
        }

        // The shock table: the requested one, else the Annex 3 stresses.
        List<RegShockRow> table;
        string shockLabel;
        if (!string.IsNullOrWhiteSpace(spec.ShockTableId))
        {
            // Rows with a non-finite maturity are dropped and the rest sorted by maturity so the
            // stress columns below are read in ascending order of maturity.
            table = data.ShockTable(spec.ShockTableId).Where(r => double.IsFinite(r.MaturityYears)).OrderBy(r => r.MaturityYears).ToList();
            Guard.Require(table.Count > 0, "SHOCK_TABLE", $"{currency}: there is no shock table '{spec.ShockTableId.Trim()}' on the ShockTables sheet.", "ShockTables");
            shockLabel = $"shock table '{spec.ShockTableId.Trim()}'";
        }
        else
        {
            // The default table is built from the Annex 3 factors; the Down factor is stored
            // negated in DownRelative, and Down below subtracts that column's value.
            table = CrossFactors.AdverseStresses
                .Select(x => new RegShockRow
                {
                    TableId = AnnexStresses,
                    MaturityYears = x.Years,
                    UpRelative = x.Up,
                    DownRelative = -x.Down,
                })
                .ToList();
            shockLabel = AnnexStresses;
        }

        // Basis points become decimal rates: 50 bp gives 0.005.
        double riskPremium = spec.InterestRiskPremiumBps * 1e-4;
        double valuationPremium = spec.ValuationPremiumBps * 1e-4;

        // The valuation curve: the moving average to t₁, then the two-step transition to the ultimate rate.
        Func<double, double> base0 = valuation is null ? null : BaseCurve(valuation.Rate, t1, t2, ultimate);

        // The interest-rate-risk base curve, built the same way from its own moving average.
        Func<double, double> base1 = interestRisk is null ? null : BaseCurve(interestRisk.Rate, t1, t2, ultimate);

        // The premiums fade with maturity: with t₁ = 20, t₂ = 60 and a 50 bp premium, the added
        // rate is 0.005 at 20Y, 0.0025 at 40Y and 0 from 60Y on.
        double prem(double t) => valuationPremium * PremiumWeight(t, t1, t2);
        double premRisk(double t) => riskPremium * PremiumWeight(t, t1, t2);

        // The stressed curves: the shocks apply to the moving average (and to the ultimate rate at t₂), the
        // shocked average is joined to the shocked ultimate rate, and the risk premium is added on top.
        Func<double, double> up0 = null;
        Func<double, double> down0 = null;
        Func<double, double> upCurve = null;
        Func<double, double> downCurve = null;
        // Adverse curves exist only for the interest-rate-risk layer; the valuation layer is never
        // stressed.
        if (interestRisk is not null)
        {
            // Every column the table gives, by maturity; each stress applies what it carries.
            List<(double, double)> Column(Func<RegShockRow, double> select) =>
                table.Select(r => (r.MaturityYears, select(r))).ToList();

            var upRel = Column(r => r.UpRelative);
            var upAbs = Column(r => r.UpAbsoluteBps);
            var downRel = Column(r => r.DownRelative);
            var downAbs = Column(r => r.DownAbsoluteBps);
            var floors = table.Where(r => r.DownFloor is { } f && double.IsFinite(f))
                .Select(r => (r.MaturityYears, r.DownFloor!.Value)).ToList();

            // The shocks are read at min(t, t₂), so beyond t₂ every tenor keeps the t₂ shock; with
            // r = 0.03, a relative up shock of 0.2 and no absolute shock, the stressed rate is
            // 0.036.
            double Up(double r, double t)
            {
                double td = Math.Min(t, t2);
                return r * (1 + RegulatoryCurveMath.Interpolate(upRel, td)) + RegulatoryCurveMath.Interpolate(upAbs, td) * 1e-4;
            }

            // When the table has floors, the result is held between the floor and the unstressed
            // rate: r = 0.02, s = 0.01 and a floor of 0.015 give 0.015, and a floor above r gives
            // r itself.
            double Down(double r, double t)
            {
                double td = Math.Min(t, t2);
                double s = r * (1 - RegulatoryCurveMath.Interpolate(downRel, td)) - RegulatoryCurveMath.Interpolate(downAbs, td) * 1e-4;
                return floors.Count > 0 ? Math.Min(r, Math.Max(s, RegulatoryCurveMath.Interpolate(floors, td))) : s;
            }

            Func<double, double> averageRate = interestRisk.Rate;
            up0 = t => Up(averageRate(t), t);
            down0 = t => Down(averageRate(t), t);
            // The ultimate rate is stressed with the t₂ shock, so the shocked average is joined to
            // a shocked ultimate rather than to the unstressed one.
            upCurve = BaseCurve(up0, t1, t2, Up(ultimate, t2));
            downCurve = BaseCurve(down0, t1, t2, Down(ultimate, t2));
        }

        // The risk premium is added after the transition, so it fades to nothing at t₂ on the
        // adverse curves as well.
        Func<double, double> adverseUp = upCurve is null ? null : (t => upCurve(t) + premRisk(t));
        Func<double, double> adverseDown = downCurve is null ? null : (t => downCurve(t) + premRisk(t));

        // The source string and the method text end up in every curve point's Source and in the
        // provenance line.
        const string source = "Curve builder — C-ROSS (Annexes 1 and 3: moving-average government curve, two-step interpolation, ultimate rate) 1.0";
        string method = FormattableString.Invariant($"to {t1:0.#}Y, Annex 1 transition to {ultimate:0.00%} after {t2:0.#}Y");

        // The node grid: yearly out to MaxMaturityYears, plus t₁ and t₂ as nodes of their own.
        var grid = RegulatoryCurveMath.Grid(maxMaturity, 1, false);
        foreach (double node in new[] { t1, t2 })
        {
            if (node <= maxMaturity + 1e-9 && !grid.Any(g => Math.Abs(g - node) < 1e-9))
            {
                grid.Add(node);
            }
        }
        grid.Sort();

        bool anyNegative = false;
        foreach (double t in grid)
        {
            // The segment label follows BaseCurve's own branches: up to t₁ the average, up to t₂
            // the transition, beyond it the ultimate rate.
            string segment = t <= t1 + 1e-9 ? "Moving average" : t <= t2 + 1e-9 ? "Transition" : "Ultimate";
            double? valuationRate = null;
            if (base0 is not null)
            {
                // The valuation rate is the joined curve plus the fading valuation premium.
                valuationRate = base0(t) + prem(t);
                build.RegimeCurves.Add(Point(currency, "Valuation", t, valuationRate.Value,
                    FormattableString.Invariant($"{source}; Annex 1 valuation curve: {valuation!.Text} {method} + {spec.ValuationPremiumBps:0.##} bp to {t1:0.#}Y")));
            }
            double? riskFree = null;
            double? riskRate = null;
            if (base1 is not null)
            {
                // RiskFree is the bare base curve; Discount is the same curve with the fading risk
                // premium added.
                double b = base1(t);
                riskFree = b;
                riskRate = b + premRisk(t);
                build.RegimeCurves.Add(Point(currency, "RiskFree", t, b,
                    $"{source}; Annex 3 base curve: {interestRisk!.Text} {method}"));
                build.RegimeCurves.Add(Point(currency, "Discount", t, riskRate.Value,
                    FormattableString.Invariant($"{source}; Annex 3 base scenario: base curve + {spec.InterestRiskPremiumBps:0.##} bp to {t1:0.#}Y, falling linearly to nothing at {t2:0.#}Y")));
            }
            double? adverseUpRate = null;
            double? adverseDownRate = null;
            // Both adverse curves are built together, so checking both only keeps the null checks
            // plain.
            if (adverseUp is not null && adverseDown is not null)
            {
                adverseUpRate = adverseUp(t);
                adverseDownRate = adverseDown(t);
                build.RegimeCurves.Add(Point(currency, "AdverseUp", t, adverseUpRate.Value,
                    $"{source}; Annex 3 rising scenario: {shockLabel}"));
                build.RegimeCurves.Add(Point(currency, "AdverseDown", t, adverseDownRate.Value,
                    $"{source}; Annex 3 falling scenario: {shockLabel}"));
            }

            // Only the valuation and risk-free rates are checked; a null rate does not match the
            // pattern, and the adverse curves are not checked.
            if (valuationRate is < 0 || riskFree is < 0)
            {
                anyNegative = true;
            }

            // One row per tenor.
            build.Row(TableCurves, ModelRow.Of(
                ("currency", currency), ("tenor", t), ("segment", segment),
                ("valuationAverage", valuation is null || t > t2 + 1e-9 ? null : valuation.Rate(t)),
                ("valuationBase", base0 is null ? null : base0(t)), ("valuationPremium", base0 is null ? null : prem(t)),
                ("valuation", valuationRate),
                ("riskAverage", interestRisk is null || t > t2 + 1e-9 ? null : interestRisk.Rate(t)),
                ("riskFree", riskFree), ("riskPremium", base1 is null ? null : premRisk(t)), ("discount", riskRate),
                ("adverseUp", adverseUpRate), ("adverseDown", adverseDownRate)));
        }

        // One warning per currency, however many tenors are negative.
        if (anyNegative)
        {
            build.Warning(
                "NEGATIVE_RATE",
                $"{currency}: the base curve is negative at some terms; check the curve history.",
                "CROSS",
                currency);
        }

        // The provenance line naming both segments' sources and the rates at the ten-year tenor.
        var parts = new List<string>();
        if (base0 is not null)
        {
            // The 10Y rates are shown with the same premium the curve uses, so the line matches
            // the Valuation points at that tenor.
            parts.Add(FormattableString.Invariant($"valuation: {valuation!.Text} {method} + {spec.ValuationPremiumBps:0.##} bp (10Y {base0(10) + prem(10):0.0000%})"));
        }

        if (base1 is not null)
        {
            parts.Add(FormattableString.Invariant($"interest rate risk: {interestRisk!.Text} {method}, + {spec.InterestRiskPremiumBps:0.##} bp (10Y {base1(10):0.0000%} base, {base1(10) + premRisk(10):0.0000%} discount)"));
        }

        if (adverseUp is not null && adverseDown is not null)
        {
            // The ultimate rates are read at t₂ + 1, beyond t₂, where BaseCurve returns the
            // shocked ultimate and the premium weight is already 0.
            parts.Add(FormattableString.Invariant($"adverse: {shockLabel} (10Y {adverseUp(10):0.0000%} / {adverseDown(10):0.0000%}; ultimate {adverseUp(t2 + 1):0.000%} / {adverseDown(t2 + 1):0.000%})"));
        }

        build.Provenance.Add((currency, string.Join("; ", parts)));

        // One moving-average layer: the supplied curve when it has rates, else the window average of the
        // curve history, else nothing.
        Segment SegmentFor(string purpose, string readyId, int window)
        {
            if (!string.IsNullOrWhiteSpace(readyId))
            {
                string id = readyId.Trim();
                var quotes = data.Curve(id);
                if (quotes.Count == 0)
                {
                    build.Warning(
                        "NO_MARKET_DATA",
                        $"{currency}: there are no rates for the {purpose} curve '{id}' on the MarketCurves sheet" + (history is null ? "." : $"; the {window}-day moving average of '{history.CurveId}' is used instead."),
                        "MarketCurves",
                        currency);
                }
                else
                {
                    // The supplied quotes are bootstrapped to zero rates, and the bootstrap is
                    // recorded in the CrossBootstrap table for this currency.
                    var zeros = RegulatoryCurveMath.Zeros(quotes, id, build.Table(TableBootstrap), currency);
                    string quotesCurrency = RegulatoryCurveMath.CurrencyOf(quotes);
                    // A curve in another currency is only warned about; its rates are still used.
                    if (quotesCurrency.Length > 0 && quotesCurrency != currency)
                    {
                        build.Warning(
                            "CURVE_CURRENCY",
                            $"The {currency} row uses the {purpose} curve '{id}', which is in {quotesCurrency}.",
                            "CROSS",
                            currency);
                    }

                    return new Segment(t => RegulatoryCurveMath.Interpolate(zeros, t), zeros, "'" + id + "' (a supplied moving average)", id);
                }
            }

            if (history is null)
            {
                return null;
            }

            // The average is taken over the latest days with rates on or before asOf, as set in
            // Build.
            var ma = MovingAverage(history, window, asOf);
            var nodes = ma.Nodes;
            int days = ma.Days;
            var first = ma.First;
            var last = ma.Last;

            // A short history is not fatal: the average of however many days exist is used and a
            // warning names the gap.
            if (days < window)
            {
                build.Warning(
                    "HISTORY_SHORT",
                    FormattableString.Invariant($"{currency}: curve history '{history.CurveId}' has {days} day(s) with rates up to {last:yyyy-MM-dd}; the {purpose} average should cover {window}. The average of the days there are is used."),
                    "CurveHistory",
                    currency);
            }

            string curveCurrency = (history.Currency ?? string.Empty).Trim().ToUpperInvariant();
            if (curveCurrency.Length > 0 && curveCurrency != currency)
            {
                build.Warning(
                    "CURVE_CURRENCY",
                    $"The {currency} row uses curve history '{history.CurveId}', which is in {curveCurrency}.",
                    "CROSS",
                    currency);
            }

            // Every averaged maturity is recorded in the averages table with the span of days
            // behind it.
            foreach (var (tenor, rate) in nodes)
            {
                build.Row(TableAverages, ModelRow.Of(
                    ("currency", currency),
                    ("purpose", purpose),
                    ("curveId", history.CurveId),
                    ("tenor", tenor),
                    ("days", days),
                    ("firstDate", first.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)),
                    ("lastDate", last.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)),
                    ("averageSpot", rate)));
            }

            return new Segment(
                t => RegulatoryCurveMath.Interpolate(nodes, t),
                nodes,
                FormattableString.Invariant($"{days}-day moving average of '{history.CurveId}' ({first:yyyy-MM-dd} to {last:yyyy-MM-dd})"),
                history.CurveId);
        }
    }

    /// <summary>
    /// The trailing window of one curve history, averaged per maturity over the latest days with rates up to
    /// the valuation date.
    /// </summary>
    public static (List<(double Tenor, double Rate)> Nodes, int Days, DateTime First, DateTime Last) MovingAverage(RegCurveHistory history, int window, DateTime? asOf)
    {
        ArgumentNullException.ThrowIfNull(history);
        Guard.Require(window >= 1, "WINDOW", $"Curve history '{history.CurveId}': the moving-average window must be at least one day.", "CROSS");

        // A day entered twice would count twice, so it is refused.
        DateTime? duplicated = history.Days.GroupBy(d => d.Date.Date).Where(g => g.Count() > 1).Select(g => (DateTime?)g.Key).FirstOrDefault();
        if (duplicated.HasValue)
        {
            throw new ModelException(
                "HISTORY_DATE",
                FormattableString.Invariant($"Curve history '{history.CurveId}' has {duplicated.Value:yyyy-MM-dd} more than once."),
                "CurveHistory");
        }

        // Sorting newest first makes Take(window) keep the latest days.
        var days = history.Days
            .Where(d => asOf is null || d.Date.Date <= asOf.Value)
            .OrderByDescending(d => d.Date)
            .Select(d => (Date: d.Date, Quotes: history.Quotes(d)))
            .Where(d => d.Quotes.Count > 0)
            .Take(window)
            .ToList();

        Guard.Require(days.Count > 0, "HISTORY_EMPTY", asOf is null
            ? $"Curve history '{history.CurveId}' has no day with rates."
            : $"Curve history '{history.CurveId}' has no day with rates on or before {asOf:yyyy-MM-dd}.", "CurveHistory");

        // Only finite, positive, distinct maturities are averaged, in ascending order.
        var maturities = history.Maturities.Where(m => double.IsFinite(m) && m > 0).Distinct().OrderBy(m => m).ToList();
        Guard.Require(maturities.Count > 0, "HISTORY_MATURITIES", $"Curve history '{history.CurveId}' has no maturities.", "CurveHistory");

        var sums = new double[maturities.Count];
        foreach (var (date, quotes) in days)
        {
            // Each day is bootstrapped on its own and read at every maturity, so days quoted on
            // different tenors still add up maturity by maturity.
            var zeros = RegulatoryCurveMath.Zeros(quotes, FormattableString.Invariant($"{history.CurveId} {date:yyyy-MM-dd}"));

            for (int i = 0; i < maturities.Count; i++)
            {
                sums[i] += RegulatoryCurveMath.Interpolate(zeros, maturities[i]);
            }
        }

        // Each node is the plain mean over the days used: 0.030, 0.031 and 0.032 at 10Y over three
        // days give 0.031.
        var nodes = maturities.Select((m, i) => (m, sums[i] / days.Count)).ToList();
        return (nodes, days.Count, days[^1].Date.Date, days[0].Date.Date);
    }

    /// <summary>
    /// The premium weight: 1 up to t₁, 0 from t₂, linear between.
    /// </summary>
    public static double PremiumWeight(double t, double t1, double t2)
    {
        if (t <= t1)
        {
            return 1;
        }

        // Between the two points the weight falls linearly: t₁ = 20, t₂ = 60 and t = 40 give (60 −
        // 40) / 40 = 0.5.
        return t >= t2 ? 0 : (t2 - t) / (t2 - t1);
    }

    /// <summary>
    /// The average up to t₁, the ultimate rate after t₂, and between them the two-step blend of the average
    /// with the line from the average at t₁ to the ultimate rate.
    /// </summary>
    public static Func<double, double> BaseCurve(Func<double, double> average, double t1, double t2, double ultimate)
    {
        ArgumentNullException.ThrowIfNull(average);

        // The average at t₁ is read once, when the curve is built, and anchors the line towards
        // the ultimate rate.
        double a1 = average(t1);

        return t =>
        {
            if (t <= t1)
            {
                return average(t);
            }

            if (t > t2)
            {
                return ultimate;
            }

            double a = (t - t1) / (t2 - t1);
            // The weight a runs from 0 at t₁ to 1 at t₂, so the curve meets the average at t₁ and
            // the ultimate rate at t₂; with t₁ = 20, t₂ = 60, a₁ = 0.03, ultimate 0.045 and an
            // average of 0.035 at 40Y, a = 0.5 gives 0.0375 × 0.5 + 0.035 × 0.5 = 0.03625.
            return (a1 + (ultimate - a1) * a) * a + average(t) * (1 - a);
        };
    }

    /// <summary>
    /// Every point is tagged with the CROSS regime and its currency as key, and its rate goes
    /// through RegulatoryCurveMath.Round before it is stored.
    /// </summary>
    private static MimeNo.Models.RegimeCurvePoint Point(string currency, string type, double t, double rate, string source) =>
        new()
        {
            Regime = "CROSS",
            Key = currency,
            CurveType = type,
            TenorYears = t,
            Rate = RegulatoryCurveMath.Round(rate),
            Source = source,
        };

    /// <summary>One piecewise-linear segment of a curve: its evaluation, its nodes and its provenance.</summary>
    private sealed record Segment(Func<double, double> Rate, List<(double Tenor, double Rate)> Nodes, string Text, string Id);
}
