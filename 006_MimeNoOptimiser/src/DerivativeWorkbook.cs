/*
 * Rebuilds the swap cashflow matrix sheet, one row per swap leg and one column per calendar period
 * end date. Old rows are read first, keeping each leg's as-of amount and dated values, and nonzero
 * values on dates the new calendar lacks raise an exception. Missing input legs are appended,
 * PROJECTED swaps can be recomputed from terms, and the sheet is then cleared and rewritten.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using ClosedXML.Excel;

namespace MimeNo.Optimiser;

public static class DerivativeWorkbook
{
    static readonly string[] LegMatrixHeaders = ["SWAP_ID", "LEG_ID", "CRNCY", "ASOF_PER_100"];

    /// <summary>
    /// Returns without touching the workbook only when the input has no swap legs and no matrix
    /// sheet exists yet; otherwise the sheet is reused or created.
    /// </summary>
    public static void RefreshMatrix(XLWorkbook wb, PortfolioInput? input, List<CalendarPeriod> periods, bool refreshProjected, Action<string>? log)
    { if ((input?.SwapLegs.Count ?? 0) <= 0 && !wb.Worksheets.TryGetWorksheet("SwapCashflowMatrix", out _)) return; var ws = wb.Worksheets.TryGetWorksheet("SwapCashflowMatrix", out var old) ? old : wb.Worksheets.Add("SwapCashflowMatrix");
      var retained = new Dictionary<(string Swap, string Leg, DateTime Date), double>(); var rows = new List<(string Swap,string Leg,string Ccy,double Asof)>();
      // Row 6 holds headers and data starts at row 7; rows with a blank swap id are skipped, and a
      // blank as-of cell reads as 0.
      for(int r=7; r<=(ws.LastRowUsed()?.RowNumber()??6); r++){var swap=ws.Cell(r,1).GetString().Trim();if(swap=="")continue;var leg=ws.Cell(r,2).GetString().Trim();var ccy=ws.Cell(r,3).GetString().Trim();rows.Add((swap,leg,ccy,ws.Cell(r,4).IsEmpty()?0:ws.Cell(r,4).GetDouble()));
        // Swap ids match case-insensitively, and a row counts as refreshed only when refresh was
        // requested for a PROJECTED swap.
        var refreshed = refreshProjected && input!=null && input.Swaps.Any(s=>s.Id.Equals(swap,StringComparison.OrdinalIgnoreCase) && s.CashflowSource=="PROJECTED");
        // Each nonblank cell from column 5 must be finite and numeric, dated by its row-6 header.
        // A nonzero value dated off the new calendar throws unless the row is refreshed, while a
        // zero there is dropped. A swap/leg/date key seen twice throws, for example two headers
        // with one date.
        for(int c=5;c<=(ws.LastColumnUsed()?.ColumnNumber()??4);c++){var cell=ws.Cell(r,c); if(cell.IsEmpty())continue; if(!cell.TryGetValue<double>(out var v)||!double.IsFinite(v))throw new InvalidDataException("Swap matrix preservation needs finite numeric values."); var dc=ws.Cell(6,c);var date=WorkbookDates.Read(dc,"Swap matrix date"); if(v!=0&&!refreshed&&!periods.Any(p=>p.EndDate==date))throw new InvalidDataException($"SwapCashflowMatrix: nonzero {swap}/{leg} on {date:yyyy-MM-dd} would be removed. Keep its date or deliberately move the amount first."); if(!retained.TryAdd((swap,leg,date),v))throw new InvalidDataException("Duplicate swap/leg/date matrix entry.");}}
      // Input legs absent from the sheet are appended with a zero as-of amount and no dated
      // values.
      if(input!=null) foreach(var leg in input.SwapLegs) if(!rows.Any(r=>r.Swap.Equals(leg.SwapId,StringComparison.OrdinalIgnoreCase)&&r.Leg.Equals(leg.LegId,StringComparison.OrdinalIgnoreCase))) rows.Add((leg.SwapId,leg.LegId,leg.Currency,0));
      // The calendar sheet is written for any non-null input, whether or not projections are
      // refreshed.
      var projected = new List<SwapMatrixFlow>(); if(refreshProjected && input!=null){input.Calendar=periods;foreach(var s in input.Swaps.Where(s=>s.CashflowSource=="PROJECTED"))projected.AddRange(DerivativeAnalytics.ProjectSwap(input,s));} if(input!=null) CalendarWorkbook.Write(wb,input,periods);
      ws.Clear(XLClearOptions.All); ws.Cell(2,1).Value="Signed swap cashflows per 100 anchor nominal";
      ws.Cell(4,1).Value="Each row is one leg. Amounts are signed local cash and already include NOTIONAL_RATIO. MATRIX rows retain entered values by date; PROJECTED rows can be refreshed from terms.";
      foreach(var (n,c) in LegMatrixHeaders.Select((n,c)=>(n,c))) ws.Cell(6,c+1).Value=n;
      // Column is PeriodId plus 4, so period 1 lands in column 5, right after the four fixed
      // headers.
      foreach(var p in periods){ws.Cell(6,p.PeriodId+4).FormulaA1=CalendarWorkbook.Header(p.PeriodId); ws.Cell(6,p.PeriodId+4).Style.DateFormat.Format="yyyy-mm-dd";}
      int nextRow=7; foreach(var r in rows){var isProj=refreshProjected&&input!=null&&input.Swaps.Any(s=>s.Id.Equals(r.Swap,StringComparison.OrdinalIgnoreCase)&&s.CashflowSource=="PROJECTED");
        ws.Cell(nextRow,1).Value=r.Swap;ws.Cell(nextRow,2).Value=r.Leg;ws.Cell(nextRow,3).Value=r.Ccy;ws.Cell(nextRow,4).Value=isProj?projected.Where(f=>f.SwapId.Equals(r.Swap,StringComparison.OrdinalIgnoreCase)&&f.LegId.Equals(r.Leg,StringComparison.OrdinalIgnoreCase)&&f.Date==input!.AsOf).Sum(f=>f.Per100):r.Asof;
        // Projected rows sum flows dated on each period end; other rows look up the retained value
        // by exact swap, leg and date, with 0 where none was kept.
        foreach(var p in periods)ws.Cell(nextRow,p.PeriodId+4).Value=isProj?projected.Where(f=>f.SwapId.Equals(r.Swap,StringComparison.OrdinalIgnoreCase)&&f.LegId.Equals(r.Leg,StringComparison.OrdinalIgnoreCase)&&f.Date==p.EndDate).Sum(f=>f.Per100):retained.GetValueOrDefault((r.Swap,r.Leg,p.EndDate));nextRow++;}
      ws.ShowGridLines=false;ws.SheetView.FreezeRows(6);ws.SheetView.FreezeColumns(4);ws.Columns(1,3).Width=23;ws.Columns(4,periods.Count+4).Width=18;
      // Math.Max keeps the range valid when there are no rows; the format shows four decimals,
      // negatives red in parentheses, and zero as a dash.
      ws.Range(6,1,6,periods.Count+4).Style.Fill.BackgroundColor=XLColor.FromHtml("#18324D");ws.Range(6,1,6,periods.Count+4).Style.Font.FontColor=XLColor.White;ws.Range(6,1,6,periods.Count+4).Style.Alignment.WrapText=true;ws.Row(6).Height=36;ws.Range(7,4,Math.Max(7,nextRow-1),periods.Count+4).Style.NumberFormat.Format="0.0000;[Red](0.0000);-";ws.Range(7,4,Math.Max(7,nextRow-1),periods.Count+4).Style.Font.FontColor=XLColor.Blue;
      log?.Invoke($"SwapCashflowMatrix: {rows.Count} legs and {periods.Count} date columns; entered paths retained, selected projections refreshed.");
    }
}
