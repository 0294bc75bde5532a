/*
 * Plain data shapes for the NAIC line-item calculation. A snapshot holds the assets, liabilities,
 * derivatives and restricted assets at one statutory date, and a projected state describes
 * positions and flows at a later date. NaicLineItemProjection.Calculate combines its opening
 * snapshot with a NaicProjectedState to build a new snapshot, and reads RollStatutoryReserves to
 * decide whether reserves are rolled forward. Strings and lists start non-null, so consumers can
 * read them without null checks unless a property is declared nullable.
 */
using MimeNo.Models;

namespace MimeNo.Engine.Naic;

internal sealed class NaicLineItemSnapshot
{
    public string ReportingCurrency { get; set; } = string.Empty;
    /// <summary>
    /// Conversion factor from US dollars to the reporting currency; it defaults to 1.0, the
    /// identity rate.
    /// </summary>
    public double UsdToReporting { get; set; } = 1.0;
    public DateTime StatutoryDate { get; set; }
    public bool IsProjection { get; set; }
    public double ProjectionYear { get; set; }
    public List<NaicSnapshotAsset> Assets { get; set; } = new();
    public List<NaicSnapshotLiability> Liabilities { get; set; } = new();
    public List<NaicSnapshotDerivative> Derivatives { get; set; } = new();
    public double DerivativeAssets { get; set; }
    public double DerivativeLiabilities { get; set; }
    public double OtherLiabilities { get; set; }
    public double FinancingAssets { get; set; }
    public double FinancingLiabilities { get; set; }
    public List<NaicSnapshotRestrictedAsset> RestrictedAssets { get; set; } = new();
    public NaicEntityInput Entity { get; set; } = new();
    public List<NaicCoverageIssue> Notes { get; set; } = new();
    public int DefaultedValueCount { get; set; }
}

internal sealed class NaicSnapshotDerivative
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Counterparty { get; set; } = string.Empty;
    /// <summary>
    /// Integer designation that defaults to 1, unlike the string designation on assets.
    /// </summary>
    public int Designation { get; set; } = 1;
    public string DesignationSource { get; set; } = string.Empty;
    public double FairValue { get; set; }
    public double Collateral { get; set; }
    public double PotentialExposure { get; set; }
    public bool ExchangeTradedOrCleared { get; set; }
    public DateTime MaturityDate { get; set; }
}

internal sealed class NaicSnapshotAsset
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public NaicAssetType Type { get; set; }
    public string SharedAssetClass { get; set; } = string.Empty;
    public string IssuerId { get; set; } = string.Empty;
    public double MarketValue { get; set; }
    public double StatutoryValue { get; set; }
    public double NonAdmittedValue { get; set; }
    /// <summary>
    /// Statutory value less the non-admitted portion, floored at zero. For example, statutory 100
    /// with non-admitted 30 gives 70, while non-admitted 120 gives 0 rather than -20.
    /// </summary>
    public double AdmittedValue => Math.Max(0, StatutoryValue - NonAdmittedValue);
    public string Designation { get; set; } = string.Empty;
    public string Basis { get; set; } = string.Empty;
    public bool StatutoryDefaulted { get; set; }
    public bool TypeDefaulted { get; set; }
    public bool DesignationDefaulted { get; set; }
    public string FactorKey { get; set; } = string.Empty;
}

internal sealed record NaicSnapshotRestrictedAsset(
    string TransactionId,
    string Name,
    bool SecuritiesLending,
    double Value,
    DateTime EndDate);

internal sealed class NaicSnapshotLiability
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public NaicProduct Product { get; set; }
    public bool ProductDefaulted { get; set; }
    public double Bel { get; set; }
    public double StatutoryReserve { get; set; }
    public bool ReserveDefaulted { get; set; }
    /// <summary>
    /// Nullable, so an absent curve value stays distinct from zero.
    /// </summary>
    public double? StatutoryCurveValue { get; set; }
    public string NarBasis { get; set; } = string.Empty;
    public double NetAmountAtRisk { get; set; }
    public string PremiumBasis { get; set; } = string.Empty;
    public double AnnualPremium { get; set; }
    /// <summary>
    /// Defaults to 1.0, a full share, when not set.
    /// </summary>
    public double ClaimsReserveShare { get; set; } = 1.0;
    public double AnnualExpense { get; set; }
    public NaicInterestRateRisk InterestRateRisk { get; set; }
    public bool InterestRateRiskDefaulted { get; set; }
}

internal sealed class NaicProjectedState
{
    public DateTime Date { get; set; }
    public double ProjectionYear { get; set; }
    public List<NaicProjectedPosition> Positions { get; set; } = new();
    public double NewBusinessBel { get; set; }
    public double CashBalance { get; set; }
    public double DerivativeNetValue { get; set; }
    public double FinancingNetValue { get; set; }
    public double OtherLiabilities { get; set; }
    /// <summary>
    /// Scale factors keyed by string and compared case-insensitively, so keys that differ only in
    /// case collide; the separate DefaultLiabilityScale defaults to 1.0.
    /// </summary>
    public Dictionary<string, double> LiabilityScale { get; set; }
        = new(StringComparer.OrdinalIgnoreCase);
    public double DefaultLiabilityScale { get; set; } = 1.0;
    /// <summary>
    /// Read by NaicLineItemProjection.Calculate. When it is false, no reserve roll is done and
    /// LastRollForward becomes null.
    /// </summary>
    public bool RollStatutoryReserves { get; set; }
    public double StepYears { get; set; }
    public double RealisedInterestGains { get; set; }
    public double RealisedCreditLosses { get; set; }
    /// <summary>
    /// Nullable remaining-life values, so null stays distinct from a life of zero years.
    /// </summary>
    public double? SoldBondRemainingLifeYears { get; set; }
    public double? OpeningBondRemainingLifeYears { get; set; }
}

/// <summary>
/// Position record whose last three members are optional: AssetClass defaults to empty,
/// PolicyholderLinked to false and BookValue to null.
/// </summary>
internal sealed record NaicProjectedPosition(
    string Id,
    string SourceAssetId,
    string Name,
    double Value,
    bool IsFixedIncome,
    int Cqs,
    string AssetClass = "",
    bool PolicyholderLinked = false,
    double? BookValue = null);
