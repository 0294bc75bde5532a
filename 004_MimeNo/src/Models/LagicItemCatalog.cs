using System.Buffers;

namespace MimeNo.Models;

/// <summary>
/// The named inputs rules can read via the LAGIC_ prefix, the categories of the Assets and
/// Liabilities tables, and the catalogue of optional items on the life company pack and
/// non-life company pack sheets.
/// </summary>
public static class LagicItemCatalog
{
    /// <summary>Identifiers of the supporting columns read as <c>LAGIC_&lt;Name&gt;</c>.</summary>
    public const string ColumnPrefix = "LAGIC_";

    // ---- Company types (scope) -------------------------------------------------

    public const string Life = "Life";
    /// <summary>
    /// Life and General are the only canonical company types; NormalizeCompanyType returns one of
    /// these two constants or blank, so a result can be compared directly against them.
    /// </summary>
    public const string General = "General";

    /// <summary>Life and general.</summary>
    public static IReadOnlyList<string> CompanyTypes { get; } = [Life, General];

    /// <summary>Resolves a user-entered company type; unknown strings resolve to blank.</summary>
    public static string NormalizeCompanyType(string? value)
    {
        // Stripping every non-letter, non-digit character before upper-casing lets spacing and
        // punctuation variants meet one alias: "Non-life" and "non life" both become NONLIFE, and
        // "P&C" becomes PC, each resolving to General. Null is read as empty, and the empty
        // compact string falls to the default arm, giving blank.
        string compact = new string((value ?? string.Empty).Where(char.IsLetterOrDigit).ToArray())
            .ToUpperInvariant();
        return compact switch
        {
            "LIFE" or "LIFEINSURER" or "LIFECOMPANY" or "LPS" or "FRIENDLYSOCIETY" => Life,
            "GPS" or "GENERAL" or "NONLIFE" or "GENERALINSURER" or "GI" or "PC"
                or "PROPERTYANDCASUALTY" => General,
            _ => string.Empty,
        };
    }

    // ---- Insurer category (held in an Entities row's Category column) ----

    /// <summary>GPS/LPS 116.21 insurer categories (blank when not relevant).</summary>
    public static IReadOnlyList<string> InsurerCategories { get; } = ["D", "E"];

    /// <summary>Resolves a user-entered insurer category; unknown strings resolve to blank.</summary>
    public static string NormalizeInsurerCategory(string? value)
    {
        // Same compaction as NormalizeCompanyType, with the upper-casing done in the switch:
        // "Category D" compacts to CATEGORYD and yields D, "captive" yields E, and anything else,
        // blank included, yields blank.
        string compact = new((value ?? string.Empty).Where(char.IsLetterOrDigit).ToArray());
        return compact.ToUpperInvariant() switch
        {
            "CATEGORYD" or "CATD" or "D" => "D",
            "CATEGORYE" or "CATE" or "CAPTIVE" or "E" => "E",
            _ => string.Empty,
        };
    }

    // ---- Fund labels -----------------------------------------------------------

    public const string DefaultFund = "Statutory fund 1";

    /// <summary>The shareholders' (general) fund of a Life company.</summary>
    public const string ShareholdersFund = "Shareholders' fund";

    /// <summary>The fund of a general insurer, which has no statutory funds.</summary>
    public const string CompanyFund = "Company";

    /// <summary>Normalises a user-entered fund name.</summary>
    public static string NormalizeFund(string? value)
    {
        // Unlike the other normalisers this one does not return blank: null, empty or
        // whitespace-only input falls back to DefaultFund, so a row with no fund is placed in
        // statutory fund 1.
        string trimmed = (value ?? string.Empty).Trim();
        if (trimmed.Length == 0)
        {
            return DefaultFund;
        }

        // Matching runs on a compact upper-case copy, while the trimmed original is kept for the
        // final return so unrecognised names keep their own casing and spacing.
        string compact = new string(trimmed.Where(char.IsLetterOrDigit).ToArray());
        string upper = compact.ToUpperInvariant();
        // Shareholders' fund aliases are checked first: "Shareholders' fund" compacts to
        // SHAREHOLDERSFUND once the apostrophe and space are dropped, and "GF" or "Management
        // fund" land here too.
        if (upper is "SHAREHOLDERSFUND" or "SHAREHOLDERS" or "SHAREHOLDER" or "GENERALFUND" or "SHF" or "GF" or "MANAGEMENTFUND")
        {
            return ShareholdersFund;
        }

        // Finds the first ASCII digit; the text before it is the prefix and the digit run from it
        // is the fund number, so "SF 2" (compact SF2) splits into prefix SF and digits 2.
        int digitStart = upper.AsSpan().IndexOfAny(s_myChars);
        // With no digit at all the value cannot be a numbered statutory fund, and control goes
        // straight to the as-entered return.
        if (digitStart >= 0)
        {
            string prefix = upper[..digitStart];
            // TakeWhile stops at the first non-digit, so a compact value like FUND2B gives digits
            // 2 and leaves B behind, which the next check rejects.
            string digits = new string(upper[digitStart..].TakeWhile(char.IsDigit).ToArray());
            // The label is rebuilt only when the digits end the string, parse to a positive int
            // and the prefix is one of the listed forms or empty: "Statutory Fund No. 3" gives
            // STATUTORYFUNDNO and 3, a plain "2" gives an empty prefix, while "Fund 0" fails
            // number > 0 and a digit run too long for int fails TryParse, so those fall through to
            // the trimmed text.
            if (upper[(digitStart + digits.Length)..].Length == 0
                && int.TryParse(digits, out int number)
                && number > 0
                && prefix is "SF" or "NO" or "STATUTORYFUND" or "STATUTORYFUNDNO" or "FUND" or "FUNDNO" or "STATFUND" or "")
            {
                // Leading zeros vanish in the int parse, so "SF02" and "sf 2" both become
                // "Statutory fund 2", the same format DefaultFund uses for fund 1.
                return $"Statutory fund {number}";
            }
        }

        // A name that matches no alias or numbered pattern, such as a custom fund name, is
        // returned trimmed but otherwise exactly as entered.
        return trimmed;
    }

