/*
 * Turns a NAIC risk-based capital package into explanation steps on an ExplanationBuilder. The
 * chain runs from RBC after covariance through operational risk to Authorized Control Level RBC,
 * then to Total Adjusted Capital and its deferred-tax variants, and ends with the capital ratios
 * and action-level thresholds. Either AddOperationalAndAcl or Unpublished produces a CapitalKeys
 * record, and AddTacAndRatioSteps reads its Published flag, ACL keys and references, so one of
 * them must run first. Steps refer to each other by the string keys the builder returns, and later
 * steps read earlier values back through b.Get and b.Has.
 */
using System.Globalization;
using MimeNo.Models;

namespace MimeNo.Engine.Explanations;

/// <summary>NAIC Risk-Based Capital explanations for the selected formula package.</summary>
public sealed partial class NaicExplainer : IItemExplainer, ICellExplainer
{
    /// <summary>
    /// Used when the statutory result is withheld. It marks the six operational-risk and ACL keys
    /// as not applicable and returns CapitalKeys with null ACL keys and Published false, which
    /// makes AddTacAndRatioSteps withhold TAC and every ratio as well.
    /// </summary>
    static CapitalKeys Unpublished(ExplanationBuilder b, RegulationReference actionLevels, RegulationReference tac,
        string mcl, string ral, string cal)
    {
        // Each tuple pairs an explanation key with the summary field it fills, taken by nameof so
        // a renamed field keeps its cell link, and a display label.
        foreach (var (key, field, label) in new[]
        {
            ("naic.covariance", nameof(NaicRbcSummary.RbcAfterCovarianceBeforeOperationalRisk), "RBC after covariance"),
            ("naic.op.gross", nameof(NaicRbcSummary.GrossOperationalRisk), "Gross operational risk"),
            ("naic.op.net", nameof(NaicRbcSummary.NetOperationalRisk), "Net operational risk"),
            ("naic.total", nameof(NaicRbcSummary.TotalRbcAfterCovariance), "Total RBC after covariance"),
            ("naic.acl", nameof(NaicRbcSummary.AuthorizedControlLevelRbc), "Authorized Control Level RBC"),
            ("naic.taxsens.acl", nameof(NaicRbcSummary.TaxSensitivityAuthorizedControlLevelRbc), "Tax-sensitivity ACL RBC")
        })
            b.NotApplicable(key, label, UnpublishedReason, ExplanationFormat.Amount, null, cells: [field]);
        // The MCL, RAL and CAL factor keys are passed through, but with Published false
        // AddTacAndRatioSteps returns before it adds any factor step that would use them.
        return new CapitalKeys(null, null, false, actionLevels, tac, mcl, ral, cal);
    }

    /// <summary>
    /// Builds the chain from RBC after covariance to ACL RBC; each amount is rounded to whole
    /// currency units before it feeds the next step.
    /// </summary>
    /// <summary>One TAC bridge line's contribution (amount × its TAC factor), as the bridge summed it.</summary>
    static string TacLineRef(ExplanationBuilder b, NaicTacBridgeLineResult line)
        => b.Input("naic.tac.line" + line.Sequence.ToString(CultureInfo.InvariantCulture), Clip(line.Label, 60), line.PrimaryTacContribution, ExplanationFormat.Amount,
            $"TAC bridge line {line.Sequence}: {Amount(line.Amount)} × TAC factor {FactorText(line.PrimaryTacFactor)}");

