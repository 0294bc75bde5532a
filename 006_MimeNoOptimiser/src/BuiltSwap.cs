namespace MimeNo.Optimiser;

/// <summary>
/// One enabled swap as placed in the model: its variable, the notional-currency amount of one
/// model unit, the upfront per 100, the base-currency leg PV and forecast (terminal) value per 100,
/// and the schedule they were valued on.
/// </summary>
public sealed record BuiltSwap(SwapSpec Spec, int Variable, double LocalPerUnit, double UpfrontPer100,
    double LegPvPer100Base, double ForecastPvPer100Base, List<SwapMatrixFlow> Flows);
