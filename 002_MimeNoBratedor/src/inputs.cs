using System.Globalization; using System.Linq; using System.Text.Json;

namespace MimeNo.Bratedor;

/// <summary>One macroeconomic model: a volatility scale and shifts applied to rates, inflation, spreads and asset returns.</summary>
public sealed record EconomicModel(string Name, double VolatilityScale, double RateShift, double InflationShift, double OasShift, double[] ReturnShifts);
/// <summary>Auditable linear limit on a group of assets, bounded below by Minimum and above by Maximum.</summary>
public sealed record LinearLimit(string Name, double[] Coefficients, double Minimum, double Maximum);
