/*
 * Builds the Bermudian BSCR explanation groups on an ExplanationBuilder from stored engine results
 * and workpaper rows. The groups cover the insurance inputs that name a liability, the asset
 * factor-charge modules with their per-holding charge fragments, the equity types, the interest
 * rate shocks and the currency line sensitivity. Each helper opens a group, then records inputs
 * and calculations under dotted keys. Input, Calc and Sum return key strings, and later Calc and
 * Sum entries cite those keys, so an entry must be recorded before any calculation that refers to
 * it. Where a result is missing, a helper records not-applicable entries and returns early.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MimeNo.Models;

namespace MimeNo.Engine.Explanations;

/// <summary>
/// Explains Bermudian (BMA) quantitative results from the existing engine output assets and
/// workpapers. No Bermudian BSCR capital arithmetic is recalculated here: every displayed number
/// is a stored result, a published BMA input, or a difference between two such results. All
/// Bermudian narrative lives in this class; the shared builder holds no jurisdiction branching.
/// </summary>
public sealed partial class BermudaExplainer : IItemExplainer, ICellExplainer
{
    /// <summary>BMA insurance risk: the risk is calculated per module for the whole company from
    /// life exposures and policy runoff; the per-liability rows here are the inputs that name
    /// this liability and their standalone module contributions computed by the same engine.</summary>
    private static void InsuranceLinks(
        ExplanationBuilder b, ExplanationContext ctx, string liabilityId)
    {
        // Only the whole-company insurance summary is read; per-liability rows are selected from
        // it by their input ids.
        var ins = ctx.Results.BermudaBscr.Summary.Insurance;
        // Exposures are matched to the liability through BermudaExplanationSupport.Same, which is
        // the same test later applied to detail rows that carry the liability id directly.
        var exposures = ctx.Run.BermudaLifeExposures
            .Where(x => BermudaExplanationSupport.Same(x.LiabilityId, liabilityId))
            .ToList();
        // Ids are trimmed and compared case-insensitively, so a detail row with input " L1 " still
        // matches an exposure with id "l1".
        var ids = exposures.Select(x => x.Id.Trim())
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // A detail row qualifies either through a linked exposure's id or through its own InputId
        // naming the liability, so the detail list can be non-empty even when no exposure links.
        var detail = ins.Details
            .Where(d => ids.Contains(d.InputId.Trim())
                        || BermudaExplanationSupport.Same(d.InputId, liabilityId))
            .ToList();
        // When nothing links to the liability, no group is opened at all, rather than showing an
        // empty one.
        if (exposures.Count == 0 && detail.Count == 0) return;
        b.Group("Insurance risk inputs linked to this liability",
            "Insurance risk is calculated by module for the portfolio; these BMA inputs name this liability, "
            + "and the rows show their standalone contributions before aggregation.");
        // Shows "—" in the case where only detail rows matched, so the text line is always present
        // once the group exists.
        b.Text("bscr.ins.inputs", "Linked BMA insurance inputs",
            exposures.Count == 0
                ? "—"
                : string.Join(", ", exposures.Select(x => x.Id + " (" + BermudaExplanationSupport.Product(x.Product) + ")")),
            "BMA sheet, life exposures: LiabilityId");
        // The table is added only when module rows exist; the inputs text above is recorded either
        // way.
        if (detail.Count > 0)
        {
            // A factor of exactly 0 is passed as null for that cell, while exposure and charges
            // are passed through unchanged.
            b.Table(BermudaExplanationSupport.Table(
                "Insurance module rows for the linked inputs",
                new[]
                {
                    new ExplanationTableColumn("Module", ExplanationFormat.Text),
                    new ExplanationTableColumn("Input", ExplanationFormat.Text),
                    new ExplanationTableColumn("Exposure", ExplanationFormat.Amount, b.Currency),
                    new ExplanationTableColumn("Factor", ExplanationFormat.Percent),
                    new ExplanationTableColumn("Gross charge", ExplanationFormat.Amount, b.Currency),
                    new ExplanationTableColumn("Net charge", ExplanationFormat.Amount, b.Currency)
                },
                detail.Select(d => new object?[]
                {
                    d.Module, d.InputId, d.Exposure,
                    d.Factor != 0 ? d.Factor : null, d.GrossCharge, d.NetCharge
                }), detail.Count,
                "Pooled modules (for example mortality tiers) are charged on the pooled exposure, so a row is this input's "
                + "contribution before pooling."));
        }
    }

    /// <summary>Shared renderer for the asset factor-charge modules. Single-holding plans keep the
    /// flat base → rating factor row; look-through funds gain a per-holding classification table
    /// and a per-holding charge fragment in the total.</summary>
    private static void FactorGroup(
        ExplanationBuilder b, string title, string module, string prefix,
        IReadOnlyList<BermudaFactorWorkpaperRow> all, double? charge, double? effectiveFactor,
        string? baseKey, double baseValue, string cell, RegulationReference reference,
        string notApplicable, bool lookThrough, BermudaBscrCalculationPackage bma)
    {
        // Module names are matched with an ordinal, case-sensitive comparison, so rows for other
        // modules in the shared workpaper list are ignored.
        var rows = all.Where(x => string.Equals(x.Module, module, StringComparison.Ordinal)).ToList();
        // The group text depends only on lookThrough, not on how many rows matched.
        b.Group(title, lookThrough
            ? "Each look-through holding is charged at the prescribed factor for its own category and rating; the fund's charge is the sum."
            : "Base value × the prescribed factor for the BMA category and rating.");
        // With no stored charge, only a not-applicable entry is recorded; the classification
        // table, the cash table and the effective factor are all skipped.
        if (charge == null)
        {
            b.NotApplicable(prefix + ".charge", module, notApplicable, ExplanationFormat.Amount, reference, [cell]);
            return;
        }
        // Whichever branch runs, chargeKey holds the key of the top-level charge entry, which the
        // effective-factor calculation at the end divides.
        string chargeKey;
        // With no matched rows there is nothing to build a fragment from, so the stored charge is
        // recorded as a plain input.
        if (rows.Count == 0)
        {
            // Charge recorded without classification detail: show the total as an input
            // whose source states that no table is available.
            chargeKey = b.Input(prefix + ".charge", module, charge, ExplanationFormat.Amount,
                "Calculated charge; no classification detail was recorded", reference, cells: [cell]);
        }
        else if (rows.Count == 1)
        {
            // One holding: no sum needed, so only the single charge fragment is shown.
            chargeKey = Fragment(b, prefix, rows[0], reference,
                lookThrough ? " — " + rows[0].ReferenceId : null,
                lookThrough ? null : baseKey,
                lookThrough ? "Value of this holding in the fund's look-through valuation" : "Value used for the factor charge",
                module, charge, [cell], baseValue);
        }
        else if (rows.Count <= MaxFragmentSteps)
        {
            // Each holding gets keys prefix.part1, prefix.part2 and so on, so that its exposure
            // and factor inputs (for example prefix.part2.factor) do not collide with another
            // holding's. Each part carries that row's own Charge as its value.
            var parts = new List<string>();
            for (var i = 0; i < rows.Count; i++)
                parts.Add(Fragment(b, prefix + ".part" + (i + 1).ToString(System.Globalization.CultureInfo.InvariantCulture),
                    rows[i], reference, " — " + rows[i].ReferenceId, null,
                    "Value of this holding in the fund's look-through valuation", null, rows[i].Charge, null));
            // The stored charge is shown as the sum of the part keys. The value recorded is the
            // stored total, not a re-addition of the row charges.
            chargeKey = b.Sum(prefix + ".charge", module, charge, parts,
                ExplanationFormat.Amount, "Sum of the charges on each holding", reference, cells: [cell]);
        }
        else
        {
            // Above MaxFragmentSteps rows, no per-holding fragments are built; the total is
            // recorded as an input and the classification table below carries the detail.
            chargeKey = b.Input(prefix + ".charge", module, charge, ExplanationFormat.Amount,
                "Sum of the " + BermudaExplanationSupport.Count(rows.Count) + " holding charges in the table",
                reference, cells: [cell]);
        }
        // A single holding is already fully shown by its fragment, so the classification table
        // appears only for two or more rows.
        if (rows.Count > 1)
        {
            // A holding with no BSCR rating shows "—" in the rating column.
            b.Table(BermudaExplanationSupport.Table("Classification of the holdings",
                new[]
                {
                    new ExplanationTableColumn("Holding", ExplanationFormat.Text),
                    new ExplanationTableColumn("BMA category", ExplanationFormat.Text),
                    new ExplanationTableColumn("BSCR rating", ExplanationFormat.Text),
                    new ExplanationTableColumn("Exposure", ExplanationFormat.Amount, b.Currency),
                    new ExplanationTableColumn("Factor", ExplanationFormat.Percent),
                    new ExplanationTableColumn("Cash multiplier", ExplanationFormat.Factor),
                    new ExplanationTableColumn("Charge", ExplanationFormat.Amount, b.Currency)
                },
                rows.Select(f => (object?[])new object?[]
                {
                    f.ReferenceId, f.Category, f.BscrRating?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "—",
                    f.Exposure, f.PrescribedFactor, f.DiversificationMultiplier, f.Charge
                }), rows.Count));
        }
        // Portfolio-level supporting workpaper: each institution's total cash balance.
        // Only shown when at least one holding's multiplier differs from 1.
        if (rows.Any(f => f.DiversificationMultiplier != 1.0)
            && bma.CashDiversificationGroups.Count > 0)
        {
            // Groups are listed by descending cash, so the largest institution, whose share drives
            // the multiplier, comes first. Example from the stated formula: a largest share of 50%
            // gives 1 − 0.4 × 0.5 = 0.8.
            b.Table(BermudaExplanationSupport.Table("Cash by institution (portfolio)",
                new[]
                {
                    new ExplanationTableColumn("Institution", ExplanationFormat.Text),
                    new ExplanationTableColumn("Cash", ExplanationFormat.Amount, b.Currency)
                },
                bma.CashDiversificationGroups.OrderByDescending(x => x.Exposure)
                    .Select(x => (object?[])new object?[] { x.Group, x.Exposure }),
                bma.CashDiversificationGroups.Count,
                "The multiplier is 1 − 40% × (1 − largest institution's share of cash), kept between 60% and 100%."));
        }
        // The guard on |baseValue| avoids dividing by a zero base. Example: a charge of 30 on a
        // base of −1,000 gives 30 / 1,000 = 3%. The shown value is the stored effectiveFactor, and
        // the expression cites the base key passed in.
        if (effectiveFactor is { } factor && Math.Abs(baseValue) > 1e-12)
            b.Calc(prefix + ".effective", "Effective factor", factor, "{0}/ABS({1})",
                new[] { chargeKey, baseKey! }, ExplanationFormat.Percent,
                "Charge ÷ |base value|", reference);
    }

    /// <summary>One holding's addition to the total: exposure × factor (× multiplier).</summary>
    private static string Fragment(
        ExplanationBuilder b, string key, BermudaFactorWorkpaperRow f, RegulationReference reference,
        string? suffix, string? exposureKey, string? exposureSource, string? label,
        double? value, IReadOnlyList<string>? cells, double? baseValue = null)
    {
        // The base value's existing key is reused only when this holding's exposure equals it
        // exactly. Otherwise a separate exposure input is recorded under key.exposure.
        string exposureRef;
        if (exposureKey != null && baseValue.HasValue && f.Exposure == baseValue.Value)
            exposureRef = exposureKey;
        else
            exposureRef = b.Input(key + ".exposure", "Exposure" + suffix, f.Exposure, ExplanationFormat.Amount,
                exposureSource);
        // The factor source names the category and adds the rating only when one is present.
        var factorRef = b.Input(key + ".factor", "Prescribed factor" + suffix, f.PrescribedFactor, ExplanationFormat.Percent,
            "BSCR factor for " + f.Category
            + (f.BscrRating is { } r ? ", rating " + r.ToString(System.Globalization.CultureInfo.InvariantCulture) : string.Empty),
            reference);
        // Input order fixes the placeholders: {0} is the exposure, {1} the factor and, when
        // present, {2} the multiplier.
        var inputs = new List<string> { exposureRef, factorRef };
        // A multiplier of exactly 1 is treated as no diversification, so neither a multiplier
        // input nor a {2} factor is added.
        var hasDiversification = f.DiversificationMultiplier != 1.0;
        if (hasDiversification)
            inputs.Add(b.Input(key + ".multiplier", "Cash diversification multiplier" + suffix, f.DiversificationMultiplier,
                ExplanationFormat.Factor, "1 − 40% × (1 − largest institution's share of all cash), kept between 60% and 100%",
                Regulation.Bscr.CashDiversification));
        // A negative exposure or factor is wrapped in MAX(0, …) in the shown expression. Example:
        // exposure 1,000, factor 2% and multiplier 0.8 give "{0}*{1}*{2}" = 16; an exposure of
        // −500 gives "MAX(0,{0})*{1}", which evaluates to 0.
        var expression = (f.Exposure >= 0 ? "{0}" : "MAX(0,{0})")
                         + "*" + (f.PrescribedFactor >= 0 ? "{1}" : "MAX(0,{1})")
                         + (hasDiversification ? "*{2}" : string.Empty);
        // The label defaults to "Charge" plus the suffix; the single-holding caller passes the
        // module name instead. The returned key is key itself, not key.charge.
        return b.Calc(key, label ?? "Charge" + suffix, value, expression, inputs,
            ExplanationFormat.Amount,
            hasDiversification ? "Exposure × factor × cash multiplier" : "Exposure × factor", reference,
            cells: cells);
    }

    /// <summary>Equity by BMA type for the cat equity (NAC). The BSCR equity capital is one
    /// number for the whole portfolio, so no per-item equity result exists to make a line out of;
    /// this shows the item's charge and which BMA type received it.</summary>
    private static void EquityTypes(
        ExplanationBuilder b, double type1, double type2, double type3, double type4)
    {
        // The array position gives the BMA type number, so index 0 becomes "Type 1".
        double[] types = { type1, type2, type3, type4 };
        for (var i = 0; i < types.Length; i++)
        {
            // A zero charge for a type is omitted. Example: charges (5, 0, 2, 0) record only
            // bscr.eq.type1 and bscr.eq.type3.
            if (types[i] == 0) continue;
            var n = (i + 1).ToString(System.Globalization.CultureInfo.InvariantCulture);
            b.Input("bscr.eq.type" + n, "Type " + n + " equity charge", types[i], ExplanationFormat.Amount,
                "This item's equity charge assigned to BMA equity type " + n + "; the portfolio combines "
                + "the four types with the equity correlation matrix", Regulation.Bscr.Equity);
        }
    }

    /// <summary>Shared so the asset and liability computations display the same C_int structure.</summary>
    private static void InterestGroup(
        ExplanationBuilder b, string baseKey, double baseValue, double? interestBase, bool applicable,
        double? down, double? up, double? downLoss, double? upLoss, double? charge, bool liability,
        string downSource, string upSource, string unavailable, string notApplicable, string note = "")
    {
        // The group text differs by side because the sign of the loss flips: for a liability a
        // rise in value is the loss, for an item a fall is.
        var reference = Regulation.Bscr.Interest;
        b.Group("Interest rate and liquidity risk (C_int)",
            liability
                ? "The liability is revalued on the BMA downward and upward interest rate curves; an increase in its value is a loss."
                : "The item is revalued on the BMA downward and upward interest rate curves; a fall in its value is a loss.");
        // When the module does not apply, both losses are marked not applicable. A stored charge
        // is still shown, as an input whose source is the not-applicable text.
        if (!applicable)
        {
            b.NotApplicable("bscr.int.down.loss", "Loss under the downward shock", notApplicable,
                ExplanationFormat.Amount, reference, ["InterestDownLoss"]);
            b.NotApplicable("bscr.int.up.loss", "Loss under the upward shock", notApplicable,
                ExplanationFormat.Amount, reference, ["InterestUpLoss"]);
            if (charge is { } applicableCharge)
            {
                b.Input("bscr.int.charge", "Interest rate and liquidity charge", applicableCharge, ExplanationFormat.Amount,
                    notApplicable, reference, cells: ["InterestRateCharge"]);
            }
            else
            {
                b.NotApplicable("bscr.int.charge", "Interest rate and liquidity charge", notApplicable,
                    ExplanationFormat.Amount, reference, ["InterestRateCharge"]);
            }
            return;
        }
        // If any one of the five shocked values or results is missing, all three entries are
        // marked unavailable rather than showing a partial calculation.
        if (down is null || up is null || downLoss is null || upLoss is null || charge is null)
        {
            b.NotApplicable("bscr.int.down.loss", "Loss under the downward shock", unavailable,
                ExplanationFormat.Amount, reference, ["InterestDownLoss"]);
            b.NotApplicable("bscr.int.up.loss", "Loss under the upward shock", unavailable,
                ExplanationFormat.Amount, reference, ["InterestUpLoss"]);
            b.NotApplicable("bscr.int.charge", "Interest rate and liquidity charge", unavailable,
                ExplanationFormat.Amount, reference, ["InterestRateCharge"]);
            return;
        }
        // Interest policies are revalued on the BMA base curve, so their losses measure
        // from that value; when it differs from the balance sheet value it gets its own input.
        if (interestBase is { } priced && priced != baseValue)
            baseKey = b.Input("bscr.int.base.value", "Base value on the BMA base curve", priced,
                ExplanationFormat.Amount,
                "Item revalued on the BMA base curve; the interest losses are measured from it, "
                + "while the other charges use the balance-sheet value", reference);
        var downRef = b.Input("bscr.int.down.value", "Value on the downward-shock curve", down, ExplanationFormat.Amount, downSource, reference);
        var upRef = b.Input("bscr.int.up.value", "Value on the upward-shock curve", up, ExplanationFormat.Amount, upSource, reference);
        // Operand order is swapped by side. Example for an item: base 100, down-curve value 103
        // and up-curve value 96 give losses of −3 and 4.
        var downLossRef = b.Calc("bscr.int.down.loss", "Loss under the downward shock", downLoss, "{0}-{1}",
            liability ? new[] { downRef, baseKey! } : new[] { baseKey!, downRef },
            ExplanationFormat.Amount,
            liability ? "Value on the downward curve − base value" : "Base value − value on the downward curve",
            reference, cells: ["InterestDownLoss"]);
        var upLossRef = b.Calc("bscr.int.up.loss", "Loss under the upward shock", upLoss, "{0}-{1}",
            liability ? new[] { upRef, baseKey! } : new[] { baseKey!, upRef },
            ExplanationFormat.Amount,
            liability ? "Value on the upward curve − base value" : "Base value − value on the upward curve",
            reference, cells: ["InterestUpLoss"]);
        // Continuing the example, MAX(0, −3, 4) = 4; if both losses were negative the charge
        // expression would give 0. The value recorded is the stored charge.
        b.Calc("bscr.int.charge", "Interest rate and liquidity charge", charge, "MAX(0,{0},{1})",
            new[] { downLossRef, upLossRef }, ExplanationFormat.Amount,
            "Larger of the two losses, not below zero", reference, note: note, cells: ["InterestRateCharge"]);
    }

    /// <summary>Shared currency records. The line sensitivity itself is the audited per-item
    /// input to the currency netting; manager hedges and liability shocks stay on the results page.</summary>
    private static void CurrencyGroup(
        ExplanationBuilder b, string baseKey, double shock, double? charge, string currency,
        string note = "")
    {
        var reference = Regulation.Bscr.Currency;
        // The code returned by BermudaExplanationSupport.Code is used only in the wording of the
        // shock's source.
        var code = BermudaExplanationSupport.Code(currency);
        b.Group("Currency risk (C_currency)",
            "Line sensitivity: |base value| × the BMA shock for the item's currency. Currency capital is "
            + "netted per currency on the Bermuda BSCR results page.");
        // The shock input is recorded even when no charge exists, so the group always shows the
        // shock applied to the currency.
        var shockRef = b.Input("bscr.fx.shock", "Currency shock", shock, ExplanationFormat.Percent,
            ShockSource(code, b.Currency, shock), reference);
        if (charge is null)
        {
            b.NotApplicable("bscr.fx.charge", "FX sensitivity (before netting)",
                "Not calculated for this item.", ExplanationFormat.Amount, reference, ["CurrencyCharge"]);
            return;
        }
        // Example: a base value of −200 with a 25% shock gives |−200| × 0.25 = 50. A blank or
        // whitespace-only note is replaced by the default netting note.
        b.Calc("bscr.fx.charge", "FX sensitivity (before netting)", charge, "ABS({0})*{1}",
            new[] { baseKey!, shockRef }, ExplanationFormat.Amount,
            "|Base value| × currency shock", reference,
            note: string.IsNullOrWhiteSpace(note) ? "Line sensitivity only; the Bermuda BSCR results page nets assets, liabilities and hedges per currency." : note,
            cells: ["CurrencyCharge"]);
    }

    /// <summary>
    /// The shock is matched by exact value: 0 and 0.25 get their own wording, and any other shock
    /// is described as a reduced peg shock.
    /// </summary>
    private static string ShockSource(string currency, string reporting, double shock) => shock switch
    {
        0 => currency + " is the reporting currency or pegged to " + reporting + ", so there is no currency shock",
        0.25 => "Standard BMA currency shock for " + currency + " against " + reporting,
        _ => "Reduced BMA currency shock for the " + currency + "/" + reporting + " peg"
    };
}
