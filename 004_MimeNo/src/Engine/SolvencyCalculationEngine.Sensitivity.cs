/*
 * Copies regulatory capital figures from a scenario's calculation package into a sensitivity
 * result row, next to the matching figures from the base package. It also builds the display label
 * for a sensitivity scenario, turns parallel shock names into decimal rate moves, and tests
 * whether a time falls inside a key-rate bucket. ApplyRegimeSensitivity works through one regime
 * after another, and the same rule holds for every regime. Scenario values are written only when
 * the regime is enabled for the run and its scenario summary was calculated. Base values are
 * written only inside that branch, and only when the base summary was calculated as well. As a
 * result, a row never gets base figures for a regime whose scenario figures were skipped.
 */
using System;
using System.Linq;
using MimeNo.Models;

namespace MimeNo.Engine;

public sealed partial class SolvencyCalculationEngine
{
    /// <summary>
    /// Changes the row in place and returns nothing. For a regime that is disabled or was not
    /// calculated, only its Calculated flag is set to false; the other fields for that regime keep
    /// whatever the row already held. The regimes are independent of each other, so the order of
    /// the blocks does not change the result.
    /// </summary>
    internal static void ApplyRegimeSensitivity(
        SensitivityScenarioResult row,
        RunModel run,
        CalculationPackage basePackage,
        CalculationPackage package)
    {
        // Local shorthand for IcsRatioBases.Of, used only by the ICS block. The later blocks call
        // IcsRatioBases.Of directly, which gives the same result.
        string Basis(IcsCalculationSummary summary) => IcsRatioBases.Of(summary);

        // Both packages are read for every regime, but the base summary is consulted only after
        // the scenario side has passed its check.
        var ics = package.InsuranceCapitalStandard.Summary;
        var icsBase = basePackage.InsuranceCapitalStandard.Summary;
        // The flag requires both that the run enables the regime and that the summary reports
        // Calculated, so a summary left over from a disabled regime is ignored.
        row.IcsCalculated = IsInsuranceCapitalStandardEnabled(run) && ics.Calculated;
        if (row.IcsCalculated)
        {
            row.IcsStatus = ics.Status.ToString();
            row.IcsPrescribedCapitalRequirement = ics.PrescribedCapitalRequirement;
            row.IcsCapitalResources = ics.EligibleCapitalResources;
            row.IcsCapitalRatio = ics.DisplayCapitalRatio;
            // If the base was not calculated, or both sides report the same basis, the scenario's
            // basis is stored as it stands. Otherwise the row gets a combined label with both
            // bases lowercased. For example, scenario basis "A" and base basis "B" give "Scenario
            // a, Base b".
            row.IcsRatioBasis = !icsBase.Calculated || Basis(ics) == Basis(icsBase)
                ? Basis(ics)
                : $"Scenario {Basis(ics).ToLowerInvariant()}, Base {Basis(icsBase).ToLowerInvariant()}";
            // Base figures are nested inside the scenario branch. This keeps scenario and base
            // columns paired for each regime.
            if (icsBase.Calculated)
            {
                row.IcsBasePrescribedCapitalRequirement = icsBase.PrescribedCapitalRequirement;
                row.IcsBaseCapitalResources = icsBase.EligibleCapitalResources;
                row.IcsBaseCapitalRatio = icsBase.DisplayCapitalRatio;
            }
        }

        var esr = package.JapanEsr.Summary;
        var esrBase = basePackage.JapanEsr.Summary;
        // Follows the same enabled-and-calculated rule and the same ratio-basis labelling as ICS,
        // applied to the ESR summaries.
        row.EsrCalculated = IsJapanEsrEnabled(run) && esr.Calculated;
        if (row.EsrCalculated)
        {
            row.EsrStatus = esr.Status.ToString();
            row.EsrPrescribedCapitalRequirement = esr.PrescribedCapitalRequirement;
            row.EsrCapitalResources = esr.EligibleCapitalResources;
            row.EsrCapitalRatio = esr.DisplayCapitalRatio;
            row.EsrRatioBasis = !esrBase.Calculated || IcsRatioBases.Of(esr) == IcsRatioBases.Of(esrBase)
                ? IcsRatioBases.Of(esr)
                : $"Scenario {IcsRatioBases.Of(esr).ToLowerInvariant()}, Base {IcsRatioBases.Of(esrBase).ToLowerInvariant()}";
            if (esrBase.Calculated)
            {
                row.EsrBasePrescribedCapitalRequirement = esrBase.PrescribedCapitalRequirement;
                row.EsrBaseCapitalResources = esrBase.EligibleCapitalResources;
                row.EsrBaseCapitalRatio = esrBase.DisplayCapitalRatio;
            }
        }

        var kics = package.KoreaKics.Summary;
        var kicsBase = basePackage.KoreaKics.Summary;
        // Same pattern as ICS, applied to the K-ICS summaries.
        row.KicsCalculated = IsKoreaKicsEnabled(run) && kics.Calculated;
        if (row.KicsCalculated)
        {
            row.KicsStatus = kics.Status.ToString();
            row.KicsPrescribedCapitalRequirement = kics.PrescribedCapitalRequirement;
            row.KicsCapitalResources = kics.EligibleCapitalResources;
            row.KicsCapitalRatio = kics.DisplayCapitalRatio;
            row.KicsRatioBasis = !kicsBase.Calculated || IcsRatioBases.Of(kics) == IcsRatioBases.Of(kicsBase)
                ? IcsRatioBases.Of(kics)
                : $"Scenario {IcsRatioBases.Of(kics).ToLowerInvariant()}, Base {IcsRatioBases.Of(kicsBase).ToLowerInvariant()}";
            if (kicsBase.Calculated)
            {
                row.KicsBasePrescribedCapitalRequirement = kicsBase.PrescribedCapitalRequirement;
                row.KicsBaseCapitalResources = kicsBase.EligibleCapitalResources;
                row.KicsBaseCapitalRatio = kicsBase.DisplayCapitalRatio;
            }
        }

        var twics = package.TaiwanIcs.Summary;
        var twicsBase = basePackage.TaiwanIcs.Summary;
        // Same pattern again, using the Taiwan ICS summaries.
        row.TwIcsCalculated = IsTaiwanIcsEnabled(run) && twics.Calculated;
        if (row.TwIcsCalculated)
        {
            row.TwIcsStatus = twics.Status.ToString();
            row.TwIcsPrescribedCapitalRequirement = twics.PrescribedCapitalRequirement;
            row.TwIcsCapitalResources = twics.EligibleCapitalResources;
            row.TwIcsCapitalRatio = twics.DisplayCapitalRatio;
            row.TwIcsRatioBasis = !twicsBase.Calculated || IcsRatioBases.Of(twics) == IcsRatioBases.Of(twicsBase)
                ? IcsRatioBases.Of(twics)
                : $"Scenario {IcsRatioBases.Of(twics).ToLowerInvariant()}, Base {IcsRatioBases.Of(twicsBase).ToLowerInvariant()}";
            if (twicsBase.Calculated)
            {
                row.TwIcsBasePrescribedCapitalRequirement = twicsBase.PrescribedCapitalRequirement;
                row.TwIcsBaseCapitalResources = twicsBase.EligibleCapitalResources;
                row.TwIcsBaseCapitalRatio = twicsBase.DisplayCapitalRatio;
            }
        }

        var berm = package.BermudaBscr.Summary;
        var bermBase = basePackage.BermudaBscr.Summary;
        // Bermuda has no Calculated flag here. Any status other than NotCalculated counts as
        // calculated, and that includes failure or warning states if the enum has them. The base
        // check below uses the same test.
        row.BermudaCalculated = IsBermudaBscrEnabled(run) && berm.Status != BermudaCalculationStatus.NotCalculated;
        if (row.BermudaCalculated)
        {
            row.BermudaStatus = berm.Status.ToString();
            // The ratio label is copied only from the scenario, and the row has no base
            // counterpart for it.
            row.BermudaRatioLabel = berm.SolvencyRatioLabel;
            row.BermudaMarketRisk = berm.DisplayDashboardMarketRisk;
            row.BermudaCapitalRequirement = berm.EffectiveCapitalRequirement;
            row.BermudaEligibleCapital = berm.EligibleCapital;
            row.BermudaSolvencyRatio = berm.SolvencyRatio;
            if (bermBase.Status != BermudaCalculationStatus.NotCalculated)
            {
                row.BermudaBaseMarketRisk = bermBase.DisplayDashboardMarketRisk;
                row.BermudaBaseCapitalRequirement = bermBase.EffectiveCapitalRequirement;
                row.BermudaBaseEligibleCapital = bermBase.EligibleCapital;
                row.BermudaBaseSolvencyRatio = bermBase.SolvencyRatio;
            }
        }

        var naic = package.NaicRiskBasedCapital.Summary;
        var naicBase = basePackage.NaicRiskBasedCapital.Summary;
        row.NaicCalculated = IsNaicRbcEnabled(run) && naic.Calculated;
        if (row.NaicCalculated)
        {
            // The action level is copied only for the scenario. Only the three numeric NAIC
            // figures have base counterparts.
            row.NaicActionLevel = naic.ActionLevel;
            row.NaicAuthorizedControlLevelRbc = naic.AuthorizedControlLevelRbc;
            row.NaicTotalAdjustedCapital = naic.TotalAdjustedCapital;
            row.NaicRbcRatio = naic.TotalAdjustedCapitalRatio;
            if (naicBase.Calculated)
            {
                row.NaicBaseAuthorizedControlLevelRbc = naicBase.AuthorizedControlLevelRbc;
                row.NaicBaseTotalAdjustedCapital = naicBase.TotalAdjustedCapital;
                row.NaicBaseRbcRatio = naicBase.TotalAdjustedCapitalRatio;
            }
        }

        var lic = package.Licat.Summary;
        var licBase = basePackage.Licat.Summary;
        row.LicatCalculated = IsLicatEnabled(run) && lic.Calculated;
        if (row.LicatCalculated)
        {
            row.LicatStatus = lic.Status.ToString();
            // The similar names can be confusing. LicatBaseSolvencyBuffer holds the scenario's
            // base solvency buffer, while LicatBaseBaseSolvencyBuffer below holds the base
            // package's buffer.
            row.LicatBaseSolvencyBuffer = lic.BaseSolvencyBuffer;
            row.LicatCapitalResources = lic.TotalCapitalResources;
            row.LicatTotalRatio = lic.TotalRatio;
            row.LicatCoreRatio = lic.CoreRatio;
            if (licBase.Calculated)
            {
                row.LicatBaseBaseSolvencyBuffer = licBase.BaseSolvencyBuffer;
                row.LicatBaseCapitalResources = licBase.TotalCapitalResources;
                row.LicatBaseTotalRatio = licBase.TotalRatio;
                row.LicatBaseCoreRatio = licBase.CoreRatio;
            }
        }

        var mct = package.Mct.Summary;
        var mctBase = basePackage.Mct.Summary;
        row.MctCalculated = IsMctEnabled(run) && mct.Calculated;
        if (row.MctCalculated)
        {
            row.MctStatus = mct.Status.ToString();
            row.MctMinimumCapitalRequired = mct.MinimumCapitalRequired;
            row.MctCapitalAvailable = mct.CapitalAvailable;
            row.MctRatio = mct.MctRatio;
            if (mctBase.Calculated)
            {
                row.MctBaseMinimumCapitalRequired = mctBase.MinimumCapitalRequired;
                row.MctBaseCapitalAvailable = mctBase.CapitalAvailable;
                row.MctBaseRatio = mctBase.MctRatio;
            }
        }

        var cross = package.Cross.Summary;
        var crossBase = basePackage.Cross.Summary;
        // Cross carries both a core ratio and a comprehensive ratio, and each one is paired with a
        // base value.
        row.CrossCalculated = IsCrossEnabled(run) && cross.Calculated;
        if (row.CrossCalculated)
        {
            row.CrossStatus = cross.Status.ToString();
            row.CrossMinimumCapital = cross.MinimumCapital;
            row.CrossActualCapital = cross.ActualCapital;
            row.CrossCoreCapital = cross.CoreCapital;
            row.CrossCoreRatio = cross.CoreRatio;
            row.CrossComprehensiveRatio = cross.ComprehensiveRatio;
            if (crossBase.Calculated)
            {
                row.CrossBaseMinimumCapital = crossBase.MinimumCapital;
                row.CrossBaseActualCapital = crossBase.ActualCapital;
                row.CrossBaseCoreCapital = crossBase.CoreCapital;
                row.CrossBaseCoreRatio = crossBase.CoreRatio;
                row.CrossBaseComprehensiveRatio = crossBase.ComprehensiveRatio;
            }
        }

        var lagic = package.Lagic.Summary;
        var lagicBase = basePackage.Lagic.Summary;
        // LAGIC stores two coverage measures, one against the capital base and one for CET1, and
        // each is paired with a base value.
        row.LagicCalculated = IsLagicEnabled(run) && lagic.Calculated;
        if (row.LagicCalculated)
        {
            row.LagicStatus = lagic.Status.ToString();
            row.LagicPca = lagic.PrescribedCapitalAmount;
            row.LagicCapitalBase = lagic.CapitalBase;
            row.LagicCet1 = lagic.CommonEquityTier1;
            row.LagicCoverage = lagic.PcaCoverage;
            row.LagicCet1Coverage = lagic.Cet1Coverage;
            if (lagicBase.Calculated)
            {
                row.LagicBasePca = lagicBase.PrescribedCapitalAmount;
                row.LagicBaseCapitalBase = lagicBase.CapitalBase;
                row.LagicBaseCet1 = lagicBase.CommonEquityTier1;
                row.LagicBaseCoverage = lagicBase.PcaCoverage;
                row.LagicBaseCet1Coverage = lagicBase.Cet1Coverage;
            }
        }

        var hk = package.HkRbc.Summary;
        var hkBase = basePackage.HkRbc.Summary;
        // HK RBC stores the minimum capital amount alongside the prescribed capital amount, so
        // both requirement levels can be compared with the base.
        row.HkRbcCalculated = IsHkRbcEnabled(run) && hk.Calculated;
        if (row.HkRbcCalculated)
        {
            row.HkRbcStatus = hk.Status.ToString();
            row.HkRbcPca = hk.PrescribedCapitalAmount;
            row.HkRbcCapitalBase = hk.CapitalBase;
            row.HkRbcMca = hk.MinimumCapitalAmount;
            row.HkRbcSolvencyRatio = hk.SolvencyRatio;
            if (hkBase.Calculated)
            {
                row.HkRbcBasePca = hkBase.PrescribedCapitalAmount;
                row.HkRbcBaseCapitalBase = hkBase.CapitalBase;
                row.HkRbcBaseMca = hkBase.MinimumCapitalAmount;
                row.HkRbcBaseSolvencyRatio = hkBase.SolvencyRatio;
            }
        }

        var sg = package.SgRbc.Summary;
        var sgBase = basePackage.SgRbc.Summary;
        // SG RBC stores both the total risk requirement and the minimum capital requirement,
        // together with the capital adequacy ratio.
        row.SgRbcCalculated = IsSgRbcEnabled(run) && sg.Calculated;
        if (row.SgRbcCalculated)
        {
            row.SgRbcStatus = sg.Status.ToString();
            row.SgRbcTrr = sg.TotalRiskRequirement;
            row.SgRbcFinancialResources = sg.FinancialResources;
            row.SgRbcMcr = sg.MinimumCapitalRequirement;
            row.SgRbcCar = sg.CapitalAdequacyRatio;
            if (sgBase.Calculated)
            {
                row.SgRbcBaseTrr = sgBase.TotalRiskRequirement;
                row.SgRbcBaseFinancialResources = sgBase.FinancialResources;
                row.SgRbcBaseMcr = sgBase.MinimumCapitalRequirement;
                row.SgRbcBaseCar = sgBase.CapitalAdequacyRatio;
            }
        }

        var sst = package.Sst.Summary;
        var sstBase = basePackage.Sst.Summary;
        row.SstCalculated = IsSstEnabled(run) && sst.Calculated;
        if (row.SstCalculated)
        {
            row.SstStatus = sst.Status.ToString();
            row.SstTargetCapital = sst.TargetCapital;
            row.SstRtk = sst.Rtk;
            row.SstRatio = sst.SstRatio;
            // The simulation count is recorded only for the scenario, and the row has no base
            // counterpart for it.
            row.SstSimulations = sst.Simulations;
            if (sstBase.Calculated)
            {
                row.SstBaseTargetCapital = sstBase.TargetCapital;
                row.SstBaseRtk = sstBase.Rtk;
                row.SstBaseRatio = sstBase.SstRatio;
            }
        }

        var sam = package.Sam.Summary;
        var samBase = basePackage.Sam.Summary;
        row.SamCalculated = IsSamEnabled(run) && sam.Calculated;
        if (row.SamCalculated)
        {
            row.SamStatus = sam.Status.ToString();
            row.SamScr = sam.Scr;
            row.SamEligibleOwnFunds = sam.EligibleOwnFundsScr;
            row.SamMcr = sam.MinimumCapitalRequirement;
            row.SamScrCover = sam.ScrCoverRatio;
            if (samBase.Calculated)
            {
                row.SamBaseScr = samBase.Scr;
                row.SamBaseEligibleOwnFunds = samBase.EligibleOwnFundsScr;
                row.SamBaseMcr = samBase.MinimumCapitalRequirement;
                row.SamBaseScrCover = samBase.ScrCoverRatio;
            }
        }

        var sp = package.SandP.Summary;
        var spBase = basePackage.SandP.Summary;
        // The single "requirement" column takes the Moderate level of the total requirement; the
        // Extreme level goes to its own column.
        row.SandPCalculated = IsSandPEnabled(run) && sp.Calculated;
        if (row.SandPCalculated)
        {
            row.SandPStatus = sp.Status.ToString();
            row.SandPRequirement = sp.TotalRequirement.Moderate;
            row.SandPExtremeRequirement = sp.TotalRequirement.Extreme;
            row.SandPTotalAdjustedCapital = sp.TotalAdjustedCapital;
            // Ratios are read by position only when the list has exactly four entries. Index 3
            // becomes the main ratio and index 0 the extreme ratio. For example, [r0, r1, r2, r3]
            // gives SandPRatio = r3 and SandPExtremeRatio = r0. Any other count writes null to
            // both, which overwrites earlier values.
            row.SandPRatio = sp.Ratio.Count == 4 ? sp.Ratio[3] : null;
            row.SandPExtremeRatio = sp.Ratio.Count == 4 ? sp.Ratio[0] : null;
            row.SandPCategory = sp.CapitalCategoryName;
            if (spBase.Calculated)
            {
                row.SandPBaseRequirement = spBase.TotalRequirement.Moderate;
                row.SandPBaseExtremeRequirement = spBase.TotalRequirement.Extreme;
                row.SandPBaseTotalAdjustedCapital = spBase.TotalAdjustedCapital;
                // The base ratios use the same four-entry positional rule as the scenario ratios
                // above.
                row.SandPBaseRatio = spBase.Ratio.Count == 4 ? spBase.Ratio[3] : null;
                row.SandPBaseExtremeRatio = spBase.Ratio.Count == 4 ? spBase.Ratio[0] : null;
                row.SandPBaseCategory = spBase.CapitalCategoryName;
            }
        }
    }

