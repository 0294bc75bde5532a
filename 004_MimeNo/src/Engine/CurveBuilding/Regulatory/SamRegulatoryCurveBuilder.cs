using System.Globalization;
using MimeNo.Engine.CurveBuilding.Ics;
using MimeNo.Models;

namespace MimeNo.Engine.CurveBuilding.Regulatory;

/// <summary>
/// The regulatory converter for the South African SAM regime: the Prudential Authority's (PA) rand Government Bond Curve.
/// </summary>
/// <remarks>
/// <para>
/// The nominal curve (RiskFree, NACA) is bootstrapped from the overnight rate (SADR1T before 30 June 2026, ZARONIA from then),
/// the 3- and 6-month rates, the 9- and 12-month forward-implied rates and the R-series bonds above 1 year up to the last liquid
/// point. The zero rates are interpolated linearly; beyond the last liquid point the forward rates run linearly from the
/// one-year forward rate before it to the UFR at the convergence point and are flat after.
/// </para>
/// <para>
/// The nominal UFR of a valuation date in year t is the EIOPA expected real rate published in year t − 1 plus the inflation target
/// midpoint (from 1 January 2024); before 2024 it is 6.0% with the convergence point at 150 years. A SAM row's values override.
/// </para>
/// <para>
/// Where a SAM row names a CPI-linked bond curve, the real curve (Real, NACC) is built from those bonds alone and extrapolated to
/// the real UFR. Compare the built curves with the curves the PA publishes.
/// </para>
/// </remarks>
public static class SamRegulatoryCurveBuilder
{
    /// <summary>The SAM sheet.</summary>
    public const string Sheet = "SAM";

    /// <summary>The curves table.</summary>
    public const string TableCurves = "SamCurves";

    /// <summary>The instrument repricing table.</summary>
    public const string TableFit = "SamFit";

    /// <summary>The bootstrap table.</summary>
    public const string TableBootstrap = "SamBootstrap";

    /// <summary>
    /// The source of the parameters.
    /// </summary>
    public const string ParameterSource = "PA Government Bond Curve (PA position paper on the curve review, 2023; Prudential Communication 12 of 2023)";

    /// <summary>The source of the SADR1T/ZARONIA transition date.</summary>
    public const string OvernightSource = "Prudential Communication 11 of 2026";

    /// <summary>
    /// The overnight rate of the PA Government Bond Curve from <see cref="ZaroniaFrom"/>.
    /// </summary>
    public const string Zaronia = "ZARONIA";

    /// <summary>
    /// The overnight rate of the PA Government Bond Curve before <see cref="ZaroniaFrom"/>.
    /// </summary>
    public const string Sadr1t = "SADR1T";

    /// <summary>
    /// ZARONIA replaced SADR1T in the nominal PA Government Bond Curve on this date.
    /// </summary>
    public static readonly DateTime ZaroniaFrom = new(2026, 6, 30);

    /// <summary>
    /// The published EIOPA expected real rates, keyed by the calendar year in which EIOPA published them.
    /// </summary>
    /// <remarks>
    /// The nominal UFR of a valuation date in year <c>t</c> is the rate EIOPA published in <c>t − 1</c> + the inflation target midpoint.
    /// </remarks>
    public static readonly IReadOnlyDictionary<int, double> EiopaExpectedRealRates = new Dictionary<int, double>
    {
        [2023] = 0.0125,
        [2024] = 0.0120,
        [2025] = 0.0120,
        [2026] = 0.0120
    };

    /// <summary>
    /// The year of EIOPA's last published expected real rate (<see cref="EiopaExpectedRealRates"/>'s last key): a valuation date of a later year keeps its rate.
    /// </summary>
    public const int LatestEiopaPublication = 2026;

    /// <summary>
    /// The default EIOPA expected real rate.
    /// </summary>
    public const double DefaultEiopaRealRate = 0.012;

    /// <summary>
    /// The EIOPA 'Report on the calculation of the UFR' basis of the real rate.
    /// </summary>
    public const string EiopaSource = "EIOPA, Report on the calculation of the UFR (published each March; 30 March 2026 for the UFR for 2027)";

    /// <summary>
    /// The inflation target midpoint added to the EIOPA real rate (4.5%).
    /// </summary>
    public const double DefaultInflationTargetMidpoint = 0.045;

    /// <summary>
    /// The real UFR (continuously compounded).
    /// </summary>
    public const double DefaultRealUfr = 0.015;

    /// <summary>
    /// The convergence point (years) from 1 January 2024.
    /// </summary>
    public const double DefaultConvergenceYears = 120.0;

    /// <summary>
    /// The nominal UFR before 1 January 2024 (Prudential Communication 12 of 2023).
    /// </summary>
    public const double EarlierNominalUfr = 0.06;

    /// <summary>
    /// The convergence point (years) before 1 January 2024 (Prudential Communication 12 of 2023).
    /// </summary>
    public const double EarlierConvergenceYears = 150.0;

    /// <summary>
    /// The first valuation date the UFR formula (the expected real rate + the inflation target midpoint) applies to.
    /// </summary>
    public static readonly DateTime UfrFormulaFrom = new(2024, 1, 1);

    /// <summary>The default longest standard maturity (years).</summary>
    public const double DefaultMaxMaturityYears = 150.0;

    /// <summary>
    /// The overnight tenor (1 day = 1/365 years).
    /// </summary>
    public const double OvernightYears = 1.0 / 365.0;

    /// <summary>
    /// The last money market tenor of the PA curve: the 12-month forward-implied rate (years).
    /// </summary>
    public const double MoneyMarketEndYears = 1.0;

    /// <summary>
    /// The method assumption (recorded with the warnings).
    /// </summary>
    public const string MethodAssumption = "Model assumption: the PA sets the instruments of the PA Government Bond Curve (the overnight rate, the 3- and 6-month rates, the 9- and 12-month forward-implied rates, the R-series and CPI-linked government bonds), a bootstrap that prices them back exactly, linear interpolation of the zero rates, the linear extrapolation of the forward rates from the last liquid bond to the UFR at the convergence point, and the UFRs. The curve builder also: takes the money market rates as simple rates (actual/365) at 1 day and 3, 6, 9 and 12 months; takes each bond's yield as a par yield at its term (a coupon equal to the yield, semi-annual coupons counted back from the maturity, the first period short), not the bond's own coupon and dates, and leaves out nominal bonds of 1 year or less (the money market rates cover them); interpolates the nominal zero rates linearly in NACA and the real ones in NACC; starts the extrapolation from the one-year forward rate before the last liquid point; takes each UFR in its curve's convention (nominal NACA, real NACC); and builds the real curve from the CPI-linked bonds alone (the PA also uses inflation swap rates at the short end), the first real zero rate held before the first bond. Compare the built curves with the curves the PA publishes.";

