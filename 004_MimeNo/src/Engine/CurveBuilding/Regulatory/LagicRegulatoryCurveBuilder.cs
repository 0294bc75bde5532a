/*
 * Builds the LAGIC liability curves for each currency from regulatory curve data. Build walks the
 * LAGIC rows, rejects blank or repeated currencies, and passes each remaining row to BuildCurrency
 * inside build.Guarded. BuildCurrency bootstraps the government curve into zero rates and checks
 * the row's inputs. It then extends the spot curve past the last observable point, picks an
 * illiquidity premium, and layers that premium onto one-year forward rates through AddToForwards.
 * All output goes into the shared RegulatoryCurveBuild: curve points, rows in the LagicCurves and
 * LagicBootstrap tables, messages, and one provenance line per built currency.
 */
namespace MimeNo.Engine.CurveBuilding.Regulatory;

using System.Globalization;
using MimeNo.Models;
using Guard = MimeNo.Engine.CurveBuilding.Ics.Guard;
using ModelRow = MimeNo.Engine.CurveBuilding.Ics.ModelRow;

// LAGIC — the contract-currency liability curves. Three blocks:
//
//  Observed  maturity up to the last observable point (LastObservableYears).
//  Ultimate  from UltimateYears on, when an ultimate rate is declared.
//  Extrapolated  the residual maturities up to the maximum maturity.
//
// The ultimate rate and the grading term travel with each currency. With an
// ultimate rate, the spot rate is graded linearly from the last observable
// spot rate to the ultimate rate at UltimateYears and held there. Left
// blank, the one-year forward at the last observable point is held flat.
//
// The Discount curve adds an illiquidity premium to the risk-free one-year
// forward rates. The premium is a share of a reference spread, floored at
// zero and capped — min(cap; max(0; share × R)). A currency declares it one
// of four ways, first declared wins: IlliquidityPremiumBps — a fixed premium
// in basis points; ReferenceSpreadBps + SpreadShare — R given directly in
// basis points; SpreadCurveId + SpreadShare on a spread curve — R is its
// spread at ReferenceTenorYears; or SpreadCurveId on a zero curve — R is its
// zero rate at ReferenceTenorYears less the government spot rate at the same
// tenor. The premium is held flat over PremiumYears and then steps to the
// long-term premium (LongTermPremiumBps). A currency with none of the four
// gets a RiskFree curve only (no Discount curve), and a warning says so.
public static class LagicRegulatoryCurveBuilder
{
    /// <summary>
    /// Name of the table that gets one row per currency and grid tenor. Each row holds the segment,
    /// both curves, and the premium split into its forward and spot parts.
    /// </summary>
    public const string TableCurves = "LagicCurves";
    /// <summary>
    /// Name of the table given to RegulatoryCurveMath.Zeros for the government curve, and also for
    /// the spread curve when that is a zero curve.
    /// </summary>
    public const string TableBootstrap = "LagicBootstrap";

    /// <summary>
    /// Returns the single build object that every currency row writes into, along with the messages
    /// raised along the way.
    /// </summary>
    public static RegulatoryCurveBuild Build(RegulatoryCurveData data)
    {
        ArgumentNullException.ThrowIfNull(data);

        var build = new RegulatoryCurveBuild();
        var built = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var spec in data.Lagic)
        {
            // Currency is trimmed and upper-cased invariantly, so " aud" and "AUD" become one key;
            // a null currency counts as empty.
            var currency = (spec.Currency ?? string.Empty).Trim().ToUpperInvariant();
            if (currency.Length == 0)
            {
                build.Error("CURRENCY", "A LAGIC row has no Currency.", "LAGIC", string.Empty);
                continue;
            }

            // Only the first row for a currency is built; later rows for it are reported as errors
            // and skipped.
            if (!built.Add(currency))
            {
                build.Error("DUPLICATE", $"The LAGIC sheet has {currency} more than once.", "LAGIC", currency);
                continue;
            }

            // Each currency runs inside build.Guarded, labelled with its code and the LAGIC sheet
            // name.
            build.Guarded(currency, "LAGIC", () => BuildCurrency(data, spec, currency, build));
        }

