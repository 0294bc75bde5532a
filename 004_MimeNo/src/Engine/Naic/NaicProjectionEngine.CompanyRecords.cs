/*
 * Holds per-company figures in small immutable value records nested inside the projection engine:
 * one shape for life, two identically shaped but separate types for P&C and health, and a
 * constants record whose parameters all default to zero. As readonly record structs, they compare
 * by value across every field and are copied on assignment.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace MimeNo.Engine.Naic;

public sealed partial class NaicProjectionEngine
{
    /// <summary>
    /// Only the life record carries a primary security shortfall and three same-source adjusted
    /// capital figures, alongside the expected results and tolerance.
    /// </summary>
    [ExcludeFromCodeCoverage(Justification = "Constructor scaffolding, exercised transitively.")]
    private readonly record struct LifeProjectionCompanyRecords(
        double PrimarySecurityShortfall,
        double SubsidiaryC4aOffset,
        double SameSourceTotalAdjustedCapital,
        double SameSourceSensitivityTotalAdjustedCapital,
        double SameSourceTotalAdjustedCapitalExcludingDeferredTaxAssets,
        double ExpectedAuthorizedControlLevelRbc,
        double ExpectedTotalAdjustedCapital,
        double Tolerance);

    /// <summary>
    /// Its fields match the health record one for one, but the types stay distinct, so a P&amp;C
    /// record can't be passed where a health record is expected.
    /// </summary>
    [ExcludeFromCodeCoverage(Justification = "Constructor scaffolding, exercised transitively.")]
    private readonly record struct PcProjectionCompanyRecords(
        double SubsidiaryC4aOffset,
        double CombinedRatio,
        double ExpectedAuthorizedControlLevelRbc,
        double ExpectedTotalAdjustedCapital,
        double Tolerance);

    /// <summary>
    /// This is the health counterpart of the P&amp;C record, and the two share no base type, so a
    /// field added to one isn't added to the other.
    /// </summary>
    [ExcludeFromCodeCoverage(Justification = "Constructor scaffolding, exercised transitively.")]
    private readonly record struct HealthProjectionCompanyRecords(
        double SubsidiaryC4aOffset,
        double CombinedRatio,
        double ExpectedAuthorizedControlLevelRbc,
        double ExpectedTotalAdjustedCapital,
        double Tolerance);

    [ExcludeFromCodeCoverage(Justification = "Constructor scaffolding, exercised transitively.")]
    private readonly partial record struct ProjectionConstants(
        double OperationalRisk = 0.0,
        double PrimarySecurityMultiplier = 0.0,
        double AuthorizedControlLevel = 0.0,
        double MandatoryControlLevel = 0.0,
        double RegulatoryActionLevel = 0.0,
        double CompanyActionLevel = 0.0,
        double TrendApplicability = 0.0,
        double TrendTrigger = 0.0,
        double DividendCredit = 0.0,
        double CapitalNoteLimit = 0.0);
}
