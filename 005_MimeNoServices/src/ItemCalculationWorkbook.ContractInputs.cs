/*
 * Writes the contract-term and ALVIRIO parameter sections of an item's calculation workbook onto
 * an ItemReportSheet. The item is whichever of Asset, Liability, Derivative or Sft is set. Both
 * writers check them in that order and use the first one present. RelevantCurrencies builds the
 * currency set that filters the curve tables and drives the FX rows, so WriteAlvirioParameters and
 * FxInputs always agree on which currencies appear. All sections read shared state: Run, the item
 * objects, _currency and MoneyUnit.
 */
using ClosedXML.Excel;
using MimeNo.Core;
using MimeNo.Engine;
using MimeNo.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;

namespace MimeNo.Services;

internal sealed partial class ItemCalculationWorkbook : IDisposable
{
	/// <summary>
	/// Only the first non-null item kind is written, because each branch ends with return. Field
	/// lists are either fixed name arrays or names picked by a predicate over ScalarFields, so a
	/// new input property appears automatically only where a predicate matches its name.
	/// </summary>
	private void WriteContractInputs(ItemReportSheet page)
	{
		page.Note("Contract terms are recorded once below. Regime-specific selections, resolved factors and exact curve families are on the separate parameter pages.");
		if (Asset is not null)
		{
			AssetInvestigation a = Asset;
			page.Parameters( "Shared asset terms", a.Input,
				new[] { "Id", "Name", "AssetClass", "Issuer", "IssuerGroup", "IssuerCountry", "IssuerType", "Currency", "MarketValue", "InterestRateSensitive", "Notional", "DirtyPricePer100", "ValuationCashflowSource", "AutoCalibrateSpread", "ValuationSpread" }, _currency);
			// Funds and non-rate-sensitive assets skip the cashflow and date sections; funds show
			// their fund row, holdings and allocations further down instead.
			if (a.Input.InterestRateSensitive && !a.Input.IsFund)
			{
				page.Parameters( "Cashflow and payment conventions", a.Input,
					new[] { "MaturityYears", "FirstIssueDate", "MaturityDate", "CouponRate", "CouponFrequency", "IsFloating", "FloatingMargin", "CouponRampUp", "AnnualPrepayment", "AnnualAmortisation", "PrepaymentRateSensitivity" }, _currency);
				// Names containing DayCount or BusinessDay match by substring, while the other six
				// must match exactly; for example, a property named AccrualDayCount would be
				// included.
				page.Parameters( "Date / quotation conventions", a.Input,
					ScalarFields(a.Input, n => n.Contains("DayCount", StringComparison.Ordinal) || n.Contains("BusinessDay", StringComparison.Ordinal) || n is "SettlementDays" or "EndOfMonthRule" or "AccrualStartDate" or "NextCouponDate" or "CashflowRoundingDecimals" or "CashflowRoundingMode"), _currency);
			}
			if (InflationLinkedGiltEngine.IsInflationLinkedGovernmentBond(a.Input))
				page.Parameters( "Inflation indexation terms", a.Input,
					ScalarFields(a.Input, n => n.StartsWith("Inflation", StringComparison.Ordinal) || n.StartsWith("Indexation", StringComparison.Ordinal) || n.StartsWith("BaseReference", StringComparison.Ordinal) || n.StartsWith("IndexRatio", StringComparison.Ordinal)), _currency);
			if (DirectLoanMortgageEngine.IsDirectLoanMortgage(a.Input))
				page.Parameters( "Loan and mortgage contract", a.Input,
					ScalarFields(a.Input, n => n.StartsWith("Loan", StringComparison.Ordinal) || n.StartsWith("Mortgage", StringComparison.Ordinal) || (n.StartsWith("EquityRelease", StringComparison.Ordinal) && EquityReleaseMortgageEngine.IsEquityRelease(a.Input))), _currency);
			if (a.Input.IsStructuredOptionalFixedIncome)
				page.Parameters( "Optional / structured contract", a.Input, ScalarFields(a.Input, n => n.StartsWith("Structured", StringComparison.Ordinal)), _currency);
			// The property section appears for the Property class (in any case) or for any asset
			// with a non-empty PropertyType; PropertyType must not be null, since its Length is
			// read.
			if (a.Input.AssetClass.Equals("Property", StringComparison.OrdinalIgnoreCase) || a.Input.PropertyType.Length > 0)
				page.Parameters( "Property type and use", a.Input, new[] { "PropertyType", "PropertyUse" }, _currency);
			if (a.Input.IsAlternativeIls)
				page.Parameters( "Alternative / ILS contract", a.Input, ScalarFields(a.Input, n => n.StartsWith("Alternative", StringComparison.Ordinal)), _currency);
			if (a.Input.IsFund)
			{
				// If no fund row matches FundId, only the fund section is skipped. The holdings
				// and allocations tables are still written, and may be empty.
				var fund = Run.Funds.FirstOrDefault(x => Same(x.FundId, a.Input.FundId));
				if (fund is not null) page.Parameters("Selected fund", fund, ScalarFields(fund), _currency);
				page.Objects( "Direct fund links — inputs, not additional holdings", Run.FundHoldings.Where(x => Same(x.FundId, a.Input.FundId)), new[] { "HoldingId", "ReferenceType", "ReferenceId", "Weight" }, "", "Note");
				page.Objects( "Fund allocations — only this wrapper", Run.FundAllocations.Where(x => Same(x.FundId, a.Input.FundId)), new[] { "AllocationId", "AssetClass", "PropertyType", "Currency", "Weight", "ModifiedDuration", "EffectiveDuration", "ValuationSpread", "LoanToValue" }, _currency, "Note");
			}
			if (a.Input.IsSecuritisation)
			{
				page.Parameters( "Securitisation guarantee", a.Input, new[] { "SecuritisationGuarantee" }, _currency);
				// Each collateral bucket is priced in its own currency, while tranches and deal
				// terms use the item currency.
				foreach (var p in Run.SecuritisationPools.Where(x => Same(x.StructureId, a.Input.SecuritisationStructureId)))
					page.Parameters( "Collateral bucket " + p.BucketId, p, ScalarFields(p), p.Currency);
				foreach (var t in Run.SecuritisationTranches.Where(x => Same(x.StructureId, a.Input.SecuritisationStructureId)))
					page.Parameters( "Waterfall tranche " + t.TrancheId + (Same(t.TrancheId, a.Input.InvestedTrancheId) ? " — invested" : " — structural context"), t, ScalarFields(t), _currency);
				// Take(1) shows only the first matching deal row, even if the structure has
				// several.
				foreach (var d in Run.SecuritisationDeals.Where(x => Same(x.StructureId, a.Input.SecuritisationStructureId)).Take(1))
					page.Parameters( "Deal terms — principal allocation and sequential triggers", d, ScalarFields(d), _currency);
			}
			// Returning here stops an asset item from also writing liability, derivative or SFT
			// sections.
			return;
		}
		if (Liability is not null)
		{
			page.Parameters( "Shared liability terms", Liability.Input, ScalarFields(Liability.Input), _currency);
			// Insurance terms are shown when enabled or when the projection mode names them,
			// because the ICS path can use them even though the ALVIRIO path does not.
			if (Liability.Input.InsuranceTerms.Enabled || Same(Liability.Input.InsuranceTerms.ProjectionMode, "Insurance component projection"))
			{
				page.Note("The common ALVIRIO path uses its recorded runoff / explicit schedule. ICS may instead select the component projection from these terms. Compare the actual two valuation procedures, not just the input labels.");
				page.Parameters("Insurance component and treaty terms", Liability.Input.InsuranceTerms, ScalarFields(Liability.Input.InsuranceTerms), _currency);
			}
			return;
		}
		if (Derivative is not null)
		{
			// Derivative shared terms are shown in MoneyUnit rather than the item currency.
			page.Parameters( "Shared derivative terms", Derivative.Input, new[] { "Id", "Name", "DerivativeType", "Counterparty", "CurrentMtmBase", "MaturityYears", "MaturityDate" }, MoneyUnit);
			// Credit derivatives show the CDS contract and its index constituents in CdsCurrency,
			// then return before the broader-terms and leg sections.
			if (Derivative.Input.IsCreditDerivative)
			{
				page.Parameters("Credit protection contract", Derivative.Input, new[] { "ProtectionDirection", "CdsCurrency", "CdsNotional", "ContractCouponBps", "MarketSpreadBps", "HazardRate", "RecoveryRate", "CdsPaymentFrequency", "AccrualOnDefault", "ReferenceEntity", "Defaulted", "DefaultDate", "RealizedRecovery", "IndexFamily", "IndexSeries", "IndexVersion" }, Derivative.Input.CdsCurrency);
				page.Objects( "Index reference names", Derivative.Input.Constituents, new[] { "Name", "Weight", "HazardRate", "MarketSpreadBps", "RecoveryRate", "Defaulted", "RealizedRecovery" }, Derivative.Input.CdsCurrency, "Note");
				return;
			}
			if (Derivative.Input.IsBroaderDerivative)
			{
				page.Parameters( "Contract-specific underlying / option / financing terms", Derivative.Input.BroaderTerms, ScalarFields(Derivative.Input.BroaderTerms), Derivative.Input.BroaderTerms.SettlementCurrency);
				// The underlying is looked up among Run.Assets by IcsNdsr.UnderlyingAssetId and
				// shown in that asset's own currency. If no asset matches, nothing is written.
				var u = Run.Assets.FirstOrDefault(x => Same(x.Id, Derivative.Input.IcsNdsr.UnderlyingAssetId));
				if (u is not null) page.Parameters( "Explicitly linked underlying — contract reference, not an additional holding", u, new[] { "Id", "Name", "AssetClass", "Currency", "MarketValue", "Notional", "MaturityYears", "MaturityDate", "CouponRate", "CouponFrequency", "IsFloating", "FloatingMargin", "ValuationCashflowSource", "ValuationSpread", "AutoCalibrateSpread" }, u.Currency);
				return;
			}
			// Any derivative that is neither credit nor broader is shown as two legs, each in its
			// own currency.
			page.Parameters( "Leg 1", Derivative.Input.Leg1, ScalarFields(Derivative.Input.Leg1), Derivative.Input.Leg1.Currency);
			page.Parameters( "Leg 2", Derivative.Input.Leg2, ScalarFields(Derivative.Input.Leg2), Derivative.Input.Leg2.Currency);
			return;
		}
		// SFT is the last case; when no item is set, only the opening note is written.
		if (Sft is not null)
			page.Parameters( "Financing and collateral terms", Sft.Input, ScalarFields(Sft.Input), _currency);
	}

