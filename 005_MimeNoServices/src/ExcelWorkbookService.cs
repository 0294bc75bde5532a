using System.Globalization;
using System.IO;
using System.Reflection;
using MimeNo.Models;

namespace MimeNo.Services;

/// <summary>
/// The input workbook and the workbooks written from a run. The import side reads every input sheet
/// the program defines into a run and reports what it could not read; the export side writes the
/// results, sensitivity, projection and investigation workbooks. The service holds no state, so one
/// instance may be shared or a new one made for each call.
/// </summary>
public sealed partial class ExcelWorkbookService
{
    /// <summary>The NAIC_ fields of the Assets tab: the authored asset line's fields without its id.</summary>
    internal static IReadOnlyList<string> NaicAssetColumnFields { get; } = LineFields(typeof(NaicAssetLineInput));

    /// <summary>The NAIC_ fields of the Liabilities tab.</summary>
    internal static IReadOnlyList<string> NaicLiabilityColumnFields { get; } = LineFields(typeof(NaicLiabilityLineInput));

    /// <summary>
    /// Items of the SAM tab the calculation reads as zero when they are negative (the reductions and
    /// own-funds amounts are entered as positive amounts).
    /// </summary>
    internal static IReadOnlyList<string> SamNonNegativeItems { get; } =
    [
        "AnnualOperatingExpenses", "ForeseeableDividends", "OtherDeductions", "Tier1RestrictedCapital",
        "Tier2BasicOwnFunds", "Tier3BasicOwnFunds", "Tier2AncillaryOwnFunds", "NetDeferredTaxLiabilities",
        "ProjectedTaxableProfits", "AdjustmentSes", "EquityVolatilityRisk", "CreditDerivativeSpreadRisk",
        "InterestVolatilityRisk", "CatastropheMethod1", "NonLifeLapseRisk", "StopLossMitigation",
        "OtherRiskMitigation", "RiskSharingAdjustment", "RiskMitigationImpairment", "FirstPartyRequirement",
        "FutureDiscretionaryBenefits", "WithProfitsFloorFactor",
    ];

    /// <summary>Items of the SGRBC tab that count one way only: the calculation reads a negative one as zero.</summary>
    internal static IReadOnlyList<string> SgRbcNonNegativeItems { get; } =
    [
        "AdditionalTier1Instruments", "Tier2Instruments", "DeferredTaxAssets", "IntangibleAssets",
        "ChargedAssets", "CreditEnhancementSecurities", "RelatedCorporationEquity",
    ];

    /// <summary>The LICAT_ and MCT_ fields a shared sheet carries, by prefix; none on other sheets.</summary>
    internal static IReadOnlyList<(string Prefix, IReadOnlyList<string> Fields)> CanadaFieldsOf(string sheet) => SheetKind(sheet) switch
    {
        LineKind.Asset =>
        [
            (CanadaItemCatalog.LicatColumnPrefix, CanadaItemCatalog.AssetColumnFields),
            (CanadaItemCatalog.MctColumnPrefix, CanadaItemCatalog.MctAssetColumnFields),
        ],
        LineKind.Liability =>
        [
            (CanadaItemCatalog.LicatColumnPrefix, CanadaItemCatalog.LicatLiabilityColumnFields),
            (CanadaItemCatalog.MctColumnPrefix, CanadaItemCatalog.MctLiabilityColumnFields),
        ],
        LineKind.Trade =>
        [
            (CanadaItemCatalog.LicatColumnPrefix, CanadaItemCatalog.TradeColumnFields),
            (CanadaItemCatalog.MctColumnPrefix, CanadaItemCatalog.TradeColumnFields),
        ],
        _ => [],
    };

    /// <summary>The CROSS_ fields of a shared sheet; empty where the sheet has none.</summary>
    internal static IReadOnlyList<string> CrossFieldsOf(string sheet) => FieldsOf(sheet,
        CrossItemCatalog.AssetColumnFields, CrossItemCatalog.LiabilityColumnFields, null, CrossItemCatalog.TradeColumnFields);

