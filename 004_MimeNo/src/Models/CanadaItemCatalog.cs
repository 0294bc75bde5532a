/*
 * Holds the fixed vocabulary of the Canadian LICAT and MCT worksheets as string constants and
 * read-only lists, and turns loose input text into those exact strings. Currencies, region names,
 * category labels and ratings go through the normalising helpers, which return a canonical list
 * entry, or an empty string or Unrated for text they do not recognise. The region, category,
 * product and class lists reuse the constants, so changing a constant changes both the list entry
 * and every helper result that matches it. The two item maps are searched by key through LicatItem
 * and MctItem, which keep the two regimes apart even where keys repeat.
 */
namespace MimeNo.Models;

/// <summary>
/// The rows and structured columns of a Canada worksheet.
///
/// Holds the LICAT and MCT input items and the shared classifications: regions, asset categories,
/// rating rows, LICAT products and MCT classes. It also has helpers that map currencies, regions,
/// categories and ratings to worksheet rows.
///
/// Asset rows use the Category, Rating, Maturity and Region columns (the MCT drops Region);
/// liability rows use their own typed columns, and TRADE uses its own structured columns.
/// </summary>
public static class CanadaItemCatalog
{
	// Prefixes of the LICAT and MCT structured columns
	public const string LicatColumnPrefix="LICAT_";
	public const string MctColumnPrefix="MCT_";

	// Shared classifications
	public const string Canada="Canada";
	public const string UnitedStates="United States";
	public const string UnitedKingdom="United Kingdom";
	public const string Europe="Europe other than UK";
	public const string Japan="Japan";
	/// <summary>
	/// Catch-all that RegionOfCurrency returns for any currency it does not place; NormalizeRegion
	/// returns it only for the explicit text "other" or the full name, and gives an empty string
	/// for unknown text instead.
	/// </summary>
	public const string OtherRegion="Other locations";

	/// <summary>
	/// These labels double as matching keys: NormalizeCategory compares input with them ignoring
	/// case, so changing a label's wording or its em dash changes which input text is accepted.
	/// </summary>
	public const string BondLoan="Bond / loan";
	public const string ZeroRiskGovernment="Government / 0% entity";
	public const string ShortTerm="Short-term instrument";
	public const string Deposit="Deposit / demand balance";
	public const string CashOnPremises="Cash on premises";
	public const string MortgageInsured="Mortgage — insured (CMHC / NHA)";
	public const string MortgageQualifyingResidential="Mortgage — qualifying residential";
	public const string MortgageNonQualifyingResidential="Mortgage — non-qualifying residential";
	public const string MortgageCommercial="Mortgage — commercial";
	public const string MortgageConstruction="Mortgage — land or construction";
	public const string Impaired="Impaired / restructured";
	public const string Securitisation="Securitisation";
	public const string Resecuritisation="Resecuritisation";
	/// <summary>
	/// InfrastructureDebt, EquityInfrastructure and HeldForSale appear only in
	/// LicatAssetCategories, so matching them against MctAssetCategories gives an empty string.
	/// </summary>
	public const string InfrastructureDebt="Infrastructure debt (Canadian permitted entity)";
	public const string PreferredShare="Preferred share";
	public const string EquityListedDeveloped="Common equity — listed, developed market";
	public const string EquityListedOther="Common equity — listed, other market";
	public const string EquityUnlisted="Common equity — unlisted / private";
	public const string EquityInfrastructure="Infrastructure equity (Canadian permitted entity)";
	public const string InvestmentProperty="Investment property";
	public const string OwnerOccupiedProperty="Owner-occupied property";
	public const string FundLookThrough="Fund (look-through)";
	public const string ReceivableCurrent="Receivable — under 60 days";
	public const string ReceivableOverdue="Receivable — 60 days or more";
	public const string HeldForSale="Asset held for sale";
	public const string OtherAsset="Other asset";
	/// <summary>
	/// Appears only in MctAssetCategories; matching it against the LICAT list gives an empty
	/// string.
	/// </summary>
	public const string OtherMarketExposure="Other market risk exposure";
	public const string Excluded="Excluded — deducted from capital";
	/// <summary>
	/// Fallback result of RatingRow, RatingRowFromCqs and RatingRowFromIcsCategory. It is not one
	/// of the RatingRows entries, so a row looked up in that list has to be checked for Unrated
	/// separately.
	/// </summary>
	public const string Unrated="Unrated";

