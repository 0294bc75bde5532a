/*
 * Turns one holding's ICS result row into explanation entries for its equity, real estate and
 * currency charges, each in its own group on the shared ExplanationBuilder. Each section reads the
 * displayed total first and, if it is masked, writes blank entries and stops. Otherwise it takes
 * the first matching case: fund look-through, holding not exposed to this risk, or the full chain
 * of inputs and derivations. Entries are keyed by ids such as "ics.eq.stress", and Derive names
 * earlier ids as operands, so inputs must be added before the derivations that cite them.
 * CurrencyStress resolves a currency's stress from the run's stress table, both for a single
 * holding and for each foreign look-through row.
 */
using MimeNo.Engine.Ics;
using MimeNo.Models;

namespace MimeNo.Engine.Explanations;

/// <summary>Narratives for IcsResults and IcsPortfolioResults, built from the calculation's own cells.</summary>
public sealed partial class IcsExplainer : IItemExplainer, ICellExplainer
{
    /// <summary>
    /// Builds the equity group from the row's masked cells. The classification input only decides
    /// which source text is shown. noDampenerBasis, when set, names a basis whose level stress
    /// skips the dampener, and basis carries the phase-in settings. Every path ends by naming
    /// "ics.eq.charge" as the group result.
    /// </summary>
    private static void AddAssetEquity(ExplanationBuilder b, IcsAssetChargeResult row, IcsAssetClassificationInput classification, bool nadOnInfrastructure, string noDampenerBasis = null, IcsBasis basis = null)
    {
        b.Group("Equity risk", "Loss when the equity price falls by the ICS level stress, plus any loss from higher implied volatility.");
        // The values are read through IcsDisplayMask rather than straight from the row, so a value
        // hidden for display stays hidden in the narrative; only the total decides whether the
        // whole section is blanked.
        double? dampener = IcsDisplayMask.Value(row, "EquityNeutralAdjustedDampener");
        double? stress = IcsDisplayMask.Value(row, "EquityLevelStress");
        double? level = IcsDisplayMask.Value(row, "EquityLevelCharge");
        double? vol = IcsDisplayMask.Value(row, "EquityVolatilityCharge");
        double? volStress = IcsDisplayMask.Value(row, "EquityVolatilityStress");
        double? total = IcsDisplayMask.Value(row, "EquityCharge");
        if (!total.HasValue)
        {
            // The same reason text, combined with the row's coverage note, is reused for all five
            // blank entries so that they read consistently.
            string na = Reason("Not shown: the equity calculation for this holding is incomplete.", row.CoverageNote);
            Blank(b, "ics.eq.nad", "Neutral adjusted dampener", na, ["EquityNeutralAdjustedDampener"], ExplanationFormat.Percent, Regulation.Ics.EquityNad);
            Blank(b, "ics.eq.stress", "Equity level stress", na, ["EquityLevelStress"], ExplanationFormat.Percent, Regulation.Ics.EquityLevel);
            Blank(b, "ics.eq.level", "Equity level loss", na, EquityLevelCells, ExplanationFormat.Amount, Regulation.Ics.EquityLevel);
            Blank(b, "ics.eq.vol", "Equity volatility loss", na, EquityVolatilityCells, ExplanationFormat.Amount, Regulation.Ics.EquityVolatility);
            Blank(b, "ics.eq.charge", "Equity charge", na, EquityChargeCells, ExplanationFormat.Amount, Regulation.Ics.EquityAggregation);
            b.GroupResult("ics.eq.charge");
            return;
        }

        // Any look-through charge rows mark the holding as a fund whose figures are sums over its
        // owned underlying holdings.
        bool lookThrough = row.LookThroughCharges.Count > 0;
        // A holding counts as non-equity only when none of the following hold: look-through rows,
        // a segment that IsNone rejects, a nonzero exposure, a nonzero level charge or a nonzero
        // volatility charge. In that case the entries are shown with their (normally zero) values
        // and a not-applicable note.
        if (!(lookThrough || !IsNone(row.EquitySegment) || row.EquityExposure != 0 || row.EquityLevelCharge != 0 || row.EquityVolatilityCharge != 0))
        {
            b.Input("ics.eq.nad", "Neutral adjusted dampener", dampener, ExplanationFormat.Percent, "Not an equity holding: no equity stress applies", Regulation.Ics.EquityNad, cells: ["EquityNeutralAdjustedDampener"]);
            b.Input("ics.eq.stress", "Equity level stress", stress, ExplanationFormat.Percent, "Not an equity holding: no equity stress applies", Regulation.Ics.EquityLevel, cells: ["EquityLevelStress"]);
            b.Input("ics.eq.level", "Equity level loss", level, ExplanationFormat.Amount, "Not an equity holding: no equity stress applies", Regulation.Ics.EquityLevel, cells: EquityLevelCells);
            b.Input("ics.eq.vol", "Equity volatility loss", vol, ExplanationFormat.Amount, "Not an equity holding: no equity stress applies", Regulation.Ics.EquityVolatility, cells: EquityVolatilityCells);
            // The charge is still derived as level + volatility, so even a non-equity holding
            // shows how its zero total is formed.
            Derive(b, "ics.eq.charge", "Equity charge", total, "{0}+{1}", ["ics.eq.level", "ics.eq.vol"], ExplanationFormat.Amount, "Level loss + volatility loss", "Equity charge from the ICS calculation", Regulation.Ics.EquityAggregation, EquityChargeCells);
            b.GroupResult("ics.eq.charge");
            return;
        }

        // For a fund, the dampener and stress cells are listed but described as unused, because
        // the losses come from the underlying holdings.
        if (lookThrough)
        {
            b.Input("ics.eq.nad", "Neutral adjusted dampener", dampener, ExplanationFormat.Percent, "Not used for a fund: each owned underlying holding uses its own stress", Regulation.Ics.EquityNad, cells: ["EquityNeutralAdjustedDampener"]);
            b.Input("ics.eq.stress", "Equity level stress", stress, ExplanationFormat.Percent, "Not used for a fund: each owned underlying holding uses its own stress", Regulation.Ics.EquityLevel, cells: ["EquityLevelStress"]);
            b.Input("ics.eq.level", "Equity level loss", level, ExplanationFormat.Amount, "Sum of the owned underlying holdings' equity level losses (fund look-through table)", Regulation.Ics.LookThrough, cells: EquityLevelCells);
            b.Input("ics.eq.vol", "Equity volatility loss", vol, ExplanationFormat.Amount, "Sum of the owned underlying holdings' volatility losses (fund look-through table)", Regulation.Ics.LookThrough, cells: EquityVolatilityCells);
            Derive(b, "ics.eq.charge", "Equity charge", total, "{0}+{1}", ["ics.eq.level", "ics.eq.vol"], ExplanationFormat.Amount, "Level loss + volatility loss", "Equity charge from the ICS calculation", Regulation.Ics.EquityAggregation, EquityChargeCells, "Item amount before the Table 19 aggregation across equity categories.");
            b.GroupResult("ics.eq.charge");
            return;
        }

        string listing = string.IsNullOrWhiteSpace(row.EquityListingMarket) ? string.Empty : "listing market " + row.EquityListingMarket.Trim() + (string.IsNullOrWhiteSpace(row.EquityMarketClass) ? string.Empty : " (" + row.EquityMarketClass.ToLowerInvariant() + ")");
        b.Text("ics.eq.segment", "Equity category", SegmentWords(row.EquitySegment), listing.Length == 0 ? "ICS asset classifications: EquityCategory" : "ICS asset classifications: EquityCategory and " + listing, Regulation.Ics.EquityClassification);
        b.Input("ics.eq.exposure", "Equity exposure", row.EquityExposure, ExplanationFormat.Amount, classification != null && classification.EquityExposure != null ? "ICS asset classifications: EquityExposure" : "Base value of the holding (no separate equity exposure supplied)", Regulation.Ics.EquityLevel);

        bool hybrid = row.EquitySegment.Equals("Hybrid debt / preference shares", StringComparison.OrdinalIgnoreCase);
        bool twShare = basis != null && basis.TaiwanEquity && IcsBasis.IsTaiwanMarket(row.EquityListingMarket) && row.EquitySegment.Equals("Developed listed", StringComparison.OrdinalIgnoreCase);
        if (twShare && basis.EquityRealEstatePhaseIn < 1)
        {
            bool otc = IcsBasis.IsTaiwanOtcMarket(row.EquityListingMarket);
            // The starting stress depends on the listing market: 30% for the OTC market and 21.65%
            // otherwise.
            b.Input("ics.eq.start", "2026 starting stress", otc ? 0.30 : 0.2165, ExplanationFormat.Percent, otc ? "TW-ICS phase-in: Taiwan OTC (TPEx) equity starts at 30% in 2026" : "TW-ICS phase-in: Taiwan listed (TWSE) equity starts at 21.65% in 2026", Regulation.Ics.EquityLevel);
            b.Input("ics.eq.base", "TW-ICS stress before the dampener", IcsCalibration2024.EquityLevelStress(row.EquitySegment), ExplanationFormat.Percent, "TW-ICS stress for Taiwan listed equity (developed, 35%)", Regulation.Ics.EquityLevel);
            AddNad(b, dampener, classification);
            b.Input("ics.eq.phase", "Phase-in share", basis.EquityRealEstatePhaseIn, ExplanationFormat.Percent, "TW-ICS equity and real estate phase-in: (valuation year − 2026) ÷ 15 (TWICSTransitionalEquityRealEstate)", Regulation.Ics.EquityLevel);
            // Worked example: a start of 21.65%, a base of 35%, a dampener of 1.5% and a share of
            // 0.2 give 21.65% + (36.5% − 21.65%) × 0.2 = 24.62%. The value shown is the row's own
            // stress cell; the formula only explains it.
            Derive(b, "ics.eq.stress", "Equity level stress", stress, "{0}+({1}+{2}-{0})*{3}", ["ics.eq.start", "ics.eq.base", "ics.eq.nad", "ics.eq.phase"], ExplanationFormat.Percent, "Starting stress + (TW-ICS stress + dampener − starting stress) × phase-in share", "Equity level stress applied (TW-ICS phase-in)", Regulation.Ics.EquityLevel, ["EquityLevelStress"]);
        }
        else if (!hybrid && noDampenerBasis == null && IcsCalibration2024.IsNadEligible(row.EquitySegment, nadOnInfrastructure))
        {
            b.Input("ics.eq.base", "Level stress before the dampener", IcsCalibration2024.EquityLevelStress(row.EquitySegment), ExplanationFormat.Percent, twShare ? "TW-ICS stress for Taiwan listed equity (developed, 35%)" : "Table 17 stress for " + SegmentWords(row.EquitySegment).ToLowerInvariant() + " equity", Regulation.Ics.EquityLevel);
            AddNad(b, dampener, classification);
            // For example, a 30% base with a −10% dampener gives 20%. A 5% base with the same
            // dampener is floored at 0 rather than going to −5%.
            Derive(b, "ics.eq.stress", "Equity level stress", stress, "MAX(0,{0}+{1})", ["ics.eq.base", "ics.eq.nad"], ExplanationFormat.Percent, "Table 17 stress + dampener, not below zero", "Equity level stress applied (Table 17 after the dampener)", Regulation.Ics.EquityLevel, ["EquityLevelStress"]);
        }
        else
        {
            bool infra = row.EquitySegment.Equals("Developed infrastructure", StringComparison.OrdinalIgnoreCase) || row.EquitySegment.Equals("Emerging infrastructure", StringComparison.OrdinalIgnoreCase);
            // The note is chosen in order: a named no-dampener basis (unless hybrid), then
            // infrastructure segments, then a generic not-applied text.
            b.Input("ics.eq.nad", "Neutral adjusted dampener", dampener, ExplanationFormat.Percent, noDampenerBasis != null && !hybrid ? "Not applied on the " + noDampenerBasis + " basis: its equity level stress has no dampener" : infra ? "Not applied to infrastructure equity: the dampener applies to listed and other equity (Settings ICSNadOnInfrastructureEquity to change)" : "Not applied to this equity category", Regulation.Ics.EquityNad, cells: ["EquityNeutralAdjustedDampener"]);
            b.Input("ics.eq.stress", "Equity level stress", stress, ExplanationFormat.Percent, hybrid ? "Table 17 stress for hybrid debt and preference shares by ICS rating category (" + row.RatingCategoryDisplay + ")" : "Table 17 stress for this equity category", Regulation.Ics.EquityLevel, cells: ["EquityLevelStress"]);
        }

        // References "ics.eq.stress", which every branch above defines, either as a derivation or
        // as a plain input.
        Derive(b, "ics.eq.level", "Equity level loss", level, "MAX(0,{0}*{1})", ["ics.eq.exposure", "ics.eq.stress"], ExplanationFormat.Amount, "Exposure × level stress", "Equity level loss from the ICS calculation", Regulation.Ics.EquityLevel, EquityLevelCells);

        // The volatility increase is listed only when it is present and nonzero; no derivation
        // below cites it.
        if (volStress is double shock && shock != 0)
        {
            b.Input("ics.eq.volstress", "Implied volatility increase", shock, ExplanationFormat.Percent, "Table 18 absolute increase for the holding's remaining maturity", Regulation.Ics.EquityVolatility);
        }

        // The volatility loss is supplied directly, not computed here. Its source text depends on
        // whether the classification input carried an EquityVolatilityCharge.
        b.Input("ics.eq.vol", "Equity volatility loss", vol, ExplanationFormat.Amount, classification != null && classification.EquityVolatilityCharge != null ? "ICS asset classifications: EquityVolatilityCharge (loss under the implied volatility increase)" : "No implied-volatility sensitivity is modelled for this holding", Regulation.Ics.EquityVolatility, cells: EquityVolatilityCells);

        Derive(b, "ics.eq.charge", "Equity charge", total, "{0}+{1}", ["ics.eq.level", "ics.eq.vol"], ExplanationFormat.Amount, "Level loss + volatility loss", "Equity charge from the ICS calculation", Regulation.Ics.EquityAggregation, EquityChargeCells, "Item amount before the Table 19 aggregation across equity categories.");
        b.GroupResult("ics.eq.charge");
    }

