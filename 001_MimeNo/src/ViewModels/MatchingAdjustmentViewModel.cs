using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MimeNo.Models;
using MimeNo.Services;

namespace MimeNo.ViewModels;

/// <summary>The matching adjustment working sheet, built for a window. <see cref="AnalyseAsync"/>
/// works out every bond's MA spread under each basis from a copy of the run's model and never changes
/// it; the optional "use this matching adjustment" path lets the host copy a portfolio's result into
/// the run's ALVIRIO_MatchingAdjustmentBp inputs (with the matching confirmation), the sheet can load a
/// fundamental spread workbook, and the built-in table stays available for trying the maths out.</summary>
public sealed class MatchingAdjustmentViewModel : INotifyPropertyChanged, IDisposable
{
    /// <summary>
    /// Figures are formatted for the user's culture at load time, so a culture change later in the
    /// session is not picked up.
    /// </summary>
    private static readonly CultureInfo Culture = CultureInfo.CurrentCulture;

    private CancellationTokenSource? _operation;
    /// <summary>
    /// Bumped by every Begin and by Dispose; a background result whose version no longer matches is
    /// dropped, so only the latest operation writes state.
    /// </summary>
    private long _revision;
    /// <summary>The revision of the latest analysis, so a run change can drop it while it runs.</summary>
    private long _analysisRevision;
    private bool _busy;
    private bool _disposed;
    private string _status = "Analyse the current run to see each bond's fundamental spread and matching adjustment spread under the UK and EU rules.";
    private string _error = "";
    private string _activity = "";
    private MatchingAdjustmentReport? _report;
    private IReadOnlyList<FundamentalSpreadRow> _tableRows = [];

    public event PropertyChangedEventHandler? PropertyChanged;
    public event EventHandler<MatchingAdjustmentUseRequest>? UseMaRequested;
    public event EventHandler<MatchingAdjustmentTableRequest>? TableRequested;

    public IReadOnlyList<MatchingAdjustmentPortfolioRow> Portfolios { get; private set; } = [];

    /// <summary>The run being analysed; the host sets it on activation (after opening the tab) and
    /// pushes new reference via <see cref="RunChanged"/> on each recalculation.</summary>
    public Func<RunModel?>? RunProvider
    {
        get => _runProvider;
        set
        {
            _runProvider = value;
            // The Can* flags depend on RunProvider, so the bindings are refreshed when the host
            // sets it.
            if (!_disposed) NotifyState();
        }
    }
    private Func<RunModel?>? _runProvider;

