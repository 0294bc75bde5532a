/*
 * Holds the result shapes for capital, risk margin and operational risk breakdowns, and sorts
 * assets and funds into investment kinds. Of classifies a single asset from its flags and asset
 * class. OfAllocation and NormalizeFundType classify free-text labels by splitting them into
 * lowercase words and testing rules in a fixed order, so the first rule that matches wins.
 * FundKind and FundKindFromLookThrough use a fund's declared type when it maps to a kind.
 * Otherwise they pick the kind that holds at least FundKindShare of the fund's positive weight or
 * value, and return an empty string when none does.
 */
using System.Text;

namespace MimeNo.Models;

/// <summary>
/// One line of a capital breakdown: an exposure, its values under the base, up, down and stress
/// cases, the resulting capital, and the rule and note that explain it.
/// </summary>
public sealed class ScrDetailRow
{
    public string Item { get; set; } = string.Empty;
    public string Category { get; set; } = string.Empty;
    public double Exposure { get; set; }
    public double Base { get; set; }
    public double Up { get; set; }
    public double Down { get; set; }
    public double Stress { get; set; }
    public double Capital { get; set; }
    public string Rule { get; set; } = string.Empty;
    public string Note { get; set; } = string.Empty;
}

/// <summary>
/// A labelled row of numbers for a matrix. Nothing here checks that Values has as many entries as
/// any header list it is shown with.
/// </summary>
public sealed class MatrixRow
{
    public string Label { get; set; } = string.Empty;
    public List<double> Values { get; set; } = new();
}

/// <summary>
/// Carries the drill-down for one capital figure: its amount and formula, the detail rows, and the
/// correlation and contribution matrices with their shared headers.
/// </summary>
public sealed class ScrInvestigation
{
    public string ActiveScenario { get; set; } = "Base";
    public string ActiveKeyRateBucket { get; set; } = string.Empty;
    /// <summary>
    /// Adds the bucket only when the scenario is a key-rate one and a bucket is set. For example,
    /// scenario "S" with bucket "5Y" gives "S / 5Y" if IsKeyRate("S") is true; a blank bucket or a
    /// non-key-rate scenario gives just "S".
    /// </summary>
    public string ActiveScenarioLabel => CashflowScenarios.IsKeyRate(ActiveScenario) && !string.IsNullOrWhiteSpace(ActiveKeyRateBucket)
        ? ActiveScenario + " / " + ActiveKeyRateBucket
        : ActiveScenario;
    public string Key { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public double Amount { get; set; }
    public string Formula { get; set; } = string.Empty;
    public string Note { get; set; } = string.Empty;
    public List<ScrDetailRow> Rows { get; set; } = new();
    public List<string> MatrixHeaders { get; set; } = new();
    public List<MatrixRow> CorrelationMatrix { get; set; } = new();
    public List<MatrixRow> ContributionMatrix { get; set; } = new();
}

public static partial class InvestmentKinds
{
    /// <summary>
    /// The kind names are display strings. IsLoan, IsDebt and the other predicates compare them
    /// exactly with case-sensitive constant patterns, so only values produced by the methods below
    /// match reliably.
    /// </summary>
    public const string Equity = "Equity";
    public const string InfrastructureEquity = "Infrastructure equity";
    public const string InfrastructureDebt = "Infrastructure debt";
    public const string ResidentialMortgage = "Residential mortgage";
    public const string CommercialMortgage = "Commercial mortgage";
    public const string EquityReleaseMortgage = "Equity release mortgage";
    public const string PrivateCredit = "Private credit";
    public const string PolicyLoan = "Policy loan";
    public const string HedgeFund = "Hedge fund";
    public const string PrivateEquity = "Private equity";
    public const string Commodity = "Commodity";
    public const string CatastropheBond = "Catastrophe bond";
    public const string OtherInsuranceLinked = "Other insurance-linked security";
    public const string OtherAlternative = "Other alternative";
    public const string Property = "Property";
    public const string Bond = "Bond";
    public const string Securitisation = "Securitisation";
    public const string Cash = "Cash";
    public const string Other = "Other";
    /// <summary>
    /// Fund type names are a separate vocabulary from investment kinds; OfFundType turns one into
    /// the other.
    /// </summary>
    public const string InfrastructureFund = "Infrastructure Fund";
    public const string HedgeFundType = "Hedge / Alternative Fund";
    public const string PrivateEquityFund = "Private Equity Fund";
    public const string PrivateCreditFund = "Private Credit Fund";
    public const string ResidentialMortgageFund = "Residential Mortgage Fund";
    public const string CommercialMortgageFund = "Commercial Mortgage Fund";
    public const string CommodityFund = "Commodity Fund";
    public const string IlsFund = "ILS Fund";
    /// <summary>
    /// A fund is given a single kind only when that kind holds at least this share of its positive
    /// total. A 70/30 split therefore yields no kind.
    /// </summary>
    public const double FundKindShare = 0.80;

