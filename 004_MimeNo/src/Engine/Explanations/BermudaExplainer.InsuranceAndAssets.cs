/*
 * Builds the explanation steps behind Bermuda BSCR figures for insurance risk charges and for
 * single asset items, all on one shared ExplanationBuilder. For insurance, InsuranceCharge takes a
 * module's net or gross charge and rebuilds how it was formed, either from the charges of the
 * modules beneath it or from the module's detail rows. For assets, AssetSection finds the item's
 * row in the BSCR package and its input on the run, then adds classification, base value, factor,
 * interest, currency, concentration and subtotal steps. AssetWithoutRow covers items with no row
 * of their own, such as those held only through a fund. Builder calls return step ids, which later
 * formulas take as inputs, so a step must be added before any step that refers to it.
 */
using System.Globalization;
using MimeNo.Engine.Bermuda;
using MimeNo.Models;

namespace MimeNo.Engine.Explanations;

public sealed partial class BermudaExplainer : IItemExplainer, ICellExplainer
{
    /// <summary>
    /// Returns the id of the step that explains one insurance charge row. The net flag picks
    /// NetCharge or GrossCharge here and in ModuleInputs, so a gross explanation only ever shows
    /// gross component charges.
    /// </summary>
    private static string InsuranceCharge(ExplanationBuilder b, BermudaInsuranceChargeResult row, BermudaInsuranceCalculationResult insurance, ExplanationContext ctx, bool net, string cell, RegulationReference reference)
    {
        // The prefix keeps step ids apart when the gross and net charges of the same row are
        // explained in one section.
        var prefix = net ? "ins.net" : "ins.gross";
        var label = net ? "Net charge (with management actions)" : "Gross charge (no management actions)";
        double? value = net ? row.NetCharge : row.GrossCharge;
        // A missing value ends the explanation as not applicable, with the row's note as the
        // reason when it has one.
        if (!value.HasValue)
        {
            return b.NotApplicable(prefix, label, string.IsNullOrWhiteSpace(row.Note)
                ? "Not calculated: required BMA insurance inputs are missing."
                : "Not calculated: " + row.Note, ExplanationFormat.Amount, reference, [cell]);
        }
        // This is checked only after the null check, so a row marked out of scope still has a
        // value, which is shown as a plain input without a formula.
        if (string.Equals(row.Status, "Not applicable", StringComparison.Ordinal))
            return b.Input(prefix, label, value, ExplanationFormat.Amount,
                "Scope set to not applicable on the BMA sheet, so the charge is zero", reference, null, "", null, [cell]);
        // Module names are matched exactly, dash included. A module with no case here goes on to
        // the additive detail path below.
        switch (row.Module)
        {
            case "LT insurance — 2019 basis":
                return BermudaExplanationSupport.CalcOrInput(b, prefix, label, value,
                    BermudaExplanationSupport.Quadratic(LongTermCorrelation2019, 0), ModuleInputs(LongTermModules2019),
                    ExplanationFormat.Amount, "Long-term modules combined with the 2019 correlation matrix", "Insurance risk table", reference, [cell]);
            case "LT insurance — 2024 basis":
                return BermudaExplanationSupport.CalcOrInput(b, prefix, label, value,
                    BermudaExplanationSupport.Quadratic(LongTermCorrelation2024, 0), ModuleInputs(LongTermModules2024),
                    ExplanationFormat.Amount, "Long-term modules (including lapse and expense) combined with the 2024 correlation matrix", "Insurance risk table", reference, [cell]);
            case "LT insurance — transitioned":
                var transition = Regulation.Bscr.LongTermTransition;
                var weight = insurance.LongTermTransitionWeight;
                var settings = ctx.Run.BermudaInsuranceSettings;
                var basisInputs = ModuleInputs(["LT insurance — 2024 basis", "LT insurance — 2019 basis"]);
                // basisInputs[0] is the 2024 basis because of the order on the line above. At a
                // weight of 1 or more, the formula is only that charge.
                if (weight >= 1.0)
                    return BermudaExplanationSupport.CalcOrInput(b, prefix, label, value,
                        "{0}", [basisInputs[0]], ExplanationFormat.Amount,
                        "The 2024 basis applies in full", "Insurance risk table", transition, [cell]);
                // The weight is shown as an input, and the text cites the financial year, or 0
                // when there are no settings. In the blend, {0} is the weight, {1} the 2019 basis
                // and {2} the 2024 basis. For example, weight 0.4, 2019 basis 100 and 2024 basis
                // 150 give 0.6×100 + 0.4×150 = 120.
                var weightRef = b.Input($"{prefix}.weight", "Weight of the 2024 basis", weight,
                    ExplanationFormat.Factor,
                    $"(Financial year {settings?.FinancialYear ?? 0} − 2023) ÷ 10, from the insurance settings on the BMA sheet", transition);
                return BermudaExplanationSupport.CalcOrInput(b, prefix, label, value,
                    "(1-{0})*{1}+{0}*{2}", [weightRef, basisInputs[1], basisInputs[0]], ExplanationFormat.Amount,
                    "(1 − weight) × 2019 basis + weight × 2024 basis", "Insurance risk table", transition, [cell]);
            // Independent risks combine as a root sum of squares. For example, natural 30 and
            // man-made 40 give SQRT(900+1600) = 50.
            case "Catastrophe":
                return BermudaExplanationSupport.CalcOrInput(b, prefix, label, value,
                    "SQRT({0}^2+{1}^2)", ModuleInputs(["Natural catastrophe", "Man-made catastrophe"]),
                    ExplanationFormat.Amount, "Natural and man-made catastrophe charges combined as independent risks", "Insurance risk table", reference, [cell]);
            // The floor keeps the charge from going negative. For example, 80 before adjustment
            // and an adjustment of 100 give MAX(0,−20) = 0.
            case "Premium":
                return BermudaExplanationSupport.CalcOrInput(b, prefix, label, value,
                    "MAX(0,{0}-{1})", ModuleInputs(["Premium before cat adjustment", "Premium cat adjustment"]),
                    ExplanationFormat.Amount, "Premium charge before the catastrophe adjustment − the adjustment, not below zero", "Insurance risk table", reference, [cell]);
            // The order of the inputs (premium, reserve, catastrophe) has to match the row and
            // column order of PropertyCasualtyCorrelation, because Quadratic places the
            // placeholders by position.
            case "P&C insurance":
                return BermudaExplanationSupport.CalcOrInput(b, prefix, label, value,
                    BermudaExplanationSupport.Quadratic(PropertyCasualtyCorrelation, 0),
                    ModuleInputs(["Premium", "Reserve", "Catastrophe"]),
                    ExplanationFormat.Amount, "Premium, reserve and catastrophe charges combined with the P&C correlation matrix (25% premium–reserve, 12.5% premium–catastrophe)", "Insurance risk table", reference, [cell]);
        }

        // Every detail row of the insurance result is taken except the earned premium rows. The
        // list is not narrowed to row.Module.
        var details = insurance.Details.Where(d => !string.Equals(d.Module, "Earned premium", StringComparison.Ordinal)).ToList();
        // Detail rows are listed one by one only for additive modules, and only when there are
        // between 1 and MaxDetailSteps of them. Otherwise the charge is shown as a single input
        // below.
        if (AdditiveModules.Contains(row.Module) && details.Count > 0 && details.Count <= MaxDetailSteps)
        {
            var inputs = new List<string>();
            // Row step ids are numbered from 1 in the order of the detail list, and each row gives
            // the side (net or gross) that matches the charge.
            for (var i = 0; i < details.Count; i++)
                inputs.Add(b.Input($"{prefix}.row{i + 1}", InputLabel(ctx, details[i].InputId),
                    net ? details[i].NetCharge : details[i].GrossCharge, ExplanationFormat.Amount,
                    "Module input row (table)", reference));
            return BermudaExplanationSupport.CalcOrInput(b, prefix, label, value,
                BermudaExplanationSupport.Placeholders(inputs.Count), inputs, ExplanationFormat.Amount,
                "Sum of the module's input rows", ModuleRule(row.Module), reference, [cell]);
        }

        // This fallback shows the charge as a plain input, with the module's rule text as its
        // description.
        return b.Input(prefix, label, value, ExplanationFormat.Amount, ModuleRule(row.Module), reference, null, "", null, [cell]);

        // The component modules' own charges (gross or net as above), in the order the formula uses.
        List<string> ModuleInputs(IReadOnlyList<string> modules) => modules.Select((module, i) =>
        {
            // The first charge with that exact module name is used. When there is none, a null
            // amount is passed to the input step. Step ids follow the position in the list, not
            // the module name.
            var charge = insurance.Charges.FirstOrDefault(x => string.Equals(x.Module, module, StringComparison.Ordinal));
            return b.Input($"{prefix}.module{i + 1}", module, net ? charge?.NetCharge : charge?.GrossCharge, ExplanationFormat.Amount,
                ModuleRule(module), reference);
        }).ToList();
    }

