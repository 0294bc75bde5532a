/*
 * Turns the SST calculation package held by an ExplanationContext into explanation sections made
 * of labelled steps, each bound to the report cells it explains. Both entry points return nothing
 * unless context.SstOn is set, and both read the package through Package. The summary section is
 * cached per context under one key and reused for summary rows and for the component rows it
 * already covers; the detail-row sections here are built afresh on each call. Each row section
 * binds its inputs through an ExplanationBuilder, chains them with Derive, Calc and Sum by the
 * references those calls return, and ends with Cover so every whitelisted cell resolves.
 */
using MimeNo.Models;

namespace MimeNo.Engine.Explanations;

/// <summary>
/// Explains the Swiss Solvency Test: the summary (market, credit and insurance risk, the
/// scenarios, the target capital, the MVM, the SST balance sheet and the SST ratio) and the detail
/// of each row — assets, liabilities, trades, modules, market rows, delta terms, life factors and
/// blocks, non-life lines, counterparties, scenarios, MVM years and attribution sources. Every
/// section carries the regulation citation.
///
/// Two parts: (1) Explain(row, key) makes every cell the SST report grid shows for a row
/// explainable; (2) Explain(LineItemKind, id) is the panel section a risk-report item links to.
/// A subject without an SST row ("zero amount or outside the SST scope") gets the section saying
/// exactly that.
/// </summary>
public sealed class SstExplainer : IItemExplainer, ICellExplainer
{
    /// <summary>
    /// The regime key passed to every builder and every ExplanationRegistry lookup, and returned by
    /// RegimeKey. The summary cache key "SST|summary" is spelled out separately, so it would not
    /// follow a change made here.
    /// </summary>
    private const string Regime = "SST";

    /// <summary>The cells the SST report pages show, per row type.</summary>
    private static readonly string[] SummaryKeys =
    [
        "EntityName", "Branch", "SstCurrency", "FxSstToReporting", "Simulations", "Seed", "TailCount",
        "MarketRisk", "MarketInstrumentsRisk", "ParticipationRisk", "MarketDiversification",
        "CreditRisk", "CreditOneFactor", "CreditDefault", "CreditMigration", "CreditBasel", "CreditBaselRest", "MortgageCapital",
        "LifeRisk", "NonLifeRisk", "HealthRisk", "InsuranceRisk", "NonLifeMode", "NonLifeMu", "NonLifeSigma",
        "NonLifeExpectedLosses", "NonLifeStandardDeviation",
        "MarketInsuranceCredit", "Diversification", "ScenarioImpact", "ExpectedFinancialResult",
        "ExpectedInsuranceResult", "AdditionalEffects", "RunOffDifference", "ValueRak", "CostOfCapitalCurrentYear",
        "TargetCapital", "DisplayTargetCapital", "Mvm", "DisplayMvm", "MvmLife", "MvmNonLife", "MvmHealth",
        "MvmNonHedgeableMarket", "NhmrFactor", "MarketRiskNonHedgeable",
        "AssetsTotal", "ReinsuranceAsset", "InsuranceProvisions", "SharedInsuranceProvisions",
        "UnitLinkedProvisions", "NonTechnicalProvisions", "Bonds", "DerivativeLiabilities", "DepositsRetained",
        "OtherLiabilities", "AccruedLiabilities", "SubordinatedDebt", "LiabilitiesBeforeMvm", "LiabilitiesTotal",
        "RtkMarketConsistent", "Deductions", "NetAssets", "Tier1RacCore", "CoreCapital", "SupplementaryCapital",
        "Rtk", "DisplayRtk", "SstRatio", "SstRatioDisplay", "Zone",
        "ExpectedTargetCapital", "ExpectedRtk", "ExpectedSstRatio", "ReconciliationStatus", "AttributionGap"
    ];

    /// <summary>
    /// The cells of an asset row. Cover adds a not-applicable step under "Other values" for each of
    /// these that AssetSection leaves unbound, such as Duration or RiskWeightedExposure when the
    /// asset has no value for them.
    /// </summary>
    private static readonly string[] AssetKeys =
    [
        "Treatment", "Label", "SpreadClass", "RowCurrency", "EfrClass", "CreditModel", "CounterpartyId", "RatingClass",
        "PositionClass", "Migration", "MarketValue", "SstValue", "ImpliedSpread", "Duration",
        "RiskWeightedExposure", "TailContributionMarket", "TailContributionMarketInTarget",
        "TailContributionCredit", "TailContributionTarget"
    ];

    /// <summary>
    /// The cells of a liability row. An other liability binds none of Line, CededShare, ModelScale
    /// or LifeExposure, so for it those cells become Cover's not-applicable steps.
    /// </summary>
    private static readonly string[] LiabilityKeys =
    [
        "Business", "Line", "RowCurrency", "SharedBestEstimate", "CededShare", "SstBestEstimate", "ModelScale",
        "LifeExposure", "TailContributionMarket", "TailContributionMarketInTarget", "TailContributionLife",
        "TailContributionNonLife", "TailContributionReinsurance", "TailContributionTarget"
    ];

    /// <summary>
    /// The cells of a trade row, shared by derivatives and financing transactions.
    /// CounterpartyClass is bound only when the trade has a class; otherwise Cover marks it.
    /// </summary>
    private static readonly string[] TradeKeys =
    [
        "Treatment", "MarketValue", "CounterpartyClass", "CreditExposure", "RiskWeight", "RiskWeightedExposure",
        "TailContributionMarket", "TailContributionMarketInTarget", "TailContributionCredit", "TailContributionTarget"
    ];

    /// <summary>The explainable cells by row type.</summary>
    public static IReadOnlyDictionary<Type, IReadOnlyList<string>> Cells { get; } =
        new Dictionary<Type, IReadOnlyList<string>>
        {
            [typeof(SstSummary)] = SummaryKeys,
            [typeof(SstAssetResult)] = AssetKeys,
            [typeof(SstLiabilityResult)] = LiabilityKeys,
            [typeof(SstTradeResult)] = TradeKeys,
            [typeof(SstModuleResult)] = new[] { "ExpectedShortfall", "TailContribution" },
            [typeof(SstMarketRowResult)] = new[] { "Positions", "Value", "ImpliedSpread", "TailContributionMarket", "TailContributionTarget" },
            [typeof(SstDeltaTermResult)] = new[] { "Exposure", "ExposurePerUnit", "Positions" },
            [typeof(SstLifeFactorResult)] = new[] { "Modelled", "Addition", "Exposure", "Sigma", "StandaloneEs", "Blocks", "TailContribution" },
            [typeof(SstLifeBlockResult)] = new[] { "BasePresentValue", "ShockedPresentValue", "ChangeInRtk" },
            [typeof(SstNonLifeLineResult)] = new[] { "Threshold", "PyReserves", "PyDiscounted", "PyCov", "CyExpected", "CyCov", "UrrExpected", "UrrCov",
                "InflationFactor", "StandardDeviation", "LargeLossFrequency", "LargeLossAlpha", "LargeLossMean", "ExpectedResult", "TailContribution" },
            [typeof(SstCounterpartyResult)] = new[] { "RatingClass", "Positions", "MarketValue", "TailContributionDefault", "TailContributionMigration" },
            [typeof(SstScenarioResult)] = new[] { "EnteredEffect", "MarketEffect", "Effect", "Probability", "TailContribution" },
            [typeof(SstMvmYearResult)] = new[] { "LifeCapital", "NonLifeCapital", "HealthCapital", "Total", "RunOff", "DiscountFactor" },
            [typeof(SstAttributionResult)] = new[] { "Amount" },
            [typeof(CanadaComponentResult)] = new[] { "Amount" }
        };

    /// <summary>
    /// Identifies this explainer's regime to its callers and has the same value as the Regime
    /// constant.
    /// </summary>
    public string RegimeKey => Regime;

    /// <summary>The explanation of one cell of an SST report row, or null when the cell is not
    /// explainable or the SST is not in scope.</summary>
    public CellExplanation? Explain(object row, string key, ExplanationContext context)
    {
        // Bad input yields null here instead of an exception, unlike the item overload below,
        // which throws on a null context.
        if (row == null || string.IsNullOrWhiteSpace(key) || context == null)
        {
            return null;
        }

        // The row's runtime type must be a key of Cells, and the key must be one of that type's
        // cells, compared ignoring case. The lookup uses the exact runtime type, so a subtype of a
        // listed row type is not found.
        if (!Cells.TryGetValue(row.GetType(), out var keys) || !keys.Contains(key, StringComparer.OrdinalIgnoreCase))
        {
            return null;
        }

        // This check runs after the whitelist check. A non-explainable cell therefore returns null
        // whether or not the SST is on, and an explainable cell returns null while the SST is off.
        if (!context.SstOn)
        {
            return null;
        }

        // The package is fetched before the switch because the when-guards below test that a
        // detail row belongs to this context's package.
        var pkg = Package(context);
        // The cell looked up at the end is normally the key exactly as passed; only the component
        // branch replaces it.
        string cell = key;
        ExplanationSection? section;
        switch (row)
        {
            // Every summary cell is answered from the one cached summary section.
            case SstSummary:
                section = SummarySection(context);
                break;
            case SstAssetResult asset:
                // Assets, liabilities and trades are not checked against the package here. Their
                // sections come from ExplanationRegistry under this regime, looked up by the row's
                // id. If the registry returns null, the lookup below ends in a null result.
                section = ExplanationRegistry.ExplainItemSection(Regime, LineItemKind.Asset, asset.AssetId, context);
                break;
            case SstLiabilityResult liability:
                // An "Other liability" row asks for the OtherLiability kind and any other
                // liability asks for Liability, the same split Explain(kind, id) uses when it
                // searches the package.
                section = ExplanationRegistry.ExplainItemSection(Regime,
                    IsOther(liability) ? LineItemKind.OtherLiability : LineItemKind.Liability, liability.LiabilityId, context);
                break;
            case SstTradeResult trade:
                // Only a TradeKind of exactly "Derivative" maps to Derivative. Every other kind,
                // including the same word in other casing, is treated as a financing transaction.
                section = ExplanationRegistry.ExplainItemSection(Regime,
                    trade.TradeKind == "Derivative" ? LineItemKind.Derivative : LineItemKind.Sft, trade.TradeId, context);
                break;
            // Each when-guard requires the row to be contained in this context's package. A row
            // object from another run's package falls to the default branch and yields null.
            case SstModuleResult module when pkg.Modules.Contains(module):
                section = ModuleSection(module, context);
                break;
            case SstMarketRowResult marketRow when pkg.MarketRows.Contains(marketRow):
                section = MarketRowSection(marketRow, context);
                break;
            case SstDeltaTermResult deltaTerm when pkg.DeltaTerms.Contains(deltaTerm):
                section = DeltaTermSection(deltaTerm, context);
                break;
            case SstLifeFactorResult lifeFactor when pkg.LifeFactors.Contains(lifeFactor):
                section = LifeFactorSection(lifeFactor, context);
                break;
            case SstLifeBlockResult lifeBlock when pkg.LifeBlocks.Contains(lifeBlock):
                section = LifeBlockSection(lifeBlock, context);
                break;
            case SstNonLifeLineResult nonLifeLine when pkg.NonLifeLines.Contains(nonLifeLine):
                section = NonLifeLineSection(nonLifeLine, context);
                break;
            case SstCounterpartyResult counterparty when pkg.Counterparties.Contains(counterparty):
                section = CounterpartySection(counterparty, context);
                break;
            case SstScenarioResult scenario when pkg.Scenarios.Contains(scenario):
                section = ScenarioSection(scenario, context);
                break;
            case SstMvmYearResult mvmYear when pkg.MvmProfile.Contains(mvmYear):
                section = MvmYearSection(mvmYear, context);
                break;
            case SstAttributionResult attribution when pkg.Attribution.Contains(attribution):
                section = AttributionSection(attribution, context);
                break;
            case CanadaComponentResult component when pkg.Components.Contains(component):
                section = SummarySection(context);
                // A component first looks for a summary step bound to "Component:" plus its id.
                // For example, the id TargetCapital finds the target capital derivation, whose
                // cells include "Component:TargetCapital". Only when no summary step carries that
                // cell does the component get its own section, and then the cell becomes "Amount",
                // the one cell ComponentSection binds.
                cell = "Component:" + component.ComponentId;
                if (section.FindByCell(cell) == null)
                {
                    section = ComponentSection(component, context);
                    cell = "Amount";
                }

                break;
            // Reached by row types outside the listed cases and by detail rows that the package
            // does not contain.
            default:
                return null;
        }

        // A null section from the registry and a section without the cell both leave step null.
        // The null-forgiving use of section below is therefore reached only when a step was found
        // in it.
        var step = section?.FindByCell(cell);
        if (step == null)
        {
            return null;
        }

        return new CellExplanation(step, section!);
    }

