/*
 * Fills the ICS parameter sheet for one item with the inputs and resolved calibrations behind its
 * ICS figures. Which blocks are written depends on whether the item is a liability, asset or
 * derivative and on which ICS results are present. Curve tables are filtered from the run's
 * collections, either to the liability's exact assignment or to the item's relevant currencies.
 * The sheet ends with fixed cross-item correlations and then the inflation and FX inputs. Matrix
 * lays out a square labelled grid, and InflationInputs lists index history and curves only for
 * inflation-linked bonds or inflation legs.
 */
using ClosedXML.Excel;
using MimeNo.Engine;
using MimeNo.Engine.Ics;
using MimeNo.Models;

namespace MimeNo.Services;

internal sealed partial class ItemCalculationWorkbook
{
    private void WriteIcsParameters(ItemReportSheet p)
    {
        p.Note("ICS-specific parameters and curve identities. Contract terms are on Overview. ALVIRIO Up/Down rates and ALVIRIO exemption flags are not ICS parameters.");
        // ccys filters the asset curve tables and the currency-pair stresses further down.
        var ccys = RelevantCurrencies();
        // This branch needs both the liability and its ICS result. A liability without a result
        // falls through to the asset/derivative curve branch.
        if (Liability is not null && IcsLiability is { } l)
        {
            p.Parameters("Resolved liability assignment", l, ["Currency", "Bucket", "CurveSetId", "AssignmentKey", "AssignmentEvidence", "AssignmentSource", "AssignmentConfirmed"], MoneyUnit);
            p.Parameters("Selected projection and fixed calibration", l, ["ValuationMethod", "UsesBelCalibration", "CashflowScale", "UnscaledCurrentEstimate", "ClosingPolicies", "ProjectionAssumptions"], MoneyUnit);
            var types = new[] { IcsCurveType.RFR, IcsCurveType.Relevant, IcsCurveType.RelevantPlus1Bp };
            // Currency, bucket and curve set must all match the assignment. Rows are ordered by
            // curve type, then tenor, so each curve's tenors sit together.
            p.Objects("Exact assigned liability curves", Run.IcsCurves.Where(x => IcsBasis.IsIcsCurve(x.Basis) && Same(x.Currency, l.Currency) && x.Bucket == l.Bucket && Same(x.CurveSetId, l.CurveSetId) && types.Contains(x.CurveType)).OrderBy(x => x.CurveType).ThenBy(x => x.TenorYears), ["Currency", "Bucket", "CurveSetId", "CurveType", "TenorYears", "Rate", "Source", "AsOfDate"], noteProperty: "Note");
        }
        else if (Asset is not { Input.InterestRateSensitive: false, Input.IsFund: false } || IcsAsset?.NdsrAudit.ReferenceSpread is not null)
        {
            // This branch is reached when there is no asset (for example, a derivative), when the
            // asset is interest-rate sensitive or a fund, or when its NDSR audit carries a
            // reference spread.
            var types = new[] { IcsCurveType.RFR, IcsCurveType.Valuation, IcsCurveType.NdsrUp, IcsCurveType.NdsrDown };
            // Asset curves come only from the unnamed family: bucket General and a blank CurveSetId.
            // Rows for a liability bucket or a named set are left out even in the same currency.
            p.Objects("Asset / derivative curve sources — unnamed General family", Run.IcsCurves.Where(x => IcsBasis.IsIcsCurve(x.Basis) && ccys.Contains(x.Currency) && x.Bucket == IcsLiabilityBucket.General && string.IsNullOrWhiteSpace(x.CurveSetId) && types.Contains(x.CurveType)).OrderBy(x => x.Currency).ThenBy(x => x.CurveType).ThenBy(x => x.TenorYears), ["Currency", "CurveType", "TenorYears", "Rate", "Source", "AsOfDate"], noteProperty: "Note");
            // Only Base-scenario market swap curves of the run's own regime are listed.
            p.Objects("Base market projection curves — basis held fixed", Run.Curves.Where(x => x.Regime == Run.Regime && ccys.Contains(x.Currency) && x.Scenario == CurveScenario.Base && x.CurveType is CurveType.MarketSwap).OrderBy(x => x.Currency).ThenBy(x => x.CurveType).ThenBy(x => x.TenorYears), ["Currency", "CurveType", "TenorYears", "Rate"], noteProperty: "Note");
        }
        if (Asset is not null && IcsAsset is { } a)
        {
            // Only the first classification whose id matches is used. If none matches, the input
            // blocks are skipped, but the resolved blocks below are still written.
            if (Run.IcsAssetClassifications.FirstOrDefault(x => Same(x.AssetId, _id)) is { } c)
            {
                p.Parameters("ICS classification and recognition inputs", c, ["CreditExposureClass", "RatingCategory", "InDefault", "SpreadContributing", "NonDefaultSpread", "CreditExposureAmount", "MaturityYears", "EconomicTreatment", "EconomicTreatmentEvidence", "Source"], MoneyUnit);
                // The predicate picks field names by prefix, so any new Mortgage-prefixed scalar
                // on the classification shows up here automatically.
                if (a.MortgageAudit.IsMortgage) p.Parameters("Mortgage input basis", c, ScalarFields(c, n => n.StartsWith("Mortgage", StringComparison.Ordinal)), MoneyUnit);
                if (a.EquitySegment != "None") p.Parameters("Equity classification / exposure inputs", c, ScalarFields(c, n => n.StartsWith("Equity", StringComparison.Ordinal) || n is "NeutralAdjustedDampener" or "InfrastructureEquityEvidence"), MoneyUnit);
                p.Parameters("Concentration exposure / recognition inputs", c, ScalarFields(c, n => n.StartsWith("Concentration", StringComparison.Ordinal) || n is "ConnectedCounterpartyGroup" or "FundGrossConcentrationConfirmed"), MoneyUnit);
                // The asset class is matched case-insensitively, so any class containing "Cash"
                // gets the bank-obligation fields.
                if (Asset.Input.AssetClass.Contains("Cash", StringComparison.OrdinalIgnoreCase))
                    p.Parameters("Bank obligation eligibility", c, ["CreditOriginalMaturityMonths", "CreditBankRegulationConfirmed"], MoneyUnit);
            }
            p.Parameters("Resolved rating and credit factor", a, ["CreditExposureClass", "IcsRatingCategory", "RatingSelectionBasis", "CreditEffectiveMaturityYears", "CreditMaturityBand", "CreditFactor", "CreditFactorReference", "CreditInputSource"], MoneyUnit);
            p.Parameters("Interest pricing basis", a.InterestAudit, ["PricingMethod", "CurveFamily", "PricingSpread", "UsesApproximation", "Source"], MoneyUnit);
            p.Objects("Fund underlying applied ICS factors", a.LookThroughCharges, ["UnderlyingAssetId", "ReferenceInterestPricingSpread", "CreditExposure", "CreditFactor", "CreditFactorReference", "EquitySegment", "EquityNad"], MoneyUnit, "Note");
            if (a.MortgageAudit.IsMortgage) p.Parameters("Mortgage method selection", a.MortgageAudit, ScalarFields(a.MortgageAudit), MoneyUnit);
            if (a.EquitySegment != "None") p.Parameters("Applied equity calibration", a, ["EquitySegment", "EquityExposure", "EquityNeutralAdjustedDampener", "EquityLevelStress", "EquityVolatilityStress"], MoneyUnit);
        }
        if (Derivative is not null && IcsDerivative is { } d)
        {
            p.Parameters("Interest revaluation basis", d.InterestAudit, ["PricingMethod", "CompatibilityFallback", "UsesApproximation", "CurveExtensionUsed", "CalibrationResidual"], MoneyUnit);
            p.Parameters("Derivative NDSR recognition inputs", Derivative.Input.IcsNdsr, ScalarFields(Derivative.Input.IcsNdsr), MoneyUnit);
            p.Parameters("Derivative Credit inputs", Derivative.Input.IcsCredit, ScalarFields(Derivative.Input.IcsCredit), MoneyUnit);
            p.Parameters("Resolved Credit category / factor", d.CreditAudit, ["Method", "ExposureClass", "AddOnCategory", "Counterparty", "CounterpartyGroup", "RatingCategory", "EffectiveMaturityYears", "MaturityBasis", "MaturityBand", "AddOnFactor", "Factor", "FactorReference", "Source"], MoneyUnit);
        }
        // The source is chosen in the order asset, liability, derivative. An asset without an ICS
        // result yields null here without falling back to a liability audit, and the block is then
        // skipped.
        if ((Asset is not null ? IcsAsset?.NdsrAudit : Liability is not null ? IcsLiability?.NdsrAudit : Derivative is not null ? IcsDerivative?.NdsrAudit : null) is { } nd)
            p.Parameters("NDSR applied calibration / scope", nd, ["Scope", "ScopeBasis", "PricingMethod", "UnderlyingAssetId", "PricingSpread", "ReferenceTenor", "ReferenceSpread", "ReferenceUpIncrement", "ReferenceDownIncrement", "AppliedBenefitFactor", "Source"], MoneyUnit);
        // Only stresses quoted against the reporting currency are listed, and only where the
        // foreign side is one of the item's currencies.
        p.Objects("Supplied currency-pair stress inputs for this item", Run.IcsCurrencyStresses.Where(x => Same(x.ReportingCurrency, MoneyUnit) && ccys.Contains(x.ForeignCurrency)), ["ReportingCurrency", "ForeignCurrency", "Stress", "Source"], noteProperty: "Note");
        p.Section("Cross-item aggregation context — not item factors", ["Parameter", "Value", "Unit"]);
        p.Metric("Interest currency-driver correlation", 0.75, "correlation", "Adopted L2-208; used at currency-portfolio level, not by summing item charges.", "0.00##;[Red]-0.00##;0.00");
        p.Metric("FX loss correlation", 0.5, "correlation", "Adopted L2-236; applies at currency portfolio level.", "0.00##;[Red]-0.00##;0.00");
        p.Gap();
        InflationInputs(p, true);
        FxInputs(p);
    }
    private static void Matrix(ItemReportSheet p, string title, string[] labels, double[,] matrix)
    {
        // The header is "Risk" followed by every label, so labels name both rows and columns. The
        // matrix must be at least labels.Length square, or indexing throws.
        p.Section(title, new[] { "Risk" }.Concat(labels).ToArray());
        for (var i = 0; i < labels.Length; i++)
        {
            var row = new object[labels.Length + 1]; row[0] = labels[i];
            for (var j = 0; j < labels.Length; j++) row[j + 1] = matrix[i, j];
            // With three labels, each row has four cells. Row returns the sheet row number, and
            // the format is applied to columns 2 to 4 only, leaving the label cell unformatted.
            var r = p.Row(row);
            // The format shows positives to two to four decimals, negatives in red and zero as
            // 0.00.
            p.Sheet.Range(r, 2, r, labels.Length + 1).Style.NumberFormat.Format = "0.00##;[Red]-0.00##;0.00";
        }
        p.Gap();
    }
    /// <summary>
    /// ics switches the curve table title and restricts the curves to the Base scenario.
    /// </summary>
    private void InflationInputs(ItemReportSheet p, bool ics)
    {
        var used = new List<InflationIndexSources>();
        if (Asset is { } a && InflationLinkedGiltEngine.IsInflationLinkedGovernmentBond(a.Input)) used.Add(InflationIndexSources.For(Run, a.Input.Currency, a.Input.InflationIndexType));
        // Credit and broader derivatives are left out. Each leg is checked on its own, so a swap
        // with two inflation legs adds two sources.
        if (Derivative is { } d && !d.Input.IsCreditDerivative && !d.Input.IsBroaderDerivative)
        {
            if (Same(d.Input.Leg1.RateType, "Inflation")) used.Add(InflationIndexSources.For(Run, d.Input.Leg1.Currency, d.Input.Leg1.InflationIndexType));
            if (Same(d.Input.Leg2.RateType, "Inflation")) used.Add(InflationIndexSources.For(Run, d.Input.Leg2.Currency, d.Input.Leg2.InflationIndexType));
        }
        // With no inflation exposure, nothing is written, not even a section heading.
        if (used.Count == 0) return;
        // Distinct removes history entries repeated when two sources share an index, by the
        // element type's equality.
        p.Objects("Inflation indices — selected references", used.SelectMany(x => x.History).Distinct(), ["IndexType", "Currency", "Month", "Value", "Source"], noteProperty: "Note");
        // A curve is kept if it belongs to the run regime, curve currency and index type of any
        // used source. For ICS, only scenario "Base" survives.
        p.Objects(ics ? "Inflation assumptions held at Base for ICS interest" : "Inflation projection sources", Run.InflationCurves.Where(x => used.Any(u => InflationIndexSources.IsCurveOf(x, Run.Regime, u.CurveCurrency, u.IndexType)) && (!ics || Same(x.Scenario, "Base"))), ["Currency", "IndexType", "Scenario", "TenorYears", "Rate", "Source"], noteProperty: "Note");
    }
}
