/*
 * Turns the input rows for assets, liabilities and derivative counterparties into HKRBC
 * categories, Sch. 6 bands, durations, business lines and projection models. Every resolver
 * returns a plain-English citation next to its value. Classify is the entry point for assets: it
 * takes the category from a declared value, a securitisation profile or DefaultCategory, then
 * calls ResolveBand, ResolveDuration and the shared maturity resolver, and uses the duration as a
 * fallback maturity. ResolveLiability settles business, then the long-term class or the general
 * line through GeneralLineFromName, and ModelKind reads that class. The text helpers at the end
 * match lower-cased, space-padded haystacks ordinally, so callers lower-case first. Nothing here
 * keeps state between calls.
 */
using MimeNo.Engine.Canada;
using MimeNo.Models;
using System.Globalization;
using System.Text.RegularExpressions;

namespace MimeNo.Engine.HongKong;

/// <summary>
/// Classifies assets, liabilities and derivative counterparties under the HKRBC.
///
/// Each resolution returns its value together with the citation of every input it used, so the register
/// and the audit report show the path from the input to the charge.
/// </summary>
public static class HkRbcClassifier
{
    /// <summary>Classifies one asset into its HKRBC category, scenario type and Sch. 6 band.</summary>
    public static HkRbcAssetProfile Classify(RunModel run, AssetInput asset, AssetResult? result,
                                             HkRbcAssetLineInput? line)
    {
        // A declared category wins; otherwise a securitisation exposure is classified as such, and
        // anything else falls back to the default for its asset class.
        var category = HkRbcItemCatalog.NormalizeAssetCategory(line?.Category);
        // The securitisation profile is looked up only when no category was declared. A non-null
        // result sends the asset to the securitisation branch ahead of the class default.
        var structured = category.Length == 0 ? SecuritisationProfiles.Of(run, asset) : null;
        string categoryCitation;
        if (category.Length > 0)
        {
            categoryCitation = "Assets tab, HKRBC_Category";
        }
        else if (structured != null)
        {
            // The profile's own description goes into the citation, so the audit trail names the
            // tranche features that triggered the branch.
            categoryCitation = "Securitisation exposure: " + structured.Describe()
                               + " (credit spread risk on the tranche, GL36 10.4)";
            category = "Securitisation or structured product";
        }
        else
        {
            (category, categoryCitation) = DefaultCategory(run, asset, result,
                FundLookThroughValuation.IsDeclaredPropertyFund(run, asset));
        }

        // The band is resolved on its own and does not depend on the category chosen above. A null
        // result simply passes no credit quality step.
        var (band, bandCitation) = ResolveBand(asset, line?.RatingBand, result?.Cqs);
        // Duration is resolved before maturity because the maturity fallback below reuses it.
        var (duration, durationCitation) = ResolveDuration(run, asset, result, line?.Duration);
        // Without a maturity, a populated duration is used as the term to maturity.
        var (maturity, maturityCitation) = CanadaAssetClassifier.ResolveMaturity(run, asset, null,
            "HKRBC_Duration");
        // Example: no maturity is found and the duration resolves to 4.2, so maturity becomes 4.2.
        // The maturity citation is replaced outright, not appended to.
        if (maturity is null && duration is { } term)
        {
            maturityCitation = "No maturity: the spread duration is used as the term to maturity";
            maturity = term;
        }

        // The profile keeps each value beside its citation in the order category, band, duration,
        // maturity.
        return new HkRbcAssetProfile(category, categoryCitation, band, bandCitation, duration,
            durationCitation, maturity, maturityCitation);
    }

