/*
 * Turns a portfolio optimiser proposal, given as a lot id with its initial and final nominal, into
 * a before-and-after comparison of the run's regime results. The proposal comes either from the
 * optimiser's in-memory result or from a saved output workbook. Map matches each lot to the
 * optimiser input's Bonds rows by id, and through their SCR_ASSET_ID to the run's assets. From
 * that it derives resized holdings, new bond purchases, a base-currency cash delta, audit rows and
 * notes. Evaluate applies that mapping through PortfolioRebalancing and calculates both portfolios
 * with the solvency engine. WriteComparison then saves the outcome as a workbook.
 */
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using ClosedXML.Excel;
using MimeNo.Engine;
using MimeNo.Models;
using ALVIRIO_Opt = MimeNo.Optimiser;

namespace MimeNo.Services.Optimiser;

/// <summary>
/// Shows what a portfolio optimiser proposal (a set of final holdings) means for the regime outputs: the
/// proposal is applied to a copy of the run and every switched-on regime is calculated before and after.
/// A lot that names no holding of the run is read as a purchase and bought as a new bond.
/// </summary>
public static class OptimiserWhatIf
{
    /// <summary>Nominal at or below this counts as none; it is also the share of its nominal a sold-out derivative underlying keeps.</summary>
    public const double UnderlyingResidualShare = 1e-6;

    /// <summary>The proposal as the optimiser's own result reads it.</summary>
    public static IReadOnlyList<OptimiserProposalLine> FromResult(ALVIRIO_Opt.RunResult result) =>
        result.Holdings.Select(h => new OptimiserProposalLine(h.LotId, h.InitialNominal, h.FinalNominal)).ToList();

