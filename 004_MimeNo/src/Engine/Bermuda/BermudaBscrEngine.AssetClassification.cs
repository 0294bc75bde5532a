/*
 * Classifies directly held assets and fund look-through rows into Bermuda BSCR categories, each
 * carrying a capital factor, an optional rating and, for equities, a type from 1 to 4.
 * ClassifyAsset applies per-item overrides first. Otherwise it tests a normalized text built from
 * the asset's fields in a fixed order, where the first match wins. ClassifyFundExposure does the
 * same for look-through rows, switching on investment kind before text. AddClassificationCharge
 * turns a classification and an exposure into a charge, writes a workpaper row and accumulates
 * fixed income, equity and per-type totals. The counterparty helpers build derivative and
 * financing exposures, preferring a loaded Bermuda counterparty row over the instrument's own
 * data.
 */
using System;
using System.Linq;
using MimeNo.Models;

namespace MimeNo.Engine.Bermuda;

/// <summary>
/// Bermuda insurance BSCR.
/// </summary>
public sealed partial class BermudaBscrEngine
{
    // --- Equity / Type 2 / RE / infrastructure factors ---
    private static readonly double EqListedDeveloped = .35;      // Type 1
    private static readonly double EqDurationBased = .20;        // Type 1
    private static readonly double EqStrategicListed = .20;      // Type 1
    private static readonly double EqType3Factor = .25;          // Type 3 infra
    private static readonly double EqRealEstate1Factor = .10;    // Type 4
    /// <summary>
    /// Eq45 is the factor for every Type 2 "other" bucket in this file, including funds without
    /// look-through and unmatched fund exposures.
    /// </summary>
    private static readonly double Eq45 = .45;                   // Type 2 other equities / other (hedge, PE, commodities, ILS, funds)
    private static readonly double EqStrategicUnlisted = .20;    // Type 2
    private static readonly double EqRealEstate2Factor = .20;    // Type 4

    // --- Other factors ---
    private static readonly double MortgageLoansGI = .003;        // insured / guaranteed mortgages
    private static readonly double MortgageLoansOld = .015;       // other residential mortgages
    private static readonly double MortgageLoansNew = .05;        // other commercial and farm mortgages
    private static readonly double OtherLoans = .05;              // other loans
    /// <summary>
    /// This factor is also reused for intangible assets and pension benefit surplus.
    /// </summary>
    private static readonly double LetterCreditsNoWithdrawal = .20;  // Type 2
    private static readonly double AdvancesAffiliates = .05;

    /// <summary>
    /// Maps free-text equity override wording to an equity classification by keyword, tested in
    /// this order. Type 4 or real estate gets 0.10 when "REAL ESTATE 1" or "OWNER" appears, else
    /// 0.20. Type 3 or infra gets 0.25. Strategic or duration gets 0.20, as type 2 when "UNLIST"
    /// appears and type 1 otherwise. Type 2 or other gets Eq45. Anything else is Type 1 at 0.35.
    /// The raw override text is kept as the equity category, and no rating is set. For example,
    /// "Strategic unlisted" gives type 2 with factor 0.20, because the strategic test runs before
    /// the Type 2 test.
    /// </summary>
    private static BmaClassification EquityClassFromOverride(string? value)
    {
        var normalized = Norm(value);
        if (normalized.Contains("TYPE 4") || normalized.Contains("REAL ESTATE"))
            return new BmaClassification("Equity", null, value, 4, normalized.Contains("REAL ESTATE 1") || normalized.Contains("OWNER") ? .10 : .20, false, true, false, true, true, string.Empty);
        if (normalized.Contains("TYPE 3") || normalized.Contains("INFRA"))
            return new BmaClassification("Equity", null, value, 3, .25, false, true, false, true, true, string.Empty);
        if (normalized.Contains("STRATEGIC") || normalized.Contains("DURATION"))
            return new BmaClassification("Equity", null, value, normalized.Contains("UNLIST") ? 2 : 1, .20, false, true, false, true, true, string.Empty);
        if (normalized.Contains("TYPE 2") || normalized.Contains("OTHER"))
            return new BmaClassification("Equity", null, value, 2, Eq45, false, true, false, true, true, string.Empty);
        return new BmaClassification("Equity", null, value, 1, .35, false, true, false, true, true, string.Empty);
    }

    /// <summary>
    /// Returns true when the override names an asset category, an equity category or a BSCR rating.
    /// Any one of these sends ClassifyAsset down the override path and skips all text matching.
    /// </summary>
    private static bool ClassifiesWhole(BermudaItemOverrideInput? ov) =>
        ov is not null && (!string.IsNullOrWhiteSpace(ov.AssetCategory) || !string.IsNullOrWhiteSpace(ov.EquityCategory) || ov.BscrRating.HasValue);

