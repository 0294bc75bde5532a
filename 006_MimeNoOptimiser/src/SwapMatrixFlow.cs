using System;

namespace MimeNo.Optimiser;

/// <summary>
/// One row of the <c>Swap_Matrix</c> sheet: a per-£100 settlement amount for
/// a (swap, leg, currency) on a given date. The set of distinct dates supplied
/// for a leg is its payment schedule; amortisation is encoded by the
/// per-£100 amounts varying across dates.
/// </summary>
public sealed record SwapMatrixFlow(
    string SwapId,
    string LegId,
    string Currency,
    DateTime Date,
    double Per100,
    int ExcelRow = 0);
