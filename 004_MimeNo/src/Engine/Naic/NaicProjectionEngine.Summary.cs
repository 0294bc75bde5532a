/*
 * Builds a NAIC RBC projection summary for a run. It checks the settings, sums the quantity index
 * into one amount, picks the selected methodology candidate from the qualifying results and sorts
 * the amount into a status. Only an in-range amount produces per-year rows: lower and upper RBC
 * curves are computed for rows 1 to 10, and the position curve turns them into a range and
 * above-trend ratios. Every summary that gets past the gates also carries a newline-terminated
 * key=value replay log, plus SHA-256 hashes of that log and of a JSON snapshot of the computed
 * values.
 */
using System.Globalization;
using System.Text.Json;
using MimeNo.Models;

namespace MimeNo.Engine.Naic;

public sealed partial class NaicProjectionEngine
{
    /// <summary>
    /// Returns null when any gate fails: NAIC RBC is disabled, there is no quantity index, the
    /// quantity does not parse, the constants are unavailable, or no qualifying candidate matches
    /// the selection.
    /// </summary>
    public NaicRbcProjectionSummary? BuildSummary(
        RunModel run,
        bool includeHistory,
        bool includeStress,
        bool includeYears,
        bool includeWarnings)
    {
        if (!SolvencyCalculationEngine.IsNaicRbcEnabled(run) || run.NaicRbcSettings.QuantityIndex is null)
            return null;

        var quantity = GetCumulativeActual(run.NaicRbcSettings.QuantityIndex.Text);
        var selectedPack = run.NaicRbcSettings.FactorPackId;
        // The LR031/LR033/LR035 constants of the selected pack, as the projection reads them; the
        // operational-risk factor is the quantity's base risk factor.
        if (!quantity.HasValue || !TryConstants(run, out var constants, out _))
            return null;
        var opRisk = constants.OperationalRisk;
        // Maps a projection row to a calendar year, so row r becomes FormulaYear + r.
        int year(int r) => run.NaicRbcSettings.FormulaYear + r;

        // Keeps only candidates with the run's formula type, formula year, factor pack (compared
        // case-insensitively), input, assumption and factor hashes, and a qualified reporting
        // state. A result computed against different hashes is dropped. Two kept candidates with
        // the same CandidateId make ToDictionary throw.
        var candidates = run.NaicRbcSettings.CandidateResults
            .Where(x => x.FormulaType == run.NaicRbcSettings.FormulaType
                && x.FormulaYear == run.NaicRbcSettings.FormulaYear
                && string.Equals(x.FactorPackId, selectedPack, StringComparison.OrdinalIgnoreCase)
                && x.InputRunHash == run.LedgerInputHash
                && x.AssumptionHash == run.AssumptionHash
                && x.FactorHash == run.NaicRbcSettings.FactorHash
                && x.ReportingState == NaicRbcReportingState.QualifiedFormulaResult)
            .ToDictionary(x => x.CandidateId, StringComparer.Ordinal);

        // A null selection id is looked up as an empty key. When no kept candidate matches it, the
        // method returns null.
        var selected = candidates.GetValueOrDefault(run.NaicRbcSettings.SelectedMethodologyCandidate ?? "");
        if (selected is null)
            return null;

        // Worked cases: a quantity of 0 is NoRisk, 50,000,000 is TooLow, 500,000,000 is InRange
        // and 20,000,000,000 is TooHigh. Both bounds are inclusive of InRange.
        var status = quantity.Value switch
        {
            <= 0 when constants.PrimarySecurityMultiplier == 0 => NaicProjectionStatus.NoRisk,
            <= 0 => NaicProjectionStatus.NoRisk,
            < 100_000_000 => NaicProjectionStatus.TooLow,
            > 10_000_000_000 => NaicProjectionStatus.TooHigh,
            _ => NaicProjectionStatus.InRange
        };

        // Stays empty for every status except InRange, so an out-of-range summary has no rows and
        // null range bounds.
        var years = new List<NaicRbcProjectionYear>();
        double? rangeLower = null;
        double? rangeUpper = null;

        if (status == NaicProjectionStatus.InRange)
        {
            // Indexed by row 1 to 10, and slot 0 is never written. An upper value stays null
            // unless PrimarySecurityMultiplier is positive.
            var raw = new double?[11];
            var upper = new double?[11];
            var lower = new double?[11];
            // Multiplying by this reciprocal after dividing by CompanyActionLevel scales each
            // curve by 1/CAL squared.
            var surplus = constants.CompanyActionLevel == 0 ? 0 : 1 / constants.CompanyActionLevel;

            for (var r = 1; r < 11; r++)
            {
                // Trace with quantity 1e9, r = 1 and CAL = 2: sqrt(1e10 + 3e9) is about 114017.5,
                // divided by 1000 gives 114.0, and dividing by 4 gives about 28.5.
                lower[r] = Math.Sqrt((10 * quantity.Value * Math.Pow(r, 2.03)) + 3_000_000_000) / 1000 / constants.CompanyActionLevel * surplus;
                if (constants.PrimarySecurityMultiplier > 0)
                {
                    // Uses 20 times the quantity instead of 10, so for a positive quantity each
                    // upper value is at least the lower value of the same row.
                    raw[r] = Math.Sqrt((20 * quantity.Value * Math.Pow(r, 2.03)) + 3_000_000_000) / 1000 / constants.CompanyActionLevel * surplus;
                    upper[r] = raw[r];
                }
            }

            // Row 10 upper has a value only when the multiplier is positive. Row 8 is filled
            // whenever row 10 is, so the .Value reads below cannot see null.
            if (lower[10].HasValue && upper[10].HasValue)
            {
                // Compares row 10 with row 8, where row 8 goes through position with a reduction
                // of 2. The swap that follows guarantees rangeLower <= rangeUpper.
                rangeLower = 1 / constants.CompanyActionLevel * (-position(lower[10].Value) + position(lower[8].Value, 2));
                rangeUpper = 1 / constants.CompanyActionLevel * (position(upper[10].Value) - position(upper[8].Value, 2));
                if (rangeLower > rangeUpper) (rangeLower, rangeUpper) = (rangeUpper, rangeLower);
            }

            // The highest RawRbcDollars in the selected history, or null when there is no history.
            // It anchors IncrementalWidth.
            var priorRaw = run.NaicRbcSettings.SelectedHistory is { Count: > 0 } h ? h.Max(x => x.RawRbcDollars) : (double?)null;
            for (var r = 1; r < 11; r++)
            {
                var lo = lower[r];
                var hi = upper[r];
                if (!lo.HasValue || !hi.HasValue) continue;
                // Equals (hi/lo)^0.255 because the constant in position cancels. With hi = 2*lo
                // the ratio is about 1.19, and it is at least 1 whenever hi >= lo.
                var atp = atpRatio(lo.Value, hi.Value);
                years.Add(new NaicRbcProjectionYear(year(r), r, lo.Value, hi.Value, atp)
                {
                    AboveTrendTriggerApl = atp > constants.TrendTrigger ? atp : constants.TrendTrigger,
                    TxRiskAmount = opRisk <= 0.034999 ? 0 : Math.Max((selected.Metrics.TotalBeforeZeroOrDividendUsd ?? 0) - (selected.Metrics.TotalBeforeZeroOrDividendUsd ?? 0) / opRisk, 0),
                    IncrementalWidth = priorRaw.HasValue && year(r) is var py ? hi.Value - priorRaw.Value : null
                });
            }
        }

        // Fixed header lines followed by formula descriptions. Only the lines that interpolate
        // values depend on the run. The "R" format with invariant culture writes doubles so they
        // read back to the same value.
        var logLines = new List<string>
        {
            "naic.projection.log.version=NAIC_PROJECTION_LOG_V1_0_REPLAY_ONLY",
            $"naic.projection.log.constants.table_hash={Sha(JsonSerializer.Serialize(constants, JsonSerializerOptions.Web))}",
            $"naic.projection.log.constants.e3b={constants.OperationalRisk.ToString("R", CultureInfo.InvariantCulture)}",
            $"naic.projection.log.constants.e11={constants.CapitalNoteLimit.ToString("R", CultureInfo.InvariantCulture)}",
            $"naic.projection.log.quantity.value={quantity.Value.ToString("R", CultureInfo.InvariantCulture)}",
            $"naic.projection.log.quantity.base_formula_key={OperationalRiskKey}",
            $"naic.projection.log.status={status}",
            $"naic.projection.log.selected_basis={selected.Basis}",
            $"naic.projection.log.selected_methodology_candidate={selected.CandidateId}",
            $"naic.projection.log.selected_methodology_final_hash={selected.FinalHash}",
            $"naic.projection.log.range.lower={rangeLower?.ToString("R", CultureInfo.InvariantCulture) ?? "null"}",
            $"naic.projection.log.range.upper={rangeUpper?.ToString("R", CultureInfo.InvariantCulture) ?? "null"}",
            "naic.projection.log.formula.M29=selected_raw_atp_rbc_dollars",
            "naic.projection.log.formula.M30=third_highest_raw_atp_rbc_dollars",
            "naic.projection.log.formula.M31=M30/M$29",
            "naic.projection.log.formula.M32=prior_non_aftermath_selected_methodology_final_amount_or_null",
            "naic.projection.log.formula.M33=if_M48_null:null_else_M30-M32",
            $"naic.projection.log.literal.rbc_widening_rate_per_10_years={NaicFormulaFactorCatalog.RbcWideningRatePer10YearsLiteral}",
            $"naic.projection.log.literal.base_rbc_widening_multiplier={NaicFormulaFactorCatalog.BaseRbcWideningMultiplierLiteral}",
            "naic.projection.log.formula.M34=integer:(10*M$46*POW(r,2.03)+3000000000)^0.5/1000/M$1/1000",
            "naic.projection.log.formula.M34.exponent=literal_2.03",
            "naic.projection.log.formula.M35=integer:(20*M$46*POW(r,2.03)+3000000000)^0.5/1000/M$1/1000_if_M$3>0_else_null_from_r1",
            "naic.projection.log.formula.E36=M35R11",
            "naic.projection.log.formula.F36=M34R9",
            "naic.projection.log.formula.G36=M35R9",
            "naic.projection.log.formula.H36=M34R7",
            "naic.projection.log.formula.I36=M35R7",
            "naic.projection.log.formula.J36=(1/M$1)*(MIN(F36,E36)-MAX(G36,F36)+MIN(H36,G36)-MAX(I36,H36))",
            "naic.projection.log.formula.K36=(1/M$1)*(MIN(F36,E36)-F36-MAX(G36,F36)+G36+MIN(H36,G36)-H36-MAX(I36,H36)+I36)",
            "naic.projection.log.formula.J37=MIN(K37,J$36)",
            "naic.projection.log.formula.K37=1/M$1*(M35R11-MAX(M34R9,M35R9))",
            "naic.projection.log.formula.J38=MIN(K38,J$37)",
            "naic.projection.log.formula.K38=1/M$1*(MAX(M34R11,M35R11)-MAX(M34R9,M35R9))",
            "naic.projection.log.formula.E39=M38_if_M$17_true_else_null",
            "naic.projection.log.formula.G39=IF(M$30>M$33,MIN(F36,G37),null)",
            "naic.projection.log.formula.H39=M37_if_M$17_true_else_null",
            "naic.projection.log.formula.I39=M38_if_M$17_true_else_null",
            "naic.projection.log.formula.J39=M29/M$1/J38",
            "naic.projection.log.formula.L39=M30_if_M$17_true_else_null",
            "naic.projection.log.formula.M39=M31_if_M$17_true_else_null",
            "naic.projection.log.formula.N39=M32_if_M$17_true_else_null",
            "naic.projection.log.formula.O39=M33_if_M$17_true_else_null",
            "naic.projection.log.formula.CUP37=MAX(J37*M$6,E37)_for_r2_through_11",
            "naic.projection.log.formula.CUP39=MAX(MIN(J$37,BE39)*M$6,E39)",
            "naic.projection.log.formula.H39_AH37=M$7*(MIN(J37,BE39)*M$5)_or_M$7*MIN(CUP37,AM37)_if_M$8_false",
            "naic.projection.log.formula.I39_AI37=ADI37",
            "naic.projection.log.formula.J39_AJ37=AE37/(1-M$4)_if_r=1_else_AH37/(1-M$4)",
            "naic.projection.log.formula.K39_AK37=(J37-SUM(AF37:AJ37))*MIN($M$4,K$37)",
            "naic.projection.log.formula.L39_AL37=J37-SUM(AF37:AK37)",
            "naic.projection.log.formula.M39_AM37=(L37-AG37)/(1-M$4)_if_r=1_else_(L37-AH37)/(1-M$4)",
            "naic.projection.log.formula.N39_AN37=M37-K37_if_M$8_true_else_0_if_I$20_false_else_K37-(AA37/M$5)_if_K37<M$18_else_0",
            "naic.projection.log.formula.O39_AO37=AM37-L37_if_M$8_true_else_M37",
            "naic.projection.log.formula.Q39_AQ37=IF(OR(L37<1.5*BF39,M37<(E$39+$Q$30*J$39)),(M37-M$7*(CUP37*M$5))/(1-AE37),0)",
            "naic.projection.log.formula.R39_AR37=Q39-IF(Q39<-10%,ABS(Q39/$Q$30),0)",
            "naic.projection.log.note=alias_key_formats_are_not_computed_value_changes"
        };

        // Adds eight lines per kept row, keyed by the row number, so a missing row leaves a gap in
        // the r1 to r10 keys.
        foreach (var r in years)
        {
            var p = r.Row;
            logLines.Add($"naic.projection.log.years.r{p}.lower={r.RangeLowerRbc.ToString("R", CultureInfo.InvariantCulture)}");
            logLines.Add($"naic.projection.log.years.r{p}.upper={r.RangeUpperRbc.ToString("R", CultureInfo.InvariantCulture)}");
            logLines.Add($"naic.projection.log.years.r{p}.above_trend_test_act={r.AboveTrendTestAct.ToString("R", CultureInfo.InvariantCulture)}");
            logLines.Add($"naic.projection.log.years.r{p}.above_trend_test_apl={r.AboveTrendTriggerApl.ToString("R", CultureInfo.InvariantCulture)}");
            logLines.Add($"naic.projection.log.years.r{p}.calendar_year={r.CalendarYear}");
            logLines.Add($"naic.projection.log.years.r{p}.decision_is_named_scenario_decision=false");
            logLines.Add($"naic.projection.log.years.r{p}.tx_risk_amount={r.TxRiskAmount.ToString("R", CultureInfo.InvariantCulture)}");
            logLines.Add($"naic.projection.log.years.r{p}.incremental_width={r.IncrementalWidth?.ToString("R", CultureInfo.InvariantCulture) ?? "null"}");
        }
        // The trailing newline is part of the text that Sha(log) hashes below, so dropping it
        // changes the hash.
        var log = string.Join('\n', logLines) + '\n';

        // The current-period RBC and rangeUpper are each passed twice. The trend values come from
        // the last kept row, and the ninth index holds row 10 only when all ten rows exist.
        // Missing rows yield 0.
        return new NaicRbcProjectionSummary(
            run.NaicRbcSettings.FormulaYear,
            selected.Basis,
            run.NaicRbcSettings.SelectedPartitionScope,
            NaicRbcLineItemPartitionMode.Empirical,
            false,
            selected.CandidateId,
            run.NaicRbcSettings.SelectedMethodologyDisplayName ?? selected.BasisDisplayName,
            selected.ReportingState,
            status,
            quantity.Value,
            opRisk,
            selected.SelectedCurrentPeriodRbc,
            rangeLower,
            rangeUpper,
            years.LastOrDefault()?.AboveTrendTestAct ?? 0,
            years.LastOrDefault()?.AboveTrendTriggerApl ?? 0,
            null,
            selected.SelectedCurrentPeriodRbc,
            years.ElementAtOrDefault(9)?.AboveTrendTestAct ?? 0,
            rangeUpper,
            constants.CompanyActionLevel,
            false,
            null,
            years,
            log,
            Sha(log),
            Sha(JsonSerializer.Serialize(new { constants, status, rangeLower, rangeUpper, years = years.Select(x => new { x.Row, x.RangeLowerRbc, x.RangeUpperRbc, x.AboveTrendTestAct, x.AboveTrendTriggerApl, x.TxRiskAmount, x.IncrementalWidth }) }, JsonSerializerOptions.Web)));
    }

