/*
 * Builds explanation content for the ICS results: a capped insurance audit table, a traced
 * breakdown of one look-through row, the management-action add-back steps and a lookup of capital
 * tier amounts. For a look-through row, LookThroughSection caches what BuildLookThrough assembles.
 * BuildLookThrough adds inputs to an ExplanationBuilder and derives entries by formula from keys
 * added earlier, so later formulas such as the scale and the signed losses refer back to the
 * exposure, reference base and scale entries. LookThroughInput and LookThroughLoss handle missing
 * values: a blank entry, or a plain input in place of a formula.
 */
using System.Collections.Generic;
using System.Linq;
using MimeNo.Models;

namespace MimeNo.Engine.Explanations;

public sealed partial class IcsExplainer : IItemExplainer, ICellExplainer
{
    /// <summary>
    /// Makes a ten-column table with one row per audit entry, keeping only the first 200 entries.
    /// The six amount cells are fetched by property name through IcsDisplayMask.Value rather than
    /// read directly, and area and status are turned into words.
    /// </summary>
    private static ExplanationTable InsuranceAuditTable(string title, IReadOnlyList<IcsInsuranceAuditRow> rows) =>
        new()
        {
            Title = title,
            Columns = new[]
            {
                new ExplanationTableColumn("Area", ExplanationFormat.Text),
                new ExplanationTableColumn("Component", ExplanationFormat.Text),
                new ExplanationTableColumn("Scenario", ExplanationFormat.Text),
                new ExplanationTableColumn("Base value", ExplanationFormat.Amount),
                new ExplanationTableColumn("Stressed value", ExplanationFormat.Amount),
                new ExplanationTableColumn("Gross charge", ExplanationFormat.Amount),
                new ExplanationTableColumn("Without actions", ExplanationFormat.Amount),
                new ExplanationTableColumn("After other actions", ExplanationFormat.Amount),
                new ExplanationTableColumn("With all actions", ExplanationFormat.Amount),
                new ExplanationTableColumn("Status", ExplanationFormat.Text)
            },
            Rows = rows.Take(200).Select(x => (IReadOnlyList<object?>)new object?[]
            {
                AreaWords(x.Area),
                Plain(x.Component),
                Plain(x.Scenario),
                IcsDisplayMask.Value(x, nameof(IcsInsuranceAuditRow.BaseValue)),
                IcsDisplayMask.Value(x, nameof(IcsInsuranceAuditRow.StressedValue)),
                IcsDisplayMask.Value(x, nameof(IcsInsuranceAuditRow.GrossCharge)),
                IcsDisplayMask.Value(x, nameof(IcsInsuranceAuditRow.WithoutActions)),
                IcsDisplayMask.Value(x, nameof(IcsInsuranceAuditRow.AfterNonFdbActions)),
                IcsDisplayMask.Value(x, nameof(IcsInsuranceAuditRow.WithAllActions)),
                StatusWords(x.Status)
            }).ToList(),
            Note = "Signed losses: a negative amount is a gain."
        };

    /// <summary>
    /// Returns the explanation for one look-through row, reusing a cached section when the row can
    /// be found in the results.
    /// </summary>
    private static ExplanationSection LookThroughSection(IcsLookThroughChargeRow row, ExplanationContext context)
    {
        // The position of this row in AssetLookThroughAudit becomes the cache key, so the same row
        // gets the same section on later calls.
        var rowIndex = IndexOf(context.Results.InsuranceCapitalStandard.AssetLookThroughAudit, row);
        // A row that is not in the list (index below zero) passes a null key. Otherwise the key is
        // "lookthrough|" plus the index in invariant digits, for example "lookthrough|3" for the
        // fourth row.
        return Cached(context, rowIndex < 0 ? null : "lookthrough|" + rowIndex.ToString(Invariant), () => BuildLookThrough(row, context));
    }

