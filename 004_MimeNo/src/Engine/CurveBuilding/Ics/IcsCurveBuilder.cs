/*
 * Builds ICS discount curves from a curve-data input and returns them with their checks, audit
 * tables, warnings and fingerprints. After validation, a Calculation fills its dictionaries in a
 * fixed order, and each stage reads what the earlier stages wrote. First come per-currency
 * controls, then risk-free Smith-Wilson curves with their rate stresses, then FX rates, then asset
 * eligibility and pricing, then one spread library for the base case and one for each NDSR
 * scenario, and finally the General, Middle or Top curves of each portfolio. Failures in the
 * risk-free, library and portfolio stages are recorded on the result instead of being thrown, and
 * the remaining stages are skipped once errors exist. Every curve point is collected in
 * result.Curves, and a curve fingerprint is taken over all of them at the end.
 */
using System.Globalization;

namespace MimeNo.Engine.CurveBuilding.Ics;

public sealed partial class IcsCurveBuilder
{
    /// <summary>
    /// A new Calculation is created on every call, so no dictionaries or results carry over between
    /// builds. When no rules are given, the IcsCurveRules.Ics treatment is used.
    /// </summary>
    public IcsCurveBuild Build(IcsCurveData input, IProgress<CalculationProgress>? progress = null, IcsCurveRules? rules = null, CancellationToken cancellation = default)
        => new Calculation(input, progress, rules ?? IcsCurveRules.Ics, cancellation).Run();

    private sealed partial class Calculation(IcsCurveData input, IProgress<CalculationProgress>? progress, IcsCurveRules treatment, CancellationToken cancellation)
    {
        /// <summary>
        /// The result begins with the run settings and policies taken from the input through Copy,
        /// so that the returned build carries the settings it was made with.
        /// </summary>
        private readonly IcsCurveBuild result = new()
        {
            Run = input.Run.Copy(),
            Policies = input.Policies.Copy()
        };
        /// <summary>
        /// Holds the control of each currency, keyed by currency code. It is filled by MakeControls
        /// and read by every later stage; a currency that is missing here makes the later indexer
        /// lookups throw.
        /// </summary>
        private readonly Dictionary<string, CurveControl> controls = new(StringComparer.Ordinal);
        /// <summary>
        /// Holds the risk-free curves keyed by K(currency, scenario). The NDSRUp and NDSRDown
        /// entries point to the same Base curve object.
        /// </summary>
        private readonly Dictionary<string, IYieldCurve> rf = new(StringComparer.Ordinal);
        /// <summary>
        /// Holds the final curve of each portfolio for each scenario, keyed by K(portfolioId,
        /// scenario). That curve is the General curve unless the effective bucket is Middle or Top.
        /// </summary>
        private readonly Dictionary<string, IYieldCurve> selected = new(StringComparer.Ordinal);
        /// <summary>
        /// Holds the eligibility of each asset, keyed by asset id and filled in ClassifyAndPrice.
        /// Dictionary.Add throws if two assets share an id.
        /// </summary>
        private readonly Dictionary<string, AssetEligibility> eligibility = new(StringComparer.Ordinal);
        /// <summary>
        /// Holds the spread of each asset (decimal, may be null), its repricing residual and its
        /// cash flows, keyed by asset id. These are used by TopSpread, Rc4Cap and AssetValue.
        /// </summary>
        private readonly Dictionary<string, AssetPrice> pricing = new(StringComparer.Ordinal);
        /// <summary>
        /// Holds the spread libraries, keyed by "Base" or by an NDSR scenario name. MR, LU and LD
        /// all read the "Base" library.
        /// </summary>
        private readonly Dictionary<string, SpreadLibrary> libraries = new(StringComparer.Ordinal);
        /// <summary>
        /// Holds each currency's rate to the reporting currency. Converting from currency A to
        /// currency B multiplies by fx[A] / fx[B].
        /// </summary>
        private readonly Dictionary<string, double> fx = new(StringComparer.Ordinal);

        /// <summary>
        /// The horizon in whole years read from the run's maxTenor. It caps output sampling,
        /// Smith-Wilson rebuilds, the annual sensitivity grid and the allowed liability lifetime.
        /// </summary>
        private int Horizon => input.Run.I("maxTenor");
        /// <summary>
        /// With includeNdsr the two NDSR scenarios are added after Base and the three rate
        /// stresses. Otherwise the list comes from IcsStress.InterestRateScenarios.
        /// </summary>
        private string[] Scenarios => input.Run.B("includeNdsr")
            ? ["Base", "MR", "LU", "LD", "NDSRUp", "NDSRDown"]
            : IcsStress.InterestRateScenarios;
        /// <summary>
        /// Builds a composite dictionary key, for example K("EUR", "LU") gives "EUR|LU".
        /// </summary>
        private static string K(string id, string scenario) => id + "|" + scenario;

        /// <summary>
        /// Serializes any record through JSON with the fingerprint options and reads it back as a
        /// ModelRow. This lets records such as AssetEligibility or ModulationResult be stored as
        /// table rows under their serialized property names.
        /// </summary>
        private static ModelRow Row(object value) => IcsCurveData.ReadRow(System.Text.Json.JsonSerializer.SerializeToElement(value, Fingerprint.JsonOptions));

        /// <summary>
        /// Sets or overwrites the named fields on the row returned by Copy and returns that row.
        /// </summary>
        private static ModelRow AddFields(ModelRow row, params (string Name, object? Value)[] fields)
        {
            var copy = row.Copy();
            foreach (var (name, value) in fields)
            {
                copy[name] = value;
            }
            return copy;
        }

        private void Report(double fraction, string stage, string message = "")
        {
            // Cancellation is checked before reporting, so each progress report is also a point
            // where the build can stop with OperationCanceledException.
            cancellation.ThrowIfCancellationRequested();
            progress?.Report(new CalculationProgress(fraction, stage, message));
        }

