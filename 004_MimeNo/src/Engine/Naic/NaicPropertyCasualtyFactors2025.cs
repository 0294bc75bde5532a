/*
 * Builds the built-in 2025 property/casualty risk-based-capital factor table as a list of
 * NaicPcFactorInput rows. Create first adds sixteen scalar factors for schedules PR017 through
 * PR034, then walks the Codes array and reads the same index from six parallel numeric arrays to
 * add six reserve and premium rows per code. Each row gets the caller's pack id, formula type,
 * year 2025 and source title. A final row-count check rejects a table whose shape has drifted.
 */
namespace MimeNo.Engine.Naic;

using System;
using System.Collections.Generic;
using MimeNo.Models;

/// <summary>
/// Built-in NAIC 2025 P/C PR017-PR034 factor pack.
/// </summary>
public static class NaicPropertyCasualtyFactors2025
{
    /// <summary>
    /// Serves as the default for Create's parameter; the id actually stamped on each row is
    /// whatever the caller passes, so the same values can be issued under another pack id.
    /// </summary>
    public const string DefaultPackId = "NAIC-PC-2025-PR017-PR034-V1";
    public const string ExpectedFactorTableSha256 = "C37E4F35D8475721B8B597ECCE6306E1FA1394B5EF448AFB9ED340D74ED0A1C5";
    public const string SourceTitle = "NAIC 2025 Property/Casualty Risk-Based Capital Forecasting & Instructions (RBCP-2025)";
    public const string SourceUrl = "https://content.naic.org/sites/default/files/publication-forcasting-instructions-pc.zip";

    /// <summary>
    /// The order of this array is the index into all six factor arrays below, so each of them must
    /// hold exactly 19 entries in the same order; a shorter array makes the loop in Create throw
    /// IndexOutOfRangeException.
    /// </summary>
    private static readonly string[] Codes = ["HF","PPA","CA","WC","CMP","MPL_OCC","MPL_CM","SL","OL","FID_SURETY","SPECIAL_PROPERTY_PET","AUTO_PHYSICAL","OTHER","FIN_MORT_GUAR","INTERNATIONAL","REIN_PROP_FIN","REIN_LIAB","PRODUCTS_LIAB","WARRANTY"];

    /// <summary>
    /// The three Reserve arrays feed the PR017 rows; for example index 1 ("PPA") gives
    /// P-PR017-PPA-INDUSTRY-AVG-DEVELOPMENT a factor of 1.072.
    /// </summary>
    private static readonly double[] ReserveIndustryAverageDevelopment =
    [0.997,1.072,1.11,0.912,1.018,0.914,1.0242378770136606,0.9951400512439936,0.995,0.875,0.985,1.002,0.9375872890178638,0.48588792748248866,1.9274428819773812,0.9253107950832599,1.0895627386991196,0.9111958183428993,0.9779892544609532];
    private static readonly double[] ReserveIndustryRbcPercent =
    [0.226,0.205,0.36,0.382,0.475,0.271,0.172,0.401,0.496,0.586,0.272,0.137,0.225,0.146,0.669,0.319,0.596,1.226,0.355];
    private static readonly double[] ReserveInvestmentIncome =
    [0.951,0.937,0.926,0.783,0.898,0.861,0.896,0.884,0.864,0.908,0.954,0.978,0.936,0.916,0.881,0.913,0.793,0.844,0.961];
    /// <summary>
    /// The three Premium arrays feed the PR018 rows in the same index order, so index 1 ("PPA")
    /// gives P-PR018-PPA-INDUSTRY-AVG-LOSS-RATIO a factor of 0.807.
    /// </summary>
    private static readonly double[] PremiumIndustryAverageLossRatio =
    [0.7,0.807,0.792,0.649,0.683,0.763,0.84,0.565,0.664,0.374,0.552,0.731,0.714,0.159,1.184,0.597,0.788,0.609,0.641];
    private static readonly double[] PremiumIndustryRbcLossRatio =
    [0.93,0.97,1.014,1.037,0.873,1.394,1.146,0.894,0.993,0.657,0.795,0.835,0.926,2.012,1.476,0.973,1.183,1.194,0.984];
    private static readonly double[] PremiumInvestmentIncome =
    [0.966,0.937,0.903,0.833,0.921,0.795,0.863,0.924,0.837,0.922,0.957,0.979,0.958,0.891,0.925,0.919,0.811,0.801,0.972];

