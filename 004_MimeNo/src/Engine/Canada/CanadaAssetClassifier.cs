/*
 * Classifies one asset into a category name from the caller's list for the Canadian MCT or LICAT
 * tables, together with a rating row, a remaining maturity, a sovereign flag and a text basis for
 * each. Classify resolves the rating and the maturity first, because several category branches
 * compare the rating row against AA. It then takes the category in order: a recognised category
 * from the line input, then a securitisation profile, then DefaultCategory's inference from issuer
 * type, asset class, words in the name and the CIC code. The licat flag changes the column names
 * in the basis texts and switches a few branches between the two regimes. Fund holdings are
 * classified separately by ClassifyLookThrough from their own fields.
 */
using System.Collections.ObjectModel;
using System.Text.RegularExpressions;
using MimeNo.Models;

namespace MimeNo.Engine.Canada;

/// <summary>
/// Resolves each asset to a category of the Canada MCT / LICAT asset tables, its rating row (or the
/// credit quality step when no rating is supplied), and its remaining maturity for the bond, loan and
/// securitisation factors.
/// </summary>
public static class CanadaAssetClassifier
{
    /// <summary>
    /// Builds the profile for one asset. The result and the line may both be null. A null line
    /// means no overrides from the Assets tab. A null result means no credit quality step from the
    /// result and no cash-flow maturity. Every path returns the same rating, maturity and sovereign
    /// values; only the category and its basis differ.
    /// </summary>
    public static CanadaAssetProfile Classify(RunModel run,
        AssetInput asset, AssetResult? result, CanadaAssetLineInput? line, IReadOnlyList<string> categories,
        bool licat)
    {
        // The column name only feeds the basis text. result.Cqs is consulted only when no supplied
        // or agency rating is found.
        var (rating, ratingBasis) = ResolveRating(asset, line?.Rating, licat ? "LICAT_Rating" : "MCT_Rating", result?.Cqs);
        var (maturity, maturityBasis) = ResolveMaturity(run, asset, line?.MaturityYears, licat ? "LICAT_Maturity" : "MCT_Maturity");
        var securitisation = SecuritisationProfiles.Of(run, asset);
        // Under LICAT, a securitisation without a MaturityYears override takes the projected
        // cash-flow weighted maturity instead of the date-based or stated one. A non-finite or
        // non-positive effective maturity leaves the earlier value in place.
        if (licat && securitisation != null && line?.MaturityYears is null && result != null
            && double.IsFinite(result.EffectiveMaturity) && result.EffectiveMaturity > 0.0)
        {
            maturityBasis = "Cash-flow weighted maturity of the projected cash flows (3.1.2)";
            maturity = result.EffectiveMaturity;
        }

        // Derived from the asset class alone, and set on the returned profile whichever category
        // path is taken.
        bool sovereign = IsSovereign(asset);

        // A category supplied on the Assets tab wins when the catalog recognises it.
        string supplied = CanadaItemCatalog.NormalizeCategory(line?.Category, categories);
        // A non-empty normalised value is returned as it stands, skipping the securitisation
        // branches, DefaultCategory and the membership check below.
        if (supplied.Length > 0)
        {
            return new CanadaAssetProfile(supplied, $"Assets tab, {(licat ? "LICAT_Category" : "MCT_Category")}", rating, ratingBasis, maturity, maturityBasis, sovereign);
        }

        string category, basis;
        // The government-agency guarantee is tested before the plain securitisation branch. Such
        // an exposure therefore lands at 0% or at the bond factor, never at the Securitisation
        // category.
        if (securitisation != null && securitisation.Guarantee == "Government agency")
        {
            (category, basis) = GuaranteedByGovernment(securitisation, rating);
        }
        else if (securitisation != null)
        {
            // The profile's own description becomes the basis; a resecuritisation flag on the
            // profile selects the stricter category name.
            var description = $"Securitisation exposure: {securitisation.Describe()}";
            (category, basis) = (securitisation.IsResecuritisation ? "Resecuritisation" : "Securitisation", description);
        }
        else
        {
            (category, basis) = DefaultCategory(asset, result, rating, licat);
        }

        // Any inferred name that the caller's table list lacks is replaced, so this path never
        // returns a category the tables cannot look up.
        if (!categories.Contains(category))
        {
            category = "Other asset";
        }

        return new CanadaAssetProfile(category, basis, rating, ratingBasis, maturity, maturityBasis, sovereign);
    }

