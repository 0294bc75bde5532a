using System.Collections.Generic;
using MimeNo.Models;

namespace MimeNo.Services;

/// <summary>
/// One documented TPT SCR contribution line known before the FIX ledger is read.
/// SDF weight columns K:T are 1D and 6M through 20Y, left to right. Blank cells
/// remain missing; zeroes remain explicit zero contributions.
/// </summary>
/// <param name="SourceRow">Structured table row; TPT SCR rows are unchanged from SDF.</param>
/// <param name="ItemType">FIX Interest = I, FX Forwards Tenor Basket = F.</param>
/// <param name="ModelId">SDF column B.</param>
/// <param name="Cic">SDF column C.</param>
/// <param name="Name">SDF column D (column E is blank in this report layout).</param>
/// <param name="Weights">Ten K:T pillar contributions as fractions of structured NAV.</param>
public sealed record TptScrContributionLine(int SourceRow, string ItemType, string ModelId, string Cic,
    string Name, double?[] Weights)
{
    /// <summary>Not supplied fields are preserved as blank/NA by consumers.</summary>
    public string Currency { get; init; } = string.Empty;

    /// <summary>Independent source values supplied after source ingestion.</summary>
    public double MarketValue { get; init; }

    /// <summary>
    /// Like MarketValue, this is a plain double rather than a nullable one, so a line built without
    /// it reads as zero and cannot be told apart from a real zero exposure. This differs from
    /// Weights, where a null entry keeps a blank cell distinct from an explicit zero contribution.
    /// Consumers that need to know whether a value was supplied cannot learn it from this property
    /// alone.
    /// </summary>
    public double MarketExposure { get; init; }
}

/// <summary>Canonical field vector for one TPT SCR last-funding observation.</summary>
public sealed record TptScrFieldLine(int SourceRow, string ItemType, string ModelId, string? Cic, string? Name,
    double?[] Weights, double?[] Reported, string Note);

/// <summary>Aggregate DV01 contribution fields. AdvanceRate is not a DV01 unit here.</summary>
public sealed record TptScrFieldsResult(bool Calculated, string Basis, double Nav, string? Currency, bool Complete,
    IReadOnlyList<TptScrFieldLine> Lines, double[] Totals, IReadOnlyList<string> Notes, string Summary,
    string? OutputPath = null);

/// <summary>Canonical contribution surface plus independent model-source reconciliation.</summary>
public sealed record TptScrCompletion(TptScrFieldsResult Fields, TptScrReconciliationResult Reconciliation);
