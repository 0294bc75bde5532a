using System;

namespace MimeNo.Optimiser;

/// <summary>
/// Per-currency cash state produced on one model date.
///
/// OpeningCash is carried in from the preceding date, so each currency's
/// statement is a self-contained trajectory from its initial cash.
/// ClosingBase and ManagementFee are base-per-share policy series.
///
/// ReconciliationResidual holds any difference left after reconciling the
/// statement; a non-zero residual is a named divergence, never silently
/// forced balanced.
/// </summary>
public sealed record CurrencyCashResult(
    DateTime Date,
    string Currency,
    double OpeningCash,
    double Interest,
    double Coupon,
    double Principal,
    double Unsplit,
    double Liability,
    double FutureNet,
    double ClosingCash,
    double BasePerUnit,
    double ClosingBase,
    double ReconciliationResidual,
    double ManagementFee = 0.0);

/// <summary>
/// Per-currency cash conversion future with its cashflows and fee.
/// ToCurrency is the settlement currency. EndCurrency is the quote
/// currency of the final leg.
/// </summary>
public sealed record FutureTradeResult(
    string Id,
    string RuleId,
    string Kind,
    string Currency,
    string ToCurrency,
    DateTime StartDate,
    DateTime EndDate,
    double Notional,
    double EndFactor,
    double FirstCashflow,
    double LastCashflow,
    double Fee,
    string EndCurrency);