        public IcsCurveBuild Run()
        {
            // Any validation issue ends the build at once: no hashes, controls or curves are
            // produced, and the issues become the result's issues.
            var issues = IcsCurveDataValidator.Validate(input);
            if (issues.Count > 0)
            {
                result.Issues.AddRange(issues);
                result.Status = "Not built — the curve data has errors";
                return result;
            }
            // The input hash is taken only after validation passes. "Built" may later be
            // downgraded to "Incomplete" if a stage records errors.
            result.InputHash = Fingerprint.Of(input.Snapshot());
            result.Status = "Built";
            // A non-empty Basis marks a treatment other than plain ICS. A single BASIS_RULES
            // warning lists the rule differences that apply, and null entries for rules the
            // treatment keeps are filtered out.
            if (treatment.Basis.Length > 0)
            {
                result.Warn("BASIS_RULES", treatment.Name + " curve rules: " + string.Join("; ", new[]
                {
                    treatment.FixedLongTermForwardRate ? "long-term forward rate fixed per currency (" +
                        string.Join(", ", treatment.FixedRates.Select(x => $"{x.Key} {x.Value:0.0##%}")) +
                        " built in; other currencies hold the curve data's previous or approved rate, with no annual recalculation)" : null,
                    treatment.ScheduledRates.Count > 0 ? "long-term forward rate of " + string.Join(", ", treatment.ScheduledRates.Keys) +
                        " by the schedule of the valuation year, the convergence target with no long-term spread added (other currencies: the ICS rule)" : null,
                    treatment.ScheduledLastLiquidPoints.Count > 0 ? "last liquid point of " + string.Join(", ", treatment.ScheduledLastLiquidPoints.Keys) +
                        " by the schedule of the valuation year" : null,
                    treatment.ModulationFactor ? null : "no modulation factor",
                    treatment.MiddleBucket ? null : "no Middle bucket (a Middle portfolio is built as General)",
                    treatment.FlatMiddleSpread ? "Middle bucket: one flat spread per portfolio" : null,
                    treatment.EligibilityRetention ? null : "bucket criteria met in the current year (no three-year retention)"
                }.Where(x => x is not null)) + ".");
            }
            // MakeControls runs outside any try block, so an exception there propagates to the
            // caller. BuildRiskFree iterates the controls it fills, so this order is required.
            AddAssumptions();
            MakeControls();
            try
            {
                // A failure for any currency stops the whole risk-free stage. Curves already added
                // for earlier currencies stay in result.Curves.
                BuildRiskFree();
            }
            catch (Exception ex)
            {
                result.Error(ex, "Risk-free curves");
            }
            // The build stops after the risk-free curves either when errors exist or when the run
            // asks only for the "RiskFreeCurves" capability. Hashes are still finished so that
            // those curves are fingerprinted.
            if (result.HasErrors || input.Run.S("capability", "") == "RiskFreeCurves")
            {
                FinishHashes();
                Report(1, "Complete", result.Status);
                return result;
            }
            // FX rates are loaded only when later stages will run. Duplicate currency rows make
            // Add throw, and that exception is not caught here.
            foreach (var row in input.Rows("fx"))
            {
                fx.Add(row.S("currency"), row.N("toReporting"));
            }
            // Spread calibration in ClassifyAndPrice prices against the Base risk-free curves, so
            // it must come after BuildRiskFree.
            ClassifyAndPrice();
            // MR, LU and LD collapse to "Base" and Distinct removes repeats. With NDSR, for
            // example, the libraries built are Base, NDSRUp and NDSRDown. A library that fails
            // records an error, and that error then blocks the portfolio stage.
            foreach (var scenario in Scenarios.Select(s => s.StartsWith("NDSR", StringComparison.Ordinal) ? s : "Base").Distinct())
            {
                try
                {
                    var library = new SpreadLibrary(input, controls, scenario);
                    libraries.Add(scenario, library);
                    result.Table("SpreadFits").AddRange(library.Diagnostics);
                }
                catch (Exception ex)
                {
                    result.Error(ex, "Spreads/" + scenario);
                }
            }
            // Portfolios are built only when nothing has failed so far, including asset
            // calibration errors recorded in ClassifyAndPrice.
            if (!result.HasErrors)
            {
                var done = 0;
                foreach (var p in input.Rows("portfolios"))
                {
                    // Progress runs from 0.35 up to 0.85. With four portfolios, for example, the
                    // fractions reported are 0.35, 0.475, 0.6 and 0.725. The post-increment means
                    // each report shows the count done before this portfolio.
                    Report(0.35 + (0.5 * done++ / input.Rows("portfolios").Count), "Portfolio curves", p.S("id") + ": eligibility, matching, WAMP and modulation");
                    try
                    {
                        // A portfolio that throws records an error under its id and the others
                        // continue. Any curves it had already added remain in result.Curves.
                        BuildPortfolio(p);
                    }
                    catch (Exception ex)
                    {
                        result.Error(ex, p.S("id"));
                    }
                }
            }
            // The curve hash is taken after every curve has been added, so it covers the partial
            // output of a build that ended as incomplete.
            FinishHashes();
            if (result.HasErrors)
            {
                result.Status = "Incomplete — see the checks";
            }
            Report(1, "Complete", result.Status);
            return result;
        }

        private void FinishHashes()
        {
            // The curve hash covers the engine tag, the valuation date, every curve point and the
            // policies with blank strings normalised, so equal curves under equal settings give
            // equal hashes.
            result.CurveHash = Fingerprint.Of(new
            {
                engine = "2.2.1-native-csharp",
                valuationDate = input.Run.S("valuationDate"),
                curves = result.Curves,
                policies = HashedPolicies(input.Policies)
            });
        }

        /// <summary>
        /// Maps whitespace-only string policy values to null, so a blank policy and a null one
        /// fingerprint identically. Keys are kept, so a missing policy still hashes differently
        /// from a blank one.
        /// </summary>
        internal static ModelRow HashedPolicies(ModelRow policies)
            => new(policies.Select(p => new KeyValuePair<string, object?>(
                p.Key, p.Value is string text && text.Trim().Length == 0 ? null : p.Value)));

        private void MakeControls()
        {
            // The year is the first four characters of valuationDate, for example "2025-12-31"
            // gives 2025. It selects scheduled rates and last liquid points.
            var valuationYear = int.Parse(input.Run.S("valuationDate").Substring(0, 4), CultureInfo.InvariantCulture);
            foreach (var row in input.Rows("currencies"))
            {
                double ltfr;
                double icsLtfr;
                // The scheduled rate is null when the treatment has no schedule for this currency.
                // scheduledYear reports the year actually used, which can differ from
                // valuationYear, as warned below.
                var scheduledRate = IcsCurveRules.Scheduled(treatment.ScheduledRates, row.S("currency"), valuationYear, out var scheduledYear);
                if (row.S("ltfrMode") == "Components")
                {
                    // The real component is the mean annual real rate of the realHistory rows in
                    // the currency's area, rounded to the nearest 5 bp. For example, a mean of
                    // 0.01273 gives 25.46 + 0.5 = 25.96, floored to 25, which is 0.0125. With no
                    // rows for the area, Average throws.
                    var expectedReal = Math.Floor(input.Rows("realHistory")
                        .Where(h => h.N("area") == row.N("area")).ToArray()
                        .Average(h => IcsStress.AnnualRealRate(h.N("shortNominal"), h.N("inflation"))) / 0.0005 + 0.5) * 0.0005;
                    var expectedInflation = IcsStress.InflationComponent(row.NumberOr("inflationTarget", 0), row.B("inflationTargetAnnounced"));
                    var raw = expectedReal + expectedInflation;
                    // The ICS rate is capped relative to the previous rate; the row below labels
                    // this rule "moved by at most 15 bp a year".
                    icsLtfr = IcsStress.CapLtfr(raw, row.N("previousLtfr"));
                    // The rate is chosen in this order: the scheduled rate, then the previous rate
                    // under a fixed-rate treatment, then the capped ICS rate.
                    ltfr = scheduledRate ?? (treatment.FixedLongTermForwardRate ? row.N("previousLtfr") : icsLtfr);
                    result.Add("LtfrComponents", ModelRow.Of(
                        ("currency", row.S("currency")), ("expectedReal", expectedReal), ("expectedInflation", expectedInflation), ("rawLtfr", raw),
                        ("previousLtfr", row.N("previousLtfr")), ("ltfr", ltfr), ("rule", scheduledRate is not null ? treatment.Name + ": the scheduled rate of " + scheduledYear :
                            treatment.FixedLongTermForwardRate ? treatment.Name + ": fixed, not recalculated" : "ICS: moved by at most 15 bp a year")));
                }
                else
                {
                    // Outside Components mode the approved ltfr column is taken as the ICS rate,
                    // and a scheduled rate still takes precedence over it.
                    icsLtfr = row.N("ltfr");
                    ltfr = scheduledRate ?? icsLtfr;
                }
                if (scheduledRate is not null)
                {
                    // A schedule that does not reach the valuation year falls back to an earlier
                    // scheduled year, and this is flagged for confirmation.
                    if (scheduledYear != valuationYear)
                    {
                        result.Warn("SCHEDULED_LTFR_YEAR", $"{row.S("currency")}: {treatment.Name} has no scheduled long-term forward rate for {valuationYear}; the rate of {scheduledYear} ({ltfr:0.0##%}) is used. Confirm it against the regulator's notice.");
                    }
                    else if (treatment.AnnouncedYears.Contains(valuationYear))
                    {
                        result.Warn("SCHEDULED_LTFR_ANNOUNCED", $"{row.S("currency")}: the {treatment.Name} long-term forward rate {ltfr:0.0##%} for {valuationYear} is the announced phase-down value. Confirm it against the regulator's notice.");
                    }
                }
                else if (treatment.FixedLongTermForwardRate)
                {
                    // Under a fixed-rate treatment a built-in rate for the currency overrides
                    // whatever was chosen above. Without one, the previous rate (Components mode)
                    // or the approved rate is held and a warning is raised.
                    if (treatment.FixedRates.TryGetValue(row.S("currency"), out var fixedRate))
                    {
                        ltfr = fixedRate;
                    }
                    else
                    {
                        result.Warn("FIXED_LTFR_ASSUMED", $"{row.S("currency")}: {treatment.Name} fixes the long-term forward rate per currency; the application has no fixed rate for it, so the curve data's {(row.S("ltfrMode") == "Components" ? "previous" : "approved")} rate {ltfr:0.0##%} is held. Confirm it against the {treatment.Name} table.");
                    }
                }
                // The curve data's LOT is kept unless a scheduled last liquid point differs from
                // it and a market quote exists at exactly that tenor (within 1e-9).
                var lot = row.I("lot");
                var allQuotesToLot = false;
                var scheduledLlp = IcsCurveRules.Scheduled(treatment.ScheduledLastLiquidPoints, row.S("currency"), valuationYear, out var llpYear);
                if (scheduledLlp is int llp)
                {
                    if (llp != lot)
                    {
                        var hasQuote = input.Rows("market").Any(q => q.S("currency") == row.S("currency") && Math.Abs(q.N("tenor") - llp) < 1e-9);
                        if (hasQuote)
                        {
                            lot = llp;
                            // Marks that the quotes up to the scheduled last liquid point are used
                            // for this currency.
                            allQuotesToLot = true;
                            result.Warn("SCHEDULED_LLP", $"{row.S("currency")}: {treatment.Name} last liquid point {llp} years ({llpYear}) replaces the curve data's LOT {row.I("lot")}; the market quotes up to {llp} years are used.");
                        }
                        else
                        {
                            result.Warn("SCHEDULED_LLP_NOT_IN_DATA", $"{row.S("currency")}: the {treatment.Name} last liquid point is {llp} years ({llpYear}), but the curve data has no {row.S("currency")} quote at {llp} years, so its LOT {row.I("lot")} is kept. Add the quote to build on the {treatment.Name} last liquid point.");
                        }
                    }
                }
                // The long-term spread target in bp depends on area: 20 for area 1, 25 for area 2
                // and 35 otherwise.
                var target = row.I("area") == 1 ? 20 : row.I("area") == 2 ? 25 : 35;
                // A scheduled rate gets a zero target, so no long-term spread is added to it.
                // IcsEquivalent keeps the ICS rate and the ICS target whenever the rate differs
                // from ICS or comes from a schedule. For example, an ICS rate of 0.036 in area 1
                // gives (0.036, 0.038). BuildRiskFree fingerprints with it so that Derived
                // processes match the ICS controls.
                var control = new CurveControl(row.S("currency"), row.S("referenceType"), lot, ltfr, row.I("area"),
                    row.N("craBps"), row.S("spreadBucket"), scheduledRate is null ? target : 0, row) { AllQuotesToLot = allQuotesToLot, IcsEquivalent = Math.Abs(ltfr - icsLtfr) > 1e-15 || scheduledRate is not null ? (icsLtfr, icsLtfr + (target * 0.0001)) : null };
                controls.Add(control.Currency, control);
                // Records the controls as used, including the LOT and rate after any overrides,
                // next to the original currency row.
                result.Add("CurrencyControls", AddFields(row, ("ltfr", ltfr), ("lot", lot), ("cp", control.Cp), ("longTermSpreadBps", control.LongTermSpreadBps), ("target", control.Target)));
            }
        }

