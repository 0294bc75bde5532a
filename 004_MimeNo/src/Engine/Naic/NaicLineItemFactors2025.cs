/*
 * Supplies built-in factor tables and turns them into factor-input rows for life/fraternal,
 * property-casualty and health formulas. Static arrays and tuple lists hold the rates. Private
 * helpers (LifeGap, PcGap, HealthGap) stamp each rate into a row with the pack id, formula type,
 * formula year and an enabled flag. The public Create methods call those helpers in a fixed order
 * to build each list. The shared HealthUnderwriting list feeds all three formulas under different
 * schedule codes. StatutoryReserveFactors lays caller overrides over the AVR/IMR defaults, and
 * IsStatutoryReserveKey tests whether a key belongs to that table.
 */
using MimeNo.Models;

namespace MimeNo.Engine.Naic
{
/// <summary>
/// 2025 by-line-of-business NAIC RBC built-in factor schedules beyond the general-account life
/// and P&amp;C scopes: Health XR007-XR022 plus the P&amp;C and life gaps PR012, PR019-PR021 and
/// LR009-LR017. Factors whose rate is not stated in the 2025 forecasting instructions or the
/// proposal are documented approximations with an explicit source note.
/// </summary>
public static class NaicLineItemFactors2025
{
    // 2025-CA bond factors (NAIC RBC proposal 2024-25-CA, P&C PR006 / Health XR007).
    public const string BondFactorSource = "NAIC RBC proposal 2024-25-CA (P&C PR006 / Health XR007 bond factors, effective year-end 2025)";
    public const string BondFactorUrl = "https://content.naic.org/sites/default/files/inline-files/Att08_2024-25-CA.pdf";
    /// <summary>
    /// The source strings below are copied into each row's Source field, so every factor carries
    /// its citation; ApproximationSource marks rates labelled as approximations.
    /// </summary>
    public const string InvestmentComparisonSource = "NAIC investment RBC factor comparison — Life, P&C and Health (updated 2018-03-05)";
    public const string HealthInstructionsSource = "NAIC Health RBC Forecasting & Instructions (XR007-XR010 narrative)";
    public const string PcInstructionsSource = "NAIC P&C RBC Forecasting & Instructions 2024 (PR003-PR011 narrative)";
    public const string HealthUnderwritingSource = "NAIC 2024 Life RBC instructions — health underwriting factors incl. 2024-09-CA investment-income adjustment";
    public const string OtherHealthSource = "NAIC RBC proposal 2024-10-P (PR019 other health 12.0%, LTC 10.0%)";
    public const string ApproximationSource = "Built-in approximation — confirm against the 2025 forecasting & instructions";

    // Health underwriting tier thresholds (USD).
    public const double MedicalTier1UpperUsd = 3_000_000;
    public const double MedicalTier2UpperUsd = 25_000_000;
    public const double DisabilityTierUpperUsd = 50_000_000;
    public const double LongTermCareTierUpperUsd = 35_000_000;
    public const double AdministrativeTierUpperUsd = 25_000_000;

    /// <summary>
    /// Both bond tables pair by index with NaicLineItemCatalog.Designations, and each rises from
    /// lowest to highest risk. Both hold 20 entries, and the builder loops index Designations up to
    /// that length, so Designations must have at least 20 entries or the loops throw.
    /// </summary>
    static readonly double[] PcBondFactors = { 0.002, 0.004, 0.006, 0.008, 0.010, 0.013, 0.015, 0.018, 0.021, 0.025, 0.055, 0.060, 0.066, 0.071, 0.077, 0.087, 0.098, 0.109, 0.120, 0.300 };
    static readonly double[] HealthBondFactors = { 0.003, 0.005, 0.008, 0.011, 0.014, 0.016, 0.019, 0.022, 0.025, 0.031, 0.069, 0.076, 0.083, 0.089, 0.097, 0.110, 0.123, 0.137, 0.151, 0.300 };
    /// <summary>
    /// Preferred classes come from the index plus one: entry 0 becomes NAIC 1 at 0.003, and entry 5
    /// becomes NAIC 6 at 0.300. The same six rates serve both the P&amp;C and the health builders.
    /// </summary>
    static readonly double[] PreferredFactors = { 0.003, 0.010, 0.020, 0.045, 0.100, 0.300 };

