/*
 * Turns the C-ROSS results held in an explanation context into explanation sections made of
 * traceable steps, and answers two kinds of request: a whole section for an asset, liability,
 * other liability, derivative or financing transaction looked up by kind and id, and the single
 * step behind one cell of a result row. Each section is built with an ExplanationBuilder, whose
 * Input, Calc, Derive and NotApplicable calls return step references that later formulas cite by
 * position, so a step must be added before any formula cites it. The summary and each
 * line-of-business section are cached in the context, while item, currency and concentration
 * sections are rebuilt on every call. A cell request is first checked against the Cells table,
 * then routed to the right section, which is searched for a step registered under the cell key.
 */
using MimeNo.Engine.Canada;
using MimeNo.Engine.China;
using MimeNo.Models;

namespace MimeNo.Engine.Explanations;

/// <summary>
/// Explains the C-ROSS results: the summary, the charges of assets, liabilities, derivatives and
/// financing transactions, the lines of business, the currency positions and the concentrations.
/// </summary>
public sealed class CrossExplainer : IItemExplainer, ICellExplainer
{
    /// <summary>
    /// Regime key given to every builder and registry call and returned as RegimeKey. The cache
    /// keys in SummarySection and LineSection spell the same text as literals instead of reading
    /// this constant.
    /// </summary>
    private const string Regime = "CROSS";

    /// <summary>
    /// Cell keys of the CrossSummary row that the cell overload accepts. A key is only answered if
    /// BuildSummary registers it in the cells of some step; where the summary branches (interest
    /// rate method, SARMRA score, ratios, filed figures), both sides register the same keys, so the
    /// lookup finds a step whichever side ran.
    /// </summary>
    private static readonly string[] SummaryKeys = {
        "NonLifePremiumReserveRisk", "NonLifeCatastropheRisk", "NonLifeInsuranceRisk", "NonLifeDiversification",
        "LifeMortalityRisk", "LifeMortalityCatastropheRisk", "LifeLongevityRisk", "LifeMorbidityRisk",
        "LifeMedicalRisk", "LifeOtherRisk", "LifeLossOccurrenceRisk", "LifeLapseRisk", "LifeExpenseRisk", "LifeInsuranceRisk",
        "LifeDiversification", "InterestRateRisk", "AssetInterestChange", "LiabilityInterestChange", "InterestRateHedgeOffset",
        "EquityRisk", "EquityK1", "RealEstateRisk", "OverseasFixedIncomeRisk", "OverseasEquityRealEstateRisk", "ForeignExchangeRisk", "ConcentrationRisk",
        "MarketRiskUndiversified", "MarketDiversification", "MarketRisk",
        "SpreadRisk", "DefaultRisk", "CreditDiversification", "CreditRisk",
        "QuantifiableRiskUndiversified", "QuantifiableDiversification", "QuantifiableRiskBeforeLossAbsorption",
        "ParticipatingMarketCreditRisk", "LossAbsorptionCap", "LossAbsorptionBeta", "LossAbsorption",
        "QuantifiableRiskBeforeSizeFactor", "TotalAssetsCny", "SizeFactor", "QuantifiableRisk",
        "SarmraScore", "SarmraBaseScore", "ControlRiskFactor", "ControlRisk", "AdditionalCapital",
        "MinimumCapital", "DisplayMinimumCapital",
        "NetAssets", "RiskMargin", "Deductions", "CapitalInstruments", "FuturePolicyProfitsRetiered",
        "CoreTier1", "CoreTier2", "SupplementaryTier1", "SupplementaryTier2", "CoreCapital",
        "SupplementaryCapital", "ExcludedByLimits", "ActualCapital", "DisplayActualCapital",
        "CoreRatio", "CoreRatioDisplay", "ComprehensiveRatio", "ComprehensiveRatioDisplay",
        "CoreSurplus", "ComprehensiveSurplus", "MinimumCoreRatio", "MinimumComprehensiveRatio", "ComplianceAssessment",
        "ExpectedCoreRatio", "ExpectedComprehensiveRatio", "ExpectedMinimumCapital"
    };

    /// <summary>
    /// Cell keys of an asset row. AssetSection registers most of them with nameof on the row's
    /// property, so renaming a property changes the registered key while this list keeps the old
    /// text, and that cell would then find no step.
    /// </summary>
    private static readonly string[] AssetKeys =
    {
        "BalanceSheetValue", "Exposure", "Duration",
        "MarketBaseFactor", "MarketK", "MarketFactor", "MarketCharge",
        "InterestFactor", "InterestCharge", "SpreadFactor", "SpreadCharge", "DefaultFactor", "DefaultCharge",
        "ConcentrationShare", "ConcentrationCharge", "TotalCharge", "InterestUpChange", "InterestDownChange"
    };

    /// <summary>
    /// Cell keys shared by insurance liabilities and other liabilities. Where a liability has no
    /// value for a group of these keys, the section marks them not applicable through NonLifeCells
    /// or LifeCells, so the key still resolves to a step with a reason.
    /// </summary>
    private static readonly string[] LiabilityKeys =
    {
        "BestEstimate", "CededShare", "Premium12m", "ClaimsReserve", "PremiumFactor", "ReserveFactor",
        "PremiumRisk", "ReserveRisk", "ModelScale", "ModelPresentValue", "DiscountRate",
        "MortalityRisk", "MortalityCatastropheRisk", "LongevityRisk", "MorbidityRisk", "MedicalRisk",
        "LapseUpRisk", "LapseDownRisk", "MassLapseRisk", "LapseRisk", "ExpenseRisk", "InsuranceRisk",
        "ReinsuranceAsset", "ReinsuranceDefaultFactor", "ReinsuranceDefaultCharge",
        "InterestUpChange", "InterestDownChange"
    };

    /// <summary>
    /// Cell keys of a derivative row; the equity keys are answered by not-applicable steps when the
    /// derivative has no equity factor.
    /// </summary>
    private static readonly string[] DerivativeKeys =
    {
        "MarketValue", "Collateral", "Exposure", "DefaultFactor", "DefaultCharge",
        "EquityExposure", "EquityFactor", "HedgeEffectiveness", "HedgedHoldingsRelief", "EquityCharge", "TotalCharge",
        "InterestUpChange", "InterestDownChange"
    };

    /// <summary>
    /// Cell keys of a securities financing row, answered by FinancingSection and the shared Changes
    /// helper for the two scenario keys.
    /// </summary>
    private static readonly string[] SftKeys =
        { "AssetValue", "LiabilityValue", "GrossExposure", "Collateral", "NetExposure", "DefaultFactor", "DefaultCharge", "InterestUpChange", "InterestDownChange" };

    /// <summary>
    /// Id, label and format of the non-life cells, passed to the NotApplicable helper where a
    /// liability has no premium and reserve risk. Each Id serves both as the step-id suffix and as
    /// the registered cell key, so it must equal an entry of LiabilityKeys.
    /// </summary>
    private static readonly (string Id, string Label, ExplanationFormat Format)[] NonLifeCells =
    {
        ("Premium12m", "Net premiums of the last 12 months", ExplanationFormat.Amount),
        ("ClaimsReserve", "Net outstanding claims reserve", ExplanationFormat.Amount),
        ("PremiumFactor", "Premium risk factor", ExplanationFormat.Percent),
        ("ReserveFactor", "Reserve risk factor", ExplanationFormat.Percent),
        ("PremiumRisk", "Premium risk", ExplanationFormat.Amount),
        ("ReserveRisk", "Reserve risk", ExplanationFormat.Amount)
    };

    /// <summary>
    /// Life counterpart of NonLifeCells, marked not applicable for non-life, partial, uncovered and
    /// other liabilities; the Ids again double as cell keys and must match LiabilityKeys.
    /// </summary>
    private static readonly (string Id, string Label, ExplanationFormat Format)[] LifeCells =
    {
        ("ModelScale", "Model scale", ExplanationFormat.Factor),
        ("ModelPresentValue", "Modelled present value", ExplanationFormat.Amount),
        ("DiscountRate", "Discount rate", ExplanationFormat.Percent),
        ("MortalityRisk", "Mortality risk", ExplanationFormat.Amount),
        ("MortalityCatastropheRisk", "Mortality catastrophe risk", ExplanationFormat.Amount),
        ("LongevityRisk", "Longevity risk", ExplanationFormat.Amount),
        ("MorbidityRisk", "Morbidity risk", ExplanationFormat.Amount),
        ("MedicalRisk", "Medical expense risk", ExplanationFormat.Amount),
        ("LapseUpRisk", "Lapse up", ExplanationFormat.Amount),
        ("LapseDownRisk", "Lapse down", ExplanationFormat.Amount),
        ("MassLapseRisk", "Mass lapse", ExplanationFormat.Amount),
        ("LapseRisk", "Lapse risk", ExplanationFormat.Amount),
        ("ExpenseRisk", "Expense risk", ExplanationFormat.Amount)
    };

    /// <inheritdoc />
    public string RegimeKey => Regime;

    /// <summary>All calculated cells per class. Keys match those returned by the public
    /// <see cref="Explain(object, string, ExplanationContext)"/> overload.</summary>
    public static IReadOnlyDictionary<Type, IReadOnlyList<string>> Cells { get; } = new Dictionary<Type, IReadOnlyList<string>>
    {
        [typeof(CrossSummary)] = SummaryKeys,
        [typeof(CrossAssetChargeResult)] = AssetKeys,
        [typeof(CrossLiabilityChargeResult)] = LiabilityKeys,
        [typeof(CrossDerivativeChargeResult)] = DerivativeKeys,
        [typeof(CrossSftChargeResult)] = SftKeys,
        [typeof(CrossLineResult)] = new[]
        {
            "PremiumExposure", "PremiumFactor", "PremiumRisk", "ReserveExposure", "ReserveFactor", "ReserveRisk",
            "Correlation", "PremiumReserveRisk"
        },
        [typeof(CrossCurrencyPositionResult)] = new[]
            { "Assets", "Liabilities", "Derivatives", "NetPosition", "Exposure", "Factor", "Charge" },
        [typeof(CrossConcentrationResult)] = new[]
            { "Exposure", "Threshold", "Excess", "ExcessShare", "BaseCharge", "Surcharge" },
        [typeof(CanadaComponentResult)] = new[] { "Amount" },
        [typeof(CanadaCapitalLineResult)] = new[] { "Amount" }
    };

    /// <inheritdoc />
    public CellExplanation? Explain(object row, string key, ExplanationContext context)
    {
        // The cell overload answers null rather than throwing on a null row, a blank key or a null
        // context, unlike the section overload, which throws on a null context.
        if (row is null || string.IsNullOrWhiteSpace(key) || context is null) return null;
        // The row is matched by its exact runtime type, so an instance of a class derived from a
        // listed type is not found. The key test ignores case, so "premiumrisk" passes for a line
        // row, but FindByCell later receives the key exactly as the caller wrote it.
        if (!Cells.TryGetValue(row.GetType(), out IReadOnlyList<string>? allowed)
            || !allowed.Contains(key, StringComparer.OrdinalIgnoreCase)) return null;
        // Tested after the type and key checks, so an unlisted row or key yields null whether or
        // not C-ROSS is switched on.
        if (!context.CrossOn) return null;

        var package = Package(context);
        // Kept separate from key because the two Canada row types pass the Cells test only with
        // the key Amount and then search the summary under a rewritten key.
        var cell = key;
        ExplanationSection? section;
        // Summary, line, currency and concentration rows are explained by sections built here;
        // asset, liability, derivative and financing rows ask ExplanationRegistry for the item
        // section of this regime by kind and id.
        switch (row)
        {
            case CrossSummary:
                section = SummarySection(context);
                break;
            case CrossAssetChargeResult asset:
                section = ExplanationRegistry.ExplainItemSection(Regime, LineItemKind.Asset, asset.AssetId, context);
                break;
            case CrossLiabilityChargeResult liability:
                // A liability row goes to the OtherLiability kind when IsOther holds, the same
                // test the section overload uses to pick between the two kinds, so both overloads
                // agree on which list an id belongs to.
                section = ExplanationRegistry.ExplainItemSection(Regime,
                    IsOther(liability) ? LineItemKind.OtherLiability : LineItemKind.Liability, liability.LiabilityId, context);
                break;
            case CrossDerivativeChargeResult derivative:
                section = ExplanationRegistry.ExplainItemSection(Regime, LineItemKind.Derivative, derivative.DerivativeId, context);
                break;
            case CrossSftChargeResult sft:
                section = ExplanationRegistry.ExplainItemSection(Regime, LineItemKind.Sft, sft.TransactionId, context);
                break;
            case CrossLineResult line:
                section = LineSection(line, context);
                break;
            case CrossCurrencyPositionResult currency:
                section = CurrencyPositionSection(currency, context);
                break;
            case CrossConcentrationResult concentration:
                section = ConcentrationSection(concentration, context);
                break;
            // A component row is accepted only when this package's Components contain it. It is
            // answered from the summary by the step registered as "Component:" plus its id; for
            // example a component with id NonLifeCatastrophe finds the catastrophe-risk input,
            // which lists "Component:NonLifeCatastrophe" among its cells.
            case CanadaComponentResult component when package.Components.Contains(component):
                section = SummarySection(context);
                cell = "Component:" + component.ComponentId;
                break;
            // A capital line is first looked up in the summary under "Capital:" plus its line id,
            // which the CapitalLine helper and the tier derivations register.
            case CanadaCapitalLineResult capitalLine when package.CapitalLines.Contains(capitalLine):
                section = SummarySection(context);
                cell = "Capital:" + capitalLine.LineId;
                // When the summary has no step for that id, a standalone section is built for the
                // line alone and the step is searched there under the key Amount.
                if (section.FindByCell(cell) is null)
                {
                    section = CanadaExplainerSupport.CapitalLineSection(Regime, Title, capitalLine, context.ReportingCurrency, Regulation.Cross.ActualCapital);
                    cell = "Amount";
                }
                break;
            default:
                return null;
        }

        // The null-conditional covers an item section the registry could not produce; a section
        // holding no step for the cell also yields null, so the caller gets a step with its
        // section or nothing.
        var step = section?.FindByCell(cell);
        return step is null ? null : new CellExplanation(step, section!);
    }

