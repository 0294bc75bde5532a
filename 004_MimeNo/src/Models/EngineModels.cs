using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using System.Text.Json;

namespace MimeNo.Models;

/// <summary>End-of-year date convention, as written in scenario CSV columns: "YE31_DEC" or "YE30_JUN".</summary>
public enum YearEndConvention
{
    /// <summary>
    /// The member names are read from scenario CSV columns, so renaming them breaks existing
    /// inputs.
    /// </summary>
    YE31_DEC = 0,
    YE30_JUN = 1
}

/// <summary>Day-count basis of a year fraction, as written in the RunParameter columns.</summary>
public enum DaycountBasis
{
    /// <summary>No day count applied (no date detail).</summary>
    NONE,
    ACT_365,
    D30_360
}

/// <summary>Outcome of the hedge effectiveness test of a derivative.</summary>
public enum HedgeEffectiveness
{
    /// <summary>Fewer than two scenarios were available.</summary>
    Untested,
    Effective,
    Ineffective,
    /// <summary>The offset regression found a whole-number slope, which is negated.</summary>
    WholeNumberSlope
}

/// <summary>The date conventions used when date detail is present in the run.</summary>
public sealed class ConventionSet
{
    /// <summary>Year fraction basis for cash flow and policy times (RunParameter DaycountTimes).</summary>
    public DaycountBasis DaycountTimes { get; set; } = DaycountBasis.ACT_365;

    /// <summary>Year fraction basis for accrual intervals (RunParameter DaycountAccrual).</summary>
    public DaycountBasis DaycountAccrual { get; set; } = DaycountBasis.D30_360;

    /// <summary>Year-end convention for the tenor equivalent dates (RunParameter YearEndConvention).</summary>
    public YearEndConvention YearEndConvention { get; set; } = YearEndConvention.YE31_DEC;
}

/// <summary>One calculated date of the matching marker tenors. Carries the dates alongside the
/// year fractions; it does not provide a calendar-aware holiday roll.</summary>
public sealed class MarkerDateResult
{
    /// <summary>
    /// The valuation date from which TimeYears is measured.
    /// </summary>
    public DateTime ValuationDate { get; set; }
    public DateTime MarkerDate { get; set; }

    /// <summary>Year fraction from the valuation date to the marker date.</summary>
    public double TimeYears { get; set; }
}

/// <summary>Which input block a calculation is built from.</summary>
public enum CalculationKind
{
    /// <summary>
    /// The member names identify calculation rows and may be read back from stored results, so keep
    /// them stable.
    /// </summary>
    Asset,
    Liability,
    Derivative,

    /// <summary>A security-financing transaction: cash given (a security acquired, a
    /// cash deposit paid) or received (a security lent, a deposit taken on). No
    /// market-risk charge — an SFT has no market-value volatility risk.</summary>
    SecuritiesFinancingTransaction
}

/// <summary>Outputs ported from the Excel-VBA workbook, with every cash flow and every
/// discounting factor exposed for audit.
/// </summary>
public sealed class CalculationResult
{
    /// <summary>
    /// Defaults to empty rather than null, so joins and lookups need no null check.
    /// </summary>
    public string LineId { get; set; } = "";
    public string Name { get; set; } = "";
    public CalculationKind Kind { get; set; }

    // ---- Overall capitalised market value and its decomposition ----
    public double PvMatching { get; set; }
    /// <summary>
    /// Kept separate from PvMatching so the accrued-interest split can be audited.
    /// </summary>
    public double MarketValueForAccruedInterest { get; set; }
    public double Lock { get; set; }
    public double PvNmv { get; set; }
    public double PvDividend { get; set; }

    // ---- Accrued-interest part ----
    public DateTime? AccruedInterestLastCouponDate { get; set; }
    /// <summary>Accrual-interest day-count basis applied (none if no date detail / lock not checked).</summary>
    public DaycountBasis AccruedInterestDaycount { get; set; } = DaycountBasis.NONE;
    public double AccruedInterest { get; set; }
    public double PvAccruedInterest { get; set; }

    // ---- Asset auxiliary ----
    public double PvMatchingExDividend { get; set; }
    /// <summary>
    /// These values are populated for asset rows only; on other kinds they keep their defaults.
    /// </summary>
    public double MarketRateLevel { get; set; }
    public double Spr { get; set; }
    public double Averager { get; set; }
    public double AnchorYtmRate { get; set; }
    public double AnchorYtm { get; set; }
    public double AnchorModifiedDuration { get; set; }