	/// <summary>
	/// Product names of the LICAT liability rows, gathered in LicatProducts in this order.
	/// </summary>
	public const string IndividualLife="Individual life insurance";
	public const string GroupLife="Group life insurance";
	public const string PayoutAnnuityNonRegistered="Payout annuity — non-registered";
	public const string PayoutAnnuityRegistered="Payout annuity — registered";
	public const string DeferredAnnuity="Deferred / accumulation annuity";
	public const string Participating="Participating life insurance";
	public const string UniversalLife="Universal life / segregated fund";
	public const string DisabilityIncome="Disability income";
	public const string CriticalIllness="Critical illness";
	public const string LongTermCare="Long-term care";
	public const string OtherAccidentSickness="Other accident and sickness";
	public const string PropertyCasualtyBusiness="Property and casualty business";
	public const string ExcludedLiability="Excluded — no insurance risk";

	/// <summary>
	/// Used only in MctClasses, where these two follow the classes written as literal text.
	/// </summary>
	public const string AccidentAndSickness="Accident and sickness";
	public const string LifeOutOfScope="Out of scope — life insurance";

	// ─── Mapping helpers ───────────────────────────────────────────────────────

	/// <summary>European currencies other than GBP; they map to the Europe region.</summary>
	private static readonly System.Collections.Generic.HashSet<string> EuropeanCurrencies=
		new(System.StringComparer.OrdinalIgnoreCase)
		{"EUR","CHF","SEK","NOK","DKK","PLN","CZK","HUF","ISK","RON","BGN"};

	/// <summary>
	/// Maps a currency code to one of the six region constants. Every input gets a region,
	/// including null, empty and unknown codes, and OtherRegion is the catch-all.
	/// </summary>
	public static string RegionOfCurrency(string currency)
	{
		// Null becomes an empty string, which matches no case and no set entry, so it ends up as
		// OtherRegion.
		string code=(currency??string.Empty).Trim().ToUpperInvariant();
		// GBP is matched before the European set is consulted, keeping the UK apart from Europe.
		// For example, " chf" trims and upper-cases to "CHF", misses the four named cases, and is
		// found in EuropeanCurrencies, giving Europe.
		return code switch
		{
			"CAD"=>Canada,
			"USD"=>UnitedStates,
			"GBP"=>UnitedKingdom,
			"JPY"=>Japan,
			_=>EuropeanCurrencies.Contains(code)?Europe:OtherRegion
		};
	}

	/// <summary>
	/// Turns free text into a region constant, or an empty string when the text is blank or
	/// unrecognised. Unlike RegionOfCurrency it never falls back to OtherRegion, so a missing
	/// region stays distinguishable from an explicit one.
	/// </summary>
	public static string NormalizeRegion(string value)
	{
		string text=(value??string.Empty).Trim();
		if(text.Length==0)return string.Empty;

		// A full region name in any case is accepted first, e.g. "japan" returns Japan, so the
		// alias switch below only sees other spellings.
		string? direct=Regions.FirstOrDefault(x=>x.Equals(text,System.StringComparison.OrdinalIgnoreCase));
		if(direct!=null)return direct;

		// Aliases are compared in upper case: "usa" becomes "USA" and gives UnitedStates, while
		// "Germany" matches nothing and gives an empty string.
		return text.ToUpperInvariant() switch
		{
			"CA"or"CAN"=>Canada,
			"US"or"USA"or"UNITED STATES OF AMERICA"=>UnitedStates,
			"UK"or"GB"or"GREAT BRITAIN"=>UnitedKingdom,
			"EU"or"EUROPE"or"EUROPE EXCLUDING UK"or"EUROPE EX UK"=>Europe,
			"JP"=>Japan,
			"OTHER"=>OtherRegion,
			_=>string.Empty
		};
	}

