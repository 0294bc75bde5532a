/*
 * Builds one risk-free curve per SST row and collects every result, message and table row in a
 * single RegulatoryCurveBuild shared by all currencies. Build upper-cases each row's currency,
 * rejects blank and repeated currencies, and passes each remaining row to BuildCurrency through
 * build.Guarded. BuildCurrency takes each parameter from the row first, then from Parameters, then
 * from the market data itself, and checks its range. It turns the interpolated zero rates into
 * continuous rates less the credit adjustment, fits Smith–Wilson to them, and writes the fitted
 * spot rates on a yearly grid up to MaxMaturityYears.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

using MimeNo.Engine.CurveBuilding.Ics;
using MimeNo.Models;

namespace MimeNo.Engine.CurveBuilding.Regulatory;

/// <summary>
/// The SST curve builder (FINMA risk-free curves).
/// </summary>
/// <remarks>
/// Builds the CHF, EUR, USD and GBP risk-free curves from government or swap zero
/// rates at FINMA's input maturities. The credit risk adjustment is subtracted from
/// the continuous zero rates, and the curve is fitted with Smith–Wilson to the UFR.
/// Every value typed in the SST sheet overrides the currency's FINMA parameters.
/// A currency FINMA does not list is built from the row's values alone, as a model
/// assumption. JPY uses the USD risk-free curve in the built-in calibration and
/// does not appear here.
/// </remarks>
public static class SstRegulatoryCurveBuilder
{
    /// <summary>
    /// Sheet doubles as the Regime of every curve point and as the sheet named in messages; the
    /// three table names key the rows written through build.Table and build.Row.
    /// </summary>
    public const string Sheet = "SST";
    public const string TableCurves = "SstCurves";
    public const string TableFit = "SstFit";
    public const string TableBootstrap = "SstBootstrap";

    /// <summary>
    /// Provenance label used wherever a value comes from Parameters rather than from the SST row.
    /// </summary>
    public const string ParameterSource =
        "FINMA, Technische Beschreibung SST-Bilanz 2026 §3.2 (Tables 1 and 2)";

    /// <summary>
    /// Used by all four listed currencies and as the last fallback for alpha on unlisted ones.
    /// </summary>
    public const double DefaultAlpha = 0.1;
    /// <summary>
    /// Only bounds the last liquid point; MaxMaturityYears is checked against 200 instead.
    /// </summary>
    public const double DefaultMaxMaturityYears = 100.0;

    public const string MethodAssumption =
        "Model assumption: FINMA's technical description sets the data, the credit risk adjustment, the last liquid point, the UFR and α of each currency, and that the rates are fitted with Smith–Wilson. The curve builder also: takes the zero rates of the data curve at the input maturities by linear interpolation (par or swap rates are bootstrapped first); applies the credit risk adjustment and the UFR in continuous compounding (FINMA's convention); and for USD and GBP sets the UFR to the continuous rate of the last input maturity. FINMA publishes the SST curves: compare the build with the published curves.";

    /// <summary>
    /// FINMA's parameters for one currency.
    /// </summary>
    /// <param name="Data">The data the currency's curve is built from.</param>
    /// <param name="CreditAdjustmentBps">The credit risk adjustment of the currency (Table 2).</param>
    /// <param name="LastLiquidYears">The last liquid point.</param>
    /// <param name="Ufr">The UFR as a continuous rate, where FINMA states one.</param>
    /// <param name="Alpha">The Smith–Wilson convergence parameter.</param>
    /// <param name="Maturities">The curve's input maturities.</param>
    public sealed record CurrencyParameters(
        string Data,
        double CreditAdjustmentBps,
        double LastLiquidYears,
        double? Ufr,
        double Alpha,
        IReadOnlyList<double> Maturities);

    /// <summary>
    /// The currencies FINMA's SST curve file and description cover.
    /// </summary>
    public static IReadOnlyList<string> Currencies { get; } = new[] { "CHF", "EUR", "USD", "GBP" };

    /// <summary>
    /// Shared base of the maturity lists in Parameters, which append their long maturities to it,
    /// e.g. CHF gets 1–10 and 15.
    /// </summary>
    private static readonly double[] ToTen = { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10 };

    /// <summary>
    /// A hyphen is deliberately not a separator, so that "1-10" stays one token and can be read as
    /// a range.
    /// </summary>
    private static readonly char[] Separators = { ',', ';', ' ' };

    /// <summary>
    /// FINMA's defaults, read from the technical description 2026 (Tables 1 and 2).
    /// </summary>
    public static CurrencyParameters Parameters(string currency) => (currency ?? string.Empty).Trim().ToUpperInvariant() switch
    {
        "CHF" => new CurrencyParameters("SNB spot rates of Confederation bonds",
            0.0, 15, 0.0055, DefaultAlpha, ToTen.Concat(new[] { 15.0 }).ToArray()),
        "EUR" => new CurrencyParameters("EURIBOR swap zero rates",
            30, 30, 0.0210, DefaultAlpha, ToTen.Concat(new[] { 15.0, 20.0, 30.0 }).ToArray()),
        "USD" => new CurrencyParameters("SOFR swap zero rates",
            0, 50, null, DefaultAlpha, ToTen.Concat(new[] { 15.0, 20.0, 30.0, 50.0 }).ToArray()),
        "GBP" => new CurrencyParameters("SONIA swap zero rates",
            0, 50, null, DefaultAlpha, ToTen.Concat(new[] { 15.0, 20.0, 30.0, 50.0 }).ToArray()),
        _ => null,
    };

    /// <summary>
    /// Any row can stop only its own currency's build, because each currency runs through
    /// build.Guarded with its own key.
    /// </summary>
    public static RegulatoryCurveBuild Build(RegulatoryCurveData data)
    {
        ArgumentNullException.ThrowIfNull(data);
        var build = new RegulatoryCurveBuild();
        // Added once per build and only when the SST sheet has rows.
        if (data.Sst.Count > 0)
        {
            build.Warning("MODEL_ASSUMPTION", MethodAssumption, Sheet, string.Empty);
            build.Provenance.Add(("ModelAssumption", MethodAssumption));
        }

        var built = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var spec in data.Sst)
        {
            var currency = (spec.Currency ?? string.Empty).Trim().ToUpperInvariant();
            if (currency.Length == 0)
            {
                build.Error("CURRENCY", "An SST row has no Currency.", Sheet, string.Empty);
                continue;
            }
            if (!built.Add(currency))
            {
                build.Error("DUPLICATE", $"The SST sheet has {currency} more than once.", Sheet, currency);
                continue;
            }
            build.Guarded(currency, Sheet, () => BuildCurrency(data, spec, currency, build));
        }
        return build;
    }

    /// <summary>
    /// Reads the input maturities typed in the SST sheet: maturities in years separated
    /// by commas, semicolons or blanks (1, 2, 15), ranges of whole years as 1-10, or
    /// both together. A value that is not a maturity or a range raises a
    /// ModelException rather than being skipped.
    /// </summary>
    /// <param name="text">The cell text.</param>
    public static List<double> ParseMaturities(string text)
    {
        var maturities = new List<double>();
        foreach (var token in (text ?? string.Empty).Split(Separators, StringSplitOptions.RemoveEmptyEntries))
        {
            // Splits at the first hyphen only, so "-5" gives an empty start that fails int parsing
            // and falls through to the plain-number test, where -5 fails the positive check and
            // throws.
            var range = token.Split('-', 2);
            // A range must run forward within 1 to 200, e.g. "1-3" gives 1, 2, 3; "10-1" or
            // "1-250" fail here and also fail as plain numbers, so they throw.
            if (range.Length == 2 && int.TryParse(range[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var from)
                                  && int.TryParse(range[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var to)
                                  && from >= 1 && to >= from && to <= 200)
            {
                for (var year = from; year <= to; year++)
                {
                    maturities.Add(year);
                }
                continue;
            }
            // Plain maturities may be fractional, e.g. "2.5", but must lie in (0, 200].
            if (double.TryParse(token, NumberStyles.Float, CultureInfo.InvariantCulture, out var maturity)
                && maturity > 0 && maturity <= 200)
            {
                maturities.Add(maturity);
                continue;
            }
            throw new ModelException("MATURITIES", $"'{token}' is not a maturity or a range of whole years (for example 1-10, 15, 20).", Sheet);
        }
        // Example: "15; 1-3 2.5 3" gives 15, 1, 2, 3, 2.5, 3 and is returned as 1, 2, 2.5, 3, 15.
        return maturities.Distinct().OrderBy(x => x).ToList();
    }

    private static void BuildCurrency(RegulatoryCurveData data, SstCurveSpec spec, string currency, RegulatoryCurveBuild build)
    {
        // Null for any currency outside Currencies; every later use reads it with ?. so row values
        // and data-based fallbacks take over.
        var parameters = Parameters(currency);
        var curve = (spec.MarketCurveId ?? string.Empty).Trim();
        data.RequireDeclared(curve, "MarketCurveId", currency, Sheet);
        // An empty curve id skips the lookup and falls into the no-data warning below.
        var quotes = curve.Length == 0 ? new List<RegMarketQuote>() : data.Curve(curve);
        if (quotes.Count == 0)
        {
            build.Warning("NO_MARKET_DATA",
                curve.Length == 0
                    ? $"{currency} is not built: its SST row names no market curve."
                    : $"{currency} is not built: there are no rates for market curve '{curve}' on the MarketCurves sheet.",
                "MarketCurves", currency);
            return;
        }
        if (parameters is null)
        {
            build.Warning("NOT_LISTED",
                $"{currency} is not a currency FINMA publishes an SST curve for ({string.Join(", ", Currencies)}; JPY uses the USD curve in the built-in calibration): the row's LastLiquidYears, Ufr and Maturities are used (a model assumption).",
                Sheet, currency);
        }
        // Only the quote type is kept from the checked tuple; spread curves are refused because
        // the fit below needs rates.
        var quoteType = RegulatoryCurveMath.Checked(quotes, curve).Item1;
        Guard.Require(quoteType != "Spread", "SPREAD_NOT_RATES",
            $"Market curve '{curve}' holds spreads; a rate curve is needed here.", "MarketCurves");
        var stamped = RegulatoryCurveMath.CurrencyOf(quotes) is { } stampedCurrency ? stampedCurrency.Trim().ToUpperInvariant() : string.Empty;
        // A currency mismatch between row and curve only warns; the build goes on with that curve.
        if (stamped.Length > 0 && stamped != currency)
        {
            build.Warning("CURVE_CURRENCY", $"The {currency} row uses market curve '{curve}', which is in {stamped}.", Sheet, currency);
        }

        // The zero curve is built once here, and later steps read its last point for the fallback
        // LLP, the short-data warning and provenance.
        var zeros = RegulatoryCurveMath.Zeros(quotes, curve, build.Table(TableBootstrap), currency);
        // The fallback floors the last zero time; the 1e-9 keeps a time such as 29.9999999999 at
        // 30 instead of 29.
        var llp = spec.LastLiquidYears ?? parameters?.LastLiquidYears ?? Math.Floor(zeros[^1].Time + 1e-9);
        var adjustment = spec.CreditRiskAdjustmentBps ?? parameters?.CreditAdjustmentBps ?? 0.0;
        Guard.Require(double.IsFinite(adjustment) && Math.Abs(adjustment) <= 500.0,
            "CREDIT_ADJUSTMENT", $"{currency}: CreditRiskAdjustmentBps must be between −500 and 500.", Sheet);
        Guard.Require(double.IsFinite(llp) && llp >= 1 && llp <= DefaultMaxMaturityYears,
            "LAST_LIQUID", $"{currency}: LastLiquidYears must be from 1 to 100 years.", Sheet);
        var alpha = spec.Alpha ?? parameters?.Alpha ?? DefaultAlpha;
        Guard.Require(double.IsFinite(alpha) && alpha is >= 0.05 and <= 20,
            "ALPHA", $"{currency}: Alpha must be between 0.05 and 20.", Sheet);

        // Row text wins over FINMA's list; an unlisted currency without text gets whole years 1 to
        // floor(LLP), e.g. LLP 12 gives 1–12.
        var maturities = !string.IsNullOrEmpty(spec.Maturities)
            ? ParseMaturities(spec.Maturities!)
            : parameters is not null
                ? [.. parameters.Maturities]
                : [.. Enumerable.Range(1, (int)Math.Floor(llp)).Select(t => (double)t)];
        // Drops maturities beyond the last liquid point, e.g. EUR with a row LLP of 20 keeps 1–10,
        // 15, 20 and drops 30.
        maturities = [.. maturities.Where(t => t <= llp + 1e-9)];
        Guard.Require(maturities.Count > 0, "MATURITIES",
            $"{currency}: no input maturity up to the last liquid point ({llp:0}Y).", Sheet);
        // Warns when the last input maturity lies past the market curve's last point, e.g. data to
        // 20Y with an input maturity of 30Y.
        if (zeros[^1].Time < maturities[^1] - 1e-9)
        {
            build.Warning("DATA_SHORT", string.Create(CultureInfo.InvariantCulture, $"{currency}: market curve '{curve}' ends at {zeros[^1].Time:0.##}Y, before the input maturity {maturities[^1]:0}Y; its last zero rate is used flat up to it."),
                "MarketCurves", currency);
        }

        var zero = maturities.ToArray();
        // Treats the interpolated rate as annually compounded and subtracts the adjustment in
        // continuous terms, e.g. 3% gives ln(1.03) = 0.029559, and less EUR's 30 bp gives
        // 0.026559.
        var continuous = zero.Select(t =>
            Math.Log(1.0 + RegulatoryCurveMath.Interpolate(zeros, t))
            - adjustment * 0.0001).ToArray();
        string ufrSource;
        double ufr;
        if (spec.Ufr is { } ufrInput)
        {
            ufr = ufrInput;
            // A row UFR equal to FINMA's within 1e-12 is still credited to FINMA in provenance.
            if (parameters?.Ufr is { } ufrParameter && Math.Abs(ufrParameter - ufrInput) < 1e-12)
            {
                ufrSource = ParameterSource;
            }
            else
            {
                ufrSource = "SST sheet";
            }
        }
        else if (parameters?.Ufr is { } fromParameters)
        {
            ufr = fromParameters;
            ufrSource = ParameterSource;
        }
        else
        {
            // USD, GBP and unlisted currencies without a row UFR take the adjusted continuous rate
            // at the last input maturity.
            ufr = continuous[^1];
            ufrSource = string.Create(CultureInfo.InvariantCulture, $"the last data point ({zero[^1]:0}Y){(parameters is null ? string.Empty : $", {ParameterSource}")}");
        }
        // The UFR is checked as a continuous rate strictly between −5% and 20%.
        Guard.Require(double.IsFinite(ufr) && ufr > -0.05 && ufr < 0.20,
            "UFR", $"{currency}: Ufr must be a continuous rate such as 0.0055.", Sheet);
        var maximum = spec.MaxMaturityYears;
        // The grid may not end before the last liquid point, so the data segment is always fully
        // written.
        Guard.Require(double.IsFinite(maximum) && maximum >= llp && maximum <= 200.0,
            "MAX_MATURITY", string.Create(CultureInfo.InvariantCulture, $"{currency}: MaxMaturityYears must be at least the last liquid point ({llp:0}Y) and at most 200."), Sheet);
        if (Math.Abs(adjustment) > 1e-12)
        {
            build.Information("CREDIT_ADJUSTMENT", string.Create(CultureInfo.InvariantCulture, $"{currency}: the zero rates are reduced by {adjustment:0.##} bp (credit risk adjustment, {(spec.CreditRiskAdjustmentBps is null ? ParameterSource : "SST sheet")})."),
                Sheet, currency);
        }

        // One instrument per input maturity, priced exp(−rate·t), e.g. t = 10 with 2% continuous
        // gives exp(−0.2) = 0.8187.
        var instruments = new InstrumentSet(zero, IcsNumerics.Identity(zero.Length),
            zero.Select((t, i) => Math.Exp(-continuous[i] * t)).ToArray());
        // The UFR is handed over annually compounded, e.g. CHF 0.0055 continuous becomes
        // exp(0.0055) − 1 ≈ 0.005515.
        var fit = new SmithWilson(instruments, Math.Exp(ufr) - 1.0, alpha);
        // Measures in bp how far the fitted forward still is from the continuous UFR at 60Y, or at
        // LLP + 10 when that is later, e.g. 65Y for an LLP of 55.
        var gapBps = Math.Abs(fit.Forward(Math.Max(60, llp + 10.0)) - ufr) / 0.0001;
        build.Row(TableFit, ModelRow.Of(new (string, object?)[]
        {
            ("currency", currency), ("curveType", "RiskFree"),
            ("marketCurve", curve), ("quoteType", quoteType),
            ("inputMaturities", string.Join(",", zero.Select(t => t.ToString("0.##", CultureInfo.InvariantCulture)))),
            ("creditAdjustmentBps", adjustment), ("llpYears", llp),
            ("ufrContinuous", ufr), ("alpha", alpha),
            ("repricingError", fit.RepricingError), ("forwardGapBpsAt60", gapBps),
        }));
        var source = string.Create(CultureInfo.InvariantCulture,
                     $"Curve builder — SST (FINMA risk-free curves: government or swap zero rates at FINMA's input maturities, less the credit risk adjustment, Smith–Wilson with α 0.1 to the UFR; RiskFree only) 1.0; " +
                     $"SST risk-free curve: '{curve}' zero rates at {zero.Length} maturities to {llp:0}Y{(Math.Abs(adjustment) > 1e-12 ? $" less {adjustment:0.##} bp" : string.Empty)}, Smith–Wilson (α {alpha:0.##}) to the UFR {ufr:0.00%} (continuous)");
        foreach (var t in RegulatoryCurveMath.Grid(maximum, 1.0, true))
        {
            var spot = fit.Spot(t);
            // Requiring spot > −1 keeps Math.Log(1 + spot) in the table row below defined.
            Guard.Require(double.IsFinite(spot) && spot > -1, "RATE",
                string.Create(CultureInfo.InvariantCulture, $"{currency}: the curve is not finite at {t:0.##}Y."), Sheet);
            // The regime curve stores the rounded spot, while the curve table keeps the unrounded
            // value.
            build.RegimeCurves.Add(new RegimeCurvePoint
            {
                Regime = Sheet, Key = currency, CurveType = "RiskFree",
                TenorYears = t, Rate = RegulatoryCurveMath.Round(spot), Source = source,
            });
            build.Row(TableCurves, ModelRow.Of(new (string, object?)[]
            {
                ("currency", currency), ("tenor", t),
                ("segment", t <= llp + 1e-9 ? "1 Data (Smith–Wilson)" : "2 Smith–Wilson to the UFR"),
                ("riskFree", spot), ("continuous", Math.Log(1.0 + spot)),
                ("forwardContinuous", fit.Forward(t)),
            }));
        }
        // Summarises the build for one currency, including fitted spot rates at 10Y, at the last
        // liquid point and at 50Y.
        build.Provenance.Add((currency, string.Create(CultureInfo.InvariantCulture,
            $"market curve '{curve}' ({quotes.Count} quotes to {zeros[^1].Time:0.##}Y, {quoteType}){(parameters is null ? string.Empty : $", FINMA data: {parameters.Data}")}; " +
            $"input maturities {string.Join(", ", zero.Select(t => t.ToString("0.##", CultureInfo.InvariantCulture)))}; credit risk adjustment {adjustment:0.##} bp; last liquid point {llp:0}Y; " +
            $"UFR {ufr:0.00%} continuous ({ufrSource}); α {alpha:0.##}; spot 10Y {fit.Spot(10):0.0000%}, {llp:0}Y {fit.Spot(llp):0.0000%}, 50Y {fit.Spot(50):0.0000%}")));
    }
}
