/*
 * Builds explanation sections for NAIC projection rows and lists the cells that can be explained
 * for each result type. A formula-component row is parsed into a label and, where it can be
 * matched, an opening amount from the calculation package, and then one of five branches records
 * its input and projected amount. Statutory-line and capital-change sections are cached in the
 * context under a scenario, year and line key, so a row with a repeated key reuses its first
 * section. Each builder run adds groups, inputs and calculated values whose returned keys feed
 * later formulas, then sets a headline key before Build.
 */
using MimeNo.Models;
using static MimeNo.Engine.Explanations.ExplanationText;
namespace MimeNo.Engine.Explanations;

/// <summary>Focused explanations for NAIC workbench rows and visible KRS cells.</summary>
public sealed partial class NaicExplainer : IItemExplainer, ICellExplainer
{
    /// <summary>Builds one visible component row of the NAIC projection input/output KRS.</summary>
    private static ExplanationSection BuildProjectionFormulaComponentSection(NaicProjectionFormulaComponentResult row, ExplanationContext ctx)
    {
        NaicRbcCalculationPackage package = Package(ctx);
        // The year is used only to pick the regulation reference in the scale-factor branch.
        int year = Year(package.Summary);
        ExplanationBuilder builder = NewBuilder(ctx);
        // The projection year is compared with zero within 1e-10 rather than exactly, so year 0 is
        // the opening row.
        bool opening = Math.Abs(row.ProjectionYear) <= 1e-10;
        bool fromLineItems = package.Summary.InputMode == NaicInputMode.LineItems;
        // The code is split at the first colon, so "LR033:Xyz" gives prefix "LR033" and component
        // "Xyz". With no colon, IndexOf returns -1 and the whole code is the component. A leading
        // colon gives index 0, which also leaves the prefix empty and keeps the whole code, colon
        // included, as the component.
        string item = (row.ComponentCode ?? string.Empty).Trim();
        int prefixEnd = item.IndexOf(':');
        string prefix = prefixEnd > 0 ? item[..prefixEnd] : string.Empty;
        string component = prefixEnd > 0 ? item[(prefixEnd + 1)..] : item;
        double? finalAmount = null;
        string componentLabel;
        bool isRiskComponent = false;
        // Only codes with no colon are tried as risk components. IsDefined is needed because
        // Enum.TryParse also accepts numeric strings, so "99" would parse to an undefined value
        // without that check.
        if (prefixEnd < 0
            && row.FormulaType == NaicRbcFormulaType.PropertyCasualty
            && Enum.TryParse(item, out NaicPcRiskComponent pc)
            && Enum.IsDefined(pc))
        {
            isRiskComponent = true;
            componentLabel = PcComponentLabel(pc);
            // When the package holds no component for this risk, FirstOrDefault yields null and
            // the amount stays unknown. That keeps the row out of the scale-factor branch.
            finalAmount = package.PropertyCasualtyComponents.FirstOrDefault(x => x.RiskComponent == pc)?.Amount;
        }
        else if (prefixEnd < 0
            && row.FormulaType == NaicRbcFormulaType.Health
            && Enum.TryParse(item, out NaicHealthRiskComponent hc)
            && Enum.IsDefined(hc))
        {
            isRiskComponent = true;
            componentLabel = HealthComponentLabel(hc);
            finalAmount = package.HealthComponents.FirstOrDefault(x => x.RiskComponent == hc)?.Amount;
        }
        else if (prefix == "LR033" || prefix == "PR029" || prefix == "XR026")
        {
            // For these three capital prefixes the opening amount is looked up by the part after
            // the colon. The label keeps the prefix and lowercases the words, for example "LR033 "
            // followed by the lowercased words.
            componentLabel = prefix + " " + Words(component).ToLowerInvariant();
            finalAmount = CapitalAmount(package, component);
        }
        else
        {
            // Other codes get no opening amount, so they can reach only the incomplete branch or
            // one of the last two branches.
            componentLabel = prefix.Length > 0 ? prefix + " " + Words(component).ToLowerInvariant() : Words(component);
        }
        // The year is printed with invariant culture and at most two decimals, so 3 gives "3" and
        // 2.5 gives "2.5".
        builder.Summary(Clip(componentLabel, 80) + " at year " + row.ProjectionYear.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + ".");
        builder.Group(Clip(componentLabel, 90), ProjectionOrigin(opening, fromLineItems));

        // A ScaleOpening input is a multiplier, so it is shown as a factor. This format is used
        // only in the incomplete branch and the two fallback branches, which show the raw input.
        ExplanationFormat format = row.Method == NaicProjectionMethod.ScaleOpening ? ExplanationFormat.Factor : ExplanationFormat.Amount;

        string projectedKey;
        if (!Complete(row.Status))
        {
            // The NAIC sheet does not complete a year when an opening or reconciliation input is
            // incomplete; the KRS must not present the row as evaluable.
            builder.Input("naic.pformula.input", "Projection input", row.InputValue, format,
                "NAIC projection input", cells: ["InputValue"]);
            // The returned key becomes the headline, so an incomplete row's headline is the
            // not-applicable entry.
            projectedKey = builder.NotApplicable("naic.pformula.amount", "Projected amount",
                IncompleteReason, ExplanationFormat.Amount, null, ["ProjectedAmount"]);
        }
        // A later year's amount is the opening amount advanced by the input scale factor;
        // direct amounts and the opening row pass through.
        else if (!opening && row.Method == NaicProjectionMethod.ScaleOpening && row.InputValue.HasValue && finalAmount.HasValue)
        {
            // Trace: an opening amount of 1,000 with a scale factor of 1.05 gives a projected
            // amount of 1,050. The shown value is row.ProjectedAmount, and the formula refers to
            // the keys returned by the two Input calls.
            string openingRef = builder.Input("naic.pformula.opening", "Opening amount", finalAmount,
                ExplanationFormat.Amount, "Opening annual result");
            string factorRef = builder.Input("naic.pformula.input", "Scale factor", row.InputValue,
                ExplanationFormat.Factor, "NAIC projection input for this scenario and year", cells: ["InputValue"]);
            projectedKey = CalcR(builder, "naic.pformula.amount", "Projected amount", row.ProjectedAmount,
                "{0}*{1}", [openingRef, factorRef], ExplanationFormat.Amount, "Opening amount × scale factor",
                isRiskComponent
                    ? row.FormulaType == NaicRbcFormulaType.Health ? Regulation.Naic.HealthComponents(year) : Regulation.Naic.PcComponents(year)
                    : null,
                cells: ["ProjectedAmount"]);
        }
        else if (row.InputValue != null && (isRiskComponent || finalAmount.HasValue))
        {
            // In this branch the projected amount is the input itself, through formula "{0}". It
            // applies to year 0 and to direct amounts, and also to a later ScaleOpening year of a
            // risk component whose opening amount is unknown.
            string inputRef = builder.Input("naic.pformula.input",
                opening ? "Opening amount" : "Direct amount", row.InputValue,
                ExplanationFormat.Amount, opening ? "Opening annual result" : "NAIC projection input for this scenario and year", cells: ["InputValue"]);
            projectedKey = CalcR(builder, "naic.pformula.amount", "Projected amount", row.ProjectedAmount,
                "{0}", [inputRef], ExplanationFormat.Amount, opening ? "Opening amount" : "Direct amount",
                cells: ["ProjectedAmount"]);
        }
        else if (row.InputValue != null)
        {
            // The input has no known opening amount to relate it to, so the projected amount is
            // shown as an input. Its source text is chosen from the component name.
            builder.Input("naic.pformula.input", "Projection input", row.InputValue,
                format, "NAIC projection input or company record", cells: ["InputValue"]);
            projectedKey = builder.Input("naic.pformula.amount", "Projected amount", row.ProjectedAmount,
                ExplanationFormat.Amount, FormulaAuditSource(component, opening, fromLineItems), cells: ["ProjectedAmount"]);
        }
        else
        {
            // The projected amount is still shown. Its source text explains where the value comes
            // from when no input exists.
            builder.NotApplicable("naic.pformula.input", "Projection input",
                "No projection input: the amount is recalculated from the projected line items or checked from other rows.",
                ExplanationFormat.Amount, null, ["InputValue"]);
            projectedKey = builder.Input("naic.pformula.amount", "Projected amount", row.ProjectedAmount,
                ExplanationFormat.Amount, FormulaAuditSource(component, opening, fromLineItems), cells: ["ProjectedAmount"]);
        }

        // Every branch sets projectedKey, so the headline always points at the projected-amount
        // entry.
        builder.Headline(projectedKey);
        return builder.Build();
    }
    /// <summary>
    /// Matching is ordinal on the uppercased component, and the first substring found wins. For
    /// example, "x-trend-test" gives the trend-test text. A name with none of the five substrings
    /// falls back to the general projection origin text.
    /// </summary>
    private static string FormulaAuditSource(string item, bool opening, bool fromLineItems)
    {
        string key = item.ToUpperInvariant();
        if (key.Contains("AGGREGATE-RECONCILIATION", StringComparison.Ordinal))
            return "Projected TAC from the detailed capital lines, checked against the aggregate capital input";
        if (key.Contains("INDEPENDENT-CONTROL", StringComparison.Ordinal))
            return "Projected TAC checked against the independent control input";
        if (key.Contains("COMPANY-RECORDS", StringComparison.Ordinal))
            return "Projected combined ratio from the company records input";
        if (key.Contains("TREND-TEST", StringComparison.Ordinal))
            return "Trend-adjusted TAC of the trend test";
        if (key.Contains("DERIVED-OUTPUTS", StringComparison.Ordinal))
            return "Check of the projected formula outputs";
        return ProjectionOrigin(opening, fromLineItems);
    }