    /// <summary>The LAGIC_ fields of a shared sheet; empty where the sheet has none.</summary>
    internal static IReadOnlyList<string> LagicFieldsOf(string sheet) => FieldsOf(sheet,
        LagicItemCatalog.AssetColumnFields, LagicItemCatalog.LiabilityColumnFields, null, LagicItemCatalog.TradeColumnFields);

    /// <summary>The HKRBC_ fields of a shared sheet; empty where the sheet has none.</summary>
    internal static IReadOnlyList<string> HkRbcFieldsOf(string sheet) => FieldsOf(sheet,
        HkRbcItemCatalog.AssetColumnFields, HkRbcItemCatalog.LiabilityColumnFields, null, HkRbcItemCatalog.TradeColumnFields);

    /// <summary>The SGRBC_ fields of a shared sheet; empty where the sheet has none.</summary>
    internal static IReadOnlyList<string> SgRbcFieldsOf(string sheet) => FieldsOf(sheet,
        SgRbcItemCatalog.AssetColumnFields, SgRbcItemCatalog.LiabilityColumnFields,
        SgRbcItemCatalog.OtherLiabilityColumnFields, SgRbcItemCatalog.TradeColumnFields);

    /// <summary>The SST_ fields of a shared sheet; empty where the sheet has none.</summary>
    internal static IReadOnlyList<string> SstFieldsOf(string sheet) => FieldsOf(sheet,
        SstItemCatalog.AssetColumnFields, SstItemCatalog.LiabilityColumnFields,
        SstItemCatalog.OtherLiabilityColumnFields, SstItemCatalog.TradeColumnFields);

    /// <summary>The SAM_ fields of a shared sheet; empty where the sheet has none.</summary>
    internal static IReadOnlyList<string> SamFieldsOf(string sheet) => FieldsOf(sheet,
        SamItemCatalog.AssetColumnFields, SamItemCatalog.LiabilityColumnFields,
        SamItemCatalog.OtherLiabilityColumnFields, SamItemCatalog.TradeColumnFields);

    /// <summary>The SP_ fields of a shared sheet; empty where the sheet has none.</summary>
    internal static IReadOnlyList<string> SandPFieldsOf(string sheet) => FieldsOf(sheet,
        SandPItemCatalog.AssetColumnFields, SandPItemCatalog.LiabilityColumnFields, null, SandPItemCatalog.TradeColumnFields);