    public static bool IsLoan(string kind) => kind is ResidentialMortgage or CommercialMortgage or EquityReleaseMortgage or PrivateCredit or PolicyLoan;
    public static bool IsMortgage(string kind) => kind is ResidentialMortgage or CommercialMortgage or EquityReleaseMortgage;
    public static bool IsInsuranceLinked(string kind) => kind is CatastropheBond or OtherInsuranceLinked;
    public static bool IsOtherEquityLike(string kind) => kind is HedgeFund or PrivateEquity or Commodity or OtherAlternative;
    /// <summary>
    /// Debt covers bonds, infrastructure debt, securitisations, every loan kind and both
    /// insurance-linked kinds.
    /// </summary>
    public static bool IsDebt(string kind) => kind is Bond or InfrastructureDebt or Securitisation || IsLoan(kind) || IsInsuranceLinked(kind);

    /// <summary>
    /// The checks run in order of precedence: the alternative/ILS flag, then the loan/mortgage
    /// flag, then the asset class text, then the securitisation flag, then the fixed-income test.
    /// An asset flagged as both alternative and loan is therefore classified by its alternative
    /// subtype.
    /// </summary>
    public static string Of(AssetInput asset)
    {
        ArgumentNullException.ThrowIfNull(asset);
        // The subtype is trimmed and upper-cased before matching. A null, blank or unrecognised
        // subtype becomes OtherAlternative.
        if (asset.IsAlternativeIls)
            return (asset.AlternativeSubtype ?? string.Empty).Trim().ToUpperInvariant() switch
            {
                "CATASTROPHE BOND / ILS" => CatastropheBond,
                "OTHER INSURANCE-LINKED SECURITY" => OtherInsuranceLinked,
                "DIRECT PRIVATE EQUITY / CO-INVESTMENT" => PrivateEquity,
                "OPAQUE HEDGE / ALTERNATIVE HOLDING" => HedgeFund,
                "DIRECT COMMODITY EXPOSURE" or "COMMODITY-LINKED SECURITY / ETC" => Commodity,
                _ => OtherAlternative
            };
        if (asset.IsDirectLoanMortgage)
            return OfLoanSubtype(asset.LoanSubtype);
        // The asset class is compared case-insensitively, so "equity" and "EQUITY" both reach the
        // Equity branch.
        string assetClass = (asset.AssetClass ?? string.Empty).Trim();
        if (assetClass.Equals(Equity, StringComparison.OrdinalIgnoreCase))
            return IsInfrastructureEquity(asset) ? InfrastructureEquity : Equity;
        if (assetClass.Equals(InfrastructureDebt, StringComparison.OrdinalIgnoreCase))
            return InfrastructureDebt;
        if (assetClass.Equals(Property, StringComparison.OrdinalIgnoreCase))
            return Property;
        if (assetClass.Equals("Cash / deposit", StringComparison.OrdinalIgnoreCase))
            return Cash;
        // The securitisation flag is consulted only after the equity, infrastructure debt,
        // property and cash classes have been ruled out.
        if (asset.IsSecuritisation)
            return Securitisation;
        // Anything that is not a recognised fixed-income class ends as Other.
        return InputCatalog.IsFixedIncomeAsset(assetClass) ? Bond : Other;
    }