    /// <summary>
    /// The cumulative actual of the quantity index: the sum of the period amounts in its text
    /// (separated by semicolons, commas, spaces or lines), or null when none reads as a finite number.
    /// </summary>
    private static double? GetCumulativeActual(string? text)
    {
        // Commas count as separators, so "1,000" reads as the two amounts 1 and 0 and sums to 1,
        // while "1;2 3" sums to 6.
        var amounts = (text ?? string.Empty).Split([';', ',', ' ', '\t', '\r', '\n'], StringSplitOptions.RemoveEmptyEntries)
            .Select(x => double.TryParse(x, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) && double.IsFinite(v) ? v : (double?)null)
            .ToList();
        // A single unreadable token, such as the x in "1,x", rejects the whole text instead of
        // being skipped.
        if (amounts.Count == 0 || amounts.Any(x => x is null)) return null;
        var total = amounts.Sum(x => x!.Value);
        // The sum can overflow even when each amount is finite, for example 1e308 plus 1e308
        // becomes infinity, so the total is checked again.
        return double.IsFinite(total) ? total : null;
    }

    /// <summary>The SHA-256 of the text (UTF-8), as lower-case hexadecimal.</summary>
    private static string Sha(string text) => Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(text)));

    /// <summary>
    /// A decreasing curve, 280.29 * x^-0.255, applied after subtracting the reduction and flooring
    /// at 0. A value of 1 gives 280.29, and a value at or below the reduction gives positive
    /// infinity.
    /// </summary>
    private static double position(double value, double reduction = 0)
    {
        var adjusted = Math.Max(value - reduction, 0);
        return 280.29 * Math.Pow(adjusted, -0.255);
    }

    /// <summary>
    /// Above 1 when lower &lt; upper, because position falls as its input grows.
    /// </summary>
    private static double atpRatio(double lower, double upper) => position(lower) / position(upper);
}
