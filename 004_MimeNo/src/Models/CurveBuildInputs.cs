using MimeNo.Engine.CurveBuilding;
using MimeNo.Engine.CurveBuilding.Ics;
using MimeNo.Engine.CurveBuilding.Regulatory;
using MimeNo.Engine.CurveBuilding.SolvencyIi;
using System.Globalization;
using System.Text.Json.Serialization;

namespace MimeNo.Models;

public sealed class CurveBuildInputs
{
    public AlvirioCurveBuildInputs SolvencyII { get; set; } = new();
    public IcsCurveBuildInputs Ics { get; set; } = new();
    public BermudaCurveBuildInputs Bermuda { get; set; } = new();
    public LicatCurveBuildInputs Licat { get; set; } = new();
    public MctCurveBuildInputs Mct { get; set; } = new();
    public NaicCurveBuildInputs Naic { get; set; } = new();
    public CrossCurveBuildInputs Cross { get; set; } = new();
    public LagicCurveBuildInputs Lagic { get; set; } = new();
    public HkRbcCurveBuildInputs HkRbc { get; set; } = new();
    public SgRbcCurveBuildInputs SgRbc { get; set; } = new();
    public SstCurveBuildInputs Sst { get; set; } = new();
    public SamCurveBuildInputs Sam { get; set; } = new();
    /// <summary>
    /// Holds the settings that were applied, kept apart from each regime's editable inputs.
    /// </summary>
    public CurveBuildAppliedState Applied { get; set; } = new();
    /// <summary>
    /// Project-level workbook path; each regime also keeps its own DataWorkbookPath.
    /// </summary>
    public string DataWorkbookPath { get; set; } = string.Empty;

    /// <summary>
    /// Any regime not listed falls through to Naic, so adding a CurveBuildRegime value without a
    /// case here silently hands back the NAIC inputs instead of throwing.
    /// </summary>
    public CurveBuildRegimeInputs Get(CurveBuildRegime regime) => regime switch
    {
        CurveBuildRegime.SolvencyII => SolvencyII,
        CurveBuildRegime.Ics => Ics,
        CurveBuildRegime.Bermuda => Bermuda,
        CurveBuildRegime.Licat => Licat,
        CurveBuildRegime.Mct => Mct,
        CurveBuildRegime.Cross => Cross,
        CurveBuildRegime.Lagic => Lagic,
        CurveBuildRegime.HkRbc => HkRbc,
        CurveBuildRegime.SgRbc => SgRbc,
        CurveBuildRegime.Sst => Sst,
        CurveBuildRegime.Sam => Sam,
        _ => Naic
    };

    /// <summary>
    /// Returns null for SolvencyII and Ics, whose inputs do not derive from
    /// RegulatoryCurveBuildInputs.
    /// </summary>
    public RegulatoryCurveBuildInputs? Regulatory(CurveBuildRegime regime) => Get(regime) as RegulatoryCurveBuildInputs;

    /// <summary>
    /// Order is fixed: SolvencyII, Ics, then the regulatory regimes in the same order as
    /// RegulatoryRegimes. Keep this list, AllRegulatory, Get and the two static lists in step when
    /// a regime is added.
    /// </summary>
    public IEnumerable<CurveBuildRegimeInputs> All()
    {
        yield return SolvencyII;
        yield return Ics;
        yield return Bermuda;
        yield return Licat;
        yield return Mct;
        yield return Naic;
        yield return Cross;
        yield return Lagic;
        yield return HkRbc;
        yield return SgRbc;
        yield return Sst;
        yield return Sam;
    }

    /// <summary>
    /// Must hold the same set as RegulatoryRegimes; the rest of the model may pair the two
    /// sequences by position.
    /// </summary>
    public IEnumerable<RegulatoryCurveBuildInputs> AllRegulatory()
    {
        yield return Bermuda;
        yield return Licat;
        yield return Mct;
        yield return Naic;
        yield return Cross;
        yield return Lagic;
        yield return HkRbc;
        yield return SgRbc;
        yield return Sst;
        yield return Sam;
    }

    /// <summary>
    /// True as soon as any regime is switched off Base, holds a result, or has loaded data. A
    /// project with nothing loaded or built reads as inactive. Not persisted; it is derived on each
    /// read.
    /// </summary>
    [JsonIgnore]
    public bool IsActive => All().Any(x =>
        x.Source != CurveSource.Supplied ||
        x.Result is not null ||
        x.HasData);

