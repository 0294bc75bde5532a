namespace MimeNo.Models;

public sealed class CanadaCoverageIssue
{
	/// <summary>
	/// Defaults to "Information" unless a caller sets a higher severity.
	/// </summary>
	public string Severity { get; set; }="Information";
	public string Area { get; set; }=string.Empty;
	public string ItemId { get; set; }=string.Empty;
	public string Message { get; set; }=string.Empty;
}

public sealed class CanadaCapitalLineResult
{
	public string LineId { get; set; }=string.Empty;
	public string Line { get; set; }=string.Empty;
	/// <summary>
	/// Sets the display position; list order alone is not relied on.
	/// </summary>
	public int Order { get; set; }
	public double Amount { get; set; }
	public string Tier { get; set; }=string.Empty;
	public string Source { get; set; }=string.Empty;
}

/// <summary>
/// One additive component of a calculated charge, with its group and ordering. </summary>
public sealed class CanadaComponentResult
{
	public string ComponentId { get; set; }=string.Empty;
	public string Group { get; set; }=string.Empty;
	public string Component { get; set; }=string.Empty;
	public double Amount { get; set; }
	public string Note { get; set; }=string.Empty;
	public int Order { get; set; }
}

/// <summary>
/// One currency of the foreign exchange block. The net open position in a currency is assets plus the
/// signed derivative notional, minus liabilities (LICAT 5.1.2, MCT 4.4.1). </summary>
public sealed class CanadaCurrencyPositionResult
{
	public string Currency { get; set; }=string.Empty;
	public double Assets { get; set; }
	public double Liabilities { get; set; }
	public double Derivatives { get; set; }
	public double NetOpenPosition { get; set; }
	/// <summary>
	/// Only one of the long and short positions is non-zero; for example, a net open position of
	/// -40 gives Long 0 and Short 40.
	/// </summary>
	public double LongPosition { get { return System.Math.Max(0.0,NetOpenPosition); } }
	public double ShortPosition { get { return System.Math.Max(0.0,-NetOpenPosition); } }
}

/// <summary>
/// One operational risk line: a volume, the factor applied to it and the resulting charge. </summary>
public sealed class CanadaOperationalRiskLineResult
{
	public string LineId { get; set; }=string.Empty;
	public string Line { get; set; }=string.Empty;
	public double Volume { get; set; }
	public double Factor { get; set; }
	public double Charge { get; set; }
	public string Source { get; set; }=string.Empty;
	public int Order { get; set; }
}

public sealed class CanadaDerivativeChargeResult
{
	public string DerivativeId { get; set; }=string.Empty;
	public string Name { get; set; }=string.Empty;
	public string DerivativeType { get; set; }=string.Empty;
	public double MarketValue { get; set; }
	public double ReplacementCost { get; set; }
	public double Notional { get; set; }
	public double MaturityYears { get; set; }
	public double AddOnFactor { get; set; }
	public double PotentialFutureExposure { get; set; }
	public double CreditEquivalentAmount { get; set; }
	public double Collateral { get; set; }
	public double NetExposure { get; set; }
	public string Counterparty { get; set; }=string.Empty;
	public string NettingSet { get; set; }=string.Empty;
	public string CounterpartyRating { get; set; }=string.Empty;
	public string RatingSource { get; set; }=string.Empty;
	public string AddOnCategory { get; set; }=string.Empty;
	/// <summary>
	/// Defaults to 1.0, which leaves the exposure unchanged unless netting sets a smaller factor.
	/// </summary>
	public double NettingFactor { get; set; }=1.0;

	public double CreditFactor { get; set; }
	public double CreditCharge { get; set; }
	public double EquityExposure { get; set; }
	public double EquityFactor { get; set; }
	public double HedgedHoldingsRelief { get; set; }
	public double EquityCharge { get; set; }

