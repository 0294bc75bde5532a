using System.Globalization;
using MimeNo.Engine.Canada;
using MimeNo.Engine.CurveBuilding.Ics;
using MimeNo.Engine.HongKong;
using MimeNo.Models;
using static MimeNo.Engine.CurveBuilding.Regulatory.RegulatoryCurveMath;

namespace MimeNo.Engine.CurveBuilding.Regulatory;

/// <summary>
/// Hong Kong risk-free curves: the Cap. 41R Sch. 4 specified curves and the
/// r.47 stressed curves. The reference curve, less its credit risk adjustment,
/// gives the observed rates up to the last liquid point; Smith–Wilson
/// extrapolation takes the curve to the ultimate forward rate at the
/// convergence point. Every country parameter — quote type, last liquid point,
/// UFR, convergence point, maximum maturity, reference curve, credit risk
/// adjustment — is a column of the HKRBC sheet of the input workbook; where a
/// cell is left blank, Sch. 4 Table 1 applies.
/// </summary>
public static class HkRbcRegulatoryCurveBuilder
{
    /// <summary>The sheet this builder reads; the row key is the currency, RMB and CNH read as CNY.</summary>
    public const string Sheet = "HKRBC";

    /// <summary>The regime curve set this builder publishes.</summary>
    public const string TableCurves = "HkRbcCurves";

    /// <summary>One Smith–Wilson fit per curve: the UFR, the alpha and the gap at the convergence point.</summary>
    public const string TableFit = "HkRbcFit";

    /// <summary>The table the zero-rate derivation of the reference curves writes to.</summary>
    public const string TableBootstrap = "HkRbcBootstrap";

    /// <summary>The notice that sets the UFRs of the specified currencies.</summary>
    public const string UfrSource = "G.N. 4006 of 2024";

    /// <summary>The convergence point of 60 years that applies where neither the row nor Table 1 gives one.</summary>
    public const double DefaultConvergenceYears = 60;

    /// <summary>The r.47(2)(d) UFR stress of 10%.</summary>
    public const double DefaultUfrStress = 0.10;

    /// <summary>The Table 1 rate type of the currencies whose curves are zero coupon government bond rates.</summary>
    private const string ZeroCouponGovernment = "Zero coupon government bonds";

    /// <summary>The warning and provenance entry stating the model's calibration of the extrapolation, which Sch. 4 leaves open.</summary>
    public const string ExtrapolationAssumption = "Model assumption: Cap. 41R Sch. 4 s.2 prescribes the Smith–Wilson extrapolation from the last liquid point towards the ultimate forward rate (" + UfrSource + " unless the HKRBC sheet gives another) with the convergence point of Table 1 (60 years; GBP 80), but not the convergence criterion: the curves bring the forward rate within ConvergenceToleranceBps (1 bp) of the UFR at the convergence point with the smallest alpha from 0.05, as Solvency II does. Between the observable market rates the spot rates are interpolated linearly. Compare the built curves with the specified curves the IA publishes each quarter.";

    /// <summary>The warning and provenance entry stating the choices behind the r.47 stressed curves.</summary>
    public const string StressAssumption = "Model assumption: the r.47 Table 2 stress factors are given at 1–10, 15, 20, 30 and 50 years; an observable market rate at another term takes the factor interpolated linearly (the 1-year factor below 1 year). As r.47(2)(a) requires, a swap rate is stressed as the observable market rate, before the credit risk adjustment is taken off, and the curve is then generated as Sch. 4 does. Factor overrides on the HKRBC tab of an input workbook do not change the built curves. The IA publishes its stressed curves with the base curve each quarter.";

    /// <summary>The upper bound, 100, of the last liquid point (years) and of the credit risk adjustment (bp); the maturity the engine's Smith–Wilson fits run to.</summary>
    public const double DefaultMaxMaturityYears = 100;

    /// <summary>The Sch. 4 Table 1 row of a currency (RMB and CNH read as CNY), or null for a currency outside the table.</summary>
    public static HkRbcSpecifiedCurrency? Specified(string currency)
    {
        var code = HkRbcItemCatalog.NormalizeCurrency(currency);
        return SpecifiedCurrencies.FirstOrDefault(s => s.Currency == code);
    }