    /// <summary>
    /// Mezzanine and development loans count as commercial mortgages. A null, blank or unrecognised
    /// subtype falls back to PrivateCredit.
    /// </summary>
    public static string OfLoanSubtype(string? subtype) => (subtype ?? string.Empty).Trim().ToUpperInvariant() switch
    {
        "RESIDENTIAL MORTGAGE" => ResidentialMortgage,
        "COMMERCIAL MORTGAGE / CRE LOAN" or "REAL ESTATE MEZZANINE LOAN" or "DEVELOPMENT / CONSTRUCTION LOAN" => CommercialMortgage,
        "EQUITY RELEASE MORTGAGE" => EquityReleaseMortgage,
        "POLICY LOAN" => PolicyLoan,
        _ => PrivateCredit
    };

    /// <summary>
    /// True for the two infrastructure equity types after normalisation, or when "infrastructure"
    /// appears as a whole word in the name. "Infrastructures" does not match, because matching is
    /// by whole word.
    /// </summary>
    public static bool IsInfrastructureEquity(AssetInput asset)
    {
        string alvirioType = AlvirioEquityTypes.Normalize(asset.AlvirioEquityType);
        return alvirioType is "Qualifying infrastructure" or "Infrastructure corporate"
            || HasWord(Words(asset.Name), "infrastructure");
    }

