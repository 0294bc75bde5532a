/*
 * Builds the BMA risk-free curves for each currency and collects them in one shared
 * RegulatoryCurveBuild, which Build returns. Build walks the Bermuda rows, logs an error for a
 * blank or repeated currency and skips that row, and runs BuildCurrency for every other row inside
 * build.Guarded. BuildCurrency picks market zeros from either the run's market swap curve or a
 * declared curve and subtracts the CRA. It checks the row's parameters, then builds a base zero
 * function by linear forward, BMA Nelson–Siegel–Svensson or Smith–Wilson, and evaluates it on an
 * annual grid. Shocks and the optional liquidity adjustment are applied to those grid rates, and
 * the results are written as curve points, table rows and one provenance line.
 */
using System.Globalization;
using MimeNo.Engine.CurveBuilding.Ics;
using MimeNo.Models;

namespace MimeNo.Engine.CurveBuilding.Regulatory;

/// <summary>
/// The Bermuda (BMA) risk-free curve build per currency. The market zero curve, less the credit risk
/// adjustment, is extrapolated to the ultimate forward rate by one of three methods: a linear forward,
/// the BMA Nelson–Siegel–Svensson method, or Smith–Wilson. The build adds up and down curves from
/// parallel bp shocks or a shock table. Where a spreading table is named, it also adds the standard
/// approach curve (base plus liquidity adjustment).
/// </summary>
public static partial class BermudaRegulatoryCurveBuilder
{
    /// <summary>Per-tenor rows: market zero, base, forward, up, down and the standard approach.</summary>
    public const string TableRiskFree = "BmaCurves";
    /// <summary>
    /// Table that receives one row per built currency, holding the extrapolation method and its
    /// fitted parameters.
    /// </summary>
    public const string TableFit = "BmaFit";
    public const string TableLiquidity = "BmaLiquidityAdjustment";
    /// <summary>
    /// Table passed to RegulatoryCurveMath.Zeros when zeros are read from a declared market or
    /// government curve.
    /// </summary>
    public const string TableMarket = "BmaMarketZeros";

