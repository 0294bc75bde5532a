using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using MimeNo.Engine.Ics;
using MimeNo.Models;
namespace MimeNo.Engine.CurveBuilding
{
    /// <summary>Applies built curve sets to a run, reverts them, and says where an applied curve set came from.</summary>
    public static class CurveBuildSelection
    {
        public const string OriginBuilt = "Built";
        public const string OriginSupplied = "Supplied";
        public const string OriginGeneratedOnBuilt = "Generated on the built base";

        /// <summary>
        ///     Apply every present, successful curve build to a run that is about to be projected or shocked.
        /// </summary>
        /// <param name="curvesAreOwn">
        ///     The run's curve collections are already a private copy owned by the caller, so the revert that runs first does not
        ///     restore the supplied curves into them.
        /// </param>
        /// <remarks>
        ///     <para>
        ///         Idempotent: it always reverts whatever it previously applied first, so run it once before a projection or a scenario.
        ///     </para>

        ///     <para>
        ///         Adopting a built curve set <em>displaces</em> every supplied curve it covers: leaving both on would project both. The originals are kept on
        ///         the run's CurveBuildAppliedState and restored the moment the build stops applying.
        ///     </para>

        ///     <para>
        ///         Discount and Spread alike: a built Solvency II set covers the Base curves of both types and their Up/Down stresses in one move.
        ///     </para>

        ///     <para>ICS, Bermuda and the other regimes replace their own supplied curves the same way: displaced on apply, restored on Revert.</para>
        /// </remarks>
        public static void Apply(RunModel run, bool curvesAreOwn = false)
        {
            ArgumentNullException.ThrowIfNull(run);
            Revert(run, curvesAreOwn);
            CurveBuildAppliedState state = run.CurveBuild.Applied;
            ApplySolvencyIi(run, state);
            ApplyIcs(run, state);
            ApplyBermuda(run, state);
            ApplyRegimeCurves(run, state);
        }

        /// <summary>
        ///     Remove everything Apply did: drop the curves of the covered keys, give back the displaced supplied curves and the displaced
        ///     generated series, and clear the applied state. Supplied curves the build never covers are untouched throughout.
        /// </summary>
        public static void Revert(RunModel run, bool curvesAreOwn = false)
        {
            ArgumentNullException.ThrowIfNull(run);
            // Revert runs before any Apply step reads the state, so a run whose CurveBuild or
            // Applied is still null is given empty ones here. Apply can then read
            // run.CurveBuild.Applied without a null check.
            CurveBuildAppliedState state = (run.CurveBuild ??= new CurveBuildInputs()).Applied ??= new CurveBuildAppliedState();
            HashSet<AlvirioKey> alvirioCovered = state.SolvencyIiCovered.Select(Key).ToHashSet();
            if (alvirioCovered.Count > 0 || state.DisplacedGeneratedSeries.Count > 0)
            {
                // When the caller owns a private copy of the curves, the copy never had the
                // build's points added to it, so removing covered keys and re-adding the displaced
                // originals would leave duplicate supplied points. The generated series below are
                // still restored either way.
                if (!curvesAreOwn)
                {
                    // The covered points are removed before the displaced ones go back. Both sets
                    // share the same keys, so doing it the other way round would remove the
                    // originals that were just restored.
                    run.Curves.RemoveAll(p => alvirioCovered.Contains(Key(p)));
                    run.Curves.AddRange(state.DisplacedSolvencyIiCurves);
                }

                (run.AlvirioInterestShocks ??= new AlvirioInterestShockSettings()).GeneratedSeries ??= [];
                // A stress generated on the built base sits under a covered key, so it is removed
                // here. The series it displaced are then put back.
                run.AlvirioInterestShocks.GeneratedSeries.RemoveAll(x => alvirioCovered.Contains(Key(x)));
                run.AlvirioInterestShocks.GeneratedSeries.AddRange(state.DisplacedGeneratedSeries);
            }

            // ICS, Bermuda and regime curves are rebuilt as new collections rather than edited in
            // place. When curvesAreOwn is set, the caller's copy is left exactly as it is.
            if (state.IcsCovered.Count > 0 && !curvesAreOwn)
            {
                HashSet<IcsKey> icsCovered = state.IcsCovered.Select(Key).ToHashSet();
                List<IcsCurvePoint> back =
                [
                    ..(run.IcsCurves ?? []).Where(p => !icsCovered.Contains(Key(p))),
                    ..state.DisplacedIcsCurves
                ];
                run.IcsCurves = new ObservableCollection<IcsCurvePoint>(back);
            }

            if (state.BermudaCovered.Count > 0 && !curvesAreOwn)
                run.BermudaCurves = new ObservableCollection<BermudaCurvePoint>(OwnBermudaCurves(run));

            if (state.RegimeCovered.Count > 0 && !curvesAreOwn)
                run.RegimeCurves = new ObservableCollection<RegimeCurvePoint>(OwnRegimeCurves(run));

            // The state is cleared last. Every restore above depends on the covered and displaced
            // lists it holds, so clearing it first would make Revert restore nothing.
            run.CurveBuild.Applied = new CurveBuildAppliedState();
        }