    /// <summary>Whether a fund label is the shareholders' fund.</summary>
    public static bool IsShareholdersFund(string fund) => fund == ShareholdersFund;

    // ---- APRA counterparty credit grades ---------------------------------------

    public const string Grade1Government = "1 (government)";
    /// <summary>
    /// UnratedGrade is what NormalizeGrade returns for "unrated" or "NR" text, and its position in
    /// Grades, index 5, is also the fallback GradeIndex gives unknown grades.
    /// </summary>
    public const string UnratedGrade = "5";

    /// <summary>The APRA grade scale, from government paper down to the worst rated band.</summary>
    public static IReadOnlyList<string> Grades { get; } =
        [Grade1Government, "1", "2", "3", "4", "5", "6", "7"];

    /// <summary>Resolves a user-entered grade; unrecognised text resolves to blank.</summary>
    public static string NormalizeGrade(string? value)
    {
        // Unicode minus and en dash are folded to an ASCII hyphen; the compact matching below
        // strips hyphens anyway, so this only changes the text handed to GradeFromRating at the
        // end, where a notch such as "AA–" then arrives as "AA-".
        string trimmed = (value ?? string.Empty)
            .Trim()
            .Replace('−', '-')
            .Replace('–', '-');

        // Blank input returns blank rather than a default grade, so an empty cell stays
        // distinguishable from an explicit "5".
        if (trimmed.Length == 0)
        {
            return string.Empty;
        }

        string compact = new string(trimmed.Where(char.IsLetterOrDigit).ToArray());
        string upper = compact.ToUpperInvariant();

        // Government forms are tested before the single-digit rule, so "0" and "G" map to "1
        // (government)", and "1 (government)" itself compacts to 1GOVERNMENT and round-trips to
        // the same label.
        if (upper is "1GOVERNMENT" or "1G" or "GOVERNMENT" or "GOVT" or "1GOVT" or "0" or "G")
        {
            return Grade1Government;
        }

        // "1 (other)" compacts to 1OTHER and resolves to plain grade 1, the non-government entry
        // of the scale.
        if (upper == "1OTHER")
        {
            return "1";
        }

        // A single digit 1 to 7 is already canonical and is returned as is; "8" fails this test
        // and ends up at GradeFromRating.
        if (upper.Length == 1 && upper[0] is >= '1' and <= '7')
        {
            return upper;
        }

        // "Grade 4" compacts to GRADE4, and the slice of its last character returns "4".
        if (upper is "GRADE1" or "GRADE2" or "GRADE3" or "GRADE4" or "GRADE5" or "GRADE6" or "GRADE7")
        {
            return upper[^1..];
        }

        // GradeFromRating returns blank whenever the canonical notch is NR, so unrated text is
        // given grade 5 here, before that lookup runs.
        if (upper is "UNRATED" or "NR")
        {
            return UnratedGrade;
        }

        // Last resort: the trimmed, dash-folded text, not the compact form, is read as an agency
        // rating, so a value such as "BBB+" keeps its notch sign; whatever fails there comes back
        // blank.
        return GradeFromRating(trimmed);
    }

    /// <summary>The nearest APRA grade for an agency rating. Blank when the
    /// rating is not a recognisable agency rating.</summary>
    public static string GradeFromRating(string? rating)
    {
        // RatingScale.CanonicalNotch and RatingScale.Band decide which texts count as ratings;
        // this method only maps the resulting band to an APRA grade.
        string canonical = RatingScale.CanonicalNotch(rating);
        if (canonical == "NR")
        {
            return string.Empty;
        }

        // Each broad band maps to one grade, AAA to 1 through B to 6, and CCC, CC, C and D all
        // share grade 7; "1 (government)" is never produced from a rating, and a band outside the
        // list gives blank.
        return RatingScale.Band(canonical) switch
        {
            "AAA" => "1",
            "AA" => "2",
            "A" => "3",
            "BBB" => "4",
            "BB" => "5",
            "B" => "6",
            "CCC" or "CC" or "C" or "D" => "7",
            _ => string.Empty,
        };
    }

