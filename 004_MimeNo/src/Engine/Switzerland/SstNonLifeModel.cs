/*
 * Derives the SST non-life insurance risk from per-line data: for each line it computes discounted
 * expected losses and standard deviations for prior-year reserves, current-year losses and
 * unearned-premium run-off, storing them in 45 slots at block offsets 0, 15 and 30 plus the line's
 * catalog index. The constructor does all the work through Calculate, which also fits optional
 * Pareto large losses, applies factor-book correlation overrides, aggregates block and total
 * standard deviations and fits a lognormal (Mu, Sigma) to the total. Simulate then draws lognormal
 * totals plus per-line compound-Poisson large losses, Mvm turns capital figures into a run-off
 * cost of capital, and LongTail measures how much volume falls after year 15. The shared discount
 * function is called with years 1 to 50.
 */
using MimeNo.Engine.Canada;
using MimeNo.Engine.Switzerland.Toolkit;

namespace MimeNo.Engine.Switzerland;

/// <summary>
/// SST non-life module (TB-S §3.10). Per line it derives the prior-year (PY), current-year (CY)
/// and unearned-premium (URR) expected losses and standard deviations, each as the discounted
/// volume times a loss CoV shocked by the claims inflation of the line. The 45 item standard
/// deviations (three blocks of 15) are aggregated with the non-life correlation matrix, whose
/// entries can be overridden in the factor book, into a lognormal total.
///
/// Large losses (TB-S §3.10.7): above a per-line threshold the losses follow a Pareto with a
/// line-specific shape. They are simulated as compound Poisson on the line's own random
/// stream, so enabling them leaves the normal-loss draws unchanged.
/// </summary>
public sealed class SstNonLifeModel
{
    private readonly CanadaFactorBook _book;
    private readonly Func<int, double> _df;
    /// <summary>
    /// The 99% quantile from SstNumerics, used by both LognormalEs and SigmaZ.
    /// </summary>
    private static readonly double Q = SstNumerics.Quantile(0.99);

    /// <summary>Non-life correlation of the 45 items (PY, CY, URR blocks), with the factor book's
    /// overrides applied.</summary>
    public double[,] Correlation { get; private set; } = new double[45, 45];

    /// <summary>Standard deviation of each of the 45 items (0 where no term is modelled).</summary>
    public double[] Sd { get; private set; } = new double[45];

    /// <summary>
    /// Calculate runs here, so every result property is filled on return; outcomes keep the input
    /// line order.
    /// </summary>
    public SstNonLifeModel(CanadaFactorBook book, Func<int, double> discount,
        IReadOnlyList<SstNonLifeLineData> lines, double chfToSst, bool largeLosses)
    {
        _book = book;
        _df = discount;
        Lines = lines.Select(x => new SstNonLifeLineOutcome { Data = x }).ToList();
        ChfToSst = chfToSst;
        LargeLossesEnabled = largeLosses;
        Calculate();
    }

    public IReadOnlyList<SstNonLifeLineOutcome> Lines { get; }
    public double ChfToSst { get; }
    public bool LargeLossesEnabled { get; }

    public double ExpectedTotal { get; private set; }
    public double SdTotal { get; private set; }
    public double Mu { get; private set; }
    public double Sigma { get; private set; }

    public double PyExpected { get; private set; }
    public double PySd { get; private set; }
    public double CyExpected { get; private set; }
    public double CySd { get; private set; }
    public double UrrExpected { get; private set; }
    public double UrrSd { get; private set; }

    public bool HasLargeLosses => Lines.Any(x => x.LargeModelled);

    /// <summary>
    /// Large-loss lines count as risk even when no normal expected loss is modelled.
    /// </summary>
    public bool HasRisk => ExpectedTotal > 1e-12 || HasLargeLosses;

    /// <summary>
    /// Expected shortfall at 99% of a lognormal with mean expected, minus that mean: E × ((1 − Φ(Q
    /// − σ)) / 0.01 − 1); it is 0 for a non-positive mean, and also for σ = 0 when Cdf inverts
    /// Quantile.
    /// </summary>
    public static double LognormalEs(double expected, double sigma)
    {
        if (expected <= 0) return 0;
        return expected * (((1 - SstNumerics.Cdf(Q - sigma)) / 0.01) - 1);
    }