    /// <summary>
    /// Adds the "ics.eq.nad" entry. It is derived from the index inputs only when no explicit
    /// dampener was supplied and both the current and the three-year average index are present;
    /// otherwise it is shown as a plain input.
    /// </summary>
    private static void AddNad(ExplanationBuilder b, double? nad, IcsAssetClassificationInput classification)
    {
        // An explicitly supplied dampener takes precedence: when NeutralAdjustedDampener is set,
        // the index values are ignored even if present.
        if (classification?.NeutralAdjustedDampener is null && classification?.EquityCurrentIndex is double current && classification.EquityThreeYearAverageIndex is double average)
        {
            b.Input("ics.eq.index", "Current equity index", current, ExplanationFormat.Number, "ICS asset classifications: EquityCurrentIndex");
            b.Input("ics.eq.average", "Three-year average index", average, ExplanationFormat.Number, "ICS asset classifications: EquityThreeYearAverageIndex");
            // Example: a current index of 110 against an average of 100 gives 0.5 × (0.10 − 0.07)
            // = 1.5%. A current index of 130 gives 0.5 × 0.23 = 11.5%, which is capped at 10%.
            Derive(b, "ics.eq.nad", "Neutral adjusted dampener", nad, "MAX(-0.1,MIN(0.1,0.5*(({0}-{1})/{1}-0.07)))", ["ics.eq.index", "ics.eq.average"], ExplanationFormat.Percent, "50% × (current ÷ average − 1 − 7%), between −10% and +10%", "Dampener from the ICS equity calculation", Regulation.Ics.EquityNad, ["EquityNeutralAdjustedDampener"]);
            return;
        }

        // With no classification input and no dampener, the note says zero is used. The value
        // shown is still whatever the masked cell holds.
        b.Input("ics.eq.nad", "Neutral adjusted dampener", nad, ExplanationFormat.Percent, classification != null && classification.NeutralAdjustedDampener != null ? "ICS asset classifications: NeutralAdjustedDampener" : "No dampener inputs supplied: zero is used", Regulation.Ics.EquityNad, cells: ["EquityNeutralAdjustedDampener"]);
    }

