/*
 * Turns a line-item snapshot of assets, liabilities, derivatives and NAIC tab entity amounts into
 * the input workpapers of one NAIC risk-based-capital formula: life, health, or property and
 * casualty. Build is the entry point. It builds the factor pack, resets the working view's
 * workpaper collections and derives a statutory balance sheet. That balance sheet sets capital and
 * surplus, deferred tax amounts, non-admitted insurance affiliates and the TAC-eligible asset
 * valuation reserve on the derived run. Build then dispatches to a single formula builder, which
 * reads those totals for its capital lines. Property-casualty and health asset charges share a
 * charge record, a top-ten issuer concentration step and a publishing step, while life maps each
 * asset to a schedule classification. Amounts pass through R, which rounds to whole units and
 * turns non-finite values into zero.
 */
using MimeNo.Models;

namespace MimeNo.Engine.Naic;

/// <summary>
/// Derives the NAIC life, health and P&amp;C workpapers from Assets, Liabilities and NAIC.
/// </summary>
internal static class NaicLineItemDerivation
{
    /// <summary>
    /// Source text stamped on most derived lines, and used as the classification source on every
    /// published asset charge.
    /// </summary>
    internal const string LineItemSource = "Derived from Assets/Liabilities NAIC_ columns";
    internal const string EntitySource = "NAIC tab entity amounts";
    private const string AssetPageReference = "Annual Statement — Assets";
    /// <summary>
    /// Statement reference written on every liability line that AddLiability adds to the derived
    /// balance sheet.
    /// </summary>
    private const string LiabilityPageReference = "Annual Statement — Liabilities, Surplus and Other Funds";

    /// <summary>
    /// Fills the property-casualty workpapers: R0 to R5 component lines, one underwriting line per
    /// P&amp;C catalog product, the PR029 capital lines and an optional reconciliation control. It
    /// must run after BuildStatutoryBalanceSheet, because the capital lines read CapitalAndSurplus,
    /// the deferred tax totals and NonAdmittedInsuranceAffiliates from the derived run.
    /// </summary>
    private static void BuildPropertyCasualty(NaicDerivedRun derived)
    {
        var run = derived.Run;
        var snapshot = derived.Snapshot;
        var entity = snapshot.Entity;
        var pack = derived.Pack;
        // Every asset becomes a charge record; types with no P&C mapping get a "None" record with
        // a zero factor, so they still appear among the published asset charges with a zero
        // charge.
        var charges = snapshot.Assets.Select(x => PcAssetCharge(x, pack))
            .Where(x => x is not null).Select(x => x!).ToList();
        // Concentration has to be applied before publishing and before the component sums below,
        // since both read the ConcentrationCharge that this step sets.
        ApplyConcentration(charges, pack.Factor("P-CONCENTRATION-CAP"));
        PublishAssetCharges(derived, charges, "P&C");
        // Totals base plus concentration charge for one component; for example, R2 charges of 100
        // + 0 and 50 + 50 give 200.
        double Sum(string component) => charges.Where(x => x.Component == component)
            .Sum(x => x.BaseCharge + x.ConcentrationCharge);
        double r0 = Sum("R0");
        // Derivative assets are not asset rows, so they are rounded and charged here at their own
        // factor on top of the R1 asset charges.
        double r1 = Sum("R1") + R(snapshot.DerivativeAssets) * pack.Factor("P-R1-DERIVATIVE");
        double r2 = Sum("R2");
        // Reinsurance combines the base charges of Reinsurance-bucket asset rows with the NAIC tab
        // recoverables, floored at zero and rounded before the factor. Only base charges are
        // summed; PcAssetCharge never marks these buckets as concentration-eligible.
        double reinsurance = charges.Where(x => x.Bucket == "Reinsurance")
            .Sum(x => x.BaseCharge) + R(System.Math.Max(0, entity.ReinsuranceRecoverables)) * pack.Factor("P-R3-REINSURANCE-RECOVERABLE");
        double otherCredit = charges.Where(x => x.Bucket == "OtherCredit")
            .Sum(x => x.BaseCharge) + R(System.Math.Max(0, entity.OtherReceivables)) * pack.Factor("P-R3-OTHER-RECEIVABLE");
        // The same health underwriting figures feed the health and life builders. Here only the
        // premium parts reach R5; the disability and long-term care reserve parts are not used.
        var health = HealthUnderwriting(snapshot.Liabilities, entity, pack);
        double healthPremium = health.Medical + health.DisabilityPremium + health.LongTermCarePremium;
        // A&H claim reserves take the full statutory reserve of every health product, not the
        // claims-reserve share; the factor is applied when the line is published.
        double healthReserve = snapshot.Liabilities.Where(x => x.Product.IsHealth()).Sum(x => x.StatutoryReserve);
        // Publish floors each amount at zero and rounds it, so a negative sum is published as 0.
        Publish(NaicPcComponentLineType.R0Total, "PR030", "R0 — affiliated investments", r0, LineItemSource);
        Publish(NaicPcComponentLineType.R1Total, "PR030", "R1 — fixed income incl. concentration", r1, LineItemSource);
        Publish(NaicPcComponentLineType.R2Total, "PR030", "R2 — equity incl. concentration", r2, LineItemSource);
        Publish(NaicPcComponentLineType.OtherCreditRbc, "PR031", "R3 — other credit", otherCredit, LineItemSource);
        Publish(NaicPcComponentLineType.ReinsuranceRecoverableRbc, "PR031", "R3/R4 — reinsurance recoverables", reinsurance, LineItemSource);
        // These lines are published at zero so the workpaper always has the line, even though this
        // derivation has no data for it.
        Publish(NaicPcComponentLineType.HealthCreditRisk, "PR031", "R3 — health credit", 0, LineItemSource);
        Publish(NaicPcComponentLineType.ExcessivePremiumGrowthReserve, "PR031", "R4 — excessive growth", 0, "Not derived (no prior-year premium history)");
        Publish(NaicPcComponentLineType.AccidentHealthClaimsReserve, "PR031", "R4 — A&H claim reserves", healthReserve * pack.Factor("P-R4-HEALTH-CLAIM-RESERVE"), LineItemSource);
        // The guard repeats the floor-and-round that Publish applies, so lineage is attributed
        // only when a non-zero amount was actually published. For example, a reserve of 400 with a
        // factor of 0 publishes 0 and records no contribution.
        if (R(System.Math.Max(0, healthReserve * pack.Factor("P-R4-HEALTH-CLAIM-RESERVE"))) > 0)
            derived.Contribute(snapshot.Liabilities.Where(x => x.Product.IsHealth()), x => x.StatutoryReserve,
                $"PC-{NaicPcComponentLineType.AccidentHealthClaimsReserve}", "PR031", "R4", "R4 — A&H claim reserves", "Statutory reserve");
        Publish(NaicPcComponentLineType.ExcessivePremiumGrowthWrittenPremium, "PR032", "R5 — excessive growth", 0, "Not derived (no prior-year premium history)");
        Publish(NaicPcComponentLineType.NetHealthPremiumRbc, "PR032", "R5 — health premium risk", healthPremium, LineItemSource);
        // Contributions are attributed to the six health products that make up healthPremium
        // (medical, Medicare supplement, dental and other through Medical, plus disability and
        // long-term care premium), measured by annual premium.
        if (R(System.Math.Max(0, healthPremium)) > 0)
            derived.Contribute(snapshot.Liabilities.Where(x => x.Product is NaicProduct.HealthComprehensiveMedical or NaicProduct.HealthMedicareSupplement
                    or NaicProduct.HealthDentalVision or NaicProduct.HealthDisabilityIncome or NaicProduct.HealthLongTermCare
                    or NaicProduct.HealthOther),
                x => x.AnnualPremium, $"PC-{NaicPcComponentLineType.NetHealthPremiumRbc}", "PR032", "R5", "R5 — health premium risk", "Annual premium");
        Publish(NaicPcComponentLineType.HealthStabilizationReserve, "PR032", "R5 — health premium stabilization", 0, LineItemSource);
        Publish(NaicPcComponentLineType.CatastropheRisk, "PR027", "Rcat — catastrophe risk", entity.CatastropheRisk, EntitySource);
        // When property lines exist but Rcat on the NAIC tab is zero or negative, only an
        // informational note is added; the zero catastrophe line is still published.
        if (entity.CatastropheRisk <= 0d && snapshot.Liabilities.Any(x => x.Product is NaicProduct.PcHomeowners or NaicProduct.PcCommercialMultiPeril or NaicProduct.PcSpecialProperty or NaicProduct.PcReinsuranceProperty))
            derived.Notes.Add(Info(string.Empty, "Catastrophe risk", "Property lines are present but CatastropheRisk (Rcat) on the NAIC tab is zero; enter the modelled 1-in-100 net catastrophe charge."));
        // P&C line experience is keyed by line. Rows without a line or on non-P&C lines are
        // dropped, the first row wins when a line appears twice, and a missing NaicLineItems gives
        // an empty map.
        var experience = (run.NaicLineItems?.PcLineExperience ?? []).Where(x => x.Line.HasValue && x.Line.Value.IsPropertyCasualty())
            .GroupBy(x => x.Line!.Value).ToDictionary(x => x.Key, x => x.First());
        double schedulePremiums = 0, schedulePremiumLosses = 0;
        double expenseAmount = 0;
        // One underwriting line is written for each catalog product that has a P&C line code, even
        // when no liability rows carry that product; such lines carry zero reserve and premium.
        foreach (var product in NaicLineItemCatalog.Products.Where(x => x.PcLineCode.Length > 0))
        {
            var rows = snapshot.Liabilities.Where(x => x.Product == product.Value).ToList();
            // The unpaid reserve is statutory reserve times the claims-reserve share clamped to
            // 0..1. A reserve of 1,000 with share 1.4 counts 1,000; with share -0.2 it counts 0.
            double productReserve = R(rows.Sum(x => x.StatutoryReserve * System.Math.Clamp(x.ClaimsReserveShare, 0, 1)));
            double productPremium = R(rows.Sum(x => x.AnnualPremium));
            experience.TryGetValue(product.Value, out var actual);
            // The company development factor and loss ratio are used only when positive. Otherwise
            // the industry-average factor is read from the pack under a key built from the line
            // code.
            double development = actual?.CompanyDevelopmentFactor is > 0d and var d ? d : pack.Factor($"P-PR017-{product.PcLineCode}-INDUSTRY-AVG-DEVELOPMENT");
            double lossRatio = actual?.CompanyLossAndExpenseRatio is > 0d and var l ? l : pack.Factor($"P-PR018-{product.PcLineCode}-INDUSTRY-AVG-LOSS-RATIO");
            // A company expense ratio is accepted only in 0..4, and NaN fails the pattern. The
            // fallback is the entity PcExpenseRatio clamped to 0..4, or 0.30 when that is
            // non-finite; an entity value of 5 gives 4.
            double expense = actual?.CompanyExpenseRatio is >= 0d and <= 4d and var e ? e : System.Math.Clamp(double.IsFinite(entity.PcExpenseRatio) ? entity.PcExpenseRatio : 0.30, 0, 4);
            // The loss-sensitive percent is clamped to 0..1, with null or NaN giving 0. The same
            // value is used for both the direct reserve share and the direct premium share.
            double lossSensitive = actual?.LossSensitivePercent is { } value && double.IsFinite(value) ? System.Math.Clamp(value, 0, 1) : 0;
            run.NaicPcUnderwritingLines.Add(new NaicPcUnderwritingLineInput
            {
                LineCode = product.PcLineCode,
                LineName = product.Text,
                CompanyDevelopmentFactor = development,
                UnpaidLossAndExpenseReserve = productReserve,
                OtherDiscountAmount = 0,
                DirectReserveLossSensitivePercent = lossSensitive,
                AssumedReserveLossSensitivePercent = 0,
                CompanyAverageLossAndExpenseRatio = lossRatio,
                CompanyUnderwritingExpenseRatio = expense,
                NetWrittenPremium = productPremium,
                DirectPremiumLossSensitivePercent = lossSensitive,
                AssumedPremiumLossSensitivePercent = 0,
                Source = actual is null ? "Derived from Assets/Liabilities NAIC_ columns; industry-average development and loss ratio"
                    : "Derived from Assets/Liabilities NAIC_ columns; NAIC tab P&C line experience"
            });
            // These accumulators feed the PR formula input. A premium of 1,000 with loss ratio 0.7
            // and expense ratio 0.25 adds 700 to losses and 250 to expenses.
            schedulePremiums += productPremium;
            schedulePremiumLosses += productPremium * lossRatio;
            expenseAmount += productPremium * expense;
            // Lineage uses the unrounded per-row measure, while the underwriting line holds the
            // rounded product totals.
            derived.Contribute(rows, x => x.StatutoryReserve * System.Math.Clamp(x.ClaimsReserveShare, 0, 1), $"PR017-{product.PcLineCode}", "PR017", "R4",
                $"Reserve risk — {product.Text}", "Unpaid loss and loss-adjustment expense reserve");
            derived.Contribute(rows, x => x.AnnualPremium, $"PR018-{product.PcLineCode}", "PR018", "R5",
                $"Premium risk — {product.Text}", "Annual premium");
        }
        // Earned and written premium are both the summed annual premium. Losses and other
        // underwriting expenses are zeroed when that premium rounds to zero.
        run.NaicPcFormula = new NaicPcFormulaInput
        {
            SubsidiaryC4aOffset = R(System.Math.Max(0, entity.SubsidiaryOperationalRiskOffset)),
            PremiumsEarned = R(schedulePremiums),
            LossesIncurred = R(schedulePremiums) > 0 ? R(schedulePremiumLosses) : 0,
            LossExpensesIncurred = 0,
            OtherUnderwritingExpensesIncurred = R(schedulePremiums) > 0 ? R(expenseAmount) : 0,
            AggregateWriteInsUnderwritingDeductions = 0,
            DividendsToPolicyholders = 0,
            NetWrittenPremiums = R(schedulePremiums),
            Source = "Derived from Assets/Liabilities NAIC_ columns; earned premium = annual premium, losses and LAE = premium x loss ratio"
        };
        // Only capital and surplus may go negative here; the Capital helper floors every other
        // PR029 line at zero.
        Capital(NaicPcCapitalLineType.CapitalAndSurplus, "PR029 line 1", derived.CapitalAndSurplus, "Derived statutory balance sheet");
        Capital(NaicPcCapitalLineType.NonTabularDiscountLosses, "PR029 line 2", entity.NonTabularDiscount, EntitySource);
        Capital(NaicPcCapitalLineType.NonTabularDiscountExpenses, "PR029 line 3", 0, EntitySource);
        Capital(NaicPcCapitalLineType.MedicalLossTabularDiscount, "PR029 line 4", entity.MedicalTabularDiscount, EntitySource);
        Capital(NaicPcCapitalLineType.MedicalExpenseTabularDiscount, "PR029 line 5", 0, EntitySource);
        Capital(NaicPcCapitalLineType.SubsidiaryNonTabularDiscountLosses, "PR029 line 6", 0, EntitySource);
        Capital(NaicPcCapitalLineType.SubsidiaryNonTabularDiscountExpenses, "PR029 line 7", 0, EntitySource);
        Capital(NaicPcCapitalLineType.SubsidiaryMedicalLossTabularDiscount, "PR029 line 8", 0, EntitySource);
        Capital(NaicPcCapitalLineType.SubsidiaryMedicalExpenseTabularDiscount, "PR029 line 9", 0, EntitySource);
        Capital(NaicPcCapitalLineType.SubsidiaryAssetValuationReserve, "PR029 line 10", entity.SubsidiaryAssetValuationReserve, EntitySource);
        Capital(NaicPcCapitalLineType.SubsidiaryDividendLiability, "PR029 line 11", entity.SubsidiaryDividendLiability, EntitySource);
        Capital(NaicPcCapitalLineType.NonAdmittedInsuranceAffiliateCarryingValue, "PR029 line 12", derived.NonAdmittedInsuranceAffiliates, LineItemSource);
        Capital(NaicPcCapitalLineType.SurplusNotes, "PR029 line 14.1", entity.SurplusNotes, EntitySource);
        Capital(NaicPcCapitalLineType.CapitalNotesBeforeLimitation, "PR029 line 14.2", entity.CapitalNotes, EntitySource);
        Capital(NaicPcCapitalLineType.DeferredTaxAssetCompany, "PR029 line 15", derived.AdmittedDeferredTaxAsset, "Derived statutory balance sheet");
        Capital(NaicPcCapitalLineType.DeferredTaxLiabilityCompany, "PR029 line 16", derived.DeferredTaxLiability, "Derived statutory balance sheet");
        Capital(NaicPcCapitalLineType.DeferredTaxAssetSubsidiary, "PR029 line 17", entity.SubsidiaryDeferredTaxAsset, EntitySource);
        Capital(NaicPcCapitalLineType.DeferredTaxLiabilitySubsidiary, "PR029 line 18", entity.SubsidiaryDeferredTaxLiability, EntitySource);
        // The reconciliation control is set only when both expected values are entered; otherwise
        // the empty control from ResetWorkpapers stays. A negative or non-finite tolerance becomes
        // 1.
        if (entity.ExpectedAuthorizedControlLevelRbc is not null && entity.ExpectedTotalAdjustedCapital is not null)
            run.NaicPcCapitalControl = new NaicPcCapitalControlInput
            {
                ExpectedAuthorizedControlLevelRbc = entity.ExpectedAuthorizedControlLevelRbc,
                ExpectedTotalAdjustedCapital = entity.ExpectedTotalAdjustedCapital,
                Tolerance = ValidTolerance(entity.ReconciliationTolerance),
                Source = "NAIC tab — reconciliation to filed RBC"
            };

        // Line ids take the form "PC-" plus the enum name, which is the same id the Contribute
        // calls above build for lineage.
        void Publish(NaicPcComponentLineType type, string schedule, string line, double amount, string source)
            => run.NaicPcComponentLines.Add(new NaicPcComponentLineInput
            {
                LineId = $"PC-{type}", LineType = type, ScheduleCode = schedule, StatementLine = line,
                Amount = R(System.Math.Max(0, amount)), Source = source
            });
        // Capital and surplus keeps its sign; every other line is floored at zero, and all lines
        // are rounded.
        void Capital(NaicPcCapitalLineType type, string reference, double amount, string source)
            => run.NaicPcCapitalLines.Add(new NaicPcCapitalLineInput
            {
                LineId = $"PR029-{type}", LineType = type, StatementReference = reference,
                Amount = type == NaicPcCapitalLineType.CapitalAndSurplus ? R(amount) : R(System.Math.Max(0, amount)), Source = source
            });
    }