    /// <summary>
    /// Returns the BSCR classification of a directly held asset. Outside the override path, tests
    /// run in a fixed order and the first match returns, so reordering them changes results for
    /// text that hits several keywords. For example, text with both "COMMERCIAL" and "RESIDENTIAL"
    /// plus "MORTGAGE" gets the commercial factor. Funds withheld and unmatched assets return an
    /// empty category with a zero factor.
    /// </summary>
    private static BmaClassification ClassifyAsset(RunModel run, AssetInput a, AssetResult r, BermudaItemOverrideInput? ov)
    {
        if (ClassifiesWhole(ov))
        {
            // An equity category override takes priority over any asset category or rating in the
            // same override.
            if (!string.IsNullOrWhiteSpace(ov!.EquityCategory))
                return EquityClassFromOverride(ov.EquityCategory);
            // A bare "EQUITY" asset category maps to Type 2 other equities at Eq45, not to Type 1.
            if (Norm(ov.AssetCategory ?? string.Empty).Trim() == "EQUITY")
                return Equity("Type 2 — other equities", 2, Eq45);
            // When only a rating is overridden, the asset is treated as a corporate or sovereign
            // bond. An overridden rating replaces the resolved one.
            var cat = ov.AssetCategory ?? "Corporate & Sovereign Bonds";
            var rating = ov.BscrRating ?? ResolveRating(a, r);
            var factor = FactorForCategory(cat, rating);
            // The equity type is left at 0 here, so AddEquityType books nothing to a per-type
            // bucket for override classifications.
            return new BmaClassification(cat, rating, string.Empty, 0, factor,
                !cat.Contains("Equity", StringComparison.OrdinalIgnoreCase), false, AssetRequiresInterest(a), true, true, string.Empty);
        }

        // Joins the class, loan and structured subtype displays, the name and the CIC code, so a
        // keyword in any of them, even the name, can decide the category.
        var t = Norm(string.Join(" ", a.AssetClass, a.LoanSubtypeDisplay, a.StructuredSubtypeDisplay, a.Name, a.CicCode));
        int rank = ResolveRating(a, r);
        // Money market funds take their rating from the credit quality step.
        var mmfCqs = MoneyMarketFundCqs(run, a);
        if (mmfCqs is { } cashStep)
            rank = cashStep + 1;

        // Part 1 A.15 / A.2 — catch before the cash / deposit tests
        if (t.Contains("COLLATERAL LOAN"))
            return Fixed("Collateral loans", null, .05);

        // Part 1 A.12 — funds withheld deposits (cedants / reinsurers), not cash
        var fundsWithheldOrCedant =
            (t.Contains("DEPOSIT") && (t.Contains("CEDANT") || t.Contains("REINSUR"))) ||
            t.Contains("FUNDS WITHHELD") || t.Contains("FUNDS HELD BY CED");

        // Part 1 A.11 — cash / bank deposits / money market (strict word for CASH; not RECASH)
        if (HasWord(t, "CASH") || (t.Contains("DEPOSIT") && !fundsWithheldOrCedant) || t.Contains("MONEY MARKET"))
            return Fixed("Cash and Cash Equivalents", rank, CashFactors[rank]);
        // Catches money market funds whose text lacks every cash keyword.
        if (CashAndDeposits.IsMoneyMarketFund(run, a))
            return Fixed("Cash and Cash Equivalents", rank, CashFactors[rank]);

        // Funds withheld are returned unclassified with a zero factor. The deposit test above
        // excludes them, so they are not charged as cash.
        if (fundsWithheldOrCedant)
            return new BmaClassification(string.Empty, null, string.Empty, 0, 0d, false, false, false, true, false, string.Empty);

        // 1.1 — insurance-linked securities take the corporate bond factor for their rating.
        var investmentKind = MimeNo.Models.InvestmentKinds.Of(a);
        // Insurance-linked kinds are checked before the equity and securitisation text tests so
        // that words in their names cannot reroute them.
        if (MimeNo.Models.InvestmentKinds.IsInsuranceLinked(investmentKind))
            return Fixed("Corporate & Sovereign Bonds", rank, CorporateFactors[rank]);

        // 1.8 — equity-release mortgages insured vs other residential mortgages.
        if (investmentKind == "Equity release mortgage")
            return MimeNo.Models.RealEstateCatalog.MortgageInsuranceOf(a) == "Government"
                ? Fixed("Insured / guaranteed mortgages", null, MortgageLoansGI)
                : Fixed("Other residential mortgages", null, MortgageLoansOld);

        // Alternative insurance-linked holdings that behave like other equities.
        if (a.IsAlternativeIls && MimeNo.Models.InvestmentKinds.IsOtherEquityLike(investmentKind))
            return Equity("Type 2 — other equities / other assets", 2, Eq45);

        // 3.1 — infrastructure equity → Type 3 only when the infra bucket is explicit.
        if (investmentKind == "Infrastructure equity"
            && MimeNo.Models.AlvirioEquityTypes.Normalize(a.AlvirioEquityType) is
               "Qualifying infrastructure" or "Infrastructure corporate")
            return Equity("Type 3 — infrastructure", 3, EqType3Factor);

        // 3.35 — funds without look-through: Type 2 holdings
        if (a.IsFund && !CashAndDeposits.IsMoneyMarketFund(run, a) && !FundLookThroughValuation.IsDeclaredPropertyFund(run, a))
        {
            // The fund record is looked up by id, ignoring case. If no record exists, or the fund
            // has look-through, the asset falls through to the later tests.
            var fund = run.Funds.FirstOrDefault(f => f.FundId.Equals(a.FundId, StringComparison.OrdinalIgnoreCase));
            if (fund != null && !FundLookThroughValuation.HasLookThrough(run, fund))
                return Equity("Type 2 — other equities / no look-through", 2, Eq45);
        }

        // BMA III.C.12 — securitisation profile treatment.
        var secProfile = SecuritisationProfiles.Of(run, a);
        // A securitisation profile decides the table before any RMBS or ABS keyword in the text is
        // considered.
        if (secProfile is not null)
        {
            // A government agency guarantee uses the corporate table. A valuation CQS of exactly 0
            // forces rating 0; otherwise the resolved rank is used.
            if (secProfile.Guarantee == "Government agency")
                return Fixed("Corporate & Sovereign Bonds", r.Cqs == 0 ? 0 : rank, CorporateFactors[r.Cqs == 0 ? 0 : rank]);
            // HELOC profiles share the RMBS table. The rating is floored at 1 for both tables, so
            // a sovereign rank of 0 becomes 1.
            return secProfile.IsRmbs || secProfile.IsHeloc
                ? Fixed("Residential Mortgage-Backed Securities", Math.Max(1, rank), RmbsFactors[Math.Max(1, rank)])
                : Fixed("CMBS / ABS", Math.Max(1, rank), AbsFactors[Math.Max(1, rank)]);
        }

        // BMA III.C.21 — RMBS / CMBS / ABS / CLO / CDO receive their lookup factors.
        if (t.Contains("RMBS") || t.Contains("RESIDENTIAL MORTGAGE-BACKED"))
            return Fixed("Residential Mortgage-Backed Securities", Math.Max(1, rank), RmbsFactors[Math.Max(1, rank)]);
        // HasWord is used for the short tokens so that ABS, CLO and CDO are not matched inside
        // longer words, while CMBS and SECURITIS/SECURITIZ are plain substring tests.
        if (t.Contains("CMBS") || HasWord(t, "ABS") || HasWord(t, "CLO") || HasWord(t, "CDO") || t.Contains("SECURITIS") || t.Contains("SECURITIZ"))
            return Fixed("CMBS / ABS", Math.Max(1, rank), AbsFactors[Math.Max(1, rank)]);

        // 1.8 catch-all — any remaining insured/guaranteed mortgage wording → 0.3% GI.
        // BMA Part 1 I (H) — direct loan mortgages insured by federal/central government.
        var iss = MimeNo.Models.RealEstateCatalog.MortgageInsuranceOf(a);
        // A direct-loan mortgage with a government insurer gets the GI factor.
        if (a.IsDirectLoanMortgage && iss == "Government")
            return Fixed("Insured / guaranteed mortgages", null, MortgageLoansGI);
        // When no insurer is recorded, text containing both INSURED and MORTGAGE still gets the GI
        // factor.
        if (iss.Length == 0 && t.Contains("INSURED") && t.Contains("MORTGAGE"))
            return Fixed("Insured / guaranteed mortgages", null, MortgageLoansGI);

        // Part 1 A.2 — commercial mortgages (check before generic RESIDENTIAL)
        if (t.Contains("COMMERCIAL") && t.Contains("MORTGAGE"))
            return Fixed("Other commercial and farm mortgages", null, MortgageLoansNew);

        // 1.2 — residential mortgages / loans → 1.5%.
        if (t.Contains("RESIDENTIAL") && (t.Contains("MORTGAGE") || t.Contains("LOAN")))
            return Fixed("Other residential mortgages", null, MortgageLoansOld);

        // 1.4 — collateral loan → 5%.
        if (t.Contains("COLLATERAL LOAN"))
            return Fixed("Collateral loans", null, 0.05);

        // 1.5 — policy loans: zero factor.
        if (t.Contains("POLICY LOAN"))
            return new BmaClassification("Policy loans", null, string.Empty, 0, 0d, false, false, true, true, true, string.Empty);

        // 1.7 direct-loan mortgage is handled above (table 1.8, government insurer → insured).

        // BMA II.A.1(n) — infrastructure debt, including direct-loan infrastructure, is carried at 5%.
        if (a.IsDirectLoanMortgage && t.Contains("INFRASTRUCTURE") || (t.Contains("MIDDLE MARKET") || t.Contains("LEVERAGED LOAN") || t.Contains("PRIVATE CREDIT") || t.Contains("PRIVATE LENDING") || t.Contains("DIRECT LOAN")))
            return Fixed("Other loans", null, OtherLoans);

        // Part 1 A.4 — advances to affiliates
        if (t.Contains("ADVANCE") && t.Contains("AFFIL"))
            return new BmaClassification("Advances to affiliates", null, string.Empty, 0, AdvancesAffiliates, false, false, false, true, true, string.Empty);

        // Part 1 A.28 — letters of credit
        if (t.Contains("LETTER") && t.Contains("CREDIT"))
            return Equity("Type 2 — letters of credit", 2, LetterCreditsNoWithdrawal);

        // Part 1 A.21 intangible / A.24 pension → Type 2 at 20%
        if (t.Contains("INTANGIBLE"))
            return Equity("Type 2 — intangible assets", 2, LetterCreditsNoWithdrawal);
        // A pension entry needs both PENSION and SURPLUS in the text. PENSION alone falls through
        // to the later tests.
        if (t.Contains("PENSION") && t.Contains("SURPLUS"))
            return Equity("Type 2 — pension benefit surplus", 2, LetterCreditsNoWithdrawal);

        // Preferred shares are Type 1 equity that keep their rating. The factor comes from the
        // preferred table with the rank floored at 1, so rank 0 uses entry 1.
        if (t.Contains("PREFERRED"))
            return Equity("Type 1 — preferred shares", 1, PreferredFactors[Math.Max(1, rank)], rank);

        // OwnUseOf gives a nullable own-use flag. A null flag leaves property assets to the text
        // tests below.
        var ownUse = MimeNo.Models.RealEstateCatalog.OwnUseOf(a).Item1;

        // Only an asset class that equals "Property" (trimmed, in any case) consults the own-use
        // flag. Other classes rely on wording.
        bool isPropertyAsset = (a.AssetClass ?? string.Empty).Trim().Equals("Property", StringComparison.OrdinalIgnoreCase);

        // Own use maps to real estate 1 at 0.10. A false flag maps to real estate 2 at 0.20.
        if (isPropertyAsset && ownUse == true)
            return Equity("Type 4 — real estate 1", 4, EqRealEstate1Factor);
        if (isPropertyAsset && ownUse == false)
            return Equity("Type 4 — real estate 2", 4, EqRealEstate2Factor);
        // Owner-occupied property / A.19 real estate
        if (t.Contains("OWNER-OCCUP") || t.Contains("REAL ESTATE 1"))
            return Equity("Type 4 — real estate 1", 4, EqRealEstate1Factor);
        // Any remaining property or real estate wording defaults to real estate 2.
        if (t.Contains("PROPERTY") || t.Contains("REAL ESTATE"))
            return Equity("Type 4 — real estate 2", 4, EqRealEstate2Factor);

        // A declared property fund without property wording in its text still gets real estate 2.
        var propRe = FundLookThroughValuation.IsDeclaredPropertyFund(run, a);
        if (propRe)
            return Equity("Type 4 — real estate 2", 4, EqRealEstate2Factor);

        // 3.1 — infrastructure equity or infrastructure without interest
        if (t.Contains("INFRASTRUCTURE"))
        {
            // Infrastructure text that lacks "EQUITY" and requires interest falls through, usually
            // to the bond test near the end.
            if (t.Contains("EQUITY") || !AssetRequiresInterest(a))
                return Equity("Type 3 — infrastructure", 3, EqType3Factor);
        }

        // 1.1/1.2 split for strategic LISTED equity
        if (t.Contains("STRATEGIC"))
        {
            // "UNLIST" anywhere in the text switches strategic equity to Type 2. The factor stays
            // 0.20 either way.
            string cat = (t.Contains("UNLIST") ? "Type 2 — strategic unlisted" : "Type 1 — strategic listed");
            double fa = (t.Contains("UNLIST") ? EqStrategicUnlisted : EqStrategicListed);
            return Equity(cat, t.Contains("UNLIST") ? 2 : 1, fa);
        }

        // Type 1: duration based equities
        if (t.Contains("DURATION BASED"))
            return Equity("Type 1 — duration based", 1, EqDurationBased);

        // Type 2: private / unlisted equities; otherwise Type 1 listed
        if (t.Contains("EQUITY"))
        {
            // "PRIVATE" or "UNLIST" anywhere in the text gives Type 2 at Eq45. Otherwise the asset
            // is Type 1 listed at 0.35.
            var cat = t.Contains("PRIVATE") || t.Contains("UNLIST") ? "Type 2 — other equities" : "Type 1 — listed/developed";
            var factor = t.Contains("PRIVATE") || t.Contains("UNLIST") ? Eq45 : EqListedDeveloped;
            return Equity(cat, t.Contains("PRIVATE") || t.Contains("UNLIST") ? 2 : 1, factor);
        }

        // Type 2: other equities — hedge funds, commodities, alternatives
        if (t.Contains("HEDGE FUND") || t.Contains("COMMOD") || HasWord(t, "ALTERNATIVE") || HasWord(t, "ALTERNATIVES"))
            return Equity("Type 2 — other equities / other assets", 2, Eq45);

        // Remaining investment funds are treated as Type 2 equity exposures.
        if (a.IsFund)
            return Equity("Type 2 — other equities / no look-through", 2, Eq45);

        if (t.Contains("OTHER LOAN") || t.Contains("COLLATERAL LOAN"))
            return Fixed("Other loans", null, OtherLoans);

        // Anything requiring interest or using debt wording falls to the corporate table by rank,
        // where unrated assets use rank 8.
        if (AssetRequiresInterest(a) || t.Contains("BOND") || t.Contains("LOAN") || t.Contains("DEBT"))
            return Fixed("Corporate & Sovereign Bonds", rank, CorporateFactors[rank]);

        // unclassified — flag for manual tag
        return new BmaClassification(string.Empty, null, string.Empty, 0, 0d, false, false, false, true, false, string.Empty);
    }