    /// <summary>The SST section of an asset, liability, other liability, derivative or financing
    /// transaction, or null when the SST is not in scope.</summary>
    public ExplanationSection? Explain(LineItemKind kind, string id, ExplanationContext context)
    {
        // Unlike the cell overload, a null context throws here rather than returning null.
        ArgumentNullException.ThrowIfNull(context);
        if (!context.SstOn)
        {
            return null;
        }

        // A null id is treated as empty and trimmed. Same trims both sides and ignores case again,
        // so " a1 " and "A1" find the same row.
        string itemId = (id ?? string.Empty).Trim();
        var pkg = Package(context);
        switch (kind)
        {
            case LineItemKind.Asset:
            {
                // The first match wins when ids repeat. When nothing matches, the result is the
                // Missing notice rather than null, so the panel shows a section whenever the SST
                // is on and the kind is handled.
                var asset = pkg.Assets.FirstOrDefault(x => Same(x.AssetId, itemId));
                return asset != null ? AssetSection(asset, context) : Missing("asset", itemId, context);
            }
            case LineItemKind.Liability:
            {
                // Liabilities and other liabilities share one package list and are told apart only
                // by IsOther. An other liability's id asked for as a plain liability therefore
                // ends in Missing.
                var liability = pkg.Liabilities.FirstOrDefault(x => !IsOther(x) && Same(x.LiabilityId, itemId));
                return liability != null ? LiabilitySection(liability, context) : Missing("liability", itemId, context);
            }
            case LineItemKind.OtherLiability:
            {
                var other = pkg.Liabilities.FirstOrDefault(x => IsOther(x) && Same(x.LiabilityId, itemId));
                return other != null ? LiabilitySection(other, context) : Missing("other liability", itemId, context);
            }
            case LineItemKind.Derivative:
            {
                var derivative = pkg.Trades.FirstOrDefault(x => x.TradeKind == "Derivative" && Same(x.TradeId, itemId));
                return derivative != null ? TradeSection(derivative, context) : Missing("derivative", itemId, context);
            }
            case LineItemKind.Sft:
            {
                // Any trade whose kind is not exactly "Derivative" counts as a financing
                // transaction, mirroring the split in the cell overload.
                var sft = pkg.Trades.FirstOrDefault(x => x.TradeKind != "Derivative" && Same(x.TradeId, itemId));
                return sft != null ? TradeSection(sft, context) : Missing("financing transaction", itemId, context);
            }
            // Kinds without an SST section return null, not a Missing notice.
            default:
                return null;
        }
    }

    /// <summary>
    /// The title is looked up from the registry on each use rather than stored.
    /// </summary>
    private static string Title => ExplanationRegistry.RegimeTitle(Regime);

    /// <summary>
    /// An absent SST result becomes an empty package, so callers can read Summary and enumerate the
    /// lists without null checks. What that empty package's summary reports depends on
    /// SstCalculationPackage's defaults.
    /// </summary>
    private static SstCalculationPackage Package(ExplanationContext ctx) =>
        ctx.Results.Sst ?? new SstCalculationPackage();

    private static ExplanationBuilder NewBuilder(ExplanationContext ctx) =>
        new(Regime, Title, ctx.ReportingCurrency);