        private void BuildRiskFree()
        {
            var control = 0;
            foreach (var c in controls.Values)
            {
                // Progress runs from 0.04 up to 0.28 across the currencies.
                Report(0.04 + (0.24 * control++ / controls.Count), "Risk-free curves", c.Currency + ": Smith-Wilson and rate stresses");
                // The Base curve is fitted to the currency's instruments, converging to the
                // control's target beyond the LOT, out to the horizon.
                var target = IcsSmithWilsonBuilder.Fit(IcsSmithWilsonBuilder.Instruments(input, c), c.Target, c.Lot, Horizon, cancellation);
                var markets = input.Rows("market").Where(q => q.S("currency") == c.Currency).ToArray();
                var ids = markets.Select(q => q.S("id")).ToHashSet();
                var flows = input.Rows("marketCashflows").Where(f => ids.Contains(f.S("instrumentId"))).ToArray();
                // The fingerprint uses the ICS-equivalent rate and target when they exist, so a
                // Derived process calibrated on the ICS build still matches under another
                // treatment with the same market data.
                var fingerprint = Fingerprint.Of(new { engine = "2.2.1-native-csharp", input = c.Input, ltfr = c.IcsEquivalent?.Ltfr ?? c.Ltfr, target = c.IcsEquivalent?.Target ?? c.Target, markets, flows });
                var processRows = input.Rows("process").Where(p => p.S("currency") == c.Currency).ToArray();
                // Each currency needs exactly one process row. Zero rows or duplicates stop the
                // risk-free stage.
                Guard.Require(processRows.Length == 1, "PROCESS_MISSING", c.Currency + ": exactly one dated IR process row is required.");
                var process = processRows[0];
                ShockParameters shock;
                if (process.S("mode") == "Derived")
                {
                    // Derived coefficients are accepted only for the exact inputs they were
                    // calibrated on. Any change to the quotes, cash flows or controls alters the
                    // fingerprint and fails this check.
                    Guard.Require(process.S("marketFingerprint") == fingerprint, "STALE_MARKET_FINGERPRINT", c.Currency + ": the Derived coefficients must match the fingerprint of the current inputs: " + fingerprint + ". Recalibrate the IR process on these inputs and enter this marketFingerprint.");
                    var derivedOrientation = process.N("orientation");
                    Guard.Require(Math.Abs(derivedOrientation) == 1, "ORIENTATION", "Derived orientation must be +1 or -1.");
                    shock = new ShockParameters(process.N("lambda"), process.Vector("delta", 3), process.Vector("level", 3), derivedOrientation, process.Boolean("quantileIncluded"), [], null);
                    // Checks at the LOT that a Level Up shock built from the given coefficients
                    // does not lower rates.
                    Guard.Require(IcsStress.Shift(c.Lot, shock, "LU") >= -1e-12, "SHOCK_ORIENTATION", "Level Up must be non-negative at LOT.");
                    if (c.IcsEquivalent is not null)
                    {
                        result.Warn("BASIS_PROCESS_REUSED", c.Currency + ": the Derived interest-rate process of the ICS build is used with the " + treatment.Name + " rate and last liquid point (its fingerprint is checked against the ICS controls).");
                    }
                }
                else
                {
                    // Only "Observed" or "Annual" is accepted for fitGrid.
                    process.Choice("fitGrid", "Observed", "Annual");
                    var observedGrid = process.S("fitGrid") == "Observed";
                    // Observed fits at the tenors of the quotes up to the LOT; Annual fits at 1,
                    // 2, …, Lot.
                    var grid = observedGrid ? IcsSmithWilsonBuilder.LotQuotes(input, c).Select(q => q.N("tenor")).ToArray() : Enumerable.Range(1, c.Lot).Select(i => (double)i).ToArray();
                    // Regresses the Base curve's spot rates on the three factor loadings at the
                    // process lambda; the fitted betas and the RMSE feed Derive.
                    var fit = IcsNumerics.LeastSquares(grid.Select(t => IcsStress.Basis(t, process.N("lambda"))).ToArray(), grid.Select(target.Spot).ToArray());
                    var sigma = IcsNumerics.Zeros(3, 3);
                    for (var i = 0; i < 3; i++)
                    {
                        // Only the lower triangle of sigma, with j ≤ i, is read from the row. The
                        // entries above the diagonal stay zero.
                        for (var j = 0; j <= i; j++)
                        {
                            sigma[i][j] = process.N($"sigma.{i}.{j}");
                        }
                    }
                    shock = IcsStress.Derive(process.N("lambda"), c.Lot, process.Vector("k", 3), process.Vector("mu", 3), fit.Beta, sigma) with { FitRmse = fit.Rmse };
                }
                result.Add("IRCoefficients", ModelRow.Of(("currency", c.Currency), ("lambda", shock.Lambda), ("deltaL", shock.Delta[0]), ("deltaS", shock.Delta[1]), ("deltaC", shock.Delta[2]), ("level1", shock.Level[0]), ("level2", shock.Level[1]), ("level3", shock.Level[2]), ("orientation", shock.Orientation), ("quantileIncluded", shock.QuantileIncluded), ("fitRmse", shock.FitRmse), ("marketFingerprint", fingerprint), ("source", process.S("source"))));
                // The Base curve is stored before the stresses, because each stress is rebuilt
                // from it.
                rf[K(c.Currency, "Base")] = target;
                AddCurve(c.Currency + "/RFR/Base", c.Currency, "", "RFR", "Base", target);
                foreach (var scenario in new[] { "MR", "LU", "LD" })
                {
                    // Each rate stress adds its scenario shift to the Base curve and re-converges
                    // to that scenario's target.
                    var scenarioCurve = IcsSmithWilsonBuilder.Rebuild(target, t => IcsStress.Shift(t, shock, scenario), c, c.TargetFor(scenario), Horizon, cancellation);
                    rf[K(c.Currency, scenario)] = scenarioCurve;
                    AddCurve(c.Currency + "/RFR/" + scenario, c.Currency, "", "RFR", scenario, scenarioCurve);
                }
                if (input.Run.B("includeNdsr"))
                {
                    foreach (var scenario in new[] { "NDSRUp", "NDSRDown" })
                    {
                        // NDSR scenarios keep the unshifted Base risk-free curve, so only spreads
                        // differ under NDSR.
                        rf[K(c.Currency, scenario)] = target;
                        AddCurve(c.Currency + "/RFR/" + scenario, c.Currency, "", "RFR", scenario, target);
                    }
                }
            }
        }

