/*
 * Derives the factor used to allocate capital from a settings object that selects one of three
 * methods. Calculate first checks every history row in ascending YearsPrior order and records a
 * ratio and status for each; only if no row is invalid does it compute the prior-year ratio, the
 * mean and the derived factor. A switch on the method then decides which factor, if any, goes into
 * AppliedFactor, along with Source and Note text. ValidPair is the shared rule for an
 * ECR/liabilities pair, and SetOverride applies the manual BscrProxyFactor both for Automatic
 * without history and for ManualOverride. When no factor can be applied, this code never sets
 * AppliedFactor and Note explains why.
 */
using MimeNo.Models;

namespace MimeNo.Engine.Bermuda;

public static class BermudaBscrProxyCalculator
{
    /// <summary>
    /// Used only in Automatic mode when no row is invalid, no row yields a ratio and no manual
    /// factor is given; the result is then flagged with UsesFallbackFactor.
    /// </summary>
    public const double FallbackFactor = 0.10;

    public static BermudaBscrProxyResult Calculate(
        BermudaBscrSettingsInput? settings)
    {
        // A null settings object is replaced by defaults so nothing below dereferences null; the
        // outcome then follows the default ProxyMethod.
        settings ??= new BermudaBscrSettingsInput();
        var result = new BermudaBscrProxyResult
        {
            Method = settings.ProxyMethod
        };
        List<BermudaBscrProxyHistoryInput> history =
            settings.ProxyHistory ?? new List<BermudaBscrProxyHistoryInput>();
        // Holds each accepted YearsPrior; HashSet.Add returns false on a repeat, so a second row
        // for the same year is marked invalid while the first keeps its ratio.
        var seen = new HashSet<int>();
        bool anyInvalid = false;
        // Ordering makes Ratios ascending by year; OrderBy is stable, so among duplicates the row
        // that came first in the input is the one accepted.
        foreach (BermudaBscrProxyHistoryInput row in history.OrderBy(x => x.YearsPrior))
        {
            double? ratio = null;
            string status;
            // The range test short-circuits before Add, so out-of-range years are never recorded
            // in seen.
            if (row.YearsPrior < 1 || row.YearsPrior > 3 || !seen.Add(row.YearsPrior))
            {
                status = "Invalid or duplicate years prior (must be 1, 2 or 3).";
                anyInvalid = true;
            }
            else if (row.Ecr == null && row.TotalEbsLiabilities == null)
            {
                // A row with both values blank is skipped without making the history invalid; a
                // row with only one value blank falls through to ValidPair and fails.
                status = "Not supplied";
            }
            else if (!ValidPair(row.Ecr, row.TotalEbsLiabilities))
            {
                status =
                    "Invalid pair: supply finite, non-negative ECR and positive total EBS liabilities.";
                anyInvalid = true;
            }
            else
            {
                // ValidPair guarantees a finite, positive denominator; for example, ECR 50 and
                // liabilities 1000 give 0.05. The finite check below catches overflow, such as a
                // huge ECR over a tiny liability total.
                ratio = row.Ecr!.Value / row.TotalEbsLiabilities!.Value;
                if (!double.IsFinite(ratio.Value))
                {
                    ratio = null;
                    anyInvalid = true;
                    status = "Ratio is non-finite.";
                }
                else
                {
                    status = "Included";
                }
            }
            result.Ratios.Add(new BermudaBscrProxyRatio(
                row.YearsPrior, row.Ecr, row.TotalEbsLiabilities, ratio, status, row.Source));
        }
        BermudaBscrProxyRatio[] valid = result.Ratios.Where(x => x.Ratio != null).ToArray();
        // Null when the year-1 row is absent, blank or invalid.
        result.PriorYearRatio = result.Ratios.FirstOrDefault(x => x.YearsPrior == 1)?.Ratio;
        // Any invalid row suppresses the average and the derived factor entirely, rather than
        // averaging the remaining rows.
        if (!anyInvalid && valid.Length > 0)
        {
            // Each ratio is divided by the count before summing; for example, ratios 0.05, 0.07
            // and 0.09 give a mean of 0.07.
            result.AverageRatio = valid.Sum(x => x.Ratio!.Value / valid.Length);
            // For example, prior-year 0.05 and mean 0.07 give 0.07; a missing prior-year ratio
            // counts as 0, so the mean wins because every ratio is non-negative.
            result.DerivedFactor =
                Math.Max(result.PriorYearRatio ?? 0d, result.AverageRatio.Value);
            if (!double.IsFinite(result.DerivedFactor.Value))
            {
                result.DerivedFactor = null;
                result.AverageRatio = null;
                anyInvalid = true;
            }
        }

        switch (settings.ProxyMethod)
        {
            case BermudaBscrProxyMethod.Automatic:
                // Invalid history here blocks both the manual factor and the fallback, leaving
                // AppliedFactor unset.
                if (anyInvalid)
                {
                    result.Note =
                        "Final BMA currency capital is unavailable: the ECR / total EBS-liability history contains an incomplete, invalid or duplicate year. Correct the history; no fallback factor is applied. A blank is not zero.";
                }
                else if (result.DerivedFactor != null)
                {
                    result.AppliedFactor = result.DerivedFactor.Value;
                    result.Source = "Calculated from historical ECR / total EBS liabilities";
                    result.Note =
                        $"MAX(prior-year ratio, arithmetic mean of {valid.Length} supplied annual ratios). Entirely blank years are excluded; explicit zero ECR is included as zero."
                        + (result.PriorYearRatio == null ? " Prior-year pair is absent; assessment is the available-history mean (not the latest earlier year's maximum)." : "")
                        + (settings.BscrProxyFactor != null ? " The manual factor is ignored while historical pairs are available." : "");
                }
                else if (settings.BscrProxyFactor != null)
                {
                    SetOverride(
                        result,
                        settings,
                        "Exploratory factor (no historical pairs supplied)");
                }
                else
                {
                    result.AppliedFactor = FallbackFactor;
                    result.UsesFallbackFactor = true;
                    result.Source = "Fallback factor of 10%: no ECR history or factor entered";
                    result.Note =
                        "Warning: no historical ECR / total EBS liabilities and no capital-allocation factor are entered, so the documented fallback factor of 10% is applied. It is not a BMA-prescribed value. Enter the history (FX proxy history on the BMA sheet), a factor (BSCR proxy factor setting on the BMA sheet or the dashboard), or choose the First submission method. The balance-sheet FX stress is calculated separately.";
                }
                break;
            case BermudaBscrProxyMethod.FirstSubmission:
                // Any row with either value present counts as conflicting history, even a row
                // whose YearsPrior was rejected above.
                if (history.Any(x => x.Ecr != null || x.TotalEbsLiabilities != null))
                {
                    result.Note =
                        "The First submission method asserts that there are no prior submissions, but historical figures are present. Select Automatic or remove the conflicting history.";
                }
                else if (!ValidPair(
                    settings.FirstSubmissionEcrExcludingCurrencyRisk,
                    settings.FirstSubmissionTotalEbsLiabilities))
                {
                    result.Note =
                        "The First submission method requires a finite, non-negative full ECR excluding currency risk and positive total EBS liabilities. A market or insurance subtotal is not ECR.";
                }
                else
                {
                    // For example, 80 over 1000 gives 0.08, which becomes both the derived and the
                    // applied factor.
                    double ratio =
                        settings.FirstSubmissionEcrExcludingCurrencyRisk!.Value /
                        settings.FirstSubmissionTotalEbsLiabilities!.Value;
                    if (!double.IsFinite(ratio))
                    {
                        result.Note = "First-submission ratio is non-finite.";
                    }
                    else
                    {
                        result.DerivedFactor = ratio;
                        result.AppliedFactor = ratio;
                        result.Source =
                            "First submission: supplied full ECR excluding FX / total EBS liabilities";
                        result.Note =
                            "No prior submissions explicitly selected. The numerator is externally supplied, not reconstructed from this calculator's partial modules. "
                            + (string.IsNullOrWhiteSpace(settings.FirstSubmissionSource)
                                ? "Financial source has not been documented."
                                : settings.FirstSubmissionSource);
                    }
                }
                break;
            case BermudaBscrProxyMethod.ManualOverride:
                // The manual factor applies whatever the history holds; any DerivedFactor computed
                // from the history stays on the result.
                SetOverride(result, settings, "Explicit manual override");
                if (result.DerivedFactor != null)
                {
                    // This appends to whatever Note SetOverride left, including its rejection
                    // message when the factor was invalid.
                    result.Note +=
                        " The independently derived historical factor is retained for comparison, but not applied.";
                }
                if (anyInvalid)
                {
                    result.Note += " Historical inputs contain errors and are not used in manual mode.";
                }
                break;
            default:
                result.Note =
                    "Unknown capital-allocation method; choose Automatic, First submission or Manual override.";
                break;
        }
        return result;
    }

