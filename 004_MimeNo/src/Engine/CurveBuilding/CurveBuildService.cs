/*
 * Builds run-ready discount curves for a run from its curve input packages and records how each
 * was built: Solvency II per currency, ICS with optional Japan ESR and Korea K-ICS bases, and the
 * other regulatory regimes through one dispatcher. Each build creates an outcome, writes
 * provenance rows and issues as it goes, hands the maths to a regime engine, and maps the engine's
 * results into the outcome's curve lists and summaries. The run-level overloads store the outcome
 * as the inputs' Result, which the Solvency II VA link and the key-rate scenario rebuilds later
 * read back. Exceptions that IsBuildFailure accepts become error issues instead of escaping.
 */
using MimeNo.Engine.CurveBuilding.Ics;
using MimeNo.Engine.CurveBuilding.Regulatory;
using MimeNo.Engine.CurveBuilding.SolvencyIi;
using MimeNo.Engine.Ics;
using MimeNo.Models;

namespace MimeNo.Engine.CurveBuilding
{
    /// <summary>
    /// Builds run-ready curves for a run and keeps a readable summary of
    /// what was done.
    /// Solvency II, ICS and the regulatory regimes each build from their own input data;
    /// the outcome carries the curves, the checks and the provenance of the build.
    /// </summary>
    public static class CurveBuildService
    {
        /// <summary>The method label for the Solvency II builder.</summary>
        public const string SolvencyIiMethod = "Curve builder — Solvency II (EU post-reform RFR and VA)";

        /// <summary>The method label for the ICS builder.</summary>
        public const string IcsMethod = "Curve builder — ICS";

        /// <summary>Version of the ALVIRIO engine and of the method this build applies.</summary>
        public const string SolvencyIiVersion = "1.0";

        /// <summary>Version of the ICS engine and of the method this build applies.</summary>
        public const string IcsVersion = "1.0";

        /// <summary>The method label for the Bermuda builder.</summary>
        public const string BermudaMethod = "Curve builder — Bermuda (BMA risk-free curve, shocks and standard approach)";

        /// <summary>The method label for the LICAT builder.</summary>
        public const string LicatMethod = "Curve builder — LICAT (5.1.1 risk-free spot rates and index spreads)";

        /// <summary>The method label for the MCT builder.</summary>
        public const string MctMethod = "Curve builder — MCT (IFRS 17 bottom-up discount curves)";

        /// <summary>The method label for the NAIC builder.</summary>
        public const string NaicMethod = "Curve builder — NAIC (Treasury plus the VM-20 prescribed net spread)";

        /// <summary>The method label for the C-ROSS builder.</summary>
        public const string CrossMethod = "Curve builder — C-ROSS (Annexes 1 and 3: moving-average government curve, two-step interpolation, ultimate rate)";

        /// <summary>The method label for the LAGIC builder.</summary>
        public const string LagicMethod = "Curve builder — LAGIC (CGS risk-free spot rates; LPS 112 standard illiquidity premium on the forward rates)";

        /// <summary>The method label for the HKRBC (Cap. 41R Schedule 4) builder.</summary>
        public const string HkRbcMethod = "Curve builder — HKRBC (Cap. 41R Sch. 4 specified risk-free curves: reference spot rates to the last liquid point, Smith–Wilson to the G.N. 4006 UFR; r.47 stressed curves)";

        /// <summary>The method label for the MAS Singapore RBC builder — the risk-free curve only; the engine applies the Table 4E adjustments.</summary>
        public const string SgRbcMethod = "Curve builder — SGRBC (MAS Notice 133 Appendix 3C risk-free curves: government bond spot rates to the last liquid point, Smith–Wilson over the convergence period to the UFR, the UFR beyond; RiskFree only, the engine applies the Table 4E adjustments)";

        /// <summary>The method label for the FINMA SST builder.</summary>
        public const string SstMethod = "Curve builder — SST (FINMA risk-free curves: government or swap zero rates at FINMA's input maturities, less the credit risk adjustment, Smith–Wilson with α 0.1 to the UFR; RiskFree only)";

        /// <summary>The method label for the PA SAM builder.</summary>
        public const string SamMethod = "Curve builder — SAM (PA Government Bond Curve: the overnight rate (SADR1T, ZARONIA from 30 June 2026), money market rates and R-series bonds bootstrapped, linear zero rates, the forward rates linear to the UFR at 120 years; RiskFree nominal and Real from the CPI-linked bonds)";

        /// <summary>Version of the regulatory key-rate engines and of the method each applies.</summary>
        public const string RegulatoryVersion = "1.0";

        /// <summary>
        /// Builds the Solvency II curves for a run and stores the summary on the
        /// run, then links the VA inputs when chosen. Null when the run carries no
        /// curve data.
        /// </summary>
        public static CurveBuildOutcome? BuildSolvencyIi(RunModel run, List<string>? notes = null)
        {
            // A null run throws here; the run's CurveBuild is then dereferenced directly, so it
            // must be set before this call.
            System.ArgumentNullException.ThrowIfNull(run);
            RunModel local = run;
            AlvirioCurveBuildInputs inputs = local.CurveBuild.SolvencyII;
            // No data, or data marked empty, returns null and leaves both the stored Result and
            // the run's VA inputs untouched, so an earlier outcome survives.
            if (inputs.Data is null || inputs.Data.IsEmpty)
            {
                return null;
            }

            CurveBuildOutcome outcome = BuildSolvencyIi(local, inputs.Data, inputs, notes);
            // The outcome is stored before the VA link because LinkVolatilityAdjustmentIfChosen
            // reads the build back from inputs.Result; if these two steps were swapped, the link
            // would read the previous build.
            inputs.Result = outcome;
            LinkVolatilityAdjustmentIfChosen(local, notes);
            return outcome;
        }

        /// <summary>
        /// Refreshes the run's volatility-adjustment calculator inputs from the curve build when
        /// the curve build inputs chose to link them. A no-op otherwise — the calculator inputs
        /// stand on their own. Called after a rebuild.
        /// </summary>
        public static bool LinkVolatilityAdjustmentIfChosen(RunModel run, List<string>? notes = null)
        {
            System.ArgumentNullException.ThrowIfNull(run);
            // Unlike the build methods, this tolerates a run whose CurveBuild is null and simply
            // returns false.
            AlvirioCurveBuildInputs inputs = run.CurveBuild?.SolvencyII;
            // Any one of four gates makes this a no-op that returns false: no Solvency II inputs,
            // linking not chosen, curves supplied directly rather than built, or a run on a regime
            // other than EUPostReform.
            if (inputs is null
                || !inputs.LinkVolatilityAdjustment
                || inputs.Source is CurveSource.Supplied
                || run.Regime != Regime.EUPostReform)
            {
                return false;
            }

            // Only a stored outcome that carries a head VA and reports no errors is linked; a
            // failed or VA-less build leaves the run's VA inputs as they were.
            CurveBuildOutcome outcome = inputs.Result;
            if (outcome?.SolvencyIi?.Va is null || outcome.HasErrors)
            {
                return false;
            }

            LinkVolatilityAdjustment(run, outcome, notes);
            return true;
        }