    /// <summary>
    /// Resolves the Sch. 6 band from a declared HKRBC_RatingBand, else the ratings on the Assets tab,
    /// else the shared credit quality step.
    /// </summary>
    public static (string band, string citation) ResolveBand(AssetInput asset, string? supplied, int? resultCqs)
    {
        // A blank declared band is skipped. A non-blank one that the catalog cannot normalise (an
        // empty result) also falls through to the ratings instead of failing.
        if (!string.IsNullOrWhiteSpace(supplied))
        {
            var normalized = HkRbcItemCatalog.NormalizeRatingBand(supplied);
            if (normalized.Length > 0)
            {
                // The citation quotes the user's trimmed text, not the normalised band, so the
                // register shows what was entered.
                return (normalized, $"Assets tab, HKRBC_RatingBand ({supplied.Trim()})");
            }
        }

        // With several ratings the second highest band is taken (Sch. 6 s.3(2)); the ratings of
        // agencies outside Sch. 6 Table 1 are used only where no specified agency rated the asset.
        var graded = (asset.Ratings ?? [])
            .Where(x => !string.IsNullOrWhiteSpace(x.Rating)
                        && RatingScale.CanonicalNotch(x.Rating) != "NR"
                        && HkRbcItemCatalog.BandFromRating(x.Rating).Length > 0)
            .Select(x => (x.Source, x.Rating, Band: HkRbcItemCatalog.BandFromRating(x.Rating),
                Within: IsSpecifiedAgency(x.Source)))
            .OrderBy(x => HkRbcItemCatalog.BandIndex(x.Band))
            .ToList();
        // Only ratings from specified agencies are kept here. The full graded list is used only
        // when none of them is specified.
        var within = graded.Where(x => x.Within).ToList();
        var pool = within.Count > 0 ? within : graded;
        if (pool.Count > 0)
        {
            // The list is in ascending band index, so pool[1] is the second entry. Example: bands
            // at indices 1, 3 and 4 give the index-3 rating. Because OrderBy is stable, two
            // ratings in the same band keep their input order, and a tie for the best band returns
            // that same band.
            var direct = pool.Count == 1 ? pool[0] : pool[1];
            var citation = pool.Count == 1
                ? $"{direct.Source} rating {direct.Rating}"
                : $"{direct.Source} rating {direct.Rating} (the second highest band of {pool.Count} ratings, Sch. 6 s.3(2))";
            // This note is added only when specified ratings exist and at least one graded rating
            // from another agency was dropped.
            if (within.Count > 0 && pool.Count < graded.Count)
            {
                citation += "; the ratings of agencies outside Sch. 6 Table 1 are not used (s.3(3))";
            }

            // Without any specified agency the band still comes from the grade. The appended text
            // tells the user to declare HKRBC_RatingBand instead.
            if (within.Count == 0)
            {
                citation += "; no specified rating agency of Sch. 6 Table 1: the rating is mapped by its grade, "
                            + "whereas s.3(3)–(4) map it by the agency's average 3-year cumulative default rate "
                            + "(Table 2) — enter HKRBC_RatingBand";
            }

            return (direct.Band, citation);
        }

        // Precedence is the asset's override, then the CQS from the shared valuation, then the
        // asset's effective CQS. The first non-null value wins.
        int? cqs = asset.AlvirioCqsOverride ?? resultCqs ?? asset.EffectiveCqs;
        var bandFromCqs = HkRbcItemCatalog.BandFromCqs(cqs);
        // An empty mapping, whether from a null or an unmapped step, is reported as "Unrated"
        // rather than as an error.
        if (bandFromCqs.Length == 0)
        {
            return ("Unrated", "No rating: unrated");
        }

        return (bandFromCqs, $"Credit quality step {cqs} (no rating on the Assets tab)");
    }

    /// <summary>
    /// Whether a rating source is a specified rating agency of Sch. 6 Table 1; an unnamed or 'other'
    /// source counts as one.
    /// </summary>
    public static bool IsSpecifiedAgency(string? source)
    {
        // The key is lower-cased and keeps only letters and digits. Examples: "Moody's" becomes
        // "moodys" and matches "moody", "A.M. Best" becomes "ambest", and "S&P" becomes "sp".
        var key = new string((source ?? string.Empty).ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());
        // A null, empty or punctuation-only source, and the literal "other", count as specified.
        // Such ratings therefore enter the preferred pool in ResolveBand.
        if (key.Length == 0 || key == "other")
        {
            return true;
        }

        return key is "sp" or "snp" or "best"
               || key.StartsWith("sandp", StringComparison.Ordinal)
               || key.Contains("standard", StringComparison.Ordinal)
               || key.Contains("moody", StringComparison.Ordinal)
               || key.Contains("fitch", StringComparison.Ordinal)
               || key.Contains("ambest", StringComparison.Ordinal)
               || key.Contains("jcr", StringComparison.Ordinal)
               || key.Contains("japancredit", StringComparison.Ordinal)
               || key.Contains("dbrs", StringComparison.Ordinal)
               || key.Contains("morningstar", StringComparison.Ordinal);
    }

    /// <summary>
    /// Resolves a derivative counterparty's Sch. 6 band from a declared HKRBC_CounterpartyBand, else
    /// the ICS rating category of the counterparty, else the counterparty's credit quality step.
    /// </summary>
    public static (string band, string citation) TradeBand(HkRbcTradeLineInput? line, int? icsCategory, int? cqs)
    {
        // If CounterpartyBand is not blank, line must be non-null, which lets the following lines
        // dereference it. Unrecognised text falls through to the next source.
        if (!string.IsNullOrWhiteSpace(line?.CounterpartyBand))
        {
            var normalized = HkRbcItemCatalog.NormalizeRatingBand(line.CounterpartyBand);
            if (normalized.Length > 0)
            {
                return (normalized,
                    $"Derivative / financing details, HKRBC_CounterpartyBand ({line.CounterpartyBand.Trim()})");
            }
        }

        // Only ICS categories 1 to 7 are accepted, and the number itself becomes the band.
        // Example: 3 gives "3", while 0, 8 or null fall through. The invariant culture keeps the
        // digits stable.
        if (icsCategory is >= 1 and <= 7)
        {
            return (icsCategory.Value.ToString(CultureInfo.InvariantCulture),
                $"ICS rating category {icsCategory} of the counterparty");
        }

        // The counterparty's credit quality step is the last source. An empty mapping produces
        // "Unrated".
        var band = HkRbcItemCatalog.BandFromCqs(cqs);
        if (band.Length > 0)
        {
            return (band, $"Counterparty credit quality step {cqs}");
        }

        return ("Unrated", "No counterparty rating: unrated");
    }

