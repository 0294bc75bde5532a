/*
 * Models the projection of a securities financing transaction.
 * SecuritiesFinancingTransactionResult holds the values, interest stresses, counterparty figures
 * and totals, and it owns a Rows list of SecuritiesFinancingCashflowRow entries. Each row covers
 * one payment period, with base, up and down projected rates, cashflows, discount factors and
 * present values.
 */
using System;
using System.Collections.Generic;

namespace MimeNo.Models;

/// <summary>
/// Every scenario-dependent figure comes as a base, up and down triple. The row does not link
/// BasePv to BaseLocalCashflow, BaseDiscountFactor or FxRateToBase, so those must be filled
/// consistently.
/// </summary>
public sealed class SecuritiesFinancingCashflowRow
{
    public int Period { get; set; }
    public DateTime PaymentDate { get; set; }
    public double TimeYears { get; set; }
    public double AccrualYears { get; set; }
    public string EventType { get; set; } = string.Empty;
    public double OpeningPrincipal { get; set; }
    public double BaseProjectedRate { get; set; }
    public double UpProjectedRate { get; set; }
    public double DownProjectedRate { get; set; }
    public double BaseFinancingInterest { get; set; }
    public double UpFinancingInterest { get; set; }
    public double DownFinancingInterest { get; set; }
    public double BaseLendingFee { get; set; }
    public double BaseCashCollateralRebate { get; set; }
    public double CollateralRequirement { get; set; }
    public double ClosingCollateralBalance { get; set; }
    public double CollateralTransfer { get; set; }
    public double BaseCashMarginCashflow { get; set; }
    public double PrincipalOrCollateralReturn { get; set; }
    public double BaseLocalCashflow { get; set; }
    public double UpLocalCashflow { get; set; }
    public double DownLocalCashflow { get; set; }
    /// <summary>
    /// Has no initializer and so starts at 0, unlike the 1.0 default on
    /// SecuritiesFinancingTransactionResult.FxRateToBase.
    /// </summary>
    public double FxRateToBase { get; set; }
    public double BaseDiscountRate { get; set; }
    public double UpDiscountRate { get; set; }
    public double DownDiscountRate { get; set; }
    public double BaseDiscountFactor { get; set; }
    public double UpDiscountFactor { get; set; }
    public double DownDiscountFactor { get; set; }
    public double BasePv { get; set; }
    public double UpPv { get; set; }
    public double DownPv { get; set; }
    public string Note { get; set; } = string.Empty;
}

public sealed class SecuritiesFinancingTransactionResult
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string TransactionType { get; set; } = string.Empty;
    public string Currency { get; set; } = string.Empty;
    public string BaseCurrency { get; set; } = string.Empty;
    public double FxRateToBase { get; set; } = 1.0;
    public string BindingDirection { get; set; } = string.Empty;

    public double BaseValue { get; set; }
    public double AssetValue { get; set; }
    public double LiabilityValue { get; set; }
    public double InterestUpValue { get; set; }
    public double InterestDownValue { get; set; }
    public double InterestUpLoss { get; set; }
    public double InterestDownLoss { get; set; }
    public double InterestScr { get; set; }
    public double ModelBaseValueBeforeCalibration { get; set; }
    public double CalibrationAdjustmentBase { get; set; }

    /// <summary>
    /// The counterparty figures are independent settable values; the class does not compute
    /// NetCounterpartyExposure or IndicativeCounterpartyCapital from the others.
    /// </summary>
    public double GrossCounterpartyExposure { get; set; }
    public double RiskAdjustedCollateral { get; set; }
    public double EligibleNettingLiability { get; set; }
    public double RecognisedCollateral { get; set; }
    public double NettableLiability { get; set; }
    public double NetCounterpartyExposure { get; set; }
    public double CounterpartyLgd { get; set; }
    public double CounterpartyPd { get; set; }
    public double IndicativeCounterpartyCapital { get; set; }
    public double CollateralisationRatio { get; set; }
    /// <summary>
    /// Keeps the DateTime default of DateTime.MinValue if it is never set.
    /// </summary>
    public DateTime ExpectedMaturityDate { get; set; }
    public string ResolvedCounterpartyTreatment { get; set; } = string.Empty;

    /// <summary>
    /// The totals and peaks are stored rather than summed from Rows, so editing Rows later does not
    /// update them.
    /// </summary>
    public double TotalFinancingInterest { get; set; }
    public double TotalLendingFee { get; set; }
    public double TotalCashCollateralRebate { get; set; }
    public double TotalCashMarginMovement { get; set; }
    public double PeakCollateralPosted { get; set; }
    public double PeakCollateralReceived { get; set; }
    /// <summary>
    /// Starts as an empty list, so a transaction with no rows iterates to nothing rather than
    /// failing.
    /// </summary>
    public List<SecuritiesFinancingCashflowRow> Rows { get; set; } = new();
}
