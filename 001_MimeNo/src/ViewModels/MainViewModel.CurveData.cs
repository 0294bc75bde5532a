using System.IO;
using System.Collections.ObjectModel;
using MimeNo.Engine.CurveBuilding;
using MimeNo.Engine.CurveBuilding.Ics;
using MimeNo.Automation;
using MimeNo.Infrastructure;
using MimeNo.Models;
using MimeNo.Optimiser;
using MimeNo.Services;
using MimeNo.Controls;
using System.Text.Json;
using MimeNo.Bratedor;

namespace MimeNo.ViewModels;

public sealed partial class MainViewModel : ObservableObject, IExplanationContextSource
{
    /// <summary>
    /// Plain-language summary of the ICS curve data workbook's Run row and directories, for the curve build ribbon.
    /// </summary>
    public string IcsCurveDataSummary
    {
        get
        {
            var data = IcsBuild.Data;
            if (data is null)
            {
                // An empty path means nothing was chosen; a non-empty path with no data means the
                // workbook was chosen but is not loaded.
                return IcsBuild.DataWorkbookPath.Length == 0
                    ? "No ICS curve data workbook is loaded. Browse to one (or generate the example) to build the ICS risk-free, relevant and bucket curves with their stresses."
                    : "The curve data workbook " + IcsBuild.DataWorkbookPath + " is not loaded. Reload it to build.";
            }

            // Blank currency cells are left out of the list; portfolios are listed as they stand,
            // even with an empty id or bucket.
            var currencies = string.Join(", ", data.Rows("currencies").Select(r => r.S("currency")).Where(c => c.Length > 0));
            var portfolios = string.Join(", ", data.Rows("portfolios").Select(r => r.S("id") + " (" + r.S("bucket") + ")"));
            return $"{Path.GetFileName(data.SourcePath)}: run {data.Run.S("id")} dated {data.Run.S("valuationDate")}, {data.Run.S("mode")} mode, capability {data.Run.S("capability")}; currencies {currencies}; portfolios {portfolios}.";
        }
    }

    /// <summary>
    /// Where an ICS build takes the market swap quotes from — the Curve data workbook, or the market swap curves this run carries.
    /// </summary>
    public string IcsMarketQuotesFrom
    {
        get => IcsBuild.MarketCurvesFrom == MarketCurveOrigin.Run ? MarketOriginRun : MarketOriginCurveData;
        set
        {
            // Any value other than the run label selects the curve data workbook.
            var origin = value == MarketOriginRun ? MarketCurveOrigin.Run : MarketCurveOrigin.CurveData;
            // Setting the current origin again raises no change notification.
            if (IcsBuild.MarketCurvesFrom == origin) return;
            IcsBuild.MarketCurvesFrom = origin;
            RaisePropertyChanged(nameof(IcsMarketQuotesFrom));
        }
    }

    /// <summary>
    /// Plain-language summary of an inputs build (the curve data source and its result), or of the no-data state.
    /// </summary>
    public string IcsBuildSummary => DescribeBuild(IcsBuild);
    /// <summary>
    /// Besides the Solvency II and ICS builds, any other regulatory regime with a result counts.
    /// </summary>
    public bool HasAnyCurveBuild => HasSolvencyIiBuild || HasIcsBuild || (_run.CurveBuild is { } b && b.AllRegulatory().Any(x => x.Result is not null));
    public string CurveBuildStatus => string.Join(" • ", _run.CurveBuild.All().Select(inputs =>
        inputs.Label + ": " + MimeNo.Models.CurveSources.Display(inputs.Source).ToLowerInvariant()
        + (inputs.Source == MimeNo.Models.CurveSource.Supplied ? string.Empty
            : inputs.UsesBuiltCurves ? " (built curves in use)" : " (no completed build — supplied curves in use)")));
    public string CurveBuildChecksText
    {
        get
        {
            var checks = MimeNo.Engine.CurveBuilding.CurveBuildComparison.Checks(_run);
            return checks.Count == 0 ? "No checks to report." : string.Join(Environment.NewLine, checks.Select(n => "• " + n));
        }
    }