    /// <summary>
    /// A securitisation exposure guaranteed by a government agency: 0% when the guarantor is the
    /// Government of Canada, otherwise rated like a debt issue of the guarantor — AA or better at 0%,
    /// below AA at the bond factor. The guarantor rating is the asset's own.
    /// </summary>
    private static (string Category, string Basis) GuaranteedByGovernment(
        SecuritisationProfile securitisation, string ratingRow)
    {
        var guarantee = $"Securitisation exposure guaranteed by a government agency ({securitisation.GuaranteeSource})";
        // An exact, case-sensitive comparison; any other country text, including an empty one,
        // goes to the rating test below.
        if (securitisation.GuarantorCountry == "Canada")
        {
            return ("Government / 0% entity", $"{guarantee}: the Government of Canada (CMHC, NHA MBS), 0%");
        }

        var who = securitisation.GuarantorCountry.Length > 0 ? $"the government of {securitisation.GuarantorCountry}" : "a government";
        // A RowIndex of 0 or 1 means AAA or AA. For example, a row of "A" gives 2 and the bond
        // factor, and "Unrated" gives 7 and also the bond factor.
        return RowIndex(ratingRow) <= 1
            ? ("Government / 0% entity", $"{guarantee}: {who} rated {ratingRow} (AA or better, 0%)")
            : ("Bond / loan", $"{guarantee}: {who} rated {ratingRow} (below AA, bond factor)");
    }

    /// <summary>
    /// The supplied rating, else the lower of two agency ratings, the best dropped when there are three
    /// or more. The credit quality step stands in for an unrated asset.
    /// </summary>
    public static (string Row, string Basis) ResolveRating(AssetInput asset, string? supplied, string column, int? resultCqs = null)
    {
        // A supplied rating wins outright. It is trimmed only for the basis text; RatingRow
        // receives it as given.
        if (!string.IsNullOrWhiteSpace(supplied))
        {
            return (CanadaItemCatalog.RatingRow(supplied), $"Assets tab, {column} ({supplied.Trim()})");
        }

        // A null Ratings collection counts as empty. Entries whose row maps to "Unrated" are
        // dropped before counting, so one recognised rating plus one unrecognised rating counts as
        // one. The list is sorted best first, AAA at 0, and OrderBy is stable, so equal rows keep
        // their input order.
        var ratings = (asset.Ratings ?? new ObservableCollection<AssetRatingInput>())
            .Select(x => (Source: x.Source, Rating: x.Rating, Row: CanadaItemCatalog.RatingRow(x.Rating)))
            .Where(x => x.Row != "Unrated")
            .Select(x => (x.Source, x.Rating, x.Row, Order: RowIndex(x.Row)))
            .OrderBy(x => x.Order)
            .ToList();

        if (ratings.Count == 1)
        {
            return (ratings[0].Row, $"{ratings[0].Source} rating {ratings[0].Rating} (one rating)");
        }

        // After sorting, index 1 is the worse of the two. For example, AA and BBB give BBB.
        if (ratings.Count == 2)
        {
            return (ratings[1].Row, $"Lower of two ratings: {string.Join(", ", ratings.Select(x => $"{x.Source} {x.Rating}"))}");
        }

        // With the best dropped, index 1 is the second-best. For example, AAA, A and BBB give A,
        // and AA, AA and BBB give AA.
        if (ratings.Count >= 3)
        {
            var row = ratings[1].Row;
            return (row, $"Second-best of {ratings.Count} ratings (the best is dropped): {string.Join(", ", ratings.Select(x => $"{x.Source} {x.Rating}"))}");
        }

        // Precedence for the step is the asset's override, then the result's step, then the
        // asset's effective step.
        var cqs = asset.AlvirioCqsOverride ?? resultCqs ?? asset.EffectiveCqs;
        var fromCqs = CanadaItemCatalog.RatingRowFromCqs(cqs);
        // If the step also maps to "Unrated", the row stays "Unrated", which RowIndex treats as
        // the worst.
        return fromCqs != "Unrated"
            ? (fromCqs, $"Credit quality step {cqs} (no agency rating on the Assets tab)")
            : ("Unrated", "No agency rating and no credit quality step");
    }