    /// <summary>The APRA grade matching a quality-step number (0 is best).</summary>
    public static string GradeFromCqs(int? cqs) => cqs switch
    {
        0 => "1",
        1 => "2",
        2 => "3",
        3 => "4",
        4 => "5",
        5 => "6",
        6 => "7",
        _ => string.Empty,
    };

    /// <summary>The index of a grade in the scale (unknown grades map to 5).</summary>
    public static int GradeIndex(string grade)
    {
        // Lookup is an exact match on Grades order: "1 (government)" is 0, "1" is 1 and "7" is 7,
        // so the index equals the grade number except for the government entry. Any text not in
        // the list, blank or a non-canonical form like "Grade 3" included, gets 5, the index of
        // UnratedGrade.
        int index = Grades.ToList().IndexOf(grade);
        return index < 0 ? 5 : index;
    }

    /// <summary>The next better grade.</summary>
    public static string GradeUp(string grade)
    {
        // Worked: "3" has index 3 and moves to Grades[2], which is "2"; "1" (index 1) and "1
        // (government)" (index 0) both stop at "1 (government)"; an unknown grade counts as index
        // 5 and moves up to "4".
        int index = GradeIndex(grade);
        return index <= 1 ? Grade1Government : Grades[index - 1];
    }

    /// <summary>The display form of a grade ("1 (government)" is shown as entered).</summary>
    public static string GradeDisplay(string grade) => grade == Grade1Government ? grade : $"Grade {grade}";

    /// <summary>Whether a grade value is empty or resolvable.</summary>
    public static bool IsKnownGrade(string? value)
        => (value ?? string.Empty).Trim().Length == 0 || NormalizeGrade(value).Length > 0;

    // ---- Asset categories (GPS 112.8) -------------------------------------------

    public const string Cash = "Cash and at-call deposit";
    /// <summary>
    /// Category labels are compared as full text, parenthesised wording included, by the Is…
    /// predicates below, which use exact constant patterns, so a free-text category has to pass
    /// through NormalizeCategory against AssetCategories before those tests give true.
    /// </summary>
    public const string Deposit = "Term deposit or bank bill";
    public const string GovernmentBond = "Government bond (Commonwealth or grade 1 foreign government, own currency)";
    public const string SemiGovernmentBond = "Semi-government bond (state or territory)";
    public const string OtherGovernmentBond = "Other government or supranational bond";
    public const string CorporateBond = "Corporate or financial bond";
    public const string Securitised = "Securitised debt (RMBS, ABS, CLO)";
    public const string ReSecuritised = "Re-securitisation";
    public const string Loan = "Loan or private debt";
    /// <summary>
    /// RelatedPartyLoan sits in the default-exposure group of IsDefaultExposure, with the
    /// reinsurance asset and both receivable categories, and is not interest-bearing, unlike Loan.
    /// </summary>
    public const string RelatedPartyLoan = "Loan to directors, employees or related parties (100% default)";
    public const string ListedEquity = "Listed equity";
    public const string UnlistedEquity = "Unlisted equity or other asset";
    public const string EquityFund = "Fund — equity";
    public const string BondFund = "Fund — fixed income";
    public const string MixedFund = "Fund — mixed";
    public const string Property = "Property";
    public const string Infrastructure = "Infrastructure";
    public const string ReinsuranceAsset = "Reinsurance asset";
    public const string PremiumReceivable = "Unpaid premium";
    public const string OtherReceivable = "Other receivable or credit exposure";
    /// <summary>
    /// Deducted and NoStress belong to none of the IsInterestBearing, IsEquity, IsProperty or
    /// IsDefaultExposure groups.
    /// </summary>
    public const string Deducted = "Deducted from capital (no stress)";
    public const string NoStress = "Other asset (no stress)";

    /// <summary>The credit spread stress methods.</summary>
    public const string SpreadMethodRevaluation = "Revaluation";
    public const string SpreadMethodDuration = "Duration";

    /// <summary>
    /// These two are the only non-blank results of NormalizeCreditSpreadMethod.
    /// </summary>
    public static IReadOnlyList<string> CreditSpreadMethods { get; } =
        [SpreadMethodRevaluation, SpreadMethodDuration];

    /// <summary>Resolves a user-entered credit spread method; unknown strings resolve to blank.</summary>
    public static string NormalizeCreditSpreadMethod(string? value)
    {
        // "Full revaluation" compacts to FULLREVALUATION and gives Revaluation; "simplified" or
        // "duration approximation" give Duration; anything else, blank included, gives blank.
        string compact = new string((value ?? string.Empty).Where(char.IsLetterOrDigit).ToArray())
            .ToUpperInvariant();
        return compact switch
        {
            "REVALUATION" or "FULL" or "FULLREVALUATION" or "REPRICE" or "REPRICING" => SpreadMethodRevaluation,
            "DURATION" or "APPROXIMATION" or "DURATIONAPPROXIMATION" or "SIMPLIFIED" => SpreadMethodDuration,
            _ => string.Empty,
        };
    }