    /// <summary>
    /// Lays out the look-through trace in three groups: owned exposure and scale, interest-rate
    /// repricing and losses, then the other risk charges. Each entry is tied to the row's cell
    /// through cells:, and formulas refer to the keys of entries added before them.
    /// </summary>
    private static ExplanationSection BuildLookThrough(IcsLookThroughChargeRow row, ExplanationContext context)
    {
        var builder = NewBuilder(context);
        // Finds the fund holding whose AssetId matches the row's wrapper id using Same. If none
        // matches, the exposure cannot be shown as a product and is added as a plain input below.
        var asset = context.Results.InsuranceCapitalStandard.Assets.FirstOrDefault(x => Same(x.AssetId, row.WrapperAssetId));
        // A blank or whitespace underlying name falls back to the underlying asset id for the
        // summary text.
        var underlyingName = string.IsNullOrWhiteSpace(row.UnderlyingName) ? row.UnderlyingAssetId : row.UnderlyingName;
        var method = Regulation.Ics.LookThrough;
        builder.Group("Owned exposure", "The fund's owned share of the underlying holding and the scale applied to its risk results.");
        builder.Input("ics.lt.weight", "Holding weight", row.Weight, ExplanationFormat.Percent, "Fund holdings: weight in the full-holdings fund definition (nested funds multiplied through)", method, null, "", null, cells: new[] { nameof(IcsLookThroughChargeRow.Weight) });
        // With the fund found, exposure is shown as fund base value × weight. For example,
        // 1,000,000 × 25% gives 250,000, and the row's own Exposure is the value shown.
        if (asset is not null)
        {
            builder.Input("ics.lt.fund", "Fund base value", asset.BaseValue, ExplanationFormat.Amount, "Base value of the fund holding " + row.WrapperAssetId.Trim(), method, null, "");
            Derive(builder, "ics.lt.exposure", "Owned exposure", row.Exposure, "{0}*{1}",
                new[] { "ics.lt.fund", "ics.lt.weight" }, ExplanationFormat.Amount, "Fund base value × holding weight",
                "Owned exposure from the look-through calculation", method, new[] { nameof(IcsLookThroughChargeRow.Exposure) });
        }
        else
        {
            // Same key and cell as the derived branch, so later formulas that use ics.lt.exposure
            // work either way.
            builder.Input("ics.lt.exposure", "Owned exposure", row.Exposure, ExplanationFormat.Amount, "Fund base value × holding weight", method, null, "", null, cells: new[] { nameof(IcsLookThroughChargeRow.Exposure) });
        }
        builder.Input("ics.lt.refbase", "Base value of the underlying holding", row.ReferenceBaseValue, ExplanationFormat.Amount,
            "Valuation of the underlying holding as a reference unit", method, null, "", null, cells: new[] { nameof(IcsLookThroughChargeRow.ReferenceBaseValue) });
        // Scale is exposure ÷ underlying base value. For example, 250,000 ÷ 500,000 gives 0.5,
        // which every underlying risk result below is multiplied by.
        Derive(builder, "ics.lt.scale", "Scale", row.Scale, "{0}/{1}",
            new[] { "ics.lt.exposure", "ics.lt.refbase" }, ExplanationFormat.Factor, "Owned exposure ÷ underlying base value",
            "Scale from the look-through calculation", method, new[] { nameof(IcsLookThroughChargeRow.Scale) });

        builder.Group("Interest rate", "The underlying holding's repriced values, scaled to the owned exposure.");
        LookThroughInput(builder, "ics.lt.model", "Underlying base value repriced from cashflows", row.ReferenceInterestModelBaseValue, ExplanationFormat.Amount, "Underlying holding repriced at base", nameof(IcsLookThroughChargeRow.ReferenceInterestModelBaseValue));
        LookThroughInput(builder, "ics.lt.mrvalue", "Underlying value in the mean-reversion scenario", row.ReferenceInterestMeanReversionValue, ExplanationFormat.Amount, "Underlying holding repriced under the ICS mean-reversion scenario", nameof(IcsLookThroughChargeRow.ReferenceInterestMeanReversionValue));
        LookThroughInput(builder, "ics.lt.upvalue", "Underlying value in the level-up scenario", row.ReferenceInterestUpValue, ExplanationFormat.Amount, "Underlying holding repriced under the ICS level-up scenario", nameof(IcsLookThroughChargeRow.ReferenceInterestUpValue));
        LookThroughInput(builder, "ics.lt.downvalue", "Underlying value in the level-down scenario", row.ReferenceInterestDownValue, ExplanationFormat.Amount, "Underlying holding repriced under the ICS level-down scenario", nameof(IcsLookThroughChargeRow.ReferenceInterestDownValue));
        LookThroughInput(builder, "ics.lt.spread", "Underlying pricing spread", row.ReferenceInterestPricingSpread, ExplanationFormat.Rate, "Spread solved for the underlying holding at base", nameof(IcsLookThroughChargeRow.ReferenceInterestPricingSpread));
        // A loss is traced as a formula only when interest results are available and the matching
        // scenario value exists. Otherwise LookThroughLoss adds the stored loss as a plain input.
        var interestAvailable = row.InterestAvailable;
        LookThroughLoss(builder, "ics.lt.mr", "Signed mean-reversion loss", row.InterestMeanReversionSignedLoss, interestAvailable && row.ReferenceInterestMeanReversionValue.HasValue, "ics.lt.mrvalue", nameof(IcsLookThroughChargeRow.InterestMeanReversionSignedLoss));
        LookThroughLoss(builder, "ics.lt.up", "Signed level-up loss", row.InterestUpSignedLoss, interestAvailable && row.ReferenceInterestUpValue.HasValue, "ics.lt.upvalue", nameof(IcsLookThroughChargeRow.InterestUpSignedLoss));
        LookThroughLoss(builder, "ics.lt.down", "Signed level-down loss", row.InterestDownSignedLoss, interestAvailable && row.ReferenceInterestDownValue.HasValue, "ics.lt.downvalue", nameof(IcsLookThroughChargeRow.InterestDownSignedLoss));

        builder.Group("Other risks", "The underlying holding's risk results multiplied by the scale.");
        LookThroughInput(builder, "ics.lt.ndsrup", "Signed NDSR up loss", row.NdsrUpSignedLoss, ExplanationFormat.Amount, "Underlying holding's result × scale (recognised spread-increase loss)", nameof(IcsLookThroughChargeRow.NdsrUpSignedLoss));
        LookThroughInput(builder, "ics.lt.ndsrdown", "Signed NDSR down loss", row.NdsrDownSignedLoss, ExplanationFormat.Amount, "Underlying holding's result × scale (recognised spread-decrease loss)", nameof(IcsLookThroughChargeRow.NdsrDownSignedLoss));
        // When NoDampenerBasis returns a basis name, the NAD entry says it is not applied on that
        // basis. Otherwise it is described as the dampener of the underlying equity category.
        var basisReason = NoDampenerBasis(context);
        builder.Input("ics.lt.nad", "Neutral adjusted dampener", row.EquityNad, ExplanationFormat.Percent,
            basisReason is not null
                ? "Not applied on the " + basisReason + " basis: its equity level stress has no dampener"
                : "Dampener of the underlying holding's equity category",
            Regulation.Ics.EquityNad, null, "", null, cells: new[] { nameof(IcsLookThroughChargeRow.EquityNad) });
        builder.Input("ics.lt.eqlevel", "Equity level loss", row.EquityLevelCharge, ExplanationFormat.Amount,
            "Underlying holding's result × scale (equity level loss)", Regulation.Ics.EquityLevel, null, "", null, cells: new[] { nameof(IcsLookThroughChargeRow.EquityLevelCharge) });
        builder.Input("ics.lt.eqvol", "Equity volatility loss", row.EquityVolatilityCharge, ExplanationFormat.Amount,
            "Underlying holding's result × scale (volatility loss)", Regulation.Ics.EquityVolatility, null, "", null, cells: new[] { nameof(IcsLookThroughChargeRow.EquityVolatilityCharge) });
        // Equity charge is level loss + volatility loss. For example, 12,000 + 3,000 gives 15,000.
        Derive(builder, "ics.lt.equity", "Equity charge", row.EquityCharge, "{0}+{1}",
            new[] { "ics.lt.eqlevel", "ics.lt.eqvol" }, ExplanationFormat.Amount, "Level loss + volatility loss",
            "Equity charge of the owned holding", Regulation.Ics.EquityAggregation, new[] { nameof(IcsLookThroughChargeRow.EquityCharge) });
        builder.Input("ics.lt.re", "Real estate loss", row.RealEstateCharge, ExplanationFormat.Amount,
            "Underlying holding's result × scale (25% property stress)", Regulation.Ics.RealEstate, null, "", null, cells: new[] { nameof(IcsLookThroughChargeRow.RealEstateCharge) });
        LookThroughInput(builder, "ics.lt.crexposure", "Credit exposure", row.CreditExposure, ExplanationFormat.Amount, "Underlying holding's result × scale (credit exposure)", nameof(IcsLookThroughChargeRow.CreditExposure));
        // The credit method comes from the row's factor reference and is used whether or not a
        // factor exists, so the blank entry and the credit charge cite the same table.
        var creditMethod = Regulation.Ics.CreditFactorTable(row.CreditFactorReference);
        if (row.CreditFactor.HasValue)
        {
            // A blank factor reference uses a generic description in place of the table's
            // citation.
            builder.Input("ics.lt.crfactor", "Credit factor", row.CreditFactor, ExplanationFormat.Percent,
                string.IsNullOrWhiteSpace(row.CreditFactorReference) ? "Underlying holding's credit factor" : creditMethod.Citation, creditMethod, null, "", null, cells: new[] { nameof(IcsLookThroughChargeRow.CreditFactor) });
        }
        else
        {
            // With no factor, the credit factor entry is blank but keeps its key, so the credit
            // charge formula below still has both of its inputs.
            Blank(builder, "ics.lt.crfactor", "Credit factor", "No credit factor applies to the underlying holding.", new[] { nameof(IcsLookThroughChargeRow.CreditFactor) }, ExplanationFormat.Percent, creditMethod);
        }
        // Credit charge is exposure × factor, floored at zero. For example, 40,000 × 2% gives 800,
        // and a negative product shows as 0.
        Derive(builder, "ics.lt.credit", "Credit charge", row.CreditCharge, "MAX(0,{0}*{1})",
            new[] { "ics.lt.crexposure", "ics.lt.crfactor" }, ExplanationFormat.Amount, "Credit exposure × factor",
            "Underlying holding's result × scale (credit charge)", creditMethod, new[] { nameof(IcsLookThroughChargeRow.CreditCharge) });
        // The description names the property group when it is set, otherwise the connected group,
        // and uses generic wording when both are blank. Real-estate rows cite the real-estate
        // concentration rule.
        builder.Input("ics.lt.conc", "Concentration allocation", row.ConcentrationAllocation, ExplanationFormat.Amount,
            string.IsNullOrWhiteSpace(row.ConnectedGroup) && string.IsNullOrWhiteSpace(row.PropertyGroup)
                ? "Share of the group concentration charge"
                : "Share of the concentration charge of group " + (string.IsNullOrWhiteSpace(row.PropertyGroup) ? row.ConnectedGroup.Trim() : row.PropertyGroup.Trim()),
            row.IsRealEstate ? Regulation.Ics.ConcentrationRealEstate : Regulation.Ics.Concentration, null, "", null, cells: new[] { nameof(IcsLookThroughChargeRow.ConcentrationAllocation) });

        // The owned exposure is the headline figure of this section.
        builder.Headline("ics.lt.exposure");
        builder.Summary($"Owned share of {underlyingName} held through fund holding {row.WrapperAssetId.Trim()}: each risk result of the underlying holding is multiplied by the scale.");
        // The section is marked Partial if any of the interest, equity or credit statuses is not
        // Complete. Otherwise null is passed.
        return builder.Build(row.InterestStatus != IcsCalculationStatus.Complete || row.EquityStatus != IcsCalculationStatus.Complete || row.CreditStatus != IcsCalculationStatus.Complete ? ExplanationStatus.Partial : null);
    }