    /// <summary>
    /// Builds the real estate group. The case order is: masked total, fund look-through,
    /// non-property holding, then exposure × stress.
    /// </summary>
    private static void AddAssetRealEstate(ExplanationBuilder b, IcsAssetChargeResult row, AssetInput input, IcsAssetClassificationInput classification, IcsBasis basis = null)
    {
        b.Group("Real estate risk", "Loss when the value of the real estate exposure falls by 25%.");
        double? total = IcsDisplayMask.Value(row, "RealEstateCharge");
        if (!total.HasValue)
        {
            Blank(b, "ics.re.charge", "Real estate charge", Reason("Not shown: the real estate calculation for this holding is incomplete.", row.CoverageNote), RealEstateCells, ExplanationFormat.Amount, Regulation.Ics.RealEstate);
            b.GroupResult("ics.re.charge");
            return;
        }

        if (row.LookThroughCharges.Count > 0)
        {
            b.Input("ics.re.charge", "Real estate charge", total, ExplanationFormat.Amount, "Sum of the owned underlying holdings' real estate losses (fund look-through table)", Regulation.Ics.RealEstate, cells: RealEstateCells);
            b.GroupResult("ics.re.charge");
            return;
        }

        // A holding counts as real estate if its classification gives a RealEstateExposure, or its
        // asset class contains "property" in any letter case.
        bool realEstate = classification?.RealEstateExposure != null || (input != null && input.AssetClass.Contains("property", StringComparison.OrdinalIgnoreCase));
        // A row flagged NoLookThroughEquityApplied is described as carrying no property stress,
        // even when it is classed as property.
        if (!realEstate || row.NoLookThroughEquityApplied)
        {
            b.Input("ics.re.charge", "Real estate charge", total, ExplanationFormat.Amount, "Not a real estate holding: no property stress applies", Regulation.Ics.RealEstate, cells: RealEstateCells);
            b.GroupResult("ics.re.charge");
            return;
        }

        double exposure = classification?.RealEstateExposure ?? row.BaseValue;
        // A NaN, infinite or negative exposure is shown as 0, so the displayed operand is never
        // negative or undefined.
        exposure = double.IsFinite(exposure) && exposure >= 0 ? exposure : 0;
        b.Input("ics.re.exposure", "Real estate exposure", exposure, ExplanationFormat.Amount, classification != null && classification.RealEstateExposure != null ? "ICS asset classifications: RealEstateExposure" : "Base value of the holding", Regulation.Ics.RealEstate);

        // Without a basis, the stress defaults to 25%.
        double stress = basis?.RealEstateStress ?? 0.25;
        // The note depends on the basis. A Taiwan basis still in phase-in reports progress as a
        // percentage, for example a share of 0.2 shows "20% of the way". A completed phase-in
        // reports 15%, and the ICS case reports 25%.
        b.Input("ics.re.stress", "Real estate stress", stress, ExplanationFormat.Percent, basis != null && basis.TaiwanEquity ? basis.EquityRealEstatePhaseIn < 1 ? "TW-ICS real estate stress: 7.81% in 2026 moving to 15% by 2041 (" + basis.EquityRealEstatePhaseIn.ToString("0.#%", Invariant) + " of the way)" : "TW-ICS real estate stress: 15% fall in value" : "ICS real estate stress: 25% fall in value", Regulation.Ics.RealEstate);
        // The format "0.##%" prints 0.0781 as "7.81%" and 0.25 as "25%", so the formula label
        // matches the stress entry.
        Derive(b, "ics.re.charge", "Real estate charge", total, "{0}*{1}", ["ics.re.exposure", "ics.re.stress"], ExplanationFormat.Amount, "Exposure × " + stress.ToString("0.##%", Invariant), "Real estate charge from the ICS calculation", Regulation.Ics.RealEstate, RealEstateCells, "Liabilities' sensitivity to property prices is assessed separately at portfolio level (L2-229(e)).");
        b.GroupResult("ics.re.charge");
    }

