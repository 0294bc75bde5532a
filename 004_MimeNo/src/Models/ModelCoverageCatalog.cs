/*
 * Holds a fixed in-memory table of coverage rows, one per modelled instrument or liability type,
 * grouped by domain into assets, standalone derivatives, securities financing, and liabilities
 * with reinsurance treaties. Each row is written as eight literal arguments to E. E passes the
 * first five straight through, turns the last three pipe-delimited strings into lists with Split,
 * and builds a ModelCoverageEntry. Two sorted name lists are then derived from the finished table
 * with LINQ. All three properties are filled once during static initialization in textual order,
 * so the derived lists depend on Entries being declared above them.
 */
namespace MimeNo.Models;

/// <summary>
/// Single source of truth for the current financial model coverage.
/// </summary>
public static class ModelCoverageCatalog
{
    /// <summary>
    /// Because this is a const, the compiler copies its value into every assembly that reads it. A
    /// caller compiled against an earlier build keeps the old string until it is recompiled, so a
    /// change here only shows up everywhere once dependants are rebuilt. Nothing in this class
    /// reads it, so it has no effect on Entries or the derived lists.
    /// </summary>
    public const string ContractVersion = "6.0.26";

    /// <summary>
    /// Builds one catalogue row from positional text. Domain, family, subtype, key and the optional
    /// sample code go to the ModelCoverageEntry constructor unchanged, and a null sample is passed
    /// as is, as on the term-deposit row and every treaty row. The last three strings are split on
    /// '|', so "Fixed coupons|Bullet principal|Local-currency curve" becomes three items. The casts
    /// only retype each string[] as IReadOnlyList&lt;string&gt;, which arrays implement, without
    /// copying. Features, regulatory and symbols are all plain strings, so swapping two of them
    /// still compiles but files the text under the wrong list.
    /// </summary>
    private static ModelCoverageEntry E(
        ModelCoverageDomain domain, string family, string subtype, string key, string? sample,
        string features, string regulatory, string symbols) =>
        new(domain, family, subtype, key, sample,
            (IReadOnlyList<string>)Split(features), (IReadOnlyList<string>)Split(regulatory), (IReadOnlyList<string>)Split(symbols));

