using System.Globalization;
using MimeNo.Models;

namespace MimeNo.Engine.Naic;

/// <summary>
/// The remaining 2025 investment markings the workpaper table does not carry: collateral loans
/// by type and overcollateralisation, CLO and thin-tranche bonds, insured residential-mortgage
/// funds, and Other Invested Fixed Income securities without a designation.
///
/// Several of these factors depend on the valuation date.
/// </summary>
internal static class NaicInvestmentFactors
{
    // The 2025 Life Risk-Based Capital Forecasting and Instructions effective dates (LR012,
    // LR009, LR008, LR002): 2026 adopts the CLO and residential-mortgage-fund lines;
    // 2027 the collateral-loan table.
    public static readonly DateTime CloFactorsFrom = new(2026, 12, 31);
    /// <summary>
    /// Residential-mortgage-fund and CLO lines start at the same year-end 2026 date; the
    /// collateral-loan table follows a year later.
    /// </summary>
    public static readonly DateTime ResidentialMortgageFundFrom = new(2026, 12, 31);
    public static readonly DateTime CollateralLoanFactorsFrom = new(2027, 12, 31);

    /// <summary>
    /// Designation order runs from strongest to weakest; CLO thin-tranche selection compares
    /// positions in this array, so reordering it changes which bonds count as thin.
    /// </summary>
    public static readonly string[] Designations = ["1.A", "1.B", "1.C", "1.D", "1.E", "1.F",
        "1.G", "2.A", "2.B", "2.C", "3.A", "3.B", "3.C", "4.A", "4.B", "4.C", "5.A", "5.B", "5.C", "6"];

    public static readonly IReadOnlyDictionary<string, double> CloFactors = new Dictionary<string, double>(StringComparer.Ordinal)
    {
        ["1.A"] = 0.00036, ["1.B"] = 0.00048, ["1.C"] = 0.00048, ["1.D"] = 0.00048, ["1.E"] = 0.00168,
        ["1.F"] = 0.00168, ["1.G"] = 0.00966, ["2.A"] = 0.02175, ["2.B"] = 0.03245, ["2.C"] = 0.03281,
        ["3.A"] = 0.15132, ["3.B"] = 0.25156, ["3.C"] = 0.27981, ["4.A"] = 0.31298, ["4.B"] = 0.42308,
        ["4.C"] = 0.56875, ["5.A"] = 0.57837, ["5.B"] = 0.66346, ["5.C"] = 0.85120, ["6"] = 0.92560
    };

    /// <summary>
    /// Only 2.C and weaker have thin-tranche factors, matching the index cut in LifeFactor.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, double> ThinCloFactors = new Dictionary<string, double>(StringComparer.Ordinal)
    {
        ["2.C"] = 0.15048, ["3.A"] = 0.26899, ["3.B"] = 0.36923, ["3.C"] = 0.39748, ["4.A"] = 0.43065,
        ["4.B"] = 0.54075, ["4.C"] = 0.68642, ["5.A"] = 0.69604, ["5.B"] = 0.78113, ["5.C"] = 0.96887, ["6"] = 0.92560
    };

    // Overcollateralisation bands: below 111%, 111% to 143%, 143% to 200%, 200% and above.
    static readonly string[] Bands = ["below 111%", "111% to 143%", "143% to 200%", "200% or more"];

    /// <summary>
    /// Indexed by the Band result, 0 to 3; both arrays must stay four long to line up with Bands.
    /// </summary>
    public static readonly double[] FundInterestFactors = [0.30, 0.24, 0.18, 0.15];
    public static readonly double[] ResidualFactors = [0.45, 0.36, 0.27, 0.225];

    public const string FundInterests = "LP";
    public const string Residuals = "RESIDUAL";
    public const string OtherCollateral = "OTHER";

    public static bool IsCollateralLoan(AssetInput asset)
    {
        // Only direct loans and mortgages can be collateral loans; policy loans are excluded even
        // then.
        if (!asset.IsDirectLoanMortgage) return false;
        var subtype = DirectLoanMortgageCatalog.Normalize(DirectLoanMortgageCatalog.SubTypes, asset.LoanSubtype);
        if (subtype == "Policy loan") return false;
        if (subtype == "Securities-backed / collateral loan" || subtype == "NAV facility") return true;
        // Real-estate-secured loans drop out here, after the explicit securities and NAV subtypes
        // have already returned true.
        if (DirectLoanMortgageCatalog.IsRealEstateSecured(asset.LoanSubtype, asset.LoanCollateralType)) return false;
        var collateral = (asset.LoanCollateralType ?? string.Empty).Trim();
        // Collateral text must match exactly after trimming; case or wording variants do not
        // qualify.
        return collateral is "Financial securities" or "Fund portfolio";
    }