    /// <summary>
    /// Trims both sides and ignores case. Two null ids compare equal, while a null against an empty
    /// string does not.
    /// </summary>
    private static bool Same(string? left, string? right) =>
        string.Equals(left?.Trim(), right?.Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// This exact, case-sensitive kind text decides between the liability and the other-liability
    /// treatment everywhere in this class.
    /// </summary>
    private static bool IsOther(SstLiabilityResult x) =>
        x.LiabilityKind == "Other liability";

    /// <summary>
    /// Describes a simulated figure by the run's tail count, simulation count and seed. With
    /// TailCount 100 and Simulations 10000 it reads "the mean of the 100 worst of 10,000 outcomes
    /// (1%)". The N0 format inserts group separators according to the current culture.
    /// </summary>
    private static string Simulated(SstSummary s, string what) =>
        $"Simulated: {what} — the mean of the {s.TailCount:N0} worst of {s.Simulations:N0} outcomes (1%), sign flipped; seed {s.Seed}";

    /// <summary>
    /// The market flag chooses which outcomes rank the tail. When it is set, the market-risk
    /// outcomes rank it, which is used for contributions to the market risk; otherwise the ΔRTK
    /// outcomes rank it, which is used for everything that adds up to the target capital.
    /// </summary>
    private static string Tail(SstSummary s, string what, bool market = false) =>
        $"Simulated: −mean of {what} over the {s.TailCount:N0} worst outcomes of {(market ? "the market risk" : "ΔRTK (the target capital)")} of {s.Simulations:N0}; seed {s.Seed}";

    /// <summary>
    /// Matches the module key exactly and case-sensitively. A missing module yields null, which
    /// Input then receives as the step's value.
    /// </summary>
    private static double? ModuleEs(SstCalculationPackage p, string key) =>
        p.Modules.FirstOrDefault(x => x.Key == key)?.ExpectedShortfall;

    /// <summary>Adds one risk type's stand-alone expected shortfall (the modules table) as an
    /// input.</summary>
    private static string Module(ExplanationBuilder b, string key, string label, SstCalculationPackage p,
        string moduleKey, RegulationReference reference, IReadOnlyList<string>? cells = null, string note = "")
    {
        // Returns the new step's reference so the caller can use it as an operand; the market loop
        // collects these references for the diversification formula.
        return b.Input(key, label, ModuleEs(p, moduleKey), ExplanationFormat.Amount,
            Simulated(p.Summary, $"stand-alone ES of {label.ToLowerInvariant()} ({moduleKey})"), reference,
            note: note, cells: cells);
    }

    /// <summary>Adds a not-applicable entry for each cell of the row type that the section does
    /// not explain yet, so every cell the report shows of the row is explainable.</summary>
    private static void Cover(ExplanationBuilder b, Type type)
    {
        // A row type without whitelisted cells gets no cover.
        if (!Cells.TryGetValue(type, out var keys))
        {
            return;
        }

        // Must run after every other binding of the section, since it only fills the cells that no
        // step claims yet. A step added after Cover for one of these cells would sit alongside its
        // not-applicable entry.
        var missing = keys.Where(k => b.Section.FindByCell(k) == null).ToList();
        if (missing.Count == 0)
        {
            return;
        }

        // The group is opened only when something is missing, so a fully bound section gets no
        // empty "Other values" group.
        b.Group("Other values", "");
        foreach (var key in missing)
        {
            // Each entry's id is "sst.other." plus the cell name. The ids stay distinct within a
            // section because the keys of one row type differ.
            b.NotApplicable("sst.other." + key, key, "Not calculated for this row.", cells: new[] { key });
        }
    }

    /// <summary>The notice for the panel sections: the SST was not calculated, or the item has no
    /// SST result (zero amount, or outside the SST scope).</summary>
    private static ExplanationSection Missing(string what, string id, ExplanationContext ctx)
    {
        var b = NewBuilder(ctx);
        // A calculated SST means only this item has no row. An uncalculated one shows the
        // package's status text instead, and that status text also appears when Package fell back
        // to an empty package.
        var why = Package(ctx).Summary.Calculated
            ? "The SST has no row for this item (zero amount or outside the SST scope)."
            : "The SST was not calculated: " + Package(ctx).Summary.StatusText;
        b.Summary(why);
        b.Group("SST " + what + " " + id, "");
        b.NotApplicable("sst.missing", "SST result", why);
        // Built with the NotApplicable status, unlike the row sections, which call the default
        // Build.
        return b.Build(ExplanationStatus.NotApplicable);
    }

    /// <summary>
    /// GetOrAdd under this fixed key means the summary is built once per context and then shared by
    /// every summary cell and by the component lookups.
    /// </summary>
    private static ExplanationSection SummarySection(ExplanationContext ctx) =>
        ctx.GetOrAdd("SST|summary", () => BuildSummary(ctx));

    private static ExplanationSection BuildSummary(ExplanationContext ctx)
    {
        var pkg = Package(ctx);
        var s = pkg.Summary;
        var b = NewBuilder(ctx);

        // Without a calculation, only the target capital gets a step, carrying the status text.
        // Cover then marks every other summary cell not applicable, so each cell still resolves.
        if (!s.Calculated)
        {
            b.Summary(s.StatusText);
            b.Group("Swiss Solvency Test", "");
            b.NotApplicable("sst.tc", "Target capital", s.StatusText, cells: new[] { "TargetCapital" });
            Cover(b, typeof(SstSummary));
            return b.Build(ExplanationStatus.NotApplicable);
        }

        // A blank entity name reads as "the entity", and Branch is lower-cased inside the
        // sentence.
        b.Summary($"The SST of {(string.IsNullOrWhiteSpace(s.EntityName) ? "the entity" : s.EntityName)} ({s.Branch.ToLowerInvariant()}): target capital {CanadaExplainerSupport.Amount(s.TargetCapital)}, risk-bearing capital {CanadaExplainerSupport.Amount(s.Rtk)}, SST ratio {s.SstRatioDisplay}. " +
                  $"The modules are simulated ({s.Simulations:N0} outcomes, seed {s.Seed}) in the SST currency {s.SstCurrency} and shown in {ctx.ReportingCurrency}.");

        // The calculation and its model references.
        b.Group("The calculation", "The entity, the SST currency and the simulation.");
        b.Text("sst.entity", "Entity", s.EntityName, "SST tab, EntityName (else the run name)", cells: new[] { "EntityName" });
        b.Text("sst.branch", "Branch", s.Branch, s.BranchSource, Regulation.Sst.BalanceSheet, cells: new[] { "Branch" });
        b.Text("sst.ccy", "SST currency", s.SstCurrency,
            "SST tab, SstCurrency (else the reporting currency when it is CHF, EUR, USD or GBP, else CHF)", cells: new[] { "SstCurrency" });
        // The label names the reporting currency per SST currency. With EUR as the reporting
        // currency and CHF as the SST currency, it reads "EUR per CHF".
        b.Input("sst.fx", ctx.ReportingCurrency + " per " + s.SstCurrency, s.FxSstToReporting,
            ExplanationFormat.Factor, s.FxSource, cells: new[] { "FxSstToReporting" });
        b.Text("sst.curves", "Risk-free curves", s.CurveSource, "", Regulation.Sst.RiskFreeCurves);
        // The reference is kept so the tail count can be shown as derived from it.
        string sims = b.Input("sst.sims", "Simulations", s.Simulations, ExplanationFormat.Count,
            "SST tab, Simulations (ScenarioSimulations in the sensitivity and projection runs)", cells: new[] { "Simulations" });
        b.Input("sst.seed", "Seed", s.Seed, ExplanationFormat.Count,
            "SST tab, Seed", cells: new[] { "Seed" });
        // The tail count is shown as derived from the simulations: with 10000 simulations, the
        // formula "{0}*0.01" gives 100. The formula's numbered placeholders index the reference
        // array passed after it.
        CanadaExplainerSupport.Derive(b, "sst.tail", "Outcomes in the 1% tail", s.TailCount, "{0}*0.01", new[] { sims },
            "Simulations × 1%", "Simulations × 1%", ExplanationFormat.Count, Regulation.Sst.ExpectedShortfall, cells: new[] { "TailCount" });

        // Market risk: the stand-alone ES of each risk type, the market instruments and the
        // market total, less the diversification between the risk types.
        b.Group("Market risk", "The instruments revalued on the simulated market risk factors over one year (Marktrisiko §3).");
        // Collects the references of the nine stand-alone module steps in their listed order, so
        // the diversification formula's {1} to {9} follow this list.
        var marketSum = new List<string>();
        foreach (var (key, label) in new[]
        {
            ("market.equity", "Equity"), ("market.hedge fund", "Hedge funds"), ("market.private equity", "Private equity"),
            ("market.real estate", "Real estate"), ("market.currency", "Currency"), ("market.interest rate", "Interest rates"),
            ("market.spread", "Spreads"), ("market.other", "Other (volatilities, swap spread)"), ("market.participation", "Immaterial participations")
        })
        {
            // Only the participation module uses the participation reference and carries the
            // ParticipationRisk cell. The other modules bind no summary cell and serve only as
            // operands.
            marketSum.Add(Module(b, "sst.m." + key, label, pkg, key,
                key == "market.participation" ? Regulation.Sst.Participations : Regulation.Sst.MarketRisk,
                key == "market.participation" ? new[] { "ParticipationRisk" } : null));
        }

        b.Input("sst.m.instruments", "Market instruments (without participations)", s.MarketInstrumentsRisk, ExplanationFormat.Amount,
            Simulated(s, "ES of the market instruments' change"), Regulation.Sst.MarketRisk, cells: new[] { "MarketInstrumentsRisk" });
        // The derivatives' two methods: the delta terms (the standard model) and the option with
        // the gamma terms (a diagnostic, unless DerivativeGammaTerms includes it).
        if (s.MarketInstrumentsDeltaOnly is { } deltaOnly && s.MarketInstrumentsWithGamma is { } gamma)
        {
            // The delta-only and gamma figures are shown only when both exist. The gamma
            // description states whether GammaTermsIncluded put the gamma terms into the result.
            b.Input("sst.m.deltaonly", "Market instruments, delta terms only", deltaOnly, ExplanationFormat.Amount,
                Simulated(s, "ES of the instruments with the derivatives' linear delta terms (the standard model)"), Regulation.Sst.MarketRisk);
            b.Input("sst.m.gamma", "Market instruments with the derivatives' gamma terms", gamma, ExplanationFormat.Amount,
                Simulated(s, s.GammaTermsIncluded
                    ? "ES with ½ × Γ × move² in each delta risk factor (DerivativeGammaTerms TRUE: in the result)"
                    : "ES with ½ × Γ × move² in each delta risk factor (diagnostic: not in the result)"), Regulation.Sst.MarketRisk);
        }
        // Kept as a reference because both the market diversification and the overall
        // diversification subtract it.
        string marketTotal = b.Input("sst.market", "Market risk", s.MarketRisk, ExplanationFormat.Amount,
            Simulated(s, "ES of the market change (instruments and participations, comonotone)"), Regulation.Sst.MarketRisk,
            cells: new[] { "MarketRisk" });
        // The formula is built from the list's size. With nine modules it is
        // "{0}-({1}+{2}+…+{9})", the market total less the sum of the stand-alone figures. For
        // example, a market risk of 80 against stand-alone figures summing to 110 shows a
        // diversification of −30.
        CanadaExplainerSupport.Derive(b, "sst.m.div", "Market diversification", s.MarketDiversification,
            "{0}-(" + string.Join("+", Enumerable.Range(1, marketSum.Count).Select(i => "{" + i + "}")) + ")",
            new[] { marketTotal }.Concat(marketSum).ToArray(),
            "Market risk − Σ the stand-alone ES of the risk types", "ES(market) − Σ ES(risk types)",
            ExplanationFormat.Amount, Regulation.Sst.MarketRisk, cells: new[] { "MarketDiversification" });

        // Credit risk: the one-factor model for rated positions and the Basel III weights
        // (Kreditrisiko).
        b.Group("Credit risk", "The one-factor model for rated positions and Basel III for the others (Kreditrisiko §2).");
        // The credit figures are shown as separate simulated inputs. The summary does not derive
        // the credit total from them.
        b.Input("sst.c.default", "One-factor model — default", s.CreditDefault, ExplanationFormat.Amount,
            Simulated(s, "ES of the centred default losses"), Regulation.Sst.CreditRisk, cells: new[] { "CreditDefault" });
        b.Input("sst.c.migration", "One-factor model — migration", s.CreditMigration, ExplanationFormat.Amount,
            Simulated(s, "ES of the centred migration losses"), Regulation.Sst.CreditRisk, cells: new[] { "CreditMigration" });
        b.Input("sst.c.merton", "One-factor model", s.CreditOneFactor, ExplanationFormat.Amount,
            Simulated(s, "ES of the one-factor losses"), Regulation.Sst.CreditRisk, cells: new[] { "CreditOneFactor" });
        b.Input("sst.c.rest", "Basel III — other positions", s.CreditBaselRest, ExplanationFormat.Amount,
            Simulated(s, "ES of 8% of the risk-weighted exposure as a centred normal"), Regulation.Sst.Basel, cells: new[] { "CreditBaselRest" });
        b.Input("sst.c.mortgage", "Basel III — mortgages", s.MortgageCapital, ExplanationFormat.Amount,
            "8% × the risk-weighted mortgages (deterministic)", Regulation.Sst.Basel, cells: new[] { "MortgageCapital" });
        b.Input("sst.c.basel", "Basel III", s.CreditBasel, ExplanationFormat.Amount,
            Simulated(s, "ES of the Basel losses"), Regulation.Sst.Basel, cells: new[] { "CreditBasel" });
        // Only the credit total is kept as a reference, for use in the overall diversification.
        string creditTotal = b.Input("sst.credit", "Credit risk", s.CreditRisk, ExplanationFormat.Amount,
            Simulated(s, "ES of the credit losses (one-factor and Basel)"), Regulation.Sst.CreditRisk, cells: new[] { "CreditRisk" });

        // Insurance risk: life + non-life + health, rank-reordered with each other.
        b.Group("Insurance risk", "Life, non-life and health, rank-reordered with each other.");
        b.Input("sst.life", "Life risk", s.LifeRisk, ExplanationFormat.Amount,
            Simulated(s, "ES of the nine life factors (Leben Table 1)"), Regulation.Sst.LifeRisk, cells: new[] { "LifeRisk" });
        b.Text("sst.nl.mode", "Non-life model", s.NonLifeMode, "", Regulation.Sst.NonLifeRisk, cells: new[] { "NonLifeMode" });
        // The non-life expected losses, standard deviation, σ and μ appear only when both μ and σ
        // are present. Otherwise those four cells are left to Cover.
        if (s.NonLifeMu is { } mu && s.NonLifeSigma is { } sigma)
        {
            var eRef = b.Input("sst.nl.e", "Non-life normal losses: expected (discounted)", s.NonLifeExpectedLosses,
                ExplanationFormat.Amount, "Σ PY, CY and URR expected losses, discounted (Non-life lines table)",
                Regulation.Sst.NonLifeRisk, cells: new[] { "NonLifeExpectedLosses" });
            var sdRef = b.Input("sst.nl.sd", "Non-life normal losses: standard deviation", s.NonLifeStandardDeviation,
                ExplanationFormat.Amount, "√(sᵀ R s) over the 45 PY / CY / URR blocks",
                Regulation.Sst.NonLifeRisk, cells: new[] { "NonLifeStandardDeviation" });
            // With the references in the order expected value, then deviation, {1}/{0} is the
            // coefficient of variation. For E = 100 and SD = 20 the CoV is 0.2, ln(1.04) ≈ 0.0392,
            // and σ ≈ 0.198.
            CanadaExplainerSupport.Derive(b, "sst.nl.sigma", "Lognormal σ", sigma,
                "SQRT(LN(1+({1}/{0})^2))", new[] { eRef, sdRef }, "σ = √ln(1 + CoV²)", "σ of the lognormal of the normal block",
                ExplanationFormat.Factor, Regulation.Sst.NonLifeRisk, cells: new[] { "NonLifeSigma" });
            b.Input("sst.nl.mu", "Lognormal μ (Mio. SST currency)", mu, ExplanationFormat.Factor,
                "μ = ln(E in Mio.) − σ² ÷ 2", Regulation.Sst.NonLifeRisk, cells: new[] { "NonLifeMu" });
        }

        b.Input("sst.nonlife", "Non-life risk", s.NonLifeRisk, ExplanationFormat.Amount,
            Simulated(s, "ES of the non-life outcome (normal block and large losses)"), Regulation.Sst.NonLifeRisk, cells: new[] { "NonLifeRisk" });
        b.Input("sst.health", "Health risk", s.HealthRisk, ExplanationFormat.Amount,
            Simulated(s, "ES of individual health (EK) and collective daily allowance (KTG)"), Regulation.Sst.HealthRisk, cells: new[] { "HealthRisk" });
        string insuranceTotal = b.Input("sst.insurance", "Insurance risk", s.InsuranceRisk, ExplanationFormat.Amount,
            Simulated(s, "ES of life + non-life + health after the rank reordering"), Regulation.Sst.Aggregation, cells: new[] { "InsuranceRisk" });

        // ΔRTK, the target capital and the MVM, then the balance sheet and the SST ratio.
        b.Group("Target capital", "ES at 1% of the one-year change in the risk-bearing capital (Art. 35 AVO).");
        // The aggregated figure is the first operand of both the diversification and the
        // with-scenario sum.
        string mic = b.Input("sst.mic", "Market, insurance and credit risk", s.MarketInsuranceCredit, ExplanationFormat.Amount,
            Simulated(s, "ES of market + credit + insurance after the rank reordering with the FINMA correlations"), Regulation.Sst.Aggregation,
            cells: new[] { "MarketInsuranceCredit" });
        // The diversification is the aggregate minus the three stand-alone figures. With an
        // aggregate of 400 and market, insurance and credit of 250, 120 and 90, it is −60.
        CanadaExplainerSupport.Derive(b, "sst.div", "Diversification", s.Diversification, "{0}-{1}-{2}-{3}",
            new[] { mic, marketTotal, insuranceTotal, creditTotal },
            "ES(all) − ES(market) − ES(insurance) − ES(credit)", "ES(all) − the stand-alone ES of market, insurance and credit",
            ExplanationFormat.Amount, Regulation.Sst.Aggregation, cells: new[] { "Diversification" });
        string scen = b.Input("sst.scen", "Scenario impact", s.ScenarioImpact, ExplanationFormat.Amount,
            Simulated(s, "ES with the scenarios − ES without them"), Regulation.Sst.ScenarioAggregation, cells: new[] { "ScenarioImpact" });

        // Calc computes its value here from two summary fields rather than reading a stored
        // figure, and it binds no cell of its own.
        string withScen = b.Calc("sst.withscen", "Market, insurance and credit risk with the scenarios",
            s.MarketInsuranceCredit + s.ScenarioImpact, "{0}+{1}", new[] { mic, scen },
            ExplanationFormat.Amount, "ES without the scenarios + the scenario impact", Regulation.Sst.ScenarioAggregation);
        string efr = b.Input("sst.efr", "Expected financial result", s.ExpectedFinancialResult, ExplanationFormat.Amount,
            "γ × Σ the excess return × the exposure of each asset class (Expected financial result)",
            Regulation.Sst.ExpectedFinancialResult, cells: new[] { "ExpectedFinancialResult" });
        string eir = b.Input("sst.eir", "Expected insurance result", s.ExpectedInsuranceResult, ExplanationFormat.Amount,
            "SST tab ExpectedInsuranceResult, else premiums − costs − the discounted expected claims of the non-life lines and health",
            Regulation.Sst.ExpectedInsuranceResult, cells: new[] { "ExpectedInsuranceResult" });
        // Only the "Life" branch shows the fixed-cost formula in the description. The value itself
        // comes from the package for every branch.
        string runOff = b.Input("sst.runoff", "Run-off difference (SST fixed-cost provision)", s.RunOffDifference, ExplanationFormat.Amount,
            s.Branch == "Life"
                ? "min(CHF 15 Mio. + 0.075% of the assets, CHF 50 Mio.) + RunOffAdjustment"
                : "RunOffAdjustment (the fixed-cost provision applies to life insurers)",
            Regulation.Sst.RunOff, cells: new[] { "RunOffDifference" });
        // The additional-effects item is backed out as AdditionalEffects − RunOffDifference, so
        // run-off plus item reproduces the stored total. A total of 12 with a run-off of 5 gives 7
        // here, and 5 + 7 = 12 below.
        string addlItem = b.Input("sst.addl.item", "Additional effects on the target capital", s.AdditionalEffects - s.RunOffDifference,
            ExplanationFormat.Amount, "SST tab, AdditionalEffectsOnTc", Regulation.Sst.TargetCapital);
        string addl = b.Calc("sst.addl", "Run-off and additional effects", s.AdditionalEffects, "{0}+{1}", [runOff, addlItem],
            ExplanationFormat.Amount, "Run-off difference + other effects", Regulation.Sst.TargetCapital, cells: new[] { "AdditionalEffects" });
        string rak = b.Input("sst.rak", "Risk-absorbing capital maturing within 12 months", s.ValueRak, ExplanationFormat.Amount,
            "SST tab, ValueRak", Regulation.Sst.CapitalInstruments, cells: new[] { "ValueRak" });
        string coc = b.Input("sst.coc", "Cost of capital of the current year", s.CostOfCapitalCurrentYear, ExplanationFormat.Amount,
            s.CostOfCapitalSource, Regulation.Sst.Mvm, cells: new[] { "CostOfCapitalCurrentYear" });
        // The operands, in order, are: with scenarios, expected financial result, expected
        // insurance result, run-off and other effects, maturing RAK, and current-year cost of
        // capital. With 500, 30, 20, 12, 5 and 40 the formula gives 500 − 30 − 20 + 12 + 5 − 40 =
        // 427. The cell "Component:TargetCapital" lets the component branch of the cell lookup
        // land on this step.
        var tcRef = CanadaExplainerSupport.Derive(b, "sst.tc", "Target capital", s.TargetCapital, "{0}-{1}-{2}+{3}+{4}-{5}",
            new[] { withScen, efr, eir, addl, rak, coc }, "ES with the scenarios − expected financial result − expected insurance result + run-off and other effects + maturing RAK − current-year cost of capital",
            Simulated(s, "ES of ΔRTK"), ExplanationFormat.Amount, Regulation.Sst.TargetCapital,
            cells: new[] { "TargetCapital", "DisplayTargetCapital", "Component:TargetCapital" });
        b.GroupResult(tcRef); // the target capital leads the page
        b.Headline(tcRef);

        b.Group("Market value margin", "The cost of the capital of the run-off (Art. 30 Abs. 4 AVO).");
        // The life, non-life and health parts are plain inputs. Only the NHMR part and the MVM
        // total are derived here.
        string mvmLife = b.Input("sst.mvm.life", "Life", s.MvmLife, ExplanationFormat.Amount,
            "6% × Σ D(t + 1) × the life capital of year t (α method; MVM profile)", Regulation.Sst.Mvm, cells: new[] { "MvmLife" });
        string mvmNl = b.Input("sst.mvm.nl", "Non-life", s.MvmNonLife, ExplanationFormat.Amount,
            "SST tab MvmNonLife, else 6% × Σ the decaying non-life capital × DF (decay method, Schaden §3.10)", Regulation.Sst.Mvm, cells: new[] { "MvmNonLife" });
        string mvmHealth = b.Input("sst.mvm.health", "Health", s.MvmHealth, ExplanationFormat.Amount,
            "SST tab MvmHealth, else from the health MVM profile", Regulation.Sst.Mvm, cells: new[] { "MvmHealth" });
        string nhmrF = b.Input("sst.nhmr.f", "NHMR factor", s.NhmrFactor, ExplanationFormat.Percent,
            "6% × (BẼ life + BẼ health + χ BẼ non-life) ÷ Σ BẼ", Regulation.Sst.Nhmr, cells: new[] { "NhmrFactor" });
        string nhmrR = b.Input("sst.nhmr.risk", "Market risk of the run-off (for the NHMR)", s.MarketRiskNonHedgeable, ExplanationFormat.Amount,
            Simulated(s, "ES of the market risk with the participations"), Regulation.Sst.Nhmr, cells: new[] { "MarketRiskNonHedgeable" });
        // The non-hedgeable part is the factor times the run-off market risk: a factor of 6% and a
        // market risk of 200 give 12.
        var nhmrRef = CanadaExplainerSupport.Derive(b, "sst.mvm.nhmr", "Non-hedgeable market risk", s.MvmNonHedgeableMarket, "{0}*{1}",
            new[] { nhmrF, nhmrR }, "NHMR factor × market risk", "NHMR factor × market risk", ExplanationFormat.Amount, Regulation.Sst.Nhmr, cells: new[] { "MvmNonHedgeableMarket" });
        // The MVM adds the same cost-of-capital reference that the target capital subtracts, so
        // one step feeds both. With parts of 30, 20, 5, 12 and 40, the MVM is 107.
        string mvm = CanadaExplainerSupport.Derive(b, "sst.mvm", "Market value margin", s.Mvm, "{0}+{1}+{2}+{3}+{4}", new[] { mvmLife, mvmNl, mvmHealth, nhmrRef, coc },
            "Life + non-life + health + NHMR + the current year's cost of capital", "The MVM of the standard model", ExplanationFormat.Amount, Regulation.Sst.Mvm,
            cells: new[] { "Mvm", "DisplayMvm" });

        b.Group("SST balance sheet and risk-bearing capital", "Market-consistent values on the FINMA curves (Art. 32 AVO).");
        // Also carries "Component:AssetsTotal", so that component row resolves to this step. The
        // reinsurance asset shown next is an "of which" line and is not added again.
        string assets = b.Input("sst.assets", "Assets (market-consistent)", s.AssetsTotal, ExplanationFormat.Amount,
            "Σ of the Assets rows (shared valuation) not excluded, plus the reinsurers' share of the provisions on the FINMA curves", Regulation.Sst.BalanceSheet,
            cells: new[] { "AssetsTotal", "Component:AssetsTotal" });
        b.Input("sst.reins", "of which the reinsurers' share of the provisions", s.ReinsuranceAsset, ExplanationFormat.Amount,
            "The ceded cash flows on the FINMA curves (or the Assets rows that hold it)", Regulation.Sst.BalanceSheet, cells: new[] { "ReinsuranceAsset" });
        // The nine steps of this list are the operands of the liability sum below, in this order.
        // A new liability line enters the formula only if it is added to this list.
        var lineParts = new List<string>
        {
            b.Input("sst.l.prov", "Insurance provisions (best estimate, gross)", s.InsuranceProvisions, ExplanationFormat.Amount,
                "The insurance cash flows on the FINMA curves", Regulation.Sst.BalanceSheet, cells: new[] { "InsuranceProvisions" }),
            b.Input("sst.l.ul", "Unit-linked provisions", s.UnitLinkedProvisions, ExplanationFormat.Amount,
                "The shared value of the unit-linked blocks", Regulation.Sst.BalanceSheet, cells: new[] { "UnitLinkedProvisions" }),
            b.Input("sst.l.ntp", "Non-technical provisions", s.NonTechnicalProvisions, ExplanationFormat.Amount,
                "Other Liabilities rows on that line (SST_BalanceSheetLine)", Regulation.Sst.BalanceSheet, cells: new[] { "NonTechnicalProvisions" }),
            b.Input("sst.l.bonds", "Bonds issued", s.Bonds, ExplanationFormat.Amount,
                "Other Liabilities rows on that line", Regulation.Sst.BalanceSheet, cells: new[] { "Bonds" }),
            b.Input("sst.l.deriv", "Derivative liabilities", s.DerivativeLiabilities, ExplanationFormat.Amount,
                "Derivatives with a negative value", Regulation.Sst.BalanceSheet, cells: new[] { "DerivativeLiabilities" }),
            b.Input("sst.l.dep", "Deposits retained on ceded business", s.DepositsRetained, ExplanationFormat.Amount,
                "Other Liabilities rows on that line", Regulation.Sst.BalanceSheet, cells: new[] { "DepositsRetained" }),
            b.Input("sst.l.other", "Other liabilities", s.OtherLiabilities, ExplanationFormat.Amount,
                "Other Liabilities rows on that line", Regulation.Sst.BalanceSheet, cells: new[] { "OtherLiabilities" }),
            b.Input("sst.l.accrued", "Accrued liabilities", s.AccruedLiabilities, ExplanationFormat.Amount,
                "Other Liabilities rows on that line", Regulation.Sst.BalanceSheet, cells: new[] { "AccruedLiabilities" }),
            b.Input("sst.l.sub", "Subordinated debt", s.SubordinatedDebt, ExplanationFormat.Amount,
                "Other Liabilities rows on that line", Regulation.Sst.BalanceSheet, cells: new[] { "SubordinatedDebt" })
        };
        // Kept out of lineParts, so it is shown for comparison without entering the sum.
        b.Input("sst.l.shared", "Shared best estimate (for comparison)", s.SharedInsuranceProvisions, ExplanationFormat.Amount,
            "The run's best estimate of the insurance blocks (not in the SST balance sheet)", cells: new[] { "SharedInsuranceProvisions" });
        // Plus builds the sum formula for as many operands as the list holds.
        string before = CanadaExplainerSupport.Derive(b, "sst.l.before", "Liabilities before the MVM", s.LiabilitiesBeforeMvm,
            CanadaExplainerSupport.Plus(lineParts.Count), lineParts, "Σ of the liability lines", "Σ of the SST liability lines",
            ExplanationFormat.Amount, Regulation.Sst.BalanceSheet, cells: new[] { "LiabilitiesBeforeMvm" });
        string liab = b.Calc("sst.l.total", "Liabilities (with the MVM)", s.LiabilitiesTotal, "{0}+{1}",
            new[] { before, mvm }, ExplanationFormat.Amount, "Before the MVM + MVM", Regulation.Sst.BalanceSheet, cells: new[] { "LiabilitiesTotal" });
        // The RTK chain follows: assets − liabilities, plus deductions, plus the RAK in core
        // capital, plus supplementary capital. With assets 1000, liabilities 700, deductions −20,
        // core RAK 10 and supplementary 15, the steps give 300, 280, 290 and 305.
        string rtk = b.Calc("sst.rtk.mc", "Market-consistent net assets", s.RtkMarketConsistent, "{0}-{1}",
            new[] { assets, liab }, ExplanationFormat.Amount, "Assets − liabilities", Regulation.Sst.Rtk, cells: new[] { "RtkMarketConsistent", "Component:RtkMarketConsistent" });
        // The next step adds the deductions rather than subtracting them, so the figure carries
        // its own negative sign, as its description shows.
        string ded = b.Input("sst.rtk.ded", "Deductions", s.Deductions, ExplanationFormat.Amount,
            "−(own shares + intangibles + deferred tax on real estate + dividends + capital repayments + other deductions), SST tab",
            Regulation.Sst.Deductions, cells: new[] { "Deductions", "Component:Deductions" });
        string net = b.Calc("sst.rtk.net", "SST net assets", s.NetAssets, "{0}+{1}", new[] { rtk, ded },
            ExplanationFormat.Amount, "Market-consistent net assets + deductions", Regulation.Sst.Rtk, cells: new[] { "NetAssets" });
        string t1 = b.Input("sst.rtk.t1", "Risk-absorbing capital in the core capital", s.Tier1RacCore, ExplanationFormat.Amount,
            "SST tab, Tier1RacCore", Regulation.Sst.CapitalInstruments, cells: new[] { "Tier1RacCore", "Component:Tier1RacCore" });
        string core = b.Calc("sst.rtk.core", "Core capital", s.CoreCapital, "{0}+{1}", new[] { net, t1 },
            ExplanationFormat.Amount, "Net assets + RAK in the core capital", Regulation.Sst.Rtk, cells: new[] { "CoreCapital" });
        string sup = b.Input("sst.rtk.sup", "Supplementary capital", s.SupplementaryCapital, ExplanationFormat.Amount,
            "SST tab, SupplementaryCapital", Regulation.Sst.CapitalInstruments, cells: new[] { "SupplementaryCapital", "Component:SupplementaryCapital" });
        // The RTK also binds "Component:Rtk", and the ratio below divides by the target capital
        // through the references kept from the earlier groups.
        string rtkRef = b.Calc("sst.rtk", "Risk-bearing capital (RTK)", s.Rtk, "{0}+{1}", new[] { core, sup },
            ExplanationFormat.Amount, "Core capital + supplementary capital", Regulation.Sst.Rtk,
            cells: new[] { "Rtk", "DisplayRtk", "Component:Rtk" });

        b.Group("SST ratio", "RTK ÷ target capital (Art. 39 AVO).");
        // A null ratio yields a not-applicable step bound to the same two cells, so both cells
        // resolve either way. A ratio example: 305 ÷ 427 ≈ 0.714.
        if (s.SstRatio is { } ratio)
        {
            b.Calc("sst.ratio", "SST ratio", ratio, "{0}/{1}", new[] { rtkRef, tcRef }, ExplanationFormat.Ratio,
                "RTK ÷ target capital", Regulation.Sst.Ratio, cells: new[] { "SstRatio", "SstRatioDisplay" });
        }
        else
        {
            b.NotApplicable("sst.ratio", "SST ratio", "No ratio: the target capital is not positive (Art. 39 AVO).",
                ExplanationFormat.Ratio, Regulation.Sst.Ratio, cells: new[] { "SstRatio", "SstRatioDisplay" });
        }

        // The zone is shown as text; its thresholds are only described, not recomputed here.
        b.Text("sst.zone", "Zone", s.Zone, "The ratio against 100%, 80% and 33%", Regulation.Sst.Zones, cells: new[] { "Zone" });

        // The reported figures (the SST tab's ExpectedTargetCapital / ExpectedRtk /
        // ExpectedSstRatio), their reconciliation and the tail contributions.
        b.Group("Reported figures and tail contributions", "");
        // The three reported figures are shown together when any one of them exists, and a missing
        // one is passed as null.
        if (s.ExpectedTargetCapital is not null || s.ExpectedRtk is not null || s.ExpectedSstRatio is not null)
        {
            b.Input("sst.exp.tc", "Reported target capital", s.ExpectedTargetCapital, ExplanationFormat.Amount,
                "SST tab, ExpectedTargetCapital", cells: new[] { "ExpectedTargetCapital" });
            b.Input("sst.exp.rtk", "Reported RTK", s.ExpectedRtk, ExplanationFormat.Amount, "SST tab, ExpectedRtk",
                cells: new[] { "ExpectedRtk" });
            b.Input("sst.exp.ratio", "Reported SST ratio", s.ExpectedSstRatio, ExplanationFormat.Ratio,
                "SST tab, ExpectedSstRatio", cells: new[] { "ExpectedSstRatio" });
        }

        // The reconciliation status is shown whether or not reported figures exist.
        b.Text("sst.recon", "Reconciliation", s.ReconciliationStatus, "The calculated figures against the reported ones (within 1%)", cells: new[] { "ReconciliationStatus" });
        // Adds one step per attribution row, with ids taken from its position: sst.attr.0,
        // sst.attr.1 and so on. Labels are cut to 80 characters by Clip. ToList forces the steps
        // to be added before the sum uses them.
        var attrParts = pkg.Attribution.Select((x, i) => b.Input($"sst.attr.{i}", CanadaExplainerSupport.Clip(x.Group + ": " + x.Source, 80),
            x.Amount, ExplanationFormat.Amount, x.Note, Regulation.Sst.Contributions)).ToList();
        if (attrParts.Count > 0)
        {
            // The sum's value is recomputed from the rows' amounts, while the gap below shows the
            // stored AttributionGap. Contributions of 300 and 127 against a target capital of 427
            // give a gap of 0.
            string attrSum = b.Sum("sst.attr.total", "Σ tail contributions", pkg.Attribution.Sum(x => x.Amount),
                attrParts, ExplanationFormat.Amount, null, Regulation.Sst.Contributions);
            b.Calc("sst.attr.gap", "Σ tail contributions − target capital", s.AttributionGap,
                "{0}-{1}", new[] { attrSum, tcRef }, ExplanationFormat.Amount, "Σ contributions − target capital (0 up to rounding)",
                Regulation.Sst.Contributions, cells: new[] { "AttributionGap" });
        }

        // The target-capital components that no input above covers.
        foreach (var x in pkg.Components.Where(x => b.Section.FindByCell("Component:" + x.ComponentId) == null
                                                    && x.Group == "Target capital"))
        {
            // Only "Target capital" components whose "Component:" cell no earlier step binds get a
            // step here. The check runs during enumeration, after all earlier steps exist, and the
            // cell lookup's component branch then finds these steps in the summary instead of
            // building a separate section.
            b.Input("sst.comp." + x.ComponentId, CanadaExplainerSupport.Clip(x.Component, 60), x.Amount, ExplanationFormat.Amount, x.Note,
                Regulation.Sst.TargetCapital, cells: new[] { "Component:" + x.ComponentId });
        }

        // Placed after the components and before the issues, so only the summary cells still
        // unbound at this point are marked not applicable.
        Cover(b, typeof(SstSummary));
        // Information-level issues are skipped, and at most the first twelve of the rest are
        // listed.
        foreach (var issue in pkg.CoverageIssues.Where(x => x.Severity != "Information").Take(12))
        {
            b.Issue(IssueText(issue));
        }

        return b.Build();
    }

    /// <summary>
    /// Formats an issue as "Severity — Area ItemId: Message", dropping the id and its leading space
    /// when the id is blank.
    /// </summary>
    private static string IssueText(CanadaCoverageIssue i) =>
        $"{i.Severity} — {i.Area}{(string.IsNullOrWhiteSpace(i.ItemId) ? string.Empty : " " + i.ItemId)}: {i.Message}";

    /// <summary>
    /// The section of an SST component that the summary section does not cover, explained by its
    /// calculated amount.
    /// </summary>
    private static ExplanationSection ComponentSection(CanadaComponentResult row, ExplanationContext ctx)
    {
        // Used only when the summary section has no step for the component. Its single input binds
        // the Amount cell and leads the page, and a blank note falls back to the group as the
        // description.
        var b = NewBuilder(ctx);
        b.Summary($"SST component: {row.Component} ({row.Group}).");
        b.Group(CanadaExplainerSupport.Clip(row.Group, 80), row.Note);
        b.Headline(b.Input("sst.component", CanadaExplainerSupport.Clip(row.Component, 60), row.Amount, ExplanationFormat.Amount,
            string.IsNullOrWhiteSpace(row.Note) ? row.Group : row.Note, Regulation.Sst.TargetCapital, cells: new[] { "Amount" }));
        return b.Build();
    }

    // ---- The row sections ------------------------------------------------------------

    /// <summary>
    /// The SST treatment of an asset: its treatment and asset-price factor, the fixed-income row
    /// and row currency, the credit model with the rating and position class, its values and its
    /// contribution to ΔRTK.
    /// </summary>
    private static ExplanationSection AssetSection(SstAssetResult x, ExplanationContext ctx)
    {
        // The summary is read only for the simulation counts and seed used in the tail
        // descriptions.
        var s = Package(ctx).Summary;
        var b = NewBuilder(ctx);
        // The label and fixed-income row parts of the sentence appear only when they are
        // non-blank.
        b.Summary($"Asset {x.AssetId} in the SST: {x.Treatment}{(string.IsNullOrWhiteSpace(x.Label) ? string.Empty : " (" + x.Label + ")")}{(string.IsNullOrWhiteSpace(x.SpreadClass) ? String.Empty : ", " + x.RowCurrency + " " + x.SpreadClass + " row")}, credit model {x.CreditModel}; contribution to the target capital {CanadaExplainerSupport.Amount(x.TailContributionTarget)}.");
        b.Group("Treatment in the standard model", x.TreatmentSource);
        // Treatments other than the three named ones cite the delta-terms reference.
        b.Text("a.treatment", "Treatment", x.Treatment, x.TreatmentSource,
            x.Treatment switch
            {
                "Fixed income" => Regulation.Sst.FixedIncome,
                "Asset price" => Regulation.Sst.AssetPrices,
                "Participation" => Regulation.Sst.Participations,
                _ => Regulation.Sst.DeltaTerms
            }, cells: new[] { "Treatment" });
        b.Text("a.label", "Asset-price factor", x.Label, "SST_Label, else from the asset class and the name",
            Regulation.Sst.AssetPrices, cells: new[] { "Label" });
        b.Text("a.class", "Fixed-income row (rating class)", x.SpreadClass, x.ClassSource, Regulation.Sst.FixedIncome, cells: new[] { "SpreadClass" });
        b.Text("a.rowccy", "Row currency", x.RowCurrency, "The template currency of the row (CHF, EUR, USD, GBP, JPY; other currencies by region)", Regulation.Sst.MarketRisk, cells: new[] { "RowCurrency" });
        b.Text("a.efr", "Expected financial result class", x.EfrClass, "SST_EfrClass, else from the treatment", Regulation.Sst.ExpectedFinancialResult, cells: new[] { "EfrClass" });
        b.Text("a.credit", "Credit model", x.CreditModel, "SST_CreditModel, else one-factor for rated debt, Basel for mortgages and other exposures, none for governments", Regulation.Sst.CreditRisk, cells: new[] { "CreditModel" });
        b.Text("a.cp", "Counterparty", x.CounterpartyId, "SST_CounterpartyId, else the issuer group or issuer", Regulation.Sst.CreditRisk, cells: new[] { "CounterpartyId" });
        // A missing rating class becomes a not-applicable step bound to the same cell, so
        // RatingClass resolves either way.
        if (x.RatingClass is { } rc)
        {
            b.Input("a.rating", "Rating class", rc, ExplanationFormat.Count, x.RatingSource, Regulation.Sst.CreditRisk, cells: new[] { "RatingClass" });
        }
        else
        {
            b.NotApplicable("a.rating", "Rating class", "No rating class: not in the one-factor model.", ExplanationFormat.Count, Regulation.Sst.CreditRisk, cells: new[] { "RatingClass" });
        }

        b.Text("a.position", "Position class (LGD)", x.PositionClass, "SST_PositionClass, else from the asset class (Kreditrisiko Table A.6)", Regulation.Sst.CreditRisk, cells: new[] { "PositionClass" });
        // The nullable Migration shows as Yes, No, or a dash when it is unset.
        b.Text("a.migration", "Migration risk", x.Migration is { } migration ? (migration ? "Yes" : "No") : "—", "SST_Migration, else yes for bonds with cash flows", Regulation.Sst.CreditRisk, cells: new[] { "Migration" });

        b.Group("Values", "");
        b.Input("a.mv", "Market value (shared valuation)", x.MarketValue, ExplanationFormat.Amount,
            "The run's valuation of the asset, in the reporting currency", Regulation.Sst.BalanceSheet, cells: new[] { "MarketValue" });
        // The not-applicable reason tells a fixed-income asset without a row apart from an asset
        // held at its market value.
        if (x.SstValue is { } sstValue)
        {
            b.Input("a.sst", "Value in the market model", sstValue, ExplanationFormat.Amount,
                "The bucketed cash flows on the FINMA curve plus the row's implied spread (the row's spread solves its market value)",
                Regulation.Sst.FixedIncome, cells: new[] { "SstValue" });
        }
        else
        {
            b.NotApplicable("a.sst", "Value in the market model", x.Treatment == "Fixed income" ? "Not in a fixed-income row." : "Held at its market value.", ExplanationFormat.Amount, Regulation.Sst.MarketRisk, cells: new[] { "SstValue" });
        }

        if (x.ImpliedSpread is { } spread)
        {
            b.Input("a.spread", "Implied spread of the row", spread, ExplanationFormat.Rate,
                "Solved so that the row's cash flows on the FINMA curve plus the spread equal its market value",
                Regulation.Sst.FixedIncome, cells: new[] { "ImpliedSpread" });
        }
        else
        {
            b.NotApplicable("a.spread", "Implied spread of the row", "Not a fixed-income row.", ExplanationFormat.Rate, Regulation.Sst.FixedIncome, cells: new[] { "ImpliedSpread" });
        }

        // Duration and the risk-weighted exposure get steps only when present; otherwise Cover
        // marks their cells.
        if (x.Duration is { } duration)
        {
            b.Input("a.duration", "Duration", duration, ExplanationFormat.Years, "Modified duration of the shared valuation (delta terms)", Regulation.Sst.DeltaTerms, cells: new[] { "Duration" });
        }

        if (x.RiskWeightedExposure is { } rwa)
        {
            b.Input("a.rwa", "Risk-weighted exposure (Basel III)", rwa, ExplanationFormat.Amount, "Market value × the Basel risk weight (see the note)", Regulation.Sst.Basel,
                note: x.CoverageNote, cells: new[] { "RiskWeightedExposure" });
        }

        b.Group("Contribution to the target capital", "Euler allocation of the expected shortfall: the item's change in the RTK in the worst 1% of outcomes.");
        // The contribution to the market risk is shown but not summed. The target contribution
        // adds only the market part and the credit part.
        b.Input("a.tc.market", "Contribution to the market risk", x.TailContributionMarket, ExplanationFormat.Amount,
            Tail(s, "the item's market change", true), Regulation.Sst.Contributions, cells: new[] { "TailContributionMarket" });
        string mkt = b.Input("a.tc.mkt", "Market part", x.TailContributionMarketInTarget, ExplanationFormat.Amount,
            Tail(s, "the item's market change", false), Regulation.Sst.Contributions, cells: new[] { "TailContributionMarketInTarget" });
        // Basel assets get a fixed description of the mortgage capital or the remainder's
        // allocation. Every other credit model gets the replayed one-factor tail text.
        string credit = b.Input("a.tc.credit", "Credit part", x.TailContributionCredit, ExplanationFormat.Amount,
            x.CreditModel == "Basel"
                ? "Basel: the mortgage capital (8% × RWA) or the remainder's tail mean allocated by risk-weighted exposure"
                : Tail(s, "the position's one-factor default and migration losses (the credit stream replayed)", false),
            Regulation.Sst.CreditRisk, cells: new[] { "TailContributionCredit" });
        // A market part of 3 and a credit part of 1.5 give a contribution of 4.5.
        var tcRef = CanadaExplainerSupport.Derive(b, "a.tc", "Contribution to the target capital", x.TailContributionTarget, "{0}+{1}",
            new[] { mkt, credit }, "Market part + credit part", Tail(s, "the item's change", false), ExplanationFormat.Amount,
            Regulation.Sst.Contributions, cells: new[] { "TailContributionTarget" });
        b.GroupResult(tcRef); // the contribution leads the page
        b.Headline(tcRef);
        // A coverage note is listed as an issue of the section as well as the note on the
        // risk-weighted exposure.
        if (!string.IsNullOrWhiteSpace(x.CoverageNote))
        {
            b.Issue(x.CoverageNote);
        }

        Cover(b, typeof(SstAssetResult));
        return b.Build();
    }

    /// <summary>
    /// The SST valuation of a liability: the shared best estimate, the ceded share (proportional
    /// reinsurance), the value on the FINMA curves, the life projection's scale and shock effects
    /// and the contribution to the target capital.
    /// </summary>
    private static ExplanationSection LiabilitySection(SstLiabilityResult x, ExplanationContext ctx)
    {
        var s = Package(ctx).Summary;
        var b = NewBuilder(ctx);
        // Decides the labels, the groups and which steps follow; an other liability skips the
        // line, the ceded share, the scale and the life exposure.
        bool other = IsOther(x);
        b.Summary(other
            ? $"Other liability {x.LiabilityId} on the SST balance sheet line {x.Business}; contribution to the target capital {CanadaExplainerSupport.Amount(x.TailContributionTarget)}."
            : $"Liability {x.LiabilityId} in the SST: {x.Business}{(string.IsNullOrWhiteSpace(x.Line) ? string.Empty : ", " + x.Line)}; contribution to the target capital {CanadaExplainerSupport.Amount(x.TailContributionTarget)}.");
        b.Group(other ? "Balance sheet line" : "Business and line", x.BusinessSource);
        b.Text("l.business", other ? "SST balance sheet line" : "Business", x.Business, x.BusinessSource, Regulation.Sst.BalanceSheet, cells: new[] { "Business" });
        if (!other)
        {
            b.Text("l.line", "Non-life line", x.Line, "SST_Line, else from the liability class and the name", Regulation.Sst.NonLifeRisk, cells: new[] { "Line" });
        }

        b.Text("l.rowccy", "Row currency", x.RowCurrency, "The template currency of the insurance cash flows", Regulation.Sst.MarketRisk, cells: new[] { "RowCurrency" });

        b.Group("Values", "");
        b.Input("l.be", other ? "Amount (shared valuation)" : "Best estimate (shared valuation)", x.SharedBestEstimate, ExplanationFormat.Amount, "The run's value of the liability", Regulation.Sst.BalanceSheet, cells: new[] { "SharedBestEstimate" });
        if (!other)
        {
            b.Input("l.ceded", "Ceded share (proportional reinsurance)", x.CededShare, ExplanationFormat.Percent,
                "The liability's quota share, surplus or facultative treaty (a longevity swap has no reinsurance asset; its share reduces the life shocks)", Regulation.Sst.BalanceSheet, cells: new[] { "CededShare" });
            b.Input("l.sst", "Best estimate on the FINMA curves (net)", x.SstBestEstimate, ExplanationFormat.Amount,
                "The net cash flows bucketed to years 1–50 and discounted on the FINMA curve of the row currency", Regulation.Sst.BalanceSheet, cells: new[] { "SstBestEstimate" });
            // The scale and the life exposure get steps only when present, and only for insurance
            // liabilities.
            if (x.ModelScale is { } scale)
            {
                b.Input("l.scale", "Scale of the life projection", scale, ExplanationFormat.Factor,
                    string.IsNullOrWhiteSpace(x.ModelScaleNote) ? "Shared best estimate ÷ the projection's present value" : x.ModelScaleNote, Regulation.Sst.LifeRisk, cells: new[] { "ModelScale" });
            }

            if (x.LifeExposure is { } exposure)
            {
                b.Input("l.life", "Σ change in the RTK under the life shocks", exposure, ExplanationFormat.Amount,
                    "Σ over the life factors of the block's change in RTK (Life blocks table)", Regulation.Sst.LifeShocks, cells: new[] { "LifeExposure" });
            }
        }
        else
        {
            // An other liability shows the same SstBestEstimate field, described as its shared
            // value.
            b.Input("l.sst", "Value on the SST balance sheet", x.SstBestEstimate, ExplanationFormat.Amount, "The shared value", Regulation.Sst.BalanceSheet, cells: new[] { "SstBestEstimate" });
        }

        b.Group("Contribution to the target capital", "Euler allocation of the expected shortfall: the item's change in the RTK in the worst 1% of outcomes.");
        // As for assets, this market-risk contribution is outside the sum of parts below.
        b.Input("l.tc.market", "Contribution to the market risk", x.TailContributionMarket, ExplanationFormat.Amount,
            Tail(s, "the cash flows' market change", true), Regulation.Sst.Contributions, cells: new[] { "TailContributionMarket" });
        // The four parts, in order, are the operands of the contribution: market 2, life 1,
        // non-life 0.5 and reinsurance 0.2 give 3.7.
        var parts = new List<string>
        {
            b.Input("l.tc.mkt", "Market part", x.TailContributionMarketInTarget, ExplanationFormat.Amount,
                Tail(s, "the cash flows' market change", false), Regulation.Sst.Contributions, cells: new[] { "TailContributionMarketInTarget" }),
            b.Input("l.tc.life", "Life part", x.TailContributionLife, ExplanationFormat.Amount,
                "Σ over the life factors of the factor's tail contribution × the block's change in RTK under the shock ÷ the factor's exposure", Regulation.Sst.LifeRisk, cells: new[] { "TailContributionLife" }),
            b.Input("l.tc.nl", "Non-life part", x.TailContributionNonLife, ExplanationFormat.Amount,
                "The line's tail contribution (large losses replayed, the normal block by covariance share) × the block's share of the line's cash flows", Regulation.Sst.NonLifeRisk, cells: new[] { "TailContributionNonLife" }),
            b.Input("l.tc.re", "Reinsurance part", x.TailContributionReinsurance, ExplanationFormat.Amount,
                Tail(s, "the reinsurance recoverable's credit losses", false), Regulation.Sst.CreditRisk, cells: new[] { "TailContributionReinsurance" })
        };
        var tcRef = CanadaExplainerSupport.Derive(b, "l.tc", "Contribution to the target capital", x.TailContributionTarget, CanadaExplainerSupport.Plus(parts.Count), parts,
                "Market + life + non-life + reinsurance parts", Tail(s, "the item's change", false), ExplanationFormat.Amount,
                Regulation.Sst.Contributions, cells: new[] { "TailContributionTarget" });
        b.GroupResult(tcRef); // the contribution leads the page
        b.Headline(tcRef);

        // The life factors of the block: shock, base and shocked present value, the value effect
        // on the RTK and whether the effect counts as adverse.
        var blocks = Package(ctx).LifeBlocks.Where(y => Same(y.LiabilityId, x.LiabilityId)).ToList();
        // Blocks are matched to this liability by Same on the id. The table appears only when at
        // least one block exists, and it lists both counted and uncounted blocks.
        if (blocks.Count > 0)
        {
            b.Table(new ExplanationTable
            {
                Title = "Life shocks of the block",
                Columns = new[]
                {
                    new ExplanationTableColumn("Factor", ExplanationFormat.Text),
                    new ExplanationTableColumn("Shock", ExplanationFormat.Text),
                    new ExplanationTableColumn("Base PV", ExplanationFormat.Amount, ctx.ReportingCurrency),
                    new ExplanationTableColumn("Shocked PV", ExplanationFormat.Amount, ctx.ReportingCurrency),
                    new ExplanationTableColumn("Change in RTK", ExplanationFormat.Amount, ctx.ReportingCurrency),
                    new ExplanationTableColumn("Counted", ExplanationFormat.Text)
                },
                Rows = CanadaExplainerSupport.Rows(blocks, y => new object[]
                {
                    y.Factor, y.Shock, y.BasePresentValue, y.ShockedPresentValue, y.ChangeInRtk,
                    y.Counted ? "Yes" : "No"
                }),
                Note = "Change in RTK = −(shocked − base present value) × the scale; a factor counts only in its adverse direction."
            });
        }

        // The coverage note is listed as an issue after the table.
        if (!string.IsNullOrWhiteSpace(x.CoverageNote))
        {
            b.Issue(x.CoverageNote);
        }

        Cover(b, typeof(SstLiabilityResult));
        return b.Build();
    }

    /// <summary>
    /// A trade (derivative or financing transaction): its treatment and market value, the
    /// counterparty credit risk under Basel III and its contribution to the target capital.
    /// </summary>
    private static ExplanationSection TradeSection(SstTradeResult x, ExplanationContext ctx)
    {
        // The summary is read only for the tail descriptions.
        var s = Package(ctx).Summary;
        var b = NewBuilder(ctx);
        b.Summary($"{x.TradeKind} {x.TradeId} ({x.TradeType}) in the SST: {x.Treatment}; contribution to the target capital {CanadaExplainerSupport.Amount(x.TailContributionTarget)}.");
        b.Group("Treatment", x.TreatmentSource);
        // Only a "Forward" treatment cites market risk; every other treatment cites the delta
        // terms.
        b.Text("t.treatment", "Treatment", x.Treatment, x.TreatmentSource, x.Treatment == "Forward" ? Regulation.Sst.MarketRisk : Regulation.Sst.DeltaTerms, cells: new[] { "Treatment" });

        b.Input("t.mv", "Market value (shared valuation)", x.MarketValue, ExplanationFormat.Amount, "The run's valuation of the trade", Regulation.Sst.BalanceSheet, cells: new[] { "MarketValue" });
        b.Group("Counterparty credit risk (Basel III)", "");
        // The counterparty class is optional; without one, Cover marks the CounterpartyClass cell.
        if (x.CounterpartyClass is { } cpClass)
        {
            b.Input("t.class", "Counterparty rating class", cpClass, ExplanationFormat.Count, "SST_CounterpartyRatingClass, else from the counterparty rating", Regulation.Sst.Basel, cells: new[] { "CounterpartyClass" });
        }

        string exposure = b.Input("t.exposure", "Credit exposure", x.CreditExposure, ExplanationFormat.Amount, "Positive replacement value + the add-on (current exposure method) − collateral", Regulation.Sst.Basel, cells: new[] { "CreditExposure" });
        string weight = b.Input("t.rw", "Risk weight", x.RiskWeight, ExplanationFormat.Percent, "SST_RiskWeight, else by the counterparty class (cleared trades at the CCP weight)", Regulation.Sst.Basel, cells: new[] { "RiskWeight" });
        // The risk-weighted exposure is shown as exposure × weight: an exposure of 1,000,000 at a
        // 20% weight gives 200,000.
        CanadaExplainerSupport.Derive(b, "t.rwa", "Risk-weighted exposure", x.RiskWeightedExposure, "{0}*{1}", new[] { exposure, weight },
            "Exposure × risk weight", "Exposure × risk weight", ExplanationFormat.Amount, Regulation.Sst.Basel, cells: new[] { "RiskWeightedExposure" });

        b.Group("Contribution to the target capital", "Euler allocation of the expected shortfall.");
        b.Input("t.tc.market", "Contribution to the market risk", x.TailContributionMarket, ExplanationFormat.Amount, Tail(s, "the trade's market change", true), Regulation.Sst.Contributions, cells: new[] { "TailContributionMarket" });
        string mkt = b.Input("t.tc.mkt", "Market part", x.TailContributionMarketInTarget, ExplanationFormat.Amount, Tail(s, "the trade's market change", false), Regulation.Sst.Contributions, cells: new[] { "TailContributionMarketInTarget" });
        // The credit part always gets the Basel description, whatever the trade's treatment.
        string credit = b.Input("t.tc.credit", "Credit part", x.TailContributionCredit, ExplanationFormat.Amount,
            "The Basel remainder's tail mean allocated by risk-weighted exposure", Regulation.Sst.Basel, cells: new[] { "TailContributionCredit" });
        var tcRef = CanadaExplainerSupport.Derive(b, "t.tc", "Contribution to the target capital", x.TailContributionTarget, "{0}+{1}",
            new[] { mkt, credit }, "Market part + credit part", Tail(s, "the trade's change", false), ExplanationFormat.Amount,
            Regulation.Sst.Contributions, cells: new[] { "TailContributionTarget" });
        b.GroupResult(tcRef); // the contribution leads the page
        b.Headline(tcRef);
        if (!string.IsNullOrWhiteSpace(x.CoverageNote))
        {
            b.Issue(x.CoverageNote);
        }

        Cover(b, typeof(SstTradeResult));
        return b.Build();
    }

    /// <summary>
    /// One SST risk-type module: its stand-alone expected shortfall and, where the type adds up
    /// to ΔRTK (market, credit, life, non-life, health, Basel parts), its contribution to the
    /// target capital.
    /// </summary>
    private static ExplanationSection ModuleSection(SstModuleResult x, ExplanationContext ctx)
    {
        var s = Package(ctx).Summary;
        var b = NewBuilder(ctx);
        // Modules outside the five named types cite the target-capital reference when their key is
        // "deltaRBC", and the aggregation reference otherwise.
        RegulationReference model = x.Module switch
        {
            "Market" => Regulation.Sst.MarketRisk,
            "Credit" => Regulation.Sst.CreditRisk,
            "Life" => Regulation.Sst.LifeRisk,
            "Non-life" => Regulation.Sst.NonLifeRisk,
            "Health" => Regulation.Sst.HealthRisk,
            _ => x.Key == "deltaRBC" ? Regulation.Sst.TargetCapital : Regulation.Sst.Aggregation
        };
        b.Summary($"{x.Module}: {x.Component} — the stand-alone expected shortfall at 1% of its simulated change in the RTK ({x.Key}).");
        b.Group(CanadaExplainerSupport.Clip(x.Module + ": " + x.Component, 80), x.Note);
        string es = b.Input("mod.es", "Expected shortfall (stand-alone)", x.ExpectedShortfall, ExplanationFormat.Amount,
            Simulated(s, "ES of " + x.Key), Regulation.Sst.ExpectedShortfall, cells: new[] { "ExpectedShortfall" });
        // A module without a tail contribution gets a not-applicable step, so the TailContribution
        // cell resolves either way.
        if (x.TailContribution is { } contribution)
        {
            b.Input("mod.tc", "Contribution to the target capital", contribution, ExplanationFormat.Amount,
                Tail(s, "the module's change (" + x.Key + ")", false), Regulation.Sst.Contributions, cells: new[] { "TailContribution" });
        }
        else
        {
            b.NotApplicable("mod.tc", "Contribution to the target capital",
                "Shown for the modules that add up to ΔRTK (market, credit, life, non-life, health, Basel parts).",
                ExplanationFormat.Amount, Regulation.Sst.Contributions, cells: new[] { "TailContribution" });
        }

        // The model reference's title is shown as text, and the reference itself is cited.
        b.Text("mod.ref", "Model", model.Title, "", model);
        // A module's page leads with its stand-alone ES, not with its contribution.
        b.Headline(es);
        Cover(b, typeof(SstModuleResult));
        return b.Build();
    }

    /// <summary>
    /// One row of the market model: the positions, value and implied spread of the row and its
    /// contributions to the market risk and to ΔRTK.
    /// </summary>
    private static ExplanationSection MarketRowSection(SstMarketRowResult x, ExplanationContext ctx)
    {
        var s = Package(ctx).Summary;
        var b = NewBuilder(ctx);
        b.Summary($"Market row: {x.Kind} {x.Currency} {x.Class}.");
        b.Group(CanadaExplainerSupport.Clip($"{x.Kind}: {x.Currency} {x.Class}", 80), x.Note);
        b.Input("mr.positions", "Positions", x.Positions, ExplanationFormat.Count, "Holdings, trades and liability blocks in the row", Regulation.Sst.MarketRisk, cells: new[] { "Positions" });
        // Liabilities appear as negative values in the row's value.
        b.Input("mr.value", "Value", x.Value, ExplanationFormat.Amount, "The row's value in the market model at t = 0 (liabilities negative)", Regulation.Sst.MarketRisk, cells: new[] { "Value" });
        // A missing spread gives a not-applicable step, so ImpliedSpread resolves either way.
        if (x.ImpliedSpread is { } spread)
        {
            b.Input("mr.spread", "Implied spread", spread, ExplanationFormat.Rate,
                "Solved so that the row's cash flows equal its market value", Regulation.Sst.FixedIncome, cells: new[] { "ImpliedSpread" });
        }
        else
        {
            b.NotApplicable("mr.spread", "Implied spread", "Not a fixed-income row.", ExplanationFormat.Rate, Regulation.Sst.FixedIncome, cells: new[] { "ImpliedSpread" });
        }

        b.Input("mr.tc.market", "Contribution to the market risk", x.TailContributionMarket, ExplanationFormat.Amount,
            Tail(s, "the row's market change", true), Regulation.Sst.Contributions, cells: new[] { "TailContributionMarket" });
        // The page leads with the contribution to the target capital; the contribution to the
        // market risk above is shown alongside it.
        string tc = b.Input("mr.tc", "Contribution to the target capital", x.TailContributionTarget, ExplanationFormat.Amount,
            Tail(s, "the row's market change", false), Regulation.Sst.Contributions, cells: new[] { "TailContributionTarget" });
        b.Headline(tc);
        Cover(b, typeof(SstMarketRowResult));
        return b.Build();
    }

    /// <summary>One delta term of the market model (Marktrisiko Table 5): the factor's exposure,
    /// its change per unit and the positions behind it.</summary>
    private static ExplanationSection DeltaTermSection(SstDeltaTermResult x, ExplanationContext ctx)
    {
        var b = NewBuilder(ctx);
        // The position count is written into the summary as given, with "position(s)" covering one
        // or many.
        b.Summary($"Delta term {x.Factor}: the change in value per unit of the factor, summed over {x.Positions} position(s).");
        b.Group(CanadaExplainerSupport.Clip("Delta term " + x.Factor, 80), x.Note);
        string exp = b.Input("dt.exposure", "Exposure", x.Exposure, ExplanationFormat.Amount,
            "Σ of the positions' sensitivities, scaled to the factor's unit (Marktrisiko Table 5)", Regulation.Sst.DeltaTerms, cells: new[] { "Exposure" });
        // A unit of "bp" scales by 0.0001, and any other unit by 0.01. An exposure of 1,000,000
        // gives 100 per bp, or 10,000 per 1%.
        double scale = x.Unit == "bp" ? 0.0001 : 0.01;
        CanadaExplainerSupport.Derive(b, "dt.per", "Change per 1 " + x.Unit, x.ExposurePerUnit,
            x.Unit == "bp" ? "{0}*0.0001" : "{0}*0.01", new[] { exp },
            x.Unit == "bp" ? "Exposure × 1 bp" : "Exposure × 1%", $"Exposure × {scale}",
            ExplanationFormat.Amount, Regulation.Sst.DeltaTerms, cells: new[] { "ExposurePerUnit" });
        b.Input("dt.positions", "Positions", x.Positions, ExplanationFormat.Count, "Positions with a sensitivity to the factor", Regulation.Sst.DeltaTerms, cells: new[] { "Positions" });
        b.Headline(exp);
        Cover(b, typeof(SstDeltaTermResult));
        return b.Build();
    }

    /// <summary>One life factor (Leben Table 1): the modelled change in the RTK under the shock
    /// (the 0.5% quantile), its addition from the SST tab, the standard deviation the ES assumes
    /// and the factor's contribution to ΔRTK.</summary>
    private static ExplanationSection LifeFactorSection(SstLifeFactorResult x, ExplanationContext ctx)
    {
        var package = Package(ctx);
        var s = package.Summary;
        var b = NewBuilder(ctx);
        b.Summary($"Life factor {x.Factor}: the change in the RTK under the shock ({x.Shock}) is its 0.5% quantile; σ = |exposure| ÷ 2.576.");
        b.Group(CanadaExplainerSupport.Clip("Life factor " + x.Factor, 80), x.Note);

        // Takes only the blocks of the same factor, matched exactly, that are counted. Step ids
        // follow their position in that filtered list: lf.b0, lf.b1 and so on.
        var blockRefs = package.LifeBlocks.Where(y => y.Factor == x.Factor && y.Counted)
            .Select((y, i) => b.Input($"lf.b{i}", CanadaExplainerSupport.Clip("Block " + y.LiabilityId, 60), y.ChangeInRtk, ExplanationFormat.Amount,
            "Change in RTK of the block under the shock (Life blocks table)", Regulation.Sst.LifeShocks)).ToList();
        // With at least one counted block, the modelled change is derived as their sum. Without
        // any, it is a plain input, so the Modelled cell is bound either way.
        string modelled = blockRefs.Count > 0
            ? CanadaExplainerSupport.Derive(b, "lf.modelled", "Modelled change in RTK", x.Modelled,
                CanadaExplainerSupport.Plus(blockRefs.Count), blockRefs, "Σ over the blocks", "Σ over the blocks (Life blocks table)",
                ExplanationFormat.Amount, Regulation.Sst.LifeShocks, cells: new[] { "Modelled" })
            : b.Input("lf.modelled", "Modelled change in RTK", x.Modelled, ExplanationFormat.Amount,
                "No projected block carries the factor", Regulation.Sst.LifeShocks, cells: new[] { "Modelled" });
        string addition = b.Input("lf.addition", "Addition (SST tab)", x.Addition, ExplanationFormat.Amount,
            "SST tab, LifeAddition item of " + x.Factor, Regulation.Sst.LifeRisk, cells: new[] { "Addition" });
        // The exposure is the modelled change plus the SST-tab addition: −200 and −57.58 give
        // −257.58.
        string exposure = b.Calc("lf.exposure", "Exposure (0.5% quantile)", x.Exposure,
            "{0}+{1}", new[] { modelled, addition }, ExplanationFormat.Amount, "Modelled + addition",
            Regulation.Sst.LifeRisk, cells: new[] { "Exposure" });

        // σ is the absolute exposure divided by the 99.5% normal quantile. An exposure of −257.58
        // gives σ ≈ 100.
        CanadaExplainerSupport.Derive(b, "lf.sigma", "σ of the factor", x.Sigma, "ABS({0})/2.5758293035489004",
            new[] { exposure }, "|exposure| ÷ Φ⁻¹(99.5%)", "|exposure| ÷ 2.576",
            ExplanationFormat.Amount, Regulation.Sst.LifeRisk, cells: new[] { "Sigma" });
        // The stand-alone ES refers to the simulated module key "life." plus the factor.
        b.Input("lf.es", "Stand-alone ES", x.StandaloneEs, ExplanationFormat.Amount, Simulated(s, "ES of life." + x.Factor), Regulation.Sst.ExpectedShortfall, cells: new[] { "StandaloneEs" });
        b.Input("lf.blocks", "Blocks", x.Blocks, ExplanationFormat.Count, "Projected blocks with the factor", Regulation.Sst.LifeShocks, cells: new[] { "Blocks" });
        string tc = b.Input("lf.tc", "Contribution to the target capital", x.TailContribution, ExplanationFormat.Amount,
            Tail(s, "life." + x.Factor), Regulation.Sst.Contributions, cells: new[] { "TailContribution" });
        b.Headline(tc);
        Cover(b, typeof(SstLifeFactorResult));
        return b.Build();
    }

    /// <summary>One projected block under a life factor (the Life blocks table): the base and
    /// shocked present value of the block's cash flows on the SST curve and the value effect on
    /// the RTK with its scale to the shared best estimate.</summary>
    private static ExplanationSection LifeBlockSection(SstLifeBlockResult x, ExplanationContext ctx)
    {
        var b = NewBuilder(ctx);
        b.Summary($"Life block {x.LiabilityId} under the {x.Factor} shock ({x.Shock}).");
        b.Group(CanadaExplainerSupport.Clip(x.LiabilityId + ": " + x.Factor, 80), x.Note);
        b.Input("lb.base", "Base present value", x.BasePresentValue, ExplanationFormat.Amount,
            "The block's annual projection on the SST curve (guaranteed benefits, expenses, premiums)", Regulation.Sst.LifeShocks, cells: new[] { "BasePresentValue" });
        b.Input("lb.shocked", "Shocked present value", x.ShockedPresentValue, ExplanationFormat.Amount,
            $"The projection with the {x.Factor} shock ({x.Shock})", Regulation.Sst.LifeShocks, cells: new[] { "ShockedPresentValue" });
        // An uncounted block's description adds that it is not counted because its direction is
        // favourable.
        string change = b.Input("lb.change", "Change in RTK", x.ChangeInRtk, ExplanationFormat.Amount,
            "−(shocked − base) × the block's scale to the shared best estimate" + (x.Counted ? string.Empty : "; not counted (favourable direction)"),
            Regulation.Sst.LifeShocks, cells: new[] { "ChangeInRtk" });
        b.Headline(change);
        Cover(b, typeof(SstLifeBlockResult));
        return b.Build();
    }

    /// <summary>The per-line SST detail (Schaden): the PY / CY / URR normal block, the inflation
    /// shock, the large losses (Poisson–Pareto), the expected technical result and the line's
    /// contribution to the target capital.</summary>
    private static ExplanationSection NonLifeLineSection(SstNonLifeLineResult x, ExplanationContext ctx)
    {
        var s = Package(ctx).Summary;
        var b = NewBuilder(ctx);
        // The threshold is formatted with at most two decimals, so 1 shows as "1" and 2.5 as
        // "2.5".
        b.Summary($"Non-life line {x.Line} ({x.Code}): normal losses (PY, CY, URR) and large losses above {x.Threshold:0.##} Mio. CHF.");
        b.Group(CanadaExplainerSupport.Clip(x.Line, 80), x.Source);
        b.Input("nl.threshold", "Large-loss threshold (Mio. CHF)", x.Threshold, ExplanationFormat.Number,
            "SST tab Threshold, else 1", Regulation.Sst.NonLifeLargeLosses, cells: new[] { "Threshold" });

        // These inputs show the package's stored figures. The formulas in their descriptions are
        // explanations only and are not recomputed here.
        b.Input("nl.py", "PY reserves (undiscounted)", x.PyReserves, ExplanationFormat.Amount,
            "The line's non-life blocks or the SST tab", Regulation.Sst.NonLifeRisk, cells: new[] { "PyReserves" });
        b.Input("nl.pyd", "PY reserves (discounted)", x.PyDiscounted, ExplanationFormat.Amount,
            "× the PV factor of the reserve pattern", Regulation.Sst.NonLifeRisk, cells: new[] { "PyDiscounted" });
        b.Input("nl.pycov", "PY CoV (with the inflation shock)", x.PyCov, ExplanationFormat.Percent,
            "√(random² + parameter² + model²), shocked by σ_Z", Regulation.Sst.NonLifeRisk, cells: new[] { "PyCov" });
        b.Input("nl.cy", "CY expected normal losses (discounted)", x.CyExpected, ExplanationFormat.Amount,
            "ExpectedNormalLosses × the PV factor of the CY pattern", Regulation.Sst.NonLifeRisk, cells: new[] { "CyExpected" });
        b.Input("nl.cycov", "CY CoV", x.CyCov, ExplanationFormat.Percent,
            "√((single² + 1) ÷ n + parameter²), shocked by σ_Z", Regulation.Sst.NonLifeRisk, cells: new[] { "CyCov" });
        b.Input("nl.urr", "URR expected losses (discounted)", x.UrrExpected, ExplanationFormat.Amount,
            "UrrLosses × the PV factor of the URR pattern", Regulation.Sst.NonLifeRisk, cells: new[] { "UrrExpected" });
        b.Input("nl.urrcov", "URR CoV", x.UrrCov, ExplanationFormat.Percent,
            "The CY parameter CoV, shocked by σ_Z", Regulation.Sst.NonLifeRisk, cells: new[] { "UrrCov" });
        b.Input("nl.infl", "1 + F (inflation shock)", x.InflationFactor, ExplanationFormat.Factor,
            "Σ β f DF ÷ Σ β DF on the PY pattern", Regulation.Sst.NonLifeRisk, cells: new[] { "InflationFactor" });
        b.Input("nl.sd", "Standard deviation of the normal block", x.StandardDeviation, ExplanationFormat.Amount,
            "√ of the line's PY, CY and URR variances with their correlations", Regulation.Sst.NonLifeRisk, cells: new[] { "StandardDeviation" });

        b.Input("nl.lambda", "Large-loss frequency λ", x.LargeLossFrequency, ExplanationFormat.Number,
            "SST tab, else the FINMA large-loss share × claims × (0.5 ÷ threshold)^α",
            Regulation.Sst.NonLifeLargeLosses, cells: new[] { "LargeLossFrequency" });
        b.Input("nl.alpha", "Pareto α", x.LargeLossAlpha, ExplanationFormat.Number,
            "SST tab, else the FINMA default of the line and threshold", Regulation.Sst.NonLifeLargeLosses, cells: new[] { "LargeLossAlpha" });
        b.Input("nl.large", "Expected large losses (discounted)", x.LargeLossMean, ExplanationFormat.Amount,
            "λ × the mean Pareto loss (capped at the PML) × (1 − ceded share) × the PV factor",
            Regulation.Sst.NonLifeLargeLosses, cells: new[] { "LargeLossMean" });
        b.Input("nl.eir", "Expected technical result", x.ExpectedResult, ExplanationFormat.Amount,
            "Premium − costs − expected claims (normal and large, discounted) − other items",
            Regulation.Sst.ExpectedInsuranceResult, cells: new[] { "ExpectedResult" });
        // The line's contribution leads the page.
        string tc = b.Input("nl.tc", "Contribution to the target capital", x.TailContribution, ExplanationFormat.Amount,
            Tail(s, "the line's large losses (replayed) plus its covariance share of the normal block"), Regulation.Sst.Contributions,
            cells: new[] { "TailContribution" });
        b.Headline(tc);
        // The line's note is also listed as an issue.
        if (!string.IsNullOrWhiteSpace(x.Note))
        {
            b.Issue(x.Note);
        }

        Cover(b, typeof(SstNonLifeLineResult));
        return b.Build();
    }

    /// <summary>One counterparty's contribution to the one-factor credit model: its rating class,
    /// positions and the split of its tail-mean contribution into defaults and migrations.</summary>
    private static ExplanationSection CounterpartySection(SstCounterpartyResult x, ExplanationContext ctx)
    {
        var s = Package(ctx).Summary;
        var b = NewBuilder(ctx);
        b.Summary($"Counterparty {x.CounterpartyId} in the one-factor model: rating class {x.RatingClass}, {x.Positions} position(s).");
        b.Group(CanadaExplainerSupport.Clip("Counterparty " + x.CounterpartyId, 80), x.Note);
        // The rating class is shown with the Count format, since it is a class number.
        b.Input("cp.class", "Rating class", x.RatingClass, ExplanationFormat.Count, "The market-value-weighted default probability of its positions, mapped to the nearest class (Kreditrisiko §3.1)", Regulation.Sst.CreditRisk, cells: new[] { "RatingClass" });
        b.Input("cp.positions", "Positions", x.Positions, ExplanationFormat.Count, "One-factor positions of the counterparty", Regulation.Sst.CreditRisk, cells: new[] { "Positions" });
        b.Input("cp.mv", "Market value", x.MarketValue, ExplanationFormat.Amount, "Σ of the positions' market values", Regulation.Sst.CreditRisk, cells: new[] { "MarketValue" });
        string d = b.Input("cp.default", "Contribution through default", x.TailContributionDefault, ExplanationFormat.Amount, Tail(s, "the default losses"), Regulation.Sst.Contributions, cells: new[] { "TailContributionDefault" });
        string m = b.Input("cp.migration", "Contribution through migration", x.TailContributionMigration, ExplanationFormat.Amount, Tail(s, "the migration losses"), Regulation.Sst.Contributions, cells: new[] { "TailContributionMigration" });
        // The total is computed here from the two stored parts and binds no cell. A default part
        // of 2 and a migration part of 0.5 give 2.5, and the page leads with it.
        string tc = b.Calc("cp.total", "Contribution to the target capital", x.TailContributionDefault + x.TailContributionMigration, "{0}+{1}", new[] { d, m },
            ExplanationFormat.Amount, "Default + migration", Regulation.Sst.Contributions);
        b.Headline(tc);
        Cover(b, typeof(SstCounterpartyResult));
        return b.Build();
    }

    /// <summary>One scenario: the entered effect, the market part, the effect that enters the ES,
    /// its probability and its contribution (Szenarien and the scenario aggregation).</summary>
    private static ExplanationSection ScenarioSection(SstScenarioResult x, ExplanationContext ctx)
    {
        var s = Package(ctx).Summary;
        var b = NewBuilder(ctx);
        // " (not aggregated)" is appended for scenarios that do not enter the aggregation.
        b.Summary($"Scenario {x.Label} {x.Name}: effect on the RTK {CanadaExplainerSupport.Amount(x.Effect)}, probability {CanadaExplainerSupport.Percent(x.Probability)}{(x.Aggregated ? string.Empty : " (not aggregated)")}.");
        b.Group(CanadaExplainerSupport.Clip(x.Label + " " + x.Name, 80), x.Note);
        string entered = b.Input("sc.entered", "Effect entered", x.EnteredEffect, ExplanationFormat.Amount,
            "SST tab, Scenarios section (negative = loss)", Regulation.Sst.ScenarioDefinitions, cells: new[] { "EnteredEffect" });
        string market = b.Input("sc.market", "Market part", x.MarketEffect, ExplanationFormat.Amount,
            "The scenario's market shocks valued by the market model", Regulation.Sst.ScenarioDefinitions, cells: new[] { "MarketEffect" });
        // The effect is shown as entered plus market part: −50 and −20 give −70.
        b.Calc("sc.effect", "Effect on the RTK", x.Effect, "{0}+{1}", new[] { entered, market },
            ExplanationFormat.Amount, "Entered + market part", Regulation.Sst.ScenarioAggregation, cells: new[] { "Effect" });
        b.Input("sc.p", "Probability", x.Probability, ExplanationFormat.Percent, "SST tab, else the FINMA probability", Regulation.Sst.ScenarioAggregation, cells: new[] { "Probability" });
        // The scenario's contribution leads the page.
        string tc = b.Input("sc.tc", "Contribution to the target capital", x.TailContribution, ExplanationFormat.Amount,
            Tail(s, "the scenario's effect where it is drawn"), Regulation.Sst.Contributions, cells: new[] { "TailContribution" });
        b.Headline(tc);
        Cover(b, typeof(SstScenarioResult));
        return b.Build();
    }

    /// <summary>One year of the SST's MVM profile (Art. 30 Abs. 4 / Schaden §3.10 / Leben §5): the
    /// life, non-life and health capital, the profile's run-off ratio to year 1 and the discount
    /// factor.</summary>
    private static ExplanationSection MvmYearSection(SstMvmYearResult x, ExplanationContext ctx)
    {
        var b = NewBuilder(ctx);
        b.Summary($"MVM profile, year {x.Year}: the capital of the run-off in that year.");
        b.Group($"Year {x.Year}", "");
        b.Input("mvm.life", "Life capital", x.LifeCapital, ExplanationFormat.Amount,
            "√(αᵀ Σ α) × 2.665 with the factors' run-off α (Leben §5)", Regulation.Sst.Mvm, cells: new[] { "LifeCapital" });
        b.Input("mvm.nl", "Non-life capital", x.NonLifeCapital, ExplanationFormat.Amount, "The decaying non-life ES (Schaden §3.10)", Regulation.Sst.Mvm, cells: new[] { "NonLifeCapital" });
        b.Input("mvm.health", "Health capital", x.HealthCapital, ExplanationFormat.Amount, "The health MVM profile", Regulation.Sst.Mvm, cells: new[] { "HealthCapital" });
        // The total is a stored figure, and its description notes that the life capital is shifted
        // by one year.
        string total = b.Input("mvm.total", "Total capital", x.Total, ExplanationFormat.Amount,
            "Non-life + health + life of the previous year (the life profile is shifted by one year)", Regulation.Sst.Mvm, cells: new[] { "Total" });
        b.Input("mvm.runoff", "Run-off ratio to year 1", x.RunOff, ExplanationFormat.Factor,
            "The merged profile ÷ its first year (computeMVMCashflows)", Regulation.Sst.Nhmr, cells: new[] { "RunOff" });
        b.Input("mvm.df", "Discount factor", x.DiscountFactor, ExplanationFormat.Factor,
            "exp(−r(t + 1) × (t + 1)) on the SST curve", Regulation.Sst.RiskFreeCurves, cells: new[] { "DiscountFactor" });
        b.Headline(total);
        Cover(b, typeof(SstMvmYearResult));
        return b.Build();
    }

    /// <summary>One source of the target capital's attribution: its aggregate group and its
    /// contribution to ΔRTK.</summary>
    private static ExplanationSection AttributionSection(SstAttributionResult x, ExplanationContext ctx)
    {
        var s = Package(ctx).Summary;
        var b = NewBuilder(ctx);
        b.Summary($"{x.Group}: {x.Source} — its contribution to the target capital.");
        b.Group(CanadaExplainerSupport.Clip(x.Group + ": " + x.Source, 80), x.Note);
        // Rows of the "Deterministic" group are described as constants whose contribution is their
        // amount; every other group gets the tail text, with its source lower-cased.
        string amount = b.Input("attr.amount", "Contribution to the target capital", x.Amount, ExplanationFormat.Amount,
            x.Group == "Deterministic" ? "A constant part of ΔRTK: its contribution is its amount" : Tail(s, x.Source.ToLowerInvariant()), Regulation.Sst.Contributions,
            cells: new[] { "Amount" });
        b.Headline(amount);
        Cover(b, typeof(SstAttributionResult));
        return b.Build();
    }
}
