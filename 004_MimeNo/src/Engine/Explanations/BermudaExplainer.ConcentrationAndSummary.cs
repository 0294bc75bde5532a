/*
 * Turns Bermuda BSCR results into explanation steps covering five areas: the item's concentration
 * charge, item subtotals and totals, curve revaluation evidence, the not-applicable or unavailable
 * cases, and the portfolio summary. ConcentrationGroup filters the package's concentration
 * workpaper rows down to one item, adds a portfolio ranking table, and then shows either a single
 * input or exposure × factor steps summed into the charge. The subtotal and total helpers find
 * earlier steps by their cell name through ChargeKeys and sum only those that carry a value.
 * SummarySection runs the risk-module builders in a fixed order, passing the step keys each
 * returns into the later aggregation and coverage steps.
 */
using MimeNo.Models;

namespace MimeNo.Engine.Explanations;

/// <summary>
/// Calculation explanations for the Bermuda BSCR: the per-item charge components and the portfolio aggregation with the
/// BMA market correlation matrix.
/// </summary>
public sealed partial class BermudaExplainer : IItemExplainer, ICellExplainer
{
    // -- Concentration ------------------------------------------------------

    private static void ConcentrationGroup(
        ExplanationBuilder b,
        BermudaBscrCalculationPackage bma,
        string ownerKind,
        string id,
        bool applicable,
        double? charge,
        double? exposure,
        double? effectiveFactor)
    {
        // The concentration regulation reference is attached as the citation to every charge and
        // factor step built below.
        var concentration = Regulation.Bscr.Concentration;
        b.Group("Concentration risk (C_conc)", "The ten counterparty groups with the largest exposure are charged at the prescribed factor of each exposure.");

        // Both ineligible branches bind a step to the ConcentrationCharge cell, so the cell is
        // explained whether or not a charge value exists; an existing value is shown as an input
        // rather than as not applicable.
        if (!applicable)
        {
            if (charge.HasValue)
            {
                b.Input(
                    "bscr.conc.charge",
                    "Concentration charge",
                    charge,
                    ExplanationFormat.Amount,
                    "Not eligible for the concentration charge under the BMA classification, so the charge is zero",
                    concentration,
                    cells: ["ConcentrationCharge"]);
            }
            else
            {
                b.NotApplicable(
                    "bscr.conc.charge",
                    "Concentration charge",
                    "Not eligible for the concentration charge under the BMA classification.",
                    ExplanationFormat.Amount,
                    concentration,
                    ["ConcentrationCharge"]);
            }
            // Returning here means an ineligible item gets no portfolio ranking table.
            return;
        }

        // Rows are matched on both owner kind and id, so one item can yield several rows, possibly
        // in different counterparty groups.
        var rows = bma.ConcentrationWorkpapers.Where(x => BermudaExplanationSupport.Same(x.OwnerKind, ownerKind) && BermudaExplanationSupport.Same(x.OwnerId, id)).ToList();
        // The ranking table is added before the charge steps and also when none of this item's
        // rows is selected.
        AddGroupRanking(b, bma, rows);
        var selected = rows.Where(x => x.Selected).ToList();
        if (selected.Count == 0)
        {
            // The reason cites the first matched row; for example, a group ranked 12 produces
            // "ranks 12 by exposure, outside the ten largest groups".
            var why = rows.Count != 0
                ? $"Group {rows[0].Group} ranks {rows[0].Rank.ToString(System.Globalization.CultureInfo.InvariantCulture)} by exposure, outside the ten largest groups, so no concentration charge applies"
                : "No counterparty group with a positive exposure and factor, so no concentration charge applies";
            b.Input(
                "bscr.conc.charge",
                "Concentration charge",
                charge,
                ExplanationFormat.Amount,
                why,
                concentration,
                cells: ["ConcentrationCharge"]);
            return;
        }

        // Several selected rows can share a group, so groups are de-duplicated case-insensitively
        // before joining.
        b.Text(
            "bscr.conc.group",
            "Counterparty group",
            string.Join(", ", selected.Select(x => x.Group).Distinct(StringComparer.OrdinalIgnoreCase)),
            source: "Issuer group, issuer or name on the input tab, or a BMA item override concentration group");
        b.Text(
            "bscr.conc.rank",
            "Rank by group exposure",
            string.Join(", ", selected.Select(x => x.Rank).Distinct().Select(x => x.ToString(System.Globalization.CultureInfo.InvariantCulture))),
            source: "Groups ranked by total exposure across the portfolio (table)");

        // Beyond MaxFragmentSteps selected rows the charge appears as one input that names the
        // count, with no per-exposure or sum steps.
        if (selected.Count > MaxFragmentSteps)
        {
            b.Input(
                "bscr.conc.charge",
                "Concentration charge",
                charge,
                ExplanationFormat.Amount,
                $"Sum of the {BermudaExplanationSupport.Count(selected.Count)} selected exposures × factors",
                concentration,
                cells: ["ConcentrationCharge"]);
            return;
        }

        var exposureCells = new List<string>();
        var chargeCells = new List<string>();
        // A single selected row needs no group suffix, and its product step carries the item's own
        // charge and cell in place of separate sum steps.
        var singlePart = selected.Count == 1;
        for (var i = 0; i < selected.Count; i++)
        {
            var part = selected[i];
            var suffix = singlePart ? string.Empty : " — " + part.Group;
            var key = "bscr.conc.part" + (i + 1).ToString(System.Globalization.CultureInfo.InvariantCulture);
            // The exposure description depends on whether the owner is a derivative, because a
            // derivative's exposure is to the counterparty net of collateral.
            var exposureKey = b.Input(
                key + ".exposure",
                "Exposure" + suffix,
                part.Exposure,
                ExplanationFormat.Amount,
                ownerKind == "Derivative"
                    ? "Positive value of the derivative less the collateral entered (exposure to the counterparty, not to the underlying)"
                    : "Value of the holding (look-through value for funds)");
            var factorKey = b.Input(
                key + ".factor",
                "Prescribed factor" + suffix,
                part.Factor,
                ExplanationFormat.Percent,
                "BSCR factor for " + part.Category + (part.BscrRating is { } rating ? ", rating " + rating.ToString(System.Globalization.CultureInfo.InvariantCulture) : string.Empty),
                concentration);
            exposureCells.Add(exposureKey);
            // Negative exposures or factors are wrapped in MAX(0,…) so the formula shows the floor
            // at zero; exposure −500 with factor 0.2 gives "MAX(0,{0})*{1}", which evaluates to 0.
            var product = (part.Exposure >= 0 ? "{0}" : "MAX(0,{0})") + "*" + (part.Factor >= 0 ? "{1}" : "MAX(0,{1})");
            // With one part the step shows the item's total charge, otherwise the part's own
            // charge, so the multi-part sum below adds the per-part values.
            chargeCells.Add(b.Calc(
                key,
                singlePart ? "Concentration charge" : "Charge" + suffix,
                singlePart ? charge : part.Charge,
                product,
                [exposureKey, factorKey],
                ExplanationFormat.Amount,
                "Exposure × factor",
                concentration,
                cells: singlePart ? ConcentrationChargeCell : null));
        }

        // Placeholder indexes follow the order of selected, which matches exposureCells; exposures
        // of 100 and −20 give "{0}+MAX(0,{1})".
        var totalExposure = singlePart ? exposureCells[0] : b.Calc(
            "bscr.conc.exposure",
            "Concentration exposure",
            exposure,
            string.Join("+", selected.Select((x, i) => (x.Exposure >= 0 ? "{" : "MAX(0,{") + i.ToString(System.Globalization.CultureInfo.InvariantCulture) + (x.Exposure >= 0 ? "}" : "})"))),
            exposureCells,
            ExplanationFormat.Amount,
            "Sum of the selected exposures");
        // In the multi-part case this sum step, not any part step, carries the ConcentrationCharge
        // cell.
        var totalCharge = singlePart ? chargeCells[0] : b.Sum(
            "bscr.conc.charge",
            "Concentration charge",
            charge,
            chargeCells,
            ExplanationFormat.Amount,
            "Sum of the charges on each selected exposure",
            concentration,
            cells: ["ConcentrationCharge"]);
        if (effectiveFactor.HasValue)
        {
            // The total exposure is read back from the built step, and the effective factor is
            // added only when that value exceeds 1e-12, which prevents a division by zero.
            var exposureBasis = b.Get(totalExposure)?.Value ?? 0.0;
            if (exposureBasis > 1e-12)
            {
                b.Calc(
                    "bscr.conc.effective",
                    "Effective factor",
                    effectiveFactor,
                    "{0}/{1}",
                    [totalCharge, totalExposure],
                    ExplanationFormat.Percent,
                    "Charge ÷ exposure",
                    concentration);
            }
        }
    }

