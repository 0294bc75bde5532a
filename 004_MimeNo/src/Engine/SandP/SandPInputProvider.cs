using System.Collections.Generic;

namespace MimeNo.Engine.SandP;

/// <summary>
/// One rating attachment, with the rating step and a source so the method statement can cite where the
/// rating came from.
/// </summary>
public sealed record SandPRatingInput(SandPRating Rating, int Step, string Source)
{
    /// <summary>
    /// Repeating the positional parameters as init properties keeps them settable in
    /// with-expressions while the record stays immutable after creation.
    /// </summary>
    public SandPRating Rating { get; init; } = Rating;

    public int Step { get; init; } = Step;

    public string Source { get; init; } = Source;
}

/// <summary>
/// One asset row of the S&amp;P RBC model. An asset is reported by the investment bucket it falls in,
/// together with that bucket's rating, tenor band and geography.
/// </summary>
public sealed class SandPAssetProfile
{
    public string AssetId { get; init; } = string.Empty;

    /// <summary>
    /// The S&amp;P asset category assigned to the holding; empty when none was assigned.
    /// </summary>
    public string Class { get; init; } = string.Empty;

    public string ClassSource { get; init; } = string.Empty;

    /// <summary>
    /// US municipal-bond risk category, 1-4; non-US municipal bonds are category 0.
    /// </summary>
    public int RecoveryCategory { get; init; }

    public string RecoverySource { get; init; } = string.Empty;

    /// <summary>
    /// The issuer's or bank counterparty's rating.
    /// </summary>
    public SandPRatingInput? Rating { get; init; }

    public string Sector { get; init; } = string.Empty;

    public string SectorSource { get; init; } = string.Empty;

    /// <summary>
    /// Tenor of the holding in years.
    /// </summary>
    public double Tenor { get; init; }

    public string TenorSource { get; init; } = string.Empty;

    public int TenorBand { get; init; }

    public string Country { get; init; } = string.Empty;

    public string CountrySource { get; init; } = string.Empty;

    /// <summary>
    /// BICRA economic risk group 1-10 for this asset's home country.
    /// </summary>
    public int EquityGroup { get; init; }

    public string GroupSource { get; init; } = string.Empty;

    public int InfrastructureCategory { get; init; }

    public int RealEstateGroup { get; init; }

    /// <summary>Loan-to-value band of a real estate lending asset.</summary>
    public int LtvBand { get; init; }

    public SandPCommercialMortgageStatus CommercialStatus { get; init; }

    public SandPBankDepositBand BankBand { get; init; }

    /// <summary>Performing flag — performing by default.</summary>
    public bool Performing { get; init; } = true;

    public string MortgageSource { get; init; } = string.Empty;

    /// <summary>
    /// True when the holding's market value is set against TAC rather than charged to the risk total.
    /// </summary>
    public bool DeductedFromTac { get; init; }
}

/// <summary>
/// One insurance liability of a group, placed on the S&amp;P net-premium and net-reserve line grids.
/// </summary>
public sealed class SandPLiabilityProfile
{
    public string LiabilityId { get; init; } = string.Empty;

    /// <summary>The S&amp;P line the net written premium factors are read from.</summary>
    public SandPNonLifeLine PremiumLine { get; init; }

    /// <summary>The S&amp;P line the claim reserve factors are read from.</summary>
    public SandPNonLifeLine ReserveLine { get; init; }

    public double NetPremium { get; init; }

    public double NetReserves { get; init; }

    public string Business { get; init; } = string.Empty;

    public string BusinessSource { get; init; } = string.Empty;

    public string Country { get; init; } = string.Empty;

    public string CountrySource { get; init; } = string.Empty;

    public string Region { get; init; } = string.Empty;

    public string LineSource { get; init; } = string.Empty;

    public string PremiumSource { get; init; } = string.Empty;

    public string ReservesSource { get; init; } = string.Empty;

    /// <summary>Highly developed line of business.</summary>
    public bool HighlyDeveloped { get; init; }

    /// <summary>Non-proportional reinsurance into this business.</summary>
    public bool NonProportional { get; init; }

    /// <summary>
    /// Net amount at risk for a catastrophe-exposed line; zero when it is unknown.
    /// </summary>
    public double NetAmountAtRisk { get; init; }

    public string LifeRisk { get; init; } = string.Empty;

    public string LifeRiskSource { get; init; } = string.Empty;

    public string NarSource { get; init; } = string.Empty;

    /// <summary>Life mortality category for the VA rider slot.</summary>
    public int LongevityCategory { get; init; }

    /// <summary>Life mortality category for the LTC slot.</summary>
    public int OtherLifeCategory { get; init; }

