namespace MimeNo.Optimiser;

/// <summary>
/// One swap contract in the result: notional in contract currency and its base-currency gross,
/// the notional of each leg, upfront and fee cash in contract currency, and the legs' PV, the PV
/// net of upfront and fee, and the forecast value net of upfront and fee, all in base currency.
/// </summary>
public sealed record SwapHoldingResult(
    string SwapId,
    string Type,
    string NotionalCurrency,
    string CashflowSource,
    double Notional,
    double GrossNotionalBase,
    double PayNotional,
    string PayCurrency,
    double ReceiveNotional,
    string ReceiveCurrency,
    double UpfrontCash,
    double FeeCash,
    double LegPvBase,
    double NetPvBase,
    double ForecastValueBase);

/// <summary>
/// One dated swap leg cashflow: local cash from the per-100 amount, translated at the FX of its
/// own date.
/// </summary>
public sealed record SwapCashflowResult(
    string SwapId,
    string LegId,
    string Currency,
    DateTime Date,
    double Notional,
    double LegNotional,
    double Per100,
    double LocalCashflow,
    double Fx,
    double BaseCashflow);
