/*
 * Classifies assets and liabilities for a Singapore risk-based capital calculation. Every decision
 * is returned with a readable text naming where it came from. For an asset, Classify settles the
 * category, credit quality class, counterparty class, duration and remaining term. The category
 * comes from a typed category, a securitisation profile, or the asset class, declared issuer type,
 * name keywords and CIC code, in that order. For a liability, ResolveLiability works through typed
 * fields, then the product archetype, then name keywords, then the company type, to find the
 * business, fund, and either the morbidity risk or the general line and component. ModelKind and
 * IpEligibility read the same liability inputs separately. All methods are static and share no
 * state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MimeNo.Engine.Canada;
using MimeNo.Models;

namespace MimeNo.Engine.Singapore
{
    public static class SgRbcClassifier
    {
        // ====================================================================
        // THE ACHIEVED RATING (4I C8)
        // ====================================================================
        public static SgRbcAssetProfile Classify(RunModel run, AssetInput asset, AssetResult result,
                                                 SgRbcAssetLineInput? line)
        {
            // An empty normalized category means no usable typed category. The securitisation
            // profile is looked up only in that case, so a typed category skips that lookup.
            var category = SgRbcItemCatalog.NormalizeAssetCategory(line?.Category);
            // The class is needed before the category, because unrated securitisations become
            // non-standard instruments. When result is null, no credit quality step from the
            // valuation reaches ResolveClass.
            var (cls, clsSource) = ResolveClass(asset, line?.CreditQualityClass, result?.Cqs);
            var securitisation = category.Length == 0 ? SecuritisationProfiles.Of(run, asset) : null;

            // Category order: the typed SGRBC category wins, then a securitisation profile, then
            // the inferred default. The declared property-fund flag is computed only on the
            // default branch.
            string category2, categorySource;
            if (category.Length > 0) { category2 = category; categorySource = "Assets tab, SGRBC_Category"; }
            else (category2, categorySource) = securitisation != null
                 ? SecuritisationCategory(securitisation, cls)
                 : DefaultCategory(asset, result, cls, FundLookThroughValuation.IsDeclaredPropertyFund(run, asset));

            // A typed counterparty class is kept. Otherwise the counterparty class is the
            // long-term equivalent of the credit quality class just resolved.
            var cpClass = SgRbcItemCatalog.NormalizeClass(line?.CounterpartyClass);
            if (cpClass.Length == 0) cpClass = SgRbcItemCatalog.LongTermEquivalent(cls);

            // Duration and maturity each fall back on the other. ResolveDuration uses the
            // remaining term when no duration is found, and here the duration stands in for a
            // missing maturity. When neither exists, both stay null.
            var (duration, dSource) = ResolveDuration(run, asset, result, line?.Duration);
            var (maturity, tSource) = CanadaAssetClassifier.ResolveMaturity(run, asset, null, "SGRBC_Duration");
            if (maturity == null && duration != null) { maturity = duration.Value; tSource = "No maturity: the duration is used as the remaining term"; }

            return new SgRbcAssetProfile(category2, categorySource, cls, clsSource, cpClass, duration, dSource, maturity, tSource);
        }

        /// <summary>
        /// The checks run in order, and the first match decides. An unrated exposure is
        /// non-standard even if it is a re-securitisation. A rated collateralised fund obligation
        /// is non-debt-based whatever its pool type says. Only after these does the pool type
        /// choose between non-debt-based and debt-based.
        /// </summary>
        private static (string Category, string Source) SecuritisationCategory(SecuritisationProfile p, string cls)
        {
            var describe = "Securitisation exposure: " + p.Describe();
            if (cls == "Unrated")                         // unrated exposures are non-standard instruments (100%)
                return ("Non-standard instrument or other structured product",
                        describe + ": unrated (non-standard instrument, 100%, Appendix 4G paragraph 4A)");
            if (p.IsResecuritisation)                     // re-securitisation exposures are non-standard instruments (100%)
                return ("Non-standard instrument or other structured product",
                        describe + ": a re-securitisation (non-standard instrument, 100%, Appendix 4G paragraph 4A)");
            if (p.IsCfo)                                  // a collateralised fund obligation is checked before the pool type
                return ("Securitisation — non-debt-based, rated",
                        describe + ": rated, backed by interests in funds (non-debt-based)");
            return SecuritisationCatalog.IsNonDebtPool(p.PoolType)
                 ? ("Securitisation — non-debt-based, rated",
                    describe + ": rated, backed by leases, royalties or energy receivables (non-debt-based)")
                 : ("Securitisation — debt-based, rated",
                    describe + ": rated, debt-based (set the non-debt-based category for pools of equities, leases or other non-debt assets)");
        }

        /// <summary>
        /// Resolves the credit quality class in three tiers. A typed class that normalizes to a
        /// non-empty value comes first, then the asset's ratings, then a credit quality step. A
        /// typed value that fails to normalize falls through to the ratings rather than failing.
        /// </summary>
        public static (string Class, string Source) ResolveClass(AssetInput asset, string? supplied, int? resultCqs)
        {
            if (!string.IsNullOrWhiteSpace(supplied))
            {
                var normalized = SgRbcItemCatalog.NormalizeClass(supplied);
                if (normalized.Length > 0) return (normalized, "Assets tab, SGRBC_CreditQualityClass (" + supplied.Trim() + ")");
            }
            // Keeps only ratings that are non-blank, are not "NR" on the canonical notch scale,
            // and map to a class. Each one is tagged with its class and whether its agency is
            // recognised, then sorted by ClassIndex.
            var all = (asset.Ratings ?? new()).Where(x => !string.IsNullOrWhiteSpace(x.Rating)
                                               && RatingScale.CanonicalNotch(x.Rating) != "NR"
                                               && SgRbcItemCatalog.ClassFromRating(x.Rating).Length > 0)
                                   .Select(x => (x.Source, x.Rating, Cls: SgRbcItemCatalog.ClassFromRating(x.Rating), Ecai: IsRecognisedEcai(x.Source)))
                                   .OrderBy(x => SgRbcItemCatalog.ClassIndex(x.Cls)).ToList();
            // Ratings from recognised agencies are preferred. Only when none is recognised are the
            // other ratings used, and the source text then says so.
            var usable = all.Where(x => x.Ecai).ToList();
            var using_ = usable.Count > 0 ? usable : all;
            if (using_.Count > 0)
            {
                // With one rating it is taken as is. With two or more, the element at position 1
                // of the sorted list is taken. For example, class indexes 0, 2 and 3 give the
                // rating at index 2. Two equal best ratings give that same class.
                var pick = using_.Count == 1 ? using_[0] : using_[1];
                var source = using_.Count == 1
                    ? pick.Source + " rating " + pick.Rating
                    : $"{pick.Source} rating {pick.Rating} (the second best of {using_.Count} ratings, Appendix 4K note 3)";
                // This note appears only when recognised and unrecognised ratings were mixed and
                // the unrecognised ones were dropped.
                if (usable.Count > 0 && usable.Count < all.Count) source += "; the ratings of agencies outside Appendix 4J are not used";
                if (usable.Count == 0) source += "; no recognised ECAI of Appendix 4J (Moody's, S&P, Fitch, A.M. Best): the rating is mapped by its grade — enter SGRBC_CreditQualityClass";
                return (pick.Cls, source);
            }
            // Credit quality step precedence: the asset's override, then the valuation result's
            // step, then the asset's effective step.
            var cqs = asset.AlvirioCqsOverride ?? resultCqs ?? asset.EffectiveCqs;
            var fromCqs = SgRbcItemCatalog.ClassFromCqs(cqs);
            // When ClassFromCqs gives an empty string, for instance because no step was found, the
            // asset is Unrated.
            return fromCqs.Length > 0
                ? (fromCqs, $"Credit quality step {cqs} (no rating on the Assets tab)")
                : ("Unrated", "No rating: unrated (not investment grade, Appendix 4K note 4)");
        }

        /// <summary>
        /// Builds a key from the lowercased letters and digits only, so punctuation and spaces
        /// vanish. "S&amp;P" becomes "sp", and "A.M. Best" becomes "ambest". The names are then
        /// matched as exact keys, prefixes or substrings. For example, "Fitch Ratings" becomes
        /// "fitchratings" and matches, while "Local agency" becomes "localagency" and does not.
        /// </summary>
        public static bool IsRecognisedEcai(string? source)
        {
            // A rating left unnamed or marked "other" is taken as recognised; the ECAIs of
            // Appendix 4J are the three majors and A.M. Best.
            var key = new string((source ?? string.Empty).ToLowerInvariant()
                                    .Where(char.IsLetterOrDigit).ToArray());
            // An empty key, from a null, blank or punctuation-only source, or the key "other",
            // counts as recognised.
            if (key.Length == 0 || key == "other") return true;
            return key == "sp" || key == "snp" || key == "best" || key.StartsWith("sandp", StringComparison.Ordinal)
                || key.Contains("standard", StringComparison.Ordinal) || key.Contains("moody", StringComparison.Ordinal)
                || key.Contains("fitch", StringComparison.Ordinal) || key.Contains("ambest", StringComparison.Ordinal);
        }

        /// <summary>
        /// Class of a derivative or financing counterparty. A typed class comes first, then an ICS
        /// rating category, then a credit quality step, and otherwise Unrated.
        /// </summary>
        public static (string Class, string Source) TradeClass(SgRbcTradeLineInput? line, int? icsCategory, int? cqs = null)
        {
            if (!string.IsNullOrWhiteSpace(line?.CounterpartyClass))
            {
                var normalized = SgRbcItemCatalog.NormalizeClass(line.CounterpartyClass);
                if (normalized.Length > 0) return (normalized, "Derivative / financing details, SGRBC_CounterpartyClass (" + line.CounterpartyClass.Trim() + ")");
            }
            // ICS categories 1 to 7 index LongTermClasses from zero, so category 1 takes element 0
            // and category 7 takes element 6. Values outside 1 to 7, or null, fall through to the
            // step.
            if (icsCategory is >= 1 and <= 7)
                return (SgRbcItemCatalog.LongTermClasses[icsCategory.Value - 1], $"ICS rating category {icsCategory} of the counterparty");
            var fromCqs = SgRbcItemCatalog.ClassFromCqs(cqs);
            return fromCqs.Length > 0 ? (fromCqs, $"Counterparty credit quality step {cqs}") : ("Unrated", "No counterparty rating: unrated (7.75%)");
        }

        /// <summary>
        /// Precedence: a typed duration, then a regime-specific fixed-income duration, then the
        /// modified duration, then the effective duration, then the remaining term.
        /// </summary>
        public static (double? Duration, string Source) ResolveDuration(RunModel run, AssetInput asset, AssetResult? result, double? supplied)
        {
            // A typed SGRBC_Duration wins.
            if (supplied is { } d && double.IsFinite(d) && d >= 0) return (d, "Assets tab, SGRBC_Duration");
            // The regime lookup returns a value and source pair, which is passed on unchanged.
            if (FixedIncomeDurations.ForRegime(run, asset, result) is { } year) return (year.Item1, year.Item2);
            // The > 0 pattern rejects zero, negatives and NaN. IsFinite then rejects positive
            // infinity. The same holds for the effective duration on the next line.
            if (result is { ModifiedDuration: > 0 } && double.IsFinite(result.ModifiedDuration)) return (result.ModifiedDuration, "Modified duration of the shared valuation");
            if (result is { EffectiveDuration: > 0 } && double.IsFinite(result.EffectiveDuration)) return (result.EffectiveDuration, "Effective duration of the shared valuation");
            var (maturity, source) = CanadaAssetClassifier.ResolveMaturity(run, asset, null, "SGRBC_Duration");
            // When no maturity can be found, the duration is null and the source text says so.
            return maturity is { } m ? (m, source + " (remaining term in place of the duration)") : (null, "No duration or term");
        }

        /// <summary>
        /// Expects lowercased text, because the phrases are lowercase and Contains compares
        /// case-sensitively. Full names match anywhere as substrings. Short abbreviations must
        /// stand alone: no lowercase letter or digit may sit next to them. So "hdb 2030 bond"
        /// matches, but "public" does not match "pub".
        /// </summary>
        internal static bool StatutoryOrMultilateral(string text)
        {
            bool MB(params string[] words) => words.Any(text.Contains);
            bool WB(params string[] words) => words.Any(w => System.Text.RegularExpressions.Regex.IsMatch(text, "(?<![a-z0-9])" + System.Text.RegularExpressions.Regex.Escape(w) + "(?![a-z0-9])",
                                                                   System.Text.RegularExpressions.RegexOptions.CultureInvariant));
            return MB(
                "african development bank", "asian development bank", "bank for international settlements",
                "european bank for reconstruction", "european investment bank", "inter-american development",
                "international bank for reconstruction", "world bank", "international finance corporation",
                "international monetary fund", "statutory board", "housing and development board",
                "housing & development board", "land transport authority", "public utilities board",
                "jtc corporation", "jurong town", "national environment agency", "civil aviation authority of singapore",
                "singapore land authority", "monetary authority of singapore", "central provident fund",
                "urban redevelopment authority", "energy market authority", "maritime and port authority")
                || WB("afdb", "adb", "bis", "ebrd", "eib", "iadb", "ibrd", "ifc", "imf", "hdb", "lta", "pub", "jtc", "ura", "mpa", "caas", "sla");
        }

        /// <summary>
        /// Infers a category with no typed value and no securitisation profile. The order is: a
        /// declared public-debt issuer type, then the asset class, then name keywords for
        /// balance-sheet items, then the CIC code's category digit, and finally the miscellaneous
        /// category.
        /// </summary>
        private static (string Category, string Source) DefaultCategory(AssetInput asset, AssetResult? result, string cls, bool declaredPropertyFund = false)
        {
            bool MB(string text, params string[] words) => words.Any(text.Contains);
            bool WB(string text, params string[] words) => words.Any(w => System.Text.RegularExpressions.Regex.IsMatch(text, "(?<![a-z0-9])" + System.Text.RegularExpressions.Regex.Escape(w) + "(?![a-z0-9])",
                                                                   System.Text.RegularExpressions.RegexOptions.CultureInvariant));
            var ac = (asset.AssetClass ?? string.Empty).Trim().ToLowerInvariant();
            // Joins the name, issuer and subtype fields, padded with spaces and lowercased, so
            // that every keyword test works on one case. Null fields add nothing.
            var text = $" {asset.Name} {asset.Issuer} {asset.IssuerGroup} {asset.LoanSubtypeDisplay} {asset.AlternativeSubtypeDisplay} ".ToLowerInvariant();
            var detail = "Inferred from the asset class '" + asset.AssetClass + "'";
            var cic = (asset.EffectiveCicCode ?? string.Empty).Trim().ToUpperInvariant();
            // Takes the last two characters of the CIC, the part whose first digit gives the
            // category. For example, "XL31" gives "31". A one-character code is kept whole and
            // later skips the CIC switch.
            var cic2 = cic.Length >= 2 ? cic[^2..] : cic;
            // A four-character CIC starting "XL" or "XT" marks infrastructure. This makes equity
            // unlisted in both the asset-class and CIC paths.
            bool infrastructureCic = cic.Length == 4 && (cic.StartsWith("XL", StringComparison.Ordinal) || cic.StartsWith("XT", StringComparison.Ordinal));
            var currency = (asset.Currency ?? string.Empty).Trim().ToUpperInvariant();
            // Developed or other market is decided only from the currency's membership in the
            // catalog's set.
            bool developed = SgRbcItemCatalog.DevelopedMarketCurrencies.Contains(currency);
            var declaredPublic = IssuerTypes.DeclaredPublicDebtType(asset);
            if (declaredPublic is { Length: > 0 })
            {
                var declared = detail + " and " + IssuerTypes.DeclaredWithSource(asset).Item2;
                // Only a Singapore statutory board takes the agency line; another country's public
                // agency falls to the lines below.
                var sgAgency = asset.IssuerCountry == "Singapore"
                    || (asset.IssuerCountry.Length == 0 && currency == "SGD");
                // Supranational issuers take the agency category whatever their country. An agency
                // issuer takes it only when it is a Singapore issuer. A claim on a central
                // government comes next. Any other declared public type, including a foreign
                // agency that is not a central-government claim, is public sector entity debt.
                if (IssuerTypes.IsSupranational(declaredPublic))
                    return ("Statutory board or recognised multilateral agency debt",
                            declared + ": a multilateral development bank or international organisation (Appendix 4C multilateral agency, 50% of Class A)");
                if (IssuerTypes.IsAgency(declaredPublic) && sgAgency)
                    return ("Statutory board or recognised multilateral agency debt",
                            declared + ": a Singapore statutory board (50% of Class A)");
                if (IssuerTypes.IsClaimOnCentralGovernment(declaredPublic))
                    return ("Government debt (central government or central bank)",
                            declared + (declaredPublic == "Government agency, guaranteed"
                                ? ": debt guaranteed by a central government"
                                : ": central government or central bank debt"));
                return ("Public sector entity debt", declared + ": public sector entity debt");
            }
            // Case labels are compared with the trimmed, lowercased asset class. An asset class
            // matching no case leaves the switch and goes on to the keyword and CIC checks below.
            switch (ac)
            {
                // Sovereign-type classes become statutory-board or multilateral debt only when the
                // text names such a body. Otherwise they are central government debt.
                case "sovereign bond": case "nominal gilt": case "inflation-linked gilt": case "us treasury": case "us tips":
                    return StatutoryOrMultilateral(text)
                        ? ("Statutory board or recognised multilateral agency debt", detail + " and the name: Singapore statutory board or Appendix 4C multilateral agency (50% of Class A)")
                        : ("Government debt (central government or central bank)", detail + ": central government or central bank debt");
                case "corporate bond": case "covered bond":
                    return StatutoryOrMultilateral(text)
                        ? ("Statutory board or recognised multilateral agency debt", detail + " and the name: Singapore statutory board or Appendix 4C multilateral agency (50% of Class A)")
                        : ("Corporate debt", detail + ": corporate debt");
                case "structured / optional fixed income":
                    var optionType = (asset.StructuredOptionType ?? string.Empty).ToLowerInvariant();
                    // An empty option type, one containing "none", or one with a call but no put
                    // counts as call-only. For example, "Call and put" contains "put", so the bond
                    // is treated as non-standard.
                    bool callOnly = optionType.Length == 0 || optionType.Contains("none", StringComparison.Ordinal)
                                  || (optionType.Contains("call", StringComparison.Ordinal) && !optionType.Contains("put", StringComparison.Ordinal));
                    // Equity-like features are read from the underlying risk type
                    // (case-insensitive) or from name words such as "convertible". Any one of
                    // these makes the bond non-standard, even if it is call-only.
                    bool equityLike = (asset.StructuredUnderlyingRiskType ?? string.Empty).Contains("Equity", StringComparison.OrdinalIgnoreCase)
                                      || MB(text, "convertible", "equity-linked", "equity linked", "exchangeable");
                    if (!callOnly || equityLike)
                        return ("Non-standard instrument or other structured product", detail + ": a bond with equity-like features or an embedded option other than a call (non-standard, 100%, Guideline 4.12A)");
                    return ("Corporate debt", detail + ": a bond with a call option or none (the credit spread risk, 4.3.3.2(b)(vA))");
                case "infrastructure debt":
                    return ("Corporate debt", detail + ": infrastructure debt as corporate debt (set SGRBC_Category to Qualifying infrastructure debt when it meets Appendix 4P)");
                case "securitisation tranche":
                    // Uses the credit quality class resolved in Classify. An unrated tranche is
                    // non-standard before any name check runs.
                    if (cls == "Unrated")
                        return ("Non-standard instrument or other structured product", detail + ": an unrated securitisation (non-standard instrument, 100%, Appendix 4G paragraph 4A)");
                    if (SecuritisationProfiles.IsResecuritisationName(text))
                        return ("Non-standard instrument or other structured product",
                                detail + " and the name: a re-securitisation (non-standard instrument, 100%, Appendix 4G paragraph 4A)");
                    return ("Securitisation — debt-based, rated", detail + ": a rated securitisation, debt-based (set the non-debt-based category for pools of equities, leases or other non-debt assets)");
                case "direct loan / mortgage":
                    // Only explicit policy, policyholder or premium loan wording makes a policy
                    // loan. Every other loan or mortgage line is a plain loan.
                    if (MB(text, "policy loan", "policyholder loan", "premium loan"))
                        return ("Policy loan", detail + " and the name: policy loan");
                    return ("Loan", detail + ": loan (counterparty default risk)");
                case "equity":
                    // The substring "private" already covers "private equity". An infrastructure
                    // CIC also marks the equity as unlisted.
                    bool unlistedName = infrastructureCic || MB(text, "unlisted", "private equity", "private");
                    var type = AlvirioEquityTypes.Normalize(asset.AlvirioEquityType);
                    // An infrastructure equity type is checked before the unlisted test, so
                    // qualifying infrastructure never falls to the other-equity segment. Its
                    // market comes from the currency only.
                    if (type is "Qualifying infrastructure" or "Infrastructure corporate")
                    {
                        if (!developed) return ("Qualifying infrastructure equity — other markets", detail + ": qualifying infrastructure equity outside the developed markets (segment B′, 40%, Table 4D-II)");
                        return ("Qualifying infrastructure equity — developed markets", detail + ": qualifying infrastructure equity in a developed market (segment A′, 35%, Table 4D-II)");
                    }
                    if (unlistedName) return ("Equity — other (other markets, unlisted, private equity, hedge funds, commodities)", detail + ": unlisted or private equity (segment B, 50%)");
                    // Listed equity: the exchange and index come from the currency when the line
                    // names none — a Singapore dollar line is a Singapore listing.
                    if (currency == "SGD" || MB(text, "sgx", "singapore exchange", "straits times"))
                        return ("Equity — listed in Singapore", detail + ": listed in Singapore (segment A, 35%; CCA on the STI)");
                    // The listing is outside developed markets when the resolved equity type is
                    // "Type 2" or the currency is not in the developed set. Otherwise it is in
                    // another developed market.
                    if (asset.AlvirioEquityTypeResolved == "Type 2" || !developed)
                        return ("Equity — other (other markets, unlisted, private equity, hedge funds, commodities)", detail + ": listed outside the developed markets (segment B, 50%; CCA on the MXEF; Solvency II type 2 or the currency)");
                    return ("Equity — listed in other developed markets", detail + ": listed in another developed market (segment A, 35%; CCA on the MXWO; from the currency — set SGRBC_Category where it is listed elsewhere)");
                case "property":
                    return ("Property — immovable property", detail + ": immovable property (30%)");
                case "cash / deposit":
                    if (MB(text, "notes and coins", "cash in hand", "petty cash", "cash on hand"))
                        return ("Cash in hand", detail + ": cash in hand (no charge)");
                    return ("Bank deposit", detail + ": bank deposit (counterparty default risk)");
                case "fund / ciu":
                    // Look-through data takes priority over a declared property fund or a REIT
                    // name. A fund with any look-through exposure is always the look-through
                    // category.
                    if ((result?.LookThroughExposures ?? new()).Count > 0)
                        return ("Collective investment scheme — look-through", detail + ": collective investment scheme with look-through data (Appendix 4B)");
                    if (declaredPropertyFund)
                        return ("Property — REIT or property fund without look-through", detail + ": real estate fund without look-through (PropertyType, fund type or CIC 45; 50%, 4.3.4.1(b))");
                    if (MB(text, "reit", "real estate investment trust", "property fund"))
                        return ("Property — REIT or property fund without look-through", detail + " and the name: REIT or property fund without look-through (50%, 4.3.4.1(b))");
                    return ("Collective investment scheme — without look-through", detail + ": collective investment scheme without look-through (50%, Appendix 4B paragraph 5)");
                case "alternative / ils":
                    // The declared investment kind is checked before the name.
                    if (InvestmentKinds.IsInsuranceLinked(InvestmentKinds.Of(asset)) || MB(text, "insurance-linked", "cat bond", "catastrophe bond") || WB(text, "ils"))
                        return ("Non-standard instrument or other structured product", detail + " and the name: insurance-linked security (non-standard, 100%, Appendix 4G guideline 4)");
                    // "loan" matches anywhere in the text. Any remaining alternative that is not a
                    // loan falls to the other-equity segment.
                    if (MB(text, "private debt", "private credit", "direct lending", "loan"))
                        return ("Loan", detail + " and the name: private debt (loan)");
                    return ("Equity — other (other markets, unlisted, private equity, hedge funds, commodities)", detail + ": other asset — unlisted equity, private equity, hedge fund or commodity (segment B, 50%)");
            }
            // Order matters here. "Reinsurers' share" comes before recoverables, and premium
            // receivables come before the generic "receivable" test. Otherwise "premiums
            // receivable" would land in other receivables.
            if (MB(text, "reinsurers' share", "reinsurers share", "reinsurance asset", "reinsurance contract asset", "ceded reserve"))
                return ("Reinsurers' share of policy liabilities", detail + " and the name: reinsurers' share of policy liabilities (no C2, 4.1.6(d); the reinsurance adjustment)");
            if (MB(text, "reinsurance recover", "recoverable from reinsurer"))
                return ("Reinsurance recoverable", detail + " and the name: reinsurance recoverable (counterparty default risk)");
            if (MB(text, "premium receivable", "premiums receivable", "outstanding premium", "unpaid premium", "premiums due", "agents' balance", "agents balance"))
                return ("Outstanding premium or agents' balance", detail + " and the name: outstanding premium (counterparty default risk)");
            if (MB(text, "receivable", "debtor", "accrued income", "intra-group", "intragroup", "due from"))
                return ("Other receivable or intra-group balance", detail + " and the name: receivable (counterparty default risk)");
            if (MB(text, "goodwill", "intangible", "deferred tax", "capitalised software"))
                return ("Deducted from financial resources", detail + ": deducted from the financial resources (Appendix 5E paragraph 13(d)–(e))");
            // CIC fallback by the category digit. For example, "DE12" gives "12" and therefore
            // government debt.
            if (cic2.Length == 2)
                switch (cic2[0])
                {
                    case '1': return ("Government debt (central government or central bank)", detail + " and CIC " + cic2 + ": government debt");
                    case '2': return ("Corporate debt", detail + " and CIC " + cic2 + ": corporate debt");
                    case '3':
                        // Infrastructure CICs starting with "XL" or "XT" make category-3 equity
                        // unlisted. Other equity is split by the currency into developed or other
                        // markets.
                        if (infrastructureCic) return ("Equity — other (other markets, unlisted, private equity, hedge funds, commodities)", detail + " and CIC " + cic2 + ": unlisted equity");
                        return developed
                            ? ("Equity — listed in other developed markets", detail + " and CIC " + cic2 + ": listed equity, developed market by the currency")
                            : ("Equity — other (other markets, unlisted, private equity, hedge funds, commodities)", detail + " and CIC " + cic2 + ": listed equity, other market by the currency");
                    case '4': return ("Collective investment scheme — without look-through", detail + " and CIC " + cic2 + ": collective investment scheme");
                    case '5': return ("Non-standard instrument or other structured product", detail + " and CIC " + cic2 + ": structured note");
                    // Category 6 uses the resolved class, the same rule as the securitisation
                    // tranche asset class.
                    case '6': return cls == "Unrated"
                        ? ("Non-standard instrument or other structured product", detail + " and CIC " + cic2 + ": unrated securitisation")
                        : ("Securitisation — debt-based, rated", detail + " and CIC " + cic2 + ": rated securitisation");
                    case '7': return ("Bank deposit", detail + " and CIC " + cic2 + ": cash or deposit");
                    case '8': return ("Loan", detail + " and CIC " + cic2 + ": loan");
                    // "99" breaks out of the switch and reaches the miscellaneous category. Any
                    // other code starting with 9 is property.
                    case '9': if (cic2 != "99") return ("Property — immovable property", detail + " and CIC " + cic2 + ": property");
                        break;
                }
            return ("Other asset (miscellaneous risk)", detail + ": no other risk module applies (miscellaneous, 8%; set SGRBC_Category)");
        }

        // ====================================================================
        // THE INSURANCE PROFILE (4I D)
        // ====================================================================
        public static SgRbcLiabilityProfile ResolveLiability(LiabilityInput l, SgRbcLiabilityLineInput? line, string? companyType)
        {
            // Every decision adds a note to parts, and the joined notes become the profile's
            // source text. The business is settled first, then the fund. Life business then
            // returns with a morbidity risk, while general business goes on to resolve a line and
            // a component.
            bool MB(string text, params string[] words) => words.Any(text.Contains);
            var arch = (l.InsuranceTerms?.ProductArchetype ?? string.Empty).Trim();
            // Space padding lets keywords with surrounding spaces, such as " oif " or " par ",
            // match at the start or end of the text.
            var text = $" {l.LiabilityClass} {l.Name} ".ToLowerInvariant();
            var parts = new List<string>();
            bool businessFromCompany = false;

            // BUSINESS
            var business = SgRbcItemCatalog.NormalizeBusiness(line?.Business);
            var stated = SgRbcItemCatalog.NormalizeFund(line?.Fund);
            // Business precedence: a typed business, a typed line (which means general business),
            // a general fund, any other fund except "Outside the insurance funds" (which means
            // life), the archetype, name keywords, and lastly the company type.
            if (business.Length > 0) parts.Add("SGRBC_Business");
            else if (SgRbcItemCatalog.NormalizeLine(line?.Line).Length > 0)
            {   // only general business has lines
                business = "General"; parts.Add("from SGRBC_Line");
            }
            else if (SgRbcItemCatalog.IsGeneralFund(stated))
            {   // and only general funds
                business = "General"; parts.Add("from SGRBC_Fund");
            }
            else if (stated.Length > 0
                     && stated != "Outside the insurance funds")
            {   // a life fund fixes the business the other way
                business = "Life"; parts.Add("from SGRBC_Fund");
            }
            else if (arch is "Non-life premium provision" or "Non-life claims provision")
            {
                business = "General"; parts.Add("general business from the archetype '" + arch + "'");
            }
            else if (arch is "Immediate annuity" or "Deferred annuity" or "Term protection" or "Whole-life / protection"
                          or "Participating savings" or "Unit-linked business" or "Health / disability")
            {
                business = "Life"; parts.Add("life business from the archetype '" + arch + "'");
            }
            else if (MB(text, "non-life", "nonlife", "general insurance", "claims provision", "premium provision",
                            "unearned premium", "outstanding claims", "motor", "marine", "fire"))
            {
                // General keywords are tested before life keywords because "non-life" contains
                // "life". For example, "Non-life motor" must become General, not Life.
                business = "General"; parts.Add("general business from the class and name");
            }
            else if (MB(text, "life", "annuit", "endowment", "unit-linked", "unit linked", "investment-linked",
                            "participating", "whole life", "term assurance", "pension"))
            {
                business = "Life"; parts.Add("life business from the class and name");
            }
            else
            {
                // Any company type other than "General", including null, defaults to Life. The
                // flag records that the business was not identified from the liability itself.
                business = companyType == "General" ? "General" : "Life";
                businessFromCompany = true;
                parts.Add("no business identified: " + business.ToLowerInvariant() + " from the company type (set SGRBC_Business)");
            }

            // FUND
            var ip = MB(text, "offshore", " oif ") ? "OIF" : "SIF";
            string fund;
            // A typed fund is kept even when it does not match the business resolved above.
            if (stated.Length > 0)
            {
                fund = stated; parts.Add("SGRBC_Fund");
            }
            else if (business == "General") { fund = ip + " — General"; parts.Add(fund + " for general business"); }
            else if (arch == "Participating savings" || MB(text, "participating", "with-profit", "with profit", " par ")
                     && !MB(text, "non-participating", "non participating", "non-par"))
            { fund = ip + " — Participating"; parts.Add(fund + " from the archetype or name"); }
            else if (arch == "Unit-linked business" || MB(text, "investment-linked", "investment linked", "unit-linked", "unit linked", " ilp "))
            { fund = ip + " — Investment-linked"; parts.Add(fund + " from the archetype or name"); }
            else { fund = ip + " — Non-participating"; parts.Add(fund + " by default (set SGRBC_Fund)"); }

            // LIFE: WHICH MORBIDITY RISK (the line and the component do not apply)
            if (business == "Life")
            {
                // Morbidity is inferred only when none is typed and the archetype or name suggests
                // health cover. Otherwise it stays empty.
                var morbidity = SgRbcItemCatalog.NormalizeMorbidityRisk(line?.MorbidityRisk);
                if (morbidity.Length == 0 && (arch == "Health / disability"
                    || MB(text, "health", "disability", "critical illness", "dread disease", "medical", "hospital",
                        "accident", "long-term care", "income protection")))
                {
                    // The name says which morbidity risk it is.
                    morbidity = MB(text, "critical illness", "dread disease", "cancer", "early critical")
                        ? "Dread disease"
                        : MB(text, "medical", "hospital", "accident", "shield", "a&h")
                            ? "Other insured events (A&H)" : "Disability";
                    // Within health cover, dread-disease words win over medical or accident words.
                    // When neither appears, Disability is used.
                    parts.Add("morbidity risk " + morbidity.ToLowerInvariant() + " from the archetype or name (set SGRBC_MorbidityRisk)");
                }
                else if (morbidity.Length > 0) parts.Add("SGRBC_MorbidityRisk");
                // Life profiles carry an empty line and component. Those fields apply only to
                // general business.
                return new SgRbcLiabilityProfile(business, fund, string.Empty, string.Empty, morbidity, string.Join("; ", parts))
                {
                    BusinessFromCompanyType = businessFromCompany
                };
            }

            // GENERAL BUSINESS: THE LINE
            var lineName = SgRbcItemCatalog.NormalizeLine(line?.Line);
            // The flag is set only when the name matched no line and the default others line was
            // used.
            var lineFromDefault = false;
            if (lineName.Length > 0) parts.Add("SGRBC_Line");
            else
            {
                (lineName, lineFromDefault) = GeneralLineFromName(text);
                // The note either asks for SGRBC_Line or records that the line was read from the
                // class and name.
                parts.Add(lineFromDefault ? "line not identified: " + lineName + " (set SGRBC_Line)" : "line " + lineName + " from the class and name");
            }

            // PREMIUM LIABILITY OR CLAIM LIABILITY
            var component = SgRbcItemCatalog.NormalizeComponent(line?.Component);
            // A typed component wins. Otherwise the premium archetype, compared
            // case-insensitively, or the words "premium", "unexpired" or "unearned" give a premium
            // liability, and anything else is a claim liability. For example, "Unearned premium
            // reserve" becomes a premium liability.
            if (component.Length > 0) parts.Add("SGRBC_Component");
            else
            {
                component = arch.Equals("Non-life premium provision", StringComparison.OrdinalIgnoreCase) || MB(text, "premium", "unexpired", "unearned") ? "Premium liability" : "Claim liability";
                parts.Add(component.ToLowerInvariant() + " from the archetype or name");
            }
            return new SgRbcLiabilityProfile(business, fund, lineName, component, string.Empty, string.Join("; ", parts))
            {
                BusinessFromCompanyType = businessFromCompany,
                LineFromDefault = lineFromDefault
            };
        }

        /// <summary>
        /// The first match wins, so the order decides overlaps. "Marine cargo" becomes Cargo.
        /// "Aviation hull" skips the marine test and becomes Aviation hull. "Medical malpractice"
        /// skips Health and becomes Professional indemnity. A bare "accident" is tested last, after
        /// the more specific lines.
        /// </summary>
        internal static (string Line, bool NotIdentified) GeneralLineFromName(string text)
        {
            bool MB(params string[] words) => words.Any(text.Contains);
            // Padding makes " pa " and " car " match as whole words, even at the edges of the
            // text.
            text = " " + text + " ";
            if (MB("mortgage")) return ("Mortgage", false);
            if (MB("political")) return ("Political risk", false);
            if (MB("personal accident", "travel", " pa ")) return ("Personal accident", false);
            if (MB("health", "medical", "hospital", "sickness") && !MB("medical malpractice")) return ("Health", false);
            if (MB("cargo", "goods in transit")) return ("Cargo", false);
            if (MB("hull", "marine") && !MB("aviation", "aircraft")) return ("Marine hull", false);
            if (MB("aviation", "aircraft")) return ("Aviation hull", false);
            if (MB("motor", "vehicle", " car ")) return ("Motor", false);
            if (MB("employer", "work injury", "workmen", "workers' comp", "workers comp", "wica")) return ("Employers' liability", false);
            if (MB("surety", "performance bond", "guarantee")) return ("Surety", false);
            if (MB("engineering", "construction", "contractors' all risk", "erection")) return ("Engineering", false);
            // Mortgage is tested first, so "mortgage credit" never reaches this credit line.
            if (MB("credit", "trade credit")) return ("Credit / credit-related (excluding mortgage)", false);
            if (MB("professional indemnity", "directors and officers", "d&o", "errors and omissions", "medical malpractice")) return ("Professional indemnity", false);
            // The bare "liability" here comes after professional indemnity. So "professional
            // indemnity liability" keeps the indemnity line.
            if (MB("public liability", "product liability", "general liability", "liability", "casualty")) return ("Public liability / product liability", false);
            if (MB("property", "fire", "household", "home", "industrial all risk", "business interruption")) return ("Property", false);
            if (MB("accident")) return ("Personal accident", false);
            // Nothing recognisable: the others line, flagged as not identified.
            return ("Others — liability class", true);
        }

        /// <summary>Which projection model the liability takes, from its product archetype.</summary>
        public static LicatModelKind ModelKind(LiabilityInput l)
        {
            var t = l.InsuranceTerms;
            // Returns None unless terms exist, the trimmed projection mode equals "Insurance
            // component projection" ignoring case, and the policy count is above zero.
            if (t == null || !string.Equals(t.ProjectionMode?.Trim(), "Insurance component projection", StringComparison.OrdinalIgnoreCase) || !(t.PolicyCount > 0)) return LicatModelKind.None;
            var arch = (t.ProductArchetype ?? string.Empty).Trim();
            if (arch == "Unit-linked business") return LicatModelKind.UniversalLife;
            if (arch == "Health / disability") return LicatModelKind.Morbidity;
            // Any other archetype, including an empty one, is projected as protection.
            return arch switch
            {
                "Immediate annuity" or "Deferred annuity" => LicatModelKind.Annuity,
                "Participating savings" => LicatModelKind.Participating,
                _ => LicatModelKind.Protection,
            };
        }

        // ====================================================================
        // THE CHOICES
        // ====================================================================
        /// <summary>Whether the liability is eligible for the IP (Table 3A) and the basis, from the
        /// line's own answer or from the record.</summary>
        public static (bool Eligible, string Basis) IpEligibility(LiabilityInput l, SgRbcLiabilityLineInput? line, string business, string fund, string portfolio)
        {
            // A typed answer wins even for general business or other currencies. The checks after
            // it apply only when no answer is typed.
            if (line?.IpEligible is { } stated) return (stated, "SGRBC_IpEligible");
            if (business != "Life") return (false, "General business: no IP (3.4.1)");
            // A matching-adjustment portfolio is excluded before the currency and fund checks.
            if (SgRbcItemCatalog.IsMaPortfolio(portfolio)) return (false, "In an MA portfolio: the MA applies, not the IP (3.4.3)");
            var cur = (l.Currency ?? string.Empty).Trim().ToUpperInvariant();
            // Only SGD and USD pass, after trimming and uppercasing. A blank currency fails this
            // test.
            if (cur != "SGD" && cur != "USD") return (false, cur + " liabilities: the IP applies to SGD and USD only (Table 3A(b))");
            // Eligible funds are any participating fund and the two non-participating funds,
            // onshore and offshore. Investment-linked and general funds fail this test.
            bool InFund = SgRbcItemCatalog.IsParticipatingFund(fund) || fund == "SIF — Non-participating" || fund == "OIF — Non-participating";
            if (!InFund) return (false, "Not in a participating or non-participating fund (Table 3A(d))");
            var arch = (l.InsuranceTerms?.ProductArchetype ?? string.Empty).Trim();
            var text = $" {l.LiabilityClass} {l.Name} ".ToLowerInvariant();
            // The product type comes from four archetypes, or from the words "whole life",
            // "endowment" or "annuit" in the class or name. For example, a term policy with none
            // of these words is not eligible.
            bool type = arch is "Immediate annuity" or "Deferred annuity" or "Whole-life / protection" or "Participating savings"
                        || text.Contains("whole life", StringComparison.Ordinal) || text.Contains("endowment", StringComparison.Ordinal)
                        || text.Contains("annuit", StringComparison.Ordinal);
            return type ? (true, "Whole life, endowment or annuity in SGD or USD (Table 3A; from the archetype or name)")
                         : (false, "Not a whole life, endowment or annuity product (Table 3A(c); set SGRBC_IpEligible)");
        }
    }
}