    /// <summary>
    /// Any other string, including "Unrated" or an unrecognised row, maps to 7. It therefore sorts
    /// last in ResolveRating and fails every "AA or better" test.
    /// </summary>
    public static int RowIndex(string row) => row switch
    {
        "AAA" => 0,
        "AA" => 1,
        "A" => 2,
        "BBB" => 3,
        "BB" => 4,
        "B" => 5,
        "Lower than B" => 6,
        _ => 7,
    };

    /// <summary>
    /// Remaining maturity: the <c>MaturityYears</c> override, else years to the maturity date, else
    /// the asset's stated years to maturity.
    /// </summary>
    public static (double? Maturity, string Basis) ResolveMaturity(RunModel run, AssetInput asset, double? supplied, string column)
    {
        // The override must be finite and non-negative. Zero is accepted here, unlike the stated
        // MaturityYears fallback, which needs a positive value.
        if (supplied is { } years && double.IsFinite(years) && years >= 0.0)
        {
            return (years, $"Assets tab, {column}");
        }

        if (asset.MaturityDate is { } date)
        {
            // Time of day is dropped and days are divided by 365.25. For example, 730.5 days gives
            // 2.0 years. A maturity date before the valuation date clamps to 0, not to a negative
            // term.
            return (Math.Max(0.0, (date.Date - run.ValuationDate.Date).TotalDays / 365.25), $"Remaining term to the maturity date {date:yyyy-MM-dd}");
        }

        // A zero, negative or NaN stated maturity falls through to null.
        if (double.IsFinite(asset.MaturityYears) && asset.MaturityYears > 0.0)
        {
            return (asset.MaturityYears, "Assets tab, MaturityYears");
        }

        // Null means no maturity at all; the profile carries it unchanged to the caller.
        return (null, "No maturity on the Assets tab");
    }

    public static bool IsSovereign(AssetInput asset)
    {
        // The match is case-insensitive after trimming, and a null asset class gives false. The
        // same five class names recur in DefaultCategory and ClassifyLookThrough.
        return (asset.AssetClass ?? string.Empty).Trim().ToLowerInvariant()
            is "sovereign bond" or "nominal gilt" or "inflation-linked gilt" or "us treasury" or "us tips";
    }

    private static bool IsCanadianGovernment(AssetInput asset)
    {
        // A substring search over the lower-cased issuer, issuer group and name. Any province
        // matches through "province of" or "provincial". Because && binds tighter than ||, the
        // currency test applies only together with a sovereign asset class.
        var text = $"{asset.Issuer} {asset.IssuerGroup} {asset.Name}".ToLowerInvariant();
        return text.Contains("government of canada") || text.Contains("province of") || text.Contains("canada housing")
            || text.Contains("provincial") || asset.Currency.Equals("CAD", StringComparison.OrdinalIgnoreCase) && IsSovereign(asset);
    }