    // ---- Liability auxiliary ----
    public double LiabilitySpreadRate { get; set; }
    /// <summary>
    /// These values are populated for liability rows only; on other kinds they keep their defaults.
    /// </summary>
    public double Shock { get; set; }
    public double Cof { get; set; }
    public double Floor { get; set; }
    public double NmvHead { get; set; }
    /// <summary>Rate at the tenor at or just below the PV-NMV repricing roll-down maturity.</summary>
    public double RollDownMarketRateNmv { get; set; }
    /// <summary>Rate at the tenor at or just below the PV-Dividend repricing roll-down maturity.</summary>
    public double RollDownMarketRateDividend { get; set; }
    /// <summary>Rate at the tenor at or just below the asset YTM comparison tenor.</summary>
    public double RollDownMarketRateAnchorYtm { get; set; }

    // ---- Hedging derivative ----
    /// <summary>Market value of a "designated swap" (a generic, usually non-covered hedge):
    /// the universal swap formula, signed: receive-fixed pays its float side, so it is
    /// positive when the fixed rate is above the prevailing market swap rate. Filled only when
    /// <see cref="Derivative.HedgedLineId"/> is empty.</summary>
    public double DesignatedSwapMarketValue { get; set; }

    /// <summary>Market value of a cross-currency hedging derivative — the instrument leg minus
    /// the liability leg — expressed and supplied in the liability's currency. Filled when
    /// <see cref="Derivative.HedgedLineId"/> names a liability.</summary>
    public double HedgingInstrumentMarketValue { get; set; }

    /// <summary>Expected FX settlement cash flow of the hedging derivative =
    /// -(notional outflow leg) xx FX rate. Filled only when linked to a liability.</summary>
    public double ExpectedDervSettlement { get; set; }

    // ---- Derivative summary ----
    /// <summary>Hedge effectiveness test result; <see cref="HedgeEffectiveness.Untested"/>
    /// means fewer than two scenarios were available.</summary>
    public HedgeEffectiveness HedgeEffectivenessStatus { get; set; } = HedgeEffectiveness.Untested;
    /// <summary>Number of (liability, hedged-scenario) observations (N2).</summary>
    public double HedgeEffectivenessSamples { get; set; }
    /// <summary>Fitted offset-regression coefficients (N3).</summary>
    public double HedgeEffectivenessAlpha { get; set; }
    /// <summary>Offset-regression sensitivity coefficient (N4).</summary>
    public double HedgeEffectivenessBeta { get; set; }
    /// <summary>Offset-regression correlation coefficient (N5).</summary>
    public double HedgeEffectivenessCorrelation { get; set; }
    /// <summary>Offset-regression R-squared (N6).</summary>
    public double HedgeEffectivenessRSquared { get; set; }
    /// <summary>Sample variance of the plain ΔDervMV one-way sums (N7).</summary>
    public double HedgeEffectivenessVariance { get; set; }
    /// <summary>Negated whole-number slope when <see cref="HedgeEffectiveness.WholeNumberSlope"/>
    /// was detected (N9); 0 otherwise.</summary>
    public double HedgeEffectivenessCorrectedBeta { get; set; }
    /// <summary>Deprecated. DECA hedge accounting is out of scope, so this sentinel
    /// (-1 = unlimited, 0 = not applicable) is always left at its default.</summary>
    public double IncomeStatementLimit { get; set; } = 0;
    /// <summary>Deprecated. See <see cref="IncomeStatementLimit"/>.</summary>
    public double DervIsCmvAmount { get; set; } = -1;
    /// <summary>Deprecated. Unused sign reset cell; always 0.</summary>
    public double LiabilitySign { get; set; }
    /// <summary>Deprecated. Unused sign reset cell; always 0.</summary>
    public double DerivativeSign { get; set; }

    // ---- Audit trail ----
    public List<Cashflow> Cashflows { get; set; } = new();
    /// <summary>
    /// Kept in step with Cashflows, one discount factor per cash flow in the same order, for audit.
    /// </summary>
    public List<double> MatchingDiscountFactors { get; set; } = new();
    /// <summary>
    /// Per-cash-flow contributions to the derivative fair value, exposed for audit.
    /// </summary>
    public List<double> DervFvContributions { get; set; } = new();
}