    /// <summary>
    /// Maps an asset type to a P&amp;C component (R0 to R3), a bucket, a factor key and
    /// concentration eligibility; the factor is looked up in the pack at once and stored on the
    /// record.
    /// </summary>
    private static DerivedAssetCharge? PcAssetCharge(NaicSnapshotAsset asset, NaicBuiltInFactorPack pack)
    {
        DerivedAssetCharge Make(string component, string bucket, string key, bool concentration)
            => new(asset, component, bucket, key, pack.Factor(key), concentration);
        // The designation class is raised to at least 1, so an asset without a usable designation
        // uses the "P-R2-PREFERRED-1" key and is not concentration-eligible.
        int designationClass = System.Math.Max(1, asset.Designation.DesignationClass());
        // Bonds and preferred stock are concentration-eligible only from class 2, as are common
        // stock, commercial and residential mortgages, real estate and other invested equity.
        // Government-exempt bonds, insured mortgages, cash, affiliates and receivables never are.
        return asset.Type switch
        {
            NaicAssetType.Bond or NaicAssetType.OtherInvestedFixedIncome or NaicAssetType.CollateralLoan =>
                Make("R1", "FixedIncome", "P-R1-BOND-" + BondDesignation(asset), designationClass >= 2),
            NaicAssetType.BondUsGovernmentExempt => Make("R1", "FixedIncome", "P-R1-BOND-EXEMPT", false),
            NaicAssetType.PreferredStock => Make("R2", "Equity", $"P-R2-PREFERRED-{designationClass}", designationClass >= 2),
            NaicAssetType.CommonStockPublic or NaicAssetType.CommonStockPrivate =>
                Make("R2", "Equity", "P-R2-COMMON-STOCK", true),
            NaicAssetType.MortgageCommercial or NaicAssetType.MortgageResidential =>
                Make("R1", "FixedIncome", "P-R1-MORTGAGE", true),
            NaicAssetType.MortgageInsured => Make("R1", "FixedIncome", "P-R1-MORTGAGE", false),
            NaicAssetType.RealEstate => Make("R2", "Equity", "P-R2-REAL-ESTATE", true),
            NaicAssetType.OtherInvestedEquity or NaicAssetType.ResidualTranche or NaicAssetType.RealEstateScheduleBa or NaicAssetType.MortgageScheduleBa =>
                Make("R2", "Equity", "P-R2-OTHER-INVESTED", true),
            NaicAssetType.CashAndShortTerm or NaicAssetType.MoneyMarketFund =>
                Make("R1", "FixedIncome", "P-R1-CASH", false),
            NaicAssetType.AffiliateNonInsurance => Make("R0", "Affiliate", "P-R0-AFFILIATE-NON-INSURANCE", false),
            NaicAssetType.AffiliateInsurance => Make("R0", "Affiliate", "P-R0-AFFILIATE-INSURANCE", false),
            NaicAssetType.ReinsuranceRecoverable => Make("R3", "Reinsurance", "P-R3-REINSURANCE-RECOVERABLE", false),
            NaicAssetType.OtherReceivable => Make("R3", "OtherCredit", "P-R3-OTHER-RECEIVABLE", false),
            _ => new DerivedAssetCharge(asset, "None", "None", "No charge", 0, false)
        };
    }