    /// <summary>
    /// Classifies a free-text allocation label by keyword rules in a fixed order. For example,
    /// "Residential mortgage-backed (RMBS)" yields the words residential, mortgage, backed and
    /// rmbs. The securitisation rule sees "rmbs" before the residential mortgage rule runs, so the
    /// result is Securitisation.
    /// </summary>
    public static string OfAllocation(string? assetClass, string? fundType = null)
    {
        IReadOnlyList<string> words = Words(assetClass);
        string fundKind = NormalizeFundType(fundType);
        // A null, blank or punctuation-only label has no words and becomes Other.
        if (words.Count == 0)
            return Other;
        // These exact catalogue labels, matched ignoring case and outer spaces, are handled before
        // any keyword rule. For a direct loan label the fund type alone picks the mortgage kind.
        switch ((assetClass ?? string.Empty).Trim().ToUpperInvariant())
        {
            case "ALTERNATIVE / ILS":
                return OtherAlternative;
            case "DIRECT LOAN / MORTGAGE":
                return fundKind == ResidentialMortgageFund ? ResidentialMortgage
                     : fundKind == CommercialMortgageFund ? CommercialMortgage
                     : PrivateCredit;
            case "STRUCTURED / OPTIONAL FIXED INCOME":
                return Bond;
            case "SECURITISATION TRANCHE":
                return Securitisation;
            case "OTHER ASSET":
                return Other;
            case "FUND / CIU":
                return Other;
        }
        // Two-word phrases must be adjacent and in this order. "equity release" matches; "release
        // of equity" does not.
        if (Has(words, "equity", "release") || Has(words, "lifetime", "mortgage") || Has(words, "lifetime", "mortgages") || Has(words, "reverse", "mortgage") || Has(words, "reverse", "mortgages"))
            return EquityReleaseMortgage;
        if (HasAny(words, "rmbs", "cmbs", "mbs", "abs", "clo", "clos", "cdo", "securitisation", "securitization", "securitisations", "securitised", "tranche", "tranches"))
            return Securitisation;
        // Any insurance-linked word lands here. Mortality, longevity, sidecar or collateralised
        // wording makes it OtherInsuranceLinked; anything else, such as "cat bond", is
        // CatastropheBond.
        if (HasAny(words, "catastrophe", "cat", "ils") || Has(words, "insurance", "linked") || HasAny(words, "reinsurance", "sidecar", "sidecars"))
            return HasAny(words, "mortality", "longevity", "sidecar", "sidecars", "collateralised", "collateralized") ? OtherInsuranceLinked : CatastropheBond;
        if (HasAny(words, "mortality", "longevity"))
            return OtherInsuranceLinked;
        bool isMortgage = HasAny(words, "mortgage", "mortgages");
        // "residential" alone is not enough; a mortgage or loan word must also appear.
        if (HasWord(words, "residential") && (isMortgage || HasAny(words, "loan", "loans")))
            return ResidentialMortgage;
        if ((HasWord(words, "commercial") || HasWord(words, "cre")) && (isMortgage || HasAny(words, "loan", "loans", "cre")))
            return CommercialMortgage;
        // Infrastructure wins over the later loan and equity rules. "infrastructure bonds" gives
        // InfrastructureDebt, while "infrastructure fund" gives InfrastructureEquity.
        if (HasWord(words, "infrastructure"))
            return HasAny(words, "debt", "bond", "bonds", "loan", "loans", "credit") ? InfrastructureDebt : InfrastructureEquity;
        // A generic mortgage or loan falls to the fund type. For example, "mortgage loans" with no
        // fund type gives CommercialMortgage, and "loans" under a Residential Mortgage Fund gives
        // ResidentialMortgage. Any label containing "policy" skips this branch; "policy loans"
        // then matches no later rule and ends as Other.
        if (isMortgage || (HasAny(words, "loan", "loans") && !HasAny(words, "policy")))
            return fundKind == ResidentialMortgageFund ? ResidentialMortgage
                 : isMortgage || fundKind == CommercialMortgageFund ? CommercialMortgage
                 : PrivateCredit;
        if (Has(words, "private", "credit") || Has(words, "direct", "lending") || HasAny(words, "unitranche", "mezzanine"))
            return PrivateCredit;
        if (HasWord(words, "hedge"))
            return HedgeFund;
        if (Has(words, "private", "equity") || HasAny(words, "buyout", "buyouts", "venture"))
            return PrivateEquity;
        if (HasAny(words, "commodity", "commodities", "gold", "silver", "platinum", "oil", "metals"))
            return Commodity;
        // Property is tested only after the mortgage rules, so "commercial real estate loans" has
        // already become CommercialMortgage.
        if (HasAny(words, "property", "properties", "reit", "reits") || Has(words, "real", "estate"))
            return Property;
        if (HasAny(words, "cash", "deposit", "deposits") || Has(words, "money", "market"))
            return Cash;
        if (HasAny(words, "alternative", "alternatives"))
            return OtherAlternative;
        // Plain equity words are tested after private equity, equity release and the alternatives
        // rule, so only unqualified equity reaches this point.
        if (HasAny(words, "equity", "equities", "shares", "stocks", "stock"))
            return Equity;
        // "income" lets "fixed income" labels become Bond; this rule comes last, so "private
        // credit" has already been taken.
        if (HasAny(words, "bond", "bonds", "debt", "credit", "gilt", "gilts", "treasury", "treasuries", "sovereign", "income", "notes"))
            return Bond;
        return Other;
    }