    /// <summary>√(ln(1+cov²)) — the lognormal σ with the supplied CoV (TB-S (31)).</summary>
    public static double SigmaOfCov(double cov) => Math.Sqrt(Math.Log(1 + (cov * cov)));

    /// <summary>
    /// Pattern slot k is paid in year k + 1, so a pattern with 1 in slot 0 gives _df(1); patterns
    /// need at least 50 entries.
    /// </summary>
    public double Pvf(double[] pattern)
    {
        double sum = 0;
        for (var k = 0; k < 50; k++) sum += pattern[k] * _df(k + 1);
        return sum;
    }

    /// <summary>
    /// Average of the cumulative inflation shock factor over the years k = 1…50, weighted by the
    /// pattern and the discount factors; 1 when these weights sum to zero.
    /// </summary>
    public double InflationFactor(double[] pattern, double g)
    {
        // The running product takes year k's shock before weighting, so first-year payments are
        // already shocked once.
        double numerator = 0, denominator = 0, product = 1;
        for (var k = 0; k < 50; k++)
        {
            product *= 1 + g * SstFactors.InflationShock(_book, k);
            numerator += pattern[k] * product * _df(k + 1);
            denominator += pattern[k] * _df(k + 1);
        }
        return denominator > 0 ? numerator / denominator : 1;
    }

    /// <summary>
    /// Lognormal σ whose 99% quantile exceeds the mean by the factor 1 + f, i.e. the smaller root
    /// of σ² − 2Qσ + 2 ln(1 + f) = 0; Q when there is no real root.
    /// </summary>
    public static double SigmaZ(double onePlusF)
    {
        // With 1 + f = 1 the discriminant is Q², so σ = 0 and there is no shock; the 1e-12 floor
        // keeps the logarithm defined.
        var discriminant = (Q * Q) - (2 * Math.Log(Math.Max(1e-12, onePlusF)));
        return discriminant < 0 ? Q : Q - Math.Sqrt(discriminant);
    }

    /// <summary>
    /// Log variances add: the volatility σV and the inflation shock σZ combine into CoV = √(exp(σV²
    /// + σZ²) − 1), which is 0 for a zero CoV and no shock.
    /// </summary>
    public static double ShockedCov(double cov, double onePlusF)
    {
        var sigmaV = SigmaOfCov(cov);
        var sigmaZ = SigmaZ(onePlusF);
        return Math.Sqrt((Math.Exp((sigmaV * sigmaV) + (sigmaZ * sigmaZ)) - 1));
    }

    private static int Index(string code) =>
        SstItemCatalogIndex.TryGetValue(code, out var index) ? index : -1;

    /// <summary>
    /// Positions are 0-based in catalog order, and each of the three 15-slot blocks holds them.
    /// </summary>
    private static readonly Dictionary<string, int> SstItemCatalogIndex =
        MimeNo.Models.SstItemCatalog.NonLifeLineCodes.Select((x, i) => (code: x.Item1, i))
            .ToDictionary(x => x.code, x => x.i, StringComparer.Ordinal);

