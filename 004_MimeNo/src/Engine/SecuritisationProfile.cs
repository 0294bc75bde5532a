using System.Text.RegularExpressions;
using MimeNo.Models;

namespace MimeNo.Engine;

// -----------------------------------------------------------------------------
// Securitisation profiling. Two sources, one vocabulary:
//
//   Modelled    - a SecuritisationTrancheInput joined to the run
//   Unmodelled  - a bought securitisation on the register, no structure data
//
// CIC codes cannot tell us the structure (pool type, STS or not, senior or
// residual). So the register field does the classification and the code only
// confirms that we are looking at a securitisation at all.
// -----------------------------------------------------------------------------

/// <summary>Securitisation attributes of one asset.</summary>
public sealed record SecuritisationProfile(
    bool Modelled,
    bool IsSenior,
    bool IsSts,
    bool IsResecuritisation,
    bool IsResidual,
    string PoolType,
    string Source)
{
    /// <summary>Provider-guaranteed credit. Empty for everything but real estate.</summary>
    public string Guarantee { get; init; } = string.Empty;
    /// <summary>Why - the register text behind the classification.</summary>
    public string GuaranteeSource { get; init; } = string.Empty;
    /// <summary>Country of the guarantor. Empty unless a government agency guarantees.</summary>
    public string GuarantorCountry { get; init; } = string.Empty;

    /// <summary>
    /// Any non-empty guarantee counts as agency, not only the two labels Describe spells out.
    /// </summary>
    public bool IsAgency => Guarantee.Length > 0;
    public bool IsClo => SecuritisationCatalog.IsClo(PoolType);
    public bool IsCloLike => SecuritisationCatalog.IsCloLike(PoolType);
    public bool IsCfo => SecuritisationCatalog.IsFundInterests(PoolType);
    public bool IsRmbs => PoolType.Equals("RMBS", StringComparison.OrdinalIgnoreCase);
    public bool IsHeloc => PoolType.Equals("HELOC ABS", StringComparison.OrdinalIgnoreCase);

    public string Describe()
    {
        // Residual takes precedence over resecuritisation, and resecuritisation over seniority,
        // when more than one flag is set.
        string position = IsResidual ? "residual tranche"
            : IsResecuritisation ? "resecuritisation"
            : IsSenior ? "senior tranche"
            : "non-senior tranche";
        // Guarantee values other than these two exact strings add no agency text here, though
        // IsAgency is still true for them.
        string agency = Guarantee == "Government agency" ? ", agency (government guarantee)"
            : Guarantee == "Government-sponsored enterprise" ? ", agency (government-sponsored enterprise)"
            : string.Empty;
        return $"{PoolType} {position}{(IsSts ? ", STS" : string.Empty)}{agency} ({Source})";
    }
}

public static class SecuritisationProfiles
{
    /// <summary>A resecuritisation anywhere in the name; negations such as
    /// "not resecuritised" still match - the register vocabulary is
    /// "Resecuritisation", "RESECURITISED", "resecured", "re-securitisation".</summary>
    public static bool IsResecuritisationName(string? text)
    {
        // Null is read as empty, which matches none of the markers.
        string t = (text ?? string.Empty).ToLowerInvariant();
        return t.Contains("resecuritis", StringComparison.Ordinal)
            || t.Contains("resecured", StringComparison.Ordinal)
            || t.Contains("re-securitis", StringComparison.Ordinal)
            || t.Contains("resecuritiz", StringComparison.Ordinal)
            || t.Contains("re-securitiz", StringComparison.Ordinal)
            || t.Contains("cdo squared", StringComparison.Ordinal)
            || t.Contains("cdo-squared", StringComparison.Ordinal)
            || t.Contains("cdo²", StringComparison.Ordinal)
            || t.Contains("cdo^2", StringComparison.Ordinal)
            || t.Contains("cdo of abs", StringComparison.Ordinal)
            || t.Contains("abs cdo", StringComparison.Ordinal);
    }

