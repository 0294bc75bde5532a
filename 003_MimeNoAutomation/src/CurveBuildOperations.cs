using MimeNo.Engine.CurveBuilding;
using MimeNo.Engine.CurveBuilding.Ics;
using MimeNo.Engine.CurveBuilding.Regulatory;
using MimeNo.Engine.CurveBuilding.SolvencyIi;
using MimeNo.Models;
using MimeNo.Services;

namespace MimeNo.Automation;

/// <summary>
/// The curve construction's operations that belong to no user interface.
/// </summary>
public static class CurveBuildOperations
{
    /// <summary>
    /// A copy of the run's market data — regime, reporting currency, valuation date, regulatory
    /// calculation settings and curves — for a build to read without touching the user's run.
    /// </summary>
    public static RunModel MarketCopy(RunModel run)
    {
        ArgumentNullException.ThrowIfNull(run);
        // Builds read and write curve points of their own, so later edits don't reach the user's
        // run; a missing RegulatoryCalculations becomes default settings rather than null.
        return new RunModel
        {
            Regime = run.Regime,
            ReportingCurrency = run.ReportingCurrency,
            ValuationDate = run.ValuationDate,
            RegulatoryCalculations = run.RegulatoryCalculations?.Copy() ?? new RegulatoryCalculationSettings(),
            Curves = run.Curves.Select(p => new CurvePoint
            {
                Regime = p.Regime, Currency = p.Currency, CurveType = p.CurveType,
                Scenario = p.Scenario, TenorYears = p.TenorYears, Rate = p.Rate,
            }).ToList(),
        };
    }

    /// <summary>
    /// All three builds, dispatched on the kind of the inputs.
    /// </summary>
    public static CurveBuildOutcome Build(RunModel market, CurveBuildRegimeInputs inputs, List<string>? notes)
    {
        ArgumentNullException.ThrowIfNull(market);
        ArgumentNullException.ThrowIfNull(inputs);
        // Checked before dispatch so that a missing workbook is reported with the regime's label
        // instead of failing inside a build on a null Data.
        if (!inputs.HasData)
        {
            throw new InvalidOperationException("No " + inputs.Label + " curve data workbook is loaded.");
        }

        // The Data! here cannot be null, since HasData was checked above; an inputs type outside
        // the three kinds is an ArgumentException, which IsBuildFailure treats as a showable
        // failure.
        return inputs switch
        {
            AlvirioCurveBuildInputs alvirio => CurveBuildService.BuildSolvencyIi(market, alvirio.Data!, alvirio, notes),
            IcsCurveBuildInputs ics => CurveBuildService.BuildIcs(market, ics.Data!, ics, notes),
            RegulatoryCurveBuildInputs reg => CurveBuildService.BuildRegulatory(market, reg.Data!, reg, notes),
            _ => throw new ArgumentException("The " + inputs.Label + " curves cannot be built.", nameof(inputs)),
        };
    }

    /// <summary>
    /// A shortfall of the workbook or the inputs, whose own message is worth showing, as opposed to
    /// a programming error.
    /// </summary>
    public static bool IsBuildFailure(Exception ex) =>
        ex is InvalidOperationException or ArgumentException or ArithmeticException or IOException;

    /// <summary>
    /// The one-line result of a build: its status and first errors when it failed or produced no
    /// curves, otherwise the build's notes.
    /// </summary>
    public static string Describe(CurveBuildRegimeInputs inputs, CurveBuildOutcome outcome, IEnumerable<string> notes)
    {
        ArgumentNullException.ThrowIfNull(inputs);
        ArgumentNullException.ThrowIfNull(outcome);
        // A build with no errors that still produced no curves is reported as a failure too; at
        // most the first three error messages are joined, so the line stays short.
        return outcome.HasErrors || !outcome.HasCurves
            ? inputs.Label + " build: " + outcome.Status + ". "
              + string.Join(" ", outcome.Issues.Where(i => i.IsError).Take(3).Select(i => i.Message))
            : string.Join(" ", notes);
    }

    /// <summary>
    /// A null outcome, an empty build or a build with any error all count as not built; only this
    /// test lets UseBuiltForAll switch a regime.
    /// </summary>
    public static bool IsBuilt(CurveBuildOutcome? outcome) => outcome is { HasCurves: true, HasErrors: false };

