/*
 * Builds the explanation section for one projection-year row of an NAIC risk-based capital result,
 * as a chain of input and calculated cells tied to the row's fields. The flow runs from the
 * statutory balance sheet through the risk components of the active formula (life,
 * property-casualty or health). It continues through covariance, operational risk and the
 * Authorized Control Level, then Total Adjusted Capital, and ends with the ratios and action
 * level. Keys returned by earlier builder calls feed later formulas, so the steps must run in
 * order. Fields that no step covered are then listed as not applicable, and the ACL cell becomes
 * the headline.
 */
using System;
using MimeNo.Models;
namespace MimeNo.Engine.Explanations;
public sealed partial class NaicExplainer:IItemExplainer,ICellExplainer{
/// <summary>
/// Opening rows (year 0) and later rows share one path; `open` and `fullInput` only change source
/// texts and a few derivations. With line-item input mode, capital and surplus is derived rather
/// than taken from the ledger.
/// </summary>
private static ExplanationSection BuildProjectionYearSection(ProjectionScenarioYearResult row,ExplanationContext ctx){
 var s=Package(ctx).Summary;var ft=s.FormulaType;int year=Year(s);var factors=Factors(ctx);
 var b=NewBuilder(ctx);bool fullInput=s.InputMode==NaicInputMode.LineItems;bool open=IsOpening(row.Step,row.ProjectionYear);string origin=ProjectionOrigin(open,fullInput);
 // The date and the year number are formatted with the invariant culture, so the text is the same
 // on any machine culture.
 string date=row.ProjectionDate.ToString("yyyy-MM-dd",System.Globalization.CultureInfo.InvariantCulture);
 // This reason is used in the not-applicable pass for fields that are neither for another formula
 // nor roll-forward reserve fields.
 string unavailable="Not calculated at this date (NAIC projection "+ProjectionStatusText(row.NaicProjectionCoverageStatus)+"); see the coverage note of this row.";
 // "0.##" prints at most two decimals, so a year of 2 shows as "2" and 1.333 shows as "1.33".
 b.Summary(open?$"Projection year 0 ({date}) repeats the opening annual NAIC {FormulaName(ft)} result.":$"Projected NAIC {FormulaName(ft)} result at {date} (year {row.ProjectionYear.ToString("0.##",System.Globalization.CultureInfo.InvariantCulture)}): the {year} formula applied to the projected amounts.");
 // Statutory balance sheet
 b.Group("Statutory balance sheet",origin);if(row.NaicStatutoryGrossAssets!=null){
 var grossAssets=b.Input("naic.p.gross","Gross statutory assets",row.NaicStatutoryGrossAssets,ExplanationFormat.Amount,origin,null,null,"",null,["NaicStatutoryGrossAssets"]);
 var nonAdmitted=b.Input("naic.p.nonadmitted","Non-admitted assets",row.NaicStatutoryNonAdmittedAssets,ExplanationFormat.Amount,origin,null,null,"",null,["NaicStatutoryNonAdmittedAssets"]);
 // Admitted assets are the gross assets minus the non-admitted assets, e.g. 1,200 − 200 = 1,000.
 string admitted=CalcR(b,"naic.p.admitted","Admitted assets",row.NaicStatutoryAdmittedAssets,"{0}-{1}",[grossAssets,nonAdmitted],ExplanationFormat.Amount,"Gross statutory assets − non-admitted assets",Regulation.Naic.StatutoryAccounting(),["NaicStatutoryAdmittedAssets"]);
 var reserves=b.Input("naic.p.reserves","Reserve liabilities",row.NaicStatutoryReserveLiabilities,ExplanationFormat.Amount,origin,null,null,"",null,["NaicStatutoryReserveLiabilities"]);
 var otherLiabilities=b.Input("naic.p.other","Other liabilities, AVR, IMR and DTL",row.NaicStatutoryOtherLiabilities,ExplanationFormat.Amount,origin,null,null,"",null,["NaicStatutoryOtherLiabilities"]);
 string liabilities=CalcR(b,"naic.p.liabilities","Statutory liabilities",row.NaicStatutoryTotalLiabilities,"{0}+{1}",[reserves,otherLiabilities],ExplanationFormat.Amount,"Reserve liabilities + other liabilities",null,["NaicStatutoryTotalLiabilities"]);
 // In line-item mode, capital and surplus is derived, e.g. admitted 1,000 − liabilities 850 = 150.
 // Otherwise the ledger amount is shown as an input under the same key, so later lookups do not
 // depend on the mode.
 if(fullInput)
  CalcR(b,"naic.p.cs","Capital and surplus",row.NaicStatutoryCapitalAndSurplus,"{0}-{1}",[admitted,liabilities],ExplanationFormat.Amount,"Admitted assets − statutory liabilities",Regulation.Naic.StatutoryAccounting(),["NaicStatutoryCapitalAndSurplus"]);
 else
  b.Input("naic.p.cs","Capital and surplus",row.NaicStatutoryCapitalAndSurplus,ExplanationFormat.Amount,"Projected capital and surplus line of the statutory ledger",null,null,"",null,["NaicStatutoryCapitalAndSurplus"]);
 // AVR and IMR are plain inputs at the opening date, or when either opening balance is missing.
 // The roll-forward steps run only when both opening balances exist on a later row.
 if(open||row.NaicAvrOpeningBalance==null||row.NaicImrOpeningBalance==null)
  {b.Input("naic.p.avr","Asset valuation reserve",row.NaicStatutoryAssetValuationReserve,ExplanationFormat.Amount,origin,null,null,"",null,["NaicStatutoryAssetValuationReserve"]);b.Input("naic.p.imr","Interest maintenance reserve",row.NaicStatutoryInterestMaintenanceReserve,ExplanationFormat.Amount,origin,null,null,"",null,["NaicStatutoryInterestMaintenanceReserve"]);}
 else ReserveRollForwardSteps(b,row);
 b.Input("naic.p.taceligibleavr","TAC-eligible AVR",row.NaicStatutoryTacEligibleAssetValuationReserve,ExplanationFormat.Amount,origin,null,null,"",null,["NaicStatutoryTacEligibleAssetValuationReserve"]);
 b.Input("naic.p.dta","Admitted deferred tax asset",row.NaicStatutoryAdmittedDeferredTaxAsset,ExplanationFormat.Amount,origin,null,null,"",null,["NaicStatutoryAdmittedDeferredTaxAsset"]);
 b.Input("naic.p.dtl","Deferred tax liability",row.NaicStatutoryDeferredTaxLiability,ExplanationFormat.Amount,origin,null,null,"",null,["NaicStatutoryDeferredTaxLiability"]);
 b.Input("naic.p.nonadmittedaffiliate","Non-admitted insurance affiliates",row.NaicStatutoryNonAdmittedInsuranceAffiliate,ExplanationFormat.Amount,origin,null,null,"",null,["NaicStatutoryNonAdmittedInsuranceAffiliate"]);}
 // Risk components
 b.Group("Risk components",origin);
 // `rc` collects component keys in enum value order, and the covariance formulas below address
 // them by position. `c4aKey` keeps C-4a separately because life net operational risk subtracts
 // it.
 var rc=new System.Collections.Generic.List<string>();string? c4aKey=null;
 // componentValue is reused across loop passes. Each pass assigns it before it is read.
 double? componentValue=null;
 switch(ft){
 case NaicRbcFormulaType.PropertyCasualty:
  // Any value not matched explicitly falls to the last arm (Rcat here, H4 and C-4b below). A null
  // component is skipped, so `rc` then holds fewer keys than the formula needs.
  foreach(NaicPcRiskComponent c in Enum.GetValues<NaicPcRiskComponent>()){componentValue=c switch{NaicPcRiskComponent.R0=>row.NaicPcR0,NaicPcRiskComponent.R1=>row.NaicPcR1,NaicPcRiskComponent.R2=>row.NaicPcR2,NaicPcRiskComponent.R3=>row.NaicPcR3,NaicPcRiskComponent.R4=>row.NaicPcR4,NaicPcRiskComponent.R5=>row.NaicPcR5,_=>row.NaicPcRcat};
   if(componentValue!=null)rc.Add(b.Input("naic.p."+c.ToString().ToLowerInvariant(),PcComponentLabel(c),componentValue,ExplanationFormat.Amount,ProjectionComponentSource(open,fullInput),Regulation.Naic.PcComponents(year),null,"",null,["NaicPc"+c.ToString()]));}
  break;
 case NaicRbcFormulaType.Health:
  foreach(NaicHealthRiskComponent c in Enum.GetValues<NaicHealthRiskComponent>()){componentValue=c switch{NaicHealthRiskComponent.H0=>row.NaicHealthH0,NaicHealthRiskComponent.H1=>row.NaicHealthH1,NaicHealthRiskComponent.H2=>row.NaicHealthH2,NaicHealthRiskComponent.H3=>row.NaicHealthH3,_=>row.NaicHealthH4};
   if(componentValue!=null)rc.Add(b.Input("naic.p."+c.ToString().ToLowerInvariant(),HealthComponentLabel(c),componentValue,ExplanationFormat.Amount,ProjectionComponentSource(open,fullInput),Regulation.Naic.HealthComponents(year),null,"",null,["NaicHealth"+c.ToString()]));}
  break;
 default:
  foreach(NaicRiskComponent c in Enum.GetValues<NaicRiskComponent>()){componentValue=c switch{NaicRiskComponent.C0=>row.NaicC0PostTax,NaicRiskComponent.C1o=>row.NaicC1oPostTax,NaicRiskComponent.C1cs=>row.NaicC1csPostTax,NaicRiskComponent.C2=>row.NaicC2PostTax,NaicRiskComponent.C3a=>row.NaicC3aPostTax,NaicRiskComponent.C3b=>row.NaicC3bPostTax,NaicRiskComponent.C3c=>row.NaicC3cPostTax,NaicRiskComponent.C4a=>row.NaicC4aPostTax,_=>row.NaicC4bPostTax};
   // Life components are shown after tax, with labels clipped to 60 characters. The C-4a key is
   // remembered when that component is present.
   if(componentValue!=null){string componentKey=b.Input("naic.p."+c.ToString().ToLowerInvariant(),Clip(ComponentLabel(c)+" after tax",60),componentValue,ExplanationFormat.Amount,ProjectionComponentSource(open,fullInput),Regulation.Naic.LifeTaxEffect(year),null,"",null,["Naic"+c.ToString()+"PostTax"]);rc.Add(componentKey);if(c==NaicRiskComponent.C4a)c4aKey=componentKey;}}
  break;}
 // Covariance, operational risk, ACL
 b.Group("Covariance and Authorized Control Level","The same covariance, operational risk and ACL factor as the annual formula, applied to the components of this date.");
 // `req` is the number of component arms in the matching switch: 9 for life, 7 for
 // property-casualty and 5 for health.
 string? aclKey=null,taxAclKey=null;bool life=ft==NaicRbcFormulaType.LifeFraternal;int req=life?9:ft==NaicRbcFormulaType.PropertyCasualty?7:5;
 // The whole chain needs the ACL amount and every component. If one component is null, `rc.Count`
 // falls short, the block is skipped and `aclKey` stays null, so the ratio block is skipped too.
 if(row.NaicAuthorizedControlLevelRbc!=null&&rc.Count==req)
 {
  var cov=life?Regulation.Naic.LifeCovariance(year):ft==NaicRbcFormulaType.PropertyCasualty?Regulation.Naic.PcCovariance(year):Regulation.Naic.HealthCovariance(year);
  var opr=life?Regulation.Naic.LifeOperationalRisk(year):ft==NaicRbcFormulaType.PropertyCasualty?Regulation.Naic.PcOperationalRisk(year):Regulation.Naic.HealthOperationalRisk(year);
  var acl=life?Regulation.Naic.LifeAuthorizedControlLevel(year):ft==NaicRbcFormulaType.PropertyCasualty?Regulation.Naic.PcAuthorizedControlLevel(year):Regulation.Naic.HealthAuthorizedControlLevel(year);
  // Placeholders index `rc` by position, so for life {0}=C-0, {1}=C-1o, {2}=C-1cs, {3}=C-2,
  // {4}=C-3a, {5}=C-3b, {6}=C-3c, {7}=C-4a and {8}=C-4b. For health, H0=10, H1=3, H2=4 and H3=H4=0
  // give 10 + √(9+16) = 15.
  string formula=life?"{0}+{7}+SQRT(({1}+{4})^2+({2}+{6})^2+{3}^2+{5}^2+{8}^2)":ft==NaicRbcFormulaType.PropertyCasualty?"{0}+SQRT({1}^2+{2}^2+{3}^2+{4}^2+{5}^2+{6}^2)":"{0}+SQRT({1}^2+{2}^2+{3}^2+{4}^2)";
  string underived=life?"C-0 + C-4a + √((C-1o + C-3a)² + (C-1cs + C-3c)² + C-2² + C-3b² + C-4b²)":ft==NaicRbcFormulaType.PropertyCasualty?"R0 + √(R1² + R2² + R3² + R4² + R5² + Rcat²)":"H0 + √(H1² + H2² + H3² + H4²)";
  string covR=CalcR(b,"naic.p.covariance","RBC after covariance",row.NaicRbcAfterCovarianceBeforeOperationalRisk,formula,rc,ExplanationFormat.Amount,underived,cov,["NaicRbcAfterCovarianceBeforeOperationalRisk"]);
  string opFactor=FactorInput(b,factors,"naic.p.op.factor","Operational-risk factor",life?"L-LR031-OPERATIONAL-RISK":ft==NaicRbcFormulaType.PropertyCasualty?"P-PR032-OPERATIONAL-RISK":"H-XR025-OPERATIONAL-RISK",ExplanationFormat.Percent);
  // Gross operational risk is the covariance result times the factor, e.g. 1,000 × 0.03 = 30.
  string grossOp=CalcR(b,"naic.p.op.gross","Gross operational risk",row.NaicGrossOperationalRisk,"{0}*{1}",[covR,opFactor],ExplanationFormat.Amount,"RBC after covariance × operational-risk factor",opr,["NaicGrossOperationalRisk"]);
  // The source text has three cases: opening records, the tab amount scaled or held in line-item
  // mode, or projected records otherwise.
  string offset=b.Input("naic.p.op.offset","Subsidiary operational-risk offset",row.NaicSubsidiaryOperationalRiskOffset,ExplanationFormat.Amount,open?"Opening company records (NAIC tab or company records input)":fullInput?"NAIC tab amount, scaled with admitted assets or held (NAIC tab rule)":"Projected company records for this date",null,null,"",null,["NaicSubsidiaryOperationalRiskOffset"]);
  string net,red;
  if(life)
  {net=CalcR(b,"naic.p.op.net","Net operational risk",row.NaicNetOperationalRisk,"MAX(0,{0}-({1}+{2}))",[grossOp,c4aKey!,offset],ExplanationFormat.Amount,"Gross operational risk − (C-4a + subsidiary offset), not below zero",opr,["NaicNetOperationalRisk"]);
   string ag48=b.Input("naic.p.ag48","Primary-security shortfall adjustment",row.NaicPrimarySecurityShortfallAdjustment,ExplanationFormat.Amount,"AG 48 primary-security shortfall × multiplier (company records for this date)",Regulation.Naic.LifePrimarySecurity(year),null,"",null,["NaicPrimarySecurityShortfallAdjustment"]);
   // The total is summed from the row with null parts taken as zero, not read from a stored field.
   // For example, 1,000 + 0 + 5 = 1,005.
   red=b.Calc("naic.p.total","Total RBC after covariance",(row.NaicRbcAfterCovarianceBeforeOperationalRisk??0)+(row.NaicNetOperationalRisk??0)+(row.NaicPrimarySecurityShortfallAdjustment??0),"{0}+{1}+{2}",[covR,net,ag48],ExplanationFormat.Amount,"RBC after covariance + net operational risk + shortfall adjustment",acl);}
  else
  {net=CalcR(b,"naic.p.op.net","Net operational risk",row.NaicNetOperationalRisk,"MAX(0,{0}-{1})",[grossOp,offset],ExplanationFormat.Amount,"Gross operational risk − subsidiary offset, not below zero",opr,["NaicNetOperationalRisk"]);
   // Non-life totals have no shortfall term, e.g. 1,000 + 30 = 1,030.
   red=b.Calc("naic.p.total","Total RBC after covariance",(row.NaicRbcAfterCovarianceBeforeOperationalRisk??0)+(row.NaicNetOperationalRisk??0),"{0}+{1}",[covR,net],ExplanationFormat.Amount,"RBC after covariance + net operational risk",acl);}
  string acf=FactorInput(b,factors,"naic.p.acl.factor","ACL factor",life?"L-LR031-ACL-MULTIPLIER":ft==NaicRbcFormulaType.PropertyCasualty?"P-PR032-ACL-MULTIPLIER":"H-XR025-ACL-MULTIPLIER",ExplanationFormat.Percent);
  // ACL RBC is the total times the ACL factor, e.g. 1,030 × 0.5 = 515. `aclKey` becomes non-null
  // only here.
  aclKey=CalcR(b,"naic.p.acl","Authorized Control Level RBC",row.NaicAuthorizedControlLevelRbc,"{0}*{1}",[red,acf],ExplanationFormat.Amount,"Total RBC after covariance × ACL factor",acl,["NaicAuthorizedControlLevelRbc"]);
  // Only life shows a separate pre-tax ACL input. Other formulas show the tax-sensitivity ACL as a
  // copy of the ACL key, so the tax-sensitivity ratio below still has a divisor.
  taxAclKey=life?b.Input("naic.p.taxacl","Tax-sensitivity ACL RBC",row.NaicTaxSensitivityAuthorizedControlLevelRbc,ExplanationFormat.Amount,"Covariance of the pre-tax components × ACL factor (formula components table on the NAIC Results tab)",Regulation.Naic.LifeTaxSensitivity(year),null,"",null,["NaicTaxSensitivityAuthorizedControlLevelRbc"]):b.Calc("naic.p.taxacl","Tax-sensitivity ACL RBC",row.NaicTaxSensitivityAuthorizedControlLevelRbc,"{0}",[aclKey],ExplanationFormat.Amount,"Same as ACL RBC (this formula has no pre-tax variant)",acl,null,"",null,["NaicTaxSensitivityAuthorizedControlLevelRbc"]);}
 // TAC chain
 b.Group("Total Adjusted Capital","Capital and surplus contribution + other TAC adjustments + whole-unit rounding.");
 // All three stay null when the row has no TAC, which suppresses the dependent ratios.
 string? tac=null,tax=null,exDta=null;
 if(row.NaicTotalAdjustedCapital!=null){
 // TAC is shown as a sum only when all three contributions exist. If any one is missing, TAC is
 // shown as a single input instead.
 if(row.NaicTacCapitalAndSurplusContribution!=null&&row.NaicTacOtherAdjustmentsContribution!=null&&row.NaicTacRoundingContribution!=null)
 {var cont1=b.Input("naic.p.tac.cs","Capital and surplus in TAC",row.NaicTacCapitalAndSurplusContribution,ExplanationFormat.Amount,"Capital and surplus line of the TAC calculation at this date",null,null,"",null,["NaicTacCapitalAndSurplusContribution"]);
  var cont2=b.Input("naic.p.tac.other","Other TAC adjustments",row.NaicTacOtherAdjustmentsContribution,ExplanationFormat.Amount,"All other TAC lines: AVR, dividend credit, capital notes, discounts and deductions",null,null,"",null,["NaicTacOtherAdjustmentsContribution"]);
  var cont3=b.Input("naic.p.tac.rounding","TAC rounding",row.NaicTacRoundingContribution,ExplanationFormat.Amount,"Whole-unit rounding of TAC",null,null,"",null,["NaicTacRoundingContribution"]);
  tac=b.Calc("naic.p.tac","Total Adjusted Capital",row.NaicTotalAdjustedCapital,"{0}+{1}+{2}",[cont1,cont2,cont3],ExplanationFormat.Amount,"Capital and surplus + other adjustments + rounding",null,null,"",null,["NaicTotalAdjustedCapital"]);}
 else tac=b.Input("naic.p.tac","Total Adjusted Capital",row.NaicTotalAdjustedCapital,ExplanationFormat.Amount,origin,null,null,"",null,["NaicTotalAdjustedCapital"]);
 // The tax-sensitivity and ex-DTA amounts are added only when TAC itself is present.
 tax=b.Input("naic.p.tac.sensitivity","Tax-sensitivity TAC",row.NaicTaxSensitivityTotalAdjustedCapital,ExplanationFormat.Amount,"TAC − deferred tax assets + deferred tax liabilities (company and subsidiaries) at this date",null,null,"",null,["NaicTaxSensitivityTotalAdjustedCapital"]);
 exDta=b.Input("naic.p.tac.exdta","TAC excluding deferred tax assets",row.NaicTotalAdjustedCapitalExcludingDeferredTaxAssets,ExplanationFormat.Amount,"TAC − company admitted deferred tax asset at this date",null,null,"",null,["NaicTotalAdjustedCapitalExcludingDeferredTaxAssets"]);}
 // Ratios and action level
 b.Group("Ratio and action level","");
 // Ratios need both TAC and ACL. For example, TAC 600 and ACL 200 give a ratio of 3.0 and headroom
 // of 400.
 if(tac!=null&&aclKey!=null)
 {b.Calc("naic.p.ratio","TAC ÷ ACL RBC",row.NaicCapitalRatio,"{0}/{1}",[tac,aclKey],ExplanationFormat.Ratio,"Total Adjusted Capital ÷ Authorized Control Level RBC",null,null,"",null,["NaicCapitalRatio","NaicCapitalRatioDisplay"]);
 CalcR(b,"naic.p.headroom","TAC − ACL RBC",row.NaicTacAclHeadroom,"{0}-{1}",[tac,aclKey],ExplanationFormat.Amount,"TAC − ACL RBC",null,["NaicTacAclHeadroom"]);
 if(tax!=null&&taxAclKey!=null)b.Calc("naic.p.taxratio","Tax-sensitivity TAC ÷ ACL",row.NaicTaxSensitivityCapitalRatio,"{0}/{1}",[tax,taxAclKey],ExplanationFormat.Ratio,"Tax-sensitivity TAC ÷ tax-sensitivity ACL RBC",null,null,"",null,["NaicTaxSensitivityCapitalRatio"]);
 if(exDta!=null)b.Calc("naic.p.exdtaratio","TAC excluding DTA ÷ ACL RBC",row.NaicExDtaCapitalRatio,"{0}/{1}",[exDta,aclKey],ExplanationFormat.Ratio,"TAC excluding deferred tax assets ÷ ACL RBC",null,null,"",null,["NaicExDtaCapitalRatio"]);
 b.Text("naic.p.actionlevel","Action level",ActionLevelText(row.NaicActionLevel),"TAC compared with the Company Action Level, Regulatory Action Level, Authorized Control Level and Mandatory Control Level (multiples of ACL RBC from the factor table)",life?Regulation.Naic.LifeActionLevels(year):ft==NaicRbcFormulaType.PropertyCasualty?Regulation.Naic.PcActionLevels(year):Regulation.Naic.HealthActionLevels(year),"",["NaicActionLevel"]);}
 // The combined ratio applies only to non-life formulas and is shown whenever the row has it,
 // independent of the ACL chain.
 if(!life&&row.NaicCombinedRatio!=null)b.Input("naic.p.combinedratio","Combined ratio",row.NaicCombinedRatio,ExplanationFormat.Percent,open?"Opening combined ratio (trend test)":"Company records for this date (trend test)",null,null,"",null,["NaicCombinedRatio"]);
 b.Group("Not calculated or not used","");
 // This pass must run last, because it adds a not-applicable entry only for fields that no earlier
 // cell already covers. Labels drop a leading "Naic" and are clipped to 60 characters. The reason
 // is chosen in order: another formula's field, then a roll-forward field, then the coverage text.
 foreach(string key in ProjectionYearKeys)if(b.Section.FindByCell(key)is null)b.NotApplicable("naic.p.na."+key.ToLowerInvariant(),Clip(Words(key.StartsWith("Naic",StringComparison.Ordinal)?key[4..]:key),60),IsForOtherFormula(key,ft)?"Not used by the "+FormulaName(ft)+" formula.":ReserveRollForwardKeys.Contains(key)?ReserveRollForwardReason(open,fullInput):unavailable,ExplanationFormat.Amount,null,[key]);
 // The `!` requires that some cell is registered for the ACL field. When the ACL block was
 // skipped, only the not-applicable pass can supply it.
 b.Headline(b.Section.FindByCell("NaicAuthorizedControlLevelRbc")!.Key);return b.Build();
}
}
