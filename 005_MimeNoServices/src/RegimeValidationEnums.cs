/*
 * Enumerations for regime validation: the regimes an overlay can target, the two kinds of
 * parameter section, and report issue severities.
 */
namespace MimeNo.Services;

public enum RegimeOverlay
{
    SolvencyII,
    InsuranceCapitalStandard,
    BermudaBscr,
    NaicRbc,
    CanadaLicat,
    CanadaMct,
    ChinaCross,
    AustraliaLagic,
    JapanEsr,
    KoreaKics,
    HongKongRbc,
    SingaporeRbc,
    SwissSst,
    SouthAfricaSam,
    TaiwanIcs,
    SandPCapital,
}

public enum RegimeParameterSectionKind
{
    Settings,
    Table,
}

/// <summary>
/// Validation severities carried by a report record.
/// </summary>
public enum WorkbookIssueSeverity
{
    /// <summary>
    /// Default numbering gives 0, 1 and 2, so numeric comparison orders these severities.
    /// </summary>
    Information,
    Warning,
    Error,
}
