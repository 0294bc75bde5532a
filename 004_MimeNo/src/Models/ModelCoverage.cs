using System;
using System.Collections.Generic;

namespace MimeNo.Models;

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