    /// <summary>
    /// Builds the portfolio-wide ranking table from every workpaper row, not only this item's, and
    /// highlights the groups this item belongs to.
    /// </summary>
    private static void AddGroupRanking(ExplanationBuilder b, BermudaBscrCalculationPackage bma, IReadOnlyList<BermudaConcentrationWorkpaperRow> mine)
    {
        if (bma.ConcentrationWorkpapers.Count == 0)
        {
            return;
        }

        // Group names are compared case-insensitively here and in the grouping below, so
        // differently cased names count as one group.
        var myGroups = mine.Select(x => x.Group).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Each group takes its lowest rank, the group exposure from its first row, and the sum of
        // its rows' charges; the top ten are kept plus any of this item's groups, so a group
        // ranked 14 appears only if this item belongs to it.
        var ranked = bma.ConcentrationWorkpapers.GroupBy(x => x.Group, StringComparer.OrdinalIgnoreCase)
            .Select(g => new { Group = g.Key, Rank = g.Min(x => x.Rank), Exposure = g.First().GroupExposure, Charge = g.Sum(x => x.Charge), Mine = myGroups.Contains(g.Key) })
            .Where(x => x.Rank <= 10 || x.Mine)
            .OrderBy(x => x.Rank)
            .ToList();
        b.Table(BermudaExplanationSupport.Table(
            "Largest counterparty groups (portfolio)",
            [
                new ExplanationTableColumn("Rank", ExplanationFormat.Count),
                new ExplanationTableColumn("Group", ExplanationFormat.Text),
                new ExplanationTableColumn("Group exposure", ExplanationFormat.Amount, b.Currency),
                new ExplanationTableColumn("Concentration charge", ExplanationFormat.Amount, b.Currency),
                new ExplanationTableColumn("This item", ExplanationFormat.Text)
            ],
            ranked.Select(g => (object[])[(double)g.Rank, g.Group, g.Exposure, g.Charge, g.Mine ? "Yes" : string.Empty]),
            ranked.Count,
            "Only the ten largest groups are charged."));
    }