        /// <summary>
        ///     The run's Solvency II curves with the build's contribution not counted: the points whose key the build does not
        ///     cover, followed by the points the build displaced.
        /// </summary>
        public static List<CurvePoint> OwnCurves(RunModel run)
        {
            ArgumentNullException.ThrowIfNull(run);
            CurveBuildAppliedState state = run.CurveBuild?.Applied;
            // With nothing covered, the result is a plain copy of run.Curves. The caller may
            // change it without touching the run.
            if (state == null || state.SolvencyIiCovered.Count == 0) return run.Curves.ToList();
            HashSet<AlvirioKey> covered = state.SolvencyIiCovered.Select(Key).ToHashSet();
            // The order is the uncovered points first, then the displaced originals. Neither group
            // overlaps the other because covered keys are filtered out of the first.
            return [..run.Curves.Where(p => !covered.Contains(Key(p))), ..state.DisplacedSolvencyIiCurves];
        }

        /// <summary>
        ///     The run's ICS curves with the build's contribution not counted — the points whose key the build does not
        ///     cover, followed by the points it displaced.
        /// </summary>
        public static List<IcsCurvePoint> OwnIcsCurves(RunModel run)
        {
            ArgumentNullException.ThrowIfNull(run);
            ObservableCollection<IcsCurvePoint> all = run.IcsCurves ?? [];
            CurveBuildAppliedState state = run.CurveBuild?.Applied;
            if (state == null || state.IcsCovered.Count == 0) return all.ToList();
            HashSet<IcsKey> covered = state.IcsCovered.Select(Key).ToHashSet();
            return [..all.Where(p => !covered.Contains(Key(p))), ..state.DisplacedIcsCurves];
        }

        /// <summary>
        ///     The run's BMA curves with the build's contribution not counted — the points whose key the build does not
        ///     cover, followed by the points it displaced.
        /// </summary>
        public static List<BermudaCurvePoint> OwnBermudaCurves(RunModel run)
        {
            ArgumentNullException.ThrowIfNull(run);
            ObservableCollection<BermudaCurvePoint> all = run.BermudaCurves ?? [];
            CurveBuildAppliedState state = run.CurveBuild?.Applied;
            if (state == null || state.BermudaCovered.Count == 0) return all.ToList();
            HashSet<BermudaKey> covered = state.BermudaCovered.Select(Key).ToHashSet();
            return [..all.Where(p => !covered.Contains(Key(p))), ..state.DisplacedBermudaCurves];
        }

        /// <summary>
        ///     The run's <em>own</em> regime curves with the build's contribution not counted — every point whose key the built
        ///     curves do not cover, followed by the supplied points the build displaced.
        /// </summary>
        public static List<RegimeCurvePoint> OwnRegimeCurves(RunModel run)
        {
            ArgumentNullException.ThrowIfNull(run);
            ObservableCollection<RegimeCurvePoint> all = run.RegimeCurves ?? [];
            CurveBuildAppliedState state = run.CurveBuild?.Applied;
            if (state == null || state.RegimeCovered.Count == 0) return all.ToList();
            HashSet<RegimeKey> covered = state.RegimeCovered.Select(Key).ToHashSet();
            return [..all.Where(p => !covered.Contains(Key(p))), ..state.DisplacedRegimeCurves];
        }

        /// <summary>
        ///     A Bermuda point a run can discount on: a currency to match on, a finite positive tenor and a finite rate
        ///     above −1 (log(1 + rate) is a real discount factor).
        /// </summary>
        public static bool IsUsableBermudaPoint(BermudaCurvePoint point) =>
            point != null
            && !string.IsNullOrWhiteSpace(point.Currency)
            && double.IsFinite(point.TenorYears)
            && point.TenorYears > 0
            && double.IsFinite(point.Rate)
            && point.Rate > -1;

        /// <summary>
        ///     Whether a built Bermuda set currently provides the point set a Bermuda discount reads.
        /// </summary>
        public static bool UsesBuiltBermudaCurves(RunModel run) => run.CurveBuild?.Applied?.BermudaCovered.Count > 0;

        /// <summary>
        ///     Whether a regime's built set is currently applied: some covered key is attached to the regime.
        /// </summary>
        public static bool UsesBuiltRegimeCurves(RunModel run, CurveBuildRegime regime)
        {
            // A regime that RegimeName does not map gives an empty name. No normalized covered
            // regime is expected to match that, so such regimes report false.
            string name = RegimeName(regime);
            // Comparing against "== true" turns a null CurveBuild or Applied into false instead of
            // a null bool.
            return run.CurveBuild?.Applied?.RegimeCovered.Any(k => RegimeCurveRegimes.Normalize(k.Regime) == name)
                   == true;
        }

        /// <summary>
        ///     Whether a regime's built set is currently applied — one gate per regime.
        /// </summary>
        public static bool UsesBuiltCurves(RunModel run, CurveBuildRegime regime) =>
            regime switch
            {
                CurveBuildRegime.SolvencyII => UsesBuiltSolvencyIiCurves(run),
                CurveBuildRegime.Ics => UsesBuiltIcsCurves(run),
                CurveBuildRegime.Bermuda => UsesBuiltBermudaCurves(run),
                _ => UsesBuiltRegimeCurves(run, regime)
            };

        /// <summary>The raw name under which a curve set carries a regime — the codebook spelling, not the label.</summary>
        public static string RegimeName(CurveBuildRegime regime) =>
            regime switch
            {
                CurveBuildRegime.Licat => "LICAT",
                CurveBuildRegime.Mct => "MCT",
                CurveBuildRegime.Naic => "NAIC",
                CurveBuildRegime.Cross => "CROSS",
                CurveBuildRegime.Lagic => "LAGIC",
                CurveBuildRegime.HkRbc => "HKRBC",
                CurveBuildRegime.SgRbc => "SGRBC",
                CurveBuildRegime.Sst => "SST",
                CurveBuildRegime.Sam => "SAM",
                _ => string.Empty
            };

