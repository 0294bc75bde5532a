/*
 * Validates draft positions before they are accepted into a run. Assets, liabilities, derivatives
 * and securities financing transactions each have a check method that returns readable messages,
 * and an empty list means no problem was found. Each check reads the draft and a context holding
 * the run's other entries, the ID under edit and currency, FX and valuation-date data. Asset
 * checks work out the asset-class flags first, then run common field checks and then blocks for
 * loans, structured notes, alternatives, funds, securitisations and government bonds, using
 * SpreadTreatmentsFor for spread compatibility. Derivative checks go through a private per-call
 * object that branches on CDS, broader derivatives or two-leg swaps, while SyncCdsLegs rewrites a
 * CDS draft's legs from its CDS fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MimeNo.Engine;
using MimeNo.Models;

namespace MimeNo.Automation;

/// <summary>
/// Static entry points with no fields, so calls share no state and can be made in any order. Each
/// call builds its own message list. The only in-place edits are made by SyncCdsLegs and by the CDS
/// index check, which normalises constituent credit quality steps.
/// </summary>
public static class PositionChecks
{
    /// <summary>
    /// Normalises a currency code: null, empty or whitespace falls back to GBP, and anything else
    /// is trimmed and upper-cased, so " usd " becomes "USD".
    /// </summary>
    internal static string BaseCurrency(string? currency) => string.IsNullOrWhiteSpace(currency) ? "GBP" : currency.Trim().ToUpperInvariant();

    /// <summary>
    /// Returns the spread treatments allowed for an asset class, and Asset requires the draft's
    /// treatment to appear in this list. The tests run top to bottom and the first match wins; they
    /// mix exact names with substring tests, and all ignore case. A null class becomes empty,
    /// matches no test and falls through to the full catalog list.
    /// </summary>
    public static IReadOnlyList<string> SpreadTreatmentsFor(string? assetClass)
    {
        var cls = assetClass ?? string.Empty;
        // Equity and Property are substring tests checked before every other rule, so a class such
        // as "Private equity" ends here with no spread treatment and never reaches the Private
        // rule further down.
        if (cls.Contains("Equity", StringComparison.OrdinalIgnoreCase) || cls.Contains("Property", StringComparison.OrdinalIgnoreCase) || cls.Equals("Fund / CIU", StringComparison.OrdinalIgnoreCase))
            return ["No spread treatment"];
        // The exact gilt and US Treasury names are tested before the broader Sovereign substring
        // test. These classes therefore get their own shorter lists and no regional/local
        // authority option.
        if (cls.Equals("Nominal gilt", StringComparison.OrdinalIgnoreCase) || cls.Equals("Inflation-linked gilt", StringComparison.OrdinalIgnoreCase))
            return ["Zero-rated sovereign/public-sector exposure", "Sovereign domestic-currency rated", "Regular rated bond/loan"];
        if (cls.Equals("US Treasury", StringComparison.OrdinalIgnoreCase) || cls.Equals("US TIPS", StringComparison.OrdinalIgnoreCase))
            return ["Sovereign domestic-currency rated", "Regular rated bond/loan", "Zero-rated sovereign/public-sector exposure"];
        // Any other class containing Sovereign, in any case, gets the four-option sovereign list,
        // which includes the CQS2 regional table.
        if (cls.Contains("Sovereign", StringComparison.OrdinalIgnoreCase))
            return ["Zero-rated sovereign/public-sector exposure", "Sovereign domestic-currency rated", "Regional/local authority (CQS2 table)", "Regular rated bond/loan"];
        if (cls.Contains("Covered", StringComparison.OrdinalIgnoreCase))
            return ["Covered bond", "Regular rated bond/loan"];
        if (cls.Contains("Infrastructure", StringComparison.OrdinalIgnoreCase))
            return ["Qualifying infrastructure project", "Qualifying infrastructure project unrated", "Qualifying infrastructure corporate", "Qualifying infrastructure corporate unrated", "Regular rated bond/loan", "Unrated uncollateralised", "Unrated collateralised"];
        // Direct loans are the only class offered the qualifying residential mortgage treatment,
        // and Asset further restricts it to the residential subtype and CIC 84.
        if (cls.Equals("Direct loan / mortgage", StringComparison.OrdinalIgnoreCase))
            return ["Regular rated bond/loan", "Internally assessed bond/loan", "Unrated uncollateralised", "Unrated collateralised", "Qualifying residential mortgage", "No spread treatment"];
        if (cls.Equals("Structured / optional fixed income", StringComparison.OrdinalIgnoreCase))
            return ["Regular rated bond/loan", "Internally assessed bond/loan", "Unrated uncollateralised", "Unrated collateralised", "No spread treatment"];
        if (cls.Equals("Alternative / ILS", StringComparison.OrdinalIgnoreCase))
            return ["Regular rated bond/loan", "Internally assessed bond/loan", "Unrated collateralised", "No spread treatment"];
        if (cls.Contains("Private", StringComparison.OrdinalIgnoreCase))
            return ["Regular rated bond/loan", "Internally assessed bond/loan", "Unrated uncollateralised", "Unrated collateralised"];
        // Securitisation classes get only securitisation-specific treatments, and no general bond
        // treatment appears in this list.
        if (cls.Contains("Securitisation", StringComparison.OrdinalIgnoreCase))
            return ["Senior STS securitisation", "Non-senior STS securitisation", "Senior STS securitisation unrated", "Non-senior STS securitisation unrated", "Resecuritisation rated", "Senior non-STS securitisation", "Non-senior non-STS securitisation", "Other securitisation unrated"];
        // Cash and deposit are matched by substring after every earlier rule, so a class that also
        // contains an earlier keyword takes that rule's list instead.
        if (cls.Contains("Cash", StringComparison.OrdinalIgnoreCase) || cls.Contains("deposit", StringComparison.OrdinalIgnoreCase))
            return ["No spread treatment", "Regular rated bond/loan"];
        // Fallback for null, blank or unrecognised classes: the whole catalog list, so no
        // treatment is refused on class grounds.
        return InputCatalog.SpreadTreatments;
    }

    /// <summary>
    /// Checks one asset draft and collects every problem as a message rather than stopping at the
    /// first. One bad field can therefore add several messages; for example, zero notional on a cat
    /// bond with a generated schedule trips both the generated-notional rule and the cat-bond
    /// notional rule.
    /// </summary>
    public static IReadOnlyList<string> Asset(AssetInput draft, AssetCheckContext context)
    {
        // Only a null draft or context throws here; problems in the draft's fields become
        // messages.
        ArgumentNullException.ThrowIfNull(draft); ArgumentNullException.ThrowIfNull(context);
        var messages = new List<string>();
        // A catastrophe-linked alternative counts as fixed income here, so the generated-maturity
        // rule further down applies to it. The calendar and convention block a few lines later
        // tests only the catalog's own fixed-income classes.
        var isFixedIncome = InputCatalog.IsFixedIncomeAsset(draft.AssetClass) || AlternativeInvestmentEngine.IsCatastropheLinkedFixedIncome(draft);
        // Exact, case-insensitive class names pick out the four government bond types whose
        // currency, coupon and indexation rules sit at the end of this method.
        var isInflationLinkedSovereign = string.Equals(draft.AssetClass, "Inflation-linked gilt", StringComparison.OrdinalIgnoreCase);
        var isNominalGilt = string.Equals(draft.AssetClass, "Nominal gilt", StringComparison.OrdinalIgnoreCase);
        var isUsTreasury = string.Equals(draft.AssetClass, "US Treasury", StringComparison.OrdinalIgnoreCase);
        var isUsTips = string.Equals(draft.AssetClass, "US TIPS", StringComparison.OrdinalIgnoreCase);
        var isNominalGovernmentBond = isNominalGilt || isUsTreasury;
        var isInflationLinkedGovernmentBond = isInflationLinkedSovereign || isUsTips;
        if (string.IsNullOrWhiteSpace(draft.Name)) messages.Add("Asset name is required.");
        if (string.IsNullOrWhiteSpace(draft.Id)) messages.Add("Asset ID is required.");
        // An ID clashes only with another entry. The draft object itself is skipped by reference,
        // and so is any entry still carrying OriginalId, the ID before this edit. Renaming A1 to
        // A2 while another entry holds A2 adds the message; keeping A1 does not, because the
        // stored A1 is skipped.
        if (context.Existing.Any(x => !ReferenceEquals(x, draft) && !string.Equals(x.Id, context.OriginalId, StringComparison.OrdinalIgnoreCase) && string.Equals(x.Id, draft.Id, StringComparison.OrdinalIgnoreCase)))
            messages.Add("Asset ID must be unique within the run.");
        if (!InputCatalog.AssetCategories.Contains(draft.AssetClass)) messages.Add("Select a recognised asset category.");
        if (string.IsNullOrWhiteSpace(draft.Issuer)) messages.Add("Legal issuer / investment counterparty is required for concentration risk.");
        if (string.IsNullOrWhiteSpace(draft.IssuerGroup)) messages.Add("Issuer group is required; use the issuer itself when there is no wider corporate group.");
        // The CIC and concentration lists are matched ignoring case, so a lower-case entry of a
        // listed code passes.
        if (!AssetRegulatoryCatalog.CicCodes.Contains(draft.EffectiveCicCode, StringComparer.OrdinalIgnoreCase)) messages.Add("Select a recognised universal CIC code.");
        if (!AssetRegulatoryCatalog.ConcentrationTreatments.Contains(draft.ConcentrationTreatment, StringComparer.OrdinalIgnoreCase)) messages.Add("Select a recognised concentration-risk treatment.");
        // The four Long-Term Equity checks run only when the assertion is ticked. An unticked
        // draft carries none of these requirements apart from the class rule that follows.
        if (draft.UseLongTermEquityTreatment)
        {
            if (!AssetRegulatoryCatalog.IsLongTermEquityCandidate(draft)) messages.Add("Long-Term Equity treatment can only be asserted for an eligible equity, Fund / CIU or direct private-equity exposure.");
            // The fraction runs from just above 0 up to 1 inclusive, so 0.6 means 60% of the
            // holding is eligible, 1 is accepted and 0 is refused.
            if (draft.LongTermEquityEligibleFraction <= 0 || draft.LongTermEquityEligibleFraction > 1) messages.Add("Long-Term Equity eligible fraction must be greater than 0% and no more than 100%.");
            if (string.IsNullOrWhiteSpace(draft.LongTermEquityPortfolioId)) messages.Add("Long-Term Equity treatment requires an identifiable LTE portfolio / ring-fenced assignment.");
            if (string.IsNullOrWhiteSpace(draft.LongTermEquityEvidence)) messages.Add("Long-Term Equity treatment requires eligibility evidence.");
        }
        // The Long-term equity class is a Long-Term Equity assertion: a classification with no recognised portfolio and no
        // evidence must not be accepted.
        if (AlvirioEquityTypes.Normalize(draft.AlvirioEquityType) == "Long-term equity" && !draft.UseLongTermEquityTreatment)
            messages.Add("The Long-term equity class is a Long-Term Equity assertion: tick the assertion and give the eligible fraction, LTE portfolio ID and evidence.");
        // A blank currency gets this one message, and the else below then skips the FX path test
        // for it.
        if (string.IsNullOrWhiteSpace(draft.Currency)) messages.Add("Currency is required.");
        // The asset is valued in its own currency, which may differ from the run's base currency; it is refused only when
        // no conversion path to the base currency exists.
        else if (!string.Equals(draft.Currency, context.BaseCurrency, StringComparison.OrdinalIgnoreCase)
            && !FxConverter.TryRate(context.FxRun, draft.Currency, context.BaseCurrency, out _))
            messages.Add($"No FX conversion path exists from {draft.Currency} to base currency {context.BaseCurrency}. Add it on the FX Rates tab first.");
        // Market value may be zero; only a negative value is refused. With a zero market value,
        // auto-calibration further down needs a positive quoted price with positive notional
        // instead.
        if (draft.MarketValue < 0) messages.Add("Market value cannot be negative.");
        // Dirty price is checked for every asset class, not only fixed income, so every draft
        // needs a positive value here.
        if (draft.DirtyPricePer100 <= 0) messages.Add("Dirty price per 100 must be positive.");
        if (!InputCatalog.Frequencies.Contains(draft.CouponFrequency)) messages.Add("Coupon frequency must be 1, 2, 4 or 12.");
        // Calendar and convention fields are checked only for the catalog's fixed-income classes;
        // for other classes they are not examined.
        if (InputCatalog.IsFixedIncomeAsset(draft.AssetClass))
        {
            if (draft.SettlementDays < 0) messages.Add("Settlement days cannot be negative.");
            if (!FinancialCentreCalendarEngine.IsSupportedFinancialCentre(draft.FinancialCentre, draft.Currency)) messages.Add("Select a supported financial-centre calendar.");
            if (!InputCatalog.BusinessDayConventions.Contains(draft.BusinessDayConvention, StringComparer.OrdinalIgnoreCase)) messages.Add("Select a recognised business-day convention.");
            if (!InputCatalog.DayCountConventions.Contains(draft.DayCountConvention, StringComparer.OrdinalIgnoreCase)) messages.Add("Select a recognised fixed-income day-count convention.");
            if (!InputCatalog.ExCouponConventions.Contains(draft.ExCouponConvention, StringComparer.OrdinalIgnoreCase)) messages.Add("Select a recognised ex-coupon convention.");
            if (draft.ExCouponBusinessDays < 0) messages.Add("Custom ex-coupon business days cannot be negative.");
        }
        if (!InputCatalog.CqsValues.Contains(draft.EffectiveCqsValue)) messages.Add("Effective ALVIRIO CQS must be one of 0–6 or 9 (unrated).");
        // Sources are grouped after trimming and ignoring case, so " X " and "x" count as the same
        // ECAI and trip the duplicate test. A null or blank source lands in the empty-key group
        // and is refused even when it appears only once.
        if (draft.Ratings.GroupBy(x => x.Source?.Trim() ?? string.Empty, StringComparer.OrdinalIgnoreCase).Any(g => string.IsNullOrWhiteSpace(g.Key) || g.Count() > 1))
            messages.Add("Each rating source / ECAI must be non-blank and unique for the asset.");
        // Only ratings carrying ICS metadata are checked, and each of the two fields is optional,
        // so a missing value is skipped.
        foreach (var rating in draft.Ratings.Where(x => x.HasIcsRatingMetadata))
        {
            // The CDR is a fraction, so 0.02 means 2%. NaN would pass both range comparisons,
            // which is why the IsFinite test comes first.
            if (rating.IcsAverageThreeYearCdr is { } cdr && (!double.IsFinite(cdr) || cdr < 0 || cdr > 1))
                messages.Add($"{rating.Source}: ICS CDR must be between 0% and 100%.");
            if (rating.IcsPublishedHistoryYears is { } years && (!double.IsFinite(years) || years < 0))
                messages.Add($"{rating.Source}: ICS published history must be finite and non-negative.");
        }
        if (draft.AnnualPrepayment is < 0 or > 1) messages.Add("Annual prepayment must be between 0% and 100%.");
        if (draft.AnnualAmortisation is < 0 or > 1) messages.Add("Annual amortisation must be between 0% and 100%.");
        if (draft.RiskAdjustedCollateralRatio < 0) messages.Add("Risk-adjusted collateral ratio cannot be negative.");
        if (draft.CounterpartySolvencyRatio < 0) messages.Add("Counterparty solvency ratio cannot be negative.");
        if (!InputCatalog.ValuationCashflowSources.Contains(draft.ValuationCashflowSource, StringComparer.OrdinalIgnoreCase))
            messages.Add("Select Generated or Explicit schedule as the valuation cashflow source.");
        // Only generated schedules build cashflows from notional; an explicit schedule skips this
        // rule and the maturity rules below.
        if (draft.InterestRateSensitive && CashflowSpecificationTypes.IsGenerated(draft.ValuationCashflowSource) && draft.Notional <= 0)
            messages.Add("Generated interest-rate-sensitive assets require positive notional.");
        // Fixed income with a generated schedule needs a future maturity date. A null date makes
        // the lifted comparison false, so it fails too. A note is exempt only when it is both
        // structured-optional and perpetual.
        if (isFixedIncome && CashflowSpecificationTypes.IsGenerated(draft.ValuationCashflowSource))
        {
            if (!draft.IsStructuredOptionalFixedIncome || !draft.StructuredIsPerpetual)
            {
                if (!(draft.MaturityDate?.Date > context.ValuationDate)) messages.Add("Generated fixed-income assets require a maturity date after the valuation date.");
            }
        }
        else if (!isFixedIncome && draft.InterestRateSensitive && CashflowSpecificationTypes.IsGenerated(draft.ValuationCashflowSource) && draft.MaturityYears <= 0 && !(draft.MaturityDate?.Date > context.ValuationDate))
            messages.Add("Generated interest-rate-sensitive assets require a positive maturity or a future maturity date.");
        // Pricing counts as present when market value is positive, or when notional is positive
        // and either dirty or clean price is positive. For example, zero market value with
        // notional 1,000,000 and clean price 98 still allows auto-calibration.
        var hasImpliedSpreadPricing = draft.MarketValue > 0 || (draft.Notional > 0 && (draft.DirtyPricePer100 > 0 || draft.CleanPricePer100 > 0));
        if (draft.AutoCalibrateSpread && !hasImpliedSpreadPricing) messages.Add("Auto-calibration requires a positive market value or a positive quoted price with positive notional.");
        // The treatment must appear in the class's list from SpreadTreatmentsFor. The match uses
        // default string equality, so unlike most checks here it is case-sensitive and needs the
        // exact spelling.
        if (!SpreadTreatmentsFor(draft.AssetClass).Contains(draft.SpreadTreatment)) messages.Add("Spread treatment is not compatible with the selected asset category.");
        // The collateral and insurer/bank treatments need their ratio strictly positive, even
        // though the earlier ratio checks accept zero.
        if (string.Equals(draft.SpreadTreatment, "Unrated collateralised", StringComparison.OrdinalIgnoreCase) && draft.RiskAdjustedCollateralRatio <= 0)
            messages.Add("Collateralised unrated treatment requires a positive risk-adjusted collateral / market-value ratio.");
        if ((string.Equals(draft.SpreadTreatment, "Unrated insurer - MCR met", StringComparison.OrdinalIgnoreCase) || string.Equals(draft.SpreadTreatment, "Equivalent third-country insurer / compliant unrated bank", StringComparison.OrdinalIgnoreCase)) && draft.CounterpartySolvencyRatio <= 0)
            messages.Add("The selected insurer/bank treatment requires a positive counterparty solvency ratio.");
        // The loan block checks catalog membership, rate bounds, maturity in months and
        // CIC-to-collateral consistency, in that order.
        if (draft.IsDirectLoanMortgage)
        {
            if (!DirectLoanMortgageCatalog.SubTypes.Contains(draft.LoanSubtype, StringComparer.OrdinalIgnoreCase)) messages.Add("Select a recognised direct-loan / mortgage subtype.");
            if (!DirectLoanMortgageCatalog.CicCodes.Contains(draft.LoanCicCode, StringComparer.OrdinalIgnoreCase)) messages.Add("Select a recognised Solvency II loan CIC code (81, 82, 84, 85, 86 or 89).");
            if (!DirectLoanMortgageCatalog.RepaymentTypes.Contains(draft.LoanRepaymentType, StringComparer.OrdinalIgnoreCase)) messages.Add("Select a recognised loan repayment profile.");
            if (!DirectLoanMortgageCatalog.CollateralTypes.Contains(draft.LoanCollateralType, StringComparer.OrdinalIgnoreCase)) messages.Add("Select a recognised loan collateral type.");
            if (draft.LoanAnnualDefaultRate is < 0 or > 1) messages.Add("Annual loan default rate must be between 0% and 100%.");
            if (draft.LoanRecoveryRate is < 0 or > 1) messages.Add("Loan recovery rate must be between 0% and 100%.");
            if (draft.LoanServicingFeeRate is < 0 or > 1) messages.Add("Loan servicing fee rate must be between 0% and 100%.");
            if (draft.LoanPikRate is < 0 or > 1) messages.Add("Loan PIK rate must be between 0% and 100%.");
            // Floor and cap are nullable, and a null value matches no pattern, so an absent floor
            // or cap is not refused. The floor-versus-cap comparison runs only when both are set.
            if (draft.LoanRateFloor is <= -1) messages.Add("Loan coupon floor must be greater than -100%.");
            if (draft.LoanRateCap is <= -1) messages.Add("Loan coupon cap must be greater than -100%.");
            if (draft.LoanRateFloor is { } loanRateFloor && draft.LoanRateCap is { } loanRateCap && loanRateFloor > loanRateCap) messages.Add("Loan coupon floor cannot exceed the coupon cap.");
            if (draft.LoanCollateralValue < 0) messages.Add("Loan collateral value cannot be negative.");
            // A blank ranking takes its subtype's and a blank recourse its default; an unrecognised value is refused.
            if (draft.LoanSeniority.Length > 0 && DirectLoanMortgageCatalog.Normalize(DirectLoanMortgageCatalog.Seniorities, draft.LoanSeniority).Length == 0)
                messages.Add("Select a recognised loan ranking, or leave it blank to take the subtype's.");
            if (draft.LoanRecourse.Length > 0 && DirectLoanMortgageCatalog.Normalize(DirectLoanMortgageCatalog.RecourseTypes, draft.LoanRecourse).Length == 0)
                messages.Add("Select With recourse or Without recourse, or leave the recourse blank.");
            if (draft.LoanCommitmentFeeRate is < 0 or > 1) messages.Add("Commitment fee rate must be between 0% and 100%.");
            // Starts as null; the parser fills it through the out argument when the text is valid.
            IReadOnlyList<(double, double)>? prepaymentPenaltySchedule = null;
            if (!LoanPrepaymentPenalties.TryParse(draft.LoanPrepaymentPenalty, out prepaymentPenaltySchedule)) messages.Add("Enter the prepayment penalty as one rate (0.01 for 1%) or years and rates (1:0.02; 2:0.01).");
            // A past or present maturity date adds this message, and the month count below then
            // falls back to the MaturityYears branch.
            if (draft.MaturityDate.HasValue && draft.MaturityDate.Value.Date <= context.ValuationDate) messages.Add("Direct-loan / mortgage maturity date must be after the valuation date.");
            // With a future date, months to maturity are the day gap divided by 365.25, times 12,
            // rounded up, with a minimum of 1; 366 days gives 12.02, so 13. Otherwise
            // MaturityYears times 12 is rounded up, so 2.5 years gives 30, and zero or negative
            // years give 1.
            var loanMaturityMonths = draft.MaturityDate.HasValue && draft.MaturityDate.Value.Date > context.ValuationDate
                ? Math.Max(1, (int)Math.Ceiling((draft.MaturityDate.Value.Date - context.ValuationDate).TotalDays / 365.25 * 12.0))
                : Math.Max(1, (int)Math.Ceiling(draft.MaturityYears * 12.0));
            // The interest-only period must end strictly before maturity: with 13 months to
            // maturity, 12 interest-only months pass and 13 fail. The repayment type is compared
            // ignoring case.
            if (draft.LoanRepaymentType.Equals("Interest-only then mortgage-style", StringComparison.OrdinalIgnoreCase) && draft.LoanInterestOnlyMonths >= loanMaturityMonths)
                messages.Add("Interest-only period must end before loan maturity.");
            // CIC 81, 82, 84 and 86 are each tied to a collateral type. CIC 84 uses a substring
            // test, so any collateral type naming real estate passes, while the others need the
            // exact name, ignoring case.
            if (draft.LoanCicCode == "81" && !draft.LoanCollateralType.Equals("Unsecured", StringComparison.OrdinalIgnoreCase)) messages.Add("CIC 81 is an uncollateralised loan; collateral type should be Unsecured.");
            if (draft.LoanCicCode == "82" && !draft.LoanCollateralType.Equals("Financial securities", StringComparison.OrdinalIgnoreCase)) messages.Add("CIC 82 requires collateral in financial securities.");
            if (draft.LoanCicCode == "84" && !draft.LoanCollateralType.Contains("real estate", StringComparison.OrdinalIgnoreCase)) messages.Add("CIC 84 is for mortgages / loans secured by real estate.");
            if (draft.LoanCicCode == "86" && !draft.LoanCollateralType.Equals("Insurance policy", StringComparison.OrdinalIgnoreCase)) messages.Add("CIC 86 is for loans secured on insurance policies.");
            // Qualifying residential mortgage adds two requirements on top of the CIC rules: the
            // residential subtype with CIC 84, and a positive collateral value. Each is reported
            // separately.
            if (draft.SpreadTreatment.Equals("Qualifying residential mortgage", StringComparison.OrdinalIgnoreCase))
            {
                if (!draft.LoanSubtype.Equals("Residential mortgage", StringComparison.OrdinalIgnoreCase) || draft.LoanCicCode != "84") messages.Add("Qualifying residential mortgage treatment requires the Residential mortgage subtype and CIC 84.");
                if (draft.LoanCollateralValue <= 0) messages.Add("Qualifying residential mortgage treatment requires positive collateral value so LTV can be evidenced. Regulatory eligibility remains a manual classification decision.");
            }
        }
        // The structured block checks catalog membership, price and rate bounds, then the ordering
        // of option and maturity dates, then payoff inputs for convertibles and equity-linked
        // notes.
        if (draft.IsStructuredOptionalFixedIncome)
        {
            if (!StructuredOptionalFixedIncomeCatalog.SubTypes.Contains(draft.StructuredSubtype, StringComparer.OrdinalIgnoreCase)) messages.Add("Select a recognised structured / optional fixed-income subtype.");
            if (!StructuredOptionalFixedIncomeCatalog.CicCodes.Contains(draft.StructuredCicCode, StringComparer.OrdinalIgnoreCase)) messages.Add("Select a recognised structured fixed-income reporting class (CIC 21/22/25/26/27/28/29 or CIC 51/52/53/54/55/59).");
            if (!StructuredOptionalFixedIncomeCatalog.OptionTypes.Contains(draft.StructuredOptionType, StringComparer.OrdinalIgnoreCase)) messages.Add("Select a recognised embedded redemption option type.");
            if (!StructuredOptionalFixedIncomeCatalog.SeniorityTypes.Contains(draft.StructuredSeniority, StringComparer.OrdinalIgnoreCase)) messages.Add("Select a recognised seniority / capital structure classification.");
            if (!StructuredOptionalFixedIncomeCatalog.UnderlyingRiskTypes.Contains(draft.StructuredUnderlyingRiskType, StringComparer.OrdinalIgnoreCase)) messages.Add("Select a recognised embedded underlying risk type.");
            if (draft.StructuredOptionPricePer100 <= 0) messages.Add("Optional redemption price per 100 must be positive.");
            if (draft.StructuredOptionFrequencyMonths < 0) messages.Add("Optional redemption frequency cannot be negative.");
            if (draft.StructuredPikRate is < 0 or > 1) messages.Add("Structured fixed-income PIK rate must be between 0% and 100%.");
            // The projection horizon is checked for every structured note, whether perpetual or
            // not.
            if (draft.StructuredProjectionHorizonYears <= 0) messages.Add("Perpetual projection horizon must be positive.");
            if (draft.StructuredUnderlyingVolatility < 0) messages.Add("Underlying volatility cannot be negative.");
            if (draft.StructuredParticipationRate < 0) messages.Add("Embedded payoff participation cannot be negative.");
            if (draft.StructuredPayoffCapRate is < 0) messages.Add("Embedded payoff cap cannot be negative.");
            if (draft.StructuredReferenceAnnualDefaultRate is < 0 or > 1) messages.Add("Reference annual default rate must be between 0% and 100%.");
            if (draft.StructuredReferenceRecoveryRate is < 0 or > 1) messages.Add("Reference recovery rate must be between 0% and 100%.");
            if (draft.StructuredReferenceLossParticipation < 0) messages.Add("Reference credit loss participation cannot be negative.");
            // A missing maturity date is accepted here; only a date on or before valuation on a
            // non-perpetual note is refused.
            if (!draft.StructuredIsPerpetual && (draft.MaturityDate.HasValue && draft.MaturityDate.Value.Date <= context.ValuationDate)) messages.Add("Structured fixed-income maturity date must be after the valuation date.");
            // Option type None skips the date checks. The else-if chain stops at the first
            // failure: a missing date, then a date on or before valuation, then, for dated
            // non-perpetual notes, a date on or after maturity.
            if (!draft.StructuredOptionType.Equals("None", StringComparison.OrdinalIgnoreCase))
            {
                if (!draft.StructuredFirstOptionDate.HasValue) messages.Add("Callable/putable instruments require a first optional redemption date.");
                else if (draft.StructuredFirstOptionDate.Value.Date <= context.ValuationDate) messages.Add("First optional redemption date must be after the valuation date.");
                else if (!draft.StructuredIsPerpetual && (draft.MaturityDate.HasValue && draft.StructuredFirstOptionDate.Value.Date >= draft.MaturityDate.Value.Date)) messages.Add("First optional redemption date must precede maturity.");
            }
            // Convertibles and capital-protected notes each need their own underlying inputs, and
            // both need a positive spot.
            if (draft.StructuredSubtype.Equals("Convertible bond", StringComparison.OrdinalIgnoreCase))
            {
                if (draft.StructuredUnderlyingSpot <= 0) messages.Add("Convertible bond requires a positive underlying equity spot.");
                if (draft.StructuredConversionRatio <= 0) messages.Add("Convertible bond requires a positive conversion ratio (equity units per 100 par).");
            }
            if (draft.StructuredSubtype.Equals("Capital-protected equity-linked note", StringComparison.OrdinalIgnoreCase))
            {
                if (draft.StructuredUnderlyingSpot <= 0) messages.Add("Equity-linked note requires a positive current underlying level.");
                if (draft.StructuredUnderlyingInitialLevel <= 0) messages.Add("Equity-linked note requires a positive initial / strike level.");
                if (draft.StructuredParticipationRate <= 0) messages.Add("Equity-linked note requires positive participation.");
            }
            // A blank underlying currency passes this check; only a named currency that differs
            // from the note's currency, ignoring case, is refused.
            if ((draft.StructuredSubtype.Equals("Convertible bond", StringComparison.OrdinalIgnoreCase) || draft.StructuredSubtype.Equals("Capital-protected equity-linked note", StringComparison.OrdinalIgnoreCase))
                && !string.IsNullOrWhiteSpace(draft.StructuredUnderlyingCurrency) && !draft.StructuredUnderlyingCurrency.Equals(draft.Currency, StringComparison.OrdinalIgnoreCase))
                messages.Add("The convertible/equity-linked option approximation assumes the underlying and note are in the same currency; cross-currency and quanto structures are not supported.");
        }
        // The alternatives block checks catalog fields and leverage first. It then applies either
        // the catastrophe-bond rules or, for other alternatives, a prompt to use the fund route
        // when look-through data exists.
        if (draft.IsAlternativeIls)
        {
            if (!AlternativeInvestmentCatalog.SubTypes.Contains(draft.AlternativeSubtype, StringComparer.OrdinalIgnoreCase)) messages.Add("Select a recognised alternative / ILS economic subtype.");
            if (!AlternativeInvestmentCatalog.CicCodes.Contains(draft.AlternativeCicCode, StringComparer.OrdinalIgnoreCase)) messages.Add("Select a recognised alternative / ILS reporting CIC (09, 39, 46, 47, 56, 57, 58, 59, 66, 67, 68 or 69).");
            if (!AlternativeInvestmentCatalog.WrapperTypes.Contains(draft.AlternativeWrapperType, StringComparer.OrdinalIgnoreCase)) messages.Add("Select a recognised legal / economic wrapper.");
            if (!AlternativeInvestmentCatalog.LiquidityTiers.Contains(draft.AlternativeLiquidityTier, StringComparer.OrdinalIgnoreCase)) messages.Add("Select a recognised liquidity tier.");
            if (draft.AlternativeLeverageRatio <= 0) messages.Add("Alternative leverage ratio must be positive (1.0 means unlevered NAV exposure).");
            // The override is optional and range-checked only when set, so 1.5 is accepted and
            // 1.51 is not.
            if (draft.AlternativeType2EquityStressOverride is { } equityOverride && (equityOverride < 0 || equityOverride > 1.5)) messages.Add("Type 2 equity stress override must be between 0% and 150%.");
            // The NAV date may equal the valuation date but not fall after it; a missing date is
            // not checked.
            if (draft.AlternativeNavAsOfDate.HasValue && draft.AlternativeNavAsOfDate.Value.Date > context.ValuationDate) messages.Add("Alternative NAV as-of date cannot be after the valuation date.");
            if (AlternativeInvestmentEngine.IsCatastropheLinkedFixedIncome(draft))
            {
                // Trigger, peril and module must each be a catalog value other than None. Each is
                // reported separately, so a draft with all three unset gets three messages.
                if (!AlternativeInvestmentCatalog.TriggerTypes.Contains(draft.AlternativeTriggerType, StringComparer.OrdinalIgnoreCase) || draft.AlternativeTriggerType.Equals("None", StringComparison.OrdinalIgnoreCase)) messages.Add("Cat bonds / ILS require a recognised non-None trigger type.");
                if (!AlternativeInvestmentCatalog.Perils.Contains(draft.AlternativePeril, StringComparer.OrdinalIgnoreCase) || draft.AlternativePeril.Equals("None", StringComparison.OrdinalIgnoreCase)) messages.Add("Cat bonds / ILS require a covered peril.");
                if (!AlternativeInvestmentCatalog.CatastropheModules.Contains(draft.AlternativeCatastropheModule, StringComparer.OrdinalIgnoreCase) || draft.AlternativeCatastropheModule.Equals("None", StringComparison.OrdinalIgnoreCase)) messages.Add("Cat bonds / ILS require the underwriting catastrophe module receiving the look-through stress.");
                if (draft.AlternativeAnnualTriggerProbability is < 0 or > 1) messages.Add("Annual trigger probability must be between 0% and 100%.");
                if (draft.AlternativePrincipalLossGivenTrigger is < 0 or > 1) messages.Add("Principal loss given trigger must be between 0% and 100%.");
                if (draft.AlternativeRegulatoryStressLossFraction is < 0 or > 1) messages.Add("Regulatory catastrophe stress loss fraction must be between 0% and 100%.");
                if (draft.Notional <= 0) messages.Add("Cat bonds / ILS require positive notional principal.");
                if (draft.MaturityDate.HasValue && draft.MaturityDate.Value.Date <= context.ValuationDate) messages.Add("Cat bond / ILS maturity date must be after the valuation date.");
                // Health and life catastrophe modules also need a matching peril, tested by
                // substring ignoring case. Life accepts either a Life or a Pandemic peril.
                if (draft.AlternativeCatastropheModule.Equals("Health catastrophe", StringComparison.OrdinalIgnoreCase) && !draft.AlternativePeril.Contains("Pandemic", StringComparison.OrdinalIgnoreCase)) messages.Add("Health-catastrophe ILS should identify Pandemic / health as the peril.");
                if (draft.AlternativeCatastropheModule.Equals("Life catastrophe", StringComparison.OrdinalIgnoreCase) && !draft.AlternativePeril.Contains("Life", StringComparison.OrdinalIgnoreCase) && !draft.AlternativePeril.Contains("Pandemic", StringComparison.OrdinalIgnoreCase)) messages.Add("Life-catastrophe ILS should identify Life catastrophe or Pandemic / health as the peril.");
            }
            else if (draft.AlternativeLookThroughAvailable && (draft.AlternativeCicCode is "46" or "47" || draft.AlternativeWrapperType.Contains("vehicle", StringComparison.OrdinalIgnoreCase)))
                messages.Add("Look-through information is available for this fund-like alternative. Represent the legal wrapper as Fund / CIU and place the underlying holding/allocation there, rather than using the opaque Alternative / ILS family.");
        }
        // A blank FundId gets the first message. A non-blank one must match a FundId in the
        // context's funds, ignoring case, and an empty fund list fails every such lookup.
        if (draft.IsFund && string.IsNullOrWhiteSpace(draft.FundId)) messages.Add("Fund / CIU assets must reference a FundId defined on the Funds / CIU tab.");
        else if (draft.IsFund && context.Funds.All(x => !x.FundId.Equals(draft.FundId, StringComparison.OrdinalIgnoreCase))) messages.Add($"Unknown FundId '{draft.FundId}'.");
        if (draft.IsSecuritisation)
        {
            // The structure must be named and must have at least one pool bucket in the context;
            // otherwise a single message covers both cases.
            if (string.IsNullOrWhiteSpace(draft.SecuritisationStructureId) || !context.SecuritisationPools.Any(x => x.StructureId.Equals(draft.SecuritisationStructureId, StringComparison.OrdinalIgnoreCase)))
                messages.Add("Select a securitisation structure with at least one collateral-pool bucket.");
            // The tranche must carry both the structure ID and the invested tranche ID.
            // FirstOrDefault takes the first such match, and null means none exists.
            var tranche = context.SecuritisationTranches.FirstOrDefault(x => x.StructureId.Equals(draft.SecuritisationStructureId, StringComparison.OrdinalIgnoreCase) && x.TrancheId.Equals(draft.InvestedTrancheId, StringComparison.OrdinalIgnoreCase));
            if (tranche is null) messages.Add("Select an invested tranche belonging to the securitisation structure.");
            else if (tranche.CurrentBalance <= 0) messages.Add("The invested tranche must have a positive current balance.");
            // Every pool bucket of the structure must share the asset's currency, ignoring case. A
            // structure with no buckets passes this test, having already been flagged above.
            if (context.SecuritisationPools.Where(x => x.StructureId.Equals(draft.SecuritisationStructureId, StringComparison.OrdinalIgnoreCase)).ToList().Any(x => !x.Currency.Equals(draft.Currency, StringComparison.OrdinalIgnoreCase)))
                messages.Add("All pool buckets and the invested tranche asset must use the same settlement currency in this basic cascade model.");
        }
        // Nominal gilt and Treasury rules apply only to generated schedules; an explicit schedule
        // skips the whole block.
        if (isNominalGovernmentBond && CashflowSpecificationTypes.IsGenerated(draft.ValuationCashflowSource))
        {
            // Gilts must be GBP and Treasuries USD, matched ignoring case. Then semi-annual
            // frequency and a fixed rate are required, and prepayment and amortisation must be
            // exactly zero.
            if (isNominalGilt && !string.Equals(draft.Currency, "GBP", StringComparison.OrdinalIgnoreCase)) messages.Add("UK nominal gilts must be denominated in GBP.");
            if (isUsTreasury && !string.Equals(draft.Currency, "USD", StringComparison.OrdinalIgnoreCase)) messages.Add("US Treasuries must be denominated in USD.");
            if (draft.CouponFrequency != 2) messages.Add("Nominal government-bond coupons must be semi-annual (frequency 2).");
            if (draft.IsFloating) messages.Add("Nominal gilt / US Treasury classes must be fixed-rate.");
            if (draft.AnnualPrepayment != 0) messages.Add("Nominal government bonds do not use prepayment.");
            if (draft.AnnualAmortisation != 0) messages.Add("Nominal government bonds use bullet redemption rather than scheduled amortisation.");
            if (draft.MaturityDate.HasValue && draft.MaturityDate.Value.Date <= context.ValuationDate) messages.Add("Maturity date must be after the valuation date.");
        }
        // Inflation-linked rules also apply only to generated schedules. Index and lag are checked
        // against both the general lists and the TIPS-specific values: a TIPS lag of 5 gives two
        // messages, a lag of 8 only one.
        if (isInflationLinkedGovernmentBond && CashflowSpecificationTypes.IsGenerated(draft.ValuationCashflowSource))
        {
            if (isInflationLinkedSovereign && !string.Equals(draft.Currency, "GBP", StringComparison.OrdinalIgnoreCase))
                messages.Add("UK inflation-linked gilts must be denominated in GBP.");
            if (isUsTips && !string.Equals(draft.Currency, "USD", StringComparison.OrdinalIgnoreCase))
                messages.Add("US TIPS must be denominated in USD.");
            if (!InputCatalog.InflationIndexTypes.Contains(draft.InflationIndexType))
                messages.Add("Select a recognised inflation index.");
            if (isUsTips && !string.Equals(draft.InflationIndexType, "CPI-U", StringComparison.OrdinalIgnoreCase))
                messages.Add("US TIPS must use CPI-U.");
            if (!InputCatalog.IndexationLags.Contains(draft.IndexationLagMonths))
                messages.Add("Indexation lag must be 3 or 8 months.");
            if (isUsTips && draft.IndexationLagMonths != 3)
                messages.Add("US TIPS use a 3-month CPI-U reference-index lag.");
            // Both dates are required here, whereas the nominal block accepts a missing maturity.
            // The ordering check runs only when both dates are present.
            if (!draft.FirstIssueDate.HasValue) messages.Add("First issue / dated date is required for an inflation-linked sovereign bond.");
            if (!draft.MaturityDate.HasValue) messages.Add("Maturity date is required for an inflation-linked sovereign bond.");
            if (draft.MaturityDate.HasValue && draft.MaturityDate.Value.Date <= context.ValuationDate) messages.Add("Maturity date must be after the valuation date.");
            if (draft.FirstIssueDate.HasValue && draft.MaturityDate.HasValue && draft.FirstIssueDate.Value.Date >= draft.MaturityDate.Value.Date) messages.Add("First issue date must precede maturity date.");
            if (isInflationLinkedSovereign && draft.FirstIssueDate.HasValue)
            {
                // DMO applies the 8-month gilt lag to gilts first issued before 2005.
                var expectedLag = draft.FirstIssueDate.Value.Year < 2005 ? 8 : 3;
                if (draft.IndexationLagMonths != expectedLag) messages.Add($"DMO gilt methodology requires a {expectedLag}-month indexation lag for a gilt first issued in {draft.FirstIssueDate.Value.Year}.");
            }
            // The base index is the ratio's denominator, so a zero or negative value cannot give a
            // usable index ratio.
            if (draft.BaseReferenceIndex <= 0) messages.Add("Base reference index must be positive. It is the reference RPI/CPI denominator used in the index ratio.");
            if (draft.CouponFrequency != 2) messages.Add("Inflation-linked sovereign coupons must be semi-annual (frequency 2).");
            // Rounding decimals from 0 to 10 inclusive are accepted for both the index ratio and
            // the cashflows.
            if (draft.IndexRatioRoundingDecimals is < 0 or > 10) messages.Add("Index-ratio rounding decimals must be between 0 and 10.");
            if (draft.CashflowRoundingDecimals is < 0 or > 10) messages.Add("Cashflow rounding decimals must be between 0 and 10.");
            if (!InputCatalog.GiltRoundingModes.Contains(draft.CashflowRoundingMode)) messages.Add("Select a supported cashflow rounding mode.");
        }
        // The list is returned with every message in check order; callers get every problem found,
        // not just the first.
        return messages;
    }

    /// <summary>
    /// Checks a liability draft and collects messages: identity, category, currency and FX first,
    /// then generated-schedule fields, rates and product components.
    /// </summary>
    public static IReadOnlyList<string> Liability(LiabilityInput draft, LiabilityCheckContext context)
    {
        ArgumentNullException.ThrowIfNull(draft); ArgumentNullException.ThrowIfNull(context);
        var messages = new List<string>();
        if (string.IsNullOrWhiteSpace(draft.Name)) messages.Add("Liability name is required.");
        if (string.IsNullOrWhiteSpace(draft.Id)) messages.Add("Liability ID is required.");
        // An entry whose ID equals OriginalId is skipped, so re-saving an unchanged ID does not
        // clash; any other entry with the draft's ID, ignoring case, does.
        if (context.Existing.Any(x => !string.Equals(x.Id, context.OriginalId, StringComparison.OrdinalIgnoreCase) && string.Equals(x.Id, draft.Id, StringComparison.OrdinalIgnoreCase))) messages.Add("Liability ID must be unique within the run.");
        if (!InputCatalog.LiabilityCategories.Contains(draft.LiabilityClass)) messages.Add("Select a recognised liability category.");
        if (string.IsNullOrWhiteSpace(draft.Currency)) messages.Add("Currency is required.");
        // A liability may carry its own currency; it is refused only when no conversion path to the base currency exists.
        else if (!string.Equals(draft.Currency, context.BaseCurrency, StringComparison.OrdinalIgnoreCase)
            && !FxConverter.TryRate(context.FxRun, draft.Currency, context.BaseCurrency, out _))
            messages.Add($"No FX conversion path exists from {draft.Currency} to base currency {context.BaseCurrency}. Add it on the FX Rates tab first.");
        if (!InputCatalog.ValuationCashflowSources.Contains(draft.ValuationCashflowSource, StringComparer.OrdinalIgnoreCase))
            messages.Add("Select Generated or Explicit schedule as the valuation cashflow source.");
        // Term, payment frequency and annual cashflow matter only for generated schedules; an
        // explicit schedule skips them.
        if (CashflowSpecificationTypes.IsGenerated(draft.ValuationCashflowSource))
        {
            if (draft.ProjectionTermYears <= 0) messages.Add("Projection term must be positive.");
            if (!InputCatalog.Frequencies.Contains(draft.PaymentFrequency)) messages.Add("Payment frequency must be 1, 2, 4 or 12.");
            if (draft.InitialAnnualCashflow < 0) messages.Add("Initial annual cashflow cannot be negative.");
        }
        if (draft.BaseBel < 0) messages.Add("Base BEL cannot be negative.");
        // Escalation and ramp must stay above -100%, so -0.99 passes and -1 is refused. Runoff is
        // a fraction from 0 to 1 inclusive.
        if (draft.AnnualEscalation <= -1) messages.Add("Annual escalation must be greater than -100%.");
        if (draft.AnnualRunoff is < 0 or > 1) messages.Add("Annual runoff must be between 0% and 100%.");
        if (draft.AdditionalCashflowRamp <= -1) messages.Add("Additional cashflow ramp must be greater than -100%.");
        // Product-definition problems are used only when the liability is built from components
        // and not read from an explicit schedule. In that case the BEL-versus-cashflow rule below
        // is skipped.
        var productDefinition = new LiabilityProductDefinition(draft);
        if (productDefinition.IsComponent && !CashflowSpecificationTypes.IsExplicit(draft.ValuationCashflowSource)) messages.AddRange(productDefinition.Problems());
        else if (CashflowSpecificationTypes.IsGenerated(draft.ValuationCashflowSource) && draft.BaseBel > 0 && draft.InitialAnnualCashflow == 0) messages.Add("A positive BEL should have a positive projected cashflow basis.");
        return messages;
    }

    /// <summary>
    /// Rewrites both legs of a CDS draft from its CDS fields, mutating the draft in place. Both
    /// legs share currency, notional and frequency, and neither exchanges notional at maturity.
    /// </summary>
    public static void SyncCdsLegs(DerivativeInput draft)
    {
        ArgumentNullException.ThrowIfNull(draft);
        // The direction match ignores case. Any other value, including blank, is handled as
        // selling protection, with Leg 1 receiving the premium and Leg 2 paying protection.
        var buyProtection = draft.ProtectionDirection.Equals("Buy Protection", StringComparison.OrdinalIgnoreCase);
        draft.Leg1.Direction = buyProtection ? "Pay" : "Receive"; draft.Leg1.Currency = draft.CdsCurrency;
        draft.Leg1.Notional = draft.CdsNotional; draft.Leg1.RateType = "CDS Premium";
        // The coupon is held in basis points, so 100 bps becomes a fixed rate of 0.01 on the
        // premium leg. The protection leg's fixed rate is left unchanged.
        draft.Leg1.PaymentFrequency = draft.CdsPaymentFrequency; draft.Leg1.FixedRate = draft.ContractCouponBps / 10000.0;
        draft.Leg1.ExchangeNotionalAtMaturity = false;
        draft.Leg2.Direction = buyProtection ? "Receive" : "Pay"; draft.Leg2.Currency = draft.CdsCurrency;
        draft.Leg2.Notional = draft.CdsNotional; draft.Leg2.RateType = "CDS Protection";
        draft.Leg2.PaymentFrequency = draft.CdsPaymentFrequency; draft.Leg2.ExchangeNotionalAtMaturity = false;
    }

    /// <summary>
    /// Runs the derivative checks through a fresh DerivativeCheck, so messages never carry over
    /// between calls. A CDS index draft may come back with its constituents' credit quality steps
    /// normalised.
    /// </summary>
    public static IReadOnlyList<string> Derivative(DerivativeInput draft, TradeCheckContext<DerivativeInput> context)
    {
        ArgumentNullException.ThrowIfNull(draft); ArgumentNullException.ThrowIfNull(context);
        var state = new DerivativeCheck(draft, context);
        state.Run();
        return state.Messages;
    }

    /// <summary>
    /// Checks ID uniqueness, then hands the remaining rules to the engine's Validate. Any exception
    /// it throws becomes one message, so at most one engine problem is reported per call.
    /// </summary>
    public static IReadOnlyList<string> SecuritiesFinancingTransaction(SecuritiesFinancingTransactionInput draft, TradeCheckContext<SecuritiesFinancingTransactionInput> context)
    {
        ArgumentNullException.ThrowIfNull(draft);
        ArgumentNullException.ThrowIfNull(context);
        var messages = new List<string>();
        if (context.Existing.Any(x => !x.Id.Equals(context.OriginalId, StringComparison.OrdinalIgnoreCase) && x.Id.Equals(draft.Id, StringComparison.OrdinalIgnoreCase)))
            messages.Add("Transaction ID must be unique.");
        try { SecuritiesFinancingTransactionEngine.Validate(context.Run, draft); }
        catch (Exception exception) { messages.Add(exception.Message); }
        return messages;
    }

    /// <summary>
    /// Holds the draft, the context and a growing message list for one derivative check. Run fills
    /// the list, and Messages exposes that same list object.
    /// </summary>
    private sealed class DerivativeCheck
    {
        private readonly DerivativeInput draft; private readonly TradeCheckContext<DerivativeInput> context; private readonly List<string> messages;

        public DerivativeCheck(DerivativeInput draft, TradeCheckContext<DerivativeInput> context) { this.draft = draft; this.context = context; messages=[]; }
        public List<string> Messages => messages;
        /// <summary>
        /// Rate types accepted for ordinary legs are the catalog list minus the two CDS leg types,
        /// so legs written by SyncCdsLegs would fail leg validation. CDS drafts go through
        /// ValidateCds instead, which does not look at the legs.
        /// </summary>
        private static IReadOnlyList<string> RateTypes => DerivativeCatalog.RateTypes.Where(x => x is not ("CDS Premium" or "CDS Protection")).ToArray();
        /// <summary>
        /// Common fields are checked first, then exactly one type branch: credit derivatives, else
        /// broader derivatives, else the two-leg path. The ICS NDSR checks at the end apply to
        /// every type.
        /// </summary>
        public void Run()
        {
            if (string.IsNullOrWhiteSpace(draft.Name)) messages.Add("Name is required.");
            if (string.IsNullOrWhiteSpace(draft.Id)) messages.Add("ID is required.");
            if (context.Existing.Any(x => !x.Id.Equals(context.OriginalId, StringComparison.OrdinalIgnoreCase) && x.Id.Equals(draft.Id, StringComparison.OrdinalIgnoreCase))) messages.Add("Derivative ID must be unique.");
            if (!DerivativeCatalog.Types.Contains(draft.DerivativeType)) messages.Add("Select a supported derivative type.");
            // Either a positive MaturityYears or any maturity date satisfies this; the date is not
            // compared with valuation here.
            if (draft.MaturityYears <= 0 && !draft.MaturityDate.HasValue) messages.Add("A positive maturity or maturity date is required.");
            if (draft.IsCreditDerivative) ValidateCds();
            else if (draft.IsBroaderDerivative) ValidateBroaderDerivative();
            else
            {
                ValidateLeg(draft.Leg1, "Leg 1"); ValidateLeg(draft.Leg2, "Leg 2");
                // Same-direction legs get a message, but the type-specific checks still run after
                // it.
                if (draft.Leg1.Direction.Equals(draft.Leg2.Direction, StringComparison.OrdinalIgnoreCase)) messages.Add("The two legs should normally be opposite directions (one receive, one pay).");
                // Derivative type is compared here by exact, case-sensitive string, unlike the
                // currency tests, which ignore case.
                if (draft.DerivativeType == "FX Forward")
                {
                    if (draft.Leg1.Currency.Equals(draft.Leg2.Currency, StringComparison.OrdinalIgnoreCase)) messages.Add("FX forward legs must be in different currencies.");
                    if (draft.Leg1.RateType != "Principal" || draft.Leg2.RateType != "Principal") messages.Add("FX forward legs must both be Principal legs.");
                    if (!draft.Leg1.ExchangeNotionalAtMaturity || !draft.Leg2.ExchangeNotionalAtMaturity) messages.Add("FX forward notionals must both be exchanged at maturity.");
                }
                if (draft.DerivativeType == "Interest Rate Swap")
                {
                    if (!draft.Leg1.Currency.Equals(draft.Leg2.Currency, StringComparison.OrdinalIgnoreCase)) messages.Add("Interest-rate swap legs must use the same currency.");
                    // Leg order is free: the two types go into an array and each required type
                    // just has to appear. Fixed/Floating and Floating/Fixed both pass, while
                    // Fixed/Fixed fails.
                    string[] types = [draft.Leg1.RateType, draft.Leg2.RateType];
                    if (!types.Contains("Fixed") || !types.Contains("Floating")) messages.Add("Interest-rate swap must have one Fixed leg and one Floating leg.");
                }
                // Basis swaps are recognised through the catalog helper rather than one type name,
                // and need two Floating legs in one currency.
                if (DerivativeCatalog.IsInterestRateBasisSwap(draft.DerivativeType))
                {
                    if (!draft.Leg1.Currency.Equals(draft.Leg2.Currency, StringComparison.OrdinalIgnoreCase)) messages.Add("Interest-rate basis swap legs must use the same currency.");
                    if (draft.Leg1.RateType != "Floating" || draft.Leg2.RateType != "Floating") messages.Add("Interest-rate basis swap must have two Floating legs.");
                }
                if (draft.DerivativeType == "Breakeven Inflation Swap")
                {
                    if (!draft.Leg1.Currency.Equals(draft.Leg2.Currency, StringComparison.OrdinalIgnoreCase)) messages.Add("Inflation swap legs must use the same currency.");
                    string[] types = [draft.Leg1.RateType, draft.Leg2.RateType];
                    if (!types.Contains("Inflation") || !types.Contains("Fixed")) messages.Add("Breakeven inflation swap must have one Inflation leg and one Fixed leg.");
                }
                if (draft.DerivativeType == "Cross-Currency Swap")
                {
                    if (draft.Leg1.Currency.Equals(draft.Leg2.Currency, StringComparison.OrdinalIgnoreCase)) messages.Add("Cross-currency swap legs must use different currencies.");
                    // Each leg must be Fixed or Floating, so a Principal or Inflation leg is
                    // refused for a cross-currency swap.
                    if (new[] { draft.Leg1.RateType, draft.Leg2.RateType }.Any(x => x is not ("Fixed" or "Floating"))) messages.Add("Cross-currency swap legs must each be Fixed or Floating.");
                }
            }

            if (!IcsNdsrDerivativeSettings.Scopes.Contains(draft.IcsNdsr.Scope))
                messages.Add("Select a valid ICS NDSR scope.");
            // NaN would slip past both range comparisons, so the IsFinite test comes first; 0 and
            // 1 are both accepted.
            if (!double.IsFinite(draft.IcsNdsr.BenefitRecognitionFactor) || draft.IcsNdsr.BenefitRecognitionFactor < 0 || draft.IcsNdsr.BenefitRecognitionFactor > 1)
                messages.Add("ICS NDSR benefit fraction must be a finite number from 0 to 1.");
            if (!double.IsFinite(draft.IcsNdsr.RenewalCostBase) || draft.IcsNdsr.RenewalCostBase < 0)
                messages.Add("ICS NDSR renewal cost must be finite and non-negative.");
            // A blank linked asset ID is allowed; a non-blank one must match an asset in the run,
            // ignoring case.
            if (!string.IsNullOrWhiteSpace(draft.IcsNdsr.UnderlyingAssetId)
                && !context.Run.Assets.Any(a => a.Id.Equals(draft.IcsNdsr.UnderlyingAssetId, StringComparison.OrdinalIgnoreCase)))
                messages.Add("ICS NDSR linked asset ID is not present in the run.");
        }
        /// <summary>
        /// Checks broader-derivative terms: currencies and shared inputs first, then one family
        /// branch. The else-if chain applies only the first family that matches, in the order FRA,
        /// future, option, swaption, TRS.
        /// </summary>
        public void ValidateBroaderDerivative()
        {
            var t = draft.BroaderTerms;
            // ValidateCurrency checks each currency separately, so a bad settlement currency and a
            // bad underlying currency give two messages.
            ValidateCurrency(t.SettlementCurrency, "Settlement currency"); ValidateCurrency(t.UnderlyingCurrency, "Underlying currency");
            if (string.IsNullOrWhiteSpace(t.UnderlyingName)) messages.Add("Underlying / index name is required.");
            if (t.InitialMarginBase < 0) messages.Add("Initial margin cannot be negative; use Variation margin for a signed current margin balance.");
            if (t.Volatility < 0) messages.Add("Volatility cannot be negative.");
            if (t.UnderlyingSpreadStress < 0 || t.UnderlyingSpreadDuration < 0 || t.UnderlyingModifiedDuration < 0 || t.UnderlyingConvexity < 0) messages.Add("Duration, convexity and spread-stress inputs cannot be negative.");
            // An FX risk type needs two different currencies; every other risk type needs them
            // equal. Both comparisons ignore case.
            var fxRiskType = t.UnderlyingRiskType.Equals("FX", StringComparison.OrdinalIgnoreCase);
            if (fxRiskType && t.UnderlyingCurrency.Equals(t.SettlementCurrency, StringComparison.OrdinalIgnoreCase)) messages.Add("An FX derivative needs different underlying and settlement currencies.");
            if (!fxRiskType && !t.UnderlyingCurrency.Equals(t.SettlementCurrency, StringComparison.OrdinalIgnoreCase)) messages.Add("Cross-currency/quanto pricing is not supported for non-FX broader derivatives; use the same underlying and settlement currency.");
            if (DerivativeCatalog.IsFra(draft.DerivativeType))
            {
                if (t.Notional <= 0) messages.Add("FRA notional must be positive.");
                if (t.ForwardStartYears <= 0 || t.ReferencePeriodYears <= 0) messages.Add("FRA forward start and reference period must be positive.");
                // Only when no maturity date is set, MaturityYears must reach forward start plus
                // reference period, with 1e-10 slack. So 0.25 plus 0.25 against a maturity of 0.5
                // passes even if the floating-point sum lands a hair above 0.5.
                if (!draft.MaturityDate.HasValue && draft.MaturityYears + 1e-10 < t.ForwardStartYears + t.ReferencePeriodYears) messages.Add("FRA maturity years should cover the forward start plus reference period.");
                if (t.ContractRate <= -0.99) messages.Add("FRA contract rate is outside the supported range.");
            }
            else if (DerivativeCatalog.IsFuture(draft.DerivativeType))
            {
                // Every future needs positive quantity, multiplier and contract price.
                if (t.Quantity <= 0 || t.ContractMultiplier <= 0) messages.Add("Futures quantity and contract multiplier must be positive.");
                if (t.ContractPrice <= 0) messages.Add("Futures contract price must be positive.");
                // Interest-rate futures skip the spot test and instead need positive forward-start
                // and reference periods; the other futures need a positive spot.
                if (draft.DerivativeType != "Interest Rate Future" && t.UnderlyingSpot <= 0) messages.Add("Price/FX futures require a positive current underlying level.");
                if (draft.DerivativeType == "Interest Rate Future" && (t.ForwardStartYears <= 0 || t.ReferencePeriodYears <= 0)) messages.Add("Interest-rate futures require positive forward-start and reference periods.");
            }
            else if (DerivativeCatalog.IsOption(draft.DerivativeType))
            {
                if (t.Quantity <= 0 || t.ContractMultiplier <= 0) messages.Add("Option quantity and contract multiplier must be positive.");
                if (t.UnderlyingSpot <= 0 || t.StrikePrice <= 0) messages.Add("Vanilla options require positive spot and strike inputs.");
            }
            else if (DerivativeCatalog.IsSwaption(draft.DerivativeType))
            {
                // For swaptions, ForwardStartYears is checked as the expiry and ContractRate as
                // the strike, as the messages show.
                if (t.Notional <= 0) messages.Add("Swaption notional must be positive.");
                if (t.ForwardStartYears <= 0 || t.UnderlyingTenorYears <= 0) messages.Add("Swaption expiry and underlying swap tenor must be positive.");
                if (!InputCatalog.Frequencies.Contains(t.UnderlyingPaymentFrequency)) messages.Add("Underlying swap payment frequency must be 1, 2, 4 or 12.");
                if (t.ContractRate <= -0.99) messages.Add("Swaption strike rate is outside the supported range.");
            }
            else if (DerivativeCatalog.IsTrs(draft.DerivativeType))
            {
                // The financing-rate bound applies only when the financing type is exactly
                // "Fixed", a case-sensitive match.
                if (t.Notional <= 0) messages.Add("TRS notional must be positive.");
                if (t.UnderlyingSpot <= 0 || t.UnderlyingInitialPrice <= 0) messages.Add("TRS current and initial reference prices must be positive.");
                if (!InputCatalog.Frequencies.Contains(t.FinancingPaymentFrequency)) messages.Add("TRS financing frequency must be 1, 2, 4 or 12.");
                if (t.FinancingRateType == "Fixed" && t.FinancingRate <= -0.99) messages.Add("TRS fixed financing rate is outside the supported range.");
            }
        }
        /// <summary>
        /// An unknown code gets one message and returns early, with no FX message as well. A
        /// recognised code other than the run's reporting currency needs an FX path to it.
        /// </summary>
        public void ValidateCurrency(string currency, string label)
        {
            if (!InputCatalog.Currencies.Contains(currency)) { messages.Add(label + " is not recognised."); return; }
            if (!currency.Equals(context.Run.ReportingCurrency, StringComparison.OrdinalIgnoreCase) && !FxConverter.TryRate(context.Run, currency, context.Run.ReportingCurrency, out _)) messages.Add($"No FX conversion path exists from {currency} to {context.Run.ReportingCurrency}.");
        }
        /// <summary>
        /// Checks CDS fields, and for an index each constituent and the weight total. Each
        /// constituent's credit quality step is rewritten in place by normalisation, so this check
        /// also changes the draft.
        /// </summary>
        public void ValidateCds()
        {
            if (draft.CdsNotional <= 0) messages.Add("CDS notional must be positive.");
            // An unrecognised CDS currency skips the FX test through the else.
            if (!InputCatalog.Currencies.Contains(draft.CdsCurrency)) messages.Add("CDS currency is not recognised.");
            else if (!draft.CdsCurrency.Equals(context.Run.ReportingCurrency, StringComparison.OrdinalIgnoreCase) && !FxConverter.TryRate(context.Run, draft.CdsCurrency, context.Run.ReportingCurrency, out _)) messages.Add($"No FX conversion path exists from {draft.CdsCurrency} to {context.Run.ReportingCurrency}.");
            if (draft.ContractCouponBps < 0) messages.Add("Contract coupon cannot be negative.");
            if (draft.MarketSpreadBps < 0) messages.Add("Market par spread cannot be negative.");
            if (draft.HazardRate < 0) messages.Add("Hazard rate cannot be negative.");
            // Recovery and realised recovery are fractions from 0 to 1, so 0.4 means 40%.
            if (draft.RecoveryRate is < 0 or > 1) messages.Add("Recovery rate must be between 0% and 100%.");
            if (draft.RealizedRecovery is < 0 or > 1) messages.Add("Realised recovery must be between 0% and 100%.");
            if (!InputCatalog.Frequencies.Contains(draft.CdsPaymentFrequency)) messages.Add("CDS premium frequency must be 1, 2, 4 or 12.");
            if (draft.DerivativeType == "Single-Name CDS" && string.IsNullOrWhiteSpace(draft.ReferenceEntity)) messages.Add("Single-name CDS requires a reference entity.");
            // A defaulted single-name CDS needs a default date; the date itself is not compared
            // with valuation here.
            if (draft.DerivativeType == "Single-Name CDS" && draft.Defaulted && !draft.DefaultDate.HasValue) messages.Add("A deterministic/defaulted single-name CDS requires a default date.");
            if (draft.IsCdsIndex)
            {
                if (string.IsNullOrWhiteSpace(draft.IndexSeries)) messages.Add("CDS index series is required.");
                // An empty constituent list adds this message and skips the loop. The weight sum
                // of 0 then also fails, giving two messages.
                if (draft.Constituents.Count == 0) messages.Add("CDS index requires at least one constituent.");
                foreach (var constituent in draft.Constituents)
                {
                    if (string.IsNullOrWhiteSpace(constituent.Name)) messages.Add("Every index constituent needs a reference name.");
                    // Constituent messages quote the name, so a blank name shows as empty quotes.
                    if (constituent.Weight <= 0) messages.Add($"Index constituent '{constituent.Name}' must have a positive weight.");
                    if (constituent.HazardRate < 0 || constituent.MarketSpreadBps < 0) messages.Add($"Index constituent '{constituent.Name}' has an invalid hazard/spread.");
                    constituent.CreditQualityStep = DerivativeCatalog.NormalizeCreditQualityStep(constituent.CreditQualityStep);
                    if (constituent.RecoveryRate is < 0 or > 1 || constituent.RealizedRecovery is < 0 or > 1) messages.Add($"Index constituent '{constituent.Name}' recovery must be between 0% and 100%.");
                    if (constituent.Defaulted && !constituent.DefaultDate.HasValue) messages.Add($"Defaulted index constituent '{constituent.Name}' requires a default date.");
                }
                // Weights are fractions that must sum to 1 within 0.005: 0.5, 0.3 and 0.196 sum to
                // 0.996 and pass, while 0.5, 0.3 and 0.19 sum to 0.99 and fail. The sum is shown
                // as a percentage with two decimals.
                var weightSum = draft.Constituents.Sum(x => x.Weight);
                if (Math.Abs(weightSum - 1) > 0.005) messages.Add($"CDS index constituent weights must sum to 100% (currently {weightSum:P2}).");
            }
        }
        /// <summary>
        /// Validates one leg on the two-leg path; the label prefixes each message so Leg 1 and Leg
        /// 2 can be told apart.
        /// </summary>
        public void ValidateLeg(DerivativeLegInput leg, string label)
        {
            if (leg.Notional <= 0) messages.Add(label + " notional must be positive.");
            // A leg need not be in the Reporting Currency, but it must be convertible to it.
            if (!InputCatalog.Currencies.Contains(leg.Currency)) messages.Add(label + " currency is not recognised.");
            else if (!leg.Currency.Equals(context.Run.ReportingCurrency, StringComparison.OrdinalIgnoreCase) && !FxConverter.TryRate(context.Run, leg.Currency, context.Run.ReportingCurrency, out _)) messages.Add($"No FX conversion path exists from {leg.Currency} to {context.Run.ReportingCurrency}.");
            if (!RateTypes.Contains(leg.RateType)) messages.Add(label + " rate type is invalid.");
            if (!InputCatalog.Frequencies.Contains(leg.PaymentFrequency)) messages.Add(label + " payment frequency must be 1, 2, 4 or 12.");
            // The inflation index is checked only on Inflation legs; other rate types do not
            // examine it.
            if (leg.RateType == "Inflation" && !InputCatalog.InflationIndexTypes.Contains(leg.InflationIndexType)) messages.Add(label + " inflation index is invalid.");
        }
    }
}
