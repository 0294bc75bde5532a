using System.Collections.Concurrent;

namespace MimeNo.Models;

/// <summary>
/// The fixed vocabulary of the standard-model locator spreadsheet: the Canada-item parameters, the per-business asset,
/// liability and trade-filter columns, and the ready-made asset rows with their spread classes. All matching is
/// case-insensitive and ignores spaces, underscores and dashes, so "lifeinsurer" reads as the "Life" branch.
/// </summary>
public static class SstItemCatalog
{
    /// <summary>Column prefix of the per-business tables, e.g. "SST_Treatment", "SST_Line", "SST_Business".</summary>
    public const string ColumnPrefix = "SST_";

    /// <summary>Values of the branch list, exactly as the columns cross-reference them.</summary>
    public const string BranchLife = "Life";
    public const string BranchNonLife = "Non-life";
    public const string BranchHealth = "Health";

    /// <summary>Values of the NonLifeMode list: the three methods and None.</summary>
    public const string NonLifeStandard = "Standard model";
    public const string NonLifeLognormal = "Lognormal";
    public const string NonLifeDistribution = "Distribution";
    public const string NonLifeNone = "None";

    /// <summary>NonLifeBasis list: premiums, claims, reserves and reinsurance all net or all gross.</summary>
    public const string BasisNet = "Net";
    public const string BasisGross = "Gross";

    /// <summary>Treatment list of the Assets columns: asset prices, fixed income cash flows, delta terms, the immaterial
    /// participation, unit-linked backing, and excluded rows (cash).</summary>
    public const string TreatmentAssetPrice = "Asset price";
    public const string TreatmentFixedIncome = "Fixed income";
    public const string TreatmentDelta = "Delta";
    public const string TreatmentParticipation = "Participation";
    public const string TreatmentUnitLinked = "Unit-linked backing";
    public const string TreatmentExclude = "Exclude";

    /// <summary>Asset Label list: the hedgeable rows of Asset Prices.</summary>
    public const string LabelEquity = "equity";
    public const string LabelHedgeFund = "hedge fund";
    public const string LabelPrivateEquity = "private equity";
    public const string LabelRealEstatePrivate = "real estate private";
    public const string LabelRealEstateCommercial = "real estate commercial";

    /// <summary>AssetClass list of Asset Prices: the income categories of the expected financial result.</summary>
    public const string EfrMortgage = "Mortgage";
    public const string EfrCorporate = "Corporate";
    public const string EfrEquity = "Equity";
    public const string EfrHedgeFund = "Hedge fund";
    public const string EfrPrivateEquity = "Private equity";
    public const string EfrRealEstate = "Real estate";
    public const string EfrGovernment = "Government";
    public const string EfrNone = "None";

    /// <summary>CreditRiskModel list of the Assets rows: the one-factor default model and the Basel standard
    /// approach, or no credit risk (cash and the like).</summary>
    public const string CreditOneFactor = "One-factor";
    public const string CreditBasel = "Basel";
    public const string CreditNone = "None";

    /// <summary>Business list: the sections of the liability tables.</summary>
    public const string BusinessLife = "Life";
    public const string BusinessUnitLinked = "Life — unit-linked";
    public const string BusinessBvg = "Life — occupational pension (BVG)";
    public const string BusinessHealth = "Health";
    public const string BusinessNonLife = "Non-life";

    /// <summary>Country list of the direct insurance tables: reserves booked in Switzerland or abroad.</summary>
    public const string CountrySwitzerland = "Switzerland";
    public const string CountryForeign = "Foreign";

    /// <summary>BalanceSheetLine list of Other liabilities.</summary>
    public const string OtherBonds = "Bonds";
    public const string OtherSubordinated = "Subordinated";
    public const string OtherDeposits = "Deposits";
    public const string OtherNonTechnical = "Non-technical provisions";
    public const string OtherAccrued = "Accrued";
    public const string OtherOther = "Other";

    /// <summary>Treatment of the trade table: forward prices compared market to book.</summary>
    public const string TradeForward = "Forward";

    /// <summary>The upload keys of the modelled factor profiles.</summary>
    public const string ProfileHealthMvm = "HealthMvm";
    public const string ProfileHealthCashflows = "HealthCashflows";
    public const string ProfileCapitalOption = "LifeMvm.Capital option";
    public const string ProfileCostBvg = "LifeMvm.Cost BVG";
    public const string ProfileLapsesBvg = "LifeMvm.Lapses BVG";

