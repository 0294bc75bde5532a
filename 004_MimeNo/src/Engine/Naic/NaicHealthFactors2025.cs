/*
 * Builds the fixed list of 2025 Health RBC factor rows. Each row gets the same pack id, Health
 * formula type, year 2025, source title and enabled flag. Create fills a fresh list through a
 * local Add helper that captures that list and the pack id, so each call returns a new list.
 */
using MimeNo.Models;

namespace MimeNo.Engine.Naic;

/// <summary>
/// The 2025 Health RBC factor rows for schedules XR025-XR027, with the expected hash of the
/// factor table they come from.
/// </summary>
public static class NaicHealthFactors2025
{
    public const string DefaultPackId = "NAIC-HEALTH-2025-XR024-XR027-V1";
    public const string ExpectedFactorTableSha256 = "DCB5BA8D5E1BC46112DCB60AF87E22E58E7938496534EC46B70C11481F479E13";
    public const string SourceTitle = "NAIC 2025 Health Risk-Based Capital Forecasting & Instructions (RBCH-2025)";
    public const string SourceUrl = "https://content.naic.org/sites/default/files/publication-forcasting-instructions-health.zip";

    /// <summary>
    /// A caller may pass another pack id; it changes only the FactorPackId of every row, never the
    /// keys or factors.
    /// </summary>
    public static IReadOnlyList<NaicHealthFactorInput> Create(string factorPackId = DefaultPackId)
    {
        List<NaicHealthFactorInput> rows = [];
        Add("H-XR025-OPERATIONAL-RISK", "XR025", "Basic Operational Risk", 0.03, "Basic operational-risk add-on.");
        Add("H-XR025-ACL-MULTIPLIER", "XR025", "Authorized Control Level RBC", 0.5, "Authorized Control Level multiplier.");
        Add("H-XR026-DIVIDEND-CREDIT", "XR026", "Life subsidiary dividend liability", 0.5, "Life-subsidiary dividend-liability credit.");
        Add("H-XR027-MCL-MULTIPLIER", "XR027", "Mandatory Control Level", 0.7, "Mandatory Control Level multiplier.");
        Add("H-XR027-RAL-MULTIPLIER", "XR027", "Regulatory Action Level", 1.5, "Regulatory Action Level multiplier.");
        Add("H-XR027-CAL-MULTIPLIER", "XR027", "Company Action Level", 2, "Company Action Level multiplier.");
        // These two trend-test rows form a half-open range, as their notes say: a ratio of 2 is
        // inside it and a ratio of 3 is not.
        Add("H-XR027-TREND-RATIO-LOWER", "XR027", "Trend Test", 2, "Inclusive lower RBC-ratio bound.");
        Add("H-XR027-TREND-RATIO-UPPER", "XR027", "Trend Test", 3, "Exclusive upper RBC-ratio bound.");
        Add("H-XR027-COMBINED-RATIO-TRIGGER", "XR027", "Trend Test", 1.05, "Combined-ratio trigger.");
        return rows;

        // Add appends to rows as a side effect, so the order of the Add calls above is the order
        // of the returned list.
        void Add(string key, string schedule, string line, double factor, string note) => rows.Add(new NaicHealthFactorInput
        {
            FactorPackId = factorPackId, FormulaType = NaicRbcFormulaType.Health, FormulaYear = 2025,
            FactorKey = key, ScheduleCode = schedule, StatementLine = line, Factor = factor,
            Enabled = true, Source = SourceTitle, Note = note
        });
    }
}