    /// <summary>
    /// Chooses a label by testing the scenario in a fixed order: tailored stress, then market
    /// stress, then key rate. Any other scenario name is returned unchanged. The shock magnitude is
    /// used only for key-rate scenarios.
    /// </summary>
    private static string SensitivityScenarioDisplay(
        RunModel run,
        string scenario,
        double? keyRateShockMagnitudeBp)
    {
        if (CashflowScenarios.IsTailored(scenario))
        {
            var id = CashflowScenarios.TailoredId(scenario);
            // The tailored id is matched case-insensitively, and the first matching rule wins. If
            // no rule matches, the label falls back to the bare id, so an unknown id still
            // displays instead of throwing.
            var rule = run.TailoredMarketStresses.FirstOrDefault(
                x => x.Id.Equals(id, StringComparison.OrdinalIgnoreCase));
            return rule is null ? "Tailored: " + id : $"Tailored: {rule.Name} [{rule.Id}]";
        }

        if (CashflowScenarios.IsMarketStress(scenario))
        {
            return CashflowScenarios.Display(scenario, run.MarketStressSettings);
        }

        if (!IsKeyRateScenario(scenario))
        {
            return scenario;
        }

        // A null magnitude counts as 1 bp. The absolute value is taken so that the sign comes only
        // from the scenario name. For example, "KeyRate-1bp" with 25 gives "KeyRate-25bp". A null
        // magnitude on a plus scenario gives "KeyRate+1bp".
        var magnitude = Math.Abs(keyRateShockMagnitudeBp ?? 1.0);
        // Only "KeyRate-1bp", compared case-insensitively, gets a minus. Every other name accepted
        // by IsKeyRateScenario is shown with a plus.
        var sign = scenario.Equals("KeyRate-1bp", StringComparison.OrdinalIgnoreCase) ? "-" : "+";
        // The "0.####" format keeps up to four decimals and drops trailing zeros, so 2.5 shows as
        // "2.5" and 10 as "10". Interpolation formats the number with the current culture.
        return $"KeyRate{sign}{magnitude:0.####}bp";
    }

    /// <summary>
    /// Converts a parallel shock name into a decimal rate move, where 1 bp is 0.0001 and 100 bp is
    /// 0.01. The switch uses exact, case-sensitive string matching. Any other name, including a
    /// differently cased one, maps to 0, which means no shift.
    /// </summary>
    private static double ParallelShockDecimal(string scenario) => scenario switch
    {
        "Parallel+1bp" => 0.0001,
        "Parallel-1bp" => -0.0001,
        "Parallel+100bp" => 0.0100,
        "Parallel-100bp" => -0.0100,
        _ => 0d
    };

    /// <summary>
    /// The lower bound is inclusive and the upper bound is exclusive, so adjacent buckets do not
    /// double count a boundary time. For example, in a 5–10 bucket, 5 is inside and 10 is not. A
    /// ToYears of 199.999 or more removes the upper limit, so in a 30–200 bucket a time of 250
    /// still counts as inside.
    /// </summary>
    private static bool InBucket(double timeYears, KeyRateBucketInput bucket) =>
        timeYears >= bucket.FromYears && (timeYears < bucket.ToYears || bucket.ToYears >= 199.999);
}
