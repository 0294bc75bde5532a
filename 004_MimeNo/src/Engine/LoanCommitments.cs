using System.Globalization;
using MimeNo.Models;

namespace MimeNo.Engine;

/// <summary>
/// The counterparty default risk treatment of undrawn loan commitments under the ALVIRIO Balance
/// Sheet (Art 192(5), A2.43): an undrawn loan commitment is treated like a financial guarantee,
/// so its loss given default is its nominal value less an Art 75 value of nil, at the FULL
/// commitment for its whole life, with no Level 1 assets set off against it.
///
/// The commitment is a free-standing Asset row (IsDirectLoanMortgage). The undrawn balance is
/// LoanUndrawnCommitment. It is in force while the commitment is still available to be drawn:
/// LoanAvailabilityEndDate (undrawn after a drawdown window ends is unused) and maturity.
/// </summary>
public static partial class LoanCommitments
{
    /// <summary>Scalar parameter switching Art 192(5) on. Default off (false).</summary>
    public const string AlvirioParameter = "LoanCommitmentsCounterpartyRisk";

    /// <summary>Licat weight for a cancellable commitment (10% of nominal).</summary>
    public const string Cancellable = "Cancellable";

    /// <summary>Licat weight for one-year-or-less original-maturity commitments (20%).</summary>
    public const string OneYearOrLess = "OneYearOrLess";

    /// <summary>Licat weight for over-one-year commitments (50%).</summary>
    public const string OverOneYear = "OverOneYear";

    /// <summary>
    /// The undrawn commitment a direct loan/mortgage asset carries at the valuation date, in the
    /// asset's currency — zero if it is not a commitment or has been fully drawn / expired.
    /// </summary>
    public static double Undrawn(RunModel run, AssetInput asset)
    {
        // A NaN or infinite undrawn balance counts as no commitment instead of spreading through
        // the exposure totals.
        if (!asset.IsDirectLoanMortgage
            || asset.LoanUndrawnCommitment <= 0.0 || !double.IsFinite(asset.LoanUndrawnCommitment))
        {
            return 0.0;
        }
        var asOf = run.ValuationDate.Date;
        // An availability end on the valuation date itself already counts as closed.
        if (asset.LoanAvailabilityEndDate is { } availabilityEnd && availabilityEnd.Date <= asOf)
        {
            return 0.0; // the drawdown window has closed
        }
        if (MaturityDate(run, asset) <= asOf)
        {
            return 0.0; // expired
        }
        return asset.LoanUndrawnCommitment;
    }

    /// <summary>The maturity date of a commitment: the direct date, else valuation date + years.</summary>
    public static DateTime MaturityDate(RunModel run, AssetInput asset)
    {
        // Remaining years use 365.25-day years from the valuation date, so 2.5 years gives 913
        // days after rounding; negative or non-finite years give the valuation date, which Undrawn
        // treats as expired.
        return asset.MaturityDate?.Date
               ?? run.ValuationDate.Date.AddDays(Math.Round(Math.Max(0d, double.IsFinite(asset.MaturityYears) ? asset.MaturityYears : 0d) * 365.25));
    }

    /// <summary>The date a commitment stops being drawable: the earlier of its maturity and its availability end.</summary>
    public static DateTime EndDate(RunModel run, AssetInput asset)
    {
        var maturity = MaturityDate(run, asset);
        // The availability end only wins when strictly earlier than maturity.
        return asset.LoanAvailabilityEndDate?.Date is { } end && end < maturity ? end : maturity;
    }

    /// <summary>
    /// The original maturity in 365.25-day years: from FirstIssueDate to the maturity date when
    /// the start of the loan is on the asset row, else from the valuation date; never negative.
    /// </summary>
    private static (double Years, bool FromIssue) OriginalMaturity(RunModel run, AssetInput asset)
    {
        var start = asset.FirstIssueDate?.Date;
        var days = (MaturityDate(run, asset) - (start ?? run.ValuationDate.Date)).TotalDays;
        return (Math.Max(0d, days / 365.25), start.HasValue);
    }

