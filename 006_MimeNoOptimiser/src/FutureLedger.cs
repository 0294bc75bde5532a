using ClosedXML.Excel;

namespace MimeNo.Optimiser;

/// <summary>
/// One future-position input resolved from the generic rule workbook.
/// </summary>
/// <param name="Id">Stable instrument identifier.</param>
/// <param name="RuleId">Generic rule identifier.</param>
/// <param name="Kind">Rule family, such as <c>Cash</c> or <c>Fx</c>.</param>
/// <param name="Currency">Source currency of the instrument.</param>
/// <param name="ToCurrency">Destination currency for FX instruments.</param>
/// <param name="StartDate">Instrument start date.</param>
/// <param name="EndDate">Instrument maturity or terminal cash date.</param>
/// <param name="Variable">Zero-based solution-vector location for the unknown quantity.</param>
/// <param name="EndFactor">Known terminal cash multiplier carried off the solution vector.</param>
/// <param name="FeeBp">Fee rate in basis points for the instrument.</param>
/// <param name="LocalPerUnit">Fixed local cost per contract or notional unit.</param>
public sealed record FutureInstrument(
    string Id,
    string RuleId,
    string Kind,
    string Currency,
    string ToCurrency,
    DateTime StartDate,
    DateTime EndDate,
    int Variable,
    double EndFactor,
    double FeeBp,
    double LocalPerUnit);

/// <summary>
/// Unified cash ledger node shared by assets and future positions.
/// Each node represents one monetary horizon node in one currency; <see cref="FutureCoefficients"/>
/// carries discounted future income into this currency's cash ladder.
/// </summary>
/// <param name="Date">Unified horizon node date.</param>
/// <param name="Currency">Monetary currency bucket for this cash node.</param>
/// <param name="Variable">Zero-based solution-vector location for this cash node's unknown quantity.</param>
/// <param name="PreviousVariable">Zero-based location of the earlier same-currency horizon date.</param>
/// <param name="PreviousDate">Earlier date in this currency node's cash ladder.</param>
/// <param name="Growth">Known growth factor applied to the previous node in this currency.</param>
/// <param name="Liability">Known liability cash in this native currency.</param>
/// <param name="Coupon">Coupon income by period; index zero is initial-value cash.</param>
/// <param name="Principal">Principal income by period; index zero is initial-value cash.</param>
/// <param name="Unsplit">Uncategorised known income by period; index zero is initial-value cash.</param>
/// <param name="FutureCoefficients">Coefficients on future solution variables for this node's currency.</param>
/// <param name="LedgerRow">Matched input ledger row for diagnostics and auditability.</param>
/// <param name="Fees">Optional per-period clawback; index zero corresponds to initial value.</param>
/// <param name="Contractual">Optional per-period contractual values.</param>
public sealed record CurrencyCashNode(
    DateTime Date,
    string Currency,
    int Variable,
    int PreviousVariable,
    DateTime PreviousDate,
    double Growth,
    double Liability,
    double[] Coupon,
    double[] Principal,
    double[] Unsplit,
    Dictionary<int, double> FutureCoefficients,
    ModelRow LedgerRow,
    double[]? Fees = null,
    double[]? Contractual = null);