    /// <summary>
    /// A blank value gives an empty string. An exact, case-insensitive match against the catalogue
    /// returns the catalogue spelling. Otherwise keyword rules run in order; for example, "home
    /// loan fund" matches the "home loan" phrase and gives ResidentialMortgageFund. Infrastructure
    /// is tested first, so "infrastructure debt fund" gives InfrastructureFund.
    /// </summary>
    public static string NormalizeFundType(string? fundType)
    {
        string value = (fundType ?? string.Empty).Trim();
        if (value.Length == 0)
            return string.Empty;
        string? canonical = InputCatalog.FundTypes.FirstOrDefault(x => x.Equals(value, StringComparison.OrdinalIgnoreCase));
        if (canonical is not null)
            return canonical;
        IReadOnlyList<string> words = Words(value);
        if (HasWord(words, "infrastructure"))
            return InfrastructureFund;
        if ((HasWord(words, "residential") || Has(words, "home", "loan")) && HasAny(words, "mortgage", "mortgages", "loan", "loans"))
            return ResidentialMortgageFund;
        if (HasAny(words, "mortgage", "mortgages") || (HasWord(words, "commercial") && HasAny(words, "loan", "loans")))
            return CommercialMortgageFund;
        if (Has(words, "private", "credit") || Has(words, "private", "debt") || Has(words, "direct", "lending") || Has(words, "loan", "fund"))
            return PrivateCreditFund;
        if (HasAny(words, "commodity", "commodities", "gold"))
            return CommodityFund;
        if (HasAny(words, "ils", "catastrophe", "cat") || Has(words, "insurance", "linked"))
            return IlsFund;
        if (HasWord(words, "hedge"))
            return HedgeFundType;
        if (Has(words, "private", "equity"))
            return PrivateEquityFund;
        // An unrecognised type comes back trimmed but otherwise as given. OfFundType then maps it
        // to an empty string, unless it equals one of its literal names with the same casing.
        return value;
    }

    /// <summary>
    /// An empty result means the declared type fixes no kind, and callers fall back to
    /// look-through. ILS funds map to CatastropheBond.
    /// </summary>
    public static string OfFundType(string? fundType) => NormalizeFundType(fundType) switch
    {
        InfrastructureFund => InfrastructureEquity,
        HedgeFundType => HedgeFund,
        PrivateEquityFund => PrivateEquity,
        PrivateCreditFund => PrivateCredit,
        ResidentialMortgageFund => ResidentialMortgage,
        CommercialMortgageFund => CommercialMortgage,
        CommodityFund => Commodity,
        IlsFund => CatastropheBond,
        "Property Fund" => Property,
        "Money Market Fund" => Cash,
        _ => string.Empty
    };

    /// <summary>
    /// Returns empty when run is null, the asset is not a fund, or it has no FundId. Fund ids are
    /// matched ignoring case, and the first match is used. If no fund is found, a null type is
    /// normalised, which gives empty. asset must not be null.
    /// </summary>
    public static string FundTypeOf(RunModel run, AssetInput asset)
    {
        if (run is null || !asset.IsFund || string.IsNullOrWhiteSpace(asset.FundId)) return string.Empty;
        FundInput? fund = run.Funds.FirstOrDefault(f => f.FundId.Equals(asset.FundId, StringComparison.OrdinalIgnoreCase));
        return NormalizeFundType(fund?.FundType);
    }

