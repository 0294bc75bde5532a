/*
 * Builds a capital-standard result package from a run and a shared valuation. It first views the
 * run through a basis, then calculates the market, insurance, credit, concentration, operational,
 * non-insurance and tax modules and combines them into a prescribed capital requirement (PCR).
 * Next it picks the MAV balance sheet, resolves and tiers the capital resources, and derives an
 * effective or indicative ratio with its status text and intervention level. Each step writes to
 * the same package, whose summary fields and coverage-issue list later steps read, so the order of
 * steps in Calculate matters. For some bases Calculate runs again on a trimmed copy of the run to
 * get the requirement before transitional measures.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using MimeNo.Models;

namespace MimeNo.Engine.Ics;

/// <summary>
/// Holds no instance state: each Calculate call builds a fresh package, so the only coupling
/// between calls is the recursive rerun in RequirementBeforeTransitional.
/// </summary>
public sealed class InsuranceCapitalStandardEngine
{
    /// <summary>The ICS balance sheet approved from the application's valuation.</summary>
    internal const string CalculatedBalanceSheetBasis = "App valuation, approved as the ICS balance sheet";

    /// <summary>
    /// Absolute slack used in two tests: whether the tax effect exceeds the pre-tax requirement,
    /// and whether operational risk exceeds its cap. Differences of rounding size therefore raise
    /// no warning and apply no cap.
    /// </summary>
    private const double TaxEffectRoundingTolerance = 1e-9;
    /// <summary>
    /// Relative factor in the reconciliation check. The allowed difference is this factor times the
    /// larger of the two compared magnitudes, but never less than 0.01.
    /// </summary>
    private const double CapitalResourcesEvidenceTolerance = 1e-9;
    /// <summary>
    /// Amounts at or below this count as zero when deciding whether the balance-sheet sides and the
    /// requirement are large enough to divide by or to show a ratio.
    /// </summary>
    private const double FinancialZeroTolerance = 1e-12;
    /// <summary>
    /// Cited in the tier-limit coverage message so the excluded amount states which limits were
    /// applied.
    /// </summary>
    private const string CapitalLimitsSource = "ICS 2024 Level 1, capital resources — capital composition limits";

    /// <summary>Taiwan's capital levels, from adequate to severely insufficient.</summary>
    public static readonly string[] TaiwanCapitalLevels = new[]
    {
        "Adequate capital",
        "Insufficient capital",
        "Significantly insufficient capital",
        "Severely insufficient capital"
    };

    /// <summary>
    /// Convenience overload that always calculates on the plain ICS basis.
    /// </summary>
    public IcsCalculationPackage Calculate(RunModel run, CalculationPackage sharedValuation)
        => Calculate(run, sharedValuation, IcsBasis.Ics);

    public IcsCalculationPackage Calculate(RunModel run, CalculationPackage sharedValuation, IcsBasis basis)
    {
        // All three arguments are required. There is no fallback for a missing run, valuation or
        // basis.
        ArgumentNullException.ThrowIfNull(run);
        ArgumentNullException.ThrowIfNull(sharedValuation);
        ArgumentNullException.ThrowIfNull(basis);

        // Keeps the run as passed in. The basis notes and the requirement-before-transitional
        // rerun both need the unviewed run, while every other step reads the viewed one.
        var originalRun = run;
        run = IcsBasis.View(run, basis);
        // The basis is taken again from the viewed run, and every basis property read later comes
        // from this value rather than from the argument.
        basis = IcsBasis.Of(run);

        var package = new IcsCalculationPackage();
        var summary = package.Summary;
        // Set to true even when modules end up partial. Completeness is reported through Status
        // and the ratio flags instead.
        summary.Calculated = true;
        summary.IsDemoInput = DemoInputProvenance.IsDemo(run);
        summary.Basis = basis.Id;
        summary.RegimeName = basis.RegimeName;
        summary.RatioName = basis.RatioName;
        summary.StandardVersion = basis.StandardVersion;
        package.BasisResult.BasisId = basis.Id;
        package.BasisResult.Name = basis.Name;
        // Local bases get explanatory notes on their calibration, curves and supplied inputs. The
        // plain ICS basis gets none.
        if (!basis.IsIcs) AddBasisNotes(originalRun, package, basis);
        // Only curve-builder notes starting with "ICS:" are copied, compared case-sensitively. A
        // null CurveBuild or Applied yields no notes at all.
        foreach (var note in run.CurveBuild?.Applied?.Notes.Where(n => n.StartsWith("ICS:", StringComparison.Ordinal)) ?? Enumerable.Empty<string>())
            package.CoverageIssues.Add(new IcsCoverageIssue
            {
                Severity = "Info",
                Purpose = IcsIssuePurpose.ModelNote,
                Code = "ICS_CURVE_BUILDER",
                Area = "ICS curves",
                ShortMessage = "ICS curves built by the Curve builder are in use.",
                Message = note
            });

        // Settings rows with any other module key are not dropped silently. Each adds a Partial
        // pseudo-module keyed "InsuranceInputs". Because that pseudo-module sits in
        // package.Modules, it makes the overall Status Partial and, not being Market or Credit,
        // also blocks the indicative ratio.
        var allowedInsuranceModules = new[] { "Life", "NonLife", "Catastrophe", "Market", "ManagementActions" };
        foreach (var invalid in run.IcsInsuranceSettings.Where(x => !allowedInsuranceModules.Any(k => IcsModuleKeys.Is(x.Module, k))))
        {
            package.Modules.Add(new IcsModuleResult { Key = "InsuranceInputs", Label = "Insurance input routing", Status = IcsCalculationStatus.Partial, Method = "Invalid module key", Note = $"Unknown insurance settings module '{invalid.Module}'; the row is not used." });
            package.CoverageIssues.Add(new IcsCoverageIssue { Area = "Insurance input routing", Message = $"Unknown settings module '{invalid.Module}'. Use Life, NonLife, Catastrophe, Market or ManagementActions." });
        }
        // Recovery rows are accepted only for Life or Catastrophe. Any other row becomes a Partial
        // "InsuranceInputs" pseudo-module with the same blocking effect on the ratio as an unknown
        // settings module.
        foreach (var invalid in run.IcsInsuranceRecoveries.Where(x => !IcsModuleKeys.Is(x.Module, "Life") && !IcsModuleKeys.Is(x.Module, "Catastrophe")))
        {
            package.Modules.Add(new IcsModuleResult { Key = "InsuranceInputs", Label = "Insurance recoverable routing", Status = IcsCalculationStatus.Partial, Method = "Invalid recovery module", Note = $"Recovery '{invalid.Id}' has unsupported module '{invalid.Module}'." });
            package.CoverageIssues.Add(new IcsCoverageIssue { Area = "Insurance recoverable routing", RecordId = invalid.Id, Message = "Recovery module must be Life or Catastrophe; no credit reduction is inferred." });
        }

        // Market runs first because its asset, derivative and SFT lists are passed to the credit
        // and concentration calculators below.
        var marketCalculation = IcsMarketRiskCalculator.Calculate(run, sharedValuation);
        package.Assets = marketCalculation.Assets;
        package.NdsrAudit = marketCalculation.NdsrAudit;
        package.Liabilities = marketCalculation.Liabilities;
        package.Derivatives = marketCalculation.Derivatives;
        package.SecuritiesFinancingTransactions = marketCalculation.SecuritiesFinancingTransactions;
        package.CoverageIssues.AddRange(marketCalculation.CoverageIssues);

        // Each insurance calculator goes through IcsInsuranceSupport.SafeCalculation with its
        // module key and label. The returned detail carries the module, audit rows, issues and the
        // credit transfers used next.
        var lifeDetail = IcsInsuranceSupport.SafeCalculation(run, "Life", "Life insurance risk", () => IcsLifeRiskCalculator.Calculate(run));
        var nonLifeDetail = IcsInsuranceSupport.SafeCalculation(run, "NonLife", "Non-life insurance risk", () => IcsNonLifeRiskCalculator.Calculate(run));
        var catDetail = IcsInsuranceSupport.SafeCalculation(run, "Catastrophe", "Catastrophe risk", () => IcsCatastropheRiskCalculator.Calculate(run));
        // Audit rows and issues of the three insurance details are appended in the fixed order
        // life, non-life, catastrophe.
        foreach (var detail in new[] { lifeDetail, nonLifeDetail, catDetail })
        {
            package.InsuranceAudit.AddRange(detail.Audit);
            package.CoverageIssues.AddRange(detail.Issues);
        }
        // Insurance-related credit is the non-life credit transfer plus the life and catastrophe
        // contingent credit. For example, 100 + 30 + 20 gives 150, which is added to the credit
        // module once below and also passed to concentration.
        var insuranceCredit = nonLifeDetail.CreditTransfer + lifeDetail.ContingentCredit + catDetail.ContingentCredit;
        // Mortgage transfer is recorded in the summary but is not part of insuranceCredit.
        summary.InsuranceMortgageTransfer = nonLifeDetail.MortgageTransfer;
        summary.InsuranceCreditTransfer = nonLifeDetail.CreditTransfer;
        summary.InsuranceContingentCredit = lifeDetail.ContingentCredit + catDetail.ContingentCredit;
        // Credit is calculated on the asset, derivative and SFT lists already produced by the
        // market calculation.
        var creditCalculation = IcsCreditRiskCalculator.Calculate(run, sharedValuation, package.Assets, package.Derivatives, package.SecuritiesFinancingTransactions);
        package.CoverageIssues.AddRange(creditCalculation.CoverageIssues);
        // Added before the Credit total override further down, so a supplied Credit total replaces
        // this sum as well. The warning at CREDIT_SUPPLIED_TOTAL states this.
        creditCalculation.Module.Amount += insuranceCredit;
        // A component row is added only when there is a non-zero insurance credit, so a zero
        // amount leaves the credit breakdown unchanged.
        if (insuranceCredit != 0)
            creditCalculation.Module.Components.Add(new IcsChargeComponentResult { Key = "Insurance-related credit", Label = "L2-175 credit insurance and L2-262 contingent reinsurance", Amount = insuranceCredit, Source = "ICS insurance detailed audit", Note = "Added once; not a direct asset or concentration counterparty exposure." });
        // If any detailed insurance route is incomplete, its contingent or transferred credit may
        // be incomplete too, so credit is marked Partial.
        if (new[] { lifeDetail, nonLifeDetail, catDetail }.Any(x => x.Detailed && !x.Complete)) creditCalculation.Module.Status = IcsCalculationStatus.Partial;
        // Concentration receives the same insuranceCredit amount that was added to credit risk.
        var concentrationCalculation = IcsConcentrationRiskCalculator.Calculate(run, sharedValuation, package.Assets, package.Derivatives, package.SecuritiesFinancingTransactions, insuranceCredit);
        // A governed Market/Concentration sub-module input takes precedence over a Concentration
        // total. Only when neither exists is the calculated amount used unchanged.
        var governedConcentration = IcsGovernedInputs.SubModule(run, "Market", "Concentration") ?? IcsGovernedInputs.Total(run, "Concentration");
        if (governedConcentration != null)
        {
            // A governed input replaces the amount and marks concentration Complete. The
            // calculated groups and properties are still kept for display.
            if (IcsGovernedInputs.IsGoverned(governedConcentration))
            {
                // SafeAmount is applied to the supplied amount before it replaces the calculated
                // one.
                concentrationCalculation.Amount = IcsGovernedInputs.SafeAmount(governedConcentration.Amount);
                concentrationCalculation.Status = IcsCalculationStatus.Complete;
                package.ReplacedNativeScopes.Add("Market/Concentration");
                concentrationCalculation.CoverageIssues.Add(new IcsCoverageIssue { Severity = "Info", Area = "Concentration risk", Message = "A supplied concentration total replaces the calculated L2-238/L2-244 amount; the group and property calculations are shown for reference only." });
            }
            else
            {
                // An input that is present but not governed does not replace the amount. It only
                // downgrades the status to Partial and explains why.
                concentrationCalculation.Status = IcsCalculationStatus.Partial;
                // The input's own note is preferred as the message. The generic text is used only
                // when that note is blank.
                concentrationCalculation.CoverageIssues.Add(new IcsCoverageIssue { Area = "Concentration risk", Message = !string.IsNullOrWhiteSpace(governedConcentration.Note) ? governedConcentration.Note : "The supplied concentration total is incomplete, has no source or is not a finite, non-negative amount." });
            }
        }
        // Must follow the override above so that the market module picks up the selected
        // concentration amount rather than the calculated one.
        IcsMarketRiskCalculator.ApplyConcentration(marketCalculation, concentrationCalculation, basis);
        package.ConcentrationCounterparties = concentrationCalculation.Counterparties;
        package.ConcentrationProperties = concentrationCalculation.Properties;
        package.MarketCoverage = marketCalculation.MarketCoverage;
        package.AssetLookThroughAudit = package.Assets.SelectMany(x => x.LookThroughCharges).ToList();
        package.CoverageIssues.AddRange(concentrationCalculation.CoverageIssues);
        // Market integration runs after concentration and takes the non-life detail, so its module
        // reflects both.
        var marketDetail = IcsInsuranceSupport.SafeCalculation(run, "Market", "Market risk", () => IcsInsuranceIntegration.Market(run, marketCalculation, nonLifeDetail));
        package.InsuranceAudit.AddRange(marketDetail.Audit);
        package.CoverageIssues.AddRange(marketDetail.Issues);
        // The module results are taken from their details here. Credit alone goes through the
        // Credit total override.
        var marketModule = marketDetail.Module;
        // If a Credit total is supplied, ApplyTotalOverride uses it in place of the module built
        // above, including the added insurance credit.
        var creditModule = IcsGovernedInputs.ApplyTotalOverride(creditCalculation.Module, IcsGovernedInputs.Total(run, "Credit"));
        var lifeModule = lifeDetail.Module;
        var nonLifeModule = nonLifeDetail.Module;
        var catModule = catDetail.Module;
        // A basis recognising only part of the new catastrophe risk scales calculated amounts but
        // leaves supplied totals untouched. For a supplied total it adds an info note instead.
        if (basis.NewRiskShare < 1 && catModule.Amount > 0 && catModule.UsesSuppliedTotal)
        {
            package.CoverageIssues.Add(new IcsCoverageIssue { Severity = "Info", Purpose = IcsIssuePurpose.ModelNote, Area = basis.Name, Code = "BASIS_TRANSITIONAL_SUPPLIED",
                ShortMessage = $"{basis.Name} {basis.NewRiskMeasureName} transitional measure is not applied to the supplied catastrophe total.",
                Message = $"The {basis.Name} transitional measure ({basis.NewRiskMeasureName}) applies to calculated amounts only: the supplied catastrophe total is used as it is. Supply the amount after the transitional measure if it should be recognised in part." });
        }
        else if (basis.NewRiskShare < 1 && catModule.Amount > 0)
        {
            // Example: gross 1,000 and a NewRiskShare of 0.6 give a recognised amount of 600. The
            // Transitional component then carries −400, so the components still sum to the module
            // amount.
            var gross = catModule.Amount;
            catModule.Amount = gross * basis.NewRiskShare;
            catModule.Components.Add(new IcsChargeComponentResult { Key = "Transitional", Label = $"{basis.Name} transitional measure ({basis.NewRiskMeasureName}): {basis.NewRiskShare:0.#%} recognised", Exposure = gross, Stress = basis.NewRiskShare, Amount = catModule.Amount - gross, Status = IcsCalculationStatus.Complete, Source = basis.Regulator, Note = $"Catastrophe risk {gross:N0} recognised at {basis.NewRiskShare:0.#%}." });
            catModule.Note = Append(catModule.Note, $"{basis.Name} transitional measure ({basis.NewRiskMeasureName}): {basis.NewRiskShare:0.#%} of the catastrophe risk is recognised.");
        }
        // This warning appears only when there is insurance credit that a supplied Credit total
        // would silently absorb.
        if (insuranceCredit != 0 && IcsGovernedInputs.Total(run, "Credit") != null)
            package.CoverageIssues.Add(new IcsCoverageIssue
            {
                Area = "Credit",
                Severity = "Warning",
                Purpose = IcsIssuePurpose.ModelNote,
                Code = "CREDIT_SUPPLIED_TOTAL",
                ShortMessage = "The supplied credit total replaces the calculated credit risk, including insurance transfers; they are not added again.",
                Message = "Credit/Total replaces the calculated credit risk, including the insurance transfers and contingent credit. The supplied total must include them; they are not added a second time."
            });
        // Operational risk is calculated here but may be reduced later by the basis cap, once the
        // diversified requirement is known.
        var operationalCalculation = IcsOperationalRiskCalculator.Calculate(run);
        var nonInsuranceModule = NonInsuranceModule(run);
        // This placeholder is replaced later in package.Modules when the tax effect is calculated
        // natively.
        var taxModule = IcsInsuranceRiskCalculator.ExplicitModule(run, "TaxEffect", "Tax effect");
        // Where a tax rate is set and the user has not supplied an amount, the effect is
        // calculated on the requirement before tax, once that requirement is known.
        var nativeTax = !taxModule.UsesSuppliedTotal && IcsGovernedInputs.Total(run, "TaxEffect") == null
            && ((run.IcsParameters?.TaxRate) != null || basis.TaxRate != null);
        package.Modules.AddRange(new[] { lifeModule, nonLifeModule, catModule, marketModule, creditModule, operationalCalculation, nonInsuranceModule, taxModule });
        package.ReplacedNativeScopes.AddRange(package.Modules.Where(x => x.UsesSuppliedTotal && x.Status == IcsCalculationStatus.Complete).Select(x => x.Key));
        package.ReplacedNativeScopes.AddRange(package.InsuranceAudit.Where(x => x.Area == "Market bases" && x.Method == "ScenarioValues" && x.Status == IcsCalculationStatus.Complete).Select(x => "Market/" + x.Component));
        // Adds one MODULE_STATUS issue per incomplete module, including the InsuranceInputs
        // pseudo-modules. NotImplemented is an Error, anything else a Warning, and the message
        // differs when the module's detailed route is enabled.
        foreach (var module in package.Modules.Where(x => x.Status != IcsCalculationStatus.Complete && (!nativeTax || x.Key != "TaxEffect")))
        {
            package.CoverageIssues.Add(new IcsCoverageIssue { Severity = module.Status == IcsCalculationStatus.NotImplemented ? "Error" : "Warning", Purpose = IcsIssuePurpose.StatusSummary, Code = "MODULE_STATUS:" + module.Key, ShortMessage = $"Supply the required inputs or a sourced total for {module.Label.ToLowerInvariant()}.", Area = module.Label, Message = module.Status == IcsCalculationStatus.NotImplemented ? $"{module.Label} has no complete calculation and no complete supplied total." : IcsInsuranceSupport.Detailed(run, module.Key) ? $"{module.Label} detailed route is partial; review the Insurance audit, scope and dates. Supplied totals are not selected while the detailed route is enabled." : $"{module.Label} is partial; review its coverage note or supply a sourced total." });
        }

        // These summary copies are read later by the cost-of-capital MOCE, the management-action
        // cap and the status texts, so they must be set before those steps.
        summary.LifeRisk = lifeModule.Amount;
        summary.NonLifeRisk = nonLifeModule.Amount;
        summary.CatastropheRisk = catModule.Amount;
        summary.InterestRateRisk = marketCalculation.InterestRateRisk;
        summary.NdsrUpRisk = marketCalculation.NdsrUpRisk;
        summary.NdsrDownRisk = marketCalculation.NdsrDownRisk;
        // The NDSR charge is the worse of the two directions. For example, an up risk of 50 and a
        // down risk of 80 give 80.
        summary.NdsrRisk = Math.Max(marketCalculation.NdsrUpRisk, marketCalculation.NdsrDownRisk);
        summary.NdsrCalculationStatus = marketCalculation.NdsrCalculationStatus;
        summary.NdsrSignedUpLoss = marketCalculation.NdsrSignedUpLoss;
        summary.NdsrSignedDownLoss = marketCalculation.NdsrSignedDownLoss;
        summary.EquityRisk = marketCalculation.EquityRisk;
        summary.RealEstateRisk = marketCalculation.RealEstateRisk;
        summary.CurrencyRisk = marketCalculation.CurrencyRisk;
        summary.AssetConcentrationRisk = marketCalculation.ConcentrationRisk;
        summary.ConcentrationNonRealEstateRisk = concentrationCalculation.NonRealEstateAmount;
        summary.ConcentrationRealEstateRisk = concentrationCalculation.RealEstateAmount;
        summary.ConcentrationExposureThreshold = concentrationCalculation.ExposureThreshold;
        summary.ConcentrationEquityChargeBeforeDiversification = concentrationCalculation.TotalEquityChargeBeforeDiversification;
        summary.ConcentrationCreditChargeBeforeDiversification = concentrationCalculation.TotalCreditChargeBeforeDiversification;
        summary.ConcentrationTotalNetInvestmentAssets = concentrationCalculation.TotalNetInvestmentAssets;
        summary.ConcentrationGroupsAboveThreshold = concentrationCalculation.GroupsAboveThreshold;
        summary.MarketRisk = marketModule.Amount;
        summary.CreditRisk = creditModule.Amount;
        summary.OperationalRisk = operationalCalculation.Amount;
        summary.NonInsuranceRisk = nonInsuranceModule.Amount;
        summary.TaxEffect = taxModule.Amount;
        // Only the five risk modules are diversified here. Operational, non-insurance,
        // management-action and tax amounts are added or subtracted afterwards.
        summary.DiversifiedRiskCharge = basis.TopLevel(summary.LifeRisk, summary.NonLifeRisk, summary.CatastropheRisk, summary.MarketRisk, summary.CreditRisk);
        // The K-ICS structure also reports a general insurance risk combined from the non-life and
        // catastrophe risks.
        if (basis.Structure == IcsBasisStructure.Kics)
            package.BasisResult.GeneralInsuranceRisk = IcsBasis.General(summary.NonLifeRisk, summary.CatastropheRisk);
        package.BasisResult.InterestTwistRisk = basis.InterestTwistRisk;
        package.BasisResult.NewRiskShare = basis.NewRiskShare;
        package.BasisResult.EquityInterestShare = basis.EquityInterestShare;
        package.BasisResult.InterestRateShare = basis.InterestRateShare;
        package.BasisResult.NdsrShare = basis.NdsrShare;
        package.BasisResult.EquityRealEstatePhaseIn = basis.EquityRealEstatePhaseIn;
        // The management-action amount returned here is added to the diversified charge, both for
        // the operational-risk cap base and for the pre-tax requirement.
        var mgmtActionPriority = IcsInsuranceIntegration.ApplyManagementActionCap(run, package, lifeDetail, marketDetail, summary.NonLifeRisk, summary.CatastropheRisk, summary.CreditRisk, 1, 1);
        // Operational risk is capped where the basis sets a cap, as a share of the diversified
        // requirement after the management actions. The lower of the amount and the cap is
        // recognised and stated.
        package.BasisResult.OperationalRiskBeforeCap = summary.OperationalRisk;
        // The cap applies only when the basis defines a share.
        if (basis.OperationalRiskCap is { } opRiskCap)
        {
            // The base is floored at zero, so a large negative management-action amount cannot
            // produce a negative cap.
            var cappedRequirement = Math.Max(0, summary.DiversifiedRiskCharge + mgmtActionPriority);
            var cap = opRiskCap * cappedRequirement;
            package.BasisResult.OperationalRiskCap = cap;
            // Example: a 10% cap with a diversified charge of 900 and a management-action amount
            // of −100 gives a base of 800 and a cap of 80. An operational risk of 95 is then
            // capped, and the Cap component carries −15.
            if (summary.OperationalRisk > cap + TaxEffectRoundingTolerance)
            {
                package.BasisResult.OperationalRiskCapped = true;
                operationalCalculation.Components.Add(new IcsChargeComponentResult { Key = "Cap", Label = $"{basis.Name} cap: {opRiskCap:P0} of the diversified requirement for the other risks", Exposure = cappedRequirement, Stress = opRiskCap, Amount = cap - summary.OperationalRisk, Status = IcsCalculationStatus.Complete, Source = basis.Regulator, Note = $"Operational risk {summary.OperationalRisk:N0} is capped at {cap:N0}." });
                operationalCalculation.Note = Append(operationalCalculation.Note, $"{basis.Name}: capped at {opRiskCap:P0} of the diversified requirement for the other risks ({cappedRequirement:N0}).");
                operationalCalculation.Amount = cap;
                // The summary is updated too, so the pre-tax requirement and the cost-of-capital
                // MOCE below use the capped amount.
                summary.OperationalRisk = cap;
            }
        }
        // The prescribed capital requirement is the diversified total less the recoverability
        // of deferred tax assets and the net deferred tax liability (the "tax effect").
        summary.PreTaxPrescribedCapitalRequirement = Math.Max(
            0,
            summary.DiversifiedRiskCharge + summary.OperationalRisk + summary.NonInsuranceRisk + mgmtActionPriority);
        // Native tax is calculated only now, because it is a rate applied to the pre-tax
        // requirement just computed.
        if (nativeTax)
        {
            // The new module is swapped into the same position of package.Modules, so the status,
            // indicative and supplied-key checks later see the calculated module instead of the
            // placeholder.
            var calculatedModule = TaxEffectModule(run, summary.PreTaxPrescribedCapitalRequirement, basis);
            package.Modules[package.Modules.IndexOf(taxModule)] = calculatedModule;
            taxModule = calculatedModule;
            summary.TaxEffect = taxModule.Amount;
            if (taxModule.Status != IcsCalculationStatus.Complete)
                package.CoverageIssues.Add(new IcsCoverageIssue { Severity = "Warning", Purpose = IcsIssuePurpose.StatusSummary, Code = "MODULE_STATUS:" + taxModule.Key, ShortMessage = "Complete the ICS tax settings (tax rate, recoverability amounts and source).", Area = taxModule.Label, Message = taxModule.Note });
        }
        // The tax effect cannot push the requirement below zero. For example, pre-tax 500 and tax
        // 120 give 380, while tax 600 gives 0 and triggers the warning below.
        summary.PrescribedCapitalRequirement = Math.Max(0, summary.PreTaxPrescribedCapitalRequirement - summary.TaxEffect);
        // The warning fires only when the floor actually bit, beyond rounding slack.
        if (summary.TaxEffect > summary.PreTaxPrescribedCapitalRequirement + TaxEffectRoundingTolerance)
        {
            package.CoverageIssues.Add(new IcsCoverageIssue
            {
                Severity = "Warning",
                Purpose = IcsIssuePurpose.ActionRequired,
                Code = "TAX_EXCEEDS_PRETAX",
                Area = "Tax effect",
                ShortMessage = "The tax effect exceeds the pre-tax requirement.",
                Message = $"The supplied tax effect ({summary.TaxEffect:N0}) is larger than the pre-tax prescribed capital requirement ({summary.PreTaxPrescribedCapitalRequirement:N0}), so the requirement is floored at zero. Check the tax-effect total and its recoverability evidence."
            });
        }

        // Margin over current estimate: fixed shares of the life and non-life risk charges, or
        // the basis's own cost-of-capital method where it states one, with the percentile
        // amount stated beside it.
        const double micMortality = 0.4023688169343453, micLongevity = 0.1495908389102821;
        // The percentile MOCE is the two fixed factors above applied to the life risk and the
        // non-life risk. It is recorded even when the basis uses cost of capital, and it is the
        // fallback when that method has no run-off.
        var micPercentile = micMortality * summary.LifeRisk + micLongevity * summary.NonLifeRisk;
        package.BasisResult.MocePercentile = micPercentile;
        // Runs after the operational cap, so the cost-of-capital MOCE uses the capped operational
        // risk.
        summary.Moce = basis.MoceMethod == IcsMoceMethod.CostOfCapital ? CostOfCapitalMoce(run, package, basis, micPercentile) : micPercentile;
        var sharedSummary = sharedValuation.Summary;
        var governedBalanceSheets = run.IcsBalanceSheetInputs.ToList();
        // The shared valuation's reinsurance recoverables are swapped for the ICS liability rows'
        // recoverables. For example, total assets 10,000, a shared recoverable of 300 and an ICS
        // recoverable of 250 give 9,950.
        var calculatedAssets = sharedSummary.TotalAssets - sharedSummary.ReinsuranceRecoverables + package.Liabilities.Sum(x => x.ReinsuranceRecoverable);
        var calculatedCurrentEstimate = package.Liabilities.Sum(x => x.CurrentEstimate);
        // Calculated other liabilities are the sum of the shared valuation's other, derivative and
        // financing liabilities.
        var calculatedOtherLiabilities = sharedSummary.OtherLiabilities + sharedSummary.DerivativeLiabilities + sharedSummary.FinancingLiabilities;
        // The calculated balance sheet is approved only by exactly one row flagged
        // UseCalculatedValues. A flagged row among several is rejected below.
        var approvedCalculatedBalance = governedBalanceSheets.Count == 1 && governedBalanceSheets[0].UseCalculatedValues;
        // Without approval, each side is the sum over the supplied rows. With no rows these sums
        // are 0, but balanceComplete is then false.
        var selectedAssets = approvedCalculatedBalance ? calculatedAssets : governedBalanceSheets.Sum(x => x.MavAssets);
        var selectedCurrentEstimate = approvedCalculatedBalance ? calculatedCurrentEstimate : governedBalanceSheets.Sum(x => x.CurrentEstimate);
        var selectedOtherLiabilities = approvedCalculatedBalance ? calculatedOtherLiabilities : governedBalanceSheets.Sum(x => x.OtherLiabilities);
        // Complete requires at least one row, every row governed, scopes distinct after trimming
        // and ignoring case, and finite selected sides. For example, rows scoped "Life" and " life
        // " count as one scope and fail.
        var balanceComplete = governedBalanceSheets.Count > 0 && governedBalanceSheets.All(IsGovernedBalanceSheet)
            && governedBalanceSheets.Select(x => x.Scope.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).Count() == governedBalanceSheets.Count
            && double.IsFinite(selectedAssets) && double.IsFinite(selectedCurrentEstimate) && double.IsFinite(selectedOtherLiabilities);
        // A flagged row alongside other rows would count the whole calculated scope twice, so it
        // is an Error and the balance sheet is incomplete.
        if (governedBalanceSheets.Any(x => x.UseCalculatedValues) && !approvedCalculatedBalance)
        {
            balanceComplete = false;
            package.CoverageIssues.Add(new IcsCoverageIssue { Severity = "Error", Area = "ICS balance sheet", Code = "ICS_BALANCE_SHEET_CALCULATED", ShortMessage = "Only a single ICS balance-sheet row can approve the calculated values.", Message = "UseCalculatedValues approves the application's whole MAV balance sheet, so it must be the only ICS balance-sheet row; with other rows the scope would be counted twice." });
        }
        // An approved calculated balance sheet is further checked liability by liability against
        // the ICS current estimates.
        if (approvedCalculatedBalance && balanceComplete)
        {
            // The approved calculated balance sheet needs every liability's ICS current
            // estimate; where some estimates are only partial, the ratio is at most indicative.
            var estimated = new HashSet<string>(package.Liabilities.Where(x => x.CurrentEstimateAvailable && double.IsFinite(x.CurrentEstimate)).Select(x => x.LiabilityId), StringComparer.OrdinalIgnoreCase);
            // Liabilities are matched by id ignoring case. Any run liability without a finite
            // available estimate makes the sheet incomplete, and up to ten ids are named.
            var missing = run.Liabilities.Select(x => x.Id).Where(id => !estimated.Contains(id)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            if (missing.Count > 0)
            {
                balanceComplete = false;
                package.CoverageIssues.Add(new IcsCoverageIssue { Severity = "Error", Area = "ICS balance sheet", Code = "ICS_BALANCE_SHEET_CALCULATED", ShortMessage = "The calculated balance sheet needs every liability's ICS current estimate.", Message = "UseCalculatedValues needs the ICS current estimate of every liability; it is not available for " + string.Join(", ", missing.Take(10)) + (missing.Count > 10 ? " and others" : string.Empty) + "." });
            }
            else
            {
                // Estimates that exist but are not Complete keep the sheet complete, yet they set
                // BalanceSheetEstimatesPartial, which rules out the effective ratio.
                var estimatePartial = package.Liabilities.Where(x => x.CurrentEstimateStatus != IcsCalculationStatus.Complete).Select(x => x.LiabilityId).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                if (estimatePartial.Count > 0)
                {
                    summary.BalanceSheetEstimatesPartial = true;
                    package.CoverageIssues.Add(new IcsCoverageIssue { Severity = "Warning", Purpose = IcsIssuePurpose.StatusSummary, Area = "ICS balance sheet", Code = "ICS_BALANCE_SHEET_ESTIMATES_PARTIAL", ShortMessage = "The approved balance sheet uses partial current estimates: the ratio is at most indicative.", Message = $"The application's MAV balance sheet is approved as the ICS balance sheet, but the ICS current estimate is partial for {estimatePartial.Count:N0} liabilit" + (estimatePartial.Count == 1 ? "y" : "ies") + " (" + string.Join(", ", estimatePartial.Take(10)) + (estimatePartial.Count > 10 ? " and others" : string.Empty) + "; see their coverage notes). The capital ratio is at most indicative until they are complete." });
                }
            }
        }
        // This flag is true only when the approved calculated sheet also passed every check above.
        // It decides the balance-sheet basis labels below.
        summary.BalanceSheetFromValuation = approvedCalculatedBalance && balanceComplete;
        // The selected values are used only for a complete sheet. Otherwise the calculated values
        // are shown, but the ratio stays unavailable because HasCapitalRatioBalanceSheet needs
        // balanceComplete.
        if (balanceComplete)
        {
            summary.MavAssets = selectedAssets;
            summary.CurrentEstimate = selectedCurrentEstimate;
            summary.OtherLiabilities = selectedOtherLiabilities;
        }
        else
        {
            // The fallback values feed MavNetAssets and the reconciliation even though the sheet
            // is incomplete.
            summary.MavAssets = calculatedAssets;
            summary.CurrentEstimate = calculatedCurrentEstimate;
            summary.OtherLiabilities = calculatedOtherLiabilities;
            package.CoverageIssues.Add(new IcsCoverageIssue
            {
                Severity = governedBalanceSheets.Count == 0 ? "Warning" : "Error",
                Area = "ICS balance sheet",
                Code = "ICS_BALANCE_SHEET",
                ShortMessage = governedBalanceSheets.Count == 0 ? "Supply an approved ICS balance sheet to calculate the capital ratio." : "Complete the ICS balance-sheet scope, amounts and source.",
                Message = governedBalanceSheets.Count == 0 ? "A complete ICS balance-sheet row with its source is required for a capital ratio." : "Every ICS balance-sheet row requires scope, finite non-negative values, a completeness assertion and source provenance."
            });
        }
        // MOCE is part of the MAV liabilities. For example, current estimate 5,000, MOCE 200 and
        // other liabilities 1,000 give 6,200, and assets of 8,000 leave net assets of 1,800.
        summary.MavLiabilities = summary.CurrentEstimate + summary.Moce + summary.OtherLiabilities;
        summary.MavNetAssets = summary.MavAssets - summary.MavLiabilities;
        package.MavBalanceSheet = IcsCapitalResourcesCalculator.BalanceSheet(
            calculatedAssets,
            calculatedCurrentEstimate,
            summary.Moce,
            calculatedOtherLiabilities,
            balanceComplete && !summary.BalanceSheetFromValuation,
            selectedAssets,
            selectedCurrentEstimate,
            selectedOtherLiabilities);
        // When the application's valuation is approved, every balance-sheet line is relabelled
        // with the approved-calculated basis text.
        if (summary.BalanceSheetFromValuation)
            foreach (var line in package.MavBalanceSheet)
                line.Basis = CalculatedBalanceSheetBasis;
        // A residual capital resource is resolved against the MAV net assets.
        var capitalResources = IcsCapitalResourcesCalculator.ResolveResidual(
            run.IcsCapitalResources.Where(IsGovernedCapitalResource).ToList(), summary.MavNetAssets, package.CoverageIssues);
        package.ResolvedCapitalResources = capitalResources;
        // True only when at least one row resolved and every run row was valid. A single invalid
        // row removes explicit resources and therefore any ratio.
        summary.HasExplicitCapitalResources = capitalResources.Count > 0 && capitalResources.Count == run.IcsCapitalResources.Count;
        // Each invalid capital-resource row adds an Error, and its RecordId is the row's name.
        foreach (var invalid in run.IcsCapitalResources.Where(x => !IsGovernedCapitalResource(x)))
        {
            // A non-empty normalized tier means the tier was readable, so the row failed on
            // another field and gets the input code instead of the tier code.
            var nameOnly = IcsCapitalTiers.Normalize(invalid.Tier).Length > 0;
            package.CoverageIssues.Add(new IcsCoverageIssue
            {
                Severity = "Error",
                Area = "Capital resources",
                Code = nameOnly ? "CAPITAL_RESOURCE_INPUT" : "CAPITAL_RESOURCE_TIER",
                ShortMessage = nameOnly ? "Complete the capital-resource name, tier, eligible amount and source." : "Use one of the ICS capital tiers: " + string.Join(", ", IcsCapitalTiers.All) + ".",
                RecordId = invalid.Name,
                Message = nameOnly || string.IsNullOrWhiteSpace(invalid.Tier)
                    ? "Every ICS capital-resource row requires name, tier, finite eligible amount and source provenance."
                    : $"Tier '{invalid.Tier.Trim()}' is not an ICS capital tier. Use one of: {string.Join(", ", IcsCapitalTiers.All)}. The row is excluded and no capital ratio is shown until it is corrected."
            });
        }
        // Rows whose tier was read without a sub-tier are flagged through the out value of
        // Normalize, and the note states the tier they were read as.
        foreach (var named in capitalResources.Where(x => { IcsCapitalTiers.Normalize(x.Tier, out var readWithoutSubTier); return readWithoutSubTier; }))
            package.CoverageIssues.Add(new IcsCoverageIssue
            {
                Severity = "Info",
                Purpose = IcsIssuePurpose.ModelNote,
                Area = "Capital resources",
                Code = "CAPITAL_RESOURCE_TIER_READ",
                RecordId = named.Name,
                ShortMessage = "A tier without its sub-tier is read as Tier 1 Unlimited or Tier 2 Paid-Up.",
                Message = $"Tier '{named.Tier.Trim()}' is read as {IcsCapitalTiers.Normalize(named.Tier)}. State the sub-tier (Unlimited or Limited for Tier 1, Paid-Up or Non-Paid-Up for Tier 2) so the tier limits apply as intended."
            });
        // Composition limits (ICS 2024 Level 1, capital resources — composition limits). Apply
        // the supplied overrides where valid, the defaults otherwise, and state which were used.
        var tierWarnings = new List<string>();
        // Out-of-range supplied limits are replaced by defaults inside Resolve. Each replacement
        // leaves a warning message, which is turned into an issue here.
        var tierLimits = IcsCapitalLimits.Resolve(run.IcsParameters, tierWarnings);
        foreach (var warning in tierWarnings)
            package.CoverageIssues.Add(new IcsCoverageIssue { Severity = "Warning", Area = "Capital resources", Code = "CAPITAL_TIER_LIMIT_INPUT", ShortMessage = "A supplied tier limit is outside 0% to 100%; the default is used.", Message = warning });
        // By default the tier limits are measured against the final PCR.
        var requirementForLimits = summary.PrescribedCapitalRequirement;
        if (basis.TierLimitsBeforeTransitional)
        {
            // For bases that set the limits before transitional measures, the requirement comes
            // from a full rerun of the calculation, so this step repeats every module calculation
            // once.
            requirementForLimits = RequirementBeforeTransitional(originalRun, sharedValuation, basis);
            package.BasisResult.RequirementBeforeTransitional = requirementForLimits;
            package.CoverageIssues.Add(new IcsCoverageIssue
            {
                Severity = "Info",
                Purpose = IcsIssuePurpose.ModelNote,
                Area = "Capital resources",
                Code = "BASIS_TIER_LIMIT_BASE",
                ShortMessage = $"{basis.Name}: the tier limits are set on the requirement before the transitional measures ({requirementForLimits:N0}).",
                Message = $"With a {basis.Name} transitional measure, the limits on Tier 1 Limited and Tier 2 capital are set on the requirement before the transitional measures ({requirementForLimits:N0}), not on the requirement after them ({summary.PrescribedCapitalRequirement:N0})." });
        }
        // Tiering applies the composition limits to the resolved resources against the chosen
        // requirement.
        var tiering = IcsCapitalResourcesCalculator.Tiering(capitalResources, requirementForLimits, 1, tierLimits);
        package.CapitalTiering = tiering;
        summary.CapitalResourcesBeforeTierLimits = tiering.BeforeLimits;
        summary.EligibleCapitalResources = tiering.Eligible;
        // Transitional capital is added after tiering. It is therefore never cut by the tier
        // limits and is not part of BeforeLimits or ExcludedByLimits.
        if (basis.TransitionalCapital > 0)
        {
            // A transitional amount is added to the eligible capital resources after the tier limits.
            summary.EligibleCapitalResources += basis.TransitionalCapital;
            package.BasisResult.TransitionalCapital = basis.TransitionalCapital;
            // The wording depends only on whether the basis id is TWICS.
            var name = basis.Id == "TWICS" ? "net asset transitional measure" : "transitional measure for the capital decrease (TAC)";
            package.CoverageIssues.Add(new IcsCoverageIssue
            {
                Severity = "Info",
                Purpose = IcsIssuePurpose.ModelNote,
                Area = "Capital resources",
                Code = "BASIS_TRANSITIONAL_CAPITAL",
                ShortMessage = $"{basis.Name} {(basis.Id == "TWICS" ? "net asset transitional measure" : "transitional measure TAC")} adds {basis.TransitionalCapital:N0} to the available capital.",
                Message = $"The {basis.Name} {name} adds {basis.TransitionalCapital:N0} to the eligible capital resources (after the tier limits)."
            });
        }
        // The excluded amount and the tiering status are copied even when tiering was not applied.
        summary.CapitalResourcesExcludedByTierLimits = tiering.ExcludedByLimits;
        summary.CapitalTieringStatus = tiering.Status;
        // The note is raised only when tiering was applied and more than half a unit was excluded,
        // so rounding residues stay silent.
        if (tiering.Applied && tiering.ExcludedByLimits > 0.005)
            package.CoverageIssues.Add(new IcsCoverageIssue
            {
                Severity = "Info",
                Purpose = IcsIssuePurpose.ModelNote,
                Area = "Capital resources",
                Code = "CAPITAL_TIER_LIMITS",
                ShortMessage = "The tier limits exclude part of the capital resources from the ratio.",
                Message = $"{tiering.Status} Capital resources before the tier limits {tiering.BeforeLimits:N0}; eligible {tiering.Eligible:N0}; excluded {tiering.ExcludedByLimits:N0} ({CapitalLimitsSource})."
            });
        // The MAV basis label has three cases: the approved calculated sheet, a complete supplied
        // sheet, or an indicative calculated one.
        var reconciliation = IcsCapitalResourcesCalculator.Reconcile(
            capitalResources,
            summary.MavNetAssets,
            summary.BalanceSheetFromValuation ? CalculatedBalanceSheetBasis : balanceComplete ? "Approved ICS balance sheet" : "App valuation (indicative: no approved ICS balance sheet)",
        1,
        tiering);
        package.CapitalReconciliation = reconciliation;
        // Null when the reconciliation could not be made, so a zero difference is not reported for
        // a missing comparison.
        summary.CapitalReconcilingDifference = reconciliation.Available ? reconciliation.ReconcilingDifference : null;
        summary.CapitalResourcesNote = tiering.Applied
            ? $"Before tier limits {tiering.BeforeLimits:N0}; excluded {tiering.ExcludedByLimits:N0}{(tierLimits.Overridden ? " (supplied limits)" : " (default limits)")}"
            : string.Empty;
        // Example: with net assets of 2,000,000 the allowed difference is max(0.01, 0.002) = 0.01,
        // so 0.005 is silent. At 10,000,000,000 the allowance grows to 10.
        if (reconciliation.Available && Math.Abs(reconciliation.ReconcilingDifference) > Math.Max(0.01, CapitalResourcesEvidenceTolerance * Math.Max(Math.Abs(reconciliation.MavNetAssets), Math.Abs(reconciliation.ResourcesInMavNetAssets))))
            package.CoverageIssues.Add(new IcsCoverageIssue { Severity = "Warning", Area = "Capital resources", Code = "CAPITAL_RECONCILIATION", ShortMessage = "Explain the difference between the MAV net assets and the capital resources.", Message = $"The capital resources counted in the MAV net assets ({reconciliation.ResourcesInMavNetAssets:N0}) differ from the MAV net assets ({reconciliation.MavNetAssets:N0}, {reconciliation.MavBasis.ToLowerInvariant()}) by {reconciliation.ReconcilingDifference:N0}. Add the missing deductions or adjustments on the ICS capital resources, or mark items that are not part of the MAV net assets, so that the difference is explained. The ratio uses the supplied capital resources." });

        // Both denominators must be complete before Surplus / PCR can be calculated. Missing
        // data makes the result indicative without silently substituting a value.
        summary.HasCapitalRatioBalanceSheet = balanceComplete && run.Assets.Count > 0 && run.Liabilities.Count > 0
            && summary.MavAssets > FinancialZeroTolerance && summary.MavLiabilities > FinancialZeroTolerance;
        // Status covers every entry in Modules, including InsuranceInputs pseudo-modules and the
        // swapped-in tax module.
        summary.Status = package.Modules.All(x => x.Status == IcsCalculationStatus.Complete)
            ? IcsCalculationStatus.Complete
            : IcsCalculationStatus.Partial;
        // Lists the keys of every non-complete module once each. Several InsuranceInputs rows
        // therefore appear as one key.
        summary.IncompletePcrModules = string.Join(", ", package.Modules
            .Where(x => x.Status != IcsCalculationStatus.Complete)
            .Select(x => x.Key)
            .Distinct());
        // Modules using a supplied total are listed in the ratio basis text and switch the final
        // status message.
        var usedSuppliedModuleKeys = package.Modules.Where(x => x.UsesSuppliedTotal).Select(x => x.Key).Distinct().ToArray();
        summary.CapitalRatioBasis = basis.StandardVersion + ". " +
            (usedSuppliedModuleKeys.Length == 0
                ? "Calculated module amounts (standard or detailed inputs)."
                : "Supplied module totals: " + string.Join(", ", usedSuppliedModuleKeys) + ". Other modules are calculated by the app. Modules with a supplied total do not respond to changes in line-item inputs.");
        // The effective ratio requires complete modules, non-partial estimates, explicit
        // resources, a positive balance sheet and requirement, and finite operands. For example,
        // 1,500 eligible over a PCR of 1,000 gives 1.5.
        summary.HasEffectiveCapitalRatio = summary.Status == IcsCalculationStatus.Complete
            && !summary.BalanceSheetEstimatesPartial
            && summary.HasExplicitCapitalResources
            && summary.HasCapitalRatioBalanceSheet
            && summary.PrescribedCapitalRequirement > FinancialZeroTolerance
            && double.IsFinite(summary.EligibleCapitalResources) && double.IsFinite(summary.PrescribedCapitalRequirement);
        // Null rather than zero when any condition fails.
        summary.EffectiveCapitalRatio = summary.HasEffectiveCapitalRatio ? summary.EligibleCapitalResources / summary.PrescribedCapitalRequirement : null;

        // An indicative ratio uses the same arithmetic with partial calculated modules or
        // incomplete balance-sheet fields, so it must not clear their coverage issues.
        var suppliedProblems = IcsGovernedInputs.SuppliedChargeProblems(run);
        // Indicative applies only when the effective ratio is unavailable for a reason that can be
        // tolerated, meaning partial modules or partial estimates. All the other conditions of the
        // effective ratio must still hold.
        summary.HasIndicativeCapitalRatio = !summary.HasEffectiveCapitalRatio
            && (summary.Status == IcsCalculationStatus.Partial || summary.BalanceSheetEstimatesPartial)
            && ModulesAllowIndicativeRatio(package.Modules, suppliedProblems)
            && summary.HasExplicitCapitalResources
            && summary.HasCapitalRatioBalanceSheet
            && summary.PrescribedCapitalRequirement > FinancialZeroTolerance
            && double.IsFinite(summary.EligibleCapitalResources)
            && double.IsFinite(summary.PrescribedCapitalRequirement);
        // Uses the same division as the effective ratio, so the two differ only in which flag
        // allows them.
        summary.IndicativeCapitalRatio = summary.HasIndicativeCapitalRatio
            ? summary.EligibleCapitalResources / summary.PrescribedCapitalRequirement : null;

        // The status text is derived from the flags set above, so it must come after them.
        summary.CapitalRatioStatus = CapitalRatioStatus(summary, usedSuppliedModuleKeys.Length != 0, suppliedProblems, basis);
        // On a local basis, supplied totals are not recalibrated, so a warning lists the modules
        // that used them.
        if (!basis.IsIcs && usedSuppliedModuleKeys.Length != 0)
            package.CoverageIssues.Add(new IcsCoverageIssue { Severity = "Warning", Purpose = IcsIssuePurpose.ModelNote, Code = "BASIS_SUPPLIED_TOTALS", Area = basis.Name, ShortMessage = $"Supplied ICS totals are used as they are for {basis.Name}.",
                Message = $"{string.Join(", ", usedSuppliedModuleKeys)} use" + (usedSuppliedModuleKeys.Length == 1 ? "s" : string.Empty) + $" a supplied total (ICSRiskChargeInputs). A supplied total is one amount: the {basis.Name} calibration is not applied to it, so it is the ICS amount unless it was entered on the {basis.Name} basis. Use the detailed routes for the {basis.Name} stresses." });
        // Where the basis sets a basic capital minimum, the basic capital (Tier 1 unlimited
        // and eligible Tier 1 limited) is stated over the requirement and tested against it.
        if (basis.BasicCapitalMinimum is { } basicMinimum)
        {
            // Basic capital is Tier 1 Unlimited plus both eligible Tier 1 Limited amounts as the
            // tiering reports them. Transitional capital is not included.
            var basicCapital = tiering.Tier1Unlimited + tiering.EligibleTier1Limited + tiering.EligibleTier1LimitedLossAbsorbing;
            package.BasisResult.BasicCapital = basicCapital;
            package.BasisResult.BasicCapitalMinimum = basicMinimum;
            package.BasisResult.BasicCapitalRatio = summary.DisplayCapitalRatio is { } && summary.PrescribedCapitalRequirement > FinancialZeroTolerance
                ? basicCapital / summary.PrescribedCapitalRequirement : null;
            package.BasisResult.BasicCapitalTest = package.BasisResult.BasicCapitalRatio is { } basicRatio
                ? $"Basic capital ratio {basicRatio:P1} ({(basicRatio >= basicMinimum ? "at or above" : "below")} the {basicMinimum:P0} minimum that applies from 1 January 2027; 0% to {basicMinimum:P0}: recommendation, below 0%: requirement)."
                : "No basic capital ratio: the ratio is not available.";
        }
        // The level is looked up from the displayed ratio. A null level with a ratio shown means
        // the ratio is above every level, and no ratio gives an empty text.
        var basisLevel = basis.InterventionFor(summary.DisplayCapitalRatio);
        summary.InterventionLevel = summary.DisplayCapitalRatio is null ? string.Empty
            : basisLevel is null ? $"Above every {basis.Name} intervention level"
            : $"{basisLevel.Category}: {basisLevel.Action}";
        package.BasisResult.InterventionCategory = basisLevel?.Category ?? string.Empty;
        // Taiwan's overall capital level: the ratio level and the net worth ratio levels,
        // the strictest applying.
        if (basis.Id == "TWICS")
            ApplyTaiwanCapitalLevel(summary, package.BasisResult, basis, basisLevel);

        // Per-item totals are set last, after the concentration and credit charges have been
        // written onto the items.
        ApplyPerItemTotals(run, package);

        // The returned package holds every module, issue, balance sheet and ratio built above. No
        // other state is kept by the engine.
        return package;
    }

    // The requirement with the transitional measures switched off, from a copy of the run
    // with only the local settings kept: the base used for the tier limits.
    private double RequirementBeforeTransitional(RunModel input, CalculationPackage sharedValuation, IcsBasis basis)
    {
        // With no local settings the requirement before transitional measures is 0, and that value
        // is then used as the base for the tier limits.
        var settings = IcsBasis.LocalSettings(input, basis);
        if (settings == null) return 0;
        // Only the local basis settings object is replaced on the copy. The new object copies the
        // listed fields, so any other local setting keeps its type default in the rerun.
        var baseRun = input.ShallowCopy();
        baseRun.TaiwanIcsSettings = new IcsLocalBasisSettings
        {
            TaxRate = settings.TaxRate,
            MortalityStress = settings.MortalityStress,
            LongevityStress = settings.LongevityStress,
            LapseStress = settings.LapseStress,
            MorbidityStress = settings.MorbidityStress,
            UspSource = settings.UspSource,
            NetWorthRatio = settings.NetWorthRatio,
            NetWorthRatioPrior = settings.NetWorthRatioPrior,
            Source = settings.Source
        };
        // Runs the whole calculation again on the copy with the TaiwanIcs basis and keeps only its
        // PCR. The rerun's coverage issues and modules are discarded.
        return Calculate(baseRun, sharedValuation, IcsBasis.TaiwanIcs).Summary.PrescribedCapitalRequirement;
    }

    // Taiwan's capital levels: the level from the capital ratio and the level from the net
    // worth ratios, the stricter of the two applying.
    internal static void ApplyTaiwanCapitalLevel(IcsCalculationSummary summary, IcsBasisResult result, IcsBasis basis, IcsInterventionLevel? ratioLevel)
    {
        // The net worth ratios are copied into the result even when neither is supplied.
        result.NetWorthRatio = basis.NetWorthRatio;
        result.NetWorthRatioPrior = basis.NetWorthRatioPrior;
        // −1 means no ratio is shown, and 0 means the ratio is above every basis level. Otherwise
        // it is the position of the basis category in TaiwanCapitalLevels, which is −1 if that
        // category is not listed there.
        var ratioIndex = summary.DisplayCapitalRatio is null ? -1 : ratioLevel == null ? 0 : Array.IndexOf(TaiwanCapitalLevels, ratioLevel.Category);
        var netWorthIndex = TaiwanNetWorthLevel(basis.NetWorthRatio, basis.NetWorthRatioPrior);
        result.NetWorthLevel = netWorthIndex < 0 ? string.Empty : TaiwanCapitalLevels[netWorthIndex];
        // The stricter level is the larger index. For example, a ratio level of 1 and a net worth
        // level of 2 give 2, taken from the net worth ratios.
        var index = Math.Max(ratioIndex, netWorthIndex);
        // With neither a ratio nor any net worth ratio, the capital level stays empty and the
        // intervention text set earlier is kept.
        if (index < 0) { result.CapitalLevel = string.Empty; return; }
        result.CapitalLevel = TaiwanCapitalLevels[index];
        // Adequate capital carries no intervention category.
        result.InterventionCategory = index == 0 ? string.Empty : TaiwanCapitalLevels[index];
        var fromNetWorth = netWorthIndex > ratioIndex;
        // The action text comes from the basis level whose category matches. If none matches, it
        // is empty.
        var action = basis.InterventionLevels.FirstOrDefault(x => x.Category == TaiwanCapitalLevels[index])?.Action ?? string.Empty;
        // This overwrites the intervention text set in Calculate, so on this basis the combined
        // Taiwan level is what is reported.
        summary.InterventionLevel = index == 0
            ? TaiwanCapitalLevels[0] + (netWorthIndex < 0 ? " on the ratio (no net worth ratios supplied)." : ".")
            : fromNetWorth
                ? TaiwanCapitalLevels[index] + " (from the net worth ratios): " + action
                : TaiwanCapitalLevels[index] + ": " + action;
    }

    /// <summary>0 Adequate, 1 Insufficient, 2 Significantly insufficient, 3 Severely
    /// insufficient, -1 not determinable. 3 for a negative latest net worth ratio; 2 where the
    /// latest and the prior ratios are both below 2%; 1 where both are below 3%.</summary>
    public static int TaiwanNetWorthLevel(double? latest, double? prior)
    {
        // −1 only when neither ratio is supplied. If just one is present and the latest is not
        // negative, the result is 0.
        if (latest is null && prior is null) return -1;
        // A negative latest ratio is the severest level whatever the prior ratio is.
        if (latest is < 0) return 3;
        if (latest is double v1 && prior is double v0)
        {
            // Both ratios must fall below the threshold. For example, latest 0.015 and prior 0.01
            // give 2, while latest 0.025 and prior 0.028 give 1.
            if (v1 < 0.02 && v0 < 0.02) return 2;
            if (v1 < 0.03 && v0 < 0.03) return 1;
        }
        // Also reached when only one ratio is supplied. For example, latest 0.01 with no prior
        // gives 0.
        return 0;
    }

    private static void ApplyPerItemTotals(RunModel run, IcsCalculationPackage package)
    {
        // An asset's undiversified total is the plain sum of its seven charges. No diversification
        // is applied per item.
        foreach (var asset in package.Assets)
            asset.TotalUndiversifiedCharge = asset.InterestRateCharge + asset.NdsrCharge + asset.EquityCharge + asset.RealEstateCharge + asset.CurrencyCharge + asset.CreditCharge + asset.ConcentrationCharge;
        // Derivatives carry no equity or real-estate charge in this sum.
        foreach (var derivative in package.Derivatives)
            derivative.TotalUndiversifiedCharge = derivative.InterestRateCharge + derivative.NdsrCharge + derivative.CurrencyCharge + derivative.CreditCharge + derivative.ConcentrationCharge;
        // SFTs sum interest, currency, credit and concentration charges only. They carry no NDSR,
        // equity or real-estate charge here.
        foreach (var sft in package.SecuritiesFinancingTransactions)
            sft.TotalUndiversifiedCharge = sft.InterestRateCharge + sft.CurrencyCharge + sft.CreditCharge + sft.ConcentrationCharge;
        foreach (var row in package.Liabilities)
        {
            // A liability is attributed the governed Life, NonLife and Catastrophe supplied totals
            // whose module is not on the detailed route and whose Portfolio equals its id or name,
            // ignoring case.
            var allocated = run.IcsRiskChargeInputs.Where(x =>
                (IcsModuleKeys.Is(x.Module, "Life") || IcsModuleKeys.Is(x.Module, "NonLife") || IcsModuleKeys.Is(x.Module, "Catastrophe"))
                && !IcsInsuranceSupport.Detailed(run, x.Module)
                && (x.Portfolio.Equals(row.LiabilityId, StringComparison.OrdinalIgnoreCase)
                   || x.Portfolio.Equals(row.LiabilityName, StringComparison.OrdinalIgnoreCase)))
                .Where(IcsGovernedInputs.IsGoverned).ToList();
            // Zero with no matching rows, and InsuranceRiskAllocated then tells a true zero apart
            // from no allocation.
            row.InsuranceRiskCharge = allocated.Sum(x => x.Amount);
            row.InsuranceRiskAllocated = allocated.Count > 0;
            // When any of these modules uses detailed inputs, every liability row gets the same
            // note, appended after a leading space. The module names are compared here with exact
            // case.
            if (run.IcsInsuranceSettings.Any(x => x.UseDetailedInputs && (x.Module == "Life" || x.Module == "NonLife" || x.Module == "Catastrophe")))
                row.CoverageNote += " Detailed insurance charges are reported at their prescribed HRG/segment/module levels in Insurance audit; supplied portfolio-total attribution is not added to them.";
        }
    }

    /// <summary>
    /// Joins notes with one space. A blank current note is replaced outright, so no leading space
    /// appears.
    /// </summary>
    private static string Append(string current, string note) => string.IsNullOrWhiteSpace(current) ? note : current + " " + note;

    // Every package of a local basis states the standard version it was calculated on and
    // the import/supply asymmetry of runs on a book basis.
    private static void AddBasisNotes(RunModel run, IcsCalculationPackage package, IcsBasis basis)
    {
        // At most six modelled differences are named in the summary message, and the full list is
        // left to the comparison view.
        var changed = basis.Differences.Where(x => x.Modelled).Select(x => x.Item.ToLowerInvariant() + " (" + x.Basis + ")").Take(6);
        package.CoverageIssues.Add(new IcsCoverageIssue
        {
            Severity = "Info",
            Purpose = IcsIssuePurpose.ModelNote,
            Code = "BASIS",
            Area = basis.Name,
            ShortMessage = basis.Name + ": the ICS calculated on the " + basis.Name + " basis from the same ICS inputs.",
            Message = basis.RegimeName + " is calculated from the ICS inputs with the " + basis.Name + " calibration where it differs from ICS 2024: " + string.Join("; ", changed) + ". The full list, with how sure each item is, is in the ICS-family comparison."
        });
        // Each local note and each local problem becomes its own issue, and problems are marked as
        // needing action.
        foreach (var note in basis.LocalNotes)
            package.CoverageIssues.Add(new IcsCoverageIssue { Severity = "Info", Purpose = IcsIssuePurpose.ModelNote, Code = "BASIS_LOCAL_SETTINGS", Area = basis.Name, ShortMessage = basis.Name + " local settings are applied.", Message = note });
        foreach (var problem in basis.LocalProblems)
            package.CoverageIssues.Add(new IcsCoverageIssue { Severity = "Warning", Purpose = IcsIssuePurpose.ActionRequired, Code = "BASIS_LOCAL_SETTINGS", Area = basis.Name, ShortMessage = "Correct the " + basis.Name + " local settings.", Message = problem });
        // Life groups and market bases using scenario values are listed together. Up to ten are
        // named, and they get no local-basis stresses.
        var scenarioScopes = run.IcsLifeGroups.Where(g => g.ProjectionMode == "ScenarioValues").Select(g => g.GroupId)
            .Concat(run.IcsMarketBases.Where(m => m.Method == "ScenarioValues").Select(m => "market " + m.SubRisk)).ToList();
        if (scenarioScopes.Count > 0)
            package.CoverageIssues.Add(new IcsCoverageIssue
            {
                Severity = "Warning",
                Purpose = IcsIssuePurpose.ModelNote,
                Code = "BASIS_SCENARIO_VALUES",
                Area = basis.Name,
                ShortMessage = "Supplied scenario values are used as they are for " + basis.Name + ".",
                Message = string.Join(", ", scenarioScopes.Take(10)) + (scenarioScopes.Count > 10 ? " and others" : string.Empty) + " use supplied scenario values (ScenarioValues): they are the values under the stresses they were calculated with — the ICS ones unless they were entered on the " + basis.Name + " basis — so the " + basis.Name + " stresses are not applied to them."
            });
        // The note appears whenever any recovery rows exist, whether or not they were valid above.
        if (run.IcsInsuranceRecoveries.Count > 0)
            package.CoverageIssues.Add(new IcsCoverageIssue
            {
                Severity = "Info",
                Purpose = IcsIssuePurpose.ModelNote,
                Code = "BASIS_RECOVERIES",
                Area = basis.Name,
                ShortMessage = "The reinsurance recovery profile allocates the " + basis.Name + " recoverable in proportion.",
                Message = "The recovery profile (ICSInsuranceRecoveries) is stated for the ICS stresses and is reconciled to the ICS reductions. On the " + basis.Name + " basis it allocates the " + basis.Name + " recoverable (gross less net diversified charge) to the reinsurers in proportion, without a reconciliation to the " + basis.Name + " reductions."
            });
        // The count of curve series the basis supplies for itself is recorded and decides the
        // curve note below.
        var ownCurves = IcsBasis.OwnCurveCount(run, basis);
        package.BasisResult.OwnCurveSeries = ownCurves;
        if (ownCurves > 0)
        {
            // Supplied balance-sheet rows are warned about only when the basis has its own curves,
            // because only then do they diverge from a revalued current estimate.
            if (run.IcsBalanceSheetInputs.Any(x => !x.UseCalculatedValues))
                package.CoverageIssues.Add(new IcsCoverageIssue
                {
                    Severity = "Warning",
                    Purpose = IcsIssuePurpose.ModelNote,
                    Code = "BASIS_BALANCE_SHEET",
                    Area = basis.Name,
                    ShortMessage = "Entered ICS balance-sheet amounts are not revalued on the " + basis.Name + " curves.",
                    Message = $"ICSBalanceSheetInputs states MAV amounts on the ICS basis. Where they are used, the {basis.Name} balance sheet keeps them: its current estimate is not revalued on the {basis.Name} curves (the risk charges are). Approve the application's balance sheet (UseCalculatedValues) to value the {basis.Name} current estimate on its own curves."
                });
        }
        package.CoverageIssues.Add(new IcsCoverageIssue
        {
            Severity = "Info",
            Purpose = IcsIssuePurpose.ModelNote,
            Code = "BASIS_CURVES",
            Area = basis.Name + " curves",
            ShortMessage = ownCurves > 0
                ? $"{ownCurves} {basis.Name} curve series are used; the ICS curves for the rest."
                : "The ICS curves are used for " + basis.Name + ".",
            Message = ownCurves > 0
                ? $"{ownCurves} curve series of the ICS curves have Basis {basis.Id}: {basis.Name} uses them in place of the ICS curves of the same currency, curve type, bucket and curve set, and the ICS curves for every other key."
                : basis.Id == "TWICS"
                    ? $"No curve of the ICS curves has Basis {basis.Id}, so {basis.Name} uses the ICS curves. Enter rows with Basis {basis.Id} (for example the FSC's TWD curve) to value {basis.Name} on curves of its own."
                    : $"No curve of the ICS curves has Basis {basis.Id}, so {basis.Name} uses the ICS curves. Build the {basis.Name} curves with the Curve builder, or enter rows with Basis {basis.Id}, to apply the {basis.Name} curve rules (ultimate forward rate, spread adjustment)."
        });
    }

    // The basis's cost-of-capital MOCE: the rate × the capital requirement (the diversified
    // insurance charges plus the operational risk charge) × a run-off factor, the sum over the
    // years of the share of the current estimate still held, discounted on the reporting
    // currency's risk-free curve where there is one. The run-off follows each liability's
    // projected gross outflows, or else its expected cash flows. Without any run-off, the
    // percentile MOCE is used.
    private static double CostOfCapitalMoce(RunModel run, IcsCalculationPackage package, IcsBasis basis, double percentileMoce)
    {
        // Runs after the capped operational risk and the contingent credit are in the summary,
        // since both feed the requirement.
        var summary = package.Summary;
        var basisResult = package.BasisResult;
        // The requirement diversifies the insurance risks with market set to 0 and credit set to
        // the contingent credit floored at zero. Non-insurance, the tax effect and management
        // actions are left out.
        var topLevel = basis.TopLevel(summary.LifeRisk, summary.NonLifeRisk, summary.CatastropheRisk, 0, Math.Max(0, summary.InsuranceContingentCredit));
        var requirement = Math.Max(0, topLevel + summary.OperationalRisk);
        // Method, rate and requirement are recorded first. The method text is overwritten below
        // when no run-off can be built.
        basisResult.MoceMethod = $"Cost of capital {basis.CostOfCapitalRate:P1}";
        basisResult.MoceCostOfCapitalRate = basis.CostOfCapitalRate;
        basisResult.MoceCapitalRequirement = requirement;
        var flows = new List<(double Estimate, double[] Shares)>();
        double coveredEstimate = 0, totalEstimate = 0;
        // Only liabilities with an available, finite estimate take part. Their absolute values
        // weight the run-off.
        foreach (var liability in package.Liabilities.Where(x => x.CurrentEstimateAvailable && double.IsFinite(x.CurrentEstimate)))
        {
            var estimate = Math.Abs(liability.CurrentEstimate);
            totalEstimate += estimate;
            // Only outflows at positive, finite times count, and negative outflows are floored to
            // zero. With no usable projection rows, the liability's expected cash flows are tried.
            var positive = liability.ProjectionAudit.Where(p => double.IsFinite(p.TimeYears) && p.TimeYears > 0 && double.IsFinite(p.GrossOutflow))
                .Select(p => (p.TimeYears, Math.Max(0, p.GrossOutflow))).ToList();
            if (positive.Count == 0) positive = ExpectedOutflows(run, liability.LiabilityId);
            var total = positive.Sum(f => f.Item2);
            // Liabilities with no estimate or no outflow still count in totalEstimate but not in
            // coveredEstimate, which lowers the covered share quoted in the note.
            if (estimate <= 0 || total <= 1e-12) continue;
            // The horizon is the last flow time rounded up, capped at 150 years. For example,
            // flows of 100 at 0.5, 1.5 and 2.5 years give a horizon of 3 and shares of 1, 2/3 and
            // 1/3.
            var horizon = (int)Math.Min(150, Math.Ceiling(positive.Max(f => f.Item1)));
            var shares = new double[horizon];
            for (var t = 0; t < horizon; t++)
                shares[t] = positive.Where(f => f.Item1 > t).Sum(f => f.Item2) / total;
            flows.Add((estimate, shares));
            coveredEstimate += estimate;
        }
        // With no liability run-off the percentile MOCE is returned, and the run-off factor is
        // recorded as 0.
        if (flows.Count == 0)
        {
            basisResult.MoceMethod = "Percentile (the " + basis.Name + " cost of capital needs the liabilities' cash flows)";
            basisResult.MoceNote = "No liability has an ICS cash-flow projection, so the run-off of the capital requirement cannot be projected: the percentile MOCE is used.";
            basisResult.MoceRunoffFactor = 0;
            package.CoverageIssues.Add(new IcsCoverageIssue { Severity = "Warning", Purpose = IcsIssuePurpose.ModelNote, Code = "BASIS_MOCE_RUNOFF", Area = basis.Name + " MOCE", ShortMessage = "The " + basis.Name + " cost-of-capital MOCE needs the liabilities' cash flows; the ICS percentile MOCE is used.",
                Message = $"The {basis.Name} MOCE is {basis.CostOfCapitalRate:P1} of the projected capital requirement, and the projection follows the run-off of the liabilities. No liability has an ICS cash-flow projection (insurance terms or a cash-flow schedule), so the ICS percentile MOCE ({percentileMoce:N0}) is used and the {basis.RatioName} is approximate." });
            return percentileMoce;
        }
        // Liabilities with shorter horizons contribute zero share in later years.
        var maxYears = flows.Max(p => p.Shares.Length);
        var totalEstimateAll = flows.Sum(p => p.Estimate);
        var curveSet = IcsCurveSet.ForRun(run, true);
        var hasRfrCurve = curveSet.HasCurve(run.ReportingCurrency, IcsCurveType.RFR, IcsLiabilityBucket.General, "");
        double runoff = 0;
        for (var t = 0; t < maxYears; t++)
        {
            // The share held in year t is the estimate-weighted average of each liability's share.
            // For example, estimates of 300 and 100 with shares of 1 and 0 give 0.75.
            var hold = flows.Sum(p => p.Estimate * (t < p.Shares.Length ? p.Shares[t] : 0)) / totalEstimateAll;
            // Year t is discounted at the risk-free rate for t + 1 years. If no curve or rate is
            // found, or the rate is −1 or below, the discount is 1.
            var discount = hasRfrCurve && curveSet.TryRate(run.ReportingCurrency, IcsCurveType.RFR, t + 1, out var rate, IcsLiabilityBucket.General, "") && rate > -1
                ? Math.Pow(1 + rate, -(t + 1)) : 1;
            runoff += hold * discount;
        }
        basisResult.MoceRunoffFactor = runoff;
        // Example: a 6% rate, a requirement of 1,000 and an undiscounted run-off of 1.5 give a
        // MOCE of 90.
        var moce = basis.CostOfCapitalRate * requirement * runoff;
        // The note also states the share of the current estimate whose own run-off was available.
        // That share is quoted only when some estimate lacked cash flows.
        basisResult.MoceNote = $"{basis.CostOfCapitalRate:P1} × capital requirement {requirement:N0} × run-off factor {runoff:N2} (the sum over the years of the share of the requirement still held, discounted" + (hasRfrCurve ? $" on the {run.ReportingCurrency} risk-free curve" : ", undiscounted: no risk-free curve for the reporting currency") + ")" + (coveredEstimate < totalEstimate - 1e-9 ? $"; the run-off of the liabilities with cash flows ({coveredEstimate / totalEstimate:P0} of the current estimate) is used for the rest." : ".");
        if (!hasRfrCurve)
            package.CoverageIssues.Add(new IcsCoverageIssue { Severity = "Warning", Purpose = IcsIssuePurpose.ModelNote, Code = "BASIS_MOCE_DISCOUNT", Area = basis.Name + " MOCE", ShortMessage = $"The {basis.Name} MOCE projection is not discounted: there is no {run.ReportingCurrency} RFR curve.",
                Message = $"The projected capital requirement of the {basis.Name} MOCE is discounted on the reporting currency's risk-free curve; the ICS curves have no {run.ReportingCurrency} RFR curve, so it is not discounted (the MOCE is overstated)." });
        return moce;
    }

    private static List<(double Time, double Amount)> ExpectedOutflows(RunModel run, string liabilityId)
    {
        // The liability is found by id ignoring case. An unknown id gives an empty list, and the
        // liability is then skipped.
        var liability = run.Liabilities.FirstOrDefault(x => x.Id.Equals(liabilityId, StringComparison.OrdinalIgnoreCase));
        if (liability == null) return new List<(double, double)>();
        try
        {
            // The base-scenario cash flows are projected. Only finite amounts at positive, finite
            // times are kept, with negative amounts floored to zero.
            return IcsLiabilityCashflowProjection.Prepare(run, liability, CurveScenario.Base).Cashflows
                .Where(c => double.IsFinite(c.TimeYears) && c.TimeYears > 0 && double.IsFinite(c.Amount))
                .Select(c => (c.TimeYears, Math.Max(0, c.Amount))).ToList();
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or OverflowException)
        {
            // Only these three exception types are caught and turned into no cash flows. Any other
            // exception propagates out of Calculate.
            return new List<(double, double)>();
        }
    }

    private static IcsModuleResult NonInsuranceModule(RunModel run)
    {
        // The explicit module is the default result. It is returned unchanged unless the scope is
        // asserted as None with a source.
        var module = IcsInsuranceRiskCalculator.ExplicitModule(run, "NonInsurance", "Non-insurance risk");
        // A supplied total (ICSRiskChargeInputs) is governed as usual.
        if (IcsGovernedInputs.Total(run, "NonInsurance") != null) return module;
        // A group with no non-insurance operations has no non-insurance charge. The scope must
        // be asserted and evidenced (ICSNonInsuranceScope = None with the source): the
        // calculation never silently writes zero.
        var settings = run.IcsParameters ?? new IcsParameterSettings();
        // Any scope other than None, compared after trimming and ignoring case, keeps the explicit
        // module.
        if (!settings.NonInsuranceScope.Trim().Equals("None", StringComparison.OrdinalIgnoreCase)) return module;
        // None without a source keeps the explicit module and only replaces its note, so the
        // status is not made Complete.
        if (string.IsNullOrWhiteSpace(settings.NonInsuranceSource))
        {
            module.Note = "ICSNonInsuranceScope None needs ICSNonInsuranceSource: the evidence that the ICS perimeter holds no non-insurance operations.";
            return module;
        }
        // A Complete zero module is returned, sourced from the trimmed evidence text and carrying
        // a single zero Scope component.
        return new IcsModuleResult
        {
            Key = "NonInsurance",
            Label = "Non-insurance risk",
            Amount = 0,
            Status = IcsCalculationStatus.Complete,
            Method = "No non-insurance operations in the ICS perimeter: zero by scope (L1-12)",
            Source = settings.NonInsuranceSource.Trim(),
            Note = "The settings state that the group holds no banking, asset management or other non-insurance entities, so no sectoral or non-insurance charge applies.",
            Components = { new IcsChargeComponentResult { Key = "Scope", Label = "Non-insurance operations: none", Amount = 0, Status = IcsCalculationStatus.Complete, Source = settings.NonInsuranceSource.Trim() } }
        };
    }

    // The tax effect: the tax rate applied to the requirement before tax, limited to the tax
    // recoverable (loss carry-back + post-stress future taxable income + net deferred tax
    // liability). It is calculated once the requirement before tax is known.
    private static IcsModuleResult TaxEffectModule(RunModel run, double preTaxRequirement, IcsBasis basis)
    {
        // Missing parameters are read as defaults, so each tax amount is then null and counts as
        // zero.
        var parameters = run.IcsParameters ?? new IcsParameterSettings();
        // A basis rate takes precedence over the run's rate. With neither, the rate is NaN and is
        // reported as a problem.
        var rate = basis.TaxRate ?? parameters.TaxRate ?? double.NaN;
        // Null, non-finite or negative amounts count as 0 here. Negative or non-finite supplied
        // values are additionally reported as problems below.
        static double Part(double? value) => value is { } v && double.IsFinite(v) ? Math.Max(0, v) : 0;
        var carryBack = Part(parameters.TaxLossCarryBack);
        var futureProfits = Part(parameters.TaxFutureProfits);
        var netDeferred = Part(parameters.NetDeferredTaxLiability);
        var problems = new List<string>();
        if (!double.IsFinite(rate) || rate < 0 || rate > 1)
            problems.Add("ICSTaxRate must be a rate between 0% and 100%");
        if (new[] { parameters.TaxLossCarryBack, parameters.TaxFutureProfits, parameters.NetDeferredTaxLiability }.Any(x => x is { } v && (!double.IsFinite(v) || v < 0)))
            problems.Add("the recoverability amounts must be finite and not negative");
        if (string.IsNullOrWhiteSpace(parameters.TaxSource))
            problems.Add("ICSTaxSource must give the evidence for the rate and the recoverability amounts");
        // The rate is clamped to the range 0 to 1 and applied to the requirement floored at zero.
        var gross = double.IsFinite(rate) ? Math.Clamp(rate, 0, 1) * Math.Max(0, preTaxRequirement) : 0;
        var carryBackAmount = carryBack;
        var futureAmount = futureProfits;
        var deferredPart = netDeferred;
        var recoverable = carryBackAmount + futureAmount + deferredPart;
        // Example: rate 0.2 and pre-tax 1,000 give a gross of 200, and recoverable amounts of 50 +
        // 80 + 30 = 160 limit it to 160. Any problem sets the amount to 0 and the status to
        // Partial.
        var amount = problems.Count == 0 ? Math.Min(gross, recoverable) : 0;
        var module = new IcsModuleResult
        {
            Key = "TaxEffect",
            Label = "Tax effect",
            Amount = amount,
            Status = problems.Count == 0 ? IcsCalculationStatus.Complete : IcsCalculationStatus.Partial,
            Method = "Tax rate × requirement before tax, limited to the tax recoverable: loss carry-back + post-stress future taxable income + net deferred tax liability",
            Source = parameters.TaxSource.Trim(),
            Note = problems.Count == 0 ? gross > recoverable + TaxEffectRoundingTolerance ? "The recoverable tax limits the tax effect." : "The tax effect is the tax rate × the requirement before tax." : "Tax effect not calculated: " + string.Join("; ", problems) + ".",
            Components =
            {
                new IcsChargeComponentResult { Key = "Gross", Label = "Tax rate × requirement before tax", Exposure = Math.Max(0, preTaxRequirement), Stress = double.IsFinite(rate) ? Math.Clamp(rate, 0, 1) : 0, Amount = gross, Status = IcsCalculationStatus.Complete },
                new IcsChargeComponentResult { Key = "CarryBack", Label = "Loss carry-back (component a)", Amount = carryBackAmount, Status = IcsCalculationStatus.Complete },
                new IcsChargeComponentResult { Key = "FutureProfits", Label = "Post-stress future taxable income (component b)", Amount = futureAmount, Status = IcsCalculationStatus.Complete },
                new IcsChargeComponentResult { Key = "NetDeferredTaxLiability", Label = "Net deferred tax liability (components c and d)", Amount = deferredPart, Status = IcsCalculationStatus.Complete },
                new IcsChargeComponentResult { Key = "Limit", Label = "Tax recoverable (limit)", Amount = recoverable, Status = IcsCalculationStatus.Complete }
            }
        };
        // The caller swaps this module into package.Modules and copies its amount into the
        // summary.
        return module;
    }

    // The ratio is "indicative" rather than ineffective only when there are no supplied-charge
    // problems and the sole blockers are partial Market or Credit modules calculated without a
    // supplied total. Any other partial module keeps the ratio ineffective.
    internal static bool ModulesAllowIndicativeRatio(IEnumerable<IcsModuleResult> modules, IReadOnlyCollection<string> suppliedProblems) =>
        suppliedProblems.Count == 0 && modules.All(
            m => m.Status == IcsCalculationStatus.Complete ||
                 (m.Status == IcsCalculationStatus.Partial && !m.UsesSuppliedTotal && (m.Key == "Market" || m.Key == "Credit")));

    /// <summary>
    /// Local bases reuse the ICS messages and replace the phrase "ICS ratio" with the basis ratio
    /// name. Messages without that phrase are unchanged.
    /// </summary>
    private static string CapitalRatioStatus(IcsCalculationSummary summary, bool usesSuppliedTotals, IReadOnlyList<string> suppliedProblems, IcsBasis basis)
    {
        if (!basis.IsIcs) return CapitalRatioStatus(summary, usesSuppliedTotals, suppliedProblems).Replace("ICS ratio", basis.RatioName, StringComparison.Ordinal);
        return CapitalRatioStatus(summary, usesSuppliedTotals, suppliedProblems);
    }

    /// <summary>
    /// Messages are checked in priority order, so the first failing condition is the one reported.
    /// The balance sheet and resources come before the indicative explanation.
    /// </summary>
    private static string CapitalRatioStatus(IcsCalculationSummary summary, bool usesSuppliedTotals, IReadOnlyList<string> suppliedProblems)
    {
        if (!summary.HasCapitalRatioBalanceSheet) return "Requires both asset and liability sides for a complete ICS balance sheet";
        if (!summary.HasExplicitCapitalResources) return "Requires eligible ICS capital resources with their source";
        // The indicative text has two forms: all modules complete with partial estimates, or
        // partial Market or Credit modules, possibly also with partial estimates.
        if (summary.HasIndicativeCapitalRatio)
            return summary.Status == IcsCalculationStatus.Complete
                ? "Indicative: every module is complete, but the approved balance sheet uses partial current estimates (see the coverage issues), so this is not the effective ICS ratio."
                : "Indicative: every module is calculated, but " + summary.IncompletePcrModules + " include positions the application does not cover under the ICS standard method" + (summary.BalanceSheetEstimatesPartial ? " and the approved balance sheet uses partial current estimates" : string.Empty) + " (see the coverage issues), so this is not the effective ICS ratio.";
        // At most five supplied-charge problems are listed, followed by "and others" if there are
        // more.
        if (suppliedProblems.Count > 0) return "Supplied ICS charges need correcting: " + string.Join("; ", suppliedProblems.Take(5)) + (suppliedProblems.Count > 5 ? "; and others" : string.Empty) + ".";
        if (summary.Status != IcsCalculationStatus.Complete) return "Incomplete PCR modules: " + summary.IncompletePcrModules + ". Review their selected input routes and coverage notes.";
        if (summary.BalanceSheetEstimatesPartial) return "The approved balance sheet uses partial current estimates (see the coverage issues).";
        if (summary.PrescribedCapitalRequirement <= FinancialZeroTolerance) return "No positive complete prescribed capital requirement";
        if (!double.IsFinite(summary.EligibleCapitalResources) || !double.IsFinite(summary.PrescribedCapitalRequirement)) return "Inputs did not produce a finite capital ratio";
        // Reached only when the effective ratio is available. The text says whether supplied
        // module totals were part of the PCR.
        return usesSuppliedTotals ? "Eligible capital / selected PCR; uses supplied module totals." : "Eligible ICS capital resources / prescribed capital requirement";
    }

    /// <summary>
    /// Validity of a capital-resource row is decided entirely by
    /// IcsCapitalResourcesCalculator.IsValid.
    /// </summary>
    private static bool IsGovernedCapitalResource(IcsCapitalResourceInput input) => IcsCapitalResourcesCalculator.IsValid(input);
    /// <summary>
    /// A governed row needs a completeness assertion, a scope and a source. Its amounts must be
    /// finite and non-negative unless it approves the calculated values, in which case they are not
    /// checked.
    /// </summary>
    private static bool IsGovernedBalanceSheet(IcsBalanceSheetInput input) => input.IsComplete
        && !string.IsNullOrWhiteSpace(input.Scope) && !string.IsNullOrWhiteSpace(input.Source)
        && (input.UseCalculatedValues || (double.IsFinite(input.MavAssets) && input.MavAssets >= 0 && double.IsFinite(input.CurrentEstimate) && input.CurrentEstimate >= 0 && double.IsFinite(input.OtherLiabilities) && input.OtherLiabilities >= 0));
}