	/// <summary>
	/// Returns a case-insensitive set seeded with the item currency. Entries differing only by case
	/// collapse to the first one added; for example, GBP plus look-through rows in "usd" and "USD"
	/// gives {GBP, usd}. Null or blank entries from any source are removed at the end, so they
	/// never produce curve filters or FX rows.
	/// </summary>
	private HashSet<string> RelevantCurrencies()
	{
		var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { _currency };
		if (Asset is not null)
		{
			foreach (var e in Asset.FundLookThroughRows) set.Add(e.Currency);
			if (Asset.Input.IsStructuredOptionalFixedIncome && !string.IsNullOrWhiteSpace(Asset.Input.StructuredUnderlyingCurrency)) set.Add(Asset.Input.StructuredUnderlyingCurrency!);
			// A missing ICS asset result contributes nothing, through the empty list.
			foreach (var e in IcsAsset?.LookThroughCharges ?? new List<IcsLookThroughChargeRow>()) set.Add(e.Currency);
		}
		if (Derivative is not null)
		{
			foreach (var e in Derivative.Result.CurrencyExposures) set.Add(e.Currency);
			// Leg currencies are added only for plain two-leg derivatives; credit derivatives rely
			// on the currency exposures above.
			if (!Derivative.Input.IsBroaderDerivative && !Derivative.Input.IsCreditDerivative) { set.Add(Derivative.Input.Leg1.Currency); set.Add(Derivative.Input.Leg2.Currency); }
			if (Derivative.Input.IsBroaderDerivative) set.Add(Derivative.Input.BroaderTerms.UnderlyingCurrency);
			foreach (var e in IcsDerivative?.InterestAudit.CurrencyScenarios ?? new List<IcsDerivativeInterestCurrencyResult>()) set.Add(e.Currency);
		}
		set.RemoveWhere(string.IsNullOrWhiteSpace);
		return set;
	}
	/// <summary>
	/// Writes one row per relevant currency, giving the rate as MoneyUnit per unit of that
	/// currency, followed by the full quote table.
	/// </summary>
	private void FxInputs(ItemReportSheet p)
	{
		p.Section("Spot exchange rates used in the calculation", ["Currency", "Value", "Unit"]);
		foreach (var ccy in RelevantCurrencies().OrderBy(x => x))
		{
			// When TryRate cannot resolve a rate, the metric receives null instead of a value, and
			// the row is still written.
			var ok = FxConverter.TryRate(Run, ccy, MoneyUnit, out var r);
			p.Metric(ccy, ok ? r : null, $"{MoneyUnit} per {ccy}", "Resolved in the same way as in the valuation, including inverse and cross rates. The source quotes are listed below.", "0.00000000;[Red](0.00000000);0.00000000");
		}
		p.Gap();
		// The quote list is not filtered to the relevant currencies, so the quotes behind an
		// inverse or cross rate stay visible.
		p.Objects("FX quote sources — conversion graph", Run.FxRates, ["FromCurrency", "ToCurrency", "Rate", "AsOfDate", "Source"], "", "Decimal");
	}

