using System.Text;
using ClosedXML.Excel;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System;
using System.Linq;

namespace MimeNo.Services;
/// <summary>Shared inline ICS cell, master-header and layout reconciliation helpers.</summary>
internal static class IcsInlineInputCells
{
    /// <summary>Reads a cell's cached value, rejecting error values and formulas whose cached value is blank.</summary>
    internal static XLCellValue Read(IXLCell cell)
    {
        var value = cell.CachedValue;
        // A formula with a blank cached value was never calculated; treating it as empty would
        // silently lose an input.
        if(value.IsError || (cell.HasFormula && value.IsBlank))
            throw new InvalidDataException($"{cell.Worksheet.Name}!{cell.Address}: missing/error ICS input formula cache; recalculate and save or supply a value.");
        return value;
    }
    /// <summary>
    /// Text made only of whitespace counts as no value.
    /// </summary>
    internal static bool HasValue(XLCellValue value) => !value.IsBlank && (!value.IsText || !string.IsNullOrWhiteSpace(value.GetText()));
    /// <summary>Reads a header-row map, rejecting two case-insensitive spellings of one column.</summary>
    internal static Dictionary<string,int> ReadHeaders(IXLWorksheet sheet,int row = 1)
    {
        var headers=new Dictionary<string,int>(StringComparer.OrdinalIgnoreCase);
        foreach(var cell in sheet.Row(row).CellsUsed())
        {
            // Headers are canonicalised before they are stored, so keys are the canonical
            // spellings and two case variants collide as a duplicate.
            string text=WorkbookInputContract.CanonicalHeader(Read(cell).ToString(CultureInfo.InvariantCulture));
            // Empty headers are skipped; duplicates are rejected.
            if(text.Length > 0 && !headers.TryAdd(text,cell.Address.ColumnNumber)) throw new InvalidDataException($"{sheet.Name} row {row}: duplicate column '{text}'.");
        }
        return headers;
    }
    internal sealed record AssetMaster(IXLWorksheet Sheet,int Header,int Last,Dictionary<string,int> Headers);
    /// <summary>Locates the shared asset master on either accepted sheet name from its own header row, ending before any section row.</summary>
    internal static AssetMaster? FindAssetMaster(XLWorkbook workbook)
    {
        // "Assets" is tried first; the other sheet is looked at only when "Assets" has no usable
        // header row.
        foreach(string name in new[]{"Assets","Assets & Structures"})
        {
            if(!workbook.TryGetWorksheet(name,out var sheet))continue;
            // The register ends on the row above the first "SECTION — " row in column A, so the
            // section blocks below it are not read as assets.
            int last=sheet.LastRowUsed(XLCellsUsedOptions.Contents)?.RowNumber()??0; var section=sheet.RowsUsed().FirstOrDefault(r=>r.Cell(1).GetString().Trim().StartsWith("SECTION — ",StringComparison.OrdinalIgnoreCase));if(section!=null)last=section.RowNumber()-1;
            // Only the first ten rows are searched for the header. A row with an "Id" cell is
            // taken only if it also has an AssetClass column; otherwise the search goes on.
            for(int r=1;r<=Math.Min(10,last);r++) if(sheet.Row(r).CellsUsed().Any(c=>Read(c).ToString(CultureInfo.InvariantCulture).Trim().Equals("Id",StringComparison.OrdinalIgnoreCase)))
            {var headers=ReadHeaders(sheet,r);if(headers.ContainsKey("Id")&&headers.ContainsKey("AssetClass"))return new(sheet,r,last,headers);}
        }
        return null;
    }
    /// <summary>
    /// Merely having a sheet with this name is an error, even if the sheet is empty.
    /// </summary>
    internal static void RejectSeparateRegister(XLWorkbook workbook,string name)
    {if(workbook.TryGetWorksheet(name,out _)) throw new InvalidDataException(name+": separate line-item registers are no longer accepted in full inputs. Put ICS_* fields on the shared asset, liability or HRG row; do not maintain both layouts.");}
    internal static void ValidateFullInputLayout(XLWorkbook workbook)
    {foreach(string sheet in new[]{"ICSAssetClassifications","ICSLiabilityAssignments","ICSAssetRatings"}) RejectSeparateRegister(workbook,sheet);}
}
