/*
 * Builds one derivative's credit-risk audit row: it validates the contract and its credit
 * overrides, works out a credit-equivalent amount, then multiplies it by a tabulated factor chosen
 * by exposure class, rating category, maturity and default state. Calculate takes one of three
 * routes. Purchased protection stops early as partial. Sold protection, meaning credit derivatives
 * and total return swaps on bonds or loans, charges the full reference notional. Every other
 * contract charges positive replacement cost plus an add-on potential future exposure, less
 * haircut collateral, with AddOn, Category and EffectiveNotional feeding that route and Fx, Finite
 * and NonNegative guarding amounts. Each failure is thrown and caught once at the end of
 * Calculate, which leaves the row partial with no charge and records an issue.
 */
using MimeNo.Models;

namespace MimeNo.Engine.Ics;

internal static class IcsDerivativeCreditCalculator
{
    /// <summary>
    /// The row is seeded with the supplied counterparty, source, class and rating before any check,
    /// so the audit still shows them when validation fails and the catch returns this same row.
    /// </summary>
    internal static IcsDerivativeCreditAuditRow Calculate(RunModel run, DerivativeInput d, double mtm)
    {
        var row = new IcsDerivativeCreditAuditRow { Counterparty = d.Counterparty, Source = d.IcsCredit.Source,
            ExposureClass = d.IcsCredit.ExposureClass, RatingCategory = d.IcsCredit.RatingCategory };
        try
        {
            Finite(mtm, "Base MtM");
            if (!IcsDerivativeInterestValuation.IsSupported(d)) throw new InvalidOperationException("Unknown derivative contract type.");
            // Swaptions measure maturity with the exposure-maturity helper and other types with
            // the valuation's remaining maturity; a zero or negative result is rejected next.
            double remaining = DerivativeCatalog.IsSwaption(d.DerivativeType) ? DerivativeTerms.ExposureMaturityYears(run, d) : IcsDerivativeInterestValuation.RemainingMaturity(run, d);
            if (remaining <= 0) throw new InvalidOperationException("Contract has matured; supply remaining settlement exposure.");
            if (d.IcsCredit.RatingCategory is int rc && (rc < 1 || rc > 7)) throw new InvalidOperationException("ICS counterparty RC must be 1..7 or blank for unrated.");
            if (d.IcsCredit.RemainingPrincipalExchanges < 1) throw new InvalidOperationException("Remaining principal exchanges must be at least one (ordinary contract default).");
            // ordinaryDefault holds only when every credit field is left at its default. Then a
            // blank source and any as-of date are accepted; any single override, such as rating
            // category 3 or a collateral haircut, makes both a source and an as-of date equal to
            // the run's valuation date mandatory.
            bool ordinaryDefault = d.IcsCredit.RatingCategory is null && !d.IcsCredit.InDefault && d.IcsCredit.EffectiveNotionalBase is null &&
                d.IcsCredit.EffectiveMaturityYears is null && !d.IcsCredit.ResetToZeroEligible && d.IcsCredit.NextResetYears is null &&
                d.IcsCredit.RemainingPrincipalExchanges == 1 && d.IcsCredit.AddOnCategory.Equals("Auto", StringComparison.OrdinalIgnoreCase) &&
                d.IcsCredit.ExposureClass.Equals("Corporate", StringComparison.OrdinalIgnoreCase) && d.IcsCredit.ReferenceRatingCategory is null &&
                d.IcsCredit.ReferenceExposureClass.Equals("Corporate", StringComparison.OrdinalIgnoreCase) && d.IcsCredit.CollateralValueBase is null && d.IcsCredit.CollateralHaircut is null && !d.IcsCredit.CollateralEligible;
            // Complete is the starting status once the contract-level checks pass; later branches
            // and the catch only ever downgrade it to Partial.
            row.Status = IcsCalculationStatus.Complete;
            if (!ordinaryDefault && (string.IsNullOrWhiteSpace(d.IcsCredit.Source) || d.IcsCredit.AsOfDate?.Date != run.ValuationDate.Date)) throw new InvalidOperationException("Explicit ICS Credit overrides require ICS_CreditSource and ICS_CreditAsOfDate matching the run.");
            // m drives factor selection at the end and may be a supplied override; the add-on
            // below uses its own maturity, taken from remaining or the next reset, not m.
            double m = d.IcsCredit.EffectiveMaturityYears ?? remaining;
            NonNegative(m, "Effective maturity"); row.EffectiveMaturityYears = m;
            row.Note = d.IcsCredit.EffectiveMaturityYears is null ? "Conservative remaining contractual maturity (L2-255), not duration. No cross-contract maturity reduction inferred." : "Supplied effective maturity; source must cover L2-254/L2-257 connected-group and rating aggregation.";
            BroaderDerivativeTermsInput t = d.BroaderTerms;
            bool usesIndexCredit = DerivativeCatalog.IsTrs(d.DerivativeType) && t.UnderlyingRiskType.Equals("Bond / loan", StringComparison.OrdinalIgnoreCase);
            bool governedCreditProtection = d.IsCreditDerivative || usesIndexCredit;
            // A credit derivative must be selling protection, and a bond/loan total return swap
            // must be receiving total return, to be charged here. Any other direction returns
            // before the factor lookup, so the row carries no factor and no charge.
            if (governedCreditProtection && !(d.IsCreditDerivative ? d.ProtectionDirection.Equals("Sell Protection", StringComparison.OrdinalIgnoreCase) : t.TotalReturnDirection.Equals("Receive total return", StringComparison.OrdinalIgnoreCase)))
            {
                // L2-266 / L2-301..319: purchased protection is a separate (substitution) route; no
                // credit-equivalent is fabricated here, and no silent zero.
                row.Status = IcsCalculationStatus.Partial;
                row.Method = "Purchased credit protection: separate substitution route (no CEM)";
                Dnv("CREDIT_PROTECTION_COVERAGE", "Purchased-protection relief is not modelled; the protected assets remain charged gross.",
                    IcsIssuePurpose.CoverageDetail);
                row.Note += " L2-266 / L2-301..319: no automatic capital relief or CEM add-on. The protected asset remains charged gross. Protection eligibility, scope and mismatch adjustments are not modelled; the credit result is not set to zero.";
                return row;
            }
            if (governedCreditProtection)
            {
                // Sold protection is charged against the reference entity, so the row's class and
                // rating are replaced by the reference ones before they are validated and used for
                // the factor.
                row.Method = "Sold credit protection: 100% direct-credit-substitute conversion"; row.ExposureClass = d.IcsCredit.ReferenceExposureClass; row.RatingCategory = d.IcsCredit.ReferenceRatingCategory;
                if (row.RatingCategory is int referenceRating && (referenceRating < 1 || referenceRating > 7)) throw new InvalidOperationException("Reference ICS RC must be 1..7 or blank.");
                if (d.IsCdsIndex)
                {
                    row.Status = IcsCalculationStatus.Partial;
                    Dnv("CREDIT_INDEX_COVERAGE", "Index credit uses a common rating; constituent-level credit treatment is not modelled.", IcsIssuePurpose.CoverageDetail);
                    row.Note += " Index reference exposure is charged at the supplied common reference class/RC (unrated by default); constituent-level rating/exemption/default allocations require a separate evidenced breakdown.";
                }
                // Example: a CDS notional of 5,000,000 with an FX rate of 1.1 to reporting
                // currency gives 5,500,000, used as both the effective notional and the
                // credit-equivalent amount, with no add-on.
                double notional = d.IcsCredit.EffectiveNotionalBase ??
                    (d.IsCreditDerivative ? d.CdsNotional * Fx(run, d.CdsCurrency) : t.Notional * Fx(run, t.SettlementCurrency));
                NonNegative(notional, "Credit-protection notional"); row.EffectiveNotionalBase = notional; row.CreditEquivalentAmount = notional;
                // L2-278(b) full reference notional is the direct direction (a cash-settled CDS pays out the notional on credit
                // event); the charge is notional x factor with no PFE add-on and independent of MtM; not a CEM; ALVIRIO
                // underlying CQS/cleared/exempt fields are not used.
                row.Note += " L2-266/L2-278(b): charge the full reference notional as direct exposure, not positive MtM and not CEM. ALVIRIO underlying CQS/exemption flags are not used.";
            }
            else
            {
                // The counterparty is required only on this route, since sold protection is
                // charged against the reference entity instead.
                if (string.IsNullOrWhiteSpace(d.Counterparty)) throw new InvalidOperationException("Derivative Counterparty is required.");
                row.Method = "Gross OTC current exposure: positive replacement cost + PFE";
                // Only a positive MtM counts: an MtM of -200 gives replacement cost 0, and 300
                // gives 300.
                row.ReplacementCost = Math.Max(0, mtm);
                row.AddOnCategory = Category(d, d.IcsCredit.AddOnCategory);
                double effectiveMaturity = remaining;
                if (d.IcsCredit.ResetToZeroEligible)
                {
                    // `is not > 0` rejects null as well as zero or negative values. A reset at 0.5
                    // years on a 3-year contract replaces the add-on maturity with 0.5.
                    if (d.IcsCredit.NextResetYears is not > 0 || d.IcsCredit.NextResetYears > remaining) throw new InvalidOperationException("Next reset must be positive and no later than contractual maturity.");
                    effectiveMaturity = d.IcsCredit.NextResetYears.Value;
                    row.Note += " L2-268: next reset used only under explicit settle-and-reset-to-zero eligibility; ordinary floating coupon resets do not qualify.";
                }
                else if (d.IcsCredit.NextResetYears is not null) throw new InvalidOperationException("NextResetYears requires explicit ResetToZeroEligible.");
                double add = AddOn(row.AddOnCategory, effectiveMaturity);
                // Example: an interest-rate reset at 0.5 years falls in the first band with factor
                // 0, and this floor lifts it to 0.005 because the contract still runs longer than
                // a year.
                if (d.IcsCredit.ResetToZeroEligible && remaining > 1 && row.AddOnCategory == "Interest rate")
                    add = Math.Max(0.005, add);
                // Float/float swaps and written options get a zero add-on and skip the exchange
                // multiplier; otherwise a 3-year exchange-rate contract at 0.05 with 2 remaining
                // exchanges becomes 0.10.
                if (DerivativeTerms.IsSingleCurrencyFloatFloat(d)) { add = 0; row.Note += " L2-270: single-currency floating/floating swap has no PFE add-on; positive replacement cost still applies."; }
                else if (DerivativeTerms.IsWrittenOption(d)) { add = 0; row.Note += " Sold option: the premium has been received, so the contract has no PFE add-on; a positive replacement cost would still apply."; }
                else add *= d.IcsCredit.RemainingPrincipalExchanges;
                row.AddOnFactor = add;
                double n = d.IcsCredit.EffectiveNotionalBase ?? EffectiveNotional(run, d);
                NonNegative(n, "Effective notional"); row.EffectiveNotionalBase = n;
                // Example: effective notional 10,000,000 at 0.005 gives PFE 50,000; with
                // replacement cost 300 the gross amount is 50,300.
                double pfe = n * add; NonNegative(pfe, "Potential future exposure");
                double gross = row.ReplacementCost.Value + pfe; NonNegative(gross, "Credit equivalent amount");
                row.PotentialFutureExposure = pfe; row.GrossCreditEquivalentAmount = gross; row.CreditEquivalentAmount = gross;
                row.Note += " Gross unnetted exposure; no guarantee or margin deduction, no daily-margin/CCP exemption. L2-271 effective notional is required for leveraged/enhanced structures. Blank counterparty RC uses the prescribed unrated factor, never an ALVIRIO CQS.";
                // A collateral value of zero counts as none: no collateral fields are recorded and
                // no note is added.
                if (d.IcsCredit.CollateralValueBase is { } collateral && collateral != 0)
                {
                    NonNegative(collateral, "Collateral value");
                    row.CollateralValue = collateral; row.CollateralHaircut = d.IcsCredit.CollateralHaircut;
                    if (!d.IcsCredit.CollateralEligible)
                        row.Note += " Collateral is supplied but its eligibility is not confirmed: the exposure is charged gross.";
                    else if (d.IcsCredit.CollateralHaircut is not double hc || !double.IsFinite(hc) || hc < 0 || hc > 1)
                    {
                        // L2-301 to L2-319: a 0% to 100% supervisory haircut. Without a valid one the
                        // collateral reduction cannot be made, so the form is left partial.
                        row.Status = IcsCalculationStatus.Partial;
                        Dnv("CREDIT_COLLATERAL_INPUT", "Supply the collateral haircut (0% to 100%); the exposure is charged gross until then.", IcsIssuePurpose.ActionRequired);
                        row.Note += " Collateral haircut missing or outside 0% to 100%: no collateral is recognised.";
                    }
                    else
                    {
                        // Example: collateral 80,000 with haircut 0.25 recognises 60,000; against
                        // gross 50,300 the credit-equivalent amount floors at 0 instead of going
                        // negative.
                        double adjusted = collateral * (1 - hc);
                        row.RecognisedCollateral = adjusted;
                        row.CreditEquivalentAmount = Math.Max(0, gross - adjusted);
                        row.Note += " Credit equivalent reduced by the eligible collateral after the supplied haircut (L2-301 to L2-319).";
                    }
                }
                // This check runs after collateral, so a cleared contract keeps any collateral
                // reduction but is still marked partial.
                if (DerivativeTerms.IsCentrallyCleared(d))
                {
                    // The cleared-contract treatment (CCP clearing member, margin) is out of scope; the gross
                    // exposure is charged, which is conservative, so the form is left partial, not complete.
                    row.Status = IcsCalculationStatus.Partial;
                    Dnv("CREDIT_CLEARING_COVERAGE", "Cleared-contract credit treatment is not modelled; the gross exposure is charged.", IcsIssuePurpose.CoverageDetail);
                    row.Note += " Exchange-traded/centrally-cleared input: the gross CEM is a conservative indicative amount; the CCP treatment is not modelled.";
                }
            }
            // On the sold-protection route row.ExposureClass now holds the reference class, so the
            // same check covers counterparty and reference classes.
            if (!IcsCreditFactors.IsTabulated(row.ExposureClass) && !IcsCreditFactors.IsExempt(row.ExposureClass)) throw new InvalidOperationException("Derivative/reference credit class must use a supported tabulated or explicitly evidenced exempt class.");
            // Sold protection passes the derivative's Defaulted flag for the reference entity;
            // other contracts pass the counterparty's InDefault flag. Maturity m feeds the band
            // choice.
            if (!IcsCreditFactors.TrySelect(row.ExposureClass, row.RatingCategory, m, governedCreditProtection ? d.Defaulted : d.IcsCredit.InDefault, out IcsCreditFactorSelection factor)) throw new InvalidOperationException("No ICS factor for the supplied credit class, RC and maturity.");
            // Example: a credit-equivalent amount of 50,300 at factor 0.02 gives a charge of
            // 1,006.
            row.Factor = factor.Factor; row.FactorReference = factor.Reference; row.MaturityBand = factor.MaturityBand; row.Charge = row.CreditEquivalentAmount.Value * factor.Factor; NonNegative(row.Charge.Value, "Credit charge"); row.Note += $" {factor.Reference}. Applied factor maturity is recorded separately in the audit.";
            // The default source text is written only when none was supplied, so an evidenced
            // source is never overwritten.
            if (string.IsNullOrWhiteSpace(row.Source)) row.Source = "Existing derivative contract terms; commercial counterparty/reference class and unrated factor default (no rating inferred).";
        }
        catch (Exception ex) { row.Charge = null; row.Status = IcsCalculationStatus.Partial; row.Note += " Credit calculation unavailable: " + ex.Message; Dnv($"DERIVATIVE_CREDIT_INPUT:{ex.Message}", BusinessNoticePresentation.Compact(ex.Message), IcsIssuePurpose.ActionRequired); }
        return row;

        // Dnv is a local function that captures row and d; each issue it adds is tagged to the
        // credit area and this derivative's Id.
        void Dnv(string code, string text, IcsIssuePurpose purpose = IcsIssuePurpose.ActionRequired) => row.BusinessIssues.Add(new IcsCoverageIssue { Area = "Credit risk", RecordId = d.Id, NativeScopes = ["Credit", "Market/Concentration"], Code = code, ShortMessage = text, Purpose = purpose });
    }
    /// <summary>
    /// Maturity bands are up to 1 year, over 1 up to 5, and over 5: for exchange rate, exactly 5
    /// years gives 0.05 and 5.5 gives 0.075. The switch matches category names exactly, and any
    /// other name throws.
    /// </summary>
    internal static double AddOn(string category, double t)
    {
        NonNegative(t, "CEM residual maturity"); int i = t <= 1 ? 0 : t <= 5 ? 1 : 2;
        double[] v = category switch
        {
            "Interest rate" => [0, .005, .015],
            "Exchange rate / gold" => [.01, .05, .075],
            "Equity" => [.06, .08, .10],
            "Precious metals (except gold)" => [.07, .07, .08],
            "Other commodities" => [.10, .12, .15],
            _ => throw new InvalidOperationException("Unknown CEM add-on category.")
        };
        return v[i];
    }
    /// <summary>
    /// A non-Auto category is matched ignoring case and returned in its canonical spelling so
    /// AddOn's exact switch accepts it; an unmatched name throws.
    /// </summary>
    private static string Category(DerivativeInput d, string supplied)
    {
        string[] categories = ["Interest rate", "Exchange rate / gold", "Equity", "Precious metals (except gold)", "Other commodities"];
        if (!supplied.Equals("Auto", StringComparison.OrdinalIgnoreCase)) return categories.FirstOrDefault(x => x.Equals(supplied, StringComparison.OrdinalIgnoreCase)) ?? throw new InvalidOperationException("Invalid ICS add-on category.");
        // For two-leg contracts, equal leg currencies give interest rate unless the type is FX
        // Forward; differing currencies give exchange rate / gold.
        if (!d.IsBroaderDerivative) return d.Leg1.Currency.Equals(d.Leg2.Currency, StringComparison.OrdinalIgnoreCase) && d.DerivativeType != "FX Forward" ? "Interest rate" : "Exchange rate / gold";
        if (d.DerivativeType == "FX Future" || d.BroaderTerms.UnderlyingRiskType == "FX") return "Exchange rate / gold";
        // The checks run in order, so FX is decided before interest rate, and anything not rate,
        // FX or equity falls to Other commodities. These comparisons are case-sensitive, unlike
        // the supplied-category match.
        if (DerivativeCatalog.IsFra(d.DerivativeType) || DerivativeCatalog.IsSwaption(d.DerivativeType)
            || d.DerivativeType is "Interest Rate Future" or "Bond Future"
            || d.BroaderTerms.UnderlyingRiskType is "Interest rate" or "Bond / loan") return "Interest rate";
        if (d.BroaderTerms.UnderlyingRiskType == "Equity / equity index") return "Equity";
        return "Other commodities";
    }
    private static double EffectiveNotional(RunModel run, DerivativeInput d)
    {
        // Example: legs of 1,000,000 at rate 1.0 and 900,000 at rate 1.2 give max(1,000,000,
        // 1,080,000) = 1,080,000.
        if (!d.IsBroaderDerivative) { NonNegative(d.Leg1.Notional, "Leg1 notional"); NonNegative(d.Leg2.Notional, "Leg2 notional"); return Math.Max(d.Leg1.Notional * Fx(run, d.Leg1.Currency), d.Leg2.Notional * Fx(run, d.Leg2.Currency)); }
        var t = d.BroaderTerms;
        if (DerivativeCatalog.IsFuture(d.DerivativeType) || DerivativeCatalog.IsOption(d.DerivativeType))
        {
            NonNegative(t.Quantity, "Quantity"); NonNegative(t.ContractMultiplier, "Multiplier"); NonNegative(t.UnderlyingSpot, "Underlying spot");
            // Price-quoted rate and bond contracts must supply EffectiveNotionalBase, because
            // Calculate reaches this helper only when no override is given.
            if (d.DerivativeType is "Interest Rate Future" or "Bond Future" || t.UnderlyingRiskType == "Bond / loan")
                throw new InvalidOperationException("Price-quoted interest/bond contracts require ICS_EffectiveNotionalBase; price-point multiplier and quoted price do not establish principal notional.");
            // Example: 10 contracts × multiplier 50 × spot 4,000 × rate 1.0 gives 2,000,000.
            return t.Quantity * t.ContractMultiplier * t.UnderlyingSpot * Fx(run, t.SettlementCurrency);
        }
        NonNegative(t.Notional, "Contract notional"); return t.Notional * Fx(run, t.SettlementCurrency);
    }
    /// <summary>
    /// Any rate into the reporting currency that is not finite and positive throws, so a bad rate
    /// surfaces in the note instead of scaling an amount to zero or NaN.
    /// </summary>
    private static double Fx(RunModel run, string c) { double r = FxConverter.Rate(run, c, run.ReportingCurrency); return double.IsFinite(r) && r > 0 ? r : throw new InvalidOperationException("Missing/invalid FX for " + c); }
    private static void Finite(double x, string label) { if (!double.IsFinite(x)) throw new InvalidOperationException(label + " must be finite."); }
    /// <summary>
    /// Finite runs first because NaN fails every comparison and would otherwise pass the negative
    /// check.
    /// </summary>
    private static void NonNegative(double x, string label) { Finite(x, label); if (x < 0) throw new InvalidOperationException(label + " must be non-negative."); }
}
