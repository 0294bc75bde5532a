/*
 * Projects a block of life policies year by year under optional multiplicative shocks, giving
 * annual retained outflows and their present values. Kind maps a liability's insurance terms to a
 * product kind, and Project takes that kind with a shock, a discount function and a
 * guaranteed-only flag. Each year the surviving policy count carries forward, deaths and then
 * lapses are taken from it, and the kind's switch branch prices benefits, premiums, expenses and
 * surrenders. Every stored figure except GrossOutflow is scaled by the retained share, and each
 * year's amounts are discounted with discount(year) into the two present values.
 */
namespace MimeNo.Engine.Switzerland;

using MimeNo.Engine.Canada;
using MimeNo.Models;

/// <summary>One-year multiplicative demographic shocks of the written-down SST life risk matrix (FINMA Annex 2, technical document section 2.3).</summary>
public sealed class SstLifeShock
{
    /// <summary>
    /// Each factor multiplies the matching base input in SstLifeModel.Project; the mortality,
    /// lapse, incidence and recovery products are clamped to [0, 1], while the expense product is
    /// not clamped.
    /// </summary>
    public double Mortality { get; init; } = 1d;
    public double Incidence { get; init; } = 1d;
    public double Recovery { get; init; } = 1d;
    public double Expense { get; init; } = 1d;
    public double Lapse { get; init; } = 1d;

    /// <summary>
    /// All factors are 1, so this instance reproduces the unshocked rates; the init-only properties
    /// cannot be changed after construction.
    /// </summary>
    public static readonly SstLifeShock None = new();
}

/// <summary>Annual net outflow (FINMA sign convention, negative inflow), the capital at risk, and the present value.</summary>
public sealed class SstLifeProjection(int years)
{
    /// <summary>
    /// Each array holds one slot per projection year at index year − 1; slots stay zero for any
    /// year the projection loop skips.
    /// </summary>
    public double[] NetOutflow { get; } = new double[years];
    public double[] GrossOutflow { get; } = new double[years];
    public double[] AnnuityPayments { get; } = new double[years];
    public double[] CapitalAtRisk { get; } = new double[years];
    public double[] DisabilityRiskPremium { get; } = new double[years];
    public double[] DisabilityClaims { get; } = new double[years];
    public double[] Expenses { get; } = new double[years];
    public double[] Surrenders { get; } = new double[years];
    /// <summary>
    /// Sum over the years of the retained net outflow times discount(year); premiums reduce it, so
    /// it can be negative.
    /// </summary>
    public double PresentValue { get; set; }
    /// <summary>Present value of the unreduced outflow, the amount FINMA's BEL1-BEL6 survival benefits and demographic-risk guarantees amortise over (technical document 2.3.1).</summary>
    public double GrossOutflowPresentValue { get; set; }
}

/// <summary>
/// The SST life model as a Swiss time profile: annual net outflows of the retained share, with the insured population
/// traced year by year and participating, unit-linked and indexed benefits read from the engine's regime paths at each
/// year's end. ContractBoundaryDate shortens the horizon for term protection and ends premium payments at the boundary.
/// </summary>
public static class SstLifeModel
{
    /// <summary>The LICAT product archetype, when the SST life branch models the block (same recogniser as LicatLiabilityModel).</summary>
    public static LicatModelKind Kind(LiabilityInput liability)
    {
        InsuranceLiabilityTermsInput terms = liability.InsuranceTerms;
        // The negated "> 0" test also sends a NaN policy count to None, and the mode comparison
        // trims and ignores case.
        if (terms is null
            || !string.Equals(terms.ProjectionMode?.Trim(), "Insurance component projection", StringComparison.OrdinalIgnoreCase)
            || !(terms.PolicyCount > 0d))
        {
            return LicatModelKind.None;
        }

        // The archetype is trimmed but matched case-sensitively; a null or unlisted archetype
        // yields None.
        return (terms.ProductArchetype ?? string.Empty).Trim() switch
        {
            "Immediate annuity" or "Deferred annuity" => LicatModelKind.Annuity,
            "Term protection" or "Whole-life / protection" => LicatModelKind.Protection,
            "Participating savings" => LicatModelKind.Participating,
            "Unit-linked business" => LicatModelKind.UniversalLife,
            "Health / disability" => LicatModelKind.Morbidity,
            _ => LicatModelKind.None
        };
    }