    /// <summary>The spread duration: the supplied HKRBC_Duration, else the run's fixed-income duration.</summary>
    public static (double? duration, string citation) ResolveDuration(RunModel run, AssetInput asset,
                                                                      AssetResult? result, double? supplied)
    {
        // A supplied duration is accepted when it is finite and non-negative, so an explicit 0 is
        // kept. NaN, infinities and negatives are ignored.
        if (supplied is { } typed && double.IsFinite(typed) && typed >= 0)
        {
            return (typed, "Assets tab, HKRBC_Duration");
        }

        // A duration fixed by the run's regime comes next. Item1 carries the value and Item2 its
        // citation.
        if (FixedIncomeDurations.ForRegime(run, asset, result) is { } regime)
        {
            return (regime.Item1, regime.Item2);
        }

        // Modified duration is preferred to effective duration. Both must be finite and strictly
        // positive, so a zero from the valuation does not stop the search.
        if (result is not null && double.IsFinite(result.ModifiedDuration) && result.ModifiedDuration > 0)
        {
            return (result.ModifiedDuration, "Modified duration of the shared valuation");
        }

        if (result is not null && double.IsFinite(result.EffectiveDuration) && result.EffectiveDuration > 0)
        {
            return (result.EffectiveDuration, "Effective duration of the shared valuation");
        }

        // The last resort is the remaining term, fetched with the same arguments Classify uses.
        // Only when that is also missing does the duration become null.
        var (maturity, maturityCitation) =
            CanadaAssetClassifier.ResolveMaturity(run, asset, null, "HKRBC_Duration");
        if (maturity is null)
        {
            return (null, "No duration or term");
        }

        return (maturity.Value, $"{maturityCitation} (remaining term in place of the duration)");
    }

