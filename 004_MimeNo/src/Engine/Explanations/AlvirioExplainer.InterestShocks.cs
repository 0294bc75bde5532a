/*
 * Builds a step-by-step explanation of two things: the Solvency II interest-rate shocks, and how
 * much of the asset charges a linked liability takes over. Each input, derived value, text or
 * table is written into an ExplanationBuilder. AddPostReformInterestShocks takes the upward and
 * downward generated shock series of one currency, works the point nearest 10 years through in
 * full, then tabulates every listed tenor found in either series. BaseCurveSource, BuiltShockText
 * and AddShockedCurveSource read the run's curve-build selection and outcome to word where the
 * base and shocked curves came from. AddLinkedLiabilityMarketShare explains the charges a
 * liability absorbs pro rata, and hands off to AddLinkedLiabilityByHoldings when the linked
 * profile is not uniform. b.Input returns a reference string, and the Derive and Calc formulas
 * cite those references as {0}, {1} and so on.
 */
using System.Collections.Generic;
using System.Linq;
using MimeNo.Engine.CurveBuilding;
using MimeNo.Models;

namespace MimeNo.Engine.Explanations
{
    /// <summary>
    /// Explanations for the Solvency II item calculators.
    /// </summary>
    public sealed partial class AlvirioExplainer : IItemExplainer, ICellExplainer
    {
        #region Interest rate shocks

