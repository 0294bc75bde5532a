/*
 * Assembles one synthetic RegulatoryCurveData set that several regulatory curve builders read.
 * Create first adds the raw market quotes: government par yields, swap zero rates, corporate
 * yields and spreads, reference curves and a CNY curve history. It then adds the rating tables and
 * weight sets, and finally one spec per regime and currency that points back at those curves and
 * tables by string id. The id strings are the only link between a spec and its data, so a spec's
 * id must match an id written by a helper. Rates given in percent are stored as decimals; table
 * values stay in basis points.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MimeNo.Engine.CurveBuilding.Regulatory;

/// <summary>
/// Builds the example regulatory curve data: one set of synthetic market data (a 30 June 2026
/// valuation date) serving the Bermuda, LICAT, MCT, NAIC, C-ROSS, LAGIC, HKRBC, SGRBC, SST and SAM
/// calculators.
/// </summary>
public static class RegulatoryCurveDemoData
{
    public const string FileName = "SCR_CurveData_Regulatory_Example.xlsx";
    public const string CnyHistoryId = "CNY_CGB_SPOT";
    public const string ZarNominalCurveId = "ZAR_GOVT_RSERIES";
    public const string ZarRealCurveId = "ZAR_GOVT_CPI";
    public const string SgdGovernmentCurveId = "SGD_SGS";
    public const string UsdGovernmentCurveId = "USD_UST_SPOT";

    public static readonly DateTime ValuationDate = new(2026, 6, 30);

    /// <summary>
    /// Each helper pairs these maturities with its percent array by index. Government and Swap
    /// calls need ten values and Spreads calls need seven; a shorter array throws, and extra values
    /// are ignored.
    /// </summary>
    private static readonly double[] GovernmentMaturities = [0.25, 0.5, 1, 2, 3, 5, 7, 10, 20, 30];
    private static readonly double[] SwapMaturities = [1, 2, 3, 5, 7, 10, 15, 20, 25, 30];
    private static readonly double[] SpreadMaturities = [1, 3, 5, 7, 10, 20, 30];

    /// <summary>
    /// Maturities and latest CNY spot rates are paired by index (twelve each); CnyHistory builds
    /// every day's curve from this pair.
    /// </summary>
    private static readonly double[] CnyMaturities = [0.25, 0.5, 1, 2, 3, 5, 7, 10, 15, 20, 30, 40];
    private static readonly double[] CnyLatestPercent = [1.35, 1.38, 1.42, 1.50, 1.56, 1.64, 1.72, 1.78, 1.92, 2.00, 2.10, 2.15];

    public static RegulatoryCurveData Create()
    {
        var data = new RegulatoryCurveData
        {
            Name = "Example regulatory curve data (synthetic market data, 30 June 2026)",
            Mode = "Illustrative",
            ValuationDate = ValuationDate,
            SourcePath = "Example curve data (Bermuda, LICAT, MCT, NAIC, C-ROSS, LAGIC, HKRBC, SGRBC, SST, SAM; synthetic)",
        };
        // The government curves come first because IndexYields reads them back out of data to
        // build the corporate yield curves.
        Government(data, "CAD_GOC", "CAD", "Government of Canada", [3.93, 3.94, 3.95, 3.97, 4.00, 4.05, 4.13, 4.25, 4.45, 4.47]);
        Government(data, "USD_UST", "USD", "US Treasury (CMT)", [4.33, 4.34, 4.35, 4.38, 4.41, 4.48, 4.60, 4.76, 5.08, 5.14]);
        Government(data, "GBP_GILT", "GBP", "UK gilts", [3.72, 3.73, 3.74, 3.77, 3.80, 3.88, 3.99, 4.15, 4.50, 4.58]);
        Government(data, "EUR_BUND", "EUR", "Government of Germany", [2.72, 2.73, 2.75, 2.78, 2.81, 2.88, 2.99, 3.13, 3.40, 3.46]);
        Government(data, "JPY_JGB", "JPY", "Government of Japan", [1.20, 1.22, 1.25, 1.30, 1.34, 1.42, 1.53, 1.70, 2.10, 2.30]);
        Government(data, "AUD_CGS", "AUD", "Commonwealth Government Securities", [3.60, 3.62, 3.65, 3.70, 3.75, 3.90, 4.05, 4.30, 4.75, 4.90]);
        // Swap rates are stored as annual zero rates rounded to eight decimals, so 4.425 becomes
        // 0.04425.
        Swap(data, "USD_SWAP", "USD", [4.40, 4.425, 4.45, 4.50, 4.58, 4.70, 4.80, 4.90, 4.9167, 4.9333]);
        Swap(data, "GBP_SWAP", "GBP", [3.75, 3.775, 3.80, 3.85, 3.93, 4.05, 4.15, 4.25, 4.2667, 4.2833]);
        Swap(data, "EUR_SWAP", "EUR", [3.15, 3.175, 3.20, 3.25, 3.33, 3.45, 3.55, 3.65, 3.6667, 3.6833]);
        Swap(data, "CAD_SWAP", "CAD", [4.10, 4.125, 4.15, 4.20, 4.28, 4.40, 4.50, 4.60, 4.6167, 4.6333]);
        Swap(data, "JPY_SWAP", "JPY", [1.35, 1.375, 1.40, 1.45, 1.53, 1.65, 1.75, 1.85, 1.8667, 1.8833]);
        Swap(data, "CHF_SWAP", "CHF", [2.75, 2.775, 2.80, 2.85, 2.93, 3.05, 3.15, 3.25, 3.2667, 3.2833]);
        Swap(data, "AUD_SWAP", "AUD", [4.25, 4.275, 4.30, 4.35, 4.43, 4.55, 4.65, 4.75, 4.7667, 4.7833]);
        Swap(data, "NZD_SWAP", "NZD", [4.20, 4.225, 4.25, 4.30, 4.38, 4.50, 4.60, 4.70, 4.7167, 4.7333]);
        // The last argument is a spread in percent added to each CAD_GOC point: at 0.25 years,
        // 3.93 + 0.60 gives a stored yield of 0.0453.
        IndexYields(data, "CAD_CORP_IG", "CAD", "FTSE Canada corporate (illustrative)", "CAD_GOC", [0.60, 0.70, 0.85, 0.90, 0.95, 1.10, 1.25, 1.40, 1.65, 1.70]);
        IndexYields(data, "USD_CORP_IG", "USD", "US investment-grade corporate (illustrative)", "USD_UST", [0.60, 0.70, 0.75, 0.80, 0.85, 0.95, 1.05, 1.15, 1.35, 1.40]);
        Spreads(data, "GBP_CORP_IG", "GBP", "Sterling investment-grade corporate (illustrative)", [0.90, 1.00, 1.10, 1.20, 1.30, 1.50, 1.55]);
        Spreads(data, "EUR_CORP_IG", "EUR", "Euro investment-grade corporate (illustrative)", [0.70, 0.80, 0.90, 1.00, 1.10, 1.30, 1.35]);
        Spreads(data, "JPY_CORP_IG", "JPY", "Yen investment-grade corporate (illustrative)", [0.40, 0.45, 0.50, 0.60, 0.70, 0.80, 0.85]);
        Spreads(data, "CAD_PROVINCIAL", "CAD", "Canadian provincial bonds (illustrative)", [0.30, 0.45, 0.60, 0.70, 0.80, 0.95, 1.00]);
        Spreads(data, "AUD_CORP_A", "AUD", "A-rated Australian corporate bonds (illustrative)", [0.80, 1.00, 1.15, 1.25, 1.40, 1.60, 1.70]);

        // These six maturities are shared by all eight BMA rows below, so each bps array must have
        // six values.
        double[] yearsAndHalf = [1, 3, 5, 7, 10, 15];
        Table(data, "BMA_CORP_SPREADS", "AAA", yearsAndHalf, [35, 40, 45, 50, 55, 60]);
        Table(data, "BMA_CORP_SPREADS", "AA", yearsAndHalf, [45, 55, 62, 70, 78, 85]);
        Table(data, "BMA_CORP_SPREADS", "A", yearsAndHalf, [70, 82, 92, 102, 112, 120]);
        Table(data, "BMA_CORP_SPREADS", "BBB", yearsAndHalf, [110, 125, 140, 152, 165, 175]);
        Table(data, "BMA_DEFAULT_DOWNGRADE", "AAA", yearsAndHalf, [2, 3, 4, 5, 6, 7]);
        Table(data, "BMA_DEFAULT_DOWNGRADE", "AA", yearsAndHalf, [4, 6, 8, 10, 12, 14]);
        Table(data, "BMA_DEFAULT_DOWNGRADE", "A", yearsAndHalf, [10, 13, 16, 19, 22, 25]);
        Table(data, "BMA_DEFAULT_DOWNGRADE", "BBB", yearsAndHalf, [30, 34, 38, 42, 46, 50]);
        // The BMA weights add up to 1.0 (0.05 + 0.20 + 0.40 + 0.35). The Bermuda specs below point
        // to this set.
        Weights(data, "BMA_REPRESENTATIVE", ("AAA", 0.05), ("AA", 0.20), ("A", 0.40), ("BBB", 0.35));

        double[] vm20Years = [1, 2, 3, 5, 7, 10, 20, 30];
        Table(data, "VM20_CURRENT", "AA", vm20Years, [30, 35, 40, 48, 55, 62, 75, 80]);
        Table(data, "VM20_CURRENT", "A", vm20Years, [45, 52, 58, 68, 78, 88, 105, 110]);
        Table(data, "VM20_LONG_TERM", "AA", vm20Years, [50, 58, 64, 73, 80, 88, 100, 105]);
        Table(data, "VM20_LONG_TERM", "A", vm20Years, [70, 80, 88, 99, 108, 118, 132, 138]);
        Table(data, "VM20_BASELINE_DEFAULT", "AA", vm20Years, [1, 2, 3, 4, 5, 6, 8, 9]);
        Table(data, "VM20_BASELINE_DEFAULT", "A", vm20Years, [3, 4, 6, 8, 10, 12, 15, 16]);
        // The NAIC specs point to this equal AA/A weighting and to the three VM20 tables above.
        Weights(data, "VM20_REINVESTMENT", ("AA", 0.5), ("A", 0.5));

        // CHF, AUD and NZD are missing from this map, so their Bermuda specs get an empty
        // GovernmentCurveId. The other five get their government curve.
        var bermudaCurve = new Dictionary<string, string> { ["USD"] = "USD_UST", ["GBP"] = "GBP_GILT", ["EUR"] = "EUR_BUND", ["CAD"] = "CAD_GOC", ["JPY"] = "JPY_JGB" };
        // Every Bermuda spec uses the same parameters and differs only in currency and curve ids.
        // UFR is a decimal (4.2%), while CRA, tolerance and shocks are in basis points.
        foreach (var currency in new[] { "USD", "GBP", "EUR", "CAD", "JPY", "CHF", "AUD", "NZD" })
            data.Bermuda.Add(new BermudaCurveSpec
            {
                Currency = currency, MarketCurveId = currency + "_SWAP",
                GovernmentCurveId = bermudaCurve.GetValueOrDefault(currency, ""), CraBps = 10, LlpYears = 30, Ufr = 0.042,
                ConvergenceYears = 60, MaxMaturityYears = 100, Extrapolation = "BMA", ConvergenceToleranceBps = 1, ShockMethod = "Parallel",
                UpBps = 100, DownBps = 100, SpreadTableId = "BMA_CORP_SPREADS", DefaultCostTableId = "BMA_DEFAULT_DOWNGRADE",
                WeightSetId = "BMA_REPRESENTATIVE", UncertaintyMargin = 0.35, LaMaxYears = 15,
                Source = "Illustrative: the BMA's 2015 method with example market data",
            });

        Licat(data, "Canada", "CAD", "CAD_GOC", "CAD_CORP_IG");
        Licat(data, "United States", "USD", "USD_UST", "USD_CORP_IG");
        Licat(data, "United Kingdom", "GBP", "GBP_GILT", "GBP_CORP_IG");
        Licat(data, "Europe other than UK", "EUR", "EUR_BUND", "EUR_CORP_IG");
        Licat(data, "Japan", "JPY", "JPY_JGB", "JPY_CORP_IG");

        // The fifth argument is the ultimate rate as a decimal. The shared MCT settings (50 bp
        // plus 75% of the spread) are in Mct.
        Mct(data, "CAD", "CAD_GOC", "CAD_CORP_IG", 0.040);
        Mct(data, "USD", "USD_UST", "USD_CORP_IG", 0.0425);
        Mct(data, "GBP", "GBP_GILT", "GBP_CORP_IG", 0.040);
        Mct(data, "EUR", "EUR_BUND", "EUR_CORP_IG", 0.030);
        Mct(data, "JPY", "JPY_JGB", "JPY_CORP_IG", 0.020);

        Naic(data, "USD", "USD_UST", "Illustrative VM-20 tables (replace with the NAIC's published Tables A, F/G and H/I)");
        Naic(data, "GBP", "GBP_GILT", "Illustrative: the VM-20 method applied to gilts with the example spread tables");

        data.Lagic.Add(new LagicCurveSpec { Currency = "AUD", GovernmentCurveId = "AUD_CGS", SpreadCurveId = "AUD_CORP_A",
            Source = "LPS 112 standard illiquidity premium on illustrative CGS yields and A-rated spreads" });
        data.Lagic.Add(new LagicCurveSpec { Currency = "GBP", GovernmentCurveId = "GBP_GILT", SpreadCurveId = "GBP_CORP_IG",
            Source = "Illustrative: the LAGIC method applied to gilts with the sterling investment-grade spread" });

        // HKD swap par rates and USD zero rates are stored under the ids that the HKRBC loop below
        // links to its specs.
        Reference(data, "HKD_HDSW", "HKD", "Swap", "ParAnnual", "Illustrative HKD interest rate swap par rates (the Sch. 4 HDSW tenors)",
            [1, 2, 3, 4, 5, 7, 10, 12, 15], [3.45, 3.38, 3.36, 3.37, 3.40, 3.47, 3.57, 3.63, 3.70]);
        Reference(data, "USD_I111", "USD", "Government", "ZeroAnnual", "Illustrative US government zero coupon rates (the Sch. 4 I111 tenors)",
            [1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 15, 20, 30], [4.40, 4.43, 4.46, 4.50, 4.54, 4.61, 4.68, 4.74, 4.81, 4.87, 5.07, 5.27, 5.33]);
        foreach (var (currency, id) in new[] { ("HKD", "HKD_HDSW"), ("USD", "USD_I111") })
        {
            // The last liquid point, UFR and convergence period come from the builder's own
            // parameters for the currency, so the specs and that builder use the same values.
            var spec = HkRbcRegulatoryCurveBuilder.Specified(currency);
            data.HkRbc.Add(new HkRbcCurveSpec { Currency = currency, ReferenceCurveId = id,
                LastLiquidYears = spec.LastLiquidYears, Ufr = spec.Ufr, ConvergenceYears = spec.ConvergenceYears,
                ConvergenceToleranceBps = 1, MaxMaturityYears = 100, StressedCurves = true, UfrStress = 0.1,
                Source = "Illustrative: Cap. 41R Sch. 4 on " + spec.ReferenceInstruments + ", UFR G.N. 4006 of 2024" });
        }

        Reference(data, SgdGovernmentCurveId, "SGD", "Government", "ParSemiAnnual", "Illustrative Singapore Government Securities par yields (not market quotes)",
            [0.5, 1, 2, 5, 10, 15, 20, 30, 50], [1.50, 1.55, 1.65, 1.85, 2.15, 2.30, 2.40, 2.45, 2.50]);
        Reference(data, UsdGovernmentCurveId, "USD", "Government", "ZeroAnnual", "Illustrative US Treasury zero coupon (spot) rates (not market quotes)",
            [0.5, 1, 2, 3, 5, 7, 10, 15, 20, 30], [3.75, 3.65, 3.55, 3.55, 3.70, 3.90, 4.18, 4.50, 4.80, 4.90]);
        foreach (var (currency, curveId, source) in new[] { ("SGD", SgdGovernmentCurveId, "Singapore Government Securities par yields"), ("USD", UsdGovernmentCurveId, "US Treasury spot rates") })
        {
            // The SGRBC calibration is looked up per currency. The result is used without a check,
            // so only currencies the builder defines can be listed here.
            var calibration = SgRbcRegulatoryCurveBuilder.Parameters(currency)!.Value;
            data.SgRbc.Add(new SgRbcCurveSpec { Currency = currency, GovernmentCurveId = curveId,
                LastLiquidYears = calibration.LastLiquidYears, ConvergencePeriodYears = calibration.ConvergenceYears,
                Ufr = calibration.Ufr, ConvergenceToleranceBps = 0.5, MaxMaturityYears = 100,
                Source = "Illustrative: MAS Notice 133 Appendix 3C on " + source });
        }
        // Each SST currency gets a reference curve made from the built-in continuous rates plus
        // that currency's credit adjustment, and then a spec pointing at it.
        foreach (var currency in SstRegulatoryCurveBuilder.Currencies)
        {
            var parameters = SstRegulatoryCurveBuilder.Parameters(currency);
            var maturities = parameters.Maturities.ToArray();
            // This turns a continuous rate plus a bps adjustment into an annually compounded
            // percent. For example, 0.02 with no adjustment gives (e^0.02 − 1) × 100 ≈ 2.0201,
            // which Reference stores as 0.02020134. The cast to int drops any fractional maturity
            // before the lookup.
            var annualPercent = maturities.Select(maturity => (Math.Exp(MimeNo.Engine.Switzerland.SstCalibration.BuiltInContinuousRate(currency, (int)maturity) + parameters.CreditAdjustmentBps * 0.0001) - 1) * 100).ToArray();
            var id = SstCurveId(currency);
            // CHF is labelled a government curve and the other currencies swap curves. The id must
            // match SstCurveId, which the spec below also uses.
            Reference(data, id, currency, currency == "CHF" ? "Government" : "Swap", "ZeroAnnual", "Illustrative: " + parameters.Data + " implied by FINMA's SST 2026 curve at 31 December 2025", maturities, annualPercent);
            data.Sst.Add(new SstCurveSpec { Currency = currency, MarketCurveId = id,
                MaxMaturityYears = 100, Source = "Illustrative: FINMA, Technische Beschreibung SST-Bilanz 2026 §3.2 (Tables 1 and 2) on " + parameters.Data });
        }
        Reference(data, ZarNominalCurveId, "ZAR", "Government", "ParSemiAnnual", "Illustrative rand government bond (R-series) yields to maturity (not market quotes)",
            [2, 3, 5, 7, 10, 12, 15, 20, 25, 30], [7.45, 7.60, 8.00, 8.40, 9.00, 9.30, 9.70, 10.10, 10.25, 10.30]);
        Reference(data, ZarRealCurveId, "ZAR", "Government (CPI-linked)", "ParSemiAnnual", "Illustrative CPI-linked government bond real yields (not market quotes)",
            [3, 5, 8, 10, 15, 20, 25], [3.70, 4.05, 4.40, 4.55, 4.80, 4.95, 5.00]);
        // The SAM spec takes money-market rates as decimals (ZARONIA 6.95%) and links the nominal
        // and CPI-linked curves added just above it.
        data.Sam.Add(new SamCurveSpec { Currency = "ZAR", ZaroniaRate = 0.0695, Sadr1tRate = 0.069, Rate3M = 0.071, Rate6M = 0.0722, Rate9M = 0.073, Rate12M = 0.0738,
            NominalCurveId = ZarNominalCurveId, RealCurveId = ZarRealCurveId, MaxMaturityYears = 150,
            Source = "Illustrative: the PA Government Bond Curve method on example rand money market rates and bond yields (not market quotes)" });

        // The history is added before the C-ROSS spec that names it. Its 780 days cover the spec's
        // 750-day valuation window.
        data.CurveHistory.Add(CnyHistory());
        data.Cross.Add(new CrossCurveSpec { Currency = "CNY", HistoryCurveId = CnyHistoryId,
            ValuationWindowDays = 750, InterestRiskWindowDays = 60, T1Years = 20, T2Years = 40,
            UltimateRate = 0.045, ValuationPremiumBps = 45, InterestRiskPremiumBps = 45, MaxMaturityYears = 100,
            Source = "Annexes 1 and 3 of 银保监发〔2021〕52号 on a synthetic CGB history (45 bp: most products)" });
        return data;
    }

    /// <summary>
    /// Any currency other than CHF, EUR or USD maps to the GBP id, including an unknown code.
    /// </summary>
    public static string SstCurveId(string currency) => currency switch
    {
        "CHF" => "CHF_SST_GOVT",
        "EUR" => "EUR_SST_SWAP",
        "USD" => "USD_SST_SOFR",
        _ => "GBP_SST_SONIA",
    };

    /// <summary>780 business days of synthetic ChinaBond spot curves: the latest curve with a 130-day
    /// cycle superimposed and a level that walks down to it over the period.</summary>
    private static RegCurveHistory CnyHistory()
    {
        // Walks back day by day from the valuation date and keeps weekdays only. Holidays are not
        // skipped. The valuation date is a Tuesday, so it is included.
        var dates = new List<DateTime>();
        for (var day = ValuationDate; dates.Count < 780; day = day.AddDays(-1))
            if (day.DayOfWeek is not (DayOfWeek.Saturday or DayOfWeek.Sunday))
                dates.Add(day);
        // The dates were collected newest first; reversing them puts them in ascending order, with
        // the valuation date last.
        dates.Reverse();

        var history = new RegCurveHistory { CurveId = CnyHistoryId, Currency = "CNY", QuoteType = "ZeroAnnual",
            Source = "Synthetic ChinaBond CGB spot curves (illustrative)", Maturities = [.. CnyMaturities] };
        for (var index = 0; index < 780; index++)
        {
            // The trend goes from 0 on the first day to 1 on the last. The sine repeats every 130
            // index steps.
            var trend = index / 779.0;
            var cycle = Math.Sin(2 * Math.PI * index / 130);
            // The level is an offset in percentage points. On day 0 it is 0.95. On the last day
            // the trend part is 0 and sin(2π·779/130) ≈ −0.048, so the level is about −0.0024 and
            // the final curve sits about 0.24 bp below CnyLatestPercent.
            var level = 0.95 * (1 - trend) + 0.05 * cycle;
            history.Days.Add(new RegCurveHistoryDay
            {
                Date = dates[index],
                Rates = [.. CnyMaturities.Select((maturity, point) => (double?)Math.Round((CnyLatestPercent[point] + level * (1 - 0.01 * Math.Min(maturity, 20))) / 100, 6))],
            });
        }
        return history;
    }

    /// <summary>
    /// Writes one par semi-annual quote per government maturity. Unlike the other rate helpers, it
    /// stores percent / 100 without rounding.
    /// </summary>
    private static void Government(RegulatoryCurveData data, string id, string currency, string instrument, double[] percent)
    {
        for (var index = 0; index < GovernmentMaturities.Length; index++)
            data.MarketCurves.Add(new RegMarketQuote { CurveId = id, Currency = currency, Instrument = "Government",
                QuoteType = "ParSemiAnnual", MaturityYears = GovernmentMaturities[index], Rate = percent[index] / 100, Source = "Illustrative " + instrument + " par yields" });
    }

    /// <summary>
    /// Writes a curve whose maturities, quote type and instrument label are supplied by the caller.
    /// The percent array must be at least as long as the maturities array.
    /// </summary>
    private static void Reference(RegulatoryCurveData data, string id, string currency, string instrument, string quoteType,
        string source, double[] maturities, double[] percent)
    {
        for (var index = 0; index < maturities.Length; index++)
            data.MarketCurves.Add(new RegMarketQuote { CurveId = id, Currency = currency, Instrument = instrument,
                QuoteType = quoteType, MaturityYears = maturities[index], Rate = Math.Round(percent[index] / 100, 8), Source = source });
    }

    private static void Swap(RegulatoryCurveData data, string id, string currency, double[] percent)
    {
        for (var index = 0; index < SwapMaturities.Length; index++)
            data.MarketCurves.Add(new RegMarketQuote { CurveId = id, Currency = currency, Instrument = "Swap",
                QuoteType = "ZeroAnnual", MaturityYears = SwapMaturities[index], Rate = Math.Round(percent[index] / 100, 8), Source = "Example workbooks' market swap curve" });
    }

    private static void IndexYields(RegulatoryCurveData data, string id, string currency, string instrument,
        string governmentId, double[] spreadPercent)
    {
        // The maturities and base yields are read back from the government quotes already in data.
        // spreadPercent is indexed by the same position, so it needs at least as many entries as
        // that curve has points.
        var maturities = data.Curve(governmentId);
        for (var index = 0; index < maturities.Count; index++)
            data.MarketCurves.Add(new RegMarketQuote { CurveId = id, Currency = currency, Instrument = "Corporate",
                QuoteType = "ParSemiAnnual", MaturityYears = maturities[index].MaturityYears,
                Rate = Math.Round(maturities[index].Rate + spreadPercent[index] / 100, 8), Source = "Illustrative " + instrument + " par yields" });
    }

    private static void Spreads(RegulatoryCurveData data, string id, string currency, string instrument, double[] percent)
    {
        for (var index = 0; index < SpreadMaturities.Length; index++)
            data.MarketCurves.Add(new RegMarketQuote { CurveId = id, Currency = currency,
                Instrument = instrument.StartsWith("Canadian provincial", StringComparison.Ordinal) ? "Provincial" : "Corporate",
                QuoteType = "Spread", MaturityYears = SpreadMaturities[index], Rate = percent[index] / 100, Source = instrument + " spreads over government" });
    }

    private static void Table(RegulatoryCurveData data, string id, string rating, double[] maturities, double[] bps)
    {
        // Adds one row per maturity, keyed by table id, rating and maturity, with the value left
        // in basis points.
        for (var index = 0; index < maturities.Length; index++)
            data.SpreadTables.Add(new RegTableValue { TableId = id, Rating = rating, MaturityYears = maturities[index], ValueBps = bps[index], Source = "Illustrative" });
    }

    private static void Weights(RegulatoryCurveData data, string id, params (string Rating, double Weight)[] weights)
    {
        // Adds each (rating, weight) pair in the order given, without checking that the weights
        // add up to 1.
        foreach (var (rating, weight) in weights) data.Weights.Add(new RegWeight { WeightSetId = id, Rating = rating, Weight = weight });
    }

    /// <summary>
    /// Every LICAT spec is capped at a 30-year maximum maturity. The caller gives the region and
    /// the government and spread curve ids.
    /// </summary>
    private static void Licat(RegulatoryCurveData data, string region, string currency, string government, string index)
        => data.Licat.Add(new LicatCurveSpec { Region = region, Currency = currency, GovernmentCurveId = government, SpreadCurveId = index,
            MaxMaturityYears = 30, Source = "Illustrative: LICAT 2025 5.1.1 with example market data" });

    /// <summary>
    /// Only the currency, curve ids and ultimate rate change between calls. The 30-year last
    /// observable point, 70-year ultimate point, 75% spread share, 50 bp constant and 80 bp
    /// ultimate premium are the same for every MCT spec.
    /// </summary>
    private static void Mct(RegulatoryCurveData data, string currency, string government, string spread, double ultimate)
        => data.Mct.Add(new MctCurveSpec { Currency = currency, GovernmentCurveId = government, LastObservableYears = 30, UltimateRate = ultimate,
            UltimateYears = 70, Liquidity = "Illiquid", SpreadCurveId = spread, SpreadShare = 0.75, ConstantBps = 50,
            UltimatePremiumBps = 80, MaxMaturityYears = 100, Source = "Illustrative: CIA IFRS 17 bottom-up approach (illiquid reference: 0.50% + 75% of the corporate spread)" });

    /// <summary>
    /// Both NAIC specs share the same VM20 tables and weight set, with a 0.25 spread factor, a
    /// 10-year reinvestment WAL and a 3-year grading period.
    /// </summary>
    private static void Naic(RegulatoryCurveData data, string currency, string treasury, string source)
        => data.Naic.Add(new NaicCurveSpec { Currency = currency, TreasuryCurveId = treasury,
            CurrentSpreadTableId = "VM20_CURRENT", LongTermSpreadTableId = "VM20_LONG_TERM", DefaultCostTableId = "VM20_BASELINE_DEFAULT",
            SpreadRelatedFactor = 0.25, WeightSetId = "VM20_REINVESTMENT",
            ReinvestmentWalYears = 10, GradeYears = 3, MaxMaturityYears = 100, Source = source });
}
