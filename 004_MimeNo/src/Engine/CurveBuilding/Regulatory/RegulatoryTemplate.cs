/*
 * Holds one workbook's regulatory curve parameterisation. The per-regime spec classes are plain
 * settable property bags, and their initializers supply the defaults used when a value is not set.
 * RegulatoryCurveData collects the shared sheets (market quotes, spread tables, weights, shock
 * rows, daily curve history) and one spec list per regime. Its lookups find rows by id after
 * trimming both sides and ignoring case. Callers check a regime with Has or Keys, pull rows with
 * Curve, Table, WeightSet, ShockTable or History, and validate referenced curve ids with
 * RequireDeclared, which relies on IsDeclared.
 */
using System.Text.Json.Serialization;
using MimeNo.Engine.CurveBuilding.Ics;
using MimeNo.Models;

namespace MimeNo.Engine.CurveBuilding.Regulatory;

/// <summary>
/// The regime-specific sheets of a regulatory parameterisation
/// (<see cref="RegulatoryCurveData.SchemaVersion"/>; <c>Regulatory/README.md</c>): the
/// ready curves and tables <c>RegulatoryInputs</c> cannot structure -- one spec
/// per currency/region for the assumption-only regimes (Bermuda, LICAT, MCT), and the
/// regime's market quotes, tables and weights for the market-quote regimes
/// (NAIC SVO, cross curves).
/// </summary>
public sealed class HkRbcCurveSpec
{
    /// <summary>
    /// Stored as given; Keys normalises it through HkRbcItemCatalog.NormalizeCurrency, so the raw
    /// value and the reported key can differ.
    /// </summary>
    public string Currency { get; set; } = string.Empty;
    public string ReferenceCurveId { get; set; } = string.Empty;
    public double? LastLiquidYears { get; set; }
    /// <summary>
    /// Defaults to 1.0 here, while SgRbcCurveSpec defaults the same-named tolerance to 0.5.
    /// </summary>
    public double ConvergenceToleranceBps { get; set; } = 1.0;
    /// <summary>
    /// The nullable properties keep an absent value distinct from zero; only the non-nullable ones
    /// carry initializer defaults.
    /// </summary>
    public double? Ufr { get; set; }
    /// <summary>Credit risk adjustment, in basis points.</summary>
    public double? CreditRiskAdjustmentBps { get; set; }
    public double MaxMaturityYears { get; set; } = 100.0;
    public bool StressedCurves { get; set; } = true;
    /// <summary>
    /// StressedCurves defaults to true and UfrStress to 0.10 when not set.
    /// </summary>
    public double UfrStress { get; set; } = 0.10;
    public double? ConvergenceYears { get; set; }
    public double? Alpha { get; set; }
    public string Source { get; set; } = string.Empty;
}

public sealed class SstCurveSpec
{
    public string Currency { get; set; } = string.Empty;
    public string MarketCurveId { get; set; } = string.Empty;
    /// <summary>
    /// Held as one string, unlike RegCurveHistory.Maturities, which is a list of numbers.
    /// </summary>
    public string Maturities { get; set; } = string.Empty;
    public double MaxMaturityYears { get; set; } = 100.0;
    public double? CreditRiskAdjustmentBps { get; set; }
    public double? LastLiquidYears { get; set; }
    /// <summary>
    /// Ultimate forward rate. Omitted rather than defaulted to zero.
    /// </summary>
    public double? Ufr { get; set; }
    public double? Alpha { get; set; }
    public string Source { get; set; } = string.Empty;
}

public sealed class SamCurveSpec
{
    /// <summary>
    /// Keys trims and upper-cases this value and treats null as empty, so " zar" is reported as
    /// "ZAR".
    /// </summary>
    public string Currency { get; set; } = string.Empty;
    public string NominalCurveId { get; set; } = string.Empty;
    public string RealCurveId { get; set; } = string.Empty;
    /// <summary>
    /// The short-end rate inputs are all nullable, so a missing input stays null rather than
    /// becoming zero.
    /// </summary>
    public double? ZaroniaRate { get; set; }
    public double? Sadr1tRate { get; set; }
    public double? Rate3M { get; set; }
    public double? Rate6M { get; set; }
    public double? Rate9M { get; set; }
    public double? Rate12M { get; set; }
    /// <summary>Single common LLP for both curves.</summary>
    public double? LastLiquidYears { get; set; }
    /// <summary>Real-curve LLP.</summary>
    public double? RealLastLiquidYears { get; set; }
    /// <summary>
    /// Defaults to 150 years, longer than the 100-year default on the other specs.
    /// </summary>
    public double MaxMaturityYears { get; set; } = 150.0;
    public double? EiopaRealRate { get; set; }
    public double? InflationTargetMidpoint { get; set; }
    public double? NominalUfr { get; set; }
    public double? RealUfr { get; set; }
    public double? ConvergenceYears { get; set; }
    public string Source { get; set; } = string.Empty;
}