	/// <summary>
	/// Writes, in order: curves, asset or liability or credit-derivative treatment, the scalar
	/// parameters for the item's risk components, the correlation matrix, inflation inputs and FX
	/// inputs.
	/// </summary>
	private void WriteAlvirioParameters(ItemReportSheet p)
	{
		p.Note("Only the selected Solvency II variant and the selected item's pricing currencies are included. Shared contract terms are on Overview. These parameters do not define the ICS calibration.");
		var ccys = RelevantCurrencies();
		// Assets, derivatives and SFTs show both the risk-free and the market swap curves; a
		// liability shows exactly one family, the curve with the volatility adjustment when it is
		// used, otherwise risk-free.
		var curveTypes = Liability is null ? new HashSet<CurveType> { CurveType.RFR, CurveType.MarketSwap } : new HashSet<CurveType> { Liability.UseVa ? CurveType.RFRVA : CurveType.RFR };
		// Curves are skipped only for assets that are neither rate-sensitive nor funds. The rows
		// shown match a relevant currency and one of the chosen curve types, sorted by currency,
		// type, scenario and tenor.
		if (Asset is null || Asset.Input.InterestRateSensitive || Asset.Input.IsFund)
			p.Objects( "Valuation / interest curves", Run.Curves.Where(x => ccys.Contains(x.Currency) && curveTypes.Contains(x.CurveType)).OrderBy(x => x.Currency).ThenBy(x => x.CurveType).ThenBy(x => x.Scenario).ThenBy(x => x.TenorYears), new[] { "Currency", "CurveType", "Scenario", "TenorYears", "Rate" }, "", "Note");
		if (Asset is not null)
		{
			p.Objects("Fund underlying resolved ALVIRIO treatment", Asset.FundLookThroughRows, ["ReferenceId", "AlvirioRating", "Cqs", "ModifiedDuration", "EffectiveDuration", "ValuationSpread"], MoneyUnit, "Note");
			p.Parameters("Resolved asset treatment", Asset.Result, ["AlvirioRating", "Cqs", "RatingRule", "SpreadRule", "SpreadRiskDuration", "SpreadStress", "EquityRiskRule"], MoneyUnit);
			p.Parameters("Input ALVIRIO eligibility selections", Asset.Input, ["SpreadTreatment", "RiskAdjustedCollateralRatio", "CounterpartySolvencyRatio", "AlvirioRatingOverride", "AlvirioCqsOverride", "UseLongTermEquityTreatment", "LongTermEquityEligibleFraction", "LongTermEquityPortfolioId", "LongTermEquityEvidence"], MoneyUnit);
			// The "Unrated collateralised" treatment also pulls in the uncollateralised rows, and
			// any treatment containing "insurer" in any case also pulls in "Regular rated
			// bond/loan". The equality test is case-sensitive, while set lookups ignore case.
			HashSet<string> families = new(StringComparer.OrdinalIgnoreCase) { Asset.Input.SpreadTreatment }; if (Asset.Input.SpreadTreatment == "Unrated collateralised") families.Add("Unrated uncollateralised"); if (Asset.Input.SpreadTreatment.Contains("insurer", StringComparison.OrdinalIgnoreCase)) { families.Add("Regular rated bond/loan"); }
			p.Objects("Spread-factor source rows — selected treatment families", Run.SpreadParameters.Where(x => families.Contains(x.Treatment)), ["Treatment", "Cqs", "DurationFrom", "DurationTo", "A", "B", "Anchor", "Cap", "Rule", "Source"], "", "Note");
			// The formula note is added when any spread row, in any treatment, has a non-zero A, B
			// or Anchor, a Cap other than 1, or a DurationTo other than 10 and 15.
			if (Run.SpreadParameters.Any(x => x.A != 0 || x.B != 0 || x.Anchor != 0 || x.Cap != 1|| x.DurationTo is not 10 and not 15)) p.Note("For the ordinary matched spread band the factor is min(Cap, A + B × (duration - Anchor)), floored at zero. A and Cap are fractions; B is a fraction per duration year; Anchor and the band bounds are years. Special collateral/insurer/exemption treatments follow the recorded resolved Spread rule, not this ordinary band in isolation.");
		}
		if (Liability is not null) p.Parameters("Applied ALVIRIO liability calibration", Liability, ["UseVa", "RawBasePv", "CalibrationFactor"], _currency);
		if (Derivative is not null && Derivative.Input is not null && Derivative.Input.IsCreditDerivative) { p.Parameters("ALVIRIO-only credit-derivative eligibility inputs", Derivative.Input, ["UnderlyingCreditQualityStep", "Article180ExemptUnderlying", "IsRiskMitigationPolicy", "BasisRiskImmaterial", "HedgedExposureIds"], MoneyUnit); }

		p.Section("Resolved scalar parameters relevant to item risks", ["Parameter", "Value", "Unit"]);
		// A scalar parameter of the run's regime, or the fallback the engine uses when none is
		// supplied (named as such in the source column).
		void Scalar(string name, double fallback)
		{
			// The row lookup only chooses the source text; the value comes from
			// SolvencyCalculationEngine.Scalar with the same fallback. Names ending in Correlation
			// are shown as plain numbers, and all others as percentages.
			var parameter = Run.ScalarParameters.FirstOrDefault(x => x.Regime == Run.Regime && Same(x.Name, name));
			bool correlation = name.EndsWith("Correlation", StringComparison.Ordinal);
			p.Metric(name, SolvencyCalculationEngine.Scalar(Run, name, fallback), correlation ? "correlation" : "fraction", parameter == null
					? $"Default value {fallback.ToString("R", CultureInfo.InvariantCulture)}; no row supplied for {Run.Regime}." : parameter.Source,
				correlation ? "0.00##;[Red]-0.00##;0.00" : "0.0000%;[Red](0.0000%);0.0000%");
		}
		// Each scalar is written only when the item has a component with that key; the second
		// argument is the fallback reported when the regime has no row.
		if (Components.Any(x => x.Key == "FX")) Scalar("FxStress", 0.25);
		if (Components.Any(x => x.Key == "Property")) Scalar("PropertyStress", 0.25);
		if (Components.Any(x => x.Key == "Equity")) { Scalar("EquityStress", 0.39); Scalar("Type2EquityStress", 0.49); Scalar("Type1Type2EquityCorrelation", 0.75); Scalar("EquitySymmetricAdjustment", 0); Scalar("EquitySymmetricAdjustmentCap", 0.10);
			// The equity class and its shock are shown only for non-fund assets; funds get just
			// the scalar stresses.
			if (Asset is not null && !Asset.Input.IsFund)
			{
				var eq = AlvirioEquityRisk.Classify(Run, Asset.Input);
				p.Metric("Solvency II equity class", eq.EquityType, "class", eq.Basis, "#,##0.00;[Red](#,##0.00);0.00");
				p.Metric("Shock applied to the equity class", eq.Stress, "fraction", eq.Basis, "0.0000%;[Red](0.0000%);0.0000%");
			}
		}
		if (Components.Any(x => x.Key == "LongTermEquity")) Scalar("LongTermEquityStress", 0.22);

		p.Gap();
		// The binding direction comes from the first item present, in the same Asset, Liability,
		// Derivative, Sft order used for the contract inputs.
		var dir = Asset?.Result.BindingDirection ?? Liability?.Result.BindingDirection ?? Derivative?.Result.BindingDirection ?? Sft.Result.BindingDirection;
		// The matrix is computed for that direction, with the six risk labels in this fixed order.
		Matrix(p, "Actual standalone market correlation matrix — " + dir, ["Interest", "Equity", "Property", "Spread", "FX", "Concentration"], SolvencyCalculationEngine.MarketCorrelationMatrix(Run, dir));
		// Inflation inputs and then FX inputs follow the matrix.
		InflationInputs(p, false);
		FxInputs(p);
	}
}