	/// <summary>
	/// Resolves text to the matching entry of the given list, so the same input can succeed against
	/// the LICAT categories and fail against the MCT ones. Blank or unmatched text gives an empty
	/// string. The list must not be null, since FirstOrDefault throws on a null source.
	/// </summary>
	public static string NormalizeCategory(string value,System.Collections.Generic.IReadOnlyList<string> list)
	{
		string text=(value??string.Empty).Trim();
		if(text.Length==0)return string.Empty;
		// Returns the list's own spelling rather than the input, so "bond / LOAN" comes back
		// exactly as BondLoan's text.
		string? match=list.FirstOrDefault(x=>x.Equals(text,System.StringComparison.OrdinalIgnoreCase));
		if(match!=null)return match;
		// hyphen / em dash tolerance
		string dashed=text.Replace(" - "," — ",System.StringComparison.Ordinal);
		return list.FirstOrDefault(x=>x.Equals(dashed,System.StringComparison.OrdinalIgnoreCase))??string.Empty;
	}

	/// <summary>
	/// Maps rating text to one of the RatingRows entries or to Unrated; blanks and the not-rated
	/// markers return before the band lookup is reached.
	/// </summary>
	public static string RatingRow(string rating)
	{
		string text=(rating??string.Empty).Trim();
		if(text.Length==0)return Unrated;
		string upper=text.ToUpperInvariant();
		// The test runs on the upper-cased copy, so "nr", "n/r" and "Unrated" all give Unrated.
		if(upper=="UNRATED"||upper=="NR"||upper=="N/R"||upper=="WR")return Unrated;
		// Spaces are removed only for this phrase test, so "below  b" becomes "BELOWB" and "Lower
		// Than B" becomes "LOWERTHANB", and both give Lower than B.
		string compact=upper.Replace(" ",string.Empty);
		if(compact=="LOWERTHANB"||compact=="BELOWB")return "Lower than B";
		// The band lookup receives the trimmed original text, not the upper-cased or compacted
		// copy.
		string band=RatingScale.Band(text);
		// compact is reused to hold the result row. The six bands from AAA to B map to rows of the
		// same name, CCC, CC, C and D fold into Lower than B, and any other band gives Unrated;
		// e.g. a band of "CC" gives Lower than B.
		compact=band switch
		{
			"AAA"=>"AAA",
			"AA"=>"AA",
			"A"=>"A",
			"BBB"=>"BBB",
			"BB"=>"BB",
			"B"=>"B",
			"CCC" or "CC" or "C" or "D"=>"Lower than B",
			_=>Unrated
		};
		return compact;
	}

	/// <summary>Credit quality step (0–6) → worksheet rating row.</summary>
	public static string RatingRowFromCqs(int? cqs)
	{
		// Zero-based: step 0 is AAA and step 6 is Lower than B, so step n gives the same row as
		// internal category n + 1. Null, negative values and values above 6 give Unrated.
		return cqs switch
		{
			0=>"AAA",
			1=>"AA",
			2=>"A",
			3=>"BBB",
			4=>"BB",
			5=>"B",
			6=>"Lower than B",
			_=>Unrated
		};
	}

	/// <summary>Internal credit score category (1–7) → worksheet rating row.</summary>
	public static string RatingRowFromIcsCategory(int?category)
	{
		// One-based: category 1 is AAA and category 7 is Lower than B; e.g. 4 gives BBB, the same
		// row as step 3 above. Null, 0, negatives and values above 7 give Unrated.
		return category switch
		{
			1=>"AAA",
			2=>"AA",
			3=>"A",
			4=>"BBB",
			5=>"BB",
			6=>"B",
			7=>"Lower than B",
			_=>Unrated
		};
	}

	/// <summary>
	/// Finds a LICAT item by key, trimmed and ignoring case, or returns null when none matches;
	/// e.g. " riskadjustment " returns the first LICAT entry.
	/// </summary>
	public static CanadaItemDefinition? LicatItem(string key)
	{
		return Licat.FirstOrDefault(x=>x.Key.Equals((key??string.Empty).Trim(),System.StringComparison.OrdinalIgnoreCase));
	}

	/// <summary>
	/// Searches only the MCT map. Keys such as RiskAdjustment, GoodwillAndIntangibles and
	/// DirectPremiums also exist in the LICAT map with different texts, so the lookup has to match
	/// the regime being calculated.
	/// </summary>
	public static CanadaItemDefinition? MctItem(string key)
	{
		return Mct.FirstOrDefault(x=>x.Key.Equals((key??string.Empty).Trim(),System.StringComparison.OrdinalIgnoreCase));
	}

