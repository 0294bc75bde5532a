/*
 * Turns a run's curve-build state and fixed guidance into the text shown on the curve builder
 * page. Fixed tables (Steps, SheetGuide, MarketDataGuide) and switch lookups supply titles, file
 * names, sheet lists and fallback wording. Sheets and SheetsFor read their per-regime columns from
 * SheetGuide. Overview calls Row for every regime, and Row compares key lists normalised alike:
 * the keys the run's positions want, the keys the regime's data workbook carries and the keys its
 * build produced. From these it derives the missing keys, the Curves used text and the next step.
 * Overview and Row create run.CurveBuild when it is null, so they change the run they read.
 */
namespace MimeNo.Engine.CurveBuilding;

using MimeNo.Engine.CurveBuilding.Ics;
using MimeNo.Engine.CurveBuilding.SolvencyIi;
using MimeNo.Engine.Canada;
using MimeNo.Models;

// The curve-data workbook guidance: what the one workbook holds and which of its
// sheets each regime needs. ALVIRIO needs sheets no other regime has — the reference
// portfolio, portfolio mix and model-bond ingredients, country parameters and
// macro VA — while every other regime needs its own regime sheet and some market
// curves.
public static class CurveBuildWorkflow
{
    /// <summary>
    /// Placeholder for an empty column. KeyList returns it for an empty key list, and Row shows it
    /// in the Built column before any build and in the Missing column when the build is not usable.
    /// </summary>
    public const string None = "—";
    /// <summary>
    /// Sheets matches a guide row's regime entry against this text and Optional exactly. An entry
    /// spelt any other way drops out of both of its lists, while SheetsFor, which only tests for a
    /// non-empty entry, still counts it.
    /// </summary>
    public const string Required = "Required";
    /// <summary>
    /// Own defaults its need to Required, so an optional own sheet has to pass this value
    /// explicitly, as the optional ALVIRIO_ and ICS_ rows do.
    /// </summary>
    public const string Optional = "Optional";

    // What the curve data workbook holds; shown on the curve builder page.
    public const string WorkbookPurpose =
        "The curve data workbook holds the market data of every regime the Curve builder builds curves for. Each market curve is entered once, as a row of the shared MarketCurves sheet (government yields, swap curves, spreads); each regime has its own sheets for what only it needs and names the shared curves it is built from. Solvency II (the ALVIRIO_ sheets) and ICS (the ICS_ sheets) need much more than curves — the VA reference portfolio, the LLFR, the interest-rate process, portfolios and cash flows — the other regimes one sheet each. A workbook made for some regimes carries only their sheets.";

    // The Sheets column's sections: shared sheets first, then the regimes'.
    public const string SectionShared = "Shared market data";
    /// <summary>
    /// Doubles as the Solvency II title in RegimeTitle, so renaming this section also renames the
    /// regime on the overview.
    /// </summary>
    public const string SectionSolvencyIi = "Solvency II";
    /// <summary>
    /// Own files every ICS-only sheet under this section.
    /// </summary>
    public const string SectionIcs = "ICS";
    /// <summary>
    /// Own files the sheet of every regime other than Solvency II and ICS under this one common
    /// section.
    /// </summary>
    public const string SectionRegime = "Regime sheet";

    // The workbook kind that holds a regime's sheets when they are kept apart:
    // Solvency II, ICS, or the regulatory workbook for every other regime.
    public static CurveDataWorkbookKind WorkbookKind(CurveBuildRegime regime) => regime switch
    {
        CurveBuildRegime.SolvencyII => CurveDataWorkbookKind.SolvencyII,
        CurveBuildRegime.Ics => CurveDataWorkbookKind.Ics,
        _ => CurveDataWorkbookKind.Regulatory
    };

    // The regimes a workbook kind's sheets serve. The combined kind serves all
    // regimes; the other kinds the regimes their calculation model has.
    public static IReadOnlyList<CurveBuildRegime> RegimesServed(CurveDataWorkbookKind kind) =>
        kind switch
        {
            CurveDataWorkbookKind.Combined => CurveBuildInputs.Regimes,
            CurveDataWorkbookKind.SolvencyII => [CurveBuildRegime.SolvencyII],
            CurveDataWorkbookKind.Ics => [CurveBuildRegime.Ics],
            CurveDataWorkbookKind.Regulatory => CurveBuildInputs.RegulatoryRegimes,
            _ => []
        };

    // "the curve data" / "the separate regulatory curve data" / "the separate
    // Solvency II curve data" / "the separate ICS curve data" — woven into the
    // sentences, so only the combined workbook keeps the plain form.
    public static string WorkbookTitle(CurveDataWorkbookKind kind) => kind switch
    {
        CurveDataWorkbookKind.Combined => "curve data",
        CurveDataWorkbookKind.SolvencyII => "separate Solvency II curve data",
        CurveDataWorkbookKind.Ics => "separate ICS curve data",
        CurveDataWorkbookKind.Regulatory => "separate regulatory curve data",
        _ => "Not a curve data workbook"
    };

    // The example file a kind's scaffold is written to.
    public static string ExampleFileName(CurveDataWorkbookKind kind) => kind switch
    {
        CurveDataWorkbookKind.Combined => "SCR_CurveData_Example.xlsx",
        CurveDataWorkbookKind.SolvencyII => "SCR_CurveData_SolvencyII_Example.xlsx",
        CurveDataWorkbookKind.Ics => "SCR_CurveData_ICS_Example.xlsx",
        CurveDataWorkbookKind.Regulatory => "SCR_CurveData_Regulatory_Example.xlsx",
        _ => string.Empty
    };

