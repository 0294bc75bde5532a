/*
 * Builds the ICS explanation for one holding. AssetSection walks an asset charge row through
 * grouped sections written into one shared ExplanationBuilder: classification, interest rate,
 * NDSR, equity, real estate, currency, credit and concentration. It then closes with the item
 * total, an optional fund look-through table, issues, a headline and a summary. Figures are read
 * through IcsDisplayMask.Value, which gives null where a value is not shown; a null total leaves
 * the total blank and names the incomplete risks. The two basis helpers at the end choose the
 * framework wording passed to the equity and real estate sections.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MimeNo.Engine.Ics;
using MimeNo.Models;

namespace MimeNo.Engine.Explanations;

public sealed partial class IcsExplainer : IItemExplainer, ICellExplainer
{
    private const string Regime = "ICS";

    #region Per-asset explanation

    /// <summary>
    /// The total derivation refers to ids such as "ics.ir.charge" and "ics.cr.charge", which the
    /// risk helpers register. Those helpers must therefore run before the item total is built.
    /// </summary>
    private static ExplanationSection AssetSection(IcsAssetChargeResult row, ExplanationContext context)
    {
        var b = NewBuilder(context);
        var package = context.Results.InsuranceCapitalStandard;
        // The matching asset input may be missing, so later helpers receive a nullable input.
        var input = context.Run.Assets.FirstOrDefault(x => Same(x.Id, row.AssetId));
        // If several classifications share this asset id, the last one in the list is used.
        var classification = context.Run.IcsAssetClassifications.LastOrDefault(x => Same(x.AssetId, row.AssetId));
        // Any underlying charge marks the holding as looked through. This drives the treatment
        // reference and the fund look-through group.
        var lookThrough = row.LookThroughCharges.Count > 0;

        b.Group("Item and classification", "How the ICS classifies this holding; every risk below starts from its base value.");
        b.Input("ics.base", "Base value", IcsDisplayMask.Value(row, nameof(row.BaseValue)),
            source: $"Valuation of the holding in {b.Currency} (Assets tab market value, converted at the FX rate)",
            reference: Regulation.Ics.Mav, cells: [nameof(row.BaseValue)]);
        // The source wording reports whether the class came from an explicit classification entry
        // or was derived, for example when the classification is missing or blank.
        b.Text("ics.asset.class", "Credit exposure class", Plain(row.CreditExposureClass),
            string.IsNullOrWhiteSpace(classification?.CreditExposureClass) ? "Derived from the asset class" : "ICS asset classifications: CreditExposureClass");
        b.Text("ics.asset.rating", "ICS rating category", row.RatingCategoryDisplay, Brief(row.RatingSelectionBasis), Regulation.Ics.Rating);
        // The reference is the look-through rule when underlying charges exist, else the
        // no-look-through equity rule when applied, else none.
        b.Text("ics.asset.treatment", "Economic treatment", TreatmentWords(row.EconomicTreatment), reference: lookThrough ? Regulation.Ics.LookThrough : row.NoLookThroughEquityApplied ? Regulation.Ics.NoLookThrough : null);

        AddAssetInterest(b, row, input, context);
        AddNdsrGroup(b, row.NdsrAudit, NdsrItem.Asset, row, context);
        // Comparing with true makes missing ICS parameters count as false.
        AddAssetEquity(b, row, classification, context.Run.IcsParameters?.NadAppliesToInfrastructureEquity == true, NoDampenerBasis(context), ExplainedBasis(context));
        AddAssetRealEstate(b, row, input, classification, ExplainedBasis(context));
        AddAssetCurrency(b, row, input, context);
        AddAssetCredit(b, row, classification);
        AddAssetConcentration(b, row, classification, package);

        b.Group("Item total", "Sum of this holding's ICS charges before portfolio diversification.");
        var total = IcsDisplayMask.Value(row, nameof(row.DisplayTotal));
        // A null total shows a blank line that lists the missing risks. Otherwise the seven charge
        // ids fill {0} to {6} in order. For example, 10+0+5+0+2+3+0 gives 20.
        if (total is null)
            Blank(b, "ics.total", "Item total before diversification",
                $"Shown only when every risk for this holding is calculated. Incomplete: {MissingRisks(row)}.",
                TotalCells, MimeNo.Models.ExplanationFormat.Amount, Regulation.Ics.Pcr);
        else
            Derive(b, "ics.total", "Item total before diversification", total, "{0}+{1}+{2}+{3}+{4}+{5}+{6}",
                   ["ics.ir.charge", "ics.ndsr.charge", "ics.eq.charge", "ics.re.charge", "ics.fx.charge", "ics.cr.charge", "ics.conc.charge"],
                   MimeNo.Models.ExplanationFormat.Amount, "Interest + NDSR + equity + real estate + currency + credit + concentration", "Item total from the ICS calculation", Regulation.Ics.Pcr, TotalCells,
                   note: "Not an allocation of the requirement: the portfolio combines each risk with the ICS correlations.");
        b.GroupResult("ics.total");

        if (lookThrough)
        {
            b.Group("Fund look-through", "Owned underlying holdings of the fund; each risk above is the sum over these holdings.");
            b.Text("ics.lt.count", "Owned underlying holdings", row.LookThroughCharges.Count.ToString(Invariant), "Full-holdings fund definition", Regulation.Ics.LookThrough);
            b.Table(LookThroughTable(row));
        }

        AddIssues(b, package, row.AssetId);
        b.Headline("ics.total");
        // Falls back to the asset id when the holding has no usable name.
        var name = string.IsNullOrWhiteSpace(row.AssetName) ? row.AssetId : row.AssetName;
        b.Summary(total is { } sum
            ? $"ICS charges for {name}, calculated item by item before portfolio diversification: {Money(sum)} {b.Currency} in total."
            : $"ICS charges for {name}, calculated item by item before portfolio diversification. The item total is blank because {MissingRisks(row)} is not complete.");
        // A null status is passed when coverage is complete; any other coverage marks the section
        // Partial.
        return b.Build(row.CoverageStatus == IcsCalculationStatus.Complete ? null : MimeNo.Models.ExplanationStatus.Partial);
    }

    /// <summary>
    /// Checks the same seven displayed charges as the total, in the same order. For example,
    /// missing interest and credit gives "interest rate, credit". When every charge is present the
    /// text reads "no risk".
    /// </summary>
    private static string MissingRisks(IcsAssetChargeResult row)
    {
        var missing = new List<string>();
        if (IcsDisplayMask.Value(row, nameof(row.DisplayInterestCharge)) is null) missing.Add("interest rate");
        if (IcsDisplayMask.Value(row, nameof(row.DisplayNdsrCharge)) is null) missing.Add("NDSR");
        if (IcsDisplayMask.Value(row, nameof(row.EquityCharge)) is null) missing.Add("equity");
        if (IcsDisplayMask.Value(row, nameof(row.RealEstateCharge)) is null) missing.Add("real estate");
        if (IcsDisplayMask.Value(row, nameof(row.CurrencyCharge)) is null) missing.Add("currency");
        if (IcsDisplayMask.Value(row, nameof(row.DisplayCreditCharge)) is null) missing.Add("credit");
        if (IcsDisplayMask.Value(row, nameof(row.ConcentrationCharge)) is null) missing.Add("concentration");
        return missing.Count == 0 ? "no risk" : string.Join(", ", missing);
    }

    #region Interest rate

    /// <summary>
    /// Has two paths. Look-through holdings show summed signed losses clipped at zero. Direct
    /// holdings show the repricing inputs and scenario values, plus a payment table when snapshot
    /// evidence fits.
    /// </summary>
    private static void AddAssetInterest(ExplanationBuilder b, IcsAssetChargeResult row, AssetInput? input, ExplanationContext context)
    {
        var interest = row.InterestAudit;
        b.Group("Interest rate risk", "The holding is repriced under the ICS mean-reversion, level-up and level-down interest rate scenarios; the charge is the largest loss.");
        // The audit wording opens with what the regulation says; the explanation keeps that wording but owns its sentence.
        var method = interest.PricingMethod.StartsWith("Not interest-sensitive", StringComparison.OrdinalIgnoreCase)
            ? "Not interest-rate sensitive: the value is unchanged in every scenario"
            : Plain(interest.PricingMethod);
        // The curve family wording is shown as the source of the repricing method.
        b.Text("ics.ir.method", "Repricing method", method, CurveFamilyWords(interest.CurveFamily), Regulation.Ics.InterestRevaluation);

        var interestCharge = IcsDisplayMask.Value(row, nameof(row.DisplayInterestCharge));
        // When the charge is masked, only a blank line is written. Its reason depends on whether
        // the interest audit was available at all.
        if (interestCharge is null)
        {
            BlankInterest(b, Reason(interest.Available ? "Not shown: the interest rate calculation for this holding is incomplete." : "Not available: the holding could not be repriced under the ICS interest rate scenarios.", interest.Note), false);
            return;
        }
        // The scenario losses are masked separately; the charge itself is already known to be
        // non-null here.
        var (meanLoss, upLoss, downLoss, chargeValue) = (IcsDisplayMask.Value(row, nameof(row.DisplayInterestMeanLoss)), IcsDisplayMask.Value(row, nameof(row.DisplayInterestUpLoss)), IcsDisplayMask.Value(row, nameof(row.DisplayInterestDownLoss)), interestCharge);
        // Holding level values are the sums over the underlying holdings; they match the look-through table.
        if (row.LookThroughCharges.Count > 0)
        {
            // Each signed loss is floored at zero and the charge is the largest of the three. For
            // example, signed −40, 25 and 10 become 0, 25 and 10, giving a charge of 25.
            b.Input("ics.ir.mr.signed", "Signed mean-reversion loss", row.InterestMeanReversionSignedLoss, MimeNo.Models.ExplanationFormat.Amount, "Sum of the owned underlying holdings' signed losses (fund look-through table)", Regulation.Ics.LookThrough);
            b.Input("ics.ir.up.signed", "Signed level-up loss", row.InterestUpSignedLoss, MimeNo.Models.ExplanationFormat.Amount, "Sum of the owned underlying holdings' signed losses (fund look-through table)", Regulation.Ics.LookThrough);
            b.Input("ics.ir.down.signed", "Signed level-down loss", row.InterestDownSignedLoss, MimeNo.Models.ExplanationFormat.Amount, "Sum of the owned underlying holdings' signed losses (fund look-through table)", Regulation.Ics.LookThrough);
            Derive(b, "ics.ir.mr", "Mean-reversion loss", meanLoss, "MAX(0,{0})", ["ics.ir.mr.signed"], MimeNo.Models.ExplanationFormat.Amount, "Signed loss, not below zero", "Scenario loss from the ICS interest rate calculation", Regulation.Ics.InterestRevaluation, MeanCells);
            Derive(b, "ics.ir.up", "Level-up loss", upLoss, "MAX(0,{0})", ["ics.ir.up.signed"], MimeNo.Models.ExplanationFormat.Amount, "Signed loss, not below zero", "Scenario loss from the ICS interest rate calculation", Regulation.Ics.InterestRevaluation, UpCells);
            Derive(b, "ics.ir.down", "Level-down loss", downLoss, "MAX(0,{0})", ["ics.ir.down.signed"], MimeNo.Models.ExplanationFormat.Amount, "Signed loss, not below zero", "Scenario loss from the ICS interest rate calculation", Regulation.Ics.InterestRevaluation, DownCells);
            Derive(b, "ics.ir.charge", "Interest rate charge", chargeValue, "MAX({0},{1},{2})", ["ics.ir.mr", "ics.ir.up", "ics.ir.down"],
                   MimeNo.Models.ExplanationFormat.Amount, "Largest of the three scenario losses", "Item interest rate charge", Regulation.Ics.InterestRevaluation, InterestChargeCells, note: "Item amount before the portfolio aggregation across currencies (L2-206 to L2-208).");
            b.GroupResult("ics.ir.charge");
            // Returning here keeps the direct-repricing inputs out of look-through explanations.
            return;
        }
        // The calculation may use its own base value; show it when it differs.
        var baseInput = "ics.base";
        // A difference above 1e-9 adds a separate base input, and later derivations reference that
        // id instead of "ics.base".
        if (Math.Abs(interest.BaseValue - row.BaseValue) > 0.000000001)
            baseInput = b.Input("ics.ir.base", "Base value used for repricing", interest.BaseValue, MimeNo.Models.ExplanationFormat.Amount, "Valuation of the holding in the reporting currency", null);
        if (interest.PricingSpread is { } spread)
            b.Input("ics.ir.spread", "Pricing spread held fixed", spread, MimeNo.Models.ExplanationFormat.Rate, "Solved so the cashflows reproduce the market value; unchanged in every scenario", Regulation.Ics.InterestRevaluation);
        // The reconciliation line needs both the repriced model value and the stored difference;
        // if either is absent, nothing is shown.
        if (interest.ModelBaseValue is { } model && interest.BaseReconciliationDifference is { } difference)
        {
            b.Input("ics.ir.model", "Base value repriced from cashflows", model, MimeNo.Models.ExplanationFormat.Amount, "Cashflows discounted at the base market curve plus the pricing spread");
            // The formula is model value minus whichever base input was chosen above.
            Derive(b, "ics.ir.recon", "Repricing difference to the base value", difference, "{0}-{1}", ["ics.ir.model", baseInput], MimeNo.Models.ExplanationFormat.Amount, "Repriced value − base value; the same small difference is kept in every scenario", "Repricing check from the ICS interest rate calculation");
        }
        // A holding with no base cashflows is described as not interest-rate sensitive.
        var pricing = interest.BaseCashflowCount > 0 ? "Each payment discounted at the base market curve + fixed pricing spread + (ICS scenario risk-free rate − ICS base risk-free rate)" : "Not interest-rate sensitive: the value is unchanged in every scenario";
        AddScenarioLosses(b, baseInput, false, (interest.MeanReversionValue, interest.UpValue, interest.DownValue), (meanLoss, upLoss, downLoss, chargeValue), pricing, Regulation.Ics.InterestRevaluation);
        // The payment table needs snapshot cashflows, a matched asset input, every cashflow in the
        // asset's currency, and a first scenario named as an asset scenario. The FX rate is
        // printed invariantly with up to six decimals.
        if (context.Snapshot is { IcsCashflows.Count: > 0 } snapshot && input is not null && snapshot.IcsCashflows.All(x => Same(x.Currency, input.Currency)) && IsAssetScenario(snapshot.IcsCashflows[0].Scenario))
            b.Table(PaymentTable("Interest rate payments by scenario", snapshot.IcsCashflows, Plain(snapshot.CashflowEvidenceNote) + $" Value in {b.Currency} = sum of present values × FX rate {snapshot.EvidenceFxRate.ToString("0.######", Invariant)} + the fixed repricing difference."));
    }

    /// <summary>
    /// Exact, case-sensitive match against eight scenario names.
    /// </summary>
    private static bool IsAssetScenario(string scenario) =>
        scenario is "RFR" or "Valuation" or "RfrInterestMeanReversion" or "RfrInterestUp" or "RfrInterestDown" or "InterestMeanReversion" or "InterestUp" or "InterestDown";
    #endregion
    #endregion

    /// <summary>
    /// Returns the framework name only when a basis is found and it turns off the neutral adjusted
    /// dampener; otherwise it returns null.
    /// </summary>
    private static string NoDampenerBasis(ExplanationContext context)
    {
        var framework = IcsBasis.Find(context.Results.InsuranceCapitalStandard.Summary.Basis);
        return framework is { ApplyNeutralAdjustedDampener: false } ? framework.Name : null;
    }

    /// <summary>
    /// A found non-ICS basis is combined with the run's local settings. An ICS basis, or none
    /// found, falls back to IcsBasis.Ics.
    /// </summary>
    private static IcsBasis ExplainedBasis(ExplanationContext context)
    {
        var framework = IcsBasis.Find(context.Results.InsuranceCapitalStandard.Summary.Basis);
        return framework is { IsIcs: false } ? IcsBasis.WithLocalSettings(framework, context.Run) : IcsBasis.Ics;
    }
}