    /// <summary>
    /// Licat weight key and worksheet row text for one commitment, per AMSG Annex 1: 10% when
    /// cancellable without notice, 20% when the ORIGINAL maturity is one year or less, 50% over
    /// one year. Original maturity runs from the start of the loan when the issue date is on
    /// the asset row, else from the valuation date.
    /// </summary>
    public static (string Row, string Rationale) LicatConversion(RunModel run, AssetInput asset)
    {
        if (asset.LoanCommitmentCancellable)
        {
            return (Cancellable, "unconditionally cancellable at any time without notice");
        }
        // Exactly one year of original maturity falls in the 20% row; only strictly more than 1.0
        // goes to 50%.
        var (years, fromIssue) = OriginalMaturity(run, asset);
        // Invariant culture keeps the decimal point stable in the worksheet text whatever the
        // machine locale.
        var basis = years.ToString("0.0", CultureInfo.InvariantCulture)
                    + (fromIssue ? " years from the start of the loan" : " years remaining (no FirstIssueDate)");
        return (years > 1.0 ? OverOneYear : OneYearOrLess, "original maturity " + basis);
    }

    /// <summary>True when the scalar parameter switches Art 192(5) on.</summary>
    public static bool AlvirioCounterpartyRisk(RunModel run)
        => (run.ScalarParameters.FirstOrDefault(p => p.Regime == run.Regime
                                                     && p.Name.Equals(AlvirioParameter, StringComparison.OrdinalIgnoreCase))
            ?.Value ?? 0.0) >= 0.5;

    /// <summary>
    /// The undrawn commitment exposures in the run's reporting currency, keyed by borrower
    /// (issuer group, else issuer), with the credit quality step to read the probability of
    /// default off. The probability of default comes from a lookup the caller supplies so policy
    /// levels stay in one place. Returns nothing when the parameter is off.
    /// </summary>
    public static List<AlvirioLoanCommitmentExposure> AlvirioExposures(RunModel run,
        IReadOnlyList<AssetResult>? assets,
        Func<int, double> probabilityOfDefault)
    {
        var exposures = new List<AlvirioLoanCommitmentExposure>();
        // With the parameter off, the result is an empty list, never null.
        if (!AlvirioCounterpartyRisk(run))
        {
            return exposures;
        }
        // Duplicate result ids keep the first row's CQS; a null result list means every asset
        // falls back to its input CQS.
        var cqsById = (assets ?? Array.Empty<AssetResult>())
            .GroupBy(x => x.Id, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First().Cqs, StringComparer.OrdinalIgnoreCase);
        foreach (var group in run.Assets.Where(a => !a.LookThroughOnly && LoanCommitments.Undrawn(run, a) > 0.0)
                     .Select(a =>
                     {
                         // A CQS from the asset results takes precedence over the one on the input
                         // row.
                         var cqs = cqsById.TryGetValue(a.Id, out var resultCqs) ? resultCqs : a.Cqs;
                         // Borrower is the trimmed issuer group, else the trimmed issuer, else the
                         // asset id, so ungrouped commitments each stand alone.
                         var borrower = !string.IsNullOrWhiteSpace(a.IssuerGroup) ? a.IssuerGroup.Trim()
                             : !string.IsNullOrWhiteSpace(a.Issuer) ? a.Issuer.Trim() : a.Id;
                         // Converting before grouping lets commitments in different currencies to
                         // one borrower add up in the reporting currency.
                         return (Asset: a, Amount: LoanCommitments.Undrawn(run, a) * FxConverter.Rate(run, a.Currency, run.ReportingCurrency),
                             Cqs: cqs, Borrower: borrower);
                     })
                     .GroupBy(x => x.Borrower, StringComparer.OrdinalIgnoreCase))
        {
            // Art 75 value of nil, so loss given default is the nominal value; PD from the
            // borrower's CQS with the highest probability of default.
            var best = group.OrderByDescending(x => probabilityOfDefault(x.Cqs)).First();
            // The full undrawn sum is the loss given default; nothing is set off against it.
            var lossGivenDefault = group.Sum(x => x.Amount);
            // The borrower is charged the worst PD among its commitments, so a CQS 2 and a CQS 5
            // line together both take the CQS 5 PD.
            var pd = probabilityOfDefault(best.Cqs);
            exposures.Add(new AlvirioLoanCommitmentExposure(
                group.Key,
                group.Select(x => x.Asset.Id).ToList(),
                lossGivenDefault,
                best.Cqs,
                pd,
                string.Create(CultureInfo.InvariantCulture,
                    $"Undrawn commitments of {string.Join(", ", group.Select(x => x.Asset.Id))}: loss-given-default {lossGivenDefault:N2}, the nominal value less an Art 75 value of nil (Art 192(5)); PD {pd:0.###%} (CQS {best.Cqs}).")));
        }
        return exposures;
    }
}