    private void Calculate()
    {
        var sd = new double[45];

        foreach (var line in Lines)
        {
            var data = line.Data;
            var code = data.Code;
            _ = SstFactors.NonLifeTable[code];
            var g = SstFactors.InflationG(_book, code);
            var index = Index(code);

            // The payment CoV is the root sum of squares of model, own parameter and random parts:
            // 0.05, 0.12 and 0 give 0.13.
            if (data.PyReserves > 0)
            {
                var random = data.PyRandomCov ?? 0;
                if (data.PyRandomCov == null)
                    line.Notes.Add("No PY random-risk CoV (SST_ tab Non-life lines, PyRandomCov; no FINMA default): 0 is used.");

                double payCov;
                if (data.PyParameterCovOwn is { } ownPy)
                {
                    var model = SstFactors.PyModelCov(_book, code);
                    payCov = Math.Sqrt((model * model) + (ownPy * ownPy) + (random * random));
                    line.Notes.Add($"Own PY parameter CoV {ownPy:P1} with the model risk {model:P1} (TB-S (49)).");
                }
                else
                {
                    var parameter = SstFactors.PyParameterCov(_book, code);
                    payCov = Math.Sqrt((parameter * parameter) + (random * random));
                }

                line.PyPvf = Pvf(data.PyPattern);
                line.PyInflation = InflationFactor(data.PyPattern, g);
                line.PyCov = ShockedCov(payCov, line.PyInflation);
                // The expectation is the reserve times its discount factor, and the standard
                // deviation is the shocked CoV times that expectation.
                line.PyExpected = data.PyReserves * line.PyPvf;
                line.PySd = line.PyCov * line.PyExpected;
                sd[index] = line.PySd;
            }

            if (data.CyLosses > 0)
            {
                // An own parameter CoV takes precedence; a null from the book leaves the line's CY
                // losses unmodelled.
                var paremeter = data.CyParameterCovOwn
                                ?? SstFactors.CyParameterCov(_book, code, data.Threshold);
                if (paremeter == null)
                    line.Notes.Add($"No CY parameters for {data.Name} (natural hazards and UVG annuities are outside the CY normal-loss model): the CY losses are not modelled.");
                else
                {
                    var single = data.SingleClaimCovOwn
                                 ?? SstFactors.SingleClaimCov(_book, code, data.Threshold) ?? 0;
                    // The random part is (1 + single²) / N: a single-claim CoV of 2 and 100 claims
                    // give 0.05, and with a parameter CoV of 0.1 the total CoV is √0.06 ≈ 0.245.
                    var diversification = data.ClaimCount is > 0 ? ((single * single) + 1) / data.ClaimCount.Value : 0;
                    if (!(data.ClaimCount is > 0))
                        line.Notes.Add("No expected number of normal claims (ClaimCount): the CY random risk is 0.");
                    var cov = Math.Sqrt(diversification + (paremeter.Value * paremeter.Value));
                    line.CyPvf = Pvf(data.CyPattern);
                    var inflation = InflationFactor(data.CyPattern, g);
                    line.CyCov = ShockedCov(cov, inflation);
                    line.CyExpected = data.CyLosses * line.CyPvf;
                    line.CySd = line.CyCov * line.CyExpected;
                    sd[15 + index] = line.CySd;
                }
            }

            if (data.UrrLosses > 0)
            {
                // URR carries only the parameter CoV, with no random term, and is skipped without
                // a note when no parameter is found.
                var paremeter = data.CyParameterCovOwn
                                ?? SstFactors.CyParameterCov(_book, code, data.Threshold);
                if (paremeter != null)
                {
                    var param = paremeter.Value;
                    line.UrrPvf = Pvf(data.UrrPattern);
                    var inf = InflationFactor(data.UrrPattern, g);
                    line.UrrCov = ShockedCov(param, inf);
                    line.UrrExpected = data.UrrLosses * line.UrrPvf;
                    line.UrrSd = line.UrrCov * line.UrrExpected;
                    sd[30 + index] = line.UrrSd;
                }
            }

            if (LargeLossesEnabled && data.CyLosses > 0)
            {
                var alpha = data.LargeAlphaOwn ?? SstFactors.LargeAlpha(_book, code, data.Threshold);
                // Without an own frequency it is share × N × (0.5 / threshold)^αhalf: share 0.01,
                // 1000 claims, threshold 1 and αhalf 2 give 2.5 claims a year.
                var frequency = data.LargeFrequencyOwn
                                ?? (SstFactors.LargeShare(_book, code)
                                    is { } share && data.ClaimCount is > 0 && SstFactors.LargeAlphaAtHalf(_book, code) is { } alphaHalf
                                    ? share * data.ClaimCount.Value * Math.Pow(0.5 / data.Threshold, alphaHalf)
                                    : (double?)null);
                if (alpha is > 0 && frequency is > 0)
                {
                    line.LargeAlpha = alpha;
                    line.LargeFrequency = frequency.Value;
                    // The threshold is stated in the data's units and converted with ChfToSst for
                    // the Pareto draws.
                    line.LargeThreshold = data.Threshold * ChfToSst;
                    line.LargeModelled = true;
                    // A cap at or below the threshold is ignored, leaving the claim size uncapped.
                    var cap = data.LargeCap is double c && c > line.LargeThreshold ? c : double.PositiveInfinity;
                    var mean = ParetoMean(line.LargeThreshold, alpha.Value, cap);
                    // Expected large losses, net of the ceded share and discounted with the CY present value factor.
                    line.LargeMeanDiscounted = frequency.Value * mean * (1 - data.LargeCededShare) * (line.CyPvf > 0 ? line.CyPvf : Pvf(data.CyPattern));
                    if (!double.IsFinite(mean))
                        line.Notes.Add($"Pareto α {alpha.Value:0.##} ≤ 1 without a cap: the mean large loss is infinite; enter LargeLossCap.");
                    else if (alpha.Value < 2 && double.IsPositiveInfinity(cap))
                        line.Notes.Add($"Pareto α {alpha.Value:0.##} < 2 without a cap: the large losses have no finite variance, so their simulated tail rests on a few extreme draws and moves with the seed; enter LargeLossCap (the probable maximum loss of one event, Schaden §3.6.4).");
                }
            }

            // Written premium is preferred over earned; an infinite large-loss mean contributes 0
            // here.
            if ((data.WrittenPremium ?? data.EarnedPremium) is { } premium)
            {
                var compNormal = data.CyLosses * (line.CyPvf > 0 ? line.CyPvf : Pvf(data.CyPattern));
                var compLarge = double.IsFinite(line.LargeMeanDiscounted) ? line.LargeMeanDiscounted : 0;
                line.ExpectedResult = premium - (data.Expenses ?? 0) - compNormal - compLarge - (data.OtherResult ?? 0);
            }
        }

        var correlation = SstCalibration.NonLifeCorrelation.Values;
        var names = SstCalibration.NonLifeCorrelation.Names;
        // The calibration matrix is copied so overrides do not change the shared values.
        var rho = (double[,])correlation.Clone();
        // Quad reads rho when called, so the totals computed below already use the overrides; the
        // floor at 0 absorbs negative rounding of the quadratic form.
        double Quad(int from, int to)
        {
            double total = 0;
            for (var i = from; i < to; i++)
                for (var j = from; j < to; j++)
                    total += sd[i] * rho[i, j] * sd[j];
            return Math.Sqrt(Math.Max(0, total));
        }

        for (var i = 0; i < 45; i++)
            for (var j = i + 1; j < 45; j++)
            {
                var ab = $"NonLife.Correlation.{names[i]}|{names[j]}";
                var ba = $"NonLife.Correlation.{names[j]}|{names[i]}";
                // An override may be keyed in either name order, and both symmetric entries are
                // set to keep rho symmetric.
                var key = _book.HasOverride(ab) ? ab : _book.HasOverride(ba) ? ba : null;
                if (key != null)
                {
                    var value = _book.Get(key, rho[i, j],
                        "FINMA, Technische Beschreibung SST-Standardmodell Schadenversicherung (31.10.2025) §6.3; FINMA SST Nonlife Template 2026, NL_Default_Correlations").Value;
                    rho[i, j] = value;
                    rho[j, i] = value;
                }
            }
        Correlation = rho;

        PyExpected = Lines.Sum(x => x.PyExpected);
        CyExpected = Lines.Sum(x => x.CyExpected);
        UrrExpected = Lines.Sum(x => x.UrrExpected);
        PySd = Quad(0, 15);
        CySd = Quad(15, 30);
        UrrSd = Quad(30, 45);
        ExpectedTotal = PyExpected + CyExpected + UrrExpected;
        SdTotal = Quad(0, 45);
        // Moment matching: E = 100 and SD = 20 give CoV 0.2, σ = √ln 1.04 ≈ 0.198 and μ = ln 100 −
        // 0.0196 ≈ 4.586; with no expectation Mu and Sigma stay 0.
        if (ExpectedTotal > 1e-12)
        {
            var cov = SdTotal / ExpectedTotal;
            Sigma = SigmaOfCov(cov);
            Mu = Math.Log(ExpectedTotal) - (Sigma * Sigma / 2);
        }

        var variance = SdTotal * SdTotal;
        // Each line's share is the sum over its three items of sd_j × (ρ·sd)_j divided by the
        // total variance, so with distinct codes the shares add up to 1.
        foreach (var line in Lines)
        {
            var index = Index(line.Data.Code);
            double sum = 0;
            foreach (var j in new[] { index, 15 + index, 30 + index })
            {
                double row = 0;
                for (var i = 0; i < 45; i++)
                    row += rho[j, i] * sd[i];
                sum += sd[j] * row;
            }

            line.CovarianceShare = variance > 0 ? sum / variance : 0;
        }
        Sd = sd;
    }

