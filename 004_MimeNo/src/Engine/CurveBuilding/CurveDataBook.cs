using MimeNo.Engine.CurveBuilding.Ics;
using MimeNo.Engine.CurveBuilding.Regulatory;
using MimeNo.Engine.CurveBuilding.SolvencyIi;
using MimeNo.Models;

namespace MimeNo.Engine.CurveBuilding;

/// <summary>Per-regime market-curve link of the workbook (shared quote books stay in
/// <see cref="CurveDataBook.Shared"/>). Unlike the settings sheets these are <b>optional</b>:
/// when the curve is resolved to an ID with an attached quote book, the book wins; without one
/// the ID is still meaningful — ISDA/OpenGamma build the default regulatory optioned curve from
/// it.</summary>
public sealed class AlvirioMarketLink
{
    /// <summary>
    /// The data set ID starts as "GLOBAL" when the workbook gives none.
    /// </summary>
    public string DataSetId { get; set; } = "GLOBAL";
    public string Currency { get; set; } = string.Empty;
    public string MarketCurveId { get; set; } = string.Empty;
    public string Source { get; set; } = string.Empty;

    /// <summary>CRA (bps). Blank in the workbook → null; <see cref="DefaultCraBps"/> gives the
    /// default the workbook column uses.</summary>
    public double? CraBps { get; set; }

    /// <summary>The CRA the workbook column defaults to when the cell is left empty: 10bp on a
    /// yield, 0bp on an OIS.</summary>
    public static double DefaultCraBps(CurrencyParameterInput? parameters) =>
        string.Equals(parameters?.Instrument?.Trim(), "OIS", StringComparison.OrdinalIgnoreCase) ? 0 : 10;
}

/// <summary>IFRS17 discount-curve link of the workbook; ISDA/OpenGamma build the default ICS
/// curves from the quote ID when no book is attached.</summary>
public sealed class IcsMarketLink
{
    public string Currency { get; set; } = string.Empty;
    public string MarketCurveId { get; set; } = string.Empty;
    public string Source { get; set; } = string.Empty;
}

/// <summary>The full contents of an <c>.xlsx</c> curve file. Each regime's settings reference
/// curve IDs; <see cref="SolvencyIiData(List{string})"/> and <see cref="RegulatoryData"/>
/// resolve those IDs against the shared market-quote books — only the regimes whose settings
/// were supplied run.</summary>
public sealed class CurveDataBook
{
    /// <summary>
    /// This schema tag is stamped on derived data, replacing any version read from the file.
    /// </summary>
    public const string Schema = "SCR-CURVEDATA-1.0";
    public const string ExampleFileName = "SCR_CurveData_Example.xlsx";

    public string SchemaVersion { get; set; } = Schema;
    public string Name { get; set; } = string.Empty;
    public string Mode { get; set; } = "Illustrative";
    public string SourcePath { get; set; } = string.Empty;
    public string SourceSha256 { get; set; } = string.Empty;
    public DateTime? ValuationDate { get; set; }

    public RegulatoryCurveData Shared { get; set; } = new();
    public AlvirioCurveData? SolvencyIi { get; set; }
    public IcsCurveData? Ics { get; set; }
    public List<AlvirioMarketLink> SolvencyIiMarket { get; set; } = [];
    public List<IcsMarketLink> IcsMarket { get; set; } = [];

    /// <summary>A regime can run only when its settings were supplied. Market quotes are
    /// optional per link (book wins, else the default curve from the ID); on the others a
    /// supplied quote file without settings can change no build.</summary>
    public bool Has(CurveBuildRegime regime) => regime switch
    {
        CurveBuildRegime.SolvencyII => SolvencyIi?.Runs is { Count: > 0 },
        CurveBuildRegime.Ics => Ics is not null && Ics.Run.Count > 0 && Ics.Rows("currencies").Count > 0,
        _ => Shared.Has(regime)
    };

    /// <summary>Regimes driven by this file, in canonical order.</summary>
    public IReadOnlyList<CurveBuildRegime> Regimes =>
        CurveBuildInputs.Regimes.Where(Has).ToList();

    /// <summary>Builds the runnable Solvency II data, resolving each market link against the
    /// quote books.</summary>
    public AlvirioCurveData? SolvencyIiData(List<string> notes)
    {
        if (SolvencyIi is null) return null;
        // The mapping may append messages to notes, so callers pass a list they read afterwards.
        var data = CurveDataBookMapping.SolvencyIi(SolvencyIi, Shared, SolvencyIiMarket, notes);
        // Only Solvency II data is stamped with the schema as its template version; the ICS path
        // leaves that field as the mapping set it.
        data.TemplateVersion = Schema;
        data.SourcePath = SourcePath;
        data.SourceSha256 = SourceSha256;
        return data;
    }