    /// <summary>The credit spread types (LAGIC_SpreadType).</summary>
    public const string SpreadBond = "Bond";
    public const string SpreadSecuritised = "Securitised";
    public const string SpreadReSecuritised = "Re-securitised";

    /// <summary>
    /// NormalizeSpreadType has no alias switch of its own; it depends entirely on NormalizeCategory
    /// against these three labels.
    /// </summary>
    public static IReadOnlyList<string> SpreadTypes { get; } =
        [SpreadBond, SpreadSecuritised, SpreadReSecuritised];

    /// <summary>Resolves a user-entered credit spread type; unknown strings resolve to blank.</summary>
    public static string NormalizeSpreadType(string? value)
        => NormalizeCategory(value, SpreadTypes);

    /// <summary>
    /// Interest-bearing categories include the bond and mixed funds but not the equity fund, which
    /// IsEquity takes instead; Property and Infrastructure form the IsProperty pair.
    /// </summary>
    public static IReadOnlyList<string> AssetCategories { get; } =
    [
        Cash, Deposit, GovernmentBond, SemiGovernmentBond, OtherGovernmentBond,
        CorporateBond, Securitised, ReSecuritised, Loan, RelatedPartyLoan, ListedEquity,
        UnlistedEquity, EquityFund, BondFund, MixedFund, Property, Infrastructure,
        ReinsuranceAsset, PremiumReceivable, OtherReceivable, Deducted, NoStress,
    ];

    /// <summary>Resolves a user-entered value against a list of categories.</summary>
    public static string NormalizeCategory(string? value, IReadOnlyList<string> list)
        => CanadaItemCatalog.NormalizeCategory(value, list);

    /// <summary>Whether an asset category bears interest.</summary>
    public static bool IsInterestBearing(string c)
        => c is Cash or Deposit or GovernmentBond or SemiGovernmentBond or OtherGovernmentBond
            or CorporateBond or Securitised or ReSecuritised or Loan or BondFund or MixedFund;

    /// <summary>Whether an asset category is equity.</summary>
    public static bool IsEquity(string c) => c is ListedEquity or UnlistedEquity or EquityFund;

    /// <summary>Whether an asset category is property or infrastructure.</summary>
    public static bool IsProperty(string c) => c is Property or Infrastructure;

    /// <summary>Whether an asset category is a default exposure.</summary>
    public static bool IsDefaultExposure(string c)
        => c is ReinsuranceAsset or PremiumReceivable or OtherReceivable or RelatedPartyLoan;

    // ---- Asset concentration classes (GPS 112.96-112.102; held in LAGIC_ConcentrationClass) ----

    public const string LimitGovernment = "Government";
    public const string LimitRelatedRegulated = "Related APRA-regulated entity or life company";
    public const string LimitBankShortTerm = "APRA-regulated — short term (bank bills, NCDs, guarantees)";
    public const string LimitBankDeposit = "Bank deposit";
    public const string LimitBankLongTerm = "APRA-regulated — long term";
    public const string LimitReinsurance = "Reinsurance";
    public const string LimitAffiliatedReinsurer = "Affiliated reinsurer (APRA-approved)";
    public const string LimitTraded = "Traded security, loan or property";
    public const string LimitOther = "Other";
    public const string LimitExempt = "No limit (investment-linked)";

    /// <summary>
    /// The "Other" literal equals LimitOther, so the list holds the same label as the constant.
    /// </summary>
    public static IReadOnlyList<string> ConcentrationClasses { get; } =
    [
        LimitGovernment, LimitRelatedRegulated, LimitBankShortTerm, LimitBankDeposit,
        LimitBankLongTerm, LimitReinsurance, LimitAffiliatedReinsurer, LimitTraded,
        "Other", LimitExempt,
    ];

    /// <summary>Resolves a user-entered concentration class; unknown strings resolve to blank.</summary>
    public static string NormalizeConcentrationClass(string? value)
        => NormalizeCategory(value, ConcentrationClasses);

    // ---- Insurance liability classes (GPS/LPS 340 & 350) ------------------------

    public const string Householders = "Householders";
    public const string CommercialMotor = "Commercial Motor";
    public const string DomesticMotor = "Domestic Motor";
    public const string Travel = "Travel";
    public const string FireIsr = "Fire and ISR";
    public const string MarineAviation = "Marine and Aviation";
    public const string ConsumerCredit = "Consumer Credit";
    public const string OtherAccident = "Other Accident";
    public const string Mortgage = "Mortgage";
    public const string Ctp = "CTP";
    public const string PublicProductLiability = "Public and Product Liability";
    public const string ProfessionalIndemnity = "Professional Indemnity";
    public const string DirectorsOfficers = "Directors and Officers";
    public const string EmployersLiability = "Employers' Liability";
    public const string Cyber = "Cyber";
    /// <summary>
    /// OtherClass shares the text "Other" with LimitOther and OrcOther, so a stored "Other" alone
    /// does not tell which list it was resolved against.
    /// </summary>
    public const string OtherClass = "Other";