        private void AddCurve(string id, string currency, string portfolioId, string bucket, string scenario, IYieldCurve curve, int? applicableHorizon = null, IYieldCurve? reference = null, string tail = "")
        {
            // The currency must have a control; otherwise the indexer throws.
            var c = controls[currency];
            // Composite curves that are not SmithWilson leave alpha and the other fit diagnostics
            // as null.
            var sw = curve as SmithWilson;
            var step = input.Run.N("step");
            // Points are sampled at multiples of the run's step up to the shorter of the horizon
            // and the applicable horizon. With horizon 120 and step 0.5 that gives 240 points; a
            // Top curve with a 30-year lifetime gives 60.
            var limit = Math.Min(Horizon, (int)(applicableHorizon ?? Horizon));
            for (var i = 1; i <= (int)Math.Round(limit / step); i++)
            {
                cancellation.ThrowIfCancellationRequested();
                var t = i * step;
                var s = curve.Spot(t);
                var d = curve.Discount(t);
                var f = curve.Forward(t);
                // Every output point must have a spot rate above -0.999999, a positive discount
                // factor and a finite forward, or the curve fails.
                Guard.Number(s, "Output spot", -0.999999, double.PositiveInfinity);
                Guard.Number(d, "Output discount", double.Epsilon, double.PositiveInfinity);
                Guard.Number(f, "Output forward", double.NegativeInfinity, double.PositiveInfinity);
                // The segment is 1 up to the LOT, 2 before the convergence point and 3 from there
                // on. The spread against the reference is in bp: for example 0.0312 against 0.0300
                // gives 12. Without a reference it is 0.
                result.Curves.Add(new IcsBuiltCurvePoint(id, currency, portfolioId, bucket, scenario, t, t <= c.Lot ? 1 : t < c.Cp ? 2 : 3, s, IcsNumerics.Log1p(s), d, f, IcsNumerics.Expm1(f), reference is null ? 0 : (s - reference.Spot(t)) / .0001, c.Lot, c.Cp, c.TargetFor(scenario), sw?.Alpha));
            }
            // One diagnostic row is added per curve. applicableHorizon records the sampling limit
            // that was used.
            result.Add("SWDiagnostics", ModelRow.Of(("curveId", id), ("currency", currency), ("portfolioId", portfolioId), ("bucket", bucket), ("scenario", scenario), ("alpha", sw?.Alpha), ("convergencePoint", c.Cp), ("forwardConvergenceErrorBps", sw?.ConvergenceErrorBps), ("instrumentRepricingError", sw?.RepricingError), ("pivotRatioDiagnostic", sw?.PivotRatio), ("searchTrials", sw?.SearchTrials), ("targetAnnual", c.TargetFor(scenario)), ("applicableHorizon", limit), ("tail", tail), ("alphaSearch", sw is null ? "Composite curve; see underlying Smith-Wilson diagnostics" : "Ascending .001 mesh to 2; .01 thereafter; first passing bracket bisected to 1e-8. Continuous-forward tolerance.")));
        }

        private void ClassifyAndPrice()
        {
            Report(0.30, "Investments", "Classifying distinct spread, matching and modulation populations");
            foreach (var a in input.Rows("assets"))
            {
                // The asset's currency must have a control.
                var c = controls[a.S("currency")];
                // SingleOrDefault throws if two portfolios share the id. An asset without a
                // portfolio uses its own currency's spread bucket instead of the portfolio
                // currency's.
                var portfolio = input.Rows("portfolios").SingleOrDefault(p => p.S("id") == a.S("portfolioId"));
                var e = BucketRules.Eligibility(a, c, portfolio is null ? c.SpreadBucket : controls[portfolio.S("currency")].SpreadBucket);
                eligibility.Add(a.S("id"), e);
                result.Add("AssetEligibility", AddFields(Row(e), ("portfolioId", a.S("portfolioId")), ("type", a.S("type")), ("marketValue", a.N("marketValue")), ("currency", a.S("currency"))));
                var flows = input.Rows("assetCashflows").Where(f => f.S("assetId") == a.S("id")).Select(f => new CashFlow(f.N("time"), f.N("amount"))).ToArray();
                // An approved actualSpreadBps is converted to decimal and is the starting spread.
                // Without one, the spread starts as null.
                double? spread = a.OptionalNumber("actualSpreadBps") is double override_ ? override_ * .0001 : null, residual = null;
                // For FixedCashflows with a positive market value, calibration against the Base
                // curve replaces any override. If calibration throws, the error is recorded, the
                // spread keeps its override and the residual stays null.
                if (a.S("valuationModel") == "FixedCashflows" && a.N("marketValue") > 0)
                {
                    try
                    {
                        (spread, residual) = IcsSmithWilsonBuilder.CalibrateSpread(flows, rf[K(c.Currency, "Base")], a.N("marketValue"));
                    }
                    catch (Exception ex)
                    {
                        result.Error(ex, a.S("id"));
                    }
                }
                if (a.S("valuationModel") == "Constant")
                {
                    // A Constant valuation is given a zero spread and a zero residual, whatever
                    // the override.
                    spread = residual = 0;
                }
                pricing.Add(a.S("id"), new AssetPrice(spread, residual, flows));
                // A null spread stays null when converted to bp, so uncalibrated assets show an
                // empty calibratedSpreadBps.
                result.Add("AssetPricing", ModelRow.Of(("assetId", a.S("id")), ("model", a.S("valuationModel")), ("marketValue", a.N("marketValue")), ("currency", c.Currency), ("calibratedSpreadBps", spread / 0.0001), ("repricingResidual", residual)));
            }
        }

        private void AddAssumptions()
        {
            var items = new[]
            {
                "Regulatory baseline is the December 2024 L1/L2 and 2025 Technical Note; no current calibration is inferred.",
                "Annual-effective rates in decimal units. CRA is applied once at instrument-input construction. Negative rates above -100% are permitted.",
                "L2-65 geographical spread is added to the long-term target, not to every observed maturity. Segment 3 spot rates are not flattened.",
                "Alpha uses a numerical ascending mesh and first-passing-bracket refinement; this is not a proof of a global continuous minimum.",
                "Annual matching periods use the selected denominator convention. Both total-to-LOT and cumulative-liability ratios are exported.",
                "Hedge cost is deducted before the rolling haircut. FX conversion uses fixed reporting-date FX rates.",
                "The selected Middle phase-out is an explicit implementation choice, not uniquely specified by L2-97.",
                "Interest-rate adjustment policy fixes matching, weights and bucket evidence; modulation is frozen or recomputed as explicitly selected.",
                "Top spread uses market-value weights. Unrated/defaulted debt is subject to an RC4 cap. Risk corrections are separate controlled inputs, not credit-capital factors.",
                "NDSR stresses raw spread inputs before adjustment reconstruction and recomputes modulation; sovereign asset spread valuation remains unstressed.",
                "FixedCashflows is not an options, floating-rate, participating or dynamic-lapse model. Use imported reprojected PVBPU for those risks.",
                "The builder produces curves only. SCR Calculator values its own assets and liabilities on them; the interest-rate and NDSR charges are SCR Calculator's."
            };
            for (var i = 0; i < items.Length; i++)
            {
                // Assumptions are numbered from 1 in the order listed.
                result.Add("Assumptions", ModelRow.Of(("item", i + 1), ("assumption", items[i])));
            }
            // Each input policy is recorded as given, without the blank-to-null mapping used for
            // hashing.
            foreach (var (policy, value) in input.Policies)
            {
                result.Add("PolicyAudit", ModelRow.Of(("policy", policy), ("value", value)));
            }
        }