    /// <summary>
    /// The columns of one prefix on a header row, by field. A column with the prefix that names no
    /// field of the sheet is refused (InvalidDataException), so a misspelt column is never dropped.
    /// The prefix and field match without regard to case.
    /// </summary>
    internal static Dictionary<string, int> CanadaColumns(IReadOnlyDictionary<string, int> headers, string sheet,
        string prefix, IReadOnlyList<string> fields)
    {
        var columns = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var (header, column) in headers)
        {
            if (!header.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) continue;
            var field = fields.FirstOrDefault(f => f.Equals(header[prefix.Length..], StringComparison.OrdinalIgnoreCase))
                ?? throw new InvalidDataException(
                    $"{sheet}: column '{header}' is not a {prefix.TrimEnd('_')} field of this sheet. The fields are {prefix}{string.Join(", " + prefix, fields)}.");
            if (!columns.TryAdd(field, column))
                throw new InvalidDataException($"{sheet}: the {prefix}{field} column appears twice.");
        }
        return columns;
    }

    /// <summary>The NAIC_ columns of a header row, by field; as <see cref="CanadaColumns"/>.</summary>
    internal static Dictionary<string, int> NaicColumns(IReadOnlyDictionary<string, int> headers, string sheet,
        IReadOnlyList<string> fields) => CanadaColumns(headers, sheet, NaicLineItemCatalog.ColumnPrefix, fields);

    /// <summary>
    /// Whether a table's Regime text names both Solvency II bases (Both, All, or UK and
    /// EUPostReform together), so its rows apply to each.
    /// </summary>
    internal static bool IsBothRegimesText(string? text)
    {
        var words = (text ?? string.Empty)
            .Split([' ', ',', ';', '/', '&', '+', '|'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(w => !w.Equals("and", StringComparison.OrdinalIgnoreCase))
            .ToArray();
        if (words.Length == 1)
            return words[0].Equals("Both", StringComparison.OrdinalIgnoreCase) || words[0].Equals("All", StringComparison.OrdinalIgnoreCase);
        return words.Length == 2
            && words.Any(w => w.Equals(nameof(Regime.UK), StringComparison.OrdinalIgnoreCase))
            && words.Any(w => w.Equals(nameof(Regime.EUPostReform), StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The Settings key that chooses a regime's curve source (Supplied, Built or built base with
    /// generated stresses): CurveSource for Solvency II, as its CurveDataWorkbook, and the regime's
    /// name before it for the others (IcsCurveSource, BermudaCurveSource…).
    /// </summary>
    internal static string SourceSettingKey(CurveBuildRegime regime) => SettingPrefix(regime) + "CurveSource";

    /// <summary>The Settings key that names a regime's curve data workbook.</summary>
    internal static string DataWorkbookSettingKey(CurveBuildRegime regime) => SettingPrefix(regime) + "CurveDataWorkbook";

    private static string SettingPrefix(CurveBuildRegime regime) =>
        regime == CurveBuildRegime.SolvencyII ? string.Empty : regime.ToString();

    /// <summary>
    /// Reads a horizontal cashflow column header: a tenor in years ("1Y", "2.5Y") or a payment date
    /// (yyyy-MM-dd). Other headers are not cashflow columns.
    /// </summary>
    internal static bool TryParseCashflowHeader(string header, out double years, out DateTime? date)
    {
        years = 0;
        date = null;
        var text = (header ?? string.Empty).Trim();
        if (text.Length > 1 && (text[^1] is 'Y' or 'y')
            && double.TryParse(text[..^1], NumberStyles.Float, CultureInfo.InvariantCulture, out var tenor)
            && double.IsFinite(tenor) && tenor >= 0)
        {
            years = tenor;
            return true;
        }
        if (DateTime.TryParseExact(text, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var day))
        {
            date = day;
            return true;
        }
        return false;
    }

    /// <summary>Which line of a regime's inputs a shared sheet's rows are.</summary>
    private enum LineKind { None, Asset, Liability, OtherLiability, Trade }

    private static LineKind SheetKind(string sheet) => sheet switch
    {
        "Assets" => LineKind.Asset,
        "Liabilities" => LineKind.Liability,
        "Other Liabilities" or "OtherLiabilities" => LineKind.OtherLiability,
        "Derivatives" or "Securities Financing" => LineKind.Trade,
        _ => LineKind.None,
    };

    private static IReadOnlyList<string> FieldsOf(string sheet, IReadOnlyList<string> assets, IReadOnlyList<string> liabilities,
        IReadOnlyList<string>? otherLiabilities, IReadOnlyList<string> trades) => SheetKind(sheet) switch
    {
        LineKind.Asset => assets,
        LineKind.Liability => liabilities,
        LineKind.OtherLiability => otherLiabilities ?? [],
        LineKind.Trade => trades,
        _ => [],
    };

    /// <summary>The writable fields of a regime line type, without the id that ties it to its row.</summary>
    private static IReadOnlyList<string> LineFields(Type line) => line
        .GetProperties(BindingFlags.Public | BindingFlags.Instance)
        .Where(p => p.CanWrite && !p.Name.EndsWith("Id", StringComparison.Ordinal))
        .Select(p => p.Name)
        .ToArray();
}