    /// <summary>
    /// ClassCategory gives blank for every life class, as its switch names general classes only.
    /// </summary>
    public const string LifeLumpSum = "Life — lump sum risk (death, TPD, trauma)";
    public const string LifeDisabilityIncome = "Life — disability income";
    public const string LifeAnnuity = "Life — annuity";
    public const string LifeInvestmentLinked = "Life — investment-linked";
    public const string LifeParticipating = "Life — participating";
    public const string LifeOther = "Life — other non-participating";
    /// <summary>
    /// NoInsuranceRisk is in Classes but in neither GeneralClasses nor LifeClasses, so
    /// IsGeneralClass and IsLifeClass are both false for it.
    /// </summary>
    public const string NoInsuranceRisk = "Excluded — no insurance risk";

    /// <summary>The prudential categories of GPS 340 Attachment A (matching general insurer block categories).</summary>
    public const string CategoryA = "A";
    public const string CategoryB = "B";
    public const string CategoryC = "C";

    /// <summary>
    /// Sixteen general classes; ClassCategory assigns three of them to A, five to B and seven to C,
    /// leaving OtherClass as the one with a blank category.
    /// </summary>
    public static IReadOnlyList<string> GeneralClasses { get; } =
    [
        Householders, CommercialMotor, DomesticMotor, Travel, FireIsr, MarineAviation,
        ConsumerCredit, OtherAccident, Mortgage, Ctp, PublicProductLiability,
        ProfessionalIndemnity, DirectorsOfficers, EmployersLiability, Cyber, OtherClass,
    ];

    public static IReadOnlyList<string> LifeClasses { get; } =
    [
        LifeLumpSum, LifeDisabilityIncome, LifeAnnuity, LifeInvestmentLinked,
        LifeParticipating, LifeOther,
    ];

    /// <summary>
    /// Classes concatenates the general list, the life list and NoInsuranceRisk in that order, 23
    /// labels in all, and is the list NormalizeClass matches against first.
    /// </summary>
    public static IReadOnlyList<string> Classes { get; } =
        [.. GeneralClasses, .. LifeClasses, NoInsuranceRisk];

    /// <summary>
    /// Both membership checks compare exact strings, so a class must already be in its canonical
    /// label form.
    /// </summary>
    public static bool IsGeneralClass(string c) => GeneralClasses.Contains(c);

    public static bool IsLifeClass(string c) => LifeClasses.Contains(c);

    /// <summary>Resolves a user-entered class; unknown strings resolve to blank.</summary>
    public static string NormalizeClass(string? value)
    {
        // The canonical labels are tried first through NormalizeCategory; when that resolves a
        // value it is returned and the alias switch below is not consulted.
        string resolved = NormalizeCategory(value, Classes);
        if (resolved.Length > 0)
        {
            return resolved;
        }

        // Aliases match on the compact upper-case form: "Workers' compensation" becomes
        // WORKERSCOMPENSATION and maps to Employers' Liability, "LMI" maps to Mortgage, and
        // "Income protection" maps to the life disability income class.
        string compact = new string((value ?? string.Empty).Where(char.IsLetterOrDigit).ToArray())
            .ToUpperInvariant();
        // PROPERTY here resolves to the Fire and ISR liability class, which is a separate value
        // from the Property asset category.
        return compact switch
        {
            "HOUSEHOLD" or "HOME" or "HOMEANDCONTENTS" => Householders,
            "MOTOR" or "PRIVATEMOTOR" => DomesticMotor,
            "FIREISR" or "FIREANDINDUSTRIALSPECIALRISKS" or "ISR" or "PROPERTY" => FireIsr,
            "AVIATION" or "MARINE" or "MARINEAVIATION" => MarineAviation,
            "LENDERSMORTGAGE" or "LMI" or "LENDERSMORTGAGEINSURANCE" => Mortgage,
            "COMPULSORYTHIRDPARTY" => Ctp,
            "LIABILITY" or "PUBLICLIABILITY" or "PRODUCTLIABILITY" => PublicProductLiability,
            "MEDICALINDEMNITY" or "PI" => ProfessionalIndemnity,
            "DANDO" or "DO" => DirectorsOfficers,
            "WORKERSCOMPENSATION" or "EMPLOYERSLIABILITY" => EmployersLiability,
            "RISK" or "DEATH" or "LUMPSUM" or "TPD" or "TERMLIFE" or "TRAUMA" => LifeLumpSum,
            "INCOMEPROTECTION" or "DISABILITYINCOME" or "DI" or "IP" => LifeDisabilityIncome,
            "ANNUITIES" or "LIFETIMEANNUITY" or "ANNUITY" => LifeAnnuity,
            "INVESTMENTLINKED" or "UNITLINKED" => LifeInvestmentLinked,
            "PARTICIPATING" or "WITHPROFITS" => LifeParticipating,
            "NONE" or "NOINSURANCERISK" or "EXCLUDED" => NoInsuranceRisk,
            _ => string.Empty,
        };
    }

    /// <summary>The prudential categories (A, B or C) of general insurance classes.</summary>
    public static IReadOnlyList<string> RiskCategories { get; } = [CategoryA, CategoryB, CategoryC];