    /// <summary>
    /// Without an explicit category the MCT categories are read from the asset class and the CIC
    /// code, which together determine most of them.
    /// </summary>
    private static (string Category, string Basis) DefaultCategory(AssetInput asset, AssetResult? result, string ratingRow, bool licat)
    {
        // HasAny matches substrings of the combined lower-case text, while HasWord needs word
        // boundaries. HasWord("insured") does not match "uninsured", and HasWord("ils") does not
        // match "details".
        var name = $"{asset.Name} {asset.LoanSubtypeDisplay} {asset.AlternativeSubtypeDisplay}".ToLowerInvariant();
        bool HasAny(params string[] words) => words.Any(x => name.Contains(x, StringComparison.Ordinal));
        bool HasWord(params string[] words) => words.Any(x => Regex.IsMatch(name, $@"\b{Regex.Escape(x)}\b"));

        var assetClass = (asset.AssetClass ?? string.Empty).Trim();
        var basis = $"Inferred from the asset class '{assetClass}'";
        // The CIC category is the last two characters of the code; unlisted is set only for the XL
        // and XT prefixes.
        var (cic, unlisted) = Cic(asset);

        // The issuer type settles the exposures drawn by who issued rather than by what it is:
        // debt of a province, a municipality, an agency, a multilateral body or a regional government.
        var issuer = IssuerTypes.PublicDebtType(asset);
        // A non-central public issuer is settled by who issued the debt, before the asset class is
        // read. A central-government issuer instead reroutes the asset to the sovereign branch
        // below.
        if (issuer.Length > 0 && !IssuerTypes.IsCentral(issuer))
        {
            return PublicIssuer(asset, issuer, ratingRow, $"{basis} and {IssuerTypes.Resolve(asset).Source}");
        }

        var centralGovernment = IssuerTypes.IsCentral(issuer);
        var effectiveClass = centralGovernment ? "sovereign bond" : assetClass.ToLowerInvariant();

        // A corporate bond with CIC 23 or 24 (commercial paper, money market instrument) takes the short-term rating factors.
        if (effectiveClass == "corporate bond" && cic is "23" or "24")
        {
            // The short-term test only reaches CIC 23 or 24 on a corporate bond; any other
            // corporate bond goes on to the Bond / loan case.
            var factor = cic == "23" ? "commercial paper" : "money market instrument";
            return ("Short-term instrument", $"{basis} and CIC {cic}: {factor} (short-term rating factors{(licat ? ", LICAT 3.1.3" : ", MCT 6.1")})");
        }

        switch (effectiveClass)
        {
            case "sovereign bond" or "nominal gilt" or "inflation-linked gilt" or "us treasury" or "us tips":
                // The Canadian-government test reads the issuer texts and the asset's own class,
                // not effectiveClass. A foreign sovereign is split by rating: AA or better gives
                // 0%, anything else gives the bond factor.
                return IsCanadianGovernment(asset)
                    ? ("Government / 0% entity", $"{basis}: Government of Canada or a province (0%)")
                    : (RowIndex(ratingRow) <= 1
                        ? ("Government / 0% entity", $"{basis}: sovereign rated {ratingRow} (AA or better, 0%)")
                        : ("Bond / loan", $"{basis}: sovereign rated {ratingRow} (below AA, bond factor)"));

            case "corporate bond" or "covered bond" or "infrastructure debt" or "structured / optional fixed income":
                return ("Bond / loan", basis);

            case "securitisation tranche":
            {
                // Both the sub-category and the name text are checked, so either one can mark a
                // resecuritisation.
                if (SecuritisationProfiles.IsResecuritisationName(asset.SecuritisationSubCategory + " " + name))
                {
                    return ("Resecuritisation", $"{basis} and a resecuritisation sub-category");
                }

                return ("Securitisation", basis);
            }

            case "direct loan / mortgage":
            {
                var subtype = (asset.LoanSubtype ?? string.Empty).ToLowerInvariant();
                // Policy loans are tested first, so a policy loan whose name also mentions a
                // mortgage still goes to 0%.
                if (subtype.Contains("policy") || HasAny("policy loan") || cic == "86")
                {
                    return ("Government / 0% entity", $"{basis}: policy loan secured by the cash surrender value (0%)");
                }

                // "Government" gives insured. An empty value lets the keyword test decide. Any
                // other non-empty value skips the keyword test and moves on to the subtype checks.
                var insurance = RealEstateCatalog.MortgageInsuranceOf(asset);
                if (insurance == "Government")
                {
                    return ("Mortgage — insured (CMHC / NHA)", $"{basis}: insured by a government body (MortgageInsurance Government)");
                }

                if (insurance.Length == 0 && HasWord("insured", "cmhc", "nha"))
                {
                    return ("Mortgage — insured (CMHC / NHA)", $"{basis}: insured mortgage");
                }

                // Tested before the residential and commercial checks, so a mezzanine loan on
                // residential property takes the bond factor.
                if (subtype.Contains("mezzanine"))
                {
                    return ("Bond / loan", $"{basis}: mezzanine loan (bond factor by rating, 6% unrated)");
                }

                if (subtype.Contains("residential") || subtype.Contains("equity release")
                    || HasAny("residential", "equity release", "lifetime mortgage", "reverse mortgage"))
                {
                    // The loan-to-value is used only when the collateral value is positive;
                    // otherwise it is NaN and the mortgage is non-qualifying. For example, 0.75
                    // qualifies, while 0.85 or a missing collateral value does not.
                    var ltv = asset.LoanCollateralValue > 0.0 ? asset.LoanLtv : double.NaN;
                    return double.IsFinite(ltv) && ltv <= 0.80
                        ? ("Mortgage — qualifying residential", $"{basis}: residential mortgage with loan-to-value {ltv:P0} (80% or less)")
                        : ("Mortgage — non-qualifying residential", basis + (double.IsFinite(ltv) ? $": residential mortgage with loan-to-value {ltv:P0} (above 80%)" : ": residential mortgage without a collateral value"));
                }

                // Checked after the residential test and before the commercial one, so a
                // residential development goes residential and a construction mortgage does not
                // become commercial.
                if (HasAny("construction", "development", "land"))
                {
                    return ("Mortgage — land or construction", $"{basis}: land or construction financing");
                }

                if (subtype.Contains("mortgage") || subtype.Contains("real estate") || HasAny("mortgage", "commercial real estate") || cic == "84")
                {
                    return ("Mortgage — commercial", $"{basis}: commercial mortgage");
                }

                // A direct loan that none of the tests above matched.
                return ("Bond / loan", $"{basis}: loan (bond factor by rating, 6% unrated)");
            }

            case "equity":
                // CIC 34 is tested first, so preferred shares never reach the infrastructure or
                // common-equity branches.
                if (cic == "34")
                {
                    return ("Preferred share", $"{basis} and CIC 34 (preferred equity)");
                }

                // Under LICAT only. Under the MCT, a Canadian infrastructure equity falls to the
                // common-equity tests below.
                if (licat && InvestmentKinds.IsInfrastructureEquity(asset) && IsCanadian(asset))
                {
                    return ("Infrastructure equity (Canadian permitted entity)", $"{basis}: infrastructure equity of a Canadian entity (a permitted infrastructure entity, 30%)");
                }

                // Name words are tested before the CIC prefix; either one marks the equity as
                // unlisted.
                if (HasAny("unlisted", "private"))
                {
                    return ("Common equity — unlisted / private", $"{basis} and 'unlisted' / 'private' in the name");
                }

                if (unlisted)
                {
                    return ("Common equity — unlisted / private", $"{basis} and a CIC code for unlisted securities (XL / XT)");
                }

                return HasAny("emerging")
                    ? ("Common equity — listed, other market", $"{basis} and 'emerging' in the name")
                    : ("Common equity — listed, developed market", $"{basis}: listed, developed market");

            case "property":
                // An exact PropertyUse of "Own use" or "Investment" wins. Otherwise, name words or
                // CIC 93 or 95 mark the property as owner-occupied, and everything else is
                // investment property.
                return asset.PropertyUse == "Own use"
                    ? ("Owner-occupied property", $"{basis}: held for own use (PropertyUse)")
                    : asset.PropertyUse == "Investment"
                        ? ("Investment property", $"{basis}: held for investment (PropertyUse)")
                        : HasAny("own use", "owner-occupied", "owner occupied", "head office") || cic is "93" or "95"
                            ? ("Owner-occupied property", basis + (cic is "93" or "95" ? $" and CIC {cic}: held for own use" : ": owner-occupied"))
                            : ("Investment property", $"{basis}: held for investment");

            case "cash / deposit":
                // Cash on premises needs a name word or CIC 71; every other cash line is a bank
                // deposit.
                return HasAny("on premises", "petty") || cic == "71"
                    ? ("Cash on premises", $"{basis}{(cic == "71" ? " and CIC 71: cash (notes and coins)" : ": cash held on premises")}")
                    : ("Deposit / demand balance", $"{basis}: deposit or demand balance with a bank");

            case "fund / ciu":
                // The category is the same either way; only the basis text differs. A null result
                // makes the conditional count null, which compares as false and gives the
                // no-look-through text.
                return ("Fund (look-through)", result?.LookThroughExposures.Count > 0
                    ? $"{basis}: the fund's look-through holdings are charged"
                    : $"{basis}: no look-through; charged as common equity (the highest-charge holding it may hold)");

            case "alternative / ils":
                // The investment kind is tested first, then the name words below, so an
                // insurance-linked note found either way takes the bond factor.
                if (InvestmentKinds.IsInsuranceLinked(InvestmentKinds.Of(asset)))
                {
                    return ("Bond / loan", $"{basis}: insurance-linked note (bond factor by rating)");
                }

                // Debt-like alternatives carry a bond factor; equity-like ones (a private equity or
                // hedge fund) fall to the common-equity factor.
                if (HasAny("insurance-linked", "cat bond", "catastrophe bond", "private debt", "private credit", "direct lending") || HasWord("ils"))
                {
                    return ("Bond / loan", $"{basis}: debt-like alternative (bond factor by rating)");
                }

                // Only under the MCT. Under LICAT, commodities fall through to unlisted equity.
                if (!licat && HasAny("gold", "silver", "precious metal", "commodit"))
                {
                    return ("Other market risk exposure", $"{basis}: commodity or precious-metal exposure (MCT 5.5 other market risk)");
                }

                return ("Common equity — unlisted / private", $"{basis}: unlisted equity-like alternative");

            default:
                // For classes not named above, the name words are tried in this order before the
                // CIC code.
                if (HasAny("receivable", "debtor", "premiums due"))
                {
                    return ("Receivable — under 60 days", $"{basis}: receivable");
                }

                if (HasAny("held for sale"))
                {
                    return ("Asset held for sale", $"{basis}: held for sale");
                }

                if (HasAny("goodwill", "intangible"))
                {
                    return ("Excluded — deducted from capital", $"{basis}: deducted from capital");
                }

                // Still unresolved: read the CIC code, then fall to the other asset factor.
                var fromCic = FromCic(cic, unlisted, ratingRow);
                // A null from FromCic means the code gave no category, and the asset falls to the
                // other asset factor.
                if (fromCic is not null)
                {
                    return (fromCic.Value.Category, $"{basis} and CIC {cic}: {fromCic.Value.Basis}");
                }

                return ("Other asset", $"{basis}: not otherwise identified (other asset factor)");
        }
    }