    /// <summary>
    /// Each tuple is key, rate, source and note, with 20 entries. The T1/T2/T3 key suffixes
    /// correspond to the tier thresholds above only through the note text; nothing in this class
    /// splits amounts into tiers. The builders reuse the note as the statement line.
    /// </summary>
    public static IReadOnlyList<(string Key, double Factor, string Source, string Note)> HealthUnderwriting { get; } =
    [
        ("H-UW-MEDICAL-T1", 0.1427, HealthUnderwritingSource, "Comprehensive medical — first $3m of underwriting-risk claims."),
        ("H-UW-MEDICAL-T2", 0.1427, HealthUnderwritingSource, "Comprehensive medical — $3m to $25m."),
        ("H-UW-MEDICAL-T3", 0.0832, HealthUnderwritingSource, "Comprehensive medical — over $25m."),
        ("H-UW-MEDSUPP-T1", 0.0973, HealthUnderwritingSource, "Medicare supplement — first $3m."),
        ("H-UW-MEDSUPP-T2", 0.0596, HealthUnderwritingSource, "Medicare supplement — $3m to $25m."),
        ("H-UW-MEDSUPP-T3", 0.0596, HealthUnderwritingSource, "Medicare supplement — over $25m."),
        ("H-UW-DENTAL-T1", 0.1143, HealthUnderwritingSource, "Dental and vision — first $3m."),
        ("H-UW-DENTAL-T2", 0.0706, HealthUnderwritingSource, "Dental and vision — $3m to $25m."),
        ("H-UW-DENTAL-T3", 0.0706, HealthUnderwritingSource, "Dental and vision — over $25m."),
        ("H-UW-OTHER", 0.12, OtherHealthSource, "Other health premium factor."),
        ("H-UW-DI-PREMIUM-T1", 0.35, ApproximationSource, "Disability income premium — first $50m (built-in approximation)."),
        ("H-UW-DI-PREMIUM-T2", 0.15, ApproximationSource, "Disability income premium — over $50m (built-in approximation)."),
        ("H-UW-DI-RESERVE-T1", 0.05, ApproximationSource, "Disability income claim reserves — first $50m (built-in approximation)."),
        ("H-UW-DI-RESERVE-T2", 0.04, ApproximationSource, "Disability income claim reserves — over $50m (built-in approximation)."),
        ("H-UW-LTC-PREMIUM-T1", 0.10, OtherHealthSource, "Long-term care premium — first $35m."),
        ("H-UW-LTC-PREMIUM-T2", 0.03, ApproximationSource, "Long-term care premium — over $35m (built-in approximation)."),
        ("H-UW-LTC-RESERVE", 0.05, ApproximationSource, "Long-term care claim reserves (built-in approximation)."),
        ("H-UW-ADMIN-T1", 0.07, ApproximationSource, "Health administrative expenses — first $25m."),
        ("H-UW-ADMIN-T2", 0.04, ApproximationSource, "Health administrative expenses — over $25m."),
        ("H-UW-GUARANTY-FUND", 0.005, ApproximationSource, "Premiums subject to guaranty-fund assessment (built-in approximation)."),
    ];

    public const string StatutoryReserveSource = "Built-in approximation — validate against the NAIC Annual Statement Instructions (Life), Asset Valuation Reserve default and equity component factor tables";

