/*
 * Draws the capital charts for four regimes (SG RBC 2, SST, SAM and S&P) onto WPF canvases, and
 * opens the user guide at the tab that is showing. Each Draw*Charts method reads one summary from
 * the view model. If the summary's Calculated flag is false, it shows a placeholder message.
 * Otherwise it builds notes, a two-bar comparison through DrawBalanceBars and a risk pie through
 * DrawPie, and both of these clear their canvas and lay out shapes at fixed pixel offsets. The
 * guide code walks the logical tree of nested TabItems: SelectedGuidePages ranks the visible,
 * selected pages by nesting depth, OpenUserGuide picks a topic from that ranking, and ShowPage
 * selects every tab on the chain down to a requested page.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MimeNo.Help;
using MimeNo.Services;
using MimeNo.ViewModels;

namespace MimeNo;

public partial class MainWindow : Window, IUserGuideHost
{
    /// <summary>
    /// Delegates to the constructor that takes a view model, passing it a new MainViewModel.
    /// </summary>
    public MainWindow() : this(new MainViewModel())
    {
    }

    private void DrawSgRbcCharts()
    {
        var s = _vm.SgRbcSummary;
        // Before a calculation both canvases get a message. DrawChartMessage clears the canvas
        // first, so charts from an earlier run do not stay visible.
        if (!s.Calculated)
        {
            DrawChartMessage(SgRbcBalanceSheetChartCanvas, "The SG RBC 2 financial resources appear after a Singapore RBC 2 calculation.");
            DrawChartMessage(SgRbcRiskPieCanvas, "The SG RBC 2 total risk requirement appears after a Singapore RBC 2 calculation.");
            return;
        }

        // The bars below clamp every amount at zero, so negative CET1 or adjustment values would
        // vanish from the chart. These red notes are the only place such values show up.
        var notes = new List<(string Text, Brush Color)>();
        if (s.Cet1 < 0) notes.Add(($"Negative Common Equity Tier 1: {s.Cet1:N0}", ChartPalette.Critical));
        if (s.RegulatoryAdjustment < 0) notes.Add(($"Negative regulatory adjustment: {s.RegulatoryAdjustment:N0}", ChartPalette.Critical));
        notes.Add(($"CAR: {s.CapitalAdequacyRatioDisplay}   MCR: {s.MinimumCapitalRequirement:N0}   Minimum financial resources ($5 million): {s.MinimumFinancialResources:N0}", ChartCapitalText));
        notes.Add(($"CET1 ratio: {s.Cet1RatioDisplay}   Tier 1 ratio: {s.Tier1RatioDisplay}   (of the TRR excluding the participating funds)", ChartCapitalText));

        // Top bar stacks the capital tiers and the bottom bar shows the TRR. Both are drawn on one
        // common scale, so their lengths can be compared directly.
        DrawBalanceBars(
            SgRbcBalanceSheetChartCanvas,
            "Financial resources",
            new[]
            {
                new ChartPart("Common Equity Tier 1", "CET1", Math.Max(0, s.Cet1), ChartCapital),
                new ChartPart("Additional Tier 1", "AT1", Math.Max(0, s.AdditionalTier1), ChartPalette.SecondaryCapital),
                new ChartPart("Tier 2", "T2", Math.Max(0, s.Tier2), ChartOther),
                new ChartPart("Regulatory adjustment", "Adj.", Math.Max(0, s.RegulatoryAdjustment), ChartMargin),
            },
            "Total risk requirement",
            new[] { new ChartPart("Total risk requirement (PCR)", "TRR", Math.Max(0, s.TotalRiskRequirement), ChartBestEstimate) },
            notes);

        // DrawPie drops values that are zero, negative or not finite. The slices are stand-alone
        // figures before diversification, so their sum is normally larger than the TRR in the
        // caption.
        DrawPie(
            SgRbcRiskPieCanvas,
            new[]
            {
                ("C1 life (policy liability risk)", s.PolicyLiabilityRisk),
                ("C1 general insurance", s.GeneralInsuranceRisk),
                ("Equity", s.EquityRisk),
                ("Interest rate mismatch", s.InterestRateRisk),
                ("Credit spread", s.CreditSpreadRisk),
                ("Property", s.PropertyRisk),
                ("Foreign currency mismatch", s.CurrencyRisk),
                ("Counterparty default", s.CounterpartyRisk),
                ("Miscellaneous", s.MiscellaneousRisk),
                ("Operational risk", s.OperationalRisk),
            },
            $"Before the diversification within C2 and between C1 and C2; TRR: {s.TotalRiskRequirement:N0}",
            emptyText: "No positive SG RBC 2 risk requirements are available.");
    }

    private void DrawSstCharts()
    {
        var s = _vm.SstSummary;
        if (!s.Calculated)
        {
            DrawChartMessage(SstBalanceSheetChartCanvas, "The SST risk-bearing capital appears after a Swiss SST calculation.");
            DrawChartMessage(SstRiskPieCanvas, "The SST target capital appears after a Swiss SST calculation.");
            return;
        }

        var notes = new List<(string Text, Brush Color)>();
        if (s.CoreCapital < 0) notes.Add(($"Negative core capital: {s.CoreCapital:N0}", ChartPalette.Critical));
        // With a target capital of zero or less no SST ratio can be formed, and this note says so
        // next to the ratio display.
        if (s.TargetCapital <= 0) notes.Add(($"Target capital not positive: {s.TargetCapital:N0} (no SST ratio)", ChartPalette.Critical));
        notes.Add(("SST ratio: " + s.SstRatioDisplay + "   Zone: " + s.Zone, ChartCapitalText));
        notes.Add(($"Market value margin (in the liabilities): {s.Mvm:N0}   Simulations: {s.Simulations:N0}", ChartCapitalText));

        DrawBalanceBars(
            SstBalanceSheetChartCanvas,
            "Risk-bearing capital",
            new[]
            {
                new ChartPart("Core capital", "Core", Math.Max(0, s.CoreCapital), ChartCapital),
                new ChartPart("Supplementary capital", "Supp.", Math.Max(0, s.SupplementaryCapital), ChartPalette.SecondaryCapital),
            },
            "Target capital",
            new[] { new ChartPart("Target capital", "TC", Math.Max(0, s.TargetCapital), ChartBestEstimate) },
            notes);

        // The caption prints the negated diversification, so a diversification stored as a
        // negative number reads as a positive amount.
        DrawPie(
            SstRiskPieCanvas,
            new[]
            {
                ("Market risk", s.MarketRisk),
                ("Credit risk", s.CreditRisk),
                ("Life risk", s.LifeRisk),
                ("Non-life risk", s.NonLifeRisk),
                ("Health risk", s.HealthRisk),
                ("Scenario impact", s.ScenarioImpact),
            },
            $"Stand-alone expected shortfalls before the diversification of {-s.Diversification:N0}; target capital: {s.TargetCapital:N0}",
            emptyText: "No positive SST stand-alone risks are available.");
    }

    private void DrawSamCharts()
    {
        var s = _vm.SamSummary;
        if (!s.Calculated)
        {
            DrawChartMessage(SamBalanceSheetChartCanvas, "The SAM eligible own funds appear after a South Africa SAM calculation.");
            DrawChartMessage(SamRiskPieCanvas, "The SAM SCR appears after a South Africa SAM calculation.");
            return;
        }

        var notes = new List<(string Text, Brush Color)>();
        if (s.Tier1Unrestricted < 0) notes.Add(($"Negative unrestricted Tier 1: {s.Tier1Unrestricted:N0}", ChartPalette.Critical));
        // MeetsMcr failing is reported in red because the bars only show eligibility against the
        // SCR, not against the MCR.
        if (!s.MeetsMcr) notes.Add(($"Below the MCR: eligible own funds for the MCR {s.EligibleOwnFundsMcr:N0}", ChartPalette.Critical));
        notes.Add(($"SCR cover: {s.ScrCoverRatioDisplay}   MCR: {s.MinimumCapitalRequirement:N0}   MCR cover: {s.McrCoverRatioDisplay}", ChartCapitalText));
        notes.Add(($"Basic own funds: {s.BasicOwnFunds:N0}   Eligible for the MCR: {s.EligibleOwnFundsMcr:N0}   Absolute minimum: {s.AbsoluteMinimum:N0}", ChartCapitalText));

        DrawBalanceBars(
            SamBalanceSheetChartCanvas,
            "Eligible own funds",
            new[]
            {
                new ChartPart("Tier 1 unrestricted", "T1", Math.Max(0, s.Tier1Unrestricted), ChartCapital),
                new ChartPart("Tier 1 restricted (eligible)", "T1r", Math.Max(0, s.EligibleTier1Restricted), ChartPalette.SecondaryCapital),
                new ChartPart("Tier 2 (eligible)", "T2", Math.Max(0, s.EligibleTier2Scr), ChartOther),
                new ChartPart("Tier 3 (eligible)", "T3", Math.Max(0, s.EligibleTier3Scr), ChartMargin),
            },
            "Solvency capital requirement",
            new[] { new ChartPart("Solvency capital requirement (SCR)", "SCR", Math.Max(0, s.Scr), ChartBestEstimate) },
            notes);

        // Concentration and illiquidity premium risks are added into one slice. If their sum is
        // not positive, the slice is dropped.
        DrawPie(
            SamRiskPieCanvas,
            new[]
            {
                ("Interest rate", s.InterestRisk),
                ("Equity", s.EquityRisk),
                ("Property", s.PropertyRisk),
                ("Spread and default", s.SpreadDefaultRisk),
                ("Currency", s.CurrencyRisk),
                ("Concentration and illiquidity premium", s.ConcentrationRisk + s.IlliquidityRisk),
                ("Life underwriting", s.LifeRisk),
                ("Non-life underwriting", s.NonLifeRisk),
                ("Operational risk", s.OperationalRisk),
                ("Insurance-related participations", s.ParticipationRisk),
            },
            $"Before the diversification within market risk and among the modules, Adj_SES of {s.AdjustmentTechnicalProvisions:N0} and Adj_DT of {s.AdjustmentDeferredTaxes:N0}; SCR: {s.Scr:N0}",
            emptyText: "No positive SAM risk modules are available.");
    }

    private void DrawSandPCharts()
    {
        var s = _vm.SandPSummary;
        if (!s.Calculated)
        {
            DrawChartMessage(SandPBalanceSheetChartCanvas, "Total adjusted capital appears after an S&P capital model calculation.");
            DrawChartMessage(SandPRiskPieCanvas, "The S&P requirement appears after an S&P capital model calculation.");
            return;
        }

        var notes = new List<(string Text, Brush Color)>();
        if (s.TotalAdjustedCapital <= 0)
            notes.Add(($"Total adjusted capital not positive: {s.TotalAdjustedCapital:N0}", ChartPalette.Critical));
        // RatioDisplay takes an index for the confidence level: 0 is 99.99%, 1 is 99.95%, 2 is
        // 99.8% and 3 is 99.5%, matching the labels written beside each call.
        notes.Add(($"Capital ratio: 99.99% {s.RatioDisplay(0)}   99.95% {s.RatioDisplay(1)}   99.8% {s.RatioDisplay(2)}   99.5% {s.RatioDisplay(3)}", ChartCapitalText));
        notes.Add(("Capital and earnings: " + s.CategoryDisplay, ChartCapitalText));

        // The "Other" segment is whatever TAC is left after ACE and eligible instruments, clamped
        // at zero. For example, TAC 1,000, ACE 700 and instruments 200 give Other 100.
        double eligibleInstruments = s.EligibleHybrids + s.EligibleDebtFundedCapital;
        var total = s.TotalRequirement;

        // The requirement bar stacks increments, each measured above the highest lower level. For
        // Moderate 500, Substantial 650, Severe 600 and Extreme 900, the segments are 500, 150, 0
        // (600 less 650, clamped) and 250 (900 less 650), so the bar reaches 900.
        DrawBalanceBars(
            SandPBalanceSheetChartCanvas,
            "Total adjusted capital",
            new[]
            {
                new ChartPart("Adjusted common equity", "ACE", Math.Max(0, s.AdjustedCommonEquity), ChartCapital),
                new ChartPart("Hybrids and debt-funded capital (eligible)", "Hyb.", Math.Max(0, eligibleInstruments), ChartPalette.SecondaryCapital),
                new ChartPart("Other TAC lines", "Other", Math.Max(0, s.TotalAdjustedCapital - s.AdjustedCommonEquity - eligibleInstruments), ChartOther),
            },
            "Requirement",
            new[]
            {
                new ChartPart("Requirement at 99.5%", "99.5%", Math.Max(0, total.Moderate), ChartBestEstimate),
                new ChartPart("Increment to 99.8%", "99.8%", Math.Max(0, total.Substantial - total.Moderate), ChartMargin),
                new ChartPart("Increment to 99.95%", "99.95%", Math.Max(0, total.Severe - Math.Max(total.Moderate, total.Substantial)), ChartOther),
                new ChartPart("Increment to 99.99%", "99.99%", Math.Max(0, total.Extreme - Math.Max(total.Severe, Math.Max(total.Moderate, total.Substantial))), ChartPalette.SecondaryCapital),
            },
            notes);

        // Every slice uses the 99.5% (Moderate) figure, and some slices add several lines
        // together. The caption states the diversification credit left out of the slices.
        DrawPie(
            SandPRiskPieCanvas,
            new[]
            {
                ("Credit risk", s.CreditRisk.Moderate),
                ("Market risk", s.MarketRiskUndiversified.Moderate),
                ("Other assets", s.OtherAssetRisk.Moderate),
                ("Non-life premium and reserve", s.NonLifePremiumRisk.Moderate + s.NonLifeReserveRisk.Moderate + s.MortgageInsuranceRisk.Moderate),
                ("Natural catastrophe", s.NaturalCatastropheRisk.Moderate),
                ("Life technical", s.LifeTechnicalRiskUndiversified.Moderate),
                ("Pandemic", s.PandemicRisk.Moderate),
                ("Product-specific", s.LongTermHealthRisk.Moderate + s.VariableAnnuityRisk.Moderate + s.RingFencedFundRisk.Moderate + s.ValueInForceRisk.Moderate),
            },
            $"At 99.5%, before the diversification credit of {s.Diversification.Moderate:N0}; requirement: {total.Moderate:N0}",
            emptyText: "No positive S&P risks are available.");
    }

    /// <summary>
    /// Null, NaN and infinite values become "n/a". Finite values are formatted with no decimals and
    /// group separators in the current culture.
    /// </summary>
    private static string Amount(double? value) =>
        value is { } v && double.IsFinite(v) ? v.ToString("N0", System.Globalization.CultureInfo.CurrentCulture) : "n/a";

    /// <summary>
    /// ActualWidth is 0 before layout, so the width is floored at 460. The text wraps within a
    /// 20-pixel margin on each side.
    /// </summary>
    private static void DrawChartMessage(Canvas canvas, string text)
    {
        canvas.Children.Clear();
        double width = Math.Max(460, canvas.ActualWidth);
        var block = new TextBlock { Text = text, Foreground = ChartPalette.MutedText, TextWrapping = TextWrapping.Wrap, Width = width - 40 };
        Canvas.SetLeft(block, 20);
        Canvas.SetTop(block, 30);
        canvas.Children.Add(block);
    }

    private static void DrawBalanceBars(Canvas canvas, string topCaption, IReadOnlyList<ChartPart> top, string bottomCaption, IReadOnlyList<ChartPart> bottom, IReadOnlyList<(string Text, Brush Color)> notes)
    {
        canvas.Children.Clear();
        // Bars start after a 138-pixel caption gutter and leave a 28-pixel right margin, with at
        // least 220 pixels of bar. A width of 800 gives a bar of 634.
        double width = Math.Max(460, canvas.ActualWidth);
        double barWidth = Math.Max(220, width - 138 - 28);
        double topTotal = top.Where(x => x.Amount > 0).Sum(x => x.Amount);
        double bottomTotal = bottom.Where(x => x.Amount > 0).Sum(x => x.Amount);
        // The maximum is at least 1, which keeps the scale defined when both totals are zero. Both
        // bars share this maximum, so the longer total fills barWidth.
        double maximum = Math.Max(1, Math.Max(topTotal, bottomTotal));

        AddCanvasText(canvas, topCaption, 10, 47, 12, true, ChartPalette.Text);
        double x0 = 138;
        // x0 is passed by reference, so each segment starts where AddSegment left the previous
        // one.
        foreach (var part in top)
            AddSegment(canvas, ref x0, 40, barWidth, maximum, part.Amount, ChartPalette.Solid(part.Color), part.Short);
        // The total label sits just past the end of the bar but never further right than width
        // minus 90, so it stays inside the canvas.
        if (topTotal > 0)
            AddCanvasText(canvas, topTotal.ToString("N0", System.Globalization.CultureInfo.CurrentCulture),
                Math.Min(x0 + 6, width - 90), 47, 11, true, ChartPalette.Text);

        AddCanvasText(canvas, bottomCaption, 10, 112, 12, true, ChartPalette.Text);
        x0 = 138;
        foreach (var part in bottom)
            AddSegment(canvas, ref x0, 105, barWidth, maximum, part.Amount, ChartPalette.Solid(part.Color), part.Short);

        // The legend lists only positive parts, from both bars, in order.
        double legendX = 12, legendY = 160;
        foreach (var part in top.Concat(bottom).Where(p => p.Amount > 0))
        {
            // A slot's width is estimated as 34 pixels for the swatch plus 6.6 per character.
            // "Tier 2" takes 73.6 pixels. A row wraps when the next slot would pass width minus
            // 10, but the first entry on a row never wraps.
            double slot = 34 + part.Label.Length * 6.6;
            if (legendX > 12 && legendX + slot > width - 10)
            {
                legendX = 12;
                legendY += 25;
            }
            AddLegend(canvas, legendX, legendY, part.Label, part.Color);
            legendX += slot;
        }

        // Notes start 34 pixels below the last legend row and are spaced 22 pixels apart.
        double noteY = legendY + 34;
        foreach (var note in notes)
        {
            AddCanvasText(canvas, note.Text, 12, noteY, 11, true, note.Color);
            noteY += 22;
        }
    }

    private static void DrawPie(Canvas canvas, IReadOnlyList<(string Label, double Value)> parts, string totalText, string emptyText)
    {
        canvas.Children.Clear();
        // Only finite positive values become slices. If none remain, the total is zero and only
        // the empty text is drawn.
        var positive = parts.Where(x => double.IsFinite(x.Value) && x.Value > 0).ToList();
        double total = positive.Sum(x => x.Value);
        if (total <= 0)
        {
            AddCanvasText(canvas, emptyText, 20, 30, 13, false, ChartPalette.MutedText);
            return;
        }

        double width = Math.Max(460, canvas.ActualWidth);
        double height = Math.Max(240, canvas.ActualHeight);
        // The radius is the smallest of 95, 24% of the width and 38% of the height. At 460 by 240
        // this is min(95, 110.4, 91.2) = 91.2, with the centre at (124.2, 110.4).
        double radius = Math.Min(95, Math.Min(width * 0.24, height * 0.38));
        var center = new Point(Math.Max(115, width * 0.27), height * 0.46);
        // Each slice advances the angle by its own sweep, so the slices sit end to end around the
        // circle.
        double angle = -90;
        var brushes = ChartPalette.Categorical().Select(color => (Brush)ChartPalette.Solid(color)).ToArray();

        for (int i = 0; i < positive.Count; i++)
        {
            // The sweep is the slice's share of 360 degrees. Colours repeat when there are more
            // slices than brushes in the palette.
            double sweep = 360 * positive[i].Value / total;
            var brush = brushes[i % brushes.Length];

            // An arc whose start and end points coincide draws nothing in WPF. A slice covering
            // practically the whole circle is therefore drawn as an ellipse.
            if (sweep >= 359.999)
            {
                var circle = new System.Windows.Shapes.Ellipse
                {
                    Width = radius * 2,
                    Height = radius * 2,
                    Fill = brush,
                };
                Canvas.SetLeft(circle, center.X - radius);
                Canvas.SetTop(circle, center.Y - radius);
                canvas.Children.Add(circle);
            }
            else
            {
                var start = PointOnCircle(center, radius, angle);
                var end = PointOnCircle(center, radius, angle + sweep);
                // Each wedge runs from the centre to the start point, arcs clockwise to the end
                // point and closes back at the centre. The large-arc flag is set for sweeps over
                // 180 degrees.
                var path = new System.Windows.Shapes.Path
                {
                    Fill = brush,
                    Stroke = ChartPalette.Surface,
                    StrokeThickness = 2,
                    StrokeLineJoin = PenLineJoin.Round,
                    Data = new PathGeometry(new[]
                    {
                        new PathFigure(center, new PathSegment[]
                        {
                            new LineSegment(start, true),
                            new ArcSegment(end, new Size(radius, radius), 0, sweep > 180, SweepDirection.Clockwise, true),
                            new LineSegment(center, true),
                        }, true)
                    })
                };
                canvas.Children.Add(path);
            }

            angle += sweep;
        }

        // The legend sits right of the pie with a 25-pixel gap, and at least 55% of the way across
        // the canvas.
        double legendX = Math.Max(center.X + radius + 25, width * 0.55);
        // Rows are 24 pixels apart when there are more than six entries and 34 otherwise. They are
        // never closer than 1.6 times the size of 12-point text.
        double legendStep = Math.Max(positive.Count > 6 ? 24 : 34, ChartPalette.TextSize(12) * 1.6);
        for (int i = 0; i < positive.Count; i++)
        {
            double y = 20 + i * legendStep;
            // Each legend entry uses the same brush index as its slice, so the colours match.
            AddLegend(canvas, legendX, y, $"{positive[i].Label}: {positive[i].Value:N0}", ((SolidColorBrush)brushes[i % brushes.Length]).Color);
        }

        double totalY = 20 + positive.Count * legendStep + 8;
        double requiredHeight = totalY + ChartPalette.TextSize(12) * 1.6 + 8;
        // The canvas height is raised to fit the legend and total line, and is never reduced here.
        // NaN means no explicit height has been set yet.
        if (double.IsNaN(canvas.Height) || canvas.Height < requiredHeight)
            canvas.Height = Math.Ceiling(requiredHeight);
        AddCanvasText(canvas, totalText, legendX, totalY, 12, true, ChartPalette.Text);
    }

    private void UserGuide_Click(object sender, RoutedEventArgs e) => OpenUserGuide(false, this);

    internal bool OpenUserGuide(bool fromF1, Window from)
    {
        // The optimiser and strategic allocation tabs have their own guides, which are shown by
        // their views.
        bool optimiser = MainTabs.SelectedItem == PortfolioOptimiserTab || MainTabs.SelectedItem == StrategicAllocationTab;

        if (fromF1 && optimiser)
        {
            // For F1 from another window on these tabs it returns false and does nothing here.
            if (from != this) return false;
            ModuleHostOf(MainTabs.SelectedItem)?.Activate();
            if (MainTabs.SelectedItem == PortfolioOptimiserTab) OptimiserView.ShowUserGuide();
            else BratedorView.ShowUserGuide();
            return true;
        }

        // The topic comes from the selected pages, deepest first. The heading is the first of
        // those pages whose own topic is the same object as the chosen topic, or null if no topic
        // was found.
        var guide = UserGuide.Load();
        var pages = SelectedGuidePages(guide);
        var topic = guide.ForPages(pages);
        string? heading = topic is null ? null : pages.FirstOrDefault(p => ReferenceEquals(guide.ForPage(p), topic));
        UserGuideWindow.Open(from, topic?.Id, this, heading);
        return true;
    }

    /// <summary>
    /// Only guide page names that resolve through FindName to a TabItem are considered.
    /// </summary>
    internal IReadOnlyList<string> SelectedGuidePages(UserGuide guide)
    {
        var shown = new List<(string Name, int Depth)>();
        foreach (string page in guide.PageNames)
        {
            if (FindName(page) is not TabItem tab) continue;
            int depth = SelectedDepth(tab);
            if (depth > 0) shown.Add((page, depth));
        }
        // Sorting by descending depth puts the innermost selected tab first. For example, a
        // selected sub-tab with depth 2 comes before its parent with depth 1.
        return shown.OrderByDescending(s => s.Depth).Select(s => s.Name).ToArray();
    }

    /// <summary>
    /// Counts the TabItems from this tab up to the root, including itself. It returns 0 as soon as
    /// any of them is unselected or not Visible.
    /// </summary>
    private static int SelectedDepth(TabItem tab)
    {
        int depth = 0;
        for (DependencyObject? node = tab; node is not null; node = LogicalTreeHelper.GetParent(node))
            if (node is TabItem page)
            {
                if (!page.IsSelected || page.Visibility != Visibility.Visible) return 0;
                depth++;
            }
        return depth;
    }

    /// <summary>
    /// The preferred page is tried first, and duplicates are removed by ordinal comparison. The
    /// first page that resolves and is available gets shown, and null is returned to signal
    /// success.
    /// </summary>
    string? IUserGuideHost.ShowPage(IReadOnlyList<string> pages, string? preferred)
    {
        var order = preferred is null ? pages : pages.Prepend(preferred).Distinct(StringComparer.Ordinal).ToArray();
        foreach (string name in order)
        {
            if (FindName(name) is not TabItem tab || !IsAvailable(tab)) continue;
            var path = new List<TabItem>();
            // The chain is collected from the inner tab outwards, then reversed, so outer tabs are
            // selected before the tabs nested in them.
            for (DependencyObject? node = tab; node is not null; node = LogicalTreeHelper.GetParent(node))
                if (node is TabItem page) path.Add(page);
            path.Reverse();
            foreach (var page in path) page.IsSelected = true;
            // A minimised window is restored before activation, so the selected page can actually
            // be seen.
            if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
            Activate();
            ModuleHostOf(tab)?.Activate();
            return null;
        }
        // When no listed page can be shown, this text is returned for the caller to display.
        return "This page is not shown at the moment. A regime's pages appear when the regime is switched on (on the Overview page), and some pages only once there are inputs or results.";
    }

    /// <summary>
    /// A tab counts as available only if it and every TabItem above it are Visible. Hidden and
    /// Collapsed both count as unavailable.
    /// </summary>
    private static bool IsAvailable(TabItem tab)
    {
        for (DependencyObject? node = tab; node is not null; node = LogicalTreeHelper.GetParent(node))
            if (node is TabItem page && page.Visibility != Visibility.Visible) return false;
        return true;
    }
}