        /// <summary>
        ///     Whether a built ICS set currently provides the ICS curves.
        /// </summary>
        public static bool UsesBuiltIcsCurves(RunModel run) => run.CurveBuild?.Applied?.IcsCovered.Count > 0;

        /// <summary>
        ///     Whether a built Solvency II set currently provides the spot curves.
        /// </summary>
        public static bool UsesBuiltSolvencyIiCurves(RunModel run) => run.CurveBuild?.Applied?.SolvencyIiCovered.Count > 0;

        /// <summary>True when the applied build itself supplied the Solvency II series of this key.</summary>
        public static bool IsBuiltSeries(RunModel run, Regime regime, string currency, CurveType curveType,
            CurveScenario scenario)
        {
            CurveBuildAppliedState state = run.CurveBuild?.Applied;
            if (state == null || state.SolvencyIiFromBuild.Count == 0) return false;
            // The currency is normalized the same way the stored keys are. For example, " eur" and
            // "EUR" name the same series.
            AlvirioKey key = new(regime, Normalize(currency), curveType, scenario);
            return state.SolvencyIiFromBuild.Any(x => Key(x) == key);
        }

        /// <summary>
        ///     The currencies a built Solvency II set can discount on for a run's regime — the currencies of the built Base curves at that regime.
        /// </summary>
        public static IReadOnlyCollection<string> BuiltSolvencyIiCurrencies(RunModel run) =>
            run.CurveBuild?.Applied is not { } state
                ? Array.Empty<string>()
                : [..state.SolvencyIiFromBuild
                    .Where(k => k.Regime == run.Regime && k.Scenario == CurveScenario.Base)
                    .Select(k => Normalize(k.Currency))
                    .Distinct()];

        /// <summary>Where a Solvency II set of one key came from, for the badge: the build, a stress generated on the built base, or the supplied set.</summary>
        public static string SolvencyIiOrigin(RunModel run, Regime regime, string currency, CurveType curveType,
            CurveScenario scenario)
        {
            CurveBuildAppliedState state = run.CurveBuild?.Applied;
            // With no applied state at all, every key is reported as supplied.
            if (state is null) return OriginSupplied;
            AlvirioKey key = new(regime, Normalize(currency), curveType, scenario);
            // FromBuild is checked before Covered because every FromBuild key is also covered. A
            // covered key that did not come from the build is a stress generated on the built
            // base.
            if (state.SolvencyIiFromBuild.Any(x => Key(x) == key)) return OriginBuilt;
            return state.SolvencyIiCovered.Any(x => Key(x) == key) ? OriginGeneratedOnBuilt : OriginSupplied;
        }

        /// <summary>
        ///     The build inputs for the envelope a projection persists: the sources, workbook paths and settings of every regime and a copy of
        ///     the applied state, with the build results left out. An empty set when there are no inputs.
        /// </summary>
        public static CurveBuildInputs ForProjection(CurveBuildInputs inputs)
        {
            // A null input gives an empty input set, not null, so the persisted envelope always
            // carries one.
            if (inputs is null) return new CurveBuildInputs();
            // Only the key lists and the notes are copied. The displaced curves and the generated
            // series are not carried into the persisted envelope.
            CurveBuildAppliedState state = inputs.Applied ?? new CurveBuildAppliedState();
            return new CurveBuildInputs
            {
                SolvencyII = new AlvirioCurveBuildInputs
                {
                    Source = inputs.SolvencyII.Source,
                    DataWorkbookPath = inputs.SolvencyII.DataWorkbookPath,
                    RunId = inputs.SolvencyII.RunId,
                    MarketCurvesFrom = inputs.SolvencyII.MarketCurvesFrom,
                    MarketCurveCraBps = inputs.SolvencyII.MarketCurveCraBps,
                    LinkVolatilityAdjustment = inputs.SolvencyII.LinkVolatilityAdjustment
                },
                Ics = new IcsCurveBuildInputs
                {
                    Source = inputs.Ics.Source,
                    DataWorkbookPath = inputs.Ics.DataWorkbookPath,
                    MarketCurvesFrom = inputs.Ics.MarketCurvesFrom
                },
                Bermuda = new BermudaCurveBuildInputs
                {
                    Source = inputs.Bermuda.Source,
                    DataWorkbookPath = inputs.Bermuda.DataWorkbookPath,
                    MarketCurvesFrom = inputs.Bermuda.MarketCurvesFrom,
                    MarketCurveCraBps = inputs.Bermuda.MarketCurveCraBps
                },
                Licat = new LicatCurveBuildInputs { Source = inputs.Licat.Source, DataWorkbookPath = inputs.Licat.DataWorkbookPath },
                Mct = new MctCurveBuildInputs { Source = inputs.Mct.Source, DataWorkbookPath = inputs.Mct.DataWorkbookPath },
                Naic = new NaicCurveBuildInputs { Source = inputs.Naic.Source, DataWorkbookPath = inputs.Naic.DataWorkbookPath },
                Cross = new CrossCurveBuildInputs { Source = inputs.Cross.Source, DataWorkbookPath = inputs.Cross.DataWorkbookPath },
                Lagic = new LagicCurveBuildInputs { Source = inputs.Lagic.Source, DataWorkbookPath = inputs.Lagic.DataWorkbookPath },
                HkRbc = new HkRbcCurveBuildInputs { Source = inputs.HkRbc.Source, DataWorkbookPath = inputs.HkRbc.DataWorkbookPath },
                SgRbc = new SgRbcCurveBuildInputs { Source = inputs.SgRbc.Source, DataWorkbookPath = inputs.SgRbc.DataWorkbookPath },
                Sst = new SstCurveBuildInputs { Source = inputs.Sst.Source, DataWorkbookPath = inputs.Sst.DataWorkbookPath },
                Sam = new SamCurveBuildInputs { Source = inputs.Sam.Source, DataWorkbookPath = inputs.Sam.DataWorkbookPath },
                DataWorkbookPath = inputs.DataWorkbookPath,
                Applied = new CurveBuildAppliedState
                {
                    SolvencyIiCovered = state.SolvencyIiCovered.Select(Clone).ToList(),
                    SolvencyIiFromBuild = state.SolvencyIiFromBuild.Select(Clone).ToList(),
                    IcsCovered = state.IcsCovered.Select(Clone).ToList(),
                    BermudaCovered = state.BermudaCovered.Select(k => new CurveBuildBermudaKey { Currency = k.Currency, Scenario = k.Scenario }).ToList(),
                    RegimeCovered = state.RegimeCovered.Select(k => new CurveBuildRegimeCurveKey
                    {
                        Regime = k.Regime,
                        Key = k.Key,
                        CurveType = k.CurveType
                    }).ToList(),
                    Notes = state.Notes.ToList()
                }
            };
        }

