/*
 * Computes the ICS counterparty credit charge for one securities financing transaction and writes
 * every result into the supplied row. The charge is the exposure less haircut-adjusted eligible
 * collateral, floored at zero, times a factor that IcsCreditFactors picks from class, rating
 * category, maturity and default flag. Invalid inputs throw InvalidOperationException, which is
 * caught so the row is left unavailable with a zero charge. Softer problems are gathered as gaps
 * that keep the charge but mark the status Partial.
 */
using MimeNo.Models;

namespace MimeNo.Engine.Ics;

internal static class IcsSftCreditCalculator
{
    internal const string MitigationReference = "L2-279 (SFT exposure) and L2-301 to L2-319 (credit risk mitigation) as cited in the ICS credit calculation";

    internal static void Calculate(RunModel run, SecuritiesFinancingTransactionInput input, IcsSftChargeResult row)
    {
        ArgumentNullException.ThrowIfNull(run); ArgumentNullException.ThrowIfNull(input); ArgumentNullException.ThrowIfNull(row);
        var credit = input.IcsCredit;
        // Defaults are written first so an early failure leaves the row unavailable and Partial; a
        // blank class defaults to Corporate.
        row.CreditAvailable = false; row.CreditCharge = 0d; row.CreditCalculationStatus = IcsCalculationStatus.Partial;
        row.CreditExposureClass = string.IsNullOrWhiteSpace(credit.ExposureClass) ? "Corporate" : credit.ExposureClass.Trim();
        row.CreditRatingCategory = credit.RatingCategory;
        var gaps = new List<string>(); var notes = new List<string>();
        try
        {
            var exposure = credit.ExposureAmountBase ?? throw new InvalidOperationException("Supply the gross credit exposure of the transaction in the reporting currency (ICS credit exposure column).");
            if (!double.IsFinite(exposure) || exposure < 0d) throw new InvalidOperationException("The gross credit exposure must be a finite, non-negative amount.");
            if (credit.RatingCategory is { } category && (category < 1 || category > 7)) throw new InvalidOperationException("The counterparty ICS rating category must be 1 to 7, or blank for unrated.");
            // Without a supplied value, maturity is the days from the valuation date to the
            // effective maturity date divided by 365.25, floored at one day. For example, 91 days
            // gives about 0.249 years, and a date on or before the valuation date gives 1/365.25.
            var maturity = credit.EffectiveMaturityYears
                ?? Math.Max(1d / 365.25, (SecuritiesFinancingTransactionEngine.EffectiveMaturityDate(run, input) - run.ValuationDate.Date).TotalDays / 365.25);
            if (!double.IsFinite(maturity) || maturity < 0d) throw new InvalidOperationException("The effective maturity must be a finite, non-negative number of years.");
            notes.Add(credit.EffectiveMaturityYears.HasValue ? "Supplied effective maturity." : "Effective maturity: remaining contractual term of the transaction (notice period for an open-term transaction).");
            row.CreditEffectiveMaturityYears = maturity; row.CreditGrossExposure = exposure;

            var recognised = 0d;
            // A zero or absent collateral value skips recognition. Eligible collateral of 1,000
            // with a 0.2 haircut recognises 800. An invalid value or a missing or out-of-range
            // haircut adds a gap and recognises nothing, while ineligible collateral only adds a
            // note.
            if (credit.CollateralValueBase is { } collateral && collateral != 0d)
            {
                row.CreditCollateralValue = collateral; row.CreditCollateralHaircut = credit.CollateralHaircut;
                if (!double.IsFinite(collateral) || collateral < 0d) gaps.Add("The collateral value must be a finite, non-negative amount; no collateral is recognised.");
                else if (!credit.CollateralEligible) notes.Add("Collateral eligibility is not confirmed, so the exposure is charged gross.");
                else if (credit.CollateralHaircut is { } haircut && double.IsFinite(haircut) && haircut >= 0d && haircut <= 1d)
                {
                    recognised = collateral * (1d - haircut);
                    notes.Add("Collateral recognised at its value after the supplied haircut.");
                }
                else gaps.Add("Supply the collateral haircut (0% to 100%); no collateral is recognised without it.");
            }
            row.CreditRecognisedCollateral = recognised;
            // Over-collateralisation cannot give a negative exposure: 1,000 of exposure less 1,200
            // recognised nets to 0.
            var net = Math.Max(0d, exposure - recognised);
            row.CreditNetExposure = net;

            if (!IcsCreditFactors.IsTabulated(row.CreditExposureClass) && !IcsCreditFactors.IsExempt(row.CreditExposureClass))
                throw new InvalidOperationException("The counterparty class must be a tabulated ICS credit class (public sector, corporate, reinsurance, infrastructure, securitisation) or an evidenced exempt class.");
            if (!IcsCreditFactors.TrySelect(row.CreditExposureClass, credit.RatingCategory, maturity, credit.InDefault, out var factor))
                throw new InvalidOperationException("No ICS credit factor exists for the supplied class, rating category and maturity.");
            row.CreditFactor = factor.Factor; row.CreditFactorReference = factor.Reference; row.CreditMaturityBand = factor.MaturityBand;
            row.CreditCharge = net * factor.Factor; row.CreditAvailable = true;

            // This check runs after the charge is set, so a missing source or an as-of date other
            // than the valuation date lowers the status to Partial but keeps the charge.
            if (string.IsNullOrWhiteSpace(credit.Source) || credit.AsOfDate?.Date != run.ValuationDate.Date)
                gaps.Add("The ICS credit inputs need a source and an as-of date equal to the valuation date.");
            row.CreditCalculationStatus = gaps.Count == 0 ? IcsCalculationStatus.Complete : IcsCalculationStatus.Partial;
            // Gaps come before the informational notes, followed by the formula and references.
            row.CreditNote = string.Join(" ", gaps.Concat(notes).Append($"Credit charge = max(0, exposure − recognised collateral) × factor; {factor.Reference}; {MitigationReference}."));
        }
        catch (InvalidOperationException ex)
        {
            // Fields filled before the failure, such as gross exposure and maturity, stay on the
            // row; only availability, charge, status and note are reset.
            row.CreditAvailable = false; row.CreditCharge = 0d;
            row.CreditCalculationStatus = IcsCalculationStatus.Partial;
            row.CreditNote = "ICS credit not calculated: " + ex.Message;
        }
    }
}