    /// <summary>
    /// Builds the chain: gross = covariance × operational factor, net = MAX(0, gross − subsidiary
    /// offset), total = covariance + net, ACL = total × ACL factor. Each step is recorded with the
    /// summary's own value and a whole-unit rounding note. Example: covariance 2,000,000 and factor
    /// 3% give gross 60,000; an offset of 75,000 gives net 0, not −15,000; total stays 2,000,000,
    /// and an ACL factor of 0.5 gives 1,000,000. covariance and aclFactor are keys of steps already
    /// on the builder.
    /// </summary>
    static CapitalKeys AddOperationalAndAcl(ExplanationBuilder b, FactorTable table, NaicRbcSummary s, string covariance,
        string aclFactor, double subsidiaryOffset, string operationalKey, RegulationReference operationalRef,
        RegulationReference aclRef, RegulationReference actionLevels, RegulationReference tacRef,
        string mcl, string ral, string cal)
    {
        // FactorInput looks the factor up in the table under operationalKey and returns the step
        // key that the gross formula uses as {1}.
        var riskFactor = FactorInput(b, table, "naic.op.factor", "Operational-risk factor",
            operationalKey, ExplanationFormat.Percent);
        var gross = CalcR(b, "naic.op.gross", "Gross operational risk", s.GrossOperationalRisk, "{0}*{1}", [covariance, riskFactor],
            ExplanationFormat.Amount, "RBC after covariance × operational-risk factor", operationalRef,
            [nameof(NaicRbcSummary.GrossOperationalRisk)], "", null, 1, "Rounding to whole currency units",
            "The RBC forms are completed in whole currency units");
        // The offset is a plain input; only its source wording changes, naming the workpapers when
        // InputMode is Workpapers and company records otherwise.
        var offset = b.Input("naic.op.offset", "Subsidiary operational-risk offset", subsidiaryOffset,
            ExplanationFormat.Amount,
            (s.InputMode == NaicInputMode.Workpapers
                ? "NAIC tab, subsidiary operational-risk offset"
                : "Company records input, subsidiary operational-risk offset"));
        // MAX(0, …) keeps an offset larger than gross operational risk from pulling total RBC
        // below RBC after covariance.
        var net = CalcR(b, "naic.op.net", "Net operational risk", s.NetOperationalRisk, "MAX(0,{0}-{1})", [gross, offset],
            ExplanationFormat.Amount, "Gross operational risk − subsidiary offset, not below zero", operationalRef,
            [nameof(NaicRbcSummary.NetOperationalRisk)], "", null, 1, "Rounding to whole currency units",
            "The RBC forms are completed in whole currency units");
        // Adds the covariance key again, not gross, so operational risk enters the total only
        // through the net amount.
        var total = CalcR(b, "naic.total", "Total RBC after covariance", s.TotalRbcAfterCovariance, "{0}+{1}",
            [covariance, net], ExplanationFormat.Amount, "RBC after covariance + net operational risk", aclRef,
            [nameof(NaicRbcSummary.TotalRbcAfterCovariance)], "", null, 1, "Rounding to whole currency units",
            "The RBC forms are completed in whole currency units");
        var acl = CalcR(b, "naic.acl", "Authorized Control Level RBC", s.AuthorizedControlLevelRbc, "{0}*{1}",
            [total, aclFactor], ExplanationFormat.Amount, "Total RBC after covariance × ACL factor", aclRef,
            [nameof(NaicRbcSummary.AuthorizedControlLevelRbc)], "", null, 1, "Rounding to whole currency units",
            "The RBC forms are completed in whole currency units");
        // The formula {0} just echoes the ACL step, with no rounding note; AddTacAndRatioSteps
        // later divides tax-sensitivity TAC by this key.
        var taxAcl = b.Calc("naic.taxsens.acl", "Tax-sensitivity ACL RBC", s.TaxSensitivityAuthorizedControlLevelRbc,
            "{0}", [acl], ExplanationFormat.Amount,
            "Same as ACL RBC (this formula has no pre-tax variant)", aclRef,
            cells: [nameof(NaicRbcSummary.TaxSensitivityAuthorizedControlLevelRbc)]);
        // Published true together with both ACL keys lets AddTacAndRatioSteps compute the ratios
        // instead of withholding them.
        return new CapitalKeys(acl, taxAcl, true, actionLevels, tacRef, mcl, ral, cal);
    }