        /// <summary>
        ///     Adopt a regime's built set <em>as a supplied set</em>: forget the regime's applied coverage and the originals it displaced, switch
        ///     the regime's source to Supplied and drop the regime's notes.
        /// </summary>
        public static void AdoptBuiltCurves(RunModel run, CurveBuildRegime regime)
        {
            ArgumentNullException.ThrowIfNull(run);
            // This assumes Apply or Revert has already created run.CurveBuild.Applied. A run that
            // has never had either leaves it null.
            CurveBuildAppliedState state = run.CurveBuild.Applied;
            switch (regime)
            {
                case CurveBuildRegime.SolvencyII:
                    // Clearing the coverage and the displaced originals together means a later
                    // Revert neither removes the adopted curves nor brings back the old supplied
                    // ones. The adopted curves stay in the run as its own.
                    state.SolvencyIiCovered.Clear();
                    state.SolvencyIiFromBuild.Clear();
                    state.DisplacedSolvencyIiCurves.Clear();
                    state.DisplacedGeneratedSeries.Clear();
                    break;
                case CurveBuildRegime.Ics:
                    state.IcsCovered.Clear();
                    state.DisplacedIcsCurves.Clear();
                    break;
                case CurveBuildRegime.Bermuda:
                    state.BermudaCovered.Clear();
                    state.DisplacedBermudaCurves.Clear();
                    break;
                default:
                    string name = RegimeName(regime);
                    // The adopted keys are gathered before RegimeCovered is pruned, because the
                    // prune removes exactly the entries that this set is built from.
                    HashSet<RegimeKey> adopted = state.RegimeCovered
                        .Where(k => RegimeCurveRegimes.Normalize(k.Regime) == name).Select(Key).ToHashSet();
                    state.RegimeCovered.RemoveAll(k => RegimeCurveRegimes.Normalize(k.Regime) == name);
                    // Only this regime's displaced originals are forgotten. Other regimes still
                    // applied keep theirs for Revert.
                    state.DisplacedRegimeCurves.RemoveAll(p => adopted.Contains(Key(p)));
                    break;
            }

            // The source is switched to Supplied so that the next Apply skips this regime rather
            // than applying the build again on top of the adopted curves.
            run.CurveBuild.Get(regime).Source = CurveSource.Supplied;
            // RegimeLabel names each note's own regime — never a different one's.
            state.Notes.RemoveAll(n => n.StartsWith($"{CurveSources.RegimeLabel(regime)}:", StringComparison.Ordinal));
        }

