/*
 * Builds the Solvency II explanation steps for one item: its allocated share of market
 * concentration charges, its standalone market charge, the counterparty charge of a qualifying
 * residential mortgage, review issues, and a separate section for holdings that are owned only
 * through funds. The Add methods write into a caller's ExplanationBuilder: each opens a group,
 * adds input and derived steps under string keys, closes with GroupResult and returns the result
 * key where one is needed. Derived steps refer to earlier step keys through {0}, {1} placeholders,
 * so every input must be added before the step that uses it. Figures are read from the precomputed
 * results in the context.
 */
using MimeNo.Models;

namespace MimeNo.Engine.Explanations;

public sealed partial class AlvirioExplainer : IItemExplainer, ICellExplainer
{
    #region Solvency II explanations

    /// <summary>
    /// Returns the key of the concentration total step. Only issuer groups holding an allocation
    /// for this asset are explained; when referenceId is null, allocations under any reference id
    /// count.
    /// </summary>
    private static string AddConcentration(ExplanationBuilder b, string assetId, double capital,
        ExplanationContext context, IReadOnlyList<string> cells, string denominatorKey,
        IReadOnlyList<string> percentCells, string? referenceId = null)
    {
        b.Group("Market risk concentration", "Excess exposure to an issuer group over the threshold × factor, shared between the group's holdings in proportion to exposure (Art 182–187).");

        var result = context.Results.Concentration;
        // Groups keep their order in Exposures, and at most the first ten are taken.
        var groups = result.Exposures
            .Select(g => (Group: g,
                Allocations: g.AssetAllocations.Where(a => Same(a.AssetId, assetId)
                    && (referenceId == null || Same(a.ReferenceId, referenceId))).ToList()))
            .Where(x => x.Allocations.Count > 0)
            .Take(10)
            .ToList();

        string total;
        // With no matching group, the total is a plain input that still carries the item's capital
        // and its cells.
        if (groups.Count == 0)
        {
            total = b.Input("alvirio.conc", "Concentration charge (allocated)", capital, ExplanationFormat.Amount,
                "No issuer group of this item exceeds its concentration threshold", Regulation.Alvirio.Concentration, cells: cells);
        }
        else
        {
            // The assets base is shared by every group's excess step, so it is added once, before
            // the loop.
            var assetsBase = b.Input("alvirio.conc.base", "Assets in the concentration base", result.AssetsBase,
                ExplanationFormat.Amount,
                "Positive values of all assets, looking through funds, excluding exempt exposures", Regulation.Alvirio.Concentration);
            var shares = new List<string>();
            for (var i = 0; i < groups.Count; i++)
            {
                var (g, allocations) = groups[i];
                // Step keys must be unique within the builder, so every group gets its own prefix
                // built from its position, for example "alvirio.conc.g0.exposure".
                var key = "alvirio.conc.g" + i.ToString(Inv) + ".";
                // A blank issuer group name falls back to the issuer.
                var name = string.IsNullOrWhiteSpace(g.IssuerGroup) ? g.Issuer : g.IssuerGroup;
                var exposure = b.Input(key + "exposure", Clip("Group exposure: " + name, MaxSumItems), g.Exposure,
                    ExplanationFormat.Amount, "Sum of the positive values of the group's holdings (" + Plain(g.Treatment) + ")",
                    Regulation.Alvirio.Concentration);
                var threshold = b.Input(key + "threshold", Clip("Threshold: " + name, MaxSumItems), g.Threshold,
                    ExplanationFormat.Percent, "Concentration threshold for weighted CQS " + g.WeightedCqs.ToString(Inv) + ": " + Plain(g.Rule),
                    Regulation.Alvirio.Concentration);
                // Example: exposure 30, base 1,000 and threshold 2% give 30 − 20 = 10. An exposure
                // of 15 would give MAX(0, −5) = 0.
                var excess = Derive(b, key + "excess", Clip("Excess exposure: " + name, MaxSumItems), g.ExcessExposure,
                    "MAX(0,{0}-{1}*{2})", [exposure, assetsBase, threshold], ExplanationFormat.Amount,
                    "Exposure − assets × threshold, not below zero", "Excess exposure of the issuer group", Regulation.Alvirio.Concentration);
                var factor = b.Input(key + "factor", Clip("Concentration factor: " + name, MaxSumItems), g.RiskFactor,
                    ExplanationFormat.Percent, "Concentration risk factor for the group's weighted credit quality step: " + Plain(g.Rule),
                    Regulation.Alvirio.Concentration);
                // Example: an excess of 10 and a factor of 12% give a group charge of 1.2.
                var charge = Derive(b, key + "charge", Clip("Group charge: " + name, MaxSumItems), g.Capital,
                    "{0}*{1}", [excess, factor], ExplanationFormat.Amount,
                    "Excess exposure × factor", "Concentration charge of the issuer group", Regulation.Alvirio.Concentration);
                // The item's exposure is summed because the item can have several allocations in
                // one group, for example under different reference ids when referenceId is null.
                var own = b.Input(key + "own", Clip("This item's exposure in: " + name, MaxSumItems),
                    allocations.Sum(x => x.Exposure), ExplanationFormat.Amount,
                    "Positive value of this item's holdings in the group", Regulation.Alvirio.Concentration);
                // Pro-rata share. With charge 1.2, own exposure 6 and group exposure 30, this
                // gives 1.2 × 6 ÷ 30 = 0.24. The value shown is the sum of the precomputed
                // AllocatedCapital figures.
                shares.Add(Derive(b, key + "share", Clip("Allocated charge: " + name, MaxSumItems), allocations.Sum(x => x.AllocatedCapital),
                    "{0}*{1}/{2}", [charge, own, exposure], ExplanationFormat.Amount,
                    "Group charge × item exposure ÷ group exposure", "Allocated share of the group charge", Regulation.Alvirio.Concentration));
            }

            // Placeholders gets the share count and "+", so the total step refers to every share
            // key collected in the loop. The note states that this sum differs from the portfolio
            // charge.
            total = Derive(b, "alvirio.conc", "Concentration charge (allocated)", capital, Placeholders(shares.Count, "+"), shares,
                ExplanationFormat.Amount,
                "Sum of the allocated group charges", "Concentration charge allocated to this item", Regulation.Alvirio.Concentration,
                cells,
                note: "Allocation for investigation: the portfolio charge is √(sum of squared group charges), not the sum of allocations.");
            // The table repeats each listed group's figures in one row, next to the amount
            // allocated to this item.
            b.Table(new ExplanationTable
            {
                Title = "Issuer groups of this item",
                Columns =
                [
                    new("Issuer group", ExplanationFormat.Text),
                    new("Group exposure", ExplanationFormat.Amount, b.Currency),
                    new("Threshold", ExplanationFormat.Percent),
                    new("Excess", ExplanationFormat.Amount, b.Currency),
                    new("Factor", ExplanationFormat.Percent),
                    new("Group charge", ExplanationFormat.Amount, b.Currency),
                    new("Allocated to this item", ExplanationFormat.Amount, b.Currency)
                ],
                Rows = groups.Select(x => TableRow(
                    string.IsNullOrWhiteSpace(x.Group.IssuerGroup) ? x.Group.Issuer : x.Group.IssuerGroup,
                    x.Group.Exposure, x.Group.Threshold, x.Group.ExcessExposure, x.Group.RiskFactor, x.Group.Capital,
                    x.Allocations.Sum(l => l.AllocatedCapital))).ToList()
            });
        }

        // With no denominator key, the percentage step is left out.
        if (denominatorKey != null)
        {
            PercentStep(b, "alvirio.conc.pct", "Concentration charge as % of |value|", total, denominatorKey, "value", percentCells);
        }

        b.GroupResult(total);
        return total;
    }

