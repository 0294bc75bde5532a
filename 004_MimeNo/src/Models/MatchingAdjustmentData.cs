/*
 * Defines the data shapes for matching adjustment work on UK and EU bases: text normalizers for
 * basis and sector, a fundamental spread table row, settings, and per-bond results. The Normalize
 * methods map free workbook text to a canonical constant, or to null when the text is not
 * recognised. FloorShare expects one of those canonical sector constants.
 * MatchingAdjustmentSettings carries an optional own fundamental spread table and a benefit cap.
 * MatchingAdjustmentBondRow pairs a UK result with an EU result and takes the shared descriptive
 * columns from the UK side.
 */
using System.Text.Json.Serialization;

namespace MimeNo.Models;

public static class MatchingAdjustmentBases
{
    public const string UK = "UK";
    public const string EU = "EU";

    public static readonly string[] All = [UK, EU];

    /// <summary>
    /// A null or unrecognised input returns null rather than a default basis, so callers can tell a
    /// missing basis from a valid one.
    /// </summary>
    public static string? Normalize(string? text)
    {
        // Trimming, upper-casing and removing spaces make "Solvency UK", " solvency uk " and
        // "SOLVENCYUK" all reach the same arm and return UK.
        var value = (text ?? string.Empty).Trim().ToUpperInvariant().Replace(" ", string.Empty);
        return value switch
        {
            UK or "GB" or "PRA" or "SOLVENCYUK" => UK,
            EU or "EEA" or "ALVIRIO" or "SOLVENCYII" or "EIOPA" => EU,
            _ => null
        };
    }
}

public static class MatchingAdjustmentSectors
{
    public const string Government = "Government";
    public const string Financial = "Financial";
    public const string NonFinancial = "NonFinancial";
    public static readonly string[] All = [Government, Financial, NonFinancial];

    public static string? Normalize(string? text)
    {
        // Hyphens and underscores are removed as well as spaces. For example, "Non-Financial" and
        // "non_financial" both become "NONFINANCIAL" and return NonFinancial.
        var value = (text ?? string.Empty).Trim().ToUpperInvariant().Replace(" ", string.Empty).Replace("-", string.Empty).Replace("_", string.Empty);
        return value switch
        {
            "GOVERNMENT" or "GOVT" or "GOV" or "SOVEREIGN" or "CENTRALGOVERNMENT" or "CENTRALBANK" or "GOVERNMENTS" => Government,
            "FINANCIALS" or "FIN" or "FINANCIAL" => Financial,
            "INDUSTRIAL" or "CORP" or "CORPORATE" or "NONFINANCIAL" or "NONFINANCIALS" or "NONFIN" => NonFinancial,
            _ => null
        };
    }

    /// <summary>
    /// The comparison is exact and case-sensitive, so only the Government constant gets 0.30.
    /// Unnormalized text such as "GOVT", and any other value, gets 0.35.
    /// </summary>
    public static double FloorShare(string sector) => sector == Government ? 0.30 : 0.35;
}

/// <summary>
/// The defaults UK, GBP and NonFinancial apply to a row when its source omits those fields. The
/// basis-point components are nullable, so a missing value stays distinct from zero.
/// </summary>
public sealed class FundamentalSpreadRow
{
    public string Basis { get; set; } = MatchingAdjustmentBases.UK;
    public string Currency { get; set; } = "GBP";
    public string Sector { get; set; } = MatchingAdjustmentSectors.NonFinancial;
    public int Cqs { get; set; }
    public double TermYears { get; set; }
    public double? ProbabilityOfDefaultBp { get; set; }
    public double? CostOfDowngradeBp { get; set; }
    public double? LongTermAverageSpreadBp { get; set; }
    public double? FundamentalSpreadBp { get; set; }
    public string Source { get; set; } = string.Empty;
}

public sealed class MatchingAdjustmentSettings
{
    public const double DefaultHighlyPredictableBenefitCap = 0.10;

