/*
 * Builds the breakdown rows of the Hong Kong risk-based capital result and the per-liability
 * charge rows that feed it. BuildComponents reads figures already held in S, plus the market risk,
 * currency position and line rows in _out, and passes each one to AddComponent. It works from the
 * sub-risks up to each module total, then to the prescribed, minimum and floor amounts.
 * PrepareLiabilities joins each run liability to its carried best-estimate result, liability line
 * and profile by id. It adds a charge row for each, works out a reinsurance default charge where
 * no recoverable asset is held, and then appends the other liabilities as rows that carry no
 * insurance risk.
 */
using System;
using System.Globalization;
using System.Linq;
using MimeNo.Engine.Canada;
using MimeNo.Models;
using static MimeNo.Engine.Canada.CanadaCommon;

namespace MimeNo.Engine.HongKong;

internal sealed partial class HkRbcCalculation
{
    /// <summary>
    /// Each AddComponent call passes an id, a module heading, a label, an amount and a note.
    /// Negative amounts, such as diversification and reductions, are passed with their sign so that
    /// the rows under a heading add down to its total.
    /// </summary>
    private void BuildComponents()
    {
        // Sums only the rows of the named risk that are flagged UsedInAggregation. For example,
        // interest rate rows with losses 100 and 80, where only the second is flagged, give 80; a
        // risk with no flagged rows gives 0.
        double Used(string risk) => _out.MarketRisks.Where(x => x.Risk == risk && x.UsedInAggregation).Sum(x => x.Loss);
        AddComponent("InterestRate", "Market risk", "Interest rate", Used("Interest rate"), $"Direction used: {S.InterestRateDirection} (up {S.InterestRateUp:N0}, down {S.InterestRateDown:N0})");
        AddComponent("CreditSpread", "Market risk", "Credit spread", Used("Credit spread"), S.CreditSpreadMethod);
        // Under the amended basis, two equity sub-rows come before the combined equity row;
        // otherwise only the combined row appears and its note is empty.
        if (Amended)
        {
            AddComponent("EquityInfrastructure", "Market risk", "Equity — eligible infrastructure",
                S.EquityInfrastructureRisk, "Table 5A reduction factors");
            AddComponent("EquityOther", "Market risk", "Equity — other", S.EquityOtherRisk, "");
        }
        AddComponent("Equity", "Market risk", "Equity", S.EquityRisk, Amended ? "Infrastructure and other equity combined at 75% (Table 3C)" : string.Empty);
        AddComponent("Property", "Market risk", "Property", Used("Property"), "");
        AddComponent("Currency", "Market risk", "Currency", Used("Currency"), $"{_out.CurrencyPositions.Count} position(s) against {_home}");
        // Adds the five market sub-risk totals without any correlation. The diversification row is
        // the negative of the gap to the aggregated figure: sub-risks of 1,000 against 700 before
        // the transitional reduction give a row of -300.
        double undiv = S.InterestRateRisk + S.CreditSpreadRisk + S.EquityRisk + S.PropertyRisk + S.CurrencyRisk;
        AddComponent("MarketDiversification", "Market risk", "Diversification", -(undiv - S.MarketRiskBeforeTransitional), S.MarketMatrix);
        AddComponent("MarketBeforeTransitional", "Market risk", "Market risk before the transitional reduction", S.MarketRiskBeforeTransitional, "");
        // The reduction is shown negative, and the pro-rata wording is added to the source note
        // only when a reduction actually applies.
        AddComponent("Transitional", "Market risk", "Less: transitional reduction (r.88)", -S.TransitionalReduction,
            S.TransitionalReduction > 0 ? S.TransitionalSource + "; pro rata to the parts' market risk" : S.TransitionalSource);
        AddComponent("Market", "Market risk", "Market risk capital amount", S.MarketRisk, S.InterestRateCurves);
        AddComponent("Mortality", "Life insurance risk", "Mortality", S.Mortality, "Mortality rates +12.5% (r.54)");
        AddComponent("Longevity", "Life insurance risk", "Longevity", S.Longevity, "Mortality rates −17.5% (r.55)");
        AddComponent("LifeCatastrophe", "Life insurance risk", "Life catastrophe", S.LifeCatastrophe, "+1.5 per thousand in the first 12 months, net over the blocks (r.56)");
        AddComponent("Morbidity", "Life insurance risk", "Morbidity", S.Morbidity,
            S.MorbidityCategory4Stress.Length > 0
                ? $"Table 7 by benefit category and term; category 4: {S.MorbidityCategory4Stress.ToLowerInvariant()}, the larger for the insurer as a whole (inception {S.MorbidityCategory4Inception:N0}, recovery {S.MorbidityCategory4Recovery:N0}; r.57(4))"
                : "Table 7 by benefit category and term (r.57)");
        AddComponent("Lapse", "Life insurance risk", "Lapse", S.Lapse,
            S.LapseComponent.Length > 0
                ? $"{S.LapseComponent} bites for the insurer as a whole: level and trend ±40% {S.LapseLevelTrend:N0}, mass lapse 30% / 50% {S.LapseMass:N0} (r.59)"
                : "No modelled block (r.59)");
        AddComponent("Expense", "Life insurance risk", "Expense", S.Expense, "Table 8 by expense region: expenses +6% / +8% and the inflation addition, net over the blocks (r.58)");
        // Same pattern as the market diversification row: undiversified less diversified, negated.
        // The note depends on whether LifeRiskSource begins with "HKRBC tab", compared ordinally
        // and so case-sensitively.
        AddComponent("LifeDiversification", "Life insurance risk", "Diversification", -(S.LifeRiskUndiversified - S.LifeRisk),
            S.LifeRiskSource.StartsWith("HKRBC tab", StringComparison.Ordinal) ? "The supplied LifeInsuranceRiskCapital less the modelled stresses above" : "Sch. 7 Table 4; the FDB absorption where it lowers the amount");
        AddComponent("Life", "Life insurance risk", "Life insurance risk capital amount", S.LifeRisk, S.LifeRiskSource);
        // The count leaves out mortgage lines and any line with no premium volume; the reserve
        // count below works the same way on reserve volume.
        AddComponent("PremiumRisk", "General insurance risk", "Premium risk", S.PremiumRisk, $"{_out.Lines.Count(x => x.PremiumVolume > 0 && !HkRbcItemCatalog.IsMortgageLine(x.Line))} line(s)");
        AddComponent("ReserveRisk", "General insurance risk", "Reserve risk", S.ReserveRisk, $"{_out.Lines.Count(x => x.ReserveVolume > 0 && !HkRbcItemCatalog.IsMortgageLine(x.Line))} line(s)");
        AddComponent("PremiumReserve", "General insurance risk", "Reserve and premium risk", S.PremiumReserveRisk, "Within each line Sch. 7 Table 7, between the lines Table 8 (r.63)");
        AddComponent("NaturalCatastrophe", "General insurance risk", "Natural catastrophe", S.NaturalCatastrophe, S.NaturalCatastropheSource);
        AddComponent("ManMadeNonSystemic", "General insurance risk", "Man-made non-systemic catastrophe", S.ManMadeNonSystemic, "");
        AddComponent("ManMadeSystemic", "General insurance risk", "Man-made systemic catastrophe", S.ManMadeSystemic, "");
        AddComponent("Catastrophe", "General insurance risk", "Catastrophe risk", S.CatastropheRisk, "Independent sub-risks (Sch. 7 Table 9)");
        // The catastrophe correlation in the note is 12.5% under the amended basis and 25%
        // otherwise, matching the note on the diversification among modules further down.
        AddComponent("GeneralOtherThanMortgage", "General insurance risk", "General insurance risk other than mortgage insurance", S.GeneralOtherThanMortgage, "Reserve and premium with catastrophe at " + (Amended ? "12.5%" : "25%") + " (Sch. 7 Table 6, r.62)");
        AddComponent("Mortgage", "General insurance risk", "Mortgage insurance risk", S.MortgageInsuranceRisk, S.MortgageInsuranceSource);
        AddComponent("General", "General insurance risk", "General insurance risk capital amount", S.GeneralInsuranceRisk, S.MortgageInsuranceRisk > 0 ? "Other than mortgage and mortgage at 25% (Sch. 7 Table 5, r.61)" : string.Empty);
        AddComponent("Counterparty", "Counterparty default and other risk", "Counterparty default risk", S.CounterpartyDefaultRisk, "Sum of the exposures × the Table 19 factors (r.81)");
        if (Amended)
            AddComponent("OtherRisk", "Counterparty default and other risk", "Other risk (crypto assets, r.85A)", S.OtherRisk, "In the counterparty default and other risk module (model assumption)");
        AddComponent("PcaMarket", "Prescribed capital amount", "Market risk", S.MarketRisk, "");
        AddComponent("PcaLife", "Prescribed capital amount", "Life insurance risk", S.LifeRisk, "");
        AddComponent("PcaGeneral", "Prescribed capital amount", "General insurance risk", S.GeneralInsuranceRisk, "");
        // This PCA row combines counterparty default and other risk, so OtherRisk is counted here
        // even though its own row is shown only under the amended basis.
        AddComponent("PcaCounterparty", "Prescribed capital amount", "Counterparty default and other risk", S.CounterpartyDefaultRisk + S.OtherRisk, "");
        AddComponent("PcaDiversification", "Prescribed capital amount", "Diversification among risk modules", S.Diversification,
            Amended ? "Sch. 7 Table 2 (2026: market–general 12.5%)" : "Sch. 7 Table 2 (market–general 25%)");
        AddComponent("PcaOperational", "Prescribed capital amount", "Operational risk", S.OperationalRisk, S.OperationalRiskCapped ? "Capped at 30% of the PCA before operational risk in at least one part (r.86(1)(b))" : "Added to the aggregate (r.37(1)(c))");
        // When LacCap has a value, the note shows both the loss absorbing capacity and the cap;
        // otherwise it falls back to the source text.
        AddComponent("PcaLacCap", "Prescribed capital amount", "Adjustment for loss absorbing capacity cap", S.LacCapAdjustment, S.LacCap is { } cap ? $"LAC {S.LossAbsorbingCapacity:N0}, cap {cap:N0}" : S.LacCapSource);
        AddComponent("PcaBeforeTax", "Prescribed capital amount", "PCA before the adjustment for tax effect", S.PcaBeforeTax, S.PartCount > 1 ? $"Sum of {S.PartCount} parts (no diversification between them)" : string.Empty);
        // The tax adjustment is subtracted, so it is negated. The rate is formatted as a
        // percentage with one decimal, so 0.165 shows as 16.5 percent.
        AddComponent("PcaTax", "Prescribed capital amount", "Less: adjustment for tax effect", -S.TaxAdjustment, S.EffectiveTaxRate is { } t ? $"Effective tax rate {t:P1}" : "No EffectiveTaxRate");
        AddComponent("PcaOther", "Prescribed capital amount", "Other items specified by the IA", S.OtherPcaAdjustment, "");
        AddComponent("Pca", "Prescribed capital amount", "Prescribed capital amount", S.PrescribedCapitalAmount, "");
        AddComponent("Mca", "Prescribed capital amount", "Minimum capital amount (50% of the PCA)", S.MinimumCapitalAmount, S.TransitionalReduction > 0 ? "On the PCA before the transitional reduction (r.88(3)(a))" : string.Empty);
        AddComponent("MinimumCapital", "Prescribed capital amount", "Minimum capital base (HK$20 million)", S.MinimumCapitalFloor, "");
    }

