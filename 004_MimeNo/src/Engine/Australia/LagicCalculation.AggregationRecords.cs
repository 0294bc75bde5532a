/*
 * Immutable result records: one holds a prescribed capital amount aggregation, the other the asset
 * stress directions that gave the largest aggregate.
 */
namespace MimeNo.Engine.Australia
{
    internal sealed partial class LagicCalculation
    {
    }

    public sealed record LagicPcaAggregation(double InsuranceRisk, double AssetRisk, double Correlation, double AggregationBenefit, double PrescribedCapitalAmount);
    public sealed record LagicAssetAggregation(double Aggregate, bool RealInterestUp, bool InflationUp, bool CurrencyAppreciation, double StressesSum);
}