    public static IReadOnlyList<CurveBuildRegime> RegulatoryRegimes { get; } = new[]
    {
        CurveBuildRegime.Bermuda, CurveBuildRegime.Licat, CurveBuildRegime.Mct,
        CurveBuildRegime.Naic, CurveBuildRegime.Cross, CurveBuildRegime.Lagic,
        CurveBuildRegime.HkRbc, CurveBuildRegime.SgRbc, CurveBuildRegime.Sst, CurveBuildRegime.Sam
    };

    /// <summary>
    /// SolvencyII and Ics come first, then the regulatory list. The array is materialised once, so
    /// RegulatoryRegimes must already be initialised above this property.
    /// </summary>
    public static IReadOnlyList<CurveBuildRegime> Regimes { get; } = new[]
    {
        CurveBuildRegime.SolvencyII, CurveBuildRegime.Ics
    }.Concat(RegulatoryRegimes).ToArray();
}

/// <summary>Common stage state shared by every regime-specific curve builder.</summary>
public abstract class CurveBuildRegimeInputs
{
    [JsonIgnore]
    public abstract CurveBuildRegime Regime { get; }

    /// <summary>Stage checkbox: the model takes this regime's curves from the build.</summary>
    public CurveSource Source { get; set; }

    /// <summary>The single market-curve origin applied across the stage's model inputs.</summary>
    public MarketCurveOrigin MarketCurvesFrom { get; set; }

    /// <summary>Auditable result of the last successful build, or null before the first build.</summary>
    public CurveBuildOutcome? Result { get; set; }

    /// <summary>The stage's working data package (produced by its own load path).</summary>
    [JsonIgnore]
    public abstract bool HasData { get; }

    /// <summary>
    /// False both before the first build and when a build produced no curve points for its regime.
    /// </summary>
    [JsonIgnore]
    public bool HasCurves => Result?.HasCurves == true;

    /// <summary>
    /// Both conditions are needed: a regime set to use built curves still falls back to base until
    /// a build has produced points.
    /// </summary>
    [JsonIgnore]
    public bool UsesBuiltCurves => Source != CurveSource.Supplied && HasCurves;

    [JsonIgnore]
    public string Label => CurveSources.RegimeLabel(Regime);

    /// <summary>The detail workbook this regime's amounts load from (per-stage).</summary>
    public string DataWorkbookPath { get; set; } = string.Empty;

    /// <summary>The path actually resolved by the last successful load; empty until one runs.
    /// The grids describe this, not the request, because the resolver can change the file.</summary>
    public string DataWorkbookResolvedPath { get; set; } = string.Empty;

    /// <summary>What the last load parsed – counts per sheet and resolved sub-paths. Persisted,
    /// so a saved project remembers which workbook each regime came from. Empty until a load runs.</summary>
    public List<string> LoadNotes { get; set; } = new();

    /// <summary>What the last build did – which discount rate a regime's details selected, which
    /// source each of its curves used. Empty until a build runs; not persisted.</summary>
    [JsonIgnore]
    public List<string> CalculationNotes { get; set; } = new();
}

/// <summary>
/// ALVIRIO stage state. Amounts load from the shared detail workbook's own sheets; the same
/// <see cref="AlvirioCurveData"/> also drives the middle panel's scenario grid.
/// </summary>
public sealed class AlvirioCurveBuildInputs : CurveBuildRegimeInputs
{
    [JsonIgnore]
    public override CurveBuildRegime Regime => CurveBuildRegime.SolvencyII;

    /// <summary>The <see cref="RunId"/> sentinel for <i>Any</i> – build every currency the
    /// workbooks carry. Spelled here because the displayed string and the one
    /// <c>AlvirioCurveData.ForRun</c> matches must never drift apart.</summary>
    public const string AllCurrencies = "All currencies";

