/*
 * Holds the main window's dashboard drawing, its regime-dependent visibility rules and the button
 * handlers for its input grids. UpdateRegulatoryUiVisibility turns the view model's regime flags
 * into Visible or Collapsed values. It applies them to the Bermuda SBA controls and to DataGrid
 * columns: calculation grids are classified by header prefix, and the two projection grids by
 * ProjectionColumnRegime's binding-path rules. RenderDashboardCharts redraws the balance-sheet
 * bars and the pie from _vm.Summary and _vm.ScrComponents through shared canvas helpers. The
 * add/remove handlers forward to view-model methods, and the projection handlers find a RunModel
 * behind DataContext by reflection before changing it.
 */
using System;
using System.IO;
using System.Windows;
using MimeNo.Models;
using MimeNo.Services;
using MimeNo.ViewModels;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Media;
using System.Collections.Generic;
using System.Windows.Threading;
using System.Windows.Data;
using System.Text.Json;
using MimeNo.Bratedor;
using MimeNo.Automation;
using MimeNo.Controls;
using MimeNo.Help;
using System.Reflection;

namespace MimeNo
{
    public partial class MainWindow : IUserGuideHost
    {
        /// <summary>
        /// Walks the visual tree depth-first and yields matches in pre-order; the root itself is
        /// never yielded. Elements nested inside a match are still searched. Only elements
        /// currently in the visual tree are visited.
        /// </summary>
        private static IEnumerable<T> FindVisualChildren<T>(DependencyObject? root) where T : DependencyObject
        {
            // Lets callers pass a control that may not exist yet without a separate check.
            if (root is null) yield break;
            var count = VisualTreeHelper.GetChildrenCount(root);
            for (var i = 0; i < count; i++)
            {
                var child = VisualTreeHelper.GetChild(root, i);
                if (child is T typed) yield return typed;
                // Recursing after yielding the child puts a parent grid ahead of any grid nested
                // inside it.
                foreach (var nested in FindVisualChildren<T>(child)) yield return nested;
            }
        }

