/*
 * Builds step-by-step explanations of LICAT capital results, either for one cell of a result row
 * or for one line item looked up by kind and id. Both entry points read the run's LICAT
 * calculation package from the context and return nothing when LICAT is off. Each figure is
 * rebuilt on an ExplanationBuilder as a chain of inputs and calculations, each with a source text
 * and a Regulation.Licat reference. The values passed in are the ones already stored on the result
 * rows, and factors come from LicatFactors2025 through a CanadaFactorBook built from the run's
 * overrides. Summary, component and capital-line cells all resolve against one summary section
 * fetched under a fixed GetOrAdd key. Asset, liability, derivative and financing rows are handed
 * to ExplanationRegistry.ExplainItemSection with this regime's key.
 */
using MimeNo;
using MimeNo.Engine.Canada;
using MimeNo.Engine.Explanations;
using MimeNo.Models;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Text.Json;

namespace MimeNo.Engine.Explanations;

/// <summary>
/// Explains LICAT results step by step: credit, market and insurance risk,
/// aggregation by region, operational risk, the Base Solvency Buffer,
/// available capital and the Total and Core ratios.
///
/// Each figure is re-derived with the same factors and carries the source of
/// every input and its guideline reference, so the result is reproducible by hand.
/// </summary>
public sealed class LicatExplainer : IItemExplainer, ICellExplainer
{
    /// <summary>
    /// Regime key passed to the registry, the builder and the factor book. The GetOrAdd keys below
    /// spell "LICAT" as their own literal instead of reading this constant, so changing it leaves
    /// those keys as they are.
    /// </summary>
    private const string Regime = "LICAT";

    /// <summary>
    /// Cell names of a LicatSummary row that can be explained. Explain returns null for any key not
    /// listed here, even when the summary section carries a matching cell, so a new summary cell
    /// needs both a step in BuildSummary and an entry here. The "Component:" and "Capital:" cell
    /// names used for component and capital rows are not listed, because those rows are gated by
    /// their own ["Amount"] lists in Cells.
    /// </summary>
    private static readonly string[] SummaryKeys =
    [
        "BalanceSheetCreditRisk", "OffBalanceSheetCreditRisk", "ReinsuranceCreditRisk", "DeferredTaxCreditRisk", "CreditRisk",
        "InterestRateRisk", "EquityRisk", "RealEstateRisk", "CurrencyRisk", "MarketRisk",
        "MortalityRisk", "LongevityRisk", "MorbidityRisk", "LapseRisk", "ExpenseRisk", "PropertyCasualtyRisk",
        "InsuranceRiskBeforeDiversification", "InsuranceRiskAfterDiversification",
        "UndiversifiedRequirement", "AggregateRequirement", "DiversificationCredit",
        "ParticipatingCredit", "OtherCredits", "SegregatedFundGuaranteeRisk", "OperationalRisk",
        "Scalar", "BaseSolvencyBuffer", "DisplayBaseSolvencyBuffer",
        "NetAssets", "RiskAdjustment", "ContractualServiceMargin", "GrossTier1", "Tier1Deductions",
        "NetTier1", "Tier1Capital", "Tier2Capital", "AvailableCapital", "DisplayAvailableCapital",
        "SurplusAllowance", "EligibleDeposits",
        "TotalCapitalResources", "TotalRatio", "TotalRatioDisplay", "CoreRatio", "CoreRatioDisplay",
        "SupervisoryTargetTotalRatio", "SupervisoryTargetCoreRatio", "MinimumTotalRatio", "MinimumCoreRatio",
        "TotalRatioSurplus", "TargetAssessment", "ExpectedTotalRatio", "ExpectedBaseSolvencyBuffer",
    ];

    /// <summary>
    /// The four interest rate scenario changes. The collection expression spreads this array into
    /// the asset, liability, derivative and financing key lists, so every row type revalued in the
    /// scenarios exposes the same four cells.
    /// </summary>
    private static readonly string[] InterestKeys =
    [
        "InterestDownChange", "InterestFlattenerChange", "InterestUpChange", "InterestSteepenerChange",
    ];

    /// <summary>
    /// Explainable cells of an asset row. AssetSection gives each of these keys a step in all three
    /// of its branches, as an input, a calculation or a not-applicable step, so any of them
    /// resolves whichever branch runs. MaturityYears resolves whether or not the asset has a
    /// maturity.
    /// </summary>
    private static readonly string[] AssetKeys =
    [
        "BalanceSheetValue", "MaturityYears",
        "CreditExposure", "CreditFactor", "CreditCharge",
        "MarketExposure", "MarketFactor", "MarketCharge", "TotalCharge",
        .. InterestKeys,
    ];

    /// <summary>
    /// Explainable cells of a liability row. ModelPresentValue and BestEstimate also cover rows of
    /// other liabilities, but OtherLiabilitySection only emits BestEstimate and the interest
    /// changes, so other keys for those rows find no cell and return null.
    /// </summary>
    private static readonly string[] LiabilityKeys =
    [
        "BestEstimate", "ModelPresentValue", "InsuranceDiscountRate", "ModelScale", "CededShare",
        "MortalityLevel", "MortalityTrend", "MortalityVolatility", "MortalityCatastrophe",
        "LongevityLevel", "LongevityTrend",
        "MorbidityIncidenceLevel", "MorbidityTermination", "MorbidityVolatility", "MorbidityCatastrophe",
        "LapseLevelTrend", "LapseVolatility", "LapseCatastrophe",
        "ExpenseRisk", "ExpenseLevelTrend", "PropertyCasualtyRisk", "InsuranceRisk",
        "ReinsuranceAsset", "ReinsuranceCreditCharge", "DividendsPresentValue",
        "MortalityVarianceExposure", "FaceAmount", "FirstYearExpectedClaims", "FirstYearPremiums",
        .. InterestKeys,
    ];

    /// <summary>
    /// Derivative cells, internal so other code in the assembly can read them. CreditFactor,
    /// CreditCharge and TotalCharge also appear in other lists; Explain only looks up the list of
    /// the row's own type, so the overlap does not matter.
    /// </summary>
    internal static readonly string[] DerivativeKeys =
    [
        "MarketValue", "ReplacementCost", "Notional", "AddOnFactor", "PotentialFutureExposure",
        "NettingFactor", "CreditEquivalentAmount", "Collateral", "NetExposure", "CreditFactor", "CreditCharge",
        "EquityExposure", "EquityFactor", "HedgedHoldingsRelief", "EquityCharge", "TotalCharge",
        .. InterestKeys,
    ];

    internal static readonly string[] SftKeys =
    [
        "GrossExposure", "Collateral", "NetExposure", "CreditFactor", "CreditCharge",
        .. InterestKeys,
    ];

    /// <summary>
    /// Cells of a region row. BuildRegion emits every key listed here, including the two mortality
    /// shock cells that it fills even when the region has no life-supported business.
    /// </summary>
    private static readonly string[] RegionKeys =
    [
        "CreditRisk", "InterestRateRisk", "OtherMarketRisk", "CreditAndMarketRisk",
        "Mortality", "Longevity", "MorbidityIncidence", "MorbidityTermination",
        "LapseSensitive", "LapseSupported", "Expense", "PropertyCasualty",
        "LevelAndTrend", "InsuranceRisk",
        "Undiversified", "CombinedRisk", "Requirement", "DiversificationCredit",
        "MortalityLevelShock", "MortalityVolatilityComponent",
    ];

    /// <summary>
    /// Currency position cells, passed on to the shared Canada currency section.
    /// </summary>
    internal static readonly string[] CurrencyKeys = ["Assets", "Liabilities", "Derivatives", "NetOpenPosition", "LongPosition", "ShortPosition"];

    /// <summary>
    /// The regime key this explainer answers to, the same "LICAT" value used by the builder and the
    /// registry calls.
    /// </summary>
    public string RegimeKey => Regime;

    /// <summary>
    /// The result row types this regime explains, with the cells of each.
    /// </summary>
    public static IReadOnlyDictionary<Type, IReadOnlyList<string>> Cells { get; } =
        new Dictionary<Type, IReadOnlyList<string>>
        {
            [typeof(LicatSummary)] = SummaryKeys,
            [typeof(LicatAssetChargeResult)] = AssetKeys, [typeof(LicatLiabilityChargeResult)] = LiabilityKeys,
            [typeof(CanadaDerivativeChargeResult)] = DerivativeKeys, [typeof(CanadaSftChargeResult)] = SftKeys,
            [typeof(LicatRegionResult)] = RegionKeys,
            [typeof(LicatInterestScenarioResult)] = ["AssetChange", "LiabilityChange", "Loss"],
            [typeof(CanadaCurrencyPositionResult)] = CurrencyKeys,
            [typeof(CanadaComponentResult)] = ["Amount"],
            [typeof(CanadaCapitalLineResult)] = ["Amount"],
            [typeof(CanadaOperationalRiskLineResult)] = ["Volume", "Factor", "Charge"],
        };

    /// <summary>
    /// Cell entry point: returns the explanation of one cell of a result row, or null when the row,
    /// key or context is missing, the row type or key is unknown, LICAT is off, or the built
    /// section has no cell with that name. Rows are matched on their exact runtime type through
    /// Cells, so an instance of a derived type finds no entry.
    /// </summary>
    public CellExplanation? Explain(object row, string key, ExplanationContext context)
    {
        if (row is null || string.IsNullOrWhiteSpace(key) || context is null)
        {
            return null;
        }

        // Key membership is checked case-insensitively, but the later FindByCell lookup receives
        // the key as given, unless a branch below replaces it.
        if (!Cells.TryGetValue(row.GetType(), out var keys) || !keys.Contains(key, StringComparer.OrdinalIgnoreCase))
        {
            return null;
        }

        // Checked after the type and key tests, so a run without LICAT costs only the dictionary
        // lookup.
        if (!context.LicatOn)
        {
            return null;
        }

        var package = Package(context);
        // cellKey starts as the caller's key and is changed inside the switch for component rows
        // ("Component:" + id) and capital-line rows ("Capital:" + id, or "Amount" when the summary
        // has no such cell). The tuple expressions assign the new key and then take .Item2, so the
        // assignment always happens before the section is returned.
        var cellKey = key;
        // Derivative, financing, currency, component, capital-line and operational-risk rows are
        // only explained when the LICAT package contains them; otherwise the arm does not match
        // and the result is null. For a capital line the summary is fetched once to test for a
        // "Capital:" cell; if found, the summary section is used, otherwise a stand-alone
        // capital-line section is built and looked up by "Amount". Example: a row with LineId
        // "NetTier1" finds the "Capital:NetTier1" cell that BuildSummary attaches to Net Tier 1.
        ExplanationSection? s = row switch
        {
            LicatSummary => SummarySection(context),
            LicatAssetChargeResult a => ExplanationRegistry.ExplainItemSection(Regime, LineItemKind.Asset, a.AssetId, context),
            LicatLiabilityChargeResult l => ExplanationRegistry.ExplainItemSection(
                Regime, IsOther(l) ? LineItemKind.OtherLiability : LineItemKind.Liability, l.LiabilityId, context),
            CanadaDerivativeChargeResult d when package.Derivatives.Contains(d)
                => ExplanationRegistry.ExplainItemSection(Regime, LineItemKind.Derivative, d.DerivativeId, context),
            CanadaSftChargeResult f when package.SecuritiesFinancingTransactions.Contains(f)
                => ExplanationRegistry.ExplainItemSection(Regime, LineItemKind.Sft, f.TransactionId, context),
            LicatRegionResult region => RegionSection(region, context),
            LicatInterestScenarioResult sc => ScenarioSection(sc, context),
            CanadaCurrencyPositionResult c when package.CurrencyPositions.Contains(c)
                => CanadaExplainerSupport.CurrencySection(Regime, Title, c, context.ReportingCurrency, Regulation.Licat.Currency, LicatFactors2025.Currency(Book(context)).Value),
            CanadaComponentResult comp when package.Components.Contains(comp)
                => (cellKey = "Component:" + comp.ComponentId, SummarySection(context)).Item2,
            CanadaCapitalLineResult cap when package.CapitalLines.Contains(cap)
                => (cellKey = "Capital:" + cap.LineId, SummarySection(context)).Item2.FindByCell(cellKey) is not null
                    ? SummarySection(context)
                    : (cellKey = "Amount", CanadaExplainerSupport.CapitalLineSection(Regime, Title, cap, context.ReportingCurrency, Regulation.Licat.Tier1)).Item2,
            CanadaOperationalRiskLineResult op when package.OperationalRiskLines.Contains(op)
                => CanadaExplainerSupport.OperationalLineSection(Regime, Title, op, context.ReportingCurrency, Regulation.Licat.OperationalRisk),
            _ => null,
        };

        // The section may exist yet have no cell for the key, for example a liability key asked of
        // an other-liability row; then null is returned rather than an explanation of the whole
        // section.
        var cell = s?.FindByCell(cellKey);
        return cell is null ? null : new CellExplanation(cell, s!);
    }

