/*
 * Maps a credit exposure class, rating category, effective maturity and default flag to a capital
 * factor, a citation string and a maturity-band label. Input class names are matched
 * case-insensitively against IcsCreditExposureClasses.All. Exempt classes get a zero factor, five
 * table-backed families delegate to IcsCalibration2024, and four fixed classes use constants.
 * ReferenceRows is built once, during type initialisation, by calling TrySelect for every family,
 * rating row and band, so a calibration gap throws when the class is first used.
 * IcsCreditRiskCalculation pairs a module result keyed "Credit" with a list of coverage issues.
 */
using System.Diagnostics.CodeAnalysis;
using MimeNo.Models;

namespace MimeNo.Engine.Ics;

public sealed record IcsCreditFactorSelection(double Factor, string Reference, string MaturityBand);

/// <summary>
/// Factors always holds 15 entries, one per maturity band from 0 to 14, including rows for fixed
/// and exempt classes.
/// </summary>
public sealed record IcsCreditFactorReferenceRow(string ExposureClass, string Reference, string RatingBand,
    IReadOnlyList<double> Factors, string Eligibility);

public static class IcsCreditFactors
{
    public const double ExemptCreditFactor = 0.0;
    public const string ExemptionReference = "L2-246 / not subject to Credit risk (p. 86)";
    public const double PolicyLoanFactor = 0.0;
    public const double ShortTermRegulatedBankFactor = 0.004;
    public const double AgentBrokerReceivableFactor = 0.063;
    public const double OtherAssetFactor = 0.08;
    public const string MaturityConvention =
        "Band convention: 0 <= M <= 1, then n-1 < M <= n through 13; 13 < M < 14; M >= 14 uses the printed 14+ column. Interior shared endpoints retain the application convention. No interpolation. M is the L2-254 effective maturity, not duration.";

    /// <summary>
    /// Normalizing first lets input such as " sovereign " match, while an unrecognised name becomes
    /// empty and returns false.
    /// </summary>
    public static bool IsExempt(string exposureClass)
    {
        var normalized = Normalize(exposureClass);
        return normalized is "Sovereign" or "Multilateral development bank" or "Supranational organisation";
    }
    /// <summary>
    /// Reinsurance counts as tabulated but has no table of its own; TrySelect sends it to the
    /// corporate table.
    /// </summary>
    public static bool IsTabulated(string exposureClass)
    {
        var normalized = Normalize(exposureClass);
        return normalized is "Public sector" or "Corporate" or "Reinsurance" or "Infrastructure" or "Securitisation" or "Resecuritisation";
    }

    public static bool TrySelect(string exposureClass, int? ratingCategory, double effectiveMaturityYears,
        bool inDefault,
        [NotNullWhen(true)] out IcsCreditFactorSelection? selection)
    {
        selection = null;
        var normalized = Normalize(exposureClass);
        var tabulated = IsTabulated(normalized);
        // Only tabulated classes are validated, so exempt and fixed classes ignore rating and
        // maturity, even NaN. A null rating passes the range test and means unrated: Corporate
        // with rating 8 fails, but Corporate with a null rating and M = 2.3 proceeds.
        if (tabulated && (!double.IsFinite(effectiveMaturityYears) || effectiveMaturityYears < 0 ||
            ratingCategory is < 1 or > 7))
            return false;
        double factor; string reference;
        // The case labels are case-sensitive, which works because Normalize returns the canonical
        // spelling.
        switch (normalized)
        {
            case "Sovereign" or "Multilateral development bank" or "Supranational organisation":
                factor = ExemptCreditFactor; reference = ExemptionReference; break;
            case "Public sector":
                factor = IcsCalibration2024.PublicSectorCreditFactor(ratingCategory, effectiveMaturityYears, inDefault); reference = "L2-280 / Table 22 (pp. 92-93)"; break;
            case "Corporate" or "Reinsurance":
                factor = IcsCalibration2024.CorporateCreditFactor(ratingCategory, effectiveMaturityYears, inDefault); reference = "L2-280 / Table 23 (p. 93)"; break;
            case "Securitisation":
                factor = IcsCalibration2024.SecuritisationCreditFactor(ratingCategory, effectiveMaturityYears, inDefault); reference = "L2-280 / Table 24 (pp. 93-94)"; break;
            case "Resecuritisation":
                factor = IcsCalibration2024.ResecuritisationCreditFactor(ratingCategory, effectiveMaturityYears, inDefault); reference = "L2-280 / Table 25 (pp. 94-95)"; break;
            case "Infrastructure":
                factor = IcsCalibration2024.InfrastructureCreditFactor(ratingCategory, effectiveMaturityYears, inDefault); reference = "L2-280 / Table 26 (p. 95)"; break;
            case "Policy loan":
                factor = PolicyLoanFactor; reference = "L2-281 / policy loans (p. 95)"; break;
            case "Short-term regulated bank":
                factor = ShortTermRegulatedBankFactor; reference = "L2-250 / L2-281 / regulated bank (p. 95)"; break;
            case "Agent / broker receivable":
                factor = AgentBrokerReceivableFactor; reference = "L2-281 / agent-broker receivables (p. 95)"; break;
            case "Other":
                factor = OtherAssetFactor; reference = "L2-281 / other assets (p. 95)"; break;
            // This catches the empty string produced for unknown names and any class in the list
            // that has no branch here.
            default: return false;
        }
        // The label records why a class has no band: exempt or fixed. Tabulated classes get their
        // actual band.
        selection = new IcsCreditFactorSelection(factor, reference,
            IsExempt(normalized) ? "Exempt - no effective-maturity band"
            : tabulated ? BandLabel(effectiveMaturityYears) : "Fixed factor - no effective-maturity band");
        return true;
    }