        /// <summary>
        /// Builds and returns the Solvency II curves for the selected run (or every
        /// currency), the run's reporting currency first, and records each curve.
        /// </summary>
        public static CurveBuildOutcome BuildSolvencyIi(
            RunModel run,
            AlvirioCurveData data,
            AlvirioCurveBuildInputs inputs,
            List<string>? notes = null)
        {
            // All three arguments are required. This overload neither stores the outcome on the
            // inputs nor links the VA, so a caller that wants either must do it afterwards.
            System.ArgumentNullException.ThrowIfNull(run);
            System.ArgumentNullException.ThrowIfNull(data);
            System.ArgumentNullException.ThrowIfNull(inputs);
            RunModel local = run;

            // BuiltAtUtc is taken once here and reused for the BuiltUtc provenance row and later
            // for the VA notes, so every timestamp of one build agrees.
            CurveBuildOutcome outcome = new()
            {
                Regime = CurveBuildRegime.SolvencyII,
                BuiltAtUtc = System.DateTime.UtcNow,
                Version = SolvencyIiVersion
            };
            // The fixed provenance rows come first, before anything can fail, so even a "Not
            // built" outcome names the method, version, source file, its path and its hash.
            outcome.Provenance.Add(new CurveBuildProvenanceItem { Key = "Method", Value = SolvencyIiMethod });
            outcome.Provenance.Add(new CurveBuildProvenanceItem { Key = "Version", Value = SolvencyIiVersion });
            outcome.Provenance.Add(new CurveBuildProvenanceItem { Key = "CurveBasis", Value = Regime.EUPostReform.ToString() });
            outcome.Provenance.Add(new CurveBuildProvenanceItem { Key = "SourceFile", Value = System.IO.Path.GetFileName(data.SourcePath) });
            outcome.Provenance.Add(new CurveBuildProvenanceItem { Key = "SourcePath", Value = data.SourcePath });
            outcome.Provenance.Add(new CurveBuildProvenanceItem { Key = "SourceSha256", Value = data.SourceSha256 });
            outcome.Provenance.Add(new CurveBuildProvenanceItem { Key = "TemplateVersion", Value = data.TemplateVersion });

            // A run chosen by id builds just that currency; the empty selection builds every
            // currency from its first Runs row.
            string selectedRun = AlvirioCurveBuildInputs.NormalizeRunId(inputs.RunId);
            // After normalisation, an empty id means build every currency; any other value is
            // looked up as a single run.
            bool buildAll = selectedRun.Length == 0;
            outcome.Provenance.Add(new CurveBuildProvenanceItem { Key = "RunSelection", Value = buildAll ? "All currencies" : selectedRun });

            // Build-all keeps the first run per currency, matched after trimming and upper-casing,
            // and skips blank currencies. Example: runs R1 "EUR", R2 " eur" and R3 "USD" give R1
            // and R3, and R2 is later listed under OtherRuns. A single id that FindRun does not
            // find gives an empty list.
            List<AlvirioCurveSettings> selected = buildAll
                ? data.Runs.Where(r => !string.IsNullOrWhiteSpace(r.Currency))
                          .GroupBy(r => r.Currency.Trim().ToUpperInvariant(), System.StringComparer.Ordinal)
                          .Select(g => g.First()).ToList()
                : data.FindRun(selectedRun) is { } one ? new List<AlvirioCurveSettings> { one } : new List<AlvirioCurveSettings>();
            // An empty selection is an error, not a quiet empty build: the message says either
            // that the Runs sheet is empty or lists the run ids that do exist, and the outcome
            // returns with no curves.
            if (selected.Count == 0)
            {
                outcome.Status = "Not built";
                outcome.Issues.Add(new CurveBuildIssue(
                    CurveBuildSeverity.Error,
                    "RUN",
                    data.Runs.Count == 0
                        ? "The curve data workbook has no run on its Runs sheet."
                        : $"The curve data workbook has no run '{selectedRun}'. Runs: {string.Join(", ", data.Runs.Select(r => r.RunId))}.",
                    Location: "Runs"));
                return outcome;
            }

            // One curve family per currency, each built on its own package in the order of
            // the selection.
            List<(AlvirioCurveSettings Settings, AlvirioCurveBuild Build, AlvirioCurveData Package, string MarketSource)> builds = [];
            // Collects currencies skipped only for lack of market rates, kept apart from
            // currencies that failed with errors, so they can be reported as "not built" without
            // making the outcome fail.
            List<string> noMarket = [];
            // Each currency is attempted on its own, so a skip or an exception in one does not
            // stop the loop; the outcome's errors are checked once, after the loop.
            foreach (AlvirioCurveSettings settings in selected)
            {
                string currency = settings.Currency.Trim().ToUpperInvariant();
                try
                {
                    string? market;
                    bool noMarketData;
                    // Chooses between the curve data and the run's own swap curve for this
                    // currency. A null package means either no market rates anywhere (noMarketData
                    // true, warning already added) or a failure while shaping the run's curve
                    // (error issue already added).
                    AlvirioCurveData? package = SolvencyIiPackage(local, data, settings, inputs, outcome.Issues, out market, out noMarketData);
                    if (package is null)
                    {
                        if (noMarketData)
                        {
                            noMarket.Add(currency);
                        }

                        continue;
                    }

                    // A fresh builder runs for each currency, and its issues are always copied
                    // into the outcome, even when the build is then dropped.
                    AlvirioCurveBuild build = new AlvirioCurveBuilder().Build(package, settings);
                    outcome.Issues.AddRange(build.Issues);
                    // A build with errors, or one missing the VA or the resolved curve parameters,
                    // is skipped; later code dereferences both with "!", so only complete builds
                    // may enter the list.
                    if (build.HasErrors || build.Va is null || build.CurveParameters is null)
                    {
                        continue;
                    }

                    // ApplyVA No is not an error: the build goes ahead and an information issue
                    // explains that RFRVA then equals RFR and how to switch the VA on.
                    if (!settings.ApplyVA)
                    {
                        outcome.Issues.Add(new CurveBuildIssue(
                            CurveBuildSeverity.Information,
                            "NO_VA",
                            $"{currency}: ApplyVA is No, so the RFRVA curves equal the basic risk-free curves. "
                            + "To add a VA, enter the published currency RCS (PublishedCurrencyRcs, RcsMode Published) or a reference portfolio and set ApplyVA to Yes.",
                            Location: "Runs",
                            RunId: settings.RunId));
                    }

                    // market is non-null here because every path of SolvencyIiPackage that returns
                    // a package assigns it.
                    builds.Add((settings, build, package, market!));
                }
                catch (System.Exception ex) when (IsBuildFailure(ex))
                {
                    // Only exceptions accepted by IsBuildFailure reach here; each becomes an error
                    // issue tagged with the currency and run id, plus the ModelException's
                    // location when there is one.
                    outcome.Issues.Add(new CurveBuildIssue(
                        CurveBuildSeverity.Error, "CALCULATION", $"{currency}: {ex.Message}",
                        Location: ex is Ics.ModelException me ? me.Location : string.Empty, RunId: settings.RunId));
                }
            }

            // The run's reporting currency (or the first built) heads the output.
            int headIndex = System.Math.Max(0, builds.FindIndex(b => string.Equals(b.Settings.Currency.Trim(), local.ReportingCurrency?.Trim(), System.StringComparison.OrdinalIgnoreCase)));
            // headIndex, computed just above, is the position of the reporting currency among the
            // successful builds, matched case-insensitively after trimming; when nothing matches,
            // FindIndex gives -1 and Math.Max turns it into 0, the first build. The head's run,
            // currency, country and valuation date become the outcome-level provenance.
            if (builds.Count > 0)
            {
                AlvirioCurveSettings head = builds[headIndex].Settings;
                outcome.Provenance.Add(new CurveBuildProvenanceItem { Key = "RunId", Value = head.RunId });
                outcome.Provenance.Add(new CurveBuildProvenanceItem { Key = "Currency", Value = head.Currency });
                outcome.Provenance.Add(new CurveBuildProvenanceItem { Key = "Country", Value = head.Country });
                outcome.Provenance.Add(new CurveBuildProvenanceItem { Key = "ValuationDate", Value = head.ValuationDate.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) });
            }
            else if (selected.Count == 1)
            {
                // With nothing built but exactly one run selected, the run id and currency are
                // still recorded so the failure can be traced to its run.
                outcome.Provenance.Add(new CurveBuildProvenanceItem { Key = "RunId", Value = selected[0].RunId });
                outcome.Provenance.Add(new CurveBuildProvenanceItem { Key = "Currency", Value = selected[0].Currency });
            }

            // Lists the workbook runs that were not selected, such as second runs of an
            // already-selected currency, or every other run when one id was chosen.
            List<string> otherRuns = data.Runs.Where(r => !selected.Contains(r))
                .Select(r => $"{r.RunId} ({r.Currency})").ToList();
            if (otherRuns.Count > 0)
            {
                outcome.Provenance.Add(new CurveBuildProvenanceItem { Key = "OtherRuns", Value = string.Join(", ", otherRuns) });
            }

            // The NotBuilt row is added before the error check, so it also appears on an outcome
            // that stops for errors.
            if (noMarket.Count > 0)
            {
                outcome.Provenance.Add(new CurveBuildProvenanceItem
                {
                    Key = "NotBuilt",
                    Value = string.Join(", ", noMarket) + " (no market rates)"
                });
            }

            // Once the outcome reports errors it stops here, before any curve or summary is
            // written, even if other currencies built cleanly; their issues and provenance rows
            // remain.
            if (outcome.HasErrors)
            {
                outcome.Status = "Not built — see the checks";
                return outcome;
            }

            // No errors and no builds means every selected currency lacked market rates; this is
            // reported through the status, a provenance row and a note, not as an error.
            if (builds.Count == 0)
            {
                outcome.Status = "Not built — no market rates";
                outcome.Provenance.Add(new CurveBuildProvenanceItem { Key = "Curves", Value = "None (no currency had market rates)" });
                notes?.Add($"Solvency II curves not built from {System.IO.Path.GetFileName(data.SourcePath)}: no currency has market rates.");
                return outcome;
            }

            // Moves the head build to the front while keeping the others in selection order.
            // Example: builds EUR, GBP, USD with reporting currency USD give headIndex 2; Take(2)
            // is EUR, GBP, Skip(3) is empty, and Prepend puts USD first, giving USD, EUR, GBP.
            List<(AlvirioCurveSettings Settings, AlvirioCurveBuild Build, AlvirioCurveData Package, string MarketSource)> ordered =
                builds.Take(headIndex).Concat(builds.Skip(headIndex + 1)).Prepend(builds[headIndex]).ToList();
            // Each currency's series are appended to SolvencyIiCurves in this head-first order, so
            // the head's points lead the curve list.
            foreach ((AlvirioCurveSettings settings, AlvirioCurveBuild build, AlvirioCurveData package, string marketSource) in ordered)
            {
                AlvirioCurveBuildSummary classic = AddSolvencyIiCurrency(outcome, settings, build, package);
                // The first entry of ordered becomes the summary in SolvencyIi, recognised by
                // reference to its settings; every other entry goes to SolvencyIiOtherCurrencies.
                if (ReferenceEquals(settings, ordered[0].Settings))
                {
                    outcome.SolvencyIi = classic;
                }
                else
                {
                    outcome.SolvencyIiOtherCurrencies.Add(classic);
                }

                // With several currencies, each gets a provenance row of its own.
                if (ordered.Count > 1)
                {
                    // Per-currency rows appear only with two or more currencies; with one, the
                    // outcome-level MarketCurves, Parameters and VolatilityAdjustment rows below
                    // carry the same facts.
                    outcome.Provenance.Add(new CurveBuildProvenanceItem
                    {
                        Key = settings.Currency.Trim().ToUpperInvariant(),
                        Value = $"run {settings.RunId}; {marketSource}; {ParameterText(build.CurveParameters!)}; {VaText(build.Va!, settings)}; {(build.InterestRateShocks is null ? "no regulatory shocks" : "regulatory shocks")}"
                    });
                }
            }

            // Currencies whose build carries no interest-rate shocks; used for the status and for
            // a separate provenance row when only some of them lack shocks.
            List<string> noRegulatoryShocks = builds.Where(b => b.Build.InterestRateShocks is null)
                .Select(b => b.Settings.Currency.Trim().ToUpperInvariant()).ToList();
            // The status is "Built (base curves; no regulatory shocks)" only when every build
            // lacks shocks, otherwise "Built", followed by a suffix naming no-market currencies.
            // Example: EUR built with shocks and JPY skipped for no rates gives "Built (not built:
            // JPY)".
            outcome.Status = (noRegulatoryShocks.Count == builds.Count ? "Built (base curves; no regulatory shocks)" : "Built")
                + (noMarket.Count > 0 ? " (not built: " + string.Join(", ", noMarket) + ")" : string.Empty);

            (AlvirioCurveSettings headSettings, AlvirioCurveBuild headBuild, _, string headMarket) = ordered[0];
            // The head's resolved parameters; non-null because builds without them were skipped in
            // the loop.
            ResolvedCurveParameters parameters = headBuild.CurveParameters!;
            List<string> built = ordered.Select(b => b.Settings.Currency.Trim().ToUpperInvariant()).ToList();
            // The market source is stated at outcome level only for a single currency; with
            // several, each currency's row above already names it.
            if (ordered.Count == 1)
            {
                outcome.Provenance.Add(new CurveBuildProvenanceItem { Key = "MarketCurves", Value = headMarket });
            }

            // The point count is SolvencyIiCurves.Count, so it sums every series of every
            // currency, base and shocked alike, not the points of a single curve.
            outcome.Provenance.Add(new CurveBuildProvenanceItem
            {
                Key = "Curves",
                Value = ordered.Count == 1
                    ? $"RFR and RFRVA, {(headBuild.InterestRateShocks is null ? "Base" : "Base, Up and Down")}, 1Y–{headSettings.MaxMaturityYears}Y ({outcome.SolvencyIiCurves.Count} points)"
                    : $"RFR and RFRVA for {built.Count} currencies ({string.Join(", ", built)}); {outcome.SolvencyIiCurves.Count} points"
            });
            // A NoRegulatoryShocks row appears only for a mix; when none or all lack shocks, the
            // status and the RegulatoryShocks row already say so.
            if (noRegulatoryShocks.Count > 0 && noRegulatoryShocks.Count < builds.Count)
            {
                outcome.Provenance.Add(new CurveBuildProvenanceItem
                {
                    Key = "NoRegulatoryShocks",
                    Value = string.Join(", ", noRegulatoryShocks)
                });
            }

