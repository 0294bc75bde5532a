/*
 * Works out, for each asset and liability row, the LAGIC category, credit grade, duration,
 * concentration class, liability class, model kind and ORC business, each paired with a source
 * text naming the rule that produced it. Every resolver climbs the same ladder: a value typed on
 * the sheet row wins when its catalog normaliser accepts it, then data from the run result or from
 * securitisation, issuer and look-through data, then keyword matches on lower-cased text, then a
 * fixed default. Classify settles the category before the grade, because ResolveGrade and the
 * state guarantee uplift both read it. On the liability side ResolveClass comes first, and
 * ModelKind and OrcBusiness match on its class strings, so those strings must stay spelled
 * identically in every switch. The class is static and keeps no state between calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using MimeNo.Models;

namespace MimeNo.Engine.Australia;

/// <summary>
/// Classifies each asset and liability row for the LAGIC capital requirements. Every row can carry its own
/// classification on the sheet (the LAGIC_ columns of the Assets and Liabilities tabs); where those are
/// blank, this falls back on the securitisation profile of the asset, the declared issuer type, the asset
/// class, words in the name and issuer, and the CIC code, and records the basis of each reading in the
/// returned source text. The result is never empty.
/// </summary>
public static class LagicClassifier
{
    // ---- assets -----------------------------------------------------------------------------------

    public static LagicAssetProfile Classify(RunModel run, AssetInput asset, AssetResult? result, LagicAssetLineInput? line, string homeCurrency)
    {
        (double? duration, string durationSource) = ResolveDuration(run, asset, result, line?.Duration);
        // An empty string from the normaliser means no usable category was supplied; any later
        // step that checks the category tests for length zero rather than null.
        string category = LagicItemCatalog.NormalizeCategory(line?.Category, LagicItemCatalog.AssetCategories);
        // A securitisation profile on the asset takes the securitised or re-securitised charge.
        SecuritisationProfile? flagged = category.Length == 0 ? SecuritisationProfiles.Of(run, asset) : null;
        string resolvedCategory;
        string categorySource;
        if (category.Length > 0)
        {
            // A supplied category is used exactly as the normaliser returned it, so
            // DefaultCategory and the securitisation branch are skipped entirely.
            resolvedCategory = category;
            categorySource = "Assets tab, LAGIC_Category";
        }
        else if (flagged is not null)
        {
            // A re-securitisation flag takes the higher charge category; every other
            // securitisation profile maps to the plain securitised debt category.
            string flaggedCategory = flagged.IsResecuritisation ? "Re-securitisation" : "Securitised debt (RMBS, ABS, CLO)";
            categorySource = "Securitisation exposure: " + flagged.Describe();
            resolvedCategory = flaggedCategory;
        }
        else
        {
            (resolvedCategory, categorySource) = DefaultCategory(run, asset, result, homeCurrency, FundLookThroughValuation.IsDeclaredPropertyFund(run, asset));
        }

        (string grade, string gradeSource) = ResolveGrade(asset, line?.Grade, result?.Cqs, resolvedCategory);
        // Because ?? binds more loosely than ==, an explicit StateGuaranteed value on the line
        // decides on its own, and the category test applies only when the line or its flag is
        // null. A line that says false therefore blocks the uplift even for a semi-government
        // category, and a true flag uplifts any category.
        if (line?.StateGuaranteed ?? resolvedCategory == "Semi-government bond (state or territory)")
        {
            // Grade 1 (government) is already the top grade, so it is left as is and no uplift
            // note is appended to the source.
            if (grade != "1 (government)")
            {
                // The uplift is applied after ResolveGrade, so it also raises a grade that was
                // typed on the sheet; the source text records both the original basis and the new
                // grade.
                string upGraded = LagicItemCatalog.GradeUp(grade);
                gradeSource += "; state or territory guarantee: one grade up to " + LagicItemCatalog.GradeDisplay(upGraded);
                grade = upGraded;
            }
        }

        // Duration is resolved before the category and does not depend on it, so its source is
        // independent of which category rule fired.
        return new LagicAssetProfile(resolvedCategory, categorySource, grade, gradeSource, duration, durationSource);
    }

    /// <summary>
    /// The credit quality grade of an asset: the LAGIC_Grade on the line, then the ratings on the row
    /// (see FromRatings), then the ALVIRIO credit quality step, and then 5 for an unrated asset.
    /// A Commonwealth or grade 1 foreign government bond gets 1 (government).
    /// </summary>
    public static (string Grade, string Source) ResolveGrade(AssetInput asset, string? supplied, int? resultCqs, string category)
    {
        // A supplied grade that the normaliser cannot read gives an empty string and drops
        // silently to the next step instead of failing, so misspelt grades show up only in the
        // source text.
        if (!string.IsNullOrWhiteSpace(supplied))
        {
            string suppliedGrade = LagicItemCatalog.NormalizeGrade(supplied);
            if (suppliedGrade.Length > 0)
            {
                // The source echoes the trimmed raw entry, not the normalised grade, so the sheet
                // value stays traceable.
                return (suppliedGrade, "Assets tab, LAGIC_Grade (" + supplied.Trim() + ")");
            }
        }

        // This test comes after the supplied grade but before the ratings, so a government bond
        // category ignores any ratings on the row and always gets 1 (government) unless
        // LAGIC_Grade was set.
        if (category == "Government bond (Commonwealth or grade 1 foreign government, own currency)")
        {
            return ("1 (government)", "Commonwealth, or a grade 1 government in its own currency: 1 (government)");
        }

        (string ratingGrade, string ratingSource)? fromRatings = FromRatings(asset.Ratings);
        // Ratings outrank credit quality steps: any one usable rating on the row is enough to stop
        // here.
        if (fromRatings is not null)
        {
            return fromRatings.Value;
        }

        // The ALVIRIO override comes first, then the step from the run result, then the asset's own
        // effective step. A step that GradeFromCqs cannot map falls through to grade 5.
        int? cqs = asset.AlvirioCqsOverride ?? resultCqs ?? asset.EffectiveCqs;
        // An empty result, including for a missing step, sends the asset to the unrated default
        // below.
        string byCqs = LagicItemCatalog.GradeFromCqs(cqs);
        if (byCqs.Length > 0)
        {
            return (byCqs, $"Credit quality step {cqs} (no rating on the Assets tab)");
        }

        // The unrated default is the lowest fallback and is reached only when no grade, government
        // category, rating or mappable step was found.
        return ("5", "No rating: grade 5 (GPS 001 / CPS 001 Attachment C)");
    }

    /// <summary>
    /// The credit quality grade of a derivative or financing counterparty: LAGIC_CounterpartyGrade on
    /// the line, then the counterparty's ICS rating category (1 to 7), then its credit quality step,
    /// and then 5.
    /// </summary>
    public static (string Grade, string Source) TradeGrade(LagicTradeLineInput? line, int? icsCategory, int? cqs = null)
    {
        // With a null line the null-conditional yields null, IsNullOrWhiteSpace is true and the
        // supplied-grade step is skipped.
        if (!string.IsNullOrWhiteSpace(line?.CounterpartyGrade))
        {
            // The null-forgiving use of line here is covered by the check above, which already
            // proved line and its grade non-null.
            string suppliedGrade = LagicItemCatalog.NormalizeGrade(line.CounterpartyGrade);
            if (suppliedGrade.Length > 0)
            {
                return (suppliedGrade, "Derivative / financing details, LAGIC_CounterpartyGrade (" + line.CounterpartyGrade.Trim() + ")");
            }
        }

        // An ICS category is taken as the grade number itself, so category 3 gives grade "3";
        // values outside 1 to 7, or null, give an empty string and fall through to the credit
        // quality step.
        string byIcs = icsCategory is int ics && ics >= 1 && ics <= 7
            ? ics.ToString(CultureInfo.InvariantCulture)
            : string.Empty;
        if (byIcs.Length > 0)
        {
            return (byIcs, $"ICS rating category {icsCategory} of the counterparty");
        }

        // The step defaults to null when the caller omits it, and in that case the counterparty
        // ends at grade 5 unless GradeFromCqs maps null.
        string byCqs = LagicItemCatalog.GradeFromCqs(cqs);
        if (byCqs.Length > 0)
        {
            return (byCqs, $"Counterparty credit quality step {cqs}");
        }

        return ("5", "No counterparty rating: grade 5");
    }

    /// <summary>
    /// The lower of the two best of a pool's ratings as a grade, keeping the source and the notch of
    /// the rating it takes it from.
    /// </summary>
    private static (string Grade, string Source)? FromRatings(IEnumerable<AssetRatingInput>? ratings)
    {
        // Blank ratings, ratings whose canonical notch is NR and ratings with no grade mapping are
        // removed before counting, so they never count as the second rating. The rest are sorted
        // by RatingScale.Score ascending; OrderBy is stable, so tied scores keep the input order.
        var scored = (ratings ?? System.Array.Empty<AssetRatingInput>())
            .Where(x => !string.IsNullOrWhiteSpace(x.Rating) && RatingScale.CanonicalNotch(x.Rating) != "NR"
                && LagicItemCatalog.GradeFromRating(x.Rating).Length > 0)
            .Select(x => (Source: x.Source, Rating: x.Rating, Score: RatingScale.Score(x.Rating)))
            .OrderBy(x => x.Score)
            .ToList();
        // Returning null rather than an empty tuple lets callers distinguish no usable rating from
        // a grade and fall back with ??.
        if (scored.Count == 0)
        {
            return null;
        }

        // With one rating it is used; with two or more the second in score order is taken. For
        // scores 2, 4 and 5 the rating scored 4 is used and the basis reads "second best of 3
        // ratings".
        var taken = scored.Count == 1 ? scored[0] : scored[1];
        string basis = scored.Count == 1
            ? "one rating"
            : scored.Count == 2 ? "lower of two ratings" : $"second best of {scored.Count} ratings";
        // The grade is looked up again from the taken rating; the filter above guarantees this
        // lookup is non-empty.
        return (LagicItemCatalog.GradeFromRating(taken.Rating), $"{taken.Source} rating {taken.Rating} ({basis})");
    }

    /// <summary>
    /// The duration of an asset: LAGIC_Duration on the line, then the duration the ALVIRIO run calculated
    /// for the asset (FixedIncomeDurations), then the modified duration and effective duration of the
    /// shared valuation, and then the remaining term.
    /// </summary>
    public static (double? Years, string Source) ResolveDuration(RunModel run, AssetInput asset, AssetResult? result, double? supplied)
    {
        // Zero is accepted as a supplied duration, while NaN, infinities and negatives are ignored
        // and fall through to the calculated values.
        if (supplied is double d && double.IsFinite(d) && d >= 0)
        {
            return (d, "Assets tab, LAGIC_Duration");
        }

        (double years, string source)? regime = FixedIncomeDurations.ForRegime(run, asset, result);
        // The regime duration is returned with its own source text unchanged, so it can override
        // the shared valuation even when that has a positive duration.
        if (regime is { } fromRegime)
        {
            return (fromRegime.years, fromRegime.source);
        }

        // Both shared valuation durations must be finite and strictly positive; a zero modified
        // duration drops to the effective duration, and a zero effective duration drops to the
        // remaining term.
        if (result is not null && double.IsFinite(result.ModifiedDuration) && result.ModifiedDuration > 0)
        {
            return (result.ModifiedDuration, "Modified duration of the shared valuation");
        }

        if (result is not null && double.IsFinite(result.EffectiveDuration) && result.EffectiveDuration > 0)
        {
            return (result.EffectiveDuration, "Effective duration of the shared valuation");
        }

        (double? term, string termSource) = Engine.Canada.CanadaAssetClassifier.ResolveMaturity(run, asset, null, "LAGIC_Duration");
        // When no term is found either, the duration stays null, so callers of Classify must
        // accept a LagicAssetProfile without a duration.
        return term is double t
            ? (t, termSource + " (remaining term in place of the duration)")
            : (null, "No duration or term");
    }

    /// <summary>
    /// Whether an asset is an inflation-linked bond: LAGIC_InflationLinked on the line, then the
    /// inflation-linked bond asset classes in the ALVIRIO model, then the name.
    /// </summary>
    public static bool InflationLinked(AssetInput asset, LagicAssetLineInput? line)
    {
        // An explicit flag on the line wins in both directions: false keeps even an
        // inflation-linked asset class or a name containing "inflation" from counting.
        if (line?.InflationLinked is bool flag)
        {
            return flag;
        }

        string ac = (asset.AssetClass ?? string.Empty).Trim().ToLowerInvariant();
        // The asset class is trimmed and lower-cased first, so only these two classes qualify by
        // class regardless of capitals or surrounding spaces.
        if (ac == "inflation-linked gilt" || ac == "us tips")
        {
            return true;
        }

        // The name is padded with a space on each side so " ilb" and " tib" also match at the
        // start of the name, while the leading space keeps them from matching inside a longer
        // word; a null name becomes two spaces and matches nothing.
        string text = (" " + asset.Name + " ").ToLowerInvariant();
        return text.Contains("inflation") || text.Contains("indexed") || text.Contains("linker")
            || text.Contains(" ilb") || text.Contains(" tib") || text.Contains("cpi-linked");
    }

    /// <summary>
    /// The category an asset takes when none is supplied: a declared public debt issuer type first,
    /// then the asset class with words from the name and the issuer, then words from the name alone,
    /// then the CIC code, marked with the basis of the reading.
    /// </summary>
    private static (string Category, string Source) DefaultCategory(RunModel run, AssetInput asset, AssetResult? result, string home, bool declaredPropertyFund = false)
    {
        // Asset classes are compared lower-cased and trimmed, so the switch cases below are
        // written in lower case.
        string assetClass = (asset.AssetClass ?? string.Empty).Trim().ToLowerInvariant();
        // Five descriptive fields are joined and lower-cased so one ordinal substring search
        // covers the name, issuer, issuer group and both subtype displays; a null field adds
        // nothing.
        string text = $"{asset.Name} {asset.Issuer} {asset.IssuerGroup} {asset.LoanSubtypeDisplay} {asset.AlternativeSubtypeDisplay}".ToLowerInvariant();
        bool Has(params string[] words) => words.Any(x => text.Contains(x, StringComparison.Ordinal));
        string basis = "Inferred from the asset class '" + asset.AssetClass + "'";
        // A blank currency counts as the home currency, so an asset without a currency is treated
        // as domestic throughout.
        bool domestic = string.IsNullOrWhiteSpace(asset.Currency)
            || asset.Currency.Trim().Equals(home, StringComparison.OrdinalIgnoreCase);
        // State and territory readings require a domestic currency, so a foreign-currency bond
        // naming a treasury corporation falls through to the supranational and foreign government
        // tests.
        bool StateGovernment() => domestic && Has("state of", "treasury corporation", "tcorp", "t-corp", "queensland treasury", "qtc", "tcv", "watc", "safa", "semi-government", "semi government", "state government", "territory");
        bool Supranational() => Has("supranational", "world bank", "ibrd", "asian development bank", "european investment bank", "kfw", "eib", "adb");

        // The CIC code is trimmed and upper-cased so the prefix tests below are case-insensitive.
        string cic = (asset.EffectiveCicCode ?? string.Empty).Trim().ToUpperInvariant();
        // The value holds the last two characters of the code, or the whole code when it is
        // shorter; for "XL31" it is "31".
        string firstTwo = cic.Length >= 2 ? cic[^2..] : cic;
        // Only a four-character code starting XL or XT sets this flag, which later sends equity to
        // the unlisted category.
        bool overseas = cic.Length == 4 && (cic.StartsWith("XL", StringComparison.Ordinal) || cic.StartsWith("XT", StringComparison.Ordinal));

        string issuerType = IssuerTypes.DeclaredPublicDebtType(asset);
        // A declared public debt issuer type outranks everything in the asset class switch,
        // including the asset class itself.
        if (issuerType is { Length: > 0 })
        {
            string fromIssuer = basis + " and " + IssuerTypes.DeclaredWithSource(asset).Item2;
            // A regional government is a state or territory only when the asset is domestic; a
            // foreign regional issuer falls to the other government category below.
            if (issuerType == "Regional government" && domestic)
            {
                return ("Semi-government bond (state or territory)", fromIssuer + ": state or territory government bond (one grade up)");
            }

            if (IssuerTypes.IsClaimOnCentralGovernment(issuerType))
            {
                if (domestic)
                {
                    return ("Government bond (Commonwealth or grade 1 foreign government, own currency)",
                        fromIssuer + " in " + home + ": a claim on the Commonwealth (1 (government))");
                }

                (string ratingGrade, _) = FromRatings(asset.Ratings) ?? default;
                return ratingGrade == "1"
                    ? ("Government bond (Commonwealth or grade 1 foreign government, own currency)",
                        fromIssuer + ": a grade 1 foreign government in its own currency (1 (government))")
                    : ("Other government or supranational bond",
                        fromIssuer + ": a foreign government below grade 1 (credit spread by grade)");
            }

            // Every declared issuer type not handled above ends here, with the source naming a
            // supranational when IssuerTypes says so.
            return ("Other government or supranational bond",
                fromIssuer + (IssuerTypes.IsSupranational(issuerType) ? ": supranational bond" : ": another government, municipal or agency bond (credit spread by grade)"));
        }

        switch (assetClass)
        {
            // The order matters: the state government words are tested before the supranational
            // words, and both before the domestic test, so a home-currency bond naming a
            // supranational is not read as a Commonwealth security.
            case "sovereign bond" or "nominal gilt" or "inflation-linked gilt" or "us treasury" or "us tips":
                if (StateGovernment())
                {
                    return ("Semi-government bond (state or territory)", basis + ": state or territory government bond (one grade up)");
                }

                if (Supranational())
                {
                    return ("Other government or supranational bond", basis + ": supranational bond");
                }

                if (domestic)
                {
                    return ("Government bond (Commonwealth or grade 1 foreign government, own currency)", basis + " in " + home + ": Commonwealth Government Security (1 (government))");
                }

                (string ratingGrade, _) = FromRatings(asset.Ratings) ?? default;
                return ratingGrade == "1"
                    ? ("Government bond (Commonwealth or grade 1 foreign government, own currency)", basis + ": grade 1 foreign government in its own currency (1 (government))")
                    : ("Other government or supranational bond", basis + ": foreign government below grade 1 (credit spread by grade)");
            // Debt asset classes can still be public sector or related-party lending, so the name
            // is searched before the corporate default.
            case "corporate bond" or "covered bond" or "infrastructure debt" or "structured / optional fixed income":
                if (StateGovernment())
                {
                    return ("Semi-government bond (state or territory)", basis + " and the name: state or territory government bond");
                }

                if (Supranational())
                {
                    return ("Other government or supranational bond", basis + " and the name: supranational bond");
                }

                if (Has("director", "related party", "employee loan"))
                {
                    return ("Loan to directors, employees or related parties (100% default)", basis + " and the name: related-party loan");
                }

                return ("Corporate or financial bond", basis + ": corporate or financial bond");
            // Only the name and the securitisation sub-category are searched for re-securitisation
            // wording; any other tranche is plain securitised debt.
            case "securitisation tranche":
                return SecuritisationProfiles.IsResecuritisationName(asset.Name + " " + asset.SecuritisationSubCategory)
                    ? ("Re-securitisation", basis + ": re-securitisation")
                    : ("Securitised debt (RMBS, ABS, CLO)", basis + ": securitisation");
            case "direct loan / mortgage":
                // Loans also check "related company", which the bond branch above does not.
                if (Has("director", "related party", "employee loan", "related company"))
                {
                    return ("Loan to directors, employees or related parties (100% default)", basis + " and the name: related-party loan (100% default)");
                }

                return ("Loan or private debt", basis + ": loan (credit spread by grade)");
            case "equity":
                // Infrastructure equity is checked before the unlisted words, so an unlisted
                // infrastructure holding still takes the infrastructure category.
                if (InvestmentKinds.IsInfrastructureEquity(asset))
                {
                    return ("Infrastructure", basis + ": infrastructure equity (earnings yield + 2.75%)");
                }

                if (overseas || Has("unlisted", "private", "subsidiary", "joint venture", "associate"))
                {
                    return ("Unlisted equity or other asset", basis + ": unlisted equity (dividend yield + 3%)");
                }

                return ("Listed equity", basis + ": listed equity (dividend yield + 2.5%)");
            case "property":
                // The trailing space in "port " keeps words such as "portfolio" from matching.
                if (Has("infrastructure", "toll", "airport", "port ", "utility", "pipeline"))
                {
                    return ("Infrastructure", basis + ": infrastructure (earnings yield + 2.75%)");
                }

                return ("Property", basis + ": property (rental yield + 2.75%)");
            case "cash / deposit":
                // A CIC ending "71" counts as at-call cash even when the name has no at-call
                // wording; everything else in this class is a term deposit or bank bill.
                if (Has("at call", "at-call", "on demand", "current account", "cash at bank", "petty", "operating account") || firstTwo == "71")
                {
                    return ("Cash and at-call deposit", basis + ": cash or at-call deposit (default factor only)");
                }

                return ("Term deposit or bank bill", basis + ": term deposit or bank bill");
            case "fund / ciu":
                AssetResult? lookThrough = result;
                // A null result gives an empty exposure list rather than null, so
                // KindFromLookThrough is always called; a non-null kind and label mean
                // look-through data decided the fund's nature and outranks every later fund test.
                if (FundLookThroughValuation.KindFromLookThrough(lookThrough?.LookThroughExposures ?? new List<FundLookThroughExposure>()) is (var kind, var label))
                {
                    return kind switch
                    {
                        FundLookThroughValuation.WholeFundKind.Property => ("Property", basis + ": " + label + " (rental yield + 2.75%)"),
                        FundLookThroughValuation.WholeFundKind.Equity => ("Fund — equity", basis + ": " + label),
                        FundLookThroughValuation.WholeFundKind.FixedIncome => ("Fund — fixed income", basis + ": " + label),
                        _ => ("Fund — mixed", basis + ": " + label),
                    };
                }

                // A declared property fund is used only when look-through gave no kind.
                if (declaredPropertyFund)
                {
                    return ("Property", basis + ": real estate fund (PropertyType or fund type Property Fund; rental yield + 2.75%)");
                }

                // The fund kind is tested in a fixed order: equity-like and insurance-linked, then
                // infrastructure equity, then debt-like kinds, before any name words.
                string fundKind = InvestmentKinds.FundKind(run, asset);
                if (InvestmentKinds.IsOtherEquityLike(fundKind) || InvestmentKinds.IsInsuranceLinked(fundKind))
                {
                    return ("Unlisted equity or other asset", basis + ": a fund of " + fundKind.ToLowerInvariant() + " without look-through (unlisted equity, dividend yield + 3%)");
                }

                if (fundKind == "Infrastructure equity")
                {
                    return ("Infrastructure", basis + ": an infrastructure fund without look-through (earnings yield + 2.75%)");
                }

                if (InvestmentKinds.IsLoan(fundKind) || fundKind is "Bond" or "Infrastructure debt" or "Cash")
                {
                    return ("Fund — fixed income", basis + ": a fund of " + fundKind.ToLowerInvariant() + " (fixed income fund)");
                }

                // Name words are the last resort; fixed income words are tested before equity
                // words, so a name containing both reads as a fixed income fund.
                if (Has("money market", "cash fund", "bond", "fixed income"))
                {
                    return ("Fund — fixed income", basis + " and the name: fixed income fund");
                }

                if (Has("equity", "share", "stock"))
                {
                    return ("Fund — equity", basis + " and the name: equity fund");
                }

                // A fund with no look-through, kind or telling name is treated as mixed.
                return ("Fund — mixed", basis + ": fund without look-through (half equity, half fixed income)");
            case "alternative / ils":
                if (Has("infrastructure"))
                {
                    return ("Infrastructure", basis + " and the name: infrastructure");
                }

                if (Has("private debt", "private credit", "direct lending", "loan"))
                {
                    return ("Loan or private debt", basis + " and the name: private debt");
                }

                // Insurance-linked securities take the securitised debt category; the HasWord test
                // on the name is needed because a plain substring test for "ils" would hit many
                // ordinary words.
                if (InvestmentKinds.IsInsuranceLinked(InvestmentKinds.Of(asset)) || Has("insurance-linked", "cat bond", "catastrophe bond") || InvestmentKinds.HasWord(asset.Name, "ils"))
                {
                    return ("Securitised debt (RMBS, ABS, CLO)", basis + ": insurance-linked security (securitised/structured spread, LPS 114 paragraph 63)");
                }

                return ("Unlisted equity or other asset", basis + ": other asset (dividend yield + 3%)");
        }

        // Every case of the switch returns, so these name tests run only for asset classes the
        // switch does not list. Unpaid premium is tested before the general receivable words,
        // since "premium receivable" also contains "receivable".
        if (Has("premium receivable", "premiums receivable", "unpaid premium", "premiums due"))
        {
            return ("Unpaid premium", basis + " and the name: unpaid premium");
        }

        // "reinsurance recover" matches both recoverable and recoveries as a prefix.
        if (Has("reinsurance asset", "reinsurers' share", "reinsurance recover", "reinsurance contract asset"))
        {
            return ("Reinsurance asset", basis + " and the name: reinsurance asset");
        }

        if (Has("receivable", "debtor", "accrued income"))
        {
            return ("Other receivable or credit exposure", basis + " and the name: other receivable");
        }

        // These items are placed where they take no stress, and the source text tells the user to
        // enter them among the LAGIC capital items instead.
        if (Has("goodwill", "intangible", "deferred tax", "capitalised software"))
        {
            return ("Deducted from capital (no stress)", basis + ": deducted from the capital base (enter it in the LAGIC capital items)");
        }

        // The CIC is used only when it has at least two characters, and then only the first of the
        // two retained characters picks the category; values with no case here fall through to the
        // final default.
        if (firstTwo.Length == 2)
        {
            switch (firstTwo[0])
            {
                case '1':
                    // A leading 1 takes the government category only in the home currency; a
                    // foreign currency gives the other government category, with no ratings check
                    // here.
                    return !domestic
                        ? ("Other government or supranational bond", basis + " and CIC " + firstTwo + ": foreign government bond")
                        : ("Government bond (Commonwealth or grade 1 foreign government, own currency)", basis + " and CIC " + firstTwo + ": government bond");
                case '2':
                    return ("Corporate or financial bond", basis + " and CIC " + firstTwo + ": corporate bond");
                case '3':
                    // Listed versus unlisted rests on the overseas flag: "XL31" gives unlisted
                    // equity, while a four-character code ending "31" without the XL or XT start
                    // gives listed equity.
                    return overseas ? ("Unlisted equity or other asset", basis + " and CIC " + firstTwo + ": unlisted equity") : ("Listed equity", basis + " and CIC " + firstTwo + ": listed equity");
                case '4':
                    return ("Fund — mixed", basis + " and CIC " + firstTwo + ": fund");
                case '5':
                    return ("Securitised debt (RMBS, ABS, CLO)", basis + " and CIC " + firstTwo + ": structured note or securitisation");
                case '7':
                    return ("Cash and at-call deposit", basis + " and CIC " + firstTwo + ": cash or deposit");
                case '8':
                    return ("Loan or private debt", basis + " and CIC " + firstTwo + ": loan");
                case '9':
                    // A CIC ending "99" breaks out of the switch and reaches the catch-all below
                    // instead of becoming property.
                    if (firstTwo != "99")
                    {
                        return ("Property", basis + " and CIC " + firstTwo + ": property");
                    }

                    break;
            }
        }

        // The catch-all puts the asset in the equity stress, and the source asks the user to set
        // LAGIC_Category.
        return ("Unlisted equity or other asset", basis + ": not otherwise identified, an other asset in the equity stress (dividend yield + 3%; set LAGIC_Category)");
    }

    /// <summary>
    /// The set-off class of an asset: LAGIC_ConcentrationClass, else a class read from the
    /// category, else Other.
    /// </summary>
    public static (string Class, string Source) ConcentrationClass(string category, LagicAssetLineInput? line)
    {
        // A supplied concentration class wins only when the normaliser accepts it; otherwise the
        // class is derived from the already resolved category.
        string supplied = LagicItemCatalog.NormalizeConcentrationClass(line?.ConcentrationClass);
        if (supplied.Length > 0)
        {
            return (supplied, "Assets tab, LAGIC_ConcentrationClass");
        }

        // The category strings must match those produced by DefaultCategory exactly; categories
        // not listed, such as unlisted equity, unpaid premium, related-party loans, other
        // receivables and deducted items, fall into Other.
        string klass = category switch
        {
            "Government bond (Commonwealth or grade 1 foreign government, own currency)" or "Semi-government bond (state or territory)" => "Government",
            "Cash and at-call deposit" or "Term deposit or bank bill" => "Bank deposit",
            "Reinsurance asset" => "Reinsurance",
            "Re-securitisation" or "Other government or supranational bond" or "Corporate or financial bond"
                or "Securitised debt (RMBS, ABS, CLO)" or "Loan or private debt" or "Listed equity"
                or "Fund — equity" or "Fund — fixed income" or "Fund — mixed"
                or "Property" or "Infrastructure" => "Traded security, loan or property",
            _ => "Other"
        };
        // The source repeats the category so the derived class can be traced back to it.
        return (klass, "From the category (" + category + ")");
    }

    // ---- liabilities ------------------------------------------------------------------------------

    public static (string Class, string Source) ResolveClass(LiabilityInput l, LagicLiabilityLineInput? line)
    {
        // A supplied class that the normaliser rejects is ignored and the class is inferred
        // instead.
        string supplied = LagicItemCatalog.NormalizeClass(line?.Class);
        if (supplied.Length > 0)
        {
            return (supplied, "Liabilities tab, LAGIC_Class");
        }

        // The archetype is trimmed but compared with exact, case-sensitive strings, so any
        // spelling difference drops to the name-based rules.
        string archetype = (l.InsuranceTerms?.ProductArchetype ?? string.Empty).Trim();
        // The liability class and the name are joined and lower-cased so one search covers both.
        string nameHint = (l.LiabilityClass + " " + l.Name).ToLowerInvariant();
        bool Has(params string[] words) => words.Any(x => nameHint.Contains(x, StringComparison.Ordinal));
        string basis = "Inferred from the product archetype '" + archetype + "'";

        switch (archetype)
        {
            case "Immediate annuity" or "Deferred annuity":
                return ("Life — annuity", basis);
            case "Term protection" or "Whole-life / protection":
                return ("Life — lump sum risk (death, TPD, trauma)", basis);
            case "Participating savings":
                return ("Life — participating", basis);
            case "Unit-linked business":
                return ("Life — investment-linked", basis);
            case "Health / disability":
                // Health and disability products naming trauma, TPD or critical illness count as
                // lump sum risk; the rest are disability income.
                return Has("trauma", "tpd", "critical")
                    ? ("Life — lump sum risk (death, TPD, trauma)", basis + " and the name (lump sum)")
                    : ("Life — disability income", basis);
            case "Non-life premium provision" or "Non-life claims provision":
                // Non-life archetypes go straight to the general classes and return even when the
                // answer is Other, so the life name tests below never run for them.
                return GeneralClassFromName(nameHint, basis);
        }

        (string generalClass, string generalBasis) = GeneralClassFromName(nameHint, "Inferred from the liability class '" + l.LiabilityClass + "' and the name");
        // General insurance words are tested before life words, so a liability without a matching
        // archetype whose name contains "health" or "accident" becomes Other Accident rather than
        // a life class.
        if (generalClass != "Other")
        {
            return (generalClass, generalBasis);
        }

        if (Has("annuit", "pension", "retirement income"))
        {
            return ("Life — annuity", "Inferred from the name: annuity");
        }

        if (Has("income protection", "disability income", "salary continuance"))
        {
            return ("Life — disability income", "Inferred from the name: disability income");
        }

        if (Has("term life", "death", "tpd", "trauma", "life cover", "group life", "protection"))
        {
            return ("Life — lump sum risk (death, TPD, trauma)", "Inferred from the name: lump sum risk");
        }

        if (Has("unit-linked", "unit linked", "investment-linked", "investment linked"))
        {
            return ("Life — investment-linked", "Inferred from the name: investment-linked");
        }

        if (Has("participating", "with-profit", "with profit"))
        {
            return ("Life — participating", "Inferred from the name: participating");
        }

        // The last life test reads only the liability class, not the name, and catches any life
        // business the words above missed.
        if ((l.LiabilityClass ?? string.Empty).ToLowerInvariant().Contains("life"))
        {
            return ("Life — other non-participating", "Inferred from the liability class: other life business");
        }

        // Other is the fallback when nothing matched, and the source asks the user to set the
        // class and category by hand.
        return ("Other", "No class identified: Other (set LAGIC_Class and LAGIC_Category)");
    }

    private static (string Class, string Source) GeneralClassFromName(string text, string basis)
    {
        bool Has(params string[] words) => words.Any(x => text.Contains(x, StringComparison.Ordinal));
        // The tests run in order and the first match wins, so more specific classes come first:
        // CTP before motor, and commercial motor before the plain motor words that it also
        // contains.
        if (Has("compulsory third party", "ctp"))
        {
            return ("CTP", basis + ": CTP");
        }

        if (Has("commercial motor", "fleet"))
        {
            return ("Commercial Motor", basis + ": commercial motor");
        }

        // The trailing space in "car " keeps words such as "card" or "cargo" from matching here.
        if (Has("motor", "car ", "vehicle"))
        {
            return ("Domestic Motor", basis + ": domestic motor");
        }

        // Householders is tested before Fire and ISR, so a name with both "home" and "property" is
        // a householders class.
        if (Has("household", "home", "contents", "landlord"))
        {
            return ("Householders", basis + ": householders");
        }

        if (Has("travel"))
        {
            return ("Travel", basis + ": travel");
        }

        if (Has("marine", "aviation", "cargo", "hull"))
        {
            return ("Marine and Aviation", basis + ": marine and aviation");
        }

        if (Has("lenders mortgage", "lmi", "mortgage insurance"))
        {
            return ("Mortgage", basis + ": mortgage");
        }

        if (Has("consumer credit"))
        {
            return ("Consumer Credit", basis + ": consumer credit");
        }

        if (Has("directors and officers", "d&o", "directors & officers"))
        {
            return ("Directors and Officers", basis + ": directors and officers");
        }

        // The trailing space in "pi " keeps longer words that contain those letters from matching.
        if (Has("professional indemnity", "medical indemnity", "medical malpractice", "pi "))
        {
            return ("Professional Indemnity", basis + ": professional indemnity");
        }

        if (Has("workers comp", "workers' comp", "employers' liability", "employers liability"))
        {
            return ("Employers' Liability", basis + ": employers' liability");
        }

        if (Has("cyber"))
        {
            return ("Cyber", basis + ": cyber");
        }

        // The bare word "liability" would also match directors and officers, professional
        // indemnity and employers' liability names, which is why those are tested first.
        if (Has("public liability", "product liability", "liability", "casualty"))
        {
            return ("Public and Product Liability", basis + ": public and product liability");
        }

        if (Has("fire", "isr", "industrial special", "property", "business interruption", "commercial property", "strata", "engineering"))
        {
            return ("Fire and ISR", basis + ": fire and ISR");
        }

        if (Has("accident", "sickness", "pet", "personal accident", "health"))
        {
            return ("Other Accident", basis + ": other accident");
        }

        // The caller's basis is kept in the source even when nothing matched.
        return ("Other", basis + ": not identified (Other)");
    }

    /// <summary>
    /// The business model of a life liability. A model applies only when the insurance terms use the
    /// insurance component projection and carry a positive policy count.
    /// </summary>
    public static Engine.Canada.LicatModelKind ModelKind(LiabilityInput l, string lifeClass)
    {
        InsuranceLiabilityTermsInput? terms = l.InsuranceTerms;
        // A model kind needs terms, a projection mode equal to "Insurance component projection"
        // after trimming and ignoring case, and a policy count that compares greater than zero;
        // failing any of these gives None whatever the class.
        if (terms is null
            || !string.Equals(terms.ProjectionMode?.Trim(), "Insurance component projection", StringComparison.OrdinalIgnoreCase)
            || !(terms.PolicyCount > 0))
        {
            return Engine.Canada.LicatModelKind.None;
        }

        // The mapping reuses the Canadian model kinds; other non-participating business shares the
        // protection model, and any class not listed, including general insurance classes, gives
        // None.
        return lifeClass switch
        {
            "Life — annuity" => Engine.Canada.LicatModelKind.Annuity,
            "Life — lump sum risk (death, TPD, trauma)" or "Life — other non-participating" => Engine.Canada.LicatModelKind.Protection,
            "Life — participating" => Engine.Canada.LicatModelKind.Participating,
            "Life — investment-linked" => Engine.Canada.LicatModelKind.UniversalLife,
            "Life — disability income" => Engine.Canada.LicatModelKind.Morbidity,
            _ => Engine.Canada.LicatModelKind.None,
        };
    }

    /// <summary>
    /// The capital ORC class of a life liability: LAGIC_OrcBusiness, else the class.
    /// </summary>
    public static (string Business, string Source) OrcBusiness(string lifeClass, LagicLiabilityLineInput? line)
    {
        // A supplied ORC business is used only when the normaliser recognises it.
        string supplied = LagicItemCatalog.NormalizeOrcBusiness(line?.OrcBusiness);
        if (supplied.Length > 0)
        {
            return (supplied, "Liabilities tab, LAGIC_OrcBusiness");
        }

        // Lump sum risk and disability income both map to Risk; every other class, including
        // annuity and participating, maps to Other.
        return lifeClass switch
        {
            "Life — lump sum risk (death, TPD, trauma)" or "Life — disability income"
                => ("Risk", "Risk business (from the class)"),
            "Life — investment-linked" => ("Investment-linked", "Investment-linked business (from the class)"),
            _ => ("Other", "Other business (from the class)"),
        };
    }
}