	/// <summary>
	/// The four asset fields; MctAssetColumnFields below is the same sequence without Region.
	/// </summary>
	public static System.Collections.Generic.IReadOnlyList<string> AssetColumnFields { get; } =
		new[] {"Category","Rating","Maturity","Region"};

	public static System.Collections.Generic.IReadOnlyList<string> MctAssetColumnFields { get; } =
		new[]{"Category","Rating","Maturity"};

	public static System.Collections.Generic.IReadOnlyList<string> LicatLiabilityColumnFields { get; } =
		new[]{"Product","Region"};

	/// <summary>
	/// MCT liability rows carry a class plus three further fields, where LICAT liability rows carry
	/// only product and region.
	/// </summary>
	public static System.Collections.Generic.IReadOnlyList<string> MctLiabilityColumnFields { get; } =
		new[]{"Class","IncurredClaims","UnexpiredCoverage","PremiumsReceived12m"};

	public static System.Collections.Generic.IReadOnlyList<string> TradeColumnFields { get; } =
		new[]{"CounterpartyRating","Collateral","HedgedAssets"};

	/// <summary>
	/// Canonical region names. NormalizeRegion accepts any of them as typed, so a name added here
	/// is matched directly, but it gets no aliases or currencies unless the two switches above gain
	/// cases for it.
	/// </summary>
	public static System.Collections.Generic.IReadOnlyList<string> Regions { get; } =
		new[]{Canada,UnitedStates,UnitedKingdom,Europe,Japan,OtherRegion};

	/// <summary>
	/// Every asset category constant except OtherMarketExposure, in declaration order.
	/// </summary>
	public static System.Collections.Generic.IReadOnlyList<string> LicatAssetCategories { get; } =
		new[]
		{
			BondLoan,ZeroRiskGovernment,ShortTerm,Deposit,CashOnPremises,
			MortgageInsured,MortgageQualifyingResidential,MortgageNonQualifyingResidential,MortgageCommercial,MortgageConstruction,
			Impaired,Securitisation,Resecuritisation,InfrastructureDebt,PreferredShare,
			EquityListedDeveloped,EquityListedOther,EquityUnlisted,EquityInfrastructure,
			InvestmentProperty,OwnerOccupiedProperty,FundLookThrough,
			ReceivableCurrent,ReceivableOverdue,HeldForSale,OtherAsset,Excluded
		};

	/// <summary>
	/// The LICAT set minus InfrastructureDebt, EquityInfrastructure and HeldForSale, plus
	/// OtherMarketExposure placed before Excluded.
	/// </summary>
	public static System.Collections.Generic.IReadOnlyList<string> MctAssetCategories { get; } =
		new[]
		{
			BondLoan,ZeroRiskGovernment,ShortTerm,Deposit,CashOnPremises,
			MortgageInsured,MortgageQualifyingResidential,MortgageNonQualifyingResidential,MortgageCommercial,MortgageConstruction,
			Impaired,Securitisation,Resecuritisation,PreferredShare,
			EquityListedDeveloped,EquityListedOther,EquityUnlisted,
			InvestmentProperty,OwnerOccupiedProperty,FundLookThrough,
			ReceivableCurrent,ReceivableOverdue,OtherAsset,OtherMarketExposure,Excluded
		};

	/// <summary>
	/// Rows run from best to worst and cover every result of RatingRow, RatingRowFromCqs and
	/// RatingRowFromIcsCategory except Unrated.
	/// </summary>
	public static System.Collections.Generic.IReadOnlyList<string> RatingRows { get; } =
		new[]{"AAA","AA","A","BBB","BB","B","Lower than B"};

	public static System.Collections.Generic.IReadOnlyList<string> LicatProducts { get; } =
		new[]
		{
			IndividualLife,GroupLife,PayoutAnnuityNonRegistered,PayoutAnnuityRegistered,DeferredAnnuity,
			Participating,UniversalLife,DisabilityIncome,CriticalIllness,LongTermCare,OtherAccidentSickness,
			PropertyCasualtyBusiness,ExcludedLiability
		};