    /// <summary>
    /// A declared type that maps to a kind wins. Otherwise the kind is inferred from holdings when
    /// look-through is exactly "Full Holdings", and from allocation labels interpreted with the
    /// fund's type in every other case.
    /// </summary>
    public static string FundKind(RunModel run, AssetInput fund)
    {
        ArgumentNullException.ThrowIfNull(run);
        string declared = OfFundType(FundTypeOf(run, fund));
        if (declared.Length > 0 || !fund.IsFund || string.IsNullOrWhiteSpace(fund.FundId))
            return declared;
        FundInput? input = run.Funds.FirstOrDefault(f => f.FundId.Equals(fund.FundId, StringComparison.OrdinalIgnoreCase));
        if (input is null)
            return string.Empty;
        var weighted = new List<(string Kind, double Weight)>();
        if (input.LookThroughMode == "Full Holdings")
            foreach (FundHoldingInput holding in run.FundHoldings.Where(h => h.FundId.Equals(fund.FundId, StringComparison.OrdinalIgnoreCase) && h.Weight > 0D))
            {
                // A holding that is not an asset reference, or whose id matches no asset, adds its
                // weight under the empty kind. That weight counts in the total, so it lowers every
                // other kind's share.
                AssetInput? target = holding.ReferenceType == "Asset" ? run.Assets.FirstOrDefault(a => a.Id.Equals(holding.ReferenceId, StringComparison.OrdinalIgnoreCase)) : null;
                weighted.Add((target is null ? string.Empty : Of(target), holding.Weight));
            }
        else
            weighted.AddRange(run.FundAllocations
                .Where(a => a.FundId.Equals(fund.FundId, StringComparison.OrdinalIgnoreCase) && a.Weight > 0D)
                .Select(a => (OfAllocation(a.AssetClass, input.FundType), a.Weight)));
        // Weights are divided by their own total, so they need not sum to one. A zero or near-zero
        // total yields no kind.
        double total = weighted.Sum(x => x.Weight);
        if (total <= 1E-12)
            return string.Empty;
        (string Kind, double Weight) dominant = weighted
            .GroupBy(x => x.Kind)
            .Select(g => (Kind: g.Key, Weight: g.Sum(x => x.Weight) / total))
            .OrderByDescending(g => g.Weight)
            .First();
        // For example, Bond 0.5, Bond 0.35 and Equity 0.15 group to Bond 0.85 of a total of 1.0.
        // Since 0.85 ≥ 0.80, the result is Bond. If the empty kind dominates, the result is still
        // empty.
        return dominant.Weight >= FundKindShare && dominant.Kind.Length > 0 ? dominant.Kind : string.Empty;
    }

    /// <summary>
    /// Applies the same 80% rule to look-through exposures, weighted by positive BaseValue, after
    /// the declared type is checked. Exposures with a null kind are grouped under the empty kind. A
    /// null or empty collection yields no kind.
    /// </summary>
    public static string FundKindFromLookThrough(RunModel run, AssetInput fund, IReadOnlyCollection<FundLookThroughExposure>? exposures)
    {
        string declared = OfFundType(FundTypeOf(run, fund));
        if (declared.Length > 0) return declared;
        if (exposures is null || exposures.Count == 0) return string.Empty;
        List<FundLookThroughExposure> valued = exposures.Where(e => e.BaseValue > 0D).ToList();
        double total = valued.Sum(e => e.BaseValue);
        if (total <= 1E-12) return string.Empty;
        (string Kind, double Weight) dominant = valued
            .GroupBy(e => e.InvestmentKind ?? string.Empty)
            .Select(g => (Kind: g.Key, Weight: g.Sum(e => e.BaseValue) / total))
            .OrderByDescending(g => g.Weight)
            .First();
        return dominant.Weight >= FundKindShare && dominant.Kind.Length > 0 ? dominant.Kind : string.Empty;
    }

    /// <summary>
    /// Splits on every character that is not a letter or digit and lower-cases each piece with the
    /// invariant culture. For example, "CLO/ABS-Fund" gives clo, abs and fund, and "can't" gives
    /// can and t. This is why every keyword candidate above is written in lowercase.
    /// </summary>
    public static IReadOnlyList<string> Words(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return Array.Empty<string>();
        var parts = new List<string>();
        var current = new StringBuilder();
        foreach (char character in text)
        {
            if (char.IsLetterOrDigit(character))
                current.Append(char.ToLowerInvariant(character));
            else if (current.Length > 0)
            {
                parts.Add(current.ToString());
                current.Clear();
            }
        }
        if (current.Length > 0)
            parts.Add(current.ToString());
        return parts;
    }

    /// <summary>
    /// Public entry point that tokenises the text first, so a match must be a whole word in
    /// lowercase.
    /// </summary>
    public static bool HasWord(string? text, string word) => HasWord(Words(text), word);
    private static bool HasWord(IReadOnlyList<string> words, string word) => words.Contains(word);