        /// <summary>
        /// Recomputes all regime-dependent visibility from the view model flags, so it can be
        /// called again whenever a flag changes.
        /// </summary>
        private void UpdateRegulatoryUiVisibility()
        {
            // MainTabs is null before the XAML has been loaded, and every later step needs the
            // tabs and grids.
            if (MainTabs is null) return;
            var alvirio = _vm.SolvencyIiEnabled ? Visibility.Visible : Visibility.Collapsed;
            var ics = _vm.InsuranceCapitalStandardEnabled ? Visibility.Visible : Visibility.Collapsed;
            // Header-classified "ICS |" columns follow IcsFamilyEnabled, while projection ICS
            // columns use the separate InsuranceCapitalStandardEnabled value held in ics.
            var icsFamily = _vm.IcsFamilyEnabled ? Visibility.Visible : Visibility.Collapsed;
            var bma = _vm.BermudaBscrEnabled ? Visibility.Visible : Visibility.Collapsed;
            var naic = _vm.NaicRbcEnabled ? Visibility.Visible : Visibility.Collapsed;
            var licat = _vm.LicatEnabled ? Visibility.Visible : Visibility.Collapsed;
            var mct = _vm.MctEnabled ? Visibility.Visible : Visibility.Collapsed;
            var cross = _vm.CrossEnabled ? Visibility.Visible : Visibility.Collapsed;
            var lagic = _vm.LagicEnabled ? Visibility.Visible : Visibility.Collapsed;
            var hkRbc = _vm.HkRbcEnabled ? Visibility.Visible : Visibility.Collapsed;
            var sgRbc = _vm.SgRbcEnabled ? Visibility.Visible : Visibility.Collapsed;
            var sst = _vm.SstEnabled ? Visibility.Visible : Visibility.Collapsed;
            var sam = _vm.SamEnabled ? Visibility.Visible : Visibility.Collapsed;
            var sandp = _vm.SandPEnabled ? Visibility.Visible : Visibility.Collapsed;
            OpenBermudaSbaButton.Visibility = bma;
            BermudaSbaTab.Visibility = bma;
            // Turning the Bermuda module off also leaves its state consistent, not just hidden.
            if (!_vm.BermudaBscrEnabled)
            {
                // Moves the selection to the first tab so a collapsed tab is not left as the
                // selected one.
                if (ReferenceEquals(MainTabs.SelectedItem, BermudaSbaTab)) MainTabs.SelectedIndex = 0;
                // Checks first so Enabled is only assigned when it actually changes.
                if (SbaView.ViewModel.Enabled) SbaView.ViewModel.Enabled = false;
                // Clears the SBA result that was applied to the main view model.
                _vm.ApplyBermudaSbaResult(null);
            }
            ShowVisibleTabs();
            // Only grids that are currently in the visual tree are reached here.
            foreach (var grid in FindVisualChildren<DataGrid>(MainTabs))
            {
                foreach (var column in grid.Columns)
                {
                    // Headers are trimmed and compared case-insensitively, so " naic | Total"
                    // still counts as NAIC. A null header becomes empty and matches nothing.
                    var header = column.Header?.ToString()?.Trim() ?? string.Empty;
                    // The first matching prefix wins, and a column matching none keeps its current
                    // visibility. Each prefix ends in " |", so "ICS | Opening" matches while a
                    // header such as "ICSX" does not.
                    if (header.StartsWith("ALVIRIO |", StringComparison.OrdinalIgnoreCase)) column.Visibility = alvirio;
                    else if (header.StartsWith("ICS |", StringComparison.OrdinalIgnoreCase)) column.Visibility = icsFamily;
                    else if (header.StartsWith("BMA |", StringComparison.OrdinalIgnoreCase)) column.Visibility = bma;
                    else if (header.StartsWith("NAIC |", StringComparison.OrdinalIgnoreCase)) column.Visibility = naic;
                    else if (header.StartsWith("LICAT |", StringComparison.OrdinalIgnoreCase)) column.Visibility = licat;
                    else if (header.StartsWith("MCT |", StringComparison.OrdinalIgnoreCase)) column.Visibility = mct;
                    else if (header.StartsWith("C-ROSS |", StringComparison.OrdinalIgnoreCase)) column.Visibility = cross;
                    else if (header.StartsWith("LAGIC |", StringComparison.OrdinalIgnoreCase)) column.Visibility = lagic;
                    else if (header.StartsWith("HK RBC |", StringComparison.OrdinalIgnoreCase)) column.Visibility = hkRbc;
                    else if (header.StartsWith("SG RBC 2 |", StringComparison.OrdinalIgnoreCase)) column.Visibility = sgRbc;
                    else if (header.StartsWith("SST |", StringComparison.OrdinalIgnoreCase)) column.Visibility = sst;
                    else if (header.StartsWith("SAM |", StringComparison.OrdinalIgnoreCase)) column.Visibility = sam;
                    else if (header.StartsWith("S&P |", StringComparison.OrdinalIgnoreCase)) column.Visibility = sandp;
                }
            }

            // Source-projection output grids do not use the "ALVIRIO |" and "ICS |"
            // header prefixes of the calculation grids, so their
            // regime-specific fields are classified by binding path instead.
            foreach (var grid in new[] { ProjectionBalanceSheetGrid, ProjectionScenarioDefinitionGrid })
            {
                // These two grids are named directly instead of searched for, so they are updated
                // whether or not they are in the visual tree.
                foreach (var column in grid.Columns)
                {
                    // Only bound columns with a Binding have a path; template or unbound columns
                    // get an empty path and stay as they are.
                    var path = column is DataGridBoundColumn { Binding: Binding binding }
                        ? binding.Path?.Path ?? string.Empty
                        : string.Empty;
                    // For example, the path "LicatTotal" gives "LICAT", so the column takes the
                    // licat visibility.
                    var projectionRegime = ProjectionColumnRegime(path);
                    // An unrecognised code maps to null so the column below is left untouched, not
                    // collapsed.
                    var visibility = projectionRegime switch
                    {
                        "ALVIRIO" => alvirio,
                        "ICS" => ics,
                        "BMA" => bma,
                        "NAIC" => naic,
                        "LICAT" => licat,
                        "MCT" => mct,
                        "CROSS" => cross,
                        "LAGIC" => lagic,
                        "HKRBC" => hkRbc,
                        "SGRBC" => sgRbc,
                        "SST" => sst,
                        "SAM" => sam,
                        "SANDP" => sandp,
                        _ => (Visibility?)null
                    };
                    // Assigns only when a regime was found; columns outside any regime keep the
                    // visibility set in XAML.
                    if (visibility is { } projectionVisibility)
                        column.Visibility = projectionVisibility;
                }
            }
        }