    private static (string category, string citation) DefaultCategory(RunModel run, AssetInput asset,
                                                                      AssetResult? result,
                                                                      bool declaredPropertyFund = false)
    {
        // The class is trimmed and lower-cased so it matches the lower-case case labels of both
        // switches.
        var assetClass = (asset.AssetClass ?? string.Empty).Trim().ToLowerInvariant();
        // Shared haystack: the asset name, issuer, issuer group and sub-type display strings
        var text = $" {asset.Name} {asset.Issuer} {asset.IssuerGroup} {asset.LoanSubtypeDisplay} {asset.AlternativeSubtypeDisplay} "
            .ToLowerInvariant();
        const string inferred = "Inferred from the asset class '";
        // The citation quotes the raw AssetClass, not the normalised one, so it shows exactly what
        // was entered.
        string citation = inferred + asset.AssetClass + "'";
        var cic = (asset.EffectiveCicCode ?? string.Empty).Trim().ToUpperInvariant();
        // The group is the last two characters of the CIC, for example "XL31" gives "31". A
        // one-character code stays as it is and later fails the length-2 test. The security-type
        // flag is set only for four-character codes starting XL or XT, and it marks equity as
        // unlisted.
        var cicGroup = cic.Length >= 2 ? cic[^2..] : cic;
        var cicSecurityType = cic.Length == 4 && (cic.StartsWith("XL", StringComparison.Ordinal)
                                                  || cic.StartsWith("XT", StringComparison.Ordinal));

        // Outside the fixed-income and cash classes, a name naming a crypto asset settles the category
        switch (assetClass)
        {
            case "sovereign bond":
            case "corporate bond":
            case "cash / deposit":
            case "nominal gilt":
            case "covered bond":
            case "inflation-linked gilt":
            case "us treasury":
            case "us tips":
            case "structured / optional fixed income":
            case "infrastructure debt":
            case "securitisation tranche":
            case "direct loan / mortgage":
                break;
            default:
                if (text.IsCryptoAsset())
                {
                    return ("Crypto asset", citation + " and the name: crypto asset");
                }

                break;
        }

        // The declared public debt type outranks the class default
        var declaredDebt = IssuerTypes.DeclaredPublicDebtType(asset);
        // A declared public debt type applies to any class that was not already returned as
        // crypto. It is tested before the class switch, so it overrides the class default.
        if (!string.IsNullOrEmpty(declaredDebt))
        {
            // Item2 of DeclaredWithSource names where the declaration came from, which the
            // citation records.
            var basis = citation + " and " + IssuerTypes.DeclaredWithSource(asset).Item2;
            // The supranational test comes before the central-government test, so a declaration
            // that satisfied both would be treated as supranational.
            if (IssuerTypes.IsSupranational(declaredDebt))
            {
                return ("Multilateral development bank or supranational bond (Sch. 10)",
                    basis + ": multilateral development bank or international organisation");
            }

            if (IssuerTypes.IsClaimOnCentralGovernment(declaredDebt))
            {
                return ("Government or central bank bond",
                    basis + (declaredDebt == "Government agency, guaranteed"
                        ? ": debt guaranteed by a central government"
                        : ": government or central bank bond"));
            }

            // Any other declared public debt type is charged as a corporate or financial bond by
            // its rating.
            return ("Corporate or financial bond",
                basis + ": a regional government, local authority or agency without a central government"
                      + " guarantee (charged by its rating)");
        }

        switch (assetClass)
        {
            // For government classes the name can still redirect to the Sch. 10 supranational
            // category before the government default.
            case "sovereign bond":
            case "nominal gilt":
            case "inflation-linked gilt":
            case "us treasury":
            case "us tips":
                if (text.IsSupranational())
                {
                    return ("Multilateral development bank or supranational bond (Sch. 10)",
                        citation + " and the name: multilateral development bank or supranational");
                }

                return ("Government or central bank bond", citation + ": government bond");
            // Corporate-style classes get the same supranational name check before they fall back
            // to corporate.
            case "corporate bond":
            case "covered bond":
            case "structured / optional fixed income":
                if (text.IsSupranational())
                {
                    return ("Multilateral development bank or supranational bond (Sch. 10)",
                        citation + " and the name: multilateral development bank or supranational");
                }

                return ("Corporate or financial bond", citation + ": corporate or financial bond");
            case "infrastructure debt":
                return ("Infrastructure debt", citation + ": infrastructure debt (credit spread risk)");
            case "securitisation tranche":
                return ("Securitisation or structured product", citation
                    + ": securitisation (credit spread risk on the tranche, GL36 10.4)");
            case "direct loan / mortgage":
                return ("Loan, mortgage loan or private debt", citation
                    + ": loan (credit spread risk by band; unrated row when unrated)");
            case "equity":
                // The private-equity flag is computed up front but decides only the infrastructure
                // and unlisted branches. Precedence runs: strategic, affiliate, infrastructure,
                // unlisted, Type 2, developed market.
                bool privateEquity = cicSecurityType || text.IsAny("unlisted", "private equity", "private");
                // A strategic participation outranks the name-based affiliate branch below
                if (asset.AlvirioEquityTypeResolved == "Strategic participation" || text.IsAny("strategic"))
                {
                    return ("Strategic investment", citation + ": strategic investment (20%)");
                }

                if (text.IsAny("subsidiary", "affiliate", "associate", "joint venture"))
                {
                    return ("Investment in a non-regulated affiliate", citation
                        + " and the name: investment in an affiliate (20%; set "
                        + "HKRBC_Category when it is regulated)");
                }

                // Example: an equity named "Harbour Infrastructure Partners, unlisted" passes
                // neither the strategic nor the affiliate test. It reaches this branch and, with
                // the private-equity flag set, becomes unlisted infrastructure equity.
                if (text.IsInfrastructureAsset() || InvestmentKinds.IsInfrastructureEquity(asset))
                {
                    return privateEquity
                        ? ("Infrastructure equity — unlisted", citation + " and the name: unlisted infrastructure equity")
                        : ("Infrastructure equity — listed", citation + " and the name: listed infrastructure equity");
                }

                if (privateEquity)
                {
                    return ("Other equity (unlisted, private equity)", citation + ": unlisted or private equity (50%)");
                }

                // Only the exact equity type "Type 2" selects emerging market. Anything else,
                // including null, is treated as developed.
                return asset.AlvirioEquityTypeResolved == "Type 2"
                    ? ("Listed equity — emerging market", citation
                        + ": listed equity, Solvency II type 2 read as an emerging market (50%)")
                    : ("Listed equity — developed market", citation + ": listed equity, developed market (40%)");
            case "property":
                // A property whose name reads as infrastructure is charged as unlisted
                // infrastructure equity instead of property.
                return text.IsInfrastructureAsset()
                    ? ("Infrastructure equity — unlisted", citation + " and the name: infrastructure (equity risk, not property)")
                    : ("Property or REIT", citation + ": property or REIT (25%)");
            case "cash / deposit":
                // Only the listed cash-in-hand phrases avoid the bank-deposit default, which
                // carries counterparty default risk.
                return text.IsAny("notes and coins", "cash in hand", "petty cash", "cash on hand")
                    ? ("Cash in hand (notes and coins)", citation + ": cash in hand (no charge)")
                    : ("Bank deposit or cash at bank", citation + ": bank deposit (counterparty default risk)");
            case "fund / ciu":
                // A null exposure list is replaced by an empty one. A look-through aggregate, when
                // one is returned, outranks every other fund rule below.
                var lookThrough = FundLookThroughValuation.KindFromLookThrough(
                    result?.LookThroughExposures ?? new List<FundLookThroughExposure>());
                if (lookThrough is { } aggregated)
                {
                    return aggregated.Item1 switch
                    {
                        FundLookThroughValuation.WholeFundKind.Property =>
                            ("Property or REIT", citation + ": " + aggregated.Item2 + " (25%)"),
                        FundLookThroughValuation.WholeFundKind.Equity =>
                            ("Fund — equity", citation + ": " + aggregated.Item2),
                        FundLookThroughValuation.WholeFundKind.FixedIncome =>
                            ("Fund — fixed income", citation + ": " + aggregated.Item2),
                        _ => ("Fund — mixed", citation + ": " + aggregated.Item2)
                    };
                }

                // The flag comes from Classify's declared property fund check. It is used only
                // when no look-through aggregate was returned.
                if (declaredPropertyFund)
                {
                    return ("Property or REIT", citation
                        + ": real estate fund (PropertyType or fund type Property Fund; property, 25%)");
                }

                if (text.IsAny("reit", "real estate investment trust"))
                {
                    return ("Property or REIT", citation + " and the name: REIT (property, GL36 10.14)");
                }

                // Loan-type, bond, infrastructure-debt and cash mandates are grouped as fixed
                // income. The mandate kind is lower-cased into the citation.
                var fundKind = InvestmentKinds.FundKind(run, asset);
                if (InvestmentKinds.IsLoan(fundKind) || fundKind is "Bond" or "Infrastructure debt" or "Cash")
                {
                    return ("Fund — fixed income", citation + ": a fund of " + fundKind.ToLowerInvariant()
                        + " (fixed income fund, mandate-based look-through)");
                }

                // A name naming a money market, cash or bond fund is the last fixed-income test.
                // Anything else is a fund without look-through.
                return text.IsAny("money market", "cash fund", "bond fund", "fixed income")
                    ? ("Fund — fixed income", citation + " and the name: fixed income fund (mandate-based look-through)")
                    : ("Fund — without look-through", citation
                        + ": fund without look-through (50% equity stress, GL36 10.8–10.15)");
            case "alternative / ils":
                // Alternative assets are tested in this order: infrastructure name, private-debt
                // name, declared insurance-linked kind, insurance-linked name, then the
                // other-equity residual.
                if (text.IsInfrastructureAsset())
                {
                    return ("Infrastructure equity — unlisted", citation + " and the name: infrastructure equity");
                }

                if (text.IsAny("private debt", "private credit", "direct lending", "loan"))
                {
                    return ("Loan, mortgage loan or private debt", citation + " and the name: private debt");
                }

                // An insurance-linked security held through a partnership or opaque vehicle takes the
                // equity stress proxy; otherwise the credit spread proxy of securitisations
                if (InvestmentKinds.IsInsuranceLinked(InvestmentKinds.Of(asset)))
                {
                    // Only the wrapper values "Partnership / LP" and "Opaque vehicle" take the
                    // equity proxy. Any other wrapper, or none, takes the securitisation spread
                    // proxy.
                    return asset.AlternativeWrapperType is "Partnership / LP" or "Opaque vehicle"
                        ? ("Other equity (unlisted, private equity)", citation
                            + ": equity-type insurance-linked security such as a sidecar "
                            + "(equity stress proxy, GL36 10.5)")
                        : ("Securitisation or structured product", citation
                            + ": fixed income insurance-linked security (credit spread proxy, GL36 10.5)");
                }

                // The acronym "ils" is tested as a whole word on the raw name through HasWord, not
                // on the lower-cased haystack.
                return text.IsAny("insurance-linked", "cat bond", "catastrophe bond")
                       || InvestmentKinds.HasWord(asset.Name, "ils")
                    ? ("Securitisation or structured product", citation + " and the name: fixed income insurance-linked security (credit spread proxy, GL36 10.5)")
                    : ("Other equity (unlisted, private equity)", citation + ": other asset (other equity 50%)");
            default:
                // Other classes are read from the name, then from the CIC group; the residual is
                // other equity at 50%
                if (text.IsAny("premium receivable", "premiums receivable", "unpaid premium",
                        "premiums due", "receivable", "debtor", "accrued income"))
                {
                    return ("Premium or other receivable", citation
                        + " and the name: receivable (counterparty default risk)");
                }

                if (text.IsAny("reinsurance asset", "reinsurers' share", "reinsurance recover",
                        "reinsurance contract asset"))
                {
                    return ("Reinsurance recoverable", citation + " and the name: reinsurance recoverable");
                }

                if (text.IsAny("goodwill", "intangible", "deferred tax", "capitalised software",
                        "right-of-use", "right of use"))
                {
                    return ("Deducted from capital (no stress)", citation
                        + ": deducted or outside the PCA (enter deductions in the HKRBC capital items)");
                }

                // Only the first character of the group is switched on. Example: CIC "DE12" gives
                // group "12", first character '1', so it becomes a government bond. A first
                // character of '6', '0' or a letter falls through to the residual below.
                if (cicGroup.Length == 2)
                {
                    switch (cicGroup[0])
                    {
                        case '1':
                            return ("Government or central bank bond", citation + " and CIC " + cicGroup + ": government bond");
                        case '2':
                            return ("Corporate or financial bond", citation + " and CIC " + cicGroup + ": corporate bond");
                        case '3':
                            return cicSecurityType
                                ? ("Other equity (unlisted, private equity)", citation + " and CIC " + cicGroup + ": unlisted equity")
                                : ("Listed equity — developed market", citation + " and CIC " + cicGroup + ": listed equity");
                        case '4':
                            return ("Fund — without look-through", citation + " and CIC " + cicGroup + ": fund");
                        case '5':
                            return ("Securitisation or structured product", citation
                                + " and CIC " + cicGroup + ": structured note or securitisation");
                        case '7':
                            return ("Bank deposit or cash at bank", citation + " and CIC " + cicGroup + ": cash or deposit");
                        case '8':
                            return ("Loan, mortgage loan or private debt", citation + " and CIC " + cicGroup + ": loan");
                        case '9':
                            // Within the '9' groups, only "99" becomes the other-asset
                            // counterparty row. Every other '9x' group is property.
                            return cicGroup == "99"
                                ? ("Other asset (counterparty default risk)", citation
                                    + " and CIC " + cicGroup + ": other asset, no other module addresses it "
                                    + "(counterparty default at its band, r.81(2)(g))")
                                : ("Property or REIT", citation + " and CIC " + cicGroup + ": property");
                    }
                }

                // This residual is also reached when the CIC is missing or too short.
                return ("Other equity (unlisted, private equity)", citation
                    + ": not otherwise identified, other equity (50%; set HKRBC_Category)");
        }
    }