    /// <summary>Built-versus-supplied comparison rows for the selected regime, curve and build.</summary>
    public MimeNo.Engine.CurveBuilding.CurveBuildCurveComparison? SelectedCurveBuildCurve
    {
        get => _selectedCurveBuildCurve;
        set
        {
            // Reference equality is used, so an equal but distinct comparison object still
            // refreshes the dependent properties.
            if (ReferenceEquals(_selectedCurveBuildCurve, value))
                return;

            _selectedCurveBuildCurve = value;
            RaisePropertyChanged(nameof(SelectedCurveBuildCurve));
            RaisePropertyChanged(nameof(SelectedCurveBuildTenors));
            RaisePropertyChanged(nameof(SelectedCurveBuildTitle));
            RaisePropertyChanged(nameof(SelectedCurveBuildChartSeries));
        }
    }

    /// <summary>Tenor-by-tenor rows of the selected curve, plotted in the build chart next to the title.</summary>
    public IReadOnlyList<MimeNo.Engine.CurveBuilding.CurveBuildTenorComparison> SelectedCurveBuildTenors =>
        _selectedCurveBuildCurve?.Tenors ?? Array.Empty<MimeNo.Engine.CurveBuilding.CurveBuildTenorComparison>();

    public string SelectedCurveBuildTitle => _selectedCurveBuildCurve is null
        ? "Select a curve above to see it tenor by tenor and on the chart."
        : $"{_selectedCurveBuildCurve.Regime} {_selectedCurveBuildCurve.Curve} — used: {_selectedCurveBuildCurve.Used}";

    /// <summary>
    /// Series for the built-versus-supplied chart: whatever values the table holds (supplied, built) plus the curve that runs use.
    /// </summary>
    public IReadOnlyList<MimeNo.Controls.CurveBuildChartSeries> SelectedCurveBuildChartSeries
    {
        get
        {
            if (_selectedCurveBuildCurve is null)
                return Array.Empty<MimeNo.Controls.CurveBuildChartSeries>();

            var series = new List<MimeNo.Controls.CurveBuildChartSeries>();
            var supplied = _selectedCurveBuildCurve.Tenors
                .Where(t => t.Supplied is not null)
                .Select(t => (t.TenorYears, t.Supplied!.Value))
                .ToList();
            var built = _selectedCurveBuildCurve.Tenors
                .Where(t => t.Built is not null)
                .Select(t => (t.TenorYears, t.Built!.Value))
                .ToList();
            var used = _selectedCurveBuildCurve.Tenors
                .Where(t => t.Used is not null)
                .Select(t => (t.TenorYears, t.Used!.Value))
                .ToList();
            // A series is added only when it has at least one point, so the chart never shows an
            // empty legend entry.
            if (supplied.Count > 0)
                series.Add(new MimeNo.Controls.CurveBuildChartSeries("Supplied", MimeNo.Controls.CurveBuildChart.SuppliedColor, supplied));
            if (built.Count > 0)
                series.Add(new MimeNo.Controls.CurveBuildChartSeries("Built", MimeNo.Controls.CurveBuildChart.BuiltColor, built, Dashed: true));
            if (used.Count > 0)
                series.Add(new MimeNo.Controls.CurveBuildChartSeries("Used", MimeNo.Controls.CurveBuildChart.UsedColor, used, Emphasis: true));

            return series;
        }
    }

    /// <summary>Loads a regime's curve data workbook. Returns false when the data is invalid (the data stays unloaded).</summary>
    public bool LoadCurveData(MimeNo.Models.CurveBuildRegime regime, string path, string mainWorkbookPath, out string message)
    {
        // Replacing data while curves built from the previous data are in use must show the change.
        var curvesWereInUse = _run.CurveBuild.Get(regime).UsesBuiltCurves;
        var loaded = LoadCurveDataQuietly(regime, path, mainWorkbookPath, out message);
        if (loaded)
        {
            Status = message;
            // CurveSourceChanged is the heavier refresh, needed only when runs were using the
            // curves that the load just discarded.
            if (curvesWereInUse) CurveSourceChanged(); else RaiseCurveBuildProperties();
        }
        return loaded;
    }

    private bool LoadCurveDataQuietly(MimeNo.Models.CurveBuildRegime regime, string path, string mainWorkbookPath, out string message)
    {
        var notes = new List<string>();
        var loaded = MimeNo.Services.ExcelWorkbookService.LoadCurveData(_run, regime, path, mainWorkbookPath, notes);
        message = string.Join(" ", notes);
        if (!loaded)
        {
            return false;
        }

        // A successful load forgets any build made from the earlier data, and the message says so.
        message += CurveDataTaken(regime);
        return true;
    }