    /// <summary>AVR and IMR roll-forward factor components.</summary>
    public static IReadOnlyList<(string Key, string DesignationScore, bool Maximum, double Factor, string Note)> StatutoryReserveRollForward { get; } =
    [
        ("L-AVR-BASIC-NAIC-1", "NAIC-1", false, 0.0005, "AVR default component, basic contribution per year — NAIC 1 bonds and preferred stock."),
        ("L-AVR-MAX-NAIC-1", "NAIC-1", true, 0.0033, "AVR default component, maximum reserve — NAIC 1 bonds and preferred stock."),
        ("L-AVR-BASIC-NAIC-2", "NAIC-2", false, 0.0021, "AVR default component, basic contribution per year — NAIC 2."),
        ("L-AVR-MAX-NAIC-2", "NAIC-2", true, 0.0106, "AVR default component, maximum reserve — NAIC 2."),
        ("L-AVR-BASIC-NAIC-3", "NAIC-3", false, 0.0099, "AVR default component, basic contribution per year — NAIC 3."),
        ("L-AVR-MAX-NAIC-3", "NAIC-3", true, 0.0376, "AVR default component, maximum reserve — NAIC 3."),
        ("L-AVR-BASIC-NAIC-4", "NAIC-4", false, 0.0245, "AVR default component, basic contribution per year — NAIC 4."),
        ("L-AVR-MAX-NAIC-4", "NAIC-4", true, 0.0817, "AVR default component, maximum reserve — NAIC 4."),
        ("L-AVR-BASIC-NAIC-5", "NAIC-5", false, 0.0630, "AVR default component, basic contribution per year — NAIC 5."),
        ("L-AVR-MAX-NAIC-5", "NAIC-5", true, 0.1880, "AVR default component, maximum reserve — NAIC 5."),
        ("L-AVR-BASIC-NAIC-6", "NAIC-6", false, 0, "AVR default component, basic contribution per year — NAIC 6."),
        ("L-AVR-MAX-NAIC-6", "NAIC-6", true, 0.1880, "AVR default component, maximum reserve — NAIC 6."),
        ("L-AVR-BASIC-EXEMPT", "EXEMPT", false, 0, "AVR default component, basic contribution per year — exempt US government bonds."),
        ("L-AVR-MAX-EXEMPT", "EXEMPT", true, 0, "AVR default component, maximum reserve — exempt US government bonds."),
        ("L-AVR-BASIC-MORTGAGE", "MORTGAGE", false, 0.0011, "AVR default component, basic contribution per year — mortgage loans."),
        ("L-AVR-MAX-MORTGAGE", "MORTGAGE", true, 0.0068, "AVR default component, maximum reserve — mortgage loans."),
        ("L-AVR-BASIC-COMMON-STOCK", "COMMON-STOCK", false, 0, "AVR equity component, basic contribution per year — common stock and equity-like other invested assets."),
        ("L-AVR-MAX-COMMON-STOCK", "COMMON-STOCK", true, 0.1580, "AVR equity component, maximum reserve — common stock and equity-like other invested assets."),
        ("L-AVR-BASIC-REAL-ESTATE", "REAL-ESTATE", false, 0, "AVR equity component, basic contribution per year — real estate."),
        ("L-AVR-MAX-REAL-ESTATE", "REAL-ESTATE", true, 0.0750, "AVR equity component, maximum reserve — real estate."),
        ("L-IMR-AMORTISATION-YEARS", "IMR", false, 0, "IMR amortisation period in years for interest-related gains realised in the projection; 0 = remaining life of the bonds sold."),
    ];

