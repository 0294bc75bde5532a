/*
 * Turns the NAIC engine's stored asset and liability results into explanation text and sections.
 * For assets, the static helpers here pick the wording for the designation, schedule, risk
 * component, eligibility and concentration cells from an asset charge, its derivation row and the
 * factor table. LiabilitySection looks a liability up by id in the package's derivation rows and
 * in the shared liability results. With no derivation row it returns a short aggregated-only
 * section headed by best estimate liability. Otherwise it lists the inputs, reads or rebuilds the
 * statutory reserve and adds one group per formula line showing the liability's share of that
 * line's charge. BasisText, MeasureSource and LineChargeSource only choose the source notes those
 * items carry.
 */
using MimeNo.Models;
using static MimeNo.Models.NaicLineItemCatalog;

namespace MimeNo.Engine.Explanations;

// Everything the NAIC engine computed, explained two ways. For an asset it
// opens the arithmetic chain of the Assets tab row: NAIC_ designation,
// statement schedule, risk component, eligibility and concentration, from the
// same NaicAssetDerivationRow, charge and factor table the calculation used.
// For a liability it opens the formula lines the liability's exposure feeds,
// with the line factor and the liability's share of each line charge.
// Nothing here computes RBC; it only reads the calculation's own results back.
public sealed partial class NaicExplainer : IItemExplainer, ICellExplainer
{
   /// <summary>
   /// Null, empty or whitespace gives a dash; a designation that TryNormalizeDesignation accepts is
   /// shown in its normalised form.
   /// </summary>
   private static string DesignationText(string designation)
   {
      if (string.IsNullOrWhiteSpace(designation))
      {
         return "—";
      }

      return TryNormalizeDesignation(designation, out var normalized)
         ? normalized
         // Unrecognised designations are shown as entered, or in words when they contain lower case.
         : designation.Trim().Any(char.IsLower)
            ? Words(designation)
            : designation.Trim();
   }

   /// <summary>
   /// The checks run in a fixed order: a null lineage returns the table note before any lineage
   /// field is read, then an explicit designation, then the unrated case, and only then the
   /// commercial mortgage test on the defaulted value.
   /// </summary>
   private static string DesignationSource(
      NaicAssetDerivationRow lineage,
      NaicAssetChargeResult charge)
   {
      if (lineage == null)
      {
         return "NAIC asset classification table";
      }

      // When the designation was not defaulted, a blank designation on the charge means the asset
      // type never needed one.
      if (!lineage.DesignationDefaulted)
      {
         return string.IsNullOrWhiteSpace(charge.Designation)
            ? "Not needed for this asset type"
            : "Assets tab, NAIC_Designation";
      }

      if (lineage.DesignationUnrated)
      {
         return "No rating or credit quality step, so designation 5.B is used (NAIC_Designation is blank)";
      }

      // A defaulted designation that normalises to something starting with "CM" is reported as the
      // commercial mortgage fallback; any other defaulted value is described as derived from
      // ratings.
      return TryNormalizeDesignation(lineage.Designation, out var normalized)
             && normalized.StartsWith("CM", StringComparison.Ordinal)
         ? "Commercial mortgage category CM2 used, because NAIC_Designation is blank"
         : "Derived from the ratings or credit quality step, because NAIC_Designation is blank";
   }

   // Where in the statement schedule this asset's charge sits.
   private static string ScheduleText(
      NaicAssetChargeResult charge,
      FactorRow row)
   {
      // With a factor row, the schedule comes from the row, falling back to the charge's statement
      // schedule, and LinePart of the row's line is appended. For example, schedule "S" and line
      // part "L" give where = "S L".
      if (row != null)
      {
         var line = Regulation.Naic.LinePart(row.Line);
         var schedule = string.IsNullOrWhiteSpace(row.Schedule)
            ? (charge.StatementSchedule ?? string.Empty).Trim()
            : row.Schedule.Trim();
         var where = line.Length > 0 ? (schedule + " " + line).Trim() : schedule;
         var context = new List<string>();

         // When LinePart returns nothing, the raw line text goes into the detail list so it is
         // still shown.
         if (line.Length == 0 && !string.IsNullOrWhiteSpace(row.Line))
         {
            context.Add(row.Line.Trim());
         }

         // The category adds detail; omit it when it repeats the line text already listed.
         if (!string.IsNullOrWhiteSpace(row.Category)
            && !context.Any(x => Same(x, row.Category)))
         {
            context.Add(row.Category.Trim());
         }

         // With neither schedule nor line part, only the detail list is returned, or a dash when
         // that is empty too.
         if (where.Length == 0)
         {
            return context.Count == 0 ? "—" : string.Join(", ", context);
         }

         return context.Count == 0
            ? where
            : where + " — " + string.Join(", ", context);
      }

      // This branch runs only when no factor row matched the asset.
      if (Same(charge.StatementSchedule, "None"))
      {
         return "No RBC charge for this asset type";
      }

      var statementSchedule = string.IsNullOrWhiteSpace(charge.StatementSchedule)
         ? "—"
         : charge.StatementSchedule.Trim();
      // A statement line is added in words after the schedule; without one only the schedule or a
      // dash is returned.
      if (!string.IsNullOrWhiteSpace(charge.StatementLine))
      {
         return $"{statementSchedule} {Words(charge.StatementLine)}";
      }

      return statementSchedule;
   }