        static void ApplySolvencyIi(RunModel run, CurveBuildAppliedState state)
        {
            AlvirioCurveBuildInputs alvirio = run.CurveBuild.SolvencyII;
            CurveBuildOutcome outcome = alvirio.Result;
            // Only the RFR and RFRVA types are taken further down. Other curve types in the
            // outcome are ignored.
            if (alvirio.Source == CurveSource.Supplied || outcome == null || outcome.SolvencyIiCurves.Count == 0) return;

            // On a generated base, only the built Base curves are used. Built Up and Down curves
            // are ignored and generated instead.
            bool onGeneratedBase = alvirio.Source == CurveSource.BuiltBaseGeneratedStresses;
            // Each key maps to one point per tenor, sorted by tenor. For example, built tenors 5,
            // 1 and 5 become 1 then 5, with the second 5 kept.
            Dictionary<AlvirioKey, List<CurvePoint>> grouped = outcome.SolvencyIiCurves
                .Where(p => p.CurveType is CurveType.RFR or CurveType.RFRVA
                    && double.IsFinite(p.Rate) && double.IsFinite(p.TenorYears))
                .GroupBy(Key)
                .ToDictionary(g => g.Key, g => g
                    // Last wins on a repeated tenor.
                    .GroupBy(p => p.TenorYears).Select(x => x.Last()).OrderBy(p => p.TenorYears).ToList());
            // Built curves on another regime's basis are not used by this run; the note says so.
            List<Regime> otherRegimes = grouped.Keys.Where(k => k.Regime != run.Regime).Select(k => k.Regime).Distinct().ToList();
            // Keys on another regime are left out of usableKeys, so they never displace or replace
            // anything. They only produce this note.
            if (otherRegimes.Count > 0)
                state.Notes.Add(
                    $"Solvency II: the built curves are on the {string.Join(", ", otherRegimes)} curve basis and this run uses {run.Regime}, so they are not used (set Regime to {string.Join(", ", otherRegimes)} to use them).");

            // Only a built Base curve makes a currency and type usable. A built Up curve with no
            // Base is dropped.
            List<(Regime Regime, string Currency, CurveType Type)> usableKeys = grouped.Keys
                .Where(k => k.Regime == run.Regime && k.Scenario == CurveScenario.Base)
                .Select(k => (k.Regime, k.Currency, k.CurveType))
                .Distinct().OrderBy(u => u.Currency, StringComparer.Ordinal).ThenBy(u => u.CurveType).ToList();
            // If there is no usable Base, the run's curves and the state are left exactly as they
            // were. Any note about other regimes still stands.
            if (usableKeys.Count == 0) return;

            HashSet<AlvirioKey> covered = new();
            HashSet<AlvirioKey> fromBuild = new();
            foreach ((Regime Regime, string Currency, CurveType Type) id in usableKeys)
                foreach (CurveScenario scenario in new[] { CurveScenario.Base, CurveScenario.Up, CurveScenario.Down })
                {
                    AlvirioKey key = new(id.Regime, id.Currency, id.Type, scenario);
                    // Base, Up and Down are always covered together. For example, with two usable
                    // currencies and one type there are six covered keys, even when the build only
                    // supplied the Base curves.
                    covered.Add(key);
                    // Base is always from the build. Up and Down are from the build only when the
                    // build has them and no generated base was asked for.
                    if (scenario == CurveScenario.Base || (!onGeneratedBase && grouped.ContainsKey(key)))
                        fromBuild.Add(key);
                }

            // The originals are saved before they are removed. Reversing these two lines would
            // store an empty displaced list and lose the supplied curves for good.
            state.DisplacedSolvencyIiCurves.AddRange(run.Curves.Where(p => covered.Contains(Key(p))));
            run.Curves.RemoveAll(p => covered.Contains(Key(p)));
            (run.AlvirioInterestShocks ??= new AlvirioInterestShockSettings()).GeneratedSeries ??= [];
            // Earlier generated series under covered keys are displaced too. Otherwise they would
            // be applied alongside the new stresses.
            state.DisplacedGeneratedSeries.AddRange(
                run.AlvirioInterestShocks.GeneratedSeries.Where(x => covered.Contains(Key(x))));
            run.AlvirioInterestShocks.GeneratedSeries.RemoveAll(x => covered.Contains(Key(x)));
            foreach (AlvirioKey key in fromBuild.OrderBy(k => k.Currency, StringComparer.Ordinal)
                         .ThenBy(k => k.CurveType)
                         .ThenBy(k => k.Scenario))
            {
                // fromBuild only ever holds keys that exist in grouped. Base keys come from
                // usableKeys and stress keys are checked with ContainsKey, so this lookup cannot
                // miss.
                foreach (CurvePoint point in grouped[key])
                    run.Curves.Add(new CurvePoint
                    {
                        Regime = key.Regime,
                        Currency = key.Currency,
                        CurveType = key.CurveType,
                        Scenario = key.Scenario,
                        TenorYears = point.TenorYears,
                        Rate = point.Rate
                    });
            }

            state.SolvencyIiCovered = covered.Select(ToModel).ToList();
            state.SolvencyIiFromBuild = fromBuild.Select(ToModel).ToList();
            // The keys to generate are the covered keys the build did not supply. With two
            // currencies, one type and only Base built, that is four keys.
            HashSet<AlvirioKey> toGenerate = covered.Where(k => !fromBuild.Contains(k)).ToHashSet();
            // The generator is limited to these keys so it does not regenerate stresses for
            // currencies the build does not cover.
            if (toGenerate.Count > 0)
                AlvirioInterestShockGenerator.Apply(run, (regime, currency, type, scenario) =>
                    toGenerate.Contains(new AlvirioKey(regime, currency, type, scenario)));

            string currencies = string.Join(", ", usableKeys.Select(u => u.Currency).Distinct());
            // This counts the stresses that were generated, not built. It is zero when the build
            // supplied every Up and Down curve.
            int stressCovered = covered.Count - fromBuild.Count;
            const string generationBasis = "Delegated Regulation 2015/35 Art 166-167";
            // The configured shock method names the basis when it normalizes to something
            // non-empty. Otherwise the fixed regulation text is used.
            string basis = AlvirioInterestShockMethods.Normalize(run.AlvirioInterestShocks.Method) is { Length: > 0 } method
                ? method
                : generationBasis;
            state.Notes.Add(onGeneratedBase
                ? $"Solvency II: {currencies} Base curves built; Up and Down generated by the curve generator ({basis})."
                : stressCovered == 0
                    ? $"Solvency II: {currencies} Base, Up and Down curves built."
                    : $"Solvency II: {currencies} curves built; {stressCovered} Up/Down curve(s) the build does not supply generated by the curve generator ({basis}) from the built Base.");
        }