    /// <summary>Maps the user's scope text to the value <see cref="RunId"/> is kept in.
    /// Blank, <c>*</c>, <c>All</c> and <see cref="AllCurrencies"/> are the one concept –
    /// "Any": empty is what <c>ForRun</c> actually keys on, the rest are spellings a person
    /// types or that earlier saves wrote. Collapsing them matters because a non-empty value
    /// is a <i>cache identity</i>: saving <c>*</c> on top of a cached base used to look like
    /// a scope change and rebuild the same work, every time.</summary>
    public static string NormalizeRunId(string? text)
    {
        var value = (text ?? string.Empty).Trim();
        // Blank, "*", "All" and the sentinel all collapse to empty, so " all " and "*" give the
        // same cache identity as an unset scope. Any other text is kept trimmed but with its case
        // unchanged.
        return value.Length == 0
            || value == "*"
            || value.Equals("All", StringComparison.OrdinalIgnoreCase)
            || value.Equals(AllCurrencies, StringComparison.OrdinalIgnoreCase)
            ? string.Empty
            : value;
    }

    /// <summary>The working data package: ALVIRIO_ParameterDetails_* records plus the market-data
    /// curves loaded from the same detail workbook, keyed per scenario (see AlvirioCurveData).</summary>
    public AlvirioCurveData? Data { get; set; }

    /// <summary>
    /// A package that exists but is empty counts as no data, so IsActive is not tripped by an empty
    /// load.
    /// </summary>
    [JsonIgnore]
    public override bool HasData => Data is { IsEmpty: false };

    /// <summary>
    /// Rebuild cache: the shocked scenario <b>bases</b> of the two scope-independent stages –
    /// everything from the ALVIRIO bootstrap up to (but not including) the currency-scoped IB/ESG
    /// topup and the reference-date finals. A spot-curve rebuild re-applies only those two
    /// topups and their finals; this cache is what lets it skip load + the full bootstrap.
    /// </summary>
    [JsonIgnore]
    internal Dictionary<string, AlvirioScenarioBaseCache> RebuildCaches { get; } =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Guards every access to <see cref="RebuildCaches"/> / the package it belongs to.
    /// <c>Build()</c> and <c>BuildWithSpotCurves()</c> compute off the UI thread, so
    /// concurrent invocations would otherwise race on the cache dictionary.</summary>
    [JsonIgnore]
    internal object RebuildCacheGate { get; } = new();

    /// <summary>The single not-currency-specific scope field. Blank or <c>*</c> builds every
    /// currency the workbooks carry; otherwise only that currency's curves and the IB/SS
    /// files literally named for it.</summary>
    public string RunId { get; set; } = string.Empty;

    /// <summary>Market component of the stressed kd floor (CRA_ParameterDetails no_99998, bps).</summary>
    public double MarketCurveCraBps { get; set; } = 10;

    /// <summary>Feed the VA-adjusted curves into the downstream model inputs.</summary>
    public bool LinkVolatilityAdjustment { get; set; } = true;
}

/// <summary>
/// One scenario base in the ALVIRIO rebuild cache. Keys are the scope- and spot-independent
/// fingerprints of that scenario base. Base and Up remain separate entries so either base
/// can refresh independently while still sharing the smaller scenario cache across runs.
/// </summary>
public sealed record AlvirioScenarioBaseCache(
    object Data,
    object Result,
    string MarketFingerprint,
    AlvirioCurveData Package,
    AlvirioCurveBuild Base);

/// <summary>IAIS field/FRIS stage state, using a typed package from IcsInputsWorkbookReader
/// and the shared curve-build outcome contract.</summary>
public sealed class IcsCurveBuildInputs : CurveBuildRegimeInputs
{
    [JsonIgnore]
    public override CurveBuildRegime Regime => CurveBuildRegime.Ics;
    public IcsCurveData? Data { get; set; }

    [JsonIgnore]
    public override bool HasData => Data is { IsEmpty: false };
}

/// <summary>
/// Common state for the regulatory regimes. Each loads its amounts from its own sheets, builds
/// curves from its own rule, and traces every number to the workbook cell it came from.
/// </summary>
public abstract class RegulatoryCurveBuildInputs : CurveBuildRegimeInputs
{
    /// <summary>
    /// The working package: a regime's curves, rule and amounts in one place.
    /// </summary>
    public RegulatoryCurveData? Data { get; set; }

    /// <summary>
    /// The package can hold several regimes' data. Only this regime's part counts, so a shared
    /// package loaded for another regime does not mark this one as having data.
    /// </summary>
    [JsonIgnore]
    public override bool HasData => Data?.Has(Regime) == true;
}

public sealed class BermudaCurveBuildInputs : RegulatoryCurveBuildInputs
{
    [JsonIgnore]
    public override CurveBuildRegime Regime => CurveBuildRegime.Bermuda;

