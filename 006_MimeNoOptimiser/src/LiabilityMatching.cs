using System;

namespace MimeNo.Optimiser;

/// <summary>
/// The <c>MatchingCheck</c> sheet.
/// </summary>
public sealed record LiabilityMatchingResult(
    double  LiabilityPayments,
    double  LiabilityPvRiskFree,
    double  BondMarketValue,
    double  DayOneCash,
    double  SurplusAtHorizon,
    double  SurplusPv,
    double  AssetsForLiabilities,
    double? ImpliedSpreadBp,
    bool    CreditCostsApplied,
    int     HaircutLots,
    double  ContractualReceipts,
    double  CreditCostHaircuts,
    double  CreditCostHaircutPv);

/// <summary>
/// One projection period of the matched portfolio.
/// </summary>
public sealed record MatchingPeriodResult(
    DateTime PeriodEnd,
    double   ContractualReceipts,
    double   CreditCostHaircut,
    double   LedgerReceipts,
    double   LiabilityOutgo,
    double   Reinvested,
    double   Borrowed,
    double   ManagementFees,
    double   ClosingCash);
