/*
 * Reads and writes the inline ICS credit columns that sit on the shared Derivatives parameter
 * rows, using the Fields table to pair each sheet header with a settings property. Read collects
 * each known column from a trade's two leg rows. It parses each value by the property's type,
 * insists that both legs agree, and then checks the value ranges. Append adds only the columns
 * whose values differ from the defaults for at least one trade. It writes each trade on the first
 * row of its two-row pair, so Read can take that pair back.
 */
using System;
using System.Globalization;
using ClosedXML.Excel;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using MimeNo.Models;
namespace MimeNo.Services;
/// <summary>Inline Derivatives ICS credit columns: metadata and round-trip only.</summary>
public static class IcsDerivativeCreditColumnsWorkbook
{
    /// <summary>
    /// Each property name must exist on IcsDerivativeCreditSettings, since both methods look it up
    /// by reflection and dereference the result without a null check.
    /// </summary>
    private static readonly (string Header, string Property)[] Fields =
    [("ICS_CreditExposureClass","ExposureClass"),("ICS_CounterpartyRatingCategory","RatingCategory"),
    ("ICS_CounterpartyInDefault","InDefault"),("ICS_EffectiveNotionalBase","EffectiveNotionalBase"),
    ("ICS_CreditEffectiveMaturityYears","EffectiveMaturityYears"),
    ("ICS_RemainingPrincipalExchanges","RemainingPrincipalExchanges"),("ICS_ResetToZeroEligible","ResetToZeroEligible"),
    ("ICS_NextResetYears","NextResetYears"),("ICS_CemAddOnCategory","AddOnCategory"),
    ("ICS_ReferenceCreditClass","ReferenceExposureClass"),("ICS_ReferenceRatingCategory","ReferenceRatingCategory"),
    ("ICS_CreditSource","Source"),("ICS_CreditAsOfDate","AsOfDate"),("ICS_CollateralValueBase","CollateralValueBase"),
    ("ICS_CollateralHaircut","CollateralHaircut"),("ICS_CollateralEligible","CollateralEligible")];
    public static IcsDerivativeCreditSettings Read(IXLRow first, IXLRow second, IReadOnlyDictionary<string,int> headers)
    {
        var result=new IcsDerivativeCreditSettings();
        var known=Fields.Select(x=>x.Header).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // ICS_ headers not listed in Fields are rejected case-insensitively, so a misspelled
        // column fails instead of being ignored; headers without the prefix are not checked.
        foreach(var header in headers.Keys.Where(x=>x.StartsWith("ICS_",StringComparison.OrdinalIgnoreCase)))
            if(!known.Contains(header)) throw new InvalidDataException("Unknown Derivatives inline ICS header: "+header);
        foreach(var(header,property) in Fields)
        {
            // A missing column leaves the property at its default value.
            if(!headers.TryGetValue(header, out var col)) continue;
            var p=typeof(IcsDerivativeCreditSettings).GetProperty(property)!; object? value=null;
            foreach(var row in new[]{first,second})
            {
                // Blank cells are skipped on either leg, so a value may appear on just one of the
                // two rows.
                var cell=row.Cell(col); string s=cell.GetString().Trim(); if(s.Length==0) continue;
                var t=Nullable.GetUnderlyingType(p.PropertyType)??p.PropertyType; object parsed;
                if(t==typeof(string)) parsed=s;
                else if(t==typeof(bool))
                {
                    // Accepts bool.TryParse text or 0/1; for example "1" gives true and "yes"
                    // throws.
                    if(bool.TryParse(s,out var b)) parsed=b; else if(s is "0"or"1") parsed=s=="1"; else throw new InvalidDataException(header+": use TRUE or FALSE.");
                }
                else if(t==typeof(DateTime))
                {
                    // Excel date cells, numeric serial dates and yyyy-MM-dd text are all accepted,
                    // and any time of day is dropped.
                    if(cell.DataType==XLDataType.DateTime){var d=cell.GetDateTime();parsed=d.Date;}
                    else if(cell.DataType==XLDataType.Number){var d=DateTime.FromOADate(cell.GetDouble());parsed=d.Date;}
                    else if(DateTime.TryParseExact(s,"yyyy-MM-dd",CultureInfo.InvariantCulture,DateTimeStyles.None,out var d))parsed=d.Date;
                    else throw new InvalidDataException(header+": use an Excel date or yyyy-MM-dd.");
                }
                else
                {
                    // Text that fails invariant-culture parsing becomes NaN, so the finite check
                    // below rejects it together with infinities.
                    var d=cell.DataType==XLDataType.Number ? cell.GetDouble() : double.TryParse(s,NumberStyles.Float,CultureInfo.InvariantCulture,out var number)?number:double.NaN;
                    if(!double.IsFinite(d))throw new InvalidDataException(header+": a finite numeric value is required.");
                    if(t==typeof(int))
                    {
                        // Needs a whole number within int range: 2.0 becomes 2, while 2.5 throws.
                        if(d!=Math.Truncate(d)||d<int.MinValue||d>int.MaxValue)throw new InvalidDataException(header+": integer required.");
                        parsed=(int)d;
                    }
                    else parsed=d;
                }
                // Strings match case-insensitively and other values match by Equals, so "aa" and
                // "AA" on the two legs agree, but 3 and 4 conflict.
                bool same=value is string v && parsed is string x ? v.Equals(x,StringComparison.OrdinalIgnoreCase) : Equals(value,parsed);
                if(value!=null && !same) throw new InvalidDataException(header+": conflicting values across derivative leg rows.");
                value=parsed;
            }
            if(value!=null)p.SetValue(result,value);
        }
        // Ratings must be 1–7, the haircut 0–1 and NextResetYears above zero, and the other listed
        // amounts cannot be negative; a property left null passes the `is` pattern tests.
        if(result.RatingCategory is < 1 or > 7 || result.ReferenceRatingCategory is < 1 or > 7 || result.RemainingPrincipalExchanges<1 || result.EffectiveNotionalBase is < 0 || result.EffectiveMaturityYears is < 0 || result.NextResetYears is <= 0 || result.CollateralValueBase is < 0 || result.CollateralHaircut is < 0 or > 1)
            throw new InvalidDataException("Invalid inline ICS derivative Credit value/range.");
        return result;
    }
    /// <summary>Adds an inline Credit block to the shared Derivatives parameter rows whenever any trade needs it.</summary>
    public static void Append(IXLWorksheet sheet, IReadOnlyList<DerivativeInput> trades, int headerRow = 4)
    {
        var defaults=new IcsDerivativeCreditSettings();
        // New columns start right after the last column with content, or at column 1 on an empty
        // sheet.
        int column=(sheet.LastColumnUsed(XLCellsUsedOptions.Contents)?.ColumnNumber()??0)+1;
        foreach(var(header,property) in Fields)
        {
            var p=typeof(IcsDerivativeCreditSettings).GetProperty(property)!;
            // Skips any field where every trade matches a fresh default, so unused ICS columns
            // stay off the sheet.
            if(!trades.Any(d=>!Equals(p.GetValue(d.IcsCredit),p.GetValue(defaults))))continue;
            sheet.Cell(headerRow,column).Value=header; sheet.Cell(headerRow,column).Style=sheet.Cell(headerRow,1).Style;
            sheet.Column(column).Width=property=="Source"?38:22; sheet.Cell(headerRow,column).Style.Alignment.WrapText=true;
            for(int r=0;r<trades.Count;r++)
            {
                // Trade r goes to row headerRow+1+2r; with headerRow 4, trades 0 and 1 land on
                // rows 5 and 7, the first rows of the leg pairs that Read consumes.
                var c=sheet.Cell(headerRow+1+r*2, column); var value=p.GetValue(trades[r].IcsCredit);
                // A null value, or one of any other type, leaves the cell unwritten.
                switch(value){case string s:c.Value=s;break;case bool b:c.Value=b;break;case int i:c.Value=i;break;case double d:c.Value=d;break;
                        case DateTime d:c.Value=d;c.Style.DateFormat.Format="yyyy-mm-dd";break;}
            }
            column++;
        }
    }
}