    /// <summary>
    /// True when the name starts with "LT " or appears in either long-term module list. All
    /// comparisons are ordinal and case-sensitive.
    /// </summary>
    private static bool IsLongTerm(string module) =>
        module.StartsWith("LT ", StringComparison.Ordinal)
        || LongTermModules2019.Contains(module, StringComparer.Ordinal)
        || LongTermModules2024.Contains(module, StringComparer.Ordinal);

    /// <summary>
    /// Gives fixed rule text for each known module name. Any other name, including one with a
    /// different dash or case, gets the generic text.
    /// </summary>
    private static string ModuleRule(string module) => module switch
    {
        "Mortality" => "Pooled net amount at risk in USD charged by tier (0.397% up to 1bn, falling to 0.113% above 50bn); adjustable and accidental-death amounts at half.",
        "Stop loss" => "50% of retained annual earned premiums.",
        "Riders" => "25% of retained annual earned premiums.",
        "Morbidity / disability" => "Critical illness at three times the mortality tiers, disability claims at 7% or 10% of BEL, and active disability at a premium factor.",
        "Longevity" => "Net BEL of annuities × the prescribed factor for the age band (immediate or deferred).",
        "Variable annuity" => "Per guarantee row the larger of the guaranteed-value and amount-at-risk charges, less the reserve credit.",
        "Other insurance (2019)" => "Net BEL × 2% or 0.5% by product (2019 basis only).",
        "Lapse" => "Largest of the lapse-up, lapse-down and mass-lapse total losses, with the prescribed offsets by region.",
        "Expense" => "Expense stress losses, netted within each region and floored at zero.",
        "LT insurance — 2019 basis" => "Long-term modules combined with the 2019 correlation matrix.",
        "LT insurance — 2024 basis" => "Long-term modules, including lapse and expense, combined with the 2024 correlation matrix.",
        "LT insurance — transitioned" => "Weighted blend of the 2019 and 2024 bases during the transition period.",
        "Natural catastrophe" => "Net probable maximum loss less the imputed catastrophe premium plus the stressed reinsurance credit.",
        "Man-made catastrophe" => "Entity-level man-made catastrophe charge (Schedule XA), transitioned once.",
        "Catastrophe" => "Natural and man-made catastrophe charges combined as independent risks.",
        "Premium before cat adjustment" => "Premium exposures × premium factors by line of business, combined with the premium correlation matrix.",
        "Premium cat adjustment" => "Adjustment that removes catastrophe losses already in the premium factors.",
        "Premium" => "Premium charge less the catastrophe adjustment, not below zero.",
        "Reserve" => "Net loss and expense provisions × reserve factors by line of business, combined with the reserve correlation matrix.",
        "P&C insurance" => "Premium, reserve and catastrophe charges combined with the P&C correlation matrix.",
        _ => "BMA insurance risk module."
    };