    /// <summary>Resolves a user-entered prudential category; unknown strings resolve to blank.</summary>
    public static string NormalizeRiskCategory(string? value)
    {
        // Only the bare letter and the CATEGORY-prefixed form are accepted: "Category B" gives B,
        // while "Cat B", compacting to CATB, gives blank.
        string compact = new string((value ?? string.Empty).Where(char.IsLetterOrDigit).ToArray())
            .ToUpperInvariant();
        return compact switch
        {
            "A" or "CATEGORYA" => CategoryA,
            "B" or "CATEGORYB" => CategoryB,
            "C" or "CATEGORYC" => CategoryC,
            _ => string.Empty,
        };
    }

    /// <summary>The prudential category (A, B or C, GPS 340 Attachment A) of a general insurance class.</summary>
    public static string ClassCategory(string c) => c switch
    {
        Householders or CommercialMotor or DomesticMotor => CategoryA,
        FireIsr or OtherAccident or Travel or MarineAviation or ConsumerCredit => CategoryB,
        Mortgage or Ctp or PublicProductLiability or ProfessionalIndemnity
            or DirectorsOfficers or EmployersLiability or Cyber => CategoryC,
        _ => string.Empty,
    };

    // ---- General insurance liability blocks (GPS 340, LAGIC_* input columns) -----

    /// <summary>The reinsurance business types a general insurer's block can be held on (LAGIC_Business).</summary>
    public const string Direct = "Direct";
    public const string Proportional = "Proportional reinsurance";
    public const string NonProportional = "Non-proportional reinsurance";

    /// <summary>
    /// These three are the only non-blank results of NormalizeBusiness.
    /// </summary>
    public static IReadOnlyList<string> Businesses { get; } = [Direct, Proportional, NonProportional];

    /// <summary>Resolves lodgement spellings of the business type; unknown strings resolve to blank.</summary>
    public static string NormalizeBusiness(string? value)
    {
        // "Quota share" compacts to QUOTASHARE and gives Proportional; "Excess of loss" gives
        // EXCESSOFLOSS and Non-proportional; "Non-proportional reinsurance" compacts to
        // NONPROPORTIONALREINSURANCE.
        string compact = new string((value ?? string.Empty).Where(char.IsLetterOrDigit).ToArray())
            .ToUpperInvariant();
        // The empty arm returns the same blank as the default arm, so null, empty and
        // punctuation-only input all give blank.
        return compact switch
        {
            "" => string.Empty,
            "DIRECT" or "DIRECTBUSINESS" => Direct,
            "PROPORTIONAL" or "PROPORTIONALREINSURANCE" or "QUOTASHARE" or "QS"
                or "INWARDSPROPORTIONAL" => Proportional,
            "EXCESSOFLOSS" or "NP" or "XL" or "NONPROPORTIONAL"
                or "NONPROPORTIONALREINSURANCE" or "INWARDSNONPROPORTIONAL" => NonProportional,
            _ => string.Empty,
        };
    }

    /// <summary>Whether a block component is the outstanding claims (central estimate) or the premiums liability.</summary>
    public const string OutstandingClaims = "Outstanding claims";
    public const string PremiumsLiability = "Premiums liability";

    public static IReadOnlyList<string> Components { get; } = [OutstandingClaims, PremiumsLiability];

    /// <summary>Resolves a user-entered block component; unknown strings resolve to blank.</summary>
    public static string NormalizeComponent(string? value)
    {
        // "OCL" or "Claims" give Outstanding claims; "Unexpired risk" or "PL" give Premiums
        // liability; blank input gives blank.
        string compact = new string((value ?? string.Empty).Where(char.IsLetterOrDigit).ToArray())
            .ToUpperInvariant();
        return compact switch
        {
            "OUTSTANDINGCLAIMS" or "OCL" or "OUTSTANDINGCLAIMSLIABILITY" or "CLAIMS" =>
                OutstandingClaims,
            "PREMIUMSLIABILITY" or "PREMIUMLIABILITY" or "PL" or "PREMIUMS" or "UNEXPIREDRISK" =>
                PremiumsLiability,
            _ => string.Empty,
        };
    }

    // ---- General insurance operational risk charge (GPS 114.29, LAGIC_* keyed) ----

    public const string OrcRisk = "Risk";
    public const string OrcInvestmentLinked = "Investment-linked";
    public const string OrcOther = "Other";

    /// <summary>
    /// The "Other" literal equals OrcOther; the list is resolved through NormalizeCategory with no
    /// alias switch of its own.
    /// </summary>
    public static IReadOnlyList<string> OrcBusinesses { get; } = [OrcRisk, OrcInvestmentLinked, "Other"];

    /// <summary>Resolves a user-entered ORC business; unknown strings resolve to blank.</summary>
    public static string NormalizeOrcBusiness(string? value)
        => NormalizeCategory(value, OrcBusinesses);

    // ---- Optional items on the life company pack and non-life company pack sheets ----