    /// <summary>
    /// A public issuer other than a central government: a provincial or municipal authority, a
    /// multilateral body, a government agency, or a regional government inside or outside Canada.
    /// An issuer outside Canada takes the bond factor by its rating, unless its debt is guaranteed
    /// by a central government rated AA or better.
    /// </summary>
    private static (string Category, string Basis) PublicIssuer(AssetInput asset, string issuerType, string ratingRow, string basis)
    {
        // Domestic means the issuer country is Canada, the Canadian-government text test passes,
        // or the currency is CAD with no issuer country. Only the guaranteed-agency and
        // regional-government cases depend on it.
        bool domestic = asset.IssuerCountry == "Canada" || IsCanadianGovernment(asset)
            || (asset.Currency.Equals("CAD", StringComparison.OrdinalIgnoreCase) && asset.IssuerCountry.Length == 0);
        // A non-domestic guaranteed agency or regional government matches no case here and is
        // handled after the switch.
        switch (issuerType)
        {
            case "Multilateral development bank" or "International organisation":
                return ("Government / 0% entity", $"{basis}: a multilateral development bank or international organisation (0%)");
            case "Government agency, guaranteed" when domestic:
                return ("Government / 0% entity", $"{basis}: debt guaranteed by the Government of Canada or a province (0%)");
            case "Regional government" when domestic:
                return ("Government / 0% entity", $"{basis}: a Canadian province or territory (0%)");
            case "Local authority":
                return ("Bond / loan", $"{basis}: a municipality or local authority (bond factor by rating)");
        }

        // A non-domestic guaranteed agency is split by rating at AA. Every other issuer type
        // reaching this line takes the bond factor, with the basis naming a regional government or
        // an unguaranteed agency.
        return issuerType == "Government agency, guaranteed"
            ? (RowIndex(ratingRow) <= 1
                ? ("Government / 0% entity", $"{basis}: debt guaranteed by a central government, rated {ratingRow} (AA or better, 0%)")
                : ("Bond / loan", $"{basis}: debt guaranteed by a central government, rated {ratingRow} (below AA, bond factor)"))
            : ("Bond / loan", issuerType == "Regional government"
                ? $"{basis}: a regional government outside Canada (bond factor by rating)"
                : $"{basis}: a government agency without a government guarantee (bond factor by rating)");
    }