    /// <summary>
    /// Classifies one look-through row of a fund. The rank is 0 for sovereign text with CQS 0, CQS
    /// + 1 for CQS 0..6 (CQS 3 gives 4), and 8 otherwise. Investment kind is checked before any
    /// text. Rows that match nothing default to Type 2 other equities rather than being left
    /// unclassified. The RMBS, ABS and preferred lookups index by rank without the floor at 1 used
    /// in ClassifyAsset.
    /// </summary>
    private static BmaClassification ClassifyFundExposure(FundLookThroughExposure e)
    {
        var t = Norm(string.Join(" ", e.AssetClass, e.CicCode, e.ReferenceName, e.ConcentrationTreatment));
        int rank = IsSovereignText(Norm(e.AssetClass + " " + e.ReferenceName)) && e.Cqs == 0 ? 0 :
                   e.Cqs is >= 0 and <= 6 ? Math.Clamp(e.Cqs + 1, 1, 7) : 8;
        switch (e.InvestmentKind)
        {
            // Equity release mortgages in funds take the other residential factor without the
            // government insurer test used for direct holdings.
            case "Residential mortgage":
            case "Equity release mortgage":
                return Fixed("Other residential mortgages", null, MortgageLoansOld);
            case "Commercial mortgage":
                return Fixed("Other commercial and farm mortgages", null, OtherLoans);
            case "Private credit":
                return Fixed("Other loans", null, OtherLoans);
            case "Policy loan":
                return new BmaClassification("Policy loans", null, string.Empty, 0, 0d, false, false, true, true, true, string.Empty);
            case "Infrastructure debt":
            case "Catastrophe bond":
            case "Other insurance-linked security":
                return Fixed("Corporate & Sovereign Bonds", rank, CorporateFactors[rank]);
            // Infrastructure equity in a fund goes to Type 3 without the explicit bucket check
            // that ClassifyAsset requires.
            case "Infrastructure equity":
                return Equity("Type 3 — infrastructure", 3, EqType3Factor);
            case "Private equity":
            case "Hedge fund":
            case "Commodity":
            case "Other alternative":
                return Equity("Type 2 — other equities / other assets", 2, Eq45);
        }
        // CASH is a plain substring test here, unlike the whole-word test in ClassifyAsset.
        if (t.Contains("CASH") || t.Contains("DEPOSIT")) return Fixed("Cash and Cash Equivalents", rank, CashFactors[rank]);
        if (t.Contains("RMBS")) return Fixed("Residential Mortgage-Backed Securities", rank, RmbsFactors[rank]);
        if (t.Contains("CMBS") || HasWord(t, "ABS") || HasWord(t, "CLO") || HasWord(t, "CDO") || t.Contains("SECURITIS") || t.Contains("SECURITIZ"))
            return Fixed("CMBS / ABS", rank, AbsFactors[rank]);
        if (t.Contains("PREFERRED")) return Equity("Type 1 — preferred shares", 1, PreferredFactors[rank], rank);
        if (t.Contains("PROPERTY") || t.Contains("REAL ESTATE")) return Equity("Type 4 — real estate 2", 4, EqRealEstate2Factor);
        // Infrastructure counts as Type 3 equity unless the text mentions debt. Debt wording
        // reaches the bond test below.
        if (t.Contains("INFRASTRUCTURE") && !t.Contains("DEBT")) return Equity("Type 3 — infrastructure", 3, EqType3Factor);
        if (t.Contains("EQUITY")) return Equity(t.Contains("PRIVATE") || t.Contains("UNLIST") ? "Type 2 — other equities" : "Type 1 — listed/developed", t.Contains("PRIVATE") || t.Contains("UNLIST") ? 2 : 1, t.Contains("PRIVATE") || t.Contains("UNLIST") ? Eq45 : EqListedDeveloped);
        // ILS uses a whole-word test. HEDGE, COMMOD and ALTERNATIVE are substring tests.
        if (t.Contains("HEDGE") || t.Contains("COMMOD") || HasWord(t, "ILS") || t.Contains("ALTERNATIVE")) return Equity("Type 2 — other equities / other assets", 2, Eq45);
        if (t.Contains("BOND") || t.Contains("LOAN") || t.Contains("DEBT")) return Fixed("Corporate & Sovereign Bonds", rank, CorporateFactors[rank]);
        return Equity("Type 2 — other equities / no look-through", 2, Eq45);
    }