    /// <summary>
    /// The EIOPA expected real rate for a valuation date — the rate EIOPA published in the year before the valuation year
    /// (<see cref="EiopaExpectedRealRates"/>); a date of a later year keeps the latest publication
    /// (<see cref="LatestEiopaPublication"/>), an earlier one the first.
    /// </summary>
    /// <param name="valuationDate">The valuation date; <c>null</c> gives the latest publication.</param>
    /// <returns>The expected real rate, the calendar year EIOPA published it, and whether that year's rate was known.</returns>
    public static (double Rate, int Year, bool Published) EiopaRealRateFor(DateTime? valuationDate)
    {
        // With no valuation date the latest publication is used, and it is flagged as not
        // Published because no year was matched.
        if (valuationDate is not { } date)
        {
            return (EiopaExpectedRealRates[LatestEiopaPublication], LatestEiopaPublication, false);
        }

        // A valuation in year t uses the rate EIOPA published in t − 1, so a date in 2025 looks up
        // the key 2024.
        var year = date.Year - 1;
        if (EiopaExpectedRealRates.TryGetValue(year, out var rate))
        {
            return (rate, year, true);
        }
        // A year after the last publication keeps the latest rate, and a year before the first
        // falls back to the earliest key. Either way Published is false, so the caller can warn.
        var use = year > LatestEiopaPublication ? LatestEiopaPublication : EiopaExpectedRealRates.Keys.Min();
        return (EiopaExpectedRealRates[use], use, false);
    }

    /// <summary>
    /// The overnight rate for a valuation date: ZARONIA from 30 June 2026,
    /// SADR1T before; with no date, ZARONIA.
    /// </summary>
    /// <param name="valuationDate">The valuation date.</param>
    /// <returns><c>"ZARONIA"</c> or <c>"SADR1T"</c>.</returns>
    public static string OvernightRateFor(DateTime? valuationDate)
        => valuationDate is { } date && date.Date < ZaroniaFrom ? Sadr1t : Zaronia;

    /// <summary>
    /// The UFR of a nominal SAM curve for a valuation date: the EIOPA expected real rate (<see cref="EiopaRealRateFor"/>)
    /// + the inflation target midpoint, from 1 January 2024 or with no date; before, 6.0%.
    /// </summary>
    /// <param name="valuationDate">The valuation date.</param>
    /// <param name="eiopaRealRate">The EIOPA real rate; <c>null</c> uses <see cref="EiopaRealRateFor"/>.</param>
    /// <param name="inflationTargetMidpoint">The midpoint of the inflation target.</param>
    /// <returns>The UFR, an annual effective rate.</returns>
    public static double NominalUfr(DateTime? valuationDate, double? eiopaRealRate = null, double inflationTargetMidpoint = DefaultInflationTargetMidpoint)
        => valuationDate is not { } date || date.Date >= UfrFormulaFrom
            ? (eiopaRealRate ?? EiopaRealRateFor(valuationDate).Rate) + inflationTargetMidpoint
            : EarlierNominalUfr;

    /// <summary>
    /// The convergence point of a nominal SAM curve for a valuation date: 120 years from 1 January 2024 or with no date, 150 before.
    /// </summary>
    /// <param name="valuationDate">The valuation date.</param>
    /// <returns>The convergence point, years.</returns>
    public static double ConvergenceYearsFor(DateTime? valuationDate)
        => valuationDate is not { } date || date.Date >= UfrFormulaFrom ? DefaultConvergenceYears : EarlierConvergenceYears;

    /// <summary>
    /// Builds the SAM curves of all SAM rows.
    /// </summary>
    /// <param name="data">All of the curve data.</param>
    /// <param name="runValuationDate">The run's valuation date, used where the curve data has none.</param>
    /// <returns>The built curves, tables, messages and provenance.</returns>
    public static RegulatoryCurveBuild Build(RegulatoryCurveData data, DateTime? runValuationDate = null)
    {
        ArgumentNullException.ThrowIfNull(data);
        var build = new RegulatoryCurveBuild();
        // The curve data's own date takes priority over the run's. Only the date part is kept, so
        // the comparisons with the ZARONIA and UFR cut-over dates work on whole days.
        var asOf = (data.ValuationDate ?? runValuationDate)?.Date;
        if (data.Sam.Count > 0)
        {
            build.Warning("MODEL_ASSUMPTION", MethodAssumption, Sheet, string.Empty);
            build.Provenance.Add(("ModelAssumption", MethodAssumption));
            if (data.ValuationDate is null && asOf is { } runDate)
                build.Information("VALUATION_DATE",
                    string.Create(CultureInfo.InvariantCulture, $"The curve data has no ValuationDate: the run's valuation date {runDate:yyyy-MM-dd} chooses the overnight rate and the UFR."),
                    "Manifest", string.Empty);
        }

        // Currencies are normalised to trimmed upper case and compared without regard to case, so
        // "zar" and "ZAR " count as duplicates. Only the first such row is built, and each later
        // one adds an error.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var spec in data.Sam)
        {
            var currency = (spec.Currency ?? string.Empty).Trim().ToUpperInvariant();
            if (currency.Length == 0)
                build.Error("CURRENCY", "A SAM row has no Currency.", Sheet, string.Empty);
            else if (!seen.Add(currency))
                build.Error("DUPLICATE", $"The SAM sheet has {currency} more than once.", Sheet, currency);
            else
                build.Guarded(currency, Sheet, () => BuildCurrency(data, spec, currency, asOf, build));
        }
        return build;
    }

    /// <summary>
    /// One money market rate (a simple rate, actual/365).
    /// </summary>
    internal static Instrument MoneyMarket(string name, double t, double rate) => new(
        name, t, "Simple", rate, double.NaN,
        [(t, 1.0 + (rate * t))],
        1.0);

    /// <summary>
    /// One bond taken as a par bond at its term: coupon = <paramref name="yield"/>, annual or semi-annual coupons counted back from
    /// the maturity (the first period short). <paramref name="frequency"/> is 1 for annual-pay bonds, 2 for semi-annual.
    /// </summary>
    internal static Instrument ParBond(string name, double maturity, double @yield, int frequency)
    {
        var period = 1.0 / frequency;
        var dates = new List<double>();
        // The coupon dates are counted back from the maturity in steps of one period until they
        // reach zero. For 2.3Y semi-annual the dates are 0.3, 0.8, 1.3, 1.8 and 2.3, so the first
        // period is the short one.
        for (var i = 0; maturity - (i * period) > 1e-9; i++)
            dates.Add(maturity - (i * period));
        dates.Reverse();
        var coupon = @yield / frequency;
        var flows = dates.Select(t => (Time: t, Amount: coupon + (Math.Abs(t - maturity) < 1e-12 ? 1.0 : 0.0))).ToList();  // the principal paid with the last coupon
        // The price is the bond discounted at its own yield, so the short first period makes it
        // differ a little from 1. The bootstrap then reprices this figure and not par.
        var price = flows.Sum(f => f.Amount * Math.Pow(1.0 + (@yield / frequency), -frequency * f.Time));
        return new(
            name, maturity, frequency == 2 ? "ParSemiAnnual" : "ParAnnual", @yield, @yield,
            flows,
            price);
    }