    /// <summary>
    /// Builds the currency group. Only holdings in a currency other than the reporting currency get
    /// a stress, and the reporting currency comes from context.Run.
    /// </summary>
    private static void AddAssetCurrency(ExplanationBuilder b, IcsAssetChargeResult row, AssetInput input, ExplanationContext context)
    {
        b.Group("Currency risk", "Loss when the holding's currency falls against the reporting currency by the ICS currency stress.");
        double? total = IcsDisplayMask.Value(row, "CurrencyCharge");
        if (!total.HasValue)
        {
            Blank(b, "ics.fx.charge", "Currency charge", Reason("Not shown: the currency calculation for this holding is incomplete.", row.CoverageNote), CurrencyCells, ExplanationFormat.Amount, Regulation.Ics.Currency);
            b.GroupResult("ics.fx.charge");
            return;
        }

        if (row.LookThroughCharges.Count > 0)
        {
            // Look-through rows already in the reporting currency are left out of the table,
            // matching the table note.
            List<IcsLookThroughChargeRow> foreign = row.LookThroughCharges.Where(x => !Same(x.Currency, context.Run.ReportingCurrency)).ToList();
            // At most 200 foreign rows are listed. Each row's loss is recomputed as |owned
            // exposure| × stress, so a short exposure of −50 at 60% shows a loss of 30.
            b.Table(new ExplanationTable { Title = "Currency losses of the owned underlying holdings", Columns = [new("Holding", ExplanationFormat.Text), new("Currency", ExplanationFormat.Text), new("Owned exposure", ExplanationFormat.Amount, b.Currency), new("Currency stress", ExplanationFormat.Percent), new("Loss", ExplanationFormat.Amount, b.Currency)], Rows = foreign.Take(200).Select(x => { double stress = CurrencyStress(context.Run, x.Currency).Stress; return (IReadOnlyList<object>)new object[] { x.UnderlyingAssetId, x.Currency, x.Exposure, stress, Math.Abs(x.Exposure) * stress }; }).ToList(), Note = "Holdings in the reporting currency have no currency loss." });
            b.Input("ics.fx.charge", "Currency charge", total, ExplanationFormat.Amount, "Sum over the owned underlying holdings in foreign currencies: owned exposure × currency stress (table)", Regulation.Ics.Currency, note: "Gross item loss; the portfolio nets long and short positions per currency first.", cells: CurrencyCells);
            b.GroupResult("ics.fx.charge");
            return;
        }

        // A null or blank currency is treated like the reporting currency, so no stress entry is
        // added.
        string currency = input?.Currency ?? string.Empty;
        if (string.IsNullOrWhiteSpace(currency) || Same(currency, context.Run.ReportingCurrency))
        {
            b.Input("ics.fx.charge", "Currency charge", total, ExplanationFormat.Amount, "Held in the reporting currency (" + b.Currency + "): no currency stress applies", Regulation.Ics.Currency, cells: CurrencyCells);
            b.GroupResult("ics.fx.charge");
            return;
        }

        (double stress, string source) = CurrencyStress(context.Run, currency);
        b.Input("ics.fx.stress", "Currency stress for " + currency.Trim().ToUpperInvariant(), stress, ExplanationFormat.Percent, source, Regulation.Ics.Currency);
        // The derivation cites "ics.base" as its first operand, and that id is not added in this
        // method.
        Derive(b, "ics.fx.charge", "Currency charge", total, "ABS({0})*{1}", ["ics.base", "ics.fx.stress"], ExplanationFormat.Amount, "Absolute base value × currency stress", "Currency charge from the ICS calculation", Regulation.Ics.Currency, CurrencyCells, "Gross item loss; the portfolio nets long and short positions per currency first.");
        b.GroupResult("ics.fx.charge");
    }