        private MatchingResult AnnualMatching(ModelRow p, CurveControl control)
        {
            var id = p.S("id");
            var bucket = p.S("bucket");
            // This uses the same liability rows as BuildPortfolio, re-read here to form the annual
            // buckets.
            var liabilityRows = input.Rows("liabilityCashflows").Where(f => f.S("portfolioId") == id).ToArray();
            var lifetime = Lifetime(liabilityRows);
            // The arrays cover years 0 through the longer of the lifetime and the LOT, so the LOT
            // is always indexed even when the liabilities run off first.
            var length = Math.Max(lifetime, control.Lot) + 1;
            var assets = new double[length];
            var liabilities = new double[length];
            var premiums = new double[length];
            var hedgeRows = new List<ModelRow>();
            foreach (var flow in liabilityRows)
            {
                // A flow falls in the year given by rounding its time up, with a 1e-10 tolerance:
                // time 0.5 goes to year 1, time 1.0 to year 1 and time 0 to year 0. Flows beyond
                // the array are ignored.
                var year = (int)Math.Ceiling(flow.N("time") - 1e-10);
                if (year >= length)
                {
                    continue;
                }
                liabilities[year] += flow.N("benefit") + flow.N("expense");
                // Premiums count only outside the Top bucket and only for Fixed or Discretionary
                // premium modes.
                if (bucket != "Top" && p.S("premiumMode") is "Fixed" or "Discretionary")
                {
                    premiums[year] += flow.N("premium");
                }
            }
            foreach (var asset in input.Rows("assets").Where(a => a.S("portfolioId") == id))
            {
                var eligibility = this.eligibility[asset.S("id")];
                // Assets that cannot be matched are skipped. Top also drops non-cash assets that
                // are not spread-eligible.
                if (!eligibility.MatchingEligible || (bucket == "Top" && !eligibility.SpreadEligible && asset.S("type") != "Cash"))
                {
                    continue;
                }
                var flows = input.Rows("assetCashflows").Where(f => f.S("assetId") == asset.S("id")).ToArray();
                // Cash with no cash flows is treated as its market value at time 0, which lands in
                // year 0.
                if (asset.S("type") == "Cash" && flows.Length == 0)
                {
                    flows =
                    [
                        ModelRow.Of(("time", 0d), ("amount", asset.N("marketValue")), ("hedgeCost", 0d))
                    ];
                }
                // Every other included asset must supply cash flows.
                Guard.Require(flows.Length > 0, "MATCH_ASSET_CF", asset.S("id") + ": matching cash flows are missing.");
                foreach (var flow in flows)
                {
                    var time = flow.N("time");
                    var year = (int)Math.Ceiling(time - 1e-10);
                    // Flows of callable assets after their first call date, and flows beyond the
                    // array, are not counted.
                    if (year >= length || (asset.B("callable") && time > asset.N("firstCall") + 1e-10))
                    {
                        continue;
                    }
                    // Converts into the portfolio currency through the reporting currency. For
                    // example, an asset at 1.10 against a portfolio at 1.00 turns 100 into 110.
                    var rate = fx[asset.S("currency")] / fx[p.S("currency")];
                    var gross = flow.N("amount") * rate;
                    var hedgeCost = flow.N("hedgeCost") * rate;
                    var mode = asset.S("currency") == p.S("currency") ? "SameCurrency" : asset.S("hedgeMode");
                    // The currency stress defaults to 0 for same-currency or fully hedged assets.
                    // Other hedge modes must supply it, within 0 to 1.
                    var requestedStress = mode is "SameCurrency" or "Full" ? asset.NumberOr("currencyStress", 0) : asset.N("currencyStress", 0, 1);
                    var (matching, haircut) = BucketRules.FxMatching(gross, hedgeCost, mode, requestedStress,
                        asset.OptionalNumber("hedgeIntervalMonths"), asset.Has("hedgeApproval"), bucket);
                    // Only the amount left after FxMatching applies hedge cost and haircut counts
                    // as matching asset flow.
                    assets[year] += matching;
                    hedgeRows.Add(ModelRow.Of(("portfolioId", id), ("assetId", asset.S("id")), ("time", time), ("mode", mode), ("grossInLiabilityCurrency", gross), ("hedgeCost", hedgeCost), ("haircut", haircut), ("matchingCashflow", matching)));
                }
            }
            // Top measures the matching over the years up to the shorter of the LOT and the
            // lifetime; other buckets use the whole lifetime.
            return BucketRules.Matching(assets, liabilities, premiums, control.Lot, lifetime,
                input.Policies.S("matchingDenominator"), bucket == "Top" ? Math.Min(control.Lot, lifetime) : lifetime) with { Hedges = hedgeRows };
        }

        private int Lifetime(IEnumerable<ModelRow> rows)
        {
            // Only rows with positive benefit, expense and premium combined count towards the
            // lifetime.
            var nonzero = rows.Where(f => f.N("benefit") + f.N("expense") + f.N("premium") > 0).ToArray();
            Guard.Require(nonzero.Length > 0, "LIABILITY_LIFETIME", "A positive liability runoff is required.");
            // The lifetime is the last counted time rounded up, for example 29.5 gives 30. It must
            // lie between 1 and the horizon.
            var lifetime = (int)Math.Ceiling(nonzero.Max(f => f.N("time")));
            Guard.Require(lifetime >= 1 && lifetime <= Horizon, "LIABILITY_LIFETIME", "Liability runoff must be positive and covered by the output horizon.");
            return lifetime;
        }