	/// <summary>
	/// Most classes are literal strings and only the last two reuse constants, so editing a literal
	/// here changes the class text without touching any constant.
	/// </summary>
	public static System.Collections.Generic.IReadOnlyList<string> MctClasses { get; } =
		new[]
		{
			"Personal property","Commercial property","Aircraft","Automobile — liability","Automobile — personal accident",
			"Automobile — other","Boiler and machinery","Credit","Credit protection","Fidelity","Hail",
			"Legal expense","Liability","Other approved products","Surety","Title","Marine",
			AccidentAndSickness,LifeOutOfScope
		};

	// ─── Item maps ─────────────────────────────────────────────────────────────

	public static System.Collections.Generic.IReadOnlyList<CanadaItemDefinition> Licat { get; } =
		new[]
		{
			new CanadaItemDefinition(
				"RiskAdjustment",
				"Net IFRS 17 risk adjustment for all insurance contracts (the Surplus Allowance, LICAT 1.1.3). Part of the insurance contract liabilities.",
				"RiskAdjustmentPercentOfBel × net best estimate of the insurance liabilities."),
			new CanadaItemDefinition(
				"RiskAdjustmentPercentOfBel",
				"Risk adjustment as a share of the net best estimate, used when RiskAdjustment is blank.",
				"5%.",
				IsRate: true),
			new CanadaItemDefinition(
				"ContractualServiceMargin",
				"Net contractual service margin reported as a liability. Added back to Tier 1 through adjusted retained earnings (2.1.1).",
				"0."),
			new CanadaItemDefinition(
				"NonCommonTier1Capital",
				"Qualifying Tier 1 instruments other than common shares, included in equity (limited to 25% of Net Tier 1, 2.3).",
				"0."),
			new CanadaItemDefinition(
				"Tier2Instruments",
				"Qualifying Tier 2 instruments after amortisation (2.2), carried as liabilities on the balance sheet.",
				"0."),
			new CanadaItemDefinition(
				"GoodwillAndIntangibles",
				"Goodwill (net of the related deferred tax liability) and other intangible assets, deducted from Tier 1 (2.1.2.1).",
				"0."),
			new CanadaItemDefinition(
				"DeferredTaxAssetsNonTemporary",
				"Deferred tax assets from losses and credits carried forward, net of eligible liabilities, deducted in full (2.1.2.5).",
				"0."),
			new CanadaItemDefinition(
				"DeferredTaxAssetsTemporary",
				"Deferred tax assets from temporary differences; the part above 10% of Net Tier 1 is deducted, the rest takes a 25% credit factor (2.1.2.5).",
				"0."),
			new CanadaItemDefinition(
				"DefinedBenefitPensionAssets",
				"Net defined benefit pension plan assets, net of the related deferred tax liability, deducted from Tier 1 (2.1.2.4).",
				"0."),
			new CanadaItemDefinition(
				"CashSurrenderValueDeficiency",
				"Cash surrender value deficiencies deducted from Tier 1; 75% is added to Tier 2 (2.1.2.8, 2.2).",
				"0."),
			new CanadaItemDefinition(
				"OtherTier1Deductions",
				"Other deductions from Tier 1: own instruments, reciprocal holdings, encumbered assets, investments in non-life financial institutions (2.1.2).",
				"0."),
			new CanadaItemDefinition(
				"EligibleDeposits",
				"Collateral and letters of credit from unregistered reinsurers and claims fluctuation reserves recognised as Eligible Deposits (1.1.4, 6.8).",
				"0."),
			new CanadaItemDefinition(
				"SegFundGuaranteedValueGmwb",
				"Guaranteed value of segregated fund withdrawal benefits (simplified option, 7.4).",
				"0."),
			new CanadaItemDefinition(
				"SegFundGuaranteedValueGmmb",
				"Guaranteed value of segregated fund maturity benefits (simplified option, 7.4).",
				"0."),
			new CanadaItemDefinition(
				"SegFundGuaranteedValueGmdb",
				"Guaranteed value of segregated fund death benefits (simplified option, 7.4).",
				"0."),
			new CanadaItemDefinition(
				"SegFundGuaranteeRequirement",
				"Segregated fund guarantee requirement from the standard approach (7.2), after the 1.1 transition scalar. Replaces the simplified option.",
				"The simplified option on the guaranteed values above."),
			new CanadaItemDefinition(
				"OtherCredits",
				"Credits for policyholder deposits, group business and adjustable products (6.8, 9.2) deducted from the Base Solvency Buffer.",
				"0."),
			new CanadaItemDefinition(
				"DirectPremiums",
				"Direct premiums of the last 12 months (8.2.1), excluding annuity, fund and deposit premiums.",
				"First-year premiums of the life, participating, health and P&C blocks."),
			new CanadaItemDefinition(
				"AssumedPremiums",
				"Assumed reinsurance premiums of the last 12 months (8.2.1).",
				"0."),
			new CanadaItemDefinition(
				"SegFundAccountValuesWithGuarantees",
				"Segregated fund account values with guarantees (8.2.1, 0.40%).",
				"0."),
			new CanadaItemDefinition(
				"PayoutAnnuityLiabilities",
				"Payout annuity liabilities and longevity swaps (8.2.1, 0.15%).",
				"Best estimate of the payout annuity blocks."),
			new CanadaItemDefinition(
				"UniversalLifeAccountValues",
				"Universal life account values (8.2.1, 0.10%).",
				"Fund value of the universal life / segregated fund blocks."),
			new CanadaItemDefinition(
				"InvestmentProductLiabilities",
				"Accumulation annuities, GICs, mutual funds and segregated funds without guarantees (8.2.1, 0.10%).",
				"Best estimate of the deferred / accumulation annuity blocks."),
			new CanadaItemDefinition(
				"CededReinsurancePremiums",
				"Premiums paid for reinsurance contracts held in the last 12 months (8.2.3, 2.5%).",
				"Ceded share × first-year premiums of the proportionally reinsured blocks."),
			new CanadaItemDefinition(
				"PriorYearDirectPremiums",
				"Direct premiums of the previous 12 months, for the large-increase component (8.2.2).",
				"Large-increase component not applied."),
			new CanadaItemDefinition(
				"ExpectedTotalRatio",
				"Optional: Total Ratio from the filed LICAT return, to reconcile the calculated result.",
				"No reconciliation.",
				IsRate: true),
			new CanadaItemDefinition(
				"ExpectedBaseSolvencyBuffer",
				"Optional: Base Solvency Buffer from the filed LICAT return, to reconcile the calculated result.",
				"No reconciliation.")
		};

