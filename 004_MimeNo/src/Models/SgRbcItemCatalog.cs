/*
 * Turns free-text capital adequacy inputs into fixed canonical labels: funds, portfolios, credit
 * quality classes, asset and counterparty categories, liability business, lines, domiciles and
 * volatility classes. Most normalisers reduce the input with Key to upper-case letters and digits
 * and match it against alias lists. Several of them first try NormalizeCategory against the
 * matching canonical list. Those written here give an empty string for input they do not
 * recognise, except NormalizePortfolio, which keeps unrecognised names. Most predicates,
 * AdjustedFundOf, ClassIndex and VolatilityCategory compare by exact text, so they expect values
 * that are already normalised. All state is static and built at type initialisation from literals:
 * the canonical lists, the column field lists, the rating notches and the Items definitions that
 * Item searches by key.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MimeNo.Models
{
    public static class SgRbcItemCatalog
    {
        public static readonly DateTime Revision2026Date = new DateTime(2026, 3, 31);

        /// <summary>
        /// The Items texts refer to input columns as this prefix plus a field name from the column
        /// field lists below, for example SGRBC_Pad and SGRBC_ReinsurerClass from
        /// LiabilityColumnFields.
        /// </summary>
        public const string ColumnPrefix = "SGRBC_";
        /// <summary>
        /// Life and General hold the same text as BusinessLife and BusinessGeneral, so a company
        /// type and a liability business class compare equal as strings.
        /// </summary>
        public const string Life = "Life";
        public const string General = "General";
        public const string Composite = "Composite";
        public const string SpreadMethodRevaluation = "Revaluation";
        public const string SpreadMethodDuration = "Duration";
        public const string BasisShared = "Shared valuation";
        public const string BasisPrescribedCurve = "Prescribed curve";

        // === Fund categories =========================================================
        public const string FundSifPar = "SIF — Participating";
        /// <summary>
        /// The eight fund labels pair a SIF or OIF side with a kind. NormalizeFund builds them from
        /// a side flag and a kind, and the fund predicates and AdjustedFundOf compare against these
        /// exact texts, so any change here must be made in all of them.
        /// </summary>
        public const string FundSifNonPar = "SIF — Non-participating";
        public const string FundSifIlp = "SIF — Investment-linked";
        public const string FundSifGeneral = "SIF — General";
        public const string FundOifPar = "OIF — Participating";
        public const string FundOifNonPar = "OIF — Non-participating";
        public const string FundOifIlp = "OIF — Investment-linked";
        public const string FundOifGeneral = "OIF — General";
        /// <summary>
        /// IsInsuranceFund rejects only this label. NormalizeFund returns it for shareholder and
        /// outside-fund aliases, for example "Shareholders' fund", whose key is SHAREHOLDERSFUND.
        /// </summary>
        public const string FundNone = "Outside the insurance funds";

        // === Adjusted funds ==========================================================
        public const string AdjustedSifPar = "SIF-Par";
        public const string AdjustedOifPar = "OIF-Par";
        /// <summary>
        /// The Others labels pool the non-participating, investment-linked and general funds of one
        /// side, as AdjustedFundOf shows.
        /// </summary>
        public const string AdjustedSifOthers = "SIF-Others";
        public const string AdjustedOifOthers = "OIF-Others";
        public const string AdjustedNone = "Outside the insurance funds"; // = FundNone

        /// <summary>
        /// NormalizePortfolio gives this for blank input and for rest-of-fund aliases, and
        /// IsMaPortfolio treats every other portfolio text as a matching adjustment portfolio.
        /// </summary>
        public const string RestOfFund = "Rest of the fund";

        // === Credit quality classes ==================================================
        public const string Unrated = "Unrated";

        // === Asset categories ========================================================
        public const string CashInHand = "Cash in hand";
        /// <summary>
        /// NormalizeAssetCategory returns these asset labels and AssetCategories lists them in the
        /// same order. The category predicates compare against them by exact, case-sensitive text.
        /// </summary>
        public const string BankDeposit = "Bank deposit";
        public const string GovernmentDebt = "Government debt (central government or central bank)";
        public const string StatutoryBoardDebt = "Statutory board or recognised multilateral agency debt";
        public const string PseDebt = "Public sector entity debt";
        public const string CorporateDebt = "Corporate debt";
        public const string InfrastructureDebt = "Qualifying infrastructure debt";
        public const string SecuritisationDebtBased = "Securitisation — debt-based, rated";
        public const string SecuritisationNonDebtBased = "Securitisation — non-debt-based, rated";
        public const string NonStandard = "Non-standard instrument or other structured product";
        public const string Loan = "Loan";
        public const string PolicyLoan = "Policy loan";
        public const string EquitySingapore = "Equity — listed in Singapore";
        public const string EquityDeveloped = "Equity — listed in other developed markets";
        public const string EquityOther = "Equity — other (other markets, unlisted, private equity, hedge funds, commodities)";
        public const string InfrastructureEquityDeveloped = "Qualifying infrastructure equity — developed markets";
        public const string InfrastructureEquityOther = "Qualifying infrastructure equity — other markets";
        public const string CisLookThrough = "Collective investment scheme — look-through";
        public const string CisNoLookThrough = "Collective investment scheme — without look-through";
        public const string Property = "Property — immovable property";
        public const string PropertyFund = "Property — REIT or property fund without look-through";
        public const string ReinsurersShare = "Reinsurers' share of policy liabilities";
        public const string ReinsuranceRecoverable = "Reinsurance recoverable";
        public const string OutstandingPremium = "Outstanding premium or agents' balance";
        public const string OverdueBalance = "Overdue balance (100% counterparty charge)";
        public const string OtherReceivable = "Other receivable or intra-group balance";
        public const string Deducted = "Deducted from financial resources";
        public const string Miscellaneous = "Other asset (miscellaneous risk)";

        // === Counterparty types ======================================================
        public const string CounterpartyGovernment = "Government, statutory board or investment-grade sovereign";
        public const string CounterpartyApprovedFi = "Approved financial institution";
        public const string CounterpartyListed = "Listed company";
        public const string CounterpartyUnlisted = "Unlisted company";

        // === Business class of a liability row ======================================
        public const string BusinessLife = "Life";
        public const string BusinessGeneral = "General";

        // === Life: morbidity risk ====================================================
        public const string MorbidityDisability = "Disability";
        public const string MorbidityDreadDisease = "Dread disease";
        public const string MorbidityOtherInsuredEvents = "Other insured events (A&H)";

        // === General: premium and claim liability values ============================
        public const string PremiumLiability = "Premium liability";
        public const string ClaimLiability = "Claim liability";

        // === General: lines of business =============================================
        public const string LinePersonalAccident = "Personal accident";
        public const string LineHealth = "Health";
        public const string LineProperty = "Property";
        public const string LineCargo = "Cargo";
        public const string LineMotor = "Motor";
        public const string LineEmployersLiability = "Employers' liability";
        public const string LineSurety = "Surety";
        public const string LineEngineering = "Engineering";
        public const string LineCredit = "Credit / credit-related (excluding mortgage)";
        public const string LineOthersNonLiability = "Others — non-liability class";
        public const string LineMarineHull = "Marine hull";
        public const string LineAviationHull = "Aviation hull";
        public const string LineProfessionalIndemnity = "Professional indemnity";
        public const string LinePublicLiability = "Public liability / product liability";
        public const string LineOthersLiability = "Others — liability class";
        public const string LinePoliticalRisk = "Political risk";
        public const string LineMortgage = "Mortgage";

        // === Risk domicile ===========================================================
        public const string DomicileSingapore = "Singapore";
        public const string DomicileOutside = "Outside Singapore";

        // === Volatility class ========================================================
        public const string VolatilityLow = "Low";
        public const string VolatilityMedium = "Medium";
        public const string VolatilityHigh = "High";

        // letters and digits only, upper case
        private static string Key(string value) =>
            new string((value ?? string.Empty).Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();

        /// <summary>
        /// Delegated to CanadaItemCatalog. The normalisers here treat a non-empty result as the
        /// answer and fall back to their own aliases only when it is empty.
        /// </summary>
        public static string NormalizeCategory(string value, IReadOnlyList<string> list) =>
            CanadaItemCatalog.NormalizeCategory(value, list);

        // === Model: company type, credit spread method and valuation basis =========
        public static string NormalizeCompanyType(string value)
        {
            // Matching is on the key, so case, spaces and punctuation are ignored: "Non-life"
            // becomes NONLIFE and "P&C" becomes PC, and both give General. Null gives an empty key
            // and an empty result.
            switch (Key(value))
            {
                case "LIFE": case "LIFEINSURER": case "DIRECTLIFE": case "LONGTERM": case "LIFEBUSINESS":
                    return Life;
                case "GENERAL": case "NONLIFE": case "GENERALINSURER": case "DIRECTGENERAL":
                case "GI": case "PC": case "PROPERTYANDCASUALTY":
                    return General;
                case "BOTH": case "COMPOSITE": case "COMPOSITEINSURER":
                    return Composite;
                default: return string.Empty;
            }
        }

        /// <summary>
        /// Delegated to LagicItemCatalog; CreditSpreadMethods lists the two method labels defined
        /// here.
        /// </summary>
        public static string NormalizeCreditSpreadMethod(string value) =>
            LagicItemCatalog.NormalizeCreditSpreadMethod(value);

        public static string NormalizeValuationBasis(string value)
        {
            // The prescribed-curve aliases include codes such as "Appendix 3C", whose key is
            // APPENDIX3C. Any other value, blank included, yields an empty string.
            switch (Key(value))
            {
                case "SHAREDVALUATION": case "SHARED": case "BESTESTIMATE": case "SHAREDBESTESTIMATE":
                    return BasisShared;
                case "PRESCRIBEDCURVE": case "PRESCRIBED": case "APPENDIX3C": case "RISKFREECURVE":
                case "SGRBC": case "REGIMECURVE": case "REVALUED": case "NOTICE133":
                    return BasisPrescribedCurve;
                default: return string.Empty;
            }
        }

        // === Fund normalisation ======================================================
        public static string NormalizeFund(string value)
        {
            // Canonical labels are resolved first through NormalizeCategory against Funds. The
            // alias parsing below runs only when that lookup gives nothing.
            string normalised = NormalizeCategory(value, Funds);
            if (normalised.Length > 0)
            {
                return normalised;
            }

            string key = Key(value);
            // Null, or a value with no letters or digits, stops here with an empty result.
            if (key.Length == 0)
            {
                return string.Empty;
            }

            // Shareholder and outside-fund aliases are tested before the prefix parsing, so
            // OUTSIDE and NONE become FundNone instead of being read as a fund kind.
            switch (key)
            {
                case "SHAREHOLDERS": case "SHAREHOLDERSFUND": case "NONINSURANCEFUND": case "SHAREHOLDER":
                case "NONFUND": case "OUTSIDE": case "COMPANY": case "OUTSIDETHEINSURANCEFUNDS":
                case "OUTSIDEINSURANCEFUNDS": case "CORPORATE": case "NONE":
                    return FundNone;
            }

            // The side is offshore only when the key starts with OIF or OFFSHORE. Any other key,
            // including one with no side prefix such as "Par", is taken as onshore and gets a SIF
            // label.
            bool offshore = key.StartsWith("OIF", StringComparison.Ordinal) || key.StartsWith("OFFSHORE", StringComparison.Ordinal);
            // This strips the side prefix to leave the kind. "OIF Par Fund" gives key OIFPARFUND,
            // offshore true and kind PARFUND, and "Singapore participating" gives kind
            // PARTICIPATING. SINGAPORE is cut at 9 characters and OFFSHORE at 8.
            string kind = key.StartsWith("SIF", StringComparison.Ordinal) || key.StartsWith("OIF", StringComparison.Ordinal) ? key.Substring(3)
                : key.StartsWith("SINGAPORE", StringComparison.Ordinal) ? key.Substring(9)
                : key.StartsWith("OFFSHORE", StringComparison.Ordinal) ? key.Substring(8)
                : key;
            // A trailing FUND is dropped, so PARFUND becomes PAR and the example above gives
            // FundOifPar. A key of only FUND or SIFFUND leaves an empty kind, which the switch
            // maps to an empty result.
            if (kind.EndsWith("FUND", StringComparison.Ordinal))
            {
                kind = kind.Substring(0, kind.Length - 4);
            }

            switch (kind)
            {
                case "PAR": case "PARTICIPATING": case "WITHPROFITS":
                    return offshore ? FundOifPar : FundSifPar;
                // OTHERS and OTHER count as non-participating here, so "SIF Others" becomes
                // FundSifNonPar.
                case "NONPAR": case "OTHERS": case "NONPARTICIPATING": case "NP": case "OTHER":
                    return offshore ? FundOifNonPar : FundSifNonPar;
                case "ILP": case "LINKED": case "INVESTMENTLINKED": case "UNITLINKED":
                    return offshore ? FundOifIlp : FundSifIlp;
                case "GI": case "GENERAL": case "NONLIFE": case "GENERALBUSINESS":
                    return offshore ? FundOifGeneral : FundSifGeneral;
                default: return string.Empty;
            }
        }

        /// <summary>
        /// These predicates use exact, case-sensitive equality with the canonical texts, so a raw
        /// value such as "sif par" matches only after NormalizeFund.
        /// </summary>
        public static bool IsParticipatingFund(string fund) =>
            fund == FundSifPar || fund == FundOifPar;

        public static bool IsOffshoreFund(string fund) =>
            fund == FundOifPar || fund == FundOifNonPar || fund == FundOifIlp || fund == FundOifGeneral;

        public static bool IsInvestmentLinkedFund(string fund) =>
            fund == FundSifIlp || fund == FundOifIlp;

        public static bool IsGeneralFund(string fund) =>
            fund == FundSifGeneral || fund == FundOifGeneral;

        /// <summary>
        /// Anything other than FundNone counts as an insurance fund, including an empty or
        /// unrecognised string.
        /// </summary>
        public static bool IsInsuranceFund(string fund) => fund != FundNone;

        // the participating funds stay on their own, the other funds pool by
        // onshore/offshore side
        public static string AdjustedFundOf(string fund)
        {
            // Values outside the switch, including FundNone and the empty string, fall to
            // AdjustedNone, whose text equals FundNone. For example, FundOifIlp gives OIF-Others
            // and FundSifPar gives SIF-Par.
            switch (fund)
            {
                case FundSifPar: return AdjustedSifPar;
                case FundOifPar: return AdjustedOifPar;
                case FundSifNonPar:
                case FundSifIlp:
                case FundSifGeneral: return AdjustedSifOthers;
                case FundOifNonPar:
                case FundOifIlp:
                case FundOifGeneral: return AdjustedOifOthers;
                default: return AdjustedNone;
            }
        }

        /// <summary>
        /// True only for the two participating adjusted funds, which AdjustedFundOf keeps apart
        /// from the pooled Others funds.
        /// </summary>
        public static bool IsParticipatingAdjustedFund(string adjusted) =>
            adjusted == AdjustedSifPar || adjusted == AdjustedOifPar;

        public static string NormalizePortfolio(string value)
        {
            // Blank or null input means the row is in no matching adjustment portfolio and becomes
            // RestOfFund.
            string text = (value ?? string.Empty).Trim();
            if (text.Length == 0)
            {
                return RestOfFund;
            }

            string key = Key(text);
            // Aliases are matched on the key, but any other name comes back as the trimmed
            // original with its case and punctuation. "  MA Block 1 " gives "MA Block 1", while
            // "no" or "Rest of fund" give RestOfFund.
            bool restAlias = key == "REST" || key == "RESTOFFUND" || key == "RESTOFTHEFUND"
                || key == "NONE" || key == "NO" || key == "FALSE";
            return restAlias ? RestOfFund : text;
        }

        /// <summary>
        /// Compares with RestOfFund only, so it is true for a raw blank value, which
        /// NormalizePortfolio would have turned into RestOfFund.
        /// </summary>
        public static bool IsMaPortfolio(string portfolio) => portfolio != RestOfFund;

        // === Credit quality class normalisation =====================================
        public static string NormalizeClass(string value, bool allowShortTerm = true)
        {
            // The order of the checks decides the result: short-term symbols, then notched
            // long-term symbols, then class letters, then unrated aliases, then any other rating.
            // Null or blank gives an empty string.
            string text = (value ?? string.Empty).Trim();
            if (text.Length == 0)
            {
                return string.Empty;
            }

            // With allowShortTerm, short-term symbols are tried first, so "A-1" becomes class B1.
            // "Class A1" is not a short-term symbol and becomes A1 further down.
            if (allowShortTerm)
            {
                string shortTerm = ShortTermClassFromRating(text);
                if (shortTerm.Length > 0)
                {
                    return shortTerm;
                }
            }

            // a notched scale symbol (AA+, A-) names the class directly
            if (text.EndsWith('+') || text.EndsWith('-'))
            {
                // This runs before Key because Key drops + and -, which would turn "A-" or "B+"
                // into the class letter A or B. Read as ratings, they go through ClassFromRating,
                // where band A maps to class C and band B to class F. If the rating lookup gives
                // nothing, the value falls through to the checks below.
                string notched = ClassFromRating(text);
                if (notched.Length > 0)
                {
                    return notched;
                }
            }

            string key = Key(text);
            // The "Class" prefix is removed only when something follows it: "Class C" gives key
            // CLASSC and then C, while "Class" alone keeps its key and falls through.
            if (key.StartsWith("CLASS", StringComparison.Ordinal) && key.Length > 5)
            {
                key = key.Substring(5);
            }

            // A single letter from A to G is taken as a class, not as a rating, so a plain "A"
            // means Class A, whereas the notched "A-" above was read as a rating.
            if (key.Length == 1 && key[0] >= 'A' && key[0] <= 'G')
            {
                return key;
            }

            // Two-character short-term classes such as "B1" are accepted here only with
            // allowShortTerm. Without it, "B1" goes on to the rating lookup at the end.
            if (allowShortTerm && key.Length == 2 && key[0] >= 'A' && key[0] <= 'E' && key[1] == '1')
            {
                return key;
            }

            // "N/R" has key NR and matches here. With allowShortTerm, "NP" never gets this far
            // because the short-term check maps it to E1.
            if (key == "UNRATED" || key == "NR" || key == "NOTRATED" || key == "WR")
            {
                return Unrated;
            }

            // Anything else, such as "BBB" or "AA", is read as a long-term rating. A value that is
            // not a known rating gives an empty string from ClassFromRating.
            return ClassFromRating(text);
        }

        public static string ClassFromRating(string rating)
        {
            // RatingScale.CanonicalNotch reduces the rating to a notch. A notch of NR, or one not
            // in RatingNotches, gives no class, so only the listed notches reach the band switch.
            string notch = RatingScale.CanonicalNotch(rating);
            if (notch == "NR" || !RatingNotches.Contains(notch))
            {
                return string.Empty;
            }

            // Each long-term band from AAA down to B gives its own class, from A down to F. CCC,
            // CC, C and D all share class G, and any other band gives an empty string.
            switch (RatingScale.Band(notch))
            {
                case "AAA": return "A";
                case "AA": return "B";
                case "A": return "C";
                case "BBB": return "D";
                case "BB": return "E";
                case "B": return "F";
                case "CCC": case "CC": case "C": case "D": return "G";
                default: return string.Empty;
            }
        }

        public static string ShortTermClassFromRating(string rating)
        {
            // Only spaces are removed, not hyphens, which is why each symbol is listed both with
            // and without its hyphen: "a - 1" becomes A-1 and gives B1.
            string text = (rating ?? string.Empty).Trim().ToUpperInvariant().Replace(" ", string.Empty, StringComparison.Ordinal);
            switch (text)
            {
                // The plus forms of the top tier map to A1. The plain first tier maps one class
                // lower, to B1, and each later tier steps down one class, ending at E1 for tier 4
                // and for NP.
                case "A-1+": case "A1+": case "F1+": case "AMB-1+": case "AMB1+": return "A1";
                case "A-1": case "AMB-1": case "F1": case "AMB1": case "P-1": case "P1": return "B1";
                case "A-2": case "AMB-2": case "F2": case "AMB2": case "P-2": case "P2": return "C1";
                case "A-3": case "AMB-3": case "F3": case "AMB3": case "P-3": case "P3": return "D1";
                case "AMB-4": case "AMB4": case "NP": return "E1";
                default: return string.Empty;
            }
        }

        public static string ClassFromCqs(int? cqs)
        {
            // No value, or a step outside 0 to 6, gives an empty string. Steps 0 to 6 map in order
            // to A to G, so step 3 gives D.
            if (!cqs.HasValue)
            {
                return string.Empty;
            }

            switch (cqs.Value)
            {
                case 0: return "A";
                case 1: return "B";
                case 2: return "C";
                case 3: return "D";
                case 4: return "E";
                case 5: return "F";
                case 6: return "G";
                default: return string.Empty;
            }
        }

        public static int ClassIndex(string cls)
        {
            // Gives the position in LongTermClasses, so "C" gives 2. Any other value, including
            // the short-term classes, Unrated and blank, gives 7, the list's count, which ranks
            // after G. Applying LongTermEquivalent first ranks "C1" as 2.
            int index = LongTermClasses.ToList().IndexOf(cls);
            return index < 0 ? LongTermClasses.Count : index;
        }

        /// <summary>
        /// Exact match against A1 to E1 only; long-term letters and Unrated give false.
        /// </summary>
        public static bool IsShortTermClass(string cls) => ShortTermClasses.Contains(cls);

        // classes are written with the "Class " prefix; the unrated class is
        // written as unrated
        public static string ClassDisplay(string cls) => cls == Unrated ? Unrated : "Class " + cls;

        // investment grade = Classes A to D and A1 to D1
        public static bool IsInvestmentGrade(string cls)
        {
            // E to G, E1, Unrated and any blank or unlisted value give false.
            switch (cls)
            {
                case "A1": case "B1": case "C1": case "D1":
                case "A": case "B": case "C": case "D":
                    return true;
                default:
                    return false;
            }
        }

        // a blank class is accepted; anything else must normalise to a class
        public static bool IsKnownClass(string value) =>
            (value ?? string.Empty).Trim().Length == 0
            || NormalizeClass(value) != string.Empty;

        // the long-term class of a short-term class; anything else passes through
        public static string LongTermEquivalent(string cls)
        {
            // Short-term classes map to their long-term counterpart, so IsInvestmentGrade gives
            // the same answer before and after the mapping for every short-term class. Unrated,
            // long-term letters and unknown text pass through unchanged.
            switch (cls)
            {
                case "A1": return "A";
                case "B1": return "B";
                case "C1": return "C";
                case "D1": return "D";
                case "E1": return "E";
                default: return cls;
            }
        }

        // === Asset category normalisation ===========================================
        public static string NormalizeAssetCategory(string value)
        {
            // Canonical labels are tried first through NormalizeCategory. The alias switch below
            // runs only when that fails, and an unmatched alias gives an empty string.
            string normalised = NormalizeCategory(value, AssetCategories);
            if (normalised.Length > 0)
            {
                return normalised;
            }

            // Alias words depend on context. CORPORATE is corporate debt here but FundNone in
            // NormalizeFund. FUND is a look-through collective investment scheme and OTHER is a
            // miscellaneous asset. LISTEDEQUITY and an unqualified INFRASTRUCTUREEQUITY go to the
            // developed-market categories.
            switch (Key(value))
            {
                case "CASH": case "CASHINHAND": case "NOTESANDCOINS": return CashInHand;
                case "CASHATBANK": case "DEPOSIT": case "BANKDEPOSIT": return BankDeposit;
                case "GOVERNMENT": case "SOVEREIGNDEBT": case "GOVERNMENTDEBT":
                case "GOVERNMENTBOND": case "SOVEREIGN": return GovernmentDebt;
                case "SUPRANATIONAL": case "STATUTORYBOARD":
                case "MULTILATERAL": case "MDB": return StatutoryBoardDebt;
                case "PSE": case "PUBLICSECTORENTITY": return PseDebt;
                case "BOND": case "CORPORATEDEBT": case "CORPORATEBOND": case "CORPORATE": return CorporateDebt;
                case "INFRASTRUCTUREDEBT": case "QUALIFYINGINFRASTRUCTUREDEBT": return InfrastructureDebt;
                // Generic securitisation terms such as ABS, CLO, CMBS and RMBS resolve to the
                // debt-based category. The non-debt-based category is reached only through its
                // full key or its canonical label.
                case "CMBS": case "RMBS": case "SECURITISATION": case "ABS": case "CLO":
                case "SECURITISATIONDEBTBASED": return SecuritisationDebtBased;
                case "SECURITISATIONNONDEBTBASED":
                    return SecuritisationNonDebtBased;
                case "NONSTANDARD": case "ILS": case "STRUCTUREDPRODUCT":
                case "RESECURITISATION": return NonStandard;
                case "LOAN": case "MORTGAGELOAN": return Loan;
                case "POLICYLOAN": return PolicyLoan;
                case "SGXEQUITY": case "EQUITYSINGAPORE": case "SINGAPOREEQUITY": return EquitySingapore;
                case "LISTEDEQUITY": case "EQUITYDEVELOPED": case "DEVELOPEDEQUITY": return EquityDeveloped;
                case "PRIVATEEQUITY": case "EQUITYOTHER": case "OTHEREQUITY": case "UNLISTEDEQUITY":
                case "EMERGINGEQUITY": case "COMMODITY": case "HEDGEFUND":
                    return EquityOther;
                case "INFRASTRUCTUREEQUITY": case "INFRASTRUCTUREEQUITYDEVELOPED": return InfrastructureEquityDeveloped;
                case "INFRASTRUCTUREEQUITYOTHER":
                    return InfrastructureEquityOther;
                case "FUND": case "CISLOOKTHROUGH": case "CIS": return CisLookThrough;
                case "CISNOLOOKTHROUGH": case "FUNDWITHOUTLOOKTHROUGH": return CisNoLookThrough;
                case "REALESTATE": case "PROPERTY": return Property;
                case "REIT": case "PROPERTYFUND": return PropertyFund;
                case "REINSURANCEASSET": case "REINSURERSSHARE": case "REINSURERSSHAREOFPOLICYLIABILITIES":
                    return ReinsurersShare;
                case "RECOVERABLE": case "REINSURANCERECOVERABLE":
                    return ReinsuranceRecoverable;
                case "AGENTSBALANCE": case "OUTSTANDINGPREMIUM": case "PREMIUMRECEIVABLE":
                    return OutstandingPremium;
                case "OVERDUE": case "PASTDUE": case "OVERDUEBALANCE":
                    return OverdueBalance;
                case "RECEIVABLE": case "INTRAGROUP": case "OTHERRECEIVABLE":
                    return OtherReceivable;
                case "DEDUCTION": case "DEDUCTED":
                    return Deducted;
                case "MISC": case "OTHERASSET": case "MISCELLANEOUS": case "OTHER":
                    return Miscellaneous;
                default: return string.Empty;
            }
        }

        /// <summary>
        /// Both securitisation categories count as debt securities here and also as counterparty
        /// exposures in IsCounterpartyExposure, so a securitisation row satisfies both predicates.
        /// </summary>
        public static bool IsDebtSecurity(string c) =>
            c == GovernmentDebt || c == StatutoryBoardDebt || c == PseDebt
            || c == CorporateDebt || c == InfrastructureDebt
            || c == SecuritisationDebtBased || c == SecuritisationNonDebtBased;

        public static bool IsSecuritisation(string c) =>
            c == SecuritisationDebtBased || c == SecuritisationNonDebtBased;

        /// <summary>
        /// Includes both infrastructure equity categories, so IsInfrastructureEquity selects a
        /// subset of IsEquity. Collective investment scheme and property categories are not equity
        /// here.
        /// </summary>
        public static bool IsEquity(string c) =>
            c == EquitySingapore || c == EquityDeveloped || c == EquityOther
            || c == InfrastructureEquityDeveloped || c == InfrastructureEquityOther;

        public static bool IsInfrastructureEquity(string c) =>
            c == InfrastructureEquityDeveloped || c == InfrastructureEquityOther;

        public static bool IsCis(string c) => c == CisLookThrough || c == CisNoLookThrough;

        public static bool IsProperty(string c) => c == Property || c == PropertyFund;

        /// <summary>
        /// Reinsurers' share of policy liabilities, policy loans and cash in hand are not
        /// counterparty exposures here, while the reinsurance recoverable and bank deposits are.
        /// </summary>
        public static bool IsCounterpartyExposure(string c)
        {
            switch (c)
            {
                case BankDeposit: case Loan: case ReinsuranceRecoverable:
                case OutstandingPremium: case SecuritisationDebtBased:
                case SecuritisationNonDebtBased: case OverdueBalance: case OtherReceivable:
                    return true;
                default:
                    return false;
            }
        }

        // === Counterparty type normalisation ========================================
        public static string NormalizeCounterpartyType(string value)
        {
            // Statutory boards join governments here, and BANK or AFI map to the approved
            // financial institution type. Unmatched text gives an empty string.
            string normalised = NormalizeCategory(value, CounterpartyTypes);
            if (normalised.Length > 0)
            {
                return normalised;
            }

            switch (Key(value))
            {
                case "GOVERNMENT": case "SOVEREIGN": case "STATUTORYBOARD":
                case "GOVERNMENTOWNED":
                    return CounterpartyGovernment;
                case "APPROVEDFINANCIALINSTITUTION": case "BANK": case "FINANCIALINSTITUTION": case "AFI":
                    return CounterpartyApprovedFi;
                case "LISTED": case "LISTEDCOMPANY":
                    return CounterpartyListed;
                case "UNLISTEDCOMPANY": case "UNLISTED": case "PRIVATE":
                    return CounterpartyUnlisted;
                default: return string.Empty;
            }
        }

        // === Liability business normalisation =======================================
        public static string NormalizeBusiness(string value)
        {
            // Unlike NormalizeCompanyType, this has no composite value and accepts LT but not PC
            // or DIRECTLIFE. The labels it returns equal the company-type texts Life and General.
            switch (Key(value))
            {
                case "LIFE": case "LONGTERM": case "LIFEBUSINESS": case "LT": return BusinessLife;
                case "GI": case "GENERAL": case "NONLIFE": case "GENERALBUSINESS": return BusinessGeneral;
                default: return string.Empty;
            }
        }

        public static string NormalizeMorbidityRisk(string value)
        {
            string normalised = NormalizeCategory(value, MorbidityRisks);
            if (normalised.Length > 0)
            {
                return normalised;
            }

            // MORBIDITY on its own maps to dread disease, and ACCIDENT, MEDICAL and HOSPITAL map
            // to other insured events. NormalizeLine reads the same three keys as general-business
            // lines.
            switch (Key(value))
            {
                case "DISABILITY": case "DISABILITYINCOME": case "INCOMEPROTECTION": case "TPD":
                case "LONGTERMCARE":
                    return MorbidityDisability;
                case "DREADDISEASE": case "CRITICALILLNESS": case "CI": case "DD": case "MORBIDITY":
                    return MorbidityDreadDisease;
                case "OIE": case "AH": case "OTHERINSUREDEVENTS": case "OTHERINSUREDEVENT":
                case "ACCIDENTANDHEALTH": case "MEDICAL": case "HOSPITAL": case "ACCIDENT":
                    return MorbidityOtherInsuredEvents;
                default: return string.Empty;
            }
        }

        public static string NormalizeComponent(string value)
        {
            // No catalogue lookup is tried, so only these aliases are known. The label text
            // "Premium liability" still matches through its key PREMIUMLIABILITY.
            switch (Key(value))
            {
                case "PREMIUMLIABILITY": case "PREMIUMLIABILITIES": case "PL": case "PREMIUM":
                case "UNEXPIREDRISK": case "URR": case "UPR": case "PREMIUMS":
                    return PremiumLiability;
                case "CLAIMLIABILITIES": case "CL": case "RESERVE": case "RESERVES":
                case "CLAIMLIABILITY": case "CLAIMS": case "OUTSTANDINGCLAIMS":
                    return ClaimLiability;
                default: return string.Empty;
            }
        }

        /// <summary>
        /// Personal accident and health are also the lines NormalizeLine reaches from ACCIDENT,
        /// TRAVEL, MEDICAL and HOSPITAL.
        /// </summary>
        public static bool IsAccidentAndHealth(string line) =>
            line == LinePersonalAccident || line == LineHealth;

        public static string NormalizeLine(string value)
        {
            // Canonical line labels are tried first, and the aliases below are used only when that
            // lookup gives nothing.
            string normalised = NormalizeCategory(value, GeneralLines);
            if (normalised.Length > 0)
            {
                return normalised;
            }

            // Single words map to one line each. MARINE is marine hull, not cargo, and LIABILITY
            // is public liability. OTHERS is the non-liability others class, while the liability
            // others class needs OTHERLIABILITY or OTHERSLIABILITY.
            switch (Key(value))
            {
                case "PERSONALACCIDENT": case "PA": case "ACCIDENT": case "TRAVEL":
                    return LinePersonalAccident;
                case "HOSPITAL": case "HEALTH": case "MEDICAL":
                    return LineHealth;
                case "PROPERTY": case "FIRE": case "HOME": case "HOUSEHOLD": case "PROPERTYDAMAGE":
                    return LineProperty;
                case "GOODSINTRANSIT": case "CARGO": case "MARINECARGO":
                    return LineCargo;
                case "MOTOR": case "MOTORVEHICLE": case "CAR":
                    return LineMotor;
                case "WICA": case "EMPLOYERSLIABILITY": case "WORKINJURY":
                case "WORKMENSCOMPENSATION": case "WORKERSCOMPENSATION":
                    return LineEmployersLiability;
                case "SURETY": case "GUARANTEE": case "BONDS":
                    return LineSurety;
                case "ENGINEERING": case "CAREAR": case "CONSTRUCTION":
                    return LineEngineering;
                case "CREDIT": case "TRADECREDIT": case "CREDITRELATED":
                    return LineCredit;
                case "OTHERS": case "OTHER": case "OTHERSNONLIABILITY": case "OTHERNONLIABILITY":
                    return LineOthersNonLiability;
                case "MARINE": case "HULL": case "MARINEHULL":
                    return LineMarineHull;
                case "AVIATION": case "AIRCRAFT": case "AVIATIONHULL":
                    return LineAviationHull;
                case "PI": case "DO": case "DIRECTORSANDOFFICERS": case "PROFESSIONALINDEMNITY":
                    return LineProfessionalIndemnity;
                case "LIABILITY": case "GENERALLIABILITY": case "PRODUCTLIABILITY":
                case "PUBLICLIABILITY": case "PUBLICANDPRODUCTLIABILITY":
                    return LinePublicLiability;
                case "OTHERLIABILITY": case "OTHERSLIABILITY":
                    return LineOthersLiability;
                case "POLITICAL": case "POLITICALRISK":
                    return LinePoliticalRisk;
                case "MORTGAGE": case "MORTGAGEINSURANCE":
                    return LineMortgage;
                default: return string.Empty;
            }
        }

        public static string NormalizeRiskDomicile(string value)
        {
            switch (Key(value))
            {
                // OFFSHORE means outside Singapore here. A blank or unknown domicile gives an
                // empty string, which VolatilityCategory treats like Singapore for political risk.
                case "SINGAPORE": case "SG": case "SGP": case "INSINGAPORE": case "LOCAL": return DomicileSingapore;
                case "OUTSIDESINGAPORE": case "OUTSIDE": case "FOREIGN": case "OVERSEAS": case "OFFSHORE":
                    return DomicileOutside;
                default: return string.Empty;
            }
        }

        public static string VolatilityCategory(string line, bool offshore, string domicile)
        {
            // political risk: high if the risk is outside Singapore, low otherwise
            if (line == LinePoliticalRisk)
            {
                // Any domicile other than DomicileOutside, blank included, gives Low, whatever the
                // value of offshore.
                return domicile == DomicileOutside ? VolatilityHigh : VolatilityLow;
            }

            // Onshore, personal accident, health and property are Low and the seven lines listed
            // next are Medium. Every other line is High, including the liability lines, the hull
            // lines, mortgage and an unrecognised or blank line.
            if (!offshore)
            {
                switch (line)
                {
                    case LinePersonalAccident: case LineHealth: case LineProperty:
                        return VolatilityLow;
                    case LineSurety: case LineCargo: case LineMotor: case LineEmployersLiability:
                    case LineEngineering: case LineCredit: case LineOthersNonLiability:
                        return VolatilityMedium;
                    default:
                        return VolatilityHigh;
                }
            }
            // Offshore, only cargo, property, credit and engineering are Medium and everything
            // else is High. For example, property is Low onshore and Medium offshore, and motor is
            // Medium onshore and High offshore.
            return line == LineCargo || line == LineProperty || line == LineCredit || line == LineEngineering
                ? VolatilityMedium
                : VolatilityHigh;
        }

        /// <summary>
        /// A linear search on the trimmed key, ignoring case, so " padrate " finds PadRate. When
        /// nothing matches, FirstOrDefault gives the type's default. If keys were duplicated, the
        /// first entry listed would win.
        /// </summary>
        public static CanadaItemDefinition Item(string key) =>
            Items.FirstOrDefault(x => x.Key.Equals((key ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase));

        // === Action Columns ==========================================================
        public static IReadOnlyList<string> AssetColumnFields { get; } = new List<string>
        {
            "Category", "CreditQualityClass", "CounterpartyClass", "Duration", "Fund",
            "MaPortfolio", "CounterpartyType", "RelatedCorporation",
            "WithdrawableWithin6Months", "UnitReserveShare"
        };

        /// <summary>
        /// ReinsurerClass here is the per-row value; the ReinsurerClass item in Items covers, by
        /// its description, only the rows that have no value in this column.
        /// </summary>
        public static IReadOnlyList<string> LiabilityColumnFields { get; } = new List<string>
        {
            "Business", "Fund", "MaPortfolio", "Pad", "MatchingAdjustment",
            "IpEligible", "GroupBusiness", "SurrenderValue", "MorbidityRisk",
            "PremiumRatesGuaranteed", "ConversionOptionRisk",
            "MinimumConditionLiability", "Line", "Component",
            "UnexpiredRiskReserve", "UnearnedPremiumReserve",
            "RiskDomicile", "MaximumLossProvided",
            "GrossPremium12m", "GrossPremiumPrior12m",
            "GrossPolicyLiability", "ReinsurerClass"
        };

        /// <summary>
        /// Rows of other liabilities carry only a fund.
        /// </summary>
        public static IReadOnlyList<string> OtherLiabilityColumnFields { get; } = new List<string>
        {
            "Fund"
        };

        /// <summary>
        /// Trade rows share CounterpartyClass, Fund and MaPortfolio with the asset rows.
        /// </summary>
        public static IReadOnlyList<string> TradeColumnFields { get; } = new List<string>
        {
            "CounterpartyClass", "Collateral", "Fund",
            "MaPortfolio"
        };

        // === Model: company type, credit spread method and valuation basis =========
        public static IReadOnlyList<string> CompanyTypes { get; } = new List<string>
        {
            Life,
            General,
            Composite
        };

        public static IReadOnlyList<string> CreditSpreadMethods { get; } = new List<string>
        {
            SpreadMethodRevaluation,
            SpreadMethodDuration
        };

        public static IReadOnlyList<string> ValuationBases { get; } = new List<string>
        {
            BasisShared,
            BasisPrescribedCurve
        };

        /// <summary>
        /// NormalizeFund uses this list for its first lookup. The order is the onshore kinds, then
        /// the offshore kinds, then FundNone.
        /// </summary>
        public static IReadOnlyList<string> Funds { get; } = new List<string>
        {
            FundSifPar, FundSifNonPar, FundSifIlp, FundSifGeneral,
            FundOifPar, FundOifNonPar, FundOifIlp, FundOifGeneral, FundNone
        };

        /// <summary>
        /// Ends with AdjustedNone, whose text equals FundNone, so that one label appears in both
        /// Funds and AdjustedFunds.
        /// </summary>
        public static IReadOnlyList<string> AdjustedFunds { get; } = new List<string>
        {
            AdjustedSifPar, AdjustedOifPar, AdjustedSifOthers, AdjustedOifOthers, AdjustedNone
        };

        /// <summary>
        /// Long-term letters, then short-term classes, then Unrated: every non-empty value
        /// NormalizeClass can return with allowShortTerm.
        /// </summary>
        public static IReadOnlyList<string> CreditQualityClasses { get; } = new List<string>
        {
            "A", "B", "C", "D", "E", "F", "G", "A1", "B1", "C1", "D1", "E1", Unrated
        };

        /// <summary>
        /// The same set without short-term classes, which matches what NormalizeClass returns when
        /// allowShortTerm is false.
        /// </summary>
        public static IReadOnlyList<string> CounterpartyClasses { get; } = new List<string>
        {
            "A", "B", "C", "D", "E", "F", "G", Unrated
        };

        /// <summary>
        /// The order defines rank for ClassIndex, from A at 0 to G at 6.
        /// </summary>
        public static IReadOnlyList<string> LongTermClasses { get; } = new List<string>
        {
            "A", "B", "C", "D", "E", "F", "G"
        };

        public static IReadOnlyList<string> ShortTermClasses { get; } = new List<string>
        {
            "A1", "B1", "C1", "D1", "E1"
        };

        // the rating notches that map to a class
        private static readonly HashSet<string> RatingNotches = new HashSet<string>(StringComparer.Ordinal)
        {
            "AAA", "AA+", "AA", "AA-", "A+", "A", "A-", "BBB+", "BBB", "BBB-",
            "BB+", "BB", "BB-", "B+", "B", "B-", "CCC+", "CCC", "CCC-", "CC", "C", "D"
        };

        // === Lists ===================================================================
        public static IReadOnlyList<string> AssetCategories { get; } = new List<string>
        {
            CashInHand, BankDeposit, GovernmentDebt, StatutoryBoardDebt, PseDebt,
            CorporateDebt, InfrastructureDebt, SecuritisationDebtBased, SecuritisationNonDebtBased,
            NonStandard, Loan, PolicyLoan, EquitySingapore, EquityDeveloped, EquityOther,
            InfrastructureEquityDeveloped, InfrastructureEquityOther, CisLookThrough, CisNoLookThrough,
            Property, PropertyFund, ReinsurersShare, ReinsuranceRecoverable, OutstandingPremium,
            OverdueBalance, OtherReceivable, Deducted, Miscellaneous
        };

        public static IReadOnlyList<string> CounterpartyTypes { get; } = new List<string>
        {
            CounterpartyGovernment, CounterpartyApprovedFi, CounterpartyListed, CounterpartyUnlisted
        };

        public static IReadOnlyList<string> DevelopedMarkets { get; } = new List<string>
        {
            "Australia", "Austria", "Belgium", "Canada", "Denmark", "Finland", "France", "Germany",
            "Hong Kong SAR", "Ireland", "Israel", "Italy", "Japan", "Netherlands", "New Zealand",
            "Norway", "Portugal", "Singapore", "Spain", "Sweden", "Switzerland", "United Kingdom", "United States"
        };

        public static IReadOnlyList<string> DevelopedMarketCurrencies { get; } = new List<string>
        {
            "SGD", "USD", "EUR", "GBP", "JPY", "AUD", "CAD", "CHF", "DKK", "HKD", "ILS", "NOK", "NZD", "SEK"
        };

        public static IReadOnlyList<string> Businesses { get; } = new List<string>
        {
            BusinessLife, BusinessGeneral
        };

        public static IReadOnlyList<string> MorbidityRisks { get; } = new List<string>
        {
            MorbidityDisability, MorbidityDreadDisease, MorbidityOtherInsuredEvents
        };

        public static IReadOnlyList<string> Components { get; } = new List<string>
        {
            PremiumLiability, ClaimLiability
        };

        /// <summary>
        /// The order follows the onshore groups of VolatilityCategory: three Low lines, then seven
        /// Medium lines, then the rest, which are High except that political risk depends on
        /// domicile.
        /// </summary>
        public static IReadOnlyList<string> GeneralLines { get; } = new List<string>
        {
            LinePersonalAccident, LineHealth, LineProperty, LineCargo, LineMotor,
            LineEmployersLiability, LineSurety, LineEngineering, LineCredit, LineOthersNonLiability,
            LineMarineHull, LineAviationHull, LineProfessionalIndemnity, LinePublicLiability,
            LineOthersLiability, LinePoliticalRisk, LineMortgage
        };

        public static IReadOnlyList<string> RiskDomiciles { get; } = new List<string>
        {
            DomicileSingapore, DomicileOutside
        };

        /// <summary>
        /// The three values VolatilityCategory can return, lowest first.
        /// </summary>
        public static IReadOnlyList<string> VolatilityCategories { get; } = new List<string>
        {
            VolatilityLow, VolatilityMedium, VolatilityHigh
        };

        /// <summary>
        /// Each definition gives a key, a description and a text for the value used when the item
        /// is not supplied. IsRate is set on the three index returns, the illiquidity premium, the
        /// corporate debt weight, PadRate and ExpectedCar, which are rates, weights or ratios, and
        /// left off the amounts and class numbers. Item finds entries here by key.
        /// </summary>
        public static IReadOnlyList<CanadaItemDefinition> Items { get; } = new List<CanadaItemDefinition>
        {
            new CanadaItemDefinition(
                "StiYoyReturn",
                "Rolling simple monthly average year-on-year return of the Straits Times Index (Appendix 4Q): sets the counter-cyclical adjustment of equities listed in Singapore (Table 4D-IV).",
                "No adjustment (CCA 0%).",
                IsRate: true),
            new CanadaItemDefinition(
                "MxwoYoyReturn",
                "Rolling simple monthly average year-on-year return of the MSCI World Index (MXWO): sets the counter-cyclical adjustment of equities listed in other developed markets (Table 4D-IV).",
                "No adjustment (CCA 0%).",
                IsRate: true),
            new CanadaItemDefinition(
                "MxefYoyReturn",
                "Rolling simple monthly average year-on-year return of the MSCI Emerging Markets Index (MXEF): sets the counter-cyclical adjustment of other equities (Table 4D-IV).",
                "No adjustment (CCA 0%).",
                IsRate: true),
            new CanadaItemDefinition(
                "IlliquidityPremium",
                "Illiquidity premium for corporate debt securities (Appendix 3G paragraph 3), decimal.",
                "By the valuation date: 35 bp from 30 June 2024 (50, 65, 75 or 55 bp before).",
                IsRate: true),
            new CanadaItemDefinition(
                "IpCorporateDebtWeight",
                "Weight of corporate debt securities in the strategic asset allocation of the funds with eligible products (Appendix 3G paragraph 1; the fund-level IP is this weight × the IP).",
                "The share of corporate debt in each fund's assets (a model assumption: the actual allocation for the board-approved central allocation).",
                IsRate: true),
            new CanadaItemDefinition(
                "LifeInsuranceRiskRequirement",
                "C1 requirement of the life business when calculated outside the tool (replaces the modelled policy liability risk requirement; 4.2.3–4.2.28).",
                "Modelled from the insurance component projections."),
            new CanadaItemDefinition(
                "GeneralInsuranceRiskRequirement",
                "C1 requirement of the general business when calculated outside the tool (replaces the premium and claim liability risk requirements; 4.2.29–4.2.35).",
                "From the general business rows."),
            new CanadaItemDefinition(
                "PadRate",
                "Provision for adverse deviation as a share of the net best estimate, for the blocks without SGRBC_Pad (regulation 20(1); general business at 75% sufficiency).",
                "0 and a note (enter SGRBC_Pad).",
                IsRate: true),
            new CanadaItemDefinition(
                "ReinsurerClass",
                "Counterparty risk class of the reinsurers holding the ceded share of the Liabilities rows without SGRBC_ReinsurerClass: 1 (Class A) … 7 (Class G).",
                "Unrated (7.75%, 4.3.6.2(d))."),
            new CanadaItemDefinition(
                "ReinsuranceCollateral",
                "Risk-adjusted value of the collateral from reinsurance counterparties meeting Appendix 4F (reduces the reinsurance reduction, Appendix 5E paragraph 9(a)), reporting currency.",
                "0."),
            new CanadaItemDefinition(
                "OtherCounterpartyExposure",
                "Other exposures in the counterparty default risk not entered as Assets rows (letters of credit, guarantees, contingent liabilities, 4.3.6.1(f)–(g)), reporting currency.",
                "0."),
            new CanadaItemDefinition(
                "OtherCounterpartyClass",
                "Counterparty risk class of OtherCounterpartyExposure: 1 (Class A) … 7 (Class G).",
                "Unrated (7.75%)."),
            new CanadaItemDefinition(
                "ValuationAdjustment",
                "Policy liabilities and other Part V values less the shared valuation (signed; positive reduces Tier 1).",
                "0: the shared values plus the PAD are the regulatory values."),
            new CanadaItemDefinition(
                "AdditionalTier1Instruments",
                "Additional Tier 1 capital instruments meeting Appendix 5B, held outside the net assets (added to Tier 1; CET1 is Tier 1 less AT1, 5.6).",
                "0."),
            new CanadaItemDefinition(
                "Tier2Instruments",
                "Tier 2 capital instruments meeting Appendix 5C, held outside the net assets (insurers incorporated in Singapore, 5.5).",
                "0."),
            new CanadaItemDefinition(
                "DeferredTaxAssets",
                "Deferred tax assets that rely on future profitability (Appendix 5E paragraph 13(d)).",
                "0."),
            new CanadaItemDefinition(
                "IntangibleAssets",
                "Intangible assets including goodwill (Appendix 5E paragraph 13(e)).",
                "0."),
            new CanadaItemDefinition(
                "ChargedAssets",
                "Charged assets (Appendix 5E paragraph 13(c)).",
                "0."),
            new CanadaItemDefinition(
                "CreditEnhancementSecurities",
                "Securities in a multi-class issue below investment grade held as credit enhancement (Appendix 5E paragraph 13(f)).",
                "0."),
            new CanadaItemDefinition(
                "RelatedCorporationEquity",
                "Equity securities held in related corporations (Appendix 5E paragraph 13(j)).",
                "The Assets rows of category Deducted from financial resources that are flagged SGRBC_RelatedCorporation."),
            new CanadaItemDefinition(
                "ContingencyReserves",
                "Contingency reserves maintained under regulation 22A (Appendix 5E paragraph 13(g): the lower of 50% of them and 50% of the fund's C1 is added back).",
                "0."),
            new CanadaItemDefinition(
                "OtherFinancialResourceAdjustments",
                "Other financial resource adjustments (translation reserves, negative other reserves, items the Authority specifies; signed, positive reduces the financial resources).",
                "0."),
            new CanadaItemDefinition(
                "NonGuaranteedBenefitsAllowance",
                "Allowance for provision for non-guaranteed benefits of the participating funds (Appendix 5E B) when calculated outside the tool.",
                "From the participating blocks: the lower of the liability less the minimum condition liability and the non-guaranteed benefits plus their PAD."),
            new CanadaItemDefinition(
                "NegativeReserveAllowance",
                "Allowance for negative reserves (Appendix 5E C) when calculated outside the tool.",
                "From the life blocks with a negative liability after the C1 shocks."),
            new CanadaItemDefinition(
                "AssetConcentrationAdjustment",
                "Adjustment for asset concentration (Appendix 5E F) when calculated outside the tool.",
                "From the concentration limits of Tables 2-I and 2-II applied to the Assets rows."),
            new CanadaItemDefinition(
                "ExpectedTrr",
                "Optional: the total risk requirement from the filed return, to reconcile the result.",
                "No reconciliation."),
            new CanadaItemDefinition(
                "ExpectedFinancialResources",
                "Optional: the financial resources from the filed return.",
                "No reconciliation."),
            new CanadaItemDefinition(
                "ExpectedCar",
                "Optional: the capital adequacy ratio from the filed return or disclosure.",
                "No reconciliation.",
                IsRate: true),
        };
    }
}