    /// <summary>
    /// One line describing a regime's build: its status and the curve keys it produced.
    /// </summary>
    public static string BuildLine(CurveBuildRegime regime, CurveBuildRegimeInputs inputs, bool recorded, bool built, string message)
    {
        ArgumentNullException.ThrowIfNull(inputs);
        // The three cases are checked in order: a regime never recorded, a build recorded but not
        // built, then a completed build.
        if (!recorded)
        {
            return inputs.Label + ": not built. " + message;
        }

        if (!built)
        {
            // A non-empty message takes the place of the status; otherwise Result may be null and
            // the status then reads as empty.
            return message.Length > 0 ? message : inputs.Label + " build: " + inputs.Result?.Status + ".";
        }

        var keys = inputs.Result!.CurveKeys;
        var unit = regime == CurveBuildRegime.Licat ? "region(s)" : "currency(ies)";
        // Only Solvency II appends the extra message after a completed build, for example the note
        // from ForgetBuild about a dropped run.
        return $"{inputs.Label}: {inputs.Result.Status} — {keys.Count} {unit} ({string.Join(", ", keys)})."
               + (regime == CurveBuildRegime.SolvencyII && message.Length > 0 ? " " + message : string.Empty);
    }

    /// <summary>
    /// Forget the regime's build; for Solvency II, also drop a selected run the loaded data no
    /// longer has. Returns a note of what was reset, empty when nothing was.
    /// </summary>
    public static string ForgetBuild(RunModel run, CurveBuildRegime regime)
    {
        ArgumentNullException.ThrowIfNull(run);
        // Older runs may have no CurveBuild; every public entry point creates one before use.
        run.CurveBuild ??= new CurveBuildInputs();
        var note = string.Empty;
        var alvirio = run.CurveBuild.SolvencyII;
        // An empty RunId already means all currencies, so only a selected id that the loaded data
        // lacks gets reset.
        if (regime == CurveBuildRegime.SolvencyII
            && alvirio.Data is { } data && alvirio.RunId.Length > 0 && data.FindRun(alvirio.RunId) is null)
        {
            // The note starts with a space so callers can append it to a sentence;
            // TakeLoadedWorkbook trims it. The count is of distinct currencies, ignoring case.
            note = $" The curve data has no run '{alvirio.RunId}'; All currencies is selected"
                   + $" ({data.Runs.Select(r => r.Currency).Distinct(StringComparer.OrdinalIgnoreCase).Count()} currencies).";
            alvirio.RunId = string.Empty;
        }

        // The build is forgotten even when no note was made; the Source is left as it is.
        run.CurveBuild.Get(regime).Result = null;
        return note;
    }

    /// <summary>
    /// Carry the loaded curve data and its workbook paths and load notes from one regime's inputs
    /// to another of the same kind, without a build.
    /// </summary>
    public static void CopyLoadedData(CurveBuildRegimeInputs from, CurveBuildRegimeInputs to)
    {
        ArgumentNullException.ThrowIfNull(from);
        ArgumentNullException.ThrowIfNull(to);
        // Matching on the pair ensures Data moves only between inputs of the same kind, since each
        // kind carries its own data type.
        switch ((from, to))
        {
            case (AlvirioCurveBuildInputs f, AlvirioCurveBuildInputs t): t.Data = f.Data; break;
            case (IcsCurveBuildInputs f, IcsCurveBuildInputs t): t.Data = f.Data; break;
            case (RegulatoryCurveBuildInputs f, RegulatoryCurveBuildInputs t): t.Data = f.Data; break;
            default: throw new ArgumentException($"The {from.Label} curve data cannot be copied to {to.Label}.", nameof(to));
        }

        to.DataWorkbookPath = from.DataWorkbookPath;
        to.DataWorkbookResolvedPath = from.DataWorkbookResolvedPath;
        // The load notes are copied into a new list, so clearing one regime's notes leaves the
        // other's intact.
        to.LoadNotes = from.LoadNotes.ToList();
    }

    /// <summary>
    /// Unload the curve data and its build, and return the regime to its supplied curves
    /// (<see cref="CurveSource.Supplied"/>). Returns whether the regime was using built curves.
    /// </summary>
    public static bool ClearData(CurveBuildRegimeInputs inputs)
    {
        ArgumentNullException.ThrowIfNull(inputs);
        // Read before the reset, as Source is set to Supplied below.
        var wasBuilt = inputs.UsesBuiltCurves;
        // An inputs of any other kind keeps its Data, but the rest is still cleared.
        switch (inputs)
        {
            case AlvirioCurveBuildInputs alvirio: alvirio.Data = null; break;
            case IcsCurveBuildInputs ics: ics.Data = null; break;
            case RegulatoryCurveBuildInputs reg: reg.Data = null; break;
        }

        inputs.Result = null;
        inputs.DataWorkbookPath = string.Empty;
        inputs.DataWorkbookResolvedPath = string.Empty;
        inputs.LoadNotes.Clear();
        inputs.Source = CurveSource.Supplied;
        return wasBuilt;
    }