    /// <summary>
    /// Read the proposal a saved optimiser output workbook carries: its Holdings table (initial and final
    /// nominal per lot) and, from the Summary sheet, the input SHA256, the objective and the status.
    /// </summary>
    public static OptimiserSavedProposal ReadProposal(string outputWorkbookPath)
    {
        // FileShare.ReadWrite lets the workbook be opened even while another process holds it open
        // for writing.
        using var stream = new FileStream(outputWorkbookPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using var workbook = new XLWorkbook(stream);
        // Both sheets are required, so a workbook lacking either one is rejected before anything
        // is read.
        if (!workbook.Worksheets.TryGetWorksheet("Holdings", out var holdings) ||
            !workbook.Worksheets.TryGetWorksheet("Summary", out var summary))
            throw new InvalidDataException("This is not a portfolio optimiser output workbook: it has no Holdings and Summary sheets.");
        // Scans column A of Summary from the row below HoldingsRow (row 7) to the last used row,
        // matching the label case-insensitively, and returns column B of the first match. An
        // absent label gives an empty string.
        string Metric(string name)
        {
            // If Summary has no used rows, the bound falls back to HoldingsRow and the loop does
            // not run.
            for (var r = HoldingsRow + 1; r <= (summary.LastRowUsed()?.RowNumber() ?? HoldingsRow); r++)
                if (summary.Cell(r, 1).GetString().Trim().Equals(name, StringComparison.OrdinalIgnoreCase))
                    return summary.Cell(r, 2).GetString().Trim();
            return "";
        }
        // Maps each header text on the header row to its column number, ignoring case. With
        // repeated header text, the rightmost column wins because later assignments overwrite
        // earlier ones.
        var columns = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // An empty header row gives a bound of 0, so no columns are recorded and the
        // required-column check below throws.
        for (var c = 1; c <= (holdings.Row(HoldingsRow).LastCellUsed()?.Address.ColumnNumber ?? 0); c++)
            columns[holdings.Cell(HoldingsRow, c).GetString().Trim()] = c;
        // Only these three headers are required; any other columns of the table are ignored.
        foreach (var name in new[] { "LotId", "InitialNominal", "FinalNominal" })
            if (!columns.ContainsKey(name)) throw new InvalidDataException($"The Holdings sheet has no {name} column on row {HoldingsRow}.");
        var lines = new List<OptimiserProposalLine>();
        // Rows with a blank LotId are skipped. Nominal cells go through Number, so blank or
        // unreadable values count as 0.
        for (var r = HoldingsRow + 1; r <= (holdings.LastRowUsed()?.RowNumber() ?? HoldingsRow); r++)
        {
            var id = holdings.Cell(r, columns["LotId"]).GetString().Trim();
            if (id.Length == 0) continue;
            lines.Add(new OptimiserProposalLine(id, Number(holdings.Cell(r, columns["InitialNominal"])),
                Number(holdings.Cell(r, columns["FinalNominal"]))));
        }
        // Any of the three Summary values is an empty string when its label is missing.
        return new OptimiserSavedProposal(lines, Metric("Input SHA256"), Metric("Objective"), Metric("Status"));
    }

    /// <summary>Content hash of a file: SHA256 as upper-case hex.</summary>
    public static string FileHash(string path)
    {
        // The whole file content is hashed; Convert.ToHexString returns 64 upper-case hex
        // characters for a SHA256 digest.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        return Convert.ToHexString(SHA256.HashData(stream));
    }

    /// <summary>
    /// Split the proposal, in the run's units, into changes to the run's asset holdings (applied as a
    /// proportion where the nominals differ), bonds bought as new holdings (at the optimiser's dirty prices),
    /// the implied cash movement, one row per changed holding for the audit, and notes.
    /// </summary>
    public static (List<AssetPositionChange> AssetChanges, List<BondPurchase> NewBonds, double CashDelta,
        List<WhatIfPositionRow> Positions, List<string> Notes) Map(RunModel run, ALVIRIO_Opt.PortfolioInput input,
        IReadOnlyList<OptimiserProposalLine> proposal)
    {
        ArgumentNullException.ThrowIfNull(run);
        ArgumentNullException.ThrowIfNull(input);
        ArgumentNullException.ThrowIfNull(proposal);

        var notes = new List<string>();
        // Bonds and run assets are indexed by id ignoring case; when an id repeats, only its first
        // entry is used.
        var bonds = input.Bonds.GroupBy(b => b.Id, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        var runAssets = run.Assets.GroupBy(a => a.Id, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        string baseCurrency = run.ReportingCurrency.ToUpperInvariant();
        if (!input.BaseCurrency.Equals(baseCurrency, StringComparison.OrdinalIgnoreCase))
            notes.Add($"The optimiser's base currency is {input.BaseCurrency} but the run's is {baseCurrency}; cash is converted at the optimiser's FX rates.");
        // A missing or unparsable AsOfDate setting adds no note; dates are compared without their
        // time of day.
        if (input.Settings.TryGetValue("AsOfDate", out var asOfRaw) && DateTime.TryParse(asOfRaw, Inv, DateTimeStyles.None, out var asOf) && asOf.Date != run.ValuationDate.Date)
            notes.Add($"The optimiser workbook is at {asOf:yyyy-MM-dd} and the run at {run.ValuationDate:yyyy-MM-dd}.");
        // The FX rate comes from the optimiser's own table, and a currency it does not list is
        // taken at 1.0. For example, PX_DIRTY 101.5 at rate 1.1 gives dirtyBase 1.1165 per unit of
        // nominal.
        double Fx(string currency) => input.Fx.FirstOrDefault(f => f.Currency.Equals(currency, StringComparison.OrdinalIgnoreCase))?.Rate ?? 1.0;
        // True for the base currency. Otherwise it needs a run FX rate between that currency and
        // the base in either direction, and also a risk-free curve in that currency, because &&
        // binds tighter than ||.
        bool fxAvailable(string currency) => currency.Equals(baseCurrency, StringComparison.OrdinalIgnoreCase) ||
            (run.FxRates.Any(f => f.FromCurrency.Equals(currency, StringComparison.OrdinalIgnoreCase) && f.ToCurrency.Equals(baseCurrency, StringComparison.OrdinalIgnoreCase)) ||
                run.FxRates.Any(f => f.ToCurrency.Equals(currency, StringComparison.OrdinalIgnoreCase) && f.FromCurrency.Equals(baseCurrency, StringComparison.OrdinalIgnoreCase))) &&
            run.Curves.Any(c => c.Currency.Equals(currency, StringComparison.OrdinalIgnoreCase) && c.CurveType == CurveType.RFR);

        // Running base-currency cash effect: purchases and spread costs reduce it, sales increase
        // it.
        double cash = 0.0;
        // Per run asset: summed initial and final nominals of every lot mapped to it, the dirty
        // price of the last such lot, and the summed half-spread cost.
        var assetTotals = new Dictionary<string, (double Initial, double Final, double DirtyBase, double SpreadWindfall)>(StringComparer.OrdinalIgnoreCase);
        var newBonds = new List<BondPurchase>();
        var rows = new List<WhatIfPositionRow>();
        // unknown counts lots missing from the Bonds sheet; beyond counts lots with a starting
        // nominal that is not a run holding.
        int unknown = 0, beyond = 0;
        foreach (var line in proposal)
        {
            if (!bonds.TryGetValue(line.LotId, out var bond)) { unknown++; continue; }
            double dirtyBase = bond.N("PX_DIRTY") / 100.0 * Fx(bond.T("CRNCY"));
            // The bid-offer half-spread as a rate, paid on every nominal traded.
            double spreadRate = bond.N("HALF_SPREAD_BP") / 10000.0;
            var sourceId = bond.T("SCR_ASSET_ID");
            // A lot updates an existing holding only when its SCR_ASSET_ID names a run asset with
            // positive notional; any other lot is handled as a purchase of a new bond.
            if (sourceId.Length > 0 && runAssets.TryGetValue(sourceId, out var underlying) && underlying.Notional > 0)
            {
                // The first lot for an asset starts from a zero tuple. For example, lots at 100→0
                // and 50→80 with dirty 1.0 and a 10bp half spread give Initial 150, Final 80 and a
                // spread cost of 0.1 + 0.03 = 0.13.
                var t = assetTotals.GetValueOrDefault(sourceId);
                assetTotals[sourceId] = (t.Initial + line.InitialNominal, t.Final + line.FinalNominal, dirtyBase, t.SpreadWindfall + Math.Abs(line.FinalNominal - line.InitialNominal) * dirtyBase * spreadRate);
            }
            else
            {
                // Such a lot's starting nominal is only counted for the note; it is never sold,
                // because the run does not hold it.
                if (line.InitialNominal > UnderlyingResidualShare) beyond++;
                // A lot ending at or below the tolerance buys nothing.
                if (line.FinalNominal <= UnderlyingResidualShare) continue;
                if (!fxAvailable(bond.T("CRNCY"))) { notes.Add($"Lot {bond.Id} is in {bond.T("CRNCY")}, for which the run has no FX rate or risk-free curve: its purchase is left out."); continue; }
                if (sourceId.Length > 0) notes.Add($"Lot {bond.Id} names asset {sourceId}, which is not in the run (or has no nominal); it is bought as a new bond.");
                // For example, buying 1,000,000 at dirtyBase 1.1165 with spreadRate 0.001 lowers
                // cash by 1,117,616.5.
                cash -= line.FinalNominal * dirtyBase * (1 + spreadRate);
                bool government = bond.T("SECURITY_TYP") == "GOVT";
                // The asset class comes from SCR_ASSET_CLASS when it is set; otherwise it is
                // sovereign for SECURITY_TYP GOVT and corporate for anything else.
                string assetClass = bond.T("SCR_ASSET_CLASS") is { Length: > 0 } c ? c : government ? "Sovereign bond" : "Corporate bond";
                // The name falls back to the id, the coupon frequency is at least 1, and the issue
                // date stays null when the Dates table lacks ISSUE_DT.
                newBonds.Add(new BondPurchase { Id = bond.Id, Name = bond.T("SECURITY_NAME").Length > 0 ? bond.T("SECURITY_NAME") : bond.Id,
                    Issuer = bond.T("ISSUER_ID"), IssuerGroup = bond.T("PARENT_ID"), Currency = bond.T("CRNCY"), AssetClass = assetClass,
                    CicCode = bond.T("SCR_CIC"), Notional = line.FinalNominal, DirtyPricePer100 = bond.N("PX_DIRTY"), CouponRate = bond.N("CPN"),
                    CouponFrequency = (int)Math.Max(1, bond.N("CPN_FREQ")), MaturityDate = bond.D("MATURITY"),
                    IssueDate = bond.Dates.TryGetValue("ISSUE_DT", out var issue) ? issue : null, Rating = bond.T("RTG_SP") });
                // The audit row starts from nominal 0 and shows the value at the dirty price,
                // without the spread.
                rows.Add(new WhatIfPositionRow(bond.Id, bond.T("SECURITY_NAME"), bond.T("CRNCY"), 0, line.FinalNominal, line.FinalNominal * dirtyBase, "Buy (new bond)"));
            }
        }
        if (unknown > 0) notes.Add($"{unknown} proposal lot(s) are not on the optimiser workbook's Bonds sheet and were ignored. Load the proposal with the input workbook it was solved from.");
        if (assetTotals.Count == 0 && newBonds.Count > 0)
            notes.Add("No lot of this proposal is a holding of the run (none carries an SCR_ASSET_ID of it): was the workbook built from another run? Every bond the proposal ends with is bought as a new bond.");
        if (beyond > 0) notes.Add($"{beyond} lot(s) hold an existing nominal in the optimiser workbook that the run does not hold (no SCR_ASSET_ID of the run): their sales are not the run's and are ignored; what the proposal ends with is bought.");

        var changes = new List<AssetPositionChange>();
        // Derivatives are grouped by their trimmed underlying asset id, so an underlying can be
        // looked up for each asset total below.
        var derivativesByUnderlying = run.Derivatives.Where(d => !string.IsNullOrWhiteSpace(d.IcsNdsr?.UnderlyingAssetId))
            .GroupBy(d => d.IcsNdsr!.UnderlyingAssetId!.Trim(), StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.ToList(), StringComparer.OrdinalIgnoreCase);
        foreach (var (assetId, totals) in assetTotals)
        {
            var asset = runAssets[assetId];
            double nominalAfter = totals.Final;
            double ratio = 1.0;
            // The proportion applies when the run's notional and the workbook's initial nominal
            // differ by more than one millionth of the notional, or by more than 1e-6 absolute
            // when the notional is below 1. For example, run 200 against workbook 100 gives ratio
            // 2, so a final of 80 becomes 160.
            if (totals.Initial > 0 && Math.Abs(totals.Initial - asset.Notional) > UnderlyingResidualShare * Math.Max(1, asset.Notional))
            {
                ratio = asset.Notional / totals.Initial;
                nominalAfter = totals.Final * ratio;
                notes.Add($"Asset {assetId}: the run's nominal ({asset.Notional:N0}) differs from the optimiser workbook's ({totals.Initial:N0}); the proposal is applied as a proportion.");
            }
            else if (totals.Initial <= 0) nominalAfter = asset.Notional + totals.Final;
            // For example, a sold-out underlying of notional 1,000,000 is kept at 1.
            if (nominalAfter <= UnderlyingResidualShare && derivativesByUnderlying.TryGetValue(assetId, out var usedBy))
            {
                // A sold-out underlying keeps a sliver of its nominal so that the derivatives priced from it can still be revalued.
                nominalAfter = asset.Notional * UnderlyingResidualShare;
                notes.Add($"Asset {assetId} is sold out but is the underlying of derivative(s) {string.Join(", ", usedBy.Select(d => d.Name.Length > 0 ? $"{d.Id} ({d.Name})" : d.Id))}, which the run revalues from it: " +
                    $"the what-if keeps it as their pricing reference at {UnderlyingResidualShare:0.####%} of its nominal ({asset.Currency} {nominalAfter:N2}) and holds the rest of the sale as cash.");
            }
            changes.Add(new AssetPositionChange(assetId, nominalAfter));
            // For example, 200→160 at dirty 1.0 adds 40 to cash, less the spread cost scaled by
            // the same ratio.
            cash -= (nominalAfter - asset.Notional) * totals.DirtyBase + totals.SpreadWindfall * ratio;
            // A row is written only when the change exceeds the same tolerance used for the
            // proportion test.
            if (Math.Abs(nominalAfter - asset.Notional) > UnderlyingResidualShare * Math.Max(1, asset.Notional))
                rows.Add(new WhatIfPositionRow(assetId, asset.Name, asset.Currency, asset.Notional, nominalAfter, (nominalAfter - asset.Notional) * totals.DirtyBase,
                    nominalAfter <= UnderlyingResidualShare || (derivativesByUnderlying.ContainsKey(assetId) && nominalAfter <= asset.Notional * UnderlyingResidualShare * 1.000000001)
                        ? "Sell out" : nominalAfter > asset.Notional ? "Buy more" : "Sell part"));
        }
        // Position rows are grouped by their action text, then by asset id ignoring case.
        return (changes, newBonds, cash, rows.OrderBy(p => p.Action).ThenBy(p => p.AssetId, StringComparer.OrdinalIgnoreCase).ToList(), notes);
    }

    /// <summary>Run the proposal through the application's calculation on a copy of the run.</summary>
    public static OptimiserWhatIfResult Evaluate(RunModel run, ALVIRIO_Opt.PortfolioInput input, IReadOnlyList<OptimiserProposalLine> proposal, Action<string>? progress = null)
    {
        var (assetChanges, newBonds, cashDelta, rows, notes) = Map(run, input, proposal);

        progress?.Invoke("Applying the proposal to a copy of the run");
        // The rebalanced run returned here is the one calculated for the "after" side.
        var rebalanced = PortfolioRebalancing.Apply(run, assetChanges, newBonds, cashDelta);
        // Today's portfolio is calculated on a copy set to the Base scenario with no key-rate bucket.
        var scenarioRun = RunModelCloning.Clone(run, "The run could not be copied for the what-if.");
        scenarioRun.ActiveScenario = "Base";
        scenarioRun.ActiveKeyRateBucket = string.Empty;
        var model = new SolvencyCalculationEngine();
        progress?.Invoke("Calculating today's portfolio");
        var before = model.Calculate(scenarioRun, null);
        progress?.Invoke("Calculating the proposed portfolio");
        var after = new SolvencyCalculationEngine().Calculate(rebalanced.Run, null);
        // The comparison is built from the original run together with both calculation results.
        var comparison = PortfolioRebalancing.Compare(run, before, after);
        // Map's notes come first, followed by those from the rebalancing.
        return new OptimiserWhatIfResult { Rebalanced = rebalanced, Before = before, After = after, Rows = comparison,
            Positions = rows, Notes = notes.Concat(rebalanced.Notes).ToList(), RunName = run.RunName, BaseCurrency = run.ReportingCurrency,
            ValuationDate = run.ValuationDate.Date };
    }

    /// <summary>Header row of the table on the Holdings sheet; the data start on the row below.</summary>
    private const int HoldingsRow = 6;

    /// <summary>
    /// Write the comparison to a workbook: a Start sheet with the run and method, then the regime
    /// comparison, the position changes and the notes.
    /// </summary>
    public static void WriteComparison(string path, OptimiserWhatIfResult result)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        using var workbook = new XLWorkbook();
        var start = workbook.Worksheets.Add("Start");
        start.Cell(1, 1).Value = "Portfolio optimiser — what-if comparison";
        start.Cell(1, 1).Style.Font.FontSize = 14; start.Cell(1, 1).Style.Font.Bold = true;
        // Date values get the date-only cell format; anything else is written as text in the
        // current culture.
        var provenance = new (string Label, object Value)[]
        {
            ("Run", result.RunName), ("Valuation date", result.ValuationDate), ("Base currency", result.BaseCurrency),
            ("What changed", result.Summary), ("Method", "The proposed holdings were applied to a copy of the run and every switched-on regime was recalculated with its inputs otherwise unchanged (Base scenario). The optimiser's per-holding coefficients are linear approximations; these figures are the regimes' own results.")
        };
        for (var i = 0; i < provenance.Length; i++)
        {
            start.Cell(i + 3, 1).Value = provenance[i].Label; start.Cell(i + 3, 1).Style.Font.Bold = true;
            if (provenance[i].Value is DateTime d) { start.Cell(i + 3, 2).Value = d; start.Cell(i + 3, 2).Style.DateFormat.Format = DateOnlyFormat; }
            else start.Cell(i + 3, 2).Value = Convert.ToString(provenance[i].Value, CultureInfo.CurrentCulture) ?? "";
            start.Cell(i + 3, 2).Style.Alignment.WrapText = true;
        }
        start.Column(1).Width = 18; start.Column(2).Width = 110;
        var grid = workbook.Worksheets.Add("RegimeComparison");
        // One row per comparison measure; ratio measures are shown as percentages, all others in
        // the base currency.
        Header(grid, ["Regime", "Measure", "Before", "After", "Change", "Units"]);
        var r = 2;
        foreach (var row in result.Rows)
        {
            grid.Cell(r, 1).Value = row.Regime; grid.Cell(r, 2).Value = row.Measure;
            Value(grid.Cell(r, 3), row.Before, row.IsRatio); Value(grid.Cell(r, 4), row.After, row.IsRatio); Value(grid.Cell(r, 5), row.Change, row.IsRatio);
            grid.Cell(r, 6).Value = row.IsRatio ? "ratio" : result.BaseCurrency;
            r++;
        }
        grid.Columns(1, 2).Width = 30.0; grid.Columns(3, 5).Width = 20.0; grid.SheetView.FreezeRows(1);
        var positions = workbook.Worksheets.Add("PositionChanges");
        Header(positions, ["Asset ID", "Name", "Currency", "Nominal before", "Nominal after", "Market value change (" + result.BaseCurrency + ")", "Action"]);
        r = 2;
        foreach (var p in result.Positions)
        {
            positions.Cell(r, 1).Value = p.AssetId; positions.Cell(r, 2).Value = p.Name; positions.Cell(r, 3).Value = p.Currency;
            positions.Cell(r, 4).Value = p.NominalBefore; positions.Cell(r, 5).Value = p.NominalAfter; positions.Cell(r, 6).Value = p.ValueChangeBase; positions.Cell(r, 7).Value = p.Action;
            // Nominals and value change use a thousands format with negatives shown in red.
            positions.Range(r, 4, r, 6).Style.NumberFormat.Format = "#,##0;[Red]-#,##0";
            r++;
        }
        positions.Column(1).Width = 22; positions.Column(2).Width = 40; positions.Columns(3, 7).Width = 18; positions.SheetView.FreezeRows(1);
        var notes = workbook.Worksheets.Add("Notes");
        Header(notes, ["Note"]);
        r = 2;
        // An empty notes list still writes one "No notes." row.
        foreach (var note in result.Notes.DefaultIfEmpty("No notes."))
        {
            notes.Cell(r, 1).Value = note; notes.Cell(r, 1).Style.Alignment.WrapText = true; r++;
        }
        notes.Column(1).Width = 140;
        // Saved to a staging file and moved into place, so a crash mid-save leaves no truncated workbook.
        var full = Path.GetFullPath(path);
        Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        // The staging file sits in the target's own folder, so the move stays on the same volume.
        // The finally block removes it if the save or the move fails.
        var staging = Path.Combine(Path.GetDirectoryName(full)!, $".whatif_{Guid.NewGuid():N}.xlsx");
        try { workbook.SaveAs(staging); File.Move(staging, full, overwrite: true); }
        finally { if (File.Exists(staging)) File.Delete(staging); }
    }

    private const string DateOnlyFormat = "yyyy-mm-dd";

    private static void Header(IXLWorksheet sheet, string[] headers)
    {
        // Headers go on row 1 from column A, and the filled bold style covers exactly those cells.
        for (var c = 0; c < headers.Length; c++) sheet.Cell(1, c + 1).Value = headers[c];
        var header = sheet.Range(1, 1, 1, headers.Length);
        header.Style.Fill.BackgroundColor = XLColor.FromHtml("#17365D"); header.Style.Font.FontColor = XLColor.White; header.Style.Font.Bold = true;
    }

    /// <summary>A missing or non-finite number reads as n/a, never as a zero.</summary>
    private static void Value(IXLCell cell, double? value, bool ratio)
    {
        // Null, NaN and infinite values are written as the text "n/a"; only finite values get a
        // number format.
        if (value is not { } v || !double.IsFinite(v)) { cell.Value = "n/a"; return; }
        cell.Value = v; cell.Style.NumberFormat.Format = ratio ? "0.0%" : "#,##0;[Red]-#,##0";
    }

    private static double Number(IXLCell cell)
    {
        // An empty cell reads as 0. A numeric cell is used directly when finite; text is parsed
        // with the invariant culture, and anything unparsable also reads as 0.
        if (cell.IsEmpty()) return 0.0;
        if (cell.TryGetValue<double>(out var d) && double.IsFinite(d)) return d;
        return double.TryParse(cell.GetString(), NumberStyles.Float, Inv, out d) ? d : 0.0;
    }

    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
}