public sealed class SgRbcCurveSpec
{
    public string Currency { get; set; } = string.Empty;
    public string GovernmentCurveId { get; set; } = string.Empty;
    public double? LastLiquidYears { get; set; }
    public double? ConvergencePeriodYears { get; set; }
    public double ConvergenceToleranceBps { get; set; } = 0.5;
    public double? Ufr { get; set; }
    public double MaxMaturityYears { get; set; } = 100.0;
    public double? Alpha { get; set; }
    public string Source { get; set; } = string.Empty;
}

public sealed class NaicCurveSpec
{
    public string Currency { get; set; } = string.Empty;
    public string TreasuryCurveId { get; set; } = string.Empty;
    public string CurrentSpreadTableId { get; set; } = string.Empty;
    public string LongTermSpreadTableId { get; set; } = string.Empty;
    public string DefaultCostTableId { get; set; } = string.Empty;
    /// <summary>
    /// The defaults (0.25 factor, 10-year reinvestment WAL, 3 grade years, 100-year maximum
    /// maturity) apply only when these are not set.
    /// </summary>
    public double SpreadRelatedFactor { get; set; } = 0.25;
    public string WeightSetId { get; set; } = string.Empty;
    public double ReinvestmentWalYears { get; set; } = 10.0;
    public double GradeYears { get; set; } = 3.0;
    public double MaxMaturityYears { get; set; } = 100.0;
    public string Source { get; set; } = string.Empty;
}

public sealed class CrossCurveSpec
{
    public string Currency { get; set; } = string.Empty;
    public string HistoryCurveId { get; set; } = string.Empty;
    public string ValuationCurveId { get; set; } = string.Empty;
    public string InterestRiskCurveId { get; set; } = string.Empty;
    /// <summary>
    /// The windows are whole day counts, defaulting to 750 and 60.
    /// </summary>
    public int ValuationWindowDays { get; set; } = 750;
    public int InterestRiskWindowDays { get; set; } = 60;
    /// <summary>
    /// T1Years defaults to 20 and T2Years to 40; UltimateRate and both premiums also carry
    /// initializer defaults.
    /// </summary>
    public double T1Years { get; set; } = 20.0;
    public double T2Years { get; set; } = 40.0;
    public double UltimateRate { get; set; } = 0.045;
    public double ValuationPremiumBps { get; set; } = 45.0;
    public double InterestRiskPremiumBps { get; set; } = 45.0;
    public string ShockTableId { get; set; } = string.Empty;
    public double MaxMaturityYears { get; set; } = 100.0;
    public string Source { get; set; } = string.Empty;
}

public sealed class RegCurveHistoryDay
{
    public DateTime Date { get; set; }
    /// <summary>Spot rates, aligned with <see cref="RegCurveHistory.Maturities"/>; blank cell -> null.</summary>
    public List<double?> Rates { get; set; } = [];
}

public sealed class RegCurveHistory
{
    public string CurveId { get; set; } = string.Empty;
    public string Currency { get; set; } = string.Empty;
    public string QuoteType { get; set; } = "ZeroAnnual";
    public string Source { get; set; } = string.Empty;
    public List<double> Maturities { get; set; } = [];
    public List<RegCurveHistoryDay> Days { get; set; } = [];

    /// <summary>
    /// Pairs each maturity with the day's rate at the same index and stops at the shorter list. The
    /// curve-level CurveId, Currency, QuoteType and Source go onto every quote. Example: Maturities
    /// [1, 2, 5] with Rates [0.03, null, 0.035, 0.04] gives two quotes, 1y at 0.03 and 5y at 0.035;
    /// the null is skipped and the fourth rate has no maturity.
    /// </summary>
    public List<RegMarketQuote> Quotes(RegCurveHistoryDay day)
    {
        ArgumentNullException.ThrowIfNull(day);
        var quotes = new List<RegMarketQuote>();
        for (var i = 0; i < Maturities.Count && i < day.Rates.Count; i++)
        {
            // The property pattern both tests for a value and unwraps the nullable, so blank cells
            // produce no quote.
            if (day.Rates[i] is not { } rate) continue;
            quotes.Add(new RegMarketQuote
            {
                CurveId = CurveId, Currency = Currency, QuoteType = QuoteType,
                MaturityYears = Maturities[i], Rate = rate, Source = Source
            });
        }
        return quotes;
    }
}

/// <summary>The exact workbook contract: present template, no silent fallback.</summary>
public sealed class RegulatoryCurveData
{
    /// <summary>
    /// Default for SchemaVersion on a new instance.
    /// </summary>
    public const string Schema = "SCR-REGCURVES-1.0";