    /// <summary>Resolves a liability's HKRBC business (r.78), line (r.80) and type (r.81).</summary>
    public static HkRbcLiabilityProfile ResolveLiability(LiabilityInput l, HkRbcLiabilityLineInput? line,
                                                          string? companyType)
    {
        // The archetype is trimmed but compared case-sensitively in the business and class tests
        // below.
        var archetype = (l.InsuranceTerms?.ProductArchetype ?? string.Empty).Trim();
        // The liability text is padded and lower-cased so the ordinal IsAny tests match it.
        var text = $" {l.LiabilityClass} {l.Name} ".ToLowerInvariant();
        var citations = new List<string>();
        bool businessFromName = false;

        var business = HkRbcItemCatalog.NormalizeBusiness(line?.Business);
        var declaredLine = HkRbcItemCatalog.NormalizeLine(line?.Line);
        var declaredClass = HkRbcItemCatalog.NormalizeLongTermClass(line?.Class);
        // Business precedence runs: declared business, a declared line (which implies general), a
        // declared class (which implies long-term), the archetype, name keywords, then the company
        // type.
        if (business.Length > 0)
        {
            citations.Add("HKRBC_Business");
        }
        else if (declaredLine.Length > 0)
        {
            business = "General";
            citations.Add("from HKRBC_Line");
        }
        else if (declaredClass.Length > 0)
        {
            business = "Long-term";
            citations.Add("from HKRBC_Class");
        }
        else if (archetype is "Non-life premium provision" or "Non-life claims provision")
        {
            business = "General";
            citations.Add("general business from the archetype '" + archetype + "'");
        }
        else if (archetype is "Immediate annuity" or "Deferred annuity" or "Term protection"
                 or "Whole-life / protection" or "Participating savings" or "Unit-linked business")
        {
            business = "Long-term";
            citations.Add("long-term business from the archetype '" + archetype + "'");
        }
        else if (text.IsAny("non-life", "nonlife", "general insurance",
                     "claims provision", "premium provision", "unearned premium",
                     "outstanding claims", "motor", "property damage", "marine"))
        {
            business = "General";
            citations.Add("general business from the class and name");
        }
        else if (text.IsAny("life", "annuit", "endowment", "unit-linked", "unit linked",
                     "participating", "whole life", "term assurance", "mpf", "pension"))
        {
            business = "Long-term";
            citations.Add("long-term business from the class and name");
        }
        else
        {
            // Only a company type of exactly "General" gives general business. Null or any other
            // value gives long-term. The flag set here, and nowhere else, surfaces as
            // BusinessFromCompanyType.
            business = companyType == "General" ? "General" : "Long-term";
            businessFromName = true;
            citations.Add("no business identified: " + business.ToLowerInvariant()
                          + " from the company type (set HKRBC_Business)");
        }

        // Long-term liabilities return here with empty line and component strings. Any declared
        // line is ignored on this path.
        if (business == "Long-term")
        {
            string longTermClass;
            if (declaredClass.Length > 0)
            {
                longTermClass = declaredClass;
                citations.Add("HKRBC_Class");
            }
            else if (archetype == "Unit-linked business"
                     || text.IsAny("unit-linked", "unit linked", "investment-linked", "investment linked", "ilas"))
            {
                longTermClass = "C — Linked long term";
                citations.Add("Class C (linked) from the archetype or name");
            }
            else if (archetype == "Health / disability"
                     || text.IsAny("permanent health", "disability income", "income protection"))
            {
                longTermClass = "D — Permanent health";
                citations.Add("Class D (permanent health) from the archetype or name");
            }
            else if (text.IsAny("retirement scheme", "mpf", "orso"))
            {
                longTermClass = "G — Retirement scheme management category I";
                citations.Add("Class G (retirement scheme management) from the name; check G, H or I");
            }
            else
            {
                longTermClass = "A — Life and annuity";
                citations.Add("Class A (life and annuity) by default");
            }

            return new HkRbcLiabilityProfile(business, longTermClass, string.Empty, string.Empty,
                string.Join("; ", citations))
            {
                BusinessFromCompanyType = businessFromName
            };
        }

        // The line is marked as defaulted only when GeneralLineFromName reaches its final
        // residual.
        bool lineFromDefault = false;
        string type;
        if (declaredLine.Length > 0)
        {
            type = declaredLine;
            citations.Add("HKRBC_Line");
        }
        else
        {
            (type, lineFromDefault) = GeneralLineFromName(text);
            citations.Add(lineFromDefault
                ? "line not identified: " + type + " (set HKRBC_Line)"
                : "line " + type + " from the class and name");
        }

        var declaredComponent = HkRbcItemCatalog.NormalizeComponent(line?.Component);
        string component;
        if (declaredComponent.Length > 0)
        {
            component = declaredComponent;
            citations.Add("HKRBC_Component");
        }
        else
        {
            // Unlike the earlier archetype tests, this comparison ignores case. Example: "Unearned
            // premium reserve" contains "premium" and becomes a premium liability. A name with
            // none of the listed words defaults to outstanding claims.
            component = archetype.Equals("Non-life premium provision", StringComparison.OrdinalIgnoreCase)
                        || text.IsAny("premium", "unexpired", "unearned")
                ? "Premium liability"
                : "Outstanding claims";
            citations.Add(component.ToLowerInvariant() + " from the archetype or name");
        }

        return new HkRbcLiabilityProfile(business, string.Empty, type, component, string.Join("; ", citations))
        {
            BusinessFromCompanyType = businessFromName, LineFromDefault = lineFromDefault
        };
    }

