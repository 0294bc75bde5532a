namespace MimeNo.Engine.CurveBuilding.Regulatory
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using MimeNo.Engine.CurveBuilding.Ics;

    /// <summary>
    /// The regulatory curve arithmetic: the zero curve from quoted market rates
    /// (zero rates converted, money-market rates and par yields bootstrapped on
    /// the coupon grid), spread curves, the rating tables and weight sets, the
    /// Smith–Wilson alpha search, the Nelson–Siegel–Svensson extrapolation, the
    /// natural cubic spline, the linear-forward extrapolation and the projection
    /// grid. Zero rates are annually compounded decimals and times are in years.
    /// </summary>
    public static class RegulatoryCurveMath
    {
        /// <summary>A basis point.</summary>
        public const double Bp = 0.0001;

        /// <summary>
        /// The curve value at a maturity by linear interpolation between the
        /// bracketing nodes, flat before the first and beyond the last node.
        /// </summary>
        public static double Interpolate(
            IReadOnlyList<(double Maturity, double Value)> nodes, double t)
        {
            if (nodes.Count == 0)
            {
                throw new InvalidOperationException(
                    "A curve without nodes cannot be read.");
            }

            if (t <= nodes[0].Maturity)
            {
                return nodes[0].Value;
            }

            if (t >= nodes[^1].Maturity)
            {
                return nodes[^1].Value;
            }

            var lo = 0;
            var hi = nodes.Count - 1;
            while (hi - lo > 1)
            {
                var mid = (lo + hi) / 2;
                if (nodes[mid].Maturity <= t)
                {
                    lo = mid;
                }
                else
                {
                    hi = mid;
                }
            }

            var t0 = nodes[lo].Maturity;
            var t1 = nodes[hi].Maturity;
            var v0 = nodes[lo].Value;
            var v1 = nodes[hi].Value;
            return t1 - t0 < 1e-12
                ? v1
                : v0 + ((v1 - v0) * (t - t0) / (t1 - t0));
        }

        /// <summary>
        /// The type and maturity-sorted (years, decimal) nodes of one market
        /// curve's quotes, with MarketCurves guards: one quote type per curve,
        /// positive distinct maturities, finite rates above −100%, one currency.
        /// </summary>
        public static (string Type, List<(double Maturity, double Value)> Nodes) Checked(
            IReadOnlyList<RegMarketQuote> quotes, string curveId)
        {
            Guard.Require(
                !string.IsNullOrWhiteSpace(curveId),
                "CURVE_ID",
                "A market curve id is required.",
                "MarketCurves");
            Guard.Require(
                quotes.Count > 0,
                "MARKET_CURVE_MISSING",
                "There is no market curve '" + curveId + "' on the MarketCurves sheet.",
                "MarketCurves");
            var types = quotes.Select(q => RegulatoryQuoteTypes.Normalize(q.QuoteType))
                .Distinct().ToList();
            Guard.Require(
                types.All(t => t.Length > 0),
                "QUOTE_TYPE",
                $"Market curve '{curveId}': QuoteType must be one of {string.Join(", ", RegulatoryQuoteTypes.All)}.",
                "MarketCurves");
            Guard.Require(
                types.Count == 1,
                "QUOTE_TYPE_MIXED",
                $"Market curve '{curveId}' mixes quote types ({string.Join(", ", types)}); use one per curve.",
                "MarketCurves");
            var currencies = quotes.Select(q => (q.Currency ?? string.Empty).Trim().ToUpperInvariant())
                .Where(c => c.Length > 0).Distinct().ToList();
            Guard.Require(
                currencies.Count <= 1,
                "CURRENCY_MIXED",
                $"Market curve '{curveId}' has rows in {string.Join(", ", currencies)}; a curve has one currency.",
                "MarketCurves");

            var nodes = new List<(double Maturity, double Value)>();
            foreach (var quote in quotes.OrderBy(q => q.MaturityYears))
            {
                Guard.Require(
                    double.IsFinite(quote.MaturityYears) && quote.MaturityYears > 0,
                    "MATURITY",
                    "Market curve '" + curveId + "': maturities must be positive numbers of years.",
                    "MarketCurves");
                Guard.Require(
                    double.IsFinite(quote.Rate) && quote.Rate > -1,
                    "RATE",
                    $"Market curve '{curveId}' at {quote.MaturityYears:0.##}Y: the rate must be a finite decimal above −100%.",
                    "MarketCurves");
                Guard.Require(
                    nodes.Count == 0 || Math.Abs(nodes[^1].Maturity - quote.MaturityYears) > 1e-9,
                    "MATURITY_DUPLICATE",
                    $"Market curve '{curveId}' has the maturity {quote.MaturityYears:0.##}Y more than once.",
                    "MarketCurves");
                nodes.Add((quote.MaturityYears, quote.Rate));
            }

            return (types[0], nodes);
        }

        /// <summary>
        /// The currency label of a market curve's quotes (one per curve, so the
        /// first non-blank one), uppercased; blank when none is given.
        /// </summary>
        public static string CurrencyOf(IReadOnlyList<RegMarketQuote> quotes) =>
            quotes.Select(q => (q.Currency ?? string.Empty).Trim().ToUpperInvariant())
                .FirstOrDefault(c => c.Length > 0) ?? string.Empty;

        /// <summary>
        /// The annually compounded zero rates of one market curve by quote
        /// type: the zero types are converted, the par yields and money-market
        /// rates are bootstrapped onto the coupon grid (half-year, quarterly or
        /// annual; par yields between nodes are interpolated).
        /// </summary>
        /// <param name="audit">
        /// When supplied, one row per zero rate (quote type, quote, discount
        /// factor and annual zero rate) is added, tagged with
        /// <paramref name="auditKey"/>, for the Model audit lines.
        /// </param>
        public static List<(double Time, double Rate)> Zeros(
            IReadOnlyList<RegMarketQuote> quotes,
            string curveId,
            List<ModelRow>? audit = null,
            string auditKey = "")
        {
            var (type, nodes) = Checked(quotes, curveId);
            Guard.Require(
                type != "Spread",
                "SPREAD_NOT_RATES",
                "Market curve '" + curveId + "' holds spreads; a rate curve is needed here.",
                "MarketCurves");

            List<(double, double)> zerosByNode = type switch
            {
                RegulatoryQuoteTypes.ZeroAnnual => nodes.ToList(),
                RegulatoryQuoteTypes.ZeroSemiAnnual =>
                    nodes.Select(n => (n.Maturity, Math.Pow(1 + (n.Value / 2), 2) - 1)).ToList(),
                RegulatoryQuoteTypes.ZeroContinuous =>
                    nodes.Select(n => (n.Maturity, Math.Exp(n.Value) - 1)).ToList(),
                RegulatoryQuoteTypes.ParSemiAnnual => Bootstrap(nodes, 2, curveId, audit, auditKey),
                RegulatoryQuoteTypes.ParQuarterly => Bootstrap(nodes, 4, curveId, audit, auditKey),
                _ => Bootstrap(nodes, 1, curveId, audit, auditKey),
            };
            var zeros = zerosByNode;
            // The bootstrap types add their own audit rows, including grid points between nodes,
            // so only the converted types are logged here; each of their zero rates sits on a
            // quoted node, so the First lookup always finds one.
            if (audit is not null && type is not (RegulatoryQuoteTypes.ParSemiAnnual
                or RegulatoryQuoteTypes.ParAnnual or RegulatoryQuoteTypes.ParQuarterly))
            {
                foreach (var (time, zero) in zeros)
                {
                    audit.Add(ModelRow.Of(
                        ("key", auditKey),
                        ("curveId", curveId),
                        ("maturity", time),
                        ("quoteType", type),
                        ("quote", nodes.First(n => Math.Abs(n.Maturity - time) < 1e-9).Value),
                        ("discountFactor", Math.Pow(1 + zero, -time)),
                        ("zeroAnnual", zero)));
                }
            }

            // The check runs after the audit rows are written, so an invalid zero rate still shows
            // up in the audit before the curve is refused.
            foreach (var (time, zero) in zeros)
            {
                Guard.Require(
                    double.IsFinite(zero) && zero > -1,
                    "ZERO_RATE",
                    $"Market curve '{curveId}' gives an invalid zero rate at {time:0.##}Y.",
                    "MarketCurves");
            }

            return zeros;
        }

        /// <summary>
        /// The sorted (years, spread) nodes of a Spread market curve.
        /// </summary>
        public static List<(double Maturity, double Value)> Spreads(
            IReadOnlyList<RegMarketQuote> quotes, string curveId)
        {
            var (type, nodes) = Checked(quotes, curveId);
            Guard.Require(
                type == "Spread",
                "NOT_SPREAD",
                "Market curve '" + curveId + "' is not a Spread curve.",
                "MarketCurves");
            return nodes.ToList();
        }

        /// <summary>
        /// Whether a market curve reference holds spreads — every one of its quote
        /// types is <see cref="RegulatoryQuoteTypes.Spread"/> (a mixed reference is
        /// neither kind and is refused when its nodes are read).
        /// </summary>
        public static bool IsSpreadCurve(IReadOnlyList<RegMarketQuote> quotes) =>
            quotes.Count > 0 && quotes.All(q =>
                RegulatoryQuoteTypes.Normalize(q.QuoteType) == RegulatoryQuoteTypes.Spread);

        /// <summary>
        /// Bootstraps par yields to annually compounded zero rates on the
        /// coupon grid: below the first grid point a quote is a simple
        /// money-market rate; from there the discount factor at each grid point
        /// follows from the par yield at that point, interpolated linearly
        /// between the nodes. The grid step is 1/frequency — 0.5Y, 0.25Y or
        /// 1Y — and the longest yield has to be on it.
        /// </summary>
        public static List<(double Time, double Rate)> Bootstrap(
            IReadOnlyList<(double Maturity, double Value)> nodes,
            int frequency,
            string curveId,
            List<ModelRow>? audit = null,
            string auditKey = "")
        {
            var step = 1d / frequency;
            var zeros = new List<(double Time, double Rate)>();
            // Below the first grid point the quote is a simple money-market rate.
            foreach (var (time, yield) in nodes.Where(n => n.Maturity < step - 1e-9))
            {
                // A simple rate r over t years grows to 1 + r·t; the annual zero rate gives the
                // same growth: 4% over 0.25Y gives 1.01^4 − 1 ≈ 4.06%.
                var zero = Math.Pow(1 + (yield * time), 1 / time) - 1;
                zeros.Add((time, zero));
                audit?.Add(ModelRow.Of(
                    ("key", auditKey),
                    ("curveId", curveId),
                    ("maturity", time),
                    ("quoteType", RegulatoryQuoteTypes.MoneyMarket),
                    ("quote", yield),
                    ("discountFactor", Math.Pow(1 + zero, -time)),
                    ("zeroAnnual", zero)));
            }

            // Money-market nodes are kept out of the par interpolation, so the par yield before
            // the first coupon node is read flat from that node.
            var coupons = nodes.Where(n => n.Maturity >= step - 1e-9).ToList();
            if (coupons.Count == 0)
            {
                return zeros;
            }

            var last = coupons[^1].Maturity;
            // Rounding before the grid check lets a maturity of 9.9999999 still count as 20
            // half-years; a maturity such as 10.3Y on the half-year grid fails the check.
            var steps = (int)Math.Round(last * frequency);
            Guard.Require(
                Math.Abs((steps * step) - last) < 1e-6,
                "MATURITY_GRID",
                $"Market curve '{curveId}': the longest par yield ({last:0.##}Y) is not on the "
                + (frequency == 2 ? "half-year" : frequency == 4 ? "quarterly" : frequency == 12 ? "monthly" : "yearly")
                + " coupon grid.",
                "MarketCurves");
            var sumDf = 0.0;
            for (var i = 1; i <= steps; i++)
            {
                var t = i * step;
                var par = Interpolate(coupons, t);
                var coupon = par / frequency;
                // Par pricing: coupon·(sum of earlier discount factors) + (1 + coupon)·df = 1,
                // solved for df. With 4% annual par at 1Y, df = 1/1.04 ≈ 0.9615.
                var df = (1 - (coupon * sumDf)) / (1 + coupon);
                Guard.Require(
                    double.IsFinite(df) && df > 0,
                    "BOOTSTRAP",
                    $"Market curve '{curveId}': the bootstrap gives a non-positive discount factor at {t:0.##}Y; check the par yields.",
                    "MarketCurves");
                // sumDf has to grow before the next grid point, since each later discount factor
                // depends on all the earlier ones.
                sumDf += df;
                // The annual zero rate from the discount factor: df = 0.9615 at 1Y gives
                // 0.9615^(−1) − 1 ≈ 4%.
                var zero = Math.Pow(df, -1 / t) - 1;
                zeros.Add((t, zero));
                var onNode = coupons.Any(n => Math.Abs(n.Maturity - t) < 1e-9);
                audit?.Add(ModelRow.Of(
                    ("key", auditKey),
                    ("curveId", curveId),
                    ("maturity", t),
                    ("quoteType", frequency == 2
                        ? RegulatoryQuoteTypes.ParSemiAnnual
                        : frequency == 4 ? RegulatoryQuoteTypes.ParQuarterly : RegulatoryQuoteTypes.ParAnnual),
                    ("quote", par),
                    ("interpolated", !onNode),
                    ("discountFactor", df),
                    ("zeroAnnual", zero)));
            }

            // Sorting matters when a money-market node and a grid point fall at equal times or the
            // input was unordered; the money-market rows are listed first.
            return zeros.OrderBy(x => x.Time).ToList();
        }

        /// <summary>
        /// The rating-table value (basis points) at a rating and maturity by
        /// linear interpolation in maturity between the bracketing table rows;
        /// null when the rating has no rows.
        /// </summary>
        public static double? TableValue(
            IReadOnlyList<RegTableValue> table, string rating, double maturity)
        {
            // Rows for one maturity collapse to the last one given, so a repeated table row
            // overrides the earlier one rather than being refused.
            var nodes = table.Where(v =>
                    SameRating(v.Rating, rating)
                    && double.IsFinite(v.MaturityYears)
                    && double.IsFinite(v.ValueBps))
                .GroupBy(v => v.MaturityYears)
                .Select(g => (g.Key, g.Last().ValueBps))
                .OrderBy(x => x.Key)
                .ToList();
            return nodes.Count == 0 ? null : Interpolate(nodes, maturity);
        }

        /// <summary>
        /// Whether two ratings are the same (case and spacing are cleared).
        /// </summary>
        public static bool SameRating(string a, string b) =>
            string.Equals(NormalizeRating(a), NormalizeRating(b), StringComparison.Ordinal);

        /// <summary>
        /// The merge key of a rating: the letters uppercase and every space
        /// removed, so "A " and "A" name the same rating.
        /// </summary>
        public static string NormalizeRating(string rating) =>
            new string((rating ?? string.Empty).Where(c => !char.IsWhiteSpace(c)).ToArray())
                .ToUpperInvariant();

        /// <summary>
        /// The weights of one weight set merged by rating and divided by their
        /// total: every weight at or above zero, a positive total.
        /// </summary>
        public static List<(string Rating, double Weight)> Weights(
            IReadOnlyList<RegWeight> set, string weightSetId, string location)
        {
            Guard.Require(
                set.Count > 0,
                "WEIGHTS_MISSING",
                "There is no weight set '" + weightSetId + "' on the Weights sheet.",
                location);
            Guard.Require(
                set.All(w => double.IsFinite(w.Weight) && w.Weight >= 0),
                "WEIGHT",
                "Weight set '" + weightSetId + "': weights must be numbers at or above zero.",
                "Weights");
            // Ratings differing only in case or spaces are added together; rows whose rating is
            // blank count toward nothing, and their weight is dropped before the total.
            var merged = set.GroupBy(w => NormalizeRating(w.Rating))
                .Select(g => (Rating: g.Key, Weight: g.Sum(x => x.Weight)))
                .Where(x => x.Rating.Length > 0)
                .ToList();
            var total = merged.Sum(x => x.Weight);
            Guard.Require(
                total > 0,
                "WEIGHTS_ZERO",
                "Weight set '" + weightSetId + "': the weights add up to zero.",
                "Weights");
            // Ratings with zero weight are left out, so the returned weights are all positive and
            // add up to one: 2, 1 and 1 give 0.5, 0.25, 0.25.
            return merged.Where(x => x.Weight > 0)
                .Select(x => (x.Rating, x.Weight / total))
                .ToList();
        }

        /// <summary>
        /// The Smith–Wilson fit to the zero rates: a fixed alpha is used as it
        /// is; otherwise the search keeps the smallest alpha (to 1E-6) whose
        /// forward rate at the convergence year is within the tolerance of the
        /// UFR and whose discount factors on the half-year grid to the longest
        /// maturity can be computed. Returns the curve, the alpha and the
        /// forward gap at convergence in bp.
        /// </summary>
        public static (SmithWilson Curve, double Alpha, double ToleranceBps) SmithWilsonFit(
            double[] times,
            double[] zeros,
            double ufr,
            double convergenceYears,
            double toleranceBps,
            double? fixedAlpha,
            double maxMaturity,
            string location = "Bermuda",
            double? alphaStep = null)
        {
            var instruments = IcsSmithWilsonBuilder.Zeros(times, zeros);
            // The UFR is annual; the Smith–Wilson forward is compared in continuous terms, so
            // 3.45% becomes ln(1.0345) ≈ 3.39%.
            var ultimate = Math.Log(1 + ufr);

            static double forwardGap(SmithWilson c, double at, double ultimate) =>
                Math.Abs(c.Forward(at) - ultimate) / Bp;

            if (fixedAlpha is not null)
            {
                var a = fixedAlpha.Value;
                var curve0 = new SmithWilson(instruments, ufr, a);
                return (curve0, a, forwardGap(curve0, convergenceYears, ultimate));
            }

            // A candidate alpha holds when the forward at convergence is within
            // the tolerance and the curve discounts on the half-year grid.
            bool tryAlpha(double alpha, out SmithWilson? curve)
            {
                curve = null;
                try
                {
                    var candidate = new SmithWilson(instruments, ufr, alpha);
                    if (forwardGap(candidate, convergenceYears, ultimate) > toleranceBps)
                    {
                        return false;
                    }

                    // Every half-year discount factor up to the longer of the maturity and
                    // convergence is tried; a ModelException on any of them rejects the alpha.
                    for (var t = 0.5; t <= Math.Max(maxMaturity, convergenceYears) + 1e-9; t += 0.5)
                    {
                        candidate.Discount(t);
                    }

                    curve = candidate;
                    return true;
                }
                catch (ModelException)
                {
                    return false;
                }
            }

            if (alphaStep is not null)
            {
                var step = alphaStep.Value;
                Guard.Require(
                    double.IsFinite(step) && step >= 0.01 && step <= 1,
                    "SW_ALPHA_STEP",
                    "The Smith–Wilson alpha step must be from 0.01 to 1.",
                    location);
                // The stepped search starts at the first multiple of the step at or above 0.05: a
                // step of 0.1 starts at 0.1, a step of 0.03 at 0.06.
                var firstStep = (int)Math.Ceiling((0.05 / step) - 1e-9);
                for (var n = Math.Max(1, firstStep); n * step <= 20.000000001; n++)
                {
                    // Rounding removes the drift of n·step, so the reported alpha is an exact
                    // multiple such as 0.3 rather than 0.30000000000000004.
                    var alpha = Math.Round(n * step, 10);
                    if (tryAlpha(alpha, out var candidate))
                    {
                        return (candidate!, alpha, forwardGap(candidate!, convergenceYears, ultimate));
                    }
                }

                throw new ModelException(
                    "SW_NO_ALPHA",
                    string.Create(
                        CultureInfo.InvariantCulture,
                        $"No Smith–Wilson alpha in steps of {step:0.##} up to 20 brings the forward rate within {toleranceBps:0.##} bp of the UFR at {convergenceYears:0.##} years; review the market rates, the UFR and the convergence period."),
                    location);
            }

            // Without a step: 0.05, then steps of 0.01 to 2 and of 0.1 to 20,
            // then bisection between the last failure and the first success.
            if (tryAlpha(0.05, out var ok))
            {
                return (ok!, 0.05, forwardGap(ok!, convergenceYears, ultimate));
            }

            var lastFail = 0.05;
            // The ok is null condition stops each scan at the first alpha that holds, so lastFail
            // is always the alpha just before it.
            for (var alpha2 = 0.06; alpha2 <= 2.0001 && ok is null; alpha2 += 0.01)
            {
                if (!tryAlpha(alpha2, out ok))
                {
                    lastFail = alpha2;
                }
            }

            for (var alpha10 = 2.1; alpha10 <= 20.0001 && ok is null; alpha10 += 0.1)
            {
                if (!tryAlpha(alpha10, out ok))
                {
                    lastFail = alpha10;
                }
            }

            Guard.Require(
                ok is not null,
                "SW_NO_ALPHA",
                string.Create(
                    CultureInfo.InvariantCulture,
                    $"No Smith–Wilson alpha up to 20 brings the forward rate within {toleranceBps:0.##} bp of the UFR at {convergenceYears:0.##} years; review the market rates, the UFR and the convergence point."),
                location);
            // Bisection assumes every alpha above a passing one also passes; the result is the
            // smallest passing alpha only under that assumption, to within 1E-6.
            var lower = lastFail;
            var upper = ok!.Alpha;
            while (upper - lower > 1e-6)
            {
                var mid = 0.5 * (lower + upper);
                if (tryAlpha(mid, out var candidate))
                {
                    upper = mid;
                    ok = candidate;
                }
                else
                {
                    lower = mid;
                }
            }

            return (ok!, ok!.Alpha, forwardGap(ok!, convergenceYears, ultimate));
        }

        /// <summary>
        /// The fitted Nelson–Siegel–Svensson curve: the spot function, the
        /// betas and time constants, the fit error, the liquid rate's spread
        /// over the fit at the LLP, the forward at convergence before the
        /// adjustment, the adjustment Δ and the spot rate at convergence.
        /// </summary>
        public sealed record NssFit(
            Func<double, double> Spot,
            double[] Betas,
            double Tau1,
            double Tau2,
            double RmseBps,
            double SpreadAtLlpBps,
            double ForwardBeforeAdjustment,
            double AdjustmentBps,
            double SpotAtConvergence);

        /// <summary>
        /// The Nelson–Siegel–Svensson extrapolation: the curve with b0 fixed at
        /// the ultimate log rate, least-squares fitted to the log zero rates (a
        /// sovereign curve of three or more points, otherwise the liquid points
        /// to the LLP); a natural cubic spline through the liquid rates'
        /// residuals from the fit, falling to zero at convergence; the forward
        /// at convergence by a backward difference; and the constant adjustment
        /// Δ = (b0 − f)·(cp − LLP)/(2cp − LLP), spread linearly from the LLP to
        /// convergence. The liquid curve is read as it is to the LLP and the
        /// forward beyond convergence is the ultimate one.
        /// </summary>
        public static NssFit BmaNelsonSiegelSvensson(
            IReadOnlyList<(double Time, double Rate)> liquid,
            IReadOnlyList<(double Time, double Rate)>? sovereign,
            double llp,
            double ufr,
            double convergenceYears)
        {
            // The fit works on log rates, ln(1 + r), so 3% annual becomes about 2.956%, the
            // continuous rate.
            var points = liquid.Where(p => p.Time > 0 && p.Time <= llp + 1e-9)
                .Select(p => (Time: p.Time, Log: Math.Log(1 + p.Rate)))
                .ToArray();
            Guard.Require(
                points.Length >= 3,
                "NSS_POINTS",
                "The BMA extrapolation needs at least three liquid maturities.",
                "MarketCurves");

            // A sovereign curve of three or more points is the fit; otherwise
            // the liquid points are.
            var fitPoints = sovereign is not null && sovereign.Count >= 3
                ? sovereign.Where(p => p.Time > 0 && double.IsFinite(p.Rate) && p.Rate > -1)
                    .Select(p => (Time: p.Time, Log: Math.Log(1 + p.Rate)))
                    .ToArray()
                : points;
            Guard.Require(
                fitPoints.Length >= 3,
                "NSS_POINTS",
                "The Nelson–Siegel–Svensson fit needs at least three maturities.",
                "MarketCurves");

            // b0 is held at the ultimate log rate, so the fitted curve tends to the UFR and only
            // b1–b3 are solved by least squares.
            double b0 = Math.Log(1 + ufr);
            static double expo(double t, double tau) =>
                t / tau < 1e-10 ? 1 : (1 - Math.Exp(-t / tau)) / (t / tau);
            static double expd(double t, double tau) => expo(t, tau) - Math.Exp(-t / tau);

            // y(t) = b0 + b1·expo(t,τ1) + b2·expd(t,τ1) + b3·expd(t,τ2) with b0 the
            // ultimate log rate; least squares by a grid over the two time
            // constants (the factors are linear with b0 fixed) and a fine grid
            // around the best cell.
            static (double Sse, double[] C) Fit(
                IReadOnlyList<(double Time, double Log)> pts, double b0, double t1, double t2)
            {
                var mat = new double[3, 3];
                var rhs = new double[3];
                foreach (var (time, log) in pts)
                {
                    var f = new[] { expo(time, t1), expd(time, t1), expd(time, t2) };
                    for (var i = 0; i < 3; i++)
                    {
                        // Normal equations for b1–b3 on the log rates less b0; a singular system
                        // gives infinite error and that τ pair is skipped.
                        rhs[i] += f[i] * (log - b0);
                        for (var j = 0; j < 3; j++)
                        {
                            mat[i, j] += f[i] * f[j];
                        }
                    }
                }

                var c = SolveThree(mat, rhs);
                if (c is null)
                {
                    return (double.PositiveInfinity, new double[3]);
                }

                var sse = pts.Sum(p =>
                {
                    var resid = p.Log - (b0 + (c[0] * expo(p.Time, t1)) + (c[1] * expd(p.Time, t1)) + (c[2] * expd(p.Time, t2)));
                    return resid * resid;
                });
                return (sse, c);
            }

            var best = (Sse: double.PositiveInfinity, C: new double[3], Tau1: 1.0, Tau2: 5.0);
            void tryTaus(double tau1, double tau2)
            {
                // τ1 above 0.05 and τ2 at least 0.25 above τ1 keep the two curvature factors
                // apart; the fine grid can otherwise reach such pairs.
                if (tau1 <= 0.05 || tau2 < tau1 + 0.25)
                {
                    return;
                }

                var (sse, c) = Fit(fitPoints, b0, tau1, tau2);
                // Only a strictly smaller error replaces the best, so among ties the first pair
                // tried is kept.
                if (double.IsFinite(sse) && sse < best.Sse - 1e-18)
                {
                    best = (sse, c, tau1, tau2);
                }
            }

            for (var t1 = 0.25; t1 <= 10.000000001; t1 += 0.25)
            {
                for (var t2 = t1 + 0.5; t2 <= 30.000000001; t2 += 0.5)
                {
                    tryTaus(t1, t2);
                }
            }

            var (priorT1, priorT2) = (best.Tau1, best.Tau2);
            // The fine grid searches ±0.25 around τ1 in 0.025 steps and ±0.5 around τ2 in 0.05
            // steps.
            for (var t1 = priorT1 - 0.25; t1 <= priorT1 + 0.25 + 1e-9; t1 += 0.025)
            {
                for (var t2 = priorT2 - 0.5; t2 <= priorT2 + 0.5 + 1e-9; t2 += 0.05)
                {
                    tryTaus(t1, t2);
                }
            }

            Guard.Require(
                double.IsFinite(best.Sse),
                "NSS_FIT",
                "The Nelson–Siegel–Svensson fit failed.",
                "MarketCurves");

            var (b1, b2, b3) = (best.C[0], best.C[1], best.C[2]);
            var (t1b, t2b) = (best.Tau1, best.Tau2);

            // The spline runs through the liquid log rates' residuals from the
            // fitted curve (from one year on) and falls to zero at convergence.
            double nss(double t) =>
                b0 + (b1 * expo(t, t1b)) + (b2 * expd(t, t1b)) + (b3 * expd(t, t2b));
            // Residuals below one year are left out of the spline unless that leaves fewer than
            // two knots.
            var spreads = points.Where(p => p.Time >= 0.999999999)
                .Select(p => (Time: p.Time, Value: p.Log - nss(p.Time)))
                .ToList();
            if (spreads.Count < 2)
            {
                spreads = points.Select(p => (Time: p.Time, Value: p.Log - nss(p.Time))).ToList();
            }

            // A knot at convergence forces the residual to zero there, and the spline stays zero
            // beyond it; a liquid point at that same time fails the spline's distinct-knot check.
            spreads.Add((convergenceYears, 0));
            var spread = NaturalCubicSpline(spreads);

            var nodes = points.Select(p => (Time: p.Time, Value: p.Log)).ToList();
            var liquidAtLlp = Interpolate(nodes, llp);

            double Curve(double t) => nss(t) + spread(t);
            double timesCurve(double t) => t * Curve(t);

            // The forward before the adjustment: the derivative of t·y(t) at
            // convergence by a second-order backward difference.
            var forwardBefore =
                ((3 * timesCurve(convergenceYears)) - (4 * timesCurve(convergenceYears - Bp)) + timesCurve(convergenceYears - (2 * Bp)))
                / (2 * Bp);

            var span = Math.Max(1e-9, convergenceYears - llp);
            // Δ grows linearly from zero at the LLP and reaches (b0 − f)·(cp − LLP)/(2cp − LLP) at
            // convergence: with LLP 30 and cp 60 that is a third of the gap.
            var delta = (b0 - forwardBefore) * span / ((2 * convergenceYears) - llp);
            double Adjusted(double t) => Curve(t) + (delta * (t - llp) / span);
            var yCp = Adjusted(convergenceYears);

            double Spot(double t)
            {
                if (t <= llp)
                {
                    return Math.Exp(Interpolate(nodes, t)) - 1;
                }

                if (t <= convergenceYears)
                {
                    return Math.Exp(Adjusted(t)) - 1;
                }

                // Beyond convergence the log rate is the average of yCp to convergence and the
                // ultimate forward after it, so it tends to b0 as t grows.
                return Math.Exp(((convergenceYears * yCp) + (b0 * (t - convergenceYears))) / t) - 1;
            }

            return new NssFit(
                Spot,
                new[] { b0, b1, b2, b3 },
                t1b,
                t2b,
                Math.Sqrt(best.Sse / fitPoints.Length) / Bp,
                (liquidAtLlp - nss(llp)) / Bp,
                forwardBefore,
                delta / Bp,
                Math.Exp(yCp) - 1);
        }

        /// <summary>
        /// The natural cubic spline through (knot, value) points — second
        /// derivative zero at both ends, flat beyond the end knots.
        /// </summary>
        public static Func<double, double> NaturalCubicSpline(
            IReadOnlyList<(double Knot, double Value)> knots)
        {
            var k = knots.OrderBy(p => p.Knot).ToArray();
            var n = k.Length;
            Guard.Require(
                n >= 2 && k.Zip(k.Skip(1)).All(p => p.Second.Knot - p.First.Knot > 1e-12),
                "SPLINE_KNOTS",
                "A spline needs at least two distinct maturities.",
                "MarketCurves");
            var m = new double[n];
            if (n > 2)
            {
                var interior = n - 2;
                var h = new double[interior];
                var diag = new double[interior];
                var up = new double[interior];
                var rhs = new double[interior];
                for (var i = 1; i < n - 1; i++)
                {
                    var h0 = k[i].Knot - k[i - 1].Knot;
                    var h1 = k[i + 1].Knot - k[i].Knot;
                    h[i - 1] = h0;
                    diag[i - 1] = 2 * (h0 + h1);
                    up[i - 1] = h1;
                    // The standard natural-spline equations for the interior second derivatives;
                    // the end ones stay zero.
                    rhs[i - 1] = 6 * (((k[i + 1].Value - k[i].Value) / h1) - ((k[i].Value - k[i - 1].Value) / h0));
                }

                // Thomas algorithm: forward elimination of the tridiagonal system, then back
                // substitution from the last interior knot.
                for (var i = 1; i < interior; i++)
                {
                    var f = h[i] / diag[i - 1];
                    diag[i] -= f * up[i - 1];
                    rhs[i] -= f * rhs[i - 1];
                }

                m[n - 2] = rhs[^1] / diag[^1];
                for (var i = interior - 2; i >= 0; i--)
                {
                    m[i + 1] = (rhs[i] - (up[i] * m[i + 2])) / diag[i];
                }
            }

            return x =>
            {
                if (x <= k[0].Knot)
                {
                    return k[0].Value;
                }

                if (x >= k[^1].Knot)
                {
                    return k[^1].Value;
                }

                // The knot at or below x; the guard keeps i off the last knot so i + 1 exists.
                var i = Array.FindLastIndex(k, p => p.Knot <= x);
                if (i >= n - 1)
                {
                    i = n - 2;
                }

                var h = k[i + 1].Knot - k[i].Knot;
                var p = (k[i + 1].Knot - x) / h;
                var q = (x - k[i].Knot) / h;
                return (p * k[i].Value) + (q * k[i + 1].Value)
                    + ((((p * p * p) - p) * m[i]) + (((q * q * q) - q) * m[i + 1])) * h * h / 6;
            };
        }

        /// <summary>
        /// The spot rates with the log forward rising linearly from the liquid
        /// one-year forward at the LLP to the ultimate one at convergence and
        /// flat beyond; the liquid curve is read as it is to the LLP.
        /// </summary>
        public static Func<double, double> LinearForward(
            IReadOnlyList<(double Time, double Rate)> liquid,
            double llp,
            double ufr,
            double convergenceYears)
        {
            double span = Math.Max(1e-9, convergenceYears - llp);
            var lnDfLlp = -llp * Math.Log(1 + Interpolate(liquid, llp));
            // The liquid forward at the LLP averaged over the year before it, or from the first
            // liquid point when that is later; with no earlier point the LLP log rate is used.
            var fLlp = llp - Math.Max(llp - 1, liquid[0].Time) > 1e-9
                ? ((Math.Max(llp - 1, liquid[0].Time) * Math.Log(1 + Interpolate(liquid, Math.Max(llp - 1, liquid[0].Time))))
                    - (llp * Math.Log(1 + Interpolate(liquid, llp)))) / (Math.Max(llp - 1, liquid[0].Time) - llp)
                : Math.Log(1 + Interpolate(liquid, llp));
            var fUlt = Math.Log(1 + ufr);

            double I(double t)
            {
                var u = Math.Min(t, convergenceYears) - llp;
                // Integral of the forward from the LLP: it rises linearly from fLlp to fUlt over
                // the span and is flat at fUlt after convergence.
                var integral = (fLlp * u) + (((fUlt - fLlp) * u * u) / (2 * span));
                if (t > convergenceYears)
                {
                    integral += fUlt * (t - convergenceYears);
                }

                return integral;
            }

            // The spot is −ln DF / t with ln DF at the LLP less the integral; the liquid curve is
            // used as given up to the LLP.
            return t => t > llp
                ? Math.Exp(-(lnDfLlp - I(t)) / t) - 1
                : Interpolate(liquid, t);
        }

        /// <summary>
        /// Solves a three-by-three linear system; null when it is singular.
        /// </summary>
        private static double[]? SolveThree(double[,] a, double[] r)
        {
            // Gauss elimination with partial pivoting
            var m = new double[3, 4];
            for (var i = 0; i < 3; i++)
            {
                for (var j = 0; j < 3; j++)
                {
                    m[i, j] = a[i, j];
                }

                m[i, 3] = r[i];
            }

            for (var k = 0; k < 3; k++)
            {
                var p = k;
                for (var i = k + 1; i < 3; i++)
                {
                    if (Math.Abs(m[i, k]) > Math.Abs(m[p, k]))
                    {
                        p = i;
                    }
                }

                if (Math.Abs(m[p, k]) < 1e-14)
                {
                    return null;
                }

                if (p != k)
                {
                    for (var j = 0; j < 4; j++)
                    {
                        (m[k, j], m[p, j]) = (m[p, j], m[k, j]);
                    }
                }

                for (var i = 0; i < 3; i++)
                {
                    if (i != k)
                    {
                        var f = m[i, k] / m[k, k];
                        for (var j = k; j < 4; j++)
                        {
                            m[i, j] -= f * m[k, j];
                        }
                    }
                }
            }

            var x = new double[3];
            for (var i = 0; i < 3; i++)
            {
                // After full Gauss–Jordan elimination each row holds one unknown, so each is read
                // off its diagonal.
                x[i] = m[i, 3] / m[i, i];
            }

            return x.All(double.IsFinite) ? x : null;
        }

        /// <summary>
        /// The value rounded to 12 decimals.
        /// </summary>
        public static double Round(double value) =>
            Math.Round(value, 12);

        /// <summary>
        /// The projection grid as times in years: a quarter point when asked,
        /// half-year steps to <paramref name="halfYearsTo"/>, then annual steps
        /// to the end.
        /// </summary>
        public static List<double> Grid(double max, double halfYearsTo = 1, bool quarter = true)
        {
            var t = new List<double>();
            if (quarter)
            {
                t.Add(0.25);
            }

            for (var i = 0.5; i <= halfYearsTo + 1e-9; i += 0.5)
            {
                t.Add(i);
            }

            // Annual steps start at the next whole year after halfYearsTo: with 1 that is 2, with
            // 2.5 it is 3.
            for (var i = Math.Floor(halfYearsTo) + 1; i <= max + 1e-9; i++)
            {
                t.Add(i);
            }

            // The final filter drops the quarter point and half-years past max, and Distinct drops
            // a whole year already on the half-year list.
            return t.Where(x => x <= max + 1e-9).Distinct().OrderBy(x => x).ToList();
        }
    }
}