    /// <summary>
    /// The r.47 stressed curve the Hong Kong engine uses for a currency
    /// that has no <c>HKRBC</c> row: a specified currency is stressed the same
    /// way the build derives it — its Sch. 4 Table 1 convergence, UFR and last
    /// liquid point, the observable rates up to the last liquid point times
    /// (1 ± the Table 2 factor), the stressed increment of a Smith–Wilson fit
    /// beyond it, and every point held within InterestMaximumShift of the
    /// base-case figure at that term (r.47(1)). Null for a currency Table 1 does
    /// not set, or where the curve cannot be fitted.
    /// </summary>
    /// <param name="baseSpot">The currency's fitted base-case spot rate at a term.</param>
    /// <param name="currency">The currency.</param>
    /// <param name="up">The upward stress rather than the downward one.</param>
    /// <param name="book">The HKRBC factor book the stress is taken from.</param>
    public static Func<double, double>? EngineStressedCurve(Func<double, double> baseSpot, string currency, bool up, CanadaFactorBook book)
    {
        ArgumentNullException.ThrowIfNull(baseSpot);
        ArgumentNullException.ThrowIfNull(book);
        var specified = Specified(currency);
        if (specified is null)
        {
            return null;
        }
        var llp = specified.LastLiquidYears;
        var cap = HkRbcFactors.InterestMaximumShift(book).Value;
        var ufr = HkRbcFactors.UfrStress(book).Value;
        double[] times;
        double[] baseZeros;
        double[] stressedZeros;
        try
        {
            // The anchor points are whole years only, so a rate between them comes from the
            // caller's base curve, not from this grid.
            times = [.. Enumerable.Range(1, (int)Math.Round(llp)).Select(t => (double)t)];
            baseZeros = [.. times.Select(baseSpot)];
            stressedZeros = [.. times.Select(t => HkRbcFactors.ShockedObservableRate(book, baseSpot(t), t, up))];
            // A zero rate of -1 or less has no discount factor, and the fit would fail on it.
            if (baseZeros.Concat(stressedZeros).Any(z => !double.IsFinite(z) || z <= -1))
            {
                return null;
            }
            // The stressed UFR is the Table 1 UFR times (1 ± the book's UFR stress); at 3.80% and
            // 10% that gives 4.18% up and 3.42% down.
            var henkel = specified.Ufr * (up ? 1 + ufr : 1 - ufr);
            // The base and stressed curves are fitted with the same anchor points and tolerance,
            // so beyond the last liquid point the stress is the difference of the two fits added
            // to the caller's base rate.
            var (fit, _, _) = SmithWilsonFit(times, baseZeros, specified.Ufr, specified.ConvergenceYears, 1, null, DefaultMaxMaturityYears, Sheet, null);
            var (stressedFit, _, _) = SmithWilsonFit(times, stressedZeros, henkel, specified.ConvergenceYears, 1, null, DefaultMaxMaturityYears, Sheet, null);
            double Curve(double t)
            {
                var baseRate = baseSpot(t);
                // Up to the last liquid point the base rate is shocked directly; the 1e-9 keeps a
                // tenor computed as 15.0000000001 in the liquid segment.
                var value = t <= llp + 1e-9
                    ? HkRbcFactors.ShockedObservableRate(book, baseRate, t, up)
                    : baseRate + stressedFit.Spot(t) - fit.Spot(t);
                // r.47(1): the result never moves more than the maximum shift from the base rate
                // at the same term.
                return Math.Clamp(value, baseRate - cap, baseRate + cap);
            }
            return Curve;
        }
        catch (Exception domainError) when (domainError is ModelException or ArithmeticException or ArgumentException or InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>
    /// Moves stressed curve points by how the derived stressed curve changes
    /// when the base RiskFree curve goes from <paramref name="before"/> to
    /// <paramref name="after"/>: each point takes the increment at its tenor.
    /// A point with a blank key or curve type, or whose base curve is missing
    /// from either set, is left as it is.
    /// </summary>
    public static void MoveStressedCurves(IEnumerable<RegimeCurvePoint> stressed, RegimeCurveSet before, RegimeCurveSet after, IEnumerable<CanadaFactorOverrideInput>? overrides)
    {
        ArgumentNullException.ThrowIfNull(stressed);
        ArgumentNullException.ThrowIfNull(before);
        ArgumentNullException.ThrowIfNull(after);
        var book = new CanadaFactorBook(Sheet, overrides);
        // A null entry records that a key and type could not be derived, so later points of the
        // same curve skip without retrying.
        var derived = new Dictionary<(string Key, string Type), (Func<double, double> Before, Func<double, double> After)?>();
        foreach (var point in stressed)
        {
            var key = RegimeCurveSet.NormalizeKey(Sheet, point.Key);
            var type = RegimeCurveTypes.Normalize(Sheet, point.CurveType);
            if (key.Length == 0 || type.Length == 0)
            {
                continue;
            }
            if (!derived.TryGetValue((key, type), out var pair))
            {
                var oldBase = before.Curve(Sheet, key, "RiskFree");
                var newBase = after.Curve(Sheet, key, "RiskFree");
                // Any curve type other than AdverseUp is treated as the downward stress.
                var up = type == "AdverseUp";
                pair = oldBase is null || newBase is null ? null
                    : (Derived(oldBase, key, up, book), Derived(newBase, key, up, book));
                derived[(key, type)] = pair;
            }
            if (pair is null)
            {
                continue;
            }
            // Only the change of the derived curve is applied, so a point moved by hand keeps its
            // own offset; a non-finite change leaves the point as it was.
            var move = pair.Value.After(point.TenorYears) - pair.Value.Before(point.TenorYears);
            if (double.IsFinite(move))
            {
                point.Rate += move;
            }
        }
    }

    /// <summary>The engine's derivation, or — where it gives none — the proportional stress.</summary>
    private static Func<double, double> Derived(Func<double, double> baseSpot, string currency, bool up, CanadaFactorBook book)
        => EngineStressedCurve(baseSpot, currency, up, book)
            ?? (t => HkRbcFactors.StressedRate(book, baseSpot(t), t, up));

    /// <summary>
    /// Builds the HKRBC risk-free curves (regime measure): for each row of the HKRBC sheet the
    /// Cap. 41R Sch. 4 specified curve — the reference curve, less its credit risk adjustment,
    /// bootstrapped or read as it quotes, observed rates to the last liquid point, Smith–Wilson
    /// extrapolation to the ultimate forward rate at the convergence point, every parameter
    /// overridable on the sheet with Sch. 4 Table 1 as the default — and, where the row asks for
    /// them, the r.47 stressed curves AdverseUp and AdverseDown, each point within
    /// InterestMaximumShift of the base curve.
    /// </summary>
    public static RegulatoryCurveBuild Build(RegulatoryCurveData data)
    {
        ArgumentNullException.ThrowIfNull(data);
        var build = new RegulatoryCurveBuild();
        var book = new CanadaFactorBook(Sheet, null);
        // The assumption warnings are written once per build, and only when there is at least one
        // HKRBC row.
        if (data.HkRbc.Count > 0)
        {
            build.Warning("MODEL_ASSUMPTION", ExtrapolationAssumption, Sheet);
            build.Provenance.Add(("ModelAssumption", ExtrapolationAssumption));
            if (data.HkRbc.Any(s => s.StressedCurves))
            {
                build.Warning("MODEL_ASSUMPTION", StressAssumption, Sheet);
                build.Provenance.Add(("ModelAssumptionStress", StressAssumption));
            }
        }
        var built = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var spec in data.HkRbc)
        {
            var currency = HkRbcItemCatalog.NormalizeCurrency(spec.Currency);
            if (currency.Length == 0)
            {
                build.Error("CURRENCY", "An HKRBC row has no Currency.", Sheet);
                continue;
            }
            // Currencies are compared case-insensitively after RMB and CNH are normalised to CNY,
            // so a CNH row after a CNY row is a duplicate and is skipped.
            if (!built.Add(currency))
            {
                build.Error("DUPLICATE", $"The HKRBC sheet has {currency} more than once (RMB and CNH are read as CNY).", Sheet, currency);
                continue;
            }
            // A failing currency is recorded against that currency and the remaining rows still
            // build.
            build.Guarded(currency, Sheet, () => BuildCurrency(data, spec, currency, book, build));
        }
        return build;
    }

    /// <summary>One HKRBC row: the base curve, then the stressed pair where the row asks for it.</summary>
    private static void BuildCurrency(RegulatoryCurveData data, HkRbcCurveSpec spec, string currency, CanadaFactorBook book, RegulatoryCurveBuild build)
    {
        var sch4 = Specified(currency);
        data.RequireDeclared(spec.ReferenceCurveId, "ReferenceCurveId", currency, Sheet);
        var quotes = string.IsNullOrWhiteSpace(spec.ReferenceCurveId) ? [] : data.Curve(spec.ReferenceCurveId);
        if (quotes.Count == 0)
        {
            build.Warning("NO_MARKET_DATA", string.IsNullOrWhiteSpace(spec.ReferenceCurveId)
                ? $"{currency} is not built: its HKRBC row names no reference curve."
                : $"{currency} is not built: there are no rates for reference curve '{spec.ReferenceCurveId}' on the MarketCurves sheet.", "MarketCurves", currency);
            return;
        }
        if (sch4 is null)
        {
            build.Information("NOT_SPECIFIED", $"{currency} is not one of the specified currencies of Cap. 41R Sch. 4 ({string.Join(", ", SpecifiedCurrencies.Select(s => s.Currency))}): its curve follows the row's own last liquid point, convergence point and UFR, with no credit risk adjustment unless the row gives one.", Sheet, currency);
        }
        var quoteType = Checked(quotes, spec.ReferenceCurveId).Item1;
        Guard.Require(quoteType != "Spread", "SPREAD_NOT_RATES", $"Market curve '{spec.ReferenceCurveId}' holds spreads; a rate curve is needed here.", "MarketCurves");
        var referenceCurrency = HkRbcItemCatalog.NormalizeCurrency(CurrencyOf(quotes));
        if (referenceCurrency.Length > 0 && referenceCurrency != currency)
        {
            build.Warning("CURVE_CURRENCY", $"The {currency} row uses reference curve '{spec.ReferenceCurveId}', which is in {referenceCurrency}.", Sheet, currency);
        }
        var maxQuote = quotes.Max(q => q.MaturityYears);
        // Only par quotes are bootstrapped, and then at the Table 1 coupon frequency rather than
        // the quote type's; a currency outside the table, or a Table 1 currency with no frequency,
        // reads even par quotes as zero rates.
        var frequency = quoteType is "ParAnnual" or "ParSemiAnnual" ? sch4?.CouponFrequency : null;
        if (sch4 is { IsSwap: false } && quoteType is "ParAnnual" or "ParSemiAnnual")
        {
            build.Information("RATE_TYPE", $"{currency}: Sch. 4 Table 1 uses zero coupon government bond rates; reference curve '{spec.ReferenceCurveId}' holds par yields ({quoteType}), bootstrapped as quoted.", Sheet, currency);
        }
        // Because frequency was taken from Table 1, a HKD ParAnnual curve is bootstrapped
        // quarterly; this note records that mismatch.
        if (sch4 is { IsSwap: true } && quoteType is "ParAnnual" or "ParSemiAnnual" && frequency != (quoteType == "ParSemiAnnual" ? 2 : 1))
        {
            build.Information("COUPON_FREQUENCY", string.Create(CultureInfo.InvariantCulture, $"{currency}: the par swap rates of '{spec.ReferenceCurveId}' are bootstrapped with the Sch. 4 Table 1 coupon frequency ({frequency} a year), not the quote type's ({quoteType})."), Sheet, currency);
        }

        // r.14/2(2) reductions and the observable LLP, from the HKRBC sheet or else Sch. 4 Table 1.
        var craBps = spec.CreditRiskAdjustmentBps ?? sch4?.CreditRiskAdjustmentBps ?? 0;
        // The 0 to 100 bp bound reuses DefaultMaxMaturityYears as the number 100, so changing that
        // constant also moves this limit.
        Guard.Require(double.IsFinite(craBps) && craBps >= 0 && craBps <= DefaultMaxMaturityYears, "CRA", $"{currency}: CreditRiskAdjustmentBps must be from 0 to 100 bp.", Sheet);
        // An explicit sheet value equal to the Table 1 figure is still credited to Table 1; only a
        // differing value is credited to the sheet, and a blank row outside Table 1 reports
        // "none".
        var craSource = spec.CreditRiskAdjustmentBps is double cra ? sch4 is not null && Math.Abs(cra - sch4.CreditRiskAdjustmentBps) < 1e-9 ? "Sch. 4 Table 1" : "HKRBC sheet" : sch4 is null ? "none" : "Sch. 4 Table 1";
        // The credit risk adjustment comes off the quoted rate before any bootstrapping, so a 10
        // bp adjustment on a 4.00% par swap rate bootstraps from 3.90%.
        var net = quotes.Select(q => Copy(q, q.Rate - craBps * Bp)).ToList();
        var zeros = ZeroCurve(net, currency);

        double llp;
        string llpSource;
        if (spec.LastLiquidYears is double specifiedLlp)
        {
            llp = specifiedLlp;
            llpSource = sch4 is not null && Math.Abs(specifiedLlp - sch4.LastLiquidYears) < 1e-9 ? sch4.LastLiquidBasis : "HKRBC sheet";
        }
        else if (sch4 is not null)
        {
            llp = sch4.LastLiquidYears;
            llpSource = sch4.LastLiquidBasis;
        }
        else
        {
            // Outside Table 1 with no sheet value, the last liquid point is the longest quote
            // rounded down to whole years; the 1e-9 keeps a 29.9999999999 maturity at 30 rather
            // than 29.
            llp = Math.Floor(maxQuote + 1e-9);
            llpSource = "the longest maturity of the reference curve";
        }
        // The liquid grid below runs over whole years 1..llp, so a fractional or zero last liquid
        // point would leave the fit without a matching set of points.
        Guard.Require(double.IsFinite(llp) && llp >= 1 && llp <= DefaultMaxMaturityYears && Math.Abs(llp - Math.Round(llp)) < 1e-9, "LAST_LIQUID", $"{currency}: LastLiquidYears must be a whole number of years from 1 to 100.", Sheet);

        // r.16(3)(e) ultimate forward rate: the HKRBC sheet's, else the G.N. 4006 of 2024 figure.
        double ufr;
        string ufrSource;
        if (spec.Ufr is double specifiedUfr)
        {
            ufr = specifiedUfr;
            ufrSource = sch4 is null ? "HKRBC sheet" : Math.Abs(specifiedUfr - sch4.Ufr) < 1e-12 ? UfrSource : string.Create(CultureInfo.InvariantCulture, $"HKRBC sheet; {UfrSource}: {sch4.Ufr:0.0%}");
        }
        else if (sch4 is not null)
        {
            ufr = sch4.Ufr;
            ufrSource = UfrSource;
        }
        else
        {
            // Outside Table 1 there is no default UFR, so a blank Ufr stops this currency; Build's
            // Guarded call confines the failure to it.
            throw new ModelException("UFR", $"{currency}: the HKRBC row needs Ufr (an annual rate such as 0.038): G.N. 4006 of 2024 sets the UFR of the specified currencies only.", Sheet);
        }
        Guard.Require(double.IsFinite(ufr) && ufr > -0.05 && ufr < 0.2, "UFR", $"{currency}: Ufr must be an annual rate such as 0.038.", Sheet);
        var convergence = spec.ConvergenceYears ?? sch4?.ConvergenceYears ?? DefaultConvergenceYears;
        var convergenceSource = spec.ConvergenceYears is double allocated ? sch4 is not null && Math.Abs(allocated - sch4.ConvergenceYears) < 1e-9 ? "Sch. 4 Table 1" : "HKRBC sheet" : sch4 is null ? "default (model assumption)" : "Sch. 4 Table 1";
        // Smith–Wilson needs the convergence point strictly after the last liquid point, otherwise
        // the extrapolated segment has no length.
        Guard.Require(double.IsFinite(convergence) && convergence > llp && convergence <= 200, "CONVERGENCE", string.Create(CultureInfo.InvariantCulture, $"{currency}: ConvergenceYears must be after the last liquid point ({llp:0}Y) and at most 200."), Sheet);
        var max = spec.MaxMaturityYears;
        Guard.Require(double.IsFinite(max) && max >= llp && max <= 200, "MAX_MATURITY", string.Create(CultureInfo.InvariantCulture, $"{currency}: MaxMaturityYears must be at least the last liquid point ({llp:0}Y) and at most 200."), Sheet);
        // A missing, zero, negative or non-finite tolerance falls back to 1 bp.
        var tolerance = double.IsFinite(spec.ConvergenceToleranceBps) && spec.ConvergenceToleranceBps > 0 ? spec.ConvergenceToleranceBps : 1;
        if (spec.Alpha is double alphaOverride)
        {
            Guard.Require(double.IsFinite(alphaOverride) && alphaOverride >= 0.05 && alphaOverride <= 20, "ALPHA", $"{currency}: Alpha must be between 0.05 and 20.", Sheet);
        }
        var stress = spec.UfrStress;
        Guard.Require(double.IsFinite(stress) && stress >= 0 && stress < 1, "UFR_STRESS", $"{currency}: UfrStress must be a share from 0 up to 1 (0.10 = 10%).", Sheet);

        // A reference curve that ends early is still used: interpolation holds its last zero rate
        // flat up to the last liquid point.
        if (zeros[^1].Tenor < llp - 1e-9)
        {
            build.Warning("REFERENCE_SHORT", string.Create(CultureInfo.InvariantCulture, $"{currency}: reference curve '{spec.ReferenceCurveId}' ends at {zeros[^1].Tenor:0.##}Y, before the last liquid point ({llp:0}Y); its last rate is used flat up to it."), "MarketCurves", currency);
        }
        else if (maxQuote > llp + 1e-9)
        {
            build.Information("BEYOND_LAST_LIQUID", string.Create(CultureInfo.InvariantCulture, $"{currency}: the rates of reference curve '{spec.ReferenceCurveId}' beyond the last liquid point ({llp:0}Y, to {maxQuote:0.##}Y) are not used: the curve is extrapolated from the last liquid point."), Sheet, currency);
        }
        // The fit is anchored at every whole year up to the last liquid point; with an llp of 15
        // that is 15 points, 1 to 15, whatever the quote tenors are.
        var times = Enumerable.Range(1, (int)Math.Round(llp)).Select(t => (double)t).ToArray();
        var baseFit = Fit($"{currency}", "RiskFree", times, times.Select(t => Interpolate(zeros, t)).ToArray(), ufr, convergence, tolerance, spec.Alpha, max, spec.ReferenceCurveId, build);
        // The same split as the published grid: observed rates through the last liquid point, the
        // fit beyond it; the stressed clamps and the forward column read this.
        double BaseZero(double t) => t <= llp + 1e-9 ? Interpolate(zeros, t) : baseFit.Curve.Spot(t);
        var cap = HkRbcFactors.InterestMaximumShift(book).Value;

        // The stressed UFRs: the UFR times (1 ± the stress share).
        var stressedUfr = ufr * (1 + stress);
        // Same arithmetic as EngineStressedCurve: with a 3.80% UFR and the default 10% stress,
        // 4.18% up and 3.42% down.
        var henkel = ufr * (1 - stress);
        Func<double, double>? upCurve = null, downCurve = null;
        string stressBasis = "no stressed curves (StressedCurves FALSE: the HK RBC engine derives them from RiskFree)";
        if (spec.StressedCurves)
        {
            // The stressed curves are fitted only when the row asks; otherwise upCurve and
            // downCurve stay null and only RiskFree is published.
            upCurve = UpStressedZero(true, stressedUfr, "AdverseUp", out var upAlpha);
            downCurve = UpStressedZero(false, henkel, "AdverseDown", out var downAlpha);
            stressBasis = string.Create(CultureInfo.InvariantCulture, $"AdverseUp / AdverseDown (r.47): the observable rates × (1 + the Table 2 factor; none on a negative rate) before the credit risk adjustment, generated to the UFR × (1 ± {stress:0.##}) = {stressedUfr:0.00%} / {henkel:0.00%} (alpha {upAlpha:0.######} / {downAlpha:0.######}), each point within {cap * 10000:0} bp of RiskFree");
        }
        const string connection = "Curve builder — HKRBC (Cap. 41R Sch. 4 specified risk-free curves: reference spot rates to the last liquid point, Smith–Wilson to the G.N. 4006 UFR; r.47 stressed curves) 1.0";
        var craText = craBps > 0 ? string.Create(CultureInfo.InvariantCulture, $" less {craBps:0.##} bp") : string.Empty;
        var couponText = frequency is { } f ? $"{f} coupons a year" : "as quoted";
        var sch4Connection = string.Create(CultureInfo.InvariantCulture, $"{(sch4 is { IsSwap: true } ? "swap rates" : "rates")}{craText}, {couponText}");
        var baseConnection = string.Create(CultureInfo.InvariantCulture, $"{connection}; Sch. 4 specified risk-free curve: '{spec.ReferenceCurveId}' ({sch4Connection}) to {llp:0}Y, Smith–Wilson to the UFR {ufr:0.00%} at {convergence:0}Y");
        var upConnection = string.Create(CultureInfo.InvariantCulture, $"{connection}; r.47 up: the observable rates to {llp:0}Y × (1 + Table 2), Smith–Wilson to the stressed UFR {stressedUfr:0.00%} at {convergence:0}Y, within {cap * 10000:0} bp of RiskFree");
        var downConnection = string.Create(CultureInfo.InvariantCulture, $"{connection}; r.47 down: the observable rates to {llp:0}Y × (1 + Table 2; none on a negative rate), Smith–Wilson to the stressed UFR {henkel:0.00%} at {convergence:0}Y, within {cap * 10000:0} bp of RiskFree");

        // Every tenor writes RiskFree and then each stressed curve that exists, so the three
        // curves share one grid.
        foreach (var tenor in Grid(max, 1, true))
        {
            // The observed rate up to the last liquid point, the Smith–Wilson curve beyond it.
            var rate = tenor <= llp + 1e-9 ? Interpolate(zeros, tenor) : baseFit.Curve.Spot(tenor);
            var up = UpZero(tenor);
            var down = DownZero(tenor);
            // Tenors where any curve is non-finite or at or below -1 stop the currency rather than
            // publish a point without a discount factor.
            Guard.Require(double.IsFinite(rate) && rate > -1 && (up is null || (double.IsFinite(up.Value) && up.Value > -1)) && (down is null || (double.IsFinite(down.Value) && down.Value > -1)), "RATE", string.Create(CultureInfo.InvariantCulture, $"{currency}: the extrapolated curves are not finite at {tenor:0.##}Y."), Sheet);
            // Liquid / Extrapolated / Converged by term: through the last liquid point, then to the
            // convergence point, then beyond it.
            var segment = tenor <= llp + 1e-9 ? "Liquid" : tenor < convergence - 1e-9 ? "Extrapolated" : "Converged";

            build.RegimeCurves.Add(Point(currency, "RiskFree", tenor, rate, baseConnection));
            if (up is not null)
            {
                build.RegimeCurves.Add(Point(currency, "AdverseUp", tenor, up.Value, upConnection));
            }
            if (down is not null)
            {
                build.RegimeCurves.Add(Point(currency, "AdverseDown", tenor, down.Value, downConnection));
            }
            build.Row(TableCurves, ModelRow.Of(
                ("currency", currency), ("tenor", tenor), ("segment", segment), ("riskFree", rate),
                ("forwardContinuous", Forward(BaseZero, tenor)),
                ("adverseUp", up), ("adverseDown", down),
                // Table 2 relative shocks, reported up to the last liquid point.
                ("upShockRelative", up is not null && tenor <= llp + 1e-9 ? HkRbcFactors.InterestShock(book, tenor, true) : null),
                ("downShockRelative", down is not null && tenor <= llp + 1e-9 ? -HkRbcFactors.InterestShock(book, tenor, false) : null)));
        }
        // The 10-year figures are added to the provenance only when both stressed curves exist.
        var range10 = upCurve?.Invoke(10);
        var wideRange10 = downCurve?.Invoke(10);
        if (range10 is { } upAt10 && wideRange10 is { } downAt10)
        {
            stressBasis += string.Create(CultureInfo.InvariantCulture, $"; 10Y {upAt10:0.0000%} / {downAt10:0.0000%}");
        }
        var connectionBasis = sch4 is null ? string.Empty : $"; Sch. 4 Table 1: {sch4.RateType}, {sch4.ReferenceInstruments}";
        build.Provenance.Add((currency, string.Create(CultureInfo.InvariantCulture, $"reference '{spec.ReferenceCurveId}' ({quotes.Count} quotes to {maxQuote:0.##}Y{connectionBasis}); credit risk adjustment {craBps:0.##} bp ({craSource}); spot rates to the last liquid point {llp:0}Y ({llpSource}); Smith–Wilson to the UFR {ufr:0.00%} ({ufrSource}) at {convergence:0}Y ({convergenceSource}), alpha {baseFit.Alpha:0.######}, {baseFit.GapBps:0.###} bp from the UFR (the criterion is a model assumption); 10Y {BaseZero(10):0.0000%}; {stressBasis}")));
        // The local functions below run inside the body above through the closures that call them.
        return;

        double? UpZero(double t) => upCurve?.Invoke(t);
        double? DownZero(double t) => downCurve?.Invoke(t);

        // The zero rates of a reference curve: bootstrapped at the Table 1 coupon frequency where it
        // quotes par rates, otherwise read as quoted.
        List<(double Tenor, double Zero)> ZeroCurve(IReadOnlyList<RegMarketQuote> market, string key)
        {
            var bootstrapTable = build.Table(TableBootstrap);
            // With no coupon frequency the quotes are taken as zero rates as they stand.
            if (frequency is not int coupons)
            {
                return Zeros(market, spec.ReferenceCurveId, bootstrapTable, key);
            }
            var curve = Bootstrap(Checked(market, spec.ReferenceCurveId).Item2, coupons, spec.ReferenceCurveId, bootstrapTable, key);
            foreach (var (point, zero) in curve)
            {
                Guard.Require(double.IsFinite(zero) && zero > -1, "ZERO_RATE", $"Market curve '{spec.ReferenceCurveId}' gives an invalid zero rate at {point:0.##}Y.", "MarketCurves");
            }
            return curve;
        }

        // One r.47 stressed curve: the observable rates times the Table 2 factor, credit risk
        // adjustment off, interpolated up to the last liquid point, then Smith–Wilson to the stressed
        // UFR; every point within InterestMaximumShift of the base curve.
        Func<double, double>? UpStressedZero(bool upward, double stressedUfr, string type, out double alpha)
        {
            // r.47(2)(a): the shock applies to the observable rate, and the credit risk adjustment
            // is taken off afterwards, as in the base curve.
            var stressed = quotes.Select(q => Copy(q, HkRbcFactors.ShockedObservableRate(book, q.Rate, q.MaturityYears, upward) - craBps * Bp)).ToList();
            var stressedZeros = ZeroCurve(stressed, $"{currency} {type}");
            double Stress(double t) => Interpolate(stressedZeros, t);
            // The stressed fit uses the same liquid anchors, convergence point, tolerance and
            // alpha override as the base fit.
            var (fit, fixedAlpha, _) = Fit($"{currency}", type, times, times.Select(Stress).ToArray(), stressedUfr, convergence, tolerance, spec.Alpha, max, spec.ReferenceCurveId, build);
            alpha = fixedAlpha;
            Func<double, double> confined = tenor =>
            {
                var baseRate = BaseZero(tenor);
                // Each stressed point is clamped against the base curve at its own tenor, in both
                // segments.
                return Math.Clamp(tenor <= llp + 1e-9 ? Stress(tenor) : fit.Spot(tenor), baseRate - cap, baseRate + cap);
            };
            return confined;
        }
    }

    /// <summary>A copy of a reference-curve quote with another rate.</summary>
    private static RegMarketQuote Copy(RegMarketQuote q, double rate) => new()
    { CurveId = q.CurveId, Currency = q.Currency, Instrument = q.Instrument, QuoteType = q.QuoteType, MaturityYears = q.MaturityYears, Rate = rate, Source = q.Source };

    /// <summary>One Smith–Wilson fit of a curve: its UFR, alpha and the gap left at the convergence point.</summary>
    private static (SmithWilson Curve, double Alpha, double GapBps) Fit(string currency, string curveType, double[] times, double[] zeros, double ufr, double convergence, double tolerance, double? fixedAlpha, double max, string referenceCurveId, RegulatoryCurveBuild build)
    {
        var (curve, alpha, gap) = SmithWilsonFit(times, zeros, ufr, convergence, tolerance, fixedAlpha, max, Sheet, null);
        // A fixed alpha is not searched, so it may leave the forward rate at the convergence point
        // outside the tolerance; this is only reported.
        if (fixedAlpha is not null && gap > tolerance)
        {
            build.Warning("CONVERGENCE", string.Create(CultureInfo.InvariantCulture, $"{currency} {curveType}: with the fixed alpha {alpha:0.####} the forward rate at {convergence:0}Y is {gap:0.##} bp from the UFR (tolerance {tolerance:0.##} bp)."), Sheet, currency);
        }
        build.Row(TableFit, ModelRow.Of(
            ("currency", currency), ("curveType", curveType), ("referenceCurve", referenceCurveId),
            ("llpYears", times[^1]), ("zeroAtLlp", zeros[^1]), ("ufr", ufr),
            ("convergenceYears", convergence), ("alpha", alpha), ("alphaFixed", fixedAlpha is not null),
            ("convergenceGapBps", gap), ("toleranceBps", tolerance),
            ("forwardAtConvergence", Math.Exp(curve.Forward(convergence)) - 1)));
        return (curve, alpha, gap);
    }

    /// <summary>The continuously compounded forward rate of a zero-rate function at t (a difference over 0.0001 years each side of t, the lower point no earlier than 1e-6).</summary>
    private static double Forward(Func<double, double> zero, double t)
    {
        // The lower point is kept at least 1e-6 so that t near zero never evaluates the zero curve
        // at or below 0.
        var lower = Math.Max(1e-6, t - 0.0001);
        var upper = t + 0.0001;
        // The forward is the slope of t·ln(1+z(t)), a central difference; at t = 1 it spans 0.9999
        // to 1.0001.
        return (upper * Math.Log(1 + zero(upper)) - lower * Math.Log(1 + zero(lower))) / (upper - lower);
    }

    /// <summary>One published curve point (decimal rates, tenors in years).</summary>
    private static RegimeCurvePoint Point(string currency, string type, double t, double rate, string source) => new()
    { Regime = Sheet, Key = currency, CurveType = type, TenorYears = t, Rate = Round(rate), Source = source };

    /// <summary>
    /// Cap. 41R Sch. 4 Table 1 — the default of every cell of the HKRBC sheet:
    /// for each specified currency the rate type, the coupon frequency of its
    /// swaps, the credit risk adjustment in basis points, the last liquid point,
    /// the convergence point, the reference instruments and the ultimate forward
    /// rate of G.N. 4006 of 2024.
    /// </summary>
    public static IReadOnlyList<HkRbcSpecifiedCurrency> SpecifiedCurrencies { get; } =
    [
        new("HKD", "Swap", 4, 10, 15, DefaultConvergenceYears, "HKD swaps (Bloomberg HDSW) at 1, 2, 3, 4, 5, 7, 10, 12 and 15 years", 0.0380),
        new("USD", "Zero coupon government bonds", null, 0, 30, DefaultConvergenceYears, "US government bonds (the Bloomberg I111 curve) at 1–10, 15, 20 and 30 years", 0.0380),
        new("CNY", "Zero coupon government bonds", null, 0, 10, DefaultConvergenceYears, "ChinaBond government bond yields at 1–10 years", 0.0460),
        new("THB", "Zero coupon government bonds", null, 0, 10, DefaultConvergenceYears, "Thai government bonds at 1–10 years", 0.0500),
        new("GBP", "Swap", 2, 10, 50, 80, "GBP swaps at 1–13, 15, 20, 25, 30, 40 and 50 years", 0.0380),
        new("JPY", "Zero coupon government bonds", null, 0, 30, DefaultConvergenceYears, "Japanese government bonds at 1–10, 15, 20 and 30 years", 0.0380),
        new("TWD", "Zero coupon government bonds", null, 0, 10, DefaultConvergenceYears, "Taiwan government bonds at 1–10 years", 0.0440),
        new("SGD", "Zero coupon government bonds", null, 0, 20, DefaultConvergenceYears, "Singapore government securities at 1–10, 15 and 20 years", 0.0380),
        new("EUR", "Swap", 1, 10, 20, DefaultConvergenceYears, "EUR swaps at 1–10, 12, 15 and 20 years", 0.0380),
    ];
}