	/// <summary>
	/// Built like the LICAT map: each entry is a key and two texts, and IsRate is set only on
	/// RiskAdjustmentPercentOfBel and ExpectedMctRatio. Keys are unique within this list, so
	/// MctItem's first match is the only match.
	/// </summary>
	public static System.Collections.Generic.IReadOnlyList<CanadaItemDefinition> Mct { get; } =
		new[]
		{
			new CanadaItemDefinition(
				"RiskAdjustment",
				"Net IFRS 17 risk adjustment, part of the insurance contract liabilities (not capital under the MCT).",
				"RiskAdjustmentPercentOfBel × net best estimate of the insurance liabilities."),
			new CanadaItemDefinition(
				"RiskAdjustmentPercentOfBel",
				"Risk adjustment as a share of the net best estimate, used when RiskAdjustment is blank.",
				"5%.",
				IsRate: true),
			new CanadaItemDefinition(
				"ContractualServiceMargin",
				"Net contractual service margin reported as a liability (not capital, except title insurance).",
				"0."),
			new CanadaItemDefinition(
				"TitleContractualServiceMargin",
				"Title insurance CSM net of reinsurance, added to capital available (2.3.2.1).",
				"0."),
			new CanadaItemDefinition(
				"AccumulatedOtherComprehensiveIncome",
				"AOCI included in equity; excluded from the base of the capital composition limits (2.2).",
				"0."),
			new CanadaItemDefinition(
				"CategoryBInstruments",
				"Qualifying Category B capital instruments carried as liabilities (limited with C to 40% of capital available excluding AOCI).",
				"0."),
			new CanadaItemDefinition(
				"CategoryCInstruments",
				"Qualifying Category C capital instruments carried as liabilities (limited to 7% of capital available excluding AOCI).",
				"0."),
			new CanadaItemDefinition(
				"GoodwillAndIntangibles",
				"Goodwill (net of the related deferred tax liability) and other intangible assets (2.3.1.6).",
				"0."),
			new CanadaItemDefinition(
				"DeferredTaxAssetsDeducted",
				"Deferred tax assets not recoverable through loss carrybacks, deducted (2.3.1.7).",
				"0."),
			new CanadaItemDefinition(
				"DeferredTaxAssetsCarryback",
				"Deferred tax assets recoverable through loss carrybacks, not deducted and charged the 10% credit factor.",
				"0."),
			new CanadaItemDefinition(
				"NonQualifyingInvestments",
				"Interests in non-qualifying subsidiaries, associates and joint ventures above 10% (2.3.1.1).",
				"0."),
			new CanadaItemDefinition(
				"AcquisitionCashFlowAssets",
				"Assets for insurance acquisition cash flows and unamortised acquisition cash flows (2.3.1.4).",
				"0."),
			new CanadaItemDefinition(
				"DefinedBenefitPensionAssets",
				"Defined benefit pension surplus, net of the related deferred tax liability (2.3.1.9).",
				"0."),
			new CanadaItemDefinition(
				"OtherDeductions",
				"Other deductions and adjustments: own-credit gains, own instruments, cross-holdings, owner-occupied property gains (2.3).",
				"0."),
			new CanadaItemDefinition(
				"EarthquakePml500East",
				"Gross 1-in-500 earthquake probable maximum loss, eastern Canada (4.5.1).",
				"0."),
			new CanadaItemDefinition(
				"EarthquakePml500West",
				"Gross 1-in-500 earthquake probable maximum loss, western Canada (4.5.1).",
				"0."),
			new CanadaItemDefinition(
				"EarthquakePremiumReserve",
				"Earthquake premium reserve (EPR) held (4.5.1).",
				"0."),
			new CanadaItemDefinition(
				"EarthquakeReinsurance",
				"Reinsurance collectable for a PML-sized earthquake loss (4.5.1.2).",
				"0."),
			new CanadaItemDefinition(
				"EarthquakeOtherResources",
				"Capital-market financing and other approved earthquake resources (4.5.1.2).",
				"0."),
			new CanadaItemDefinition(
				"NuclearReserve",
				"Nuclear risk reserve, added to the insurance risk margin (4.5.2).",
				"0."),
			new CanadaItemDefinition(
				"UnregisteredReinsuranceExposure",
				"Unregistered reinsurance exposure A + B + C − D over all reinsurers (4.3.3).",
				"0."),
			new CanadaItemDefinition(
				"UnregisteredReinsuranceCollateral",
				"Acceptable collateral held for unregistered reinsurance (E + F + G + letters of credit up to 30% of A + B).",
				"0."),
			new CanadaItemDefinition(
				"DirectPremiums",
				"Direct premiums of the last 12 months (operational risk, 7).",
				"Premiums of the P&C and accident and sickness blocks."),
			new CanadaItemDefinition(
				"AssumedPremiums",
				"Premiums assumed from third parties, last 12 months.",
				"0."),
			new CanadaItemDefinition(
				"AssumedPremiumsIntraGroup",
				"Premiums assumed intra-group (pooling), last 12 months.",
				"0."),
			new CanadaItemDefinition(
				"CededPremiums",
				"Premiums ceded to third parties, last 12 months.",
				"Ceded share × premiums of the proportionally reinsured blocks."),
			new CanadaItemDefinition(
				"CededPremiumsIntraGroup",
				"Premiums ceded intra-group (pooling), last 12 months.",
				"0."),
			new CanadaItemDefinition(
				"PriorYearDirectPremiums",
				"Direct premiums of the previous 12 months, for the growth component above 20%.",
				"Growth component not applied."),
			new CanadaItemDefinition(
				"ExpectedMctRatio",
				"Optional: MCT ratio from the filed return, to reconcile the calculated result.",
				"No reconciliation.",
				IsRate: true),
			new CanadaItemDefinition(
				"ExpectedMinimumCapitalRequired",
				"Optional: minimum capital required from the filed return, to reconcile the calculated result.",
				"No reconciliation.")
		};
}