    /// <summary>
    /// Adds a look-through input when the value exists. A null value gives a blank entry under the
    /// same key and cell, so any formula using the key still finds it.
    /// </summary>
    private static void LookThroughInput(ExplanationBuilder builder, string key, string label, double? value, ExplanationFormat format, string source, string cell)
    {
        if (value.HasValue)
        {
            builder.Input(key, label, value, format, source, Regulation.Ics.LookThrough, null, "", null, cells: new[] { cell });
            return;
        }

        Blank(builder, key, label, "Not available for the underlying holding.", new[] { cell }, format, Regulation.Ics.LookThrough);
    }

    /// <summary>
    /// Traces one signed interest-rate loss. The loss is the underlying base value minus the
    /// scenario value, times the scale, and a negative result is a gain.
    /// </summary>
    private static void LookThroughLoss(ExplanationBuilder builder, string key, string label, double value, bool available, string scenarioKey, string cell)
    {
        // Without a repricing, the stored value is still shown, with text saying no loss is
        // included, rather than a formula whose inputs would be missing.
        if (!available)
        {
            builder.Input(key, label, value, ExplanationFormat.Amount, "The underlying holding has no interest rate repricing: no loss is included", Regulation.Ics.LookThrough, null, "", null, cells: new[] { cell });
            return;
        }

        // Uses ics.lt.refbase, not the repriced model base, as the starting value. For example,
        // (500,000 − 480,000) × 0.5 gives 10,000.
        Derive(builder, key, label, value, "({0}-{1})*{2}",
            new[] { "ics.lt.refbase", scenarioKey, "ics.lt.scale" }, ExplanationFormat.Amount, "(Underlying base value − scenario value) × scale",
            "Signed loss from the look-through calculation", Regulation.Ics.InterestRevaluation, new[] { cell });
    }

