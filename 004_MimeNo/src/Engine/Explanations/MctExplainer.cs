/*
 * Builds step-by-step explanations of MCT capital results: for a clicked result cell it finds the
 * step that produced it, and for a line item it builds a section listing the item's charges. Both
 * public Explain methods read the MCT calculation package from the context and send each row to a
 * section builder. Summary, component and capital rows all resolve to one summary section fetched
 * through the context's GetOrAdd. Asset, liability, derivative and financing rows go to
 * ExplanationRegistry.ExplainItemSection with the regime key, a LineItemKind and the row id, the
 * same inputs the item overload takes. Each builder call returns a reference string that later
 * formulas cite by position, so every step must be added before the calculations that use it.
 */
using MimeNo.Models;
using MimeNo.Engine.Canada;

namespace MimeNo.Engine.Explanations;

/// <summary>
/// Serves both lookup styles for the "MCT" regime: by table cell through ICellExplainer and by line
/// item through IItemExplainer. Every member is static except RegimeKey and the two Explain
/// methods, so an instance holds no state of its own.
/// </summary>
public sealed class MctExplainer : IItemExplainer, ICellExplainer
{
    /// <summary>
    /// Regime key passed to every builder, registry call and factor book; it is also the key that
    /// RegimeKey reports.
    /// </summary>
    private const string Regime = "MCT";
    public string RegimeKey => Regime;