        /// <summary>
        /// The Solvency II post-reform generated shocks, written as the full
        /// calculation: the base rate, the relative and absolute shocks and the
        /// floor at the 10-year maturity, the stressed UFR and LLFR, then the
        /// generated curve tenor by tenor.
        /// </summary>
        private static void AddPostReformInterestShocks(ExplanationBuilder b, RunModel run, string currency,
            AlvirioGeneratedShockSeries up, AlvirioGeneratedShockSeries down)
        {
            // One source text shared by every relative shock, absolute shock and floor input
            // below, so they all cite the same place.
            const string shocksSource = "Curve data workbook: ALVIRIO_InterestRateShocks sheet (Settings \"CurveDataWorkbook\"; "
                + "InterestRateShocks of a separate Solvency II workbook), linear between the supplied maturities";
            // Nearest picks the point closest to 10 years rather than requiring an exact 10-year
            // point; with points only at 9 and 12, the 9-year point is used and every label below
            // says "9-year".
            AlvirioGeneratedShockPoint upPoint = Nearest(up, 10.0);
            AlvirioGeneratedShockPoint downPoint = Nearest(down, 10.0);
            // Nearest returns null for a null series, so the two calls above run before this check
            // without error; with neither series present nothing at all is written.
            AlvirioGeneratedShockSeries anyCurve = up ?? down;
            if (anyCurve == null)
                return;
            // The up point supplies the labelled maturity and the base rate; the down point is
            // used only when there is no upward series or it has no points.
            AlvirioGeneratedShockPoint p10 = upPoint ?? downPoint;
            // With no point at all the label falls back to 10; the "0.##" format in the invariant
            // culture turns 10 into "10" and 7.5 into "7.5".
            string m10 = (p10 != null ? p10.TenorYears : 10.0).ToString("0.##", Inv);
            string shifterSource = BaseCurveSource(run, currency);

            // The reference returned here is {0} in both shock formulas below; when no point
            // exists the value is passed as null.
            string rate10 = b.Input("alvirio.p.ir.gen.base", Clip(currency + " " + m10 + "-year basic risk-free rate", MaxSumItems),
                (double?)(p10 != null ? p10.BaseRate : null), ExplanationFormat.Rate, shifterSource,
                Regulation.Valuation.RiskFreeRates);

            // upPoint is only non-null when up is non-null, since Nearest returns null for a null
            // series.
            if (upPoint != null && up != null)
            {
                // For an extrapolated point only the resulting rate is shown as an input, because
                // the relative-plus-absolute formula does not produce it.
                if (upPoint.Extrapolated)
                {
                    // Beyond the first smoothing point the curve is extrapolated from the stressed LLFR and UFR, not shocked.
                    b.Input("alvirio.p.ir.gen.up", Clip(currency + " " + m10 + "-year rate after the upward shock", MaxSumItems),
                        (double?)upPoint.ShockedBasicRate, ExplanationFormat.Rate,
                        "Re-extrapolated beyond the first smoothing point from the stressed LLFR and UFR",
                        Regulation.Alvirio.InterestShockReform);
                }
                else
                {
                    // The relative factor and absolute shock become {1} and {2} of the formula
                    // below, formatted as a percent and as a rate respectively.
                    string factorRef = b.Input("alvirio.p.ir.gen.upfactor", Clip("Relative upward shock at " + m10 + " years", MaxSumItems),
                        (double?)upPoint.Factor, ExplanationFormat.Percent, shocksSource, Regulation.Alvirio.InterestShockReform);
                    string absoluteRef = b.Input("alvirio.p.ir.gen.upabs", Clip("Absolute upward shock at " + m10 + " years", MaxSumItems),
                        (double?)upPoint.AbsoluteShock, ExplanationFormat.Rate, shocksSource, Regulation.Alvirio.InterestShockReform);
                    // Worked example: base 3%, relative shock 20%, absolute shock 1% gives 3% ×
                    // 1.2 + 1% = 4.6%. The value shown is the series' own ShockedBasicRate; the
                    // formula only explains it.
                    Derive(b, "alvirio.p.ir.gen.up", Clip(currency + " " + m10 + "-year rate after the upward shock", MaxSumItems),
                        (double?)upPoint.ShockedBasicRate,
                        "{0}*(1+{1})+{2}",
                        new[] { rate10, factorRef, absoluteRef }, ExplanationFormat.Rate,
                        "Rate × (1 + relative shock) + absolute shock",
                        fallbackSource: "Generated upward shocked rate", reference: Regulation.Alvirio.InterestShockReform);
                }
            }
            // Same structure as the upward branch, with an extra floor term.
            if (downPoint != null && down != null)
            {
                // Extrapolated downward points are shown as plain inputs for the same reason as
                // the upward ones.
                if (downPoint.Extrapolated)
                {
                    // Beyond the first smoothing point the curve is extrapolated from the stressed LLFR and UFR, not shocked.
                    b.Input("alvirio.p.ir.gen.down", Clip(currency + " " + m10 + "-year rate after the downward shock", MaxSumItems),
                        (double?)downPoint.ShockedBasicRate, ExplanationFormat.Rate,
                        "Re-extrapolated beyond the first smoothing point from the stressed LLFR and UFR",
                        Regulation.Alvirio.InterestShockReform);
                }
                else
                {
                    // The relative and absolute downward shocks are {1} and {2} of the MAX formula
                    // below.
                    string factorRef = b.Input("alvirio.p.ir.gen.downfactor", Clip("Relative downward shock at " + m10 + " years", MaxSumItems),
                        (double?)downPoint.Factor, ExplanationFormat.Percent, shocksSource, Regulation.Alvirio.InterestShockReform);
                    string absoluteRef = b.Input("alvirio.p.ir.gen.downabs", Clip("Absolute downward shock at " + m10 + " years", MaxSumItems),
                        (double?)downPoint.AbsoluteShock, ExplanationFormat.Rate, shocksSource, Regulation.Alvirio.InterestShockReform);
                    // A missing floor is shown as 0 through GetValueOrDefault, so the formula
                    // always has four references.
                    string floorRef = b.Input("alvirio.p.ir.gen.downfloor", Clip("Floor of the shocked rate at " + m10 + " years", MaxSumItems),
                        (double?)downPoint.Floor.GetValueOrDefault(), ExplanationFormat.Rate, shocksSource, Regulation.Alvirio.InterestShockReform);
                    // Worked example: base 3%, relative 25%, absolute 1%, floor −1.25% gives
                    // max(3% × 0.75 − 1%, −1.25%) = 1.25%. With base 0.5% the shocked value is
                    // −0.625%, so the maximum keeps that value over the lower floor.
                    Derive(b, "alvirio.p.ir.gen.down", Clip(currency + " " + m10 + "-year rate after the downward shock", MaxSumItems),
                        (double?)downPoint.ShockedBasicRate,
                        "MAX({0}*(1-{1})-{2},{3})",
                        new[] { rate10, factorRef, absoluteRef, floorRef }, ExplanationFormat.Rate,
                        "max(rate × (1 − relative shock) − absolute shock, floor)",
                        fallbackSource: "Generated downward shocked rate", reference: Regulation.Alvirio.InterestShockReform);
                }
            }
            // anyCurve is the upward series whenever it exists, so the first smoothing point and
            // the UFR stress are read from it and shown once for both directions.
            b.Input("alvirio.p.ir.gen.fsp", "First smoothing point", (double?)anyCurve.FspYears, ExplanationFormat.Years,
                "Curve data CurrencyParameters (or the run's override): shocks apply up to it; the curve is re-extrapolated beyond it",
                Regulation.Alvirio.InterestShockReform);
            // The stress is shown as a plain number with the unit "bp", not as a rate.
            b.Input("alvirio.p.ir.gen.ufrstress", "Ultimate forward rate stress", (double?)anyCurve.UfrStressBps,
                ExplanationFormat.Number, "Curve data Runs sheet (UfrStressBps): added for the upward shock, deducted for the downward shock",
                Regulation.Alvirio.InterestShockReform, unit: "bp");

            // The stressed UFR, and the LLFR recomputed from the shocked curve.
            string llfrSource = anyCurve.LlfrInputSource.Length > 0
                ? "Recomputed from the shocked market zeros at the LLFR component maturities: " + anyCurve.LlfrInputSource
                : "Recomputed from the shocked rates at the LLFR component maturities of the curve data";
            // The stressed UFR and LLFR are written only for the directions present; both
            // directions use the same llfrSource text, chosen from anyCurve.
            if (up != null)
            {
                // The upward and downward UFR entries have their own keys, so both can appear in
                // one explanation.
                b.Input("alvirio.p.ir.gen.up.ufr", "Stressed ultimate forward rate (upward)",
                    (double?)up.StressedUfr, ExplanationFormat.Rate, "UFR + stress", Regulation.Alvirio.InterestShockReform);
                b.Input("alvirio.p.ir.gen.up.llfr", "Stressed last liquid forward rate (upward, continuous)",
                    (double?)up.StressedLlfr, ExplanationFormat.Rate, llfrSource, Regulation.Alvirio.InterestShockReform);
            }
            // The downward stressed values use the "down" keys and the "UFR − stress" source text.
            if (down != null)
            {
                b.Input("alvirio.p.ir.gen.down.ufr", "Stressed ultimate forward rate (downward)",
                    (double?)down.StressedUfr, ExplanationFormat.Rate, "UFR − stress", Regulation.Alvirio.InterestShockReform);
                b.Input("alvirio.p.ir.gen.down.llfr", "Stressed last liquid forward rate (downward, continuous)",
                    (double?)down.StressedLlfr, ExplanationFormat.Rate, llfrSource, Regulation.Alvirio.InterestShockReform);
            }

            // The generated curve, tenor by tenor; the shock columns stay blank beyond the first smoothing point.
            List<IReadOnlyList<object>> rows = new List<IReadOnlyList<object>>();
            // Rows follow the order of ShockTableTenors; a tenor missing from both series is
            // skipped.
            foreach (double tenor in ShockTableTenors)
            {
                // Tenors are matched within 1e-9 so that floating-point noise in stored tenors
                // still finds the point; the first match in Points is taken.
                AlvirioGeneratedShockPoint u = up == null ? null : up.Points.FirstOrDefault(x => System.Math.Abs(x.TenorYears - tenor) < 1e-9);
                AlvirioGeneratedShockPoint d = down == null ? null : down.Points.FirstOrDefault(x => System.Math.Abs(x.TenorYears - tenor) < 1e-9);
                // A tenor present in only one direction still gets a row, with the other
                // direction's cells left null.
                if (u == null && d == null)
                    continue;
                // The extrapolated flag comes from the up point when present, otherwise from the
                // down point, and it blanks the shock columns of both directions; the shocked
                // rates themselves still appear.
                bool extrapolatedBeyondFsp = (u ?? d).Extrapolated;
                // The nine values are passed in the same order as the nine columns below, and the
                // base rate prefers the up point.
                rows.Add(TableRow(tenor, (u != null ? (double?)u.BaseRate : (d != null ? (double?)d.BaseRate : (double?)null)),
                    extrapolatedBeyondFsp ? (double?)null : u?.Factor,
                    extrapolatedBeyondFsp ? (double?)null : u?.AbsoluteShock,
                    u?.ShockedBasicRate,
                    extrapolatedBeyondFsp ? (double?)null : d?.Factor,
                    extrapolatedBeyondFsp ? (double?)null : d?.AbsoluteShock,
                    extrapolatedBeyondFsp ? (double?)null : d?.Floor,
                    d?.ShockedBasicRate));
            }
            // No table is added when no tenor matched, so an explanation never carries an empty
            // table.
            if (rows.Count > 0)
                b.Table(new ExplanationTable
                {
                    Title = "Generated interest-rate shocks (EU post-reform) — " + currency + " basic risk-free curve",
                    Columns = new[]
                    {
                        new ExplanationTableColumn("Maturity", ExplanationFormat.Years),
                        new ExplanationTableColumn("Base rate", ExplanationFormat.Rate),
                        new ExplanationTableColumn("Relative up", ExplanationFormat.Percent),
                        new ExplanationTableColumn("Absolute up", ExplanationFormat.Rate),
                        new ExplanationTableColumn("Rate after upward shock", ExplanationFormat.Rate),
                        new ExplanationTableColumn("Relative down", ExplanationFormat.Percent),
                        new ExplanationTableColumn("Absolute down", ExplanationFormat.Rate),
                        new ExplanationTableColumn("Floor", ExplanationFormat.Rate),
                        new ExplanationTableColumn("Rate after downward shock", ExplanationFormat.Rate)
                    },
                    Rows = rows,
                    Note = "Shocks of the curve data's InterestRateShocks"
                        + " sheet up to the first smoothing point (" + anyCurve.FspYears + " years); beyond it the curve is "
                        + "re-extrapolated from the stressed last liquid forward rate to the stressed ultimate forward rate (blank shock columns)."
                });
        }