    /// <summary>The collateral kind behind a loan's overcollateralisation measure.</summary>
    public static (string Kind, string Text) CollateralKind(AssetInput asset)
    {
        var subtype = DirectLoanMortgageCatalog.Normalize(DirectLoanMortgageCatalog.SubTypes, asset.LoanSubtype);
        var collateral = (asset.Name + " " + asset.LoanCollateralType).ToLowerInvariant();
        // Residual wording in the name or collateral type is checked first, so it takes precedence
        // over a NAV facility or fund-portfolio collateral.
        if (collateral.Contains("residual") || collateral.Contains("equity tranche")) return (Residuals, "residual tranches");
        if (subtype == "NAV facility" || (asset.LoanCollateralType ?? string.Empty).Trim() == "Fund portfolio")
            return (FundInterests, "interests in funds (limited partnerships, joint ventures, limited liability companies)");
        return (OtherCollateral, "other collateral");
    }

    /// <summary>
    /// Bands are lower-inclusive: 1.11 falls in band 1, 1.43 in band 2, 2.0 in band 3; a missing
    /// measure lands in band 0, the lowest.
    /// </summary>
    public static int Band(double? overcollateralisation) => overcollateralisation is null ? 0
        : overcollateralisation < 1.11 ? 0
        : overcollateralisation < 1.43 ? 1
        : overcollateralisation < 2.0 ? 2 : 3;

    /// <summary>The portion of the capital structure a tranche occupies, from the resolved balances.</summary>
    public static double? TrancheThickness(RunModel run, AssetInput asset)
    {
        if (!asset.IsSecuritisation) return null;
        var tranches = SecuritisationValuation.Tranches(run, asset);
        var tranche = tranches.FirstOrDefault(item => item.TrancheId.Equals(asset.InvestedTrancheId, StringComparison.OrdinalIgnoreCase));
        // Negative balances count as zero, both in the total and the tranche, so the thickness
        // stays within 0 to 1.
        var capital = tranches.Sum(item => Math.Max(0, item.CurrentBalance));
        // Null when the tranche id is not found or the structure has no positive balance; for
        // example 4 of 100 gives 0.04.
        return tranche is not null && capital > 0 ? Math.Max(0, tranche.CurrentBalance) / capital : null;
    }