    // -- Item totals --------------------------------------------------------

    private static string? SubtotalGroup(ExplanationBuilder b, BermudaCalculationStatus status, double? subtotal)
    {
        // The subtotal is shown only for a complete calculation with a value; otherwise the
        // DisplaySubtotal cell gets a not-applicable step and callers receive null.
        b.Group("Item subtotal", "Simple sum of this item's charges, for reference. Portfolio charges are aggregated by risk on the Bermuda BSCR results page (for example, interest losses net across items and currency is netted per currency).");
        if (status != BermudaCalculationStatus.Complete || subtotal == null)
        {
            b.NotApplicable("bscr.subtotal", "Item subtotal", "Blank because at least one of this item's charges could not be calculated.", ExplanationFormat.Amount, cells: ["DisplaySubtotal"]);
            return null;
        }

        // Only charge cells whose steps have values become summands, so charges that were never
        // shown drop out of the formula.
        return b.Sum(
            "bscr.subtotal",
            "Item subtotal",
            subtotal,
            ChargeKeys(b, ["FixedIncomeCharge", "EquityCharge", "InterestRateCharge", "CurrencyCharge", "ConcentrationCharge"]),
            ExplanationFormat.Amount,
            "Fixed income + equity + interest + FX sensitivity + concentration",
            null,
            string.Empty,
            ["DisplaySubtotal"]);
    }