        /// <summary>
        /// All points are sorted by distance to the tenor; OrderBy is stable, so on a tie (9.5 and
        /// 10.5 for 10) the one listed first wins; an empty series gives null.
        /// </summary>
        private static AlvirioGeneratedShockPoint Nearest(AlvirioGeneratedShockSeries series, double tenor)
        {
            return series == null ? null : series.Points.OrderBy(x => System.Math.Abs(x.TenorYears - tenor)).FirstOrDefault();
        }

        /// <summary>
        /// Only the exact text "Scalar parameters" yields the parameter-row wording with the
        /// direction inserted; any other source gets the regulatory table text, and any direction
        /// other than "Up" gets the downward table.
        /// </summary>
        private static string ShockTableSource(string tableSource, string direction)
        {
            if (tableSource == "Scalar parameters")
                return "Scalar parameters: \"AlvirioInterestShock." + direction + ".<years>\" rows, linear between the supplied maturities";
            return direction == "Up"
                ? "Art 166(1) table (70% at 1 year … 26% at 20 years, 20% at 90 years), linear between maturities"
                : "Art 167(1) table (75% at 1 year … 29% at 20 years, 20% at 90 years), linear between maturities";
        }

        /// <summary>
        /// The source of a currency's shocked curves: built by the Curve builder, or generated from the Base curve.
        /// </summary>
        private static void AddShockedCurveSource(ExplanationBuilder b, ExplanationContext context, string currency, string key)
        {
            // A null currency is replaced by an empty string for the curve-build lookups, and only
            // the RFR Up scenario decides whether the shocked curves count as built.
            RunModel run = context.Run;
            if (CurveBuildSelection.IsBuiltSeries(run, run.Regime, currency ?? string.Empty, CurveType.RFR, CurveScenario.Up))
                b.Text(key, "Shocked curves of the currency", "Built by the Curve builder",
                    BuiltShockText(run, new[] { Code(currency) })
                    + " (see the portfolio interest rate risk)", Regulation.Alvirio.InterestShockReform);
            else
            {
                // A run without interest shocks is treated as having none; series are kept only
                // for the run's regime and this currency, and with none nothing is written.
                List<AlvirioGeneratedShockSeries> shocks = (run.AlvirioInterestShocks?.GeneratedSeries
                    ?? new List<AlvirioGeneratedShockSeries>()).Where(x => x.Regime == run.Regime && Same(x.Currency, currency)).ToList();
                if (shocks.Count == 0)
                    return;
                // The wording depends on whether the Base RFR curve itself was built, since the
                // generated shocks start from it.
                string origin = CurveBuildSelection.SolvencyIiOrigin(run, run.Regime, currency ?? string.Empty,
                    CurveType.RFR, CurveScenario.Base) == "Built" ? "Generated from the built Base curve" : "Generated from the Base curve";
                // Only the first matching series supplies the method name quoted in the text.
                b.Text(key, "Shocked curves of the currency", origin,
                    Code(currency) + " Up/Down curves generated with the " + shocks[0].Method
                    + " factors (see the portfolio interest rate risk)", Regulation.Alvirio.InterestShockTables);
            }
        }