    /// <summary>
    /// Returns the stress for a foreign currency together with a source description. The fallback
    /// of 60% is used when the lookup finds no row, more than one row, or an invalid row.
    /// </summary>
    private static (double Stress, string Source) CurrencyStress(RunModel run, string currency)
    {
        string shown = (currency ?? string.Empty).Trim().ToUpperInvariant();
        // A row matches when its foreign currency equals the requested one, ignoring case, and its
        // reporting currency is either blank or equal to the run's reporting currency.
        List<IcsCurrencyStressInput> matching = run.IcsCurrencyStresses.Where(x => (string.IsNullOrWhiteSpace(x.ReportingCurrency) || x.ReportingCurrency.Equals(run.ReportingCurrency, StringComparison.OrdinalIgnoreCase)) && x.ForeignCurrency.Equals(currency, StringComparison.OrdinalIgnoreCase)).ToList();
        // Ambiguity is not resolved by preference. For example, one row with a blank reporting
        // currency and one naming the run's currency give two matches, and the 60% default is
        // used.
        if (matching.Count != 1)
        {
            return (0.60, matching.Count == 0 ? "No " + shown + " row on the ICS currency stresses tab: the default 60% stress applies" : "More than one " + shown + " row on the ICS currency stresses tab: the default 60% stress applies");
        }

        IcsCurrencyStressInput row = matching[0];
        // A NaN, infinite or negative stress is rejected; a stress of zero is accepted.
        if (!double.IsFinite(row.Stress) || row.Stress < 0)
        {
            return (0.60, "The " + shown + " stress on the ICS currency stresses tab is not valid: the default 60% stress applies");
        }

        // The source names both currencies in upper case and appends the row's recorded source,
        // passed through Plain, or "(no source recorded)" when it is blank.
        return (row.Stress, "ICS currency stresses tab: " + shown + " against " + run.ReportingCurrency.Trim().ToUpperInvariant() + (string.IsNullOrWhiteSpace(row.Source) ? " (no source recorded)" : " (" + Plain(row.Source) + ")"));
    }
}
