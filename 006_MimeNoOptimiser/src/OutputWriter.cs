/*
 * Turns a finished optimisation run, or a failed one, into a new Excel workbook, with one sheet
 * per result collection. Write builds a Summary sheet row by row, adds record sheets through
 * WriteRecords, replaces some summary values with formulas over the Holdings sheet, formats the
 * cells, stamps the workbook and saves it. WriteFailure follows the same path with a status sheet,
 * the validation issues and the log. Every sheet shares the layout set by WriteTable: a title in
 * row 2, a note in row 4, headers in row 6 and data from row 7. Both entry points end in
 * SaveAtomically, which never replaces an existing file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using ClosedXML.Excel;

namespace MimeNo.Optimiser;

/// <summary>Writes a successful run, or a structured failure, as a clean Excel workbook.</summary>
public static class OutputWriter
{
    /// <summary>
    /// Hex RGB fill for the header row of every table, applied over the table theme.
    /// </summary>
    private const string Navy = "18324D";

    /// <summary>
    /// The cell addresses used below depend on the order of the summary list. Entry n lands on row
    /// n + 7, so Status is row 7, Total market value row 16 and Cashflow horizon end row 33.
    /// </summary>
    public static void Write(RunResult r, PortfolioInput input, string outputPath, string? stamp = null)
    {
        // The output path is made absolute and compared without regard to case with the source
        // path, so a run cannot write over the workbook it read.
        if (Path.GetFullPath(outputPath).Equals(input.SourcePath, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Output path must differ from the input workbook.");
        // The workbook lives only in memory until SaveAtomically runs. The using declaration
        // disposes it when Write returns or throws.
        using var wb = new XLWorkbook();
        var ws = wb.AddWorksheet("Summary");
        var summary = new List<object[]>
        {
            new object[] { "Status", r.Status, "", "A feasible time-limited result is labelled explicitly." },
            new object[] { "Objective", r.Objective, "", "Uses workbook settings or the GUI objective override." },
            new object[] { "Solver", r.Solver, "", "" }, new object[] { "Solver version", r.SolverVersion, "", "" },
            new object[] { "Proven optimal", r.ProvenOptimal, "", "TRUE when the solver proved optimality within the configured numerical and MIP tolerances. Always FALSE for the nonlinear objective, which may stop at a local optimum." },
            new object[] { "As of date", r.AsOfDate, "date", "" }, new object[] { "Base currency", r.BaseCurrency, "", "" },
            new object[] { "Elapsed solve time", r.Seconds, "seconds", "Includes preparation, soft priority and fractional iterations." },
            new object[] { "Input SHA256", r.SourceHash, "", "Identifies the exact input bytes." },
            new object[] { "Total market value", r.MarketValue, r.BaseCurrency, "Dirty market value, excludes cash." },
            new object[] { "Total book value", r.BookValue, r.BaseCurrency, "Fixed per-lot book price coefficients." },
            new object[] { "Weighted book yield", r.WeightedBookYield, "fraction", "Book-value weights. This is not aggregate cashflow IRR." },
            new object[] { "Weighted yield to worst", r.WeightedMarketYield, "fraction", "Market-value weights of supplied yield scores." },
            new object[] { "Annual book income proxy", r.AnnualBookIncome, r.BaseCurrency, "Book value multiplied by supplied book yield." },
            new object[] { "Market-weighted duration", r.WeightedDuration, "years", "Supplied duration coefficients." },
            new object[] { "Expected one-year return", r.ExpectedReturn, "fraction", "Supplied expected-return coefficients." },
            new object[] { "Factor model volatility", r.ModelVolatility, "fraction p.a.", "Independent factors plus issuer-security idiosyncratic components." },
            new object[] { "Factor model tracking error", r.TrackingError, "fraction p.a.", "Relative to supplied benchmark weights." },
            new object[] { "Scenario CVaR", r.Cvar, r.BaseCurrency, "Exact probability-weighted tail of the supplied discrete losses." },
            new object[] { "Gross traded market value", r.Turnover, r.BaseCurrency, "Purchases plus sales at mid prices." },
            new object[] { "Transaction cost", r.TransactionCost, r.BaseCurrency, "Half-spread times gross traded mid value." },
            new object[] { "Settlement cash", r.SettlementCash, r.BaseCurrency, "Funding plus sales less purchase cash and transaction costs." },
            new object[] { "Selected bond lots", r.HoldingCount, "lots", "Rows with market value greater than 0.01 base-currency units." },
            new object[] { "Maximum model residual", r.MaxHardResidual, "normalised units", "Recomputed rows, bounds and integer values." },
            new object[] { "MIP relative gap", r.MipGap, "fraction", "Blank for continuous models." },
            new object[] { "Soft breaches", r.Constraints.Count(c => c.Status == "SOFT BREACH"), "expanded constraints", "Only SOFT limits may breach." },
            new object[] { "Cashflow horizon end", r.Cashflows.Last().PeriodEnd, "date", "Cash solvency is checked at all dated events within this horizon." },
            new object[] { "Annual management fee", r.AnnualManagementFee, r.BaseCurrency, "MGMT_FEE_BP of each holding's market value; schema 2.x workbooks pay it from the cash ledger each Calendar period." },
            new object[] { "Cost of capital", r.CapitalCost, r.BaseCurrency, "Σ capital × max(0, CostOfCapitalRate − yield) × annuity over the remaining term (the MIN_FUNDING_AND_CAPITAL_COST charge)." },
            new object[] { "Implied liability spread", r.LiabilityMatching?.ImpliedSpreadBp, "bp", "Spread over the base curve at which the liability payments are worth the assets they use (sheet LiabilityMatching)." },
            new object[] { "Binding limits with a shadow price", r.ShadowPrices.Count, "limits", "Ranked on sheet ShadowPrices." }
        };
        WriteTable(ws, "Portfolio optimisation result", SummaryHeaders, summary);
        // These widths override the ones WriteTable just set, so they must come after it.
        ws.Column(1).Width = 32; ws.Column(2).Width = 32; ws.Column(3).Width = 22; ws.Column(4).Width = 88;
        ws.Column(4).Style.Alignment.WrapText = true;
        // Rows 7 to 37 are the 31 summary entries. They get taller rows so the wrapped definitions
        // fit.
        ws.Rows(7, summary.Count + 6).Height = 30;
        // B15 holds the input hash, a long unbroken string, so it wraps and its row is made
        // taller.
        ws.Cell("B15").Style.Alignment.WrapText = true;
        ws.Row(15).Height = 42;

        WriteRecords(wb, "Holdings", "Final holdings and book lots", r.Holdings);
        // A trade is listed only where the absolute nominal change exceeds 0.001. Smaller changes
        // are treated as no trade.
        var trades = r.Holdings.Where(h => Math.Abs(h.ChangeNominal) > .001).Select(h =>
        {
            // Single throws if no bond, or more than one bond, has the lot's Id.
            var bond = input.Bonds.Single(b => b.Id == h.LotId);
            // The mid value is the traded nominal times the currency's FX factor times PX_DIRTY
            // over 100. For example, a sale of 2,000,000 at FX 1.1 and 98.5 gives 2,167,000.
            double mid = Math.Abs(h.ChangeNominal) * input.FxFor(h.Currency) * bond.N("PX_DIRTY") / 100.0;
            // Buying spends the mid value plus the cost. Selling brings in the mid value less the
            // cost, so that sale with a cost of 1,000 has a cash impact of 2,166,000.
            return new { h.LotId, h.Isin, h.Currency, Side = h.ChangeNominal > 0 ? "BUY" : "SELL", NominalTraded = Math.Abs(h.ChangeNominal), MidValue = mid, h.TransactionCost, CashImpact = h.ChangeNominal > 0 ? -mid - h.TransactionCost : mid - h.TransactionCost };
        }).ToList();
        WriteRecords(wb, "Trades", "Proposed trades", trades);
        WriteRecords(wb, "ConstraintResults", "Constraint results by expanded group and event date", r.Constraints);
        WriteRecords(wb, "ShadowPrices", "Shadow prices of the binding limits", r.ShadowPrices);
        // Replaces the generic units note that WriteTable put in A4 of this sheet with the run's
        // shadow-price note, or with a fallback when the note is empty.
        wb.Worksheet("ShadowPrices").Cell(4, 1).Value = r.ShadowPriceNote.Length > 0 ? r.ShadowPriceNote
            : "Shadow prices were not computed for this run.";

        var lm = r.LiabilityMatching;
        // The LiabilityMatching sheet exists only when the run produced liability results. Its
        // summary row on Summary is left blank otherwise.
        if (lm is not null)
        {
            var rows = new List<object[]>
            {
                new object[] { "Liability payments", lm.LiabilityPayments, r.BaseCurrency, "Total of the payments on the Liabilities sheet, in base currency at the FX of each date." },
                new object[] { "Liability value at the risk-free curve", lm.LiabilityPvRiskFree, r.BaseCurrency, "The payments discounted on the base currency curve." },
                new object[] { "Bond market value", lm.BondMarketValue, r.BaseCurrency, "The optimised holdings at their dirty prices." },
                new object[] { "Day-one cash", lm.DayOneCash, r.BaseCurrency, "Cash left after the trades on day one (funding plus sales less purchases and costs)." },
                new object[] { "Surplus at the horizon", lm.SurplusAtHorizon, r.BaseCurrency, "Terminal wealth: cash at the horizon plus the value of the bond flows after it." },
                new object[] { "Surplus, present value", lm.SurplusPv, r.BaseCurrency, "The surplus discounted to today on the base curve." },
                new object[] { "Assets for the liabilities", lm.AssetsForLiabilities, r.BaseCurrency, "Bond market value plus day-one cash less the surplus's present value: the assets the liability payments use (under the Bermuda scenario-based approach, the best estimate in the base scenario)." },
                new object[] { "Implied liability spread", lm.ImpliedSpreadBp, "bp", "The spread over the base risk-free curve at which the liability payments are worth the assets for the liabilities." },
                new object[] { "Credit-cost haircuts applied", lm.CreditCostsApplied, "", "Whether the default-and-downgrade cost tables reduced the bonds' cash flows in the ledger (setting CreditCostHaircuts)." },
                new object[] { "Holdings with a cost table", lm.HaircutLots, "lots", "Held lots whose CREDIT_COST_TABLE applied." },
                new object[] { "Contractual bond receipts", lm.ContractualReceipts, r.BaseCurrency, "The holdings' coupons and principal inside the horizon before haircuts." },
                new object[] { "Default-and-downgrade haircuts", lm.CreditCostHaircuts, r.BaseCurrency, "The receipts the cost tables took away." },
                new object[] { "Haircuts, present value", lm.CreditCostHaircutPv, r.BaseCurrency, "Their value today on the base curve." }
            };
            WriteTable(wb.AddWorksheet("LiabilityMatching"), "How the portfolio meets the liabilities", new[] { "METRIC", "VALUE", "UNITS", "DEFINITION" }, rows);
            // Fetches the sheet just added by name so that its definition column can be widened.
            var lmws = wb.Worksheet("LiabilityMatching");
            lmws.Column(4).Width = 90; lmws.Column(4).Style.Alignment.WrapText = true;
        }
        // Skipped when the run has no cash ledger, so the sheet is absent rather than empty.
        if (r.MatchingProfile.Count > 0)
            WriteRecords(wb, "MatchingProfile", "Cash ledger by period (base currency)", r.MatchingProfile);
        WriteRecords(wb, "Cashflow", "Monthly cash account summary from dated events", r.Cashflows);
        WriteRecords(wb, "Exposure", "Market value exposure", r.Exposures);
        WriteRecords(wb, "Stress", "Scenario price losses", r.Stress);
        WriteRecords(wb, "Risk", "Independent factor exposures", r.Risk);
        WriteRecords(wb, "RunLog", "Run log", r.Log.Select((line, i) => new { Sequence = i + 1, Message = line }).ToList());
        // Settings whose keys start with an underscore are left out of the written settings.
        WriteRecords(wb, "RunSettings", "Settings used for this run", input.Settings.Where(kv => !kv.Key.StartsWith('_')).Select(kv => new { Setting = kv.Key, Value = kv.Value }).ToList());

        // Aggregates that can be recomputed from the Holdings sheet are written as formulas;
        // the other summary entries stay static values.
        int holdingLast = r.Holdings.Count + 6;
        ws.Cell("B16").FormulaA1 = $"SUM(Holdings!K7:K{holdingLast})";
        ws.Cell("B17").FormulaA1 = $"SUM(Holdings!L7:L{holdingLast})";
        // The book-value-weighted yield is the yield-times-book sum over the book total in B17, so
        // B17 must be filled first. B20 holds the same numerator without the division.
        ws.Cell("B18").FormulaA1 = $"SUMPRODUCT(Holdings!L7:L{holdingLast},Holdings!N7:N{holdingLast})/B17";
        ws.Cell("B20").FormulaA1 = $"SUMPRODUCT(Holdings!L7:L{holdingLast},Holdings!N7:N{holdingLast})";
        // The market-weighted duration divides by the market value total in B16.
        ws.Cell("B21").FormulaA1 = $"SUMPRODUCT(Holdings!K7:K{holdingLast},Holdings!O7:O{holdingLast})/B16";
        // Green marks the cells that are formulas rather than static values.
        foreach (var row in new[] { 16, 17, 18, 20, 21 }) ws.Cell(row, 2).Style.Font.FontColor = XLColor.FromHtml("008000");
        // These rows hold fractions: the two yields, expected return, volatility, tracking error
        // and MIP gap.
        foreach (var row in new[] { 18, 19, 22, 23, 24, 31 }) ws.Cell(row, 2).Style.NumberFormat.Format = "0.0000%";
        ws.Cell("B12").Style.DateFormat.Format = "yyyy-mm-dd"; ws.Cell("B33").Style.DateFormat.Format = "yyyy-mm-dd";
        ws.Cell("B14").Style.NumberFormat.Format = "0.00";
        // B21 is duration in years and B30 is the model residual, which may be tiny, so it uses
        // scientific notation.
        ws.Cell("B21").Style.NumberFormat.Format = "0.0000"; ws.Cell("B30").Style.NumberFormat.Format = "0.00E+00";
        var cr = wb.Worksheet("ConstraintResults");
        cr.Column(2).Width = 24; cr.Column(3).Width = 24; cr.Column(4).Width = 26; cr.Column(11).Width = 22;
        // Column 11 of ConstraintResults is highlighted where its text equals SOFT BREACH. The
        // range follows the same row-7 start as the data.
        cr.Range(7, 11, r.Constraints.Count + 6, 11).AddConditionalFormat().WhenEquals("\"SOFT BREACH\"")
          .Fill.SetBackgroundColor(XLColor.FromHtml("FFF0CC"));
        for (int i = 0; i < r.Constraints.Count; i++)
        {
            var c = r.Constraints[i];
            string fmt = c.Units == "fraction" ? "0.0000%" : c.Type == "AVERAGE" ? "0.0000" : c.Type.EndsWith("COUNT", StringComparison.Ordinal) ? "0" : "#,##0.0000;(#,##0.0000);-";
            cr.Range(i + 7, 6, i + 7, 9).Style.NumberFormat.Format = fmt;
        }
        // Evaluates the formulas so the saved file carries their computed values.
        wb.RecalculateAllFormulas();
        // The stamp is applied after all sheets exist, so each one gets it in its header and
        // footer.
        OutputStamp.Apply(wb, stamp);
        SaveAtomically(wb, outputPath);
    }

    /// <summary>
    /// Used when no portfolio exists. It writes only the status, the validation issues and the log,
    /// through the same table layout, stamp and save as Write.
    /// </summary>
    public static void WriteFailure(string path, string status, IEnumerable<Issue> issues, IEnumerable<string> log, string? stamp = null)
    {
        using var wb = new XLWorkbook();
        var ws = wb.AddWorksheet("Summary");
        WriteTable(ws, "Run did not produce a portfolio", StatusHeaders, new List<object[]>
        {
            new object[] { status, "Review validation issues and solver log. No optimised holdings are included." }
        });
        WriteRecords(wb, "Validation", "Validation issues", issues.ToList());
        WriteRecords(wb, "RunLog", "Run messages", log.Select((s, i) => new { Sequence = i + 1, Message = s }).ToList());
        OutputStamp.Apply(wb, stamp);
        SaveAtomically(wb, path);
    }

    /// <summary>
    /// Creates the target directory if needed and refuses a path that already exists. The temporary
    /// file is placed in the same directory under a dot-prefixed GUID name, so the move is a rename
    /// within one volume.
    /// </summary>
    private static void SaveAtomically(XLWorkbook wb, string path)
    {
        path = Path.GetFullPath(path); Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        if (File.Exists(path)) throw new IOException("Output file already exists. Choose a new output filename.");
        // Saved to a temporary file first and then moved, so a partial save never appears under the output name.
        string temporaryPath = Path.Combine(Path.GetDirectoryName(path)!, "." + Guid.NewGuid().ToString("N") + ".xlsx");
        // The move does not overwrite, so a file that appears under the output name during the
        // save makes it throw. The finally block removes the temporary file after a failed save or
        // move. After a successful move, no temporary file is left.
        try { wb.SaveAs(temporaryPath); File.Move(temporaryPath, path, overwrite: false); }
        finally { if (File.Exists(temporaryPath)) File.Delete(temporaryPath); }
    }

    /// <summary>
    /// Each public instance property of T becomes one column, named after the property, in the
    /// order reflection returns. An empty list still yields a header row and a one-row table.
    /// </summary>
    private static void WriteRecords<T>(XLWorkbook wb, string sheet, string title, List<T> records)
    {
        var props = typeof(T).GetProperties(BindingFlags.Public | BindingFlags.Instance);
        var rows = records.Select(r => props.Select(p => p.GetValue(r)).ToArray()).ToList();
        WriteTable(wb.AddWorksheet(sheet), title, props.Select(p => p.Name).ToArray(), rows);
    }

    /// <summary>
    /// Writes the fixed sheet layout and styles the sheet. Row indices in the callers assume data
    /// starts at row 7.
    /// </summary>
    private static void WriteTable(IXLWorksheet ws, string title, string[] headers, List<object[]> rows)
    {
        ws.Style.Font.FontName = "Arial"; ws.Style.Font.FontSize = 10;
        ws.ShowGridLines = false;
        ws.Cell(2, 1).Value = title; ws.Cell(2, 1).Style.Font.FontSize = 16; ws.Cell(2, 1).Style.Font.Bold = true;
        ws.Cell(4, 1).Value = "Amounts in base currency unless a nominal currency or other unit is shown.";
        ws.Cell(4, 1).Style.Font.Italic = true;
        for (int c = 0; c < headers.Length; c++) ws.Cell(6, c + 1).Value = headers[c];
        for (int r = 0; r < rows.Count; r++)
        {
            for (int c = 0; c < rows[r].Length; c++)
            {
                var cell = ws.Cell(r + 7, c + 1);
                // Cell types are chosen by the value's runtime type. Null leaves the cell empty
                // and dates get an ISO format. Types not matched, such as decimal or long, are
                // written as their ToString text.
                switch (rows[r][c])
                {
                    case null: break;
                    case string s: cell.Value = s; break;
                    case bool b: cell.Value = b; break;
                    case DateTime d: cell.Value = d; cell.Style.DateFormat.Format = "yyyy-mm-dd"; break;
                    case double d:
                        // NaN and infinities become the text n.a., since Excel cannot store them
                        // as numbers.
                        if (double.IsFinite(d)) cell.Value = d;
                        else cell.Value = "n.a.";
                        cell.Style.NumberFormat.Format = "#,##0.0000;(#,##0.0000);-"; break;
                    case int i: cell.Value = i; break;
                    default: cell.Value = rows[r][c].ToString() ?? ""; break;
                }
            }
        }
        // The range ends at row 7 or later, so a sheet without data still has one body row. The
        // table name is the sheet name without spaces plus Table, for example
        // ConstraintResultsTable.
        var table = ws.Range(6, 1, Math.Max(7, rows.Count + 6), headers.Length).CreateTable(sheetNameSafe(ws.Name) + "Table");
        table.Theme = XLTableTheme.TableStyleMedium2;
        ws.Range(6, 1, 6, headers.Length).Style.Fill.BackgroundColor = XLColor.FromHtml(Navy);
        ws.Range(6, 1, 6, headers.Length).Style.Font.FontColor = XLColor.White;
        ws.Rows(6, Math.Max(7, rows.Count + 6)).Height = 22;
        // Widths are measured from the header row down to row 100 at most. Each is then padded by
        // 2 and held between 16 and 42.
        ws.Columns(1, headers.Length).AdjustToContents(6, Math.Min(rows.Count + 6, 100));
        foreach (var col in ws.Columns(1, headers.Length)) col.Width = Math.Clamp(col.Width + 2, 16, 42);
        // Freezes rows 1 to 6, so the title, note and headers stay in view while scrolling.
        ws.SheetView.FreezeRows(6);
    }

    /// <summary>
    /// Strips spaces from a sheet name so it can be used in a table name.
    /// </summary>
    private static string sheetNameSafe(string name) => name.Replace(" ", "");
    /// <summary>
    /// Four columns on the Summary sheet, matching the four values in each summary entry.
    /// </summary>
    private static readonly string[] SummaryHeaders = new[] { "METRIC", "VALUE", "UNITS", "DEFINITION" };
    /// <summary>
    /// Two columns on the failure sheet, matching the status and message written by WriteFailure.
    /// </summary>
    private static readonly string[] StatusHeaders = new[] { "STATUS", "MESSAGE" };
}
