/*
 * Turns free-text entries from the SAM_ columns into canonical labels, maps those labels to flags,
 * line codes and credit quality steps, and lists the calibration items with their defaults. Each
 * Normalize method first tries an exact match against its canonical list through
 * NormalizeCategory. If that gives nothing, it falls back to an alias table keyed by Key, which
 * keeps only upper-cased letters and digits; an empty string means nothing was recognised. The
 * predicates and lookup helpers compare with ordinal equality against the constants, so they
 * expect values that have already been through the matching Normalize method. Credit ratings pass
 * through NormalizeStep and then StepFromRating, which picks a table from the agency text. The
 * static lists are initialised in declaration order, and NonLifeLines is built from
 * NonLifeLineCodes.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MimeNo.Models;

/// <summary>
/// The vocabulary of the South African solvency columns (prefix SAM_): insurer types,
/// valuation bases, credit quality steps, asset categories, life products, non-life lines,
/// provision components and own funds tiers, with the normalisation of free-text entries
/// and the catalogue of calibration items with their defaults.
/// </summary>
public static class SamItemCatalog
{
    /// <summary>
    /// Prefix of the column names. The ReinsurerCqs item's description names its column
    /// SAM_ReinsurerCqs, which is this prefix followed by a field name from the ColumnFields lists
    /// below.
    /// </summary>
    public const string ColumnPrefix = "SAM_";

    // Insurer types.
    public const string Life = "Life";
    /// <summary>
    /// The insurer type labels double as the entries of InsurerTypes. Life and NonLife share their
    /// text with BusinessLife and BusinessNonLife, so "Life" gives the same label under
    /// NormalizeInsurerType and NormalizeBusiness.
    /// </summary>
    public const string NonLife = "Non-life";
    /// <summary>
    /// The three reinsurer labels are the only values for which IsReinsurer returns true.
    /// </summary>
    public const string LifeReinsurer = "Life reinsurer";
    public const string NonLifeReinsurer = "Non-life reinsurer";
    public const string CompositeReinsurer = "Composite reinsurer";
    /// <summary>
    /// Valuation basis labels. NormalizeValuationBasis returns one of these two or an empty string.
    /// </summary>
    public const string BasisShared = "Shared valuation";
    public const string BasisPrescribedCurve = "Prescribed curve";
    /// <summary>
    /// Upper bound of the credit quality steps. NormalizeStep accepts a parsed number only in
    /// 1..StepCount, and StepDisplay shows anything outside that range as Unrated.
    /// </summary>
    public const int StepCount = 18;
    /// <summary>
    /// Display text for out-of-range steps. This covers both the -1 that NormalizeStep returns for
    /// explicitly unrated entries and the 0 it returns for unrecognised ones.
    /// </summary>
    public const string Unrated = "Unrated";

    // Asset categories.
    public const string CashAtBank = "Cash at a bank";
    /// <summary>
    /// Each asset label is also an entry of AssetCategories. The category predicates and
    /// EquityCategoryOf compare against these exact strings, so changing a label's text changes
    /// their results for data normalised under the old text.
    /// </summary>
    public const string Deposit = "Bank deposit";
    public const string GovernmentSa = "Government bond — South Africa";
    public const string GovernmentOther = "Government bond — other";
    public const string CorporateBond = "Corporate bond";
    public const string CoveredBond = "Covered bond";
    public const string Securitisation = "Securitisation";
    public const string InfrastructureDebt = "Infrastructure debt";
    public const string Loan = "Loan or mortgage";
    public const string PolicyLoan = "Policy loan";
    public const string EquityGlobal = "Equity — Global";
    public const string EquitySa = "Equity — SA";
    public const string EquityInfrastructure = "Equity — Infrastructure";
    public const string EquityOther = "Equity — Other";
    public const string Participation = "Insurance participation";
    public const string Cis = "Collective investment scheme";
    public const string Property = "Property";
    public const string ReinsuranceAsset = "Reinsurance asset";
    public const string ReinsuranceRecoverable = "Reinsurance recoverable";
    public const string IntermediaryReceivable = "Intermediary or policyholder receivable";
    public const string OtherReceivable = "Other receivable";
    public const string Intangible = "Intangible asset";
    public const string OtherAsset = "Other asset";

    /// <summary>
    /// Equity types returned by EquityCategoryOf. Their short texts differ from the asset category
    /// labels, e.g. SA versus "Equity — SA".
    /// </summary>
    public const string EquityTypeGlobal = "Global";
    public const string EquityTypeSa = "SA";
    public const string EquityTypeInfrastructure = "Infrastructure";
    public const string EquityTypeOther = "Other";

    // Liability dimensions.
    public const string BusinessLife = "Life";
    /// <summary>
    /// The business labels have the same text as the Life and NonLife insurer types.
    /// </summary>
    public const string BusinessNonLife = "Non-life";

    /// <summary>
    /// Life product labels. InvestmentCategory and IsDisabilityProduct compare against these exact
    /// strings.
    /// </summary>
    public const string ProductRisk = "Risk";
    public const string ProductFuneral = "Funeral";
    public const string ProductCreditLife = "Credit life";
    public const string ProductAnnuity = "Annuity";
    public const string ProductParticipating = "Participating";
    public const string ProductLinked = "Linked";
    public const string ProductMarketRelated = "Market-related";
    public const string ProductOtherInvestment = "Other investment";
    public const string ProductIncomeProtection = "Income protection";
    public const string ProductLumpSumDisability = "Lump-sum disability or dread disease";
    public const string ProductMedicalExpense = "Medical expense";

    // Non-life lines.
    public const string LineMotorPersonal = "Motor — Personal lines";
    /// <summary>
    /// Each line label is paired with its code in NonLifeLineCodes, and the order of that list also
    /// fixes the order of NonLifeLines.
    /// </summary>
    public const string LineMotorCommercial = "Motor — Commercial lines";
    public const string LinePropertyPersonal = "Property — Personal lines";
    public const string LinePropertyCommercial = "Property — Commercial lines";
    public const string LineAgricultureCrop = "Agriculture — Crop";
    public const string LineAgricultureEquipment = "Agriculture — Equipment";
    public const string LineAgricultureOther = "Agriculture — Other";
    public const string LineEngineeringLiability = "Engineering — Liability";
    public const string LineEngineeringOther = "Engineering — Other";
    public const string LineMarineProperty = "Marine — Property";
    public const string LineMarineLiability = "Marine — Liability";
    public const string LineAviationProperty = "Aviation — Property";
    public const string LineAviationLiability = "Aviation — Liability";
    public const string LineTransportProperty = "Transport — Property";
    public const string LineTransportLiability = "Transport — Liability";
    public const string LineRailProperty = "Rail — Property";
    public const string LineRailLiability = "Rail — Liability";
    public const string LineLegalExpense = "Legal expense";
    public const string LineLiabilityDo = "Liability — Directors and officers";
    public const string LineLiabilityEmployers = "Liability — Employers";
    public const string LineLiabilityFidelity = "Liability — Fidelity";
    public const string LineLiabilityProduct = "Liability — Product";
    public const string LineLiabilityProfessional = "Liability — Professional indemnity";
    public const string LineLiabilityPublic = "Liability — Public";
    public const string LineLiabilityOther = "Liability — Other";
    public const string LineConsumerCredit = "Consumer credit";
    public const string LineTradeCredit = "Trade credit";
    public const string LineGuarantees = "Guarantees";
    public const string LineAccidentHealth = "Accident and health";
    public const string LineTravel = "Travel";
    public const string LineMiscellaneousWarranty = "Miscellaneous — Warranty";
    public const string LineMiscellaneousPet = "Miscellaneous — Pet insurance";
    public const string LineMiscellaneousOther = "Miscellaneous — Other";
    public const string LineTerrorismMotor = "Terrorism — Motor";
    public const string LineTerrorismProperty = "Terrorism — Property";
    public const string LineTerrorismEngineering = "Terrorism — Engineering";
    public const string LineTerrorismOther = "Terrorism — Other";
    public const string LineReinsuranceProportional = "Reinsurance — Proportional";
    public const string LineReinsuranceNonProportional = "Reinsurance — Non-proportional";
    public const string LineReinsuranceNonProportionalAh = "Reinsurance — Non-proportional accident and health";
    public const string LineReinsuranceOther = "Reinsurance — Other risk mitigation";
    /// <summary>
    /// Provision components of a non-life row; these are the entries of Components.
    /// </summary>
    public const string PremiumProvision = "Premium provision";
    public const string ClaimsProvision = "Claims provision";

    // Own funds tiers of Other Liabilities rows.
    public const string Tier1 = "Tier 1";
    /// <summary>
    /// Own funds tier labels. NormalizeTier maps bare numbers and short forms such as T1R onto
    /// them.
    /// </summary>
    public const string Tier1Restricted = "Tier 1 restricted";
    public const string Tier2 = "Tier 2";
    public const string Tier3 = "Tier 3";

    /// <summary>
    /// Reduces text to a comparison key: null becomes empty, every character that is not a letter
    /// or digit is dropped, and the rest is upper-cased with the invariant culture. For example,
    /// "Non-life reinsurer" gives NONLIFEREINSURER and "Equity — SA" gives EQUITYSA, so spacing,
    /// hyphens, dashes and case never affect the alias tables. Signs such as + are dropped as well,
    /// which is why the rating tables are not matched on this key.
    /// </summary>
    private static string Key(string? value) => new string(
        (value ?? string.Empty).Where(char.IsLetterOrDigit).ToArray())
        .ToUpperInvariant();

    /// <summary>
    /// This exact-match step is shared by every Normalize method. Each caller treats a non-empty
    /// result as final and consults its own alias table only when the result is empty.
    /// </summary>
    public static string NormalizeCategory(string? value, IReadOnlyList<string> list)
        => CanadaItemCatalog.NormalizeCategory(value, list);

    public static string NormalizeInsurerType(string? value)
    {
        // The canonical list is tried first, so an exact label wins over any alias with the same
        // key.
        var exact = NormalizeCategory(value, InsurerTypes);
        if (exact.Length > 0)
        {
            return exact;
        }
        // LONGTERM and SHORTTERM forms map to life and non-life. A reinsurer type is reached only
        // when the key carries a reinsurer word, except plain COMPOSITE, which maps to the
        // composite reinsurer. An unknown key, including the empty key of null or blank text,
        // yields an empty string.
        return Key(value) switch
        {
            "LIFE" or "LIFEINSURER" or "LONGTERM" or "LONGTERMINSURER" => Life,
            "NONLIFE" or "GENERAL" or "NONLIFEINSURER" or "GENERALINSURER"
                or "SHORTTERM" or "SHORTTERMINSURER" => NonLife,
            "LIFEREINSURER" or "LONGTERMREINSURER" => LifeReinsurer,
            "NONLIFEREINSURER" or "GENERALREINSURER" or "SHORTTERMREINSURER" => NonLifeReinsurer,
            "COMPOSITE" or "COMPOSITEREINSURER" => CompositeReinsurer,
            _ => string.Empty
        };
    }

    /// <summary>
    /// The comparison is ordinal, so the type must already be normalised. Life, NonLife, an empty
    /// string and unnormalised text such as "life reinsurer" all give false.
    /// </summary>
    public static bool IsReinsurer(string type) =>
        type == LifeReinsurer || type == NonLifeReinsurer || type == CompositeReinsurer;

    public static string NormalizeValuationBasis(string? value)
    {
        var exact = NormalizeCategory(value, ValuationBases);
        if (exact.Length > 0)
        {
            return exact;
        }
        // Short forms such as SHARED and PRESCRIBED, and curve names written without spaces, are
        // accepted. Unknown text returns an empty string.
        return Key(value) switch
        {
            "SHARED" or "SHAREDVALUATION" or "SHAREDBESTESTIMATE" => BasisShared,
            "PRESCRIBEDCURVE" or "PRESCRIBED" or "PACURVE" or "PAGOVERNMENTBONDCURVE"
                or "GOVERNMENTBONDCURVE" or "SAMCURVE" => BasisPrescribedCurve,
            _ => string.Empty
        };
    }

    /// <summary>
    /// The credit quality step (1-18). Accepts a step number, a CQS-prefixed step, or a
    /// credit rating; returns -1 for an explicitly unrated entry and 0 when nothing is recognised.
    /// </summary>
    public static int NormalizeStep(string? value, string? agency = null)
    {
        // Blank or null input returns 0, the same result as text that no rule below recognises.
        var text = (value ?? string.Empty).Trim();
        if (text.Length == 0)
        {
            return 0;
        }
        // The key is used only for the unrated words and for the step-number test; the rating
        // tables receive the trimmed text instead.
        var key = Key(text);
        // These words are checked before any digit parsing, so "Not rated" (key NOTRATED) returns
        // -1 rather than reaching the rating tables.
        if (key == "UNRATED" || key == "NR" || key == "NOTRATED" || key == "NONE")
        {
            return -1; // explicitly unrated
        }
        // Collects the digits and the letters of the key wherever they occur. "CQS 5" gives digits
        // 5 and letters CQS, and "Step-12" gives 12 and STEP. "A1" gives letters A, so it fails
        // the prefix test and goes to the rating tables.
        var digits = new string(key.Where(char.IsDigit).ToArray());
        var letters = new string(key.Where(char.IsLetter).ToArray());
        // A number is accepted only with no letters or one of the three step prefixes, only when
        // it parses as an int, and only inside 1..StepCount. "0", "19" and a number too large for
        // int fall through to StepFromRating, which finds them in no table and returns 0.
        if (digits.Length > 0 && (letters.Length == 0 || letters == "CQS" || letters == "STEP"
            || letters == "CREDITQUALITYSTEP") && int.TryParse(digits, out var step)
            && step >= 1 && step <= StepCount)
        {
            return step;
        }
        // The trimmed text rather than the key is passed on, so rating signs survive. For example,
        // "BBB+" keys to BBB but reaches the tables as BBB+ and gives step 5.
        return StepFromRating(text, agency);
    }

    /// <summary>The credit-rating-to-CQS mapping (FSI 4.1 9.10–9.12).</summary>
    public static int StepFromRating(string? rating, string? agency = null)
    {
        // Only outer whitespace and inner spaces are removed here. Case is kept because the first
        // table tells mixed-case ratings such as Baa1 apart from upper-case ones.
        var full = (rating ?? string.Empty).Trim().Replace(" ", string.Empty);
        if (full.Length == 0)
        {
            return 0;
        }
        // The agency is reduced to its lowercase letters, so apostrophes, spaces and case do not
        // affect the substring checks below. A null agency gives an empty provider, which leads to
        // the general table at the end.
        var provider = new string((agency ?? string.Empty).ToLowerInvariant().Where(char.IsLetter).ToArray());
        // Mixed-case ratings are matched first, case-sensitively and whatever the agency. "Baa2"
        // returns 8 and "Aa3" returns 5. "AAA" in capitals skips this switch and is read by the
        // upper-case tables.
        switch (full)
        {
            case "Aaa":
            case "Aa1":
            case "Aa2":
                return 1;
            case "Aa3":
            case "A1":
            case "A2":
            case "A3":
                return 5;
            case "Baa1":
                return 7;
            case "Baa2":
                return 8;
            case "Baa3":
                return 9;
            case "Ba1":
            case "Ba2":
                return 10;
            case "Ba3":
            case "B1":
                return 12;
            case "B2":
            case "B3":
                return 14;
            case "Caa1":
                return 15;
            case "Caa2":
            case "Caa3":
                return 16;
            case "Ca":
                return 18;
        }
        // A bare C gets step 18 here only when the agency text contains this substring; otherwise
        // it goes on to the upper-case tables.
        if (provider.Contains("moody", StringComparison.Ordinal) && full == "C")
        {
            return 18;
        }
        var upper = full.ToUpperInvariant();
        // The test runs on the upper-cased text. Any rating containing (ZAF) or starting with ZA
        // in either case returns 0 before the tables, so such ratings count as unrecognised.
        if (upper.Contains("(ZAF)", StringComparison.Ordinal) || upper.StartsWith("ZA", StringComparison.Ordinal))
        {
            return 0;
        }
        // An agency containing this substring selects its own table. For example, "BBB" gives 5
        // here but 7 in the general table, and "AA" gives 3 here but 2 there.
        if (provider.Contains("fitch", StringComparison.Ordinal))
        {
            // Any rating not listed, including SD, returns 0 under this agency.
            return upper switch
            {
                "AAA" or "AA+" or "AA" => 3,
                "AA-" or "A+" or "A-" or "A" => 4,
                "BBB" or "BBB+" => 5,
                "BB+" or "BBB-" => 8,
                "BB" => 10,
                "BB-" => 12,
                "B+" or "B-" or "B" => 13,
                "CCC+" => 17,
                "CCC" or "CC" or "RD" or "CCC-" or "C" or "D" => 18,
                _ => 0
            };
        }
        // General table for every other agency, including none. For example, "BB-" with no agency
        // gives 11. RD is absent here and returns 0, while SD returns 18.
        return upper switch
        {
            "AAA" or "AA+" => 1,
            "AA-" or "AA" => 2,
            "A+" or "A-" or "A" => 4,
            "BBB+" => 5,
            "BBB" => 7,
            "BB+" or "BBB-" => 8,
            "BB" => 9,
            "BB-" => 11,
            "B+" => 13,
            "B" => 14,
            "B-" => 15,
            "CCC+" => 17,
            "CCC" or "CC" or "SD" or "CCC-" or "C" or "D" => 18,
            _ => 0
        };
    }

    /// <summary>
    /// Turns a step into display text: 7 gives "CQS 7", while 0, -1 and anything above StepCount
    /// give Unrated.
    /// </summary>
    public static string StepDisplay(int step) =>
        step < 1 || step > StepCount ? Unrated : $"CQS {step}";

    public static string NormalizeAssetCategory(string? value)
    {
        var exact = NormalizeCategory(value, AssetCategories);
        if (exact.Length > 0)
        {
            return exact;
        }
        // The aliases collapse common instrument names onto the categories, and some are broad.
        // BOND, CREDIT and NCD give Corporate bond; GOVERNMENT alone gives the non-South African
        // government category; INFRASTRUCTURE alone gives infrastructure equity rather than debt;
        // OTHER gives Other asset. An unknown key returns an empty string.
        return Key(value) switch
        {
            "CASH" or "CASHATBANK" or "CASHATABANK" or "BANKBALANCE" or "CURRENTACCOUNT" => CashAtBank,
            "BANKDEPOSIT" or "CALLDEPOSIT" or "DEPOSIT" or "FIXEDDEPOSIT" or "NOTICEDEPOSIT" => Deposit,
            "SAGB" or "GOVERNMENTSA" or "SAGOVERNMENT" or "RSAGOVERNMENT"
                or "GOVERNMENTBONDSA" or "GOVERNMENTBONDSOUTHAFRICA" => GovernmentSa,
            "GOVERNMENT" or "GOVERNMENTOTHER" or "SOVEREIGN" or "FOREIGNGOVERNMENT"
                or "GOVERNMENTBONDOTHER" => GovernmentOther,
            "BOND" or "MONEYMARKET" or "CORPORATEBOND" or "COMMERCIALPAPER" or "CORPORATE" or "CREDIT"
                or "NCD" => CorporateBond,
            "COVEREDBOND" or "COVERED" => CoveredBond,
            "CMBS" or "RMBS" or "SECURITISATION" or "SECURITIZATION" or "ABS"
                or "CLO" => Securitisation,
            "INFRASTRUCTUREDEBT" or "QUALIFYINGINFRASTRUCTUREDEBT" => InfrastructureDebt,
            "LOAN" or "LOANORMORTGAGE" or "MORTGAGELOAN" or "MORTGAGE" => Loan,
            "POLICYLOAN" or "POLICYHOLDERLOAN" => PolicyLoan,
            "EQUITYGLOBAL" or "GLOBALEQUITY" or "DEVELOPEDEQUITY" => EquityGlobal,
            "LOCALEQUITY" or "JSEEQUITY" or "EQUITYSA" or "SAEQUITY" => EquitySa,
            "INFRASTRUCTURE" or "EQUITYINFRASTRUCTURE" or "INFRASTRUCTUREEQUITY" => EquityInfrastructure,
            "OTHEREQUITY" or "EQUITYOTHER" or "UNLISTEDEQUITY" or "EMERGINGEQUITY"
                or "PRIVATEEQUITY" or "HEDGEFUND" or "COMMODITY" => EquityOther,
            "SUBSIDIARY" or "PARTICIPATION" or "INSURANCESUBSIDIARY"
                or "INSURANCEPARTICIPATION" => Participation,
            "FUND" or "UNITTRUST" or "CIS" or "COLLECTIVEINVESTMENTSCHEME" => Cis,
            "REIT" or "REALESTATE" or "PROPERTY" => Property,
            "REINSURANCEASSET" or "REINSURANCESHARE" or "REINSURERSSHARE" => ReinsuranceAsset,
            "RECOVERABLE" or "REINSURANCERECOVERABLE" => ReinsuranceRecoverable,
            "BROKERRECEIVABLE" or "PREMIUMRECEIVABLE" or "INTERMEDIARYRECEIVABLE" or "POLICYHOLDERRECEIVABLE"
                or "INTERMEDIARYORPOLICYHOLDERRECEIVABLE" => IntermediaryReceivable,
            "RECEIVABLE" or "OTHERRECEIVABLE" or "DEBTOR" => OtherReceivable,
            "INTANGIBLE" or "INTANGIBLEASSET" or "GOODWILL" => Intangible,
            "MISC" or "OTHERASSET" or "OTHER" => OtherAsset,
            _ => string.Empty
        };
    }

    /// <summary>
    /// This is a membership test on normalised categories. Cash at a bank, bank deposits and policy
    /// loans are not in this set.
    /// </summary>
    public static bool IsInterestBearing(string c) => c is GovernmentSa or GovernmentOther
        or CorporateBond or Securitisation or CoveredBond or InfrastructureDebt or Loan;

    /// <summary>
    /// Covers the four equity categories only. A collective investment scheme is not included,
    /// although EquityCategoryOf maps it to the Other equity type.
    /// </summary>
    public static bool IsEquity(string c) => c is EquityGlobal or EquitySa
        or EquityInfrastructure or EquityOther;

    /// <summary>
    /// Type 1 covers the two reinsurance categories; every other label, including an empty one,
    /// gives false.
    /// </summary>
    public static bool IsType1(string c) => c is ReinsuranceAsset or ReinsuranceRecoverable;

    /// <summary>
    /// Type 2 covers the two receivable categories, whether or not they are past due.
    /// </summary>
    public static bool IsType2(string c) => c is IntermediaryReceivable or OtherReceivable;

    /// <summary>
    /// Both conditions are needed: a null or false pastDue gives false, and so does a past-due
    /// Other receivable. Only a past-due intermediary or policyholder receivable returns true.
    /// </summary>
    public static bool PastDueApplies(string category, bool? pastDue) =>
        pastDue == true && category == IntermediaryReceivable;

    /// <summary>
    /// Cash at a bank alone is type 3; a bank deposit is not.
    /// </summary>
    public static bool IsType3(string c) => c == CashAtBank;

    /// <summary>
    /// A collective investment scheme joins the Other type. Every non-equity category, including an
    /// empty string, gives an empty string.
    /// </summary>
    public static string EquityCategoryOf(string c) => c switch
    {
        EquityGlobal => EquityTypeGlobal,
        EquitySa => EquityTypeSa,
        EquityInfrastructure => EquityTypeInfrastructure,
        EquityOther or Cis => EquityTypeOther,
        _ => string.Empty
    };

    public static string NormalizeBusiness(string? value)
    {
        var exact = NormalizeCategory(value, Businesses);
        if (exact.Length > 0)
        {
            return exact;
        }
        // LONGTERM and SHORTTERM forms and PROPERTYCASUALTY are accepted; anything else returns an
        // empty string.
        return Key(value) switch
        {
            "LIFE" or "LONGTERM" or "LIFEINSURANCE" => BusinessLife,
            "NONLIFE" or "GENERAL" or "SHORTTERM" or "NONLIFEINSURANCE"
                or "PROPERTYCASUALTY" => BusinessNonLife,
            _ => string.Empty
        };
    }

    public static string NormalizeProduct(string? value)
    {
        var exact = NormalizeCategory(value, LifeProducts);
        if (exact.Length > 0)
        {
            return exact;
        }
        // Maps common product names onto the eleven products. For example, WHOLELIFE and GROUPLIFE
        // go to Risk, RETRENCHMENT to Credit life, DPF to Participating and GAPCOVER to Medical
        // expense. DISABILITY alone maps to the lump-sum product, not to income protection.
        return Key(value) switch
        {
            "RISK" or "TERM" or "PROTECTION" or "WHOLELIFE" or "LIFECOVER"
                or "GROUPLIFE" => ProductRisk,
            "ASSISTANCE" or "FUNERAL" => ProductFuneral,
            "CREDITLIFE" or "RETRENCHMENT" or "CREDITPROTECTION" => ProductCreditLife,
            "ANNUITY" or "LIFEANNUITY" or "PAYOUTANNUITY" or "LIVINGANNUITY" => ProductAnnuity,
            "WITHPROFITS" or "PARTICIPATING" or "SMOOTHEDBONUS" or "DPF" => ProductParticipating,
            "UNITLINKED" or "INVESTMENTLINKED" or "LINKED" => ProductLinked,
            "MARKETLINKED" or "MARKETRELATED" => ProductMarketRelated,
            "OTHERINVESTMENT" or "GUARANTEEDINVESTMENT" or "GUARANTEEDENDOWMENT" => ProductOtherInvestment,
            "INCOMEPROTECTION" or "DISABILITYINCOME" or "IP" => ProductIncomeProtection,
            "DISABILITY" or "DREADDISEASE" or "CRITICALILLNESS" or "LUMPSUMDISABILITY" => ProductLumpSumDisability,
            "MEDICAL" or "HOSPITALCASH" or "HEALTH" or "MEDICALEXPENSE" or "GAPCOVER" => ProductMedicalExpense,
            _ => string.Empty
        };
    }

    /// <summary>The investment-category number of a life product (0 when it is none).</summary>
    public static int InvestmentCategory(string product) => product switch
    {
        ProductLinked => 1,
        ProductMarketRelated => 2,
        ProductOtherInvestment => 3,
        _ => 0
    };

    /// <summary>
    /// Covers the three disability-type products; Risk, Funeral and Credit life are not among them.
    /// </summary>
    public static bool IsDisabilityProduct(string product) => product is ProductIncomeProtection
        or ProductLumpSumDisability or ProductMedicalExpense;

    public static string LineCode(string line)
    {
        // Proportional reinsurance is answered with "2b" before the table lookup, so its table
        // code "18a/18d" is never returned by this method.
        if (line == LineReinsuranceProportional)
        {
            return "2b";
        }
        // For a line not in the table, FirstOrDefault yields the default tuple, whose Code is
        // null, and the ?? then gives "16iii". So LineTravel gives "15", while an empty or
        // unnormalised line gives "16iii".
        return NonLifeLineCodes.FirstOrDefault(x => x.Line == line).Code ?? "16iii";
    }

    /// <summary>
    /// A main line of business named without its sub-line resolves to the sub-line used
    /// for it by default.
    /// </summary>
    public static string LineWithoutSubLine(string? value) => Key(value) switch
    {
        "MOTOR" or "VEHICLE" => LineMotorCommercial,
        "PROPERTY" or "FIRE" => LinePropertyCommercial,
        "FARMING" or "AGRICULTURE" => LineAgricultureOther,
        "ENGINEERING" => LineEngineeringOther,
        "CASUALTY" or "LIABILITY" => LineLiabilityDo,
        "MARINE" => LineMarineProperty,
        "AVIATION" => LineAviationProperty,
        "TRANSPORT" => LineTransportProperty,
        "RAIL" => LineRailProperty,
        "MISC" or "MISCELLANEOUS" => LineMiscellaneousOther,
        "TERRORISM" => LineTerrorismOther,
        _ => string.Empty
    };

    public static string NormalizeLine(string? value)
    {
        var exact = NormalizeCategory(value, NonLifeLines);
        if (exact.Length > 0)
        {
            return exact;
        }
        // Bare main-line names are resolved before the alias table. So "Property" and "Fire" give
        // the commercial property sub-line, and "Liability" gives directors and officers.
        var subLine = LineWithoutSubLine(value);
        if (subLine.Length > 0)
        {
            return subLine;
        }
        // Line codes are accepted without separators, since Key turns "10 iii" and "10iii" alike
        // into 10III. Both halves of a reinsurance code, such as 18A and 18D, map to the same
        // line. CREDIT alone gives Trade credit here, unlike the asset aliases, where it gives
        // Corporate bond. The non-proportional accident and health line has no numeric code alias.
        return Key(value) switch
        {
            "1A" or "MOTORPERSONAL" or "PERSONALMOTOR" or "MOTORPERSONALLINES" => LineMotorPersonal,
            "1B" or "MOTORCOMMERCIAL" or "COMMERCIALMOTOR" or "MOTORCOMMERCIALLINES"
                or "FLEET" => LineMotorCommercial,
            "2A" or "PROPERTYPERSONAL" or "PERSONALPROPERTY" or "PROPERTYPERSONALLINES"
                or "HOUSEHOLD" or "HOMEOWNERS" or "BUILDINGSANDCONTENTS" => LinePropertyPersonal,
            "2B" or "PROPERTYCOMMERCIAL" or "COMMERCIALPROPERTY" or "PROPERTYCOMMERCIALLINES" => LinePropertyCommercial,
            "3I" or "CROP" or "AGRICULTURECROP" => LineAgricultureCrop,
            "3II" or "AGRICULTUREEQUIPMENT" => LineAgricultureEquipment,
            "3III" or "AGRICULTUREOTHER" or "LIVESTOCK" => LineAgricultureOther,
            "4I" or "ENGINEERINGLIABILITY" => LineEngineeringLiability,
            "4II" or "ENGINEERINGOTHER" => LineEngineeringOther,
            "5I" or "MARINEPROPERTY" or "MARINEHULL" or "HULL" => LineMarineProperty,
            "5II" or "MARINELIABILITY" => LineMarineLiability,
            "6I" or "AVIATIONPROPERTY" => LineAviationProperty,
            "6II" or "AVIATIONLIABILITY" => LineAviationLiability,
            "7I" or "TRANSPORTPROPERTY" or "GOODSINTRANSIT" or "CARGO" => LineTransportProperty,
            "7II" or "TRANSPORTLIABILITY" => LineTransportLiability,
            "8I" or "RAILPROPERTY" => LineRailProperty,
            "8II" or "RAILLIABILITY" => LineRailLiability,
            "9" or "LEGALEXPENSE" or "LEGAL" => LineLegalExpense,
            "10I" or "DO" or "DIRECTORSANDOFFICERS" or "LIABILITYDO" => LineLiabilityDo,
            "10II" or "EMPLOYERS" or "EMPLOYERSLIABILITY" or "LIABILITYEMPLOYERS" => LineLiabilityEmployers,
            "10III" or "FIDELITY" or "FIDELITYGUARANTEE" or "LIABILITYFIDELITY" => LineLiabilityFidelity,
            "10IV" or "PRODUCT" or "PRODUCTLIABILITY" or "LIABILITYPRODUCT" => LineLiabilityProduct,
            "10V" or "PI" or "PROFESSIONALINDEMNITY" or "LIABILITYPROFESSIONALINDEMNITY" => LineLiabilityProfessional,
            "10VI" or "PUBLIC" or "PUBLICLIABILITY" or "LIABILITYPUBLIC"
                or "GENERALLIABILITY" => LineLiabilityPublic,
            "10VII" or "LIABILITYOTHER" or "OTHERLIABILITY" => LineLiabilityOther,
            "11" or "CONSUMERCREDIT" => LineConsumerCredit,
            "12" or "TRADECREDIT" or "CREDIT" => LineTradeCredit,
            "13" or "GUARANTEES" or "GUARANTEE" or "SURETYSHIP" => LineGuarantees,
            "14" or "ACCIDENTANDHEALTH" or "AH" or "PERSONALACCIDENT" or "ACCIDENT" => LineAccidentHealth,
            "15" or "TRAVEL" => LineTravel,
            "16I" or "WARRANTY" or "MOTORWARRANTY" or "MISCELLANEOUSWARRANTY" => LineMiscellaneousWarranty,
            "16II" or "PET" or "PETINSURANCE" or "MISCELLANEOUSPET" => LineMiscellaneousPet,
            "16III" or "MISCELLANEOUSOTHER" => LineMiscellaneousOther,
            "17I" or "TERRORISMMOTOR" => LineTerrorismMotor,
            "17II" or "TERRORISMPROPERTY" or "SASRIA" => LineTerrorismProperty,
            "17III" or "TERRORISMENGINEERING" => LineTerrorismEngineering,
            "17IV" or "TERRORISMOTHER" => LineTerrorismOther,
            "18A" or "18D" or "PROPORTIONALREINSURANCE" or "REINSURANCEPROPORTIONAL" or "QUOTASHARE" =>
                LineReinsuranceProportional,
            "18B" or "18E" or "NONPROPORTIONALREINSURANCE" or "REINSURANCENONPROPORTIONAL" or "XL"
                or "EXCESSOFLOSS" => LineReinsuranceNonProportional,
            "NONPROPORTIONALREINSURANCEACCIDENTANDHEALTH" or "REINSURANCENONPROPORTIONALACCIDENTANDHEALTH"
                or "NONPROPORTIONALAH" => LineReinsuranceNonProportionalAh,
            "18C" or "18F" or "OTHERRISKMITIGATION" or "REINSURANCEOTHERRISKMITIGATION" or "REINSURANCEOTHER" =>
                LineReinsuranceOther,
            _ => string.Empty
        };
    }

    /// <summary>The lines that take the Method 2 calculation only.</summary>
    public static bool Method2Only(string line) => line is LineMiscellaneousWarranty or LineMiscellaneousPet
        or LineMiscellaneousOther or LineAgricultureEquipment or LineAgricultureOther
        or LineReinsuranceNonProportionalAh or LineReinsuranceOther;

    /// <summary>The lines without a catastrophe event.</summary>
    public static bool NoCatastropheEvent(string line) => line is LineAgricultureCrop or LineLegalExpense or LineTravel;

    /// <summary>The lines whose Div_j is held at 1.</summary>
    public static bool DivMustBeOne(string line) => line is LineConsumerCredit or LineTradeCredit
        or LineGuarantees or LineReinsuranceNonProportional or LineReinsuranceNonProportionalAh;

    public static string NormalizeComponent(string? value)
    {
        var exact = NormalizeCategory(value, Components);
        if (exact.Length > 0)
        {
            return exact;
        }
        // UPR and UNEARNED map to the premium provision, while OCR, PCO, IBNR and claim words map
        // to the claims provision. Unknown text gives an empty string.
        return Key(value) switch
        {
            "PREMIUM" or "PREMIUMPROVISION" or "PREMIUMLIABILITY" or "PREMIUMPROVISIONS"
                or "UNEARNED" or "UPR" => PremiumProvision,
            "OUTSTANDINGCLAIMS" or "OCR" or "PCO" or "CLAIMS" or "CLAIM" or "CLAIMSPROVISION"
                or "IBNR" or "CLAIMLIABILITY" => ClaimsProvision,
            _ => string.Empty
        };
    }

    public static string NormalizeTier(string? value)
    {
        var exact = NormalizeCategory(value, OwnFundsTiers);
        if (exact.Length > 0)
        {
            return exact;
        }
        // A bare digit 1, 2 or 3 names its tier, and 1R or T1R names the restricted tier.
        // OTHERPAIDINCAPITAL also maps to Tier 1 restricted, the tier described by the
        // Tier1RestrictedCapital item. Unknown text gives an empty string.
        return Key(value) switch
        {
            "T1" or "TIER1" or "TIER1UNRESTRICTED" or "1" => Tier1,
            "1R" or "T1R" or "TIER1RESTRICTED" or "RESTRICTEDTIER1" or "OTHERPAIDINCAPITAL" =>
                Tier1Restricted,
            "T2" or "TIER2" or "2" => Tier2,
            "T3" or "TIER3" or "3" => Tier3,
            _ => string.Empty
        };
    }

    // ----- The calibration items ------------------------------------------------------
    // Each definition: key, description, default, and whether it is a value entry.

    public static CanadaItemDefinition? Item(string key) => Items.FirstOrDefault(x =>
        x.Key.Equals((key ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Field names of the asset rows. CreditQualityStep entries are read through NormalizeStep, so
    /// they may hold a step number, a CQS-prefixed step or a rating.
    /// </summary>
    public static IReadOnlyList<string> AssetColumnFields { get; } = new[]
    {
        "Category", "CreditQualityStep", "Duration", "SpreadShock", "Counterparty",
        "PastDue", "Collateral", "PolicyholderShare", "InflationLinked"
    };

    /// <summary>
    /// Field names of the liability rows. The ReinsurerCqs field here pairs with the ReinsurerCqs
    /// calibration item, whose description says the item covers rows without this column.
    /// </summary>
    public static IReadOnlyList<string> LiabilityColumnFields { get; } = new[]
    {
        "Business", "Product", "GroupBusiness", "SurrenderValue", "IpEligible",
        "InflationLinked", "CapitalAtRisk", "AnnualDecrementRate", "Expenses12m",
        "AssetsUnderManagement", "EarnedPremium12m", "EarnedPremiumPrior12m", "Line",
        "Component", "NetPremiumNext12m", "NetPremiumLast12m", "FuturePremiumExisting",
        "FuturePremiumFuture", "CatMethod2Premium", "ReinsurerCqs"
    };

    /// <summary>
    /// Other Liabilities rows carry only a tier. The Tier1RestrictedCapital item's default text
    /// says rows with this field add to it.
    /// </summary>
    public static IReadOnlyList<string> OtherLiabilityColumnFields { get; } = new[] { "OwnFundsTier" };

    /// <summary>
    /// Trade rows use two of the asset field names, with the same meaning.
    /// </summary>
    public static IReadOnlyList<string> TradeColumnFields { get; } =
        new[] { "CreditQualityStep", "Collateral" };

    /// <summary>
    /// Candidates for the exact-match step of NormalizeInsurerType. A new insurer type needs an
    /// entry here for NormalizeCategory to see it.
    /// </summary>
    public static IReadOnlyList<string> InsurerTypes { get; } = new[]
    { Life, NonLife, LifeReinsurer, NonLifeReinsurer, CompositeReinsurer };

    /// <summary>
    /// Candidates for the exact-match step of NormalizeValuationBasis.
    /// </summary>
    public static IReadOnlyList<string> ValuationBases { get; } = new[] { BasisShared, BasisPrescribedCurve };

    /// <summary>The asset categories.</summary>
    public static IReadOnlyList<string> AssetCategories { get; } = new[]
    {
        CashAtBank, Deposit, GovernmentSa, GovernmentOther, CorporateBond, CoveredBond,
        Securitisation, InfrastructureDebt, Loan, PolicyLoan, EquityGlobal, EquitySa,
        EquityInfrastructure, EquityOther, Participation, Cis, Property,
        ReinsuranceAsset, ReinsuranceRecoverable, IntermediaryReceivable, OtherReceivable,
        Intangible, OtherAsset
    };

    /// <summary>The equity types ("Other" covers Other equities and collective investment schemes).</summary>
    public static IReadOnlyList<string> EquityTypes { get; } = new[]
    { EquityTypeGlobal, EquityTypeSa, EquityTypeInfrastructure, EquityTypeOther };

    /// <summary>The currencies of the OECD countries and EEA member states.</summary>
    public static IReadOnlyList<string> OecdEeaCurrencies { get; } = new[]
    {
        "USD", "EUR", "GBP", "JPY", "CHF", "CAD", "AUD", "NZD", "SEK", "NOK", "DKK", "ISK",
        "PLN", "CZK", "HUF", "ILS", "KRW", "MXN", "CLP", "COP", "TRY", "CRC", "RON", "BGN"
    };

    /// <summary>
    /// Candidates for the exact-match step of NormalizeBusiness.
    /// </summary>
    public static IReadOnlyList<string> Businesses { get; } = new[] { BusinessLife, BusinessNonLife };

    /// <summary>
    /// Candidates for the exact-match step of NormalizeProduct; the order follows the product
    /// constants.
    /// </summary>
    public static IReadOnlyList<string> LifeProducts { get; } = new[]
    {
        ProductRisk, ProductFuneral, ProductCreditLife, ProductAnnuity, ProductParticipating,
        ProductLinked, ProductMarketRelated, ProductOtherInvestment, ProductIncomeProtection,
        ProductLumpSumDisability, ProductMedicalExpense
    };

    /// <summary>
    /// Line labels with their codes. The codes are lowercase here while NormalizeLine matches
    /// upper-case keys, so "3ii" and "3II" resolve alike. Two reinsurance lines share "18b/18e", so
    /// a code does not identify a line uniquely.
    /// </summary>
    public static IReadOnlyList<(string Line, string Code)> NonLifeLineCodes { get; } = new[]
    {
        (LineMotorPersonal, "1a"), (LineMotorCommercial, "1b"), (LinePropertyPersonal, "2a"),
        (LinePropertyCommercial, "2b"), (LineAgricultureCrop, "3i"), (LineAgricultureEquipment, "3ii"),
        (LineAgricultureOther, "3iii"), (LineEngineeringLiability, "4i"), (LineEngineeringOther, "4ii"),
        (LineMarineProperty, "5i"), (LineMarineLiability, "5ii"), (LineAviationProperty, "6i"),
        (LineAviationLiability, "6ii"), (LineTransportProperty, "7i"), (LineTransportLiability, "7ii"),
        (LineRailProperty, "8i"), (LineRailLiability, "8ii"), (LineLegalExpense, "9"),
        (LineLiabilityDo, "10i"), (LineLiabilityEmployers, "10ii"), (LineLiabilityFidelity, "10iii"),
        (LineLiabilityProduct, "10iv"), (LineLiabilityProfessional, "10v"),
        (LineLiabilityPublic, "10vi"), (LineLiabilityOther, "10vii"), (LineConsumerCredit, "11"),
        (LineTradeCredit, "12"), (LineGuarantees, "13"), (LineAccidentHealth, "14"), (LineTravel, "15"),
        (LineMiscellaneousWarranty, "16i"), (LineMiscellaneousPet, "16ii"),
        (LineMiscellaneousOther, "16iii"), (LineTerrorismMotor, "17i"), (LineTerrorismProperty, "17ii"),
        (LineTerrorismEngineering, "17iii"), (LineTerrorismOther, "17iv"),
        (LineReinsuranceProportional, "18a/18d"), (LineReinsuranceNonProportional, "18b/18e"),
        (LineReinsuranceNonProportionalAh, "18b/18e"), (LineReinsuranceOther, "18c/18f")
    };

    /// <summary>
    /// Built from NonLifeLineCodes in the same order. Static initialisers run in textual order, so
    /// this property must stay below NonLifeLineCodes. Declared above it, the Select would run on a
    /// null list and the type initialiser would throw.
    /// </summary>
    public static IReadOnlyList<string> NonLifeLines { get; } = NonLifeLineCodes.Select(x => x.Line).ToList();

    /// <summary>
    /// Candidates for the exact-match step of NormalizeComponent.
    /// </summary>
    public static IReadOnlyList<string> Components { get; } = new[] { PremiumProvision, ClaimsProvision };

    /// <summary>
    /// Candidates for the exact-match step of NormalizeTier, in tier order.
    /// </summary>
    public static IReadOnlyList<string> OwnFundsTiers { get; } = new[] { Tier1, Tier1Restricted, Tier2, Tier3 };

    /// <summary>
    /// Each definition holds the key, the description and the default text, and IsRate marks items
    /// entered as decimals, such as the tax rate. Item searches this list with a trimmed,
    /// case-insensitive key and treats a null key as empty, so an unknown or null key returns null.
    /// Keys must stay unique, because only the first match is returned.
    /// </summary>
    public static IReadOnlyList<CanadaItemDefinition> Items { get; } = new[]
    {
        new CanadaItemDefinition(
            "SymmetricAdjustmentGlobal",
            "Symmetric adjustment of the Global equity shock (FSI 4.1 6.12), decimal between −10% and +10%.",
            "From MsciWorldCurrent and MsciWorldAverage, else 0.",
            IsRate: true),
        new CanadaItemDefinition(
            "SymmetricAdjustmentSa",
            "Symmetric adjustment of the SA and Other equity shocks (FSI 4.1 6.12), decimal between −10% and +10%; Infrastructure takes 77% of it.",
            "From JseAllShareCurrent and JseAllShareAverage, else 0.",
            IsRate: true),
        new CanadaItemDefinition(
            "MsciWorldCurrent",
            "MSCI World price index at the valuation date (CI of the Global category).",
            "No index: the Global adjustment is SymmetricAdjustmentGlobal or 0."),
        new CanadaItemDefinition(
            "MsciWorldAverage",
            "Three-year average of the month-end MSCI World index (AI of the Global category).",
            "As MsciWorldCurrent."),
        new CanadaItemDefinition(
            "JseAllShareCurrent",
            "FTSE/JSE All Share index at the valuation date (CI of the SA and Other categories).",
            "No index: the SA adjustment is SymmetricAdjustmentSa or 0."),
        new CanadaItemDefinition(
            "JseAllShareAverage",
            "Three-year average of the month-end FTSE/JSE All Share index (AI of the SA and Other categories).",
            "As JseAllShareCurrent."),
        new CanadaItemDefinition(
            "IlliquidityPremium",
            "Illiquidity premium in the discount rate of the eligible annuities (FSI 2.2 13.7–13.8: 50% of the spread on the matching assets, at most 50 bp), decimal.",
            "0: no illiquidity premium.",
            IsRate: true),
        new CanadaItemDefinition(
            "ExpectedInflation",
            "Expected inflation to derive the real curve from the nominal curve when no SAM Real curve is supplied, decimal.",
            "4.5% (the midpoint of the 3%–6% target range the PA curve's ultimate forward rate uses).",
            IsRate: true),
        new CanadaItemDefinition(
            "InterestVolatilityRisk",
            "Interest rate volatility risk (FSI 4.1 5.17–5.18: swaption implied volatilities + 0.1 / √t), calculated outside the tool.",
            "0 (no options on interest rates)."),
        new CanadaItemDefinition(
            "EquityVolatilityRisk",
            "Equity volatility risk (FSI 4.1 6.17: implied volatilities + 15 points, + 0.15 / √(t − 2) beyond three years), calculated outside the tool.",
            "0 (no options on equities)."),
        new CanadaItemDefinition(
            "CreditDerivativeSpreadRisk",
            "Spread risk of credit derivatives (FSI 4.1 9.14: the higher of the widening of Attachment 4 Part E and the relative narrowing), calculated outside the tool.",
            "0."),
        new CanadaItemDefinition(
            "AdjustmentSes",
            "Adj_SES (FSI 4.1 4.7 and Attachment 2): the adjustment for the double-counting of the loss-absorbing capacity of technical provisions under the single equivalent stress, Σ max(0, −(BEL_base − BEL_min − SES_delta_BEL)) over the funds with discretionary participation, added to the market risk; calculated outside the tool.",
            "0: no adjustment."),
        new CanadaItemDefinition(
            "FutureDiscretionaryBenefits",
            "Future discretionary benefits in the best estimate (C.1.2 of the life MCR, FSI 3 section 7).",
            "The modelled present value of the discretionary benefits of the participating blocks."),
        new CanadaItemDefinition(
            "LowestSaBankCqs",
            "Credit quality step of the lowest-rated South African bank: an unrated bank exposure takes one step below it (FSI 4.1 section 9).",
            "Unrated exposures take step 18 less the collateral."),
        new CanadaItemDefinition(
            "ReinsurerCqs",
            "Credit quality step of the reinsurers holding the ceded share of the Liabilities rows without SAM_ReinsurerCqs (1 … 18).",
            "The ceded share is not in the type 1 default risk (enter it on Reinsurance asset rows)."),
        new CanadaItemDefinition(
            "LifeUnderwritingRisk",
            "Life underwriting risk capital requirement (FSI 4.2) calculated outside the tool: replaces the modelled amount.",
            "Modelled from the insurance component projections and the simplified calculations."),
        new CanadaItemDefinition(
            "NonLifeUnderwritingRisk",
            "Non-life underwriting risk capital requirement (FSI 4.3) calculated outside the tool: replaces the modelled amount.",
            "Modelled from the non-life lines."),
        new CanadaItemDefinition(
            "NonLifeLapseRisk",
            "Non-life lapse risk (FSI 4.3 6.3: 40% of the in-force policies and 40% fewer future policies), calculated outside the tool.",
            "0."),
        new CanadaItemDefinition(
            "CatastropheMethod1",
            "Catastrophe risk under Method 1 (FSI 4.3 7.11: natural catastrophe, man-made and inwards non-proportional reinsurance scenarios), calculated outside the tool.",
            "0: Method 2 on the gross premiums only."),
        new CanadaItemDefinition(
            "StopLossMitigation",
            "Allowance for stop-loss reinsurance not allowed for elsewhere (RM_SL, FSI 4.3 4.8), a positive reduction.",
            "0."),
        new CanadaItemDefinition(
            "OtherRiskMitigation",
            "Allowance for other risk mitigation not allowed for elsewhere (RM_other, FSI 4.3 4.8), a positive reduction.",
            "0."),
        new CanadaItemDefinition(
            "RiskMitigationImpairment",
            "Capital requirement for the impairment of stop-loss and other risk mitigation (IMP_SL_Other, FSI 4 Attachment 2).",
            "0."),
        new CanadaItemDefinition(
            "RiskSharingAdjustment",
            "Adjustment for the loss-absorbing capacity of risk sharing (ADJ_Lossabs, FSI 4.3 Attachment 2), a positive reduction.",
            "0."),
        new CanadaItemDefinition(
            "FirstPartyRequirement",
            "Capital requirement of first-party insurance structures (SCR_nl_fp, FSI 4.3 Attachment 1).",
            "0."),
        new CanadaItemDefinition(
            "OperationalRisk",
            "Operational risk capital requirement (FSI 4.4) calculated outside the tool: replaces the formula.",
            "The FSI 4.4 formula."),
        new CanadaItemDefinition(
            "ParticipationRisk",
            "Capital requirement for insurance-related participations (SCR_Part, FSI 4 Attachment 3) calculated outside the tool.",
            "The equity shock of the Insurance participation rows."),
        new CanadaItemDefinition(
            "TaxRate",
            "Tax rate for the loss-absorbing capacity of deferred taxes, decimal.",
            "27% (the South African corporate income tax rate).",
            IsRate: true),
        new CanadaItemDefinition(
            "NetDeferredTaxLiabilities",
            "Net deferred tax liabilities that a loss would release (part of the capacity of Adj_DT).",
            "0."),
        new CanadaItemDefinition(
            "ProjectedTaxableProfits",
            "Taxable profits expected over the next three years (FSI 4 Attachment 5: the recoverable deferred tax asset).",
            "0."),
        new CanadaItemDefinition(
            "AdjustmentDeferredTaxes",
            "Adjustment for the loss-absorbing capacity of deferred taxes (Adj_DT) calculated outside the tool, as a positive reduction.",
            "min(tax rate × SCR_shock, NetDeferredTaxLiabilities + tax rate × ProjectedTaxableProfits)."),
        new CanadaItemDefinition(
            "RiskMargin",
            "Risk margin (FSI 2.2 section 14) calculated outside the tool: replaces the cost-of-capital estimate.",
            "6% × the reference SCR × the modified duration of the best estimate ÷ (1 + r1)."),
        new CanadaItemDefinition(
            "ValuationAdjustment",
            "Difference between the SAM technical provisions and the shared best estimate not otherwise captured (positive increases the liabilities).",
            "0."),
        new CanadaItemDefinition(
            "ForeseeableDividends",
            "Foreseeable dividends and distributions (deducted from the basic own funds, FSI 2.3).",
            "0."),
        new CanadaItemDefinition(
            "OtherDeductions",
            "Other regulatory deductions (FSI 2.3 section 8): holdings in group companies, restricted reserves and others.",
            "0."),
        new CanadaItemDefinition(
            "Tier1RestrictedCapital",
            "Other paid-in capital instruments in Tier 1 (at most 20% of Tier 1, FSI 2.3 9.2).",
            "0 (Other Liabilities rows with SAM_OwnFundsTier add to it)."),
        new CanadaItemDefinition(
            "Tier2BasicOwnFunds",
            "Tier 2 basic own funds not on the Other Liabilities rows.",
            "0."),
        new CanadaItemDefinition(
            "Tier2AncillaryOwnFunds",
            "Approved ancillary own funds (Tier 2, FSI 2.3 section 7).",
            "0."),
        new CanadaItemDefinition(
            "Tier3BasicOwnFunds",
            "Tier 3 basic own funds not on the Other Liabilities rows (including net deferred tax assets).",
            "0."),
        new CanadaItemDefinition(
            "AnnualOperatingExpenses",
            "Operating expenses of the last 12 months (FSI 3: the absolute minimum is the higher of R15 million (R30 million for a composite reinsurer) and 25% of them).",
            "0: the absolute minimum is the rand amount."),
        new CanadaItemDefinition(
            "WithProfitsFloorFactor",
            "Factor of the with-profit floor of the life linear MCR (WPfloor × C.1.1, FSI 3 section 7), decimal.",
            "2% (FSI 3 section 7; the Mcr.Life.WpFloor factor).",
            IsRate: true),
        new CanadaItemDefinition(
            "ExpectedScr",
            "SCR from the filed return, to reconcile.",
            "No reconciliation."),
        new CanadaItemDefinition(
            "ExpectedEligibleOwnFunds",
            "Eligible own funds for the SCR from the filed return.",
            "No reconciliation."),
        new CanadaItemDefinition(
            "ExpectedScrCover",
            "SCR cover ratio from the filed return, decimal.",
            "No reconciliation.",
            IsRate: true)
    };
}