   /// <summary>
   /// Life/fraternal uses the charge's own risk component. P/C and health need the statement
   /// schedule to parse as that formula's component enum. Anything else, including a schedule that
   /// parses only as the other formula's enum, gives "No charge".
   /// </summary>
   private static string AssetComponentText(
      NaicAssetChargeResult charge,
      NaicRbcFormulaType formula)
   {
      if (formula == NaicRbcFormulaType.LifeFraternal)
      {
         return ComponentLabel(charge.RiskComponent);
      }

      if (Enum.TryParse<NaicPcRiskComponent>(
             charge.StatementSchedule,
             out var pcComponent)
          && formula == NaicRbcFormulaType.PropertyCasualty)
      {
         return PcComponentLabel(pcComponent);
      }

      if (Enum.TryParse<NaicHealthRiskComponent>(
             charge.StatementSchedule,
             out var healthComponent)
          && formula == NaicRbcFormulaType.Health)
      {
         return HealthComponentLabel(healthComponent);
      }

      return "No charge";
   }

   /// <summary>
   /// Flags are listed in a fixed order. For example, bond size and common-stock flags set give
   /// "bond size factor (LR002), common-stock concentration (LR011)"; no flag set gives "None".
   /// </summary>
   private static string EligibilityText(NaicAssetChargeResult charge)
   {
      var parts = new List<string>();

      if (charge.BondSizeFactorEligible)
      {
         parts.Add("bond size factor (LR002)");
      }

      if (charge.AssetConcentrationEligible)
      {
         parts.Add("asset concentration (LR010)");
      }

      if (charge.CommonStockConcentrationEligible)
      {
         parts.Add("common-stock concentration (LR011)");
      }

      return parts.Count == 0 ? "None" : string.Join(", ", parts);
   }

   /// <summary>
   /// Health reads the H- cap row; every other formula, life/fraternal included, reads the P- row.
   /// A missing row leaves cap null, and that null is passed on to Percent.
   /// </summary>
   private static string ConcentrationSource(
      FactorTable table,
      NaicRbcFormulaType formula,
      NaicAssetChargeResult charge,
      NaicAssetDerivationRow lineage)
   {
      // H-CONCENTRATION-CAP / P-CONCENTRATION-CAP carry the capped combined factor.
      var cap = table.Row(formula == NaicRbcFormulaType.Health
            ? "H-CONCENTRATION-CAP"
            : "P-CONCENTRATION-CAP")
         ?.Factor;

      // A positive concentration charge on the derivation row decides the text before the
      // eligibility flag is checked; a null row makes this comparison false.
      if (lineage?.ConcentrationCharge > 0d)
      {
         return
            $"Issuer {charge.IssuerId} is one of the ten largest eligible issuers: the base charge is repeated, up to a combined factor of {Percent(cap)} of the value";
      }

      if (!charge.AssetConcentrationEligible)
      {
         return "No concentration charge: this asset type is not eligible";
      }

      return "No concentration charge: the issuer is not one of the ten largest eligible issuers";
   }