            // With several currencies, the Parameters and VolatilityAdjustment rows are prefixed
            // with the head currency, since they describe the head build only.
            outcome.Provenance.Add(new CurveBuildProvenanceItem
            {
                Key = "Parameters",
                Value = (ordered.Count == 1 ? string.Empty : headSettings.Currency + ": ")
                    + ParameterText(parameters) + "; " + parameters.ParameterSource
            });
            outcome.Provenance.Add(new CurveBuildProvenanceItem
            {
                Key = "VolatilityAdjustment",
                Value = (ordered.Count == 1 ? string.Empty : headSettings.Currency + ": ") + VaText(headBuild.Va!, headSettings)
            });
            // States whether the head build has shocks; the data set id and UFR stress come from
            // the head settings and are formatted with the invariant culture, so the row reads the
            // same on every machine.
            outcome.Provenance.Add(new CurveBuildProvenanceItem
            {
                Key = "RegulatoryShocks",
                Value = headBuild.InterestRateShocks is not null
                    ? string.Create(
                        System.Globalization.CultureInfo.InvariantCulture,
                        $"Delegated Regulation (EU) 2026/269 shocks (data set {headSettings.IrShockDataSetId}), UFR stress {headSettings.UfrStressBps:0.##} bp, re-extrapolated from the stressed LLFR")
                    : "Not calculated (CalculateRegulatoryIrShocks is off in the curve data)"
            });
            // BuiltAtUtc comes from DateTime.UtcNow, so the literal Z suffix in this format is
            // accurate.
            outcome.Provenance.Add(new CurveBuildProvenanceItem
            {
                Key = "BuiltUtc",
                Value = outcome.BuiltAtUtc.ToString("yyyy-MM-ddTHH:mm:ssZ", System.Globalization.CultureInfo.InvariantCulture)
            });

            // The note lowers the first letter of the status to fit mid-sentence, so "Built" reads
            // "built", and reports the head currency's applied VA in basis points to two decimals.
            notes?.Add(ordered.Count == 1
                ? $"Solvency II curves built for {headSettings.Currency} " +
                  $"(run {headSettings.RunId} of {System.IO.Path.GetFileName(data.SourcePath)}): " +
                  $"{LowerFirst(outcome.Status)}, VA {headBuild.Va!.AppliedVaBps:0.##} bp."
                : $"Solvency II curves built for {string.Join(", ", built)} from " +
                  $"{System.IO.Path.GetFileName(data.SourcePath)}: {LowerFirst(outcome.Status)}; " +
                  $"{headSettings.Currency} VA {headBuild.Va!.AppliedVaBps:0.##} bp.");
            return outcome;
        }

        private static string LowerFirst(string text)
        {
            // Empty text is returned as it is; otherwise only the first character is lowered,
            // using the invariant culture.
            return text.Length == 0 ? text : char.ToLowerInvariant(text[0]) + text[1..];
        }

        private static string ParameterText(ResolvedCurveParameters p)
        {
            // Percentages use the invariant culture: a UfrDiscrete of 0.033 prints "3.30%", an
            // LlfrContinuous of 0.031234 prints "3.1234%", and an alpha of 0.1 prints "0.1".
            return string.Create(
                System.Globalization.CultureInfo.InvariantCulture,
                $"FSP {p.FspYears}Y, UFR {p.UfrDiscrete:0.00%}, LLFR {p.LlfrContinuous:0.0000%} (continuous), alpha {p.Alpha:0.####}");
        }

        private static string VaText(VaResult va, AlvirioCurveSettings settings)
        {
            // MacroVa is a rate scaled by 10000 to basis points, so 0.0012 prints "12 bp", while
            // CurrencyRcs stays a percentage; "; ApplyVA No" is appended only when the VA is not
            // applied.
            return string.Create(
                System.Globalization.CultureInfo.InvariantCulture,
                $"{va.AppliedVaBps:0.####} bp applied (currency RCS {va.CurrencyRcs:0.0000%}, CSSR {va.Cssr:0.####}, macro VA {va.MacroVa * 10000:0.####} bp; {settings.RcsMode} RCS, {settings.CssrMode} CSSR{(settings.ApplyVA ? string.Empty : "; ApplyVA No")})");
        }

        /// <summary>
        /// Maps one currency's engine output onto its classic <see cref="AlvirioCurveBuildSummary"/>
        /// — the parameters, VA, CSSR, RCS portfolios and curve tables — and appends that
        /// currency's curves to <see cref="CurveBuildOutcome.SolvencyIiCurves"/> with their
        /// source rows.
        /// </summary>
        private static AlvirioCurveBuildSummary AddSolvencyIiCurrency(
            CurveBuildOutcome outcome,
            AlvirioCurveSettings settings,
            AlvirioCurveBuild build,
            AlvirioCurveData package)
        {
            // The currency key is trimmed and upper-cased so the series match the keys used in
            // provenance and in the VA link.
            string currency = settings.Currency.Trim().ToUpperInvariant();
            string method = $"{SolvencyIiMethod} {SolvencyIiVersion}; run {settings.RunId}";
            string parameters = ParameterText(build.CurveParameters!);
            string vaText = string.Create(System.Globalization.CultureInfo.InvariantCulture, $"VA {build.Va!.AppliedVaBps:0.####} bp");
            // Base RFR and RFRVA series are always added; each AddSeries call also records one
            // source row naming the method, run and parameters.
            AddSeries(outcome, currency, CurveType.RFR, CurveScenario.Base, build.BaseRfr,
                $"{method}; basic risk-free curve; {parameters}");
            AddSeries(outcome, currency, CurveType.RFRVA, CurveScenario.Base, build.FinalVaCurve,
                $"{method}; risk-free curve with VA; {parameters}; {vaText}");
            // The four shocked series exist only when the build carries shocks; the shocked RFRVA
            // series reuse the base VA rather than a shocked one, as their source text states.
            if (build.InterestRateShocks is { } shocks)
            {
                string ufrStress = string.Create(System.Globalization.CultureInfo.InvariantCulture, $"UFR ±{settings.UfrStressBps:0.##} bp");
                AddSeries(outcome, currency, CurveType.RFR, CurveScenario.Up, shocks.UpBaseCurve,
                    $"{method}; regulatory up shock (Delegated Regulation (EU) 2026/269), {ufrStress}, re-extrapolated");
                AddSeries(outcome, currency, CurveType.RFR, CurveScenario.Down, shocks.DownBaseCurve,
                    $"{method}; regulatory down shock (Delegated Regulation (EU) 2026/269), {ufrStress}, re-extrapolated");
                AddSeries(outcome, currency, CurveType.RFRVA, CurveScenario.Up, shocks.UpVaCurve,
                    $"{method}; regulatory up shock with the base VA");
                AddSeries(outcome, currency, CurveType.RFRVA, CurveScenario.Down, shocks.DownVaCurve,
                    $"{method}; regulatory down shock with the base VA");
            }

            // The government and corporate weights of the currency-scope RCS portfolios.
            (double governmentWeight, double corporateWeight) = RcsCalculator.Weights(
                package, settings, ScopeType.Currency, build.RcsPortfolios);
            // The weights computed just above come from the currency-scope RCS portfolios. ToList
            // makes fresh lists, so the summary holds its own list instances; without shocks the
            // four shocked lists are empty rather than null, while the shock parameters stay null.
            return new AlvirioCurveBuildSummary
            {
                Settings = settings.Clone(),
                CurveParameters = build.CurveParameters!,
                Va = build.Va!,
                Cssr = build.Cssr!,
                RcsPortfolios = build.RcsPortfolios.ToList(),
                ResolvedModelBonds = build.ResolvedModelBonds.ToList(),
                BaseRfr = build.BaseRfr.ToList(),
                CssrCurve = build.CssrCurve.ToList(),
                FinalVaCurve = build.FinalVaCurve.ToList(),
                UpBaseCurve = build.InterestRateShocks?.UpBaseCurve.ToList() ?? new List<AlvirioCurvePoint>(),
                DownBaseCurve = build.InterestRateShocks?.DownBaseCurve.ToList() ?? new List<AlvirioCurvePoint>(),
                UpVaCurve = build.InterestRateShocks?.UpVaCurve.ToList() ?? new List<AlvirioCurvePoint>(),
                DownVaCurve = build.InterestRateShocks?.DownVaCurve.ToList() ?? new List<AlvirioCurvePoint>(),
                UpParameters = build.InterestRateShocks?.UpParameters,
                DownParameters = build.InterestRateShocks?.DownParameters,
                GovernmentWeight = governmentWeight,
                CorporateWeight = corporateWeight
            };
        }

        /// <summary>
        /// True when the curve data has market curves for the run's currency in its data set.
        /// </summary>
        public static bool HasSolvencyIiMarketData(AlvirioCurveData data, AlvirioCurveSettings settings)
        {
            // True when at least one MarketCurves row selected for the run's data set has the
            // run's currency, compared case-insensitively against the trimmed settings currency.
            return DataSelection.ByDataSet(data.MarketCurves, settings.CurveDataSetId, x => x.DataSetId,
                    x => x.Currency.Equals(settings.Currency.Trim(), System.StringComparison.OrdinalIgnoreCase))
                .Length != 0;
        }

        /// <summary>
        /// The data package the Solvency II build runs on — the curve data, or the curve data
        /// carrying the run's own market swap curve, as the run's market curve origin chooses.
        /// Null (with an issue) when neither has market rates for the currency.
        /// </summary>
        internal static AlvirioCurveData? SolvencyIiPackage(
            RunModel run,
            AlvirioCurveData data,
            AlvirioCurveSettings settings,
            AlvirioCurveBuildInputs inputs,
            List<CurveBuildIssue> issues,
            out string? market,
            out bool noMarketData)
        {
            // noMarketData is set true only on the path where neither source has rates; every
            // other null return carries an error issue instead.
            noMarketData = false;
            string currency = settings.Currency.Trim().ToUpperInvariant();
            bool hasMarketCurves = HasSolvencyIiMarketData(data, settings);
            // A run curve counts only with at least two usable tenors, the same minimum that
            // PackageFromRunMarketCurve demands.
            bool hasRunCurve = RunMarketCurve(run, currency).Count >= 2;
            // Origin Run picks the run curve whenever it exists; origin CurveData picks it only as
            // a fallback. Example: the data has EUR zeros and the run has a EUR swap curve, so Run
            // uses the run curve and CurveData uses the data; with no EUR zeros in the data, both
            // use the run curve.
            bool runChosen = inputs.MarketCurvesFrom == MarketCurveOrigin.Run
                ? hasRunCurve
                : !hasMarketCurves && hasRunCurve;
            // Neither source has rates: this is a warning, not an error, so the currency is
            // skipped while others may still build.
            if (!runChosen && !hasMarketCurves)
            {
                market = string.Empty;
                noMarketData = true;
                issues.Add(new CurveBuildIssue(
                    CurveBuildSeverity.Warning,
                    "NO_MARKET_DATA",
                    $"{currency} is not built: the curve data has no market zeros for {currency} (MarketCurves, data set {settings.CurveDataSetId}) "
                    + $"and the run has no {currency} market swap curve (Market tab).",
                    Location: "MarketCurves", RunId: settings.RunId));
                return null;
            }

            if (!runChosen)
            {
                // The run origin was asked for but the run has no curve, so the curve data is used
                // and an information issue says so.
                if (inputs.MarketCurvesFrom == MarketCurveOrigin.Run)
                {
                    issues.Add(new CurveBuildIssue(
                        CurveBuildSeverity.Information,
                        "RUN_MARKET_CURVE",
                        $"The run has no market swap curve for {currency} (Market tab, MarketSwap Base); the curve data's market zeros are used.",
                        Location: "Market", RunId: settings.RunId));
                }

                // On the data path the package is the curve data unchanged, and the market
                // description names its data set.
                market = $"Curve data workbook (data set {settings.CurveDataSetId})";
                return data;
            }

            // The reverse fallback: curve data was chosen but has no zeros for the currency, so
            // the run curve less the CRA is used and noted.
            if (inputs.MarketCurvesFrom == MarketCurveOrigin.CurveData)
            {
                issues.Add(new CurveBuildIssue(
                    CurveBuildSeverity.Information,
                    "RUN_MARKET_CURVE",
                    $"The curve data has no market zeros for {currency}; the run's {currency} market swap curve less {inputs.MarketCurveCraBps.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)} bp is used.",
                    Location: "MarketCurves", RunId: settings.RunId));
            }

            // Both run-curve paths end here; this can still return null with an error issue if the
            // run curve cannot be shaped.
            return PackageFromRunMarketCurve(run, data, settings, inputs, issues, out market);
        }