    /// <summary>Builds one projected statutory admission line KRS section.</summary>
    private static ExplanationSection ProjectionStatutoryLineSection(NaicProjectionStatutoryLineResult row, ExplanationContext ctx)
        => ctx.GetOrAdd($"NAIC|pbsline|{row.ScenarioId}|{YearKey(row.ProjectionYear)}|{row.LineId.Trim().ToUpperInvariant()}",
            () => BuildStatutoryLineSection(
                row.LineId,
                row.LineType,
                row.Description,
                row.AdmissionAuthority,
                row.StatementAmount,
                row.NonAdmittedAmount,
                row.CalculatedAdmittedAmount,
                row.ReportedAdmittedAmount,
                row.TacEligibleAmount,
                row.AdmittedDifference,
                row.Status,
                ctx,
                projected: true));

    /// <summary>Builds one capital-change row of the TAC to TAC change schedule KRS.</summary>
    private static ExplanationSection CapitalChangeSection(NaicProjectionCapitalChangeResult row, ExplanationContext ctx)
        => ctx.GetOrAdd("NAIC|pchange|" + row.ScenarioId + "|" + YearKey(row.ProjectionYear),
            () => BuildCapitalChangeSection(row, ctx));

    /// <summary>
    /// Lays out the change schedule in opening, closing and change triples and checks that the TAC
    /// change equals the sum of its three contribution changes.
    /// </summary>
    private static ExplanationSection BuildCapitalChangeSection(NaicProjectionCapitalChangeResult row, ExplanationContext ctx)
    {
        ExplanationBuilder builder = NewBuilder(ctx);
        bool opening = Math.Abs(row.ProjectionYear) <= 1e-10;
        builder.Summary(opening
            ? "Year 0 compares the opening result with itself, so every change is zero."
            : "Change in capital between the previous projection date and this one: each change is closing − opening, and the TAC change is explained by its three contributions.");
        // This text is the stated source of every opening input in the section.
        string previous = opening ? "Opening date (compared with itself)" : "Previous projection date of the same scenario";

        // Never manufacture a change: without both dates' results the changes are unknown.
        if (!Complete(row.Status) || !row.TotalAdjustedCapitalChange.HasValue)
        {
            builder.Group("Capital movement", "");
            // Every schedule key gets a not-applicable entry, so the row's cells are all still
            // covered. The check is ordinal and case-sensitive, so "OpeningCapitalRatio" is
            // formatted as a ratio while "ReconciliationDifference" stays an amount, because its
            // "ratio" letters are lowercase.
            foreach (string key in CapitalChangeKeys)
                builder.NotApplicable("naic.chg." + key.ToLowerInvariant(), Clip(Words(key), 60),
                    "Not calculated: a complete result is needed at both dates; see the coverage note of this row.",
                    key.Contains("Ratio", StringComparison.Ordinal) ? ExplanationFormat.Ratio : ExplanationFormat.Amount,
                    null, [key]);
            // This id is "naic.chg." plus the lowercased key "TotalAdjustedCapitalChange", so it
            // names one of the entries added just above.
            builder.Headline("naic.chg.totaladjustedcapitalchange");
            return builder.Build();
        }

        builder.Group("Capital and surplus", "");
        // The capital and surplus change passes 0.01 as maxAdjustment. The TAC and ACL amounts
        // pass 1 and the ratio passes 0; the value goes straight through to CalcR.
        ChangePair("cs", "capital and surplus", row.OpeningStatutoryCapitalAndSurplus, row.ClosingStatutoryCapitalAndSurplus, row.StatutoryCapitalAndSurplusChange,
            "OpeningStatutoryCapitalAndSurplus", "ClosingStatutoryCapitalAndSurplus", "StatutoryCapitalAndSurplusChange", ExplanationFormat.Amount, 0.01, builder, previous);
        builder.Group("Total Adjusted Capital", "");
        // The change keys returned for the three contributions and for TAC are kept because the
        // reconciliation formula refers to them.
        string taCs = ChangePair("taccs", "TAC capital and surplus", row.OpeningTacCapitalAndSurplusContribution, row.ClosingTacCapitalAndSurplusContribution, row.TacCapitalAndSurplusContributionChange,
            "OpeningTacCapitalAndSurplusContribution", "ClosingTacCapitalAndSurplusContribution", "TacCapitalAndSurplusContributionChange", ExplanationFormat.Amount, maxAdjustment: 1, builder, previous);
        string taOther = ChangePair("tacother", "other TAC adjustments", row.OpeningOtherTacAdjustments, row.ClosingOtherTacAdjustments, row.OtherTacAdjustmentsChange,
            "OpeningOtherTacAdjustments", "ClosingOtherTacAdjustments", "OtherTacAdjustmentsChange", ExplanationFormat.Amount, maxAdjustment: 1, builder, previous);
        string taRounding = ChangePair("tacrounding", "TAC rounding", row.OpeningTacRoundingContribution, row.ClosingTacRoundingContribution, row.TacRoundingContributionChange,
            "OpeningTacRoundingContribution", "ClosingTacRoundingContribution", "TacRoundingContributionChange", ExplanationFormat.Amount, maxAdjustment: 1, builder, previous);
        string tac = ChangePair("tac", "TAC", row.OpeningTotalAdjustedCapital, row.ClosingTotalAdjustedCapital, row.TotalAdjustedCapitalChange,
            "OpeningTotalAdjustedCapital", "ClosingTotalAdjustedCapital", "TotalAdjustedCapitalChange", ExplanationFormat.Amount, maxAdjustment: 1, builder, previous);
        // Trace: a TAC change of 100 with contribution changes of 80, 15 and 5 gives 100 − 80 − 15
        // − 5 = 0. The shown value is the row's own ReconciliationDifference, which is checked
        // against that formula.
        CalcR(builder, "naic.chg.reconciliation", "Reconciliation difference", row.ReconciliationDifference,
            "{0}-{1}-{2}-{3}", [tac, taCs, taOther, taRounding], ExplanationFormat.Amount,
            "TAC change − the three contribution changes (should be zero)", cells: ["ReconciliationDifference"]);

        builder.Group("Authorized Control Level and ratio", "");
        ChangePair("acl", "ACL RBC", row.OpeningAuthorizedControlLevelRbc, row.ClosingAuthorizedControlLevelRbc, row.AuthorizedControlLevelRbcChange,
            "OpeningAuthorizedControlLevelRbc", "ClosingAuthorizedControlLevelRbc", "AuthorizedControlLevelRbcChange", ExplanationFormat.Amount, maxAdjustment: 1, builder, previous);
        ChangePair("ratio", "TAC ÷ ACL ratio", row.OpeningCapitalRatio, row.ClosingCapitalRatio, row.CapitalRatioChange,
            "OpeningCapitalRatio", "ClosingCapitalRatio", "CapitalRatioChange", ExplanationFormat.Ratio, maxAdjustment: 0, builder, previous);
        // ChangePair names its change entry "naic.chg." plus the key, so "tac" makes this headline
        // the TAC change.
        builder.Headline("naic.chg.tac");
        return builder.Build();
    }