    /// <summary>
    /// Sums whichever of the given cells have valued steps, and returns null when there are none,
    /// so no total group is added.
    /// </summary>
    private static string? ItemTotal(ExplanationBuilder b, IReadOnlyList<string> cells, BermudaCalculationStatus status)
    {
        var keys = ChargeKeys(b, cells);
        if (keys.Count == 0)
        {
            return null;
        }

        // A non-complete status still produces a total, but labels it as incomplete.
        var incomplete = status == BermudaCalculationStatus.Complete ? string.Empty : "Some charges are blank, so this total is incomplete.";
        // The total is recomputed from the step values themselves, so it matches the summands
        // shown.
        var total = keys.Aggregate(0.0, (sum, k) => sum + (b.Get(k)?.Value ?? 0.0));
        b.Group("Item charges", "Sum of this item's standalone charges, for reference; the Bermuda BSCR results page aggregates each risk across the portfolio.");
        return b.Sum("bscr.total", "Item charges before portfolio aggregation", total, keys, ExplanationFormat.Amount, "Sum of the charges above", null, incomplete);
    }

    /// <summary>
    /// Maps cell names to step keys in the order given, skipping cells with no step or a null
    /// value.
    /// </summary>
    private static List<string> ChargeKeys(ExplanationBuilder b, IReadOnlyList<string> cells)
        => cells.Select(c => b.Section.FindByCell(c)).Where(s => s is { Value: not null }).Select(s => s!.Key).ToList();

    private static void AddRevaluationEvidence(ExplanationBuilder b, ExplanationContext ctx, double baseValue)
    {
        // Evidence is shown only when it is reconciled and has at least one scenario.
        var evidence = ctx.Snapshot?.BermudaValuation;
        if (evidence is not { Reconciled: true, Scenarios.Count: > 0 })
        {
            return;
        }

        var base0 = evidence.Scenarios.FirstOrDefault(x => string.Equals(x.Scenario, "Base", StringComparison.OrdinalIgnoreCase));
        // The Base scenario must match the shown value within max(1e-6, |value| × 1e-9); for a
        // value of 1,000,000 the tolerance is 0.001, and any larger gap suppresses both tables.
        if (base0 == null || Math.Abs(base0.ApplicationValue - baseValue) > Math.Max(1e-6, Math.Abs(baseValue) * 1e-9))
        {
            return;
        }

        b.Table(BermudaExplanationSupport.Table(
            "Revaluation by BMA curve",
            [
                new ExplanationTableColumn("Curve", ExplanationFormat.Text),
                new ExplanationTableColumn("Value", ExplanationFormat.Amount, b.Currency),
                new ExplanationTableColumn("Discounted payments", ExplanationFormat.Amount, b.Currency),
                new ExplanationTableColumn("Fixed price adjustment", ExplanationFormat.Amount, b.Currency)
            ],
            evidence.Scenarios.Select(s => (object[])[BermudaExplanationSupport.CurveScenario(s.Scenario), s.ApplicationValue, s.EvidenceValue, s.FixedAdjustment]),
            evidence.Scenarios.Count,
            "Each value is the sum of the discounted payments below plus any fixed price adjustment."));

        // The payments table is added only when there are discounted payments to list.
        if (evidence.Payments.Count > 0)
        {
            b.Table(BermudaExplanationSupport.Table(
                "Payments discounted on each BMA curve",
                [
                    new ExplanationTableColumn("Curve", ExplanationFormat.Text),
                    new ExplanationTableColumn("Payment", ExplanationFormat.Text),
                    new ExplanationTableColumn("Currency", ExplanationFormat.Text),
                    new ExplanationTableColumn("Time", ExplanationFormat.Years),
                    new ExplanationTableColumn("Amount", ExplanationFormat.Amount),
                    new ExplanationTableColumn("Discount rate", ExplanationFormat.Rate),
                    new ExplanationTableColumn("Discount factor", ExplanationFormat.Factor),
                    new ExplanationTableColumn("Present value", ExplanationFormat.Amount),
                    new ExplanationTableColumn("FX rate", ExplanationFormat.Factor)
                ],
                evidence.Payments.Select(p => (object[])[BermudaExplanationSupport.CurveScenario(p.Scenario), p.Component, BermudaExplanationSupport.Code(p.Currency), p.TimeYears, p.Amount, p.DiscountRate, p.DiscountFactor, p.LocalPv, p.ReportingFx]),
                evidence.Payments.Count,
                "Amounts and present values are in the payment currency; the FX rate converts them to the reporting currency."));
        }
    }