    /// <summary>Infers the general business line from the liability text (the GL36 line headings).</summary>
    internal static (string line, bool fromDefault) GeneralLineFromName(string text)
    {
        // The text is padded again so patterns such as " car ", " ec " and " xl " match at the
        // edges. It is not lower-cased here, so callers must pass lower-case text.
        text = " " + text + " ";
        // Mortgage lines are settled first, whatever other keywords appear. "reverse" outranks
        // "offshore".
        if (text.IsAny("mortgage"))
        {
            return text.IsAny("reverse")
                ? ("Mortgage — onshore reverse", false)
                : text.IsAny("offshore")
                    ? ("Mortgage — offshore", false)
                    : ("Mortgage — onshore standard", false);
        }

        bool accident = text.IsAny("accident", "health", "medical", "sickness", "travel");
        bool motor = text.IsAny("motor", "vehicle", " car ");
        bool aviation = text.IsAny("aircraft", "aviation");
        bool transit = text.IsAny("cargo", "goods in transit", "transit");
        // The regex accepts "ship" only when no letter or digit precedes it. So "shipping" and
        // "ship" match, while "ownership" and "partnership" do not.
        bool marine = text.IsAny("marine", "hull", "vessel")
                      || Regex.IsMatch(text, "(?<![a-z0-9])ship", RegexOptions.CultureInvariant);
        bool ec = text.IsAny("employees' compensation", "employees compensation", "employee compensation",
            "employees’ compensation", "workers' comp", "workers comp", " ec ");
        bool pecuniary = text.IsAny("credit", "surety", "bond insurance", "guarantee", "pecuniary",
            "financial loss", "legal expense", "business interruption");
        bool liability = text.IsAny("liability", "indemnity", "casualty");
        bool property = text.IsAny("property", "fire", "household", "home", "engineering", "construction", "damage");

        // Non-proportional cover is tested before the proportional flag below, because
        // "proportional" is a substring of "non-proportional". Example: "marine cargo xl treaty"
        // hits " xl " and returns the marine, aviation and transport class.
        if (text.IsAny("non-proportional", "nonproportional", "excess of loss", " xl ",
            "treaty xl", "stop loss", "catastrophe excess"))
        {
            // Within non-proportional cover the priority is employees' compensation, then
            // marine/aviation/transit, motor, accident, pecuniary and liability. Property damage
            // is the fallback.
            if (ec)
            {
                return ("Non-proportional — employees' compensation", false);
            }

            if (aviation || transit || marine)
            {
                return ("Non-proportional — marine, aviation and transport", false);
            }

            if (motor)
            {
                return ("Non-proportional — motor", false);
            }

            if (accident)
            {
                return ("Non-proportional — accident and health", false);
            }

            if (pecuniary)
            {
                return ("Non-proportional — pecuniary loss", false);
            }

            if (liability)
            {
                return ("Non-proportional — general liability", false);
            }

            return ("Non-proportional — property damage", false);
        }

        bool proportional = text.IsAny("proportional", "quota share", "surplus treaty", "inward treaty");
        if (ec)
        {
            // For employees' compensation, proportional reinsurance outranks the construction
            // split. Construction is chosen only when no "non-construction" spelling is present.
            return (proportional
                    ? "Employees' compensation — proportional reinsurance"
                    : text.IsAny("construction") && !text.IsAny("non-construction", "non construction", "nonconstruction")
                        ? "Employees' compensation — construction"
                        : "Employees' compensation — non-construction", false);
        }

        // Example: "motor third party liability" has both the motor and liability flags and stops
        // here as Motor. Only the order of the tests decides this.
        if (motor)
        {
            return ("Motor", false);
        }

        if (aviation)
        {
            return ("Aviation", false);
        }

        if (transit)
        {
            return ("Goods in transit", false);
        }

        if (marine)
        {
            return ("Ships", false);
        }

        if (pecuniary)
        {
            return (proportional ? "Pecuniary loss — proportional reinsurance" : "Pecuniary loss — credit and others", false);
        }

        if (accident)
        {
            return ("Accident and health", false);
        }

        if (liability)
        {
            return (proportional
                ? "General liability — proportional reinsurance"
                : text.IsAny("public liability") ? "General liability — public liability" : "General liability — other liability", false);
        }

        if (property)
        {
            return (proportional ? "Property damage — proportional reinsurance" : "Property damage — direct", false);
        }

        // Unmatched text is booked as pecuniary loss, and this is the only return that reports the
        // line as a default.
        return (proportional ? "Pecuniary loss — proportional reinsurance" : "Pecuniary loss — credit and others", true);
    }