    /// <summary>
    /// A path resolved against the main workbook, or kept as typed when it cannot be resolved at all.
    /// </summary>
    public static string ResolveOrKeep(string path, string? mainWorkbookPath)
    {
        try
        {
            return CurveDataWorkbooks.ResolvePath(path, mainWorkbookPath);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException or System.Security.SecurityException)
        {
            // Only path-format failures fall back to the path as typed; other exceptions
            // propagate.
            return path.Trim();
        }
    }

    /// <summary>
    /// The workbook path a regime's data was given as: its own path, else its resolved path, else
    /// the run's shared curve data workbook path.
    /// </summary>
    public static string PathAsGiven(RunModel run, CurveBuildRegime regime)
    {
        ArgumentNullException.ThrowIfNull(run);
        run.CurveBuild ??= new CurveBuildInputs();
        var fromFile = run.CurveBuild.Get(regime);
        if (fromFile.DataWorkbookPath.Length > 0)
        {
            return fromFile.DataWorkbookPath;
        }

        // The resolved path is used only when no path was given; the shared run path is the last
        // fallback and is trimmed.
        return fromFile.DataWorkbookResolvedPath.Length > 0
            ? fromFile.DataWorkbookResolvedPath
            : run.CurveBuild.DataWorkbookPath.Trim();
    }

    /// <summary>
    /// Take what a scratch run's loader found into the run, for every regime the workbook serves,
    /// and describe the outcome.
    /// </summary>
    /// <param name="scratch">The run the loader wrote into.</param>
    /// <param name="notes">The loader's per-regime note lines.</param>
    public static CurveWorkbookTaken TakeLoadedWorkbook(
        RunModel run, RunModel scratch, string path, string? mainWorkbookPath,
        CurveDataLoadResult result, IReadOnlyDictionary<CurveBuildRegime, List<string>> notes)
    {
        ArgumentNullException.ThrowIfNull(run);
        ArgumentNullException.ThrowIfNull(scratch);
        ArgumentNullException.ThrowIfNull(result);
        ArgumentNullException.ThrowIfNull(notes);
        run.CurveBuild ??= new CurveBuildInputs();
        // Quotes left over from a pasted path are removed before the file name is taken for
        // messages.
        var name = Path.GetFileName(path.Trim().Trim('"'));
        if (result.Kind == CurveDataWorkbookKind.Unknown && result.Loaded.Count == 0)
        {
            // Not a curve data workbook at all.
            var diagnosis = notes.Values.SelectMany(n => n).FirstOrDefault()
                            ?? "not a curve data workbook. Create curve data workbook… (step 1) writes one.";
            // The file name is added to the front unless the loader's note already begins with it.
            return new CurveWorkbookTaken(diagnosis.StartsWith(name, StringComparison.OrdinalIgnoreCase) ? diagnosis : name + ": " + diagnosis,
                [], false);
        }

        var taken = new List<string>();
        var failed = new List<string>();
        var details = new List<string>();
        var loaded = new List<CurveBuildRegime>();
        var built = false;
        foreach (var regime in CurveBuildWorkflow.RegimesServed(result.Kind))
        {
            var label = CurveSources.RegimeLabel(regime);
            if (!result.Loaded.Contains(regime))
            {
                if (!result.Absent.Contains(regime))
                {
                    // A regime absent from the workbook is left out silently; one present but not
                    // loaded is listed with its own notes, minus the trailing full stop.
                    failed.Add(label + " (" + string.Join(" ", notes.TryGetValue(regime, out var n) ? n : []).TrimEnd('.') + ")");
                }

                continue;
            }

            var into = run.CurveBuild.Get(regime);
            // Whether a regime loaded into was on its built curves is reported back to the caller.
            built |= into.UsesBuiltCurves;
            CopyLoadedData(scratch.CurveBuild.Get(regime), into);
            if (result.Kind == CurveDataWorkbookKind.Combined)
            {
                // From a shared curve data workbook the regime keeps no own path, so PathAsGiven
                // falls back to the run's shared path.
                into.DataWorkbookPath = string.Empty;
            }

            var forgot = ForgetBuild(run, regime);
            if (forgot.Length > 0)
            {
                details.Add(forgot.Trim());
            }

            // The first load note is skipped, since the summary line covers it.
            details.AddRange(into.LoadNotes.Skip(1));
            if (!loaded.Contains(regime))
            {
                loaded.Add(regime);
            }

            taken.Add(label);
        }

        if (result.Kind == CurveDataWorkbookKind.Combined && taken.Count > 0)
        {
            // Compared without regard to case, in the same way as the loop below.
            var resolved = ResolveOrKeep(path.Trim().Trim('"'), mainWorkbookPath);
            foreach (var into in run.CurveBuild.All())
            {
                // Before the shared path is replaced, any regime that was loaded from a different
                // workbook is pinned to its resolved path so it doesn't seem to come from this
                // one.
                if (into.DataWorkbookPath.Length == 0 && into.HasData
                    && into.DataWorkbookResolvedPath.Length > 0
                    && !string.Equals(into.DataWorkbookResolvedPath, resolved, StringComparison.OrdinalIgnoreCase))
                {
                    // A regime whose data came from another workbook keeps that workbook's path.
                    into.DataWorkbookPath = into.DataWorkbookResolvedPath;
                }
            }

            run.CurveBuild.DataWorkbookPath = path.Trim();
        }

        var message = name + " (" + CurveBuildWorkflow.WorkbookTitle(result.Kind) + " workbook): "
                      + (taken.Count > 0 ? "loaded into " + string.Join(", ", taken) + "." : "loaded into no regime.");
        // Only a curve data workbook lists the regimes it lacks, in the fixed order of
        // CurveBuildInputs.Regimes.
        if (result.Kind == CurveDataWorkbookKind.Combined && result.Absent.Count > 0)
        {
            message += " No sheets for "
                       + string.Join(", ", CurveBuildInputs.Regimes.Where(result.Absent.Contains).Select(CurveSources.RegimeLabel))
                       + ".";
        }

        if (failed.Count > 0)
        {
            message += " Not loaded: " + string.Join("; ", failed) + ".";
        }

        if (details.Count > 0)
        {
            message += " " + string.Join(" ", details);
        }

        return new CurveWorkbookTaken(message, loaded, built);
    }

