/*
 * Writes an optimiser run to a new Excel workbook without ever touching an existing file.
 * OutputWriter first writes the base workbook to a temporary file in the target's directory. That
 * file is reopened and the scenario sheets are appended. When planning is enabled, reflected
 * record tables, the calendar, a swap cashflow matrix, an assumptions table and extra Summary
 * lines are added too. The stamp is applied, the workbook is saved back to the temporary file, and
 * that file is then renamed to the requested path. Records turns any sequence into a table from
 * its element type's public properties, and SwapMatrix pivots swap cashflows by leg and calendar
 * period.
 */
using System.Reflection;
using ClosedXML.Excel;

namespace MimeNo.Optimiser;

public static class PortfolioOutput
{
    public static void Write(
        RunResult result, PortfolioInput input, string path, string? stamp = null)
    {
        // An existing file is never overwritten, and the worksheet being read is never used as the
        // output target.
        if (File.Exists(path) ||
            Path.GetFullPath(path).Equals(Path.GetFullPath(input.SourcePath),
                StringComparison.OrdinalIgnoreCase))
        {
            throw new IOException("Choose a new output filename.");
        }
        // The temporary file sits in the same directory as the target, so the final move stays on
        // one volume. The GUID keeps its name apart from other runs writing to the same folder.
        var temporary = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(path))!,
            ".planning_" + Guid.NewGuid().ToString("N") + ".xlsx");
        try
        {
            OutputWriter.Write(result, input, temporary, stamp);
            using (var wb = new XLWorkbook(temporary))
            {
                ScenarioReporting.Append(wb, input, result);
                if (input.PlanningEnabled)
                {
                    // Worksheets.Add rejects a name already in the workbook, so each tab name here
                    // must differ from every sheet the earlier writers created.
                    Records(wb, "FutureTrades", result.FutureTrades);
                    Records(wb, "CurrencyCash", result.CurrencyCashflows);
                    CalendarWorkbook.Write(wb, input, result.Calendar);
                    Records(wb, "SectorRisk", result.SectorRisk);
                    Records(wb, "SectorExposure", result.SectorExposures);
                    Records(wb, "SectorCorrelation", input.SectorCorrelations);
                    Records(wb, "SwapHoldings", result.SwapHoldings);
                    Records(wb, "SwapCashflows", result.SwapCashflows);
                    SwapMatrix(wb, result, input);
                    // Several rows depend on the input: PooledCash picks the cash-ledger text, the
                    // FX and carry modes default to STATIC and CURVE, and the haircut text applies
                    // only when credit costs are on and some bond has a non-empty
                    // CREDIT_COST_TABLE.
                    var assumptions = new List<Assumption>
                    {
                        new("Cash ledger", input.PooledCash ? "One base cash account; foreign receipts and outgo translated at dated FX." : "Separate currency accounts; cash is nonnegative at every model event."),
                        new("Liability currency mode", input.LiabilityCurrencyMode),
                        new("Curve interpolation", "Curve tabs select LINEAR, NATURAL_CUBIC, PCHIP or LOG_DF (rates); LINEAR, NATURAL_CUBIC, PCHIP or LOG_LINEAR (FX/index). Positive paths do not extrapolate."),
                        new("Sector risk", "Zero-mean Gaussian sector return shocks. Annual volatility scales by sqrt(days/365). Correlations must be PSD. Sector risk covers bonds at current base market value, excluding derivatives, FX and idiosyncratic risk."),
                        new("FX quote", "Base currency per one unit of foreign currency. Forecast rates are deterministic future spot assumptions."),
                        new("FX mode", input.OptionalS("FxProjectionMode", "STATIC")),
                        new("Free cash carry", input.OptionalS("CashCarryMode", "CURVE")),
                        new("Matrix timing", "Receipts settle at Calendar bucket end; dated overrides and automatic schedules retain exact dates."),
                        new("Reinvestment", "Committed principal leaves the free cash account; principal and interest return together at maturity."),
                        new("Dated transfers", "Two fixed cash legs. TRANSFER_BORROW receives principal early and repays it later. This is not a fixed-floating IRS."),
                        new("FX hedges", "Contracts exchange the selected source amount for TO_PER_FROM times that amount on the settlement date."),
                        new("Bond terms", "BondTerms is authoritative for rate type, fixed coupon, day count and inflation flag; other bond fields retain their imported values."),
                        new("Swaps", "Each contract has exactly two legs sharing one nonnegative anchor notional. Signed matrix amounts already include the leg notional ratio."),
                        new("Floating projection", "Simple forwards from the named projection curve, with current fixing for a started accrual. Daily overnight fixings require supplied cashflows."),
                        new("Inflation projection", "Positive index-level paths, selected date interpolation and an explicit observation lag and base index. Entered matrices are not indexed twice."),
                        new("Swap price", "MANUAL uses supplied signed upfront cash; MODEL_PV offsets local-curve leg PV at today's FX. Neither is a collateral/basis calibration."),
                        new("Cumulative deficit", "Bond coupon, principal and unsplit receipts less liabilities. Opening cash, interest and future trades are excluded."),
                        new("Risk scope", "Imported bond duration, covariance, price stress and CVaR exclude the market risk of swaps, future financing and FX trades."),
                        new("Terminal wealth", "Uncommitted cash plus model value of remaining bond cashflows. All future trade repayments fall inside the horizon."),
                        new("Credit-cost haircuts", input.CreditCostsOn && input.Bonds.Any(b => b.T("CREDIT_COST_TABLE").Length > 0)
                            ? "A cash flow at t years keeps (1 − cost of year ⌈t⌉)^t of its lot's CREDIT_COST_TABLE in the cash ledger, CASHFLOW and CUMULATIVE_NET_CASHFLOW rules and terminal wealth; prices, durations and stresses use the contractual flows."
                            : "None applied (no CREDIT_COST_TABLE, or CreditCostHaircuts OFF)."),
                        new("Management fees", "MGMT_FEE_BP a year of each holding's run-off value at the start of each Calendar period, paid at its end from the bond's account (the base account when pooled); the yield, spread, income and return objectives are net of it."),
                        new("Run-off weights", "RUNOFF_VALUE: the value at the check date of the flows after it, on the forward curve plus the bond's spread, calibrated to today's price; RUNOFF_PAR: the principal still outstanding. Matured bonds weigh nothing; reinvestment is cash."),
                        new("Shadow prices", "Dual values at the primary optimum (for an integer model, its on/off choices fixed and lot counts continuous), converted to the objective's units per unit of each limit; none for quadratic or nonlinear objectives.")
                    };
                    // The "Assumptions" name also triggers the wide, wrapped layout at the end of
                    // Records.
                    Records(wb, "Assumptions", assumptions);
                    var sum = wb.Worksheet("Summary");
                    // New lines start two rows below the last used row, leaving one blank row. For
                    // example, a last used row of 20 puts the first line on row 22, and an empty
                    // sheet falls back to 6 and gives row 8.
                    int row = (sum.LastRowUsed()?.RowNumber() ?? 6) + 2;
                    // Only swap holdings with a notional above 0.01 are counted. DefaultIfEmpty
                    // makes the residual maximum 0 when there are no currency cashflows, where Max
                    // would otherwise throw.
                    foreach (var (name, value) in new (string, double)[]
                    {
                        ("Initial funding", result.InitialFunding),
                        ("Terminal cash", result.TerminalCash),
                        ("Terminal wealth", result.TerminalWealth),
                        ("Future selected trades", result.FutureTrades.Count),
                        ("Selected swap contracts", result.SwapHoldings.Count(s => s.Notional > .01)),
                        ("Gross swap anchor notional in base", result.GrossSwapNotionalBase),
                        ("Currency cash maximum reconciliation residual",
                            result.CurrencyCashflows.Select(c => Math.Abs(c.ReconciliationResidual))
                                  .DefaultIfEmpty().Max())
                    })
                    {
                        sum.Cell(row, 1).Value = name;
                        sum.Cell(row, 2).Value = value;
                        row++;
                    }
                }
                // The stamp is applied after every sheet exists, whether or not planning ran, and
                // the result overwrites the temporary file.
                OutputStamp.Apply(wb, stamp);
                wb.SaveAs(temporary);
            }
            // With overwrite false, a file that appeared at the path after the first check makes
            // this throw, and the finally block then removes the temporary file. After a
            // successful move the temporary file no longer exists, so the cleanup does nothing.
            File.Move(temporary, path, false);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }

    /// <summary>
    /// Lays out one row per leg of each swap holding: ID, leg, currency and the as-of amount, then
    /// one column per calendar period at PeriodId + 4. The header band and widths span
    /// Calendar.Count + 4 columns, which lines up when periods are numbered from 1.
    /// </summary>
    private static void SwapMatrix(XLWorkbook wb, RunResult result, PortfolioInput p)
    {
        var ws = wb.Worksheets.Add("SwapCashflowMatrix");
        ws.Cell(2, 1).Value = "Optimised swap cashflows in leg currencies";
        ws.Cell(4, 1).Value = "Actual local currency amounts. Upfront contract cash and fees are reported separately on SwapHoldings.";
        for (int c = 0; c < 4; c++) ws.Cell(6, c + 1).Value = new[] { "SWAP_ID", "LEG_ID", "CRNCY", "ASOF_CASHFLOW" }[c];
        foreach (var period in result.Calendar)
        {
            // Each period header is a formula rather than a literal and is displayed as a
            // yyyy-mm-dd date.
            ws.Cell(6, period.PeriodId + 4).FormulaA1 = CalendarWorkbook.Header(period.PeriodId);
            ws.Cell(6, period.PeriodId + 4).Style.DateFormat.Format = "yyyy-mm-dd";
        }
        int r = 7;
        foreach (var h in result.SwapHoldings)
        {
            // Legs are matched to the holding by SwapId ignoring case, while the amount lookup
            // below compares IDs with ordinal equality.
            foreach (var leg in p.SwapLegs.Where(l => l.SwapId.Equals(h.SwapId, StringComparison.OrdinalIgnoreCase)))
            {
                ws.Cell(r, 1).Value = h.SwapId; ws.Cell(r, 2).Value = leg.LegId;
                ws.Cell(r, 3).Value = leg.Currency;
                // Sums every cashflow of this holding and leg on exactly the given date. Flows of
                // 100 and −40 on a period end show as 60. A flow dated anywhere other than the
                // as-of date or a period end appears in no column.
                double amount(DateTime date) => result.SwapCashflows
                    .Where(f => f.SwapId == h.SwapId && f.LegId == leg.LegId && f.Date == date)
                    .Sum(f => f.LocalCashflow);
                ws.Cell(r, 4).Value = amount(p.AsOf);
                foreach (var period in result.Calendar) ws.Cell(r, period.PeriodId + 4).Value = amount(period.EndDate);
                r++;
            }
        }
        ws.ShowGridLines = false; ws.SheetView.FreezeRows(6); ws.SheetView.FreezeColumns(4);
        ws.Columns(1, 3).Width = 23; ws.Columns(4, result.Calendar.Count + 4).Width = 18;
        var band = ws.Range(6, 1, 6, result.Calendar.Count + 4);
        band.Style.Fill.BackgroundColor = XLColor.FromHtml("#18324D");
        band.Style.Font.FontColor = XLColor.White; band.Style.Alignment.WrapText = true; ws.Row(6).Height = 36;
        // Math.Max keeps the range valid at row 7 when no legs were written. Negatives show red in
        // parentheses and zeros as a dash.
        ws.Range(7, 4, Math.Max(7, r - 1), result.Calendar.Count + 4).Style.NumberFormat.Format = "#,##0.00;[Red](#,##0.00);-";
    }

    /// <summary>
    /// Title goes in row 2, column headers in row 6 from the element type's public property names,
    /// and one data row per item from row 7. Reflection does not promise a property order, so
    /// column order follows whatever GetProperties returns.
    /// </summary>
    private static void Records<T>(XLWorkbook wb, string name, IEnumerable<T> data)
    {
        var ws = wb.Worksheets.Add(name);
        var props = typeof(T).GetProperties();
        ws.Cell(2, 1).Value = name; ws.Cell(2, 1).Style.Font.FontSize = 16;
        for (int c = 0; c < props.Length; c++) ws.Cell(6, c + 1).Value = props[c].Name;
        int r = 7;
        foreach (var row in data)
        {
            for (int c = 0; c < props.Length; c++)
            {
                var cell = ws.Cell(r, c + 1); var value = props[c].GetValue(row);
                // Dates get a yyyy-mm-dd format, doubles get four decimals with negatives in
                // parentheses and zero as a dash, and ints stay numeric. Every other type,
                // including decimal or long, is written as its ToString text, and null becomes an
                // empty string.
                if (value is DateTime d) { cell.Value = d; cell.Style.DateFormat.Format = "yyyy-mm-dd"; }
                else if (value is double dv) { cell.Value = dv; cell.Style.NumberFormat.Format = "#,##0.0000;(#,##0.0000);-"; }
                else if (value is int iv) cell.Value = iv;
                else cell.Value = value?.ToString() ?? "";
            }
            r++;
        }
        ws.Range(6, 1, 6, props.Length).Style.Fill.BackgroundColor = XLColor.FromHtml("#18324D");
        ws.Range(6, 1, 6, props.Length).Style.Font.FontColor = XLColor.White;
        ws.Range(6, 1, 6, props.Length).Style.Font.Bold = true;
        ws.Range(6, 1, 6, props.Length).Style.Alignment.WrapText = true;
        ws.Row(6).Height = 36;
        // Autofit runs first, then the next line clamps each used column to 14–42 so long text
        // cannot make a column too narrow or too wide.
        ws.SheetView.FreezeRows(6); ws.SheetView.FreezeColumns(2); ws.Columns().AdjustToContents();
        foreach (var col in ws.ColumnsUsed()) col.Width = Math.Clamp(col.Width, 14, 42);
        // Assumptions rows carry long sentences, so fixed widths of 28 and 90 with wrapping
        // replace the clamp. Math.Max again keeps the range valid when there are no rows.
        if (name == "Assumptions")
        {
            ws.Column(1).Width = 28; ws.Column(2).Width = 90;
            ws.Range(7, 1, Math.Max(7, r - 1), 2).Style.Alignment.WrapText = true;
            foreach (var methodology in ws.Rows(7, Math.Max(7, r - 1))) methodology.Height = 36;
        }
    }

    /// <summary>
    /// Its two properties become the Name and Value columns of the Assumptions sheet through
    /// Records.
    /// </summary>
    private sealed record Assumption(string Name, string Value);
}