        /// <summary>True for exceptions a curve build may raise about data, maths or a model run.</summary>
        internal static bool IsBuildFailure(System.Exception ex)
        {
            // Used as an exception filter, so subclasses match too, such as ArgumentNullException,
            // DivideByZeroException and OverflowException; any other exception, including
            // OperationCanceledException from a cancelled ICS build, propagates to the caller.
            return ex is Ics.ModelException or System.InvalidOperationException or System.ArgumentException
                or System.ArithmeticException or System.IndexOutOfRangeException
                or System.Collections.Generic.KeyNotFoundException or System.IO.InvalidDataException
                or System.FormatException;
        }

        /// <summary>Appends one curve series to the outcome's Solvency II curves, with its source row.</summary>
        private static void AddSeries(CurveBuildOutcome outcome, string currency, CurveType type, CurveScenario scenario, IReadOnlyList<AlvirioCurvePoint> curve, string source)
        {
            // One CurvePoint per engine point, tagged with regime EUPostReform, the currency, type
            // and scenario; the discrete zero rate is stored as the rate.
            foreach (AlvirioCurvePoint point in curve)
            {
                outcome.SolvencyIiCurves.Add(new CurvePoint
                {
                    Regime = Regime.EUPostReform,
                    Currency = currency,
                    CurveType = type,
                    Scenario = scenario,
                    TenorYears = point.MaturityYears,
                    Rate = point.ZeroRateDiscrete
                });
            }

            // Exactly one source row is added per series, even when the curve has no points.
            outcome.SolvencyIiSources.Add(new CurveBuildSeriesSource
            {
                Regime = Regime.EUPostReform,
                Currency = currency,
                CurveType = type,
                Scenario = scenario,
                Source = source
            });
        }

        /// <summary>The run's Base market swap curve for a currency, as (tenor, rate) pairs in tenor order, preferring the points of the run's own regime.</summary>
        public static List<(double Tenor, double Rate)> RunMarketCurve(RunModel run, string currency)
        {
            // Keeps Base MarketSwap points of the currency, matched case-insensitively, with a
            // finite rate, a finite and positive tenor; points of any regime pass this first
            // filter.
            List<CurvePoint> curve = run.Curves.Where(p =>
                    p.CurveType == CurveType.MarketSwap && p.Scenario == CurveScenario.Base
                    && string.Equals(p.Currency, currency, System.StringComparison.OrdinalIgnoreCase)
                    && double.IsFinite(p.Rate) && double.IsFinite(p.TenorYears) && p.TenorYears > 0)
                .ToList();
            // If any point belongs to the run's own regime, only those are used; otherwise points
            // from other regimes stand in.
            List<CurvePoint> forRun = curve.Where(p => p.Regime == run.Regime).ToList();
            if (forRun.Count > 0)
            {
                curve = forRun;
            }

            // Duplicate tenors collapse to the last rate in the run's order, and the result is
            // sorted by tenor. Example: 10Y at 3.00%, then 10Y at 3.10%, plus 5Y at 2.50%, give
            // (5, 2.50%) and (10, 3.10%).
            return curve.GroupBy(p => p.TenorYears).Select(g => (g.Key, g.Last().Rate)).OrderBy(x => x.Key).ToList();
        }

        /// <summary>
        /// The curve data carrying the run's market swap curve for the currency, less the CRA,
        /// as annual zeros to the FSP with the LLFR inputs of the currency. Null (with an issue)
        /// unless the run has a swap curve for the currency and the data carries the FSP.
        /// </summary>
        internal static AlvirioCurveData? PackageFromRunMarketCurve(RunModel run, AlvirioCurveData data, AlvirioCurveSettings settings, AlvirioCurveBuildInputs inputs, List<CurveBuildIssue> issues, out string? description)
        {
            // description is assigned before any early return, so the out parameter is always set;
            // it is meaningful only when a package comes back.
            description = string.Empty;
            // A curve needs at least two tenors; fewer gives an error that tells the user to
            // switch the origin to CurveData or to add the curve.
            List<(double Tenor, double Rate)> curve = RunMarketCurve(run, settings.Currency);
            if (curve.Count < 2)
            {
                issues.Add(new CurveBuildIssue(
                    CurveBuildSeverity.Error, "RUN_MARKET_CURVE",
                    $"The run has no market swap curve for {settings.Currency} (Market tab, MarketSwap Base, at least two tenors) to build from; set AlvirioMarketCurvesFrom to CurveData or add the curve.",
                    Location: "Market", RunId: settings.RunId));
                return null;
            }

            // The currency's parameter row selected for the run's data set, taking the first match
            // if there are several.
            CurrencyParameterInput? parameters = DataSelection.ByDataSet(data.CurrencyParameters, settings.CurveDataSetId, x => x.DataSetId,
                    x => x.Currency.Equals(settings.Currency, System.StringComparison.OrdinalIgnoreCase))
                .FirstOrDefault();
            // In Override mode the run's FSP always wins; when the data has no row, one is built
            // from the settings' FSP, UFR and alpha, so an override works without a parameter row.
            if (settings.CurveParameterMode == CurveParameterMode.Override)
            {
                // The run's FSP wins over the data's.
                parameters = (parameters ?? new CurrencyParameterInput(
                    settings.CurveDataSetId, settings.Currency, settings.Currency, settings.FspYears, settings.UfrDiscrete, settings.Alpha))
                    with { FspYears = settings.FspYears };
            }

            // A missing row, or an FSP below one year, cannot place the curve, so both give the
            // same error and a null package.
            if (parameters is null || parameters.FspYears < 1)
            {
                issues.Add(new CurveBuildIssue(
                    CurveBuildSeverity.Error, "CURRENCY_PARAMETERS",
                    $"The curve data has no CurrencyParameters row for {settings.Currency} in data set '{settings.CurveDataSetId}' or GLOBAL; the FSP is needed to place the run's market curve.",
                    Location: "CurrencyParameters", RunId: settings.RunId));
                return null;
            }

            // LLFR component rows for the currency in the data set; the array may be empty and is
            // handed to FromCurve as it is.
            LlfrComponentInput[] llfr = DataSelection.ByDataSet(data.LlfrComponents, settings.CurveDataSetId, x => x.DataSetId,
                x => x.Currency.Equals(settings.Currency, System.StringComparison.OrdinalIgnoreCase));
            AlvirioMarketZeros zeros;
            try
            {
                // Converts the run's tenor-rate pairs, less the CRA in basis points, into annual
                // zeros up to the FSP together with the LLFR inputs; its model, format and
                // argument exceptions become an error issue and a null package.
                zeros = AlvirioMarketInputs.FromCurve(
                    settings.CurveDataSetId, settings.Currency, "ZeroAnnual",
                    curve.Select(p => (p.Tenor, p.Rate)).ToList(),
                    inputs.MarketCurveCraBps, parameters, llfr, "Market tab");
            }
            catch (System.Exception ex) when (ex is Ics.ModelException or System.FormatException or System.ArgumentException)
            {
                issues.Add(new CurveBuildIssue(CurveBuildSeverity.Error, "RUN_MARKET_CURVE", $"{settings.Currency}: {ex.Message}", Location: "Market", RunId: settings.RunId));
                return null;
            }

            // A curve ending before the FSP is still used, with a warning that carries FromCurve's
            // own description of the gap.
            if (zeros.EndsBeforeFsp is { } shortCurve)
            {
                issues.Add(new CurveBuildIssue(CurveBuildSeverity.Warning, "RUN_MARKET_CURVE_SHORT", $"{settings.Currency}: {shortCurve}", Location: "Market", RunId: settings.RunId));
            }

            // FromCurve's notes pass through as information issues, each prefixed with the
            // currency.
            foreach (string note in zeros.Notes)
            {
                issues.Add(new CurveBuildIssue(CurveBuildSeverity.Information, "RUN_MARKET_CURVE_DLT", $"{settings.Currency}: {note}", Location: "Market", RunId: settings.RunId));
            }

            // curve[^1] is the longest tenor because RunMarketCurve sorts ascending; five tenors
            // up to 50Y read "5 tenors to 50Y".
            description = string.Create(
                System.Globalization.CultureInfo.InvariantCulture,
                $"Run market swap curve ({settings.Currency}, {curve.Count} tenors to {curve[^1].Tenor:0.##}Y): {zeros.Method}; annual zeros to the FSP ({parameters.FspYears}Y) and the LLFR inputs");
            // Returns the curve data with this currency's market curves and LLFR inputs replaced
            // for the data set.
            return data.WithMarketCurves(settings.CurveDataSetId, settings.Currency, zeros.Market, zeros.Llfr);
        }

        /// <summary>
        /// Links each qualifying Solvency II summary of the outcome into the run's VA calculator
        /// inputs, one entry per currency.
        /// </summary>
        public static void LinkVolatilityAdjustment(RunModel run, CurveBuildOutcome outcome, List<string>? notes = null)
        {
            // Every summary with a VA is linked when it applies the VA, or when it is the only one.
            IReadOnlyList<AlvirioCurveBuildSummary> summaries = outcome.SolvencyIiSummaries;
            // A summary qualifies when it has a VA and either applies it or is the only summary.
            // Example: EUR with ApplyVA Yes and GBP with No links only EUR; a lone GBP summary
            // with ApplyVA No is still linked.
            foreach (AlvirioCurveBuildSummary summary in summaries.Where(
                s => s.Va is not null && (s.Settings.ApplyVA || summaries.Count == 1)).ToList())
            {
                LinkVolatilityAdjustment(run, outcome, summary, notes);
            }
        }