        /// <summary>The base risk-free curve: taken from Curves tab, or built by the Curve builder.</summary>
        private static string BaseCurveSource(RunModel run, string currency)
        {
            // Any origin other than "Built" is reported as the Curves tab base curve.
            if (CurveBuildSelection.SolvencyIiOrigin(run, run.Regime, currency, CurveType.RFR, CurveScenario.Base) != "Built")
                return "Curves tab: Base curve";
            // A built origin without a stored outcome still gets a generic builder text instead of
            // details.
            CurveBuildOutcome build = run.CurveBuild?.SolvencyII.Result;
            if (build == null)
                return "Curve builder: built basic risk-free curve";
            // The run id comes from the currency's own settings when available, otherwise from the
            // outcome-level "RunId" value.
            string runId = build.SolvencyIiFor(currency)?.Settings?.RunId ?? build.Value("RunId");
            return "Curve builder: built basic risk-free curve (" + build.Label + "; run " + runId + "; " + build.SourceFile + ")";
        }

        /// <summary>The source of shocked curves built by the Curve builder, per currency.</summary>
        private static string BuiltShockText(RunModel run, IReadOnlyList<string> currencies)
        {
            // The currency codes are joined into one list at the head of the sentence.
            CurveBuildOutcome outcome = run.CurveBuild?.SolvencyII.Result;
            string who = string.Join(", ", currencies);
            // Without a build outcome the text names the currencies only, with no run or file
            // details.
            if (outcome == null)
                return who + " Up/Down curves built by the Curve builder (Delegated Regulation (EU) 2026/269 shocks of the build)";
            // The regulatory-shocks value is appended at the end only when it is not empty.
            string regulatory = outcome.Value("RegulatoryShocks");
            // Run ids of the listed currencies are deduplicated and empty ones dropped; if none
            // remain, the outcome's "RunId" value is used instead.
            string runIds = string.Join(", ", currencies.Select(c => outcome.SolvencyIiFor(c)?.Settings?.RunId).Where(r => !string.IsNullOrEmpty(r)).Distinct());
            return who + " Up/Down curves built by the Curve builder — " + outcome.Label + "; run "
                + (runIds.Length > 0 ? runIds : outcome.Value("RunId")) + "; " + outcome.SourceFile
                + (regulatory.Length == 0 ? string.Empty : "; " + regulatory);
        }