    /// <summary>
    /// Switch every regime with a completed build from its supplied curves to the built ones; a
    /// regime with data but no completed build is reported as still on its supplied curves.
    /// </summary>
    public static CurveSourceChange UseBuiltForAll(RunModel run)
    {
        ArgumentNullException.ThrowIfNull(run);
        run.CurveBuild ??= new CurveBuildInputs();
        var switched = new List<string>();
        var declined = new List<string>();
        foreach (var inputs in run.CurveBuild.All())
        {
            if (IsBuilt(inputs.Result))
            {
                // A regime that is already built and on other than Supplied curves is left alone
                // and reported in neither list.
                if (inputs.Source == CurveSource.Supplied)
                {
                    inputs.Source = CurveSource.Built;
                    switched.Add(inputs.Label);
                }
            }
            else if (inputs.HasData)
            {
                // Regimes with no data are skipped, so only those that could have been built are
                // reported.
                declined.Add(inputs.Label + (inputs.Result is null ? " (not built yet)" : " (its build has errors)"));
            }
        }

        // The advice depends on whether some regime is still waiting on a build or on corrections.
        var message = switched.Count == 0
            ? "No regime switched: " + (declined.Count > 0 ? "build first, or correct the errors." : "there is no completed build that is not already in use.")
            : "Built curves are now used for " + string.Join(", ", switched) + ".";
        if (declined.Count > 0)
        {
            message += " Still on the supplied curves: " + string.Join(", ", declined) + ".";
        }

        return new CurveSourceChange(switched, declined, message, switched.Count > 0);
    }

    /// <summary>
    /// Switch every regime not on its supplied curves back to them; the builds are kept.
    /// </summary>
    public static CurveSourceChange UseSuppliedForAll(RunModel run)
    {
        ArgumentNullException.ThrowIfNull(run);
        run.CurveBuild ??= new CurveBuildInputs();
        var switched = run.CurveBuild.All().Where(i => i.Source != CurveSource.Supplied).ToList();
        // Computed before the loop, since after the switch no regime uses built curves any more.
        var builtSomething = switched.Any(i => i.UsesBuiltCurves);
        foreach (var inputs in switched)
        {
            inputs.Source = CurveSource.Supplied;
        }

        var message = switched.Count == 0
            ? "Every regime already uses its supplied curves."
            : "Supplied curves are now used for " + string.Join(", ", switched.Select(i => i.Label)) + "; the builds are kept for the comparison.";
        return new CurveSourceChange(switched.Select(i => i.Label).ToList(), [], message, builtSomething);
    }
}