    /// <summary>
    /// Explainable cells of NaicRbcSummary, mapped in Cells below.
    /// </summary>
    private static readonly string[] SummaryKeys =
    [
        "SupportedStatutoryExposure", "SupportedAssetCharge", "BaseAssetRiskCharge", "BondPortfolioAdjustment",
        "AssetConcentrationCharge", "CommonStockConcentrationCharge", "HedgeCredit", "C0AssetRiskCharge",
        "C1oAssetRiskCharge", "C1csAssetRiskCharge", "BondPortfolioSizeFactor", "C0PostTax", "C1oPostTax",
        "C1csPostTax", "C2PostTax", "C3aPostTax", "C3bPostTax", "C3cPostTax", "C4aPostTax", "C4bPostTax",
        "RbcAfterCovarianceBeforeOperationalRisk", "GrossOperationalRisk", "NetOperationalRisk",
        "PrimarySecurityShortfallAdjustment", "TotalRbcAfterCovariance", "AuthorizedControlLevelRbc",
        "TotalAdjustedCapital", "TotalAdjustedCapitalRatio", "CapitalRatioDisplay", "ActionLevel",
        "MandatoryControlLevelRbc", "RegulatoryActionLevelRbc", "CompanyActionLevelRbc", "CompanyActionLevelRatio",
        "CompanyActionLevelRatioDisplay", "TaxSensitivityAuthorizedControlLevelRbc", "TaxSensitivityTotalAdjustedCapital",
        "TaxSensitivityTotalAdjustedCapitalRatio", "TaxSensitivityCapitalRatioDisplay", "TaxSensitivityActionLevel",
        "TotalAdjustedCapitalExcludingDeferredTaxAssets", "ExDtaAuthorizedControlLevelRatio", "ExDtaCapitalRatioDisplay",
        "PcR0", "PcR1", "PcR2", "PcR3", "PcR4", "PcR5", "PcRcat", "PcReserveConcentrationFactor",
        "PcPremiumConcentrationFactor", "PcCombinedRatio", "HealthH0", "HealthH1", "HealthH2", "HealthH3", "HealthH4",
        "HealthCombinedRatio", "StatutoryGrossAssets", "StatutoryNonAdmittedAssets", "StatutoryAdmittedAssets",
        "StatutoryTotalLiabilities", "StatutoryCapitalAndSurplus", "StatutoryAssetValuationReserve",
        "StatutoryInterestMaintenanceReserve"
    ];