        private void BuildPortfolio(ModelRow p)
        {
            // Under a treatment without a Middle bucket, a Middle portfolio is built as General.
            // Its General curves are also emitted under Middle ids in the scenario loop below.
            var noMiddleBucket = !treatment.MiddleBucket && p.S("bucket") == "Middle";
            if (noMiddleBucket)
            {
                result.Warn("NO_MIDDLE_BUCKET", p.S("id") + ": " + treatment.Name + " has no Middle bucket; the portfolio is built as General, and its General curve is also its Middle curve.");
                p = AddFields(p, ("bucket", "General"));
            }
            var id = p.S("id");
            var currency = p.S("currency");
            var control = controls[currency];
            var rfr = rf[K(currency, "Base")];
            var base_ = libraries["Base"];
            var liabilityRows = input.Rows("liabilityCashflows").Where(f => f.S("portfolioId") == id).ToArray();
            // Net liability flows are benefit plus expense minus premium, so premiums reduce the
            // outflow at their date.
            var liabilityFlows = liabilityRows.Select(f => new CashFlow(f.N("time"), f.N("benefit") + f.N("expense") - f.N("premium"))).ToArray();
            var lifetime = Lifetime(liabilityRows);
            var identified = input.Rows("assets").Where(a => a.S("portfolioId") == id && a.S("side") == "Asset").ToArray();
            // The value of the identified assets is converted into the portfolio currency.
            var mv = identified.Sum(a => a.N("marketValue") * fx[a.S("currency")] / fx[currency]);
            // General portfolios skip the annual matching and get an empty result with M and Tom
            // at zero.
            var matching = p.S("bucket") == "General" ? new MatchingResult(0, 0, null, 0, input.Policies.S("matchingDenominator"), lifetime, [], []) : AnnualMatching(p, control);
            if (p.S("bucket") != "General")
            {
                result.Table("Matching").AddRange(matching.Periods.Select(row => AddFields(row, ("portfolioId", id), ("m", matching.M), ("tom", matching.Tom), ("denominatorPolicy", matching.DenominatorPolicy))));
                result.Table("HedgeCashflows").AddRange(matching.Hedges);
                result.Add("MatchingSummary", ModelRow.Of(("portfolioId", id), ("m", matching.M), ("tom", matching.Tom), ("failure", matching.Failure), ("lifetime", lifetime), ("denominator", matching.Denominator), ("denominatorPolicy", matching.DenominatorPolicy)));
            }
            var general = input.Rows("generalWeights").Where(w => w.S("currency") == currency).ToArray();
            Guard.Require(general.Length > 0, "GENERAL_WEIGHTS", currency + ": representative weights are missing.");
            foreach (var row in general)
            {
                // Checks that each weight is in [0, 1] and each group is one of GOV or RC1–RC4,
                // then requires the weights to sum to one within 1e-9.
                _ = row.N("weight", 0, 1);
                row.Choice("group", "GOV", "RC1", "RC2", "RC3", "RC4");
            }
            Guard.Require(Math.Abs(general.Sum(w => w.N("weight")) - 1) < 1e-9, "GENERAL_WEIGHT_SUM", currency + ": representative weights must sum to one.");
            // Groups the spread-eligible identified assets by source currency, rating group and,
            // for government assets only, jurisdiction. Each group's value is in the portfolio
            // currency.
            var middle = identified.Where(a => eligibility[a.S("id")].SpreadEligible).GroupBy(a => (a.S("currency"), BucketRules.RatingGroup(a), BucketRules.IsGovernment(a) ? a.Text("jurisdiction") : ""))
                .Select(g => ModelRow.Of(("sourceCurrency", g.Key.Item1), ("group", g.Key.Item2), ("jurisdiction", g.Key.Item3), ("value", g.Sum(a => a.N("marketValue") * fx[a.S("currency")] / fx[currency]))))
                .ToArray();
            var middleMv = middle.Sum(w => w.N("value"));
            // Top and Middle need a positive eligible value. For other buckets an empty set gives
            // zero weights.
            Guard.Require(p.S("bucket") is not ("Top" or "Middle") || middleMv > 0, "NO_ELIGIBLE_ASSETS", id + ": no positive spread-eligible market-value denominator.");
            foreach (var w in middle)
            {
                w["weight"] = middleMv == 0 ? 0 : w.N("value") / middleMv;
            }
            result.Table("WAMPWeights").AddRange(general.Select(w => AddFields(w, ("portfolioId", id), ("context", "General"))));
            result.Table("WAMPWeights").AddRange(middle.Select(w => AddFields(w, ("portfolioId", id), ("context", "Middle"))));
            var gWeight = SpreadLibrary.ContributingWeight(general, controls);
            var mWeight = SpreadLibrary.ContributingWeight(middle, controls);
            var relevantCurves = new Dictionary<string, (IYieldCurve Relevant, IYieldCurve Up, string Hash)>();
            // Relevant curves are built for Base and the NDSR scenarios, and for MR, LU and LD
            // only when the policy recomputes modulation.
            foreach (var scenario in Scenarios.Where(s => s == "Base" || s.StartsWith("NDSR", StringComparison.Ordinal) || input.Policies.S("irAdjustmentPolicy") == "RecomputeModulation"))
            {
                var baseCurve = rf[K(currency, scenario)];
                var lib = libraries[scenario.StartsWith("NDSR", StringComparison.Ordinal) ? scenario : "Base"];
                // The relevant curve lifts the scenario's risk-free curve by 80% of the aggregated
                // General spread, and the up curve adds a further 1 bp. The difference between the
                // two drives the PVBPU used for modulation.
                double relevant_(double t) => 0.8 * lib.Aggregate(general, "General", controls, t);
                double up_(double t) => (0.8 * lib.Aggregate(general, "General", controls, t)) + 0.0001;
                var relevant = IcsSmithWilsonBuilder.Rebuild(baseCurve, relevant_, control, control.TargetFor(scenario), Horizon, cancellation);
                var up = IcsSmithWilsonBuilder.Rebuild(baseCurve, up_, control, control.TargetFor(scenario), Horizon, cancellation);
                var pointsByYear = Enumerable.Range(1, Horizon).Select(t => new
                {
                    time = t,
                    baseSpot = relevant.Spot(t),
                    upSpot = up.Spot(t),
                    discountRelevant = relevant.Discount(t),
                    discountUp = up.Discount(t)
                }).ToArray();
                // The hash ties each sensitivity request to the exact annual curve points,
                // policies, assets, asset flows, liabilities and FX. An imported sensitivity is
                // accepted only with the same hash.
                var hash = Fingerprint.Of(new
                {
                    engine = "2.2.1-native-csharp",
                    portfolio = id,
                    currency,
                    scenario,
                    valuationDate = input.Run.S("valuationDate"),
                    pointsByYear,
                    policies = HashedPolicies(input.Policies),
                    assets = identified,
                    assetFlows = input.Rows("assetCashflows").Where(f => identified.Any(a => a.S("id") == f.S("assetId"))).ToArray(),
                    liability = liabilityRows,
                    fx = input.Rows("fx")
                });
                relevantCurves.Add(scenario, (relevant, up, hash));
                // Writes a request with empty present values, to be completed for ImportedPV
                // modulation.
                result.Add("SensitivityRequests", ModelRow.Of(("portfolioId", id), ("scenario", scenario), ("valuationDate", input.Run.S("valuationDate")), ("relevantCurveHash", hash), ("assetPV", (double?)null), ("assetPVUp", null), ("liabilityPV", null), ("liabilityPVUp", null), ("cashflowsReprojected", false), ("source", "")));
                result.Table("SensitivityCurves").AddRange(pointsByYear.Select(point => AddFields(IcsCurveData.ReadRow(System.Text.Json.JsonSerializer.SerializeToElement(point, Fingerprint.JsonOptions)), ("portfolioId", id), ("scenario", scenario), ("relevantCurveHash", hash))));
            }
            // Base modulation is computed first, because the Base General curve and the bucket
            // assessment both depend on it.
            var modBase = Modulation("Base");
            // The Base General curve is the risk-free curve plus 80% of the General modulation
            // factor times the aggregated General spread.
            var portfolio = IcsSmithWilsonBuilder.Rebuild(rfr, t => .8 * modBase.OmegaGeneral * base_.Aggregate(general, "General", controls, t), control, control.Target, Horizon, cancellation);
            var mv_l = IcsSmithWilsonBuilder.Pv(liabilityFlows, rfr);
            var gv = IcsSmithWilsonBuilder.Pv(liabilityFlows, portfolio);
            // Compares the liability value on the risk-free curve with its value on the General
            // curve. Portfolio history is passed only when the treatment keeps three-year
            // retention.
            var assessment = BucketRules.Assess(p, matching, mv_l, gv, mv, liabilityRows.Sum(f => f.N("premium")), treatment.EligibilityRetention ? input.Rows("portfolioHistory") : [], int.Parse(input.Run.S("valuationDate").Substring(0, 4), CultureInfo.InvariantCulture));
            var effective = p.S("bucket");
            // A failed assessment falls back to General only under the FallbackGeneral policy.
            // Otherwise the guard below stops the portfolio.
            if (!assessment.Eligible && input.Policies.S("bucketFailure") == "FallbackGeneral")
            {
                effective = "General"; result.Warn("BUCKET_FALLBACK", id + ": explicit FallbackGeneral policy applied; requested bucket criteria did not all pass.");
            }
            result.Add("BucketAssessment", ModelRow.Of(("portfolioId", id), ("requested", p.S("bucket")), ("effective", effective), ("eligible", assessment.Eligible), ("grandfathered", assessment.Grandfathered), ("currentEstimateRF", mv_l), ("currentEstimateGeneral", gv), ("identifiedAssetValue", mv)));
            result.Table("BucketTests").AddRange(assessment.Tests.Select(t => AddFields(t, ("portfolioId", id))));
            Guard.Require(assessment.Eligible || effective == "General", "BUCKET_INELIGIBLE", id + ": requested bucket criteria failed/are unknown. Review assessment or explicitly select FallbackGeneral.");
            if (effective == "Top")
            {
                // Every spread-eligible Top asset must be in the portfolio currency or fully
                // hedged.
                Guard.Require(identified.Where(a => eligibility[a.S("id")].SpreadEligible).All(a => a.S("currency") == currency || a.S("hedgeMode") == "Full"), "TOP_HEDGE", id + ": foreign Top backing assets require a full hedge.");
            }
            foreach (var scenario in Scenarios)
            {
                cancellation.ThrowIfCancellationRequested();
                var rfrScenario = rf[K(currency, scenario)];
                var lib = libraries[scenario.StartsWith("NDSR", StringComparison.Ordinal) ? scenario : "Base"];
                // Scenarios with relevant curves recompute modulation. The others reuse the Base
                // result and are recorded as frozen.
                var mod = scenario == "Base" ? modBase : relevantCurves.ContainsKey(scenario) ? Modulation(scenario) : modBase;
                if (scenario != "Base" && !relevantCurves.ContainsKey(scenario))
                {
                    result.Add("Modulation", AddFields(Row(modBase), ("portfolioId", id), ("scenario", scenario), ("route", "Frozen base modulation under explicit IR policy"), ("relevantCurveHash", relevantCurves["Base"].Hash)));
                }
                double adjust(double t) => .8 * mod.OmegaGeneral * lib.Aggregate(general, "General", controls, t);
                // Base reuses the curve already built. Every other scenario rebuilds from its own
                // risk-free curve, library and modulation.
                var portfolioScenario = scenario == "Base" ? portfolio : IcsSmithWilsonBuilder.Rebuild(rfrScenario, adjust, control, control.TargetFor(scenario), Horizon, cancellation);
                AddCurve(id + "/General/" + scenario, currency, id, "General", scenario, portfolioScenario, reference: rfrScenario);
                if (noMiddleBucket)
                {
                    AddCurve(id + "/Middle/" + scenario, currency, id, "Middle", scenario, portfolioScenario, reference: rfrScenario, tail: treatment.Name + ": no Middle bucket; the General curve");
                }
                IYieldCurve final = portfolioScenario;
                if (effective == "Middle")
                {
                    // The flat spread, when used, replaces the term structure of the Middle
                    // aggregate in the adjustment at every maturity.
                    double? flat = treatment.FlatMiddleSpread ? FlatMiddleSpread(lib, middle, liabilityFlows, id, scenario) : null;
                    (final, var boundary, var tail) = MakeMiddleCurve(p, rfrScenario, portfolioScenario,
                        u => u == 0 ? 0 : BucketRules.MiddleAdjustment(lib.Aggregate(general, "General", controls, u),
                            flat ?? lib.Aggregate(middle, "Middle", controls, u), matching.Tom, mod.OmegaGeneral, mod.OmegaMiddle), matching, control, scenario);
                    AddCurve(id + "/Middle/" + scenario, currency, id, "Middle", scenario, final, boundary, rfrScenario, tail);
                    if (scenario == "Base" && input.Policies.S("middlePhaseOut") == "LinearExcessToCP")
                    {
                        result.Warn("MIDDLE_PHASE_OUT_CONVENTION", id + ": user-selected linear excess over General is active; L2-97 does not uniquely prescribe this algorithm.");
                    }
                }
                else if (effective == "Top")
                {
                    var topSpread = TopSpread(p, identified, middleMv, scenario);
                    // Top is the scenario's risk-free curve shifted in parallel by one spread, and
                    // it is sampled only up to the liability lifetime.
                    final = IcsSmithWilsonBuilder.Shift(rfrScenario, _ => topSpread);
                    AddCurve(id + "/Top/" + scenario, currency, id, "Top", scenario, final, reference: rfrScenario, applicableHorizon: lifetime,
                        tail: "100% own risk-corrected spread; parallel spot shift through liability runoff");
                }
                // The curve recorded here is the General curve when the effective bucket is
                // neither Middle nor Top.
                selected[K(id, scenario)] = final;
            }

            ModulationResult Modulation(string scenario)
            {
                // Reads the relevant curves built for this scenario; Base always has them.
                var curves = relevantCurves[scenario];
                if (!treatment.ModulationFactor)
                {
                    // Without a modulation factor a fixed result is returned and recorded, and no
                    // PVs are computed.
                    var none = new ModulationResult(0, 0, gWeight, mWeight, matching.Tom, 0, 0, 1, 1, 1, 1);
                    result.Add("Modulation", AddFields(Row(none), ("portfolioId", id), ("scenario", scenario), ("route", treatment.Name + ": no modulation factor"), ("relevantCurveHash", curves.Hash)));
                    return none;
                }
                double assetDelta;
                double liabilityDelta;
                string route;
                if (p.S("modulationMode") == "ImportedPV")
                {
                    var sensitivities = input.Rows("sensitivities").Where(s => s.S("portfolioId") == id && s.S("scenario") == scenario).ToArray();
                    // ImportedPV needs exactly one sensitivity row for this portfolio and
                    // scenario, dated on the valuation date and carrying the hash of the generated
                    // request.
                    Guard.Require(sensitivities.Length == 1, "SENSITIVITY_REQUIRED", $"{id}/{scenario}: import one complete sensitivity row. Required hash: {curves.Hash}.", "Sensitivities");
                    var sensitivity = sensitivities[0];
                    Guard.Require(sensitivity.S("valuationDate") == input.Run.S("valuationDate") && sensitivity.S("relevantCurveHash") == curves.Hash, "STALE_SENSITIVITY", id + ": sensitivity date/hash differs from the generated request.");
                    sensitivity.Text("source");
                    if (p.B("dynamicCashflows"))
                    {
                        // Portfolios with dynamic cash flows must confirm that their bumped
                        // valuations reprojected the cash flows.
                        Guard.Require(sensitivity.B("cashflowsReprojected"), "PVBPU_REPROJECTION", "Material cash-flow responses must be reflected in bumped valuations.");
                    }
                    // Deltas are the values on the relevant curve less the values on the curve 1
                    // bp higher, so a rising rate gives a positive delta for a normal asset or
                    // liability.
                    assetDelta = sensitivity.N("assetPV") - sensitivity.N("assetPVUp");
                    liabilityDelta = sensitivity.N("liabilityPV") - sensitivity.N("liabilityPVUp");
                    route = "Imported PV differences in liability currency";
                }
                else
                {
                    // Each modulation-eligible asset is revalued with and without a 1 bp bump on
                    // its own currency's scenario curve, and the difference is converted into the
                    // portfolio currency.
                    assetDelta = identified.Where(a => eligibility[a.S("id")].ModulationEligible)
                        .Sum(a => (AssetValue(a, scenario, 0) - AssetValue(a, scenario, 0.0001)) * fx[a.S("currency")] / fx[currency]);
                    liabilityDelta = IcsSmithWilsonBuilder.Pv(liabilityFlows, curves.Relevant) - IcsSmithWilsonBuilder.Pv(liabilityFlows, curves.Up);
                    route = "Calculated fixed-cashflow PVBPU";
                }
                var modulation = BucketRules.Modulation(assetDelta, liabilityDelta, gWeight, matching.Tom, mWeight);
                result.Add("Modulation", AddFields(Row(modulation), ("portfolioId", id), ("scenario", scenario), ("route", route), ("relevantCurveHash", curves.Hash)));
                return modulation;
            }
        }