    /// <summary>True when any one of the given words occurs on its own.</summary>
    private static bool HasAny(IReadOnlyList<string> words, params string[] candidates) => candidates.Any(words.Contains);

    /// <summary>
    /// True only when first is immediately followed by second. Lists of fewer than two words never
    /// match.
    /// </summary>
    private static bool Has(IReadOnlyList<string> words, string first, string second)
    {
        for (int i = 0; i + 1 < words.Count; i++)
            if (words[i] == first && words[i + 1] == second)
                return true;
        return false;
    }
}

/// <summary>
/// Collects the inputs and reference figures behind a risk margin result. The four taper settings
/// and the two reference shares default to 1.0 rather than zero.
/// </summary>
public sealed class RiskMarginInvestigation
{
    public double CostOfCapitalRate { get; set; }
    public double LifeScr0 { get; set; }
    public double NonLifeScr0 { get; set; }
    public double LifeRunoffRate { get; set; }
    public double NonLifeRunoffRate { get; set; }
    public int ProjectionYears { get; set; }
    public bool ProjectionYearsSupplied { get; set; }
    public double LifeTaperRate { get; set; } = 1.0;
    public double LifeTaperFloor { get; set; } = 1.0;
    public double NonLifeTaperRate { get; set; } = 1.0;
    public double NonLifeTaperFloor { get; set; } = 1.0;
    public double ResidualScrShareAfterHorizon { get; set; }
    public bool UsesCalculatedScr { get; set; }
    public double ReferenceCounterpartyShare { get; set; } = 1.0;
    public double ReferenceLifeShare { get; set; } = 1.0;
    public double ReferenceCounterpartyScr { get; set; }
    public double ReferenceLifeScr { get; set; }
    public double ReferenceHealthScr { get; set; }
    public double ReferenceNonLifeScr { get; set; }
    public double ReferenceBasicScr { get; set; }
    public double ReferenceOperationalBase { get; set; }
    public double ReferenceUnitLinkedAddOn { get; set; }
    public double ReferenceOperationalRisk { get; set; }
    public double ReferenceLacTp { get; set; }
    public double ReferenceScr { get; set; }
    public List<RiskMarginRow> Rows { get; set; } = new();
    /// <summary>
    /// These totals are summed from Rows on every read, so they follow any change to the rows and
    /// are zero when there are none.
    /// </summary>
    public double RiskMargin => Rows.Sum(x => x.TotalContribution);
    public double InterestUpRiskMargin => Rows.Sum(x => x.UpContribution);
    public double InterestDownRiskMargin => Rows.Sum(x => x.DownContribution);
}

/// <summary>
/// Holds the figures behind an operational risk charge and its loss-absorbing adjustments; nothing
/// here computes them.
/// </summary>
public sealed class OperationalRiskInvestigation
{
    public double LifePremiumCurrent { get; set; }
    public double LifePremiumPrior { get; set; }
    public double NonLifePremiumCurrent { get; set; }
    public double NonLifePremiumPrior { get; set; }
    public double LifeTechnicalProvisions { get; set; }
    public double NonLifeTechnicalProvisions { get; set; }
    public double UnitLinkedAnnualExpenses { get; set; }
    public double PremiumBasedAmount { get; set; }
    public double ProvisionBasedAmount { get; set; }
    public double BaseOperationalAmount { get; set; }
    public double BscrCap { get; set; }
    public double UnitLinkedExpenseAddOn { get; set; }
    public double OperationalScr { get; set; }
    public double LacTp { get; set; }
    public double TaxRate { get; set; }
    public double GrossTaxEffect { get; set; }
    public double LacDtCapacity { get; set; }
    /// <summary>
    /// Being nullable lets an absent cap be told apart from a cap of zero.
    /// </summary>
    public double? LacDtRecoverabilityCap { get; set; }
    public double LacDt { get; set; }
    public double AppliedLacTp { get; set; }
    public double AppliedLacDt { get; set; }
    public double TotalAdjustment { get; set; }
}