    /// <summary>
    /// Builds two groups in order: TAC and its deferred-tax variants, then the ratios and action
    /// levels that divide by ACL. Ratio steps reference the TAC keys created here, so the TAC group
    /// must come first.
    /// </summary>
    static void AddTacAndRatioSteps(ExplanationBuilder b, NaicRbcCalculationPackage pkg, FactorTable table,
        int year, CapitalKeys capital)
    {
        var s = pkg.Summary;
        var formula = s.FormulaType;

        b.Group("Total Adjusted Capital", "Statutory capital and surplus adjusted line by line (TAC bridge table).");
        // tac stays null only on the unpublished branch; the ratio group tests it to decide
        // whether to withhold everything.
        string? tac = null;
        if (!capital.Published)
        {
            foreach (var (key, field, label) in new[]
            {
                ("naic.tac", nameof(NaicRbcSummary.TotalAdjustedCapital), "Total Adjusted Capital"),
                ("naic.tac.sensitivity", nameof(NaicRbcSummary.TaxSensitivityTotalAdjustedCapital), "Tax-sensitivity TAC"),
                ("naic.tac.exdta", nameof(NaicRbcSummary.TotalAdjustedCapitalExcludingDeferredTaxAssets),
                    "TAC excluding deferred tax assets")
            })
                b.NotApplicable(key, label, UnpublishedReason, ExplanationFormat.Amount, null, cells: [field]);
        }
        else
        {
        // Lines with a zero TAC factor contribute nothing and are dropped, so they do not appear
        // as terms. Ordering by Sequence fixes the order of terms in the sum.
        var lines = pkg.TacBridgeLines.OrderBy(x => x.Sequence).Where(x => x.PrimaryTacFactor != 0).ToList();
        // With no weighted lines, TAC is recorded as a single input of the summary value, so the
        // later steps still have a key to reference.
        if (lines.Count > 0)
        {
            var terms = lines.Select(x => TacLineRef(b, x)).ToList();
            // Example: bridge lines of 500,000 × 1.0 and 40,000 × 0.5 give the terms 500,000 and
            // 20,000 and a TAC of 520,000.
            tac = SumR(b, "naic.tac", "Total Adjusted Capital", s.TotalAdjustedCapital, terms,
                "Sum of the TAC bridge contributions", capital.TotalAdjustedCapital,
                [nameof(NaicRbcSummary.TotalAdjustedCapital)], "", 1);
        }
        else
            tac = b.Input("naic.tac", "Total Adjusted Capital", s.TotalAdjustedCapital, ExplanationFormat.Amount,
                "Capital lines of the TAC calculation", capital.TotalAdjustedCapital, null, "", null, [nameof(NaicRbcSummary.TotalAdjustedCapital)]);
        // The four deferred-tax amounts come from the first complete capital line of the matching
        // type; CapitalAmount gives null when no such line exists.
        var dta = b.Input("naic.tac.dta", "Company admitted deferred tax asset",
            CapitalAmount(pkg, "DeferredTaxAssetCompany"), ExplanationFormat.Amount, "TAC capital line: company admitted deferred tax asset");
        var dtl = b.Input("naic.tac.dtl", "Company deferred tax liability",
            CapitalAmount(pkg, "DeferredTaxLiabilityCompany"), ExplanationFormat.Amount, "TAC capital line: company deferred tax liability");
        var dtaSub = b.Input("naic.tac.dtasub", "Subsidiary deferred tax asset",
            CapitalAmount(pkg, "DeferredTaxAssetSubsidiary"), ExplanationFormat.Amount, "TAC capital line: subsidiary deferred tax asset");
        var dtlSub = b.Input("naic.tac.dtlsub", "Subsidiary deferred tax liability",
            CapitalAmount(pkg, "DeferredTaxLiabilitySubsidiary"), ExplanationFormat.Amount, "TAC capital line: subsidiary deferred tax liability");
        // Example: TAC 520,000, company DTA 30,000, company DTL 10,000, subsidiary DTA 5,000 and
        // subsidiary DTL 2,000 give 520,000 − 30,000 + 10,000 − 5,000 + 2,000 = 497,000.
        CalcR(b, "naic.tac.sensitivity", "Tax-sensitivity TAC", s.TaxSensitivityTotalAdjustedCapital,
            "{0}-{1}+{2}-{3}+{4}", [tac, dta, dtl, dtaSub, dtlSub], ExplanationFormat.Amount,
            "TAC − deferred tax assets + deferred tax liabilities (company and subsidiaries)",
            capital.TotalAdjustedCapital, [nameof(NaicRbcSummary.TaxSensitivityTotalAdjustedCapital)],
            "", null, 1, "Rounding to whole currency units", "The RBC forms are completed in whole currency units");
        // Only the company admitted DTA is removed here; with the figures above the result is
        // 490,000.
        CalcR(b, "naic.tac.exdta", "TAC excluding deferred tax assets",
            s.TotalAdjustedCapitalExcludingDeferredTaxAssets,
            "{0}-{1}", [tac, dta], ExplanationFormat.Amount,
            "TAC − company admitted deferred tax asset", capital.TotalAdjustedCapital,
            [nameof(NaicRbcSummary.TotalAdjustedCapitalExcludingDeferredTaxAssets)],
            "", null, 1, "Rounding to whole currency units", "The RBC forms are completed in whole currency units");
        }

        b.Group("Ratio and action level", "TAC ÷ ACL RBC; an action level applies when TAC falls below a multiple of ACL RBC.");
        // tac is null only when Published is false, and a null Acl comes from Unpublished. In
        // either case the nine ratio and level keys are marked not applicable, and the method
        // returns before any multiple is added.
        if (!capital.Published || tac is null || capital.Acl is null)
        {
            // Ratio, action multiples and action level are withheld together with the statutory result.
            foreach (var (key, field, label, format) in new (string Key, string Field, string Label, ExplanationFormat Format)[]
            {
                ("naic.ratio", nameof(NaicRbcSummary.TotalAdjustedCapitalRatio), "TAC ÷ ACL RBC", ExplanationFormat.Ratio),
                ("naic.ratio.cal", nameof(NaicRbcSummary.CompanyActionLevelRatio), "TAC ÷ Company Action Level RBC", ExplanationFormat.Ratio),
                ("naic.mcl", nameof(NaicRbcSummary.MandatoryControlLevelRbc), "Mandatory Control Level RBC", ExplanationFormat.Amount),
                ("naic.ral", nameof(NaicRbcSummary.RegulatoryActionLevelRbc), "Regulatory Action Level RBC", ExplanationFormat.Amount),
                ("naic.cal", nameof(NaicRbcSummary.CompanyActionLevelRbc), "Company Action Level RBC", ExplanationFormat.Amount),
                ("naic.actionlevel", nameof(NaicRbcSummary.ActionLevel), "Action level", ExplanationFormat.Ratio),
                ("naic.taxsens.ratio", nameof(NaicRbcSummary.TaxSensitivityTotalAdjustedCapitalRatio), "Tax-sensitivity TAC ÷ ACL", ExplanationFormat.Ratio),
                ("naic.taxsens.actionlevel", nameof(NaicRbcSummary.TaxSensitivityActionLevel), "Tax-sensitivity action level", ExplanationFormat.Ratio),
                ("naic.exdta.ratio", nameof(NaicRbcSummary.ExDtaAuthorizedControlLevelRatio), "TAC excluding DTA ÷ ACL RBC", ExplanationFormat.Ratio)
            })
                b.NotApplicable(key, label, UnpublishedReason, format, null, cells: [field]);
            return;
        }

        var acl = capital.Acl;
        b.Calc("naic.ratio", "TAC ÷ ACL RBC", s.TotalAdjustedCapitalRatio, "{0}/{1}", [tac, acl],
            ExplanationFormat.Ratio, "Total Adjusted Capital ÷ Authorized Control Level RBC",
            capital.ActionLevels,
            cells: [nameof(NaicRbcSummary.TotalAdjustedCapitalRatio), nameof(NaicRbcSummary.CapitalRatioDisplay)]);
        // The level amounts use the summary's ACL number, not a value read back from the acl step.
        double aclValue = s.AuthorizedControlLevelRbc;

        // A published level wins. Otherwise the level is ACL × the value of the multiple's factor
        // step, and it is null if that step has no value. Example: ACL 1,000,000 with a CAL
        // multiple of 2.0 gives 2,000,000.
        double? LevelValue(string factorKey, double? published) =>
            published ?? aclValue * b.Get(factorKey)?.Value;

        // The three multiples are looked up with the factor keys carried in CapitalKeys, and each
        // becomes the {1} term of its level formula.
        var mclFactor = FactorInput(b, table, "naic.mcl.factor", "Mandatory Control Level multiple",
            capital.MclKey, ExplanationFormat.Factor);
        var ralFactor = FactorInput(b, table, "naic.ral.factor", "Regulatory Action Level multiple",
            capital.RalKey, ExplanationFormat.Factor);
        var calFactor = FactorInput(b, table, "naic.cal.factor", "Company Action Level multiple",
            capital.CalKey, ExplanationFormat.Factor);
        // Only the life and fraternal formula takes the level amounts from the package's
        // action-level record; the other formulas pass null, so LevelValue derives them from ACL.
        bool lifeFraternal = formula == NaicRbcFormulaType.LifeFraternal;
        var mcl = CalcR(b, "naic.mcl", "Mandatory Control Level RBC",
            LevelValue(mclFactor, lifeFraternal ? pkg.ActionLevel.MandatoryControlLevelRbc : null),
            "{0}*{1}", [acl, mclFactor], ExplanationFormat.Amount, "ACL RBC × multiple",
            capital.ActionLevels, [nameof(NaicRbcSummary.MandatoryControlLevelRbc)], "", null, 1,
            "Rounding to whole currency units", "The RBC forms are completed in whole currency units");
        var ral = CalcR(b, "naic.ral", "Regulatory Action Level RBC",
            LevelValue(ralFactor, lifeFraternal ? pkg.ActionLevel.RegulatoryActionLevelRbc : null),
            "{0}*{1}", [acl, ralFactor], ExplanationFormat.Amount, "ACL RBC × multiple",
            capital.ActionLevels, [nameof(NaicRbcSummary.RegulatoryActionLevelRbc)], "", null, 1,
            "Rounding to whole currency units", "The RBC forms are completed in whole currency units");
        var cal = CalcR(b, "naic.cal", "Company Action Level RBC",
            LevelValue(calFactor, lifeFraternal ? pkg.ActionLevel.CompanyActionLevelRbc : null),
            "{0}*{1}", [acl, calFactor], ExplanationFormat.Amount, "ACL RBC × multiple",
            capital.ActionLevels, [nameof(NaicRbcSummary.CompanyActionLevelRbc)], "", null, 1,
            "Rounding to whole currency units", "The RBC forms are completed in whole currency units");
        // Divides by the CAL step rather than ACL. With a CAL multiple of 2.0, a TAC ÷ ACL of 300%
        // reads 150% here.
        b.Calc("naic.ratio.cal", "TAC ÷ Company Action Level RBC", s.CompanyActionLevelRatio,
            "{0}/{1}", new[] { tac, cal }, ExplanationFormat.Ratio, "Total Adjusted Capital ÷ Company Action Level RBC",
            capital.ActionLevels,
            note: "The same capital as TAC ÷ ACL RBC on the scale where 100% is the first action level " +
                  "(the Company Action Level); this is the NAIC figure the dashboard compares with the " +
                  "SCR, ECR, PCR and LICAT coverage ratios.",
            cells: [nameof(NaicRbcSummary.CompanyActionLevelRatio), nameof(NaicRbcSummary.CompanyActionLevelRatioDisplay)]);

        // The action level itself comes from the summary. The rule text is given the level amounts
        // read back from the builder, so a step without a value shows as null there.
        b.Text("naic.actionlevel", "Action level", ActionLevelText(s.ActionLevel),
            ActionRule(s.TotalAdjustedCapital, b.Get(cal)?.Value, b.Get(ral)?.Value, aclValue, b.Get(mcl)?.Value, TrendText(pkg)),
            capital.ActionLevels, cells: [nameof(NaicRbcSummary.ActionLevel)]);
        // The tax-sensitivity pair is added only when a tax ACL key exists and the tax-sensitivity
        // TAC step was recorded; otherwise both are left out.
        if (capital.TaxAcl != null && b.Has("naic.tac.sensitivity"))
        {
            b.Calc("naic.taxsens.ratio", "Tax-sensitivity TAC ÷ ACL", s.TaxSensitivityTotalAdjustedCapitalRatio,
                "{0}/{1}", ["naic.tac.sensitivity", capital.TaxAcl], ExplanationFormat.Ratio,
                "Tax-sensitivity TAC ÷ tax-sensitivity ACL RBC", capital.ActionLevels,
                cells: [nameof(NaicRbcSummary.TaxSensitivityTotalAdjustedCapitalRatio), nameof(NaicRbcSummary.TaxSensitivityCapitalRatioDisplay)]);
            b.Text("naic.taxsens.actionlevel", "Tax-sensitivity action level", ActionLevelText(s.TaxSensitivityActionLevel),
                "Same action-level test applied to the tax-sensitivity TAC and ACL RBC", capital.ActionLevels,
                cells: [nameof(NaicRbcSummary.TaxSensitivityActionLevel)]);
        }
        // Has keeps the ratio from referencing an excluding-DTA step that was never recorded.
        if (b.Has("naic.tac.exdta"))
            b.Calc("naic.exdta.ratio", "TAC excluding DTA ÷ ACL RBC", s.ExDtaAuthorizedControlLevelRatio,
                "{0}/{1}", ["naic.tac.exdta", acl], ExplanationFormat.Ratio,
                "TAC excluding deferred tax assets ÷ ACL RBC", capital.ActionLevels,
                cells: [nameof(NaicRbcSummary.ExDtaAuthorizedControlLevelRatio), nameof(NaicRbcSummary.ExDtaCapitalRatioDisplay)]);
    }