    /// <summary>
    /// One zero-coupon instrument: a single unit of principal, discounted in the quote's own compounding
    /// (<paramref name="quoteType"/>: <c>"ZeroSemiAnnual"</c>, <c>"ZeroContinuous"</c>, otherwise annual).
    /// </summary>
    internal static Instrument ZeroBond(string name, double maturity, double rate, string quoteType)
    {
        var price = quoteType switch
        {
            "ZeroSemiAnnual" => Math.Pow(1.0 + (rate / 2.0), -2.0 * maturity),
            "ZeroContinuous" => Math.Exp(-rate * maturity),
            _ => Math.Pow(1.0 + rate, -maturity)
        };
        return new(name, maturity, quoteType, rate, double.NaN, [(maturity, 1.0)], price);
    }

    /// <summary>
    /// The price of an instrument off the curve built so far.
    /// </summary>
    /// <param name="curve">The curve being built.</param>
    /// <param name="instrument">The instrument.</param>
    /// <returns>The price off the curve.</returns>
    internal static double Value(ZeroCurve curve, Instrument instrument)
        => instrument.Flows.Sum(f => f.Amount * curve.Discount(f.Time));

    /// <summary>
    /// The zero rate in the curve's convention at <c>instrument.Maturity</c> that prices the instrument; the node is added to the curve.
    /// </summary>
    /// <param name="curve">The curve being built (its nodes are the points below the instrument).</param>
    /// <param name="instrument">The instrument.</param>
    /// <param name="location">The location for messages.</param>
    /// <returns>The zero rate in the curve's convention.</returns>
    internal static double Solve(ZeroCurve curve, Instrument instrument, string location)
    {
        var t = instrument.Maturity;
        // The node is pushed, used for one repricing and popped in finally, so the curve holds
        // only the solved nodes between calls even if the pricing throws.
        double Gap(double z)
        {
            curve.Nodes.Add((t, z));
            try
            {
                return Value(curve, instrument) - instrument.Price;
            }
            finally
            {
                curve.Nodes.RemoveAt(curve.Nodes.Count - 1);
            }
        }

        // Each node must come strictly after the last one, because Gap adds its trial node at the
        // end of Nodes and the interpolation reads the nodes as ascending; Bootstrap sorts the
        // instruments by maturity so that this holds.
        Guard.Require(
            curve.Nodes.Count == 0 || t > curve.Nodes[^1].Tenor + 1e-9,
            "BOOTSTRAP_ORDER", string.Create(CultureInfo.InvariantCulture, $"{instrument.Name} ({t:0.####}Y) is not after the previous instrument of the bootstrap."),
            location);

        // With one flow the discount factor is Price / Amount and is exact, so no search is
        // needed; a money market rate of 7% at 0.25Y gives df = 1 / 1.0175 and, on a NACA curve, a
        // zero of df^(−4) − 1 ≈ 7.19%.
        if (instrument.Flows.Count == 1)                // a zero coupon
        {
            var df = instrument.Price / instrument.Flows[0].Amount;
            Guard.Require(
                double.IsFinite(df) && df > 0.0,
                "BOOTSTRAP", $"{instrument.Name} gives a discount factor that is not above zero; check its rate.",
                location);
            var zero = curve.FromDiscount(t, df);
            curve.Nodes.Add((t, zero));
            return zero;
        }

        // The bisection brackets the zero rate between −50% and 100%. A higher zero lowers the
        // value, so Gap(low) must be at least zero and Gap(high) at most zero, or else no root
        // lies in the bracket and the require fails.
        var low = -0.5;
        var high = 1.0;
        var gapLow = Gap(low);
        var gapHigh = Gap(high);
        Guard.Require(
            double.IsFinite(gapLow) && double.IsFinite(gapHigh) && gapLow >= 0.0 && gapHigh <= 0.0,
            "BOOTSTRAP", string.Create(CultureInfo.InvariantCulture, $"{instrument.Name} ({t:0.##}Y, {instrument.Quote:0.####%}) cannot be priced back with a zero rate between −50% and 100%; check its yield and the shorter rates."),
            location);
        // The loop stops after 200 halvings or once the bracket is narrower than 1e-15, whichever
        // comes first; a bracket 1.5 wide reaches that width in about 51 steps.
        for (var iteration = 0; iteration < 200 && high - low > 1e-15; iteration++)
        {
            var mid = 0.5 * (low + high);
            // While the instrument is still worth more than its price the trial zero is too low,
            // so the lower end moves up.
            if (Gap(mid) > 0.0)
                low = mid;
            else
                high = mid;
        }
        var solution = 0.5 * (low + high);
        // The midpoint of the final bracket becomes the node, and it stays on the curve for the
        // instruments that come after.
        curve.Nodes.Add((t, solution));
        return solution;
    }

    /// <summary>
    /// The ln discount function of a curve extrapolated beyond the last liquid point: forward rates run linearly from the
    /// one-year forward rate before the last liquid point to the UFR at the convergence point, and are flat afterwards.
    /// </summary>
    /// <param name="curve">The bootstrapped curve.</param>
    /// <param name="llp">The last liquid point.</param>
    /// <param name="ufrContinuous">The UFR, continuously compounded.</param>
    /// <param name="convergenceYears">The convergence point.</param>
    /// <param name="forwardAtLlp">The forward rate at the last liquid point.</param>
    /// <returns>ln of the discount factor at a term.</returns>
    internal static Func<double, double> Extrapolated(ZeroCurve curve, double llp, double ufrContinuous, double convergenceYears, out double forwardAtLlp)
    {
        var lnDfLlp = curve.LnDiscount(llp);
        // a is one year before the LLP, but it is never earlier than the first node, so a short
        // curve does not reach into the flat part before its first tenor. With nodes from 1/365Y
        // and an LLP of 30Y, a is 29Y.
        var a = Math.Max(llp - 1.0, Math.Min(curve.Nodes[0].Tenor, llp));  // the one-year forward rate before the last liquid point
        // This is the average continuous forward over [a, llp]. When a equals the LLP, the average
        // zero rate over [0, llp] is used in its place.
        var fLlp = llp - a > 1e-9
            ? (curve.LnDiscount(a) - lnDfLlp) / (llp - a)
            : -lnDfLlp / llp;
        forwardAtLlp = fLlp;
        // The span is kept away from zero so the quadratic term cannot divide by zero; the callers
        // already require the convergence point to be beyond the LLP.
        var span = Math.Max(1e-9, convergenceYears - llp);

        return t =>
        {
            // Up to the LLP the bootstrapped curve is used as it stands, so the extrapolation
            // keeps the repricing exact.
            if (t <= llp + 1e-12) return curve.LnDiscount(t);
            // the forward rate reaches the UFR at the convergence point (linear from the last liquid point), flat beyond
            var u = Math.Min(t, convergenceYears) - llp;
            // This integrates a forward rate that runs linearly from fLlp to the UFR over u years.
            // For example, with fLlp 10%, a UFR of 6% and a span of 90, at u = 90 the integral is
            // 9 − 0.04·90/2 = 7.2.
            var integral = (fLlp * u) + ((ufrContinuous - fLlp) * u * u / (2.0 * span));
            if (t > convergenceYears)
                integral += ufrContinuous * (t - convergenceYears);
            return lnDfLlp - integral;
        };
    }