    /// <summary>
    /// Builds a fixed-income classification with no equity type. The category sits in the
    /// asset-category slot, which AddClassificationCharge checks for the cash multiplier.
    /// </summary>
    private static BmaClassification Fixed(string category, int? rating, double factor) =>
        new(category, rating, string.Empty, 0, factor, true, false, true, true, true, string.Empty);

    /// <summary>
    /// Builds an equity classification under the asset category "Equity", with the label as the
    /// equity category and a type from 1 to 4. Only preferred shares pass a rating.
    /// </summary>
    private static BmaClassification Equity(string category, int type, double factor, int? rating = null) =>
        new("Equity", rating, category, type, factor, false, true, false, true, true, string.Empty);

    /// <summary>
    /// Derives a factor from override category text by keyword. A missing rating becomes 8, and any
    /// rating is clamped to 0..8. The RMBS, ABS and preferred lookups floor the rating at 1.
    /// Unmatched text falls to the corporate table. For example, "Commercial mortgage" with rating
    /// 3 returns MortgageLoansNew and ignores the rating.
    /// </summary>
    private static double FactorForCategory(string category, int? rating)
    {
        var c = Norm(category);
        int idx = Math.Clamp(rating ?? 8, 0, 8);
        if (c.Contains("CASH")) return CashFactors[idx];
        if (c.Contains("RMBS") || c.Contains("RESIDENTIAL MORTGAGE-BACKED")) return RmbsFactors[Math.Max(1, idx)];
        if (c.Contains("ABS") || c.Contains("CMBS")) return AbsFactors[Math.Max(1, idx)];
        if (c.Contains("PREFERRED")) return PreferredFactors[Math.Max(1, idx)];
        // Insured or guaranteed wording is tested before commercial and residential, so an insured
        // residential mortgage gets the GI factor.
        if ((c.Contains("INSURED") || c.Contains("GUARANTEED")) && c.Contains("MORTGAGE")) return MortgageLoansGI;
        if (c.Contains("COMMERCIAL") && c.Contains("MORTGAGE")) return MortgageLoansNew;
        if (c.Contains("RESIDENTIAL") && c.Contains("MORTGAGE")) return MortgageLoansOld;
        if (c.Contains("COLLATERAL") || c.Contains("OTHER LOAN")) return .05;
        if (c.Contains("ADVANCE") && c.Contains("AFFIL")) return .05;
        if (c.Contains("POLICY LOAN")) return 0d;
        if (c.Contains("LETTER") && c.Contains("CREDIT")) return LetterCreditsNoWithdrawal;
        if (c.Contains("INTANGIBLE") || c.Contains("PENSION")) return LetterCreditsNoWithdrawal;
        return CorporateFactors[idx];
    }