        static void ApplyIcs(RunModel run, CurveBuildAppliedState state)
        {
            IcsCurveBuildInputs ics = run.CurveBuild.Ics;
            CurveBuildOutcome outcome = ics.Result;
            // Unlike the Bermuda and regime paths, an outcome with errors is not rejected here.
            // Only empty or supplied-source outcomes are skipped.
            if (ics.Source == CurveSource.Supplied || outcome == null || outcome.IcsCurves.Count == 0) return;

            List<IcsCurvePoint> built = [..outcome.IcsCurves
                .Where(p => double.IsFinite(p.Rate) && double.IsFinite(p.TenorYears)) // NaN/∞ points never overwrite a supplied curve
                .Where(p => !string.IsNullOrWhiteSpace(p.Currency))]; // a nameless point is no key: it cannot displace or relabel anything
            // If every point is filtered out, nothing is displaced and the supplied ICS curves
            // stay.
            if (built.Count == 0) return;

            HashSet<IcsKey> covered = built.Select(Key).ToHashSet();
            ObservableCollection<IcsCurvePoint> input = run.IcsCurves ?? [];
            // The displaced points are taken from the input before the new collection replaces
            // run.IcsCurves.
            state.DisplacedIcsCurves.AddRange(input.Where(p => covered.Contains(Key(p))));
            // Every built point lands under the key the keep pass matches (Normalize, NormalizeId, basis key): a built point whose currency or set differs merely in
            // letter case would neither displace its supplied twin under exact key equality nor survive it in the keep pass, and both would sit in the run.
            List<IcsCurvePoint> keep = [..input.Where(p => !covered.Contains(Key(p))),
                ..built.Select(p => new IcsCurvePoint
                {
                    Currency = Normalize(p.Currency), CurveType = p.CurveType, Bucket = p.Bucket,
                    CurveSetId = IcsCurveSet.NormalizeId(p.CurveSetId), TenorYears = p.TenorYears, Rate = p.Rate, Source = p.Source,
                    AsOfDate = p.AsOfDate, Basis = IcsBasisKey(p.Basis)
                })];
            run.IcsCurves = new ObservableCollection<IcsCurvePoint>(keep);
            state.IcsCovered = covered.Select(ToModel).ToList();
            // Only ICS-basis keys name currencies in the note. Local-basis keys are counted
            // separately.
            string currencies = string.Join(", ", covered.Where(k => IcsBasis.IsIcsCurve(k.Basis)).Select(k => k.Currency).Distinct()
                .OrderBy(x => x, StringComparer.Ordinal));
            // Built curves on a local basis are counted apart from the ICS curves.
            List<(IcsBasis Basis, int Count)> carries = IcsBasis.Local
                .Select(b => (Basis: b, Count: covered.Count(k => k.Basis == b.Id)))
                .Where(x => x.Count > 0).ToList();
            // For example, 10 covered keys with 3 on a local basis give "7 built ... curve(s)"
            // followed by a clause for the 3 local ones.
            state.Notes.Add($"ICS: {covered.Count - carries.Sum(x => x.Count)} built {currencies} curve(s) replace the supplied curves with the same currency, curve type, bucket and curve set" +
                            string.Concat(carries.Select(x => $"; {x.Count} built {x.Basis.Name} curve(s) are used by {x.Basis.Name} in place of the ICS curves (and of any supplied {x.Basis.Name} curves) of the same keys")) + ".");
        }

