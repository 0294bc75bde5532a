/*
 * Builds the explanation chain for the NAIC risk-based capital figures. It covers three filings:
 * life, P/C and health. Each method first registers one step per risk component on the
 * ExplanationBuilder, then either computes the covariance, operational-risk and ACL steps or
 * registers them as Not applicable. Every step call returns a string key, and later formulas refer
 * to those keys by position ({0}, {1}, …), so the order of each key list must match the order of
 * its risk-component enum. The year argument selects every Regulation.Naic reference. The returned
 * CapitalKeys carries the ACL key, the tax-sensitivity key, a completeness flag, and the
 * action-level and TAC references and multiplier codes for the later action-level steps.
 */
using MimeNo.Models;

namespace MimeNo.Engine.Explanations;

/// <summary>
/// Explains the NAIC RBC build-up: the component table, the Company Action
/// Level (combined ratio) test, and the covariance → operational risk → ACL
/// chain for life, P&amp;C and health. The calculation-period year picks the
/// factor anchors and regulatory dates exactly as the engine does.
/// </summary>
public sealed partial class NaicExplainer : IItemExplainer, ICellExplainer
{
    /// <summary>
    /// Builds the life chain in this order: per-component pre-tax, tax effect and after-tax steps,
    /// then covariance, operational risk, the AG 48 shortfall adjustment, total RBC and ACL. The
    /// tax-sensitivity ACL is added last. The chain is computed inline here rather than through
    /// AddOperationalAndAcl because life adds the shortfall adjustment.
    /// </summary>
    private static CapitalKeys AddLifeCapitalSteps(
        ExplanationBuilder b, NaicRbcCalculationPackage pkg, FactorTable table, int year)
    {
        var summary = pkg.Summary;
        var capital = pkg.Capital;
        // Maps every enum value to its component row, or to null when the package has no row for
        // it; FirstOrDefault keeps the first row if a component appears twice.
        var components = Enum.GetValues<NaicRiskComponent>()
            .ToDictionary(x => x, x => pkg.Components.FirstOrDefault(y => y.RiskComponent == x));
        b.Group("Risk components", "Each component after its LR030 tax effect (see the component table for the lines behind each).");
        // post gets a key for every component, either a calculated step or a Not-applicable step,
        // while pre gets keys only for components that have a row.
        var post = new Dictionary<NaicRiskComponent, string>();
        var pre = new Dictionary<NaicRiskComponent, string>();
        foreach (var component in Enum.GetValues<NaicRiskComponent>())
        {
            // The lower-cased enum name forms the step keys, for example C1o gives "naic.c1o.pre",
            // "naic.c1o.tax" and "naic.c1o.post".
            var c = component.ToString().ToLowerInvariant();
            var row = components[component];
            var name = ComponentLabel(component);
            if (row is null)
            {
                // A component the engine did not calculate: a visible
                // Not-applicable step, not a broken chain.
                post[component] = b.NotApplicable("naic." + c + ".post", Clip(name + " after tax", 60),
                    "The component was not calculated; see NAIC coverage checks.", ExplanationFormat.Amount,
                    null, [component + "PostTax"]);
                continue;
            }
            pre[component] = b.Input(
                "naic." + c + ".pre", Clip(name + " before tax", 60), row.PreTaxAmount, ExplanationFormat.Amount,
                "NAIC component table, " + ComponentCode(component) + " pre-tax (see that row for its lines)");
            var tax = b.Input(
                "naic." + c + ".tax", Clip(name + " tax effect", 60), row.TaxEffect, ExplanationFormat.Amount,
                "NAIC component table, " + ComponentCode(component) + " LR030 tax effect",
                Regulation.Naic.LifeTaxEffect(year));
            // The expected value comes from SummaryPostTax, so the step is checked against the
            // amount the engine actually used; the 1d argument pairs with the whole-currency
            // rounding reason.
            post[component] = CalcR(
                b, "naic." + c + ".post", Clip(name + " after tax", 60),
                SummaryPostTax(summary, component, row),
                "{0}-{1}", [pre[component], tax], ExplanationFormat.Amount, "Pre-tax − tax effect",
                Regulation.Naic.LifeTaxEffect(year), [component + "PostTax"], "", null,
                1d, "Rounding to whole currency units", "The RBC forms are completed in whole currency units");
        }
        var complete = Complete(capital.Status);
        var covRef = Regulation.Naic.LifeCovariance(year);
        var aclRef = Regulation.Naic.LifeAuthorizedControlLevel(year);
        b.Group("Covariance and Authorized Control Level", "LR031: components combined with the covariance formula, plus operational risk and the AG 48 adjustment, × the ACL factor.");
        // The ACL factor is registered before the completeness test, so its rate shows even when
        // the amounts are withheld.
        var aclInput = FactorInput(b, table, "naic.acl.factor", "ACL factor", "L-LR031-ACL-MULTIPLIER", ExplanationFormat.Percent);
        // post always holds one key per enum value, so the count check expects the nine members
        // that the covariance formula indexes as {0}..{8}; a null row, or a status that Complete
        // rejects, also withholds the chain.
        if (!complete || post.Count != 9 || components.Values.Any(x => x is null))
        {
            // The capital result is incomplete or a component is missing:
            // withhold the statutory amounts rather than break the chain;
            // only the formula constants and factor rates show.
            foreach (var (key, reference, label) in new[]
            {
                ("naic.covariance", "RbcAfterCovarianceBeforeOperationalRisk", "RBC after covariance"),
                ("naic.op.gross", "GrossOperationalRisk", "Gross operational risk"),
                ("naic.op.net", "NetOperationalRisk", "Net operational risk"),
                ("naic.ag48.adjustment", "PrimarySecurityShortfallAdjustment", "Primary-security shortfall adjustment"),
                ("naic.total", "TotalRbcAfterCovariance", "Total RBC after covariance"),
                ("naic.acl", "AuthorizedControlLevelRbc", "Authorized Control Level RBC"),
                ("naic.taxsens.acl", "TaxSensitivityAuthorizedControlLevelRbc", "Tax-sensitivity ACL RBC"),
            })
            {
                // Each withheld step still registers its usual key and summary reference, so
                // anything that looks these keys up finds a Not-applicable step rather than
                // nothing.
                b.NotApplicable(key, label, UnpublishedReason, ExplanationFormat.Amount, null, [reference]);
            }
            // No ACL or tax-sensitivity key and a false flag, but the action-level references and
            // LR035 multiplier codes are still returned.
            return new CapitalKeys(null, null, false,
                Regulation.Naic.LifeActionLevels(year),
                Regulation.Naic.LifeTotalAdjustedCapital(year),
                "L-LR035-MCL-MULTIPLIER", "L-LR035-RAL-MULTIPLIER",
                "L-LR035-CAL-MULTIPLIER");
        }
        // The keys are listed in enum order, which must be C0, C1o, C1cs, C2, C3a, C3b, C3c, C4a,
        // C4b for the placeholders below to line up with the labels in the display formula.
        var allocated = System.Linq.Enumerable.ToList(
            System.Linq.Enumerable.Select(Enum.GetValues<NaicRiskComponent>(), x => post[x]));
        // Example: with C0 = 100, C4a = 50, C1o = 300, C3a = 100, C1cs = 200, C3c = 100 and the
        // rest 0, the result is 100 + 50 + √(400² + 300²) = 150 + 500 = 650.
        var covar = CalcR(b, "naic.covariance", "RBC after covariance", summary.RbcAfterCovarianceBeforeOperationalRisk,
            "{0}+{7}+SQRT(({1}+{4})^2+({2}+{6})^2+{3}^2+{5}^2+{8}^2)", allocated, ExplanationFormat.Amount,
            "C-0 + C-4a + √((C-1o + C-3a)² + (C-1cs + C-3c)² + C-2² + C-3b² + C-4b²)",
            covRef, ["RbcAfterCovarianceBeforeOperationalRisk"], "", null,
            1d, "Rounding to whole currency units", "The RBC forms are completed in whole currency units");
        var opFactor = FactorInput(b, table, "naic.op.factor", "Operational-risk factor", "L-LR031-OPERATIONAL-RISK", ExplanationFormat.Percent);
        var grossOp = CalcR(b, "naic.op.gross", "Gross operational risk", summary.GrossOperationalRisk,
            "{0}*{1}", [covar, opFactor], ExplanationFormat.Amount, "RBC after covariance × operational-risk factor",
            Regulation.Naic.LifeOperationalRisk(year), ["GrossOperationalRisk"], "", null,
            1d, "Rounding to whole currency units", "The RBC forms are completed in whole currency units");
        // The source label depends on the input mode; the amount is the same
        // capital.SubsidiaryC4aOffset in both cases.
        var offset = b.Input("naic.op.offset", "Subsidiary operational-risk offset",
            capital.SubsidiaryC4aOffset, ExplanationFormat.Amount,
            summary.InputMode == NaicInputMode.Workpapers
                ? "NAIC tab, subsidiary operational-risk offset"
                : "Company records input, subsidiary C-4a offset");
        // Example: gross 20, C-4a after tax 15 and offset 10 give MAX(0, 20 − 25) = 0, so a large
        // offset never makes operational risk negative.
        var net = CalcR(b, "naic.op.net", "Net operational risk", summary.NetOperationalRisk,
            "MAX(0,{0}-({1}+{2}))", [grossOp, post[NaicRiskComponent.C4a], offset], ExplanationFormat.Amount,
            "Gross operational risk − (C-4a after tax + subsidiary offset), not below zero",
            Regulation.Naic.LifeOperationalRisk(year), ["NetOperationalRisk"], "", null,
            1d, "Rounding to whole currency units", "The RBC forms are completed in whole currency units");
        // The shortfall and its multiplier are separate inputs so the adjustment below can show
        // both operands.
        var shortfall = b.Input("naic.ag48.shortfall", "AG 48 primary-security shortfall",
            capital.PrimarySecurityShortfall, ExplanationFormat.Amount,
            summary.InputMode == NaicInputMode.Workpapers ? "NAIC tab, primary-security shortfall" : "Company records input, primary-security shortfall",
            Regulation.Naic.LifePrimarySecurity(year));
        var ps = FactorInput(b, table, "naic.ag48.multiplier", "Shortfall multiplier", "L-LR031-PRIMARY-SECURITY-MULTIPLIER", ExplanationFormat.Factor);
        var ps48 = CalcR(b, "naic.ag48.adjustment", "Primary-security shortfall adjustment",
            summary.PrimarySecurityShortfallAdjustment, "{0}*{1}", [shortfall, ps], ExplanationFormat.Amount,
            "Shortfall × multiplier", Regulation.Naic.LifePrimarySecurity(year), ["PrimarySecurityShortfallAdjustment"], "", null,
            1d, "Rounding to whole currency units", "The RBC forms are completed in whole currency units");
        // The key covar is reused here, so the covariance amount counts once in the total
        // alongside the net operational risk and the shortfall adjustment.
        var total = CalcR(b, "naic.total", "Total RBC after covariance", summary.TotalRbcAfterCovariance,
            "{0}+{1}+{2}", [covar, net, ps48], ExplanationFormat.Amount,
            "RBC after covariance + net operational risk + shortfall adjustment", aclRef, ["TotalRbcAfterCovariance"], "", null,
            1d, "Rounding to whole currency units", "The RBC forms are completed in whole currency units");
        // Example: a total of 700 with an ACL factor of 0.5 gives 350.
        var acl = CalcR(b, "naic.acl", "Authorized Control Level RBC", summary.AuthorizedControlLevelRbc,
            "{0}*{1}", [total, aclInput], ExplanationFormat.Amount,
            "Total RBC after covariance × ACL factor", aclRef, ["AuthorizedControlLevelRbc"], "", null,
            1d, "Rounding to whole currency units", "The RBC forms are completed in whole currency units");
        // This stays null, and CapitalKeys gets no tax-sensitivity key, unless every component has
        // a pre-tax step.
        string? taxAcl = null;
        if (pre.Count == 9)
        {
            // The nine pre-tax keys in enum order, with the ACL factor appended as {9}, reuse the
            // covariance shape on pre-tax amounts and leave out operational risk and the
            // shortfall.
            var prePost = System.Linq.Enumerable.ToList(
                System.Linq.Enumerable.Append(
                    System.Linq.Enumerable.Select(Enum.GetValues<NaicRiskComponent>(), x => pre[x]),
                    aclInput));
            taxAcl = CalcR(b, "naic.taxsens.acl", "Tax-sensitivity ACL RBC", summary.TaxSensitivityAuthorizedControlLevelRbc,
                "({0}+{7}+SQRT(({1}+{4})^2+({2}+{6})^2+{3}^2+{5}^2+{8}^2))*{9}", prePost, ExplanationFormat.Amount,
                "Covariance of the pre-tax components × ACL factor (no operational risk or shortfall)",
                Regulation.Naic.LifeTaxSensitivity(year), ["TaxSensitivityAuthorizedControlLevelRbc"], "", null,
                1d, "Rounding to whole currency units", "The RBC forms are completed in whole currency units");
        }
        // The true flag marks the ACL amounts as published, so the action-level steps can build on
        // the acl key.
        return new CapitalKeys(acl, taxAcl, true,
            Regulation.Naic.LifeActionLevels(year),
            Regulation.Naic.LifeTotalAdjustedCapital(year),
            "L-LR035-MCL-MULTIPLIER", "L-LR035-RAL-MULTIPLIER",
            "L-LR035-CAL-MULTIPLIER");
    }
    /// <summary>The after-tax amount the engine used, per component.</summary>
    private static double SummaryPostTax(NaicRbcSummary s, NaicRiskComponent component, NaicComponentResult row) =>
        s.WholeFormulaStatus == NaicCalculationStatus.Complete
            ? row.PostTaxAmount
            : component switch
            {
                NaicRiskComponent.C0 => s.C0PostTax,
                NaicRiskComponent.C1o => s.C1oPostTax,
                NaicRiskComponent.C1cs => s.C1csPostTax,
                NaicRiskComponent.C2 => s.C2PostTax,
                NaicRiskComponent.C3a => s.C3aPostTax,
                NaicRiskComponent.C3b => s.C3bPostTax,
                NaicRiskComponent.C3c => s.C3cPostTax,
                NaicRiskComponent.C4a => s.C4aPostTax,
                _ => s.C4bPostTax
            };
    /// <summary>
    /// Builds the P/C chain in this order: R0 to Rcat, the PR017/PR018 concentration factors, the
    /// PR033 combined ratio, then covariance. It hands off to AddOperationalAndAcl for operational
    /// risk and ACL.
    /// </summary>
    private static CapitalKeys AddPcCapitalSteps(
        ExplanationBuilder b, NaicRbcCalculationPackage pkg, FactorTable table, int year)
    {
        var summary = pkg.Summary;
        var capital = pkg.PropertyCasualtyCapital;
        // Unlike the life chain, P/C also requires the engine's control check to pass before any
        // component amount is published.
        var complete = Complete(capital.Status) && capital.ControlPassed;
        b.Group("Risk components", "P/C components R0 to Rcat (see the P/C component table for the lines behind each).");
        var components = new List<string>();
        foreach (var component in Enum.GetValues<NaicPcRiskComponent>())
        {
            // The amount comes from the summary rather than the component row; any value not
            // matched earlier falls to Rcat.
            var value = component switch
            {
                NaicPcRiskComponent.R0 => summary.PcR0, NaicPcRiskComponent.R1 => summary.PcR1,
                NaicPcRiskComponent.R2 => summary.PcR2, NaicPcRiskComponent.R3 => summary.PcR3,
                NaicPcRiskComponent.R4 => summary.PcR4, NaicPcRiskComponent.R5 => summary.PcR5,
                _ => summary.PcRcat
            };
            // The row only chooses the Not-applicable reason: missing means not calculated, while
            // present but incomplete means withheld.
            var row = pkg.PropertyCasualtyComponents.FirstOrDefault(x => x.RiskComponent == component);
            // Keys are added in enum order, and the covariance formula reads them as {0} = R0 to
            // {6} = Rcat.
            components.Add(complete
                ? b.Input("naic." + component.ToString().ToLowerInvariant(), PcComponentLabel(component), value,
                    ExplanationFormat.Amount, $"P/C component table, {component} (see that row for its make-up)", Regulation.Naic.PcComponents(year), null, "", null, ["Pc" + component])
                : b.NotApplicable("naic." + component.ToString().ToLowerInvariant(), PcComponentLabel(component),
                    row is null ? "The component was not calculated; see NAIC coverage checks." : UnpublishedReason,
                    ExplanationFormat.Amount, null, ["Pc" + component]));
        }
        // PR017/PR018 factors and PR033 combined ratio, as the engine used them.
        b.Input("naic.pc.reserveconcentration", "Reserve concentration factor", summary.PcReserveConcentrationFactor,
            ExplanationFormat.Factor, "PR017: 70% + 30% × largest line's share of reserves (three decimals)", Regulation.Naic.PcReserveRisk(year), null, "", null, ["PcReserveConcentrationFactor"]);
        // The concentration factors and combined ratio are registered whether or not the chain is
        // complete.
        b.Input("naic.pc.premiumconcentration", "Premium concentration factor", summary.PcPremiumConcentrationFactor,
            ExplanationFormat.Factor, "PR018: 70% + 30% × largest line's share of net written premium (three decimals)", Regulation.Naic.PcPremiumRisk(year), null, "", null, ["PcPremiumConcentrationFactor"]);
        b.Input("naic.pc.combinedratio", "Combined ratio", summary.PcCombinedRatio,
            ExplanationFormat.Percent, "PR033: (losses + loss expenses + policyholder dividends) ÷ earned premium + underwriting expenses ÷ net written premium", Regulation.Naic.PcActionLevels(year), null, "", null, ["PcCombinedRatio"]);
        b.Group("Covariance and Authorized Control Level", "PR032: R0 plus the square root of the sum of squares, plus operational risk, × the ACL factor.");
        var aclInput = FactorInput(b, table, "naic.acl.factor", "ACL factor", "P-PR032-ACL-MULTIPLIER", ExplanationFormat.Percent);
        if (!complete)
        {
            // Returns early with the P/C action-level references and PR034 multiplier codes, and
            // computes no covariance.
            return Unpublished(b, Regulation.Naic.PcActionLevels(year), Regulation.Naic.PcTotalAdjustedCapital(year),
                "P-PR034-MCL-MULTIPLIER", "P-PR034-RAL-MULTIPLIER", "P-PR034-CAL-MULTIPLIER");
        }
        // Example: R0 = 10, R1 = 30, R2 = 40 and the rest 0 give 10 + √(900 + 1600) = 10 + 50 =
        // 60.
        var covar = CalcR(b, "naic.covariance", "RBC after covariance", summary.RbcAfterCovarianceBeforeOperationalRisk,
            "{0}+SQRT({1}^2+{2}^2+{3}^2+{4}^2+{5}^2+{6}^2)", components, ExplanationFormat.Amount,
            "R0 + √(R1² + R2² + R3² + R4² + R5² + Rcat²)",
            Regulation.Naic.PcCovariance(year), ["RbcAfterCovarianceBeforeOperationalRisk"], "", null,
            1d, "Rounding to whole currency units", "The RBC forms are completed in whole currency units");
        // P/C has no shortfall adjustment, so the shared helper takes it from here, using the P/C
        // operational-risk code, its references and the PR034 multiplier codes.
        return AddOperationalAndAcl(b, table, summary, covar, aclInput, capital.SubsidiaryC4aOffset,
            "P-PR032-OPERATIONAL-RISK", Regulation.Naic.PcOperationalRisk(year), Regulation.Naic.PcAuthorizedControlLevel(year),
            Regulation.Naic.PcActionLevels(year), Regulation.Naic.PcTotalAdjustedCapital(year),
            "P-PR034-MCL-MULTIPLIER", "P-PR034-RAL-MULTIPLIER", "P-PR034-CAL-MULTIPLIER");
    }
    /// <summary>
    /// Builds the health chain in the same order as P/C: H0 to H4, the XR027 combined ratio,
    /// covariance, then AddOperationalAndAcl.
    /// </summary>
    private static CapitalKeys AddHealthCapitalSteps(
        ExplanationBuilder b, NaicRbcCalculationPackage pkg, FactorTable table, int year)
    {
        var summary = pkg.Summary;
        var capital = pkg.HealthCapital;
        // As with P/C, both the status and the control check must pass before the components are
        // published.
        var complete = Complete(capital.Status) && capital.ControlPassed;
        b.Group("Risk components", "Health components H0 to H4 (see the Health component table for the lines behind each).");
        var components = new List<string>();
        foreach (var component in Enum.GetValues<NaicHealthRiskComponent>())
        {
            // Any value not matched earlier falls to H4.
            var value = component switch
            {
                NaicHealthRiskComponent.H0 => summary.HealthH0, NaicHealthRiskComponent.H1 => summary.HealthH1,
                NaicHealthRiskComponent.H2 => summary.HealthH2, NaicHealthRiskComponent.H3 => summary.HealthH3,
                _ => summary.HealthH4
            };
            var row = pkg.HealthComponents.FirstOrDefault(x => x.RiskComponent == component);
            // The keys go into the list in enum order, and the covariance formula reads them as
            // {0} = H0 to {4} = H4.
            components.Add(complete
                ? b.Input("naic." + component.ToString().ToLowerInvariant(), HealthComponentLabel(component), value,
                    ExplanationFormat.Amount, $"Health component table, {component} (see that row for its lines)", Regulation.Naic.HealthComponents(year), null, "", null, ["Health" + component])
                : b.NotApplicable("naic." + component.ToString().ToLowerInvariant(), HealthComponentLabel(component),
                    row is null ? "The component was not calculated; see NAIC coverage checks." : UnpublishedReason,
                    ExplanationFormat.Amount, null, ["Health" + component]));
        }
        // The combined ratio is registered even when the chain is incomplete.
        b.Input("naic.health.combinedratio", "Combined ratio", summary.HealthCombinedRatio,
            ExplanationFormat.Percent, "XR027: underwriting deductions ÷ total revenue (company records)", Regulation.Naic.HealthActionLevels(year), null, "", null, ["HealthCombinedRatio"]);
        b.Group("Covariance and Authorized Control Level", "XR025: H0 plus the square root of the sum of squares, plus operational risk, × the ACL factor.");
        var aclInput = FactorInput(b, table, "naic.acl.factor", "ACL factor", "H-XR025-ACL-MULTIPLIER", ExplanationFormat.Percent);
        if (!complete)
        {
            // Returns early with the health action-level references and XR027 multiplier codes.
            return Unpublished(b, Regulation.Naic.HealthActionLevels(year), Regulation.Naic.HealthTotalAdjustedCapital(year),
                "H-XR027-MCL-MULTIPLIER", "H-XR027-RAL-MULTIPLIER", "H-XR027-CAL-MULTIPLIER");
        }
        // Example: H0 = 5, H1 = 3, H2 = 4 and H3 = H4 = 0 give 5 + √(9 + 16) = 5 + 5 = 10.
        var covar = CalcR(b, "naic.covariance", "RBC after covariance", summary.RbcAfterCovarianceBeforeOperationalRisk,
            "{0}+SQRT({1}^2+{2}^2+{3}^2+{4}^2)", components, ExplanationFormat.Amount,
            "H0 + √(H1² + H2² + H3² + H4²)",
            Regulation.Naic.HealthCovariance(year), ["RbcAfterCovarianceBeforeOperationalRisk"], "", null,
            1d, "Rounding to whole currency units", "The RBC forms are completed in whole currency units");
        // Hands the health covariance to the shared helper with the XR025 operational-risk code
        // and the XR027 multiplier codes.
        return AddOperationalAndAcl(b, table, summary, covar, aclInput, capital.SubsidiaryC4aOffset,
            "H-XR025-OPERATIONAL-RISK", Regulation.Naic.HealthOperationalRisk(year), Regulation.Naic.HealthAuthorizedControlLevel(year),
            Regulation.Naic.HealthActionLevels(year), Regulation.Naic.HealthTotalAdjustedCapital(year),
            "H-XR027-MCL-MULTIPLIER", "H-XR027-RAL-MULTIPLIER", "H-XR027-CAL-MULTIPLIER");
    }
}