    public IcsCurveData? IcsData(List<string> notes)
    {
        if (Ics is null) return null;
        var data = CurveDataBookMapping.Ics(Ics, Shared, IcsMarket, notes);
        data.SourcePath = SourcePath;
        data.SourceSha256 = SourceSha256;
        return data;
    }

    /// <summary>The shared regulatory data in <see cref="RegulatoryCurveData"/> form, for
    /// cross-workbook fallback and provenance. The Cross history block is carried only for the
    /// Cross regime.</summary>
    public RegulatoryCurveData RegulatoryData(CurveBuildRegime regime) => new()
    {
        SchemaVersion = Schema,
        Name = Name,
        Mode = Mode,
        ValuationDate = ValuationDate,
        SourcePath = SourcePath,
        SourceSha256 = SourceSha256,
        MarketCurves = Shared.MarketCurves,
        SpreadTables = Shared.SpreadTables,
        Weights = Shared.Weights,
        ShockTables = Shared.ShockTables,
        Bermuda = Shared.Bermuda,
        Licat = Shared.Licat,
        Mct = Shared.Mct,
        Naic = Shared.Naic,
        Cross = Shared.Cross,
        Lagic = Shared.Lagic,
        HkRbc = Shared.HkRbc,
        SgRbc = Shared.SgRbc,
        Sst = Shared.Sst,
        Sam = Shared.Sam,
        CurveHistory = regime == CurveBuildRegime.Cross ? Shared.CurveHistory : [],
        CurvesWithoutRates = Shared.CurvesWithoutRates,
        CrossReadError = Shared.CrossReadError,
    };

    /// <summary>Every curve ID in the file with the regimes that reference it, the regime
    /// labels in canonical order.</summary>
    public Dictionary<string, SortedSet<string>> CurveUsers()
    {
        var users = new Dictionary<string, SortedSet<string>>(StringComparer.OrdinalIgnoreCase);
        void AddUser(string? id, CurveBuildRegime regime)
        {
            // Null or blank IDs are skipped, and IDs differing only in case or surrounding spaces
            // share one entry.
            var key = (id ?? string.Empty).Trim();
            if (key.Length == 0) return;
            if (!users.TryGetValue(key, out var set))
                users[key] = set = new SortedSet<string>(Comparer<string>.Create((a, b) => Order(a).CompareTo(Order(b))));
            set.Add(CurveSources.RegimeLabel(regime));
        }
        static int Order(string label)
        {
            // RegimeLabels is read when Order runs, so a static field declared below it has
            // already been initialised.
            var i = RegimeLabels.IndexOf(label);
            return i < 0 ? int.MaxValue : i;
        }
        foreach (var link in SolvencyIiMarket) AddUser(link.MarketCurveId, CurveBuildRegime.SolvencyII);
        foreach (var link in IcsMarket) AddUser(link.MarketCurveId, CurveBuildRegime.Ics);
        foreach (var p in Shared.Bermuda)
        {
            AddUser(p.MarketCurveId, CurveBuildRegime.Bermuda);
            AddUser(p.GovernmentCurveId, CurveBuildRegime.Bermuda);
        }
        foreach (var p in Shared.Licat)
        {
            AddUser(p.GovernmentCurveId, CurveBuildRegime.Licat);
            AddUser(p.SpreadCurveId, CurveBuildRegime.Licat);
        }
        foreach (var p in Shared.Mct)
        {
            AddUser(p.GovernmentCurveId, CurveBuildRegime.Mct);
            AddUser(p.SpreadCurveId, CurveBuildRegime.Mct);
        }
        foreach (var p in Shared.Naic) AddUser(p.TreasuryCurveId, CurveBuildRegime.Naic);
        foreach (var p in Shared.Cross)
        {
            AddUser(p.HistoryCurveId, CurveBuildRegime.Cross);
            AddUser(p.ValuationCurveId, CurveBuildRegime.Cross);
            AddUser(p.InterestRiskCurveId, CurveBuildRegime.Cross);
        }
        foreach (var p in Shared.Lagic)
        {
            AddUser(p.GovernmentCurveId, CurveBuildRegime.Lagic);
            AddUser(p.SpreadCurveId, CurveBuildRegime.Lagic);
        }
        foreach (var p in Shared.HkRbc) AddUser(p.ReferenceCurveId, CurveBuildRegime.HkRbc);
        foreach (var p in Shared.SgRbc) AddUser(p.GovernmentCurveId, CurveBuildRegime.SgRbc);
        foreach (var p in Shared.Sst) AddUser(p.MarketCurveId, CurveBuildRegime.Sst);
        foreach (var p in Shared.Sam)
        {
            AddUser(p.NominalCurveId, CurveBuildRegime.Sam);
            AddUser(p.RealCurveId, CurveBuildRegime.Sam);
        }
        return users;
    }

    private static readonly List<string> RegimeLabels =
        CurveBuildInputs.Regimes.Select(CurveSources.RegimeLabel).ToList();

