/*
 * Writes a run's inputs and a short scenario summary into a ClosedXML workbook, one formatted
 * worksheet per table. Append projects each input collection, often into private records, and
 * hands the rows to Table, which uses reflection to make each public property of the row type a
 * column. RunSettings is skipped when that sheet already exists, but every other sheet is added on
 * each call, so those names must not already be in the workbook.
 */
using ClosedXML.Excel;
using System.Text.Json;
namespace MimeNo.Optimiser;

public static class ScenarioReporting {
    public static void Append(XLWorkbook wb, PortfolioInput input, RunResult result) {
        if (!wb.Worksheets.Contains("RunSettings")) {
            // Settings whose key starts with an underscore are left out of the sheet.
            Table(wb,"RunSettings", input.Settings.Where(k=>!k.Key.StartsWith('_')).Select(k=>new Setting(k.Key,k.Value)));
        }
        Table(wb,"ConstraintInputs", input.Constraints.Select(c=>new Rule(c.Id,c.Enabled,c.Type,c.Filter,c.GroupBy,c.Basis,c.Metric,c.Lower,c.Upper,c.Start,c.End,c.Scenario,c.HardSoft,c.Penalty,c.CheckFrequency,c.Currency,c.BoundSchedule,c.Description)));
        Table(wb,"ConstraintGroups", input.Constraints.SelectMany(c=>c.GroupOverrides.Select(g=>new Group(c.Id,c.GroupBy,g.Group,g.Enabled,g.Lower,g.Upper))));
        // Selected is true only when both INCLUDE and ELIGIBLE are true, so a bond with INCLUDE
        // true and ELIGIBLE false shows Selected false.
        Table(wb,"PositionLimits", input.Bonds.Select(b=>new Position(b.Id,b.T("CRNCY"),b.B("INCLUDE"),b.B("ELIGIBLE"),b.B("INCLUDE")&&b.B("ELIGIBLE"),b.B("LOCKED"),b.B("ALLOW_BUY"),b.B("ALLOW_SELL"),b.N("EXISTING_NOMINAL"),b.N("MIN_NOMINAL"),b.N("MAX_NOMINAL"),b.N("BUY_CAP_NOMINAL"),b.N("SELL_CAP_NOMINAL"))));
        Table(wb,"SectorLimitInputs", input.SectorRiskLimits);
        Table(wb,"SwapLimitInputs", input.Swaps);
        Table(wb,"FutureRuleInputs", input.FutureRules);
        Table(wb,"FXHedgeInputs", input.FxHedges);
        Table(wb,"CashAccountInputs", input.CashAccounts);
        Table(wb,"BoundScheduleInputs", input.BoundSchedules);
        Table(wb,"ScenarioChanges", input.ScenarioChanges);
        // Each row is a name/value pair. Setting.Value is a string, so the weighted spread goes
        // through ScenarioInputs.Value before it is stored.
        Table(wb,"Scenario",[new Setting("Scenario name",input.ScenarioName),new Setting("Scenario SHA256",input.ScenarioHash),new Setting("Imported workbook SHA256",input.SourceHash),new Setting("Imported workbook",input.SourcePath),new Setting("Objective",result.Objective),new Setting("Weighted OAS spread (bp)",ScenarioInputs.Value(result.WeightedSpreadBp))]);
    }
    private static void Table<T>(XLWorkbook wb,string name,IEnumerable<T> rows){
        // The title goes in row 2, property names form the header in row 6, and data starts at row
        // 7.
        var ws=wb.Worksheets.Add(name);var props=typeof(T).GetProperties();ws.Cell(2,1).Value=name;ws.Cell(2,1).Style.Font.FontSize=16;
        for(int j=0;j<props.Length;j++)ws.Cell(6,j+1).Value=props[j].Name;int i=7;
        // A boxed non-null double? matches the double case, so a Lower of 0.5 becomes a number
        // cell and a null Lower becomes an empty text cell.
        foreach(T x in rows){for(int j=0;j<props.Length;j++){object? v=props[j].GetValue(x);var c=ws.Cell(i,j+1);if(v is double d){c.Value=d;c.Style.NumberFormat.Format="#,##0.########";}else if(v is DateTime dt){c.Value=dt;c.Style.DateFormat.Format="yyyy-mm-dd";}else if(v is bool b)c.Value=b;else if(v is int n)c.Value=n;else c.Value=v?.ToString()??"";}i++;}
        // Freezing six rows keeps the title and header visible, and the autofilter covers only the
        // header columns.
        ws.ShowGridLines=false;ws.SheetView.FreezeRows(6);ws.Columns().Width=22;ws.Range(6,1,6,props.Length).Style.Fill.BackgroundColor=XLColor.FromHtml("#18324D");ws.Range(6,1,6,props.Length).Style.Font.FontColor=XLColor.White;ws.Range(6,1,6,props.Length).SetAutoFilter();
    }
    private sealed record Setting(string Name,string Value);
    private sealed record Rule(string Id,bool Enabled,string Type,string Filter,string GroupBy,string Basis,string Metric,double? Lower,double? Upper,DateTime? Start,DateTime? End,string Scenario,string HardSoft,double Penalty,string CheckFrequency,string Currency,string BoundSchedule,string Description);
    private sealed record Group(string Id,string Attribute,string Bucket,bool Enabled,double? Lower,double? Upper);
    private sealed record Position(string LotId,string Currency,bool Include,bool Eligible,bool Selected,bool Locked,bool AllowBuy,bool AllowSell,double ExistingNominal,double MinimumNominal,double MaximumNominal,double BuyCapNominal,double SellCapNominal);
}