    /// <summary>
    /// Explainable cells of ProjectionScenarioYearResult. The IMR and AVR roll-forward names at the
    /// end are also in ReserveRollForwardKeys.
    /// </summary>
    private static readonly string[] ProjectionYearKeys =
    [
        "NaicC0PostTax", "NaicC1oPostTax", "NaicC1csPostTax", "NaicC2PostTax", "NaicC3aPostTax", "NaicC3bPostTax",
        "NaicC3cPostTax", "NaicC4aPostTax", "NaicC4bPostTax", "NaicPcR0", "NaicPcR1", "NaicPcR2", "NaicPcR3",
        "NaicPcR4", "NaicPcR5", "NaicPcRcat", "NaicHealthH0", "NaicHealthH1", "NaicHealthH2", "NaicHealthH3",
        "NaicHealthH4", "NaicRbcAfterCovarianceBeforeOperationalRisk", "NaicGrossOperationalRisk",
        "NaicSubsidiaryOperationalRiskOffset", "NaicNetOperationalRisk", "NaicPrimarySecurityShortfallAdjustment",
        "NaicAuthorizedControlLevelRbc", "NaicTotalAdjustedCapital", "NaicCapitalRatio", "NaicCapitalRatioDisplay",
        "NaicActionLevel", "NaicTaxSensitivityCapitalRatio", "NaicExDtaCapitalRatio",
        "NaicTaxSensitivityAuthorizedControlLevelRbc", "NaicTaxSensitivityTotalAdjustedCapital",
        "NaicTotalAdjustedCapitalExcludingDeferredTaxAssets", "NaicTacAclHeadroom", "NaicTacCapitalAndSurplusContribution",
        "NaicTacOtherAdjustmentsContribution", "NaicTacRoundingContribution", "NaicCombinedRatio",
        "NaicStatutoryGrossAssets", "NaicStatutoryNonAdmittedAssets", "NaicStatutoryAdmittedAssets",
        "NaicStatutoryReserveLiabilities", "NaicStatutoryOtherLiabilities", "NaicStatutoryTotalLiabilities",
        "NaicStatutoryCapitalAndSurplus", "NaicStatutoryAssetValuationReserve", "NaicStatutoryInterestMaintenanceReserve",
        "NaicStatutoryTacEligibleAssetValuationReserve", "NaicStatutoryAdmittedDeferredTaxAsset",
        "NaicStatutoryDeferredTaxLiability", "NaicStatutoryNonAdmittedInsuranceAffiliate", "NaicImrOpeningBalance",
        "NaicImrDeferredGains", "NaicImrAmortisation", "NaicImrAmortisationYears", "NaicAvrOpeningBalance",
        "NaicAvrContribution", "NaicAvrCreditLosses", "NaicAvrMaximumReserve", "NaicRealisedInterestGains",
        "NaicRealisedCreditLosses", "NaicReserveTaxRate"
    ];