    public string CategorySource { get; init; } = string.Empty;

    /// <summary>
    /// Disability product class.
    /// </summary>
    public SandPDisabilityProduct DisabilityProduct { get; init; }

    /// <summary>
    /// Group letter the duration-mismatch liabilities grid places this liability in; 'F' by default.
    /// </summary>
    public char MismatchGroup { get; init; } = 'F';

    /// <summary>
    /// Gross claims paid over a representative year.
    /// </summary>
    public double Claims { get; init; }

    public double ClaimReserves { get; init; }

    /// <summary>Risk adjusted confidence level of the claim reserves, %.</summary>
    public double? ReserveConfidence { get; init; }

    public double LongevityExposure { get; init; }

    public double ReinsuranceRecoverable { get; init; }

    public double LongevitySwapShare { get; init; }

    public string RecoverableSource { get; init; } = string.Empty;

    /// <summary>
    /// The rating of the reinsurer named on the recoverable row.
    /// </summary>
    public SandPRatingInput? ReinsurerRating { get; init; }
}

/// <summary>
/// One non-life financial volume row of the S&amp;P RBC model, already mapped to its premium and reserve lines.
/// </summary>
public sealed record SandPNonLifeVolume(SandPNonLifeLine PremiumLine, SandPNonLifeLine ReserveLine,
    double NetPremium, double NetReserves, bool NonProportional, string Source)
{
    /// <summary>
    /// Each mapped line is kept with its own source, so one row can carry different premium and
    /// reserve lines.
    /// </summary>
    public SandPNonLifeLine PremiumLine { get; init; } = PremiumLine;

    public SandPNonLifeLine ReserveLine { get; init; } = ReserveLine;

    public double NetPremium { get; init; } = NetPremium;

    public double NetReserves { get; init; } = NetReserves;

    public bool NonProportional { get; init; } = NonProportional;

    public string Source { get; init; } = Source;
}

/// <summary>
/// One counterparty line of the derivatives grid, with the rating used for its counterparty-default charge.
/// </summary>
public sealed record SandPTradeProfile(string TradeId, SandPRatingInput? Rating,
    bool Material, string MaterialSource)
{
    public string TradeId { get; init; } = TradeId;

    public SandPRatingInput? Rating { get; init; } = Rating;

    /// <summary>
    /// True when the row's S&amp;P material flag is set.
    /// </summary>
    public bool Material { get; init; } = Material;

    public string MaterialSource { get; init; } = MaterialSource;
}

/// <summary>
/// Group-level, not asset-level, inputs to the S&amp;P model.
/// </summary>
public sealed class SandPContext
{
    /// <summary>
    /// The BICRA economic risk group (1 lowest to 10 highest) for a country, with its source; null for a
    /// country without one.
    /// </summary>
    public (int? Group, string Source) EconomicRiskGroup(string countryCode)
    {
        // An empty code is answered before the override table or the published list is consulted,
        // so neither is ever queried with an empty key.
        if (countryCode.Length == 0) return (null, "No country");
        // Overrides win over the published list, so a group set on the S&P tab replaces the BICRA
        // value for that country even when one exists.
        if (EconomicRiskOverrides.TryGetValue(countryCode, out var overridden))
            return (overridden, "S&P tab, Economic Risk Groups");
        // Only reached when no override is present; a null result here means the country has no
        // published group and yields a null group rather than a default.
        var group = SandPCountries.EconomicRiskGroup(countryCode);
        // The source text records whether the published figure is an estimate or a scored value,
        // so the method statement can tell the two apart.
        return group is int assigned
            ? (assigned,
                $"BICRA {(SandPCountries.IsEconomicRiskEstimate(countryCode) ? "estimate" : "economic risk score")} of 25 February 2026")
            : (null, "No BICRA economic risk group");
    }

    public string Domicile { get; init; } = string.Empty;

    public string DomicileSource { get; init; } = string.Empty;

    public string InsurerType { get; init; } = string.Empty;

    public string InsurerTypeSource { get; init; } = string.Empty;

    /// <summary>Economic risk group overrides from the S&amp;P tab, by country.</summary>
    public IReadOnlyDictionary<string, int> EconomicRiskOverrides { get; init; } = new Dictionary<string, int>();

    /// <summary>
    /// Six entries, all zero by default; the list is read-only, so a caller supplies a whole new
    /// list to change any entry.
    /// </summary>
    public IReadOnlyList<int> Step4Adjustments { get; init; } = [0, 0, 0, 0, 0, 0];

    /// <summary>
    /// Amounts in the profiles carry no currency of their own and are read in this one.
    /// </summary>
    public string ReportingCurrency { get; init; } = "GBP";
}