    /// <summary>
    /// Defaults to 10 bps, the same as the ALVIRIO MarketCurveCraBps; the two are set independently.
    /// </summary>
    public double MarketCurveCraBps { get; set; } = 10;
}

public sealed class LicatCurveBuildInputs : RegulatoryCurveBuildInputs
{
    [JsonIgnore]
    public override CurveBuildRegime Regime => CurveBuildRegime.Licat;
}

public sealed class MctCurveBuildInputs : RegulatoryCurveBuildInputs
{
    [JsonIgnore]
    public override CurveBuildRegime Regime => CurveBuildRegime.Mct;
}

public sealed class NaicCurveBuildInputs : RegulatoryCurveBuildInputs
{
    [JsonIgnore]
    public override CurveBuildRegime Regime => CurveBuildRegime.Naic;
}

public sealed class CrossCurveBuildInputs : RegulatoryCurveBuildInputs
{
    [JsonIgnore]
    public override CurveBuildRegime Regime => CurveBuildRegime.Cross;
}

public sealed class LagicCurveBuildInputs : RegulatoryCurveBuildInputs
{
    [JsonIgnore]
    public override CurveBuildRegime Regime => CurveBuildRegime.Lagic;
}

public sealed class HkRbcCurveBuildInputs : RegulatoryCurveBuildInputs
{
    [JsonIgnore]
    public override CurveBuildRegime Regime => CurveBuildRegime.HkRbc;
}

public sealed class SgRbcCurveBuildInputs : RegulatoryCurveBuildInputs
{
    [JsonIgnore]
    public override CurveBuildRegime Regime => CurveBuildRegime.SgRbc;
}

public sealed class SstCurveBuildInputs : RegulatoryCurveBuildInputs
{
    [JsonIgnore]
    public override CurveBuildRegime Regime => CurveBuildRegime.Sst;
}

public sealed class SamCurveBuildInputs : RegulatoryCurveBuildInputs
{
    [JsonIgnore]
    public override CurveBuildRegime Regime => CurveBuildRegime.Sam;
}

/// <summary>Auditable result of one curve build. Carries enough for Summary, triple
/// toggles, regression comparison, future IAIS tabs and model lineage, with no
/// dependency cycle into CashflowProjectionModel/CalculationCore.</summary>
public sealed class CurveBuildOutcome
{
    public CurveBuildRegime Regime { get; set; }
    public DateTime BuiltAtUtc { get; set; }
    public string Status { get; set; } = string.Empty;
    public string Version { get; set; } = string.Empty;
    public List<CurveBuildProvenanceItem> Provenance { get; set; } = new();
    public List<CurveBuildIssue> Issues { get; set; } = new();

    // SolvencyII
    public List<CurvePoint> SolvencyIiCurves { get; set; } = new();
    public List<CurveBuildSeriesSource> SolvencyIiSources { get; set; } = new();
    public AlvirioCurveBuildSummary? SolvencyIi { get; set; }

    /// <summary>Summaries for the source currencies other than the selected one – GBP, EUR,
    /// USD – when the run built them all. They are not diagnostics: those curve sets are
    /// discounted onto the selected run's cashflows as its §E.6 FX overlay, so their own
    /// statuses decide whether that overlay exists at all. <see cref="SolvencyIi"/> stays
    /// the <i>selected</i> run's summary, which is what Summary's scalars must reflect.</summary>
    public List<AlvirioCurveBuildSummary> SolvencyIiOtherCurrencies { get; set; } = new();

    /// <summary><see cref="SolvencyIi"/> first, then the other source currencies – one entry,
    /// many statuses. Entries without settings are dropped.</summary>
    [JsonIgnore]
    public IReadOnlyList<AlvirioCurveBuildSummary> SolvencyIiSummaries =>
        (SolvencyIi is null ? SolvencyIiOtherCurrencies
                            : SolvencyIiOtherCurrencies.Prepend(SolvencyIi))
        .Where(s => s.Settings is not null).ToList();

    /// <summary>The summary for one source currency, if this run built it.</summary>
    public AlvirioCurveBuildSummary? SolvencyIiFor(string currency) =>
        SolvencyIiSummaries.FirstOrDefault(s =>
            string.Equals(s.Settings.Currency?.Trim(), currency?.Trim(), StringComparison.OrdinalIgnoreCase));