    /// <summary>
    /// Shared by statement-date and projected statutory lines, so both types expose the same six
    /// cells.
    /// </summary>
    private static readonly string[] StatutoryLineKeys =
    [
        "StatementAmount", "NonAdmittedAmount", "CalculatedAdmittedAmount", "ReportedAdmittedAmount", "TacEligibleAmount", "AdmittedDifference"
    ];

    // Change-schedule keys, in the order of the NAIC Change in Total Adjusted Capital schedule.
    private static readonly string[] CapitalChangeKeys =
    [
        "OpeningStatutoryCapitalAndSurplus", "ClosingStatutoryCapitalAndSurplus", "StatutoryCapitalAndSurplusChange",
        "OpeningTacCapitalAndSurplusContribution", "ClosingTacCapitalAndSurplusContribution", "TacCapitalAndSurplusContributionChange",
        "OpeningOtherTacAdjustments", "ClosingOtherTacAdjustments", "OtherTacAdjustmentsChange",
        "OpeningTacRoundingContribution", "ClosingTacRoundingContribution", "TacRoundingContributionChange",
        "OpeningTotalAdjustedCapital", "ClosingTotalAdjustedCapital", "TotalAdjustedCapitalChange",
        "OpeningAuthorizedControlLevelRbc", "ClosingAuthorizedControlLevelRbc", "AuthorizedControlLevelRbcChange",
        "OpeningCapitalRatio", "ClosingCapitalRatio", "CapitalRatioChange", "ReconciliationDifference"
    ];