    // -- Not applicable / unavailable --------------------------------------

    private static ExplanationSection Missing(ExplanationBuilder b, ExplanationContext ctx, string kind, string id)
    {
        // Other liabilities are looked up under the "Liability" item type in the override list.
        var type = kind == "OtherLiability" ? "Liability" : kind;
        // SFTs have no BMA item type, so an exclusion could not have been addressed to them.
        if (kind != "SFT" && Excluded(ctx, type, id))
        {
            b.Summary("Excluded from Bermuda BSCR by a BMA item override (Include = FALSE on the BMA sheet), so it carries no BSCR charge.");
            return b.Build(ExplanationStatus.NotApplicable);
        }

        // A matching other liability with an amount of zero or less is reported as not applicable
        // and not as unavailable.
        if (kind == "OtherLiability" && ctx.Run.OtherLiabilities.FirstOrDefault(x => BermudaExplanationSupport.Same(x.Id, id)) is { } liability && liability.Amount <= 0)
        {
            b.Summary("Other liabilities with a zero amount carry no Bermuda BSCR charge.");
            return b.Build(ExplanationStatus.NotApplicable);
        }

        // Any item that is neither excluded nor a zero liability falls through to Unavailable.
        b.Summary($"No Bermuda BSCR result for this {BermudaExplanationSupport.ItemKind(kind).ToLowerInvariant()}: it has no valuation result in this calculation.");
        return b.Build(ExplanationStatus.Unavailable);
    }

    private static bool Excluded(ExplanationContext ctx, string type, string id)
    {
        // Supersession: a later override for the same item replaces an earlier Include line.
        var line = (ctx.Run.BermudaItemOverrides ?? []).LastOrDefault(x => BermudaExplanationSupport.Same(x.ItemType, type) && BermudaExplanationSupport.Same(x.ItemId, id));
        // Only an explicit Include of false excludes an item; a null Include or a missing override
        // line leaves it included.
        return line?.Include is false;
    }

    /// <summary>The classification source citation: a BMA override line supersedes the input tab, which supersedes the enum defaults.</summary>
    private static string ClassificationSource(ExplanationContext ctx, string type, string id, string otherwise)
        => (ctx.Run.BermudaItemOverrides ?? []).Any(x => BermudaExplanationSupport.Same(x.ItemType, type) && BermudaExplanationSupport.Same(x.ItemId, id))
            ? "BMA item override on the BMA sheet"
            : "BMA classification from the " + otherwise;

    private static ExplanationSection SummarySection(BermudaCalculationSummary s, ExplanationContext ctx)
    {
        // The package is used only when this summary is the one held in the context's results;
        // otherwise the module builders receive null.
        var package = ReferenceEquals(s, ctx.Results.BermudaBscr.Summary) ? ctx.Results.BermudaBscr : null;
        var b = NewBuilder(ctx, "Bermuda BSCR — portfolio results");
        b.Summary("Bermuda BSCR market-risk components built from the item charges, their aggregation with the BMA market correlation matrix, and capital coverage.");
        var keys = b.Section;

        // The order matters because MarketRisk needs the five component keys, and Coverage then
        // needs the market-risk, currency and capital-module results.
        var fixedIncomeTotal = FixedIncomeRisk(b, s, package);
        var equityTotal = EquityRisk(b, s, package);
        var interestTotal = InterestRisk(b, s, package);
        var currencyTotal = CurrencyRisk(b, s);
        var concentrationTotal = ConcentrationRisk(b, s, package);
        var marketRiskTotal = MarketRisk(b, s, fixedIncomeTotal, equityTotal, interestTotal, currencyTotal, concentrationTotal);
        GrossSensitivity(b, s, package);
        var modules = CapitalModules(b, s, ctx, marketRiskTotal);
        var coverage = Coverage(b, s, ctx, marketRiskTotal, currencyTotal, modules);
        // The headline prefers the dashboard market-risk step when it has a value, falls back to
        // the coverage key, and is omitted when both are null.
        var headline = keys.FindByCell("DisplayDashboardMarketRisk") is { Value: not null } market ? market.Key : coverage;
        if (headline != null)
        {
            b.Headline(headline);
        }

        return b.Build();
    }
}
