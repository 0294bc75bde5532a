/*
 * Holds the XML namespaces and relationship type URIs for the Office Open XML workbook parts that
 * the tailoring code reads and rewrites, so each part is matched by its exact URI string.
 */
using System.Xml.Linq;

namespace MimeNo.Services.Tailoring;

/// <summary>Namespaces and relationship types used in workbook parts.</summary>
internal static class XlsxNs
{
    /// <summary>
    /// These type URIs are matched against the Type attribute of entries in a part's .rels file to
    /// find the part they point to.
    /// </summary>
    public const string CalcChainType = "http://schemas.openxmlformats.org/officeDocument/2006/relationships/calcChain";
    public const string CommentsType = "http://schemas.openxmlformats.org/officeDocument/2006/relationships/comments";
    public const string VmlDrawingType = "http://schemas.openxmlformats.org/officeDocument/2006/relationships/vmlDrawing";

    /// <summary>
    /// SpreadsheetML's main namespace, used for workbook, worksheet and shared-string elements.
    /// </summary>
    public static readonly XNamespace Main = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
    public static readonly XNamespace Rel = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
    public static readonly XNamespace PackageRel = "http://schemas.openxmlformats.org/package/2006/relationships";
    public static readonly XNamespace ContentTypes = "http://schemas.openxmlformats.org/package/2006/content-types";
    /// <summary>
    /// Used by x14 extension elements inside extLst blocks, which name cells through the Xm
    /// namespace.
    /// </summary>
    public static readonly XNamespace X14 = "http://schemas.microsoft.com/office/spreadsheetml/2009/9/main";
    public static readonly XNamespace Xm = "http://schemas.microsoft.com/office/excel/2006/main";
    /// <summary>
    /// VML namespaces are used in the legacy drawing parts that hold cell comment shapes.
    /// </summary>
    public static readonly XNamespace Vml = "urn:schemas-microsoft-com:vml";
    public static readonly XNamespace VmlExcel = "urn:schemas-microsoft-com:office:excel";
    public static readonly XNamespace DocPropsVTypes = "http://schemas.openxmlformats.org/officeDocument/2006/docPropsVTypes";
}
