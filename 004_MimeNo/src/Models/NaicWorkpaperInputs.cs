namespace MimeNo.Models;

/// <summary>
/// A P/C factor supplied by row.
/// </summary>
public sealed class NaicPcFactorInput
{
    /// <summary>The factor set identifier.</summary>
    public string FactorPackId { get; set; } = string.Empty;
    /// <summary>The formula the factor belongs to (defaults to <see cref="NaicRbcFormulaType.PropertyCasualty"/>).</summary>
    public NaicRbcFormulaType FormulaType { get; set; } = NaicRbcFormulaType.PropertyCasualty;
    /// <summary>The factor year (defaults to 2025).</summary>
    public int FormulaYear { get; set; } = 2025;
    /// <summary>The stable factor key.</summary>
    public string FactorKey { get; set; } = string.Empty;
    /// <summary>The schedule the factor applies to.</summary>
    public string ScheduleCode { get; set; } = string.Empty;
    /// <summary>The statement line the factor applies to.</summary>
    public string StatementLine { get; set; } = string.Empty;
    /// <summary>The factor value.</summary>
    public double Factor { get; set; }
    /// <summary>Whether the factor is used.</summary>
    public bool Enabled { get; set; } = true;
    /// <summary>The source of the factor.</summary>
    public string Source { get; set; } = string.Empty;
    /// <summary>An optional note.</summary>
    public string Note { get; set; } = string.Empty;
}

/// <summary>
/// One entry of a factor pack's change log: the baseline, or a factor changed from one value to
/// another.
/// </summary>
public sealed class NaicFactorPackChangeInput
{
    /// <summary>The factor set identifier.</summary>
    public string FactorPackId { get; set; } = string.Empty;
    /// <summary>Stable change identifier, unique within the pack.</summary>
    public string? ChangeId { get; set; }
    /// <summary>What kind of change this is, e.g. the published baseline or an override.</summary>
    public string ChangeType { get; set; } = string.Empty;
    /// <summary>The factor changed, or blank for a change to the whole pack.</summary>
    public string FactorKey { get; set; } = string.Empty;
    /// <summary>The factor before the change, or blank.</summary>
    public double? PreviousFactor { get; set; }
    /// <summary>The factor after the change, or blank.</summary>
    public double? NewFactor { get; set; }
    /// <summary>The date from which the change applies.</summary>
    public DateTime? EffectiveDate { get; set; }
    /// <summary>The source.</summary>
    public string Source { get; set; } = string.Empty;
    /// <summary>An optional note.</summary>
    public string Note { get; set; } = string.Empty;
}

/// <summary>
/// A hedge credit taken off the base charge of one asset-risk row.
/// </summary>
public sealed class NaicHedgeCreditInput
{
    /// <summary>Stable credit identifier.</summary>
    public string CreditId { get; set; } = string.Empty;
    /// <summary>The asset-risk exposure the credit applies to.</summary>
    public string ExposureId { get; set; } = string.Empty;
    /// <summary>The credit amount, or blank when not supplied.</summary>
    public double? CreditAmount { get; set; }
    /// <summary>The source.</summary>
    public string Source { get; set; } = string.Empty;
    /// <summary>An optional note.</summary>
    public string Note { get; set; } = string.Empty;
}

/// <summary>
/// The LR030 tax effect of a C-0, C-1o or C-1cs charge: a tax factor applied to the charges of
/// one source schedule, or to an explicit base amount.
/// </summary>
public sealed class NaicAssetTaxEffectInput
{
    /// <summary>Stable tax line identifier.</summary>
    public string TaxLineId { get; set; } = string.Empty;
    /// <summary>The risk component the tax effect belongs to.</summary>
    public NaicRiskComponent RiskComponent { get; set; } = NaicRiskComponent.C1o;
    /// <summary>The schedule whose charges form the base, or blank with an explicit base amount.</summary>
    public string SourceScheduleCode { get; set; } = string.Empty;
    /// <summary>The base amount, when no source schedule is given.</summary>
    public double? ExplicitBaseAmount { get; set; }
    /// <summary>The tax factor (0% to 100%), or blank when not supplied.</summary>
    public double? TaxFactor { get; set; }
    /// <summary>The source.</summary>
    public string Source { get; set; } = string.Empty;
    /// <summary>An optional note.</summary>
    public string Note { get; set; } = string.Empty;
}

/// <summary>
/// A single Life capital-and-surplus line supplied by row.
/// </summary>
public sealed class NaicCapitalLineInput
{
    /// <summary>The explicit capital line.</summary>
    public NaicCapitalLineType LineType { get; set; }
    /// <summary>The amount, or blank when not supplied.</summary>
    public double? Amount { get; set; }
    /// <summary>Stable line identifier.</summary>
    public string LineId { get; set; } = string.Empty;
    /// <summary>The statement line reference.</summary>
    public string StatementReference { get; set; } = string.Empty;
    /// <summary>The source.</summary>
    public string Source { get; set; } = string.Empty;
    /// <summary>An optional note.</summary>
    public string Note { get; set; } = string.Empty;
}