   /// <summary>
   /// The id is matched against both the package's derivation rows and the shared liability
   /// results, so the section can still show BEL for a liability the NAIC calculation skipped.
   /// </summary>
   private static ExplanationSection LiabilitySection(
      string id,
      ExplanationContext ctx)
   {
      var package = Package(ctx);
      var summary = package.Summary;
      var formula = summary.FormulaType;
      var year = Year(summary);
      var builder = NewBuilder(ctx);

      var lineage = package.LiabilityDerivations
         .FirstOrDefault(x => Same(x.LiabilityId, id));
      var catalogue = ctx.Results.OtherRegimesLiabilities
         .FirstOrDefault(x => Same(x.Id, id));

      // No derivation row: workpaper input mode explains that liabilities enter through supplied
      // formula lines, any other mode that the liability is outside the calculation. The catalogue
      // entry may also be missing, leaving the BEL value null.
      if (lineage == null)
      {
         var sourced = summary.InputMode == NaicInputMode.Workpapers;
         var summaryText = sourced
            ? "With the sourced NAIC input, liabilities enter the formula through the formula lines you supply (LR019-LR029, PR017/PR018 or XR024/XR025), not row by row."
            : "This liability is not part of the NAIC line-item calculation.";
         builder.Summary(summaryText);
         builder.Group("NAIC treatment", summaryText);
         var headline = builder.Input(
            "naic.liab.bel",
            "Best estimate liability",
            catalogue?.BaseBel,
            note:
            "Shared valuation, best estimate liability on the risk-free curve in the reporting currency");
         builder.Headline(headline);
         // The section is marked aggregated-only because no row-level NAIC figures exist for it.
         return builder.Build(ExplanationStatus.AggregatedOnly);
      }

      builder.Summary(
         $"The {FormulaName(formula)} formula charges liabilities by formula line, not row by row. This liability feeds {lineage.Lines.Count} line(s); its share of each line's charge is shown before tax and before the covariance.");

      builder.Group(
         "Inputs",
         "NAIC product, statutory reserve and the exposure measures the formula uses.");
      builder.Text(
         "naic.liab.product",
         "NAIC product",
         NaicLineItemCatalog.Display(lineage.Product),
         lineage.ProductDefaulted
            ? "Inferred from the liability class, product type and name, because NAIC_Product is blank"
            : "Liabilities tab, NAIC_Product");
      // BEL and reserve are in the reporting currency.
      var belItem = builder.Input(
         "naic.liab.bel",
         "Best estimate liability",
         lineage.BestEstimateLiability,
         note:
         "Shared valuation, best estimate liability in the reporting currency");

      // Holds the reserve item returned by the builder, whichever branch creates it; it becomes
      // the section headline at the end.
      string reserve;
      // A defaulted reserve is shown as MAX(0, base × (1 + margin)), with the NAIC-curve value as
      // base when present and BEL otherwise. For example, base 1,000 and margin 5% give 1,050; a
      // base of -200 gives 0. The value displayed is the calculation's StatutoryReserve; the
      // formula text only states how it was reached.
      if (lineage.ReserveDefaulted)
      {
         var bel = lineage.StatutoryCurveValue;
         if (bel != null)
         {
            // The curve value is nullable; GetValueOrDefault is reached only after the null check
            // above.
            var curveValue = builder.Input(
               "naic.liab.curvevalue",
               "Value on the NAIC valuation curve",
               bel.GetValueOrDefault(),
               note: 
               "The liability's best-estimate cash flows discounted on the NAIC Valuation curve of its currency (Regime curves, supplied or built by the Curve builder), reporting currency");
            var margin = builder.Input(
               "naic.liab.margin",
               "Reserve margin over BEL",
               lineage.ReserveMarginOverBel,
               ExplanationFormat.Percent,
               "NAIC tab, reserve margin over BEL");
            reserve = builder.Calc(
               "naic.liab.reserve",
               "Statutory reserve",
               lineage.StatutoryReserve,
               "MAX(0,{0}*(1+{1}))",
               [curveValue, margin],
               note:
               "Value on the NAIC valuation curve × (1 + reserve margin), because NAIC_StatutoryReserve is blank",
               reference: Regulation.Naic.StatutoryAccounting());
         }
         else
         {
            // No value on the NAIC valuation curve: reserve = BEL × (1 + margin).
            var margin = builder.Input(
               "naic.liab.margin",
               "Reserve margin over BEL",
               lineage.ReserveMarginOverBel,
               ExplanationFormat.Percent,
               "NAIC tab, reserve margin over BEL");
            reserve = builder.Calc(
               "naic.liab.reserve",
               "Statutory reserve",
               lineage.StatutoryReserve,
               "MAX(0,{0}*(1+{1}))",
               [belItem, margin],
               note:
               "BEL × (1 + reserve margin), because NAIC_StatutoryReserve is blank",
               reference: Regulation.Naic.StatutoryAccounting());
         }
      }
      else
      {
         // An explicit reserve is shown as an input rather than a calculation, with no curve or
         // margin items.
         reserve = builder.Input(
            "naic.liab.reserve",
            "Statutory reserve",
            lineage.StatutoryReserve,
            note:
            "Liabilities tab, NAIC_StatutoryReserve, in the reporting currency",
            reference: Regulation.Naic.StatutoryAccounting());
      }

      // BasisText turns the stored basis label into the note saying whether the figure came from
      // NAIC_ input, policy data or the product average.
      builder.Input(
         "naic.liab.nar",
         "Net amount at risk",
         lineage.NetAmountAtRisk,
         note:
         BasisText(
            lineage.NetAmountAtRiskBasis,
            "Liabilities tab, NAIC_NetAmountAtRisk",
            policyText: "Policy count × guaranteed benefit per policy, less the statutory reserve (insurance terms)",
            productText: "Statutory reserve × the net-amount-at-risk-to-reserve ratio of rows with the same NAIC product"));
      builder.Input(
         "naic.liab.premium",
         "Annual premium",
         lineage.AnnualPremium,
         note:
         BasisText(
            lineage.PremiumBasis,
            "Liabilities tab, NAIC_AnnualPremium",
            policyText: "Policy count × premium per policy (insurance terms)",
            productText: "Statutory reserve × the premium-to-reserve ratio of rows with the same NAIC product"));

      // Expense is listed only when positive; zero or negative expense adds no item.
      if (lineage.AnnualExpense > 0d)
      {
         builder.Input(
            "naic.liab.expense",
            "Annual administrative expense",
            lineage.AnnualExpense,
            note:
            "Policy count × expense per policy (insurance terms), or the product average");
      }

      builder.Text(
         "naic.liab.interest",
         "C-3a interest-rate risk category",
         Display(lineage.InterestRateRisk),
         lineage.InterestRateRiskDefaulted
            ? "Product default (life and payout annuities low, deferred annuities medium), because NAIC_InterestRateRisk is blank"
            : "Liabilities tab, NAIC_InterestRateRisk");

      // With no lines, this placeholder group is the only line content, the loop below adds
      // nothing and the headline is still the reserve.
      if (lineage.Lines.Count == 0)
      {
         builder.Group("Formula lines", "");
         builder.Text(
            "naic.liab.nolines",
            "Formula lines fed",
            "None",
            $"No exposure of this liability is charged in the {FormulaName(formula)} formula (the product is outside the formula or its exposure is zero). It is still held as a statutory reserve.");
      }

      // Keys are numbered from 1, giving naic.liab.l1, naic.liab.l2 and so on, so items of
      // different lines never share a key.
      var index = 0;
      foreach (var line in lineage.Lines)
      {
         index++;
         var key = "naic.liab.l" + index.ToString(System.Globalization.CultureInfo.InvariantCulture);
         var reference = LineReference(formula, year, line.ScheduleCode, line.Description);

         // The group title is clipped to 90 characters, the same clip LineReference applies to the
         // description.
         builder.Group(
            Clip(line.ScheduleCode + ": " + line.Description, 90),
            "Feeds " + line.Component + ".");
         var contribution = builder.Input(
            key + ".exposure",
            Clip(line.Measure + " of this liability", 60),
            line.ExposureContribution,
            note: MeasureSource(line.Measure));

         // The factor-based share is used only when the line is flagged for it and a factor is
         // present; a flagged line with a null factor falls to the pro-rata branch.
         if (line.ShareByFactor && line.AppliedFactor != null)
         {
            // For progressive or pro-rata tiered lines the shown factor is an average. For
            // example, a line charge of 30 on line exposure 1,000 gives 3%, and a contribution of
            // 200 then gives a share of 6.
            var averageFactor = line.LineMethod is NaicFormulaCalculationMethod.ProgressiveTierFactor
               or NaicFormulaCalculationMethod.ProRataTierFactor;
            var factor = builder.Input(
               key + ".factor",
               averageFactor ? "Average line factor across size bands" : "Line factor",
               line.AppliedFactor,
               ExplanationFormat.Percent,
               note: averageFactor
                  ? "Line charge before rounding ÷ line exposure " + Amount(line.LineExposure)
                  : "Factor of this formula line (factor table)",
               reference: reference);
            var lineCharge = builder.Input(
               key + ".linecharge",
               "Line pre-tax charge, all rows",
               line.LineCharge,
               note:
               "Formula line total: exposure " + Amount(line.LineExposure) +
               " of all rows × factor (formula lines table)");
            // Shares built from an averaged tier factor are marked aggregated-only; a single flat
            // factor passes a null status.
            builder.Calc(
               key + ".share",
               "This liability's share of the line charge",
               line.ChargeShare,
               "{0}*{1}",
               [contribution, factor],
               formula:
               "Exposure contribution × line factor",
               reference: reference,
               status: averageFactor ? ExplanationStatus.AggregatedOnly : null,
               note: averageFactor
                  ? "Size bands apply to the line (or pooled) total; each row takes the line's average factor."
                  : "");
         }
         else
         {
            // Tiered factors or discounts are computed on the line total, not per liability.
            var lineTotal = builder.Input(
               key + ".total",
               "Line exposure, all rows",
               line.LineExposureTotal,
               note:
               "Sum of this measure over every liability row feeding the line");
            var lineCharge = builder.Input(
               key + ".linecharge",
               "Line charge, all rows",
               line.LineCharge,
               note: LineChargeSource(line));
            // Pro-rata share: a contribution of 250 out of a line total of 1,000 on a line charge
            // of 40 gives 10.
            builder.Calc(
               key + ".share",
               "This liability's pro-rata share",
               line.ChargeShare,
               "{0}/{1}*{2}",
               [contribution, lineTotal, lineCharge],
               formula: "Exposure contribution ÷ line exposure × line charge",
               reference: reference,
               status: ExplanationStatus.AggregatedOnly,
               note: "The line charge uses tiered factors or discounts on the line total, so only a pro-rata share is meaningful.");
         }
      }

      // The headline is the statutory reserve, not the sum of the line shares.
      builder.Headline(reserve);
      return builder.Build();
   }