    public string SchemaVersion { get; set; } = Schema;
    public string Name { get; set; } = string.Empty;
    public DateTime? ValuationDate { get; set; }
    /// <summary>
    /// Appears verbatim in Describe's summary.
    /// </summary>
    public string Mode { get; set; } = "Illustrative";
    public string SourcePath { get; set; } = string.Empty;
    public string SourceSha256 { get; set; } = string.Empty;

    /// <summary>
    /// Rows for every curve share this one list; Curve filters it by CurveId.
    /// </summary>
    public List<RegMarketQuote> MarketCurves { get; set; } = [];
    public List<RegTableValue> SpreadTables { get; set; } = [];
    public List<RegWeight> Weights { get; set; } = [];
    /// <summary>Yield-curve shock table rows; empty when the workbook omits the optional ShockTables sheet.</summary>
    public List<RegShockRow> ShockTables { get; set; } = [];

    public List<BermudaCurveSpec> Bermuda { get; set; } = [];
    public List<LicatCurveSpec> Licat { get; set; } = [];
    public List<MctCurveSpec> Mct { get; set; } = [];
    public List<NaicCurveSpec> Naic { get; set; } = [];
    public List<CrossCurveSpec> Cross { get; set; } = [];
    public List<LagicCurveSpec> Lagic { get; set; } = [];
    public List<HkRbcCurveSpec> HkRbc { get; set; } = [];
    public List<SgRbcCurveSpec> SgRbc { get; set; } = [];
    public List<SstCurveSpec> Sst { get; set; } = [];
    public List<SamCurveSpec> Sam { get; set; } = [];
    public List<RegCurveHistory> CurveHistory { get; set; } = [];
    /// <summary>Read failure for the optional Cross assumption tables. Not serialized.</summary>
    [JsonIgnore]
    public string CrossReadError { get; set; } = string.Empty;
    /// <summary>
    /// Curve ids that count as declared for IsDeclared even though they have no quotes in
    /// MarketCurves.
    /// </summary>
    public List<string> CurvesWithoutRates { get; set; } = [];

    /// <summary>
    /// Counts only the ten regime spec lists, so a workbook with market curves, tables or history
    /// but no specs is still empty.
    /// </summary>
    [JsonIgnore]
    public bool IsEmpty => Bermuda.Count + Licat.Count + Mct.Count + Naic.Count + Cross.Count
        + Lagic.Count + HkRbc.Count + SgRbc.Count + Sst.Count + Sam.Count == 0;

    /// <summary>
    /// Any regime value without an arm here reports false.
    /// </summary>
    public bool Has(CurveBuildRegime regime) => regime switch
    {
        CurveBuildRegime.Bermuda => Bermuda.Count > 0,
        CurveBuildRegime.Licat => Licat.Count > 0,
        CurveBuildRegime.Mct => Mct.Count > 0,
        CurveBuildRegime.Naic => Naic.Count > 0,
        CurveBuildRegime.Cross => Cross.Count > 0,
        CurveBuildRegime.Lagic => Lagic.Count > 0,
        CurveBuildRegime.HkRbc => HkRbc.Count > 0,
        CurveBuildRegime.SgRbc => SgRbc.Count > 0,
        CurveBuildRegime.Sst => Sst.Count > 0,
        CurveBuildRegime.Sam => Sam.Count > 0,
        _ => false,
    };

    /// <summary>Currency codes (or LICAT region keys) a regime's sheet declares.</summary>
    public IReadOnlyList<string> Keys(CurveBuildRegime regime)
    {
        // LICAT keys come from Region. HkRbc and SgRbc keys pass through the catalog normaliser,
        // Sst and Sam keys are trimmed and upper-cased, and the rest are taken as stored.
        IEnumerable<string> keys = regime switch
        {
            CurveBuildRegime.Bermuda => Bermuda.Select(x => x.Currency),
            CurveBuildRegime.Licat => Licat.Select(x => x.Region),
            CurveBuildRegime.Mct => Mct.Select(x => x.Currency),
            CurveBuildRegime.Naic => Naic.Select(x => x.Currency),
            CurveBuildRegime.Cross => Cross.Select(x => x.Currency),
            CurveBuildRegime.Lagic => Lagic.Select(x => x.Currency),
            CurveBuildRegime.HkRbc => HkRbc.Select(x => HkRbcItemCatalog.NormalizeCurrency(x.Currency)),
            CurveBuildRegime.SgRbc => SgRbc.Select(x => HkRbcItemCatalog.NormalizeCurrency(x.Currency)),
            CurveBuildRegime.Sst => Sst.Select(x => (x.Currency ?? string.Empty).Trim().ToUpperInvariant()),
            CurveBuildRegime.Sam => Sam.Select(x => (x.Currency ?? string.Empty).Trim().ToUpperInvariant()),
            _ => [],
        };
        // Drops blank keys but keeps duplicates. Example: Sst currencies [" chf", "", "EUR"] give
        // ["CHF", "EUR"].
        return keys.Where(x => !string.IsNullOrWhiteSpace(x)).ToList();
    }

