using System.Collections.Generic;
using MimeNo.Models;

namespace MimeNo.Engine.CurveBuilding.Ics;

/// <summary>
/// One fully-resolved ICS zero/spot curve for a sub-bucket, within one (CurveSetId, Currency).
/// </summary>
/// <param name="CurveSetId">Scenario identifier (carried from input).</param>
/// <param name="Currency">ISO currency code (carried from input).</param>
/// <param name="Bucket">ICS liability sub-bucket.</param>
/// <param name="CurveType">Curve type of the series.</param>
/// <param name="Rates">ICS build tenor (years) → resolved rate.</param>
/// <param name="ApplicableThrough">Max tenor the series applies through.</param>
/// <param name="Source">Traceability string.</param>
public sealed record IcsBuiltSeries(
        string CurveSetId,
        string Currency,
        IcsLiabilityBucket Bucket,
        IcsCurveType CurveType,
        IReadOnlyDictionary<int, double> Rates,
        double ApplicableThrough,
        string Source);