    /// <summary>Explainable cells of each result type.</summary>
    public static IReadOnlyDictionary<Type, IReadOnlyList<string>> Cells { get; } = new Dictionary<Type, IReadOnlyList<string>>
    {
        [typeof(NaicRbcSummary)] = SummaryKeys,
        [typeof(NaicAssetChargeResult)] = ["StatutoryCarryingValue", "Factor", "Charge", "DisplayCharge"],
        [typeof(NaicAssetRiskChargeResult)] = ["StatutoryExposure", "BaseFactor", "BaseCharge", "DisplayCharge"],
        [typeof(NaicFormulaLineResult)] = ["Exposure", "AppliedFactor", "PreTaxCharge", "TaxFactor", "TaxEffect", "PostTaxCharge"],
        [typeof(NaicAssetTaxEffectResult)] = ["BaseAmount", "TaxFactor", "TaxEffect"],
        [typeof(NaicComponentResult)] = ["PreTaxAmount", "TaxEffect", "PostTaxAmount", "ExpectedPreTaxAmount", "ExpectedTaxEffect"],
        [typeof(NaicCapitalLineResult)] = ["Amount"],
        [typeof(NaicPcCapitalLineResult)] = ["Amount"],
        [typeof(NaicHealthCapitalLineResult)] = ["Amount"],
        [typeof(NaicStatutoryBalanceSheetLineResult)] = StatutoryLineKeys,
        [typeof(NaicTacBridgeLineResult)] = ["Amount", "PrimaryTacFactor", "PrimaryTacContribution", "SensitivityContribution", "RunningPrimaryTac"],
        [typeof(NaicScheduleReconciliationResult)] = ["CalculatedExposure", "ExpectedExposure", "ExposureDifference", "CalculatedCharge", "ExpectedCharge", "ChargeDifference"],
        [typeof(NaicPcComponentResult)] = ["Amount", "ExpectedAmount", "Difference", "Tolerance"],
        [typeof(NaicHealthComponentResult)] = ["Amount", "ExpectedAmount", "Difference", "Tolerance"],
        [typeof(NaicHealthComponentLineResult)] = ["Amount"],
        [typeof(NaicPcComponentLineResult)] = ["Amount"],
        [typeof(NaicPcUnderwritingLineResult)] =
        [
            "ReserveExposure", "CompanyDevelopmentFactor", "ReserveCompanyRbcPercent", "ReserveBaseRbc",
            "ReserveLossSensitiveDiscount", "ReserveRbcAfterDiscount", "NetWrittenPremium",
            "CompanyAverageLossAndExpenseRatio", "CompanyUnderwritingExpenseRatio", "PremiumCompanyRbcLossExpenseRatio",
            "PremiumBaseRbc", "PremiumLossSensitiveDiscount", "PremiumRbcAfterDiscount"
        ],
        [typeof(ProjectionScenarioYearResult)] = ProjectionYearKeys,
        [typeof(NaicProjectionComponentResult)] = ["InputPreTaxValue", "InputTaxEffectValue", "ProjectedPreTaxAmount", "ProjectedTaxEffect", "ProjectedPostTaxAmount"],
        [typeof(NaicProjectionFormulaComponentResult)] = ["InputValue", "ProjectedAmount"],
        [typeof(NaicProjectionStatutoryLineResult)] = StatutoryLineKeys,
        [typeof(NaicProjectionCapitalChangeResult)] = CapitalChangeKeys
    };