    private static bool ValidPair(double? ecr, double? liabilities)
    {
        // Zero ECR is accepted as a zero ratio, but liabilities must be strictly positive because
        // they are the denominator.
        return ecr != null && double.IsFinite(ecr.Value) && ecr.Value >= 0d &&
               liabilities != null && double.IsFinite(liabilities.Value) && liabilities.Value > 0d;
    }

    private static void SetOverride(
        BermudaBscrProxyResult result,
        BermudaBscrSettingsInput settings,
        string source)
    {
        // Rejects null, NaN, infinity and negative values, and returns with AppliedFactor and
        // Source left unset so only the Note records the problem.
        if (settings.BscrProxyFactor == null ||
            !double.IsFinite(settings.BscrProxyFactor.Value) ||
            settings.BscrProxyFactor.Value < 0d)
        {
            result.Note =
                "The BMA capital-allocation factor must be a finite, non-negative decimal; a blank factor is not zero.";
            return;
        }
        result.AppliedFactor = settings.BscrProxyFactor.Value;
        result.Source = source;
        // A documented source replaces the generic note; the factor itself is applied either way.
        result.Note = string.IsNullOrWhiteSpace(settings.ProxyOverrideSource)
            ? "Editable fallback factor applied. This is a capital-allocation assumption, not an exchange-rate shock."
            : $"Manual source: {settings.ProxyOverrideSource}";
    }
}