    private static (string Cic, bool Unlisted) Cic(AssetInput asset)
    {
        // For example, "xl31" becomes "XL31", giving ("31", true), and "DE21" gives ("21", false).
        // A code shorter than two characters is returned as it is, and FromCic then rejects it.
        var code = (asset.EffectiveCicCode ?? string.Empty).Trim().ToUpperInvariant();
        var unlisted = code.Length == 4 && (code.StartsWith("XL", StringComparison.Ordinal) || code.StartsWith("XT", StringComparison.Ordinal));
        return (code.Length >= 2 ? code[^2..] : code, unlisted);
    }

    private static (string Category, string Basis)? FromCic(string cic, bool unlisted, string ratingRow)
    {
        // Codes ending in 99 or 09, and codes not exactly two characters long, give no category.
        if (cic.Length != 2 || cic == "99" || cic == "09")
        {
            return null;
        }

        // The first digit selects the family; a leading 0 or a letter gives null. Family 1 is
        // split at AA like a sovereign, and families 3, 7, 8 and 9 are refined by the full code or
        // the unlisted flag.
        return cic[0] switch
        {
            '1' => RowIndex(ratingRow) <= 1
                ? ("Government / 0% entity", $"government bond rated {ratingRow} (AA or better, 0%)")
                : ("Bond / loan", "government bond (bond factor by rating)"),
            '2' => ("Bond / loan", "corporate bond"),
            '5' => ("Bond / loan", "structured note"),
            '3' => cic == "34"
                ? ("Preferred share", "preferred equity")
                : unlisted
                    ? ("Common equity — unlisted / private", "unlisted equity")
                    : ("Common equity — listed, developed market", "listed equity"),
            '4' => ("Fund (look-through)", "collective investment undertaking"),
            '6' => ("Securitisation", "collateralised security"),
            '7' => cic == "71" ? ("Cash on premises", "cash") : ("Deposit / demand balance", "deposit"),
            '8' => cic switch
            {
                "86" => ("Government / 0% entity", "loan on a policy (0%)"),
                "84" => ("Mortgage — commercial", "mortgage"),
                _ => ("Bond / loan", "loan (bond factor by rating)"),
            },
            '9' => cic is "93" or "95"
                ? ("Owner-occupied property", "property for own use")
                : ("Investment property", "property"),
            _ => null,
        };
    }