    /// <summary>The optional items, each with its key, meaning and default.</summary>
    public static IReadOnlyList<CanadaItemDefinition> Items { get; } =
    [
        new("Asx200DividendYield",
            "Dividend yield of the S&P/ASX 200 at the reporting date (12 months of dividends ÷ index level); the equity stress raises it by 2.5% (listed) or 3% (other).",
            "Built-in Asset.Equity.Asx200DividendYield (an assumption; enter the current yield).",
            true),
        new("PropertyYield",
            "Net rental yield of the property holdings without a LAGIC_Yield (property stress: the yield rises by 2.75%).",
            "Built-in Asset.Property.DefaultYield.",
            true),
        new("InfrastructureYield",
            "Pre-tax earnings yield of the infrastructure holdings without a LAGIC_Yield.",
            "Built-in Asset.Infrastructure.DefaultYield.",
            true),
        new("DeferredTaxLiabilities",
            "Deferred tax liabilities left after the GPS 112 / LPS 112 netting that can absorb the tax benefit of the stresses.",
            "No tax benefit is deducted from the asset risk charge.",
            false),
        new("TaxRate",
            "Tax rate of the tax benefit of the asset stresses.",
            "30%.",
            true),
        new("UnpaidPremiumsUnder6Months",
            "Unpaid premiums due less than 6 months ago, not entered as Assets rows (default factor 4%).",
            "0.",
            false),
        new("UnpaidPremiumsOver6Months",
            "Unpaid premiums due 6 months ago or more (default factor 8%).",
            "0.",
            false),
        new("UnclosedBusiness",
            "General: unclosed business (default factor 4%).",
            "0.",
            false),
        new("RelatedPartyLoans",
            "Loans to directors, related companies not on commercial terms and employee loans above A$1,100 not entered as Assets rows (100%).",
            "0.",
            false),
        new("OverdueReinsuranceRecoverables",
            "Reinsurance recoverables due, overdue more than 6 months after the request and not disputed (100%).",
            "0.",
            false),
        new("ReinsurerGrade",
            "Counterparty grade (1–7) of the reinsurers holding the ceded share of the Liabilities rows (default and concentration).",
            "Grade 3.",
            false),
        new("NonApraReinsurerShare",
            "General: share (0–1) of the ceded reinsurance asset held by reinsurers not authorised by APRA (Table 3 default factors).",
            "0 (all APRA-authorised).",
            true),
        new("IlliquidityPremium",
            "Life: the standard illiquidity premium of LPS 112 (33% of the A-rated 3-year spread, at most 1.5%) added to the risk-free rate of the annuity blocks.",
            "The LAGIC Discount curve less the RiskFree curve when supplied, else 0.",
            true),
        new("RiskMarginRate",
            "General: risk margin as a share of the net central estimate for the blocks without LAGIC_RiskMargin (GPS 340).",
            "0 and a note (enter LAGIC_RiskMargin).",
            true),
        new("InsuranceConcentrationRiskCharge",
            "General: the insurance concentration risk charge when calculated outside the tool (replaces the GPS 116 items below).",
            "Calculated from the GPS 116 items.",
            false),
        new("NaturalPerilPml",
            "Natural perils PML: gross loss of a single event at 0.5% annual probability (1-in-200).",
            "0.",
            false),
        new("NaturalPerilRecoveries",
            "Reinsurance recoverables on the natural perils PML.",
            "0.",
            false),
        new("NetWholeOfPortfolioLoss",
            "Net loss of a single event not less than the whole-of-portfolio net loss at 0.5% annual probability.",
            "0.",
            false),
        new("NaturalPerilReinstatementPremiums",
            "Inwards reinstatement premiums deducted from the vertical requirement.",
            "0.",
            false),
        new("NaturalPerilReinstatementCost",
            "Cost of reinstating the catastrophe cover after the PML event.",
            "0.",
            false),
        new("H3EventLoss",
            "Horizontal requirement: gross loss of a single event at 10% annual probability (three events).",
            "0.",
            false),
        new("H3Recoveries",
            "Reinsurance recoverables on three H3 events.",
            "0.",
            false),
        new("H3ReinstatementCost",
            "Reinstatement cost up to the third event.",
            "0.",
            false),
        new("H4EventLoss",
            "Horizontal requirement: gross loss of a single event at 16.7% annual probability (four events).",
            "0.",
            false),
        new("H4Recoveries",
            "Reinsurance recoverables on four H4 events.",
            "0.",
            false),
        new("H4ReinstatementCost",
            "Reinstatement cost up to the fourth event.",
            "0.",
            false),
        new("PremiumsLiabilityOffset",
            "Premiums liability allowance for catastrophe losses deducted from the horizontal requirement.",
            "0.",
            false),
        new("OtherAccumulationPml",
            "Other accumulations PML: gross loss of a single non-natural-peril event at 0.5% probability.",
            "0.",
            false),
        new("OtherAccumulationRecoveries",
            "Reinsurance recoverables on the other accumulations PML.",
            "0.",
            false),
        new("OtherAccumulationReinstatementCost",
            "Reinstatement cost after the other accumulations event.",
            "0.",
            false),
        new("LmiPml",
            "Lenders mortgage insurers: PML of the prescribed three-year downturn (sum insured × PD × LGD × seasoning, GPS 116 Attachment A).",
            "0.",
            false),
        new("LmiReinsurance",
            "Lenders mortgage insurers: allowable reinsurance (at most 60% of the PML).",
            "0.",
            false),
        new("LmiPremiumsLiabilityDeduction",
            "Lenders mortgage insurers: net premiums liability for the downturn.",
            "0.",
            false),
        new("CombinedStressAdjustment",
            "Life: the combined stress scenario adjustment when calculated outside the tool (spread over the funds by IRC + ARC − aggregation benefit).",
            "Modelled: the insurance stresses at the stressed interest rate.",
            false),
        new("SupervisoryAdjustment",
            "Supervisory adjustment determined by APRA (PCR = PCA + this).",
            "0.",
            false),
        new("LiabilityAdjustment",
            "Prudential liabilities (GPS 340 or the adjusted policy liabilities) less the best estimate of the shared valuation, net of tax (signed).",
            "0: the shared best estimate is the prudential central estimate.",
            false),
        new("GoodwillIntangibles",
            "Goodwill and other intangible assets, capitalised software and costs (net of associated deferred tax).",
            "0.",
            false),
        new("DeferredTaxAssets",
            "Deferred tax assets in excess of deferred tax liabilities.",
            "0.",
            false),
        new("DefinedBenefitSurplus",
            "Defined benefit superannuation surplus (and any deficit not already in the net assets).",
            "0.",
            false),
        new("FailedReinsurance",
            "Reinsurance assets that fail the documentation or governing-law test (GPS 230).",
            "0.",
            false),
        new("SubsidiaryInvestments",
            "Investments in regulated subsidiaries, joint ventures and associates (lesser of the share of the capital requirement and the book value).",
            "0.",
            false),
        new("EncumberedAssets",
            "Assets under a charge or security to the extent of the secured indebtedness.",
            "0.",
            false),
        new("FairValueAdjustment",
            "Fair value less the reported value of the assets carried at another value (signed; positive adds to CET1).",
            "0.",
            false),
        new("ExpectedDividends",
            "Dividends determined or expected, deducted from CET1.",
            "0.",
            false),
        new("OtherCet1Adjustments",
            "Other regulatory adjustments to Common Equity Tier 1 (signed).",
            "0.",
            false),
        new("AdditionalTier1",
            "Additional Tier 1 capital instruments (eligible amount).",
            "0.",
            false),
        new("Tier2",
            "Tier 2 capital instruments after amortisation in their last five years (eligible amount).",
            "0.",
            false),
        new("AccountingNetAssets",
            "Net assets under AASB 17 for the 120% net assets tests (GPS 112 / LPS 112 para 12(d)–(f)).",
            "Not assessed.",
            false),
        new("ExpectedPca",
            "Optional: the prescribed capital amount from the filed return, to reconcile the result.",
            "No reconciliation.",
            false),
        new("ExpectedCapitalBase",
            "Optional: the capital base from the filed return.",
            "No reconciliation.",
            false),
        new("ExpectedCoverage",
            "Optional: the PCA coverage ratio (capital base ÷ PCA) from the filed return.",
            "No reconciliation.",
            true),
    ];