    /// <summary>
    /// Item entry point used for line items: looks an item up by kind and id and builds its full
    /// section. Unlike the cell entry point, a null context throws instead of returning null, and
    /// an unknown id gives a not-applicable section from Missing rather than null; only an
    /// unhandled kind returns null.
    /// </summary>
    public ExplanationSection? Explain(LineItemKind kind, string id, ExplanationContext context)
    {
        ArgumentNullException.ThrowIfNull(context);

        if (!context.LicatOn)
        {
            return null;
        }

        // A null id becomes an empty string, and the id is trimmed here and again inside Same, so
        // " a-1 " matches "A-1". When several rows share an id, FirstOrDefault takes the first in
        // package order.
        var itemId = (id ?? string.Empty).Trim();
        var package = Package(context);
        // Liabilities and other liabilities live in one list and are split by IsOther, so asking
        // for an other liability by the Liability kind, or the reverse, ends in Missing even when
        // the id exists.
        return kind switch
        {
            LineItemKind.Asset => package.Assets.FirstOrDefault(x => Same(x.AssetId, itemId)) is { } a
                ? AssetSection(a, context) : Missing("asset", itemId, context),
            LineItemKind.Liability => package.Liabilities.FirstOrDefault(x => !IsOther(x) && Same(x.LiabilityId, itemId)) is { } l
                ? LiabilitySection(l, context) : Missing("liability", itemId, context),
            LineItemKind.OtherLiability => package.Liabilities.FirstOrDefault(x => IsOther(x) && Same(x.LiabilityId, itemId)) is { } o
                ? OtherLiabilitySection(o, context) : Missing("other liability", itemId, context),
            LineItemKind.Derivative => package.Derivatives.FirstOrDefault(x => Same(x.DerivativeId, itemId)) is { } d
                ? DerivativeSection(d, context) : Missing("derivative", itemId, context),
            LineItemKind.Sft => package.SecuritiesFinancingTransactions.FirstOrDefault(x => Same(x.TransactionId, itemId)) is { } s
                ? FinancingSection(s, context) : Missing("financing transaction", itemId, context),
            _ => null,
        };
    }

    private static string Title => ExplanationRegistry.RegimeTitle(Regime);

    /// <summary>
    /// Without LICAT results the package falls back to a fresh empty one, so every lookup finds
    /// nothing and the summary shows whatever a new summary holds instead of throwing on null.
    /// </summary>
    private static LicatCalculationPackage Package(ExplanationContext ctx) => ctx.Results.Licat ?? new LicatCalculationPackage();

    /// <summary>
    /// A new factor book is built on each call, from the run's LICAT factor overrides or an empty
    /// list when the run has no LICAT input. The factors and their source texts shown in the
    /// explanations therefore reflect those overrides.
    /// </summary>
    private static CanadaFactorBook Book(ExplanationContext ctx) =>
        new(Regime, ctx.Run.Licat?.FactorOverrides ?? new List<CanadaFactorOverrideInput>());

    private static ExplanationBuilder NewBuilder(ExplanationContext ctx) =>
        new(Regime, Title, ctx.ReportingCurrency);