    /// <summary>True when the Solvency II spread treatment column names a securitisation.</summary>
    public static bool IsSecuritisationTreatment(string? treatment) =>
        (treatment ?? string.Empty).Contains("securitisation", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Profile of one asset. The joined model is tried first; otherwise the
    /// register classification, taken at face value.
    /// </summary>
    /// <param name="run">
    /// Optional. Without it only the register classification is used. Every
    /// join below is therefore <c>run is not null &amp;&amp;</c> guarded.
    /// </param>
    public static SecuritisationProfile? Of(RunModel? run, AssetInput asset)
    {
        // The agency guarantee is layered on after classification, so it applies equally to
        // modelled and register profiles.
        SecuritisationProfile? core = Core(run, asset);
        if (core is null)
        {
            return null;
        }

        (string guarantee, string reason) = RealEstateCatalog.GuaranteeOf(asset);
        // No guarantee leaves the profile unchanged, including its STS flag.
        if (guarantee.Length == 0)
        {
            return core;
        }

        // An agency guarantee is not an STS confirmation, so STS is cleared.
        //
        // The country is copied only for the government agency leg, because only it
        // carries one.
        string guarantor = guarantee == "Government agency"
            ? RealEstateCatalog.GuarantorCountry(asset)
            : string.Empty;

        return core with { IsSts = false, Guarantee = guarantee, GuaranteeSource = reason, GuarantorCountry = guarantor };
    }

    private static SecuritisationProfile? Core(RunModel? run, AssetInput asset)
    {
        // Leading and trailing spaces plus lower-casing let the whole-word matcher and the
        // substring tests run on one string built from name, sub-category and issuer; a null part
        // adds nothing.
        string text = $" {asset.Name} {asset.SecuritisationSubCategory} {asset.Issuer} ".ToLowerInvariant();
        // Computed before the join so a resecuritisation named in the text is flagged on both the
        // modelled and the register path.
        bool nameOnly = IsResecuritisationName(text);

        // -- Joined to the model ------------------------------------------------
        if (asset.IsSecuritisation && run is not null)
        {
            // A tranche matches only when both structure and tranche identifiers agree, ignoring
            // case; the first match wins, and with no match the register path below runs instead.
            SecuritisationTrancheInput? tranche = run.SecuritisationTranches.FirstOrDefault(x =>
                x.StructureId.Equals(asset.SecuritisationStructureId, StringComparison.OrdinalIgnoreCase)
                && x.TrancheId.Equals(asset.InvestedTrancheId, StringComparison.OrdinalIgnoreCase));

            if (tranche is not null)
            {
                List<SecuritisationPoolInput> pools = run.SecuritisationPools
                    .Where(x => x.StructureId.Equals(asset.SecuritisationStructureId, StringComparison.OrdinalIgnoreCase))
                    .ToList();

                string poolType;
                // Feeder and fund-interest pools override balance order: a single such pool
                // anywhere in the structure sets the pool type, with feeder checked before fund
                // interests.
                if (pools.Any(x => SecuritisationCatalog.IsRatedNoteFeeder(x.SubCategory)))
                {
                    poolType = "Rated note feeder";
                }
                else if (pools.Any(x => SecuritisationCatalog.IsFundInterests(x.SubCategory)))
                {
                    poolType = "CFO";
                }
                else
                {
                    // With no feeder or fund-interest pool, the pool type comes from the largest
                    // pool by current balance that has a sub-category; blank sub-categories are
                    // skipped, and "Other ABS" is used when none is left or no pools match the
                    // structure.
                    poolType = pools
                        .OrderByDescending(x => x.CurrentBalance)
                        .Select(x => x.SubCategory)
                        .FirstOrDefault(x => !string.IsNullOrWhiteSpace(x)) ?? "Other ABS";
                }

                bool fundInterest = SecuritisationCatalog.IsFundInterests(poolType);
                return new SecuritisationProfile(
                    Modelled: true,
                    IsSenior: tranche.IsSenior && !tranche.IsResidual,
                    IsSts: tranche.IsSts && !fundInterest && !SecuritisationCatalog.IsCloLike(poolType),
                    IsResecuritisation: tranche.IsResecuritisation || nameOnly,
                    IsResidual: tranche.IsResidual,
                    PoolType: poolType,
                    Source: $"structure {asset.SecuritisationStructureId}, tranche {tranche.TrancheId}");
            }
        }

        // -- Not joined: trust the register ------------------------------------
        string treatment = (asset.SpreadTreatment ?? string.Empty).Trim();
        string cic = (asset.EffectiveCicCode ?? string.Empty).Trim().ToUpperInvariant();
        // The stem is the last two characters of the upper-cased code, e.g. "XL61" gives "61";
        // codes shorter than two characters are kept whole and then fail the stem test.
        string cicStem = cic.Length >= 2 ? cic[^2..] : cic;

        // The Solvency II spread treatment column is the securitisation signal;
        // the CIC stem is the fallback for rows that do not carry the column.
        bool byTreatment = IsSecuritisationTreatment(treatment);
        // CIC stems 67 and 68 are excluded, so a second-to-last/last pair starting with '6' counts
        // only when the asset class is one of the four listed; an empty or one-character CIC never
        // matches because the stem must be two characters.
        bool byStem = cicStem.Length == 2 && cicStem[0] == '6'
            && cicStem != "67" && cicStem != "68"
            && (asset.AssetClass ?? string.Empty).Trim().ToLowerInvariant() is "corporate bond" or "structured / optional fixed income" or "other asset" or "securitisation tranche";

        // Any one of the three signals is enough; with none of them the asset is not a
        // securitisation and gets no profile.
        if (!asset.IsSecuritisation && !byTreatment && !byStem)
        {
            return null;
        }

        bool isResecuritisation = treatment.StartsWith("Resecuritisation", StringComparison.OrdinalIgnoreCase) || nameOnly;
        // A residual position is never senior. Without a treatment signal the holding defaults to
        // senior; with one, only treatment text starting "Senior" makes it senior.
        bool isSenior = asset.SecuritisationResidual
            ? false
            : (!byTreatment || treatment.StartsWith("Senior", StringComparison.OrdinalIgnoreCase));

        // STS is read from the treatment column; "non-STS" does not count.
        bool isSts = byTreatment && treatment.Contains("STS", StringComparison.Ordinal) && !treatment.Contains("non-STS", StringComparison.OrdinalIgnoreCase);
        string sub = (asset.SecuritisationSubCategory ?? string.Empty).Trim();
        string? canonical = SecuritisationCatalog.SubCategories.FirstOrDefault(x => x.Equals(SecuritisationCatalog.NormalizeSubCategory(sub), StringComparison.OrdinalIgnoreCase));
        bool isClo = Has("clo") || Any("collateralised loan", "collateralized loan");

        // A sub-category that normalises to a catalogue entry wins over all text hints. Hints are
        // tried in this order, so text mentioning both "rnf" and "clo" is classed as a rated note
        // feeder.
        string poolHint = canonical ?? (
            Has("rnf") || Any("rated note feeder", "rated feeder") ? "Rated note feeder"
            : Has("cfo") || Any("collateralised fund", "collateralized fund") ? "CFO"
            : (isClo && Any("middle market", "middle-market", "mm clo", "direct lending", "private credit clo")) ? "Middle-market CLO"
            : isClo ? "CLO"
            : Has("cdo", "cbo") || Any("collateralised debt", "collateralized debt", "collateralised bond", "collateralized bond") ? "CDO"
            : Has("rmbs") || Any("residential mortgage-backed", "residential mortgage backed") ? "RMBS"
            : Has("cmbs") || Any("commercial mortgage-backed", "commercial mortgage backed") ? "CMBS"
            : Has("heloc") || Any("home equity") ? "HELOC ABS"
            : "Other ABS");

        // The source names the CIC stem only when the stem alone triggered the classification;
        // treatment text takes precedence when both fire.
        string source = byStem && !byTreatment
            ? $"CIC {cicStem}, no modelled structure"
            : byTreatment
                ? $"Solvency II treatment '{treatment}', no modelled structure"
                : "no modelled structure";

        // The same STS exclusion as the modelled path applies to the text-derived pool type.
        return new SecuritisationProfile(
            Modelled: false,
            IsSenior: isSenior,
            IsSts: isSts && !SecuritisationCatalog.IsFundInterests(poolHint) && !SecuritisationCatalog.IsCloLike(poolHint),
            IsResecuritisation: isResecuritisation,
            IsResidual: asset.SecuritisationResidual,
            PoolType: poolHint,
            Source: source);

        bool Any(params string[] words) => words.Any(x => text.Contains(x, StringComparison.Ordinal));
        /// <summary>Whole-word match so 'abs' does not hit 'absolute', 'cdo' not 'codon'.</summary>
        bool Has(params string[] words) => words.Any(x => Regex.IsMatch(text, @"(?<![a-z0-9])" + Regex.Escape(x) + @"(?![a-z0-9])", RegexOptions.CultureInvariant));
    }
}
