/*
 * Carries every intermediate figure of one C-ROSS minimum capital aggregation, ending in the
 * total.
 */
namespace MimeNo.Engine.China;

public sealed record CrossAggregation(double Undiversified, double Diversified, double BeforeSizeFactor, double SizeFactor, double AfterSizeFactor, double ControlFactor, double ControlRisk, double AdditionalCapital, double MinimumCapital);
