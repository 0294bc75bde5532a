/*
 * Turns a sale cost in basis points into a decimal rate, so 25 bp gives 0.0025.
 */
namespace MimeNo.Engine.Bermuda.SbaV1;
public sealed class BermudaSbaTradingPolicy { public BermudaSbaTradingPolicy(double saleCostBp)=>CostRate=saleCostBp/10000; public double CostRate{get;} }