    /// <summary>
    /// Each block's expected shortfall uses its own CoV, whereas NormalEs uses the fitted total
    /// Sigma.
    /// </summary>
    public double PyEs => LognormalEs(PyExpected, PyExpected > 0 ? SigmaOfCov(PySd / PyExpected) : 0);

    public double CyNormalEs => LognormalEs(CyExpected, CyExpected > 0 ? SigmaOfCov(CySd / CyExpected) : 0);

    public double UrrEs => LognormalEs(UrrExpected, UrrExpected > 0 ? SigmaOfCov(UrrSd / UrrExpected) : 0);

    public double NormalEs => LognormalEs(ExpectedTotal, Sigma);

    /// <summary>
    /// Mean of a loss above the threshold x₀ under a Pareto with tail x^{-α}, capped at cap:
    /// for α ≠ 1, x₀ + x₀^α (cap^(1−α) − x₀^(1−α)) /(1−α); for α = 1, x₀ (1 + ln(cap/x₀));
    /// without a cap x₀ α /(α−1) for α > 1 and +∞ for α ≤ 1.
    /// </summary>
    public static double ParetoMean(double x0, double alpha, double cap)
    {
        // Without a cap, α = 2 and x₀ = 1 give a mean of 2; with a cap of 10 the mean is 1 + (0.1
        // − 1) / (−1) = 1.9.
        if (double.IsPositiveInfinity(cap))
            return alpha > 1 ? x0 * alpha / (alpha - 1) : double.PositiveInfinity;
        if (Math.Abs(alpha - 1) < 1e-12)
            return x0 + (x0 * Math.Log(cap / x0));
        return x0 + (Math.Pow(x0, alpha) * (Math.Pow(cap, 1 - alpha) - Math.Pow(x0, 1 - alpha)) / (1 - alpha));
    }