        private static void LinkVolatilityAdjustment(
            RunModel run, CurveBuildOutcome outcome, AlvirioCurveBuildSummary summary, List<string>? notes)
        {
            // A summary missing its VA or its settings is skipped without a note.
            if (summary.Va is null || summary.Settings is null)
            {
                return;
            }

            string currency = summary.Settings.Currency.Trim().ToUpperInvariant();
            // Finds the run's entry by trimmed currency, case-insensitively; only the first match
            // is refreshed, and any later entry for the same currency is left as it is.
            VolatilityAdjustmentInput? va = run.VolatilityAdjustments.FirstOrDefault(x =>
                string.Equals(x.Currency?.Trim(), currency, System.StringComparison.OrdinalIgnoreCase));
            bool added = va is null;
            if (va is null)
            {
                // A new entry starts with scenario mode DynamicT0Market; an existing entry keeps
                // its own scenario mode, since only the fields below are overwritten.
                va = new VolatilityAdjustmentInput { Currency = currency, ScenarioMode = "DynamicT0Market" };
                run.VolatilityAdjustments.Add(va);
            }

            // Without currency-scope RCS portfolios, the currency RCS stands as the corporate
            // spread with full corporate weight; otherwise the portfolios' spreads and risk
            // corrections go in with the summary's weights.
            RcsPortfolioResult? governmentRcs = summary.RcsPortfolios.FirstOrDefault(x => x.Scope == ScopeType.Currency && x.BondType == BondType.Government);
            // Only currency-scope portfolios are read here; portfolios of other scopes do not feed
            // the VA inputs.
            RcsPortfolioResult? corporateRcs = summary.RcsPortfolios.FirstOrDefault(x => x.Scope == ScopeType.Currency && x.BondType == BondType.Corporate);
            va.Enabled = true;
            va.FormulaMode = "Reform85Cssr";
            // Example of the no-portfolio path: a currency RCS of 0.0035 gives a corporate spread
            // of 35 bp at weight 1, with the government weight, spread and both risk corrections
            // at zero; a negative RCS is floored to 0 bp.
            if (governmentRcs is null && corporateRcs is null)
            {
                va.GovernmentWeight = 0;
                va.CorporateWeight = 1;
                va.GovernmentSpreadBp = 0;
                va.GovernmentRiskCorrectionBp = 0;
                va.CorporateSpreadBp = System.Math.Max(0, summary.Va.CurrencyRcs * 10000);
                va.CorporateRiskCorrectionBp = 0;
            }
            else
            {
                // With at least one portfolio, the summary's weights apply and each spread and
                // risk correction is converted to basis points and floored at zero; a missing side
                // contributes 0 bp.
                va.GovernmentWeight = summary.GovernmentWeight;
                va.CorporateWeight = summary.CorporateWeight;
                va.GovernmentSpreadBp = System.Math.Max(0, (governmentRcs?.Spread ?? 0) * 10000);
                va.GovernmentRiskCorrectionBp = System.Math.Max(0, (governmentRcs?.RiskCorrection ?? 0) * 10000);
                va.CorporateSpreadBp = System.Math.Max(0, (corporateRcs?.Spread ?? 0) * 10000);
                va.CorporateRiskCorrectionBp = System.Math.Max(0, (corporateRcs?.RiskCorrection ?? 0) * 10000);
            }

            // The CSSR is clamped into 0 to 1, so 1.2 becomes 1; the macro VA is converted to
            // basis points and floored at zero.
            va.CreditSpreadSensitivityRatio = System.Math.Clamp(summary.Va.Cssr, 0, 1);
            va.MacroVaBp = System.Math.Max(0, summary.Va.MacroVa * 10000);
            // The applied VA is already in basis points, so it is only floored at zero.
            va.BaseVaBp = System.Math.Max(0, summary.Va.AppliedVaBps);
            // Source and notes name the outcome's label, run, source file and build time, and each
            // refresh overwrites both.
            va.Source = $"{outcome.Label}; run {summary.Settings.RunId}; {outcome.SourceFile}";
            va.Notes = string.Create(
                System.Globalization.CultureInfo.InvariantCulture,
                $"Refreshed from the curve build ({outcome.BuiltAtUtc:yyyy-MM-dd HH:mm} UTC): {summary.Settings.RcsMode} RCS, {summary.Settings.CssrMode} CSSR, applied VA {summary.Va.AppliedVaBps:0.##} bp.");
            // The note says whether the entry was added or refreshed and quotes the values after
            // flooring and clamping.
            notes?.Add($"{currency} VA inputs {(added ? "added" : "refreshed")} from the curve build: base VA {va.BaseVaBp:0.##} bp, CSSR {va.CreditSpreadSensitivityRatio:0.####}, government/corporate weights {va.GovernmentWeight:0.###}/{va.CorporateWeight:0.###}.");
        }

        /// <summary>
        /// Rebuilds the run's Solvency II curves for a key-rate scenario — one bucket, or the
        /// whole curve when no bucket is given — shocked by the given basis points, on the
        /// settings of the named currency (the head currency when none). Null when the run has
        /// no sound Solvency II build.
        /// </summary>
        public static AlvirioScenarioRebuild? SolvencyIiScenario(RunModel run, string scenarioName, KeyRateBucketInput? bucket, double shockBps, string? currency = null)
        {
            // Needs a stored Solvency II build with data and an error-free result; otherwise this
            // returns null rather than throwing.
            System.ArgumentNullException.ThrowIfNull(run);
            if (run.CurveBuild?.SolvencyII is not { Data: not null, Result: { HasErrors: false } outcome } inputs)
            {
                return null;
            }

            // No currency means the head summary; a named currency goes through SolvencyIiFor, and
            // one without a summary gives null.
            AlvirioCurveBuildSummary? selectedSummary = currency is null ? outcome.SolvencyIi : outcome.SolvencyIiFor(currency);
            AlvirioCurveSettings? settings = selectedSummary?.Settings;
            if (settings is null)
            {
                return null;
            }

            // One builder serves both the unshocked base build, when it is not cached, and the
            // scenario build below.
            AlvirioCurveBuilder builder = new();
            (AlvirioCurveData? baseData, AlvirioCurveBuild? baseBuild) = UnshockedRebuild(run, inputs, settings, builder);
            // The base is rebuilt from the current run and data rather than taken from the stored
            // summary, so a base that now fails gives null.
            if (baseData is null || baseBuild is null || baseBuild.HasErrors)
            {
                return null;
            }

            // The run's own bucket definitions, in run order, are passed along with the chosen
            // bucket.
            List<KeyRateBucketDefinition> buckets = KeyRateBuckets(run);
            // No bucket means a whole-curve shock named after the scenario; otherwise the run's
            // definition of the same name, matched case-insensitively, is preferred because it
            // carries its sort order, and a bucket not found there is converted directly and has
            // none.
            KeyRateBucketDefinition bucketDefinition = bucket is null
                ? AlvirioKeyRateShocks.Total(scenarioName)
                : buckets.FirstOrDefault(d => d.ScenarioName.Equals(bucket.Name, System.StringComparison.OrdinalIgnoreCase))
                    ?? ToDefinition(bucket);
            // The result bundles the settings and the unshocked base build with the shocked build.
            return new AlvirioScenarioRebuild(settings, baseBuild, builder.BuildScenario(baseData, settings, baseBuild, bucketDefinition, shockBps, buckets));
        }

        /// <summary>The data package the (unshocked) build runs on, reusing the cached base build between scenarios and tables.</summary>
        private static (AlvirioCurveData? Data, AlvirioCurveBuild? Build) UnshockedRebuild(
            RunModel run, AlvirioCurveBuildInputs inputs, AlvirioCurveSettings settings, AlvirioCurveBuilder builder)
        {
            // The fingerprint captures the run-side inputs that shape the package: currency,
            // origin, CRA and every run curve point, with round-trip "R" formatting so any change
            // in a double changes the key.
            string marketFingerprint = settings.Currency + "|" + inputs.MarketCurvesFrom + "|"
                + inputs.MarketCurveCraBps.ToString("R", System.Globalization.CultureInfo.InvariantCulture) + "|"
                + string.Join(";", RunMarketCurve(run, settings.Currency)
                    .Select(p => p.Tenor.ToString("R", System.Globalization.CultureInfo.InvariantCulture) + "=" + p.Rate.ToString("R", System.Globalization.CultureInfo.InvariantCulture)));
            // Data and result are read once and used both for the cache check and for the stored
            // entry, so an entry is tied to the pair it was built from.
            AlvirioCurveData? data = inputs.Data;
            CurveBuildOutcome? outcome = inputs.Result;
            string currencyKey = settings.Currency.Trim().ToUpperInvariant();
            // The gate guards only the dictionary lookup and store; the build runs outside the
            // lock, so two callers that miss at once may each build, and the later store replaces
            // the earlier one.
            lock (inputs.RebuildCacheGate)
            {
                // A hit needs the same currency key, the same data and result as compared by ==,
                // and an identical fingerprint; a new stored build or a changed run curve forces a
                // rebuild.
                if (inputs.RebuildCaches.TryGetValue(currencyKey, out AlvirioScenarioBaseCache? cache)
                    && cache.Data == data && cache.Result == outcome && cache.MarketFingerprint == marketFingerprint)
                {
                    return (cache.Package, cache.Base);
                }
            }

            // Issues from this rebuild go into a throwaway list and both out values are discarded;
            // only the package matters here.
            AlvirioCurveData? package = SolvencyIiPackage(run, data!, settings, inputs, [], out _, out _);
            if (package is null)
            {
                return (null, null);
            }

            // Errors are not checked at this point, so a base with errors is still cached; the
            // caller then rejects it and returns null.
            AlvirioCurveBuild baseBuild = builder.Build(package, settings);
            lock (inputs.RebuildCacheGate)
            {
                inputs.RebuildCaches[currencyKey] = new AlvirioScenarioBaseCache(data, outcome, marketFingerprint, package, baseBuild);
            }

            return (package, baseBuild);
        }

        /// <summary>The run's key-rate bucket inputs as bucket definitions, in steps of 10 in the run's order.</summary>
        public static List<KeyRateBucketDefinition> KeyRateBuckets(RunModel run)
        {
            // Sort orders step by 10 in the run's order, so three buckets get 10, 20 and 30.
            List<KeyRateBucketDefinition> buckets = [];
            int order = 10;
            foreach (KeyRateBucketInput bucket in run.KeyRateBuckets)
            {
                KeyRateBucketDefinition definition = ToDefinition(bucket);
                definition.SortOrder = order;
                order += 10;
                buckets.Add(definition);
            }

            return buckets;
        }

        private static KeyRateBucketDefinition ToDefinition(KeyRateBucketInput bucket)
        {
            // Each run bucket is half-open from FromYears; a ToYears of 199.999 or more means no
            // upper bound, so 30 to 200 becomes open-ended from 30, while 10 to 30 keeps 30.
            return new KeyRateBucketDefinition
            {
                BucketSet = "Run",
                ScenarioName = bucket.Name,
                LowerYear = bucket.FromYears,
                UpperYear = bucket.ToYears >= 199.999 ? null : bucket.ToYears,
                HalfOpen = true
            };
        }