        return build;
    }

    /// <summary>
    /// Turns a spot curve and a premium function into a new spot curve whose one-year forwards
    /// carry the premium. The returned function walks [0, t] in steps that end on whole years, and
    /// also at premiumYears when a step straddles it. Each step's forward has the premium at its
    /// start added, its log growth is weighted by its length, and the sum is annualized over t.
    /// Example: spot flat at 3% with a premium of 0.5% everywhere gives 3.5% at any t.
    /// </summary>
    public static Func<double, double> AddToForwards(Func<double, double> spot, Func<double, double> premium, double premiumYears)
    {
        ArgumentNullException.ThrowIfNull(spot);
        ArgumentNullException.ThrowIfNull(premium);

        return observation =>
        {
            // A non-positive or NaN tenor skips the walk, since the negated comparison also
            // catches NaN; it returns the spot rate plus the premium at zero.
            if (!(observation > 0))
            {
                return spot(observation) + premium(0);
            }

            // Growth factor (1 + s)^t, taken as 1 at t ≤ 0 so that the first step divides by 1.
            static double Growth(Func<double, double> spotRate, double time) => time <= 0 ? 1 : Math.Pow(1 + spotRate(time), time);

            var logFactors = 0.0;
            var start = 0.0;
            // The 1e-12 tolerance keeps the loop from adding a near-zero step when start lands
            // just short of observation through rounding.
            while (start < observation - 1e-12)
            {
                // The 1e-9 nudge lifts a start that is a hair below a whole year up to it, so the
                // next end is the following year rather than a sliver. Example: premiumYears 2.5
                // and t 4 give the steps [0,1], [1,2], [2,2.5], [2.5,3], [3,4].
                var end = Math.Min(observation, Math.Floor(start + 1e-9) + 1);
                if (start < premiumYears - 1e-12 && end > premiumYears + 1e-12)
                {
                    end = premiumYears;
                }

                // Annual forward rate over [start, end]: (G(end)/G(start))^(1/(end−start)) − 1.
                var discreteForward = Math.Pow(Growth(spot, end) / Growth(spot, start), 1 / (end - start)) - 1;
                // The premium is sampled at the step's start; because the walk splits at
                // premiumYears, every step lies wholly on one side of it.
                logFactors += (end - start) * Math.Log(1 + discreteForward + premium(start));
                start = end;
            }

            return Math.Exp(logFactors / observation) - 1;
        };
    }

    /// <summary>
    /// Example: a share of 0.33 and a reference spread of 150 bp give 49.5 bp. At 200 bp the
    /// product of 66 bp is cut to a 50 bp cap, and a negative spread gives 0.
    /// </summary>
    public static double StandardPremium(double referenceSpread, double share, double cap) => Math.Min(cap, Math.Max(0, share * referenceSpread));

    // ------------------------------------------------------------------

    private static void BuildCurrency(RegulatoryCurveData data, LagicCurveSpec spec, string currency, RegulatoryCurveBuild build)
    {
        // Both curve ids go through RequireDeclared before any quotes are read.
        data.RequireDeclared(spec.GovernmentCurveId, "GovernmentCurveId", currency, "LAGIC");
        data.RequireDeclared(spec.SpreadCurveId, "SpreadCurveId", currency, "LAGIC");

        // A blank government id yields an empty list. A missing id and a curve with no rates
        // therefore both end here, with a warning and no curves for the currency.
        var quotes = string.IsNullOrWhiteSpace(spec.GovernmentCurveId) ? new List<RegMarketQuote>() : data.Curve(spec.GovernmentCurveId);
        if (quotes.Count == 0)
        {
            build.Warning("NO_MARKET_DATA", string.IsNullOrWhiteSpace(spec.GovernmentCurveId)
                ? $"{currency} is not built: its LAGIC row names no government curve."
                : $"{currency} is not built: there are no rates for government curve '{spec.GovernmentCurveId}' on the MarketCurves sheet.",
                "MarketCurves", currency);
            return;
        }

        // Bootstrapped government zeros as (tenor, rate) pairs; the last pair is read below as the
        // end of the curve.
        var government = RegulatoryCurveMath.Zeros(quotes, spec.GovernmentCurveId, build.Table(TableBootstrap), currency);
        var quotedIn = RegulatoryCurveMath.CurrencyOf(quotes);
        // A government curve quoted in another currency only raises a warning, and the build goes
        // on using it.
        if (quotedIn.Length > 0 && quotedIn != currency)
        {
            build.Warning("CURVE_CURRENCY", $"The {currency} row uses government curve '{spec.GovernmentCurveId}', which is in {quotedIn}.", "LAGIC", currency);
        }

        var lop = spec.LastObservableYears;
        // Each Guard.Require below states the allowed range of one numeric input. The
        // UltimateYears check requires a value above lop, which keeps the grading denominator in
        // RiskFree positive.
        Guard.Require(double.IsFinite(lop) && lop >= 1 && lop <= 100, "LAST_OBSERVABLE", $"{currency}: LastObservableYears must be between 1 and 100.", "LAGIC");
        var maxMaturity = spec.MaxMaturityYears;
        Guard.Require(double.IsFinite(maxMaturity) && maxMaturity >= 1 && maxMaturity <= 200, "MAX_MATURITY", $"{currency}: MaxMaturityYears must be between 1 and 200.", "LAGIC");
        // The graded-in ultimate rate and its grading term are per currency
        // and optional: blank holds the last one-year forward rate flat.
        double? ultimateRate = null;
        if (spec.UltimateRate is { } ultimateInput)
        {
            ultimateRate = ultimateInput;
            Guard.Require(double.IsFinite(ultimateInput) && ultimateInput > -0.05 && ultimateInput < 0.2, "ULTIMATE_RATE", $"{currency}: UltimateRate must be an annual rate such as 0.04.", "LAGIC");
            // UltimateYears is checked only when an ultimate rate is given, because only then does
            // RiskFree read it.
            Guard.Require(double.IsFinite(spec.UltimateYears) && spec.UltimateYears > lop && spec.UltimateYears <= 200, "ULTIMATE_YEARS",
                $"{currency}: UltimateYears must be after the last observable point ({lop:0.#}Y).", "LAGIC");
        }

        Guard.Require(double.IsFinite(spec.SpreadShare) && spec.SpreadShare >= 0 && spec.SpreadShare <= 2, "SPREAD_SHARE", $"{currency}: SpreadShare must be a share such as 0.33.", "LAGIC");
        Guard.Require(double.IsFinite(spec.PremiumCapBps) && spec.PremiumCapBps >= 0 && spec.PremiumCapBps <= 1000, "PREMIUM_CAP", $"{currency}: PremiumCapBps must be basis points between 0 and 1,000.", "LAGIC");
        Guard.Require(double.IsFinite(spec.PremiumYears) && spec.PremiumYears > 0 && spec.PremiumYears <= 100, "PREMIUM_YEARS", $"{currency}: PremiumYears must be between 0 and 100.", "LAGIC");
        Guard.Require(double.IsFinite(spec.LongTermPremiumBps) && Math.Abs(spec.LongTermPremiumBps) <= 500, "LONG_TERM_PREMIUM", $"{currency}: LongTermPremiumBps must be basis points between −500 and 500.", "LAGIC");
        Guard.Require(double.IsFinite(spec.ReferenceTenorYears) && spec.ReferenceTenorYears > 0 && spec.ReferenceTenorYears <= 50, "REFERENCE_TENOR", $"{currency}: ReferenceTenorYears must be between 0 and 50.", "LAGIC");

        // R interpolates the bootstrapped government zeros at any tenor. Every observed rate, and
        // the government side of a zero-curve spread, comes through it.
        double R(double t) => RegulatoryCurveMath.Interpolate(government, t);

        // Warns when the government curve stops short of lop; the build still continues.
        if (government[^1].Item1 < lop - 1e-9)
        {
            build.Warning("GOVERNMENT_SHORT", string.Create(CultureInfo.InvariantCulture, $"{currency}: the government curve ends at {government[^1].Item1:0.##}Y, before the last observable point ({lop:0.#}Y); its last rate is used flat up to it."), "MarketCurves", currency);
        }

        // Past the last observable point: the spot rate graded linearly to the
        // ultimate rate at UltimateYears, or the last one-year forward rate
        // held flat.
        var zLop = R(lop);
        // One-year forward from lop−1 to lop. Below lop 2 there is no earlier whole year, so the
        // spot rate at lop is used instead. Example: z(9) of 3.9% and z(10) of 4% give 1.04^10 /
        // 1.039^9 − 1, about 4.9%.
        var lastForward = lop >= 2 ? Math.Pow(1 + zLop, lop) / Math.Pow(1 + R(lop - 1), lop - 1) - 1 : zLop;

        double RiskFree(double t)
        {
            if (t <= lop)
            {
                return R(t);
            }

            if (spec.UltimateRate is { } ultimateTarget)
            {
                // The grading is linear in the spot rate, not the forward. Example: zLop of 4% at
                // lop 10 and an ultimate of 3.5% at 30Y give 4% − 0.5% × 10/20 = 3.75% at 20Y.
                return t >= spec.UltimateYears ? ultimateTarget : zLop + (ultimateTarget - zLop) * (t - lop) / (spec.UltimateYears - lop);
            }

            // Compounds zLop over lop years and lastForward over the years beyond, then annualizes
            // over t, so the spot drifts toward lastForward.
            return Math.Pow(Math.Pow(1 + zLop, lop) * Math.Pow(1 + lastForward, t - lop), 1 / t) - 1;
        }

        var ultimateDescription = ultimateRate is { } rate
            ? string.Create(CultureInfo.InvariantCulture, $"graded to {rate:0.00%} at {spec.UltimateYears:0.#}Y")
            : string.Create(CultureInfo.InvariantCulture, $"the {lop:0.#}Y one-year forward rate {lastForward:0.000%} held flat");
        double? premiumRaw = null;
        string premiumBasis = string.Empty;
        double? referenceSpread = null;
        // A fixed premium is used as given: the share and cap are not applied, because
        // referenceSpread stays null on this branch.
        if (spec.IlliquidityPremiumBps is { } bpsInput)
        {
            Guard.Require(double.IsFinite(bpsInput) && bpsInput >= 0 && bpsInput <= 1000, "PREMIUM", $"{currency}: IlliquidityPremiumBps must be basis points between 0 and 1,000.", "LAGIC");
            premiumRaw = bpsInput * 0.0001;
            premiumBasis = string.Create(CultureInfo.InvariantCulture, $"IlliquidityPremiumBps {bpsInput:0.##} bp");
        }
        else if (spec.ReferenceSpreadBps is { } referenceSpreadInput)
        {
            Guard.Require(double.IsFinite(referenceSpreadInput) && Math.Abs(referenceSpreadInput) <= 2000, "REFERENCE_SPREAD", $"{currency}: ReferenceSpreadBps must be basis points between −2,000 and 2,000.", "LAGIC");
            referenceSpread = referenceSpreadInput * 0.0001;
            premiumBasis = string.Create(CultureInfo.InvariantCulture, $"{spec.SpreadShare:0.##} × the reference spread {referenceSpreadInput:0.##} bp (ReferenceSpreadBps)");
        }
        else if (!string.IsNullOrWhiteSpace(spec.SpreadCurveId))
        {
            var spreadQuotes = data.Curve(spec.SpreadCurveId);
            // An empty spread curve leaves both premiumRaw and referenceSpread null, so only the
            // RiskFree curve is built.
            if (spreadQuotes.Count == 0)
            {
                build.Warning("NO_MARKET_DATA", $"{currency}: there are no rates for reference spread curve '{spec.SpreadCurveId}'; only the RiskFree curve is built (no Discount curve).", "MarketCurves", currency);
            }
            else if (RegulatoryCurveMath.IsSpreadCurve(spreadQuotes))
            {
                referenceSpread = RegulatoryCurveMath.Interpolate(RegulatoryCurveMath.Spreads(spreadQuotes, spec.SpreadCurveId), spec.ReferenceTenorYears);
                premiumBasis = string.Create(CultureInfo.InvariantCulture, $"{spec.SpreadShare:0.##} × the {spec.ReferenceTenorYears:0.#}Y spread of '{spec.SpreadCurveId}'");
            }
            else
            {
                // A zero curve is bootstrapped like the government curve, and its spread is taken
                // against R at the same reference tenor.
                var spreadZeros = RegulatoryCurveMath.Zeros(spreadQuotes, spec.SpreadCurveId, build.Table(TableBootstrap), currency);
                var curveSpread = RegulatoryCurveMath.Interpolate(spreadZeros, spec.ReferenceTenorYears) - R(spec.ReferenceTenorYears);
                referenceSpread = curveSpread;
                premiumBasis = string.Create(CultureInfo.InvariantCulture, $"{spec.SpreadShare:0.##} × ('{spec.SpreadCurveId}' less the government spot rate at {spec.ReferenceTenorYears:0.#}Y)");
            }
        }
        else
        {
            build.Warning("NO_PREMIUM", $"{currency}: no SpreadCurveId, ReferenceSpreadBps or IlliquidityPremiumBps; only the RiskFree curve is built (no Discount curve).", "LAGIC", currency);
        }

        if (referenceSpread is { } refSpread)
        {
            var cap = spec.PremiumCapBps * 0.0001;
            premiumRaw = StandardPremium(refSpread, spec.SpreadShare, cap);
            // These messages only report which bound acted; a product within [0, cap] adds no
            // message.
            if (spec.SpreadShare * refSpread < 0)
            {
                build.Information("PREMIUM_FLOOR", $"{currency}: the reference spread is negative; the premium is floored at 0.", "LAGIC", currency);
            }
            else if (spec.SpreadShare * refSpread > cap)
            {
                build.Information("PREMIUM_CAPPED", string.Create(CultureInfo.InvariantCulture, $"{currency}: the premium is capped at {spec.PremiumCapBps:0.##} bp."), "LAGIC", currency);
            }

            // Dividing by 0.0001 turns the decimal rates back into basis points for the
            // description.
            premiumBasis += string.Create(CultureInfo.InvariantCulture, $" = {premiumRaw.Value / 0.0001:0.##} bp (reference spread {refSpread / 0.0001:0.##} bp, cap {spec.PremiumCapBps:0.##} bp)");
        }

        Func<double, double>? Forward = null;
        var longTerm = spec.LongTermPremiumBps * 0.0001;
        if (premiumRaw is { } sp)
        {
            // The premium takes the held value strictly before PremiumYears and the long-term
            // value from there on. PremiumYears is also passed in, so that the forward walk splits
            // a step at that point.
            Forward = AddToForwards(RiskFree, t => t < spec.PremiumYears - 1e-12 ? sp : longTerm, spec.PremiumYears);
        }

        var builder = "Curve builder — LAGIC (CGS risk-free spot rates; LPS 112 standard illiquidity premium on the forward rates) 1.0";
        var risk = string.Create(CultureInfo.InvariantCulture, $"{builder}; risk-free: '{spec.GovernmentCurveId}' to {lop:0.#}Y, then {ultimateDescription}");
        var nonRisk = string.Create(CultureInfo.InvariantCulture, $"{builder}; LPS 112 adjusted policy liabilities: risk-free forwards + {premiumBasis} for {spec.PremiumYears:0.#} years, then {spec.LongTermPremiumBps:0.##} bp");

        foreach (var tenor in RegulatoryCurveMath.Grid(maxMaturity, 1, true))
        {
            var riskFree = RiskFree(tenor);
            var discount = Forward?.Invoke(tenor);
            // Tenors up to lop, within tolerance, are Observed; the Ultimate label needs a
            // declared ultimate rate.
            var segment = tenor <= lop + 1e-9 ? "Observed"
                : ultimateRate is not null && tenor >= spec.UltimateYears ? "Ultimate" : "Extrapolated";

            build.RegimeCurves.Add(Point(currency, "RiskFree", tenor, riskFree, risk));
            // RiskFree points are always added, and Discount points only when a premium was set.
            if (discount is { } discountValue)
            {
                build.RegimeCurves.Add(Point(currency, "Discount", tenor, discountValue, nonRisk));
            }

            // forwardPremium counts PremiumYears itself as held, matching the yearly step that
            // ends there. spotPremium is the Discount spot rate less RiskFree at the same tenor.
            // Both are null when there is no premium.
            build.Row(TableCurves, ModelRow.Of(
                ("currency", currency),
                ("tenor", tenor),
                ("segment", segment),
                ("riskFree", riskFree),
                ("forwardPremium", premiumRaw is null ? null : (tenor <= spec.PremiumYears + 1e-9 ? premiumRaw : longTerm)),
                ("spotPremium", discount is null ? null : discount.Value - riskFree),
                ("discount", discount)));
        }

        // Adds one provenance line per built currency, summarizing both curves with their 10Y
        // values; Forward(10) is called only when Forward exists.
        build.Provenance.Add((currency,
            string.Create(CultureInfo.InvariantCulture, $"risk-free '{spec.GovernmentCurveId}' to {lop:0.#}Y, then {ultimateDescription} (10Y {RiskFree(10):0.0000%}); ") +
            (Forward is null ? "no Discount curve (no illiquidity premium input)" : string.Create(CultureInfo.InvariantCulture, $"premium {premiumBasis} to {spec.PremiumYears:0.#}Y, {spec.LongTermPremiumBps:0.##} bp after (10Y spot premium {(Forward(10) - RiskFree(10)) / 0.0001:0.#} bp)"))));
    }

    /// <summary>
    /// Rates are rounded through RegulatoryCurveMath.Round before they are stored; the regime is
    /// fixed as LAGIC and the currency serves as the key.
    /// </summary>
    private static RegimeCurvePoint Point(string currency, string type, double t, double rate, string source) =>
        new() { Regime = "LAGIC", Key = currency, CurveType = type, TenorYears = t, Rate = RegulatoryCurveMath.Round(rate), Source = source };
}