    /// <summary>
    /// Trims the text and shortens anything over 60 characters to at most 60, ending with an
    /// ellipsis. Null becomes an empty string.
    /// </summary>
    private static string ClipLabel(string? text)
    {
        var value = (text ?? string.Empty).Trim();
        // For a 75-character text, this keeps the first 59 characters, trims trailing spaces and
        // adds "…", giving 60 characters or fewer.
        return value.Length > 60 ? value[..59].TrimEnd() + "…" : value;
    }

    /// <summary>
    /// Spells out how the FDB cap turns the management-action credit into add-back.
    /// </summary>
    private static void AddManagementActionAddBack(ExplanationBuilder builder, IcsCalculationSummary summary)
    {
        // The cell references for the add-back are shared by all three branches.
        var managementRefs = SummaryCell(nameof(IcsCalculationSummary.ManagementActionFdbCapAddBack));
        // A blank basis becomes an empty note. Otherwise the basis text goes through Plain and is
        // used as the note.
        var basis = string.IsNullOrWhiteSpace(summary.ManagementActionBasis) ? string.Empty : Plain(summary.ManagementActionBasis);
        // When the cap applies, the add-back is the FDB benefit above the cap. The formula also
        // uses ics.sum.div, an entry this method does not add itself.
        if (summary.ManagementActionCapApplied)
        {
            builder.Input("ics.sum.ma.nonfdb", "Diversified charge after non-FDB actions", summary.DiversifiedAfterNonFdbActions, ExplanationFormat.Amount,
                "Life and market after the management actions other than future discretionary benefits, combined with the Table 34 correlations", Regulation.Ics.ManagementActions, null, "");
            builder.Input("ics.sum.ma.cap", "Initial FDB liabilities (cap)", summary.ManagementActionFdbCap, ExplanationFormat.Amount,
                "ICS insurance settings, management actions: initial FDB liabilities", Regulation.Ics.ManagementActions, null, "");
            // For example, after non-FDB actions 120 and with all actions 80, the benefit is 40.
            // With a cap of 30, 10 is added back, and a cap of 50 gives 0.
            Derive(builder, "ics.sum.addback", "Management-action benefit above the FDB cap (added back)",
                summary.ManagementActionFdbCapAddBack, "MAX(0,MAX(0,{0}-{1})-{2})", new[] { "ics.sum.ma.nonfdb", "ics.sum.div", "ics.sum.ma.cap" }, ExplanationFormat.Amount,
                "FDB benefit (after non-FDB actions − with all actions, not below zero) above the cap, not below zero", "Management-action add-back from the ICS calculation",
                Regulation.Ics.ManagementActions, managementRefs, basis);
        }
        else if (summary.ManagementActionFdbCapAddBack > 0)
        {
            // This branch is reached when the cap is not applied but a positive add-back exists.
            // The whole benefit of the actions is then added back.
            builder.Input("ics.sum.ma.before", "Diversified charge before management actions", summary.DiversifiedBeforeManagementActions, ExplanationFormat.Amount,
                "Life and market before any management action, combined with the Table 34 correlations", Regulation.Ics.ManagementActions, null, "");
            // For example, 100 before actions and 85 with all actions gives an add-back of 15. The
            // note says why no action credit is recognised.
            Derive(builder, "ics.sum.addback", "Management-action benefit above the FDB cap (added back)",
                summary.ManagementActionFdbCapAddBack, "MAX(0,{0}-{1})", new[] { "ics.sum.ma.before", "ics.sum.div" }, ExplanationFormat.Amount,
                "Charge before actions − charge with all actions, not below zero", "Management-action add-back from the ICS calculation",
                Regulation.Ics.ManagementActions, managementRefs,
                "The evidence for management actions is incomplete, so no favourable action credit is recognised. " + basis);
        }
        else
        {
            // This branch is reached when the cap is not applied and the add-back is zero or less.
            // The stored value is shown as a plain input with the add-back cells.
            builder.Input("ics.sum.addback", "Management-action benefit above the FDB cap (added back)", summary.ManagementActionFdbCapAddBack, ExplanationFormat.Amount,
                "No management action changes the life or market bases, so nothing is added back", Regulation.Ics.ManagementActions, null, basis, null, cells: managementRefs);
        }
    }

    /// <summary>
    /// Maps a tier key to its amount. Any key other than the four listed, including an unknown one,
    /// returns Tier2NonPaidUp.
    /// </summary>
    private static double TierAmount(IcsCapitalTieringResult tiering, string key) => key switch
    {
        "t1u" => tiering.Tier1Unlimited,
        "t1l" => tiering.Tier1Limited,
        "t1lp" => tiering.Tier1LimitedLossAbsorbing,
        "t2pu" => tiering.Tier2PaidUp,
        _ => tiering.Tier2NonPaidUp
    };
}