    /// <summary>
    /// Kinds outside the five switch cases, such as None, leave every figure zero but still return
    /// arrays of the projected length; discount is called with 1, 2, … up to the year count.
    /// </summary>
    public static SstLifeProjection Project(
        RunModel run,
        LiabilityInput l,
        LicatModelKind kind,
        SstLifeShock shock,
        Func<int, double> discount,
        bool guaranteedOnly)
    {
        ArgumentNullException.ThrowIfNull(run);
        ArgumentNullException.ThrowIfNull(l);

        // Missing terms fall back to a default terms object, so the projection runs on its default
        // values.
        InsuranceLiabilityTermsInput t = l.InsuranceTerms ?? new InsuranceLiabilityTermsInput();
        double ceded = LicatLiabilityModel.CededShare(t);
        // Years from valuation to the contract boundary, floored at 0: a boundary 730.5 days out
        // gives 2.0; NaN when no boundary date is set, which later removes all premium income.
        double boundary = t.ContractBoundaryDate.HasValue
            ? Math.Max(0d, (t.ContractBoundaryDate.Value.Date - run.ValuationDate.Date).TotalDays / 365.25)
            : double.NaN;
        // Unlike Kind, these comparisons ignore case but do not trim the archetype.
        bool protection = t.ProductArchetype.Equals("Term protection", StringComparison.OrdinalIgnoreCase);
        bool deferred = t.ProductArchetype.Equals("Deferred annuity", StringComparison.OrdinalIgnoreCase);
        // The horizon is clamped to 1–200 years and, for term protection with a positive boundary,
        // cut to the boundary.
        double horizon = Math.Max(1, Math.Min(200, t.ProjectionYears));
        if (protection && double.IsFinite(boundary) && boundary > 0d)
        {
            horizon = Math.Min(horizon, boundary);
        }

        // A horizon of 2.5 gives 3 years, the last one half a year long; the 1e-9 margin keeps a
        // horizon a hair above a whole number from adding an empty year.
        int years = (int)Math.Ceiling(horizon - 1e-9);
        SstLifeProjection projection = new(years);
        double policies = t.PolicyCount;
        // Disabled lives are tracked only for morbidity business; a NaN or negative starting count
        // becomes 0.
        double disabled = kind == LicatModelKind.Morbidity && double.IsFinite(t.InitiallyDisabled)
            ? Math.Max(0d, t.InitiallyDisabled)
            : 0d;
        double survival = 1d;
        // The combined improvement is clamped to [0, 0.99] so the cumulative survival factor stays
        // positive.
        double improvement = Math.Clamp(t.AnnualMortalityImprovement + t.LongevityImprovement, 0d, 0.99d);
        // Guaranteed-only runs drop the discretionary growth of participating benefits.
        double discretionary = guaranteedOnly ? 0d : Math.Max(0d, t.DiscretionaryBenefitRate);

        // The SST net of reinsurance (FINMA 2.3.2): only the retained cash flows enter, the premium too.
        double retention = 1d - ceded;
        // Accumulates the retained net outflow present value that becomes PresentValue; grossPv
        // accumulates the unreduced gross outflow.
        double cededPv = 0d;
        double grossPv = 0d;

        LiabilityProductModel.RegimePaths regimes = LiabilityProductModel.RegimePaths.Of(run, l);
        // A regime path is used only when the kind matches and the path supports that feature;
        // otherwise it stays null and the fallback benefit formulas apply.
        LiabilityProductModel.RegimePaths installed = kind == LicatModelKind.Participating && regimes is { Participating: true } ? regimes : null;
        LiabilityProductModel.RegimePaths unitLink = kind == LicatModelKind.UniversalLife && regimes is { UnitLinked: true } ? regimes : null;
        LiabilityProductModel.RegimePaths indexed = kind == LicatModelKind.Annuity && regimes is { Indexed: true } ? regimes : null;

        for (int year = 1; year <= years; year++)
        {
            double yearStart = year - 1d;
            // Each year spans [year − 1, min(horizon, year)], so only the final year can be
            // partial.
            double yearEnd = Math.Min(horizon, year);
            double years1 = yearEnd - yearStart;
            if (years1 <= 1e-12)
            {
                break;
            }

            int elapsed = year - 1;
            if (elapsed > 0)
            {
                // Improvement compounds from the second year: year 3 uses (1 − improvement)².
                survival *= 1d - improvement;
            }

            double age = t.InitialAverageAge + elapsed;
            // Mortality rises 6% per year of age above 60: base 0.01 at age 65 gives 0.01 × 1.06⁵
            // ≈ 0.0134 before improvement and shock.
            double mortalityRate = t.MortalityRate * survival * Math.Pow(1.06d, Math.Max(0d, age - 60d));
            // At the maximum age all remaining lives die in the year, whatever the shock.
            double mortality = LiabilityProductModel.AtMaximumAge(age)
                ? 1d
                : Math.Clamp(mortalityRate * shock.Mortality, 0d, 1d);
            double lapse = Math.Clamp(t.LapseRate * shock.Lapse, 0d, 1d);
            double exposure = policies;
            // Partial years use 1 − (1 − q)^t: q = 0.1 over half a year gives about 0.0513; lapses
            // then apply only to those who did not die.
            double deaths = exposure * (1d - Math.Pow(1d - mortality, years1));
            double lapses = (exposure - deaths) * (1d - Math.Pow(1d - lapse, years1));

            double benefit;
            // Indexed annuities read the pension from the index path; participating business reads
            // the guaranteed or account value at year end; unit-linked keeps the flat guarantee;
            // all others escalate from yearStart, so year 1 is unescalated.
            if (indexed is null)
            {
                double? dynamic = installed == null
                    ? null
                    : (guaranteedOnly ? installed.Guaranteed(yearEnd) : installed.Account(yearEnd));
                benefit = dynamic ?? (unitLink is not null
                    ? t.GuaranteedBenefitPerPolicy
                    : t.GuaranteedBenefitPerPolicy * Math.Pow(1d + l.AnnualEscalation, yearStart));
            }
            else
            {
                benefit = indexed.Pension(t.GuaranteedBenefitPerPolicy, yearStart, 0d); // 2.3.4.2.2 vested index rate ratio
            }
            // Premiums are paid only over the part of the year before the boundary: a boundary of
            // 1.5 gives 0.5 in year 2 and 0 from year 3 on.
            double premiumPayingYears = double.IsFinite(boundary) ? Math.Max(0d, Math.Min(yearEnd, boundary) - yearStart) : 0d;
            // Expense per policy grows with expense inflation from year 1, is prorated for a
            // partial year and scaled by the expense shock.
            double expense = t.ExpensePerPolicy * Math.Pow(1d + t.ExpenseInflationRate, yearStart) * years1 * shock.Expense;
            double netOutflow = 0d;
            double grossOutflow = 0d;
            double annuities = 0d;
            double capitalAtRisk = 0d;
            double disabilityPremium = 0d;
            double disabilityClaims = 0d;
            double expenses = 0d;
            double surrenders = 0d;

            switch (kind)
            {
                case LicatModelKind.Annuity:
                    policies = Math.Max(0d, exposure - deaths - lapses);
                    // For deferred annuities payments start at the deferral: with 3 deferral
                    // years, year 3 pays 3 − max(2, 3) = 0 and year 4 pays a full year.
                    double annuityYears = Math.Max(0d, yearEnd - Math.Max(yearStart, deferred ? t.DeferralYears : 0));
                    if (deferred && double.IsFinite(boundary))
                    {
                        // Deferred annuity premiums also stop at the deferral date, whichever of
                        // boundary and deferral comes first.
                        premiumPayingYears = Math.Max(0d, Math.Min(Math.Min(yearEnd, boundary), t.DeferralYears) - yearStart);
                    }

                    // Premiums and expenses use the mid-year average of the start and end counts,
                    // while annuities are paid on end-of-year survivors.
                    double averageAnnuitants = (policies + exposure) * 0.5;
                    annuities = policies * benefit * annuityYears;
                    surrenders = lapses * benefit * t.SurrenderValuePercent;
                    double annuityPremium = averageAnnuitants * t.PremiumPerPolicy * premiumPayingYears;
                    expenses = averageAnnuitants * expense;
                    netOutflow = annuities + surrenders + expenses - annuityPremium;
                    grossOutflow = annuities + surrenders + expenses;
                    break;

                case LicatModelKind.Protection:
                case LicatModelKind.Participating:
                    policies = Math.Max(0d, exposure - deaths - lapses);
                    double averageExposure = (policies + exposure) * 0.5;
                    // Without a participating path the benefit grows at the discretionary rate; a
                    // path's account value already carries the participation.
                    double payoutMultiple = kind == LicatModelKind.Participating && installed == null
                        ? benefit * Math.Pow(1d + discretionary, yearStart)
                        : benefit;
                    double claims = deaths * payoutMultiple;
                    surrenders = lapses * payoutMultiple * t.SurrenderValuePercent;
                    double grossPremium = averageExposure * t.PremiumPerPolicy * premiumPayingYears;
                    expenses = averageExposure * expense;
                    // In the final year the surviving participating policies are paid out their
                    // benefit in full.
                    double retainedSurplusStrain = kind == LicatModelKind.Participating && year == years
                        ? policies * payoutMultiple : 0d;
                    capitalAtRisk = exposure * payoutMultiple;
                    netOutflow = claims + surrenders + expenses + retainedSurplusStrain - grossPremium;
                    grossOutflow = claims + surrenders + expenses + retainedSurplusStrain;
                    break;

                case LicatModelKind.UniversalLife:
                    policies = Math.Max(0d, exposure - deaths - lapses);
                    // The fund value per policy comes from the unit-linked path at year end, or
                    // the fixed input without a path; charges use the year-start value when a path
                    // exists.
                    double unitPayoutMultiple = unitLink?.Account(yearEnd) ?? t.UnitLinkedFundValuePerPolicy;
                    double averageUnitExposure = (policies + exposure) * 0.5;
                    double unitCharges = averageUnitExposure * (unitLink?.Account(yearStart) ?? unitPayoutMultiple)
                        * t.UnitLinkedAnnualChargeRate * years1;
                    expenses = averageUnitExposure * expense;
                    // The net outflow counts only the death benefit above the fund, whereas the
                    // gross outflow adds the fund paid on death, surrenders and the survivors'
                    // funds in the final year.
                    double amountAtRisk = deaths * Math.Max(0d, benefit - unitPayoutMultiple);
                    capitalAtRisk = exposure * Math.Max(0d, benefit - unitPayoutMultiple);
                    surrenders = lapses * unitPayoutMultiple * Math.Clamp(t.SurrenderValuePercent, 0d, 1d);
                    netOutflow = expenses + amountAtRisk - unitCharges;
                    grossOutflow = expenses + amountAtRisk + deaths * unitPayoutMultiple
                        + surrenders + (year == years ? policies * unitPayoutMultiple : 0d);
                    break;

                case LicatModelKind.Morbidity:
                    double incidenceRate = Math.Clamp(t.MorbidityIncidenceRate * shock.Incidence, 0d, 1d);
                    double recoveryRate = Math.Clamp(t.MorbidityRecoveryRate * shock.Recovery, 0d, 1d);
                    double activeForDisability = Math.Max(0d, exposure - deaths - lapses);
                    // Only lives still active after deaths and lapses can become disabled, and the
                    // newly disabled leave the active count.
                    double newDisabilities = activeForDisability * (1d - Math.Pow(1d - incidenceRate, years1));
                    policies = Math.Max(0d, activeForDisability - newDisabilities);
                    double initialDisabled = disabled;
                    // Existing disabled lives decay by recovery and mortality, while new
                    // disabilities join at the end of the year without decrement.
                    disabled = disabled * Math.Pow(1d - recoveryRate, years1) * Math.Pow(1d - mortality, years1) + newDisabilities;
                    double averageActive = (policies + exposure) * 0.5;
                    double disability = t.DisabilityBenefitPerPolicy * Math.Pow(1d + l.AnnualEscalation, yearStart);
                    // Claims use the trapezoid average of start and end disabled counts over the
                    // year's length.
                    disabilityClaims = (initialDisabled + disabled) * 0.5 * disability * years1;
                    double morbidityPremium = averageActive * t.PremiumPerPolicy * premiumPayingYears;
                    expenses = (averageActive + (initialDisabled + disabled) * 0.5) * expense;
                    surrenders = lapses * benefit * t.SurrenderValuePercent;
                    disabilityPremium = morbidityPremium;
                    capitalAtRisk = exposure * benefit;
                    netOutflow = disabilityClaims + expenses + surrenders + deaths * benefit - morbidityPremium;
                    grossOutflow = disabilityClaims + expenses + surrenders + deaths * benefit;
                    break;
            }

            int k = year - 1;
            // Everything stored except GrossOutflow is scaled by the retained share.
            projection.NetOutflow[k] = netOutflow * retention;
            projection.GrossOutflow[k] = grossOutflow;
            projection.AnnuityPayments[k] = annuities * retention;
            projection.CapitalAtRisk[k] = capitalAtRisk * retention;
            projection.DisabilityRiskPremium[k] = disabilityPremium * retention;
            projection.DisabilityClaims[k] = disabilityClaims * retention;
            projection.Expenses[k] = expenses * retention;
            projection.Surrenders[k] = surrenders * retention;
            // The discount factor for the whole year index applies even when the final year is
            // partial.
            double factor = discount(year);
            cededPv += netOutflow * retention * factor;
            grossPv += grossOutflow * factor;
        }

        projection.PresentValue = cededPv;
        projection.GrossOutflowPresentValue = grossPv;
        return projection;
    }
}