    /// <summary>
    /// Builds a single step that aggregates the item's market module charges through the
    /// correlation matrix for the binding interest direction, then shows the relevant part of that
    /// matrix. A null direction becomes an empty string when the matrix is looked up.
    /// </summary>
    private static string AddStandalone(ExplanationBuilder b, string key, ExplanationContext context, string direction,
        IReadOnlyList<(string Module, int Index)> modules, double value, IReadOnlyList<string> cells)
    {
        var matrix = SolvencyCalculationEngine.MarketCorrelationMatrix(context.Run, direction ?? string.Empty);
        // Each module supplies a matrix index and a label. The labels are passed where other
        // Derive calls take step keys, so they must match steps already in the builder.
        var indexes = modules.Select(x => x.Index).ToList();
        var labels = modules.Select(x => x.Module).ToList();
        var result = Derive(b, key, "Standalone market charge", value, Aggregation(matrix, indexes), labels,
            ExplanationFormat.Amount, "√(Σ correlation × charge i × charge j)", "Standalone market charge of this item",
            Regulation.Alvirio.MarketModule, cells,
            note: "Not additive across holdings: the portfolio market charge aggregates the module totals.");
        // The table is limited to the modules given by indexes.
        b.Table(MatrixTable("Market correlation matrix (" + DirectionWords(direction) + " interest shock binds)", MarketModules, matrix, indexes,
            "Scalar parameters may override individual correlations (\"Corr.*\" rows)."));
        b.GroupResult(result);
        return result;
    }