    /// <summary>
    /// Gives the overview row's title. A regime without a case here shows its enum name, so a newly
    /// added regime still gets a title.
    /// </summary>
    public static string RegimeTitle(CurveBuildRegime regime) => regime switch
    {
        CurveBuildRegime.SolvencyII => SectionSolvencyIi,
        CurveBuildRegime.Ics => "Insurance Capital Standard",
        CurveBuildRegime.Bermuda => "Bermuda BSCR",
        CurveBuildRegime.Licat => "Canada LICAT",
        CurveBuildRegime.Mct => "Canada MCT",
        CurveBuildRegime.Naic => "US NAIC RBC",
        CurveBuildRegime.Cross => "China C-ROSS",
        CurveBuildRegime.Lagic => "Australia LAGIC",
        CurveBuildRegime.HkRbc => "Hong Kong RBC",
        CurveBuildRegime.SgRbc => "Singapore RBC 2",
        CurveBuildRegime.Sst => "Swiss SST",
        CurveBuildRegime.Sam => "South Africa SAM",
        _ => regime.ToString()
    };

    // The sheets a regime requires (and, if used, the optional ones).
    public static string Sheets(CurveBuildRegime regime)
    {
        // Scans SheetGuide in its listed order, so shared sheets come first and own sheets after
        // them. A row counts as required only when its entry for the regime equals Required
        // exactly.
        var required = SheetGuide.Where(r => r.For(regime) == Required)
            .Select(r => r.Sheet).ToList();
        // Optional rows are collected the same way. A row left blank for the regime is in neither
        // list.
        var optional = SheetGuide.Where(r => r.For(regime) == Optional)
            .Select(r => r.Sheet).ToList();
        // For C-ROSS, whose column marks CurveHistory and CROSS required and MarketCurves and
        // ShockTables optional, this gives "CurveHistory, CROSS; if used: MarketCurves,
        // ShockTables". With no optional sheet, the "; if used:" part is left off.
        return string.Join(", ", required)
            + (optional.Count > 0 ? "; if used: " + string.Join(", ", optional) : string.Empty);
    }

    // How a currency is brought into a regime's sheets it has none yet.
    public static string HowToAddKey(CurveBuildRegime regime) => regime switch
    {
        CurveBuildRegime.SolvencyII => "add its ALVIRIO_Runs, ALVIRIO_CurrencyParameters, ALVIRIO_ConvergenceParameters and ALVIRIO_LlfrComponents rows and an ALVIRIO_Market row naming its curve on MarketCurves (or give the run a market swap curve in it)",
        CurveBuildRegime.Ics => "add its ICS_Currencies and ICS_IRProcess rows and an ICS_Market row naming its curve on MarketCurves (or give the run a market swap curve in it)",
        CurveBuildRegime.Bermuda => "add a Bermuda row naming its curve on MarketCurves (or give the run a market swap curve in it)",
        CurveBuildRegime.Licat => "add the region's row to the LICAT sheet and its government curve to MarketCurves",
        CurveBuildRegime.Mct => "add a row to the MCT sheet and its government curve to MarketCurves",
        CurveBuildRegime.Naic => "add a row to the NAIC sheet and its Treasury curve to MarketCurves",
        CurveBuildRegime.Cross => "add a row to the CROSS sheet and its government curve history to CurveHistory",
        CurveBuildRegime.Lagic => "add a row to the LAGIC sheet and its government curve to MarketCurves",
        CurveBuildRegime.HkRbc => "add a row to the HKRBC sheet and its Sch. 4 reference curve to MarketCurves",
        CurveBuildRegime.SgRbc => "add a row to the SGRBC sheet and its government bond curve to MarketCurves (a currency outside Notice 133 Appendix 3C also needs its LastLiquidYears, ConvergencePeriodYears and Ufr)",
        CurveBuildRegime.Sst => "add a row to the SST sheet and its zero (or swap) curve to MarketCurves (a currency other than CHF, EUR, USD and GBP also needs its LastLiquidYears, Ufr and Maturities)",
        CurveBuildRegime.Sam => "add a row to the SAM sheet with its overnight and money market rates, and its government bond yields (and CPI-linked bond real yields) to MarketCurves (the PA publishes the curve for ZAR only)",
        // No other regime's currencies are built here.
        _ => string.Empty
    };

    // The Used column of a regime with no (or an unbuilt) data workbook: what the
    // model holds for it.
    public static string Fallback(CurveBuildRegime regime) => regime switch
    {
        CurveBuildRegime.SolvencyII => "the supplied Solvency II curves",
        CurveBuildRegime.Ics => "the supplied ICS curves",
        CurveBuildRegime.Bermuda => "the supplied Bermuda curves",
        CurveBuildRegime.Naic => "the supplied NAIC curves, else the best estimate × (1 + reserve margin)",
        CurveBuildRegime.HkRbc => "the supplied HKRBC curves, else the run's risk-free curve with the r.47 relative shocks",
        CurveBuildRegime.SgRbc => "the supplied SGRBC curves, else the run's risk-free curve with the Table 4E adjustments",
        CurveBuildRegime.Sst => "the supplied SST curves, else FINMA's built-in curves at 31 December 2025 (JPY: the USD curve)",
        CurveBuildRegime.Sam => "the supplied SAM curves, else the run's risk-free curve (real rates: the nominal curve less the ExpectedInflation item)",
        _ => "the supplied " + CurveSources.RegimeLabel(regime) + " curves, else the run's risk-free curve"
    };

    // A shared sheet's guide row, with each regime's need.
    private static CurveDataSheetGuideRow Shared(string sheet, string holds,
        string alvirio = "", string ics = "", string bma = "", string licat = "", string mct = "", string naic = "",
        string cross = "", string lagic = "", string hkrbc = "", string sgrbc = "", string sst = "", string sam = "") =>
        new(sheet, SectionShared, holds, alvirio, ics, bma, licat, mct, naic, cross, lagic, hkrbc, sgrbc, sst, sam);