/// <summary>
/// The Life capital control: reconciles the calculated ACL RBC and TAC to the company's filed
/// RBC report.
/// </summary>
public sealed class NaicCapitalControlInput
{
    /// <summary>The filed authorized control level RBC, or blank when unavailable.</summary>
    public double? ExpectedAuthorizedControlLevelRbc { get; set; }
    /// <summary>The filed total adjusted capital, or blank when unavailable.</summary>
    public double? ExpectedTotalAdjustedCapital { get; set; }
    /// <summary>The tolerance allowed when reconciling.</summary>
    public double Tolerance { get; set; } = 0.01;
    /// <summary>The source.</summary>
    public string Source { get; set; } = string.Empty;
    /// <summary>An optional note.</summary>
    public string Note { get; set; } = string.Empty;
}

/// <summary>
/// A P/C component line supplied by row.
/// </summary>
public sealed class NaicPcComponentLineInput
{
    /// <summary>The explicit component line.</summary>
    public NaicPcComponentLineType LineType { get; set; }
    /// <summary>The amount, or blank when not supplied.</summary>
    public double? Amount { get; set; }
    /// <summary>Stable line identifier.</summary>
    public string LineId { get; set; } = string.Empty;
    /// <summary>The schedule the amount comes from.</summary>
    public string ScheduleCode { get; set; } = string.Empty;
    /// <summary>The statement line the amount comes from.</summary>
    public string StatementLine { get; set; } = string.Empty;
    /// <summary>The source.</summary>
    public string Source { get; set; } = string.Empty;
    /// <summary>An optional note.</summary>
    public string Note { get; set; } = string.Empty;
}

/// <summary>
/// A component control total: reconciles a P/C component to the company's filed RBC report.
/// </summary>
public sealed class NaicPcComponentControlInput
{
    /// <summary>Which component the control total is for.</summary>
    public NaicPcRiskComponent RiskComponent { get; set; }
    /// <summary>The tolerance allowed when reconciling the component.</summary>
    public double Tolerance { get; set; } = 0.01;
    /// <summary>The company's total filed for the component, or blank when unavailable.</summary>
    public double? ExpectedAmount { get; set; }
    /// <summary>The source.</summary>
    public string Source { get; set; } = string.Empty;
    /// <summary>An optional note.</summary>
    public string Note { get; set; } = string.Empty;
}

/// <summary>
/// A single P/C capital-and-surplus line supplied by row.
/// </summary>
public sealed class NaicPcCapitalLineInput
{
    /// <summary>The explicit capital line.</summary>
    public NaicPcCapitalLineType LineType { get; set; }
    /// <summary>The amount, or blank when not supplied.</summary>
    public double? Amount { get; set; }
    /// <summary>Stable line identifier.</summary>
    public string LineId { get; set; } = string.Empty;
    /// <summary>The statement line reference.</summary>
    public string StatementReference { get; set; } = string.Empty;
    /// <summary>The source.</summary>
    public string Source { get; set; } = string.Empty;
    /// <summary>An optional note.</summary>
    public string Note { get; set; } = string.Empty;
}

/// <summary>
/// The P/C capital control: reconciles the calculated ACL RBC and TAC to the company's filed
/// RBC report.
/// </summary>
public sealed class NaicPcCapitalControlInput
{
    /// <summary>The filed authorized control level RBC, or blank when unavailable.</summary>
    public double? ExpectedAuthorizedControlLevelRbc { get; set; }
    /// <summary>The filed total adjusted capital, or blank when unavailable.</summary>
    public double? ExpectedTotalAdjustedCapital { get; set; }
    /// <summary>The tolerance allowed when reconciling.</summary>
    public double Tolerance { get; set; } = 0.01;
    /// <summary>The source.</summary>
    public string Source { get; set; } = string.Empty;
    /// <summary>An optional note.</summary>
    public string Note { get; set; } = string.Empty;
}

/// <summary>
/// The Health capital control: reconciles the calculated ACL RBC and TAC to the company's filed
/// RBC report.
/// </summary>
public sealed class NaicHealthCapitalControlInput
{
    /// <summary>The filed authorized control level RBC, or blank when unavailable.</summary>
    public double? ExpectedAuthorizedControlLevelRbc { get; set; }
    /// <summary>The filed total adjusted capital, or blank when unavailable.</summary>
    public double? ExpectedTotalAdjustedCapital { get; set; }
    /// <summary>The tolerance allowed when reconciling.</summary>
    public double Tolerance { get; set; } = 0.01;
    /// <summary>The source.</summary>
    public string Source { get; set; } = string.Empty;
    /// <summary>An optional note.</summary>
    public string Note { get; set; } = string.Empty;
}

/// <summary>
/// One P/C risk component as calculated, with its reconciliation to the filed control.
/// </summary>
public sealed class NaicPcComponentResult
{
    public NaicPcRiskComponent RiskComponent { get; set; }
    public double Amount { get; set; }
    /// <summary>
    /// Null when no filed figure was supplied to compare against.
    /// </summary>
    public double? ExpectedAmount { get; set; }
    public double Difference { get; set; }
    public double Tolerance { get; set; }
    public bool Passed { get; set; }
    public string Source { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
}

/// <summary>
/// One Health risk component as calculated, with its reconciliation to the filed control.
/// </summary>
public sealed class NaicHealthComponentResult
{
    public NaicHealthRiskComponent RiskComponent { get; set; }
    public double Amount { get; set; }
    /// <summary>
    /// Null when no filed figure was supplied to compare against.
    /// </summary>
    public double? ExpectedAmount { get; set; }
    public double Difference { get; set; }
    public double Tolerance { get; set; }
    public bool Passed { get; set; }
    public string Source { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
}