    private string CurveDataTaken(MimeNo.Models.CurveBuildRegime regime) =>
        MimeNo.Automation.CurveBuildOperations.ForgetBuild(_run, regime);
    private static void CopyLoadedCurveData(MimeNo.Models.CurveBuildRegimeInputs from, MimeNo.Models.CurveBuildRegimeInputs to) =>
        MimeNo.Automation.CurveBuildOperations.CopyLoadedData(from, to);

    /// <summary>Builds a regime's curves from its loaded data.</summary>
    public bool BuildCurves(MimeNo.Models.CurveBuildRegime regime, out string message)
    {
        var inputs = _run.CurveBuild.Get(regime);
        if (!inputs.HasData)
        {
            message = "No " + inputs.Label + " curve data workbook is loaded.";
            return false;
        }

        var ok = BuildCurvesQuietly(regime, out message, out var built);
        Status = message;
        if (!ok)
        {
            return false;
        }

        // With the Supplied source the built curves are not used by runs, so only the build
        // displays need refreshing; otherwise the run's curve basis has changed.
        if (inputs.Source == MimeNo.Models.CurveSource.Supplied) RaiseCurveBuildProperties();
        else CurveSourceChanged();
        // The caller gets built, not ok, so a build that ran without producing curves reads as
        // false even though the status line was set.
        return built;
    }

    /// <summary>Builds a regime's curves from its loaded data without touching the status line (used with "build all").</summary>
    private bool BuildCurvesQuietly(MimeNo.Models.CurveBuildRegime regime, out string message, out bool built)
    {
        built = false;
        var inputs = _run.CurveBuild.Get(regime);
        if (!inputs.HasData)
        {
            message = "No " + inputs.Label + " curve data workbook is loaded.";
            return false;
        }

        // Build from an independent market copy as long-running work; only the outcome is taken back afterwards.
        var market = MimeNo.Automation.CurveBuildOperations.MarketCopy(Snapshot());
        var notes = new List<string>();
        CurveBuildOutcome outcome;
        try
        {
            outcome = RunLongWork(
                "curve-build",
                "Building the " + inputs.Label + " curves…",
                () => MimeNo.Automation.CurveBuildOperations.Build(market, inputs, notes));
        }
        catch (Exception ex) when (MimeNo.Automation.CurveBuildOperations.IsBuildFailure(ex))
        {
            message = "The " + inputs.Label + " curves could not be built: " + ex.Message;
            return false;
        }
        // The outcome is stored only after the build returns; a failed build leaves the previous
        // Result in place.
        inputs.Result = outcome;
        if (regime == MimeNo.Models.CurveBuildRegime.SolvencyII)
        {
            // Where the run chose its volatility adjustment from the build, the volatility adjustment input follows it.
            LinkVolatilityAdjustmentFromBuild(notes);
        }

        message = MimeNo.Automation.CurveBuildOperations.Describe(inputs, outcome, notes);
        // Returning true means the build ran to an outcome, while built says whether that outcome
        // counts as built; a run with notes but no curves gives true and built false.
        built = MimeNo.Automation.CurveBuildOperations.IsBuilt(outcome);
        return true;
    }

    /// <summary>
    /// Where the run uses the built volatility adjustment, links it into the run
    /// (<see cref="MimeNo.Engine.CurveBuilding.CurveBuildService.LinkVolatilityAdjustmentIfChosen"/>)
    /// and mirrors the result into the volatility adjustment table. <paramref name="notes"/> receives why anything
    /// was left as supplied.
    /// </summary>
    private void LinkVolatilityAdjustmentFromBuild(List<string>? notes = null)
    {
        // Snapshot is called first so the run reflects the editable blocks before the link decides
        // anything.
        Snapshot();
        // When nothing is linked, the volatility adjustment table is left untouched.
        if (!MimeNo.Engine.CurveBuilding.CurveBuildService.LinkVolatilityAdjustmentIfChosen(_run, notes)) return;
        ReplaceCollection(VolatilityAdjustments, _run.VolatilityAdjustments);
        RaisePropertyChanged(nameof(VolatilityAdjustments));
    }

    /// <summary>
    /// The built Solvency II curves can be adopted (they are what the run was calculated with).
    /// </summary>
    public bool CanAdoptSolvencyIiCurves =>
        AlvirioBuild.UsesBuiltCurves && MimeNo.Engine.CurveBuilding.CurveBuildSelection.UsesBuiltSolvencyIiCurves(_run);

