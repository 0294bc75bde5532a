namespace MimeNo.Models;

/// <summary>
/// Evidence that the rendered NAIC factor table is the same object named by the
/// selected approved factor pack. This is an integrity control, not a substitute
/// for the pack's signed regulatory approval and effective-date records.
/// </summary>
public sealed class NaicFactorPackAudit
{
    public string RequestedFactorPackId { get; set; } = string.Empty;
    public string ResolvedFactorPackId { get; set; } = string.Empty;
    public string Version { get; set; } = string.Empty;
    /// <summary>
    /// Null when no pack was resolved for the requested id.
    /// </summary>
    public NaicFactorPackStatus? Status { get; set; }
    public string Scope { get; set; } = string.Empty;
    public string SourceTitle { get; set; } = string.Empty;
    public string SourceUrl { get; set; } = string.Empty;
    public DateTime? EffectiveFrom { get; set; }
    public DateTime? EffectiveTo { get; set; }
    public DateTime? ApprovedOn { get; set; }
    public string ApprovedBy { get; set; } = string.Empty;
    /// <summary>
    /// The expected hash is compared with the actual hash of the rendered table. Both default to
    /// empty, so an unpopulated audit carries no comparison.
    /// </summary>
    public string ExpectedFactorTableSha256 { get; set; } = string.Empty;
    public string ActualFactorTableSha256 { get; set; } = string.Empty;
    /// <summary>
    /// Integrity, effective-date and approval checks are recorded separately, and a passing hash
    /// says nothing about the other two.
    /// </summary>
    public bool IntegrityPassed { get; set; }
    public bool EffectiveDatePassed { get; set; }
    public bool ApprovalPassed { get; set; }
    public int FactorRowCount { get; set; }
    public int EnabledFactorCount { get; set; }
    public int ChangeLogEntryCount { get; set; }
    public string ReconciliationMessage { get; set; } = string.Empty;
}