    /// <summary>
    /// Must run after the carried liability results, liability lines and profiles are available,
    /// and after the assets in _out are filled, since the reinsurance check reads them.
    /// </summary>
    private void PrepareLiabilities()
    {
        var carried = ById(_shared.Liabilities, x => x.Id);
        // When any reinsurance recoverable asset is already recorded, no reinsurance asset or
        // default charge is derived per liability below.
        bool reinsurerRecorded = _out.Assets.Any(x => x.Category == "Reinsurance recoverable");
        // Only a number from 1 to 7 inclusive is accepted, rounded with Math.Round's default
        // banker's rounding: 3.4 gives "3" and 6.5 gives "6". A missing or out-of-range value
        // gives "Unrated", and the one band applies to every liability.
        string reinsurerBand = _inputs.Item("ReinsurerBand") is double band && band is >= 1 and <= 7
            ? ((int)Math.Round(band)).ToString(CultureInfo.InvariantCulture) : "Unrated";
        foreach (var input in _run.Liabilities)
        {
            // A liability with no line leaves line null, so every later read of line uses
            // null-conditional access and falls back to a default.
            _liabilityLines.TryGetValue(input.Id, out var line);
            var profile = _profiles[input.Id];
            double fx = Fx(_run, input.Currency);
            // Without a carried result, the best estimate is 0 and result stays null, which also
            // makes the duration null.
            double bel = carried.TryGetValue(input.Id, out var result) ? result.BaseBel : 0;
            // Duration is kept only when it is finite and positive; zero, negative, NaN or
            // infinity give null.
            double? duration = result is { } && double.IsFinite(result.PvWeightedDuration) && result.PvWeightedDuration > 0
                ? result.PvWeightedDuration : null;
            // Liabilities without insurance terms have no ceded share, so their net estimate
            // equals the gross.
            double ceded = input.InsuranceTerms is { } hkTerms ? LicatLiabilityModel.CededShare(hkTerms) : 0d;
            // The net estimate is the best estimate times one minus the ceded share: 1,000 with
            // 0.3 ceded gives 700. FdbAbsorption is set to 0 when it is missing or non-finite and
            // then clamped to the range 0 to 1, so 1.4 becomes 1.
            var charge = new HkRbcLiabilityChargeResult
            {
                LiabilityId = input.Id, Name = input.Name, LiabilityClass = input.LiabilityClass, Currency = input.Currency,
                Part = PartName(line?.Fund), Business = profile.Business, Class = profile.Class, Line = profile.Line,
                Component = profile.Component, ClassSource = profile.Source, BestEstimate = bel, CededShare = ceded,
                CurrentEstimate = bel, NetCurrentEstimate = bel * (1d - ceded), LiabilityDuration = duration,
                MatchingAdjustment = line?.MatchingAdjustment is { } m && double.IsFinite(m) ? m : null,
                GroupBusiness = line?.GroupBusiness == true,
                FdbAbsorption = Math.Clamp(line?.FdbAbsorption is { } ab && double.IsFinite(ab) ? ab : 0d, 0d, 1d)
            };
            Part(charge.Part);
            // Values within 1e-12 of zero count as no adjustment, both here and in the run-level
            // warning below.
            if (charge.MatchingAdjustment is { } ma && profile.Business == "General" && Math.Abs(ma) > 1e-12)
                charge.CoverageNote = "Matching adjustment on general business: r.24 allows it for long-term business only.";
            // Example: a best estimate of 1,000 with 0.3 ceded gives an asset of 300. With a
            // factor of 0.02, the default charge is 6.
            if (ceded > 0 && bel > 0 && !reinsurerRecorded)
            {
                charge.ReinsuranceAsset = bel * ceded;
                charge.ReinsuranceDefaultFactor = HkRbcFactors.DefaultFactor(_book, reinsurerBand).Value;
                charge.ReinsuranceDefaultCharge = charge.ReinsuranceAsset * charge.ReinsuranceDefaultFactor.Value;
            }
            // Keeps the input under its id so that later steps can reach the terms behind each
            // charge row.
            _liabilityInputs[input.Id] = input;
            _out.Liabilities.Add(charge);
        }
        // Raises a single warning for the run however many liabilities are affected; the per-row
        // CoverageNote above marks each one.
        if (_out.Liabilities.Any(x => x.MatchingAdjustment is { } m && x.Business == "General" && Math.Abs(m) > 1e-12))
            Issue("Warning", "Valuation", string.Empty, "A matching adjustment is entered on general business: r.24 allows it for long-term business only (it is still applied).");
        foreach (var other in _run.OtherLiabilities)
        {
            // Converts the entered amount with the same Fx rate used for the insurance
            // liabilities. Gross, current and net are then equal, since nothing is ceded.
            double amount = other.Amount * Fx(_run, other.Currency);
            _out.Liabilities.Add(new HkRbcLiabilityChargeResult
            {
                LiabilityId = other.Id, Name = other.Name, LiabilityKind = "Other liability", LiabilityClass = other.Category,
                Currency = other.Currency, Part = "Rest of business", ClassSource = "Other liability", BestEstimate = amount,
                CurrentEstimate = amount, NetCurrentEstimate = amount, Status = "Not applicable",
                CoverageNote = "Other liability: no insurance risk; in the interest rate and currency risks."
            });
        }
    }
}