    /// <summary>
    /// Splits on the pipe only, so commas, slashes and semicolons stay inside an item: "CIC 09; ETC
    /// 56/66|Type 2 or structured-note treatment" yields two items. TrimEntries strips surrounding
    /// spaces from each piece, and RemoveEmptyEntries then drops the blanks, so " a | | b " gives
    /// ["a","b"] and an empty string gives an empty array. An item cannot contain a literal '|',
    /// because every pipe starts a new item. string.Split returns a new array on each call, so
    /// every row gets its own arrays.
    /// </summary>
    private static string[] Split(string value) =>
        value.Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    /// <summary>
    /// Built once, when the class is first used, and exposed through a get-only property, so the
    /// reference cannot be replaced afterwards. Rows keep the order written here: assets,
    /// derivatives, securities financing, then liabilities with the treaty rows last. The derived
    /// lists below filter on Domain rather than on this ordering. Nothing enforces uniqueness. The
    /// keys listed are distinct, but sample codes repeat: "A038" is on the callable and step-up
    /// callable rows and "A039" on the putable and subordinated rows. A lookup by sample can
    /// therefore match two rows.
    /// </summary>
    public static IReadOnlyList<ModelCoverageEntry> Entries { get; } =
    [
        // ASSETS
        E(ModelCoverageDomain.Asset, "Sovereign bond", "Domestic sovereign bond", "asset.sovereign.domestic", "A001", "Fixed coupons|Bullet principal|Local-currency curve|Issuer-group aggregation", "CIC 11|Sovereign spread treatment|Zero-factor concentration when eligible", "Sovereign bond|CicCode|ConcentrationTreatment"),
        E(ModelCoverageDomain.Asset, "Covered bond", "Qualifying covered bond", "asset.covered.qualifying", "A002", "Fixed or floating coupon|Cover-pool classification|Residual spread calibration", "CIC 26/27|Covered-bond spread|Covered-bond concentration threshold", "Covered bond|SpreadTreatment|ConcentrationTreatment"),
        E(ModelCoverageDomain.Asset, "Corporate bond", "Fixed-rate corporate bond", "asset.corporate.fixed", "A003", "Dated coupons|Bullet redemption|Rating/CQS|Z-spread calibration", "CIC 21|Rated spread SCR|Issuer-group concentration", "Corporate bond|ValuationSpread|CQS"),
        E(ModelCoverageDomain.Asset, "Corporate bond", "Floating-rate corporate bond", "asset.corporate.floating", "A018", "Floating reset|Margin|Rate sensitivity|Residual spread", "CIC 21|Rated spread SCR|Issuer-group concentration", "IsFloating|FloatingMargin|Corporate bond"),
        E(ModelCoverageDomain.Asset, "Infrastructure debt", "Qualifying infrastructure debt", "asset.infrastructure.debt", "A004", "Long-dated debt cashflows|Credit spread|Infrastructure classification", "Infrastructure spread treatment|CIC 21/29|Concentration", "Infrastructure debt|SpreadTreatment"),
        E(ModelCoverageDomain.Asset, "Inflation-linked gilt", "UK index-linked gilt", "asset.ilg.uk", "A010", "Reference-index lag|Index ratio|Indexed coupons|Principal floor", "CIC 11|Sovereign treatment|Interest/inflation risk", "Inflation-linked gilt|InflationIndexType|IndexationLagMonths"),
        E(ModelCoverageDomain.Asset, "Nominal gilt", "UK nominal gilt", "asset.gilt.nominal", "A011", "Semi-annual coupon dates|Bullet redemption|GBP curve", "CIC 11|Sovereign treatment|Zero-factor concentration when eligible", "Nominal gilt|MaturityDate"),
        E(ModelCoverageDomain.Asset, "US Treasury", "US nominal Treasury", "asset.treasury.us", "A012", "Semi-annual coupon|USD curve|FX translation", "CIC 11|Sovereign spread treatment|FX SCR", "US Treasury|Currency"),
        E(ModelCoverageDomain.Asset, "US TIPS", "US Treasury inflation-protected security", "asset.tips.us", "A013", "CPI-U lag|Inflation-adjusted principal|Maturity deflation floor", "CIC 11|Sovereign treatment|FX SCR", "US TIPS|InflationIndexType"),
        E(ModelCoverageDomain.Asset, "Cash / deposit", "Cash and current deposit", "asset.cash", "A009", "Immediate availability|FX translation|Counterparty identity", "CIC 71/72|Counterparty treatment|Concentration", "Cash / deposit|IssuerGroup"),
        E(ModelCoverageDomain.Asset, "Cash / deposit", "Term deposit / certificate of deposit", "asset.deposit.term", null, "Maturity receipt|Deposit rate|Early-realisation haircut", "CIC 72|Counterparty SCR|Concentration", "Cash / deposit|MaturityYears"),
        E(ModelCoverageDomain.Asset, "Equity", "Listed equity", "asset.equity.listed", "A006", "Observed market value|Equity stress|Liquidity realisation", "CIC 31|Type 1 equity|LTE eligible fraction|Concentration", "Equity|UseLongTermEquityTreatment|LongTermEquityEligibleFraction"),
        E(ModelCoverageDomain.Asset, "Equity", "Unlisted / strategic equity", "asset.equity.unlisted", "A027", "Observed value|Type 2 stress|Illiquidity assumptions", "CIC 32/39|Type 2 equity|Concentration", "Equity|CicCode|ConcentrationTreatment"),
        E(ModelCoverageDomain.Asset, "Equity", "Infrastructure equity", "asset.equity.infrastructure", "E_INFRA", "Observed value|Qualifying criteria|Listing", "ALVIRIO_EquityType 30%/36%|ICS infrastructure equity|BSCR type 3|LICAT permitted entity 30%", "Infrastructure|ALVIRIO_EquityType"),
        E(ModelCoverageDomain.Asset, "Property", "Direct commercial property", "asset.property.commercial", "A007", "Observed value|Property stress|Property type and use", "CIC 91|Property SCR|Single-property concentration", "Property|PropertyType|PropertyUse|ConcentrationTreatment"),
        E(ModelCoverageDomain.Asset, "Property", "Direct residential / own-use / other property", "asset.property.other", "A031", "Observed value|Property stress|Residential, land or own use", "CIC 91/92/93/95|Property SCR|Single-property concentration", "Property|PropertyType|PropertyUse|CicCode"),
        E(ModelCoverageDomain.Asset, "Direct loan / mortgage", "Residential mortgage", "asset.loan.residential", "A032", "Mortgage-style amortisation|CPR|Default/recovery|Collateral/LTV", "CIC 84|Mortgage spread|Concentration|Qualifying-mortgage assertion", "Residential mortgage|LoanSubtype|LoanCollateralValue"),
        E(ModelCoverageDomain.Asset, "Direct loan / mortgage", "Equity release mortgage", "asset.loan.equityrelease", "A109", "Roll-up|Mortality and care exits|No-negative-equity guarantee", "CIC 84|Spread plus property risk on the guarantee|Residential mortgage rows", "Equity release mortgage|EquityReleaseBorrowerAge"),
        E(ModelCoverageDomain.Asset, "Direct loan / mortgage", "Commercial mortgage / CRE loan", "asset.loan.cre", "A033", "Interest-only period|Floating floor/cap|CRE collateral|Default/recovery", "CIC 84|Loan spread|Property collateral|Concentration", "Commercial mortgage / CRE loan|LoanRateFloor|LoanRateCap"),
        E(ModelCoverageDomain.Asset, "Direct loan / mortgage", "Leveraged loan", "asset.loan.leveraged", "A034", "Floating rate|Floor/cap|Prepayment|Default/recovery", "CIC 85|Rated/unrated loan spread|Concentration", "Leveraged loan|LoanSubtype"),
        E(ModelCoverageDomain.Asset, "Direct loan / mortgage", "Direct lending", "asset.loan.direct", "A035", "Contractual amortisation|Prepayment|Collateral|Default/recovery", "CIC 85|Loan spread|Concentration", "Direct lending|LoanRepaymentType"),
        E(ModelCoverageDomain.Asset, "Direct loan / mortgage", "PIK direct loan", "asset.loan.pik", "A036", "Cash coupon|PIK capitalisation|Default/recovery", "CIC 85|Loan spread|Concentration", "LoanPikRate|Direct lending"),
        E(ModelCoverageDomain.Asset, "Direct loan / mortgage", "Policy loan", "asset.loan.policy", "A037", "Policy collateral|High recovery|Contractual repayment", "CIC 86|Loan spread|Policy-loan classification", "Policy loan|LoanSubtype"),
        E(ModelCoverageDomain.Asset, "Direct loan / mortgage", "Unsecured loan", "asset.loan.unsecured", null, "Bullet or amortising repayment|Default/recovery|No collateral", "CIC 81/89|Loan spread|Concentration", "Unsecured loan|LoanSubtype"),
        E(ModelCoverageDomain.Asset, "Direct loan / mortgage", "Securities-backed / collateral loan", "asset.loan.collateral", null, "Collateral value|LTV|Margin/floating terms|Default/recovery", "CIC 85|Collateral treatment|Concentration", "Collateral loan|LoanCollateralType"),
        E(ModelCoverageDomain.Asset, "Direct loan / mortgage", "Other secured / other loan", "asset.loan.other", null, "Configurable repayment|Collateral|Prepayment|Default/recovery", "CIC 89|Input-driven spread|Concentration", "Other loan|Other secured loan"),
        E(ModelCoverageDomain.Asset, "Securitisation tranche", "RMBS tranche", "asset.sec.rmbs", "A021", "Mortgage pool|CPR/default/recovery|PSA ramp by loan age|Monthly waterfall|Tranche attachment|Pro rata or shifting interest", "CIC 6x|Securitisation spread SCR|Look-through collateral", "RMBS|SecuritisationStructureId|InvestedTrancheId|PrincipalAllocation"),
        E(ModelCoverageDomain.Asset, "Securitisation tranche", "CMBS tranche", "asset.sec.cmbs", "A022", "CRE pool|Interest-only/bullet collateral|Recovery lag|Lockout/defeasance/yield maintenance/penalty points|Waterfall|Pro rata with sequential triggers", "CIC 6x|Securitisation spread SCR", "CMBS|SecuritisationSubCategory|PrepaymentProvisions"),
        E(ModelCoverageDomain.Asset, "Securitisation tranche", "Auto / consumer ABS tranche", "asset.sec.abs", "A023", "Amortising consumer pool|Prepayment|Default/recovery|Waterfall", "CIC 6x|Securitisation spread SCR", "Auto ABS|SecuritisationSubCategory"),
        E(ModelCoverageDomain.Asset, "Securitisation tranche", "CLO / leveraged-loan tranche", "asset.sec.clo", null, "Loan collateral|Default/recovery|Tranche waterfall|OC/IC coverage tests", "CIC 6x|Securitisation spread SCR", "CLO|SecuritisationSubCategory|OcTrigger|IcTrigger"),
        E(ModelCoverageDomain.Asset, "Securitisation tranche", "CFO / fund-interest tranche", "asset.sec.cfo", null, "Fund-interest collateral|NAV growth/distributions/capital calls|Sweep waterfall", "CIC 6x|Securitisation spread SCR|Non-STS", "CFO|SecuritisationSubCategory|DistributionRate|UnfundedCommitment"),
        E(ModelCoverageDomain.Asset, "Fund / CIU", "Debt fund", "asset.fund.debt", "A024", "NAV wrapper|Recursive/full look-through|Underlying fixed-income reuse", "CIC 42/44|CIU look-through|Underlying SCR", "Fund / CIU|FundId|LookThroughOnly"),
        E(ModelCoverageDomain.Asset, "Fund / CIU", "Equity fund / ETF", "asset.fund.equity", "A028", "NAV wrapper|Equity look-through|Liquidity terms", "CIC 41/44|Equity SCR through look-through", "Fund / CIU|FundId"),
        E(ModelCoverageDomain.Asset, "Fund / CIU", "Mixed / fund-of-funds", "asset.fund.mixed", "A030", "Recursive holdings|Allocation fallback|Cycle controls", "CIC 41/49|Recursive look-through", "Fund Holdings|Fund Allocations"),
        E(ModelCoverageDomain.Asset, "Fund / CIU", "Real-estate fund", "asset.fund.realassets", "A062", "Fund wrapper|Property allocation|Liquidity terms", "CIC 45|Property look-through", "Fund / CIU|Fund Allocations"),
        E(ModelCoverageDomain.Asset, "Fund / CIU", "Infrastructure fund", "asset.fund.infrastructure", "A104", "Infrastructure equity and debt allocation|Fund-level qualifying assertion", "CIC 48|Qualifying infrastructure 30% at fund level (Q&A 1162)|Infrastructure rows by regime", "Infrastructure Fund|ALVIRIO_EquityType"),
        E(ModelCoverageDomain.Asset, "Fund / CIU", "Residential mortgage fund", "asset.fund.mortgage.residential", "A106", "Mortgage allocation|Loan to value|Qualifying assertion", "CIC 42|Type 2 counterparty default through look-through|NAIC Schedule BA mortgages 0.68%", "Residential Mortgage Fund|LoanToValue"),
        E(ModelCoverageDomain.Asset, "Fund / CIU", "Commercial mortgage fund", "asset.fund.mortgage.commercial", "A107", "Mortgage allocation|Loan to value", "CIC 42|Spread risk on the loans|NAIC Schedule BA mortgages 1.75%", "Commercial Mortgage Fund|LoanToValue"),
        E(ModelCoverageDomain.Asset, "Fund / CIU", "Private credit fund", "asset.fund.privatecredit", "A108", "Loan allocation|Unrated loans|NAV", "CIC 42|Loans through look-through|NAIC Schedule BA fixed income at its designation (30% without)", "Private Credit Fund|Fund Allocations"),
        E(ModelCoverageDomain.Asset, "Fund / CIU", "Commodity mutual fund", "asset.fund.commodity.mutual", "A111", "NAV|Commodity futures and collateral", "CIC 46|Type 2 through look-through|C-ROSS commodity funds 0.23", "Commodity Fund|Fund Allocations"),
        E(ModelCoverageDomain.Asset, "Fund / CIU", "Fund without look-through", "asset.fund.opaque", "A112", "NAV only|No holdings or allocations", "CIC 46|Type 2 equity (Art 168(3))|Each regime's no-look-through row", "Funds|FundType"),
        E(ModelCoverageDomain.Asset, "Fund / CIU", "Hedge / alternative fund", "asset.fund.hedge", "A054", "Opaque or allocation look-through|NAV|Notice/lock-up", "CIC 46/49|Type 2 proxy when opaque", "Hedge|Fund / CIU"),
        E(ModelCoverageDomain.Asset, "Fund / CIU", "Private-equity fund", "asset.fund.pe", "A055", "NAV|Allocation/look-through|Illiquidity", "CIC 47|Type 2 equity through look-through", "Private equity fund|Fund / CIU"),
        E(ModelCoverageDomain.Asset, "Fund / CIU", "Commodity ETF", "asset.fund.commodity", "A056", "NAV|Commodity allocation|Exchange-traded wrapper", "CIC 46|Type 2 through look-through|NAIC common stock", "ETF|Commodity"),
        E(ModelCoverageDomain.Asset, "Fund / CIU", "ILS fund", "asset.fund.ils", "A058", "Recursive ILS holdings|Trigger-risk transmission|NAV", "CIU look-through|Market plus underwriting catastrophe risk", "ILS fund|Fund Holdings"),
        E(ModelCoverageDomain.Asset, "Structured / optional fixed income", "Callable bond", "asset.structured.callable", "A038", "Issuer call|Backward induction|Scenario-dependent redemption", "Bond CIC|Spread SCR|Interest optionality", "Callable bond|StructuredOptionType"),
        E(ModelCoverageDomain.Asset, "Structured / optional fixed income", "Putable bond", "asset.structured.putable", "A039", "Investor put|Backward induction|Put price/frequency", "Bond CIC|Spread SCR|Interest optionality", "Putable bond|StructuredOptionType"),
        E(ModelCoverageDomain.Asset, "Structured / optional fixed income", "Step-up callable bond", "asset.structured.stepup", "A038", "Coupon step-up|Issuer call|Scenario redemption", "Bond CIC|Spread SCR", "Step-up callable bond|StructuredStepUpRate"),
        E(ModelCoverageDomain.Asset, "Structured / optional fixed income", "PIK bond", "asset.structured.pik", "A040", "PIK capitalisation|Principal growth|Residual spread", "Bond CIC|Spread SCR", "PIK bond|StructuredPikRate"),
        E(ModelCoverageDomain.Asset, "Structured / optional fixed income", "Perpetual / hybrid callable bond", "asset.structured.perpetual", "A041", "Projection horizon|Perpetual coupons|Issuer call", "CIC 25|Hybrid/subordinated spread", "StructuredIsPerpetual|StructuredProjectionHorizonYears"),
        E(ModelCoverageDomain.Asset, "Structured / optional fixed income", "Subordinated / hybrid bond", "asset.structured.subordinated", "A039", "Seniority|Optional redemption|Long duration", "CIC 25/28|Subordinated spread", "StructuredSeniority|Subordinated bond"),
        E(ModelCoverageDomain.Asset, "Structured / optional fixed income", "Convertible bond", "asset.structured.convertible", "A042", "Straight debt|Equity conversion option|Delta-equivalent exposure", "CIC 22|Spread plus equity SCR", "Convertible bond|StructuredConversionRatio"),
        E(ModelCoverageDomain.Asset, "Structured / optional fixed income", "Capital-protected equity-linked note", "asset.structured.equitylinked", "A043", "Principal protection|Participation|Cap/call spread|Delta", "CIC 51|Equity underlying SCR|Issuer spread", "Capital-protected equity-linked note|StructuredParticipationRate"),
        E(ModelCoverageDomain.Asset, "Structured / optional fixed income", "Credit-linked note", "asset.structured.cln", "A044", "Reference default|Recovery|Loss participation|Residual spread", "CIC 54|Issuer spread plus reference credit", "Credit-linked note|StructuredReferenceAnnualDefaultRate"),
        E(ModelCoverageDomain.Asset, "Structured / optional fixed income", "Other structured note", "asset.structured.other", null, "Manual underlying delta|Configurable optional terms", "CIC 51-59|Input-driven underlying SCR", "Other structured note|StructuredUnderlyingDeltaExposureOverride"),
        E(ModelCoverageDomain.Asset, "Alternative / ILS", "Catastrophe bond", "asset.alt.catbond", "A046", "Coupon/principal cashflows|Trigger probability|Loss severity|Settlement lag", "CIC 57/67|Interest/spread plus catastrophe SCR", "Catastrophe bond|AlternativeAnnualTriggerProbability"),
        E(ModelCoverageDomain.Asset, "Alternative / ILS", "Parametric / industry-loss ILS", "asset.alt.ils", "A047", "Trigger type|Peril/region|Expected impairment", "CIC 57|Underwriting catastrophe module", "AlternativeTriggerType|AlternativeCatastropheModule"),
        E(ModelCoverageDomain.Asset, "Alternative / ILS", "Mortality / longevity ILS", "asset.alt.biometric", "A048", "Biometric trigger|Expected principal loss|Life module mapping", "CIC 58/68|Mortality/longevity catastrophe risk", "Mortality trigger|Longevity trigger"),
        E(ModelCoverageDomain.Asset, "Alternative / ILS", "Direct private equity", "asset.alt.pe", "A049", "Observed NAV|Illiquidity|Type 2 stress|Disposal haircut", "CIC XL31/39|Type 2 equity|Concentration", "Direct private equity|AlternativeSubtype"),
        E(ModelCoverageDomain.Asset, "Alternative / ILS", "Opaque hedge fund / managed account", "asset.alt.hedge", "A050", "Observed NAV|Leverage/liquidity metadata|Type 2 proxy", "CIC 46/49|Type 2 equity proxy", "Hedge fund|AlternativeLeverageRatio"),
        E(ModelCoverageDomain.Asset, "Alternative / ILS", "Direct commodity / commodity-linked security", "asset.alt.commodity", "A051", "Spot/NAV exposure|Liquidity realisation|Configured stress", "CIC 09; ETC 56/66|Type 2 or structured-note treatment", "Commodity|AlternativeSubtype"),
        E(ModelCoverageDomain.Asset, "Alternative / ILS", "Other opaque alternative", "asset.alt.other", "A053", "Observed NAV|Manual risk description|Liquidity assumptions", "Type 2/input-driven SCR|Concentration", "Other opaque alternative|AlternativeUnderlyingRiskDescription"),
        E(ModelCoverageDomain.Asset, "Alternative / ILS", "Sidecar / collateralised reinsurance", "asset.alt.sidecar", "A113", "Partnership wrapper|Peril|Expected loss", "CIC 67|Spread plus catastrophe SCR|HK and SAM equity proxy for sidecars", "Other insurance-linked security|AlternativeWrapperType"),
        E(ModelCoverageDomain.Asset, "Other asset", "Other balance-sheet asset", "asset.other", "A059", "Observed value|Currency|Manual liquidity/risk classification", "CIC 99|Manual-review SCR coverage", "Other asset|ScrCoverageStatus"),

        // Standalone derivatives
        E(ModelCoverageDomain.Derivative, "Derivative", "FX forward", "derivative.fxforward", null, "Two-currency settlement|Forward FX|Signed MTM", "CIC E|FX SCR|Counterparty", "FX forward|DerivativeInput"),
        E(ModelCoverageDomain.Derivative, "Derivative", "Interest-rate swap", "derivative.irs", null, "Fixed/floating legs|Curve revaluation", "CIC D|Interest-rate SCR|Counterparty", "Interest rate swap|DerivativeInput"),
        E(ModelCoverageDomain.Derivative, "Derivative", "Inflation swap", "derivative.inflation", null, "Inflation leg|Nominal leg|Index curve", "CIC D|Interest/inflation risk|Counterparty", "Inflation swap|DerivativeInput"),
        E(ModelCoverageDomain.Derivative, "Derivative", "Cross-currency swap", "derivative.xccy", null, "Two currencies|Interest legs|Principal exchanges", "CIC D|Interest plus FX SCR|Counterparty", "Cross-currency swap|DerivativeInput"),
        E(ModelCoverageDomain.Derivative, "Derivative", "Single-name CDS", "derivative.cds", null, "Premium/protection legs|Default probability|Recovery", "CIC F|Spread/credit derivative|Counterparty", "Single-name CDS|DerivativeInput"),
        E(ModelCoverageDomain.Derivative, "Derivative", "CDS index", "derivative.cdsindex", null, "Constituent-weighted credit|Index premium/protection", "CIC F|Credit derivative|Counterparty", "CDS index|CDS Constituents"),
        E(ModelCoverageDomain.Derivative, "Derivative", "Forward-rate agreement", "derivative.fra", "D008", "Forward settlement|Cash-settlement discounting", "CIC E|Interest-rate SCR|Counterparty", "Forward Rate Agreement|FRA"),
        E(ModelCoverageDomain.Derivative, "Derivative", "Interest-rate future", "derivative.future.rate", "D009", "Quoted futures price|Long/short multiplier|Daily margin metadata", "CIC A|Interest-rate SCR", "Interest-rate future|BroaderDerivativeTermsInput"),
        E(ModelCoverageDomain.Derivative, "Derivative", "Bond future", "derivative.future.bond", "D010", "Duration/convexity response|Carry|Long/short", "CIC A|Interest plus spread risk", "Bond future|BondUnderlyingDuration"),
        E(ModelCoverageDomain.Derivative, "Derivative", "Equity-index future", "derivative.future.equity", "D011", "Cost of carry|Signed equity hedge", "CIC A|Equity SCR mitigation", "Equity-index future|UnderlyingRiskType"),
        E(ModelCoverageDomain.Derivative, "Derivative", "FX future", "derivative.future.fx", "D012", "Domestic/foreign carry|Two-currency delta", "CIC A|FX SCR", "FX future|UnderlyingCurrency"),
        E(ModelCoverageDomain.Derivative, "Derivative", "European call option", "derivative.option.call", "D014", "Black-Scholes/Garman-Kohlhagen|Delta/gamma/vega", "CIC B|Underlying market SCR|Counterparty", "Call option|OptionMetrics"),
        E(ModelCoverageDomain.Derivative, "Derivative", "European put option", "derivative.option.put", "D013", "Black-Scholes/Garman-Kohlhagen|Protective delta", "CIC C|Underlying market SCR mitigation", "Put option|OptionMetrics"),
        E(ModelCoverageDomain.Derivative, "Derivative", "Payer swaption", "derivative.swaption.payer", "D015", "Forward swap rate|Annuity|Black-76", "CIC B|Interest-rate SCR", "Payer swaption|Black76"),
        E(ModelCoverageDomain.Derivative, "Derivative", "Receiver swaption", "derivative.swaption.receiver", "D016", "Forward swap rate|Annuity|Black-76", "CIC C|Interest-rate SCR", "Receiver swaption|Black76"),
        E(ModelCoverageDomain.Derivative, "Derivative", "Total-return swap", "derivative.trs", "D017", "Underlying total return|Periodic financing leg", "CIC D|Underlying market SCR|Counterparty", "Total-return swap|ExpectedPriceReturn"),

        // Securities financing
        E(ModelCoverageDomain.SecuritiesFinancing, "Securities financing", "Repo", "sft.repo", "SFT001", "Cash borrowing|Financing interest|Posted/received collateral|Margin", "Type 1/2 by regime/date|Collateral/netting LGD|Interest/FX", "Repo|SecuritiesFinancingTransactionInput"),
        E(ModelCoverageDomain.SecuritiesFinancing, "Securities financing", "Reverse repo", "sft.reverse_repo", "SFT002", "Cash lending|Financing receivable|Collateral return", "Type 1/2|Collateral/netting LGD", "Reverse repo|SecuritiesFinancingTransactionInput"),
        E(ModelCoverageDomain.SecuritiesFinancing, "Securities financing", "Securities lending", "sft.sec_lending", "SFT003", "Security return|Lending fee|Cash/non-cash collateral|Rebate", "Type 1/2|Collateral eligibility|Counterparty", "Securities lending|LendingFeeRate"),
        E(ModelCoverageDomain.SecuritiesFinancing, "Securities financing", "Securities borrowing", "sft.sec_borrowing", "SFT005", "Borrowing fee|Posted collateral|Return receivable", "Type 1/2|Counterparty", "Securities borrowing|Borrowing"),
        E(ModelCoverageDomain.SecuritiesFinancing, "Securities financing", "Buy-sell back", "sft.buy_sell_back", "SFT006", "Repo-like cash lending|Contractual repurchase", "Type 1/2|Collateral/netting", "Buy-sell back|TransactionType"),
        E(ModelCoverageDomain.SecuritiesFinancing, "Securities financing", "Sell-buy back", "sft.sell_buy_back", "SFT007", "Repo-like cash borrowing|Contractual repurchase", "Type 1/2|Collateral/netting", "Sell-buy back|TransactionType"),

        // Liabilities and reinsurance
        E(ModelCoverageDomain.Liability, "Life liability", "Immediate annuity", "liability.annuity.immediate", "L101", "Guaranteed benefits|Mortality|Longevity improvement|Expenses|Longevity reinsurance", "Life longevity/mortality/expense|Counterparty|Risk margin", "Immediate annuity|ProductArchetype"),
        E(ModelCoverageDomain.Liability, "Life liability", "Deferred annuity", "liability.annuity.deferred", "L102", "Deferral|Future premiums|Contract boundary|Lapse/surrender|Post-deferral benefits", "Life longevity/mortality/lapse/expense|Risk margin", "Deferred annuity|DeferralYears"),
        E(ModelCoverageDomain.Liability, "Life liability", "Term protection", "liability.protection.term", "L103", "Premiums|Mortality benefits|Expenses|Lapse|Quota-share reinsurance", "Life mortality/lapse/expense/catastrophe|Counterparty", "Term protection|MortalityRate"),
        E(ModelCoverageDomain.Liability, "Life liability", "Whole-life / protection", "liability.protection.wholelife", "L104", "Long-duration mortality benefits|Premiums|Expenses|Surrender", "Life mortality/lapse/expense/catastrophe|Risk margin", "Whole-life / protection|ProductArchetype"),
        E(ModelCoverageDomain.Liability, "Life liability", "Participating savings", "liability.savings.participating", "L105", "Guaranteed/discretionary benefits|Premiums|Surrender|Options/guarantees", "Life lapse/expense|Market interaction|Risk margin", "Participating savings|DiscretionaryBenefitRate"),
        E(ModelCoverageDomain.Liability, "Life liability", "Unit-linked business", "liability.savings.unitlinked", "L106", "Fund value|Charges|Premiums|Expenses|Lapse/surrender", "Life lapse/expense|Market interaction|Risk margin", "Unit-linked business|UnitLinkedFundValuePerPolicy"),
        E(ModelCoverageDomain.Liability, "Health liability", "Health / disability", "liability.health.disability", "L107", "Morbidity incidence|Recovery|Disability income|Premiums|XoL reinsurance", "Health morbidity/lapse/expense/catastrophe|Counterparty", "Health / disability|MorbidityIncidenceRate"),
        E(ModelCoverageDomain.Liability, "Non-life liability", "Non-life premium provision", "liability.nonlife.premium", "L108", "Unearned exposure|Premium provision|Proportional reinsurance", "Non-life premium risk|Catastrophe|Counterparty", "Non-life premium provision|NonLifePremiumProvision"),
        E(ModelCoverageDomain.Liability, "Non-life liability", "Non-life claims provision", "liability.nonlife.claims", "L109", "Claims runoff|XoL/cat recoveries|Reinstatement|Default/timing", "Non-life reserve/catastrophe|Counterparty|Risk margin", "Non-life claims provision|NonLifeClaimsProvision"),
        E(ModelCoverageDomain.Liability, "Reinsurance treaty", "None", "liability.treaty.none", null, "Gross equals net before other adjustments", "No reinsurance counterparty charge", "ReinsuranceTreatyType|None"),
        E(ModelCoverageDomain.Liability, "Reinsurance treaty", "Quota share", "liability.treaty.quota", null, "Proportional ceded recovery|Reinsurance premium", "Counterparty default|Gross/ceded/net", "Quota share|CededShare"),
        E(ModelCoverageDomain.Liability, "Reinsurance treaty", "Surplus", "liability.treaty.surplus", null, "Proportional retention/recovery", "Counterparty default|Gross/ceded/net", "Surplus|CededShare"),
        E(ModelCoverageDomain.Liability, "Reinsurance treaty", "Excess of loss", "liability.treaty.xol", null, "Attachment|Limit|Recovery probability|Lag", "Counterparty default|Underwriting interaction", "Excess of loss|Attachment|TreatyLimit"),
        E(ModelCoverageDomain.Liability, "Reinsurance treaty", "Stop loss", "liability.treaty.stoploss", null, "Aggregate attachment|Limit|Recovery probability", "Counterparty default|Underwriting interaction", "Stop loss|ReinsuranceTreatyType"),
        E(ModelCoverageDomain.Liability, "Reinsurance treaty", "Catastrophe XL", "liability.treaty.catxl", null, "Attachment|Limit|Reinstatement capacity/premium|Lag", "Catastrophe mitigation|Counterparty default", "Catastrophe XL|ReinstatementCount"),
        E(ModelCoverageDomain.Liability, "Reinsurance treaty", "Longevity reinsurance / swap", "liability.treaty.longevity", null, "Longevity-benefit share|Recovery timing", "Life longevity mitigation|Counterparty", "Longevity reinsurance / swap|CededShare"),
        E(ModelCoverageDomain.Liability, "Reinsurance treaty", "Facultative / other", "liability.treaty.other", null, "Configurable ceded share or attachment/limit", "Input-driven mitigation|Counterparty", "Facultative|Other treaty")
    ];

