/*
 * Fills the explanatory accrual, index-rate and coupon-note fields on valuation rows after the
 * valuation itself. Attach matches each row to a base-scenario cashflow detail by period number.
 * BaseDetails chooses which product engine generates those details. Securitisations take a
 * separate path that reads the invested tranche's reference rates from the base waterfall
 * projection. A row whose period has no match keeps its fields as they were.
 */
namespace MimeNo.Engine;

using MimeNo.Models;

/// <summary>
/// Structured per-period cashflow detail for valuation reporting: the accrual window the accrual
/// factor of an asset period is measured over, the index rate and the coupon note that explains
/// how the coupon was derived.
/// </summary>
internal static class ProductCashflowDetail
{
    /// <summary>
    /// The product checks run in a fixed order and the first match wins, so an asset that passes
    /// several tests gets the earlier engine's details. solvedSpread is passed only to the
    /// structured optional engine.
    /// </summary>
    internal static IReadOnlyList<AssetCashflowDetail> BaseDetails(RunModel run, AssetInput asset, CurveSet curves, double solvedSpread)
    {
        if (AlternativeInvestmentEngine.IsCatastropheLinkedFixedIncome(asset))
        {
            return AlternativeInvestmentEngine.CashflowDetails(run, asset, curves, CurveScenario.Base);
        }

        if (StructuredOptionalFixedIncomeEngine.IsStructuredOptionalFixedIncome(asset))
        {
            return StructuredOptionalFixedIncomeEngine.CashflowDetails(run, asset, curves, CurveScenario.Base, solvedSpread);
        }

        if (DirectLoanMortgageEngine.IsDirectLoanMortgage(asset))
        {
            return DirectLoanMortgageEngine.CashflowDetails(run, asset, curves, CurveScenario.Base);
        }

        if (NominalGiltEngine.IsNominalGovernmentBond(asset))
        {
            return new NominalGiltEngine(run.ValuationDate).Generate(asset);
        }

        if (InflationLinkedGiltEngine.IsInflationLinkedGovernmentBond(asset))
        {
            return new InflationLinkedGiltEngine(run).Generate(asset, "Base");
        }

        if (ExactDateFixedIncomeScheduleEngine.CanUseAsGeneratedCashflowSchedule(asset))
        {
            return ExactDateFixedIncomeScheduleEngine.GenerateAssetCashflowDetails(asset, run.ValuationDate);
        }

        // Any asset not claimed by an earlier check falls back to the generic cashflow generator.
        return CashflowGenerator.AssetCashflowDetails(asset, curves, run.Regime, CurveScenario.Base, valuationDate: run.ValuationDate);
    }

    internal static void Attach(IReadOnlyList<AssetValuationRow> rows, RunModel run, AssetInput asset, CurveSet curves, double solvedSpread)
    {
        // An empty row list returns before any projection is run.
        if (rows.Count == 0)
        {
            return;
        }

        try
        {
            if (SecuritisationValuation.IsSecuritisation(asset))
            {
                var tranche = SecuritisationValuation.InvestedTranche(run, asset);
                // Only floating-rate tranches get detail; rows for any other tranche rate type are
                // left untouched.
                if (!tranche.RateType.Equals("Floating", StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }

                var waterfall = SecuritisationValuation.Project(run, asset, curves, CurveScenario.Base);
                var lookup = new Dictionary<int, SecuritisationWaterfallRow>();
                foreach (var row in waterfall.WaterfallRows.Where(x => x.TrancheId.Equals(tranche.TrancheId, StringComparison.OrdinalIgnoreCase)))
                {
                    // TryAdd keeps the first waterfall row of each period for the invested
                    // tranche, so a duplicate period does not throw.
                    lookup.TryAdd(row.Period, row);
                }

                foreach (var row in rows)
                {
                    if (lookup.TryGetValue(row.Period, out var reset))
                    {
                        row.IndexRate = reset.ReferenceRate;
                        // The accrual window is fixed at one month for these rows, in line with
                        // the monthly forward rate the note describes.
                        row.AccrualYears = 1d / 12d;
                        row.CouponNote = "Tranche interest accrues at the forward rate of the month, " + CouponSchedule.Percent(reset.ReferenceRate) + ", plus margin " + CouponSchedule.Percent(tranche.FloatingMargin);
                    }
                }
                return;
            }

            var detail = new Dictionary<int, AssetCashflowDetail>();
            foreach (var row in BaseDetails(run, asset, curves, solvedSpread))
            {
                // As above, the first detail for each period is kept. Rows whose period has no
                // detail keep their existing fields.
                detail.TryAdd(row.Period, row);
            }

            foreach (var row in rows)
            {
                if (detail.TryGetValue(row.Period, out var cash))
                {
                    row.AccrualStartYears = cash.AccrualStartYears;
                    row.AccrualYears = cash.AccrualYears;
                    row.IndexRate = cash.IndexRate;
                    row.CouponNote = cash.CouponNote;
                }
            }
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or InvalidDataException)
        {
            // The cashflow detail is explanatory; the valuation itself has already succeeded.
        }
    }
}
