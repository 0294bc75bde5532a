/*
 * Shared helpers for the detailed insurance modules of the ICS engine. Start creates a module
 * result and checks its settings row, Problem records each failed check, and Finish runs once at
 * the end to clean up the figures, set the module's amount, status and note, and add the Total
 * audit row. The order of these calls matters, because Problem clears Complete and Finish reads
 * it. Fx, Amount, Evidence and Equicorrelation signal bad input by throwing ArgumentException or
 * ArithmeticException. Inside the delegate passed to SafeCalculation, such a failure becomes a
 * Partial result rather than an exception.
 */
using System.Globalization;
using MimeNo.Models;

namespace MimeNo.Engine.Ics;

internal static class IcsInsuranceSupport
{
    /// <summary>
    /// Source citation that Finish stamps on the module result and on its Total audit row.
    /// </summary>
    internal const string Reference = "IAIS ICS December 2024, L2-137–203 / Tables 5–16";
    /// <summary>
    /// Only argument, arithmetic and invalid-operation exceptions are caught here, and any other
    /// exception propagates. The fallback result runs the normal Start checks, adds a Calculation
    /// problem and is then finished, so its status is always Partial.
    /// </summary>
    internal static IcsInsuranceDetailResult SafeCalculation(
        RunModel run,
        string module,
        string label,
        Func<IcsInsuranceDetailResult> calculate)
    {
        try { return calculate(); }
        catch (Exception calculationError)
            when (calculationError is ArgumentException or ArithmeticException or InvalidOperationException)
        {
            var unavailable = Start(run, module, label);
            Problem(unavailable, "Calculation", calculationError.Message);
            Finish(unavailable, "Detailed calculation unavailable; no fallback");
            return unavailable;
        }
    }
    /// <summary>
    /// A module is on the detailed route when at least one of its settings rows sets
    /// UseDetailedInputs, even if other rows for the same module do not.
    /// </summary>
    internal static bool Detailed(RunModel run, string module) =>
        run.IcsInsuranceSettings.Any(x =>
            IcsModuleKeys.Is(x.Module, module) && x.UseDetailedInputs);
    internal static IcsInsuranceDetailResult Start(RunModel run, string module, string label)
    {
        var result = new IcsInsuranceDetailResult
        {
            Detailed = Detailed(run, module),
            Module = new IcsModuleResult { Key = module, Label = label }
        };
        // A result for a module that is not on the detailed route skips the scope and
        // reporting-date checks below.
        if (!result.Detailed) return result;
        var setting = run.IcsInsuranceSettings.Where(x => IcsModuleKeys.Is(x.Module, module)).ToArray();
        // Zero rows and duplicate rows both fail this check. For example, two rows where only one
        // has ScopeComplete still records a Scope problem.
        if (setting.Length != 1 || !setting[0].ScopeComplete || string.IsNullOrWhiteSpace(setting[0].Source))
            Problem(result, "Scope", "Exactly one sourced module settings row with ScopeComplete is needed. Missing or partial detailed inputs do not become a zero/Complete module.");
        // The date is checked only when there is exactly one row, so duplicate rows report only
        // the Scope problem.
        if (setting.Length == 1 && !Dated(setting[0], run))
            Problem(result, "Reporting date", "Settings AsOfDate must be yyyy-MM-dd and equal the run valuation date. Frozen insurance data cannot be reused silently in a projection or changed-date run.");
        return result;
    }
    /// <summary>
    /// The AsOfDate string must match the yyyy-MM-dd pattern exactly, so any other separator or a
    /// time part fails to parse. Only the date part of ValuationDate is compared.
    /// </summary>
    internal static bool Dated(IcsInsuranceSettingsInput settings, RunModel run) =>
        DateTime.TryParseExact(settings.AsOfDate, "yyyy-MM-dd", CultureInfo.InvariantCulture,
            DateTimeStyles.None, out var date) && date.Date == run.ValuationDate.Date;
    internal static void Finish(IcsInsuranceDetailResult result, string method)
    {
        // If any of the seven figures is NaN or infinite, a problem is recorded and all seven are
        // reset to zero. The module amount then becomes 0 with Partial status, instead of a
        // non-finite amount.
        if (!new[] { result.Gross, result.WithoutActions, result.AfterNonFdbActions,
            result.WithAllActions, result.MortgageTransfer, result.CreditTransfer,
            result.ContingentCredit }.All(double.IsFinite))
        {
            Problem(result, "Arithmetic", "Insurance calculation overflowed; no finite result is available.");
            result.Gross = result.WithoutActions = result.AfterNonFdbActions =
            result.WithAllActions = result.MortgageTransfer = result.CreditTransfer =
            result.ContingentCredit = 0;
        }
        // The reported amount is floored at zero. A WithAllActions of -20 gives an amount of 0,
        // while the Total audit row keeps the signed -20.
        result.Module.Amount = Math.Max(0, result.WithAllActions);
        result.Module.Method = method;
        // The overflow problem above has already cleared Complete by this point, so an overflowed
        // result is reported as Partial.
        result.Module.Status = result.Complete ? IcsCalculationStatus.Complete : IcsCalculationStatus.Partial;
        result.Module.Source = Reference;
        result.Module.Note = result.Complete
            ? "Detailed calculation and supplied scope/evidence assertions passed input checks."
            : "Detailed calculation is partial. Review the Insurance audit; supplied totals are not used in its place.";
        // The Total row is appended after any validation rows that Problem added earlier.
        result.Audit.Add(new() { Area = result.Module.Key, RecordId = "Total", Component = "Total",
            Method = method, GrossCharge = result.Gross, WithoutActions = result.WithoutActions,
            AfterNonFdbActions = result.AfterNonFdbActions, WithAllActions = result.WithAllActions,
            Status = result.Module.Status, Source = Reference, Note = result.Module.Note });
    }
    /// <summary>
    /// Every call marks the result incomplete and records the message twice: once as an issue, and
    /// once as a Partial "Validation" audit row keyed by the given id.
    /// </summary>
    internal static void Problem(IcsInsuranceDetailResult result, string id, string message,
        IcsIssuePurpose purpose = IcsIssuePurpose.ActionRequired, string code = "", string shortMessage = "")
    {
        result.Complete = false;
        result.Issues.Add(new() { Area = result.Module.Key, RecordId = id, Message = message,
            Purpose = purpose, Code = code, ShortMessage = shortMessage });
        result.Audit.Add(new() { Area = result.Module.Key, RecordId = id, Status = IcsCalculationStatus.Partial,
            Method = "Validation", Note = message });
    }
    /// <summary>
    /// Returns the multiplier from the given currency to the reporting currency. It uses a direct
    /// row (currency to reporting) as is, or takes the reciprocal of an inverse row (reporting to
    /// currency). With only an inverse rate of 1.25, the result is 0.8.
    /// </summary>
    internal static double Fx(RunModel run, string currency)
    {
        if (string.IsNullOrWhiteSpace(currency)) throw new ArgumentException("Currency is missing.");
        // The reporting currency itself returns 1 without consulting the rate table, whatever rows
        // exist.
        if (currency.Trim().Equals(run.ReportingCurrency, StringComparison.OrdinalIgnoreCase)) return 1;
        var direct = run.FxRates.Where(x => x.FromCurrency.Equals(currency.Trim(), StringComparison.OrdinalIgnoreCase)
            && x.ToCurrency.Equals(run.ReportingCurrency, StringComparison.OrdinalIgnoreCase)).ToArray();
        var inverse = run.FxRates.Where(x => x.ToCurrency.Equals(currency.Trim(), StringComparison.OrdinalIgnoreCase)
            && x.FromCurrency.Equals(run.ReportingCurrency, StringComparison.OrdinalIgnoreCase)).ToArray();
        // More than one direct row or more than one inverse row counts as ambiguous. Any matching
        // rate that is zero, negative or non-finite is rejected.
        if (direct.Length > 1 || inverse.Length > 1 || direct.Concat(inverse).Any(x => !double.IsFinite(x.Rate) || x.Rate <= 0))
            throw new ArgumentException($"Ambiguous/invalid FX for {currency} / {run.ReportingCurrency}.");
        // When both directions are supplied, their product must be 1 within 1e-8. Rates of 0.8 and
        // 1.25 give 1.0 and pass, while 0.8 and 1.2 give 0.96 and fail.
        if (direct.Length == 1 && inverse.Length == 1 && Math.Abs(direct[0].Rate * inverse[0].Rate - 1) > 1e-8)
            throw new ArgumentException($"Inconsistent inverse FX for {currency}.");
        return direct.Length == 1 ? direct[0].Rate : inverse.Length == 1 ? 1 / inverse[0].Rate :
            throw new ArgumentException($"A direct or inverse FX rate for {currency} / {run.ReportingCurrency} is required; no parity fallback.");
    }
    /// <summary>
    /// Computes sqrt((1-ρ)·Σx² + ρ·(Σx)²), which equals sqrt(Σx² + ρ·Σ over i≠j of x_i·x_j). For
    /// [3, 4] with ρ = 0.5 the result is sqrt(9 + 16 + 12) ≈ 6.083. With ρ = 0 it is 5, and with ρ
    /// = 1 it is 7.
    /// </summary>
    internal static double Equicorrelation(IEnumerable<double> values, double correlation)
    {
        var x = values.ToArray();
        if (x.Any(v => !double.IsFinite(v) || v < 0)) throw new ArgumentException("Aggregation inputs must be finite and non-negative.");
        // Dividing by the largest value keeps the squares from overflowing. For [3, 4], scale 4
        // gives [0.75, 1], and the root 1.5207 is multiplied back by 4.
        var scale = x.DefaultIfEmpty(0).Max();
        // DefaultIfEmpty makes an empty input give a scale of 0, so empty and all-zero inputs both
        // return 0 before any division.
        if (scale == 0d) return 0d;
        var normalised = x.Select(v => v / scale).ToArray();
        // The floor at zero stops a negative correlation from making the radicand negative and the
        // result NaN.
        var value = scale * Math.Sqrt(Math.Max(0d, (1 - correlation) * normalised.Sum(v => v * v)
            + correlation * Math.Pow(normalised.Sum(), 2)));
        if (!double.IsFinite(value)) throw new ArithmeticException("Insurance aggregation overflowed.");
        return value;
    }
    /// <summary>
    /// Rejects null and non-finite values. Negative values are rejected unless signed is true. The
    /// name appears in the error message.
    /// </summary>
    internal static double Amount(double? x, string name, bool signed = false) =>
        x is null || !double.IsFinite(x.Value) || !signed && x.Value < 0
            ? throw new ArgumentException($"{name} requires an explicit finite {(signed ? "value" : "non-negative amount")}.") : x.Value;
    /// <summary>
    /// Both the confirmation flag and a non-blank source are required, and either one missing
    /// throws.
    /// </summary>
    internal static void Evidence(bool confirmed, string source)
    {
        if (!confirmed || string.IsNullOrWhiteSpace(source))
            throw new ArgumentException("A completeness assertion and a dated input/model/evidence source are required.");
    }
    /// <summary>
    /// Uses a tolerance of the larger of 0.01 absolute and 1e-6 relative. 1,000,000 and 1,000,000.9
    /// are close (tolerance 1.0), while 100 and 100.02 are not (tolerance 0.01).
    /// </summary>
    internal static bool Close(double a, double b) =>
        Math.Abs(a - b) <= Math.Max(0.01d, 1e-6d * Math.Max(Math.Abs(a), Math.Abs(b)));

    /// <summary>
    /// Adds a single Info issue when any supplied risk-charge row exists for the module. Because
    /// Problem is not called, Complete and the audit stay as they were.
    /// </summary>
    internal static void SuppliedTotalsIgnored(RunModel run, IcsInsuranceDetailResult result)
    {
        if (run.IcsRiskChargeInputs.Any(x => IcsModuleKeys.Is(x.Module, result.Module.Key)))
            result.Issues.Add(new() {
                Severity = "Info",
                Area = result.Module.Key,
                Message = "Detailed route is selected: supplied ICS risk-charge rows for this module are retained but ignored, never added or used to hide incomplete inputs." });
    }
}
