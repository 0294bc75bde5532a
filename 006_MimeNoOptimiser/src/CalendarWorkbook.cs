/*
 * Rebuilds the Calendar worksheet from a list of periods. Row 6 holds the date vector: the as-of
 * date in column B and each period's end date in column PeriodId+2. A table from row 9 derives
 * each period's dates and label from that row by formula, and Header returns the matching cell
 * reference.
 */
namespace MimeNo.Optimiser;
using System.Collections.Generic;using System.Linq;
using ClosedXML.Excel;
public static class CalendarWorkbook{
    static readonly string[] CalendarHeaders={"PERIOD_ID","START_DATE","END_DATE","LABEL"};
    /// <summary>
    /// Row 6 is absolute and the column is PeriodId+2, so period 1 maps to "Calendar!C$6".
    /// </summary>
    public static string Header(int periodId)=>"Calendar!"+ClosedXML.Excel.XLHelper.GetColumnLetterFromNumber(periodId+2,false)+"$6";
    public static void Write(XLWorkbook wb,PortfolioInput p,List<CalendarPeriod> periods){
        var cal=(wb.Worksheets.TryGetWorksheet("Calendar",out var existing)?existing:wb.Worksheets.Add("Calendar"));
        foreach(var t in cal.Tables.ToArray()) cal.Tables.Remove(t.Name);
        cal.Clear(XLClearOptions.All);
        cal.Cell(2,1).Value="Shared cashflow dates";cal.Cell(4,1).Value="Edit the date vector on row 6. Bond and swap matrix headings link to these cells. Generate or extend calendar creates a new copy and preserves entered amounts by date.";
        cal.Cell(6,1).Value="ASOF_DATE";
        // First throws if no column A cell in Settings reads "AsOfDate".
        if(wb.Worksheets.TryGetWorksheet("Settings",out var set)){int row=set.RowsUsed().First(r=>r.Cell(1).GetString()=="AsOfDate").RowNumber();cal.Cell(6,2).FormulaA1=$"Settings!$B${row}";}else cal.Cell(6,2).Value=p.AsOf;
        foreach(var c in periods)cal.Cell(6,c.PeriodId+2).Value=c.EndDate;
        cal.Range(6,2,6,periods.Count+2).Style.DateFormat.Format="yyyy-mm-dd";
        foreach(var (h,i)in CalendarHeaders.Select((h,i)=>(h,i)))cal.Cell(9,i+1).Value=h;
        foreach(var c in periods){int r=c.PeriodId+9;cal.Cell(r,1).Value=c.PeriodId;
 // Period 1 starts the day after the as-of date; later periods start one day after the previous
 // row's end date in column C, e.g. B11 is C10+1.
 cal.Cell(r,2).FormulaA1=c.PeriodId==1?"$B$6+1":$"C{r-1}+1";cal.Cell(r,3).FormulaA1=ClosedXML.Excel.XLHelper.GetColumnLetterFromNumber(c.PeriodId+2,false)+"$6";cal.Cell(r,4).FormulaA1=$"TEXT(C{r},\"yyyy-mm-dd\")";}
        cal.Range(10,2,periods.Count+9,3).Style.DateFormat.Format="yyyy-mm-dd";cal.ShowGridLines=false;cal.SheetView.FreezeRows(6);cal.SheetView.FreezeColumns(2);cal.Columns(1,periods.Count+2).Width=18;cal.Range(6,1,6,periods.Count+2).Style.Fill.BackgroundColor=XLColor.FromHtml("#18324D");cal.Range(6,1,6,periods.Count+2).Style.Font.FontColor=XLColor.White;cal.Row(6).Height=30;
    }
}