    // A regime's own sheet's guide row: needed by that regime only.
    private static CurveDataSheetGuideRow Own(CurveBuildRegime regime, string sheet, string holds, string need = Required)
    {
        // Puts the need only in the slot of the regime the sheet belongs to and leaves every other
        // regime's slot empty, which Sheets and SheetsFor read as not used.
        string N(CurveBuildRegime r) => r == regime ? need : string.Empty;
        // Solvency II and ICS sheets get their own sections; every other regime's sheet goes to
        // the common regime section.
        var section = regime switch
        {
            CurveBuildRegime.SolvencyII => SectionSolvencyIi,
            CurveBuildRegime.Ics => SectionIcs,
            _ => SectionRegime
        };
        // The regime slots must stay in the same order as Shared's arguments (Solvency II, ICS,
        // Bermuda, LICAT, MCT, NAIC, C-ROSS, LAGIC, HKRBC, SGRBC, SST, SAM), because both fill the
        // same record positionally. For example, Own(Ics, "ICS_Spreads", …, Optional) yields
        // Optional in the ICS slot only, under the ICS section.
        return new CurveDataSheetGuideRow(sheet, section, holds,
            N(CurveBuildRegime.SolvencyII), N(CurveBuildRegime.Ics), N(CurveBuildRegime.Bermuda),
            N(CurveBuildRegime.Licat), N(CurveBuildRegime.Mct), N(CurveBuildRegime.Naic),
            N(CurveBuildRegime.Cross), N(CurveBuildRegime.Lagic), N(CurveBuildRegime.HkRbc),
            N(CurveBuildRegime.SgRbc), N(CurveBuildRegime.Sst), N(CurveBuildRegime.Sam));
    }

    // Every sheet a regime uses, required or optional.
    public static IReadOnlyList<string> SheetsFor(CurveBuildRegime regime) =>
        SheetGuide.Where(r => r.For(regime).Length > 0).Select(r => r.Sheet).ToList();

    // The currencies of the run's positions, in currency code order.
    public static IReadOnlyList<string> PositionCurrencies(RunModel run)
    {
        // A null run throws at once. Each position collection below may be null, and a null one
        // counts as empty.
        ArgumentNullException.ThrowIfNull(run);
        // The set is case-insensitive, and each code is also trimmed and upper-cased before it
        // goes in. So "usd ", "USD" and "Usd" all end up as one USD entry.
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // One local helper serves every loop below, so all position kinds are cleaned up alike.
        void add(string? currency)
        {
            // Blank or whitespace-only currencies are skipped rather than adding an empty key.
            if (!string.IsNullOrWhiteSpace(currency)) set.Add(currency.Trim().ToUpperInvariant());
        }
        // Every position kind the run holds is scanned, not only assets and liabilities. A
        // currency held only through a fund allocation or a securities financing transaction still
        // asks for a curve.
        foreach (var a in run.Assets ?? []) add(a.Currency);
        foreach (var l in run.Liabilities ?? []) add(l.Currency);
        foreach (var o in run.OtherLiabilities ?? []) add(o.Currency);
        foreach (var t in run.SecuritiesFinancingTransactions ?? []) add(t.Currency);
        foreach (var f in run.FundAllocations ?? []) add(f.Currency);
        // A derivative revalues in every currency its closed-form uncertain legs
        // are measured in (the one settlement currency for a currency derivative).
        foreach (var d in run.Derivatives ?? [])
        {
            // The derivative's currencies come from the Canada revaluation helper. What counts as
            // a derivative currency here therefore follows that helper.
            foreach (var currency in CanadaInterestRevaluation.DerivativeCurrencies(d)) add(currency);
        }
        // An ordinal sort of the upper-cased codes gives a stable order. Assets in USD and EUR
        // plus a liability in "eur" give EUR, USD.
        return set.OrderBy(x => x, StringComparer.Ordinal).ToList();
    }