        /// <summary>
        /// Maps the physical binding path of a source-projection grid column
        /// to the same jurisdiction code used by the main input/output grids.
        /// </summary>
        internal static string ProjectionColumnRegime(string path)
        {
            // Null, empty or whitespace paths belong to no regime.
            if (string.IsNullOrWhiteSpace(path)) return string.Empty;

            // Matching is ordinal and case-sensitive, and the first rule that matches wins. The
            // ALVIRIO rule also claims a few capital-management paths that carry no regime prefix, so
            // new unprefixed ALVIRIO fields must be added to this list.
            if (path.StartsWith("SolvencyIi", StringComparison.Ordinal)
                || path is "CapitalManagementMode" or "TargetSolvencyRatio"
                    or "CapitalDistributionPayoutRatio" or "ScaleRegulatoryOwnFundsBridgeWithBalanceSheet"
                    or "LinkQualifyingSubDebtToProjectedSubDebt")
                return "ALVIRIO";

            // ProjectIcs is the ICS activation flag and must remain visible with
            // the ICS opening/year-one columns. ProjectBermudaBscr follows the
            // same rule for the BMA module.
            if (path.StartsWith("Ics", StringComparison.Ordinal) || path == "ProjectIcs")
                return "ICS";
            // "ProjectBermudaBscr" does not start with "Bermuda", so it needs its own equality
            // test to stay with the BMA columns.
            if (path.StartsWith("Bermuda", StringComparison.Ordinal) || path == "ProjectBermudaBscr")
                return "BMA";
            // Each remaining regime is identified only by its ordinal, case-sensitive prefix;
            // "naicX" would not match "Naic".
            if (path.StartsWith("Naic", StringComparison.Ordinal)) return "NAIC";
            // A new regime must be added both here and to the switch in
            // UpdateRegulatoryUiVisibility, or its columns will never be hidden.
            if (path.StartsWith("Licat", StringComparison.Ordinal)) return "LICAT";
            if (path.StartsWith("Mct", StringComparison.Ordinal)) return "MCT";
            if (path.StartsWith("Cross", StringComparison.Ordinal)) return "CROSS";
            if (path.StartsWith("Lagic", StringComparison.Ordinal)) return "LAGIC";
            if (path.StartsWith("HkRbc", StringComparison.Ordinal)) return "HKRBC";
            if (path.StartsWith("SgRbc", StringComparison.Ordinal)) return "SGRBC";
            // "Sst", "Sam" and "SandP" do not share a prefix, so their order does not change the
            // result.
            if (path.StartsWith("Sst", StringComparison.Ordinal)) return "SST";
            if (path.StartsWith("Sam", StringComparison.Ordinal)) return "SAM";
            // "SandP" is tested with a capital P; "Sandp…" paths fall through to the empty result.
            if (path.StartsWith("SandP", StringComparison.Ordinal)) return "SANDP";

            // The empty string tells the caller to leave the column's visibility alone.
            return string.Empty;
        }

        /// <summary>
        /// Redraws every dashboard chart from the current view model values.
        /// </summary>
        private void RenderDashboardCharts()
        {
            // Skipped until the window is loaded, because the canvases have no layout size before
            // that.
            if (!IsLoaded) return;
            // The three charts draw on separate canvases and do not depend on each other's output.
            DrawBalanceSheetChart();
            DrawScrPieChart();
            RenderRegimeCharts();
        }