    /// <summary>
    /// Groups cell names by kind across the asset result types in Cells. "Charge" and
    /// "DisplayCharge" belong to NaicAssetChargeResult, and "BaseCharge" belongs to
    /// NaicAssetRiskChargeResult.
    /// </summary>
    private static readonly string[] AssetChargeCells = ["Charge", "DisplayCharge", "BaseCharge"];
    private static readonly string[] AssetValueCells = ["StatutoryCarryingValue", "StatutoryExposure"];
    private static readonly string[] AssetFactorCells = ["Factor", "BaseFactor"];
    private static readonly string[] RiskChargeCells = ["BaseCharge", "DisplayCharge"];

    /// <summary>
    /// The roll-forward subset of ProjectionYearKeys. The comparer is ordinal, so a cell name must
    /// match exactly, including case.
    /// </summary>
    private static readonly HashSet<string> ReserveRollForwardKeys = new(StringComparer.Ordinal)
    {
        "NaicImrOpeningBalance", "NaicImrDeferredGains", "NaicImrAmortisation", "NaicImrAmortisationYears",
        "NaicAvrOpeningBalance", "NaicAvrContribution", "NaicAvrCreditLosses", "NaicAvrMaximumReserve",
        "NaicRealisedInterestGains", "NaicRealisedCreditLosses", "NaicReserveTaxRate"
    };

    /// <summary>One opening → closing → change group of the change schedule; the change cell is calculated as
    /// closing − opening.</summary>
    private static string ChangePair(string key, string label, double? openingValue, double? closingValue, double? change,
        string openingCell, string closingCell, string changeCell, ExplanationFormat format, double maxAdjustment, ExplanationBuilder builder, string previous)
    {
        // Each entry id is built from the key, for example "naic.chg.cs.opening". The opening
        // input's source is the caller's previous-date text.
        string opening = builder.Input("naic.chg." + key + ".opening", Clip("Opening " + label, 60), openingValue, format, previous, cells: [openingCell]);
        string closing = builder.Input("naic.chg." + key + ".closing", Clip("Closing " + label, 60), closingValue, format, "This projection date", cells: [closingCell]);
        // The references are passed as [opening, closing], so "{1}-{0}" is closing minus opening.
        // For example, opening 500 and closing 540 give 40. The returned key is "naic.chg." plus
        // the key, which callers use in the reconciliation formula and the headline.
        return CalcR(builder, "naic.chg." + key, Clip(label + " change", 60), change, "{1}-{0}", [opening, closing], format,
            "Closing − opening", cells: [changeCell], maxAdjustment: maxAdjustment);
    }
}