    private void Changed([System.Runtime.CompilerServices.CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    private void NotifyState()
    {
        // Every property the view binds is raised, because a change of busy state or report can
        // alter any of them.
        foreach (var name in new[] { nameof(IsBusy), nameof(Status), nameof(Error), nameof(HasError), nameof(Activity),
                     nameof(CanAnalyse), nameof(CanExport), nameof(CanUseMa), nameof(CanChangeTable),
                     nameof(HasReport), nameof(Bonds), nameof(Portfolios), nameof(Notes), nameof(TableSource),
                     nameof(IsIllustrativeTable), nameof(Summary), nameof(UkMaText), nameof(EuMaText) })
            Changed(name);
    }

    public bool IsBusy => _busy;
    public string Status => _status;
    public string Error => _error;
    public bool HasError => _error.Length > 0;
    public string Activity => _activity;
    public bool CanAnalyse => !_busy && !_disposed && RunProvider != null;
    public bool CanChangeTable => !_busy && !_disposed && RunProvider != null;
    public bool CanExport => !_busy && !_disposed && _report != null;

    /// <summary>Using a portfolio's MA as the run's liability adjustment makes sense only when that
    /// portfolio's MA can be applied: an MA portfolio (an "all bonds" illustration is not one),
    /// a defined MA and at least one liability mapped to it.</summary>
    public bool CanUseMa => !_busy && !_disposed && _report != null && _report.Portfolios.Any(p =>
        !p.IsIllustration && p.MaBp is not null && p.LiabilityCount > 0);

    public bool HasReport => _report != null;
    public MatchingAdjustmentReport? Report => _report;
    public IReadOnlyList<MatchingAdjustmentBondRow> Bonds => _report?.Bonds ?? [];

    public string Notes => _report == null ? ""
        : string.Join(Environment.NewLine, _report.Notes.Select(n => "• " + n));

    /// <summary>Which fundamental spread table the figures come from, saying plainly whether it is
    /// the built-in one.</summary>
    public string TableSource => _report == null ? ""
        : (_report.IllustrativeTable ? "Fundamental spreads (built-in table): " : "Fundamental spreads: ")
          + _report.TableSource;

    public bool IsIllustrativeTable => _report?.IllustrativeTable ?? false;

    /// <summary>One line of overall context above the portfolio comparison table: how many bonds were
    /// analysed, at what date, and how many MA portfolios (and bonds) sit under the UK rules.</summary>
    public string Summary
    {
        get
        {
            if (_report == null) return "";
            var ukBonds = _report.Bonds.Count(b => b.Uk.Included);
            var ukMaPortfolios = _report.Portfolios
                .Where(p => !p.IsIllustration).Select(p => p.Portfolio).Distinct(StringComparer.OrdinalIgnoreCase).Count();
            return string.Create(Culture, $"{_report.Bonds.Count:N0} bond(s) analysed at {_report.ValuationDate:d}; ")
                + (ukMaPortfolios == 0
                    ? "no MA portfolios (MA_Portfolio), so the portfolio figures cover all the bonds."
                    : string.Create(Culture, $"{ukMaPortfolios:N0} MA portfolio(s) with {ukBonds:N0} bond(s) counted under the UK rules."));
        }
    }

    public string UkMaText => Headline("UK");
    public string EuMaText => Headline("EU");

    private string Headline(string basis)
    {
        // Only the "no report" case is handled here; an empty portfolio list gives just the basis
        // prefix, for example "UK MA: ".
        if (_report == null) return ""; // NotifyState asks for these before any result exists
        var rows = _report.Portfolios.Where(p => p.Basis == basis).Select(
            p => $"{(p.IsIllustration ? "all bonds" : p.Portfolio)} {(p.MaBp is { } ma ? ma.ToString("N1", Culture) + " bp" : "n/a")}"
                 + (p.HighlyPredictableCapApplied ? " (capped)" : ""));
        return basis + " MA: " + string.Join("; ", rows);
    }

    /// <summary>The method the treatment follows, for the sheet's explanation tab.</summary>
    public string MethodText
        => string.Join(Environment.NewLine, MatchingAdjustmentWorkbook.MethodText().Skip(2));

    public static string SuggestedName(string kind)
        => $"MatchingAdjustment_{kind}_{DateTime.Now:yyyyMMdd_HHmm}.xlsx";

    public async Task AnalyseAsync()
    {
        if (!CanAnalyse) return;
        var run = RunProvider?.Invoke();
        if (run == null) { SetError("There is no run to analyse. Open an input workbook or a saved run first."); return; }
        // Begin cancels any earlier operation, so a second click restarts the work instead of
        // queueing it.
        var (version, operation) = Begin("Working out the fundamental spreads and matching adjustments of a copy of the run…");
        _analysisRevision = version;
        try
        {
            // the analysis works on a deep copy of the model + inputs: the run itself is never reused or mutated
            var report = await Task.Run(
                () => MatchingAdjustmentService.Analyse(run, Progress(version, operation), operation.Token),
                operation.Token);
            // The table rows are read from the run as it stood at the start, so a later export
            // pairs this report with the table it used.
            var rows = MatchingAdjustmentService.TableRows(run);
            // A cancelled, superseded or disposed operation is dropped here, so an old result
            // never replaces a newer one.
            if (!Current(version, operation)) return;
            _report = report;
            _tableRows = rows;
            Portfolios = report.Portfolios.Select(Row).ToList();
            _status = report.Bonds.Count == 0
                ? "The run has no fixed-income assets to analyse."
                : report.IllustrativeTable
                    ? "Done, with the built-in fundamental spreads, not the PRA's or EIOPA's. Load their published tables for the regulators' figures."
                    : "Done. The figures do not change the regulatory calculation unless you enter a portfolio's MA for its liabilities.";
        }
        catch (OperationCanceledException) { if (CurrentVersion(version)) _status = "Cancelled."; }
        catch (Exception ex) { if (CurrentVersion(version)) { _error = ex.Message; _status = "The matching adjustment could not be worked out."; } }
        finally { End(version, operation); }
    }

    /// <summary>Replaces the run's fundamental spread table with the one in a workbook, then
    /// re-analyses from a fresh copy of the run.</summary>
    public async Task LoadSpreadsAsync(string path)
    {
        if (!CanChangeTable) return;
        var (version, operation) = Begin("Reading the fundamental spreads…");
        (List<FundamentalSpreadRow> rows, string source)? read = null;
        try
        {
            // Cancellation stops only the start of the read; once ReadSpreads is running the
            // result is just thrown away.
            var loaded = await Task.Run(() => MatchingAdjustmentWorkbook.ReadSpreads(path), operation.Token);
            if (Current(version, operation)) read = loaded;
        }
        catch (OperationCanceledException) { if (CurrentVersion(version)) _status = "Cancelled."; }
        catch (Exception ex) { if (CurrentVersion(version)) { _error = ex.Message; _status = "The fundamental spreads could not be read; the run's table is unchanged."; } }
        finally { End(version, operation); }
        // The run is touched only after a successful, current read; on failure or cancellation the
        // run's table stays as it was.
        if (read == null) return;
        // The host changes the run; the view model only raises the request.
        TableRequested?.Invoke(this, new MatchingAdjustmentTableRequest(read.Value.rows, read.Value.source));
        // AnalyseAsync needs _busy cleared by End above, so it has to run after the finally block.
        await AnalyseAsync();
        // The load message replaces "Done" only when the analysis succeeded; otherwise the
        // analysis's error status remains.
        if (_report != null)
        {
            _status =
                $"Loaded {read.Value.rows.Count:N0} fundamental spread(s) ({read.Value.source}) into the run and analysed again. Save the run to keep them.";
            Changed(nameof(Status));
        }
    }

    /// <summary>Puts the built-in fundamental spreads back into the run, in place of a loaded
    /// table, and analyses again.</summary>
    public async Task UseIllustrativeTableAsync()
    {
        if (!CanChangeTable) return;
        // An empty row list and an empty source ask the host to go back to the built-in table.
        TableRequested?.Invoke(this, new MatchingAdjustmentTableRequest([], string.Empty));
        await AnalyseAsync();
    }

    /// <summary>Writes a template workbook of fundamental spreads: the analysed table when there is
    /// one, else the table the run currently carries.</summary>
    public async Task SaveSpreadsAsync(string path)
    {
        if (_busy || _disposed) return;
        // The rows come from the last analysis when there are any, otherwise from the run now;
        // with no run, null is passed to the writer.
        var rows = _tableRows.Count > 0 ? _tableRows
            : RunProvider?.Invoke() is { } run ? MatchingAdjustmentService.TableRows(run) : null;
        var (version, operation) = Begin("Writing the fundamental spread workbook…");
        try
        {
            await Task.Run(() => MatchingAdjustmentWorkbook.WriteSpreadTemplate(path, rows), operation.Token);
            if (Current(version, operation)) _status = "Fundamental spreads saved to " + path
                                                       + ". Replace them with the published figures and load the workbook again.";
        }
        catch (OperationCanceledException) { if (CurrentVersion(version)) _status = "Cancelled."; }
        catch (Exception ex) { if (CurrentVersion(version)) { _error = ex.Message; _status = "The workbook could not be written."; } }
        finally { End(version, operation); }
    }

    public async Task ExportAsync(string path)
    {
        if (!CanExport) return;
        // Report and rows are taken now, so a RunChanged during the write cannot change what is
        // exported.
        var report = _report!;
        var rows = _tableRows;
        var (version, operation) = Begin("Writing the matching adjustment results…");
        try
        {
            await Task.Run(() => MatchingAdjustmentWorkbook.WriteReport(path, report, rows), operation.Token);
            if (Current(version, operation)) _status = "Results saved to " + path;
        }
        catch (OperationCanceledException) { if (CurrentVersion(version)) _status = "Cancelled."; }
        catch (Exception ex) { if (CurrentVersion(version)) { _error = ex.Message; _status = "The results could not be saved."; } }
        finally { End(version, operation); }
    }

    /// <summary>Asks to copy a portfolio's MA-on-liabilities into the run's ALVIRIO_MatchingAdjustmentBp
    /// inputs; the host shows the matching confirmation. Nothing changes unless that is accepted.</summary>
    public void UseMa(string basis)
    {
        if (!CanUseMa) return;
        // An unrecognised basis is ignored without raising any request.
        var normalised = MatchingAdjustmentBases.Normalize(basis);
        if (normalised != null) UseMaRequested?.Invoke(this, new MatchingAdjustmentUseRequest(_report!, normalised));
    }

    /// <summary>Cancels the analysis in progress. Results already shown stay visible.</summary>
    public void Cancel()
    {
        // Only the token is cancelled; End still clears _busy when the task unwinds.
        if (_operation == null) return;
        _operation.Cancel();
        _status = "Cancelling…";
        Changed(nameof(Status));
    }

    /// <summary>Called by the host after the run is recalculated; a stale analysis is dropped rather
    /// than shown against the wrong run.</summary>
    public void RunChanged()
    {
        // After Dispose nothing is raised, so a disposed view gets no notifications.
        if (_disposed) return;
        // Cached table rows are cleared even when there is no report, so the next save reads the
        // table from the new run.
        _tableRows = [];
        if (_operation != null && _analysisRevision == _revision)
        {
            Abandon();
            _activity = "";
            _status = "The current run changed. Analyse it again.";
        }
        if (_report != null)
        {
            _report = null;
            Portfolios = [];
            _status = "The current run changed. Analyse it again.";
        }
        NotifyState();
    }

    public static string UseMaQuestion(MatchingAdjustmentUseRequest request)
    {
        // Uses the same filter as CanUseMa, so the question lists exactly the portfolios the
        // request would change.
        var rows = request.Report.Portfolios.Where(p =>
                p.Basis == request.Basis && !p.IsIllustration && p.MaBp is not null && p.LiabilityCount > 0)
            .Select(p => string.Create(Culture,
                $"• {p.Portfolio}: {((double?)p.MaBp)?.ToString("N2", Culture)} bp for {p.LiabilityCount:N0} liabilit{(p.LiabilityCount == 1 ? "y" : "ies")}"));
        return $"Enter the {request.Basis} matching adjustment as ALVIRIO_MatchingAdjustmentBp of the liabilities in "
               + $"each MA portfolio?\n\n{string.Join("\n", rows)}\n\n"
               + "This changes the run's inputs (the matching adjustment replaces the volatility adjustment for those liabilities) and recalculates. "
               + (request.Report.IllustrativeTable
                   ? "The fundamental spreads are the built-in table, not the PRA's or EIOPA's published figures."
                   : "Save the run to keep the change.");
    }

    private static MatchingAdjustmentPortfolioRow Row(MatchingAdjustmentPortfolioResult p)
    {
        static string Bp(double? value) => value is { } v ? v.ToString("N1", Culture) : "";
        static string Money(double? value) => value is { } v ? v.ToString("N0", Culture) : "";
        var basis = p.Basis;
        var name = p.IsIllustration ? "All bonds (no MA portfolio)" : p.Portfolio;
        var ma = Bp(p.MaBp);
        var maBefore = Bp(p.MaBeforeCapBp);
        var spread = Bp(p.WeightedSpreadBp);
        var fundamental = Bp(p.WeightedFundamentalSpreadBp);
        var predictable = p.HighlyPredictableShare is { } share
            ? share.ToString("P1", Culture) + (p.HighlyPredictableCapApplied ? " (capped)" : "") : "";
        // Left blank when no liabilities are mapped, since there is then no best estimate to show
        // at the risk-free rate.
        var atRiskFree = p.LiabilityCount > 0 ? Money(p.BestEstimateAtRiskFree) : "";
        var atRiskMa = Money(p.BestEstimateWithMa);
        var saving = Money(p.MaBenefit);
        var cover = p.AssetCover is { } c ? c.ToString("P1", Culture) : "";
        var supplied = Bp(p.SuppliedMaBp);
        var single = Bp(p.SingleRateCheckBp);
        var stress = Bp(p.SpreadStressMaChangeBp);
        var atRiskStress = Money(p.BestEstimateWithMaInSpreadStress);
        var saved = Money(p.SpreadStressOffset);
        // Example: "12 of 15 (4,500,000)" means included assets out of all assets, then the
        // included value.
        var assets = string.Create(Culture, $"{p.IncludedAssetCount:N0} of {p.AssetCount:N0} ({p.IncludedAssetValue:N0})");
        var liabilities = p.LiabilityCount.ToString("N0", Culture);
        return new MatchingAdjustmentPortfolioRow(
            basis, name, ma, maBefore, spread, fundamental, predictable, atRiskFree, atRiskMa, saving, cover,
            supplied, single, stress, atRiskStress, saved, assets, liabilities, string.Join(" ", p.Notes), p);
    }

    private void SetError(string message)
    {
        _error = message;
        Changed(nameof(Error));
        Changed(nameof(HasError));
    }

    private Action<string> Progress(long version, CancellationTokenSource operation) =>
        message =>
        {
            if (string.IsNullOrWhiteSpace(message) || !Current(version, operation)) return;
            // Long messages are cut to 200 characters plus an ellipsis so the activity line stays
            // one short line.
            _activity = message.Length > 200 ? message[..200] + "…" : message;
            Changed(nameof(Activity));
        };

    private (long Version, CancellationTokenSource Operation) Begin(string message)
    {
        // The revision is bumped before the old operation is cancelled, so that operation's own
        // catch and End already see it as stale.
        _revision++;
        _operation?.Cancel();
        _operation = new CancellationTokenSource();
        _busy = true;
        _error = "";
        _activity = "";
        _status = message;
        NotifyState();
        return (_revision, _operation);
    }

    private bool CurrentVersion(long version) => !_disposed && version == _revision;

    private bool Current(long version, CancellationTokenSource operation)
        => CurrentVersion(version) && ReferenceEquals(_operation, operation) && !operation.IsCancellationRequested;

    private void End(long version, CancellationTokenSource operation)
    {
        // Only the current operation clears the busy state; a superseded one just disposes its own
        // token source.
        if (CurrentVersion(version) && ReferenceEquals(_operation, operation))
        {
            _busy = false;
            _operation = null;
            _activity = "";
            NotifyState();
        }
        // Each operation disposes its own source here, whether or not it is still current.
        operation.Dispose();
    }

    /// <summary>Drops the operation in progress without waiting for it.</summary>
    private void Abandon()
    {
        // Bumping the revision makes any operation still running drop its result and skip its End
        // state changes.
        _revision++;
        _operation?.Cancel();
        // The token source is left to the running operation's End to dispose.
        _operation = null;
        _busy = false;
    }

    public void Dispose()
    {
        if (_disposed) return;
        Abandon();
        _disposed = true;
        _report = null;
        _tableRows = [];
    }
}
