/*
 * Checks a portfolio's bond contract terms, inflation index paths and swaps before optimisation,
 * and collects every problem as an Issue instead of stopping at the first. Checks for each bond
 * term and each swap throw InvalidDataException inside a try block. So each such contract yields
 * at most one ERROR row, which carries the message of the first rule it breaks. Enabled swaps are
 * also scheduled and valued to catch nonfinite results. INFO notes about projection limits are
 * appended last, and the caller receives the whole list.
 */
using System.Globalization;

namespace MimeNo.Optimiser;

public static class DerivativeValidator
{
    /// <summary>
    /// Kept in the order Order() produces, so a sorted pair of leg types can be compared with
    /// SequenceEqual.
    /// </summary>
    static readonly string[] FixedFloatLegs = ["FIXED", "FLOAT"];

    public static List<Issue> Validate(PortfolioInput p)
    {
        var issues = new List<Issue>();
        void Err(string sheet, int row, string field, string message) =>
            issues.Add(new Issue("ERROR", sheet, row, field, message));
        // Grouping ignores case, so "a1" and "A1" count as duplicates; row 0 is used because a
        // group can span several rows.
        void Dups(IEnumerable<string> ids, string sheet)
        {
            foreach (var g in ids.GroupBy(x => x, StringComparer.OrdinalIgnoreCase).Where(g => g.Count() > 1))
                Err(sheet, 0, "ID", $"Duplicate identifier {g.Key}.");
        }
        // Only currencies present in the FX table count as known for curves, swaps and legs.
        var currencies = p.Fx.Select(f => f.Currency).ToHashSet(StringComparer.OrdinalIgnoreCase);
        static bool Finite(params double[] values) => values.All(double.IsFinite);
        // Either bound may be absent. A lifted comparison with a null operand is false, so a
        // one-sided bound passes the order check. A floor of 0.05 with a cap of 0.03 fails, as
        // does any bound beyond ±1.0.
        static void RateBounds(double? floor, double? cap)
        {
            if (new[] { floor, cap }.Any(o => o.HasValue && (!double.IsFinite(o.Value) || Math.Abs(o.Value) > 1.0)) ||
                floor > cap)
                throw new InvalidDataException("Coupon floor/cap are optional decimal rates, with FLOOR_RATE <= CAP_RATE.");
        }

        Dups(p.BondTerms.Select(t => t.LotId), "BondTerms");
        // The key joins curve ID and date, so two rows for one curve on the same day are reported
        // as duplicates.
        Dups(p.InflationCurves.Select(c => c.CurveId + "::" +
            c.Date.ToString("yyyyMMdd", CultureInfo.InvariantCulture)), "InflationCurves");
        foreach (var g in p.InflationCurves.GroupBy(c => c.CurveId, StringComparer.OrdinalIgnoreCase))
        {
            // A curve passes if its ID is non-empty, it has at least two rows (duplicate dates are
            // caught above), it uses one currency, that currency is known, and every level is
            // finite and above zero. Any other curve gets a row-0 error.
            if (g.Key != "" && g.Count() >= 2 && g.Select(c => c.Currency).Distinct().Count() == 1 &&
                g.All(c => currencies.Contains(c.Currency) && double.IsFinite(c.IndexLevel) && c.IndexLevel > 0.0))
                continue;
            Err("InflationCurves", 0, "INDEX_LEVEL",
                "Each index ID has one known currency, at least two distinct dates, and positive finite index levels.");
        }
        foreach (var t in p.BondTerms)
        {
            try
            {
                var b = p.Bonds.FirstOrDefault(b => b.Id.Equals(t.LotId, StringComparison.OrdinalIgnoreCase))
                    ?? throw new InvalidDataException("Unknown LOT_ID.");
                // The comparison is case-sensitive, so "fixed" is rejected.
                if (t.RateType is not ("FIXED" or "FLOAT"))
                    throw new InvalidDataException("RATE_TYPE is FIXED or FLOAT. Inflation indexing is a separate flag.");
                if (!Finite(t.FixedRate, t.FloatSpreadBp, t.BaseIndex, t.PrincipalFloor) ||
                    Math.Abs(t.FixedRate) > 1.0 || Math.Abs(t.FloatSpreadBp) > 10000.0 ||
                    (t.CurrentFixing is { } bondFixing && (!double.IsFinite(bondFixing) || Math.Abs(bondFixing) > 1.0)))
                    throw new InvalidDataException("Use finite decimal rates and a spread within +/-10,000 bp.");
                RateBounds(t.FloorRate, t.CapRate);
                // The result is discarded; any exception this call throws for the day count
                // becomes this term's error.
                DerivativeAnalytics.YearFraction(p.AsOf, p.AsOf.AddYears(1), t.DayCount);
                if (t.IndexLagMonths is < 0 or > 24 || t.PrincipalFloor is < 0 or > 10 ||
                    (t.InflationLinked && t.BaseIndex <= 0))
                    throw new InvalidDataException("Use a 0 to 24 month index lag, a nonnegative principal ratio floor up to 10, and a positive BASE_INDEX for linked bonds.");
                // Projection inputs are checked only for bonds whose source resolves to AUTO.
                if (PlanningMath.Source(p, b) == "AUTO")
                {
                    if (t.RateType == "FLOAT")
                    {
                        if (t.FloatIndex == "" || t.ProjectionCurveId == "")
                            throw new InvalidDataException("FLOAT needs FLOAT_INDEX and PROJECTION_CURVE_ID.");
                        // Called only to confirm that the projection curve resolves for the bond
                        // currency.
                        PlanningMath.Curve(p, b.T("CRNCY"), t.ProjectionCurveId);
                    }
                    if (t.InflationLinked && !p.InflationCurves.Any(c => c.CurveId.Equals(t.InflationCurveId, StringComparison.OrdinalIgnoreCase) && c.Currency == b.T("CRNCY")))
                        throw new InvalidDataException("INFLATION_CURVE_ID must identify an index path for the bond currency.");
                    double freq = b.N("CPN_FREQ");
                    // The schedule is built only for frequencies 1, 2, 4 or 12, so other
                    // frequencies skip this check.
                    if (freq is 1 or 2 or 4 or 12) DerivativeAnalytics.BondSchedule(p, b, t);
                }
            }
            catch (Exception ex) { Err("BondTerms", t.ExcelRow, "Contract", $"{t.LotId}: {ex.Message}"); }
        }
        Dups(p.Swaps.Select(s => s.Id), "Swaps");
        Dups(p.SwapLegs.Select(l => l.SwapId + "::" + l.LegId), "SwapLegs");
        // Legs whose SWAP_ID matches no swap are reported here, since the swap loop below never
        // reaches them.
        foreach (var leg in p.SwapLegs)
            if (!p.Swaps.Any(s => s.Id.Equals(leg.SwapId, StringComparison.OrdinalIgnoreCase)))
                Err("SwapLegs", leg.ExcelRow, "SWAP_ID", "Unknown swap.");
        if ((p.Swaps.Any(s => s.Enabled) || p.BondTerms.Count > 0) && !p.PlanningEnabled)
            Err("Settings", 0, "SchemaVersion", "Explicit contract inputs and swaps require schema 2.0 or 2.1.");
        // When the setting is absent, p.Scale is used as the cap.
        double grossCap = p.OptionalN("MaximumSwapGrossBase", p.Scale);
        if (!double.IsFinite(grossCap) || grossCap <= 0)
            Err("Settings", 0, "MaximumSwapGrossBase", "Use a positive finite cap on total anchor notionals translated at today's FX.");

        foreach (var s in p.Swaps)
        {
            try
            {
                if (s.Id == "" || s.Type is not ("FIXED_FLOAT" or "INFLATION" or "CROSS_CURRENCY"))
                    throw new InvalidDataException("SWAP_TYPE is FIXED_FLOAT, INFLATION or CROSS_CURRENCY.");
                if (!currencies.Contains(s.NotionalCurrency) ||
                    !Finite(s.MinimumNotional, s.MaximumNotional, s.UpfrontPer100, s.FeeBp) ||
                    s.MinimumNotional < 0 || s.MaximumNotional <= 0 ||
                    s.MinimumNotional > s.MaximumNotional || s.FeeBp < 0 || s.FeeBp >= 10000)
                    throw new InvalidDataException("Use a known anchor currency, finite nonnegative minimum, positive maximum, and fee below 10,000 bp.");
                if (!(s.CashflowSource is "PROJECTED" or "MATRIX") ||
                    !(s.UpfrontMode is "MANUAL" or "MODEL_PV"))
                    throw new InvalidDataException("CASHFLOW_SOURCE is PROJECTED or MATRIX; UPFRONT_MODE is MANUAL or MODEL_PV.");
                if (s.UpfrontMode == "MODEL_PV" && s.UpfrontPer100 != 0)
                    throw new InvalidDataException("Leave UPFRONT_PER_100 at zero for MODEL_PV; the cash amount is calculated.");
                var legs = p.SwapLegs.Where(l => l.SwapId.Equals(s.Id, StringComparison.OrdinalIgnoreCase)).ToArray();
                // PAY and RECEIVE are matched case-sensitively. Exactly two legs also makes the
                // legs[0] and legs[1] indexing below valid.
                if (legs.Length != 2 || legs.Count(l => l.Direction == "PAY") != 1 || legs.Count(l => l.Direction == "RECEIVE") != 1)
                    throw new InvalidDataException("Exactly two distinct legs are required: one PAY and one RECEIVE.");
                if (!legs.Any(l => l.Currency == s.NotionalCurrency))
                    throw new InvalidDataException("NOTIONAL_CRNCY must be one of the leg currencies.");
                // The 1e-10 tolerance absorbs rounding from spreadsheet input.
                if (legs.Any(l => l.Currency == s.NotionalCurrency && Math.Abs(l.NotionalRatio - 1.0) > 1e-10))
                    throw new InvalidDataException("A leg in NOTIONAL_CRNCY has NOTIONAL_RATIO 1.");
                if ((s.Type == "CROSS_CURRENCY" && legs[0].Currency == legs[1].Currency) ||
                    (s.Type != "CROSS_CURRENCY" && legs[0].Currency != legs[1].Currency))
                    throw new InvalidDataException("CROSS_CURRENCY legs use different currencies; other swaps use the same currency.");
                // Sorting the two leg types means either leg order matches FIXED then FLOAT.
                if (s.Type == "FIXED_FLOAT" && !legs.Select(l => l.LegType).Order().SequenceEqual(FixedFloatLegs))
                    throw new InvalidDataException("FIXED_FLOAT requires one FIXED leg and one FLOAT leg.");
                if (s.Type == "INFLATION" && !legs.Any(l => l.LegType is "INFLATION_ZC" or "INFLATION_YOY" or "INDEXED_FIXED"))
                    throw new InvalidDataException("INFLATION requires an inflation-linked leg.");
                foreach (var leg in legs)
                {
                    if (leg.LegId == "" || !currencies.Contains(leg.Currency) ||
                        leg.LegType is not ("FIXED" or "FLOAT" or "FIXED_ZC" or "INFLATION_ZC" or "INFLATION_YOY" or "INDEXED_FIXED"))
                        throw new InvalidDataException(leg.LegId + ": unknown currency or LEG_TYPE.");
                    if (leg.StartDate < p.AsOf || leg.EndDate <= leg.StartDate || leg.EndDate > p.Horizon)
                        throw new InvalidDataException(leg.LegId + ": start is at/after AsOfDate and end is later, inside the horizon.");
                    // The two FixedRate tests together allow the range (-1, 1]. A rate of -1
                    // passes the absolute-value test but fails the <= -1 test, while 1 is
                    // accepted.
                    if (!Finite(leg.NotionalRatio, leg.FixedRate, leg.SpreadBp, leg.BaseIndex, leg.PrincipalFloor) ||
                        leg.NotionalRatio <= 0 || Math.Abs(leg.FixedRate) > 1 || leg.FixedRate <= -1 ||
                        Math.Abs(leg.SpreadBp) > 10000 || leg.PrincipalFloor is < 0 or > 10 ||
                        leg.IndexLagMonths is < 0 or > 24)
                        throw new InvalidDataException(leg.LegId + ": check finite notional ratio, decimal rates, index base, lag and principal floor.");
                    RateBounds(leg.FloorRate, leg.CapRate);
                    if (leg.CurrentFixing is { } fixing && (!double.IsFinite(fixing) || Math.Abs(fixing) > 1))
                        throw new InvalidDataException("CURRENT_FIXING is an optional decimal rate.");
                    DerivativeAnalytics.YearFraction(leg.StartDate, leg.EndDate, leg.DayCount);
                    // Zero-coupon legs pay once, so they are exempt from the frequency rule.
                    if (leg.LegType is not ("FIXED_ZC" or "INFLATION_ZC") &&
                        leg.Frequency is not 1 and not 2 and not 4 and not 12)
                        throw new InvalidDataException("Periodic legs use CPN_FREQ 1, 2, 4 or 12.");
                    if (leg.LegType == "INFLATION_YOY" && leg.Frequency != 1)
                        throw new InvalidDataException("INFLATION_YOY uses annual payments; use MATRIX for other inflation coupon conventions.");
                    // Called only so that a missing discount curve for the leg currency raises an
                    // error.
                    PlanningMath.Curve(p, leg.Currency, leg.DiscountCurveId);
                    if (s.CashflowSource == "PROJECTED" && leg.LegType == "FLOAT")
                    {
                        if (leg.ProjectionCurveId == "" || leg.FloatIndex == "")
                            throw new InvalidDataException("FLOAT requires a named projection curve and index label.");
                        PlanningMath.Curve(p, leg.Currency, leg.ProjectionCurveId);
                    }
                    // The type pattern binds before &&, so the test applies only to PROJECTED
                    // inflation-type legs.
                    if (s.CashflowSource == "PROJECTED" && leg.LegType is "INFLATION_ZC" or "INFLATION_YOY" or "INDEXED_FIXED" &&
                        (leg.BaseIndex <= 0 || !p.InflationCurves.Any(c => c.CurveId.Equals(leg.InflationCurveId, StringComparison.OrdinalIgnoreCase) && c.Currency == leg.Currency)))
                        throw new InvalidDataException("Inflation legs need a positive BASE_INDEX and index path for their currency.");
                    // MATRIX swaps need a matrix row for every leg. A leg that pays nothing needs
                    // one too, so an omitted leg is not mistaken for a zero one.
                    if (s.CashflowSource == "MATRIX" && !p.SwapMatrixLegs.Contains(s.Id + "::" + leg.LegId))
                        throw new InvalidDataException(leg.LegId + ": MATRIX requires its own row, including an explicitly zero leg.");
                    // A leg starting on AsOf uses AsOf as its first bound. Otherwise both bounds
                    // are the end dates of the Calendar buckets holding the leg's start and end.
                    var lastBucket = p.Calendar.FirstOrDefault(c => c.StartDate <= leg.EndDate && c.EndDate >= leg.EndDate)?.EndDate;
                    var firstBucket = leg.StartDate == p.AsOf
                        ? p.AsOf
                        : p.Calendar.FirstOrDefault(c => c.StartDate <= leg.StartDate && c.EndDate >= leg.StartDate)?.EndDate;
                    // If no bucket covers a leg date, the bound is null, comparisons with it are
                    // false, and no flow is flagged on that side. Zero flows are never flagged.
                    if (s.CashflowSource == "MATRIX" && p.SwapMatrixFlows.Any(f =>
                            f.SwapId.Equals(s.Id, StringComparison.OrdinalIgnoreCase) &&
                            f.LegId.Equals(leg.LegId, StringComparison.OrdinalIgnoreCase) &&
                            f.Per100 != 0 && (f.Date < firstBucket || f.Date > lastBucket)))
                        throw new InvalidDataException(leg.LegId + ": nonzero cashflow lies outside its contract buckets.");
                }
                // Only enabled swaps are scheduled and valued, so a disabled swap can pass with
                // inputs that would not project.
                if (s.Enabled)
                {
                    var flows = DerivativeAnalytics.SwapSchedule(p, s);
                    if (flows.Any(f => !double.IsFinite(f.Per100)))
                        throw new InvalidDataException("Projected cashflows are not finite.");
                    var v = DerivativeAnalytics.Value(p, s, flows);
                    // All three parts of the valuation tuple must be finite.
                    if (!Finite(v.Item1, v.Item2, v.Item3))
                        throw new InvalidDataException("Swap PV is not finite.");
                }
            }
            catch (Exception ex) { Err("Swaps", s.ExcelRow, "Contract", $"{s.Id}: {ex.Message}"); }
        }
        // An INFO note is added when any bond term or swap leg uses FLOAT.
        if (p.BondTerms.Any(t => t.RateType == "FLOAT") || p.SwapLegs.Any(l => l.LegType == "FLOAT"))
            issues.Add(new Issue("INFO", "Workbook", 0, "Floating projection",
                "Projected floating coupons use a term-forward approximation with optional current fixing, spread and rate floor/cap. Daily compounded overnight fixings, calendars and payment lags require supplied matrices or dated bond overrides."));
        // An inflation note is added for linked bond terms or enabled INFLATION swaps. A disabled
        // inflation swap does not trigger it.
        if (p.BondTerms.Any(t => t.InflationLinked) || p.Swaps.Any(s => s.Type == "INFLATION" && s.Enabled))
            issues.Add(new Issue("INFO", "Workbook", 0, "Inflation projection",
                "Index levels use the selected interpolation at the lagged observation date. Older workbooks default to log-linear interpolation. Supplied bond and swap matrices are already indexed and are not indexed again."));
        if (p.Swaps.Any(s => s.Enabled))
            issues.Add(new Issue("INFO", "Swaps", 0, "Risk and timing",
                "Swap cashflows and upfront fees enter the currency ledger. Payments are aggregated at Calendar bucket ends. Existing bond duration, covariance, CVaR and price-stress limits exclude swap market risk. MODEL_PV is a local-curve planning price, not a calibrated collateral/basis valuation."));
        // Errors and INFO notes are returned together in one list; whether errors stop a run is
        // not decided here.
        return issues;
    }
}