    /// <inheritdoc />
    public ExplanationSection? Explain(LineItemKind kind, string id, ExplanationContext context)
    {
        // This overload throws on a null context, where the cell overload returns null.
        ArgumentNullException.ThrowIfNull(context);
        if (!context.CrossOn)
        {
            return null;
        }

        // A null id becomes empty and surrounding blanks are removed; Same also trims and ignores
        // case, so " bond-1 " finds a row with id BOND-1.
        var itemId = (id ?? string.Empty).Trim();
        var package = Package(context);
        // An id that matches no row still yields a not-applicable section from Missing rather than
        // null; only a kind outside the five handled here returns null. Ordinary and other
        // liabilities are searched in the same list, split by IsOther, so one id can resolve under
        // one kind and be missing under the other.
        return kind switch
        {
            LineItemKind.Asset => package.Assets.FirstOrDefault(x => Same(x.AssetId, itemId)) is { } asset
                ? AssetSection(asset, context) : Missing("asset", itemId, context),
            LineItemKind.Liability => package.Liabilities.FirstOrDefault(x => !IsOther(x) && Same(x.LiabilityId, itemId)) is { } liability
                ? LiabilitySection(liability, context) : Missing("liability", itemId, context),
            LineItemKind.OtherLiability => package.Liabilities.FirstOrDefault(x => IsOther(x) && Same(x.LiabilityId, itemId)) is { } other
                ? OtherLiabilitySection(other, context) : Missing("other liability", itemId, context),
            LineItemKind.Derivative => package.Derivatives.FirstOrDefault(x => Same(x.DerivativeId, itemId)) is { } derivative
                ? DerivativeSection(derivative, context) : Missing("derivative", itemId, context),
            LineItemKind.Sft => package.SecuritiesFinancingTransactions.FirstOrDefault(x => Same(x.TransactionId, itemId)) is { } sft
                ? FinancingSection(sft, context) : Missing("financing transaction", itemId, context),
            _ => null
        };
    }

    /// <summary>
    /// Read from the registry on each access, not stored.
    /// </summary>
    private static string Title => ExplanationRegistry.RegimeTitle(Regime);

    /// <summary>
    /// Falls back to a new, empty package when the results hold no C-ROSS package, so callers never
    /// test for null before reading Summary, Lines or CapitalLines.
    /// </summary>
    private static CrossCalculationPackage Package(ExplanationContext ctx) => ctx.Results.Cross ?? new CrossCalculationPackage();

    /// <summary>
    /// Builds a fresh factor book on every call from the run's C-ROSS factor overrides, or from an
    /// empty list when the run has no C-ROSS inputs; the correlations and factors displayed in the
    /// sections are read from this book.
    /// </summary>
    private static CanadaFactorBook Book(ExplanationContext ctx) => new("C-ROSS", ctx.Run.Cross?.FactorOverrides ?? new List<CanadaFactorOverrideInput>());

    private static ExplanationBuilder NewBuilder(ExplanationContext ctx) => new(Regime, Title, ctx.ReportingCurrency);

