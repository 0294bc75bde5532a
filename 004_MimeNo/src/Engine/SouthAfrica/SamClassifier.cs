/*
 * Assigns each asset and liability the labels the South African solvency scheme needs, each paired
 * with a text note on where it came from. For an asset, Classify settles the credit quality step
 * through ResolveStep, the category, the duration, the counterparty and the inflation-linked flag,
 * in that order. The category comes from the override, then a securitisation profile, then
 * DefaultCategory. For a liability, ResolveLiability fixes the business first, and that choice
 * decides whether a life product or a non-life line and component is derived. IpEligibility and
 * ModelKind then take that business or product as plain strings. The members keep no state between
 * calls, and within each chain the first source that yields a value wins.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using MimeNo.Engine.Canada;
using MimeNo.Engine.Singapore;
using MimeNo.Models;

namespace MimeNo.Engine.SouthAfrica;

/// <summary>
/// Classifies each item for the South African solvency scheme. For an asset this is the market
/// category, the credit quality step, the counterparty, the duration source and the inflation-linked
/// flag. For a liability it is the business, line, product and technical provision component.
/// The Assets and Liabilities tabs' SAM_* override columns win. After them come the shared scheme's
/// declared issuers, asset classes, currency and CIC codes, then the insurance terms, and the name
/// is used as a last resort.
/// </summary>
public static class SamClassifier
{
    /// <summary>Classify one asset; the run, the result and the SAM line may be null.</summary>
    public static SamAssetProfile Classify(RunModel? run, AssetInput asset, AssetResult? result, SamAssetLineInput? line)
    {
        // The step is settled before the category, so a rating found here reaches the profile
        // whatever route the category takes.
        var (cqs, cqsAssumption) = ResolveStep(asset, line?.CreditQualityStep, result?.Cqs);

        // Category: the Assets tab wins, then a securitisation profile, then the shared scheme's
        // declared issuer, class, name and CIC code.
        var category = SamItemCatalog.NormalizeAssetCategory(line?.Category);
        // A securitisation profile is only looked up when the Assets tab left the category blank,
        // so an override skips that lookup entirely.
        SecuritisationProfile? secProfile = category.Length > 0 ? null : SecuritisationProfiles.Of(run, asset);
        string categoryName, categorySource;
        // There are three routes: a normalised override, then the default inference when there is
        // no securitisation profile, then a fixed "Securitisation" when there is one.
        if (category.Length > 0)
        {
            categoryName = category; categorySource = "Assets tab, SAM_Category";
        }
        else if (secProfile is null)
        {
            (categoryName, categorySource) = DefaultCategory(asset, result, FundLookThroughValuation.IsDeclaredPropertyFund(run, asset));
        }
        else
        {
            // The source text embeds the profile's own description, so the report shows which
            // securitisation rule applied.
            categorySource = "Securitisation exposure: " + secProfile.Describe();
            categoryName = "Securitisation";
        }

        // ResolveDuration receives the tab's duration as its own input, so only the source label
        // needs replacing on the next line.
        var (duration, durationSource) = SgRbcClassifier.ResolveDuration(run, asset, result, line?.Duration);
        // The label is overwritten whenever SAM_Duration is present, whatever source text
        // ResolveDuration returned.
        if (line?.Duration is not null) durationSource = "Assets tab, SAM_Duration";

        // Counterparty fallback runs override, issuer group, issuer, then the asset name, with
        // each non-blank value trimmed. For example, an asset with no override and no group but
        // issuer " Bank X " gets "Bank X".
        var counterparty = !string.IsNullOrWhiteSpace(line?.Counterparty) ? line.Counterparty.Trim()
                         : !string.IsNullOrWhiteSpace(asset.IssuerGroup) ? asset.IssuerGroup.Trim()
                         : !string.IsNullOrWhiteSpace(asset.Issuer) ? asset.Issuer.Trim()
                         : asset.Name;

        // The inflation flag is worked out last, from the same line and asset, and is not
        // influenced by the category chosen above.
        return new SamAssetProfile(categoryName, categorySource, cqs, cqsAssumption, counterparty,
            duration, durationSource, InflationLinked(asset, line));
    }

    /// <summary>
    /// The credit quality step comes from the SAM_CreditQualityStep value first. Next come the asset's
    /// ratings, mapped to SAM steps: where there are several, the second best is used. After that the
    /// step is read from the Solvency II step, taken from AlvirioCqsOverride, then the shared scheme's
    /// result, then the effective step. Otherwise the asset is unrated.
    /// </summary>
    public static (int Cqs, string Assumption) ResolveStep(AssetInput asset, string? supplied, int? resultCqs)
    {
        // A blank override is skipped, and an override that normalises to zero is treated as
        // unreadable and falls through to the ratings rather than being returned.
        if (!string.IsNullOrWhiteSpace(supplied))
        {
            int step = SamItemCatalog.NormalizeStep(supplied, null);
            if (step != 0)
                return (step, "Assets tab, SAM_CreditQualityStep (" + supplied!.Trim() + ")");
        }

        // With two ratings the worse is taken, with more the second best.
        var ratings = (asset.Ratings ?? [])
            .Where(x => !string.IsNullOrWhiteSpace(x.Rating) && RatingScale.CanonicalNotch(x.Rating) != "NR")
            .Select(x => (x.Source, x.Rating, Step: SamItemCatalog.StepFromRating(x.Rating, x.Source)))
            .Where(x => x.Step > 0)
            .OrderBy(x => x.Step)
            .ToList();
        // The list holds only ratings that are non-blank, not canonically NR and map to a positive
        // step, sorted ascending. The code treats a higher step as worse. For example, steps [2,
        // 4, 7] give index 1, step 4, as "the second best of 3". Steps [2, 7] give 7, the worse of
        // two.
        if (ratings.Count > 0)
        {
            var chosen = ratings.Count == 1 ? ratings[0] : ratings[1];
            // The suffix only names the rule when more than one rating was usable; a single rating
            // has no suffix.
            string pick = ratings.Count == 1 ? "" : ratings.Count == 2
                ? " (the worse of two ratings)"
                : $" (the second best of {ratings.Count} ratings)";
            return (chosen.Step, $"{chosen.Source} rating {chosen.Rating}{pick}, mapped with the Actuarial Society's CQS mapping (2025) — model assumption; set SAM_CreditQualityStep");
        }

        // Only when no usable rating exists does the chain of stored steps apply: the per-asset
        // override, then the result's step, then the effective step, each used only if the earlier
        // ones are null.
        int? supplied2 = asset.AlvirioCqsOverride ?? resultCqs ?? asset.EffectiveCqs;
        // Values outside 0 to 6 fall through to unrated instead of indexing past the map. For
        // example, a step of 3 gives map[3], SAM step 7.
        if (supplied2 is int s && s >= 0 && s <= 6)
        {
            // Shared valuation step → SAM step: 0→1, 1→2, 2→4, 3→7, 4→9, 5→14, 6→18.
            int[] map = [1, 2, 4, 7, 9, 14, 18];
            return (map[s], $"Solvency II credit quality step {s} of the shared valuation (no rating), read as SAM step {map[s]} — model assumption");
        }

        // The -1 return is the unrated sentinel, also used by TradeStep.
        return (-1, "No rating: unrated");
    }

    /// <summary>
    /// A derivative or financing counterparty's step. SAM_CreditQualityStep wins. Failing that, the
    /// Solvency II CQS (0-6) is used, and then the ICS rating category (1-7). Where none of these is
    /// present, the counterparty is unrated (-1).
    /// </summary>
    public static (int Cqs, string Assumption) TradeStep(SamTradeLineInput? line, int? cqs, int? icsCategory)
    {
        // The order matches ResolveStep's override handling: a blank value is skipped, and a zero
        // from NormalizeStep falls through.
        if (!string.IsNullOrWhiteSpace(line?.CreditQualityStep))
        {
            int step = SamItemCatalog.NormalizeStep(line.CreditQualityStep, null);
            if (step != 0) return (step, "Derivative / financing details, SAM_CreditQualityStep (" + line.CreditQualityStep!.Trim() + ")");
        }
        // The same seven-entry map serves both Solvency II steps 0 to 6 and ICS categories 1 to 7,
        // shifted by one.
        int[] map = [1, 2, 4, 7, 9, 14, 18];
        // The Solvency II step is checked before the ICS category, so when both are given the ICS
        // category is ignored.
        if (cqs is int q && q >= 0 && q <= 6)
            return (map[q], $"Counterparty credit quality step {q} (Solvency II), read as SAM step {map[q]} — model assumption");
        // The category is shifted down by one to index the map. For example, category 4 reads
        // map[3], SAM step 7, and category 1 reads map[0], SAM step 1.
        if (icsCategory is int c && c is >= 1 and <= 7)
            return (map[c - 1], $"ICS rating category {c} of the counterparty, read as SAM step {map[c - 1]} — model assumption");
        return (-1, "No counterparty rating: unrated");
    }

    /// <summary>Inflation linked: the explicit flag, then the asset class, then the name.</summary>
    public static bool InflationLinked(AssetInput asset, SamAssetLineInput? line)
    {
        // An explicit false on the line stops inference too, so a name that mentions inflation
        // does not override it.
        if (line?.InflationLinked is bool flag) return flag;

        string cls = (asset.AssetClass ?? string.Empty).Trim().ToLowerInvariant();
        // Only these two normalised asset class strings count as inflation-linked by class; any
        // other class goes on to the name test.
        if (cls is "inflation-linked gilt" or "us tips") return true;

        // Padding with spaces lets the " ilb" test match a name that starts with ILB, while still
        // rejecting "ilb" inside a longer word.
        string text = " " + asset.Name + " ";
        // The lookarounds make the regex accept the listed codes only as whole tokens. For
        // example, "i2050 bond" matches, but "xi2050" and "i20501" do not. "indexed" is a plain
        // substring test, so any name containing it counts.
        return text.ToLowerInvariant() is var t
            && (t.Contains("inflation-linked", StringComparison.Ordinal)
                || t.Contains("inflation linked", StringComparison.Ordinal)
                || t.Contains("cpi-linked", StringComparison.Ordinal)
                || t.Contains("cpi linked", StringComparison.Ordinal)
                || t.Contains(" ilb", StringComparison.Ordinal)
                || t.Contains("index-linked", StringComparison.Ordinal)
                || t.Contains("indexed", StringComparison.Ordinal)
                || Regex.IsMatch(t, @"(?<![a-z0-9])(r197|r202|r210|r212|i20\d\d)(?![a-z0-9])", RegexOptions.CultureInvariant));
    }

    /// <summary>The category from the declared issuer, the shared class, the name, the currency and the CIC code.</summary>
    private static (string Category, string Source) DefaultCategory(AssetInput asset, AssetResult? result,
        bool declaredPropertyFund = false)
    {
        // The class is lower-cased and trimmed so the switch below can compare against fixed
        // lower-case strings.
        string cls = (asset.AssetClass ?? string.Empty).Trim().ToLowerInvariant();
        // Name, issuer, group and both subtype texts are joined, space-padded and lower-cased.
        // Every keyword test in this method therefore searches all five fields at once.
        string text = $" {asset.Name} {asset.Issuer} {asset.IssuerGroup} {asset.LoanSubtypeDisplay} {asset.AlternativeSubtypeDisplay} ".ToLowerInvariant();
        // Every returned source starts from this text, so each label states the class it was
        // inferred from.
        string basis = "Inferred from the asset class '" + asset.AssetClass + "'";

        string cic = (asset.EffectiveCicCode ?? string.Empty).Trim().ToUpperInvariant();
        // A code shorter than two characters is kept whole, and only a two-character m2 reaches
        // the CIC switch below.
        string m2 = cic.Length >= 2 ? cic[^2..] : cic;          // last two characters
        // A four-character code starting XL or XT marks the holding as unlisted, which the equity
        // branches use to choose Other.
        bool unlistedCic = cic.Length == 4 && (cic.StartsWith("XL", StringComparison.Ordinal) || cic.StartsWith("XT", StringComparison.Ordinal));

        string ccy = (asset.Currency ?? string.Empty).Trim().ToUpperInvariant();
        // Holding currency alone decides rand. ZaSovereign returns true whenever rand is true, so
        // each ZaSovereign() && rand test below reduces to rand.
        bool rand = ccy == "ZAR";
        bool Has(params string[] words) => words.Any(w => text.Contains(w, StringComparison.Ordinal));
        bool ZaSovereign() => rand || Has("republic of south africa", "rsa government", "south african government", "national treasury");

        // The declared issuer, from its own fields, comes before any inference from the class or the name.
        string? declared = IssuerTypes.DeclaredPublicDebtType(asset);
        // A declared public debt type returns before the class switch, so a declared issuer beats
        // both the asset class and the name.
        if (declared is { Length: > 0 })
        {
            string det = basis + " and " + IssuerTypes.DeclaredWithSource(asset).Item2;
            // A central government claim counts as South African only in rand; a foreign currency
            // claim on any government goes to the other category.
            if (IssuerTypes.IsClaimOnCentralGovernment(declared))
            {
                return ZaSovereign() && rand
                    ? ("Government bond — South Africa", det + ": a rand claim on the South African government")
                    : ("Government bond — other", det + ": a claim on a central government other than the rand bonds of the South African government");
            }
            if (IssuerTypes.IsSupranational(declared))
                return ("Government bond — other", det + ": a multilateral development bank or international organisation");

            // A regional government, municipality or agency without a central government guarantee
            // is not a claim on a government, so it goes with the corporate bonds.
            return ("Corporate bond", det + ": a regional government, municipality or agency without a central government guarantee");
        }

        // Each class case returns directly. Class strings that match no case, including blank,
        // reach the default branch, which tries name keywords and then the CIC code.
        switch (cls)
        {
            // Both inflation-linked and nominal government classes land here. Only the rand test
            // separates the South African and other categories.
            case "sovereign bond" or "nominal gilt" or "inflation-linked gilt" or "us treasury" or "us tips":
                return ZaSovereign() && rand
                    ? ("Government bond — South Africa", basis + ": rand bond of the South African government")
                    : ("Government bond — other", basis + ": government bond other than the rand bonds of the South African government");
            case "covered bond":
                return ("Covered bond", basis + ": covered bond");
            case "corporate bond":
                return ("Corporate bond", basis + ": corporate bond");
            case "structured / optional fixed income":
                return ("Corporate bond", basis + ": bond with optionality, in the spread risk at its duration");
            case "infrastructure debt":
                return ("Corporate bond", basis + ": infrastructure debt as a corporate bond (set SAM_Category to Infrastructure debt when it meets FSI 4.1 Attachment 6)");
            case "securitisation tranche":
                return ("Securitisation", basis + ": securitisation");
            case "direct loan / mortgage":
                // Within loans, the policy-loan wording is the only split, and everything else is
                // a loan or mortgage.
                return Has("policy loan", "policyholder loan", "premium loan")
                    ? ("Policy loan", basis + " and the name: policy loan")
                    : ("Loan or mortgage", basis + ": loan or mortgage (spread risk)");
            // Equity tests run in this order: insurance participation, infrastructure, unlisted,
            // South African listing, outside OECD/EEA, and Global last. An unlisted rand share
            // therefore becomes Other, not SA.
            case "equity":
                // Both word groups must appear, so a "subsidiary" with no insurance word in the
                // combined text stays on the ordinary equity path.
                if (Has("participation", "subsidiary") && Has("insur", "assur", "reinsur"))
                    return ("Insurance participation", basis + " and the name: insurance-related participation (SCR_Part, FSI 4 Attachment 3)");
                if (Has("infrastructure") || InvestmentKinds.IsInfrastructureEquity(asset))
                    return ("Equity — Infrastructure", basis + ": infrastructure equity (33%; check FSI 4.1 Attachment 6)");
                if (unlistedCic || Has("unlisted", "private equity", "private"))
                    return ("Equity — Other", basis + ": unlisted or private equity (Other, 49%)");
                if (rand || Has(" jse", "johannesburg stock exchange", "all share"))
                    return ("Equity — SA", basis + ": listed on a South African exchange (SA, 43%; from the currency or name)");
                // A blank or unknown currency not in OecdEeaCurrencies also lands in Other here.
                if (asset.AlvirioEquityTypeResolved == "Type 2" || !SamItemCatalog.OecdEeaCurrencies.Contains(ccy))
                    return ("Equity — Other", basis + ": listed outside the OECD and EEA (Other, 49%; Solvency II type 2 or the currency)");
                return ("Equity — Global", basis + ": listed in the OECD or EEA (Global, 39%; from the currency — set SAM_Category where it is listed elsewhere)");
            case "property":
                return ("Property", basis + ": property (25%)");
            case "cash / deposit":
                // A deposit keyword counts only when no current-account wording is present. For
                // example, "call account" gives Bank deposit, and "call account, cash at bank"
                // gives Cash at a bank.
                return Has("deposit", "fixed term", "notice", "call account") && !Has("current account", "cash at bank", "bank balance")
                    ? ("Bank deposit", basis + " and the name: bank deposit (short-term: cash at a bank, type 3; longer: spread risk)")
                    : ("Cash at a bank", basis + ": cash at a bank (type 3 default)");
            // Look-through data takes priority over property signals, so a property fund with
            // look-through exposures is still reported as a collective investment scheme.
            case "fund / ciu":
                // A fund with look-through data stays a collective investment scheme; otherwise a
                // declared or named property fund is property.
                if (result?.LookThroughExposures.Count > 0)
                    return ("Collective investment scheme", basis + ": collective investment scheme with look-through data");
                if (declaredPropertyFund) return ("Property", basis + ": real estate fund (PropertyType, fund type or CIC 45; 25%)");
                if (Has("reit", "real estate", "property fund", "property unit trust"))
                    return ("Property", basis + " and the name: property fund (25%)");
                return ("Collective investment scheme", basis + ": collective investment scheme (look-through where the shared valuation has it, else Other equity)");
            // Debt wording is tested first, so any name containing "loan" becomes a loan even when
            // the asset is also insurance-linked.
            case "alternative / ils":
                // Private debt by name is a loan; an insurance-linked note outside a partnership or an
                // opaque vehicle is a debt security.
                if (Has("private debt", "private credit", "direct lending", "loan"))
                    return ("Loan or mortgage", basis + " and the name: private debt (spread risk)");
                // An insurance-linked kind counts as a bond only outside the two named wrapper
                // types; inside them it falls to Other equity.
                if (InvestmentKinds.IsInsuranceLinked(InvestmentKinds.Of(asset))
                    && asset.AlternativeWrapperType is not ("Partnership / LP" or "Opaque vehicle"))
                    return ("Corporate bond", basis + ": insurance-linked note, a debt security in the spread risk at its rating (its catastrophe risk is outside the asset charge)");
                return ("Equity — Other", basis + ": other asset — unlisted equity, hedge fund, commodity or insurance-linked security (Other, 49%)");
            // These name tests run before the CIC code, so a receivable's wording beats a
            // conflicting CIC category.
            default:
                // Insurance-related kinds from the gross asset side.
                if (Has("reinsurers' share", "reinsurers share", "reinsurance asset", "reinsurance contract asset", "ceded reserve", "reinsurance share"))
                    return ("Reinsurance asset", basis + " and the name: reinsurers' share of technical provisions (type 1 default)");
                if (Has("reinsurance recover", "recoverable from reinsurer"))
                    return ("Reinsurance recoverable", basis + " and the name: reinsurance recoverable (type 1 default)");
                // Premium and intermediary wording is tested before the generic "receivable"
                // words. A "premium receivable" is therefore never reported as an Other
                // receivable.
                if (Has("premium receivable", "premiums receivable", "premium debtor", "intermediar", "broker", "policyholder debtor", "outstanding premium"))
                    return ("Intermediary or policyholder receivable", basis + " and the name: intermediary or policyholder receivable (type 2 default)");
                if (Has("receivable", "debtor", "accrued income", "due from"))
                    return ("Other receivable", basis + " and the name: receivable (type 2 default)");
                if (Has("goodwill", "intangible", "capitalised software", "capitalized software"))
                    return ("Intangible asset", basis + " and the name: intangible asset (80% deducted, FSI 2.3)");

                // The CIC code's last two characters: the first of them is the category.
                if (m2.Length == 2)
                {
                    // Only the first of the two trailing characters chooses the category. For
                    // example, CIC "ZA31" gives m2 "31" and the equity branch, and "XL31" is also
                    // unlisted, so it gives Other equity.
                    switch (m2[0])
                    {
                        case '1':
                            return rand
                                ? ("Government bond — South Africa", basis + " and CIC " + m2 + ": rand government bond")
                                : ("Government bond — other", basis + " and CIC " + m2 + ": government bond");
                        case '2':
                            return ("Corporate bond", basis + " and CIC " + m2 + ": corporate bond");
                        case '3':
                            // Listed equity by CIC follows the same currency split as the equity
                            // class: rand is SA, an OECD/EEA currency is Global, anything else is
                            // Other.
                            return unlistedCic
                                ? ("Equity — Other", basis + " and CIC " + m2 + ": unlisted equity")
                                : rand
                                    ? ("Equity — SA", basis + " and CIC " + m2 + ": listed equity in rand")
                                    : SamItemCatalog.OecdEeaCurrencies.Contains(ccy)
                                        ? ("Equity — Global", basis + " and CIC " + m2 + ": listed equity, OECD or EEA by the currency")
                                        : ("Equity — Other", basis + " and CIC " + m2 + ": listed equity, other market by the currency");
                        case '4':
                            return ("Collective investment scheme", basis + " and CIC " + m2 + ": collective investment scheme");
                        case '5':
                            return ("Corporate bond", basis + " and CIC " + m2 + ": structured note");
                        case '6':
                            return ("Securitisation", basis + " and CIC " + m2 + ": securitisation");
                        case '7':
                            return ("Cash at a bank", basis + " and CIC " + m2 + ": cash or deposit");
                        case '8':
                            return ("Loan or mortgage", basis + " and CIC " + m2 + ": loan or mortgage");
                        // A code ending 99 skips the property case and leaves the switch with no
                        // match, reaching the Other asset return.
                        case '9' when m2 != "99":
                            return ("Property", basis + " and CIC " + m2 + ": property");

                        // A 99 code is left to the Other asset default below.
                    }
                }

                // Reached when no class, keyword or CIC branch matched, so the label asks for an
                // explicit SAM_Category.
                return ("Other asset", basis + ": no market risk sub-module applies (Other asset; set SAM_Category)");
        }
    }

    /// <summary>Business, line, product and component for a liability.</summary>
    public static SamLiabilityProfile ResolveLiability(LiabilityInput l, SamLiabilityLineInput? line, string insurerType)
    {
        // The archetype is compared by exact trimmed string below, so an archetype spelt
        // differently is treated as absent.
        string arch = (l.InsuranceTerms?.ProductArchetype ?? string.Empty).Trim();
        // Class and name are joined and space-padded for the keyword tests, and the same text
        // later feeds LineFromName.
        string text = $" {l.LiabilityClass} {l.Name} ".ToLowerInvariant();
        bool Has(params string[] words) => words.Any(w => text.Contains(w, StringComparison.Ordinal));
        // Each decision adds one note, and they are joined with "; " into the profile's source
        // text.
        var notes = new List<string>();
        var businessFromInsurer = false;

        string business = SamItemCatalog.NormalizeBusiness(line?.Business);
        string lineSource = SamItemCatalog.NormalizeLine(line?.Line);
        string product = SamItemCatalog.NormalizeProduct(line?.Product);

        // Business precedence: SAM_Business, then a supplied line (non-life), then a supplied
        // product (life), then the archetype, then keywords. Non-life keywords are tested before
        // life ones because "non-life" contains "life".
        if (business.Length > 0) notes.Add("SAM_Business");
        else if (lineSource.Length > 0) { business = "Non-life"; notes.Add("non-life from SAM_Line"); }
        else if (product.Length > 0) { business = "Life"; notes.Add("life from SAM_Product"); }
        else if (arch is "Non-life premium provision" or "Non-life claims provision") { business = "Non-life"; notes.Add("non-life business from the archetype '" + arch + "'"); }
        else if (arch is "Immediate annuity" or "Deferred annuity" or "Term protection" or "Whole-life / protection" or "Participating savings" or "Unit-linked business" or "Health / disability") { business = "Life"; notes.Add("life business from the archetype '" + arch + "'"); }
        else if (Has("non-life", "nonlife", "short-term", "short term insurance", "general insurance", "claims provision", "premium provision", "unearned premium", "outstanding claims", "motor", "marine", "fire", "household")) { business = "Non-life"; notes.Add("non-life business from the class and name"); }
        else if (Has("life", "annuit", "endowment", "unit-linked", "unit linked", "linked", "participating", "smoothed bonus", "funeral", "credit life", "risk", "long-term", "pension")) { business = "Life"; notes.Add("life business from the class and name"); }
        else { business = insurerType is "Non-life" or "Non-life reinsurer" ? "Non-life" : "Life"; businessFromInsurer = true; notes.Add("no business identified: " + business.ToLowerInvariant() + " from the insurer type (set SAM_Business)"); }

        // Life profiles leave the line and component blank, and non-life profiles leave the
        // product blank.
        if (business == "Life")
        {
            string productName;
            if (product.Length > 0) { productName = product; notes.Add("SAM_Product"); }
            else
            {
                // Health archetypes split into three products by keyword. For example, "hospital
                // cash" gives Medical expense, and a name without medical or lump-sum words gives
                // Income protection.
                productName = arch switch
                {
                    "Immediate annuity" or "Deferred annuity" => "Annuity",
                    "Participating savings" => "Participating",
                    "Unit-linked business" => "Linked",
                    "Health / disability" => Has("medical", "hospital", "gap cover") ? "Medical expense"
                                          : Has("dread", "critical illness", "lump sum", "lump-sum") ? "Lump-sum disability or dread disease"
                                          : "Income protection",
                    _ => string.Empty,
                };
                // Keyword order decides conflicts. For example, "funeral annuity" is Funeral, and
                // "non-participating endowment" skips Participating and becomes Other investment.
                // "Risk" is the fallback when no keyword matches.
                if (productName.Length == 0)
                    productName = Has("funeral") ? "Funeral"
                               : Has("credit life", "retrenchment", "credit protection") ? "Credit life"
                               : Has("annuit") ? "Annuity"
                               : !Has("non-participating", "non participating") && Has("smoothed bonus", "with-profit", "with profit", "participating") ? "Participating"
                               : Has("market-related", "market related") ? "Market-related"
                               : Has("unit-linked", "unit linked", "linked", "living annuity") ? "Linked"
                               : Has("guaranteed", "endowment", "investment") ? "Other investment"
                               : Has("medical", "hospital", "gap cover") ? "Medical expense"
                               : Has("income protection", "disability income") ? "Income protection"
                               : Has("dread", "critical illness", "disability") ? "Lump-sum disability or dread disease"
                               : "Risk";
                notes.Add("product " + productName + " from the archetype or name (set SAM_Product)");
            }
            return new SamLiabilityProfile(business, productName, string.Empty, string.Empty, string.Join("; ", notes)) { BusinessFromInsurerType = businessFromInsurer };
        }

        // Non-life: a line and a technical provision component.
        string lineName;
        if (lineSource.Length > 0)
        {
            lineName = lineSource;
            // A supplied line without its sub-line is still used, but normalised to a full line
            // name, and the note records both the raw input and the line it was resolved to.
            notes.Add(SamItemCatalog.LineWithoutSubLine(line?.Line).Length > 0
                ? "SAM_Line " + line!.Line!.Trim() + " without its sub-line: " + lineName + " (FSI 4.3 5.13, the sub-line with the highest charge; give the sub-line)"
                : "SAM_Line");
        }
        else
        {
            // The unidentified flag only changes the note text; the default line name is used
            // either way.
            var (name, unidentified) = LineFromName(text);
            lineName = name;
            notes.Add(unidentified ? "line not identified: " + lineName + " (set SAM_Line)" : "line " + lineName + " from the class and name");
        }

        string component = SamItemCatalog.NormalizeComponent(line?.Component);
        // Without an override, the component is Premium provision only for the premium archetype
        // or premium wording. Any other non-life liability defaults to Claims provision.
        if (component.Length > 0) notes.Add("SAM_Component");
        else { component = arch.Equals("Non-life premium provision", StringComparison.OrdinalIgnoreCase) || Has("premium provision", "unexpired", "unearned") ? "Premium provision" : "Claims provision"; notes.Add(component.ToLowerInvariant() + " from the archetype or name"); }

        return new SamLiabilityProfile(business, string.Empty, lineName, component, string.Join("; ", notes)) { BusinessFromInsurerType = businessFromInsurer };
    }

    /// <summary>The non-life line from the text, and whether it fell to the default for want of a match.</summary>
    internal static (string Line, bool Unidentified) LineFromName(string text)
    {
        // Padding again keeps tokens such as " xl " and " car " matchable at either end, including
        // when a caller passes unpadded text.
        text = " " + text + " ";
        bool Has(params string[] words) => words.Any(w => text.Contains(w, StringComparison.Ordinal));
        // This flag only splits the property-or-liability pairs below, and only after those lines'
        // own keywords have matched.
        bool liability = Has("liability", "third party", "third-party");

        // Tests run top to bottom and the first match wins. Reinsurance and terrorism are
        // therefore checked before the risk words, so "excess of loss motor" is non-proportional
        // reinsurance, not motor.
        if (Has("non-proportional", "excess of loss", " xl "))
            return (Has("accident", "health") ? "Reinsurance — Non-proportional accident and health" : "Reinsurance — Non-proportional", false);
        if (Has("quota share", "proportional reinsurance", "proportional treaty"))
            return ("Reinsurance — Proportional", false);
        // Terrorism is split by the risk it covers. "sasria" alone gives Property, and the absence
        // of motor, engineering or property words gives Other.
        if (Has("terrorism", "sasria", "riot"))
            return (Has("motor", "vehicle") ? "Terrorism — Motor" : Has("engineering") ? "Terrorism — Engineering" : Has("property", "sasria", "building", "fire") ? "Terrorism — Property" : "Terrorism — Other", false);
        if (Has("warranty")) return ("Miscellaneous — Warranty", false);
        // Motor is tested before liability, so "motor third party liability" stays a motor line,
        // commercial unless "personal" or "private" appears.
        if (Has("motor", "vehicle", " car ")) return (Has("personal", "private") ? "Motor — Personal lines" : "Motor — Commercial lines", false);
        if (Has("travel")) return ("Travel", false);
        if (Has("legal expense", "legal cost", "legal insurance")) return ("Legal expense", false);
        if (Has("crop")) return ("Agriculture — Crop", false);
        if (Has("agricultur", "livestock", "farm")) return (Has("equipment", "machinery", "tractor") ? "Agriculture — Equipment" : "Agriculture — Other", false);
        if (Has("engineering", "contractors' all risk", "contractors all risk", "machinery breakdown", "erection")) return (liability ? "Engineering — Liability" : "Engineering — Other", false);
        if (Has("aviation", "aircraft")) return (liability ? "Aviation — Liability" : "Aviation — Property", false);
        if (Has("rail")) return (liability ? "Rail — Liability" : "Rail — Property", false);
        if (Has("goods in transit", "transport", "cargo")) return (liability ? "Transport — Liability" : "Transport — Property", false);
        if (Has("marine", "hull")) return (liability ? "Marine — Liability" : "Marine — Property", false);
        if (Has("directors and officers", "d&o")) return ("Liability — Directors and officers", false);
        if (Has("employer")) return ("Liability — Employers", false);
        if (Has("fidelity")) return ("Liability — Fidelity", false);
        if (Has("product liability")) return ("Liability — Product", false);
        if (Has("professional indemnity", "errors and omissions", "malpractice")) return ("Liability — Professional indemnity", false);
        if (Has("public liability", "general liability")) return ("Liability — Public", false);
        if (Has("other liability", "liability other", "miscellaneous liability")) return ("Liability — Other", false);
        if (Has("liability", "casualty")) return ("Liability — Directors and officers", false);
        if (Has("consumer credit", "credit shortfall")) return ("Consumer credit", false);
        if (Has("trade credit", "credit insurance")) return ("Trade credit", false);
        if (Has("guarantee", "surety", "bond insurance")) return ("Guarantees", false);
        if (Has("accident", "health", "medical")) return ("Accident and health", false);
        // Household wording is tested before generic property words, so "household contents" is
        // personal lines rather than commercial.
        if (Has("household", "homeowner", "personal lines", "domestic")) return ("Property — Personal lines", false);
        if (Has("property", "fire", "building", "contents", "business interruption")) return ("Property — Commercial lines", false);
        // Spaces around "pet" avoid matching it inside longer words such as "competition" or
        // "petrol".
        if (Has(" pet ", " pets ", "pet insurance")) return ("Miscellaneous — Pet insurance", false);
        if (Has("miscellaneous")) return ("Miscellaneous — Other", false);
        // This is the same name as a matched "miscellaneous", and only the flag tells the two
        // apart.
        return ("Miscellaneous — Other", true);  // an unidentified line reports against Miscellaneous
    }

    /// <summary>
    /// Illiquidity premium eligibility: SAM_IpEligible wins; else a Life rand annuity (a foreign currency
    /// liability gets none, FSI 2.2 13.9; a non-life line has none).
    /// </summary>
    public static (bool Eligible, string Note) IpEligibility(LiabilityInput l, SamLiabilityLineInput? line, string business, string product)
    {
        // A blank currency becomes an empty string, which fails every "ZAR" test, so such a
        // liability is treated as non-rand.
        string currency = (l.Currency ?? string.Empty).Trim().ToUpperInvariant();
        // An explicit flag is honoured only downward for foreign currency. TRUE with USD returns
        // false, and FALSE in any currency returns false with the plain SAM_IpEligible note.
        if (line?.IpEligible is bool flag)
        {
            // A non-rand liability gets no illiquidity premium whatever the flag says.
            return flag && currency != "ZAR"
                ? (false, "SAM_IpEligible is TRUE but the liability is in " + currency + ": no illiquidity premium on foreign currency liabilities (FSI 2.2 13.9)")
                : (flag, "SAM_IpEligible");
        }
        // Without a flag, business, then currency, then product is checked, so only a rand life
        // liability whose product is exactly "Annuity" gets true.
        if (business != "Life") return (false, "Non-life business: no illiquidity premium");
        if (currency != "ZAR") return (false, currency + " liabilities: no illiquidity premium on foreign currency liabilities (FSI 2.2 13.9)");
        return product == "Annuity"
            ? (true, "Rand life annuity (FSI 2.2 13.7; set SAM_IpEligible FALSE where the criteria are not met)")
            : (false, "Not a life annuity (set SAM_IpEligible)");
    }

    /// <summary>
    /// CIA-aligned basic-formula model kind (LICAT liability engine), when the Liabilities sheet carries the
    /// assumption fields; otherwise None.
    /// </summary>
    public static LicatModelKind ModelKind(LiabilityInput l, string product)
    {
        var terms = l.InsuranceTerms;
        // Only the "Insurance component projection" mode, matched case-insensitively after
        // trimming, with a policy count above zero gets a model. Any other mode, or a count of
        // zero, returns None.
        if (terms is null || !string.Equals(terms.ProjectionMode?.Trim(), "Insurance component projection", StringComparison.OrdinalIgnoreCase)
            || !(terms.PolicyCount > 0))
            return LicatModelKind.None;

        // The when guard binds only to the four health and credit products. With a zero incidence
        // rate they fall to the shared rules like any unmatched product, and a None from there is
        // turned into Morbidity, so this switch never yields None.
        LicatModelKind kind = product switch
        {
            "Annuity" => LicatModelKind.Annuity,
            "Participating" => LicatModelKind.Participating,
            "Linked" or "Market-related" => LicatModelKind.UniversalLife,
            "Income protection" or "Lump-sum disability or dread disease" or "Medical expense" or "Credit life"
                when terms.MorbidityIncidenceRate > 0 => LicatModelKind.Morbidity,
            _ => SgRbcClassifier.ModelKind(l) switch
            {
                LicatModelKind.None => LicatModelKind.Morbidity,
                var fromSharedRules => fromSharedRules,
            },
        };
        return kind;
    }
}
