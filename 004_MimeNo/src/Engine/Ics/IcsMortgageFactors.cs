/*
 * Picks a capital factor for a mortgage credit exposure from a sourced classification input.
 * TrySelect first checks the exposure class, the sources, the exposure amount and the performance
 * status. It gives a flat 35% to non-performing loans. Performing residential loans take a factor
 * from an LTV table. Performing commercial and agricultural loans take a regular borrower factor
 * (through SelectBorrower and IcsCreditFactors) or a Method 1, 2 or 3 category factor, depending
 * on which data are present. Every rejection returns false with a note saying what to supply.
 * ReferenceRows is built once from the same constants and tables, so display rows and lookups
 * share one source.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using MimeNo.Models;

namespace MimeNo.Engine.Ics;

/// <summary>CARR Annex 21 residential/commercial market-risk factors.</summary>
public static class IcsMortgageFactors
{
    /// <summary>
    /// Shared 35% charge for every non-performing route. It also equals CommercialFactors entries 6
    /// and 7, so CM6 and CM7 give the same figure whichever path picks them.
    /// </summary>
    public const double NonPerformingFactor = 0.35;
    public const double Method3Factor = 0.08;
    public const double IndependentIncomeCap = 0.036;
    /// <summary>
    /// Appended to the audit note of every Method 1 and Method 2 result, so the text must stay in
    /// step with the comparisons in CommercialMethod1Category, CommercialMethod2Category and
    /// ResidentialFactor.
    /// </summary>
    public const string BoundaryConvention =
        "Tables 27/29 commercial bands are continuous lower-inclusive bands: <60%, [60%,70%), [70%,80%), [80%,90%), " +
        "[90%,100%), >=100% for Method 1; <60%, [60%,80%), [80%,100%), >=100% for Method 2. Printed 59/59.9 etc. upper captions " +
        "are interpreted as the next lower bound exclusive, without input rounding. Residential Tables 30/31 use their printed <= upper boundaries. " +
        "LTV is decimal; DSCR is a multiple.";
    /// <summary>
    /// Rows are DSCR bands (9, lowest DSCR first) and columns are LTV bands (6, lowest LTV first).
    /// For example, DSCR 1.5 is row 5 and LTV 0.75 is column 2, which gives category 2, i.e. CM2 at
    /// 6.0%.
    /// </summary>
    private static readonly int[,] Method1Categories = new[,]
    {
        {3,3,3,4,4,5}, {3,3,3,4,4,5}, {3,3,3,4,4,5}, {2,2,3,3,4,4},
        {2,2,3,3,3,3}, {1,2,2,2,3,3}, {1,1,1,2,3,3}, {1,1,1,2,2,2}, {1,1,1,2,2,2}
    };
    /// <summary>
    /// Indexed by category minus one, so CM1 is 4.8% and CM7 is 35%.
    /// </summary>
    private static readonly double[] CommercialFactors = { 0.048, 0.060, 0.078, 0.158, 0.235, 0.350, 0.350 };
    /// <summary>
    /// Static initializers run in textual order, and BuildReferenceRows reads Method1Categories and
    /// CommercialFactors. Moving this property above those fields would build the rows from null
    /// arrays.
    /// </summary>
    public static IReadOnlyList<IcsMortgageFactorReferenceRow> ReferenceRows { get; } = BuildReferenceRows();

    /// <summary>
    /// Trims and ignores case. A null class yields false, because null never equals any of the
    /// three names.
    /// </summary>
    public static bool IsMortgage(string exposureClass) =>
        string.Equals(exposureClass?.Trim(), "Residential mortgage", StringComparison.OrdinalIgnoreCase)
        || string.Equals(exposureClass?.Trim(), "Commercial mortgage", StringComparison.OrdinalIgnoreCase)
        || string.Equals(exposureClass?.Trim(), "Agricultural mortgage", StringComparison.OrdinalIgnoreCase);

    /// Supports both the InDefault boolean and the performance-status enumeration.
    public static bool IsNonPerforming(IcsAssetClassificationInput input)
    {
        // Either the InDefault flag or a normalised status of Delinquent, Foreclosure or
        // Non-performing counts; a null input counts as performing here.
        bool inDefault = input?.InDefault == true
            || IcsMortgagePerformanceStatuses.Normalize(input?.MortgagePerformanceStatus) is "Delinquent" or "Foreclosure" or "Non-performing";
        return inDefault;
    }

    /// <summary>
    /// Always false for residential loans and for non-performing ones. Otherwise it needs a rated
    /// commercial mortgage or an explicit false for property-income dependency; a null dependency
    /// does not qualify.
    /// </summary>
    public static bool RequiresBorrowerFactor(string exposureClass, IcsAssetClassificationInput input) =>
        IsMortgage(exposureClass) && !IsNonPerforming(input) &&
        (!string.Equals(exposureClass?.Trim(), "Residential mortgage", StringComparison.OrdinalIgnoreCase) &&
         (input?.MortgageRatedCommercial == true
          || (input?.MortgageRepaymentDependsOnPropertyIncome == false)));

    /// <summary>
    /// Copies the raw mortgage inputs into a fresh audit row; TrySelect and SelectBorrower later
    /// fill Method, Note and the category or borrower fields. InDefault overrides the status text,
    /// and missing strings become empty.
    /// </summary>
    public static IcsMortgageAuditRow InputAudit(IcsAssetClassificationInput input) => new()
    {
        IsMortgage = true,
        LoanToValue = input?.MortgageLoanToValue,
        DebtServiceCoverageRatio = input?.MortgageDebtServiceCoverageRatio,
        RepaymentDependsOnPropertyIncome = input?.MortgageRepaymentDependsOnPropertyIncome,
        PerformanceStatus = input?.InDefault == true ? "In Default" : input?.MortgagePerformanceStatus ?? string.Empty,
        RatedCommercial = input?.MortgageRatedCommercial,
        RegularBorrowerClass = input?.MortgageBorrowerExposureClass ?? string.Empty,
        Source = input?.MortgageSource ?? string.Empty
    };

    /// <summary>
    /// The order of checks matters: sourcing, status recognition, residential delinquency, the
    /// non-performing route, an explicit Performing status, numeric validity, rated routing,
    /// dependency, then the per-family lookup. The out note is set on every return path, and
    /// selection is non-null only on true.
    /// </summary>
    public static bool TrySelect(string exposureClass, IcsAssetClassificationInput input, int? ratingCategory, double effectiveMaturityYears,
        [NotNullWhen(true)] out IcsMortgageFactorSelection? selection, out string note)
    {
        selection = null;
        // Trimmed once so that the Equals comparisons below match padded class names the same way
        // IsMortgage does.
        exposureClass = (exposureClass ?? string.Empty).Trim();
        if (!IsMortgage(exposureClass))
        {
            note = "Not a mortgage credit class.";
            return false;
        }
        // Zero exposure is accepted. Both the general Source and MortgageSource must be non-blank.
        if (input is null || string.IsNullOrWhiteSpace(input.Source) || string.IsNullOrWhiteSpace(input.MortgageSource) ||
            input.CreditExposureAmount is not { } mortgageExposure || !double.IsFinite(mortgageExposure) || mortgageExposure < 0)
        {
            note = "Mortgage capital requires a sourced classification, MortgageSource and finite non-negative CreditExposureAmount. " +
                   "Pricing collateral or the shared market value is not used in place of the exposure.";
            return false;
        }
        var audit = InputAudit(input);
        bool isResidentialFamily = exposureClass.Equals("Residential mortgage", StringComparison.OrdinalIgnoreCase);
        bool isCommercial = exposureClass.Equals("Commercial mortgage", StringComparison.OrdinalIgnoreCase);
        var performance = IcsMortgagePerformanceStatuses.Normalize(input.MortgagePerformanceStatus);
        // A supplied status that Normalize cannot map is rejected. A blank status passes here and
        // is caught later unless InDefault makes the loan non-performing.
        if (!string.IsNullOrWhiteSpace(input.MortgagePerformanceStatus) && string.IsNullOrEmpty(performance))
        {
            note = "Unrecognised MortgagePerformanceStatus; use Performing, Delinquent, Foreclosure or Non-performing.";
            return false;
        }
        // Has to run before IsNonPerforming, which would otherwise send a residential Delinquent
        // status to the 35% factor.
        if (isResidentialFamily && !input.InDefault && performance == "Delinquent")
        {
            note = "Residential delinquency alone is ambiguous. Supply Performing or Non-performing based on the sourced footnote 28 assessment; " +
                   "a minor arrears flag is not automatically a 35% factor.";
            return false;
        }
        if (IsNonPerforming(input))
        {
            // Every non-performing route, including the rated In Default one, stops here until the
            // net-of-provisions confirmation is set.
            if (!input.MortgageExposureNetOfProvisionsConfirmed)
            {
                note = "Non-performing/defaulted mortgage: confirm CreditExposureAmount is net of recorded write-downs and specific provisions; no collateral deduction is inferred (L2-328).";
                return false;
            }
            // L2-247: a rated commercial mortgage that is In Default routes to the 35% Table 23 band.
            // Other non-performing commercial/agricultural mortgages fall to CM6/CM7 below.
            if (isCommercial && input.MortgageRatedCommercial == true && input.InDefault)
            {
                audit.Method = "Rated commercial mortgage / In Default";
                audit.Note = "L2-247 routes a rated commercial mortgage to Table 23; its In Default factor is 35% at every maturity. The supplied exposure is net of recorded provisions.";
                note = audit.Note;
                selection = new(NonPerformingFactor, "L2-247 / L2-280 Table 23 / In Default", "All maturity bands", audit);
                return true;
            }
            // Non-residential, property-income-dependent mortgages are CM7 under Foreclosure and CM6 otherwise.
            // Residential is a single 35% factor without a category.
            audit.Method = "Non-performing mortgage";
            // Residential gets no category. A property-income-dependent loan is CM7 under
            // Foreclosure and CM6 for any other non-performing status, including InDefault with a
            // blank status. An independent or unset dependency leaves the category empty.
            audit.CommercialCategory = isResidentialFamily ? string.Empty : input.MortgageRepaymentDependsOnPropertyIncome == true
                ? performance == "Foreclosure" ? "CM7" : "CM6" : string.Empty;
            audit.Note = isResidentialFamily
                ? "L2-290: 35% before any performing-LTV lookup."
                : input.MortgageRepaymentDependsOnPropertyIncome == true
                    ? "Property-income-dependent commercial/agricultural CM6/CM7: 35% under L2-283/L2-285, before a performing-LTV lookup."
                    : "Indicative 35% using the broad wording of L2-290 outside its residential heading. The result stays Partial for this non-residential scope convention; confirm the scope treatment with an external calculation.";
            note = audit.Note;
            // Three reference texts: residential, non-residential without a category, and CM6/CM7.
            selection = new(NonPerformingFactor, isResidentialFamily ? "L2-290 (p. 99)" : string.IsNullOrEmpty(audit.CommercialCategory) ? "L2-290 / non-residential scope convention" : "L2-283/L2-285 CM6/CM7; L2-290", "Not maturity-dependent", audit);
            return true;
        }
        // Only performing loans reach here, so a blank or missing status now fails even when
        // InDefault is false.
        if (performance != "Performing")
        {
            note = "Performing status must be explicitly sourced; InDefault=FALSE alone does not establish the footnote 28 performing criteria.";
            return false;
        }
        // LTV is optional at this point but must be valid if given; there is no upper limit, so
        // 1.25 is accepted.
        if (input.MortgageLoanToValue is { } ltv && (!double.IsFinite(ltv) || ltv < 0))
        {
            note = "MortgageLoanToValue must be finite and non-negative. Enter 0.80 for 80%; values above 100% are not capped.";
            return false;
        }
        // Only finiteness is checked, so a negative DSCR passes and falls into the lowest DSCR
        // band.
        if (input.MortgageDebtServiceCoverageRatio is { } dscr && !double.IsFinite(dscr))
        {
            note = "MortgageDebtServiceCoverageRatio must be finite when supplied; invalid data is not a reason to fall back to a less granular method.";
            return false;
        }
        // For Commercial mortgage the rated flag must be explicit; false and true are both
        // acceptable, null is not.
        if (isCommercial && input.MortgageRatedCommercial is null)
        {
            note = "Commercial mortgage: explicitly confirm whether the mortgage itself has an eligible external issue rating (MortgageRatedCommercial); an issuer rating alone is not this confirmation.";
            return false;
        }
        // A false or null flag on residential or agricultural classes is fine; only true is
        // rejected.
        if (!isCommercial && input.MortgageRatedCommercial == true)
        {
            note = "L2-247 rated-commercial routing applies to Commercial mortgage, not a residential/agricultural class. Review the classification.";
            return false;
        }
        // Performing agricultural mortgages follow the same Method 1/2/3 treatment as commercial mortgages.
        if (isCommercial && input.MortgageRatedCommercial == true)
        {
            // A null rating fails this pattern as well as a value outside 1 to 7.
            if (ratingCategory is not (>= 1 and <= 7))
            {
                note = "Rated commercial mortgage requires an eligible mapped/sourced RC1-7; no unrated corporate fallback is accepted for this assertion.";
                return false;
            }
            // Passes no cap, so SelectBorrower picks its note from the method text starting with
            // "Rated".
            return SelectBorrower("Corporate", ratingCategory, effectiveMaturityYears, null, audit, "Rated commercial mortgage", "L2-247 / L2-280 Table 23", out selection, out note);
        }
        // Needed by the residential table choice and by the split between the independent and
        // Method 1/2/3 paths below.
        if (input.MortgageRepaymentDependsOnPropertyIncome is null)
        {
            note = "Specify whether repayment depends on income generated by the underlying property; the mortgage name does not determine this.";
            return false;
        }
        bool dependent = input.MortgageRepaymentDependsOnPropertyIncome.Value;
        if (isResidentialFamily)
        {
            if (input.MortgageLoanToValue is not { } residentialLtv)
            {
                note = "Performing residential mortgage requires an LTV; there is no Method 3 / 8% residential fallback.";
                return false;
            }
            // ResidentialFactor cannot throw here, because the LTV was already checked as finite
            // and non-negative.
            double factor = ResidentialFactor(residentialLtv, dependent);
            audit.Method = dependent ? "Residential / property-income dependent" : "Residential / property-income independent";
            audit.Note = $"LTV {residentialLtv:P4}; performing; property-income dependent={dependent}; no maturity or rating factor.";
            note = audit.Note;
            selection = new(factor, dependent ? "L2-288 / Table 30 (p. 98)" : "L2-289 / Table 31 (p. 98)", "Not maturity-dependent", audit);
            return true;
        }
        if (!dependent)
        {
            if (input.MortgageLoanToValue is not { } independentLtv)
            {
                note = "L2-287 needs an LTV to determine whether the 3.6% cap applies.";
                return false;
            }
            // Matches case-insensitively against the known class list and keeps that list's
            // spelling; an unknown or blank class becomes empty and is rejected next.
            string borrower = IcsCreditExposureClasses.All.FirstOrDefault(x =>
                x.Equals(input.MortgageBorrowerExposureClass?.Trim() ?? string.Empty, StringComparison.OrdinalIgnoreCase)) ?? string.Empty;
            if (borrower is not ("Corporate" or "Public sector" or "Infrastructure"))
            {
                note = "L2-287 requires an explicit supported regular borrower class: Corporate, Public sector or qualifying Infrastructure. Other borrower treatments require an external calculation.";
                return false;
            }
            // The 3.6% cap applies only at LTV 0.60 or below, inclusive, and SelectBorrower takes
            // the lower of the cap and the regular factor. With LTV 0.55, a regular factor of 5%
            // gives 3.6% and one of 2% stays 2%. At LTV 0.61 the regular factor applies in full.
            return SelectBorrower(borrower, ratingCategory, effectiveMaturityYears,
                independentLtv <= 0.60 ? IndependentIncomeCap : null, audit,
                "Commercial/agricultural / property-income independent", "L2-287", out selection, out note);
        }
        // Method choice for dependent commercial and agricultural loans: both values select Method
        // 1. DSCR alone is rejected. With no DSCR, a data-availability note is required; then LTV
        // alone selects Method 2 and neither selects Method 3.
        if (input.MortgageLoanToValue is { } ltvValue && input.MortgageDebtServiceCoverageRatio is { } availableDscr)
        {
            int method1Category = CommercialMethod1Category(ltvValue, availableDscr);
            audit.Method = "Commercial/agricultural Method 1";
            audit.CommercialCategory = $"CM{method1Category}";
            audit.Note = $"Both LTV and DSCR are available: preferred Method 1. {BoundaryConvention}";
            selection = new(CommercialCategoryFactor(method1Category), "L2-282/L2-283/L2-284 / Tables 27-28 (pp. 95-97)",
                "Not maturity-dependent", audit);
        }
        else if (input.MortgageLoanToValue is null && input.MortgageDebtServiceCoverageRatio is { })
        {
            // Comes before the availability-note check, so a DSCR-only input is rejected even when
            // a note is supplied.
            note = "Only DSCR is supplied: L2-286 Method 3 specifies that both LTV and DSCR are unavailable. Supply LTV or an external treatment; the app does not discard available DSCR.";
            return false;
        }
        else if (string.IsNullOrWhiteSpace(input.MortgageDataAvailabilityNote))
        {
            note = "Document genuine data unavailability for Method 2 (DSCR) or Method 3 (LTV and DSCR). Blank cells alone do not select a method.";
            return false;
        }
        else if (input.MortgageLoanToValue is { } method2Ltv)
        {
            int method2Category = CommercialMethod2Category(method2Ltv);
            audit.Method = "Commercial/agricultural Method 2";
            audit.CommercialCategory = $"CM{method2Category}";
            audit.Note = $"LTV available; DSCR unavailable. {input.MortgageDataAvailabilityNote} {BoundaryConvention}";
            selection = new(CommercialCategoryFactor(method2Category), "L2-282/L2-285 / Table 29 (p. 97)", "Not maturity-dependent", audit);
        }
        else
        {
            audit.Method = "Commercial/agricultural Method 3";
            audit.Note = $"LTV and DSCR genuinely unavailable. {input.MortgageDataAvailabilityNote}";
            selection = new(Method3Factor, "L2-282/L2-286 (p. 97)", "Not maturity-dependent", audit);
        }
        // Shared by the three successful Method branches; every failing branch has already
        // returned with its own note.
        note = audit.Note;
        return true;
    }

    private static bool SelectBorrower(string borrower, int? rating, double maturity, double? cap, IcsMortgageAuditRow audit, string method,
        string reference, [NotNullWhen(true)] out IcsMortgageFactorSelection? selection, out string note)
    {
        selection = null;
        // A failed regular lookup returns false without setting any audit method or borrower
        // fields.
        if (!IcsCreditFactors.TrySelect(borrower, rating, maturity, false, out var regular))
        {
            note = "No valid regular borrower factor: review the ICS rating and effective maturity.";
            return false;
        }
        audit.Method = method;
        audit.RegularBorrowerClass = borrower;
        audit.RegularBorrowerFactor = regular.Factor;
        // The note suffix depends on the route. A cap means the LTV-60% path; a method starting
        // with "Rated" means the rated path; otherwise it is the uncapped independent path.
        audit.Note = $"Regular borrower factor {regular.Factor:P4}; {regular.Reference}; {regular.MaturityBand}. " +
                     (cap is not null ? "LTV <=60%: lower of 3.6% and the regular borrower factor, not 3.6% as an automatic flat charge." :
                      method.StartsWith("Rated", StringComparison.Ordinal) ? "Rated commercial mortgage is in the Corporate family under L2-247." :
                      "LTV >60%: the regular borrower factor applies without the 3.6% cap.");
        note = audit.Note;
        // The reference joins the mortgage reference with the borrower reference, and the maturity
        // band comes from the regular lookup.
        selection = new(cap is not null ? Math.Min(cap.Value, regular.Factor) : regular.Factor, $"{reference}; {regular.Reference}", regular.MaturityBand, audit);
        return true;
    }

    public static int CommercialMethod1Category(double ltv, double dscr)
    {
        ValidateLtv(ltv);
        if (!double.IsFinite(dscr)) throw new ArgumentOutOfRangeException(nameof(dscr));
        // Lower-inclusive bands: 0.60 falls in band 1 and 0.70 in band 2, and anything from 1.00
        // upward, however large, is band 5.
        int ltvBand = ltv < 0.60 ? 0 : ltv < 0.70 ? 1 : ltv < 0.80 ? 2 : ltv < 0.90 ? 3 : ltv < 1.00 ? 4 : 5;
        // Negative DSCR lands in band 0, and 2.00 or more in band 8.
        int dscrBand = dscr < 0.60 ? 0 : dscr < 0.80 ? 1 : dscr < 1.00 ? 2 : dscr < 1.20 ? 3 : dscr < 1.40 ? 4 : dscr < 1.60 ? 5 : dscr < 1.80 ? 6 : dscr < 2.00 ? 7 : 8;
        // Indexed DSCR first, matching the row layout of Method1Categories.
        return Method1Categories[dscrBand, ltvBand];
    }

    public static int CommercialMethod2Category(double ltv)
    {
        ValidateLtv(ltv);
        // Example: 0.80 is not below 0.80, so it is category 3 (7.8%).
        return ltv < 0.60 ? 1 : ltv < 0.80 ? 2 : ltv < 1.00 ? 3 : 4;
    }

    public static double CommercialCategoryFactor(int category)
    {
        // Rejects 0 and 8 or more before the array lookup would do so with a less specific
        // exception.
        if (category is < 1 or > 7) throw new ArgumentOutOfRangeException(nameof(category));
        return CommercialFactors[category - 1];
    }

    public static double ResidentialFactor(double ltv, bool dependent)
    {
        ValidateLtv(ltv);
        // Upper-inclusive, unlike the commercial bands. LTV 0.60 gives 1.8% when independent and
        // 4.2% when dependent; 1.01 gives 4.5% or 7.2%.
        return !dependent
            ? ltv <= 0.40 ? 0.015 : ltv <= 0.60 ? 0.018 : ltv <= 0.80 ? 0.021 : ltv <= 0.90 ? 0.027 : ltv <= 1.00 ? 0.033 : 0.045
            : ltv <= 0.60 ? 0.042 : ltv <= 0.80 ? 0.054 : 0.072;
    }

    private static void ValidateLtv(double ltv)
    {
        // Throws, unlike TrySelect's false-with-note, so callers outside TrySelect must validate
        // first or handle the exception.
        if (!double.IsFinite(ltv) || ltv < 0) throw new ArgumentOutOfRangeException(nameof(ltv));
    }

    /// <summary>
    /// Produces 71 rows in a fixed order: 54 Method 1 rows (DSCR-major), 4 Method 2, one Method 3,
    /// CM6, CM7, 3 residential dependent, 6 residential independent and one non-performing row.
    /// </summary>
    private static ReadOnlyCollection<IcsMortgageFactorReferenceRow> BuildReferenceRows()
    {
        var rows = new List<IcsMortgageFactorReferenceRow>();
        string[] ltvBands = { "<60%", "[60%,70%)", "[70%,80%)", "[80%,90%)", "[90%,100%)", ">=100%" };
        string[] dscrBands =
        {
            "<0.6", "[0.6,0.8)", "[0.8,1.0)", "[1.0,1.2)", "[1.2,1.4)",
            "[1.4,1.6)", "[1.6,1.8)", "[1.8,2.0)", ">=2.0"
        };
        // The bounds 9 and 6 are written out and must match both Method1Categories and the two
        // band-label arrays.
        for (int dscrIndex = 0; dscrIndex < 9; dscrIndex++)
            for (int ltvIndex = 0; ltvIndex < 6; ltvIndex++)
            {
                int category = Method1Categories[dscrIndex, ltvIndex];
                rows.Add(new($"Commercial/agricultural Method 1", $"CM{category}", ltvBands[ltvIndex],
                    dscrBands[dscrIndex], CommercialCategoryFactor(category), "L2-283/L2-284; Tables 27-28"));
            }
        string[] method2Bands = { "<60%", "[60%,80%)", "[80%,100%)", ">=100%" };
        // Method 2 maps its band index directly to CM1 to CM4, so the category doubles as the
        // label index plus one.
        for (int category = 1; category <= 4; category++)
            rows.Add(new("Commercial/agricultural Method 2", $"CM{category}", method2Bands[category - 1],
                "Unavailable", CommercialCategoryFactor(category), "L2-285; Table 29"));
        rows.Add(new("Commercial/agricultural Method 3", "", "Unavailable", "Unavailable", Method3Factor, "L2-286"));
        rows.Add(new("Commercial/agricultural / delinquent", "CM6", "Any", "Any", NonPerformingFactor, "L2-283/L2-285"));
        rows.Add(new("Commercial/agricultural / foreclosure", "CM7", "Any", "Any", NonPerformingFactor, "L2-283/L2-285"));
        string[] independentLtvText = { "<=60%", "(60%,80%]", ">80%" };
        // These values mirror the dependent branch of ResidentialFactor and feed the dependent
        // rows below, so both places must change together.
        double[] independentFactors = { 0.042, 0.054, 0.072 };
        // Residential performing carries no DSCR condition, only LTV and the property-income
        // dependency, so each LTV band is one row with DSCR not used.
        string[] residentialLtvText = { "<=40%", "(40%,60%]", "(60%,80%]", "(80%,90%]", "(90%,100%]", ">100%" };
        // These mirror the independent branch of ResidentialFactor.
        double[] residentialFactors = { 0.015, 0.018, 0.021, 0.027, 0.033, 0.045 };
        for (int index = 0; index < 3; index++)
            rows.Add(new("Residential / property-income dependent", "Performing", independentLtvText[index], "Not used", independentFactors[index], "L2-288; Table 30"));
        for (int index = 0; index < 6; index++)
            rows.Add(new("Residential / property-income independent", "Performing", residentialLtvText[index], "Not used", residentialFactors[index], "L2-289; Table 31"));
        rows.Add(new("Non-performing mortgage", "Non-performing", "Any", "Not used", NonPerformingFactor, "L2-290"));
        // Returned as a read-only wrapper, so callers of ReferenceRows cannot add or remove rows.
        return rows.AsReadOnly();
    }
}