    public static string BandLabel(double effectiveMaturityYears)
    {
        var band = IcsCalibration2024.MaturityBand(effectiveMaturityYears);
        // Bands 0, 13 and 14 get custom wording; any other band b reads "b-(b+1)", so band 5 gives
        // "5-6 (5 < M <= 6)".
        return band == 14 ? "14+ (M >= 14)" : band == 0 ? "0-1 (0 <= M <= 1)" : band == 13 ? "13-14 (13 < M < 14)" : $"{band}-{band + 1} ({band} < M <= {band + 1})";
    }

    /// <summary>
    /// A null or whitespace-padded value is trimmed, or replaced by empty, before comparison. No
    /// match yields empty rather than null.
    /// </summary>
    private static string Normalize(string value) => IcsCreditExposureClasses.All.FirstOrDefault(x =>
        x.Equals(value?.Trim() ?? string.Empty, StringComparison.OrdinalIgnoreCase)) ?? string.Empty;

    private static IReadOnlyList<IcsCreditFactorReferenceRow> BuildReferenceRows()
    {
        var rows = new List<IcsCreditFactorReferenceRow>();
        // Eight rows per family: ratings 1 and 2 share one row sampled with rating 1, and "In
        // Default" uses a null rating with the default flag set.
        foreach (var exposure in new[] { "Public sector", "Corporate", "Securitisation", "Resecuritisation", "Infrastructure" })
            foreach (var (rating, inDefault, label) in new (int?, bool, string)[]
            {
                (1, false, "1 or 2"), (3, false, "3"), (4, false, "4"), (5, false, "5"), (6, false, "6"),
                (7, false, "7"), (null, false, "Unrated"), (null, true, "In Default")
            })
            {
                var factors = new double[15];
                var reference = string.Empty;
                for (var band = 0; band < factors.Length; band++)
                {
                    // Sampling at band + 0.5 (0.5, 1.5 … 14.5) keeps each probe off the integer
                    // edges where bands meet. A false result means the calibration has no factor
                    // for a combination this table expects.
                    if (!TrySelect(exposure, rating, band + 0.5, inDefault, out var selection))
                        throw new InvalidOperationException("A supported calibration family has no factor.");
                    factors[band] = selection.Factor;
                    // Overwriting is harmless because the reference depends only on the class, not
                    // the band.
                    reference = selection.Reference;
                }
                rows.Add(new IcsCreditFactorReferenceRow(
                    exposure == "Corporate" ? "Corporate / Reinsurance" : exposure,
                    reference, label,
                    Array.AsReadOnly(factors),
                    exposure == "Infrastructure"
                        ? "Qualifying infrastructure debt: L2-248 and Annex 3. Sourced exposure, RC and effective maturity."
                        : "Sourced exposure, applicable ICS RC/default status and L2-254/L2-257 effective maturity."));
            }
        foreach (var (exposure, eligibility) in new[]
        {
            ("Policy loan", "Explicit sourced policy-loan classification and net credit exposure."),
            ("Short-term regulated bank", "L2-250: Basel-regulated bank; original maturity <3 months (zero for demand deposits). Not remaining maturity."),
            ("Agent / broker receivable", "Explicit sourced receivable from an agent or broker; not all receivables."),
            ("Other", "Explicit residual asset class only; not a fallback for opaque funds, mortgages or a missing classification.")
        })
        {
            // A null rating and zero maturity are enough here, since fixed classes skip the
            // tabulated validation.
            if (!TrySelect(exposure, null, 0.0, false, out var selection) || selection is null)
                throw new InvalidOperationException("A supported fixed calibration has no factor.");
            rows.Add(new IcsCreditFactorReferenceRow(exposure, selection.Reference, "All (fixed)",
                Array.AsReadOnly(Enumerable.Repeat(selection.Factor, 15).ToArray()),
                eligibility));
        }
        // Exempt rows use the constants directly rather than TrySelect, because they have no
        // rating or band dependence.
        foreach (var exposure in new[] { "Sovereign", "Multilateral development bank", "Supranational organisation" })
            rows.Add(new IcsCreditFactorReferenceRow(exposure, ExemptionReference, "Not rating-dependent (exempt)",
                Array.AsReadOnly(Enumerable.Repeat(ExemptCreditFactor, 15).ToArray()),
                exposure == "Sovereign"
                    ? "National-government credit exposure. Municipal/regional debt is not automatically exempt; government ownership alone is insufficient. Full eligible guarantees require sourced classification; no partial-cover substitution is inferred."
                    : "Explicit sourced classification of the actual MDB or supranational credit exposure. No issuer-name/rating inference. This credit exemption does not itself exclude NDSR or concentration."));
        return rows.AsReadOnly();
    }
    /// <summary>
    /// Rows appear in a fixed order: the tabulated families, then the fixed classes, then the
    /// exempt classes.
    /// </summary>
    public static IReadOnlyList<IcsCreditFactorReferenceRow> ReferenceRows { get; } = BuildReferenceRows();
}
public sealed class IcsCreditRiskCalculation
{
    public IcsModuleResult Module { get; set; } = new() { Key = "Credit", Label = "Credit risk" };
    public List<IcsCoverageIssue> CoverageIssues { get; set; } = new();
}
