/*
 * Builds the property/casualty risk-based capital result and publishes per-line lineage into a
 * shared calculation package. CalculatePropertyCasualty runs the balance sheet, reads the factor
 * table into trimmed, case-insensitive groups, and validates sixteen constants. Those constants
 * gate the per-line reserve and premium risk, which feed the components, capital and TAC bridge in
 * turn. Each stage reports its own issues and returns a flag, and the whole formula is marked
 * Complete only when every flag holds. PublishLineage then matches each liability contribution to
 * a finished formula, underwriting or component line and splits that line's charge across its
 * contributions.
 */
using MimeNo.Engine;
using MimeNo.Engine.Naic;
using MimeNo.Models;
using System.Collections.ObjectModel;

namespace MimeNo.Engine.Naic;

public sealed partial class NaicRiskBasedCapitalEngine
{
    private static void PublishLineage(NaicRbcCalculationPackage package, NaicDerivedRun derived)
    {
        // Contributions from every liability derivation are flattened, so contributions to the
        // same line from different derivations share one total.
        var all = derived.LiabilityDerivations.SelectMany(x => x.Lines).ToList();
        // Totals are built before the loop because a share needs the full line total. For example,
        // contributions of 30 and 70 to one LineId give both a total of 100.
        var totals = all.GroupBy(x => x.LineId, StringComparer.OrdinalIgnoreCase).ToDictionary(x => x.Key, x => x.Sum(y => y.ExposureContribution), StringComparer.OrdinalIgnoreCase);
        foreach (var line in all)
        {
            line.LineExposureTotal = totals.TryGetValue(line.LineId, out var total) ? total : 0;
            // Resolving must come before the share step, because it fills AppliedFactor,
            // LineCharge and ShareByFactor, which the next lines read.
            ResolveLineageLine(package, line);
            // A factor line's share is its own contribution times the factor, e.g. 30 × 0.05 =
            // 1.5. Otherwise the charge is split pro rata: a charge of 1000 with contributions 30
            // and 70 of 100 gives 300 and 700. When neither case applies, ChargeShare is left
            // unchanged.
            if (line.ShareByFactor && line.AppliedFactor is not null) line.ChargeShare = line.ExposureContribution * line.AppliedFactor.Value;
            else if (line.LineCharge is not null && line.LineExposureTotal > 0) line.ChargeShare = line.LineCharge.Value * line.ExposureContribution / line.LineExposureTotal;
        }
        package.AssetDerivations.AddRange(derived.AssetDerivations);
        package.LiabilityDerivations.AddRange(derived.LiabilityDerivations);
    }
    /// <summary>
    /// Lookups run in a fixed order: a finished formula line, then PR017/PR018 underwriting lines,
    /// then P/C component lines, then health component lines. The first match wins, and only rows
    /// with Complete status count.
    /// </summary>
    private static void ResolveLineageLine(NaicRbcCalculationPackage p, NaicLiabilityLineContribution line)
    {
        var f = p.FormulaLines.FirstOrDefault(x => string.Equals(x.LineId, line.LineId, StringComparison.OrdinalIgnoreCase) && x.Status == NaicCalculationStatus.Complete);
        if (f is not null)
        {
            line.LineExposure = f.Exposure;
            line.AppliedFactor = f.AppliedFactor;
            line.LineMethod = f.CalculationMethod;
            line.LineCharge = f.PreTaxCharge;
            // ShareByFactor is set only in this branch. A direct-charge method is shared pro rata
            // even when it has a factor.
            line.ShareByFactor = f.AppliedFactor is not null && f.CalculationMethod != NaicFormulaCalculationMethod.DirectCharge;
            return;
        }
        // The prefix test runs before the component lookups, so a prefixed id whose underwriting
        // line is missing or incomplete returns with no charge and never falls through to the
        // component lists.
        var isPcReserve = line.LineId.StartsWith("PR017-", StringComparison.OrdinalIgnoreCase);
        var isPcPremium = line.LineId.StartsWith("PR018-", StringComparison.OrdinalIgnoreCase);
        if (isPcReserve || isPcPremium)
        {
            // Both prefixes are six characters long, so the rest of the id is the bare line code
            // used in the underwriting results.
            var code = line.LineId[6..];
            var u = p.PropertyCasualtyUnderwritingLines.FirstOrDefault(x => string.Equals(x.LineCode, code, StringComparison.OrdinalIgnoreCase) && x.Status == NaicCalculationStatus.Complete);
            if (u is null) return;
            // Reserve lines take the reserve exposure and discounted reserve charge, and premium
            // lines take net written premium and the discounted premium charge. The shares are
            // then split pro rata, because ShareByFactor is not set here.
            line.LineExposure = isPcReserve ? u.ReserveExposure : u.NetWrittenPremium;
            line.LineCharge = isPcReserve ? u.ReserveRbcAfterDiscount : u.PremiumRbcAfterDiscount;
            return;
        }
        var pc = p.PropertyCasualtyComponentLines.FirstOrDefault(x => string.Equals(x.LineId, line.LineId, StringComparison.OrdinalIgnoreCase) && x.Status == NaicCalculationStatus.Complete);
        if (pc is not null) { line.LineCharge = pc.Amount; return; }
        var h = p.HealthComponentLines.FirstOrDefault(x => string.Equals(x.LineId, line.LineId, StringComparison.OrdinalIgnoreCase) && x.Status == NaicCalculationStatus.Complete);
        if (h is not null) line.LineCharge = h.Amount;
    }

