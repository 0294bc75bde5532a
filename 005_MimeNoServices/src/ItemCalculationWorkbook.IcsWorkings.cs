/*
 * Writes the ICS workings for one selected item onto an ItemReportSheet. WriteIcsWorkings writes
 * any credit workpaper first. It then picks one branch (asset, liability, derivative or SFT) and
 * writes that branch's steps, parameter tables and reconciliations, followed by shared NDSR
 * evidence and business notices. IcsCashflows, CreditAssetWorkings, DerivativeCreditWorkings and
 * ConcentrationWorkings are helpers called from those branches. The workpaper outputs and
 * IcsCashflows store sheet cell references in the shared _icsLive dictionary, keyed by "Credit:"
 * plus output key or by a scenario label, so other workings can reference the live results.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using ClosedXML.Excel;
using MimeNo.Models;
namespace MimeNo.Services;
internal sealed partial class ItemCalculationWorkbook : IDisposable
{
    /// <summary>
    /// Branches are tried in a fixed order (asset, liability, derivative, SFT), and only the first
    /// match is written. A branch needs both the item and its ICS result to be non-null; an item
    /// without a result falls through to the later checks and can end at the "no result" note. The
    /// NDSR and notice sections after the branches are written in every case.
    /// </summary>
    void WriteIcsWorkings(ItemReportSheet p)
    {
        // For each workpaper output, the entry that WriteWorkpaper returned at that output's index
        // is stored under "Credit:" plus the output key. A later workpaper output with the same
        // key overwrites the earlier entry.
        if (_snapshot.IcsCreditWorkpaper.Nodes.Count > 0)
        { p.Note(_snapshot.IcsCreditEvidenceNote); var vals = WriteWorkpaper(p, "Derivative credit calculation", _snapshot.IcsCreditWorkpaper); foreach (var output in _snapshot.IcsCreditWorkpaper.Outputs) _icsLive["Credit:" + output.Key] = vals[output.Value]; }
        // The property pattern both null-checks IcsAsset and binds it to a, so the branch body
        // never sees a null result.
        if (Asset != null && IcsAsset is { } a)
        {
            // The first step's wording depends on whether look-through charges exist: look-through
            // items are valued through scaled underlying references, and other items through their
            // own asset model.
            p.Steps(new[]{(a.LookThroughCharges.Count>0?"Resolve the underlying assets and ownership scale; each reference is valued once before its signed losses are scaled.":"Use the selected asset model and fixed Base solved spread. Equity/property/cash exposures follow their own direct or factor routes.",a.InterestAudit.PricingMethod),
                ("For Interest, rate(t) = Base MarketSwap(t) + fixed pricing spread + [ICS scenario RFR(t) - ICS Base RFR(t)]. Reproject floating/optional/prepaying cashflows when the model supports it.","L2-209. Actual scenario prices and any payment detail are below."),
                ("For asset NDSR, stress the spread over the relevant risk-free curve, not the risk-free curve itself. Keep the model's separate pricing spread/residual treatment.",a.NdsrAudit.PricingMethod+". "+a.NdsrAudit.Note),
                ("Preserve signed Base-minus-stressed losses. Apply the resolved exposure factor for Credit, the equity/real-estate treatment and group-level concentration allocation separately.","No summation of item maxima is substituted for portfolio aggregation.")});
             // Column lists use nameof so a renamed audit property breaks compilation rather than
             // silently dropping a column.
             p.Parameters("Interest price reconciliation",a.InterestAudit,[nameof(IcsAssetInterestAuditRow.ModelBaseValue),nameof(IcsAssetInterestAuditRow.BaseValue),nameof(IcsAssetInterestAuditRow.BaseReconciliationDifference),nameof(IcsAssetInterestAuditRow.PricingSpread),nameof(IcsAssetInterestAuditRow.BaseCashflowCount),nameof(IcsAssetInterestAuditRow.MeanReversionCashflowCount),nameof(IcsAssetInterestAuditRow.UpCashflowCount),nameof(IcsAssetInterestAuditRow.DownCashflowCount)],MoneyUnit); p.Note(a.InterestAudit.Note);
            // Passing null for the liability makes IcsCashflows reconcile each scenario against
            // the asset's Interest values and its fixed Base residual.
            IcsCashflows(p, a.InterestAudit, null);
            if (a.LookThroughCharges.Count>0)
            {
                p.Objects("Owned underlying reference values and scale",a.LookThroughCharges,new[]{nameof(IcsLookThroughChargeRow.UnderlyingAssetId),nameof(IcsLookThroughChargeRow.UnderlyingName),nameof(IcsLookThroughChargeRow.Currency),nameof(IcsLookThroughChargeRow.ReferenceBaseValue),nameof(IcsLookThroughChargeRow.Exposure),nameof(IcsLookThroughChargeRow.Scale),nameof(IcsLookThroughChargeRow.ReferenceInterestModelBaseValue),nameof(IcsLookThroughChargeRow.ReferenceInterestMeanReversionValue),nameof(IcsLookThroughChargeRow.ReferenceInterestUpValue),nameof(IcsLookThroughChargeRow.ReferenceInterestDownValue)},MoneyUnit,nameof(IcsLookThroughChargeRow.Note));
                p.Section("Owned underlying signed Interest losses",new[]{"Underlying ID","MR loss","Up loss","Down loss"});
                // p.Row returns the sheet row just written, which is used to attach the coverage
                // help to that row's ID cell. When InterestAvailable is false, the three loss
                // cells are written as null (blank) rather than zero, so a missing result is not
                // read as a zero loss.
                foreach(var h in a.LookThroughCharges){ int r=p.Row(h.UnderlyingAssetId,h.InterestAvailable?h.InterestMeanReversionSignedLoss:(double?)null,h.InterestAvailable?h.InterestUpSignedLoss:(double?)null,h.InterestAvailable?h.InterestDownSignedLoss:(double?)null); ItemReportSheet.Help(p.Sheet.Cell(r,1),Coverage(h.InterestStatus,h.InterestPricingMethod,h.Source,h.Note));}
                p.Gap();
                p.Section("Owned underlying other risk results",new[]{"Underlying ID","NDSR up","NDSR down","Credit","Equity","Real estate","Concentration"});
                // Credit shows when the status is Complete, or when both exposure and factor
                // exist. Other columns are blank only when their status is NotApplicable. The
                // losses are already ownership-scaled, as the note below states.
                foreach(var h in a.LookThroughCharges){ int r=p.Row(h.UnderlyingAssetId,h.NdsrUpSignedLoss,h.NdsrDownSignedLoss,h.CreditStatus==IcsCalculationStatus.Complete||(h.CreditExposure.HasValue&&h.CreditFactor.HasValue)?h.CreditCharge:(double?)null,h.EquityStatus!=IcsCalculationStatus.NotApplicable?h.EquityCharge:(double?)null,h.RealEstateStatus!=IcsCalculationStatus.NotApplicable?h.RealEstateCharge:(double?)null,h.ConcentrationStatus!=IcsCalculationStatus.NotApplicable?h.ConcentrationAllocation:(double?)null); ItemReportSheet.Help(p.Sheet.Cell(r,1),$"Owned result. NDSR: {h.NdsrStatus}; Credit: {h.CreditStatus}; Equity: {h.EquityStatus}; Real estate: {h.RealEstateStatus}; Concentration: {h.ConcentrationStatus}.\n{h.Source}\n{h.Note}");}
                p.Gap(); p.Note("Ownership factor = owned exposure / reference Base value. Monetary signed losses above are already scaled: do not multiply them again or add reference holdings to the balance sheet.");
            }
            // Credit and concentration detail are written only for assets, after the look-through
            // tables.
            CreditAssetWorkings(p,a); ConcentrationWorkings(p,a);
            }
        else if (Liability != null && IcsLiability is { } l)
        {
             // The first step records the assignment key and note, which identify the curve set
             // actually used for this liability.
             p.Steps(new[]{("Resolve currency + bucket + external curve-set ID for this liability. Do not substitute another portfolio's curves.",l.AssignmentKey+"; "+l.AssignmentNote),
                (l.ValuationMethod,l.ProjectionAssumptions),
                ("Expected gross outflow = benefits + claims + expenses + surrenders + option proxy - premiums. For a calibrated runoff only, retain the explicitly reported fixed Base scale.","Current estimate is gross of reinsurance; recoverables remain separate. Input BEL is a reconciliation reference for independent projections."),
                ("Discount the model cashflows on Base/MR/LU/LD/NDSR curves at each payment tenor, then apply the fixed scale and reporting FX.","L1-18 / L2-209 / L2-219; curve construction remains external. No ALVIRIO curve is substituted."),
                ("Signed NAV loss = stressed liability PV - Base CE. Negative is a gain; item loss maxima are diagnostic only.",l.CoverageNote)});
            p.Note(l.CoverageNote);
            // Runoff tables use _currency as their unit rather than MoneyUnit because the
            // projection points are local-currency amounts.
            p.Objects("Expected policy / claims runoff",l.ProjectionAudit,new[]{nameof(IcsLiabilityProjectionPoint.TimeYears),nameof(IcsLiabilityProjectionPoint.OpeningPolicies),nameof(IcsLiabilityProjectionPoint.Deaths),nameof(IcsLiabilityProjectionPoint.Lapses),nameof(IcsLiabilityProjectionPoint.ClosingPolicies),nameof(IcsLiabilityProjectionPoint.OpeningClaimsBudget),nameof(IcsLiabilityProjectionPoint.ClosingClaimsBudget)},_currency,null);
            p.Objects("Expected gross cashflow components — local currency",l.ProjectionAudit,new[]{nameof(IcsLiabilityProjectionPoint.TimeYears),nameof(IcsLiabilityProjectionPoint.SurvivalBenefits),nameof(IcsLiabilityProjectionPoint.DeathBenefits),nameof(IcsLiabilityProjectionPoint.Claims),nameof(IcsLiabilityProjectionPoint.Expenses),nameof(IcsLiabilityProjectionPoint.Premiums),nameof(IcsLiabilityProjectionPoint.Surrenders),nameof(IcsLiabilityProjectionPoint.OptionProxy),nameof(IcsLiabilityProjectionPoint.GrossOutflow)},_currency,null);
            // Passing null for the asset gives a zero fixed residual, so liability evidence is
            // purely scaled, FX-converted PVs.
            IcsCashflows(p, null, l);
            // Collects the life-group IDs linked to this liability through Same. The
            // case-insensitive set collapses duplicate or differently cased IDs and makes the
            // filter below case-insensitive.
            var groups = Run.IcsLifeGroups.Where(x => Same(x.LiabilityId, _id)).Select(x => x.GroupId).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Only insurance audit rows whose RecordId is one of those linked groups are listed.
            // If no group is linked, the table gets no rows.
            p.Objects("Explicitly linked HRG results — not a liability allocation",Ics.InsuranceAudit.Where(x=>groups.Contains(x.RecordId)),new[]{nameof(IcsInsuranceAuditRow.RecordId),nameof(IcsInsuranceAuditRow.Component),nameof(IcsInsuranceAuditRow.Scenario),nameof(IcsInsuranceAuditRow.Exposure),nameof(IcsInsuranceAuditRow.Factor),nameof(IcsInsuranceAuditRow.BaseValue),nameof(IcsInsuranceAuditRow.StressedValue),nameof(IcsInsuranceAuditRow.GrossCharge),nameof(IcsInsuranceAuditRow.WithAllActions)},MoneyUnit,nameof(IcsInsuranceAuditRow.Note));
        }
        else if (Derivative != null && IcsDerivative is { } d)
        {
            p.Steps(new[]{("Use the contract model with ICS risk-free discounting and the Base market projection basis. Keep spot FX, credit assumptions and one additive Base residual fixed under Interest stresses.",d.InterestAudit.PricingMethod),
                ("Reprice the whole trade with only one currency stressed at a time. MR/LU/LD values for each currency are recorded below; summed changes are not a simultaneous multi-currency price.","IcsDerivativeInterestValuation. "+d.InterestAudit.Note),
                ("For ordinary OTC Credit: positive replacement cost + potential future exposure; then apply the resolved ICS credit factor. Separate CDS and clearing/margin limitations remain explicit.",d.CreditAudit.Method+". "+d.CreditAudit.Note),
                ("For NDSR, distinguish supplied scope evidence from no spread driver in the configured model. Raw signed gains and recognised gains are separate.",d.NdsrAudit.ScopeBasis+"; "+d.NdsrAudit.Note)});
            // The derivative's own calibration residual is shown here; derivatives do not go
            // through IcsCashflows, so no payment-level trace is written for them in this method.
            p.Parameters("Interest model price / residual",d.InterestAudit,[nameof(IcsDerivativeInterestAuditRow.BaseValue),nameof(IcsDerivativeInterestAuditRow.ModelBaseValue),nameof(IcsDerivativeInterestAuditRow.CalibrationResidual)],MoneyUnit);
            p.Objects("Whole-trade revaluation with one currency stressed",d.InterestAudit.CurrencyScenarios,new[]{nameof(IcsDerivativeInterestCurrencyResult.Currency),nameof(IcsDerivativeInterestCurrencyResult.BaseValue),nameof(IcsDerivativeInterestCurrencyResult.MeanReversionValue),nameof(IcsDerivativeInterestCurrencyResult.InterestUpValue),nameof(IcsDerivativeInterestCurrencyResult.InterestDownValue),nameof(IcsDerivativeInterestCurrencyResult.SignedMeanLoss),nameof(IcsDerivativeInterestCurrencyResult.SignedUpLoss),nameof(IcsDerivativeInterestCurrencyResult.SignedDownLoss)},MoneyUnit,null);
            p.Note("These are the ICS currency-scenario prices from the model. Where the two-leg or CDS payments reconcile, they are on ICSDerivativeWorkings and feed the live currency losses. Option and other contract models without payment detail stay fixed prices; ALVIRIO cashflows are not used for the ICS.");
            // DerivativeCreditWorkings adds the replacement-cost and factor reconciliations for
            // this trade.
            DerivativeCreditWorkings(p,d);
        }
        else if (Sft != null && IcsSft is { } s)
        {
            // Per the step text, the signed loss is Base value × duration × rate delta. For
            // example, 1,000 × 2 years × 0.01 gives 20. The captured inputs and resulting signed
            // losses are listed in the table below.
            p.Steps(new[]{("Use the shared financing MtM and the existing SFT duration approximation for ICS Interest. This is not full contractual ICS revaluation.",s.CoverageNote),("Signed scenario loss = Base value × captured duration × captured scenario rate delta; floor only the item diagnostic.","Captured scalar inputs below; signed effects enter the currency aggregation."),("ALVIRIO collateral/default capital is not used in place of a missing ICS SFT Credit charge.","Credit remains unavailable; linked securities retain their own market risk.")});
            p.Parameters("Actual SFT Interest approximation inputs",s,[nameof(IcsSftChargeResult.InterestDurationYears),nameof(IcsSftChargeResult.MeanRateDelta),nameof(IcsSftChargeResult.UpRateDelta),nameof(IcsSftChargeResult.DownRateDelta),nameof(IcsSftChargeResult.SignedMeanLoss),nameof(IcsSftChargeResult.SignedUpLoss),nameof(IcsSftChargeResult.SignedDownLoss)],MoneyUnit);
        }
        else p.Note("The ICS calculation has no result for this item.");
        // Uses the same priority as the branches above. Unlike the branches, an item whose ICS
        // result is null yields null here without trying later item types. SFT items never produce
        // an NDSR table.
        var ndsr = Asset != null ? IcsAsset?.NdsrAudit : Liability != null ? IcsLiability?.NdsrAudit : Derivative != null ? IcsDerivative?.NdsrAudit : null;
        if (ndsr is not null)
        {
            p.Parameters("NDSR model values / recognition evidence",ndsr,[nameof(IcsNdsrAuditRow.ModelBaseValue),nameof(IcsNdsrAuditRow.CalibrationResidual),nameof(IcsNdsrAuditRow.BaseCashflowCount),nameof(IcsNdsrAuditRow.UpCashflowCount),nameof(IcsNdsrAuditRow.DownCashflowCount),nameof(IcsNdsrAuditRow.ReferenceSpread),nameof(IcsNdsrAuditRow.ReferenceUpIncrement),nameof(IcsNdsrAuditRow.ReferenceDownIncrement),nameof(IcsNdsrAuditRow.AppliedBenefitFactor)],MoneyUnit);
            // The asset/derivative note is written only when a reference spread was captured.
            // Worked example of its rule: a 100 bp spread gives −75 bp down and max(40, min(150,
            // 75)) = 75 bp up. A 300 bp spread caps the upward increment at 150 bp, and a 20 bp
            // spread floors it at 40 bp.
            if (Liability != null) p.Note("Liability NDSR uses the externally supplied adjusted NdsrUp/NdsrDown curves for the selected currency, bucket and curve set. The export does not construct stressed spread adjustments or establish how the provider derived them.");
            else if (ndsr.ReferenceSpread.HasValue) p.Note("NDSR spread rule: downward increment = -75% × absolute spread; upward increment = max(40 basis points, min(150 basis points, 75% × absolute spread)). The recorded reference-tenor increments above are a diagnostic, not the entire discount curve. RFR/spot FX and the model's non-spread assumptions are held fixed on this path; contract-specific limitations and benefit recognition are in the NDSR audit.");
            p.Note(ndsr.Note);
        }
        // Notices for this item are split into action-required findings and the remaining
        // calculation details. A third table then lists every notice with its Detail text. The
        // empty unit string marks these tables as non-monetary.
        var notices = BusinessNoticePresentation.Ics(Ics, _id); p.Objects("Selected item findings",notices.Where(x=>x.RequiresAction),new[]{nameof(BusinessNotice.Severity),nameof(BusinessNotice.Area),nameof(BusinessNotice.Message)},"",nameof(BusinessNotice.Message)); p.Objects("Selected item calculation details",notices.Where(x=>!x.RequiresAction),new[]{nameof(BusinessNotice.Area),nameof(BusinessNotice.Message)},"",nameof(BusinessNotice.Message)); p.Objects("Selected item detail",notices,new[]{nameof(BusinessNotice.Severity),nameof(BusinessNotice.Area),nameof(BusinessNotice.Detail)},"",nameof(BusinessNotice.Detail));
    }
    /// <summary>
    /// Either argument may be null; callers pass exactly one. The evidence note is written even
    /// when there are no cashflow rows, after which the method returns without any trace or live
    /// keys.
    /// </summary>
    void IcsCashflows(ItemReportSheet p, IcsAssetInterestAuditRow asset, IcsLiabilityChargeResult liability)
    {
        p.Note(_snapshot.CashflowEvidenceNote);
        // Rows come from the snapshot rather than from the asset or liability argument, so the
        // trace covers every captured cashflow row.
        var rows = _snapshot.IcsCashflows; if (rows.Count == 0) return;
        DiscountControls(p, true);
        p.Section("Cashflow evidence scaling",new[]{"Parameter","Value","Unit"});
        // Input returns the cell reference of the editable scale, which the reconciliation
        // formulas below reference so that edits on the sheet recalculate live.
        string scale=p.Input("Fixed cashflow scale",_snapshot.EvidenceCashflowScale,"multiplier","1 for independent projections; otherwise the calibrated scale.","0.00000000;[Red](0.00000000);0.00000000");
        p.Note("Reporting FX is controlled by the active currency input above and used in every payment row. The scale stays fixed.");
        p.Section("Fixed price reconciliation",new[]{"Parameter","Value","Unit"});
        // Asset residual = BaseValue − ModelBaseValue, falling back to zero when no model value
        // exists. For example, 102.5 − 100 gives 2.5. The same residual is added to every
        // scenario.
        string residual=p.Input("Fixed Base price residual",asset is null?0:asset.BaseValue-(asset.ModelBaseValue??asset.BaseValue),MoneyUnit,"Asset residual = Base value - model Base value. Kept fixed in every Interest scenario. Zero for liability cashflow valuation.","#,##0.00;[Red](#,##0.00);0.00");
        p.Gap(); PaymentHeader(p, "ICS discounting trace — local cashflows and present values");
        // Every row is converted with the same snapshot FX rate. The written payment rows are what
        // PaymentSum totals per scenario below.
        foreach (var row in rows) Payment(p, row.Scenario, row.TimeYears, row.Amount, row.DiscountRate, row.DiscountFactor, row.LocalPv, row.Currency, _snapshot.EvidenceFxRate);
        p.Gap(); p.Section("Trace-to-result reconciliation",new[]{"Scenario","Engine value","Evidence value","Difference"});
        // One reconciliation line is written per distinct scenario label, in first-seen order.
        foreach(var scenario in rows.GroupBy(x=>x.Scenario))
        {
            double? engine=null; double fixedResidual=0;
            // Both the "RFR…" and the plain scenario labels map to the same asset value. Any other
            // label leaves engine null, so that scenario gets an evidence value only.
            if(asset is not null) { engine=scenario.Key switch{"RFR"or"Valuation"=>asset.BaseValue,"RfrInterestMeanReversion"or"InterestMeanReversion"=>asset.MeanReversionValue,"RfrInterestUp"or"InterestUp"=>asset.UpValue,"RfrInterestDown"or"InterestDown"=>asset.DownValue,_=>null}; fixedResidual=asset.BaseValue-(asset.ModelBaseValue??asset.BaseValue); }
            if(liability is not null) { engine=scenario.Key switch{"Valuation"=>liability.DisplayCurrentEstimate,"InterestMeanReversion"=>liability.MeanReversionValue,"InterestUp"=>liability.InterestUpValue,"InterestDown"=>liability.InterestDownValue,"NdsrUp"=>liability.NdsrUpValue,"NdsrDown"=>liability.NdsrDownValue,_=>null}; }
            // Evidence = Σ LocalPv × scale × FX + residual. For example, PVs summing to 100 with
            // scale 1, FX 1.5 and residual 2 give 152.
            double evidence=scenario.Sum(x=>x.LocalPv)*_snapshot.EvidenceCashflowScale*_snapshot.EvidenceFxRate+fixedResidual;
            // The live formula yields "n/a" unless the SUMIF total, the scale cell and the
            // residual cell are all numeric, so a cleared input does not produce a misleading
            // zero.
            string sum=PaymentSum(p,scenario.Key,true); string diff=p.Check(scenario.Key,engine,evidence,MoneyUnit,"SUMIF of live reporting PVs × fixed scale + fixed Base residual. Feeds ICSValues.",$"IF(AND(ISNUMBER({sum}),ISNUMBER({scale}),ISNUMBER({residual})),({sum})*{scale}+{residual},\"n/a\")");
            // Maps both label styles to the short keys shared with other workings. "RFR" and
            // "Valuation" both become "Base", so if both appear the later group overwrites the
            // earlier entry.
            string? liveKey=scenario.Key switch{"RFR"or"Valuation"=>"Base","RfrInterestMeanReversion"or"InterestMeanReversion"=>"MR","RfrInterestUp"or"InterestUp"=>"Up","RfrInterestDown"or"InterestDown"=>"Down","NdsrUp"=>"NdsrUp","NdsrDown"=>"NdsrDown",_=>null};
            // A live key is stored only when the engine has a value for the scenario, so unmatched
            // scenarios never feed the live results.
            if(liveKey is not null&&engine is double) _icsLive[liveKey]=diff;
        }
        p.Gap();
    }
    /// <summary>
    /// Writes the credit exposure, factor and charge for an asset. The exposure × factor check is
    /// skipped for look-through assets, because their credit comes from the separately scaled
    /// underlyings listed earlier.
    /// </summary>
    void CreditAssetWorkings(ItemReportSheet p, IcsAssetChargeResult a)
    {
        p.Section("Credit-factor calculation",new[]{"Measure","Value","Unit"});
        p.Metric("Credit exposure",a.CreditExposure,MoneyUnit,a.CreditCalculationNote,"#,##0.00;[Red](#,##0.00);0.00");
        p.Metric("Applied Credit factor",a.CreditFactor,"fraction",a.CreditFactorReference,"0.0000%;[Red](0.0000%);0.0000%");
        p.Metric("Calculated Credit charge",a.DisplayCreditCharge,MoneyUnit,a.CreditCalculationNote,"#,##0.00;[Red](#,##0.00);0.00");
        // When exposure or factor is missing, the evidence value is null and the check shows no
        // product to compare.
        p.Gap(); if(a.LookThroughCharges.Count==0){p.Section("Credit reconciliation",new[]{"Measure","Engine value","Evidence value","Difference"}); p.Check("Credit exposure × factor",a.DisplayCreditCharge,a.CreditExposure is{} e&&a.CreditFactor is{} f?e*f:null,MoneyUnit,a.CreditFactorReference+"; specialised mortgage/mitigation treatment remains in the selected audit.",null);p.Gap();}
        // The mortgage method and note are shown only for mortgage assets.
        if(a.MortgageAudit.IsMortgage) p.Note(a.MortgageAudit.Method+": "+a.MortgageAudit.Note);
    }
    /// <summary>
    /// Reconciles derivative credit in two stages. Replacement cost + PFE should equal the
    /// credit-equivalent amount, and that amount × factor should equal the charge. For example, 40
    /// + 10 = 50, and 50 × 0.02 = 1.
    /// </summary>
    void DerivativeCreditWorkings(ItemReportSheet p, IcsDerivativeChargeResult d)
    {
        var a=d.CreditAudit;
        p.Parameters("Derivative credit inputs and results",a,[nameof(IcsDerivativeCreditAuditRow.EffectiveNotionalBase),nameof(IcsDerivativeCreditAuditRow.ReplacementCost),nameof(IcsDerivativeCreditAuditRow.AddOnFactor),nameof(IcsDerivativeCreditAuditRow.PotentialFutureExposure),nameof(IcsDerivativeCreditAuditRow.CreditEquivalentAmount),nameof(IcsDerivativeCreditAuditRow.EffectiveMaturityYears),nameof(IcsDerivativeCreditAuditRow.Factor),nameof(IcsDerivativeCreditAuditRow.Charge)],MoneyUnit);
        // Evidence is null unless both replacement cost and PFE are present, as for
        // credit-protection routes that have no such split.
        p.Section("Credit reconciliation",new[]{"Measure","Engine value","Evidence value","Difference"}); p.Check("Replacement cost + PFE",a.CreditEquivalentAmount,a.ReplacementCost is{} r&&a.PotentialFutureExposure is{} pfe?r+pfe:null,MoneyUnit,a.Method+"; not applicable to sold/purchased credit-protection routes.",null);
        p.Check("Credit equivalent × factor",a.Charge,a.CreditEquivalentAmount is{} ce&&a.Factor is{} factor?ce*factor:null,MoneyUnit,a.FactorReference,null);
        p.Gap(); p.Note(a.Note);
    }
    /// <summary>
    /// Collects the connected-counterparty and property groups of the asset and of all its
    /// look-through underlyings. Blank names are dropped and matching ignores case, so portfolio
    /// group rows are listed once however many holdings reference them.
    /// </summary>
    void ConcentrationWorkings(ItemReportSheet p, IcsAssetChargeResult a)
    {
        var groups=a.LookThroughCharges.Select(x=>x.ConnectedGroup).Append(a.ConcentrationConnectedGroup).Where(x=>!string.IsNullOrWhiteSpace(x)).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var props=a.LookThroughCharges.Select(x=>x.PropertyGroup).Append(a.ConcentrationPropertyGroup).Where(x=>!string.IsNullOrWhiteSpace(x)).ToHashSet(StringComparer.OrdinalIgnoreCase);
        p.Objects("Connected-counterparty group calculation — portfolio context",Ics.ConcentrationCounterparties.Where(x=>groups.Contains(x.Group)),new[]{nameof(IcsConcentrationCounterpartyResult.Group),nameof(IcsConcentrationCounterpartyResult.NetExposure),nameof(IcsConcentrationCounterpartyResult.EquityChargeBeforeDiversification),nameof(IcsConcentrationCounterpartyResult.CreditChargeBeforeDiversification),nameof(IcsConcentrationCounterpartyResult.ExcessExposure),nameof(IcsConcentrationCounterpartyResult.RiskWeightNumerator),nameof(IcsConcentrationCounterpartyResult.AllocatedCharge)},MoneyUnit,nameof(IcsConcentrationCounterpartyResult.Note));
        p.Objects("Property-group calculation — portfolio context",Ics.ConcentrationProperties.Where(x=>props.Contains(x.PropertyGroup)),new[]{nameof(IcsConcentrationPropertyResult.PropertyGroup),nameof(IcsConcentrationPropertyResult.NetExposure),nameof(IcsConcentrationPropertyResult.ThresholdAmount),nameof(IcsConcentrationPropertyResult.ExcessExposure),nameof(IcsConcentrationPropertyResult.Charge)},MoneyUnit,nameof(IcsConcentrationPropertyResult.Note));
        // Portfolio-level thresholds and denominators are written only when at least one group was
        // found; otherwise the two tables above are simply empty.
        if(groups.Count+props.Count>0){p.Parameters("Portfolio denominators / thresholds used for allocation",Ics.Summary,[nameof(IcsCalculationSummary.ConcentrationExposureThreshold),nameof(IcsCalculationSummary.ConcentrationEquityChargeBeforeDiversification),nameof(IcsCalculationSummary.ConcentrationCreditChargeBeforeDiversification),nameof(IcsCalculationSummary.ConcentrationTotalNetInvestmentAssets)],MoneyUnit);p.Note("Group values are context for the selected item's allocation, not extra charges attributable wholly to this item. The item allocation is already present on ICSValues.");}
    }
}