    public List<FundamentalSpreadRow> FundamentalSpreads { get; set; } = [];
    /// <summary>
    /// HasOwnTable is derived from the list contents and excluded from JSON, so it cannot go out of
    /// step with a deserialized table.
    /// </summary>
    [JsonIgnore]
    public bool HasOwnTable => FundamentalSpreads.Count > 0;
    public string FundamentalSpreadSource { get; set; } = string.Empty;

    /// <summary>
    /// Cap applied to the matching adjustment benefit from highly predictable
    /// cash flows. Default is 0.10.
    /// </summary>
    public double HighlyPredictableBenefitCap { get; set; } = DefaultHighlyPredictableBenefitCap;
}

public sealed class MatchingAdjustmentBondResult
{
    public string AssetId { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public string AssetClass { get; init; } = string.Empty;
    public string Portfolio { get; init; } = string.Empty;
    public string Basis { get; init; } = MatchingAdjustmentBases.UK;
    public string Currency { get; init; } = string.Empty;
    public string Sector { get; init; } = string.Empty;
    public string SectorSource { get; init; } = string.Empty;
    public string Rating { get; init; } = "NR";
    public string RatingSource { get; init; } = string.Empty;
    public int? Cqs { get; init; }
    public string RiskFreeCurve { get; init; } = string.Empty;
    public bool HighlyPredictable { get; init; }
    public double MarketValue { get; init; }
    public double LocalMarketValue { get; init; }
    public double SpreadDuration { get; init; }
    public double TermYears { get; init; }
    public double? SpreadBp { get; init; }
    public double? ProbabilityOfDefaultBp { get; init; }
    public double? CostOfDowngradeBp { get; init; }
    public double? LongTermAverageSpreadBp { get; init; }
    public double? FloorBp { get; init; }
    public bool FloorBinds { get; init; }
    public double? TableFundamentalSpreadBp { get; init; }
    public double HpcfAdditionBp { get; init; }
    public double? FundamentalSpreadBp { get; init; }
    public string NotchAdjustment { get; init; } = string.Empty;
    public double? CapBp { get; init; }
    public bool CapApplied { get; init; }
    public double? MaSpreadBp { get; init; }
    public bool Included { get; init; }
    public string Status { get; init; } = string.Empty;
    public string Note { get; init; } = string.Empty;
}

public sealed class MatchingAdjustmentBondRow
{
    /// <summary>
    /// Both results are required at construction. The pass-through properties below read the UK
    /// side only, except for the Eu-prefixed ones.
    /// </summary>
    public required MatchingAdjustmentBondResult Uk { get; init; }
    public required MatchingAdjustmentBondResult Eu { get; init; }
    public string AssetId => Uk.AssetId;
    public string Name => Uk.Name;
    public string AssetClass => Uk.AssetClass;
    public string Portfolio => Uk.Portfolio;
    public string Currency => Uk.Currency;
    public string Sector => Uk.Sector;
    public string Rating => Uk.Rating;
    public int? Cqs => Uk.Cqs;
    public bool HighlyPredictable => Uk.HighlyPredictable;
    public double MarketValue => Uk.MarketValue;
    public double TermYears => Uk.TermYears;
    public double? UkSpreadBp => Uk.SpreadBp;
    public double? UkFundamentalSpreadBp => Uk.FundamentalSpreadBp;
    public double? UkMaSpreadBp => Uk.MaSpreadBp;
    public string UkStatus => Uk.Status;
    public double? EuSpreadBp => Eu.SpreadBp;
    public double? EuFundamentalSpreadBp => Eu.FundamentalSpreadBp;
    public double? EuMaSpreadBp => Eu.MaSpreadBp;
    public string EuStatus => Eu.Status;
    /// <summary>
    /// Joins the non-blank notes with a space. Distinct shows a note only once when both sides give
    /// the same text. Example: Uk "X" and Eu "X" give "X", and Uk "" with Eu "Y" gives "Y".
    /// </summary>
    public string Note => string.Join(" ", new[] { Uk.Note, Eu.Note }.Where(n => !string.IsNullOrWhiteSpace(n)).Distinct());
}