    private static void CalculatePropertyCasualty(
        RunModel run,
        NaicRbcCalculationPackage package,
        IReadOnlyList<NaicPcFactorInput> enabledFactors)
    {
        package.Summary.StandardVersion = $"NAIC Property / Casualty RBC {package.Summary.FormulaYear} — PR017/PR018 and PR029-PR034 formula";
        // The balance sheet runs first and on its own. Its result only affects the overall status,
        // not the P/C stages below.
        var balanceSheetComplete = CalculateStatutoryBalanceSheet(run, package);

        // Blank keys are dropped and keys are trimmed and grouped case-insensitively. Duplicate
        // entries stay together in a list, and TryPcFactor decides how to treat them.
        var factors = enabledFactors
            .Where(x => !string.IsNullOrWhiteSpace(x.FactorKey))
            .GroupBy(x => x.FactorKey.Trim(), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(x => x.Key, x => x.ToList(), StringComparer.OrdinalIgnoreCase);

        // Invalid constants skip underwriting, so the four risk outputs stay at zero. Component
        // lines are still calculated so their issues get reported.
        var constantsOk = TryPcConstants(package, factors, out var constants);
        var underwritingComplete = false;
        double reserveRisk = 0d;
        double premiumRisk = 0d;
        double reserveConcentration = 0d;
        double premiumConcentration = 0d;
        if (constantsOk)
        {
            underwritingComplete = CalculatePcUnderwriting(
                run,
                package,
                factors,
                constants,
                out reserveRisk,
                out premiumRisk,
                out reserveConcentration,
                out premiumConcentration);
        }

        var componentLinesComplete = CalculatePcComponentLines(run, package, out var pcLineCharges);
        var components = new Dictionary<NaicPcRiskComponent, double>();
        // Because && short-circuits, CalculatePcComponents is called only when every earlier stage
        // succeeded. Otherwise components stays the empty dictionary.
        var componentsComplete = constantsOk
            && underwritingComplete
            && componentLinesComplete
            && CalculatePcComponents(
                run,
                package,
                constants,
                pcLineCharges,
                reserveRisk,
                premiumRisk,
                out components);
        if (!componentsComplete)
        {
            package.PropertyCasualtyCapital.Status = NaicCalculationStatus.Partial;
            package.PropertyCasualtyCapital.Message = "P/C component prerequisites are incomplete; PR029-PR034 capital was not published.";
        }

        // Capital is calculated only from complete components. The TAC bridge needs only valid
        // constants, so it still runs when capital fails.
        var capitalComplete = componentsComplete
            && CalculatePcCapital(run, package, constants, components, reserveConcentration, premiumConcentration);
        var bridgeComplete = constantsOk && BuildPcTacBridge(package, constants);

        // Every flag must hold, including the balance sheet. Any failed stage downgrades the whole
        // formula and the ratio text to Partial.
        var pcComplete = constantsOk
            && underwritingComplete
            && componentLinesComplete
            && componentsComplete
            && balanceSheetComplete
            && capitalComplete
            && bridgeComplete;
        package.Summary.WholeFormulaStatus = pcComplete
            ? NaicCalculationStatus.Complete
            : NaicCalculationStatus.Partial;
        package.Summary.CapitalRatioStatus =
            pcComplete
                ? $"{ActionLevelText(package.Summary.ActionLevel)}: Total Adjusted Capital compared with multiples of Authorized Control Level RBC. All inputs and checks of the {package.Summary.FormulaYear} Property / Casualty RBC calculation are complete."
                : "Not complete: the statutory balance sheet, a P/C formula input, a factor or a reconciliation check is missing or does not agree. See NAIC coverage checks.";
    }

    private static bool TryPcConstants(
        NaicRbcCalculationPackage package,
        IReadOnlyDictionary<string, List<NaicPcFactorInput>> factors,
        out PcConstants constants)
    {
        // A default instance is assigned first so the out value is set even on the early false
        // return.
        constants = new PcConstants();
        var values = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        foreach (var key in new[]
        {
            PcCredibilityWeightKey,
            PcDirectLossSensitiveKey,
            PcAssumedLossSensitiveKey,
            PcConcentrationBaseKey,
            PcConcentrationLargestKey,
            PcReinsuranceAllocationKey,
            PcOperationalRiskKey,
            PcAclMultiplierKey,
            PcDividendCreditKey,
            PcCapitalNoteLimitKey,
            PcMclMultiplierKey,
            PcRalMultiplierKey,
            PcCalMultiplierKey,
            PcTrendLowerKey,
            PcTrendUpperKey,
            PcCombinedRatioTriggerKey
        })
        {
            // A missing factor logs an issue and the loop continues, so every missing constant is
            // reported in one run.
            if (!TryPcFactor(factors, key, out var value, out _, out var message))
            {
                AddGlobalIssue(package, "P/C constants", message);
                continue;
            }
            values[key] = value;
        }
        // Each key that resolved adds one entry, so a single failed lookup leaves the count short
        // and stops the build.
        if (values.Count != 16) return false;
        constants = new PcConstants
        {
            CredibilityWeight = values[PcCredibilityWeightKey],
            DirectLossSensitiveDiscount = values[PcDirectLossSensitiveKey],
            AssumedLossSensitiveDiscount = values[PcAssumedLossSensitiveKey],
            ConcentrationBase = values[PcConcentrationBaseKey],
            ConcentrationLargestWeight = values[PcConcentrationLargestKey],
            ReinsuranceAllocation = values[PcReinsuranceAllocationKey],
            OperationalRisk = values[PcOperationalRiskKey],
            AclMultiplier = values[PcAclMultiplierKey],
            DividendCredit = values[PcDividendCreditKey],
            CapitalNoteLimit = values[PcCapitalNoteLimitKey],
            MclMultiplier = values[PcMclMultiplierKey],
            RalMultiplier = values[PcRalMultiplierKey],
            CalMultiplier = values[PcCalMultiplierKey],
            TrendRatioLower = values[PcTrendLowerKey],
            TrendRatioUpper = values[PcTrendUpperKey],
            CombinedRatioTrigger = values[PcCombinedRatioTriggerKey]
        };
        // The first eleven constants must be fractions from 0 to 1. Base and largest-line weight
        // must sum to 1 within 1e-12, so the concentration factor stays between the base and 1.
        // The RAL and CAL multipliers must be at least 1 and ordered, and the trend band must be
        // non-empty.
        var ok = new[]
        {
            constants.CredibilityWeight,
            constants.DirectLossSensitiveDiscount,
            constants.AssumedLossSensitiveDiscount,
            constants.ConcentrationBase,
            constants.ConcentrationLargestWeight,
            constants.ReinsuranceAllocation,
            constants.OperationalRisk,
            constants.AclMultiplier,
            constants.DividendCredit,
            constants.CapitalNoteLimit,
            constants.MclMultiplier
        }.All(x => x >= 0d && x <= 1d)
            && Math.Abs(constants.ConcentrationBase + constants.ConcentrationLargestWeight - 1d) < 1e-12
            && constants.RalMultiplier >= 1d
            && constants.CalMultiplier >= constants.RalMultiplier
            && constants.TrendRatioLower >= 0d
            && constants.TrendRatioUpper > constants.TrendRatioLower
            && constants.CombinedRatioTrigger >= 0d;
        if (!ok) AddGlobalIssue(package, "P/C constants", "The PR017/PR018/PR029/PR032/PR033/PR034 constants are outside their permitted ranges.");
        return ok;
    }

    private static bool CalculatePcUnderwriting(
        RunModel run,
        NaicRbcCalculationPackage package,
        IReadOnlyDictionary<string, List<NaicPcFactorInput>> factors,
        PcConstants constants,
        out double reserveRisk,
        out double premiumRisk,
        out double reserveConcentration,
        out double premiumConcentration)
    {
        reserveRisk = 0d;
        premiumRisk = 0d;
        reserveConcentration = 0d;
        premiumConcentration = 0d;
        // A missing input collection is treated as empty, so every required line is then reported
        // as not supplied.
        var inputs = (run.NaicPcUnderwritingLines
            ?? new ObservableCollection<NaicPcUnderwritingLineInput>()).ToList();
        var inputByCode = inputs
            .Where(x => !string.IsNullOrWhiteSpace(x.LineCode))
            .GroupBy(x => x.LineCode.Trim(), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(x => x.Key, x => x.ToList(), StringComparer.OrdinalIgnoreCase);
        var requiredCodes = PcUnderwritingLines.Select(x => x.Code).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var ok = true;
        // Unknown or blank codes are reported but do not stop the loop. The per-line checks below
        // still run, so all problems appear together.
        foreach (var invalid in inputs.Where(x => string.IsNullOrWhiteSpace(x.LineCode) || !requiredCodes.Contains(x.LineCode.Trim())))
        {
            var key = string.IsNullOrWhiteSpace(invalid.LineCode) ? "(blank)" : invalid.LineCode;
            AddIssue(package, key, "P/C underwriting", string.IsNullOrWhiteSpace(invalid.LineCode)
                ? "LineCode is required."
                : $"Line code '{invalid.LineCode}' is not one of the nineteen PR017/PR018 lines of business.");
            ok = false;
        }
        foreach (var (code, name) in PcUnderwritingLines)
        {
            // Zero rows or two or more rows for a required code both produce a Partial placeholder
            // row. A later lineage lookup then finds no Complete row for that code.
            if (!inputByCode.TryGetValue(code, out var sourceRows) || sourceRows.Count != 1)
            {
                package.PropertyCasualtyUnderwritingLines.Add(new NaicPcUnderwritingLineResult
                {
                    LineCode = code,
                    LineName = name,
                    Status = NaicCalculationStatus.Partial,
                    CoverageNote = sourceRows is null || sourceRows.Count == 0
                        ? "The required PR017/PR018 line was not supplied."
                        : "The PR017/PR018 LineCode is duplicated."
                });
                AddIssue(package, code, "P/C underwriting", sourceRows is null || sourceRows.Count == 0
                    ? $"Required line '{code}' was not supplied."
                    : $"LineCode '{code}' is duplicated.");
                ok = false;
                continue;
            }
            var source = sourceRows[0];
            // The result row is added before validation, so a row that fails a later check stays
            // in the package and is marked incomplete rather than left out.
            var result = new NaicPcUnderwritingLineResult
            {
                LineCode = code,
                LineName = string.IsNullOrWhiteSpace(source.LineName) ? name : source.LineName,
                CompanyDevelopmentFactor = source.CompanyDevelopmentFactor,
                ReserveExposure = source.UnpaidLossAndExpenseReserve is null || source.OtherDiscountAmount is null
                    ? null
                    : source.UnpaidLossAndExpenseReserve.Value + source.OtherDiscountAmount.Value,
                NetWrittenPremium = source.NetWrittenPremium,
                CompanyAverageLossAndExpenseRatio = source.CompanyAverageLossAndExpenseRatio,
                CompanyUnderwritingExpenseRatio = source.CompanyUnderwritingExpenseRatio,
                Source = source.Source
            };
            package.PropertyCasualtyUnderwritingLines.Add(result);
            // Null counts as invalid in these checks, which is why the .Value reads below are only
            // reached after every check passes.
            if (!FinitePositive(source.CompanyDevelopmentFactor)
                || !Finite(source.UnpaidLossAndExpenseReserve)
                || !FiniteNonNegative(source.OtherDiscountAmount)
                || !PcPercent(source.DirectReserveLossSensitivePercent)
                || !PcPercent(source.AssumedReserveLossSensitivePercent)
                || !FinitePositive(source.CompanyAverageLossAndExpenseRatio)
                || !FiniteRange(source.CompanyUnderwritingExpenseRatio, 0, 4)
                || !Finite(source.NetWrittenPremium)
                || !PcPercent(source.DirectPremiumLossSensitivePercent)
                || !PcPercent(source.AssumedPremiumLossSensitivePercent)
                || string.IsNullOrWhiteSpace(source.Source))
            {
                PcUnderwritingIncomplete(
                    package,
                    result,
                    "All PR017/PR018 company measures must be finite and sourced; discounts and percentages must be non-negative, loss-sensitive percentages must be 0%-100%, and the expense ratio must be 0%-400%.");
                ok = false;
                continue;
            }
            var industryDevelopmentKey = $"P-PR017-{code}-INDUSTRY-AVG-DEVELOPMENT";
            var industryPercentKey = $"P-PR017-{code}-INDUSTRY-RBC-PERCENT";
            var industryInvestmentKey = $"P-PR017-{code}-INVESTMENT-INCOME";
            var industryLossKey = $"P-PR018-{code}-INDUSTRY-AVG-LOSS-RATIO";
            var industryRbcKey = $"P-PR018-{code}-INDUSTRY-RBC-LOSS-RATIO";
            var premiumInvestmentKey = $"P-PR018-{code}-INVESTMENT-INCOME";
            var factorKeys = new[]
            {
                industryDevelopmentKey,
                industryPercentKey,
                industryInvestmentKey,
                industryLossKey,
                industryRbcKey,
                premiumInvestmentKey
            };
            var factorValues = new double[factorKeys.Length];
            var factorMissing = string.Empty;
            // The loop stops at the first factor that cannot be resolved. A non-empty message
            // marks that failure, and the rest of factorValues stay zero.
            for (var i = 0; i < factorKeys.Length; i++)
                if (!TryPcFactor(factors, factorKeys[i], out factorValues[i], out _, out factorMissing)) break;
            // The development factor at index 0 and the loss ratio at index 3 are divisors below,
            // so they must be positive.
            if (!string.IsNullOrEmpty(factorMissing) || factorValues[0] <= 0 || factorValues[3] <= 0)
            {
                PcUnderwritingIncomplete(package, result, string.IsNullOrEmpty(factorMissing)
                    ? "The industry-average development and loss-ratio factors must be positive."
                    : factorMissing);
                ok = false;
                continue;
            }
            // Worked reserve example, before rounding: a company factor of 1.2 against an industry
            // factor of 1.0 gives a ratio of 1.2. With credibility 0.5 and an industry percent of
            // 0.4, this gives 0.4 × (0.6 + 0.5) = 0.44. With an investment factor of 0.9, (1.44 ×
            // 0.9 − 1) × 1000 exposure = 296.
            var developmentFactorRatio = Round3(source.CompanyDevelopmentFactor.Value / factorValues[0]);
            var companyRbcPercent = Round3(factorValues[1] * (constants.CredibilityWeight * developmentFactorRatio + (1d - constants.CredibilityWeight)));
            var exposure = source.UnpaidLossAndExpenseReserve.Value + source.OtherDiscountAmount.Value;
            // A zero or negative exposure gives no reserve charge, and the Max keeps a low
            // investment factor from turning the charge negative.
            var pvLossFactor = exposure <= 0
                ? 0
                : R(Math.Max(0d, (companyRbcPercent + 1d) * factorValues[2] - 1d) * exposure);
            var reserveBase = pvLossFactor;
            // The direct and assumed loss-sensitive discounts are worked out separately on the
            // same base and then added. Because the percentages are 0–100% and the constants are
            // at most 1, the discount cannot exceed twice the base.
            var reserveDiscount = R(Math.Max(0d, source.DirectReserveLossSensitivePercent.Value * constants.DirectLossSensitiveDiscount * reserveBase))
                + R(Math.Max(0d, source.AssumedReserveLossSensitivePercent.Value * constants.AssumedLossSensitiveDiscount * reserveBase));
            var lossRatioFactorRatio = Round3(source.CompanyAverageLossAndExpenseRatio.Value / factorValues[3]);
            var companyInstitutionalRatio = Round3(factorValues[4] * (constants.CredibilityWeight * lossRatioFactorRatio + (1d - constants.CredibilityWeight)));
            // Worked premium example, before rounding: premium 1000 × (0.9 × 0.8 + 0.35 − 1) = 70.
            // With a ratio of 0.7 instead, the margin is −0.02 and the Max gives 0.
            var premiumBase = source.NetWrittenPremium.Value <= 0d
                ? 0d
                : R(Math.Max(0d, source.NetWrittenPremium.Value
                    * (factorValues[5] * companyInstitutionalRatio + source.CompanyUnderwritingExpenseRatio.Value - 1d)));
            var premiumDiscount = R(Math.Max(0d, source.DirectPremiumLossSensitivePercent.Value * constants.DirectLossSensitiveDiscount * premiumBase))
                + R(Math.Max(0d, source.AssumedPremiumLossSensitivePercent.Value * constants.AssumedLossSensitiveDiscount * premiumBase));
            result.ReserveCompanyRbcPercent = companyRbcPercent;
            result.ReserveBaseRbc = reserveBase;
            result.ReserveLossSensitiveDiscount = reserveDiscount;
            result.ReserveRbcAfterDiscount = R(reserveBase - reserveDiscount);
            result.PremiumCompanyRbcLossExpenseRatio = companyInstitutionalRatio;
            result.PremiumBaseRbc = premiumBase;
            result.PremiumLossSensitiveDiscount = premiumDiscount;
            result.PremiumRbcAfterDiscount = R(premiumBase - premiumDiscount);
            result.Status = NaicCalculationStatus.Complete;
            result.CoverageNote = "PR017 reserve risk and PR018 premium risk calculated from the company measures and the 2025 P/C factors.";
        }
        // If any line fails, no risk totals are calculated and all four out values stay zero.
        if (!ok) return false;
        var results = package.PropertyCasualtyUnderwritingLines.Where(x => x.Status == NaicCalculationStatus.Complete).ToList();
        // By this point every input has a valid, unique code, so Single finds exactly one row.
        // Concentration uses the raw unpaid reserve, floored at zero, not the exposure that
        // includes the discount amount.
        var reserveAmounts = results.Select(x => Math.Max(0d, inputs.Single(y => y.LineCode.Trim().Equals(x.LineCode, StringComparison.OrdinalIgnoreCase)).UnpaidLossAndExpenseReserve.Value)).ToList();
        var premiumAmounts = results.Select(x => Math.Max(0d, x.NetWrittenPremium.GetValueOrDefault())).ToList();
        var reserveTotal = reserveAmounts.Sum();
        var premiumTotal = premiumAmounts.Sum();
        // The largest line's share is blended with the base. Reserves of 600, 300 and 100 give a
        // share of 0.6, and a weight of 0.3 with a base of 0.7 gives 0.88. If the total is zero,
        // the share is taken as 1, so the factor is 1.
        reserveConcentration = Round3((reserveTotal > 0d ? Math.Min(1d, reserveAmounts.Max() / reserveTotal) : 1d) * constants.ConcentrationLargestWeight + constants.ConcentrationBase);
        premiumConcentration = Round3((premiumTotal > 0d ? Math.Min(1d, premiumAmounts.Max() / premiumTotal) : 1d) * constants.ConcentrationLargestWeight + constants.ConcentrationBase);
        // The summed discounted charges of all lines are scaled by the concentration factor for
        // each risk type.
        reserveRisk = R(results.Sum(x => x.ReserveRbcAfterDiscount.GetValueOrDefault()) * reserveConcentration);
        premiumRisk = R(results.Sum(x => x.PremiumRbcAfterDiscount.GetValueOrDefault()) * premiumConcentration);
        return true;
    }
}