        /// <summary>
        /// Builds one alternative basis's curves on the same package as the main ICS build, under
        /// that basis's rules, and appends them to the ICS curves; any failure leaves the basis on
        /// the ICS curves with a warning.
        /// </summary>
        private static void AddBasisCurves(CurveBuildOutcome outcome, IcsCurveData package, IcsCurveRules rules, IcsBasis basis, System.Threading.CancellationToken cancellation)
        {
            // Provenance key per basis: id "ESR" gives JapanEsrCurves, "KICS" gives
            // KoreaKicsCurves, and any other id gives the id plus "Curves".
            string provenanceKey = basis.Id == "ESR" ? "JapanEsrCurves" : basis.Id == "KICS" ? "KoreaKicsCurves" : basis.Id + "Curves";
            // A basis that cannot be built is reported as a warning, not an error, together with a
            // provenance row saying the basis uses the ICS curves.
            void NotBuilt(string reason)
            {
                outcome.Issues.Add(new CurveBuildIssue(CurveBuildSeverity.Warning, basis.Id + "_CURVES",
                    $"The {basis.Name} curves were not built ({reason}); {basis.Name} uses the ICS curves.",
                    basis.Name));
                outcome.Provenance.Add(new CurveBuildProvenanceItem { Key = provenanceKey, Value = "Not built: " + basis.Name + " uses the ICS curves" });
            }

            IcsCurveBuild build;
            try
            {
                // No progress reporter for a basis build; the cancellation token still passes
                // through, and a cancellation is not a build failure, so it is not caught here.
                build = new IcsCurveBuilder().Build(package, null, rules, cancellation);
            }
            catch (System.Exception ex) when (IsBuildFailure(ex))
            {
                NotBuilt(ex.Message);
                return;
            }

            // A build with errors is reported through its first error's message, or through its
            // status when no issue is marked as an error.
            if (build.HasErrors)
            {
                NotBuilt(build.Issues.FirstOrDefault(i => i.IsError)?.Message ?? build.Status);
                return;
            }

            // The build's remaining check notes, re-introduced with the basis in the location.
            foreach (CurveBuildIssue note in build.Issues.Where(i => !i.IsError && i.Code is not ("ILLUSTRATIVE" or "VALIDATION_REQUIRED")))
            {
                // Non-error issues are copied with the basis name prefixed to their location, so
                // "Currencies" becomes the basis name plus ": Currencies", and an empty location
                // becomes the basis name alone; ILLUSTRATIVE and VALIDATION_REQUIRED notes are
                // dropped.
                outcome.Issues.Add(note with { Location = note.Location.Length == 0 ? basis.Name : basis.Name + ": " + note.Location });
            }

            // Each point is tagged with the basis id and its source prefixed with the basis name,
            // so basis curves can be told apart from the ICS curves they join.
            List<IcsCurvePoint> curves = IcsCurveMapping.ToCurvePoints(build);
            foreach (IcsCurvePoint curve in curves)
            {
                curve.Basis = basis.Id;
                curve.Source = basis.Name + " curve rules; " + curve.Source;
            }

            outcome.IcsCurves.AddRange(curves);
            // Counts distinct curves by currency, type, bucket and curve set, not points, and
            // names the rules used.
            outcome.Provenance.Add(new CurveBuildProvenanceItem { Key = provenanceKey, Value = $"{curves.Select(c => (c.Currency, c.CurveType, c.Bucket, c.CurveSetId)).Distinct().Count()} curve(s) on the {basis.Name} rules ({rules.Description})" });
        }

        /// <summary>
        /// Builds the run's ICS curves from the auditable curve data package and stores
        /// the summary on the run. Null when the run carries no curve data.
        /// </summary>
        public static CurveBuildOutcome? BuildIcs(RunModel run, List<string>? notes = null, System.IProgress<CalculationProgress>? progress = null, System.Threading.CancellationToken cancellation = default)
        {
            // Same contract as the Solvency II run overload: no data returns null and leaves the
            // stored Result as it was; otherwise the outcome is stored on the inputs.
            System.ArgumentNullException.ThrowIfNull(run);
            RunModel local = run;
            IcsCurveBuildInputs inputs = local.CurveBuild.Ics;
            if (inputs.Data is null || inputs.Data.IsEmpty)
            {
                return null;
            }

            // Progress and cancellation pass through to the package overload.
            CurveBuildOutcome outcome = BuildIcs(local, inputs.Data, inputs, notes, progress, cancellation);
            inputs.Result = outcome;
            return outcome;
        }