    /// <summary>
    /// Both ids are trimmed and compared ignoring case, so " usd_gov" matches "USD_GOV". A null
    /// argument matches only rows whose CurveId is null.
    /// </summary>
    public List<RegMarketQuote> Curve(string curveId) => MarketCurves
        .Where(q => string.Equals(q.CurveId?.Trim(), curveId?.Trim(), StringComparison.OrdinalIgnoreCase))
        .ToList();

    /// <summary>
    /// A spec that names a market curve (e.g. cross HistoryCurveId/ValuationCurveId/
    /// InterestRiskCurveId) needs that curve to exist somewhere on the MarketCurves sheet.
    /// </summary>
    public void RequireDeclared(string curveId, string field, string key, string location)
    {
        // Blank ids pass without a check. Any other id must have quotes or be listed in
        // CurvesWithoutRates, or a ModelException with code MARKET_CURVE_MISSING is thrown. Its
        // message names the key, the trimmed id and the field, and the location is passed through
        // unchanged.
        if (string.IsNullOrWhiteSpace(curveId) || IsDeclared(curveId)) return;
        throw new ModelException(
            "MARKET_CURVE_MISSING",
            $"{key}: there is no curve '{curveId.Trim()}' ({field}) on the MarketCurves sheet.",
            location);
    }

    /// <summary>
    /// True when the curve has quotes on the MarketCurves sheet, or is declared
    /// there as <see cref="CurvesWithoutRates"/> -- curves that intentionally carry
    /// no rates. A curve with neither is a source error: the workbook references a
    /// curve it never builds.
    /// </summary>
    public bool IsDeclared(string curveId) => !string.IsNullOrWhiteSpace(curveId)
        && (Curve(curveId).Count > 0
            || CurvesWithoutRates.Any(c => string.Equals(c.Trim(), curveId.Trim(), StringComparison.OrdinalIgnoreCase)));

    /// <summary>The history behind a <c>History</c> market curve, or null.</summary>
    public RegCurveHistory? History(string curveId) => string.IsNullOrWhiteSpace(curveId)
        ? null
        : CurveHistory.FirstOrDefault(h => string.Equals(h.CurveId?.Trim(), curveId.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Table, WeightSet and ShockTable use the same trimmed, case-insensitive matching as Curve and
    /// return an empty list when nothing matches.
    /// </summary>
    public List<RegTableValue> Table(string tableId) => SpreadTables
        .Where(q => string.Equals(q.TableId?.Trim(), tableId?.Trim(), StringComparison.OrdinalIgnoreCase)).ToList();

    public List<RegWeight> WeightSet(string weightSetId) => Weights
        .Where(q => string.Equals(q.WeightSetId?.Trim(), weightSetId?.Trim(), StringComparison.OrdinalIgnoreCase)).ToList();

    public List<RegShockRow> ShockTable(string tableId) => ShockTables
        .Where(q => string.Equals(q.TableId?.Trim(), tableId?.Trim(), StringComparison.OrdinalIgnoreCase)).ToList();

    /// <summary>
    /// Builds a one-line summary from Keys, the valuation date, Mode and the market curve count.
    /// Example: Sst keys [CHF, EUR], no valuation date, market curve ids "A", "a" and "B" give "2
    /// currencies (CHF, EUR), undated, Illustrative mode, 2 market curves".
    /// </summary>
    public string Describe(CurveBuildRegime regime)
    {
        var keys = Keys(regime);
        // Invariant culture keeps the date text the same under any locale.
        var date = ValuationDate?.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) ?? "undated";
        var unit = regime == CurveBuildRegime.Licat
            ? (keys.Count == 1 ? "region" : "regions")
            : (keys.Count == 1 ? "currency" : "currencies");
        // Distinct ignores case but does not trim, so "A" and " A" are counted as two curves.
        var summary =
            $"{keys.Count} {unit} ({string.Join(", ", keys)}), {date}, {Mode} mode, {MarketCurves.Select(q => q.CurveId).Distinct(StringComparer.OrdinalIgnoreCase).Count()} market curves";
        // Cross is the one regime that lists its curve history.
        if (regime == CurveBuildRegime.Cross && CurveHistory.Count > 0)
            summary += ", curve history " + string.Join(", ",
                CurveHistory.Select(h => $"{h.CurveId} ({h.Days.Count} days)"));
        // Only the Cross regime, and only when history rows exist, gets the history suffix.
        return summary;
    }
}