    /// <summary>
    /// Returns the accumulated build; a currency that fails validation inside BuildCurrency does
    /// not stop the other rows from being processed here.
    /// </summary>
    public static RegulatoryCurveBuild Build(
        RegulatoryCurveData data, RunModel? run, MarketCurveOrigin origin, double runCraBps)
    {
        ArgumentNullException.ThrowIfNull(data);
        var build = new RegulatoryCurveBuild();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var spec in data.Bermuda)
        {
            // Currencies are trimmed and upper-cased, so " usd" and "USD" count as the same key in
            // the case-insensitive set below.
            var currency = (spec.Currency ?? string.Empty).Trim().ToUpperInvariant();
            if (currency.Length == 0)
            {
                build.Error("CURRENCY", "A Bermuda row has no Currency.", "Bermuda", string.Empty);
                continue;
            }
            // HashSet.Add returns false on a repeat, so the first row for a currency is built and
            // each later one is only reported as DUPLICATE.
            if (!seen.Add(currency))
            {
                build.Error("DUPLICATE", "The Bermuda sheet has " + currency + " more than once.",
                    "Bermuda", currency);
                continue;
            }
            build.Guarded(currency, "Bermuda", () => BuildCurrency(data, run, origin, runCraBps, spec, currency, build));
        }
        return build;
    }

    private static void BuildCurrency(
        RegulatoryCurveData data, RunModel? run, MarketCurveOrigin origin, double runCraBps,
        BermudaCurveSpec spec, string currency, RegulatoryCurveBuild build)
    {
        // The Market tab's MarketSwap Base, per currency — read once per currency, never per tenor.
        var runRates = run is null ? [] : CurveBuildService.RunMarketCurve(run, currency);
        // The declared id is checked before any rates are read; a blank id yields an empty list
        // rather than a lookup.
        data.RequireDeclared(spec.MarketCurveId, "MarketCurveId", currency, "Bermuda");
        var declared = string.IsNullOrWhiteSpace(spec.MarketCurveId)
            ? new List<RegMarketQuote>()
            : data.Curve(spec.MarketCurveId);
        // With origin Run, the run curve wins whenever it has at least two points. With any other
        // origin, the declared curve wins and the run curve is only a fallback when the declared
        // one is empty. Example: origin Run, run has one point, declared has five quotes, so
        // useRun is false and the declared curve is used.
        var useRun = origin == MarketCurveOrigin.Run ? runRates.Count >= 2 : declared.Count == 0 && runRates.Count >= 2;
        // Neither source is usable, so the currency is skipped with a warning and no rows or
        // points are written for it.
        if (!useRun && declared.Count == 0)
        {
            build.Warning("NO_MARKET_DATA", !string.IsNullOrWhiteSpace(spec.MarketCurveId)
                    ? currency + " is not built: there are no rates for market curve '" + spec.MarketCurveId
                        + "' on the MarketCurves sheet and the run has no " + currency + " market swap curve (Market tab)."
                    : currency + " is not built: the Bermuda row names no market curve and the run has no "
                        + currency + " market swap curve (Market tab).",
                "MarketCurves", currency);
            return;
        }
        List<(double T, double Rate)> zeros;
        double cra;
        string marketNote;
        if (useRun)
        {
            // The run curve has at least two points here, so zeros[^1] below is always valid.
            zeros = runRates.Select(p => (p.Item1, p.Item2)).ToList();
            // Run-sourced zeros take the CRA passed by the caller, not the row's CraBps.
            cra = runCraBps;
            marketNote = string.Create(CultureInfo.InvariantCulture, $"run market swap curve ({zeros.Count} tenors to {zeros[^1].T:0.##}Y) less {cra:0.##} bp");
            if (origin != MarketCurveOrigin.Run)
            {
                build.Information("RUN_MARKET_CURVE",
                    !string.IsNullOrWhiteSpace(spec.MarketCurveId)
                        ? currency + ": market curve '" + spec.MarketCurveId + "' has no rates; the run's " + currency + " market swap curve is used."
                        : currency + ": the Bermuda row names no market curve; the run's " + currency + " market swap curve is used.",
                    "Market", currency);
            }
        }
        else
        {
            // Origin Run was asked for but the run curve had fewer than two points, so the
            // declared curve is used and the fallback is noted.
            if (origin == MarketCurveOrigin.Run)
            {
                build.Information("RUN_MARKET_CURVE",
                    "The run has no market swap curve for " + currency + " (Market tab, MarketSwap Base); the curve data's market curve '"
                        + spec.MarketCurveId + "' is used.", "Market", currency);
            }
            var table = build.Table(TableMarket);
            zeros = RegulatoryCurveMath.Zeros(declared, spec.MarketCurveId, table, currency);
            var curveCurrency = RegulatoryCurveMath.CurrencyOf(declared);
            // A currency mismatch is only a warning; the curve is still built from the named
            // market curve.
            if (curveCurrency.Length > 0 && curveCurrency != currency)
            {
                build.Warning("CURVE_CURRENCY",
                    "The " + currency + " row uses market curve '" + spec.MarketCurveId + "', which is in " + curveCurrency + ".",
                    "Bermuda", currency);
            }
            cra = spec.CraBps;
            // The first non-blank instrument name is used only in the descriptive note.
            var metric = declared.Select(q => q.Instrument).FirstOrDefault(i => !string.IsNullOrWhiteSpace(i)) ?? "market";
            marketNote = string.Create(CultureInfo.InvariantCulture,
                $"'{spec.MarketCurveId}' ({metric}, {declared.Count} quotes to {zeros[^1].T:0.##}Y) less {cra:0.##} bp");
        }
        // The 0–200 bp range applies to the CRA from either source.
        Guard.Require(double.IsFinite(cra) && cra >= 0 && cra <= 200, "CRA",
            currency + ": the credit risk adjustment must be between 0 and 200 bp.", "Bermuda");

        var llp = spec.LlpYears;
        // LLP must be a whole year, within 1e-9, because it is used below as the count of annual
        // anchor maturities.
        Guard.Require(double.IsFinite(llp) && llp >= 1 && llp <= 100 && Math.Abs(llp - Math.Round(llp)) < 1e-9,
            "LLP", currency + ": LlpYears must be a whole number of years from 1 to 100.", "Bermuda");
        if (spec.Ufr is not { } ufrValue)
        {
            throw new ModelException("UFR",
                currency + ": the Bermuda row needs the ultimate forward rate (Ufr, e.g. 0.042).", "Bermuda");
        }
        var ufr = ufrValue;
        // Both bounds are exclusive: -0.05 and 0.2 themselves are rejected.
        Guard.Require(double.IsFinite(ufr) && ufr > -0.05 && ufr < 0.2, "UFR",
            currency + ": Ufr must be an annual rate such as 0.042.", "Bermuda");
        var convergence = spec.ConvergenceYears;
        // Convergence must come strictly after the LLP. LLP 20 with convergence 20 fails;
        // convergence 60 passes.
        Guard.Require(double.IsFinite(convergence) && convergence > llp && convergence <= 200,
            "CONVERGENCE",
            currency + ": ConvergenceYears must be after the last liquid point (" + llp.ToString("0", CultureInfo.InvariantCulture) + "Y).",
            "Bermuda");
        var maximum = spec.MaxMaturityYears;
        // The maximum maturity may equal the LLP, but unlike convergence it may not be before it.
        Guard.Require(double.IsFinite(maximum) && maximum >= llp && maximum <= 200, "MAX_MATURITY",
            currency + ": MaxMaturityYears must be at least the last liquid point and at most 200.", "Bermuda");
        // A market curve ending before the LLP only warns; the anchor maturities still run all the
        // way to the LLP.
        if (zeros[^1].T < llp - 1e-9)
        {
            build.Warning("MARKET_SHORT",
                currency + ": the market curve ends at " + zeros[^1].T.ToString("0.##", CultureInfo.InvariantCulture)
                    + "Y, before the last liquid point (" + llp.ToString("0", CultureInfo.InvariantCulture)
                    + "Y); its last rate is used flat up to it.",
                "MarketCurves", currency);
        }

        // Annual maturities to the last liquid point and the market rates there, less the CRA.
        var maturities = Enumerable.Range(1, (int)Math.Round(llp)).Select(t => (double)t).ToArray();
        // The CRA is converted from bp to a rate. A 3.50% zero at 10Y less 35 bp gives 0.035 -
        // 0.0035 = 0.0315.
        var marketRates = maturities.Select(t => RegulatoryCurveMath.Interpolate(zeros, t) - cra * 0.0001).ToArray();
        var anchor = maturities.Zip(marketRates, (t, z) => (T: t, Rate: z)).ToList();

        // The base curve: a linear forward, the BMA method (NSS with β0 = UFR, a spread spline and a
        // linear spot adjustment so the forward at the convergence point is the UFR), or Smith–Wilson.
        string method;
        Func<double, double> baseZero;
        // Any normalized value other than LinearForward or BMA falls through to the Smith–Wilson
        // branch.
        var extrapolation = BermudaExtrapolation.Normalize(spec.Extrapolation);
        if (extrapolation == "LinearForward")
        {
            baseZero = RegulatoryCurveMath.LinearForward(anchor, llp, ufr, convergence);
            method = "linear forward";
            build.Row(TableFit, ModelRow.Of(
                ("currency", currency), ("method", "LinearForward"), ("llpYears", llp), ("ufr", ufr),
                ("convergenceYears", convergence), ("craBps", cra), ("marketCurves", marketNote)));
        }
        else if (extrapolation == "BMA")
        {
            // A null governmentZeros is passed to the NSS fit whenever no government curve is
            // named or the named one has no rates.
            List<(double T, double Rate)>? governmentZeros = null;
            string governmentNote = "the market curve";
            if (!string.IsNullOrWhiteSpace(spec.GovernmentCurveId))
            {
                var declaredGovernment = data.Curve(spec.GovernmentCurveId);
                // An empty government curve is checked for declaration and then only warned about;
                // the build continues on the market curve.
                if (declaredGovernment.Count == 0)
                {
                    data.RequireDeclared(spec.GovernmentCurveId, "GovernmentCurveId", currency, "Bermuda");
                    build.Warning("NO_MARKET_DATA", currency + ": government curve '" + spec.GovernmentCurveId
                        + "' has no rates; the Nelson–Siegel–Svensson curve is fitted to the market curve.", "MarketCurves", currency);
                }
                else
                {
                    governmentZeros = RegulatoryCurveMath.Zeros(declaredGovernment, spec.GovernmentCurveId, build.Table(TableMarket), currency);
                    governmentNote = "'" + spec.GovernmentCurveId + "'";
                }
            }
            var nss = RegulatoryCurveMath.BmaNelsonSiegelSvensson(anchor, governmentZeros, llp, ufr, convergence);
            baseZero = nss.Spot;
            method = string.Create(CultureInfo.InvariantCulture, $"BMA: spread over a Nelson–Siegel–Svensson curve fitted to {governmentNote} (β0 = UFR, τ1 {nss.Tau1:0.##}, τ2 {nss.Tau2:0.##}, fit error {nss.RmseBps:0.#} bp) splined from {nss.SpreadAtLlpBps:0.#} bp at {llp:0}Y to zero at {convergence:0}Y, a linear spot adjustment of {nss.AdjustmentBps:0.#} bp at {convergence:0}Y so the forward reaches the UFR, the UFR forward beyond");
            build.Row(TableFit, ModelRow.Of(
                ("currency", currency),
                ("method", "BMA: NSS (β0 = UFR) + spread spline + linear spot adjustment"),
                ("nssFittedTo", governmentNote),
                ("llpYears", llp),
                ("ufr", ufr), ("convergenceYears", convergence),
                ("beta0", nss.Betas[0]), ("beta1", nss.Betas[1]), ("beta2", nss.Betas[2]), ("beta3", nss.Betas[3]),
                ("tau1", nss.Tau1), ("tau2", nss.Tau2), ("fitRmseBps", nss.RmseBps),
                ("spreadAtLlpBps", nss.SpreadAtLlpBps), ("forwardBeforeAdjustment", nss.ForwardBeforeAdjustment),
                ("adjustmentBps", nss.AdjustmentBps), ("spotAtConvergence", nss.SpotAtConvergence),
                ("craBps", cra), ("marketCurves", marketNote)));
        }
        else
        {
            // The tolerance defaults to 1 bp when it is missing, non-finite, zero or negative.
            double tolerance = double.IsFinite(spec.ConvergenceToleranceBps) && spec.ConvergenceToleranceBps > 0
                ? spec.ConvergenceToleranceBps
                : 1;
            // Only a fixed alpha is range-checked; a null Alpha is passed through, and the alpha
            // reported afterwards comes from the fit.
            if (spec.Alpha is { } fixedAlpha)
            {
                Guard.Require(double.IsFinite(fixedAlpha) && fixedAlpha >= 0.05 && fixedAlpha <= 20,
                    "ALPHA", currency + ": Alpha must be between 0.05 and 20.", "Bermuda");
            }
            var (curve, alpha, convergenceGap) = RegulatoryCurveMath.SmithWilsonFit(
                maturities, marketRates, ufr, convergence, tolerance, spec.Alpha, maximum, "Bermuda", null);
            // The convergence gap is only warned about for a fixed alpha, and it never stops the
            // build.
            if (spec.Alpha is not null && convergenceGap > tolerance)
            {
                build.Warning("CONVERGENCE",
                    currency + ": with the fixed alpha " + alpha.ToString("0.####", CultureInfo.InvariantCulture) + " the forward rate at " + convergence.ToString("0", CultureInfo.InvariantCulture)
                    + "Y is " + convergenceGap.ToString("0.##", CultureInfo.InvariantCulture) + " bp from the UFR (tolerance "
                    + tolerance.ToString("0.##", CultureInfo.InvariantCulture) + " bp).", "Bermuda", currency);
            }
            baseZero = curve.Spot;
            method = string.Create(CultureInfo.InvariantCulture, $"Smith–Wilson, alpha {alpha:0.######}, {convergenceGap:0.###} bp from the UFR at {convergence:0}Y");
            build.Row(TableFit, ModelRow.Of(
                ("currency", currency), ("method", "SmithWilson"),
                ("llpYears", llp), ("ufr", ufr), ("convergenceYears", convergence),
                ("alpha", alpha), ("convergenceGapBps", convergenceGap), ("toleranceBps", tolerance),
                ("craBps", cra), ("marketCurves", marketNote)));
        }

        // Grid to the maximum maturity.
        var grid = RegulatoryCurveMath.Grid(maximum, 1, true);
        // The base function is evaluated once per grid point. These rates feed the shocks, the
        // output points and the 10Y figure, and every later array is indexed the same way as grid.
        var baseRates = grid.Select(t => (T: t, Rate: baseZero(t))).ToList();
        foreach (var (t, rate) in baseRates)
        {
            // Rates must stay above -1 because Forward takes log(1 + rate); at or below -1 the log
            // is undefined.
            Guard.Require(double.IsFinite(rate) && rate > -1, "BASE_RATE",
                currency + ": the extrapolated curve is not finite at " + t.ToString("0.##", CultureInfo.InvariantCulture) + "Y.", "Bermuda");
        }

        // The shocked curves: parallel in bp or by shock table.
        var (up, down, shockNote) = Shocks(data, spec, currency, baseRates);

        // The standard approach: the base plus the liquidity adjustment, where a spreading table is named.
        Func<double, double>? fit = null;
        var fitNote = "no standard approach curve (SpreadTableId blank)";
        if (!string.IsNullOrWhiteSpace(spec.SpreadTableId))
        {
            (fit, fitNote) = LiquidityAdjustment(data, spec, currency, build);
        }

        const string Version = "Curve builder — Bermuda (BMA risk-free curve, shocks and standard approach) 1.0";
        // Each grid tenor adds Base, InterestUp and InterestDown points, a StandardApproach point
        // when a liquidity fit exists, and one TableRiskFree row.
        for (var i = 0; i < grid.Count; i++)
        {
            var t = grid[i];
            var baseRate = baseRates[i].Rate;

            build.BermudaCurves.Add(Point(currency, "Base", t, baseRate,
                Version + "; BMA risk-free: " + marketNote + ", " + method));
            build.BermudaCurves.Add(Point(currency, "InterestUp", t, up[i], Version + "; " + shockNote + " (up)"));
            build.BermudaCurves.Add(Point(currency, "InterestDown", t, down[i], Version + "; " + shockNote + " (down)"));
            // With no spread table, fit is null, so no StandardApproach point is added and the
            // table's liquidity and standard-approach cells are null.
            var liquidityAdjustment = fit?.Invoke(t);
            if (liquidityAdjustment is { } adjustment)
            {
                build.BermudaCurves.Add(Point(currency, "StandardApproach", t, baseRate + adjustment,
                    Version + "; standard approach: " + fitNote));
            }
            build.Row(TableRiskFree, ModelRow.Of(
                ("currency", currency), ("tenor", t),
                ("marketZero", t >= 1 - 1e-9 && t <= llp + 1e-9 ? RegulatoryCurveMath.Interpolate(anchor, t) : null),
                ("base", baseRate),
                ("forwardContinuous", Forward(baseZero, t)),
                ("up", up[i]),
                ("down", down[i]),
                ("liquidityAdjustment", liquidityAdjustment),
                ("standardApproach", liquidityAdjustment is { } a ? baseRate + a : null)));
        }

        // The 10Y rate is interpolated from the base grid only for the provenance summary.
        var tenY = RegulatoryCurveMath.Interpolate(baseRates, 10);
        build.Provenance.Add((currency, string.Create(CultureInfo.InvariantCulture,
            $"{marketNote}; LLP {llp:0}Y, UFR {ufr:0.00%} at {convergence:0}Y ({method}); 10Y {tenY:0.0000%}; shocks {shockNote}; {fitNote}")));
    }

    private static readonly double[] LiquidityAuditMaturities = [1, 2, 3, 5, 7, 10, 15, 20, 30];

    /// <summary>
    /// Projects one shock-table column into (maturity, value) pairs for interpolation by maturity.
    /// </summary>
    private static List<(double T, double V)> Field(IReadOnlyList<RegShockRow> rows, Func<RegShockRow, double> f)
        => rows.Select(r => (r.MaturityYears, f(r))).ToList();

    private static (double[] Up, double[] Down, string Description) Shocks(
        RegulatoryCurveData data, BermudaCurveSpec spec, string currency, List<(double T, double R)> baseRates)
    {
        // Spaces are removed, and a blank method means Parallel.
        var method = (spec.ShockMethod ?? string.Empty).Replace(" ", string.Empty);
        var up = new double[baseRates.Count];
        var down = new double[baseRates.Count];
        if (method.Length == 0 || method.Equals("Parallel", StringComparison.OrdinalIgnoreCase))
        {
            // Parallel shifts add UpBps and subtract DownBps at every tenor, with no floor. A base
            // of 3% with 100 up and 50 down gives 4% and 2.5%.
            Guard.Require(double.IsFinite(spec.UpBps) && double.IsFinite(spec.DownBps) && spec.UpBps >= 0 && spec.DownBps >= 0,
                "SHOCK", currency + ": UpBps and DownBps must be basis points at or above zero.", "Bermuda");
            for (var i = 0; i < baseRates.Count; i++)
            {
                up[i] = baseRates[i].R + spec.UpBps * 0.0001;
                down[i] = baseRates[i].R - spec.DownBps * 0.0001;
            }
            return (up, down, "parallel +" + spec.UpBps.ToString("0.##", CultureInfo.InvariantCulture)
                + " / −" + spec.DownBps.ToString("0.##", CultureInfo.InvariantCulture) + " bp");
        }
        // Anything other than Parallel must be Table, compared case-insensitively.
        Guard.Require(method.Equals("Table", StringComparison.OrdinalIgnoreCase),
            "SHOCK_METHOD", currency + ": ShockMethod must be Parallel or Table.", "Bermuda");
        // Rows with a non-finite maturity are dropped and the rest are sorted ascending, so each
        // column is interpolated along increasing maturities.
        var rows = data.ShockTable(spec.ShockTableId).Where(r => double.IsFinite(r.MaturityYears)).OrderBy(r => r.MaturityYears).ToList();
        Guard.Require(rows.Count > 0, "SHOCK_TABLE", currency + ": there is no shock table '" + spec.ShockTableId
            + "' on the ShockTables sheet.", "ShockTables");
        var upRelative = Field(rows, r => r.UpRelative);
        var upAbsolute = Field(rows, r => r.UpAbsoluteBps);
        var downRelative = Field(rows, r => r.DownRelative);
        var downAbsolute = Field(rows, r => r.DownAbsoluteBps);
        // The floor is optional per row; only rows with a finite floor form the floor curve, and
        // if none do, no floor applies.
        var down_floor = rows.Where(r => r.DownFloor is { } f && double.IsFinite(f)).Select(r => (r.MaturityYears, r.DownFloor!.Value)).ToList();
        for (var i = 0; i < baseRates.Count; i++)
        {
            var (t, rate) = baseRates[i];
            // Relative and absolute parts combine. A rate of 0.03 with relative 0.2 and 10 bp
            // absolute gives 0.036 + 0.001 = 0.037.
            up[i] = rate * (1 + RegulatoryCurveMath.Interpolate(upRelative, t))
                + RegulatoryCurveMath.Interpolate(upAbsolute, t) * 0.0001;
            // The same pattern applies downward: 0.03 with relative 0.2 and 10 bp gives 0.024 -
            // 0.001 = 0.023.
            var value = rate * (1 - RegulatoryCurveMath.Interpolate(downRelative, t))
                - RegulatoryCurveMath.Interpolate(downAbsolute, t) * 0.0001;
            if (down_floor.Count > 0)
            {
                var floor = RegulatoryCurveMath.Interpolate(down_floor, t);
                // The down rate is raised to the floor but never above the base rate. With a floor
                // of 0.025, max(0.023, 0.025) = 0.025 and min(0.03, 0.025) = 0.025. A floor above
                // the base leaves the down rate equal to the base.
                value = Math.Min(rate, Math.Max(value, floor));
            }
            down[i] = value;
        }
        return (up, down, "shock table '" + spec.ShockTableId + "'");
    }

    /// <summary>
    /// Estimates the continuously compounded forward as a central difference of t·ln(1 + zero(t)),
    /// treating zero as an annually compounded spot rate.
    /// </summary>
    private static double Forward(Func<double, double> zero, double t)
    {
        const double Step = 0.0001;
        // The lower point is clamped to 1e-6 so that t = 0 or very short tenors never evaluate the
        // curve at zero or a negative time.
        var lo = Math.Max(1e-6, t - Step);
        var hi = t + Step;
        return (hi * Math.Log(1 + zero(hi)) - lo * Math.Log(1 + zero(lo))) / (hi - lo);
    }

    /// <summary>
    /// Builds one output point, with the rate passed through RegulatoryCurveMath.Round and the
    /// source text attached.
    /// </summary>
    private static BermudaCurvePoint Point(string currency, string scenario, double t, double rate, string source) => new()
    {
        Currency = currency, Scenario = scenario, TenorYears = t, Rate = RegulatoryCurveMath.Round(rate), Source = source
    };
}