        private double FlatMiddleSpread(SpreadLibrary lib, ModelRow[] middleWeights, CashFlow[] liabilityFlows, string portfolioId, string scenario)
        {
            // Only positive net outflows after time 0 weight the spread.
            var points = liabilityFlows.Where(f => f.Amount > 0 && f.Time > 0).ToArray();
            var denominator = points.Sum(f => f.Amount);
            Guard.Require(denominator > 0, "FLAT_MIDDLE_SPREAD", portfolioId + ": positive liability outflows are needed for the flat Middle spread.");
            // Takes the liability-weighted mean of the Middle aggregate at each flow's year,
            // rounded up with a minimum of 1. For example, 100 at 0.5 years and 300 at 2 years,
            // with spreads 0.01 and 0.02, give (1 + 6) / 400 = 0.0175.
            var value = points.Sum(f => f.Amount * lib.Aggregate(middleWeights, "Middle", controls, Math.Max(1, Math.Ceiling(f.Time - 1e-10)))) / denominator;
            result.Add("FlatMiddleSpread", ModelRow.Of(("portfolioId", portfolioId), ("scenario", scenario), ("flatSpreadBps", value / 0.0001), ("rule", treatment.Name)));
            return value;
        }

        private (IYieldCurve Curve, int Boundary, string Tail) MakeMiddleCurve(ModelRow p, IYieldCurve rfr, SmithWilson general, Func<double, double> adjust, MatchingResult matching, CurveControl c, string scenario)
        {
            var m = matching.M;
            // The liquid curve is the higher of the General curve and the risk-free curve plus the
            // Middle adjustment, so it never falls below General.
            double liquid(double t) => Math.Max(general.Spot(t), rfr.Spot(t) + adjust(t));
            var policy = input.Policies.S("middlePhaseOut");
            if (m >= matching.Lifetime && policy == "NotRequired")
            {
                // Liability runoff ends before M: the bucket's curve is its liquid curve over the whole horizon
                return (new SpotFunctionCurve(t => t == 0 ? rfr.Spot(0) : liquid(t), double.PositiveInfinity), matching.Lifetime, "No phase-out within liability runoff");
            }
            // Except in the case handled above, a phase-out past M must be LinearExcessToCP or
            // ImportedSpotCurve.
            Guard.Require(policy is "LinearExcessToCP" or "ImportedSpotCurve", "MIDDLE_PHASE_OUT", $"{p.S("id")}: specify a reviewed post-M phase-out (M={m}).");
            if (input.Run.S("mode") == "Controlled")
            {
                // In Controlled mode a phaseOutApproval policy is read through Text.
                input.Policies.Text("phaseOutApproval");
            }
            if (policy == "LinearExcessToCP")
            {
                // The excess of the liquid curve over General at M fades linearly to zero at the
                // later of the convergence point and M + 1. For example, with M 10, convergence
                // point 60 and an excess of 30 bp, 15 bp remains at 35 years. With M 0 the curve
                // is General throughout.
                var end = Math.Max(c.Cp, m + 1);
                var excess = m == 0 ? 0 : Math.Max(0, liquid(m) - general.Spot(m));
                return (new SpotFunctionCurve(t => t == 0 ? rfr.Spot(0) : t <= m ? liquid(t) : general.Spot(t) + (excess * Math.Clamp((end - t) / (end - m), 0, 1)), double.PositiveInfinity),
                    Horizon, $"User-selected linear excess above General to {end} years; not uniquely prescribed by L2-97");
            }
            var points = input.Rows("middleTails").Where(t => t.S("portfolioId") == p.S("id") && t.S("scenario") == scenario).OrderBy(t => t.N("time")).ToArray();
            // The imported tail needs at least two nodes with distinct times. It must start at M,
            // reach the horizon and, unless M is 0, match the liquid curve at M within 1e-8.
            Guard.Require(points.Length >= 2, "MIDDLE_TAIL_MISSING", p.S("id") + "/" + scenario + ": imported tail is missing.");
            Guard.Unique(points.Select(r => r.N("time")), "Middle tail nodes");
            var nodes = points.Select(r => (time: r.N("time"), spot: r.N("spot"))).ToArray();
            Guard.Require(Math.Abs(nodes[0].time - m) < 1e-9 && nodes[^1].time >= Horizon, "MIDDLE_TAIL_COVERAGE", "Imported tail must start at M and cover the full output horizon.");
            Guard.Require(m == 0 || Math.Abs(nodes[0].spot - liquid(m)) < 1e-8, "MIDDLE_TAIL_CONTINUITY", "Imported Middle tail is discontinuous at M.");
            // Up to M the curve is the liquid curve; beyond M it is linear interpolation between
            // the imported nodes.
            double middle(double t) => t == 0 ? rfr.Spot(0) : t <= m ? liquid(t) : IcsNumerics.Linear(nodes, t, p.S("id") + " tail", false);
            var curve = new SpotFunctionCurve(middle, Horizon);
            // The General floor is checked on a quarterly grid up to the horizon and at every
            // supplied node. A single breach fails the portfolio.
            foreach (var t in Enumerable.Range(1, Horizon * 4).Select(i => i * .25).Concat(nodes.Select(x => x.time)).Where(t => t > 0))
            {
                Guard.Require(curve.Spot(t) + 1e-10 >= general.Spot(t), "MIDDLE_GENERAL_FLOOR", $"Imported Middle curve is below General at {t} years.");
            }
            return (curve, Horizon, "Imported tail; General floor checked on quarterly grid and supplied nodes");
        }