        private static void AddLinkedLiabilityMarketShare(ExplanationBuilder b, LiabilityInput input, ExplanationContext context)
        {
            // The liability is looked up by id in the profile built from the run and its results.
            AlvirioLinkedLiabilityProfile profile = AlvirioLinkedLiabilities.Profile(context.Run, context.Results);
            AlvirioLinkedLiability item = profile.Liabilities.FirstOrDefault(x => Same(x.Id, input.Id));
            // Nothing is explained when the liability has no positive sensitivity and is not in
            // the profile.
            if (input.AlvirioMarketSensitivity <= 0 && item == null)
                return;
            // A non-uniform profile switches to the per-holding explanation and returns here, so
            // the pro rata group below is not written.
            if (!profile.Uniform && item != null)
            {
                AddLinkedLiabilityByHoldings(b, input, context, profile, item);
                return;
            }
            b.Group("Market risks passed through to the liability",
                "The share of the best estimate that moves with the backing assets falls with them under the equity, "
                + "property, spread and currency stresses (simplification: backed pro rata by the whole asset portfolio); "
                + "the portfolio charges are reduced accordingly.");
            // The returned reference is the second factor of the linked-amount formula.
            string sensitivity = b.Input("alvirio.l.link.sensitivity", "Market sensitivity of the best estimate",
                (double?)input.AlvirioMarketSensitivity, ExplanationFormat.Percent,
                "Liabilities tab: \"ALVIRIO_MarketSensitivity\"", Regulation.Alvirio.MarketModule);
            // Without a profile entry or with an inactive profile, a zero linked amount is shown
            // and the group ends there, without a result line.
            if (item == null || !profile.Active)
            {
                b.Input("alvirio.l.link.amount", "Linked best estimate", 0.0, ExplanationFormat.Amount,
                    "No positive best estimate or no assets to follow", Regulation.Alvirio.MarketModule);
                return;
            }
            string bel = b.Input("alvirio.l.link.bel", "Best estimate in reporting currency", (double?)item.Bel,
                ExplanationFormat.Amount, "Valuation of the liability", Regulation.Valuation.BestEstimate);
            // Worked example: best estimate 1,000,000 × sensitivity 40% = 400,000.
            Derive(b, "alvirio.l.link.amount", "Linked best estimate", (double?)item.LinkedAmount, "{0}*{1}",
                new[] { bel, sensitivity }, ExplanationFormat.Amount, "Best estimate × market sensitivity",
                fallbackSource: "Linked best estimate", reference: Regulation.Alvirio.MarketModule);
            // The pass-through share is taken from the profile as computed, not recalculated here.
            string pass = b.Input("alvirio.l.link.pass", "Share of asset losses passed to linked liabilities",
                (double?)profile.PassThrough, ExplanationFormat.Percent,
                "Portfolio: linked liabilities ÷ assets, at most 100% (see the market risk group)", Regulation.Alvirio.MarketModule);
            // The share of this liability is recomputed from the profile and its id, and becomes
            // {4} of the absorbed formula.
            string share = b.Input("alvirio.l.link.share", "This liability's part of the linked total",
                (double?)AlvirioLinkedLiabilities.Share(profile, input.Id), ExplanationFormat.Percent,
                "Linked best estimate ÷ all linked best estimates", Regulation.Alvirio.MarketModule);
            // The asset charges below are summed over all asset results, matching the
            // whole-portfolio pro rata simplification described in the group text.
            List<AssetResult> assets = context.Results.Assets;
            string equityAssets = b.Input("alvirio.l.link.equity.assets", "Equity charges of the assets",
                (double?)assets.Sum(a => a.EquityType1Scr + a.EquityType2Scr), ExplanationFormat.Amount,
                "Sum of the asset type 1 and type 2 equity charges", Regulation.Alvirio.Equity);
            string spreadAssets = b.Input("alvirio.l.link.spread.assets", "Spread charges of the assets",
                (double?)assets.Sum(a => a.SpreadScr), ExplanationFormat.Amount,
                "Sum of the asset spread charges", Regulation.Alvirio.Spread);
            string propertyAssets = b.Input("alvirio.l.link.property.assets", "Property charges of the assets",
                (double?)assets.Sum(a => a.PropertyScr), ExplanationFormat.Amount,
                "Sum of the asset property charges", Regulation.Alvirio.Property);
            // The same three sums are recomputed here for the value. Worked example: charges
            // 500,000 × pass-through 80% × share 25% = 100,000.
            double allCharges = assets.Sum(a => a.EquityType1Scr + a.EquityType2Scr) + assets.Sum(a => a.SpreadScr) + assets.Sum(a => a.PropertyScr);
            string absorbed = b.Calc("alvirio.l.link.absorbed", "Asset charges absorbed by this liability",
                (double?)(allCharges * profile.PassThrough * AlvirioLinkedLiabilities.Share(profile, input.Id)),
                "({0}+{1}+{2})*{3}*{4}", new[] { equityAssets, spreadAssets, propertyAssets, pass, share },
                ExplanationFormat.Amount, "(equity + spread + property charges of the assets) × pass-through share × this liability's part",
                reference: Regulation.Alvirio.MarketModule, note: "Before diversification; the currency sub-module "
                    + "moves the linked share into the currencies of the assets.");
            // The absorbed amount closes the group as its result.
            b.GroupResult(absorbed);
        }