    // The currencies of a regime's data workbook a run row takes its curves from:
    // the run's positions' currencies, mapped by the regime rules (Hong Kong and
    // Singapore rows by the HKRBC currency catalogue; a Licat liability or investment
    // takes its curve from its own region's currency — Other locations from every
    // currency no region claims).
    public static IReadOnlyList<string> RunKeys(RunModel run, CurveBuildRegime regime)
    {
        // Starts from the position currencies, then maps them into the key space of the regime's
        // data workbook. That lets the result be compared with DataKeys and BuiltKeys.
        var currencies = PositionCurrencies(run);
        switch (regime)
        {
            case CurveBuildRegime.HkRbc:
            // Both regimes key by the catalogue's currency normalisation. Distinct and a fresh
            // ordinal sort are needed again because normalising can merge two codes or change
            // their order.
            case CurveBuildRegime.SgRbc:
                // A currency is keyed by its normalized catalogue currency.
                return currencies.Select(HkRbcItemCatalog.NormalizeCurrency)
                    .Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(x => x, StringComparer.Ordinal).ToList();
            case CurveBuildRegime.Licat:
                // Maps each currency code listed on a run region to that region's canonical name.
                // The map is case-insensitive, so a lower-case code in a region list still matches
                // the upper-cased position currency.
                var mapped = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                // A run without LICAT settings or regions leaves the map empty. Every currency
                // then falls back to the catalogue's region for that currency.
                foreach (var region in run.Licat?.Regions ?? [])
                {
                    var canonical = CanadaItemCatalog.NormalizeRegion(region.Region);
                    // A region whose name does not normalise to a canonical region, or which lists
                    // no currencies, contributes nothing.
                    if (canonical.Length == 0 || string.IsNullOrWhiteSpace(region.Currencies)) continue;
                    // Currency lists may mix commas, semicolons and spaces as separators. Empty
                    // pieces are dropped and each piece is trimmed, so "USD; CAD" gives USD and
                    // CAD.
                    foreach (var code in region.Currencies.Split(SplitCharacters,
                        StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                    {
                        // When two regions list the same currency, the later region wins.
                        mapped[code] = canonical;
                    }
                }
                // The keys become region names, not currencies. Each currency takes its mapped
                // region, or else the catalogue's region for it, and currencies that share a
                // region collapse into one key.
                return currencies.Select(c => mapped.TryGetValue(c, out var region) ? region : CanadaItemCatalog.RegionOfCurrency(c))
                    .Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(x => x, StringComparer.Ordinal).ToList();
            default:
                // Every other regime keys its data by currency code, so the position currencies
                // are used unchanged.
                return currencies;
        }
    }

    // The currencies a regime's curve data workbook carries a market curve for.
    public static IReadOnlyList<string> DataKeys(CurveBuildRegimeInputs inputs)
    {
        // Throws on null inputs. An input of any other type, or one whose Data is null, gives no
        // keys.
        ArgumentNullException.ThrowIfNull(inputs);
        // The key source depends on the inputs' concrete type: the currency of each ALVIRIO run
        // row, the currency field of each ICS currencies row, or the regulatory data's keys for
        // this regime.
        IEnumerable<string> keys =
            inputs is AlvirioCurveBuildInputs { Data: { } alvirio } ? alvirio.Runs.Select(r => r.Currency)
            : inputs is IcsCurveBuildInputs { Data: { } ics } ? ics.Rows("currencies").Select(r => r.S("currency"))
            : inputs is RegulatoryCurveBuildInputs { Data: { } regulatory } ? regulatory.Keys(inputs.Regime)
            : [];
        // Normalised like the built keys, so Row's columns show both in the same form.
        return Normalise(keys, inputs.Regime);
    }

    // The currencies the regime's build produced curves for.
    public static IReadOnlyList<string> BuiltKeys(CurveBuildRegimeInputs inputs)
    {
        ArgumentNullException.ThrowIfNull(inputs);
        // No build result means no built keys; otherwise the result's curve keys are normalised
        // like the data keys.
        return inputs.Result is { } result ? Normalise(result.CurveKeys, inputs.Regime) : [];
    }

    // One overview row per regime, in regime order.
    public static IReadOnlyList<CurveBuildOverviewRow> Overview(RunModel run)
    {
        ArgumentNullException.ThrowIfNull(run);
        // Creates the curve-build inputs on the run when it has none, so calling the overview
        // modifies the run passed in.
        run.CurveBuild ??= new CurveBuildInputs();
        // Produces one row per entry of CurveBuildInputs.Regimes, in that list's order.
        return CurveBuildInputs.Regimes.Select(regime => Row(run, regime)).ToList();
    }

    // The overview row of one regime of the run.
    public static CurveBuildOverviewRow Row(RunModel run, CurveBuildRegime regime)
    {
        ArgumentNullException.ThrowIfNull(run);
        // Repeated here because Row can be called on its own, without Overview.
        run.CurveBuild ??= new CurveBuildInputs();
        var inputs = run.CurveBuild.Get(regime);
        // Whether the regime is on changes only the On column and the wording of the next step.
        // The key lists and build state are worked out either way.
        var on = IsRegimeOn(run, regime);
        // Picks the workbook path in order: the regime's resolved path, then the regime's own
        // path, then the run-wide curve data workbook path (trimmed).
        var path = inputs.DataWorkbookResolvedPath.Length > 0 ? inputs.DataWorkbookResolvedPath
            : inputs.DataWorkbookPath.Length > 0 ? inputs.DataWorkbookPath
            : run.CurveBuild.DataWorkbookPath.Trim();
        // Trailing slashes and backslashes are trimmed first, so a path ending in a separator
        // still yields a name rather than an empty string. An empty path gives an empty file name.
        var file = path.Length == 0 ? string.Empty : Path.GetFileName(path.TrimEnd('/', '\\'));
        // There are three cases: no path shows Not loaded, a path with loaded data shows the file
        // name, and a path whose data did not load shows the name followed by "(not loaded)".
        var workbook = file.Length == 0 ? "Not loaded"
            : inputs.HasData ? file : file + " (not loaded)";
        // The wanted keys are in the regime's key space: region names for LICAT,
        // catalogue-normalised currencies for HKRBC and SGRBC, currency codes otherwise.
        var wanted = RunKeys(run, regime);
        // The keys the workbook carries get their own column. They play no part in the missing
        // keys, which compare only what is wanted with what was built.
        var serves = DataKeys(inputs);
        var built = BuiltKeys(inputs);
        var result = inputs.Result;
        // A build counts as usable only when it produced curves and reported no errors. Missing
        // keys and built-curve use are judged only for a usable build.
        var usable = result is { HasCurves: true, HasErrors: false };
        // The Licat model's "Other locations" rows use the risk-free curve of their
        // own currency (unless a data row names "Other locations" explicitly), so
        // such a currency is covered without an own curve.
        var otherLocations = regime == CurveBuildRegime.Licat && usable
            && wanted.Contains(CanadaItemCatalog.OtherRegion, StringComparer.OrdinalIgnoreCase)
            && !built.Contains(CanadaItemCatalog.OtherRegion, StringComparer.OrdinalIgnoreCase);
        // Missing keys are the wanted keys the build did not produce, matched case-insensitively,
        // with the Other locations key excused by the rule above. With wanted keys A and Other
        // locations and only A built, nothing is missing and the note is added.
        var missing = usable
            ? wanted.Where(k => !built.Contains(k, StringComparer.OrdinalIgnoreCase)
                && !(otherLocations
                    && string.Equals(k, CanadaItemCatalog.OtherRegion, StringComparison.OrdinalIgnoreCase))).ToList()
            : [];
        // Curves used is judged on the usable flag above, so a build with errors reads as
        // supplied.
        var curvesUsed = CurvesUsed(run, inputs, usable);
        var note = otherLocations
            ? " Other locations have no LICAT curves of their own: their items stay on their own currency's risk-free curve."
            : string.Empty;
        // The note only reaches the text through NextStep's last branch. That branch is the
        // usable-build case the note is computed for.
        var next = NextStep(run, inputs, on, file, missing, note);
        // Arguments follow the row's constructor order. Built shows None before any build, Missing
        // shows None when the build is not usable, and the last argument says whether a workbook
        // file is named.
        return new CurveBuildOverviewRow(regime, RegimeTitle(regime), on,
            on ? "On" : "Off", workbook, Sheets(regime), KeyList(wanted), KeyList(serves),
            inputs.Result == null ? None : KeyList(built), usable ? KeyList(missing) : None,
            curvesUsed, next, file.Length > 0);
    }

    // What the source setting means in practice, for the overview's "Curves used".
    private static string CurvesUsed(RunModel run, CurveBuildRegimeInputs inputs, bool usable)
    {
        // The checks run in order, and a Supplied source wins even over a usable build. Built
        // curves are therefore never reported in use while the source is Supplied.
        if (inputs.Source == CurveSource.Supplied) return "Supplied";
        // Any non-Supplied source without a usable build falls back to the supplied curves.
        if (!usable) return "Supplied (no usable build)";
        // Even with a usable build, the selection logic can still decline the built curves for the
        // regime. That case is reported separately.
        if (!CurveBuildSelection.UsesBuiltCurves(run, inputs.Regime)) return "Supplied (the built curves are not applied: see the checks)";
        // Only the source that keeps the built base but generates the stresses gets its own label;
        // every other built source reads Built.
        return inputs.Source == CurveSource.BuiltBaseGeneratedStresses ? "Built base, generated stresses" : "Built";
    }

    // The plain next step shown on the overview row.
    private static string NextStep(RunModel run, CurveBuildRegimeInputs inputs, bool on,
        string file, List<string> missing, string note)
    {
        // Appended to the later messages when the regime is off. The no-data messages word the off
        // case themselves and do not add it.
        var switchOn = on ? string.Empty
            : " The regime is off in this run: switch it on to use its curves in a calculation.";
        var label = CurveSources.RegimeLabel(inputs.Regime);
        // Without loaded data, the message depends on state. Off says there is nothing to do; a
        // named file that yielded no data asks for a reload or for a workbook with this regime's
        // sheets; no file asks to create or load one.
        if (!inputs.HasData) return !on
            ? "Nothing to do while the regime is off (a curve data workbook that includes " + label + " builds its curves)."
            : file.Length > 0
                ? $"{file} is named but no {label} data is loaded from it: Reload and build all (step 3); if the workbook has no {label} sheets, create one that includes {label} (step 1)."
                : "Create (step 1) or load (step 3) a curve data workbook that includes " + label
                    + ", or keep the supplied curves.";
        // Data is loaded but has never been built, so the only step is to build.
        if (inputs.Result == null) return "Build (step 3: Reload and build all, or Build in its section)." + switchOn;
        var result = inputs.Result;
        // A build with errors must be corrected in the workbook and rebuilt before any other step
        // applies.
        if (result.HasErrors) return "Correct the errors in the " + CurveSources.RegimeLabel(inputs.Regime)
            + " section's checks, save the workbook and Reload and build all."
            + switchOn;
        // Read before the no-curves test because both that message and the final steps list what
        // was not built for want of market rates.
        var notBuilt = result.Value("NotBuilt");
        // Data was loaded and built without errors, but no curve came out.
        if (!result.HasCurves) return "Nothing was built: enter market rates in the curve data"
            + (notBuilt.Length > 0 ? " (not built: " + notBuilt + ")" : string.Empty)
            + ", save and Reload and build all." + switchOn;
        // From here on the build is usable. The steps are joined into one text: the source state
        // first, then any missing keys, then what was not built.
        var steps = new List<string>();
        // While the source is still Supplied, the user is told to review and adopt. Otherwise the
        // selection logic decides whether the built curves are in use.
        if (inputs.Source == CurveSource.Supplied) steps.Add("Review the checks and the comparison, then Use the built curves (step 4).");
        else if (CurveBuildSelection.UsesBuiltCurves(run, inputs.Regime)) steps.Add("Built curves in use.");
        else steps.Add("The built curves are not applied: see the checks of the section.");
        // Picks singular or plural wording: missing JPY alone ends "is used for it", JPY and KRW
        // end "are used for them". HowToAddKey and Fallback supply the regime-specific parts.
        if (missing.Count > 0) steps.Add($"No built curve for {KeyList(missing)}: {HowToAddKey(inputs.Regime)}; until then {Fallback(inputs.Regime)} {(missing.Count == 1 ? "is" : "are")} used for {(missing.Count == 1 ? "it" : "them")}.");
        if (notBuilt.Length > 0) steps.Add("Not built for want of market rates: " + notBuilt + ".");
        // The LICAT note and the switch-on hint always come last, after the joined steps.
        return string.Join(" ", steps) + note + switchOn;
    }

    /// <summary>
    /// Trims keys and drops null or blank ones. LICAT keys map to canonical region names, keeping
    /// the text as given when no region matches; all others are upper-cased. Case-insensitive
    /// duplicates are removed and the rest sorted ordinally, so [" eur", "EUR", null, "usd"] for a
    /// non-LICAT regime gives EUR, USD.
    /// </summary>
    private static List<string> Normalise(IEnumerable<string> keys, CurveBuildRegime regime) =>
        keys.Select(k => (k ?? string.Empty).Trim()).Where(k => k.Length > 0)
            .Select(k => regime == CurveBuildRegime.Licat
                ? (CanadaItemCatalog.NormalizeRegion(k) is { Length: > 0 } canonical ? canonical : k)
                : k.ToUpperInvariant())
            .Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(x => x, StringComparer.Ordinal).ToList();

    /// <summary>
    /// An empty list shows the None dash rather than an empty cell.
    /// </summary>
    private static string KeyList(IReadOnlyCollection<string> keys) =>
        keys.Count == 0 ? None : string.Join(", ", keys);

    // The curve builder's steps; shown on the curve builder page.
    public static IReadOnlyList<string> Steps { get; } =
    [
        "Create the curve data workbook: on the Curve builder page, Create curve data workbook… asks which regimes it is for and writes one workbook with only the sheets they need — the shared market data once (MarketCurves and, as needed, CurveHistory, SpreadTables, Weights, ShockTables) and each regime's own sheets. With example data it lists every currency each regulator publishes, with its published settings; or leave the market rates blank.",
        "Enter your market data in Excel: each market curve once, as a row of MarketCurves (government yields, swap curves, spreads); the regime sheets name the curves they use (the UsedBy column shows which). Then each regime's own inputs on its own sheets. What market data goes where says which sheet takes which data. Save the workbook (values only; formulas are rejected).",
        "Load and build: Load curve data… loads the workbook into every regime it has sheets for and builds them; after editing it, Reload and build all. Or name it in the input workbook's Settings (CurveDataWorkbook) so it loads with the run.",
        "Check and use: read each regime's checks and the comparison of built and supplied curves, then Use the built curves (or set a regime's source to Built, or …CurveSource = Built in Settings). Adopt as supplied copies the built curves into the curve tables. Export curves for input workbooks… writes them as one BuiltCurves sheet: pasted into any input workbook, its curves replace that workbook's curves of the same keys when it is opened."
    ];

    // The curve data workbook sheet by sheet, with each regime's need.
    public static IReadOnlyList<CurveDataSheetGuideRow> SheetGuide { get; } =
    [
        Shared("MarketCurves", "Every market curve, once: one curve per row (CurveId, currency, instrument, quote type, UsedBy, source) and its rates across the tenor columns — government par yields or spot rates, swap rates, index yields, spreads.",
            Required, Required, Required, Required, Required, Required, Optional, Required, Required, Required, Required, Required),
        Shared("CurveHistory", "Daily government spot curves (one curve and date per row) for the C-ROSS moving averages.",
            "", "", "", "", "", "", Required, "", "", "", "", ""),
        Shared("SpreadTables", "Spreads and default costs by table, rating and maturity (basis points): the BMA standard approach, the VM-20 net spread.",
            "", "", Optional, "", "", Required, "", "", "", "", "", ""),
        Shared("Weights", "Rating mixes: the BMA representative portfolio, the VM-20 reinvestment mix.",
            "", "", Optional, "", "", Required, "", "", "", "", "", ""),
        Shared("ShockTables", "Up and down interest rate shocks by maturity (Bermuda ShockMethod Table; C-ROSS instead of the Annex 3 stresses).",
            "", "", Optional, "", "", "", Optional, "", "", "", "", ""),
        Own(CurveBuildRegime.SolvencyII, "ALVIRIO_Runs", "One calculation per row (one currency each): VA, RCS and CSSR choices, curve data sets, shocks.", Required),
        Own(CurveBuildRegime.SolvencyII, "ALVIRIO_Market", "For each data set and currency: the MarketCurves curve of its market zeros and the credit risk adjustment.", Required),
        Own(CurveBuildRegime.SolvencyII, "ALVIRIO_CurrencyParameters", "FSP (last liquid point), UFR and steady-state convergence speed by currency.", Required),
        Own(CurveBuildRegime.SolvencyII, "ALVIRIO_ConvergenceParameters", "Phase-in and steady-state alpha by currency and application year.", Required),
        Own(CurveBuildRegime.SolvencyII, "ALVIRIO_LlfrComponents", "The LLFR component maturities and weights by currency.", Required),
        Own(CurveBuildRegime.SolvencyII, "ALVIRIO_InterestRateShocks", "The post-reform up and down shock table (Delegated Regulation (EU) 2026/269).", Required),
        Own(CurveBuildRegime.SolvencyII, "ALVIRIO_CountryParameters", "Countries for the country VA and the macro VA (euro area, peers, EEA).", Optional),
        Own(CurveBuildRegime.SolvencyII, "ALVIRIO_ReferencePortfolio", "The model bonds of the model-bond risk-corrected spread.", Optional),
        Own(CurveBuildRegime.SolvencyII, "ALVIRIO_PortfolioMix", "Government and corporate exposures of the reference portfolio.", Optional),
        Own(CurveBuildRegime.SolvencyII, "ALVIRIO_GovRates", "Government bond yields by issuer and maturity (model-bond RCS).", Optional),
        Own(CurveBuildRegime.SolvencyII, "ALVIRIO_CorpRates", "Corporate bond yields by sector, CQS and duration (model-bond RCS).", Optional),
        Own(CurveBuildRegime.SolvencyII, "ALVIRIO_LTAS", "Long-term average spreads (the risk corrections of the model-bond RCS).", Optional),
        Own(CurveBuildRegime.SolvencyII, "ALVIRIO_Cashflows", "Fixed-income and liability cash flows for the calculated CSSR.", Optional),
        Own(CurveBuildRegime.Ics, "ICS_Run", "Run controls: valuation date, reporting currency, capability, mode and approvals.", Required),
        Own(CurveBuildRegime.Ics, "ICS_Policies", "Modelling choices (long-term target, matching, Middle phase-out, Top average…).", Required),
        Own(CurveBuildRegime.Ics, "ICS_Market", "For each currency: the MarketCurves curve of its market quotes.", Required),
        Own(CurveBuildRegime.Ics, "ICS_Currencies", "Curve controls by currency: LOT, LTFR, area, reference type, CRA, spread bucket.", Required),
        Own(CurveBuildRegime.Ics, "ICS_IRProcess", "The interest-rate process of the mean-reversion, level-up and level-down stresses.", Required),
        Own(CurveBuildRegime.Ics, "ICS_Spreads", "General and Middle spread series (bucket curves).", Optional),
        Own(CurveBuildRegime.Ics, "ICS_RepresentativeWeights", "The General representative-portfolio weights (bucket curves).", Optional),
        Own(CurveBuildRegime.Ics, "ICS_TopCaps", "The RC4 Middle benchmark of a currency without RC4 holdings.", Optional),
        Own(CurveBuildRegime.Ics, "ICS_Portfolios", "The liability portfolios and their requested buckets.", Optional),
        Own(CurveBuildRegime.Ics, "ICS_Assets", "The backing assets of the portfolios.", Optional),
        Own(CurveBuildRegime.Ics, "ICS_AssetCashflows", "Asset cash flows by time.", Optional),
        Own(CurveBuildRegime.Ics, "ICS_LiabilityCashflows", "Liability benefits, expenses and premiums by time.", Optional),
        Own(CurveBuildRegime.Ics, "ICS_FX", "FX rates to the reporting currency.", Optional),
        Own(CurveBuildRegime.Ics, "ICS_PortfolioHistory", "Middle retention evidence of the three preceding years.", Optional),
        Own(CurveBuildRegime.Ics, "ICS_Sensitivities", "Imported PVBPU (ModulationMode ImportedPV).", Optional),
        Own(CurveBuildRegime.Ics, "ICS_MiddleTails", "Reviewed Middle tails (ImportedSpotCurve policy).", Optional),
        Own(CurveBuildRegime.Ics, "ICS_RealRateHistory", "Real-rate history of the Components LTFR route.", Optional),
        Own(CurveBuildRegime.Ics, "ICS_MarketQuotes", "Quotes entered directly for a currency ICS_Market does not name: par or CashflowPrice instruments (the ICS curve data layout).", Optional),
        Own(CurveBuildRegime.Ics, "ICS_MarketCashflows", "Payment schedules of CashflowPrice quotes.", Optional),
        Own(CurveBuildRegime.Ics, "ICS_InvestmentTypes", "Reference: the L2-72 investment types (not read).", Optional),
        Own(CurveBuildRegime.Bermuda, "Bermuda", "One row per currency: its market (and sovereign) curve, CRA, LLP, UFR, extrapolation, shocks and standard approach tables.", Required),
        Own(CurveBuildRegime.Licat, "LICAT", "One row per region: its government and index curves.", Required),
        Own(CurveBuildRegime.Mct, "MCT", "One row per currency: its government curve, ultimate rate and illiquidity premium inputs.", Required),
        Own(CurveBuildRegime.Naic, "NAIC", "One row per currency: its Treasury curve and the VM-20 tables and parameters.", Required),
        Own(CurveBuildRegime.Cross, "CROSS", "One row per currency: its curve history (or moving averages), windows, T1/T2, ultimate rate and premiums.", Required),
        Own(CurveBuildRegime.Lagic, "LAGIC", "One row per currency: its government curve, its extension and the LPS 112 illiquidity premium inputs.", Required),
        Own(CurveBuildRegime.HkRbc, "HKRBC", "One row per currency: its Cap. 41R Sch. 4 reference curve, last liquid point, UFR (blank: G.N. 4006 of 2024), credit risk adjustment and convergence point (blank: Sch. 4 Table 1) and whether to build the r.47 stressed curves.", Required),
        Own(CurveBuildRegime.SgRbc, "SGRBC", "One row per currency: its government bond curve (par or spot yields) and, if needed, its last liquid point, convergence period and UFR (blank: MAS Notice 133 Appendix 3C).", Required),
        Own(CurveBuildRegime.Sst, "SST", "One row per currency: its data curve (CHF: SNB Confederation spot rates; EUR, USD, GBP: swap zero or par rates) and, if needed, the credit risk adjustment, last liquid point, UFR, α and input maturities (blank: FINMA's SST 2026 parameters).", Required),
        Own(CurveBuildRegime.Sam, "SAM", "One row per currency (ZAR): the PA Government Bond Curve — the overnight rate (ZARONIA, or SADR1T before 30 June 2026), the 3- and 6-month and the 9- and 12-month forward-implied rates, its R-series and CPI-linked bond curves and, if needed, the last liquid points, the EIOPA real rate of the nominal UFR, the real UFR and the convergence point (blank: the PA's).", Required)
    ];

    // What market data goes where: each kind of data, the regimes it serves and its sheet.
    public static IReadOnlyList<CurveBuildMarketDataGuideRow> MarketDataGuide { get; } =
    [
        new("Swap curves (par swap rates or zero rates)",
            "Solvency II, ICS, Bermuda, HKRBC (the HKD, GBP and EUR reference curves of Cap. 41R Sch. 4), SST (EURIBOR, SOFR and SONIA swap zero rates of FINMA's EUR, USD and GBP curves)",
            "MarketCurves, one row per currency (QuoteType ParAnnual or ZeroAnnual, before any credit risk adjustment), named by ALVIRIO_Market, ICS_Market, the Bermuda sheet's MarketCurveId and the HKRBC sheet's ReferenceCurveId; each regime takes off its own CRA (ALVIRIO_Market CraBps, ICS_Currencies CRABps, Bermuda CraBps, HKRBC CreditRiskAdjustmentBps — blank: Sch. 4 Table 1, 10 bp for HKD, GBP and EUR). Or the run's market swap curves (input workbook Market tab) with Market curves from = This run's market swap curves in their sections (Solvency II, ICS, Bermuda)."),
        new("Government bond yields (par yields or spot rates)",
            "LICAT, MCT, NAIC, LAGIC, HKRBC (the USD I111 and RMB ChinaBond reference curves of Sch. 4, and the other specified currencies'), SGRBC (the government bond yields of Notice 133 Appendix 3C: SGS for SGD, US Treasuries for USD), SST (the SNB spot rates of Confederation bonds for CHF), SAM (the rand government bonds, R-series, and the CPI-linked government bonds of the PA Government Bond Curve), ICS (government reference), Bermuda (the BMA method's sovereign curve)",
            "MarketCurves (QuoteType ParSemiAnnual for bond par yields, ZeroAnnual for spot rates), named by GovernmentCurveId (LICAT, MCT, LAGIC, Bermuda, SGRBC), TreasuryCurveId (NAIC), ReferenceCurveId (HKRBC), NominalCurveId and RealCurveId (SAM: each bond's yield at its term in years) or ICS_Market."),
        new("Money market rates (overnight, 3 to 12 months)",
            "SAM (the short end of the nominal PA Government Bond Curve)",
            "The SAM sheet: ZaroniaRate (the overnight rate from 30 June 2026) or Sadr1tRate (before it), Rate3M, Rate6M and the forward-implied Rate9M and Rate12M, as simple rates."),
        new("Daily government spot curve history",
            "C-ROSS",
            "CurveHistory: one curve and date per row (e.g. ChinaBond's CGB spot curve, at least 750 working days), named by the CROSS sheet's HistoryCurveId. Or ready moving averages on MarketCurves (ValuationCurveId, InterestRiskCurveId)."),
        new("Credit spreads or corporate / index yields (a curve)",
            "LICAT (investment-grade index), MCT (provincial or corporate), LAGIC (A-rated, for the illiquidity premium)",
            "MarketCurves (QuoteType Spread, or index par yields), named by the regime sheet's SpreadCurveId. LAGIC can take ReferenceSpreadBps or IlliquidityPremiumBps instead."),
        new("Spreads and default costs by rating (tables) and rating mixes",
            "Bermuda (standard approach), NAIC (VM-20 net spread)",
            "SpreadTables (TableId, rating, maturities across) and Weights (WeightSetId, rating, weight), named on the Bermuda and NAIC sheets."),
        new("Government and corporate yields, long-term average spreads, reference portfolio",
            "Solvency II (the volatility adjustment)",
            "ALVIRIO_GovRates, ALVIRIO_CorpRates, ALVIRIO_LTAS, ALVIRIO_ReferencePortfolio, ALVIRIO_PortfolioMix and ALVIRIO_Cashflows; or the published risk-corrected spread on the ALVIRIO_Runs row (RcsMode Published)."),
        new("Spreads, portfolios and cash flows for the bucket curves",
            "ICS",
            "ICS_Spreads, ICS_RepresentativeWeights, ICS_TopCaps, ICS_Portfolios, ICS_Assets, ICS_AssetCashflows, ICS_LiabilityCashflows, ICS_FX (the risk-free curves need only ICS_Currencies, ICS_Market and ICS_IRProcess)."),
        new("Interest rate stresses",
            "Solvency II, ICS, Bermuda, C-ROSS",
            "ALVIRIO_InterestRateShocks (the 2026/269 table); ICS_IRProcess; ShockTables (Bermuda ShockMethod Table; C-ROSS ShockTableId, blank for the Annex 3 stresses) or the Bermuda sheet's UpBps and DownBps."),
        new("Regulatory parameters (FSP, UFR, LLFR, LLP, LOT, LTFR, CRA, ultimate rates, premiums)",
            "Every regime",
            "ALVIRIO_CurrencyParameters, ALVIRIO_ConvergenceParameters and ALVIRIO_LlfrComponents (ALVIRIO_Runs for overrides); ICS_Currencies; the regime's own sheet (Bermuda, LICAT, MCT, NAIC, CROSS, LAGIC, HKRBC, SGRBC, SST, SAM — a blank HKRBC LastLiquidYears, CreditRiskAdjustmentBps or ConvergenceYears takes the Sch. 4 Table 1 value, a blank Ufr the G.N. 4006 of 2024 value; a blank SGRBC LastLiquidYears, ConvergencePeriodYears or Ufr the Notice 133 Appendix 3C value; a blank SST CreditRiskAdjustmentBps, LastLiquidYears, Ufr, Alpha or Maturities FINMA's SST 2026 value; a blank SAM EiopaRealRate the expected real rate EIOPA published in the year before the valuation year — 1.25% in 2023, 1.20% in 2024–2026 — with a warning beyond the years the application knows). With example data the workbook carries each regulator's published settings."),
        new("Valuation date",
            "Every regime",
            "Manifest (ValuationDate); ALVIRIO_Runs (ValuationDate, by calculation); ICS_Run (valuationDate). A date other than the run's is noted in the checks.")
    ];

    /// <summary>
    /// Separators for the LICAT region currency lists in RunKeys. Static initialisers run in
    /// textual order, so the property initialisers above must not use this field; it is read only
    /// when RunKeys runs.
    /// </summary>
    private static readonly char[] SplitCharacters = [',', ';', ' '];

    // Which of its workbook inputs' regimes a built-curve run has turned on. A run
    // whose calculation settings do not say is a pre-selector run: the Solvency II
    // curves were always available (and always loaded), the regulatory ones never
    // — so only Solvency II reports on, and the next steps say "switch it on" where
    // relevant.
    public static bool IsRegimeOn(RunModel run, CurveBuildRegime regime)
    {
        // A null run throws.
        ArgumentNullException.ThrowIfNull(run);
        // The run's regulatory calculation flags. When they are absent, each case below falls
        // through its null handling.
        var flags = run.RegulatoryCalculations;
        // Solvency II counts as on unless its flag is false; every other regime counts as on only
        // when its flag is true. ICS is on when any one of four flags is true: the ICS, Japan ESR,
        // Korea K-ICS or Taiwan ICS calculation.
        return regime switch
        {
            CurveBuildRegime.SolvencyII => flags?.SolvencyII ?? true,
            CurveBuildRegime.Ics => flags?.InsuranceCapitalStandard == true || flags?.JapanEsr == true
                || flags?.KoreaKics == true || flags?.TaiwanIcs == true,
            CurveBuildRegime.Bermuda => flags?.BermudaSolvencyCapitalRequirement ?? false,
            CurveBuildRegime.Licat => flags?.CanadaLicat ?? false,
            CurveBuildRegime.Mct => flags?.CanadaMct ?? false,
            CurveBuildRegime.Naic => flags?.NaicRiskBasedCapital ?? false,
            CurveBuildRegime.Cross => flags?.ChinaCross ?? false,
            CurveBuildRegime.Lagic => flags?.AustraliaLagic ?? false,
            CurveBuildRegime.HkRbc => flags?.HongKongRbc ?? false,
            CurveBuildRegime.SgRbc => flags?.SingaporeRbc ?? false,
            CurveBuildRegime.Sst => flags?.SwissSst ?? false,
            CurveBuildRegime.Sam => flags?.SouthAfricaSam ?? false,
            _ => false
        };
    }
}