    /// <summary>
    /// Adds a group only when the asset is a qualifying mortgage and a computed exposure exists for
    /// its id. Otherwise the method returns without writing anything.
    /// </summary>
    private static void AddQualifyingMortgageCounterparty(ExplanationBuilder b, AssetInput input, ExplanationContext context)
    {
        if (!AlvirioQualifyingMortgages.IsQualifying(input))
        {
            return;
        }

        // Exposures are computed over the whole run, and the first one whose asset id matches is
        // used.
        var exposure = AlvirioQualifyingMortgages.Exposures(context.Run, context.Results.Assets)
            .FirstOrDefault(x => Same(x.AssetId, input.Id));
        if (exposure == null)
        {
            return;
        }

        b.Group("Counterparty default risk (qualifying residential mortgage)",
            "A qualifying residential mortgage loan is a type 2 counterparty default exposure and is outside spread risk and market concentration (Art 189(3)): 15% of the loss given default, max(0, loan − 80% × property value) (Art 192(2), Art 202).");
        var currencyCode = Code(exposure.Currency);
        // The loan is in reporting currency. The property value stays in its local currency,
        // tagged with its code, and the exchange rate step converts it inside the formula.
        var loan = b.Input("alvirio.qm.loan", "Loan value", exposure.LoanValue, ExplanationFormat.Amount,
            "Solvency II value of the loan in reporting currency (see the Valuation section)", Regulation.Alvirio.CounterpartyMortgage);
        var property = b.Input("alvirio.qm.property", "Residential property value", exposure.PropertyValueLocal, ExplanationFormat.Amount,
            Plain(exposure.PropertySource) + " (risk-adjusted value of the mortgage)", Regulation.Alvirio.CounterpartyLgd,
            unit: currencyCode);
        var fx = b.Input("alvirio.qm.fx", "Exchange rate to reporting currency", exposure.FxRate, ExplanationFormat.Factor,
            FxSource(currencyCode, b.Currency));
        // The 80% share is a fixed constant, not a value read from the exposure.
        var share = b.Input("alvirio.qm.share", "Share of the property value recognised", 0.8, ExplanationFormat.Percent,
            "Art 192(2): 80% of the risk-adjusted value of the mortgage", Regulation.Alvirio.CounterpartyLgd);
        // Example: loan 200, property 220 at rate 1 gives 200 − 0.8 × 220 = 24. A property value
        // of 300 gives 0.
        var lgd = Derive(b, "alvirio.qm.lgd", "Loss given default", exposure.Lgd, "MAX(0,{0}-{1}*{2}*{3})", [loan, share, property, fx],
            ExplanationFormat.Amount, "max(0, loan − 80% × property value × exchange rate)",
            "Loss given default of the loan", Regulation.Alvirio.CounterpartyLgd);
        var factor = b.Input("alvirio.qm.factor", "Type 2 factor", exposure.Factor, ExplanationFormat.Percent,
            "Art 202: 15% of the loss given default of type 2 exposures", Regulation.Alvirio.CounterpartyType2);
        // Example: an LGD of 24 and a factor of 15% give a charge of 3.6.
        var charge = Derive(b, "alvirio.qm", "Indicative counterparty charge", exposure.Charge, "{0}*{1}", [lgd, factor],
            ExplanationFormat.Amount, "Loss given default × type 2 factor",
            "Type 2 counterparty charge of the loan", Regulation.Alvirio.CounterpartyType2,
            note: "Before aggregation with the type 1 exposures in the counterparty default module (75% correlation).");
        b.GroupResult(charge);
    }

    /// <summary>
    /// Runs independent checks, so any number of the issues, from none to all four, can be added
    /// for one item.
    /// </summary>
    private static void AddAssetIssues(ExplanationBuilder b, AssetInput input, AssetResult result, bool fund)
    {
        // Applies only to funds, and only when the look-through mode is something other than full
        // holdings.
        if (fund && !Same(result.LookThroughMode, "Full Holdings"))
        {
            b.Issue("The fund is charged on grouped or target allocations rather than individual holdings; replace with full holdings when available.");
        }

        if (input.AssetClass.Equals("Other asset", StringComparison.OrdinalIgnoreCase))
        {
            b.Issue("Manual review: an asset of class 'Other asset' (CIC 99) may need a bespoke treatment in addition to the charges shown.");
        }

        if (input.IsStructuredOptionalFixedIncome)
        {
            b.Issue("Embedded underlying risk of the structured asset is measured by a supplied or modelled delta-equivalent exposure.");
        }

        // Only a positive catastrophe loss is mentioned.
        if (result.CatastropheStressLoss > 0)
        {
            b.Issue($"Also feeds the {Plain(result.CatastropheModule)} catastrophe scenario with a loss of {Money(result.CatastropheStressLoss)} {b.Currency} (underwriting module, not market risk).");
        }
    }

