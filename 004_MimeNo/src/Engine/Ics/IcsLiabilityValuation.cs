/*
 * Values one liability in the reporting currency under a base curve and five stressed curves:
 * interest mean reversion, up and down, plus NDSR up and down. The public entry points either fall
 * back to the input BEL converted at the FX rate or project expected cashflows and discount them
 * curve by curve through TryPv. Each stress set is used only when all of its curves give finite
 * values; otherwise its values equal the base. A scenario units change is then added as one flat
 * converted amount to every value. The optional trace list collects one row per discounted
 * cashflow and per units-change adjustment, in the order they are computed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MimeNo.Models;

namespace MimeNo.Engine.Ics;

internal static class IcsLiabilityValuation
{
    /// <summary>
    /// Unresolvable assignments skip discounting entirely and return the fallback BEL for every
    /// scenario, still adjusted for the units change; resolvable ones delegate with the resolved
    /// bucket and curve set id.
    /// </summary>
    internal static Result Calculate(
        RunModel run,
        LiabilityInput liability,
        IcsCurveSet curves,
        IcsLiabilityAssignmentResolution assignment,
        double fallbackDuration,
        List<ItemDiscountedCashflow>? trace = null)
    {
        if (!assignment.CanValue)
        {
            // A missing rate gives NaN, which makes the product below non-finite, so the fallback
            // becomes 0; for example, a BaseBel of 100 with no rate yields 0, not 100.
            var fx = FxConverter.TryRate(run, liability.Currency, run.ReportingCurrency, out var rate) ? rate : double.NaN;
            var fallbackBase = double.IsFinite(liability.BaseBel * fx) ? liability.BaseBel * fx : 0d;
            // The trace is passed as null here, and BaseAvailable is false on this result, so no
            // units-change rows are recorded for unresolved assignments.
            return WithScenarioUnitsChange(run, liability, AtBase(fallbackBase, fallbackDuration) with
            {
                Note = "Unresolved liability assignment; no ICS current estimate is available."
            }, null);
        }

        return Calculate(run, liability, curves, assignment.Bucket, fallbackDuration, assignment.CurveSetId, trace);
    }

    internal static Result Calculate(
        RunModel run,
        LiabilityInput liability,
        IcsCurveSet curves,
        IcsLiabilityBucket bucket,
        double fallbackDuration,
        string curveSetId = "",
        List<ItemDiscountedCashflow>? trace = null)
        => WithScenarioUnitsChange(run, liability, CalculateWithoutUnits(run, liability, curves, bucket, fallbackDuration, curveSetId, trace), trace);

    /// <summary>
    /// Adds the same converted amount to the base and every stress, so each stress-minus-base
    /// difference is unchanged; for example, a units change of 50 at FX 1.2 adds 60 everywhere.
    /// Tiny changes (within 1e-12), a missing FX rate or a non-finite product leave the result
    /// untouched.
    /// </summary>
    private static Result WithScenarioUnitsChange(RunModel run, LiabilityInput liability, Result result, List<ItemDiscountedCashflow>? trace)
    {
        var unitsChange = LiabilityCashflowBasis.ScenarioUnitsChange(liability);
        if (Math.Abs(unitsChange) <= 1e-12
            || !FxConverter.TryRate(run, liability.Currency, run.ReportingCurrency, out var fx)
            || !double.IsFinite(unitsChange * fx))
            return result;

        // Rows are written only for curve types that were actually valued, at time 0 with discount
        // factor 1 and in the liability currency, so they sit beside that type's discounted
        // cashflow rows.
        if (trace != null && result.BaseAvailable)
        {
            var types = new List<IcsCurveType> { IcsCurveType.Valuation };
            if (result.InterestAvailable)
                types.AddRange([IcsCurveType.InterestMeanReversion, IcsCurveType.InterestUp, IcsCurveType.InterestDown]);
            if (result.NdsrAvailable)
                types.AddRange([IcsCurveType.NdsrUp, IcsCurveType.NdsrDown]);
            foreach (var type in types)
                trace.Add(new ItemDiscountedCashflow(type.ToString(), liability.Currency, 0d, unitsChange, 0d, 1d, unitsChange));
        }

        var adjustment = unitsChange * fx;
        return result with
        {
            BaseValue = result.BaseValue + adjustment,
            MeanReversionValue = result.MeanReversionValue + adjustment,
            InterestUpValue = result.InterestUpValue + adjustment,
            InterestDownValue = result.InterestDownValue + adjustment,
            NdsrUpValue = result.NdsrUpValue + adjustment,
            NdsrDownValue = result.NdsrDownValue + adjustment
        };
    }

    /// <summary>
    /// Projects base-scenario cashflows once and reuses them for all six curves; only the discount
    /// curve changes between scenarios.
    /// </summary>
    private static Result CalculateWithoutUnits(
        RunModel run,
        LiabilityInput liability,
        IcsCurveSet curves,
        IcsLiabilityBucket bucket,
        double fallbackDuration,
        string curveSetId,
        List<ItemDiscountedCashflow>? trace)
    {
        // With the scale fixed at 1, every value is PV times FX, and the result reports a
        // CashflowScale of 1 with no BEL calibration.
        const double scale = 1d;
        var fx = FxConverter.TryRate(run, liability.Currency, run.ReportingCurrency, out var rate) ? rate : double.NaN;
        var fallbackBase = double.IsFinite(liability.BaseBel * fx) ? liability.BaseBel * fx : 0d;

        IcsLiabilityCashflowProjection.Result projection;
        try
        {
            // Throwing here sends bad FX or BEL inputs through the same catch as projection
            // failures, so the exception message becomes the result's Note.
            if (!double.IsFinite(fx) || fx <= 0d || !double.IsFinite(liability.BaseBel * fx))
                throw new InvalidOperationException("A finite reference BEL and positive reporting-currency FX rate are required.");
            projection = IcsLiabilityCashflowProjection.Prepare(run, liability, CurveScenario.Base);
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or OverflowException)
        {
            return AtBase(fallbackBase, fallbackDuration) with
            {
                Method = "Unavailable expected cashflow projection",
                Note = ex.Message
            };
        }

        var cashflows = projection.Cashflows;

        // Keeps the projection's method, assumptions and audit points while valuing at the
        // fallback; BaseAvailable stays false, so the later units-change step adds no trace rows.
        Result Unavailable(string reason) => AtBase(fallbackBase, fallbackDuration) with
        {
            HasCashflows = cashflows.Count > 0,
            UsesBelCalibration = false,
            Method = projection.Method,
            Note = projection.Note + " " + reason,
            Assumptions = projection.Assumptions,
            ProjectionAudit = projection.Points,
            ClosingPolicies = projection.ClosingPolicies
        };

        if (cashflows.Count == 0)
            return Unavailable("No future liability cashflows are available.");
        // Only the base curve's duration is kept; the stressed runs discard theirs.
        if (!TryPv(cashflows, curves, liability.Currency, IcsCurveType.Valuation, bucket, curveSetId, out var basePv, out var duration, trace))
            return Unavailable("The selected Base curve or expected cashflows are missing/invalid.");

        var baseValue = basePv * scale * fx;
        if (!double.IsFinite(scale) || !double.IsFinite(baseValue))
            return Unavailable("Non-finite current estimate or calibration scale.");

        // A stressed PV counts only if its converted value and its difference from the base are
        // both finite.
        bool IsUsable(double pv) => double.IsFinite(pv * scale * fx) && double.IsFinite(pv * scale * fx - baseValue);

        // Each stress curve is discounted even when an earlier one failed, so the trace can hold
        // rows for every curve attempted.
        var meanReversionOk = TryPv(cashflows, curves, liability.Currency, IcsCurveType.InterestMeanReversion, bucket, curveSetId, out var meanReversionPv, out _, trace);
        var interestUpOk = TryPv(cashflows, curves, liability.Currency, IcsCurveType.InterestUp, bucket, curveSetId, out var interestUpPv, out _, trace);
        var interestDownOk = TryPv(cashflows, curves, liability.Currency, IcsCurveType.InterestDown, bucket, curveSetId, out var interestDownPv, out _, trace);
        // The interest set is all-or-nothing: if any of the three curves fails, all three interest
        // values fall back to the base value, giving zero stress.
        var interestAvailable = meanReversionOk & interestUpOk & interestDownOk
            && new[] { meanReversionPv, interestUpPv, interestDownPv }.All(IsUsable);

        var ndsrUpOk = TryPv(cashflows, curves, liability.Currency, IcsCurveType.NdsrUp, bucket, curveSetId, out var ndsrUpPv, out _, trace);
        var ndsrDownOk = TryPv(cashflows, curves, liability.Currency, IcsCurveType.NdsrDown, bucket, curveSetId, out var ndsrDownPv, out _, trace);
        var ndsrAvailable = ndsrUpOk & ndsrDownOk
            && new[] { ndsrUpPv, ndsrDownPv }.All(IsUsable);

        // Cashflows at time 0 or with a zero amount are left out of the tenor-coverage check
        // below.
        var nonzero = cashflows.Where(x => x.Amount != 0d && x.TimeYears > 0d).ToArray();

        // A curve is governed when the curve set marks it governed, every point is dated at the
        // valuation date with a rate above -1, and its tenors span the cashflow times within
        // 1e-10. For example, cashflows at 0.5 to 30 years against points from 1 to 30 fail,
        // because 1 is greater than 0.5.
        bool IsGoverned(IcsCurveType type)
        {
            if (!curves.HasGovernedCurve(liability.Currency, type, bucket, curveSetId)
                || !curves.Points(liability.Currency, type, bucket, curveSetId)
                    .All(x => x.AsOfDate?.Date == run.ValuationDate.Date && x.Rate > -1d))
                return false;
            if (nonzero.Length == 0)
                return true;
            if (curves.Points(liability.Currency, type, bucket, curveSetId).Min(x => x.TenorYears) > nonzero.Min(x => x.TimeYears) + 1e-10)
                return false;
            return curves.Points(liability.Currency, type, bucket, curveSetId).Max(x => x.TenorYears) >= nonzero.Max(x => x.TimeYears) - 1e-10;
        }

        var baseGoverned = IsGoverned(IcsCurveType.Valuation);
        // A stress set can be governed only if the base curve is governed and the set itself was
        // available.
        var interestGoverned = baseGoverned & interestAvailable
            && IsGoverned(IcsCurveType.InterestMeanReversion)
            && IsGoverned(IcsCurveType.InterestUp)
            && IsGoverned(IcsCurveType.InterestDown);
        var ndsrGoverned = baseGoverned & ndsrAvailable
            && IsGoverned(IcsCurveType.NdsrUp)
            && IsGoverned(IcsCurveType.NdsrDown);
        // Unavailable stress sets do not block overall governance; for example, a governed base,
        // unavailable interest curves and governed NDSR curves give true.
        var curvesGoverned = baseGoverned
            && (!interestAvailable | interestGoverned)
            && (!ndsrAvailable | ndsrGoverned);

        return new Result
        {
            InputBaseBel = fallbackBase,
            UsesBelCalibration = false,
            CashflowScale = scale,
            UnscaledCurrentEstimate = double.IsFinite(basePv * fx) ? basePv * fx : null,
            BaseModelComplete = projection.BaseModelComplete,
            StressModelComplete = projection.StressModelComplete,
            Method = projection.Method,
            Note = projection.Note,
            Assumptions = projection.Assumptions,
            ClosingPolicies = projection.ClosingPolicies,
            ProjectionAudit = projection.Points,
            BaseValue = baseValue,
            MeanReversionValue = interestAvailable ? meanReversionPv * scale * fx : baseValue,
            InterestUpValue = interestAvailable ? interestUpPv * scale * fx : baseValue,
            InterestDownValue = interestAvailable ? interestDownPv * scale * fx : baseValue,
            NdsrUpValue = ndsrAvailable ? ndsrUpPv * scale * fx : baseValue,
            NdsrDownValue = ndsrAvailable ? ndsrDownPv * scale * fx : baseValue,
            Duration = duration,
            BaseAvailable = true,
            InterestAvailable = interestAvailable,
            NdsrAvailable = ndsrAvailable,
            BaseCurveGoverned = baseGoverned,
            InterestCurvesGoverned = interestGoverned,
            NdsrCurvesGoverned = ndsrGoverned,
            CurvesGoverned = curvesGoverned,
            HasCashflows = true
        };
    }

    /// <summary>
    /// Discounts with annual compounding as amount / (1 + r)^t and reports the PV-weighted mean
    /// time as duration. Any missing rate, a rate of -1 or below, a non-finite value or a negative
    /// time fails the whole set with pv and duration 0. For example, 100 at 2 years and 5% gives
    /// 90.70 and a duration of 2.
    /// </summary>
    private static bool TryPv(
        IReadOnlyList<Cashflow> cashflows,
        IcsCurveSet curves,
        string currency,
        IcsCurveType type,
        IcsLiabilityBucket bucket,
        string curveSetId,
        out double pv,
        out double duration,
        List<ItemDiscountedCashflow>? trace = null)
    {
        pv = 0d;
        var weightedTime = 0d;
        foreach (var cashflow in cashflows)
        {
            if (!curves.TryRate(currency, type, cashflow.TimeYears, out var rate, bucket, curveSetId)
                || !double.IsFinite(rate)
                || rate <= -1d
                || !double.IsFinite(cashflow.Amount)
                || !double.IsFinite(cashflow.TimeYears)
                || cashflow.TimeYears < 0d)
            {
                pv = duration = 0d;
                return false;
            }

            var discounted = cashflow.Amount / Math.Pow(1d + rate, cashflow.TimeYears);
            pv += discounted;
            trace?.Add(new ItemDiscountedCashflow(type.ToString(), currency, cashflow.TimeYears, cashflow.Amount, rate, 1d / Math.Pow(1d + rate, cashflow.TimeYears), discounted));
            weightedTime += cashflow.TimeYears * discounted;
        }

        // A PV within 1e-18 of zero reports a duration of 0 instead of dividing by a near-zero
        // number.
        duration = Math.Abs(pv) <= 1e-18 ? 0d : weightedTime / pv;
        return double.IsFinite(pv) && double.IsFinite(duration);
    }

    /// <summary>A result with no ICS valuation: the value given stands for the base and every stress.</summary>
    private static Result AtBase(double value, double duration) => new()
    {
        InputBaseBel = value,
        BaseValue = value,
        MeanReversionValue = value,
        InterestUpValue = value,
        InterestDownValue = value,
        NdsrUpValue = value,
        NdsrDownValue = value,
        Duration = duration
    };

    /// <summary>
    /// All values are in the reporting currency; the Available flags tell whether a value was
    /// computed or copied from the base or fallback.
    /// </summary>
    internal sealed record Result
    {
        /// <summary>
        /// This is the fallback value: BaseBel times FX, or 0 when that product is not finite.
        /// </summary>
        public double InputBaseBel { get; init; }
        public bool UsesBelCalibration { get; init; }
        public double? CashflowScale { get; init; }
        public double? UnscaledCurrentEstimate { get; init; }
        public bool BaseModelComplete { get; init; }
        public bool StressModelComplete { get; init; }
        public string Method { get; init; } = string.Empty;
        public string Note { get; init; } = string.Empty;
        public string Assumptions { get; init; } = string.Empty;
        public double? ClosingPolicies { get; init; }
        public List<IcsLiabilityProjectionPoint> ProjectionAudit { get; init; } = [];
        public double BaseValue { get; init; }
        public double MeanReversionValue { get; init; }
        public double InterestUpValue { get; init; }
        public double InterestDownValue { get; init; }
        public double NdsrUpValue { get; init; }
        public double NdsrDownValue { get; init; }
        public double Duration { get; init; }
        /// <summary>
        /// This flag is set only when the full cashflow valuation succeeds; the unresolved,
        /// unavailable and fallback paths leave it false.
        /// </summary>
        public bool BaseAvailable { get; init; }
        public bool InterestAvailable { get; init; }
        public bool NdsrAvailable { get; init; }
        public bool BaseCurveGoverned { get; init; }
        public bool InterestCurvesGoverned { get; init; }
        public bool NdsrCurvesGoverned { get; init; }
        public bool CurvesGoverned { get; init; }
        /// <summary>
        /// Set when valuation succeeds; on the Unavailable path it is true if the projection
        /// produced any cashflows.
        /// </summary>
        public bool HasCashflows { get; init; }
    }
}