        static void ApplyBermuda(RunModel run, CurveBuildAppliedState state)
        {
            BermudaCurveBuildInputs bmaBuild = run.CurveBuild.Bermuda;
            CurveBuildOutcome outcome = bmaBuild.Result;
            // A Bermuda outcome with any errors is ignored entirely, so a partial build never
            // replaces the supplied curves.
            if (bmaBuild.Source == CurveSource.Supplied || outcome == null || outcome.HasErrors || outcome.BermudaCurves.Count == 0) return;

            // Only built points with a finite rate, a finite positive tenor and a currency are applied.
            List<BermudaCurvePoint> built = [..outcome.BermudaCurves.Where(p =>
                double.IsFinite(p.Rate) && double.IsFinite(p.TenorYears) && p.TenorYears > 0 && !string.IsNullOrWhiteSpace(p.Currency))];
            if (built.Count == 0) return;
            // Currencies are compared without regard to case. Normalize has already upper-cased
            // them, so the set holds one form of each.
            HashSet<string> currencies = built.Select(p => Normalize(p.Currency)).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Each built currency replaces its supplied set wholesale, every scenario included.
            HashSet<BermudaKey> covered = currencies
                .SelectMany(c => BermudaCurveScenarios.All.Select(s => new BermudaKey(c, s))).ToHashSet();

            ObservableCollection<BermudaCurvePoint> input = run.BermudaCurves ?? [];
            HashSet<BermudaKey> builtKeys = built.Select(Key).ToHashSet();
            // Supplied scenarios of a built currency that the build has no curve for are set aside too; the note says which.
            List<string> setAside = input.Where(p => covered.Contains(Key(p)) && !builtKeys.Contains(Key(p)))
                .Select(p => $"{Normalize(p.Currency)} {BermudaCurveScenarios.Normalize(p.Scenario)}").Distinct().OrderBy(x => x, StringComparer.Ordinal).ToList();

            // Every scenario of a built currency is displaced, including those the build lacks.
            // Revert restores all of them together.
            state.DisplacedBermudaCurves.AddRange(input.Where(p => covered.Contains(Key(p))));
            List<BermudaCurvePoint> keep = [..input.Where(p => !covered.Contains(Key(p))),
                ..built.Select(p => new BermudaCurvePoint { Currency = Normalize(p.Currency), Scenario = BermudaCurveScenarios.Normalize(p.Scenario), TenorYears = p.TenorYears, Rate = p.Rate, Source = p.Source })];
            run.BermudaCurves = new ObservableCollection<BermudaCurvePoint>(keep);
            state.BermudaCovered = covered.Select(k => new CurveBuildBermudaKey { Currency = k.Currency, Scenario = k.Scenario }).ToList();
            // Scenarios are listed in the order of BermudaCurveScenarios.All, not alphabetically.
            // A scenario outside that list gets index -1 and sorts first.
            string note = $"Bermuda: built {string.Join(", ", currencies.OrderBy(x => x, StringComparer.Ordinal))} curves ({string.Join(", ", built.Select(p => BermudaCurveScenarios.Normalize(p.Scenario)).Distinct().OrderBy(x => Array.IndexOf(BermudaCurveScenarios.All.ToArray(), x)))}) replace the supplied BMA curves of the same currency.";
            state.Notes.Add(note);
            if (setAside.Count > 0)
                state.Notes.Add($"Bermuda: the build has no curve for {string.Join(", ", setAside)}; the supplied one is set aside with the rest of its currency (it belongs with the supplied Base).");

            // Say which built currencies have no StandardApproach point, for a run that discounts its liabilities on that curve.
            List<string> noStandardApproach = currencies.Where(c => !built.Any(p =>
                Normalize(p.Currency) == c && BermudaCurveScenarios.Normalize(p.Scenario) == "StandardApproach")).OrderBy(x => x, StringComparer.Ordinal).ToList();
            // The note is added only when the run actually discounts on the standard approach
            // curve and some built currency lacks one.
            if (BermudaLiabilityDiscountCurves.Normalize(run.BermudaBscrSettings?.LiabilityDiscountCurve) == "StandardApproach" && noStandardApproach.Count > 0)
                state.Notes.Add($"Bermuda: the liabilities are to be discounted on the standard approach curve, but the build has no StandardApproach curve for {string.Join(", ", noStandardApproach)} (no SpreadTableId); their liabilities stay on the risk-free curves.");
        }

        /// <summary>
        ///     Replace, per regime other than Bermuda, the supplied curves each built set covers. Runs last in Apply; the displaced points
        ///     are remembered so Revert restores them. Supplied curves of keys the build does not carry stay on the supplied side.
        /// </summary>
        static void ApplyRegimeCurves(RunModel run, CurveBuildAppliedState state)
        {
            // All regimes are applied to one working list, so a later regime sees the earlier
            // regimes' results. Its key matching includes the regime, so regimes cannot displace
            // each other.
            List<RegimeCurvePoint> input = run.RegimeCurves?.ToList() ?? [];
            HashSet<RegimeKey> relabeled = new();
            // Bermuda is excluded because ApplyBermuda handles it on its own collection.
            foreach (RegulatoryCurveBuildInputs curveBuildInput in run.CurveBuild.AllRegulatory().Where(i => i.Regime != CurveBuildRegime.Bermuda))
            {
                CurveBuildOutcome outcome = curveBuildInput.Result;
                // An outcome with errors is skipped per regime. Other regimes still apply.
                if (curveBuildInput.Source == CurveSource.Supplied || outcome is null || outcome.HasErrors
                    || outcome.RegimeCurves.Count == 0) continue;
                string name = RegimeName(curveBuildInput.Regime);
                // Every built point lands under the key its relabel pass matches — the regime itself, the match-key form, an accepted
                // curve type — or not at all. Finite positive tenors only.
                List<RegimeCurvePoint> built =
                [
                    ..outcome.RegimeCurves
                        .Where(p => RegimeCurveRegimes.Normalize(p.Regime) == name && double.IsFinite(p.Rate)
                                                                             && double.IsFinite(p.TenorYears) && p.TenorYears > 0)
                        .Select(p => new RegimeCurvePoint
                        {
                            Regime = name, Key = RegimeCurveSet.NormalizeKey(name, p.Key),
                            CurveType = RegimeCurveTypes.Normalize(name, p.CurveType),
                            TenorYears = p.TenorYears, Rate = p.Rate, Source = p.Source
                        })
                        .Where(p => p.Key.Length > 0 && p.CurveType.Length > 0)
                ];
                if (built.Count == 0) continue;
                // builtKeys are the keys the build really supplied, while covered widens each key
                // to every curve type of the regime. The difference is what gets set aside.
                HashSet<RegimeKey> builtKeys = built.Select(Key).ToHashSet();
                // A built key covers every curve type the regime carries for that key.
                HashSet<RegimeKey> covered = built.Select(p => p.Key).Distinct(StringComparer.OrdinalIgnoreCase)
                    .SelectMany(k => RegimeCurveTypes.For(name).Select(t => new RegimeKey(name, k, t))).ToHashSet();
                List<string> setAside = input.Where(p => covered.Contains(Key(p)) && !builtKeys.Contains(Key(p)))
                    .Select(p => $"{Key(p).Key} {Key(p).CurveType}").Distinct()
                    .OrderBy(x => x, StringComparer.Ordinal).ToList();
                // The originals are saved before RemoveAll, for the same reason as the other
                // regimes: reversing the order would lose the supplied curves.
                state.DisplacedRegimeCurves.AddRange(input.Where(p => covered.Contains(Key(p))));
                input.RemoveAll(p => covered.Contains(Key(p)));
                input.AddRange(built);
                relabeled.UnionWith(covered);
                string keys = string.Join(", ", builtKeys.Select(k => k.Key).Distinct().OrderBy(x => x, StringComparer.Ordinal));
                string types = string.Join(", ", builtKeys.Select(k => k.CurveType).Distinct());
                string keyLabel = RegimeCurveRegimes.KeyLabel(name).ToLowerInvariant();
                state.Notes.Add(
                    $"{CurveSources.RegimeLabel(curveBuildInput.Regime)}: built {types} curves for {keys} replace the supplied curves of the same {keyLabel}.");
                if (setAside.Count > 0)
                    state.Notes.Add(
                        $"{CurveSources.RegimeLabel(curveBuildInput.Regime)}: the build has no curve for {string.Join(", ", setAside)}; the supplied one is set aside with the rest of its {keyLabel} (it belongs with the supplied curves).");
            }

            // With no regime applied, run.RegimeCurves keeps its original collection instance.
            if (relabeled.Count == 0) return;
            run.RegimeCurves = new ObservableCollection<RegimeCurvePoint>(input);
            state.RegimeCovered = relabeled
                .Select(k => new CurveBuildRegimeCurveKey { Regime = k.Regime, Key = k.Key, CurveType = k.CurveType })
                .ToList();
        }