    /// <summary>
    /// Linear scan of Items comparing each key with the trimmed argument by ordinal
    /// case-insensitive equality, so " taxrate " finds the TaxRate entry; the first match is
    /// returned and an unknown key gives null. A null key is read as empty, and no listed key is
    /// empty, so it also gives null.
    /// </summary>
    public static CanadaItemDefinition? Item(string key)
        => Items.FirstOrDefault(x => x.Key.Equals((key ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>The supporting columns of the Assets table.</summary>
    public static IReadOnlyList<string> AssetColumnFields { get; } =
    [
        "Category", "Grade", "SpreadType", "Duration", "Yield", "Fund", "Counterparty",
        "ConcentrationClass", "StateGuaranteed", "ApraAuthorised", "PolicyholderShare",
        "InflationLinked", "AgeMonths",
    ];

    /// <summary>The supporting columns of the Liabilities table.</summary>
    public static IReadOnlyList<string> LiabilityColumnFields { get; } =
    [
        "Class", "Category", "Business", "Component", "RiskMargin", "Mnwp", "GrossPremium12m",
        "GrossPremiumPrior12m", "Fund", "OrcBusiness", "PriorLiability", "Payments12m",
        "InflationLinked",
    ];

    /// <summary>The supporting columns of the trades table.</summary>
    public static IReadOnlyList<string> TradeColumnFields { get; } =
        ["CounterpartyGrade", "Collateral", "Fund"];

    /// <summary>
    /// Holds the ASCII digits only; NormalizeFund uses it with IndexOfAny on a span to find where a
    /// fund number starts, and SearchValues prepares the set once so each search does not rebuild
    /// it.
    /// </summary>
    private static readonly SearchValues<char> s_myChars = SearchValues.Create("0123456789");
}
