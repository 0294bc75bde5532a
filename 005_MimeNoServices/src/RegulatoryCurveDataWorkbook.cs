/*
 * Defines the column layout of each sheet of a values-only Excel workbook of regulatory curve
 * inputs, reads such a workbook into a RegulatoryCurveData, and writes one back with ClosedXML.
 * The same static sheet definitions drive both directions. Rows and GridRows use their headers and
 * required flags to check and parse cells, while Append and AppendGrid take headers, number
 * formats and the FieldGuide from them. Read checks the Manifest's SchemaVersion first. It then
 * loads market curves and spread tables in either a long layout or a tenor-column layout, then
 * weights, shocks and each regime's rows. C-ROSS and its curve history come last, so a failure
 * there can be contained. Build writes the sheets in a fixed order and uses the grid layout only
 * when the data fits it, so what it writes reads back through the same paths.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using ClosedXML.Excel;
using MimeNo.Engine.CurveBuilding.Regulatory;
using MimeNo.Engine.Singapore;
using MimeNo.Models;

namespace MimeNo.Services;

/// <summary>
/// The regulatory curve data workbook: one table per jurisdiction of the Bermuda, Canada LICAT,
/// Canada MCT, US NAIC, China C-ROSS, Australia LAGIC, Hong Kong RBC, Singapore RBC 2, Swiss SST
/// and South Africa SAM curves — market curves by `CurveId` (government par yields, swap par
/// rates, zero rates or spreads), the spread and cost tables (BMA tables 1–2, VM-20 benchmarks),
/// rating weights, shock tables, and a row per currency for each regime, which names its curve
/// ids. <see cref="Read(string)"/> loads one into a <see cref="RegulatoryCurveData"/>; the
/// <em>Curve builder</em> page turns it into regime curves through the regimes' own curve
/// construction; the regimes' `…CurveDataWorkbook` settings name the file on a run.
/// </summary>
public static class RegulatoryCurveDataWorkbook
{
    /// <summary>
    /// Field type tags shared by every sheet schema. Rows parses Text and Flag columns as
    /// themselves and every other tag (Number, Rate) as a number. Append gives only Rate columns a
    /// percentage format.
    /// </summary>
    private const string Text = "text";
    /// <summary>
    /// Also the type argument given to IcsCurveDataWorkbook.Parse for tenor cells and numeric
    /// fields. Basis-point and year columns use this tag, so they are written as plain numbers.
    /// </summary>
    private const string Number = "number";
    /// <summary>
    /// Decimal rate columns are read as numbers but written with a percentage format: 0.0000% on
    /// long sheets and 0.000% on grid tenor columns. So 0.045 shows as 4.5000% or 4.500%.
    /// </summary>
    private const string Rate = "rate";
    /// <summary>
    /// The boolean tag. Its string value is what the FieldGuide Type column shows, and Rows hands
    /// it to Parse so that StressedCurves can come back as a bool for Row.B.
    /// </summary>
    private const string Flag = "boolean";

    /// <summary>Market curves: one row per curve-and-tenor, the rate (or the spread) as a decimal.</summary>
    public static readonly RegulatoryCurveDataSheet MarketCurvesSheet = new(
        "MarketCurves",
        "Market curves by CurveId: government par yields (semi-annual), swap par rates (annual), zero rates or spreads. Rates are decimals (0.045 = 4.5%).",
        new[]
        {
            F("CurveId", Text, "The name the regime sheets use", required: true),
            F("Currency", Text, "ISO currency"),
            F("Instrument", Text, "Government, Swap, Provincial, Corporate… (information)"),
            F("QuoteType", Text, string.Join(", ", RegulatoryQuoteTypes.All)),
            F("MaturityYears", Number, "Years", required: true),
            F("Rate", Rate, "Decimal rate, or the decimal spread of a Spread curve", required: true),
            F("Source", Text, "Where the quote comes from"),
        });

    /// <summary>Corporate spreads and the default/downgrade costs (stored per maturity, in basis points).</summary>
    public static readonly RegulatoryCurveDataSheet SpreadTablesSheet = new(
        "SpreadTables",
        "Spreads and costs by table, rating and maturity (or weighted average life), in basis points: the BMA corporate spreads and default/downgrade costs; the VM-20 current and long-term spreads and baseline default costs.",
        new[]
        {
            F("TableId", Text, "The name the regime sheets use", required: true),
            F("Rating", Text, "AAA, AA, A, BBB…", required: true),
            F("MaturityYears", Number, "Maturity or WAL in years", required: true),
            F("ValueBps", Number, "Basis points", required: true),
            F("Source", Text),
        });

    /// <summary>Market curves in tenor columns: a curve per row, its rates across the tenor headers.</summary>
    public static readonly RegulatoryCurveDataSheet MarketCurvesGridSheet = new(
        "MarketCurves",
        "One market curve per row, its rates across the tenor columns (decimals: 0.045 = 4.5%). A row with no rates is a currency waiting for data: it is not built, and the checks say so. Add a tenor by adding a column headed like 4Y or 0.25Y.",
        new[]
        {
            F("CurveId", Text, "The name the regime sheets use", required: true),
            F("Currency", Text, "ISO currency"),
            F("Instrument", Text, "Government, Swap, Provincial, Corporate… (information)"),
            F("QuoteType", Text, string.Join(", ", RegulatoryQuoteTypes.All)),
            F("Source", Text, "Where the rates come from"),
            F("1Y, 2Y, … 30Y", Rate, "Tenor columns: the rate (or spread) at that maturity; blank = no quote"),
        });

    /// <summary>Corporate spreads and the default/downgrade costs, rating by rating, in tenor columns.</summary>
    public static readonly RegulatoryCurveDataSheet SpreadTablesGridSheet = new(
        "SpreadTables",
        "One table and rating per row, the values across the maturity (or WAL) columns, in basis points: the BMA corporate spreads and default/downgrade costs; the VM-20 current and long-term spreads and baseline default costs.",
        new[]
        {
            F("TableId", Text, "The name the regime sheets use", required: true),
            F("Rating", Text, "AAA, AA, A, BBB…", required: true),
            F("Source", Text),
            F("1Y, 3Y, … 30Y", Number, "Maturity (or WAL) columns: basis points"),
        });

    /// <summary>Rating weight sets (the BMA representative portfolio; the VM-20 reinvestment mix).</summary>
    public static readonly RegulatoryCurveDataSheet WeightsSheet = new(
        "Weights",
        "Rating mixes by WeightSetId (the BMA representative portfolio; the VM-20 reinvestment mix). The weights of a set are normalised.",
        new[]
        {
            F("WeightSetId", Text, required: true),
            F("Rating", Text, required: true),
            F("Weight", Number, "Share (normalised)", required: true),
        });

    /// <summary>The interest rate shocks, by maturity, shared by the BMA and the LICAT regions.</summary>
    public static readonly RegulatoryCurveDataSheet ShockTablesSheet = new(
        "ShockTables",
        "Interest rate shocks by maturity: up = r × (1 + UpRelative) + UpAbsolute; down = r × (1 − DownRelative) − DownAbsolute, not below DownFloor.",
        new[]
        {
            F("TableId", Text, required: true),
            F("MaturityYears", Number, required: true),
            F("UpRelative", Rate, "Decimal (0.5 = +50%)"),
            F("UpAbsoluteBps", Number, "bp"),
            F("DownRelative", Rate, "Decimal"),
            F("DownAbsoluteBps", Number, "bp"),
            F("DownFloor", Rate, "Decimal rate; blank = no floor"),
        });

    /// <summary>One row per currency: the BMA risk-free curve and the standard approach curve.</summary>
    public static readonly RegulatoryCurveDataSheet BermudaSheet = new(
        "Bermuda",
        "One row per currency: the BMA risk-free curve (market rates less the CRA to the LLP, extrapolated to the UFR), the shocked curves and the standard approach curve (Base + the liquidity adjustment of a representative portfolio).",
        new[]
        {
            F("Currency", Text, required: true),
            F("MarketCurveId", Text, "Swap rates (the BMA basis) or government yields; blank or without rates = the run's swap curve"),
            F("GovernmentCurveId", Text, "BMA extrapolation: the sovereign curve the Nelson–Siegel–Svensson curve is fitted to (blank: the market curve)"),
            F("CraBps", Number, "Credit risk adjustment off the market rates (10 for swaps; 0 for government yields)"),
            F("LlpYears", Number, "Last liquid point (default 30)"),
            F("Ufr", Rate, "Ultimate forward rate, annual-effective"),
            F("ConvergenceYears", Number, "Where the forward rate reaches the UFR (default 60)"),
            F("MaxMaturityYears", Number, "Longest tenor written (default 100)"),
            F("Extrapolation", Text, "BMA (default: spread over an NSS sovereign curve, splined to zero, linear spot adjustment), SmithWilson or LinearForward"),
            F("ConvergenceToleranceBps", Number, "Smith–Wilson convergence tolerance (default 1)"),
            F("Alpha", Number, "Smith–Wilson alpha (blank: the smallest that meets the tolerance)"),
            F("ShockMethod", Text, "Parallel (UpBps / DownBps) or Table (ShockTableId)"),
            F("UpBps", Number, "Parallel up shock (default 100)"),
            F("DownBps", Number, "Parallel down shock (default 100)"),
            F("ShockTableId", Text, "ShockTables"),
            F("SpreadTableId", Text, "Standard approach: corporate spreads (blank = no standard approach curve)"),
            F("DefaultCostTableId", Text, "Standard approach: default and downgrade costs"),
            F("WeightSetId", Text, "Standard approach: the representative portfolio"),
            F("UncertaintyMargin", Rate, "Share taken off the net spread (default 0.35)"),
            F("LaMaxYears", Number, "Adjustment calculated to this maturity, level beyond (default 15)"),
            F("Source", Text),
        });

    /// <summary>One row per LICAT region: government and spread sources and the 90-day rate.</summary>
    public static readonly RegulatoryCurveDataSheet LicatSheet = new(
        "LICAT",
        "One row per LICAT region (Canada, United States, United Kingdom, Europe other than the UK, Japan, Other locations): the government par yields bootstrapped to spot rates, and the investment-grade index spread to 20 years.",
        new[]
        {
            F("Region", Text, required: true),
            F("Currency", Text, "The region's currency"),
            F("GovernmentCurveId", Text, "Government par yields"),
            F("Rate90Day", Rate, "r0.25 (blank: the government curve at 0.25 years)"),
            F("SpreadCurveId", Text, "Index par yields, or a Spread curve (blank: the Regions IndexSpreadBp is used)"),
            F("MaxMaturityYears", Number, "Longest tenor written (default 30)"),
            F("Source", Text),
        });

    /// <summary>One row per currency: the IFRS 17 discount curve of the Canada MCT revenue stress.</summary>
    public static readonly RegulatoryCurveDataSheet MctSheet = new(
        "MCT",
        "One row per currency: the IFRS 17 bottom-up discount curve — government spot rates to the last observable point, graded to the ultimate rate, plus the illiquidity premium ConstantBps + SpreadShare × the spread.",
        new[]
        {
            F("Currency", Text, required: true),
            F("GovernmentCurveId", Text),
            F("LastObservableYears", Number, "Default 30"),
            F("UltimateRate", Rate, "Ultimate risk-free rate, annual-effective"),
            F("UltimateYears", Number, "Default 70"),
            F("Liquidity", Text, "Liquid or Illiquid (information)"),
            F("SpreadCurveId", Text, "The spread the premium is a share of"),
            F("SpreadShare", Rate, "Share of the spread (decimal)"),
            F("ConstantBps", Number, "Constant premium, bp"),
            F("UltimatePremiumBps", Number, "Premium at the ultimate year, bp (blank: held)"),
            F("MaxMaturityYears", Number, "Default 100"),
            F("Source", Text),
        });

    /// <summary>One row per currency: the NAIC statutory valuation curve.</summary>
    public static readonly RegulatoryCurveDataSheet NaicSheet = new(
        "NAIC",
        "One row per currency: the NAIC statutory valuation curve — Treasury forwards plus the VM-20 prescribed net spread of the reinvestment mix, grading from current to long-term spreads.",
        new[]
        {
            F("Currency", Text, required: true),
            F("TreasuryCurveId", Text, "Treasury par yields"),
            F("CurrentSpreadTableId", Text, "VM-20 current benchmark spreads"),
            F("LongTermSpreadTableId", Text, "VM-20 long-term benchmark spreads"),
            F("DefaultCostTableId", Text, "VM-20 baseline annual default costs"),
            F("SpreadRelatedFactor", Rate, "Share of (current − long-term) spread (default 0.25)"),
            F("WeightSetId", Text, "Reinvestment mix"),
            F("ReinvestmentWalYears", Number, "WAL the spreads are read at (default 10)"),
            F("GradeYears", Number, "Years to grade to long-term (default 3)"),
            F("MaxMaturityYears", Number, "Default 100"),
            F("Source", Text),
        });

    /// <summary>The daily government spot curve behind the C-ROSS moving averages.</summary>
    public static readonly RegulatoryCurveDataSheet CurveHistorySheet = new(
        "CurveHistory",
        "Daily government curves for moving averages (C-ROSS: ChinaBond's CGB spot curve), one curve and date per row, the rates across the tenor columns (decimals). Give at least the window's working days (750 for the valuation curve) up to the ValuationDate; later dates are not used.",
        new[]
        {
            F("CurveId", Text, "The name the CROSS sheet uses (HistoryCurveId)", required: true),
            F("Currency", Text, "ISO currency"),
            F("QuoteType", Text, "ZeroAnnual (ChinaBond spot), ZeroSemiAnnual, ZeroContinuous, ParSemiAnnual or ParAnnual; one per curve"),
            F("Date", Text, "The day (yyyy-mm-dd or an Excel date)", required: true),
            F("Source", Text, "Where the rates come from"),
            F("0.25Y, 1Y, … 30Y", Rate, "Tenor columns: the rate that day at that maturity; blank = no quote"),
        });

    /// <summary>One row per currency: the C-ROSS valuation and interest rate risk curves (Annexes 1 and 3).</summary>
    public static readonly RegulatoryCurveDataSheet CrossSheet = new(
        "CROSS",
        "One row per currency: the C-ROSS curves of Annexes 1 and 3 of 银保监发〔2021〕52号 — the moving average of the government spot curve to T1, the Annex 1 two-step interpolation to the ultimate rate at T2, the ultimate rate beyond; the premium in full to T1, falling linearly to nothing at T2. Valuation: the 750-day average plus ValuationPremiumBps. RiskFree, Discount (+ 45 bp), AdverseUp and AdverseDown: the 60-day average and the Annex 3 stresses.",
        new[]
        {
            F("Currency", Text, required: true),
            F("HistoryCurveId", Text, "The daily curve on the CurveHistory sheet the moving averages are taken over"),
            F("ValuationCurveId", Text, "A ready moving average on MarketCurves (e.g. ChinaBond's 750-day benchmark) used instead of the history for the valuation curve"),
            F("InterestRiskCurveId", Text, "A ready moving average on MarketCurves used instead of the history for the interest rate risk curves"),
            F("ValuationWindowDays", Number, "Working days averaged for the valuation curve (default 750)"),
            F("InterestRiskWindowDays", Number, "Working days averaged for the interest rate risk curves (default 60)"),
            F("T1Years", Number, "Last tenor of the moving average (default 20)"),
            F("T2Years", Number, "Where the ultimate rate is reached (default 40)"),
            F("UltimateRate", Rate, "Ultimate rate, annual-effective spot (default 0.045)"),
            F("ValuationPremiumBps", Number, "Comprehensive premium of the valuation curve to T1, bp (Annex 1): 45 most products (default), 30 universal, unit-linked, variable annuity and short/medium-duration products, 75 high-rate policies issued in 1999 or before"),
            F("InterestRiskPremiumBps", Number, "Premium of the interest rate risk curves to T1, bp (Annex 3: 45)"),
            F("ShockTableId", Text, "ShockTables: adverse stresses by year (blank: the Annex 3 table)"),
            F("MaxMaturityYears", Number, "Default 100"),
            F("Source", Text),
        });

    /// <summary>One row per currency: the APRA LAGIC risk-free and premium discount curves.</summary>
    public static readonly RegulatoryCurveDataSheet LagicSheet = new(
        "LAGIC",
        "One row per currency: the APRA LAGIC curves. RiskFree: the Commonwealth Government Securities yields (another currency: its grade 1 sovereign) as annual-effective spot rates to the last observable point, then the last one-year forward rate held flat (or the spot rate graded linearly to UltimateRate). Discount (LPS 112 adjusted policy liabilities): RiskFree with the standard illiquidity premium added to the forward rates — SpreadShare × the A-rated reference spread at ReferenceTenorYears, floored at 0 and capped at PremiumCapBps, for the first PremiumYears, then LongTermPremiumBps. Without SpreadCurveId, ReferenceSpreadBps or IlliquidityPremiumBps only RiskFree is built.",
        new[]
        {
            F("Currency", Text, "ISO currency (AUD)", required: true),
            F("GovernmentCurveId", Text, "MarketCurves: the Commonwealth Government Securities par yields or spot rates (another currency: its grade 1 sovereign curve)"),
            F("LastObservableYears", Number, "Last observable point of the government curve, years (default 30)"),
            F("UltimateRate", Rate, "Ultimate spot rate, annual-effective: the spot rate grades linearly to it after the last observable point (blank: the last one-year forward rate held flat)"),
            F("UltimateYears", Number, "Where the spot rate reaches UltimateRate, years (default 60; used with UltimateRate only)"),
            F("SpreadCurveId", Text, "MarketCurves: A-rated corporate yields (par or spot) or an A-rated Spread curve; the reference spread is its spread over the government curve at ReferenceTenorYears"),
            F("ReferenceTenorYears", Number, "Tenor the reference spread is read at, years (default 3: LPS 112's 3-year A-rated spread)"),
            F("ReferenceSpreadBps", Number, "The reference spread entered directly, bp (replaces SpreadCurveId)"),
            F("SpreadShare", Rate, "Share of the reference spread in the premium (default 0.33)"),
            F("PremiumCapBps", Number, "Cap on the premium of the first years, bp (default 150); the premium is floored at 0"),
            F("PremiumYears", Number, "Years after the reporting date the premium applies to the forward rates (default 10)"),
            F("LongTermPremiumBps", Number, "Premium on the forward rates beyond PremiumYears, bp (default 20)"),
            F("IlliquidityPremiumBps", Number, "The premium of the first years entered directly, bp, e.g. APRA's published figure (replaces the SpreadShare × reference spread formula)"),
            F("MaxMaturityYears", Number, "Longest tenor written (default 100)"),
            F("Source", Text),
        });

    /// <summary>One row per currency: the Hong Kong RBC risk-free curve (Cap. 41R Sch. 4 to the UFR, plus the stressed curves of r.47).</summary>
    public static readonly RegulatoryCurveDataSheet HkRbcSheet = new(
        "HKRBC",
        "One row per currency: the Hong Kong RBC curves. RiskFree, the specified risk-free curve of Cap. 41R Sch. 4: the currency's reference curve (ReferenceCurveId) — swap rates less the credit risk adjustment, bootstrapped with the Sch. 4 Table 1 coupon frequency, or zero coupon government bond rates — to the last liquid point, then a Smith–Wilson extrapolation to the ultimate forward rate (blank Ufr: G.N. 4006 of 2024) at the Table 1 convergence point, with the forward rate within ConvergenceToleranceBps of the UFR there (the criterion is a model assumption). With StressedCurves TRUE also AdverseUp and AdverseDown (r.47): the observable rates to the last liquid point × (1 + the Table 2 factor; none on a negative rate), generated to the UFR × (1 ± UfrStress), each point within 200 bp of RiskFree. Compare the built curves with the curves the IA publishes each quarter.",
        new[]
        {
            F("Currency", Text, "ISO currency: a specified currency of Sch. 4 (HKD, USD, CNY — RMB and CNH are read as CNY —, THB, GBP, JPY, TWD, SGD, EUR) or another", required: true),
            F("ReferenceCurveId", Text, "MarketCurves: the Sch. 4 reference curve — HKD, GBP and EUR par swap rates (HKD Bloomberg HDSW at 1, 2, 3, 4, 5, 7, 10, 12, 15 years; GBP at 1–13, 15, 20, 25, 30, 40, 50; EUR at 1–10, 12, 15, 20); the others zero coupon government bond rates (USD Bloomberg I111 at 1–10, 15, 20, 30; RMB ChinaBond at 1–10; THB and TWD at 1–10; JPY at 1–10, 15, 20, 30; SGD at 1–10, 15, 20)"),
            F("LastLiquidYears", Number, "Last liquid point, whole years (blank: Sch. 4 Table 1 — HKD 15, USD 30, CNY 10, THB 10, GBP 50, JPY 30, TWD 10, SGD 20, EUR 20; another currency: the longest maturity of its reference curve)"),
            F("Ufr", Rate, $"Ultimate forward rate, annual-effective (blank: G.N. 4006 of 2024 — 3.8% for HKD, USD, GBP, JPY, SGD and EUR, 4.6% CNY, 5.0% THB, 4.4% TWD; required for another currency)"),
            F("CreditRiskAdjustmentBps", Number, "Credit risk adjustment taken off the swap rates, bp (blank: Sch. 4 Table 1 — 10 for HKD, GBP and EUR, 0 for the others; enter 0 when the reference curve already allows for it)"),
            F("ConvergenceYears", Number, "Convergence point, years (blank: Sch. 4 Table 1 — 60, GBP 80; another currency 60)"),
            F("ConvergenceToleranceBps", Number, "The forward rate at the convergence point is within this of the UFR, bp (default 1; a model assumption)"),
            F("Alpha", Number, "Smith–Wilson alpha (blank: the smallest from 0.05 that meets the tolerance, solved for each curve)"),
            F("MaxMaturityYears", Number, "Longest tenor written (default 100)"),
            F("StressedCurves", Flag, "TRUE (default): also build the r.47 AdverseUp and AdverseDown curves; FALSE: RiskFree only (the HK RBC engine then derives them from RiskFree)"),
            F("UfrStress", Rate, "Relative stress of the UFR in the stressed curves: up UFR × (1 + UfrStress), down UFR × (1 − UfrStress) (default 0.10, r.47(2)(b))"),
            F("Source", Text),
        });

    /// <summary>One row per currency: the Singapore RBC 2 risk-free curve (Appendix 3C plus the Table 4E factors).</summary>
    public static readonly RegulatoryCurveDataSheet SgRbcSheet = new(
        "SGRBC",
        $"One row per currency: the Singapore RBC 2 risk-free curve of MAS Notice 133 Appendix 3C. Segment 1: the government bond spot rates of GovernmentCurveId (par yields are bootstrapped to spot rates) to the last liquid point. Segment 2: a Smith–Wilson extrapolation over the convergence period, its alpha the lowest multiple of 0.05 that brings the forward rate at the end of the period within ConvergenceToleranceBps (0.5 bp) of the UFR. Segment 3: the UFR as the forward rate. A blank LastLiquidYears, ConvergencePeriodYears or Ufr takes the Appendix 3C value. Only RiskFree is built: the SG RBC 2 engine applies the Table 4E adjustments to it at run time and adds the IP or MA of each liability.",
        new[]
        {
            F("Currency", Text, $"ISO currency: a currency of Appendix 3C ({string.Join(", ", SgRbcFactors.CurveCurrencies)}; RMB and CNH are read as CNY) or another, whose row then needs Ufr", required: true),
            F("GovernmentCurveId", Text, "MarketCurves: the currency's government bond curve — par yields (ParSemiAnnual for semi-annual coupon bonds such as SGS and US Treasuries) or spot rates (ZeroAnnual)"),
            F("LastLiquidYears", Number, $"Last liquid point, whole years (blank: Appendix 3C — {Appendix3C(p => p.LastLiquid.ToString("0", CultureInfo.InvariantCulture))}; another currency: the longest maturity of its government bond curve)"),
            F("ConvergencePeriodYears", Number, $"Convergence period after the last liquid point, years (blank: Appendix 3C — {Appendix3C(p => p.Convergence.ToString("0", CultureInfo.InvariantCulture))}; another currency: to 60 years)"),
            F("Ufr", Rate, $"Ultimate forward rate, annual-effective (blank: Appendix 3C — {Appendix3C(p => p.Ufr.ToString("0.0%", CultureInfo.InvariantCulture))}; required for another currency)"),
            F("ConvergenceToleranceBps", Number, "The forward rate at the end of the convergence period is within this of the UFR, bp (default 0.5, Appendix 3C)"),
            F("Alpha", Number, "Smith–Wilson alpha (blank: the lowest multiple of 0.05 that meets the tolerance, Appendix 3C)"),
            F("MaxMaturityYears", Number, "Longest tenor written (default 100)"),
            F("Source", Text),
        });

    /// <summary>One row per currency: the FINMA SST risk-free curve.</summary>
    public static readonly RegulatoryCurveDataSheet SstSheet = new(
        "SST",
        "One row per currency: the FINMA SST risk-free curve. The zero rates of MarketCurveId at the input Maturities, less CreditRiskAdjustmentBps, are fitted with a Smith–Wilson curve (Alpha 0.1) that converges to the Ufr (continuous). A blank parameter takes FINMA's value for CHF, EUR, USD and GBP (SST 2026, Tables 1 and 2). Only RiskFree is built: the SST engine values the insurance cash flows, the MVM and the fixed-income rows on it. FINMA publishes these curves itself: the build reproduces its method from market data between publication dates.",
        new[]
        {
            F("Currency", Text, "ISO currency: CHF, EUR, USD or GBP (FINMA's parameters), or another, whose row then needs Ufr and should give Maturities", required: true),
            F("MarketCurveId", Text, "MarketCurves: the currency's data curve — the SNB spot rates of Confederation bonds for CHF, swap zero (or par) rates for EUR (EURIBOR), USD (SOFR) and GBP (SONIA)", required: true),
            F("CreditRiskAdjustmentBps", Number, "Deducted from the zero rates, bp (blank: FINMA — EUR 30, the others 0)"),
            F("LastLiquidYears", Number, "The last liquid point, years (blank: FINMA — CHF 15, EUR 30, USD and GBP 50)"),
            F("Ufr", Rate, "Ultimate forward rate, continuous (blank: FINMA — CHF 0.55%, EUR 2.1%; USD and GBP the rate of the last data point)"),
            F("Alpha", Number, "Smith–Wilson convergence rate α (blank: 0.1, FINMA's for every currency)"),
            F("Maturities", Text, "The input maturities, e.g. 1-10, 15, 20 (blank: FINMA's for the currency; another currency every whole year to the last liquid point)"),
            F("MaxMaturityYears", Number, "Longest tenor written (default 100)"),
            F("Source", Text),
        });

    /// <summary>One rates row per currency of the South African PA Government Bond Curve (SAM).</summary>
    public static readonly RegulatoryCurveDataSheet SamSheet = new(
        "SAM",
        "One row per currency (ZAR): the PA Government Bond Curve. RiskFree, the nominal curve: bootstrapped from the overnight rate (ZaroniaRate from 30 June 2026, Sadr1tRate before: the valuation date chooses), the 3- and 6-month rates and the 9- and 12-month forward-implied rates (simple, actual/365) and the R-series bonds of NominalCurveId, each priced back exactly, the zero rates linear (NACA); the forward rates linear from the last liquid bond to the UFR at ConvergenceYears (120) and flat after. The nominal UFR is EiopaRealRate (the expected real rate EIOPA published in the year before the valuation year) + InflationTargetMidpoint (4.5%). Real, the real curve: the CPI-linked bonds of RealCurveId in the same way (NACC) to RealUfr (1.5%). The curves are written annual-effective. A blank parameter takes the PA's value; a blank EiopaRealRate is the rate EIOPA published in the year before the valuation year (1.25% in 2023, 1.20% in 2024, 2025 and 2026), with a warning beyond them.",
        new[]
        {
            F("Currency", Text, "ISO currency: ZAR (the PA publishes the curve for the rand only)", required: true),
            F("ZaroniaRate", Rate, "ZARONIA, the overnight rate of the nominal curve from 30 June 2026 (Prudential Communication 11 of 2026): decimal, simple, actual/365"),
            F("Sadr1tRate", Rate, "SADR1T, the overnight rate before 30 June 2026 (a valuation date before it uses SADR1T)"),
            F("Rate3M", Rate, "The 3-month rate (simple, actual/365)"),
            F("Rate6M", Rate, "The 6-month rate (simple, actual/365)"),
            F("Rate9M", Rate, "The 9-month forward-implied rate (simple, actual/365)"),
            F("Rate12M", Rate, "The 12-month forward-implied rate (simple, actual/365)"),
            F("NominalCurveId", Text, "MarketCurves: the rand government bonds (R-series) — each bond's yield to maturity at its term in years (ParSemiAnnual: taken as a par bond with semi-annual coupons, a model assumption), or zero rates; bonds of 1 year or less are not used"),
            F("RealCurveId", Text, "MarketCurves: the CPI-linked government bonds' real yields at their terms (ParSemiAnnual), or real zero rates (blank: no Real curve; the SAM engine then takes the nominal curve less ExpectedInflation)"),
            F("LastLiquidYears", Number, "Last liquid point of the nominal curve, years (blank: the longest R-series bond)"),
            F("RealLastLiquidYears", Number, "Last liquid point of the real curve, years (blank: the longest CPI-linked bond)"),
            F("EiopaRealRate", Rate, "The EIOPA expected real rate published in the year before the valuation year (blank: the published rate the application knows — 1.25% in 2023, 1.20% in 2024, 2025 and 2026 — with a warning beyond them)"),
            F("InflationTargetMidpoint", Rate, "Added to the EIOPA real rate: the midpoint of the 3%–6% inflation target (blank: 4.5%)"),
            F("NominalUfr", Rate, "The nominal UFR, NACA, in place of EiopaRealRate + InflationTargetMidpoint (blank: that sum from 2024; 6.0% before)"),
            F("RealUfr", Rate, "The real UFR, NACC (blank: 1.5%)"),
            F("ConvergenceYears", Number, "Where the forward rates reach the UFR, years (blank: 120 from 2024; 150 before)"),
            F("MaxMaturityYears", Number, "Longest tenor written (default 150)"),
            F("Source", Text),
        });

    /// <summary>The sheets, in display order: the data and its mappings, then the regimes, then the curve history.</summary>
    public static IReadOnlyList<RegulatoryCurveDataSheet> Sheets { get; } =
    [
        MarketCurvesGridSheet,
        SpreadTablesGridSheet,
        WeightsSheet,
        ShockTablesSheet,
        BermudaSheet,
        LicatSheet,
        MctSheet,
        NaicSheet,
        CrossSheet,
        LagicSheet,
        HkRbcSheet,
        SgRbcSheet,
        SstSheet,
        SamSheet,
        CurveHistorySheet,
    ];

    /// <summary>The sheet that holds a regime's rows (empty for a regime without one).</summary>
    public static string SheetName(CurveBuildRegime regime) => regime switch
    {
        CurveBuildRegime.Bermuda => BermudaSheet.Name,
        CurveBuildRegime.Licat => LicatSheet.Name,
        CurveBuildRegime.Mct => MctSheet.Name,
        CurveBuildRegime.Naic => NaicSheet.Name,
        CurveBuildRegime.Cross => CrossSheet.Name,
        CurveBuildRegime.Lagic => LagicSheet.Name,
        CurveBuildRegime.HkRbc => HkRbcSheet.Name,
        CurveBuildRegime.SgRbc => SgRbcSheet.Name,
        CurveBuildRegime.Sst => SstSheet.Name,
        CurveBuildRegime.Sam => SamSheet.Name,
        _ => string.Empty,
    };

    /// <summary>Reads the regulatory curve data workbook, recording the SHA-256 of the file read.</summary>
    public static RegulatoryCurveData Read(string path)
    {
        (byte[] bytes, string sha256) = CurveDataWorkbooks.ReadBytes(path);
        using MemoryStream stream = new(bytes, false);
        using XLWorkbook workbook = new(stream);
        // The full path is stored as SourcePath. requireRegimeRows is on, so a file with no regime
        // rows is rejected through this entry point, while the internal overload can be told to
        // accept one.
        RegulatoryCurveData data = Read(workbook, Path.GetFullPath(path), requireRegimeRows: true);
        // The hash comes from the bytes already read into memory. It therefore describes exactly
        // the content parsed from the stream, not whatever the file on disk holds later.
        data.SourceSha256 = sha256;
        return data;
    }

    /// <summary>Reads <paramref name="workbook"/>; with <paramref name="requireRegimeRows"/> off a workbook without regime rows is accepted.</summary>
    internal static RegulatoryCurveData Read(XLWorkbook workbook, string sourcePath, bool requireRegimeRows = true)
    {
        // A missing or malformed Manifest yields an empty dictionary rather than an error. Such a
        // workbook then fails on the SchemaVersion check below with the layout message.
        Dictionary<string, string> manifest = ReadManifest(workbook);
        // An absent key gives an empty version string, which fails the prefix test on the next
        // line before any data sheet is opened.
        string schemaVersion = manifest.TryGetValue("SchemaVersion", out string? workbookSchemaVersion) ? workbookSchemaVersion : string.Empty;
        // The match is a case-insensitive prefix: SCR-REGCURVES-1.0 and scr-regcurves-2 both pass,
        // while a blank SchemaVersion throws.
        if (!schemaVersion.StartsWith("SCR-REGCURVES", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException(
                $"{Path.GetFileName(sourcePath)} is not a regulatory curve data workbook (Manifest SchemaVersion SCR-REGCURVES-1.0). " +
                "Create curve data workbook… on the Curve builder page shows the current layout.");
        // A blank or absent Name becomes an empty string and a blank Mode becomes Illustrative.
        // The stored SchemaVersion is the workbook's own text, not a normalised one.
        RegulatoryCurveData data = new()
        {
            SchemaVersion = schemaVersion,
            SourcePath = sourcePath,
            Name = manifest.GetValueOrDefault("Name") ?? string.Empty,
            Mode = manifest.GetValueOrDefault("Mode") is { Length: > 0 } mode ? mode : "Illustrative",
        };
        // ValuationDate is optional, and without it the data keeps no date. A value that is
        // present must parse, or the whole read fails.
        if (manifest.GetValueOrDefault("ValuationDate") is { Length: > 0 } date)
        {
            // Only these three exact formats are tried, under the invariant culture, for example
            // 2024-03-31, 2024-03-31T00:00:00 or 31/03/2024. HistoryDate accepts a wider set for
            // the curve history.
            if (!DateTime.TryParseExact(date, ["yyyy-MM-dd", "yyyy-MM-ddTHH:mm:ss", "dd/MM/yyyy"],
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime day))
                throw new InvalidDataException($"Manifest ValuationDate '{date}' is not a date (use yyyy-mm-dd).");
            // The time part is dropped, so a value given with a time keeps only its day.
            data.ValuationDate = day.Date;
        }

        // The market curves, in tenor columns or a long table; a grid row without rates is
        // kept, so the curve can be listed as waiting for data.
        List<Row> withoutValues = [];
        // Each yielded triple becomes one quote. A grid row with five filled tenor cells therefore
        // adds five quotes that share the same CurveId, Currency, Instrument and Source.
        foreach ((Row row, double maturity, double value) in GridRows(
            workbook, MarketCurvesSheet, MarketCurvesGridSheet, "MaturityYears", "Rate", withoutValues))
        {
            // Currency is upper-cased for matching. QuoteType is normalised through
            // RegulatoryQuoteTypes and keeps the typed text when normalisation returns empty. A
            // blank QuoteType defaults to ParSemiAnnual, unlike the CurveHistory default of
            // ZeroAnnual.
            data.MarketCurves.Add(new RegMarketQuote
            {
                CurveId = row.S("CurveId"),
                Currency = row.S("Currency").ToUpperInvariant(),
                Instrument = row.S("Instrument"),
                QuoteType = row.S("QuoteType") is { Length: > 0 } type ? RegulatoryQuoteTypes.Normalize(type) is { Length: > 0 } t ? t : type : "ParSemiAnnual",
                MaturityYears = maturity,
                Rate = value,
                Source = row.S("Source"),
            });
        }

        // Lists only ids from rateless rows that still have no quotes after the loop, so an id
        // given rates on another row is dropped by the data.Curve check. Blank ids are skipped and
        // duplicates collapse case-insensitively: rows USD_GOV and usd_gov are listed once.
        data.CurvesWithoutRates = withoutValues
            .Select(r => r.S("CurveId"))
            .Where(id => id.Length > 0 && data.Curve(id).Count == 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Spread tables are read the same way but without a withoutValues list, so a grid row for
        // a table and rating with no values is dropped without trace.
        foreach ((Row row, double maturity, double value) in GridRows(
            workbook, SpreadTablesSheet, SpreadTablesGridSheet, "MaturityYears", "ValueBps"))
        {
            // Values stay in basis points as entered; no conversion to decimals happens here.
            data.SpreadTables.Add(new RegTableValue
            {
                TableId = row.S("TableId"),
                Rating = row.S("Rating"),
                MaturityYears = maturity,
                ValueBps = value,
                Source = row.S("Source"),
            });
        }

        // Weight is a required field, so Rows has already rejected a row lacking it. Weights are
        // stored as entered, with no normalisation at this point.
        foreach (Row row in Rows(workbook, WeightsSheet))
            data.Weights.Add(new RegWeight { WeightSetId = row.S("WeightSetId"), Rating = row.S("Rating"), Weight = row.D("Weight")!.Value });

        // Blank relative and absolute shocks read as 0, so a row with only TableId and
        // MaturityYears is a zero shock. DownFloor stays null when blank, which the sheet
        // describes as no floor.
        foreach (Row row in Rows(workbook, ShockTablesSheet))
            data.ShockTables.Add(new RegShockRow
            {
                TableId = row.S("TableId"),
                MaturityYears = row.D("MaturityYears")!.Value,
                UpRelative = row.D("UpRelative") ?? 0d,
                UpAbsoluteBps = row.D("UpAbsoluteBps") ?? 0d,
                DownRelative = row.D("DownRelative") ?? 0d,
                DownAbsoluteBps = row.D("DownAbsoluteBps") ?? 0d,
                DownFloor = row.D("DownFloor"),
            });

        // Each blank column takes the value of a freshly constructed BermudaCurveSpec, so the
        // defaults live on the spec type. Ufr and Alpha are the only numeric settings left null
        // when blank. The curve and table ids stay as empty strings.
        foreach (Row row in Rows(workbook, BermudaSheet))
            data.Bermuda.Add(new BermudaCurveSpec
            {
                Currency = row.S("Currency").ToUpperInvariant(),
                MarketCurveId = row.S("MarketCurveId"),
                GovernmentCurveId = row.S("GovernmentCurveId"),
                CraBps = row.D("CraBps") ?? new BermudaCurveSpec().CraBps,
                LlpYears = row.D("LlpYears") ?? new BermudaCurveSpec().LlpYears,
                Ufr = row.D("Ufr"),
                ConvergenceYears = row.D("ConvergenceYears") ?? new BermudaCurveSpec().ConvergenceYears,
                MaxMaturityYears = row.D("MaxMaturityYears") ?? new BermudaCurveSpec().MaxMaturityYears,
                Extrapolation = row.S("Extrapolation") is { Length: > 0 } x ? x : new BermudaCurveSpec().Extrapolation,
                ConvergenceToleranceBps = row.D("ConvergenceToleranceBps") ?? new BermudaCurveSpec().ConvergenceToleranceBps,
                Alpha = row.D("Alpha"),
                ShockMethod = row.S("ShockMethod") is { Length: > 0 } m ? m : new BermudaCurveSpec().ShockMethod,
                UpBps = row.D("UpBps") ?? new BermudaCurveSpec().UpBps,
                DownBps = row.D("DownBps") ?? new BermudaCurveSpec().DownBps,
                ShockTableId = row.S("ShockTableId"),
                SpreadTableId = row.S("SpreadTableId"),
                DefaultCostTableId = row.S("DefaultCostTableId"),
                WeightSetId = row.S("WeightSetId"),
                UncertaintyMargin = row.D("UncertaintyMargin") ?? new BermudaCurveSpec().UncertaintyMargin,
                LaMaxYears = row.D("LaMaxYears") ?? new BermudaCurveSpec().LaMaxYears,
                Source = row.S("Source"),
            });

        // Rate90Day stays null when blank, leaving any 90-day fallback to whatever consumes the
        // spec. MaxMaturityYears is the only column that takes a spec default here.
        foreach (Row row in Rows(workbook, LicatSheet))
            data.Licat.Add(new LicatCurveSpec
            {
                Region = row.S("Region"),
                Currency = row.S("Currency").ToUpperInvariant(),
                GovernmentCurveId = row.S("GovernmentCurveId"),
                Rate90Day = row.D("Rate90Day"),
                SpreadCurveId = row.S("SpreadCurveId"),
                MaxMaturityYears = row.D("MaxMaturityYears") ?? new LicatCurveSpec().MaxMaturityYears,
                Source = row.S("Source"),
            });

        // UltimateRate and UltimatePremiumBps stay null when blank; the other numeric columns fall
        // back to the MctCurveSpec defaults. Liquidity is carried as text only.
        foreach (Row row in Rows(workbook, MctSheet))
            data.Mct.Add(new MctCurveSpec
            {
                Currency = row.S("Currency").ToUpperInvariant(),
                GovernmentCurveId = row.S("GovernmentCurveId"),
                LastObservableYears = row.D("LastObservableYears") ?? new MctCurveSpec().LastObservableYears,
                UltimateRate = row.D("UltimateRate"),
                UltimateYears = row.D("UltimateYears") ?? new MctCurveSpec().UltimateYears,
                Liquidity = row.S("Liquidity"),
                SpreadCurveId = row.S("SpreadCurveId"),
                SpreadShare = row.D("SpreadShare") ?? new MctCurveSpec().SpreadShare,
                ConstantBps = row.D("ConstantBps") ?? new MctCurveSpec().ConstantBps,
                UltimatePremiumBps = row.D("UltimatePremiumBps"),
                MaxMaturityYears = row.D("MaxMaturityYears") ?? new MctCurveSpec().MaxMaturityYears,
                Source = row.S("Source"),
            });

        // Each numeric NAIC setting falls back to the NaicCurveSpec default when blank. The
        // Treasury curve and the table and weight-set ids are carried as empty strings when blank.
        foreach (Row row in Rows(workbook, NaicSheet))
            data.Naic.Add(new NaicCurveSpec
            {
                Currency = row.S("Currency").ToUpperInvariant(),
                TreasuryCurveId = row.S("TreasuryCurveId"),
                CurrentSpreadTableId = row.S("CurrentSpreadTableId"),
                LongTermSpreadTableId = row.S("LongTermSpreadTableId"),
                DefaultCostTableId = row.S("DefaultCostTableId"),
                SpreadRelatedFactor = row.D("SpreadRelatedFactor") ?? new NaicCurveSpec().SpreadRelatedFactor,
                WeightSetId = row.S("WeightSetId"),
                ReinvestmentWalYears = row.D("ReinvestmentWalYears") ?? new NaicCurveSpec().ReinvestmentWalYears,
                GradeYears = row.D("GradeYears") ?? new NaicCurveSpec().GradeYears,
                MaxMaturityYears = row.D("MaxMaturityYears") ?? new NaicCurveSpec().MaxMaturityYears,
                Source = row.S("Source"),
            });

        // Every numeric LAGIC column falls back to the LagicCurveSpec default, including
        // UltimateRate, ReferenceSpreadBps and IlliquidityPremiumBps. Those three therefore keep
        // whatever the spec initialises them to when their cells are blank.
        foreach (Row row in Rows(workbook, LagicSheet))
            data.Lagic.Add(new LagicCurveSpec
            {
                Currency = row.S("Currency").ToUpperInvariant(),
                GovernmentCurveId = row.S("GovernmentCurveId"),
                LastObservableYears = row.D("LastObservableYears") ?? new LagicCurveSpec().LastObservableYears,
                UltimateRate = row.D("UltimateRate") ?? new LagicCurveSpec().UltimateRate,
                UltimateYears = row.D("UltimateYears") ?? new LagicCurveSpec().UltimateYears,
                SpreadCurveId = row.S("SpreadCurveId"),
                ReferenceTenorYears = row.D("ReferenceTenorYears") ?? new LagicCurveSpec().ReferenceTenorYears,
                ReferenceSpreadBps = row.D("ReferenceSpreadBps") ?? new LagicCurveSpec().ReferenceSpreadBps,
                SpreadShare = row.D("SpreadShare") ?? new LagicCurveSpec().SpreadShare,
                PremiumCapBps = row.D("PremiumCapBps") ?? new LagicCurveSpec().PremiumCapBps,
                PremiumYears = row.D("PremiumYears") ?? new LagicCurveSpec().PremiumYears,
                LongTermPremiumBps = row.D("LongTermPremiumBps") ?? new LagicCurveSpec().LongTermPremiumBps,
                IlliquidityPremiumBps = row.D("IlliquidityPremiumBps") ?? new LagicCurveSpec().IlliquidityPremiumBps,
                MaxMaturityYears = row.D("MaxMaturityYears") ?? new LagicCurveSpec().MaxMaturityYears,
                Source = row.S("Source"),
            });

        // LastLiquidYears, Ufr, CreditRiskAdjustmentBps, ConvergenceYears and Alpha stay null when
        // blank. Only ConvergenceToleranceBps, MaxMaturityYears, StressedCurves and UfrStress fall
        // back to the HkRbcCurveSpec defaults here.
        foreach (Row row in Rows(workbook, HkRbcSheet))
            data.HkRbc.Add(new HkRbcCurveSpec
            {
                Currency = row.S("Currency").ToUpperInvariant(),
                ReferenceCurveId = row.S("ReferenceCurveId"),
                LastLiquidYears = row.D("LastLiquidYears"),
                Ufr = row.D("Ufr"),
                CreditRiskAdjustmentBps = row.D("CreditRiskAdjustmentBps"),
                ConvergenceYears = row.D("ConvergenceYears"),
                ConvergenceToleranceBps = row.D("ConvergenceToleranceBps") ?? new HkRbcCurveSpec().ConvergenceToleranceBps,
                Alpha = row.D("Alpha"),
                MaxMaturityYears = row.D("MaxMaturityYears") ?? new HkRbcCurveSpec().MaxMaturityYears,
                StressedCurves = row.B("StressedCurves") ?? new HkRbcCurveSpec().StressedCurves,
                UfrStress = row.D("UfrStress") ?? new HkRbcCurveSpec().UfrStress,
                Source = row.S("Source"),
            });

        // LastLiquidYears, ConvergencePeriodYears, Ufr and Alpha stay null when blank, so a blank
        // can be told apart from an entered value. ConvergenceToleranceBps and MaxMaturityYears
        // take the SgRbcCurveSpec defaults.
        foreach (Row row in Rows(workbook, SgRbcSheet))
            data.SgRbc.Add(new SgRbcCurveSpec
            {
                Currency = row.S("Currency").ToUpperInvariant(),
                GovernmentCurveId = row.S("GovernmentCurveId"),
                LastLiquidYears = row.D("LastLiquidYears"),
                ConvergencePeriodYears = row.D("ConvergencePeriodYears"),
                Ufr = row.D("Ufr"),
                ConvergenceToleranceBps = row.D("ConvergenceToleranceBps") ?? new SgRbcCurveSpec().ConvergenceToleranceBps,
                Alpha = row.D("Alpha"),
                MaxMaturityYears = row.D("MaxMaturityYears") ?? new SgRbcCurveSpec().MaxMaturityYears,
                Source = row.S("Source"),
            });

        // MarketCurveId is a required field, so rows without it have already been rejected.
        // Maturities is kept as raw text such as 1-10, 15, 20 and is not parsed here.
        foreach (Row row in Rows(workbook, SstSheet))
            data.Sst.Add(new SstCurveSpec
            {
                Currency = row.S("Currency").ToUpperInvariant(),
                MarketCurveId = row.S("MarketCurveId"),
                CreditRiskAdjustmentBps = row.D("CreditRiskAdjustmentBps"),
                LastLiquidYears = row.D("LastLiquidYears"),
                Ufr = row.D("Ufr"),
                Alpha = row.D("Alpha"),
                Maturities = row.S("Maturities"),
                MaxMaturityYears = row.D("MaxMaturityYears") ?? new SstCurveSpec().MaxMaturityYears,
                Source = row.S("Source"),
            });

        // Every SAM parameter except MaxMaturityYears stays null when blank, both overnight rates
        // included. Nothing here chooses between them by valuation date.
        foreach (Row row in Rows(workbook, SamSheet))
            data.Sam.Add(new SamCurveSpec
            {
                Currency = row.S("Currency").ToUpperInvariant(),
                ZaroniaRate = row.D("ZaroniaRate"),
                Sadr1tRate = row.D("Sadr1tRate"),
                Rate3M = row.D("Rate3M"),
                Rate6M = row.D("Rate6M"),
                Rate9M = row.D("Rate9M"),
                Rate12M = row.D("Rate12M"),
                NominalCurveId = row.S("NominalCurveId"),
                RealCurveId = row.S("RealCurveId"),
                LastLiquidYears = row.D("LastLiquidYears"),
                RealLastLiquidYears = row.D("RealLastLiquidYears"),
                EiopaRealRate = row.D("EiopaRealRate"),
                InflationTargetMidpoint = row.D("InflationTargetMidpoint"),
                NominalUfr = row.D("NominalUfr"),
                RealUfr = row.D("RealUfr"),
                ConvergenceYears = row.D("ConvergenceYears"),
                MaxMaturityYears = row.D("MaxMaturityYears") ?? new SamCurveSpec().MaxMaturityYears,
                Source = row.S("Source"),
            });

        // A malformed CROSS or curve history sheet does not take the other regimes down with it:
        // when they have rows (or regime rows are not required), the C-ROSS rows are dropped and
        // the error is kept in CrossReadError instead.
        try
        {
            // ReadCross runs after every other regime so the catch filter below can count their
            // rows. If it ran earlier the counts would be zero, and with regime rows required a
            // CROSS error would escape every time.
            ReadCross(workbook, data);
        }
        catch (InvalidDataException exception) when (!requireRegimeRows || data.Bermuda.Count + data.Licat.Count + data.Mct.Count + data.Naic.Count + data.Lagic.Count + data.HkRbc.Count + data.SgRbc.Count + data.Sst.Count + data.Sam.Count > 0)
        {
            // ReadCross may have added some C-ROSS rows before throwing, for example when a later
            // row's window fails Days. The list is emptied rather than left half-read.
            data.Cross.Clear();
            // The history is cleared too, because it only serves the C-ROSS rows and may be the
            // sheet that failed.
            data.CurveHistory.Clear();
            // Only the message is kept. A non-empty CrossReadError also stops the nothing-to-build
            // error below from firing.
            data.CrossReadError = exception.Message;
        }

        // With regime rows required, an empty result throws unless C-ROSS failed; with the flag
        // off, an empty workbook is returned as it is. For example, a file with market curves but
        // no regime rows throws here when read through Read(string).
        if (requireRegimeRows && data.IsEmpty && data.CrossReadError.Length == 0)
            throw new InvalidDataException(
                $"{Path.GetFileName(sourcePath)} has no rows on the {BermudaSheet.Name}, {LicatSheet.Name}, {MctSheet.Name}, {NaicSheet.Name}, {CrossSheet.Name}, {LagicSheet.Name}, {HkRbcSheet.Name}, {SgRbcSheet.Name}, {SstSheet.Name} or {SamSheet.Name} sheets; there is nothing to build.");
        // The returned data is not cross-checked: ids named by regime rows are not checked here
        // against the curves, tables or weight sets read above.
        return data;
    }

    /// <summary>The C-ROSS rows and the daily curve history behind them.</summary>
    private static void ReadCross(XLWorkbook workbook, RegulatoryCurveData data)
    {
        // Rows is lazy, so the CROSS header and required-column checks run here, inside the
        // caller's try. A failure in them is caught the same way as a bad window value.
        foreach (Row row in Rows(workbook, CrossSheet))
            data.Cross.Add(new CrossCurveSpec
            {
                Currency = row.S("Currency").ToUpperInvariant(),
                HistoryCurveId = row.S("HistoryCurveId"),
                ValuationCurveId = row.S("ValuationCurveId"),
                InterestRiskCurveId = row.S("InterestRiskCurveId"),
                ValuationWindowDays = Days(row.D("ValuationWindowDays"), new CrossCurveSpec().ValuationWindowDays, "ValuationWindowDays"),
                InterestRiskWindowDays = Days(row.D("InterestRiskWindowDays"), new CrossCurveSpec().InterestRiskWindowDays, "InterestRiskWindowDays"),
                T1Years = row.D("T1Years") ?? new CrossCurveSpec().T1Years,
                T2Years = row.D("T2Years") ?? new CrossCurveSpec().T2Years,
                UltimateRate = row.D("UltimateRate") ?? new CrossCurveSpec().UltimateRate,
                ValuationPremiumBps = row.D("ValuationPremiumBps") ?? new CrossCurveSpec().ValuationPremiumBps,
                InterestRiskPremiumBps = row.D("InterestRiskPremiumBps") ?? new CrossCurveSpec().InterestRiskPremiumBps,
                ShockTableId = row.S("ShockTableId"),
                MaxMaturityYears = row.D("MaxMaturityYears") ?? new CrossCurveSpec().MaxMaturityYears,
                Source = row.S("Source"),
            });

        // The history is read even when the CROSS sheet has no rows, and it replaces the list the
        // data already held.
        data.CurveHistory = ReadCurveHistory(workbook);
    }

    /// <summary>A moving-average window in working days, from its column (blank: <paramref name="fallback"/>).</summary>
    private static int Days(double? value, int fallback, string header)
    {
        // A blank cell returns the fallback passed in, which the caller takes from a fresh
        // CrossCurveSpec.
        if (value is not { } days)
            return fallback;
        // Accepts only finite whole numbers from 1 to 5,000, within 1e-9. So 60 and 60.0000000001
        // pass, while 60.5, 0 and 6000 throw. The message names the column so the bad cell can be
        // found.
        if (double.IsNaN(days) || double.IsInfinity(days) || days < 1d || days > 5000d || Math.Abs(days - Math.Round(days)) > 1e-9)
            throw new InvalidDataException($"CROSS: {header} must be a whole number of working days between 1 and 5,000.");
        // Rounding rather than truncating turns a value stored as 59.9999999999 into 60, not 59.
        return (int)Math.Round(days);
    }

    /// <summary>The CurveHistory rows: one curve per CurveId, a day per row, the rates across the tenor columns.</summary>
    private static List<RegCurveHistory> ReadCurveHistory(XLWorkbook workbook)
    {
        // A workbook without a CurveHistory sheet gives an empty history rather than an error.
        List<RegCurveHistory> result = [];
        if (!workbook.TryGetWorksheet(CurveHistorySheet.Name, out IXLWorksheet ws))
            return result;
        // The header row is located by its CurveId column, and its other headers are then mapped
        // to column numbers.
        int header = CurveDataWorkbooks.HeaderRow(ws, "CurveId");
        Dictionary<string, int> h = CurveDataWorkbooks.Headers(ws, header);
        // This sheet is parsed cell by cell rather than through Rows, so the schema's required
        // flags are not applied automatically. Date is checked here, and CurveId row by row below.
        if (!h.ContainsKey("Date"))
            throw new InvalidDataException($"Sheet '{CurveHistorySheet.Name}' needs the column Date.");
        // The tenor columns are the headers CurveGrid.Columns recognises, each paired with its
        // column number and its years, such as 0.25Y or 30Y.
        List<(int Column, double Years)> tenors = CurveGrid.Columns(h, false);
        // A sheet with nothing below the header gives last equal to header, so the loop does not
        // run.
        int last = ws.LastRowUsed()?.RowNumber() ?? header;
        // The limit counts every row between the header and the last used row, blank rows
        // included.
        if (last - header > 250000)
            throw new InvalidDataException($"{CurveHistorySheet.Name}: at most 250,000 rows are supported.");

        // One entry per CurveId, matched case-insensitively. It holds the curve object already
        // placed in the result and the raw per-day rate arrays, which stay aligned with the full
        // tenor list until the final pass trims them.
        Dictionary<string, (RegCurveHistory Curve, List<double?[]> Rows)> curves = new(StringComparer.OrdinalIgnoreCase);
        // Reads a cell as trimmed text, or an empty string when the column is absent or the cell
        // yields no string. Optional columns such as Currency, QuoteType or Source can therefore
        // be left off the sheet.
        string Cell(int r, string column) =>
            h.TryGetValue(column, out int c)
                ? IcsCurveDataWorkbook.Parse(ws.Cell(r, c), Text, $"{CurveHistorySheet.Name} row {r}.{column}") is string s ? s.Trim() : string.Empty
                : string.Empty;

        for (int r = header + 1; r <= last; r++)
        {
            string id = Cell(r, "CurveId");
            string dateText = Cell(r, "Date");
            // One slot per tenor column, so positions match the tenors list; a slot stays null
            // where the cell gives no number.
            double?[] rates = new double?[tenors.Count];
            bool any = false;
            for (int i = 0; i < tenors.Count; i++)
            {
                // A cell that does not parse to a double leaves its slot null, which the sheet
                // defines as no quote that day.
                object cell = IcsCurveDataWorkbook.Parse(ws.Cell(r, tenors[i].Column), Number, $"{CurveHistorySheet.Name} row {r}.{CurveGrid.Header(tenors[i].Years)}");
                if (cell is double rate)
                {
                    rates[i] = rate;
                    any = true;
                }
            }

            // A row counts as blank only when the id, the date and every rate are empty. A row
            // with a rate but no CurveId fails on the next check.
            if (id.Length == 0 && dateText.Length == 0 && !any)
                continue; // a blank row
            if (id.Length == 0)
                throw new InvalidDataException($"{CurveHistorySheet.Name} row {r}: CurveId is required.");
            // The tenor check sits inside the loop, after the blank-row skip, so a sheet with no
            // tenor columns and no data rows still reads as an empty history.
            if (tenors.Count == 0)
                throw new InvalidDataException($"Sheet '{CurveHistorySheet.Name}' needs tenor columns (0.25Y, 1Y, …).");
            // Throws on a blank or unreadable date, so every row that names a CurveId needs a
            // date.
            DateTime day = HistoryDate(dateText, r);

            // The currency and quote type read from this row (a blank quote type: ZeroAnnual, ChinaBond's spot).
            string currency = Cell(r, "Currency").ToUpperInvariant();
            string? quote = Cell(r, "QuoteType");
            // A blank QuoteType means ZeroAnnual. A type RegulatoryQuoteTypes cannot normalise is
            // kept as typed.
            string quoteType = quote.Length == 0 ? "ZeroAnnual" : RegulatoryQuoteTypes.Normalize(quote) is { Length: > 0 } normalized ? normalized : quote;
            // The first row of a CurveId fixes its quote type and source; later rows must agree.
            // Quote types must match exactly after defaulting, so a blank QuoteType on a later row
            // conflicts with a first row of ParAnnual. A blank currency on either side is
            // tolerated, and a later currency fills a blank one.
            if (!curves.TryGetValue(id, out (RegCurveHistory Curve, List<double?[]> Rows) entry))
            {
                entry = (new RegCurveHistory { CurveId = id, Currency = currency, QuoteType = quoteType, Source = Cell(r, "Source") }, new List<double?[]>());
                curves[id] = entry;
                // A curve joins the result the first time it appears, so curves keep the order in
                // which the sheet first names them.
                result.Add(entry.Curve);
            }
            else if (currency.Length > 0 && entry.Curve.Currency.Length > 0 && currency != entry.Curve.Currency || quoteType != entry.Curve.QuoteType)
                throw new InvalidDataException($"{CurveHistorySheet.Name} row {r}: curve '{id}' changes its Currency or QuoteType; a curve has one of each.");
            else if (entry.Curve.Currency.Length == 0)
                entry.Curve.Currency = currency;
            // Days and Rows grow together, one entry per sheet row, so index d pairs a date with
            // its rate array. Dates are neither sorted nor checked for duplicates here.
            entry.Curve.Days.Add(new RegCurveHistoryDay { Date = day });
            entry.Rows.Add(rates);
        }

        // A final pass trims each curve to the tenors it actually uses and builds its per-day rate
        // lists.
        foreach ((RegCurveHistory curve, List<double?[]> rows) in curves.Values)
        {
            // Only the tenors with a rate on some day are stored.
            List<int> filled = Enumerable.Range(0, tenors.Count).Where(i => rows.Any(row => row[i] != null)).ToList();
            // Example: columns 0.25Y, 1Y and 2Y, with 2Y blank on every day of a curve, give
            // Maturities [0.25, 1]. A day missing only 1Y keeps a null at that position, so each
            // Rates list stays aligned with Maturities.
            curve.Maturities = filled.Select(i => tenors[i].Years).ToList();
            for (int d = 0; d < rows.Count; d++)
                curve.Days[d].Rates = filled.Select(i => rows[d][i]).ToList();
        }

        return result;
    }

    /// <summary>
    /// Parses a history date. The listed text formats are tried first, under the invariant culture.
    /// Then a number in the accepted range is read as an OLE Automation date serial. Anything else
    /// throws an error that names the row.
    /// </summary>
    private static DateTime HistoryDate(string text, int row)
    {
        // The set is wider than the Manifest's: slashes, single-digit months and days, and the
        // compact yyyyMMdd form are also accepted.
        if (DateTime.TryParseExact(text, ["yyyy-MM-dd", "yyyy-MM-ddTHH:mm:ss", "yyyy/MM/dd", "yyyy/M/d", "yyyyMMdd", "dd/MM/yyyy"],
                CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime day))
            return day.Date;
        // A numeric string in the accepted range is taken as a serial day count. Any fractional
        // part, which is a time of day, is dropped by Date.
        if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double serial) && serial >= 1 && serial < 2958466)
            return DateTime.FromOADate(serial).Date;
        throw new InvalidDataException($"{CurveHistorySheet.Name} row {row}: Date '{text}' is not a date (use yyyy-mm-dd).");
    }

    /// <summary>The Key/Value pairs of the Manifest sheet, whenever it has them.</summary>
    private static Dictionary<string, string> ReadManifest(XLWorkbook workbook)
    {
        // Keys compare case-insensitively, so schemaversion and SchemaVersion are the same key.
        Dictionary<string, string> values = new(StringComparer.OrdinalIgnoreCase);
        if (!workbook.TryGetWorksheet("Manifest", out IXLWorksheet? ws))
            return values;
        int header;
        try
        {
            // A Manifest whose header row cannot be found is treated as having no pairs. The
            // caller then reports a wrong layout instead of a missing header.
            header = CurveDataWorkbooks.HeaderRow(ws, "Key");
        }
        catch (InvalidDataException)
        {
            return values;
        }

        Dictionary<string, int> h = CurveDataWorkbooks.Headers(ws, header);
        // Without a Value column no key can carry a value, so nothing is read.
        if (!h.ContainsKey("Value"))
            return values;
        foreach (IXLRow row in CurveDataWorkbooks.DataRows(ws, header))
        {
            string key = CurveDataWorkbooks.Text(row, h, "Key");
            // Rows with a blank Key are skipped, a blank Value is stored as an empty string, and a
            // repeated key keeps its last value.
            if (key.Length > 0)
                values[key] = CurveDataWorkbooks.Text(row, h, "Value");
        }

        return values;
    }

    /// <summary>
    /// The values of a table, one per maturity: the rows of the long sheet when it has the
    /// maturity column, otherwise one per filled tenor column of each grid row; a grid row
    /// with no values goes to <paramref name="withoutValues"/>.
    /// </summary>
    private static IEnumerable<(Row Row, double Maturity, double Value)> GridRows(
        XLWorkbook workbook, RegulatoryCurveDataSheet longSheet, RegulatoryCurveDataSheet gridSheet,
        string maturityHeader, string valueHeader, List<Row>? withoutValues = null)
    {
        // Both layouts share one worksheet name, so the sheet's columns decide which layout is
        // read. A workbook without the sheet yields nothing.
        if (!workbook.TryGetWorksheet(longSheet.Name, out IXLWorksheet? ws))
            yield break;
        // For both uses the first field is the same key column (CurveId or TableId) in either
        // layout, so the header row is found the same way.
        int header = CurveDataWorkbooks.HeaderRow(ws, longSheet.Fields[0].Header);
        Dictionary<string, int> h = CurveDataWorkbooks.Headers(ws, header);
        // A MaturityYears column marks the long layout; without it, tenor columns are required.
        if (h.ContainsKey(maturityHeader))
        {
            // Rows enforces the long sheet's required columns and values, so a row missing its
            // maturity or its value has already thrown before these reads.
            foreach (Row row in Rows(workbook, longSheet))
                yield return (row, row.D(maturityHeader)!.Value, row.D(valueHeader)!.Value);
        }
        else
        {
            List<(int Column, double Years)> tenors = CurveGrid.Columns(h, false);
            if (tenors.Count == 0)
                throw new InvalidDataException($"Sheet '{longSheet.Name}' needs tenor columns (1Y, 2Y, …) or {maturityHeader} and {valueHeader} columns.");
            // The tenor placeholder field is not a real column header, so only the named key
            // columns found on the sheet are read as text.
            List<RegulatoryCurveDataField> keyFields = gridSheet.Fields.Where(f => h.ContainsKey(f.Header)).ToList();
            // Required grid columns must exist as headers before any row is read: CurveId on the
            // market grid, TableId and Rating on the spread grid.
            List<string> missing = gridSheet.Fields.Where(f => f.Required && !h.ContainsKey(f.Header)).Select(f => f.Header).ToList();
            if (missing.Count > 0)
                throw new InvalidDataException($"Sheet '{longSheet.Name}' needs the column(s) {string.Join(", ", missing)}.");
            int last = ws.LastRowUsed()?.RowNumber() ?? header;
            for (int r = header + 1; r <= last; r++)
            {
                // A key value is kept only when it is non-empty text. A blank key cell is
                // therefore absent, and if it is required it fails below.
                Dictionary<string, object> values = new(StringComparer.OrdinalIgnoreCase);
                foreach (RegulatoryCurveDataField f in keyFields)
                    if (IcsCurveDataWorkbook.Parse(ws.Cell(r, h[f.Header]), Text, $"{longSheet.Name} row {r}.{f.Header}") is string s && s.Length > 0)
                        values[f.Header] = s;

                // Each tenor cell that parses to a number adds a (years, value) pair; other cells
                // stay out, matching "blank = no quote".
                List<(double Years, double Value)> filled = [];
                foreach ((int column, double years) in tenors)
                    if (IcsCurveDataWorkbook.Parse(ws.Cell(r, column), Number, $"{longSheet.Name} row {r}.{CurveGrid.Header(years)}") is double rate)
                        filled.Add((years, rate));

                // A row with neither key text nor values is skipped. A row with values but no
                // CurveId still reaches the required check and throws.
                if (values.Count == 0 && filled.Count == 0)
                    continue; // a blank row
                // Only required columns present on the sheet are checked; after the missing-column
                // check, that is every required one.
                foreach (RegulatoryCurveDataField f in gridSheet.Fields.Where(f => f.Required && h.ContainsKey(f.Header) && !values.ContainsKey(f.Header)))
                    throw new InvalidDataException($"{longSheet.Name} row {r}: {f.Header} is required.");
                // One Row instance is shared by all triples from this grid row, so its key fields
                // are parsed once.
                Row row = new(values);
                // Only a row with keys and no values goes to withoutValues, and only when the
                // caller passed a list.
                if (filled.Count == 0)
                    withoutValues?.Add(row);
                // Example: USD_SWAP with 0.04 under 1Y and 0.042 under 5Y yields (row, 1, 0.04)
                // and (row, 5, 0.042), in the order of the tenors list.
                foreach ((double years, double rate) in filled)
                    yield return (row, years, rate);
            }
        }
    }

    /// <summary>The rows of a sheet, as parsed values keyed by header.</summary>
    private static IEnumerable<Row> Rows(XLWorkbook workbook, RegulatoryCurveDataSheet sheet)
    {
        // Rows is an iterator. A missing sheet yields no rows, and every check below runs only
        // when the caller starts enumerating.
        if (!workbook.TryGetWorksheet(sheet.Name, out IXLWorksheet? ws))
            yield break;
        // The header row is found by the sheet's first field, for example Currency on most regime
        // sheets or Region on LICAT.
        int header = CurveDataWorkbooks.HeaderRow(ws, sheet.Fields[0].Header);
        Dictionary<string, int> h = CurveDataWorkbooks.Headers(ws, header);
        // Only required columns must exist; an optional column may be left out of the sheet and
        // reads as blank.
        List<string> missing = sheet.Fields.Where(f => f.Required && !h.ContainsKey(f.Header)).Select(f => f.Header).ToList();
        if (missing.Count > 0)
            throw new InvalidDataException($"Sheet '{sheet.Name}' needs the column(s) {string.Join(", ", missing)}.");
        int last = ws.LastRowUsed()?.RowNumber() ?? header;
        // The limit counts every row between the header and the last used row, blank ones
        // included.
        if (last - header > 250000)
            throw new InvalidDataException(sheet.Name + ": at most 250,000 rows are supported.");
        for (int r = header + 1; r <= last; r++)
        {
            // Values are keyed by header, case-insensitively, so the Row accessors find them
            // whatever the header's case.
            Dictionary<string, object> values = new(StringComparer.OrdinalIgnoreCase);
            bool any = false;
            foreach (RegulatoryCurveDataField field in sheet.Fields)
            {
                if (!h.TryGetValue(field.Header, out int c))
                    continue;
                // Rate columns parse as Number. The context string names the sheet, row and
                // header, so a parse error points at the cell.
                object parsed = IcsCurveDataWorkbook.Parse(
                    ws.Cell(r, c),
                    field.Type == Text ? Text : field.Type == Flag ? Flag : Number,
                    $"{sheet.Name} row {r}.{field.Header}");
                // An empty string counts as no value. A blank text cell therefore neither marks
                // the row as filled nor satisfies a required field.
                if (parsed is string s && s.Length == 0)
                    parsed = null!;
                if (parsed is not null)
                {
                    any = true;
                    values[field.Header] = parsed;
                }
            }

            if (!any)
                continue; // a blank row
            // Example: a Bermuda row with a Ufr but no Currency throws "Bermuda row 7: Currency is
            // required." and stops the whole read.
            foreach (RegulatoryCurveDataField field in sheet.Fields.Where(f => f.Required && !values.ContainsKey(f.Header)))
                throw new InvalidDataException($"{sheet.Name} row {r}: {field.Header} is required.");
            yield return new Row(values);
        }
    }

    /// <summary>One row of a regulatory curve data table: header → parsed value.</summary>
    private sealed class Row(Dictionary<string, object> values)
    {
        /// <summary>
        /// An absent or non-string value reads as an empty string, and any string is trimmed, so
        /// callers never get null.
        /// </summary>
        public string S(string header) => values.TryGetValue(header, out object v) && v is string s ? s.Trim() : string.Empty;

        /// <summary>
        /// Null when the column is blank or absent or its value is not a double; callers supply
        /// defaults with ??.
        /// </summary>
        public double? D(string header) => values.TryGetValue(header, out object v) && v is double d ? d : null;

        /// <summary>
        /// Null unless the parsed value is a bool, which lets a blank StressedCurves fall back to
        /// its default.
        /// </summary>
        public bool? B(string header) => values.TryGetValue(header, out object v) && v is bool b ? b : null;
    }

    /// <summary>Writes the standard regulatory curve data workbook with the inputs as values.</summary>
    public static void Write(string path, RegulatoryCurveData data)
    {
        // The arguments are checked before anything is built, so a bad path or null data never
        // produces a partial workbook.
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ArgumentNullException.ThrowIfNull(data);
        using XLWorkbook workbook = Build(data);
        // The workbook is built fully in memory, saved, and then disposed by the using
        // declaration.
        workbook.SaveAs(path);
    }

    /// <summary>The regulatory curve data workbook as a workbook.</summary>
    internal static XLWorkbook Build(RegulatoryCurveData data)
    {
        // The caller owns the returned workbook and must dispose it; Write does so with using.
        ArgumentNullException.ThrowIfNull(data);
        XLWorkbook workbook = new();
        // The ReadMe is appended first. It is followed by the Manifest, the data and regime
        // sheets, CurveHistory and the FieldGuide, in the order of the calls below.
        IcsCurveDataWorkbook.AppendTable(
            workbook,
            "ReadMe",
            "SCR Calculator — regulatory curve data (Bermuda, LICAT, MCT, NAIC, C-ROSS, LAGIC, HKRBC, SGRBC, SST, SAM)",
            "Values-only input of the Curve builder for the Bermuda, Canada LICAT, Canada MCT, US NAIC, China C-ROSS, Australia LAGIC, Hong Kong RBC, Singapore RBC 2, Swiss SST and South Africa SAM curves. Rates are decimals unless the header says Bps; formulas are rejected.",
            new[] { "Step", "Instruction" },
            new object[][]
            {
                [ 1, "MarketCurves holds one market curve per row, its rates across the tenor columns: government par yields (ParSemiAnnual), swap par rates (ParAnnual), zero rates (ZeroAnnual, ZeroSemiAnnual, ZeroContinuous) or spreads (Spread). The regime sheets name the curves they are built from. A curve row with no rates is not built (the checks list it); Bermuda then takes the run's swap curve from the Market tab when it has one." ],
                [ 2, "Bermuda: the risk-free curve is the market curve less CraBps to the LLP, extrapolated to the UFR at ConvergenceYears and extended to MaxMaturityYears (Extrapolation BMA, the default: a Nelson–Siegel–Svensson curve with the UFR as its long-term level, joined to the market curve by a linear spot adjustment; or SmithWilson, or LinearForward); Up/Down by ShockMethod; the standard approach curve adds the liquidity adjustment (1 − UncertaintyMargin) × Σ weight × (spread − default/downgrade cost). Settings BermudaMarketCurvesFrom = Run uses the run's Market swap curves less BermudaMarketCurveCraBps." ],
                [ 3, "LICAT: GovernmentCurveId is bootstrapped to spot rates with the LICAT formulas; SpreadCurveId gives the investment-grade index spread to 20 years. The LICAT engine grades, shocks and applies 90% of the spread to the liabilities." ],
                [ 4, "MCT: the government spot rates to LastObservableYears, graded linearly to UltimateRate at UltimateYears, plus ConstantBps + SpreadShare × the spread curve (graded to UltimatePremiumBps). The MCT engine shocks the risk-free curve and discounts the liabilities on the discount curve." ],
                [ 5, "NAIC: the Treasury forwards plus the VM-20 net spread (current spreads grading to long-term, less the baseline default cost and the spread-related factor adjustment) of the reinvestment mix. The NAIC statutory reserve of a liability without NAIC_StatutoryReserve is its value on this curve × (1 + reserve margin)." ],
                [ 6, "C-ROSS: the CurveHistory sheet holds one government spot curve per date (ChinaBond's CGB curve); the CROSS sheet averages it over ValuationWindowDays (750) and InterestRiskWindowDays (60) working days up to the ValuationDate, uses the average to T1Years (20), the Annex 1 two-step interpolation to UltimateRate (4.5%) at T2Years (40) and the ultimate rate beyond (the history should reach 40 years: the interpolation reads the average itself between 20 and 40). Valuation adds ValuationPremiumBps (45, 30 or 75 by business); Discount adds InterestRiskPremiumBps (45); both premiums fall linearly from T1 to nothing at T2. AdverseUp / AdverseDown stress the 60-day average by year with the Annex 3 table (or ShockTableId) and the ultimate rate by the year-40 stress. A ready moving average on MarketCurves (ValuationCurveId, InterestRiskCurveId) replaces the history." ],
                [ 7, "LAGIC: RiskFree is GovernmentCurveId (Commonwealth Government Securities) as annual-effective spot rates to LastObservableYears (30), then the last one-year forward rate held flat, or the spot rate graded linearly to UltimateRate at UltimateYears (60). Discount adds the LPS 112 standard illiquidity premium to the RiskFree forward rates: SpreadShare (33%) of the A-rated reference spread at ReferenceTenorYears (3 years) — SpreadCurveId over the government curve, or ReferenceSpreadBps — floored at 0 and capped at PremiumCapBps (150 bp), for the first PremiumYears (10), then LongTermPremiumBps (20 bp). IlliquidityPremiumBps (e.g. APRA's published figure) replaces the formula. The LAGIC engine values annuity blocks on Discount and the other life blocks on RiskFree." ],
                [ 8, "HKRBC: RiskFree is the Cap. 41R Sch. 4 specified risk-free curve — ReferenceCurveId (the currency's reference instruments: HKD, GBP and EUR par swap rates, less the credit risk adjustment of 10 bp and bootstrapped with 4, 2 and 1 coupons a year; zero coupon government bond rates for the others) to LastLiquidYears (blank: Table 1 — HKD 15, USD 30, CNY 10, THB 10, GBP 50, JPY 30, TWD 10, SGD 20, EUR 20), then a Smith–Wilson extrapolation to Ufr (blank: G.N. 4006 of 2024, e.g. 3.8% for HKD and USD) with the forward rate within ConvergenceToleranceBps (1 bp) of the UFR at ConvergenceYears (blank: Table 1 — 60, GBP 80; the criterion and the smallest alpha from 0.05 are a model assumption). StressedCurves TRUE also builds AdverseUp and AdverseDown (r.47): the observable rates to the last liquid point × (1 + the Table 2 factor; none on a negative rate), generated to the UFR × (1 ± UfrStress, 10%), each point within 200 bp of RiskFree. The HK RBC engine revalues assets and liabilities on RiskFree and the two stressed curves." ],
                [ 9, "SGRBC: RiskFree is the MAS Notice 133 Appendix 3C risk-free curve — GovernmentCurveId (the currency's government bond yields, e.g. SGS for SGD and US Treasuries for USD; par yields are bootstrapped to spot rates) to LastLiquidYears (blank: Appendix 3C — SGD 20, USD 30, Table 1 for 21 other currencies), then a Smith–Wilson extrapolation over ConvergencePeriodYears (blank: SGD 40, USD 30, Table 1) to Ufr (blank: 3.8% for SGD and USD, Table 1), its alpha the lowest multiple of 0.05 that brings the forward rate at the end of the period within ConvergenceToleranceBps (0.5 bp) of the UFR, and the UFR as the forward rate beyond. Only RiskFree is built: the SG RBC 2 engine applies the Table 4E adjustments to it at run time (so factor overrides apply) and adds the IP or MA of each liability. A currency outside Appendix 3C needs Ufr (and should give LastLiquidYears and ConvergencePeriodYears), or its curve supplied on the RegimeCurves tab." ],
                [ 10, "SST: RiskFree is the FINMA SST risk-free curve (Technische Beschreibung SST-Bilanz 2026 §3) — the zero rates of MarketCurveId (CHF: the SNB spot rates of Confederation bonds; EUR, USD, GBP: the EURIBOR, SOFR and SONIA swap zero rates; par rates are bootstrapped) at the input Maturities (blank: CHF 1–10 and 15; EUR 1–10, 15, 20, 30; USD and GBP 1–10, 15, 20, 30, 50), less CreditRiskAdjustmentBps (blank: EUR 30, the others 0), fitted with a Smith–Wilson curve (Alpha 0.1) to the Ufr (continuous; blank: CHF 0.55%, EUR 2.1%, USD and GBP the last data point). Only RiskFree is built; the SST engine uses it for the SST currency and the template currencies. A currency outside the four needs Ufr and Maturities." ],
                [ 11, "SAM: RiskFree is the nominal PA Government Bond Curve — bootstrapped from the overnight rate (ZaroniaRate from 30 June 2026, Sadr1tRate before; the valuation date chooses), Rate3M, Rate6M and the forward-implied Rate9M and Rate12M (simple, actual/365) and the R-series bond yields of NominalCurveId (each taken as a par bond with semi-annual coupons, priced back exactly; a model assumption), the zero rates linear in NACA, then the forward rates linear from the last liquid bond (LastLiquidYears; blank the longest bond) to the nominal UFR at ConvergenceYears (blank 120) and flat after. The nominal UFR is EiopaRealRate (the expected real rate EIOPA published in the year before the valuation year; blank: the published rate the application knows — 1.25% in 2023, 1.20% in 2024–2026 — with a warning beyond them) + InflationTargetMidpoint (4.5%); NominalUfr overrides it. Real: the CPI-linked bonds of RealCurveId in the same way, linear in NACC, to RealUfr (1.5%, NACC). Both are written as annual-effective rates (the PA publishes the nominal curve NACA and the real curve NACC)." ],
                [ 12, "Load it on the Curve builder page with Load curve data… (it loads the workbook into every regime with rows here and builds them; Reload and build all after editing), or name it in Settings BermudaCurveDataWorkbook, LicatCurveDataWorkbook, MctCurveDataWorkbook, NaicCurveDataWorkbook, CrossCurveDataWorkbook, LagicCurveDataWorkbook, HkRbcCurveDataWorkbook, SgRbcCurveDataWorkbook, SstCurveDataWorkbook and/or SamCurveDataWorkbook. Use the built curves (or set the matching …CurveSource to Built) to use them; Supplied keeps the BMA and RegimeCurves tabs." ],
                [ 13, "Mode: Illustrative or Controlled. The import warns about curves built in Mode Illustrative." ],
            });

        // SchemaVersion is written as held, or as the current layout name when empty, so a
        // workbook built from new data passes Read's prefix check. HeaderRow 4 records the row the
        // table headers sit on.
        IcsCurveDataWorkbook.AppendTable(
            workbook,
            "Manifest",
            "Workbook identity",
            $"SchemaVersion identifies the layout; ValuationDate is compared with the run's.",
            new[] { "Key", "Value" },
            new object[][]
            {
                [ "SchemaVersion", data.SchemaVersion.Length > 0 ? data.SchemaVersion : "SCR-REGCURVES-1.0" ],
                [ "Name", data.Name ],
                [ "Mode", data.Mode ],
                [ "ValuationDate", data.ValuationDate?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? string.Empty ],
                [ "HeaderRow", 4 ],
                [ "RateUnits", "Decimal (0.045 = 4.5%); columns ending Bps are basis points" ],
            });

        // Curves are grouped by trimmed, case-insensitive CurveId, matching the case-insensitive
        // lookups used when reading.
        List<IGrouping<string, RegMarketQuote>> curveGroups = [.. data.MarketCurves.GroupBy(q => q.CurveId.Trim(), StringComparer.OrdinalIgnoreCase)];
        // A grid row holds one Currency, Instrument, QuoteType and Source and one rate per tenor,
        // so the grid is used only when every curve fits; otherwise the long table keeps every
        // quote. With no quotes, All is true and the grid is written.
        if (curveGroups.All(g => CurveGrid.Unique(g.Select(x => x.MaturityYears)) && g.Select(x => (x.Currency, x.Instrument, x.QuoteType, x.Source)).Distinct().Count() == 1))
        {
            // The columns are the union of all curves' maturities, so a curve lacking one of them
            // gets a blank cell there.
            List<double> curveTenors = CurveGrid.Tenors(data.MarketCurves.Select(q => q.MaturityYears), false);
            // Without quotes the sheet starts on the standard 1Y to 30Y grid, so it still has tenor columns.
            if (curveTenors.Count == 0)
                curveTenors = [1, 2, 3, 5, 7, 10, 15, 20, 25, 30];
            // Rateless curves follow the quoted ones as rows carrying only the id, which Read
            // sends back to CurvesWithoutRates. An id that has gained quotes is left out so the
            // curve is not written twice.
            AppendGrid(
                workbook,
                MarketCurvesGridSheet,
                curveTenors,
                rate: true,
                curveGroups.Select(g => (object[])[.. new object?[] { g.Key, g.First().Currency, g.First().Instrument, g.First().QuoteType, g.First().Source }.Concat(CurveGrid.Values(curveTenors, g.Select(x => (x.MaturityYears, x.Rate)))),])
                    .Concat(data.CurvesWithoutRates.Where(id => data.Curve(id).Count == 0).Select(id => (object[])[id, null!, null!, null!, null!])));
        }
        else
        {
            // The long table writes one row per quote in stored order, in the MarketCurvesSheet
            // field order.
            Append(workbook, MarketCurvesSheet, data.MarketCurves.Select(q => (object[])[q.CurveId, q.Currency, q.Instrument, q.QuoteType, q.MaturityYears, q.Rate, q.Source]));
        }

        // Groups by trimmed TableId and Rating using the tuple's default, case-sensitive equality,
        // unlike the case-insensitive curve grouping.
        List<IGrouping<(string, string), RegTableValue>> tableGroups = [.. data.SpreadTables.GroupBy(q => (q.TableId.Trim(), q.Rating.Trim()))];
        // No table at all gives no tenor to head a grid, so the long table is written instead.
        if (tableGroups.Count > 0 && tableGroups.All(g => CurveGrid.Unique(g.Select(x => x.MaturityYears)) && g.Select(x => x.Source).Distinct().Count() == 1))
        {
            // Unlike the market curves there is no standard tenor list to fall back on; the count
            // check above makes one unnecessary.
            List<double> tableTenors = CurveGrid.Tenors(data.SpreadTables.Select(q => q.MaturityYears), false);
            // Each row holds TableId, Rating and the single Source, then the basis-point values by
            // tenor, left unformatted because rate is false.
            AppendGrid(
                workbook,
                SpreadTablesGridSheet,
                tableTenors,
                rate: false,
                tableGroups.Select(g => (object[])[.. new object[] { g.Key.Item1, g.Key.Item2, g.First().Source },.. CurveGrid.Values(tableTenors, g.Select(x => (x.MaturityYears, x.ValueBps))),]));
        }
        else
        {
            // The long table is used when a table and rating repeat a maturity or mix sources, or
            // when there is no table at all.
            Append(workbook, SpreadTablesSheet, data.SpreadTables.Select(q => (object[])[q.TableId, q.Rating, q.MaturityYears, q.ValueBps, q.Source]));
        }

        // Each array must list its values in the order of the sheet's Fields, because Append
        // writes the headers from Fields. A field added to a schema needs a matching value here
        // and a matching read in Read.
        Append(workbook, WeightsSheet, data.Weights.Select(q => (object[])[q.WeightSetId, q.Rating, q.Weight]));
        // DownFloor is written blank when absent, which reads back as no floor.
        Append(workbook, ShockTablesSheet, data.ShockTables.Select(q => (object[])[q.TableId, q.MaturityYears, q.UpRelative, q.UpAbsoluteBps, q.DownRelative, q.DownAbsoluteBps, q.DownFloor]));
        // Defaults that were filled in from blank cells are written out explicitly. A round trip
        // therefore turns those blanks into the spec defaults, while nullable settings such as Ufr
        // and Alpha stay blank.
        Append(workbook, BermudaSheet, data.Bermuda.Select(q => (object[])[q.Currency, q.MarketCurveId, q.GovernmentCurveId, q.CraBps, q.LlpYears, q.Ufr, q.ConvergenceYears, q.MaxMaturityYears, q.Extrapolation, q.ConvergenceToleranceBps, q.Alpha, q.ShockMethod, q.UpBps, q.DownBps, q.ShockTableId, q.SpreadTableId, q.DefaultCostTableId, q.WeightSetId, q.UncertaintyMargin, q.LaMaxYears, q.Source]));
        Append(workbook, LicatSheet, data.Licat.Select(q => (object[])[q.Region, q.Currency, q.GovernmentCurveId, q.Rate90Day, q.SpreadCurveId, q.MaxMaturityYears, q.Source]));
        Append(workbook, MctSheet, data.Mct.Select(q => (object[])[q.Currency, q.GovernmentCurveId, q.LastObservableYears, q.UltimateRate, q.UltimateYears, q.Liquidity, q.SpreadCurveId, q.SpreadShare, q.ConstantBps, q.UltimatePremiumBps, q.MaxMaturityYears, q.Source]));
        Append(workbook, NaicSheet, data.Naic.Select(q => (object[])[q.Currency, q.TreasuryCurveId, q.CurrentSpreadTableId, q.LongTermSpreadTableId, q.DefaultCostTableId, q.SpreadRelatedFactor, q.WeightSetId, q.ReinvestmentWalYears, q.GradeYears, q.MaxMaturityYears, q.Source]));
        // Window days are written as the parsed integers, so they pass Days unchanged on a round
        // trip.
        Append(workbook, CrossSheet, data.Cross.Select(q => (object[])[q.Currency, q.HistoryCurveId, q.ValuationCurveId, q.InterestRiskCurveId, q.ValuationWindowDays, q.InterestRiskWindowDays, q.T1Years, q.T2Years, q.UltimateRate, q.ValuationPremiumBps, q.InterestRiskPremiumBps, q.ShockTableId, q.MaxMaturityYears, q.Source]));
        Append(workbook, LagicSheet, data.Lagic.Select(q => (object[])[q.Currency, q.GovernmentCurveId, q.LastObservableYears, q.UltimateRate, q.UltimateYears, q.SpreadCurveId, q.ReferenceTenorYears, q.ReferenceSpreadBps, q.SpreadShare, q.PremiumCapBps, q.PremiumYears, q.LongTermPremiumBps, q.IlliquidityPremiumBps, q.MaxMaturityYears, q.Source]));
        // StressedCurves is written as a bool value under the boolean-tagged column, and the
        // nullable HK RBC settings stay blank when unset.
        Append(workbook, HkRbcSheet, data.HkRbc.Select(q => (object[])[q.Currency, q.ReferenceCurveId, q.LastLiquidYears, q.Ufr, q.CreditRiskAdjustmentBps, q.ConvergenceYears, q.ConvergenceToleranceBps, q.Alpha, q.MaxMaturityYears, q.StressedCurves, q.UfrStress, q.Source]));
        Append(workbook, SgRbcSheet, data.SgRbc.Select(q => (object[])[q.Currency, q.GovernmentCurveId, q.LastLiquidYears, q.ConvergencePeriodYears, q.Ufr, q.ConvergenceToleranceBps, q.Alpha, q.MaxMaturityYears, q.Source]));
        Append(workbook, SstSheet, data.Sst.Select(q => (object[])[q.Currency, q.MarketCurveId, q.CreditRiskAdjustmentBps, q.LastLiquidYears, q.Ufr, q.Alpha, q.Maturities, q.MaxMaturityYears, q.Source]));
        Append(workbook, SamSheet, data.Sam.Select(q => (object[])[q.Currency, q.ZaroniaRate, q.Sadr1tRate, q.Rate3M, q.Rate6M, q.Rate9M, q.Rate12M, q.NominalCurveId, q.RealCurveId, q.LastLiquidYears, q.RealLastLiquidYears, q.EiopaRealRate, q.InflationTargetMidpoint, q.NominalUfr, q.RealUfr, q.ConvergenceYears, q.MaxMaturityYears, q.Source]));
        // History tenors are the union over all curves. With no history, a standard 0.25Y to 50Y
        // grid heads the sheet so that it still has tenor columns.
        List<double> historyTenors = [.. CurveGrid.Tenors(data.CurveHistory.SelectMany(v => v.Maturities), false)];
        if (historyTenors.Count == 0)
            historyTenors = [.25, .5, 1, 2, 3, 5, 7, 10, 15, 20, 30, 40, 50];
        // Writes one row per curve and day, with dates ascending within each curve as yyyy-MM-dd
        // text that HistoryDate reads back. Null rates are dropped, and the index check guards a
        // Rates list shorter than Maturities.
        AppendGrid(
            workbook,
            CurveHistorySheet,
            historyTenors,
            rate: true,
            data.CurveHistory.SelectMany(x => x.Days.OrderBy(d => d.Date).Select(d =>
                (object[])[.. new object[] { x.CurveId, x.Currency, x.QuoteType, d.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), x.Source },.. CurveGrid.Values(historyTenors, x.Maturities.Select((m, i) => (m, i < d.Rates.Count ? d.Rates[i] : null)).Where(p => p.Item2 != null).Select(p => (p.m, p.Item2!.Value)))])));

        // The guide lists the fields of Sheets, which holds the grid layouts of MarketCurves and
        // SpreadTables rather than the long ones. Its tenor rows therefore show the placeholder
        // header.
        IcsCurveDataWorkbook.AppendTable(
            workbook,
            "FieldGuide",
            "Field-level guide",
            "The columns of every sheet.",
            new[] { "Sheet", "Header", "Type", "Required", "Description" },
            Sheets.SelectMany(s => s.Fields.Select(f => (object[])[s.Name, f.Header, f.Type, f.Required, f.Description])).ToArray());
        return workbook;
    }

    /// <summary>An input table in tenor columns: one row per curve or table, one column per tenor (the header the tenor's years), the key fields before.</summary>
    private static void AppendGrid(
        XLWorkbook workbook,
        RegulatoryCurveDataSheet sheet,
        IReadOnlyList<double> tenors,
        bool rate,
        IEnumerable<object[]> rows)
    {
        // Every field but the last is a key column. The last one is the tenor placeholder, which
        // is replaced by one header per tenor.
        List<string> keyHeaders = [.. sheet.Fields.Take(sheet.Fields.Count - 1).Select(f => f.Header)];
        // Example: tenors [1, 2, 30] on the market grid give CurveId, Currency, Instrument,
        // QuoteType and Source, then the CurveGrid.Header text of each tenor.
        string[] headers = [.. keyHeaders, .. tenors.Select(CurveGrid.Header)];
        object[][] data = [.. rows];
        IXLWorksheet ws = IcsCurveDataWorkbook.AppendTable(workbook, sheet.Name, sheet.Name, sheet.Purpose, headers, data);
        // Only the tenor columns get the narrow width and, for rates, the 0.000% format.
        for (int c = keyHeaders.Count; c < headers.Length; c++)
        {
            ws.Column(c + 1).Width = 9;
            if (rate)
                ws.Column(c + 1).Style.NumberFormat.Format = "0.000%";
        }

        // The data sits in rows 5 to 4 + n under the header on row 4, so only those cells are
        // painted as input; an empty table paints nothing.
        if (data.Length > 0)
            CurveDataWorkbooks.PaintInput(ws.Range(5, 1, 4 + data.Length, headers.Length));
        // Freezing the key columns keeps the ids in view while scrolling across the tenors.
        ws.SheetView.FreezeColumns(keyHeaders.Count);
    }

    /// <summary>
    /// Writes a long table whose headers are the sheet's fields in order, formats its Rate columns
    /// as percentages and paints the data rows as input.
    /// </summary>
    private static void Append(
        XLWorkbook workbook, RegulatoryCurveDataSheet sheet, IEnumerable<object[]> rows)
    {
        object[][] data = [.. rows];
        IXLWorksheet ws = IcsCurveDataWorkbook.AppendTable(
            workbook, sheet.Name, sheet.Name, sheet.Purpose,
            [.. sheet.Fields.Select(f => f.Header)], data);
        for (int c = 0; c < sheet.Fields.Count; c++)
        {
            // Only Rate fields get the percentage format; basis-point and year columns stay plain
            // numbers.
            if (sheet.Fields[c].Type == Rate)
                ws.Column(c + 1).Style.NumberFormat.Format = "0.0000%";
        }

        // The same row-5 start as the grid applies: the range covers exactly the written data rows
        // and every field column.
        if (data.Length > 0)
            CurveDataWorkbooks.PaintInput(ws.Range(5, 1, 4 + data.Length, sheet.Fields.Count));
    }

    /// <summary>
    /// Reorders the arguments for the field record, whose constructor takes the required flag
    /// before the description. A field is optional unless required is passed.
    /// </summary>
    private static RegulatoryCurveDataField F(string header, string type, string description = "", bool required = false) =>
        new(header, type, required, description);

    /// <summary>
    /// The Singapore RBC 2 curve parameters at Appendix 3C for each currency of the table, as an intro fragment
    /// <c>CUR v</c> (<see cref="SgRbcFactors.CurveCurrencies"/> order).
    /// </summary>
    private static string Appendix3C(Func<(double LastLiquid, double Convergence, double Ufr), string> value) =>
        string.Join(", ", SgRbcFactors.CurveCurrencies.Select(c => SgRbcFactors.CurveParameters(c) is { } p ? $"{c} {value(p)}" : c));
}

/// <summary>One regulatory curve data sheet: a long table, or an input grid in tenor columns.</summary>
/// <param name="Name">The sheet name.</param>
/// <param name="Purpose">What it is for (the intro row).</param>
/// <param name="Fields">The columns.</param>
public sealed record RegulatoryCurveDataSheet(
    string Name,
    string Purpose,
    IReadOnlyList<RegulatoryCurveDataField> Fields);