    /// <summary>
    /// The charge is max(0, exposure) × max(0, factor), multiplied by cashMu when the asset
    /// category contains "Cash". For example, exposure 1,000 with factor 0.05 on a non-cash asset
    /// gives 50. The workpaper row records the raw exposure even when it was floored. A
    /// classification with neither the fixed-income nor the equity flag adds no row and no charge.
    /// </summary>
    private static void AddClassificationCharge(BermudaAssetChargeResult r, BmaClassification c, double exposure, double cashMu, string referenceId = "")
    {
        // An empty reference id falls back to the asset id, so look-through callers can label rows
        // per exposure.
        if (string.IsNullOrEmpty(referenceId))
            referenceId = r.AssetId;
        double charge = Math.Max(0, exposure) * Math.Max(0, c.Factor)
            * (c.AssetCategory.Contains("Cash", StringComparison.OrdinalIgnoreCase) ? cashMu : 1d);
        double cashMultiplier = c.AssetCategory.Contains("Cash", StringComparison.OrdinalIgnoreCase) ? cashMu : 1d;
        if (c.FixedIncome)
            r.FactorWorkpapers.Add(new BermudaFactorWorkpaperRow("Fixed income charge", referenceId,
                c.AssetCategory, c.BscrRating, exposure, c.Factor, cashMultiplier, charge,
                "Bermuda classification and table factor; owned exposure already scaled where applicable."));
        if (c.Equity)
            r.FactorWorkpapers.Add(new BermudaFactorWorkpaperRow("Equity charge", referenceId,
                c.EquityCategory, c.BscrRating, exposure, c.Factor, cashMultiplier, charge,
                "Bermuda equity category and table factor; no implied charge/exposure ratio."));
        // The nullable totals start from 0 on the first charge and then accumulate across calls
        // for the same result.
        if (c.FixedIncome) r.FixedIncomeCharge = (r.FixedIncomeCharge ?? 0) + charge;
        if (c.Equity)
        {
            r.EquityCharge = (r.EquityCharge ?? 0) + charge;
            // An equity type outside 1..4, such as 0 from an override, still counts in
            // EquityCharge but in no type bucket.
            AddEquityType(r, c.EquityType, charge);
        }
    }