    /// <summary>
    /// The id is trimmed, and null becomes empty. When it matches the id of any life, variable
    /// annuity, non-life, catastrophe or shock record on the run, it is passed through Words for
    /// display. Otherwise the trimmed id is returned as it is.
    /// </summary>
    private static string InputLabel(ExplanationContext ctx, string inputId)
    {
        var run = ctx.Run;
        var id = (inputId ?? string.Empty).Trim();
        if (run.BermudaLifeExposures.Any(x => BermudaExplanationSupport.Same(x.Id, id))
            || run.BermudaVaExposures.Any(x => BermudaExplanationSupport.Same(x.Id, id))
            || run.BermudaNonLifeExposures.Any(x => BermudaExplanationSupport.Same(x.Id, id))
            || run.BermudaCatastrophes.Any(x => BermudaExplanationSupport.Same(x.Id, id))
            || run.BermudaInsuranceShocks.Any(x => BermudaExplanationSupport.Same(x.Id, id)))
        {
            return BermudaExplanationSupport.Words(id);
        }
        return id;
    }

    /// <summary>
    /// Builds the full section for one asset id, using the BSCR package row for charges and the
    /// run's asset input for the rating and for the path with no row.
    /// </summary>
    private static ExplanationSection AssetSection(string id, ExplanationContext ctx)
    {
        var package = ctx.Results.BermudaBscr;
        var row = package.Assets.FirstOrDefault(x => BermudaExplanationSupport.Same(x.AssetId, id));
        var input = ctx.Run.Assets.FirstOrDefault(x => BermudaExplanationSupport.Same(x.Id, id));
        var b = NewBuilder(ctx);
        // With no row, the item can only be explained as missing, excluded or held through a fund.
        if (row is null)
            return AssetWithoutRow(b, id, input, ctx);
        // An item counts as look-through when its category says so (ignoring case), or when any
        // factor workpaper refers to an id other than the asset's own, which shows that underlying
        // holdings were charged.
        var lookThrough = string.Equals(row.BmaCategory, "Look-through", StringComparison.OrdinalIgnoreCase)
                          || row.FactorWorkpapers.Any(f => !BermudaExplanationSupport.Same(f.ReferenceId, row.AssetId));
        var name = string.IsNullOrWhiteSpace(row.AssetName) ? row.AssetId : row.AssetName;
        // The rating clause appears only when the row carries a rating, and it is formatted with
        // the invariant culture so the text does not depend on locale.
        var ratingClause = row.BscrRating is { } brk ? ", BSCR rating " + brk.ToString(CultureInfo.InvariantCulture) : string.Empty;
        b.Summary(lookThrough
            ? $"{name} is a fund charged on a look-through basis: each underlying holding is classified and charged separately. Charges here are this item's own; the Bermuda BSCR results page combines them across the portfolio."
            : $"{name}: {row.BmaCategory}{ratingClause}. Charges here are this item's own; the Bermuda BSCR results page combines them across the portfolio.");
        b.Group("Classification and value", "BMA classification of the item and the value the charges are applied to.");
        b.Text("bscr.class.category", "BMA category", lookThrough ? "Look-through (underlying holdings classified separately)" : row.BmaCategory,
            ClassificationSource(ctx, "Asset", id, "asset class, name and CIC code on the Assets tab"));
        // A stored rating is shown as it is. Without one, a rating is derived only for items that
        // are not look-through and have an input, as the nested check requires.
        if (row.BscrRating is { } brating)
            b.Text("bscr.class.rating", "BSCR rating", brating.ToString(CultureInfo.InvariantCulture),
                "Credit quality step on the Assets tab + 1 (0 for top-rated government bonds, 8 when unrated), or a BMA item override");
        else if (!lookThrough && input is not null)
        {
            // The factor at rating 0 is used only as a test: a null result skips the lookup of the
            // asset result, so no rating step is added.
            var expectedFactor = BermudaBscrEngine.FixedIncomeFactor(row.BmaCategory, 0);
            var result = expectedFactor is null ? null : ctx.Results.Assets.FirstOrDefault(x => BermudaExplanationSupport.Same(x.Id, id));
            if (result is not null)
                b.Text("bscr.class.rating", "BSCR rating", BermudaBscrEngine.ResolveRating(input, result).ToString(CultureInfo.InvariantCulture),
                    "Credit quality step on the Assets tab + 1 (0 for top-rated government bonds, 8 when unrated); the factor of this category does not depend on it");
        }
        if (row.EquityApplicable && !lookThrough && !string.IsNullOrWhiteSpace(row.EquityCategory))
            b.Text("bscr.class.equity", "Equity category", row.EquityCategory,
                ClassificationSource(ctx, "Asset", id, "asset class and name on the Assets tab"));
        b.Text("bscr.class.status", "Calculation status", BermudaExplanationSupport.Status(row.Status));
        // The base value step's id is passed to each charge group, so their formulas multiply
        // against this one step.
        var baseRef = b.Input("bscr.base", "Base value", row.BaseValue, ExplanationFormat.Amount,
            lookThrough
                ? "Fund value from the look-through valuation, in " + b.Currency
                : "Balance-sheet value of the asset (shared valuation, Assets tab), in " + b.Currency + "; the factor and currency charges apply to it",
            null, null, "", null, [nameof(BermudaAssetChargeResult.BaseValue)]);
        // UnchargedReason gives the text used when a group has no charge. It uses the group's own
        // wording only when the asset's classification was resolved.
        FactorGroup(b, "Fixed income investment risk (C_fi)", FixedIncomeModule, "bscr.fi", row.FactorWorkpapers, row.FixedIncomeCharge, row.FixedIncomeEffectiveFactor, baseRef, row.BaseValue, nameof(BermudaAssetChargeResult.FixedIncomeCharge), Regulation.Bscr.FixedIncome, UnchargedReason(row, "Not a fixed income asset under the BMA classification, so there is no fixed income charge."), lookThrough, package);
        FactorGroup(b, "Equity investment risk (C_eq)", EquityModule, "bscr.eq", row.FactorWorkpapers, row.EquityCharge, row.EquityEffectiveFactor, baseRef, row.BaseValue, nameof(BermudaAssetChargeResult.EquityCharge), Regulation.Bscr.Equity, UnchargedReason(row, "Not an equity-type asset under the BMA classification, so there is no equity charge."), lookThrough, package);
        // The split into equity types is added only when an equity charge exists.
        if (row.EquityCharge is not null)
            EquityTypes(b, row.EquityType1Charge, row.EquityType2Charge, row.EquityType3Charge, row.EquityType4Charge);
        InterestGroup(b, baseRef, row.BaseValue, row.InterestBaseValue, row.InterestApplicable, row.InterestDownValue, row.InterestUpValue, row.InterestDownLoss, row.InterestUpLoss, row.InterestRateCharge,
            false, "Asset revalued on the BMA downward-shock curve for " + BermudaExplanationSupport.Code(row.Currency) + ", same cashflows and spread",
            "Asset revalued on the BMA upward-shock curve for " + BermudaExplanationSupport.Code(row.Currency) + ", same cashflows and spread",
            "Not calculated: complete BMA base, down and up curves for " + BermudaExplanationSupport.Code(row.Currency) + " are needed (BMA curves on the BMA sheet), or the revaluation of this asset failed.",
            "Not interest-rate sensitive under the BMA classification, so there is no interest rate charge.");
        // Revaluation evidence uses the interest base value when there is one, and the
        // balance-sheet base value otherwise.
        AddRevaluationEvidence(b, ctx, row.InterestBaseValue ?? row.BaseValue);
        CurrencyGroup(b, baseRef, row.CurrencyShock, row.CurrencyCharge, row.Currency);
        ConcentrationGroup(b, package, "Asset", row.AssetId, row.ConcentrationApplicable, row.ConcentrationCharge, row.ConcentrationExposure, row.ConcentrationEffectiveFactor);
        // The headline is the subtotal step when SubtotalGroup returns one, and the base value
        // step otherwise.
        var headline = SubtotalGroup(b, row.Status, row.DisplaySubtotal);
        b.Headline(headline ?? baseRef);
        // Any status other than Complete adds an issue, even when the other charges were
        // calculated.
        if (row.Status != BermudaCalculationStatus.Complete)
            b.Issue("At least one Bermuda charge for this item could not be calculated; see the steps marked not available.");
        return b.Build();
    }