    /// <summary>
    /// Trimmed, case-insensitive comparison; two nulls compare equal, while null and an empty
    /// string do not.
    /// </summary>
    private static bool Same(string? left, string? right) =>
        string.Equals(left?.Trim(), right?.Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// An other liability is recognised only by this exact LiabilityKind text; any other wording is
    /// treated as an insurance liability.
    /// </summary>
    private static bool IsOther(LicatLiabilityChargeResult x) => x.LiabilityKind == "Other liability";

    /// <summary>
    /// Builds a not-applicable section for an item that has no LICAT row. Its text depends on
    /// whether the summary was calculated: if so, the item was left out of the LICAT results; if
    /// not, the summary's status text explains why nothing was calculated.
    /// </summary>
    private static ExplanationSection Missing(string what, string id, ExplanationContext ctx)
    {
        var b = NewBuilder(ctx);
        var summary = Package(ctx).Summary;
        var reason = summary.Calculated
            ? "LICAT has no row for this item (zero amount, a look-through holding charged inside its fund, or not in the LICAT scope)."
            : "LICAT was not calculated: " + Package(ctx).Summary.StatusText;
        b.Summary(reason);
        b.Group($"LICAT {what} {id}", "");
        b.NotApplicable("licat.missing", "LICAT result", reason, ExplanationFormat.Amount);
        return b.Build(ExplanationStatus.NotApplicable);
    }

    // ==================================================================
    // Summary
    // ==================================================================

    private static ExplanationSection SummarySection(ExplanationContext ctx)
        => ctx.GetOrAdd("LICAT|summary", () => BuildSummary(ctx));

    /// <summary>
    /// Builds the whole LICAT summary as groups that each end in a GroupResult, following the
    /// calculation from credit, market and insurance risk through aggregation, operational risk and
    /// the Base Solvency Buffer to available capital and the ratios. Each Input, Sum or Calc
    /// returns a step reference that later formulas use, so a step must be built before any step
    /// that uses it: the ratios need bsb, ac, t1, sa and ed from earlier groups. Cell names given
    /// in cells: are what FindByCell matches for summary, component and capital rows.
    /// </summary>
    private static ExplanationSection BuildSummary(ExplanationContext ctx)
    {
        var package = Package(ctx);

        // Reads a capital line's amount with its sign flipped, or 0 when no line has that id.
        // Example: a "Deductions" line stored as −150 becomes 150, which the Net Tier 1 formula
        // then subtracts from Gross Tier 1.
        double Line(string pu) => -(package.CapitalLines.FirstOrDefault(x => x.LineId == pu)?.Amount ?? 0d);
        var s = package.Summary;
        var book = Book(ctx);
        var b = NewBuilder(ctx);
        // When the summary was not calculated, the status text replaces the ratio sentence; the
        // groups below are still built from the summary's values.
        b.Summary(s.Calculated
            ? $"LICAT 2025 for {(string.IsNullOrWhiteSpace(s.EntityName) ? "the entity" : s.EntityName)}: Total Ratio {s.TotalRatioDisplay}, Core Ratio {s.CoreRatioDisplay}. {s.TargetAssessment}."
            : s.StatusText);

        b.Group("Credit risk (chapters 3–4)", "Balance sheet assets, derivatives and financing trades, reinsurance held and temporary-difference deferred tax assets.");
        var bs = b.Input("licat.credit.bs", "Balance sheet assets", s.BalanceSheetCreditRisk, ExplanationFormat.Amount, "Sum of the asset credit charges (LICAT Assets table)", Regulation.Licat.CreditRisk, cells: ["BalanceSheetCreditRisk"]);
        var os = b.Input("licat.credit.obs", "Derivatives, financing trades and loan commitments", s.OffBalanceSheetCreditRisk, ExplanationFormat.Amount, "Sum of the counterparty charges of derivatives and financing trades and of the undrawn loan commitments (credit equivalent × the loan's credit factor)", Regulation.Licat.Derivatives, cells: ["OffBalanceSheetCreditRisk"]);
        var re = b.Input("licat.credit.re", "Reinsurance held", s.ReinsuranceCreditRisk, ExplanationFormat.Amount, "Sum of the reinsurance credit charges of the liability blocks", Regulation.Licat.Reinsurance, cells: ["ReinsuranceCreditRisk"]);
        var dtaFactor = LicatFactors2025.DeferredTaxAsset(book);
        var dta = b.Input("licat.credit.dta", "Temporary-difference DTA", s.DeferredTaxCreditRisk, ExplanationFormat.Amount, $"{dtaFactor.Value:P0} × the temporary-difference DTA not deducted from Tier 1", Regulation.Licat.DeferredTax, cells: ["DeferredTaxCreditRisk"]);
        // Credit risk is shown as the sum of the four inputs, and s.CreditRisk is passed as the
        // displayed value. The "Component:CreditRisk" cell lets a component row with that id
        // resolve to this step.
        var credit = b.Sum("licat.credit", "Credit risk", s.CreditRisk, [bs, os, re, dta], ExplanationFormat.Amount, null, Regulation.Licat.CreditRisk, cells: ["CreditRisk", "Component:CreditRisk"]);
        b.GroupResult(credit);

        b.Group("Market risk (chapter 5)", "Interest rate scenarios by region, equity, real estate and currency risk.");
        // The selected scenarios are listed from the summary's InterestRateScenarios text; a blank
        // value prints "none".
        var ir = b.Input("licat.market.ir", "Interest rate risk", s.InterestRateRisk, ExplanationFormat.Amount, "Sum over regions of the loss in the selected scenario: " + (string.IsNullOrWhiteSpace(s.InterestRateScenarios) ? "none" : s.InterestRateScenarios), Regulation.Licat.InterestRate, cells: ["InterestRateRisk", "Component:InterestRateRisk"]);
        var equity = b.Input("licat.market.equity", "Equity risk", s.EquityRisk, ExplanationFormat.Amount, "Equity and preferred share charges, look-through equities and the equity derivatives' delta positions", Regulation.Licat.Equity, cells: ["EquityRisk", "Component:EquityRisk"]);
        var realEstate = b.Input("licat.market.re", "Real estate risk", s.RealEstateRisk, ExplanationFormat.Amount, "Property charges, including look-through property", Regulation.Licat.RealEstate, cells: ["RealEstateRisk", "Component:RealEstateRisk"]);
        var fx = b.Input("licat.market.fx", "Currency risk", s.CurrencyRisk, ExplanationFormat.Amount, $"{LicatFactors2025.Currency(book).Value:P0} × the larger of the total long and total short net open positions (LICAT Currency table), or nil when exempt", Regulation.Licat.Currency, cells: ["CurrencyRisk", "Component:CurrencyRisk"]);
        // The market sum is tagged with the interest rate reference even though it also adds
        // equity, real estate and currency risk.
        var market = b.Sum("licat.market", "Market risk", s.MarketRisk, [ir, equity, realEstate, fx], ExplanationFormat.Amount, null, Regulation.Licat.InterestRate, cells: ["MarketRisk"]);
        b.GroupResult(market);

        b.Group("Insurance risk (chapter 6)", "Stand-alone requirements by risk, summed over the regions before the correlation matrix.");
        var mortality = b.Input("licat.ins.mortality", "Mortality risk", s.MortalityRisk, ExplanationFormat.Amount, "Regions: life- and death-supported level and trend combined at −75%, plus √(volatility² + catastrophe²)", Regulation.Licat.Mortality, cells: ["MortalityRisk", "Component:MortalityRisk"]);
        var longevity = b.Input("licat.ins.longevity", "Longevity risk", s.LongevityRisk, ExplanationFormat.Amount, "Regions: level + trend shocks of the annuity blocks", Regulation.Licat.Longevity, cells: ["LongevityRisk", "Component:LongevityRisk"]);
        var morbidity = b.Input("licat.ins.morbidity", "Morbidity risk", s.MorbidityRisk, ExplanationFormat.Amount, "Regions: incidence (with volatility and catastrophe) + termination", Regulation.Licat.Morbidity, cells: ["MorbidityRisk", "Component:MorbidityRisk"]);
        var lapse = b.Input("licat.ins.lapse", "Lapse risk", s.LapseRisk, ExplanationFormat.Amount, "Regions: lapse-sensitive and lapse-supported components", Regulation.Licat.Lapse, cells: ["LapseRisk", "Component:LapseRisk"]);
        var expense = b.Input("licat.ins.expense", "Expense risk", s.ExpenseRisk, ExplanationFormat.Amount, "Regions: expense shocks of the blocks", Regulation.Licat.Expense, cells: ["ExpenseRisk", "Component:ExpenseRisk"]);
        var pc = b.Input("licat.ins.pc", "Property and casualty risk", s.PropertyCasualtyRisk, ExplanationFormat.Amount, "MCT insurance risk margins of the P&C blocks at the target level", Regulation.Licat.PropertyCasualty, cells: ["PropertyCasualtyRisk", "Component:PropertyCasualtyRisk"]);
        // Insurance risk before diversification is a plain sum of the six risks. The
        // after-correlation figure is only an input, because the correlation step happens per
        // region and is explained in the region sections; the group's result is the before figure.
        var before = b.Sum("licat.ins", "Insurance risk before diversification", s.InsuranceRiskBeforeDiversification, [mortality, longevity, morbidity, lapse, expense, pc], ExplanationFormat.Amount, null, Regulation.Licat.Insurance, cells: ["InsuranceRiskBeforeDiversification"]);
        var after = b.Input("licat.ins.after", "Insurance risk after the correlation matrix", s.InsuranceRiskAfterDiversification, ExplanationFormat.Amount, "Sum over regions of I: components less 50% of their level-and-trend part, combined with the correlation matrix, plus P&C", Regulation.Licat.InsuranceCorrelation, cells: ["InsuranceRiskAfterDiversification"]);
        b.GroupResult(before);

        b.Group("Aggregation by region (chapter 11)", "Each region: A = credit + market risk, I = insurance risk, D = √(A² + A·I + I²), then the requirement K from the undiversified sum U, the level-and-trend part LT and D.");
        // The regions table is added only when there are region rows; the ΣU and ΣK inputs below
        // are still built when it is absent.
        if (package.Regions.Count > 0)
        {
            b.Table(new ExplanationTable
            {
                Title = "Regions",
                Columns =
                [
                    new("Region", ExplanationFormat.Text), new("A (credit + market)", ExplanationFormat.Amount, b.Currency), new("I (insurance)", ExplanationFormat.Amount, b.Currency), new("D", ExplanationFormat.Amount, b.Currency),
                    new("U", ExplanationFormat.Amount, b.Currency), new("LT", ExplanationFormat.Amount, b.Currency), new("K", ExplanationFormat.Amount, b.Currency), new("Interest scenario", ExplanationFormat.Text),
                ],
                Rows = CanadaExplainerSupport.Rows(package.Regions, r => new object?[] { r.Region, r.CreditAndMarketRisk, r.InsuranceRisk, r.CombinedRisk, r.Undiversified, r.LevelAndTrend, r.Requirement, r.InterestRateScenario }),
                Note = "The regions table on the LICAT results page explains each value.",
            });
        }

        var undiv = b.Input("licat.agg.u", "Undiversified requirement (ΣU)", s.UndiversifiedRequirement, ExplanationFormat.Amount, "Sum of the regions' undiversified requirements", Regulation.Licat.Aggregation, cells: ["UndiversifiedRequirement"]);
        var agg = b.Input("licat.agg.k", "Aggregate requirement (ΣK)", s.AggregateRequirement, ExplanationFormat.Amount, "Sum of the regions' requirements K", Regulation.Licat.Diversification, cells: ["AggregateRequirement"]);
        // The credit is never negative. Example: ΣU 500 and ΣK 420 give 80; if ΣK were above ΣU
        // the result would be 0.
        var dc = b.Calc("licat.agg.dc", "Diversification credit", s.DiversificationCredit, "MAX(0,{0}-{1})", [undiv, agg], ExplanationFormat.Amount, "Undiversified − aggregate requirement", Regulation.Licat.Diversification, cells: ["DiversificationCredit", "Component:DiversificationCredit"]);
        b.GroupResult(dc);

        b.Group("Operational risk (chapter 8)", "Volume factors on premiums and liabilities, 5.75% of the requirement after credits, 4.5% of segregated fund guarantee risk and 2.5% of ceded premiums.");
        // One volume, factor and charge step per operational risk line, in the lines' Order. Step
        // ids include the LineId so lines stay distinct, and labels are clipped to 60 or 48
        // characters to leave room for " factor" and " charge".
        var orLines = new List<string>();
        foreach (var line in package.OperationalRiskLines.OrderBy(x => x.Order))
        {
            var prefix = "licat.or." + line.LineId + ".";
            var volume = b.Input(prefix + "volume", CanadaExplainerSupport.Clip(line.Line, 60), line.Volume, ExplanationFormat.Amount, line.Source, Regulation.Licat.OperationalRisk);
            var factor = b.Input(prefix + "factor", CanadaExplainerSupport.Clip(line.Line, 48) + " factor", line.Factor, ExplanationFormat.Percent, "LICAT operational risk factor", Regulation.Licat.OperationalRisk);
            orLines.Add(b.Calc(prefix + "charge", CanadaExplainerSupport.Clip(line.Line, 48) + " charge", line.Charge, "{0}*{1}", [volume, factor], ExplanationFormat.Amount, "Volume × factor", Regulation.Licat.OperationalRisk));
        }

        // With at least one line, the total is derived as their sum through a formula with one
        // placeholder per line; with none, it is a plain input with the same id and cells, so the
        // Base Solvency Buffer formula can use orTotal either way.
        var orTotal = orLines.Count > 0
            ? CanadaExplainerSupport.Derive(b, "licat.or", "Operational risk", s.OperationalRisk, CanadaExplainerSupport.Plus(orLines.Count), orLines, "Sum of the lines", "Operational risk (sum of the lines)", ExplanationFormat.Amount, Regulation.Licat.OperationalRisk, cells: ["OperationalRisk", "Component:OperationalRisk"])
            : b.Input("licat.or", "Operational risk", s.OperationalRisk, ExplanationFormat.Amount, "No operational risk lines", Regulation.Licat.OperationalRisk, cells: ["OperationalRisk", "Component:OperationalRisk"]);
        b.GroupResult(orTotal);

        b.Group("Base Solvency Buffer", "Scalar × (aggregate requirement − participating and other credits + segregated fund guarantee risk + operational risk).");
        // The text shows the dividend share and one minus the par floor factor, both as whole
        // percentages from the factor book, so overrides change the wording.
        var par = b.Input("licat.bsb.par", "Participating credit", s.ParticipatingCredit, ExplanationFormat.Amount, $"Lower of {LicatFactors2025.ParDividendShare(book).Value:P0} of the present value of par dividends and {1 - LicatFactors2025.ParFloorOtherRisks(book).Value:P0} of the par blocks' insurance risk", Regulation.Licat.ParticipatingCredit, cells: ["ParticipatingCredit", "Component:ParticipatingCredit"]);
        var other = b.Input("licat.bsb.other", "Other credits", s.OtherCredits, ExplanationFormat.Amount, "LICAT Capital Items, OtherCredits", Regulation.Licat.ParticipatingCredit, cells: ["OtherCredits", "Component:OtherCredits"]);
        // The source text depends on whether the run's LICAT capital items hold a
        // SegFundGuaranteeRequirement entry: present means the given standard-approach amount,
        // absent means the simplified option.
        var sfg = b.Input("licat.bsb.sfg", "Segregated fund guarantee risk", s.SegregatedFundGuaranteeRisk, ExplanationFormat.Amount,
            ctx.Run.Licat?.Item("SegFundGuaranteeRequirement") is not null ? "LICAT Capital Items, SegFundGuaranteeRequirement (standard approach)" : "Simplified option: transition scalar × (15% GMWB + 10% GMMB + 10% GMDB guaranteed values), LICAT Capital Items",
            Regulation.Licat.SegregatedFunds, cells: ["SegregatedFundGuaranteeRisk", "Component:SegregatedFundGuaranteeRisk"]);
        var scalar = LicatFactors2025.Scalar(book);
        var scalarInput = b.Input("licat.bsb.scalar", "Scalar", s.Scalar, ExplanationFormat.Factor, scalar.Source, Regulation.Licat.BaseSolvencyBuffer, cells: ["Scalar"]);
        // The placeholder order follows the array: scalar, K, par, other, SFG, operational risk.
        // Example: scalar 1.05, K 1,000, par 50, other 0, SFG 20 and operational risk 100 give
        // 1.05 × 1,070 = 1,123.5. Both the buffer cell and its display cell resolve here.
        var bsb = b.Calc("licat.bsb", "Base Solvency Buffer", s.BaseSolvencyBuffer, "{0}*({1}-{2}-{3}+{4}+{5})",
            [scalarInput, agg, par, other, sfg, orTotal], ExplanationFormat.Amount, "Scalar × (K − par credit − other credits + SFG + operational risk)", Regulation.Licat.BaseSolvencyBuffer, cells: ["BaseSolvencyBuffer", "DisplayBaseSolvencyBuffer"]);
        b.GroupResult(bsb);

        b.Group("Available capital (chapter 2)", "From the net assets of the shared valuation to Tier 1 and Tier 2 capital.");
        // No regulation reference is attached, since net assets come from the shared valuation
        // rather than a LICAT factor.
        var na = b.Input("licat.cap.na", "Net assets of the shared valuation", s.NetAssets, ExplanationFormat.Amount, "Assets with the reinsurers' share of the best estimates, less the risk-free best estimate (gross), other, derivative and financing liabilities", null, cells: ["NetAssets", "Capital:NetAssets"]);
        var ra = b.Input("licat.cap.ra", "Risk adjustment", s.RiskAdjustment, ExplanationFormat.Amount,
            ctx.Run.Licat?.Item("RiskAdjustment") is not null ? "LICAT Capital Items, RiskAdjustment" : "RiskAdjustmentPercentOfBel × net best estimate (LICAT Capital Items)",
            Regulation.Licat.SurplusAllowance, cells: ["RiskAdjustment", "Capital:RiskAdjustment"]);
        var csm = b.Input("licat.cap.csm", "Contractual service margin", s.ContractualServiceMargin, ExplanationFormat.Amount, "LICAT Capital Items, ContractualServiceMargin", Regulation.Licat.Tier1, cells: ["ContractualServiceMargin", "Capital:ContractualServiceMargin", "Capital:CsmAddBack"]);
        // Shareholders' equity is computed here from three summary fields rather than read from
        // the summary. Example: net assets 1,000, risk adjustment 100 and CSM 200 give 700; Gross
        // Tier 1 then adds the CSM back, giving 900.
        var ifrsEquity = b.Calc("licat.cap.equity", "Shareholders' equity (IFRS 17)", s.NetAssets - s.RiskAdjustment - s.ContractualServiceMargin, "{0}-{1}-{2}", [na, ra, csm], ExplanationFormat.Amount, "Net assets − risk adjustment − CSM", null, cells: ["Capital:IfrsEquity"]);
        var gross = b.Calc("licat.cap.gross", "Gross Tier 1", s.GrossTier1, "{0}+{1}", [ifrsEquity, csm], ExplanationFormat.Amount, "Equity + CSM (adjusted retained earnings)", Regulation.Licat.Tier1, cells: ["GrossTier1", "Capital:GrossTier1"]);
        // Deductions and the temporary DTA excess are read from capital lines through Line, not
        // from summary fields, so they appear as 0 when the package has no such line.
        var deductions = b.Input("licat.cap.deductions", "Tier 1 deductions", Line("Deductions"), ExplanationFormat.Amount, "Goodwill and intangibles, non-temporary DTA, pension assets, CSV deficiencies and other deductions (LICAT Capital Items)", Regulation.Licat.Deductions, cells: ["Capital:Deductions"]);
        var dta2 = b.Input("licat.cap.dta", "Temporary DTA above the 10% limit", Line("DtaTemporaryExcess"), ExplanationFormat.Amount, "Temporary-difference DTA above 10% of Net Tier 1", Regulation.Licat.DeferredTax, cells: ["Capital:DtaTemporaryExcess"]);
        // The total deductions are shown as the sum of the two line amounts, while the displayed
        // value is the summary's own Tier1Deductions.
        var totalDed = CanadaExplainerSupport.Derive(b, "licat.cap.totaldeductions", "Total Tier 1 deductions", s.Tier1Deductions, "{0}+{1}", [deductions, dta2], "Deductions + DTA above the limit", "Total Tier 1 deductions", ExplanationFormat.Amount, Regulation.Licat.Deductions, cells: ["Tier1Deductions"]);
        var netT1 = b.Calc("licat.cap.net", "Net Tier 1", s.NetTier1, "{0}-{1}", [gross, totalDed], ExplanationFormat.Amount, "Gross Tier 1 − deductions", Regulation.Licat.Tier1, cells: ["NetTier1", "Capital:NetTier1"]);
        var nonCommon = b.Input("licat.cap.noncommon", "Non-common Tier 1 above 25% (moved to Tier 2)", Line("NonCommonExcess"), ExplanationFormat.Amount, "NonCommonTier1Capital above 25% of Net Tier 1", Regulation.Licat.CapitalLimits, cells: ["Capital:NonCommonExcess"]);
        // The non-common excess is taken out of Tier 1 here and counted again in the Tier 2 input
        // below.
        var t1 = b.Calc("licat.cap.t1", "Tier 1 capital", s.Tier1Capital, "{0}-{1}", [netT1, nonCommon], ExplanationFormat.Amount, "Net Tier 1 − non-common excess", Regulation.Licat.Tier1, cells: ["Tier1Capital", "Capital:Tier1"]);
        // Tier 2 is an input: its parts and its limit are described in the source text but not
        // rebuilt as steps.
        var t2 = b.Input("licat.cap.t2", "Tier 2 capital", s.Tier2Capital, ExplanationFormat.Amount, "Tier 2 instruments + 75% of CSV deficiencies + non-common excess, limited to 100% of Net Tier 1", Regulation.Licat.Tier2, cells: ["Tier2Capital", "Capital:Tier2"]);
        var ac = b.Calc("licat.cap.ac", "Available capital", s.AvailableCapital, "{0}+{1}", [t1, t2], ExplanationFormat.Amount, "Tier 1 + Tier 2", Regulation.Licat.Tier1, cells: ["AvailableCapital", "DisplayAvailableCapital", "Capital:AvailableCapital"]);
        // The surplus allowance is shown as equal to the risk adjustment step.
        var sa = CanadaExplainerSupport.Derive(b, "licat.cap.sa", "Surplus Allowance", s.SurplusAllowance, "{0}", [ra], "The risk adjustment", "Surplus Allowance", ExplanationFormat.Amount, Regulation.Licat.SurplusAllowance, cells: ["SurplusAllowance", "Capital:SurplusAllowance"]);
        var ed = b.Input("licat.cap.ed", "Eligible Deposits", s.EligibleDeposits, ExplanationFormat.Amount, "LICAT Capital Items, EligibleDeposits", Regulation.Licat.EligibleDeposits, cells: ["EligibleDeposits", "Capital:EligibleDeposits"]);
        b.GroupResult(ac);

        b.Group("Ratios (chapter 1)", "Total and Core ratios against the supervisory targets (Total 100%, Core 70%) and minimums (90%, 55%).");
        // Total capital resources are available capital plus the surplus allowance and eligible
        // deposits; this step feeds both the Total Ratio and the surplus over target.
        var totalCap = b.Calc("licat.ratio.resources", "Available Capital + Surplus Allowance + Eligible Deposits", s.TotalCapitalResources, "{0}+{1}+{2}", [ac, sa, ed], ExplanationFormat.Amount, "AC + SA + ED", Regulation.Licat.TotalRatio, cells: ["TotalCapitalResources"]);
        // A null TotalRatio is shown as not applicable with the stated reason that the buffer is
        // zero. Either branch returns a step reference, so GroupResult and Headline below always
        // have a target.
        var total = s.TotalRatio is { } total0
            ? b.Calc("licat.ratio.total", "Total Ratio", total0, "{0}/{1}", [totalCap, bsb], ExplanationFormat.Ratio, "(AC + SA + ED) ÷ Base Solvency Buffer", Regulation.Licat.TotalRatio, cells: ["TotalRatio", "TotalRatioDisplay"])
            : b.NotApplicable("licat.ratio.total", "Total Ratio", "The Base Solvency Buffer is zero.", ExplanationFormat.Ratio, Regulation.Licat.TotalRatio, cells: ["TotalRatio", "TotalRatioDisplay"]);
        var coreShare = LicatFactors2025.CoreSurplusAllowanceShare(book);
        // The core share comes from the factor book, so an override changes the Core Ratio formula
        // but not the "70%" wording in its description.
        var coreShareInput = CanadaExplainerSupport.FactorInput(b, "licat.ratio.coreshare", "Share of SA and ED in the Core Ratio", coreShare, Regulation.Licat.CoreRatio, null, ExplanationFormat.Percent);
        if (s.CoreRatio is { } _coreRatio)
        {
            // The core share multiplies both the surplus allowance and eligible deposits. Example:
            // Tier 1 800, share 0.7, SA 100, ED 50 and buffer 1,000 give (800 + 70 + 35) ÷ 1,000 =
            // 0.905.
            CanadaExplainerSupport.Derive(b, "licat.ratio.core", "Core Ratio", _coreRatio, "({0}+{1}*{2}+{1}*{3})/{4}", [t1, coreShareInput, sa, ed, bsb], "(Tier 1 + 70% × SA + 70% × ED) ÷ Base Solvency Buffer", "Core Ratio", ExplanationFormat.Ratio, Regulation.Licat.CoreRatio, cells: ["CoreRatio", "CoreRatioDisplay"]);
        }
        else
        {
            b.NotApplicable("licat.ratio.core", "Core Ratio", "The Base Solvency Buffer is zero.", ExplanationFormat.Ratio, Regulation.Licat.CoreRatio, cells: ["CoreRatio", "CoreRatioDisplay"]);
        }

        // Target and minimum ratios are inputs from the summary; only the target Total Ratio feeds
        // a later formula.
        var ttTarget = b.Input("licat.ratio.target", "Supervisory target Total Ratio", s.SupervisoryTargetTotalRatio, ExplanationFormat.Ratio, "OSFI supervisory target", Regulation.Licat.Targets, cells: ["SupervisoryTargetTotalRatio"]);
        var ctTarget = b.Input("licat.ratio.targetcore", "Supervisory target Core Ratio", s.SupervisoryTargetCoreRatio, ExplanationFormat.Ratio, "OSFI supervisory target", Regulation.Licat.Targets, cells: ["SupervisoryTargetCoreRatio"]);
        b.Input("licat.ratio.min", "Minimum Total Ratio", s.MinimumTotalRatio, ExplanationFormat.Ratio, "OSFI minimum", Regulation.Licat.Targets, cells: ["MinimumTotalRatio"]);
        b.Input("licat.ratio.mincore", "Minimum Core Ratio", s.MinimumCoreRatio, ExplanationFormat.Ratio, "OSFI minimum", Regulation.Licat.Targets, cells: ["MinimumCoreRatio"]);
        if (s.TotalRatioSurplus is { } _surplus)
        {
            // Built only when the summary has a surplus. Example: resources 1,200, target 1.0 and
            // buffer 1,000 give 200 above target; a negative result means a shortfall.
            b.Calc("licat.ratio.surplus", "Capital above the Total Ratio target", _surplus, "{0}-{1}*{2}", [totalCap, ttTarget, bsb], ExplanationFormat.Amount, "(AC + SA + ED) − target × Base Solvency Buffer", Regulation.Licat.Targets, cells: ["TotalRatioSurplus"]);
        }

        b.Text("licat.ratio.assessment", "Assessment", s.TargetAssessment, "Total and Core ratios against the targets and minimums", Regulation.Licat.Targets, cells: ["TargetAssessment"]);
        // The ratio group's result is the Total Ratio step, or its not-applicable step.
        b.GroupResult(total);

        // The group's note is the summary's reconciliation status. Filed figures become inputs
        // when present and not-applicable steps otherwise, so both Expected cells always resolve.
        b.Group("Reconciliation to the filed return", s.ReconciliationStatus);
        if (s.ExpectedTotalRatio is { } et)
        {
            b.Input("licat.rec.total", "Filed Total Ratio", et, ExplanationFormat.Ratio, "LICAT Capital Items, ExpectedTotalRatio", cells: ["ExpectedTotalRatio"]);
        }
        else
        {
            b.NotApplicable("licat.rec.total", "Filed Total Ratio", "No ExpectedTotalRatio on the LICAT tab.", ExplanationFormat.Ratio, cells: ["ExpectedTotalRatio"]);
        }

        if (s.ExpectedBaseSolvencyBuffer is { } eb)
        {
            b.Input("licat.rec.bsb", "Filed Base Solvency Buffer", eb, ExplanationFormat.Amount, "LICAT Capital Items, ExpectedBaseSolvencyBuffer", cells: ["ExpectedBaseSolvencyBuffer"]);
        }
        else
        {
            b.NotApplicable("licat.rec.bsb", "Filed Base Solvency Buffer", "No ExpectedBaseSolvencyBuffer on the LICAT tab.", ExplanationFormat.Amount, cells: ["ExpectedBaseSolvencyBuffer"]);
        }

        // Coverage issues with severity "Information" are skipped, and at most the first 20 of the
        // rest are attached. Each reads area, then the item id when there is one, then the
        // message.
        foreach (var issue in package.CoverageIssues.Where(x => x.Severity != "Information").Take(20))
        {
            b.Issue(issue.Area + (string.IsNullOrWhiteSpace(issue.ItemId) ? string.Empty : " " + issue.ItemId) + ": " + issue.Message);
        }

        b.Headline(total);
        // A calculated summary passes null, leaving the status to the builder; an uncalculated one
        // is marked unavailable.
        return b.Build(!s.Calculated ? ExplanationStatus.Unavailable : null);
    }

    // ==================================================================
    // Regions, scenarios, assets, liabilities, derivatives, financing
    // ==================================================================

    private static ExplanationSection RegionSection(LicatRegionResult r, ExplanationContext ctx)
        => ctx.GetOrAdd("LICAT|region|" + r.Region, () => BuildRegion(r, ctx));

    private static ExplanationSection BuildRegion(LicatRegionResult r, ExplanationContext ctx)
    {
        var book = Book(ctx);
        var b = NewBuilder(ctx);
        b.Summary($"LICAT requirement of the {r.Region} region: credit and market risk A, insurance risk I, combined D, then the requirement K.");

        b.Group("Credit and market risk (A)", "");
        // The note in the source text matters when reading one region: derivative, financing and
        // DTA credit charges are counted only in the main region's figures.
        var c = b.Input("licat.reg.credit", "Credit risk", r.CreditRisk, ExplanationFormat.Amount, "Credit charges of the region's assets and reinsurance; derivatives, financing trades and the DTA charge sit in the main region", Regulation.Licat.CreditRisk, cells: ["CreditRisk"]);
        // The scenario name comes from the row. Per the text, a region whose scenarios all show
        // gains has zero interest rate risk.
        var ir = b.Input("licat.reg.ir", "Interest rate risk", r.InterestRateRisk, ExplanationFormat.Amount, "Loss in the selected scenario (" + r.InterestRateScenario + "), not below zero", Regulation.Licat.InterestRate, cells: ["InterestRateRisk"]);
        var other = b.Input("licat.reg.other", "Equity, real estate and currency risk", r.OtherMarketRisk, ExplanationFormat.Amount, "Market charges of the region's assets; derivative equity and currency risk sit in the main region", Regulation.Licat.Equity, cells: ["OtherMarketRisk"]);
        var a = b.Calc("licat.reg.a", "Credit and market risk (A)", r.CreditAndMarketRisk, "{0}+{1}+{2}", [c, ir, other], ExplanationFormat.Amount, "Credit + interest rate + other market", Regulation.Licat.Aggregation, cells: ["CreditAndMarketRisk"]);
        b.GroupResult(a);

        b.Group("Insurance risk components", "Each component: level and trend + √(volatility² + catastrophe²) over the region's blocks.");
        var mortality = b.Input("licat.reg.mortality", "Mortality", r.Mortality, ExplanationFormat.Amount, "√(life LT² + death LT² + 2ρ·life LT·death LT) + √(volatility² + catastrophe²), ρ = −75%", Regulation.Licat.Mortality, cells: ["Mortality"]);
        var longevity = b.Input("licat.reg.longevity", "Longevity", r.Longevity, ExplanationFormat.Amount, "Level + trend of the annuity blocks", Regulation.Licat.Longevity, cells: ["Longevity"]);
        var inc = b.Input("licat.reg.incidence", "Morbidity incidence", r.MorbidityIncidence, ExplanationFormat.Amount, "Incidence level + √(volatility² + catastrophe²)", Regulation.Licat.Morbidity, cells: ["MorbidityIncidence"]);
        var term = b.Input("licat.reg.termination", "Morbidity termination", r.MorbidityTermination, ExplanationFormat.Amount, "Termination shocks of the blocks", Regulation.Licat.Morbidity, cells: ["MorbidityTermination"]);
        var lsens = b.Input("licat.reg.lapsesens", "Lapse sensitive", r.LapseSensitive, ExplanationFormat.Amount, "Lapse-sensitive blocks: level and trend + √(volatility² + catastrophe²)", Regulation.Licat.Lapse, cells: ["LapseSensitive"]);
        var lsupp = b.Input("licat.reg.lapsesupp", "Lapse supported", r.LapseSupported, ExplanationFormat.Amount, "Lapse-supported blocks: level and trend + √(volatility² + catastrophe²)", Regulation.Licat.Lapse, cells: ["LapseSupported"]);
        var exp = b.Input("licat.reg.expense", "Expense", r.Expense, ExplanationFormat.Amount, "Expense shocks of the blocks", Regulation.Licat.Expense, cells: ["Expense"]);
        var pc = b.Input("licat.reg.pc", "Property and casualty", r.PropertyCasualty, ExplanationFormat.Amount, "MCT margins of the P&C blocks", Regulation.Licat.PropertyCasualty, cells: ["PropertyCasualty"]);
        var lt = b.Input("licat.reg.lt", "Level and trend part (LT)", r.LevelAndTrend, ExplanationFormat.Amount, "Sum of the level and trend parts of the components", Regulation.Licat.InsuranceCorrelation, cells: ["LevelAndTrend"]);
        var haircut = LicatFactors2025.LevelTrendHaircut(book);
        var i = b.Input("licat.reg.i", "Insurance risk after correlation (I)", r.InsuranceRisk, ExplanationFormat.Amount, $"Components less {haircut.Value:P0} of their level-and-trend part, combined with the 9 × 9 correlation matrix (not below the largest), plus P&C", Regulation.Licat.InsuranceCorrelation, cells: ["InsuranceRisk"]);

        // The mortality shock steps are always added, but their descriptions switch to "no
        // life-supported business" when both the level shock and the volatility component are zero
        // or below.
        var mortalityShockUsed = r.MortalityLevelShock > 0 || r.MortalityVolatilityComponent > 0;
        b.Input("licat.reg.f", "Mortality level shock F", r.MortalityLevelShock, ExplanationFormat.Percent,
            mortalityShockUsed ? "min(11% + 20% × volatility ÷ first-year expected claims, 25%) for the region's life-supported business" : "No life-supported mortality business in this region, so no level shock applies", Regulation.Licat.Mortality, cells: ["MortalityLevelShock"]);
        b.Input("licat.reg.vol", "Mortality volatility requirement", r.MortalityVolatilityComponent, ExplanationFormat.Amount,
            mortalityShockUsed ? "2.7 × √Σq(1−q)b² × (1 − value ÷ face amount)" : "No life-supported mortality business in this region", Regulation.Licat.Mortality, cells: ["MortalityVolatilityComponent"]);
        b.GroupResult(i);

        b.Group("Requirement (K)", "K = 0.8U + 0.1LT + max[(14U − 7LT − 62D)/60 + 2D²/(2U − LT), 0].");
        // The formula uses {0} for A and {1} for I. Example: A 300 and I 400 give √(90,000 +
        // 120,000 + 160,000) = √370,000 ≈ 608.3.
        var d = b.Calc("licat.reg.d", "Combined credit, market and insurance risk (D)", r.CombinedRisk, "SQRT({0}^2+{0}*{1}+{1}^2)", [a, i], ExplanationFormat.Amount, "√(A² + A·I + I²)", Regulation.Licat.Aggregation, cells: ["CombinedRisk"]);
        var undiv = b.Calc("licat.reg.u", "Undiversified requirement (U)", r.Undiversified, CanadaExplainerSupport.Plus(9), [mortality, longevity, inc, term, lsens, lsupp, exp, pc, a], ExplanationFormat.Amount, "Sum of the insurance components + P&C + A", Regulation.Licat.Aggregation, cells: ["Undiversified"]);
        // Example: U 1,000, LT 400 and D² 370,000 give 800 + 40 + max[(14,000 − 2,800 − 37,713)/60
        // + 740,000/1,600, 0] = 840 + max[−441.9 + 462.5, 0] ≈ 860.6. The max term keeps K at
        // least 0.8U + 0.1LT.
        var k = CanadaExplainerSupport.Derive(b, "licat.reg.k", "Requirement (K)", r.Requirement, "0.8*{0}+0.1*{1}+MAX((14*{0}-7*{1}-62*{2})/60+2*{2}^2/(2*{0}-{1}),0)", [undiv, lt, d], "0.8U + 0.1LT + max[(14U − 7LT − 62D)/60 + 2D²/(2U − LT), 0]", "Requirement of the region", ExplanationFormat.Amount, Regulation.Licat.Diversification, cells: ["Requirement"]);
        // Following the example above, the credit is 1,000 − 860.6 ≈ 139.4; it is floored at zero
        // if K exceeds U.
        b.Calc("licat.reg.dc", "Diversification credit", r.DiversificationCredit, "MAX(0,{0}-{1})", [undiv, k], ExplanationFormat.Amount, "U − K", Regulation.Licat.Diversification, cells: ["DiversificationCredit"]);
        b.GroupResult(k);
        b.Headline(k);
        return b.Build();
    }

    /// <summary>
    /// Explains one interest rate scenario of one region. Unlike the summary and region sections it
    /// does not go through ctx.GetOrAdd, so the section is built anew on each call.
    /// </summary>
    private static ExplanationSection ScenarioSection(LicatInterestScenarioResult row, ExplanationContext ctx)
    {
        var b = NewBuilder(ctx);
        // All scenario rows of the same region are collected, by exact region name, for the
        // comparison table, so the table also shows the scenarios that were not selected.
        var all = Package(ctx).InterestScenarios.Where(x => x.Region == row.Region).ToList();
        b.Summary($"Interest rate scenario '{row.Scenario}' for {row.Region}: change in the region's liabilities less the change in its assets." + (row.Selected ? " This scenario gives the region's interest rate risk." : string.Empty));
        b.Group($"{row.Region}: {row.Scenario}", "");
        var assets = b.Input("licat.irs.assets", "Change in assets", row.AssetChange, ExplanationFormat.Amount, "Revaluation of the region's assets (with derivatives and financing trades in the main region) on the scenario curve", Regulation.Licat.InterestScenarios, cells: ["AssetChange"]);
        var liabilities = b.Input("licat.irs.liabilities", "Change in liabilities", row.LiabilityChange, ExplanationFormat.Amount, "Revaluation of the region's liabilities on the scenario curve, discounted with 90% of the index spread to year 20", Regulation.Licat.InterestScenarios, cells: ["LiabilityChange"]);
        // The placeholders are reversed relative to the array: {1} is the liability change and {0}
        // the asset change. Example: liabilities +120 and assets +90 give a loss of 30; a negative
        // result is a gain.
        var loss = b.Calc("licat.irs.loss", "Loss", row.Loss, "{1}-{0}", [assets, liabilities], ExplanationFormat.Amount, "Change in liabilities − change in assets", Regulation.Licat.InterestRate, cells: ["Loss"]);

        b.Table(new ExplanationTable
        {
            Title = row.Region + ": all scenarios",
            Columns = [new("Scenario", ExplanationFormat.Text), new("Assets", ExplanationFormat.Amount, b.Currency), new("Liabilities", ExplanationFormat.Amount, b.Currency), new("Loss", ExplanationFormat.Amount, b.Currency), new("Selected", ExplanationFormat.Text)],
            Rows = CanadaExplainerSupport.Rows(all, x => new object?[] { x.Scenario, x.AssetChange, x.LiabilityChange, x.Loss, x.Selected ? "Yes" : string.Empty }),
            Note = "The largest loss sets the requirement; Canada and the United States use the scenario that is worst for the two together (5.1.2).",
        });
        b.Headline(loss);
        return b.Build();
    }

    /// <summary>
    /// Explains one asset's charges in one of three branches: look-through fund, equity or real
    /// estate (non-empty MarketRiskType), or credit risk. Every branch assigns ccharge and mcharge,
    /// which the total step needs, and gives each asset cell an input, a calculation or a
    /// not-applicable step, so every AssetKeys entry resolves.
    /// </summary>
    private static ExplanationSection AssetSection(LicatAssetChargeResult row, ExplanationContext ctx)
    {
        var book = Book(ctx);
        var b = NewBuilder(ctx);
        b.Summary($"LICAT charges of asset {row.AssetId} ({row.AssetName}): {row.Category}, rating {row.Rating}, region {row.Region}.");

        b.Group("Classification", "Category, rating and term decide the factor; LICAT_ columns on the Assets tab replace the inferred values.");
        b.Text("licat.a.category", "LICAT category", row.Category, row.CategorySource);
        b.Text("licat.a.rating", "Rating row", row.Rating, row.RatingSource);
        // Without a maturity the term is shown as not applicable; CreditFactorSteps then uses 10
        // years for the bond table.
        if (row.MaturityYears is { } _years)
        {
            b.Input("licat.a.maturity", "Residual term", _years, ExplanationFormat.Years, "LICAT_Maturity, or the maturity date of the asset", cells: ["MaturityYears"]);
        }
        else
        {
            b.NotApplicable("licat.a.maturity", "Residual term", "No maturity: a bond uses the 10-year factor of its rating row.", ExplanationFormat.Years, cells: ["MaturityYears"]);
        }

        b.Text("licat.a.region", "Region", row.Region, "LICAT_Region, or the main region (the region with the largest best estimate)");

        var value = b.Input("licat.a.value", "Balance sheet value", row.BalanceSheetValue, ExplanationFormat.Amount, "Shared valuation of the asset", cells: ["BalanceSheetValue"]);

        string ccharge;
        string mcharge;
        // Look-through is checked first, so a fund with look-through is explained from its
        // holdings even if it also carries a market risk type.
        if (row.LookThrough)
        {
            b.Group("Look-through (5.4)", "Each holding of the fund is charged at its own factor.");
            CanadaExplainerSupport.LookThroughTable(b, row.LookThroughLines, b.Currency);
            var cexp = b.Input("licat.a.cexp", "Credit exposure", row.CreditExposure, ExplanationFormat.Amount, "Value of the holdings with a credit factor", cells: ["CreditExposure"]);
            ccharge = b.Input("licat.a.credit", "Credit charge", row.CreditCharge, ExplanationFormat.Amount, "Sum of the holdings' credit charges (table)", Regulation.Licat.LookThrough, cells: ["CreditCharge"]);
            if (row.CreditFactor is { } _cf)
            {
                // The average factor is shown as charge over exposure only when the row has a
                // credit factor; otherwise it is not applicable.
                b.Calc("licat.a.cfactor", "Average credit factor", _cf, "{0}/{1}", [ccharge, cexp], ExplanationFormat.Percent, "Credit charge ÷ credit exposure", Regulation.Licat.LookThrough, cells: ["CreditFactor"]);
            }
            else
            {
                b.NotApplicable("licat.a.cfactor", "Average credit factor", "No holding with a credit factor.", ExplanationFormat.Percent, cells: ["CreditFactor"]);
            }

            var mexp = b.Input("licat.a.mexp", "Market exposure", row.MarketExposure, ExplanationFormat.Amount, "Value of the equity and property holdings", cells: ["MarketExposure"]);
            mcharge = b.Input("licat.a.market", "Market charge", row.MarketCharge, ExplanationFormat.Amount, "Sum of the holdings' equity and real estate charges (table)", Regulation.Licat.LookThrough, cells: ["MarketCharge"]);
            if (row.MarketFactor is { } _fct)
            {
                b.Calc("licat.a.mfactor", "Average market factor", _fct, "{0}/{1}", [mcharge, mexp], ExplanationFormat.Percent, "Market charge ÷ market exposure", Regulation.Licat.LookThrough, cells: ["MarketFactor"]);
            }
            else
            {
                b.NotApplicable("licat.a.mfactor", "Average market factor", "No equity or property holding.", ExplanationFormat.Percent, cells: ["MarketFactor"]);
            }
        }
        else if (row.MarketRiskType.Length > 0)
        {
            // Only the exact text "Real estate" selects the real estate reference and heading; any
            // other market risk type is explained as equity.
            var factorRef = row.MarketRiskType == "Real estate" ? Regulation.Licat.RealEstate : Regulation.Licat.Equity;
            b.Group(row.MarketRiskType == "Real estate" ? "Real estate risk (5.3)" : "Equity risk (5.2)", "Market charge = value × factor; no credit charge.");
            // Exposure is the balance sheet value floored at zero, so a negative value gives no
            // market charge.
            var mexp = b.Calc("licat.a.mexp", "Market exposure", row.MarketExposure, "MAX(0,{0})", [value], ExplanationFormat.Amount, "Balance sheet value, not below zero", cells: ["MarketExposure"]);
            var factor = b.Input("licat.a.mfactor", "Market factor", row.MarketFactor, ExplanationFormat.Percent, MarketFactorSource(row, book), factorRef, cells: ["MarketFactor"]);
            mcharge = b.Calc("licat.a.market", "Market charge", row.MarketCharge, "{0}*{1}", [mexp, factor], ExplanationFormat.Amount, "Exposure × factor", factorRef, cells: ["MarketCharge"]);
            // The credit charge is still shown as the row's stored value, with a text saying these
            // assets carry market risk only.
            ccharge = b.Input("licat.a.credit", "Credit charge", row.CreditCharge, ExplanationFormat.Amount, "Equities and property carry market risk only", cells: ["CreditCharge"]);
            b.NotApplicable("licat.a.cexp", "Credit exposure", "Equities and property carry market risk only.", ExplanationFormat.Amount, cells: ["CreditExposure"]);
            b.NotApplicable("licat.a.cfactor", "Credit factor", "Equities and property carry market risk only.", ExplanationFormat.Percent, cells: ["CreditFactor"]);
        }
        else
        {
            b.Group("Credit risk (chapter 3)", "Credit charge = balance sheet value × credit factor of the category, rating and term.");
            // An excluded asset shows its credit exposure as a plain input, because its amount is
            // deducted from capital; any other asset shows it as the balance sheet value floored
            // at zero.
            var cexp = row.Category == "Excluded — deducted from capital"
                ? b.Input("licat.a.cexp", "Credit exposure", row.CreditExposure, ExplanationFormat.Amount, "Excluded: the amount is deducted from capital instead", cells: ["CreditExposure"])
                : b.Calc("licat.a.cexp", "Credit exposure", row.CreditExposure, "MAX(0,{0})", [value], ExplanationFormat.Amount, "Balance sheet value, not below zero", cells: ["CreditExposure"]);
            var cf = CreditFactorSteps(b, row, book);
            // The charge is derived as exposure times factor only when the row has a credit
            // factor; without one the factor step is not applicable and the charge is a plain
            // input.
            ccharge = row.CreditFactor is not null
                ? CanadaExplainerSupport.Derive(b, "licat.a.credit", "Credit charge", row.CreditCharge, "{0}*{1}", [cexp, cf], "Exposure × credit factor", "Credit charge", ExplanationFormat.Amount, Regulation.Licat.CreditRisk, cells: ["CreditCharge"])
                : b.Input("licat.a.credit", "Credit charge", row.CreditCharge, ExplanationFormat.Amount, "No credit factor", cells: ["CreditCharge"]);
            // For fixed income the market charge is an input, since interest rate risk is measured
            // in the scenarios rather than charged per asset.
            mcharge = b.Input("licat.a.market", "Market charge", row.MarketCharge, ExplanationFormat.Amount, "Fixed income: interest rate risk is measured in the scenarios", cells: ["MarketCharge"]);
            b.NotApplicable("licat.a.mexp", "Market exposure", "No equity or real estate exposure.", ExplanationFormat.Amount, cells: ["MarketExposure"]);
            b.NotApplicable("licat.a.mfactor", "Market factor", "No equity or real estate exposure.", ExplanationFormat.Percent, cells: ["MarketFactor"]);
        }

        b.Group("Total", "");
        // The total adds whichever credit and market charge steps the branch produced.
        var total = b.Calc("licat.a.total", "Total charge", row.TotalCharge, "{0}+{1}", [ccharge, mcharge], ExplanationFormat.Amount, "Credit charge + market charge", null, cells: ["TotalCharge"]);
        b.GroupResult(total);
        // The four scenario changes are added for every asset through the shared helper, under the
        // "licat.a." step prefix.
        CanadaExplainerSupport.InterestChanges(b, "licat.a.", row.InterestDownChange, row.InterestFlattenerChange, row.InterestUpChange, row.InterestSteepenerChange, true, "Change in the asset's value");
        if (!string.IsNullOrWhiteSpace(row.CoverageNote))
        {
            b.Issue(row.CoverageNote);
        }

        b.Headline(total);
        return b.Build();
    }

    /// <summary>
    /// Picks the source text of an asset's market factor from its exact category string. Any
    /// category not listed, including real estate, falls to the last arm, which names the market
    /// risk type with the real estate factor's source.
    /// </summary>
    private static string MarketFactorSource(LicatAssetChargeResult row, CanadaFactorBook book)
    {
        return row.Category switch
        {
            "Common equity — listed, developed market" => "Listed equity, developed market: " + LicatFactors2025.EquityDeveloped(book).Source,
            "Common equity — listed, other market" => "Listed equity, other markets: " + LicatFactors2025.EquityOther(book).Source,
            "Common equity — unlisted / private" => "Unlisted equity: developed-market factor + the unlisted add-on",
            "Infrastructure equity (Canadian permitted entity)" => "Infrastructure equity: " + LicatFactors2025.EquityInfrastructure(book).Source,
            "Preferred share" => "Preferred share rated " + row.Rating + ": P1–P4 factors",
            "Fund (look-through)" => "Fund without look-through: charged as listed equity",
            _ => row.MarketRiskType + " factor: " + LicatFactors2025.RealEstate(book).Source,
        };
    }

    /// <summary>
    /// The credit factor of an asset by its category, rating and term, with the
    /// bond table interpolation where the rated bond table applies.
    /// </summary>
    private static string CreditFactorSteps(ExplanationBuilder b, LicatAssetChargeResult row, CanadaFactorBook book)
    {
        // An excluded asset with no credit factor gets a not-applicable factor step. Its returned
        // reference lets the caller's charge step still be wired, though the caller then shows the
        // charge as an input.
        if (row.CreditFactor is not { } factor)
        {
            return b.NotApplicable("licat.a.cfactor", "Credit factor", "Excluded: no credit factor.", ExplanationFormat.Percent, cells: ["CreditFactor"]);
        }

        // The bond table is tried for rated bonds and loans, rated infrastructure debt, and
        // securitisations rated AAA to BBB. The "is ... or ..." pattern applies to the rating
        // alone, and the && binds it to the securitisation test.
        if (row.Rating != "Unrated"
            && (row.Category is "Bond / loan" or "Infrastructure debt (Canadian permitted entity)"
                || (row.Category == "Securitisation" && row.Rating is "AAA" or "AA" or "A" or "BBB")))
        {
            // With no maturity the bond factor is looked up at 10 years. The table result carries
            // the clamped term, the bracketing terms with their factors, and the interpolation
            // weight shown below.
            var rated = LicatFactors2025.Bond(book, row.Rating, row.MaturityYears ?? 10, "LICAT 2025, 3.1.2");
            // The table steps are shown only when the table value matches the row's factor within
            // 1e-12. A factor changed elsewhere, for example by an override, falls through to the
            // plain labelled input below.
            if (Math.Abs(rated.Value - factor) < 1e-12)
            {
                var term = b.Input("licat.a.term", "Term used in the table", rated.ClampedMaturity, ExplanationFormat.Years, "Residual term within the table's 1–10 year range (10 years when no maturity)", Regulation.Licat.BondFactors);
                var lower = CanadaExplainerSupport.FactorInput(b, "licat.a.lower", $"{row.Rating} factor at {rated.LowerMaturity:0} years", rated.Lower, Regulation.Licat.BondFactors);
                // When the term sits on a table point, the lower and upper terms are equal and the
                // factor is just the lower factor, which also avoids a zero-width interpolation.
                if (rated.LowerMaturity == rated.UpperMaturity)
                {
                    return CanadaExplainerSupport.Derive(b, "licat.a.cfactor", "Credit factor", factor, "{0}", [lower], "Bond table factor at the term", "Bond table factor", ExplanationFormat.Percent, Regulation.Licat.BondFactors, cells: ["CreditFactor"]);
                }

                var upper = CanadaExplainerSupport.FactorInput(b, "licat.a.upper", $"{row.Rating} factor at {rated.UpperMaturity:0} years", rated.Upper, Regulation.Licat.BondFactors);
                // The maturities are written into the formula with the invariant culture so the
                // decimal point does not depend on the machine's locale; the doubled braces leave
                // a literal {0} for the term. Example: term 7 between 5 and 10 gives a weight of
                // 0.4.
                var weight = b.Calc("licat.a.weight", "Interpolation weight", rated.Weight, $"({{0}}-{rated.LowerMaturity.ToString(CanadaExplainerSupport.Inv)})/({rated.UpperMaturity.ToString(CanadaExplainerSupport.Inv)}-{rated.LowerMaturity.ToString(CanadaExplainerSupport.Inv)})", [term], ExplanationFormat.Factor, "(term − lower term) ÷ (upper term − lower term)", Regulation.Licat.BondFactors);
                // Continuing the example: lower factor 1.0% and upper factor 2.0% with weight 0.4
                // give 1.0% + 0.4 × 1.0% = 1.4%.
                return CanadaExplainerSupport.Derive(b, "licat.a.cfactor", "Credit factor", factor, "{0}+{1}*({2}-{0})", [lower, weight, upper], "Lower factor + weight × (upper − lower factor)", "Interpolated bond table factor", ExplanationFormat.Percent, Regulation.Licat.BondFactors, cells: ["CreditFactor"]);
            }
        }

        // Arms are tried in order, so a BB securitisation gets its own label before the general
        // one, mortgages are recognised by CanadaAssetClassifier before the infrastructure arm,
        // and an unrated asset of any remaining category gets the unrated bond or loan label.
        var (label, reference) = row.Category switch
        {
            "Government / 0% entity" => ("Government or other 0% entity", Regulation.Licat.CreditRisk),
            "Deposit / demand balance" => ("Deposits and demand balances with regulated deposit-taking institutions", Regulation.Licat.CreditRisk),
            "Short-term instrument" => ("Short-term instrument rated " + row.Rating + " (S1–S4 factors)", Regulation.Licat.CreditRisk),
            "Securitisation" when row.Rating == "BB" => ("Securitisation rated BB: 3 × the BB bond factor", Regulation.Licat.Securitisation),
            "Securitisation" => ("Unrated or below-BB securitisation", Regulation.Licat.Securitisation),
            "Resecuritisation" => ("Resecuritisation: 2 × the securitisation factor, at most 100%", Regulation.Licat.Securitisation),
            var c when CanadaAssetClassifier.IsMortgage(c) => (c + " factor", Regulation.Licat.Mortgages),
            "Infrastructure debt (Canadian permitted entity)" => ("Unrated infrastructure debt of a Canadian permitted entity", Regulation.Licat.CreditRisk),
            _ when row.Rating == "Unrated" => ("Unrated bond or loan", Regulation.Licat.CreditRisk),
            _ => (row.Category + " factor", Regulation.Licat.CreditRisk),
        };

        // The factor itself is the row's stored value; only its label and regulation reference
        // depend on the category.
        return b.Input("licat.a.cfactor", "Credit factor", factor, ExplanationFormat.Percent, label, reference, cells: ["CreditFactor"]);
    }

    /// <summary>
    /// Explains one insurance liability block: the valuation inputs, each shock group, the
    /// stand-alone insurance risk, reinsurance held, participating values and premiums, and the
    /// scenario changes. Whether a shock group applies is decided from the row's designations and
    /// exact product names, and the wording of each group switches to "not a shock of this product"
    /// when it does not.
    /// </summary>
    private static ExplanationSection LiabilitySection(LicatLiabilityChargeResult row, ExplanationContext ctx)
    {
        var book = Book(ctx);
        // The region row is found by exact name and may be missing; the mortality text then passes
        // a null level shock to the percent formatter.
        var region = Package(ctx).Regions.FirstOrDefault(x => x.Region == row.Region);
        var b = NewBuilder(ctx);
        b.Summary($"LICAT insurance risk of {row.LiabilityId} ({row.Name}): {row.Product}, region {row.Region}. Each shock is the increase in the present value of the block's cash flows at the LICAT discount rate.");

        b.Group("Block", "Product and region decide the shocks; the shocks are applied to the block's insurance component projection.");
        b.Text("licat.l.product", "LICAT product", row.Product, row.ProductSource);
        b.Text("licat.l.region", "Region", row.Region, "LICAT_Region, or the region of the liability currency");
        b.Input("licat.l.bel", "Best estimate", row.BestEstimate, ExplanationFormat.Amount, "Shared valuation of the liability", cells: ["BestEstimate"]);
        // The discount rate, ceded share and present value steps depend on optional row values;
        // the first two are simply left out when absent, while a missing present value gets a
        // not-applicable step.
        if (row.InsuranceDiscountRate is { } rate)
        {
            b.Input("licat.l.rate", "LICAT discount rate", rate, ExplanationFormat.Rate, "Flat insurance-risk discount rate of the region", Regulation.Licat.Insurance, cells: ["InsuranceDiscountRate"]);
        }

        if (row.ModelPresentValue is { } pv)
        {
            b.Input("licat.l.pv", "Present value of the modelled cash flows", pv, ExplanationFormat.Amount, "Component projection at the LICAT rate × scale", Regulation.Licat.Insurance, cells: ["ModelPresentValue"]);
        }
        else
        {
            b.NotApplicable("licat.l.pv", "Present value of the modelled cash flows", "No component projection for this block (P&C, excluded or no insurance terms).", ExplanationFormat.Amount, cells: ["ModelPresentValue"]);
        }

        b.Input("licat.l.scale", "Scale to the balance sheet", row.ModelScale, ExplanationFormat.Factor, string.IsNullOrWhiteSpace(row.ModelScaleNote) ? "1 when valued on its component terms" : row.ModelScaleNote, cells: ["ModelScale"]);
        if (row.CededShare is { } share)
        {
            b.Input("licat.l.ceded", "Proportionally ceded share", share, ExplanationFormat.Percent, "Quota share, surplus, longevity or facultative treaty share", cells: ["CededShare"]);
        }

        // 6.2 mortality.
        b.Group("Mortality (6.2)", !string.IsNullOrWhiteSpace(row.MortalityDesignation)
            ? row.MortalityDesignation + ": " + (row.MortalityDesignation == "Death supported" ? $"mortality −{LicatFactors2025.MortalityDeathSupportedLevel(book).Value:P0} and improvement +{LicatFactors2025.MortalityDeathSupportedTrend(book).Value:P0}." : $"level +F (region F {CanadaExplainerSupport.Percent(region?.MortalityLevelShock)}), improvement cut by {LicatFactors2025.MortalityTrendReduction(book).Value:P0} for 25 years, volatility and catastrophe.")
            : "No mortality shock for this product.");
        // Mortality counts as off when the row has no mortality designation; the four mortality
        // amounts are still shown, only their source text changes.
        var mortalityOff = string.IsNullOrWhiteSpace(row.MortalityDesignation);
        var mlevel = b.Input("licat.l.mlevel", "Mortality level", row.MortalityLevel, ExplanationFormat.Amount, mortalityOff ? "Not a shock of this product" : "Increase in present value under the level shock", Regulation.Licat.Mortality, cells: ["MortalityLevel"]);
        var mtrend = b.Input("licat.l.mtrend", "Mortality trend", row.MortalityTrend, ExplanationFormat.Amount, mortalityOff ? "Not a shock of this product" : "Increase in present value under the improvement shock", Regulation.Licat.Mortality, cells: ["MortalityTrend"]);
        var mvol = b.Input("licat.l.mvol", "Mortality volatility", row.MortalityVolatility, ExplanationFormat.Amount, mortalityOff ? "Not a shock of this product" : "Region volatility requirement × this block's share of Σq(1−q)b²", Regulation.Licat.Mortality, cells: ["MortalityVolatility"]);
        var mcat = b.Input("licat.l.mcat", "Mortality catastrophe", row.MortalityCatastrophe, ExplanationFormat.Amount, mortalityOff ? "Not a shock of this product" : "Extra first-year deaths per thousand of the region (" + row.Region + ")", Regulation.Licat.Mortality, cells: ["MortalityCatastrophe"]);
        b.Input("licat.l.variance", "First-year Σq(1−q)b²", row.MortalityVarianceExposure, ExplanationFormat.Number, "Net death benefits of the block", Regulation.Licat.Mortality, cells: ["MortalityVarianceExposure"]);
        b.Input("licat.l.face", "Face amount", row.FaceAmount, ExplanationFormat.Amount, "Net death benefits in force", cells: ["FaceAmount"]);
        b.Input("licat.l.claims", "First-year expected claims", row.FirstYearExpectedClaims, ExplanationFormat.Amount, "Expected deaths × benefits in the first year", cells: ["FirstYearExpectedClaims"]);

        // 6.3 longevity.
        var longevityOn = row.Product is "Payout annuity — non-registered" or "Payout annuity — registered" or "Deferred / accumulation annuity";
        // Longevity applies only to the three annuity product names matched exactly above; other
        // products still show both longevity amounts.
        b.Group("Longevity (6.3)", longevityOn ? $"Mortality reduced by the region's level shock, improvement +{LicatFactors2025.LongevityTrend(book).Value:P0}." : "No longevity shock for this product.");
        var llevel = b.Input("licat.l.llevel", "Longevity level", row.LongevityLevel, ExplanationFormat.Amount, longevityOn ? "Increase in present value under the lower mortality" : "Not a shock of this product", Regulation.Licat.Longevity, cells: ["LongevityLevel"]);
        var ltrend = b.Input("licat.l.ltrend", "Longevity trend", row.LongevityTrend, ExplanationFormat.Amount, longevityOn ? "Increase in present value under the higher improvement" : "Not a shock of this product", Regulation.Licat.Longevity, cells: ["LongevityTrend"]);

        // 6.4 morbidity.
        var morbidityOn = row.Product is "Disability income" or "Critical illness" or "Long-term care" or "Other accident and sickness";
        b.Group("Morbidity (6.4)", morbidityOn ? "Incidence, termination, first-year volatility and catastrophe shocks of the product." : "No morbidity shock for this product.");
        var incidence = b.Input("licat.l.bincidence", "Morbidity incidence", row.MorbidityIncidenceLevel, ExplanationFormat.Amount, morbidityOn ? "Increase in present value under higher incidence" : "Not a shock of this product", Regulation.Licat.Morbidity, cells: ["MorbidityIncidenceLevel"]);
        var termination = b.Input("licat.l.btermination", "Morbidity termination", row.MorbidityTermination, ExplanationFormat.Amount, morbidityOn ? "Increase in present value under lower recovery" : "Not a shock of this product", Regulation.Licat.Morbidity, cells: ["MorbidityTermination"]);
        var bvol = b.Input("licat.l.bvol", "Morbidity volatility", row.MorbidityVolatility, ExplanationFormat.Amount, morbidityOn ? "First-year incidence increase" : "Not a shock of this product", Regulation.Licat.Morbidity, cells: ["MorbidityVolatility"]);
        var bcat = b.Input("licat.l.bcat", "Morbidity catastrophe", row.MorbidityCatastrophe, ExplanationFormat.Amount, morbidityOn ? "First-year catastrophe incidence" : "Not a shock of this product", Regulation.Licat.Morbidity, cells: ["MorbidityCatastrophe"]);

        // 6.5 lapse.
        var lapseOn = !string.IsNullOrWhiteSpace(row.LapseDesignation);
        // The sign of the lapse shock in the text is + for "Lapse sensitive" and − for any other
        // designation.
        b.Group("Lapse (6.5)", lapseOn ? $"{row.LapseDesignation}: lapse rates {(row.LapseDesignation == "Lapse sensitive" ? "+" : "−")}{LicatFactors2025.LapseLevelTrend(book).Value:P0}, first-year volatility and a catastrophe shock." : "No lapse assumption on this block.");
        var lapselt = b.Input("licat.l.lapselt", "Lapse level and trend", row.LapseLevelTrend, ExplanationFormat.Amount, lapseOn ? "Larger increase in present value of lapses +30% and −30%" : "Not a shock of this product", Regulation.Licat.Lapse, cells: ["LapseLevelTrend"]);
        var lapsevol = b.Input("licat.l.lapsevol", "Lapse volatility", row.LapseVolatility, ExplanationFormat.Amount, lapseOn ? "Extra first-year lapse shock beyond the level shock" : "Not a shock of this product", Regulation.Licat.Lapse, cells: ["LapseVolatility"]);
        var lapsecat = b.Input("licat.l.lapsecat", "Lapse catastrophe", row.LapseCatastrophe, ExplanationFormat.Amount, lapseOn ? (row.LapseDesignation == "Lapse sensitive" ? "Mass lapse in the first year" : "First-year lapses reduced") : "Not a shock of this product", Regulation.Licat.Lapse, cells: ["LapseCatastrophe"]);

        // 6.6 expense and 6.7 P&C.
        b.Group("Expense and property and casualty (6.6, 6.7)", "");
        var expense = b.Input("licat.l.expense", "Expense risk", row.ExpenseRisk, ExplanationFormat.Amount, $"Expenses +{LicatFactors2025.ExpenseFirstYear(book).Value:P0} in the first year and +{LicatFactors2025.ExpensePermanent(book).Value:P0} after", Regulation.Licat.Expense, cells: ["ExpenseRisk"]);
        b.Input("licat.l.expenselt", "Expense level and trend part", row.ExpenseLevelTrend, ExplanationFormat.Amount, "The permanent +10% part of the expense shock", Regulation.Licat.InsuranceCorrelation, cells: ["ExpenseLevelTrend"]);
        var pc = b.Input("licat.l.pc", "Property and casualty risk", row.PropertyCasualtyRisk, ExplanationFormat.Amount, row.Product == "Property and casualty business" ? "MCT margins for incurred claims and unexpired coverage at the target level" : "Not a shock of this product", Regulation.Licat.PropertyCasualty, cells: ["PropertyCasualtyRisk"]);

        // Stand-alone insurance risk.
        b.Group("Stand-alone insurance risk", "Level + trend + √(volatility² + catastrophe²) for each risk, summed. The region combines the blocks and applies the correlation matrix.");
        // The fifteen steps are indexed in array order: mortality 0–3, longevity 4–5, morbidity
        // 6–9, lapse 10–12, expense 13, P&C 14. Volatility and catastrophe are combined by root
        // sum of squares. Example: mortality level 50, trend 20, volatility 30 and catastrophe 40
        // add 50 + 20 + √(900 + 1,600) = 120.
        var risk = CanadaExplainerSupport.Derive(b, "licat.l.risk", "Insurance risk of the block", row.InsuranceRisk, "{0}+{1}+SQRT({2}^2+{3}^2)+{4}+{5}+{6}+{7}+SQRT({8}^2+{9}^2)+{10}+SQRT({11}^2+{12}^2)+{13}+{14}",
            [
                mlevel, mtrend, mvol, mcat,
                llevel, ltrend,
                incidence, termination, bvol, bcat,
                lapselt, lapsevol, lapsecat, expense, pc,
            ], "Mortality + longevity + morbidity + lapse + expense + P&C", "Stand-alone insurance risk", ExplanationFormat.Amount, Regulation.Licat.Insurance, cells: ["InsuranceRisk"]);
        b.GroupResult(risk);

        // 3.1.7 reinsurance held.
        if (row.ReinsuranceAsset > 0 || row.ReinsuranceCreditCharge > 0)
        {
            // Entered when either the reinsurance asset or its charge is positive; otherwise both
            // are shown as plain inputs with a "no proportional reinsurance" note, under the same
            // step ids and cells.
            b.Group("Reinsurance held (3.1.7)", "Credit charge on the reinsurance asset of proportional treaties.");
            var asset = b.Input("licat.l.reasset", "Reinsurance asset", row.ReinsuranceAsset, ExplanationFormat.Amount, "Ceded share × gross present value of the block", Regulation.Licat.Reinsurance, cells: ["ReinsuranceAsset"]);
            var rf = CanadaExplainerSupport.FactorInput(b, "licat.l.refactor", "Reinsurance credit factor", LicatFactors2025.ReinsuranceHeld(book), Regulation.Licat.Reinsurance);
            // The charge is shown as the reinsurance asset times the factor book's reinsurance
            // factor, with the row's stored charge as the value.
            CanadaExplainerSupport.Derive(b, "licat.l.recharge", "Reinsurance credit charge", row.ReinsuranceCreditCharge, "{0}*{1}", [asset, rf], "Asset × factor", "Reinsurance credit charge", ExplanationFormat.Amount, Regulation.Licat.Reinsurance, cells: ["ReinsuranceCreditCharge"]);
        }
        else
        {
            b.Group("Reinsurance held (3.1.7)", "No proportional reinsurance on this block.");
            b.Input("licat.l.reasset", "Reinsurance asset", row.ReinsuranceAsset, ExplanationFormat.Amount, "No proportional reinsurance", cells: ["ReinsuranceAsset"]);
            b.Input("licat.l.recharge", "Reinsurance credit charge", row.ReinsuranceCreditCharge, ExplanationFormat.Amount, "No proportional reinsurance", cells: ["ReinsuranceCreditCharge"]);
        }

        // Participating business and premiums.
        b.Group("Participating business and premiums", "");
        // Dividends are described as part of the participating credit only for the exact product
        // "Participating life insurance".
        b.Input("licat.l.dividends", "Present value of policyholder dividends", row.DividendsPresentValue, ExplanationFormat.Amount, row.Product == "Participating life insurance" ? "Dividends of the par block at the LICAT rate (participating credit, 9.1)" : "Not a participating block", Regulation.Licat.ParticipatingCredit, cells: ["DividendsPresentValue"]);
        b.Input("licat.l.premiums", "First-year premiums", row.FirstYearPremiums, ExplanationFormat.Amount, "Modelled first-year premiums; the operational risk volume when DirectPremiums is blank", Regulation.Licat.OperationalRisk, cells: ["FirstYearPremiums"]);

        CanadaExplainerSupport.InterestChanges(b, "licat.l.", row.InterestDownChange, row.InterestFlattenerChange, row.InterestUpChange, row.InterestSteepenerChange, true, "Change in the liability's value");
        if (!string.IsNullOrWhiteSpace(row.CoverageNote))
        {
            b.Issue(row.CoverageNote);
        }

        b.Headline(risk);
        // A row whose status is "Not applicable" marks the whole section not applicable; any other
        // status passes null.
        return b.Build(row.Status == "Not applicable" ? ExplanationStatus.NotApplicable : null);
    }

    /// <summary>
    /// An other liability has no insurance risk steps: only its value and the scenario changes,
    /// with the value as the headline.
    /// </summary>
    private static ExplanationSection OtherLiabilitySection(LicatLiabilityChargeResult row, ExplanationContext ctx)
    {
        var b = NewBuilder(ctx);
        b.Summary($"Other liability {row.LiabilityId} ({row.Name}): no insurance risk; it is revalued in the interest rate scenarios when it has contractual cash flows.");
        b.Group("Other liability", "");
        var value = b.Input("licat.o.value", "Balance sheet value", row.BestEstimate, ExplanationFormat.Amount, "Other Liabilities tab amount × FX", cells: ["BestEstimate"]);
        CanadaExplainerSupport.InterestChanges(b, "licat.o.", row.InterestDownChange, row.InterestFlattenerChange, row.InterestUpChange, row.InterestSteepenerChange, true, "Change in the liability's value");
        b.Headline(value);
        return b.Build();
    }

    /// <summary>
    /// The derivative steps come from the shared Canada helper, given the LICAT derivative and
    /// equity references and this regime's step prefix.
    /// </summary>
    private static ExplanationSection DerivativeSection(CanadaDerivativeChargeResult row, ExplanationContext ctx)
    {
        var b = NewBuilder(ctx);
        b.Summary($"LICAT counterparty credit and equity risk of derivative {row.DerivativeId} ({row.Name}, {row.DerivativeType}).");
        CanadaExplainerSupport.DerivativeSteps(b, "licat.d.", row, Regulation.Licat.Derivatives, Regulation.Licat.Equity, true);
        return b.Build();
    }

    /// <summary>
    /// Financing transactions are explained by the shared Canada helper, given the LICAT financing
    /// reference and this regime's step prefix.
    /// </summary>
    private static ExplanationSection FinancingSection(CanadaSftChargeResult row, ExplanationContext ctx)
    {
        var b = NewBuilder(ctx);
        b.Summary($"LICAT counterparty credit risk of financing transaction {row.TransactionId} ({row.Name}, {row.TransactionType}).");
        CanadaExplainerSupport.FinancingSteps(b, "licat.s.", row, Regulation.Licat.Financing, true);
        return b.Build();
    }
}