    // ICS
    public List<IcsCurvePoint> IcsCurves { get; set; } = new();
    public IcsCurveBuildSummary? Ics { get; set; }

    // Regulatory regimes – Bermuda, LICAT, MCT, NAIC, C-ROSS, LAGIC, HK RBC, SG RBC, SST and SAM.
    // Bermuda keeps its own curve points; the others share RegimeCurves.
    public List<BermudaCurvePoint> BermudaCurves { get; set; } = new();
    public List<RegimeCurvePoint> RegimeCurves { get; set; } = new();
    public RegulatoryCurveBuildSummary? Regulatory { get; set; }

    /// <summary>The last provenance value recorded under the key. Empty when absent.</summary>
    public string Value(string key) => Provenance
        .LastOrDefault(x => string.Equals(x.Key?.Trim(), key, StringComparison.OrdinalIgnoreCase))?
        .Value?.Trim() ?? string.Empty;

    // Uniform current-build summary read from the provenance; the key set is per regime.
    [JsonIgnore]
    public string Method => Value("Method") is { Length: > 0 } m ? m : "Curve builder";
    /// <summary>
    /// With Version "v2" and Method "Bootstrap" this gives "Bootstrap v2"; with an empty Version it
    /// gives just the Method.
    /// </summary>
    [JsonIgnore]
    public string Label => Version.Length > 0 ? $"{Method} {Version}" : Method;
    [JsonIgnore]
    public string Mode => Value("Mode");
    [JsonIgnore]
    public string SourceFile => Value("SourceFile");
    /// <summary>
    /// The build/variant identity of this package (e.g. current / current_competitive).
    /// </summary>
    [JsonIgnore]
    public string CurveBasis => Value("CurveBasis");
    /// <summary>
    /// Parsed with the invariant culture, so a locale-formatted date that does not parse there
    /// gives null rather than throwing. Any time part is dropped.
    /// </summary>
    [JsonIgnore]
    public DateTime? ValuationDate =>
        DateTime.TryParse(Value("ValuationDate"), CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out var d)
        ? d.Date : (DateTime?)null;
    /// <summary>
    /// Each regime stores its points in its own list, and every regime other than ALVIRIO, ICS and
    /// Bermuda shares RegimeCurves. Reading the wrong list would report no curves.
    /// </summary>
    [JsonIgnore]
    public bool HasCurves => Regime switch
    {
        CurveBuildRegime.SolvencyII => SolvencyIiCurves.Count > 0,
        CurveBuildRegime.Ics => IcsCurves.Count > 0,
        CurveBuildRegime.Bermuda => BermudaCurves.Count > 0,
        _ => RegimeCurves.Count > 0
    };

    /// <summary>
    /// Blank keys are dropped and duplicates are removed case-insensitively; which casing survives
    /// depends on which point comes first. The ordinal sort gives a stable order, with upper case
    /// before lower case.
    /// </summary>
    [JsonIgnore]
    public IReadOnlyList<string> CurveKeys => (Regime switch
    {
        CurveBuildRegime.SolvencyII => SolvencyIiCurves.Select(p => p.Currency),
        CurveBuildRegime.Ics => IcsCurves.Select(p => p.Currency),
        CurveBuildRegime.Bermuda => BermudaCurves.Select(p => p.Currency),
        _ => RegimeCurves.Select(p => p.Key)
    }).Select(x => (x ?? string.Empty).Trim()).Where(x => x.Length > 0)
     .Distinct(StringComparer.OrdinalIgnoreCase)
     .OrderBy(x => x, StringComparer.Ordinal).ToList();

    /// <summary>
    /// Issues that are not errors do not count, so a build with only warnings reports no errors.
    /// </summary>
    [JsonIgnore]
    public bool HasErrors => Issues.Any(x => x.IsError);
}

public sealed class CurveBuildProvenanceItem
{
    public string Key { get; set; } = string.Empty;
    public string Value { get; set; } = string.Empty;
}

/// <summary>Per-currency source marker so save/load and validators can see which cells are built vs loaded.</summary>
public sealed class CurveBuildSeriesSource
{
    public Regime Regime { get; set; }
    public CurveType CurveType { get; set; }
    public CurveScenario Scenario { get; set; }
    public string Currency { get; set; } = string.Empty;
    public string Source { get; set; } = string.Empty;
}