    /// <summary>
    /// Fills the health workpapers: the asset and credit components, the underwriting components,
    /// the XR027 trend-test inputs, the XR026 capital lines and an optional reconciliation control.
    /// It relies on the balance-sheet totals already set on the derived run.
    /// </summary>
    private static void BuildHealth(NaicDerivedRun derived)
    {
        var run = derived.Run;
        var snapshot = derived.Snapshot;
        var entity = snapshot.Entity;
        var pack = derived.Pack;
        var charges = snapshot.Assets.Select(x => HealthAssetCharge(x, pack)).ToList();
        ApplyConcentration(charges, pack.Factor("H-CONCENTRATION-CAP"));
        PublishAssetCharges(derived, charges, "Health");
        // Every enum member is seeded at zero, so every health component line is published even
        // when nothing feeds it.
        var amounts = Enum.GetValues<NaicHealthComponentLineType>().ToDictionary(x => x, _ => 0d);
        // Buckets are enum names written by HealthAssetCharge; a bucket that does not parse as a
        // member adds nothing. Concentration charges all go to the AssetConcentration line, not to
        // the asset's own bucket.
        foreach (var charge in charges)
            if (Enum.TryParse<NaicHealthComponentLineType>(charge.Bucket, out var type))
            {
                amounts[type] += charge.BaseCharge;
                amounts[NaicHealthComponentLineType.AssetConcentration] += charge.ConcentrationCharge;
            }
        // Entity-level derivative assets, reinsurance recoverables and receivables are added on
        // top of the asset-row charges; the entity amounts are floored at zero and rounded before
        // the factor.
        amounts[NaicHealthComponentLineType.FixedIncomeAssets] += R(snapshot.DerivativeAssets) * pack.Factor("H-H1-DERIVATIVE");
        amounts[NaicHealthComponentLineType.TotalReinsuranceRbc] += R(System.Math.Max(0, entity.ReinsuranceRecoverables)) * pack.Factor("H-H3-REINSURANCE-RECOVERABLE");
        amounts[NaicHealthComponentLineType.TotalOtherReceivablesRbc] += R(System.Math.Max(0, entity.OtherReceivables)) * pack.Factor("H-H3-OTHER-RECEIVABLE");
        var health = HealthUnderwriting(snapshot.Liabilities, entity, pack);
        // The underwriting components are assigned, not added, so they replace anything held for
        // those types.
        amounts[NaicHealthComponentLineType.NetUnderwritingRisk] = health.Medical;
        amounts[NaicHealthComponentLineType.DisabilityIncome] = health.DisabilityPremium + health.DisabilityReserve;
        amounts[NaicHealthComponentLineType.LongTermCare] = health.LongTermCarePremium + health.LongTermCareReserve;
        // Administrative expense goes through the pack's tiered calculation with the two tier keys
        // and boundaries given here.
        amounts[NaicHealthComponentLineType.AdministrativeExpenseRbc] = pack.Tiered(health.AdministrativeExpense,
            (25_000_000, "H-UW-ADMIN-T1"), (double.PositiveInfinity, "H-UW-ADMIN-T2"));
        amounts[NaicHealthComponentLineType.PremiumsSubjectToGuarantyFundAssessments] = health.Premium * pack.Factor("H-UW-GUARANTY-FUND");
        // Each Compute call records lineage for one underwriting line, but only when that line's
        // published amount is positive.
        Compute(NaicHealthComponentLineType.NetUnderwritingRisk, "H2", "Net underwriting risk — medical, Medicare supplement, dental and other",
            x => x.Product is NaicProduct.HealthComprehensiveMedical or NaicProduct.HealthMedicareSupplement or NaicProduct.HealthDentalVision or NaicProduct.HealthOther, x => x.AnnualPremium, "Annual premium");
        Compute(NaicHealthComponentLineType.DisabilityIncome, "H2", "Disability income premium and claim-reserve risk",
            x => x.Product == NaicProduct.HealthDisabilityIncome, x => x.AnnualPremium + x.StatutoryReserve, "Annual premium plus claim reserve");
        Compute(NaicHealthComponentLineType.LongTermCare, "H2", "Long-term care premium and claim-reserve risk",
            x => x.Product == NaicProduct.HealthLongTermCare, x => x.AnnualPremium + x.StatutoryReserve, "Annual premium plus claim reserve");
        Compute(NaicHealthComponentLineType.AdministrativeExpenseRbc, "H4", "Administrative expense risk",
            x => x.Product.IsHealth(), x => x.AnnualExpense, "Annual administrative expense");
        Compute(NaicHealthComponentLineType.PremiumsSubjectToGuarantyFundAssessments, "H4", "Premiums subject to guaranty-fund assessments",
            x => x.Product.IsHealth(), x => x.AnnualPremium, "Annual premium");
        // Lines are written in enum order, floored at zero and rounded. Only ExcessiveGrowthRbc
        // gets the "Not derived" source.
        foreach (var (type, amount) in amounts.OrderBy(x => x.Key))
            run.NaicHealthComponentLines.Add(new NaicHealthComponentLineInput
            {
                LineId = $"H-{type}", LineType = type, ScheduleCode = "XR024/XR025", StatementLine = type.ToString(),
                Amount = R(System.Math.Max(0, amount)), Source = type == NaicHealthComponentLineType.ExcessiveGrowthRbc
                    ? "Not derived (no prior-year premium history)" : LineItemSource
            });
        // Trend-test revenue is health premium, and deductions are the modelled claims (premium
        // times loss ratio) plus administrative expense.
        double premium = health.Premium, claimsAndExpenses = health.Claims + health.AdministrativeExpense;
        // With no health premium, revenue falls back to the premium of all liability rows and
        // deductions drop to zero.
        if (premium <= 0d)
        {
            premium = snapshot.Liabilities.Sum(x => x.AnnualPremium);
            claimsAndExpenses = 0d;
        }
        // If the premium still rounds to zero (for example, 0.4), revenue is forced to 1 with no
        // deductions, and a note says the trend test is not meaningful.
        if (R(premium) <= 0d)
        {
            premium = 1d; claimsAndExpenses = 0d;
            derived.Notes.Add(Info(string.Empty, "Health trend test", "No health premium is available, so the XR027 combined-ratio trend test is not meaningful for this entity."));
        }
        run.NaicHealthFormula = new NaicHealthFormulaInput
        {
            SubsidiaryC4aOffset = R(System.Math.Max(0, entity.SubsidiaryOperationalRiskOffset)),
            TotalRevenue = System.Math.Max(1, R(premium)),
            UnderwritingDeductions = R(System.Math.Max(0, claimsAndExpenses)),
            Source = string.Create(System.Globalization.CultureInfo.InvariantCulture,
                $"{LineItemSource}; revenue = health premium, deductions = premium x HealthLossRatio {HealthLossRatio(entity):P0} + administrative expenses")
        };
        // The XR026 capital lines follow the same sign rule as the other builders: only capital
        // and surplus keeps a negative value.
        Capital(NaicHealthCapitalLineType.CapitalAndSurplus, "XR026 line 1", derived.CapitalAndSurplus, "Derived statutory balance sheet");
        Capital(NaicHealthCapitalLineType.LifeSubsidiaryAssetValuationReserve, "XR026 line 2", entity.SubsidiaryAssetValuationReserve, EntitySource);
        Capital(NaicHealthCapitalLineType.LifeSubsidiaryDividendLiability, "XR026 line 3", entity.SubsidiaryDividendLiability, EntitySource);
        Capital(NaicHealthCapitalLineType.PropertyCasualtySubsidiaryTabularDiscounts, "XR026 line 4", entity.MedicalTabularDiscount, EntitySource);
        Capital(NaicHealthCapitalLineType.PropertyCasualtySubsidiaryNonTabularDiscounts, "XR026 line 5", entity.NonTabularDiscount, EntitySource);
        Capital(NaicHealthCapitalLineType.NonAdmittedInsuranceAffiliateCarryingValue, "XR026 line 6", derived.NonAdmittedInsuranceAffiliates, LineItemSource);
        Capital(NaicHealthCapitalLineType.DeferredTaxAssetCompany, "XR026 line 7", derived.AdmittedDeferredTaxAsset, "Derived statutory balance sheet");
        Capital(NaicHealthCapitalLineType.DeferredTaxLiabilityCompany, "XR026 line 8", derived.DeferredTaxLiability, "Derived statutory balance sheet");
        Capital(NaicHealthCapitalLineType.DeferredTaxAssetSubsidiary, "XR026 line 9", entity.SubsidiaryDeferredTaxAsset, EntitySource);
        Capital(NaicHealthCapitalLineType.DeferredTaxLiabilitySubsidiary, "XR026 line 10", entity.SubsidiaryDeferredTaxLiability, EntitySource);
        // As in the other builders, the reconciliation control needs both expected values;
        // otherwise the reset default remains.
        if (entity.ExpectedAuthorizedControlLevelRbc is not null && entity.ExpectedTotalAdjustedCapital is not null)
            run.NaicHealthCapitalControl = new NaicHealthCapitalControlInput
            {
                ExpectedAuthorizedControlLevelRbc = entity.ExpectedAuthorizedControlLevelRbc,
                ExpectedTotalAdjustedCapital = entity.ExpectedTotalAdjustedCapital,
                Tolerance = ValidTolerance(entity.ReconciliationTolerance),
                Source = "NAIC tab — reconciliation to filed RBC"
            };

        // Records lineage for one health component by feeding the matching liability rows and a
        // per-row measure to Contribute under the line's "H-" id.
        void Compute(NaicHealthComponentLineType type, string component, string description,
            System.Func<NaicSnapshotLiability, bool> feeds, System.Func<NaicSnapshotLiability, double> measure, string measureName)
        {
            // The check repeats the floor-and-round used when the line is published, so no lineage
            // is recorded for a line published as zero.
            if (R(System.Math.Max(0, amounts[type])) <= 0d) return;
            derived.Contribute(snapshot.Liabilities.Where(feeds), measure, $"H-{type}", "XR024/XR025", component, description, measureName);
        }
        void Capital(NaicHealthCapitalLineType type, string reference, double amount, string source)
            => run.NaicHealthCapitalLines.Add(new NaicHealthCapitalLineInput
            {
                LineId = $"XR026-{type}", LineType = type, StatementReference = reference,
                Amount = type == NaicHealthCapitalLineType.CapitalAndSurplus ? R(amount) : R(System.Math.Max(0, amount)), Source = source
            });
    }

    /// <summary>
    /// The health counterpart of PcAssetCharge. Its buckets are health component enum names, so
    /// charges add straight into the component amounts. Insurance affiliates go to H0, real estate
    /// to property and equipment, and receivables to H3; concentration eligibility matches the
    /// P&amp;C mapping.
    /// </summary>
    private static DerivedAssetCharge? HealthAssetCharge(NaicSnapshotAsset asset, NaicBuiltInFactorPack pack)
    {
        DerivedAssetCharge Make(string component, NaicHealthComponentLineType bucket, string key, bool concentration)
            => new(asset, component, bucket.ToString(), key, pack.Factor(key), concentration);
        int designationClass = System.Math.Max(1, asset.Designation.DesignationClass());
        return asset.Type switch
        {
            NaicAssetType.Bond or NaicAssetType.OtherInvestedFixedIncome or NaicAssetType.CollateralLoan =>
                Make("H1", NaicHealthComponentLineType.FixedIncomeAssets, "H-H1-BOND-" + BondDesignation(asset), designationClass >= 2),
            NaicAssetType.BondUsGovernmentExempt => Make("H1", NaicHealthComponentLineType.FixedIncomeAssets, "H-H1-BOND-EXEMPT", false),
            NaicAssetType.PreferredStock => Make("H1", NaicHealthComponentLineType.UnaffiliatedPreferredStock, $"H-H1-PREFERRED-{designationClass}", designationClass >= 2),
            NaicAssetType.CommonStockPublic or NaicAssetType.CommonStockPrivate =>
                Make("H1", NaicHealthComponentLineType.UnaffiliatedCommonStockAndAffiliateMarketValueExcess, "H-H1-COMMON-STOCK", true),
            NaicAssetType.OtherInvestedEquity or NaicAssetType.ResidualTranche or NaicAssetType.RealEstateScheduleBa or NaicAssetType.MortgageScheduleBa =>
                Make("H1", NaicHealthComponentLineType.UnaffiliatedCommonStockAndAffiliateMarketValueExcess, "H-H1-OTHER-INVESTED", true),
            NaicAssetType.MortgageCommercial or NaicAssetType.MortgageResidential =>
                Make("H1", NaicHealthComponentLineType.FixedIncomeAssets, "H-H1-MORTGAGE", true),
            NaicAssetType.MortgageInsured => Make("H1", NaicHealthComponentLineType.FixedIncomeAssets, "H-H1-MORTGAGE", false),
            NaicAssetType.RealEstate => Make("H1", NaicHealthComponentLineType.PropertyAndEquipment, "H-H1-REAL-ESTATE", true),
            NaicAssetType.CashAndShortTerm or NaicAssetType.MoneyMarketFund =>
                Make("H1", NaicHealthComponentLineType.FixedIncomeAssets, "H-H1-CASH", false),
            NaicAssetType.AffiliateNonInsurance => Make("H1", NaicHealthComponentLineType.AffiliatedNonInsurer, "H-H1-AFFILIATE-NON-INSURANCE", false),
            NaicAssetType.AffiliateInsurance => Make("H0", NaicHealthComponentLineType.DirectAffiliatedAlienInsurers, "H-H0-AFFILIATE-INSURANCE", false),
            NaicAssetType.ReinsuranceRecoverable => Make("H3", NaicHealthComponentLineType.TotalReinsuranceRbc, "H-H3-REINSURANCE-RECOVERABLE", false),
            NaicAssetType.OtherReceivable => Make("H3", NaicHealthComponentLineType.TotalOtherReceivablesRbc, "H-H3-OTHER-RECEIVABLE", false),
            _ => new DerivedAssetCharge(asset, "None", "None", "No charge", 0, false)
        };
    }

    /// <summary>
    /// Keeps the designation when its class is positive and otherwise uses "2.B", so an
    /// undesignated bond is charged under the "-BOND-2.B" key. Its clamped class of 1 still leaves
    /// it ineligible for concentration.
    /// </summary>
    private static string BondDesignation(NaicSnapshotAsset asset) => asset.Designation.DesignationClass() > 0 ? asset.Designation : "2.B";