        private void DrawBalanceSheetChart()
        {
            // Clearing first makes each redraw start empty, so repeated calls do not stack shapes.
            var canvas = BalanceSheetChartCanvas; canvas.Children.Clear();
            // Keeps a minimum drawing width of 460 when the canvas is narrower or has no size yet
            // (ActualWidth 0).
            var width = Math.Max(460.0, canvas.ActualWidth);
            var summary = _vm.Summary;
            var excess = summary.ExcessAssetsOverLiabilities;
            // The scale is floored at 1 so a zero or negative total cannot cause division by zero
            // or reversed widths. Both bars are sized against total assets.
            var scale = Math.Max(1.0, summary.TotalAssets);
            // The bars start at x=138, after the row labels, and leave 28 px at the right.
            // Example: an ActualWidth of 600 gives 600−166=434; at 460 the result is 294, which is
            // above the 220 floor.
            var barWidth = Math.Max(220.0, width - 138 - 28);
            AddCanvasText(canvas, "Assets", 10, 47, 12, true, ChartPalette.Text);
            // x is passed by reference so each segment starts where the previous one ended.
            var x = 138.0;
            AddSegment(canvas, ref x, 40, barWidth, scale, summary.PhysicalAssets, ChartPalette.Solid(ChartPalette.Assets), "Physical");
            AddSegment(canvas, ref x, 40, barWidth, scale, summary.DerivativeAssets, ChartPalette.Solid(ChartPalette.DerivativeAssets), "Deriv +");
            AddSegment(canvas, ref x, 40, barWidth, scale, summary.FinancingAssets, ChartPalette.Solid(ChartPalette.FinancingAssets), "SFT +");
            AddSegment(canvas, ref x, 40, barWidth, scale, summary.ReinsuranceRecoverables, ChartPalette.Solid(ChartPalette.Other), "Reins.");
            // The total is placed just after the last segment but never later than 90 px before
            // the right edge, so it stays readable.
            AddCanvasText(canvas, summary.TotalAssets.ToString("N0", System.Globalization.CultureInfo.CurrentCulture), Math.Min(x + 6, width - 90), 47, 11, true, ChartPalette.Text);

            AddCanvasText(canvas, "Liabilities + net assets", 10, 112, 12, true, ChartPalette.Text);
            // Resets x so the liabilities bar starts at the same left edge as the assets bar and
            // the two can be compared.
            x = 138.0;
            AddSegment(canvas, ref x, 105, barWidth, scale, summary.BestEstimateLiabilities, ChartPalette.Solid(ChartPalette.Liabilities), "BEL");
            AddSegment(canvas, ref x, 105, barWidth, scale, summary.RiskMargin, ChartPalette.Solid(ChartPalette.Margin), "RM");
            AddSegment(canvas, ref x, 105, barWidth, scale, summary.OtherLiabilities, ChartPalette.Solid(ChartPalette.Other), "Other L");
            AddSegment(canvas, ref x, 105, barWidth, scale, summary.DerivativeLiabilities, ChartPalette.Solid(ChartPalette.DerivativeLiabilities), "Deriv −");
            AddSegment(canvas, ref x, 105, barWidth, scale, summary.FinancingLiabilities, ChartPalette.Solid(ChartPalette.FinancingLiabilities), "SFT −");
            // A negative excess cannot be drawn as a segment, so it is reported as text in the
            // critical colour.
            if (excess >= 0) AddSegment(canvas, ref x, 105, barWidth, scale, excess, ChartPalette.Solid(ChartPalette.Capital), "Net assets");
            else AddCanvasText(canvas, $"Negative net assets: {excess:N0}", 12, 152, 12, true, ChartPalette.Critical);
            // Differences under 0.5 are treated as rounding and shown in the muted colour;
            // anything larger is shown in the critical colour.
            var check = summary.TotalAssets - (summary.TotalLiabilities + excess);
            AddCanvasText(canvas, $"Balance check: Assets − Liabilities − Net assets = {check:N0}", 12, 160, 11, true, Math.Abs(check) < 0.5 ? ChartPalette.MutedText : ChartPalette.Critical);

            // Legend positions are fixed pixel offsets laid out in three rows at y = 200, 225 and
            // 250.
            AddLegend(canvas, 12, 200, "Physical assets", ChartPalette.Assets);
            AddLegend(canvas, 145, 200, "Positive derivatives", ChartPalette.DerivativeAssets);
            AddLegend(canvas, 310, 200, "SFT assets", ChartPalette.FinancingAssets);
            AddLegend(canvas, 12, 225, "BEL", ChartPalette.Liabilities);
            AddLegend(canvas, 78, 225, "Risk margin", ChartPalette.Margin);
            AddLegend(canvas, 196, 225, "Other liabilities", ChartPalette.Other);
            AddLegend(canvas, 340, 225, "Derivative liabilities", ChartPalette.DerivativeLiabilities);
            AddLegend(canvas, 12, 250, "SFT liabilities", ChartPalette.FinancingLiabilities);
            AddLegend(canvas, 135, 250, "Excess assets over liabilities", ChartPalette.Capital);
            AddCanvasText(canvas, $"Own funds (before tiering limits): {summary.OwnFundsProxy:N0} (see bridge below)", 12, 282, 11, true, ChartPalette.Text);
        }