    /// <summary>A new book restricted to a build's regimes, so a SAM-only build does not carry a
    /// HK RBC library forward.</summary>
    public CurveDataBook ForScope(IEnumerable<CurveBuildRegime> regimes)
    {
        ArgumentNullException.ThrowIfNull(regimes);
        // Duplicate regimes collapse here, and an empty sequence gives a book with no settings, no
        // links and empty shared blocks.
        var scope = regimes.ToHashSet();
        var shared = new RegulatoryCurveData
        {
            SchemaVersion = Schema,
            Name = Shared.Name,
            Mode = Shared.Mode,
            ValuationDate = Shared.ValuationDate,
            SourcePath = Shared.SourcePath,
            Bermuda = scope.Contains(CurveBuildRegime.Bermuda) ? [.. Shared.Bermuda] : [],
            Licat = scope.Contains(CurveBuildRegime.Licat) ? [.. Shared.Licat] : [],
            Mct = scope.Contains(CurveBuildRegime.Mct) ? [.. Shared.Mct] : [],
            Naic = scope.Contains(CurveBuildRegime.Naic) ? [.. Shared.Naic] : [],
            Cross = scope.Contains(CurveBuildRegime.Cross) ? [.. Shared.Cross] : [],
            Lagic = scope.Contains(CurveBuildRegime.Lagic) ? [.. Shared.Lagic] : [],
            HkRbc = scope.Contains(CurveBuildRegime.HkRbc) ? [.. Shared.HkRbc] : [],
            SgRbc = scope.Contains(CurveBuildRegime.SgRbc) ? [.. Shared.SgRbc] : [],
            Sst = scope.Contains(CurveBuildRegime.Sst) ? [.. Shared.Sst] : [],
            Sam = scope.Contains(CurveBuildRegime.Sam) ? [.. Shared.Sam] : [],
        };
        // SourceSha256 is not copied, so the scoped book carries an empty hash. Regime settings
        // objects are shared by reference, while the market-link lists are fresh copies.
        var book = new CurveDataBook
        {
            Name = Name,
            Mode = Mode,
            ValuationDate = ValuationDate,
            SourcePath = SourcePath,
            Shared = shared,
            SolvencyIi = scope.Contains(CurveBuildRegime.SolvencyII) ? SolvencyIi : null,
            SolvencyIiMarket = scope.Contains(CurveBuildRegime.SolvencyII) ? [.. SolvencyIiMarket] : [],
            Ics = scope.Contains(CurveBuildRegime.Ics) ? Ics : null,
            IcsMarket = scope.Contains(CurveBuildRegime.Ics) ? [.. IcsMarket] : [],
        };
        // Shared quote blocks are stripped to the rows the scoped settings reference, so the
        // carried data always equals what a run resolves and reports — never dormant rows
        // another regime's settings selected (a SAM-only build must not carry a Bermuda-only
        // spread table or weight set).
        var wanted = book.CurveUsers().Keys.ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Curve IDs are matched trimmed and case-insensitively, the same way CurveUsers keys them,
        // so "eur_gov " in a quote row still matches "EUR_GOV" in a setting.
        shared.MarketCurves = Shared.MarketCurves.Where(q => wanted.Contains(q.CurveId.Trim())).ToList();
        shared.CurvesWithoutRates = Shared.CurvesWithoutRates.Where(id => wanted.Contains(id.Trim())).ToList();
        shared.CurveHistory = Shared.CurveHistory.Where(h => wanted.Contains(h.CurveId.Trim())).ToList();
        // Table IDs are gathered from the already-scoped shared lists, so a Bermuda spread table
        // drops out of a build that leaves Bermuda out. Spread and shock tables share one ID set
        // here, so an ID named as a shock table also keeps a spread table with that ID.
        var tables = shared.Bermuda.SelectMany(x => new[] { x.SpreadTableId, x.DefaultCostTableId, x.ShockTableId })
            .Concat(shared.Naic.SelectMany(x => new[] { x.CurrentSpreadTableId, x.LongTermSpreadTableId, x.DefaultCostTableId }))
            .Concat(shared.Cross.Select(x => x.ShockTableId))
            .Select(x => (x ?? string.Empty).Trim()).Where(x => x.Length > 0)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Only Bermuda and NAIC rows name weight sets; with neither in scope every weight set is
        // dropped.
        var weights = shared.Bermuda.Select(x => x.WeightSetId)
            .Concat(shared.Naic.Select(x => x.WeightSetId))
            .Select(x => (x ?? string.Empty).Trim()).Where(x => x.Length > 0)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        shared.SpreadTables = Shared.SpreadTables.Where(t => tables.Contains(t.TableId.Trim())).ToList();
        shared.ShockTables = Shared.ShockTables.Where(t => tables.Contains(t.TableId.Trim())).ToList();
        shared.Weights = Shared.Weights.Where(w => weights.Contains(w.WeightSetId.Trim())).ToList();
        return book;
    }
}