    /// <summary>
    /// Picks the capital-line collection by formula type, using CapitalLines for any type other
    /// than property-casualty and health. It matches the line type by its enum name and requires a
    /// complete status; the first match wins, and no match gives null.
    /// </summary>
    static double? CapitalAmount(NaicRbcCalculationPackage pkg, string lineType)
    {
        return pkg.Summary.FormulaType switch
        {
            NaicRbcFormulaType.PropertyCasualty => pkg.PropertyCasualtyCapitalLines
                .FirstOrDefault(x => Complete(x.Status) && x.LineType.ToString() == lineType)?.Amount,
            NaicRbcFormulaType.Health => pkg.HealthCapitalLines
                .FirstOrDefault(x => Complete(x.Status) && x.LineType.ToString() == lineType)?.Amount,
            _ => pkg.CapitalLines.FirstOrDefault(x => Complete(x.Status) && x.LineType.ToString() == lineType)?.Amount
        };
    }

    /// <summary>
    /// States the comparison against all four thresholds and appends the trend note only when it is
    /// not blank.
    /// </summary>
    static string ActionRule(double tac, double? cal, double? ral, double acl, double? mcl, string trend) =>
        $"TAC {Amount(tac)} compared with Company Action Level {Amount(cal)}, Regulatory Action Level {Amount(ral)}, " +
        $"Authorized Control Level {Amount(acl)} and Mandatory Control Level {Amount(mcl)}: the highest level that " +
        $"TAC falls below applies." +
        (string.IsNullOrWhiteSpace(trend) ? "" : " " + trend);