    /// <summary>
    /// The built ICS curves can be adopted (they are what the run was calculated with).
    /// </summary>
    public bool CanAdoptIcsCurves =>
        IcsBuild.UsesBuiltCurves && MimeNo.Engine.CurveBuilding.CurveBuildSelection.UsesBuiltIcsCurves(_run);

    /// <summary>
    /// A build's curve data workbook path as the user gave it, else the path that was recorded.
    /// </summary>
    public string CurveDataWorkbookPathAsGiven(MimeNo.Models.CurveBuildRegime regime) =>
        MimeNo.Automation.CurveBuildOperations.PathAsGiven(_run, regime);

    /// <summary>
    /// Re-reads a build's curve data workbook.
    /// </summary>
    public bool ReloadCurveData(MimeNo.Models.CurveBuildRegime regime, string mainWorkbookPath, out string message)
    {
        var inputs = _run.CurveBuild.Get(regime);
        var given = CurveDataWorkbookPathAsGiven(regime);
        if (given.Length == 0)
        {
            message = "No curve data workbook is loaded for " + inputs.Label + ". Use Browse… or Load curve data… (step 3).";
            return false;
        }
        // Recorded before reloading, since LoadCurveData stores the path it was given as the
        // workbook path.
        var recordedOnly = inputs.DataWorkbookPath.Length == 0;
        var loaded = LoadCurveData(regime, given, mainWorkbookPath, out message);
        // A workbook found only through the recorded path leaves no path of its own behind.
        if (loaded && recordedOnly)
        {
            // Restores the empty path so the workbook stays found through the recorded path only,
            // as before the reload.
            inputs.DataWorkbookPath = string.Empty;
        }
        return loaded;
    }

    /// <summary>
    /// Uses the build's built curves as the run's own supplied curves.
    /// </summary>
    public void AdoptBuiltCurves(MimeNo.Models.CurveBuildRegime regime)
    {
        var inputs = _run.CurveBuild.Get(regime);
        var run = Snapshot();
        // Adoption needs both a completed build and the run actually calculating with it; either
        // alone leaves nothing to copy.
        var builtInUse = MimeNo.Engine.CurveBuilding.CurveBuildSelection.UsesBuiltCurves(run, regime);
        if (!inputs.UsesBuiltCurves || !builtInUse)
        {
            Status = inputs.Source == MimeNo.Models.CurveSource.Supplied
                ? "Nothing to adopt: the " + inputs.Label + " source is Supplied curves. Choose a built source first."
                : !inputs.UsesBuiltCurves
                    ? "Nothing to adopt: there is no completed " + inputs.Label + " build."
                    : "Nothing to adopt: the built " + inputs.Label + " curves are not in use (see the checks — the run's curve basis may differ from the build's).";
            return;
        }

        // The run's curve tables are rewritten from the build, so the table collections below are
        // rebuilt from the run rather than edited in place.
        MimeNo.Engine.CurveBuilding.CurveBuildSelection.AdoptBuiltCurves(run, regime);
        switch (regime)
        {
            case MimeNo.Models.CurveBuildRegime.SolvencyII:
                Curves = new ObservableCollection<MimeNo.Models.CurvePoint>(run.Curves);
                RaisePropertyChanged(nameof(Curves));
                break;
            case MimeNo.Models.CurveBuildRegime.Ics:
                IcsCurves = new ObservableCollection<MimeNo.Models.IcsCurvePoint>(run.IcsCurves);
                RaisePropertyChanged(nameof(IcsCurves));
                break;
            case MimeNo.Models.CurveBuildRegime.Bermuda:
                BermudaCurves = new ObservableCollection<MimeNo.Models.BermudaCurvePoint>(MimeNo.Engine.CurveBuilding.CurveBuildSelection.OwnBermudaCurves(run));
                RaisePropertyChanged(nameof(BermudaCurves));
                break;
            // Every regime other than Solvency II, ICS and Bermuda shares the generic regime curve
            // table.
            default:
                RegimeCurves = new ObservableCollection<MimeNo.Models.RegimeCurvePoint>(MimeNo.Engine.CurveBuilding.CurveBuildSelection.OwnRegimeCurves(run));
                RaisePropertyChanged(nameof(RegimeCurves));
                break;
        }
        Status = "The built " + inputs.Label + " curves are now the supplied curves of the tables; the source is Supplied.";
        // Adopting switches the source to Supplied, so the full source change refresh follows.
        CurveSourceChanged();
    }

