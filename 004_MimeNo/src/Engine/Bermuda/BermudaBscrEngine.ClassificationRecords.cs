/*
 * Declares private nested records for the engine: a partial classification record with three flags
 * and a note, and an immutable positional fragment record.
 */
using MimeNo.Engine;
using MimeNo.Models;

namespace MimeNo.Engine.Bermuda;

public sealed partial class BermudaBscrEngine
{
    private sealed partial record BmaClassification
    {
        public bool InterestSensitive { get; init; }

        public bool CurrencySensitive { get; init; }

        public bool ConcentrationEligible { get; init; }

        public string Note { get; init; }
    }

    /// <summary>
    /// As a positional record, equality compares all seven components; Rating may be null.
    /// </summary>
    private sealed record ConcentrationFragment(
        string OwnerKind,
        string OwnerId,
        string Group,
        string Category,
        int? Rating,
        double Value,
        double Factor);
}