    /// <summary>
    /// Trims both sides and ignores case; two nulls compare equal and a null against any text
    /// compares unequal.
    /// </summary>
    private static bool Same(string? left, string? right) => string.Equals(left?.Trim(), right?.Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// An exact, case-sensitive match on the kind text; any other spelling counts as an insurance
    /// liability.
    /// </summary>
    private static bool IsOther(CrossLiabilityChargeResult x) => x.LiabilityKind == "Other liability";

    /// <summary>
    /// Produces the section shown for an id with no C-ROSS row, marked NotApplicable as a whole.
    /// </summary>
    private static ExplanationSection Missing(string what, string id, ExplanationContext ctx)
    {
        var b = NewBuilder(ctx);
        // Tells a calculation that ran without a row for this item apart from one that did not
        // run, in which case the summary's status text is appended to the reason.
        var why = Package(ctx).Summary.Calculated
            ? "C-ROSS has no row for this item (zero amount or outside the C-ROSS scope)."
            : "C-ROSS was not calculated: " + Package(ctx).Summary.StatusText;
        b.Summary(why);
        b.Group($"C-ROSS {what} {id}", string.Empty);
        // The single step carries no cell keys, so a cell request never lands on it.
        b.NotApplicable("cross.missing", "C-ROSS result", why, ExplanationFormat.Amount, null, null);
        return b.Build(ExplanationStatus.NotApplicable);
    }

    /// <summary>
    /// Cached under one key per context, so the many cell requests that route to the summary
    /// (summary cells, components, capital lines) build it once.
    /// </summary>
    private static ExplanationSection SummarySection(ExplanationContext ctx) => ctx.GetOrAdd("CROSS|summary", () => BuildSummary(ctx));

    /// <summary>
    /// Builds the summary as a chain: each Input or FactorInput returns a step reference, and each
    /// Calc or Derive cites earlier references by position, {0} being the first entry of its inputs
    /// array and so on. Every step is given the value read from the package summary together with
    /// its formula and the cell keys it answers.
    /// </summary>
    private static ExplanationSection BuildSummary(ExplanationContext ctx)
    {
        var package = Package(ctx);
        var s = package.Summary;
        var book = Book(ctx);
        // An empty CrossInputs stands in when the run has none, so the Item lookups below simply
        // find nothing instead of failing.
        var inputs = ctx.Run.Cross ?? new CrossInputs();
        var b = NewBuilder(ctx);

        // When the calculation ran, the headline states entity, company type, both displayed
        // ratios and the assessment; a blank entity name reads "the entity". Otherwise the status
        // text alone is shown.
        b.Summary(s.Calculated
            ? $"C-ROSS for {(string.IsNullOrWhiteSpace(s.EntityName) ? "the entity" : s.EntityName)} ({s.CompanyType}): core ratio {s.CoreRatioDisplay}, comprehensive ratio {s.ComprehensiveRatioDisplay}. {s.ComplianceAssessment}."
            : s.StatusText);

        b.Group("Company", "The company type selects the correlation matrices; total assets set the size factor and the concentration thresholds.");
        b.Text("cross.type", "Company type", s.CompanyType, s.CompanyTypeSource, Regulation.Cross.Aggregation);
        // The source text depends on whether a TotalAssets capital item was entered; the value
        // shown is the summary's amount in either case.
        b.Input("cross.assets", "Total assets (CNY)", s.TotalAssetsCny, ExplanationFormat.Amount,
            inputs.Item("TotalAssets") is not null ? "CROSS Capital Items, TotalAssets, in CNY" : "Total assets of the shared valuation, in CNY",
            Regulation.Cross.SizeFactor, "CNY", cells: new[] { "TotalAssetsCny" });

        b.Group("Non-life insurance risk (Rules 4 and 6)", "Premium and reserve risk by line, aggregated across the lines, combined with catastrophe risk.");
        // One step is registered under both the summary key and the matching component key, so a
        // request for either cell finds the same step.
        var nlPr = b.Input("cross.nl.pr", "Premium and reserve risk", s.NonLifePremiumReserveRisk, ExplanationFormat.Amount,
            $"{package.Lines.Count} line(s): √(P² + R² + 2 × 0.5 × P × R) per line, aggregated with the line correlation matrix (table)",
            Regulation.Cross.NonLife, cells: new[] { "NonLifePremiumReserveRisk", "Component:NonLifePremiumReserve" });
        // The table is added only when there are lines; with none the input still shows the count
        // as 0 in its source text.
        if (package.Lines.Count > 0)
        {
            b.Table(new ExplanationTable
            {
                Title = "Lines of business",
                Columns = new[]
                {
                    new ExplanationTableColumn("Line", ExplanationFormat.Text, ""), new ExplanationTableColumn("Business", ExplanationFormat.Text, ""),
                    new ExplanationTableColumn("Premium risk", ExplanationFormat.Amount, b.Currency),
                    new ExplanationTableColumn("Reserve risk", ExplanationFormat.Amount, b.Currency),
                    new ExplanationTableColumn("Premium and reserve", ExplanationFormat.Amount, b.Currency)
                },
                Rows = CanadaExplainerSupport.Rows(package.Lines, x => new object[]
                    { x.Line, x.Business, x.PremiumRisk, x.ReserveRisk, x.PremiumReserveRisk }),
                Note = "Each line's premium and reserve risk at correlation 0.5; lines in the same correlation group are added before the matrix."
            });
        }
        // The displayed catastrophe item is floored at zero and a missing item shows 0, so an
        // entered value of −5 is printed as 0.
        var nlCat = b.Input("cross.nl.cat", "Catastrophe risk", s.NonLifeCatastropheRisk, ExplanationFormat.Amount,
            $"CROSS Capital Items, CatastropheRisk ({Math.Max(0D, inputs.Item("CatastropheRisk") ?? 0D):N0}) + 18.5% of the non-proportional reinsurance premiums",
            Regulation.Cross.Catastrophe, cells: new[] { "NonLifeCatastropheRisk", "Component:NonLifeCatastrophe" });
        // The correlation comes from the factor book, so overrides in the run change the figure
        // shown here.
        var nlRho = CanadaExplainerSupport.FactorInput(b, "cross.nl.rho", "Correlation with catastrophe risk",
            CrossFactors.CatastropheCorrelation(book), Regulation.Cross.Catastrophe);
        // √(PR² + Cat² + 2ρ·PR·Cat) with PR = 300, Cat = 400 and ρ = 0.25 gives √(90,000 + 160,000
        // + 60,000) = √310,000 ≈ 556.8.
        var nl = CanadaExplainerSupport.Derive(b, "cross.nl", "Non-life insurance risk", s.NonLifeInsuranceRisk,
            "SQRT({0}^2+{1}^2+2*{2}*{0}*{1})", new[] { nlPr, nlCat, nlRho }, "√(PR² + Cat² + 2ρ × PR × Cat)",
            "Non-life insurance risk", ExplanationFormat.Amount, Regulation.Cross.Catastrophe,
            new[] { "NonLifeInsuranceRisk", "Component:NonLifeInsurance" });
        // Diversification is what the square-root aggregation saves against the plain sum: with
        // the figures above, 300 + 400 − 556.8 = 143.2.
        CanadaExplainerSupport.Derive(b, "cross.nl.div", "Non-life diversification", s.NonLifeDiversification,
            "{0}+{1}-{2}", new[] { nlPr, nlCat, nl }, "PR + Cat − non-life risk", "Non-life diversification",
            ExplanationFormat.Amount, Regulation.Cross.Catastrophe, new[] { "NonLifeDiversification", "Component:NonLifeDiversification" });
        // Marks the non-life insurance risk step as this group's result.
        b.GroupResult(nl);

        b.Group("Life insurance risk (Rule 5)", "Adverse scenarios on each block's projection; loss occurrence, lapse and expense risk aggregated with their correlations.");
        // Each life sub-risk is an input summed over the blocks; the aggregation below cites them
        // in the fixed order mortality, catastrophe, longevity, morbidity, medical, other, which
        // is the order of the placeholders {0} to {5}.
        var lMort = b.Input("cross.life.mort", "Mortality risk (+15%)", s.LifeMortalityRisk, ExplanationFormat.Amount,
            "Sum of the blocks' mortality risk", Regulation.Cross.Life, cells: new[] { "LifeMortalityRisk" });
        var lMortCat = b.Input("cross.life.cat", "Mortality catastrophe risk (+0.18‰ next year)", s.LifeMortalityCatastropheRisk, ExplanationFormat.Amount,
            "Sum of the blocks", Regulation.Cross.Life, cells: new[] { "LifeMortalityCatastropheRisk" });
        var lLong = b.Input("cross.life.lon", "Longevity risk", s.LifeLongevityRisk, ExplanationFormat.Amount,
            "Sum of the blocks: mortality × 0.97^t to year 10, then 0.98, 0.99", Regulation.Cross.Life, cells: new[] { "LifeLongevityRisk" });
        var lMorb = b.Input("cross.life.morb", "Morbidity risk", s.LifeMorbidityRisk, ExplanationFormat.Amount,
            "Sum of the blocks: incidence +20% with the incidence trend at 0.25", Regulation.Cross.Life, cells: new[] { "LifeMorbidityRisk" });
        var lMed = b.Input("cross.life.med", "Medical expense risk (+20%)", s.LifeMedicalRisk, ExplanationFormat.Amount,
            "Sum of the medical expense blocks", Regulation.Cross.Life, cells: new[] { "LifeMedicalRisk" });
        var lOther = b.Input("cross.life.other", "Other loss occurrence risk", s.LifeOtherRisk, ExplanationFormat.Amount,
            "No other loss-occurrence business is modelled", Regulation.Cross.Life, cells: new[] { "LifeOtherRisk" });
        // Two entries of the loss-occurrence matrix are shown: [0,1] as the correlation used
        // between the loss-occurrence risks, and [0,2] as the one between mortality and longevity.
        var rhoLoss = CrossFactors.LifeLossCorrelation(book);
        var rLoMl = b.Input("cross.life.rho", "Correlation between loss-occurrence risks", rhoLoss[0, 1],
            ExplanationFormat.Factor, "Correlation.Life.LossOccurrence", Regulation.Cross.Life);
        var rhoMortLon = b.Input("cross.life.rhoml", "Correlation mortality–longevity", rhoLoss[0, 2],
            ExplanationFormat.Factor, "Correlation.Life.Mortality.Longevity", Regulation.Cross.Life);
        // {6} multiplies every pair of the six risks that does not involve longevity ({2}), and
        // {7} multiplies only mortality with longevity; longevity's pairs with the other four have
        // no term, so they enter at correlation zero.
        var loss = CanadaExplainerSupport.Derive(b, "cross.life.loss", "Loss occurrence risk", s.LifeLossOccurrenceRisk,
            $"SQRT({{0}}^2+{{1}}^2+{{2}}^2+{{3}}^2+{{4}}^2+{{5}}^2+2*{{6}}*({{0}}*{{1}}+{{0}}*{{3}}+{{0}}*{{4}}+{{0}}*{{5}}+{{1}}*{{3}}+{{1}}*{{4}}+{{1}}*{{5}}+{{3}}*{{4}}+{{3}}*{{5}}+{{4}}*{{5}})+2*{{7}}*{{0}}*{{2}})",
            new[] { lMort, lMortCat, lLong, lMorb, lMed, lOther, rLoMl, rhoMortLon }, "√(vᵀ ρ v) over the six loss-occurrence risks",
            "Loss occurrence risk", ExplanationFormat.Amount, Regulation.Cross.Life,
            new[] { "LifeLossOccurrenceRisk", "Component:LifeLossOccurrence" });
        // Lapse risk arrives already summed over the blocks; each block's lapse risk is the
        // largest of its up, down and mass lapse results.
        var lLapse = b.Input("cross.life.lapse", "Lapse risk", s.LifeLapseRisk, ExplanationFormat.Amount,
            "Sum of the blocks: the larger of the level (±30% type I, ±40% type II) and mass lapse",
            Regulation.Cross.Life, cells: new[] { "LifeLapseRisk", "Component:LifeLapse" });
        var lExp = b.Input("cross.life.exp", "Expense risk (+10%)", s.LifeExpenseRisk, ExplanationFormat.Amount,
            "Sum of the blocks", Regulation.Cross.Life, cells: new[] { "LifeExpenseRisk", "Component:LifeExpense" });
        // The three correlations come from the factor book and feed the life aggregation as {3},
        // {4} and {5}.
        var rLoEx = CanadaExplainerSupport.FactorInput(b, "cross.life.rho.le", "Correlation loss–expense", CrossFactors.LossExpenseCorrelation(book), Regulation.Cross.Life);
        var rExLa = CanadaExplainerSupport.FactorInput(b, "cross.life.rho.el", "Correlation expense–lapse", CrossFactors.ExpenseLapseCorrelation(book), Regulation.Cross.Life);
        var rLoLa = CanadaExplainerSupport.FactorInput(b, "cross.life.rho.ll", "Correlation loss–lapse", CrossFactors.LossLapseCorrelation(book), Regulation.Cross.Life);
        // With L = 100, E = 50, P = 80 and correlations 0.4, 0.5 and 0: 10,000 + 2,500 + 6,400 +
        // 2×0.4×5,000 + 2×0.5×4,000 = 26,900, whose root is about 164.0.
        var life = CanadaExplainerSupport.Derive(b, "cross.life", "Life insurance risk", s.LifeInsuranceRisk,
            $"SQRT({{0}}^2+{{1}}^2+{{2}}^2+2*{{3}}*{{0}}*{{1}}+2*{{4}}*{{1}}*{{2}}+2*{{5}}*{{0}}*{{2}})",
            new[] { loss, lExp, lLapse, rLoEx, rExLa, rLoLa }, "√(L² + E² + P² + 2 × 0.4 LE + 2 × 0.5 EP + 2 × 0 LP)", "Life insurance risk",
            ExplanationFormat.Amount, Regulation.Cross.Life, new[] { "LifeInsuranceRisk", "Component:LifeInsurance" });
        // With the figures above, 100 + 50 + 80 − 164.0 = 66.0 of life diversification.
        CanadaExplainerSupport.Derive(b, "cross.life.div", "Life diversification", s.LifeDiversification,
            "{0}+{1}+{2}-{3}", new[] { loss, lExp, lLapse, life }, "Sum − life insurance risk", "Life diversification",
            ExplanationFormat.Amount, Regulation.Cross.Life, new[] { "LifeDiversification", "Component:LifeDiversification" });
        b.GroupResult(life);

        b.Group("Market risk (Rule 8)", "Interest rate, equity, real estate, overseas fixed income, overseas equity and real estate, and foreign exchange risk.");
        string ir;
        // The method text decides the branch by a case-sensitive prefix test: a method starting
        // with "Duration" uses per-holding duration factors, any other text the revaluation of the
        // whole balance sheet on adverse curves.
        if (s.InterestRateMethod.StartsWith("Duration", StringComparison.Ordinal))
        {
            // The gross figure is rebuilt as risk plus hedge offset so that gross − hedge
            // reproduces the reported risk: a risk of 80 with a hedge offset of 20 shows a gross
            // of 100.
            var gross = b.Input("cross.mkt.ir.gross", "Duration charges of the domestic fixed income", s.InterestRateRisk + s.InterestRateHedgeOffset, ExplanationFormat.Amount,
                "Sum over the holdings of value × RF0(D)", Regulation.Cross.InterestRate);
            var hedge = b.Input("cross.mkt.ir.hedge", "Effective interest rate hedges", s.InterestRateHedgeOffset, ExplanationFormat.Amount,
                "CROSS Capital Items, InterestRateHedgeOffset", Regulation.Cross.InterestRate, cells: new[] { "InterestRateHedgeOffset" });
            ir = CanadaExplainerSupport.Derive(b, "cross.mkt.ir", "Interest rate risk", s.InterestRateRisk,
                "{0}-{1}", new[] { gross, hedge }, "Duration charges − hedges", "Interest rate risk", ExplanationFormat.Amount,
                Regulation.Cross.InterestRate, new[] { "InterestRateRisk", "Component:InterestRate" }, s.InterestRateMethod);
            // The scenario cells are registered here as not applicable under the same ids and keys
            // as in the other branch, so AssetInterestChange and LiabilityInterestChange always
            // resolve.
            b.NotApplicable("cross.mkt.ir.assets", "Change in the assets (adverse scenario)", "Property and casualty and reinsurance: duration factors, no scenarios.", ExplanationFormat.Amount, Regulation.Cross.InterestRate, new[] { "AssetInterestChange" });
            b.NotApplicable("cross.mkt.ir.liabilities", "Change in the liabilities (adverse scenario)", "Property and casualty and reinsurance: duration factors, no scenarios.", ExplanationFormat.Amount, Regulation.Cross.InterestRate, new[] { "LiabilityInterestChange" });
        }
        else
        {
            // The direction text "Decrease" reads as the falling-rate curve; any other value,
            // blank included, reads as rising.
            var assets = b.Input("cross.mkt.ir.assets", "Change in the domestic assets", s.AssetInterestChange, ExplanationFormat.Amount,
                "Assets, derivatives and financing trades revalued on the adverse " + (s.InterestRateDirection == "Decrease" ? "falling" : "rising") + "-rate curve",
                Regulation.Cross.InterestRate, cells: new[] { "AssetInterestChange" });
            var liabilities = b.Input("cross.mkt.ir.liabilities", "Change in the liabilities", s.LiabilityInterestChange, ExplanationFormat.Amount,
                "Liabilities revalued on the adverse discount curve", Regulation.Cross.InterestRate, cells: new[] { "LiabilityInterestChange" });
            // MAX(0, liabilities − assets): a liability change of 120 against an asset change of
            // 100 gives 20, and an asset change of 130 gives 0.
            ir = CanadaExplainerSupport.Derive(b, "cross.mkt.ir", "Interest rate risk", s.InterestRateRisk,
                "MAX(0,{1}-{0})", new[] { assets, liabilities }, "PV(net cash flows) adverse − base = change in liabilities − change in assets, not below zero",
                "Interest rate risk", ExplanationFormat.Amount, Regulation.Cross.InterestRate,
                new[] { "InterestRateRisk", "Component:InterestRate" }, s.InterestRateCurves);
            // Registered under the same id and key as the duration branch's hedge input, so the
            // InterestRateHedgeOffset cell resolves in both branches.
            b.Input("cross.mkt.ir.hedge", "Effective interest rate hedges", s.InterestRateHedgeOffset, ExplanationFormat.Amount, "Life insurers: hedges are in the revaluation", Regulation.Cross.InterestRate, cells: new[] { "InterestRateHedgeOffset" });
        }
        // Equity already holds its concentration surcharge; the concentration input further down
        // is shown for information and is not added again.
        var eq = b.Input("cross.mkt.eq", "Equity price risk", s.EquityRisk, ExplanationFormat.Amount,
            "Equity charges with their concentration surcharge, and the equity derivatives",
            Regulation.Cross.Equity, cells: new[] { "EquityRisk", "Component:Equity" });
        // The source text shows the entered listed-equity cost when there is one and otherwise
        // states that k1 is 0.
        b.Input("cross.mkt.eq.k1", "Equity characteristic factor k1", s.EquityK1, ExplanationFormat.Factor,
            inputs.Item("ListedEquityCost") is { } cost ? $"(book − cost) ÷ cost of the listed shares, cost {cost:N0}" : "No ListedEquityCost: 0",
            Regulation.Cross.Equity, cells: new[] { "EquityK1" });
        var re = b.Input("cross.mkt.re", "Real estate price risk", s.RealEstateRisk, ExplanationFormat.Amount,
            "Investment property charges", Regulation.Cross.RealEstate, cells: new[] { "RealEstateRisk", "Component:RealEstate" });
        var ofi = b.Input("cross.mkt.ofi", "Overseas fixed income price risk", s.OverseasFixedIncomeRisk, ExplanationFormat.Amount,
            "Overseas fixed income charges", Regulation.Cross.Overseas, cells: new[] { "OverseasFixedIncomeRisk", "Component:OverseasFixedIncome" });
        var oeq = b.Input("cross.mkt.oeq", "Overseas equity and real estate price risk", s.OverseasEquityRealEstateRisk, ExplanationFormat.Amount,
            "Overseas equity and property charges", Regulation.Cross.Overseas, cells: new[] { "OverseasEquityRealEstateRisk", "Component:OverseasEquityRealEstate" });
        var fx = b.Input("cross.mkt.fx", "Foreign exchange risk", s.ForeignExchangeRisk, ExplanationFormat.Amount,
            "Sum over the currencies of |net position| × factor (Currency table)", Regulation.Cross.Currency,
            cells: new[] { "ForeignExchangeRisk", "Component:ForeignExchange" });
        // Not a member of subs: the surcharge sits inside the equity and spread figures, so
        // counting it here would add it twice.
        b.Input("cross.mkt.conc", "Concentration surcharge (included above)", s.ConcentrationRisk, ExplanationFormat.Amount,
            "k × the part of each counterparty above the threshold (Concentration table)", Regulation.Cross.Concentration,
            cells: new[] { "ConcentrationRisk", "Component:Concentration" });

        // The position of each sub-risk in this array is its index in the market correlation
        // matrix and in MarketRisks, which supplies the pair labels, so the order must not change.
        var subs = new[] { ir, eq, re, ofi, oeq, fx };
        // Plain sum of the six sub-risks, the starting point of the market diversification below.
        var undivMarket = b.Calc("cross.mkt.undiv", "Market risk before diversification", s.MarketRiskUndiversified,
            "{0}+{1}+{2}+{3}+{4}+{5}", subs, ExplanationFormat.Amount, "Sum of the six sub-risks", Regulation.Cross.MarketAggregation,
            cells: new[] { nameof(s.MarketRiskUndiversified) });
        var m = MimeNo.Engine.China.CrossFactors.MarketCorrelation(book);
        // Step ids encode the matrix indices, so the pair (0, 1) becomes "cross.mkt.rho.01".
        var pairName = new Func<(int L, int R), string>(p => $"cross.mkt.rho.{p.L}{p.R}");
        var pairLabel = new Func<(int L, int R), string>(p => "Correlation " + MimeNo.Engine.China.CrossFactors.MarketRisks[p.L].ToLowerInvariant() + " – " + MimeNo.Engine.China.CrossFactors.MarketRisks[p.R].ToLowerInvariant());
        // The fifteen pairs of the upper triangle of a 6×6 matrix, listed row by row; the matrix
        // is read only above the diagonal.
        var pairs = new (int L, int R)[] { (0, 1), (0, 2), (0, 3), (0, 4), (0, 5), (1, 2), (1, 3), (1, 4), (1, 5), (2, 3), (2, 4), (2, 5), (3, 4), (3, 5), (4, 5) };
        var rMarket = pairs.Select(p => b.Input(pairName(p), pairLabel(p), m[p.L, p.R], ExplanationFormat.Factor, "Correlation.Market (Rule 8 Art. 68)", Regulation.Cross.MarketAggregation)).ToList();
        // Six sub-risks followed by fifteen correlations, 21 inputs, so the i-th pair's
        // correlation is input 6 + i.
        var marketInputs = subs.Concat(rMarket).ToList();
        // Builds the cross terms from the pair list: the first pair (0, 1) becomes "{6}*{0}*{1}"
        // and the last, (4, 5), becomes "{20}*{4}*{5}", joined with plus signs.
        var marketFormula = string.Join("+", pairs.Select((p, i) => $"{{{6 + i}}}*{{{p.L}}}*{{{p.R}}}"));
        // The full formula adds the six squares to twice the cross terms, which is √(vᵀρv) for a
        // symmetric matrix with a unit diagonal.
        var marketRisk = CanadaExplainerSupport.Derive(b, "cross.mkt", "Market risk", s.MarketRisk,
            $"SQRT({{0}}^2+{{1}}^2+{{2}}^2+{{3}}^2+{{4}}^2+{{5}}^2+2*({marketFormula}))", marketInputs,
            "√(vᵀ ρ v) over the six sub-risks", "Market risk", ExplanationFormat.Amount, Regulation.Cross.MarketAggregation,
            new[] { nameof(s.MarketRisk), "Component:Market" });
        // Undiversified sum minus aggregated market risk.
        CanadaExplainerSupport.Derive(b, "cross.mkt.div", "Market diversification", s.MarketDiversification,
            "{0}-{1}", new[] { undivMarket, marketRisk }, "Sum − market risk", "Market diversification",
            ExplanationFormat.Amount, Regulation.Cross.MarketAggregation, new[] { nameof(s.MarketDiversification), "Component:MarketDiversification" });
        b.GroupResult(marketRisk);

        b.Group("Credit risk (Rule 9)", "Spread risk of domestic debt and counterparty default risk, correlated at 0.25.");
        var spread = b.Input("cross.cr.spread", "Spread risk", s.SpreadRisk, ExplanationFormat.Amount,
            "Sum of the holdings' spread charges with their concentration surcharge", Regulation.Cross.Spread,
            cells: new[] { "SpreadRisk", "Component:Spread" });
        var def = b.Input("cross.cr.default", "Counterparty default risk", s.DefaultRisk, ExplanationFormat.Amount,
            "Holdings, derivatives, financing trades, reinsurance assets of the ceded share and guarantees given",
            Regulation.Cross.Default, cells: new[] { "DefaultRisk", "Component:Default" });
        var rSpDe = CanadaExplainerSupport.FactorInput(b, "cross.cr.rho", "Correlation spread–default", CrossFactors.SpreadDefaultCorrelation(book), Regulation.Cross.CreditAggregation);
        // √(S² + D² + 2ρSD) with S = 60, D = 80 and ρ = 0.25: 3,600 + 6,400 + 2,400 = 12,400, root
        // about 111.4, leaving 60 + 80 − 111.4 = 28.6 of credit diversification.
        var credit = CanadaExplainerSupport.Derive(b, "cross.cr", "Credit risk", s.CreditRisk,
            "SQRT({0}^2+{1}^2+2*{2}*{0}*{1})", new[] { spread, def, rSpDe }, "√(S² + D² + 2ρSD)", "Credit risk",
            ExplanationFormat.Amount, Regulation.Cross.CreditAggregation, new[] { "CreditRisk", "Component:Credit" });
        CanadaExplainerSupport.Derive(b, "cross.cr.div", "Credit diversification", s.CreditDiversification,
            "{0}+{1}-{2}", new[] { spread, def, credit }, "S + D − credit risk", "Credit diversification",
            ExplanationFormat.Amount, Regulation.Cross.CreditAggregation, new[] { "CreditDiversification", "Component:CreditDiversification" });
        b.GroupResult(credit);

        b.Group("Minimum capital (Rule 2, 金规〔2023〕5号, Rule 12)", "Aggregation with the company-type matrix, loss-absorbing effect, size factor, control risk and additional capital.");
        // The top-level correlation matrix depends on the company type, so the same four risks
        // aggregate differently for each type.
        var top = CrossFactors.TopCorrelation(book, s.CompanyType);
        // The six upper-triangle pairs of the 4×4 matrix in the order life, non-life, market,
        // credit; for a property and casualty company the life pairs carry an extra note in their
        // source text.
        var rTop = new[] { (0, 1, "life–non-life"), (0, 2, "life–market"), (0, 3, "life–credit"), (1, 2, "non-life–market"), (1, 3, "non-life–credit"), (2, 3, "market–credit") }
            .Select(p => b.Input($"cross.agg.rho.{p.Item1}{p.Item2}", "Correlation " + p.Item3, top[p.Item1, p.Item2], ExplanationFormat.Factor, "Correlation.Top (" + s.CompanyType + (s.CompanyType == "Property and casualty" && p.Item1 == 0 ? "; life business is added to insurance risk" : string.Empty) + ")", Regulation.Cross.Aggregation)).ToList();
        // The order life, non-life, market, credit is fixed: the indices 0 to 3 in rTop and in the
        // formula below refer to it.
        var quantInputs0 = new[] { life, nl, marketRisk, credit };
        var undivQuant = b.Calc("cross.agg.undiv", "Sum of the risks", s.QuantifiableRiskUndiversified, "{0}+{1}+{2}+{3}",
            quantInputs0, ExplanationFormat.Amount, "Life + non-life + market + credit", Regulation.Cross.Aggregation,
            cells: new[] { nameof(s.QuantifiableRiskUndiversified) });
        // The four risks take {0} to {3} and the six correlations {4} to {9}, so {4}*{0}*{1} is
        // the life–non-life term, matching the first pair in rTop.
        var aggInputs = new List<string> { life, nl, marketRisk, credit };
        aggInputs.AddRange(rTop);
        var agg = CanadaExplainerSupport.Derive(b, "cross.agg", "Quantifiable risk before loss absorption", s.QuantifiableRiskBeforeLossAbsorption,
            "SQRT({0}^2+{1}^2+{2}^2+{3}^2+2*({4}*{0}*{1}+{5}*{0}*{2}+{6}*{0}*{3}+{7}*{1}*{2}+{8}*{1}*{3}+{9}*{2}*{3}))",
            aggInputs, "√(MCᵀ ρ MC)", "Quantifiable risk before loss absorption", ExplanationFormat.Amount, Regulation.Cross.Aggregation,
            new[] { nameof(s.QuantifiableRiskBeforeLossAbsorption) });
        CanadaExplainerSupport.Derive(b, "cross.agg.div", "Diversification between the risks", s.QuantifiableDiversification,
            "{0}-{1}", new[] { undivQuant, agg }, "Sum − aggregated", "Diversification between the risks",
            ExplanationFormat.Amount, Regulation.Cross.Aggregation, new[] { nameof(s.QuantifiableDiversification), "Component:QuantifiableDiversification" });

        // The cap is the loss-absorbing ceiling and also a limit on the effect below.
        var cap = b.Input("cross.la.cap", "Loss-absorbing cap", s.LossAbsorptionCap, ExplanationFormat.Amount,
            "CROSS Capital Items, LossAbsorptionCap", Regulation.Cross.LossAbsorption, cells: new[] { nameof(s.LossAbsorptionCap) });
        var pu = b.Input("cross.la.mcpu", "Market and credit risk of the participating and universal accounts", s.ParticipatingMarketCreditRisk, ExplanationFormat.Amount,
            "√(M² + 2 × 0.35 × M × C + C²) over the holdings with CROSS_Account Participating or Universal",
            Regulation.Cross.LossAbsorption, cells: new[] { nameof(s.ParticipatingMarketCreditRisk) });
        string beta;
        // The β formula divides by the participating and universal risk, so it is shown only when
        // a positive cap exists and that risk is above 1e-9; otherwise β is shown as a plain
        // input.
        if (s.LossAbsorptionCap > 0 && s.ParticipatingMarketCreditRisk > 1e-9)
        {
            var laK = CanadaExplainerSupport.FactorInput(b, "cross.la.k", "Loss-absorbing K", CrossFactors.LossAbsorptionK(book), Regulation.Cross.LossAbsorption);
            var betaCap = CanadaExplainerSupport.FactorInput(b, "cross.la.betacap", "β cap", CrossFactors.LossAbsorptionBetaCap(book), Regulation.Cross.LossAbsorption);
            var slope = CanadaExplainerSupport.FactorInput(b, "cross.la.slope", "β slope", CrossFactors.LossAbsorptionBetaSlope(book), Regulation.Cross.LossAbsorption);
            var intercept = CanadaExplainerSupport.FactorInput(b, "cross.la.intercept", "β intercept", CrossFactors.LossAbsorptionBetaIntercept(book), Regulation.Cross.LossAbsorption);
            // With K = 0, cap = 100, MC_PU = 1,000, slope 0.22, intercept 0.02 and cap on β of
            // 0.5: 0.22 × 100 ÷ 1,000 + 0.02 = 0.042, below 0.5, so β = 0.042.
            beta = CanadaExplainerSupport.Derive(b, "cross.la.beta", "β", s.LossAbsorptionBeta,
                "(1+{0})*MIN({1},{2}*{3}/{4}+{5})", new[] { laK, betaCap, slope, cap, pu, intercept },
                "(1 + K) × min(0.5, 0.22 × cap ÷ MC_PU + 0.02)", "β", ExplanationFormat.Factor, Regulation.Cross.LossAbsorption,
                new[] { nameof(s.LossAbsorptionBeta) });
        }
        else
        {
            beta = b.Input("cross.la.beta", "β", s.LossAbsorptionBeta, ExplanationFormat.Factor,
                "No loss-absorbing cap or no participating and universal holdings", Regulation.Cross.LossAbsorption,
                cells: new[] { nameof(s.LossAbsorptionBeta) });
        }
        // Continuing the example: min(1,000 × 0.042, 100) = 42 of loss-absorbing effect.
        var laEffect = CanadaExplainerSupport.Derive(b, "cross.la", "Loss-absorbing effect", s.LossAbsorption,
            "MIN({0}*{1},{2})", new[] { pu, beta, cap }, "min(MC_PU × β, cap)", "Loss-absorbing effect",
            ExplanationFormat.Amount, Regulation.Cross.LossAbsorption, new[] { nameof(s.LossAbsorption), "Component:LossAbsorption" });

        // Floored at zero, so an effect larger than the aggregated risk leaves 0 rather than a
        // negative amount.
        var before = CanadaExplainerSupport.Derive(b, "cross.mc.before", "Quantifiable risk before the size factor",
            s.QuantifiableRiskBeforeSizeFactor, "MAX(0,{0}-{1})", new[] { agg, laEffect }, "Aggregated − loss-absorbing effect",
            "Quantifiable risk before the size factor", ExplanationFormat.Amount, Regulation.Cross.Aggregation,
            new[] { nameof(s.QuantifiableRiskBeforeSizeFactor), "Component:QuantifiableBeforeSize" });
        // The source text is the size band chosen by the calculation.
        var size = b.Input("cross.mc.size", "Size factor", s.SizeFactor, ExplanationFormat.Factor,
            s.SizeBand, Regulation.Cross.SizeFactor, cells: new[] { nameof(s.SizeFactor) });
        // Before × (1 + size factor): 1,000 with a factor of 0.1 gives 1,100.
        var quantifiable = CanadaExplainerSupport.Derive(b, "cross.mc.q", "Quantifiable risk minimum capital",
            s.QuantifiableRisk, "{0}*(1+{1})", new[] { before, size }, "Before × (1 + size factor)", "Quantifiable risk minimum capital",
            ExplanationFormat.Amount, Regulation.Cross.SizeFactor, new[] { nameof(s.QuantifiableRisk), "Component:Quantifiable" });
        // After minus before, 100 in that example; registered only under the component key, as
        // SummaryKeys has no separate size-adjustment cell.
        b.Calc("cross.mc.sizeadj", "Size factor adjustment", s.QuantifiableRisk - s.QuantifiableRiskBeforeSizeFactor, "{0}-{1}",
            new[] { quantifiable, before }, ExplanationFormat.Amount, "After − before the size factor", Regulation.Cross.SizeFactor, cells: new[] { "Component:SizeFactor" });

        string controlFactor;
        // With a SARMRA score the control factor is derived; without one, Q is shown as the
        // summary's value and the score is not applicable.
        if (s.SarmraScore is { } score)
        {
            var sarmra = b.Input("cross.ctl.s", "SARMRA score S", score, ExplanationFormat.Number, "CROSS Capital Items, SarmraScore", Regulation.Cross.ControlRisk, cells: new[] { nameof(s.SarmraScore) });
            // The base score's source is the entered capital item when one exists, otherwise the
            // citation of the book's default for the company type.
            var baseScore = b.Input("cross.ctl.m", "Adjusted base score M", s.SarmraBaseScore, ExplanationFormat.Number,
                inputs.Item("SarmraBaseScore") is not null ? "CROSS Capital Items, SarmraBaseScore" : CrossFactors.BaseScore(book, s.CompanyType).Citation,
                Regulation.Cross.ControlRisk, cells: new[] { nameof(s.SarmraBaseScore) });
            var rQ = CanadaExplainerSupport.FactorInput(b, "cross.ctl.qmax", "Q factor", CrossFactors.ControlMaximum(book), Regulation.Cross.ControlRisk);
            // {2} × (1 − S ÷ M): with a maximum of 0.4, S = 70 and M = 80, Q = 0.4 × 0.125 = 0.05;
            // S = M gives 0.
            controlFactor = CanadaExplainerSupport.Derive(b, "cross.ctl.q", "Control risk factor Q", s.ControlRiskFactor,
                "{2}*(1-{0}/{1})", new[] { sarmra, baseScore, rQ }, "0.4 × (1 − S ÷ M)", "Control risk factor Q",
                ExplanationFormat.Factor, Regulation.Cross.ControlRisk, new[] { nameof(s.ControlRiskFactor) });
        }
        else
        {
            b.NotApplicable("cross.ctl.s", "SARMRA score S", "No SarmraScore on the CROSS tab.", ExplanationFormat.Number, Regulation.Cross.ControlRisk, new[] { nameof(s.SarmraScore) });
            // The base score is still shown, with the book's citation, so its cell resolves even
            // without a score.
            b.Input("cross.ctl.m", "Adjusted base score M", s.SarmraBaseScore, ExplanationFormat.Number, CrossFactors.BaseScore(book, s.CompanyType).Citation,
                Regulation.Cross.ControlRisk, cells: new[] { nameof(s.SarmraBaseScore) });
            controlFactor = b.Input("cross.ctl.q", "Control risk factor Q", s.ControlRiskFactor, ExplanationFormat.Factor, "No SARMRA score: Q = 0",
                Regulation.Cross.ControlRisk, cells: new[] { nameof(s.ControlRiskFactor) });
        }
        // Q times the quantifiable risk after the size factor: 0.05 × 1,100 = 55.
        var control = CanadaExplainerSupport.Derive(b, "cross.ctl", "Control risk minimum capital", s.ControlRisk,
            "{0}*{1}", new[] { controlFactor, quantifiable }, "Q × quantifiable risk", "Control risk minimum capital",
            ExplanationFormat.Amount, Regulation.Cross.ControlRisk, new[] { nameof(s.ControlRisk), "Component:ControlRisk" });
        // The additional capital arrives as one amount; the source text names the capital items it
        // sums.
        var add = b.Input("cross.add", "Additional capital", s.AdditionalCapital, ExplanationFormat.Amount,
            "CROSS Capital Items: CountercyclicalCapital + DsiiCapital + GsiiCapital + OtherAdditionalCapital",
            Regulation.Cross.AdditionalCapital, cells: new[] { nameof(s.AdditionalCapital), "Component:AdditionalCapital" });
        // Quantifiable + control + additional, 1,100 + 55 + 0 = 1,155 in the running example; the
        // step also answers DisplayMinimumCapital.
        var mc = CanadaExplainerSupport.Derive(b, "cross.mc", "Minimum capital", s.MinimumCapital,
            "{0}+{1}+{2}", new[] { quantifiable, control, add }, "Quantifiable risk + control risk + additional capital",
            "Minimum capital", ExplanationFormat.Amount, Regulation.Cross.MinimumCapital,
            new[] { nameof(s.MinimumCapital), nameof(s.DisplayMinimumCapital), "Component:MinimumCapital" });
        b.GroupResult(mc);

        // From here each capital line is read from the package by id through the CapitalLine
        // helper, which registers it as "Capital:" plus the id.
        b.Group("Actual capital (Rule 1)", "From the net assets of the shared valuation to the capital tiers and their limits.");
        // Net assets also answers the summary's NetAssets cell.
        var net = CapitalLine("NetAssets", "Net assets of the shared valuation", "Assets with the reinsurers' share of the best estimates, less the risk-free best estimate (gross), other, derivative and financing liabilities", new[] { "NetAssets" });
        // The risk-margin capital line enters core tier 1, while the separate input below answers
        // the summary's RiskMargin cell.
        var rm = CapitalLine("RiskMargin", "Risk margin (deducted)", "Rule 3 Art. 21");
        b.Input("cross.cap.rm.amount", "Risk margin", s.RiskMargin, ExplanationFormat.Amount, "Risk margin of the life insurance contract liabilities",
            Regulation.Cross.RiskMargin, cells: new[] { nameof(s.RiskMargin) });
        var nonAdmitted = CapitalLine("NonAdmittedAssets", "Non-admitted assets (deducted)", "CROSS Capital Items");
        var dta = CapitalLine("DeferredTaxAssets", "Deferred tax assets not admitted (deducted)", "CROSS Capital Items");
        var ltea = CapitalLine("LongTermEquityAdjustment", "Long-term equity adjustment", "CROSS Capital Items");
        var caat = CapitalLine("CatastropheReserve", "Agricultural catastrophe reserve", "CROSS Capital Items");
        var otCore = CapitalLine("OtherCoreTier1Adjustments", "Other core tier 1 adjustments", "CROSS Capital Items");
        // Core tier 1 adds these lines as they stand, so the net deductions cell is minus their
        // sum: lines of −10, −5 and +3 give 12.
        CanadaExplainerSupport.Derive(b, "cross.cap.deductions", "Net deductions", s.Deductions,
            "-({0}+{1}+{2}+{3}+{4})", new[] { nonAdmitted, dta, ltea, caat, otCore },
            "Non-admitted + DTA − adjustments added back", "Net deductions", ExplanationFormat.Amount, Regulation.Cross.ActualCapital, new[] { nameof(s.Deductions) });
        // This line enters core tier 1; the re-tiered input that follows only reports the total
        // moved, under its own cell.
        var fppCore = CapitalLine("FppToOtherTiers", "Future policy profits counted in other tiers", "CROSS Capital Items");
        b.Input("cross.cap.fpp", "Future policy profits re-tiered", s.FuturePolicyProfitsRetiered, ExplanationFormat.Amount,
            "FppCoreTier2 + FppSupplementaryTier1 + FppSupplementaryTier2", Regulation.Cross.FuturePolicyProfits,
            cells: new[] { nameof(s.FuturePolicyProfitsRetiered) });
        var ct1 = CapitalLine("FppCoreExcessTier1", "Core tier 1 FPP above 40% of core capital", "Rule 1 Art. 41");
        // Nine capital lines summed as they stand; the signs carried by the lines do the
        // subtracting.
        var coreTier1 = CanadaExplainerSupport.Derive(b, "cross.cap.ct1", "Core tier 1 capital", s.CoreTier1,
            "{0}+{1}+{2}+{3}+{4}+{5}+{6}+{7}+{8}",
            new[] { net, rm, nonAdmitted, dta, ltea, caat, otCore, fppCore, ct1 },
            "Net assets − risk margin − deductions ± adjustments − FPP in other tiers", "Core tier 1 capital",
            ExplanationFormat.Amount, Regulation.Cross.ActualCapital, new[] { nameof(s.CoreTier1), "Capital:CoreTier1" });
        var instruments = CapitalLine("CoreTier2Instruments", "Core tier 2 instruments", "CROSS Capital Items");
        var fppCore2 = CapitalLine("FppCoreTier2", "Future policy profits in core tier 2", "CROSS Capital Items");
        var ct2e = CapitalLine("FppCoreExcessTier2", "Core tier 2 FPP above 40% of core capital", "Rule 1 Art. 41");
        var ct2x = CapitalLine("CoreTier2Excess", "Core tier 2 above 30% of core capital", "Rule 1 Art. 41");
        // Instruments and future policy profits, plus the two limit lines, which take out what
        // exceeds the limits.
        var ct2 = CanadaExplainerSupport.Derive(b, "cross.cap.ct2", "Core tier 2 capital", s.CoreTier2,
            "{0}+{1}+{2}+{3}", new[] { instruments, fppCore2, ct2e, ct2x }, "Instruments + FPP − amounts above the limits",
            "Core tier 2 capital", ExplanationFormat.Amount, Regulation.Cross.CapitalLimits, new[] { nameof(s.CoreTier2), "Capital:CoreTier2" });
        // Core capital is the first input of the core ratio and core surplus below.
        var core = b.Calc("cross.cap.core", "Core capital", s.CoreCapital, "{0}+{1}", new[] { coreTier1, ct2 },
            ExplanationFormat.Amount, "Core tier 1 + core tier 2", Regulation.Cross.ActualCapital, cells: new[] { nameof(s.CoreCapital), "Capital:CoreCapital" });
        var st1 = CapitalLine("SupplementaryTier1Instruments", "Supplementary tier 1 instruments", "CROSS Capital Items");
        var fppSup = CapitalLine("FppSupplementaryTier1", "Future policy profits in supplementary tier 1", "CROSS Capital Items");
        var st2a = CapitalLine("SupplementaryTier2Instruments", "Supplementary tier 2 instruments", "CROSS Capital Items");
        var fppSup2 = CapitalLine("FppSupplementaryTier2", "Future policy profits in supplementary tier 2", "CROSS Capital Items");
        var excess = CapitalLine("SupplementaryExcess", "Supplementary capital above the limits", "Rule 1 Art. 41");
        // Summed the same way as the tiers above, the excess line removing what the limits do not
        // admit.
        var supplementary = CanadaExplainerSupport.Derive(b, "cross.cap.supp", "Supplementary capital", s.SupplementaryCapital,
            "{0}+{1}+{2}+{3}+{4}", new[] { st1, fppSup, st2a, fppSup2, excess },
            "Instruments + FPP − amounts above the 25% and 100% limits", "Supplementary capital", ExplanationFormat.Amount,
            Regulation.Cross.CapitalLimits, new[] { nameof(s.SupplementaryCapital), "Capital:SupplementaryCapital" });
        // The two supplementary tiers are shown as inputs after the limits, not derived, because
        // the excess is split between them.
        b.Input("cross.cap.st1", "Supplementary tier 1 capital", s.SupplementaryTier1, ExplanationFormat.Amount,
            "After the limits (excess taken from tier 2 first)", Regulation.Cross.CapitalLimits, cells: new[] { nameof(s.SupplementaryTier1) });
        b.Input("cross.cap.st2", "Supplementary tier 2 capital", s.SupplementaryTier2, ExplanationFormat.Amount,
            "After the 25% and 100% limits", Regulation.Cross.CapitalLimits, cells: new[] { nameof(s.SupplementaryTier2) });
        b.Input("cross.cap.instruments", "Capital instruments", s.CapitalInstruments, ExplanationFormat.Amount,
            "Core tier 2 + supplementary tier 1 + supplementary tier 2 instruments",
            Regulation.Cross.ActualCapital, cells: new[] { nameof(s.CapitalInstruments) });
        // Shown for information; it does not feed any formula here.
        b.Input("cross.cap.excluded", "Excluded by the limits (capital liabilities)", s.ExcludedByLimits, ExplanationFormat.Amount,
            "Core tier 2 and supplementary capital above their limits", Regulation.Cross.CapitalLimits, cells: new[] { nameof(s.ExcludedByLimits) });
        // Actual capital is cited by the comprehensive ratio and surplus, and also answers
        // DisplayActualCapital.
        var actual = b.Calc("cross.cap.actual", "Actual capital", s.ActualCapital, "{0}+{1}",
            new[] { core, supplementary }, ExplanationFormat.Amount, "Core capital + supplementary capital", Regulation.Cross.ActualCapital,
            cells: new[] { nameof(s.ActualCapital), nameof(s.DisplayActualCapital), "Capital:ActualCapital" });
        b.GroupResult(actual);

        b.Group("Solvency ratios", "Core and comprehensive solvency ratios against the 50% and 100% standards (watch list below 60% and 120%).");
        // A missing ratio is shown as not applicable with the zero-minimum-capital reason, under
        // the same id and cell keys as the computed ratio.
        if (s.CoreRatio is { } core2)
            b.Calc("cross.ratio.core", "Core solvency ratio", core2, "{0}/{1}", new[] { core, mc }, ExplanationFormat.Ratio, "Core capital ÷ minimum capital", Regulation.Cross.Ratios, cells: new[] { "CoreRatio", "CoreRatioDisplay" });
        else
            b.NotApplicable("cross.ratio.core", "Core solvency ratio", "The minimum capital is zero.", ExplanationFormat.Ratio, Regulation.Cross.Ratios, new[] { "CoreRatio", "CoreRatioDisplay" });
        // tot holds either step and is used both as the group result and as the headline of the
        // whole summary.
        string tot;
        if (s.ComprehensiveRatio is { } tot2)
            tot = b.Calc("cross.ratio.comp", "Comprehensive solvency ratio", tot2, "{0}/{1}", new[] { actual, mc }, ExplanationFormat.Ratio, "Actual capital ÷ minimum capital", Regulation.Cross.Ratios, cells: new[] { "ComprehensiveRatio", "ComprehensiveRatioDisplay" });
        else
            tot = b.NotApplicable("cross.ratio.comp", "Comprehensive solvency ratio", "The minimum capital is zero.", ExplanationFormat.Ratio, Regulation.Cross.Ratios, new[] { "ComprehensiveRatio", "ComprehensiveRatioDisplay" });
        // The two surpluses are shown whatever the ratios are, as plain differences against
        // minimum capital.
        b.Calc("cross.surplus.core", "Core solvency surplus", s.CoreSurplus, "{0}-{1}", new[] { core, mc }, ExplanationFormat.Amount, "Core capital − minimum capital", Regulation.Cross.Ratios, cells: new[] { "CoreSurplus" });
        b.Calc("cross.surplus.comp", "Comprehensive solvency surplus", s.ComprehensiveSurplus, "{0}-{1}", new[] { actual, mc }, ExplanationFormat.Amount, "Actual capital − minimum capital", Regulation.Cross.Ratios, cells: new[] { "ComprehensiveSurplus" });
        b.Input("cross.ratio.min.core", "Core ratio standard", s.MinimumCoreRatio, ExplanationFormat.Ratio, "At least 50%", Regulation.Cross.Ratios, cells: new[] { "MinimumCoreRatio" });
        b.Input("cross.ratio.min.comp", "Comprehensive ratio standard", s.MinimumComprehensiveRatio, ExplanationFormat.Ratio, "At least 100%", Regulation.Cross.Ratios, cells: new[] { "MinimumComprehensiveRatio" });
        // The rating is shown as text without cell keys.
        b.Text("cross.ratio.irr", "Integrated risk rating", s.IntegratedRiskRating, "CROSS tab, Settings, IntegratedRiskRating", Regulation.Cross.Ratios);
        b.Text("cross.ratio.assessment", "Assessment", s.ComplianceAssessment, "Ratios against the standards and the rating", Regulation.Cross.Ratios, cells: new[] { nameof(s.ComplianceAssessment) });
        b.GroupResult(tot);

        // The group text is the reconciliation status; each filed figure is an input when entered
        // and not applicable otherwise, with the same keys either way.
        b.Group("Reconciliation to the filed report", s.ReconciliationStatus);
        if (s.ExpectedCoreRatio is { } expCore)
            b.Input("cross.rec.core", "Filed core ratio", expCore, ExplanationFormat.Ratio, "CROSS Capital Items, ExpectedCoreRatio", cells: new[] { nameof(s.ExpectedCoreRatio) });
        else
            b.NotApplicable("cross.rec.core", "Filed core ratio", "No ExpectedCoreRatio on the CROSS tab.", ExplanationFormat.Ratio, null, new[] { nameof(s.ExpectedCoreRatio) });
        if (s.ExpectedComprehensiveRatio is { } expTot)
            b.Input("cross.rec.comp", "Filed comprehensive ratio", expTot, ExplanationFormat.Ratio, "CROSS Capital Items, ExpectedComprehensiveRatio", cells: new[] { nameof(s.ExpectedComprehensiveRatio) });
        else
            b.NotApplicable("cross.rec.comp", "Filed comprehensive ratio", "No ExpectedComprehensiveRatio on the CROSS tab.", ExplanationFormat.Ratio, null, new[] { nameof(s.ExpectedComprehensiveRatio) });
        if (s.ExpectedMinimumCapital is { } expMc)
            b.Input("cross.rec.mc", "Filed minimum capital", expMc, ExplanationFormat.Amount, "CROSS Capital Items, ExpectedMinimumCapital", cells: new[] { nameof(s.ExpectedMinimumCapital) });
        else
            b.NotApplicable("cross.rec.mc", "Filed minimum capital", "No ExpectedMinimumCapital on the CROSS tab.", ExplanationFormat.Amount, null, new[] { nameof(s.ExpectedMinimumCapital) });
        // Only issues whose severity is not "Information" are listed, at most the first 20, each
        // prefixed with its area and, when present, its item id.
        foreach (var issue in package.CoverageIssues.Where(x => x.Severity != "Information").Take(20))
            b.Issue(issue.Area + (string.IsNullOrWhiteSpace(issue.ItemId) ? string.Empty : " " + issue.ItemId) + ": " + issue.Message);

        b.Headline(tot);
        // A summary whose calculation did not run is marked Unavailable; otherwise no status is
        // forced.
        return b.Build(s.Calculated ? null : ExplanationStatus.Unavailable);

        // Adds one capital line as an input; it reads package and b from the enclosing method, so
        // it works only inside BuildSummary.
        string CapitalLine(string id, string label, string source, IReadOnlyList<string>? cells = null)
        {
            // Exact, case-sensitive id match, taking the first line when several share an id.
            var line = package.CapitalLines.FirstOrDefault(x => x.LineId == id);
            var refs = new List<string> { "Capital:" + id };
            if (cells is not null) refs.AddRange(cells);
            // A line absent from the package is shown as 0 with the fallback source, so its cell
            // still resolves.
            return b.Input("cross.cap." + id, label, line?.Amount ?? 0D, ExplanationFormat.Amount, line?.Source ?? source,
                Regulation.Cross.ActualCapital, cells: refs);
        }
    }

    private static ExplanationSection AssetSection(CrossAssetChargeResult row, ExplanationContext ctx)
    {
        // Only the exact company type "Life" counts as a life insurer; this changes the wording of
        // the interest rate group and its not-applicable reason, not the values.
        var life = Package(ctx).Summary.CompanyType == "Life";
        var b = NewBuilder(ctx);
        b.Summary($"C-ROSS charges of asset {row.AssetId} ({row.AssetName}): {row.Category}, rating {row.Rating}.");

        // The category and rating decide which factors appear below.
        b.Group("Classification", "Category, rating and duration decide the factors; the CROSS_ columns on the Assets tab replace the inferred values.");
        b.Text("cross.a.category", "C-ROSS category", row.Category, row.CategorySource);
        b.Text("cross.a.rating", "Rating row", row.Rating, row.RatingSource);
        b.Text("cross.a.account", "Account", row.Account, "CROSS_Account (General when blank)", Regulation.Cross.LossAbsorption);
        if (row.Duration is { } duration)
            b.Input("cross.a.duration", "Modified duration", duration, ExplanationFormat.Years, row.DurationSource, null, cells: new[] { nameof(row.Duration) });
        else
            b.NotApplicable("cross.a.duration", "Modified duration", row.DurationSource, ExplanationFormat.Years, null, new[] { nameof(row.Duration) });
        // Exposure floors the balance sheet value at zero, so a value of −50 gives 0 and every
        // charge derived from exposure is then 0.
        var value = b.Input("cross.a.value", "Balance sheet value", row.BalanceSheetValue, ExplanationFormat.Amount, "Shared valuation of the asset", cells: new[] { nameof(row.BalanceSheetValue) });
        var exposure = b.Calc("cross.a.exposure", "Exposure", row.Exposure, "MAX(0,{0})", new[] { value }, ExplanationFormat.Amount, "Balance sheet value, not below zero", cells: new[] { nameof(row.Exposure) });

        string marketCharge, interestCharge, spreadCharge, defaultCharge;
        // An empty market risk type means no price risk; the factor steps are then not applicable,
        // while the market charge remains an input so the total can still cite it.
        if (row.MarketRiskType.Length > 0)
        {
            // Equity and Real estate select their own regulation reference; any other non-empty
            // type is treated as overseas.
            var fRef = row.MarketRiskType switch { "Equity" => Regulation.Cross.Equity, "Real estate" => Regulation.Cross.RealEstate, _ => Regulation.Cross.Overseas };
            b.Group(row.MarketRiskType + " price risk (Rule 8)", "Charge = exposure × RF0 × (1 + K).");
            var f0 = b.Input("cross.a.rf0", "Base factor RF0", row.MarketBaseFactor, ExplanationFormat.Percent, "C-ROSS factor for '" + row.Category + "'", fRef, cells: new[] { nameof(row.MarketBaseFactor) });
            var k = b.Input("cross.a.k", "Characteristic factor K", row.MarketK, ExplanationFormat.Factor, KText(row), fRef, cells: new[] { nameof(row.MarketK) });
            // RF0 × (1 + K): a base of 0.31 with K = 0.2 gives 0.372, and an exposure of 100 then
            // gives a market charge of 37.2.
            var factor = CanadaExplainerSupport.Derive(b, "cross.a.mfactor", "Market factor", row.MarketFactor, "{0}*(1+{1})", new[] { f0, k }, "RF0 × (1 + K)", "Market factor", ExplanationFormat.Percent, fRef, new[] { nameof(row.MarketFactor) });
            marketCharge = CanadaExplainerSupport.Derive(b, "cross.a.market", "Market charge", row.MarketCharge, "{0}*{1}", new[] { exposure, factor }, "Exposure × factor", "Market charge", ExplanationFormat.Amount, fRef, new[] { nameof(row.MarketCharge) });
        }
        else
        {
            b.Group("Price risk (Rule 8)", "No equity, real estate or overseas price risk.");
            b.NotApplicable("cross.a.rf0", "Base factor RF0", "No equity, real estate or overseas price risk.", ExplanationFormat.Percent, null, new[] { nameof(row.MarketBaseFactor) });
            b.NotApplicable("cross.a.k", "Characteristic factor K", "No equity, real estate or overseas price risk.", ExplanationFormat.Factor, null, new[] { nameof(row.MarketK) });
            b.NotApplicable("cross.a.mfactor", "Market factor", "No equity, real estate or overseas price risk.", ExplanationFormat.Percent, null, new[] { nameof(row.MarketFactor) });
            marketCharge = b.Input("cross.a.market", "Market charge", row.MarketCharge, ExplanationFormat.Amount, "No equity, real estate or overseas price risk.", cells: new[] { nameof(row.MarketCharge) });
        }

        b.Group("Interest rate risk (Rule 8)", life ? "Life insurers: measured on the net cash flows of the whole balance sheet by the adverse discount curves; the item's changes are below." : "Property and casualty insurers and reinsurers: exposure × RF0(D) on domestic fixed income.");
        // A holding with an interest factor gets a derived charge; otherwise the charge is an
        // input carrying the reason.
        if (row.InterestFactor is { } factorI)
        {
            // The duration in the text is the interest duration when present, else the modified
            // duration, else 0; the floating-rate note is added only when an interest duration
            // exists.
            var factor = b.Input("cross.a.irfactor", "Interest rate factor RF0(D)", factorI, ExplanationFormat.Percent, $"RF0(D) at D = {(row.InterestDuration ?? row.Duration ?? 0):0.00}{(row.InterestDuration is null ? string.Empty : " (floating rate: the duration to the next reset)")}: D × (−0.001D + 0.0217) to 5, D × (−0.00106D + 0.022) to 10, 0.0114 × D beyond", Regulation.Cross.InterestRate, cells: new[] { nameof(row.InterestFactor) });
            interestCharge = CanadaExplainerSupport.Derive(b, "cross.a.interest", "Interest rate charge", row.InterestCharge, "{0}*{1}", new[] { exposure, factor }, "Exposure × RF0(D)", "Interest rate charge", ExplanationFormat.Amount, Regulation.Cross.InterestRate, new[] { nameof(row.InterestCharge) });
        }
        else
        {
            // The reason depends on the company type: a life insurer has no per-holding factor.
            var why = life ? "Life insurer: no per-holding interest rate factor." : "Not domestic fixed income with a duration.";
            b.NotApplicable("cross.a.irfactor", "Interest rate factor RF0(D)", why, ExplanationFormat.Percent, Regulation.Cross.InterestRate, new[] { nameof(row.InterestFactor) });
            interestCharge = b.Input("cross.a.interest", "Interest rate charge", row.InterestCharge, ExplanationFormat.Amount, why, Regulation.Cross.InterestRate, cells: new[] { nameof(row.InterestCharge) });
        }
        b.Group("Credit risk (Rule 9)", "Spread risk of domestic debt and counterparty default risk.");
        if (row.SpreadFactor is { } spreadF)
        {
            // The source text names the rating only for corporate or financial bonds, and adds the
            // green bond relief when the coverage note contains "Green bond".
            var factor = b.Input("cross.a.sfactor", "Spread factor", spreadF, ExplanationFormat.Percent, $"RF0(D = {(row.Duration ?? 0):0.00}, {(row.Category == "Corporate or financial bond" ? "rating " + row.Rating : row.Category)}){(row.CoverageNote.Contains("Green bond", StringComparison.Ordinal) ? " × (1 − 0.1) green bond" : string.Empty)}", Regulation.Cross.Spread, cells: new[] { nameof(row.SpreadFactor) });
            spreadCharge = CanadaExplainerSupport.Derive(b, "cross.a.spread", "Spread charge", row.SpreadCharge, "{0}*{1}", new[] { exposure, factor }, "Exposure × spread factor", "Spread charge", ExplanationFormat.Amount, Regulation.Cross.Spread, new[] { nameof(row.SpreadCharge) });
        }
        else
        {
            b.NotApplicable("cross.a.sfactor", "Spread factor", "Not domestic standardised debt with spread risk (government bonds are excluded).", ExplanationFormat.Percent, Regulation.Cross.Spread, new[] { nameof(row.SpreadFactor) });
            spreadCharge = b.Input("cross.a.spread", "Spread charge", row.SpreadCharge, ExplanationFormat.Amount, "Not domestic standardised debt with spread risk (government bonds are excluded).", Regulation.Cross.Spread, cells: new[] { nameof(row.SpreadCharge) });
        }
        // Same pattern as spread: a derived charge when a factor exists, otherwise an input with
        // the reason.
        if (row.DefaultFactor is { } defF)
        {
            var factor = b.Input("cross.a.dfactor", "Default factor", defF, ExplanationFormat.Percent, "C-ROSS default factor for '" + row.Category + "'", Regulation.Cross.Default, cells: new[] { nameof(row.DefaultFactor) });
            defaultCharge = CanadaExplainerSupport.Derive(b, "cross.a.default", "Default charge", row.DefaultCharge, "{0}*{1}", new[] { exposure, factor }, "Exposure × default factor", "Default charge", ExplanationFormat.Amount, Regulation.Cross.Default, new[] { nameof(row.DefaultCharge) });
        }
        else
        {
            b.NotApplicable("cross.a.dfactor", "Default factor", "No counterparty default risk for this category.", ExplanationFormat.Percent, Regulation.Cross.Default, new[] { nameof(row.DefaultFactor) });
            defaultCharge = b.Input("cross.a.default", "Default charge", row.DefaultCharge, ExplanationFormat.Amount, "No counterparty default risk for this category.", Regulation.Cross.Default, cells: new[] { nameof(row.DefaultCharge) });
        }

        b.Group("Concentration (Rule 8 Arts. 62–67)", "k on the part of a counterparty above the threshold (0.4), and on real estate above 25% of the assets (0.5).");
        b.Input("cross.a.cshare", "Share above the threshold", row.ConcentrationShare, ExplanationFormat.Percent, row.Counterparty.Length > 0 ? "Counterparty " + row.Counterparty + " (Concentration table)" : "No counterparty", Regulation.Cross.Concentration, cells: new[] { nameof(row.ConcentrationShare) });
        // The surcharge is shown as an input; the concentration table explains how it was reached.
        var concentration = b.Input("cross.a.conc", "Concentration surcharge", row.ConcentrationCharge, ExplanationFormat.Amount, "k × share above the threshold × the holding's market, spread and default charges", Regulation.Cross.Concentration, cells: new[] { nameof(row.ConcentrationCharge) });

        b.Group("Total", "");
        // Five references are always cited: in the branches without a factor each charge is an
        // input, so the formula keeps its shape.
        var total = b.Calc("cross.a.total", "Total charge", row.TotalCharge, "{0}+{1}+{2}+{3}+{4}",
            new[] { marketCharge, interestCharge, spreadCharge, defaultCharge, concentration },
            ExplanationFormat.Amount, "Market + interest rate + spread + default + concentration", cells: new[] { nameof(row.TotalCharge) });
        b.GroupResult(total);

        // Adds the scenario changes, or marks both not applicable when neither exists.
        Changes(b, "cross.a.", row.InterestUpChange, row.InterestDownChange, "Change in the asset's value");
        // The asset's coverage note, when not blank, becomes an issue of the section.
        if (!string.IsNullOrWhiteSpace(row.CoverageNote)) b.Issue(row.CoverageNote);
        b.Headline(total);
        return b.Build();
    }

    /// <summary>The characteristic factor from the item columns (k1 for listed shares, k2 overseas).</summary>
    private static string KText(CrossAssetChargeResult row)
    {
        // Picks the citation for K by category: listed shares first, then the two investment
        // property categories by exact name, then overseas, and "0" for anything else.
        if (CrossItemCatalog.IsListedShare(row.Category))
            return "k1 from the unrealised gain or loss of the listed shares (Rule 8 Art. 26); the 2023 and 2025 reliefs are in RF0";
        if (row.Category is "Investment property — other location")
            return "k1 = 0.2 outside municipalities, provincial capitals and separately planned cities (Rule 8 Art. 41)";
        if (row.Category is "Investment property — municipality, provincial capital or planned city")
            return "k1 = 0 (municipality, provincial capital or separately planned city)";
        return CrossItemCatalog.IsOverseas(row.Category)
            ? "Market factor k1: 0 developed, 0.25 emerging (0.2 / 0.4 overseas real estate) (Rule 8 Arts. 48, 50)"
            : "0";
    }

    /// <summary>Per-scenario interest-rate changes of an item, as cells.</summary>
    private static void Changes(ExplanationBuilder b, string p, double? up, double? down, string what)
    {
        // Both changes absent means the item was not revalued; both cells are then marked not
        // applicable with one shared reason.
        if (up is null && down is null)
        {
            const string none = "Not revalued in the adverse scenarios: a property and casualty insurer or reinsurer, not interest-rate sensitive, or no contractual cash flows.";
            b.Group("Adverse interest rate scenarios (Rule 8 Arts. 18–20)", none);
            b.NotApplicable(p + "ir.up", "Adverse rising-rate scenario", none, ExplanationFormat.Amount, Regulation.Cross.InterestRate, new[] { "InterestUpChange" });
            b.NotApplicable(p + "ir.down", "Adverse falling-rate scenario", none, ExplanationFormat.Amount, Regulation.Cross.InterestRate, new[] { "InterestDownChange" });
            return;
        }
        // When either change exists both are shown as inputs, so one of them may carry no value.
        b.Group("Adverse interest rate scenarios (Rule 8 Arts. 18–20)", what + " on each adverse discount curve; the requirement is set on the net cash flows, not by item.");
        b.Input(p + "ir.up", "Adverse rising-rate scenario", up, ExplanationFormat.Amount, "Revalued on the adverse rising-rate curve", Regulation.Cross.InterestRate, cells: new[] { "InterestUpChange" });
        b.Input(p + "ir.down", "Adverse falling-rate scenario", down, ExplanationFormat.Amount, "Revalued on the adverse falling-rate curve", Regulation.Cross.InterestRate, cells: new[] { "InterestDownChange" });
    }

    /// <summary>Marks each of the cells as not applicable for the same reason.</summary>
    private static void NotApplicable(ExplanationBuilder b, string prefix, string reason, params (string Id, string Label, ExplanationFormat Format)[] cells)
    {
        // Each tuple's Id becomes the step-id suffix and the cell key, so the marked cells resolve
        // under the row's own keys.
        foreach (var (id, label, format) in cells)
        {
            b.NotApplicable(prefix + id, label, reason, format, null, new[] { id });
        }
    }

    private static ExplanationSection LiabilitySection(CrossLiabilityChargeResult row, ExplanationContext ctx)
    {
        var book = Book(ctx);
        var b = NewBuilder(ctx);
        // The business is appended in lower case only when it is not blank.
        b.Summary($"C-ROSS insurance risk of {row.LiabilityId} ({row.Name}): {row.Line}{(row.Business.Length > 0 ? ", " + row.Business.ToLowerInvariant() : string.Empty)}.");

        b.Group("Line of business", "");
        b.Text("cross.l.line", "Line of business", row.Line, row.LineSource);
        if (row.Business.Length > 0)
            b.Text("cross.l.business", "Business", row.Business, "CROSS_Business (direct unless the company is a reinsurer)");
        b.Text("cross.l.account", "Account", row.Account, "CROSS_Account, else from the line");
        var bel = b.Input("cross.l.bel", "Best estimate", row.BestEstimate, ExplanationFormat.Amount, "Shared valuation of the liability", cells: new[] { nameof(row.BestEstimate) });
        // A missing ceded share is shown as 0, which then makes the reinsurance asset 0.
        var ceded = b.Input("cross.l.ceded", "Ceded share", row.CededShare ?? 0D, ExplanationFormat.Percent, "Proportional treaty share on the Liabilities tab", cells: new[] { nameof(row.CededShare) });

        // Insurance risk by line of business type.
        string combined;
        // The line decides the branch: non-life lines get premium and reserve risk, life lines
        // without a partial status get the projection, and all others get not-applicable insurance
        // risk.
        if (CrossItemCatalog.IsNonLifeLine(row.Line))
        {
            // Only the exact business "Direct" cites the direct non-life rule; any other business
            // cites the reinsurer rule.
            var refQ = row.Business == "Direct" ? Regulation.Cross.NonLife : Regulation.Cross.Reinsurers;
            b.Group(row.Business == "Direct" ? "Premium and reserve risk (Rule 4)" : "Premium and reserve risk (Rule 6)", "Net premiums and claims reserves × the line factors, correlated at 0.5 within the line.");
            var premium = b.Input("cross.l.premium", "Net premiums of the last 12 months", row.Premium12m, ExplanationFormat.Amount, row.PremiumSource, refQ, cells: new[] { nameof(row.Premium12m) });
            // The source text names the factor key from the book for the line and business; true
            // asks for the premium factor and false, further down, for the reserve factor.
            var pRisk = b.Input("cross.l.pfactor", "Premium risk factor", row.PremiumFactor, ExplanationFormat.Percent, MimeNo.Engine.China.CrossFactors.NonLife(book, row.Line, row.Business, true).Key + " × (1 + k) × relief", refQ, cells: new[] { nameof(row.PremiumFactor) });
            var premiumRisk = CanadaExplainerSupport.Derive(b, "cross.l.prisk", "Premium risk", row.PremiumRisk, "{0}*{1}", new[] { premium, pRisk }, "Premiums × factor", "Premium risk", ExplanationFormat.Amount, refQ, new[] { nameof(row.PremiumRisk) });
            var reserve = b.Input("cross.l.reserve", "Net outstanding claims reserve", row.ClaimsReserve, ExplanationFormat.Amount, row.ClaimsReserveSource, refQ, cells: new[] { nameof(row.ClaimsReserve) });
            var rRisk = b.Input("cross.l.rfactor", "Reserve risk factor", row.ReserveFactor, ExplanationFormat.Percent, MimeNo.Engine.China.CrossFactors.NonLife(book, row.Line, row.Business, false).Key + " × (1 + k) × relief", refQ, cells: new[] { nameof(row.ReserveFactor) });
            var reserveRisk = CanadaExplainerSupport.Derive(b, "cross.l.rrisk", "Reserve risk", row.ReserveRisk, "{0}*{1}", new[] { reserve, rRisk }, "Reserve × factor", "Reserve risk", ExplanationFormat.Amount, refQ, new[] { nameof(row.ReserveRisk) });
            var rhoPR = CanadaExplainerSupport.FactorInput(b, "cross.l.rho", "Premium–reserve correlation", CrossFactors.PremiumReserveCorrelation(book), refQ);
            // √(P² + R² + 2ρPR): P = 30, R = 40 and ρ = 0.5 give √(900 + 1,600 + 1,200) = √3,700 ≈
            // 60.8.
            combined = CanadaExplainerSupport.Derive(b, "cross.l.risk", "Premium and reserve risk", row.InsuranceRisk,
                "SQRT({0}^2+{1}^2+2*{2}*{0}*{1})", new[] { premiumRisk, reserveRisk, rhoPR }, "√(P² + R² + 2ρPR)", "Premium and reserve risk",
                ExplanationFormat.Amount, refQ, new[] { nameof(row.InsuranceRisk) });
            b.GroupResult(combined);
            // Marks every life cell not applicable so life keys on a non-life row still resolve.
            NotApplicable(b, "cross.l.na.", "Non-life business: no life insurance shocks.", LifeCells);
        }
        else if (CrossItemCatalog.IsLifeLine(row.Line) && row.Status != "Partial")
        {
            // The partial-status test above keeps blocks whose projection was not complete out of
            // this branch.
            b.Group("Projection (Rule 5)", "The block's insurance component projection, valued at a flat rate and scaled to the balance sheet.");
            b.Input("cross.l.rate", "Discount rate", row.DiscountRate, ExplanationFormat.Percent, "C-ROSS valuation curve (Rule 3 Art. 19; else the discount curve) at the block's duration (see the note)", Regulation.Cross.Life, cells: new[] { nameof(row.DiscountRate) });
            b.Input("cross.l.scale", "Model scale", row.ModelScale, ExplanationFormat.Factor, row.ModelScaleNote, Regulation.Cross.Life, cells: new[] { nameof(row.ModelScale) });
            b.Input("cross.l.pv", "Modelled present value", row.ModelPresentValue, ExplanationFormat.Amount, "PV of the net cash flows on the base scenario × scale × FX", Regulation.Cross.Life, cells: new[] { nameof(row.ModelPresentValue) });
            b.Group("Life insurance risk (Rule 5)", "Each risk: PV of the net cash flows on the adverse scenario − on the base scenario, not below zero.");
            var mort = b.Input("cross.l.mort", "Mortality risk (+15%)", row.MortalityRisk, ExplanationFormat.Amount, "PV adverse − PV base, × scale × FX, not below zero", Regulation.Cross.Life, cells: new[] { nameof(row.MortalityRisk) });
            var cat = b.Input("cross.l.cat", "Mortality catastrophe risk (+0.0018 next year)", row.MortalityCatastropheRisk, ExplanationFormat.Amount, "PV adverse − PV base, × scale × FX, not below zero", Regulation.Cross.Life, cells: new[] { nameof(row.MortalityCatastropheRisk) });
            var lon = b.Input("cross.l.lon", "Longevity risk (0.97^t, 0.98, 0.99)", row.LongevityRisk, ExplanationFormat.Amount, "PV adverse − PV base, × scale × FX, not below zero", Regulation.Cross.Life, cells: new[] { nameof(row.LongevityRisk) });
            var morb = b.Input("cross.l.morb", "Morbidity risk (+20% and trend)", row.MorbidityRisk, ExplanationFormat.Amount, "PV adverse − PV base, × scale × FX, not below zero; incidence level and trend at 0.25", Regulation.Cross.Life, cells: new[] { nameof(row.MorbidityRisk) });
            var med = b.Input("cross.l.med", "Medical expense risk (+20%)", row.MedicalRisk, ExplanationFormat.Amount, "PV adverse − PV base, × scale × FX, not below zero", Regulation.Cross.Life, cells: new[] { nameof(row.MedicalRisk) });
            var lapseUp = b.Input("cross.l.lapseup", "Lapse up (type " + row.LapseType + ")", row.LapseUpRisk, ExplanationFormat.Amount, "PV adverse − PV base, × scale × FX, not below zero; " + row.LapseTypeSource, Regulation.Cross.Life, cells: new[] { nameof(row.LapseUpRisk) });
            var lapseDown = b.Input("cross.l.lapsedown", "Lapse down (type " + row.LapseType + ")", row.LapseDownRisk, ExplanationFormat.Amount, "PV adverse − PV base, × scale × FX, not below zero", Regulation.Cross.Life, cells: new[] { nameof(row.LapseDownRisk) });
            var mass = b.Input("cross.l.mass", "Mass lapse (next 12 months +150%, at least 25%)", row.MassLapseRisk, ExplanationFormat.Amount, "PV adverse − PV base, × scale × FX, not below zero", Regulation.Cross.Life, cells: new[] { nameof(row.MassLapseRisk) });
            // The largest of the three: up 10, down 25 and mass 18 give a lapse risk of 25.
            var lapse = CanadaExplainerSupport.Derive(b, "cross.l.lapse", "Lapse risk", row.LapseRisk, "MAX({0},{1},{2})", new[] { lapseUp, lapseDown, mass }, "Larger of the level shocks and mass lapse", "Lapse risk", ExplanationFormat.Amount, Regulation.Cross.Life, new[] { nameof(row.LapseRisk) });
            var expn = b.Input("cross.l.exp", "Expense risk (+10%)", row.ExpenseRisk, ExplanationFormat.Amount, "PV adverse − PV base, × scale × FX, not below zero", Regulation.Cross.Life, cells: new[] { nameof(row.ExpenseRisk) });
            // The block's sub-risks are added without correlation; the summary applies the
            // correlations at company level.
            combined = CanadaExplainerSupport.Derive(b, "cross.l.risk", "Life insurance risk of the block (before correlation)", row.InsuranceRisk,
                "{0}+{1}+{2}+{3}+{4}+{5}+{6}", new[] { mort, cat, lon, morb, med, lapse, expn }, "Sum of the sub-risks (correlated at company level)", "Life insurance risk",
                ExplanationFormat.Amount, Regulation.Cross.Life, new[] { nameof(row.InsuranceRisk) });
            b.GroupResult(combined);
            // The premium and reserve cells are marked not applicable so those keys resolve on a
            // life row.
            NotApplicable(b, "cross.l.na.", "Life business: no premium and reserve risk.", NonLifeCells);
        }
        else
        {
            // A partial row shows its coverage note as the reason; any other row without a risk
            // line gets a fixed text.
            var why = row.Status == "Partial" ? row.CoverageNote : "No C-ROSS insurance risk line.";
            combined = b.NotApplicable("cross.l.risk", "Insurance risk", why, ExplanationFormat.Amount, Regulation.Cross.Life, new[] { nameof(row.InsuranceRisk) });
            NotApplicable(b, "cross.l.na.", why, NonLifeCells);
            NotApplicable(b, "cross.l.nb.", why, LifeCells);
        }

        b.Group("Reinsurance assets (Rule 9 Art. 22)", "Counterparty default risk on the ceded share of the best estimate.");
        // MAX(0, best estimate) × ceded share: 200 × 0.3 = 60, while a best estimate of −50 gives
        // 0.
        var reasset = CanadaExplainerSupport.Derive(b, "cross.l.reasset", "Reinsurance asset", row.ReinsuranceAsset,
            "MAX(0,{0})*{1}", new[] { bel, ceded }, "Best estimate × ceded share", "Reinsurance assets entered as Assets rows replace this",
            ExplanationFormat.Amount, Regulation.Cross.Default, new[] { nameof(row.ReinsuranceAsset) });
        // A factor gives a derived default charge; without one the charge is an input carrying the
        // reason.
        if (row.ReinsuranceDefaultFactor is { } refF)
        {
            var factor = b.Input("cross.l.refactor", "Reinsurance default factor", refF, ExplanationFormat.Percent, "Domestic reinsurer by its solvency ratio (ReinsurerSolvencyRatio)", Regulation.Cross.Default, cells: new[] { nameof(row.ReinsuranceDefaultFactor) });
            CanadaExplainerSupport.Derive(b, "cross.l.recharge", "Reinsurance default charge", row.ReinsuranceDefaultCharge, "{0}*{1}", new[] { reasset, factor }, "Asset × factor", "Reinsurance default charge", ExplanationFormat.Amount, Regulation.Cross.Default, new[] { nameof(row.ReinsuranceDefaultCharge) });
        }
        else
        {
            b.NotApplicable("cross.l.refactor", "Reinsurance default factor", "No ceded share, or the reinsurance assets are entered as Assets rows.", ExplanationFormat.Percent, Regulation.Cross.Default, new[] { nameof(row.ReinsuranceDefaultFactor) });
            b.Input("cross.l.recharge", "Reinsurance default charge", row.ReinsuranceDefaultCharge, ExplanationFormat.Amount, "No ceded share, or the reinsurance assets are entered as Assets rows.", Regulation.Cross.Default, cells: new[] { nameof(row.ReinsuranceDefaultCharge) });
        }

        Changes(b, "cross.l.", row.InterestUpChange, row.InterestDownChange, "Change in the liability's value");
        if (!string.IsNullOrWhiteSpace(row.CoverageNote)) b.Issue(row.CoverageNote);
        b.Headline(combined);
        // A row whose status is "Not applicable" marks the whole section so; other rows get no
        // forced status.
        return b.Build(row.Status == "Not applicable" ? ExplanationStatus.NotApplicable : null);
    }

    private static ExplanationSection OtherLiabilitySection(CrossLiabilityChargeResult row, ExplanationContext ctx)
    {
        var b = NewBuilder(ctx);
        // Other liabilities carry no insurance risk, so the section holds a value, three groups of
        // not-applicable cells and the scenario changes.
        b.Summary($"Other liability {row.LiabilityId} ({row.Name}): no insurance risk; in a life insurer's adverse interest rate scenarios when it has contractual cash flows.");
        b.Group("Other liability", "");
        // The best estimate field holds the balance sheet value for these rows.
        var value = b.Input("cross.o.value", "Balance sheet value", row.BestEstimate, ExplanationFormat.Amount, "Other Liabilities tab amount × FX", cells: new[] { nameof(row.BestEstimate) });
        NotApplicable(b, "cross.o.na.", "Other liability: no insurance risk.", NonLifeCells);
        NotApplicable(b, "cross.o.nb.", "Other liability: no insurance risk.", LifeCells);
        // The third group covers the ceded-share, insurance-risk and reinsurance cells, so every
        // insurance key of the liability list resolves on an other liability.
        NotApplicable(b, "cross.o.nc.", "Other liability: no insurance risk.",
            new[] { ("CededShare", "Ceded share", ExplanationFormat.Percent), ("InsuranceRisk", "Insurance risk", ExplanationFormat.Amount),
            ("ReinsuranceAsset", "Reinsurance asset", ExplanationFormat.Amount), ("ReinsuranceDefaultFactor", "Reinsurance default factor", ExplanationFormat.Percent),
            ("ReinsuranceDefaultCharge", "Reinsurance default charge", ExplanationFormat.Amount) });
        Changes(b, "cross.o.", row.InterestUpChange, row.InterestDownChange, "Change in the liability's value");
        // The balance sheet value is the headline, as there is no charge.
        b.Headline(value);
        return b.Build();
    }

    private static ExplanationSection DerivativeSection(CrossDerivativeChargeResult row, ExplanationContext ctx)
    {
        var b = NewBuilder(ctx);
        b.Summary($"C-ROSS counterparty default and equity risk of derivative {row.DerivativeId} ({row.Name}, {row.DerivativeType}).");
        b.Group("Counterparty default risk (Rule 9 Art. 31)", "Positive fair value less collateral × the factor of the counterparty's rating.");
        b.Text("cross.d.rating", "Counterparty rating", row.CounterpartyRating, row.RatingSource);
        var mv = b.Input("cross.d.mv", "Fair value", row.MarketValue, ExplanationFormat.Amount, "Shared valuation of the derivative", cells: new[] { nameof(row.MarketValue) });
        var collateral = b.Input("cross.d.collateral", "Collateral", row.Collateral, ExplanationFormat.Amount, "CROSS_Collateral, else the eligible ICS collateral after haircut", cells: new[] { nameof(row.Collateral) });
        // The inner MAX drops a negative fair value before collateral is subtracted: 50 − 20 = 30,
        // while −10 gives 0 and not −30.
        var exposure = CanadaExplainerSupport.Derive(b, "cross.d.exposure", "Exposure", row.Exposure, "MAX(0,MAX(0,{0})-{1})", new[] { mv, collateral }, "Positive fair value − collateral, not below zero", "Exposure", ExplanationFormat.Amount, Regulation.Cross.Default, new[] { nameof(row.Exposure) });
        string defaultCharge, equityCharge;
        // A default factor gives a derived charge; otherwise the charge is an input with the
        // reason "No factor".
        if (row.DefaultFactor is { } dFactor)
        {
            var factor = b.Input("cross.d.factor", "Default factor", dFactor, ExplanationFormat.Percent, $"Hedging derivative, counterparty rated {row.CounterpartyRating}", Regulation.Cross.Default, cells: new[] { nameof(row.DefaultFactor) });
            defaultCharge = CanadaExplainerSupport.Derive(b, "cross.d.default", "Default charge", row.DefaultCharge, "{0}*{1}", new[] { exposure, factor }, "Exposure × factor", "Default charge", ExplanationFormat.Amount, Regulation.Cross.Default, new[] { nameof(row.DefaultCharge) });
        }
        else
        {
            b.NotApplicable("cross.d.factor", "Default factor", "No factor.", ExplanationFormat.Percent, Regulation.Cross.Default, new[] { nameof(row.DefaultFactor) });
            defaultCharge = b.Input("cross.d.default", "Default charge", row.DefaultCharge, ExplanationFormat.Amount, "No factor", Regulation.Cross.Default, cells: new[] { nameof(row.DefaultCharge) });
        }

        b.Group("Equity price risk (Rule 8 Art. 35)", "Index futures and other equity derivatives: 0.35 on the delta position, or netted against the hedged holdings.");
        // The equity figures are inputs, not derived, because the charge depends on how the hedge
        // nets against the holdings.
        if (row.EquityFactor is { } eqF)
        {
            b.Input("cross.d.delta", "Delta-equivalent equity position", row.EquityExposure, ExplanationFormat.Amount, "Shared valuation (underlying delta exposure)", Regulation.Cross.Equity, cells: new[] { nameof(row.EquityExposure) });
            b.Input("cross.d.efactor", "Equity factor", eqF, ExplanationFormat.Percent, "Market.Equity.IndexFuture", Regulation.Cross.Equity, cells: new[] { nameof(row.EquityFactor) });
            b.Input("cross.d.effectiveness", "Hedge effectiveness", row.HedgeEffectiveness, ExplanationFormat.Percent, "CROSS_HedgeEffectiveness (100% when blank)", Regulation.Cross.Equity, cells: new[] { nameof(row.HedgeEffectiveness) });
            b.Input("cross.d.relief", "Offset against the hedged holdings", row.HedgedHoldingsRelief, ExplanationFormat.Amount, "Smaller of the hedge × effectiveness and the holdings' remaining charge", Regulation.Cross.Equity, cells: new[] { nameof(row.HedgedHoldingsRelief) });
            equityCharge = b.Input("cross.d.equity", "Equity charge", row.EquityCharge, ExplanationFormat.Amount, "Hedge: offset − 2 × relief (holdings and hedge net to |holdings − hedge|) + 0.35 × |delta| × (1 − effectiveness); otherwise 0.35 × |delta|", Regulation.Cross.Equity, cells: new[] { nameof(row.EquityCharge) });
        }
        else
        {
            // Marks the four equity inputs not applicable by their own keys; the equity charge
            // stays an input so the total can cite it.
            NotApplicable(b, "cross.d.na.", "Not an equity derivative.",
                ("EquityExposure", "Delta-equivalent equity position", ExplanationFormat.Amount), ("EquityFactor", "Equity factor", ExplanationFormat.Percent),
                ("HedgeEffectiveness", "Hedge effectiveness", ExplanationFormat.Percent), ("HedgedHoldingsRelief", "Offset against the hedged holdings", ExplanationFormat.Amount));
            equityCharge = b.Input("cross.d.equity", "Equity charge", row.EquityCharge, ExplanationFormat.Amount, "Not an equity derivative.", Regulation.Cross.Equity, cells: new[] { nameof(row.EquityCharge) });
        }
        b.Group("Total", "");
        // Default plus equity charge, the headline of the section.
        var total = b.Calc("cross.d.total", "Total charge", row.TotalCharge, "{0}+{1}", new[] { defaultCharge, equityCharge },
            ExplanationFormat.Amount, "Default + equity charge", cells: new[] { nameof(row.TotalCharge) });
        b.GroupResult(total);

        Changes(b, "cross.d.", row.InterestUpChange, row.InterestDownChange, "Change in the derivative's value");
        if (!string.IsNullOrWhiteSpace(row.Note)) b.Issue(row.Note);
        b.Headline(total);
        return b.Build();
    }

    private static ExplanationSection FinancingSection(CrossSftChargeResult row, ExplanationContext ctx)
    {
        var b = NewBuilder(ctx);
        b.Summary($"C-ROSS counterparty default risk of financing transaction {row.TransactionId} ({row.Name}, {row.TransactionType}).");
        // The group text is the row's own note.
        b.Group("Counterparty default risk (Rule 9)", row.Note);
        b.Text("cross.s.rating", "Counterparty rating", row.CounterpartyRating, row.RatingSource);
        b.Input("cross.s.asset", "Asset value", row.AssetValue, ExplanationFormat.Amount, "Shared valuation", cells: new[] { nameof(row.AssetValue) });
        b.Input("cross.s.liability", "Liability value", row.LiabilityValue, ExplanationFormat.Amount, "Shared valuation", cells: new[] { nameof(row.LiabilityValue) });
        var grossExposure = b.Input("cross.s.gross", "Gross counterparty exposure", row.GrossExposure, ExplanationFormat.Amount, "Shared valuation", cells: new[] { nameof(row.GrossExposure) });
        var collateral = b.Input("cross.s.collateral", "Collateral", row.Collateral, ExplanationFormat.Amount, "CROSS_Collateral, else the collateral held after haircut plus what the insurer owes the counterparty under the transaction (the cash to repay under a repo)", cells: new[] { nameof(row.Collateral) });
        // Gross − collateral, floored at zero: 100 − 30 = 70, and 100 − 130 = 0.
        var net = CanadaExplainerSupport.Derive(b, "cross.s.net", "Net exposure", row.NetExposure, "MAX(0,{0}-{1})", new[] { grossExposure, collateral }, "Gross − collateral, not below zero", "Net exposure", ExplanationFormat.Amount, Regulation.Cross.Default, new[] { nameof(row.NetExposure) });
        var factor = b.Input("cross.s.factor", "Default factor", row.DefaultFactor, ExplanationFormat.Percent, "0 for repos; the counterparty table for securities lending", Regulation.Cross.Default, cells: new[] { nameof(row.DefaultFactor) });
        // Net exposure × factor, so a factor of 0, as for repos, gives no charge.
        var charge = CanadaExplainerSupport.Derive(b, "cross.s.charge", "Default charge", row.DefaultCharge, "{0}*{1}", new[] { net, factor }, "Net exposure × factor", "Default charge", ExplanationFormat.Amount, Regulation.Cross.Default, new[] { nameof(row.DefaultCharge) });
        b.GroupResult(charge);
        Changes(b, "cross.s.", row.InterestUpChange, row.InterestDownChange, "Change in the trade's value");
        b.Headline(charge);
        return b.Build();
    }

    /// <summary>
    /// Cached per business and line, so every cell of one line row reuses one section.
    /// </summary>
    private static ExplanationSection LineSection(CrossLineResult row, ExplanationContext ctx) =>
        ctx.GetOrAdd("CROSS|line|" + row.Business + "|" + row.Line, () =>
        {
            var b = NewBuilder(ctx);
            b.Summary($"Premium and reserve risk of {row.Line} ({row.Business.ToLowerInvariant()}).");
            b.Group(row.Line, row.Note);
            var pe = b.Input("cross.line.pe", "Net premiums of the last 12 months", row.PremiumExposure, ExplanationFormat.Amount, "Sum of the blocks", Regulation.Cross.NonLife, cells: new[] { nameof(row.PremiumExposure) });
            var pr = b.Input("cross.line.pr", "Premium risk", row.PremiumRisk, ExplanationFormat.Amount, "Sum of the blocks' premium risk", Regulation.Cross.NonLife, cells: new[] { nameof(row.PremiumRisk) });
            // The average factor divides risk by premiums, so it is derived only when premiums
            // exceed 1e-12; otherwise it is an input reading "No premiums".
            if (row.PremiumExposure > 1e-12)
                b.Calc("cross.line.pf", "Average premium factor", row.PremiumFactor, "{0}/{1}", new[] { pr, pe }, ExplanationFormat.Percent, "Premium risk ÷ premiums", Regulation.Cross.NonLife, cells: new[] { nameof(row.PremiumFactor) });
            else
                b.Input("cross.line.pf", "Average premium factor", row.PremiumFactor, ExplanationFormat.Percent, "No premiums", Regulation.Cross.NonLife, cells: new[] { nameof(row.PremiumFactor) });
            var re = b.Input("cross.line.re", "Net outstanding claims reserve", row.ReserveExposure, ExplanationFormat.Amount, "Sum of the blocks", Regulation.Cross.NonLife, cells: new[] { nameof(row.ReserveExposure) });
            var rr = b.Input("cross.line.rr", "Reserve risk", row.ReserveRisk, ExplanationFormat.Amount, "Sum of the blocks' reserve risk", Regulation.Cross.NonLife, cells: new[] { nameof(row.ReserveRisk) });
            // Same guard for the reserve factor, avoiding a division by a zero reserve.
            if (row.ReserveExposure > 1e-12)
                b.Calc("cross.line.rf", "Average reserve factor", row.ReserveFactor, "{0}/{1}", new[] { rr, re }, ExplanationFormat.Percent, "Reserve risk ÷ reserve", Regulation.Cross.NonLife, cells: new[] { nameof(row.ReserveFactor) });
            else
                b.Input("cross.line.rf", "Average reserve factor", row.ReserveFactor, ExplanationFormat.Percent, "No claims reserve", Regulation.Cross.NonLife, cells: new[] { nameof(row.ReserveFactor) });
            var rho = b.Input("cross.line.rho", "Premium–reserve correlation", row.Correlation, ExplanationFormat.Factor, "Correlation.NonLife.PremiumReserve", Regulation.Cross.NonLife, cells: new[] { nameof(row.Correlation) });
            // The row's own correlation is used: P = 30, R = 40 and ρ = 0.5 give about 60.8.
            var value = CanadaExplainerSupport.Derive(b, "cross.line.risk", "Premium and reserve risk", row.PremiumReserveRisk,
                "SQRT({0}^2+{1}^2+2*{2}*{0}*{1})", new[] { pr, rr, rho }, "√(P² + R² + 2ρPR)", "Premium and reserve risk",
                ExplanationFormat.Amount, Regulation.Cross.NonLife, new[] { nameof(row.PremiumReserveRisk) });
            b.Headline(value);
            return b.Build();
        });

    private static ExplanationSection CurrencyPositionSection(CrossCurrencyPositionResult row, ExplanationContext ctx)
    {
        var b = NewBuilder(ctx);
        b.Summary("Foreign exchange position in " + row.Currency + " against the home currency.");
        // Assets, liabilities and derivatives are shown as inputs; the net position is also an
        // input, after the hedge profile.
        b.Group(row.Currency + " position", "Charge = |assets − liabilities after hedges| × the currency factor.");
        b.Input("cross.fx.assets", "Assets", row.Assets, ExplanationFormat.Amount, "Assets and financing assets in the currency (shared valuation)", cells: new[] { nameof(row.Assets) });
        b.Input("cross.fx.liabilities", "Liabilities", row.Liabilities, ExplanationFormat.Amount, "Liabilities and financing liabilities in the currency", cells: new[] { nameof(row.Liabilities) });
        b.Input("cross.fx.derivatives", "Derivative hedges", row.Derivatives, ExplanationFormat.Amount, "Currency exposure of the derivatives", cells: new[] { nameof(row.Derivatives) });
        var net = b.Input("cross.fx.net", "Net position", row.NetPosition, ExplanationFormat.Amount, "Residual exposure after hedges (currency hedge profile)", Regulation.Cross.Currency, cells: new[] { nameof(row.NetPosition) });
        // The absolute value makes long and short positions count alike: a net position of −40
        // gives an exposure of 40.
        var exposure = b.Calc("cross.fx.exposure", "Exposure", row.Exposure, "ABS({0})", new[] { net }, ExplanationFormat.Amount, "|net position|", Regulation.Cross.Currency, cells: new[] { nameof(row.Exposure) });
        var factor = b.Input("cross.fx.factor", "Currency factor", row.Factor, ExplanationFormat.Percent, "5% USD and pegged currencies, 8% EUR and GBP, 15% other", Regulation.Cross.Currency, cells: new[] { nameof(row.Factor) });
        // Exposure × factor: 40 × 0.05 = 2.
        var charge = CanadaExplainerSupport.Derive(b, "cross.fx.charge", "Currency charge", row.Charge, "{0}*{1}", new[] { exposure, factor }, "Exposure × factor", "Currency charge", ExplanationFormat.Amount, Regulation.Cross.Currency, new[] { nameof(row.Charge) });
        b.Headline(charge);
        return b.Build();
    }

    private static ExplanationSection ConcentrationSection(CrossConcentrationResult row, ExplanationContext ctx)
    {
        var book = Book(ctx);
        // A counterparty name beginning with "Real estate" (case-sensitive) switches the threshold
        // text, the base charges and the k factor to real estate.
        bool re = row.Counterparty.StartsWith("Real estate", StringComparison.Ordinal);
        var b = NewBuilder(ctx);
        b.Summary("Concentration surcharge of " + row.Counterparty + ".");
        b.Group(row.Counterparty, re ? "Real estate above 25% of total assets: k = 0.5." : "A counterparty above the threshold: k = 0.4 on the part above it.");
        var exposure = b.Input("cross.c.exposure", "Exposure", row.Exposure, ExplanationFormat.Amount, $"{row.Holdings} holding(s)", Regulation.Cross.Concentration, cells: new[] { nameof(row.Exposure) });
        var threshold = b.Input("cross.c.threshold", "Threshold", row.Threshold, ExplanationFormat.Amount, re ? "25% of total assets" : "Marginal shares of the total-asset bands (8%, 5%, 4%, 3%)", Regulation.Cross.Concentration, cells: new[] { nameof(row.Threshold) });
        // Not floored at zero, so an exposure below its threshold would show a negative excess.
        var excess = CanadaExplainerSupport.Derive(b, "cross.c.excess", "Excess", row.Excess, "{0}-{1}", new[] { exposure, threshold }, "Exposure − threshold", "Excess", ExplanationFormat.Amount, Regulation.Cross.Concentration, new[] { nameof(row.Excess) });
        // Excess ÷ exposure: an exposure of 500 with a threshold of 400 gives an excess of 100 and
        // a share of 0.2.
        var share = CanadaExplainerSupport.Derive(b, "cross.c.share", "Share above the threshold", row.ExcessShare, "{0}/{1}", new[] { excess, exposure }, "Excess ÷ exposure", "Share above the threshold", ExplanationFormat.Percent, Regulation.Cross.Concentration, new[] { nameof(row.ExcessShare) });
        var baseCharge = b.Input("cross.c.base", "Charges of the holdings", row.BaseCharge, ExplanationFormat.Amount, re ? "Real estate price charges" : "Market, spread and default charges", Regulation.Cross.Concentration, cells: new[] { nameof(row.BaseCharge) });
        // The k factor comes from the book, separately for real estate and for counterparties.
        var kRef = re ? CrossFactors.RealEstateConcentrationK(book) : CrossFactors.ConcentrationK(book);
        var k = CanadaExplainerSupport.FactorInput(b, "cross.c.k", "Concentration factor k", kRef, Regulation.Cross.Concentration);
        // k × share × charges: 0.4 × 0.2 × 50 = 4.
        var surcharge = CanadaExplainerSupport.Derive(b, "cross.c.surcharge", "Surcharge", row.Surcharge, "{0}*{1}*{2}", new[] { k, share, baseCharge }, "k × share × charges", "Surcharge", ExplanationFormat.Amount, Regulation.Cross.Concentration, new[] { nameof(row.Surcharge) });
        b.Headline(surcharge);
        return b.Build();
    }
}