        /// <summary>
        /// Only components flagged PieSlice with a positive Amount become slices. The last argument
        /// is the text passed for the case where no slice qualifies.
        /// </summary>
        private void DrawScrPieChart() => DrawPie(
            ScrPieCanvas,
            _vm.ScrComponents.Where(x => x.PieSlice && x.Amount > 0).Select(x => (x.Label, x.Amount)).ToList(),
            $"BSCR: {_vm.Summary.BasicScr:N0}",
            "No positive Basic SCR modules are available.");

        /// <summary>
        /// Converts degrees to radians; 0° points right of the centre, and because WPF's Y axis
        /// grows downward, positive angles turn clockwise. Example: centre (100,100), radius 50,
        /// 90° gives about (100,150).
        /// </summary>
        private static System.Windows.Point PointOnCircle(System.Windows.Point center, double radius, double angleDegrees)
        {
            var radians = angleDegrees * Math.PI / 180;
            return new System.Windows.Point(center.X + radius * Math.Cos(radians), center.Y + radius * Math.Sin(radians));
        }

        /// <summary>
        /// Draws one proportional slice of a stacked bar and advances x by its full width.
        /// </summary>
        private static void AddSegment(Canvas canvas, ref double x, double y, double barWidth, double scaleTotal,
            double amount, Brush brush, string label)
        {
            // Zero or negative amounts add nothing and leave x unchanged.
            if (amount <= 0) return;
            // Example: barWidth 434, scaleTotal 1000 and amount 500 give width 217.
            var width = barWidth * amount / scaleTotal;
            // Segments wider than 4 px are drawn 2 px narrower to leave a visible gap; narrower
            // ones keep their full width so they do not vanish.
            AddRect(canvas, x, y, width > 4 ? width - 2 : width, 34, brush, 2);
            // Picks a label colour based on the fill colour; non-solid brushes fall back to the
            // default text brush.
            var labelBrush = brush is SolidColorBrush solid
                ? ChartPalette.LabelOn(solid.Color)
                : ChartPalette.Text;
            // Labels are drawn only on segments wider than 56 px, where the text can fit.
            if (width > 56) AddCanvasText(canvas, label, x + 6, y + 8, 12, true, labelBrush);
            // x advances by the unshrunk width, so the gap does not shift later segments.
            x += width;
        }
        private static void AddRect(Canvas canvas, double x, double y, double width, double height, Brush fill,
            double radius = 0)
        {
            // Width is clamped at 0 because WPF rejects a negative Width.
            var rect = new System.Windows.Shapes.Rectangle
            { Width = Math.Max(0, width), Height = height, Fill = fill, RadiusX = radius, RadiusY = radius };
            // Position is set through Canvas attached properties, so the shape only places
            // correctly inside a Canvas.
            Canvas.SetLeft(rect, x); Canvas.SetTop(rect, y); canvas.Children.Add(rect);
        }
        private static void AddLegend(Canvas canvas, double x, double y, string text, Color color)
        {
            // The 12×12 swatch is lowered 3 px so it lines up with the text beside it.
            AddRect(canvas, x, y + 3, 12, 12, ChartPalette.Solid(color), 2);
            AddCanvasText(canvas, text, x + 18, y, 12, false, ChartPalette.Text);
        }
        /// <summary>
        /// Font size goes through ChartPalette.TextSize, and bold uses SemiBold rather than Bold.
        /// </summary>
        private static void AddCanvasText(Canvas canvas, string text, double x, double y, double size, bool bold, Brush brush)
        {
            var block = new System.Windows.Controls.TextBlock
            {
                Text = text,
                FontSize = ChartPalette.TextSize(size),
                FontFamily = ChartPalette.FontFamily,
                Foreground = brush,
                FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal
            };
            Canvas.SetLeft(block, x); Canvas.SetTop(block, y); canvas.Children.Add(block);
        }