        /// <summary>
        /// Builds and returns the run's ICS curves from the auditable curve data package.
        /// </summary>
        public static CurveBuildOutcome BuildIcs(
            RunModel run,
            IcsCurveData data,
            IcsCurveBuildInputs inputs,
            List<string>? notes = null,
            System.IProgress<CalculationProgress>? progress = null,
            System.Threading.CancellationToken cancellation = default)
        {
            // This overload does not store the outcome; it builds from the given package, after
            // merging in the run's market quotes where the origin calls for it.
            System.ArgumentNullException.ThrowIfNull(run);
            System.ArgumentNullException.ThrowIfNull(data);
            System.ArgumentNullException.ThrowIfNull(inputs);
            RunModel local = run;

            CurveBuildOutcome outcome = new()
            {
                Regime = CurveBuildRegime.Ics,
                BuiltAtUtc = System.DateTime.UtcNow,
                Version = IcsVersion
            };
            // The header rows come first; the run fields are read from the package's Run data with
            // empty defaults, so a missing field gives an empty value.
            outcome.Provenance.Add(new CurveBuildProvenanceItem { Key = "Method", Value = IcsMethod });
            outcome.Provenance.Add(new CurveBuildProvenanceItem { Key = "Version", Value = IcsVersion });
            outcome.Provenance.Add(new CurveBuildProvenanceItem { Key = "EngineVersion", Value = "2.2.1-native-csharp" });
            outcome.Provenance.Add(new CurveBuildProvenanceItem { Key = "SourceFile", Value = System.IO.Path.GetFileName(data.SourcePath) });
            outcome.Provenance.Add(new CurveBuildProvenanceItem { Key = "SourcePath", Value = data.SourcePath });
            outcome.Provenance.Add(new CurveBuildProvenanceItem { Key = "SourceSha256", Value = data.SourceSha256 });
            outcome.Provenance.Add(new CurveBuildProvenanceItem { Key = "RunId", Value = data.Run.S("id", "") });
            outcome.Provenance.Add(new CurveBuildProvenanceItem { Key = "ValuationDate", Value = data.Run.S("valuationDate", "") });
            outcome.Provenance.Add(new CurveBuildProvenanceItem { Key = "ReportingCurrency", Value = data.Run.S("reportingCurrency", "") });
            outcome.Provenance.Add(new CurveBuildProvenanceItem { Key = "Mode", Value = data.Run.S("mode", "") });
            // An InterestRateCapital capability is recorded as an explanatory text saying the
            // package's capital is not built here; any other capability is recorded as it stands.
            outcome.Provenance.Add(new CurveBuildProvenanceItem { Key = "Capability", Value = data.Run.S("capability", "") == "InterestRateCapital" ? "PortfolioCurves (the capital of the curve data is not built; SCR Calculator values its own items)" : data.Run.S("capability", "") });

            // MarketQuotes come from the run's market swap curves (Base scenario) when the run is
            // the chosen origin, used as annual-effective zeros through each currency's last
            // observed term; otherwise from the curve data, with the run's curves only for
            // controlled currencies the curve data does not quote.
            IcsCurveData package = data;
            // Warnings from merging run quotes are gathered here and turned into issues after the
            // origin branch; notBuilt gathers currencies dropped for lack of quotes.
            List<string> notes_ = [];
            List<string> notBuilt = [];
            IcsCurveBuild build;
            Dictionary<string, List<ModelRow>> tables;
            List<string> built, curveSets;
            try
            {
                // Run quotes are Base MarketSwap points of the run's regime with a finite rate and
                // a finite, positive tenor, as (upper-cased currency, tenor, rate).
                System.Collections.Generic.List<(string, double, double)> runCurves = run.Curves
                    .Where(p => p.CurveType == CurveType.MarketSwap && p.Scenario == CurveScenario.Base
                        && p.Regime == run.Regime
                        && double.IsFinite(p.Rate) && double.IsFinite(p.TenorYears) && p.TenorYears > 0)
                    .Select(p => (p.Currency.Trim().ToUpperInvariant(), p.TenorYears, p.Rate)).ToList();
                // Without curves of the run's regime, every market swap curve of the run is used.
                if (runCurves.Count == 0)
                {
                    // When the run's regime has no such points, points of every regime are taken,
                    // so the run can still supply quotes.
                    runCurves = run.Curves
                        .Where(p => p.CurveType == CurveType.MarketSwap && p.Scenario == CurveScenario.Base
                            && double.IsFinite(p.Rate) && p.TenorYears > 0)
                        .Select(p => (p.Currency.Trim().ToUpperInvariant(), p.TenorYears, p.Rate)).ToList();
                }

                // Run origin: the run's quotes are merged into the package, with the package's own
                // quotes kept where the run has none, as the provenance row states.
                if (inputs.MarketCurvesFrom == MarketCurveOrigin.Run)
                {
                    package = IcsCurveMapping.WithMarketQuotes(package, runCurves, notes_);
                    outcome.Provenance.Add(new CurveBuildProvenanceItem { Key = "MarketQuotes", Value = "Run market swap curves (Base) as annual-effective zero rates through each currency's last observed term; the curve data's quotes where the run has none" });
                }
                else
                {
                    // The run's market swap curve stands only where the curve data has no quotes
                    // for a controlled currency.
                    HashSet<string> quoted = package.Rows("market").Select(q => q.S("currency", "").Trim().ToUpperInvariant()).ToHashSet(System.StringComparer.OrdinalIgnoreCase);
                    // Controlled currencies are those listed in the package's currencies table;
                    // quoted currencies are those with at least one market row.
                    HashSet<string> controlled = package.Rows("currencies").Select(c => c.S("currency", "").Trim().ToUpperInvariant()).ToHashSet(System.StringComparer.OrdinalIgnoreCase);
                    // Only run quotes for controlled currencies the package does not quote at all
                    // are merged; a currency with even one package quote keeps those alone.
                    List<(string, double, double)> unquoted = runCurves.Where(x => controlled.Contains(x.Item1) && !quoted.Contains(x.Item1)).ToList();
                    List<string> usedRun = [];
                    if (unquoted.Count > 0)
                    {
                        package = IcsCurveMapping.WithMarketQuotes(package, unquoted, []);
                        // usedRun is read back from the merged market rows, so it lists only the
                        // currencies that actually gained quotes, sorted ordinally; warnings from
                        // this merge go to a throwaway list.
                        usedRun = package.Rows("market").Select(q => q.S("currency", "").Trim().ToUpperInvariant()).Where(c => !quoted.Contains(c)).Distinct(System.StringComparer.OrdinalIgnoreCase).OrderBy(x => x, System.StringComparer.Ordinal).ToList();
                        foreach (string c in usedRun)
                        {
                            outcome.Issues.Add(new CurveBuildIssue(CurveBuildSeverity.Information, "RUN_MARKET_CURVE",
                                c + ": the curve data has no market quotes; the run's " + c + " market swap curve (to the last observed term, less the CRA of the Currencies row) is used.",
                                "MarketQuotes", c));
                        }
                    }

                    outcome.Provenance.Add(new CurveBuildProvenanceItem { Key = "MarketQuotes", Value = "Curve data workbook (MarketQuotes)" + (usedRun.Count == 0 ? string.Empty : "; the run's market swap curves for " + string.Join(", ", usedRun)) });
                }

                // Warnings from the run-origin merge become warning issues located at Market.
                foreach (string note in notes_)
                {
                    outcome.Issues.Add(new CurveBuildIssue(CurveBuildSeverity.Warning, "RUN_MARKET_CURVE", note, "Market"));
                }

                // A controlled currency without market quotes has nothing to build from — its
                // rows are dropped (with a stated reason) and the other currencies still build.
                package = IcsCurveMapping.WithoutUnquotedCurrencies(package, outcome.Issues, notBuilt);
                // The NotBuilt row is added here, so it stays on the outcome even if the build
                // later fails.
                if (notBuilt.Count > 0)
                {
                    outcome.Provenance.Add(new CurveBuildProvenanceItem { Key = "NotBuilt", Value = string.Join(", ", notBuilt) + " (no market rates)" });
                }

                // Only when currencies were dropped and none remain is this a "no market rates"
                // outcome; a package with no currencies from the start still goes to the builder.
                if (package.Rows("currencies").Count == 0 && notBuilt.Count > 0)
                {
                    outcome.Status = "Not built — no market rates";
                    outcome.IcsCurves = [];
                    outcome.Provenance.Add(new CurveBuildProvenanceItem { Key = "Curves", Value = "None (no currency had market rates)" });
                    notes?.Add($"ICS curves not built from {System.IO.Path.GetFileName(data.SourcePath)}: no currency has market rates.");
                    return outcome;
                }

                // The main build receives the progress reporter and no basis rules (null); its
                // tables and hashes feed the ICS summary below.
                build = new IcsCurveBuilder().Build(package, progress, null, cancellation);
                outcome.Issues.AddRange(build.Issues);
                // A Currencies row whose source starts with "Placeholder", case-insensitively,
                // still builds but draws a warning to confirm its controls.
                foreach (ModelRow currency in package.Rows("currencies").Where(c => c.S("source", "").StartsWith("Placeholder", System.StringComparison.OrdinalIgnoreCase)))
                {
                    outcome.Issues.Add(new CurveBuildIssue(CurveBuildSeverity.Warning, "PLACEHOLDER_CONTROLS", currency.S("currency", "") + ": its Currencies row is a placeholder (LOT, LTFR, CRA and the IR process); confirm them.", "Currencies", currency.S("currency", "")));
                }

                // The "not built" suffix is appended only when the build has no errors, so a
                // failing build's status stands alone.
                outcome.Status = build.Status + (notBuilt.Count > 0 && !build.HasErrors ? " (not built: " + string.Join(", ", notBuilt) + ")" : string.Empty);
                // A build with errors leaves no ICS curves, and the basis builds below are skipped
                // too.
                outcome.IcsCurves = build.HasErrors ? [] : IcsCurveMapping.ToCurvePoints(build);
                // Japan ESR and Korea K-ICS curves are added only when the run asks for them; each
                // builds on its own and can fail without affecting the other.
                if (!build.HasErrors && (run.RegulatoryCalculations?.JapanEsr ?? false))
                {
                    AddBasisCurves(outcome, package, IcsCurveRules.JapanEsr, IcsBasis.JapanEsr, cancellation);
                }

                if (!build.HasErrors && (run.RegulatoryCalculations?.KoreaKics ?? false))
                {
                    AddBasisCurves(outcome, package, IcsCurveRules.KoreaKics, IcsBasis.KoreaKics, cancellation);
                }
            }
            catch (System.Exception ex) when (IsBuildFailure(ex))
            {
                // A ModelException contributes its own code and location; any other accepted
                // exception uses CALCULATION. The early return leaves the outcome without an ICS
                // summary or hashes.
                outcome.Issues.Add(new CurveBuildIssue(CurveBuildSeverity.Error, ex is ModelException me ? me.Code : "CALCULATION", ex.Message,
                    Location: ex is ModelException me2 ? me2.Location : string.Empty));
                outcome.Status = "Not built — see the checks";
                outcome.IcsCurves = [];
                notes?.Add($"ICS curves not built from {System.IO.Path.GetFileName(data.SourcePath)}: {ex.Message}");
                return outcome;
            }

            // The SensitivityCurves table is left out; the other tables are copied into a new
            // dictionary keyed ordinally.
            tables = build.Tables.Where(t => t.Key != "SensitivityCurves").ToDictionary(t => t.Key, t => t.Value, System.StringComparer.Ordinal);
            if (!build.HasErrors && build.Curves.Count > 0)
            {
                // For a clean build, a CurvePoints table is added or replaced with one row per
                // engine curve point; segment, LOT and CP are stored as doubles.
                tables["CurvePoints"] = build.Curves.Select(c => ModelRow.Of(
                    ("curveId", c.CurveId), ("currency", c.Currency), ("portfolioId", c.PortfolioId),
                    ("bucket", c.Bucket), ("scenario", c.Scenario), ("time", c.Time), ("segment", (double)c.Segment),
                    ("spotAnnual", c.SpotAnnual), ("spotContinuous", c.SpotContinuous), ("discountFactor", c.DiscountFactor),
                    ("forwardContinuous", c.ForwardContinuous), ("forwardAnnual", c.ForwardAnnual), ("adjustmentBps", c.AdjustmentBps),
                    ("lot", (double)c.Lot), ("cp", (double)c.Cp), ("longTermTarget", c.LongTermTarget), ("alpha", c.Alpha))).ToList();
            }

            // The summary is written even for a build with errors, carrying its hashes and
            // whatever tables it produced.
            outcome.Ics = new IcsCurveBuildSummary
            {
                RunId = data.Run.S("id", ""),
                Mode = data.Run.S("mode", ""),
                Capability = data.Run.S("capability", ""),
                ReportingCurrency = data.Run.S("reportingCurrency", ""),
                InputHash = build.InputHash,
                CurveHash = build.CurveHash,
                Tables = tables
            };
            outcome.Provenance.Add(new CurveBuildProvenanceItem { Key = "InputHash", Value = build.InputHash });
            outcome.Provenance.Add(new CurveBuildProvenanceItem { Key = "CurveHash", Value = build.CurveHash });
            // Built currencies come from the mapped curves, basis curves included, distinct and
            // sorted ordinally; curve sets skip empty ids.
            built = outcome.IcsCurves.Select(c => c.Currency).Distinct(System.StringComparer.Ordinal).OrderBy(x => x, System.StringComparer.Ordinal).ToList();
            curveSets = outcome.IcsCurves.Select(c => c.CurveSetId).Where(s => s.Length > 0).Distinct(System.StringComparer.Ordinal).OrderBy(x => x, System.StringComparer.Ordinal).ToList();
            // The count is limited to curves whose basis IcsBasis.IsIcsCurve accepts, while basis
            // curves are counted in their own rows by AddBasisCurves.
            outcome.Provenance.Add(new CurveBuildProvenanceItem
            {
                Key = "Curves",
                Value = build.HasErrors ? "None (the build did not complete)" : $"{outcome.IcsCurves.Where(c => IcsBasis.IsIcsCurve(c.Basis)).Select(c => (c.Currency, c.CurveType, c.Bucket, c.CurveSetId)).Distinct().Count()} curve(s) for {string.Join(", ", built)}" + (curveSets.Count == 0 ? string.Empty : "; curve sets " + string.Join(", ", curveSets))
            });
            // Requested and effective buckets per portfolio are summarised only when the build has
            // a non-empty BucketAssessment table.
            if (build.Tables.TryGetValue("BucketAssessment", out List<ModelRow>? portfolios) && portfolios.Count > 0)
            {
                outcome.Provenance.Add(new CurveBuildProvenanceItem { Key = "Portfolios", Value = string.Join("; ", portfolios.Select(a => $"{a.S("portfolioId", "")}: {a.S("requested", "")} requested, {a.S("effective", "")} effective")) });
            }

            outcome.Provenance.Add(new CurveBuildProvenanceItem { Key = "BuiltUtc", Value = outcome.BuiltAtUtc.ToString("yyyy-MM-ddTHH:mm:ssZ", System.Globalization.CultureInfo.InvariantCulture) });
            // With errors the note ends after the status; otherwise it adds the currency count and
            // any curve sets.
            notes?.Add($"ICS curves built from {System.IO.Path.GetFileName(data.SourcePath)}: {outcome.Status}" + (build.HasErrors ? string.Empty : $"; {built.Count} currency(ies)" + (curveSets.Count == 0 ? string.Empty : ", curve sets " + string.Join(", ", curveSets))) + ".");
            return outcome;
        }

        /// <summary>The method label for a curve-builder regime.</summary>
        public static string MethodOf(CurveBuildRegime regime)
        {
            // Any regime not listed, NAIC included, falls to the NAIC label, so a new regime value
            // needs its own arm here.
            return regime switch
            {
                CurveBuildRegime.SolvencyII => SolvencyIiMethod,
                CurveBuildRegime.Ics => IcsMethod,
                CurveBuildRegime.Bermuda => BermudaMethod,
                CurveBuildRegime.Licat => LicatMethod,
                CurveBuildRegime.Mct => MctMethod,
                CurveBuildRegime.Cross => CrossMethod,
                CurveBuildRegime.Lagic => LagicMethod,
                CurveBuildRegime.HkRbc => HkRbcMethod,
                CurveBuildRegime.SgRbc => SgRbcMethod,
                CurveBuildRegime.Sst => SstMethod,
                CurveBuildRegime.Sam => SamMethod,
                _ => NaicMethod
            };
        }

        /// <summary>
        /// Builds a curve-builder regime's curves from its input data and records the
        /// outcome on the run. Solvency II, ICS and the regulatory regimes build from their
        /// own input packages.
        /// </summary>
        public static CurveBuildOutcome? Build(RunModel run, CurveBuildRegime regime, List<string>? notes = null)
        {
            // Solvency II and ICS go to their own run-level builders, ICS without progress or
            // cancellation; every other regime goes through BuildRegulatory.
            if (regime == CurveBuildRegime.SolvencyII)
            {
                return BuildSolvencyIi(run, notes);
            }

            if (regime == CurveBuildRegime.Ics)
            {
                return BuildIcs(run, notes);
            }

            return BuildRegulatory(run, regime, notes);
        }