    /// <summary>
    /// Adds a top-ten issuer concentration charge to eligible charges in place, using the cap as a
    /// multiple of exposure.
    /// </summary>
    private static void ApplyConcentration(IReadOnlyList<DerivedAssetCharge> charges, double cap)
    {
        // A non-finite or non-positive cap disables the step, and every ConcentrationCharge stays
        // at zero.
        if (!double.IsFinite(cap) || cap <= 0d) return;
        // Only flagged charges with positive exposure and a non-blank issuer id take part.
        var eligible = charges.Where(x => x.ConcentrationEligible && x.Exposure > 0d && !string.IsNullOrWhiteSpace(x.Asset.IssuerId)).ToList();
        // Issuer ids are trimmed and compared case-insensitively. Issuers are ranked by summed
        // exposure, and ties are broken by name so the top ten are chosen the same way on every
        // run.
        var topTen = eligible.GroupBy(x => x.Asset.IssuerId.Trim(), StringComparer.OrdinalIgnoreCase)
            .Select(x => (Issuer: x.Key, Exposure: x.Sum(y => y.Exposure))).OrderByDescending(x => x.Exposure).ThenBy(x => x.Issuer, StringComparer.OrdinalIgnoreCase)
            .Take(10).Select(x => x.Issuer).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var charge in eligible.Where(x => topTen.Contains(x.Asset.IssuerId.Trim())))
            charge.ConcentrationCharge = R(System.Math.Max(0, System.Math.Min(charge.BaseCharge, cap * charge.Exposure - charge.BaseCharge)));
    }

    /// <summary>
    /// Copies each charge onto its asset lineage and appends one asset charge result row per
    /// charge, labelled with the formula name passed in.
    /// </summary>
    private static void PublishAssetCharges(NaicDerivedRun derived, IEnumerable<DerivedAssetCharge> charges, string formula)
    {
        foreach (var charge in charges)
        {
            var asset = charge.Asset;
            // An asset with no lineage entry still gets a result row; only the lineage update is
            // skipped.
            var lineage = derived.AssetLineage(asset.Id);
            if (lineage is not null)
            {
                lineage.BaseCharge = charge.BaseCharge;
                lineage.ConcentrationCharge = charge.ConcentrationCharge;
            }
            derived.DerivedAssetCharges.Add(new NaicAssetChargeResult
            {
                AssetId = asset.Id, AssetName = asset.Name, SharedAssetClass = asset.SharedAssetClass,
                StatementSchedule = charge.Component, StatementLine = charge.Bucket, AssetCategory = asset.Type.Display(),
                Designation = asset.Designation, IsAffiliate = asset.Type is NaicAssetType.AffiliateNonInsurance or NaicAssetType.AffiliateInsurance,
                IssuerId = asset.IssuerId, AssetConcentrationEligible = charge.ConcentrationEligible,
                FactorKey = charge.FactorKey, FactorPackId = derived.Pack.Pack.FactorPackId,
                StatutoryCarryingValue = charge.Exposure, Factor = charge.Factor, Charge = charge.BaseCharge + charge.ConcentrationCharge,
                ClassificationSource = LineItemSource,
                FactorSource = derived.Pack.Sources.TryGetValue(charge.FactorKey, out var source) ? source : string.Empty,
                Status = NaicCalculationStatus.Complete,
                CoverageNote = charge.ConcentrationCharge > 0d
                    ? $"{formula} {charge.Component} charge incl. top-ten issuer concentration {Fmt(charge.ConcentrationCharge)}. {asset.Basis}"
                    : formula + " " + charge.Component + " charge. " + asset.Basis
            });
        }
    }

    /// <summary>Builds the line-item working view.</summary>
    public static NaicDerivedRun Build(RunModel run, NaicLineItemSnapshot snapshot)
    {
        // Both arguments are required; missing RBC settings are replaced with defaults on the next
        // line.
        ArgumentNullException.ThrowIfNull(run); ArgumentNullException.ThrowIfNull(snapshot);
        var settings = run.NaicRbcSettings ?? new NaicRbcSettingsInput();
        var formula = settings.FormulaType;
        // The factor pack depends on the formula type, the statutory date, the currency conversion
        // rate and any user factor overrides; a missing override list counts as empty.
        var pack = NaicBuiltInFactorPack.Build(formula, snapshot.StatutoryDate, snapshot.UsdToReporting, run.NaicLineItems?.FactorOverrides ?? []);
        var working = run.NaicWorkingView();
        // The working view's settings are replaced. The statutory basis defaults to "US SAP" when
        // blank, and the input mode is marked as line items.
        working.NaicRbcSettings = new NaicRbcSettingsInput
        {
            FormulaType = formula, FormulaYear = 2025, StatutoryValuationDate = snapshot.StatutoryDate,
            FactorPackId = pack.Pack.FactorPackId, EntityName = settings.EntityName, EntityNaicCode = settings.EntityNaicCode,
            StatutoryBasis = string.IsNullOrWhiteSpace(settings.StatutoryBasis) ? "US SAP" : settings.StatutoryBasis,
            Source = LineItemSource, Note = "Line-item working view.", InputMode = NaicInputMode.LineItems
        };
        // Every workpaper collection is replaced with a new one before the pack contents are
        // added, so this build fills them from empty.
        ResetWorkpapers(working);
        working.NaicFactorPacks.Add(pack.Pack);
        foreach (var change in pack.Changes) working.NaicFactorPackChanges.Add(change);
        foreach (var factor in pack.AssetFactors) working.NaicAssetFactors.Add(factor);
        foreach (var factor in pack.FormulaFactors) working.NaicFormulaFactors.Add(factor);
        foreach (var factor in pack.PcFactors) working.NaicPcFactors.Add(factor);
        foreach (var factor in pack.HealthFactors) working.NaicHealthFactors.Add(factor);
        // The shared package lists every snapshot asset at market value in the reporting currency,
        // with the issuer id used as both issuer and issuer group.
        var shared = new CalculationPackage
        {
            Assets = snapshot.Assets.Select(x => new AssetResult
            {
                Id = x.Id, Name = x.Name, AssetClass = x.SharedAssetClass, Issuer = x.IssuerId, IssuerGroup = x.IssuerId,
                Currency = snapshot.ReportingCurrency, BaseCurrency = snapshot.ReportingCurrency, BaseValue = x.MarketValue, LocalBaseValue = x.MarketValue
            }).ToList()
        };
        var derived = new NaicDerivedRun { Run = working, Shared = shared, Snapshot = snapshot, Pack = pack };
        derived.Notes.AddRange(snapshot.Notes);
        derived.Notes.AddRange(pack.Notes);
        // Asset notes are keyed by asset id; if an id repeats, the later asset's basis replaces
        // the earlier one.
        foreach (var asset in snapshot.Assets) derived.AssetNotes[asset.Id] = asset.Basis;
        // Lineage is set up before the balance sheet and formula builders run, since they update
        // it through AssetLineage and Contribute.
        derived.AddLineage();
        // The balance sheet must come before the formula builders, because each one reads the
        // capital, deferred tax, affiliate and AVR totals it sets.
        BuildStatutoryBalanceSheet(derived);
        // Any formula type other than property-casualty and health is built as the life formula.
        switch (formula)
        {
            case NaicRbcFormulaType.PropertyCasualty: BuildPropertyCasualty(derived); break;
            case NaicRbcFormulaType.Health: BuildHealth(derived); break;
            default: BuildLife(derived); break;
        }
        // Runs after the formula builder so the scope note follows that formula's notes.
        NoteLiabilitiesOutsideFormula(derived, formula);
        return derived;
    }

    /// <summary>
    /// Lower ranks win when derivative designations are merged: 0 for the
    /// NAIC_CounterpartyDesignation column, 1 for sources starting with "ICS", and 2 for anything
    /// else.
    /// </summary>
    private static int DesignationRank(string source)
        => source == "NAIC_CounterpartyDesignation" ? 0 : source.StartsWith("ICS", StringComparison.Ordinal) ? 1 : 2;

    /// <summary>
    /// Resets the workpapers of all three formulas, so after a build only the chosen builder's
    /// lines are populated and the others stay empty or at their defaults.
    /// </summary>
    private static void ResetWorkpapers(RunModel working)
    {
        working.NaicFactorPacks = new();
        working.NaicFactorPackChanges = new();
        working.NaicAssetClassifications = new();
        working.NaicAssetFactors = new();
        working.NaicScheduleControls = new();
        working.NaicMortgageExposures = new();
        working.NaicRealEstateExposures = new();
        working.NaicOtherAssetExposures = new();
        working.NaicAffiliateExposures = new();
        working.NaicHedgeCredits = new();
        working.NaicFormulaFactors = new();
        working.NaicFormulaLines = new();
        working.NaicAssetTaxEffects = new();
        working.NaicComponentControls = new();
        working.NaicCapitalLines = new();
        working.NaicWholeFormula = new NaicWholeFormulaInput();
        working.NaicCapitalControl = new NaicCapitalControlInput();
        working.NaicStatutoryBalanceSheetLines = new();
        working.NaicStatutoryBalanceSheetControl = new NaicStatutoryBalanceSheetControlInput();
        working.NaicPcFactors = new();
        working.NaicPcUnderwritingLines = new();
        working.NaicPcComponentLines = new();
        working.NaicPcComponentControls = new();
        working.NaicPcCapitalLines = new();
        working.NaicPcFormula = new NaicPcFormulaInput();
        working.NaicPcCapitalControl = new NaicPcCapitalControlInput();
        working.NaicHealthFactors = new();
        working.NaicHealthComponentLines = new();
        working.NaicHealthComponentControls = new();
        working.NaicHealthCapitalLines = new();
        working.NaicHealthFormula = new NaicHealthFormulaInput();
        working.NaicHealthCapitalControl = new NaicHealthCapitalControlInput();
    }

    /// <summary>
    /// Derives a statutory balance sheet from asset rows, entity amounts and reserve groups, and
    /// keeps the totals on the derived run. Capital and surplus is admitted assets minus
    /// liabilities, and it is also written as its own line.
    /// </summary>
    private static void BuildStatutoryBalanceSheet(NaicDerivedRun derived)
    {
        var run = derived.Run;
        var snapshot = derived.Snapshot;
        var entity = snapshot.Entity;
        var lines = run.NaicStatutoryBalanceSheetLines;
        double admittedTotal = 0, liabilityTotal = 0;
        // One asset line is written per asset type, in enum order, summing the statutory and
        // non-admitted values of that type's rows.
        foreach (var group in snapshot.Assets.GroupBy(x => x.Type).OrderBy(x => x.Key))
        {
            double statement = R(group.Sum(x => x.StatutoryValue));
            // The non-admitted amount is capped at the statement amount: a statement of 100 with
            // 130 non-admitted becomes 100 non-admitted and zero admitted.
            double nonAdmitted = System.Math.Min(statement, R(group.Sum(x => x.NonAdmittedValue)));
            var (reference, authority) = AssetStatementReference(group.Key);
            // Deferred tax assets and insurance affiliates get their own line types; every other
            // asset type is a plain asset line.
            var type = group.Key == NaicAssetType.DeferredTaxAsset ? NaicStatutoryBalanceSheetLineType.DeferredTaxAsset
                : group.Key == NaicAssetType.AffiliateInsurance ? NaicStatutoryBalanceSheetLineType.InsuranceAffiliateAsset
                : NaicStatutoryBalanceSheetLineType.Asset;
            AddAssetLine(lines, $"A-{group.Key}", type, reference, group.Key.Display(), statement, nonAdmitted, authority,
                $"{LineItemSource} ({group.Count():N0} row(s))");
            admittedTotal += statement - nonAdmitted;
            // The admitted DTA collects the admitted part of DTA asset rows here and the NAIC tab
            // DTA below.
            if (group.Key == NaicAssetType.DeferredTaxAsset) derived.AdmittedDeferredTaxAsset += statement - nonAdmitted;
            // The non-admitted carrying value of insurance affiliates feeds the capital line of
            // that name in each formula.
            if (group.Key == NaicAssetType.AffiliateInsurance) derived.NonAdmittedInsuranceAffiliates += nonAdmitted;
        }
        // Entity-level assets are floored at zero and rounded, and are added only when positive;
        // they count as fully admitted.
        AddEntityAsset("A-Derivatives", NaicStatutoryBalanceSheetLineType.Asset, "Annual Statement — Assets — derivatives", "Derivative assets at fair value", snapshot.DerivativeAssets, "SSAP No. 86");
        AddEntityAsset("A-SecuritiesFinancing", NaicStatutoryBalanceSheetLineType.Asset, "Annual Statement — Assets — securities lending / repurchase", "Securities-financing assets", snapshot.FinancingAssets, "SSAP No. 103R");
        AddEntityAsset("A-EntityOther", NaicStatutoryBalanceSheetLineType.Asset, "Annual Statement — Assets — other admitted assets", "Other admitted assets (NAIC tab)", entity.OtherAdmittedAssets, "SSAP No. 4");
        AddEntityAsset("A-EntityReinsurance", NaicStatutoryBalanceSheetLineType.Asset, "Annual Statement — Assets — reinsurance recoverables", "Reinsurance recoverables (NAIC tab)", entity.ReinsuranceRecoverables, "SSAP No. 62R");
        AddEntityAsset("A-EntityReceivables", NaicStatutoryBalanceSheetLineType.Asset, "Annual Statement — Assets — receivables", "Other receivables (NAIC tab)", entity.OtherReceivables, "SSAP No. 6");
        // The NAIC tab DTA is added both to admitted assets and to the derived admitted DTA.
        double dta = R(System.Math.Max(0, entity.AdmittedDeferredTaxAsset));
        if (dta > 0)
        {
            AddAssetLine(lines, "A-EntityDTA", NaicStatutoryBalanceSheetLineType.DeferredTaxAsset,
                "Annual Statement — Assets — net deferred tax asset", "Admitted deferred tax asset (NAIC tab)", dta, 0, "SSAP No. 101", EntitySource);
            admittedTotal += dta; derived.AdmittedDeferredTaxAsset += dta;
        }
        // Liabilities are grouped by reserve family in ordinal order of the family name. Spaces in
        // the id become hyphens, for example "L-Accident-and-health".
        foreach (var group in snapshot.Liabilities.GroupBy(x => ReserveFamily(x.Product)).OrderBy(x => x.Key, StringComparer.Ordinal))
            AddLiability("L-" + group.Key.Replace(' ', '-'), NaicStatutoryBalanceSheetLineType.ReserveLiability,
                group.Key + " reserves", group.Sum(x => x.StatutoryReserve), $"{LineItemSource} ({group.Count():N0} row(s))");
        AddLiability("L-OtherShared", NaicStatutoryBalanceSheetLineType.OtherLiability,
            "Other liabilities (shared valuation)", snapshot.OtherLiabilities, LineItemSource);
        AddLiability("L-Derivatives", NaicStatutoryBalanceSheetLineType.OtherLiability,
            "Derivative liabilities at fair value", snapshot.DerivativeLiabilities, LineItemSource);
        AddLiability("L-SecuritiesFinancing", NaicStatutoryBalanceSheetLineType.OtherLiability,
            "Securities-financing liabilities", snapshot.FinancingLiabilities, LineItemSource);
        AddLiability("L-EntityOther", NaicStatutoryBalanceSheetLineType.OtherLiability,
            "Other statutory liabilities (NAIC tab)", entity.OtherStatutoryLiabilities, EntitySource);
        AddLiability("L-Dividends", NaicStatutoryBalanceSheetLineType.OtherLiability,
            "Policyholder dividend liability (NAIC tab)", entity.PolicyholderDividendLiability, EntitySource);
        // The TAC-eligible AVR is the balance minus the part used in asset adequacy, clamped to
        // between 0 and the balance. AVR 500 with 120 used gives 380; with 700 used it gives 0; a
        // negative AVR gives 0.
        double avrBalance = R(System.Math.Max(0, entity.AssetValuationReserve));
        double avrTac = R(System.Math.Clamp(entity.AssetValuationReserve - System.Math.Max(0, entity.AvrUsedInAssetAdequacy), 0, System.Math.Max(0, entity.AssetValuationReserve)));
        // The AVR line is written even when zero, because AddLiability skips zero values for every
        // other line type only.
        AddLiability("L-AVR", NaicStatutoryBalanceSheetLineType.AssetValuationReserve,
            "Asset valuation reserve (NAIC tab)", avrBalance, EntitySource, tacEligible: avrTac);
        derived.TacEligibleAssetValuationReserve = avrTac;
        // The IMR keeps its sign, so a negative IMR lowers total liabilities and raises capital
        // and surplus.
        AddLiability("L-IMR", NaicStatutoryBalanceSheetLineType.InterestMaintenanceReserve,
            "Interest maintenance reserve (NAIC tab)", entity.InterestMaintenanceReserve, EntitySource, allowNegative: true);
        double dtl = R(System.Math.Max(0, entity.DeferredTaxLiability));
        AddLiability("L-DTL", NaicStatutoryBalanceSheetLineType.DeferredTaxLiability,
            "Deferred tax liability (NAIC tab)", dtl, EntitySource);
        derived.DeferredTaxLiability = dtl;
        derived.AdmittedAssets = R(admittedTotal);
        derived.TotalLiabilities = R(liabilityTotal);
        // Capital and surplus can be negative when liabilities exceed admitted assets; the capital
        // lines in every builder keep that sign.
        derived.CapitalAndSurplus = R(admittedTotal - liabilityTotal);
        lines.Add(new NaicStatutoryBalanceSheetLineInput
        {
            LineId = "CS-CapitalAndSurplus", LineType = NaicStatutoryBalanceSheetLineType.CapitalAndSurplus,
            StatementReference = "Annual Statement — Liabilities, Surplus and Other Funds — capital and surplus",
            Description = "Capital and surplus (admitted assets less liabilities; includes surplus notes)",
            AdmissionTreatment = NaicAdmissionTreatment.NotApplicable, StatementAmount = derived.CapitalAndSurplus,
            Source = "Calculated from the derived statutory balance sheet"
        });
        // A note is added when exactly one of the two reconciliation targets is entered. The
        // summary note mentions absent targets only when neither is entered.
        bool hasControl = entity.ExpectedTotalAdjustedCapital is not null || entity.ExpectedAuthorizedControlLevelRbc is not null;
        if ((entity.ExpectedTotalAdjustedCapital is not null) != (entity.ExpectedAuthorizedControlLevelRbc is not null))
            derived.Notes.Add(Info(string.Empty, "Reconciliation", "Only one of ExpectedAuthorizedControlLevelRbc and ExpectedTotalAdjustedCapital is entered on the NAIC tab, so no reconciliation to the filed RBC report is performed. Enter both, or neither."));
        derived.Notes.Add(Info(string.Empty, "Statutory balance sheet",
            $"Derived US SAP balance sheet: admitted assets {Fmt(derived.AdmittedAssets)}, liabilities {Fmt(derived.TotalLiabilities)}, capital and surplus {Fmt(derived.CapitalAndSurplus)} ({snapshot.ReportingCurrency}).{(hasControl ? string.Empty : " No filed-RBC reconciliation targets were supplied.")}"));

        // Floors and rounds an entity-level amount, skips it when zero, and otherwise adds it as a
        // fully admitted line counted in admitted assets.
        void AddEntityAsset(string id, NaicStatutoryBalanceSheetLineType type, string reference, string description, double amount, string authority)
        {
            double value = R(System.Math.Max(0, amount));
            if (value <= 0) return;
            AddAssetLine(lines, id, type, reference, description, value, 0, authority, EntitySource);
            admittedTotal += value;
        }
        // Adds a liability line and counts it in the liability total. Amounts are floored at zero
        // unless allowNegative is set, and zero lines are skipped except the AVR.
        void AddLiability(string id, NaicStatutoryBalanceSheetLineType type, string description, double amount, string source, double? tacEligible = null, bool allowNegative = false)
        {
            double value = allowNegative ? R(amount) : R(System.Math.Max(0, amount));
            // Abs is used because an IMR passed with allowNegative can be below zero and must
            // still be written.
            if (System.Math.Abs(value) <= 0d && type != NaicStatutoryBalanceSheetLineType.AssetValuationReserve) return;
            lines.Add(new NaicStatutoryBalanceSheetLineInput
            {
                LineId = id, LineType = type, StatementReference = LiabilityPageReference, Description = description,
                AdmissionTreatment = NaicAdmissionTreatment.NotApplicable, StatementAmount = value,
                TacEligibleAmount = tacEligible, Source = source
            });
            liabilityTotal += value;
        }
    }

    /// <summary>
    /// Writes one asset line and picks its admission treatment from the non-admitted amount.
    /// Statement 100 with 30 non-admitted is partially admitted with 70 reported admitted; with 100
    /// or more non-admitted it is non-admitted with 0 admitted; with 0 it is fully admitted.
    /// </summary>
    private static void AddAssetLine(System.Collections.ObjectModel.ObservableCollection<NaicStatutoryBalanceSheetLineInput> lines,
        string id, NaicStatutoryBalanceSheetLineType type, string reference, string description, double statement,
        double nonAdmitted, string authority, string source)
    {
        var treatment = nonAdmitted <= 0d ? NaicAdmissionTreatment.FullyAdmitted
            : nonAdmitted >= statement ? NaicAdmissionTreatment.NonAdmitted : NaicAdmissionTreatment.PartiallyAdmitted;
        lines.Add(new NaicStatutoryBalanceSheetLineInput
        {
            LineId = id, LineType = type, StatementReference = reference, Description = description,
            AdmissionTreatment = treatment, StatementAmount = statement,
            NonAdmittedAmount = treatment == NaicAdmissionTreatment.NonAdmitted ? statement : System.Math.Max(0, nonAdmitted),
            ReportedAdmittedAmount = treatment == NaicAdmissionTreatment.NonAdmitted ? 0 : statement - System.Math.Max(0, nonAdmitted),
            AdmissionAuthority = authority, Source = source
        });
    }

    /// <summary>
    /// Gives the Annual Statement assets caption and the SSAP authority for each asset type; types
    /// not listed fall back to other assets under SSAP No. 4.
    /// </summary>
    private static (string Reference, string Authority) AssetStatementReference(NaicAssetType type) => type switch
    {
        NaicAssetType.Bond or NaicAssetType.BondUsGovernmentExempt => ("Annual Statement — Assets — bonds", "SSAP No. 26R / 43R"),
        NaicAssetType.PreferredStock => ("Annual Statement — Assets — preferred stocks", "SSAP No. 32R"),
        NaicAssetType.CommonStockPublic or NaicAssetType.CommonStockPrivate => ("Annual Statement — Assets — common stocks", "SSAP No. 30R"),
        NaicAssetType.MortgageCommercial or NaicAssetType.MortgageResidential or NaicAssetType.MortgageInsured => ("Annual Statement — Assets — mortgage loans on real estate", "SSAP No. 37"),
        NaicAssetType.RealEstate => ("Annual Statement — Assets — real estate", "SSAP No. 40R"),
        NaicAssetType.RealEstateScheduleBa => ("Annual Statement — Assets — other invested assets (Schedule BA), real estate", "SSAP No. 48"),
        NaicAssetType.OtherInvestedFixedIncome or NaicAssetType.OtherInvestedEquity => ("Annual Statement — Assets — other invested assets (Schedule BA)", "SSAP No. 48 / 21R"),
        NaicAssetType.ResidualTranche => ("Annual Statement — Assets — other invested assets (Schedule BA), residual tranches or interests", "SSAP No. 21R"),
        NaicAssetType.CashAndShortTerm => ("Annual Statement — Assets — cash, cash equivalents and short-term investments", "SSAP No. 2R"),
        NaicAssetType.MoneyMarketFund => ("Annual Statement — Assets — cash equivalents (money market mutual funds, Schedule E Part 2)", "SSAP No. 2R"),
        NaicAssetType.CollateralLoan => ("Annual Statement — Assets — other invested assets (Schedule BA), collateral loans", "SSAP No. 21R"),
        NaicAssetType.MortgageScheduleBa => ("Annual Statement — Assets — other invested assets (Schedule BA), mortgage loans", "SSAP No. 48"),
        NaicAssetType.ContractLoan => ("Annual Statement — Assets — contract loans", "SSAP No. 49"),
        NaicAssetType.AffiliateNonInsurance or NaicAssetType.AffiliateInsurance => ("Annual Statement — Assets — investments in subsidiaries and affiliates", "SSAP No. 97"),
        NaicAssetType.SeparateAccount => ("Annual Statement — Assets — separate account assets", "SSAP No. 56"),
        NaicAssetType.ReinsuranceRecoverable => ("Annual Statement — Assets — amounts recoverable from reinsurers", "SSAP No. 62R"),
        NaicAssetType.OtherReceivable => ("Annual Statement — Assets — receivables", "SSAP No. 6"),
        NaicAssetType.DeferredTaxAsset => ("Annual Statement — Assets — net deferred tax asset", "SSAP No. 101"),
        NaicAssetType.NonAdmittedAsset => ("Annual Statement — Assets — non-admitted assets", "SSAP No. 20"),
        _ => ("Annual Statement — Assets — other assets", "SSAP No. 4")
    };

    /// <summary>
    /// Picks the reserve-family label; the checks run in order, so separate account and annuity
    /// products are named before the life and health tests apply, and anything else is property and
    /// casualty.
    /// </summary>
    private static string ReserveFamily(NaicProduct product)
        => product == NaicProduct.SeparateAccount ? "Separate account"
            : product is NaicProduct.AnnuityPayout or NaicProduct.AnnuityDeferred ? "Annuity"
            : product.IsLife() ? "Life insurance" : product.IsHealth() ? "Accident and health" : "Property and casualty";

    /// <summary>
    /// Fills the life workpapers. In order, it writes asset classifications, derivative and other
    /// exposures, per-schedule tax effects, the insurance formula lines, the whole-formula input
    /// and the LR033 capital lines. Like the other builders, it relies on the balance-sheet totals
    /// already on the derived run.
    /// </summary>
    private static void BuildLife(NaicDerivedRun derived)
    {
        var run = derived.Run;
        var snapshot = derived.Snapshot;
        var entity = snapshot.Entity;
        var pack = derived.Pack;
        // An entity federal tax rate outside 0..1 or non-finite falls back to 0.21.
        double taxRate = ValidRate(entity.FederalTaxRate, 0.21);
        // Collects every schedule and component pair that received an exposure; being a set, each
        // pair yields one tax-effect row however many exposures share it.
        var taxRows = new HashSet<(string Schedule, NaicRiskComponent Component)>();
        // Adds an other-asset exposure only when its floored, rounded value is positive, and
        // records the tax pair only then. The issuer id is set to the exposure id, so each
        // exposure stands as its own issuer.
        void Other(string id, string schedule, string line, string category, NaicRiskComponent component, double exposure,
            string factorKey, string source)
        {
            double value = R(System.Math.Max(0, exposure));
            if (value <= 0) return;
            run.NaicOtherAssetExposures.Add(new NaicOtherAssetExposureInput
            {
                ExposureId = id, StatementSchedule = schedule, StatementLine = line, AssetCategory = category,
                Designation = "Fixed", IssuerId = id, RiskComponent = component, StatutoryExposure = value,
                FactorKey = factorKey, IncludeInScheduleExposure = true, Source = source
            });
            taxRows.Add((schedule, component));
        }
        void Capital(NaicCapitalLineType type, string reference, double amount, string source)
            => run.NaicCapitalLines.Add(new NaicCapitalLineInput
            {
                LineId = $"LR033-{type}", LineType = type, StatementReference = reference,
                Amount = type == NaicCapitalLineType.CapitalAndSurplus ? R(amount) : R(System.Math.Max(0, amount)), Source = source
            });
        // Every asset gets a classification, including the no-charge mapping, and its schedule and
        // component pair is recorded for the tax effects.
        foreach (var asset in snapshot.Assets)
        {
            var mapping = LifeAssetMapping(asset, entity, pack);
            run.NaicAssetClassifications.Add(new NaicAssetClassificationInput
            {
                AssetId = asset.Id, StatementSchedule = mapping.Schedule, StatementLine = mapping.Line,
                AssetCategory = asset.Type.Display(), Designation = asset.Designation,
                IsAffiliate = asset.Type is NaicAssetType.AffiliateNonInsurance or NaicAssetType.AffiliateInsurance,
                IssuerId = asset.IssuerId, RiskComponent = mapping.Component,
                BondSizeFactorEligible = asset.Type == NaicAssetType.Bond && asset.AdmittedValue > 0,
                AssetConcentrationEligible = mapping.AssetConcentration && asset.AdmittedValue > 0,
                CommonStockConcentrationEligible = mapping.CommonStockConcentration && asset.AdmittedValue > 0,
                StatutoryCarryingValue = R(asset.AdmittedValue), FactorKey = mapping.FactorKey,
                FactorOverride = mapping.FactorOverride,
                FactorOverrideSource = mapping.FactorOverride is null ? string.Empty : mapping.OverrideSource,
                Source = asset.TypeDefaulted || asset.StatutoryDefaulted || asset.DesignationDefaulted
                    ? $"Derived from Assets/Liabilities NAIC_ columns; {asset.Basis}" : LineItemSource,
                Note = asset.Basis
            });
            taxRows.Add((mapping.Schedule, mapping.Component));
        }
        // Derivatives are netted per counterparty, separately for exchange-traded or cleared and
        // OTC trades.
        foreach (var group in snapshot.Derivatives.GroupBy(x => (x.Counterparty, x.ExchangeTradedOrCleared)))
        {
            var rows = group.ToList();
            // Only rows from the best-ranked designation source count, and the highest designation
            // among them is used. A counterparty-designation row at 2 and an ICS row at 1 give
            // class 2; two counterparty rows at 2 and 3 give 3.
            int rank = rows.Min(x => DesignationRank(x.DesignationSource));
            int class_ = rows.Where(x => DesignationRank(x.DesignationSource) == rank).Max(x => x.Designation);
            // Exchange-traded or cleared groups use "EXCHANGE" in the factor key whatever their
            // designation class.
            string designation = group.Key.ExchangeTradedOrCleared ? "EXCHANGE" : class_.ToString(System.Globalization.CultureInfo.InvariantCulture);
            string kind = group.Key.ExchangeTradedOrCleared ? "Exchange traded/cleared derivative" : "OTC derivative";
            string exposureId = NaicLineItemSnapshots.DerivativeExposureId(group.Key.Counterparty, group.Key.ExchangeTradedOrCleared);
            string sources = string.Join(", ", rows.Where(x => DesignationRank(x.DesignationSource) == rank).Select(x => x.DesignationSource).Distinct());
            // On-balance exposure is the summed fair value floored at zero, minus summed
            // collateral. Fair value 100 with collateral 30 gives 70; fair value -50 with
            // collateral 10 gives -10, which Other skips.
            Other($"{exposureId}-ON", "LR012", kind, $"Derivatives with {group.Key.Counterparty}: fair value net of collateral",
                NaicRiskComponent.C1o, System.Math.Max(0, rows.Sum(x => x.FairValue)) - rows.Sum(x => x.Collateral),
                $"L-LR012-DERIV-{designation}", $"{LineItemSource} — {string.Join(", ", rows.Select(x => x.Id))}; NAIC {class_} ({sources})");
            // Off-balance exposure is the group's summed potential exposure, charged under LR017
            // with the same designation key suffix.
            Other($"{exposureId}-OFF", "LR017", group.Key.ExchangeTradedOrCleared ? "Exchange traded/cleared off-balance derivative" : "OTC off-balance derivative",
                $"Derivatives with {group.Key.Counterparty}: potential exposure",
                NaicRiskComponent.C1o, rows.Sum(x => x.PotentialExposure), $"L-LR017-DERIV-{designation}",
                $"{LineItemSource} — notional × the add-on of the current exposure method (Schedule DB Part D); NAIC {class_}");
        }
        // NAIC tab reinsurance recoverables and the admitted DTA enter as single entity-level
        // exposures; each is skipped when not positive.
        Other("NAIC-ENTITY-REINSURANCE", "LR016", "Reinsurance", "Reinsurance recoverables",
            NaicRiskComponent.C1o, entity.ReinsuranceRecoverables, "L-LR016-REINSURANCE", EntitySource);
        Other("NAIC-ENTITY-DTA", "LR017", "DTA", "Admitted deferred tax asset",
            NaicRiskComponent.C0, entity.AdmittedDeferredTaxAsset, "L-LR017-DTA-OTHER", EntitySource);
        // Each restricted-asset transaction becomes its own LR017 exposure, keyed as securities
        // lending or a repurchase agreement.
        foreach (var transaction in snapshot.RestrictedAssets)
            Other($"NAIC-SFT-{transaction.TransactionId}", "LR017",
                transaction.SecuritiesLending ? "Securities lending" : "Repurchase agreement",
                transaction.SecuritiesLending ? "Securities lent (restricted assets)" : "Securities sold under a repurchase agreement (restricted assets)",
                NaicRiskComponent.C1o, transaction.Value,
                transaction.SecuritiesLending ? "L-LR017-SEC-LENDING-OTHER" : "L-LR017-REPO-OTHER",
                $"Derived from Assets/Liabilities NAIC_ columns — securities transferred under {transaction.TransactionId}");
        // Tax rows are written in ordinal schedule order, then by component. LR043 C0 (insurance
        // affiliates) gets a zero factor; every other pair uses the tax rate.
        foreach (var (schedule, component) in taxRows.OrderBy(x => x.Schedule, StringComparer.Ordinal).ThenBy(x => x.Component))
        {
            double factor = schedule == "LR043" && component == NaicRiskComponent.C0 ? 0d : taxRate;
            run.NaicAssetTaxEffects.Add(new NaicAssetTaxEffectInput
            {
                TaxLineId = $"TAX-{schedule}-{component}", RiskComponent = component, SourceScheduleCode = schedule,
                TaxFactor = factor,
                Source = factor == 0d ? "LR030: affiliate RBC is already after tax"
                    : string.Create(System.Globalization.CultureInfo.InvariantCulture, $"LR030 tax effect at the NAIC tab FederalTaxRate {taxRate:P1}")
            });
        }
        // Formula lines come after the asset tax effects. The whole-formula input and capital
        // lines follow, reading entity amounts and the derived balance-sheet totals.
        BuildLifeFormulaLines(derived, taxRate);
        run.NaicWholeFormula = new NaicWholeFormulaInput
        {
            SubsidiaryC4aOffset = R(System.Math.Max(0, entity.SubsidiaryOperationalRiskOffset)),
            PrimarySecurityShortfall = R(System.Math.Max(0, entity.PrimarySecurityShortfall)),
            FirstPriorYearTotalAdjustedCapital = entity.FirstPriorYearTotalAdjustedCapital,
            FirstPriorYearAuthorizedControlLevelRbc = entity.FirstPriorYearAuthorizedControlLevelRbc,
            ThirdPriorYearTotalAdjustedCapital = entity.ThirdPriorYearTotalAdjustedCapital,
            ThirdPriorYearAuthorizedControlLevelRbc = entity.ThirdPriorYearAuthorizedControlLevelRbc,
            Source = EntitySource
        };
        // The AVR capital line uses only the TAC-eligible part computed with the balance sheet,
        // not the full AVR balance.
        Capital(NaicCapitalLineType.CapitalAndSurplus, "LR033 line 1", derived.CapitalAndSurplus, "Derived statutory balance sheet");
        Capital(NaicCapitalLineType.AssetValuationReserve, "LR033 line 2", derived.TacEligibleAssetValuationReserve, EntitySource);
        Capital(NaicCapitalLineType.DividendsApportioned, "LR033 line 3", entity.PolicyholderDividendLiability, EntitySource);
        Capital(NaicCapitalLineType.DividendsNotYetApportioned, "LR033 line 4", 0, EntitySource);
        Capital(NaicCapitalLineType.HedgingFairValueAdjustment, "LR033 line 5", entity.HedgingFairValueAdjustment, EntitySource);
        Capital(NaicCapitalLineType.SubsidiaryAssetValuationReserve, "LR033 line 6", entity.SubsidiaryAssetValuationReserve, EntitySource);
        Capital(NaicCapitalLineType.SubsidiaryDividendLiability, "LR033 line 7", entity.SubsidiaryDividendLiability, EntitySource);
        Capital(NaicCapitalLineType.NonAdmittedInsuranceAffiliateCarryingValue, "LR033 line 8", derived.NonAdmittedInsuranceAffiliates, LineItemSource);
        Capital(NaicCapitalLineType.NonTabularDiscountAndAlienInsuranceSubsidiary, "LR033 line 9", entity.NonTabularDiscount, EntitySource);
        Capital(NaicCapitalLineType.SurplusNotes, "LR033 line 11.1", entity.SurplusNotes, EntitySource);
        Capital(NaicCapitalLineType.CapitalNotesBeforeLimitation, "LR033 line 11.2", entity.CapitalNotes, EntitySource);
        Capital(NaicCapitalLineType.ReinsuranceRbcShortfall, "LR033 line 12", entity.ReinsuranceRbcShortfall, EntitySource);
        Capital(NaicCapitalLineType.DeferredTaxAssetCompany, "LR033 line 13", derived.AdmittedDeferredTaxAsset, "Derived statutory balance sheet");
        Capital(NaicCapitalLineType.DeferredTaxLiabilityCompany, "LR033 line 14", derived.DeferredTaxLiability, "Derived statutory balance sheet");
        Capital(NaicCapitalLineType.DeferredTaxAssetSubsidiary, "LR033 line 15", entity.SubsidiaryDeferredTaxAsset, EntitySource);
        Capital(NaicCapitalLineType.DeferredTaxLiabilitySubsidiary, "LR033 line 16", entity.SubsidiaryDeferredTaxLiability, EntitySource);
        // As in the other builders, the reconciliation control is set only when both expected
        // values are entered.
        if (entity.ExpectedAuthorizedControlLevelRbc is not null && entity.ExpectedTotalAdjustedCapital is not null)
            run.NaicCapitalControl = new NaicCapitalControlInput
            {
                ExpectedAuthorizedControlLevelRbc = entity.ExpectedAuthorizedControlLevelRbc,
                ExpectedTotalAdjustedCapital = entity.ExpectedTotalAdjustedCapital,
                Tolerance = ValidTolerance(entity.ReconciliationTolerance),
                Source = "NAIC tab — reconciliation to filed RBC"
            };
    }

    /// <summary>
    /// Maps an asset to its life schedule, statement line, risk component, factor key, optional
    /// factor override and the two concentration flags.
    /// </summary>
    private static LifeMapping LifeAssetMapping(NaicSnapshotAsset asset, NaicEntityInput entity, NaicBuiltInFactorPack pack)
    {
        // The class is not clamped here; preferred stock and fixed-income keys raise it to 1
        // themselves.
        int designationClass = asset.Designation.DesignationClass();
        // A designation starting with "CM" is upper-cased and used as the mortgage class, and
        // anything else is treated as CM2. CM6 marks residential and insured mortgages as overdue
        // and CM7 as in foreclosure.
        string mortgageClass = asset.Designation.StartsWith("CM", StringComparison.OrdinalIgnoreCase) ? asset.Designation.ToUpperInvariant() : "CM2";
        bool overdue = mortgageClass == "CM6", inForeclosure = mortgageClass == "CM7";
        return asset.Type switch
        {
            NaicAssetType.Bond => new LifeMapping("LR002", asset.FactorKey.Length > 0 ? "CLO " + asset.Designation : asset.Designation,
                NaicRiskComponent.C1o, asset.FactorKey.Length > 0 ? asset.FactorKey : "L-LR002-" + asset.Designation, null, string.Empty, designationClass >= 2, false),
            NaicAssetType.BondUsGovernmentExempt => new LifeMapping("LR002", "Exempt", NaicRiskComponent.C1o, "L-LR002-EXEMPT", null, string.Empty, false, false),
            NaicAssetType.PreferredStock => new LifeMapping("LR005", $"Preferred {System.Math.Max(1, designationClass)}", NaicRiskComponent.C1o,
                $"L-LR005-PREFERRED-{System.Math.Max(1, designationClass)}", null, string.Empty, designationClass >= 2, false),
            NaicAssetType.CommonStockPublic => new LifeMapping("LR005", "Public common", NaicRiskComponent.C1cs, "PublicCommonStockFactor",
                System.Math.Clamp(ValidRate(entity.PublicCommonStockFactor, 0.30), 0.225, 0.45),
                string.Create(System.Globalization.CultureInfo.InvariantCulture,
                    $"NAIC tab PublicCommonStockFactor {System.Math.Clamp(ValidRate(entity.PublicCommonStockFactor, 0.30), 0.225, 0.45):P1} (beta-adjusted 22.5%-45%)"), false, true),
            NaicAssetType.CommonStockPrivate => new LifeMapping("LR005", "Private common", NaicRiskComponent.C1cs, "L-LR005-COMMON-PRIVATE", null, string.Empty, false, true),
            NaicAssetType.MortgageCommercial => new LifeMapping("LR004", mortgageClass, NaicRiskComponent.C1o, "L-LR004-" + mortgageClass, null, string.Empty, mortgageClass != "CM1", false),
            NaicAssetType.MortgageResidential => new LifeMapping("LR004", "Residential", NaicRiskComponent.C1o,
                inForeclosure ? "L-LR004-RES-FORECLOSURE" : overdue ? "L-LR004-RES-OVERDUE" : "L-LR004-RES-GOOD", null, string.Empty, false, false),
            NaicAssetType.MortgageInsured => new LifeMapping("LR004", "Insured", NaicRiskComponent.C1o,
                inForeclosure ? "L-LR004-INSURED-FORECLOSURE" : overdue ? "L-LR004-INSURED-OVERDUE" : "L-LR004-INSURED-GOOD", null, string.Empty, false, false),
            NaicAssetType.RealEstate => new LifeMapping("LR007", "Real estate", NaicRiskComponent.C1o, "L-LR007-DIRECT-BASE", null, string.Empty, true, false),
            NaicAssetType.RealEstateScheduleBa => new LifeMapping("LR007", "Schedule BA real estate", NaicRiskComponent.C1o, "L-LR007-BA-BASE", null, string.Empty, true, false),
            NaicAssetType.OtherInvestedFixedIncome => new LifeMapping("LR008", asset.FactorKey.Length > 0 ? "Fixed income, no designation" : $"Fixed income {System.Math.Max(1, designationClass)}",
                NaicRiskComponent.C1o, asset.FactorKey.Length > 0 ? asset.FactorKey : $"L-LR008-FIXED-{System.Math.Max(1, designationClass)}",
                null, string.Empty, designationClass >= 2, false),
            NaicAssetType.MortgageScheduleBa => new LifeMapping("LR009", "Schedule BA mortgages", NaicRiskComponent.C1o, asset.FactorKey.Length > 0 ? asset.FactorKey : "L-LR009-OTHER", null, string.Empty, true, false),
            NaicAssetType.OtherInvestedEquity => new LifeMapping("LR008", "Other", NaicRiskComponent.C1cs, "L-LR008-OTHER", null, string.Empty, true, false),
            NaicAssetType.ResidualTranche => new LifeMapping("LR008", "Residual tranche", NaicRiskComponent.C1cs, "L-LR008-RESIDUAL", null, string.Empty, true, false),
            NaicAssetType.CashAndShortTerm => new LifeMapping("LR012", "Cash", NaicRiskComponent.C1o, "L-LR012-CASH", null, string.Empty, false, false),
            NaicAssetType.MoneyMarketFund => new LifeMapping("LR012", "Money market mutual fund", NaicRiskComponent.C1o,
                asset.FactorKey.Length > 0 ? asset.FactorKey : "L-LR012-CASH", null, string.Empty, false, false),
            NaicAssetType.CollateralLoan => new LifeMapping("LR008", "Collateral loan", NaicRiskComponent.C1o,
                asset.FactorKey.Length > 0 ? asset.FactorKey : "L-LR008-COLLATERAL-LOAN", null, string.Empty, true, false),
            NaicAssetType.ContractLoan => new LifeMapping("LR012", "Contract loans", NaicRiskComponent.C1o, "L-LR012-CONTRACT-LOAN", null, string.Empty, false, false),
            NaicAssetType.AffiliateNonInsurance => new LifeMapping("LR043", "Non-insurance affiliate", NaicRiskComponent.C1cs, "L-LR043-AFFILIATE-OTHER-REGULATED", null, string.Empty, false, false),
            NaicAssetType.AffiliateInsurance => new LifeMapping("LR043", "Insurance affiliate", NaicRiskComponent.C0, "L-LR043-AFFILIATE-ALIEN-INSURER", null, string.Empty, false, false),
            NaicAssetType.SeparateAccount => new LifeMapping("SEPACCT", "Separate account", NaicRiskComponent.C1o, "L-SEPARATE-ACCOUNT", null, string.Empty, false, false),
            NaicAssetType.ReinsuranceRecoverable => new LifeMapping("LR016", "Reinsurance", NaicRiskComponent.C1o, "L-LR016-REINSURANCE", null, string.Empty, false, false),
            NaicAssetType.DeferredTaxAsset => new LifeMapping("LR017", "DTA", NaicRiskComponent.C0, "L-LR017-DTA-OTHER", null, string.Empty, false, false),
            _ => new LifeMapping("NOCHARGE", "No charge", NaicRiskComponent.C1o, "L-NO-CHARGE", null, string.Empty, false, false)
        };
    }

    /// <summary>
    /// Writes the life insurance-risk formula lines (C-2 mortality, longevity and health; C-3a;
    /// C-3c; C-4a; C-4b) and records lineage for every line built from liability rows.
    /// </summary>
    private static void BuildLifeFormulaLines(NaicDerivedRun derived, double taxRate)
    {
        var run = derived.Run;
        var snapshot = derived.Snapshot;
        var entity = snapshot.Entity;
        var pack = derived.Pack;
        var liabilities = snapshot.Liabilities;
        void Line(string id, string schedule, string description, NaicRiskComponent component, NaicFormulaLineCategory category,
            NaicFormulaCalculationMethod method, double? exposure, string factorKey, string factorGroup, string pool,
            double? directCharge, double tax, string taxGroup, string source)
            => run.NaicFormulaLines.Add(new NaicFormulaLineInput
            {
                LineId = id, ScheduleCode = schedule, Description = description, RiskComponent = component,
                Category = category, CalculationMethod = method, Exposure = exposure, FactorKey = factorKey,
                FactorGroup = factorGroup, TierPoolId = pool, DirectCharge = directCharge,
                TaxFactor = tax, TaxGroupId = taxGroup, Source = source
            });
        // The count is taken before any line is added, so the end of the method can tell whether
        // no line was produced at all.
        int beforeInsurance = run.NaicFormulaLines.Count;
        (NaicProduct Product, string Factor, string Pool, string Group)[] mortalityProducts =
        [
            (NaicProduct.LifeIndividualTerm, "MORT-IND-TERM-NOFLEX", "MORTALITY-INDIVIDUAL", "LR030-137-INDIVIDUAL"),
            (NaicProduct.LifeIndividualPermanent, "MORT-IND-PERM-NOFLEX", "MORTALITY-INDIVIDUAL", "LR030-137-INDIVIDUAL"),
            (NaicProduct.LifeIndividualUniversal, "MORT-IND-FLEX", "MORTALITY-INDIVIDUAL", "LR030-137-INDIVIDUAL"),
            (NaicProduct.LifeGroupTerm, "MORT-GROUP-TERM-LE36", "MORTALITY-GROUP", "LR030-138-GROUP"),
            (NaicProduct.LifeGroupPermanent, "MORT-GROUP-PERM-NOFLEX", "MORTALITY-GROUP", "LR030-138-GROUP"),
        ];
        // Mortality lines are written per product from net amount at risk, skipped when zero. The
        // pool ids place individual and group products in shared tier pools.
        foreach (var item in mortalityProducts)
        {
            double nar = R(liabilities.Where(x => x.Product == item.Product).Sum(x => x.NetAmountAtRisk));
            if (nar <= 0d) continue;
            string name = "Net amount at risk — " + item.Product.Display();
            Line($"C2-MORT-{item.Product}", "LR025", name, NaicRiskComponent.C2, NaicFormulaLineCategory.InsuranceMortality,
                NaicFormulaCalculationMethod.ProRataTierFactor, nar, string.Empty, item.Factor, item.Pool, null, taxRate,
                item.Group, LineItemSource);
            derived.Contribute(liabilities.Where(x => x.Product == item.Product), x => x.NetAmountAtRisk,
                $"C2-MORT-{item.Product}", "LR025", "C-2", name, "Net amount at risk");
        }
        // Longevity uses payout annuity statutory reserves under a progressive tier factor, and
        // only when positive.
        double longevityReserve = R(liabilities.Where(x => x.Product == NaicProduct.AnnuityPayout).Sum(x => x.StatutoryReserve));
        if (longevityReserve > 0d)
        {
            Line("C2-LONGEVITY", "LR025-A", "Longevity exposure — payout annuity reserves", NaicRiskComponent.C2,
                NaicFormulaLineCategory.InsuranceLongevity, NaicFormulaCalculationMethod.ProgressiveTierFactor,
                longevityReserve, string.Empty, "LONGEVITY", string.Empty, null, taxRate, "LR030-138B-LONGEVITY", LineItemSource);
            derived.Contribute(liabilities.Where(x => x.Product == NaicProduct.AnnuityPayout), x => x.StatutoryReserve,
                "C2-LONGEVITY", "LR025-A", "C-2", "Longevity exposure — payout annuity reserves", "Statutory reserve");
        }
        var health = HealthUnderwriting(liabilities, entity, pack);
        // Writes a direct-charge health line only when the rounded charge is positive, with
        // lineage attributed by the given measure.
        void HealthLine(string id, string description, double amount, double tax, System.Func<NaicSnapshotLiability, bool> feeds,
            System.Func<NaicSnapshotLiability, double> measure, string measureName)
        {
            double charge = R(amount);
            if (charge <= 0d) return;
            Line(id, "LR019-LR024", description, NaicRiskComponent.C2, NaicFormulaLineCategory.InsuranceHealth,
                NaicFormulaCalculationMethod.DirectCharge, null, string.Empty, string.Empty, string.Empty, charge, tax, string.Empty,
                "Derived from Assets/Liabilities NAIC_ columns — built-in health underwriting factors");
            derived.Contribute(liabilities.Where(feeds), measure, id, "LR019-LR024", "C-2", description, measureName);
        }
        HealthLine("C2-HEALTH-DI-PREMIUM", "Disability income premium risk", health.DisabilityPremium, taxRate,
            x => x.Product == NaicProduct.HealthDisabilityIncome, x => x.AnnualPremium, "Annual premium");
        HealthLine("C2-HEALTH-LTC", "Long-term care premium risk", health.LongTermCarePremium, taxRate,
            x => x.Product == NaicProduct.HealthLongTermCare, x => x.AnnualPremium, "Annual premium");
        HealthLine("C2-HEALTH-DI-LTC-RESERVES", "Disability income and long-term care claim-reserve risk",
            health.DisabilityReserve + health.LongTermCareReserve, taxRate,
            x => x.Product is NaicProduct.HealthDisabilityIncome or NaicProduct.HealthLongTermCare, x => x.StatutoryReserve, "Statutory reserve");
        // Medical and other health risk gets a zero tax factor, unlike the other health lines.
        HealthLine("C2-HEALTH-MEDICAL", "Medical, Medicare supplement, dental and other health risk", health.Medical, 0,
            x => x.Product is NaicProduct.HealthComprehensiveMedical or NaicProduct.HealthMedicareSupplement or NaicProduct.HealthDentalVision or NaicProduct.HealthOther, x => x.AnnualPremium, "Annual premium");
        // Writes a C-4a simple-factor line from the summed measure of the matching rows, and only
        // when that sum rounds above zero.
        void Business(string id, string description, NaicFormulaLineCategory cf, System.Func<NaicSnapshotLiability, bool> feeds,
            System.Func<NaicSnapshotLiability, double> measure, string measureName, string key)
        {
            double exposure = R(liabilities.Where(feeds).Sum(measure));
            if (exposure <= 0d) return;
            Line(id, "LR029", description, NaicRiskComponent.C4a, cf, NaicFormulaCalculationMethod.SimpleFactor, exposure,
                key, string.Empty, string.Empty, null, taxRate, "LR030-145-C4A", LineItemSource);
            derived.Contribute(liabilities.Where(feeds), measure, id, "LR029", "C-4a", description, measureName);
        }
        // The asset-adequacy opinion chooses the factor key suffix, for example "L-LR027-HIGH-AAO"
        // or "L-LR027-HIGH-NO-AAO".
        string modco = entity.AssetAdequacyOpinion ? "AAO" : "NO-AAO";
        // Only Low, Medium and High rows of life products enter C-3a; rows with any other
        // interest-rate category are left out.
        foreach (var category in new[] { NaicInterestRateRisk.Low, NaicInterestRateRisk.Medium, NaicInterestRateRisk.High })
        {
            double reserve = R(liabilities.Where(x => x.InterestRateRisk == category && x.Product.IsLife()).Sum(x => x.StatutoryReserve));
            if (reserve <= 0d) continue;
            string key = "L-LR027-" + category.ToString().ToUpperInvariant() + "-" + modco;
            string description = $"C-3a {category} risk reserves ({(entity.AssetAdequacyOpinion ? "qualifying" : "no qualifying")} asset-adequacy opinion)";
            Line("C3A-" + category.ToString().ToUpperInvariant(), "LR027", description, NaicRiskComponent.C3a,
                NaicFormulaLineCategory.InterestRate, NaicFormulaCalculationMethod.SimpleFactor,
                reserve, key, string.Empty, string.Empty, null, taxRate, "LR030-142-C3A", LineItemSource);
            derived.Contribute(liabilities.Where(x => x.InterestRateRisk == category && x.Product.IsLife()), x => x.StatutoryReserve,
                "C3A-" + category.ToString().ToUpperInvariant(), "LR027", "C-3a", description, "Statutory reserve");
        }
        // C-3c is taken directly from the NAIC tab as a direct charge with no lineage.
        double c3c = R(System.Math.Max(0, entity.MarketRiskC3c));
        if (c3c > 0d)
            Line("C3C-MARKET", "LR027", "C-3c market risk (NAIC tab)", NaicRiskComponent.C3c, NaicFormulaLineCategory.Market,
                NaicFormulaCalculationMethod.DirectCharge, null, string.Empty, string.Empty, string.Empty, c3c, taxRate, string.Empty, EntitySource);
        Business("C4A-LIFE", "Life premiums", NaicFormulaLineCategory.BusinessPremium,
            x => x.Product is NaicProduct.LifeIndividualTerm or NaicProduct.LifeIndividualPermanent or NaicProduct.LifeIndividualUniversal
                or NaicProduct.LifeGroupTerm or NaicProduct.LifeGroupPermanent,
            x => x.AnnualPremium, "Annual premium", "L-LR029-C4A-LIFE-PREMIUM");
        Business("C4A-ANNUITY", "Annuity considerations", NaicFormulaLineCategory.BusinessPremium, x => x.Product is NaicProduct.AnnuityPayout or NaicProduct.AnnuityDeferred,
            x => x.AnnualPremium, "Annual premium", "L-LR029-C4A-ANNUITY-PREMIUM");
        Business("C4A-AH", "Accident and health premiums", NaicFormulaLineCategory.BusinessPremium, x => x.Product.IsHealth(),
            x => x.AnnualPremium, "Annual premium", "L-LR029-C4A-AH-PREMIUM");
        Business("C4A-SEPARATE", "Separate-account liabilities", NaicFormulaLineCategory.BusinessLiability, x => x.Product == NaicProduct.SeparateAccount,
            x => x.StatutoryReserve, "Statutory reserve", "L-LR029-C4A-SEPARATE-ACCOUNT");
        // Health administrative expenses become a progressive-tier C-4b line with a zero tax
        // factor.
        double health4b = R(liabilities.Where(x => x.Product.IsHealth()).Sum(x => x.AnnualExpense));
        if (health4b > 0d)
        {
            Line("C4B-HEALTH-ADMIN", "LR029", "Health administrative expenses", NaicRiskComponent.C4b,
                NaicFormulaLineCategory.HealthAdministrative, NaicFormulaCalculationMethod.ProgressiveTierFactor,
                health4b, string.Empty, "C4B-HEALTH-ADMIN", string.Empty, null, 0, "LR030-146-C4B", LineItemSource);
            derived.Contribute(liabilities.Where(x => x.Product.IsHealth()), x => x.AnnualExpense,
                "C4B-HEALTH-ADMIN", "LR029", "C-4b", "Health administrative expenses", "Annual administrative expense");
        }
        // If no line was added, a zero-exposure life-premium line is written and a note explains
        // that the insurance components are zero.
        if (run.NaicFormulaLines.Count == beforeInsurance)
        {
            Line("C4A-LIFE", "LR029", "Life premiums", NaicRiskComponent.C4a, NaicFormulaLineCategory.BusinessPremium,
                NaicFormulaCalculationMethod.SimpleFactor, 0, "L-LR029-C4A-LIFE-PREMIUM", string.Empty, string.Empty, null, taxRate, "LR030-145-C4A", LineItemSource);
            derived.Notes.Add(Info(string.Empty, "Insurance risk", "No liability row carries a Life / Fraternal insurance exposure (net amount at risk, reserves or premium), so C-2, C-3a and C-4 are zero."));
        }
    }

    /// <summary>
    /// Computes health underwriting charges by product from annual premium and statutory reserve,
    /// together with total health premium, modelled claims and administrative expense.
    /// </summary>
    private static HealthUnderwritingResult HealthUnderwriting(IReadOnlyCollection<NaicSnapshotLiability> liabilities,
        NaicEntityInput entity, NaicBuiltInFactorPack pack)
    {
        // Both sums match on exact product, so each tier calculation sees one product's total.
        double Premium(NaicProduct product) => liabilities.Where(x => x.Product == product).Sum(x => x.AnnualPremium);
        double Reserve(NaicProduct product) => liabilities.Where(x => x.Product == product).Sum(x => x.StatutoryReserve);
        double hlr = HealthLossRatio(entity);
        // Medical, Medicare supplement and dental premiums are multiplied by the health loss ratio
        // before tiering: 10,000,000 premium at 0.80 passes 8,000,000 to Tiered. HealthOther
        // premium takes a flat factor with no loss ratio.
        double medical = pack.Tiered(Premium(NaicProduct.HealthComprehensiveMedical) * hlr, (3_000_000, "H-UW-MEDICAL-T1"), (25_000_000, "H-UW-MEDICAL-T2"), (double.PositiveInfinity, "H-UW-MEDICAL-T3")) +
                         pack.Tiered(Premium(NaicProduct.HealthMedicareSupplement) * hlr, (3_000_000, "H-UW-MEDSUPP-T1"), (25_000_000, "H-UW-MEDSUPP-T2"), (double.PositiveInfinity, "H-UW-MEDSUPP-T3")) +
                         pack.Tiered(Premium(NaicProduct.HealthDentalVision) * hlr, (3_000_000, "H-UW-DENTAL-T1"), (25_000_000, "H-UW-DENTAL-T2"), (double.PositiveInfinity, "H-UW-DENTAL-T3")) +
                         Premium(NaicProduct.HealthOther) * pack.Factor("H-UW-OTHER");
        // Disability premium and reserve and long-term care premium are tiered, while long-term
        // care reserve takes a single flat factor.
        double disabilityPremium = pack.Tiered(Premium(NaicProduct.HealthDisabilityIncome), (50_000_000, "H-UW-DI-PREMIUM-T1"), (double.PositiveInfinity, "H-UW-DI-PREMIUM-T2"));
        double disabilityReserve = pack.Tiered(Reserve(NaicProduct.HealthDisabilityIncome), (50_000_000, "H-UW-DI-RESERVE-T1"), (double.PositiveInfinity, "H-UW-DI-RESERVE-T2"));
        double ltcPremium = pack.Tiered(Premium(NaicProduct.HealthLongTermCare), (35_000_000, "H-UW-LTC-PREMIUM-T1"), (double.PositiveInfinity, "H-UW-LTC-PREMIUM-T2"));
        double ltcReserve = Reserve(NaicProduct.HealthLongTermCare) * pack.Factor("H-UW-LTC-RESERVE");
        double premium = liabilities.Where(x => x.Product.IsHealth()).Sum(x => x.AnnualPremium);
        // Claims start as summed health premium and are multiplied by the loss ratio when the
        // result is built, so Claims is premium × loss ratio.
        double claims = liabilities.Where(x => x.Product.IsHealth()).Sum(x => x.AnnualPremium);
        double expense = liabilities.Where(x => x.Product.IsHealth()).Sum(x => x.AnnualExpense);
        return new HealthUnderwritingResult(medical, disabilityPremium, disabilityReserve, ltcPremium, ltcReserve, premium, claims * hlr, expense);
    }

    /// <summary>
    /// Adds one note counting liability rows whose products the chosen formula does not charge.
    /// Property-casualty excludes life products, health excludes life and P&amp;C products, and
    /// life excludes P&amp;C products.
    /// </summary>
    private static void NoteLiabilitiesOutsideFormula(NaicDerivedRun derived, NaicRbcFormulaType formula)
    {
        var outside = derived.Snapshot.Liabilities.Where(x => formula switch
        {
            NaicRbcFormulaType.PropertyCasualty => x.Product.IsLife(),
            NaicRbcFormulaType.Health => x.Product.IsLife() || x.Product.IsPropertyCasualty(),
            _ => x.Product.IsPropertyCasualty()
        }).ToList();
        if (outside.Count > 0) derived.Notes.Add(Info(string.Empty, "Formula scope",
            $"{outside.Count:N0} liability row(s) (statutory reserve {Fmt(outside.Sum(x => x.StatutoryReserve))}) have products outside the {NaicRbcFormulaTypes.Display(formula)} formula; they are held on the statutory balance sheet without an underwriting charge in this formula."));
    }

    /// <summary>
    /// Builds an informational coverage issue; every call in this class passes an empty asset id.
    /// </summary>
    internal static NaicCoverageIssue Info(string id, string area, string message)
        => new() { AssetId = id, Area = area, Message = message, IsInformational = true };

    /// <summary>
    /// Rounds to whole units with halves away from zero (2.5 to 3, -2.5 to -3), and turns NaN or
    /// infinity into 0.
    /// </summary>
    internal static double R(double value) => double.IsFinite(value) ? System.Math.Round(value, 0, MidpointRounding.AwayFromZero) : 0d;
    /// <summary>
    /// A rate outside 0..1 or non-finite, such as 1.2, gives the fallback.
    /// </summary>
    private static double ValidRate(double value, double fallback) => double.IsFinite(value) && value is >= 0 and <= 1 ? value : fallback;

    /// <summary>
    /// A health loss ratio is accepted only in 0..3, and anything else gives 0.80.
    /// </summary>
    internal static double HealthLossRatio(NaicEntityInput entity)
        => double.IsFinite(entity.HealthLossRatio) && entity.HealthLossRatio is >= 0 and <= 3 ? entity.HealthLossRatio : 0.80;

    /// <summary>
    /// A negative or non-finite tolerance becomes 1.
    /// </summary>
    private static double ValidTolerance(double value) => double.IsFinite(value) && value >= 0 ? value : 1d;
    private static string Fmt(double value) => NaicLineItemSnapshots.Fmt(value);

    /// <summary>
    /// Exposure and base charge are recomputed on each read from the asset's admitted value:
    /// admitted 1,000.4 at factor 0.03 gives exposure 1,000 and base 30. Only the concentration
    /// charge is stored, and ApplyConcentration sets it.
    /// </summary>
    private sealed record DerivedAssetCharge(NaicSnapshotAsset Asset, string Component, string Bucket, string FactorKey, double Factor, bool ConcentrationEligible)
    {
        public double Exposure => R(Asset.AdmittedValue);
        public double BaseCharge => R(Exposure * Factor);
        public double ConcentrationCharge { get; set; }
    }

    /// <summary>
    /// A null FactorOverride leaves the factor to the key. The two flags mark asset and
    /// common-stock concentration eligibility before the positive-value check made during
    /// classification.
    /// </summary>
    private sealed record LifeMapping(string Schedule, string Line, NaicRiskComponent Component, string FactorKey, double? FactorOverride,
        string OverrideSource, bool AssetConcentration, bool CommonStockConcentration);

    /// <summary>
    /// Claims already include the health loss ratio, and Premium covers every health product.
    /// </summary>
    private readonly record struct HealthUnderwritingResult(double Medical, double DisabilityPremium, double DisabilityReserve,
        double LongTermCarePremium, double LongTermCareReserve, double Premium, double Claims, double AdministrativeExpense);
}