        /// <summary>
        /// A new row starts in the current reporting currency.
        /// </summary>
        private void AddOtherLiability_Click(object s, RoutedEventArgs e)
            => _vm.AddOtherLiability(new OtherLiabilityInput { Currency = _vm.ReportingCurrency });
        /// <summary>
        /// The selected item is cast with as, so when nothing of the expected type is selected,
        /// null is passed to the confirmation helper.
        /// </summary>
        private void RemoveOtherLiability_Click(object s, RoutedEventArgs e)
            => this.RemoveAfterConfirmation(OtherLiabilitiesGrid.SelectedItem as OtherLiabilityInput, "Other liabilities", _vm.RemoveOtherLiability);
        /// <summary>
        /// A new stress row starts with placeholder Module and Portfolio values for the user to
        /// edit.
        /// </summary>
        private void AddUnderwritingStress_Click(object s, RoutedEventArgs e)
            => _vm.AddUnderwritingStress(new UnderwritingStressInput { Module = "Life", Portfolio = "Portfolio" });
        private void RemoveUnderwritingStress_Click(object s, RoutedEventArgs e)
            => this.RemoveAfterConfirmation(UnderwritingStressGrid.SelectedItem as UnderwritingStressInput, "Underwriting stress inputs", _vm.RemoveUnderwritingStress);

        private void AddCapitalModelInput_Click(object s, RoutedEventArgs e) => _vm.AddCapitalModelInput();
        private void RemoveCapitalModelInput_Click(object s, RoutedEventArgs e)
            => this.RemoveAfterConfirmation(CapitalModelInputsGrid.SelectedItem as CapitalModelInput, "Capital model inputs", _vm.RemoveCapitalModelInput);

        /// <summary>
        /// Opens modally with this window as owner, so the handler resumes only after the dialog
        /// closes.
        /// </summary>
        private void OpenIcsInsurance_Click(object s, RoutedEventArgs e)
            => new IcsInsuranceWindow(_vm) { Owner = this }.ShowDialog();

        /// <summary>
        /// The curve is shown both as a matrix and as a long grid, so both are rebuilt after a
        /// point is added.
        /// </summary>
        private void AddIcsCurvePoint_Click(object s, RoutedEventArgs e)
        {
            _vm.AddIcsCurvePoint();
            // The matrix is rebuilt from the view model's points, so it must run after the add.
            PopulateIcsCurveMatrix();
            // The sort is applied again after the matrix is rebuilt so the long grid keeps its
            // order.
            ApplyIcsCurveLongSort();
        }