    /// <summary>Maps a liability onto the Canada-style projection model for its PCA (Model 3).</summary>
    public static LicatModelKind ModelKind(LiabilityInput l, string longTermClass)
    {
        // A model is assigned only when the terms exist, the trimmed projection mode equals the
        // component projection mode ignoring case, and the policy count is positive. Otherwise the
        // result is None.
        var terms = l.InsuranceTerms;
        if (terms is null
            || !string.Equals(terms.ProjectionMode?.Trim(), "Insurance component projection",
                StringComparison.OrdinalIgnoreCase)
            || !(terms.PolicyCount > 0))
        {
            return LicatModelKind.None;
        }

        var archetype = (terms.ProductArchetype ?? string.Empty).Trim();
        // The linked test runs before the health test. A liability meeting both becomes
        // UniversalLife.
        if (longTermClass == "C — Linked long term" || archetype == "Unit-linked business")
        {
            return LicatModelKind.UniversalLife;
        }

        if (longTermClass == "D — Permanent health" || archetype == "Health / disability")
        {
            return LicatModelKind.Morbidity;
        }

        // Any other archetype, including an empty one, maps to Protection.
        return archetype switch
        {
            "Immediate annuity" or "Deferred annuity" => LicatModelKind.Annuity,
            "Participating savings" => LicatModelKind.Participating,
            _ => LicatModelKind.Protection
        };
    }

