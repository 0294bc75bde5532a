using System.Collections.Generic;

namespace MimeNo.Engine.Switzerland;

/// <summary>
/// Copies made with a with-expression share the same Notes list as the source record, so adding a
/// note to the copy also changes the original.
/// </summary>
public sealed record SstAssetProfile
{
    /// <summary>
    /// Keep | Exclude | Derivative. "Exclude" carries every constituent the
    /// report does not value (hold assets, &lt;2y credit, foreign mortgage,
    /// collective-fund constituents, sundry).
    /// </summary>
    public string Treatment { get; init; } = "Exclude";

    /// <summary>"RM_REPORT_MAPPING_ALVIRIO" | "ALVIRIO_COVERAGE_2025_12_R2_RS_v2" | "CALLER" | "NONE".</summary>
    public string TreatmentSource { get; init; } = string.Empty;

    /// <summary>The named bond / loan / mortgage from the Excel, or null.</summary>
    public string? Label { get; init; } = string.Empty;

    /// <summary>
    /// Art. 49(1) table-1 row ("AAA".."CCC" or "UNRATED"), or null when Ci is
    /// not a bond. Normalised: kept graded notches collapse to the raw Excel
    /// grade where that IS a table-1 row (A+,A,A- → "A"), guarantor-secured
    /// collateral takes the COLLATERAL (guarantor) row, and the unspecified
    /// catch-all "NR BBB-" → "UNRATED".
    /// </summary>
    public string? SpreadClass { get; init; } = string.Empty;

    /// <summary>ASSET_CLASS | COLLATERAL | BONDS_NR_TABLE | UNRATED_CATCHALL | GUARANTOR | NONE.</summary>
    public string ClassSource { get; init; } = string.Empty;

    /// <summary>
    /// row_currency (Art. 50) of LISTED DEBT only — "CHF"|"EUR"|"USD"|"OTHER"
    /// for Ci bonds, else null (equity / fund / mortgage are SCR-only rows).
    /// </summary>
    public string? RowCurrency { get; init; } = "CHF";

    /// <summary>EUR | USD | CURRENCY_EUR | CURRENCY_USD | CURRENCY_DERIVED | ISSUER_CH | ISSUER_FLIP | DEFAULT.</summary>
    public string RowCurrencySource { get; init; } = string.Empty;

    /// <summary>
    /// Table-10 efr escalation class, SCR_credit_index(BG21-BG23) only.
    /// ASCII: "Level_1" | "Level_2_12m" | "Level_2_36m" | "Level_2_60m" |
    /// "Level_2_residual" | "None".
    /// </summary>
    public string EfrClass { get; init; } = "None";

    /// <summary>direct | structured_repackaged | debt_fund | collective | mortgage | cash | non_listed | none.</summary>
    public string CreditModel { get; init; } = "None";

    public string CreditSource { get; init; } = string.Empty;
    public string CounterpartyId { get; init; } = string.Empty;
    /// <summary>
    /// This is 0 when never set; nothing in the record separates a real class 0 from "no rating".
    /// </summary>
    public int RatingClass { get; init; }
    public string RatingSource { get; init; } = string.Empty;

    /// <summary>Table-1 position: Flat | Over | Under. SCR only.</summary>
    public string PositionClass { get; init; } = string.Empty;

    /// <summary>
    /// Setting false here matches the bool default, so a profile built without initialisers has no
    /// migration and no reinsurers' share.
    /// </summary>
    public bool Migration { get; init; } = false;
    public string MortgageClass { get; init; } = string.Empty;
    /// <summary>
    /// Null means no value was supplied, which stays distinct from an explicit 0 in equality.
    /// </summary>
    public double? LoanToValue { get; init; }
    public double? RiskWeight { get; init; }
    public bool ReinsurersShare { get; init; } = false;
    public double? Term { get; init; }
    /// <summary>
    /// Record equality compares this list by reference, so two profiles holding equal notes in
    /// separate list instances are unequal.
    /// </summary>
    public List<string> Notes { get; init; } = new();
}