        /// <summary>
        /// Null becomes an empty string, so a missing currency never throws. Such a point is keyed
        /// under the empty currency.
        /// </summary>
        static string Normalize(string currency) => (currency ?? "").Trim().ToUpperInvariant();

        static AlvirioKey Key(CurvePoint p) => new(p.Regime, Normalize(p.Currency), p.CurveType, p.Scenario);
        static AlvirioKey Key(AlvirioGeneratedShockSeries s) => new(s.Regime, Normalize(s.Currency), s.CurveType, s.Scenario);
        static AlvirioKey Key(CurveBuildAlvirioKey k) => new(k.Regime, Normalize(k.Currency), k.CurveType, k.Scenario);
        static IcsKey Key(IcsCurvePoint p) => new(Normalize(p.Currency), p.CurveType, p.Bucket, IcsCurveSet.NormalizeId(p.CurveSetId), IcsBasisKey(p.Basis));
        static IcsKey Key(CurveBuildIcsKey k) => new(Normalize(k.Currency), k.CurveType, k.Bucket, IcsCurveSet.NormalizeId(k.CurveSetId), IcsBasisKey(k.Basis));
        // The basis through its normalized key form, so stray case in either set cannot let a displaced original survive its replacement.
        // Unrecognized basis names pass through upper-cased.
        static string IcsBasisKey(string basis) => IcsBasis.NormalizeKey(basis) ?? Normalize(basis);
        static BermudaKey Key(BermudaCurvePoint p) => new(Normalize(p.Currency), BermudaCurveScenarios.Normalize(p.Scenario));
        static BermudaKey Key(CurveBuildBermudaKey k) => new(Normalize(k.Currency), BermudaCurveScenarios.Normalize(k.Scenario));
        // Key and Type through the regime's own match-key forms (RegimeCurveSet.NormalizeKey, RegimeCurveTypes.Normalize), so a
        // case/spelling drift cannot key a displaced original apart from its replacement.
        static RegimeKey Key(RegimeCurvePoint p) => new(RegimeCurveRegimes.Normalize(p.Regime), RegimeCurveSet.NormalizeKey(p.Regime, p.Key),
            RegimeCurveTypes.Normalize(p.Regime, p.CurveType));
        static RegimeKey Key(CurveBuildRegimeCurveKey k) => new(RegimeCurveRegimes.Normalize(k.Regime), RegimeCurveSet.NormalizeKey(k.Regime, k.Key),
            RegimeCurveTypes.Normalize(k.Regime, k.CurveType));
        static CurveBuildAlvirioKey ToModel(AlvirioKey k) => new() { Regime = k.Regime, Currency = k.Currency, CurveType = k.CurveType, Scenario = k.Scenario };
        static CurveBuildIcsKey ToModel(IcsKey k) => new() { Currency = k.Currency, CurveType = k.CurveType, Bucket = k.Bucket, CurveSetId = k.CurveSetId, Basis = k.Basis };
        static CurveBuildAlvirioKey Clone(CurveBuildAlvirioKey k) => new() { Regime = k.Regime, Currency = k.Currency, CurveType = k.CurveType, Scenario = k.Scenario };
        static CurveBuildIcsKey Clone(CurveBuildIcsKey k) => new() { Currency = k.Currency, CurveType = k.CurveType, Bucket = k.Bucket, CurveSetId = k.CurveSetId, Basis = k.Basis };

        readonly record struct AlvirioKey(Regime Regime, string Currency, CurveType CurveType, CurveScenario Scenario);
        readonly record struct IcsKey(string Currency, IcsCurveType CurveType, IcsLiabilityBucket Bucket, string CurveSetId, string Basis);
        readonly record struct BermudaKey(string Currency, string Scenario);
        readonly record struct RegimeKey(string Regime, string Key, string CurveType);
    }
}