    /// <summary>
    /// Removes a build's curve data and build, so its runs revert to the run's supplied curves.
    /// </summary>
    public void ClearCurveData(MimeNo.Models.CurveBuildRegime regime)
    {
        var inputs = _run.CurveBuild.Get(regime);
        // ClearData reports whether built curves were in use, which decides between the full
        // refresh and a build-display refresh.
        var wasInUse = MimeNo.Automation.CurveBuildOperations.ClearData(inputs);
        Status = "The " + inputs.Label + " curve data and build were removed; the supplied curves are used.";
        if (wasInUse)
        {
            CurveSourceChanged();
        }
        else
        {
            RaiseCurveBuildProperties();
        }
    }

    /// <summary>
    /// Writes the curve build report as a workbook, from a detached copy of the inputs.
    /// </summary>
    public void ExportCurveBuildReport(string path)
    {
        // Snapshot the editable blocks on the UI thread (they are not thread-safe) and deserialise the copy on the worker thread.
        var snapshotJson = JsonSerializer.Serialize(Snapshot());
        // The copy loses the calculation notes (they are not part of the saved run) — carry them over index-wise.
        var calculationNotes = _run.CurveBuild.All()
            .Select(inputs =>
            {
                // The list is copied under its own lock so the worker thread reads a fixed copy
                // while a build may still be adding notes.
                lock (inputs.CalculationNotes) return inputs.CalculationNotes.ToList();
            })
            .ToList();
        RunLongWork("curve-build-report", "Writing the curve build report…", () =>
        {
            // Deserialising inside the worker keeps the copy detached from the live editable
            // blocks, which may change while the report is written.
            var copy = JsonSerializer.Deserialize<RunModel>(snapshotJson)
                ?? throw new InvalidDataException("Could not create a detached copy of the inputs for the curve build report.");
            // Zip pairs the copy's regimes with the notes by position, which relies on All()
            // yielding the same regimes in the same order for the copy as for the live run; any
            // extra on either side is dropped.
            foreach (var (target, recorded) in copy.CurveBuild.All().Zip(calculationNotes))
            {
                target.CalculationNotes = recorded;
            }
            new ExcelWorkbookService().WriteCurveBuildReport(path, copy);
        });
        Status = "Curve build report written to " + path + ".";
    }

    /// <summary>The curve data workbook sheets, for the "what goes on which sheet" reference.</summary>
    public IReadOnlyList<MimeNo.Engine.CurveBuilding.CurveDataSheetGuideRow> CurveDataSheetGuide =>
        MimeNo.Engine.CurveBuilding.CurveBuildWorkflow.SheetGuide;

    /// <summary>
    /// The regimes where the run calls for a built curve.
    /// </summary>
    public IReadOnlyList<MimeNo.Models.CurveBuildRegime> CurveBuildRegimesInRun =>
        MimeNo.Models.CurveBuildInputs.Regimes.Where(r => MimeNo.Engine.CurveBuilding.CurveBuildWorkflow.IsRegimeOn(_run, r)).ToList();

    /// <summary>
    /// Writes a copy of a curve data workbook with EIOPA's files added, and returns the changes made.
    /// </summary>
    public IReadOnlyList<string> AddEiopaFilesToCurveData(string curveDataPath, IReadOnlyList<string> eiopaFiles, string outputPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(curveDataPath);
        ArgumentNullException.ThrowIfNull(eiopaFiles);
        ArgumentException.ThrowIfNullOrWhiteSpace(outputPath);
        var changes = RunLongWork("curve-data-eiopa", "Adding EIOPA's files to the curve data workbook…",
            () => EiopaRfrWorkbooks.UpdateCurveData(curveDataPath, eiopaFiles, outputPath));
        Status = $"Curve data workbook written to {outputPath} with EIOPA's files ({changes.Count} changes).";
        return changes;
    }