    /// <summary>
    /// Simulated total with the lognormal parameters; large losses (when modelled) are added as
    /// compound-Poisson per-line draws on their own seed stream and also returned per line.
    /// </summary>
    public (double[] Total, Dictionary<string, double[]> ByLine) Simulate(
        int n, int seed, CancellationToken ct)
    {
        var totals = new double[n];
        // With no normal expectation the totals start at 0, leaving only large losses.
        if (ExpectedTotal > 1e-12)
        {
            var rng = new SstRandom(seed, "NonLifeNormal");
            for (var draw = 0; draw < n; draw++)
                totals[draw] = Math.Exp(Mu + (Sigma * rng.Normal()));
        }

        var byLine = new Dictionary<string, double[]>(StringComparer.Ordinal);
        foreach (var line in Lines.Where(x => x.LargeModelled))
        {
            ct.ThrowIfCancellationRequested();
            var data = line.Data;
            // Each line's stream is named by its code, so its draws do not depend on the other
            // lines or on the normal stream.
            var rng = new SstRandom(seed, "NonLifeLarge." + data.Code);
            var draws = new double[n];
            var x0 = line.LargeThreshold;
            var cap = data.LargeCap is double c && c > x0 ? c : double.PositiveInfinity;
            var reference = line.CyPvf > 0 ? line.CyPvf : Pvf(data.CyPattern);
            var scale = (1 - data.LargeCededShare) * reference;
            var invAlpha = 1 / line.LargeAlpha!.Value;
            for (var draw = 0; draw < n; draw++)
            {
                var count = rng.Poisson(line.LargeFrequency);
                double total = 0;
                for (var i = 0; i < count; i++)
                {
                    var u = rng.Uniform();
                    // Inverse-transform sampling: u = 0.25 and α = 2 give 2x₀ before the cap.
                    var magnitude = x0 * Math.Pow(u, -invAlpha);   // Pareto magnitude with tail x^{-α}
                    total += Math.Min(magnitude, cap);
                }

                // Draws are scaled by the retained share and the CY discount factor, as in
                // LargeMeanDiscounted.
                draws[draw] = total * scale;
                totals[draw] += draws[draw];
            }

            byLine[data.Code] = draws;
        }

        return (totals, byLine);
    }

