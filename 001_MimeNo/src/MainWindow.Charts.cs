/*
 * Draws a balance-sheet bar chart and a risk pie chart for each of several insurance capital
 * regimes: ICS, Bermuda BSCR, US NAIC RBC, Canada LICAT and MCT, China C-ROSS, Australia LAGIC and
 * Hong Kong RBC. Each Draw…Charts method reads its regime's summary from _vm. If the results are
 * not there, it writes a placeholder message on both of that regime's canvases and stops.
 * Otherwise it builds coloured note lines, hands a left and a right stack of ChartPart segments to
 * DrawBalanceBars, and hands labelled amounts with a caption and fallback text to DrawPie.
 * Negative capital is floored to zero in the bars and reported as a note in the Critical colour
 * instead.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using MimeNo.Models;
using MimeNo.Services;

namespace MimeNo;

public partial class MainWindow
{
    /// <summary>
    /// Builds the ICS charts: MAV assets against current estimate, MOCE, other liabilities and net
    /// assets, plus a pie of the undiversified risk charges.
    /// </summary>
    private void DrawIcsCharts()
    {
        var summary = _vm.IcsSummary;
        // Returning here means no other summary field is read or drawn for an uncalculated run, so
        // both canvases only ever show the placeholder text.
        if (!summary.Calculated)
        {
            DrawChartMessage(IcsBalanceSheetChartCanvas, "The ICS balance sheet appears after an ICS calculation.");
            DrawChartMessage(IcsRiskPieCanvas, "The ICS risk charges appear after an ICS calculation.");
            return;
        }

        // Each note is a text with its own brush, and notes are added in the order they should be
        // listed; the warning comes first, then the capital comparison.
        var notes = new List<(string Text, Brush Brush)>();
        // The bar below cannot show a negative segment, so a shortfall in net assets is surfaced
        // only through this Critical-coloured note.
        if (summary.MavNetAssets < 0)
            notes.Add(($"Negative MAV net assets: {summary.MavNetAssets:N0}", MimeNo.Services.ChartPalette.Critical));

        // Picks the wording for the capital requirement from the basis code; any other value,
        // including an unset one, falls back to "ICS PCR", while the figure shown is always
        // PrescribedCapitalRequirement.
        var capitalLabel = summary.Basis switch
        {
            "ESR" => "ESR required capital",
            "KICS" => "K-ICS required capital",
            "TWICS" => "TW-ICS risk capital",
            _ => "ICS PCR"
        };
        // N0 formats with group separators and no decimals, so 1234567.8 prints as 1,234,568 under
        // an English culture.
        notes.Add(($"Eligible capital resources (after tier limits): {summary.EligibleCapitalResources:N0}   " +
                   $"{capitalLabel}: {summary.PrescribedCapitalRequirement:N0}", ChartCapitalText));

        // The left bar is the single MAV assets amount and the right bar stacks four parts; net
        // assets of -50 give a zero segment here while the note above still reports -50.
        DrawBalanceBars(
            IcsBalanceSheetChartCanvas,
            "MAV assets",
            new[] { new ChartPart("MAV assets", "Assets", summary.MavAssets, ChartAssets) },
            "Liabilities + net assets",
            new[]
            {
                new ChartPart("Current estimate", "CE", summary.CurrentEstimate, ChartBestEstimate),
                new ChartPart("MOCE", "MOCE", summary.Moce, ChartMargin),
                new ChartPart("Other liabilities", "Other L", summary.OtherLiabilities, ChartOther),
                new ChartPart("MAV net assets", "Net assets", System.Math.Max(0, summary.MavNetAssets), ChartCapital)
            },
            notes);

        // Operational risk is labelled as added after diversification, so the pie shows gross
        // shares and the caption gives the diversified total separately.
        var risk = new List<(string Label, double Amount)>
        {
            ("Life", summary.LifeRisk),
            ("Non-life", summary.NonLifeRisk),
            ("Catastrophe", summary.CatastropheRisk),
            ("Market", summary.MarketRisk),
            ("Credit", summary.CreditRisk),
            ("Operational (added after diversification)", summary.OperationalRisk)
        };
        // The caption repeats the PCR from the notes so the pie can be read alone; the last
        // argument is the text DrawPie is given for when nothing positive remains.
        DrawPie(
            IcsRiskPieCanvas,
            risk,
            $"Diversified: {summary.DiversifiedRiskCharge:N0}   PCR: {summary.PrescribedCapitalRequirement:N0}",
            "No positive ICS risk charges are available.");
    }

    /// <summary>
    /// Builds the Bermuda charts from the BSCR summary; the balance sheet and the pie are decided
    /// separately, so one can appear without the other.
    /// </summary>
    private void DrawBermudaCharts()
    {
        var summary = _vm.BermudaBscrSummary;
        var capital = summary.Capital;
        // Only the NotCalculated status stops early; any other status, including a partial run,
        // goes on to draw whatever pieces are available.
        if (summary.Status == BermudaCalculationStatus.NotCalculated)
        {
            DrawChartMessage(BermudaBalanceSheetChartCanvas, "The economic balance sheet appears after a Bermuda BSCR calculation.");
            DrawChartMessage(BermudaRiskPieCanvas, "The BSCR modules appear after a Bermuda BSCR calculation.");
            return;
        }

        // Economic balance sheet, when it was calculated and its assets are present.
        var ebsDrawn = false;
        // The property pattern both checks EbsAssets for null and binds its value, so the bar is
        // drawn only when the balance sheet was calculated and its assets exist.
        if (capital.EbsCalculated && capital.EbsAssets is { } ebsAssets)
        {
            // A missing available capital counts as 0, which adds no negative note and gives a
            // zero capital segment.
            var available = capital.EbsAvailableCapital ?? 0d;
            var notes = new List<(string Text, Brush Brush)>();
            if (available < 0)
                notes.Add(($"Negative available capital: {available:N0}", MimeNo.Services.ChartPalette.Critical));
            // Amount(...) is used for the summary's own capital figures, while N0 is used for the
            // plain doubles.
            notes.Add(($"Eligible capital: {Amount(summary.EligibleCapital)}   " +
                       $"{(summary.EffectiveCapitalRequirementLabel)}: {Amount(summary.EffectiveCapitalRequirement)}", ChartCapitalText));

            // Missing best estimate, risk margin or other liabilities each become a zero segment
            // rather than stopping the chart.
            DrawBalanceBars(
                BermudaBalanceSheetChartCanvas,
                "EBS assets",
                new[] { new ChartPart("Economic balance sheet assets", "Assets", ebsAssets, ChartAssets) },
                "Liabilities + capital",
                new[]
                {
                    new ChartPart("Best estimate", "BE", capital.EbsBestEstimate ?? 0, ChartBestEstimate),
                    new ChartPart("Risk margin", "RM", capital.RiskMargin ?? 0, ChartMargin),
                    new ChartPart("Other liabilities", "Other L", capital.EbsOtherLiabilities ?? 0, ChartOther),
                    new ChartPart("Available capital", "Capital", System.Math.Max(0, available), ChartCapital)
                },
                notes);
            ebsDrawn = true;
        }

        // The flag is false whenever the condition above failed, so the canvas gets an explanation
        // instead of being left with an earlier drawing.
        if (!ebsDrawn)
            DrawChartMessage(BermudaBalanceSheetChartCanvas,
                "The economic balance sheet is not calculated for this run (its capital settings or best-estimate inputs are incomplete); see the capital modules below.");

        // Only components that were calculated and have a positive amount go into the pie; the
        // list's tuple element names differ from the fallback's, but tuple names do not change the
        // type, so the reassignment below compiles.
        var risk = capital.Components
            .Where(x => x.Calculated && x.Amount > 0)
            .Select(x => (x.Name, x.Amount))
            .ToList();
        // When no component qualifies, the pie falls back to the five displayed market-risk
        // sub-charges, each missing one taken as 0.
        if (risk.Count == 0)
            risk = new List<(string Label, double Amount)>
            {
                ("Fixed income", summary.DisplayFixedIncomeRisk ?? 0),
                ("Equity", summary.DisplayEquityRisk ?? 0),
                ("Interest rate / liquidity", summary.DisplayInterestRateLiquidityRisk ?? 0),
                ("Currency", summary.DisplayCurrencyRisk ?? 0),
                ("Concentration", summary.DisplayConcentrationRisk ?? 0)
            };
        // With a BSCR of 2500 the caption reads "BSCR: 2,500"; without one it shows the dashboard
        // market risk marked as incomplete.
        DrawPie(
            BermudaRiskPieCanvas,
            risk,
            capital.Bscr is { } bscr ? $"BSCR: {bscr:N0}" : "Market risk: " + Amount(summary.DisplayDashboardMarketRisk) + " (BSCR not complete)",
            "No positive Bermuda risk charges are available.");
    }

    /// <summary>
    /// Builds the NAIC charts: admitted assets against liabilities and capital and surplus, and a
    /// pie whose components depend on the RBC formula type.
    /// </summary>
    private void DrawNaicCharts()
    {
        var summary = _vm.NaicRbcSummary;
        // Both conditions must hold to stop, so a statutory balance sheet whose status is not
        // NotCalculated is still drawn even if the RBC itself was not calculated.
        if (!summary.Calculated && summary.StatutoryBalanceSheetStatus == NaicCalculationStatus.NotCalculated)
        {
            DrawChartMessage(NaicBalanceSheetChartCanvas, "The statutory balance sheet appears after a US NAIC RBC calculation.");
            DrawChartMessage(NaicRiskPieCanvas, "The RBC components appear after a US NAIC RBC calculation.");
            return;
        }

        // Statutory balance sheet: assets (admitted) vs liabilities + capital and surplus.
        var balanceCheck = summary.StatutoryAdmittedAssets - summary.StatutoryTotalLiabilities - summary.StatutoryCapitalAndSurplus;
        var notes = new List<(string Text, Brush Brush)>();
        if (summary.StatutoryCapitalAndSurplus < 0)
            notes.Add(($"Negative capital and surplus: {summary.StatutoryCapitalAndSurplus:N0}", MimeNo.Services.ChartPalette.Critical));
        // Below 0.5 in absolute size counts as balanced and is muted, so 0.3 stays muted while
        // 1000 − 700 − 299 = 1 turns Critical.
        notes.Add(($"Balance check: admitted assets − liabilities − capital and surplus = {balanceCheck:N0}",
            System.Math.Abs(balanceCheck) < 0.5 ? MimeNo.Services.ChartPalette.MutedText : MimeNo.Services.ChartPalette.Critical));
        // Non-admitted assets are excluded from the bar, so they are mentioned in a note only when
        // positive.
        if (summary.StatutoryNonAdmittedAssets > 0)
            notes.Add(($"Non-admitted assets (not shown): {summary.StatutoryNonAdmittedAssets:N0}", MimeNo.Services.ChartPalette.MutedText));
        // This last note compares total adjusted capital with authorized control level RBC.
        notes.Add(($"Total adjusted capital: {summary.TotalAdjustedCapital:N0}   ACL RBC: {summary.AuthorizedControlLevelRbc:N0}", ChartCapitalText));

        // Liabilities include AVR and IMR in one segment; capital and surplus is floored at 0 so a
        // deficit appears only in the note.
        DrawBalanceBars(
            NaicBalanceSheetChartCanvas,
            "Admitted assets",
            new[] { new ChartPart("Admitted assets", "Assets", summary.StatutoryAdmittedAssets, ChartAssets) },
            "Liabilities + surplus",
            new[]
            {
                new ChartPart("Liabilities and reserves (incl. AVR / IMR)", "Liabilities", summary.StatutoryTotalLiabilities, ChartBestEstimate),
                new ChartPart("Capital and surplus", "Surplus", System.Math.Max(0, summary.StatutoryCapitalAndSurplus), ChartCapital)
            },
            notes);

        // LifeFraternal uses the R0–Rcat components and Health the H0–H4 components; every other
        // formula type uses the post-tax C-series components.
        var risk = summary.FormulaType switch
        {
            NaicRbcFormulaType.LifeFraternal => new List<(string Label, double Amount)>
            {
                ("R0 affiliates", summary.PcR0), ("R1 fixed income", summary.PcR1), ("R2 equity", summary.PcR2),
                ("R3 credit", summary.PcR3), ("R4 reserves", summary.PcR4), ("R5 premiums", summary.PcR5),
                ("Rcat catastrophe", summary.PcRcat)
            },
            NaicRbcFormulaType.Health => new List<(string Label, double Amount)>
            {
                ("H0 affiliates", summary.HealthH0), ("H1 assets", summary.HealthH1), ("H2 underwriting", summary.HealthH2),
                ("H3 credit", summary.HealthH3), ("H4 business", summary.HealthH4)
            },
            _ => new List<(string Label, double Amount)>
            {
                ("C-0 affiliates", summary.C0PostTax), ("C-1o other assets", summary.C1oPostTax),
                ("C-1cs common stock", summary.C1csPostTax), ("C-2 insurance", summary.C2PostTax),
                ("C-3a interest rate", summary.C3aPostTax), ("C-3b health credit", summary.C3bPostTax),
                ("C-3c market", summary.C3cPostTax), ("C-4a business", summary.C4aPostTax), ("C-4b health admin", summary.C4bPostTax)
            }
        };
        // The caption gives RBC after covariance next to ACL RBC, while the pie slices are the
        // components before covariance.
        DrawPie(
            NaicRiskPieCanvas,
            risk,
            $"RBC after covariance: {summary.TotalRbcAfterCovariance:N0}   ACL RBC: {summary.AuthorizedControlLevelRbc:N0}",
            "No positive RBC components are available.");
    }

    /// <summary>
    /// Builds the LICAT charts, with capital resources stacked on the left and the Base Solvency
    /// Buffer as the single right bar.
    /// </summary>
    private void DrawLicatCharts()
    {
        var summary = _vm.LicatSummary;
        if (!summary.Calculated)
        {
            DrawChartMessage(LicatBalanceSheetChartCanvas, "The LICAT capital resources appear after a Canada LICAT calculation.");
            DrawChartMessage(LicatRiskPieCanvas, "The LICAT requirement appears after a Canada LICAT calculation.");
            return;
        }

        var notes = new List<(string Text, Brush Brush)>();
        if (summary.AvailableCapital < 0)
            notes.Add(($"Negative available capital: {summary.AvailableCapital:N0}", MimeNo.Services.ChartPalette.Critical));
        // P0 shows a fraction as a whole percentage, so a target of 1.0 prints as 100 %.
        notes.Add(($"Total ratio: {summary.TotalRatioDisplay}   Core ratio: {summary.CoreRatioDisplay}   " +
                   $"(supervisory targets {summary.SupervisoryTargetTotalRatio:P0} and {summary.SupervisoryTargetCoreRatio:P0})", ChartCapitalText));

        // Every segment is floored at 0, so a negative Tier 2 contributes nothing to the left bar
        // and has no note of its own.
        DrawBalanceBars(
            LicatBalanceSheetChartCanvas,
            "Capital resources",
            new[]
            {
                new ChartPart("Tier 1 capital", "Tier 1", System.Math.Max(0, summary.Tier1Capital), ChartCapital),
                new ChartPart("Tier 2 capital", "Tier 2", System.Math.Max(0, summary.Tier2Capital), MimeNo.Services.ChartPalette.SecondaryCapital),
                new ChartPart("Surplus Allowance", "SA", System.Math.Max(0, summary.SurplusAllowance), ChartMargin),
                new ChartPart("Eligible Deposits", "ED", System.Math.Max(0, summary.EligibleDeposits), ChartOther)
            },
            "Base Solvency Buffer",
            new[] { new ChartPart("Base Solvency Buffer", "BSB", System.Math.Max(0, summary.BaseSolvencyBuffer), ChartBestEstimate) },
            notes);

        // Insurance risk is taken before diversification, matching the caption's statement that
        // the slices are undiversified.
        DrawPie(
            LicatRiskPieCanvas,
            new[]
            {
                ("Credit risk", summary.CreditRisk),
                ("Market risk", summary.MarketRisk),
                ("Insurance risk", summary.InsuranceRiskBeforeDiversification),
                ("Segregated fund guarantees", summary.SegregatedFundGuaranteeRisk),
                ("Operational risk", summary.OperationalRisk)
            },
            $"Before diversification; Base Solvency Buffer: {summary.BaseSolvencyBuffer:N0}",
            "No positive LICAT requirements are available.");
    }

    /// <summary>
    /// Builds the MCT charts: capital available by category against minimum capital required, and a
    /// pie of the four risk requirements.
    /// </summary>
    private void DrawMctCharts()
    {
        var summary = _vm.MctSummary;
        if (!summary.Calculated)
        {
            DrawChartMessage(MctBalanceSheetChartCanvas, "The MCT capital available appears after a Canada MCT calculation.");
            DrawChartMessage(MctRiskPieCanvas, "The MCT requirement appears after a Canada MCT calculation.");
            return;
        }

        var notes = new List<(string Text, Brush Brush)>();
        // Only a negative total capital available is flagged; negative categories are floored in
        // the bar without a note.
        if (summary.CapitalAvailable < 0)
            notes.Add(($"Negative capital available: {summary.CapitalAvailable:N0}", MimeNo.Services.ChartPalette.Critical));
        notes.Add(($"MCT ratio: {summary.MctRatioDisplay}   (minimum {summary.MinimumRatio:P0}, supervisory target {summary.SupervisoryTargetRatio:P0})", ChartCapitalText));

        // Categories A, B and C are stacked in that order, each floored at 0.
        DrawBalanceBars(
            MctBalanceSheetChartCanvas,
            "Capital available",
            new[]
            {
                new ChartPart("Category A", "A", System.Math.Max(0, summary.CategoryA), ChartCapital),
                new ChartPart("Category B", "B", System.Math.Max(0, summary.CategoryB), MimeNo.Services.ChartPalette.SecondaryCapital),
                new ChartPart("Category C", "C", System.Math.Max(0, summary.CategoryC), ChartOther)
            },
            "Minimum capital required",
            new[] { new ChartPart("Minimum capital required", "MCR", System.Math.Max(0, summary.MinimumCapitalRequired), ChartBestEstimate) },
            notes);

        // The caption states that the slices are before diversification, so they can sum to more
        // than the minimum capital required.
        DrawPie(
            MctRiskPieCanvas,
            new[]
            {
                ("Insurance risk", summary.InsuranceRisk),
                ("Market risk", summary.MarketRisk),
                ("Credit risk", summary.CreditRisk),
                ("Operational risk", summary.OperationalRisk)
            },
            $"Before diversification; minimum capital required: {summary.MinimumCapitalRequired:N0}",
            "No positive MCT requirements are available.");
    }

    /// <summary>
    /// Builds the C-ROSS charts: four capital tiers against minimum capital, and a pie of four risk
    /// types.
    /// </summary>
    private void DrawCrossCharts()
    {
        var summary = _vm.CrossSummary;
        if (!summary.Calculated)
        {
            DrawChartMessage(CrossBalanceSheetChartCanvas, "The C-ROSS capital appears after a China C-ROSS calculation.");
            DrawChartMessage(CrossRiskPieCanvas, "The C-ROSS minimum capital appears after a China C-ROSS calculation.");
            return;
        }

        var notes = new List<(string Text, Brush Brush)>();
        // Only core tier 1 gets a negative warning; the other tiers are simply floored in the bar.
        if (summary.CoreTier1 < 0)
            notes.Add(($"Negative core tier 1 capital: {summary.CoreTier1:N0}", MimeNo.Services.ChartPalette.Critical));
        notes.Add(($"Core ratio: {summary.CoreRatioDisplay}   Comprehensive ratio: {summary.ComprehensiveRatioDisplay}   " +
                   $"(standards {summary.MinimumCoreRatio:P0} and {summary.MinimumComprehensiveRatio:P0})", ChartCapitalText));

        // Control risk and additional capital are added before flooring, so 30 and −50 give −20,
        // which shows as a zero segment.
        DrawBalanceBars(
            CrossBalanceSheetChartCanvas,
            "Actual capital",
            new[]
            {
                new ChartPart("Core tier 1", "CT1", System.Math.Max(0, summary.CoreTier1), ChartCapital),
                new ChartPart("Core tier 2", "CT2", System.Math.Max(0, summary.CoreTier2), MimeNo.Services.ChartPalette.SecondaryCapital),
                new ChartPart("Supplementary tier 1", "ST1", System.Math.Max(0, summary.SupplementaryTier1), ChartMargin),
                new ChartPart("Supplementary tier 2", "ST2", System.Math.Max(0, summary.SupplementaryTier2), ChartOther)
            },
            "Minimum capital",
            new[]
            {
                new ChartPart("Quantifiable risk", "Quant.", System.Math.Max(0, summary.QuantifiableRisk), ChartBestEstimate),
                new ChartPart("Control risk and additional capital", "Ctrl", System.Math.Max(0, summary.ControlRisk + summary.AdditionalCapital), MimeNo.Services.ChartPalette.DerivativeLiabilities)
            },
            notes);

        // The slices are before diversification; the caption gives the minimum capital for
        // comparison.
        DrawPie(
            CrossRiskPieCanvas,
            new[]
            {
                ("Life insurance risk", summary.LifeInsuranceRisk),
                ("Non-life insurance risk", summary.NonLifeInsuranceRisk),
                ("Market risk", summary.MarketRisk),
                ("Credit risk", summary.CreditRisk)
            },
            $"Before diversification; minimum capital: {summary.MinimumCapital:N0}",
            "No positive C-ROSS risks are available.");
    }

    /// <summary>
    /// Builds the LAGIC charts: the capital base by tier against the prescribed capital amount plus
    /// any supervisory adjustment.
    /// </summary>
    private void DrawLagicCharts()
    {
        var summary = _vm.LagicSummary;
        if (!summary.Calculated)
        {
            DrawChartMessage(LagicBalanceSheetChartCanvas, "The LAGIC capital base appears after an Australia LAGIC calculation.");
            DrawChartMessage(LagicRiskPieCanvas, "The LAGIC prescribed capital amount appears after an Australia LAGIC calculation.");
            return;
        }

        var notes = new List<(string Text, Brush Brush)>();
        // A negative CET1 is reported here because its bar segment is floored at 0.
        if (summary.CommonEquityTier1 < 0)
            notes.Add(($"Negative Common Equity Tier 1: {summary.CommonEquityTier1:N0}", MimeNo.Services.ChartPalette.Critical));
        notes.Add(($"PCA coverage: {summary.PcaCoverageDisplay}   CET1 coverage: {summary.Cet1CoverageDisplay}   " +
                   $"(CET1 above {summary.Cet1Minimum:P0} and Tier 1 above {summary.Tier1Minimum:P0} of the PCA)", ChartCapitalText));

        // The right bar stacks the prescribed amount and the supervisory adjustment, each floored
        // separately.
        DrawBalanceBars(
            LagicBalanceSheetChartCanvas,
            "Capital base",
            new[]
            {
                new ChartPart("Common Equity Tier 1", "CET1", System.Math.Max(0, summary.CommonEquityTier1), ChartCapital),
                new ChartPart("Additional Tier 1", "AT1", System.Math.Max(0, summary.AdditionalTier1), MimeNo.Services.ChartPalette.SecondaryCapital),
                new ChartPart("Tier 2", "T2", System.Math.Max(0, summary.Tier2), ChartOther)
            },
            "Prescribed capital requirement",
            new[]
            {
                new ChartPart("Prescribed capital amount", "PCA", System.Math.Max(0, summary.PrescribedCapitalAmount), ChartBestEstimate),
                new ChartPart("Supervisory adjustment", "Adj.", System.Math.Max(0, summary.SupervisoryAdjustment), MimeNo.Services.ChartPalette.DerivativeLiabilities)
            },
            notes);

        // The pie shows the charges before the aggregation benefit, which is printed in the
        // caption, so the slices can total more than the PCA.
        DrawPie(
            LagicRiskPieCanvas,
            new[]
            {
                ("Insurance risk charge", summary.InsuranceRiskCharge),
                ("Insurance concentration risk charge", summary.InsuranceConcentrationRiskCharge),
                ("Asset risk charge", summary.AssetRiskCharge),
                ("Asset concentration risk charge", summary.AssetConcentrationRiskCharge),
                ("Operational risk charge", summary.OperationalRiskCharge),
                ("Combined stress scenario adjustment", summary.CombinedStressAdjustment)
            },
            $"Before the aggregation benefit of {summary.AggregationBenefit:N0}; PCA: {summary.PrescribedCapitalAmount:N0}",
            "No positive LAGIC risk charges are available.");
    }

    /// <summary>
    /// Builds the Hong Kong RBC charts: capital base tiers against the prescribed capital amount,
    /// and a pie of six risk modules.
    /// </summary>
    private void DrawHkRbcCharts()
    {
        var summary = _vm.HkRbcSummary;
        if (!summary.Calculated)
        {
            DrawChartMessage(HkRbcBalanceSheetChartCanvas, "The HK RBC capital base appears after a Hong Kong RBC calculation.");
            DrawChartMessage(HkRbcRiskPieCanvas, "The HK RBC prescribed capital amount appears after a Hong Kong RBC calculation.");
            return;
        }

        var notes = new List<(string Text, Brush Brush)>();
        if (summary.UnlimitedTier1 < 0)
            notes.Add(($"Negative Unlimited Tier 1: {summary.UnlimitedTier1:N0}", MimeNo.Services.ChartPalette.Critical));
        // The note puts the minimum capital amount and the fixed minimum capital base beside the
        // solvency ratio, since neither appears in the bars.
        notes.Add(($"Solvency ratio: {summary.SolvencyRatioDisplay}   MCA: {summary.MinimumCapitalAmount:N0}   " +
                   $"Minimum capital base (HK$20 million): {summary.MinimumCapitalFloor:N0}", ChartCapitalText));

        // Each tier is floored at 0; only a negative Unlimited Tier 1 also gets a warning note.
        DrawBalanceBars(
            HkRbcBalanceSheetChartCanvas,
            "Capital base",
            new[]
            {
                new ChartPart("Unlimited Tier 1", "UT1", System.Math.Max(0, summary.UnlimitedTier1), ChartCapital),
                new ChartPart("Limited Tier 1", "LT1", System.Math.Max(0, summary.LimitedTier1), MimeNo.Services.ChartPalette.SecondaryCapital),
                new ChartPart("Tier 2", "T2", System.Math.Max(0, summary.Tier2), ChartOther)
            },
            "Prescribed capital amount",
            new[] { new ChartPart("Prescribed capital amount", "PCA", System.Math.Max(0, summary.PrescribedCapitalAmount), ChartBestEstimate) },
            notes);

        // Diversification is negated for display, so a stored value of −150 prints as 150 in the
        // caption.
        DrawPie(
            HkRbcRiskPieCanvas,
            new[]
            {
                ("Market risk", summary.MarketRisk),
                ("Life insurance risk", summary.LifeRisk),
                ("General insurance risk", summary.GeneralInsuranceRisk),
                ("Counterparty default risk", summary.CounterpartyDefaultRisk),
                ("Operational risk", summary.OperationalRisk),
                ("Other risk", summary.OtherRisk)
            },
            $"Before the diversification of {-summary.Diversification:N0} among the risk modules; PCA: {summary.PrescribedCapitalAmount:N0}",
            "No positive HK RBC risk capital amounts are available.");
    }
}
