/*
 * Maps one asset line to a C-ROSS asset category, and one liability to a C-ROSS line, lapse type
 * and projection model kind. Every resolver returns a value together with a readable basis string
 * that records where the value came from. Classify resolves the rating row and the duration first,
 * then takes CROSS_Category when it is recognised, and otherwise falls to DefaultCategory.
 * DefaultCategory tests, in order, the securitisation profile, the declared issuer type, the asset
 * class with keyword tests, receivable keywords and finally the CIC code. On the liability side,
 * ResolveLine produces the line string that ResolveLapseType and ModelKind then match exactly. The
 * class keeps no state between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MimeNo.Engine.Canada;
using MimeNo.Models;

namespace MimeNo.Engine.China;

/// <summary>
/// Map one portfolio line to its C-ROSS category deterministically.
///
/// An explicit choice on the row (CROSS_Category, CROSS_Rating, CROSS_Duration, CROSS_Line,
/// CROSS_LapseType) always wins.  Otherwise the classifier infers, from the asset's asset class,
/// name, issuer, currency, CIC code and the valuation already computed:
///
///   * the C-ROSS credit rating row (from the asset's ratings or its credit quality step);
///   * the duration bucket (from a stated duration, an effective or modified duration, or the
///     remaining term in place of a duration);
///   * the category itself (bond / listed equity / unlisted equity / fund / property / deposit /
///     loan / securitisation / overseas, and so on).
///
/// Liabilities are mapped to a C-ROSS line, a lapse type and a projection model kind.
/// </summary>
public static class CrossClassifier
{
    /// <summary>Classification of one C-ROSS asset line.</summary>
    public static CrossAssetProfile Classify(RunModel run, AssetInput asset, AssetResult result, CrossAssetLineInput line, string homeCurrency)
    {
        // Rating and duration are resolved before the category check, so the returned profile
        // carries them even when the row states CROSS_Category explicitly.
        var (rating, ratingBasis) = ResolveRating(asset, line?.Rating, result?.Cqs);
        var (duration, durationBasis) = ResolveDuration(run, asset, result, line?.Duration);
        // An empty normalised result is treated as "no explicit category", so a blank or
        // unrecognised CROSS_Category entry falls through to inference instead of being returned.
        var category = CrossItemCatalog.NormalizeCategory(line?.Category, CrossItemCatalog.AssetCategories);
        if (category.Length > 0)
        {
            return new CrossAssetProfile(category, "Assets tab, CROSS_Category", rating, ratingBasis, duration, durationBasis);
        }

        // This flag only matters for funds whose look-through recovers no whole-fund kind;
        // DefaultCategory ignores it for every other asset class.
        var declaredPropertyFund = FundLookThroughValuation.IsDeclaredPropertyFund(run, asset);
        // The rating row is passed in only so the corporate and supranational bond bases can quote
        // it; it never changes which category is chosen.
        var (defaultCategory, defaultBasis) = DefaultCategory(run, asset, result, rating, homeCurrency, SecuritisationProfiles.Of(run, asset), declaredPropertyFund);
        return new CrossAssetProfile(defaultCategory, defaultBasis, rating, ratingBasis, duration, durationBasis);
    }

    /// <summary>The C-ROSS credit rating row.  A stated CROSS_Rating wins; otherwise the issuer's ratings, then the CQS band.</summary>
    public static (string Row, string Basis) ResolveRating(AssetInput asset, string supplied, int? resultCqs)
    {
        // A supplied rating only wins if RatingRow maps it to a non-empty row; otherwise inference
        // continues from the asset's own ratings as if nothing were supplied.
        if (!string.IsNullOrWhiteSpace(supplied))
        {
            var row = CrossItemCatalog.RatingRow(supplied);
            if (row.Length > 0)
            {
                return (row, "Assets tab, CROSS_Rating (" + supplied.Trim() + ")");
            }
        }
        // A null Ratings collection is treated as empty. Blank ratings and ratings whose canonical
        // notch is "NR" are dropped, and the rest are sorted by ascending Score.
        var scored = (asset.Ratings ?? new System.Collections.ObjectModel.ObservableCollection<AssetRatingInput>())
            .Where(x => !string.IsNullOrWhiteSpace(x.Rating) && RatingScale.CanonicalNotch(x.Rating) != "NR")
            .Select(x => (x.Source, x.Rating, Score: RatingScale.Score(x.Rating)))
            .OrderBy(x => x.Score)
            .ToList();
        if (scored.Count > 0)
        {
            // The element at index 1 is taken whenever there are two or more ratings. For example,
            // scores 2, 4 and 5 pick the rating scored 4, labelled "second best of 3 ratings";
            // with a single rating it is used directly.
            var chosen = scored.Count == 1 ? scored[0] : scored[1];
            var method = scored.Count == 1 ? "one rating" : (scored.Count == 2 ? "lower of two ratings" : $"second best of {scored.Count} ratings");
            return (CrossItemCatalog.RatingRow(chosen.Rating), $"{chosen.Source} rating {chosen.Rating} ({method})");
        }
        // The CQS fallback order is the asset's ALVIRIO override, then the CQS from the valuation
        // result, then the asset's effective CQS.
        var cqs = asset.AlvirioCqsOverride ?? resultCqs ?? asset.EffectiveCqs;
        // An empty row from RatingRowFromCqs (for example a null or unmapped step) sends the asset
        // to the last-resort row below.
        var rowFromCqs = CrossItemCatalog.RatingRowFromCqs(cqs);
        if (rowFromCqs.Length > 0)
        {
            return (rowFromCqs, $"Credit quality step {cqs} (no rating on the Assets tab)");
        }
        // With no usable rating and no mappable CQS, the asset is placed in the lowest rating row
        // rather than being left without one.
        return ("BBB+ and below", "No rating: treated as BBB+ and below / unrated");
    }

    /// <summary>The reinsurer credit-rating row, used where a cession is shifted to a reinsurer.</summary>
    public static (string Row, string Basis) RetrocessionRating(AssetInput asset, string supplied, int? resultCqs)
    {
        // Unlike ResolveRating, the supplied text goes straight to RetrocessionRow with no check
        // that it maps to a row, so a supplied value always ends the search here.
        if (!string.IsNullOrWhiteSpace(supplied))
        {
            return (CrossItemCatalog.RetrocessionRow(supplied), "Assets tab, CROSS_Rating (" + supplied.Trim() + ")");
        }
        // Same filtering and ordering as in ResolveRating: blank and "NR" ratings are removed and
        // the rest are sorted by ascending Score.
        var scored = (asset.Ratings ?? new System.Collections.ObjectModel.ObservableCollection<AssetRatingInput>())
            .Where(x => !string.IsNullOrWhiteSpace(x.Rating) && RatingScale.CanonicalNotch(x.Rating) != "NR")
            .Select(x => (x.Source, x.Rating, Score: RatingScale.Score(x.Rating)))
            .OrderBy(x => x.Score)
            .ToList();
        if (scored.Count > 0)
        {
            // The same selection rule as in ResolveRating applies: the single rating, or the
            // second one in ascending score order, read through the retrocession table.
            var chosen = scored.Count == 1 ? scored[0] : scored[1];
            return (CrossItemCatalog.RetrocessionRow(chosen.Rating), chosen.Source + " rating " + chosen.Rating + " (retrocession table)");
        }
        var cqs = asset.AlvirioCqsOverride ?? resultCqs ?? asset.EffectiveCqs;
        // Only steps 0 to 3 have their own row; any other value, including null, maps to "Other".
        var row = cqs switch
        {
            0 => "AAA",
            1 => "AA",
            2 => "A",
            3 => "BBB",
            _ => "Other",
        };
        // Steps 4 to 6 keep a credit-quality-step basis although their row is "Other"; null or
        // out-of-range steps are described as having no rating.
        var basis = cqs is >= 0 and <= 6 ? $"Credit quality step {cqs} (retrocession table)" : "No rating: Other";
        return (row, basis);
    }

    /// <summary>
    /// The duration bucket and its provenance.
    /// </summary>
    public static (double? Duration, string Basis) ResolveDuration(RunModel run, AssetInput asset, AssetResult result, double? supplied)
    {
        // A supplied duration is accepted only when it is finite and not negative, so zero is kept
        // while NaN, infinity or a negative entry falls through to inference.
        if (supplied is { } given && double.IsFinite(given) && given >= 0)
        {
            return (given, "Assets tab, CROSS_Duration");
        }
        // Regime wins over the generic effective/modified duration of the shared valuation.
        if (FixedIncomeDurations.ForRegime(run, asset, result) is (var regimeDuration, var regimeBasis))
        {
            // The regime's own duration and basis are returned unchanged when ForRegime yields a
            // pair.
            return (regimeDuration, regimeBasis);
        }
        // Modified duration is tried before effective duration, and both must be finite and
        // strictly positive, so a zero from the valuation falls through to the next source.
        if (result != null && double.IsFinite(result.ModifiedDuration) && result.ModifiedDuration > 0)
        {
            return (result.ModifiedDuration, "Modified duration of the shared valuation");
        }
        if (result != null && double.IsFinite(result.EffectiveDuration) && result.EffectiveDuration > 0)
        {
            return (result.EffectiveDuration, "Effective duration of the shared valuation");
        }
        // The remaining term is taken from the Canada classifier's maturity resolver, which
        // receives no line input and the field name "CROSS_Duration".
        var (maturity, maturityBasis) = CanadaAssetClassifier.ResolveMaturity(run, asset, null, "CROSS_Duration");
        // With no resolvable term the duration stays null, and the basis says that neither a
        // duration nor a term was found.
        if (maturity is not { } term)
        {
            return (null, "No duration or term");
        }
        return (term, maturityBasis + " (remaining term in place of the duration)");
    }

    /// <summary>
    /// The category default: derived from the asset's declared issuer type first, then the asset class, the
    /// name and the surfaced fields.  Unplaceable assets fall to "other asset".
    /// </summary>
    private static (string Category, string Basis) DefaultCategory(RunModel run, AssetInput asset, AssetResult result, string ratingRow, string home, SecuritisationProfile? securitisation, bool declaredPropertyFund = false)
    {
        // The asset class is trimmed and lower-cased because the switch below matches lower-case
        // labels exactly.
        var assetClass = (asset.AssetClass ?? string.Empty).Trim().ToLowerInvariant();
        // Name, issuer, issuer group and both subtype labels are joined with spaces and
        // lower-cased. Has then runs ordinal substring tests on this text, so every English
        // keyword must be written in lower case, and a short key such as "cd" matches inside
        // longer words.
        var text = $"{asset.Name} {asset.Issuer} {asset.IssuerGroup} {asset.LoanSubtypeDisplay} {asset.AlternativeSubtypeDisplay}".ToLowerInvariant();
        bool Has(params string[] words) => words.Any(x => text.Contains(x, StringComparison.Ordinal));
        var fromClass = "Inferred from the asset class '" + asset.AssetClass + "'";
        // An asset counts as overseas when its currency is set and differs from the home currency
        // (ignoring case), or when the text carries an overseas keyword; a blank currency alone
        // never makes an asset overseas.
        var overseas = !string.IsNullOrWhiteSpace(asset.Currency) && !asset.Currency.Trim().Equals(home, StringComparison.OrdinalIgnoreCase)
                       || Has("hong kong", "h share", "h-share", "港股", "overseas", "offshore");
        var overseasNote = overseas ? " outside " + home + " (overseas asset)" : string.Empty;
        // cic2 holds the last two characters of the upper-cased CIC code, so "CN21" gives "21"; a
        // code shorter than two characters is kept whole.
        var cic = (asset.EffectiveCicCode ?? string.Empty).Trim().ToUpperInvariant();
        var cic2 = cic.Length >= 2 ? cic.Substring(cic.Length - 2) : cic;
        // Only a four-character code starting with XL or XT counts as a derivative; the equity
        // branches below treat such a code as unlisted.
        var derivative = cic.Length == 4 && (cic.StartsWith("XL", StringComparison.Ordinal) || cic.StartsWith("XT", StringComparison.Ordinal));

        // Securitisation instrument: outside the home market it is overseas fixed income;
        // in the home market it is an asset-backed plan (a transparent look-through exemption).
        if (securitisation is { } sec)
        {
            if (!overseas)
            {
                return ("Asset-backed plan (exempt from look-through)", "Securitisation exposure: " + sec.Describe() + ": asset-backed plan by rating");
            }
            return ("Overseas fixed income", "Securitisation exposure: " + sec.Describe() + overseasNote);
        }

        // A debt instrument whose issuer type the user or the source file has declared is classified
        // by its issuer type rather than by the wording of its name: government bond
        // versus government-supported agency bond versus corporate bond.  Overseas wins first.
        if (!overseas)
        {
            var declared = IssuerTypes.DeclaredPublicDebtType(asset);
            if (declared is { Length: > 0 })
            {
                var basis = fromClass + " and " + IssuerTypes.DeclaredWithSource(asset).Item2;
                if (IssuerTypes.IsCentral(declared) || IssuerTypes.IsSubSovereign(declared))
                {
                    return ("Government bond (CGB, local government, central bank)", basis + ": government, local government or central bank bond (no spread risk)");
                }
                if (IssuerTypes.IsAgency(declared))
                {
                    return ("Government-supported agency bond", basis + ": government-supported agency bond");
                }
                return ("Corporate or financial bond", basis + ": supranational bond rated " + ratingRow);
            }
        }

        // Asset classes not listed here reach the default case and continue to the receivable
        // keywords and then the CIC fallback after the switch.
        switch (assetClass)
        {
            case "sovereign bond":
            case "nominal gilt":
            case "inflation-linked gilt":
            case "us treasury":
            case "us tips":
                // Overseas government paper is split only by keywords: bill, short, cd or
                // certificate give the interbank CD or short-term note category, and everything
                // else gives plain overseas fixed income.
                if (overseas)
                {
                    return (Has("bill", "short", "cd", "certificate") ? "Overseas fixed income — interbank CD or short-term note" : "Overseas fixed income", fromClass + overseasNote);
                }
                if (Has("policy bank", "china development bank", "agricultural development", "export-import", "exim", "政策性"))
                {
                    return ("Policy-bank bond", fromClass + ": policy-bank bond");
                }
                return ("Government bond (CGB, local government, central bank)", fromClass + ": government bond (no spread risk)");

            case "corporate bond":
            case "covered bond":
            case "infrastructure debt":
            case "structured / optional fixed income":
                // Order decides overlaps: overseas first, then convertible, perpetual or
                // preferred, policy bank, agency and infrastructure plan. For example, a bond
                // named "perpetual convertible" is classed as convertible.
                if (overseas)
                {
                    return ("Overseas fixed income", fromClass + overseasNote);
                }
                if (Has("convertible", "exchangeable", "可转债"))
                {
                    return ("Convertible or exchangeable bond", fromClass + " and 'convertible' in the name");
                }
                if (Has("perpetual", "preferred", "永续", "优先股"))
                {
                    return ("Preferred stock or perpetual capital bond", fromClass + " and 'perpetual' / 'preferred' in the name");
                }
                if (Has("policy bank", "china development bank", "agricultural development", "export-import", "exim"))
                {
                    return ("Policy-bank bond", fromClass + ": policy-bank bond");
                }
                if (Has("railway", "central huijin", "government-supported", "agency"))
                {
                    return ("Government-supported agency bond", fromClass + ": government-supported agency bond");
                }
                // The infrastructure debt investment plan category needs both the
                // infrastructure-debt asset class and the plan wording; a corporate bond whose
                // name carries that wording still ends up as a corporate bond.
                if (assetClass == "infrastructure debt" && Has("debt investment plan", "债权投资计划"))
                {
                    return ("Infrastructure debt investment plan", fromClass + ": infrastructure debt investment plan");
                }
                return ("Corporate or financial bond", fromClass + ": corporate or financial bond rated " + ratingRow);

            case "securitisation tranche":
                if (!overseas)
                {
                    return ("Asset-backed plan (exempt from look-through)", fromClass + ": asset-backed plan by rating");
                }
                return ("Overseas fixed income", fromClass + overseasNote);

            case "direct loan / mortgage":
                // The policy-loan test runs before the overseas test, so a policy loan in a
                // foreign currency is still classed as a policy loan. It matches a loan subtype
                // containing "policy", a keyword, or CIC ending "86".
                if ((asset.LoanSubtype ?? string.Empty).ToLowerInvariant().Contains("policy") || Has("policy loan", "保单质押") || cic2 == "86")
                {
                    return ("Policy loan", fromClass + ": policy loan");
                }
                if (overseas)
                {
                    return ("Overseas fixed income", fromClass + overseasNote);
                }
                // Home-market loans that are not policy loans are placed with the debt-type
                // non-basic assets that are looked through.
                return ("Non-basic asset — debt (looked through)", fromClass + ": loan held through a non-basic product (surface-layer credit factor)");

            case "equity":
                if (overseas)
                {
                    // An overseas share is listed unless its CIC marks it as a derivative or its
                    // text says unlisted or private; the basis text repeats that same test.
                    return (!derivative && !Has("unlisted", "private") ? "Overseas listed equity or equity fund" : "Overseas unlisted equity", fromClass + overseasNote + (derivative || Has("unlisted", "private") ? ", unlisted" : ", listed"));
                }
                // A CIC ending "34" or a preferred keyword is tested before the subsidiary and
                // associate tests, so a preferred share of a subsidiary is classed as a preferred
                // share.
                if (cic2 == "34" || Has("preferred", "优先股"))
                {
                    return ("Preferred stock or perpetual capital bond", fromClass + " and a preferred share");
                }
                if (Has("subsidiary", "子公司"))
                {
                    // Whether the subsidiary is an insurer is decided only by the insurance
                    // keywords in the text.
                    return (!Has("insurance", "保险") ? "Long-term equity — non-insurance subsidiary" : "Long-term equity — insurance subsidiary", fromClass + ": " + (Has("insurance", "保险") ? "insurance" : "non-insurance") + " subsidiary");
                }
                if (Has("associate", "joint venture", "联营", "合营"))
                {
                    return (!derivative && !Has("unlisted") ? "Long-term equity — listed associate or joint venture" : "Long-term equity — unlisted associate or joint venture", fromClass + ": " + (derivative || Has("unlisted") ? "unlisted" : "listed") + " associate or joint venture");
                }
                // Derivative CIC codes and unlisted or private wording make a share unlisted here,
                // once the holding is not a subsidiary, associate or joint venture.
                if (derivative || Has("unlisted", "private"))
                {
                    return ("Unlisted equity", fromClass + ": unlisted equity");
                }
                // Board tests run in order: CSI 300, dividend low volatility, STAR Market,
                // ChiNext; a share matching none of them is placed on the main board.
                if (Has("csi 300", "csi300", "沪深300"))
                {
                    return ("Listed equity — CSI 300 constituent", fromClass + ": CSI 300 constituent");
                }
                if (Has("dividend low", "红利低波"))
                {
                    return ("Listed equity — CSI Dividend Low Volatility 100 constituent", fromClass + ": CSI Dividend Low Volatility 100 constituent");
                }
                if (Has("star market", "科创板"))
                {
                    return ("Listed equity — STAR Market", fromClass + ": STAR Market share");
                }
                if (Has("chinext", "创业板"))
                {
                    return ("Listed equity — ChiNext", fromClass + ": ChiNext share");
                }
                return ("Listed equity — main board", fromClass + ": listed share, main board");

            case "property":
                if (overseas)
                {
                    return ("Overseas real estate", fromClass + overseasNote);
                }
                // The location is judged only from keywords in the text, and "capital" matches any
                // occurrence of that word. Anything unmatched is placed in the other-location
                // bucket.
                return (!Has("beijing", "shanghai", "tianjin", "chongqing", "shenzhen", "guangzhou", "capital", "municipality", "直辖市", "省会", "计划单列")
                    ? ("Investment property — other location", fromClass + ": location not identified as a municipality or provincial capital (k1 = 0.2)")
                    : ("Investment property — municipality, provincial capital or planned city", fromClass + ": municipality, provincial capital or separately planned city in the name"));

            case "cash / deposit":
                // Demand balances are tested first (keywords or CIC ending "71"), then payment
                // balances, interbank lending, and the bank-name lists from large state-owned to
                // joint-stock banks.
                if (Has("reverse repo", "逆回购", "on demand", "current account", "cash at bank", "petty") || cic2 == "71")
                {
                    return ("Cash and reverse repo", fromClass + ": cash or demand balance");
                }
                if (Has("payment", "alipay", "wechat", "第三方支付"))
                {
                    return ("Third-party payment balance", fromClass + ": third-party payment balance");
                }
                if (Has("interbank lending", "拆出"))
                {
                    return ("Interbank lending", fromClass + ": interbank lending");
                }
                if (Has("icbc", "industrial and commercial bank", "agricultural bank", "bank of china", "construction bank", "bank of communications", "postal savings", "china development bank", "policy bank", "国有"))
                {
                    return ("Deposit — large state-owned or policy bank", fromClass + ": deposit with a large state-owned or policy bank");
                }
                if (Has("rural", "农商"))
                {
                    return ("Deposit — rural commercial bank", fromClass + ": deposit with a rural commercial bank");
                }
                if (Has("city commercial", "bank of beijing", "bank of shanghai", "bank of jiangsu", "bank of ningbo", "城商"))
                {
                    return ("Deposit — city commercial or foreign bank", fromClass + ": deposit with a city commercial bank");
                }
                if (Has("china merchants", "citic", "industrial bank", "minsheng", "everbright", "ping an bank", "spd", "huaxia", "guangfa", "joint-stock", "股份制"))
                {
                    return ("Deposit — joint-stock bank", fromClass + ": deposit with a joint-stock bank");
                }
                // The overseas test comes last in this case, so a foreign-currency deposit with a
                // named bank keeps that bank's deposit category; only an unnamed bank abroad
                // becomes an overseas short-term note.
                if (!overseas)
                {
                    return ("Deposit — other bank", fromClass + ": deposit with a bank not otherwise identified (other bank)");
                }
                return ("Overseas fixed income — interbank CD or short-term note", fromClass + overseasNote);

            case "fund / ciu":
                // The whole-fund kind read back from the look-through decides the treatment:
                // overseas outranks it, then a property fund (by its look-through, or declared
                // where no kind was recovered) is treated as investment property.
                var propertyFund = FundLookThroughValuation.KindFromLookThrough(result?.LookThroughExposures ?? new List<FundLookThroughExposure>())?.Kind == FundLookThroughValuation.WholeFundKind.Property
                    || (FundLookThroughValuation.KindFromLookThrough(result?.LookThroughExposures ?? new List<FundLookThroughExposure>()) is null && declaredPropertyFund);
                // The look-through basis is quoted when one is recovered; otherwise a fixed
                // description of the declared property fund is used.
                var evidence = FundLookThroughValuation.KindFromLookThrough(result?.LookThroughExposures ?? new List<FundLookThroughExposure>())?.Basis
                              ?? "real estate fund (PropertyType or fund type Property Fund)";
                // Order for overseas funds: property becomes overseas real estate, then money
                // market, then bond (by name or a FixedIncome look-through kind), and anything
                // left is classed as an equity or mixed fund.
                if (overseas)
                {
                    if (!propertyFund)
                    {
                        if (!Has("money market"))
                        {
                            if (!Has("bond", "fixed income", "credit") && FundLookThroughValuation.KindFromLookThrough(result?.LookThroughExposures ?? new List<FundLookThroughExposure>()) is not (FundLookThroughValuation.WholeFundKind.FixedIncome, _))
                            {
                                return ("Overseas listed equity or equity fund", fromClass + overseasNote + ", equity or mixed fund");
                            }
                            return ("Overseas fund — bond", fromClass + overseasNote + ", bond fund");
                        }
                        return ("Overseas fund — money market", fromClass + overseasNote + ", money market fund");
                    }
                    return ("Overseas real estate", fromClass + overseasNote + ", " + evidence);
                }
                // Order for home-market funds: money market, property, REIT, commodity, loan
                // funds, bond wording, look-through kind, equity wording, and finally the
                // mixed-fund fallback. The money-market test therefore outranks a property
                // look-through.
                if (Has("money market", "货币"))
                {
                    return ("Fund — money market", fromClass + ": money market fund");
                }
                if (propertyFund)
                {
                    return (!Has("beijing", "shanghai", "tianjin", "chongqing", "shenzhen", "guangzhou", "capital", "municipality", "直辖市", "省会", "计划单列")
                        ? ("Investment property — other location", fromClass + ": " + evidence + ", location not identified as a municipality or provincial capital (k1 = 0.2)")
                        : ("Investment property — municipality, provincial capital or planned city", fromClass + ": " + evidence + ", a municipality, provincial capital or separately planned city in the name"));
                }
                if (Has("reit"))
                {
                    return ("Public infrastructure REIT (not looked through)", fromClass + ": public infrastructure REIT");
                }
                var fundKind = InvestmentKinds.FundKind(run, asset);
                // A commodity fund carries the mixed, commodity or derivative-fund spread risk.
                if (fundKind == "Commodity")
                {
                    return ("Fund — mixed, commodity or derivative", fromClass + ": commodity fund (mixed, commodity and derivative funds)");
                }
                if (InvestmentKinds.IsLoan(fundKind))
                {
                    // A loan fund with at least one look-through exposure is treated as normal
                    // loans; one with none is a non-basic asset that cannot be looked through.
                    return ((result?.LookThroughExposures.Count ?? 0) > 0
                        ? ("Loan (looked through, normal)", fromClass + ": a fund of " + fundKind.ToLowerInvariant() + " loans looked through to its loans (normal loans)")
                        : ("Non-basic asset — cannot be looked through", fromClass + ": a fund of " + fundKind.ToLowerInvariant() + " loans that cannot be looked through (0.6)"));
                }
                if (Has("bond", "fixed income", "债券"))
                {
                    return ("Fund — bond", fromClass + ": bond fund");
                }
                // Otherwise the kind recovered from the look-through decides the fund's spread risk.
                if (FundLookThroughValuation.KindFromLookThrough(result?.LookThroughExposures ?? new List<FundLookThroughExposure>()) is { } surface)
                {
                    return surface.Kind switch
                    {
                        FundLookThroughValuation.WholeFundKind.Equity => ("Fund — equity", fromClass + ": " + surface.Basis),
                        FundLookThroughValuation.WholeFundKind.FixedIncome => ("Fund — bond", fromClass + ": " + surface.Basis.Replace("fixed income fund", "bond fund", StringComparison.Ordinal)),
                        _ => ("Fund — mixed, commodity or derivative", fromClass + ": " + surface.Basis),
                    };
                }
                if (Has("equity", "stock", "股票"))
                {
                    return ("Fund — equity", fromClass + ": equity fund");
                }
                return ("Fund — mixed, commodity or derivative", fromClass + ": fund without look-through (mixed fund factor)");

            case "alternative / ils":
                if (overseas)
                {
                    // Every overseas alternative or insurance-linked asset is placed in overseas
                    // unlisted equity before any other test is made.
                    return ("Overseas unlisted equity", fromClass + overseasNote);
                }
                if (Has("debt investment plan", "债权投资计划"))
                {
                    return ("Infrastructure debt investment plan", fromClass + ": infrastructure debt investment plan");
                }
                // The "abs" test uses HasWord on the name instead of Has, so it does not match
                // substrings of other words the way the keyword tests do.
                if (InvestmentKinds.IsInsuranceLinked(InvestmentKinds.Of(asset)) || InvestmentKinds.HasWord(asset.Name, "abs") || Has("trust", "信托", "private debt", "private credit", "direct lending", "insurance-linked", "cat bond", "catastrophe bond"))
                {
                    return ("Non-basic asset — debt (looked through)", fromClass + ": debt-type non-basic asset (looked through)");
                }
                if (Has("private equity", "pe fund", "股权投资计划"))
                {
                    return ("Unlisted equity", fromClass + ": private equity");
                }
                // Alternatives that are neither debt-like nor private equity fall to the non-basic
                // asset that cannot be looked through.
                return ("Non-basic asset — cannot be looked through", fromClass + ": non-basic asset that cannot be looked through (0.6)");

            default:
                break;
        }

        // Other assets: receivables by their kind.
        if (Has("premium receivable", "premiums due", "应收保费"))
        {
            return ("Premium receivable", fromClass + ": premium receivable");
        }
        if (Has("reinsurance receivable", "应收分保"))
        {
            return ("Inward reinsurance receivable", fromClass + ": reinsurance receivable");
        }
        if (Has("interest receivable", "应收利息"))
        {
            return ("Interest receivable", fromClass + ": interest receivable");
        }
        if (Has("receivable", "debtor"))
        {
            return ("Other receivable", fromClass + ": other receivable");
        }
        // A reinsurer's share of reserves booked as an asset is a reinsurance asset.
        if (Has("reinsurance asset", "reinsurers' share", "应收分保准备金"))
        {
            // A reinsurer's share of reserves is always placed with a domestic reinsurer; the text
            // is not checked for the reinsurer's location.
            return ("Reinsurance asset — domestic reinsurer", fromClass + ": reinsurance asset");
        }
        if (Has("goodwill", "intangible", "deferred tax"))
        {
            // Goodwill, intangibles and deferred tax get no charge here, and the basis asks for
            // them to be deducted in the capital items instead.
            return ("Non-admitted asset (no charge)", fromClass + ": not admitted (deduct it in the CROSS Capital Items)");
        }
        // The CIC 2022 codes, so a coded line classifies even without labelled fields.
        if (cic2.Length == 2)
        {
            switch (cic2[0])
            {
                case '1':
                    return (!overseas ? "Government bond (CGB, local government, central bank)" : "Overseas fixed income", fromClass + " and CIC " + cic2 + (!overseas ? ": government bond" : overseasNote));
                case '2':
                    return (!overseas ? "Corporate or financial bond" : "Overseas fixed income", fromClass + " and CIC " + cic2 + (!overseas ? ": corporate bond" : overseasNote));
                case '3':
                    return (!overseas ? (!derivative ? "Listed equity — main board" : "Unlisted equity") : "Overseas listed equity or equity fund", fromClass + " and CIC " + cic2 + (!overseas ? (!derivative ? ": listed equity" : ": unlisted equity") : overseasNote));
                case '4':
                    return ("Fund — mixed, commodity or derivative", fromClass + " and CIC " + cic2 + ": fund");
                case '7':
                    return ("Cash and reverse repo", fromClass + " and CIC " + cic2 + ": cash or deposit");
                case '9':
                    if (cic2 != "99")
                    {
                        return (!overseas ? "Investment property — other location" : "Overseas real estate", fromClass + " and CIC " + cic2 + (!overseas ? ": property" : overseasNote));
                    }
                    break;
            }
        }
        // This is the final default for assets that no rule placed; it carries no charge, and the
        // basis asks for CROSS_Category to be set.
        return ("Other asset (no charge)", fromClass + ": not otherwise identified (no C-ROSS charge; set CROSS_Category)");
    }

    /// <summary>The C-ROSS liability line of a liability.</summary>
    public static (string Line, string Basis) ResolveLine(LiabilityInput l, CrossLiabilityLineInput line)
    {
        // An explicit CROSS_Line that normalises to a catalogue line wins; an empty result means
        // that inference follows.
        var explicitLine = CrossItemCatalog.NormalizeCategory(line?.Line, CrossItemCatalog.Lines);
        if (explicitLine.Length > 0)
        {
            return (explicitLine, "Liabilities tab, CROSS_Line");
        }
        // The archetype is trimmed but compared with case-sensitive exact labels, so a differently
        // cased archetype falls through to the liability-class tests.
        var archetype = (l.InsuranceTerms?.ProductArchetype ?? string.Empty).Trim();
        var cls = (l.LiabilityClass ?? string.Empty).ToLowerInvariant();
        var name = (l.Name ?? string.Empty).ToLowerInvariant();
        var basis = "Inferred from the product archetype '" + archetype + "'";
        switch (archetype)
        {
            case "Immediate annuity":
            case "Deferred annuity":
                return ("Life — annuity", basis);
            case "Term protection":
            case "Whole-life / protection":
                return ("Life — protection", basis);
            case "Participating savings":
                return ("Life — participating", basis);
            case "Unit-linked business":
                // Within unit-linked business, a name containing "universal" (or its Chinese term)
                // selects the universal line and adds "and the name" to the basis.
                return (name.Contains("universal") || name.Contains("万能") ? ("Life — universal", basis + " and the name") : ("Life — unit-linked", basis));
            case "Health / disability":
                return (name.Contains("medical") || name.Contains("医疗") ? ("Life — medical expense", basis + " and the name") : ("Life — long-term health", basis));
            case "Non-life premium provision":
            case "Non-life claims provision":
                // Both non-life archetypes take their line from the lower-cased liability name.
                return NonLifeLineFromName(name, basis);
        }
        var generic = "Inferred from the liability class '" + l.LiabilityClass + "'";
        // Non-life classes are tested first because "non-life" contains "life" and would otherwise
        // reach the protection test at the end.
        if (cls.Contains("non-life") || cls.Contains("nonlife") || cls.Contains("general"))
        {
            return NonLifeLineFromName(name, generic);
        }
        if (cls.Contains("annuit"))
        {
            return ("Life — annuity", generic);
        }
        if (cls.Contains("participating"))
        {
            return ("Life — participating", generic);
        }
        if (cls.Contains("unit"))
        {
            return ("Life — unit-linked", generic);
        }
        if (cls.Contains("health"))
        {
            return ("Life — long-term health", generic);
        }
        // Any class still containing "life" or "protection" after the earlier tests is placed in
        // the protection line.
        if (cls.Contains("protection") || cls.Contains("life"))
        {
            return ("Life — protection", generic);
        }
        // Liabilities that match no archetype or class keyword are excluded, and later steps see
        // the line "Excluded — no insurance risk".
        return ("Excluded — no insurance risk", generic + ": no C-ROSS insurance risk line");
    }

    private static (string Line, string Basis) NonLifeLineFromName(string name, string basis)
    {
        // The name arrives already lower-cased from ResolveLine, so the ordinal substring tests
        // match the lower-case keywords.
        bool Has(params string[] words) => words.Any(x => name.Contains(x, StringComparison.Ordinal));
        // "car" is not counted where it only appears inside "cargo", so a cargo name reaches the
        // marine test.
        if (Has("motor", "auto", "vehicle", "车险") || name.Replace("cargo", string.Empty, StringComparison.Ordinal).Contains("car", StringComparison.Ordinal))
        {
            return ("Motor", basis + " and the name (motor)");
        }
        if (Has("agri", "crop", "livestock", "农业"))
        {
            return ("Agriculture", basis + " and the name (agriculture)");
        }
        // Export credit is tested before credit and surety because its own keyword contains
        // "credit".
        if (Has("export credit", "overseas investment", "出口信用"))
        {
            return ("Export credit and overseas investment", basis + " and the name (export credit)");
        }
        if (Has("credit", "surety", "guarantee", "保证"))
        {
            return ("Credit and surety (non-financing)", basis + " and the name (credit and surety)");
        }
        // Marine and special risks are tested before liability and property, so a name such as
        // "energy liability" is placed in marine, cargo and special risks.
        if (Has("marine", "cargo", "hull", "aviation", "energy", "special", "船舶", "货运", "特殊风险"))
        {
            return ("Marine, cargo and special risks", basis + " and the name (marine, cargo and special risks)");
        }
        if (Has("liability", "casualty", "责任"))
        {
            return ("Liability", basis + " and the name (liability)");
        }
        if (Has("accident", "意外"))
        {
            return ("Short-term accident", basis + " and the name (short-term accident)");
        }
        if (Has("health", "medical", "健康"))
        {
            return ("Short-term health", basis + " and the name (short-term health)");
        }
        if (Has("term life", "short-term life", "group life"))
        {
            return ("Short-term life", basis + " and the name (short-term life)");
        }
        // Property keywords come last among the named lines, so a name like "commercial motor" has
        // already been placed in the motor line.
        if (Has("property", "fire", "household", "home", "engineering", "commercial", "财产", "企财", "家财"))
        {
            return ("Property", basis + " and the name (property)");
        }
        return ("Other non-life", basis + ": no recognisable line in the name (other)");
    }

    /// <summary>The lapse type, and the source of the choice.</summary>
    public static (string Type, string Basis) ResolveLapseType(string line, CrossLiabilityLineInput input, bool reinsurer)
    {
        // A supplied lapse type that normalises to an empty string counts as not supplied.
        var supplied = CrossItemCatalog.NormalizeLapseType(input?.LapseType);
        if (supplied.Length > 0)
        {
            return (supplied, "Liabilities tab, CROSS_LapseType");
        }
        if (reinsurer)
        {
            return ("I", "Life reinsurance: lapse type I (Rule 6)");
        }
        // The line is matched against the exact strings that ResolveLine returns, so any other
        // spelling of the universal or unit-linked line gets type I.
        var universal = line is "Life — universal" or "Life — unit-linked";
        return universal
            ? ("II", "Universal and unit-linked business: always type II (Rule 5)")
            : ("I", "Default type I (set CROSS_LapseType to II when most policies' cash value exceeds the premiums paid within 10 years)");
    }

    /// <summary>
    /// Which stochastic model, if any, projects a life-insurance cost liability within a C-ROSS
    /// line.
    /// </summary>
    public static LicatModelKind ModelKind(LiabilityInput l, string line)
    {
        // A model runs only when insurance terms exist, the projection mode equals "Insurance
        // component projection" (trimmed, ignoring case) and the policy count is positive;
        // otherwise the result is None.
        var terms = l.InsuranceTerms;
        if (terms is null
            || !string.Equals(terms.ProjectionMode?.Trim(), "Insurance component projection", StringComparison.OrdinalIgnoreCase)
            || !(terms.PolicyCount > 0))
        {
            return LicatModelKind.None;
        }
        // Lines are matched against the exact strings ResolveLine produces. Non-life lines,
        // excluded liabilities and unrecognised strings all give None.
        return line switch
        {
            "Life — annuity" => LicatModelKind.Annuity,
            "Life — protection" => LicatModelKind.Protection,
            "Life — participating" => LicatModelKind.Participating,
            "Life — universal" or "Life — unit-linked" => LicatModelKind.UniversalLife,
            "Life — long-term health" or "Life — medical expense" => LicatModelKind.Morbidity,
            _ => LicatModelKind.None,
        };
    }
}