    public (double Pv, double[] PerYear, string Method) Mvm(double cesPy, double cesCy,
        double cesUrr, double cesCredit, double costOfCapital)
    {
        var py = Lines.Sum(x => x.Data.PyReserves);
        var cy = Lines.Sum(x => x.Data.CyLosses);
        var urr = Lines.Sum(x => x.Data.UrrLosses);
        // Volume-weighted average of the lines' patterns; all zero when the total volume is not
        // positive.
        double[] Weighted(Func<SstNonLifeLineData, double> volume, Func<SstNonLifeLineData, double[]> pattern)
        {
            var result = new double[50];
            var total = Lines.Sum(x => volume(x.Data));
            if (total <= 0) return result;
            foreach (var line in Lines)
            {
                var weight = volume(line.Data);
                if (weight <= 0) continue;
                var path = pattern(line.Data);
                for (var k = 0; k < 50; k++) result[k] += weight * path[k] / total;
            }
            return result;
        }

        var pyPath = Weighted(x => x.PyReserves, x => x.PyPattern);
        var cyPath = Weighted(x => x.CyLosses, x => x.CyPattern);

        var perYear = new double[50];
        // Year 0 holds the full starting capital but is left out of pv, which sums years 1 to 49
        // discounted with _df(t + 1).
        perYear[0] = cesPy + cesCy + cesUrr + cesCredit;
        var pv = 0.0;
        double declared = 0, cumulativeCy = 0;
        for (var t = 1; t < 50; t++)
        {
            declared += pyPath[t - 1];
            cumulativeCy += cyPath[t - 1];
            var remainingPy = (1 - declared) * py;
            var remainingCy = (1 - cumulativeCy) * cy;
            // The URR run-off follows the CY pattern lagged by one year, starting in year 2.
            var remainingUrr = t >= 2 ? (1 - cyPath.Take(t - 1).Sum()) * urr : 0;
            // The PY and credit parts decay with all remaining claims relative to the PY reserves,
            // while the CY part appears only in year 1, scaled by URR over CY.
            var claimRatio = py > 0 ? Math.Max(0, (remainingPy + remainingCy + remainingUrr) / py) : 0;
            var urrRatio = t == 1 && cy > 0 ? urr / cy : 0;
            var premium = claimRatio * (cesPy + cesCredit) + urrRatio * cesCy;
            perYear[t] = premium;
            pv += costOfCapital * premium * _df(t + 1);
        }

        var method = $"Decay method (TB-S §3.10.2): CES₀ PY {cesPy:0.###}, CY {cesCy:0.###}, URR {cesUrr:0.###}, credit {cesCredit:0.###} (Mio.); " +
                     "the PY and credit parts run off with the expected reserves of the earned business, the CY part with the URR earned in year 1.";
        return (pv, perYear, method);
    }

    public bool LongTail(double threshold)
    {
        double total = 0, late = 0;
        foreach (var line in Lines)
        {
            var data = line.Data;
            for (var k = 0; k < 50; k++)
            {
                var value = (data.PyReserves * data.PyPattern[k]) + (data.CyLosses * data.CyPattern[k]) + (data.UrrLosses * data.UrrPattern[k]);
                total += value;
                if (k >= 15) late += value;
            }
        }
        // Compares the undiscounted volume paid in years 16 to 50 as a share of all volume against
        // the threshold, with a small tolerance; with no volume it returns false.
        return total > 0 && late / total >= threshold - 1e-12;
    }
}