        private void RemoveIcsCurvePoint_Click(object s, RoutedEventArgs e)
        {
            // Returns without changes when the selection is not a curve point or the user declines
            // the removal of one item.
            if (IcsCurveLongGrid.SelectedItem is not IcsCurvePoint item || !UserPrompts.ConfirmRemoval(this, 1, "ICS curves"))
                return;
            _vm.RemoveIcsCurvePoint(item);
            PopulateIcsCurveMatrix();
            ApplyIcsCurveLongSort();
        }

        private void AddIcsAssetClassification_Click(object s, RoutedEventArgs e) => _vm.AddIcsAssetClassification();
        private void RemoveIcsAssetClassification_Click(object s, RoutedEventArgs e)
            => this.RemoveAfterConfirmation(IcsAssetClassificationsGrid.SelectedItem as IcsAssetClassificationInput, "ICS asset classifications", _vm.RemoveIcsAssetClassification);

        private void AddIcsRiskChargeInput_Click(object s, RoutedEventArgs e) => _vm.AddIcsRiskChargeInput();
        private void RemoveIcsRiskChargeInput_Click(object s, RoutedEventArgs e)
            => this.RemoveAfterConfirmation(IcsRiskChargeInputsGrid.SelectedItem as IcsRiskChargeInput, "ICS risk charge overrides", _vm.RemoveIcsRiskChargeInput);

        private void AddIcsOperationalRiskInput_Click(object s, RoutedEventArgs e) => _vm.AddIcsOperationalRiskInput();
        private void RemoveIcsOperationalRiskInput_Click(object s, RoutedEventArgs e)
            => this.RemoveAfterConfirmation(IcsOperationalRiskInputsGrid.SelectedItem as IcsOperationalRiskInput, "ICS operational risk inputs", _vm.RemoveIcsOperationalRiskInput);

        private void AddIcsCapitalResource_Click(object s, RoutedEventArgs e) => _vm.AddIcsCapitalResource();
        private void RemoveIcsCapitalResource_Click(object s, RoutedEventArgs e)
            => this.RemoveAfterConfirmation(IcsCapitalResourcesGrid.SelectedItem as IcsCapitalResourceInput, "ICS capital resources", _vm.RemoveIcsCapitalResource);

        private void AddIcsBalanceSheetInput_Click(object s, RoutedEventArgs e) => _vm.AddIcsBalanceSheetInput();
        private void RemoveIcsBalanceSheetInput_Click(object s, RoutedEventArgs e)
            => this.RemoveAfterConfirmation(IcsBalanceSheetInputsGrid.SelectedItem as IcsBalanceSheetInput, "ICS balance sheet inputs", _vm.RemoveIcsBalanceSheetInput);

        private void AddIcsCurrencyStress_Click(object s, RoutedEventArgs e) => _vm.AddIcsCurrencyStress();
        private void RemoveIcsCurrencyStress_Click(object s, RoutedEventArgs e)
            => this.RemoveAfterConfirmation(IcsCurrencyStressesGrid.SelectedItem as IcsCurrencyStressInput, "ICS currency stresses", _vm.RemoveIcsCurrencyStress);

        private void AddIcsConcentrationExposure_Click(object s, RoutedEventArgs e) => _vm.AddIcsConcentrationExposure();
        private void RemoveIcsConcentrationExposure_Click(object s, RoutedEventArgs e)
            => this.RemoveAfterConfirmation(IcsConcentrationExposuresGrid.SelectedItem as IcsConcentrationExposureInput, "ICS concentration exposures", _vm.RemoveIcsConcentrationExposure);

        private void AddIcsConcentrationSettings_Click(object s, RoutedEventArgs e) => _vm.AddIcsConcentrationSettings();
        private void RemoveIcsConcentrationSettings_Click(object s, RoutedEventArgs e)
            => this.RemoveAfterConfirmation(IcsConcentrationSettingsGrid.SelectedItem as IcsConcentrationSettingsInput, "ICS concentration settings", _vm.RemoveIcsConcentrationSettings);

