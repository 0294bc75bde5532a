/*
 * Builds the explanation section for one HK RBC liability result row by recording input, derived,
 * text and not-applicable steps on a single builder in a fixed order. The order is classification
 * and current estimate, MOCE, a branch of life stresses, mortgage volumes or premium and reserve
 * risk, matching adjustment scenarios, interest changes, operational volumes and the reinsurance
 * counterparty charge. Each builder call returns a string that later Derive formulas take as an
 * operand, so an operand's step must be recorded before any formula that uses it. Each branch
 * marks the other branches' cells as not applicable. The local result, set in every branch,
 * becomes the group result and the headline.
 */
using MimeNo.Engine.Canada;
using MimeNo.Engine.HongKong;
using MimeNo.Models;

namespace MimeNo.Engine.Explanations;

public sealed partial class HkRbcExplainer : IItemExplainer, ICellExplainer
{
    #region Liabilities

    /// <summary>The base steps the matching adjustment scenarios of a liability share.</summary>
    private sealed record HkRbcMaBase(string NetCurrentEstimate, string Duration, string MatchingAdjustment);

    /// <summary>
    /// Reads the computed values from row and looks up only the scenario and average liability
    /// columns on the matching input line.
    /// </summary>
    private static ExplanationSection LiabilitySection(HkRbcLiabilityChargeResult row, ExplanationContext ctx)
    {
        var package = Package(ctx);
        var book = Book(ctx);
        var inputs = Inputs(ctx);
        var basis = Basis(ctx);
        // Matches the input liability case-insensitively, so "L1" and "l1" pair up. When nothing
        // matches, line is null, and every line?. access below yields null, which is then treated
        // as a blank column.
        var line = inputs.Liabilities.FirstOrDefault(
            i => string.Equals(i.LiabilityId, row.LiabilityId, StringComparison.OrdinalIgnoreCase));
        // Both flags use exact ordinal comparisons, so a Business value other than these two
        // strings sets neither flag. Such a row takes the general side of the branch below, and
        // its summary shows the raw Business text.
        bool longTerm = row.Business == "Long-term";
        bool general = row.Business == "General";

        var b = NewBuilder(ctx);
        // The nested conditional picks the class for long-term rows, the line and lower-cased
        // component for general rows, and the bare Business value otherwise.
        b.Summary(
            $"HK RBC risks of {row.LiabilityId} ({row.Name}): {(longTerm ? "long-term business, " + row.Class : general ? "general business, " + row.Line + ", " + row.Component.ToLowerInvariant() : row.Business)}, {PartText(row.Part)}.");

        // Classification and the current estimate (r.23–25).
        b.Group("Classification and current estimate (r.23–25)",
            longTerm
                ? "Long-term class and part; the HKRBC_ columns on the Liabilities tab replace the inferred values."
                : "Line of business, component and part; the HKRBC_ columns on the Liabilities tab replace the inferred values.");
        b.Text("hk.l.business", "Business", row.Business, row.ClassSource);
        if (longTerm)
        {
            b.Text("hk.l.class", "Long-term class", row.Class, "HKRBC_Class, else from the product archetype and the name", Regulation.HkRbc.LifeRisk);
        }
        if (general)
        {
            b.Text("hk.l.line", "Line of business", row.Line, "HKRBC_Line, else from the liability class and the name", Regulation.HkRbc.PremiumReserve);
            b.Text("hk.l.component", "Component", row.Component, "HKRBC_Component, else from the product archetype and the name", Regulation.HkRbc.PremiumReserve);
        }
        b.Text("hk.l.part", "Part", row.Part, "HKRBC_Fund (blank = the rest of the business)", Regulation.HkRbc.Parts);
        // The step strings for best estimate and ceded share are kept because the reinsurance
        // recoverable derivation at the end reuses them.
        string bel = b.Input("hk.l.bel", "Best estimate", row.BestEstimate, ExplanationFormat.Amount,
            "Shared valuation of the liability (gross of the ceded share)", cells: ["BestEstimate"]);
        // A missing ceded share is shown and used as 0, so the net current estimate then equals
        // the current estimate.
        string ceded = b.Input("hk.l.ceded", "Ceded share", row.CededShare ?? 0, ExplanationFormat.Percent,
            "Proportional treaty share on the Liabilities tab", cells: ["CededShare"]);
        // The current estimate may be re-derived on the specified risk-free curve plus the product's MA spread
        // (CurrentEstimateBasis "Specified curve"): the input is then that revalued PV, not the shared best estimate.
        string ce = package.Summary.CurrentEstimateBasis.StartsWith("Specified curve", StringComparison.Ordinal)
            ? b.Input("hk.l.ce", "Current estimate", row.CurrentEstimate, ExplanationFormat.Amount,
                "Revalued on the HKRBC risk-free curve plus the block's matching adjustment (CurrentEstimateBasis Specified curve); the shared best estimate when it could not be revalued",
                Regulation.HkRbc.CurrentEstimate, cells: ["CurrentEstimate"])
            : CanadaExplainerSupport.Derive(b, "hk.l.ce", "Current estimate", row.CurrentEstimate, "{0}", [bel],
                "The shared best estimate (CurrentEstimateBasis Shared valuation)",
                "Current estimate", ExplanationFormat.Amount, Regulation.HkRbc.CurrentEstimate, [nameof(HkRbcLiabilityChargeResult.CurrentEstimate)]);
        // For example, a current estimate of 1,000 with a ceded share of 0.3 gives 1,000 × (1 −
        // 0.3) = 700. This net step feeds the outstanding claims reserve volume below.
        string net = CanadaExplainerSupport.Derive(b, "hk.l.net", "Net current estimate", row.NetCurrentEstimate, "{0}*(1-{1})", [ce, ceded],
            "Current estimate × (1 − ceded share)", "Net current estimate",
            ExplanationFormat.Amount, Regulation.HkRbc.CurrentEstimate, [nameof(HkRbcLiabilityChargeResult.NetCurrentEstimate)]);

        // A null matching adjustment here also makes each RateScenario call below fall back to
        // showing the calculated change without a derivation.
        if (row.MatchingAdjustment is not null)
        {
            b.Input("hk.l.ma", "Matching adjustment", row.MatchingAdjustment.Value, ExplanationFormat.Rate,
                "HKRBC_MatchingAdjustment: a parallel shift of the specified risk-free curve",
                Regulation.HkRbc.MatchingAdjustment, cells: ["MatchingAdjustment"]);
        }
        else
        {
            b.NotApplicable("hk.l.ma", "Matching adjustment", "No HKRBC_MatchingAdjustment: no matching adjustment.",
                ExplanationFormat.Rate, Regulation.HkRbc.MatchingAdjustment, cells: ["MatchingAdjustment"]);
        }

        // Stays null when the shared valuation gives no duration; the duration used in the
        // scenarios is read from row directly.
        string? durationStep = null;
        if (row.LiabilityDuration is not null)
        {
            durationStep = b.Input("hk.l.duration", "Liability duration", row.LiabilityDuration.Value, ExplanationFormat.Years,
                "PV-weighted duration of the shared valuation", Regulation.HkRbc.MatchingAdjustment, cells: ["LiabilityDuration"]);
        }
        else
        {
            b.NotApplicable("hk.l.duration", "Liability duration", "No duration in the shared valuation.",
                ExplanationFormat.Years, Regulation.HkRbc.MatchingAdjustment, cells: ["LiabilityDuration"]);
        }

        // MOCE (r.25).
        b.Input("hk.l.moce", "Margin over current estimate (MOCE)", row.Moce, ExplanationFormat.Amount,
            string.IsNullOrWhiteSpace(row.MoceSource) ? "None" : row.MoceSource,
            Regulation.HkRbc.Moce,
            note: row.MoceSource.StartsWith("r.25", StringComparison.Ordinal) ? FactorsNote(package, ["Moce."], "the MOCE parameters") : string.Empty,
            cells: ["Moce"]);

        // Assigned in every branch below and used both as the branch's group result and as the
        // section headline.
        string result;
        if (longTerm)
        {
            // A discount rate marks a modelled long-term block; without one, the life stresses are
            // shown as a single input with the coverage reason.
            if (row.DiscountRate is not null)
            {
                b.Group("Projection (r.52–53)", "The block's insurance component projection, valued at a flat rate and scaled to the balance sheet.");
                b.Input("hk.l.rate", "Discount rate", row.DiscountRate.Value, ExplanationFormat.Rate, row.DiscountRateSource, Regulation.HkRbc.CurrentEstimate, cells: ["DiscountRate"]);
                if (row.ModelScale is not null)
                {
                    b.Input("hk.l.scale", "Model scale", row.ModelScale.Value, ExplanationFormat.Factor, row.ModelScaleNote, Regulation.HkRbc.LifeRisk, cells: ["ModelScale"]);
                }
                else
                {
                    b.NotApplicable("hk.l.scale", "Model scale", "Not scaled.", ExplanationFormat.Factor, Regulation.HkRbc.LifeRisk, cells: ["ModelScale"]);
                }
                if (row.ModelPresentValue is not null)
                {
                    b.Input("hk.l.pv", "Modelled present value", row.ModelPresentValue.Value, ExplanationFormat.Amount,
                        "PV of the net cash flows on the base assumptions × scale × FX", Regulation.HkRbc.LifeRisk, cells: ["ModelPresentValue"]);
                }
                else
                {
                    b.NotApplicable("hk.l.pv", "Modelled present value", "Not modelled.", ExplanationFormat.Amount, Regulation.HkRbc.LifeRisk, cells: ["ModelPresentValue"]);
                }
                b.Text("hk.l.group", "Group business", YesNo(row.GroupBusiness), "HKRBC_GroupBusiness: the mass lapse of non-individual business", Regulation.HkRbc.Lapse, cells: ["GroupBusiness"]);

                b.Group("Life insurance stresses (r.54–59)",
                    "Each stress: PV of the net cash flows on the stressed assumptions − PV on the base assumptions, × scale × FX; not below zero, except life catastrophe and expense, which are netted over the blocks (r.56, r.58).");
                var mortality = HkRbcFactors.Mortality(book);
                // The label carries the stress size from the factor book, so a factor of 0.15
                // reads "Mortality (+" followed by the percentage text that Pc makes of it.
                string m = b.Input("hk.l.m", "Mortality (+" + Pc(FactorValue(package, mortality)) + ")", row.Mortality, ExplanationFormat.Amount,
                    "PV stressed − PV base, × scale × FX, not below zero", Regulation.HkRbc.Mortality, note: FlagNote(package, mortality), cells: ["Mortality"]);
                var longevity = HkRbcFactors.Longevity(book);
                string lo = b.Input("hk.l.lo", "Longevity (−" + Pc(FactorValue(package, longevity)) + ")", row.Longevity, ExplanationFormat.Amount,
                    "PV stressed − PV base, × scale × FX, not below zero", Regulation.HkRbc.Longevity, note: FlagNote(package, longevity), cells: ["Longevity"]);
                var catLife = HkRbcFactors.Catastrophe(book);
                // The catastrophe factor is shown per thousand: a factor of 0.0015 × 1000 is
                // formatted "0.###" as "1.5".
                string cat = b.Input("hk.l.cat", "Life catastrophe", row.LifeCatastrophe, ExplanationFormat.Amount,
                    "PV stressed − PV base, × scale × FX (netted over the blocks, then floored at zero for the insurer); +"
                    + (FactorValue(package, catLife) * 1000).ToString("0.###", CanadaExplainerSupport.Inv) + " per thousand for 12 months",
                    Regulation.HkRbc.LifeCatastrophe, note: FlagNote(package, catLife), cells: ["LifeCatastrophe"]);
                // The benefit category text, and the insurer-wide category 4 stress choice within
                // it, is appended only when the row has a morbidity category.
                string mb = b.Input("hk.l.mb", "Morbidity", row.Morbidity, ExplanationFormat.Amount,
                    "PV stressed − PV base, × scale × FX, not below zero; morbidity blocks only (r.57 Table 7 by benefit category and original term)"
                    + (row.MorbidityCategory.Length > 0 ? $"; benefit category {row.MorbidityCategory}: the r.57 Table 7 rise in the inception rates (category 4: or recovery −{Pc(FactorValue(package, HkRbcFactors.MorbidityRecovery(book)))}, whichever has the larger sum over the insurer's category 4 blocks, r.57(4)(e){(package.Summary.MorbidityCategory4Stress.Length > 0 ? ": " + package.Summary.MorbidityCategory4Stress.ToLowerInvariant() : string.Empty)})" : string.Empty),
                    Regulation.HkRbc.Morbidity, note: FactorsNote(package, ["Life.Morbidity."], "the morbidity stresses"), cells: ["Morbidity"]);
                var lapse = HkRbcFactors.Lapse(book);
                var mass = HkRbcFactors.MassLapse(book, row.GroupBusiness);
                string lu = b.Input("hk.l.lapseup", "Lapse up (+" + Pc(FactorValue(package, lapse)) + ")", row.LapseUp, ExplanationFormat.Amount,
                    "PV stressed − PV base, × scale × FX, not below zero", Regulation.HkRbc.Lapse, note: FlagNote(package, lapse), cells: ["LapseUp"]);
                string ld = b.Input("hk.l.lapsedown", "Lapse down (−" + Pc(FactorValue(package, lapse)) + ")", row.LapseDown, ExplanationFormat.Amount,
                    "PV stressed − PV base, × scale × FX, not below zero", Regulation.HkRbc.Lapse, cells: ["LapseDown"]);
                string mas = b.Input("hk.l.mass", "Mass lapse (" + Pc(FactorValue(package, mass)) + " in the first year)", row.MassLapse, ExplanationFormat.Amount,
                    "PV stressed − PV base, × scale × FX, not below zero", Regulation.HkRbc.Lapse, note: FlagNote(package, mass), cells: ["MassLapse"]);
                // An exact "Mass lapse" match uses only the mass lapse step, floored at zero.
                // Otherwise the larger of up and down, floored at zero, is used: up 120 and down
                // −40 give 120. Both derivations write the same Lapse cell.
                string lapseStep = package.Summary.LapseComponent == "Mass lapse"
                    ? CanadaExplainerSupport.Derive(b, "hk.l.lapse", "Lapse", row.Lapse, "MAX(0,{0})", [mas],
                        "The mass lapse component, which bites for the insurer as a whole (r.59(1))", "Lapse", ExplanationFormat.Amount, Regulation.HkRbc.Lapse, [nameof(HkRbcLiabilityChargeResult.Lapse)])
                    : CanadaExplainerSupport.Derive(b, "hk.l.lapse", "Lapse", row.Lapse, "MAX({0},{1},0)", [lu, ld],
                        "The worse of up and down: the level and trend component, which bites for the insurer as a whole (r.59(1)–(2))", "Lapse", ExplanationFormat.Amount, Regulation.HkRbc.Lapse, [nameof(HkRbcLiabilityChargeResult.Lapse)],
                        row.LapseDirection.Length > 0 ? "Direction: " + row.LapseDirection.ToLowerInvariant() : string.Empty);
                // When the row has no expense region, the region comes from the currency, and the
                // same fallback gives the region text on the next line.
                var expenseFactor = HkRbcFactors.Expense(book, row.ExpenseRegion.Length > 0 ? row.ExpenseRegion : HkRbcItemCatalog.ExpenseRegionOfCurrency(row.Currency));
                string region = row.ExpenseRegion.Length > 0 ? row.ExpenseRegion : HkRbcItemCatalog.ExpenseRegionOfCurrency(row.Currency);
                string ex = b.Input("hk.l.ex", "Expense", row.Expense, ExplanationFormat.Amount,
                    $"PV stressed − PV base, × scale × FX (netted over the blocks, then floored at zero for the insurer); expense region {region}: expenses +{Pc(FactorValue(package, expenseFactor))} and the r.58 Table 8 addition to the expense inflation (+{Pc(HkRbcFactors.ExpenseInflation(book, region, 1))} in the first year)",
                    Regulation.HkRbc.Expense, note: FactorsNote(package, ["Life.Expense"], "the expense stresses"), cells: ["Expense"]);
                string fdb = b.Input("hk.l.fdb", "FDB absorption", row.FdbAbsorption, ExplanationFormat.Percent,
                    "HKRBC_FdbAbsorption (0 when blank): the share of each life stress absorbed by future discretionary benefits (the loss absorbing capacity)", Regulation.HkRbc.LossAbsorbingCapacity, cells: ["FdbAbsorption"]);
                // Sums the six stress steps and applies the FDB share. For example, stresses
                // totalling 1,000 with an absorption of 0.25 give 1,000 × 0.75 = 750.
                result = CanadaExplainerSupport.Derive(b, "hk.l.life", "Life stresses after the FDB absorption", row.LifeRiskUndiversified, "({0}+{1}+{2}+{3}+{4}+{5})*(1-{6})",
                    [m, lo, cat, mb, lapseStep, ex, fdb],
                    "(Mortality + longevity + catastrophe + morbidity + lapse + expense) × (1 − FDB absorption); correlated at part level", "Life stresses of the block",
                    ExplanationFormat.Amount, Regulation.HkRbc.LifeRisk, [nameof(HkRbcLiabilityChargeResult.LifeRiskUndiversified)]);
                b.GroupResult(result);
                // Recorded after the group result, as context for the loss absorbing capacity; no
                // formula here uses it as an operand.
                b.Input("hk.l.fdbvalue", "Future discretionary benefits", row.FutureDiscretionaryBenefits, ExplanationFormat.Amount,
                    row.FutureDiscretionaryBenefits > 0d ? "Participating block: PV of the modelled dividends × scale × FX; the cap of the loss absorbing capacity unless FutureDiscretionaryBenefits is entered" : "Not a participating block: no modelled dividends",
                    Regulation.HkRbc.LossAbsorbingCapacity, cells: ["FutureDiscretionaryBenefits"]);
                // Long-term rows have no premium or reserve risk, so every general liability cell
                // is closed under the "hk.l.na." prefix.
                NotApplicable(b, "hk.l.na.", "Long-term business: no premium or reserve risk.", GeneralLiabilityCells);
            }
            else
            {
                // A coverage note takes precedence over the default reason; the same reason text
                // closes the unmodelled life cells below.
                string reason = !string.IsNullOrWhiteSpace(row.CoverageNote) ? row.CoverageNote : "Not modelled: no life insurance risk for this block.";
                b.Group("Life insurance risk (r.52–59)", reason);
                b.Input("hk.l.fdb", "FDB absorption", row.FdbAbsorption, ExplanationFormat.Percent,
                    "HKRBC_FdbAbsorption (0 when blank)", Regulation.HkRbc.LossAbsorbingCapacity, cells: ["FdbAbsorption"]);
                b.Text("hk.l.group", "Group business", YesNo(row.GroupBusiness), "HKRBC_GroupBusiness", Regulation.HkRbc.Lapse, cells: ["GroupBusiness"]);
                // The description differs according to whether an input item named
                // LifeInsuranceRiskCapital is present.
                result = b.Input("hk.l.life", "Life stresses after the FDB absorption", row.LifeRiskUndiversified, ExplanationFormat.Amount,
                    inputs.Item("LifeInsuranceRiskCapital") is not null ? "Not modelled; the LifeInsuranceRiskCapital item gives the life insurance risk" : reason,
                    Regulation.HkRbc.LifeRisk, cells: ["LifeRiskUndiversified"]);
                // LifeRiskUndiversified is left out because it was just recorded as the hk.l.life
                // step, so it is not given a second, not-applicable step.
                NotApplicable(b, "hk.l.nb.", reason, LifeLiabilityCells.Where(x => x.Id != "LifeRiskUndiversified").ToArray());
                NotApplicable(b, "hk.l.na.", "Long-term business: no premium or reserve risk.", GeneralLiabilityCells);
            }
        }
        else
        {
            // Reserve and premium risk (r.63–65) by volumes and the Table 9/10 factors; mortgage insurance
            // (r.71–80) from the volumes.
            if (HkRbcItemCatalog.IsMortgageLine(row.Line))
            {
                b.Group("Mortgage insurance risk (r.71–80)",
                    "The block's volumes enter the mortgage insurance rows of the Lines table (onshore standard, onshore reverse or offshore).");
                b.Input("hk.l.pvol", "Premium volume", row.PremiumVolume, ExplanationFormat.Amount, row.PremiumVolumeSource, Regulation.HkRbc.Mortgage, cells: ["PremiumVolume"]);
                // For a mortgage block the result is the reserve volume step: derived from the net
                // current estimate for outstanding claims rows, and otherwise an input.
                result = row.Component == "Outstanding claims"
                    ? CanadaExplainerSupport.Derive(b, "hk.l.rvol", "Reserve volume", row.ReserveVolume, "{0}", [net],
                        "Net current estimate of the outstanding claims (floored at zero for the line, r.64(2))", "Reserve volume", ExplanationFormat.Amount, Regulation.HkRbc.Mortgage, [nameof(HkRbcLiabilityChargeResult.ReserveVolume)])
                    : b.Input("hk.l.rvol", "Reserve volume", row.ReserveVolume, ExplanationFormat.Amount, "Premium liability row: no reserve volume", Regulation.HkRbc.Mortgage, cells: ["ReserveVolume"]);
                b.Text("hk.l.mortgage", "Mortgage insurance kind", row.Line, "HKRBC_Line, else the name (reverse, offshore; onshore standard otherwise)", Regulation.HkRbc.Mortgage);
                b.GroupResult(result);
                NotApplicable(b, "hk.l.nb.", "General business: no life insurance risk.", LifeLiabilityCells);
                b.NotApplicable("hk.l.fdb", "FDB absorption", "General business: no life insurance risk.", ExplanationFormat.Percent, Regulation.HkRbc.LossAbsorbingCapacity, cells: ["FdbAbsorption"]);
                b.NotApplicable("hk.l.group", "Group business", "General business: no life insurance risk.", ExplanationFormat.Text, Regulation.HkRbc.Lapse, cells: ["GroupBusiness"]);
            }
            else
            {
                // The group text names the Sch. 7 Table 8 line number looked up for the row's
                // line.
                b.Group("Reserve and premium risk (r.63–65)",
                    $"Sch. 7 Table 8 line {HkRbcFactors.Table8Number(row.Line)}: premium volume × the Table 10 factor and reserve volume × the Table 9 factor; combined by line in the Lines table.");
                string pvol = b.Input("hk.l.pvol", "Premium volume", row.PremiumVolume, ExplanationFormat.Amount, row.PremiumVolumeSource, Regulation.HkRbc.PremiumReserve, cells: ["PremiumVolume"]);
                // Only "Outstanding claims" rows take the net current estimate as reserve volume;
                // premium liability rows show the row's reserve volume as an input.
                string rvol = row.Component == "Outstanding claims"
                    ? CanadaExplainerSupport.Derive(b, "hk.l.rvol", "Reserve volume", row.ReserveVolume, "{0}", [net],
                        "Net current estimate of the outstanding claims (floored at zero for the line, r.64(2))", "Reserve volume", ExplanationFormat.Amount, Regulation.HkRbc.PremiumReserve, [nameof(HkRbcLiabilityChargeResult.ReserveVolume)])
                    : b.Input("hk.l.rvol", "Reserve volume", row.ReserveVolume, ExplanationFormat.Amount, "Premium liability row: no reserve volume", Regulation.HkRbc.PremiumReserve, cells: ["ReserveVolume"]);
                var premFactor = HkRbcFactors.PremiumFactor(book, row.Line);
                var resFactor = HkRbcFactors.ReserveFactor(book, row.Line, basis);
                string pf = Factor(b, "hk.l.pf", "Premium factor (" + row.Line + ")", package, premFactor, Regulation.HkRbc.PremiumReserve, ExplanationFormat.Percent);
                string rf = Factor(b, "hk.l.rf", "Reserve factor (" + row.Line + ")", package, resFactor, Regulation.HkRbc.PremiumReserve, ExplanationFormat.Percent);
                // Block premium and reserve risk are computed here from the row volumes and factor
                // values rather than read from row, and these derivations name no result cells.
                double premium = row.PremiumVolume * FactorValue(package, premFactor);
                double reserve = row.ReserveVolume * FactorValue(package, resFactor);
                string prem = CanadaExplainerSupport.Derive(b, "hk.l.prem", "Premium risk of the block", premium, "{0}*{1}", [pf, pvol],
                    "Premium factor × premium volume", "Premium risk of the block", ExplanationFormat.Amount, Regulation.HkRbc.PremiumReserve);
                string res = CanadaExplainerSupport.Derive(b, "hk.l.res", "Reserve risk of the block", reserve, "{0}*{1}", [rf, rvol],
                    "Reserve factor × reserve volume", "Reserve risk of the block", ExplanationFormat.Amount, Regulation.HkRbc.PremiumReserve);
                // For example, a premium volume of 2,000 at 0.10 and a reserve volume of 5,000 at
                // 0.08 give 200 + 400 = 600 before the line aggregation.
                result = CanadaExplainerSupport.Derive(b, "hk.l.pr", "Premium and reserve risk of the block (before the line aggregation)", premium + reserve, "{0}+{1}", [prem, res],
                    "Premium risk + reserve risk; the line combines them with the within-line correlation (Lines table)",
                    "Premium and reserve risk of the block", ExplanationFormat.Amount, Regulation.HkRbc.PremiumReserve);
                b.GroupResult(result);
                NotApplicable(b, "hk.l.nb.", "General business: no life insurance risk.", LifeLiabilityCells);
                b.NotApplicable("hk.l.fdb", "FDB absorption", "General business: no life insurance risk.", ExplanationFormat.Percent, Regulation.HkRbc.LossAbsorbingCapacity, cells: ["FdbAbsorption"]);
                b.NotApplicable("hk.l.group", "Group business", "General business: no life insurance risk.", ExplanationFormat.Text, Regulation.HkRbc.Lapse, cells: ["GroupBusiness"]);
            }
        }

        // The matching adjustment under the market scenarios (r.46).
        b.Group("Matching adjustment under the market scenarios (r.46)",
            "When the matching adjustment is recalculated in a scenario, the liability changes by −net current estimate × duration × (scenario MA − MA).");
        // Stays null until the first scenario that has everything needed to derive its change.
        HkRbcMaBase? maBase = null;
        // General rows, and rows for which IsOther holds, show both scenario changes as plain
        // inputs.
        if (!general && !IsOther(row))
        {
            RateScenario("cs", "Credit spread scenario", row.MaSpreadChange, line?.MaSpreadStress, "MaSpreadStress", "MaSpreadChange");
            RateScenario("eq", "Equity scenario", row.MaEquityChange, line?.MaEquityStress, "MaEquityStress", "MaEquityChange");
        }
        else
        {
            b.Input("hk.l.ma.cs", "Liability change, credit spread scenario", row.MaSpreadChange, ExplanationFormat.Amount, "No matching adjustment portfolio", Regulation.HkRbc.MarketScenarioMa, cells: ["MaSpreadChange"]);
            b.Input("hk.l.ma.eq", "Liability change, equity scenario", row.MaEquityChange, ExplanationFormat.Amount, "No matching adjustment portfolio", Regulation.HkRbc.MarketScenarioMa, cells: ["MaEquityChange"]);
        }

        // The base steps are recorded once, by the first scenario with a matching adjustment to
        // compare; a scenario without one shows the calculated change as it stands.
        void RateScenario(string part, string label, double change, double? scenarioMa, string maColumn, string changeCell)
        {
            var name = "Liability change, " + label.ToLowerInvariant();
            // Falls back to a plain input when the scenario MA, the base MA or the duration is
            // missing, or when the duration is zero or negative. The description tells the missing
            // scenario column apart from the other cases.
            if (scenarioMa is not { } stressed || row.MatchingAdjustment is not { } ma || row.LiabilityDuration is not { } duration || duration <= 0)
            {
                b.Input("hk.l.ma." + part, name, change, ExplanationFormat.Amount,
                    scenarioMa is null ? "No HKRBC_" + maColumn + ": the matching adjustment is not recalculated" : "No matching adjustment or no duration: the scenario's adjustment is not reflected",
                    Regulation.HkRbc.MarketScenarioMa, cells: [changeCell]);
                return;
            }
            // ??= records the three base steps only for the first usable scenario, the credit
            // spread one since it is called first; the equity scenario reuses them.
            maBase ??= new HkRbcMaBase(
                b.Input("hk.l.ma.net", "Net current estimate", row.NetCurrentEstimate, ExplanationFormat.Amount, "The block's current estimate net of the ceded share", Regulation.HkRbc.MarketScenarioMa),
                b.Input("hk.l.ma.duration", "Duration", duration, ExplanationFormat.Years, "Duration of the block's liability cash flows", Regulation.HkRbc.MarketScenarioMa),
                b.Input("hk.l.ma.base", "Matching adjustment", ma, ExplanationFormat.Rate, "HKRBC_MatchingAdjustment", Regulation.HkRbc.MarketScenarioMa));
            var scenario = b.Input("hk.l.ma." + part + ".ma", "Matching adjustment, " + label.ToLowerInvariant(), stressed, ExplanationFormat.Rate,
                "HKRBC_" + maColumn, Regulation.HkRbc.MarketScenarioMa);
            // With a net current estimate of 1,000, a duration of 10, a base MA of 0.005 and a
            // scenario MA of 0.007, the change is −1,000 × 10 × 0.002 = −20. A negative net
            // estimate is floored to 0, giving no change.
            CanadaExplainerSupport.Derive(b, "hk.l.ma." + part, name, change, "-MAX(0,{0})*{1}*({2}-{3})", [maBase.NetCurrentEstimate, maBase.Duration, scenario, maBase.MatchingAdjustment],
                "−net current estimate × duration × (scenario MA − MA)", name, ExplanationFormat.Amount, Regulation.HkRbc.MarketScenarioMa, [changeCell]);
        }

        // Records the interest up and down changes through the shared helper under the "hk.l."
        // prefix.
        RateChanges(b, "hk.l.", row.InterestUpChange, row.InterestDownChange,
            "Change in the liability's value net of the ceded share, with the matching adjustment of the scenario where HKRBC_MaInterestUp or HKRBC_MaInterestDown is entered");

        // Operational risk volumes (r.86) and the reinsurance recoverable (r.81).
        b.Group("Operational risk volumes (r.86)", "The block's premium and average current estimate enter its part's operational risk, which is set on the totals.");
        b.Input("hk.l.gp", "Gross premium, 12 months", row.GrossPremium12m, ExplanationFormat.Amount, row.PremiumSource, Regulation.HkRbc.Operational, cells: ["GrossPremium12m"]);
        // Without an entered average, the current estimate floored at zero is used, so a current
        // estimate of −50 gives 0.
        if (line?.AverageLiability is null)
        {
            CanadaExplainerSupport.Derive(b, "hk.l.al", "Average current estimate", row.AverageLiability, "MAX(0,{0})", [ce],
                "No HKRBC_AverageLiability: the current estimate, not below zero", "Average current estimate", ExplanationFormat.Amount, Regulation.HkRbc.Operational, [nameof(HkRbcLiabilityChargeResult.AverageLiability)]);
        }
        else
        {
            b.Input("hk.l.al", "Average current estimate", row.AverageLiability, ExplanationFormat.Amount,
                "HKRBC_AverageLiability (the three reference dates) × FX", Regulation.HkRbc.Operational, cells: ["AverageLiability"]);
        }

        b.Group("Reinsurance recoverable of the ceded share (r.81)",
            "Counterparty default risk on the ceded share of the best estimate, unless reinsurance assets are entered as Assets rows.");
        // A positive recoverable is derived as best estimate × ceded share, for example 1,000 ×
        // 0.3 = 300; a zero or negative value is shown as an input with the reasons it can be
        // absent.
        string assetStep = row.ReinsuranceAsset > 0d
            ? CanadaExplainerSupport.Derive(b, "hk.l.re.asset", "Reinsurance recoverable", row.ReinsuranceAsset, "{0}*{1}", [bel, ceded],
                "Best estimate × ceded share", "Reinsurance recoverable", ExplanationFormat.Amount, Regulation.HkRbc.Counterparty,
                [nameof(HkRbcLiabilityChargeResult.ReinsuranceAsset)])
            : b.Input("hk.l.re.asset", "Reinsurance recoverable", row.ReinsuranceAsset, ExplanationFormat.Amount,
                "No ceded share, a best estimate not above zero, or reinsurance assets entered as Assets rows", Regulation.HkRbc.Counterparty, cells: ["ReinsuranceAsset"]);
        // The factor is present only for rows that carry a default factor; its step then feeds the
        // charge derivation.
        if (row.ReinsuranceDefaultFactor is { } reFactor)
        {
            double? raw = inputs.Item("ReinsurerBand");
            // Band values from 1 to 7 inclusive are rounded to a whole number, so 3.4 gives "3"; a
            // blank value or one outside that range gives "Unrated".
            string band = raw is >= 1 and <= 7 ? ((int)Math.Round(raw.Value)).ToString(CanadaExplainerSupport.Inv) : "Unrated";
            string factorStep = FactorRow(b, "hk.l.re.factor", "Reinsurer default factor", reFactor, package, HkRbcFactors.DefaultFactor(book, band),
                Regulation.HkRbc.Counterparty, [nameof(HkRbcLiabilityChargeResult.ReinsuranceDefaultFactor)],
                BandText(band) + " (ReinsurerBand" + (raw is null ? "; unrated when blank" : string.Empty) + "): ", ExplanationFormat.Percent);
            // For example, a recoverable of 300 at a factor of 0.02 gives a default charge of 6.
            CanadaExplainerSupport.Derive(b, "hk.l.re.charge", "Reinsurance default charge", row.ReinsuranceDefaultCharge, "{0}*{1}", [assetStep, factorStep],
                "Reinsurance recoverable × factor", "Reinsurance default charge", ExplanationFormat.Amount, Regulation.HkRbc.Counterparty,
                [nameof(HkRbcLiabilityChargeResult.ReinsuranceDefaultCharge)]);
        }
        else
        {
            b.NotApplicable("hk.l.re.factor", "Reinsurer default factor", "No ceded share, or the reinsurance assets are entered as Assets rows.",
                ExplanationFormat.Percent, Regulation.HkRbc.Counterparty, cells: ["ReinsuranceDefaultFactor"]);
            b.Input("hk.l.re.charge", "Reinsurance default charge", row.ReinsuranceDefaultCharge, ExplanationFormat.Amount,
                "No ceded share, or the reinsurance assets are entered as Assets rows.", Regulation.HkRbc.Counterparty, cells: ["ReinsuranceDefaultCharge"]);
        }

        // The coverage note is also raised as an issue, in addition to any use of it as the reason
        // above.
        if (!string.IsNullOrWhiteSpace(row.CoverageNote))
        {
            b.Issue(row.CoverageNote);
        }

        // Runs after all steps have been recorded, so it sees every cell given a step above.
        Cover(b, typeof(HkRbcLiabilityChargeResult));
        b.Headline(result);
        // Only the exact status "Not applicable" marks the section as not applicable; any other
        // status passes null.
        return b.Build(row.Status == "Not applicable" ? ExplanationStatus.NotApplicable : null);
    }
    #endregion
}