    /// <summary>The 2025 factor and the decision behind it, or null where the table applies.</summary>
    public static (string Key, string Note)? LifeFactor(RunModel run, AssetInput asset, NaicSnapshotAsset row)
    {
        // Only the date part is compared, so any time of day on the switch-over date still counts
        // as on or after it.
        var date = run.ValuationDate.Date;
        switch (row.Type)
        {
            // LR008: from 2027 the table is by collateral kind and overcollateralisation band;
            // earlier valuations keep the one 2025 factor.
            case NaicAssetType.CollateralLoan:
                if (date < CollateralLoanFactorsFrom) return ("L-LR008-COLLATERAL-LOAN", "collateral loan (Schedule BA): 6.8%");
                var (kind, text) = CollateralKind(asset);
                if (kind == OtherCollateral) return ("L-LR008-COLLATERAL-LOAN", $"collateral loan backed by {text}: 6.8%");
                // Overcollateralisation is the reciprocal of loan-to-value: an LTV of 0.8 gives
                // 1.25, band 1; an LTV of zero or below gives no value and band 0.
                var ltv = asset.LoanLtv > 0 ? 1 / asset.LoanLtv : (double?)null;
                var band = Band(ltv);
                var overcollateralisation = ltv is null ? "no collateral value" : ltv.Value.ToString("P0", CultureInfo.InvariantCulture);
                // The key carries the one-based band, for example L-LR008-COLLATERAL-LP-2 for band
                // index 1.
                return ($"L-LR008-COLLATERAL-{kind}-{band + 1}", $"collateral loan backed by {text}, overcollateralisation {overcollateralisation} ({Bands[band]}, from year-end 2027)");
            // LR009: the residential-mortgage factors, the government-insured charges and the
            // commercial-mortgage split by priority.
            case NaicAssetType.MortgageScheduleBa:
                var funds = InvestmentKinds.FundKind(run, asset);
                if (funds == "Residential mortgage" || funds == "Equity release mortgage")
                {
                    // The government-insured check precedes the date test, so insured loans keep
                    // the same factor before and after year-end 2026.
                    if (RealEstateCatalog.IsGovernmentInsured(asset))
                        return ("L-LR009-INSURED-GOOD", "insured residential mortgage loans held through a Schedule BA fund: 0.14%");
                    return date >= ResidentialMortgageFundFrom
                        ? ("L-LR009-RES-GOOD", "residential mortgage loans in good standing held through a Schedule BA fund: 0.68% (from year-end 2026)")
                        : ("L-LR009-PRIMARILY-SENIOR", "residential mortgage loans held through a Schedule BA fund, primarily senior: 1.75% (0.68% from year-end 2026)");
                }
                // Commercial mortgages count as not primarily senior only when the name contains
                // the word mezzanine.
                return InvestmentKinds.Words(asset.Name).Contains("mezzanine")
                    ? ("L-LR009-OTHER", "commercial mortgage loans held through a Schedule BA fund, not primarily senior: 3%")
                    : ("L-LR009-PRIMARILY-SENIOR", "commercial mortgage loans held through a Schedule BA fund, primarily senior: 1.75%");
            // LR008: a Schedule BA fund with fixed-income characteristics and no designation.
            case NaicAssetType.OtherInvestedFixedIncome when asset.IsFund || AlternativeInvestmentEngine.IsCatastropheLinkedFixedIncome(asset):
                // Only where the fund was defaulted to 6 and no analyst designation stands.
                if (!row.DesignationDefaulted) return null;
                // The defaulted flag from this call is used only for the catastrophe-linked bond
                // branch; for funds only the rating designation decides.
                NaicLineItemSnapshots.DefaultDesignation(asset, out var bondDefaulted);
                return (asset.IsFund ? NaicLineItemSnapshots.HasRatingDesignation(asset) : bondDefaulted) ? null : ("L-LR008-FIXED-6",
                    asset.IsFund ? "Schedule BA fund with the characteristics of fixed income and no NAIC designation: 30%" : "non-bond debt security on Schedule BA without an NAIC designation: 30%");
            case NaicAssetType.MoneyMarketFund:
                // Money market funds always return a key, so this row never falls through to the
                // table.
                return CashAndDeposits.IsUsGovernmentMoneyMarketFund(run, asset) ? ("L-LR012-MMF-EXEMPT", "US government money market fund (exempt): 0%") : ("L-LR012-CASH", "money market fund: a cash equivalent (Schedule E Part 2)");
            // LR002: CLO tranches by designation, thin tranches separately.
            case NaicAssetType.Bond:
                // Before year-end 2026 bonds return null and keep the table factor.
                if (date < CloFactorsFrom) return null;
                var profile = SecuritisationProfiles.Of(run, asset);
                // Residual CLO tranches and non-CLO profiles are left to the table.
                if (profile is null || !profile.IsCloLike || profile.IsResidual) return null;
                var designation = (row.Designation ?? string.Empty).Trim();
                var index = Array.IndexOf(Designations, designation);
                if (index < 0) return null;
                // A broadly syndicated CLO with a thin tranche: from 2.C down it is held separately.
                var thickness = TrancheThickness(run, asset);
                // A tranche with unknown thickness is never thin; at exactly 4% of the capital
                // structure it is.
                var thin = SecuritisationCatalog.IsBroadlySyndicatedClo(profile.PoolType) && thickness is <= 0.04
                    && index >= Array.IndexOf(Designations, "2.C");
                var suffix = thickness is null ? string.Empty : $", {thickness.Value.ToString("P1", CultureInfo.InvariantCulture)} of the capital structure";
                return thin
                    ? ("L-LR002-CLO-THIN-" + designation, $"{profile.PoolType} thin tranche{suffix}: CLO factor {designation} (from year-end 2026)")
                    : ("L-LR002-CLO-" + designation, $"{profile.PoolType} tranche{suffix}: CLO factor {designation} (from year-end 2026)");
        }
        // Asset types not listed above always return null.
        return null;
    }
}