        /// <summary>
        /// Builds a regulatory regime's curves from its regulatory curve data and records the
        /// outcome in the regime's build inputs. Null when the regime has no curve data.
        /// </summary>
        public static CurveBuildOutcome? BuildRegulatory(RunModel run, CurveBuildRegime regime, List<string>? notes = null)
        {
            System.ArgumentNullException.ThrowIfNull(run);
            RunModel local = run;
            // A regime without regulatory inputs is a caller error and throws ArgumentException; a
            // regime with inputs but no data returns null.
            RegulatoryCurveBuildInputs inputs = local.CurveBuild.Regulatory(regime)
                ?? throw new System.ArgumentException($"{regime} is not built from the regulatory curve data.", nameof(regime));
            if (!inputs.HasData)
            {
                return null;
            }

            // The "!" relies on HasData having passed; the outcome is then stored as the regime's
            // Result.
            CurveBuildOutcome outcome = BuildRegulatory(local, inputs.Data!, inputs, notes);
            inputs.Result = outcome;
            return outcome;
        }

        /// <summary>
        /// Builds one regulatory regime's outcome from the given data and inputs without storing
        /// it; accepted exceptions come back as an error issue and a status.
        /// </summary>
        public static CurveBuildOutcome BuildRegulatory(RunModel run, RegulatoryCurveData data, RegulatoryCurveBuildInputs inputs, List<string>? notes = null)
        {
            System.ArgumentNullException.ThrowIfNull(run);
            System.ArgumentNullException.ThrowIfNull(data);
            System.ArgumentNullException.ThrowIfNull(inputs);
            RunModel local = run;
            // The regime is taken from the inputs, so this overload builds whatever regime the
            // inputs belong to.
            CurveBuildRegime regime = inputs.Regime;
            string method = MethodOf(regime);
            CurveBuildOutcome outcome = new()
            {
                Regime = regime,
                BuiltAtUtc = System.DateTime.UtcNow,
                Version = RegulatoryVersion
            };
            // Prov, the local function at the end, appends a provenance row to this outcome; the
            // header rows go first, so every outcome, failed or not, names its source.
            Prov("Method", method);
            Prov("Version", RegulatoryVersion);
            Prov("SchemaVersion", data.SchemaVersion);
            Prov("SourceFile", System.IO.Path.GetFileName(data.SourcePath));
            Prov("SourcePath", data.SourcePath);
            Prov("SourceSha256", data.SourceSha256);
            // The Name row is added only when the name is non-empty; the valuation date row is
            // always added, empty when the data has no date.
            if (data.Name.Length > 0)
            {
                Prov("Name", data.Name);
            }

            Prov("ValuationDate", data.ValuationDate?.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty);
            Prov("Mode", data.Mode);
            // Either schema string is accepted, case-insensitively; any other gives a warning, but
            // the build still runs.
            if (!data.SchemaVersion.Equals("SCR-REGCURVES-1.0", System.StringComparison.OrdinalIgnoreCase)
                && !data.SchemaVersion.Equals("SCR-CURVEDATA-1.0", System.StringComparison.OrdinalIgnoreCase))
            {
                outcome.Issues.Add(new CurveBuildIssue(
                    CurveBuildSeverity.Warning, "SCHEMA",
                    $"The curve data declares schema '{data.SchemaVersion}'; this build reads SCR-REGCURVES-1.0.",
                    Location: "Manifest"));
            }

            // Bermuda states where its market curves come from.
            if (regime == CurveBuildRegime.Bermuda && inputs is BermudaCurveBuildInputs { } bermuda)
            {
                // Only Bermuda records its market-curve origin here; with Run origin, the run's
                // curves less the Bermuda CRA are preferred, with the data's curves as the
                // fallback.
                Prov("MarketCurves", inputs.MarketCurvesFrom == MarketCurveOrigin.Run
                    ? string.Create(
                        System.Globalization.CultureInfo.InvariantCulture,
                        $"This run's market swap curves (Base) less {bermuda.MarketCurveCraBps:0.##} bp, where the run has one; else the curve data's market curves")
                    : "Curve data workbook (MarketCurves), less each row's CraBps");
            }

            // A build failure is recorded as an issue rather than thrown.
            RegulatoryCurveBuild build;
            try
            {
                // Dispatches to the regime's builder; only Bermuda, C-ROSS and SAM see the run,
                // Bermuda for its curves and the other two for its valuation date. Bermuda's CRA
                // falls back to 10 bp when the inputs are not Bermuda inputs. An unsupported
                // regime throws ArgumentException, which the filter below records as an error
                // issue.
                build = regime switch
                {
                    CurveBuildRegime.Bermuda => BermudaRegulatoryCurveBuilder.Build(data, local, inputs.MarketCurvesFrom, (inputs as BermudaCurveBuildInputs)?.MarketCurveCraBps ?? 10),
                    CurveBuildRegime.Licat => LicatRegulatoryCurveBuilder.Build(data),
                    CurveBuildRegime.Mct => MctRegulatoryCurveBuilder.Build(data),
                    CurveBuildRegime.Naic => NaicRegulatoryCurveBuilder.Build(data),
                    CurveBuildRegime.Cross => CrossRegulatoryCurveBuilder.Build(data, local.ValuationDate),
                    CurveBuildRegime.Lagic => LagicRegulatoryCurveBuilder.Build(data),
                    CurveBuildRegime.HkRbc => HkRbcRegulatoryCurveBuilder.Build(data),
                    CurveBuildRegime.SgRbc => SgRbcRegulatoryCurveBuilder.Build(data),
                    CurveBuildRegime.Sst => SstRegulatoryCurveBuilder.Build(data),
                    CurveBuildRegime.Sam => SamRegulatoryCurveBuilder.Build(data, local.ValuationDate),
                    _ => throw new System.ArgumentException($"{regime} is not built from the regulatory curve data.")
                };
            }
            catch (System.Exception ex) when (IsBuildFailure(ex))
            {
                // As in BuildIcs, the exception becomes one error issue, a "Not built" status and
                // a note; no Regulatory summary is written.
                outcome.Issues.Add(new CurveBuildIssue(CurveBuildSeverity.Error, ex is ModelException me ? me.Code : "CALCULATION", ex.Message,
                    Location: ex is ModelException me2 ? me2.Location : string.Empty));
                outcome.Status = "Not built — see the checks";
                notes?.Add($"{CurveSources.RegimeLabel(regime)} curves not built from {System.IO.Path.GetFileName(data.SourcePath)}: {ex.Message}");
                return outcome;
            }

            // Builder issues and provenance rows are appended after the header rows, in the
            // builder's order.
            outcome.Issues.AddRange(build.Issues);
            foreach ((string key, string value) in build.Provenance)
            {
                Prov(key, value);
            }

            // The summary keeps only non-empty tables and is written even when the build has
            // errors.
            outcome.Regulatory = new RegulatoryCurveBuildSummary
            {
                SchemaVersion = data.SchemaVersion,
                Mode = data.Mode,
                Tables = build.Tables.Where(t => t.Value.Count > 0).ToDictionary(t => t.Key, t => t.Value, System.StringComparer.Ordinal)
            };
            // With errors no curves are stored; the note quotes at most the first three error
            // messages, and the BuiltUtc row is still added.
            if (build.HasErrors)
            {
                outcome.Status = "Not built — see the checks";
                Prov("Curves", "None (the build did not complete)");
                if (notes is not null)
                {
                    notes.Add($"{CurveSources.RegimeLabel(regime)} curves not built from {System.IO.Path.GetFileName(data.SourcePath)}: {string.Join(" ", build.Issues.Where(i => i.IsError).Take(3).Select(i => i.Message))}");
                }

                Prov("BuiltUtc", outcome.BuiltAtUtc.ToString("yyyy-MM-ddTHH:mm:ssZ", System.Globalization.CultureInfo.InvariantCulture));
                return outcome;
            }

            // Keys with no market swap curve brought no curves — the rest built.
            // NO_MARKET_DATA issues name the unbuilt keys.
            List<string> noMarket = build.Issues
                .Where(i => i.Code == "NO_MARKET_DATA" && i.Message.Contains(" is not built", System.StringComparison.Ordinal))
                .Select(i => i.RunId).Where(k => !string.IsNullOrWhiteSpace(k)).Distinct(System.StringComparer.OrdinalIgnoreCase).ToList();
            // Unbuilt keys come from NO_MARKET_DATA issues whose message contains " is not built",
            // taking each issue's RunId as the key; blank ids are skipped and duplicates removed
            // case-insensitively.
            if (noMarket.Count > 0)
            {
                Prov("NotBuilt", string.Join(", ", noMarket) + " (no market rates)");
            }

            // No Bermuda or regime curves at all makes a "no market rates" outcome; the note says
            // "region" for LICAT and "currency" for every other regime.
            if (build.BermudaCurves.Count + build.RegimeCurves.Count == 0)
            {
                outcome.Status = "Not built — no market rates";
                Prov("Curves", "None (no key had market rates)");
                Prov("BuiltUtc", outcome.BuiltAtUtc.ToString("yyyy-MM-ddTHH:mm:ssZ", System.Globalization.CultureInfo.InvariantCulture));
                notes?.Add(
                    $"{CurveSources.RegimeLabel(regime)} curves not built from {System.IO.Path.GetFileName(data.SourcePath)}: no {(regime == CurveBuildRegime.Licat ? "region" : "currency")} has market rates.");
                return outcome;
            }

            // Example: keys A and B built while C had no market swap curve gives "Built (not
            // built: C)".
            outcome.Status = noMarket.Count > 0 ? "Built (not built: " + string.Join(", ", noMarket) + ")" : "Built";
            outcome.BermudaCurves = build.BermudaCurves;
            outcome.RegimeCurves = build.RegimeCurves;
            IReadOnlyList<string> built = outcome.CurveKeys;
            // Bermuda counts distinct currency and scenario pairs in its curves; every other
            // regime counts distinct key and curve type pairs.
            int curveCount = regime == CurveBuildRegime.Bermuda
                ? build.BermudaCurves.Select(p => (p.Currency, p.Scenario)).Distinct().Count()
                : build.RegimeCurves.Select(p => (p.Key, p.CurveType)).Distinct().Count();
            Prov("Curves", $"{curveCount} curve(s) for {string.Join(", ", built)}");
            Prov("BuiltUtc", outcome.BuiltAtUtc.ToString("yyyy-MM-ddTHH:mm:ssZ", System.Globalization.CultureInfo.InvariantCulture));
            // The note adds the valuation date only when the data has one.
            notes?.Add($"{CurveSources.RegimeLabel(regime)} curves built from {System.IO.Path.GetFileName(data.SourcePath)} for {string.Join(", ", built)}" + (data.ValuationDate is { } v ? $" (dated {v:yyyy-MM-dd})" : string.Empty) + ".");
            return outcome;

            // Declared after the final return; being a local function, it is callable anywhere in
            // the method and always writes to this call's outcome.
            void Prov(string key, string value)
            {
                outcome.Provenance.Add(new CurveBuildProvenanceItem { Key = key, Value = value });
            }
        }
    }
}