        /// <summary>
        /// Replaces each character that is invalid in a file name with '_' and keeps all others, so
        /// the length is unchanged. On Windows, "a/b" becomes "a_b".
        /// </summary>
        private static string SafeFileName(string value)
        {
            var invalid = Path.GetInvalidFileNameChars();
            return new string(value.Select(ch => invalid.Contains(ch) ? '_' : ch).ToArray());
        }

        /// <summary>
        /// Needs a RunModel, because the scenario is written into the run and not into the view
        /// model.
        /// </summary>
        private void AddPraList2025Projection_Click(object sender, RoutedEventArgs e)
        {
            var run = FindProjectionRun(DataContext);
            if (run is null)
            {
                MessageBox.Show(this, "Load an input workbook before adding the PRA LIST 2025 projection scenario.",
                    "PRA LIST 2025", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // AddOrReplace returns the scenario that is now in the run; its ScenarioId is used to
            // select it below.
            var scenario = PraList2025ProjectionPreset.AddOrReplace(run);
            // The view model reloads its scenario definitions from the run before the new id is
            // selected, so the selection refers to the current list.
            _vm.RefreshProjectionScenarioDefinitionsFromRun();
            _vm.SelectedProjectionScenarioId = scenario.ScenarioId;
            MessageBox.Show(this,
                "PRA LIST 2025 Section A core has been added/replaced. Stages 1 / 2 / 3 are represented as opening / six-month / one-year viewing milestones; the PRA specification itself applies each stage as an instantaneous shock to the 31-Dec-2024 balance sheet.",
                "PRA LIST 2025 core", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void ProjectionMarketScenarios_Click(object sender, RoutedEventArgs e)
        {
            var run = FindProjectionRun(DataContext);
            if (run is null)
            {
                MessageBox.Show(this, "Load an input workbook before editing projected market paths.",
                    "Projection market paths", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // ShowDialog blocks until the window closes, so the refresh below re-reads the run
            // only after editing has finished.
            new ProjectionMarketScenarioWindow(run) { Owner = this }.ShowDialog();
            _vm.RefreshProjectionScenarioDefinitionsFromRun();
        }

        /// <summary>
        /// Resolves the RunModel in three steps: the object itself, then a fixed list of member
        /// names, then any readable property of type RunModel. Returns null when nothing matches.
        /// </summary>
        private static RunModel? FindProjectionRun(object? viewModel)
        {
            // A window with no DataContext has no run.
            if (viewModel is null) return null;
            if (viewModel is RunModel direct) return direct;

            // IgnoreCase lets "run" or "Run" match, and NonPublic reaches private fields such as
            // _currentRun.
            const BindingFlags binding = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.IgnoreCase;
            // Names are tried in this order, with the property checked before the field for each
            // name; the first one holding a RunModel wins.
            foreach (var name in new[] { "CurrentRun", "Run", "Model", "RunModel", "_currentRun", "_run", "_model" })
            {
                var prop = viewModel.GetType().GetProperty(name, binding);
                // A member that exists but holds null or another type is skipped, and the search
                // goes on.
                if (prop?.GetValue(viewModel) is RunModel pr) return pr;
                var field = viewModel.GetType().GetField(name, binding);
                if (field?.GetValue(viewModel) is RunModel fr) return fr;
            }
            // Indexers are excluded because GetValue without index arguments cannot read them.
            foreach (var prop in viewModel.GetType().GetProperties(binding).Where(p => p.GetIndexParameters().Length == 0))
            {
                try
                {
                    // Properties are read in reflection order, and the first RunModel value found
                    // is returned.
                    if (prop.GetValue(viewModel) is RunModel runModel) return runModel;
                }
                catch { }
            }
            // Callers treat null as "no workbook loaded" and show a message.
            return null;
        }

        /// <summary>
        /// The overlay receives the DataContext itself, not the RunModel found by
        /// FindProjectionRun.
        /// </summary>
        private void OpenFxOverlay_Click(object sender, RoutedEventArgs e)
            => new FxOverlayWindow(DataContext) { Owner = this }.ShowDialog();
    }
}
