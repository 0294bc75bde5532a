/*
 * Holds one derivative position as a private, immutable positional record nested in the adapter.
 * Its constructor takes the required trade, leg, credit, underlying and margin values, while
 * optional extras are set afterwards through init-only properties in an object initializer and
 * otherwise keep their defaults.
 */
namespace MimeNo.Services;

public static partial class TptWorkbookAdapter
{
    private sealed partial record DerivativeModel(
        string Id,
        string Name,
        string Type,
        string Counterparty,
        double CurrentMtmBase,
        double MaturityYears,
        DateTime MaturityDate,
        string Notes,
        DerivativeLeg Leg1,
        DerivativeLeg Leg2,
        string ProtectionDirection,
        string ReferenceEntity,
        double ContractCouponBps,
        double MarketSpreadBps,
        string UnderlyingCqs,
        string Position,
        string UnderlyingRiskType,
        string UnderlyingName,
        string UnderlyingCurrency,
        string SettlementCurrency,
        double BroaderNotional,
        double Quantity,
        double ContractMultiplier,
        double ContractPrice,
        double UnderlyingSpot,
        double StrikePrice,
        double UnderlyingDuration,
        double UnderlyingSpreadDuration,
        double InitialMarginBase,
        bool ExchangeTraded,
        bool CentrallyCleared,
        bool DailyMargined)
    {
        /// <summary>
        /// Starts as an empty collection, not null, when no initializer sets it.
        /// </summary>
        public IReadOnlyList<TptLine> SourceLines { get; init; } = [];
        /// <summary>
        /// This and the next five nullable values stay null unless set, so null marks an unset
        /// value, distinct from zero.
        /// </summary>
        public double? ForwardStartYears { get; init; }
        public double? ReferencePeriodYears { get; init; }
        public double? UnderlyingTenorYears { get; init; }
        public int? UnderlyingPaymentFrequency { get; init; }
        public double? ContractRate { get; init; }
        public CalibrationKind? Calibration { get; init; }
        /// <summary>
        /// Not nullable, so an unset stress reads as 0, the same as an explicit 0.
        /// </summary>
        public double UnderlyingSpreadStress { get; init; }
    }
}