    /// <summary>
    /// Null or blank keys give false. Otherwise the key is trimmed and matched case-insensitively
    /// by a linear scan, so " l-avr-max-naic-1 " matches L-AVR-MAX-NAIC-1.
    /// </summary>
    public static bool IsStatutoryReserveKey(string? key) => !string.IsNullOrWhiteSpace(key)
        && StatutoryReserveRollForward.Any(x => x.Key.Equals(key.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Starts from every built-in default, so the result always holds all 21 keys. A null override
    /// sequence returns the defaults unchanged.
    /// </summary>
    public static Dictionary<string, double> StatutoryReserveFactors(IEnumerable<NaicFactorOverrideInput> overrides)
    {
        Dictionary<string, double> factors = StatutoryReserveRollForward.ToDictionary(x => x.Key, x => x.Factor, StringComparer.OrdinalIgnoreCase);
        // Add runs before the value checks, so only the first row naming a key is considered. If
        // that row's factor is null, non-finite or negative, the default stays and later rows for
        // that key are ignored.
        HashSet<string> applied = new(StringComparer.OrdinalIgnoreCase);
        foreach (NaicFactorOverrideInput row in overrides ?? Array.Empty<NaicFactorOverrideInput>())
        {
            string key = (row.FactorKey ?? string.Empty).Trim();
            // Unknown keys never add entries, and zero is accepted while negatives are not. For
            // example, (" l-avr-basic-naic-2", 0.003) followed by ("L-AVR-BASIC-NAIC-2", 0.004)
            // leaves 0.003.
            if (!factors.ContainsKey(key) || !applied.Add(key) || row.Factor is not { } factor || !double.IsFinite(factor) || factor < 0) continue;
            // The indexer matches through the case-insensitive comparer, so the stored key keeps
            // the table's casing.
            factors[key] = factor;
        }
        return factors;
    }

    /// <summary>
    /// Appends one life/fraternal asset row with the designation fixed to "Fixed", the category
    /// used as both statement line and asset category, and ApproximationSource as the source.
    /// </summary>
    static void LifeGap(List<NaicAssetFactorInput> rows, string factorPackId, string key,
        string schedule, string category, double factor, string note) => rows.Add(new NaicAssetFactorInput
    {
        FactorPackId = factorPackId,
        FormulaType = NaicRbcFormulaType.LifeFraternal,
        FormulaYear = 2025,
        FactorKey = key,
        ScheduleCode = schedule,
        StatementLine = category,
        AssetCategory = category,
        Designation = "Fixed",
        Factor = factor,
        Enabled = true,
        Source = ApproximationSource,
        Note = note,
    });

    /// <summary>
    /// Returns four fixed rows for asset classes that have no bond-style schedule. Three carry a
    /// zero factor, and reinsurance recoverables carry 0.005.
    /// </summary>
    public static List<NaicAssetFactorInput> CreateLifeAssetExtensions(string factorPackId)
    {
        List<NaicAssetFactorInput> rows = new();
        LifeGap(rows, factorPackId, "L-LR012-CONTRACT-LOAN", "LR012", "Policy / contract loans", 0, "Contract loans are secured by policy values and carry no C-1 factor.");
        LifeGap(rows, factorPackId, "L-LR016-REINSURANCE", "LR016", "Reinsurance recoverable", 0.005, "Reinsurance credit-risk factor on recoverables.");
        LifeGap(rows, factorPackId, "L-NO-CHARGE", "NOCHARGE", "Admitted asset without an RBC charge", 0, "Receivables, prepaid and other admitted assets with no C-0/C-1 factor.");
        LifeGap(rows, factorPackId, "L-SEPARATE-ACCOUNT", "SEPACCT", "Separate account asset", 0, "Separate-account assets carry no general-account C-1 factor; C-4a applies to the liabilities.");
        return rows;
    }

    /// <summary>LR019-LR024 health underwriting factors for life/fraternal filers.</summary>
    public static List<NaicFormulaFactorInput> CreateLifeFormulaExtensions(string factorPackId) =>
        HealthUnderwriting.Select(x => new NaicFormulaFactorInput
        {
            FactorPackId = factorPackId,
            FormulaType = NaicRbcFormulaType.LifeFraternal,
            FormulaYear = 2025,
            FactorKey = x.Key,
            FactorGroup = string.Empty,
            RiskComponent = x.Key.StartsWith("H-UW-ADMIN", StringComparison.Ordinal)
                ? NaicRiskComponent.C4b
                : (x.Key == "H-UW-GUARANTY-FUND" ? NaicRiskComponent.C4a : NaicRiskComponent.C2),
            ScheduleCode = "LR019-LR024",
            StatementLine = x.Note,
            Factor = x.Factor,
            Enabled = true,
            Source = x.Source,
            Note = x.Note,
        }).ToList();

    /// <summary>
    /// Unlike LifeGap, this helper takes the source per row, so each P&amp;C row can cite its own
    /// reference.
    /// </summary>
    static void PcGap(List<NaicPcFactorInput> rows, string factorPackId, string key, string schedule,
        string line, double factor, string source, string note) => rows.Add(new NaicPcFactorInput
    {
        FactorPackId = factorPackId,
        FormulaType = NaicRbcFormulaType.PropertyCasualty,
        FormulaYear = 2025,
        FactorKey = key,
        ScheduleCode = schedule,
        StatementLine = line,
        Factor = factor,
        Enabled = true,
        Source = source,
        Note = note,
    });

    /// <summary>PR012, PR019-PR022 and remaining 2025 P&amp;C/P&amp;C-health factor rows.</summary>
    public static List<NaicPcFactorInput> CreatePropertyCasualtyExtensions(string factorPackId)
    {
        // Row order is fixed: exempt bond, designation bonds, preferred classes, twelve flat asset
        // rows, then the shared underwriting rows. With 20 bond and 6 preferred rates, this gives
        // 59 rows.
        List<NaicPcFactorInput> rows = new();
        // The exempt bond sits outside the designation loop, with the key suffix EXEMPT and a zero
        // factor.
        PcGap(rows, factorPackId, "P-R1-BOND-EXEMPT", "PR006", "Line 1", 0, BondFactorSource, "U.S. government full faith and credit.");
        // The key and the line label both take the designation string at the same index; for
        // example, index 0 gives "P-R1-BOND-" plus Designations[0] at 0.002.
        for (int i = 0; i < PcBondFactors.Length; i++)
            PcGap(rows, factorPackId, "P-R1-BOND-" + NaicLineItemCatalog.Designations[i], "PR006",
                "Designation " + NaicLineItemCatalog.Designations[i], PcBondFactors[i], BondFactorSource, "2025 P&C bond factor.");
        // Classes are numbered i + 1, so i = 3 yields P-R2-PREFERRED-4 at 0.045.
        for (int i = 0; i < PreferredFactors.Length; i++)
            PcGap(rows, factorPackId, $"P-R2-PREFERRED-{i + 1}", "PR008", $"NAIC {i + 1}", PreferredFactors[i], InvestmentComparisonSource, "Unaffiliated preferred stock.");
        PcGap(rows, factorPackId, "P-R2-COMMON-STOCK", "PR008", "Unaffiliated common stock", 0.15, ApproximationSource, "Unaffiliated common stock.");
        PcGap(rows, factorPackId, "P-R1-MORTGAGE", "PR007", "Mortgage loans", 0.05, InvestmentComparisonSource, "Mortgage loans (all categories).");
        PcGap(rows, factorPackId, "P-R2-REAL-ESTATE", "PR009", "Real estate", 0.10, InvestmentComparisonSource, "Company-occupied and investment real estate.");
        PcGap(rows, factorPackId, "P-R2-OTHER-INVESTED", "PR009", "Schedule BA", 0.20, InvestmentComparisonSource, "Other long-term invested assets (Schedule BA).");
        PcGap(rows, factorPackId, "P-R1-CASH", "PR007", "Cash, cash equivalents and short-term", 0.003, InvestmentComparisonSource, "Cash and short-term investments.");
        PcGap(rows, factorPackId, "P-R1-DERIVATIVE", "PR007", "Derivatives", 0.05, InvestmentComparisonSource, "Derivative assets.");
        PcGap(rows, factorPackId, "P-R0-AFFILIATE-NON-INSURANCE", "PR004", "Non-insurance affiliates", 0.225, PcInstructionsSource, "Affiliated non-insurance stock and investments in parent.");
        PcGap(rows, factorPackId, "P-R0-AFFILIATE-INSURANCE", "PR004", "Insurance affiliates", 0.50, PcInstructionsSource, "Directly owned alien insurance affiliates.");
        PcGap(rows, factorPackId, "P-R3-REINSURANCE-RECOVERABLE", "PR012", "Reinsurance recoverables", 0.03, ApproximationSource, "Flat approximation of the rating-based reinsurance credit factors.");
        PcGap(rows, factorPackId, "P-R3-OTHER-RECEIVABLE", "PR012", "Other receivables", 0.05, ApproximationSource, "Other credit-risk receivables.");
        // The concentration cap is stored as an ordinary factor row, although its value is a
        // ceiling on the doubled top-ten issuer factor rather than a rate on an asset.
        PcGap(rows, factorPackId, "P-CONCENTRATION-CAP", "PR010/PR011", "Asset concentration", 0.30, PcInstructionsSource, "Top-ten issuer charge is doubled up to this maximum factor.");
        PcGap(rows, factorPackId, "P-R4-HEALTH-CLAIM-RESERVE", "PR021", "A&H claim reserves", 0.05, ApproximationSource, "Accident and health claim reserves written by a P&C filer.");
        // The underwriting rows keep the same H-UW keys and rates used for life and health filers,
        // here under schedule PR019-PR022 with the note as the statement line.
        foreach ((string key, double factor, string source, string note) in HealthUnderwriting)
            PcGap(rows, factorPackId, key, "PR019-PR022", note, factor, source, note);
        return rows;
    }

    /// <summary>
    /// Same shape as PcGap, but it builds a health formula row.
    /// </summary>
    static void HealthGap(List<NaicHealthFactorInput> rows, string factorPackId, string key,
        string schedule, string line, double factor, string source, string note) => rows.Add(new NaicHealthFactorInput
    {
        FactorPackId = factorPackId,
        FormulaType = NaicRbcFormulaType.Health,
        FormulaYear = 2025,
        FactorKey = key,
        ScheduleCode = schedule,
        StatementLine = line,
        Factor = factor,
        Enabled = true,
        Source = source,
        Note = note,
    });

    /// <summary>XR007-XR022 factor schedule for health filers.</summary>
    public static List<NaicHealthFactorInput> CreateHealthExtensions(string factorPackId)
    {
        // Follows the P&C order with health bond rates, XR schedule codes and H- keys, and has one
        // fewer flat row, since there is no A&H claim-reserve row. This gives 58 rows.
        List<NaicHealthFactorInput> rows = new();
        HealthGap(rows, factorPackId, "H-H1-BOND-EXEMPT", "XR007", "Line 1", 0, BondFactorSource, "U.S. government full faith and credit.");
        // Uses the same Designations index pairing as the P&C loop. Health rates exceed the P&C
        // rates at every designation except the last, where both are 0.300.
        for (int i = 0; i < HealthBondFactors.Length; i++)
            HealthGap(rows, factorPackId, "H-H1-BOND-" + NaicLineItemCatalog.Designations[i], "XR007",
                "Designation " + NaicLineItemCatalog.Designations[i], HealthBondFactors[i], BondFactorSource, "2025 Health bond factor.");
        for (int i = 0; i < PreferredFactors.Length; i++)
            HealthGap(rows, factorPackId, $"H-H1-PREFERRED-{i + 1}", "XR009", $"NAIC {i + 1}", PreferredFactors[i], InvestmentComparisonSource, "Unaffiliated preferred stock.");
        HealthGap(rows, factorPackId, "H-H1-COMMON-STOCK", "XR010", "Unaffiliated common stock", 0.15, HealthInstructionsSource, "Unaffiliated common stock.");
        HealthGap(rows, factorPackId, "H-H1-MORTGAGE", "XR008", "Mortgage loans", 0.05, HealthInstructionsSource, "Mortgage loans.");
        HealthGap(rows, factorPackId, "H-H1-REAL-ESTATE", "XR011", "Property and equipment", 0.10, InvestmentComparisonSource, "Real estate.");
        HealthGap(rows, factorPackId, "H-H1-OTHER-INVESTED", "XR010", "Other invested assets", 0.20, InvestmentComparisonSource, "Other long-term invested assets (Schedule BA).");
        HealthGap(rows, factorPackId, "H-H1-CASH", "XR008", "Cash and short-term", 0.003, HealthInstructionsSource, "Cash and short-term investments.");
        HealthGap(rows, factorPackId, "H-H1-DERIVATIVE", "XR008", "Derivatives", 0.05, HealthInstructionsSource, "Derivative assets.");
        // Insurance affiliates use 1.00 here, against 0.50 for the matching P&C row.
        HealthGap(rows, factorPackId, "H-H0-AFFILIATE-INSURANCE", "XR003", "Insurance affiliates", 1.00, HealthInstructionsSource, "Alien insurance affiliates.");
        HealthGap(rows, factorPackId, "H-H1-AFFILIATE-NON-INSURANCE", "XR004", "Non-insurance affiliates", 0.30, HealthInstructionsSource, "Other affiliated investments.");
        HealthGap(rows, factorPackId, "H-H3-REINSURANCE-RECOVERABLE", "XR021", "Reinsurance recoverables", 0.005, ApproximationSource, "Reinsurance credit risk.");
        HealthGap(rows, factorPackId, "H-H3-OTHER-RECEIVABLE", "XR022", "Other receivables", 0.05, ApproximationSource, "Other receivables credit risk.");
        HealthGap(rows, factorPackId, "H-CONCENTRATION-CAP", "XR012", "Asset concentration", 0.30, ApproximationSource, "Top-ten issuer charge is doubled up to this maximum factor.");
        // The same HealthUnderwriting keys and rates appear here under XR013-XR020, against
        // PR019-PR022 for P&C and LR019-LR024 for life.
        foreach ((string key, double factor, string source, string note) in HealthUnderwriting)
            HealthGap(rows, factorPackId, key, "XR013-XR020", note, factor, source, note);
        return rows;
    }
}
}