    /// <summary>
    /// Builds a whole section, with its own builder, for a holding that appears as an actual asset
    /// in some fund's look-through exposures. It returns null when no such exposure references the
    /// id.
    /// </summary>
    private static ExplanationSection? LookThroughOnlySection(string id, AssetInput? input, ExplanationContext context)
    {
        // Every asset's look-through exposures are scanned, and at most the first 20 matches are
        // kept.
        var uses = context.Results.Assets
            .SelectMany(a => a.LookThroughExposures.Where(e => e.IsActualAsset && Same(e.ReferenceId, id))
                .Select(e => (Owner: a, Exposure: e)))
            .Take(20)
            .ToList();
        if (uses.Count == 0)
        {
            return null;
        }

        var b = NewBuilder(context);
        b.Group("How the holding enters Solvency II", "The holding is owned through funds; its risks are charged inside each fund's look-through (Art 84).");
        // The input can be null, in which case the asset class row is skipped.
        if (input != null)
        {
            b.Text("alvirio.lto.class", "Asset class", input.AssetClass, "Assets tab: asset class");
        }

        var owned = uses.Select(x => (Clip("Owned exposure through fund holding " + x.Owner.Id.Trim(), MaxSumItems),
            x.Exposure.BaseValue)).ToList();
        // The total is the sum of BaseValue across the kept uses. It is not tied to any cells.
        var total = SumItems(b, "alvirio.lto.total", "Total owned exposure", uses.Sum(x => x.Exposure.BaseValue), owned,
            "Fund value × holding weight", "Sum of the owned exposures", Regulation.Alvirio.LookThrough, cells: null,
            tableTitle: "Items included");
        b.Table(new ExplanationTable
        {
            Title = "Charges inside each owning fund",
            Columns =
            [
                new("Fund holding", ExplanationFormat.Text),
                new("Weight", ExplanationFormat.Percent),
                new("Exposure", ExplanationFormat.Amount, b.Currency),
                new("Interest", ExplanationFormat.Amount, b.Currency),
                new("Spread", ExplanationFormat.Amount, b.Currency),
                new("Equity", ExplanationFormat.Amount, b.Currency),
                new("Property", ExplanationFormat.Amount, b.Currency),
                new("Currency (gross)", ExplanationFormat.Amount, b.Currency),
                new("Standalone market", ExplanationFormat.Amount, b.Currency)
            ],
            Rows = uses.Select(x => TableRow(x.Owner.Id.Trim(), x.Exposure.Weight, x.Exposure.BaseValue, x.Exposure.InterestScr,
                x.Exposure.SpreadScr, x.Exposure.EquityScr, x.Exposure.PropertyScr, x.Exposure.FxScrGross,
                x.Exposure.StandaloneMarketScr)).ToList(),
            Note = "See the fund look-through grid for each charge's calculation."
        });
        // Each fund's standalone market charge gets a key built from its position. The step is
        // marked AggregatedOnly because it is shown for reference, not summed into this section.
        for (var i = 0; i < uses.Count; i++)
        {
            b.Input("alvirio.lto.f" + i.ToString(Inv) + ".market",
                Clip("Standalone market charge in fund holding " + uses[i].Owner.Id.Trim(), MaxSumItems),
                uses[i].Exposure.StandaloneMarketScr, ExplanationFormat.Amount,
                "Fund look-through grid: standalone market charge of this holding", Regulation.Alvirio.LookThrough,
                status: ExplanationStatus.AggregatedOnly);
        }

        b.Headline(total);
        // Owners are de-duplicated case-insensitively, since one fund holding can reference the
        // same id through several look-through exposures.
        var holdings = string.Join(", ", uses.Select(x => x.Owner.Id.Trim()).Distinct(StringComparer.OrdinalIgnoreCase));
        b.Summary("Charged only through fund holding " + holdings + ": each fund's Solvency II charges include this holding's owned share (see the fund look-through grid).");
        // The whole section carries AggregatedOnly status, matching the per-fund steps.
        return b.Build(ExplanationStatus.AggregatedOnly);
    }

    #endregion
}