    /// <summary>
    /// Static initializers run in textual order, so this must stay below Entries; placed above, it
    /// would read a null Entries, Where would throw and type initialization would fail. It keeps
    /// the asset rows, takes each family name, and removes repeats using case-sensitive ordinal
    /// comparison. It then sorts the names by raw character code. The 64 asset rows collapse to 17
    /// names. For example, "US TIPS" sorts before "US Treasury" because after the shared "US T",
    /// 'I' (73) is below 'r' (114). Names differing only in case or spacing would count as separate
    /// families.
    /// </summary>
    public static IReadOnlyList<string> AssetFamilies { get; } =
        Entries.Where(x => x.Domain == ModelCoverageDomain.Asset).Select(x => x.Family).Distinct(StringComparer.Ordinal)
            .OrderBy(x => x, StringComparer.Ordinal).ToArray();

    /// <summary>
    /// Same pipeline as AssetFamilies, applied to Subtype for rows whose Domain is Liability. That
    /// includes the reinsurance treaty rows, so names such as "None", "Quota share" and
    /// "Catastrophe XL" sit beside product subtypes like "Immediate annuity". Ordinal sorting
    /// compares character codes: "Non-life claims provision" and "Non-life premium provision" both
    /// precede "None" because '-' (45) is below 'e' (101) at the fourth character. The 17 liability
    /// rows currently give 17 names, since no subtype repeats; a repeated subtype would appear
    /// once. Like AssetFamilies, this must stay below Entries.
    /// </summary>
    public static IReadOnlyList<string> LiabilitySubtypes { get; } =
        Entries.Where(x => x.Domain == ModelCoverageDomain.Liability).Select(x => x.Subtype).Distinct(StringComparer.Ordinal)
            .OrderBy(x => x, StringComparer.Ordinal).ToArray();
}