	// The four forward yield curve changes of the base interest rate risk block
	public double? InterestDownChange { get; set; }
	public double? InterestFlattenerChange { get; set; }
	public double? InterestUpChange { get; set; }
	public double? InterestSteepenerChange { get; set; }
	/// <summary>
	/// Starts as "Complete"; a calculation that cannot finish the row is expected to change it and
	/// explain why in Note.
	/// </summary>
	public string Status { get; set; }="Complete";
	public string Note { get; set; }=string.Empty;

	/// <summary>
	/// Only the credit and equity charges are added together; the interest scenario changes are not
	/// part of this total.
	/// </summary>
	public double TotalCharge { get { return CreditCharge + EquityCharge; } }
}

public sealed class CanadaSftChargeResult
{
	public string TransactionId { get; set; }=string.Empty;
	public string Name { get; set; }=string.Empty;
	public string TransactionType { get; set; }=string.Empty;
	public double AssetValue { get; set; }
	public double LiabilityValue { get; set; }
	public double GrossExposure { get; set; }
	public double Collateral { get; set; }
	public double NetExposure { get; set; }
	public double MaturityYears { get; set; }
	public string Counterparty { get; set; }=string.Empty;
	public string CounterpartyRating { get; set; }=string.Empty;
	public string RatingSource { get; set; }=string.Empty;

	public double CreditFactor { get; set; }
	public double CreditCharge { get; set; }

	// The four forward yield curve changes of the base interest rate risk block
	public double? InterestDownChange { get; set; }
	public double? InterestFlattenerChange { get; set; }
	public double? InterestUpChange { get; set; }
	public double? InterestSteepenerChange { get; set; }
	public string Status { get; set; }="Complete";
	public string Note { get; set; }=string.Empty;
}

public sealed class LicatCalculationPackage
{
	/// <summary>
	/// Every collection starts out empty rather than null, so consumers can iterate a package whose
	/// calculation added nothing to it.
	/// </summary>
	public LicatSummary Summary { get; set; }=new();
	public System.Collections.Generic.List<LicatAssetChargeResult> Assets { get; set; }=new();
	public System.Collections.Generic.List<LicatLiabilityChargeResult> Liabilities { get; set; }=new();
	public System.Collections.Generic.List<CanadaDerivativeChargeResult> Derivatives { get; set; }=new();
	public System.Collections.Generic.List<CanadaSftChargeResult> SecuritiesFinancingTransactions { get; set; }=new();

	public System.Collections.Generic.List<LicatRegionResult> Regions { get; set; }=new();
	public System.Collections.Generic.List<LicatInterestScenarioResult> InterestScenarios { get; set; }=new();
	public System.Collections.Generic.List<CanadaCurrencyPositionResult> CurrencyPositions { get; set; }=new();
	public System.Collections.Generic.List<CanadaComponentResult> Components { get; set; }=new();
	public System.Collections.Generic.List<CanadaCapitalLineResult> CapitalLines { get; set; }=new();
	public System.Collections.Generic.List<CanadaOperationalRiskLineResult> OperationalRiskLines { get; set; }=new();
	public System.Collections.Generic.List<CanadaCoverageIssue> CoverageIssues { get; set; }=new();
	public System.Collections.Generic.List<CanadaFactorUsed> Factors { get; set; }=new();
}

/// <summary>
/// Provenance of one guideline factor used by a calculation. <see cref="FactorKey"/> is the key of the
/// factor; <see cref="Citation"/> is the paragraph of the guideline. <see cref="Overridden"/> is true when
/// a configured value replaced the built-in <see cref="BuiltIn"/> value.
/// </summary>
public sealed class CanadaFactorUsed
{
	public string FactorKey { get; set; }=string.Empty;
	public string Citation { get; set; }=string.Empty;
	public string Source { get; set; }=string.Empty;
	public double Applied { get; set; }
	public double BuiltIn { get; set; }
	public bool Overridden { get; set; }
}