    /// <summary>
    /// Builds a new list on every call, so callers can't change one another's rows through the
    /// list, and hands it back as a read-only list.
    /// </summary>
    public static IReadOnlyList<NaicPcFactorInput> Create(string factorPackId = DefaultPackId)
    {
        var rows = new List<NaicPcFactorInput>();
        // The local function is static and captures nothing, which is why the pack id and target
        // list are passed in explicitly; every row it adds is enabled, carries formula year 2025
        // and uses SourceTitle as its source.
        static void add(string key, string schedule, string line, double factor, string note, string packId,
            List<NaicPcFactorInput> target)
            => target.Add(new NaicPcFactorInput
            {
                FactorPackId = packId,
                FormulaType = NaicRbcFormulaType.PropertyCasualty,
                FormulaYear = 2025,
                FactorKey = key,
                ScheduleCode = schedule,
                StatementLine = line,
                Factor = factor,
                Enabled = true,
                Source = SourceTitle,
                Note = note
            });

        // These sixteen rows are single factors not tied to a code; their note holds a short
        // description, while the per-code rows below use the code itself as the note.
        add("P-UW-CREDIBILITY-WEIGHT", "PR017/PR018", "Lines 5", .50, "Equal company/industry credibility blend.", factorPackId, rows);
        add("P-UW-DIRECT-LOSS-SENSITIVE-DISCOUNT", "PR017/PR018", "Lines 12", .30, "Direct loss-sensitive discount.", factorPackId, rows);
        add("P-UW-ASSUMED-LOSS-SENSITIVE-DISCOUNT", "PR017/PR018", "Lines 12", .15, "Assumed loss-sensitive discount.", factorPackId, rows);
        add("P-UW-CONCENTRATION-BASE", "PR017/PR018", "Lines 14", .70, "Diversification-factor base.", factorPackId, rows);
        add("P-UW-CONCENTRATION-LARGEST-WEIGHT", "PR017/PR018", "Lines 14", .30, "Largest-line concentration weight.", factorPackId, rows);
        add("P-PR032-REINSURANCE-ALLOCATION", "PR031/PR032", "Lines 45/46/49", .50, "Half allocation of reinsurance recoverable RBC.", factorPackId, rows);
        add("P-PR032-OPERATIONAL-RISK", "PR032", "Line 61", .03, "Basic operational-risk add-on.", factorPackId, rows);
        add("P-PR032-ACL-MULTIPLIER", "PR032", "Line 65", .50, "Authorized Control Level multiplier.", factorPackId, rows);
        add("P-PR029-DIVIDEND-CREDIT", "PR029", "Line 11", .50, "Life-subsidiary dividend-liability credit.", factorPackId, rows);
        add("P-PR029-CAPITAL-NOTE-LIMIT", "PR029", "Line 14.2", .50, "Capital-note limitation against capital from other sources.", factorPackId, rows);
        add("P-PR034-MCL-MULTIPLIER", "PR034", "Line 5", .70, "Mandatory Control Level multiplier.", factorPackId, rows);
        add("P-PR034-RAL-MULTIPLIER", "PR034", "Line 3", 1.50, "Regulatory Action Level multiplier.", factorPackId, rows);
        add("P-PR034-CAL-MULTIPLIER", "PR034", "Line 2", 2.00, "Company Action Level multiplier.", factorPackId, rows);
        add("P-PR033-TREND-RATIO-LOWER", "PR033", "Line 15", 2.00, "Trend-test lower RBC-ratio bound.", factorPackId, rows);
        add("P-PR033-TREND-RATIO-UPPER", "PR033", "Line 15", 3.00, "Trend-test upper RBC-ratio bound used by the forecasting workbook.", factorPackId, rows);
        add("P-PR033-COMBINED-RATIO-TRIGGER", "PR033", "Line 15", 1.20, "Combined-ratio trigger.", factorPackId, rows);

        // Each code produces six rows, three for PR017 and three for PR018, with keys built as
        // P-<schedule>-<code>-<measure>.
        for (var index = 0; index < Codes.Length; index++)
        {
            var code = Codes[index];
            add($"P-PR017-{code}-INDUSTRY-AVG-DEVELOPMENT", "PR017", "Line 1", ReserveIndustryAverageDevelopment[index], code, factorPackId, rows);
            add($"P-PR017-{code}-INDUSTRY-RBC-PERCENT", "PR017", "Line 4", ReserveIndustryRbcPercent[index], code, factorPackId, rows);
            add($"P-PR017-{code}-INVESTMENT-INCOME", "PR017", "Line 8", ReserveInvestmentIncome[index], code, factorPackId, rows);
            add($"P-PR018-{code}-INDUSTRY-AVG-LOSS-RATIO", "PR018", "Line 1", PremiumIndustryAverageLossRatio[index], code, factorPackId, rows);
            add($"P-PR018-{code}-INDUSTRY-RBC-LOSS-RATIO", "PR018", "Line 4", PremiumIndustryRbcLossRatio[index], code, factorPackId, rows);
            add($"P-PR018-{code}-INVESTMENT-INCOME", "PR018", "Line 7", PremiumInvestmentIncome[index], code, factorPackId, rows);
        }

        // 16 scalar rows plus 19 codes × 6 rows = 114 gives 130; adding or removing a code or a
        // scalar factor without updating this number makes every call to Create throw.
        if (rows.Count != 130)
            throw new InvalidOperationException($"The built-in 2025 P/C factor table must contain 130 rows, not {rows.Count}.");

        return rows;
    }
}