    /// <summary>
    /// Builds the curve(s) of one SAM row into the <paramref name="build"/>: the nominal Government Bond Curve
    /// (RiskFree, NACA) and, where the row names a CPI-linked bond curve, the real curve (Real, NACC).
    /// </summary>
    /// <param name="data">All of the curve data.</param>
    /// <param name="spec">The SAM row.</param>
    /// <param name="currency">The normalised currency code.</param>
    /// <param name="asOf">The valuation date (<c>null</c> where not known).</param>
    /// <param name="build">The destination.</param>
    private static void BuildCurrency(RegulatoryCurveData data, SamCurveSpec spec, string currency, DateTime? asOf, RegulatoryCurveBuild build)
    {
        // A rate of the SAM row, checked to be a decimal rate.
        double? LiquidRate(double? value, string header)
        {
            if (value is not { } rate)
                return null;
            Guard.Require(double.IsFinite(rate) && rate > -0.5 && rate < 1.0, "RATE", $"{currency}: {header} must be a decimal rate such as 0.0725.", Sheet);
            return rate;
        }

        var nominalId = (spec.NominalCurveId ?? string.Empty).Trim();
        var realId = (spec.RealCurveId ?? string.Empty).Trim();
        data.RequireDeclared(nominalId, "NominalCurveId", currency, Sheet);
        data.RequireDeclared(realId, "RealCurveId", currency, Sheet);
        // A blank NominalCurveId gives no quotes, so both the blank case and an empty curve lead
        // to the same NO_MARKET_DATA warning and return, and nothing is built for this row.
        var nominalQuotes = nominalId.Length == 0 ? new List<RegMarketQuote>() : data.Curve(nominalId);
        if (nominalQuotes.Count == 0)
        {
            build.Warning("NO_MARKET_DATA",
                nominalId.Length == 0
                    ? $"{currency} is not built: its SAM row names no R-series government bond curve (NominalCurveId)."
                    : $"{currency} is not built: there are no rates for government bond curve '{nominalId}' on the MarketCurves sheet.",
                "MarketCurves", currency);
            return;
        }

        if (currency != "ZAR")
            build.Warning("NOT_ZAR", $"{currency}: the PA publishes the Government Bond Curve for the rand (ZAR) only; its method is applied to the {currency} data as a model assumption.",
                Sheet, currency);

        var asOfText = asOf?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? "not known";
        var valuationYear = asOf?.Year;
        // A missing valuation date counts as falling in 2024 or later, matching NominalUfr and
        // ConvergenceYearsFor, which also treat no date as the current rules.
        var from2024 = asOf is not { } dated || dated >= UfrFormulaFrom;
        // The expected real rate EIOPA published in the year before the valuation year.
        var (eiopa, eiopaYear, eiopaPublished) = EiopaRealRateFor(asOf);
        var realRate = spec.EiopaRealRate ?? eiopa;
        Guard.Require(double.IsFinite(realRate) && realRate > -0.05 && realRate < 0.10,
            "EIOPA_REAL_RATE", $"{currency}: EiopaRealRate must be a decimal rate such as 0.012.", Sheet);
        var midpoint = spec.InflationTargetMidpoint ?? DefaultInflationTargetMidpoint;
        Guard.Require(double.IsFinite(midpoint) && midpoint >= 0.0 && midpoint < 0.20,
            "INFLATION_TARGET", $"{currency}: InflationTargetMidpoint must be a decimal rate such as 0.045.", Sheet);
        // This computed value is kept even when the row gives NominalUfr, because it is quoted in
        // the override message below.
        var ufr = NominalUfr(asOf, realRate, midpoint);                              // the EIOPA real rate + the midpoint, from 2024
        string ufrBasis;
        if (spec.NominalUfr is not null)
        {
            ufr = spec.NominalUfr.Value;
            ufrBasis = "SAM row NominalUfr";
            var rule = from2024 ? string.Create(CultureInfo.InvariantCulture, $"the EIOPA real rate {realRate:0.00%} + {midpoint:0.0%}") : "6.0% before 2024";
            build.Information("NOMINAL_UFR",
                string.Create(CultureInfo.InvariantCulture, $"{currency}: the SAM row's NominalUfr {ufr:0.00%} is used in place of the PA's rule ({rule}: {NominalUfr(asOf, realRate, midpoint):0.00%})."),
                Sheet, currency);
        }
        else if (!from2024)
        {
            ufrBasis = "6.0% before 1 January 2024 (Prudential Communication 12 of 2023)";
        }
        else
        {
            ufrBasis = string.Create(CultureInfo.InvariantCulture,
                $"the EIOPA real rate {realRate:0.00%}{(spec.EiopaRealRate is null ? $" (published {eiopaYear})" : string.Empty)} + {midpoint:0.0%}, {ParameterSource}");
            if (spec.EiopaRealRate is null && eiopaPublished)
                build.Information("EIOPA_REAL_RATE",
                    string.Create(CultureInfo.InvariantCulture, $"{currency}: nominal UFR {ufr:0.00%} = {eiopa:0.00%}, the expected real rate EIOPA published in {eiopaYear} (the year before the valuation year {valuationYear}; {EiopaSource}) + {midpoint:0.0%}. "
                    + $"Enter EiopaRealRate on the SAM row to use another rate."),
                    Sheet, currency);
            else if (spec.EiopaRealRate is null)
                build.Warning("EIOPA_REAL_RATE",
                    string.Create(CultureInfo.InvariantCulture, $"{currency}: EiopaRealRate is blank and the application knows no expected real rate EIOPA published in {(valuationYear is not null ? (valuationYear - 1).ToString() : "the year before the valuation year")}" +
                    $"{(valuationYear is not null ? $" (valuation date {asOfText})" : " (no valuation date)")}: the nominal UFR uses {eiopa:0.00%}, the rate EIOPA published in {eiopaYear}. " +
                    $"The nominal UFR of calendar year t is the EIOPA expected real rate published in t − 1 plus {midpoint:0.0%}: enter that rate on the SAM row."),
                    Sheet, currency);
            else
                build.Information("EIOPA_REAL_RATE",
                    string.Create(CultureInfo.InvariantCulture, $"{currency}: nominal UFR {ufr:0.00%} = EiopaRealRate {realRate:0.00%} (the SAM row: the rate EIOPA published in {(valuationYear is not null ? (valuationYear - 1).ToString() : "the year before the valuation year")}) + {midpoint:0.0%}."),
                    Sheet, currency);
        }
        // The range is checked after any override, so a NominalUfr entered on the row is held to
        // the same bounds.
        Guard.Require(double.IsFinite(ufr) && ufr > -0.05 && ufr < 0.30, "UFR", $"{currency}: NominalUfr must be an annual rate such as 0.0575.", Sheet);
        var realUfr = spec.RealUfr ?? DefaultRealUfr;
        Guard.Require(double.IsFinite(realUfr) && realUfr > -0.05 && realUfr < 0.20, "UFR", $"{currency}: RealUfr must be a continuously compounded rate such as 0.015.", Sheet);
        var convergence = spec.ConvergenceYears ?? ConvergenceYearsFor(asOf);
        if (!from2024 && (spec.NominalUfr is null || spec.ConvergenceYears is null))
            build.Information("EARLIER_PARAMETERS",
                $"{currency}: the valuation date {asOfText} is before 1 January 2024, so the PA's earlier parameters apply where the SAM row is blank: the nominal UFR 6.0% (the upper bound of the inflation target) and the convergence point 150 years (Prudential Communication 12 of 2023 changed them from 1 January 2024).",
                Sheet, currency);
        var maxYears = spec.MaxMaturityYears;
        var overnight = OvernightRateFor(asOf);
        var curve = new ZeroCurve(false);

        // 1) The overnight rate and the money market rates (simple, actual/365): below 1 year each tenor's zero rate is the rate itself.
        var instruments = new List<Instrument>();
        var zaroniaRate = LiquidRate(spec.ZaroniaRate, "ZaroniaRate");
        var sadr1tRate = LiquidRate(spec.Sadr1tRate, "Sadr1tRate");
        // The overnight rate that applies at the valuation date comes first; the other one is only
        // a fallback when the first is blank.
        var (primary, other) = overnight == Zaronia ? (zaroniaRate, sadr1tRate) : (sadr1tRate, zaroniaRate);
        var otherName = overnight == Zaronia ? Sadr1t : Zaronia;
        var zaroniaFromText = ZaroniaFrom.ToString("d MMMM yyyy", CultureInfo.InvariantCulture);
        var overnightReason = asOf is null
            ? $"the valuation date is not known, so the overnight rate of the PA curve from {zaroniaFromText} is used"
            : overnight == Zaronia
                ? $"the valuation date {asOfText} is on or after {zaroniaFromText}, from which the nominal PA curve is published on ZARONIA in place of SADR1T ({OvernightSource})"
                : $"the valuation date {asOfText} is before {zaroniaFromText}, when ZARONIA replaced SADR1T in the nominal PA curve ({OvernightSource})";
        string overnightUsed;
        if (primary is { } overnightPa)
        {
            overnightUsed = overnight;
            instruments.Add(MoneyMarket($"Overnight ({overnight})", OvernightYears, overnightPa));
            build.Information("OVERNIGHT",
                string.Create(CultureInfo.InvariantCulture, $"{currency}: the overnight rate is {overnight} {overnightPa:0.000%}: {overnightReason}") + (other is null ? "." : $"; the SAM row's {otherName} is not used."), Sheet, currency);
        }
        else if (other is { } overnightModel)
        {
            overnightUsed = otherName;
            instruments.Add(MoneyMarket($"Overnight ({otherName})", OvernightYears, overnightModel));
            build.Warning("OVERNIGHT", string.Create(CultureInfo.InvariantCulture, $"{currency}: {(overnight == Zaronia ? "ZaroniaRate" : "Sadr1tRate")} is blank, so {otherName} {overnightModel:0.000%} is used as the overnight rate; the PA curve uses {overnight}: {overnightReason}."), Sheet, currency);
        }
        else
        {
            overnightUsed = "None";
            build.Warning("OVERNIGHT", $"{currency}: the SAM row has no overnight rate (ZaroniaRate, Sadr1tRate): the nominal curve starts at its first money market rate, held flat before it. The PA curve uses {overnight}: {overnightReason}.", Sheet, currency);
        }
        var money = new[]
        {
            (Name: "Rate3M", Header: "3-month rate", Tenor: 0.25, Rate: LiquidRate(spec.Rate3M, "Rate3M")),
            (Name: "Rate6M", Header: "6-month rate", Tenor: 0.50, Rate: LiquidRate(spec.Rate6M, "Rate6M")),
            (Name: "Rate9M", Header: "9-month forward-implied rate", Tenor: 0.75, Rate: LiquidRate(spec.Rate9M, "Rate9M")),
            (Name: "Rate12M", Header: "12-month forward-implied rate", Tenor: 1.00, Rate: LiquidRate(spec.Rate12M, "Rate12M"))
        };
        // Blank money market rates are simply skipped, so the curve is bootstrapped without them
        // and the gaps are interpolated between the remaining nodes.
        foreach (var (_, moneyHeader, moneyTenor, moneyRate) in money)
            if (moneyRate is { } rate) instruments.Add(MoneyMarket(moneyHeader, moneyTenor, rate));
        var missing = money.Where(x => x.Rate is null).Select(x => x.Name).ToList();
        if (missing.Count > 0)
            build.Warning("MONEY_MARKET", $"{currency}: {string.Join(", ", missing)} {(missing.Count == 1 ? "is" : "are")} blank: the PA curve uses the 3- and 6-month rates and the 9- and 12-month forward-implied rates; the nominal curve is bootstrapped without {(missing.Count == 1 ? "it" : "them")}.", Sheet, currency);
        // This is the count of money market instruments, the overnight one included; the
        // provenance subtracts one when an overnight rate was used.
        var moneyMarketCount = instruments.Count;
        var (nominalType, nominalChecked) = RegulatoryCurveMath.Checked(nominalQuotes, nominalId);
        Guard.Require(nominalType != "Spread", "SPREAD_NOT_RATES", $"Market curve '{nominalId}' holds spreads; the R-series government bond yields are needed here.", "MarketCurves");
        CheckCurve(build, currency, nominalId, nominalQuotes, "R-series government bond");
        // Bonds of 1 year or less are left out so they cannot clash with the 12-month node, since
        // the bootstrap requires strictly increasing tenors.
        var shortBonds = nominalChecked.Where(n => n.Maturity <= 1.0 + 1e-9).ToList();
        if (shortBonds.Count > 0)
            build.Information("SHORT_BONDS", string.Create(CultureInfo.InvariantCulture, $"{currency}: {shortBonds.Count} quote(s) of '{nominalId}' of 1 year or less ({string.Join(", ", shortBonds.Select(n => n.Maturity.ToString("0.##", CultureInfo.InvariantCulture) + "Y"))}) are not used: the money market rates cover the curve to 1 year."), Sheet, currency);

        // 2) Last liquid point: a row's LastLiquidYears, else the longest bond above 1 year.
        var liquid = nominalChecked.Where(n => n.Maturity > 1.0 + 1e-9).ToList();
        Guard.Require(liquid.Count > 0, "NO_BONDS", $"{currency}: government bond curve '{nominalId}' has no bond longer than 1 year.", "MarketCurves");
        // The default LLP is the last tenor returned by Checked, so it relies on that list being
        // in ascending order.
        var llp = spec.LastLiquidYears ?? liquid[^1].Maturity;
        Guard.Require(double.IsFinite(llp) && llp is > 1.0 and <= 100.0, "LAST_LIQUID", $"{currency}: LastLiquidYears must be more than 1 and at most 100 years.", Sheet);
        var beyond = liquid.Where(n => n.Maturity > llp + 1e-9).ToList();
        if (beyond.Count > 0)
            build.Information("BEYOND_LAST_LIQUID", string.Create(CultureInfo.InvariantCulture, $"{currency}: the bonds of '{nominalId}' beyond the last liquid point ({llp:0.##}Y: {string.Join(", ", beyond.Select(n => n.Maturity.ToString("0.##", CultureInfo.InvariantCulture) + "Y"))}) are not used: the forward rates are extrapolated from the last liquid point."), Sheet, currency);
        // Bonds beyond the LLP are removed before the bootstrap, so the extrapolation alone sets
        // the curve after the LLP.
        liquid = liquid.Where(n => n.Maturity <= llp + 1e-9).ToList();
        Guard.Require(liquid.Count > 0, "NO_BONDS", $"{currency}: no bond of '{nominalId}' is between 1 year and the last liquid point.", Sheet);
        if (liquid[^1].Maturity < llp - 1e-9)
            build.Warning("BONDS_SHORT", string.Create(CultureInfo.InvariantCulture, $"{currency}: the longest bond of '{nominalId}' ends at {liquid[^1].Maturity:0.##}Y, before the last liquid point ({llp:0.##}Y); its zero rate is held flat up to it."), Sheet, currency);

        // 3) Bootstrap the nominal curve: the overnight rate and the money market rates, then the liquid bonds (par bonds at their term).
        instruments.AddRange(liquid.Select(n => Bond(n.Maturity, n.Value, nominalType)));
        // The money market instruments and the bonds are bootstrapped together in order of
        // maturity onto a single NACA curve.
        var worst = Bootstrap(curve, instruments, currency, "RiskFree", nominalId, build);

        // 4) The real curve from the CPI-linked bonds, where the row names one.
        var realQuotes = realId.Length == 0 ? new List<RegMarketQuote>() : data.Curve(realId);
        ZeroCurve? realCurve = null;
        var realLlp = 0.0;
        var realType = string.Empty;
        var realCount = 0;
        double realError = 0;
        if (realId.Length == 0)
            build.Information("NO_REAL_CURVE",
                $"{currency}: the SAM row names no CPI-linked bond curve (RealCurveId), so only RiskFree is built; the SAM engine then takes the real rates as the nominal curve less the ExpectedInflation item.", Sheet, currency);
        else if (realQuotes.Count == 0)
            build.Warning("NO_REAL_DATA",
                $"{currency}: there are no rates for CPI-linked bond curve '{realId}' on the MarketCurves sheet, so only RiskFree is built; the SAM engine then takes the real rates as the nominal curve less the ExpectedInflation item.",
                "MarketCurves", currency);
        else
        {
            (realType, var realChecked0) = RegulatoryCurveMath.Checked(realQuotes, realId);
            var realChecked1 = realChecked0.ToList();
            Guard.Require(realType != "Spread", "SPREAD_NOT_RATES", $"Market curve '{realId}' holds spreads; the CPI-linked government bond real yields are needed here.", "MarketCurves");
            CheckCurve(build, currency, realId, realQuotes, "CPI-linked government bond");
            realLlp = spec.RealLastLiquidYears ?? realChecked1[^1].Maturity;
            Guard.Require(double.IsFinite(realLlp) && realLlp is > 0.0 and <= 100.0, "LAST_LIQUID", $"{currency}: RealLastLiquidYears must be above 0 and at most 100 years.", Sheet);
            var realBeyond = realChecked1.Where(n => n.Maturity > realLlp + 1e-9).ToList();
            if (realBeyond.Count > 0)
                build.Information("BEYOND_LAST_LIQUID", string.Create(CultureInfo.InvariantCulture, $"{currency}: the bonds of '{realId}' beyond the real last liquid point ({realLlp:0.##}Y: {string.Join(", ", realBeyond.Select(n => n.Maturity.ToString("0.##", CultureInfo.InvariantCulture) + "Y"))}) are not used."), Sheet, currency);
            realChecked1 = realChecked1.Where(n => n.Maturity <= realLlp + 1e-9).ToList();
            Guard.Require(realChecked1.Count > 0, "NO_BONDS", $"{currency}: no bond of '{realId}' is within the real last liquid point.", Sheet);
            if (realChecked1[^1].Maturity < realLlp - 1e-9)
                build.Warning("BONDS_SHORT", string.Create(CultureInfo.InvariantCulture, $"{currency}: the longest bond of '{realId}' ends at {realChecked1[^1].Maturity:0.##}Y, before the real last liquid point ({realLlp:0.##}Y); its zero rate is held flat up to it."), Sheet, currency);

            // the real curve: the CPI-linked bonds alone, continuously compounded (NACC)
            realCurve = new ZeroCurve(true);
            realCount = realChecked1.Count;
            var realInstruments = realChecked1.Select(n => Bond(n.Maturity, n.Value, realType)).ToList();
            realError = Bootstrap(realCurve, realInstruments, currency, "Real", realId, build);
        }

        // The convergence point and the longest maturity have to lie beyond both LLPs, since the
        // same convergence point is used for the real curve as well.
        var beyondConvergence = Math.Max(llp, realCurve is null ? 0.0 : realLlp);
        Guard.Require(double.IsFinite(convergence) && convergence > beyondConvergence + 1e-9 && convergence <= 200.0, "CONVERGENCE", string.Create(CultureInfo.InvariantCulture, $"{currency}: ConvergenceYears must be after the last liquid point ({beyondConvergence:0.##}Y) and at most 200 years."), Sheet);
        Guard.Require(double.IsFinite(maxYears) && maxYears >= beyondConvergence && maxYears <= 200.0, "MAX_MATURITY", string.Create(CultureInfo.InvariantCulture, $"{currency}: MaxMaturityYears must be at least the last liquid point ({beyondConvergence:0.##}Y) and at most 200."), Sheet);
        if (spec.ConvergenceYears is { } rowConvergence && Math.Abs(rowConvergence - ConvergenceYearsFor(asOf)) > 1e-9)
            build.Information("CONVERGENCE",
                string.Create(CultureInfo.InvariantCulture, $"{currency}: the forward rates reach the UFR at the SAM row's ConvergenceYears {rowConvergence:0.##}; the PA's convergence point is {ConvergenceYearsFor(asOf):0} years."), Sheet, currency);

        const string text = "Curve builder — SAM (PA Government Bond Curve: the overnight rate (SADR1T, ZARONIA from 30 June 2026), money market rates and R-series bonds bootstrapped, linear zero rates, the forward rates linear to the UFR at 120 years; RiskFree nominal and Real from the CPI-linked bonds) 1.0";
        // The nominal UFR is annual effective, so it is turned into its continuous equivalent for
        // the extrapolation, which works in ln discount factors; 5.7% becomes ln 1.057 ≈ 5.54%.
        var nominalLn = Extrapolated(curve, llp, Math.Log(1.0 + ufr), convergence, out var forwardLlp);
        double SpotNaca(double t) => Math.Exp(-nominalLn(t) / t) - 1.0;
        Write(build, currency, "RiskFree", curve, nominalLn, llp, convergence, maxYears, string.Create(CultureInfo.InvariantCulture, $"{text}; nominal PA Government Bond Curve: {overnightUsed} overnight, money market and '{nominalId}' R-series bonds bootstrapped to {llp:0.##}Y (NACA), the forward rates linear to the UFR {ufr:0.00%} at {convergence:0}Y"));

        build.Row(TableFit, ModelRow.Of(
            ("currency", currency), ("curveType", "RiskFree"), ("curve", nominalId), ("overnight", overnightUsed), ("instruments", instruments.Count),
            ("llpYears", llp), ("zeroAtLlp", curve.Zero(llp)), ("forwardAtLlp", forwardLlp),
            ("eiopaRealRate", from2024 && spec.NominalUfr is null ? realRate : (double?)null),
            ("inflationTargetMidpoint", from2024 && spec.NominalUfr is null ? midpoint : (double?)null),
            ("ufr", ufr), ("ufrConvention", "NACA"), ("ufrContinuous", Math.Log(1.0 + ufr)), ("ufrBasis", ufrBasis),
            ("convergenceYears", convergence), ("spotAtConvergence", Math.Exp(-nominalLn(convergence) / convergence) - 1.0), ("maxRepricingErrorBps", worst)));

        string realFinite = "none (no CPI-linked bond curve)";
        if (realCurve is not null)
        {
            var realLn = Extrapolated(realCurve, realLlp, realUfr, convergence, out var realForwardLlp);
            Write(build, currency, "Real", realCurve, realLn, realLlp, convergence, maxYears, string.Create(CultureInfo.InvariantCulture, $"{text}; real PA Government Bond Curve: '{realId}' CPI-linked bonds bootstrapped to {realLlp:0.##}Y (NACC), the forward rates linear to the real UFR {realUfr:0.00%} (NACC) at {convergence:0}Y"));
            build.Row(TableFit, ModelRow.Of(
                ("currency", currency), ("curveType", "Real"), ("curve", realId), ("overnight", string.Empty), ("instruments", realCount),
                ("llpYears", realLlp), ("zeroAtLlp", Math.Exp(realCurve.Zero(realLlp)) - 1.0), ("forwardAtLlp", realForwardLlp), ("eiopaRealRate", (double?)null), ("inflationTargetMidpoint", (double?)null),
                ("ufr", realUfr), ("ufrConvention", "NACC"), ("ufrContinuous", realUfr),
                ("ufrBasis", spec.RealUfr is null ? ParameterSource : "SAM row RealUfr"), ("convergenceYears", convergence), ("spotAtConvergence", Math.Exp(-realLn(convergence) / convergence) - 1.0),
                ("maxRepricingErrorBps", realError)));
            realFinite = string.Create(CultureInfo.InvariantCulture, $"'{realId}' ({realCount} CPI-linked bonds to {realLlp:0.##}Y, {realType}), real UFR {realUfr:0.00%} NACC ({(spec.RealUfr is null ? ParameterSource : "SAM row")}); real spot (annual-effective) 10Y {Math.Exp(-realLn(10.0) / 10.0) - 1.0:0.0000%}, {realLlp:0.##}Y {Math.Exp(-realLn(realLlp) / realLlp) - 1.0:0.0000%}");
        }

        // The per-row provenance: the overnight rate, the money market rates, the bonds, the UFR and sample spot rates.
        build.Provenance.Add((currency, string.Create(CultureInfo.InvariantCulture, $"nominal: overnight {overnightUsed} ({(asOf is null ? "valuation date not known" : $"valuation date {asOfText}")}), {moneyMarketCount - (overnightUsed != "None" ? 1 : 0)} money market rate(s), "
                                                                                     + $"'{nominalId}' ({liquid.Count} R-series bonds to {llp:0.##}Y, {nominalType}); last liquid point {llp:0.##}Y; UFR {ufr:0.00%} NACA ({ufrBasis}); "
                                                                                     + $"the forward rates linear to the UFR at {convergence:0}Y, flat after; spot 1Y {SpotNaca(1.0):0.0000%}, 10Y {SpotNaca(10.0):0.0000%}, {llp:0.##}Y {SpotNaca(llp):0.0000%}, 60Y {SpotNaca(60.0):0.0000%}. "
                                                                                     + $"Real: {realFinite}")));
    }

    /// <summary>
    /// One government bond: a par bond at its term for par quotes, otherwise a zero-coupon instrument in the quote's compounding.
    /// </summary>
    private static Instrument Bond(double maturity, double rate, string quoteType)
    {
        var name = FormattableString.Invariant($"Bond {maturity:0.##}Y");
        return quoteType switch
        {
            "ParSemiAnnual" => ParBond(name, maturity, rate, 2),
            "ParAnnual" => ParBond(name, maturity, rate, 1),
            _ => ZeroBond(name, maturity, rate, quoteType)
        };
    }

    /// <summary>
    /// Bootstraps the instruments in order of maturity and records each in the bootstrap table.
    /// </summary>
    /// <returns>The largest repricing error, in basis points.</returns>
    private static double Bootstrap(
        ZeroCurve curve, List<Instrument> instruments, string currency, string curveType, string curveId, RegulatoryCurveBuild build)
    {
        var worst = 0.0;
        foreach (var instrument in instruments.OrderBy(i => i.Maturity))
        {
            var zero = Solve(curve, instrument, Sheet);
            // The error is relative to the price and expressed in basis points (one bp is 0.0001).
            // The worst error is tracked by absolute size.
            var error = (Value(curve, instrument) - instrument.Price) / instrument.Price / 0.0001;
            worst = Math.Max(worst, Math.Abs(error));
            var df = curve.Discount(instrument.Maturity);

            build.Row(TableBootstrap, ModelRow.Of(
                ("currency", currency), ("curveType", curveType), ("instrument", instrument.Name), ("curveId", instrument.QuoteType == "Simple" ? "SAM sheet" : curveId),
                ("maturity", instrument.Maturity), ("quoteType", instrument.QuoteType), ("quote", instrument.Quote),
                ("coupon", double.IsNaN(instrument.Coupon) ? (double?)null : instrument.Coupon),
                ("price", instrument.Price), ("discountFactor", df),
                ("zeroAnnual", curve.Continuous ? Math.Exp(zero) - 1.0 : zero), ("continuous", curve.Continuous ? zero : Math.Log(1.0 + zero)),
                ("repricingErrorBps", error)));
        }
        return worst;
    }

    /// <summary>
    /// Writes a curve (rates, and the forward rates).
    /// </summary>
    /// <param name="build">The destination.</param>
    /// <param name="currency">The curve's currency.</param>
    /// <param name="curveType">The SAM curve type.</param>
    /// <param name="curve">The bootstrapped zero curve.</param>
    /// <param name="lnDiscount">ln of the discount factor, extrapolated.</param>
    /// <param name="llp">The last liquid point.</param>
    /// <param name="convergence">The convergence point.</param>
    /// <param name="max">The longest tenor.</param>
    /// <param name="text">The curve source.</param>
    private static void Write(
        RegulatoryCurveBuild build, string currency, string curveType, ZeroCurve curve, Func<double, double> lnDiscount,
        double llp, double convergence, double max, string text)
    {
        foreach (var t in RegulatoryCurveMath.Grid(max, 1.0, true))
        {
            // Inside the LLP the curve's native rate is read directly, and the other convention is
            // derived from it. Beyond the LLP every rate comes from the extrapolated ln discount.
            var continuous = t <= llp + 1e-12 && curve.Continuous
                ? curve.Zero(t)
                : -lnDiscount(t) / t;                        // the extrapolated leg is continuous
            // The NACA rate is rounded before it is stored; the continuous column of the table is
            // derived from the NACA rate and not from the native rate.
            var naca = t <= llp + 1e-12 && curve.Continuous == false
                ? curve.Zero(t)
                : Math.Exp(continuous) - 1.0;                // NACC converted to NACA
            Guard.Require(double.IsFinite(naca) && naca > -1.0, "RATE", string.Create(CultureInfo.InvariantCulture, $"{currency}: the {curveType} curve is not finite at {t:0.##}Y."), Sheet);

            build.RegimeCurves.Add(new RegimeCurvePoint
            {
                Regime = Sheet,
                Key = currency,
                CurveType = curveType,
                TenorYears = t,
                Rate = RegulatoryCurveMath.Round(naca),
                Source = text
            });

            var segment = t <= llp + 1e-12 ? "1 Bootstrap" : t <= convergence + 1e-12 ? "2 Linear forward to the UFR" : "3 UFR";
            build.Row(TableCurves, ModelRow.Of(
                ("currency", currency), ("curveType", curveType), ("tenor", t), ("segment", segment),
                ("zeroAnnual", naca), ("continuous", Math.Log(1.0 + naca)), ("forwardContinuous", Forward(lnDiscount, t))));
        }
    }

    /// <summary>
    /// Checks a curve: a warning where its <c>Currency</c> cells disagree with the row, and a warning where the Instrument
    /// names say the curve holds swap, corporate, index or spread instruments.
    /// </summary>
    /// <param name="build">The destination.</param>
    /// <param name="currency">The SAM row's Currency.</param>
    /// <param name="curveId">The curve ID (for the messages).</param>
    /// <param name="quotes">The curve's quotes.</param>
    /// <param name="what">The instrument set the row expects, for the messages.</param>
    private static void CheckCurve(
        RegulatoryCurveBuild build, string currency, string curveId, IReadOnlyList<RegMarketQuote> quotes, string what)
    {
        var curveCurrency = (RegulatoryCurveMath.CurrencyOf(quotes) ?? string.Empty).Trim().ToUpperInvariant();
        if (curveCurrency.Length > 0 && curveCurrency != currency)
            build.Warning("CURVE_CURRENCY", $"The {currency} row uses {what} curve '{curveId}', which is in {curveCurrency}.", Sheet, currency);

        // Only the first Instrument name that is not blank is checked, and only its letters, in
        // upper case, so a label such as "ZAR-Swap" counts as a SWAP match.
        var reference = (quotes.Select(q => (q.Instrument ?? string.Empty).Trim()).FirstOrDefault(x => x.Length > 0) ?? string.Empty);
        var letters = new string(reference.Where(char.IsLetter).ToArray()).ToUpperInvariant();
        if (letters.Length > 0
            && (letters.Contains("SWAP", StringComparison.Ordinal) || letters.Contains("CORPORATE", StringComparison.Ordinal)
                || letters.Contains("INDEX", StringComparison.Ordinal) || letters.Contains("SPREAD", StringComparison.Ordinal)))
            build.Warning("NOT_GOVERNMENT", $"{currency}: the PA Government Bond Curve is built from {what}s; curve '{curveId}' is marked {reference}. Check that it is the {what} curve.", Sheet, currency);
    }

    /// <summary>
    /// The forward rate at <c>t</c>, as a central difference on the ln discount function.
    /// </summary>
    /// <param name="lnDiscount">The ln discount function.</param>
    /// <param name="t">The term, years.</param>
    /// <returns>The forward rate, continuously compounded.</returns>
    private static double Forward(Func<double, double> lnDiscount, double t)
    {
        // The lower point is kept above zero so that a tenor close to zero never asks for the ln
        // discount at a term of zero or less.
        var a = Math.Max(1e-6, t - 1e-4);
        var b = t + 1e-4;
        return -(lnDiscount(b) - lnDiscount(a)) / (b - a);
    }

    /// <summary>
    /// A zero curve built by the bootstrap: its nodes interpolated, NACA or continuously compounded.
    /// </summary>
    internal sealed class ZeroCurve(bool continuous)
    {
        /// <summary>The nodes of the curve, ascending (tenor in years, zero rate).</summary>
        public List<(double Tenor, double Zero)> Nodes { get; } = [];

        /// <summary>The curve's convention: continuously compounded or NACA.</summary>
        public bool Continuous { get; } = continuous;

        /// <summary>
        /// The zero rate at a tenor, interpolated from the nodes.
        /// </summary>
        /// <param name="t">The tenor, years.</param>
        /// <returns>The zero rate.</returns>
        public double Zero(double t) => RegulatoryCurveMath.Interpolate(Nodes, t);

        /// <summary>ln of the discount factor at a term.</summary>
        public double LnDiscount(double t) => Continuous ? -Zero(t) * t : -t * Math.Log(1.0 + Zero(t));

        /// <summary>The discount factor at a term.</summary>
        public double Discount(double t) => Math.Exp(LnDiscount(t));

        /// <summary>The zero rate from a discount factor at a term.</summary>
        public double FromDiscount(double t, double df) => Continuous ? -Math.Log(df) / t : Math.Pow(df, -1.0 / t) - 1.0;
    }

    /// <summary>
    /// One bootstrap instrument.
    /// </summary>
    /// <param name="Name">The instrument's name.</param>
    /// <param name="Maturity">The maturity, in years.</param>
    /// <param name="QuoteType">The quote type (<c>Simple</c>, <c>ParSemiAnnual</c>, <c>ParAnnual</c>, <c>Zero</c>, <c>ZeroSemiAnnual</c> or <c>ZeroContinuous</c>).</param>
    /// <param name="Quote">The quoted yield/rate.</param>
    /// <param name="Coupon">The bond's coupon (par bonds), <c>NaN</c> otherwise.</param>
    /// <param name="Flows">The cash flows at their terms.</param>
    /// <param name="Price">The price.</param>
    internal sealed record Instrument(string Name, double Maturity, string QuoteType, double Quote, double Coupon, IReadOnlyList<(double Time, double Amount)> Flows, double Price);
}