    /// <summary>
    /// The look-through treatment of a fund holding: the category (from the holding's investment kind,
    /// else its asset class), the agency rating row (or credit quality step), and its duration
    /// (modified, else effective).
    /// </summary>
    public static (string Category, string RatingRow, double? Duration) ClassifyLookThrough(FundLookThroughExposure e, bool licat = true)
    {
        // The holding's own rating is tried first; an "Unrated" row falls back to its credit
        // quality step.
        var row = CanadaItemCatalog.RatingRow(e.AlvirioRating);
        if (row == "Unrated")
        {
            row = CanadaItemCatalog.RatingRowFromCqs(e.Cqs);
        }

        var assetClass = (e.AssetClass ?? string.Empty).Trim().ToLowerInvariant();
        // Modified duration is preferred and effective duration is the fallback. A non-positive
        // value counts as missing, and if both are missing the duration is null.
        double? duration = e.ModifiedDuration > 0.0 ? e.ModifiedDuration : (e.EffectiveDuration > 0.0 ? e.EffectiveDuration : null);

        // The investment kind of a holding settles its category before its asset class does.
        string? category = e.InvestmentKind switch
        {
            "Residential mortgage" or "Equity release mortgage" => e.LoanToValue is <= 0.80 ? "Mortgage — qualifying residential" : "Mortgage — non-qualifying residential",
            "Commercial mortgage" => "Mortgage — commercial",
            "Policy loan" => "Government / 0% entity",
            "Infrastructure debt" or "Private credit" or "Catastrophe bond" or "Other insurance-linked security" => "Bond / loan",
            "Private equity" or "Hedge fund" or "Other alternative" or "Infrastructure equity" => "Common equity — unlisted / private",
            // A commodity is other market risk under the MCT (5.5); LICAT takes it as unlisted equity.
            "Commodity" => licat ? "Common equity — unlisted / private" : "Other market risk exposure",
            _ => null,
        };
        // A holding whose investment kind is mapped above returns at once. For the residential
        // kinds, a null LoanToValue fails the "<= 0.80" pattern and gives non-qualifying.
        if (category is not null)
        {
            return (category, row, duration);
        }

        // Equity-like classes are split by comparing the Type 2 exposure with the absolute Type 1
        // exposure. For example, Type 1 100 and Type 2 150 give "other market". An unknown class
        // is judged by its exposures: any equity total above 1e-9 gives listed equity, then
        // property SCR or "property" in the class gives investment property, and otherwise Bond /
        // loan.
        category = assetClass switch
        {
            "sovereign bond" or "nominal gilt" or "inflation-linked gilt" or "us treasury" or "us tips" =>
                RowIndex(row) <= 1 ? "Government / 0% entity" : "Bond / loan",
            "corporate bond" or "covered bond" or "infrastructure debt" or "structured / optional fixed income"
                or "direct loan / mortgage" => "Bond / loan",
            "securitisation tranche" => "Securitisation",
            "equity" or "alternative / ils" or "fund / ciu" => e.EquityType2Exposure > Math.Abs(e.EquityType1Exposure)
                ? "Common equity — listed, other market" : "Common equity — listed, developed market",
            "property" => "Investment property",
            "cash / deposit" => "Deposit / demand balance",
            _ => e.EquityType1Exposure + e.EquityType2Exposure > 1e-9 ? "Common equity — listed, developed market"
                : e.PropertyScr > 1e-9 || assetClass.Contains("property", StringComparison.Ordinal) ? "Investment property" : "Bond / loan",
        };
        return (category, row, duration);
    }

