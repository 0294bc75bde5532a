/*
 * Builds the table rows that compare a calculation package's ICS summary with its summary under a
 * chosen ICS-family basis, one row per risk module or capital figure. ComparisonRows is a lazy
 * iterator. It reads the ICS summary and the basis package from IcsFamilyPackage, and yields
 * nothing unless both summaries are calculated. It then emits a fixed run of amount rows, followed
 * by rows that appear only for the K-ICS structure, the TWICS basis, a cost-of-capital MOCE method
 * or a supplied operational risk cap. Figures go through AmountComparisonRow and text cells
 * through TextComparisonRow, each given the basis name.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Windows.Controls;
using System.Windows;
using MimeNo.Automation;
using MimeNo.Engine;
using MimeNo.Engine.CurveBuilding;
using MimeNo.Engine.Ics;
using MimeNo.Infrastructure;
using MimeNo.Models;
using MimeNo.Optimiser;
using MimeNo.Services;
using Microsoft.Win32;
using Microsoft.Identity.Client;
using ClosedXML.Excel;
using System.Globalization;

namespace MimeNo.ViewModels;

public sealed partial class MainViewModel : ObservableObject, IExplanationContextSource
{
    /// <summary>
    /// Nothing runs until the sequence is enumerated, and each new enumeration runs the body again,
    /// including the IcsFamilyPackage call.
    /// </summary>
    private static IEnumerable<IcsFamilyComparisonRow> ComparisonRows(CalculationPackage package, IcsBasis basis)
    {
        var ics = package.InsuranceCapitalStandard.Summary;
        var familyPackage = IcsFamilyPackage(package, basis);
        var family = familyPackage.Summary;
        // If either side is not calculated, the sequence is empty rather than holding rows with
        // half their values missing.
        if (!ics.Calculated || !family.Calculated)
        {
            yield break;
        }

        string name = basis.Name;
        yield return AmountComparisonRow("Life risk", ics.LifeRisk, family.LifeRisk, name);
        yield return AmountComparisonRow("Non-life risk", ics.NonLifeRisk, family.NonLifeRisk, name);
        yield return AmountComparisonRow("Catastrophe risk", ics.CatastropheRisk, family.CatastropheRisk, name);

        // BasisResult supplies the basis-specific figures that the shared summary fields do not
        // carry. Those figures fill the rows emitted below.
        var result = familyPackage.BasisResult;
        // The K-ICS structure adds a general insurance row straight after the catastrophe row, so
        // it appears between the insurance risks and market risk.
        if (basis.Structure == IcsBasisStructure.Kics)
        {
            yield return TextComparisonRow("General insurance risk", "Not a module (non-life and catastrophe apart)", FormatAmount(result.GeneralInsuranceRisk), "Non-life and catastrophe risk combined independently (an assumption).", name);
        }

        yield return AmountComparisonRow("Market risk", ics.MarketRisk, family.MarketRisk, name);
        yield return AmountComparisonRow("Credit risk", ics.CreditRisk, family.CreditRisk, name);
        yield return AmountComparisonRow("Operational risk", ics.OperationalRisk, family.OperationalRisk, name);
        yield return AmountComparisonRow("Diversified risk charge", ics.DiversifiedRiskCharge, family.DiversifiedRiskCharge, name);
        yield return AmountComparisonRow("Tax effect", ics.TaxEffect, family.TaxEffect, name);
        yield return AmountComparisonRow("Capital requirement", ics.PrescribedCapitalRequirement, family.PrescribedCapitalRequirement, name);
        yield return AmountComparisonRow("MOCE", ics.Moce, family.Moce, name);
        yield return AmountComparisonRow("MAV net assets", ics.MavNetAssets, family.MavNetAssets, name);
        yield return AmountComparisonRow("Eligible capital resources", ics.EligibleCapitalResources, family.EligibleCapitalResources, name);

        // The change is the ratio difference in percentage points. For example, 1.80 before and
        // 1.955 after gives 15.5, shown as "+15.5 pts". A zero difference shows as "0.0" without a
        // sign. A missing ratio on either side leaves the cell empty.
        string change = ics.DashboardCapitalRatio is double before && family.DashboardCapitalRatio is double after
            ? ((after - before) * 100d).ToString("+0.0;-0.0;0.0", CultureInfo.CurrentCulture) + " pts"
            : string.Empty;
        yield return TextComparisonRow("Capital ratio", FormatCapitalRatio(ics), FormatCapitalRatio(family), change, name);

        // The ICS column here is fixed text. The basis column and the note come from the result,
        // so the row appears only when the basis replaces the percentile MOCE with cost of
        // capital.
        if (basis.MoceMethod == IcsMoceMethod.CostOfCapital)
        {
            yield return TextComparisonRow("MOCE method", "Percentile (85th life, 65th non-life)", result.MoceMethod, result.MoceNote, name);
        }

        // The row appears only when the result carries a cap. The note reports whether the capped
        // figure was actually used.
        if (result.OperationalRiskCap is double cap)
        {
            yield return TextComparisonRow("Operational risk cap", "None", FormatAmount(cap), result.OperationalRiskCapped ? "The cap applies." : "The cap does not bind.", name);
        }

        // Each K-ICS row below is hidden when its measure has no effect. That means a twist charge
        // of zero, a recognised share of 1 (full recognition), or zero transitional capital.
        if (basis.Structure == IcsBasisStructure.Kics)
        {
            if (result.InterestTwistRisk > 0d)
            {
                yield return TextComparisonRow("Interest twist risk (supplied)", "Not in the ICS", FormatAmount(result.InterestTwistRisk), "Interest rate risk is mean reversion + √(level² + twist²).", name);
            }

            if (result.NewRiskShare < 1d)
            {
                yield return TextComparisonRow("Transitional measure TIR", "None", FormatShare(result.NewRiskShare), "Share of longevity, lapse, expense and catastrophe risk recognised this year.", name);
            }

            if (result.EquityInterestShare < 1d)
            {
                yield return TextComparisonRow("Transitional measures TER / TIRR", "None", FormatShare(result.EquityInterestShare), "Share of equity and interest rate risk recognised this year.", name);
            }

            if (result.TransitionalCapital > 0d)
            {
                yield return TextComparisonRow("Transitional measure TAC", "None", FormatAmount(result.TransitionalCapital), "Added to the available capital after the tier limits.", name);
            }

            if (result.BasicCapitalRatio is double basicRatio)
            {
                yield return TextComparisonRow("Basic capital ratio", "Not in the ICS", FormatRatio(basicRatio), result.BasicCapitalTest, name);
            }
        }

        // TWICS is matched by basis Id rather than by Structure, so this block is tested
        // separately from the K-ICS block above.
        if (basis.Id == "TWICS")
        {
            if (result.InterestRateShare < 1d)
            {
                yield return TextComparisonRow("Interest rate risk transitional measure", "None", FormatShare(result.InterestRateShare), "Share of interest rate risk recognised this year.", name);
            }

            if (result.NewRiskShare < 1d)
            {
                yield return TextComparisonRow("Emerging-risk transitional measure", "None", FormatShare(result.NewRiskShare), "Share of longevity, lapse, expense, catastrophe and non-default spread risk recognised this year.", name);
            }

            if (result.EquityRealEstatePhaseIn < 1d)
            {
                yield return TextComparisonRow("Equity and real estate phase-in", "None", FormatShare(result.EquityRealEstatePhaseIn), "How far Taiwan equity and real estate have moved from their 2026 stresses to 35% and 15%.", name);
            }

            if (result.TransitionalCapital > 0d)
            {
                yield return TextComparisonRow("Net asset transitional measure", "None", FormatAmount(result.TransitionalCapital), "Added to the capital after the tier limits.", name);
            }

            if (result.RequirementBeforeTransitional is double beforeTransitional)
            {
                yield return TextComparisonRow("Risk capital before the transitional measures", "Not in the ICS", FormatAmount(beforeTransitional), "The base of the tier limits.", name);
            }

            // An empty level string hides the row. The prior ratio is appended in parentheses only
            // when the result holds one.
            if (result.NetWorthLevel.Length > 0)
            {
                string prior = result.NetWorthRatioPrior is double priorRatio
                    ? " (prior " + FormatRatio(priorRatio) + ")"
                    : string.Empty;
                yield return TextComparisonRow("Net worth ratio", "Not in the ICS", FormatRatio(result.NetWorthRatio) + prior, result.NetWorthLevel, name);
            }

            if (result.CapitalLevel.Length > 0)
            {
                yield return TextComparisonRow("Capital level", "Not in the ICS", result.CapitalLevel, "The lower of the ratio and net worth levels.", name);
            }
        }

        // The curves row is always emitted. For example, OwnCurveSeries of 3 with a basis named X
        // gives "3 X curve series, ICS curves for the rest", and 0 gives "ICS curves (no X
        // curves)".
        yield return TextComparisonRow(
            "Curves",
            "ICS curves",
            result.OwnCurveSeries > 0 ? $"{result.OwnCurveSeries} {name} curve series, ICS curves for the rest" : "ICS curves (no " + name + " curves)",
            string.Empty,
            name);

        // The row is gated only on the basis level. The ICS level is shown as it stands, even when
        // empty.
        if (family.InterventionLevel.Length > 0)
        {
            yield return TextComparisonRow("Intervention level", ics.InterventionLevel, family.InterventionLevel, string.Empty, name);
        }
    }
}
