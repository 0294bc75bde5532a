/*
 * Writes a TPT report's fund look-through plans into a workbook's Funds, Fund Allocations and Fund
 * Holdings sheets. It also copies a source TPT report, CSV or workbook, to a new file with the SCR
 * weight-over-NAV columns and a complete-delivery flag filled in. WriteScrFields checks the paths
 * and then picks a branch on source.IsCsv. The workbook branch edits the named sheet of the loaded
 * source workbook and saves it elsewhere. The CSV branch builds a throwaway worksheet only so
 * HeaderResolver can find or add the SCR columns, then writes the records back with the source
 * encoding and line separator.
 */
using System.Globalization;
using MimeNo.Engine;
using MimeNo.Models.BuiltIn;
using System.Text;
using System.Text.RegularExpressions;
using MimeNo.Licensing;
using ClosedXML.Excel;
using MimeNo.Models;

namespace MimeNo.Services;

public static partial class TptWorkbookAdapter
{
    /// <summary>
    /// With no fund plans, any existing fund sheets are emptied below their header and nothing is
    /// created. Otherwise each plan gets one Funds row. A full-holdings plan then adds one Holdings
    /// row per holding; any other plan adds a single allocation row at weight 1.
    /// </summary>
    private static void WriteFunds(XLWorkbook workbook, TptReport report)
    {
        var plans = report.Funds;
        var funds = FindSheet(workbook, ["Funds"]);
        var allocations = FindSheet(workbook, ["Fund Allocations", "FundAllocations"]);
        var holdings = FindSheet(workbook, ["Fund Holdings", "FundHoldings"]);
        // Sheets that already exist are cleared below their detected header; missing sheets stay
        // missing.
        if (plans.Count == 0) { foreach (var sheet in new[] { funds, allocations, holdings }) if (sheet != null) ClearBelowHeader(sheet, FindLikelyHeaderRow(sheet)); return; }
        funds ??= AddTable(workbook, "Funds", ["FundId", "Name", "FundType", "LookThroughMode", "Domicile", "ISIN", "Currency", "Units", "NavPerUnit", "RedemptionFrequency", "NoticeDays", "ManagementFee", "Notes"]);
        // The allocation sheet is only created when some plan is not full-holdings, but an
        // existing one is still cleared below.
        if (plans.Any(p => !p.IsFullHoldings)) allocations ??= AddTable(workbook, "Fund Allocations", ["FundId", "AllocationId", "AssetClass", "Currency", "Country", "Weight", "ALVIRIORating", "CQS", "ModifiedDuration", "EffectiveDuration", "ValuationSpread", "SpreadTreatment", "Notes"]);
        if (plans.Any(p => p.IsFullHoldings)) holdings ??= AddTable(workbook, "Fund Holdings", ["FundId", "HoldingId", "ReferenceType", "ReferenceId", "Weight", "Notes"]);
        var f = NativeHeader.Detect(funds, "FundId", "Name", "LookThroughMode");
        // a and h stay null when their sheet is absent, and the loop checks the sheets before
        // using them.
        var a = allocations == null ? null : NativeHeader.Detect(allocations, "FundId", "AllocationId", "Weight");
        var h = holdings == null ? null : NativeHeader.Detect(holdings, "FundId", "HoldingId", "Weight");
        // Old data rows are cleared before writing, so new rows start directly under each header.
        ClearBelowHeader(funds, f.Row); if (allocations != null) ClearBelowHeader(allocations, a!.Row); if (holdings != null) ClearBelowHeader(holdings, h!.Row);
        var funRow = f.Row + 1; var allocRow = a == null ? 0 : a.Row + 1; var holdRow = h == null ? 0 : h.Row + 1;
        foreach (var plan in plans)
        {
            var l=plan.Line; var currency = Currency(Text(l.Get("position_currency")), report.ReportingCurrency); var name=Text(l.Get("instrument_name"));
            // Units of zero or less fall back to 1, so NavPerUnit becomes the whole local market
            // value; units 0 with value 250000 gives 1 unit at 250000.
            var units = plan.Units > 0 ? plan.Units : 1d;
            // Every new row takes the style of the first data row under the header, so template
            // formatting carries down.
            CopyTemplateStyle(funds, f.Row + 1, funRow);
            f.Set(funRow,plan.FundId,"FundId");f.Set(funRow,string.IsNullOrWhiteSpace(name)?plan.FundId:name,"Name");f.Set(funRow,FundTypeFor(l.Cic),"FundType");f.Set(funRow,plan.LookThroughMode,"LookThroughMode");f.Set(funRow,CountryName(l.Get("issuer_country")),"Domicile");f.Set(funRow,Text(l.Get("instrument_id")),"ISIN");f.Set(funRow,currency,"Currency");f.Set(funRow,units,"Units");f.Set(funRow,plan.LocalMarketValue/units,"NavPerUnit");
            f.Set(funRow,"Monthly","RedemptionFrequency");f.Set(funRow,30,"NoticeDays");f.Set(funRow,0d,"ManagementFee");
            // Allocation! relies on a non-full-holdings plan carrying an allocation; full-holdings
            // notes show the fund share as a percentage with four decimals.
            f.Set(funRow,plan.IsFullHoldings?$"Look-through from the fund's own TPT report {plan.SourceReport} at the portfolio's share of the fund ({plan.Share:P4})"+(l.IsLookThrough?"; held by "+l.FundId+".":"."):"Reported allocation from the CIU line (TPT fields 12, 131, 90, 59): "+plan.Allocation!.Label+(l.IsLookThrough?"; held by "+l.FundId+".":"."),"Notes"); funRow++;
            // Holding ids restart at H0001 for each fund. A holding that is itself a fund
            // references its FundId, otherwise the asset's ModelId. The continue skips allocation
            // writing for this plan.
            if (plan.IsFullHoldings && holdings != null) { var i = 1; foreach (var holding in plan.Holdings){CopyTemplateStyle(holdings,h!.Row+1,holdRow);h!.Set(holdRow,plan.FundId,"FundId");h!.Set(holdRow,$"H{i++:0000}","HoldingId");h!.Set(holdRow,holding.Fund==null?"Asset":"Fund","ReferenceType");h!.Set(holdRow,holding.Fund?.FundId ?? holding.Asset.ModelId,"ReferenceId");h!.Set(holdRow,holding.Weight,"Weight");h!.Set(holdRow,holding.Fund==null?holding.Asset.Label:"Fund held by the fund ("+holding.Fund.Line.Label+")","Notes");holdRow++;} continue; }
            // Plans without an allocation, or with no allocation sheet, only get their Funds row.
            var allocation = plan.Allocation; if (allocation == null || allocations == null) continue;
            // A blank rating is written as NR. The one duration fills both duration columns, and
            // the z-spread is only used when that duration is positive, otherwise 0.
            var rating=Text(l.Get("rating")); CopyTemplateStyle(allocations,a!.Row+1,allocRow);a!.Set(allocRow,plan.FundId,"FundId");a!.Set(allocRow,allocation.Type2Fallback?"TPT-OPAQUE":"TPT-ALLOCATION","AllocationId");a!.Set(allocRow,allocation.AssetClass,"AssetClass");a!.Set(allocRow,currency,"Currency");a!.Set(allocRow,CountryName(l.Get("issuer_country")),"Country");a!.Set(allocRow,1d,"Weight");a!.Set(allocRow,string.IsNullOrWhiteSpace(rating)?"NR":rating,"ALVIRIORating");a!.Set(allocRow,allocation.Cqs,"CQS");a!.Set(allocRow,allocation.Duration,"ModifiedDuration");a!.Set(allocRow,allocation.Duration,"EffectiveDuration");a!.Set(allocRow,allocation.Duration>0?SpreadFraction(l.Get("z_spread")):0d,"ValuationSpread");a!.Set(allocRow,allocation.SpreadTreatment,"SpreadTreatment");a!.Set(allocRow,allocation.Reason,"Notes");allocRow++;
        }
    }
    /// <summary>
    /// Places the output beside the converted workbook, named after the source with an _SCR suffix;
    /// CSV sources keep their extension, others get .xlsx. Source C:\in\fund.xlsm with
    /// D:\out\model.xlsx gives D:\out\fund_SCR.xlsx.
    /// </summary>
    public static string DefaultScrFieldsPath(TptSourceLayout source, string convertedWorkbookPath)
    {
        var directory = Path.GetDirectoryName(Path.GetFullPath(convertedWorkbookPath)) ?? ".";
        var extension = source.IsCsv ? Path.GetExtension(source.Path) : ".xlsx";
        return Path.Combine(directory, Path.GetFileNameWithoutExtension(source.Path) + "_SCR" + extension);
    }
    /// <summary>
    /// weightsByRow is keyed by 1-based sheet or record row, and each array follows ScrFieldHeaders
    /// order. Returns the full output path.
    /// </summary>
    public static string WriteScrFields(TptSourceLayout source, IReadOnlyDictionary<int,double?[]> weightsByRow,bool complete,string outputPath)
    {
        ArgumentNullException.ThrowIfNull(source);ArgumentNullException.ThrowIfNull(weightsByRow);
        if(!File.Exists(source.Path))throw new FileNotFoundException("The TPT report to complete was not found.",source.Path);
        var output=Path.GetFullPath(outputPath);
        // Full paths are compared ignoring case, so the source file can't be overwritten even
        // through a relative path.
        if(output.Equals(Path.GetFullPath(source.Path),StringComparison.OrdinalIgnoreCase))throw new IOException("The completed TPT report must not replace the source report; choose another file.");
        Directory.CreateDirectory(Path.GetDirectoryName(output)!);
        if(source.IsCsv)WriteCsvScrFields(source,weightsByRow,complete,output);else WriteWorkbookScrFields(source,weightsByRow,complete,output);
        return output;
    }
    private static void WriteWorkbookScrFields(TptSourceLayout source,IReadOnlyDictionary<int,double?[]> weightsByRow,bool complete,string outputPath)
    {
        // The source workbook is loaded whole, so sheets other than the TPT sheet are saved
        // unchanged into the output.
        using var workbook=new XLWorkbook(source.Path);
        var sheet=workbook.Worksheets.FirstOrDefault(w=>string.Equals(w.Name,source.Sheet,StringComparison.OrdinalIgnoreCase))??throw new InvalidDataException("The TPT report no longer has the sheet '"+source.Sheet+"'.");
        var resolver=new HeaderResolver(sheet,source.HeaderRow,Fields);
        var next=(sheet.Row(source.HeaderRow).LastCellUsed()?.Address.ColumnNumber ?? 0)+1;
        // One 1-based column number per ScrFieldHeaders entry, looked up by code or header text,
        // in the same order as the weight arrays.
        var columns=ScrFieldHeaders.Select(header=>resolver.Require(false,new[]{header.Code},new[]{header.Header})).ToArray();
        var complete_column=resolver.Require(false,new[]{"complete_scr_delivery"},new[]{CompleteScrHeader});
        foreach(var (row,weights) in weightsByRow)
        {
            // Keys at or above the header row are ignored so the header can't be overwritten.
            if(row<=source.HeaderRow)continue;
            for(var index=0;index<columns.Length;index++)
            {
                var cell=sheet.Cell(row,columns[index]);
                // A missing, null, NaN or infinite weight clears the cell's contents; a short
                // array clears the trailing SCR columns.
                if(index<weights.Length&&weights[index] is{} weight&&double.IsFinite(weight))cell.Value=weight;else cell.Clear(XLClearOptions.Contents);
            }
            // The same Y or N flag goes on every row present in weightsByRow.
            sheet.Cell(row,complete_column).Value=complete?"Y":"N";
        }
        // The licence stamp is applied before saving so it is part of the written file.
        LicenceStamp.Apply(workbook);workbook.SaveAs(outputPath);
    }
    private static void WriteCsvScrFields(TptSourceLayout source,IReadOnlyDictionary<int,double?[]> weightsByRow,bool complete,string outputPath)
    {
        // The detected encoding and UTF-8 flag are kept so the output is written the same way.
        var text=ReadText(source.Path,out var encoding,out var utf8);
        var records=ParseCsv(text,source.Delimiter).Select(r=>r.ToList()).ToList();
        // HeaderRow is 1-based, so it must lie within 1 to the record count.
        if(source.HeaderRow<1||source.HeaderRow>records.Count)throw new InvalidDataException("The TPT report's header row was not found again.");
        using var workbook=new XLWorkbook();
        // The throwaway sheet holds only the CSV header in row 1, for the resolver.
        var sheet=workbook.AddWorksheet("TPT");
        var header=records[source.HeaderRow-1];
        // Empty header fields are left blank on the sheet rather than written as empty text.
        for(var columnIndex=0;columnIndex<header.Count;columnIndex++)if(header[columnIndex].Length>0)sheet.Cell(1,columnIndex+1).Value=header[columnIndex];
        var resolver=new HeaderResolver(sheet,1,Fields);
        // Subtracting 1 turns the resolver's 1-based columns into indexes of the record lists.
        var columns=ScrFieldHeaders.Select(item=>resolver.Require(false,new[]{item.Code},new[]{item.Header})-1).ToArray();
        var completeColumn=resolver.Require(false,new[]{"complete_scr_delivery"},new[]{CompleteScrHeader})-1;
        // The resolver's sheet columns are 1-based; a column it added joins the header record.
        for(var c=0;c<sheet.Row(1).LastCellUsed()!.Address.ColumnNumber;c++){if(c==header.Count)header.Add(string.Empty);if(header[c].Length==0)header[c]=sheet.Cell(1,c+1).GetString();}
        foreach(var (row,weights) in weightsByRow)
        {
            // Rows beyond the CSV records are skipped, as are the header and anything above it.
            if(row<=source.HeaderRow||row>records.Count)continue;
            // Short records are padded to the header width so SCR columns added past their end can
            // be assigned.
            var values=records[row-1];while(values.Count<header.Count)values.Add(string.Empty);
            for(var index=0;index<columns.Length;index++)values[columns[index]]=index<weights.Length&&weights[index] is{} weight&&double.IsFinite(weight)?CsvText(weight,source.DecimalSeparator):string.Empty;
            values[completeColumn]=complete?"Y":"N";
        }
        // CRLF is used if it appears anywhere in the source, otherwise LF; every record, the last
        // included, ends with it.
        var separator=text.Contains("\r\n",StringComparison.Ordinal)?"\r\n":"\n";var builder=new StringBuilder();
        foreach(var row in records)builder.Append(CsvRecord(row,source.Delimiter)).Append(separator);
        var bytes=encoding.GetBytes(builder.ToString());using var output=File.Create(outputPath);
        // UTF-8 output starts with the encoding's preamble, or with the standard UTF-8 byte order
        // mark when that preamble is empty.
        if(utf8)output.Write(encoding.GetPreamble().Length>0?encoding.GetPreamble():[0xEF,0xBB,0xBF]);output.Write(bytes);
    }
    private static string CsvText(double value,char decimalSeparator)
    {
        // Up to twelve decimals, no exponent, invariant culture; a tiny negative that rounds to
        // "-0" becomes "0". 0.1234567890123 gives 0.123456789012, or 0,123456789012 with a comma
        // separator.
        var text=value.ToString("0.############",CultureInfo.InvariantCulture);if(text=="-0")text="0";
        return decimalSeparator==','?text.Replace('.',','):text;
    }
    private sealed record TemplateSettings(string Currency,DateTime? ValuationDate,IReadOnlyList<(string From,string To,double Rate)> FxRates);
    /// <summary>
    /// EEA country codes mapped to accepted domestic currencies; BG lists two.
    /// </summary>
    private static readonly Dictionary<string,string[]> EeaDomesticCurrencies = new(StringComparer.OrdinalIgnoreCase){["AT"]=["EUR"],["BE"]=["EUR"],["BG"]=["BGN","EUR"],["HR"]=["EUR"],["CY"]=["EUR"],["CZ"]=["CZK"],["DK"]=["DKK"],["EE"]=["EUR"],["FI"]=["EUR"],["FR"]=["EUR"],["DE"]=["EUR"],["GR"]=["EUR"],["HU"]=["HUF"],["IE"]=["EUR"],["IT"]=["EUR"],["LV"]=["EUR"],["LT"]=["EUR"],["LU"]=["EUR"],["MT"]=["EUR"],["NL"]=["EUR"],["PL"]=["PLN"],["PT"]=["EUR"],["RO"]=["RON"],["SK"]=["EUR"],["SI"]=["EUR"],["ES"]=["EUR"],["SE"]=["SEK"],["IS"]=["ISK"],["LI"]=["CHF"],["NO"]=["NOK"]};
    private static readonly Dictionary<string,string> OtherDomesticCurrencies = new(StringComparer.OrdinalIgnoreCase){["GB"]="GBP",["US"]="USD",["JP"]="JPY",["CH"]="CHF",["CA"]="CAD",["AU"]="AUD",["NZ"]="NZD",["CN"]="CNY",["KR"]="KRW",["SG"]="SGD",["HK"]="HKD",["IL"]="ILS",["MX"]="MXN",["BR"]="BRL",["IN"]="INR",["ZA"]="ZAR",["TR"]="TRY",["CL"]="CLP",["CO"]="COP",["ID"]="IDR",["MY"]="MYR",["TH"]="THB",["SA"]="SAR",["AE"]="AED",["BM"]="BMD",["PH"]="PHP",["PE"]="PEN",["CR"]="CRC"};
    /// <summary>
    /// OECD members outside the EEA, and below, EEA members outside the OECD.
    /// </summary>
    private static readonly HashSet<string> OecdOutsideEea = new(StringComparer.OrdinalIgnoreCase){"AU","CA","CL","CO","CR","GB","IL","JP","KR","MX","NZ","CH","TR","US"};
    private static readonly HashSet<string> EeaOutsideOecd = new(StringComparer.OrdinalIgnoreCase){"BG","HR","CY","MT","RO","LI"};
    /// <summary>
    /// The spread calculator is built once from the built-in parameter tables on first use.
    /// </summary>
    private static readonly Lazy<SpreadRiskCalculator> BuiltInSpreadRisk = new(() => {
        var parameters = new List<SpreadParameter>(); BuiltInTables.CompleteSpreadParameters(parameters); return new(parameters); });
    /// <summary>
    /// CIC family characters: digits for asset families, A to F for derivative families.
    /// </summary>
    private static readonly HashSet<char> AssetFamilies = new("0123456789");
    private static readonly HashSet<char> DerivativeFamilies = new("ABCDEF");
    private static readonly IReadOnlyDictionary<char,string> DerivativeFamilyNames = new Dictionary<char,string>{['A']="Future",['B']="Call option",['C']="Put option",['D']="Swap",['E']="Forward",['F']="Credit derivative"};
    private static readonly IReadOnlyDictionary<string,FieldDefinition> Fields=BuildFields();
    /// <summary>
    /// This order fixes weight array indexes: 0 is IR up, 1 IR down, through 10 for FX down.
    /// </summary>
    internal static readonly IReadOnlyList<(string Code,string Header)> ScrFieldHeaders=new[]{
        ("scr_ir_up","97_SCR_Mrkt_IR_up_weight_over_NAV"),("scr_ir_down","98_SCR_Mrkt_IR_down_weight_over_NAV"),
        ("scr_eq_type1","99_SCR_Mrkt_Eq_type1_weight_over_NAV"),("scr_eq_type2","100_SCR_Mrkt_Eq_type2_weight_over_NAV"),("scr_property","101_SCR_Mrkt_Prop_weight_over_NAV"),
        ("scr_spread_bonds","102_SCR_Mrkt_Spread_bonds_weight_over_NAV"),("scr_spread_structured","103_SCR_Mrkt_Spread_structured_weight_over_NAV"),
        ("scr_spread_derivatives_up","104_SCR_Mrkt_Spread_derivatives_up_weight_over_NAV"),("scr_spread_derivatives_down","105_SCR_Mrkt_Spread_derivatives_down_weight_over_NAV"),
        ("scr_fx_up","105a_SCR_Mrkt_FX_up_weight_over_NAV"),("scr_fx_down","105b_SCR_Mrkt_FX_down_weight_over_NAV")};
    internal static readonly string[] CsvExtensions=[".csv",".txt"];
    internal static readonly string[] WorkbookExtensions=[".xlsx",".xlsm"];
    private static readonly string[] LocalAmountFields=["quantity","nominal","market_value_local","clean_market_value_local","market_exposure_local","accrued_interest_local"];
    private static readonly string[] ReportingAmountFields=["market_value_reporting","clean_market_value_reporting","market_exposure_reporting","accrued_interest_reporting","collateral_value"];
    /// <summary>
    /// True when the field begins with 1, after optional whitespace, not followed by another digit:
    /// "1" and " 1.0" match, "10" and "01" don't.
    /// </summary>
    private static bool IsBusinessSpecific(TptLine l) => Regex.IsMatch(Text(l.Get("type1_pe_eligibility")), @"^\s*1(?![0-9])");
    /// <summary>
    /// Codes are comma-separated, trimmed, and empty entries dropped, so "a, b,," yields a and b.
    /// </summary>
    private static FieldDefinition Field(string codes,params string[] aliases)=>new(codes.Split(',',StringSplitOptions.RemoveEmptyEntries|StringSplitOptions.TrimEntries),aliases);
    /// <summary>
    /// Copies the leg with its direction flipped, notional 1e-8, Fixed turned to Floating,
    /// Principal kept and any other type set to Fixed, with rates and index name cleared.
    /// </summary>
    internal static LegPlan CurveShiftLeg(LegPlan leg)=>new(leg.Leg with {Direction=leg.Leg.Direction=="Receive"?"Pay":"Receive",Notional=1e-8,RateType=leg.Leg.RateType=="Fixed"?"Floating":leg.Leg.RateType=="Principal"?"Principal":"Fixed",FixedRate=0,FloatingMargin=0,IndexName=""},Array.Empty<int>(),true);
    /// <summary>
    /// The portfolio_id value as trimmed text.
    /// </summary>
    private static string ReportId(TptReport r)=>Text(r.Portfolio.GetValueOrDefault("portfolio_id")).Trim();
}