    /// <summary>
    /// Full institution names are matched as substrings, while the short acronyms must stand as
    /// whole words. Example: " adb " matches, but "badb" does not.
    /// </summary>
    private static bool IsSupranational(this string text)
    {
        return text.IsAny("united nations", "international monetary fund", "international bank for reconstruction",
                   "world bank", "international finance corporation", "asian development bank",
                   "african development bank", "european bank for reconstruction",
                   "inter-american development", "european investment bank", "european investment fund",
                   "nordic investment bank", "caribbean development bank", "islamic development bank",
                   "council of europe development", "international finance facility for immunisation",
                   "international finance facility for immunization", "multilateral investment guarantee",
                   "international development association", "asian infrastructure investment bank")
               || text.IsAnyWord("imf", "ibrd", "ifc", "adb", "afdb", "ebrd", "iadb",
                   "eib", "eif", "isdb", "iffim", "miga", "aiib");
    }

    /// <summary>
    /// The match is ordinal and case-sensitive, so the haystack must already be lower-case. An
    /// empty word list returns false.
    /// </summary>
    internal static bool IsAny(this string text, params string[] words)
    {
        return words.Any(x => text.Contains(x, StringComparison.Ordinal));
    }

    private static bool IsAnyWord(this string text, params string[] words)
    {
        // A word counts only when no lower-case ASCII letter or digit touches it on either side.
        // The word is escaped, so its characters are matched literally.
        return words.Any(x => Regex.IsMatch(text, "(?<![a-z0-9])" + Regex.Escape(x) + "(?![a-z0-9])",
            RegexOptions.CultureInvariant));
    }

    private static bool IsCryptoAsset(this string text)
    {
        // "ether" must be a whole word, so "together" and "tether" do not trigger it, while
        // "ethereum" is caught by the substring list.
        return text.IsAny("bitcoin", "cryptocurrenc", "crypto asset", "crypto-asset", "ethereum", "digital asset", "virtual asset")
               || text.IsAnyWord("crypto", "ether", "btc", "eth");
    }

    private static bool IsInfrastructureAsset(this string text)
    {
        // "port" and "utility" must be whole words, so "support" and "portfolio" do not match.
        // "airport" is caught as a substring.
        return text.IsAny("infrastructure", "toll road", "airport", "pipeline", "renewable")
               || text.IsAnyWord("port", "ports", "utility", "utilities");
    }
}