    /// <summary>
    /// Reads the trend-test flag from the capital record for the formula type and returns an empty
    /// string when it was not triggered. Only the default branch adds the marginal decrease to its
    /// note.
    /// </summary>
    static string TrendText(NaicRbcCalculationPackage pkg) => pkg.Summary.FormulaType switch
    {
        NaicRbcFormulaType.PropertyCasualty =>
            pkg.PropertyCasualtyCapital.TrendTestTriggered ? "The PR033 trend test was triggered." : "",
        NaicRbcFormulaType.Health =>
            pkg.HealthCapital.TrendTestTriggered ? "The XR027 trend test was triggered." : "",
        _ => pkg.ActionLevel.TrendTestTriggered
            ? "The LR035 trend test was triggered: TAC less the margin decrease " +
              $"{Amount(pkg.ActionLevel.MarginalDecrease)} is below the trigger."
            : ""
    };

    /// <summary>
    /// Looks up or adds the section in the context under a key built from the risk component,
    /// passing the builder as a delegate rather than a finished section.
    /// </summary>
    static ExplanationSection LifeComponentSection(NaicComponentResult row, ExplanationContext ctx) =>
        ctx.GetOrAdd($"NAIC|component|{row.RiskComponent}", () => BuildLifeComponentSection(row, ctx));
}
