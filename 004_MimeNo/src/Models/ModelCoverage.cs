using System;
using System.Collections.Generic;

namespace MimeNo.Models;

/// <summary>Concrete calculation domains a coverage item may exercise.</summary>
[Flags]
public enum ModelCoverageDomain
{
    None = 0,
    Assets = 1 << 0,
    Liabilities = 1 << 1,
    Derivatives = 1 << 2,
    Reinsurance = 1 << 3,
    Sca = 1 << 4
}

/// <summary>
/// One materially distinct calculation-model configuration; <see cref="RepresentativeSampleId"/> names
/// its E2E case.
/// </summary>
public sealed record ModelCoverageEntry(
    ModelCoverageDomain Domain,
    string Family,
    string Subtype,
    string FixtureKey,
    string RepresentativeSampleId,
    IReadOnlyList<string> ImportantFeatures,
    IReadOnlyList<string> RegulatoryTreatments,
    IReadOnlyList<string> ProductionSymbols);
