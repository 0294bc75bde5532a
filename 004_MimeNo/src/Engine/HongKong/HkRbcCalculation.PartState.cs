using System;
using System.Linq;
using MimeNo;
using MimeNo.Models;

namespace MimeNo.Engine.HongKong;

internal sealed partial class HkRbcCalculation
{
    /// <summary>
    /// Per-part Risk Module accumulator.
    /// </summary>
    private sealed class PartState
    {
        public string Name { get; init; } = string.Empty;

        public double MarketWithLac { get; set; }
        public double MarketWithoutLac { get; set; }
        public double LifeWithLac { get; set; }
        public double LifeWithoutLac { get; set; }
        public double General { get; set; }
        public double Counterparty { get; set; }
        public double OtherRisk { get; set; }
        public double OperationalRaw { get; set; }
        public string OperationalNote { get; set; } = string.Empty;

        /// <summary>
        /// Built fresh on each read, so it reflects the setters' current values.
        /// </summary>
        public HkRbcPartModules Modules => new(
            MarketWithLac, MarketWithoutLac, LifeWithLac, LifeWithoutLac,
            General, Counterparty, OtherRisk, OperationalRaw);
    }

    /// <summary>One life calculation row together with its stresses.</summary>
    private sealed record LifeBlock(HkRbcLiabilityChargeResult Row, LifeStresses Stresses, bool MoceSupplied);

    /// <summary>
    /// The life micro-module's stresses for one part.
    /// </summary>
    private sealed record LifeStresses(
        double Mortality, double Longevity, double Catastrophe, double Morbidity,
        double LapseUp, double LapseDown, double MassLapse, double Expense)
    {
        /// <summary>
        /// Inception4 and Recovery4 are read only when Category4 is true; otherwise MorbidityAmount
        /// returns Morbidity and these two are ignored.
        /// </summary>
        public bool Category4 { get; init; }
        public double Inception4 { get; init; }
        public double Recovery4 { get; init; }

        /// <summary>The Morbidity stress; for Category 4 the recovery or inception amount.</summary>
        public double MorbidityAmount(bool recovery) =>
            !Category4 ? Morbidity : recovery ? Recovery4 : Inception4;

        /// <summary>Level/trend lapse amount after Q1 max(0, up, down).</summary>
        public double LevelTrend => Math.Max(0.0, Math.Max(LapseUp, LapseDown));

        /// <summary>The lapse stress: max(0, mass lapse) for the mass branch, otherwise the level/trend lapse.</summary>
        public double Lapse(bool mass) => mass ? Math.Max(0.0, MassLapse) : LevelTrend;
    }
}
