/*
 * Completes an SG RBC 2 run once the summary S holds the risk requirements, financial resources
 * and fund results. It derives the capital adequacy, Tier 1 and CET1 ratios, then tests the PCR
 * and MCR conditions and turns the failures into an intervention level, a shortfall list and a
 * compliance text. It next reconciles against filed figures, reports factor overrides, and builds
 * the component table. Finally it settles the run status and status text. The checks that a run is
 * Complete and has coverage warnings come after BuildComponents has run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MimeNo.Engine.Canada;
using MimeNo.Models;

namespace MimeNo.Engine.Singapore;

/// <summary>
/// The SG RBC 2 run: one Total Risk Requirement (regulation 4(2)) against which capital
/// adequacy is tested, with its results gathered in an <see cref="SgRbcCalculationPackage"/>.
/// </summary>
internal sealed partial class SgRbcCalculation
{
    /// <summary>
    /// Order matters here: the ratios are set before the Meets flags that read them, and those
    /// flags are set before the shortfall list and compliance text that read them.
    /// </summary>
    private void Finish()
    {
        double trr = S.TotalRiskRequirement;
        // The 1E-9 threshold guards the division, so a zero or negative TRR leaves
        // CapitalAdequacyRatio null. For example, FR 150 against a TRR of 100 gives a CAR of 1.5.
        if (trr > 1E-9)
            S.CapitalAdequacyRatio = S.FinancialResources / (trr);
        else
            Issue("Warning", "Ratio", string.Empty, "The TRR is zero: the capital adequacy ratio is not calculated.");

        // The CET1 and Tier 1 ratios divide by the TRR excluding the participating funds.
        double trrExcl = S.TrrExcludingParticipating;
        if (trrExcl > 1E-9)
        {
            // Both ratios stay null when the TRR excluding participating funds is not positive. A
            // null ratio passes its test further down.
            S.Tier1Ratio = S.Tier1 / (trrExcl);
            // Only an incorporated insurer gets a CET1 ratio. For any other insurer it stays null
            // and MeetsCet1Ratio is true.
            if (Incorporated) S.Cet1Ratio = S.Cet1 / (trrExcl);
        }
        // Surplus can be negative when FR falls short of the TRR.
        S.Surplus = S.FinancialResources - (trr);
        // The 1E-9 tolerance lets FR exactly equal to the minimum count as meeting it.
        S.MeetsMinimumFinancialResources = S.FinancialResources >= S.MinimumFinancialResources - 1E-9;

        // Regulation 4(5): FR >= TRR, with CET1 and Tier 1 at their minimum ratios, each fund's
        // solvency ratio at least 100%, and FR at least the statutory minimum. Equality to the
        // TRR counts as meeting the requirement.
        double cet1Min = SgRbcFactors.Cet1RatioMinimum(_book).Value;
        double tier1Min = SgRbcFactors.Tier1RatioMinimum(_book).Value;
        // A missing ratio passes. The 1E-12 slack keeps a ratio equal to its minimum from failing
        // through rounding.
        S.MeetsCet1Ratio = !Incorporated || (!S.Cet1Ratio.HasValue || S.Cet1Ratio.Value >= cet1Min - 1E-12);
        S.MeetsTier1Ratio = (!S.Tier1Ratio.HasValue || S.Tier1Ratio.Value >= tier1Min - 1E-12);
        // All over an empty set returns true, so a run with no fund in the company TRR passes this
        // test.
        S.FundsMeetPcr = _out.Funds.Where(x => x.InCompanyTrr).All(x => x.FundSolvencyRatio >= 1.0 - 1E-12);
        S.MeetsPcr = S.FinancialResources >= (trr) - 1E-9 && S.MeetsCet1Ratio && S.MeetsTier1Ratio
            && S.FundsMeetPcr && S.MeetsMinimumFinancialResources;

        // The regulation 4(8) test: FR must cover the MCR, and CET1 (for an insurer not
        // incorporated in Singapore, the surpluses of the funds in the TRR) must cover the
        // minimum capital share of the TRR excluding the participating funds.
        double mcrMin = SgRbcFactors.MinimumCapitalShare(_book).Value * (trrExcl);
        // The MCR cover is CET1 when incorporated, otherwise the sum of the in-TRR fund surpluses.
        // For example, a share of 0.5 and a TRR excluding participating funds of 200 give mcrMin
        // 100, which cover of 100 or more meets.
        double mcrCover = Incorporated ? S.Cet1
            : _out.Funds.Where(x => x.InCompanyTrr).Sum(x => x.Surplus);
        bool mcrCapital = mcrCover >= mcrMin - 1E-9;
        // Funds outside the company TRR are tested here at 100% solvency rather than in the PCR
        // test. An empty set of such funds passes.
        S.MeetsMcr = (S.FinancialResources >= S.MinimumCapitalRequirement - 1E-9)
            && mcrCapital
            && _out.Funds.Where(x => !x.InCompanyTrr).All(x => x.FundSolvencyRatio >= 1.0 - 1E-12)
            && S.MeetsMinimumFinancialResources;
        // MCR failure is checked first, so a run failing both tests reports the MCR level.
        S.InterventionLevel = !S.MeetsMcr
            ? "Below the minimum capital requirement (MCR): the Authority may direct the insurer to stop writing new business and to restore the requirement (regulation 4(8))"
            : !S.MeetsPcr
                ? "Below the prescribed capital requirement (PCR): the Authority may direct the insurer to restore the requirement and submit a plan (regulation 4(7))"
                : "At or above the prescribed capital requirement";
        // Each failed condition adds one entry, and an empty list means every Section 2 test
        // passed.
        var shortfalls = new List<string>();
        if (S.FinancialResources < (trr) - 1E-9)
            shortfalls.Add($"financial resources {S.FinancialResources:N0} below the TRR {trr:N0} (CAR {S.CapitalAdequacyRatioDisplay})");
        if (!S.MeetsMinimumFinancialResources)
            shortfalls.Add($"below the minimum {S.MinimumFinancialResources:N0} ($5 million)");
        if (!S.MeetsCet1Ratio)
            shortfalls.Add($"CET1 ratio {S.Cet1RatioDisplay} below {cet1Min:P0}");
        if (!S.MeetsTier1Ratio)
            shortfalls.Add($"Tier 1 ratio {S.Tier1RatioDisplay} below {tier1Min:P0}");
        foreach (SgRbcFundResult f in _out.Funds.Where(x => x.InCompanyTrr && x.FundSolvencyRatio < 1.0 - 1E-12))
            shortfalls.Add(f.Fund + " fund solvency ratio " + f.FundSolvencyRatioDisplay + " below 100%");
        if (!mcrCapital)
            shortfalls.Add($"the MCR excluding the participating funds ({mcrMin:N0}) not covered by {(Incorporated ? "CET1" : "the fund surpluses")} ({mcrCover:N0})");
        // The negative-surplus test covers every fund, including those outside the company TRR.
        foreach (SgRbcFundResult f in _out.Funds.Where(x => x.Surplus < -1E-9))
            shortfalls.Add(f.Fund + " surplus " + f.Surplus.ToString("N0") + " below zero (2.2.4)");
        // Without a CAR the result is "Not available" even if shortfalls were found.
        S.ComplianceAssessment = S.CapitalAdequacyRatio.HasValue
            ? (shortfalls.Count == 0
                ? $"Meets the requirements of Section 2 (CAR {S.CapitalAdequacyRatio.Value:P1}, the fund solvency ratios at least 100%, CET1 and Tier 1 ratios at least {cet1Min:P0} and {tier1Min:P0}, financial resources at least $5 million)"
                : "Does not meet the requirements of Section 2: " + string.Join("; ", shortfalls))
            : "Not available";
        // Raised only when the PCR test fails. The message reuses the intervention text so that
        // both read alike.
        if (!S.MeetsPcr)
            Issue("Information", "Capital adequacy", string.Empty, S.InterventionLevel + ". The insurer must notify the Authority immediately (regulation 4(4)).");

        // File reconciliation: compares the calculated figures with those of the supervisory report.
        S.ExpectedTrr = _inputs.Item("ExpectedTrr");
        S.ExpectedFinancialResources = _inputs.Item("ExpectedFinancialResources");
        S.ExpectedCar = _inputs.Item("ExpectedCar");
        var rec = new List<string>();
        if (S.ExpectedTrr.HasValue)
        {
            double d = S.ExpectedTrr.Value;
            // The tolerance is the larger of 1 and one millionth of the filed value. A filed
            // 5,000,000,000 allows a difference of 5,000, while a filed 100,000 allows only 1.
            rec.Add(Math.Abs(trr - d) <= Math.Max(1.0, 1E-6 * Math.Abs(d)) ? "TRR agrees" : $"TRR differs by {(trr - d):N0}");
        }
        if (S.ExpectedFinancialResources.HasValue)
        {
            double d = S.ExpectedFinancialResources.Value;
            rec.Add(Math.Abs(S.FinancialResources - d) <= Math.Max(1.0, 1E-6 * Math.Abs(d)) ? "Financial resources agree" : $"Financial resources differ by {(S.FinancialResources - d):N0}");
        }
        if (S.ExpectedCar.HasValue && S.CapitalAdequacyRatio.HasValue)
        {
            double d = S.ExpectedCar.Value;
            // The CAR uses a fixed absolute tolerance of 0.001, a tenth of a percentage point. It
            // is compared only when both the filed and the calculated CAR exist.
            rec.Add(Math.Abs(S.CapitalAdequacyRatio.Value - d) <= 0.001 ? "CAR agrees" : $"CAR differs by {(S.CapitalAdequacyRatio.Value - d):P2}");
        }
        S.ReconciliationStatus = rec.Count == 0 ? "No filed figures supplied" : string.Join("; ", rec);

        // An interest-rate override is not used when AdverseUp / AdverseDown curves are supplied
        // or built for a currency; the note says so instead of only reporting an unused key.
        foreach (string unused in _book.UnusedOverrides)
        {
            // The case-insensitive prefix match picks out interest-rate keys. These get the curve
            // explanation only when at least one currency had stressed curves.
            if (unused.StartsWith("Market.InterestRate.", StringComparison.OrdinalIgnoreCase) && _stressedCurveCurrencies.Count > 0)
                Issue("Information", "Factor overrides", unused, $"Factor override '{unused}' is not used: the supplied or built AdverseUp / AdverseDown curves of {string.Join(", ", _stressedCurveCurrencies)} replace the Table 4E adjustments. Check the key if that does not apply.");
            else
                Issue("Information", "Factor overrides", unused, $"Factor override '{unused}' is not used by this run (check the key).");
        }
        // Overrides that were applied without a stated reason are reported using the shared Canada
        // factor book message.
        foreach (string key in _book.UsedWithoutReason)
            Issue("Information", "Factor overrides", key, CanadaFactorBook.NoReasonMessage(key));

        BuildComponents();
        // Only a Complete run is downgraded, and only by a coverage issue of severity "Warning".
        // Any other status stays as it is.
        if (S.Status == CanadaCalculationStatus.Complete && _out.CoverageIssues.Any(i => i.Severity == "Warning"))
            S.Status = CanadaCalculationStatus.Partial;
        // Any type other than "General" or "Composite", including an unexpected value, is labelled
        // a life insurer.
        string entityType = _type switch { "General" => "general insurer", "Composite" => "composite insurer", _ => "life insurer" };
        // For a status other than Complete or Partial, the text already on S is kept.
        S.StatusText = S.Status == CanadaCalculationStatus.Complete
            ? $"SG RBC 2 calculated ({entityType}): TRR {trr:N0}, CAR {S.CapitalAdequacyRatioDisplay}."
            : S.Status == CanadaCalculationStatus.Partial
                ? $"SG RBC 2 calculated ({entityType}) with coverage notes (see Checks): TRR {trr:N0}, CAR {S.CapitalAdequacyRatioDisplay}."
                : S.StatusText;
    }

    /// <summary>
    /// Appends the report rows in display order, grouped by the section label in the second
    /// argument. Diversification and PAD rows are entered as negative amounts so that they read as
    /// reductions.
    /// </summary>
    private void BuildComponents()
    {
        // C1 life, each block carrying the risk factor.
        Add("Mortality", "C1 — life insurance risk", "Mortality", S.Mortality, "+20% to the mortality rates (Table 4A)");
        Add("Longevity", "C1 — life insurance risk", "Longevity", S.Longevity, "−25% to the mortality rates (Table 4A)");
        Add("Disability", "C1 — life insurance risk", "Disability", S.Disability, "+20% to the disability rates (Table 4A)");
        Add("DreadDisease", "C1 — life insurance risk", "Dread disease", S.DreadDisease, "+40% (premium rates guaranteed) or +30% (Table 4A)");
        Add("OtherInsuredEvents", "C1 — life insurance risk", "Other insured events (A&H)", S.OtherInsuredEvents, "+40% (premium rates guaranteed) or +30% (Table 4A)");
        Add("LifeCatastrophe", "C1 — life insurance risk", "Catastrophe", S.LifeCatastrophe, "+1 per 1000 deaths over the next year, net of reinsurance (4.2.24)");
        Add("Expense", "C1 — life insurance risk", "Expense", S.Expense, "+20% in the first year and +10% thereafter (Table 4A)");
        Add("Lapse", "C1 — life insurance risk", "Lapse", S.Lapse, "The highest of ±50% lapse rates and the mass lapse of 30% / 50% (4.2.21)");
        Add("Conversion", "C1 — life insurance risk", "Conversion of options", S.ConversionOfOptions, "Entered as SGRBC_ConversionOptionRisk (±50% on the conversion rates)");
        // The amount is the negative of the undiversified minus the diversified figure. For
        // example, 100 undiversified and 80 diversified give a row of −20.
        Add("LifeDiversification", "C1 — life insurance risk", "Diversification", -(S.LifeRiskUndiversified - S.LifeRiskDiversified), "Table 4B, within each fund and each MA portfolio (4.2.27–4.2.28)");
        Add("LifePad", "C1 — life insurance risk", "Less: provision for adverse deviation", -S.LifePadOffset, "The PAD of the policies, floored at zero for each portfolio (4.2.7)");
        Add("PolicyLiability", "C1 — life insurance risk", "Policy liability risk requirement", S.PolicyLiabilityRisk, S.LifeRiskSource);

        // C1 general.
        Add("PremiumLiability", "C1 — general insurance risk", "Premium liability risk", S.PremiumLiabilityRisk, "max(factor × URR − premium liability, 0) by volatility category (4.2.31)");
        Add("ClaimLiability", "C1 — general insurance risk", "Claim liability risk", S.ClaimLiabilityRisk, "max(factor × CL − CL, 0) by volatility category (4.2.33)");
        Add("General", "C1 — general insurance risk", "General insurance risk requirement", S.GeneralInsuranceRisk, S.GeneralRiskSource);
        Add("C1", "C1 — general insurance risk", "C1 requirement", S.C1, "Life and general business diversified, A&H added (4.2.36)");

        // C2.
        Add("Equity", "C2 — asset risk", "Equity investment", S.EquityRisk, S.CcaSource);
        Add("InterestRate", "C2 — asset risk", "Interest rate mismatch", S.InterestRateRisk,
            $"Dominant scenario of the insurer: {S.DominantScenario} (up {S.InterestRateUp:N0}, down {S.InterestRateDown:N0}); separate for the participating funds and MA portfolios (4.3.1.5)");
        Add("CreditSpread", "C2 — asset risk", "Credit spread", S.CreditSpreadRisk,
            S.MatchingAdjustmentReduction > 0 ? $"{S.CreditSpreadMethod}; less {S.MatchingAdjustmentReduction:N0} for the modified MA (4.3.3.4)" : S.CreditSpreadMethod);
        Add("Property", "C2 — asset risk", "Property investment", S.PropertyRisk, "");
        Add("Currency", "C2 — asset risk", "Foreign currency mismatch", S.CurrencyRisk, $"{_out.CurrencyPositions.Count} position(s) against {_home}");
        // The sign works as for life diversification: a market risk of 90 against 120
        // undiversified shows −30.
        Add("MarketDiversification", "C2 — asset risk", "Diversification", -(S.MarketRiskUndiversified - S.MarketRisk), "Tables 4C-I / 4C-II by the scenario of each portfolio");
        Add("Market", "C2 — asset risk", "Market-related requirements", S.MarketRisk, S.InterestRateCurves);
        Add("Counterparty", "C2 — asset risk", "Counterparty default", S.CounterpartyRisk, "Exposures × the Table 4H charges (4.3.6)");
        Add("Miscellaneous", "C2 — asset risk", "Miscellaneous", S.MiscellaneousRisk, "8% of the assets no other module charges; 100% of non-standard instruments (4.3.7, 4.3.1.12)");
        Add("C2", "C2 — asset risk", "C2 requirement", S.C2, "misc + √(market² + default² + 2 × 0.5 × market × default), each portfolio (4.3.1.1)");

        // TRR and operational risk.
        Add("TrrC1", "Total risk requirement", "C1", S.C1, "");
        Add("TrrC2", "Total risk requirement", "C2", S.C2, "");
        // Written as diversified minus undiversified, so it is negative when diversification
        // lowers the sum. For example, 50 against 70 gives −20.
        Add("TrrDiversification", "Total risk requirement", "Diversification between C1 and C2", S.C1C2Diversified - S.C1C2Undiversified, "√(C1² + C2²) for each non-diversifiable portfolio (4.1.2)");
        // The note depends on whether the 10% cap applied in at least one fund.
        Add("TrrOperational", "Total risk requirement", "Operational risk", S.OperationalRisk, S.OperationalRiskCapped ? "Capped at 10% of the diversified C1 and C2 in at least one fund (4.4.2)" : "4.4.3 formula by insurance fund");
        // The note counts only the funds included in the company TRR, which are the same funds the
        // PCR fund test checks.
        Add("Trr", "Total risk requirement", "Total risk requirement (PCR)", S.TotalRiskRequirement, $"Sum of {_out.Funds.Count(x => x.InCompanyTrr)} fund(s) (4.1.5)");
        Add("Mcr", "Total risk requirement", "Minimum capital requirement (50% of the PCR)", S.MinimumCapitalRequirement, "");
        Add("MinimumFr", "Total risk requirement", "Minimum financial resources ($5 million)", S.MinimumFinancialResources, "");
    }
}