    /// <summary>
    /// Adds the charge to the bucket for types 1 to 4. Any other type is ignored.
    /// </summary>
    private static void AddEquityType(BermudaAssetChargeResult r, int type, double charge)
    {
        if (type == 1) r.EquityType1Charge += charge;
        else if (type == 2) r.EquityType2Charge += charge;
        else if (type == 3) r.EquityType3Charge += charge;
        else if (type == 4) r.EquityType4Charge += charge;
    }

    /// <summary>
    /// Mirrors the asset version for derivative results, with the same 1..4 buckets.
    /// </summary>
    private static void AddEquityType(BermudaDerivativeChargeResult r, int type, double charge)
    {
        if (type == 1) r.EquityType1Charge += charge;
        else if (type == 2) r.EquityType2Charge += charge;
        else if (type == 3) r.EquityType3Charge += charge;
        else if (type == 4) r.EquityType4Charge += charge;
    }

    /// <summary>
    /// Returns a money market fund's CQS, using the override CQS if present and otherwise the
    /// derived one. Returns null for funds that are not money market funds, or when the CQS is
    /// outside 0..6.
    /// </summary>
    internal static int? MoneyMarketFundCqs(RunModel run, AssetInput a)
    {
        if (!CashAndDeposits.IsMoneyMarketFund(run, a))
            return null;
        var cqs = a.AlvirioCqsOverride ?? RatingCreditQualityEngine.Derive(run, a).Cqs;
        if (cqs is < 0 or > 6) return null;
        return cqs;
    }

