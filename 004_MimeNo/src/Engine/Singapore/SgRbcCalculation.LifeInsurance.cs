using System.Text.Json;
using MimeNo.Engine.Canada;
using MimeNo.Models;

namespace MimeNo.Engine.Singapore;

internal sealed partial class SgRbcCalculation
{
    private void CalculateLifeInsurance()
    {
        var rows = _out.Liabilities.Where(x => x.LiabilityKind != "Other liability" && x.Business == "Life").ToList();
        double? supplied = _inputs.Item("LifeInsuranceRiskRequirement");
        double skippedPad = 0.0;
        foreach (var row in rows)
        {
            var l = _liabilityInputs[row.LiabilityId];
            _liabilityLines.TryGetValue(l.Id, out var line);
            double fx = CanadaCommon.Fx(_run, l.Currency);
            var kind = SgRbcClassifier.ModelKind(l);

            // The conversion-of-options stress amount: the SGRBC tab, on the reporting
            // currency (4.2.19 / 4.2.26 — a projection cannot measure the right to switch).
            if (line?.ConversionOptionRisk is { } coo && double.IsFinite(coo))
                row.ConversionOfOptions = Math.Max(0, coo) * fx;

            if (kind == LicatModelKind.None)
            {
                // 4.2.27 — the safety margin of a block that is not measured is excluded from
                // its own requirement and can reduce no other.
                skippedPad += row.Pad;
                // With a supplied requirement the block is not flagged, since the supplied total
                // replaces the measured one.
                if (supplied == null)
                {
                    row.Status    = "Partial";
                    row.CoverageNote = (
                        "No insurance component terms (ProjectionMode 'Insurance component "
                        + "projection' with a policy count): the life risks are not measured "
                        + "for this block. " + row.CoverageNote).Trim();
                    Issue("Warning", "C1 life", l.Id, l.Id + " (" + l.Name
                        + "): no insurance component terms; no C1 life requirement.");
                }
                // An unmodelled block still reaches its portfolio when it carries a
                // conversion-of-options amount; the zero array leaves the other eight risks at
                // nothing.
                if (row.ConversionOfOptions > 0)
                    AddLife(row, new double[9]);
                continue;
            }

            // 4.2.10 / 4.8.4(a)(iii) / 4.9.3 — a participating block valued by participation:
            // the stressed and the modelled liability are built from the guaranteed benefits
            // (the rate set to 0); the difference being the non-guaranteed benefits.
            bool guarantee = SgRbcItemCatalog.IsParticipatingFund(row.InsuranceFund)
                             && kind == LicatModelKind.Participating;
            double rate = LifeRate(l, row, out string source);
            row.DiscountRate = rate;
            row.DiscountRateSource = source;
            var model = LicatLiabilityModel.Project(_run, l, kind, LicatShock.None, rate, true);
            var scaled = ModelScale(l, model, rate);
            row.ModelScale = scaled.Item1;
            row.ModelScaleNote = scaled.Item2;
            // The FX rate and the model scale are folded together once, so every stress below is
            // already in reporting currency and on the valuation basis.
            double scale = fx * (row.ModelScale ?? 1.0);
            var modelled = guarantee ? Guaranteed(l) : l;
            var baseline = guarantee
                ? LicatLiabilityModel.Project(_run, modelled, kind, LicatShock.None, rate, true)
                : model;
            row.ModelPresentValue = baseline.PresentValue * scale;
            // The guaranteed share of the projected liability, held within 0..1; e.g. a guaranteed
            // PV of 80 on a modelled PV of 100 gives 0.8, and 20% of the best estimate is treated
            // as non-guaranteed. A near-zero modelled PV leaves the factor at 1.
            double guardFactor = guarantee && Math.Abs(model.PresentValue) > 1e-9
                ? Math.Clamp(baseline.PresentValue / model.PresentValue, 0.0, 1.0) : 1.0;
            if (guarantee)
            {
                row.NonGuaranteedBenefits = Math.Max(0.0,
                    row.NetBestEstimate * (1.0 - guardFactor));
                // The minimum condition liability as supplied; otherwise the guaranteed share
                // of the best estimate plus the PAD.
                row.MinimumConditionLiability = line?.MinimumConditionLiability is { } mcl
                    && double.IsFinite(mcl) ? mcl * fx : row.NetBestEstimate * guardFactor + row.Pad;
                row.LiabilityBasis = "Minimum condition liability: the guaranteed benefits "
                    + $"(the discretionary benefit rate set to 0; {guardFactor:P1} of the "
                    + "modelled liability), without the PAD (4.2.20(a)(iii))";
                // Where no gross policy liability was supplied, the reserve the C1 stresses
                // push against is the minimum condition liability.
                if (line?.GrossPolicyLiability == null)
                    row.GrossPolicyLiability = Math.Max(0.0, row.MinimumConditionLiability.Value);
                // The 4.2.15 interest changes are market-wide amounts: on the guaranteed
                // liability they apply in the same proportion as its share of the projected one.
                if (guardFactor < 1.0)
                {
                    // Scaling is done in place, so this must run only once per row; a second pass
                    // would apply the factor twice.
                    row.InterestUpChange *= guardFactor;
                    row.InterestDownChange *= guardFactor;
                    row.CoverageNote = ("Interest rate changes on the minimum condition "
                        + "liability: × " + guardFactor.ToString("0.000")
                        + ", the guaranteed share of the modelled liability "
                        + "(model assumption). " + row.CoverageNote).Trim();
                }
            }
            else
            {
                // 4.2.20(a): the block's liability for the main measurement, unit liabilities
                // excluded.
                row.LiabilityBasis = "Regulation 20(1) / 20(2) liability without the PAD "
                    + "(unit reserves excluded) (4.2.20(a))";
            }
            // The stresses run on the guaranteed variant when one applies, but against the
            // baseline built from that same variant, so the differences stay on one basis.
            double[] stressed = Stresses(l, modelled, line, row, kind, rate, scale, baseline);
            AddLife(row, stressed);

            row.CoverageNote = ("Life risks on the block's insurance component projection, "
                + "discounted at " + rate.ToString("P2") + " (" + source + "). "
                + row.CoverageNote).Trim();

            // The non-proportional treaty: stated, not modelled (4.2.21(b)).
            var terms = l.InsuranceTerms;
            if (terms != null && LicatLiabilityModel.NonProportionalTreaty(terms))
                row.CoverageNote += " " + terms.ReinsuranceTreatyType
                    + ": non-proportional cover is not deducted from the stressed cash flows.";

            // A negative reserve: what remains after the C1 shocks is added as an allowance.
            double bestEstimate = row.NetBestEstimate * guardFactor;
            // The allowance is the part of the negative reserve not absorbed by the summed C1
            // shocks; e.g. a best estimate of -100 with 60 of undiversified risk gives 40.
            if (bestEstimate < 0)
            {
                row.NegativeReserveAllowance = Math.Max(0.0,
                    -(bestEstimate + row.LifeRiskUndiversified));
                if (row.NegativeReserveAllowance > 0)
                    row.CoverageNote += " Negative reserve " + bestEstimate.ToString("N0") + "; "
                        + row.NegativeReserveAllowance.ToString("N0") + " remains after the C1 "
                        + "shocks (Appendix 5E C; the shocks added together — model assumption).";
            }
        }

        if (skippedPad > 0)
            Issue("Information", "C1 life", string.Empty, "The PAD of the life blocks that are "
                + "not modelled (" + skippedPad.ToString("N0") + ") does not reduce the C1 of the "
                + "modelled blocks (4.2.7 — model assumption).");

        // 4.2.6 — aggregate within a portfolio with the common correlation structure.
        var corr = SgRbcFactors.LifeCorrelation(_book);
        int order = 0;
        foreach (var p in OrderedPortfolios().Where(p => p.LifeBlocks > 0))
        {
            p.LifeUndiversified = p.Life.Sum();
            p.LifeDiversified = SgRbcFactors.Aggregate(p.Life, corr);
            // The PAD of the modelled blocks offsets the diversified amount, floored at zero.
            p.PolicyLiabilityRisk = Math.Max(0.0, p.LifeDiversified - p.Pad);
            var member = rows.Where(x =>
                string.Equals(x.Fund, p.Fund, StringComparison.Ordinal)
                && string.Equals(x.Portfolio, p.Portfolio, StringComparison.Ordinal)).ToList();
            // The nine slots follow the order of SgRbcFactors.LifeRisks; the result rows and the S
            // assignments below rely on that order.
            for (int i = 0; i < 9; i++)
            {
                var risk = SgRbcFactors.LifeRisks[i];
                _out.LifeRisks.Add(new SgRbcLifeRiskResult
                {
                    Order = ++order, Fund = p.Fund, Portfolio = p.Portfolio, Risk = risk,
                    Amount = p.Life[i], Blocks = p.LifeBlocks, Note = risk switch
                    {
                        "Lapse" => "Σ over the HRGs of the highest of ±50% and the mass lapse ("
                               + member.Count(x => x.LapseDirection == "Up") + " up, "
                               + member.Count(x => x.LapseDirection == "Down") + " down, "
                               + member.Count(x => x.LapseDirection == "Mass lapse")
                               + " mass) (4.2.21)",
                        "Conversion of options" => "Entered as SGRBC_ConversionOptionRisk",
                        _ => "Σ over the HRGs of max(the rise in the liability, 0) (4.2.19, 4.2.26)"
                    },
                });
            }
        }
        S.Mortality           = LifeAmount(0);
        S.Longevity           = LifeAmount(1);
        S.Disability          = LifeAmount(2);
        S.DreadDisease        = LifeAmount(3);
        S.OtherInsuredEvents  = LifeAmount(4);
        S.LifeCatastrophe     = LifeAmount(5);
        S.Expense             = LifeAmount(6);
        S.Lapse               = LifeAmount(7);
        S.ConversionOfOptions = LifeAmount(8);
        S.LifeRiskUndiversified = _portfolios.Values.Sum(x => x.LifeUndiversified);
        S.LifeRiskDiversified   = _portfolios.Values.Sum(x => x.LifeDiversified);
        S.LifePadOffset         = _portfolios.Values.Sum(x => x.Pad);

        // 4.2.7 — the policy liability risks shown are the modelled blocks'. When a
        // SGRBC_LifeInsuranceRiskRequirement value is supplied, the portfolio policy
        // liability risks are scaled to it.
        int modelledCount = rows.Count(x => x.ModelPresentValue != null);
        S.LifeRiskSource = modelledCount > 0
            ? modelledCount + " block(s) modelled on their insurance component projections"
            : rows.Count > 0 ? "No block modelled" : "No life business";
        if (supplied != null)
        {
            double target = Math.Max(0.0, supplied.Value);
            double activeTotal = _portfolios.Values.Sum(x => x.PolicyLiabilityRisk);
            // The supplied total is spread pro rata; e.g. a target of 300 over portfolio risks of
            // 100 and 200 gives 100 and 200, over 50 and 150 gives 75 and 225.
            if (activeTotal > 1e-9)
                foreach (var p in _portfolios.Values)
                    p.PolicyLiabilityRisk = target * p.PolicyLiabilityRisk / activeTotal;
            else
            {
                // No modelled liability to scale — the supplied value carries the requirement.
                var anchor = rows.Count > 0
                    ? PortfolioOf(rows[0].Fund, rows[0].Portfolio) : Portfolio(_mainFund, "Rest of the fund");
                anchor.PolicyLiabilityRisk = target;
                anchor.LifeBlocks = Math.Max(1, anchor.LifeBlocks);
            }
            S.LifeRiskSource = "SGRBC tab, LifeInsuranceRiskRequirement"
                + (activeTotal > 1e-9 && _portfolios.Values.Count(p => p.LifeBlocks > 0) > 1
                    ? ", spread over the portfolios by the modelled amounts" : string.Empty);
        }
    }

    /// <summary>Add a block's risk amounts to its portfolio and record the block's
    /// undiversified total.</summary>
    private void AddLife(SgRbcLiabilityChargeResult row, double[] s)
    {
        var p = PortfolioOf(row.Fund, row.Portfolio);
        s[8] = row.ConversionOfOptions;
        // Negative stress amounts never reduce the portfolio: each risk adds at least zero.
        for (int i = 0; i < 9; i++)
            p.Life[i] += Math.Max(0.0, s[i]);
        p.LifeBlocks++;
        // Only modelled blocks contribute their PAD to the portfolio offset; an unmodelled block
        // passing through here (conversion options only) keeps its PAD out.
        if (row.ModelPresentValue != null) p.Pad += row.Pad;   // 4.2.27
        row.LifeRiskUndiversified = s.Sum(x => Math.Max(0.0, x));
    }
}