    /// <summary>
    /// Explains an id that has no row of its own in the BSCR package. In order, it checks for no
    /// input, for an exclusion override, and for funds holding the item, and the first match
    /// decides the returned status.
    /// </summary>
    private static ExplanationSection AssetWithoutRow(ExplanationBuilder b, string id, AssetInput? input, ExplanationContext ctx)
    {
        var package = ctx.Results.BermudaBscr;
        if (input is null)
        {
            b.Summary("No Bermuda BSCR result exists for this item in the current calculation.");
            return b.Build(ExplanationStatus.Unavailable);
        }
        var name = string.IsNullOrWhiteSpace(input.Name) ? input.Id : input.Name;
        if (Excluded(ctx, "Asset", id))
        {
            b.Summary($"{name} is excluded from Bermuda BSCR by a BMA item override (Include = FALSE on the BMA sheet), so it carries no BSCR charge.");
            return b.Build(ExplanationStatus.NotApplicable);
        }
        // Funds are the other package rows whose factor workpapers refer to this id. A row's own
        // id is left out so the item cannot count as its own fund.
        var funds = package.Assets
            .Where(a => !BermudaExplanationSupport.Same(a.AssetId, id)
                        && a.FactorWorkpapers.Any(f => BermudaExplanationSupport.Same(f.ReferenceId, id)))
            .ToList();
        // With no fund, the wording and the status depend on whether the input is marked as held
        // only through a fund.
        if (funds.Count == 0)
        {
            b.Summary(input.LookThroughOnly
                ? $"{name} is held only through a fund (look-through only), so it has no Bermuda row of its own. No fund in this calculation lists it as a look-through holding; check the fund's holdings."
                : $"{name} has no valuation result in this calculation, so no Bermuda BSCR charge was calculated.");
            return b.Build(input.LookThroughOnly ? ExplanationStatus.NotApplicable : ExplanationStatus.Unavailable);
        }
        b.Summary($"{name} is held through {string.Join(", ", funds.Select(o => o.AssetId))}. Bermuda BSCR charges it inside the fund's row on a look-through basis, so it has no row of its own; its part of the fund's charges is shown below.");
        string? firstId = null;
        // At most five funds get groups, while the summary above names every fund. Step prefixes
        // bscr.lt1 to bscr.lt5 keep each fund's steps apart.
        for (var f = 0; f < funds.Count && f < 5; f++)
        {
            var fundResult = funds[f];
            var prefix = $"bscr.lt{f + 1}";
            b.Group("Charged within fund " + fundResult.AssetId, "Look-through holding value × the prescribed factor for its own BMA category and rating.");
            // One fund can hold several workpaper parts for the same item, and each becomes its
            // own fragment.
            var parts = fundResult.FactorWorkpapers.Where(x => BermudaExplanationSupport.Same(x.ReferenceId, id)).ToList();
            for (var i = 0; i < parts.Count; i++)
            {
                var part = parts[i];
                var isEquity = string.Equals(part.Module, EquityModule, StringComparison.Ordinal);
                // The equity module selects the equity regulation reference. Every other module is
                // cited under fixed income.
                var target = Fragment(b, $"{prefix}.part{i + 1}", part, isEquity ? Regulation.Bscr.Equity : Regulation.Bscr.FixedIncome, string.Empty, null,
                    "Value of this holding in the look-through valuation of " + fundResult.AssetId,
                    isEquity ? "Equity charge within the fund" : "Fixed income charge within the fund", part.Charge, null);
                // The first fragment added across all funds becomes the headline. If no fund
                // yields a part, no headline is set.
                firstId ??= target;
            }
        }
        if (firstId is not null)
            b.Headline(firstId);
        // AggregatedOnly marks that the charges shown are the item's share inside fund rows, not a
        // total of its own.
        return b.Build(ExplanationStatus.AggregatedOnly);
    }

    /// <summary>
    /// Returns the text for a missing charge. It gives the caller's reason when the classification
    /// was resolved, and a general no-classification message otherwise.
    /// </summary>
    private static string? UnchargedReason(BermudaAssetChargeResult row, string otherwise)
        => row.ClassificationResolved ? otherwise
            : "No BSCR market classification for this asset (for example receivables or related undertakings), so it carries no market charge. Review the asset class or add a BMA item override with an asset category.";
}