   private static RegulationReference LineReference(
      NaicRbcFormulaType formula,
      int year,
      string schedule,
      string description)
   {
      return Regulation.Naic.Page(formula, year, schedule, Clip(description, 90));
   }

   /// <summary>
   /// The basis is trimmed and lower-cased before matching, so "Policy Data" matches and a null
   /// basis falls to the default text.
   /// </summary>
   private static string BasisText(
      string basis,
      string explicitText,
      string policyText,
      string productText)
   {
      switch ((basis ?? string.Empty).Trim().ToLowerInvariant())
      {
         case "naic_ input":
            return explicitText;
         case "policy data":
            return policyText;
         case "product average":
            return productText;
         case "not applicable":
            return "Not used for this product";
         default:
            return "Not available: no NAIC_ value, policy data or comparable rows";
      }
   }

   /// <summary>
   /// The checks run in order: "premium plus" must be tested before "premium", or a
   /// premium-plus-reserve measure would be described as premium only. Any measure matching none of
   /// them is described as the statutory reserve.
   /// </summary>
   private static string MeasureSource(string measure)
   {
      var text = (measure ?? string.Empty).ToLowerInvariant();
      if (text.Contains("net amount at risk", StringComparison.Ordinal))
      {
         return "Net amount at risk of this liability (inputs above)";
      }

      if (text.Contains("unpaid loss", StringComparison.Ordinal))
      {
         return "Statutory reserve × the unpaid loss and LAE share of the reserve (insurance terms)";
      }

      if (text.Contains("premium plus", StringComparison.Ordinal))
      {
         return "Annual premium plus statutory reserve of this liability (inputs above)";
      }

      if (text.Contains("premium", StringComparison.Ordinal))
      {
         return "Annual premium of this liability (inputs above)";
      }

      if (text.Contains("expense", StringComparison.Ordinal))
      {
         return "Annual administrative expense of this liability (inputs above)";
      }

      return "Statutory reserve of this liability (inputs above)";
   }

   /// <summary>
   /// Prefixes are compared ignoring case. [6..] drops the six-character "PR017-" or "PR018-"
   /// prefix, so an id "PR017-X" is reported as line X.
   /// </summary>
   private static string LineChargeSource(NaicLiabilityLineContribution line)
   {
      // PR017/PR018 discounts are applied on the line total.
      if (line.LineId.StartsWith("PR017-", StringComparison.OrdinalIgnoreCase))
      {
         return "PR017 reserve RBC after discount for line " + line.LineId[6..] + " (P/C underwriting table)";
      }

      if (line.LineId.StartsWith("PR018-", StringComparison.OrdinalIgnoreCase))
      {
         return "PR018 premium RBC after discount for line " + line.LineId[6..] + " (P/C underwriting table)";
      }

      if (line.LineId.StartsWith("PC-", StringComparison.OrdinalIgnoreCase))
      {
         return "P/C component line amount";
      }

      if (line.LineId.StartsWith("H-", StringComparison.OrdinalIgnoreCase))
      {
         return "Health component line amount (XR024/XR025 table)";
      }

      // Any id without a known prefix is described as a plain formula line charge.
      return "Pre-tax charge of the formula line (formula lines table)";
   }
}
