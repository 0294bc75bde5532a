/*
 * Severity and workbook kind values; unset fields default to Information and Unknown.
 */
using MimeNo.Models;

namespace MimeNo.Engine.CurveBuilding;

public enum CurveBuildSeverity
{
    Information,
    Warning,
    Error
}

public enum CurveDataWorkbookKind
{
    Unknown,
    Combined,
    SolvencyII,
    Ics,
    Regulatory,
}