    /// <summary>
    /// The section title is looked up from the registry by regime key, so it is read afresh on each
    /// use rather than stored here.
    /// </summary>
    private static string Title => ExplanationRegistry.RegimeTitle(Regime);
    /// <summary>
    /// Falls back to an empty package when the run has no MCT results, so later code can read
    /// Summary and the item lists without null checks.
    /// </summary>
    private static MctCalculationPackage Package(ExplanationContext ctx) => ctx.Results.Mct ?? new();
    /// <summary>
    /// Builds a new factor book on every call from the run's MCT factor overrides, or from an empty
    /// list when there are no MCT inputs. Factor values read from one book match those read from
    /// another, because each is built from the same overrides.
    /// </summary>
    private static CanadaFactorBook Book(ExplanationContext ctx) => new(Regime, ctx.Run.Mct?.FactorOverrides ?? []);
    /// <summary>
    /// Every section starts from a fresh builder that carries the regime key, the title and the
    /// reporting currency used to format amounts.
    /// </summary>
    private static ExplanationBuilder NewBuilder(ExplanationContext ctx) => new(Regime, Title, ctx.ReportingCurrency);
    /// <summary>
    /// Id match used by the item overload: both sides are trimmed and compared ignoring case, so "
    /// a1 " matches "A1". Two nulls count as equal, and null against any text does not.
    /// </summary>
    private static bool Same(string? left, string? right) => string.Equals(left?.Trim(), right?.Trim(), StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Liabilities from the other-liabilities source are told apart from insurance liabilities only
    /// by this exact, case-sensitive LiabilityKind text. That text decides between
    /// LineItemKind.OtherLiability and LineItemKind.Liability.
    /// </summary>
    private static bool IsOther(MctLiabilityChargeResult x) => x.LiabilityKind == "Other liability";

    /// <summary>
    /// Cell names of the summary row that a cell lookup may ask for. Each name also appears in the
    /// cells array of a BuildSummary step, and FindByCell uses that array to locate the step.
    /// </summary>
    private static readonly string[] SummaryKeys =
    [
        "IncurredClaimsMargin", "UnexpiredCoverageMargin", "EarthquakeReserve", "NuclearReserve", "UnregisteredReinsuranceMargin", "InsuranceRisk",
        "InterestRateRisk", "AssetInterestChange", "LiabilityInterestChange", "ForeignExchangeRisk", "EquityRisk", "RealEstateRisk", "OtherMarketRisk", "MarketRisk",
        "BalanceSheetCreditRisk", "OffBalanceSheetCreditRisk", "ReinsuranceCreditRisk", "DeferredTaxCreditRisk", "CreditRisk",
        "CapitalRequiredBeforeOperationalRisk", "OperationalRisk", "DiversificationCredit", "TotalCapitalRequiredAtTarget", "TargetDivisor", "MinimumCapitalRequired", "DisplayMinimumCapitalRequired",
        "NetAssets", "RiskAdjustment", "ContractualServiceMargin", "CategoryA", "Deductions", "CategoryB", "CategoryC", "CapitalAvailable", "DisplayCapitalAvailable",
        "MctRatio", "MctRatioDisplay", "SupervisoryTargetRatio", "MinimumRatio", "CapitalAboveSupervisoryTarget", "TargetAssessment",
        "ExpectedMctRatio", "ExpectedMinimumCapitalRequired"
    ];

    /// <summary>
    /// Cell names of an asset row; AssetSection tags a step with each of these names in every one
    /// of its three branches.
    /// </summary>
    private static readonly string[] AssetKeys =
    [
        "BalanceSheetValue", "MaturityYears",
        "CreditExposure", "CreditFactor", "CreditCharge",
        "MarketExposure", "MarketFactor", "MarketCharge",
        "TotalCharge", "EffectiveDuration", "InterestUpChange", "InterestDownChange"
    ];

    /// <summary>
    /// Cell names of an insurance or other liability row. LiabilitySection tags most of these.
    /// OtherLiabilitySection tags BestEstimate and EffectiveDuration, and the interest-change steps
    /// it adds through CanadaExplainerSupport.
    /// </summary>
    private static readonly string[] LiabilityKeys =
    [
        "BestEstimate", "CededShare", "IncurredClaims", "UnexpiredCoverage", "PremiumsReceived12m",
        "IncurredClaimsFactor", "UnexpiredCoverageFactor", "IncurredClaimsMargin", "UnexpiredCoverageBase", "UnexpiredCoverageMargin",
        "InsuranceRisk", "ReinsuranceAsset", "ReinsuranceCreditCharge",
        "EffectiveDuration", "InterestUpChange", "InterestDownChange"
    ];

    /// <summary>
    /// The gate for the cell overload, keyed by exact runtime type. A subclass of one of these row
    /// types is not found by TryGetValue, so its cells return null.
    /// </summary>
    public static IReadOnlyDictionary<Type, IReadOnlyList<string>> Cells { get; } = new Dictionary<Type, IReadOnlyList<string>>
    {
        [typeof(MctSummary)] = SummaryKeys,
        [typeof(MctAssetChargeResult)] = AssetKeys,
        [typeof(MctLiabilityChargeResult)] = LiabilityKeys,
        [typeof(CanadaDerivativeChargeResult)] = ["MarketValue", "ReplacementCost", "Notional", "AddOnFactor", "PotentialFutureExposure", "NettingFactor", "CreditEquivalentAmount", "Collateral", "NetExposure", "CreditFactor", "CreditCharge", "EquityExposure", "EquityFactor", "HedgedHoldingsRelief", "EquityCharge", "TotalCharge", "InterestUpChange", "InterestDownChange"],
        [typeof(CanadaSftChargeResult)] = ["GrossExposure", "Collateral", "NetExposure", "CreditFactor", "CreditCharge", "InterestUpChange", "InterestDownChange"],
        [typeof(CanadaCurrencyPositionResult)] = LicatExplainer.CurrencyKeys,
        [typeof(CanadaComponentResult)] = ["Amount"],
        [typeof(CanadaCapitalLineResult)] = ["Amount"],
        [typeof(CanadaOperationalRiskLineResult)] = ["Volume", "Factor", "Charge"]
    };

    /// <summary>
    /// Resolves one clicked cell to a (step, section) pair and returns null at each point where it
    /// cannot. The row type picks the section, the key (sometimes rewritten) picks the step within
    /// it, and no match in either gives null.
    /// </summary>
    public CellExplanation? Explain(object row, string key, ExplanationContext context)
    {
        // A null row, a blank key or a null context give null here instead of an exception, unlike
        // the item overload, which throws on a null context.
        if (row is null || string.IsNullOrWhiteSpace(key) || context is null) return null;
        // The key must be listed for the row's exact type, compared ignoring case. Only keys that
        // pass this check go on to FindByCell.
        if (!Cells.TryGetValue(row.GetType(), out var known) || !known.Contains(key, StringComparer.OrdinalIgnoreCase)) return null;
        // When the run has MCT switched off, no cell explanation is produced, even for rows that
        // would otherwise match.
        if (!context.MctOn) return null;
        var p = Package(context);
        // Holds the key that FindByCell will search for. The component and capital-line branches
        // below overwrite it, because those rows' "Amount" cells are stored in the summary under a
        // prefixed name.
        var cell = key;
        // The Canada* result types appear here as well as in other regimes' tables. Each of their
        // branches is taken only when the row is found in this package's own list; a row from
        // elsewhere falls to the default branch and gives null.
        ExplanationSection? section = row switch
        {
            MctSummary => SummarySection(context),
            MctAssetChargeResult x => ExplanationRegistry.ExplainItemSection(Regime, LineItemKind.Asset, x.AssetId, context),
            MctLiabilityChargeResult x => ExplanationRegistry.ExplainItemSection(Regime, IsOther(x) ? LineItemKind.OtherLiability : LineItemKind.Liability, x.LiabilityId, context),
            CanadaDerivativeChargeResult x when p.Derivatives.Contains(x) => ExplanationRegistry.ExplainItemSection(Regime, LineItemKind.Derivative, x.DerivativeId, context),
            CanadaSftChargeResult x when p.SecuritiesFinancingTransactions.Contains(x) => ExplanationRegistry.ExplainItemSection(Regime, LineItemKind.Sft, x.TransactionId, context),
            CanadaCurrencyPositionResult x when p.CurrencyPositions.Contains(x) => CanadaExplainerSupport.CurrencySection(Regime, Title, x, context.ReportingCurrency, Regulation.Mct.ForeignExchange, MctFactors.ForeignExchange(Book(context)).Value),
            CanadaComponentResult x when p.Components.Contains(x) => (cell = "Component:" + x.ComponentId, SummarySection(context)).Item2,
            CanadaCapitalLineResult x when p.CapitalLines.Contains(x) => SummarySection(context).FindByCell(cell = "Capital:" + x.LineId) is not null ? SummarySection(context) : (CanadaExplainerSupport.CapitalLineSection(Regime, Title, x, context.ReportingCurrency, Regulation.Mct.CapitalAvailable), cell = "Amount").Item1,
            CanadaOperationalRiskLineResult x when p.OperationalRiskLines.Contains(x) => CanadaExplainerSupport.OperationalLineSection(Regime, Title, x, context.ReportingCurrency, Regulation.Mct.OperationalRisk),
            _ => null
        };
        // When no branch produced a section, step stays null, and the method returns null rather
        // than an explanation without a step.
        var step = section?.FindByCell(cell);
        return step is null ? null : new CellExplanation(step, section);
    }

    /// <summary>
    /// Finds the item of the requested kind in the MCT package and builds its section. When the id
    /// is not found it returns a NotApplicable section saying why, and for a kind with no case it
    /// returns null.
    /// </summary>
    public ExplanationSection? Explain(LineItemKind kind, string id, ExplanationContext context)
    {
        // Unlike the cell overload, a null context is an error here; a null id is accepted and
        // treated as an empty string.
        ArgumentNullException.ThrowIfNull(context);
        if (!context.MctOn) return null;
        // Trimming here, together with the trimming inside Same, lets ids with stray spaces still
        // match.
        var itemId = (id ?? string.Empty).Trim();
        var p = Package(context);
        // Each case takes the first match, so with duplicate ids the later rows are never
        // explained. The two liability cases search the same list and split it with IsOther, so an
        // id belonging to an "Other liability" row is not found under LineItemKind.Liability.
        return kind switch
        {
            LineItemKind.Asset =>
                p.Assets.FirstOrDefault(x => Same(x.AssetId, itemId)) is { } asset ? AssetSection(asset, context) : Missing("asset", itemId, context),
            LineItemKind.Liability =>
                p.Liabilities.FirstOrDefault(x => !IsOther(x) && Same(x.LiabilityId, itemId)) is { } liability ? LiabilitySection(liability, context) : Missing("liability", itemId, context),
            LineItemKind.OtherLiability =>
                p.Liabilities.FirstOrDefault(x => IsOther(x) && Same(x.LiabilityId, itemId)) is { } other ? OtherLiabilitySection(other, context) : Missing("other liability", itemId, context),
            LineItemKind.Derivative =>
                p.Derivatives.FirstOrDefault(x => Same(x.DerivativeId, itemId)) is { } dx ? DerivativeSection(dx, context) : Missing("derivative", itemId, context),
            LineItemKind.Sft =>
                p.SecuritiesFinancingTransactions.FirstOrDefault(x => Same(x.TransactionId, itemId)) is { } sx ? FinancingSection(sx, context) : Missing("financing transaction", itemId, context),
            _ => null
        };
    }

    /// <summary>
    /// Section for an item the package has no row for. The same note text is used as the summary
    /// and as the single not-applicable step, and the section status is NotApplicable.
    /// </summary>
    private static ExplanationSection Missing(string what, string id, ExplanationContext ctx)
    {
        var builder = NewBuilder(ctx);
        // Chooses the reason from the summary: when the MCT was calculated, it lists why an item
        // may have no row; when it was not, it gives the calculator's status text.
        var note = Package(ctx).Summary.Calculated
            ? "The MCT has no row for this item (zero amount, a look-through holding charged inside its fund, or outside the MCT scope)."
            : "The MCT was not calculated: " + Package(ctx).Summary.StatusText;
        builder.Summary(note);
        builder.Group($"MCT {what} {id}", "");
        builder.NotApplicable("mct.missing", "MCT result", note);
        return builder.Build(ExplanationStatus.NotApplicable);
    }

    /// <summary>
    /// The summary section is requested from the context under the fixed key "MCT|summary", with
    /// BuildSummary as the factory. Every summary, component and capital-line cell lookup goes
    /// through here, and so they share the section's step references and cell tags.
    /// </summary>
    private static ExplanationSection SummarySection(ExplanationContext ctx) => ctx.GetOrAdd("MCT|summary", () => BuildSummary(ctx));

    /// <summary>
    /// Rebuilds the summary as a chain of groups (insurance, market and credit risk, capital
    /// required, capital available, ratio, reconciliation), in the order the calculation runs. Each
    /// group's totals are cited by later groups, so the groups cannot be reordered. The reported
    /// value of each step comes from the summary t; the formulas only show how it is made up from
    /// earlier steps.
    /// </summary>
    private static ExplanationSection BuildSummary(ExplanationContext ctx)
    {
        var p = Package(ctx);
        var t = p.Summary;
        var book = Book(ctx);
        // Falls back to empty MCT inputs, so the Num and Item lookups below read missing values
        // instead of failing.
        var inputs = ctx.Run.Mct ?? new MctInputs();
        var builder = NewBuilder(ctx);
        // When the entity name is blank the text says "the entity". When the MCT was not
        // calculated, the summary text is the calculator's status text alone.
        builder.Summary(t.Calculated
            ? $"MCT for {(string.IsNullOrWhiteSpace(t.EntityName) ? "the entity" : t.EntityName)}: MCT ratio {t.MctRatioDisplay}. {t.TargetAssessment}."
            : t.StatusText);

        // --- insurance risk composition (chapter 4) ---------------------------
        builder.Group("Insurance risk (chapter 4)",
            "Margins for incurred claims and unexpired coverage by class, catastrophe reserves and the unregistered reinsurance margin.");
        // Each step's cells array names the summary fields it answers. Both the field name and the
        // "Component:" form are listed, so a click on the summary field and a click on the
        // component row find the same step.
        var licIns = builder.Input("mct.ins.lic", "Margin for incurred claims", t.IncurredClaimsMargin, ExplanationFormat.Amount, "Sum of the liabilities' incurred-claims margins", Regulation.Mct.IncurredClaims, null, "", null, new[] { nameof(t.IncurredClaimsMargin), "Component:IncurredClaimsMargin" });
        var ucIns = builder.Input("mct.ins.uc", "Margin for unexpired coverage", t.UnexpiredCoverageMargin, ExplanationFormat.Amount, "Sum of the liabilities' unexpired-coverage margins", Regulation.Mct.UnexpiredCoverage, null, "", null, new[] { nameof(t.UnexpiredCoverageMargin), "Component:UnexpiredCoverageMargin" });
        // Both PMLs pass through Num, which floors them at zero. So the detailed earthquake branch
        // runs only when at least one PML is positive; otherwise the reserve is shown as a plain
        // input.
        var earthquakePml = Num("EarthquakePml500East", inputs) + Num("EarthquakePml500West", inputs);
        string eqReserve;
        if (earthquakePml > 0)
        {
            var pmlE = builder.Input("mct.eq.east", "1-in-500 PML, eastern Canada", Num("EarthquakePml500East", inputs), ExplanationFormat.Amount, "MCT Capital Items, EarthquakePml500East", Regulation.Mct.Earthquake);
            var pmlW = builder.Input("mct.eq.west", "1-in-500 PML, western Canada", Num("EarthquakePml500West", inputs), ExplanationFormat.Amount, "MCT Capital Items, EarthquakePml500West", Regulation.Mct.Earthquake);
            var exponent = CanadaExplainerSupport.FactorInput(builder, "mct.eq.exponent", "PML exponent", MctFactors.EarthquakeExponent(book), Regulation.Mct.Earthquake, null, ExplanationFormat.Number);
            // Combines the regional PMLs as a power mean with the book's exponent. For example,
            // with an exponent of 1.5 and 100 in each region, 100^1.5 is 1000, the sum is 2000,
            // and 2000^(1/1.5) is about 158.7: less than the 200 a plain sum would give.
            var pml = Math.Pow(Math.Pow(Num("EarthquakePml500East", inputs), MctFactors.EarthquakeExponent(book).Value) + Math.Pow(Num("EarthquakePml500West", inputs), MctFactors.EarthquakeExponent(book).Value), 1 / MctFactors.EarthquakeExponent(book).Value);
            var pmlU = builder.Calc("mct.eq.pml", "Country-wide PML", pml, "POWER(POWER({0},{2})+POWER({1},{2}),1/{2})", new[] { pmlE, pmlW, exponent }, ExplanationFormat.Amount, "(E^1.5 + W^1.5)^(1/1.5)", Regulation.Mct.Earthquake);
            // A negative earthquake premium reserve is shown as zero. Num already floors it, and
            // Math.Max repeats the floor.
            var epr = builder.Input("mct.eq.epr", "Earthquake premium reserve", Math.Max(0d, Num("EarthquakePremiumReserve", inputs)), ExplanationFormat.Amount, "MCT Capital Items, EarthquakePremiumReserve", Regulation.Mct.Earthquake);
            // The reserve component is read from the package's "EarthquakeDetail" component row,
            // or 0 when that row is absent. It is an input here, so the formula shown in its note
            // is not recalculated.
            var componentRef = builder.Input("mct.eq.erc", "Earthquake reserve component", p.Components.FirstOrDefault(x => x.ComponentId == "EarthquakeDetail")?.Amount ?? 0, note: "PML − (10% of equity + EPR used + earthquake reinsurance + other resources), not below zero", reference: Regulation.Mct.Earthquake, cells: new[] { "Component:EarthquakeDetail" });
            var multiplier = CanadaExplainerSupport.FactorInput(builder, "mct.eq.multiplier", "Earthquake multiplier", MctFactors.EarthquakeMultiplier(book), Regulation.Mct.Earthquake, null, ExplanationFormat.Factor);
            // The formula caps the premium reserve at the country-wide PML before adding the
            // component. For example, with an EPR of 200, a PML of 158.7, a component of 10 and a
            // multiplier of 1, the result is 1 × (158.7 + 10) = 168.7.
            eqReserve = CanadaExplainerSupport.Derive(builder, "mct.ins.eq", "Earthquake reserves", t.EarthquakeReserve, "{0}*(MIN({1},{2})+{3})", new[] { multiplier, epr, pmlU, componentRef }, "Multiplier × (EPR up to the PML + reserve component)", "Earthquake reserves", ExplanationFormat.Amount, Regulation.Mct.Earthquake, new[] { nameof(t.EarthquakeReserve), "Component:EarthquakeReserve" });
        }
        else
        {
            // With no positive PML there are no steps to derive the reserve from, so the reported
            // value is shown as given. It keeps the same step id and cells, so cell lookups behave
            // the same in both branches.
            eqReserve = builder.Input("mct.ins.eq", "Earthquake reserves", t.EarthquakeReserve, note: "No earthquake PML on the MCT tab", reference: Regulation.Mct.Earthquake, cells: new[] { nameof(t.EarthquakeReserve), "Component:EarthquakeReserve" });
        }
        var nuc = builder.Input("mct.ins.nuclear", "Nuclear reserve", t.NuclearReserve, ExplanationFormat.Amount, "MCT Capital Items, NuclearReserve", Regulation.Mct.Nuclear, null, "", null, new[] { nameof(t.NuclearReserve), "Component:NuclearReserve" });
        var unregExposure = builder.Input("mct.ins.unreg.exposure", "Unregistered reinsurance exposure", Num("UnregisteredReinsuranceExposure", inputs), ExplanationFormat.Amount, "MCT Capital Items, UnregisteredReinsuranceExposure", Regulation.Mct.UnregisteredReinsurance);
        var unregCollateral = builder.Input("mct.ins.unreg.collateral", "Collateral held for unregistered reinsurance", Num("UnregisteredReinsuranceCollateral", inputs), ExplanationFormat.Amount, "MCT Capital Items, UnregisteredReinsuranceCollateral", Regulation.Mct.UnregisteredReinsurance);
        var unregFactor = CanadaExplainerSupport.FactorInput(builder, "mct.ins.unreg.factor", "Unregistered reinsurance margin factor", MctFactors.UnregisteredReinsurance(book), Regulation.Mct.UnregisteredReinsurance);
        // The margin is the factor times the exposure, reduced by any collateral in excess of the
        // exposure, floored at zero. For example, with a factor of 0.2, an exposure of 1000 and
        // collateral of 1100: 200 − 100 = 100; with collateral of 800: 200 − 0 = 200.
        var unreg = CanadaExplainerSupport.Derive(builder, "mct.ins.unreg", "Unregistered reinsurance margin", t.UnregisteredReinsuranceMargin, "MAX(0,{2}*{0}-MAX(0,{1}-{0}))", new[] { unregExposure, unregCollateral, unregFactor }, "20% × exposure, less collateral above the exposure", "Unregistered reinsurance margin", ExplanationFormat.Amount, Regulation.Mct.UnregisteredReinsurance, new[] { nameof(t.UnregisteredReinsuranceMargin), "Component:UnregisteredReinsuranceMargin" });
        // The five references listed here are the insurance risk total; the group result marks it
        // as the figure this group arrives at.
        var insuranceRisk = builder.Sum("mct.ins", "Insurance risk", t.InsuranceRisk, new[] { licIns, ucIns, eqReserve, nuc, unreg }, reference: Regulation.Mct.IncurredClaims, cells: new[] { nameof(t.InsuranceRisk) });
        builder.GroupResult(insuranceRisk);

        // --- market risk (chapter 5) --------------------------------------------
        builder.Group("Market risk (chapter 5)", "Interest rate shock, foreign exchange, equity, real estate and other market risk.");
        // The asset and liability changes are both described in one direction, the one in
        // InterestRateDirection, which is the direction the calculation chose.
        var assetIrChange = builder.Input("mct.mkt.ir.assets", "Change in interest-sensitive assets", t.AssetInterestChange, ExplanationFormat.Amount, "Assets, derivatives and financing trades revalued with rates " + DirectionText(t.InterestRateDirection) + " by the shock", Regulation.Mct.InterestRate, null, "", null, new[] { nameof(t.AssetInterestChange) });
        var liabilityIrChange = builder.Input("mct.mkt.ir.liabilities", "Change in interest-sensitive liabilities", t.LiabilityInterestChange, ExplanationFormat.Amount, "Liabilities revalued with rates " + DirectionText(t.InterestRateDirection) + " by the shock", Regulation.Mct.InterestRate, null, "", null, new[] { nameof(t.LiabilityInterestChange) });
        // Only a net loss counts. For example, if liabilities change by 50 and assets by 30, the
        // charge is MAX(0, 50 − 30) = 20. If the assets change by more, the charge is 0. The note
        // prints the book's shock as a percentage with two decimals.
        var irRisk = CanadaExplainerSupport.Derive(builder, "mct.mkt.ir", "Interest rate risk", t.InterestRateRisk, "MAX(0,{1}-{0})", new[] { assetIrChange, liabilityIrChange }, "Change in liabilities − change in assets in the worse direction, not below zero", "Interest rate risk", ExplanationFormat.Amount, Regulation.Mct.InterestRate, new[] { nameof(t.InterestRateRisk), "Component:InterestRateRisk" }, note: $"The worse direction is rates {DirectionText(t.InterestRateDirection)} ({MctFactors.InterestRateShock(book).Value:P2} shock).");
        // Foreign exchange risk is an input whose note prints the book's FX factor as a whole
        // percentage. The per-currency positions are explained separately through
        // CanadaExplainerSupport.CurrencySection in the cell overload.
        var fxRisk = builder.Input("mct.mkt.fx", "Foreign exchange risk", t.ForeignExchangeRisk, ExplanationFormat.Amount, $"{MctFactors.ForeignExchange(book).Value:P0} × the larger of the total long and total short net open positions", Regulation.Mct.ForeignExchange, null, "", null, new[] { nameof(t.ForeignExchangeRisk), "Component:ForeignExchangeRisk" });
        var equityRisk = builder.Input("mct.mkt.equity", "Equity risk", t.EquityRisk, ExplanationFormat.Amount, "Equity charges, look-through equities and the equity derivatives' delta positions", Regulation.Mct.Equity, null, "", null, new[] { nameof(t.EquityRisk), "Component:EquityRisk" });
        var reRisk = builder.Input("mct.mkt.re", "Real estate risk", t.RealEstateRisk, ExplanationFormat.Amount, "Owner-occupied and investment property charges", Regulation.Mct.RealEstate, null, "", null, new[] { nameof(t.RealEstateRisk), "Component:RealEstateRisk" });
        var otherRisk = builder.Input("mct.mkt.other", "Other market risk", t.OtherMarketRisk, ExplanationFormat.Amount, "Assets classified as other market risk exposures", Regulation.Mct.OtherMarket, null, "", null, new[] { nameof(t.OtherMarketRisk), "Component:OtherMarketRisk" });
        var marketRisk = builder.Sum("mct.mkt", "Market risk", t.MarketRisk, new[] { irRisk, fxRisk, equityRisk, reRisk, otherRisk }, reference: Regulation.Mct.InterestRate, cells: new[] { nameof(t.MarketRisk) });
        builder.GroupResult(marketRisk);

        // --- credit risk (chapter 6) --------------------------------------------
        builder.Group("Credit risk (chapter 6)", "Balance sheet assets, off-balance-sheet exposures, reinsurance and carryback deferred tax assets.");
        var bsCredit = builder.Input("mct.credit.bs", "Balance sheet assets", t.BalanceSheetCreditRisk, ExplanationFormat.Amount, "Sum of the asset credit charges", Regulation.Mct.CreditRisk, null, "", null, new[] { nameof(t.BalanceSheetCreditRisk) });
        var obsCredit = builder.Input("mct.credit.obs", "Derivatives and financing trades", t.OffBalanceSheetCreditRisk, ExplanationFormat.Amount, "Sum of the counterparty charges", Regulation.Mct.Derivatives, null, "", null, new[] { nameof(t.OffBalanceSheetCreditRisk) });
        var reCredit = builder.Input("mct.credit.re", "Reinsurance", t.ReinsuranceCreditRisk, ExplanationFormat.Amount, "Sum of the liabilities' reinsurance credit charges", Regulation.Mct.Reinsurance, null, "", null, new[] { nameof(t.ReinsuranceCreditRisk) });
        // The carryback deferred tax amount is floored at zero twice, by Math.Max and inside Num,
        // before it is multiplied by the factor.
        var dtaAmount = builder.Input("mct.credit.dta.amount", "DTA recoverable by carryback", Math.Max(0d, Num("DeferredTaxAssetsCarryback", inputs)), ExplanationFormat.Amount, "MCT Capital Items, DeferredTaxAssetsCarryback", Regulation.Mct.DeferredTax);
        var dtaFactor = CanadaExplainerSupport.FactorInput(builder, "mct.credit.dta.factor", "Carryback DTA factor", MctFactors.DeferredTaxCarryback(book), Regulation.Mct.DeferredTax);
        var dta = CanadaExplainerSupport.Derive(builder, "mct.credit.dta", "Deferred tax assets", t.DeferredTaxCreditRisk, "{0}*{1}", new[] { dtaAmount, dtaFactor }, "DTA × factor", "DTA credit charge", ExplanationFormat.Amount, Regulation.Mct.DeferredTax, new[] { nameof(t.DeferredTaxCreditRisk) });
        var creditRisk = builder.Sum("mct.credit", "Credit risk", t.CreditRisk, new[] { bsCredit, obsCredit, reCredit, dta }, reference: Regulation.Mct.CreditRisk, cells: new[] { nameof(t.CreditRisk), "Component:CreditRisk" });
        builder.GroupResult(creditRisk);

        // --- capital required at target -----------------------------------------
        builder.Group("Capital required at target", "Insurance + market + credit risk + operational risk − diversification credit.");
        // Capital required before operational risk is the sum of the three group totals above. It
        // feeds the operational risk volume, the operational risk cap and the capital required at
        // target.
        var core = builder.Calc("mct.cr0", "Capital required before operational risk", t.CapitalRequiredBeforeOperationalRisk, "{0}+{1}+{2}", new[] { insuranceRisk, marketRisk, creditRisk }, ExplanationFormat.Amount, "Insurance + market + credit risk", Regulation.Mct.MinimumCapitalRequired, null, "", null, new[] { nameof(t.CapitalRequiredBeforeOperationalRisk) });
        var opLineRefs = new List<string>();
        // Operational risk lines are listed in their Order. Each line adds a volume step, a factor
        // step and a charge step under the prefix "mct.or." plus its LineId, so LineIds must be
        // distinct for the step ids to be distinct.
        foreach (var line in p.OperationalRiskLines.OrderBy(x => x.Order))
        {
            var lineRef = $"mct.or.{line.LineId}.";
            // The CapitalRequired line's volume is shown as calculated from core only when
            // Reproduces confirms that the "{0}" formula over core gives line.Volume. Any other
            // line, or a volume that does not match, is shown as an input citing the line's own
            // source.
            var vRef = line.LineId == "CapitalRequired" && CanadaExplainerSupport.Reproduces(builder, "{0}", new[] { core }, line.Volume)
                ? builder.Calc(lineRef + "volume", CanadaExplainerSupport.Clip(line.Line, 60), line.Volume, "{0}", new[] { core }, ExplanationFormat.Amount, "Capital required before operational risk", Regulation.Mct.OperationalRisk)
                : builder.Input(lineRef + "volume", CanadaExplainerSupport.Clip(line.Line, 60), line.Volume, ExplanationFormat.Amount, line.Source, Regulation.Mct.OperationalRisk);
            var fRef = builder.Input(lineRef + "factor", CanadaExplainerSupport.Clip(line.Line, 48) + " factor", line.Factor, ExplanationFormat.Percent, "MCT operational risk factor", Regulation.Mct.OperationalRisk);
            opLineRefs.Add(builder.Calc(lineRef + "charge", CanadaExplainerSupport.Clip(line.Line, 48) + " charge", line.Charge, "{0}*{1}", new[] { vRef, fRef }, ExplanationFormat.Amount, "Volume × factor", Regulation.Mct.OperationalRisk));
        }
        // Plus builds a sum formula for as many terms as there are lines, so the uncapped total
        // cites every charge step added in the loop.
        var opUncapped = builder.Calc("mct.or.uncapped", "Operational risk before the cap", p.OperationalRiskLines.Sum(x => x.Charge), CanadaExplainerSupport.Plus(opLineRefs.Count), opLineRefs.ToArray(), ExplanationFormat.Amount, "Sum of the lines", Regulation.Mct.OperationalRisk);
        var opCap = CanadaExplainerSupport.FactorInput(builder, "mct.or.capfactor", "Operational risk cap", MctFactors.OperationalCap(book), Regulation.Mct.OperationalRisk);
        // The charge is the lower of the summed lines and the cap share of core. For example, with
        // core 1000 and a cap of 0.3 the cap is 300, so an uncapped sum of 250 stays 250 and one
        // of 400 becomes 300.
        var op = CanadaExplainerSupport.Derive(builder, "mct.or", "Operational risk", t.OperationalRisk, "MIN({0},{1}*{2})", new[] { opUncapped, opCap, core }, "Lower of the sum of the lines and 30% of capital required before operational risk", "Operational risk", ExplanationFormat.Amount, Regulation.Mct.OperationalRisk, new[] { nameof(t.OperationalRisk), "Component:OperationalRisk" });
        // Both diversification inputs are recomputed from summary fields instead of read from
        // stored totals, and each cites the steps it adds up.
        var margins = builder.Calc("mct.dc.a", "Claims and coverage margins (A)", t.IncurredClaimsMargin + t.UnexpiredCoverageMargin, "{0}+{1}", new[] { licIns, ucIns }, ExplanationFormat.Amount, "Margins for incurred claims and unexpired coverage", Regulation.Mct.Diversification);
        var riskBc = builder.Calc("mct.dc.b", "Market and credit risk (B)", t.MarketRisk + t.CreditRisk, "{0}+{1}", new[] { marketRisk, creditRisk }, ExplanationFormat.Amount, "Market risk + credit risk", Regulation.Mct.Diversification);
        var rho = CanadaExplainerSupport.FactorInput(builder, "mct.dc.rho", "Correlation", MctFactors.DiversificationCorrelation(book), Regulation.Mct.Diversification, null, ExplanationFormat.Factor);
        // Floored at zero. For example, with A = 300, B = 400 and ρ = 0.5: √(90000 + 160000 +
        // 120000) = √370000 ≈ 608.3, so the credit is 700 − 608.3 ≈ 91.7. With ρ = 1 the root
        // equals A + B and the credit is 0.
        var div = CanadaExplainerSupport.Derive(builder, "mct.dc", "Diversification credit", t.DiversificationCredit, "MAX(0,{0}+{1}-SQRT({0}^2+{1}^2+2*{2}*{0}*{1}))", new[] { margins, riskBc, rho }, "A + B − √(A² + B² + 2ρAB)", "Diversification credit", ExplanationFormat.Amount, Regulation.Mct.Diversification, new[] { nameof(t.DiversificationCredit), "Component:DiversificationCredit" });
        var target = builder.Calc("mct.target", "Total capital required at target", t.TotalCapitalRequiredAtTarget, "{0}+{1}-{2}", new[] { core, op, div }, ExplanationFormat.Amount, "Capital required before operational risk + operational risk − diversification credit", Regulation.Mct.MinimumCapitalRequired, null, "", null, new[] { nameof(t.TotalCapitalRequiredAtTarget) });
        // The divisor shown is the summary's own value. Only the source text comes from the factor
        // book.
        var divisor = builder.Input("mct.divisor", "Target divisor", t.TargetDivisor, ExplanationFormat.Number, MctFactors.TargetDivisor(book).Source, Regulation.Mct.MinimumCapitalRequired, null, "", null, new[] { nameof(t.TargetDivisor) });
        // Minimum capital required is the capital required at target divided by the divisor. For
        // example, 1500 with a divisor of 1.5 gives 1000. Both the calculated and the display
        // field point to this step.
        var mcr = builder.Calc("mct.mcr", "Minimum capital required", t.MinimumCapitalRequired, "{0}/{1}", new[] { target, divisor }, ExplanationFormat.Amount, "Capital required at target ÷ 1.5", Regulation.Mct.MinimumCapitalRequired, null, "", null, new[] { nameof(t.MinimumCapitalRequired), nameof(t.DisplayMinimumCapitalRequired) });
        builder.GroupResult(mcr);

        // --- capital available (chapter 2) --------------------------------------
        builder.Group("Capital available (chapter 2)", "From the net assets of the shared valuation to Category A, B and C capital.");
        // The capital group starts from net assets and derives equity, and then Category A, from
        // it.
        var na = builder.Input("mct.cap.na", "Net assets of the shared valuation", t.NetAssets, ExplanationFormat.Amount, "Assets with the reinsurers' share of the best estimates, less the risk-free best estimate (gross), other, derivative and financing liabilities", null, null, "", null, new[] { nameof(t.NetAssets), "Capital:NetAssets" });
        // The source text depends on whether the inputs carry a RiskAdjustment item. When they do
        // not, the text describes the percentage-of-best-estimate route instead.
        var ra = builder.Input("mct.cap.ra", "Risk adjustment", t.RiskAdjustment, ExplanationFormat.Amount, inputs.Item("RiskAdjustment") is { } ? "MCT Capital Items, RiskAdjustment" : "RiskAdjustmentPercentOfBel × net best estimate (MCT Capital Items)", null, null, "", null, new[] { nameof(t.RiskAdjustment), "Capital:RiskAdjustment" });
        var csm = builder.Input("mct.cap.csm", "Contractual service margin", t.ContractualServiceMargin, ExplanationFormat.Amount, "MCT Capital Items, ContractualServiceMargin", null, null, "", null, new[] { nameof(t.ContractualServiceMargin), "Capital:ContractualServiceMargin" });
        // Equity is recalculated here from three summary fields rather than read from a stored
        // field, and it answers the "Capital:Equity" cell.
        var eqRef = builder.Calc("mct.cap.equity", "Shareholders' equity (IFRS 17)", t.NetAssets - t.RiskAdjustment - t.ContractualServiceMargin, "{0}-{1}-{2}", new[] { na, ra, csm }, ExplanationFormat.Amount, "Net assets − risk adjustment − CSM", Regulation.Mct.CapitalAvailable, null, "", null, new[] { "Capital:Equity" });
        var titleCsm = builder.Input("mct.cap.title", "Title insurance CSM", Num("TitleContractualServiceMargin", inputs), ExplanationFormat.Amount, "MCT Capital Items, TitleContractualServiceMargin", Regulation.Mct.CapitalAvailable, null, "", null, new[] { "Capital:TitleCsm" });
        // The three deduction inputs come from capital lines through Lookup, which flips their
        // sign. They are then added as positive amounts and subtracted from equity in Category A.
        var deductions = builder.Input("mct.cap.ded", "Deductions", Lookup(p, "Deductions"), ExplanationFormat.Amount, "Goodwill, intangibles, deducted DTA, non-qualifying investments, acquisition cash flows, pension and other", Regulation.Mct.Deductions, null, "", null, new[] { "Capital:Deductions" });
        var unregReins = builder.Input("mct.cap.unreg", "Unregistered reinsurance not covered by collateral", Lookup(p, "UnregisteredReinsurance"), ExplanationFormat.Amount, "Exposure − collateral, not below zero", Regulation.Mct.UnregisteredReinsurance, null, "", null, new[] { "Capital:UnregisteredReinsurance" });
        var unusedEpr = builder.Input("mct.cap.epr", "Earthquake premium reserve above the PML", Lookup(p, "UnusedEarthquakePremiumReserve"), ExplanationFormat.Amount, "EPR − country-wide PML, not below zero", Regulation.Mct.Earthquake, null, "", null, new[] { "Capital:UnusedEarthquakePremiumReserve" });
        var ded = CanadaExplainerSupport.Derive(builder, "mct.cap.deductions", "Total deductions", t.Deductions, "{0}+{1}+{2}", new[] { deductions, unregReins, unusedEpr }, "Sum of the deductions", "Total deductions", ExplanationFormat.Amount, Regulation.Mct.Deductions, new[] { nameof(t.Deductions) });
        // Category A is equity plus the title insurance CSM less the total deductions. For
        // example, equity 900, title CSM 20 and deductions 120 give 800.
        var catA = CanadaExplainerSupport.Derive(builder, "mct.cap.a", "Category A capital", t.CategoryA, "{0}+{1}-{2}", new[] { eqRef, titleCsm, ded }, "Equity + title CSM − deductions", "Category A capital", ExplanationFormat.Amount, Regulation.Mct.CapitalAvailable, new[] { nameof(t.CategoryA), "Capital:CategoryA" });
        // Categories B and C are reported after their limits, so they are shown as inputs. The
        // limit calculation is only described in the note.
        var catB = builder.Input("mct.cap.b", "Category B capital (after the limit)", t.CategoryB, ExplanationFormat.Amount, "CategoryBInstruments, limited with C to 40% of capital available excluding AOCI", Regulation.Mct.CapitalLimits, null, "", null, new[] { nameof(t.CategoryB), "Capital:CategoryB" });
        var catC = builder.Input("mct.cap.c", "Category C capital (after the limit)", t.CategoryC, ExplanationFormat.Amount, "CategoryCInstruments, limited to 7% of capital available excluding AOCI", Regulation.Mct.CapitalLimits, null, "", null, new[] { nameof(t.CategoryC), "Capital:CategoryC" });
        var ca = builder.Calc("mct.cap.ca", "Capital available", t.CapitalAvailable, "{0}+{1}+{2}", new[] { catA, catB, catC }, ExplanationFormat.Amount, "Category A + B + C", Regulation.Mct.CapitalAvailable, null, "", null, new[] { nameof(t.CapitalAvailable), nameof(t.DisplayCapitalAvailable), "Capital:CapitalAvailable" });
        builder.GroupResult(ca);

        // --- MCT ratio (chapter 1) ----------------------------------------------
        builder.Group("MCT ratio (chapter 1)", "Capital available ÷ minimum capital required, against the 150% supervisory target and the 100% minimum.");
        // MctRatio is null when there is no ratio; then the step is not applicable, with the note
        // that the minimum capital required is zero. Otherwise the ratio is capital available over
        // minimum capital required, for example 2000 ÷ 1000 = 2.0.
        var mctRatio = t.MctRatio is { } rat
            ? builder.Calc("mct.ratio", "MCT ratio", rat, "{0}/{1}", new[] { ca, mcr }, ExplanationFormat.Ratio, "Capital available ÷ minimum capital required", Regulation.Mct.Ratio, null, "", null, new[] { nameof(t.MctRatio), nameof(t.MctRatioDisplay) })
            : builder.NotApplicable("mct.ratio", "MCT ratio", "The minimum capital required is zero.", ExplanationFormat.Ratio, Regulation.Mct.Ratio, new[] { nameof(t.MctRatio), nameof(t.MctRatioDisplay) });
        var targetRatio = builder.Input("mct.ratio.target", "Supervisory target", t.SupervisoryTargetRatio, ExplanationFormat.Ratio, "OSFI supervisory target", Regulation.Mct.Ratio, null, "", null, new[] { nameof(t.SupervisoryTargetRatio) });
        var min = builder.Input("mct.ratio.min", "Minimum", t.MinimumRatio, ExplanationFormat.Ratio, "OSFI minimum", Regulation.Mct.Ratio, null, "", null, new[] { nameof(t.MinimumRatio) });
        // The amount above the target is added only when the summary has one, so this step may be
        // absent from the section.
        if (t.CapitalAboveSupervisoryTarget is { } above)
        {
            var aboveD = builder.Calc("mct.ratio.above", "Capital above the supervisory target", above, "{0}-{1}*{2}", new[] { ca, targetRatio, mcr }, ExplanationFormat.Amount, "Capital available − 150% × minimum capital required", Regulation.Mct.Ratio, null, "", null, new[] { nameof(t.CapitalAboveSupervisoryTarget) });
        }
        // The assessment text is shown as it was reported, next to the ratio it describes.
        builder.Text("mct.ratio.assessment", "Assessment", t.TargetAssessment, "MCT ratio against the target and the minimum", Regulation.Mct.Ratio, "", new[] { nameof(t.TargetAssessment) });
        builder.GroupResult(mctRatio);

        // --- reconciliation to the filed return ---------------------------------
        builder.Group("Reconciliation to the filed return", t.ReconciliationStatus);
        if (t.ExpectedMctRatio is { } exp)
        {
            builder.Input("mct.rec.ratio", "Filed MCT ratio", exp, ExplanationFormat.Ratio, "MCT Capital Items, ExpectedMctRatio", cells: new[] { nameof(t.ExpectedMctRatio) });
        }
        else
        {
            builder.NotApplicable("mct.rec.ratio", "Filed MCT ratio", "No ExpectedMctRatio on the MCT tab.", ExplanationFormat.Ratio, cells: new[] { nameof(t.ExpectedMctRatio) });
        }
        if (t.ExpectedMinimumCapitalRequired is { } expMcr)
        {
            builder.Input("mct.rec.mcr", "Filed minimum capital required", expMcr, ExplanationFormat.Amount, "MCT Capital Items, ExpectedMinimumCapitalRequired", cells: new[] { nameof(t.ExpectedMinimumCapitalRequired) });
        }
        else
        {
            builder.NotApplicable("mct.rec.mcr", "Filed minimum capital required", "No ExpectedMinimumCapitalRequired on the MCT tab.", ExplanationFormat.Amount, cells: new[] { nameof(t.ExpectedMinimumCapitalRequired) });
        }
        // Informational coverage issues are left out, and at most the first 20 of the rest are
        // listed, each as its area, its item id if present, and its message.
        foreach (var issue in p.CoverageIssues.Where(x => x.Severity != "Information").Take(20))
        {
            builder.Issue(issue.Area + (string.IsNullOrWhiteSpace(issue.ItemId) ? string.Empty : " " + issue.ItemId) + ": " + issue.Message);
        }

        // The ratio step is the headline even when it is the not-applicable step added for a zero
        // minimum capital required.
        builder.Headline(mctRatio);
        // A summary that was not calculated gets the Unavailable status. Otherwise null is passed,
        // and the status is left to Build.
        return builder.Build(!t.Calculated ? ExplanationStatus.Unavailable : null);
    }

    /// <summary>
    /// Only "Decrease", in any case, reads "falling"; any other direction text, including empty,
    /// reads "rising".
    /// </summary>
    private static string DirectionText(string direction) => string.Equals(direction, "Decrease", StringComparison.OrdinalIgnoreCase) ? "falling" : "rising";

    /// <summary>
    /// Missing input items count as 0, and negative values are raised to 0, so every capital item
    /// read this way is never below zero.
    /// </summary>
    private static double Num(string key, MctInputs inputs) => Math.Max(0d, inputs.Item(key).GetValueOrDefault());

    /// <summary>
    /// Takes the first capital line with the given id and negates its Amount, or gives 0 when there
    /// is none. For example, a line holding −50 becomes an input of 50, which then adds to the
    /// deductions total.
    /// </summary>
    private static double Lookup(MctCalculationPackage package, string id) => -(package.CapitalLines.FirstOrDefault(x => x.LineId == id)?.Amount ?? 0d);

    // --- per asset ---------------------------------------------------------------

    private static ExplanationSection AssetSection(MctAssetChargeResult row, ExplanationContext ctx)
    {
        // The asset section has one of three shapes, chosen in order: look-through fund,
        // market-risk asset, or credit-risk asset. Every branch assigns both credit and market
        // references, which the total step needs.
        var builder = NewBuilder(ctx);
        builder.Summary($"MCT charges of asset {row.AssetId} ({row.AssetName}): {row.Category}, rating {row.Rating}, term {row.TermBucket}.");
        builder.Group("Classification", "Category, rating and term bucket decide the factor; MCT_ columns on the Assets tab replace the inferred values.");
        builder.Text("mct.a.category", "MCT category", row.Category, row.CategorySource);
        builder.Text("mct.a.rating", "Rating row", row.Rating, row.RatingSource);
        // A missing residual term is not an error; the not-applicable note records that the
        // over-5-years bucket is then used.
        if (row.MaturityYears is { } m)
        {
            builder.Input("mct.a.maturity", "Residual term", m, ExplanationFormat.Years, "MCT_Maturity, or the maturity date of the asset", cells: new[] { nameof(row.MaturityYears) });
        }
        else
        {
            builder.NotApplicable("mct.a.maturity", "Residual term", "No maturity: the over-5-years bucket is used.", ExplanationFormat.Years, cells: new[] { nameof(row.MaturityYears) });
        }
        builder.Text("mct.a.bucket", "Term bucket", row.TermBucket, "1 year or less, over 1 to 5 years, over 5 years");
        var value = builder.Input("mct.a.value", "Balance sheet value", row.BalanceSheetValue, ExplanationFormat.Amount, "Shared valuation of the asset", cells: new[] { nameof(row.BalanceSheetValue) });
        string credit, market;
        // A look-through asset lists its holdings in a table. Its charges are inputs summed from
        // that table, and its factors are averages, not table values.
        if (row.LookThrough)
        {
            builder.Group("Look-through", "Each holding of the fund is charged at its own MCT factor.");
            CanadaExplainerSupport.LookThroughTable(builder, row.LookThroughLines, builder.Currency);
            var creditExposure = builder.Input("mct.a.cexp", "Credit exposure", row.CreditExposure, ExplanationFormat.Amount, "Value of the holdings with a credit factor", cells: new[] { nameof(row.CreditExposure) });
            credit = builder.Input("mct.a.credit", "Credit charge", row.CreditCharge, ExplanationFormat.Amount, "Sum of the holdings' credit charges (table)", Regulation.Mct.CreditRisk, null, "", null, new[] { nameof(row.CreditCharge) });
            // The average credit factor is the credit charge divided by the credit exposure, for
            // example 12 ÷ 400 = 3%. It is null when no holding carries a credit factor, and then
            // the step is not applicable.
            if (row.CreditFactor is { } cf)
            {
                builder.Calc("mct.a.cfactor", "Average credit factor", cf, "{0}/{1}", new[] { credit, creditExposure }, ExplanationFormat.Percent, "Credit charge ÷ credit exposure", Regulation.Mct.CreditRisk, null, "", null, new[] { nameof(row.CreditFactor) });
            }
            else
            {
                builder.NotApplicable("mct.a.cfactor", "Average credit factor", "No holding with a credit factor.", ExplanationFormat.Percent, cells: new[] { nameof(row.CreditFactor) });
            }
            var marketExposure = builder.Input("mct.a.mexp", "Market exposure", row.MarketExposure, ExplanationFormat.Amount, "Value of the equity and property holdings", cells: new[] { nameof(row.MarketExposure) });
            market = builder.Input("mct.a.market", "Market charge", row.MarketCharge, ExplanationFormat.Amount, "Sum of the holdings' market charges (table)", Regulation.Mct.Equity, null, "", null, new[] { nameof(row.MarketCharge) });
            // The average market factor works the same way, over the equity and property holdings.
            if (row.MarketFactor is { } mf)
            {
                builder.Calc("mct.a.mfactor", "Average market factor", mf, "{0}/{1}", new[] { market, marketExposure }, ExplanationFormat.Percent, "Market charge ÷ market exposure", Regulation.Mct.Equity, null, "", null, new[] { nameof(row.MarketFactor) });
            }
            else
            {
                builder.NotApplicable("mct.a.mfactor", "Average market factor", "No equity or property holding.", ExplanationFormat.Percent, cells: new[] { nameof(row.MarketFactor) });
            }
        }
        else if (row.MarketRiskType.Length > 0)
        {
            // A market-risk asset: market charge only, no credit charge.
            var typeRef = row.MarketRiskType switch { _ when row.MarketRiskType == "Real estate" => Regulation.Mct.RealEstate, _ when row.MarketRiskType == "Other market" => Regulation.Mct.OtherMarket, _ => Regulation.Mct.Equity };
            builder.Group(row.MarketRiskType + " risk (chapter 5)", "Market charge = value × factor; no credit charge.");
            // Negative values do not create exposure: a balance sheet value of −10 gives a market
            // exposure of 0 and so a market charge of 0.
            var exposureRef = builder.Calc("mct.a.mexp", "Market exposure", row.MarketExposure, "MAX(0,{0})", new[] { value }, ExplanationFormat.Amount, "Balance sheet value, not below zero", cells: new[] { nameof(row.MarketExposure) });
            var factorRef = builder.Input("mct.a.mfactor", "Market factor", row.MarketFactor, ExplanationFormat.Percent, "MCT " + row.MarketRiskType.ToLowerInvariant() + " factor", typeRef, null, "", null, new[] { nameof(row.MarketFactor) });
            market = builder.Calc("mct.a.market", "Market charge", row.MarketCharge, "{0}*{1}", new[] { exposureRef, factorRef }, ExplanationFormat.Amount, "Exposure × factor", typeRef, null, "", null, new[] { nameof(row.MarketCharge) });
            // The credit charge is still shown from the row so that the total below adds two real
            // steps; the credit exposure and credit factor cells are marked not applicable.
            credit = builder.Input("mct.a.credit", "Credit charge", row.CreditCharge, ExplanationFormat.Amount, "Market risk only", cells: new[] { nameof(row.CreditCharge) });
            builder.NotApplicable("mct.a.cexp", "Credit exposure", "Market risk only.", ExplanationFormat.Amount, cells: new[] { nameof(row.CreditExposure) });
            builder.NotApplicable("mct.a.cfactor", "Credit factor", "Market risk only.", ExplanationFormat.Percent, cells: new[] { nameof(row.CreditFactor) });
        }
        else
        {
            builder.Group("Credit risk (chapter 6)", "Credit charge = balance sheet value × factor of the category, rating and term bucket.");
            // An excluded asset, matched by its exact category text, shows its reported exposure
            // as an input instead of the value floored at zero, since its amount is deducted from
            // capital instead.
            var exposureRef = row.Category == "Excluded — deducted from capital"
                ? builder.Input("mct.a.cexp", "Credit exposure", row.CreditExposure, ExplanationFormat.Amount, "Excluded: the amount is deducted from capital instead", cells: new[] { nameof(row.CreditExposure) })
                : builder.Calc("mct.a.cexp", "Credit exposure", row.CreditExposure, "MAX(0,{0})", new[] { value }, ExplanationFormat.Amount, "Balance sheet value, not below zero", cells: new[] { nameof(row.CreditExposure) });
            if (row.CreditFactor is { } factor)
            {
                // The source text names the bond table for a rated "Bond / loan" asset (with its
                // rating and term bucket), and the category factor for anything else, adding
                // "(unrated)" when the rating is "Unrated".
                var factorRef = builder.Input("mct.a.cfactor", "Credit factor", factor, ExplanationFormat.Percent, row.Rating != "Unrated" && row.Category == "Bond / loan" ? "Bond factor for rating " + row.Rating + ", " + row.TermBucket : "MCT factor for '" + row.Category + "'" + (row.Rating == "Unrated" ? " (unrated)" : ", rating " + row.Rating), Regulation.Mct.CreditRisk, null, "", null, new[] { nameof(row.CreditFactor) });
                // The credit charge is exposure times factor. For example, an exposure of 1000 and
                // a factor of 2% give 20.
                credit = CanadaExplainerSupport.Derive(builder, "mct.a.credit", "Credit charge", row.CreditCharge, "{0}*{1}", new[] { exposureRef, factorRef }, "Exposure × credit factor", "Credit charge", ExplanationFormat.Amount, Regulation.Mct.CreditRisk, new[] { nameof(row.CreditCharge) });
            }
            else
            {
                // A missing factor means no credit charge can be derived, so the reported charge
                // is shown as given and the factor cell is not applicable.
                credit = builder.Input("mct.a.credit", "Credit charge", row.CreditCharge, ExplanationFormat.Amount, "Excluded: no credit factor", cells: new[] { nameof(row.CreditCharge) });
                builder.NotApplicable("mct.a.cfactor", "Credit factor", "Excluded: no credit factor.", ExplanationFormat.Percent, cells: new[] { nameof(row.CreditFactor) });
            }
            // A credit-risk asset has no market charge of its own. Its interest rate effect
            // appears only in the shock changes added after the total.
            market = builder.Input("mct.a.market", "Market charge", row.MarketCharge, ExplanationFormat.Amount, "Fixed income: interest rate risk is measured by the shock", cells: new[] { nameof(row.MarketCharge) });
            builder.NotApplicable("mct.a.mexp", "Market exposure", "No equity, property or other market exposure.", ExplanationFormat.Amount, cells: new[] { nameof(row.MarketExposure) });
            builder.NotApplicable("mct.a.mfactor", "Market factor", "No equity, property or other market exposure.", ExplanationFormat.Percent, cells: new[] { nameof(row.MarketFactor) });
        }
        builder.Group("Total", "");
        // The total is the credit charge plus the market charge from whichever branch ran, and it
        // is the section's headline.
        var total = builder.Calc("mct.a.total", "Total charge", row.TotalCharge, "{0}+{1}", new[] { credit, market }, ExplanationFormat.Amount, "Credit charge + market charge", cells: new[] { nameof(row.TotalCharge) });
        builder.GroupResult(total);
        // Adds the down and up shock changes under the "mct.a." prefix.
        CanadaExplainerSupport.InterestChanges(builder, "mct.a.", row.InterestDownChange, null, row.InterestUpChange, null, false, "Change in the asset's value");
        if (row.EffectiveDuration is { } d)
        {
            // The duration is reported, not recalculated. Its note gives the central-difference
            // form, so a row with no duration is marked as not revalued by the shock.
            builder.Input("mct.a.duration", "Effective duration", d, ExplanationFormat.Years, "(Down value − Up value) ÷ (2 × value × shock)", Regulation.Mct.InterestRate, null, "", null, new[] { nameof(row.EffectiveDuration) });
        }
        else
        {
            builder.NotApplicable("mct.a.duration", "Effective duration", "Not revalued by the interest rate shock.", ExplanationFormat.Years, cells: new[] { nameof(row.EffectiveDuration) });
        }
        // Any coverage note on the row is raised as an issue at the end of the section.
        if (!string.IsNullOrWhiteSpace(row.CoverageNote)) builder.Issue(row.CoverageNote!);
        builder.Headline(total);
        return builder.Build();
    }

    // --- per liability (insurance risk chapter 4) ------------------------------

    private static ExplanationSection LiabilitySection(MctLiabilityChargeResult row, ExplanationContext ctx)
    {
        // One factor book is built for the whole liability section and shared by every factor
        // lookup in it.
        var book = Book(ctx);
        var builder = NewBuilder(ctx);
        builder.Summary($"MCT insurance risk of {row.LiabilityId} ({row.Name}): class '{row.ClassOfInsurance}'.");
        builder.Group("Class of insurance", "");
        builder.Text("mct.l.class", "Class of insurance", row.ClassOfInsurance, row.ClassSource);
        var bel = builder.Input("mct.l.bel", "Best estimate", row.BestEstimate, ExplanationFormat.Amount, "Shared valuation of the liability", cells: new[] { nameof(row.BestEstimate) });
        string margin;
        // Classes outside MCT insurance classes get no margin. All margin, factor and reinsurance
        // cells are marked not applicable, so every cell lookup on such a row still finds a step.
        if (!MctFactors.IsInsuranceClass(row.ClassOfInsurance))
        {
            // This not-applicable step becomes the margin reference and so the section's headline;
            // it answers the three margin cells at once.
            margin = builder.NotApplicable("mct.l.margin", "Insurance risk margin", "Outside the MCT classes of insurance (life business): no insurance risk margin.", ExplanationFormat.Amount, Regulation.Mct.IncurredClaims, new[] { nameof(row.IncurredClaimsMargin), nameof(row.UnexpiredCoverageMargin), nameof(row.InsuranceRisk) });
            foreach (var field in new[]
            {
                ("mct.l.lic", "Incurred claims liabilities", "IncurredClaims", ExplanationFormat.Amount), ("mct.l.uc", "Unexpired coverage liabilities", "UnexpiredCoverage", ExplanationFormat.Amount),
                ("mct.l.premiums", "Premiums of the last 12 months", "PremiumsReceived12m", ExplanationFormat.Amount), ("mct.l.licfactor", "Incurred claims factor", "IncurredClaimsFactor", ExplanationFormat.Percent),
                ("mct.l.ucfactor", "Unexpired coverage factor", "UnexpiredCoverageFactor", ExplanationFormat.Percent), ("mct.l.ucbase", "Unexpired coverage base", "UnexpiredCoverageBase", ExplanationFormat.Amount),
                ("mct.l.ceded", "Ceded share", "CededShare", ExplanationFormat.Percent), ("mct.l.reasset", "Reinsurance asset", "ReinsuranceAsset", ExplanationFormat.Amount), ("mct.l.recharge", "Reinsurance credit charge", "ReinsuranceCreditCharge", ExplanationFormat.Amount)
            })
            {
                // Each tuple gives the step id, the label, the cell name and the format. The cell
                // name is the row field name written as text, matching the LiabilityKeys entries.
                builder.NotApplicable(field.Item1, field.Item2, "Outside the MCT classes of insurance (life business): no insurance risk margin.", field.Item4, null, new[] { field.Item3 });
            }
        }
        else
        {
            // The incurred claims margin is the multiplier times the class factor times the
            // incurred claims. For example, 1.10 × 5% × 2000 = 110.
            builder.Group("Margin for incurred claims (4.2.1)", "1.10 × class factor × incurred claims liabilities, net of reinsurance.");
            var licLiab = builder.Input("mct.l.lic", "Incurred claims liabilities", row.IncurredClaims, ExplanationFormat.Amount, row.IncurredClaimsSource, Regulation.Mct.IncurredClaims, null, "", null, new[] { nameof(row.IncurredClaims) });
            var licFactor = builder.Input("mct.l.licfactor", "Class factor", row.IncurredClaimsFactor, ExplanationFormat.Percent, MctFactors.IncurredClaims(book, row.ClassOfInsurance).Source, Regulation.Mct.IncurredClaims, null, "", null, new[] { nameof(row.IncurredClaimsFactor) });
            var licMult = CanadaExplainerSupport.FactorInput(builder, "mct.l.multiplier", "Multiplier", MctFactors.IncurredClaimsMultiplier(book), Regulation.Mct.IncurredClaims, null, ExplanationFormat.Factor);
            var licMargin = CanadaExplainerSupport.Derive(builder, "mct.l.licmargin", "Margin for incurred claims", row.IncurredClaimsMargin, "{0}*{1}*{2}", new[] { licMult, licFactor, licLiab }, "1.10 × factor × incurred claims", "Margin for incurred claims", ExplanationFormat.Amount, Regulation.Mct.IncurredClaims, new[] { nameof(row.IncurredClaimsMargin) });

            builder.Group("Margin for unexpired coverage (4.2.2)", "Class factor × the larger of the unexpired coverage liability and 30% of premiums of the last 12 months.");
            var ucLiab = builder.Input("mct.l.uc", "Unexpired coverage liabilities", row.UnexpiredCoverage, ExplanationFormat.Amount, row.UnexpiredCoverageSource, Regulation.Mct.UnexpiredCoverage, null, "", null, new[] { nameof(row.UnexpiredCoverage) });
            var premiums = builder.Input("mct.l.premiums", "Premiums of the last 12 months", row.PremiumsReceived12m, ExplanationFormat.Amount, row.PremiumsSource, Regulation.Mct.UnexpiredCoverage, null, "", null, new[] { nameof(row.PremiumsReceived12m) });
            var floor = CanadaExplainerSupport.FactorInput(builder, "mct.l.floor", "Premium floor share", MctFactors.PremiumFloorShare(book), Regulation.Mct.UnexpiredCoverage);
            // The unexpired coverage base is the larger of the unexpired coverage and the floor
            // share of premiums. For example, coverage 100, a share of 30% and premiums 500 give
            // MAX(100, 150) = 150.
            var ucBase = CanadaExplainerSupport.Derive(builder, "mct.l.ucbase", "Unexpired coverage base", row.UnexpiredCoverageBase, "MAX({0},{1}*{2})", new[] { ucLiab, floor, premiums }, "Larger of unexpired coverage and 30% × premiums", "Unexpired coverage base", ExplanationFormat.Amount, Regulation.Mct.UnexpiredCoverage, new[] { nameof(row.UnexpiredCoverageBase) });
            var ucFactor = builder.Input("mct.l.ucfactor", "Class factor", row.UnexpiredCoverageFactor, ExplanationFormat.Percent, MctFactors.UnexpiredCoverage(book, row.ClassOfInsurance).Source, Regulation.Mct.UnexpiredCoverage, null, "", null, new[] { nameof(row.UnexpiredCoverageFactor) });
            // The unexpired coverage margin is the class factor times the base. For example, 8% ×
            // 150 = 12; added to the incurred claims margin, it gives the liability's insurance
            // risk.
            var ucMargin = CanadaExplainerSupport.Derive(builder, "mct.l.ucmargin", "Margin for unexpired coverage", row.UnexpiredCoverageMargin, "{0}*{1}", new[] { ucFactor, ucBase }, "Factor × base", "Margin for unexpired coverage", ExplanationFormat.Amount, Regulation.Mct.UnexpiredCoverage, new[] { nameof(row.UnexpiredCoverageMargin) });

            builder.Group("Insurance risk of the liability", "");
            margin = builder.Calc("mct.l.margin", "Insurance risk margins", row.InsuranceRisk, "{0}+{1}", new[] { licMargin, ucMargin }, ExplanationFormat.Amount, "Incurred claims + unexpired coverage margins", Regulation.Mct.IncurredClaims, null, "", null, new[] { nameof(row.InsuranceRisk) });
            builder.GroupResult(margin);
            builder.Group("Reinsurance (4.3.2.2, 6.1)", "Credit charge on the reinsurance asset of proportional treaties.");
            // A missing ceded share is shown as 0, which makes the reinsurance asset and its
            // credit charge 0.
            var cededShare = builder.Input("mct.l.ceded", "Ceded share", row.CededShare ?? 0, ExplanationFormat.Percent, "Proportional treaty share", Regulation.Mct.Reinsurance, null, "", null, new[] { nameof(row.CededShare) });
            // A negative best estimate gives no reinsurance asset. For example, a best estimate of
            // 1000 with 25% ceded gives 250, while a best estimate of −50 gives 0.
            var reAsset = CanadaExplainerSupport.Derive(builder, "mct.l.reasset", "Reinsurance asset", row.ReinsuranceAsset, "MAX(0,{0})*{1}", new[] { bel, cededShare }, "Best estimate × ceded share", "Reinsurance asset", ExplanationFormat.Amount, Regulation.Mct.Reinsurance, new[] { nameof(row.ReinsuranceAsset) });
            var reFactor = CanadaExplainerSupport.FactorInput(builder, "mct.l.refactor", "Reinsurance credit factor", MctFactors.ReinsuranceHeld(book), Regulation.Mct.Reinsurance);
            // The reinsurance credit charge is the reinsurance asset times the book's credit
            // factor; no later step in this section cites it.
            CanadaExplainerSupport.Derive(builder, "mct.l.recharge", "Reinsurance credit charge", row.ReinsuranceCreditCharge, "{0}*{1}", new[] { reAsset, reFactor }, "Asset × factor", "Reinsurance credit charge", ExplanationFormat.Amount, Regulation.Mct.Reinsurance, new[] { nameof(row.ReinsuranceCreditCharge) });
        }
        // Interest rate changes are added for every liability, including classes outside the MCT
        // insurance classes, so those rows still show their part in the interest rate risk.
        CanadaExplainerSupport.InterestChanges(builder, "mct.l.", row.InterestDownChange, null, row.InterestUpChange, null, false, "Change in the liability's value");
        if (row.EffectiveDuration is { } d)
        {
            builder.Input("mct.l.duration", "Effective duration", d, ExplanationFormat.Years, "(Down value − Up value) ÷ (2 × value × shock)", Regulation.Mct.InterestRate, null, "", null, new[] { nameof(row.EffectiveDuration) });
        }
        else
        {
            builder.NotApplicable("mct.l.duration", "Effective duration", "Not revalued by the interest rate shock.", ExplanationFormat.Years, cells: new[] { nameof(row.EffectiveDuration) });
        }
        if (!string.IsNullOrWhiteSpace(row.CoverageNote)) builder.Issue(row.CoverageNote!);
        builder.Headline(margin);
        // A row whose Status is "Not applicable" gets that status on the section; otherwise null
        // is passed.
        return builder.Build(row.Status == "Not applicable" ? ExplanationStatus.NotApplicable : null);
    }

    /// <summary>
    /// Other liabilities get only a value, their shock changes and a duration, and no margins.
    /// </summary>
    private static ExplanationSection OtherLiabilitySection(MctLiabilityChargeResult row, ExplanationContext ctx)
    {
        var builder = NewBuilder(ctx);
        builder.Summary($"Other liability {row.LiabilityId} ({row.Name}): no insurance risk margin; in the interest rate risk when it has contractual cash flows.");
        builder.Group("Other liability", "");
        // The value is taken from BestEstimate, the field the row uses for the balance sheet
        // amount of an other liability.
        var value = builder.Input("mct.o.value", "Balance sheet value", row.BestEstimate, ExplanationFormat.Amount, "Other Liabilities tab amount × FX", cells: new[] { nameof(row.BestEstimate) });
        CanadaExplainerSupport.InterestChanges(builder, "mct.o.", row.InterestDownChange, null, row.InterestUpChange, null, false, "Change in the liability's value");
        if (row.EffectiveDuration is { } d)
        {
            // Unlike the asset and liability sections, a missing duration adds no not-applicable
            // step here.
            builder.Input("mct.o.duration", "Effective duration", d, ExplanationFormat.Years, "(Down value − Up value) ÷ (2 × value × shock)", Regulation.Mct.InterestRate, null, "", null, new[] { nameof(row.EffectiveDuration) });
        }
        // The headline is the balance sheet value, since there is no charge to headline.
        builder.Headline(value);
        return builder.Build();
    }

    // --- off-balance-sheet credit exposures ------------------------------------

    private static ExplanationSection DerivativeSection(CanadaDerivativeChargeResult row, ExplanationContext ctx)
    {
        // The derivative steps are shared helpers that take this regime's derivative and equity
        // references and use the "mct.d." step prefix.
        var builder = NewBuilder(ctx);
        builder.Summary($"MCT counterparty credit and equity risk of derivative {row.DerivativeId} ({row.Name}, {row.DerivativeType}).");
        // The step ids under "mct.d." are built by the shared helper; the cell lookup finds them
        // through the derivative cell names in Cells.
        CanadaExplainerSupport.DerivativeSteps(builder, "mct.d.", row, Regulation.Mct.Derivatives, Regulation.Mct.Equity, false);
        return builder.Build();
    }

    private static ExplanationSection FinancingSection(CanadaSftChargeResult row, ExplanationContext ctx)
    {
        // Financing transactions cite the derivative regulation reference for their counterparty
        // credit steps.
        var builder = NewBuilder(ctx);
        builder.Summary($"MCT counterparty credit risk of financing transaction {row.TransactionId} ({row.Name}, {row.TransactionType}).");
        // Built by the shared financing helper with the "mct.s." prefix; a cell lookup on an SFT
        // row reaches this section through ExplainItemSection with LineItemKind.Sft.
        CanadaExplainerSupport.FinancingSteps(builder, "mct.s.", row, Regulation.Mct.Derivatives, false);
        return builder.Build();
    }
}