    /// <summary>
    /// The category of a fund whose holdings are not reported: unlisted equity for a fund of other
    /// equity-like alternatives, insurance-linked securities or infrastructure equity; otherwise listed
    /// equity in a developed market.
    /// </summary>
    public static string NoLookThroughCategory(RunModel run, AssetInput asset)
    {
        // Unlisted equity for other equity-like, insurance-linked or infrastructure-equity funds;
        // every other fund kind counts as listed, developed-market equity.
        var kind = InvestmentKinds.FundKind(run, asset);
        return InvestmentKinds.IsOtherEquityLike(kind) || InvestmentKinds.IsInsuranceLinked(kind) || kind == "Infrastructure equity"
            ? "Common equity — unlisted / private" : "Common equity — listed, developed market";
    }

    /// <summary>
    /// Unlike the domestic test in PublicIssuer, this reads only the issuer country and currency,
    /// not the issuer or name text.
    /// </summary>
    private static bool IsCanadian(AssetInput asset) => asset.IssuerCountry == "Canada"
        || (asset.IssuerCountry.Length == 0 && asset.Currency.Equals("CAD", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// These predicates compare exact category names, including the em dashes, so they must stay in
    /// step with the names returned above.
    /// </summary>
    public static bool IsEquityCategory(string category) => category is "Common equity — listed, developed market" or "Common equity — listed, other market"
        or "Common equity — unlisted / private" or "Infrastructure equity (Canadian permitted entity)";

    public static bool IsPropertyCategory(string category) => category is "Investment property" or "Owner-occupied property";

    public static bool IsMortgage(string category) => category is "Mortgage — insured (CMHC / NHA)" or "Mortgage — qualifying residential"
        or "Mortgage — non-qualifying residential" or "Mortgage — commercial" or "Mortgage — land or construction";
}