    /// <summary>A money market fund with a rating (its own CQS, else the valuation's, within 0..6): it is
    /// charged whole as cash rather than looked through.</summary>
    private static bool RatedMoneyMarketFund(RunModel run, AssetInput a, AssetResult r) =>
        CashAndDeposits.IsMoneyMarketFund(run, a) && (MoneyMarketFundCqs(run, a) ?? r.Cqs) is >= 0 and <= 6;

    /// <summary>
    /// Maps the valuation CQS to a BSCR rating: 0..6 becomes CQS + 1 (CQS 2 gives 3), and anything
    /// else gives 8. Rating 0 is returned only when CQS is 0, the issuer type is blank or a central
    /// government claim, and either the class and name carry sovereign wording or the public debt
    /// type is a central government claim. For example, a corporate bond at CQS 0 gets 1.
    /// </summary>
    internal static int ResolveRating(AssetInput a, AssetResult r)
    {
        var issuerType = MimeNo.Models.IssuerTypes.Resolve(a).Item1;
        bool government = issuerType.Length == 0 || MimeNo.Models.IssuerTypes.IsClaimOnCentralGovernment(issuerType);
        if (r.Cqs == 0 && government)
        {
            var text = Norm(string.Join(" ", a.AssetClass, a.Name));
            if (IsSovereignText(text) || MimeNo.Models.IssuerTypes.IsClaimOnCentralGovernment(MimeNo.Models.IssuerTypes.PublicDebtType(a)))
                return 0;
        }
        return r.Cqs is >= 0 and <= 6 ? Math.Clamp(r.Cqs + 1, 1, 7) : 8;
    }