    /// <summary>
    /// Writes the built curves in use to a workbook sheet that input workbooks can take — see <see cref="BuiltCurvesWorkbook"/>.
    /// A curve not in use in full is not written — <see cref="MimeNo.Services.BuiltCurvesExport.Skipped"/> says why.
    /// </summary>
    public MimeNo.Services.BuiltCurvesExport ExportCurvesForInputWorkbooks(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        var skipped = new List<string>();
        var rows = MimeNo.Engine.CurveBuilding.BuiltCurvesTab.FromRun(_run, skipped);
        // With no exportable rows no file is written; the exception text explains from the skip
        // reasons why each curve was left out.
        if (rows.Count == 0)
        {
            throw new InvalidOperationException(
                MimeNo.Services.BuiltCurvesWorkbook.NothingToExport(skipped));
        }

        var summary = RunLongWork("curve-export", "Writing the built curves for input workbooks…",
            () => MimeNo.Services.BuiltCurvesWorkbook.Write(path, rows, skipped));
        Status = "Built curves written to " + path + ": " + string.Join("; ", summary.ByRegime) +
                 ". Paste its BuiltCurves sheet into an input workbook to use them there." +
                 (summary.Skipped.Count > 0 ? " Not written in full: " + string.Join(" ", summary.Skipped) : string.Empty);
        return summary;
    }

    /// <summary>Where each market data item comes from.</summary>
    public IReadOnlyList<MimeNo.Engine.CurveBuilding.CurveBuildMarketDataGuideRow> CurveBuildMarketDataGuide =>
        MimeNo.Engine.CurveBuilding.CurveBuildWorkflow.MarketDataGuide;

    /// <summary>Refreshes the curve build overview from the run's own inputs.</summary>
    public void RefreshCurveBuildOverview() => RefreshCurveBuildOverview(Snapshot());

    private void RefreshCurveBuildOverview(RunModel run)
    {
        IReadOnlyList<MimeNo.Engine.CurveBuilding.CurveBuildOverviewRow> rows;
        try
        {
            rows = MimeNo.Engine.CurveBuilding.CurveBuildWorkflow.Overview(run);
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException)
        {
            Status = "The Curve builder overview could not be refreshed: " + ex.Message;
            return;
        }
        ReplaceCollection(CurveBuildOverview, rows);
    }

    /// <summary>
    /// Loads a batch of workbooks as curve data, assigning each to every regime it holds, then builds the affected regimes once,
    /// however many workbooks were loaded. A workbook that cannot be read is noted and skipped.
    /// </summary>
    public CurveDataLoadReport LoadCurveDataWorkbooks(IEnumerable<string> paths, string mainWorkbookPath)
    {
        ArgumentNullException.ThrowIfNull(paths);
        var notes = new List<string>();
        var regimes = new List<MimeNo.Models.CurveBuildRegime>();
        var builtCurvesWereInUse = false;
        // Blank entries are dropped and duplicates are removed ignoring case, so the same file
        // chosen twice is read once.
        foreach (var path in paths.Where(p => !string.IsNullOrWhiteSpace(p)).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            // Surrounding quotes and spaces are removed only for the display name; the path is
            // passed on as given.
            var fileName = Path.GetFileName(path.Trim().Trim('"'));
            // Each file is read into a scratch run, so that a broken file cannot leave half-loaded curve data behind.
            var scratch = new MimeNo.Models.RunModel();
            var noteBySink = new Dictionary<MimeNo.Models.CurveBuildRegime, List<string>>();
            MimeNo.Services.CurveDataLoadResult result;
            try
            {
                result = RunLongWork("curve-data-load", "Reading " + fileName + "…", () =>
                    MimeNo.Services.ExcelWorkbookService.LoadCurveData(scratch, MimeNo.Models.CurveBuildInputs.Regimes, path, mainWorkbookPath,
                        noteBySink));
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                notes.Add(fileName + ": could not be read. " + ex.Message);
                continue;
            }

            var take = MimeNo.Automation.CurveBuildOperations.TakeLoadedWorkbook(
                _run, scratch, path, mainWorkbookPath, result, noteBySink);
            // Kept across files so that one workbook replacing curves in use still triggers the
            // full refresh at the end.
            builtCurvesWereInUse |= take.BuiltCurvesWereInUse;
            foreach (var regime in take.Regimes)
            {
                // Each regime is listed once, so a regime held by several workbooks is built once.
                if (!regimes.Contains(regime)) regimes.Add(regime);
            }

            notes.Add(take.Line);
        }

        // An empty or all-blank list of paths still yields one note for the report.
        if (notes.Count == 0) notes.Add("No curve data workbook was chosen.");
        // Built once whatever the number of workbooks.
        builtCurvesWereInUse |= BuildQuietly(regimes, notes);
        return FinishCurveBuildBatch(notes, regimes.Count > 0, builtCurvesWereInUse);
    }
}