    /// <summary>
    /// Only letters and digits are kept, so spaces, underscores, dashes, dots and "+" all drop out
    /// before upper-casing. A null value gives the empty key, and every alias in the switches below
    /// is written in this form. Example: "Non-life insurer" becomes "NONLIFEINSURER".
    /// </summary>
    private static string Key(string value) => new string(
        (value ?? string.Empty).Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();

    /// <summary>Case-insensitive, whitespace-free match against a fixed list; the list's canonical spelling, or empty.</summary>
    public static string NormalizeCategory(string value, IReadOnlyList<string> list)
        => CanadaItemCatalog.NormalizeCategory(value, list);

    /// <summary>A branch of the liability tables, or empty when unknown.</summary>
    public static string NormalizeBranch(string value)
    {
        // The canonical list is checked first, so the switch below only sees entries that are not
        // already a branch name. An empty result means unknown, never a branch.
        string hit = NormalizeCategory(value, Branches);
        if (hit.Length > 0)
        {
            return hit;
        }

        // The insurer aliases such as "LIFEINSURER" exist because this switch matches whole keys
        // only, not prefixes.
        return Key(value) switch
        {
            "LIFE" or "LEBEN" or "VIE" or "LIFEINSURER" => BranchLife,
            "NONLIFE" or "SCHADEN" or "GENERAL" or "DOMMAGES" or "PROPERTYANDCASUALTY" or "PC" or "NONLIFEINSURER" => BranchNonLife,
            "KRANKEN" or "MALADIE" or "HEALTH" or "HEALTHINSURER" => BranchHealth,
            _ => string.Empty,
        };
    }

    /// <summary>The SST 2026 tool's branch name of a template branch (the tool writes German, not the model's English
    /// branch list).</summary>
    public static string ToolBranch(string branch) => branch switch
    {
        BranchLife => "Leben",
        BranchHealth => "Kranken",
        _ => "Schaden",
    };

    /// <summary>A non-life mode, or empty when unknown (tool words: DERIVED→Standard model, MUSIGMA→Lognormal,
    /// CDF→Distribution, NONONLIFERISK→None).</summary>
    public static string NormalizeNonLifeMode(string value)
    {
        // The canonical list wins first. The switch adds the tool words, so the tool's "DERIVED"
        // lands on the Standard model.
        string hit = NormalizeCategory(value, NonLifeModes);
        if (hit.Length > 0)
        {
            return hit;
        }

        return Key(value) switch
        {
            "STANDARD" or "STANDARDMODEL" or "DERIVED" or "MODEL" or "FINMA" => NonLifeStandard,
            "MUSIGMA" or "LOGNORMAL" or "LOGNORMALPARAMETERS" => NonLifeLognormal,
            "DISTRIBUTION" or "CDF" or "CUMULATIVEDISTRIBUTIONFUNCTION" => NonLifeDistribution,
            "NONONLIFERISK" or "NONE" or "NO" => NonLifeNone,
            _ => string.Empty,
        };
    }

    /// <summary>A losses basis, Net or Gross; empty when unknown.</summary>
    public static string NormalizeNonLifeBasis(string value) => Key(value) switch
    {
        "NET" or "NETTO" or "NETOFREINSURANCE" => BasisNet,
        "GROSS" or "BRUTTO" or "GROSSOFREINSURANCE" => BasisGross,
        _ => string.Empty,
    };

    /// <summary>An Assets rows treatment, or empty when unknown (exact/price → Asset price, exact/cash flows → Fixed
    /// income, delta → Delta, participation, UL → Unit-linked backing, no/none → Exclude).</summary>
    public static string NormalizeAssetTreatment(string value)
    {
        // A canonical treatment matches first. The synonyms below then decide fuzzy input:
        // "EQUITY" reads as Asset price and "EXACT" reads as Fixed income.
        string hit = NormalizeCategory(value, AssetTreatments);
        if (hit.Length > 0)
        {
            return hit;
        }

        // "NO" and "NONE" mean Exclude here, but in NormalizeEfrClass and NormalizeCreditModel
        // they map to those lists' own None values.
        return Key(value) switch
        {
            "ASSETPRICE" or "EXACTPRICE" or "ASSETPRICES" or "PRICE" or "EQUITY" => TreatmentAssetPrice,
            "FIXEDINCOME" or "EXACT" or "FI" or "BOND" or "CASHFLOWS" => TreatmentFixedIncome,
            "DELTATERMS" or "DELTA" or "DELTATERM" => TreatmentDelta,
            "BETEILIGUNG" or "PARTICIPATION" or "IMMATERIALPARTICIPATION" => TreatmentParticipation,
            "UNITLINKED" or "UL" or "UNITLINKEDBACKING" or "MATCHED" => TreatmentUnitLinked,
            "NO" or "NONE" or "EXCLUDE" or "EXCLUDED" => TreatmentExclude,
            _ => string.Empty,
        };
    }

    /// <summary>An Asset Label of Asset Prices, or empty when unknown (hedge fund/hedge fonds/hf, pe/private equity/
    /// infrastructure equity, wohnen/residential/residential real estate, geschäft/commercial/commercial real estate).</summary>
    public static string NormalizeAssetLabel(string value)
    {
        // Labels are lower case in the list, and the case-insensitive match still returns that
        // lower-case canonical spelling.
        string hit = NormalizeCategory(value, AssetLabels);
        if (hit.Length > 0)
        {
            return hit;
        }

        // "REALESTATEFUND" counts as commercial real estate, not private.
        return Key(value) switch
        {
            "EQUITY" or "SHARES" or "AKTIEN" or "EQUITIES" => LabelEquity,
            "HEDGEFUND" or "HEDGEFUNDS" or "HEDGEFONDS" or "HF" => LabelHedgeFund,
            "PE" or "PRIVATEEQUITY" or "INFRASTRUCTUREEQUITY" => LabelPrivateEquity,
            "WOHNEN" or "REALESTATEPRIVATE" or "RESIDENTIAL" or "RESIDENTIALREALESTATE" or "RESIDENTIALPROPERTY" => LabelRealEstatePrivate,
            "GESCHAFT" or "COMMERCIAL" or "REALESTATECOMMERCIAL" or "COMMERCIALREALESTATE" or "COMMERCIALPROPERTY" or "REALESTATEFUND" => LabelRealEstateCommercial,
            _ => string.Empty,
        };
    }

    /// <summary>Whether an Asset Label is one of the two real estate categories.</summary>
    public static bool IsRealEstateLabel(string label) => label == LabelRealEstatePrivate || label == LabelRealEstateCommercial;

    /// <summary>A spread class (sovereign type or credit rating band), or empty when unknown.</summary>
    public static string NormalizeSpreadClass(string value)
    {
        // Canonical spread classes are already upper-case letters only, so the key itself is the
        // canonical spelling. For example, "bbb" returns "BBB".
        string key = Key(value);
        if (SpreadClasses.Contains(key))
        {
            return key;
        }

        // "B" and "CCC" fold into "BB", the same catch-all band that SpreadClassOfRating uses
        // below investment grade.
        return key switch
        {
            "GOVERNMENT" or "GOV" or "SOVEREIGN" or "RISKFREE" => "GOVI",
            "EUROSOVEREIGN" or "EUROGOVERNMENT" => "EUGO",
            "PFANDBRIEF" or "CANTONAL" or "CANTON" or "PFANDBRIEFE" => "CANT",
            "CORPORATE" or "SWISSCORPORATE" => "CORP",
            "CCC" or "HIGHYIELD" or "SUBINVESTMENTGRADE" or "B" => "BB",
            _ => string.Empty,
        };
    }

    /// <summary>Whether a currency/spread-class pair exists in the second-row tables of the spread matrix.</summary>
    public static bool IsTemplateRow(string currency, string spreadClass) => currency switch
    {
        "CHF" => spreadClass is "GOVI" or "CANT" or "CORP" or "AAA" or "BBB" or "AA" or "BB" or "A",
        "EUR" => spreadClass is "GOVI" or "EUGO" or "AAA" or "BBB" or "AA" or "BB" or "A",
        "USD" or "GBP" => spreadClass is "GOVI" or "AAA" or "AA" or "A" or "BBB" or "BB",
        "JPY" => spreadClass is "AAA" or "AA" or "A" or "BBB" or "BB",
        _ => false,
    };

    /// <summary>An income category of the expected financial result, or empty when unknown.</summary>
    public static string NormalizeEfrClass(string value)
    {
        // Canonical names match first. "GOVI" is accepted as Government so that a spread-class
        // code also works as an income category.
        string hit = NormalizeCategory(value, EfrClasses);
        if (hit.Length > 0)
        {
            return hit;
        }

        return Key(value) switch
        {
            "MORTGAGE" or "MORTGAGES" or "HYPOTHEKEN" => EfrMortgage,
            "CORPORATE" or "CORPORATES" or "UNTERNEHMEN" or "SPREAD" => EfrCorporate,
            "EQUITIES" or "EQUITY" or "AKTIEN" => EfrEquity,
            "HEDGEFUND" or "HEDGEFUNDS" or "HEDGEFONDS" => EfrHedgeFund,
            "PRIVATEEQUITY" or "PE" => EfrPrivateEquity,
            "PROPERTY" or "REALESTATE" or "IMMOBILIEN" => EfrRealEstate,
            "SOVEREIGN" or "GOVERNMENT" or "GOVI" => EfrGovernment,
            "NO" or "NONE" or "ZERO" => EfrNone,
            _ => string.Empty,
        };
    }

    /// <summary>The per-row credit risk model of the Assets rows, or empty when unknown (one-factor aliases Merton/
    /// Einfaktormodell; Basel aliases Basel III/SA/Standard approach; no/none/exclude/no credit risk → None).</summary>
    public static string NormalizeCreditModel(string value)
    {
        // "SA" is taken as the Basel standard approach. Since matching uses whole keys, "SA" does
        // not collide with longer words.
        string hit = NormalizeCategory(value, CreditModels);
        if (hit.Length > 0)
        {
            return hit;
        }

        // The None value here shares its text "None" with EfrNone and NonLifeNone, so compare
        // against the list the value came from.
        return Key(value) switch
        {
            "ONEFACTOR" or "MERTON" or "ONEFACTORMODEL" or "EINFAKTORMODELL" => CreditOneFactor,
            "BASEL" or "BASELIII" or "STANDARDAPPROACH" or "SA" => CreditBasel,
            "NO" or "NONE" or "EXCLUDE" or "NOCREDITRISK" => CreditNone,
            _ => string.Empty,
        };
    }

    /// <summary>A mortgage class, or empty when unknown (the codes B31..B35 and English words: owner-occupied residential,
    /// other residential, owner-occupied commercial, other commercial, other/non-compliant/construction).</summary>
    public static string NormalizeMortgageClass(string value) => Key(value) switch
    {
        "B31" or "OWNEROCCUPIEDRESIDENTIAL" or "RESIDENTIALOWNEROCCUPIED" => MortgageClasses[0],
        "B32" or "OTHERRESIDENTIAL" or "RESIDENTIAL" or "RESIDENTIALINVESTMENT" => MortgageClasses[1],
        "B33" or "OWNEROCCUPIEDCOMMERCIAL" or "COMMERCIALOWNEROCCUPIED" => MortgageClasses[2],
        "B34" or "OTHERCOMMERCIAL" or "COMMERCIAL" or "COMMERCIALINVESTMENT" => MortgageClasses[3],
        "B35" or "OTHER" or "NONCOMPLIANT" or "CONSTRUCTION" => MortgageClasses[4],
        _ => string.Empty,
    };

    /// <summary>A counterparty rating class, 0–8. Accepts the number "1".."8", codes like "Class3", rating words
    /// (AAA, AA+, …) and the empty/N.R./UNRATED entry written for unrated positions (0, not a rating).</summary>
    public static int NormalizeRatingClass(string value)
    {
        // A null, empty or whitespace-only entry is the unrated class 0 and never reaches the
        // rating scale.
        string text = (value ?? string.Empty).Trim();
        if (text.Length == 0)
        {
            return 0;
        }

        string key = Key(text);
        // The "Class" prefix is stripped so that "Class3" and "class 3" read as "3". A bare
        // "Class" leaves an empty key and falls through to the rating lookup with the original
        // text.
        if (key.StartsWith("CLASS", StringComparison.Ordinal))
        {
            key = key[5..];
        }

        // Only a single digit 1..8 is taken as a number. "0", "9" and "10" are not, and they go on
        // to the word checks and the rating scale.
        if (key.Length == 1 && key[0] is >= '1' and <= '8')
        {
            return key[0] - '0';
        }

        // These unrated words are checked on the key, so "N.R." and "n r" both match them.
        if (key is "NR" or "UNRATED" or "NOTRATED" or "WR")
        {
            return 0;
        }

        // The trimmed original text is passed, not the key, so notch signs such as "AA+" keep
        // their "+" for the rating scale.
        return RatingClassOf(text);
    }

    /// <summary>The counterparty rating class of a rating notch, by its scale band: AAA → 1 down to CCC → 7, CC/C/D → 8
    /// (default states); empty and unknown notches → 0 (unrated).</summary>
    public static int RatingClassOf(string rating) => RatingScale.Band(RatingScale.CanonicalNotch(rating)) switch
    {
        "AAA" => 1,
        "AA" => 2,
        "A" => 3,
        "BBB" => 4,
        "BB" => 5,
        "B" => 6,
        "CCC" => 7,
        "CC" or "C" or "D" => 8,
        _ => 0,
    };

    /// <summary>The rating class of a CQS 0–6 (CQS + 1), or 0 outside that range.</summary>
    public static int RatingClassOfCqs(int cqs) => cqs is < 0 or > 6 ? 0 : cqs + 1;

    /// <summary>The Spread class of a rating class: the investment-grade bands by name, everything below investment grade
    /// mapping to BB.</summary>
    public static string SpreadClassOfRating(int ratingClass) => ratingClass switch
    {
        1 => "AAA",
        2 => "AA",
        3 => "A",
        4 => "BBB",
        _ => "BB",
    };

    /// <summary>The default-probability counterparty class of a set of exposures: exposures without a class 1..8 are
    /// skipped; the result is the highest class whose midpoint to the next better class the exposure-weighted default
    /// probability still reaches (0 = no exposure).</summary>
    public static int CounterpartyClass(IEnumerable<(double EJ, int Cqs)> exposures)
    {
        // Every exposure counts by its absolute size, so a negative EJ adds weight like a positive
        // one. The weights use ClassDefaultProbabilities in class order 1..8.
        double total = 0, weighted = 0;
        foreach ((double ej, int cqs) in exposures)
        {
            // Despite the tuple name Cqs, this takes a counterparty class 1..8, not a CQS 0–6.
            // Class 0 (unrated) and anything outside 1..8 adds nothing to the total or the
            // weighted sum.
            if (cqs is < 1 or > 8)
            {
                continue;
            }

            double magnitude = System.Math.Abs(ej);
            total += magnitude;
            weighted += magnitude * ClassDefaultProbabilities[cqs - 1];
        }

        // The total stays 0 when every class was skipped or every exposure was zero. That case
        // means no exposure and returns 0, which also avoids dividing by zero below.
        if (total <= 0)
        {
            return 0;
        }

        // Worked example: 100 in class 1 and 100 in class 5 give (100 × 0.0003 + 100 × 0.01144) /
        // 200 = 0.00587. The midpoints are 0.00045, 0.00071, 0.001655 and then 0.006965, so the
        // result is class 4.
        double pd = weighted / total;
        // Class 1 is the floor: a pd below the first midpoint (0.00045) stays class 1.
        int chosen = 1;
        // The loop never stops early. The probabilities rise from class to class, so the midpoints
        // rise too, and the last midpoint reached decides the class. Reordering the probability
        // list would break this.
        for (int i = 1; i < ClassDefaultProbabilities.Count; i++)
        {
            double bound = (ClassDefaultProbabilities[i - 1] + ClassDefaultProbabilities[i]) / 2;
            // The 1e-15 slack lets a pd that sits exactly on a midpoint, give or take
            // floating-point rounding, count as reaching it. The worse class then wins the tie.
            if (pd >= bound - 1e-15)
            {
                chosen = i + 1;
            }
        }

        return chosen;
    }

    /// <summary>A business section of the liability tables, or empty when unknown.</summary>
    public static string NormalizeBusiness(string value)
    {
        // A canonical business name matches first. A bare "LIFE" then means traditional life,
        // never unit-linked or BVG.
        string hit = NormalizeCategory(value, Businesses);
        if (hit.Length > 0)
        {
            return hit;
        }

        // "PC" and "GENERAL" lead to Non-life here, just as they lead to the Non-life branch in
        // NormalizeBranch.
        return Key(value) switch
        {
            "LIFE" or "LEBEN" or "LIFETRADITIONAL" or "TRADITIONALLIFE" or "LEBENEINZEL" => BusinessLife,
            "UNITLINKED" or "LIFEUNITLINKED" or "LEBENUL" or "UL" or "FONDSGEBUNDEN" => BusinessUnitLinked,
            "LIFEBVG" or "BVG" or "LEBENBVG" or "OCCUPATIONALPENSION" or "GROUPPENSION" or "LIFEOCCUPATIONALPENSIONBVG" => BusinessBvg,
            "KRANKEN" or "VVG" or "HEALTH" or "HEALTHVVG" => BusinessHealth,
            "NONLIFE" or "SCHADEN" or "GENERAL" or "PC" or "PROPERTYANDCASUALTY" => BusinessNonLife,
            _ => string.Empty,
        };
    }

    /// <summary>Whether a business is one of the three life sections.</summary>
    public static bool IsLifeBusiness(string business) => business == BusinessLife || business == BusinessUnitLinked || business == BusinessBvg;

    /// <summary>The cash-flow type tag of a business ("Kranken", "Schaden" or "Leben").</summary>
    public static string CashflowType(string business) => business switch
    {
        BusinessHealth => "Kranken",
        BusinessNonLife => "Schaden",
        _ => "Leben",
    };

    /// <summary>A Switzerland or Foreign booking country, or empty when unknown.</summary>
    public static string NormalizeCountry(string value) => Key(value) switch
    {
        "SWITZERLAND" or "SCHWEIZ" or "CH" or "LI" or "CHE" or "LIECHTENSTEIN" or "DOMESTIC" or "SWISS" => CountrySwitzerland,
        "DEUTSCHLAND" or "FOREIGN" or "AUSLAND" or "ITALIEN" or "OTHER" or "ABROAD" or "FRANKREICH" => CountryForeign,
        _ => string.Empty,
    };

    /// <summary>The non-life projection-file code of a canonical non-life line, or empty when it is not one of the
    /// standard model lines.</summary>
    public static string NonLifeLineCode(string line)
        => NonLifeLineCodes.FirstOrDefault(x => x.Line == line).Code ?? string.Empty;

    /// <summary>A canonical non-life line: the standard model lines by name, file code ("1".."13", "3b", "5a", "5b") or
    /// clear synonym. Empty when unknown.</summary>
    public static string NormalizeNonLifeLine(string value)
    {
        string hit = NormalizeCategory(value, NonLifeLines);
        if (hit.Length > 0)
        {
            return hit;
        }

        // The file codes are tried before the synonyms, so "1" maps to the motor liability line.
        // Codes are compared by key on both sides, so "3b" and "3 B" both match "3B".
        string key = Key(value);
        // FirstOrDefault over value tuples yields (null, null) on no match, so a null Line means
        // no file code matched. This is why the check below tests for null and not for empty.
        string code = NonLifeLineCodes.FirstOrDefault(x => Key(x.Code) == key).Line;
        if (code != null)
        {
            return code;
        }

        // Each index refers to the position in NonLifeLineCodes, 0 to 14. Inserting or reordering
        // a line there shifts every mapping here. "HEALTH" maps to the individual health line
        // here, independently of the Health branch and business elsewhere.
        return key switch
        {
            "MFH" or "MOTORLIABILITY" or "MOTORTPL" or "MOTORTHIRDPARTYLIABILITY" or "MOTORFAHRZEUGHAFTPFLICHT" => NonLifeLines[0],
            "MFK" or "MOTOROWNDAMAGE" or "MOTORHULL" or "MOTORFAHRZEUGKASKO" or "MOTOR" => NonLifeLines[1],
            "PROPERTYDAMAGE" or "PROPERTY" or "HOUSEHOLD" or "SACH" or "FIRE" => NonLifeLines[2],
            "ESP" or "ESPOOL" or "ELEMENTARSCHADENPOOL" or "NATURALHAZARDPOOL" => NonLifeLines[3],
            "LIABILITY" or "HAFTPFLICHT" or "GENERALLIABILITY" or "THIRDPARTYLIABILITY" => NonLifeLines[4],
            "UVG" or "ACCIDENTUVG" or "WORKERSCOMPENSATION" => NonLifeLines[5],
            "UVGRENTEN" or "UVGANNUITIES" => NonLifeLines[6],
            "ACCIDENT" or "UNFALL" or "PERSONALACCIDENT" or "UNFALLOHNEUVG" => NonLifeLines[7],
            "KTG" or "DAILYALLOWANCE" or "COLLECTIVEDAILYALLOWANCE" or "KOLLEKTIVTAGGELD" => NonLifeLines[8],
            "HEALTH" or "INDIVIDUALHEALTH" or "EINZELKRANKEN" => NonLifeLines[9],
            "TRANSPORT" or "CARGO" or "MARINE" or "MARINEHULL" => NonLifeLines[10],
            "AVIATION" or "LUFTFAHRT" => NonLifeLines[11],
            "CREDIT" or "SURETY" or "FINANZUNDKAUTION" or "FINANCIALLOSS" or "CREDITANDSURETY" => NonLifeLines[12],
            "LEGAL" or "RECHTSSCHUTZ" or "LEGALEXPENSES" => NonLifeLines[13],
            "OTHER" or "ANDERE" or "TRAVEL" or "ASSISTANCE" => NonLifeLines[14],
            _ => string.Empty,
        };
    }

    /// <summary>The balance-sheet lines of Other liabilities, or empty when unknown (English words and the
    /// deposits/reinsurance-deposits line).</summary>
    public static string NormalizeBalanceSheetLine(string value)
    {
        // A canonical balance-sheet line matches first. "PENSIONS" then counts as a non-technical
        // provision, not as debt.
        string hit = NormalizeCategory(value, BalanceSheetLines);
        if (hit.Length > 0)
        {
            return hit;
        }

        return Key(value) switch
        {
            "BONDS" or "LOANS" or "DEBT" or "BORROWINGS" or "INTERESTBEARING" => OtherBonds,
            "SUBORDINATED" or "SUBORDINATEDDEBT" or "HYBRID" => OtherSubordinated,
            "DEPOSITSRETAINED" or "DEPOSITS" or "REINSURANCEDEPOSITS" => OtherDeposits,
            "PROVISIONS" or "PENSIONS" or "NONTECHNICALPROVISIONS" or "PENSIONOBLIGATIONS" => OtherNonTechnical,
            "ACCRUALS" or "ACCRUED" or "DEFERREDINCOME" => OtherAccrued,
            "OTHER" or "OTHERLIABILITIES" or "PAYABLES" => OtherOther,
            _ => string.Empty,
        };
    }

    /// <summary>A trade filter treatment: forward prices, options (delta), or excluded; empty when unknown.</summary>
    public static string NormalizeTradeTreatment(string value)
    {
        // The trade list has no Asset price or Fixed income entries, so those words stay unknown
        // here even though they are valid asset treatments.
        string hit = NormalizeCategory(value, TradeTreatments);
        if (hit.Length > 0)
        {
            return hit;
        }

        // Forward is the only treatment unique to trades. Delta and Exclude reuse the asset
        // treatment strings, so equal text means the same treatment in both tables.
        return Key(value) switch
        {
            "FORWARD" or "FORWARDS" or "FXFORWARD" or "INDEXFORWARD" => TradeForward,
            "DELTA" or "DELTATERMS" => TreatmentDelta,
            "EXCLUDE" or "EXCLUDED" or "NONE" => TreatmentExclude,
            _ => string.Empty,
        };
    }

    /// <summary>A scenario label to its canonical label (trimmed, case-insensitive, spaces removed — "s2.1"
    /// reads as "S2.1"); empty when unknown.</summary>
    public static string NormalizeScenarioLabel(string value)
    {
        // The Key helper is not used here because the scenario labels contain a dot that must
        // survive. Only spaces are removed: "s2.1" becomes "S2.1", while a tab inside the label
        // stays and does not match.
        string text = (value ?? string.Empty).Trim().ToUpperInvariant().Replace(" ", string.Empty, StringComparison.Ordinal);
        // Only FinmaScenarios is searched, so macro labels such as "S1.1" return empty. "S4.1" and
        // "S4.2" resolve through their FINMA entries.
        return FinmaScenarios.FirstOrDefault(x => x.Label == text).Label ?? string.Empty;
    }

    /// <summary>A factor profile to its canonical upload key, or empty when unknown (keys are matched ignoring
    /// case and spaces/dashes/dots).</summary>
    public static string NormalizeProfileName(string value)
    {
        // An exact match, trimmed and case-insensitive, wins first. The key match below drops the
        // dots too, so "lifemvm capital option" still finds "LifeMvm.Capital option".
        string hit = ProfileNames.FirstOrDefault(x => x.Equals((value ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase));
        if (hit != null)
        {
            return hit;
        }

        string key = Key(value);
        // The key match returns the first hit in ProfileNames order. No two profile keys collapse
        // to the same letters, so the order does not change the result today.
        return ProfileNames.FirstOrDefault(x => Key(x) == key) ?? string.Empty;
    }

    /// <summary>The definition of a Canada item by key, or null when unknown.</summary>
    public static CanadaItemDefinition Item(string key)
        => Items.FirstOrDefault(x => x.Key.Equals((key ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>The ordered fields of the per-business asset table columns.</summary>
    public static IReadOnlyList<string> AssetColumnFields { get; } = new[] { "Treatment", "Label", "SpreadClass", "RowCurrency", "EfrClass", "CreditModel", "CounterpartyId", "RatingClass", "PositionClass", "Migration", "MortgageClass", "LoanToValue", "RiskWeight" };

    /// <summary>The ordered fields of the direct liability table columns.</summary>
    public static IReadOnlyList<string> LiabilityColumnFields { get; } = new[] { "Business", "Line", "Country", "GuaranteedBonus", "ReinsurerRatingClass", "ReinsurerId" };

    /// <summary>The ordered fields of the Other liabilities table columns.</summary>
    public static IReadOnlyList<string> OtherLiabilityColumnFields { get; } = new[] { "BalanceSheetLine", "Treatment" };

    /// <summary>The ordered fields of the trade table columns.</summary>
    public static IReadOnlyList<string> TradeColumnFields { get; } = new[] { "Treatment", "CounterpartyRatingClass", "Collateral", "RiskWeight" };

    /// <summary>The Assets row currencies of the template.</summary>
    public static IReadOnlyList<string> Currencies { get; } = new[] { "CHF", "EUR", "USD", "GBP", "JPY" };

    /// <summary>The SST currencies of the spread matrix.</summary>
    public static IReadOnlyList<string> SstCurrencies { get; } = new[] { "CHF", "EUR", "USD", "GBP" };

    /// <summary>Branches of the liability tables.</summary>
    public static IReadOnlyList<string> Branches { get; } = new[] { BranchLife, BranchNonLife, BranchHealth };

    /// <summary>The non-life calculation methods of the standard model.</summary>
    public static IReadOnlyList<string> NonLifeModes { get; } = new[] { NonLifeStandard, NonLifeLognormal, NonLifeDistribution, NonLifeNone };

    /// <summary>The non-life losses bases of the standard model (global, all amounts net or all gross).</summary>
    public static IReadOnlyList<string> NonLifeBases { get; } = new[] { BasisNet, BasisGross };

    /// <summary>Treatments of the rows of the Assets sheet: asset prices, exact fixed income, delta terms, the immaterial
    /// participations, unit-linked backing, and excluded rows (cash and the like).</summary>
    public static IReadOnlyList<string> AssetTreatments { get; } = new[] { TreatmentAssetPrice, TreatmentFixedIncome, TreatmentDelta, TreatmentParticipation, TreatmentUnitLinked, TreatmentExclude };

    /// <summary>Asset Labels of the hedgeable rows (Asset Prices).</summary>
    public static IReadOnlyList<string> AssetLabels { get; } = new[] { LabelEquity, LabelHedgeFund, LabelPrivateEquity, LabelRealEstatePrivate, LabelRealEstateCommercial };

    /// <summary>The spread classes of the sovereign and rating columns.</summary>
    public static IReadOnlyList<string> SpreadClasses { get; } = new[] { "GOVI", "EUGO", "CANT", "CORP", "AAA", "AA", "A", "BBB", "BB" };

    /// <summary>The values of the column AssetClass of Asset Prices: the income categories of the expected financial result.</summary>
    public static IReadOnlyList<string> EfrClasses { get; } = new[] { EfrMortgage, EfrCorporate, EfrEquity, EfrHedgeFund, EfrPrivateEquity, EfrRealEstate, EfrGovernment, EfrNone };

    /// <summary>CreditRiskModel values of the Assets rows.</summary>
    public static IReadOnlyList<string> CreditModels { get; } = new[] { CreditOneFactor, CreditBasel, CreditNone };

    /// <summary>The B.3.1-B.3.5 Swiss mortgage classes, in order.</summary>
    public static IReadOnlyList<string> MortgageClasses { get; } = new[] { "B.3.1", "B.3.2", "B.3.3", "B.3.4", "B.3.5" };

    /// <summary>The default probability of each counterparty class 1..8, indexed 0..7.</summary>
    public static IReadOnlyList<double> ClassDefaultProbabilities { get; } = new[] { 0.0003, 0.0006, 0.00082, 0.00249, 0.01144, 0.03212, 0.08058, 0.22131 };

    /// <summary>The business sections of the tables (life traditional, unit-linked, BVG, health, non-life).</summary>
    public static IReadOnlyList<string> Businesses { get; } = new[] { BusinessLife, BusinessUnitLinked, BusinessBvg, BusinessHealth, BusinessNonLife };

    /// <summary>The booking countries of the direct insurance tables.</summary>
    public static IReadOnlyList<string> Countries { get; } = new[] { CountrySwitzerland, CountryForeign };

    /// <summary>The standard non-life model lines, in order (the file code and name of the projection files).</summary>
    public static IReadOnlyList<(string Code, string Line)> NonLifeLineCodes { get; } = new[]
    {
        ("1", "Motor liability (MFH)"),
        ("2", "Motor hull (MFK)"),
        ("3", "Property (Sach)"),
        ("3b", "Natural hazard pool (ES-Pool)"),
        ("4", "General liability (Haftpflicht)"),
        ("5a", "Accident UVG (non-annuity)"),
        ("5b", "UVG annuities"),
        ("6", "Accident other (Unfall ohne UVG)"),
        ("7", "Collective daily allowance (KTG)"),
        ("8", "Individual health (Einzelkranken)"),
        ("9", "Marine (Transport)"),
        ("10", "Aviation (Luftfahrt)"),
        ("11", "Credit and surety (Finanz und Kaution)"),
        ("12", "Legal expenses (Rechtsschutz)"),
        ("13", "Other (Andere)"),
    };

    /// <summary>The canonical display names of the standard non-life model lines, in order.</summary>
    public static IReadOnlyList<string> NonLifeLines { get; } = NonLifeLineCodes.Select(x => x.Line).ToArray();

    /// <summary>The balance-sheet lines of Other liabilities, in order.</summary>
    public static IReadOnlyList<string> BalanceSheetLines { get; } = new[] { OtherBonds, OtherSubordinated, OtherDeposits, OtherNonTechnical, OtherAccrued, OtherOther };

    /// <summary>Other liabilities treatments: options (delta), or excluded.</summary>
    public static IReadOnlyList<string> OtherLiabilityTreatments { get; } = new[] { TreatmentDelta, TreatmentExclude };

    /// <summary>The trade table treatments: forward prices compared market to book, options with delta terms, excluded.</summary>
    public static IReadOnlyList<string> TradeTreatments { get; } = new[] { TradeForward, TreatmentDelta, TreatmentExclude };

    /// <summary>The FINMA scenarios: label, description and probability.</summary>
    public static IReadOnlyList<(string Label, string Description, double Probability)> FinmaScenarios { get; } = new[]
    {
        ("S2.1", "Default of reinsurers", 0.005),
        ("S3.1", "Longevity", 0.005),
        ("S3.2", "Disability", 0.005),
        ("S3.3", "Lapse", 0.001),
        ("S3.4", "Stadium panic", 0.005),
        ("S3.5", "Industrial accident", 0.005),
        ("S3.6", "Company outing", 0.005),
        ("S3.7", "Under-reserving", 0.005),
        ("S4.1", "Financial distress (insurance part)", 0.005),
        ("S4.2", "Pandemic (insurance part)", 0.01),
        ("U1.1", "Terrorism", 0.005),
        ("U1.2", "Real estate concentration", 0.01),
        ("U1.3", "Concentration", 0.005),
        ("U1.4", "Concentration", 0.005),
        ("U1.5", "Concentration", 0.005),
        ("U1.6", "Concentration", 0.005),
        ("U1.7", "Scenario prescribed by FINMA", 0.005),
        ("U2.1", "Own scenario", 0.005),
        ("U2.2", "Own scenario", 0.005),
        ("U2.3", "Own scenario", 0.005),
        ("U2.4", "Own scenario", 0.005),
        ("U2.5", "Own scenario", 0.005),
        ("U2.6", "Own scenario", 0.005),
        ("U2.7", "Own scenario", 0.005),
        ("U2.8", "Own scenario", 0.005),
        ("U2.9", "Own scenario", 0.005),
    };

    /// <summary>The macroeconomic scenarios (market shocks): label and description.</summary>
    public static IReadOnlyList<(string Label, string Description)> MacroScenarios { get; } = new[]
    {
        ("S1.1", "Global recession"),
        ("S1.2", "Global depression"),
        ("S1.3", "Swiss real estate crisis"),
        ("S1.4", "Decoupling"),
        ("S4.1", "Financial distress (market part)"),
        ("S4.2", "Pandemic (market part)"),
    };

    /// <summary>The upload keys of the health and life factor profiles.</summary>
    public static IReadOnlyList<string> ProfileNames { get; } = new[]
    {
        ProfileHealthMvm, ProfileHealthCashflows,
        "LifeMvm.Mortality", "LifeMvm.Longevity", "LifeMvm.Disability",
        "LifeMvm.Reactivation", "LifeMvm.Costs", "LifeMvm.Lapses",
        ProfileCapitalOption, ProfileCostBvg, ProfileLapsesBvg,
    };

    /// <summary>The nine life factor names, in factor table order.</summary>
    public static IReadOnlyList<string> LifeFactors { get; } = new[]
    {
        "Mortality", "Longevity", "Disability",
        "Reactivation", "Costs", "Lapses",
        "Capital option", "Cost BVG", "Lapses BVG",
    };

    /// <summary>The Canada item definitions, in input order.</summary>
    public static IReadOnlyList<CanadaItemDefinition> Items { get; } = new[]
    {
        new CanadaItemDefinition("OwnShares", "Own shares held, deducted from the core capital (template RBC!E9).", "0.", false),
        new CanadaItemDefinition("IntangibleAssets", "Intangible assets including goodwill, deducted from the core capital (RBC!E11).", "0.", false),
        new CanadaItemDefinition("DeferredTaxRealEstate", "Deferred taxes on real estate, deducted from the core capital (RBC!E12).", "0.", false),
        new CanadaItemDefinition("AnticipatedDividends", "Anticipated dividends and distributions, deducted from the core capital (RBC!E13).", "0.", false),
        new CanadaItemDefinition("PlannedCapitalRepayments", "Planned capital repayments, deducted from the core capital (RBC!E14).", "0.", false),
        new CanadaItemDefinition("OtherDeductions", "Other deductions from the core capital (RBC!E15).", "0.", false),
        new CanadaItemDefinition("Tier1RacCore", "Tier 1 risk-absorbing capital instruments counted in the core capital (RBC!E21; outside the net assets).", "0.", false),
        new CanadaItemDefinition("SupplementaryCapital", "Supplementary capital (risk-absorbing capital instruments counted as supplementary capital, RBC!E36).", "0.", false),
        new CanadaItemDefinition("RunOffAdjustment", "Other differences between the going-concern and the run-off RTK (life business), subtracted from the run-off RTK.", "Only the SST fixed-cost provision (CHF 15 Mio. + 0.075% of the assets, at most CHF 50 Mio.).", false),

        new CanadaItemDefinition("ValueRak", "Discounted nominal of the risk-absorbing capital counted in the RTK that matures within 12 months (General Inputs!D8): added to the target capital.", "0.", false),
        new CanadaItemDefinition("AdditionalEffectsOnTc", "Other effects on the target capital (General Inputs!D11), positive increases it.", "0.", false),
        new CanadaItemDefinition("ValueCoC", "Cost of capital of the current year (MVM CY) entered manually (General Inputs!D9); FINMA requires the automatic calculation from SST 2026.", "Automatic: CoC × e^(−r1) × (ES life + ES non-life + ES health + ES of the expected insurance result + credit risk + NHMR).", false),
        new CanadaItemDefinition("ExpectedInsuranceResult", "Expected insurance result of next year (General Inputs!D12), positive = profit; replaces the non-life and health expected results.", "Non-life: written premium − expenses − expected claims × the CY pattern PVF − other items (Non-life lines section); health: ExpectedInsuranceResultHealth; life 0.", false),
        new CanadaItemDefinition("ExpectedInsuranceResultHealth", "Expected insurance result of the KTG business next year (Health Template C10).", "0.", false),
        new CanadaItemDefinition("MvmNonLife", "Non-life MVM before the non-hedgeable market risk (General Inputs!D17), replacing the modelled value.", "Modelled: 6% × Σ discounted future expected shortfalls of PY, CY and URR (decay method, Schaden §3.10).", false),
        new CanadaItemDefinition("MvmHealth", "Health MVM (General Inputs!D18, from the Health Template HE_MVM).", "0.", false),
        new CanadaItemDefinition("BeTildeHealth", "BẼ Kranken of the NHMR factor (General Inputs!D16, from the Health Template).", "The present value of the health insurance cash flows.", false),
        new CanadaItemDefinition("NonLifeCreditRisk", "Credit risk of the non-life insurance positions for the non-life MVM and the CoC (Non Life and Health (MVM)!C11).", "8% × the Basel risk-weighted reinsurance recoverables of the non-life blocks.", false),

        new CanadaItemDefinition("ParticipationValue", "Immaterial participations not entered as Assets rows (Asset Prices!F7), reporting currency.", "0 (Assets rows with SST_Treatment Participation are added).", false),
        new CanadaItemDefinition("EfrDeltaReturn", "Expected excess return of the delta-modelled positions (Expected Financial Result row 'Delta-Restterm'), decimal.", "0.", true),
        new CanadaItemDefinition("EfrParticipationDividends", "Expected dividends of SST-subject participations (Expected Financial Result row 'SST-pflichtige Beteiligungen', return 100%).", "0.", false),

        new CanadaItemDefinition("LifeAdditionMortality", "Addition to the mortality exposure (change in RTK, negative = loss), e.g. BVG active insured.", "0.", false),
        new CanadaItemDefinition("LifeAdditionLongevity", "Addition to the longevity exposure (change in RTK), e.g. BVG pensioners.", "0.", false),
        new CanadaItemDefinition("LifeAdditionDisability", "Addition to the disability exposure (change in RTK).", "0.", false),
        new CanadaItemDefinition("LifeAdditionReactivation", "Addition to the reactivation exposure (change in RTK).", "0.", false),
        new CanadaItemDefinition("LifeAdditionCosts", "Addition to the costs exposure (change in RTK).", "0.", false),
        new CanadaItemDefinition("LifeAdditionLapses", "Addition to the lapse exposure (change in RTK).", "0.", false),
        new CanadaItemDefinition("LifeAdditionCapitalOption", "Capital option exposure: capital take-up ratio × 0.9 or × 1.1, the adverse direction (change in RTK).", "0 (no capital option modelled).", false),
        new CanadaItemDefinition("LifeAdditionCostBvg", "Addition to the BVG costs exposure (all BVG costs × 1.25; change in RTK).", "0.", false),
        new CanadaItemDefinition("LifeAdditionLapsesBvg", "Addition to the BVG lapse exposure (lapses × 1.40; change in RTK).", "0.", false),

        new CanadaItemDefinition("HealthSigmaEk", "Standard deviation of the individual health (EK) risk σ_EK (Health!E7), reporting currency.", "0.", false),
        new CanadaItemDefinition("HealthSigmaKtg", "Standard deviation of the collective daily allowance (KTG) risk σ_KTG (Health!E8); blank = from the KTG items.", "From HealthKtgExpectedClaims and HealthKtgClaimCount (Kranken §6), else 0.", false),
        new CanadaItemDefinition("HealthAsEffect", "Effect of the anti-selection scenario on the RTK (Health!H7; negative = loss).", "0.", false),
        new CanadaItemDefinition("HealthAsProbability", "Probability of the anti-selection scenario (Health!I7).", "0.5%.", true),
        new CanadaItemDefinition("HealthKtgEffect", "Effect of the KTG scenario (claims × 2) on the RTK (Health!H8; negative = loss).", "− HealthKtgExpectedClaims.", false),
        new CanadaItemDefinition("HealthKtgProbability", "Probability of the KTG scenario (Health!I8).", "0.5%.", true),
        new CanadaItemDefinition("HealthKtgExpectedClaims", "Expected annual KTG claims after reinsurance (L of Kranken §6).", "0.", false),
        new CanadaItemDefinition("HealthKtgClaimCount", "Expected number of KTG claims (μ_N of Kranken §6).", "No random risk part (CV = 8%).", false),

        new CanadaItemDefinition("NonLifeMu", "μ of the lognormal distribution of the discounted non-life losses (NonLifeMode Lognormal; Non Life!G18), for the losses in Mio. of the SST currency.", "Required in the Lognormal mode.", true),
        new CanadaItemDefinition("NonLifeSigma", "σ of the lognormal distribution (NonLifeMode Lognormal; Non Life!H18).", "Required in the Lognormal mode.", true),

        new CanadaItemDefinition("ExpectedTargetCapital", "Optional: the target capital of the FINMA tool or the SST report, to reconcile the result.", "No reconciliation.", false),
        new CanadaItemDefinition("ExpectedRtk", "Optional: the risk-bearing capital of the FINMA tool or the SST report.", "No reconciliation.", false),
        new CanadaItemDefinition("ExpectedSstRatio", "Optional: the SST ratio of the FINMA tool or the SST report.", "No reconciliation.", true),
    };

    /// <summary>Item keys whose value can be negative.</summary>
    public static IReadOnlyList<string> SignedItems { get; } = new[]
    {
        "RunOffAdjustment", "AdditionalEffectsOnTc", "ExpectedInsuranceResult",
        "ExpectedInsuranceResultHealth", "EfrDeltaReturn",
        "LifeAdditionMortality", "LifeAdditionLongevity", "LifeAdditionDisability",
        "LifeAdditionReactivation", "LifeAdditionCosts", "LifeAdditionLapses",
        "LifeAdditionCapitalOption", "LifeAdditionCostBvg", "LifeAdditionLapsesBvg",
        "HealthAsEffect", "HealthKtgEffect", "NonLifeMu", "OtherDeductions",
    };
}