        /// <summary>
        /// The Top bucket's own spread (decimal): each spread-eligible backing asset's spread less
        /// its approved risk correction and hedge cost, weighted by market value in the portfolio
        /// currency. Under NDSR a non-government spread is stressed and a government one keeps its
        /// valuation, taking the scenario's correction where one is given; unrated or defaulted
        /// debt is capped at its currency's gross RC4 Middle benchmark.
        /// </summary>
        private double TopSpread(ModelRow p, ModelRow[] identified, double eligibleMv, string scenario)
        {
            var currency = p.S("currency");
            // NDSR scenarios use their own library for the RC4 cap; all other scenarios use Base.
            var lib = libraries[scenario.StartsWith("NDSR", StringComparison.Ordinal) ? scenario : "Base"];
            double total = 0;
            foreach (var a in identified.Where(a => eligibility[a.S("id")].SpreadEligible))
            {
                var price = pricing[a.S("id")];
                // Every spread-eligible Top asset must have a spread, either calibrated or from an
                // approved override.
                Guard.Require(price.Spread is not null, "TOP_SPREAD", a.S("id") + ": a Top backing asset needs its spread: FixedCashflows pricing or an approved ActualSpreadBps.", "Assets");
                var government = BucketRules.IsGovernment(a);
                var spreadBps = government ? price.Spread!.Value / 0.0001 : IcsStress.NdsrSpreadBps(price.Spread!.Value / 0.0001, scenario);
                // A scenario-specific correction, if given, wins over the general one, and the
                // correction defaults to 0.
                var correction = (scenario == "NDSRUp" ? a.OptionalNumber("topRiskCorrectionUpBps") : scenario == "NDSRDown" ? a.OptionalNumber("topRiskCorrectionDownBps") : null)
                    ?? a.NumberOr("topRiskCorrectionBps", 0);
                var net = spreadBps - correction - a.NumberOr("hedgeCostBps", 0);
                double? cap = BucketRules.BelowRc4(a) ? Rc4Cap(lib, a, price.Flows) : null;
                // The cap only ever lowers the net spread.
                if (cap is { } c) net = Math.Min(net, c);
                // The eligible value passed in is the sum of the spread-eligible values in the
                // portfolio currency, so these weights add up to one. For example, a net spread of
                // 120 bp at a weight of 0.25 contributes 30 bp.
                var weight = a.N("marketValue") * fx[a.S("currency")] / fx[currency] / eligibleMv;
                total += weight * net;
                result.Add("TopSpread", ModelRow.Of(("portfolioId", p.S("id")), ("scenario", scenario), ("assetId", a.S("id")), ("weight", weight),
                    ("spreadBps", spreadBps), ("riskCorrectionBps", correction), ("hedgeCostBps", a.NumberOr("hedgeCostBps", 0)), ("rc4CapBps", cap), ("netSpreadBps", net)));
            }
            // Converts the weighted total from bp to a decimal spread.
            return total * 0.0001;
        }

        /// <summary>The gross RC4 Middle benchmark (bp) of the asset's currency at its cash-flow
        /// weighted maturity; the TopCaps row where the currency has no RC4 spread series.</summary>
        private double Rc4Cap(SpreadLibrary lib, ModelRow asset, CashFlow[] flows)
        {
            var positive = flows.Where(f => f.Amount > 0 && f.Time > 0).ToArray();
            // Maturity is the amount-weighted time of the positive flows: 50 at 2 years and 150 at
            // 6 years give 1000 / 200 = 5. With no such flows it defaults to 1 year.
            var maturity = positive.Length == 0 ? 1 : positive.Sum(f => f.Time * f.Amount) / positive.Sum(f => f.Amount);
            try
            {
                return lib.Get(asset.S("currency"), "Middle", "RC4").RawAt(maturity);
            }
            catch (ModelException)
            {
                // Only a ModelException from the library lookup leads to the TopCaps row. The
                // first row for the currency is used, and one must exist.
                var fallback = input.Rows("topCaps").FirstOrDefault(c => c.S("currency") == asset.S("currency"));
                Guard.Require(fallback is not null, "TOP_RC4_CAP", asset.S("id") + ": unrated or defaulted Top backing needs an RC4 Middle spread series or a TopCaps row for " + asset.S("currency") + ".", "TopCaps");
                return fallback!.N("spreadBps");
            }
        }

        /// <summary>
        /// An asset's value on the scenario's risk-free curve of its currency shifted by its spread
        /// (stressed under NDSR unless it is a government asset) plus a parallel bump; a Constant
        /// valuation keeps its market value.
        /// </summary>
        private double AssetValue(ModelRow asset, string scenario, double bump)
        {
            if (asset.S("valuationModel") == "Constant") return asset.N("marketValue");
            var price = pricing[asset.S("id")];
            // A missing spread is treated as zero.
            var spread = price.Spread ?? 0;
            // Government assets keep their spread in every scenario.
            if (!BucketRules.IsGovernment(asset)) spread = IcsStress.NdsrSpreadBps(spread / 0.0001, scenario) * 0.0001;
            // The bump is 0 or 1 bp, as passed by the calculated PVBPU in Modulation.
            return IcsSmithWilsonBuilder.Pv(price.Flows, IcsSmithWilsonBuilder.Shift(rf[K(asset.S("currency"), scenario)], _ => spread + bump));
        }

        /// <summary>
        /// Spread and Residual are decimals, and they stay null when there is no override and no
        /// calibration. Flows are kept for revaluation and for the RC4 maturity.
        /// </summary>
        private sealed record AssetPrice(double? Spread, double? Residual, CashFlow[] Flows);
    }
}
