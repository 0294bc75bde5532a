/*
 * Reads FX overlay settings from an .xlsx workbook by opening it as a zip archive and parsing the
 * SpreadsheetML parts directly. ApplyFromWorkbook reads three sheets into header-keyed row
 * dictionaries through ReadSheet. It maps each row to a typed input with the lenient
 * Get/Double/Int/Bool helpers and passes the lists to FxOverlayRuntimeBridge. It then copies
 * derivative links onto the model's derivatives by reflection. Each ReadSheet call reopens the
 * archive, so the file is read once per sheet.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using MimeNo.Core.Engine;
using MimeNo.Models;

namespace MimeNo.Infrastructure.Services;

public static class FxOverlayWorkbookCodec
{
    public static IReadOnlyList<string> ApplyFromWorkbook(string path, object host)
    {
        var messages = new List<string>();
        // A blank or missing path yields an empty message list and leaves the model untouched.
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return messages;
        var root = FxOverlayRuntimeBridge.FindModelRoot(host) ?? host;
        // ReadSheet is a lazy iterator, so its exceptions (such as a missing workbook part)
        // surface during ToList here and become a message instead of propagating.
        try
        {
            // Rows without an OverlayId map to null and are dropped before the cast.
            var policies = ReadSheet(path, "FXOverlayPolicies").Select(ToPolicy).Where(x => x != null).Cast<FxOverlayPolicyInput>().ToList();
            var allocations = ReadSheet(path, "FXOverlayAllocations").Select(ToAllocation).Where(x => x != null).Cast<FxOverlayAllocationInput>().ToList();
            var paths = ReadSheet(path, "ProjectionFXPaths").Select(ToFxPath).Where(x => x != null).Cast<ProjectionFxPathInput>().ToList();
            // Configuration is replaced only when at least one sheet produced rows, and derivative
            // links are applied only after that replacement.
            if (policies.Count > 0 || allocations.Count > 0 || paths.Count > 0)
            {
                FxOverlayRuntimeBridge.ReplaceConfiguration(root, policies, allocations, paths);
                ApplyDerivativeLinks(path, root);
                messages.Add($"Loaded {policies.Count} FX overlay policies, {allocations.Count} allocations and {paths.Count} FX path nodes.");
            }
        }
        catch (Exception ex) { messages.Add("FX overlay sheets were not loaded: " + ex.Message); }
        return messages;
    }

    static FxOverlayPolicyInput? ToPolicy(Dictionary<string,string> r)
    {
        var id = Get(r, "OverlayId"); if (string.IsNullOrWhiteSpace(id)) return null;
        // A blank cell in a present column gives an empty string, not the named default, for text
        // fields. Numeric and boolean fields fall back to their defaults; for example, Enabled
        // "Yes" fails every parse and becomes true.
        return new FxOverlayPolicyInput { OverlayId=id, Name=Get(r,"Name"), Enabled=Bool(r,"Enabled",true), SourceCurrency=Get(r,"SourceCurrency"), HedgeCurrency=Get(r,"HedgeCurrency"), TargetHedgeRatio=Double(r,"TargetHedgeRatio",1), ExposureBasis=Get(r,"ExposureBasis","Market value"), InstrumentType=Get(r,"InstrumentType","FX Forward"), HedgeTenorMonths=Int(r,"HedgeTenorMonths",3), RollDaysBeforeMaturity=Int(r,"RollDaysBeforeMaturity",5), RebalanceFrequencyMonths=Int(r,"RebalanceFrequencyMonths",1), RebalanceThreshold=Double(r,"RebalanceThreshold",0.05), CrossCurrencyBasisBp=Double(r,"CrossCurrencyBasisBp",0), TransactionCostBp=Double(r,"TransactionCostBp",0), CollateralHaircut=Double(r,"CollateralHaircut",0), CollateralFundingSpreadBp=Double(r,"CollateralFundingSpreadBp",0), IncludeNaturalLiabilityOffset=Bool(r,"IncludeNaturalLiabilityOffset",true), ModellingMode=Get(r,"ModellingMode","Actual plus residual top-up"), CollateralCurrency=Null(Get(r,"CollateralCurrency")), Source=Null(Get(r,"Source")), Notes=Null(Get(r,"Notes")) };
    }
    static FxOverlayAllocationInput? ToAllocation(Dictionary<string,string> r)
    {
        var id = Get(r, "OverlayId"); if (string.IsNullOrWhiteSpace(id)) return null;
        return new FxOverlayAllocationInput { OverlayId=id, Enabled=Bool(r,"Enabled",true), AssetId=Null(Get(r,"AssetId")), LiabilityId=Null(Get(r,"LiabilityId")), FundId=Null(Get(r,"FundId")), AssetType=Null(Get(r,"AssetType")), Currency=Null(Get(r,"Currency")), AllocationWeight=Double(r,"AllocationWeight",1), TargetHedgeRatioOverride=NullableDouble(r,"TargetHedgeRatioOverride"), Priority=Int(r,"Priority",0), Source=Null(Get(r,"Source")), Notes=Null(Get(r,"Notes")) };
    }
    static ProjectionFxPathInput? ToFxPath(Dictionary<string,string> r)
    {
        var cur = Get(r, "Currency"); if (string.IsNullOrWhiteSpace(cur)) return null;
        return new ProjectionFxPathInput { ScenarioId=Get(r,"ScenarioId"), ComponentId=Get(r,"ComponentId"), Enabled=Bool(r,"Enabled",true), ProjectionYear=Double(r,"ProjectionYear",0), Currency=cur, QuoteCurrency=Get(r,"QuoteCurrency"), ShockMode=Get(r,"ShockMode","Relative shock"), FxRate=NullableDouble(r,"FxRate"), ShockPercent=NullableDouble(r,"ShockPercent"), Interpolation=Get(r,"Interpolation","Linear"), Source=Null(Get(r,"Source")), Notes=Null(Get(r,"Notes")) };
    }
    static void ApplyDerivativeLinks(string path, object root)
    {
        // A missing link sheet or an empty link sheet leaves every derivative unchanged.
        var links = ReadSheet(path, "FXOverlayDerivativeLinks").ToList(); if (links.Count == 0) return;
        // The Derivatives property is looked up case-insensitively; if it is absent or not
        // enumerable, nothing is linked.
        var derivs = root.GetType().GetProperty("Derivatives", BindingFlags.Public|BindingFlags.Instance|BindingFlags.IgnoreCase)?.GetValue(root) as System.Collections.IEnumerable; if (derivs == null) return;
        foreach (var d in derivs)
        {
            if (d == null) continue;
            // DerivativeId is preferred, a blank one falls back to Id, and neither gives an empty
            // string. A link row with a blank DerivativeId therefore matches a derivative that has
            // no id.
            var id = Null(Convert.ToString(d.GetType().GetProperty("DerivativeId")?.GetValue(d), CultureInfo.InvariantCulture) ?? string.Empty) ?? Convert.ToString(d.GetType().GetProperty("Id")?.GetValue(d), CultureInfo.InvariantCulture) ?? string.Empty;
            // LastOrDefault makes the lowest link row win when a derivative id appears more than
            // once.
            var link = links.LastOrDefault(x => string.Equals(Get(x,"DerivativeId"), id, StringComparison.OrdinalIgnoreCase));
            if (link != null) { Set(d,"FxOverlayId",Get(link,"FxOverlayId")); Set(d,"FxOverlayAllocationWeight",Double(link,"AllocationWeight",1)); }
        }
    }
    static IEnumerable<Dictionary<string,string>> ReadSheet(string path, string sheetName)
    {
        using var zip = ZipFile.OpenRead(path);
        XNamespace ns = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        XNamespace r = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
        XNamespace pr = "http://schemas.openxmlformats.org/package/2006/relationships";
        var workbook = Load(zip, "xl/workbook.xml");
        var rels = Load(zip, "xl/_rels/workbook.xml.rels");
        // Sheet names match case-insensitively; an absent sheet yields no rows.
        var sheet = workbook.Descendants(ns + "sheet").FirstOrDefault(x => string.Equals((string?)x.Attribute("name"), sheetName, StringComparison.OrdinalIgnoreCase));
        if (sheet == null) yield break;
        var rid = (string?)sheet.Attribute(r + "id");
        var target = rels.Descendants(pr + "Relationship").FirstOrDefault(x => (string?)x.Attribute("Id") == rid)?.Attribute("Target")?.Value;
        if (string.IsNullOrWhiteSpace(target)) yield break;
        // Relative targets resolve under xl/ and absolute ones under the package root. For
        // example, "worksheets/sheet2.xml" becomes "xl/worksheets/sheet2.xml", and
        // "/xl/worksheets/sheet2.xml" becomes the same path.
        var partPath = target.StartsWith('/') ? target.TrimStart('/') : "xl/" + target.TrimStart('/');
        partPath = NormalizePath(partPath);
        var sheetXml = Load(zip, partPath);
        var shared = ReadSharedStrings(zip, ns);
        // Rows are sorted by their r number; a row without r sorts as 0 and so becomes the header.
        var rows = sheetXml.Descendants(ns + "row").OrderBy(x => (int?)x.Attribute("r") ?? 0).ToList();
        if (rows.Count == 0) yield break;
        // The header is keyed by column number. Sorting by key means a header name repeated in a
        // later column overwrites the earlier one in each row dictionary.
        var header = ReadRow(rows[0], shared, ns).OrderBy(x => x.Key).ToList();
        foreach (var row in rows.Skip(1))
        {
            var cells = ReadRow(row, shared, ns);
            var d = new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
            bool any = false;
            foreach (var h in header)
            {
                if (string.IsNullOrWhiteSpace(h.Value)) continue;
                // A cell missing from the row still gets an empty entry, so every named header is
                // present in the dictionary.
                cells.TryGetValue(h.Key, out var v); v ??= string.Empty; d[h.Value] = v; any |= !string.IsNullOrWhiteSpace(v);
            }
            // Rows whose values are all blank are skipped.
            if (any) yield return d;
        }
    }
    static Dictionary<int,string> ReadRow(XElement row, List<string> shared, XNamespace main)
    {
        var d = new Dictionary<int,string>();
        foreach (var c in row.Elements(main + "c"))
        {
            // A cell without an r attribute is treated as column A. Shared-string cells (t="s")
            // are looked up by index, and an out-of-range index keeps the raw text. Numeric and
            // other cell types return their stored value text as is.
            int col = Column((string?)c.Attribute("r") ?? "A1"); var t=(string?)c.Attribute("t"); string v;
            if (t=="inlineStr") v=string.Concat(c.Descendants(main+"t").Select(x=>x.Value));
            else { var raw=c.Element(main+"v")?.Value ?? string.Empty; v=(t=="s" && int.TryParse(raw,out int k) && k>=0 && k<shared.Count)?shared[k]:raw; }
            d[col]=v;
        }
        return d;
    }
    static List<string> ReadSharedStrings(ZipArchive zip, XNamespace main)
    {
        var e=zip.GetEntry("xl/sharedStrings.xml"); if(e==null) return new List<string>();
        // Each si entry joins all of its t descendants, so rich-text runs become one string.
        using var s=e.Open(); return XDocument.Load(s).Descendants(main+"si").Select(x=>string.Concat(x.Descendants(main+"t").Select(t=>t.Value))).ToList();
    }
    /// <summary>
    /// A missing part throws InvalidDataException.
    /// </summary>
    static XDocument Load(ZipArchive zip, string name) { using var s=(zip.GetEntry(name)?? throw new InvalidDataException("Missing "+name)).Open(); return XDocument.Load(s); }
    /// <summary>
    /// Resolves "." and ".." segments, dropping a ".." at the root. For example,
    /// "xl/worksheets/../sheet1.xml" becomes "xl/sheet1.xml".
    /// </summary>
    static string NormalizePath(string p){var stack=new Stack<string>(); foreach(var part in p.Split('/')){ if(part==".."){ if(stack.Count>0) stack.Pop(); continue;} if(part!="."&&!string.IsNullOrWhiteSpace(part)) stack.Push(part);} return string.Join("/",stack.Reverse());}
    /// <summary>
    /// Reads only the leading letters as base 26. For example, "AB12" gives 1*26+2 = 28 and "A1"
    /// gives 1.
    /// </summary>
    static int Column(string r){int n=0; foreach(var ch in r){ if(!char.IsLetter(ch))break; n=n*26+(char.ToUpperInvariant(ch)-'A'+1);} return n;}
    /// <summary>
    /// Returns the fallback only when the key is absent; a present key returns its trimmed value
    /// even when empty.
    /// </summary>
    static string Get(Dictionary<string,string> r,string k,string f="") => r.TryGetValue(k,out var v)?v.Trim():f;
    static string? Null(string x)=>string.IsNullOrWhiteSpace(x)?null:x;
    /// <summary>
    /// NumberStyles.Any with the invariant culture accepts thousands separators, so "1,000" parses
    /// as 1000. Unparsable text returns the fallback.
    /// </summary>
    static double Double(Dictionary<string,string> r,string k,double f)=>double.TryParse(Get(r,k),NumberStyles.Any,CultureInfo.InvariantCulture,out var v)?v:f;
    static double? NullableDouble(Dictionary<string,string> r,string k)=>double.TryParse(Get(r,k),NumberStyles.Any,CultureInfo.InvariantCulture,out var v)?v:null;
    /// <summary>
    /// A fractional value such as "3.5" fails to parse and returns the fallback.
    /// </summary>
    static int Int(Dictionary<string,string> r,string k,int f)=>int.TryParse(Get(r,k),NumberStyles.Any,CultureInfo.InvariantCulture,out var v)?v:f;
    /// <summary>
    /// Accepts true or false in any case, plus "1" and "0"; anything else returns the fallback.
    /// </summary>
    static bool Bool(Dictionary<string,string> r,string k,bool f){var s=Get(r,k);return bool.TryParse(s,out var v)?v:s=="1"?true:s=="0"?false:f;}
    /// <summary>
    /// Unwraps nullable property types before Convert.ChangeType. A missing or read-only property,
    /// or a failed conversion, leaves the property unchanged without error.
    /// </summary>
    static void Set(object o,string n,object? v){var p=o.GetType().GetProperty(n,BindingFlags.Public|BindingFlags.Instance|BindingFlags.IgnoreCase); if(p==null||!p.CanWrite)return; try{var t=Nullable.GetUnderlyingType(p.PropertyType)??p.PropertyType; p.SetValue(o,Convert.ChangeType(v,t,CultureInfo.InvariantCulture));}catch{}}
}