    /// <summary>
    /// Keyword test for sovereign wording, shared by ResolveRating and ClassifyFundExposure.
    /// </summary>
    private static bool IsSovereignText(string text) =>
        text.Contains("SOVEREIGN") || text.Contains("TREASURY") || text.Contains("TIPS") || text.Contains("GILT") || text.Contains("GOVERNMENT BOND");

    /// <summary>
    /// Parses a text CQS. Values 0..6 give CQS + 1; unparsable or out-of-range text gives 8, so the
    /// result is never null.
    /// </summary>
    private static int? RatingFromCreditQualityStep(string step) =>
        int.TryParse(step, out int cqs) && cqs is >= 0 and <= 6 ? cqs + 1 : 8;

    /// <summary>
    /// Clamps the rating to 0..8 before indexing, so any int is accepted.
    /// </summary>
    internal static double CorporateFactor(int rating) => CorporateFactors[Math.Clamp(rating, 0, 8)];

    /// <summary>
    /// Builds the exposure of a securities financing transaction. The last loaded counterparty row
    /// whose derivative id matches the transaction id (after normalization) overrides exposure,
    /// collateral, rating and counterparty. The net figure is max(0, exposure − collateral); for
    /// example, 100 and 30 give 70.
    /// </summary>
    internal static (string Counterparty, int Rating, double Exposure, double Collateral, double NetExposure) FinancingCounterpartyExposure(RunModel run, SecuritiesFinancingTransactionInput transaction, SecuritiesFinancingTransactionResult result)
    {
        var loaded = (run.BermudaBscrSettings?.CounterpartyExposures ?? [])
            .LastOrDefault(x => !string.IsNullOrWhiteSpace(x.DerivativeId) && Norm(x.DerivativeId) == Norm(transaction.Id));
        // Non-finite loaded values are ignored, and negative values are floored at 0.
        var exposure = loaded?.Exposure is double loadedExposure && double.IsFinite(loadedExposure)
            ? Math.Max(0, loadedExposure)
            : Math.Max(0, result.GrossCounterpartyExposure);
        // Collateral comes from the regime exposure only when no loaded row supplies an exposure.
        // A loaded exposure without a collateral value gives 0 collateral.
        var collateral = loaded?.Collateral is double loadedCollateral && double.IsFinite(loadedCollateral)
            ? Math.Max(0, loadedCollateral)
            : loaded?.Exposure is null ? SecuritiesFinancingTransactionEngine.RegimeExposure(result, null).Collateral : 0;
        // A loaded rating is clamped to 0..8. Otherwise a counterparty CQS of 0..6 gives CQS + 1,
        // and anything else gives 8.
        int rating = loaded?.BscrRating is int loadedRating
            ? Math.Clamp(loadedRating, 0, 8)
            : (transaction.CounterpartyCqs is >= 0 and <= 6 ? transaction.CounterpartyCqs + 1 : 8);
        return (BermudaBscrEngine.FirstNonBlank(loaded?.Counterparty, transaction.Counterparty), rating,
            exposure, collateral, Math.Max(0, exposure - collateral));
    }

    /// <summary>The counterparty exposure of a derivative: its positive value, less the collateral entered
    /// (the Bermuda counterparty row of the derivative, else its collateral value), floored at 0. The
    /// entered row's rating wins; otherwise the counterparty CQS is mapped (CQS 3 gives 4, none gives 8).</summary>
    internal static (string Counterparty, string Group, int Rating, double PositiveExposure, double Collateral, double Exposure) DerivativeCounterpartyExposure(RunModel run, DerivativeInput derivative, double value)
    {
        // LastOrDefault lets later loaded rows override earlier rows for the same id.
        var loaded = (run.BermudaBscrSettings?.CounterpartyExposures ?? [])
            .LastOrDefault(x => !string.IsNullOrWhiteSpace(x.DerivativeId) && Norm(x.DerivativeId) == Norm(derivative.Id));
        // A non-finite derivative value counts as no positive exposure.
        var positive = double.IsFinite(value) ? Math.Max(0, value) : 0;
        var collateral = loaded?.Collateral is double loadedCollateral && double.IsFinite(loadedCollateral)
            ? Math.Max(0, loadedCollateral)
            : Math.Max(0, derivative.SolvencyIiCollateralValue ?? 0);
        int rating = loaded?.BscrRating is int loadedRating
            ? Math.Clamp(loadedRating, 0, 8)
            : RatingFromCreditQualityStep(derivative.SolvencyIiCounterpartyCqs) ?? 8;
        var counterparty = FirstNonBlank(loaded?.Counterparty, derivative.Counterparty);
        // The counterparty name is returned as the group as well.
        return (counterparty, counterparty, rating, positive, collateral, Math.Max(0, positive - collateral));
    }
}
