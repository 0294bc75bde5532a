using MimeNo.Models;

namespace MimeNo.Engine.Ics;

/// <summary>
/// Per-row outcome of resolving an insured against the effective mapping set
/// expressed as a liability assignment table (<c>ICS_liability_assignments</c>).
///
/// <para>A run consumes <see cref="CanValue"/> + <see cref="CurveSetId"/> +
/// <see cref="AssignmentKey"/>; together with the <see cref="Bucket"/> the
/// resolved tuple identifies a curve on
/// <c>(currency, liability_bucket, curve_set_id)</c>. This record only carries the
/// assignment; it performs no discounting.</para>
/// </summary>
public sealed record IcsLiabilityAssignmentResolution
{
    /// <summary>Resolved insured currency; empty on inference failure.</summary>
    public string Currency { get; init; } = "";

    /// <summary>Resolved liability bucket; a refusal keeps the bucket of the rows it refused (<see cref="CanValue"/> is false).</summary>
    public IcsLiabilityBucket Bucket { get; init; }

    /// <summary>Opaque logical identifier of the curve aggregate; empty on inference failure.</summary>
    public string CurveSetId { get; init; } = "";

    /// <summary>
    /// True only when the resolver produced a concrete
    /// (<see cref="Currency"/>, <see cref="Bucket"/>,
    /// <see cref="CurveSetId"/>) tuple for the run to resolve against
    /// <c>ICS_curve_registry</c>. This is an assignment capability only — the
    /// registry join and discounting stage are downstream.
    /// </summary>
    public bool CanValue { get; init; }

    /// <summary>
    /// True when the assignment is a legacy curve-set fallback rather than a
    /// governed currency-declaration hit (kept separate so diagnostics can flag
    /// inherited routes).
    /// </summary>
    public bool IsLegacy { get; init; }

    /// <summary>True when the assignment row carries <c>confirmed = true</c>.</summary>
    public bool IsConfirmed { get; init; }

    /// <summary>Run status of the resolved row; <see cref="IcsCalculationStatus.Partial"/> by default.</summary>
    public IcsCalculationStatus Status { get; init; } = IcsCalculationStatus.Partial;

    /// <summary>
    /// Opaque key for the resolved assignment source; <c>""</c> when refused.
    /// </summary>
    public string AssignmentKey { get; init; } = "";

    /// <summary>Reference to the evidence behind the assignment; empty when none.</summary>
    public string EvidenceReference { get; init; } = "";

    /// <summary>One of <see cref="IcsAssignmentSource"/>.</summary>
    public string Source { get; init; } = "";

    /// <summary>Human-readable resolution detail or refusal reason; empty on a clean hit.</summary>
    public string Note { get; init; } = "";

    /// <summary>Convenience: readable <c>currency / liability_bucket / curve_set_id</c> key of the resolved curve.</summary>
    public string CurveKey => $"{Currency} / {Bucket} / {IcsCurveSet.DisplayId(CurveSetId)}";
}