        /// <summary>
        /// The per holding backing: the liability bears the charges of the holdings that back it (marked
        /// holdings or a fund mix); each part of each asset backs at most its own value, shared pro rata
        /// between the linked liabilities.
        /// </summary>
        private static void AddLinkedLiabilityByHoldings(ExplanationBuilder b, LiabilityInput input, ExplanationContext context,
            AlvirioLinkedLiabilityProfile profile, AlvirioLinkedLiability item)
        {
            List<AssetResult> assets = context.Results.Assets;
            // The group text follows the Backing value; any value other than "Fund mix" or "Marked
            // holdings" gets the generic pro rata wording.
            string text = item.Backing == "Fund mix"
                ? "The units fall with the fund they follow: its equity share with the equity holdings and the rest "
                    + "with the other holdings, pro rata, under the equity, property, spread and currency stresses; the portfolio charges are reduced accordingly."
                : item.Backing == "Marked holdings"
                ? "The units fall with the holdings marked with this liability's id (Assets: LinkedLiabilityId"
                    + ") under the equity, property, spread and currency stresses; the portfolio charges are reduced accordingly."
                : "The share of the best estimate that moves with the backing assets falls with them under the equity, "
                + "property, spread and currency stresses; the portfolio charges are reduced accordingly.";
            // Both paths use the same group title, so the liability's explanation reads the same
            // whichever path was taken.
            b.Group("Market risks passed through to the liability", text);
            // A sensitivity that is not above zero (zero, negative or NaN) labels the amount as
            // fund units; otherwise it is labelled as the sensitivity-scaled best estimate.
            if (!(input.AlvirioMarketSensitivity > 0))
                b.Input("alvirio.l.link.amount", "Units of the fund", (double?)item.LinkedAmount, ExplanationFormat.Amount,
                    "The units at the valuation date less the charges they will pay (the amount carried at time 0 of the "
                    + "best estimate), in the reporting currency", Regulation.Valuation.BestEstimate);
            else
                b.Input("alvirio.l.link.amount", "Linked best estimate", (double?)item.LinkedAmount, ExplanationFormat.Amount,
                    "Best estimate × market sensitivity (" + input.AlvirioMarketSensitivity.ToString("P1")
                    + ", Liabilities: \"ALVIRIO_MarketSensitivity\")",
                    Regulation.Alvirio.MarketModule);
            // The effective amount is the linked amount after pro rata sharing, where several
            // liabilities claim more than the backing holdings are worth.
            b.Input("alvirio.l.link.effective", "Linked amount backed by the assets", (double?)item.EffectiveLinkedAmount, ExplanationFormat.Amount,
                "Each part of each asset backs at most its own value; where the linked liabilities ask for more, they share it pro rata",
                Regulation.Alvirio.MarketModule);
            // The equity share is shown only for a fund mix, since it drives the split between
            // equity and other holdings.
            if (item.Backing == "Fund mix")
                b.Input("alvirio.l.link.mix", "Equity share of the fund", (double?)item.EquityShare, ExplanationFormat.Percent,
                    "Liabilities: \"FundEquityShare\"", Regulation.Alvirio.MarketModule);
            // Equity charges use the profile's equity-part offsets, while spread and property
            // charges below use the other-part offsets.
            string equity = b.Input("alvirio.l.link.equity", "Equity charges borne", (double?)profile.EquityOffsetOf(input.Id, assets, a => a.EquityType1Scr + a.EquityType2Scr), ExplanationFormat.Amount,
                "Σ over the backing holdings of the share of their equity part × their type 1 and type 2 equity charges", Regulation.Alvirio.Equity);
            string spread = b.Input("alvirio.l.link.spread", "Spread charges borne", (double?)profile.OtherOffsetOf(input.Id, assets, a => a.SpreadScr), ExplanationFormat.Amount,
                "Σ over the backing holdings of the share of their other part × their spread charge", Regulation.Alvirio.Spread);
            string property = b.Input("alvirio.l.link.property", "Property charges borne", (double?)profile.OtherOffsetOf(input.Id, assets, a => a.PropertyScr), ExplanationFormat.Amount,
                "Σ over the backing holdings of the share of their other part × their property charge", Regulation.Alvirio.Property);
            // Unlike the pro rata path, no pass-through share or liability share is applied: the
            // offsets already hold this liability's part, so the result is their plain sum.
            string absorbed = b.Calc("alvirio.l.link.absorbed", "Asset charges absorbed by this liability",
                (double?)(profile.EquityOffsetOf(input.Id, assets, a => a.EquityType1Scr + a.EquityType2Scr)
                    + profile.OtherOffsetOf(input.Id, assets, a => a.SpreadScr)
                    + profile.OtherOffsetOf(input.Id, assets, a => a.PropertyScr)),
                "{0}+{1}+{2}", new[] { equity, spread, property }, ExplanationFormat.Amount,
                "equity + spread + property charges borne by the liability", reference: Regulation.Alvirio.MarketModule,
                note: "Before diversification; the currency sub-module moves the linked amount into the currencies of the backing holdings.");
            // The summed charges close the group, like the pro rata path does.
            b.GroupResult(absorbed);
        }
        #endregion
    }
}
